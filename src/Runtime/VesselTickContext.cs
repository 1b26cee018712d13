/*
 * What the vessel stage files (VesselTickOrigin, VesselTickTransit, VesselTickFarEnd) read and
 * write during one remote tick of a station. VesselTick.Run fills the station-wide part once per
 * tick, then the per-vessel part (MayWarp, TripDistance, ArrivalRotation, ArrivalRotationSet)
 * before it steps each vessel, and hands the context on by ref so the stages' writes reach the
 * next stage.
 */
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal struct VesselTickContext
    {
        /// <summary>The home station, which holds the working vessels and their orders.</summary>
        public StationComponent Station;
        public PlanetFactory Factory;
        /// <summary>The game's tick counter, which spreads strided vessels over frames.</summary>
        public int TimeGene;
        public float ShipSailSpeed;
        /// <summary>A full load, in items.</summary>
        public int ShipCarries;
        /// <summary>Every station by gid; a vessel's far station is GStationPool[ship.otherGId].</summary>
        public StationComponent[] GStationPool;
        /// <summary>Every planet and star by id (a star's id is its planets' id / 100 x 100).</summary>
        public AstroData[] AstroPoses;
        /// <summary>The game's consumption tally; entry 1210 counts warpers used.</summary>
        public int[] ConsumeRegister;
        /// <summary>The home planet's AstroData.</summary>
        public AstroData Reference;
        public VesselProfile Profile;
        /// <summary>Pad-leg rate per frame at the home station.</summary>
        public float PadLegRate;
        /// <summary>Pad-leg rate per frame at the far station.</summary>
        public float FarPadLegRate;

        /// <summary>The vessel in hand may warp on this trip: the trip is longer than the home station's warpEnableDist.</summary>
        public bool MayWarp;
        /// <summary>The vessel in hand's trip distance, between the two planets.</summary>
        public double TripDistance;
        /// <summary>Docking scratch: the rotation eased in before arrival, which arrival commits.</summary>
        public Quaternion ArrivalRotation;
        /// <summary>Docking scratch: ArrivalRotation holds an eased-in rotation.</summary>
        public bool ArrivalRotationSet;
    }
}
