/*
 * Steps a transport vessel through its two phases at the far station: stage 1 is the short flight
 * between an approach point and the far dock, and stage 2 is the dwell on the dock. Run picks the
 * phase by stage, and each tick moves ship.t; a phase hands over by rewriting stage and t. A
 * landing ends at stage 2 with t = 1; the dwell counts t down to 0 and back up to 1; the take-off
 * then starts at stage 1 with t = 0 and ends at stage 0. At the dwell's turning point RunDwell
 * unloads or loads cargo at the far station and settles both stations' order bookkeeping; after a
 * delivery it calls RunPairScan to find a return load. DecayPriorityLocks ages the slot locks that
 * RunPairScan sets.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Runtime;

using UnityEngine;

internal static class VesselTickFarEnd
{
    /// <summary>
    /// Turn applied after peer.shipDockRot in every far-end pose, so the vessel's attitude on the
    /// dock is the dock rotation followed by this fixed rotation.
    /// </summary>
    internal static readonly Quaternion DockFlip = new(0.70710677f, 0f, 0f, -0.70710677f);

    /// <summary>
    /// Stage 1 goes to the pad flight, and every other stage that reaches here goes to the dwell;
    /// the result is always false, because neither phase removes the vessel.
    /// </summary>
    internal static bool Run(
        ref ShipData ship,
        ref ShipRenderingData renderer,
        int workIndex,
        ref VectorLF3 relativePos,
        ref Quaternion relativeRot,
        ref VesselTickContext context)
    {
        if (ship.stage == 1) RunStandoff(ref ship, ref renderer, ref context);
        else RunDwell(ref ship, ref renderer, workIndex, ref context);

        return false;
    }

    /// <summary>
    /// Pad flight at the far station, timed by context.FarPadLegRate. Landing (direction &gt; 0)
    /// runs t from 1 down to 0 at two thirds of that rate, so it takes one and a half times as many
    /// ticks as take-off. Take-off (direction &lt; 0) runs t from 0 up to 1 at the full rate.
    /// </summary>
    private static void RunStandoff(ref ShipData ship, ref ShipRenderingData renderer, ref VesselTickContext context)
    {
        var peer = context.GStationPool[ship.otherGId];
        ref var farPlanet = ref context.AstroPoses[ship.planetB];
        var progress = 0f;
        if (ship.direction > 0)
        {
            ship.t -= context.FarPadLegRate * 0.6666667f;
            progress = ship.t;
            // On overshoot the landing ends: t is reset to 1 for the dwell to count down, and
            // progress is forced to 0 so this tick already draws the vessel at its docked spot.
            if (ship.t < 0f)
            {
                ship.t = 1f;
                progress = 0f;
                ship.stage = 2;
            }

            // Smoothstep 3t² − 2t³ eases both ends of the motion; e.g. t = 0.25 gives 0.15625, and
            // t = 0.5 stays 0.5.
            progress = (3f - progress - progress) * progress * progress;
            // lowerLeg rises from 0 to 1 over the lower half of the eased value and upperLeg over
            // the upper half, splitting the landing into two legs that meet at waypoint.
            var lowerLeg = progress * 2f;
            var upperLeg = (progress * 2f) - 1f;
            // waypoint lies 7.27 units out from the dock along the direction of shipDockPos.
            var waypoint = farPlanet.uPos + Maths.QRotateLF(farPlanet.uRot, peer.shipDockPos + (peer.shipDockPos.normalized * 7.2700005f));
            // First leg (progress from 1 down to 0.5): glide from the stored approach pose pPosTemp
            // to waypoint. The slerp factor 1.5·upperLeg − 0.5 drops below 0 once upperLeg < 1/3,
            // and Quaternion.Slerp clamps it, so the vessel already holds the dock attitude for the
            // last third of this leg.
            if (progress > 0.5f)
            {
                var approach = farPlanet.uPos + Maths.QRotateLF(farPlanet.uRot, ship.pPosTemp);
                ship.uPos = (waypoint * (1.0 - upperLeg)) + (approach * upperLeg);
                ship.uRot = farPlanet.uRot * Quaternion.Slerp(peer.shipDockRot * DockFlip, ship.pRotTemp, (upperLeg * 1.5f) - 0.5f);
            }
            else
            {
                // Second leg: descend from waypoint to the spot 14.4 units inward of shipDockPos,
                // the same spot the dwell holds, with the dock attitude fixed.
                var dockSpot = farPlanet.uPos + Maths.QRotateLF(farPlanet.uRot, peer.shipDockPos + (peer.shipDockPos.normalized * -14.4f));
                ship.uPos = (dockSpot * (1.0 - lowerLeg)) + (waypoint * lowerLeg);
                ship.uRot = farPlanet.uRot * (peer.shipDockRot * DockFlip);
            }
        }
        else
        {
            // Take-off: t climbs from 0 to 1, and the overshoot hands the vessel on with stage 0.
            ship.t += context.FarPadLegRate;
            progress = ship.t;
            if (ship.t > 1f)
            {
                ship.t = 1f;
                progress = 1f;
                ship.stage = 0;
            }

            progress = (3f - progress - progress) * progress * progress;
            // Rises along the dock direction from offset −14.4 (the dwell spot) to −14.4 + 39.4 =
            // 25 at progress = 1.
            ship.uPos = farPlanet.uPos + Maths.QRotateLF(farPlanet.uRot, peer.shipDockPos + (peer.shipDockPos.normalized * (-14.4f + (39.4f * progress))));
            ship.uRot = farPlanet.uRot * (peer.shipDockRot * DockFlip);
        }
        // The pose is set directly each tick, so velocities are held at zero on the pad.
        ship.uVel.x = 0f;
        ship.uVel.y = 0f;
        ship.uVel.z = 0f;
        ship.uSpeed = 0f;
        ship.uAngularVel.x = 0f;
        ship.uAngularVel.y = 0f;
        ship.uAngularVel.z = 0f;
        ship.uAngularSpeed = 0f;
        // The animation value runs from −0.7 at progress = 0 to 1.0 at progress = 1; e.g. the
        // eased midpoint 0.5 gives 0.15.
        renderer.anim.z = (progress * 1.7f) - 0.7f;
    }

    /// <summary>
    /// Dwell on the far dock, about 1/0.0334 ≈ 30 ticks each way. Arriving (direction &gt; 0), t
    /// counts down from 1; when it passes 0 the cargo is exchanged once and direction flips to −1.
    /// After that t counts up to 1, and the vessel moves to stage 1 with t = 0 to take off.
    /// </summary>
    private static void RunDwell(ref ShipData ship, ref ShipRenderingData renderer, int workIndex, ref VesselTickContext context)
    {
        var station = context.Station;
        var factory = context.Factory;
        var gameData = factory.gameData;
        var peer = context.GStationPool[ship.otherGId];
        // peer is the station found by ship.otherGId; station holds this vessel's work order at
        // workIndex.
        ref var farPlanet = ref context.AstroPoses[ship.planetB];
        if (ship.direction > 0)
        {
            ship.t -= 0.0334f;
            if (ship.t < 0f)
            {
                ship.t = 0f;
                var peerStorage = peer.storage;
                // A warper moves from the far station to the vessel only when context.TripDistance
                // exceeds the home station's warpEnableDist, the vessel carries none and the far
                // station has one. The lock on ConsumeRegister covers both counters and the tally
                // at entry 1210.
                if (context.TripDistance > station.warpEnableDist && ship.warperCnt == 0 && peer.warperCount > 0)
                {
                    lock (context.ConsumeRegister)
                    {
                        ship.warperCnt++;
                        peer.warperCount--;
                        context.ConsumeRegister[1210]++;
                    }
                }
                // A loaded vessel unloads here; an empty one loads instead.
                if (ship.itemCount > 0)
                {
                    peer.AddItem(ship.itemId, ship.itemCount, ship.inc);
                    var traffic = factory.gameData.statistics.traffic;
                    traffic.RegisterPlanetInputStat(peer.planetId, ship.itemId, ship.itemCount);
                    // planetId / 100 gives the star: a delivery between two stars counts as star
                    // input, and one within a single star counts as internal traffic.
                    var peerStar = peer.planetId / 100;
                    var homeStar = station.planetId / 100;
                    if (peerStar != homeStar) traffic.RegisterStarInputStat(peerStar, ship.itemId, ship.itemCount);
                    else traffic.RegisterStarInternalStat(peerStar, ship.itemId, ship.itemCount);
                    factory.NotifyShipDelivery(ship.planetA, station, ship.planetB, peer, ship.itemId, ship.itemCount);
                    ship.itemCount = 0;
                    ship.inc = 0;
                    // If the order names a far station, the far slot's remoteOrder drops by
                    // otherOrdered, but only while that slot still holds the ordered item. The
                    // order's far half is cleared either way.
                    if (station.workShipOrders[workIndex].otherStationGId > 0)
                    {
                        lock (peerStorage)
                        {
                            if (peerStorage[station.workShipOrders[workIndex].otherIndex].itemId == station.workShipOrders[workIndex].itemId)
                                peerStorage[station.workShipOrders[workIndex].otherIndex].remoteOrder -= station.workShipOrders[workIndex].otherOrdered;
                        }
                        station.workShipOrders[workIndex].ClearOther();
                    }

                    // A return load is searched for only when the far station has a pair offset
                    // table whose entry 6 is positive; if none is taken, the vessel leaves with
                    // itemCount 0.
                    if (peer.remotePairOffsets is not null && peer.remotePairOffsets[6] > 0)
                        RunPairScan(ref ship, station, peer, traffic, peerStar, homeStar, context.ShipCarries, workIndex);
                }
                else
                {
                    // Empty vessel: asks the far station for up to context.ShipCarries of
                    // ship.itemId. TakeItem gets id, count and inc by reference, and the values
                    // left in them are what the vessel records and the stats count.
                    int itemId = ship.itemId;
                    var count = context.ShipCarries;
                    int inc = default;
                    peer.TakeItem(ref itemId, ref count, ref inc);
                    var traffic = gameData.statistics.traffic;
                    traffic.RegisterPlanetOutputStat(peer.planetId, itemId, count);
                    var peerStar = peer.planetId / 100;
                    var homeStar = station.planetId / 100;
                    if (peerStar != homeStar) traffic.RegisterStarOutputStat(peerStar, itemId, count);
                    else traffic.RegisterStarInternalStat(peerStar, itemId, count);
                    ship.itemCount = count;
                    ship.inc = inc;
                    if (station.workShipOrders[workIndex].otherStationGId > 0)
                    {
                        lock (peerStorage)
                        {
                            if (peerStorage[station.workShipOrders[workIndex].otherIndex].itemId == station.workShipOrders[workIndex].itemId)
                                peerStorage[station.workShipOrders[workIndex].otherIndex].remoteOrder -= station.workShipOrders[workIndex].otherOrdered;
                        }
                        station.workShipOrders[workIndex].ClearOther();
                    }

                    // The home slot's reservation is trued up to the real load, if the slot still
                    // holds the item. E.g. 1000 ordered but 600 taken gives correction = −400, so
                    // remoteOrder and thisOrdered both drop by 400.
                    lock (station.storage)
                    {
                        if (station.storage[station.workShipOrders[workIndex].thisIndex].itemId == station.workShipOrders[workIndex].itemId && station.workShipOrders[workIndex].thisOrdered != count)
                        {
                            var correction = count - station.workShipOrders[workIndex].thisOrdered;
                            station.storage[station.workShipOrders[workIndex].thisIndex].remoteOrder += correction;
                            station.workShipOrders[workIndex].thisOrdered += correction;
                        }
                    }
                }
                // Set after either branch, so the exchange runs once per visit; the following
                // ticks count t back up.
                ship.direction = -1;
            }
        }
        else
        {
            ship.t += 0.0334f;
            if (ship.t > 1f)
            {
                // Leaving the dwell with t = 0 starts the take-off leg of RunStandoff, which
                // climbs from 0.
                ship.t = 0f;
                ship.stage = 1;
            }
        }
        // Every dwell tick pins the vessel to the spot 14.4 units inward of the dock, and resets
        // the approach pose to origin and identity.
        ship.uPos = farPlanet.uPos + Maths.QRotateLF(farPlanet.uRot, peer.shipDockPos + (peer.shipDockPos.normalized * -14.4f));
        ship.uVel.x = 0f;
        ship.uVel.y = 0f;
        ship.uVel.z = 0f;
        ship.uSpeed = 0f;
        ship.uRot = farPlanet.uRot * (peer.shipDockRot * DockFlip);
        ship.uAngularVel.x = 0f;
        ship.uAngularVel.y = 0f;
        ship.uAngularVel.z = 0f;
        ship.uAngularSpeed = 0f;
        ship.pPosTemp = VectorLF3.zero;
        ship.pRotTemp = Quaternion.identity;
        renderer.anim.z = 0f;
    }

    /// <summary>
    /// Searches the far station's remote pairs for one where the home station demands an item this
    /// far station supplies; on the first match it loads a full ship onto the vessel and fills the
    /// work order. Pairs are grouped in priority buckets: bucket i covers pairs from pairOffsets[i]
    /// up to pairOffsets[i+1]. Each bucket is walked round-robin from its cursor in
    /// remotePairProcesses.
    /// </summary>
    private static void RunPairScan(ref ShipData ship, StationComponent station, StationComponent peer, TrafficStatistics traffic, int deliverStar, int pickupStar, int shipCarries, int workIndex)
    {
        var pairOffsets = peer.remotePairOffsets!;
        var pairs = peer.remotePairs;
        var pairCursors = peer.remotePairProcesses;
        var start = 0;
        int end;
        // The home station's route priority picks the buckets: High scans 1 to 5, Middle and Low
        // scan 1 to 4, and any other value scans bucket 0 only.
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
        else
        {
            end = 0;
        }
        var searching = true;
        for (var bucket = start; bucket <= end; bucket++)
        {
            var size = pairOffsets[bucket + 1] - pairOffsets[bucket];
            if (size <= 0) continue;
            var first = pairOffsets[bucket];
            // The cursor is wrapped into the bucket's size, and the walk starts there and stops
            // after one full round; e.g. size 4 with cursor 6 starts at 2 and visits 2, 3, 0, 1.
            pairCursors[bucket] %= size;
            var begin = pairCursors[bucket];
            var cursor = pairCursors[bucket];
            do
            {
                var pair = pairs[cursor + first];
                var remoteDemand = 0;
                var totalDemand = 0;
                var itemId = 0;
                if (pair.demandId == station.gid && pair.supplyId == peer.gid)
                {
                    // A slot locked by a lower-numbered bucket, with lockTick still above zero, is
                    // passed over. In a do-while, continue still evaluates the loop condition, so
                    // the round still ends.
                    if (station.priorityLocks[pair.demandIndex].priorityIndex < bucket && station.priorityLocks[pair.demandIndex].lockTick > 0)
                    {
                        cursor++;
                        cursor %= size;
                        continue;
                    }
                    if (peer.priorityLocks[pair.supplyIndex].priorityIndex < bucket && peer.priorityLocks[pair.supplyIndex].lockTick > 0)
                    {
                        cursor++;
                        cursor %= size;
                        continue;
                    }
                    lock (station.storage)
                    {
                        remoteDemand = station.storage[pair.demandIndex].remoteDemandCount;
                        totalDemand = station.storage[pair.demandIndex].totalDemandCount;
                        itemId = station.storage[pair.demandIndex].itemId;
                    }
                }
                if (pair.demandId == station.gid && pair.supplyId == peer.gid)
                {
                    int count;
                    int inc;
                    int remoteSupply;
                    int totalSupply;
                    lock (peer.storage)
                    {
                        count = peer.storage[pair.supplyIndex].count;
                        inc = peer.storage[pair.supplyIndex].inc;
                        remoteSupply = peer.storage[pair.supplyIndex].remoteSupplyCount;
                        totalSupply = peer.storage[pair.supplyIndex].totalSupplyCount;
                    }
                    if (remoteDemand > 0 && totalDemand > 0)
                    {
                        // Only a full load is taken: count, remote supply and total supply must
                        // each reach shipCarries, so loaded always equals shipCarries.
                        if (count >= shipCarries && remoteSupply >= shipCarries && totalSupply >= shipCarries)
                        {
                            var loaded = shipCarries < count ? shipCarries : count;
                            var takenCount = count;
                            var takenInc = inc;
                            // SplitInc works on local copies of the slot's count and inc, and
                            // returns the inc share for loaded that leaves the far slot with the
                            // cargo.
                            var loadedInc = VesselTakeoverGuard.SplitInc(station, ref takenCount, ref takenInc, loaded);
                            ship.itemId = (station.workShipOrders[workIndex].itemId = itemId);
                            ship.itemCount = loaded;
                            ship.inc = loadedInc;
                            lock (peer.storage)
                            {
                                peer.storage[pair.supplyIndex].count -= loaded;
                                peer.storage[pair.supplyIndex].inc -= loadedInc;
                                traffic.RegisterPlanetOutputStat(peer.planetId, peer.storage[pair.supplyIndex].itemId, loaded);
                                if (deliverStar != pickupStar)
                                    traffic.RegisterStarOutputStat(deliverStar, peer.storage[pair.supplyIndex].itemId, loaded);
                                else
                                    traffic.RegisterStarInternalStat(deliverStar, peer.storage[pair.supplyIndex].itemId, loaded);
                            }
                            // The order reserves loaded at the home slot (thisOrdered and
                            // remoteOrder) and records 0 at the far slot, whose items were taken
                            // out directly above.
                            station.workShipOrders[workIndex].otherStationGId = peer.gid;
                            station.workShipOrders[workIndex].thisIndex = pair.demandIndex;
                            station.workShipOrders[workIndex].otherIndex = pair.supplyIndex;
                            station.workShipOrders[workIndex].thisOrdered = loaded;
                            station.workShipOrders[workIndex].otherOrdered = 0;
                            lock (station.storage)
                                station.storage[pair.demandIndex].remoteOrder += loaded;
                            // Both slots are locked at this bucket index, then the flag stops the
                            // outer loop, so at most one load is taken.
                            VesselTakeoverGuard.SetPriorityLock(station, pair.demandIndex, bucket);
                            VesselTakeoverGuard.SetPriorityLock(peer, pair.supplyIndex, bucket);
                            searching = false;
                            break;
                        }
                        // Demand exists but supply falls short of a full load, so the supply slot
                        // is locked at this bucket.
                        VesselTakeoverGuard.SetPriorityLock(peer, pair.supplyIndex, bucket);
                    }
                    else if (count <= shipCarries || remoteSupply <= shipCarries || totalSupply <= shipCarries)
                        VesselTakeoverGuard.SetPriorityLock(peer, pair.supplyIndex, bucket);
                }
                cursor++;
                cursor %= size;
            } while (begin != cursor);
            if (!searching)
                break;
        }
    }

    /// <summary>
    /// Ages every lock by one tick. A lock already at zero is reset to bucket 0, and entries with a
    /// negative priorityIndex are left alone. RunPairScan skips a slot only while lockTick &gt; 0,
    /// so an expired lock never blocks it.
    /// </summary>
    internal static void DecayPriorityLocks(StationComponent station)
    {
        var priorityLocks = station.priorityLocks;
        for (var i = 0; i < priorityLocks.Length; i++)
        {
            if (priorityLocks[i].priorityIndex < 0) continue;
            if (priorityLocks[i].lockTick > 0) priorityLocks[i].lockTick -= 1;
            else
            {
                priorityLocks[i].lockTick = 0;
                priorityLocks[i].priorityIndex = 0;
            }
        }
    }
}
