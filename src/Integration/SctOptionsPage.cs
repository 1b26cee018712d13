/*
 * Builds a vertical options page from the registered setting descriptors and returns the total
 * height used. Each row sits at a running y offset. Numeric settings get a slider row with a value
 * label, a text box and an optional derived readout, and other kinds get a toggle. The four maps
 * keep the controls from the latest Build so that edits and SyncControls can refresh them. User
 * edits write the entry's BoxedValue while ConfigChangeRouter.PendingSource is "options", and the
 * shared _syncing flag keeps programmatic control updates from being written back as edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DSP_Speed_and_Consumption_Tweaks.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace DSP_Speed_and_Consumption_Tweaks.Integration
{
    internal static class SctOptionsPage
    {
        /// <summary>
        /// Each row and each header is 40 units tall, plus RowGap or HeaderGap, so a header
        /// advances y by 48 and a row by 40.
        /// </summary>
        private const float PageWidth = 600f;
        private const float RowGap = 0f;
        private const float HeaderGap = 8f;

        /// <summary>
        /// These maps are filled only for controls that SliderRow actually returned, and each Build
        /// clears them.
        /// </summary>
        private static readonly Dictionary<SettingDescriptor, Slider> Sliders = new Dictionary<SettingDescriptor, Slider>();
        private static readonly Dictionary<SettingDescriptor, Text> ValueTexts = new Dictionary<SettingDescriptor, Text>();
        private static readonly Dictionary<SettingDescriptor, InputField> Inputs = new Dictionary<SettingDescriptor, InputField>();
        private static readonly Dictionary<SettingDescriptor, Text> DerivedTexts = new Dictionary<SettingDescriptor, Text>();

        /// <summary>
        /// True while code sets control values, so the change callbacks return early and don't
        /// write the setting again.
        /// </summary>
        private static bool _syncing;

        /// <summary>
        /// A null parent returns 0 and leaves the maps from any earlier build untouched.
        /// </summary>
        public static float Build(RectTransform parent)
        {
            if (parent == null)
                return 0f;

            Sliders.Clear();
            ValueTexts.Clear();
            Inputs.Clear();
            DerivedTexts.Clear();

            // Tab-grouped settings come first, ordered by ControlOrder and then by Section and Key
            // compared ordinally, so ties still get a fixed order.
            var tabbed = SettingsRegistry.All
                .Where(d => d.Kind != SettingDescriptor.ControlKind.Unsupported)
                .Where(d => d.TabGroupLabel != null)
                .OrderBy(d => d.ControlOrder)
                .ThenBy(d => d.Section, StringComparer.Ordinal)
                .ThenBy(d => d.Key, StringComparer.Ordinal)
                .ToList();

            // The remaining settings keep the order from Ordered() and are grouped under their
            // Section instead.
            var remainder = SettingsRegistry.Ordered()
                .Where(d => d.Kind != SettingDescriptor.ControlKind.Unsupported)
                .Where(d => d.TabGroupLabel == null)
                .ToList();

            float y = 0f;

            string lastLabel = null;
            foreach (var d in tabbed)
            {
                // A header appears only when the trimmed label differs from the previous row's, so
                // labels A, B, A produce three headers.
                var label = d.TabGroupLabel.Trim();
                if (!string.Equals(label, lastLabel, StringComparison.Ordinal))
                {
                    lastLabel = label;
                    UiFactory.Label(parent, label, 0f, y, PageWidth, 0, true, UiFactory.TextColor);
                    y += UiFactory.HeaderHeight + HeaderGap;
                }

                if (d.Kind == SettingDescriptor.ControlKind.Slider)
                    y = BuildNumeric(parent, d, y);
                else
                {
                    // The toggle starts on only when BoxedValue is a boolean true, and any other
                    // value shows as off.
                    UiFactory.ToggleRow(parent, d.DisplayLabel, 0f, y, PageWidth,
                        d.Entry.BoxedValue is bool b && b,
                        value => ApplyBoolean(d, value));
                    y += UiFactory.ToggleRowHeight + RowGap;
                }
            }

            string lastSection = null;
            foreach (var d in remainder)
            {
                // Sections are compared untrimmed, and the first rows with a null Section get no
                // header because null equals the initial lastSection.
                if (!string.Equals(d.Section, lastSection, StringComparison.Ordinal))
                {
                    lastSection = d.Section;
                    UiFactory.Label(parent, lastSection, 0f, y, PageWidth, 0, true, UiFactory.TextColor);
                    y += UiFactory.HeaderHeight + HeaderGap;
                }

                if (d.Kind == SettingDescriptor.ControlKind.Slider)
                {
                    y = BuildNumeric(parent, d, y);
                    continue;
                }

                UiFactory.ToggleRow(parent, d.DisplayLabel, 0f, y, PageWidth,
                    d.Entry.BoxedValue is bool b && b,
                    value => ApplyBoolean(d, value));
                y += UiFactory.ToggleRowHeight + RowGap;
            }

            return y;
        }

        private static float BuildNumeric(RectTransform parent, SettingDescriptor d, float y)
        {
            float current = Convert.ToSingle(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
            // The slider range is EditorMin or 0 up to EditorMax, or else twice the current value
            // but at least 1. A current value of 3 gives 0 to 6, and 0.2 gives 0 to 1. If the
            // maximum is not above the minimum, it becomes minimum plus 1, so 5 and 5 give 5 to 6.
            float slMin = d.EditorMin != null ? Convert.ToSingle(d.EditorMin, CultureInfo.InvariantCulture) : 0f;
            float slMax = d.EditorMax != null ? Convert.ToSingle(d.EditorMax, CultureInfo.InvariantCulture) : Math.Max(current * 2f, 1f);
            if (slMax <= slMin) slMax = slMin + 1f;

            Text valueText;
            InputField input;
            Text derivedText;
            var slider = UiFactory.SliderRow(parent, d.DisplayLabel, 0f, y, PageWidth,
                slMin, slMax, current,
                value => ApplyNumeric(d, value),
                out valueText, out input, out derivedText);

            if (derivedText != null)
            {
                // The derived readout is filled now and is recomputed by SyncControls.
                derivedText.text = UiFactory.FormatDerived(d);
                DerivedTexts[d] = derivedText;
            }

            if (input != null)
            {
                // Typed text is applied only when editing ends, through OnInputEndEdit.
                input.onEndEdit.AddListener(text => OnInputEndEdit(d, text));
                Inputs[d] = input;
            }

            if (slider != null)
                Sliders[d] = slider;
            if (valueText != null)
                ValueTexts[d] = valueText;

            return y + UiFactory.RowHeight + RowGap;
        }

        /// <summary>
        /// Slider moves and committed text both arrive here. Convert.ChangeType turns the float
        /// into the setting's ValueType, so 2.6 becomes 3 for an int setting. The value read back
        /// is whatever the entry holds afterwards, and that is what the controls show.
        /// </summary>
        private static void ApplyNumeric(SettingDescriptor d, float raw)
        {
            if (_syncing)
                return;

            double stored;
            // The tag is cleared in finally, so only this write is marked "options" even if the
            // conversion throws, and the exception still propagates.
            ConfigChangeRouter.PendingSource = "options";
            try
            {
                d.Entry.BoxedValue = Convert.ChangeType(raw, d.ValueType, CultureInfo.InvariantCulture);
                stored = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
            }
            finally
            {
                ConfigChangeRouter.PendingSource = null;
            }

            // Setting slider.value below would fire its callback, and the flag turns that call
            // into a no-op.
            _syncing = true;
            try
            {
                if (ValueTexts.TryGetValue(d, out var valueText) && valueText != null)
                    valueText.text = Format(stored);

                if (Inputs.TryGetValue(d, out var input) && input != null)
                    input.text = Format(stored);

                if (Sliders.TryGetValue(d, out var slider) && slider != null)
                {
                    // The slider is moved only when it differs by more than 0.0001.
                    if (Math.Abs(slider.value - (float)stored) > 0.0001f)
                        slider.value = (float)stored;
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        public static void SyncControls()
        {
            // Nothing has been built yet, so there is nothing to refresh.
            if (Sliders.Count == 0 && ValueTexts.Count == 0 && Inputs.Count == 0 && DerivedTexts.Count == 0)
                return;

            _syncing = true;
            try
            {
                foreach (var kv in Sliders)
                {
                    // A destroyed Unity object compares equal to null, so controls from a closed
                    // page are skipped.
                    if (kv.Value == null)
                    {
                        continue;
                    }
                    float v = Convert.ToSingle(kv.Key.Entry.BoxedValue, CultureInfo.InvariantCulture);
                    if (Math.Abs(kv.Value.value - v) > 0.0001f)
                        kv.Value.value = v;
                }

                foreach (var kv in ValueTexts)
                {
                    if (kv.Value == null)
                    {
                        continue;
                    }
                    double v = Convert.ToDouble(kv.Key.Entry.BoxedValue, CultureInfo.InvariantCulture);
                    kv.Value.text = Format(v);
                }

                foreach (var kv in Inputs)
                {
                    if (kv.Value == null)
                    {
                        continue;
                    }
                    double v = Convert.ToDouble(kv.Key.Entry.BoxedValue, CultureInfo.InvariantCulture);
                    kv.Value.text = Format(v);
                }

                foreach (var kv in DerivedTexts)
                {
                    if (kv.Value == null)
                    {
                        continue;
                    }

                    kv.Value.text = UiFactory.FormatDerived(kv.Key);
                }
            }
            catch (Exception e)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString());
            }
            finally
            {
                _syncing = false;
            }
        }

        private static void OnInputEndEdit(SettingDescriptor d, string text)
        {
            if (_syncing)
                return;

            // Empty, unparsable, NaN or infinite text is logged and the box is restored to the
            // stored value.
            if (!TryParse(text, out var parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed))
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning(
                    "[SCT] rejected " + d.LogName + ": '" + text + "'");
                RevertInput(d);
                return;
            }

            ApplyNumeric(d, (float)parsed);
        }

        /// <summary>
        /// Tries the current culture first and then the invariant culture with commas turned into
        /// dots. In a dot-decimal culture, "1,5" fails the first try and parses as 1.5 on the
        /// second.
        /// </summary>
        private static bool TryParse(string text, out double value)
        {
            value = 0;
            var t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
                return false;

            if (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return true;

            if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;

            return false;
        }

        private static void RevertInput(SettingDescriptor d)
        {
            if (!Inputs.TryGetValue(d, out var input) || input == null)
                return;
            input.text = Format(Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture));
        }

        private static void ApplyBoolean(SettingDescriptor d, bool value)
        {
            if (_syncing)
                return;

            ConfigChangeRouter.PendingSource = "options";
            try
            {
                d.Entry.BoxedValue = value;
            }
            finally
            {
                ConfigChangeRouter.PendingSource = null;
            }
        }

        private static string Format(double value)
        {
            // Shows at least one decimal and at most three, so 2 becomes "2.0" and 0.12345 becomes
            // "0.123" in a dot-decimal culture. It uses the current culture, which TryParse tries
            // first.
            return value.ToString("0.0##", CultureInfo.CurrentCulture);
        }
    }
}
