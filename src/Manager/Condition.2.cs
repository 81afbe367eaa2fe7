/*
 * Holds one active condition on a player: its kind, when it started, how long it lasts, and the
 * extra per-kind fields listed beside each one. Timing uses real time since startup.
 */
using UnityEngine;

namespace Frailty.Manager;

public class Condition
{
    public float startTime;
    public float duration;
    public ConditionType type;
    public float bleedTime;  // bleed: last tick
    public float damageLeft; // laceration: damage still to drain
    public float pending;    // fatal bleed: delay before the death is announced
    public int tier = 1;     // paralyze: current stage
    /// <summary>
    /// Example: startTime 100, duration 30, read at 110 gives 20. Once the time has run out, the
    /// value is negative.
    /// </summary>
    public float TimeLeft => startTime + duration - Time.realtimeSinceStartup;
}
