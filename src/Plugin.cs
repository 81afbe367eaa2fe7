/*
 * Acts as the BepInEx entry point and holds the mod's shared content. Awake reads the embedded
 * asset bundle's bytes and builds the config. It then drops an orphaned old entry, moves renamed
 * settings into the current sections through ConfigTidy, and loads the bundle. After that it saves
 * the config and applies every Harmony patch in the assembly, followed by the compatibility
 * patches. An exception anywhere in this sequence is logged, and the steps after it do not run.
 * Content keeps the loaded bundle and caches sprites built from PNG resources.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Frailty
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.sigurd.csync", "5.0.0")]
    [BepInDependency("Miles.TZPPlus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Emil.UsualScrap", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.potatoepet.AdvancedCompany", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance id, so every patch from this mod is registered
        /// under it.
        /// </summary>
        public const string GUID = "Chaos.Frailty";
        public const string NAME = "FrailtyPlus";
        public const string VERSION = "1.2.1";
        public static Plugin Instance;

        internal readonly Harmony harmony = new Harmony(GUID);
        public static ManualLogSource mls;

        /// <summary>
        /// Content.Load reads these bytes, so they must be filled first.
        /// </summary>
        public static byte[] assetFile;

        // A setting the previous version carried, under a section it no longer has.
        static void DropOldSetting(ConfigFile cfg, string section, string key)
        {
            try
            {
                // OrphanedEntries is not public, so it is reached through Traverse. It holds
                // entries read from the file that no setting is bound to. The file is saved only
                // if the entry was actually removed.
                var orphans = HarmonyLib.Traverse.Create(cfg).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                if (orphans != null && orphans.Remove(new ConfigDefinition(section, key)))
                    cfg.Save();
            }
            catch { }
        }

        // Where FrailtyConfig keeps a setting now, given where it was.  Anything not
        // listed is left as it is.
        static string OldSectionNow(string oldSection, string key)
        {
            // A null result leaves the setting where it is. Two old sections can map onto the same
            // new one.
            switch (oldSection)
            {
                case "Effects": return "Display";
                case "Injuries": case "Other": return "General";
                case "Chances": case "Times": return "Hits";
                case "Fall damage": return "Fall damage";
                case "Bleeding": case "Laceration and Fatal Bleeding": return "Bleeding";
                case "Paralyze": return "Paralyze";
                default: return null;
            }
        }

        void Awake()
        {
            Instance = this;
            mls = base.Logger;
            try
            {
                // This is null when the resource is absent.
                assetFile = ReadResource("Frailty.frailty.bundle");

                new FrailtyConfig(Config);

                // Its old setting, under a section it does not have any more.
                DropOldSetting(Config, "1. Effects", "Cause of death on the report");

                // Everything this mod's config holds, and in what order.
                ConfigTidy.Ours = Config;
                // The config's sections appear in this order.
                ConfigTidy.Order = new[] { "General", "Fall damage", "Bleeding", "Hits", "Paralyze", "Cadaver Infection", "Display" };
                ConfigTidy.MoveRenamed(Config, OldSectionNow, ConfigTidy.Numbered);
                Content.Load();

                ConfigTidy.Patch(harmony);
                try { Config.Save(); } catch { }

                // This applies every [HarmonyPatch] class in this assembly, including the HUD,
                // player, health and infection patches.
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                Compat.Init(harmony);

                mls.LogInfo($"{NAME} {VERSION} loaded.");
            }
            catch (Exception e)
            {
                mls.LogError($"{NAME} failed to load: {e}");
            }
        }

        /// <summary>
        /// Returns null for a missing resource; otherwise it returns the whole stream as a byte
        /// array.
        /// </summary>
        internal static byte[] ReadResource(string name)
        {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }

    public class Content
    {
        public static UnityEngine.AssetBundle MainContent;

        public static void Load()
        {
            // A failed load leaves MainContent null, and this only logs it.
            MainContent = UnityEngine.AssetBundle.LoadFromMemory(Plugin.assetFile);
            if (MainContent == null) Plugin.mls.LogError("Frailty's asset bundle could not be loaded.");
        }

        // PNGs shipped inside the dll.
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> sprites
            = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();

        /// <summary>
        /// A failed or missing icon is stored as null, but the non-null check means the next call
        /// tries to load it again.
        /// </summary>
        public static UnityEngine.Sprite Icon(string name)
        {
            if (sprites.TryGetValue(name, out var cached) && cached != null) return cached;
            cached = null;
            try
            {
                var bytes = Plugin.ReadResource("Frailty.Icons." + name + ".png");
                if (bytes != null)
                {
                    // LoadImage resizes the 2x2 placeholder to the PNG's own size.
                    var texture = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true);
                    UnityEngine.ImageConversion.LoadImage(texture, bytes);
                    texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                    texture.filterMode = UnityEngine.FilterMode.Bilinear;
                    // The sprite covers the whole texture, with a centered pivot and 100 pixels
                    // per unit.
                    cached = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0, 0, texture.width, texture.height), new UnityEngine.Vector2(0.5f, 0.5f), 100f);
                    cached.name = name;
                }
            }
            catch (Exception e) { Plugin.mls.LogWarning("Icon " + name + ": " + e.Message); }
            sprites[name] = cached;
            return cached;
        }
    }
}
