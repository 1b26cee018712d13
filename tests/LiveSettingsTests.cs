/*
 * Live settings through the plug-in's change router: a change is clamped, applied, logged and saved
 * once quiet; values that are not finite numbers are rejected; an outside edit of the .cfg is picked
 * up once it has settled; the DEBUG entry switches the debug flag at once.
 */
using System;
using System.IO;
using System.Threading;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using DSP_Speed_and_Consumption_Tweaks.Settings;
using UnityEngine;
using Xunit;
using Drone = DSP_Speed_and_Consumption_Tweaks.DSP_Config.Logistic_DRONE_CONFIG;

namespace Tests
{
    [Collection("plugin")]
    public class LiveSettingsTests
    {
        private const string TaxiKey = "Drone taxi speed (Vanilla 8)";
        private readonly PluginFixture _fixture;

        public LiveSettingsTests(PluginFixture fixture) { _fixture = fixture; }

        /// <summary>The value the .cfg holds for the drone taxi speed.</summary>
        private string SavedTaxi => Array.Find(File.ReadAllLines(_fixture.Host.ConfigFilePath), l => l.StartsWith(TaxiKey + " = ")).Substring(TaxiKey.Length + 3);

        /// <summary>Runs frames for a quarter second of game time and more, so a pending save is written.</summary>
        private void Settle()
        {
            for (int i = 0; i < 20; i++) _fixture.Host.Frame();
        }

        [Fact]
        public void Change_ClampedAppliedLogged_AndSavedOnceQuiet()
        {
            int start = _fixture.LogCount;
            try
            {
                Drone.DroneTaxiSpeed.Value = 200.0; // the range is 0.5 to 80
                Assert.Equal(80.0, Drone.DroneTaxiSpeed.Value);
                Assert.Equal(10.0, TweakRuntime.DroneTaxiRate);
                Assert.Contains(_fixture.LogSince(start), l => l.EndsWith("[SCT] Logistic_DRONE_CONFIG." + TaxiKey + ": 8 -> 80 (config)"));
                // A second change within the quiet window restarts it.
                _fixture.Host.Frame();
                Drone.DroneTaxiSpeed.Value = 40.0;
                for (int i = 0; i < 14; i++) _fixture.Host.Frame(); // 0.23 s since the last change
                Assert.Equal("8", SavedTaxi);
                Settle();
                Assert.Equal("40", SavedTaxi);
            }
            finally
            {
                Drone.DroneTaxiSpeed.Value = 8.0;
                Settle();
            }
            Assert.Equal("8", SavedTaxi);
        }

        [Fact]
        public void NotFiniteValue_RejectedAndLogged_ValueKept()
        {
            int start = _fixture.LogCount;
            Drone.DroneRampDistance.Value = double.NaN;
            Drone.DroneRampDistance.Value = double.PositiveInfinity;
            _fixture.Host.Frame();
            Assert.Equal((25.0, 25.0), (Drone.DroneRampDistance.Value, TweakRuntime.DroneRampDistance));
            var log = _fixture.LogSince(start);
            Assert.Contains(log, l => l.EndsWith("[SCT] rejected Logistic_DRONE_CONFIG.Drone ramp distance (Vanilla 25): 'NaN'"));
            Assert.Contains(log, l => l.EndsWith("[SCT] rejected Logistic_DRONE_CONFIG.Drone ramp distance (Vanilla 25): 'Infinity'"));
            Assert.DoesNotContain(log, l => l.Contains("ramp distance (Vanilla 25): 25 ->"));
        }

        [Fact]
        public void OutsideEdit_PickedUpOnceSettled_AppliedAndControlsResynced()
        {
            var path = _fixture.Host.ConfigFilePath;
            int start = _fixture.LogCount;
            try
            {
                File.WriteAllText(path, File.ReadAllText(path).Replace("Drone ramp distance (Vanilla 25) = 25", "Drone ramp distance (Vanilla 25) = 50"));
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));
                // The router polls the file's stamp every 0.5 s of real time and reloads once a
                // newer stamp has stood for 0.25 s.
                _fixture.Host.Frame();
                Assert.Equal(25.0, TweakRuntime.DroneRampDistance);
                for (int i = 0; i < 40 && TweakRuntime.DroneRampDistance != 50.0; i++)
                {
                    Thread.Sleep(100);
                    _fixture.Host.Frame();
                }
                Assert.Equal(50.0, TweakRuntime.DroneRampDistance);
                Assert.Contains(_fixture.LogSince(start), l => l.EndsWith("[SCT] Logistic_DRONE_CONFIG.Drone ramp distance (Vanilla 25): 25 -> 50 (config)"));
                // The reload asked for the settings screens to be resynced on the next Update.
                Assert.True(ConfigChangeRouter.ConsumeUiSyncRequest());
            }
            finally
            {
                Drone.DroneRampDistance.Value = 25.0;
                Settle();
            }
        }

        [Fact]
        public void DebugEntry_SwitchesTheDebugFlagAtOnce()
        {
            int start = _fixture.LogCount;
            try
            {
                DSP_Config.Debug_CONFIG.DEBUG.Value = true;
                Assert.True(DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG);
                Assert.Contains(_fixture.LogSince(start), l => l.EndsWith("[SCT] Debug_CONFIG.DEBUG (Vanilla false): False -> True (config)"));
            }
            finally
            {
                DSP_Config.Debug_CONFIG.DEBUG.Value = false;
                Settle();
            }
            Assert.False(DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG);
        }
    }
}
