/*
 * Steps a transport vessel through its two phases at the home station: stage −1 is the flight
 * between the home pad and the approach point, and stages below −1 are the dwell on the pad.
 * Leaving, the dwell counts t up to 1 and the lift then starts at t = 0, ending at stage 0.
 * Returning, the landing counts t down and enters the dwell with stage −2 and t = 1. That
 * countdown ends in DeliverAndRemove, which unloads the cargo, lifts the reservation and moves the
 * vessel from the working arrays back to idle.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Runtime;

using System;
using UnityEngine;

internal static class VesselTickOrigin
{
    /// <summary>
    /// Returns true only when the dwell finished a return and removed the vessel; stage −1 and any
    /// other stage give false.
    /// </summary>
    internal static bool Run(
        ref ShipData ship,
        ref ShipRenderingData renderer,
        int workIndex,
        ref VectorLF3 relativePos,
        ref Quaternion relativeRot,
        ref VesselTickContext context)
    {
        if (ship.stage < -1) return RunOriginDwell(ref ship, ref renderer, workIndex, ref context);
        if (ship.stage == -1) RunHomePadLift(ref ship, ref renderer, ref context);
        return false;
    }

    /// <summary>
    /// Each way takes about 1/0.03335 ≈ 30 ticks, with the vessel held at its disk slot
    /// shipDiskPos[shipIndex] and zero motion.
    /// </summary>
    private static bool RunOriginDwell(ref ShipData ship, ref ShipRenderingData renderer, int workIndex, ref VesselTickContext context)
    {
        var station = context.Station;

        if (ship.direction > 0)
        {
            ship.t += 0.03335f;
            if (ship.t > 1f)
            {
                ship.t = 0f;
                ship.stage = -1;
            }
        }
        else
        {
            ship.t -= 0.03335f;
            if (ship.t < 0f)
            {
                ship.t = 0f;
                // Returns at once, so the pose below is not written for a vessel that has just
                // been removed.
                DeliverAndRemove(ref ship, workIndex, ref context);
                return true;
            }
        }

        var shipIndex = ship.shipIndex;
        ship.uPos = context.Reference.uPos + Maths.QRotateLF(context.Reference.uRot, station.shipDiskPos[shipIndex]);
        ship.uVel.x = 0f;
        ship.uVel.y = 0f;
        ship.uVel.z = 0f;
        ship.uSpeed = 0f;
        ship.uRot = context.Reference.uRot * station.shipDiskRot[shipIndex];
        ship.uAngularVel.x = 0f;
        ship.uAngularVel.y = 0f;
        ship.uAngularVel.z = 0f;
        ship.uAngularSpeed = 0f;
        ship.pPosTemp = VectorLF3.zero;
        ship.pRotTemp = Quaternion.identity;
        renderer.anim.z = 0f;
        return false;
    }

    private static void DeliverAndRemove(ref ShipData ship, int workIndex, ref VesselTickContext context)
    {
        var station = context.Station;
        var factory = context.Factory;
        var gameData = factory.gameData;

        station.AddItem(ship.itemId, ship.itemCount, ship.inc);
        var traffic = gameData.statistics.traffic;
        traffic.RegisterPlanetInputStat(station.planetId, ship.itemId, ship.itemCount);
        var peerStar = ship.planetB / 100;
        var homeStar = station.planetId / 100;
        // A cargo from another star counts as star input at the home star; one from the same star
        // counts as internal traffic.
        if (peerStar != homeStar) traffic.RegisterStarInputStat(homeStar, ship.itemId, ship.itemCount);
        else traffic.RegisterStarInternalStat(homeStar, ship.itemId, ship.itemCount);
        factory.NotifyShipDelivery(ship.planetB, context.GStationPool[ship.otherGId], ship.planetA, station, ship.itemId, ship.itemCount);
        // Only an order with an item holds a home reservation; it is lifted if the slot still
        // holds that item, and this half of the order is cleared.
        if (station.workShipOrders[workIndex].itemId > 0)
        {
            lock (station.storage)
            {
                if (station.storage[station.workShipOrders[workIndex].thisIndex].itemId == station.workShipOrders[workIndex].itemId)
                    station.storage[station.workShipOrders[workIndex].thisIndex].remoteOrder -= station.workShipOrders[workIndex].thisOrdered;
            }
            station.workShipOrders[workIndex].ClearThis();
        }

        // shipIndex is taken before the shift, which overwrites entry workIndex with the next
        // vessel's data. E.g. with 3 working vessels and workIndex 0, entries 1 and 2 move to 0
        // and 1, the count drops to 2, and everything from index 2 on is cleared.
        var destroyed = ship.shipIndex;
        Array.Copy(station.workShipDatas, workIndex + 1, station.workShipDatas, workIndex, station.workShipDatas.Length - workIndex - 1);
        Array.Copy(station.workShipOrders, workIndex + 1, station.workShipOrders, workIndex, station.workShipOrders.Length - workIndex - 1);
        station.workShipCount--;
        station.idleShipCount++;
        station.WorkShipBackToIdle(destroyed);
        // Clearing from the new workShipCount to the end wipes the stale duplicate the shift
        // leaves behind the last live entry.
        Array.Clear(station.workShipDatas, station.workShipCount, station.workShipDatas.Length - station.workShipCount);
        Array.Clear(station.workShipOrders, station.workShipCount, station.workShipOrders.Length - station.workShipCount);
    }

    /// <summary>
    /// Lift and landing at the home pad, timed by context.PadLegRate, with landing at two thirds of
    /// the take-off rate; renderer.anim.z takes the raw t before easing.
    /// </summary>
    private static void RunHomePadLift(ref ShipData ship, ref ShipRenderingData renderer, ref VesselTickContext context)
    {
        var station = context.Station;
        var shipIndex = ship.shipIndex;
        var progress = 0f;
        if (ship.direction > 0)
        {
            ship.t += context.PadLegRate;
            progress = ship.t;
            if (ship.t > 1f)
            {
                ship.t = 1f;
                progress = 1f;
                ship.stage = 0;
            }

            renderer.anim.z = progress;
            progress = (3f - progress - progress) * progress * progress;
            // Rises along the disk slot's direction up to 25 units at progress = 1.
            ship.uPos = context.Reference.uPos + Maths.QRotateLF(context.Reference.uRot, station.shipDiskPos[shipIndex] + (station.shipDiskPos[shipIndex].normalized * (25f * progress)));
            ship.uRot = context.Reference.uRot * station.shipDiskRot[shipIndex];
        }
        else
        {
            ship.t -= context.PadLegRate * 0.6666667f;
            progress = ship.t;
            if (ship.t < 0f)
            {
                // Landing complete: stage −2 with t = 1 gives the dwell its countdown.
                ship.t = 1f;
                progress = 0f;
                ship.stage = -2;
            }

            renderer.anim.z = progress;
            progress = (3f - progress - progress) * progress * progress;
            var diskSlot = context.Reference.uPos + Maths.QRotateLF(context.Reference.uRot, station.shipDiskPos[shipIndex]);
            var approach = context.Reference.uPos + Maths.QRotateLF(context.Reference.uRot, ship.pPosTemp);
            // Glides from the approach pose pPosTemp at progress = 1 to the disk slot at
            // progress = 0. The slerp factor 2·progress − 1 is clamped, so the vessel holds the
            // disk attitude once progress falls to 0.5 or below.
            ship.uPos = (diskSlot * (1.0 - progress)) + (approach * progress);
            ship.uRot = context.Reference.uRot * Quaternion.Slerp(station.shipDiskRot[shipIndex], ship.pRotTemp, (progress * 2f) - 1f);
        }
        ship.uVel.x = 0f;
        ship.uVel.y = 0f;
        ship.uVel.z = 0f;
        ship.uSpeed = 0f;
        ship.uAngularVel.x = 0f;
        ship.uAngularVel.y = 0f;
        ship.uAngularVel.z = 0f;
        ship.uAngularSpeed = 0f;
    }
}
