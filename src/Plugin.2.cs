/*
 * The BepInEx entry point. Awake reads the embedded asset bundle bytes, creates the config, loads
 * the bundle, applies every Harmony patch in the assembly and sets up optional-mod integrations,
 * in that order. ReadResource provides the embedded bytes used both for the bundle and for the
 * icons.
 */
using BepInEx;
using BepInEx.Logging;
using Frailty.Patches;
using HarmonyLib;

namespace Frailty;

[BepInPlugin("Chaos.Frailty", "FrailtyPlus", "1.0.1")]
[BepInDependency("com.sigurd.csync", "5.0.0")]
[BepInDependency("Miles.TZPPlus", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Emil.UsualScrap", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.potatoepet.AdvancedCompany", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "Chaos.Frailty";
    public const string NAME = "FrailtyPlus";
    public const string VERSION = "1.0.1";

    public static Plugin Instance;
    private readonly Harmony harmony = new Harmony(GUID);

    public static ManualLogSource mls;
    public static byte[] assetFile;

    private void Awake()
    {
        Instance = this;
        mls = Logger;
        try
        {
            // The bytes must be read before Content.Load, which loads the bundle from this field.
            assetFile = ReadResource("Frailty.frailty.bundle");
            // The config is created before patching, because patched methods read
            // FrailtyConfig.Instance.
            new FrailtyConfig(Config);
            Content.Load();
            // PatchAll applies every [HarmonyPatch] class in this assembly.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Compat.Init(harmony); // optional-mod integrations
            mls.LogInfo("FrailtyPlus 1.0.1 loaded.");
        }
        catch (System.Exception e)
        {
            mls.LogError("FrailtyPlus failed to load: " + e);
        }
    }

    // Reads an embedded resource's bytes (null if absent).
    internal static byte[] ReadResource(string name)
    {
        // Manifest resource names are the full embedded names, such as "Frailty.Icons.<name>.png".
        using (var s = typeof(Plugin).Assembly.GetManifestResourceStream(name))
        {
            if (s == null) return null;
            using (var ms = new System.IO.MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
