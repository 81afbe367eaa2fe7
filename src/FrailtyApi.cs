/*
 * Public entry points for other plugins: query or cure the local player's conditions, subscribe to
 * hurt and new-debuff events, and register callbacks that scale new debuff time or suppress
 * effects. Each call resolves the local ConditionManager afresh and does nothing, or returns
 * false, when there is none.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Frailty.Manager;


namespace Frailty
{
    public static class FrailtyApi
    {
        public const int Version = 1;

        public static event Action<PlayerControllerB, int, CauseOfDeath, bool> LocalPlayerHurt;

        public static event Action<ConditionType, float> LocalDebuffGained;

        public static ConditionManager Local
        {
            get
            {
                PlayerControllerB p = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                return p != null ? p.GetComponent<ConditionManager>() : null;
            }
        }

        public static bool Has(ConditionType type)
        {
            return Local != null && Local.HasCondition(type);
        }

        public static void Cure(params ConditionType[] types)
        {
            ConditionManager m = Local;
            if (m == null || types == null) return;
            foreach (ConditionType t in types) m.RemoveCondition(t, true);
        }

        public static void CureAll()
        {
            ConditionManager m = Local;
            if (m != null) m.ClearAllConditions();
        }

        /// <summary>
        /// TimeScale multiplies every result, clamps negatives to 0 and skips callbacks that throw.
        /// With none registered it is 1, and callbacks returning 0.5 and 2 give 1.
        /// </summary>
        public static readonly List<Func<float>> NewDebuffTimeScale = new List<Func<float>>();

        public readonly static List<Func<bool>> SuppressEffects = new List<Func<bool>>();

        internal static float TimeScale()
        {
            float s = 1f;
            foreach (Func<float> f in NewDebuffTimeScale)
            {
                try { s *= Math.Max(0f, f()); } catch { }
            }
            return s;
        }

        internal static bool Suppressed()
        {
            // Stops at the first true. A callback that throws counts as false.
            foreach (Func<bool> f in SuppressEffects)
            {
                try { if (f()) return true; } catch { }
            }
            return false;
        }

        internal static void RaiseHurt(PlayerControllerB p, int taken, CauseOfDeath cause, bool fall)
        {
            // A throwing subscriber is logged, and subscribers after it in the invocation list are
            // not called.
            try { LocalPlayerHurt?.Invoke(p, taken, cause, fall); }
            catch (Exception e) { Plugin.mls.LogError("LocalPlayerHurt listener: " + e); }
        }

        internal static void RaiseGained(ConditionType t, float seconds)
        {
            try { LocalDebuffGained?.Invoke(t, seconds); }
            catch (Exception e) { Plugin.mls.LogError("LocalDebuffGained listener: " + e); }
        }
    }
}
