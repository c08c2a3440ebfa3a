/*
 * After each EnvMan update, compares the private smoothed day fraction with the world time's
 * position within an 86400 s day, and overwrites it when they differ by more than the tolerance.
 * The field is bound once by reflection. If binding throws, the check is skipped from then on and
 * Plugin logs a warning.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RealTimeSync
{
    /// <summary>
    /// Garde-fou visuel : si m_smoothDayFraction s'écarte de la fraction du jour
    /// attendue, on la corrige après Update.
    /// </summary>
    internal static class VisualLock
    {
        private const float Tolerance = 0.0001f;

        private static readonly AccessTools.FieldRef<EnvMan, float> SmoothDayFraction = TryFieldRef();

        public static bool IsAvailable => SmoothDayFraction != null;

        public static void Enforce(EnvMan env)
        {
            if (SmoothDayFraction == null || !CycleState.EnforceVisuals)
                return;
            if (env.m_debugTimeOfDay && Plugin.RespectDebugTimeOfDay.Value)
                return;

            // Fraction brute du temps de monde sur un jour de 24 h.
            double netTime = ZNet.instance.GetTimeSeconds();
            float expected = (float)(netTime / TimeLock.DaySeconds
                                     - Math.Floor(netTime / TimeLock.DaySeconds));

            ref float current = ref SmoothDayFraction(env);
            // The difference is wrapped into -0.5..0.5 so values on either side of midnight count
            // as close: expected 0.99995 and current 0.00001 give Repeat(1.49994, 1) - 0.5 =
            // -0.00006. That is within tolerance, so nothing is overwritten.
            if (Math.Abs(Mathf.Repeat(expected - current + 0.5f, 1f) - 0.5f) > Tolerance)
                current = expected;
        }

        private static AccessTools.FieldRef<EnvMan, float> TryFieldRef()
        {
            try
            {
                // m_smoothDayFraction est privé : accès par FieldRefAccess.
                return AccessTools.FieldRefAccess<EnvMan, float>("m_smoothDayFraction");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
