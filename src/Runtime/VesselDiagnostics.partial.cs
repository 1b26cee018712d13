/*
 * PARTIAL FORM (issue: vessel diagnostics): VesselAttribution, VesselBuildVariant, VesselLoadSanitizer, ModDebug.
 */
using BepInEx.Logging;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal static class VesselAttribution
    {
        public static string LastVerdict = "";
        public static void Scan(string phase) { }
    }

    internal static class VesselBuildVariant
    {
        public static string StartupLine() => "[SCT] build";
    }

    internal static class VesselLoadSanitizer { }

    internal static class ModDebug
    {
        public static void SetLogger(ManualLogSource logger) { }
    }
}
