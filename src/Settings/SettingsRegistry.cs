/*
 * Scans the nested types of DSP_Config for bound BepInEx config entries and turns each one into a
 * SettingDescriptor that a settings UI can consume. Build clears and refills two shared static
 * collections: a list in discovery order and a map from entry to descriptor. It calls Register
 * once per entry, and Register fills the descriptor in a fixed sequence: control kind,
 * live-or-reload flag, editor range and value list from the entry's AcceptableValues, real clamp
 * range, tab placement, label, derived-value kind and live setter. Every per-field table is keyed
 * on the DSP_Config field name, not the config key, so a renamed field quietly falls back to
 * defaults in every table. All, Ordered, Renderable and TryGet only return data after Build has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace DSP_Speed_and_Consumption_Tweaks.Settings
{
    // Built from the plugin's already-bound ConfigEntries. Nothing is hardcoded
    // beyond the UI/organization maps (tab/group labels, control order) and the
    // live-apply list; field names, keys and acceptable-value ranges all come from
    // the live BepInEx ConfigEntry and its ConfigDescription.
    internal static class SettingsRegistry
    {
        public const string RootGroupLabel = "";
        public const string TitleLabel = "Speed & Consumption Tweaks";

        // Content field names (DSP_Config.DEBUG is the Debug-tab checkbox and is handled by its own mapping row, not excluded).
        private const string WalkSpeedFieldName = "WalkSpeedMultiplier";
        private const string WalkSpeedUpgradeFieldName = "WalkSpeedUpgrageMultiplier";
        private const string WalkEnergyCostFieldName = "WalkEnergyCostMultiplier";
        private const string JumpSpeedFieldName = "JumpSpeedMultiplier";
        private const string JumpEnergyFieldName = "JumpEnergyMultiplier";
        private const string FlightSpeedFieldName = "FlightSpeedMultiplier";
        private const string CruiseMaxSpeedFieldName = "CruiseMaxSpeedMultiplier";
        private const string CruiseAccelerationRateFieldName = "CruiseAccelerationRateMultiplier";
        private const string CruiseAccelerationEnergyCostFieldName = "CruiseAccelerationEnergyCostMultiplier";
        private const string WarpMaxSpeedFieldName = "maxWarpSpeedMultiplier"; // deliberately lowercase 'maxWarpSpeed' preserved from DSP_Config
        private const string WarpStartPowerFieldName = "warpStartPowerConsumptionMultiplier";
        private const string WarpKeepingFieldName = "warpKeepingConsumptionMultiplier";
        private const string RocketSpeedFieldName = "RocketSpeedMutliplier"; // deliberately misspelled RocketSpeedMutliplier preserved from DSP_Config
        private const string SolarSailBulletSpeedFieldName = "SolarSailBulletSpeedMutliplier"; // deliberately misspelled SolarSailBulletSpeedMutliplier preserved from DSP_Config
        private const string LocalStarFlareFieldName = "local_star_flare_multiplier";
        private const string DistantStarFlareFieldName = "distant_flare_multiplier";
        private const string DroneTravelSpeedFieldName = "DroneTravelSpeedMutliplier"; // deliberately misspelled DroneTravelSpeedMutliplier preserved from DSP_Config
        private const string DroneTaxiSpeedFieldName = "DroneTaxiSpeed";
        private const string DroneEnergyTransitFieldName = "DroneEnergyTransitMultiplier";
        private const string DroneEnergyTakeOffFieldName = "DroneEnergyTakeOffMultiplier";
        private const string ShipCruiseSpeedFieldName = "ShipCruiseSpeedMultiplier";
        private const string ShipWarpSpeedFieldName = "ShipWarpSpeedMultiplier";
        private const string ShipApproachFieldName = "approchSpeed"; // deliberately misspelled approch (not approach) preserved from DSP_Config
        private const string ShipEnergyTransitFieldName = "ShipEneregyTransitCostMultiplier"; // deliberately misspelled ShipEneregyTransitCost preserved from DSP_Config
        private const string ShipEnergyMaxSpeedFieldName = "ShipEnergyMaxSpeedMultiplier";
        private const string ShipEnergyWarpFieldName = "ShipEnergyWarpMultiplier";
        private const string ShipEnergyTakeOffFieldName = "ShipEnergyTakeOffMultiplier";
        private const string ShipPadLegSecondsFieldName = "ShipPadLegSeconds";
        private const string ShipFarPadLegSecondsFieldName = "ShipFarPadLegSeconds";
        private const string ShipProximityRampDistanceFieldName = "ShipProximityRampDistance";
        private const string DroneRampFieldName = "DroneRampDistance";
        private const string FlightTakeoffEnergyFieldName = "FlightTakeoffEnergyCostMultiplier";
        private const string FlightEnergyFieldName = "FlightEnergyCostMultiplier";
        private const string DarkFogAttackFieldName = "maxEnemyAttackSpeedMultiplier";
        private const string DarkFogSpeedFieldName = "maxEnemySpeedMultiplier";
        private const string DarkFogCarrierFieldName = "maxCarrierSpeedMultiplier";
        private const string DarkFogRelayFieldName = "maxRelaySpeedMultiplier";
        private const string DarkFogSeedFieldName = "maxSeedSpeedMultiplier";
        /// <summary>
        /// DEBUG is in LiveFieldNames and the UI map but has no case in ResolveApply. Register
        /// overrides its kind, labels and range after all the resolvers have run.
        /// </summary>
        private const string DebugFieldName = "DEBUG";

        // Fields whose changes are applied live; every other known field requires a reload.
        private static readonly HashSet<string> LiveFieldNames = new HashSet<string>(StringComparer.Ordinal)
        {
            WalkSpeedFieldName, WalkSpeedUpgradeFieldName, WalkEnergyCostFieldName,
            JumpSpeedFieldName, JumpEnergyFieldName, FlightSpeedFieldName,
            CruiseMaxSpeedFieldName, CruiseAccelerationRateFieldName, CruiseAccelerationEnergyCostFieldName,
            WarpMaxSpeedFieldName, WarpStartPowerFieldName, WarpKeepingFieldName,
            RocketSpeedFieldName, SolarSailBulletSpeedFieldName, LocalStarFlareFieldName, DistantStarFlareFieldName,
            DroneTravelSpeedFieldName, DroneTaxiSpeedFieldName, DroneEnergyTransitFieldName, DroneEnergyTakeOffFieldName,
            ShipCruiseSpeedFieldName, ShipWarpSpeedFieldName, ShipApproachFieldName, ShipEnergyTransitFieldName,
            ShipEnergyMaxSpeedFieldName, ShipEnergyWarpFieldName, ShipEnergyTakeOffFieldName,
            ShipPadLegSecondsFieldName, ShipFarPadLegSecondsFieldName, ShipProximityRampDistanceFieldName, DroneRampFieldName,
            DebugFieldName
        };

        /// <summary>
        /// Returns the backing list itself, in reflection discovery order. Its contents are
        /// replaced whenever Build runs again, and it is empty before the first Build.
        /// </summary>
        public static IReadOnlyList<SettingDescriptor> All => _all;

        public static int Count => _all.Count;

        /// <summary>
        /// Sorts by section and then by key with ordinal comparison, so uppercase sorts before
        /// lowercase ("Zeta" comes before "alpha"). This order ignores ControlOrder and whether a
        /// row is live.
        /// </summary>
        public static IEnumerable<SettingDescriptor> Ordered() =>
            _all.OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);

        /// <summary>
        /// A deferred query, evaluated again on every enumeration. A row appears only if it is
        /// live, is a slider or checkbox, and has a tab. FlightEnergyCostMultiplier and the Dark
        /// Fog fields have tabs but are not in LiveFieldNames, so they never appear; fields with no
        /// UI mapping drop out through their null TabLabel. Sorting on ControlOrder puts drones
        /// (65–69) between Dyson Sphere (60–61) and ships (70–79). OrderBy is stable, so rows with
        /// equal order keep their discovery order.
        /// </summary>
        public static IEnumerable<SettingDescriptor> Renderable =>
            _all.Where(d => d.Live == SettingDescriptor.LiveBehavior.LiveApply
                            && d.Kind != SettingDescriptor.ControlKind.Unsupported
                            && d.TabLabel != null)
                .OrderBy(d => d.ControlOrder);

        // Enumerate every nested type of DSP_Config for public static fields whose declared type is
        // a ConfigEntryBase, and register a descriptor for each bound entry.
        public static void Build(ConfigFile config)
        {
            // Both collections are cleared first, so calling Build again rebuilds from scratch
            // instead of duplicating descriptors.
            _all.Clear();
            _byEntry.Clear();
            // Non-public nested types are scanned too, but inside them only public static fields
            // count. Instance fields and private static fields are ignored.
            foreach (var type in typeof(DSP_Config).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // The check uses the declared field type. A ConfigEntry<T> of any T passes,
                    // while a field declared as object is skipped even if it holds an entry.
                    if (!typeof(ConfigEntryBase).IsAssignableFrom(field.FieldType)) continue;
                    var entry = (ConfigEntryBase)field.GetValue(null);
                    // A null field means that entry has not been bound. It is skipped rather than
                    // registered without an entry.
                    if (entry == null) continue;
                    Register(entry, field);
                }
            }
            // The count includes Unsupported and reload-only rows, not just the ones that render.
            DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("[SCT] registry: " + _all.Count + " entries");
        }

        // Reverse lookup from a config entry to its descriptor.
        public static bool TryGet(ConfigEntryBase entry, out SettingDescriptor descriptor)
        {
            // A Dictionary lookup with a null key throws, so a null entry is answered with false
            // before the lookup.
            if (entry == null) { descriptor = null; return false; }
            return _byEntry.TryGetValue(entry, out descriptor);
        }

        /// <summary>
        /// The order of steps matters: Kind before the range steps, the editor range before
        /// ApplyRealRange, ResolveApply before the DEBUG override, and that override before
        /// LastValue is computed.
        /// </summary>
        private static void Register(ConfigEntryBase entry, FieldInfo field)
        {
            var d = new SettingDescriptor();
            d.Entry = entry;
            d.ValueType = entry.SettingType;
            d.Section = entry.Definition.Section;
            d.Key = entry.Definition.Key;
            // FieldName, the reflected DSP_Config field name, is what every table below matches
            // on, not the user-facing config Key.
            d.FieldName = field.Name;
            d.DefaultValue = entry.DefaultValue;

            // Kind must be set before ApplyRealRange, which gives a clamp range only to sliders.
            d.Kind = ResolveKind(entry.SettingType);
            d.Live = ResolveLive(d.FieldName);

            // Editor range (from ConfigDescription.AcceptableValues) vs real range clamp.
            // Editor bounds come only from an AcceptableValueRange<T>. A value list fills
            // AcceptableValues instead, and an entry with neither leaves all three null.
            ExtractEditorRange(entry.Description.AcceptableValues, out d.EditorMin, out d.EditorMax);
            d.AcceptableValues = ExtractAcceptableValues(entry.Description.AcceptableValues);
            // Must follow the editor-range step, because the real range is copied from EditorMin
            // and EditorMax.
            ApplyRealRange(d);

            // A field missing from the UI map keeps null labels and order 0, which keeps it out of
            // Renderable.
            ResolveUiMap(d.FieldName, out d.TabGroupLabel, out d.TabLabel, out d.ControlOrder);

            d.DisplayLabel = BuildDisplayLabel(d.Key);
            d.Derived = ResolveDerived(d.FieldName);

            // ResolveApply runs before the DEBUG override, so the warning check sees the setters
            // exactly as the switch assigned them. Any name in LiveFieldNames without a switch
            // case triggers the warning, except DEBUG, which is excluded by name.
            ResolveApply(d);
            if (d.ApplyValue == null && LiveFieldNames.Contains(d.FieldName) && d.FieldName != DebugFieldName)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] registry: " + d.FieldName
                    + " is marked live but has no apply delegate; the row will write the .cfg only");
            }
            // DSP_Config.DEBUG is exposed strictly as a live checkbox.
            if (d.FieldName == DebugFieldName)
            {
                // These assignments come after every resolver, so they win over ResolveKind,
                // ResolveUiMap and ApplyRealRange. DEBUG becomes a checkbox whatever its declared
                // type. Clearing HasRealRange means ClampToRealRange returns its value untouched.
                d.Kind = SettingDescriptor.ControlKind.Checkbox;
                d.Live = SettingDescriptor.LiveBehavior.LiveApply;
                d.DisplayLabel = "Debug messages";
                d.TabGroupLabel = "  Debug";
                d.TabLabel = "    Debug";
                // Matches ResolveUiMap's value, keeping Debug after Dark Fog's 90–94 in
                // Renderable's sort.
                d.ControlOrder = 100;
                d.EditorMin = null; d.EditorMax = null;
                d.HasRealRange = false;
            }

            // Initialize the change tracker to the current value, clamped to the real range.
            d.LastValue = ClampToRealRange(d, entry.BoxedValue);

            // _all gains one descriptor per field, but _byEntry is written through the indexer. If
            // two fields hold the same entry, the map keeps the later descriptor while _all keeps
            // both.
            _all.Add(d);
            _byEntry[entry] = d;
            // Unsupported rows stay in All and Ordered; only Renderable filters them out.
            if (d.Kind == SettingDescriptor.ControlKind.Unsupported)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] registry: " + d.LogName + " unsupported control");
            }
            // Link the entry's NonFiniteRejectingRange back to this descriptor.
            var range = entry.Description.AcceptableValues as NonFiniteRejectingRange;
            // The as-cast yields null for any other AcceptableValues type, or when there is none,
            // so those entries get no owner link.
            if (range != null) range.Owner = d;
        }

        private static SettingDescriptor.ControlKind ResolveKind(Type valueType)
        {
            // Only float and double become sliders, and only bool becomes a checkbox. Every other
            // type, such as int, string or an enum, is Unsupported.
            if (valueType == typeof(double) || valueType == typeof(float)) return SettingDescriptor.ControlKind.Slider;
            if (valueType == typeof(bool)) return SettingDescriptor.ControlKind.Checkbox;
            return SettingDescriptor.ControlKind.Unsupported;
        }

        private static SettingDescriptor.LiveBehavior ResolveLive(string fieldName)
        {
            // Ordinal set membership on the field name. A field missing from LiveFieldNames, such
            // as the Dark Fog multipliers, gets RequiresReload.
            if (LiveFieldNames.Contains(fieldName)) return SettingDescriptor.LiveBehavior.LiveApply;
            return SettingDescriptor.LiveBehavior.RequiresReload;
        }

        // Apply delegates for the LiveApply rows.
        private static void ResolveApply(SettingDescriptor d)
        {
            // Each live field gets a lambda that forwards the value to its TweakRuntime setter,
            // plus a MainThreadApply category. Movement, cruise and warp fields use Mecha; drone
            // and ship speed and energy fields use Logistics; rocket, sail, flare, pad-leg and
            // ramp fields use None. Adding a live field needs both a case here and an entry in
            // LiveFieldNames. A case alone still leaves the row RequiresReload, and a
            // LiveFieldNames entry alone sets off the warning in Register.
            switch (d.FieldName)
            {
                case WalkSpeedFieldName:
                    // The lambda does no clamping of its own. The value reaches the setter exactly
                    // as the caller of ApplyValue passes it.
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetWalkSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case WalkSpeedUpgradeFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetWalkSpeedUpgradeMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case WalkEnergyCostFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetWalkEnergyCostMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case JumpSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetJumpSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case JumpEnergyFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetJumpEnergyMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case FlightSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetFlightSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case CruiseMaxSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetCruiseMaxSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case CruiseAccelerationRateFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetCruiseAccelerationRateMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case CruiseAccelerationEnergyCostFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetCruiseAccelerationEnergyCostMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case WarpMaxSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetWarpMaxSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case WarpStartPowerFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetWarpStartPowerConsumptionMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case WarpKeepingFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetWarpKeepingConsumptionMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Mecha;
                    break;
                case RocketSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetRocketSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
                case SolarSailBulletSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetSolarSailBulletSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
                case LocalStarFlareFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetLocalStarFlareMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
                case DistantStarFlareFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetDistantStarFlareMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
                case DroneTravelSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetDroneTravelSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case DroneTaxiSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetDroneTaxiSpeed(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case DroneEnergyTransitFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetDroneEnergyTransitMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case DroneEnergyTakeOffFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetDroneEnergyTakeOffMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case ShipCruiseSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipCruiseSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case ShipWarpSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipWarpSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case ShipApproachFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipApproachSpeed(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case ShipEnergyTransitFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipEnergyTransitCostMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case ShipEnergyMaxSpeedFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipEnergyMaxSpeedMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case ShipEnergyWarpFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipEnergyWarpMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case ShipEnergyTakeOffFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipEnergyTakeOffMultiplier(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.Logistics;
                    break;
                case ShipPadLegSecondsFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipPadLegSeconds(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
                case ShipFarPadLegSecondsFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipFarPadLegSeconds(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
                case ShipProximityRampDistanceFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetShipProximityRampDistance(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
                case DroneRampFieldName:
                    d.ApplyValue = v => DSP_Speed_and_Consumption_Tweaks.Runtime.TweakRuntime.SetDroneRampDistance(v);
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
                default:
                    // Reached by reload-only fields and by DEBUG, which leaves them with no setter
                    // and the None category.
                    d.ApplyValue = null;
                    d.ApplyOnMainThread = SettingDescriptor.MainThreadApply.None;
                    break;
            }
        }

        private static string BuildDisplayLabel(string key)
        {
            // Null or empty keys come back unchanged.
            if (string.IsNullOrEmpty(key)) return key;
            // Keeps only the text before " (Vanilla". For example, "Walk speed (Vanilla 1.0)"
            // becomes "Walk speed". A match at index 0 is not cut, so a key that starts with the
            // marker stays whole instead of becoming empty.
            int cut = key.IndexOf(" (Vanilla", StringComparison.Ordinal);
            if (cut > 0) return key.Substring(0, cut);
            return key;
        }

        private static SettingDescriptor.DerivedValue ResolveDerived(string fieldName)
        {
            // Maps 13 fields to a DerivedValue kind by exact ordinal name match. Every other field
            // gets None, including all live movement fields except the two walk ones.
            if (fieldName == WalkSpeedFieldName) return SettingDescriptor.DerivedValue.WalkSpeedMetersPerSecond;
            if (fieldName == WalkSpeedUpgradeFieldName) return SettingDescriptor.DerivedValue.UpgradeMultiplierFactor;
            if (fieldName == DroneTravelSpeedFieldName) return SettingDescriptor.DerivedValue.DroneTravelMetersPerSecond;
            if (fieldName == DroneTaxiSpeedFieldName) return SettingDescriptor.DerivedValue.DroneTaxiDockingSeconds;
            if (fieldName == DroneEnergyTransitFieldName) return SettingDescriptor.DerivedValue.DroneEnergyPerMeterAbsolute;
            if (fieldName == DroneEnergyTakeOffFieldName) return SettingDescriptor.DerivedValue.DroneTakeOffEnergyAbsolute;
            if (fieldName == ShipCruiseSpeedFieldName) return SettingDescriptor.DerivedValue.ShipCruiseMetersPerSecond;
            if (fieldName == ShipWarpSpeedFieldName) return SettingDescriptor.DerivedValue.ShipWarpMetersPerSecond;
            if (fieldName == ShipApproachFieldName) return SettingDescriptor.DerivedValue.ShipApproachMetersPerSecond;
            if (fieldName == ShipEnergyTransitFieldName) return SettingDescriptor.DerivedValue.ShipEnergyPerMeterAbsolute;
            if (fieldName == ShipEnergyMaxSpeedFieldName) return SettingDescriptor.DerivedValue.ShipEnergyMaxSpeedAbsolute;
            if (fieldName == ShipEnergyWarpFieldName) return SettingDescriptor.DerivedValue.ShipEnergyWarpAbsolute;
            if (fieldName == ShipEnergyTakeOffFieldName) return SettingDescriptor.DerivedValue.ShipEnergyTakeOffAbsolute;
            return SettingDescriptor.DerivedValue.None;
        }

        private static void ResolveUiMap(string fieldName, out string groupLabel, out string tabLabel, out int order)
        {
            // An unmapped field keeps these defaults, and its null TabLabel is what keeps it out
            // of Renderable. Labels keep their leading spaces (two for groups, four for tabs) as
            // part of the string, so any comparison against them must include those spaces. Orders
            // are spaced in bands per group: Land 0–7, Cruise 20–22, Warp 40–42, Dyson Sphere
            // 60–61, Drones 65–69, Ships 70–79, Stars 80–81, Dark Fog 90–94, Debug 100.
            groupLabel = null; tabLabel = null; order = 0;
            if (fieldName == WalkSpeedFieldName) { groupLabel = "  Land"; tabLabel = "    Walk"; order = 0; return; }
            if (fieldName == WalkSpeedUpgradeFieldName) { groupLabel = "  Land"; tabLabel = "    Walk"; order = 1; return; }
            if (fieldName == WalkEnergyCostFieldName) { groupLabel = "  Land"; tabLabel = "    Walk"; order = 2; return; }
            if (fieldName == JumpSpeedFieldName) { groupLabel = "  Land"; tabLabel = "    Jump"; order = 3; return; }
            if (fieldName == JumpEnergyFieldName) { groupLabel = "  Land"; tabLabel = "    Jump"; order = 4; return; }
            if (fieldName == FlightSpeedFieldName) { groupLabel = "  Land"; tabLabel = "    Flight"; order = 5; return; }
            if (fieldName == CruiseMaxSpeedFieldName) { groupLabel = "  Cruise"; tabLabel = "    Cruise"; order = 20; return; }
            if (fieldName == CruiseAccelerationRateFieldName) { groupLabel = "  Cruise"; tabLabel = "    Cruise"; order = 21; return; }
            if (fieldName == CruiseAccelerationEnergyCostFieldName) { groupLabel = "  Cruise"; tabLabel = "    Cruise"; order = 22; return; }
            if (fieldName == WarpMaxSpeedFieldName) { groupLabel = "  Warp"; tabLabel = "    Warp"; order = 40; return; }
            if (fieldName == WarpStartPowerFieldName) { groupLabel = "  Warp"; tabLabel = "    Warp"; order = 41; return; }
            if (fieldName == WarpKeepingFieldName) { groupLabel = "  Warp"; tabLabel = "    Warp"; order = 42; return; }
            if (fieldName == RocketSpeedFieldName) { groupLabel = "  Dyson Sphere"; tabLabel = "    Speeds"; order = 60; return; }
            if (fieldName == SolarSailBulletSpeedFieldName) { groupLabel = "  Dyson Sphere"; tabLabel = "    Speeds"; order = 61; return; }
            if (fieldName == LocalStarFlareFieldName) { groupLabel = "  Stars"; tabLabel = "    Flare"; order = 80; return; }
            if (fieldName == DistantStarFlareFieldName) { groupLabel = "  Stars"; tabLabel = "    Flare"; order = 81; return; }
            if (fieldName == DroneTravelSpeedFieldName) { groupLabel = "  Drones"; tabLabel = "    Drones"; order = 65; return; }
            if (fieldName == DroneTaxiSpeedFieldName) { groupLabel = "  Drones"; tabLabel = "    Drones"; order = 66; return; }
            if (fieldName == DroneEnergyTransitFieldName) { groupLabel = "  Drones"; tabLabel = "    Drones"; order = 67; return; }
            if (fieldName == DroneEnergyTakeOffFieldName) { groupLabel = "  Drones"; tabLabel = "    Drones"; order = 68; return; }
            if (fieldName == ShipCruiseSpeedFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 70; return; }
            if (fieldName == ShipWarpSpeedFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 71; return; }
            if (fieldName == ShipApproachFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 72; return; }
            if (fieldName == ShipEnergyTransitFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 73; return; }
            if (fieldName == ShipEnergyMaxSpeedFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 74; return; }
            if (fieldName == ShipEnergyWarpFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 75; return; }
            if (fieldName == ShipEnergyTakeOffFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 76; return; }
            if (fieldName == ShipPadLegSecondsFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 77; return; }
            if (fieldName == ShipFarPadLegSecondsFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 78; return; }
            if (fieldName == ShipProximityRampDistanceFieldName) { groupLabel = "  Ships"; tabLabel = "    Ships"; order = 79; return; }
            // Listed after the ship rows but given order 69, so it sorts last in the Drones band,
            // after DroneEnergyTakeOff at 68.
            if (fieldName == DroneRampFieldName) { groupLabel = "  Drones"; tabLabel = "    Drones"; order = 69; return; }
            // The flight energy rows have tab placement but are not in LiveFieldNames, so
            // Renderable excludes them despite orders 6 and 7.
            if (fieldName == FlightTakeoffEnergyFieldName) { groupLabel = "  Land"; tabLabel = "    Flight"; order = 6; return; }
            if (fieldName == FlightEnergyFieldName) { groupLabel = "  Land"; tabLabel = "    Flight"; order = 7; return; }
            if (fieldName == DarkFogAttackFieldName) { groupLabel = "  Dark Fog"; tabLabel = "    Dark Fog"; order = 90; return; }
            if (fieldName == DarkFogSpeedFieldName) { groupLabel = "  Dark Fog"; tabLabel = "    Dark Fog"; order = 91; return; }
            if (fieldName == DarkFogCarrierFieldName) { groupLabel = "  Dark Fog"; tabLabel = "    Dark Fog"; order = 92; return; }
            if (fieldName == DarkFogRelayFieldName) { groupLabel = "  Dark Fog"; tabLabel = "    Dark Fog"; order = 93; return; }
            if (fieldName == DarkFogSeedFieldName) { groupLabel = "  Dark Fog"; tabLabel = "    Dark Fog"; order = 94; return; }
            if (fieldName == DebugFieldName) { groupLabel = "  Debug"; tabLabel = "    Debug"; order = 100; return; }
        }

        private static void ApplyRealRange(SettingDescriptor d)
        {
            // Real-range clamp applies only to sliders with an editor range; the walk-speed fields are pinned to 0.1..10.
            d.HasRealRange = false; d.RealMin = 0.0; d.RealMax = 0.0;
            // Non-sliders, and sliders without both editor bounds, leave here with HasRealRange
            // false, so ClampToRealRange leaves their values alone.
            if (d.Kind != SettingDescriptor.ControlKind.Slider) return;
            if (d.EditorMin == null || d.EditorMax == null) return;
            // The bounds are boxed values of the entry's own type. Converting with the invariant
            // culture turns a float bound of 0.5f into the double 0.5.
            d.RealMin = Convert.ToDouble(d.EditorMin, CultureInfo.InvariantCulture);
            d.RealMax = Convert.ToDouble(d.EditorMax, CultureInfo.InvariantCulture);
            d.HasRealRange = true;
            // The walk pin replaces the editor bounds entirely, whether they are wider or
            // narrower. It only takes effect when the entry has an editor range, because the
            // earlier returns skip it otherwise. For example, an editor range of 0..100 on
            // WalkSpeedMultiplier gives a real range of 0.1..10.
            if (d.FieldName == WalkSpeedFieldName || d.FieldName == WalkSpeedUpgradeFieldName)
            {
                d.RealMin = 0.1; d.RealMax = 10.0; d.HasRealRange = true;
            }
        }

        private static void ExtractEditorRange(object acceptableValues, out object min, out object max)
        {
            // Both outputs start as null, so any return before a match reports no range.
            min = null; max = null;
            if (acceptableValues == null) return;
            var t = acceptableValues.GetType();
            // Walks up the base types, so a class derived from AcceptableValueRange<T> is still
            // recognized; the first generic match ends the walk. The bounds are read by reflection
            // because T is only known at run time.
            while (t != null && t != typeof(object))
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
                {
                    var pMin = t.GetProperty("MinValue");
                    var pMax = t.GetProperty("MaxValue");
                    // A missing property leaves that bound null, which later makes ApplyRealRange
                    // skip the clamp.
                    if (pMin != null) min = pMin.GetValue(acceptableValues, null);
                    if (pMax != null) max = pMax.GetValue(acceptableValues, null);
                    return;
                }
                t = t.BaseType;
            }
        }

        private static object ExtractAcceptableValues(object acceptableValues)
        {
            if (acceptableValues == null) return null;
            var t = acceptableValues.GetType();
            while (t != null && t != typeof(object))
            {
                // The same base-type walk as ExtractEditorRange, but for AcceptableValueList<T>.
                // It returns the list's AcceptableValues property as a plain object, and null for
                // a range or for no constraint. A base chain cannot include both generic classes,
                // so a descriptor has either editor bounds or a value list, never both.
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AcceptableValueList<>))
                {
                    var p = t.GetProperty("AcceptableValues");
                    return p != null ? p.GetValue(acceptableValues, null) : null;
                }
                t = t.BaseType;
            }
            return null;
        }

        private static object ClampToRealRange(SettingDescriptor d, object value)
        {
            if (value == null) return null;
            // Only sliders with a real range are clamped. Everything else, DEBUG included, is
            // returned as passed in.
            if (!d.HasRealRange || d.Kind != SettingDescriptor.ControlKind.Slider) return value;
            double v = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // NaN and both infinities are returned as the original boxed value, not clamped.
            if (double.IsNaN(v) || double.IsInfinity(v)) return value;
            // Clamps, then converts back to the entry's own type. With a real range of 0.1..10 and
            // a float value of 25: Max(0.1, 25) is 25, Min(10, 25) is 10, and ChangeType returns
            // 10f. A value of 0.01 comes back as 0.1f. The entry itself is never written; only the
            // returned value is clamped.
            return Convert.ChangeType(Math.Min(d.RealMax, Math.Max(d.RealMin, v)), d.ValueType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shared state written only by Build through Register, and read by All, Count, Ordered and
        /// Renderable.
        /// </summary>
        private static readonly List<SettingDescriptor> _all = new List<SettingDescriptor>();
        /// <summary>
        /// The reverse index that TryGet reads.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, SettingDescriptor> _byEntry = new Dictionary<ConfigEntryBase, SettingDescriptor>();
    }
}
