/*
 * Postfixes on StationComponent.Init and Import that arm VesselWatchdog, passing the hook's name,
 * but only for stations flagged isStellar; all other stations are ignored.
 */
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    internal static class StationArmingPatches
    {
        [HarmonyPatch(typeof(StationComponent), "Init")]
        [HarmonyPostfix]
        internal static void Postfix_Init(StationComponent __instance)
        {
            if (__instance.isStellar)
            {
                VesselWatchdog.Arm("Init");
            }
        }

        [HarmonyPatch(typeof(StationComponent), "Import")]
        [HarmonyPostfix]
        internal static void Postfix_Import(StationComponent __instance)
        {
            // Import is hooked as well as Init, so a stellar station reaching either path arms the
            // watchdog.
            if (__instance.isStellar)
            {
                VesselWatchdog.Arm("Import");
            }
        }
    }
}
