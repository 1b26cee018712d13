/*
 * Fills a ModeConfig with the mech's movement values. Walk and jump speeds and the walk, jump,
 * cruise-thrust and warp power costs are fixed base constants scaled by TweakRuntime multipliers.
 * The sail and warp speed caps are copied unscaled from TweakRuntime's base values.
 */
using DSP_Speed_and_Consumption_Tweaks.MonoBehaviours;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;


namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    internal static class MechaModeConfig
    {
        public static void Apply(ModeConfig result)
        {
            // A null config is left as it is rather than throwing.
            if (result == null)
            {
                return;
            }

            // Example: a walk multiplier of 1.5 gives 5 × 1.5 = 7.5, narrowed to float after the
            // double multiply.
            result.mechaWalkSpeed = (float)(TweakRuntime.BaseWalkSpeed * TweakRuntime.WalkSpeedMultiplier);
            result.mechaJumpSpeed = (float)(TweakRuntime.BaseJumpSpeed * TweakRuntime.JumpSpeedMultiplier);

            result.mechaWalkPower = TweakRuntime.BaseWalkPower * TweakRuntime.WalkEnergyCostMultiplier;
            result.mechaJumpEnergy = TweakRuntime.BaseJumpEnergy * TweakRuntime.JumpEnergyMultiplier;
            result.mechaThrustPowerPerAcc = (float)(TweakRuntime.BaseThrustPowerPerAcc * TweakRuntime.CruiseAccelerationEnergyCostMultiplier);
            result.mechaWarpStartPowerPerSpeed = TweakRuntime.BaseWarpStartPowerPerSpeed * TweakRuntime.WarpStartPowerConsumptionMultiplier;
            result.mechaWarpKeepingPowerPerSpeed = TweakRuntime.BaseWarpKeepingPowerPerSpeed * TweakRuntime.WarpKeepingConsumptionMultiplier;

            result.mechaSailSpeedMax = (float)TweakRuntime.SailSpeedBase;
            result.mechaWarpSpeedMax = (float)TweakRuntime.WarpSpeedBase;
        }
    }
}
