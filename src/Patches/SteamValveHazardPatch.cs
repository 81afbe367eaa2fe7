/*
 * Every frame, checks each burst steam valve. If the local player stands within 9 units of an
 * unrepaired one, it reports gas exposure to that player's ConditionManager. Each valve's state is
 * read from its private fields through field references made once.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Frailty.Manager;
using UnityEngine;

namespace Frailty.Patches;

// Burst pipe.
[HarmonyPatch(typeof(SteamValveHazard), "Update")]
class SteamValveHazardPatch
{
    // The hazard's private state fields, read through AccessTools.
    static readonly AccessTools.FieldRef<SteamValveHazard, bool> burst = AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBurst");
    /// <summary>
    /// Field references are built once, when the class loads, and reused each frame.
    /// </summary>
    static readonly AccessTools.FieldRef<SteamValveHazard, bool> repaired = AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBeenRepaired");

    [HarmonyPostfix]
    static void Update(SteamValveHazard __instance)
    {
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Only valves that have burst and are not yet repaired count. A valve without an audio
        // source has no position to measure from.
        if (player == null || !burst(__instance) || repaired(__instance) || __instance.valveAudio == null) return;
        if (Vector3.Distance(player.transform.position, __instance.valveAudio.transform.position) >= 9f) return;
        ConditionManager m = player.GetComponent<ConditionManager>();
        // This runs every frame while the player is in range, so the manager is notified
        // repeatedly, not once.
        if (m != null) m.OnDamage(OtherDamageType.Gaz);
    }
}
