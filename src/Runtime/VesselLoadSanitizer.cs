/*
 * A postfix on StationComponent.Import: once a station's vessels are loaded from a save, it mends
 * what VesselTick's stages cannot run from. A working vessel's stage outside -2..2, a direction
 * other than 1 or -1, t outside 0..1 in the pad and dwell stages, warpState outside 0..1, a
 * negative warper count and a NaN position or speed are corrected, and so are working or idle
 * counts that reach beyond the vessel arrays. One warning tells how many vessels were corrected;
 * a sound station is left untouched and logs nothing. Awake applies this class in its own patch
 * group.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.Import))]
    internal static class VesselLoadSanitizer
    {
        [HarmonyPostfix]
        internal static void Postfix_Import(StationComponent __instance)
        {
            Sanitize(__instance);
        }

        /// <summary>
        /// Corrects the station's vessel records in place and logs what it did; returns the number
        /// of vessels corrected.
        /// </summary>
        internal static int Sanitize(StationComponent station)
        {
            var notes = new List<string>();
            // The tick walks workShipDatas and workShipOrders side by side, so the shorter one
            // bounds the slots; with 10 slots, 12 working vessels become 10 and 3 idle beside 8
            // working become 2.
            int slots = Math.Min(station.workShipDatas.Length, station.workShipOrders.Length);
            int work = Math.Max(0, Math.Min(station.workShipCount, slots));
            if (work != station.workShipCount)
            {
                notes.Add("work count " + station.workShipCount + "->" + work);
                station.workShipCount = work;
            }
            int idle = Math.Max(0, Math.Min(station.idleShipCount, slots - work));
            if (idle != station.idleShipCount)
            {
                notes.Add("idle count " + station.idleShipCount + "->" + idle);
                station.idleShipCount = idle;
            }

            // Only the working slots are read by the tick; the ones past the count are cleared
            // records (direction 0) and are left alone.
            int corrected = 0;
            for (int i = 0; i < work; i++)
            {
                if (Mend(ref station.workShipDatas[i])) corrected++;
            }

            if (corrected > 0 || notes.Count > 0)
            {
                notes.Insert(0, "corrected " + corrected + " of " + work + " vessels");
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] vessel load: station id=" + station.id
                    + " gid=" + station.gid + " " + string.Join(", ", notes.ToArray()));
            }
            return corrected;
        }

        /// <summary>
        /// Brings one vessel's fields into the ranges the stages run from; true when anything
        /// changed.
        /// </summary>
        private static bool Mend(ref ShipData ship)
        {
            bool changed = false;
            // Clamped to the nearest stage: 3 becomes the far dwell (2), -5 the home dwell (-2).
            if (ship.stage < -2 || ship.stage > 2)
            {
                ship.stage = ship.stage < -2 ? -2 : 2;
                changed = true;
            }
            // The stages test direction > 0 for the way out, so anything else already runs as the
            // way back; -1 keeps that, and a vessel coming home unloads its cargo into its own
            // store rather than losing it.
            if (ship.direction != 1 && ship.direction != -1)
            {
                ship.direction = ship.direction > 0 ? 1 : -1;
                changed = true;
            }
            // In transit (stage 0) t is not a progress value, so only the pad and dwell stages
            // have theirs bounded.
            if (ship.stage != 0 && !InUnit(ship.t))
            {
                ship.t = ToUnit(ship.t);
                changed = true;
            }
            if (!InUnit(ship.warpState))
            {
                ship.warpState = ToUnit(ship.warpState);
                changed = true;
            }
            if (ship.warperCnt < 0)
            {
                ship.warperCnt = 0;
                changed = true;
            }
            // Nothing at load tells where a lost vessel is, so it gets a finite position and
            // speed to fly from: the pad and dwell stages rewrite both on their first tick, and in
            // transit the vessel steers from there to its target.
            if (double.IsNaN(ship.uPos.x) || double.IsNaN(ship.uPos.y) || double.IsNaN(ship.uPos.z))
            {
                ship.uPos = new VectorLF3(0.0, 0.0, 0.0);
                changed = true;
            }
            if (float.IsNaN(ship.uSpeed))
            {
                ship.uSpeed = 0f;
                changed = true;
            }
            return changed;
        }

        /// <summary>False for NaN as well as for values outside 0..1.</summary>
        private static bool InUnit(float value) => value >= 0f && value <= 1f;

        /// <summary>For a value outside 0..1: above 1 gives 1, below 0 or NaN gives 0.</summary>
        private static float ToUnit(float value) => value > 1f ? 1f : 0f;
    }
}
