/*
 * Harmony postfixes pass game events to the local player's ConditionManager. While a valve has
 * burst and is unrepaired, gas damage is reported on each valve update that the player is within 9
 * units. Zap gun shocks signal ZapStarted and ZapStopped. Reviving dead players calls
 * FrailtyApi.AcceptHealth. The zap patches find their targets by name at runtime and are skipped
 * when a target is absent.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Frailty.Patches
{
    [HarmonyPatch(typeof(SteamValveHazard), "Update")]
    internal class SteamValveHazardPatch
    {
        /// <summary>
        /// Cached references to the valve's private flags, read on every update.
        /// </summary>
        private static readonly AccessTools.FieldRef<SteamValveHazard, bool> burst = AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBurst");
        private static readonly AccessTools.FieldRef<SteamValveHazard, bool> repaired = AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBeenRepaired");

        [HarmonyPostfix]
        private static void Update(SteamValveHazard __instance)
        {
            PlayerControllerB me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // A missing valveAudio also exits, because its position is where the distance is
            // measured from.
            if (me == null || !burst(__instance) || repaired(__instance) || __instance.valveAudio == null)
                return;
            // This postfix runs on every valve Update, so OnDamage fires repeatedly while the
            // player stays in range.
            if (Vector3.Distance(me.transform.position, __instance.valveAudio.transform.position) >= 9f)
                return;
            Manager.ConditionManager cond = me.GetComponent<Manager.ConditionManager>();
            if (cond != null)
                cond.OnDamage(Manager.OtherDamageType.Gaz);
        }
    }

    [HarmonyPatch]
    internal class ZapStartPatch
    {
        static MethodBase TargetMethod() { return ZapMethods.Find("ShockWithGun"); }
        /// <summary>
        /// Returning false when the method is absent makes Harmony skip this patch instead of
        /// failing.
        /// </summary>
        static bool Prepare() { return ZapMethods.Find("ShockWithGun") != null; }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            // Exceptions are logged here rather than propagated into the game's shock method.
            try { Manager.ConditionManager cond = ZapMethods.Local(__instance); if (!ReferenceEquals(cond, null)) cond.ZapStarted(); }
            catch (Exception e) { Plugin.mls.LogWarning("Zap Gun: " + e.Message); }
        }
    }

    [HarmonyPatch]
    internal class ZapStopPatch
    {
        static MethodBase TargetMethod() { return ZapMethods.Find("StopShockingWithGun"); }
        static bool Prepare() { return ZapMethods.Find("StopShockingWithGun") != null; }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            try { Manager.ConditionManager cond = ZapMethods.Local(__instance); if (!ReferenceEquals(cond, null)) cond.ZapStopped(); }
            catch (Exception e) { Plugin.mls.LogWarning("Zap Gun: " + e.Message); }
        }
    }

    internal static class ZapMethods
    {
        internal static MethodBase Find(string name)
        {
            var methods = AccessTools.GetDeclaredMethods(typeof(PlayerControllerB));
            // Also accepts names ending in ".name", which covers explicit interface
            // implementations.
            foreach (MethodInfo method in methods) { if (method.Name == name || method.Name.EndsWith("." + name)) return method; }
            Plugin.mls.LogWarning("Zap Gun: PlayerControllerB." + name + " not found.");
            return null;
        }

        internal static Manager.ConditionManager Local(PlayerControllerB p)
        {
            // Other players get null, so their shocks never change local conditions.
            return (p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController)
                ? p.GetComponent<Manager.ConditionManager>()
                : null;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
    internal class ReviveAllPatch
    {
        [HarmonyPostfix]
        private static void Postfix() { FrailtyApi.AcceptHealth(); }
    }
}
