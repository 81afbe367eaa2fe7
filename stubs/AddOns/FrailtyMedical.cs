// Stand-in for the FrailtyMedical add-on: its plug-in, the health setter and the buff heal that
// the plug-in's Compat patches, and the API that DeathCause reads borrowed time from. A player put
// on borrowed time lives on until it ends, and then the add-on kills them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace FrailtyMedical
{
    [BepInPlugin("Miles.FrailtyMedical", "FrailtyMedical", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => Api.Borrowed.Clear();

        void Update() => Api.Tick();
    }

    public static class Effects
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetHealth(PlayerControllerB player, int health) => player.health = Mathf.Clamp(health, 0, 100);
    }

    public enum BuffKind { Bandaged, Regenerating }

    public class Buff
    {
        public BuffKind kind;
        public int health;
    }

    public static class Buffs
    {
        /// <summary>A buff's heal: its health added, up to 100.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Heal(PlayerControllerB player, Buff buff) => player.health = Mathf.Min(100, player.health + buff.health);
    }

    public static class Api
    {
        /// <summary>When each player's borrowed time ends.</summary>
        internal static readonly Dictionary<PlayerControllerB, float> Borrowed = new Dictionary<PlayerControllerB, float>();

        /// <summary>True while the add-on kills a player whose borrowed time ran out.</summary>
        public static bool BorrowedTimeRanOut;

        public static bool OnBorrowedTime(PlayerControllerB player) => Borrowed.ContainsKey(player);

        /// <summary>Keeps a player who would have died alive for this many seconds more.</summary>
        public static void BorrowTime(PlayerControllerB player, float seconds) => Borrowed[player] = Time.time + seconds;

        internal static void Tick()
        {
            foreach (var player in Borrowed.Where(b => Time.time >= b.Value).Select(b => b.Key).ToList())
            {
                BorrowedTimeRanOut = true;
                player.KillPlayer(Vector3.zero);
                BorrowedTimeRanOut = false;
                Borrowed.Remove(player);
            }
        }
    }
}
