/*
 * The plug-in loads through the stand-in host and writes its .cfg; a value edited in the .cfg
 * before a load is what the runtime uses after it.
 */
using System.IO;
using System.Linq;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using DSP_Speed_and_Consumption_Tweaks.Settings;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public class LoadTests
    {
        private readonly PluginFixture _fixture;

        public LoadTests(PluginFixture fixture) { _fixture = fixture; }

        [Fact]
        public void Load_WritesEveryEntryWithItsDefault()
        {
            Assert.Contains(_fixture.Log, l => l.Contains("[SCT] registry: 39 entries"));
            var text = File.ReadAllText(_fixture.Host.ConfigFilePath);
            foreach (var d in SettingsRegistry.All)
            {
                Assert.Contains("[" + d.Section + "]", text);
                var expected = d.Key + " = " + BepInEx.Configuration.TomlTypeConverter.ConvertToString(d.DefaultValue, d.ValueType);
                Assert.Contains(expected, text);
            }
            Assert.DoesNotContain(_fixture.Log, l => l.Contains("Error"));
        }

        [Fact]
        public void ConfigFile_ValueEditedBeforeLoad_IsWhatTheRuntimeUses()
        {
            // A fresh config file holding an edited value, bound the way Awake binds it.
            var path = Path.Combine(_fixture.WorkFolder, "edited.cfg");
            File.WriteAllText(path, "[Logistic_DRONE_CONFIG]\nDrone taxi speed (Vanilla 8) = 16\n");
            var saved = DSP_Config.Logistic_DRONE_CONFIG.DroneTaxiSpeed;
            try
            {
                DSP_Config.Init(new BepInEx.Configuration.ConfigFile(path, false));
                TweakRuntime.Init();
                Assert.Equal(16.0, TweakRuntime.DroneTaxiRate * 8.0);
            }
            finally
            {
                DSP_Config.Init(_fixture.Host.Plugin.Config);
                TweakRuntime.Init();
            }
        }
    }
}
