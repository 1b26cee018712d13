/*
 * Logs a single warning when the vessel takeover was armed but its remote-tick prefix has not run
 * within 200 game ticks. Arm records the game tick on its first call only. Check can be called
 * repeatedly: it does nothing until armed, then compares elapsed ticks with the deadline and
 * StationRemotePatches.Calls. Interlocked flags make arming and warning each happen at most once.
 */
using BepInEx.Logging;
using DSP_Speed_and_Consumption_Tweaks.Patches;
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;


namespace DSP_Speed_and_Consumption_Tweaks.Runtime {
    internal static class VesselWatchdog {
        private const int DeadlineTicks = 200;
        /// <summary>
        /// _armed and _warned are flags set with CompareExchange, so concurrent callers cannot
        /// arm or warn twice; _armed is 2 until the arm tick is stored and 1 after, so Check never
        /// measures from a tick not yet written.
        /// </summary>
        private static int _armed;
        private static long _armTick;
        private static int _warned;

        internal static void Arm(string why) {
            if (Interlocked.CompareExchange(ref _armed, 2, 0) != 0) {
                return;
            }
            // If reading GameMain.gameTick throws, arming still happens, with tick 0.
            long tick = 0L;
            try {
                tick = GameMain.gameTick;
            }
            catch (Exception) {
            }
            _armTick = tick;
            Volatile.Write(ref _armed, 1);
            DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("[SCT] vessel watchdog: armed by StationComponent." + why + " at tick=" + tick + " deadline=" + DeadlineTicks + " ticks");
        }

        internal static void Check() {
            if (Volatile.Read(ref _armed) != 1) {
                return;
            }
            if (Volatile.Read(ref _warned) != 0) {
                return;
            }
            long tick;
            try {
                tick = GameMain.gameTick;
            }
            catch (Exception) {
                return;
            }
            // A tick of 0 defers the check to a later call.
            if (tick == 0L) {
                return;
            }
            long elapsed = tick - _armTick;
            if (elapsed < DeadlineTicks) {
                return;
            }
            // Any recorded prefix call means the takeover ran, so no warning is logged.
            if (StationRemotePatches.Calls != 0) {
                return;
            }
            if (Interlocked.CompareExchange(ref _warned, 1, 0) == 0) {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] vessel takeover: prefix never executed after " + elapsed + " game ticks since arming — prefix=Prefix_InternalTickRemote targets=InternalTickRemote,CalcRemoteSingleTripTime,CalcArrivalRemainingTime; last audit verdict: " + VesselAttribution.LastVerdict);
            }
        }
    }
}
