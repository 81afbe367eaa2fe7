using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Frailty;
using Frailty.Manager;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Frailty.Tests
{
    /// <summary>
    /// The host's part for a test, as a user's game runs it: a fresh process's state, the settings
    /// file a user wrote, the add-on stand-ins and then the plug-in loaded by the stand-in mod
    /// loader, and a round with the local player and the HUD.
    /// </summary>
    internal static class Game
    {
        static StringWriter log = new StringWriter();

        public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");

        /// <summary>What the plug-in and the stand-ins have logged since the start.</summary>
        public static string Log => log.ToString();

        public static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

        public static ConditionManager Conditions => Local.GetComponent<ConditionManager>();

        /// <summary>Starts anew; settings is the text of the plug-in's .cfg, null for none.</summary>
        public static PlayerControllerB Start(string settings = null, int players = 1, int local = 0, params Type[] addOns)
        {
            Fresh();
            if (settings != null) File.WriteAllText(ConfigFile, settings);
            foreach (var addOn in addOns) Chainloader.LoadPlugin(addOn);
            Chainloader.LoadPlugin(typeof(Plugin));
            Round.Begin(players, local);
            Engine.Frame();
            return Local;
        }

        /// <summary>A new process's state: no patches, an empty scene, the clock at 0, no settings file.</summary>
        public static void Fresh()
        {
            new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
            Engine.Reset();
            Chainloader.PluginInfos.Clear();
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsLiteral) continue;
                    if (field.IsInitOnly) field.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(field.GetValue(null), null);
                    else field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                }
            Traverse.Create(typeof(DeathCause)).Field("lastEnemyTime").SetValue(-10f);
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "frailty-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Paths.ConfigPath);
            File.Delete(ConfigFile);
            log = new StringWriter();
            Console.SetOut(log);
        }

        /// <summary>A hit on the local player, as the game deals it.</summary>
        public static void Hit(CauseOfDeath cause, int damage) =>
            Local.DamagePlayer(damage, true, true, cause, 0, cause == CauseOfDeath.Gravity);

        public static void Run(float seconds) => Engine.Run(seconds);

        /// <summary>An item of this kind and weight put in the player's hands.</summary>
        public static T Hold<T>(PlayerControllerB player, float weight = 1f) where T : GrabbableObject
        {
            var item = new GameObject(typeof(T).Name).AddComponent<T>();
            item.itemProperties = new Item { weight = weight };
            item.playerHeldBy = player;
            item.isHeld = item.heldByPlayerOnServer = true;
            player.currentlyHeldObjectServer = item;
            return item;
        }
    }
}
