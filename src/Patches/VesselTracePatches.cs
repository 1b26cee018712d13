/*
 * Postfix on StationComponent.InternalTickRemote. While VesselTrace is active, it passes each
 * working ship to VesselTrace.Row with the current tick, the station gid and the starmap flag.
 */
using DSP_Speed_and_Consumption_Tweaks.Utils;
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    internal class VesselTracePatches
    {
        [HarmonyPatch(typeof(StationComponent), "InternalTickRemote")]
        [HarmonyPostfix]
        internal static void Postfix_InternalTickRemote(StationComponent __instance, bool starmap)
        {
            if (!VesselTrace.IsActive || __instance == null)
            {
                return;
            }

            long tick;
            // If reading the tick throws, this station's rows for the tick are skipped.
            try
            {
                tick = GameMain.gameTick;
            }
            catch (System.Exception)
            {
                return;
            }

            ShipData[] ships = __instance.workShipDatas;
            if (ships == null)
            {
                return;
            }

            int count = __instance.workShipCount;
            // The count is clamped to the array length, e.g. a count of 5 over a 4-slot array
            // reads only 4 entries, so indexing stays in range.
            if (count > ships.Length)
            {
                count = ships.Length;
            }

            for (int i = 0; i < count; i++)
            {
                VesselTrace.Row(tick, __instance.gid, ships[i], starmap);
            }
        }
    }
}
