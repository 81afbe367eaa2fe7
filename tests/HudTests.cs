/*
 * Checks the conditions HUD: a cloned Conditions prefab under HUDContainer with one slot per
 * condition, each holding an Icon image and a Time label, plus two effect volumes. Tests create
 * conditions by hits or AddCondition, or by setting a Cadaver growth's infection meters and the
 * player's insanity. They then advance with Game.Run or a single Engine.Frame and read slot
 * visibility, label text and label alpha. The helpers find slots by name, so each slot name must
 * match its ConditionType.
 */
using System.Linq;
using Frailty.Manager;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

namespace Frailty.Tests
{
    public class HudTests
    {
        /// <summary>
        /// Transform.Find returns null for an unknown name, so the helpers below throw instead of
        /// reporting a hidden slot.
        /// </summary>
        static Transform Slot(string name) => HUDManager.Instance.HUDContainer.transform.Find("Conditions(Clone)/" + name);

        static bool Shown(string name) => Slot(name).gameObject.activeSelf;

        static TextMeshProUGUI Label(string name) => Slot(name).Find("Time").GetComponent<TextMeshProUGUI>();

        /// <summary>
        /// Duplicates are collapsed and the lines joined, so one Contains call can search every
        /// status line.
        /// </summary>
        static string Status => string.Join("|", HUDManager.Instance.statusEffects.Distinct());

        /// <summary>A Cadaver growth at distance from the local player, found by the plug-in's next search.</summary>
        static CadaverGrowthAI Growth(float distance = 10f, bool running = false)
        {
            var growth = new GameObject("Cadaver").AddComponent<CadaverGrowthAI>();
            growth.transform.position = new Vector3(distance, 0, 0);
            // Stopped, it keeps the meters the test sets.
            growth.enabled = running;
            // Running 2.1 s lets the plug-in's periodic search pick up the new growth before the
            // test reads its infection list.
            Game.Run(2.1f);
            return growth;
        }

        [Fact]
        public void HudShowsAConditionWithItsCountdownAndFadesItOut()
        {
            Game.Start("[Hits]\nConcussed Chance = 1\nConcussed Time = 2\nFractured Arm Chance = 0\n");
            var hud = HUDManager.Instance.HUDContainer.transform.Find("Conditions(Clone)");
            // All sixteen slots exist from the start and stay hidden until needed. The listed ones
            // carry sprites named after their slot.
            Assert.Equal(16, hud.childCount);
            foreach (var name in new[] { "Laceration", "FatalBleeding", "Paralyze", "Paralyze2", "Paralyze3", "Paralysis", "Infected", "Blooming", "Paranoid" })
                Assert.Equal(name, Slot(name).Find("Icon").GetComponent<Image>().sprite.name);
            Assert.DoesNotContain(hud.Cast<Transform>(), s => s.gameObject.activeSelf);

            Game.Hit(CauseOfDeath.Bludgeoning, 20);
            Game.Run(0.1f);
            Assert.True(Shown("Concussed"));
            // A newly shown slot moves to sibling index 0, the front of the row, and its label
            // shows whole seconds.
            Assert.Equal(0, Slot("Concussed").GetSiblingIndex());
            Assert.Equal("2s", Label("Concussed").text);

            // After 2.5 s the 2 s concussion has ended and its slot has finished fading out.
            Game.Run(2.5f);
            Assert.False(Game.Conditions.HasCondition(ConditionType.Concussed));
            Assert.False(Shown("Concussed"));
        }

        [Theory]
        [InlineData(true, "FrailtyPlus Effect Volumes")]
        [InlineData(false, "Systems")]
        public void VolumesFollowKeepHudClear(bool clear, string holder)
        {
            Game.Start("[Display]\nKeep HUD clear = " + (clear ? "true" : "false") + "\n");
            var volumes = HUDManager.Instance.GetComponentsInChildren<Volume>();
            Assert.Equal(2, volumes.Length);
            // With Keep HUD clear on, both volumes sit under their own holder object; with it off,
            // they sit under Systems.
            Assert.All(volumes, v => Assert.Equal(holder, v.gameObject.name));
        }

        /// <summary>
        /// Under a minute shows seconds, and a minute or more shows minutes:seconds (65 → 1:05).
        /// Over ten hours shows nothing, and a short time dims the label (5 s → alpha 0.55).
        /// </summary>
        [Theory]
        [InlineData(12f, "12s", 1f)]
        [InlineData(65f, "1:05", 1f)]
        [InlineData(36001f, "", 1f)]
        [InlineData(5f, "5s", 0.55f)]
        public void CountdownUnderTheSlot(float seconds, string text, float alpha)
        {
            Game.Start();
            Game.Conditions.AddCondition(ConditionType.BrokenArm, seconds);
            // One frame is enough for the label to be written.
            Engine.Frame();
            Assert.Equal(text, Label("BrokenArm").text);
            Assert.Equal(alpha, Label("BrokenArm").color.a);
        }

        [Fact]
        public void BarShowsItsPercentAndPulsesWhileFalling()
        {
            Game.Start();
            var info = Growth().playerInfections[0];
            info.infected = true;
            info.infectionMeter = 0.6f;
            Engine.Frame();
            Assert.Equal("60%", Label("Infected").text);
            Assert.Equal(1f, Label("Infected").color.a);

            info.infectionMeter = 0.5f;
            Engine.Frame();
            Assert.Equal("50%", Label("Infected").text);
            // The bar reads the meter as a percent. A meter that fell since the last frame drops
            // the label alpha below 1, pulsing it.
            Assert.True(Label("Infected").color.a < 1f);
        }

        [Fact]
        public void LostConditionFadesOutUnlessShownAgain()
        {
            Game.Start();
            var conditions = Game.Conditions;
            conditions.AddCondition(ConditionType.BrokenArm, 60f);
            conditions.RemoveCondition(ConditionType.BrokenArm);
            Game.Run(0.3f);
            Assert.True(Shown("BrokenArm"));
            // Removal first clears the Animator's Visible flag. The slot object stays active until
            // the fade ends, somewhere between 0.3 and 0.6 s.
            Assert.False(Slot("BrokenArm").GetComponent<Animator>().GetBool("Visible"));
            Game.Run(0.3f);
            Assert.False(Shown("BrokenArm"));

            conditions.AddCondition(ConditionType.BrokenArm, 60f);
            conditions.RemoveCondition(ConditionType.BrokenArm);
            Game.Run(0.3f);
            // Adding the condition again during the fade cancels the fade, so the slot stays
            // shown.
            conditions.AddCondition(ConditionType.BrokenArm, 60f);
            Game.Run(1f);
            Assert.True(Shown("BrokenArm"));
        }

        [Fact]
        public void ParalyzeShowsOnlyTheSlotOfItsTier()
        {
            // Tiers 1 and 3 always apply and Paralysis never follows, so a 10-damage sting gives
            // tier 1 and a 60-damage sting gives tier 3. Only the slot of the current tier shows.
            Game.Start("[Paralyze]\nEscape delay = 0.5\nTier 1 Chance = 1\nTier 3 Chance = 1\nParalysis chance per tier = 0\n");
            Game.Hit(CauseOfDeath.Electrocution, 10);
            Game.Run(1f);
            Assert.Equal(new[] { true, false, false }, new[] { Shown("Paralyze"), Shown("Paralyze2"), Shown("Paralyze3") });

            Game.Hit(CauseOfDeath.Electrocution, 60);
            Game.Run(2f);
            Assert.Equal(new[] { false, false, true }, new[] { Shown("Paralyze"), Shown("Paralyze2"), Shown("Paralyze3") });
            Assert.Equal("59s", Label("Paralyze3").text);
        }

        [Fact]
        public void GameDebuffsShowAsConditions()
        {
            Game.Start();
            var info = Growth(0f, running: true).playerInfections[0];
            info.infected = true;
            info.infectionMeter = 0.59f;
            Game.Local.insanityLevel = 40f;
            Game.Run(2f);
            Assert.True(Shown("Infected"));
            Assert.True(Shown("Paranoid"));
            // Paranoid reads insanity against 50, as the step table notes, so 40 shows 80%.
            Assert.Equal("80%", Label("Paranoid").text);
        }

        [Fact]
        public void DebuffThresholdsAndParanoidBand()
        {
            Game.Start();
            var info = Growth().playerInfections[0];
            // Infection meter, burst meter, whether infected, insanity of 50, and what shows.
            var steps = new (float meter, float burst, bool infected, float insanity, string shown)[]
            {
                (0.59f, 0f, true, 37f, ""),
                (0.6f, 0f, true, 37.5f, "Infected Paranoid"),
                (0.3f, 0f, true, 35.5f, "Infected Paranoid"),
                (1f, 0.4f, true, 34.5f, "Blooming"),
                (1f, 0.4f, false, 36f, ""),
            };
            // Each row sets all four values and then compares the condition types in list order.
            // Infection appears at 0.6 and stays at 0.3; Blooming replaces it once bursting.
            // Paranoid appears at 37.5, holds at 35.5, leaves at 34.5 and does not return at 36,
            // so it works as a band.
            foreach (var s in steps)
            {
                (info.infectionMeter, info.burstMeter, info.infected, Game.Local.insanityLevel) = (s.meter, s.burst, s.infected, s.insanity);
                Engine.Frame();
                Assert.Equal(s.shown, string.Join(" ", Game.Conditions.conditions.Select(c => c.type)));
            }
        }

        [Fact]
        public void DebuffsFollowTheirSettings()
        {
            Game.Start("[Cadaver Infection]\nInfected = false\nBlooming = false\n[General]\nParanoid = false\n");
            var info = Growth().playerInfections[0];
            (info.infected, info.infectionMeter, Game.Local.insanityLevel) = (true, 0.8f, 50f);
            // With all three switched off, values that would show every debuff add no condition.
            Engine.Frame();
            info.infectionMeter = 1f;
            Engine.Frame();
            Assert.Empty(Game.Conditions.conditions);
        }

        [Fact]
        public void InfectionWarningsInMultiplayer()
        {
            Game.Start(null, 2);
            var growth = Growth(0f, running: true);
            var info = growth.playerInfections[0];
            Game.Run(2f);
            Assert.True(info.infected);
            // In multiplayer, a growth at distance 0 infects the local player, and the filter
            // lines appear while the fever line does not yet.
            Assert.Contains("Filter quality: 75%", Status);
            Assert.Contains("Filter inoperative!", Status);
            Assert.DoesNotContain("FEVER", Status);

            // Fever is only reported after more time infected.
            Game.Run(20.5f);
            Assert.Contains("HIGH FEVER DETECTED!", Status);

            (info.infectionMeter, info.burstMeter) = (1f, 0.9f);
            Engine.Frame();
            Assert.Contains("FOREIGN BODIES DETECTED!!!", Status);
        }

        [Theory]
        [InlineData(1, "", 0f)]
        [InlineData(2, "Infection warnings in multiplayer = false", 0f)]
        [InlineData(2, "", 10f)]
        public void NoWarningsAloneWithTheSettingOffOrOutOfReach(int players, string setting, float distance)
        {
            // The rows cover a lone player, warnings switched off, and a growth 10 units away.
            // None of them may add a status line.
            Game.Start("[Cadaver Infection]\n" + setting + "\n", players);
            Growth(distance, running: true);
            Game.Run(3f);
            Assert.Empty(HUDManager.Instance.statusEffects);
        }
    }
}
