/*
 * The jobs whose code was whole from the start, each through the loaded plug-in: the logistics base
 * speeds, the free-mode mecha config, the mecha rebuild on a live change, the drone tick that
 * replaces the game's (on the example's planet), the drone trip-time estimate and the enemy prefab
 * speeds; then the rules and failure paths they rest on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Patches;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Land = DSP_Speed_and_Consumption_Tweaks.DSP_Config.Mecha_LAND_CONFIG;
using Warp = DSP_Speed_and_Consumption_Tweaks.DSP_Config.Mecha_WARP_CONFIG;
using Drone = DSP_Speed_and_Consumption_Tweaks.DSP_Config.Logistic_DRONE_CONFIG;
using Ship = DSP_Speed_and_Consumption_Tweaks.DSP_Config.Logistic_SHIP_CONFIG;
using Cruise = DSP_Speed_and_Consumption_Tweaks.DSP_Config.Mecha_CRUISE_CONFIG;
using Fog = DSP_Speed_and_Consumption_Tweaks.DSP_Config.Dark_Fog_CONFIG;

namespace Tests
{
    /// <summary>Sets entries for a using block and puts the old values back after it.</summary>
    internal sealed class TempSettings : IDisposable
    {
        private readonly (ConfigEntry<double> entry, double old)[] _saved;

        public TempSettings(params (ConfigEntry<double> entry, double value)[] settings)
        {
            _saved = settings.Select(s => (s.entry, s.entry.Value)).ToArray();
            foreach (var s in settings) s.entry.Value = s.value;
        }

        public void Dispose() { foreach (var s in _saved) s.entry.Value = s.old; }
    }

    [Collection("plugin")]
    public class JobsTests
    {
        private readonly PluginFixture _fixture;

        public JobsTests(PluginFixture fixture) { _fixture = fixture; }

        [Fact]
        public void LogisticsSpeeds_NewGameAndImport_AreBaseTimesMultiplier()
        {
            using (new TempSettings((Drone.DroneTravelSpeedMutliplier, 2.0), (Ship.ShipCruiseSpeedMultiplier, 1.5), (Ship.ShipWarpSpeedMultiplier, 0.5)))
            {
                var history = new GameHistoryData();
                history.SetForNewGame();
                Assert.Equal((16f, 600f, 200000f), (history.logisticDroneSpeed, history.logisticShipSailSpeed, history.logisticShipWarpSpeed));

                // A save holding the vanilla speeds loads as the scaled ones.
                var stream = new MemoryStream();
                new GameHistoryData { logisticDroneSpeed = 8f, logisticShipSailSpeed = 400f, logisticShipWarpSpeed = 400000f }.Export(new BinaryWriter(stream));
                stream.Position = 0;
                var loaded = new GameHistoryData();
                loaded.Import(new BinaryReader(stream));
                Assert.Equal((16f, 600f, 200000f), (loaded.logisticDroneSpeed, loaded.logisticShipSailSpeed, loaded.logisticShipWarpSpeed));
            }
        }

        [Fact]
        public void FreeMode_ScalesWalkJumpAndPowers_AndSetsTheCaps()
        {
            using (new TempSettings((Land.WalkSpeedMultiplier, 1.5), (Land.JumpSpeedMultiplier, 2.0), (Land.WalkEnergyCostMultiplier, 0.5),
                       (Land.JumpEnergyMultiplier, 3.0), (Cruise.CruiseAccelerationEnergyCostMultiplier, 2.0), (Cruise.CruiseMaxSpeedMultiplier, 2.0),
                       (Warp.maxWarpSpeedMultiplier, 3.0), (Warp.warpStartPowerConsumptionMultiplier, 0.25), (Warp.warpKeepingConsumptionMultiplier, 4.0)))
            {
                var m = Configs.freeMode;
                Assert.Equal((7.5f, 64f), (m.mechaWalkSpeed, m.mechaJumpSpeed));
                Assert.Equal((7500.0, 75000.0, 48000f), (m.mechaWalkPower, m.mechaJumpEnergy, m.mechaThrustPowerPerAcc));
                Assert.Equal((400.0, 400.0), (m.mechaWarpStartPowerPerSpeed, m.mechaWarpKeepingPowerPerSpeed));
                Assert.Equal((2000f, 3000000f), (m.mechaSailSpeedMax, m.mechaWarpSpeedMax));
            }
        }

        [Fact]
        public void LiveMechaChange_RebuildsStatsOnNextUpdate_AndTechTextOnce()
        {
            var savedData = GameMain.data;
            var savedTechs = LDB.techs;
            var tree = new GameObject("techTree").AddComponent<UITechTree>();
            UIRoot.instance = new GameObject("UIRoot").AddComponent<UIRoot>();
            UIRoot.instance.uiGame = new GameObject("uiGame").AddComponent<UIGame>();
            UIRoot.instance.uiGame.techTree = tree;
            var nodes = Enumerable.Range(0, 3).Select(i => new GameObject("node").AddComponent<UITechNode>()).ToArray();
            foreach (var n in nodes) n.transform.SetParent(tree.transform);
            nodes[2].destroyed = true;
            try
            {
                // Walk techs 2201 and 2202 unlocked (2203 not), sail tech 2903, warp 2905 and 2906 at level 8.
                LDB.techs = new TechProtoSet { dataArray = new[] { Tech(2201, 1), Tech(2202, 1), Tech(2203, 1), Tech(2903, 500), Tech(2905, 2), Tech(2906, 1) } };
                GameMain.data = new GameData { mainPlayer = new Player() };
                foreach (var id in new[] { 2201, 2202, 2903, 2905 }) GameMain.history.techStates[id] = new TechState { unlocked = true };
                GameMain.history.techStates[2203] = new TechState();
                GameMain.history.techStates[2906] = new TechState { unlocked = true, curLevel = 8 };
                var mecha = GameMain.mainPlayer.mecha;
                Time.realtimeSinceStartup += 1f; // past the tech text's 0.25 s refresh interval

                using (new TempSettings((Land.WalkSpeedUpgrageMultiplier, 2.0)))
                {
                    Assert.Equal(0f, mecha.walkSpeed); // nothing until the main thread's Update
                    _fixture.Host.Frame();
                    // Walk 5 + 2 techs × 1 × 2 = 9; sail 1000 + 500; warp 1e6 + 2 × 40000 (2905)
                    // + 1 × 40000 × (8 - 6 levels) + 1 × 40000 (2906 unlocked) = 1,200,000.
                    Assert.Equal((9f, 1500f, 1200000f), (mecha.walkSpeed, mecha.maxSailSpeed, mecha.maxWarpSpeed));
                    Assert.Equal((15000.0, 32f), (mecha.walkPower, mecha.jumpSpeed));
                    _fixture.Host.Frame();
                    Assert.Equal(new[] { 1, 1, 0 }, nodes.Select(n => n.infoUpdates));
                }
            }
            finally
            {
                UIRoot.instance = null;
                GameMain.data = savedData;
                LDB.techs = savedTechs;
                _fixture.Host.Frame();
            }
        }

        private static TechProto Tech(int id, double unlock) => new TechProto { ID = id, UnlockValues = new[] { unlock } };

        /// <summary>The example's planet in a new game of its own, run until its drones are all home (or maxTicks).</summary>
        private static ExampleDrones RunDrones(int maxTicks, int ironDemand = 500, bool copper = true, Action<ExampleDrones> eachTick = null, Action<ExampleDrones> setup = null)
        {
            var saved = GameMain.data;
            try
            {
                GameMain.data = new GameData { mainPlayer = new Player() };
                GameMain.history.SetForNewGame();
                var d = ExampleDrones.Create(GameMain.data, 100.0, ironDemand, copper);
                setup?.Invoke(d);
                while (d.Ticks < maxTicks && (d.Ticks < 10 || d.InFlight > 0))
                {
                    d.Tick();
                    eachTick?.Invoke(d);
                }
                return d;
            }
            finally { GameMain.data = saved; }
        }

        /// <summary>What DroneTick charges for one dispatch between the two docks, worked out the same way.</summary>
        private static long DispatchCost(ExampleDrones d)
        {
            Vector3 a = d.Iron.droneDock, b = d.Copper.droneDock;
            double ra = Math.Sqrt(a.x * a.x + a.y * a.y + a.z * a.z), rb = Math.Sqrt(b.x * b.x + b.y * b.y + b.z * b.z);
            double arc = (ra + rb) * 0.5 * Math.Acos((a.x * b.x + a.y * b.y + a.z * b.z) / (ra * rb));
            Assert.InRange(arc, 99.99, 100.01);
            return (long)(arc * TweakRuntime.DroneEnergyPerMeter * 2.0 + TweakRuntime.DroneTakeOffEnergy);
        }

        [Fact]
        public void Drones_FlyDeliverAndReturn_BookingsSettle_EnergyAndStatsCount()
        {
            // Half the energy per meter and twice the take-off: 100 m × 10000 × 2 + 1,600,000 = 3.6 MJ.
            using (new TempSettings((Drone.DroneEnergyTransitMultiplier, 0.5), (Drone.DroneEnergyTakeOffMultiplier, 2.0)))
            {
                // Station 1 demands 600 copper: five return loads bring 500, and with no iron left
                // to carry out, one empty fetch trip brings the last 100.
                var d = RunDrones(8000, setup: p => p.Iron.storage[1].max = 600, eachTick: p =>
                {
                    // By tick 10 five drones left with 100 iron each; the demand store has booked all 500.
                    if (p.Ticks == 10) Assert.Equal((5, 500, 500), (p.Dispatches, p.Iron.storage[0].count, p.Copper.storage[0].localOrder));
                });
                long cost = DispatchCost(d);
                Assert.InRange(cost, 3599000, 3601000);
                Assert.Equal(6 * cost, d.EnergyCharged);
                Assert.Equal(ExampleDrones.EnergyMax, d.Copper.energy); // station 2 never dispatched
                // 500 iron out; 600 copper came back, 500 as return loads and 100 fetched.
                Assert.Equal((500, 500, 600, 400), (d.Iron.storage[0].count, d.Copper.storage[0].count, d.Iron.storage[1].count, d.Copper.storage[1].count));
                // The fetch's home booking too is undone once it is home.
                Assert.All(d.Iron.storage.Concat(d.Copper.storage), s => Assert.Equal(0, s.localOrder));
                Assert.Equal((5, 0), (d.Iron.idleDroneCount, d.Iron.workDroneCount));
                // Each item counts once when it leaves and once when it lands; each trip notifies
                // its homecoming and a loaded drone also its delivery, each notice with its 100 items.
                var counts = d.Factory.gameData.statistics.traffic.counts;
                Assert.Equal((1000L, 1200L), (counts[("PlanetInternal", ExampleDrones.PlanetId, ExampleDrones.IronOre)], counts[("PlanetInternal", ExampleDrones.PlanetId, ExampleDrones.CopperOre)]));
                Assert.Equal(11, d.Factory.droneDeliveries);
                Assert.All(d.Factory.droneDeliveryCounts, c => Assert.Equal(100, c));
            }
        }

        [Fact]
        public void Drones_TaxiSpeedAndRampDistance_ChangeATripsFrames()
        {
            // One trip; its frames split into taxi (t outside 0..maxt, at the docks) and transit.
            (int taxi, int transit) Trip()
            {
                int taxi = 0, transit = 0;
                RunDrones(4000, ironDemand: 100, copper: false, eachTick: d =>
                {
                    if (d.InFlight == 0) return;
                    var drone = d.Iron.workDroneDatas[0];
                    if (drone.t > 0f && drone.t < drone.maxt) transit++; else taxi++;
                });
                return (taxi, transit);
            }
            var baseline = Trip();
            (int taxi, int transit) taxi16, ramp0;
            using (new TempSettings((Drone.DroneTaxiSpeed, 16.0))) taxi16 = Trip();
            using (new TempSettings((Drone.DroneRampDistance, 0.0))) ramp0 = Trip();
            // Four 1.5-long taxi phases take 90 frames each at 8 m/s and 45 at 16.
            Assert.InRange(baseline.taxi, 358, 362);
            Assert.InRange(taxi16.taxi, 178, 182);
            // Without ramps each 100 m leg is flown at 8 m/s: 750 frames. Ramping up and down over
            // 25 m at each end takes twice as long as flying those meters at full speed: 375 more a
            // leg, 2250 in all, less a few frames where a taxi's last step lands past the dock.
            Assert.InRange(ramp0.transit, 1498, 1502);
            Assert.InRange(baseline.transit, 2230, 2250);
            Assert.InRange(ramp0.taxi, 358, 362);
            // A slow drone on a long ramp still docks and comes home, though near each dock its
            // speed falls below what moves t by a float step.
            using (new TempSettings((Drone.DroneTravelSpeedMutliplier, 0.2), (Drone.DroneRampDistance, 500.0)))
            {
                var slow = RunDrones(60000, ironDemand: 100, copper: false);
                Assert.Equal((0, 100), (slow.InFlight, slow.Delivered));
            }
        }

        [Theory]
        [InlineData("energy")]
        [InlineData("range")]
        [InlineData("reserve")]
        public void Drones_NoDispatch_WhenEnergyShortOutOfRangeOrStockAtReserve(string limit)
        {
            var d = RunDrones(60, ironDemand: 100, copper: false, setup: p =>
            {
                if (limit == "energy") p.Iron.energy = p.Iron.energyMax = 4000000;   // below 100 m × 20000 × 2 + 800,000
                if (limit == "range") p.Iron.tripRangeDrones = Math.Cos(0.4);        // 80 m; the docks are 0.5 rad apart
                if (limit == "reserve") p.Iron.storage[0].count = 99;                // (100 - 1) × 100% of a load
            });
            Assert.Equal((0, 0, d.Iron.energyMax), (d.Dispatches, d.Copper.storage[0].localOrder, d.Iron.energy));
        }

        [Fact]
        public void LocalTripTime_UsesTheTaxiRate()
        {
            using (new TempSettings((Drone.DroneTaxiSpeed, 4.0)))
            {
                // (100 m / 16 m/s + 2 × 12 m / (8 × 4/8)) × 60 = (6.25 + 6) × 60; the game's rate 16/8 gives 465.
                Assert.Equal(735.0, new StationComponent().CalcLocalSingleTripTime(100.0, 16f), 6);
            }
        }

        [Fact]
        public void LocalTripTimeTranspiler_NoMatch_WarnsAndLeavesTheBody()
        {
            int start = _fixture.LogCount;
            var body = new[] { new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ret) };
            var result = StationComponentPatches.CalcLocalSingleTripTime_Transpiler(body, null).ToArray();
            Assert.Equal(body.Select(i => i.opcode), result.Select(i => i.opcode));
            Assert.Contains(_fixture.LogSince(start), l => l.Contains("[SCT] CalcLocalSingleTripTime_Transpiler: instruction match failed"));
        }

        [Fact]
        public void EnemyPrefab_SpeedsAndAccelerationsScaled_MarchByAttackMultiplier()
        {
            using (new TempSettings((Fog.maxEnemySpeedMultiplier, 2.0), (Fog.maxEnemyAttackSpeedMultiplier, 3.0)))
            {
                var p = new PrefabDesc();
                p.ReadPrefab(10f, 4f, 6f, 20f, 5f);
                Assert.Equal((20f, 8f, 18f, 40f, 10f), (p.unitMaxMovementSpeed, p.unitMaxMovementAcceleration, p.unitMarchMovementSpeed, p.fleetMaxMovementSpeed, p.fleetMaxMovementAcceleration));
            }
        }
    }
}
