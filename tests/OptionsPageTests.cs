/*
 * The plug-in's page in the game's Option Window: made when the window is created (the patched
 * UIOptionWindow._OnCreate), built from the settings registry, shown by its tab and hidden by a stock
 * tab; a slider move or a typed value changes the setting (source options) and its derived figure;
 * typed text that is not a finite number is rejected and the field restored.
 */
using System.Globalization;
using System.Linq;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Settings;
using Example;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public class OptionsPageTests
    {
        private const string TaxiLabel = "Drone taxi speed";
        private const string TaxiLogName = "[SCT] Logistic_DRONE_CONFIG.Drone taxi speed (Vanilla 8): ";
        private readonly PluginFixture _fixture;

        public OptionsPageTests(PluginFixture fixture) { _fixture = fixture; }

        [Fact]
        public void WindowCreated_PageBuiltFromRegistry_ShownByItsTab()
        {
            var page = ExampleGame.OptionsPage;
            Assert.NotNull(page);
            Assert.False(page.gameObject.activeSelf);

            var content = ExampleGame.OptionsContent;
            var shown = SettingsRegistry.All.Where(d => d.Kind != SettingDescriptor.ControlKind.Unsupported).ToList();
            Assert.Equal(shown.Count(d => d.Kind == SettingDescriptor.ControlKind.Slider), content.GetComponentsInChildren<Slider>(true).Length);
            Assert.Equal(shown.Count(d => d.Kind == SettingDescriptor.ControlKind.Slider), content.GetComponentsInChildren<InputField>(true).Length);
            Assert.Equal(shown.Count(d => d.Kind == SettingDescriptor.ControlKind.Checkbox), content.GetComponentsInChildren<Toggle>(true).Length);

            // Headers are the bold labels: one per group (trimmed tab group, else section). The
            // content is as tall as Build placed it: 48 per header, 40 per row.
            var headers = Enumerable.Range(0, content.childCount)
                .Select(i => content.GetChild(i).GetComponent<Text>())
                .Where(t => t != null && t.fontStyle == UnityEngine.FontStyle.Bold)
                .Select(t => t.text).ToList();
            var groups = shown.Select(d => d.TabGroupLabel != null ? d.TabGroupLabel.Trim() : d.Section).Distinct();
            Assert.Equal(groups.OrderBy(g => g), headers.Distinct().OrderBy(g => g));
            Assert.Equal(headers.Count * 48f + shown.Count * 40f, content.sizeDelta.y);

            var taxi = ExampleGame.OptionsRow(TaxiLabel);
            Assert.Equal((float)DSP_Config.Logistic_DRONE_CONFIG.DroneTaxiSpeed.Value, taxi.slider.value);
            // The slider spans the setting's range, 0.5 to 80.
            Assert.Equal(0.5f, taxi.slider.minValue);
            Assert.Equal(80f, taxi.slider.maxValue);

            ExampleGame.OptionsTab.onClick.Invoke();
            Assert.True(page.gameObject.activeSelf);

            // A stock tab (the first on the tab-line) hides the page again.
            ExampleGame.OptionWindow.transform.Find("tab-line").GetChild(0).GetComponent<Button>().onClick.Invoke();
            Assert.False(page.gameObject.activeSelf);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SliderOrTypedValue_ChangesSettingAndDerivedFigure(bool bySlider)
        {
            var entry = DSP_Config.Logistic_DRONE_CONFIG.DroneTaxiSpeed;
            var saved = entry.Value;
            var row = ExampleGame.OptionsRow(TaxiLabel);
            double target = saved == 16.0 ? 20.0 : 16.0;
            int mark = _fixture.LogCount;
            try
            {
                if (bySlider)
                    row.slider.value = (float)target;
                else
                {
                    row.field.text = target.ToString(CultureInfo.CurrentCulture);
                    row.field.onEndEdit.Invoke(row.field.text);
                }
                // The next Update refreshes the derived figure: 12 s of docking at 8 m/s, so
                // 16 gives 0.75 s.
                _fixture.Host.Frame();

                Assert.Equal(target, entry.Value);
                Assert.Contains(_fixture.LogSince(mark), l => l.Contains(TaxiLogName) && l.EndsWith("-> " + target + " (options)"));
                Assert.Equal((float)target, row.slider.value);
                Assert.Equal(target.ToString("0.0##", CultureInfo.CurrentCulture), row.field.text);
                Assert.Equal((12.0 / target).ToString("0.00", CultureInfo.InvariantCulture) + " s docking", row.derived.text);
            }
            finally
            {
                entry.Value = saved;
                _fixture.Host.Frame();
            }
        }

        [Theory]
        [InlineData("fast")]
        [InlineData("NaN")]
        [InlineData("1e999")]
        public void TypedValueNotAFiniteNumber_RejectedAndFieldRestored(string typed)
        {
            var entry = DSP_Config.Logistic_DRONE_CONFIG.DroneTaxiSpeed;
            var saved = entry.Value;
            var row = ExampleGame.OptionsRow(TaxiLabel);
            int mark = _fixture.LogCount;

            row.field.text = typed;
            row.field.onEndEdit.Invoke(typed);

            Assert.Equal(saved, entry.Value);
            Assert.Equal(saved.ToString("0.0##", CultureInfo.CurrentCulture), row.field.text);
            var logged = _fixture.LogSince(mark);
            Assert.Contains(logged, l => l.Contains("[SCT] rejected Logistic_DRONE_CONFIG.Drone taxi speed (Vanilla 8): '" + typed + "'"));
            Assert.DoesNotContain(logged, l => l.Contains(TaxiLogName));
        }
    }
}
