/*
 * Runs on the server each ZNet update and sets the network world time so that its position in the
 * day matches the configured zone's local time. The first tick after a reset relocks from the
 * current world time and only ever moves forward. Later ticks build on the last value applied, and
 * a day skip requested by sleep is added to that value. Disabling or suspending drops both the
 * lock and any pending skip.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RealTimeSync
{
    /// <summary>
    /// Verrouillage de l'heure de jeu sur l'heure réelle, côté serveur.
    ///
    /// À chaque image du serveur :
    ///  1. on prend l'heure de monde actuelle ;
    ///  2. on lit l'heure réelle ;
    ///  3. on cale le monde sur le prochain passage de cette heure, dans le sens du temps.
    ///
    /// Une fois verrouillé, un léger retard (jusqu'à 2 h) ne fait pas reculer le monde ;
    /// au-delà, le monde passe au jour suivant.
    /// </summary>
    internal static class TimeLock
    {
        public const double DaySeconds = 86400d;

        // Au-delà, on considère que l'heure réelle est passée au jour suivant.
        private const double MaxHoldSeconds = 7200d;

        private static bool _locked;
        private static double _lastApplied;
        private static bool _pendingDaySkip;

        public static void Reset()
        {
            _locked = false;
            _lastApplied = 0d;
            _pendingDaySkip = false;
        }

        /// <summary>Demande le saut d'un jour entier à la prochaine image serveur (AllowSleepSkip).</summary>
        public static void RequestDaySkip()
        {
            _pendingDaySkip = true;
        }

        public static void ServerTick(ZNet znet)
        {
            if (!Plugin.Enabled.Value || RealTimeSyncApi.IsSuspended)
            {
                _locked = false;
                _pendingDaySkip = false;
                return;
            }

            double currentWorldTime = znet.GetTimeSeconds();
            double realSecondsOfDay = Plugin.Clock.SecondsOfDay;

            bool relock = !_locked;
            // Once locked, the base is the last value applied, not the world time just read, so
            // any time the game added in between is replaced by the real clock's value.
            double baseTime = relock ? currentWorldTime : _lastApplied;

            if (_pendingDaySkip)
            {
                baseTime += DaySeconds;
                _pendingDaySkip = false;
                Plugin.Log.LogInfo("Sommeil : le monde avance de 24 h (l'heure reste calée sur l'heure réelle).");
            }

            double target = ComputeTarget(baseTime, realSecondsOfDay, relock);

            if (relock)
            {
                Plugin.Log.LogInfo(string.Format("Verrouillage sur l'heure réelle : temps du monde {0:F0}s -> {1:F0}s (jour {2}, {3}).",
                    currentWorldTime, target, (long)(target / DaySeconds), Plugin.Clock.Now.ToString("HH:mm:ss")));
            }

            // The world time is set only when it differs from the target.
            if (target != currentWorldTime)
                znet.SetNetTime(target);

            _lastApplied = target;
            _locked = true;
        }

        internal static double ComputeTarget(double baseTime, double secondsOfDay, bool relock)
        {
            // With a locked base of 100000 s (day 1 at 13600 s): real time 14000 s gives 100400,
            // moving forward. Real time 13000 s gives 99400, which is 600 s behind and within the
            // two-hour hold, so the target stays at 100000. Real time 3600 s gives 90000, which is
            // 10000 s behind, so it becomes 176400 on the next day. On relock, any shortfall
            // always adds a day.
            double target = System.Math.Floor(baseTime / DaySeconds) * DaySeconds + secondsOfDay;
            if (target < baseTime)
            {
                double behind = baseTime - target;
                if (relock || behind > MaxHoldSeconds)
                    target += DaySeconds;
                else
                    target = baseTime; // léger retard : on ne bouge pas
            }
            return target;
        }
    }
}
