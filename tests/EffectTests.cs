/*
 * Checks what each condition does while it is active, and the public FrailtyApi surface. Each test
 * starts a session from an INI-style config string and then creates conditions, either through
 * Game.Hit or directly with AddCondition. Game.Run advances time so timers and per-frame effects
 * can act before the assertions read player fields, HUD counters or the condition list. The later
 * tests cover the API's events, cures, debuff time scale and suppression hooks.
 */
using System;
using Frailty.Manager;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Frailty.Tests
{
    /// <summary>Jobs 9 (frozen), 12 and 21: what a condition does while it lasts, and the public API.</summary>
    public class EffectTests
    {
        /// <summary>
        /// Expression-bodied, so each access reads FrailtyApi.Local again and gets the manager of
        /// the session started by the current test.
        /// </summary>
        static ConditionManager M => FrailtyApi.Local;

        [Fact]
        public void BleedingHoldsRegenerationUntilItEnds()
        {
            // With Bleeding Time = 2, a gunshot gives exactly two seconds of Bleeding.
            var p = Game.Start("[Hits]\nBleeding Time = 2\n");

            Game.Hit(CauseOfDeath.Gunshots, 10);
            Game.Run(1f);
            Assert.True(p.bleedingHeavily);
            // While bleeding, the regeneration timer is held at 1, so health cannot start
            // regenerating.
            Assert.Equal(1f, p.healthRegenerateTimer);

            // 1 + 1.5 = 2.5 s, which is past the 2 s duration, so the condition has ended and the
            // heavy-bleeding flag is cleared with it.
            Game.Run(1.5f);
            Assert.False(M.HasCondition(ConditionType.Bleeding));
            Assert.False(p.bleedingHeavily);
        }

        [Fact]
        public void LacerationWithoutTheAddOnsRunsOutIntoBleeding()
        {
            Game.Start();
            // No add-on plug-in type is passed here, so a Laceration that runs out after 1 s
            // should turn into plain Bleeding lasting its bleedTime of 30 s.
            M.AddCondition(ConditionType.Laceration, 1f).bleedTime = 30f;

            Game.Run(1.1f);

            Assert.False(M.HasCondition(ConditionType.Laceration));
            // The range allows for the roughly 0.1 s that Bleeding has already ticked after taking
            // over at the 1 s mark.
            Assert.InRange(M.Get(ConditionType.Bleeding).TimeLeft, 29.9f, 30f);
        }

        /// <summary>
        /// Min equals Max, so the rolled fatal time is fixed at 10 s and the damage pool at 100,
        /// which lets the tests assert exact numbers.
        /// </summary>
        const string Fatal = "[Bleeding]\nFatal Bleeding time Min = 10\nFatal Bleeding time Max = 10\nFatal Bleeding damage Min = 100\nFatal Bleeding damage Max = 100\n";

        [Theory]
        [InlineData("", 100f)]
        [InlineData("Forgiving Fatal Bleeding = true\nForgiving interval = 2\n", 5f)]
        public void LacerationRunsOutIntoFatalBleeding(string forgiving, float damage)
        {
            // Loading FrailtyMedical's plug-in type makes an expiring Laceration become
            // FatalBleeding. The forgiving row expects a pool of 5 instead of the full 100.
            Game.Start(Fatal + forgiving, 1, 0, typeof(FrailtyMedical.Plugin));
            M.AddCondition(ConditionType.Laceration, 1f);

            Game.Run(1.05f);

            Assert.False(M.HasCondition(ConditionType.Laceration));
            // Precision 0 compares rounded values, which tolerates the 0.05 s that have ticked
            // since the switch.
            Assert.Equal(10f, M.Get(ConditionType.FatalBleeding).TimeLeft, 0);
            Assert.Equal(damage, M.Get(ConditionType.FatalBleeding).damageLeft, 0);
        }

        [Fact]
        public void FatalBleedingTakesItsDamageOverItsTimeThenKills()
        {
            // A 0.01 s Laceration turns fatal almost at once, so the 10 s, 100-damage schedule
            // starts near time zero.
            var p = Game.Start(Fatal + "[Display]\nFatal Bleeding red flash = 5\n", 1, 0, typeof(FrailtyMedical.Plugin));
            M.AddCondition(ConditionType.Laceration, 0.01f);
            var sent = Unity.Netcode.NetworkManager.Singleton.CustomMessagingManager.Sent;

            Game.Run(4f);
            // Four of ten seconds, with the damage spread evenly, is about 40 damage, so health
            // sits near 60.
            Assert.InRange(p.health, 59, 61);
            Assert.Equal(p.health, HUDManager.Instance.shownHealth);
            Assert.InRange(HUDManager.Instance.healthFlashes, 7, 8);
            // Health changes are also sent as a custom network message under this name.
            Assert.Contains(sent, m => m.Name == "Chaos.Frailty.Health");

            // By about 9.2 s most of the pool is spent and the player is critically injured.
            // Passing the 10 s mark kills them, and the log records the cause.
            Game.Run(5.2f);
            Assert.True(p.criticallyInjured);
            Game.Run(1f);
            Assert.True(p.isPlayerDead);
            Assert.Contains("Bled out.", Game.Log);
        }

        [Fact]
        public void TreatingFatalBleedingCutsItsDamageWithItsTime()
        {
            // With UsualScrap compatibility on, a bandage treats the bleeding, and each use is
            // worth 4 seconds.
            var p = Game.Start(Fatal + "UsualScrap compatibility = true\nBandage seconds per use = 4\n", 1, 0, typeof(UsualScrap.Plugin));
            M.AddCondition(ConditionType.Laceration, 0.01f);
            // 0.02 s lets the Laceration turn into FatalBleeding before the bandage is held.
            Game.Run(0.02f);
            var bandage = Game.Hold<UsualScrap.Behaviors.BandagesScript>(p);
            float before = M.Get(ConditionType.FatalBleeding).damageLeft;

            bandage.ItemActivate(true, true);

            // The bandage takes 4 s off the 10 s timer, leaving 6. The damage left is scaled by
            // the same kept fraction, 6/10 = 0.6, so damage per second stays unchanged.
            Assert.Equal(6f, M.Get(ConditionType.FatalBleeding).TimeLeft, 1);
            Assert.Equal(before * 0.6f, M.Get(ConditionType.FatalBleeding).damageLeft, 1);
        }

        [Theory]
        [InlineData(ConditionType.BrokenLeg, 1.5f)]
        [InlineData(ConditionType.FracturedLeg, 1.2f)]
        public void LegInjuryDrainsStaminaWhileSprinting(ConditionType leg, float factor)
        {
            var p = Game.Start();
            M.AddCondition(leg, 100f);
            p.isSprinting = true;

            Game.Run(1f);

            // One second of sprinting costs factor/sprintTime of a full meter. A broken leg
            // therefore drains 1.5 times as fast as the plain sprint rate, and a fractured leg 1.2
            // times.
            Assert.Equal(1f - factor / p.sprintTime, p.sprintMeter, 3);
        }

        [Fact]
        public void LegDrainOnlyWhileMovingScaledByDrunkenness()
        {
            var p = Game.Start();
            M.AddCondition(ConditionType.BrokenLeg, 100f);
            p.isMovementHindered = 1;
            Game.Run(1f);
            // Hindered but neither walking nor sprinting, the player is standing still, so the
            // meter stays full.
            Assert.Equal(1f, p.sprintMeter);

            // isWalking is private, so Harmony's Traverse sets it by reflection.
            Traverse.Create(p).Field("isWalking").SetValue(true);
            p.drunkness = 0.5f;
            Game.Run(1f);
            // Half rate while hindered, times |0.75 - 1.25| for the stand-in's drunkenness curve.
            Assert.Equal(1f - 1.5f / p.sprintTime * 0.5f * 0.5f, p.sprintMeter, 3);
        }

        /// <summary>
        /// A broken arm has the lower weight limit, so the same 1.2 item drops with a broken arm
        /// and stays held with a fractured one.
        /// </summary>
        [Theory]
        [InlineData(ConditionType.BrokenArm, 1.2f, true)]     // 21 lb over 15
        [InlineData(ConditionType.FracturedArm, 1.2f, false)] // 21 lb under 25
        [InlineData(ConditionType.FracturedArm, 1.3f, true)]  // 31.5 lb
        public void ArmInjuryDropsItemsOverItsWeightLimit(ConditionType arm, float weight, bool dropped)
        {
            var p = Game.Start();
            var item = Game.Hold<GrabbableObject>(p, weight);
            M.AddCondition(arm, 100f);

            Game.Run(0.1f);

            // A drop must clear both sides: the player's held slot and the item's holder.
            Assert.Equal(dropped, p.currentlyHeldObjectServer == null);
            Assert.Equal(dropped, item.playerHeldBy == null);
        }

        [Fact]
        public void ArmInjuryDoesNotDropWhileTyping()
        {
            var p = Game.Start();
            Game.Hold<GrabbableObject>(p, 2f);
            // Typing in chat holds off the drop, even for a broken arm and an item heavier than
            // any row above.
            p.isTypingChat = true;
            M.AddCondition(ConditionType.BrokenArm, 100f);

            Game.Run(0.5f);

            Assert.NotNull(p.currentlyHeldObjectServer);
        }

        [Fact]
        public void ConcussionVolumeEasesInAndOut()
        {
            Game.Start();
            var volumes = HUDManager.Instance.GetComponentsInChildren<Volume>(); // concussed, blind
            M.AddCondition(ConditionType.Concussed, 2f);

            Game.Run(1f);
            // One second into a two-second concussion the volume is partly but not fully weighted,
            // which shows it eases in. Four seconds later it has eased back out to near zero.
            float during = volumes[0].weight;
            Game.Run(4f);

            Assert.InRange(during, 0.5f, 0.99f);
            Assert.InRange(volumes[0].weight, 0f, 0.01f);
            // The second volume, blindness, is never touched by a concussion.
            Assert.Equal(0f, volumes[1].weight);
        }

        /// <summary>
        /// A chance of 1 per tier and a fixed 5 s make Paralyze always turn into Paralysis of a
        /// known length.
        /// </summary>
        const string Freeze = "[Paralyze]\nParalysis chance per tier = 1\nParalysis Min = 5\nParalysis Max = 5\nParalysis camera speed = 0.5\n";

        [Fact]
        public void ParalyzeFreezesAndShakes()
        {
            // A second player is started so the look input of an unaffected player can be
            // compared.
            var p = Game.Start(Freeze, players: 2);
            M.AddCondition(ConditionType.Paralyze, 60f);

            Game.Run(0.1f);
            Assert.True(M.HasCondition(ConditionType.Paralysis));
            Assert.True(p.disableMoveInput);
            Assert.True(p.playerBodyAnimator.GetBool("Damage"));
            Game.Run(1.3f);
            // Over the next 1.3 s of being frozen, three camera shakes are expected.
            Assert.Equal(3, HUDManager.Instance.cameraShakes);

            p.Jump_performed(default);
            p.CalculateNormalLookingInput(new Vector2(2, 2));
            p.CalculateSmoothLookingInput(new Vector2(2, 2));
            var other = StartOfRound.Instance.allPlayerScripts[1];
            other.CalculateNormalLookingInput(new Vector2(2, 2));
            // Jumping is refused while frozen. Both players end with the same look turn of 2 from
            // the same input.
            Assert.False(p.isJumping);
            Assert.Equal(2f, p.lookTurned.x);
            Assert.Equal(2f, other.lookTurned.x);

            // Curing both types lifts the freeze on the next update, after which jumping works
            // again.
            FrailtyApi.Cure(ConditionType.Paralyze, ConditionType.Paralysis);
            Game.Run(0.1f);
            Assert.False(p.disableMoveInput);
            p.Jump_performed(default);
            Assert.True(p.isJumping);
        }

        [Fact]
        public void NoFreezeWhileStillStung()
        {
            // Escape delay = 2 means a sting holds off the freeze for two seconds. At 1.5 s the
            // player still moves; by 2.5 s they are frozen.
            var p = Game.Start(Freeze + "Escape delay = 2\nTier 1 Chance = 0\n");
            M.AddCondition(ConditionType.Paralyze, 60f);
            Game.Hit(CauseOfDeath.Electrocution, 5);

            Game.Run(1.5f);
            Assert.False(p.disableMoveInput);
            Game.Run(1f);
            Assert.True(p.disableMoveInput);
        }

        [Fact]
        public void DeathClearsEveryConditionAndUndoesItsEffects()
        {
            var p = Game.Start(Freeze);
            M.AddCondition(ConditionType.Paralyze, 60f);
            M.AddCondition(ConditionType.Bleeding, 60f);
            Game.Run(0.1f);

            // Death must empty the manager and also undo what its conditions set on the player.
            // Otherwise frozen input and heavy bleeding would outlast the conditions.
            p.KillPlayer(Vector3.zero);
            Game.Run(0.1f);

            Assert.Empty(M.conditions);
            Assert.False(p.disableMoveInput);
            Assert.False(p.bleedingHeavily);
        }

        [Fact]
        public void ApiReadsCuresAndRaisesItsEvents()
        {
            Game.Start("[Hits]\nBleeding Time = 40\n");
            int hurt = 0;
            ConditionType gained = default;
            FrailtyApi.LocalPlayerHurt += (p, taken, cause, fall) => hurt += taken;
            // The second listener throws. The test expects the exception to be logged with the
            // event name, while the first listener still counts the 10 damage and the hit still
            // gives Bleeding.
            FrailtyApi.LocalPlayerHurt += (p, taken, cause, fall) => throw new InvalidOperationException("listener");
            FrailtyApi.LocalDebuffGained += (type, seconds) => gained = type;

            Game.Hit(CauseOfDeath.Gunshots, 10);
            Assert.Equal(10, hurt);
            Assert.Equal(ConditionType.Bleeding, gained);
            Assert.True(FrailtyApi.Has(ConditionType.Bleeding));
            Assert.Contains("LocalPlayerHurt listener: System.InvalidOperationException: listener", Game.Log);
            Assert.False(FrailtyApi.HealingBlocked);

            M.AddCondition(ConditionType.Concussed, 10f);
            M.AddCondition(ConditionType.Blindness, 10f);
            // Cure removes only the listed types; CureAll empties the list.
            FrailtyApi.Cure(ConditionType.Bleeding);
            Assert.False(FrailtyApi.Has(ConditionType.Bleeding));
            Assert.True(FrailtyApi.Has(ConditionType.Concussed));
            FrailtyApi.CureAll();
            Assert.Empty(M.conditions);
        }

        [Fact]
        public void TimeScaleMultipliesNewDebuffTimes()
        {
            Game.Start("[Hits]\nBleeding Time = 40\n");
            FrailtyApi.NewDebuffTimeScale.Add(() => 0.5f);
            FrailtyApi.NewDebuffTimeScale.Add(() => 3f);
            FrailtyApi.NewDebuffTimeScale.Add(() => throw new Exception());

            Game.Hit(CauseOfDeath.Gunshots, 10);
            // Scale providers multiply together: 40 × 0.5 × 3 = 60 s. The throwing provider is
            // skipped rather than failing the hit.
            Assert.Equal(60f, M.Get(ConditionType.Bleeding).TimeLeft, 2);

            FrailtyApi.NewDebuffTimeScale.Add(() => -1f);
            // A negative scale makes AddCondition return null, so no condition is created.
            Assert.Null(M.AddCondition(ConditionType.Concussed, 10f));
        }

        [Fact]
        public void SuppressionPausesTheEffects()
        {
            var p = Game.Start(Freeze);
            bool suppressed = true;
            // The provider captures the local flag, so changing it takes effect on the next update
            // without re-registering.
            FrailtyApi.SuppressEffects.Add(() => suppressed);
            M.AddCondition(ConditionType.Bleeding, 60f);
            M.AddCondition(ConditionType.BrokenLeg, 60f);
            M.AddCondition(ConditionType.Paralyze, 60f);
            p.isSprinting = true;

            Game.Run(1f);
            Assert.False(p.bleedingHeavily);
            Assert.False(p.disableMoveInput);
            // While suppressed, all three conditions exist but none has acted: there is no heavy
            // bleeding, no freeze and no leg drain.
            Assert.Equal(1f, p.sprintMeter);

            suppressed = false;
            Game.Run(0.1f);
            Assert.True(p.bleedingHeavily);
            Assert.True(p.disableMoveInput);
        }
    }
}
