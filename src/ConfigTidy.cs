/*
 * Replaces ConfigFile.Save, for the single file held in Ours, with Write. Write groups live
 * entries and orphaned values by section and orders the sections by their position in Order.
 * Sections not listed go last, in ordinal name order. MoveRenamed carries orphaned values into
 * their new sections and then saves, which passes back through SavePrefix. Bare and Numbered
 * handle section names with a leading number such as "3. ".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx;
using HarmonyLib;

namespace Frailty
{
    // Writes this mod's own .cfg file in the order its sections are declared.
    // ConfigFile.Save sorts everything by key alphabetically no matter what.
    internal static class ConfigTidy
    {
        /// <summary>
        /// Save on any other ConfigFile runs unchanged.
        /// </summary>
        internal static ConfigFile Ours;

        internal static void Patch(Harmony harmony)
        {
            // The patch covers every ConfigFile, and SavePrefix filters it down to Ours.
            harmony.Patch(AccessTools.Method(typeof(ConfigFile), "Save"),
                prefix: new HarmonyMethod(typeof(ConfigTidy), nameof(SavePrefix)));
        }

        // Orphaned values whose key now lives under another section are moved
        // there; orphans from old sections are dropped. The file is saved when
        // anything changed.
        internal static void MoveRenamed(ConfigFile cfg, Func<string, string, string> target,
            Func<string, bool> oldSection)
        {
            try
            {
                // Reads BepInEx's non-public orphan dictionary. Removing keys from it changes what
                // the next save writes.
                var orph = Traverse.Create(cfg).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                if (orph == null || orph.Count == 0) return;
                // The same key can exist in several sections, so each key maps to a list.
                var byKey = cfg.Keys.GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.ToList());
                int moved = 0, dropped = 0;
                foreach (var o in orph.Keys.ToList())
                {
                    string bare = Bare(o.Section);
                    ConfigDefinition match = null;
                    List<ConfigDefinition> same;
                    if (byKey.TryGetValue(o.Key, out same))
                    {
                        // The callback picks a section from the orphan's unnumbered section and
                        // its key. When it gives none, a key that exists in only one section still
                        // matches. For example, orphan "Old.Bleed" with a single live "2.
                        // Wounds.Bleed" is moved there.
                        string want = target != null ? target(bare, o.Key) : null;
                        match = want != null ? same.FirstOrDefault(d => d.Section == want) : null;
                        if (match == null && same.Count == 1) match = same[0];
                    }
                    if (match != null && match.Section != o.Section)
                    {
                        cfg[match].SetSerializedValue(orph[o]);
                        orph.Remove(o);
                        moved++;
                    }
                    else if (oldSection != null && oldSection(o.Section))
                    {
                        orph.Remove(o);
                        dropped++;
                    }
                }
                if (moved + dropped > 0)
                {
                    // This save goes through SavePrefix, so when cfg is Ours it is written in
                    // order.
                    cfg.Save();
                    Plugin.mls.LogInfo(string.Format(
                        "Settings: moved {0} to their new sections, removed {1} old lines.", moved, dropped));
                }
            }
            catch (Exception ex)
            {
                Plugin.mls.LogInfo("Moving old settings: " + ex.Message);
            }
        }

        internal static string Bare(string section)
        {
            // "3. Bleeding" becomes "Bleeding", and an unnumbered name is returned unchanged.
            Match m = Regex.Match(section, @"^\d+\.\s*(.*)$");
            return m.Success ? m.Groups[1].Value : section;
        }

        /// <summary>
        /// This test requires whitespace after the dot, but Bare does not, so "3.Bleeding" is
        /// stripped by Bare yet not counted as numbered.
        /// </summary>
        internal static bool Numbered(string section) => Regex.IsMatch(section, @"^\d+\.\s");

        private static bool SavePrefix(ConfigFile __instance)
        {
            if (Ours == null || __instance != Ours) return true;
            // Returning false skips BepInEx's own Save. If Write throws, the default save runs
            // instead.
            try { Write(__instance); return false; }
            catch (Exception ex)
            {
                Plugin.mls.LogInfo("Writing the settings in order: " + ex.Message);
                return true;
            }
        }

        private static int Rank(string section)
        {
            int i = Array.IndexOf(Order, section);
            return i < 0 ? Order.Length : i;
        }

        private static void Write(ConfigFile cfg)
        {
            Traverse t = Traverse.Create(cfg);
            // Writes under the ConfigFile's own I/O lock when that field can be read.
            object io = t.Field("_ioLock").GetValue() ?? new object();
            BepInPlugin meta = t.Field("_ownerMetadata").GetValue<BepInPlugin>();
            var ents = t.Property("Entries").GetValue<Dictionary<ConfigDefinition, ConfigEntryBase>>();
            var orph = t.Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            if (ents == null) throw new InvalidOperationException("no entries");
            lock (io)
            {
                string dir = Path.GetDirectoryName(cfg.ConfigFilePath);
                if (dir != null) Directory.CreateDirectory(dir);
                // Orphans carry a null entry, so they are written with no description. They follow
                // the live entries, and within a section they come after them.
                var rows = ents
                    .Select(x => (x.Key, x.Value, text: x.Value.GetSerializedValue()))
                    .Concat((orph ?? new Dictionary<ConfigDefinition, string>())
                        .Select(x => (x.Key, Value: (ConfigEntryBase)null, text: x.Value)));
                // Overwrites the whole file as UTF-8 without a byte order mark.
                using (var w = new StreamWriter(cfg.ConfigFilePath, false, Utility.UTF8NoBom))
                {
                    if (meta != null)
                    {
                        w.WriteLine($"## Settings file was created by plugin {meta.Name} v{meta.Version}");
                        w.WriteLine("## Plugin GUID: " + meta.GUID);
                        w.WriteLine();
                    }
                    foreach (var sec in rows.GroupBy(x => x.Key.Section).OrderBy(g => Rank(g.Key))
                                             .ThenBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine($"[{sec.Key}]");
                        foreach (var e in sec)
                        {
                            w.WriteLine();
                            e.Value?.WriteDescription(w);
                            w.WriteLine(e.Key.Key + " = " + e.text);
                        }
                        w.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Empty by default, so every section ranks the same and the sections fall back to ordinal
        /// name order.
        /// </summary>
        internal static string[] Order = new string[0];
    }
}
