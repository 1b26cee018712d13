/*
 * The whole remote (vessel) tick of one station, run in place of the game's InternalTickRemote.
 * Each tick it moves a stored warper into the warper slot and ages its slot locks (the station's
 * energy income comes with its local tick, scaled by its power); then, when the station has an
 * idle vessel, it dispatches at most one along a remote supply/demand pair; then it steps every
 * working vessel through its stage: the home dwell and pad (VesselTickOrigin, stage below 0), the
 * flight (VesselTickTransit, stage 0) or the far pad and dwell (VesselTickFarEnd, stage above 0),
 * and writes each vessel's render pose. Dispatch walks the station's priority buckets as
 * VesselTickFarEnd.RunPairScan does. A pair where this station supplies sends a loaded vessel out;
 * a pair where it demands sends an empty vessel to fetch the load, which the far dwell takes on.
 * Either way both halves of the work order are booked at dispatch and unbooked by the stages.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Runtime;

using UnityEngine;

internal static class VesselTick
{
    /// <summary>What one pair's dispatch attempt came to.</summary>
    private enum DispatchOutcome
    {
        /// <summary>The pair cannot be served now; the scan goes on.</summary>
        Passed,
        /// <summary>A vessel left; the scan ends.</summary>
        Dispatched,
        /// <summary>The station cannot pay for this trip; the scan ends, as in DroneTick.</summary>
        OutOfEnergy,
    }

    /// <summary>
    /// One remote tick of station. relativePos and relativeRot are the pose the game draws
    /// vessels against (the local planet's); starmap is set while the star map is open.
    /// </summary>
    internal static void Run(StationComponent station, PlanetFactory factory, int timeGene, float shipSailSpeed, float shipWarpSpeed,
        int shipCarries, StationComponent[] gStationPool, AstroData[] astroPoses, ref VectorLF3 relativePos, ref Quaternion relativeRot,
        bool starmap, int[] consumeRegister)
    {
        // As the game's remote tick does, the warper slot takes one warper a tick from the first
        // store holding warpers (item 1210) until it holds warperMaxCount, with that warper's
        // share of the store's proliferator points: e.g. 10 warpers with inc 20 leave 9 with 18.
        if (station.warperCount < station.warperMaxCount)
        {
            lock (station.storage)
            {
                for (var i = 0; i < station.storage.Length; i++)
                {
                    if (station.storage[i].itemId != 1210 || station.storage[i].count <= 0) continue;
                    station.storage[i].inc -= station.storage[i].inc / station.storage[i].count;
                    station.storage[i].count--;
                    station.warperCount++;
                    break;
                }
            }
        }
        VesselTickFarEnd.DecayPriorityLocks(station);

        var profile = new VesselProfile(shipSailSpeed, shipWarpSpeed);
        var context = new VesselTickContext
        {
            Station = station,
            Factory = factory,
            TimeGene = timeGene,
            ShipSailSpeed = shipSailSpeed,
            ShipCarries = shipCarries,
            GStationPool = gStationPool,
            AstroPoses = astroPoses,
            ConsumeRegister = consumeRegister,
            Reference = astroPoses[station.planetId],
            Profile = profile,
            PadLegRate = VesselProfile.PadLegRate(profile.PadRate, TweakRuntime.ShipPadLegSeconds),
            FarPadLegRate = VesselProfile.PadLegRate(profile.PadRate, TweakRuntime.ShipFarPadLegSeconds),
        };

        // Dispatch needs an idle vessel, at least the take-off energy and a remote pair; the full
        // cost of a trip is checked per pair, since it grows with the distance.
        if (station.idleShipCount > 0 && station.energy > (long)TweakRuntime.ShipEnergyTakeOff
            && station.remotePairOffsets is not null && station.remotePairOffsets[6] > 0)
            Dispatch(station, ref context);

        for (var j = 0; j < station.workShipCount; j++)
        {
            ref var ship = ref station.workShipDatas[j];
            ref var renderer = ref station.shipRenderers[ship.shipIndex];
            context.TripDistance = TripDistance(astroPoses, station.planetId, ship.planetB);
            context.MayWarp = context.TripDistance > station.warpEnableDist;
            // The docking scratch starts from the vessel's own rotation, so an arrival without an
            // eased-in rotation keeps the attitude it has.
            context.ArrivalRotation = ship.uRot;
            context.ArrivalRotationSet = false;
            bool removed;
            if (ship.stage < 0) removed = VesselTickOrigin.Run(ref ship, ref renderer, j, ref relativePos, ref relativeRot, ref context);
            else if (ship.stage == 0) removed = VesselTickTransit.Run(ref ship, ref renderer, j, ref relativePos, ref relativeRot, ref context);
            else removed = VesselTickFarEnd.Run(ref ship, ref renderer, j, ref relativePos, ref relativeRot, ref context);
            // A vessel back on its pad was removed and the next one shifted into index j: step
            // back so that one is not skipped.
            if (removed)
            {
                j--;
                continue;
            }
            WriteRenderPose(ref ship, ref renderer, ref relativePos, ref relativeRot, starmap);
        }
    }

    /// <summary>
    /// Walks the station's remote pairs for one that can be served now, as RunPairScan walks the
    /// far station's: the route priority picks the buckets (High 1 to 5, Middle and Low 1 to 4,
    /// any other value bucket 0), and each bucket is walked round-robin from its cursor in
    /// remotePairProcesses. After a dispatch the cursor moves past the pair served, so the next
    /// dispatch starts at the pair after it.
    /// </summary>
    private static void Dispatch(StationComponent station, ref VesselTickContext context)
    {
        var pairOffsets = station.remotePairOffsets!;
        var pairs = station.remotePairs;
        var pairCursors = station.remotePairProcesses;
        var start = 0;
        var end = 0;
        if (station.routePriority == ERemoteRoutePriority.High)
        {
            start = 1;
            end = 5;
        }
        else if (station.routePriority is ERemoteRoutePriority.Middle or ERemoteRoutePriority.Low)
        {
            start = 1;
            end = 4;
        }
        for (var bucket = start; bucket <= end; bucket++)
        {
            var size = pairOffsets[bucket + 1] - pairOffsets[bucket];
            if (size <= 0) continue;
            var first = pairOffsets[bucket];
            // E.g. size 4 with cursor 6 starts at 2 and visits 2, 3, 0, 1.
            pairCursors[bucket] %= size;
            var cursor = pairCursors[bucket];
            do
            {
                var pair = pairs[first + cursor];
                cursor = (cursor + 1) % size;
                var outcome = TryDispatch(station, pair, bucket, ref context);
                if (outcome == DispatchOutcome.Dispatched) pairCursors[bucket] = cursor;
                if (outcome != DispatchOutcome.Passed) return;
            } while (cursor != pairCursors[bucket]);
        }
    }

    /// <summary>
    /// Sends an idle vessel along pair when it is this station's, the far station exists, neither
    /// slot is locked by a lower bucket, there is demand at one end and a full load at the other,
    /// and the station can pay for the trip. Outbound (this station supplies) the load leaves the
    /// home slot now and is booked as coming in at the far slot (otherOrdered); fetching (this
    /// station demands) the load is booked as coming in at home (thisOrdered) and as promised out
    /// at the far slot (a negative otherOrdered), and the far dwell takes it on.
    /// </summary>
    private static DispatchOutcome TryDispatch(StationComponent station, SupplyDemandPair pair, int bucket, ref VesselTickContext context)
    {
        var outbound = pair.supplyId == station.gid;
        if (!outbound && pair.demandId != station.gid) return DispatchOutcome.Passed;
        var peer = context.GStationPool[outbound ? pair.demandId : pair.supplyId];
        if (peer is null) return DispatchOutcome.Passed;
        var supplier = outbound ? station : peer;
        var demander = outbound ? peer : station;
        // The same lock rule as RunPairScan: a slot locked by a lower-numbered bucket, with
        // lockTick still above zero, is passed over.
        if (demander.priorityLocks[pair.demandIndex].priorityIndex < bucket && demander.priorityLocks[pair.demandIndex].lockTick > 0)
            return DispatchOutcome.Passed;
        if (supplier.priorityLocks[pair.supplyIndex].priorityIndex < bucket && supplier.priorityLocks[pair.supplyIndex].lockTick > 0)
            return DispatchOutcome.Passed;

        int remoteDemand, totalDemand, itemId;
        lock (demander.storage)
        {
            remoteDemand = demander.storage[pair.demandIndex].remoteDemandCount;
            totalDemand = demander.storage[pair.demandIndex].totalDemandCount;
            itemId = demander.storage[pair.demandIndex].itemId;
        }
        int count, remoteSupply, totalSupply;
        lock (supplier.storage)
        {
            count = supplier.storage[pair.supplyIndex].count;
            remoteSupply = supplier.storage[pair.supplyIndex].remoteSupplyCount;
            totalSupply = supplier.storage[pair.supplyIndex].totalSupplyCount;
        }
        // Only a full load goes, as in RunPairScan: stock, remote supply and total supply must
        // each reach shipCarries.
        var shipCarries = context.ShipCarries;
        if (remoteDemand <= 0 || totalDemand <= 0) return DispatchOutcome.Passed;
        if (count < shipCarries || remoteSupply < shipCarries || totalSupply < shipCarries) return DispatchOutcome.Passed;

        // A trip longer than warpEnableDist takes a warper from the station, if it has one; it
        // warps with that warper, or without one where the game lets it (WarperFree).
        var distance = TripDistance(context.AstroPoses, station.planetId, peer.planetId);
        var longTrip = distance > station.warpEnableDist;
        var takeWarper = longTrip && station.warperCount > 0;
        var warpTrip = takeWarper || (longTrip && VesselTakeoverGuard.WarperFree(station));
        // E.g. a 200000 m warp trip at sail 400 with the default settings costs 6e6 + 200000 x 30
        // + 400 x 200000 + 1e8 = 1.92e8.
        var energyCost = (long)(TweakRuntime.ShipEnergyTakeOff + distance * TweakRuntime.ShipEnergyPerMeter
            + context.ShipSailSpeed * TweakRuntime.ShipEnergyForMaxSpeed + (warpTrip ? TweakRuntime.ShipEnergyPerWarp : 0.0));
        if (station.energy < energyCost) return DispatchOutcome.OutOfEnergy;

        var shipIndex = IdleShipIndex(station);
        var workIndex = station.workShipCount;
        ref var order = ref station.workShipOrders[workIndex];
        order = default;
        order.itemId = itemId;
        order.otherStationGId = peer.gid;
        var loaded = 0;
        var loadedInc = 0;
        if (outbound)
        {
            // The load and its share of proliferator points leave the home slot now; SplitInc
            // works on copies of the slot's count and points.
            lock (station.storage)
            {
                var n = station.storage[pair.supplyIndex].count;
                var m = station.storage[pair.supplyIndex].inc;
                loaded = shipCarries;
                loadedInc = VesselTakeoverGuard.SplitInc(station, ref n, ref m, loaded);
                station.storage[pair.supplyIndex].count -= loaded;
                station.storage[pair.supplyIndex].inc -= loadedInc;
            }
            var traffic = context.Factory.gameData.statistics.traffic;
            var homeStar = station.planetId / 100;
            traffic.RegisterPlanetOutputStat(station.planetId, itemId, loaded);
            if (homeStar != peer.planetId / 100) traffic.RegisterStarOutputStat(homeStar, itemId, loaded);
            else traffic.RegisterStarInternalStat(homeStar, itemId, loaded);
            order.thisIndex = pair.supplyIndex;
            order.otherIndex = pair.demandIndex;
            order.thisOrdered = 0;
            order.otherOrdered = loaded;
            lock (peer.storage)
                peer.storage[pair.demandIndex].remoteOrder += loaded;
        }
        else
        {
            order.thisIndex = pair.demandIndex;
            order.otherIndex = pair.supplyIndex;
            order.thisOrdered = shipCarries;
            order.otherOrdered = -shipCarries;
            lock (station.storage)
                station.storage[pair.demandIndex].remoteOrder += shipCarries;
            lock (peer.storage)
                peer.storage[pair.supplyIndex].remoteOrder -= shipCarries;
        }

        // The vessel starts in the home dwell (stage −2) on its disk slot, outbound, with t
        // counting up to the lift.
        ref var ship = ref station.workShipDatas[workIndex];
        ship = default;
        ship.stage = -2;
        ship.direction = 1;
        ship.uPos = context.Reference.uPos + Maths.QRotateLF(context.Reference.uRot, station.shipDiskPos[shipIndex]);
        ship.uRot = context.Reference.uRot * station.shipDiskRot[shipIndex];
        ship.pRotTemp = Quaternion.identity;
        ship.otherGId = peer.gid;
        ship.planetA = station.planetId;
        ship.planetB = peer.planetId;
        ship.itemId = itemId;
        ship.itemCount = loaded;
        ship.inc = loadedInc;
        ship.shipIndex = shipIndex;
        if (takeWarper)
        {
            lock (context.ConsumeRegister)
            {
                ship.warperCnt = 1;
                station.warperCount--;
                context.ConsumeRegister[1210]++;
            }
        }
        station.energy -= energyCost;
        station.workShipCount++;
        station.idleShipCount--;
        // Both slots are locked at this bucket, as RunPairScan locks them after a load.
        VesselTakeoverGuard.SetPriorityLock(station, outbound ? pair.supplyIndex : pair.demandIndex, bucket);
        VesselTakeoverGuard.SetPriorityLock(peer, outbound ? pair.demandIndex : pair.supplyIndex, bucket);
        return DispatchOutcome.Dispatched;
    }

    /// <summary>
    /// The lowest disk slot no working vessel holds; the station's vessels take slots 0 up to
    /// idleShipCount + workShipCount − 1.
    /// </summary>
    private static int IdleShipIndex(StationComponent station)
    {
        var total = station.idleShipCount + station.workShipCount;
        for (var index = 0; index < total; index++)
        {
            var taken = false;
            for (var j = 0; j < station.workShipCount && !taken; j++)
                taken = station.workShipDatas[j].shipIndex == index;
            if (!taken) return index;
        }
        return total - 1;
    }

    /// <summary>A trip's distance: between the centres of the two planets, in universe units.</summary>
    private static double TripDistance(AstroData[] astroPoses, int planetA, int planetB) =>
        (astroPoses[planetA].uPos - astroPoses[planetB].uPos).magnitude;

    /// <summary>
    /// The pose the renderer draws: in the frame of relativePos and relativeRot (the local
    /// planet's), or, on the star map, offset from relativePos in universe axes.
    /// </summary>
    private static void WriteRenderPose(ref ShipData ship, ref ShipRenderingData renderer, ref VectorLF3 relativePos, ref Quaternion relativeRot, bool starmap)
    {
        if (starmap)
        {
            renderer.pos = ship.uPos - relativePos;
            renderer.rot = ship.uRot;
        }
        else
        {
            renderer.pos = Maths.QInvRotateLF(relativeRot, ship.uPos - relativePos);
            renderer.rot = Quaternion.Inverse(relativeRot) * ship.uRot;
        }
    }
}
