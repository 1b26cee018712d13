/*
 * Scales enemy unit and fleet movement values as each prefab is read, and takes over the game's
 * station logistics. The local drone tick and the remote ship tick are replaced outright by
 * DroneTick.Run and VesselTick.Run, and the remote trip-time and arrival-time estimates are
 * recomputed here from the sail and warp speeds passed in. The drone trip-time estimate is instead
 * rewritten in IL so that it reads TweakRuntime.DroneTaxiRate. The ship patches let the game's own
 * code run until VesselTakeoverGuard.Ready is true, and RemainingTime reuses TripTime for ships
 * whose stage and direction have opposite signs. Call counters and one-shot log flags are updated
 * with Interlocked, and log lines go through MainThreadQueue instead of the logger being called
 * directly.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Patches;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using UnityEngine;
using HarmonyLib;
using BepInEx.Configuration;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Runtime;

/// <summary>
/// Runs as a postfix on every ReadPrefab call, after the game has filled the descriptor, so each
/// prefab's values are scaled from what the original read produced; a multiplier of 1.5 turns a max
/// speed of 10 into 15 and an acceleration of 4 into 6.
/// </summary>
class ExtraPrefabPatch
{
	[HarmonyPatch(typeof(PrefabDesc), "ReadPrefab")]
	[HarmonyPostfix]
	public static void ReadPrefab_Postfix(ref PrefabDesc __instance)
	{
		// The same multiplier scales both top speed and acceleration for units and fleets, so the
		// time to reach top speed is unchanged: doubling both keeps speed divided by acceleration
		// the same.
		__instance.unitMaxMovementSpeed *= (float)DSP_Config.Dark_Fog_CONFIG.maxEnemySpeedMultiplier.Value;
		__instance.unitMaxMovementAcceleration *= (float)DSP_Config.Dark_Fog_CONFIG.maxEnemySpeedMultiplier.Value;
		__instance.fleetMaxMovementSpeed *= (float)DSP_Config.Dark_Fog_CONFIG.maxEnemySpeedMultiplier.Value;
		__instance.fleetMaxMovementAcceleration *= (float)DSP_Config.Dark_Fog_CONFIG.maxEnemySpeedMultiplier.Value;
		// March speed uses the separate attack-speed multiplier rather than the one applied above.
		__instance.unitMarchMovementSpeed *= (float)DSP_Config.Dark_Fog_CONFIG.maxEnemyAttackSpeedMultiplier.Value;
	}
}

// StationComponent patches
public static class StationComponentPatches
{
	/// <summary>
	/// Rewrites every occurrence of the argument-2-divided-by-8 expression, together with the call
	/// that follows it, so that the trip-time calculation reads the rate from TweakRuntime; the
	/// rest of the method body is left as it is.
	/// </summary>
	[HarmonyTranspiler]
    [HarmonyPatch(typeof(StationComponent), "CalcLocalSingleTripTime")]
    public static IEnumerable<CodeInstruction> CalcLocalSingleTripTime_Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator il)
	{
		if (DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
		{
			DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("+---------------------------------------------------------------+");
			DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("| In StationComponent CalcLocalSingleTripTime method Transpiler |");
			DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("+---------------------------------------------------------------+");
		}

		// The instructions are copied into an array only when they are not one already, which
		// avoids a second copy when an array is passed.
		var matcher = new CodeMatcher(instructions as CodeInstruction[] ?? instructions.ToArray(), il);
		matcher.Start();

		int count = 0;

		// Locate: ldarg.2 / ldc.r4 8 / div / conv.r8 / call
		while (matcher.MatchForward(false,
				new CodeMatch(OpCodes.Ldarg_2),
				new CodeMatch(OpCodes.Ldc_R4, 8f),
				new CodeMatch(OpCodes.Div),
				new CodeMatch(OpCodes.Conv_R8),
				new CodeMatch(OpCodes.Call)).IsValid)
		{
			// Replace the five matched instructions with a call to the rate getter.
			matcher.InsertAndAdvance(new CodeInstruction(OpCodes.Call,
				AccessTools.PropertyGetter(typeof(TweakRuntime), nameof(TweakRuntime.DroneTaxiRate))));
			// InsertAndAdvance leaves the cursor on the first matched instruction, so removing
			// five here deletes exactly the matched run, and the next MatchForward resumes the
			// search just after the inserted call.
			matcher.RemoveInstructions(5);
			count++;
		}

		// With zero matches the expected sequence is absent, so the warning is logged and the body
		// comes back unmodified, which leaves drone trip times to the game's own arithmetic.
		if (count == 0)
		{
			DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] CalcLocalSingleTripTime_Transpiler: instruction match failed");
		}

		return matcher.InstructionEnumeration();
	}
}

[HarmonyPatch(typeof(StationComponent))]
[HarmonyPatch("InternalTickLocal")]
internal static class StationLocalPatches
{
    /// <summary>
    /// Counts every entry into the prefix; Calls reads it with a volatile read so that other code
    /// sees the current count.
    /// </summary>
    static int _calls;
    internal static int Calls => Volatile.Read(ref _calls);
    /// <summary>
    /// Set to 1 when the first-call message is queued, so the message is queued at most once.
    /// </summary>
    static int _firstCallLogged;

    [HarmonyPrefix]
    [HarmonyWrapSafe]
    internal static bool Prefix_InternalTickLocal(StationComponent __instance, PlanetFactory factory, int timeGene, float power, float droneSpeed, int droneCarries, StationComponent[] stationPool)
    {
        // Only the caller whose increment returns 1 can queue the message, and the exchange also
        // makes that step happen at most once.
        if (Interlocked.Increment(ref _calls) == 1
            && Interlocked.Exchange(ref _firstCallLogged, 1) == 0)
        {
            // The log line is queued on MainThreadQueue instead of being written from inside the
            // tick.
            MainThreadQueue.Enqueue(() => DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo(
                "[SCT] drone takeover: prefix bound and called (call #1)"));
        }

        DroneTick.Run(__instance, factory, timeGene, power, droneSpeed, droneCarries, stationPool);
        // Returning false always skips the game's InternalTickLocal, so DroneTick.Run is the only
        // drone update for every station.
        return false; // skip the original
    }
}

internal static class StationEtaPatches
{
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    [HarmonyPatch(typeof(StationComponent), "CalcRemoteSingleTripTime")]
    internal static bool Prefix_CalcRemoteSingleTripTime(StationComponent __instance, AstroData[] astroPoses, StationComponent targetStation, float shipSailSpeed, float shipWarpSpeed, bool canWarp, int direction, int shipIndex, ref int __result)
    {
        // Until VesselTakeoverGuard.Ready is true the game's own CalcRemoteSingleTripTime runs;
        // after that, its result is replaced by TripTime.
        if (!VesselTakeoverGuard.Ready)
        {
            return true;
        }

        __result = TripTime(__instance, astroPoses, targetStation, shipSailSpeed, shipWarpSpeed, canWarp, direction, shipIndex);
        return false;
    }

    /// <summary>
    /// Estimates, in frames at 60 per second, a full one-way ship trip from this station's ship
    /// disk slot to the target's dock. The estimate is a sum of phases: fixed pad time, the takeoff
    /// climb, acceleration to sail speed, then either sublight cruise or a warp ramp and warp
    /// cruise, and finally a braking approach. canWarp is cleared when the trip is too short to
    /// warp.
    /// </summary>
    internal static int TripTime(StationComponent station, AstroData[] astroPoses, StationComponent targetStation, float shipSailSpeed, float shipWarpSpeed, bool canWarp, int direction, int shipIndex)
    {
        AstroData sourceAstro = astroPoses[station.planetId];
        AstroData targetAstro = astroPoses[targetStation.planetId];
        VectorLF3 sourceUPos = default;
        VectorLF3 targetUPos = default;
        Vector3 sourceLocal = station.shipDiskPos[shipIndex];
        // Both endpoints are moved 25 units outward along their local position vectors before
        // conversion to universe coordinates, so the distance is measured between points just off
        // the pads.
        sourceLocal += sourceLocal.normalized * 25f;
        StationComponent.lpos2upos_out(ref sourceAstro.uPos, ref sourceAstro.uRot, ref sourceLocal, out sourceUPos);
        Vector3 targetLocal = targetStation.shipDockPos;
        targetLocal += targetLocal.normalized * 25f;
        StationComponent.lpos2upos_out(ref targetAstro.uPos, ref targetAstro.uRot, ref targetLocal, out targetUPos);
        double distance = (sourceUPos - targetUPos).magnitude;
        var vp = new VesselProfile(shipSailSpeed, shipWarpSpeed);
        float sailFactor = vp.SailFactor;
        float approachFactor = vp.ApproachFactor;
        float approachRate = vp.ApproachRate;
        // The tick flies each pad leg at its station's rate: outbound (direction 1) it lifts at
        // this station and lands at the target, returning the other way round.
        float liftRate = VesselProfile.PadLegRate(vp.PadRate, direction > 0 ? TweakRuntime.ShipPadLegSeconds : TweakRuntime.ShipFarPadLegSeconds);
        float landingRate = VesselProfile.PadLegRate(vp.PadRate, direction > 0 ? TweakRuntime.ShipFarPadLegSeconds : TweakRuntime.ShipPadLegSeconds);
        float takeoffAccel = vp.TakeoffAccel;
        float cruiseAccel = vp.CruiseAccel;
        // Speed at the end of the climb, from v² = 2ad, with d equal to the body radius for
        // direction 1 and a quarter of it otherwise: radius 200 and takeoffAccel 1 give sqrt(400)
        // = 20 and sqrt(100) = 10.
        float exitSpeed = Mathf.Sqrt(((direction == 1) ? 2f : 0.5f) * sourceAstro.uRadius * takeoffAccel);
        // Distance needed to go from exitSpeed to sail speed, (v² − e²) / 2a: sail 400, exit 20
        // and accel 10 give 420 * 380 / 10 * 0.5 = 7980.
        float accelDistance = (shipSailSpeed + exitSpeed) * (shipSailSpeed - exitSpeed) / cruiseAccel * 0.5f;
        float decelRate = 0.382f * approachRate;
        float landingSpeed = 0.15f * sailFactor + 6f * approachFactor;
        float decelDistance = (shipSailSpeed - landingSpeed) / decelRate;
        // decelRate times decelDistance equals sail speed minus landingSpeed, so the first
        // logarithm is ln(sail speed / landingSpeed); the second subtracts a fixed tail that
        // depends on approachRate.
        int decelFrames = (int)((System.Math.Log(decelRate * decelDistance / landingSpeed + 1f) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
        // Fixed frames are 60 plus the two pad legs, and each leg is rounded up by adding 1 before
        // truncation: liftRate and landingRate 0.5 add 3 and 4, for 67 in total.
        int frames = 60;
        frames += (int)(1f / liftRate + 1f);
        frames += (int)(1.5f / landingRate + 1f);
        double warpMargin = 5000.0 + 0.25 * shipSailSpeed;
        // Warp needs room beyond the acceleration run and this margin: sail speed 1000 gives a
        // margin of 5250, so a 6000-unit trip with 1000 units of acceleration leaves −250 and warp
        // is disabled for this estimate.
        if (distance - accelDistance - warpMargin <= 0.0)
        {
            canWarp = false;
        }
        if (!canWarp)
        {
            // Long trip: climb, accelerate to sail speed, cruise whatever acceleration and braking
            // leave, then brake.
            if (distance > accelDistance + decelDistance)
            {
                frames += (int)(exitSpeed / takeoffAccel * 60.0 + 1.0);
                frames += (int)((shipSailSpeed - exitSpeed) / cruiseAccel * 60.0 + 0.5);
                frames += (int)((distance - accelDistance - decelDistance) / shipSailSpeed * 60.0 + 0.5);
                return frames + decelFrames;
            }
            // Too short to reach sail speed but longer than braking from exitSpeed: peakSpeed
            // solves for the point where the acceleration and braking distances together fill the
            // trip, and the ship brakes from there.
            if ((exitSpeed - landingSpeed) / decelRate < distance)
            {
                frames += (int)(exitSpeed / takeoffAccel * 60.0 + 1.0);
                float peakSpeed = Mathf.Sqrt(2f * cruiseAccel * ((float)distance + landingSpeed / decelRate) + exitSpeed * exitSpeed + cruiseAccel * cruiseAccel / decelRate / decelRate) - cruiseAccel / decelRate;
                frames += (int)((peakSpeed - exitSpeed) / cruiseAccel * 60.0 + 0.5);
                // Braking distance and frames are recomputed from the lower peak, replacing the
                // values based on sail speed.
                decelDistance = (peakSpeed - landingSpeed) / decelRate;
                decelFrames = (int)((System.Math.Log(decelRate * decelDistance / landingSpeed + 1f) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
                return frames + decelFrames;
            }
            // Shortest case: the speed that can be shed over the whole distance is treated as
            // reached during the climb alone, and braking is timed from that speed.
            float reachSpeed = (float)(decelRate * distance + landingSpeed);
            frames += (int)(reachSpeed / takeoffAccel * 60.0 + 1.0);
            decelDistance = (reachSpeed - landingSpeed) / decelRate;
            decelFrames = (int)((System.Math.Log(decelRate * decelDistance / landingSpeed + 1f) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
            return frames + decelFrames;
        }
        else
        {
            // Warp speed is capped at twice the distance: a 100000-unit trip with a ship warp
            // speed of 1000000 uses 200000.
            double warpSpeed = (distance * 2.0 < shipWarpSpeed) ? (distance * 2.0) : shipWarpSpeed;
            // With warp speed 200000 and sail speed 1000 this comes to about 37551 + 1333 = 38885
            // units.
            double warpRampDistance = warpSpeed * 0.18775714286 + shipSailSpeed * 1.33333333333;
            frames += (int)(exitSpeed / takeoffAccel * 60.0 + 1.0);
            frames += (int)((shipSailSpeed - exitSpeed) / cruiseAccel * 60.0 + 0.5);
            // Ships fly at least 5000 units before warping; any shortfall in the acceleration run
            // is timed at sail speed, and accelDistance is then floored at 5000 for the checks
            // below.
            if (accelDistance < 5000f)
            {
                frames += (int)(((5000f - accelDistance) / shipSailSpeed) * 60.0);
            }
            accelDistance = ((accelDistance > 5000f) ? accelDistance : 5000f);
            // With room for the whole ramp, the ramp costs a flat 80 frames, and the distance
            // beyond ramp, acceleration and margin is covered at warp speed plus sail speed.
            if (distance > warpRampDistance + accelDistance + warpMargin)
            {
                frames += 80;
                frames += (int)((distance - warpRampDistance - accelDistance - warpMargin) / (warpSpeed + shipSailSpeed) * 60.0);
            }
            else
            {
                // The ramp is cut short, and its frames scale with rampRatio, the share of the
                // ramp distance that is available; at rampRatio 1 the expression is 6400 / (79 +
                // 1) = 80, the same as the full-ramp charge.
                double rampRatio = (distance - accelDistance - warpMargin) / warpRampDistance;
                frames += (int)(6400.0 / (79.0 / System.Math.Pow(rampRatio, 0.1428571492433548) + 1.0 / rampRatio));
            }
            // After warp the ship still has warpMargin to cover: at sail speed down to the braking
            // distance and then a brake, or, when braking needs more than the margin, a
            // logarithmic brake over the margin alone.
            if (warpMargin > decelDistance)
            {
                frames += (int)((warpMargin - decelDistance) / shipSailSpeed * 60.0);
                return frames + decelFrames;
            }
            return frames + (int)(((System.Math.Log(decelRate * warpMargin / landingSpeed + 1.0) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0) + 1.0);
        }

    }

    [HarmonyPrefix]
    [HarmonyWrapSafe]
    [HarmonyPatch(typeof(StationComponent), "CalcArrivalRemainingTime")]
    internal static bool Prefix_CalcArrivalRemainingTime(StationComponent __instance, AstroData[] astroPoses, StationComponent targetStation, float shipSailSpeed, float shipWarpSpeed, int shipIndex, ref int __result)
    {
        // Same gate as the trip-time prefix: the game's CalcArrivalRemainingTime runs until
        // VesselTakeoverGuard.Ready is true.
        if (!VesselTakeoverGuard.Ready)
        {
            return true;
        }

        __result = RemainingTime(__instance, astroPoses, targetStation, shipSailSpeed, shipWarpSpeed, shipIndex);
        return false;
    }

    /// <summary>
    /// Estimates the frames left until ship shipIndex docks, from its stored stage, position, speed
    /// and warp state. Ships with a nonzero stage get a time based on that stage. Ships in flight
    /// are split by whether they warp and by whether they are still within 1.5 radii of the
    /// departure body, and follow TripTime's phases but start from the ship's current speed.
    /// </summary>
    internal static int RemainingTime(StationComponent station, AstroData[] astroPoses, StationComponent targetStation, float shipSailSpeed, float shipWarpSpeed, int shipIndex)
    {
        VectorLF3 sourceUPos = default;
        VectorLF3 targetUPos = default;
        int frames = 0;
        ShipData ship = station.workShipDatas[shipIndex];
        var vp = new VesselProfile(shipSailSpeed, shipWarpSpeed);
        // Pad leg rates come from VesselProfile.PadLegRate with the configured near and far pad
        // seconds, so stage times follow those settings.
        float nearPadRate = VesselProfile.PadLegRate(vp.PadRate, TweakRuntime.ShipPadLegSeconds);
        float farPadRate = VesselProfile.PadLegRate(vp.PadRate, TweakRuntime.ShipFarPadLegSeconds);
        if (ship.stage != 0)
        {
            // When stage and direction have opposite signs, the estimate is the whole TripTime
            // minus the progress t already made in the current stage; warping is allowed when the
            // ship carries a warper.
            if (ship.stage * ship.direction < 0)
            {
                frames = TripTime(station, astroPoses, targetStation, shipSailSpeed, shipWarpSpeed, ship.warperCnt > 0, ship.direction, ship.shipIndex);
                switch (ship.stage)
                {
                    // Example: t 0.5 in stage −2 or 2 subtracts 15 frames; in stage −1 with
                    // nearPadRate 0.02 it subtracts 0.5 / 0.02 + 30 = 55.
                    case -2:
                        frames -= (int)(ship.t * 30f);
                        break;
                    case -1:
                        frames -= (int)(ship.t / nearPadRate + 30f);
                        break;
                    case 1:
                        frames -= (int)(ship.t / farPadRate + 30f);
                        break;
                    case 2:
                        frames -= (int)(ship.t * 30f);
                        break;
                }
                return frames;
            }
            // Same signs: only this stage's time remains. The pad stages take 1.5 t over the rate
            // plus 30, so t 0.5 at rate 0.02 gives 67 frames; any other stage value leaves 0.
            switch (ship.stage)
            {
                case -2:
                    frames = (int)(ship.t * 30f);
                    break;
                case -1:
                    frames = (int)(1.5f * ship.t / nearPadRate + 30f);
                    break;
                case 1:
                    frames = (int)(1.5f * ship.t / farPadRate + 30f);
                    break;
                case 2:
                    frames = (int)(ship.t * 30f);
                    break;
            }
            return frames;
        }

        AstroData sourceAstro = astroPoses[station.planetId];
        AstroData targetAstro = astroPoses[targetStation.planetId];
        Vector3 sourceLocal = station.shipDiskPos[ship.shipIndex];
        sourceLocal += sourceLocal.normalized * 25f;
        StationComponent.lpos2upos_out(ref sourceAstro.uPos, ref sourceAstro.uRot, ref sourceLocal, out sourceUPos);
        Vector3 targetLocal = targetStation.shipDockPos;
        targetLocal += targetLocal.normalized * 25f;
        StationComponent.lpos2upos_out(ref targetAstro.uPos, ref targetAstro.uRot, ref targetLocal, out targetUPos);
        // tripDistance is the full pad-to-pad distance, and it is used below only to cap the warp
        // speed.
        double tripDistance = (sourceUPos - targetUPos).magnitude;
        // With positive direction, distances are measured from the source body and to the target
        // dock; otherwise the two swap, so departureDistance is from the body being left and
        // remaining is to the dock being approached.
        VectorLF3 fromDeparture = ship.direction > 0 ? sourceAstro.uPos - ship.uPos : targetAstro.uPos - ship.uPos;
        VectorLF3 toDock = ship.direction > 0 ? targetUPos - ship.uPos : sourceUPos - ship.uPos;
        float sailFactor = vp.SailFactor;
        float approachFactor = vp.ApproachFactor;
        float approachRate = vp.ApproachRate;
        float takeoffAccel = vp.TakeoffAccel;
        float cruiseAccel = vp.CruiseAccel;
        double departureDistance = fromDeparture.magnitude;
        double remaining = toDock.magnitude;
        // Only 30 fixed frames and one pad leg are charged here, against 60 frames and two legs in
        // TripTime: the landing, at the rate of the station landed at.
        frames = 30;
        frames += (int)(1.5f / (ship.direction > 0 ? farPadRate : nearPadRate) + 1f);
        float exitSpeed = shipSailSpeed;
        // Within 1.5 radii the ship is still climbing; exitSpeed adds the speed still to be gained
        // over the rest of the climb (factor 8 or 2 by direction) to the current speed, and the
        // line after caps it at sail speed.
        if (1.5 * sourceAstro.uRadius > departureDistance)
        {
            exitSpeed = Mathf.Sqrt((float)(ship.uSpeed * ship.uSpeed + (ship.direction == 1 ? 8f : 2f) * (1.5 * sourceAstro.uRadius - departureDistance) * takeoffAccel));
        }
        exitSpeed = exitSpeed < shipSailSpeed ? exitSpeed : shipSailSpeed;
        float accelDistance = (shipSailSpeed + exitSpeed) * (shipSailSpeed - exitSpeed) / cruiseAccel * 0.5f;
        float decelRate = 0.382f * approachRate;
        float landingSpeed = 0.15f * sailFactor + 6f * approachFactor;
        float decelDistance = (shipSailSpeed - landingSpeed) / decelRate;
        int decelFrames = (int)((System.Math.Log(decelRate * decelDistance / landingSpeed + 1f) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
        bool warpPlanned = ship.warperCnt > 0;
        if (warpPlanned)
        {
            // speedUpDistance is the distance still needed to reach sail speed, clamped between 0
            // and accelDistance.
            float speedUpDistance = (shipSailSpeed + ship.uSpeed) * (shipSailSpeed - ship.uSpeed) / cruiseAccel * 0.5f;
            speedUpDistance = speedUpDistance < accelDistance ? speedUpDistance : accelDistance;
            if (speedUpDistance < 0f)
            {
                speedUpDistance = 0f;
            }
            double warpMargin = 5000.0 + 0.25 * shipSailSpeed;
            // Warping is dropped when the remaining distance, less speedUpDistance, cannot cover
            // the margin, half the station's warp enable distance, or the braking distance.
            if (remaining < 5000.0 + 0.25 * shipSailSpeed + speedUpDistance || remaining < station.warpEnableDist * 0.5 + speedUpDistance || remaining < decelDistance + speedUpDistance || remaining < warpMargin + speedUpDistance)
            {
                warpPlanned = false;
            }
        }
        // Sublight estimate, used when no warp is planned and none is under way.
        if (!(warpPlanned | ship.warpState > 0f))
        {
            // Still in the climb zone: the same three cases as TripTime, but the climb starts from
            // ship.uSpeed instead of zero.
            if (departureDistance < sourceAstro.uRadius * 1.5f)
            {
                if (remaining > accelDistance + decelDistance)
                {
                    frames += (int)((exitSpeed - ship.uSpeed) / takeoffAccel * 60.0 + 1.0);
                    frames += (int)((shipSailSpeed - exitSpeed) / cruiseAccel * 60.0 + 0.5);
                    frames += (int)((remaining - accelDistance - decelDistance) / shipSailSpeed * 60.0 + 0.5);
                    frames += decelFrames;
                }
                else if ((exitSpeed - landingSpeed) / decelRate < remaining)
                {
                    frames += (int)((exitSpeed - ship.uSpeed) / takeoffAccel * 60.0 + 1.0);
                    float peakSpeed = Mathf.Sqrt(2f * cruiseAccel * ((float)remaining + landingSpeed / decelRate) + exitSpeed * exitSpeed + cruiseAccel * cruiseAccel / decelRate / decelRate) - cruiseAccel / decelRate;
                    frames += (int)((peakSpeed - exitSpeed) / cruiseAccel * 60.0 + 0.5);
                    decelDistance = (peakSpeed - landingSpeed) / decelRate;
                    decelFrames = (int)((System.Math.Log(decelRate * decelDistance / landingSpeed + 1f) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
                    frames += decelFrames;
                }
                else
                {
                    float reachSpeed = (float)(decelRate * remaining + landingSpeed);
                    // The climb is charged only when the ship is below the reachable speed.
                    if (reachSpeed > ship.uSpeed)
                    {
                        frames += (int)((reachSpeed - ship.uSpeed) / takeoffAccel * 60.0 + 1.0);
                    }
                    decelDistance = (reachSpeed - landingSpeed) / decelRate;
                    decelFrames = (int)((System.Math.Log(decelRate * decelDistance / landingSpeed + 1f) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
                    frames += decelFrames;
                }
            }
            else
            {
                // Since 2.6178 / approachRate is about 1 / decelRate, this is the braking distance
                // from the current speed; once within it, only a logarithmic brake over the
                // remaining distance is counted.
                float brakeThreshold = (float)(ship.uSpeed - 0.15 * sailFactor - 6f * approachFactor) * 2.6178f / approachRate;
                if (remaining > brakeThreshold)
                {
                    decelDistance = (shipSailSpeed - landingSpeed) / decelRate;
                    // Below sail speed the ship accelerates then cruises, or reaches a lower peak
                    // when the distance is too short; at or above sail speed it cruises to the
                    // braking point.
                    if (ship.uSpeed < shipSailSpeed)
                    {
                        accelDistance = (shipSailSpeed + ship.uSpeed) * (shipSailSpeed - ship.uSpeed) / cruiseAccel * 0.5f;
                        if (remaining > accelDistance + decelDistance)
                        {
                            frames += (int)((shipSailSpeed - ship.uSpeed) / cruiseAccel * 60.0 + 0.5);
                            frames += (int)((remaining - accelDistance - decelDistance) / shipSailSpeed * 60.0 + 0.5);
                            frames += decelFrames;
                        }
                        else
                        {
                            float peakSpeed = Mathf.Sqrt(2f * cruiseAccel * ((float)remaining + landingSpeed / decelRate) + ship.uSpeed * ship.uSpeed + cruiseAccel * cruiseAccel / decelRate / decelRate) - cruiseAccel / decelRate;
                            decelDistance = (peakSpeed - landingSpeed) / decelRate;
                            decelFrames = (int)((System.Math.Log(decelRate * decelDistance / landingSpeed + 1f) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
                            frames += (int)((peakSpeed - ship.uSpeed) / cruiseAccel * 60.0 + 0.5);
                            frames += decelFrames;
                        }
                    }
                    else
                    {
                        frames += (int)((remaining - decelDistance) / shipSailSpeed * 60.0 + 0.5);
                        frames += decelFrames;
                    }
                }
                else
                {
                    frames += (int)((System.Math.Log(decelRate * remaining / landingSpeed + 1.0) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0);
                }
            }
        }
        else if (departureDistance < sourceAstro.uRadius * 1.5f)
        {
            double warpSpeed = tripDistance * 2.0 < shipWarpSpeed ? tripDistance * 2.0 : shipWarpSpeed;
            double warpRampDistance = warpSpeed * 0.18775714286 + shipSailSpeed * 1.33333333333;
            double warpMargin = 5000.0 + 0.25 * shipSailSpeed;
            if (exitSpeed > ship.uSpeed)
            {
                frames += (int)((exitSpeed - ship.uSpeed) / takeoffAccel * 60.0 + 1.0);
            }
            frames += (int)((shipSailSpeed - exitSpeed) / cruiseAccel * 60.0 + 0.5);
            accelDistance = (shipSailSpeed + exitSpeed) * (shipSailSpeed - exitSpeed) / cruiseAccel * 0.5f;
            if (accelDistance < 5000f)
            {
                frames += (int)((5000f - accelDistance) / shipSailSpeed * 60.0);
            }
            accelDistance = accelDistance > 5000f ? accelDistance : 5000f;
            if (remaining > warpRampDistance + accelDistance + decelDistance)
            {
                frames += 80;
                // The braking start here uses the larger of warpMargin and decelDistance.
                frames += (int)((remaining - warpRampDistance - accelDistance - (warpMargin > decelDistance ? warpMargin : decelDistance)) / (warpSpeed + shipSailSpeed) * 60.0);
            }
            else
            {
                double rampRatio = (remaining - warpMargin) / warpRampDistance;
                // Subtracting warpState * 60 credits any ramp progress already made.
                frames += (int)(6400.0 / (79.0 * System.Math.Pow(rampRatio, -0.1428571492433548) + 1.0 / rampRatio) - ship.warpState * 60.0);
            }
            if (warpMargin > decelDistance)
            {
                frames += (int)((warpMargin - decelDistance) / shipSailSpeed * 60.0);
                frames += decelFrames;
            }
            else
            {
                frames += (int)((System.Math.Log(decelRate * warpMargin / landingSpeed + 1.0) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
            }
        }
        else if (ship.warpState <= 0f)
        {
            double warpSpeed = tripDistance * 2.0 < shipWarpSpeed ? tripDistance * 2.0 : shipWarpSpeed;
            double warpRampDistance = warpSpeed * 0.18775714286 + shipSailSpeed * 1.33333333333;
            double warpMargin = 5000.0 + 0.25 * shipSailSpeed;
            if (ship.uSpeed < shipSailSpeed)
            {
                frames += (int)((shipSailSpeed - ship.uSpeed) / cruiseAccel * 60.0 + 0.5);
                accelDistance = (shipSailSpeed + ship.uSpeed) * (shipSailSpeed - ship.uSpeed) / cruiseAccel * 0.5f;
                if (departureDistance + accelDistance < 5000.0)
                {
                    frames += (int)((5000f - accelDistance - departureDistance) / shipSailSpeed * 60.0);
                }
                accelDistance = (float)(accelDistance > 5000.0 - departureDistance ? accelDistance : 5000.0 - departureDistance);
                if (remaining > warpRampDistance + accelDistance + warpMargin)
                {
                    frames += 80;
                    frames += (int)((remaining - warpRampDistance - accelDistance - warpMargin) / (warpSpeed + shipSailSpeed) * 60.0);
                }
                else
                {
                    double rampRatio = (remaining - accelDistance - warpMargin) / warpRampDistance;
                    frames += (int)(6400.0 / (79.0 * System.Math.Pow(rampRatio, -0.1428571492433548) + 1.0 / rampRatio) - ship.warpState * 60.0);
                }
            }
            else
            {
                // At or above sail speed, the unflown part of the first 5000 units is timed at
                // sail speed and removed from remaining: departureDistance 3000 leaves 2000 units,
                // or 120 frames at sail speed 1000.
                if (departureDistance < 5000.0)
                {
                    frames += (int)((5000.0 - departureDistance) / shipSailSpeed * 60.0);
                    remaining -= 5000.0 - departureDistance;
                }
                if (remaining > warpRampDistance + warpMargin)
                {
                    frames += 80;
                    frames += (int)((remaining - warpRampDistance - warpMargin) / (warpSpeed + shipSailSpeed) * 60.0);
                }
                else
                {
                    double rampRatio = (remaining - warpMargin) / warpRampDistance;
                    frames += (int)(6400.0 / (79.0 * System.Math.Pow(rampRatio, -0.1428571492433548) + 1.0 / rampRatio) - ship.warpState * 60.0);
                }
            }
            if (warpMargin > decelDistance)
            {
                frames += (int)((warpMargin - decelDistance) / shipSailSpeed * 60.0);
                frames += decelFrames;
            }
            else
            {
                frames += (int)((System.Math.Log(decelRate * warpMargin / landingSpeed + 1.0) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
            }
        }
        else
        {
            double warpSpeed = tripDistance * 2.0 < shipWarpSpeed ? tripDistance * 2.0 : shipWarpSpeed;
            // The point where leaving warp must begin: with warp speed 200000 and sail speed 1000
            // it is 8980 + 5000 + 250 = 14230.
            double warpEndDistance = warpSpeed * 0.0449 + 5000.0 + shipSailSpeed * 0.25;
            double warpMargin = 5000.0 + 0.25 * shipSailSpeed;
            double warpRampDistance = warpSpeed * 0.18775714286 + shipSailSpeed * 1.33333333333;
            if (remaining < warpEndDistance)
            {
                // Inside that zone, a threshold based on warpState decides whether ramp time is
                // still owed; otherwise only warpState * 20 frames of exit remain, so warpState
                // 0.5 gives 10.
                if (remaining > warpSpeed * ((System.Math.Pow(1001.0, ship.warpState + 0.2) - 1.0) / 1000.0) * 0.0449 + 5000.0 + shipSailSpeed * 0.25)
                {
                    double rampCovered = warpSpeed * Mathf.Pow(ship.warpState, 7f) / 7.0 + shipSailSpeed * ship.warpState;
                    double rampRatio = (remaining - rampCovered - warpMargin) / warpRampDistance;
                    frames += (int)(6400.0 / (79.0 * System.Math.Pow(rampRatio, -0.1428571492433548) + 1.0 / rampRatio) - ship.warpState * 60.0);
                }
                else
                {
                    frames += (int)(ship.warpState * 20f + 0.5f);
                }
            }
            else if (ship.warpState < 1f)
            {
                // rampCovered estimates the ramp distance already flown, from warpState to the
                // seventh power plus a sail-speed term.
                double rampCovered = warpSpeed * Mathf.Pow(ship.warpState, 7f) / 7.0 + shipSailSpeed * ship.warpState;
                if (remaining > warpRampDistance - rampCovered + warpMargin)
                {
                    frames += 80;
                    frames += (int)((remaining - warpRampDistance + rampCovered - warpMargin) / (warpSpeed + shipSailSpeed) * 60.0);
                }
                else
                {
                    double rampRatio = (remaining + rampCovered - warpMargin) / warpRampDistance;
                    frames += (int)(6400.0 / (79.0 * System.Math.Pow(rampRatio, -0.1428571492433548) + 1.0 / rampRatio) - ship.warpState * 60.0);
                }
            }
            else
            {
                // Full warp: cruise at warp speed plus sail speed down to warpEndDistance, then 20
                // frames to exit.
                frames += (int)((remaining - warpEndDistance) / (warpSpeed + shipSailSpeed) * 60.0);
                frames += 20;
            }
            // The final approach is the same as in TripTime: sail through the rest of the margin
            // and brake, or brake logarithmically over the margin.
            if (warpMargin > decelDistance)
            {
                frames += (int)((warpMargin - decelDistance) / shipSailSpeed * 60.0);
                frames += decelFrames;
            }
            else
            {
                frames += (int)((System.Math.Log(decelRate * warpMargin / landingSpeed + 1.0) - System.Math.Log(decelRate * 6f * approachRate / landingSpeed + 1f)) / decelRate * 60.0 + 1.0);
            }
        }
        return frames;
    }
}

/// <summary>
/// Takes over InternalTickRemote. The order of checks matters: the call is counted first, a skip
/// already chosen by an earlier prefix is honoured, then the game's code runs until
/// VesselTakeoverGuard.Ready, and only after that does VesselTick.Run replace it.
/// </summary>
[HarmonyPatch(typeof(StationComponent))]
[HarmonyPatch("InternalTickRemote")]
internal static class StationRemotePatches
{
    /// <summary>
    /// Counts every entry into the prefix, including calls that end up letting the original run.
    /// </summary>
    static int _calls;
    internal static int Calls => Volatile.Read(ref _calls);

    /// <summary>
    /// Set once the message about another prefix claiming the body has been queued, so that message
    /// is logged only once.
    /// </summary>
    static int _originalFalseLogged;
    static int _forcedOriginalFalseLogged;
    static int _forcedThrown;

    [HarmonyPrefix]
    [HarmonyWrapSafe]
    internal static bool Prefix_InternalTickRemote(StationComponent __instance, PlanetFactory factory, int timeGene, float shipSailSpeed, float shipWarpSpeed, int shipCarries, StationComponent[] gStationPool, AstroData[] astroPoses, ref VectorLF3 relativePos, ref Quaternion relativeRot, bool starmap, int[] consumeRegister, bool __runOriginal)
    {
        if (Interlocked.Increment(ref _calls) == 1)
        {
            MainThreadQueue.Enqueue(() => DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo(
                "[SCT] vessel takeover: prefix bound and called (call #1)"));
        }

        // __runOriginal false means another prefix has already chosen to skip the original; this
        // prefix then skips too, and VesselTick does not run from here.
        if (!__runOriginal)
        {
            if (Interlocked.Exchange(ref _originalFalseLogged, 1) == 0)
            {
                MainThreadQueue.Enqueue(() => DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo(
                    "[SCT] vessel takeover: __runOriginal=false — another prefix claimed the body; port skipped"));
            }
            return false;
        }

        if (!VesselTakeoverGuard.Ready)
        {
            return true;
        }

        // relativePos and relativeRot are passed by ref so that VesselTick.Run can write them back
        // to the game's caller.
        VesselTick.Run(__instance, factory, timeGene, shipSailSpeed, shipWarpSpeed, shipCarries, gStationPool, astroPoses, ref relativePos, ref relativeRot, starmap, consumeRegister);
        return false;
    }
}
