/*
 * PARTIAL FORM (issue: vessel logistics): a vessel's motion figures derived from its speeds.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal struct VesselProfile
    {
        public float Num8, Num9, Num10, Num11, Num12, Num13, Num14;
        public float ShipWarpSpeed;

        public VesselProfile(float shipSailSpeed, float shipWarpSpeed)
        {
            Num8 = Num9 = Num10 = Num11 = Num12 = Num13 = Num14 = 0f;
            ShipWarpSpeed = shipWarpSpeed;
        }

        public static float PadLegRate(float baseRate, double seconds) => baseRate;
    }
}
