/*
 * Connects the player controller to the condition system through Harmony. On Awake, each player
 * gets one ConditionManager and Compat.LateInit runs. A prefix and postfix pair around
 * DamagePlayer measures the health actually lost and, for the owning player only, passes it to
 * FrailtyApi.RaiseHurt and ConditionManager.OnDamage. Look input is scaled and jumping is blocked
 * while the condition manager reports the player frozen. BaboonPatch raises a flag only for the
 * length of a baboon collision call, so damage taken inside it is reported as a baboon attack.
 */
using System;
using Frailty.Manager;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Frailty.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal class PlayerPatch
    {
        [HarmonyPatch("Awake"), HarmonyPrefix]
        static void Awake(PlayerControllerB __instance)
        {
            // The check stops a second manager from being added if Awake runs again on the same
            // object.
            if (!__instance.gameObject.GetComponent<ConditionManager>())
                __instance.gameObject.AddComponent<ConditionManager>();

            Compat.LateInit();
        }

        /// <summary>
        /// Running first captures health before any other prefix can change it. The postfix runs
        /// last, so the drop includes every other patch's effect.
        /// </summary>
        [HarmonyPatch("DamagePlayer"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void DamagePrefix(PlayerControllerB __instance, out int __state)
        {
            __state = __instance.health;
        }

        [HarmonyPatch("DamagePlayer"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void DamagePostfix(PlayerControllerB __instance, int __state,
            CauseOfDeath causeOfDeath, bool fallDamage)
        {
            try
            {
                if (!__instance.IsOwner || __instance.isPlayerDead) return;
                // For example, health going from 100 to 70 gives 30. Zero or negative changes,
                // such as blocked damage or healing, are ignored.
                int taken = __state - __instance.health;
                if (taken <= 0) return;

                // Damage counts as a fall when the caller flags it or the cause is Gravity.
                bool fall = fallDamage || causeOfDeath == CauseOfDeath.Gravity;
                FrailtyApi.RaiseHurt(__instance, taken, causeOfDeath, fall);

                var conditions = __instance.GetComponent<ConditionManager>();
                if (conditions != null)
                    conditions.OnDamage(causeOfDeath, taken, fall, BaboonPatch.Attacking);
            }
            catch (Exception e) { Plugin.mls.LogError("DamagePlayer: " + e); }
        }

        /// <summary>
        /// Returns 1, meaning no change, unless the local condition manager exists and is frozen
        /// and the config is loaded.
        /// </summary>
        static float LookScale()
        {
            var m = FrailtyApi.Local;
            if (m == null || !m.Frozen || FrailtyConfig.Instance == null) return 1f;
            return FrailtyConfig.Instance.ParalysisLookSpeed.Value;
        }

        [HarmonyPatch("CalculateNormalLookingInput"), HarmonyPrefix]
        static void NormalLook(PlayerControllerB __instance, ref Vector2 inputVector)
        {
            if (__instance.IsOwner) inputVector *= LookScale();
        }

        [HarmonyPatch("CalculateSmoothLookingInput"), HarmonyPrefix]
        static void SmoothLook(PlayerControllerB __instance, ref Vector2 inputVector)
        {
            if (__instance.IsOwner) inputVector *= LookScale();
        }

        [HarmonyPatch("Jump_performed"), HarmonyPrefix]
        static bool Jump(PlayerControllerB __instance)
        {
            // Other players' jumps are never touched.
            if (!__instance.IsOwner) return true;
            var m = __instance.GetComponent<ConditionManager>();
            // Returning false makes Harmony skip the original jump handler while frozen.
            return m == null || !m.Frozen;
        }
    }

    [HarmonyPatch(typeof(BaboonBirdAI), "OnCollideWithPlayer")]
    internal class BaboonPatch
    {
        /// <summary>
        /// This is true only during BaboonBirdAI.OnCollideWithPlayer. The finalizer resets it even
        /// if that call throws.
        /// </summary>
        internal static bool Attacking;

        [HarmonyPrefix]
        static void Prefix() => Attacking = true;

        [HarmonyFinalizer]
        static void Finalizer() => Attacking = false;
    }
}
