/*
 * Hooks the game's network and environment objects. Each ZNet wake resets all state and registers
 * the RPC, and the server's ZNet update drives the time lock and then the state broadcast. Before
 * its update, EnvMan gets the 24-hour day length; its rescaled fraction is bypassed, and
 * afterwards its smoothed fraction is corrected. On the server, skipping to morning becomes a
 * timed sleep window that IsTimeSkipping reports. The morning message is hidden when waking at
 * night or in the afternoon.
 */
using HarmonyLib;
using UnityEngine;

namespace RealTimeSync
{
    /// <summary>
    /// Tous les points d'entrée Harmony, regroupés par méthode patchée.
    /// </summary>
    internal static class Patches
    {
        [HarmonyPatch(typeof(ZNet), "Awake")]
        internal static class ZNet_Awake
        {
            private static void Postfix()
            {
                // Clearing every module here means each new session, hosted or joined, starts
                // unlocked, with no sleep window and no remote state carried over.
                TimeLock.Reset();
                SleepState.Reset();
                NetSync.Reset();
                CycleState.Invalidate();
                NetSync.Register(); // chaque instance ZNet (hôte, dédié, client) enregistre le RPC
            }
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        internal static class ZNet_Update
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNet __instance)
            {
                // Only the server sets world time and broadcasts; clients just receive.
                if (!__instance.IsServer()) return;

                TimeLock.ServerTick(__instance);
                NetSync.ServerUpdate(__instance, Time.unscaledDeltaTime);
            }
        }

        [HarmonyPatch(typeof(EnvMan), "Awake")]
        internal static class EnvMan_Awake
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(EnvMan __instance)
            {
                DayLength.Apply(__instance);
            }
        }

        [HarmonyPatch(typeof(EnvMan), "Update")]
        internal static class EnvMan_Update
        {
            // Avant l'original : la durée du jour doit être en place.
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(EnvMan __instance)
            {
                DayLength.Apply(__instance);
            }

            // Après l'original : on remet la fraction du jour sur l'heure réelle.
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(EnvMan __instance)
            {
                VisualLock.Enforce(__instance);
            }
        }

        [HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
        internal static class EnvMan_RescaleDayFraction
        {
            // Synchro active : la fraction du jour est renvoyée sans ré-échelonnage.
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(float __0, ref float __result)
            {
                // Returning the input unchanged keeps the visible fraction equal to the raw world
                // fraction that VisualLock also computes, so the two agree.
                if (CycleState.IsActive)
                    __result = __0;
            }
        }

        [HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
        internal static class EnvMan_SkipToMorning
        {
            // Remplace le saut vers le matin : le serveur lance l'état de sommeil et,
            // si configuré, demande l'avance d'un jour entier.
            [HarmonyPriority(Priority.First)]
            private static bool Prefix()
            {
                // When the sync is inactive or suspended, the game's own skip runs.
                if (!CycleState.EnforceVisuals)
                    return true;

                if (ZNet.instance.IsServer())
                {
                    SleepState.Start();
                    if (Plugin.AllowSleepSkip.Value)
                        TimeLock.RequestDaySkip();
                }
                // False skips the game's method on every machine, but only the server starts the
                // sleep window and any day skip.
                return false;
            }
        }

        [HarmonyPatch(typeof(EnvMan), "IsTimeSkipping")]
        internal static class EnvMan_IsTimeSkipping
        {
            // Le saut de temps reste signalé pendant toute la durée du sommeil.
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ref bool __result)
            {
                // This only turns false into true, so a skip the game itself reports is never
                // hidden.
                if (!__result && SleepState.Active)
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), "SetSleeping")]
        internal static class Player_SetSleeping
        {
            // Au réveil, le "bonjour" vanilla est masqué s'il fait nuit ou après-midi.
            private static void Prefix(bool __0)
            {
                // __0 is the new sleeping flag: false means waking up, and the flag can only be
                // set then.
                SleepState.HideGoodMorning = !__0 && CycleState.IsActive &&
                    (EnvMan.IsNight() || EnvMan.IsAfternoon());
            }

            private static void Finalizer()
            {
                // A Harmony finalizer runs even when the method throws, so the flag never outlives
                // this call.
                SleepState.HideGoodMorning = false;
            }
        }

        [HarmonyPatch(typeof(Player), "Message")]
        internal static class Player_Message
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(string __1)
            {
                // __1 is the message text. Only the exact morning key is dropped, and only while
                // the flag is set.
                return !(SleepState.HideGoodMorning && __1 == "$msg_goodmorning");
            }
        }
    }
}
