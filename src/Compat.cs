/*
 * Makes other loaded plugins' medical items and stamina hooks work with this mod's conditions,
 * each found by reflection and patched only when present. Init hooks a bandage and a medical kit,
 * and looks up perk-scaling and stamina tag members; LateInit hooks a companion medical plugin
 * once. The item hooks run only when the compatibility setting is on, and act only through
 * LocalManagerIf, so only the player on this machine gets treated. Reflected members that throw
 * when used are set to null, and later calls then skip them.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Frailty
{
    // Hooks into other mods' medical items so they also treat this mod's
    // bleeding, and lets a perk mod scale the leg injury's stamina drain.
    internal static class Compat
    {
        /// <summary>
        /// Set only when all four bandage and medical kit members were found and patched. Nothing
        /// here clears it again.
        /// </summary>
        internal static bool UsualScrap;

        /// <summary>
        /// Filled by Init from the perk plugin. A null here makes PerkDrainScale return 1.
        /// </summary>
        private static MethodInfo acPerkScale;
        private static FieldInfo acDelta;
        private static FieldInfo acFrame;
        /// <summary>
        /// The bandage's remaining-uses field. BandageHeal reads and writes it when the player is
        /// already at full health.
        /// </summary>
        private static FieldInfo bandageUses;
        /// <summary>
        /// Set before any work, so LateInit does its lookups at most once, even when it returns
        /// early or throws.
        /// </summary>
        private static bool lateDone;
        private static MethodInfo eladsReport;
        /// <summary>
        /// Lets ReportStaminaDelta search for the HUD method only on its first call, not on every
        /// stamina change.
        /// </summary>
        private static bool eladsChecked;

        /// <summary>
        /// Checked against the loaded plugin list on every read, not cached.
        /// </summary>
        internal static bool FrailtyMedical =>
            Chainloader.PluginInfos.ContainsKey("Miles.FrailtyMedical");

        /// <summary>
        /// The bandage and medical kit hooks are all-or-nothing: if any of the four members is
        /// missing, none is patched.
        /// </summary>
        internal static void Init(Harmony harmony)
        {
            Assembly us = FindPluginAssembly("Emil.UsualScrap");
            if (us != null)
            {
                try
                {
                    Type bandages = us.GetType("UsualScrap.Behaviors.BandagesScript", false);
                    Type medkit = us.GetType("UsualScrap.Behaviors.MedicalKitScript", false);
                    // Type.EmptyTypes selects the parameterless Heal overload. The medical kit
                    // needs the (int, bool) overload instead.
                    MethodInfo bandageHeal = bandages != null ? AccessTools.Method(bandages, "Heal", Type.EmptyTypes) : null;
                    MethodInfo bandageUse = bandages != null ? AccessTools.Method(bandages, "ItemActivate") : null;
                    bandageUses = bandages != null ? AccessTools.Field(bandages, "uses") : null;
                    MethodInfo medkitHeal = medkit != null
                        ? AccessTools.Method(medkit, "Heal", new[] { typeof(int), typeof(bool) }) : null;
                    if (bandageHeal != null && bandageUse != null && bandageUses != null && medkitHeal != null)
                    {
                        // The prefix can replace Heal at full health. The postfix accepts the
                        // health gain once Heal has run.
                        harmony.Patch(bandageHeal,
                            prefix: new HarmonyMethod(typeof(Compat), nameof(BandageHeal)),
                            postfix: new HarmonyMethod(typeof(Compat), nameof(BandageHealPostfix)));
                        harmony.Patch(bandageUse,
                            prefix: new HarmonyMethod(typeof(Compat), nameof(BandageActivate)));
                        harmony.Patch(medkitHeal,
                            prefix: new HarmonyMethod(typeof(Compat), nameof(MedkitHealPrefix)),
                            postfix: new HarmonyMethod(typeof(Compat), nameof(MedkitHealPostfix)));
                        UsualScrap = true;
                        Plugin.mls.LogInfo("UsualScrap found. With " +
                            "\"UsualScrap compatibility\" on, its Bandages and Medical Kit treat bleeding.");
                    }
                    else
                    {
                        Plugin.mls.LogWarning("UsualScrap changed: Bandages / Medical Kit don't " +
                            "treat bleeding, no Laceration / Fatal Bleeding.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.mls.LogError("UsualScrap compatibility: " + ex);
                }
            }
            Assembly acp = FindPluginAssembly("com.potatoepet.AdvancedCompany");
            if (acp != null)
            {
                Type pc = acp.GetType("AdvancedCompany.Patches.PlayerControllerB", false);
                if (pc != null)
                {
                    // Any of these may come back null. ReportStaminaDelta needs both tag fields
                    // before it writes.
                    acPerkScale = AccessTools.Method(pc, "StaminaPerkScale");
                    acDelta = AccessTools.Field(pc, "FrailtyStaminaDelta");
                    acFrame = AccessTools.Field(pc, "FrailtyStaminaFrame");
                }
                // The message depends only on whether the scaling method was found, not on the two
                // tag fields.
                Plugin.mls.LogInfo(acPerkScale != null
                    ? "AdvancedCompany found: its perks can reduce the leg injury drain."
                    : "AdvancedCompany found, but not the LansaNix v.81 version: perks " +
                      "don't change the leg injury drain.");
            }
        }

        /// <summary>
        /// Runs after plugins load, so the companion plugin's instance can be found. Its two hooks
        /// are independent, and a missing one does not stop the other.
        /// </summary>
        internal static void LateInit()
        {
            if (lateDone) return;
            lateDone = true;
            try
            {
                Assembly fm = FindPluginAssembly("Miles.FrailtyMedical");
                if (fm == null) return;
                Harmony harmony = Plugin.Instance.harmony;
                Type effects = fm.GetType("FrailtyMedical.Effects", false);
                MethodInfo setHealth = effects != null ? AccessTools.Method(effects, "SetHealth") : null;
                if (setHealth != null)
                    harmony.Patch(setHealth,
                        postfix: new HarmonyMethod(typeof(Compat), nameof(MedAllowed)));
                Type buffs = fm.GetType("FrailtyMedical.Buffs", false);
                MethodInfo buffHeal = buffs != null ? AccessTools.Method(buffs, "Heal") : null;
                if (buffHeal != null)
                    harmony.Patch(buffHeal,
                        postfix: new HarmonyMethod(typeof(Compat), nameof(MedBuffHeal)));
                // Reports the current bleeding setting and notes when either hook was not found.
                Plugin.mls.LogInfo("FrailtyMedical found: no healing while bleeding " +
                    (FrailtyConfig.Instance != null && FrailtyConfig.Instance.LacerationOn.Value
                        ? "is on" : "is off") +
                    " (Bandage, First Aid Kit and Epinephrine still heal)." +
                    (setHealth == null || buffHeal == null
                        ? " (Older hooks not found - fine for FrailtyMedical 0.10+.)" : ""));
            }
            catch (Exception ex)
            {
                Plugin.mls.LogWarning("FrailtyMedical healing hooks: " + ex.Message);
            }
        }

        /// <summary>
        /// Any health the companion plugin sets through SetHealth counts as accepted, so this mod
        /// keeps that health change.
        /// </summary>
        private static void MedAllowed() => FrailtyApi.AcceptHealth();

        /// <summary>
        /// Harmony passes the original arguments as an array. The second argument's "kind" field,
        /// compared as text, decides whether a bandage buff heal is accepted. Errors are swallowed
        /// so they never break the heal itself.
        /// </summary>
        private static void MedBuffHeal(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length < 2 || __args[1] == null) return;
                object kind = AccessTools.Field(__args[1].GetType(), "kind")?.GetValue(__args[1]);
                if (kind != null && kind.ToString() == "Bandaged") FrailtyApi.AcceptHealth();
            }
            catch { }
        }

        /// <summary>
        /// Returns null both when the plugin is not loaded and when its instance has not been
        /// created yet.
        /// </summary>
        private static Assembly FindPluginAssembly(string guid)
        {
            if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo pi) && pi.Instance != null)
                return pi.Instance.GetType().Assembly;
            return null;
        }

        // The leg injury takes less from stamina when the player's own perks
        // already make stamina last longer.
        internal static float PerkDrainScale(PlayerControllerB player, float delta)
        {
            // A factor of 1 leaves the leg injury drain unchanged.
            if (acPerkScale == null) return 1f;
            try
            {
                return Convert.ToSingle(acPerkScale.Invoke(null, new object[] { player, delta }));
            }
            catch
            {
                // After the first failure, scaling stays off for the rest of the session.
                acPerkScale = null;
                return 1f;
            }
        }

        // Announces a change of stamina to the mods that listen for it: a
        // public report method in one, a pair of tag fields in the other.
        internal static void ReportStaminaDelta(float delta)
        {
            if (!eladsChecked)
            {
                eladsChecked = true;
                try
                {
                    // The null-conditional chain leaves eladsReport null when the plugin, type or
                    // method is missing.
                    eladsReport = FindPluginAssembly("me.eladnlg.customhud")
                        ?.GetType("CustomHUD.StatusApi", false)
                        ?.GetMethod("ReportStaminaDelta", BindingFlags.Public | BindingFlags.Static);
                }
                catch { eladsReport = null; }
            }
            if (eladsReport != null)
            {
                // A failed call clears the method, so later reports skip it.
                try { eladsReport.Invoke(null, new object[] { delta }); } catch { eladsReport = null; }
            }
            if (acDelta == null || acFrame == null) return;
            try
            {
                acDelta.SetValue(null, delta);
                // The frame stamp lets the reader tell a delta written this frame from an old one.
                acFrame.SetValue(null, Time.frameCount);
            }
            catch { acDelta = null; }
        }

        /// <summary>
        /// Returns null for remote players, and also when no local player exists yet, which makes
        /// every hook below a no-op for them.
        /// </summary>
        private static Frailty.Manager.ConditionManager LocalManagerIf(PlayerControllerB p)
        {
            if (p == null || GameNetworkManager.Instance == null ||
                p != GameNetworkManager.Instance.localPlayerController) return null;
            return p.GetComponent<Frailty.Manager.ConditionManager>();
        }

        private static bool UsCompat =>
            FrailtyConfig.Instance != null && FrailtyConfig.Instance.UsualScrapCompat.Value;

        /// <summary>
        /// Any of the three bleed conditions counts.
        /// </summary>
        private static bool HasBleed(Frailty.Manager.ConditionManager m) =>
            m != null && (m.HasCondition(Frailty.Manager.ConditionType.Bleeding) ||
                          m.HasCondition(Frailty.Manager.ConditionType.Laceration) ||
                          m.HasCondition(Frailty.Manager.ConditionType.FatalBleeding));

        /// <summary>
        /// Prefix on ItemActivate. It acts only on button press, for a bleeding local player whose
        /// health is 100 or more.
        /// </summary>
        private static void BandageActivate(GrabbableObject __instance, bool buttonDown)
        {
            try
            {
                PlayerControllerB held = __instance.playerHeldBy;
                if (!UsCompat || !buttonDown || held == null || held.health < 100) return;
                if (!HasBleed(LocalManagerIf(held))) return;
                // At full health the bandage would not heal, so start the heal for the bleed.
                AccessTools.Method(__instance.GetType(), "HealServerRpc")?.Invoke(__instance, null);
            }
            catch (Exception ex) { Plugin.mls.LogWarning("Bandage: " + ex.Message); }
        }

        /// <summary>
        /// Prefix on the bandage's Heal. Returning false skips the original Heal, and returning
        /// true lets it run.
        /// </summary>
        private static bool BandageHeal(GrabbableObject __instance)
        {
            if (!UsCompat) return true;
            try
            {
                PlayerControllerB held = __instance.playerHeldBy;
                Frailty.Manager.ConditionManager m = LocalManagerIf(held);
                // Treatment comes before the health check, so the bleed is treated whether or not
                // any health is restored.
                if (m != null && FrailtyConfig.Instance != null)
                    m.Treat(FrailtyConfig.Instance.BandageSeconds.Value);
                if (held != null && held.health >= 100)
                {
                    // Nothing to heal: use up one bandage as the original would.
                    int uses = (int)bandageUses.GetValue(__instance);
                    // For example, 3 uses become 2 and 2 become 1, and at 1 the bandage is dropped
                    // and destroyed. Any other count is left as is, yet Heal is still skipped.
                    if (uses > 1 && uses <= 3) bandageUses.SetValue(__instance, uses - 1);
                    else if (uses == 1)
                    {
                        if (__instance.heldByPlayerOnServer && __instance.playerHeldBy != null)
                            __instance.playerHeldBy.DiscardHeldObject();
                        UnityEngine.Object.Destroy(__instance.gameObject);
                    }
                    return false;
                }
            }
            catch (Exception ex) { Plugin.mls.LogWarning("Bandage: " + ex.Message); }
            // After an exception the original Heal runs as normal.
            return true;
        }

        private static void BandageHealPostfix(GrabbableObject __instance)
        {
            if (!UsCompat) return;
            Frailty.Manager.ConditionManager m = LocalManagerIf(__instance.playerHeldBy);
            if (m != null) m.AcceptHealth();
        }

        /// <summary>
        /// Stores the target's health before the heal, only for the local player. A value of -1
        /// tells the postfix to do nothing.
        /// </summary>
        private static void MedkitHealPrefix(GrabbableObject __instance, int playerID, bool otherplayer,
            out int __state)
        {
            __state = -1;
            if (!UsCompat) return;
            try
            {
                // When healing someone else, playerID indexes allPlayerScripts. Otherwise the
                // target is whoever holds the kit.
                PlayerControllerB t = otherplayer
                    ? StartOfRound.Instance.allPlayerScripts[playerID] : __instance.playerHeldBy;
                if (LocalManagerIf(t) != null) __state = t.health;
            }
            catch { }
        }

        private static void MedkitHealPostfix(GrabbableObject __instance, int playerID, bool otherplayer, int __state)
        {
            if (__state < 0 || FrailtyConfig.Instance == null) return;
            try
            {
                PlayerControllerB t = otherplayer
                    ? StartOfRound.Instance.allPlayerScripts[playerID] : __instance.playerHeldBy;
                // Treats only when the heal actually raised health above the stored value.
                if (t == null || t.health <= __state) return;
                Frailty.Manager.ConditionManager m = LocalManagerIf(t);
                if (m != null)
                {
                    // For example, with the setting at 10, treating yourself gives 3 seconds and
                    // being healed by another player gives 1 second.
                    m.Treat(FrailtyConfig.Instance.MedkitSecondsPerSecond.Value * (otherplayer ? 0.1f : 0.3f));
                    m.AcceptHealth();
                }
            }
            catch { }
        }
    }
}
