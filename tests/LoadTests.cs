/*
 * Starts with a config that makes a concussion certain and rules out a fractured arm, then checks
 * a 20-damage bludgeoning hit leaves a 30-second concussion.
 */
using Frailty.Manager;
using Xunit;

namespace Frailty.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadedPluginTurnsAHitIntoACondition()
        {
            Game.Start("[Hits]\nConcussed Chance = 1\nFractured Arm Chance = 0\n");
            Assert.Contains("FrailtyPlus 1.2.1 loaded.", Game.Log);

            Game.Hit(CauseOfDeath.Bludgeoning, 20);

            Assert.True(Game.Conditions.HasCondition(ConditionType.Concussed));
            Assert.Equal(30f, Game.Conditions.Get(ConditionType.Concussed).TimeLeft, 1);
        }
    }
}
