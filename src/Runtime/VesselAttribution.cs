/*
 * Finds out who stands on the three game methods the vessel takeover replaces
 * (StationComponent.InternalTickRemote, CalcRemoteSingleTripTime and CalcArrivalRemainingTime).
 * Scan asks Harmony for each method's patches, logs one line naming every method's prefix owners,
 * and keeps a short verdict: whether this plug-in's own prefix is in place on each method, and
 * whether another Harmony id patches any of them too. Awake scans once its remote patches are
 * applied and Start scans again, so a plug-in that loads in between shows up in the second line;
 * the watchdog's warning repeats the last verdict.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DSP_Speed_and_Consumption_Tweaks.Patches;
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal static class VesselAttribution
    {
        /// <summary>
        /// Each target method with the name of this plug-in's prefix on it; the prefix names come
        /// through nameof, so a renamed prefix breaks the build instead of the verdict.
        /// </summary>
        private static readonly string[][] Targets =
        {
            new[] { "InternalTickRemote", nameof(StationRemotePatches.Prefix_InternalTickRemote) },
            new[] { "CalcRemoteSingleTripTime", nameof(StationEtaPatches.Prefix_CalcRemoteSingleTripTime) },
            new[] { "CalcArrivalRemainingTime", nameof(StationEtaPatches.Prefix_CalcArrivalRemainingTime) },
        };

        private static string _lastVerdict = "no scan yet";

        /// <summary>
        /// The verdict of the last Scan, e.g. "own prefix on all 3; no other Harmony id" or
        /// "own prefix missing on CalcArrivalRemainingTime; also patched by other.id (InternalTickRemote)".
        /// </summary>
        internal static string LastVerdict => Volatile.Read(ref _lastVerdict);

        /// <summary>
        /// Reads the patches on the three methods, logs them with the phase ("awake" or "start")
        /// and stores the verdict in LastVerdict.
        /// </summary>
        internal static void Scan(string phase)
        {
            var owners = new List<string>();
            var missing = new List<string>();
            // Other Harmony id → the methods it patches, in target order.
            var others = new Dictionary<string, List<string>>();
            foreach (var target in Targets)
            {
                var method = AccessTools.Method(typeof(StationComponent), target[0]);
                var info = method == null ? null : Harmony.GetPatchInfo(method);
                var prefixes = info == null ? new List<Patch>() : info.Prefixes.ToList();
                owners.Add(target[0] + "=[" + string.Join(",", prefixes.Select(p => p.owner).ToArray()) + "]");

                if (!prefixes.Any(p => p.owner == ManifesteInfos.GUID && p.PatchMethod.Name == target[1]))
                {
                    missing.Add(target[0]);
                }
                // Any kind of patch counts for another id: a postfix or transpiler of another
                // plug-in changes what these methods do as much as a prefix.
                if (info == null) continue;
                foreach (var owner in info.Owners.Where(o => o != ManifesteInfos.GUID))
                {
                    if (!others.TryGetValue(owner, out var methods)) others[owner] = methods = new List<string>();
                    methods.Add(target[0]);
                }
            }

            var verdict = (missing.Count == 0
                    ? "own prefix on all " + Targets.Length
                    : "own prefix missing on " + string.Join(",", missing.ToArray()))
                + "; "
                + (others.Count == 0
                    ? "no other Harmony id"
                    : "also patched by " + string.Join(", ", others.Select(o => o.Key + " (" + string.Join(",", o.Value.ToArray()) + ")").ToArray()));
            Volatile.Write(ref _lastVerdict, verdict);
            DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("[SCT] vessel attribution (" + phase + "): prefixes "
                + string.Join(" ", owners.ToArray()) + "; verdict: " + verdict);
        }
    }
}
