/*
 * Works out, at the moment the local player dies, a readable cause of death and a list of their
 * injuries, then shares both with every peer. Hazard prefixes set a shared context string that
 * their finalizers clear, and enemy collision checks record the last enemy that touched the local
 * player and when. The KillPlayer prefix takes a snapshot before death, and the postfix turns it
 * into text through Work, stores it by player index, labels the body's scan node and sends it. The
 * server relays client messages, and the end-of-game report reads the stored entries. FrailtyApi
 * exposes the local player's conditions, cures, hooks and events to other mods.
 */
using GameNetcodeStuff;
using Frailty.Manager;
using HarmonyLib;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace Frailty {

/// <summary>
/// Works out what killed the local player and shares it with everyone else.
/// The result goes on the dead body's scan node and on the end-of-game report.
/// </summary>
[HarmonyPatch]
    public static class DeathCause
    {
        /// <summary>
        /// Always true; LabelBody and Report check it before doing anything.
        /// </summary>
        private static bool On => true;
        /// <summary>
        /// Message name used both to register the handler and to send, so it has to match on every
        /// peer.
        /// </summary>
        private const string Msg = "Chaos.Frailty.DeathCause";
        /// <summary>
        /// The messaging manager that already has the handler, so a repeated StartOfRound.Start
        /// does not register twice; a new manager instance gets a fresh registration.
        /// </summary>
        private static CustomMessagingManager registeredOn;

        /// <summary>True while Frailty's own Bleeding status is killing the local player.</summary>
        internal static bool BleedingOut;

        // The hazard that is running right now, if any.
        private static string context;
        /// <summary>
        /// Read together with lastEnemyTime, declared further down, to blame a recent collision
        /// within a short window.
        /// </summary>
        private static EnemyAI lastEnemy;
        /// <summary>
        /// Maximum length of the scan subtext; for example, a 35-character cause becomes its first
        /// 27 characters, trimmed, plus "...".
        /// </summary>
        private const int ScanMax = 30;

        /// <summary>Registers the message handler once per network manager and starts the list over.</summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start)), HarmonyPostfix]
        private static void Register()
        {
            // Stored causes are cleared on every Start, even when registration is skipped below.
            known.Clear();
            var n = NetworkManager.Singleton;
            if (n == null || n.CustomMessagingManager == null || registeredOn == n.CustomMessagingManager) return;
            registeredOn = n.CustomMessagingManager;
            n.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnCause);
        }

        /// <summary>
        /// At a new day the stored causes are dropped, so old labels and report lines do not carry
        /// over.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers)), HarmonyPostfix]
        private static void NewDay() { known.Clear(); }

        /// <summary>Remembers the last enemy that touched the local player, and when.</summary>
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.MeetsStandardPlayerCollisionConditions)), HarmonyPostfix]
        private static void Touched(EnemyAI __instance, PlayerControllerB __result)
        {
            // The collision check returns null when no player qualifies, and only hits on the
            // local player are recorded.
            if (__result == null) return;
            if (__result != GameNetworkManager.Instance?.localPlayerController) return;
            lastEnemy = __instance;
            lastEnemyTime = Time.time;
        }

        // ----- Hazards set the context while they run; the finalizers clear it. -----

        [HarmonyPatch(typeof(Turret), nameof(Turret.Update)), HarmonyPrefix]
        private static void TurretOn() { context = "Shot by a turret"; }

        /// <summary>
        /// The prefix and finalizer pairs bracket each hazard's call, so a KillPlayer that runs
        /// inside it sees the label and any death outside it sees null.
        /// </summary>
        [HarmonyPatch(typeof(Landmine), nameof(Landmine.Detonate)), HarmonyPrefix]
        private static void MineOn() { context = "Stepped on a landmine"; }

        [HarmonyPatch(typeof(SpikeRoofTrap), nameof(SpikeRoofTrap.OnTriggerStay)), HarmonyPrefix]
        private static void SpikeOn() { context = "Flattened by a spike trap"; }

        [HarmonyPatch(typeof(StormyWeather), nameof(StormyWeather.LightningStrike)), HarmonyPrefix]
        private static void LightningOn() { context = "Struck by lightning"; }

        /// <summary>
        /// One method three ways: held by a Nutcracker, by the local player, or by someone else.
        /// </summary>
        [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun)), HarmonyPrefix]
        private static void ShotgunOn(ShotgunItem __instance)
        {
            // An enemy-held shotgun is checked first and returns before the holder checks.
            if (__instance.isHeldByEnemy) { context = "Shot by a Nutcracker"; return; }
            // When the local player fires the shot, the result is "Shot themselves"; otherwise the
            // shooter's username is named.
            if (__instance.playerHeldBy != null)
                context = __instance.playerHeldBy == GameNetworkManager.Instance?.localPlayerController
                    ? "Shot themselves" : "Shot by " + __instance.playerHeldBy.playerUsername;
            else
                context = "Shot with a shotgun";
        }

        /// <summary>
        /// Shared by every finalizer: it clears context whether or not the method threw, and
        /// returns the exception unchanged so Harmony's handling of it stays the same.
        /// </summary>
        private static Exception Off(Exception e) { context = null; return e; }

        [HarmonyPatch(typeof(Turret), nameof(Turret.Update)), HarmonyFinalizer]
        private static Exception TurretOff(Exception __exception) { return Off(__exception); }

        [HarmonyPatch(typeof(Landmine), nameof(Landmine.Detonate)), HarmonyFinalizer]
        private static Exception MineOff(Exception __exception) { return Off(__exception); }

        [HarmonyPatch(typeof(SpikeRoofTrap), nameof(SpikeRoofTrap.OnTriggerStay)), HarmonyFinalizer]
        private static Exception SpikeOff(Exception __exception) { return Off(__exception); }

        [HarmonyPatch(typeof(StormyWeather), nameof(StormyWeather.LightningStrike)), HarmonyFinalizer]
        private static Exception LightningOff(Exception __exception) { return Off(__exception); }

        [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun)), HarmonyFinalizer]
        private static Exception ShotgunOff(Exception __exception) { return Off(__exception); }

        /// <summary>
        /// Priority.First runs this prefix ahead of lower-priority KillPlayer prefixes, so the
        /// snapshot reflects state before they act.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer)), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void KillPrefix(PlayerControllerB __instance, out Snapshot __state)
        {
            // A default snapshot has alive false, so the postfix records nothing unless every
            // check below passes.
            __state = default;
            try
            {
                // Only the owning local player who is not already dead is recorded; a second
                // KillPlayer on a dead player is skipped.
                if (!__instance.IsOwner || __instance.isPlayerDead || __instance != GameNetworkManager.Instance?.localPlayerController) return;
                __state.alive = true;
                __state.context = context;
                // The enemy holding the player in an animation; Work prefers it to the last
                // collision.
                __state.holder = __instance.inAnimationWithEnemy;
                __state.borrowed = MedicalBridge.OnBorrowedTime(__instance);
                __state.ranOut = MedicalBridge.RanOut;
                var cm = __instance.GetComponent<ConditionManager>();
                if (cm != null)
                {
                    // Condition names come from Name, with nulls dropped and duplicates merged;
                    // Paralyze and Paralysis together give "Paralyzed" once.
                    __state.injuries = string.Join(", ", cm.conditions.Select(c => Name(c.type)).Where(n => n != null).Distinct());
                    __state.blooming = cm.HasCondition(ConditionType.Blooming);
                    // Either leg condition counts for the "bad leg" fall text.
                    __state.brokenLeg = cm.HasCondition(ConditionType.BrokenLeg) || cm.HasCondition(ConditionType.FracturedLeg);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer)), HarmonyPostfix]
        private static void KillPostfix(PlayerControllerB __instance, Snapshot __state, CauseOfDeath causeOfDeath)
        {
            try
            {
                // With no snapshot, or when the player did not end up dead, nothing is stored, but
                // BleedingOut is still reset.
                if (!__state.alive || !__instance.isPlayerDead) { BleedingOut = false; return; }
                // Work reads BleedingOut, so the reset has to come after this call.
                var cause = Work(__state, causeOfDeath);
                BleedingOut = false;
                // Cleared so the next life does not inherit this enemy.
                lastEnemy = null;
                Plugin.mls.LogInfo($"Cause of death: {cause}" + (string.IsNullOrEmpty(__state.injuries) ? "" : $" ({__state.injuries})"));
                // The client id serves as the key in known and as the index into allPlayerScripts
                // in LabelBody and Report.
                int i = (int)__instance.playerClientId;
                var injuries = __state.injuries ?? "";
                // Borrowed Time is listed only when it did not run out, since running out is
                // already the cause; "Bleeding" becomes "Borrowed Time, Bleeding".
                if (__state.borrowed && !__state.ranOut) injuries = injuries.Length > 0 ? "Borrowed Time, " + injuries : "Borrowed Time";
                known[i] = (cause, injuries);
                LabelBody(i);
                Send(i, cause, injuries);
            }
            catch (Exception e) { Plugin.mls.LogWarning($"Cause of death: {e.Message}"); }
        }

        /// <summary>
        /// Priority order.
        /// </summary>
        private static string Work(Snapshot s, CauseOfDeath cause)
        {
            // Checks run in a fixed order: borrowed time ran out, bleeding, hazard context, enemy,
            // infection, fall on a bad leg, then the plain cause.
            if (s.ranOut) return "Ran out of borrowed time";
            if (BleedingOut) return "Lost all their blood";
            if (s.context != null) return s.context;

            var owner = s.holder;
            // The last collision counts only if it was under 2.5 s ago; a touch at 10.0 with death
            // at 12.0 is blamed, but death at 13.0 is not.
            if (owner == null && lastEnemy != null && Time.time - lastEnemyTime < 2.5f) owner = lastEnemy;
            // Drowning, being left behind and falling are never blamed on a nearby enemy.
            if (owner != null && cause != CauseOfDeath.Drowning && cause != CauseOfDeath.Abandoned && cause != CauseOfDeath.Gravity)
                return ByEnemy(owner, cause);
            // Blooming is named only when the game reports Unknown or Suffocation.
            if (s.blooming && cause is CauseOfDeath.Unknown or CauseOfDeath.Suffocation) return "Overgrown by the infection";
            if (cause == CauseOfDeath.Gravity && s.brokenLeg) return "Fell to their death on a bad leg";

            return Plain(cause);
        }

        private static string ByEnemy(EnemyAI e, CauseOfDeath cause)
        {
            // A missing enemyType gives an empty name, which falls through to the default case.
            string type = e.enemyType != null ? e.enemyType.enemyName : "";
            switch (type)
            {
                case "Flowerman": return "Neck snapped by a Bracken";
                case "Crawler": return "Mauled by a Thumper";
                case "Hoarding bug": return "Pecked by a Hoarding Bug";
                case "Centipede": return "Smothered by a Snare Flea";
                case "Bunker Spider": return "Wrapped up by a Bunker Spider";
                case "Puffer": return "Bitten by a Spore Lizard";
                case "Jester": return "Wound up by a Jester";
                case "Spring": return "Snapped by a Coil-Head";
                case "Blob": return "Dissolved by a Hygrodere";
                case "Girl": return "Haunted to death";
                case "ForestGiant": return "Eaten by a Forest Giant";
                case "MouthDog": return "Mauled by an Eyeless Dog";
                case "Earth Leviathan": return "Swallowed by an Earth Leviathan";
                case "Baboon hawk": return "Stabbed by a Baboon Hawk";
                case "Nutcracker": return cause == CauseOfDeath.Kicking ? "Kicked by a Nutcracker" : "Shot by a Nutcracker";
                case "Masked": return "Taken by a Masked";
                case "Butler": return "Stabbed by a Butler";
                case "Butler Bees": case "Red Locust Bees": return "Stung by bees";
                case "RadMech":
                    if (cause == CauseOfDeath.Burning) return "Torched by an Old Bird";
                    if (cause == CauseOfDeath.Blast) return "Blown up by an Old Bird";
                    return "Crushed by an Old Bird";
                case "Tulip Snake": return "Carried off by Tulip Snakes";
                case "Clay Surgeon": return "Snipped by a Barber";
                case "Bush Wolf": return "Dragged off by a Kidnapper Fox";
                case "Maneater": return "Eaten by a Maneater";
                default:
                    string name = null;
                    // For unlisted enemies, the scan node header is tried first, then the type
                    // name, then "a monster", so name is never empty at the article check.
                    try { name = e.GetComponentInChildren<ScanNodeProperties>()?.headerText; } catch { }
                    if (string.IsNullOrEmpty(name)) name = string.IsNullOrEmpty(type) ? "a monster" : type;
                    // The article comes from the first letter, so "Owl" takes "an ".
                    string a = "aeiouAEIOU".IndexOf(name[0]) >= 0 ? "an " : "a ";
                    // Names that already start with an article are kept as they are; Clawing with
                    // "Thing" gives "Clawed by a Thing".
                    return $"{Verb(cause)} by " + (name.StartsWith("a ") || name.StartsWith("an ") || name == "a monster" ? name : a + name);
            }
        }

        /// <summary>
        /// Past participles that read before "by"; causes without a listed verb fall back to
        /// "Killed".
        /// </summary>
        private static string Verb(CauseOfDeath c) => c switch
        {
            CauseOfDeath.Mauling => "Mauled", CauseOfDeath.Bludgeoning => "Beaten", CauseOfDeath.Stabbing => "Stabbed",
            CauseOfDeath.Strangulation => "Strangled", CauseOfDeath.Suffocation => "Smothered", CauseOfDeath.Crushing => "Crushed",
            CauseOfDeath.Burning => "Burned", CauseOfDeath.Blast => "Blown up", CauseOfDeath.Gunshots => "Shot",
            CauseOfDeath.Kicking => "Kicked", CauseOfDeath.Electrocution => "Electrocuted", CauseOfDeath.Snipping => "Snipped",
            CauseOfDeath.Clawing => "Clawed", _ => "Killed",
        };

        /// <summary>
        /// Standalone phrases used when no enemy is blamed; Report also uses them for players with
        /// no shared entry.
        /// </summary>
        internal static string Plain(CauseOfDeath c) => c switch
        {
            CauseOfDeath.Bludgeoning => "Bludgeoned", CauseOfDeath.Gravity => "Fell to their death", CauseOfDeath.Blast => "Blown up",
            CauseOfDeath.Strangulation => "Strangled", CauseOfDeath.Suffocation => "Suffocated", CauseOfDeath.Mauling => "Mauled",
            CauseOfDeath.Gunshots => "Shot", CauseOfDeath.Crushing => "Crushed", CauseOfDeath.Drowning => "Drowned",
            CauseOfDeath.Abandoned => "Left behind", CauseOfDeath.Electrocution => "Electrocuted", CauseOfDeath.Kicking => "Kicked to death",
            CauseOfDeath.Burning => "Burned to death", CauseOfDeath.Stabbing => "Stabbed", CauseOfDeath.Fan => "Shredded by a fan",
            CauseOfDeath.Inertia => "Crashed the Cruiser", CauseOfDeath.Snipping => "Snipped in half", CauseOfDeath.Clawing => "Scratched to death",
            _ => "Unknown",
        };

        /// <summary>
        /// Types mapped to null, such as Paranoid and any unlisted type, are left out of the injury
        /// list.
        /// </summary>
        private static string Name(ConditionType t) => t switch
        {
            ConditionType.BrokenLeg => "Broken Leg", ConditionType.BrokenArm => "Broken Arm", ConditionType.FracturedLeg => "Fractured Leg",
            ConditionType.FracturedArm => "Fractured Arm", ConditionType.Bleeding => "Bleeding", ConditionType.Blindness => "Blinded",
            ConditionType.Concussed => "Concussed", ConditionType.Laceration => "Laceration", ConditionType.FatalBleeding => "Fatal Bleeding",
            ConditionType.Paralyze or ConditionType.Paralysis => "Paralyzed", ConditionType.Infected => "Infected", ConditionType.Blooming => "Blooming",
            ConditionType.Paranoid => null, _ => null,
        };

        private static void Send(int index, string cause, string injuries)
        {
            var net = NetworkManager.Singleton;
            // Sends nothing when not connected as a client or server.
            if (net == null || net.CustomMessagingManager == null || (!net.IsConnectedClient && !net.IsServer)) return;
            // The buffer starts at 64 bytes and can grow to 2048; the order index, cause, injuries
            // must match the reads in OnCause.
            using var w = new FastBufferWriter(64, Allocator.Temp, 2048);
            w.WriteValueSafe(index); w.WriteValueSafe(cause); w.WriteValueSafe(injuries);
            // Clients can only reach the server, which passes the message on in OnCause.
            if (net.IsServer) net.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.ReliableFragmentedSequenced);
            else net.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// Every receiver stores the entry and labels the body; the server also passes on messages
        /// that came from other clients.
        /// </summary>
        private static void OnCause(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out int index); r.ReadValueSafe(out string cause); r.ReadValueSafe(out string injuries);
                var n = NetworkManager.Singleton;
                // The server's own message is not relayed, since Send already sent it to all.
                if (n.IsServer && sender != n.LocalClientId) Send(index, cause, injuries);
                // A later message for the same index overwrites the earlier entry.
                known[index] = (cause, injuries);
                LabelBody(index);
            }
            catch (Exception e) { Plugin.mls.LogWarning($"Cause of death message: {e.Message}"); }
        }

        /// <summary>
        /// Player index to cause and injury text, filled locally and by messages, and cleared on
        /// Start and ReviveDeadPlayers.
        /// </summary>
        private static readonly Dictionary<int, (string cause, string injuries)> known = new();

        /// <summary>
        /// Called both when a cause arrives and when a body spawns, because either can come first;
        /// whichever comes later finds both.
        /// </summary>
        private static void LabelBody(int index)
        {
            try
            {
                if (!On || !known.TryGetValue(index, out var entry)) return;
                var round = StartOfRound.Instance;
                // The index can come from a network message, so it is checked against the player
                // array before use.
                if (round == null || index < 0 || index >= round.allPlayerScripts.Length) return;
                var body = round.allPlayerScripts[index]?.deadBody;
                // Passing true also finds a scan node on an inactive object.
                var node = body != null ? body.GetComponentInChildren<ScanNodeProperties>(true) : null;
                if (node == null) return;
                var c = entry.cause;
                node.subText = c.Length > ScanMax ? c.Substring(0, ScanMax - 3).TrimEnd() + "..." : c;
            }
            catch { }
        }

        /// <summary>
        /// playerId is SpawnDeadBody's own argument, which serves as the key into known.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SpawnDeadBody)), HarmonyPostfix]
        private static void BodyMade(int playerId) { LabelBody(playerId); }

        /// <summary>
        /// Starting at -10 keeps the 2.5 s window closed until a real collision is recorded.
        /// </summary>
        private static float lastEnemyTime = -10f;

        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats)), HarmonyPostfix]
        private static void Report(HUDManager __instance, EndOfGameStats stats)
        {
            if (!On) return;
            try
            {
                var players = __instance.playersManager.allPlayerScripts;
                var ui = __instance.statsUIElements;
                // The loop is bounded by both arrays, so a shorter UI list never causes an
                // out-of-range index.
                for (int i = 0; i < players.Length && i < ui.playerNotesText.Length; i++)
                {
                    var p = players[i];
                    if (p == null || !p.isPlayerDead) continue;
                    bool shared = known.TryGetValue(i, out var entry);
                    // Without a shared entry, the game's own causeOfDeath is shown through Plain,
                    // and no injuries are listed.
                    string cause = shared ? entry.cause : Plain(p.causeOfDeath);
                    string injuries = shared ? entry.injuries : "";
                    var lines = new List<string> { "Cause of death:", "* " + cause };
                    if (!string.IsNullOrEmpty(injuries)) lines.Add("* Injuries: " + injuries);
                    var notes = stats.allPlayerStats[i].playerNotes;
                    // Lines are capped at four: a cause with injuries leaves room for one game
                    // note, and a cause without injuries leaves room for two.
                    for (int j = 0; j < notes.Count && lines.Count < 4; j++) lines.Add("* " + notes[j]);
                    ui.playerNotesText[i].text = string.Join("\n", lines) + "\n";
                }
            }
            catch (Exception e) { Plugin.mls.LogWarning($"Cause of death on the report: {e.Message}"); }
        }

        /// <summary>
        /// Reads borrowed time from the medical add-on, if it is loaded.
        /// </summary>
        internal static class MedicalBridge
        {
            /// <summary>
            /// Set before the search, so the lookup happens once even if it fails.
            /// </summary>
            private static bool looked;
            private static MethodInfo onBorrowed;
            private static FieldInfo ranOut;

            private static void Look()
            {
                if (looked) return;
                looked = true;
                try
                {
                    // If the add-on is absent, both members stay null, and both accessors return
                    // false.
                    if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Miles.FrailtyMedical", out var info) || info.Instance == null) return;
                    var api = info.Instance.GetType().Assembly.GetType("FrailtyMedical.Api");
                    onBorrowed = api?.GetMethod("OnBorrowedTime");
                    ranOut = api?.GetField("BorrowedTimeRanOut");
                }
                catch { }
            }

            internal static bool OnBorrowedTime(PlayerControllerB p)
            {
                Look();
                // A missing method, a failed call or a non-bool result all give false.
                try { return onBorrowed != null && (bool)onBorrowed.Invoke(null, new object[] { p }); }
                catch { return false; }
            }

            internal static bool RanOut
            {
                get { Look(); try { return ranOut != null && (bool)ranOut.GetValue(null); } catch { return false; } }
            }
        }

        /// <summary>
        /// Harmony passes this value from KillPrefix to KillPostfix through __state.
        /// </summary>
        private struct Snapshot
        {
            public bool alive;
            public string context;
            public EnemyAI holder;
            public string injuries;
            public bool blooming, brokenLeg, borrowed, ranOut;
        }
    }

    /// <summary>
    /// Everything another mod can see or move in this one.
    /// </summary>
    public static class FrailtyApi
    {
        public const int Version = 2;

        // What is on the local player right now.

        public static ConditionManager Local
        {
            get
            {
                // Null when there is no network manager or local player yet, which makes every
                // member below a no-op or false.
                var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                return p != null ? p.GetComponent<ConditionManager>() : null;
            }
        }

        public static bool Has(ConditionType type) => Local != null && Local.HasCondition(type);

        public static bool HealingBlocked => Local != null && Local.HealingBlocked;

        public static void AcceptHealth()
        {
            var cm = Local;
            if (cm != null) cm.AcceptHealth();
        }

        public static void Cure(params ConditionType[] types)
        {
            var cm = Local;
            // A null array or a missing manager is ignored.
            if (cm == null || types == null) return;
            foreach (var t in types) cm.RemoveCondition(t, true);
        }

        public static void CureAll()
        {
            var cm = Local;
            if (cm != null) cm.ClearAllConditions();
        }

        // Multipliers other mods add; their product, never below zero each, scales debuff times.

        public static readonly List<Func<float>> NewDebuffTimeScale = new();

        internal static float TimeScale()
        {
            // An empty list gives 1; 0.5 and 2 give 1, and a factor of -1 is clamped to 0, making
            // the product 0.
            float s = 1f;
            // A function that throws is skipped, and the product is left unchanged.
            foreach (var f in NewDebuffTimeScale) { try { s *= Math.Max(0f, f()); } catch { } }
            return s;
        }

        /// <summary>
        /// Checks other mods add; if any of them returns true, effects are suppressed.
        /// </summary>
        public static readonly List<Func<bool>> SuppressEffects = new();

        internal static bool Suppressed()
        {
            // The first function that returns true ends the check; ones that throw count as false.
            foreach (var f in SuppressEffects) { try { if (f()) return true; } catch { } }
            return false;
        }

        internal static void RaiseHurt(PlayerControllerB p, int taken, CauseOfDeath cause, bool fall)
        {
            // Listener exceptions are logged and not passed on, but a throwing listener stops the
            // listeners after it in the invocation list.
            try { LocalPlayerHurt?.Invoke(p, taken, cause, fall); }
            catch (Exception e) { Plugin.mls.LogError("LocalPlayerHurt listener: " + e); }
        }
        internal static void RaiseGained(ConditionType t, float seconds)
        {
            // This works the same way as RaiseHurt: one throwing listener ends the call for the
            // listeners that follow it.
            try { LocalDebuffGained?.Invoke(t, seconds); }
            catch (Exception e) { Plugin.mls.LogError("LocalDebuffGained listener: " + e); }
        }

        /// <summary>
        /// Arguments are the player, the damage taken, the cause and whether it was a fall; only
        /// RaiseHurt raises it.
        /// </summary>
        public static event Action<PlayerControllerB, int, CauseOfDeath, bool> LocalPlayerHurt;

        /// <summary>
        /// Arguments are the condition type and its duration in seconds; only RaiseGained raises
        /// it.
        /// </summary>
        public static event Action<ConditionType, float> LocalDebuffGained;
    }
}
