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
    /// Turn applied after go.shipDockRot in every far-end pose, so the vessel's attitude on the
    /// dock is the dock rotation followed by this fixed rotation.
    /// </summary>
    private static readonly Quaternion DockFlip = new(0.70710677f, 0f, 0f, -0.70710677f);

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
        var go = context.GStationPool[ship.otherGId];
        ref var low = ref context.AstroPoses[ship.planetB];
        var num = 0f;
        if (ship.direction > 0)
        {
            ship.t -= context.FarPadLegRate * 0.6666667f;
            num = ship.t;
            // On overshoot the landing ends: t is reset to 1 for the dwell to count down, and num
            // is forced to 0 so this tick already draws the vessel at its docked spot.
            if (ship.t < 0f)
            {
                ship.t = 1f;
                num = 0f;
                ship.stage = 2;
            }

            // Smoothstep 3t² − 2t³ eases both ends of the motion; e.g. t = 0.25 gives 0.15625, and
            // t = 0.5 stays 0.5.
            num = (3f - num - num) * num * num;
            // num2 rises from 0 to 1 over the lower half of the eased value and num3 over the
            // upper half, splitting the landing into two legs that meet at b.
            var num2 = num * 2f;
            var num3 = (num * 2f) - 1f;
            // b is the waypoint 7.27 units out from the dock along the direction of shipDockPos.
            var b = low.uPos + Maths.QRotateLF(low.uRot, go.shipDockPos + (go.shipDockPos.normalized * 7.2700005f));
            // First leg (num from 1 down to 0.5): glide from the stored approach pose pPosTemp to
            // b. The slerp factor 1.5·num3 − 0.5 drops below 0 once num3 < 1/3, and
            // Quaternion.Slerp clamps it, so the vessel already holds the dock attitude for the
            // last third of this leg.
            if (num > 0.5f)
            {
                var a = low.uPos + Maths.QRotateLF(low.uRot, ship.pPosTemp);
                ship.uPos = (b * (1.0 - num3)) + (a * num3);
                ship.uRot = low.uRot * Quaternion.Slerp(go.shipDockRot * DockFlip, ship.pRotTemp, (num3 * 1.5f) - 0.5f);
            }
            else
            {
                // Second leg: descend from b to the spot 14.4 units inward of shipDockPos, the
                // same spot the dwell holds, with the dock attitude fixed.
                var b2 = low.uPos + Maths.QRotateLF(low.uRot, go.shipDockPos + (go.shipDockPos.normalized * -14.4f));
                ship.uPos = (b2 * (1.0 - num2)) + (b * num2);
                ship.uRot = low.uRot * (go.shipDockRot * DockFlip);
            }
        }
        else
        {
            // Take-off: t climbs from 0 to 1, and the overshoot hands the vessel on with stage 0.
            ship.t += context.FarPadLegRate;
            num = ship.t;
            if (ship.t > 1f)
            {
                ship.t = 1f;
                num = 1f;
                ship.stage = 0;
            }

            num = (3f - num - num) * num * num;
            // Rises along the dock direction from offset −14.4 (the dwell spot) to −14.4 + 39.4 =
            // 25 at num = 1.
            ship.uPos = low.uPos + Maths.QRotateLF(low.uRot, go.shipDockPos + (go.shipDockPos.normalized * (-14.4f + (39.4f * num))));
            ship.uRot = low.uRot * (go.shipDockRot * DockFlip);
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
        // The animation value runs from −0.7 at num = 0 to 1.0 at num = 1; e.g. the eased midpoint
        // 0.5 gives 0.15.
        renderer.anim.z = (num * 1.7f) - 0.7f;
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
        var go = context.GStationPool[ship.otherGId];
        // go is the station found by ship.otherGId; go2 is context.Station, which holds this
        // vessel's work order at workIndex.
        var go2 = station;
        ref var low = ref context.AstroPoses[ship.planetB];
        if (ship.direction > 0)
        {
            ship.t -= 0.0334f;
            if (ship.t < 0f)
            {
                ship.t = 0f;
                var go3 = go.storage;
                // A warper moves from the far station to the vessel only when context.Num15
                // exceeds the home station's warpEnableDist, the vessel carries none and the far
                // station has one. The lock on ConsumeRegister covers both counters and the tally
                // at entry 1210.
                if (context.Num15 > go2.warpEnableDist && ship.warperCnt == 0 && go.warperCount > 0)
                {
                    lock (context.ConsumeRegister)
                    {
                        ship.warperCnt++;
                        go.warperCount--;
                        context.ConsumeRegister[1210]++;
                    }
                }
                // A loaded vessel unloads here; an empty one loads instead.
                if (ship.itemCount > 0)
                {
                    go.AddItem(ship.itemId, ship.itemCount, ship.inc);
                    var traffic = factory.gameData.statistics.traffic;
                    traffic.RegisterPlanetInputStat(go.planetId, ship.itemId, ship.itemCount);
                    // planetId / 100 gives the star: a delivery between two stars counts as star
                    // input, and one within a single star counts as internal traffic.
                    var star = go.planetId / 100;
                    var num14 = go2.planetId / 100;
                    if (star != num14) traffic.RegisterStarInputStat(star, ship.itemId, ship.itemCount);
                    else traffic.RegisterStarInternalStat(star, ship.itemId, ship.itemCount);
                    factory.NotifyShipDelivery(ship.planetA, go2, ship.planetB, go, ship.itemId, ship.itemCount);
                    ship.itemCount = 0;
                    ship.inc = 0;
                    // If the order names a far station, the far slot's remoteOrder drops by
                    // otherOrdered, but only while that slot still holds the ordered item. The
                    // order's far half is cleared either way.
                    if (go2.workShipOrders[workIndex].otherStationGId > 0)
                    {
                        lock (go3)
                        {
                            if (go3[go2.workShipOrders[workIndex].otherIndex].itemId == go2.workShipOrders[workIndex].itemId)
                                go3[go2.workShipOrders[workIndex].otherIndex].remoteOrder -= go2.workShipOrders[workIndex].otherOrdered;
                        }
                        go2.workShipOrders[workIndex].ClearOther();
                    }

                    // A return load is searched for only when the far station has a pair offset
                    // table whose entry 6 is positive; if none is taken, the vessel leaves with
                    // itemCount 0.
                    if (go.remotePairOffsets is not null && go.remotePairOffsets[6] > 0)
                        RunPairScan(ref ship, station, go, traffic, star, num14, context.ShipCarries, workIndex);
                }
                else
                {
                    // Empty vessel: asks the far station for up to context.ShipCarries of
                    // ship.itemId. TakeItem gets id, count and inc by reference, and the values
                    // left in them are what the vessel records and the stats count.
                    int num15 = ship.itemId;
                    var num16 = context.ShipCarries;
                    int num17 = default;
                    go.TakeItem(ref num15, ref num16, ref num17);
                    var traffic2 = gameData.statistics.traffic;
                    traffic2.RegisterPlanetOutputStat(go.planetId, num15, num16);
                    var num19 = go.planetId / 100;
                    var num20 = go2.planetId / 100;
                    if (num19 != num20) traffic2.RegisterStarOutputStat(num19, num15, num16);
                    else traffic2.RegisterStarInternalStat(num19, num15, num16);
                    ship.itemCount = num16;
                    ship.inc = num17;
                    if (go2.workShipOrders[workIndex].otherStationGId > 0)
                    {
                        lock (go3)
                        {
                            if (go3[go2.workShipOrders[workIndex].otherIndex].itemId == go2.workShipOrders[workIndex].itemId)
                                go3[go2.workShipOrders[workIndex].otherIndex].remoteOrder -= go2.workShipOrders[workIndex].otherOrdered;
                        }
                        go2.workShipOrders[workIndex].ClearOther();
                    }

                    // The home slot's reservation is trued up to the real load, if the slot still
                    // holds the item. E.g. 1000 ordered but 600 taken gives num21 = −400, so
                    // remoteOrder and thisOrdered both drop by 400.
                    lock (go2.storage)
                    {
                        if (go2.storage[go2.workShipOrders[workIndex].thisIndex].itemId == go2.workShipOrders[workIndex].itemId && go2.workShipOrders[workIndex].thisOrdered != num16)
                        {
                            var num21 = num16 - go2.workShipOrders[workIndex].thisOrdered;
                            go2.storage[go2.workShipOrders[workIndex].thisIndex].remoteOrder += num21;
                            go2.workShipOrders[workIndex].thisOrdered += num21;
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
        ship.uPos = low.uPos + Maths.QRotateLF(low.uRot, go.shipDockPos + (go.shipDockPos.normalized * -14.4f));
        ship.uVel.x = 0f;
        ship.uVel.y = 0f;
        ship.uVel.z = 0f;
        ship.uSpeed = 0f;
        ship.uRot = low.uRot * (go.shipDockRot * DockFlip);
        ship.uAngularVel.x = 0f;
        ship.uAngularVel.y = 0f;
        ship.uAngularVel.z = 0f;
        ship.uAngularSpeed = 0f;
        ship.pPosTemp = new VectorLF3(0f, 0f, 0f);
        ship.pRotTemp = new Quaternion(0f, 0f, 0f, 1f);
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
        int num34;
        // The home station's route priority picks the buckets: High scans 1 to 5, Middle and Low
        // scan 1 to 4, and any other value scans bucket 0 only.
        if (station.routePriority == ERemoteRoutePriority.High)
        {
            start = 1;
            num34 = 5;
        }
        else if (station.routePriority is ERemoteRoutePriority.Middle or ERemoteRoutePriority.Low)
        {
            start = 1;
            num34 = 4;
        }
        else
        {
            num34 = 0;
        }
        var num35 = true;
        for (var num36 = start; num36 <= num34; num36++)
        {
            var num29 = pairOffsets[num36 + 1] - pairOffsets[num36];
            if (num29 <= 0) continue;
            var num37 = pairOffsets[num36];
            // The cursor is wrapped into the bucket's size, and the walk starts there and stops
            // after one full round; e.g. size 4 with cursor 6 starts at 2 and visits 2, 3, 0, 1.
            pairCursors[num36] %= num29;
            var num38 = pairCursors[num36];
            var num39 = pairCursors[num36];
            do
            {
                var num30 = pairs[num39 + num37];
                var num31 = 0;
                var num32 = 0;
                var num33 = 0;
                if (num30.demandId == station.gid && num30.supplyId == peer.gid)
                {
                    // A slot locked by a lower-numbered bucket, with lockTick still above zero, is
                    // passed over. In a do-while, continue still evaluates the loop condition, so
                    // the round still ends.
                    if (station.priorityLocks[num30.demandIndex].priorityIndex < num36 && station.priorityLocks[num30.demandIndex].lockTick > 0)
                    {
                        num39++;
                        num39 %= num29;
                        continue;
                    }
                    if (peer.priorityLocks[num30.supplyIndex].priorityIndex < num36 && peer.priorityLocks[num30.supplyIndex].lockTick > 0)
                    {
                        num39++;
                        num39 %= num29;
                        continue;
                    }
                    lock (station.storage)
                    {
                        num31 = station.storage[num30.demandIndex].remoteDemandCount;
                        num32 = station.storage[num30.demandIndex].totalDemandCount;
                        num33 = station.storage[num30.demandIndex].itemId;
                    }
                }
                if (num30.demandId == station.gid && num30.supplyId == peer.gid)
                {
                    int num40;
                    int num41;
                    int num42;
                    int num43;
                    lock (peer.storage)
                    {
                        num40 = peer.storage[num30.supplyIndex].count;
                        num41 = peer.storage[num30.supplyIndex].inc;
                        num42 = peer.storage[num30.supplyIndex].remoteSupplyCount;
                        num43 = peer.storage[num30.supplyIndex].totalSupplyCount;
                    }
                    if (num31 > 0 && num32 > 0)
                    {
                        // Only a full load is taken: count, remote supply and total supply must
                        // each reach shipCarries, so num44 always equals shipCarries.
                        if (num40 >= shipCarries && num42 >= shipCarries && num43 >= shipCarries)
                        {
                            var num44 = shipCarries < num40 ? shipCarries : num40;
                            var takenCount = num40;
                            var takenInc = num41;
                            // SplitInc works on local copies of the slot's count and inc, and
                            // returns the inc share for num44 that leaves the far slot with the
                            // cargo.
                            var num47 = VesselTakeoverGuard.SplitInc(station, ref takenCount, ref takenInc, num44);
                            ship.itemId = (station.workShipOrders[workIndex].itemId = num33);
                            ship.itemCount = num44;
                            ship.inc = num47;
                            lock (peer.storage)
                            {
                                peer.storage[num30.supplyIndex].count -= num44;
                                peer.storage[num30.supplyIndex].inc -= num47;
                                traffic.RegisterPlanetOutputStat(peer.planetId, peer.storage[num30.supplyIndex].itemId, num44);
                                if (deliverStar != pickupStar)
                                    traffic.RegisterStarOutputStat(deliverStar, peer.storage[num30.supplyIndex].itemId, num44);
                                else
                                    traffic.RegisterStarInternalStat(deliverStar, peer.storage[num30.supplyIndex].itemId, num44);
                            }
                            // The order reserves num44 at the home slot (thisOrdered and
                            // remoteOrder) and records 0 at the far slot, whose items were taken
                            // out directly above.
                            station.workShipOrders[workIndex].otherStationGId = peer.gid;
                            station.workShipOrders[workIndex].thisIndex = num30.demandIndex;
                            station.workShipOrders[workIndex].otherIndex = num30.supplyIndex;
                            station.workShipOrders[workIndex].thisOrdered = num44;
                            station.workShipOrders[workIndex].otherOrdered = 0;
                            lock (station.storage)
                                station.storage[num30.demandIndex].remoteOrder += num44;
                            // Both slots are locked at this bucket index, then the flag stops the
                            // outer loop, so at most one load is taken.
                            VesselTakeoverGuard.SetPriorityLock(station, num30.demandIndex, num36);
                            VesselTakeoverGuard.SetPriorityLock(peer, num30.supplyIndex, num36);
                            num35 = false;
                            break;
                        }
                        // Demand exists but supply falls short of a full load, so the supply slot
                        // is locked at this bucket.
                        VesselTakeoverGuard.SetPriorityLock(peer, num30.supplyIndex, num36);
                    }
                    else if (num40 <= shipCarries || num42 <= shipCarries || num43 <= shipCarries)
                        VesselTakeoverGuard.SetPriorityLock(peer, num30.supplyIndex, num36);
                }
                num39++;
                num39 %= num29;
            } while (num38 != num39);
            if (!num35)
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
