/*
 * PARTIAL FORM (issue: vessel logistics): the whole remote tick of a station.
 */
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal static class VesselTick
    {
        public static void Run(StationComponent station, PlanetFactory factory, int timeGene, float shipSailSpeed, float shipWarpSpeed,
            int shipCarries, StationComponent[] gStationPool, AstroData[] astroPoses, ref VectorLF3 relativePos, ref Quaternion relativeRot,
            bool starmap, int[] consumeRegister)
        {
        }
    }
}
