/*
 * One test for each job of the plug-in, through the plug-in as the loader loads it and the game's
 * objects as the game runs them.
 */
using System;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace RealTimeSync.Tests
{
    public class JobTests : GameTest
    {
        [Fact]
        public void LoadAppliesEveryPatchAndUnloadRemovesThem()
        {
            Harmony patches = new Harmony(Plugin.PluginGuid);
            Invoke(Loaded, "OnDestroy");
            Assert.Empty(patches.GetPatchedMethods());

            // Loaded is replaced so that later tests still run against a loaded plug-in.
            string log = Capture(() => Loaded = Load());

            Assert.Equal(9, patches.GetPatchedMethods().Count());
            Assert.Contains("RealTimeSync 1.0.1 par ZenbeDor chargé.", log);
            Assert.DoesNotContain("non appliqué", log);
            // Loaded has a new ConfigFile. Binding again with the opposite default returns the
            // plug-in's own entry, so each value read here is the default the plug-in bound.
            Assert.True(Loaded.Config.Bind("General", "Enabled", false, "").Value);
            Assert.Equal("Europe/Paris", Loaded.Config.Bind("General", "TimeZoneId", "", "").Value);
            Assert.False(Loaded.Config.Bind("General", "AllowSleepSkip", true, "").Value);
            Assert.True(Loaded.Config.Bind("Compatibility", "RespectDebugTimeOfDay", false, "").Value);
        }

        [Fact]
        public void RealNowIsTheConfiguredZonesLocalTime()
        {
            // The one-second range covers the time that passes between the two clock reads.
            DateTime paris = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Paris");

            Assert.InRange((RealTimeSyncApi.GetRealNow() - paris).TotalSeconds, -1d, 1d);
        }

        [Fact]
        public void NewZoneRelocksForwardAndDisablingStopsAtOnce()
        {
            Frame(Server);
            double before = Server.GetTimeSeconds();

            // Europe/London is an hour behind: only a relock moves the world on to its hour.
            Plugin.TimeZoneId.Value = "Europe/London";
            Frame(Server);

            Assert.InRange(OffRealHour(Server.GetTimeSeconds()), -1d, 1d);
            Assert.True(Server.GetTimeSeconds() >= before);
            Assert.True(RealTimeSyncApi.IsSynchronizing);
            // Disabling is expected to clear IsSynchronizing at once, with no frame in between.
            Plugin.Enabled.Value = false;
            Assert.False(RealTimeSyncApi.IsSynchronizing);
        }

        [Fact]
        public void ServerLocksTheWorldOnTheRealHour()
        {
            Frame(Server);
            double locked = Server.GetTimeSeconds();
            // The game's clock runs 1000 s in one frame; the lock puts the world back on the real hour.
            Frame(Server, dt: 1000f);

            Assert.True(locked >= 200000d);
            Assert.InRange(OffRealHour(locked), -1d, 1d);
            Assert.InRange(Server.GetTimeSeconds() - locked, 0d, 1d);
        }

        [Fact]
        public void DayLastsTwentyFourHoursWhileActive()
        {
            Frame(Server, Env);
            // The stub's rescale turns 0.3 into 0.3*0.3*(3-0.6) = 0.216. Getting 0.3 back shows
            // the rescale is bypassed while the plug-in is active.
            float raw = (float)Env.GetType().GetMethod("RescaleDayFraction", AccessTools.all).Invoke(Env, new object[] { 0.3f });

            Assert.Equal(86400L, Env.m_dayLengthSec);
            Assert.Equal(0.3f, raw);
            Plugin.Enabled.Value = false;
            Frame(Server, Env);
            Assert.Equal(1200L, Env.m_dayLengthSec);
        }

        [Fact]
        public void ShownDayFractionFollowsTheWorldTime()
        {
            EnvMan clientEnv = new EnvMan();
            Connect();
            clientEnv.Awake();
            // 43200 s is noon. The client's Update never advances its own time.
            Client.SetNetTime(43200d);

            Frame(Client, clientEnv);

            // The stub moves the smoothed fraction by at most 0.01 per frame from 0, so 0.5 after
            // a single frame shows the fraction was set to the world time directly.
            Assert.Equal(0.5f, SmoothDayFraction(clientEnv), 4);
        }

        [Fact]
        public void SleepKeepsTheRealHourAndSkipsExactlyOneDay()
        {
            Plugin.AllowSleepSkip.Value = true;
            Frame(Server, Env);
            double before = Server.GetTimeSeconds();

            Env.SkipToMorning();
            // The stub's Update clears its own skipping flag each frame, so IsTimeSkipping still
            // being true after this frame comes from the plug-in. The world must be one day ahead,
            // plus at most the second of real time that passed.
            Frame(Server, Env, dt: 1f);

            Assert.True(Env.IsTimeSkipping());
            Assert.InRange(Server.GetTimeSeconds() - before - 86400d, 0d, 1d);
            // A further 12 s frame ends the reported skip.
            Frame(Server, Env, dt: 12f);
            Assert.False(Env.IsTimeSkipping());
        }

        [Fact]
        public void WakingAtNightDropsTheMorningMessage()
        {
            EnvMan clientEnv = new EnvMan();
            Player player = new Player();
            Connect();
            clientEnv.Awake();
            // 23:00 is 0.958 of the day, which is night for IsNight. 08:00 below is 0.333, which
            // is day.
            Client.SetNetTime(82800d); // 23:00
            Frame(Client, clientEnv);

            player.SetSleeping(true);
            string night = Capture(() => player.SetSleeping(false));
            Client.SetNetTime(28800d); // 08:00
            Frame(Client, clientEnv);
            player.SetSleeping(true);
            string morning = Capture(() => player.SetSleeping(false));

            Assert.DoesNotContain("$msg_goodmorning", night);
            Assert.Contains("$msg_goodmorning", morning);
        }

        [Fact]
        public void ClientFollowsTheServerUntilItFallsSilent()
        {
            Frame(Client);
            Assert.False(RealTimeSyncApi.IsSynchronizing);

            Connect();
            Assert.True(RealTimeSyncApi.IsSynchronizing);

            // This frame carries 15 s with no state from the server, and that is enough for the
            // client to stop following.
            Frame(Client, dt: 15f);
            Assert.False(RealTimeSyncApi.IsSynchronizing);
        }

        [Fact]
        public void SuspendStandsDownUntilResumed()
        {
            // The frame starts synchronizing first, so the next assert shows that suspending alone
            // stops it.
            Frame(Server);
            RealTimeSyncApi.Suspend("TimeControl");

            Assert.True(RealTimeSyncApi.IsSuspended);
            Assert.False(RealTimeSyncApi.IsSynchronizing);
            RealTimeSyncApi.Resume("TimeControl");
            Assert.True(RealTimeSyncApi.IsSynchronizing);
        }
    }
}
