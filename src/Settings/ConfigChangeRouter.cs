/*
 * Keeps BepInEx entries of registered settings inside their allowed ranges and turns each accepted
 * change into apply, log and save work. NonFiniteRejectingRange.Clamp stops non-finite numbers and
 * queues them for logging. OnAnySettingChanged routes every other change by control kind: it
 * clamps to the real range, applies and logs the value, marks the file dirty and asks for a UI
 * resync. Attach must run first. Afterwards the caller invokes FlushRejections, FlushSave and
 * PollExternalChanges repeatedly; these debounce saves and reload the file once an outside edit
 * has settled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.Settings
{
    /// <summary>
    /// A BepInEx value range whose Clamp also replaces NaN and infinities with the last value that
    /// passed.
    /// </summary>
    internal sealed class NonFiniteRejectingRange : AcceptableValueRange<double>
    {
        /// <summary>
        /// Returned in place of a non-finite input. It starts at the fallback and then follows
        /// every accepted clamp result.
        /// </summary>
        private double _lastValid;
        internal NonFiniteRejectingRange(double minValue, double maxValue, double fallbackValue)
            : base(minValue, maxValue)
        {
            _lastValid = fallbackValue;
        }

        /// <summary>
        /// Names the setting in rejection log lines. It may be unset, in which case
        /// ResolveRejectionName searches the registry.
        /// </summary>
        internal SettingDescriptor Owner { get; set; }

        // BepInEx runs AcceptableValues.Clamp before SettingChanged handlers, so
        // rejection is detected here.
        public override object Clamp(object value)
        {
            // Example with range 0.5 to 10 and fallback 1: Clamp(NaN) returns 1 and queues a
            // rejection, Clamp(20) returns 10 and makes 10 the last valid value, and a later
            // Clamp(+Infinity) returns 10. Non-double input goes straight to the base clamp.
            if (value is double)
            {
                var raw = (double)value;
                if (double.IsNaN(raw) || double.IsInfinity(raw))
                {
                    // Queued; logged later by FlushRejections.
                    ConfigChangeRouter.RecordRejection(this, raw);
                    return _lastValid;
                }
            }
            var clamped = base.Clamp(value);
            if (clamped is double) { _lastValid = (double)clamped; }
            return clamped;
        }
    }

    /// <summary>
    /// Holds metadata and live state for one registered entry. The router reads Kind to pick a
    /// handler, the real range to clamp sliders, ValueType to convert clamped values back, and
    /// ApplyValue and ApplyOnMainThread to push a committed number.
    /// </summary>
    internal sealed class SettingDescriptor
    {
        internal enum ControlKind { Slider, Checkbox, Unsupported }

        internal enum DerivedValue
        {
            None,
            WalkSpeedMetersPerSecond,
            UpgradeMultiplierFactor,
            DroneTravelMetersPerSecond,
            DroneTaxiDockingSeconds,
            DroneEnergyPerMeterAbsolute,
            DroneTakeOffEnergyAbsolute,
            ShipCruiseMetersPerSecond,
            ShipWarpMetersPerSecond,
            ShipApproachMetersPerSecond,
            ShipEnergyPerMeterAbsolute,
            ShipEnergyMaxSpeedAbsolute,
            ShipEnergyWarpAbsolute,
            ShipEnergyTakeOffAbsolute
        }

        internal enum LiveBehavior
        {
            LiveApply,
            RequiresReload
        }

        // Which stats a change must reapply on the main thread.
        internal enum MainThreadApply
        {
            None,
            Mecha,
            Logistics
        }

        /// <summary>
        /// Section and key joined with '.', used in every log line.
        /// </summary>
        public string LogName { get { return Section + "." + Key; } }

        public ConfigEntryBase Entry;
        public Type ValueType;
        public string Section;
        public string Key;
        public string FieldName;
        public object DefaultValue;
        public object EditorMin;
        public object EditorMax;
        public object AcceptableValues;
        /// <summary>
        /// Bounds enforced on committed slider values, used only when HasRealRange is true.
        /// </summary>
        public double RealMin;
        public double RealMax;
        public bool HasRealRange;
        public string DisplayLabel;
        public string TabGroupLabel;
        public string TabLabel;
        public int ControlOrder;
        public DerivedValue Derived;
        public ControlKind Kind;
        public LiveBehavior Live;
        /// <summary>
        /// Called only for numeric changes, with the clamped value and before the change is logged.
        /// </summary>
        public Action<double> ApplyValue;
        public MainThreadApply ApplyOnMainThread;

        // Last committed (already clamped) value, seeded at attach; the old value
        // in change log lines.
        public object LastValue;
    }

    internal static class ConfigChangeRouter
    {
        private struct Rejection
        {
            public NonFiniteRejectingRange Range;
            public double Raw;
        }

        /// <summary>
        /// Filled by Clamp on whatever thread sets a value, and emptied by FlushRejections.
        /// </summary>
        private static readonly ConcurrentQueue<Rejection> _rejections = new ConcurrentQueue<Rejection>();

        /// <summary>
        /// Seconds without a change before FlushSave writes the file.
        /// </summary>
        private const float SaveQuietSeconds = 0.25f;
        /// <summary>
        /// Minimum gap between file-stamp checks, and the time a newer stamp must persist before a
        /// reload.
        /// </summary>
        private const float ExternalPollSeconds = 0.5f;
        private const float ExternalQuietSeconds = 0.25f;

        private static ConfigFile _config;
        /// <summary>
        /// Set while this class writes a clamped value back, so the SettingChanged event raised by
        /// that write is ignored.
        /// </summary>
        private static bool _suppress;
        /// <summary>
        /// ConsumeUiSyncRequest reads and clears this flag, while _dirty and _lastChange drive the
        /// save debounce in FlushSave.
        /// </summary>
        private static bool _uiNeedsSync;
        private static bool _dirty;
        private static float _lastChange;

        private static string _configPath;
        /// <summary>
        /// Last write time known to come from this process or from a reload already handled; a
        /// newer stamp on the file means an outside edit.
        /// </summary>
        private static DateTime _lastWriteUtc = DateTime.MinValue;
        private static DateTime _lastPoll = DateTime.MinValue;
        private static DateTime _externalSeenAt = DateTime.MinValue;
        private static bool _externalPending;

        /// <summary>
        /// Source label for change log lines, logged as "config" when null. The handlers read it
        /// without clearing it.
        /// </summary>
        public static string PendingSource;

        public static void Attach(ConfigFile config)
        {
            if (config == null) { return; }
            _config = config;
            _configPath = config.ConfigFilePath;
            _lastPoll = DateTime.MinValue;
            _externalSeenAt = DateTime.MinValue;
            _externalPending = false;
            try
            {
                if (!string.IsNullOrEmpty(_configPath) && File.Exists(_configPath))
                {
                    _lastWriteUtc = File.GetLastWriteTimeUtc(_configPath);
                }
            }
            catch (Exception e)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString());
            }

            // Seeds LastValue for every descriptor, so the first change logs a real old value and
            // an equal rewrite is skipped.
            IReadOnlyList<SettingDescriptor> all = SettingsRegistry.All;
            for (int i = 0; i < all.Count; i++)
            {
                SettingDescriptor d = all[i];
                d.LastValue = d.Entry.BoxedValue;

                // A value outside the real range on load has not passed through the
                // change handler, so clamp it, write it back once and log it;
                // NaN/Infinity values are left alone here.
                if (!d.HasRealRange || d.Kind != SettingDescriptor.ControlKind.Slider)
                {
                    continue;
                }
                double raw = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                if (double.IsNaN(raw) || double.IsInfinity(raw))
                {
                    continue;
                }
                // Example: a real range of 0.1 to 5 and a loaded 8 gives 5. The 5 is written back,
                // logged as 8 -> 5 (startup) at debug level, and saved by the next FlushSave.
                double clamped = Math.Min(d.RealMax, Math.Max(d.RealMin, raw));
                if (clamped == raw)
                {
                    continue;
                }
                // Brackets the write as HandleNumericChange does; the handler is only subscribed
                // after this loop.
                _suppress = true;
                try
                {
                    d.Entry.BoxedValue = Convert.ChangeType(clamped, d.ValueType, CultureInfo.InvariantCulture);
                }
                finally
                {
                    _suppress = false;
                }
                d.LastValue = clamped;
                LogChange(d, raw, clamped, "startup");
                MarkDirty();
            }

            // Subscribed last, so the startup clamps above are not handled as changes.
            config.SettingChanged += OnAnySettingChanged;
        }

        // Reports once whether a change requires the settings UI to resync.
        public static bool ConsumeUiSyncRequest()
        {
            // Only the first caller after a change sees true.
            if (!_uiNeedsSync) { return false; }
            _uiNeedsSync = false;
            return true;
        }

        // Saves once changes have been quiet for a moment, or at once when forced.
        public static void FlushSave(bool force)
        {
            if (_config == null) { return; }
            // A forced save skips both the dirty check and the quiet window.
            if (!force)
            {
                if (!_dirty) { return; }
                // Example: with changes at 10.0 s and 10.1 s, a call at 10.2 s waits and one at
                // 10.35 s saves.
                if (Time.realtimeSinceStartup - _lastChange < SaveQuietSeconds) { return; }
            }
            try
            {
                _config.Save();
                _dirty = false;
                if (!string.IsNullOrEmpty(_configPath) && File.Exists(_configPath))
                {
                    // Recording this save's stamp keeps PollExternalChanges from treating the
                    // plugin's own save as an outside edit.
                    _lastWriteUtc = File.GetLastWriteTimeUtc(_configPath);
                }
            }
            catch (Exception e)
            {
                // On failure _dirty stays set, so the next call tries again.
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString());
            }
        }

        // Queues a rejected non-finite value; FlushRejections logs it later.
        internal static void RecordRejection(NonFiniteRejectingRange range, double raw)
        {
            // Called from Clamp before any handler runs, so it only queues and logs nothing.
            if (range == null) { return; }
            _rejections.Enqueue(new Rejection { Range = range, Raw = raw });
        }

        // Idempotent drain. MarkDirty after logging keeps a rejection-only pass on
        // the normal save cadence; repeated passes are coalesced by FlushSave.
        public static void FlushRejections()
        {
            // Each queued rejection is logged once, with the "R" format so the exact rejected
            // value shows.
            if (_rejections.IsEmpty) { return; }
            Rejection r;
            while (_rejections.TryDequeue(out r))
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] rejected "
                    + ResolveRejectionName(r.Range) + ": '" + r.Raw.ToString("R", CultureInfo.InvariantCulture) + "'");
                MarkDirty();
            }
        }

        public static void PollExternalChanges()
        {
            if (_config == null || string.IsNullOrEmpty(_configPath)) { return; }
            DateTime now = DateTime.UtcNow;
            // Checks the file at most every 0.5 s, and the first call always checks.
            if (_lastPoll != DateTime.MinValue
                && (now - _lastPoll).TotalSeconds < ExternalPollSeconds) { return; }
            _lastPoll = now;

            DateTime writeTime;
            try
            {
                if (!File.Exists(_configPath)) { return; }
                writeTime = File.GetLastWriteTimeUtc(_configPath);
            }
            catch (Exception e)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString());
                return;
            }
            // A stamp that is not newer than the baseline needs no action and drops any pending
            // sighting.
            if (writeTime <= _lastWriteUtc)
            {
                _externalPending = false;
                return;
            }

            // The first sighting of a newer stamp only starts the quiet wait, so a file still
            // being written is not read half done. Example: a poll at 1.0 s sees the edit, and the
            // poll at 1.5 s finds at least 0.25 s elapsed and reloads.
            if (!_externalPending)
            {
                _externalPending = true;
                _externalSeenAt = now;
                return;
            }
            if ((now - _externalSeenAt).TotalSeconds < ExternalQuietSeconds) { return; }

            // The baseline moves forward before the reload, so a failing reload is not retried
            // until the file changes again.
            _lastWriteUtc = writeTime;
            _externalPending = false;
            _externalSeenAt = DateTime.MinValue;

            // Reload sets each entry from the file, and every value that differs reaches
            // OnAnySettingChanged to be clamped, applied and logged like any other change.
            try { _config.Reload(); }
            catch (Exception e) { DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString()); }

            // Re-read the write time after reload as the next poll's baseline.
            try
            {
                // Taking the stamp again means a write made during the reload is not seen as
                // another outside edit.
                if (File.Exists(_configPath)) { _lastWriteUtc = File.GetLastWriteTimeUtc(_configPath); }
            }
            catch (Exception e) { DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString()); }
        }

        // Falls back to searching the registry for ranges without an owner.
        private static string ResolveRejectionName(NonFiniteRejectingRange range)
        {
            // Without an Owner, the range is matched by reference against each entry's
            // AcceptableValues.
            if (range != null && range.Owner != null) { return range.Owner.LogName; }

            IReadOnlyList<SettingDescriptor> all = SettingsRegistry.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (ReferenceEquals(all[i].Entry.Description.AcceptableValues, range))
                {
                    return all[i].LogName;
                }
            }
            return "unknown setting";
        }

        private static void OnAnySettingChanged(object sender, SettingChangedEventArgs e)
        {
            try
            {
                // Ignores the echo of this class's own clamped write-back, and entries not in the
                // registry.
                if (_suppress || e == null || e.ChangedSetting == null) { return; }
                SettingDescriptor d;
                if (!SettingsRegistry.TryGet(e.ChangedSetting, out d)) { return; }

                // Dispatches by Kind. Exceptions from a handler or from ApplyValue are logged here
                // and not passed back to the code that set the value.
                if (d.Kind == SettingDescriptor.ControlKind.Slider) { HandleNumericChange(d, e.ChangedSetting); }
                else if (d.Kind == SettingDescriptor.ControlKind.Checkbox) { HandleBooleanChange(d, e.ChangedSetting); }
                else { HandleOtherChange(d, e.ChangedSetting); }
            }
            catch (Exception ex)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(ex.ToString());
            }
        }

        private static void HandleNumericChange(SettingDescriptor d, ConfigEntryBase setting)
        {
            // Every numeric entry is handled as a double and converted back through ValueType on
            // write-back.
            double raw = Convert.ToDouble(setting.BoxedValue, CultureInfo.InvariantCulture);
            double committed = raw;

            if (d.HasRealRange)
            {
                // A non-finite value is logged and dropped: nothing is applied and LastValue keeps
                // the old value.
                if (double.IsNaN(raw) || double.IsInfinity(raw))
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] rejected "
                        + d.LogName + ": '" + raw.ToString("R", CultureInfo.InvariantCulture) + "'");
                    return;
                }
                // Example: with RealMax 5, a new value of 7 commits 5. The entry is set back to 5
                // with _suppress on, so that set is not handled a second time.
                committed = Math.Min(d.RealMax, Math.Max(d.RealMin, raw));
                if (committed != raw)
                {
                    _suppress = true;
                    try { setting.BoxedValue = Convert.ChangeType(committed, d.ValueType, CultureInfo.InvariantCulture); }
                    finally { _suppress = false; }
                }
            }

            // A null LastValue counts as no change, so the value is neither applied nor logged. A
            // clamp that lands on the current value also ends here.
            double previous = d.LastValue == null ? committed : Convert.ToDouble(d.LastValue, CultureInfo.InvariantCulture);
            if (previous == committed) { return; }

            // If ApplyValue throws, the steps below are skipped and LastValue keeps the old value.
            if (d.ApplyValue != null) { d.ApplyValue(committed); }
            LogChange(d, previous, committed, PendingSource);
            d.LastValue = committed;
            // Numeric changes always ask for a UI resync, whatever PendingSource is.
            _uiNeedsSync = true;
            MarkDirty();

            // Mecha or logistics stats are reapplied later through MainThreadQueue, after the
            // config state is updated.
            if (d.ApplyOnMainThread == SettingDescriptor.MainThreadApply.Mecha)
            {
                MainThreadQueue.EnqueueApplyMechaStats();
            }
            else if (d.ApplyOnMainThread == SettingDescriptor.MainThreadApply.Logistics)
            {
                MainThreadQueue.EnqueueApplyLogisticsStats();
            }
        }

        private static void HandleBooleanChange(SettingDescriptor d, ConfigEntryBase setting)
        {
            bool value = Convert.ToBoolean(setting.BoxedValue, CultureInfo.InvariantCulture);
            // A missing LastValue reads as false, so a first true is logged as false -> true.
            bool previous = d.LastValue != null && Convert.ToBoolean(d.LastValue, CultureInfo.InvariantCulture);
            if (previous == value) { return; }

            d.LastValue = value;
            // The DEBUG entry also switches the plugin flag at once, and that flag gates TraceLog.
            if (setting == DSP_Config.Debug_CONFIG.DEBUG)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG = value;
            }
            LogChange(d, previous, value, PendingSource);
            // A change from source "slider" asks for no resync; every other source, including
            // null, does.
            if (PendingSource != "slider") { _uiNeedsSync = true; }
            MarkDirty();
        }

        private static void HandleOtherChange(SettingDescriptor d, ConfigEntryBase setting)
        {
            object value = setting.BoxedValue;
            // Compares with object.Equals, so an equal boxed value of the same type counts as
            // unchanged.
            if (object.Equals(d.LastValue, value)) { return; }
            object previous = d.LastValue;
            d.LastValue = value;
            LogChange(d, previous, value, PendingSource);
            if (PendingSource != "slider") { _uiNeedsSync = true; }
            MarkDirty();
        }

        private static void LogChange(SettingDescriptor d, object oldValue, object newValue, string source)
        {
            // Example: a name Section.Key with a null source logs as "[SCT] Section.Key: 1 -> 2
            // (config)". A name that already ends in ':' gets no second colon.
            string sourceLabel = source ?? "config";
            string name = d.LogName;
            string line = name.EndsWith(":", StringComparison.Ordinal)
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    "[SCT] {0} {1} -> {2} ({3})",
                    name,
                    oldValue,
                    newValue,
                    sourceLabel)
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "[SCT] {0}: {1} -> {2} ({3})",
                    name,
                    oldValue,
                    newValue,
                    sourceLabel);
            // Startup clamps log at debug level, and all other changes at info.
            if (source == "startup")
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug(line);
            }
            else
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo(line);
            }
        }

        // Marks the config for saving and restarts the quiet window.
        private static void MarkDirty()
        {
            // Each call restarts the quiet window, so a burst of changes saves once,
            // SaveQuietSeconds after the last one.
            _dirty = true;
            _lastChange = Time.realtimeSinceStartup;
        }
   }
}
