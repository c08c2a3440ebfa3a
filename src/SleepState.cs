/*
 * Tracks a twelve-second sleep window by its end time on the realtime clock. It also holds a flag
 * that the sleep patches set around a wake-up call to hide the vanilla morning message. Reset
 * clears both when a new ZNet starts.
 */
using UnityEngine;

namespace RealTimeSync
{
    /// <summary>
    /// Où en est l'animation de sommeil, côté serveur et côté clients.
    /// </summary>
    internal static class SleepState
    {
        // Durée pendant laquelle le sommeil est considéré en cours.
        private const float Duration = 12f;

        private static float _endTime = -1f;

        /// <summary>
        /// Posé pour le temps d'un Player.SetSleeping(false) afin de masquer le
        /// message "bonjour" vanilla.
        /// </summary>
        public static bool HideGoodMorning;

        /// <summary>
        /// The -1 sentinel fails the first test, so nothing is active until Start has run.
        /// </summary>
        public static bool Active => _endTime > 0f && Time.realtimeSinceStartup < _endTime;

        /// <summary>Appelé côté serveur à la demande de sommeil.</summary>
        public static void Start()
        {
            _endTime = Time.realtimeSinceStartup + Duration;
        }

        public static void Reset()
        {
            _endTime = -1f;
            HideGoodMorning = false;
        }
    }
}
