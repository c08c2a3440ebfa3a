/*
 * The rules, branches and error paths that the jobs rest on, related cases grouped.
 */
using System;
using Xunit;

namespace RealTimeSync.Tests
{
    public class RuleTests : GameTest
    {
        [Fact]
        public void TimeLockMovesForwardHoldsWithinTwoHoursAndRelocksForward()
        {
            // 100000 % 86400 = 13600. A real hour of 14000 moves the world forward 400 s to
            // 100400.
            Assert.Equal(100400d, TimeLock.ComputeTarget(100000d, 14000d, false));
            // The world is 600 s ahead of a real 13000, so it is held where it is.
            Assert.Equal(100000d, TimeLock.ComputeTarget(100000d, 13000d, false));
            // The world is 10000 s ahead of a real 3600, so it moves on to the next day's 3600:
            // 2*86400 + 3600 = 176400.
            Assert.Equal(176400d, TimeLock.ComputeTarget(100000d, 3600d, false));
            // A relock always goes forward to the next occurrence of the real hour: 2*86400 +
            // 13000 = 185800.
            Assert.Equal(185800d, TimeLock.ComputeTarget(100000d, 13000d, true));
        }

        [Fact]
        public void ZonesResolveByIanaOrWindowsIdAndUnknownRunsOnUtc()
        {
            TimeSpan newYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York").GetUtcOffset(DateTime.UtcNow);
            TimeSpan paris = TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris").GetUtcOffset(DateTime.UtcNow);

            // The IANA name and the Windows name for New York must resolve to the same offset.
            Assert.Equal(newYork, Offset(RealClock.Create("America/New_York", _ => { }, _ => { })));
            Assert.Equal(newYork, Offset(RealClock.Create("Eastern Standard Time", _ => { }, _ => { })));
            Assert.Equal(paris, Offset(RealClock.Create("", _ => { }, _ => { })));
            string warning = null;
            // An unknown ID is expected to run on UTC and to pass a warning that mentions UTC to
            // the warning callback.
            RealClock utc = RealClock.Create("Nowhere/Else", _ => { }, w => warning = w);
            Assert.Equal(TimeSpan.Zero, Offset(utc));
            Assert.Contains("UTC", warning);
        }

        [Fact]
        public void EuropeanZonesFallBackToTheBuiltInRulesWithoutZoneData()
        {
            // The Paris offset is read before the zone data is hidden.
            TimeSpan paris = TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris").GetUtcOffset(DateTime.UtcNow);
            // On Linux, .NET reads zone data from the directory named by TZDIR. Pointing it
            // nowhere and clearing the cache makes system lookups fail, so the built-in rules must
            // be used.
            Environment.SetEnvironmentVariable("TZDIR", "/nonexistent");
            TimeZoneInfo.ClearCachedData();
            try
            {
                RealClock clock = RealClock.Create("Romance Standard Time", _ => { }, _ => { });

                Assert.Equal("repli intégré CET/CEST (règles UE)", clock.Description);
                Assert.Equal(paris, Offset(clock));
            }
            finally
            {
                // The zone data is restored even if an assert fails, so that later tests can still
                // find their zones.
                Environment.SetEnvironmentVariable("TZDIR", null);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ClientIgnoresOtherSendersAndWarnsOnceOnAnotherVersion()
        {
            // The stranger's server peer is uid 1, but it sends under its own uid 3. The client
            // must therefore ignore it because of the sender.
            ZNet stranger = new ZNet { m_uid = 3L, m_serverPeer = new ZNetPeer { m_uid = 1L } };
            stranger.Awake();
            Send(stranger, 1, true);
            Frame(Client);
            Assert.False(RealTimeSyncApi.IsSynchronizing);

            // The first state from the server has the right version. The two that follow carry
            // version 2, which must log exactly one warning between them.
            Send(Server, 1, true);
            string log = Capture(() =>
            {
                Send(Server, 2, true);
                Send(Server, 2, true);
            });
            Frame(Client);

            // The last state received has another version, so the client does not follow it.
            Assert.False(RealTimeSyncApi.IsSynchronizing);
            Assert.Single(log.Split('\n'), line => line.Contains("Version de RealTimeSync différente"));
        }

        [Fact]
        public void ServerSendsEveryFiveSecondsAndAtOnceOnANewPeer()
        {
            int received = 0;
            // Register replaces any handler under the same name, so this counter takes the place
            // of the plug-in's own handler on the client.
            ZNet.instance = Client;
            ZRoutedRpc.instance.Register<ZPackage>("RealTimeSync_State", (sender, pkg) => received++);

            Server.m_peerCount = 1;
            // The first frame with a new peer sends at once. The next 4.5 s stays under the
            // five-second period, so no second send happens yet.
            Frame(Server);
            Frame(Server, dt: 4.5f);
            Assert.Equal(1, received);
            // 5.5 s after the first send, the second one goes out.
            Frame(Server, dt: 1f);
            Assert.Equal(2, received);
            // A second peer triggers an immediate send, ahead of the period.
            Server.m_peerCount = 2;
            Frame(Server);
            Assert.Equal(3, received);
        }

        [Fact]
        public void SuspensionsCountOncePerCaseSensitiveOwner()
        {
            RealTimeSyncApi.Suspend("Owner");
            // Suspending twice under the same owner counts once. Resuming under "owner" does not
            // match "Owner", because owners are case-sensitive.
            RealTimeSyncApi.Suspend("Owner");
            RealTimeSyncApi.Resume("owner");
            Assert.True(RealTimeSyncApi.IsSuspended);
            RealTimeSyncApi.Resume("Owner");
            Assert.False(RealTimeSyncApi.IsSuspended);

            // The test expects no suspension to remain after a null-owner suspend followed by an
            // empty-owner resume.
            RealTimeSyncApi.Suspend(null);
            RealTimeSyncApi.Resume("");
            Assert.False(RealTimeSyncApi.IsSuspended);
        }

        [Fact]
        public void WhileSuspendedNothingIsLockedOrFixedAndTheGamesSkipRuns()
        {
            RealTimeSyncApi.Suspend("TimeControl");
            try
            {
                Frame(Server, Env);
                // The game's own clock runs freely: 200000 + 0.1.
                Assert.Equal(200000.1d, Server.GetTimeSeconds(), 3);
                // The stub's smoothing moves at most 0.01 per frame from 0, so 0.01 shows that
                // nothing pinned the fraction.
                Assert.Equal(0.01f, SmoothDayFraction(Env), 4);

                Env.SkipToMorning();
                Assert.True(Env.IsTimeSkipping());
                // With an 86400 s day, floor(200000.1 / 86400) + 1 = 3, and a quarter day is
                // 21600. So the game's skip ran unchanged.
                Assert.Equal(3 * 86400d + 21600d, Server.GetTimeSeconds());
            }
            finally
            {
                RealTimeSyncApi.Resume("TimeControl");
            }
        }

        [Fact]
        public void DayLengthRestoresEachEnvMansOwnOriginal()
        {
            EnvMan second = new EnvMan { m_dayLengthSec = 600L };
            second.Awake();
            // Awake lengthens even a day of a length other than the default.
            Assert.Equal(86400L, second.m_dayLengthSec);

            Plugin.Enabled.Value = false;
            Frame(Server, second);
            // The restored length is this instance's own 600 s, not the 1200 s of the other
            // EnvMan.
            Assert.Equal(600L, second.m_dayLengthSec);
        }

        [Fact]
        public void VisualLockWrapsAtMidnightAndRespectsDebugTimeOfDay()
        {
            Frame(Server);
            // 2.99995 days puts the world at 0.99995 of its day.
            Server.SetNetTime(86400d * 2.99995d);

            // 0.00001 lies only 0.00006 of a day past 0.99995 once midnight is crossed, and it is
            // left as it is.
            SmoothDayFraction(Env) = 0.00001f;
            VisualLock.Enforce(Env);
            Assert.Equal(0.00001f, SmoothDayFraction(Env));

            SmoothDayFraction(Env) = 0.5f;
            // With the game's debug time of day on and RespectDebugTimeOfDay set, the shown
            // fraction is left alone. After the setting is turned off, the fraction is pinned to
            // the world time.
            Env.m_debugTimeOfDay = true;
            VisualLock.Enforce(Env);
            Assert.Equal(0.5f, SmoothDayFraction(Env));
            Plugin.RespectDebugTimeOfDay.Value = false;
            VisualLock.Enforce(Env);
            Assert.Equal(0.99995f, SmoothDayFraction(Env), 4);
        }

        private static TimeSpan Offset(RealClock clock)
        {
            // Rounding to whole minutes removes the moments that pass between the two clock reads,
            // which leaves the zone's UTC offset.
            return TimeSpan.FromMinutes(Math.Round((clock.Now - DateTime.UtcNow).TotalMinutes));
        }

        private static void Send(ZNet sender, int version, bool active)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(active);
            // Making the sender current makes ZRoutedRpc.instance the sender's own RPC, so its uid
            // goes out as the sender.
            ZNet.instance = sender;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RealTimeSync_State", pkg);
        }
    }
}
