/*
 * Checks that hits, falls and hazards reach the right conditions for the right times. Each test
 * sets the chances it needs to 0 or 1 in the config string, so every roll is certain. It then
 * damages the local player through Game.Hit, DamagePlayer, an enemy collision, the zap-gun
 * interface or a burst valve, and reads the result through Left. The rules traced include fall
 * tiers and leg upgrades, a time window that sums cuts, bee stings summed over an escape delay,
 * stacking caps and a steam roll interval.
 */
using Frailty.Manager;
using UnityEngine;
using Xunit;

namespace Frailty.Tests
{
    /// <summary>Jobs 4 to 11: hits and hazards reach their conditions.</summary>
    public class InjuryTests
    {
        static ConditionManager M => Game.Conditions;

        /// <summary>
        /// A missing condition reads as 0 through ?. and ??, so a test can assert zero instead of
        /// calling HasCondition.
        /// </summary>
        static float Left(ConditionType type) => M.Get(type)?.TimeLeft ?? 0f;

        [Fact]
        public void FallBreaksALegRollingBrokenFirst()
        {
            Game.Start("[Fall damage]\nTier 3 Broken Leg chance = 1\nTier 3 Fractured Leg chance = 1\nTier 3 Broken Leg time = 70\nTier 1 Broken Leg chance = 1\nTier 1 Broken Leg time = 10\n[General]\nLog injury rolls = true\n");

            Game.Hit(CauseOfDeath.Gravity, 55);

            // A 55-damage fall reaches tier 3. Broken is rolled first and wins, so the certain
            // Fractured roll is skipped.
            Assert.Equal(70f, Left(ConditionType.BrokenLeg), 2);
            Assert.False(M.HasCondition(ConditionType.FracturedLeg));

            Game.Hit(CauseOfDeath.Gravity, 15);

            // The 15-damage fall is tier 1: its 10 s adds to the 70 already there, giving 80. The
            // log line records both the total and the earlier state.
            Assert.Equal(80f, Left(ConditionType.BrokenLeg), 2);
            Assert.Contains("-> Broken Leg, 80 s (had Fractured: no, had Broken: 70 s)", Game.Log);
        }

        [Fact]
        public void FallDamageOfAnyCauseIsAFall()
        {
            Game.Start("[Fall damage]\nTier 1 Fractured Leg chance = 1\n[Hits]\nConcussed Chance = 0\nFractured Arm Chance = 0\n");

            // Crushing with the fallDamage argument set still counts as a fall, even though the
            // cause is not Gravity.
            Game.Local.DamagePlayer(15, true, true, CauseOfDeath.Crushing, 0, true);

            Assert.Equal(20f, Left(ConditionType.FracturedLeg), 2);
        }

        [Theory]
        [InlineData(50f, 0f, 30f)]   // (40 left + 20 rolled) x 50%
        [InlineData(100f, 25f, 25f)] // capped by Max leg injury time
        [InlineData(0f, 0f, 1f)]     // never under 1 s
        public void FracturedOnFracturedBecomesBroken(float percent, float cap, float expected)
        {
            Game.Start($"[Fall damage]\nTier 1 Fractured Leg chance = 1\nTier 1 Fractured Leg time = 20\nTier 2 Fractured Leg chance = 1\nTier 2 Fractured Leg time = 40\n" +
                $"Fracture to Broken conversion % = {percent}\nMax leg injury time = {cap}\n");

            // 35 damage gives a tier 2 Fractured leg of 40 s, and the 15-damage fall rolls another
            // of 20 s. With a fracture already present, the sum converts to Broken at the set
            // percent, capped when a cap above 0 is given.
            Game.Hit(CauseOfDeath.Gravity, 35);
            Game.Hit(CauseOfDeath.Gravity, 15);

            Assert.False(M.HasCondition(ConditionType.FracturedLeg));
            Assert.Equal(expected, Left(ConditionType.BrokenLeg), 2);
        }

        [Fact]
        public void FallsBelowTierOneAndOnAnotherPlayerGiveNothing()
        {
            var local = Game.Start("[Fall damage]\nTier 1 Fractured Leg chance = 1\nTier 1 Broken Leg chance = 1\n", players: 2);
            var remote = StartOfRound.Instance.allPlayerScripts[1];

            Game.Hit(CauseOfDeath.Gravity, 9);
            remote.DamagePlayer(40, true, true, CauseOfDeath.Gravity, 0, true);
            // None of these count: 9 damage is under tier 1, the fall lands on the other player,
            // and negative damage is given.
            local.DamagePlayer(-20, true, true, CauseOfDeath.Gravity, 0, true);

            Assert.Empty(M.conditions);
            // The remote player has its own manager, and it stays empty too.
            Assert.Empty(remote.GetComponent<ConditionManager>().conditions);
        }

        [Fact]
        public void BlowsConcussAndFractureThenBreakAnArm()
        {
            Game.Start("[Hits]\nConcussed Chance = 1\nFractured Arm Chance = 1\nBroken Arm Chance = 1\nBroken Arm Time = 100\n");

            Game.Hit(CauseOfDeath.Kicking, 10);
            Assert.Equal(30f, Left(ConditionType.Concussed), 2);
            // A blow concusses and fractures the arm.
            Assert.Equal(120f, Left(ConditionType.FracturedArm), 2);

            Game.Hit(CauseOfDeath.Blast, 10);
            Assert.False(M.HasCondition(ConditionType.FracturedArm));
            // A second blow to a fractured arm replaces the fracture with a broken arm.
            Assert.Equal(100f, Left(ConditionType.BrokenArm), 2);
        }

        /// <summary>
        /// Tier 1 bleeding is off, so a single small cut gives nothing. Tiers 2 and 3 last 45 and
        /// 60 s, doubled for a stab.
        /// </summary>
        const string CutSettings = "[Bleeding]\nTier 1 Bleeding chance = 0\nTier 2 Bleeding chance = 1\nTier 2 Bleeding time = 45\nTier 3 Bleeding chance = 1\nTier 3 Bleeding time = 60\n" +
            "Tier 2 Laceration chance = 1\nStabbing extra Bleeding chance = 0\nStabbing Bleeding time multiplier = 2\n";

        [Fact]
        public void CutsInTheHitWindowAddUpToATier()
        {
            Game.Start(CutSettings);

            Game.Hit(CauseOfDeath.Mauling, 20);
            Assert.False(M.HasCondition(ConditionType.Bleeding));
            Game.Run(1f);
            // One second later, still inside the window, 20 + 15 = 35 meets tier 2.
            Game.Hit(CauseOfDeath.Mauling, 15);

            // Laceration is rolled first but needs FrailtyMedical or UsualScrap, so this bleeds.
            Assert.False(M.HasCondition(ConditionType.Laceration));
            Assert.Equal(45f, Left(ConditionType.Bleeding), 2);
        }

        [Fact]
        public void CutsOutsideTheWindowDontAddUp()
        {
            Game.Start(CutSettings);

            Game.Hit(CauseOfDeath.Stabbing, 20);
            Game.Run(3.5f);
            // Hits 3.5 s apart fall in separate windows, and each 20-damage hit alone stays under
            // tier 2.
            Game.Hit(CauseOfDeath.Stabbing, 20);

            Assert.False(M.HasCondition(ConditionType.Bleeding));
        }

        [Fact]
        public void HighestTierMetWinsAndStabbingLastsLonger()
        {
            Game.Start(CutSettings);

            Game.Hit(CauseOfDeath.Scratching, 55);

            // 55 meets tier 3, and 120 is tier 3's 60 s doubled by the stabbing multiplier, so a
            // scratch is timed like a stab.
            Assert.Equal(120f, Left(ConditionType.Bleeding), 2);
        }

        [Fact]
        public void StabbingAddsItsExtraChance()
        {
            Game.Start("[Bleeding]\nTier 1 Bleeding chance = 0\nStabbing extra Bleeding chance = 1\nStabbing Bleeding time multiplier = 1\n");

            Game.Hit(CauseOfDeath.Mauling, 15);
            Assert.False(M.HasCondition(ConditionType.Bleeding));
            // Tier 1's chance is 0, so only the stabbing extra chance makes this bleed; a mauling
            // hit of the same size gives nothing.
            Game.Hit(CauseOfDeath.Stabbing, 15);
            Assert.Equal(20f, Left(ConditionType.Bleeding), 2);
        }

        [Fact]
        public void BaboonHawkHitCountsAsMauling()
        {
            Game.Start(CutSettings);
            var hawk = new GameObject("Baboon hawk").AddComponent<BaboonBirdAI>();

            hawk.OnCollideWithPlayer(Game.Local.GetComponent<Collider>());

            Assert.Equal(70, Game.Local.health);
            // The collision costs 30 health. Bleeding of 45 s matches tier 2 without the stab
            // doubling.
            Assert.Equal(45f, Left(ConditionType.Bleeding), 2); // not Stabbing's 90
        }

        [Theory]
        [InlineData(CauseOfDeath.Gunshots, 0f, true)]
        [InlineData(CauseOfDeath.Fan, 0f, false)]
        [InlineData(CauseOfDeath.Snipping, 1f, true)]
        public void GunshotsAlwaysBleedFanAndSnippingRoll(CauseOfDeath cause, float chance, bool bleeds)
        {
            Game.Start($"[Hits]\nBleeding Chance = {chance}\nBleeding Time = 30\n");

            Game.Hit(cause, 10);

            // Gunshots bleed even at chance 0, a fan rolls and misses at 0, and snipping rolls and
            // hits at 1.
            Assert.Equal(bleeds ? 30f : 0f, Left(ConditionType.Bleeding), 2);
        }

        [Fact]
        public void BleedingStacksUpToItsCap()
        {
            Game.Start("[Hits]\nBleeding Time = 45\n[Bleeding]\nMax Bleeding time = 50\n");

            Game.Hit(CauseOfDeath.Gunshots, 10);
            Game.Hit(CauseOfDeath.Gunshots, 10);

            // 45 + 45 = 90 is cut to the cap of 50.
            Assert.Equal(50f, Left(ConditionType.Bleeding), 2);
        }

        [Fact]
        public void StrangulationConcussesBetweenMinAndMax()
        {
            Game.Start("[Hits]\nCoil-Head Concussion Min = 6\nCoil-Head Concussion Max = 8\n");

            Game.Hit(CauseOfDeath.Strangulation, 10);

            Assert.InRange(Left(ConditionType.Concussed), 6f, 8f);
        }

        const string BeeSettings = "[Paralyze]\nTier 1 Chance = 1\nTier 2 Chance = 1\nParalysis chance per tier = 0\nEscape delay = 2\nParalyze time = 60\n";

        [Fact]
        public void BeeStingsAddUpUntilTheEscapeDelayThenRollOnce()
        {
            Game.Start(BeeSettings);

            Game.Hit(CauseOfDeath.Electrocution, 20);
            Game.Run(1.5f);
            // 20 + 15 = 35 adds up. Each sting restarts the 2 s delay, so the roll waits until 3.5
            // s and nothing shows at 3 s.
            Game.Hit(CauseOfDeath.Electrocution, 15);
            Game.Run(1.5f);
            Assert.False(M.HasCondition(ConditionType.Paralyze));

            Game.Run(1f);
            // By 4 s the single roll has given tier 2, which has run for about half a second of
            // its 60.
            Assert.Equal(2, M.Get(ConditionType.Paralyze).tier);
            Assert.InRange(Left(ConditionType.Paralyze), 59f, 60f);
        }

        [Fact]
        public void BeesBelowTierOneGiveNothing()
        {
            Game.Start(BeeSettings);

            Game.Hit(CauseOfDeath.Electrocution, 9);
            Game.Run(3f);

            // A 9-damage sting never reaches tier 1, even after the delay has passed.
            Assert.False(M.HasCondition(ConditionType.Paralyze));
        }

        [Fact]
        public void ZapGunGivesParalyzeOncePerZap()
        {
            var local = Game.Start("[Paralyze]\nZap Gun time = 1\nParalysis chance per tier = 0\n");
            IShockableWithGun zapped = local;

            zapped.ShockWithGun(local);
            Game.Run(0.9f);
            // Zap Gun time = 1, so Paralyze comes only after a full second of shocking.
            Assert.False(M.HasCondition(ConditionType.Paralyze));
            Game.Run(0.2f);
            Assert.Equal(1, M.Get(ConditionType.Paralyze).tier);

            FrailtyApi.Cure(ConditionType.Paralyze);
            Game.Run(2f);
            // Once cured, the same ongoing zap does not bring it back.
            Assert.False(M.HasCondition(ConditionType.Paralyze));

            zapped.StopShockingWithGun();
            // Stopping and starting a new zap lets it be given again.
            zapped.ShockWithGun(local);
            Game.Run(1.1f);
            Assert.True(M.HasCondition(ConditionType.Paralyze));
        }

        static SteamValveHazard Valve(float distance)
        {
            var valve = new GameObject("SteamValve").AddComponent<SteamValveHazard>();
            valve.valveAudio = new GameObject("ValveAudio").AddComponent<AudioSource>();
            valve.valveAudio.transform.SetParent(valve.transform, false);
            // The valve is placed along x from the player, so its distance is exact.
            valve.transform.position = Game.Local.transform.position + new Vector3(distance, 0, 0);
            valve.BurstValve();
            return valve;
        }

        [Fact]
        public void BurstValveNearbyBlindsOncePerInterval()
        {
            Game.Start("[Hits]\nBlindness Chance = 1\nBlindness Time = 1\n[General]\nSteam blindness roll interval = 3\n");
            Valve(8.5f);

            Game.Run(0.1f);
            Assert.True(M.HasCondition(ConditionType.Blindness));
            // Blindness lasts 1 s, so it is gone at 2.1 s. The next roll comes once the 3 s
            // interval has passed.
            Game.Run(2f);
            Assert.False(M.HasCondition(ConditionType.Blindness));
            Game.Run(1f);
            Assert.True(M.HasCondition(ConditionType.Blindness));
        }

        [Fact]
        public void ValveOutOfRangeOrRepairedDoesNotBlind()
        {
            Game.Start("[Hits]\nBlindness Chance = 1\n");
            Valve(9f);
            Valve(1f).FixValve();

            Game.Run(1f);

            // A valve 9 units away is out of range where 8.5 was in, and a repaired valve does not
            // blind even at 1 unit.
            Assert.False(M.HasCondition(ConditionType.Blindness));
        }
    }
}
