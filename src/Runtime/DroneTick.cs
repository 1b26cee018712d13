/*
 * Runs one tick of a logistics station's drone logic. It charges the station's energy buffer, and
 * on some ticks tries to dispatch one idle drone along a local supply/demand pair. It then moves
 * every working drone and settles its load when it arrives at the other station and when it
 * returns home. Dispatch walks localPairs round-robin from localPairProcess: a supply pair sends
 * goods out, while a demand pair first looks for something to carry to the supplier and otherwise
 * flies empty to fetch. Expected goods are booked in each store's localOrder and in the drone's
 * order entry at dispatch, and unbooked on arrival and return, so the two must stay in step. The
 * dispatch rate over a window of dispatch ticks retunes droneTaskInterval, and every read or write
 * of a storage array happens under a lock on that array.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    /// <summary>
    /// Keeps only the gene-counter cache below; all other state lives on the StationComponent and
    /// arrays passed into Run.
    /// </summary>
    internal static class DroneTick
    {
        /// <summary>
        /// Accessor for the station's _tmp_iter_local int field; stays null when the field could
        /// not be resolved.
        /// </summary>
        private static AccessTools.FieldRef<StationComponent, int> _tmpIterLocal;
        /// <summary>
        /// Set before the first lookup, so resolution is tried once even if it throws, and a
        /// missing field does not cost a reflection lookup every tick.
        /// </summary>
        private static bool _tmpIterLocalResolved;
        /// <summary>
        /// Counter used when the accessor is null; it is one static value shared by every station,
        /// not one per station.
        /// </summary>
        private static int _fallbackGene;

        /// <summary>
        /// Returns the next gene value to stamp on drones dispatched this tick by bumping a counter
        /// and returning the new value, e.g. a stored 41 becomes 42 and 42 is returned.
        /// </summary>
        private static int NextGene(StationComponent station)
        {
            if (!_tmpIterLocalResolved)
            {
                // The first call resolves the field; any exception leaves the accessor null, which
                // switches to the shared counter for every later call.
                _tmpIterLocalResolved = true;
                try { _tmpIterLocal = AccessTools.FieldRefAccess<StationComponent, int>("_tmp_iter_local"); }
                catch (Exception) { _tmpIterLocal = null; }
            }

            if (_tmpIterLocal == null)
            {
                // Unity-safe fallback (works without field access resolution)
                return ++_fallbackGene;
            }

            // The FieldRef returns a reference, so assigning to the call on the next line writes
            // the field on this station itself.
            int gene = _tmpIterLocal(station) + 1;
            _tmpIterLocal(station) = gene;
            return gene;
        }

        // ---- DSP SplitInc (vanilla)
        internal static int SplitInc(ref int n, ref int m, int p)
        {
            // Splits the proliferator points m spread over n items and returns the share taken
            // with p items, leaving n and m as what stays behind; n == 0 returns 0 before the
            // division. Leftover points go first to the items that stay, and the taken items get
            // only the excess. Example n=10, m=25, p=4: share 2, rest 5, n becomes 6, rest 5-6=-1,
            // so 8 is taken and m is 17. With p=8: n becomes 2, rest 3, so 16+3=19 is taken and m
            // is 6.
            if (n == 0) return 0;
            int share = m / n;
            int rest = m - share * n;
            n -= p;
            rest -= n;
            // The leftover points beyond one per remaining item are added to the taken share;
            // otherwise the taken items get the plain per-item share.
            share = (rest > 0) ? (share * p + rest) : (share * p);
            m -= share;
            return share;
        }

        // ---- Trapezoid transit step
        private static float TransitStep(float t, float maxt, float droneSpeed)
        {
            // Returns the distance a drone covers this tick on a trapezoid speed profile. It
            // accelerates over the ramp distance, cruises at droneSpeed, and decelerates over the
            // last ramp; speed is per second and is divided by 60 for one tick.
            float ramp = (float)TweakRuntime.DroneRampDistance;
            // A ramp of zero or less turns the profile off, giving a constant droneSpeed/60 per
            // tick.
            if (ramp <= 0f) return droneSpeed / 60f;

            // Acceleration is chosen so that v² = 2·a·ramp reaches exactly droneSpeed at the end
            // of the ramp; e.g. speed 10 and ramp 20 give a = 2.5, so at t = 5 the speed is
            // sqrt(25) = 5.
            float a = droneSpeed * droneSpeed / (2f * ramp);
            float rampLen = ramp;
            // On a trip shorter than two ramps, each ramp shrinks to half the trip and a stays the
            // same, so the peak stays below droneSpeed. E.g. ramp 20, maxt 30 gives rampLen 15 and
            // a peak of sqrt(2·2.5·15) ≈ 8.66.
            if (ramp * 2f > maxt) rampLen = maxt * 0.5f;

            float v;
            // Speed is taken from distance travelled (t) or distance left (maxt - t), not from
            // elapsed time; Mathf.Max keeps the root from going negative when t sits just outside
            // the range.
            if (t <= rampLen)
                v = Mathf.Sqrt(Mathf.Max(0f, 2f * a * t));
            else if (t >= maxt - rampLen)
                v = Mathf.Sqrt(Mathf.Max(0f, 2f * a * (maxt - t)));
            else
                v = droneSpeed;

            // The step is at least a millionth of the trip: near a dock the speed falls towards 0,
            // and a step below half a float step of t would leave t where it is, so the drone
            // would never dock. E.g. at maxt 300 the floor is 0.0003 m, about ten float steps.
            return Mathf.Max(v / 60f, maxt * 1e-6f);
        }

        // Main entry: returns nothing, mutates station
        internal static void Run(StationComponent station, PlanetFactory factory, int timeGene, float power, float droneSpeed, int droneCarries, StationComponent[] stationPool)
        {
            // energy
            station.energy += (int)(station.energyPerTick * power);
            // Income is energyPerTick scaled by power, then a flat 1000 is charged each tick, and
            // the result is clamped to the range from 0 to energyMax.
            station.energy -= 1000L;
            if (station.energy > station.energyMax) station.energy = station.energyMax;
            else if (station.energy < 0L) station.energy = 0L;

            float taxiRate = (float)TweakRuntime.DroneTaxiRate;
            // This is the t step per tick outside the transit range. At rate 1 it is about 1/60,
            // so each 1.5-long taxi phase at either end takes 90 ticks.
            float taxiStep = 0.016666668f * taxiRate;

            // These scratch values are declared once for the whole tick and reused by every branch
            // below, including the arrival handling.
            int supplyMax = 0, supplyCount = 0, supplyInc = 0, localSupply = 0, totalSupply = 0, supplyItemId = 0;
            int localDemand = 0, totalDemand = 0, demandItemId = 0;
            int otherMax = 0, otherCount = 0, otherInc = 0, otherLocalSupply = 0, otherTotalSupply = 0;
            int otherLocalDemand = 0, otherTotalDemand = 0;
            // The drone total is taken before any dispatch or return changes it, and is used for
            // the interval cap at the end of the dispatch block.
            int totalBefore = station.workDroneCount + station.idleDroneCount;

            // Staggers stations so each one dispatches only on ticks where timeGene matches its id
            // modulo the interval; e.g. interval 4 and id 10 dispatch when timeGene % 4 == 2.
            if (timeGene % station.droneTaskInterval == station.id % station.droneTaskInterval)
            {
                // droneDispatchStatus is a ring buffer holding one dispatch count per dispatch
                // tick.
                int arrayLen = station.droneDispatchStatus.Length;
                int cursor = station.droneStatusCursor;
                // This tick's slot is zeroed before use; cursor keeps its index for the increments
                // below, while droneStatusCursor moves on and wraps to 0.
                station.droneDispatchStatus[cursor] = 0;
                station.droneStatusCursor++;
                if (station.droneStatusCursor == arrayLen)
                    station.droneStatusCursor = 0;

                // One gene is drawn per dispatch tick and shared by any drone dispatched now.
                int gene = NextGene(station);

                // Dispatch needs a pair, an idle drone and more energy than the take-off cost;
                // without them the interval retuning below still runs.
                if (station.localPairCount > 0 && station.idleDroneCount > 0 && station.energy > (long)TweakRuntime.DroneTakeOffEnergy)
                {
                    // Brings localPairProcess back into range in case the pair count has shrunk
                    // since it was last set.
                    station.localPairProcess %= station.localPairCount;
                    int startProcess = station.localPairProcess;
                    // This is the minimum stock a supplier keeps back; e.g. droneCarries 100 and
                    // deliveryDrones 10 give 99*10/100 = 9, and droneCarries 1 always gives 0.
                    int reserve = (droneCarries - 1) * station.deliveryDrones / 100;

                    // Visits each pair at most once, starting at localPairProcess; it ends early
                    // after one dispatch or when energy runs short.
                    while (true)
                    {
                        // threshold is reset for each pair because both branches may lower it.
                        int threshold = reserve;
                        SupplyDemandPair pair = station.localPairs[station.localPairProcess];

                        // This station is the supplier, so a loaded drone flies out to the demand
                        // station.
                        if (pair.supplyId == station.id)
                        {
                            lock (station.storage)
                            {
                                supplyMax = station.storage[pair.supplyIndex].max;
                                supplyCount = station.storage[pair.supplyIndex].count;
                                supplyInc = station.storage[pair.supplyIndex].inc;
                                localSupply = station.storage[pair.supplyIndex].localSupplyCount;
                                totalSupply = station.storage[pair.supplyIndex].totalSupplyCount;
                            }

                            // A store whose max is at or below the reserve gets threshold max-1,
                            // so small stores can still ship; e.g. max 5 and reserve 9 give
                            // threshold 4, so a full store of 5 ships.
                            if (supplyMax <= threshold)
                            {
                                threshold = supplyMax - 1;
                                if (threshold < 0) threshold = 0;
                            }

                            // Stock and both supply settings must all be above threshold.
                            if (supplyCount > threshold && localSupply > threshold && totalSupply > threshold)
                            {
                                StationComponent demandStation = stationPool[pair.demandId];
                                if (demandStation != null)
                                {
                                    float dockX = station.droneDock.x;
                                    float dockY = station.droneDock.y;
                                    float dockZ = station.droneDock.z;
                                    float otherDockX = demandStation.droneDock.x;
                                    float otherDockY = demandStation.droneDock.y;
                                    float otherDockZ = demandStation.droneDock.z;
                                    // The route is an arc on a sphere centred at the origin, at
                                    // the average dock radius; the cosine of the angle comes from
                                    // the dot product.
                                    double thisRadius = Math.Sqrt(dockX * dockX + dockY * dockY + dockZ * dockZ);
                                    double otherRadius = Math.Sqrt(otherDockX * otherDockX + otherDockY * otherDockY + otherDockZ * otherDockZ);
                                    double avgRadius = (thisRadius + otherRadius) * 0.5;
                                    double cosAngle = (dockX * otherDockX + dockY * otherDockY + dockZ * otherDockZ) / (thisRadius * otherRadius);
                                    // Clamping keeps Math.Acos from returning NaN when float
                                    // rounding pushes the cosine just past ±1.
                                    if (cosAngle < -1.0) cosAngle = -1.0;
                                    else if (cosAngle > 1.0) cosAngle = 1.0;

                                    // tripRangeDrones is compared as a cosine: a larger cosine
                                    // means closer docks, so stations farther than the range fail;
                                    // 1E-06 lets a station at exactly the limit pass.
                                    if (cosAngle >= station.tripRangeDrones - 1E-06)
                                    {
                                        lock (demandStation.storage)
                                        {
                                            otherLocalDemand = demandStation.storage[pair.demandIndex].localDemandCount;
                                            otherTotalDemand = demandStation.storage[pair.demandIndex].totalDemandCount;
                                        }
                                    }

                                    // The demand counts are read only inside the range check
                                    // above, which is why the range is tested again here.
                                    if (cosAngle >= station.tripRangeDrones - 1E-06 && otherLocalDemand > 0 && otherTotalDemand > 0)
                                    {
                                        double angle = Math.Acos(cosAngle);
                                        double distance = avgRadius * angle;
                                        // Cost is the arc length times energy-per-meter, doubled
                                        // for the round trip, plus the take-off energy; e.g. 300 m
                                        // at 20000 per meter plus 800000 gives 12,800,000.
                                        long energyCost = (long)(distance * TweakRuntime.DroneEnergyPerMeter * 2.0 + TweakRuntime.DroneTakeOffEnergy);
                                        // Short energy ends the whole scan for this tick, not just
                                        // this pair; localPairProcess still advances once after
                                        // the loop.
                                        if (station.energy < energyCost) break;

                                        // Count and points are read again under the lock because
                                        // they may have changed since the first snapshot.
                                        lock (station.storage)
                                        {
                                            supplyCount = station.storage[pair.supplyIndex].count;
                                            supplyInc = station.storage[pair.supplyIndex].inc;
                                            supplyItemId = station.storage[pair.supplyIndex].itemId;
                                        }

                                        // The load is smaller than droneCarries when stock is
                                        // short. SplitInc gets copies, so the store itself is
                                        // adjusted separately below.
                                        int p = Math.Min(droneCarries, supplyCount);
                                        int n = supplyCount;
                                        int m = supplyInc;
                                        int takeInc = SplitInc(ref n, ref m, p);

                                        // The new drone fills slot workDroneCount. It starts at t
                                        // = -1.5 and taxis up to 0 before transit begins.
                                        station.workDroneDatas[station.workDroneCount].begin = new Vector3(dockX, dockY, dockZ);
                                        station.workDroneDatas[station.workDroneCount].end = new Vector3(otherDockX, otherDockY, otherDockZ);
                                        station.workDroneDatas[station.workDroneCount].endId = demandStation.id;
                                        station.workDroneDatas[station.workDroneCount].direction = 1f;
                                        station.workDroneDatas[station.workDroneCount].maxt = (float)distance;
                                        station.workDroneDatas[station.workDroneCount].t = -1.5f;
                                        // itemId is written to both the drone and its order;
                                        // arrival later compares the order's itemId with the
                                        // store's to decide whether to unbook.
                                        station.workDroneDatas[station.workDroneCount].itemId = (station.workDroneOrders[station.workDroneCount].itemId = supplyItemId);
                                        station.workDroneDatas[station.workDroneCount].itemCount = p;
                                        station.workDroneDatas[station.workDroneCount].inc = takeInc;
                                        station.workDroneDatas[station.workDroneCount].gene = gene;

                                        station.workDroneOrders[station.workDroneCount].otherStationId = demandStation.id;
                                        station.workDroneOrders[station.workDroneCount].thisIndex = pair.supplyIndex;
                                        station.workDroneOrders[station.workDroneCount].otherIndex = pair.demandIndex;
                                        station.workDroneOrders[station.workDroneCount].thisOrdered = 0;
                                        // otherOrdered records the p booked on the demand store,
                                        // which is taken back from that store's localOrder when
                                        // the drone arrives.
                                        station.workDroneOrders[station.workDroneCount].otherOrdered = p;

                                        lock (demandStation.storage)
                                        {
                                            // Raising the demand store's localOrder makes the
                                            // goods already in flight count toward its demand.
                                            demandStation.storage[pair.demandIndex].localOrder += p;
                                        }

                                        station.workDroneCount++;
                                        station.idleDroneCount--;
                                        // Counts the dispatch in this tick's ring slot, which
                                        // feeds the rate used to retune the interval.
                                        station.droneDispatchStatus[cursor]++;

                                        lock (station.storage)
                                        {
                                            // Items and their points leave the supplier now, at
                                            // take-off, not at delivery.
                                            station.storage[pair.supplyIndex].count -= p;
                                            station.storage[pair.supplyIndex].inc -= takeInc;

                                            // stats
                                            factory.gameData.statistics.traffic.RegisterPlanetInternalStat(factory.planetId, station.storage[pair.supplyIndex].itemId, p);
                                        }

                                        // Energy is charged only for a dispatch that succeeds, and
                                        // at most one drone leaves per tick.
                                        station.energy -= energyCost;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This station is the demander, so the drone goes to the supplier,
                            // carrying something there if it can.
                            lock (station.storage)
                            {
                                localDemand = station.storage[pair.demandIndex].localDemandCount;
                                totalDemand = station.storage[pair.demandIndex].totalDemandCount;
                            }

                            if (localDemand > 0 && totalDemand > 0)
                            {
                                StationComponent supplyStation = stationPool[pair.supplyId];
                                if (supplyStation != null)
                                {
                                    lock (supplyStation.storage)
                                    {
                                        otherMax = supplyStation.storage[pair.supplyIndex].max;
                                        otherCount = supplyStation.storage[pair.supplyIndex].count;
                                        otherInc = supplyStation.storage[pair.supplyIndex].inc;
                                        otherLocalSupply = supplyStation.storage[pair.supplyIndex].localSupplyCount;
                                        otherTotalSupply = supplyStation.storage[pair.supplyIndex].totalSupplyCount;
                                    }

                                    // The same lowering as the supply branch, applied to the
                                    // supplier's store max.
                                    if (otherMax <= threshold)
                                    {
                                        threshold = otherMax - 1;
                                        if (threshold < 0) threshold = 0;
                                    }

                                    // A vein collector whose vein count is 0 and that holds stock
                                    // at or below threshold gets threshold 0, so its remaining
                                    // stock can still be drained.
                                    if (otherCount > 0 && otherCount <= threshold && supplyStation.isVeinCollector && factory.factorySystem.minerPool[supplyStation.minerId].veinCount == 0)
                                        threshold = 0;

                                    if (otherCount > threshold && otherLocalSupply > threshold && otherTotalSupply > threshold)
                                    {
                                        float dockX = station.droneDock.x;
                                        float dockY = station.droneDock.y;
                                        float dockZ = station.droneDock.z;
                                        float otherDockX = supplyStation.droneDock.x;
                                        float otherDockY = supplyStation.droneDock.y;
                                        float otherDockZ = supplyStation.droneDock.z;
                                        double thisRadius = Math.Sqrt(dockX * dockX + dockY * dockY + dockZ * dockZ);
                                        double otherRadius = Math.Sqrt(otherDockX * otherDockX + otherDockY * otherDockY + otherDockZ * otherDockZ);
                                        double avgRadius = (thisRadius + otherRadius) * 0.5;
                                        double cosAngle = (dockX * otherDockX + dockY * otherDockY + dockZ * otherDockZ) / (thisRadius * otherRadius);
                                        if (cosAngle < -1.0) cosAngle = -1.0;
                                        else if (cosAngle > 1.0) cosAngle = 1.0;

                                        // The same arc distance and range test as the supply
                                        // branch, with the supplier as the other end.
                                        if (cosAngle >= station.tripRangeDrones - 1E-06)
                                        {
                                            double angle = Math.Acos(cosAngle);
                                            double distance = avgRadius * angle;
                                            long energyCost = (long)(distance * TweakRuntime.DroneEnergyPerMeter * 2.0 + TweakRuntime.DroneTakeOffEnergy);

                                            // Before flying empty, the code searches for a pair in
                                            // which this station supplies the chosen supplier, so
                                            // the outbound leg also carries goods.
                                            bool dispatched = false;
                                            station.localPairProcess %= station.localPairCount;
                                            int pairIndex = station.localPairProcess + 1;
                                            int startIndex = station.localPairProcess;
                                            // The search starts one past the current pair and
                                            // stops when it wraps back to it, so the current pair
                                            // is not checked again. E.g. with 4 pairs and process
                                            // 3, it checks 0, 1 and 2.
                                            pairIndex %= station.localPairCount;

                                            while (true)
                                            {
                                                SupplyDemandPair otherPair = station.localPairs[pairIndex];

                                                if (otherPair.supplyId == station.id && otherPair.demandId == supplyStation.id)
                                                {
                                                    lock (station.storage)
                                                    {
                                                        supplyCount = station.storage[otherPair.supplyIndex].count;
                                                        supplyInc = station.storage[otherPair.supplyIndex].inc;
                                                        localSupply = station.storage[otherPair.supplyIndex].localSupplyCount;
                                                        totalSupply = station.storage[otherPair.supplyIndex].totalSupplyCount;
                                                        supplyItemId = station.storage[otherPair.supplyIndex].itemId;
                                                    }
                                                }

                                                if (otherPair.supplyId == station.id && otherPair.demandId == supplyStation.id)
                                                {
                                                    lock (supplyStation.storage)
                                                    {
                                                        otherLocalDemand = supplyStation.storage[otherPair.demandIndex].localDemandCount;
                                                        otherTotalDemand = supplyStation.storage[otherPair.demandIndex].totalDemandCount;
                                                    }
                                                }

                                                // This test uses the threshold worked out for the
                                                // supplier's store on the demand pair, not the
                                                // reserve.
                                                if (otherPair.supplyId == station.id && otherPair.demandId == supplyStation.id &&
                                                    supplyCount > threshold && localSupply > threshold && totalSupply > threshold && otherLocalDemand > 0 && otherTotalDemand > 0)
                                                {
                                                    // Short energy leaves only this inner loop; the
                                                    // check after it then ends the whole scan.
                                                    if (station.energy < energyCost) break;

                                                    // From here the code matches the outward supply
                                                    // dispatch, only aimed at the supplier station and
                                                    // using the store indices of the matching pair.
                                                    int p = Math.Min(droneCarries, supplyCount);
                                                    int n = supplyCount;
                                                    int m = supplyInc;
                                                    int takeInc = SplitInc(ref n, ref m, p);

                                                    station.workDroneDatas[station.workDroneCount].begin = new Vector3(dockX, dockY, dockZ);
                                                    station.workDroneDatas[station.workDroneCount].end = new Vector3(otherDockX, otherDockY, otherDockZ);
                                                    station.workDroneDatas[station.workDroneCount].endId = supplyStation.id;
                                                    station.workDroneDatas[station.workDroneCount].direction = 1f;
                                                    station.workDroneDatas[station.workDroneCount].maxt = (float)distance;
                                                    station.workDroneDatas[station.workDroneCount].t = -1.5f;
                                                    station.workDroneDatas[station.workDroneCount].itemId = (station.workDroneOrders[station.workDroneCount].itemId = supplyItemId);
                                                    station.workDroneDatas[station.workDroneCount].itemCount = p;
                                                    station.workDroneDatas[station.workDroneCount].inc = takeInc;
                                                    station.workDroneDatas[station.workDroneCount].gene = gene;

                                                    station.workDroneOrders[station.workDroneCount].otherStationId = supplyStation.id;
                                                    station.workDroneOrders[station.workDroneCount].thisIndex = otherPair.supplyIndex;
                                                    station.workDroneOrders[station.workDroneCount].otherIndex = otherPair.demandIndex;
                                                    station.workDroneOrders[station.workDroneCount].thisOrdered = 0;
                                                    station.workDroneOrders[station.workDroneCount].otherOrdered = p;

                                                    lock (supplyStation.storage)
                                                    {
                                                        // Books the carried goods as incoming on the
                                                        // supplier's demand store.
                                                        supplyStation.storage[otherPair.demandIndex].localOrder += p;
                                                    }

                                                    station.workDroneCount++;
                                                    station.idleDroneCount--;
                                                    station.droneDispatchStatus[cursor]++;

                                                    lock (station.storage)
                                                    {
                                                        station.storage[otherPair.supplyIndex].count -= p;
                                                        station.storage[otherPair.supplyIndex].inc -= takeInc;

                                                        factory.gameData.statistics.traffic.RegisterPlanetInternalStat(factory.planetId, station.storage[otherPair.supplyIndex].itemId, p);
                                                    }

                                                    station.energy -= energyCost;
                                                    dispatched = true;
                                                    break;
                                                }

                                                pairIndex++;
                                                pairIndex %= station.localPairCount;
                                                if (startIndex == pairIndex) break;
                                            }

                                            // The search stops either after dispatching a loaded
                                            // drone or when energy is short; otherwise the code
                                            // falls through to an empty fetch trip.
                                            if (dispatched || station.energy < energyCost) break;

                                            lock (station.storage)
                                            {
                                                demandItemId = station.storage[pair.demandIndex].itemId;
                                            }

                                            station.workDroneDatas[station.workDroneCount].begin = new Vector3(dockX, dockY, dockZ);
                                            station.workDroneDatas[station.workDroneCount].end = new Vector3(otherDockX, otherDockY, otherDockZ);
                                            station.workDroneDatas[station.workDroneCount].endId = supplyStation.id;
                                            station.workDroneDatas[station.workDroneCount].direction = 1f;
                                            station.workDroneDatas[station.workDroneCount].maxt = (float)distance;
                                            station.workDroneDatas[station.workDroneCount].t = -1.5f;
                                            station.workDroneDatas[station.workDroneCount].itemId = (station.workDroneOrders[station.workDroneCount].itemId = demandItemId);
                                            // Empty outbound trip: the drone picks up the demanded
                                            // item at the supplier.
                                            station.workDroneDatas[station.workDroneCount].itemCount = 0;
                                            station.workDroneDatas[station.workDroneCount].gene = gene;

                                            station.workDroneOrders[station.workDroneCount].otherStationId = supplyStation.id;
                                            station.workDroneOrders[station.workDroneCount].thisIndex = pair.demandIndex;
                                            station.workDroneOrders[station.workDroneCount].otherIndex = pair.supplyIndex;
                                            // A fetch books droneCarries as incoming here and as
                                            // outgoing at the supplier (negative localOrder). On
                                            // arrival the supplier booking is undone, and the home
                                            // booking is trimmed to the amount actually fetched.
                                            station.workDroneOrders[station.workDroneCount].thisOrdered = droneCarries;
                                            station.workDroneOrders[station.workDroneCount].otherOrdered = -droneCarries;

                                            lock (station.storage)
                                            {
                                                station.storage[pair.demandIndex].localOrder += droneCarries;
                                            }
                                            lock (supplyStation.storage)
                                            {
                                                // Lowering the supplier's localOrder reserves that
                                                // stock for this drone.
                                                supplyStation.storage[pair.supplyIndex].localOrder -= droneCarries;
                                            }

                                            station.workDroneCount++;
                                            station.idleDroneCount--;
                                            station.droneDispatchStatus[cursor]++;
                                            station.energy -= energyCost;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Advances to the next pair with wraparound, and ends the loop after one
                        // full circle without a dispatch.
                        station.localPairProcess++;
                        if (station.localPairProcess == station.localPairCount)
                            station.localPairProcess = 0;
                        if (startProcess == station.localPairProcess)
                            break;
                    }

                    // After the loop ends, the process advances once more, so the next dispatch
                    // tick starts past the pair just served or tried.
                    station.localPairProcess++;
                    if (station.localPairProcess == station.localPairCount)
                        station.localPairProcess = 0;
                }

                // The cursor wraps to 0 only after a full pass of the ring, so retuning happens
                // once per window of dispatch ticks.
                if (station.droneStatusCursor == 0)
                {
                    int dispatchSum = 0;
                    for (int i = 0; i < arrayLen; i++)
                        dispatchSum += station.droneDispatchStatus[i];

                    // This is the mean number of dispatches per dispatch tick; e.g. 6 dispatches
                    // over 10 slots give 0.6.
                    float dispatchRate = dispatchSum / (float)arrayLen;

                    // Peak efficiency band 0.75–0.9 inclusive
                    if (dispatchRate < 0.75f)
                    {
                        // A low rate lengthens the interval. E.g. rate 0.6 gives factor 0.9, and
                        // interval 9 becomes ceil(9.99) = 10; rate 0 gives factor 0.75, so 9
                        // becomes 12.
                        float factor = dispatchRate * 0.25f + 0.75f;
                        station.droneTaskInterval = Mathf.CeilToInt(station.droneTaskInterval / factor - 0.01f);
                    }
                    else if (dispatchRate > 0.9f)
                    {
                        // A high rate shortens the interval, e.g. 10 becomes floor(8.1) = 8; an
                        // interval of 1 drops to 0, which the clamp below lifts back to 1.
                        station.droneTaskInterval = Mathf.FloorToInt(station.droneTaskInterval * 0.8f + 0.1f);
                    }

                    if (station.droneTaskInterval < 1) station.droneTaskInterval = 1;

                    // Keep independent cap behavior
                    if (totalBefore >= 75)
                    {
                        // Stations with 75 or more drones are capped at an interval of 10; the
                        // rest are capped at 20.
                        if (station.droneTaskInterval > 10) station.droneTaskInterval = 10;
                    }
                    else
                    {
                        if (station.droneTaskInterval > 20) station.droneTaskInterval = 20;
                    }
                }
            }

            // in-flight movement (cache-friendly linear pass)
            var workDroneDatas = station.workDroneDatas;
            // These locals refer to the same arrays as the station, so writes through them change
            // the station's drones directly.
            var workDroneOrders = station.workDroneOrders;

            // When a drone is removed, the rest shift down and i steps back, so workDroneCount is
            // checked again each time round.
            for (int i = 0; i < station.workDroneCount; i++)
            {
                // Transit runs while t is strictly between 0 and maxt; otherwise the drone is
                // taxiing near one of the ends.
                if (workDroneDatas[i].t > 0f && workDroneDatas[i].t < workDroneDatas[i].maxt)
                {
                    float step = TransitStep(workDroneDatas[i].t, workDroneDatas[i].maxt, droneSpeed);
                    // direction is +1 on the way out and -1 on the way back, so the same step
                    // moves t either way.
                    workDroneDatas[i].t += step * workDroneDatas[i].direction;

                    // A step that crosses an end lands t just outside the range, so the next tick
                    // takes the taxi branch; e.g. maxt 300, t 299.9 and step 0.5 give 300.0001.
                    if (workDroneDatas[i].t <= 0f) workDroneDatas[i].t = -0.0001f;
                    else if (workDroneDatas[i].t >= workDroneDatas[i].maxt) workDroneDatas[i].t = workDroneDatas[i].maxt + 0.0001f;
                }
                else
                {
                    // Taxi runs from -1.5 to 0 at take-off and from maxt to maxt+1.5 at the far
                    // end, and the other way on the return.
                    workDroneDatas[i].t += taxiStep * workDroneDatas[i].direction;

                    // arrival at the other station
                    if (workDroneDatas[i].t >= workDroneDatas[i].maxt + 1.5f)
                    {
                        // Reversing the direction and pinning t at maxt+1.5 makes this arrival
                        // handling run only once, since t falls on the next tick.
                        workDroneDatas[i].direction = -1f;
                        workDroneDatas[i].t = workDroneDatas[i].maxt + 1.5f;

                        StationComponent endStation = stationPool[workDroneDatas[i].endId];
                        // The far station's storage array is both the data and the lock object for
                        // every change to that station below.
                        StationStore[] storage = endStation.storage;

                        // A drone with cargo delivers it; an empty drone fetches from the far
                        // station.
                        if (workDroneDatas[i].itemCount > 0)
                        {
                            endStation.AddItem(workDroneDatas[i].itemId, workDroneDatas[i].itemCount, workDroneDatas[i].inc);

                            var traffic = factory.gameData.statistics.traffic;
                            traffic.RegisterPlanetInternalStat(factory.planetId, workDroneDatas[i].itemId, workDroneDatas[i].itemCount);
                            factory.NotifyDroneDelivery(factory, station, endStation, workDroneDatas[i].itemId, workDroneDatas[i].itemCount);

                            // Cargo is cleared, so the drone flies home empty unless a return load
                            // is found below.
                            workDroneDatas[i].itemCount = 0;
                            workDroneDatas[i].inc = 0;

                            // The booking on the far store is undone only if that slot still holds
                            // the ordered item; ClearOther then resets the far side of the order.
                            if (workDroneOrders[i].otherStationId > 0)
                            {
                                lock (storage)
                                {
                                    if (storage[workDroneOrders[i].otherIndex].itemId == workDroneOrders[i].itemId)
                                        storage[workDroneOrders[i].otherIndex].localOrder -= workDroneOrders[i].otherOrdered;
                                }

                                workDroneOrders[i].ClearOther();
                            }

                            // pick up a return load from the same station
                            if (station.localPairCount > 0)
                            {
                                // The return-load scan starts at localPairProcess and covers every
                                // pair once, the current one included.
                                station.localPairProcess %= station.localPairCount;
                                int startIndex = station.localPairProcess;
                                int pairIndex = station.localPairProcess;

                                while (true)
                                {
                                    SupplyDemandPair returnPair = station.localPairs[pairIndex];

                                    if (returnPair.demandId == station.id && returnPair.supplyId == endStation.id)
                                    {
                                        lock (station.storage)
                                        {
                                            localDemand = station.storage[returnPair.demandIndex].localDemandCount;
                                            totalDemand = station.storage[returnPair.demandIndex].totalDemandCount;
                                            demandItemId = station.storage[returnPair.demandIndex].itemId;
                                        }
                                    }

                                    if (returnPair.demandId == station.id && returnPair.supplyId == endStation.id)
                                    {
                                        lock (storage)
                                        {
                                            otherCount = storage[returnPair.supplyIndex].count;
                                            otherInc = storage[returnPair.supplyIndex].inc;
                                            otherLocalSupply = storage[returnPair.supplyIndex].localSupplyCount;
                                            otherTotalSupply = storage[returnPair.supplyIndex].totalSupplyCount;
                                        }
                                    }

                                    // A return load needs this station to demand the item and the
                                    // far station to hold stock and supply it locally; no reserve
                                    // threshold applies here.
                                    if (returnPair.demandId == station.id && returnPair.supplyId == endStation.id &&
                                        localDemand > 0 && totalDemand > 0 && otherCount > 0 && otherLocalSupply > 0 && otherTotalSupply > 0)
                                    {
                                        // The return load is split like a dispatch, using copies
                                        // of the far store's count and points.
                                        int p = Math.Min(droneCarries, otherCount);
                                        int n = otherCount;
                                        int m = otherInc;
                                        int takeInc = SplitInc(ref n, ref m, p);

                                        workDroneDatas[i].itemId = (workDroneOrders[i].itemId = demandItemId);
                                        workDroneDatas[i].itemCount = p;
                                        workDroneDatas[i].inc = takeInc;

                                        // traffic is the statistics object fetched for the
                                        // delivery above.
                                        traffic.RegisterPlanetInternalStat(factory.planetId, workDroneDatas[i].itemId, workDroneDatas[i].itemCount);

                                        lock (storage)
                                        {
                                            // Goods leave the far store now, since the drone is
                                            // loading there.
                                            storage[returnPair.supplyIndex].count -= p;
                                            storage[returnPair.supplyIndex].inc -= takeInc;
                                        }

                                        workDroneOrders[i].otherStationId = endStation.id;
                                        workDroneOrders[i].thisIndex = returnPair.demandIndex;
                                        workDroneOrders[i].otherIndex = returnPair.supplyIndex;
                                        // Only this station is booked (thisOrdered = p); the far
                                        // side needs no booking because its goods are already
                                        // taken.
                                        workDroneOrders[i].thisOrdered = p;
                                        workDroneOrders[i].otherOrdered = 0;

                                        lock (station.storage)
                                        {
                                            station.storage[returnPair.demandIndex].localOrder += p;
                                        }

                                        break;
                                    }

                                    pairIndex++;
                                    pairIndex %= station.localPairCount;
                                    if (startIndex == pairIndex) break;
                                }
                            }
                        }
                        else
                        {
                            // The drone asks for up to droneCarries of its item; the values of
                            // fetchItemId, fetchCount and fetchInc after TakeItem are what get
                            // recorded and loaded, and fetchCount may be below what was asked for.
                            int fetchItemId = workDroneDatas[i].itemId;
                            int fetchCount = droneCarries;
                            int fetchInc = 0;
                            endStation.TakeItem(ref fetchItemId, ref fetchCount, ref fetchInc);

                            factory.gameData.statistics.traffic.RegisterPlanetInternalStat(factory.planetId, fetchItemId, fetchCount);

                            workDroneDatas[i].itemCount = fetchCount;
                            workDroneDatas[i].inc = fetchInc;

                            if (workDroneOrders[i].otherStationId > 0)
                            {
                                lock (storage)
                                {
                                    if (storage[workDroneOrders[i].otherIndex].itemId == workDroneOrders[i].itemId)
                                        storage[workDroneOrders[i].otherIndex].localOrder -= workDroneOrders[i].otherOrdered;
                                }
                                workDroneOrders[i].ClearOther();
                            }

                            lock (station.storage)
                            {
                                // Trims the home booking from droneCarries to the amount actually
                                // fetched; e.g. booked 100 and got 60 give diff -40, so localOrder
                                // falls by 40 and thisOrdered becomes 60.
                                if (station.storage[workDroneOrders[i].thisIndex].itemId == workDroneOrders[i].itemId &&
                                    workDroneOrders[i].thisOrdered != fetchCount)
                                {
                                    int diff = fetchCount - workDroneOrders[i].thisOrdered;
                                    station.storage[workDroneOrders[i].thisIndex].localOrder += diff;
                                    workDroneOrders[i].thisOrdered += diff;
                                }
                            }
                        }
                    }

                    // back at the home station
                    if (workDroneDatas[i].t < -1.5f)
                    {
                        // Back home after the taxi down: the drone unloads whatever it carries,
                        // which may be nothing.
                        station.AddItem(workDroneDatas[i].itemId, workDroneDatas[i].itemCount, workDroneDatas[i].inc);
                        factory.gameData.statistics.traffic.RegisterPlanetInternalStat(factory.planetId, workDroneDatas[i].itemId, workDroneDatas[i].itemCount);

                        var fromStation = stationPool[workDroneDatas[i].endId];
                        factory.NotifyDroneDelivery(factory, fromStation, station, workDroneDatas[i].itemId, workDroneDatas[i].itemCount);

                        // Undoes the drone's booking on the home store when its order names an
                        // item, and only if that slot still holds the ordered item.
                        if (workDroneOrders[i].itemId > 0)
                        {
                            lock (station.storage)
                            {
                                if (station.storage[workDroneOrders[i].thisIndex].itemId == workDroneOrders[i].itemId)
                                    station.storage[workDroneOrders[i].thisIndex].localOrder -= workDroneOrders[i].thisOrdered;
                            }
                            workDroneOrders[i].ClearThis();
                        }

                        // remove drone (shift the rest down)
                        Array.Copy(workDroneDatas, i + 1, workDroneDatas, i, workDroneDatas.Length - i - 1);
                        // Shifts the remaining drones and orders down one slot, overwriting slot i
                        // and keeping the two arrays aligned by index.
                        Array.Copy(workDroneOrders, i + 1, workDroneOrders, i, workDroneOrders.Length - i - 1);

                        station.workDroneCount--;
                        station.idleDroneCount++;

                        // Clears the slots past the new count so no stale drone data stays in the
                        // unused part.
                        Array.Clear(workDroneDatas, station.workDroneCount, workDroneDatas.Length - station.workDroneCount);
                        Array.Clear(workDroneOrders, station.workDroneCount, workDroneOrders.Length - station.workDroneCount);

                        // Steps back so the drone shifted into slot i is still processed this
                        // tick.
                        i--;
                    }
                }
            }
        }
    }
}
