/*
 * Loads the mod's asset bundle from bytes embedded in the assembly and builds icon sprites from
 * embedded PNG resources. Plugin.Awake must fill Plugin.assetFile before Load runs. Icon keeps its
 * decoded sprites in a static cache, so each icon is decoded only once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Frailty;

// Loads the embedded asset bundle that holds the HUD prefab and post-processing volumes.
public class Content
{
    public static AssetBundle MainContent;

    // Decoded icon sprites, cached by icon name.
    private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    public static void Load()
    {
        // LoadFromMemory returns null on bad or missing bytes. The error is only logged, so later
        // LoadAsset calls on MainContent will throw.
        MainContent = AssetBundle.LoadFromMemory(Plugin.assetFile);
        if (MainContent == null) Plugin.mls.LogError("Frailty's asset bundle could not be loaded.");
    }

    // A condition's icon, embedded as PNG bytes and decoded on first use.
    public static Sprite Icon(string name)
    {
        // A cached null doesn't count as a hit, so a missing icon is looked up again on every
        // call.
        if (sprites.TryGetValue(name, out Sprite s) && s != null) return s;
        s = null;
        try
        {
            byte[] bytes = Plugin.ReadResource("Frailty.Icons." + name + ".png");
            if (bytes != null)
            {
                // The 2x2 size is only a placeholder. LoadImage resizes the texture to the PNG's
                // real dimensions.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                ImageConversion.LoadImage(tex, bytes);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // The sprite covers the whole decoded texture, is pivoted at its centre and uses
                // 100 pixels per unit.
                s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                s.name = name;
            }
        }
        catch (System.Exception e)
        {
            Plugin.mls.LogWarning("Icon " + name + ": " + e.Message);
        }
        sprites[name] = s;
        return s;
    }
}
