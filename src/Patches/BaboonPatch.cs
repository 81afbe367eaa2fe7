/*
 * Sets Attacking only while the baboon hawk's player-collision handler is running, so damage taken
 * during that call can be traced to it.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Frailty.Manager;

namespace Frailty.Patches;

[HarmonyPatch(typeof(BaboonBirdAI), "OnCollideWithPlayer")]
class BaboonPatch
{
    internal static bool Attacking; // the baboon hawk damaging its target right now

    [HarmonyPrefix] static void Prefix() => Attacking = true;
    /// <summary>
    /// A finalizer runs even when the original method throws, so the flag can't stay true after a
    /// failed call.
    /// </summary>
    [HarmonyFinalizer] static void Finalizer() => Attacking = false;
}
