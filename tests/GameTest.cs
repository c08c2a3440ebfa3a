/*
 * Loads the plug-in once for the whole run, as the loader does, and starts each test from a fresh
 * ZNet.Awake with default settings. A server (uid 1) and a client of it (uid 2) run side by side;
 * Frame plays one machine's turn as the host's part does.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RealTimeSync.Tests
{
    public abstract class GameTest
    {
        internal static Plugin Loaded;

        protected readonly ZNet Server = new ZNet { m_uid = 1L, m_isServer = true };
        protected readonly ZNet Client = new ZNet { m_uid = 2L, m_serverPeer = new ZNetPeer { m_uid = 1L } };
        protected readonly EnvMan Env = new EnvMan();

        static GameTest()
        {
            Loaded = Load();
        }

        protected GameTest()
        {
            Plugin.Enabled.Value = true;
            Plugin.TimeZoneId.Value = "Europe/Paris";
            Plugin.AllowSleepSkip.Value = false;
            Plugin.RespectDebugTimeOfDay.Value = true;
            Client.Awake();
            Server.Awake();
            Server.SetNetTime(200000d);
            Env.Awake();
        }

        internal static Plugin Load()
        {
            Plugin plugin = new Plugin();
            Invoke(plugin, "Awake");
            return plugin;
        }

        internal static void Invoke(Plugin plugin, string method)
        {
            typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        /// <summary>Un tour de la machine : une image, le temps avance de dt.</summary>
        protected static void Frame(ZNet machine, EnvMan env = null, float dt = 0.1f)
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += dt;
            Time.unscaledDeltaTime = dt;
            ZNet.instance = machine;
            machine.Update();
            env?.Update();
        }

        /// <summary>Le client rejoint le serveur et reçoit son état.</summary>
        protected void Connect()
        {
            Server.m_peerCount = 1;
            Frame(Server);
            Frame(Client);
        }

        protected static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>Écart signé, en secondes, entre la place du temps de monde dans la journée et l'heure réelle.</summary>
        protected static double OffRealHour(double worldTime)
        {
            return Mathf.Repeat((float)(worldTime % 86400d - Plugin.Clock.SecondsOfDay) + 43200f, 86400f) - 43200d;
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, float> SmoothDayFractionField =
            HarmonyLib.AccessTools.FieldRefAccess<EnvMan, float>("m_smoothDayFraction");

        protected static ref float SmoothDayFraction(EnvMan env)
        {
            return ref SmoothDayFractionField(env);
        }
    }
}
