/*
 * Loads the add-on's settings, builds the real-time clock and applies the game patches one class
 * at a time. RealClock first looks up the configured zone ID in the system zone database, also
 * trying its IANA or Windows alias from a small built-in table. If that fails, it falls back to
 * built-in Central European rules for known European IDs, and to UTC for anything else. Now caches
 * the UTC offset until the next whole minute, so it can be read every frame without recomputing
 * zone rules. Changing the zone or the Enabled setting drops the current time lock, so the server
 * locks again on its next tick.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RealTimeSync
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "fr.valheim.realtimesync";
        public const string PluginName = "RealTimeSync";
        public const string PluginVersion = "1.0.1";
        public const string PluginAuthor = "ZenbeDor";

        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// The clock is replaced, never mutated, when the zone setting changes; TimeLock and
        /// RealTimeSyncApi pick up the new instance on their next access.
        /// </summary>
        internal static RealClock Clock;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> TimeZoneId;
        internal static ConfigEntry<bool> AllowSleepSkip;
        internal static ConfigEntry<bool> RespectDebugTimeOfDay;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Active la synchronisation du cycle jour/nuit avec l'heure réelle. " +
                "En multijoueur, seule la valeur du serveur compte.");
            TimeZoneId = Config.Bind("General", "TimeZoneId", "Europe/Paris",
                "Fuseau horaire de référence. Identifiant IANA (Europe/Paris) ou Windows " +
                "(Romance Standard Time) : l'équivalent est essayé automatiquement.");
            AllowSleepSkip = Config.Bind("General", "AllowSleepSkip", false,
                "false : dormir ne change pas l'heure (environ 12 s d'écran noir, puis réveil " +
                "à la même heure). true : dormir fait avancer le monde d'exactement 24 h " +
                "(cultures, fours...) et l'horloge reste sur l'heure réelle. Lu sur le serveur.");
            RespectDebugTimeOfDay = Config.Bind("Compatibility", "RespectDebugTimeOfDay", true,
                "Laisse la main quand une heure de debug est forcée (commande 'tod', CreativeMenu...).");

            // Built before any patch is applied, so the patched server tick has a clock to read.
            Clock = RealClock.Create(TimeZoneId.Value, Log.LogInfo, Log.LogWarning);
            TimeZoneId.SettingChanged += delegate
            {
                Clock = RealClock.Create(TimeZoneId.Value, Log.LogInfo, Log.LogWarning);
                // Resetting the lock makes the next ServerTick relock from the current world time.
                // A zone change therefore moves the world forward to the next occurrence of the
                // new local hour.
                TimeLock.Reset();
            };
            Enabled.SettingChanged += delegate
            {
                TimeLock.Reset();
                // The cached CycleState value is dropped too, so the new setting takes effect
                // within the current frame.
                CycleState.Invalidate();
            };

            _harmony = new Harmony(PluginGuid);
            ApplyPatches();
            ReportMissingFields();
            Log.LogInfo(PluginName + " " + PluginVersion + " par " + PluginAuthor + " chargé.");
        }

        private void OnDestroy()
        {
            if (_harmony != null)
                _harmony.UnpatchSelf();
        }

        private void ApplyPatches()
        {
            Type[] targets =
            {
                typeof(Patches.ZNet_Awake),
                typeof(Patches.ZNet_Update),
                typeof(Patches.EnvMan_Awake),
                typeof(Patches.EnvMan_Update),
                typeof(Patches.EnvMan_RescaleDayFraction),
                typeof(Patches.EnvMan_SkipToMorning),
                typeof(Patches.EnvMan_IsTimeSkipping),
                typeof(Patches.Player_SetSleeping),
                typeof(Patches.Player_Message)
            };

            // Each class is patched on its own, so a method missing from the game build costs only
            // its own patch. The others still load, and the failure is logged with its root
            // exception message.
            foreach (Type patchClass in targets)
            {
                try
                {
                    _harmony.CreateClassProcessor(patchClass).Patch();
                }
                catch (Exception e)
                {
                    Log.LogWarning("Patch " + patchClass.Name +
                        " non appliqué (version de Valheim différente ?) : " +
                        e.GetBaseException().Message);
                }
            }
        }

        private static void ReportMissingFields()
        {
            if (!VisualLock.IsAvailable)
                Log.LogWarning("Champ EnvMan.m_smoothDayFraction introuvable : le garde-fou visuel est désactivé.");
        }
    }

    /// <summary>
    /// Source de l'heure réelle.
    /// </summary>
    internal sealed class RealClock
    {
        /// <summary>
        /// Selects how Now gets its offset: from the system zone, from the built-in CET/CEST rules,
        /// or as a zero offset for UTC.
        /// </summary>
        private enum Source { System, EuCentralFallback, Utc }

        private readonly Source _source;
        private readonly TimeZoneInfo _tz;
        private TimeSpan _offset;

        public string Description { get; private set; }

        private RealClock(Source source, TimeZoneInfo tz, string description)
        {
            _source = source;
            _tz = tz;
            Description = description;
        }

        // Le décalage est recalculé au plus une fois par minute.
        private long _offsetValidUntilTicks = long.MinValue;

        public DateTime Now
        {
            get
            {
                // The expiry is rounded up to the next whole minute: a read at 12:34:56 UTC
                // computes the offset and keeps it until 12:35:00. An offset change at 01:00 UTC
                // is therefore seen on the first read at or after 01:00.
                DateTime utc = DateTime.UtcNow;
                if (utc.Ticks >= _offsetValidUntilTicks)
                {
                    _offset = ComputeOffset(utc);
                    _offsetValidUntilTicks = (utc.Ticks / TimeSpan.TicksPerMinute + 1) * TimeSpan.TicksPerMinute;
                }
                // Unspecified kind marks the result as wall-clock time in the configured zone, not
                // as UTC or as the machine's local time.
                return DateTime.SpecifyKind(utc + _offset, DateTimeKind.Unspecified);
            }
        }

        /// <summary>Secondes écoulées depuis minuit, à l'heure locale du fuseau configuré.</summary>
        public double SecondsOfDay => Now.TimeOfDay.TotalSeconds;

        private TimeSpan ComputeOffset(DateTime utc)
        {
            switch (_source)
            {
                case Source.System:
                    return _tz.GetUtcOffset(utc);
                case Source.EuCentralFallback:
                    return EuCentralOffset(utc);
                default:
                    return TimeSpan.Zero;
            }
        }

        public static RealClock Create(string configuredId, Action<string> logInfo, Action<string> logWarning)
        {
            // A null or empty setting means Europe/Paris; any other value has its surrounding
            // spaces trimmed before lookup.
            string id = string.IsNullOrEmpty(configuredId) ? "Europe/Paris" : configuredId.Trim();

            // Candidates yields the ID itself, then its alias if the ID is a key in either table.
            // Europe/Paris tries Europe/Paris, then Romance Standard Time; an ID absent from both
            // tables is tried alone.
            foreach (string candidate in Candidates(id))
            {
                TimeZoneInfo tz = TryFind(candidate);
                if (tz != null)
                {
                    RealClock clock = new RealClock(Source.System, tz, "système '" + candidate + "'");
                    logInfo("Fuseau horaire résolu : " + clock.Description +
                            " (heure locale actuelle : " + clock.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")");
                    return clock;
                }
            }

            // Fuseaux d'Europe centrale absents de la base du système : repli intégré CET/CEST.
            if (EuCentralIds.Contains(id))
            {
                // Reached only when no candidate resolved and the ID is in EuCentralIds, matched
                // without regard to case.
                RealClock clock = new RealClock(Source.EuCentralFallback, null, "repli intégré CET/CEST (règles UE)");
                logWarning("Fuseau '" + id + "' introuvable dans la base du système (tzdata absent ?). Utilisation du " +
                           clock.Description + ". Heure locale actuelle : " +
                           clock.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                return clock;
            }

            logWarning("Fuseau '" + id + "' introuvable et sans repli intégré. Utilisation d'UTC.");
            // Any other unresolved ID runs on a zero offset, and the clock reports UTC.
            return new RealClock(Source.Utc, null, "UTC (repli)");
        }

        private static IEnumerable<string> Candidates(string id)
        {
            yield return id;
            string alias;
            if (IanaToWindows.TryGetValue(id, out alias)) yield return alias;
            if (WindowsToIana.TryGetValue(id, out alias)) yield return alias;
        }

        private static TimeZoneInfo TryFind(string id)
        {
            try
            {
                // Any lookup failure, such as an unknown ID, becomes null so the next candidate is
                // tried.
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Dictionary<string, string> BuildReverse()
        {
            // Several IANA IDs share one Windows ID. The first pair enumerated keeps it, so each
            // Windows ID maps back to exactly one IANA ID.
            Dictionary<string, string> reverse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in IanaToWindows)
            {
                if (!reverse.ContainsKey(pair.Value))
                    reverse[pair.Value] = pair.Key;
            }
            return reverse;
        }

        private static readonly Dictionary<string, string> IanaToWindows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Europe/Paris", "Romance Standard Time" },
            { "Europe/Brussels", "Romance Standard Time" },
            { "Europe/Madrid", "Romance Standard Time" },
            { "Europe/Copenhagen", "Romance Standard Time" },
            { "Europe/Berlin", "W. Europe Standard Time" },
            { "Europe/Amsterdam", "W. Europe Standard Time" },
            { "Europe/Rome", "W. Europe Standard Time" },
            { "Europe/Zurich", "W. Europe Standard Time" },
            { "Europe/Vienna", "W. Europe Standard Time" },
            { "Europe/Luxembourg", "W. Europe Standard Time" },
            { "Europe/London", "GMT Standard Time" },
            { "America/New_York", "Eastern Standard Time" },
            { "America/Toronto", "Eastern Standard Time" },
            { "America/Chicago", "Central Standard Time" },
            { "America/Denver", "Mountain Standard Time" },
            { "America/Los_Angeles", "Pacific Standard Time" },
            { "Etc/UTC", "UTC" }
        };

        /// <summary>
        /// Must stay below IanaToWindows: static fields initialize in text order, and BuildReverse
        /// reads that table.
        /// </summary>
        private static readonly Dictionary<string, string> WindowsToIana = BuildReverse();

        /// <summary>
        /// Holds both the IANA and the Windows names of zones that follow the CET/CEST rules, so
        /// either spelling reaches the built-in fallback.
        /// </summary>
        private static readonly HashSet<string> EuCentralIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Europe/Paris", "Europe/Brussels", "Europe/Madrid", "Europe/Berlin", "Europe/Amsterdam",
            "Europe/Rome", "Europe/Zurich", "Europe/Vienna", "Europe/Luxembourg", "Europe/Copenhagen",
            "CET", "Romance Standard Time", "W. Europe Standard Time",
            "Central Europe Standard Time", "Central European Standard Time"
        };

        // Décalage CET/CEST selon les règles UE.
        // Passages à 1 h UTC au dernier dimanche de mars (CET -> CEST) et d'octobre (retour).
        private static TimeSpan EuCentralOffset(DateTime utc)
        {
            // The switches are compared as UTC instants. In a year whose last March Sunday is the
            // 30th, CEST starts on 30 March at 01:00 UTC. Times from then until the last October
            // Sunday at 01:00 UTC get +2 h, and all other times get +1 h.
            DateTime spring = LastSunday(utc.Year, 3).AddHours(1);
            DateTime autumn = LastSunday(utc.Year, 10).AddHours(1);
            return TimeSpan.FromHours(utc >= spring && utc < autumn ? 2 : 1);
        }

        private static DateTime LastSunday(int year, int month)
        {
            // Starts on the last day of the month at midnight UTC and steps back one day at a
            // time, at most six steps, until it reaches a Sunday.
            DateTime d = new DateTime(year, month, DateTime.DaysInMonth(year, month), 0, 0, 0, DateTimeKind.Utc);
            while (d.DayOfWeek != DayOfWeek.Sunday)
                d = d.AddDays(-1);
            return d;
        }
    }
}
