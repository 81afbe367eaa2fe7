/*
 * Each test starts the game with given config text, then checks the loaded values, the log, and
 * the file read back through Written. Sections and Holding parse that file line by line. The tests
 * cover loading, writing a fresh file in a set section order, moving lines from old numbered
 * sections into the new ones, and the fallback to the usual save when the ordered write cannot
 * run.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CSync.Lib;
using HarmonyLib;
using Xunit;

namespace Frailty.Tests
{
    [BepInPlugin("Other.Mod", "Other", "1.0.0")]
    public class OtherMod : BaseUnityPlugin { }

    public class SettingsTests
    {
        /// <summary>
        /// The exact section sequence expected in the plug-in's own file.
        /// </summary>
        static readonly string[] Order = { "General", "Fall damage", "Bleeding", "Hits", "Paralyze", "Cadaver Infection", "Display" };

        static string Written => File.ReadAllText(Game.ConfigFile);

        /// <summary>
        /// Keeps only lines starting with '[' and trims the brackets, so "[Hits]\nA = 1" yields
        /// {"Hits"}.
        /// </summary>
        static string[] Sections(string text) => text.Split('\n').Where(l => l.StartsWith("[")).Select(l => l.Trim('[', ']')).ToArray();

        // Section.Key of each line holding this value.
        static string[] Holding(string text, string value)
        {
            string section = "";
            // The assignment inside the lambda updates section as lines stream past, so each key
            // line becomes "Section.Key = value" and a header becomes just its name. The suffix
            // cut removes the value plus the three characters of " = ". Under [Paralyze],
            // "Paralysis Max = 9" with value "9" gives "Paralyze.Paralysis Max". Lines before any
            // header get a leading "." because section starts empty.
            return text.Split('\n').Select(l => l.StartsWith("[") ? section = l.Trim('[', ']') : section + "." + l)
                .Where(l => l.EndsWith(" = " + value)).Select(l => l.Substring(0, l.Length - value.Length - 3)).ToArray();
        }

        [Fact]
        public void LoadReadsTheFileIntoTheSettings()
        {
            Game.Start("[Hits]\nConcussed Chance = 0.5\n[Display]\nKeep HUD clear = false\n");

            Assert.Contains("FrailtyPlus 1.2.1 loaded.", Game.Log);
            var cfg = FrailtyConfig.Instance;
            Assert.Equal(0.5f, cfg.ConcussedChance.Value);
            Assert.False(cfg.KeepHudClear.Value);
            // The first fall tier must be registered with ConfigManager under the plug-in's GUID.
            Assert.Contains(cfg.FallMin[0], ConfigManager.Registered[Plugin.GUID]);
        }

        [Fact]
        public void FreshLoadWritesTheFileInSectionOrder()
        {
            Game.Start();

            var text = Written;
            Assert.Equal(Order, Sections(text));
            // Checks that the description, type, default and range written for a bound setting
            // appear directly above its line.
            Assert.Contains("## Seconds of Bleeding.\n# Setting type: Single\n# Default value: 20\n# Acceptable value range: From 1 to 3600\nTier 1 Bleeding time = 20\n", text);
            // Within a section, in the order the settings are bound.
            Assert.True(text.IndexOf("Fractured Leg = true") < text.IndexOf("Broken Leg = true"));
        }

        [Fact]
        public void OldFileIsMovedToTheNewSections()
        {
            // Every section here uses the old numbered names, and each line carries a distinct
            // value so its new home can be checked.
            Game.Start("[1. Effects]\nKeep HUD clear = false\nCause of death on the report = true\n[2. Injuries]\nParalyze = false\n" +
                "[3. Chances]\nConcussed Chance = 0.9\n[4. Times]\nConcussed Time = 44\n[5. Fall damage]\nTier 1 minimum damage = 12\n" +
                "[6. Bleeding]\nTier 1 minimum damage = 14\n[7. Laceration and Fatal Bleeding]\nLaceration time = 33\n" +
                "Enable Laceration and Fatal Bleeding = false\n[8. Paralyze]\nChance per bee hit = 0.5\nParalysis Max = 9\n" +
                "[9. Other]\nLog injury rolls = true\n");

            Assert.Contains("Settings: moved 9 to their new sections, removed 2 old lines.", Game.Log);
            Assert.Contains("FrailtyPlus 1.2.1 loaded.", Game.Log);
            var cfg = FrailtyConfig.Instance;
            Assert.False(cfg.KeepHudClear.Value);
            Assert.False(cfg.ParalyzeOn.Value);
            Assert.Equal(0.9f, cfg.ConcussedChance.Value);
            Assert.Equal(44f, cfg.ConcussedTime.Value);
            Assert.Equal(12, cfg.FallMin[0].Value);
            Assert.Equal(14, cfg.BleedMin[0].Value);
            Assert.Equal(33f, cfg.LacerationTime.Value);
            Assert.Equal(9f, cfg.ParalysisMax.Value);
            Assert.True(cfg.LogRolls.Value);
            Assert.Equal(Order, Sections(Written));
            // Only one line may hold 9, so Paralysis Max must now sit under Paralyze and nothing
            // else may carry that value.
            Assert.Equal(new[] { "Paralyze.Paralysis Max" }, Holding(Written, "9"));
        }

        /// <summary>
        /// A null now means the line must not be found anywhere in the written file. An unknown
        /// section such as Extras keeps its lines, even keys that also exist in known sections.
        /// </summary>
        [Theory]
        [InlineData("5. Fall damage", "Tier 1 minimum damage", "Fall damage")]
        // OldSectionNow points at a section without the key; it is in several, so it goes nowhere.
        [InlineData("3. Chances", "Tier 1 minimum damage", null)]
        // Not where OldSectionNow points, but the key has one home only.
        [InlineData("4. Times", "Hit window", "Bleeding")]
        [InlineData("8. Paralyze", "Chance per bee hit", null)]
        [InlineData("1. Effects", "Cause of death on the report", null)]
        [InlineData("Extras", "Tier 1 minimum damage", "Extras")]
        [InlineData("Extras", "Colour", "Extras")]
        public void OldLineGoesWhereOldSectionNowPoints(string section, string key, string now)
        {
            Game.Start($"[{section}]\n{key} = 7\n");

            // The value 7 marks the one line under test.
            Assert.Equal(now == null ? new string[0] : new[] { now + "." + key }, Holding(Written, "7"));
            Assert.Contains("FrailtyPlus 1.2.1 loaded.", Game.Log);
        }

        [Fact]
        public void OtherFilesAndFailedWritesKeepTheNormalSave()
        {
            // OtherMod is loaded as well, so a second plug-in's config file can be compared with
            // this one.
            Game.Start(null, 1, 0, typeof(OtherMod));
            var other = Chainloader.PluginInfos["Other.Mod"].Instance.Config;
            other.Bind("General", "b", 1, "");
            other.Bind("General", "a", 2, "");
            other.Bind("Display", "c", 3, "");
            other.Save();
            var text = File.ReadAllText(other.ConfigFilePath);
            // The other plug-in's file is ordered by name, sections and keys alike, so the set
            // section order applies only to this plug-in's file.
            Assert.Equal(new[] { "Display", "General" }, Sections(text));
            Assert.True(text.IndexOf("a = 2") < text.IndexOf("b = 1"));

            // The ordered write fails: the plug-in's file is still saved, the usual way.
            Traverse.CreateWithType("Frailty.ConfigTidy").Field("Order").SetValue(null);
            Plugin.Instance.Config.Save();
            Assert.Contains("Writing the settings in order: ", Game.Log);
            // With no order to follow, the sections come out sorted by name, yet the values are
            // still written.
            Assert.Equal(Order.OrderBy(s => s, System.StringComparer.Ordinal), Sections(Written));
            Assert.Contains("Tier 1 Bleeding time = 20", Written);
        }
    }
}
