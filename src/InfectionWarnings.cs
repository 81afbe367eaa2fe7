/*
 * Adds on-screen warnings for the local player around two CadaverGrowthAI methods. Each Harmony
 * prefix reads a private float through a field reference and hands it to its postfix as __state,
 * with -1 when it cannot be read. The postfix reads the field again and compares. When
 * InfectPlayers raises the immunity timer, the postfix shows the air filter's quality. When
 * ProgressPlayerInfections lowers the signs meter for an infected local player, the postfix
 * triggers the fever display and sometimes plays a random vine sound. A failure in each kind of
 * warning is logged only once.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Frailty
{
    // Tells the player why their air filter stopped working or why the fever is getting worse.
    [HarmonyPatch(typeof(CadaverGrowthAI))]
    internal static class InfectionWarnings
    {
        /// <summary>
        /// Timer values at or above this show the filter as inoperative. Below it, quality is
        /// |timer - 4| / 4 as a percentage, so a timer of 1 shows 75% and a timer of 3 shows 25%.
        /// </summary>
        const float MultiplayerFilterLimit = 4f;

        /// <summary>
        /// These references are resolved once. Field returns null when the lookup throws, so every
        /// use checks for null first.
        /// </summary>
        static readonly AccessTools.FieldRef<CadaverGrowthAI, float> immunity = Field("localPlayerImmunityTimer");
        static readonly AccessTools.FieldRef<CadaverGrowthAI, float> signs = Field("showSignsMeter");
        static readonly MethodInfo fever = AccessTools.Method(typeof(CadaverGrowthAI), "DisplayFeverStatusEffect");

        /// <summary>
        /// Each flag stops its kind of error from being logged more than once per session.
        /// </summary>
        static bool loggedFilter;
        static bool loggedSigns;

        static AccessTools.FieldRef<CadaverGrowthAI, float> Field(string name)
        {
            try { return AccessTools.FieldRefAccess<CadaverGrowthAI, float>(name); }
            catch { return null; }
        }

        /// <summary>
        /// Warnings show only when the config toggle is on, the round has connected players and the
        /// HUD exists.
        /// </summary>
        static bool On
        {
            get
            {
                var config = FrailtyConfig.Instance;
                var sor = StartOfRound.Instance;
                return config != null && config.InfectionWarnings != null && config.InfectionWarnings.Value
                    && sor != null && sor.connectedPlayersAmount > 0
                    && HUDManager.Instance != null;
            }
        }

        static PlayerControllerB Local
            => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        [HarmonyPatch("InfectPlayers"), HarmonyPrefix]
        static void FilterBefore(CadaverGrowthAI __instance, out float __state)
        {
            // -1 tells the postfix there is no baseline, so it shows nothing.
            __state = -1f;
            try { if (immunity != null) __state = immunity(__instance); } catch { }
        }

        [HarmonyPatch("InfectPlayers"), HarmonyPostfix]
        static void FilterAfter(CadaverGrowthAI __instance, float __state)
        {
            try
            {
                if (!On || immunity == null || __state < 0f) return;
                var timer = immunity(__instance);
                // Only an increase in the timer during the call counts as the filter being
                // overwhelmed.
                if (timer <= __state) return;

                string quality = timer >= MultiplayerFilterLimit
                    ? "HEALTH RISK!\nAir filter overwhelmed by particulates;\n\nFilter inoperative!"
                    : "HEALTH RISK!\nAir filter overwhelmed by particulates;\n\nFilter quality: " + Mathf.RoundToInt(Mathf.Lerp(0f, 100f, Mathf.Abs(timer - MultiplayerFilterLimit) / MultiplayerFilterLimit)) + "%";
                HUDManager.Instance.DisplayStatusEffect(quality);
            }
            catch (System.Exception e) { Once("filter", e); }
        }

        [HarmonyPatch("ProgressPlayerInfections"), HarmonyPrefix]
        static void SignsBefore(CadaverGrowthAI __instance, out float __state)
        {
            __state = -1f;
            try { if (signs != null) __state = signs(__instance); } catch { }
        }

        [HarmonyPatch("ProgressPlayerInfections"), HarmonyPostfix]
        static void SignsAfter(CadaverGrowthAI __instance, float __state)
        {
            try
            {
                if (!On) return;
                var player = Local;
                var infections = __instance.playerInfections;
                // The player's client id indexes playerInfections, so an id past the end of the
                // array means there is no data for this player.
                if (player == null || player.isPlayerDead || infections == null || (int)player.playerClientId >= infections.Length) return;

                int client = (int)player.playerClientId;
                var info = infections[client];
                if (info == null || !info.infected) return;

                // At a full infection meter the fever path is skipped. The only message left is
                // the burst warning, shown while burstMeter is in [0.9, 1), the ship is not
                // leaving and more than one player is alive.
                if (info.infectionMeter >= 1f)
                {
                    if (info.burstMeter >= 0.9f && info.burstMeter < 1f
                        && !StartOfRound.Instance.shipIsLeaving && StartOfRound.Instance.livingPlayers > 1)
                        HUDManager.Instance.DisplayStatusEffect("HIGH FEVER DETECTED!!!\nFOREIGN BODIES DETECTED!!!\nIRREGULAR BRAINWAVE DETECTED!!!");
                    return;
                }

                // Healing, or a missing field or baseline, suppresses the fever display.
                if (info.healing > 0 || signs == null || __state < 0f) return;
                // The fever display fires only when the signs meter dropped during this call.
                if (signs(__instance) >= __state) return;

                fever?.Invoke(__instance, new object[] { client, 0.8f });

                // Severe infections with the meter in (0.6, 0.8] get a 50% chance of a vine sound,
                // but only if the audio source and clips are present.
                if (info.severe && info.infectionMeter > 0.6f && info.infectionMeter <= 0.8f
                    && Random.Range(0, 100) < 50
                    && __instance.vinesInHeadAudio != null && __instance.vinesInHeadSFX != null && __instance.vinesInHeadSFX.Length > 0)
                {
                    // Random pitch from 0.8 to 1.2, a random clip and a volume from 0.3 to 1 keep
                    // repeats from sounding identical.
                    __instance.vinesInHeadAudio.pitch = Random.Range(0.8f, 1.2f);
                    __instance.vinesInHeadAudio.PlayOneShot(__instance.vinesInHeadSFX[Random.Range(0, __instance.vinesInHeadSFX.Length)], Random.Range(0.3f, 1f));
                }
            }
            catch (System.Exception e) { Once("signs", e); }
        }

        static void Once(string what, System.Exception e)
        {
            // Any key other than "filter" uses the signs flag.
            if (what == "filter" ? loggedFilter : loggedSigns) return;
            if (what == "filter") loggedFilter = true; else loggedSigns = true;
            Plugin.mls.LogWarning("Infection warnings (" + what + "): " + e.Message);
        }
    }
}
