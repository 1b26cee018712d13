/*
 * The example's drone logistics: one planet (radius 200) with two logistics stations whose docks
 * stand an arc of 100 m apart. Station 1 supplies iron ore that station 2 demands, and station 2
 * supplies copper ore that station 1 demands. Only station 1 has drones: each flies iron out and
 * brings copper back while station 1 still demands it. Each game tick calls both stations'
 * InternalTickLocal with the game's arguments, as the planet's factory does, and counts the
 * dispatches (each one takes energy from its station) and the items delivered.
 */
using System;
using System.Text;
using UnityEngine;

namespace Example
{
    public sealed partial class ExampleGame
    {
        /// <summary>The planet with two drone stations.</summary>
        public ExampleDrones Drones { get; private set; }
    }

    /// <summary>One planet's factory and its two drone stations.</summary>
    public sealed class ExampleDrones
    {
        /// <summary>What a drone carries (the game's logisticDroneCarries without upgrades).</summary>
        public const int DroneCarries = 100;
        public const int IronOre = 1001;
        public const int CopperOre = 1002;
        public const int PlanetId = 103;
        public const float PlanetRadius = 200f;
        /// <summary>
        /// Idle drones of station 1; station 2 has none, so its copper travels only as the return
        /// load of station 1's drones.
        /// </summary>
        public const int IronDrones = 5;
        /// <summary>
        /// Energy the stations start full with; each tick brings in 1000 and the tick takes 1000 back,
        /// so only dispatches change it.
        /// </summary>
        public const long EnergyMax = 1000000000L;

        public PlanetFactory Factory;
        /// <summary>The planet's station pool: index 0 unused, then stations 1 and 2.</summary>
        public StationComponent[] Pool = new StationComponent[3];
        /// <summary>Station 1, which supplies iron (store 0) and demands copper (store 1).</summary>
        public StationComponent Iron => Pool[1];
        /// <summary>Station 2, which demands iron (store 0) and supplies copper (store 1).</summary>
        public StationComponent Copper => Pool[2];
        /// <summary>Dispatches seen (a tick in which a station's energy dropped) and game ticks run.</summary>
        public int Dispatches, Ticks;

        /// <summary>
        /// Builds the two stations arcMeters apart. Station 1 holds 1000 iron to supply and
        /// station 2 demands ironDemand of it; with copper, station 2 also holds 1000 copper to supply
        /// and station 1 demands 300 of it.
        /// </summary>
        public static ExampleDrones Create(GameData data, double arcMeters = 100.0, int ironDemand = 500, bool copper = true)
        {
            var d = new ExampleDrones { Factory = new PlanetFactory { planetId = PlanetId, gameData = data } };
            // Docks on the planet's sphere: station 2 is turned arcMeters / radius radians from station 1.
            double angle = arcMeters / PlanetRadius;
            var s1 = d.NewStation(1, new Vector3(0f, PlanetRadius, 0f), IronDrones);
            var s2 = d.NewStation(2, new Vector3((float)(PlanetRadius * Math.Sin(angle)), (float)(PlanetRadius * Math.Cos(angle)), 0f), 0);
            s1.storage = new[]
            {
                Store(IronOre, 1000, 5000, ELogisticStorage.Supply),
                Store(CopperOre, 0, copper ? 300 : 0, copper ? ELogisticStorage.Demand : ELogisticStorage.None),
            };
            s2.storage = new[]
            {
                Store(IronOre, 0, ironDemand, ELogisticStorage.Demand),
                Store(CopperOre, copper ? 1000 : 0, 5000, copper ? ELogisticStorage.Supply : ELogisticStorage.None),
            };
            // Both stations list every pair they take part in, as the game pairs them.
            var pairs = copper
                ? new[] { Pair(1, 0, 2, 0), Pair(2, 1, 1, 1) }
                : new[] { Pair(1, 0, 2, 0) };
            foreach (var s in new[] { s1, s2 })
            {
                s.localPairs = (SupplyDemandPair[])pairs.Clone();
                s.localPairCount = pairs.Length;
            }
            return d;
        }

        private StationComponent NewStation(int id, Vector3 dock, int drones)
        {
            var s = new StationComponent();
            s.Init(id, PlanetId, false);
            s.droneDock = dock;
            s.idleDroneCount = drones;
            s.workDroneDatas = new DroneData[drones];
            s.workDroneOrders = new LocalLogisticOrder[drones];
            s.energy = s.energyMax = EnergyMax;
            s.energyPerTick = 1000L;
            Pool[id] = s;
            return s;
        }

        private static StationStore Store(int itemId, int count, int max, ELogisticStorage logic) =>
            new StationStore { itemId = itemId, count = count, max = max, localLogic = logic };

        private static SupplyDemandPair Pair(int supplyId, int supplyIndex, int demandId, int demandIndex) =>
            new SupplyDemandPair { supplyId = supplyId, supplyIndex = supplyIndex, demandId = demandId, demandIndex = demandIndex };

        /// <summary>One game tick of the planet's drones, at full power and the history's drone speed.</summary>
        public void Tick()
        {
            int timeGene = Ticks % 60;
            float droneSpeed = GameMain.history != null ? GameMain.history.logisticDroneSpeed : 8f;
            for (int id = 1; id < Pool.Length; id++)
            {
                long before = Pool[id].energy;
                Pool[id].InternalTickLocal(Factory, timeGene, 1f, droneSpeed, DroneCarries, Pool);
                if (Pool[id].energy < before) Dispatches++;
            }
            Ticks++;
        }

        /// <summary>Energy taken from both stations by dispatches.</summary>
        public long EnergyCharged => 2 * EnergyMax - Iron.energy - Copper.energy;

        /// <summary>Items in the two demanding stores, all of them brought by drones.</summary>
        public int Delivered => Copper.storage[0].count + Iron.storage[1].count;

        /// <summary>Drones in flight on both stations.</summary>
        public int InFlight => Iron.workDroneCount + Copper.workDroneCount;

        public string Summary()
        {
            var s = new StringBuilder();
            s.AppendLine($"drones: {Delivered} items delivered ({Copper.storage[0].count} iron, {Iron.storage[1].count} copper) in {Ticks} ticks; "
                + $"{Dispatches - InFlight} trips done, {InFlight} in flight; energy charged {EnergyCharged / 1e6:0.###} MJ");
            return s.ToString();
        }
    }
}
