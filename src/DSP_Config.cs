/*
 * The plug-in's settings. Init binds one BepInEx entry per setting, grouped in one nested class per
 * .cfg section; SettingsRegistry finds them by reflecting over these nested classes, and
 * TweakRuntime and the patches read their values. Each number has a NonFiniteRejectingRange, so a
 * value outside its range is clamped and NaN or an infinity falls back to the last good value. Each
 * key ends in " (Vanilla <default>)", which the settings screens cut off for their labels.
 */
using BepInEx.Configuration;
using DSP_Speed_and_Consumption_Tweaks.Settings;

namespace DSP_Speed_and_Consumption_Tweaks
{
    /// <summary>
    /// Every field stays null until Init assigns it, so reading any entry's Value before Init has
    /// run throws a NullReferenceException. Init must therefore run once, with the plug-in's
    /// ConfigFile, before TweakRuntime, the patches or SettingsRegistry touch these classes.
    /// </summary>
    public static class DSP_Config
    {
        /// <summary>
        /// Each nested class name is the same string Init passes as its section, so the class that
        /// holds an entry and the .cfg section it is written under always agree. Renaming one
        /// without the other splits them.
        /// </summary>
        public static class Mecha_LAND_CONFIG
        {
            public static ConfigEntry<double> WalkSpeedMultiplier;
            public static ConfigEntry<double> WalkSpeedUpgrageMultiplier;
            public static ConfigEntry<double> WalkEnergyCostMultiplier;
            public static ConfigEntry<double> JumpSpeedMultiplier;
            public static ConfigEntry<double> JumpEnergyMultiplier;
            public static ConfigEntry<double> FlightSpeedMultiplier;
            public static ConfigEntry<double> FlightTakeoffEnergyCostMultiplier;
            public static ConfigEntry<double> FlightEnergyCostMultiplier;
        }

        public static class Mecha_CRUISE_CONFIG
        {
            public static ConfigEntry<double> CruiseMaxSpeedMultiplier;
            public static ConfigEntry<double> CruiseAccelerationRateMultiplier;
            public static ConfigEntry<double> CruiseAccelerationEnergyCostMultiplier;
        }

        public static class Mecha_WARP_CONFIG
        {
            public static ConfigEntry<double> maxWarpSpeedMultiplier;
            public static ConfigEntry<double> warpStartPowerConsumptionMultiplier;
            public static ConfigEntry<double> warpKeepingConsumptionMultiplier;
        }

        public static class DysonSphere_CONFIG
        {
            public static ConfigEntry<double> RocketSpeedMutliplier;
            public static ConfigEntry<double> SolarSailBulletSpeedMutliplier;
        }

        public static class StarData_CONFIG
        {
            public static ConfigEntry<double> local_star_flare_multiplier;
            public static ConfigEntry<double> distant_flare_multiplier;
        }

        /// <summary>
        /// In this section only DroneTaxiSpeed and DroneRampDistance are absolute values, in m/s
        /// and meters. The other three are multipliers around 1.0.
        /// </summary>
        public static class Logistic_DRONE_CONFIG
        {
            public static ConfigEntry<double> DroneTravelSpeedMutliplier;
            /// <summary>
            /// An absolute speed in m/s, not a multiplier. Its key is "Drone taxi speed (Vanilla
            /// 8)", so the label left after the suffix is cut off is "Drone taxi speed", which is
            /// the row text the example's options page looks up.
            /// </summary>
            public static ConfigEntry<double> DroneTaxiSpeed;
            public static ConfigEntry<double> DroneEnergyTransitMultiplier;
            public static ConfigEntry<double> DroneEnergyTakeOffMultiplier;
            public static ConfigEntry<double> DroneRampDistance;
        }

        /// <summary>
        /// This section mixes multipliers with absolute settings: approchSpeed in m/s, the two
        /// pad-leg times in seconds and the proximity ramp in meters.
        /// </summary>
        public static class Logistic_SHIP_CONFIG
        {
            public static ConfigEntry<double> ShipCruiseSpeedMultiplier;
            public static ConfigEntry<double> ShipWarpSpeedMultiplier;
            public static ConfigEntry<double> approchSpeed;
            public static ConfigEntry<double> ShipEneregyTransitCostMultiplier;
            public static ConfigEntry<double> ShipEnergyMaxSpeedMultiplier;
            public static ConfigEntry<double> ShipEnergyWarpMultiplier;
            public static ConfigEntry<double> ShipEnergyTakeOffMultiplier;
            /// <summary>
            /// A zero here is a meaningful value, not an empty one. It is both the default and the
            /// bottom of the 0–60 range, and it keeps the game's own pad-leg rate.
            /// </summary>
            public static ConfigEntry<double> ShipPadLegSeconds;
            public static ConfigEntry<double> ShipFarPadLegSeconds;
            public static ConfigEntry<double> ShipProximityRampDistance;
        }

        public static class Dark_Fog_CONFIG
        {
            public static ConfigEntry<double> maxEnemyAttackSpeedMultiplier;
            public static ConfigEntry<double> maxEnemySpeedMultiplier;
            public static ConfigEntry<double> maxCarrierSpeedMultiplier;
            public static ConfigEntry<double> maxRelaySpeedMultiplier;
            public static ConfigEntry<double> maxSeedSpeedMultiplier;
        }

        public static class Debug_CONFIG
        {
            /// <summary>
            /// The only non-numeric entry. It is bound without the Bind helper below, so it carries
            /// no range.
            /// </summary>
            public static ConfigEntry<bool> DEBUG;
        }

        /// <summary>
        /// Binds every entry, taking each value from the .cfg when the file holds it. For example
        /// Bind(config, "Mecha_LAND_CONFIG", "Walk speed multiplier", 1.0, 0.1, 10.0, ...) gives
        /// the key "Walk speed multiplier (Vanilla 1)".
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // The section constants repeat the nested class names. Each group binds its own
            // section's entries, and the order of the groups only decides the order in which the
            // entries are created.
            const string land = "Mecha_LAND_CONFIG";
            // The ranges follow one pattern: each speed or rate multiplier starts at 0.1, while
            // each energy or cost multiplier starts at 0.0. A cost can be turned off, but a speed
            // can never reach zero. For example, a .cfg value of 0 for walk speed is clamped to
            // 0.1.
            Mecha_LAND_CONFIG.WalkSpeedMultiplier = Bind(config, land, "Walk speed multiplier", 1.0, 0.1, 10.0, "Scales the mecha's base walk speed.");
            Mecha_LAND_CONFIG.WalkSpeedUpgrageMultiplier = Bind(config, land, "Walk speed upgrade multiplier", 1.0, 0.1, 10.0, "Scales what each walk-speed tech adds.");
            Mecha_LAND_CONFIG.WalkEnergyCostMultiplier = Bind(config, land, "Walk energy cost multiplier", 1.0, 0.0, 100.0, "Scales the power the mecha uses to walk.");
            Mecha_LAND_CONFIG.JumpSpeedMultiplier = Bind(config, land, "Jump speed multiplier", 1.0, 0.1, 10.0, "Scales the mecha's jump speed.");
            Mecha_LAND_CONFIG.JumpEnergyMultiplier = Bind(config, land, "Jump energy multiplier", 1.0, 0.0, 100.0, "Scales the energy a jump costs.");
            Mecha_LAND_CONFIG.FlightSpeedMultiplier = Bind(config, land, "Flight speed multiplier", 1.0, 0.1, 10.0, "Scales the mecha's flight speed.");
            Mecha_LAND_CONFIG.FlightTakeoffEnergyCostMultiplier = Bind(config, land, "Flight takeoff energy cost multiplier", 1.0, 0.0, 100.0, "Scales the energy taking off into flight costs (applies on reload).");
            Mecha_LAND_CONFIG.FlightEnergyCostMultiplier = Bind(config, land, "Flight energy cost multiplier", 1.0, 0.0, 100.0, "Scales the power staying in flight costs (applies on reload).");

            const string cruise = "Mecha_CRUISE_CONFIG";
            // Cruise and warp caps reach 100, while the walking, jumping and flight speeds above
            // stop at 10.
            Mecha_CRUISE_CONFIG.CruiseMaxSpeedMultiplier = Bind(config, cruise, "Cruise max speed multiplier", 1.0, 0.1, 100.0, "Scales the mecha's sail (cruise) speed cap.");
            Mecha_CRUISE_CONFIG.CruiseAccelerationRateMultiplier = Bind(config, cruise, "Cruise acceleration rate multiplier", 1.0, 0.1, 100.0, "Scales the mecha's sail acceleration.");
            Mecha_CRUISE_CONFIG.CruiseAccelerationEnergyCostMultiplier = Bind(config, cruise, "Cruise acceleration energy cost multiplier", 1.0, 0.0, 100.0, "Scales the power sail acceleration costs.");

            const string warp = "Mecha_WARP_CONFIG";
            Mecha_WARP_CONFIG.maxWarpSpeedMultiplier = Bind(config, warp, "Max warp speed multiplier", 1.0, 0.1, 100.0, "Scales the mecha's warp speed cap.");
            Mecha_WARP_CONFIG.warpStartPowerConsumptionMultiplier = Bind(config, warp, "Warp start power consumption multiplier", 1.0, 0.0, 100.0, "Scales the power starting a warp costs.");
            Mecha_WARP_CONFIG.warpKeepingConsumptionMultiplier = Bind(config, warp, "Warp keeping consumption multiplier", 1.0, 0.0, 100.0, "Scales the power staying in warp costs.");

            const string dyson = "DysonSphere_CONFIG";
            DysonSphere_CONFIG.RocketSpeedMutliplier = Bind(config, dyson, "Rocket speed multiplier", 1.0, 0.1, 100.0, "Scales how fast rockets fly up to the sphere.");
            DysonSphere_CONFIG.SolarSailBulletSpeedMutliplier = Bind(config, dyson, "Solar sail bullet speed multiplier", 1.0, 0.1, 100.0, "Scales how fast sails fly out to their orbit.");

            const string star = "StarData_CONFIG";
            // Flare multipliers may go down to 0.0, unlike the speed multipliers.
            StarData_CONFIG.local_star_flare_multiplier = Bind(config, star, "Local star flare multiplier", 1.0, 0.0, 10.0, "Scales the flare of the star of the player's system.");
            StarData_CONFIG.distant_flare_multiplier = Bind(config, star, "Distant star flare multiplier", 1.0, 0.0, 10.0, "Scales the flare of the other stars.");

            const string drone = "Logistic_DRONE_CONFIG";
            Logistic_DRONE_CONFIG.DroneTravelSpeedMutliplier = Bind(config, drone, "Drone travel speed multiplier", 1.0, 0.1, 100.0, "Scales the logistics drones' base speed (8 m/s).");
            // The default 8.0 matches the 8 m/s base drone speed named in the travel multiplier's
            // description. The range 0.5–80 keeps the taxi speed positive, so it is never stopped
            // outright.
            Logistic_DRONE_CONFIG.DroneTaxiSpeed = Bind(config, drone, "Drone taxi speed", 8.0, 0.5, 80.0, "The drones' speed, in m/s, while they leave and dock at a station.");
            Logistic_DRONE_CONFIG.DroneEnergyTransitMultiplier = Bind(config, drone, "Drone energy transit multiplier", 1.0, 0.0, 100.0, "Scales the energy a drone trip costs per meter.");
            Logistic_DRONE_CONFIG.DroneEnergyTakeOffMultiplier = Bind(config, drone, "Drone energy take off multiplier", 1.0, 0.0, 100.0, "Scales the energy a drone's take-off costs.");
            // With the default of 25 m, Bind produces the key "Drone ramp distance (Vanilla 25)".
            // A value of 0 is allowed by the range.
            Logistic_DRONE_CONFIG.DroneRampDistance = Bind(config, drone, "Drone ramp distance", 25.0, 0.0, 500.0, "Meters over which a drone speeds up after take-off and slows down before docking.");

            const string ship = "Logistic_SHIP_CONFIG";
            Logistic_SHIP_CONFIG.ShipCruiseSpeedMultiplier = Bind(config, ship, "Ship cruise speed multiplier", 1.0, 0.1, 100.0, "Scales the logistics vessels' base cruise speed (400 m/s).");
            Logistic_SHIP_CONFIG.ShipWarpSpeedMultiplier = Bind(config, ship, "Ship warp speed multiplier", 1.0, 0.1, 100.0, "Scales the logistics vessels' base warp speed.");
            // A default of 400.0 m/s, equal to the 400 m/s cruise base named just above. The 10
            // m/s floor keeps the approach speed positive.
            Logistic_SHIP_CONFIG.approchSpeed = Bind(config, ship, "Ship approach speed", 400.0, 10.0, 10000.0, "The vessels' approach speed, in m/s, near a planet.");
            Logistic_SHIP_CONFIG.ShipEneregyTransitCostMultiplier = Bind(config, ship, "Ship energy transit cost multiplier", 1.0, 0.0, 100.0, "Scales the energy a vessel trip costs per meter.");
            Logistic_SHIP_CONFIG.ShipEnergyMaxSpeedMultiplier = Bind(config, ship, "Ship energy max speed multiplier", 1.0, 0.0, 100.0, "Scales the energy share for a vessel's max speed.");
            Logistic_SHIP_CONFIG.ShipEnergyWarpMultiplier = Bind(config, ship, "Ship energy warp multiplier", 1.0, 0.0, 100.0, "Scales the energy a warp trip costs.");
            Logistic_SHIP_CONFIG.ShipEnergyTakeOffMultiplier = Bind(config, ship, "Ship energy take off multiplier", 1.0, 0.0, 100.0, "Scales the energy a vessel's take-off costs.");
            Logistic_SHIP_CONFIG.ShipPadLegSeconds = Bind(config, ship, "Ship pad leg seconds", 0.0, 0.0, 60.0, "Seconds a vessel takes on the pad leg at its home station; 0 keeps the game's own rate.");
            Logistic_SHIP_CONFIG.ShipFarPadLegSeconds = Bind(config, ship, "Ship far pad leg seconds", 0.0, 0.0, 60.0, "Seconds a vessel takes on the pad leg at the far station; 0 keeps the game's own rate.");
            // The proximity ramp defaults to 1000 m and may be set to 0 or up to 20000 m.
            Logistic_SHIP_CONFIG.ShipProximityRampDistance = Bind(config, ship, "Ship proximity ramp distance", 1000.0, 0.0, 20000.0, "Meters from a planet within which a vessel slows to its approach speed.");

            const string fog = "Dark_Fog_CONFIG";
            Dark_Fog_CONFIG.maxEnemyAttackSpeedMultiplier = Bind(config, fog, "Enemy attack speed multiplier", 1.0, 0.1, 10.0, "Scales the enemy units' march speed (applies on reload).");
            Dark_Fog_CONFIG.maxEnemySpeedMultiplier = Bind(config, fog, "Enemy speed multiplier", 1.0, 0.1, 10.0, "Scales the enemy units' and fleets' speed and acceleration (applies on reload).");
            Dark_Fog_CONFIG.maxCarrierSpeedMultiplier = Bind(config, fog, "Carrier speed multiplier", 1.0, 0.1, 10.0, "Scales the relay carriers' speed (applies on reload).");
            Dark_Fog_CONFIG.maxRelaySpeedMultiplier = Bind(config, fog, "Relay speed multiplier", 1.0, 0.1, 10.0, "Scales the relays' speed (applies on reload).");
            Dark_Fog_CONFIG.maxSeedSpeedMultiplier = Bind(config, fog, "Seed speed multiplier", 1.0, 0.1, 10.0, "Scales the seeds' (tinders') travel speed (applies on reload).");

            // The key is written out by hand so it keeps the " (Vanilla ...)" suffix the settings
            // screens cut off. It uses lowercase "false" because a bool's ToString would give
            // "False".
            Debug_CONFIG.DEBUG = config.Bind("Debug_CONFIG", "DEBUG (Vanilla false)", false,
                new ConfigDescription("Writes the debug logs and the expected-instructions table."));
        }

        /// <summary>One numeric entry, its range falling back to the default for a non-finite value.</summary>
        private static ConfigEntry<double> Bind(ConfigFile config, string section, string key, double defaultValue,
            double min, double max, string description)
        {
            // InvariantCulture keeps the key the same on every machine. Under a culture with a
            // decimal comma, a default of 0.5 would otherwise become "0,5" and change the key, so
            // the value saved in the .cfg would not be found. Defaults with no fraction print
            // without a decimal point; for example, 1.0 becomes "Vanilla 1" and 400.0 becomes
            // "Vanilla 400". The default is also handed to NonFiniteRejectingRange along with min
            // and max.
            return config.Bind(section, key + " (Vanilla " + defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")",
                defaultValue, new ConfigDescription(description, new NonFiniteRejectingRange(min, max, defaultValue)));
        }
    }
}
