/*
 * PARTIAL FORM (issue: vessel logistics): what the vessel stage files read and write during one
 * remote tick.
 */
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal struct VesselTickContext
    {
        public StationComponent Station;
        public PlanetFactory Factory;
        public int TimeGene;
        public float ShipSailSpeed;
        public int ShipCarries;
        public StationComponent[] GStationPool;
        public AstroData[] AstroPoses;
        public int[] ConsumeRegister;
        public AstroData Reference;
        public VesselProfile Profile;
        public float PadLegRate;
        public float FarPadLegRate;
        public bool Flag;
        public double Num15;
        public Quaternion Urot;
        public bool Flag2;
    }
}
