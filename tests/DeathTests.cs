/*
 * Checks how a death is attributed and shared. This covers the cause written on the body's scan
 * node, the DeathCause message a client sends to the server and the server relays, and the
 * end-of-round report lines. It also covers the Health message path from a client to the server
 * and on to the other clients. Every test starts a fresh game with FrailtyMedical and the Settings
 * text and builds hazards and enemies as bare GameObjects. It then inspects
 * CustomMessagingManager.Sent, where each sent message keeps its name, sender, target (null for
 * all) and payload.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Frailty.Tests
{
    public class DeathTests
    {
        /// <summary>
        /// A DeathCause payload holds the player id, the cause and the injuries, as Read shows. A
        /// Health payload holds the player id and the health.
        /// </summary>
        const string Cause = "Chaos.Frailty.DeathCause", Health = "Chaos.Frailty.Health";

        // A fall of 10 breaks a leg; a stab of 10 lacerates, which turns into a Fatal Bleeding that kills within 1 s.
        const string Settings = "[Fall damage]\nTier 1 Broken Leg chance = 1\n[Bleeding]\nTier 1 Laceration chance (Stabbing) = 1\n" +
            "Laceration time = 1\nFatal Bleeding time Min = 1\nFatal Bleeding time Max = 1\nFatal Bleeding damage Min = 1000\nFatal Bleeding damage Max = 1000\n";

        /// <summary>
        /// Defaults to two players with the local one at index 1, so the local client is 1 and the
        /// server is client 0.
        /// </summary>
        static PlayerControllerB Start(int players = 2, int local = 1) => Game.Start(Settings, players, local, typeof(FrailtyMedical.Plugin));

        static CustomMessagingManager Net => NetworkManager.Singleton.CustomMessagingManager;

        static PlayerControllerB Player(int i) => StartOfRound.Instance.allPlayerScripts[i];

        /// <summary>
        /// The object is active and in the scene, so in the engine stub a MonoBehaviour added here
        /// runs Awake at once.
        /// </summary>
        static T Add<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        /// <summary>
        /// Without a header the enemy has no scan node and is named from enemyName alone. With one,
        /// a child named ScanNode carries the header text for the naming to read.
        /// </summary>
        static EnemyAI Enemy(string type, string header = null)
        {
            var e = Add<EnemyAI>();
            e.enemyType = new EnemyType { enemyName = type };
            if (header == null) return e;
            var node = new GameObject("ScanNode");
            node.transform.SetParent(e.transform, false);
            node.AddComponent<ScanNodeProperties>().headerText = header;
            return e;
        }

        /// <summary>
        /// The cause shown on a dead body is the subText of the scan node under deadBody.
        /// </summary>
        static string Body(PlayerControllerB p) => p.deadBody.GetComponentInChildren<ScanNodeProperties>().subText;

        /// <summary>
        /// FillEndGameStats has to run first, because it writes the notes text that is then read
        /// for player i.
        /// </summary>
        static string Report(int i)
        {
            HUDManager.Instance.FillEndGameStats(StartOfRound.Instance.gameStats);
            return HUDManager.Instance.statsUIElements.playerNotesText[i].text;
        }

        /// <summary>
        /// Writes the values in order with a buffer that starts at 64 bytes and may grow to 2048.
        /// Every value that is not an int is cast to string, so any other type throws.
        /// </summary>
        static byte[] Bytes(params object[] values)
        {
            using var w = new FastBufferWriter(64, Allocator.Temp, 2048);
            foreach (var v in values) if (v is int i) w.WriteValueSafe(i); else w.WriteValueSafe((string)v);
            return w.ToArray();
        }

        /// <summary>
        /// Reads the fields in the order Bytes writes them for a DeathCause message: id, cause,
        /// injuries.
        /// </summary>
        static (int id, string cause, string injuries) Read(NamedMessage m)
        {
            var r = new FastBufferReader(m.Payload);
            r.ReadValueSafe(out int id); r.ReadValueSafe(out string cause); r.ReadValueSafe(out string injuries);
            return (id, cause, injuries);
        }

        /// <summary>
        /// Last with a predicate throws when no DeathCause message was sent, which fails the test.
        /// </summary>
        static string LastCause() => Read(Net.Sent.Last(m => m.Name == Cause)).cause;

        /// <summary>Kills the local player (client 1 of 2) the way the named hazard or enemy does.</summary>
        static void Kill(string how, PlayerControllerB me)
        {
            switch (how)
            {
                // A quarter second of turret fire takes health to 50 (see
                // HazardThatDidNotKillLeavesNoContext), so half a second kills.
                case "turret": Add<Turret>().targetPlayerWithRotation = me; Game.Run(0.5f); break;
                case "landmine": Add<Landmine>().Detonate(); break;
                case "spike": var trap = Add<SpikeRoofTrap>(); trap.slammingDown = true; trap.OnTriggerStay(me.GetComponent<Collider>()); break;
                case "lightning": Add<StormyWeather>().LightningStrike(me.transform.position, false); break;
                case "baboon":
                    var hawk = Add<BaboonBirdAI>();
                    hawk.enemyType = new EnemyType { enemyName = "Baboon hawk" };
                    // At 30 health a single collision with the hawk kills.
                    me.health = 30;
                    hawk.OnCollideWithPlayer(me.GetComponent<Collider>());
                    break;
                // The stab lacerates, and 1.5 s covers the one-second Laceration time plus the
                // Fatal Bleeding that follows.
                case "bleeding": Game.Hit(CauseOfDeath.Stabbing, 10); Game.Run(1.5f); break;
                // The first fall breaks a leg under the tier 1 chance of 1, so the fatal second
                // one counts as a fall on a bad leg.
                case "fall": Game.Hit(CauseOfDeath.Gravity, 10); Game.Hit(CauseOfDeath.Gravity, 100); break;
                default:
                    var gun = Add<ShotgunItem>();
                    // The shotgun's holder picks the case: an enemy for "nutcracker", the victim
                    // for "self", player 0 for "other" and no one otherwise.
                    gun.isHeldByEnemy = how == "nutcracker";
                    gun.playerHeldBy = how == "self" ? me : how == "other" ? Player(0) : null;
                    gun.ShootGun(me.transform.position, new Vector3(0f, 0f, 1f));
                    break;
            }
        }

        /// <summary>
        /// The body keeps 30 characters. "Fell to their death on a bad leg" has 32, so it shows the
        /// first 27 followed by "...".
        /// </summary>
        [Theory]
        [InlineData("turret", "Shot by a turret", "Bleeding", null)]
        [InlineData("landmine", "Stepped on a landmine", "", null)]
        [InlineData("baboon", "Stabbed by a Baboon Hawk", "", null)]
        [InlineData("bleeding", "Lost all their blood", "Fatal Bleeding", null)]
        [InlineData("fall", "Fell to their death on a bad leg", "Broken Leg", "Fell to their death on a ba...")]
        public void DeathShowsItsCauseOnTheBodyIsSentAndFillsTheReport(string how, string cause, string injuries, string body)
        {
            var me = Start();

            Kill(how, me);

            Assert.True(me.isPlayerDead);
            Assert.Equal(body ?? cause, Body(me));
            var sent = Net.Sent.Single(m => m.Name == Cause);
            // The message goes from client 1 to the server only, not to everyone.
            Assert.Equal((1ul, (ulong?)0), (sent.Sender, sent.Target));
            Assert.Equal((1, cause, injuries), Read(sent));
            // The injuries line is left out of the report when the injuries string is empty.
            Assert.Equal($"Cause of death:\n* {cause}\n" + (injuries == "" ? "" : $"* Injuries: {injuries}\n"), Report(1));
        }

        [Fact]
        public void HealthGoesThroughTheServersRelayToARemoteCopy()
        {
            // Client 1 bleeds; the plug-in sends its health to the server.
            Start();
            Game.Hit(CauseOfDeath.Stabbing, 10);
            Game.Run(1.5f);
            var sent = Net.Sent.First(m => m.Name == Health);
            Assert.Equal((ulong?)0, sent.Target);
            var r = new FastBufferReader(sent.Payload);
            r.ReadValueSafe(out int id); r.ReadValueSafe(out int hp);
            Assert.Equal(1, id);
            // A 10-point stab plus 1.5 s of bleeding must leave the health below 90 while the
            // player is still alive.
            Assert.InRange(hp, 1, 89);

            // The server takes it and relays it to all; another client takes the relay.
            Start(2, 0);
            // The same payload is replayed on a new game in which the local player is the server
            // (index 0 of 2). Receiving it from client 1 must succeed, relay it unchanged to
            // everyone and set player 1's health.
            Assert.True(Net.Receive(Health, 1, sent.Payload));
            var relay = Net.Sent.Single();
            Assert.Null(relay.Target);
            Assert.Equal(sent.Payload, relay.Payload);
            Assert.Equal(hp, Player(1).health);

            // As client 2 of 3, the relayed payload arriving from the server must set player 1's
            // health as well.
            Start(3, 2);
            Net.Receive(Health, 0, relay.Payload);
            Assert.Equal(hp, Player(1).health);
        }

        /// <summary>
        /// A hazard, bleeding, a bad leg or drowning win over an enemy the player is in an
        /// animation with, and that enemy wins over Blooming on an Unknown hit. Blooming names only
        /// a Suffocation death; a Mauling while blooming stays "Mauled".
        /// </summary>
        [Theory]
        [InlineData("enemy landmine", "Stepped on a landmine")]
        [InlineData("enemy bleeding", "Lost all their blood")]
        [InlineData("enemy bloom Unknown", "Neck snapped by a Bracken")]
        [InlineData("enemy leg Gravity", "Fell to their death on a bad leg")]
        [InlineData("enemy Drowning", "Drowned")]
        [InlineData("bloom Suffocation", "Overgrown by the infection")]
        [InlineData("bloom Mauling", "Mauled")]
        [InlineData("Gravity", "Fell to their death")]
        public void WorkTakesTheFirstCauseThatHolds(string setup, string expected)
        {
            var me = Start();
            var words = setup.Split(' ');
            if (words.Contains("bloom"))
            {
                // Infection meter 1 on player index 1, the local player; 2.1 s is enough for the
                // Blooming condition to start, which the next line checks.
                Add<CadaverGrowthAI>().playerInfections = new[] { null, new PlayerInfection { infected = true, infectionMeter = 1f } };
                Game.Run(2.1f);
                Assert.True(Game.Conditions.HasCondition(Manager.ConditionType.Blooming));
            }
            if (words.Contains("leg")) Game.Hit(CauseOfDeath.Gravity, 10);
            if (words.Contains("enemy")) me.inAnimationWithEnemy = Enemy("Flowerman");

            // The last word is either a CauseOfDeath, dealt as a 100-point hit, or a Kill case
            // name.
            if (System.Enum.TryParse(words[^1], out CauseOfDeath cause)) Game.Hit(cause, 100);
            else Kill(words[^1], me);

            Assert.Equal(expected, LastCause());
        }

        /// <summary>
        /// With no holder, the shotgun death falls back to naming the weapon.
        /// </summary>
        [Theory]
        [InlineData("spike", "Flattened by a spike trap")]
        [InlineData("lightning", "Struck by lightning")]
        [InlineData("nutcracker", "Shot by a Nutcracker")]
        [InlineData("self", "Shot themselves")]
        [InlineData("other", "Shot by Player #0")]
        [InlineData("dropped", "Shot with a shotgun")]
        public void HazardRunningAtTheKillNamesTheCause(string how, string expected)
        {
            Kill(how, Start());
            Assert.Equal(expected, LastCause());
        }

        [Fact]
        public void HazardThatDidNotKillLeavesNoContext()
        {
            var me = Start();
            // The turret fires for 0.25 s, leaving 50 health, and is then switched off. A later
            // fall must be named only as a fall, with no turret.
            var turret = Add<Turret>();
            turret.targetPlayerWithRotation = me;
            Game.Run(0.25f);
            turret.turretActive = false;
            Assert.Equal(50, me.health);

            Game.Hit(CauseOfDeath.Gravity, 100);

            Assert.Equal("Fell to their death", LastCause());
        }

        /// <summary>
        /// Touching local player 1 names the enemy for 2.5 s: 2.4 s still gives "Mauled by a
        /// Thumper", 2.6 s does not. Touching player 0 never counts for the local death.
        /// </summary>
        [Theory]
        [InlineData(2.4f, 1, "Mauled by a Thumper")]
        [InlineData(2.6f, 1, "Mauled")]
        [InlineData(0f, 0, "Mauled")]
        public void EnemyTouchCountsForTwoAndAHalfSeconds(float wait, int touched, string expected)
        {
            Start();
            Enemy("Crawler").MeetsStandardPlayerCollisionConditions(Player(touched).GetComponent<Collider>());
            Game.Run(wait);

            Game.Hit(CauseOfDeath.Mauling, 100);

            Assert.Equal(expected, LastCause());
        }

        /// <summary>
        /// A non-empty header wins over the enemy type ("Owl", "a Ghost", the last keeping its own
        /// article), and an empty or missing one falls back to the type. An empty type gives "a
        /// monster". "Swallowed by an Earth Leviathan" has 31 characters, so the body shows 27 of
        /// them and "...".
        /// </summary>
        [Theory]
        [InlineData("Nutcracker", null, CauseOfDeath.Kicking, "Kicked by a Nutcracker", null)]
        [InlineData("Earth Leviathan", null, CauseOfDeath.Mauling, "Swallowed by an Earth Leviathan", "Swallowed by an Earth Levia...")]
        [InlineData("Bird", "Owl", CauseOfDeath.Clawing, "Clawed by an Owl", null)]
        [InlineData("Giant Sapsucker", "", CauseOfDeath.Unknown, "Killed by a Giant Sapsucker", null)]
        [InlineData("", null, CauseOfDeath.Mauling, "Mauled by a monster", null)]
        [InlineData("Bird", "a Ghost", CauseOfDeath.Stabbing, "Stabbed by a Ghost", null)]
        public void EnemyIsNamedAndTheBodyKeepsThirtyCharacters(string type, string header, CauseOfDeath cause, string expected, string body)
        {
            var me = Start();
            me.inAnimationWithEnemy = Enemy(type, header);

            Game.Hit(cause, 100);

            Assert.Equal(expected, LastCause());
            Assert.Equal(body ?? expected, Body(me));
        }

        [Fact]
        public void ServerRelaysACauseAndWhicheverOfCauseAndBodyComesSecondLabels()
        {
            // Server of three players. For player 1 the death comes before the message, and the
            // message labels the body. For player 2 the message comes first, and the death labels
            // it.
            Start(3, 0);
            var message = Bytes(1, "Mauled by a Thumper", "Bleeding");
            Player(1).KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            Net.Receive(Cause, 1, message);
            Assert.Equal("Mauled by a Thumper", Body(Player(1)));
            var relay = Net.Sent.Single();
            // The relay is sent by the server to everyone with the payload unchanged.
            Assert.Equal((Cause, 0ul, (ulong?)null), (relay.Name, relay.Sender, relay.Target));
            Assert.Equal(message, relay.Payload);

            Net.Receive(Cause, 2, Bytes(2, "Drowned", ""));
            Player(2).KillPlayer(Vector3.zero, true, CauseOfDeath.Drowning);
            Assert.Equal("Drowned", Body(Player(2)));

            // A message from client 0 about player 0 is not relayed, so only the two earlier
            // relays remain.
            Net.Receive(Cause, 0, Bytes(0, "Drowned", ""));
            Assert.Equal(2, Net.Sent.Count);

            // As client 1 of 2, a received cause is never relayed onward.
            Start(2, 1);
            Net.Receive(Cause, 0, Bytes(0, "Drowned", ""));
            Assert.Empty(Net.Sent);
        }

        [Fact]
        public void ReportHasFourLinesAtMostAndTheGamesCauseWithoutAShared()
        {
            // Every player has three notes. A report lists at most four lines after its heading:
            // the cause, injuries if any, then as many notes as still fit. A living player gets
            // "Notes: " and all three.
            Start(4, 0);
            var stats = StartOfRound.Instance.gameStats.allPlayerStats;
            foreach (var s in stats) s.playerNotes.AddRange(new[] { "The laziest employee.", "Most profitable.", "Most paranoid." });
            Kill("fall", Player(0));
            Player(1).KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            Net.Receive(Cause, 1, Bytes(1, "Mauled by a Thumper", ""));
            // Player 2 dies with no message, so the report uses the game's own cause for Drowning.
            Player(2).KillPlayer(Vector3.zero, true, CauseOfDeath.Drowning);

            Assert.Equal("Cause of death:\n* Fell to their death on a bad leg\n* Injuries: Broken Leg\n* The laziest employee.\n", Report(0));
            Assert.Equal("Cause of death:\n* Mauled by a Thumper\n* The laziest employee.\n* Most profitable.\n", Report(1));
            Assert.Equal("Cause of death:\n* Drowned\n* The laziest employee.\n* Most profitable.\n", Report(2));
            Assert.Equal("Notes: \n* The laziest employee.\n* Most profitable.\n* Most paranoid.\n", Report(3));

            // After a revive and a new death, the new cause replaces the Thumper message received
            // for the earlier death.
            StartOfRound.Instance.ReviveDeadPlayers();
            Player(1).KillPlayer(Vector3.zero, true, CauseOfDeath.Drowning);
            Assert.StartsWith("Cause of death:\n* Drowned\n", Report(1));
        }

        [Theory]
        [InlineData(7, 2, true)]
        [InlineData(2, 2, false)]
        [InlineData(7, 1, false)]
        [InlineData(7, 4, false)]
        public void ServerRelaysHealthOnlyForTheSendersOwnPlayer(int sender, int id, bool relayed)
        {
            Start(4, 0);
            // Player 2 belongs to client 7. Health is relayed and applied only when client 7 sends
            // it for id 2. Another sender, another player's id, or id 4 (outside players 0 to 3)
            // change nothing and log no "Health sync" entry.
            Player(2).OwnerClientId = 7;

            Net.Receive(Health, (ulong)sender, Bytes(id, 42));

            Assert.Equal(relayed, Net.Sent.Any());
            Assert.Equal(relayed ? 42 : 100, Player(2).health);
            Assert.DoesNotContain("Health sync", Game.Log);
        }

        [Fact]
        public void HealthNeverSetsTheLocalOrADeadPlayer()
        {
            var me = Start(3, 1);
            Player(2).KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);

            // As client 1 of 3, only living remote player 0 takes 42; the local player stays at
            // 100 and dead player 2 at 0.
            foreach (var id in new[] { 0, 1, 2 }) Net.Receive(Health, 0, Bytes(id, 42));

            Assert.Equal((42, 100, 0), (Player(0).health, me.health, Player(2).health));
        }

        [Fact]
        public void ReviveMakesTheHealthTheNewBaseline()
        {
            var me = Start(1, 0);
            // A 30-point gunshot gives 70, and raising health to 100 is pushed back to 70 at the
            // next frame. After a revive, 100 becomes the new baseline and stays.
            Game.Hit(CauseOfDeath.Gunshots, 30);
            Engine.Frame();
            me.health = 100;
            Engine.Frame();
            Assert.Equal(70, me.health);

            StartOfRound.Instance.ReviveDeadPlayers();
            Engine.Frame();

            Assert.Equal(100, me.health);
        }
    }
}
