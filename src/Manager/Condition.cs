/*
 * Holds one timed condition's state: start, duration, type, tier and damage amounts.
 */
namespace Frailty.Manager
{
    public class Condition
    {
        public float startTime;
        public float duration;
        public ConditionType type;
        public float bleedTime;
        public float damageLeft;
        public float pending;
        /// <summary>
        /// Real seconds remaining; goes negative once the condition has expired.
        /// </summary>
        public float TimeLeft { get { return startTime + duration - UnityEngine.Time.realtimeSinceStartup; } }
        public int tier = 1;
        public bool falling;
        public float percent = -1;
    }
}
