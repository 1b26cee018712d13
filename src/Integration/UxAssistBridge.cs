/*
 * Adds a settings page to another mod's config window through reflection, and only when that
 * window's type is found at run time. TryAttach, with a few more tries through RetryAttach, finds
 * the window type, resolves its control builders by exact signature and chains OnUICreatedBridge
 * onto the window's static OnUICreated delegate. When the host raises that delegate, BuildUi lays
 * out a root tab, one button and panel per section, and one row of controls per setting, all
 * created through Call on the stored window object. Slider moves and typed edits write the
 * setting's entry. RefreshDisplay then pushes the stored value back into the slider, field and
 * readout under the _syncing flag, and SyncControls does this for every row.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Integration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Text;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;
    using DSP_Speed_and_Consumption_Tweaks.Settings;

    /// <summary>Optional reflection bridge to UXAssist's config window.</summary>
    internal static class UxAssistBridge
    {
        /// <summary>
        /// Assembly-qualified name, so Type.GetType looks only in the named assembly and returns
        /// null rather than throwing when that assembly is not loaded; TryAttach treats that null
        /// as the host being absent.
        /// </summary>
        private const string TypeName = "UXAssist.UI.MyConfigWindow, UXAssist";
        private const string DefaultGroupObjName = "tabl-group-label";
        /// <summary>
        /// Caps the number of TryAttach runs made through RetryAttach; a direct TryAttach call is
        /// not counted.
        /// </summary>
        private const int MaxAttachAttempts = 5;
        /// <summary>
        /// Vertical step per slider row: the label sits at y and the slider, field and readout 22
        /// units lower, so rows inside a panel start at 10, 66, 122 and so on.
        /// </summary>
        private const float ControlSpacing = 56f;
        private const float ValueLabelX = 250f;
        private const float TitleY = 6f;
        /// <summary>
        /// Section buttons sit on this row below the title; RenderControl also uses this value as
        /// the vertical step after a checkbox row.
        /// </summary>
        private const float SectionButtonY = 36f;
        /// <summary>
        /// Buttons are laid out left to right with a step of width plus gap, so their x positions
        /// are 0, 122, 244 and so on.
        /// </summary>
        private const float SectionButtonWidth = 110f;
        private const float SectionButtonGap = 12f;
        /// <summary>
        /// Panels are anchored at the tab's top-left and moved down by this amount, so they start
        /// below the title and the button row.
        /// </summary>
        private const float SectionTop = 80f;
        private const string RootTabLabel = "SCT";

        /// <summary>Format of the typed-value field. It has no grouping separator, so the shown
        /// text parses back through OnFieldEndEdit.</summary>
        private const string FieldFormat = "0.0##";

        /// <summary>
        /// Exact parameter lists that pick overloads by signature; each must match the argument
        /// order later passed through Call, or Invoke fails and Call returns null.
        /// </summary>
        private static readonly Type[] AddTabGroupParams = new Type[] { typeof(RectTransform), typeof(string), typeof(string) };
        private static readonly Type[] AddTabParams = new Type[] { typeof(RectTransform), typeof(string) };
        private static readonly Type[] AddButtonParams = new Type[] { typeof(float), typeof(float), typeof(RectTransform), typeof(string), typeof(int), typeof(string), typeof(UnityAction) };
        /// <summary>
        /// Same method name as AddButtonParams with an extra width argument in third place, so the
        /// two lists resolve to two different AddButton overloads.
        /// </summary>
        private static readonly Type[] AddButtonSizedParams = new Type[] { typeof(float), typeof(float), typeof(float), typeof(RectTransform), typeof(string), typeof(int), typeof(string), typeof(UnityAction) };
        private static readonly Type[] AddText2Params = new Type[] { typeof(float), typeof(float), typeof(RectTransform), typeof(string), typeof(int), typeof(string) };
        private static readonly Type[] AddSliderParams = new Type[] { typeof(float), typeof(float), typeof(RectTransform), typeof(float), typeof(float), typeof(float), typeof(string), typeof(float) };
        private static readonly Type[] AddInputFieldParams = new Type[] { typeof(float), typeof(float), typeof(RectTransform), typeof(string), typeof(int), typeof(string), typeof(UnityAction<string>), typeof(UnityAction<string>) };
        private static readonly Type[] AddCheckBoxParams = new Type[] { typeof(float), typeof(float), typeof(RectTransform), typeof(global::BepInEx.Configuration.ConfigEntry<bool>), typeof(string), typeof(int) };

        /// <summary>
        /// Window instance handed in by the OnUICreated hook; Call returns null until it is set.
        /// </summary>
        private static object _window;
        /// <summary>
        /// Set as soon as the window type is found, even if the hook or the members then fail to
        /// resolve, and this stops RetryAttach.
        /// </summary>
        private static bool _resolved;
        private static bool _notDetectedLogged;
        private static int _attachAttempts;
        private static MethodInfo _addTabGroup, _addTab, _addSlider, _addInputField;
        private static MethodInfo _addCheckBox, _addText2, _addButton, _addButtonSized;

        /// <summary>
        /// Only the root tab is stored here, under RootTabLabel.
        /// </summary>
        private static readonly Dictionary<string, RectTransform> _tabs =
            new Dictionary<string, RectTransform>();

        /// <summary>Rendered controls per setting, kept for RefreshDisplay.</summary>
        private static readonly Dictionary<SettingDescriptor, object> _sliders =
            new Dictionary<SettingDescriptor, object>();
        /// <summary>
        /// Like the other maps keyed by descriptor or section, it is cleared at the start of each
        /// BuildUi, so only controls from the latest build are refreshed.
        /// </summary>
        private static readonly Dictionary<SettingDescriptor, InputField> _fields =
            new Dictionary<SettingDescriptor, InputField>();
        private static readonly Dictionary<SettingDescriptor, Text> _valueLabels =
            new Dictionary<SettingDescriptor, Text>();
        /// <summary>
        /// Maps each section name to its panel; SelectSection walks this whole map so that exactly
        /// the chosen panel is active.
        /// </summary>
        private static readonly Dictionary<string, RectTransform> _sectionPanels =
            new Dictionary<string, RectTransform>();
        /// <summary>
        /// A button is kept under its section name only when the host call returned an object.
        /// </summary>
        private static readonly Dictionary<string, object> _sectionButtons =
            new Dictionary<string, object>();
        /// <summary>
        /// True while RefreshDisplay writes values into controls, so slider events raised by those
        /// writes are ignored in OnSliderChanged instead of being written back to the entry.
        /// </summary>
        private static bool _syncing;

        public static void TryAttach()
        {
            // Every failure is logged and caught here, so no exception leaves TryAttach.
            try
            {
                Type type = Type.GetType(TypeName);
                if (type == null)
                {
                    // Logged only once per run, however many retries reach this point.
                    if (!_notDetectedLogged)
                    {
                        _notDetectedLogged = true;
                        DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] UXAssist not detected");
                    }
                    return;
                }

                _resolved = true;

                // The hook is a public static delegate field, not an event, so it is read and
                // written directly through FieldInfo.
                FieldInfo hook = type.GetField("OnUICreated", BindingFlags.Public | BindingFlags.Static);
                if (hook == null)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] UXAssist OnUICreated missing");
                    return;
                }

                Version version = type.Assembly.GetName().Version;
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] UXAssist " + (version == null ? string.Empty : version.ToString()) + " detected");

                // Without all six required builders nothing is subscribed, so the page is never
                // built.
                if (!ResolveMembers(type))
                {
                    return;
                }

                // The method is fetched by reflection so that a delegate of the field's own type
                // can be made; if its parameters don't fit that type, CreateDelegate throws and
                // the catch below logs it.
                MethodInfo bridge = typeof(UxAssistBridge).GetMethod("OnUICreatedBridge", BindingFlags.NonPublic | BindingFlags.Static);
                if (bridge == null)
                {
                    return;
                }

                Delegate handler = Delegate.CreateDelegate(hook.FieldType, bridge);
                // Combine keeps any handlers already on the field, and it returns only this
                // handler when the field is still null.
                hook.SetValue(null, Delegate.Combine((Delegate)hook.GetValue(null), handler));
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
            }
        }

        /// <summary>
        /// Both button overloads are optional: without them each section still gets its panel and
        /// rows but no button.
        /// </summary>
        private static bool ResolveMembers(Type windowType)
        {
            _addTabGroup = ResolveMember(windowType, "AddTabGroup", AddTabGroupParams);
            _addTab = ResolveMember(windowType, "AddTab", AddTabParams);
            _addSlider = ResolveMember(windowType, "AddSlider", AddSliderParams);
            _addInputField = ResolveMember(windowType, "AddInputField", AddInputFieldParams);
            _addCheckBox = ResolveMember(windowType, "AddCheckBox", AddCheckBoxParams);
            _addText2 = ResolveMember(windowType, "AddText2", AddText2Params);
            _addButton = ResolveMember(windowType, "AddButton", AddButtonParams);
            _addButtonSized = ResolveMember(windowType, "AddButton", AddButtonSizedParams);

            return _addTabGroup != null && _addTab != null
                && _addSlider != null && _addInputField != null && _addCheckBox != null && _addText2 != null;
        }

        private static MethodInfo ResolveMember(Type windowType, string name, Type[] parameterTypes)
        {
            // GetMethod with a type array matches only public methods with exactly these parameter
            // types.
            MethodInfo member = windowType.GetMethod(name, parameterTypes);
            if (member == null)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] UXAssist member missing: " + name);
            }

            return member;
        }

        /// <summary>
        /// Tries to attach again while UXAssist is unresolved, up to MaxAttachAttempts times.
        /// </summary>
        public static void RetryAttach()
        {
            // Does nothing once the type has been found or after five counted retries.
            if (_resolved || _attachAttempts >= MaxAttachAttempts)
            {
                return;
            }

            _attachAttempts++;
            TryAttach();
        }

        /// <summary>
        /// The host passes its window object and root transform; the window is stored before
        /// building because every Call goes through it.
        /// </summary>
        private static void OnUICreatedBridge(object wnd, RectTransform trans)
        {
            try
            {
                _window = wnd;
                BuildUi(trans);
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
            }
        }

        private static void BuildUi(RectTransform trans)
        {
            if (_window == null || trans == null)
            {
                return;
            }

            // The maps are cleared first, so a rebuild drops references to controls from an
            // earlier build.
            _tabs.Clear();
            _sliders.Clear();
            _fields.Clear();
            _valueLabels.Clear();
            _sectionPanels.Clear();
            _sectionButtons.Clear();

            // Settings are copied in the registry's enumeration order, which sets both section
            // order and row order; an empty registry adds no tab at all.
            List<SettingDescriptor> sorted = new List<SettingDescriptor>(SettingsRegistry.Renderable);
            if (sorted.Count == 0)
            {
                return;
            }

            // Called only for its side effect; the result is not used.
            Call("AddTabGroup", trans, string.Empty, DefaultGroupObjName);

            // Everything else hangs off this tab, so building stops if it was not created.
            RectTransform rootTab = Call("AddTab", trans, RootTabLabel) as RectTransform;
            if (rootTab == null)
            {
                return;
            }

            _tabs[RootTabLabel] = rootTab;
            Call("AddText2", 0f, TitleY, rootTab, "Speed & Consumption Tweaks", 16, "sct-title");

            // Sections are listed in order of first appearance, and a null label and a blank one
            // both become the empty name. For example, labels "Speed", " Power ", "Speed" give the
            // list "Speed", "Power".
            List<string> sectionOrder = new List<string>();
            foreach (SettingDescriptor d in sorted)
            {
                string section = d.TabGroupLabel == null ? string.Empty : d.TabGroupLabel.Trim();
                if (!sectionOrder.Contains(section))
                {
                    sectionOrder.Add(section);
                }
            }

            float buttonX = 0f;
            foreach (string sectionName in sectionOrder)
            {
                // Each button's callback captures its own section name.
                UnityAction callback = delegate { SelectSection(sectionName); };
                // The sized overload gives every button the same width, which matches the fixed
                // step added to buttonX.
                object button = _addButtonSized != null
                    ? Call("AddButtonSized", buttonX, SectionButtonY, SectionButtonWidth, rootTab, sectionName, 15, "sct-section-" + SanitizeName(sectionName), callback)
                    : Call("AddButton", buttonX, SectionButtonY, rootTab, sectionName, 15, "sct-section-" + SanitizeName(sectionName), callback);
                if (button != null)
                {
                    _sectionButtons[sectionName] = button;
                }

                // A panel is created even when no button came back, so every section still gets
                // its rows.
                _sectionPanels[sectionName] = CreateSectionPanel(rootTab, sectionName);
                buttonX += SectionButtonWidth + SectionButtonGap;
            }

            // Each section keeps its own running y, starting at 10 inside its panel; slider,
            // slider, checkbox rows land at 10, 66 and 122, and the next free y is 158.
            Dictionary<string, float> sectionY = new Dictionary<string, float>();
            foreach (SettingDescriptor d in sorted)
            {
                string section = d.TabGroupLabel == null ? string.Empty : d.TabGroupLabel.Trim();
                RectTransform panel;
                if (_sectionPanels.TryGetValue(section, out panel) && panel != null)
                {
                    float panelY;
                    if (!sectionY.TryGetValue(section, out panelY))
                    {
                        panelY = 10f;
                        sectionY[section] = panelY;
                    }

                    RenderControl(panel, ref panelY, d);
                    sectionY[section] = panelY;
                }
            }

            // Only the first section is shown at first; sectionOrder is not empty here because
            // sorted held at least one setting.
            SelectSection(sectionOrder[0]);
        }

        private static RectTransform CreateSectionPanel(RectTransform tab, string section)
        {
            // Builds an empty child whose anchors and pivot are at the tab's top-left, so its
            // position counts downward from there; its size is fixed at 600 by 320.
            GameObject panelGo = new GameObject("sct-section-panel-" + SanitizeName(section));
            RectTransform panel = panelGo.AddComponent<RectTransform>();
            // Passing false keeps the local values instead of preserving the world position, so
            // the anchors set below act in the tab's space.
            panel.SetParent(tab, false);
            panel.anchorMin = new Vector2(0f, 1f);
            panel.anchorMax = new Vector2(0f, 1f);
            panel.pivot = new Vector2(0f, 1f);
            panel.anchoredPosition = new Vector2(0f, -SectionTop);
            panel.sizeDelta = new Vector2(600f, 320f);
            return panel;
        }

        private static void SelectSection(string section)
        {
            // Section names are compared ordinally, and a null name leaves every panel's active
            // state unchanged; the empty name is the section of settings with a blank label.
            if (section == null)
            {
                return;
            }

            foreach (KeyValuePair<string, RectTransform> kv in _sectionPanels)
            {
                RectTransform panel = kv.Value;
                if (panel != null)
                {
                    panel.gameObject.SetActive(string.Equals(kv.Key, section, StringComparison.Ordinal));
                }
            }
        }

        private static string SanitizeName(string value)
        {
            // Turns a section label into an object name: every character that is not a letter or
            // digit becomes '-', so "Belt speed+" gives "Belt-speed-", and a null or empty label
            // gives "section".
            StringBuilder sb = new StringBuilder();
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                sb.Append(char.IsLetterOrDigit(c) ? c : '-');
            }

            return sb.Length == 0 ? "section" : sb.ToString();
        }

        /// <summary>
        /// A slider setting gets a label, a slider, a typed-value field and a derived readout;
        /// a checkbox setting gets a checkbox bound to its bool entry.
        /// </summary>
        private static void RenderControl(RectTransform tab, ref float y, SettingDescriptor d)
        {
            // Slider row: the label sits at y, and the slider (x 0), the field (x 170) and the
            // readout (ValueLabelX) share y + 22.
            if (d.Kind == SettingDescriptor.ControlKind.Slider)
            {
                Call("AddText2", 0f, y, tab, d.DisplayLabel, 15, "sct-label-" + d.FieldName);
                float current = Convert.ToSingle(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                // When editor bounds are missing, the slider range falls back to 0 to 1.
                float min = d.EditorMin != null ? Convert.ToSingle(d.EditorMin, CultureInfo.InvariantCulture) : 0f;
                float max = d.EditorMax != null ? Convert.ToSingle(d.EditorMax, CultureInfo.InvariantCulture) : 1f;
                object slider = Call("AddSlider", 0f, y + 22f, tab, current, min, max, "0.00", 160f);
                // Fraction support and the change subscription are added only when the host
                // returned a slider object.
                if (slider != null)
                {
                    AllowFractions(slider);
                    SubscribeSlider(d, slider);
                    _sliders[d] = slider;
                }

                // Uses FieldFormat in the current culture: 2 shows as "2.0", 1.23456 as "1.235",
                // and 1.5 as "1,5" in a culture that uses a decimal comma.
                string shown = current.ToString(FieldFormat, CultureInfo.CurrentCulture);
                // Both callbacks are passed as null; the end-edit listener is added directly on
                // the Unity field below.
                InputField field = Call("AddInputField", 170f, y + 22f, tab, shown, 15, "sct-field-" + d.FieldName, null, null) as InputField;
                if (field != null)
                {
                    // Deliberately no CharacterValidation: non-numeric input is rejected by the parse guard.
                    field.contentType = InputField.ContentType.Standard;
                    // A limit of 0 means a Unity InputField has no length limit.
                    field.characterLimit = 0;
                    // The delegate captures d, so each field writes back to its own setting.
                    field.onEndEdit.AddListener(delegate (string text) { OnFieldEndEdit(d, text); });
                    _fields[d] = field;
                }

                // The readout text comes from UiFactory.FormatDerived, and RefreshDisplay rebuilds
                // it after each change.
                Text derivedLabel = Call("AddText2", ValueLabelX, y + 22f, tab, UiFactory.FormatDerived(d), 14, "sct-value-" + d.FieldName) as Text;
                if (derivedLabel != null)
                {
                    _valueLabels[d] = derivedLabel;
                }

                y += ControlSpacing;
            }
            else if (d.Kind == SettingDescriptor.ControlKind.Checkbox)
            {
                // The checkbox is bound to the entry itself and is not stored in _sliders or
                // _fields, so SyncControls never touches it.
                Call("AddCheckBox", 0f, y, tab, (global::BepInEx.Configuration.ConfigEntry<bool>)d.Entry, d.DisplayLabel, 15);
                y += SectionButtonY;
            }
        }

        private static void AllowFractions(object slider)
        {
            try
            {
                // The host's slider object exposes its Unity Slider through a public field named
                // "slider"; turning off wholeNumbers lets it stop between integers, so a 0 to 1
                // range is usable.
                FieldInfo field = slider.GetType().GetField("slider", BindingFlags.Public | BindingFlags.Instance);
                Slider unity = field == null ? null : field.GetValue(slider) as Slider;
                if (unity != null)
                {
                    unity.wholeNumbers = false;
                }
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
            }
        }

        private static void SubscribeSlider(SettingDescriptor d, object slider)
        {
            try
            {
                // The event must be of type Action, or AddEventHandler throws and only a log line
                // results; without this subscription, slider moves never reach the entry.
                EventInfo changed = slider.GetType().GetEvent("OnValueChanged");
                if (changed == null)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] UXAssist slider has no OnValueChanged event");
                    return;
                }

                Action handler = delegate { OnSliderChanged(d, slider); };
                changed.AddEventHandler(slider, handler);
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
            }
        }

        private static void OnSliderChanged(SettingDescriptor d, object slider)
        {
            // Ignored while _syncing is set, which is the case whenever RefreshDisplay itself
            // moved the slider.
            if (_syncing || slider == null)
            {
                return;
            }

            try
            {
                PropertyInfo valueProperty = slider.GetType().GetProperty("Value");
                if (valueProperty == null)
                {
                    return;
                }

                object raw = valueProperty.GetValue(slider, null);
                // PendingSource names the change's origin only while the assignment runs; the
                // finally block clears it even if the conversion or the setter throws.
                ConfigChangeRouter.PendingSource = "slider";
                try
                {
                    // ChangeType converts the slider value to the setting's own type with
                    // invariant culture; for a float value and an int setting, 2.5 rounds to 2 and
                    // 3.5 to 4, to the nearest even number.
                    d.Entry.BoxedValue = Convert.ChangeType(raw, d.ValueType, CultureInfo.InvariantCulture);
                }
                finally
                {
                    ConfigChangeRouter.PendingSource = null;
                }

                // Pushes the stored value back, so the field and the readout match the slider.
                RefreshDisplay(d);
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
            }
        }

        /// <summary>
        /// Pushes the entry's current value into the slider, the typed-value field and the
        /// derived readout.
        /// </summary>
        private static void RefreshDisplay(SettingDescriptor d)
        {
            // The earlier flag is restored rather than cleared, so a nested call cannot end an
            // outer sync early.
            bool was = _syncing;
            _syncing = true;
            try
            {
                // Every display takes the stored value, not the value of the control that
                // triggered the change.
                float current = Convert.ToSingle(d.Entry.BoxedValue, CultureInfo.InvariantCulture);

                object slider;
                if (_sliders.TryGetValue(d, out slider) && slider != null)
                {
                    PropertyInfo prop = slider.GetType().GetProperty("Value");
                    if (prop != null)
                    {
                        // Setting Value can raise the slider's change event; _syncing makes
                        // OnSliderChanged ignore it.
                        prop.SetValue(slider, current, null);
                    }
                }

                InputField field;
                if (_fields.TryGetValue(d, out field) && field != null)
                {
                    field.text = current.ToString(FieldFormat, CultureInfo.CurrentCulture);
                }

                Text derivedLabel;
                if (_valueLabels.TryGetValue(d, out derivedLabel) && derivedLabel != null)
                {
                    derivedLabel.text = UiFactory.FormatDerived(d);
                }
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
            }
            finally
            {
                _syncing = was;
            }
        }

        /// <summary>
        /// A non-numeric field is rejected without touching the stored value: the field snaps
        /// back to the entry's current value and a warning is logged. The text is parsed with the
        /// current culture first, then with InvariantCulture after ',' is normalised to '.'.
        /// </summary>
        private static void OnFieldEndEdit(SettingDescriptor d, string text)
        {
            try
            {
                // Trimming allows surrounding spaces; null text is treated as empty, which fails
                // both parses and is rejected.
                string source = (text ?? string.Empty).Trim();
                string normalised = source.Replace(',', '.');
                double parsed;
                // Float style allows a sign, a decimal point and an exponent, but no thousands
                // separator. In an English culture "1,5" fails the first parse and then reads as
                // 1.5 once normalised; in a culture that uses a decimal comma it parses as 1.5
                // right away.
                bool parsedOk = double.TryParse(source, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)
                    || double.TryParse(normalised, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
                // A culture's NaN or infinity symbol parses successfully, so those results are
                // rejected here just like text.
                if (!parsedOk || double.IsNaN(parsed) || double.IsInfinity(parsed))
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] rejected " + d.LogName + ": '" + text + "'");
                    ResetFieldText(d);
                    return;
                }

                // Marks the write as a typed edit only for the duration of the assignment.
                ConfigChangeRouter.PendingSource = "typed";
                try
                {
                    // The double is converted to the setting's own type; for an int setting, 2.7
                    // becomes 3.
                    d.Entry.BoxedValue = Convert.ChangeType(parsed, d.ValueType, CultureInfo.InvariantCulture);
                }
                finally
                {
                    ConfigChangeRouter.PendingSource = null;
                }

                ResetFieldText(d);
                // Refreshes the slider and the readout for the value now stored.
                RefreshDisplay(d);
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
                // A value the setting's type can't hold (e.g. 1e12 for an int) shows the stored
                // value again.
                ResetFieldText(d);
            }
        }

        /// <summary>A rejected or reset edit shows the stored value, never the raw typed text.</summary>
        private static void ResetFieldText(SettingDescriptor d)
        {
            InputField field;
            // Does nothing for a setting that has no rendered field.
            if (!_fields.TryGetValue(d, out field) || field == null)
            {
                return;
            }

            float current = Convert.ToSingle(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
            // Uses the same format as the first text, so a typed "2" shows as "2.0" after the
            // edit.
            field.text = current.ToString(FieldFormat, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Refreshes every rendered slider and field from its entry's current value.
        /// </summary>
        public static void SyncControls()
        {
            // Nothing is rendered before the first BuildUi, so there is nothing to sync.
            if (_sliders.Count == 0 && _fields.Count == 0)
            {
                return;
            }

            // Slider keys and field keys are merged without duplicates, so each setting is
            // refreshed once; its readout updates as part of that refresh.
            List<SettingDescriptor> keys = new List<SettingDescriptor>(_sliders.Keys);
            foreach (SettingDescriptor d in _fields.Keys)
            {
                if (!keys.Contains(d))
                {
                    keys.Add(d);
                }
            }

            foreach (SettingDescriptor d in keys)
            {
                RefreshDisplay(d);
            }
        }

        private static object Call(string methodName, params object[] args)
        {
            // Returns null when the window is unset, the name is unknown or unresolved, or the
            // invoked method throws; callers therefore check results with a null test or an "as"
            // cast. The arguments must match the resolved signature in count and order.
            if (_window == null)
            {
                return null;
            }

            MethodInfo method = CachedMember(methodName);
            if (method == null)
            {
                return null;
            }

            try
            {
                return method.Invoke(_window, args);
            }
            catch (Exception exception)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(exception.ToString());
                return null;
            }
        }

        private static MethodInfo CachedMember(string methodName)
        {
            // Maps the names used in Call to the members cached by ResolveMembers;
            // "AddButtonSized" is the name used here for the AddButton overload that takes a
            // width.
            switch (methodName)
            {
                case "AddTabGroup":
                    return _addTabGroup;
                case "AddTab":
                    return _addTab;
                case "AddSlider":
                    return _addSlider;
                case "AddInputField":
                    return _addInputField;
                case "AddCheckBox":
                    return _addCheckBox;
                case "AddText2":
                    return _addText2;
                case "AddButton":
                    return _addButton;
                case "AddButtonSized":
                    return _addButtonSized;
                default:
                    return null;
            }
        }
    }
}
