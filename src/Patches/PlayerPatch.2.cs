/*
 * Hooks PlayerControllerB so that each player carries a ConditionManager, and so that damage the
 * owner takes is passed on as conditions. The damage prefix saves health through Harmony's
 * __state, and the postfix compares it with health after the hit to find the real loss. The look
 * and jump prefixes scale or block the owner's input while the manager reports Frozen.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Frailty.Manager;

namespace Frailty.Patches;

[HarmonyPatch(typeof(PlayerControllerB))]
class PlayerPatch
{
    // Each player gets its own effects.
    [HarmonyPatch("Awake")]
    [HarmonyPrefix]
    static void Awake(PlayerControllerB __instance)
    {
        // The check stops a second ConditionManager from being added if Awake runs again on the
        // same object.
        if (!__instance.gameObject.GetComponent<ConditionManager>()) __instance.gameObject.AddComponent<ConditionManager>();
    }

    // Remember health before the hit
    [HarmonyPatch("DamagePlayer")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static void DamagePrefix(PlayerControllerB __instance, out int __state)
    {
        // First priority records health before any other prefix can change it.
        __state = __instance.health;
    }

    // Apply conditions from the hit
    [HarmonyPatch("DamagePlayer")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void DamagePostfix(PlayerControllerB __instance, int __state, CauseOfDeath causeOfDeath, bool fallDamage)
    {
        try
        {
            if (!__instance.IsOwner || __instance.isPlayerDead) return;
            // Example: health 100 before and 70 after gives 30. If a hit is fully blocked or heals
            // the player, the result is zero or less and is ignored.
            int taken = __state - __instance.health; // actual health lost
            if (taken <= 0) return;
            bool isFall = fallDamage || causeOfDeath == CauseOfDeath.Gravity;
            FrailtyApi.RaiseHurt(__instance, taken, causeOfDeath, isFall); // lets other mods react
            ConditionManager m = __instance.GetComponent<ConditionManager>();
            // Attacking is true only while the baboon hawk's collision handler is on the stack.
            if (m != null) m.OnDamage(causeOfDeath, taken, isFall, BaboonPatch.Attacking);
        }
        catch (System.Exception e) { Plugin.mls.LogError("DamagePlayer: " + e); }
    }

    // Slow a paralyzed player's look (and stop their jumps, below in Jump_performed).
    static float LookScale()
    {
        // Reads the local player's manager, so callers must apply the result only to the owned
        // player.
        ConditionManager m = FrailtyApi.Local;
        return (m != null && m.Frozen && FrailtyConfig.Instance != null)
            ? FrailtyConfig.Instance.ParalysisLookSpeed.Value : 1f;
    }

    [HarmonyPatch("CalculateNormalLookingInput")]
    [HarmonyPrefix]
    static void NormalLook(PlayerControllerB __instance, ref Vector2 inputVector)
    {
        // Example: a look speed setting of 0.25 turns an input of (8, 4) into (2, 1).
        if (__instance.IsOwner) inputVector *= LookScale();
    }

    [HarmonyPatch("CalculateSmoothLookingInput")]
    [HarmonyPrefix]
    static void SmoothLook(PlayerControllerB __instance, ref Vector2 inputVector)
    {
        if (__instance.IsOwner) inputVector *= LookScale();
    }

    // Stop jumps while the paralysis is on.
    [HarmonyPatch("Jump_performed")]
    [HarmonyPrefix]
    static bool Jump(PlayerControllerB __instance)
    {
        if (!__instance.IsOwner) return true;
        ConditionManager m = __instance.GetComponent<ConditionManager>();
        // Returning false skips the original method. For example, with no manager present, true is
        // returned and the jump happens.
        return m == null || !m.Frozen; // returning false skips the jump
    }
}
