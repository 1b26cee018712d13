/*
 * Stand-in for the DSP_mod_settings plug-in (assembly DSP_mod_settings), the settings panel that the
 * plug-in registers its settings in and cannot be had here. It holds only what ModSettingsBridge
 * resolves by reflection: ModSettingsApi.RegisterTab giving a TabHandle, TabHandle.Group giving a
 * GroupHandle, and GroupHandle.FloatRange, Float and Selection. It keeps what is registered, in the
 * panel's order (tabs and groups by their order value), and a control is used as the panel would:
 * Shown reads its getter, and Choose calls its setter with the user's value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DSP_Mod_Settings
{
    /// <summary>The panel's registration entry point.</summary>
    public static class ModSettingsApi
    {
        private static readonly List<TabHandle> _tabs = new List<TabHandle>();

        /// <summary>Registered tabs as the panel lists them: by order, then in registration order.</summary>
        public static IReadOnlyList<TabHandle> Tabs => _tabs;

        /// <summary>Adds a tab owned by the plug-in with this GUID.</summary>
        public static TabHandle RegisterTab(string guid, string title, int order)
        {
            var tab = new TabHandle(guid, title, order);
            Insert(_tabs, tab, t => t.Order);
            return tab;
        }

        /// <summary>
        /// Inserts after every item whose order is not greater, so equal orders keep registration
        /// order; e.g. orders 0, 2 and then 1 are held as 0, 1, 2.
        /// </summary>
        internal static void Insert<T>(List<T> list, T item, Func<T, int> order)
        {
            int i = list.Count;
            while (i > 0 && order(list[i - 1]) > order(item)) i--;
            list.Insert(i, item);
        }
    }

    /// <summary>One tab of the panel and its groups.</summary>
    public sealed class TabHandle
    {
        private readonly List<GroupHandle> _groups = new List<GroupHandle>();

        internal TabHandle(string guid, string title, int order)
        {
            Guid = guid;
            Title = title;
            Order = order;
        }

        public string Guid { get; }

        public string Title { get; }

        public int Order { get; }

        /// <summary>Groups as the tab lists them, by order.</summary>
        public IReadOnlyList<GroupHandle> Groups => _groups;

        public GroupHandle Group(string title, int order)
        {
            var group = new GroupHandle(title, order);
            ModSettingsApi.Insert(_groups, group, g => g.Order);
            return group;
        }
    }

    /// <summary>One titled group of controls inside a tab, in registration order.</summary>
    public sealed class GroupHandle
    {
        private readonly List<Control> _controls = new List<Control>();

        internal GroupHandle(string title, int order)
        {
            Title = title;
            Order = order;
        }

        public string Title { get; }

        public int Order { get; }

        public IReadOnlyList<Control> Controls => _controls;

        /// <summary>A slider from min to max.</summary>
        public void FloatRange(string label, Func<float> getter, Action<float> setter, float min, float max) =>
            _controls.Add(new Control(label, Control.ControlKind.FloatRange, getter, setter, null, null, min, max, null));

        /// <summary>A number field.</summary>
        public void Float(string label, Func<float> getter, Action<float> setter) =>
            _controls.Add(new Control(label, Control.ControlKind.Float, getter, setter, null, null, 0f, 0f, null));

        /// <summary>A drop-down of fixed options.</summary>
        public void Selection(string label, Func<string> getter, Action<string> setter, string[] options) =>
            _controls.Add(new Control(label, Control.ControlKind.Selection, null, null, getter, setter, 0f, 0f, options));
    }

    /// <summary>One registered control with the getter and setter the plug-in gave it.</summary>
    public sealed class Control
    {
        public enum ControlKind { FloatRange, Float, Selection }

        private readonly Func<float> _getNumber;
        private readonly Action<float> _setNumber;
        private readonly Func<string> _getText;
        private readonly Action<string> _setText;

        internal Control(string label, ControlKind kind, Func<float> getNumber, Action<float> setNumber,
            Func<string> getText, Action<string> setText, float min, float max, string[] options)
        {
            Label = label;
            Kind = kind;
            _getNumber = getNumber;
            _setNumber = setNumber;
            _getText = getText;
            _setText = setText;
            Min = min;
            Max = max;
            Options = options;
        }

        public string Label { get; }

        public ControlKind Kind { get; }

        /// <summary>A FloatRange's ends; 0 for the other kinds.</summary>
        public float Min { get; }

        public float Max { get; }

        /// <summary>A Selection's options; null for the other kinds.</summary>
        public string[] Options { get; }

        /// <summary>What the panel shows: the getter's value, a number in the invariant culture.</summary>
        public string Shown => Kind == ControlKind.Selection
            ? _getText()
            : _getNumber().ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// The user sets a number; a FloatRange slider stops at its ends, so the value is clamped
        /// first, e.g. 50 on a 0.1 to 10 slider calls the setter with 10.
        /// </summary>
        public void Choose(float value)
        {
            if (Kind == ControlKind.FloatRange) value = Math.Max(Min, Math.Min(Max, value));
            _setNumber(value);
        }

        /// <summary>The user picks one of a Selection's options.</summary>
        public void Choose(string option) => _setText(option);
    }
}
