/*
 * The plug-in's settings in the two other plug-ins' screens, as the example host has them: the
 * layout registered in DSP_mod_settings and the page built in UXAssist's window, a value set through
 * each screen reaching TweakRuntime with its source logged, and a typed value that is not a number.
 */
using System.Globalization;
using System.Linq;
using DSP_Mod_Settings;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using DSP_Speed_and_Consumption_Tweaks.Settings;
using Example;
using UnityEngine;
using UnityEngine.UI;
using UXAssist.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the shared collection, so these panel tests run one at a time against the single
    /// plug-in load.
    /// </summary>
    [Collection("plugin")]
    public class SettingsPanelsTests
    {
        private readonly PluginFixture _fixture;

        public SettingsPanelsTests(PluginFixture fixture) { _fixture = fixture; }

        /// <summary>
        /// The plug-in's tab is found by name under the UXAssist window; if it is absent, the
        /// helpers below throw.
        /// </summary>
        private static Transform SctTab => ExampleSettingsPanels.UxAssistWindow.transform.Find("SCT");

        /// <summary>
        /// Single throws if the registry has no entry with this field name, or more than one.
        /// </summary>
        private static SettingDescriptor WalkSpeed =>
            SettingsRegistry.All.Single(d => d.FieldName == "WalkSpeedMultiplier");

        /// <summary>
        /// Includes inactive objects, so fields in hidden section panels are found too; fields are
        /// named "sct-field-" plus the setting's field name.
        /// </summary>
        private static InputField Field(SettingDescriptor d) =>
            SctTab.GetComponentsInChildren<InputField>(true).Single(f => f.name == "sct-field-" + d.FieldName);

        /// <summary>A row's slider sits in the field's panel on the field's line (x 0, the field at x 170).</summary>
        private static MySlider Slider(SettingDescriptor d)
        {
            // Exact float equality on the y position picks the slider; Single throws if none, or
            // more than one, shares the field's line.
            var field = (RectTransform)Field(d).transform;
            return field.parent.GetComponentsInChildren<MySlider>(true)
                .Single(s => ((RectTransform)s.transform).anchoredPosition.y == field.anchoredPosition.y);
        }

        [Fact]
        public void ModSettings_HoldsTheTabsInTheirOrder_WithEveryRegisteredSetting()
        {
            // The tab list is shared with other plug-ins, so only the tabs under this plug-in's
            // GUID are kept.
            var tabs = ModSettingsApi.Tabs.Where(t => t.Guid == "com.solvetor.DSP_Speed_and_Consumption_Tweaks").ToList();
            Assert.Equal(new[] { "Land", "Cruise", "Warp", "Dyson Sphere", "Stars", "Drones", "Ships", "Dark Fog", "Debug" },
                tabs.Select(t => t.Title));
            Assert.Equal(new[] { "Walk", "Jump", "Flight" }, tabs[0].Groups.Select(g => g.Title));
            var controls = tabs.SelectMany(t => t.Groups).SelectMany(g => g.Controls).ToList();
            // Each setting of a supported kind becomes exactly one control across all tabs and
            // groups.
            Assert.Equal(SettingsRegistry.All.Count(d => d.Kind != SettingDescriptor.ControlKind.Unsupported), controls.Count);
            // A slider setting with both editor bounds is a range; the Debug checkbox is an Off/On selection.
            var walk = controls.Single(c => c.Label == WalkSpeed.DisplayLabel);
            Assert.Equal(Control.ControlKind.FloatRange, walk.Kind);
            // Walk speed's editor bounds, 0.1 and 10, become the range's minimum and maximum.
            Assert.Equal((0.1f, 10f), (walk.Min, walk.Max));
            // The last tab is Debug, with one group holding one control.
            var debug = tabs.Last().Groups.Single().Controls.Single();
            Assert.Equal(Control.ControlKind.Selection, debug.Kind);
            Assert.Equal(new[] { "Off", "On" }, debug.Options);
        }

        [Fact]
        public void UxAssist_ShowsTheSctTab_WithAButtonAndAPanelPerSection()
        {
            // Section names are trimmed and deduplicated in registry order, and the tab's buttons
            // must carry them in that same order.
            var sections = SettingsRegistry.Renderable.Select(d => d.TabGroupLabel.Trim()).Distinct().ToList();
            Assert.Equal(sections, SctTab.GetComponentsInChildren<Button>(true).Select(b => b.GetComponentInChildren<Text>(true).text));
            // Panels are found among the tab's direct children by their name prefix.
            var panels = Enumerable.Range(0, SctTab.childCount).Select(SctTab.GetChild)
                .Where(t => t.name.StartsWith("sct-section-panel-")).ToList();
            Assert.Equal(sections.Count, panels.Count);
            // One row per live setting, and only the first section's panel is shown.
            Assert.Equal(SettingsRegistry.Renderable.Count(),
                panels.Sum(p => p.GetComponentsInChildren<MySlider>(true).Length + p.GetComponentsInChildren<Toggle>(true).Length));
            Assert.Equal(new[] { panels[0] }, panels.Where(p => p.gameObject.activeSelf));
        }

        [Theory]
        [InlineData("modsettings")]
        [InlineData("slider")]
        [InlineData("typed")]
        public void SetThroughAPanel_ReachesTweakRuntime_AndIsLoggedWithItsSource(string source)
        {
            var entry = DSP_Config.Mecha_LAND_CONFIG.WalkSpeedMultiplier;
            var saved = entry.Value;
            int mark = _fixture.LogCount;
            try
            {
                // The three sources are the DSP_mod_settings control, the UXAssist slider and text
                // typed into the UXAssist field.
                if (source == "modsettings")
                {
                    var control = ModSettingsApi.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Controls)
                        .Single(c => c.Label == WalkSpeed.DisplayLabel);
                    // Choosing 2.5 through the control must also change what the control shows,
                    // "2.5".
                    control.Choose(2.5f);
                    Assert.Equal("2.5", control.Shown);
                }
                else if (source == "slider")
                {
                    Slider(WalkSpeed).slider.value = 2.5f;
                }
                else
                {
                    // The text is formatted in the current culture, which is the culture the field
                    // is expected to parse.
                    Field(WalkSpeed).onEndEdit.Invoke(2.5.ToString(CultureInfo.CurrentCulture));
                }

                // Both the stored entry and the runtime copy must hold the new value right away,
                // before any frame.
                Assert.Equal(2.5, entry.Value);
                Assert.Equal(2.5, TweakRuntime.WalkSpeedMultiplier);
                // The change line ends with the old value in invariant form, the new value and the
                // source in brackets.
                Assert.Contains(_fixture.LogSince(mark), l => l.EndsWith(": " + saved.ToString(CultureInfo.InvariantCulture) + " -> 2.5 (" + source + ")"));
                // The UXAssist row shows the stored value whichever screen set it, once the frame's sync has run.
                _fixture.Host.Frame();
                // After the sync, both the slider and the field hold 2.5, whichever of the three
                // sources set it.
                Assert.Equal(2.5f, Slider(WalkSpeed).Value);
                // The field shows up to three decimals with at least one, so 2.5 appears as "2.5"
                // in the current culture.
                Assert.Equal(2.5f.ToString("0.0##", CultureInfo.CurrentCulture), Field(WalkSpeed).text);
            }
            finally
            {
                // The old value is put back and a frame is run, so the UXAssist row shows it again
                // for the tests that follow.
                entry.Value = saved;
                _fixture.Host.Frame();
            }
        }

        [Fact]
        public void TypedValueThatIsNotANumber_IsRejected_AndTheFieldShowsTheStoredValue()
        {
            var entry = DSP_Config.Mecha_LAND_CONFIG.WalkSpeedMultiplier;
            var field = Field(WalkSpeed);
            int mark = _fixture.LogCount;
            field.text = "fast";
            // Ending the edit with "fast" makes the field try to parse it, and that parse fails.
            field.onEndEdit.Invoke("fast");

            Assert.Contains(_fixture.LogSince(mark), l => l.Contains("[SCT] rejected " + WalkSpeed.LogName + ": 'fast'"));
            // The field's text is replaced by the stored value in the same 0.0## form used for
            // accepted values.
            Assert.Equal(((float)entry.Value).ToString("0.0##", CultureInfo.CurrentCulture), field.text);
            // The runtime value still matches the entry, so the rejected text reached neither of
            // them.
            Assert.Equal(entry.Value, TweakRuntime.WalkSpeedMultiplier);
        }
    }
}
