/*
 * The example's remote logistics: two planets in two star systems, each with an interstellar
 * station. The home station (planet 101) supplies one vessel load of an item the far station
 * (planet 201) demands. Each game tick calls both stations' InternalTickRemote with the game's
 * arguments, as the game's factories do, and records the trip: the energy charged at dispatch,
 * the frames from dispatch to the vessel landing on the far dock against the game's trip estimate,
 * the arrival estimate as the vessel flies, and the frame the vessel is idle at home again.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Example
{
    public sealed partial class ExampleGame
    {
        /// <summary>The two-planet remote game.</summary>
        public ExampleRemote Remote { get; private set; }
    }

    /// <summary>Two stations in two star systems and the one vessel trip between them.</summary>
    public sealed class ExampleRemote
    {
        /// <summary>What a vessel carries (the game's logisticShipCarries without upgrades).</summary>
        public const int ShipCarries = 1000;
        public const int ItemId = 1101;

        public AstroData[] AstroPoses = new AstroData[300];
        public StationComponent[] GStationPool = new StationComponent[3];
        public StationComponent Home;
        public StationComponent Far;
        public PlanetFactory HomeFactory;
        public PlanetFactory FarFactory;
        public int[] ConsumeRegister = new int[12000];
        public GameData Data;

        /// <summary>Game ticks run so far.</summary>
        public int Ticks;
        /// <summary>Tick the vessel left (-1 until then), landed on the far dock and was idle at home again.</summary>
        public int DispatchTick = -1, FarDockTick = -1, BackIdleTick = -1;
        /// <summary>CalcRemoteSingleTripTime at dispatch.</summary>
        public int EstimatedFrames;
        /// <summary>Home energy spent by the dispatch tick (the remote tick adds no income).</summary>
        public long DispatchEnergy;
        /// <summary>Highest warp state seen on the trip.</summary>
        public float MaxWarpState;
        /// <summary>CalcArrivalRemainingTime every 240 ticks of the outbound flight.</summary>
        public readonly List<int> Remaining = new List<int>();

        /// <summary>
        /// Two stars 300000 units apart, a planet of radius 200 10000 units from each, facing each
        /// other; the home station has one idle vessel, two warpers and one load in stock.
        /// </summary>
        public static ExampleRemote Create(GameData data)
        {
            var r = new ExampleRemote { Data = data };
            r.AstroPoses[100] = Body(100, new VectorLF3(0, 0, 0), 2000f);
            r.AstroPoses[101] = Body(101, new VectorLF3(10000, 0, 0), 200f);
            r.AstroPoses[200] = Body(200, new VectorLF3(300000, 0, 0), 2000f);
            r.AstroPoses[201] = Body(201, new VectorLF3(290000, 0, 0), 200f);
            r.HomeFactory = new PlanetFactory { planetId = 101, gameData = data };
            r.FarFactory = new PlanetFactory { planetId = 201, gameData = data };
            r.Home = NewStation(1, 101, new Vector3(1f, 0f, 0f), ELogisticStorage.Supply, ShipCarries, 1);
            r.Far = NewStation(2, 201, new Vector3(-1f, 0f, 0f), ELogisticStorage.Demand, 0, 0);
            r.Home.warperCount = 2;
            r.Far.warperCount = 1;
            r.GStationPool[1] = r.Home;
            r.GStationPool[2] = r.Far;
            // The game lists a pair at both of its stations; all pairs here sit in bucket 0.
            var pair = new SupplyDemandPair { supplyId = 1, supplyIndex = 0, demandId = 2, demandIndex = 0 };
            foreach (var s in new[] { r.Home, r.Far })
            {
                s.remotePairs = new[] { pair };
                s.remotePairOffsets = new[] { 0, 1, 1, 1, 1, 1, 1 };
            }
            return r;
        }

        private static AstroData Body(int id, VectorLF3 pos, float radius) => new AstroData
        {
            id = id, uPos = pos, uPosNext = pos, uRot = Quaternion.identity, uRotNext = Quaternion.identity, uRadius = radius,
        };

        /// <summary>A station on the planet's surface at normal, with one store and ships vessel slots.</summary>
        private static StationComponent NewStation(int gid, int planetId, Vector3 normal, ELogisticStorage logic, int count, int ships)
        {
            var station = new StationComponent { gid = gid, gene = gid };
            station.Init(gid, planetId, true);
            station.energyMax = 12_000_000_000L;
            station.energy = 6_000_000_000L;
            station.energyPerTick = 1_000_000L;
            station.storage = new[] { new StationStore { itemId = ItemId, count = count, max = 10000, remoteLogic = logic } };
            station.priorityLocks = new StationPriorityLock[1];
            station.idleShipCount = ships;
            station.workShipDatas = new ShipData[ships];
            station.workShipOrders = new RemoteLogisticOrder[ships];
            station.shipRenderers = new ShipRenderingData[ships];
            station.shipDiskPos = new Vector3[ships];
            station.shipDiskRot = new Quaternion[ships];
            var tangent = new Vector3(0f, 0f, 1f);
            for (int i = 0; i < ships; i++)
            {
                // The disk slots ring the station 205 units from the centre, facing out.
                station.shipDiskPos[i] = normal * 205f + tangent * (6f * i);
                station.shipDiskRot[i] = Quaternion.LookRotation(normal, Vector3.up);
            }
            // The dock's up points away from the planet, as the far pad legs expect.
            station.shipDockPos = normal * 210f;
            station.shipDockRot = Quaternion.LookRotation(tangent, normal);
            return station;
        }

        /// <summary>One game tick: both stations' remote ticks, then the trip's records.</summary>
        public void Tick()
        {
            var h = Data.history;
            var relativePos = AstroPoses[101].uPos;
            var relativeRot = AstroPoses[101].uRot;
            var timeGene = Ticks % 60;
            long energyBefore = Home.energy;
            bool wasIdle = Home.workShipCount == 0;
            Home.InternalTickRemote(HomeFactory, timeGene, h.logisticShipSailSpeed, h.logisticShipWarpSpeed, ShipCarries, GStationPool, AstroPoses, ref relativePos, ref relativeRot, false, ConsumeRegister);
            Far.InternalTickRemote(FarFactory, timeGene, h.logisticShipSailSpeed, h.logisticShipWarpSpeed, ShipCarries, GStationPool, AstroPoses, ref relativePos, ref relativeRot, false, ConsumeRegister);
            Ticks++;

            if (DispatchTick < 0 && wasIdle && Home.workShipCount == 1)
            {
                DispatchTick = Ticks;
                DispatchEnergy = energyBefore - Home.energy;
                EstimatedFrames = Home.CalcRemoteSingleTripTime(AstroPoses, Far, h.logisticShipSailSpeed, h.logisticShipWarpSpeed, Home.workShipDatas[0].warperCnt > 0, 1, 0);
            }
            if (DispatchTick < 0 || BackIdleTick >= 0) return;
            if (Home.workShipCount == 0)
            {
                BackIdleTick = Ticks;
                return;
            }
            ref var ship = ref Home.workShipDatas[0];
            if (ship.warpState > MaxWarpState) MaxWarpState = ship.warpState;
            if (FarDockTick < 0 && ship.stage == 2) FarDockTick = Ticks;
            if (ship.stage == 0 && ship.direction > 0 && (Ticks - DispatchTick) % 240 == 0)
                Remaining.Add(Home.CalcArrivalRemainingTime(AstroPoses, Far, h.logisticShipSailSpeed, h.logisticShipWarpSpeed, 0));
        }

        public string Summary()
        {
            var s = new StringBuilder();
            if (DispatchTick < 0)
            {
                s.AppendLine($"remote: no vessel left in {Ticks} ticks");
                return s.ToString();
            }
            s.AppendLine($"remote: vessel left at tick {DispatchTick} with {ShipCarries} of item {ItemId} (energy charged {DispatchEnergy:N0} J); it reached warp state {MaxWarpState:0.##}, {ConsumeRegister[1210]} warpers used out and back");
            var flown = FarDockTick < 0 ? "not yet" : (FarDockTick - DispatchTick).ToString();
            s.AppendLine($"remote: far dock after {flown} frames, CalcRemoteSingleTripTime {EstimatedFrames}; CalcArrivalRemainingTime in flight {string.Join(", ", Remaining)}");
            var back = BackIdleTick < 0 ? $"not yet back after {Ticks} ticks" : $"idle at home again at tick {BackIdleTick}";
            s.AppendLine($"remote: far store {Far.storage[0].count}, home store {Home.storage[0].count}; vessel {back}");
            return s.ToString();
        }
    }
}
