// Stand-in for CSync, the library that syncs a host's settings to joining clients. There is no
// network here: a synced entry reads its own bound ConfigEntry, and ConfigManager.Register
// records the config under its GUID with the entries its [SyncedEntryField] members hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CSync.Lib;

namespace CSync.Lib
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncedEntryFieldAttribute : Attribute { }

    public class SyncedEntry<T>
    {
        public ConfigEntry<T> Entry { get; }

        public SyncedEntry(ConfigEntry<T> entry) { Entry = entry; }

        public T Value => Entry.Value;
    }

    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public string GUID { get; }

        public SyncedConfig2(string guid) { GUID = guid; }
    }

    public static class ConfigManager
    {
        public static readonly Dictionary<string, List<object>> Registered = new Dictionary<string, List<object>>();

        /// <summary>Records the config's synced entries; one that was never bound can't be synced.</summary>
        public static void Register<T>(T config) where T : SyncedConfig2<T>
        {
            var entries = new List<object>();
            for (var type = config.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                             .Where(f => f.GetCustomAttribute<SyncedEntryFieldAttribute>() != null))
                    entries.Add(field.GetValue(config) ?? throw new InvalidOperationException(field.Name + " is not bound."));
            Registered[config.GUID] = entries;
        }
    }
}

namespace CSync.Extensions
{
    public static class SyncedBindingExtensions
    {
        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description) =>
            new SyncedEntry<T>(configFile.Bind(section, key, defaultValue, description));

        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description) =>
            new SyncedEntry<T>(configFile.Bind(section, key, defaultValue, description));
    }
}
