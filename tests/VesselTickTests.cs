/*
 * The vessel takeover: a round trip between two star systems through the patched
 * InternalTickRemote (the example's remote game), the dispatch rules, and the trip estimate
 * against the simulated flight.
 */
using System;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using Example;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public class VesselTickTests
    {
        private readonly PluginFixture _fixture;

        public VesselTickTests(PluginFixture fixture) { _fixture = fixture; }

        private static ExampleRemote NewRemote()
        {
            var data = new GameData();
            data.history.SetForNewGame();
            return ExampleRemote.Create(data);
        }

        [Fact]
        public void RoundTrip_DeliversWarpsAndComesBackIdle()
        {
            Assert.True(VesselTakeoverGuard.Ready);
            var remote = NewRemote();
            while (remote.BackIdleTick < 0 && remote.Ticks < 20000) remote.Tick();

            Assert.True(remote.BackIdleTick > 0, "the vessel did not come back");
            Assert.Equal(ExampleRemote.ShipCarries, remote.Far.storage[0].count);
            Assert.Equal(0, remote.Far.storage[0].remoteOrder);
            Assert.Equal((1, 0), (remote.Home.idleShipCount, remote.Home.workShipCount));
            Assert.Equal(1f, remote.MaxWarpState);
            // One warper from home for the way out, one from the far station for the way back.
            Assert.Equal((1, 0, 2), (remote.Home.warperCount, remote.Far.warperCount, remote.ConsumeRegister[1210]));
            var distance = (remote.AstroPoses[101].uPos - remote.AstroPoses[201].uPos).magnitude;
            var expected = (long)(TweakRuntime.ShipEnergyTakeOff + distance * TweakRuntime.ShipEnergyPerMeter
                + remote.Data.history.logisticShipSailSpeed * TweakRuntime.ShipEnergyForMaxSpeed + TweakRuntime.ShipEnergyPerWarp);
            Assert.Equal(expected, remote.DispatchEnergy);
            // The trip estimate comes within a fifth of the flight, and the arrival estimate falls
            // as the vessel flies.
            var flown = remote.FarDockTick - remote.DispatchTick;
            Assert.True(Math.Abs(remote.EstimatedFrames - flown) <= flown * 0.2, $"estimate {remote.EstimatedFrames}, flown {flown}");
            Assert.True(remote.Remaining.Count >= 5);
            for (int i = 1; i < remote.Remaining.Count; i++) Assert.True(remote.Remaining[i] < remote.Remaining[i - 1]);
        }

        [Theory]
        [InlineData("no idle vessel")]
        [InlineData("too little energy")]
        [InlineData("too little stock")]
        [InlineData("no pair")]
        public void Dispatch_WithoutWhatItNeeds_SendsNoVessel(string lack)
        {
            var remote = NewRemote();
            var home = remote.Home;
            switch (lack)
            {
                case "no idle vessel": home.idleShipCount = 0; break;
                case "too little energy": home.energy = 100_000_000L; break;
                case "too little stock": home.storage[0].count = ExampleRemote.ShipCarries - 1; break;
                case "no pair": home.remotePairOffsets = new int[7]; break;
            }
            var (stock, energy) = (home.storage[0].count, home.energy);
            for (int i = 0; i < 10; i++) remote.Tick();

            Assert.Equal(0, home.workShipCount);
            // The remote tick adds no income: that comes with the local tick, scaled by power.
            Assert.Equal((stock, energy), (home.storage[0].count, home.energy));
            Assert.Equal(0, remote.Far.storage[0].remoteOrder);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Dispatch_TakesAWarperOnlyForALongTrip(bool longTrip)
        {
            var remote = NewRemote();
            var home = remote.Home;
            if (!longTrip) home.warpEnableDist = 1e9;
            else
            {
                // The warper slot is empty; 10 warpers with inc 20 wait in a second store.
                home.warperCount = 0;
                home.storage = new[] { home.storage[0], new StationStore { itemId = 1210, count = 10, inc = 20, max = 100 } };
                home.priorityLocks = new StationPriorityLock[2];
            }
            remote.Tick();

            Assert.Equal(1, home.workShipCount);
            Assert.Equal(longTrip ? 1 : 0, home.workShipDatas[0].warperCnt);
            Assert.Equal(longTrip ? 0 : 2, home.warperCount);
            Assert.Equal(longTrip ? 1 : 0, remote.ConsumeRegister[1210]);
            // The warp's energy comes only with the warp.
            var distance = (remote.AstroPoses[101].uPos - remote.AstroPoses[201].uPos).magnitude;
            var expected = (long)(TweakRuntime.ShipEnergyTakeOff + distance * TweakRuntime.ShipEnergyPerMeter
                + remote.Data.history.logisticShipSailSpeed * TweakRuntime.ShipEnergyForMaxSpeed + (longTrip ? TweakRuntime.ShipEnergyPerWarp : 0.0));
            Assert.Equal(expected, remote.DispatchEnergy);
            if (!longTrip) return;
            Assert.Equal((9, 18), (home.storage[1].count, home.storage[1].inc));
            // More warpers in store than the slot holds: it fills to warperMaxCount and stops.
            (home.storage[1].count, home.storage[1].inc) = (60, 120);
            for (int i = 0; i < 60; i++) remote.Tick();
            Assert.Equal((50, 10, 20), (home.warperCount, home.storage[1].count, home.storage[1].inc));
        }

        /// <summary>
        /// Other profiles than the round trip's: a faster approach with pad legs timed unequally at
        /// the two ends (4 s at home, 5 s at the far station), and a faster vessel that may not warp.
        /// </summary>
        [Theory]
        [InlineData(400f, 1000.0, 4.0, 5.0, 1e3)]
        [InlineData(1600f, 400.0, 0.0, 0.0, 1e9)]
        public void TripEstimate_IsWithinATenthOfTheSimulatedTrip(float sailSpeed, double approach, double padSeconds, double farPadSeconds, double warpEnableDist)
        {
            var approachEntry = DSP_Config.Logistic_SHIP_CONFIG.approchSpeed;
            var pad = DSP_Config.Logistic_SHIP_CONFIG.ShipPadLegSeconds;
            var farPad = DSP_Config.Logistic_SHIP_CONFIG.ShipFarPadLegSeconds;
            var saved = (approachEntry.Value, pad.Value, farPad.Value);
            try
            {
                (approachEntry.Value, pad.Value, farPad.Value) = (approach, padSeconds, farPadSeconds);
                for (int i = 0; i < 5; i++) _fixture.Host.Frame();
                var remote = NewRemote();
                remote.Data.history.logisticShipSailSpeed = sailSpeed;
                remote.Home.warpEnableDist = warpEnableDist;
                while (remote.FarDockTick < 0 && remote.Ticks < 20000) remote.Tick();

                var flown = remote.FarDockTick - remote.DispatchTick;
                Assert.True(remote.FarDockTick > 0, "the vessel did not reach the far dock");
                Assert.True(Math.Abs(remote.EstimatedFrames - flown) <= flown * 0.1, $"estimate {remote.EstimatedFrames}, flown {flown}");
            }
            finally
            {
                (approachEntry.Value, pad.Value, farPad.Value) = saved;
                for (int i = 0; i < 5; i++) _fixture.Host.Frame();
            }
        }
    }
}
