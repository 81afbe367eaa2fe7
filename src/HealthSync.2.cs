/*
 * Sends each player's health from the machine that owns that player to every other machine. It
 * uses a named custom message that carries a client index and a health value. Register must run
 * from StartOfRound.Start before any message can be received. Send writes the pair. A non-server
 * sends it to the server, which checks the sender and relays it to everyone. OnHealth applies the
 * value to remote copies only.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Frailty
{
    // Keeps every client's copy of each player's health in step with the host's. The game decides damage
    // on the host but corrects health on remote copies only through damage / heal RPCs, so the host's
    // reading of someone's health can drift out of sync — then killing them by shooting says they were
    // already dead, because the round compares the damage against that stale number. Syncing it directly
    // removes the drift.
    [HarmonyPatch]
    public static class HealthSync
    {
        private const string Msg = "Chaos.Frailty.Health";
        /// <summary>
        /// The messaging manager the handler was last registered on. Comparing against it stops a
        /// second registration within the same session.
        /// </summary>
        private static CustomMessagingManager registeredOn;

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void Register()
        {
            NetworkManager mgr = NetworkManager.Singleton;
            // Once per messaging manager: a new session brings a new one, which needs the handler too.
            if (mgr == null || mgr.CustomMessagingManager == null || registeredOn == mgr.CustomMessagingManager) return;
            registeredOn = mgr.CustomMessagingManager;
            mgr.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnHealth);
        }

        public static void Send(PlayerControllerB player)
        {
            NetworkManager mgr = NetworkManager.Singleton;
            if (mgr == null || player == null || mgr.CustomMessagingManager == null) return;
            try
            {
                // Sixteen bytes is enough for the two 4-byte ints written below.
                using (FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
                {
                    // The client id is sent as an int because OnHealth uses it directly as an
                    // index into StartOfRound.allPlayerScripts.
                    int clientId = (int)player.playerClientId;
                    w.WriteValueSafe(ref clientId);
                    w.WriteValueSafe(ref player.health);
                    // Reliable, so the value isn't lost if a packet drops.
                    if (mgr.IsServer)
                        mgr.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.Reliable);
                    else
                        mgr.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
                }
            }
            catch (Exception e)
            {
                Plugin.mls.LogWarning("Health sync: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the fields in the same order Send writes them: client index first, then health.
        /// Any read failure is caught and logged.
        /// </summary>
        private static void OnHealth(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out int clientId);
                r.ReadValueSafe(out int health);
                NetworkManager mgr = NetworkManager.Singleton;
                PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
                // Out-of-range indices are dropped. For example, with 4 player scripts, only 0 to
                // 3 are accepted.
                if (players == null || clientId < 0 || clientId >= players.Length) return;
                PlayerControllerB player = players[clientId];
                // The server takes a client's word on the player it controls, and on no other, and passes
                // it on to everyone, so all end up agreeing.
                // A client ignores its own health when it comes back, since that is handled locally.
                if (mgr.IsServer && sender != mgr.LocalClientId)
                {
                    // A message about a player the sender doesn't own is dropped before it is
                    // relayed or applied.
                    if (player == null || player.OwnerClientId != sender) return;
                    // The server relays first. It then applies the value to its own copy below,
                    // unless that player is the host's local player.
                    using (FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
                    {
                        w.WriteValueSafe(ref clientId);
                        w.WriteValueSafe(ref health);
                        mgr.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.Reliable);
                    }
                }
                // Dead players are skipped, so a late message cannot give health back to a corpse.
                if (player == null || player == GameNetworkManager.Instance.localPlayerController || player.isPlayerDead) return;
                player.health = health;
            }
            catch (Exception e)
            {
                Plugin.mls.LogWarning("Health sync: " + e.Message);
            }
        }
    }
}
