/*
 * The one line Awake logs about how this build runs its vessels, made from what the plug-in
 * already knows by then: its version, the Harmony assembly in use, whether the vessel trace is
 * writing, and the configured pad-leg seconds (home and far) and proximity ramp that
 * TweakRuntime.Init has read from the config.
 */
using System.Globalization;
using DSP_Speed_and_Consumption_Tweaks.Utils;
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal static class VesselBuildVariant
    {
        /// <summary>
        /// E.g. "[SCT] vessel build: version=2.5.0 harmony=2.4.3.0 trace=on padLeg=game farPadLeg=2.5s
        /// proximityRamp=1000m". A pad leg of 0 seconds keeps the game's own rate, so it reads
        /// "game".
        /// </summary>
        internal static string StartupLine()
        {
            return "[SCT] vessel build: version=" + ManifesteInfos.VersionString
                + " harmony=" + typeof(Harmony).Assembly.GetName().Version
                + " trace=" + (VesselTrace.IsActive ? "on" : "off")
                + " padLeg=" + Seconds(TweakRuntime.ShipPadLegSeconds)
                + " farPadLeg=" + Seconds(TweakRuntime.ShipFarPadLegSeconds)
                + " proximityRamp=" + TweakRuntime.ShipProximityRampDistance.ToString(CultureInfo.InvariantCulture) + "m";
        }

        private static string Seconds(double seconds)
        {
            return seconds <= 0.0 ? "game" : seconds.ToString(CultureInfo.InvariantCulture) + "s";
        }
    }
}
