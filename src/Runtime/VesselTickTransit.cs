/*
 * Advances one remote cargo vessel by one frame while it flies between two stations. It steers,
 * warps and moves the ship, and writes the new state back into the ship record. Run finds an aim
 * point 25 units beyond the target dock or disk slot and decides whether the ship has arrived. It
 * then ramps warp, picks a tick stride for distant ships, caps speed with
 * ProximityLimitForSystems, steers around the nearest body of the two star systems, and finally
 * moves the ship. Run reads the station, profile and astro poses from the shared VesselTickContext
 * and writes ArrivalRotation and ArrivalRotationSet back to it, so the rotation eased in before
 * arrival is what the arrival frame commits. Run always returns false.
 */
using System;
using UnityEngine;


namespace DSP_Speed_and_Consumption_Tweaks.Runtime {
    internal static class VesselTickTransit {
        /// <summary>
        /// Ship, renderer and context are all changed in place through their refs. workIndex feeds
        /// only the stride phase test, so ships with different indexes update on different frames
        /// when the stride is above one.
        /// </summary>
        internal static bool Run(ref ShipData ship, ref ShipRenderingData renderer, int workIndex,
                                 ref VectorLF3 relativePos, ref Quaternion relativeRot, ref VesselTickContext context) {
            StationComponent station = context.Station;
            VesselProfile profile = context.Profile;
            AstroData[] astroPoses = context.AstroPoses;
            ref AstroData homePlanet = ref context.Reference;
            // farPlanet is planetB. With direction > 0 the aim point is the other station's
            // dock on planetB; otherwise it is this ship's own disk slot, placed with the pose of
            // context.Reference.
            ref AstroData farPlanet = ref astroPoses[ship.planetB];

            VectorLF3 targetPos;
            if (ship.direction > 0) {
                Vector3 shipDockPos = context.GStationPool[ship.otherGId].shipDockPos;
                float dockScale = (float)Math.Sqrt(shipDockPos.x * shipDockPos.x + shipDockPos.y * shipDockPos.y + shipDockPos.z * shipDockPos.z);
                // Pushes the local dock position 25 units outward along its own direction. A dock
                // 1000 units from the planet centre gets factor 1 + 25/1000 = 1.025 and ends up at
                // 1025.
                dockScale = 1f + 25f / dockScale;
                shipDockPos.x *= dockScale;
                shipDockPos.y *= dockScale;
                shipDockPos.z *= dockScale;
                StationComponent.lpos2upos_out(ref farPlanet.uPos, ref farPlanet.uRot, ref shipDockPos, out targetPos);
            } else {
                Vector3 shipDiskPos = station.shipDiskPos[ship.shipIndex];
                float diskScale = (float)Math.Sqrt(shipDiskPos.x * shipDiskPos.x + shipDiskPos.y * shipDiskPos.y + shipDiskPos.z * shipDiskPos.z);
                // Same 25-unit outward push, applied to the ship's disk slot at the home station.
                diskScale = 1f + 25f / diskScale;
                shipDiskPos.x *= diskScale;
                shipDiskPos.y *= diskScale;
                shipDiskPos.z *= diskScale;
                StationComponent.lpos2upos_out(ref homePlanet.uPos, ref homePlanet.uRot, ref shipDiskPos, out targetPos);
            }
            VectorLF3 toTarget;
            toTarget.x = targetPos.x - ship.uPos.x;
            toTarget.y = targetPos.y - ship.uPos.y;
            toTarget.z = targetPos.z - ship.uPos.z;
            // targetDist drives the arrival test, warp braking, tick stride, speed and turn rate
            // below.
            double targetDist = Math.Sqrt(toTarget.x * toTarget.x + toTarget.y * toTarget.y + toTarget.z * toTarget.z);
            VectorLF3 toPlanet;
            // toPlanet points at the opposite planet to the one holding the aim point: the
            // reference planet when direction > 0, planetB otherwise.
            if (ship.direction > 0) {
                toPlanet.x = homePlanet.uPos.x - ship.uPos.x;
                toPlanet.y = homePlanet.uPos.y - ship.uPos.y;
                toPlanet.z = homePlanet.uPos.z - ship.uPos.z;
            } else {
                toPlanet.x = farPlanet.uPos.x - ship.uPos.x;
                toPlanet.y = farPlanet.uPos.y - ship.uPos.y;
                toPlanet.z = farPlanet.uPos.z - ship.uPos.z;
            }
            double planetDistSqr = toPlanet.x * toPlanet.x + toPlanet.y * toPlanet.y + toPlanet.z * toPlanet.z;
            // 2.25 is 1.5 squared, so nearPlanet means within 1.5 times homePlanet.uRadius of
            // whichever planet toPlanet points at.
            bool nearPlanet = planetDistSqr <= homePlanet.uRadius * homePlanet.uRadius * 2.25;
            bool hasArrivedRemote = false;
            // Within 6 * profile.ApproachRate of the aim point, t is set to 1 and stage takes the
            // direction value. The docked pose is committed only after the move at the end of Run.
            if (targetDist < 6f * profile.ApproachRate) {
                ship.t = 1f;
                ship.stage = ship.direction;
                hasArrivedRemote = true;
            }
            float warpSpeed = 0f;
            // Warp is considered only when context.MayWarp is set; otherwise warpSpeed stays 0 and
            // the ship flies at sail speed alone.
            if (context.MayWarp) {
                double maxWarp = context.TripDistance * 2.0;
                // The warp speed cap is the smaller of profile.ShipWarpSpeed and twice
                // context.TripDistance.
                double warpCap = profile.ShipWarpSpeed < maxWarp ? profile.ShipWarpSpeed : maxWarp;
                double warpMinDist = station.warpEnableDist * 0.5;
                if (ship.warpState <= 0f) {
                    ship.warpState = 0f;
                    // Warp starts only when all of these hold: the ship is over 5000 units from
                    // toPlanet's planet (25,000,000 is 5000 squared), more than half of
                    // warpEnableDist from the aim point, already at sail speed, and either
                    // carrying a warper or allowed by VesselTakeoverGuard.WarperFree. One warper
                    // is counted off and warpState starts at 1/60.
                    if (planetDistSqr > 25000000.0 && targetDist > warpMinDist && ship.uSpeed >= context.ShipSailSpeed && (ship.warperCnt > 0 || VesselTakeoverGuard.WarperFree(station))) {
                        ship.warperCnt--;
                        ship.warpState += 0.016666668f;
                    }
                }
                else {
                    // (1001^warpState - 1) / 1000 is 0 at warpState 0 and exactly 1 at warpState
                    // 1. At 0.5 it is about (31.6 - 1) / 1000, roughly 3% of the cap.
                    warpSpeed = (float)(warpCap * ((Math.Pow(1001.0, ship.warpState) - 1.0) / 1000.0));
                    // Braking distance grows with current warp speed, plus a fixed 5000 and a
                    // quarter of sail speed. Inside it warpState falls by 1/15 per frame, four
                    // times faster than it rises outside (1/60 per frame).
                    double brakeDist = warpSpeed * 0.0449 + 5000.0 + context.ShipSailSpeed * 0.25;
                    double remainDist = targetDist - brakeDist;
                    if (remainDist < 0.0) {
                        remainDist = 0.0;
                    }
                    if (targetDist < brakeDist) {
                        ship.warpState -= 0.06666667f;
                    }
                    else {
                        ship.warpState += 0.016666668f;
                    }
                    // Clamping warpState to 0..1 keeps the exponential curve between 0 and the
                    // cap.
                    if (ship.warpState < 0f) {
                        ship.warpState = 0f;
                    }
                    else if (ship.warpState > 1f) {
                        ship.warpState = 1f;
                    }
                    if (ship.warpState > 0f) {
                        warpSpeed = (float)(warpCap * ((Math.Pow(1001.0, ship.warpState) - 1.0) / 1000.0));
                        // At this speed one frame covers warpSpeed/60. If that would pass
                        // remainDist, the speed is cut to cover remainDist in one frame plus 1%:
                        // remainDist 1000 gives at most 1000 * 60 * 1.01 = 60600.
                        if (warpSpeed * 0.016666666666666666 > remainDist) {
                            warpSpeed = (float)(remainDist / 0.016666666666666666 * 1.01);
                        }
                    }
                }
            }
            // Stride is raised only far from toPlanet's planet: beyond 1,000,000 units (1e12 is
            // its square) and beyond 70 times sail speed (4900 is 70 squared). The steering block
            // then runs every 30th or 10th frame, depending on how far the aim point lies past
            // 1,000,000 plus a share of warp speed.
            int tickStride = 1;
            if (planetDistSqr > 1000000000000.0 && planetDistSqr > context.ShipSailSpeed * context.ShipSailSpeed * 4900f) {
                if (targetDist > 1000000.0 + warpSpeed * 0.55) {
                    tickStride = 30;
                }
                else if (targetDist > 1000000.0 + warpSpeed * 0.2) {
                    tickStride = 10;
                }
            }
            VectorLF3 offset = new VectorLF3(0f, 0f, 0f);
            // The phase mixes station.gene, workIndex and context.TimeGene, which spreads ships
            // with the same stride over different frames. On skipped frames the position still
            // advances below, using the last uSpeed and uVel.
            if (tickStride == 1 || (station.gene + workIndex + context.TimeGene) % tickStride == 0) {
                float shipProximityRampDistance = (float)TweakRuntime.ShipProximityRampDistance;
                // speedLimit is the lowest proximity cap among the bodies in the systems of
                // planetA and planetB, ramped over TweakRuntime.ShipProximityRampDistance.
                float speedLimit = ProximityLimitForSystems(astroPoses, ship.uPos, ship.planetA, ship.planetB, context.ShipSailSpeed, shipProximityRampDistance);
                // The 0.1 keeps the division finite when uSpeed is 0.
                double timeToTarget = targetDist / (ship.uSpeed + 0.1) * 0.382;
                float travelSpeed = 0f;
                if (ship.warpState > 0f) {
                    // In warp, uSpeed becomes sail plus warp speed, but travelSpeed (used for
                    // avoidance and turning) stays at sail speed. Because speedLimit never exceeds
                    // sail speed, uSpeed loses its warp share whenever speedLimit is below sail
                    // speed.
                    travelSpeed = ship.uSpeed = context.ShipSailSpeed + warpSpeed;
                    if (travelSpeed > context.ShipSailSpeed) {
                        travelSpeed = context.ShipSailSpeed;
                    }
                    if (travelSpeed > speedLimit) {
                        travelSpeed = speedLimit;
                        ship.uSpeed = speedLimit;
                    }
                }
                else {
                    // Outside warp the wanted speed rises with current speed times remaining time,
                    // with a floor from ApproachFactor and SailFactor, and is then capped by sail
                    // speed and speedLimit.
                    float targetSpeed = (float)(ship.uSpeed * timeToTarget * profile.ApproachRate) + 6f * profile.ApproachFactor + 0.15f * profile.SailFactor;
                    if (targetSpeed > context.ShipSailSpeed) {
                        targetSpeed = context.ShipSailSpeed;
                    }
                    if (targetSpeed > speedLimit) {
                        targetSpeed = speedLimit;
                    }
                    // Each frame the ship speeds up by a step from TakeoffAccel (near the planet)
                    // or CruiseAccel (elsewhere), or slows by BrakeStep. Within those bands it
                    // snaps to the target speed instead of overshooting.
                    float accelStep = 0.016666668f * (nearPlanet ? profile.TakeoffAccel : profile.CruiseAccel);
                    if (ship.uSpeed < targetSpeed - accelStep) {
                        ship.uSpeed += accelStep;
                    }
                    else if (ship.uSpeed > targetSpeed + profile.BrakeStep) {
                        ship.uSpeed -= profile.BrakeStep;
                    }
                    else {
                        ship.uSpeed = targetSpeed;
                    }
                    // The proximity cap wins over the acceleration step.
                    if (ship.uSpeed > speedLimit) {
                        ship.uSpeed = speedLimit;
                    }
                    travelSpeed = ship.uSpeed;
                }

                // The avoidance search runs only on stride-1 frames. It keeps the closest body
                // that the ship is closing on, or that lies within sqrt(7) radii, provided it is
                // inside radius + 5000 + travelSpeed. Starting nearestDistSqr at 4e10 also ignores
                // bodies 200,000 units or more away.
                int nearestBody = -1;
                double closing = 0.0;
                double nearestDistSqr = 40000000000.0;
                VectorLF3 toBody = default(VectorLF3);
                if (tickStride == 1) {
                    // Integer division rounds a body index down to a multiple of 100, and ten
                    // slots are scanned from that base, matching ProximityLimitForSystems.
                    int systemA = ship.planetA / 100 * 100;
                    int systemB = ship.planetB / 100 * 100;
                    float avoidMargin = 5000f + travelSpeed;
                    for (int i = systemA; i < systemA + 10; i++) {
                        float uRadius = astroPoses[i].uRadius;
                        // Slots with a radius below 1 are treated as empty and skipped.
                        if (!(uRadius < 1f)) {
                            ref readonly VectorLF3 uPos = ref astroPoses[i].uPos;
                            float avoidRadius = uRadius + avoidMargin;
                            toBody.x = ship.uPos.x - uPos.x;
                            toBody.y = ship.uPos.y - uPos.y;
                            toBody.z = ship.uPos.z - uPos.z;
                            double bodyDistSqr = toBody.x * toBody.x + toBody.y * toBody.y + toBody.z * toBody.z;
                            // closingSpeed is positive when the velocity points toward the body.
                            // Floored at 0, it later serves as the look-ahead for the predicted
                            // position.
                            double closingSpeed = -(ship.uVel.x * toBody.x + ship.uVel.y * toBody.y + ship.uVel.z * toBody.z);
                            if (closingSpeed > 0.0 || bodyDistSqr < uRadius * uRadius * 7f) {
                                if (bodyDistSqr < nearestDistSqr && bodyDistSqr < avoidRadius * avoidRadius) {
                                    closing = ((closingSpeed < 0.0) ? 0.0 : closingSpeed);
                                    nearestBody = i;
                                    nearestDistSqr = bodyDistSqr;
                                }
                            }
                        }
                    }
                    // The second system is scanned only when it differs from the first, so a trip
                    // within one system checks each body once.
                    if (systemB != systemA) {
                        for (int j = systemB; j < systemB + 10; j++) {
                            float uRadius = astroPoses[j].uRadius;
                            if (!(uRadius < 1f)) {
                                ref readonly VectorLF3 uPos = ref astroPoses[j].uPos;
                                float avoidRadius = uRadius + avoidMargin;
                                toBody.x = ship.uPos.x - uPos.x;
                                toBody.y = ship.uPos.y - uPos.y;
                                toBody.z = ship.uPos.z - uPos.z;
                                double bodyDistSqr = toBody.x * toBody.x + toBody.y * toBody.y + toBody.z * toBody.z;
                                double closingSpeed = -(ship.uVel.x * toBody.x + ship.uVel.y * toBody.y + ship.uVel.z * toBody.z);
                                if (closingSpeed > 0.0 || bodyDistSqr < uRadius * uRadius * 7f) {
                                    if (bodyDistSqr < nearestDistSqr && bodyDistSqr < avoidRadius * avoidRadius) {
                                        closing = ((closingSpeed < 0.0) ? 0.0 : closingSpeed);
                                        nearestBody = j;
                                        nearestDistSqr = bodyDistSqr;
                                    }
                                }
                            }
                        }
                    }
                }
                Vector3 avoidUp = new Vector3(0f, 0f, 0f);
                Vector3 pushAway = new Vector3(0f, 0f, 0f);
                float avoidWeight = 0f;
                if (nearestBody > 0) {
                    ref AstroData body = ref astroPoses[nearestBody];
                    float bodyRadius = body.uRadius;
                    // Bodies at a multiple-of-100 index get 2.5 times their radius here, the same
                    // index rule that gives them larger margins in ProximitySpeedLimit.
                    if (nearestBody % 100 == 0) {
                        bodyRadius *= 2.5f;
                    }
                    // bodyMotion is at least 1 and grows with how far the body moves per frame.
                    // Its square widens outerRatio, so fast bodies start carrying the ship from
                    // farther out.
                    double bodyMotion = Math.Max(1.0, ((body.uPosNext - body.uPos).magnitude - 0.5) * 0.6);
                    double outerRatio = 1.0 + 1600.0 / bodyRadius;
                    double innerRatio = 1.0 + 250.0 / bodyRadius;
                    outerRatio *= bodyMotion * bodyMotion;
                    // The push-away shell reaches 1.25 radii for the trip's own planets and 1.5
                    // radii for other bodies.
                    double shellRatio = ((nearestBody == ship.planetA) || (nearestBody == ship.planetB)) ? 1.25f : 1.5f;
                    double bodyDist = Math.Sqrt(nearestDistSqr);
                    // upWeight is 1.6 * radius / distance - 0.1, clamped to 0..1. It is 1 inside
                    // about 1.45 radii and 0 beyond 16 radii.
                    double upWeight = bodyRadius / bodyDist * 1.6 - 0.1;
                    if (upWeight > 1.0) {
                        upWeight = 1.0;
                    }
                    else if (upWeight < 0.0) {
                        upWeight = 0.0;
                    }
                    double surfaceDist = bodyDist - bodyRadius * 0.82;
                    if (surfaceDist < 1.0) {
                        surfaceDist = 1.0;
                    }
                    // pushStrength rises with speed and falls with distance from a point 0.82
                    // radii out, clamped to 0..1.5. The floor of 1 on surfaceDist keeps the
                    // division finite.
                    double pushStrength = (travelSpeed - 6f) / (surfaceDist * profile.ApproachRate) * 0.6 - 0.01;
                    if (pushStrength > 1.5) {
                        pushStrength = 1.5;
                    }
                    else if (pushStrength < 0.0) {
                        pushStrength = 0.0;
                    }
                    // The ship's position is predicted `closing` time units ahead. If it lands
                    // inside the shell, an outward push is added: shellFactor is 1 at the surface
                    // and 0 at the shell edge, and the push is scaled by 1 - warpState.
                    VectorLF3 predictedPos = ship.uPos + (VectorLF3)ship.uVel * closing;
                    VectorLF3 predictedOffset = predictedPos - body.uPos;
                    double predictedRatio = predictedOffset.magnitude / bodyRadius;
                    if (predictedRatio < shellRatio) {
                        double shellFactor = (predictedRatio - 1.0) / (shellRatio - 1.0);
                        if (shellFactor < 0.0) {
                            shellFactor = 0.0;
                        }
                        shellFactor = 1.0 - shellFactor * shellFactor;
                        pushAway = (Vector3)(predictedOffset.normalized * (pushStrength * pushStrength * shellFactor * 2.0 * (1f - ship.warpState)));
                    }
                    VectorLF3 bodyOffset;
                    bodyOffset.x = ship.uPos.x - body.uPos.x;
                    bodyOffset.y = ship.uPos.y - body.uPos.y;
                    bodyOffset.z = ship.uPos.z - body.uPos.z;
                    // Dividing bodyOffset by bodyDist normalises it, so avoidUp is the outward
                    // direction scaled by upWeight.
                    double upScale = upWeight / bodyDist;
                    avoidUp.x = (float)(bodyOffset.x * upScale);
                    avoidUp.y = (float)(bodyOffset.y * upScale);
                    avoidUp.z = (float)(bodyOffset.z * upScale);
                    avoidWeight = (float)upWeight;
                    // followFactor maps the squared distance in radii so that it is 1 inside
                    // innerRatio and 0 beyond outerRatio. Example: radius 1000 and bodyMotion 1
                    // give inner 1.25 and outer 2.6, so at 1.5 radii (2.25 squared) the factor is
                    // (2.6 - 2.25) / 1.35 ≈ 0.26.
                    double followFactor = bodyDist / bodyRadius;
                    followFactor *= followFactor;
                    followFactor = (outerRatio - followFactor) / (outerRatio - innerRatio);
                    if (followFactor > 1.0) {
                        followFactor = 1.0;
                    }
                    else if (followFactor < 0.0) {
                        followFactor = 0.0;
                    }
                    if (followFactor > 0.0) {
                        VectorLF3 localOffset;
                        // The offset goes into the body's local frame and back out with the body's
                        // next-frame pose, giving the shift that carries the ship along with the
                        // body. The weight 3f² - 2f³ then turns 0.26 into about 0.17.
                        Maths.QInvRotateLF_refout(ref body.uRot, ref bodyOffset, out localOffset);
                        StationComponent.lpos2upos_out(ref body.uPosNext, ref body.uRotNext, ref localOffset, out var nextPos);
                        followFactor = (3.0 - followFactor - followFactor) * followFactor * followFactor;
                        offset.x = (nextPos.x - ship.uPos.x) * followFactor;
                        offset.y = (nextPos.y - ship.uPos.y) * followFactor;
                        offset.z = (nextPos.z - ship.uPos.z) * followFactor;
                    }
                }

                // The new up blends the ship's current up with avoidUp by avoidWeight. Its
                // component along uVel is then removed and the result normalised, giving an up
                // perpendicular to the heading.
                Maths.ForwardUp(ship.uRot, ref ship.uVel, out var shipUp);
                float keepWeight = 1f - avoidWeight;
                Vector3 up;
                up.x = shipUp.x * keepWeight + avoidUp.x * avoidWeight;
                up.y = shipUp.y * keepWeight + avoidUp.y * avoidWeight;
                up.z = shipUp.z * keepWeight + avoidUp.z * avoidWeight;
                float upDot = up.x * ship.uVel.x + up.y * ship.uVel.y + up.z * ship.uVel.z;
                up.x -= upDot * ship.uVel.x;
                up.y -= upDot * ship.uVel.y;
                up.z -= upDot * ship.uVel.z;
                float upLen = (float)Math.Sqrt(up.x * up.x + up.y * up.y + up.z * up.z);
                if (upLen > 0f) {
                    up.x /= upLen;
                    up.y /= upLen;
                    up.z /= upLen;
                }
                // The wanted heading is the unit direction to the aim point plus pushAway, left
                // unnormalised.
                Vector3 heading;
                heading.x = pushAway.x;
                heading.y = pushAway.y;
                heading.z = pushAway.z;
                if (targetDist > 0.0) {
                    heading.x += (float)(toTarget.x / targetDist);
                    heading.y += (float)(toTarget.y / targetDist);
                    heading.z += (float)(toTarget.z / targetDist);
                }
                StationComponent.Vector3Cross_ref(ref ship.uVel, ref heading, out var turnAxis);
                float forwardDot = ship.uVel.x * heading.x + ship.uVel.y * heading.y + ship.uVel.z * heading.z;
                StationComponent.Vector3Cross_ref(ref shipUp, ref up, out var rollAxis);
                float dot = shipUp.x * up.x + shipUp.y * up.y + shipUp.z * up.z;
                // Axes are normalised only when the wanted direction is more than 90 degrees off
                // (negative dot). Otherwise the cross product's length shrinks as alignment
                // improves, damping the turn.
                if (forwardDot < 0f) {
                    float axisLen = (float)Math.Sqrt(turnAxis.x * turnAxis.x + turnAxis.y * turnAxis.y + turnAxis.z * turnAxis.z);
                    if (axisLen > 0f) {
                        turnAxis.x /= axisLen;
                        turnAxis.y /= axisLen;
                        turnAxis.z /= axisLen;
                    }
                }
                if (dot < 0f) {
                    float axisLen = (float)Math.Sqrt(rollAxis.x * rollAxis.x + rollAxis.y * rollAxis.y + rollAxis.z * rollAxis.z);
                    if (axisLen > 0f) {
                        rollAxis.x /= axisLen;
                        rollAxis.y /= axisLen;
                        rollAxis.z /= axisLen;
                    }
                }

                // Inside timeToTarget 3 the turn rate climbs from 1 (at 3) to 13 (at 0). Beyond
                // that it follows travelSpeed / speedLimit, cut to 20% near the planet.
                float turnRate = (timeToTarget < 3.0) ? (((3.25f - (float)timeToTarget) * 4f)) : (travelSpeed / speedLimit * (nearPlanet ? 0.2f : 1f));
                turnAxis = turnAxis * turnRate + rollAxis * 2f;
                Vector3 angularDelta;
                angularDelta.x = turnAxis.x - ship.uAngularVel.x;
                angularDelta.y = turnAxis.y - ship.uAngularVel.y;
                angularDelta.z = turnAxis.z - ship.uAngularVel.z;
                // Angular velocity jumps straight to the target when the squared difference is
                // under 0.1; otherwise it moves an ApproachRate-scaled 5% of the way, capped at the
                // full difference.
                float blend = angularDelta.x * angularDelta.x + angularDelta.y * angularDelta.y + angularDelta.z * angularDelta.z < 0.1f ? 1f : (0.05f * profile.ApproachRate);
                if (blend > 1f) {
                    blend = 1f;
                }
                ship.uAngularVel.x = ship.uAngularVel.x + angularDelta.x * blend;
                ship.uAngularVel.y = ship.uAngularVel.y + angularDelta.y * blend;
                ship.uAngularVel.z = ship.uAngularVel.z + angularDelta.z * blend;
                float angularSpeed = (float)Math.Sqrt(ship.uAngularVel.x * ship.uAngularVel.x + ship.uAngularVel.y * ship.uAngularVel.y + ship.uAngularVel.z * ship.uAngularVel.z);
                if (angularSpeed > 0f) {
                    // Rotation integrates over tickStride/60 seconds, so a strided ship turns the
                    // same total angle as one updated every frame.
                    double halfAngle = angularSpeed * 0.016666666666666666 * tickStride * 0.5;
                    float w = (float)Math.Cos(halfAngle);
                    float sinScale = ((float)Math.Sin(halfAngle) / angularSpeed);
                    Quaternion spin = new Quaternion(ship.uAngularVel.x * sinScale, ship.uAngularVel.y * sinScale, ship.uAngularVel.z * sinScale, w);
                    ship.uRot = spin * ship.uRot;
                }
                // In warp, orientation is pulled toward facing `heading` with `up` by warpState
                // cubed, and angular velocity is damped by the same share. At warpState 1 the ship
                // faces the heading exactly and stops spinning.
                if (ship.warpState > 0f) {
                    float warpBlend = ship.warpState * ship.warpState * ship.warpState;
                    ship.uRot = Quaternion.Slerp(ship.uRot, Quaternion.LookRotation(heading, up), warpBlend);
                    ship.uAngularVel *= 1f - warpBlend;
                }
                // Within 100 units the docking rotation is eased in: t runs 0..1 as distance
                // shrinks, is smoothstepped, then squared. Example: 50 units gives 0.5, smoothstep
                // 0.5, squared 0.25. The blend is kept in context.ArrivalRotation.
                if (targetDist < 100.0) {
                    float t = 1f - (float)targetDist / 100f;
                    t = (3f - t - t) * t * t;
                    t *= t;
                    if (ship.direction > 0) {
                        context.ArrivalRotation = Quaternion.Slerp(ship.uRot, farPlanet.uRot * (context.GStationPool[ship.otherGId].shipDockRot * VesselTickFarEnd.DockFlip), t);
                    }
                    else {
                        // Returning ships face along their velocity with its radial part removed,
                        // with up pointing away from the planet centre.
                        Vector3 outward = (ship.uPos - homePlanet.uPos).normalized;
                        Vector3 tangent = (ship.uVel - Vector3.Dot(ship.uVel, outward) * outward).normalized;
                        context.ArrivalRotation = Quaternion.Slerp(ship.uRot, Quaternion.LookRotation(tangent, outward), t);
                    }
                    context.ArrivalRotationSet = true;
                }
            }

            // Position advances every frame, even on skipped stride frames, by uSpeed/60 along
            // uVel plus the body-follow offset.
            double step = ship.uSpeed * 0.016666666666666666;
            ship.uPos.x = ship.uPos.x + ship.uVel.x * step + offset.x;
            ship.uPos.y = ship.uPos.y + ship.uVel.y * step + offset.y;
            ship.uPos.z = ship.uPos.z + ship.uVel.z * step + offset.z;

            // On arrival, context.ArrivalRotation becomes the ship rotation, and the pose is stored
            // relative to planetB (outbound) or the reference planet (returning).
            // context.ArrivalRotation is then reset to identity and ArrivalRotationSet cleared.
            if (hasArrivedRemote) {
                ship.uRot = context.ArrivalRotation;
                if (ship.direction > 0) {
                    ship.pPosTemp = Maths.QInvRotateLF(farPlanet.uRot, ship.uPos - farPlanet.uPos);
                    ship.pRotTemp = Quaternion.Inverse(farPlanet.uRot) * ship.uRot;
                }
                else {
                    ship.pPosTemp = Maths.QInvRotateLF(homePlanet.uRot, ship.uPos - homePlanet.uPos);
                    ship.pRotTemp = Quaternion.Inverse(homePlanet.uRot) * ship.uRot;
                }
                context.ArrivalRotation = Quaternion.identity;
                context.ArrivalRotationSet = false;
            }
            // anim.z decays by 0.005 per frame down to 1, and anim.w mirrors warpState.
            if (renderer.anim.z > 1f) {
                renderer.anim.z -= 0.0050000004f;
            }
            else {
                renderer.anim.z = 1f;
            }
            renderer.anim.w = ship.warpState;
            return false;
        }

        /// <summary>
        /// Caps speed at nearLimit within radius plus a margin, rising linearly to cruiseSpeed over
        /// rampDistance beyond it; multiple-of-100 indexes use margin 1000 and floor 10000, others
        /// 200 and 400. Example: radius 5000, ramp 10000, cruise 2000, distance 10200 gives (10200
        /// - 5200) / 10000 = 0.5 and 400 + 1600 * 0.5 = 1200. A nearLimit above cruiseSpeed yields
        /// values the caller's Math.Min discards.
        /// </summary>
        private static float ProximitySpeedLimit(AstroData[] astroPoses, VectorLF3 shipPos, int bodyIndex, float cruiseSpeed, float rampDistance) {
            ref AstroData body = ref astroPoses[bodyIndex];
            if (body.uRadius < 1f) {
                return cruiseSpeed;
            }
            bool isStar = bodyIndex % 100 == 0;
            float surfaceMargin = isStar ? 1000f : 200f;
            float nearLimit = isStar ? 10000f : 400f;
            double dx = shipPos.x - body.uPos.x;
            double dy = shipPos.y - body.uPos.y;
            double dz = shipPos.z - body.uPos.z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double atmosphereRadius = body.uRadius + surfaceMargin;
            if (distance <= atmosphereRadius) {
                return nearLimit;
            }
            double factor = (distance - atmosphereRadius) / rampDistance;
            if (factor >= 1.0) {
                return cruiseSpeed;
            }
            return (float)(nearLimit + (cruiseSpeed - nearLimit) * factor);
        }

        /// <summary>
        /// Takes the minimum over ten slots from each system base, starting at cruiseSpeed so the
        /// result never exceeds it. A shared system is scanned once.
        /// </summary>
        private static float ProximityLimitForSystems(AstroData[] astroPoses, VectorLF3 shipPos, int planetA, int planetB, float cruiseSpeed, float rampDistance) {
            int rootA = planetA / 100 * 100;
            int rootB = planetB / 100 * 100;
            float limit = cruiseSpeed;
            for (int i = rootA; i < rootA + 10; i++) {
                limit = Math.Min(limit, ProximitySpeedLimit(astroPoses, shipPos, i, cruiseSpeed, rampDistance));
            }
            if (rootB != rootA) {
                for (int j = rootB; j < rootB + 10; j++) {
                    limit = Math.Min(limit, ProximitySpeedLimit(astroPoses, shipPos, j, cruiseSpeed, rampDistance));
                }
            }
            return limit;
        }

    }
}
