/*
 * Loads the plug-in the way BepInEx and Unity do, and drives its frames.
 */
using System.IO;
using BepInEx;
using DSP_Speed_and_Consumption_Tweaks;
using UnityEngine;

namespace Example
{
    /// <summary>The loaded plug-in and the frame clock.</summary>
    public sealed class Host
    {
        public DSP_Speed_and_Consumption_Tweaks_Plugin Plugin { get; private set; }

        /// <summary>
        /// Points BepInEx's config folder under workFolder, then creates the plug-in on a new
        /// GameObject (AddComponent runs Awake) and calls Start.
        /// </summary>
        public static Host Load(string workFolder)
        {
            Paths.ConfigPath = Path.Combine(workFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            var gameObject = new GameObject("BepInEx_Manager");
            var host = new Host { Plugin = gameObject.AddComponent<DSP_Speed_and_Consumption_Tweaks_Plugin>() };
            host.Plugin.Start();
            ExampleSettingsPanels.RaiseUxAssistUi();
            return host;
        }

        public string ConfigFilePath => Plugin.Config.ConfigFilePath;

        /// <summary>Advances the clock one frame (1/60 s) and runs the plug-in's Update.</summary>
        public void Frame()
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += Time.deltaTime;
            Plugin.Update();
        }

        public void Destroy() => Plugin.OnDestroy();
    }
}
