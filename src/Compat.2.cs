/*
 * Hooks two optional plugins into the condition system; each is found at startup by looking up its
 * plugin GUID in the BepInEx chainloader. For the plugin with bandage and medical kit scripts,
 * Init patches three methods with Harmony only when all four reflected members resolve, and the
 * patches then call Treat on the local player's ConditionManager when healing happens. For the
 * perk plugin nothing is patched: Init caches one static method and two static fields, which
 * PerkDrainScale and ReportStaminaDelta use later. A reflected call that throws clears its cached
 * handle, so that hook turns off instead of failing again.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Frailty.Manager;


namespace Frailty
{
    internal static class Compat
    {
        /// <summary>
        /// Set true only after all three patches are applied. It stays false if any member is
        /// missing or patching throws.
        /// </summary>
        internal static bool UsualScrap;

        /// <summary>
        /// Cached reflection handles into the perk plugin. A null handle turns the matching hook
        /// off.
        /// </summary>
        private static System.Reflection.MethodInfo acPerkScale;
        private static System.Reflection.FieldInfo acDelta;
        private static System.Reflection.FieldInfo acFrame;
        private static System.Reflection.FieldInfo bandageUses;

        internal static void Init(Harmony harmony)
        {
            var usual = FindPluginAssembly("Emil.UsualScrap");
            if (usual != null)
            {
                try
                {
                    var bandages = usual.GetType("UsualScrap.Behaviors.BandagesScript", false);
                    var medkit = usual.GetType("UsualScrap.Behaviors.MedicalKitScript", false);

                    var bandageHeal = bandages != null
                        ? AccessTools.Method(bandages, "Heal", Type.EmptyTypes) : null;
                    var bandageActivate = bandages != null
                        ? AccessTools.Method(bandages, "ItemActivate") : null;
                    bandageUses = bandages != null ? AccessTools.Field(bandages, "uses") : null;
                    var medkitHeal = medkit != null
                        ? AccessTools.Method(medkit, "Heal", new[] { typeof(int), typeof(bool) }) : null;

                    // All four lookups must succeed, so a partial match leaves the other plugin
                    // untouched rather than half patched.
                    if (bandageHeal != null && bandageActivate != null && bandageUses != null
                        && medkitHeal != null)
                    {
                        harmony.Patch(bandageHeal,
                            prefix: new HarmonyMethod(typeof(Compat), nameof(BandageHeal)));
                        harmony.Patch(bandageActivate,
                            prefix: new HarmonyMethod(typeof(Compat), nameof(BandageActivate)));
                        // The prefix and postfix share the target's starting health through
                        // Harmony's __state parameter.
                        harmony.Patch(medkitHeal,
                            prefix: new HarmonyMethod(typeof(Compat), nameof(MedkitHealPrefix)),
                            postfix: new HarmonyMethod(typeof(Compat), nameof(MedkitHealPostfix)));
                        UsualScrap = true;
                        Plugin.mls.LogInfo("UsualScrap found: Bandages and the Medical Kit treat bleeding. Laceration / Fatal Bleeding are possible.");
                    }
                    else Plugin.mls.LogWarning("UsualScrap changed: Bandages / Medical Kit don't treat bleeding, no Laceration / Fatal Bleeding.");
                }
                catch (Exception e)
                {
                    Plugin.mls.LogError("UsualScrap compatibility: " + e);
                }
            }

            var ac = FindPluginAssembly("com.potatoepet.AdvancedCompany");
            if (ac != null)
            {
                // Only a lookup, with no patching. The log below reports whether the scale method
                // was found, but the two fields are looked up and used independently of it.
                var perks = ac.GetType("AdvancedCompany.Patches.PlayerControllerB", false);
                if (perks != null)
                {
                    acPerkScale = AccessTools.Method(perks, "StaminaPerkScale");
                    acDelta = AccessTools.Field(perks, "FrailtyStaminaDelta");
                    acFrame = AccessTools.Field(perks, "FrailtyStaminaFrame");
                }
                Plugin.mls.LogInfo(acPerkScale != null
                    ? "AdvancedCompany found: its perks can reduce the leg injury drain."
                    : "AdvancedCompany found, but not the LansaNix v.81 version: perks don't change the leg injury drain.");
            }
        }

        private static System.Reflection.Assembly FindPluginAssembly(string guid)
        {
            // Returns null when the GUID is not loaded or its plugin instance is null. Otherwise
            // it returns the assembly that defines the plugin class.
            return Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null
                ? info.Instance.GetType().Assembly : null;
        }

        /// <summary>
        /// Returns the perk plugin's multiplier for this player and drain. It returns 1 when the
        /// hook is off, so callers can always multiply by the result. The first exception clears
        /// the cached method, and every later call returns 1 without invoking it.
        /// </summary>
        internal static float PerkDrainScale(PlayerControllerB player, float delta)
        {
            if (acPerkScale == null) return 1f;
            try { return Convert.ToSingle(acPerkScale.Invoke(null, new object[] { player, delta })); }
            catch
            {
                acPerkScale = null;
                return 1f;
            }
        }

        /// <summary>
        /// Writes the delta and the current Time.frameCount into the perk plugin's static fields. A
        /// failed write nulls acDelta, which the guard then treats as off.
        /// </summary>
        internal static void ReportStaminaDelta(float delta)
        {
            if (acDelta == null || acFrame == null) return;
            try
            {
                acDelta.SetValue(null, delta);
                acFrame.SetValue(null, Time.frameCount);
            }
            catch { acDelta = null; }
        }

        /// <summary>
        /// Non-null only for the local player's own ConditionManager, so heals on remote players
        /// never change local conditions.
        /// </summary>
        private static ConditionManager LocalManagerIf(PlayerControllerB p)
        {
            return p != null && GameNetworkManager.Instance != null
                && p == GameNetworkManager.Instance.localPlayerController
                    ? p.GetComponent<ConditionManager>() : null;
        }

        private static bool HasBleed(ConditionManager m)
        {
            return m != null && (m.HasCondition(ConditionType.Bleeding)
                || m.HasCondition(ConditionType.Laceration)
                || m.HasCondition(ConditionType.FatalBleeding));
        }

        private static void BandageActivate(GrabbableObject __instance, bool buttonDown)
        {
            try
            {
                var held = __instance.playerHeldBy;
                // Below 100 health this prefix does nothing and the original activation runs
                // unchanged. At full health it still sends the heal request when the local holder
                // is bleeding.
                if (!buttonDown || held == null || held.health < 100) return;
                if (!HasBleed(LocalManagerIf(held))) return;
                // Looked up on the runtime type at each press. If the method is absent, the
                // null-conditional skips the call.
                AccessTools.Method(__instance.GetType(), "HealServerRpc")
                    ?.Invoke(__instance, null);
            }
            catch (Exception e) { Plugin.mls.LogWarning("Bandage: " + e.Message); }
        }

        /// <summary>
        /// Returning false skips the original Heal, and returning true lets it run, which is also
        /// what happens after any exception.
        /// </summary>
        private static bool BandageHeal(GrabbableObject __instance)
        {
            try
            {
                var held = __instance.playerHeldBy;
                var manager = LocalManagerIf(held);
                // Treatment is applied for the local holder whatever their health.
                if (manager != null && FrailtyConfig.Instance != null)
                    manager.Treat(FrailtyConfig.Instance.BandageSeconds.Value);
                // At 100 health or more a use is consumed here instead of healing: 3 becomes 2, 2
                // becomes 1, and 1 removes the item. Any other count stays as it is.
                if (held != null && held.health >= 100)
                {
                    var uses = (int)bandageUses.GetValue(__instance);
                    if (uses > 1 && uses <= 3) bandageUses.SetValue(__instance, uses - 1);
                    else if (uses == 1)
                    {
                        // The item is dropped only when it is flagged as held on the server, but
                        // it is destroyed in every case.
                        if (__instance.heldByPlayerOnServer && __instance.playerHeldBy != null)
                            __instance.playerHeldBy.DiscardHeldObject();
                        UnityEngine.Object.Destroy(__instance.gameObject);
                    }
                    return false;
                }
            }
            catch (Exception e) { Plugin.mls.LogWarning("Bandage: " + e.Message); }
            return true;
        }

        private static void MedkitHealPrefix(GrabbableObject __instance, int playerID,
            bool otherplayer, out int __state)
        {
            // A value of -1 tells the postfix to do nothing. It is replaced by the target's health
            // only when the target is the local player.
            __state = -1;
            try
            {
                // With otherplayer set, the target is taken by index into allPlayerScripts. An
                // out-of-range index throws, and the empty catch leaves -1.
                var target = otherplayer
                    ? StartOfRound.Instance.allPlayerScripts[playerID] : __instance.playerHeldBy;
                if (LocalManagerIf(target) != null) __state = target.health;
            }
            catch { }
        }

        private static void MedkitHealPostfix(GrabbableObject __instance, int playerID,
            bool otherplayer, int __state)
        {
            if (__state < 0 || FrailtyConfig.Instance == null) return;
            try
            {
                var target = otherplayer
                    ? StartOfRound.Instance.allPlayerScripts[playerID] : __instance.playerHeldBy;
                // Treatment applies only when the original Heal actually raised health above the
                // recorded value.
                if (target == null || target.health <= __state) return;
                var manager = LocalManagerIf(target);
                // A self-heal counts for 0.3 of the configured rate and a heal on another player
                // for 0.1. With a rate of 10, that gives 3 and 1 treatment seconds.
                if (manager != null)
                    manager.Treat(FrailtyConfig.Instance.MedkitSecondsPerSecond.Value
                        * (otherplayer ? 0.1f : 0.3f));
            }
            catch { }
        }
    }
}
