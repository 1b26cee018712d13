/*
 * Holds the plug-in's logger for debug use: Start hands it over once Awake has set it up.
 */
using BepInEx.Logging;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal static class ModDebug
    {
        /// <summary>The logger Start handed over; null until then.</summary>
        internal static ManualLogSource Logger;

        /// <summary>Keeps the given logger.</summary>
        internal static void SetLogger(ManualLogSource logger)
        {
            Logger = logger;
        }
    }
}
