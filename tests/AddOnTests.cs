/*
 * Checks how Frailty's injury rules behave alongside other plug-ins loaded into a simulated game:
 * the FrailtyMedical add-on, UsualScrap's bandage and medical kit, and the AdvancedCompany and
 * CustomHUD stamina hooks. Each test starts a fresh game through Game.Start, passing a settings
 * text, a player count, the local player's index and the plug-in types to load. It then deals
 * damage with Game.Hit and advances time with Engine.Frame or Game.Run. Finally it reads back
 * health, conditions, sent messages or the log.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Frailty.Manager;
using FrailtyMedical;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UsualScrap.Behaviors;
using Xunit;
using Perks = AdvancedCompany.Patches.PlayerControllerB;

namespace Frailty.Tests
{
    public class AddOnTests
    {
        /// <summary>
        /// Turns UsualScrap compatibility on and sets the tier 2 stabbing laceration chance to 1,
        /// so the 40-point stab used below always lacerates.
        /// </summary>
        const string Us = "[Bleeding]\nUsualScrap compatibility = true\nTier 2 Laceration chance (Stabbing) = 1\n";
        /// <summary>
        /// A tier 2 Broken Leg chance of 1 makes the 40-point Gravity hit in BreakALegAndSprint
        /// always break a leg.
        /// </summary>
        const string Legs = "[Fall damage]\nTier 2 Broken Leg chance = 1\n";

        /// <summary>An add-on under UsualScrap's name whose assembly has none of its items.</summary>
        [BepInPlugin("Emil.UsualScrap", "UsualScrap", "1.0.0")]
        class UsualScrapWithoutItems : BaseUnityPlugin { }

        /// <summary>
        /// Seconds left on the local player's Bleeding condition, read straight from
        /// Game.Conditions.
        /// </summary>
        static float BleedingLeft => Game.Conditions.Get(ConditionType.Bleeding).TimeLeft;

        /// <summary>
        /// A 20-point gunshot drops health from 100 to 80 and bleeds. With FrailtyMedical loaded, a
        /// plain assignment or a Regenerating buff back to 90 is pushed back to 80. SetHealth, a
        /// Bandaged buff and AcceptHealth keep 90, and a revive gives 100. Without the add-on, the
        /// plain assignment stays at 90.
        /// </summary>
        [Theory]
        [InlineData(true, "plain", 80)]
        [InlineData(true, "SetHealth", 90)]
        [InlineData(true, "Bandaged", 90)]
        [InlineData(true, "Regenerating", 80)]
        [InlineData(true, "AcceptHealth", 90)]
        [InlineData(true, "revive", 100)]
        [InlineData(false, "plain", 90)]
        public void HealingWhileBleedingIsUndoneUnlessAccepted(bool medical, string heal, int health)
        {
            var local = Game.Start(null, 1, 0, medical ? new[] { typeof(FrailtyMedical.Plugin) } : new System.Type[0]);
            Game.Hit(CauseOfDeath.Gunshots, 20);
            Engine.Frame();

            if (heal == "plain") local.health = 90;
            else if (heal == "SetHealth") Effects.SetHealth(local, 90);
            else if (heal == "AcceptHealth") { local.health = 90; FrailtyApi.AcceptHealth(); }
            else if (heal == "revive") StartOfRound.Instance.ReviveDeadPlayers();
            else Buffs.Heal(local, new Buff { kind = System.Enum.Parse<BuffKind>(heal), health = 10 });
            Engine.Frame();

            Assert.Equal(health, local.health);
            // The health message goes out exactly in the cases where the heal was pushed back,
            // that is when health ends at 80.
            Assert.Equal(health == 80, NetworkManager.Singleton.CustomMessagingManager.Sent.Any(m => m.Name == "Chaos.Frailty.Health"));
        }

        [Fact]
        public void BandageTurnsALacerationBackToBleeding()
        {
            // Us makes the 40-point stab lacerate. The bandage must then clear the laceration,
            // leave Bleeding with 67.5 s, raise health from 60 to 80 and keep 2 uses.
            var local = Game.Start(Us, 1, 0, typeof(UsualScrap.Plugin));
            Game.Hit(CauseOfDeath.Stabbing, 40);
            Assert.True(Game.Conditions.HasCondition(ConditionType.Laceration));

            var bandage = Game.Hold<BandagesScript>(local);
            bandage.ItemActivate(true, true);

            Assert.False(Game.Conditions.HasCondition(ConditionType.Laceration));
            Assert.Equal(67.5f, BleedingLeft, 1);
            Assert.Equal((80, 2), (local.health, bandage.uses));
        }

        /// <summary>
        /// A 20-point gunshot leaves 45 s of bleeding, as the case without compatibility shows.
        /// With compatibility each of the three uses takes its 10 bandage seconds, so 45 − 3 × 10 =
        /// 15, and uses count 2, 1, 0 until the item is gone. Without compatibility, uses stop at 2
        /// and the bleeding stays at 45.
        /// </summary>
        [Theory]
        [InlineData(true, "2,1,0", 15f)]
        [InlineData(false, "2,2,2", 45f)]
        public void BandageAtFullHealthWhileBleeding(bool compat, string usesLeft, float bleedingLeft)
        {
            var local = Game.Start($"[Bleeding]\nUsualScrap compatibility = {compat}\nBandage seconds per use = 10\n", 1, 0, typeof(UsualScrap.Plugin));
            Game.Hit(CauseOfDeath.Gunshots, 20);
            var bandage = Game.Hold<BandagesScript>(local);

            var uses = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                bandage.ItemActivate(true, true);
                // Once the bandage is destroyed it compares as false, so 0 is recorded instead of
                // reading its uses.
                uses.Add(bandage ? bandage.uses : 0);
            }

            Assert.Equal(usesLeft, string.Join(",", uses));
            Assert.Equal(compat, local.currentlyHeldObjectServer == null);
            Assert.Equal(100, local.health);
            Assert.Equal(bleedingLeft, BleedingLeft, 1);
        }

        /// <summary>
        /// The third case, where a full-health player gains nothing, leaves the 45 s that the
        /// gunshot started with. Healing 10 points takes 3 s off with one's own kit (42) and 1 s
        /// off when the kit is held by another player (44).
        /// </summary>
        [Theory]
        [InlineData(false, 80, 42f)]
        [InlineData(true, 80, 44f)]
        [InlineData(false, 100, 45f)]
        public void MedicalKitTreatsByWhomItHealsOnlyWhenItHeals(bool otherplayer, int health, float bleedingLeft)
        {
            Game.Start("[Bleeding]\nUsualScrap compatibility = true\nMedical Kit seconds per second = 10\n", 2, 0, typeof(UsualScrap.Plugin));
            Game.Hit(CauseOfDeath.Gunshots, 20);
            Game.Local.health = health;

            // The kit is given to player 0 (the local player) or player 1, and otherplayer is
            // passed through to Heal.
            Game.Hold<MedicalKitScript>(StartOfRound.Instance.allPlayerScripts[otherplayer ? 1 : 0]).Heal(0, otherplayer);

            Assert.Equal(System.Math.Min(100, health + 10), Game.Local.health);
            Assert.Equal(bleedingLeft, BleedingLeft, 1);
        }

        /// <summary>
        /// Us would make the stab lacerate, but a plug-in under UsualScrap's name that lacks its
        /// items must only log a warning and leave lacerations off.
        /// </summary>
        [Fact]
        public void UsualScrapWithoutItsItemsIsNotLinked()
        {
            Game.Start(Us, 1, 0, typeof(UsualScrapWithoutItems));
            Assert.Contains("[Warning:FrailtyPlus] UsualScrap changed", Game.Log);

            Game.Hit(CauseOfDeath.Stabbing, 40);
            Assert.False(Game.Conditions.HasCondition(ConditionType.Laceration));
        }

        /// <summary>
        /// Change in the local sprint meter over one frame, so a drain comes out negative.
        /// </summary>
        static float SprintFrame()
        {
            float before = Game.Local.sprintMeter;
            Engine.Frame();
            return Game.Local.sprintMeter - before;
        }

        /// <summary>
        /// The 40-point fall breaks a leg under Legs. The player is set sprinting and given stamina
        /// perk level 4 in AdvancedCompany's StaminaLevels.
        /// </summary>
        static void BreakALegAndSprint(params System.Type[] addOns)
        {
            Game.Start(Legs, 1, 0, addOns);
            Game.Hit(CauseOfDeath.Gravity, 40);
            Game.Local.isSprinting = true;
            Perks.StaminaLevels[0] = 4;
        }

        [Fact]
        public void PerksHalveTheLegDrainAndEachDrainIsReported()
        {
            BreakALegAndSprint(typeof(AdvancedCompany.Plugin), typeof(CustomHUD.Plugin));

            float drain = SprintFrame();

            // The expected drain carries the 0.5 factor of the perk halving that the test checks.
            Assert.Equal(-0.5f * 1.5f / 60f / 11f, drain, 6);
            // The same drain must reach AdvancedCompany's fields, stamped with the frame it
            // happened in, and CustomHUD's StatusApi.
            Assert.Equal((drain, Time.frameCount), (Perks.FrailtyStaminaDelta, Perks.FrailtyStaminaFrame));
            Assert.Equal(drain, CustomHUD.StatusApi.StaminaDelta);
        }

        [Fact]
        public void AThrowingPerkCallTurnsScalingOff()
        {
            BreakALegAndSprint(typeof(AdvancedCompany.Plugin));
            float scaled = SprintFrame();

            // Clearing StaminaLevels makes the perk call throw. The drain then doubles and stays
            // doubled even after level 4 is put back, because scaling remains off.
            Perks.StaminaLevels.Clear();
            float full = SprintFrame();
            Perks.StaminaLevels[0] = 4;

            Assert.Equal(2 * scaled, full, 6);
            Assert.Equal(full, SprintFrame(), 6);
        }

        /// <summary>
        /// BorrowTime gives 1 s. Waiting 1.5 s outlasts it and names that as the sole cause. A
        /// 100-point mauling before then names the mauling and lists Borrowed Time among the
        /// injuries.
        /// </summary>
        [Theory]
        [InlineData(false, "Cause of death:\n* Mauled\n* Injuries: Borrowed Time\n")]
        [InlineData(true, "Cause of death:\n* Ran out of borrowed time\n")]
        public void BorrowedTimeInTheCauseOfDeath(bool runOut, string report)
        {
            var local = Game.Start(null, 1, 0, typeof(FrailtyMedical.Plugin));
            Api.BorrowTime(local, 1f);

            if (runOut) Game.Run(1.5f);
            else Game.Hit(CauseOfDeath.Mauling, 100);
            HUDManager.Instance.FillEndGameStats(StartOfRound.Instance.gameStats);

            Assert.True(local.isPlayerDead);
            Assert.Equal(report, HUDManager.Instance.statsUIElements.playerNotesText[0].text);
        }
    }
}
