/*
 * The host's part: loads the plug-in as the mod loader does, then runs the game's objects frame by
 * frame. A host machine (a server with an EnvMan and a Player) runs beside a client machine whose
 * server peer is the host; the client joins a few seconds in, and for the last 22 s the host's
 * updates stop, as when the link drops. Optional Key=Value arguments set the plug-in's settings as
 * its config file would.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RealTimeSync.Example
{
    internal static class Program
    {
        private const float FrameTime = 0.1f;
        private const int JoinFrame = 30;       // 3 s
        private const int SleepFrame = 100;     // 10 s
        private const int WakeFrame = 230;      // 23 s, after the 12 s sleep window
        private const int LinkDropFrame = 380;  // 38 s
        private const int LastFrame = 600;      // 60 s

        private static void Main(string[] args)
        {
            // Le chargeur crée le plug-in ; son fichier de configuration est lu avant Awake.
            Plugin plugin = new Plugin();
            foreach (string arg in args)
            {
                string[] pair = arg.Split('=', 2);
                if (pair[0] == "TimeZoneId")
                    plugin.Config.Bind("General", pair[0], "", "").Value = pair[1];
                else
                    plugin.Config.Bind(pair[0] == "RespectDebugTimeOfDay" ? "Compatibility" : "General",
                        pair[0], false, "").Value = bool.Parse(pair[1]);
            }
            Invoke(plugin, "Awake");

            // Both machines wake at the start; the host's world has been running for a while.
            ZNet client = new ZNet { m_uid = 2L, m_serverPeer = new ZNetPeer { m_uid = 1L } };
            client.Awake();
            ZNet host = new ZNet { m_uid = 1L, m_isServer = true };
            host.Awake();
            host.SetNetTime(200000d);
            EnvMan env = new EnvMan();
            env.Awake();
            Player player = new Player();
            AccessTools.FieldRef<EnvMan, float> smoothDayFraction = AccessTools.FieldRefAccess<EnvMan, float>("m_smoothDayFraction");

            bool synchronizing = false;
            for (int frame = 1; frame <= LastFrame; frame++)
            {
                Time.realtimeSinceStartup = frame * FrameTime;
                Time.unscaledDeltaTime = FrameTime;
                string at = "t=" + Time.realtimeSinceStartup.ToString("F1") + "s ";

                if (frame < LinkDropFrame)
                {
                    Turn(host);
                    if (frame == JoinFrame)
                    {
                        host.m_peerCount = 1;
                        Console.WriteLine(at + "le client rejoint l'hôte");
                    }
                    double before = host.GetTimeSeconds();
                    host.Update();
                    env.Update();
                    if (frame == 1)
                    {
                        Console.WriteLine(at + "temps du monde : " + WorldClock(before) + " -> " + WorldClock(host.GetTimeSeconds()) +
                            " ; heure réelle : " + RealTimeSyncApi.GetRealNow().ToString("yyyy-MM-dd HH:mm:ss"));
                        Console.WriteLine(at + "m_dayLengthSec = " + env.m_dayLengthSec + " ; fraction lissée = " +
                            smoothDayFraction(env).ToString("F5") + " ; fraction du temps de monde sur 86400 s = " +
                            (host.GetTimeSeconds() % 86400d / 86400d).ToString("F5"));
                    }
                    if (frame == SleepFrame)
                    {
                        Console.WriteLine(at + "tout le monde dort : SkipToMorning, temps du monde " + WorldClock(host.GetTimeSeconds()));
                        env.SkipToMorning();
                        player.SetSleeping(true);
                    }
                    if (frame == SleepFrame + 10 || frame == WakeFrame)
                        Console.WriteLine(at + (frame == WakeFrame ? "après" : "pendant") + " le sommeil : IsTimeSkipping = " +
                            env.IsTimeSkipping() + ", temps du monde " + WorldClock(host.GetTimeSeconds()));
                    if (frame == WakeFrame)
                        Console.WriteLine(at + "réveil à " + RealTimeSyncApi.GetRealNow().ToString("HH:mm") +
                            " : \"$msg_goodmorning\" affiché = " + Wake(player));
                    if (frame == LinkDropFrame - 1)
                        Console.WriteLine(at + "le lien tombe : l'hôte ne tourne plus");
                }

                // Le client ne fait que recevoir ; on rapporte son état quand il change.
                Turn(client);
                if (RealTimeSyncApi.IsSynchronizing != synchronizing)
                {
                    synchronizing = !synchronizing;
                    Console.WriteLine(at + "client : IsSynchronizing = " + synchronizing);
                }
            }

            Harmony patches = new Harmony(Plugin.PluginGuid);
            Console.WriteLine("méthodes patchées : " + patches.GetPatchedMethods().Count());
            Invoke(plugin, "OnDestroy");
            Console.WriteLine("après OnDestroy, méthodes patchées : " + patches.GetPatchedMethods().Count());
        }

        /// <summary>Le tour d'une machine compte pour une image à part entière.</summary>
        private static void Turn(ZNet machine)
        {
            Time.frameCount++;
            ZNet.instance = machine;
        }

        /// <summary>Réveille le joueur et dit si le message "bonjour" s'est affiché.</summary>
        private static bool Wake(Player player)
        {
            TextWriter console = Console.Out;
            StringWriter shown = new StringWriter();
            Console.SetOut(shown);
            player.SetSleeping(false);
            Console.SetOut(console);
            Console.Write(shown);
            return shown.ToString().Contains("$msg_goodmorning");
        }

        private static string WorldClock(double seconds)
        {
            return "jour " + (long)(seconds / 86400d) + ", " + TimeSpan.FromSeconds(Math.Floor(seconds % 86400d)).ToString(@"hh\:mm\:ss");
        }

        private static void Invoke(Plugin plugin, string method)
        {
            typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }
    }
}
