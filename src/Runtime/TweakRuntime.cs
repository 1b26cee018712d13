/*
 * Turns the configured tweak values into the mech's movement and energy stats, the logistics
 * speeds stored in game progress, and a set of energy and timing values that other code reads.
 * Init copies every configured value into static fields through setters. Some setters also work
 * out a derived value, and some mark the tech-tree text as stale. ApplyMechaStats and
 * ApplyLogisticsStats then rebuild the stats from fixed base constants and the current
 * multipliers. Speeds that grow with upgrades add the first unlock value of each unlocked tech,
 * looked up live. When the stale flag is set, ApplyMechaStats also refreshes the tech-tree node
 * text, no more often than the refresh interval allows.
 */
using System;
using System.Globalization;
using System.Threading;
using DSP_Speed_and_Consumption_Tweaks;
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    /// <summary>
    /// Every tweak value is a static field that is written through Volatile.Write and read through
    /// Volatile.Read, so code on any thread reads the latest value a setter stored, without
    /// locking.
    /// </summary>
    public static class TweakRuntime
    {
        // ---- Multipliers ----
        private static double _walkSpeedMultiplier = 1.0;
        /// <summary>
        /// Multipliers start at 1.0, and each derived field starts at its base constant times 1.0.
        /// Until Init runs, the getters therefore return the game's base values, and
        /// ApplyMechaStats only adds tech contributions to them.
        /// </summary>
        private static double _walkSpeedUpgradeMultiplier = 1.0;
        private static double _walkEnergyCostMultiplier = 1.0;
        private static double _jumpSpeedMultiplier = 1.0;
        private static double _jumpEnergyMultiplier = 1.0;
        private static double _flightSpeedMultiplier = 1.0;

        private static double _cruiseMaxSpeedMultiplier = 1.0;
        private static double _cruiseAccelerationRateMultiplier = 1.0;
        private static double _cruiseAccelerationEnergyCostMultiplier = 1.0;

        private static double _warpMaxSpeedMultiplier = 1.0;
        private static double _warpKeepingConsumptionMultiplier = 1.0;
        private static double _warpStartPowerConsumptionMultiplier = 1.0;

        private static double _droneTravelSpeedMultiplier = 1.0;
        private static double _shipCruiseSpeedMultiplier = 1.0;
        private static double _shipWarpSpeedMultiplier = 1.0;
        private static double _shipApproachSpeed = 400.0;
        /// <summary>
        /// The configured taxi speed and the derived taxi rate are kept as a pair. Their defaults,
        /// 8.0 and 1.0, already match the speed / 8 rule that SetDroneTaxiSpeed applies.
        /// </summary>
        private static double _droneTaxiSpeed = 8.0;
        private static double _droneTaxiRate = 1.0;
        private static double _droneEnergyTransitMultiplier = 1.0;
        /// <summary>
        /// Each per-meter, take-off, max-speed and per-warp field is a derived value equal to its
        /// Base constant times its multiplier. For example, the default 20000.0 is
        /// BaseDroneEnergyPerMeter * 1.0.
        /// </summary>
        private static double _droneEnergyPerMeter = 20000.0;
        private static double _droneEnergyTakeOffMultiplier = 1.0;
        private static double _droneTakeOffEnergy = 800000.0;
        private static double _droneRampDistance = 25.0;
        private static double _shipEnergyTransitCostMultiplier = 1.0;
        private static double _shipEnergyPerMeter = 30.0;
        private static double _shipEnergyMaxSpeedMultiplier = 1.0;
        private static double _shipEnergyForMaxSpeed = 200000.0;
        private static double _shipEnergyWarpMultiplier = 1.0;
        private static double _shipEnergyPerWarp = 1.0e8;
        private static double _shipEnergyTakeOffMultiplier = 1.0;
        private static double _shipEnergyTakeOff = 6.0e6;
        /// <summary>
        /// The pad-leg seconds and the ramp distances are stored and returned exactly as
        /// configured, with no base constant or scaling in this class.
        /// </summary>
        private static double _shipPadLegSeconds = 0.0;
        private static double _shipFarPadLegSeconds = 0.0;
        private static double _shipProximityRampDistance = 1000.0;

        private static double _rocketSpeedMultiplier = 1.0;
        private static double _solarSailBulletSpeedMultiplier = 1.0;

        private static double _localStarFlareMultiplier = 1.0;
        private static double _distantStarFlareMultiplier = 1.0;

        public static double WalkSpeedMultiplier => Volatile.Read(ref _walkSpeedMultiplier);
        public static double WalkSpeedUpgradeMultiplier => Volatile.Read(ref _walkSpeedUpgradeMultiplier);
        public static double CruiseMaxSpeedMultiplier => Volatile.Read(ref _cruiseMaxSpeedMultiplier);

        public static double CruiseAccelerationEnergyCostMultiplier =>
            Volatile.Read(ref _cruiseAccelerationEnergyCostMultiplier);

        public static double CruiseAccelerationRateMultiplier =>
            Volatile.Read(ref _cruiseAccelerationRateMultiplier);

        /// <summary>
        /// The field keeps full double precision, and the value is cast to float on every read. The
        /// two flare getters work the same way.
        /// </summary>
        public static float FlightSpeedMultiplier => (float)Volatile.Read(ref _flightSpeedMultiplier);
        public static double WalkEnergyCostMultiplier => Volatile.Read(ref _walkEnergyCostMultiplier);
        public static double JumpSpeedMultiplier => Volatile.Read(ref _jumpSpeedMultiplier);
        public static double JumpEnergyMultiplier => Volatile.Read(ref _jumpEnergyMultiplier);
        public static double WarpMaxSpeedMultiplier => Volatile.Read(ref _warpMaxSpeedMultiplier);

        public static double WarpKeepingConsumptionMultiplier =>
            Volatile.Read(ref _warpKeepingConsumptionMultiplier);

        public static double WarpStartPowerConsumptionMultiplier =>
            Volatile.Read(ref _warpStartPowerConsumptionMultiplier);

        public static double DroneTravelSpeedMultiplier => Volatile.Read(ref _droneTravelSpeedMultiplier);
        public static double ShipCruiseSpeedMultiplier => Volatile.Read(ref _shipCruiseSpeedMultiplier);
        public static double ShipWarpSpeedMultiplier => Volatile.Read(ref _shipWarpSpeedMultiplier);
        /// <summary>The configured approach speed in m/s (approchSpeed); VesselProfile derives the approach from it.</summary>
        public static double ShipApproachSpeed => Volatile.Read(ref _shipApproachSpeed);

        public static double DroneTaxiRate => Volatile.Read(ref _droneTaxiRate);
        public static double DroneEnergyPerMeter => Volatile.Read(ref _droneEnergyPerMeter);
        public static double DroneTakeOffEnergy => Volatile.Read(ref _droneTakeOffEnergy);
        public static double DroneRampDistance => Volatile.Read(ref _droneRampDistance);

        public static double ShipEnergyPerMeter => Volatile.Read(ref _shipEnergyPerMeter);
        public static double ShipEnergyForMaxSpeed => Volatile.Read(ref _shipEnergyForMaxSpeed);
        public static double ShipEnergyPerWarp => Volatile.Read(ref _shipEnergyPerWarp);
        public static double ShipEnergyTakeOff => Volatile.Read(ref _shipEnergyTakeOff);
        public static double ShipPadLegSeconds => Volatile.Read(ref _shipPadLegSeconds);
        public static double ShipFarPadLegSeconds => Volatile.Read(ref _shipFarPadLegSeconds);
        public static double ShipProximityRampDistance => Volatile.Read(ref _shipProximityRampDistance);

        public static double RocketSpeedMultiplier => Volatile.Read(ref _rocketSpeedMultiplier);

        public static double SolarSailBulletSpeedMultiplier =>
            Volatile.Read(ref _solarSailBulletSpeedMultiplier);

        public static float LocalStarFlareMultiplier => (float)Volatile.Read(ref _localStarFlareMultiplier);
        public static float DistantStarFlareMultiplier => (float)Volatile.Read(ref _distantStarFlareMultiplier);

        public static void SetWalkSpeedMultiplier(double value) => Volatile.Write(ref _walkSpeedMultiplier, value);

        public static void SetLocalStarFlareMultiplier(double value) =>
            Volatile.Write(ref _localStarFlareMultiplier, value);

        public static void SetDistantStarFlareMultiplier(double value) =>
            Volatile.Write(ref _distantStarFlareMultiplier, value);

        public static void SetRocketSpeedMultiplier(double value) =>
            Volatile.Write(ref _rocketSpeedMultiplier, value);

        public static void SetSolarSailBulletSpeedMultiplier(double value) =>
            Volatile.Write(ref _solarSailBulletSpeedMultiplier, value);

        /// <summary>
        /// The walk-upgrade, cruise max-speed, warp max-speed and flight setters also raise
        /// _techTextDirty. The next ApplyMechaStats call then rebuilds the tech-tree node text once
        /// the refresh interval has passed.
        /// </summary>
        public static void SetWalkSpeedUpgradeMultiplier(double value)
        {
            Volatile.Write(ref _walkSpeedUpgradeMultiplier, value);
            _techTextDirty = true;
        }

        public static void SetCruiseMaxSpeedMultiplier(double value)
        {
            Volatile.Write(ref _cruiseMaxSpeedMultiplier, value);
            _techTextDirty = true;
        }

        public static void SetWarpMaxSpeedMultiplier(double value)
        {
            Volatile.Write(ref _warpMaxSpeedMultiplier, value);
            _techTextDirty = true;
        }

        public static void SetWalkEnergyCostMultiplier(double value) =>
            Volatile.Write(ref _walkEnergyCostMultiplier, value);

        public static void SetJumpSpeedMultiplier(double value) => Volatile.Write(ref _jumpSpeedMultiplier, value);
        public static void SetJumpEnergyMultiplier(double value) => Volatile.Write(ref _jumpEnergyMultiplier, value);

        public static void SetCruiseAccelerationEnergyCostMultiplier(double value) =>
            Volatile.Write(ref _cruiseAccelerationEnergyCostMultiplier, value);

        public static void SetCruiseAccelerationRateMultiplier(double value) =>
            Volatile.Write(ref _cruiseAccelerationRateMultiplier, value);

        public static void SetFlightSpeedMultiplier(double value)
        {
            Volatile.Write(ref _flightSpeedMultiplier, value);
            _techTextDirty = true;
        }

        public static void SetWarpKeepingConsumptionMultiplier(double value) =>
            Volatile.Write(ref _warpKeepingConsumptionMultiplier, value);

        public static void SetWarpStartPowerConsumptionMultiplier(double value) =>
            Volatile.Write(ref _warpStartPowerConsumptionMultiplier, value);

        public static void SetDroneTravelSpeedMultiplier(double value) =>
            Volatile.Write(ref _droneTravelSpeedMultiplier, value);

        public static void SetShipCruiseSpeedMultiplier(double value) =>
            Volatile.Write(ref _shipCruiseSpeedMultiplier, value);

        public static void SetShipWarpSpeedMultiplier(double value) =>
            Volatile.Write(ref _shipWarpSpeedMultiplier, value);

        public static void SetShipApproachSpeed(double value) => Volatile.Write(ref _shipApproachSpeed, value);

        // These drone/ship-energy setters each maintain a configured
        // value AND a derived runtime value (rate = speed / 8; energy-per-meter
        // = base * multiplier), so both are updated in one call.
        public static void SetDroneTaxiSpeed(double value)
        {
            Volatile.Write(ref _droneTaxiSpeed, value);
            // The derived rate is the speed divided by 8. For example, 16 gives 2.0, the default 8
            // gives 1.0 and 4 gives 0.5. The rate is only derived here, so setting the speed is
            // the only way to change it.
            Volatile.Write(ref _droneTaxiRate, value / 8.0);
        }

        public static void SetDroneEnergyTransitMultiplier(double value)
        {
            Volatile.Write(ref _droneEnergyTransitMultiplier, value);
            // The per-meter energy is rebuilt from the constant, not from its previous value, so
            // repeated calls never compound. For example, 0.5 gives 20000 * 0.5 = 10000.
            Volatile.Write(ref _droneEnergyPerMeter, BaseDroneEnergyPerMeter * value);
        }

        public static void SetDroneEnergyTakeOffMultiplier(double value)
        {
            Volatile.Write(ref _droneEnergyTakeOffMultiplier, value);
            Volatile.Write(ref _droneTakeOffEnergy, BaseDroneTakeOffEnergy * value);
        }

        public static void SetDroneRampDistance(double value) => Volatile.Write(ref _droneRampDistance, value);

        public static void SetShipEnergyTransitCostMultiplier(double value)
        {
            Volatile.Write(ref _shipEnergyTransitCostMultiplier, value);
            // This works the same way as the drone setters. For example, a multiplier of 2.0 gives
            // 30 * 2.0 = 60 energy per meter.
            Volatile.Write(ref _shipEnergyPerMeter, BaseShipEnergyPerMeter * value);
        }

        public static void SetShipEnergyMaxSpeedMultiplier(double value)
        {
            Volatile.Write(ref _shipEnergyMaxSpeedMultiplier, value);
            Volatile.Write(ref _shipEnergyForMaxSpeed, BaseShipEnergyForMaxSpeed * value);
        }

        public static void SetShipEnergyWarpMultiplier(double value)
        {
            Volatile.Write(ref _shipEnergyWarpMultiplier, value);
            // For example, 0.25 gives 1.0e8 * 0.25 = 2.5e7 energy per warp.
            Volatile.Write(ref _shipEnergyPerWarp, BaseShipEnergyPerWarp * value);
        }

        public static void SetShipEnergyTakeOffMultiplier(double value)
        {
            Volatile.Write(ref _shipEnergyTakeOffMultiplier, value);
            Volatile.Write(ref _shipEnergyTakeOff, BaseShipEnergyTakeOff * value);
        }

        public static void SetShipPadLegSeconds(double value) => Volatile.Write(ref _shipPadLegSeconds, value);
        public static void SetShipFarPadLegSeconds(double value) => Volatile.Write(ref _shipFarPadLegSeconds, value);
        public static void SetShipProximityRampDistance(double value) =>
            Volatile.Write(ref _shipProximityRampDistance, value);

        // ---- Base constants ----
        internal const double BaseWalkSpeed = 5.0;

        // Walk-speed tech IDs. Each unlocked tech adds
        // (techUnlockValue * walkSpeedUpgradeMultiplier) to the walk-speed sum.
        private const int FirstWalkTechId = 2201;
        /// <summary>
        /// ComputeWalkSpeed checks every id from the first to the last, inclusive, so eight tech
        /// ids can add to the walk speed.
        /// </summary>
        private const int LastWalkTechId = 2208;

        internal const double BaseWalkPower = 15000.0;
        internal const double BaseJumpEnergy = 25000.0;
        internal const double BaseJumpSpeed = 32.0;
        internal const double BaseThrustPowerPerAcc = 24000.0;

        internal const double BaseWarpStartPowerPerSpeed = 1600.0;
        internal const double BaseWarpKeepingPowerPerSpeed = 100.0;

        internal const double BaseDroneSpeed = 8.0;
        internal const double BaseShipCruiseSpeed = 400.0;
        internal const double BaseShipWarpSpeed = 400000.0;
        internal const double BaseDroneEnergyPerMeter = 20000.0;
        internal const double BaseDroneTakeOffEnergy = 800000.0;
        internal const double ShipDockingLegMeters = 12.0;
        internal const double BaseShipEnergyPerMeter = 30.0;
        internal const double BaseShipEnergyForMaxSpeed = 200000.0;
        internal const double BaseShipEnergyPerWarp = 100000000.0;
        internal const double BaseShipEnergyTakeOff = 6000000.0;

        private const double BaseSailSpeed = 1000.0;
        private const double BaseWarpSpeed = 1000000.0;

        // Tech that unlocks the sailing-speed contribution. Its UnlockValues[0]
        // is added to `maxSailSpeed`, scaled by the cruise multiplier.
        private const int SailTechId = 2903;

        // Warp-speed techs: the first adds a one-time increment when unlocked,
        // the last adds a per-level increment above the level baseline.
        private const int FirstWarpTechId = 2905;
        /// <summary>
        /// Unlike the walk range, these two ids play different roles in ComputeWarpSpeed, so no
        /// loop runs between them.
        /// </summary>
        private const int LastWarpTechId = 2906;

        /// <summary>
        /// WarpTechIncrementFor turns each unlock unit of a warp tech into 40000 speed units before
        /// the warp multiplier is applied.
        /// </summary>
        private const double WarpSpeedUnitScale = 40000.0;
        /// <summary>
        /// Levels of LastWarpTechId at or below 6 add nothing. Each level above 6 adds one
        /// per-level increment.
        /// </summary>
        private const int WarpLevelBaseline = 6;

        // Fallbacks in case unlock-value lookups fail.
        private const double FallbackWarpTechUnits = 3.0;
        /// <summary>
        /// An unresolved walk tech adds nothing. An unresolved warp tech still counts as 3 units,
        /// which is 120000 at multiplier 1.0. The sail calculation falls back to BaseSailSpeed
        /// instead.
        /// </summary>
        private const double FallbackWalkTechUnits = 0.0;

        // Whether the techtree text should be re-rendered. Set when any
        // tech-scaling multiplier changes.
        private static volatile bool _techTextDirty;

        /// <summary>
        /// One-shot guard for LogTechMetadataOnce. Once set, it is never cleared.
        /// </summary>
        private static bool _techMetadataLogged;

        // Minimum interval between techtree text rebuilds.
        private const float TechRefreshInterval = 0.25f;
        /// <summary>
        /// Holds the Time.realtimeSinceStartup value of the last rebuild. Because it starts at 0,
        /// the first rebuild can happen only 0.25 s or more after startup.
        /// </summary>
        private static float _lastTechRefresh;

        /// <summary>
        /// Follows UIRoot, then uiGame, then techTree, and returns quietly if any of them is null,
        /// such as before the game UI exists. Any exception is logged and swallowed, so a failed
        /// refresh never escapes into ApplyMechaStats.
        /// </summary>
        private static void RefreshTechTreeText()
        {
            try
            {
                var uiRoot = UIRoot.instance;
                var uiGame = uiRoot != null ? uiRoot.uiGame : null;
                var techTree = uiGame != null ? uiGame.techTree : null;
                if (techTree == null)
                {
                    return;
                }

                // Passing true includes inactive children, so nodes that are hidden at the moment
                // also get their text rebuilt.
                var nodes = techTree.GetComponentsInChildren<UITechNode>(true);
                if (nodes == null)
                {
                    return;
                }

                for (var i = 0; i < nodes.Length; i++)
                {
                    var node = nodes[i];
                    // Nodes that are null or already flagged destroyed are skipped, so
                    // UpdateInfoComplete runs only on live nodes.
                    if (node == null || node.destroyed)
                    {
                        continue;
                    }

                    node.UpdateInfoComplete();
                }
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
            }
        }

        // ---- Public read accessors ----
        public static double SailSpeedBase => BaseSailSpeed * CruiseMaxSpeedMultiplier;
        /// <summary>
        /// Both bases are multiplier-scaled at read time. For example, a cruise multiplier of 1.5
        /// gives a sail base of 1500, and a warp multiplier of 2.0 gives a warp base of 2e6.
        /// </summary>
        public static double WarpSpeedBase => BaseWarpSpeed * WarpMaxSpeedMultiplier;

        /// <summary>
        /// Warp-speed increment for a given warp tech id. Resolved live from
        /// the tech tree; falls back to <see cref="FallbackWarpTechUnits"/>
        /// when the tech can't be looked up.
        /// </summary>
        public static double WarpTechIncrementFor(int techId)
        {
            // The increment is multiplier × units × 40000. With multiplier 1.0 and a failed lookup
            // it is 1.0 × 3 × 40000 = 120000, and with multiplier 2.0 and 5 units it is 400000.
            var baseUnits = ResolveTechUnlockUnits(techId, FallbackWarpTechUnits);
            return WarpMaxSpeedMultiplier * baseUnits * WarpSpeedUnitScale;
        }

        /// <summary>
        /// Shortcut for the one-time increment of the first warp tech.
        /// </summary>
        public static double WarpTechIncrement => WarpTechIncrementFor(FirstWarpTechId);

        // ---- Lifecycle ----
        public static void Init()
        {
            // Resolve all multipliers up-front so the speed helpers and every
            // downstream patch see the same snapshot at startup.
            SetWalkSpeedMultiplier(DSP_Config.Mecha_LAND_CONFIG.WalkSpeedMultiplier.Value);
            // Each config entry's Value is read once here. A later config change reaches the
            // runtime only if the matching setter is called again. Because several of these
            // setters raise _techTextDirty, Init also schedules a tech-text rebuild.
            SetWalkSpeedUpgradeMultiplier(DSP_Config.Mecha_LAND_CONFIG.WalkSpeedUpgrageMultiplier.Value);
            SetWalkEnergyCostMultiplier(DSP_Config.Mecha_LAND_CONFIG.WalkEnergyCostMultiplier.Value);
            SetJumpSpeedMultiplier(DSP_Config.Mecha_LAND_CONFIG.JumpSpeedMultiplier.Value);
            SetJumpEnergyMultiplier(DSP_Config.Mecha_LAND_CONFIG.JumpEnergyMultiplier.Value);
            SetFlightSpeedMultiplier(DSP_Config.Mecha_LAND_CONFIG.FlightSpeedMultiplier.Value);

            SetCruiseMaxSpeedMultiplier(DSP_Config.Mecha_CRUISE_CONFIG.CruiseMaxSpeedMultiplier.Value);
            SetCruiseAccelerationRateMultiplier(
                DSP_Config.Mecha_CRUISE_CONFIG.CruiseAccelerationRateMultiplier.Value);
            SetCruiseAccelerationEnergyCostMultiplier(
                DSP_Config.Mecha_CRUISE_CONFIG.CruiseAccelerationEnergyCostMultiplier.Value);

            SetWarpMaxSpeedMultiplier(DSP_Config.Mecha_WARP_CONFIG.maxWarpSpeedMultiplier.Value);
            SetWarpKeepingConsumptionMultiplier(
                DSP_Config.Mecha_WARP_CONFIG.warpKeepingConsumptionMultiplier.Value);
            SetWarpStartPowerConsumptionMultiplier(
                DSP_Config.Mecha_WARP_CONFIG.warpStartPowerConsumptionMultiplier.Value);

            SetRocketSpeedMultiplier(DSP_Config.DysonSphere_CONFIG.RocketSpeedMutliplier.Value);
            SetSolarSailBulletSpeedMultiplier(
                DSP_Config.DysonSphere_CONFIG.SolarSailBulletSpeedMutliplier.Value);

            SetLocalStarFlareMultiplier(DSP_Config.StarData_CONFIG.local_star_flare_multiplier.Value);
            SetDistantStarFlareMultiplier(DSP_Config.StarData_CONFIG.distant_flare_multiplier.Value);

            SetDroneTravelSpeedMultiplier(
                DSP_Config.Logistic_DRONE_CONFIG.DroneTravelSpeedMutliplier.Value);
            // Besides storing the speed, this sets the derived taxi rate. Each derived value
            // depends only on its own argument and a constant, so the order of these calls does
            // not matter.
            SetDroneTaxiSpeed(DSP_Config.Logistic_DRONE_CONFIG.DroneTaxiSpeed.Value);
            SetDroneEnergyTransitMultiplier(
                DSP_Config.Logistic_DRONE_CONFIG.DroneEnergyTransitMultiplier.Value);
            SetDroneEnergyTakeOffMultiplier(
                DSP_Config.Logistic_DRONE_CONFIG.DroneEnergyTakeOffMultiplier.Value);
            SetDroneRampDistance(DSP_Config.Logistic_DRONE_CONFIG.DroneRampDistance.Value);

            // These setters rebuild the ship energy values from their Base constants. Calling one
            // again with the same multiplier gives the same result.
            SetShipEnergyTransitCostMultiplier(
                DSP_Config.Logistic_SHIP_CONFIG.ShipEneregyTransitCostMultiplier.Value);
            SetShipEnergyMaxSpeedMultiplier(
                DSP_Config.Logistic_SHIP_CONFIG.ShipEnergyMaxSpeedMultiplier.Value);
            SetShipEnergyWarpMultiplier(DSP_Config.Logistic_SHIP_CONFIG.ShipEnergyWarpMultiplier.Value);
            SetShipEnergyTakeOffMultiplier(
                DSP_Config.Logistic_SHIP_CONFIG.ShipEnergyTakeOffMultiplier.Value);

            SetShipCruiseSpeedMultiplier(DSP_Config.Logistic_SHIP_CONFIG.ShipCruiseSpeedMultiplier.Value);
            SetShipWarpSpeedMultiplier(DSP_Config.Logistic_SHIP_CONFIG.ShipWarpSpeedMultiplier.Value);
            SetShipApproachSpeed(DSP_Config.Logistic_SHIP_CONFIG.approchSpeed.Value);
            SetShipPadLegSeconds(DSP_Config.Logistic_SHIP_CONFIG.ShipPadLegSeconds.Value);
            SetShipFarPadLegSeconds(DSP_Config.Logistic_SHIP_CONFIG.ShipFarPadLegSeconds.Value);
            SetShipProximityRampDistance(DSP_Config.Logistic_SHIP_CONFIG.ShipProximityRampDistance.Value);
        }

        // ---- Pure speed calculations ----
        // These sum per-tech contributions using unlock values resolved from
        // LDB.techs, then apply the multiplier on top. No side effects.
        public static float ComputeWalkSpeed(GameHistoryData history)
        {
            // Without history, or without techStates, upgrades are ignored and only the scaled
            // base is returned. For example, a multiplier of 1.2 gives 5 × 1.2 = 6.
            if (history == null)
            {
                return (float)(BaseWalkSpeed * WalkSpeedMultiplier);
            }

            var walkSpeed = BaseWalkSpeed * WalkSpeedMultiplier;

            if (history.techStates == null)
            {
                return (float)walkSpeed;
            }

            for (var techId = FirstWalkTechId; techId <= LastWalkTechId; techId++)
            {
                // TryGetValue makes a missing tech count as locked, so absent entries add nothing.
                if (history.techStates.TryGetValue(techId, out var state) && state.unlocked)
                {
                    // For example, suppose the walk multiplier is 1.0, the upgrade multiplier is
                    // 2.0 and two walk techs are unlocked, each with UnlockValues[0] = 1. The
                    // result is 5 + 1 × 2 + 1 × 2 = 9.
                    walkSpeed += ResolveTechUnlockUnits(techId, FallbackWalkTechUnits) *
                                 WalkSpeedUpgradeMultiplier;
                }
            }

            // The sum is kept in double and narrowed to float only once, after every contribution
            // has been added.
            var computed = (float)walkSpeed;
            if (DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug(
                    "[SCT] walkSpeed computed=" + computed.ToString(CultureInfo.InvariantCulture));
            }

            return computed;
        }

        // Sail speed: the per-tech addition is gated on the sail tech being
        // unlocked; the multiplier wraps the contribution.
        public static float ComputeSailSpeed(GameHistoryData history)
        {
            // A null history or null techStates leaves unlocked false, so the result is just the
            // scaled base.
            var sailSpeed = SailSpeedBase;
            var unlocked = false;
            if (history != null && history.techStates != null)
            {
                unlocked = history.techStates.TryGetValue(SailTechId, out var state) && state.unlocked;
            }

            if (unlocked)
            {
                // The tech contribution is scaled by the same cruise multiplier as the base. For
                // example, with multiplier 2.0 and a failed lookup, the result is 1000 × 2 + 1000
                // × 2 = 4000.
                sailSpeed += ResolveTechUnlockUnits(SailTechId, BaseSailSpeed) * CruiseMaxSpeedMultiplier;
            }

            var computed = (float)sailSpeed;
            if (DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug(
                    "[SCT] sailSpeed computed=" + computed.ToString(CultureInfo.InvariantCulture));
            }

            return computed;
        }

        // Warp speed: the warp-speed base, then
        //   1) FirstWarpTechId — one increment if unlocked
        //   2) LastWarpTechId — one increment per level above the baseline,
        //      plus one more if unlocked
        public static float ComputeWarpSpeed(GameHistoryData history)
        {
            var warpSpeed = WarpSpeedBase;
            if (history != null && history.techStates != null)
            {
                if (history.techStates.TryGetValue(FirstWarpTechId, out var firstState) &&
                    firstState.unlocked)
                {
                    warpSpeed += WarpTechIncrementFor(FirstWarpTechId);
                }

                // The per-level part is added whenever an entry exists, even if the tech is
                // locked. The unlocked bonus is added on top of it.
                if (history.techStates.TryGetValue(LastWarpTechId, out var lastState))
                {
                    var perLevelIncrement = WarpTechIncrementFor(LastWarpTechId);
                    // Math.Max keeps levels below the baseline from subtracting speed. For
                    // example, at multiplier 1.0 with both lookups failing, the first tech
                    // unlocked and the last tech unlocked at curLevel 8, the result is 1e6 +
                    // 120000 + 120000 × 2 + 120000 = 1,480,000.
                    warpSpeed += perLevelIncrement * Math.Max(0, lastState.curLevel - WarpLevelBaseline);
                    if (lastState.unlocked)
                    {
                        warpSpeed += perLevelIncrement;
                    }
                }
            }

            var computed = (float)warpSpeed;
            if (DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug(
                    "[SCT] warpSpeed computed=" + computed.ToString(CultureInfo.InvariantCulture));
            }

            return computed;
        }

        /// <summary>
        /// Every stat is rebuilt from base constants and the current multipliers, not from the
        /// mech's present values, so repeated calls never compound. If history, the player or the
        /// mech is missing, the method returns before touching anything, including the tech-text
        /// flag.
        /// </summary>
        public static void ApplyMechaStats()
        {
            var history = GameMain.history;
            var player = GameMain.mainPlayer;
            if (history == null || player == null || player.mecha == null)
            {
                return;
            }

            var mecha = player.mecha;
            var walkSpeed = ComputeWalkSpeed(history);
            var sailSpeed = ComputeSailSpeed(history);
            var warpSpeed = ComputeWarpSpeed(history);

            // Each energy cost is the base times its multiplier. For example, a walk cost
            // multiplier of 0.5 gives 15000 × 0.5 = 7500.
            var walkPower = BaseWalkPower * WalkEnergyCostMultiplier;
            var jumpEnergy = BaseJumpEnergy * JumpEnergyMultiplier;
            var jumpSpeed = (float)(BaseJumpSpeed * JumpSpeedMultiplier);
            var thrustPowerPerAcc = BaseThrustPowerPerAcc * CruiseAccelerationEnergyCostMultiplier;
            var warpStartPowerPerSpeed = BaseWarpStartPowerPerSpeed * WarpStartPowerConsumptionMultiplier;
            var warpKeepingPowerPerSpeed = BaseWarpKeepingPowerPerSpeed * WarpKeepingConsumptionMultiplier;

            // These assignments replace whatever values the game last stored in these mech fields.
            mecha.walkSpeed = walkSpeed;
            mecha.jumpSpeed = jumpSpeed;
            mecha.maxSailSpeed = sailSpeed;
            mecha.maxWarpSpeed = warpSpeed;
            mecha.walkPower = walkPower;
            mecha.jumpEnergy = jumpEnergy;
            mecha.thrustPowerPerAcc = thrustPowerPerAcc;
            mecha.warpStartPowerPerSpeed = warpStartPowerPerSpeed;
            mecha.warpKeepingPowerPerSpeed = warpKeepingPowerPerSpeed;

            if (DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug(
                    "[SCT] apply mecha walk=" + walkSpeed.ToString(CultureInfo.InvariantCulture) +
                    " sail=" + sailSpeed.ToString(CultureInfo.InvariantCulture) +
                    " warp=" + warpSpeed.ToString(CultureInfo.InvariantCulture) +
                    " walkPower=" + walkPower.ToString(CultureInfo.InvariantCulture) +
                    " jumpEnergy=" + jumpEnergy.ToString(CultureInfo.InvariantCulture) +
                    " jumpSpeed=" + jumpSpeed.ToString(CultureInfo.InvariantCulture) +
                    " thrust=" + thrustPowerPerAcc.ToString(CultureInfo.InvariantCulture) +
                    " warpStart=" + warpStartPowerPerSpeed.ToString(CultureInfo.InvariantCulture) +
                    " warpKeep=" + warpKeepingPowerPerSpeed.ToString(CultureInfo.InvariantCulture));
            }

            // Does nothing unless DEBUG is on, and after the first successful entry it never runs
            // again.
            LogTechMetadataOnce(history);

            // Keep the techtree's displayed upgrade strings in sync with the
            // live multipliers, rebuilding at most once per refresh interval.
            if (_techTextDirty)
            {
                // If less than 0.25 s has passed since the last rebuild, the flag stays set, and a
                // later call performs the rebuild.
                var now = Time.realtimeSinceStartup;
                if (now - _lastTechRefresh >= TechRefreshInterval)
                {
                    // The flag is cleared before the rebuild, so a setter that raises it during
                    // the rebuild schedules another one. Because RefreshTechTreeText catches its
                    // own exceptions, a rebuild that fails is not retried.
                    _techTextDirty = false;
                    _lastTechRefresh = now;
                    RefreshTechTreeText();
                }
            }
        }

        /// <summary>
        /// Writes only the three logistics speeds into history and returns at once on null. The
        /// taxi, energy and timing values are not applied here; they are read through their
        /// getters.
        /// </summary>
        public static void ApplyLogisticsStats(GameHistoryData history)
        {
            if (history == null)
            {
                return;
            }

            // Each speed is its base times its multiplier. For example, a drone multiplier of 2.0
            // gives 8 × 2 = 16, and a ship warp multiplier of 0.5 gives 400000 × 0.5 = 200000.
            var droneSpeed = (float)(BaseDroneSpeed * DroneTravelSpeedMultiplier);
            var shipCruiseSpeed = (float)(BaseShipCruiseSpeed * ShipCruiseSpeedMultiplier);
            var shipWarpSpeed = (float)(BaseShipWarpSpeed * ShipWarpSpeedMultiplier);

            history.logisticDroneSpeed = droneSpeed;
            history.logisticShipSailSpeed = shipCruiseSpeed;
            history.logisticShipWarpSpeed = shipWarpSpeed;

            if (DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug(
                    "[SCT] apply logistics drone=" + droneSpeed.ToString(CultureInfo.InvariantCulture) +
                    " sail=" + shipCruiseSpeed.ToString(CultureInfo.InvariantCulture) +
                    " warp=" + shipWarpSpeed.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Convenience overload that uses the current game's history.
        /// </summary>
        public static void ApplyLogisticsStats() => ApplyLogisticsStats(GameMain.history);

        /// <summary>
        /// Reads TechProto.UnlockValues[0] from the live tech tree.
        /// Returns the supplied default on any lookup failure.
        /// </summary>
        private static double ResolveTechUnlockUnits(int techId, double fallback)
        {
            // Only the first unlock value is used. A missing tech table, a missing tech, a null
            // array, an empty array or any exception all return the caller's fallback. Exception
            // messages are logged only when DEBUG is on.
            try
            {
                if (LDB.techs == null)
                {
                    return fallback;
                }

                var tech = LDB.techs.Select(techId);
                if (tech == null || tech.UnlockValues == null || tech.UnlockValues.Length == 0)
                {
                    return fallback;
                }

                return tech.UnlockValues[0];
            }
            catch (Exception exception)
            {
                if (DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug(
                        "[SCT] tech " + techId.ToString(CultureInfo.InvariantCulture) +
                        " lookup failed: " + exception.Message);
                }

                return fallback;
            }
        }

        // Diagnostic: tech ids whose metadata is logged once in debug mode:
        // walk-speed 2201–2208, sail 2903, warp 2905–2906.
        private static readonly int[] TechMetadataIds =
        {
            2201, 2202, 2203, 2204, 2205, 2206, 2207, 2208, 2903, 2905, 2906
        };

        private static void LogTechMetadataOnce(GameHistoryData history)
        {
            // The guard flag is set only when DEBUG is on. If DEBUG is off, the flag stays false,
            // so the log can still be written later once DEBUG is on.
            if (_techMetadataLogged || !DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
            {
                return;
            }

            // The flag is set before the loop, so the metadata is logged at most once per run,
            // even if every entry fails.
            _techMetadataLogged = true;
            foreach (var techId in TechMetadataIds)
            {
                var id = techId.ToString(CultureInfo.InvariantCulture);
                // Each tech has its own try block, so one failing lookup is logged and the
                // remaining ids are still reported.
                try
                {
                    var tech = LDB.techs == null ? null : LDB.techs.Select(techId);
                    if (tech == null)
                    {
                        DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo(
                            "[SCT] tech " + id + " unavailable");
                        continue;
                    }

                    // Here an empty or missing unlock array logs 0.0 rather than the fallbacks the
                    // speed calculations use, so the log shows the raw tech data.
                    var unlock0 = tech.UnlockValues != null && tech.UnlockValues.Length != 0
                        ? tech.UnlockValues[0]
                        : 0.0;

                    var unlocked = false;
                    if (history != null && history.techStates != null)
                    {
                        unlocked = history.techStates.TryGetValue(techId, out var state) && state.unlocked;
                    }

                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo(
                        "[SCT] tech " + id +
                        " level=" + tech.Level.ToString(CultureInfo.InvariantCulture) +
                        " maxLevel=" + tech.MaxLevel.ToString(CultureInfo.InvariantCulture) +
                        " unlock0=" + unlock0.ToString(CultureInfo.InvariantCulture) +
                        " unlocked=" + unlocked.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception exception)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo(
                        "[SCT] tech " + id + " unavailable (" + exception.GetType().Name + ")");
                }
            }
        }
    }
}
