/*
 * Lets other add-ons pause the sync by name and read the real local time. Suspensions are kept as
 * a set of owner names compared case-sensitively. While the set is not empty, TimeLock stops
 * setting the world clock, and the visual fix and the sleep override stand down. IsSynchronizing
 * also reads false during that time. Suspend and Resume count once per name, so an owner that
 * calls Suspend twice needs only one Resume.
 */
using System;
using System.Collections.Generic;

namespace RealTimeSync
{
    /// <summary>
    /// API publique de RealTimeSync, destinée aux outils tiers qui veulent prendre
    /// la main sur le cycle jour/nuit.
    ///
    /// Tant qu'au moins un propriétaire demande une suspension, RealTimeSync :
    /// <list type="bullet">
    /// <item>ne recale plus l'heure sur l'heure réelle (ZNet.Update),</item>
    /// <item>ne répare plus m_smoothDayFraction,</item>
    /// <item>ne bloque plus les sommeils demandés.</item>
    /// </list>
    ///
    /// En pratique :
    /// <code>
    /// RealTimeSyncApi.Suspend("TimeControl"); // prise de contrôle de l'heure
    /// RealTimeSyncApi.Resume("TimeControl");  // rendu du contrôle
    /// </code>
    /// </summary>
    public static class RealTimeSyncApi
    {
        /// <summary>
        /// Heure réelle du fuseau configuré. Tant que l'horloge n'est pas créée,
        /// c'est l'heure UTC.
        /// </summary>
        public static DateTime GetRealNow()
        {
            // Falls back to UtcNow only before Plugin.Awake has built the clock.
            return Plugin.Clock != null ? Plugin.Clock.Now : DateTime.UtcNow;
        }

        /// <summary>Vrai si un outil tiers a demandé la main sur le cycle.</summary>
        public static bool IsSuspended => Owners.Count > 0;

        /// <summary>
        /// Vrai si RealTimeSync contrôle actuellement le jour/nuit (synchro active,
        /// pas de suspension, serveur joignable en multijoueur).
        /// </summary>
        public static bool IsSynchronizing => CycleState.EnforceVisuals;

        /// <summary>
        /// Suspend la synchro sous le nom du propriétaire indiqué. Plusieurs
        /// propriétaires peuvent coexister ; la synchro ne reprend qu'après le
        /// dernier <see cref="Resume"/>.
        /// </summary>
        public static void Suspend(string owner)
        {
            // Null and empty owners share the name "unknown", so they suspend and resume as one
            // owner.
            if (string.IsNullOrEmpty(owner))
                owner = "unknown";
            // Add returns false for a name already present, so repeat calls neither log nor stack.
            if (Owners.Add(owner))
                Plugin.Log.LogInfo("Synchro suspendue par " + owner + ".");
        }

        /// <summary>Lève la suspension demandée sous ce nom.</summary>
        public static void Resume(string owner)
        {
            if (string.IsNullOrEmpty(owner))
                owner = "unknown";
            if (Owners.Remove(owner))
                Plugin.Log.LogInfo("Synchro reprise par " + owner + ".");
        }

        private static readonly HashSet<string> Owners = new HashSet<string>(StringComparer.Ordinal);
    }
}
