/*
 * A transport vessel's motion figures, derived from its sail and warp speeds and from the
 * configured approach speed (TweakRuntime.ShipApproachSpeed, the approchSpeed setting). The tick
 * (VesselTickTransit, the pad legs) and the trip estimates (StationEtaPatches) read the same
 * figures, so the estimate follows the flight it describes. With the defaults (sail 400 m/s,
 * approach 400 m/s) the figures are SailFactor 20, ApproachFactor 2, ApproachRate 2, TakeoffAccel
 * 40, CruiseAccel 100, BrakeStep ≈ 5.09 and PadRate 0.02.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal struct VesselProfile
    {
        /// <summary>
        /// Sail-speed share of the landing speed (0.15 x SailFactor): the square root of the sail
        /// speed, so faster vessels touch down a little faster; sail 400 gives 20, i.e. 3 m/s.
        /// </summary>
        public float SailFactor;

        /// <summary>
        /// Approach share of the landing speed (6 x ApproachFactor), equal to ApproachRate: the
        /// vessel crosses its arrival radius of 6 x ApproachRate units in about one second.
        /// Approach 400 gives 12 m/s, for a landing speed of 15 m/s in all.
        /// </summary>
        public float ApproachFactor;

        /// <summary>
        /// Approach rate, per second: approach speed / 200. The braking curve asks for 0.382 x
        /// ApproachRate x distance + landing speed, so it passes the configured approach speed
        /// about 200 / 0.382 ≈ 524 units from the dock; arrival is declared within 6 x ApproachRate
        /// units. Approach 400 gives 2: braking at 0.764 per second, arrival within 12 units.
        /// </summary>
        public float ApproachRate;

        /// <summary>
        /// Take-off acceleration (units/s²) near the departure planet: approach speed / 10, so 40
        /// at the default 400. A climb of 200 units ends at sqrt(2 x 200 x 40) ≈ 126 m/s.
        /// </summary>
        public float TakeoffAccel;

        /// <summary>
        /// Cruise acceleration (units/s²) away from planets: sail speed / 4, so a vessel reaches
        /// its sail speed in four seconds whatever that speed is (100 at sail 400).
        /// </summary>
        public float CruiseAccel;

        /// <summary>
        /// Braking step per frame: what the braking curve asks at sail speed, 0.382 x ApproachRate
        /// x sail / 60, so a vessel at sail speed can follow the curve down; sail 400 and
        /// ApproachRate 2 give 0.764 x 400 / 60 ≈ 5.09 m/s per frame.
        /// </summary>
        public float BrakeStep;

        /// <summary>
        /// Pad-leg rate per frame (the share of a pad leg flown each frame): ApproachRate / 100, so
        /// the default 0.02 lifts off in 50 frames and lands (at two thirds of the rate) in 75.
        /// </summary>
        public float PadRate;

        /// <summary>The vessel's warp speed, the cap the transit's warp ramps up to.</summary>
        public float ShipWarpSpeed;

        /// <summary>Derives the figures from the speeds the game passes to the tick and the
        /// estimates.</summary>
        public VesselProfile(float shipSailSpeed, float shipWarpSpeed)
        {
            var approach = (float)TweakRuntime.ShipApproachSpeed;
            SailFactor = (float)System.Math.Sqrt(shipSailSpeed);
            ApproachRate = approach / 200f;
            ApproachFactor = ApproachRate;
            TakeoffAccel = approach / 10f;
            CruiseAccel = shipSailSpeed / 4f;
            BrakeStep = 0.382f * ApproachRate * shipSailSpeed / 60f;
            PadRate = ApproachRate / 100f;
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
