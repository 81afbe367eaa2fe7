/*
 * Keeps each player's health value matching across a networked session through one named custom
 * message that carries a player index and a health value. Register runs after StartOfRound.Start
 * and attaches OnHealth to the current messaging manager. Send packs the player's index and
 * health: a server broadcasts it to everyone, while a client sends it to the server. OnHealth
 * checks that a client's report is about the player that client owns, relays it to all, and then
 * every receiver writes the value into that player's script, except for its own local player or a
 * dead one.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Frailty
{
    [HarmonyPatch]
    public static class HealthSync
    {
        /// <summary>
        /// Every peer must register and send under this exact name, or the messages are not routed
        /// to OnHealth.
        /// </summary>
        const string Msg = "Chaos.Frailty.Health";
        /// <summary>
        /// Remembers which manager already has the handler, so later Start calls in the same
        /// session skip registering twice, while a new manager in a later session gets registered
        /// again.
        /// </summary>
        static CustomMessagingManager registeredOn;

        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        static void Register()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || registeredOn == nm.CustomMessagingManager) return;
            registeredOn = nm.CustomMessagingManager;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnHealth);
        }

        public static void Send(PlayerControllerB player)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || player == null || nm.CustomMessagingManager == null) return;
            try
            {
                // 16 bytes of capacity covers the two 4-byte ints written below.
                using var writer = new FastBufferWriter(16, Allocator.Temp);
                // The client id doubles as the index into StartOfRound.allPlayerScripts, which
                // OnHealth relies on.
                int id = (int)player.playerClientId;
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(player.health);
                // The server broadcasts directly, while a client sends only to the server, which
                // relays it in OnHealth.
                if (nm.IsServer)
                    nm.CustomMessagingManager.SendNamedMessageToAll(Msg, writer, NetworkDelivery.Reliable);
                else
                    nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
            catch (Exception e) { Plugin.mls.LogWarning("Health sync: " + e.Message); }
        }

        static void OnHealth(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Reads must follow the write order in Send: index first, then health.
                reader.ReadValueSafe(out int id);
                reader.ReadValueSafe(out int hp);

                var nm = NetworkManager.Singleton;
                var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
                if (players == null || id < 0 || id >= players.Length) return;
                var player = players[id];

                // Only the server relays, and only messages from other peers, so its own
                // broadcasts are not sent out again.
                if (nm.IsServer && sender != nm.LocalClientId)
                {
                    // A client reports only the health of the player it controls.
                    if (player == null || player.OwnerClientId != sender) return;
                    // A fresh writer is built because the incoming reader cannot be forwarded as
                    // it is.
                    using (var writer = new FastBufferWriter(16, Allocator.Temp))
                    {
                        writer.WriteValueSafe(id);
                        writer.WriteValueSafe(hp);
                        nm.CustomMessagingManager.SendNamedMessageToAll(Msg, writer, NetworkDelivery.Reliable);
                    }
                }

                // The local player's own health is never overwritten by the network. For example,
                // client 2 reports 60: every other peer sets players[2].health to 60, and client 2
                // ignores its own relayed copy.
                if (player == null || player == GameNetworkManager.Instance.localPlayerController || player.isPlayerDead) return;
                player.health = hp;
            }
            catch (Exception e) { Plugin.mls.LogWarning("Health sync: " + e.Message); }
        }
    }
}
