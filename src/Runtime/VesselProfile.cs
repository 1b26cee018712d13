/*
 * A transport vessel's motion figures, derived from its sail and warp speeds and from the
 * configured approach speed (TweakRuntime.ShipApproachSpeed, the approchSpeed setting). The tick
 * (VesselTickTransit, the pad legs) and the trip estimates (StationEtaPatches) read the same
 * figures, so the estimate follows the flight it describes. With the defaults (sail 400 m/s,
 * approach 400 m/s) the figures are Num8 20, Num9 2, Num10 2, Num11 40, Num12 100, Num13 ≈ 5.09 and
 * Num14 0.02.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal struct VesselProfile
    {
        /// <summary>
        /// Sail-speed share of the landing speed (0.15 x Num8): the square root of the sail speed,
        /// so faster vessels touch down a little faster; sail 400 gives 20, i.e. 3 m/s.
        /// </summary>
        public float Num8;

        /// <summary>
        /// Approach share of the landing speed (6 x Num9), equal to Num10: the vessel crosses its
        /// arrival radius of 6 x Num10 units in about one second. Approach 400 gives 12 m/s, for a
        /// landing speed of 15 m/s in all.
        /// </summary>
        public float Num9;

        /// <summary>
        /// Approach rate, per second: approach speed / 200. The braking curve asks for
        /// 0.382 x Num10 x distance + landing speed, so it passes the configured approach speed
        /// about 200 / 0.382 ≈ 524 units from the dock; arrival is declared within 6 x Num10 units.
        /// Approach 400 gives 2: braking at 0.764 per second, arrival within 12 units.
        /// </summary>
        public float Num10;

        /// <summary>
        /// Take-off acceleration (units/s²) near the departure planet: approach speed / 10, so 40
        /// at the default 400. A climb of 200 units ends at sqrt(2 x 200 x 40) ≈ 126 m/s.
        /// </summary>
        public float Num11;

        /// <summary>
        /// Cruise acceleration (units/s²) away from planets: sail speed / 4, so a vessel reaches
        /// its sail speed in four seconds whatever that speed is (100 at sail 400).
        /// </summary>
        public float Num12;

        /// <summary>
        /// Braking step per frame: what the braking curve asks at sail speed,
        /// 0.382 x Num10 x sail / 60, so a vessel at sail speed can follow the curve down; sail 400
        /// and Num10 2 give 0.764 x 400 / 60 ≈ 5.09 m/s per frame.
        /// </summary>
        public float Num13;

        /// <summary>
        /// Pad-leg rate per frame (the share of a pad leg flown each frame): Num10 / 100, so the
        /// default 0.02 lifts off in 50 frames and lands (at two thirds of the rate) in 75.
        /// </summary>
        public float Num14;

        /// <summary>The vessel's warp speed, the cap the transit's warp ramps up to.</summary>
        public float ShipWarpSpeed;

        /// <summary>Derives the figures from the speeds the game passes to the tick and the estimates.</summary>
        public VesselProfile(float shipSailSpeed, float shipWarpSpeed)
        {
            var approach = (float)TweakRuntime.ShipApproachSpeed;
            Num8 = (float)System.Math.Sqrt(shipSailSpeed);
            Num10 = approach / 200f;
            Num9 = Num10;
            Num11 = approach / 10f;
            Num12 = shipSailSpeed / 4f;
            Num13 = 0.382f * Num10 * shipSailSpeed / 60f;
            Num14 = Num10 / 100f;
            ShipWarpSpeed = shipWarpSpeed;
        }

        /// <summary>
        /// The pad-leg rate per frame for a configured leg time: 0 seconds keeps baseRate, any other
        /// time flies the take-off leg in that many seconds (landing, at two thirds of the rate,
        /// takes half as long again). E.g. 2 seconds give 1 / 120 per frame: 120 frames up, 180
        /// down.
        /// </summary>
        public static float PadLegRate(float baseRate, double seconds) =>
            seconds > 0.0 ? (float)(1.0 / (seconds * 60.0)) : baseRate;
    }
}
