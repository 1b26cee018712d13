/*
 * Decides whether the vessel takeover may run, and holds the small game rules the vessel tick
 * shares with the game. Resolve checks once, by reflection, that the game's station still has the
 * remote tick and the vessel fields the takeover was written against; RecordRegistration records
 * whether the remote-tick patch went in. Only when both succeeded is Ready true: until then the
 * prefixes let the game's own remote tick and trip estimates run. WarperFree, SplitInc and
 * SetPriorityLock are the game's rules for free warps, proliferator points and slot locks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal static class VesselTakeoverGuard
    {
        /// <summary>
        /// Ticks a slot lock lasts; VesselTickFarEnd.DecayPriorityLocks takes one off per tick of
        /// the lock's station, so a lock set now blocks lower buckets for one second.
        /// </summary>
        internal const int PriorityLockTicks = 60;

        /// <summary>The station fields VesselTick and its stages read and write.</summary>
        private static readonly string[] StationFields =
        {
            "energy", "storage", "idleShipCount", "workShipCount", "workShipDatas", "workShipOrders", "shipRenderers",
            "shipDiskPos", "shipDiskRot", "shipDockPos", "shipDockRot", "warperCount", "warperMaxCount", "warpEnableDist",
            "routePriority", "remotePairs", "remotePairOffsets", "remotePairProcesses", "priorityLocks",
        };

        /// <summary>1 once Resolve has run, so the lookups are made only once.</summary>
        private static int _resolveStarted;
        private static int _resolved;
        private static int _registered;

        /// <summary>True only when Resolve found everything and the remote patch registered.</summary>
        public static bool Ready => Volatile.Read(ref _resolved) == 1 && Volatile.Read(ref _registered) == 1;

        /// <summary>
        /// Looks up, once, the game's remote tick with the parameters VesselTick.Run takes and every
        /// station field it touches; a game build without one of them keeps its own code.
        /// </summary>
        public static void Resolve()
        {
            if (Interlocked.Exchange(ref _resolveStarted, 1) != 0) return;
            var missing = new List<string>();
            var tick = AccessTools.Method(typeof(StationComponent), "InternalTickRemote", new[]
            {
                typeof(PlanetFactory), typeof(int), typeof(float), typeof(float), typeof(int), typeof(StationComponent[]),
                typeof(AstroData[]), typeof(VectorLF3).MakeByRefType(), typeof(Quaternion).MakeByRefType(), typeof(bool), typeof(int[]),
            });
            if (tick == null) missing.Add("InternalTickRemote");
            foreach (var name in StationFields)
            {
                if (AccessTools.Field(typeof(StationComponent), name) == null) missing.Add(name);
            }

            if (missing.Count == 0)
            {
                Volatile.Write(ref _resolved, 1);
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("[SCT] vessel takeover: game members resolved");
            }
            else
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] vessel takeover: missing " + string.Join(", ", missing) + "; the game's own vessel code stays");
            }
        }

        /// <summary>Records whether the remote-tick patch registered, and logs the outcome with its error.</summary>
        public static void RecordRegistration(bool registered, string error)
        {
            Volatile.Write(ref _registered, registered ? 1 : 0);
            if (registered)
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("[SCT] vessel takeover: remote patch registered" + (Ready ? "; takeover ready" : "; takeover not ready"));
            else
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError("[SCT] vessel takeover: remote patch not registered; the game's own vessel code stays: " + error);
        }

        /// <summary>
        /// The game's rule for a warp without a warper: with the sandbox tools on, warps cost
        /// nothing. The station is the one the vessel belongs to.
        /// </summary>
        public static bool WarperFree(StationComponent station) => GameMain.sandboxToolsEnabled;

        /// <summary>
        /// Splits the proliferator points m spread over n items and returns the share taken with p
        /// items, leaving n and m as what stays behind, as DroneTick.SplitInc does: leftover points
        /// go first to the items that stay. E.g. n 10, m 25, p 4 takes 8 and leaves 6 items with
        /// 17. The station is the one the items leave.
        /// </summary>
        public static int SplitInc(StationComponent station, ref int n, ref int m, int p) => DroneTick.SplitInc(ref n, ref m, p);

        /// <summary>
        /// Locks store slot index of the station at priority bucket for PriorityLockTicks ticks:
        /// while the lock lasts, buckets above it pass the slot over.
        /// </summary>
        public static void SetPriorityLock(StationComponent station, int index, int bucket)
        {
            station.priorityLocks[index].priorityIndex = bucket;
            station.priorityLocks[index].lockTick = PriorityLockTicks;
        }
    }
}
