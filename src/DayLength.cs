/*
 * While the cycle is active, sets EnvMan's day length to 86400 s. When the cycle stops, it puts
 * back the value it read from that same EnvMan instance.
 */
using HarmonyLib;

namespace RealTimeSync
{
    /// <summary>
    /// Un jour de jeu dure 24 h quand la synchro est active. La valeur d'origine de
    /// l'instance EnvMan courante est restaurée quand la synchro s'arrête.
    /// </summary>
    internal static class DayLength
    {
        private const long TargetSeconds = 86400L; // 24 h

        private static EnvMan _owner;
        private static long _original;
        private static bool _overridden;

        public static void Apply(EnvMan env)
        {
            // A new EnvMan instance replaces the saved original, read before this class changes
            // it, so the value restored always belongs to the instance being changed.
            if (_owner != env)
            {
                _owner = env;
                _original = env.m_dayLengthSec;
                _overridden = false;
            }

            if (CycleState.IsActive)
            {
                env.m_dayLengthSec = TargetSeconds;
                _overridden = true;
            }
            else if (_overridden)
            {
                env.m_dayLengthSec = _original;
                _overridden = false;
            }
        }
    }
}
