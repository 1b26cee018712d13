/*
 * Harmony patches for the mecha's movement and consumption. They rebuild the mecha's stats from
 * the settings when the game sets the mecha up for a new game, after a load and after a tech
 * unlock adds to its speeds; they scale the flight speed and the sail acceleration each step by
 * the live multipliers; and they scale the flight energy costs by the two flight cost settings
 * each time the game sets those costs, so a change to those two applies on the next load.
 */
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using HarmonyLib;
using System.Globalization;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    public static class MechaPatches
    {
        /// <summary>A new game: the flight costs take their settings and the stats are rebuilt.</summary>
        [HarmonyPatch(typeof(Mecha), "SetForNewGame")]
        [HarmonyPostfix]
        public static void Postfix_Mecha_SetForNewGame(Mecha __instance)
        {
            ScaleFlightEnergy(__instance);
            TweakRuntime.ApplyMechaStats();
        }

        /// <summary>
        /// The save holds the stats with the game's own tech additions in them, so they are
        /// rebuilt from their bases rather than scaled.
        /// </summary>
        [HarmonyPatch(typeof(Mecha), "Import")]
        [HarmonyPostfix]
        public static void Postfix_Mecha_Import(Mecha __instance)
        {
            ScaleFlightEnergy(__instance);
            TweakRuntime.ApplyMechaStats();
        }

        /// <summary>
        /// The game's unlock code adds the tech's value to the walk, sail or warp speed. The
        /// rebuild replaces that sum with the base and the unlocked techs under the current
        /// multipliers. For example, with a cruise max-speed multiplier of 2 and the sail tech
        /// unlocked, the game's 1000 + 1000 = 2000 becomes 1000 × 2 + 1000 × 2 = 4000.
        /// </summary>
        [HarmonyPatch(typeof(GameHistoryData), "UnlockTechFunction")]
        [HarmonyPostfix]
        public static void Postfix_GameHistoryData_UnlockTechFunction()
        {
            TweakRuntime.ApplyMechaStats();
        }

        /// <summary>
        /// The step sets the velocity afresh each tick, so scaling it after the step never
        /// compounds. For example, a multiplier of 2 turns 20 m/s into 40 m/s.
        /// </summary>
        [HarmonyPatch(typeof(PlayerMove_Fly), "GameTick")]
        [HarmonyPostfix]
        public static void Postfix_PlayerMove_Fly_GameTick(PlayerMove_Fly __instance)
        {
            __instance.velocity *= TweakRuntime.FlightSpeedMultiplier;
        }

        /// <summary>Keeps the velocity from before the step, so the postfix can scale the speed the step added.</summary>
        [HarmonyPatch(typeof(PlayerMove_Sail), "GameTick")]
        [HarmonyPrefix]
        public static void Prefix_PlayerMove_Sail_GameTick(PlayerMove_Sail __instance, out VectorLF3 __state)
        {
            __state = __instance.uVelocity;
        }

        /// <summary>
        /// Scales the speed the step added, along the step's new direction, then caps the speed at
        /// the mecha's max sail speed again; a step that brakes or only turns is left as it made it.
        /// For example, at a multiplier of 3 a step from rest that gains 1 m/s gains 3 m/s, at 999 m/s
        /// with a max of 1000 it stops at 1000, and at 2000 m/s above a max of 1440 it stays at 1440.
        /// </summary>
        [HarmonyPatch(typeof(PlayerMove_Sail), "GameTick")]
        [HarmonyPostfix]
        public static void Postfix_PlayerMove_Sail_GameTick(PlayerMove_Sail __instance, VectorLF3 __state)
        {
            double speed = __instance.uVelocity.magnitude, before = __state.magnitude;
            if (speed > before)
            {
                speed = System.Math.Min(before + (speed - before) * TweakRuntime.CruiseAccelerationRateMultiplier, __instance.mecha.maxSailSpeed);
                __instance.uVelocity = __instance.uVelocity.normalized * speed;
            }
        }

        /// <summary>
        /// Both game methods have just set the flight costs to their vanilla values, so each is
        /// scaled once per set and never compounds. The settings are read here, not live, which is
        /// why they apply on the next load. For example, a take-off multiplier of 0.5 gives
        /// 100000 × 0.5 = 50000 J.
        /// </summary>
        private static void ScaleFlightEnergy(Mecha mecha)
        {
            mecha.flyTakeoffEnergy *= DSP_Config.Mecha_LAND_CONFIG.FlightTakeoffEnergyCostMultiplier.Value;
            mecha.flyPower *= DSP_Config.Mecha_LAND_CONFIG.FlightEnergyCostMultiplier.Value;
            if (DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug(
                    "[SCT] flight costs takeoff=" + mecha.flyTakeoffEnergy.ToString(CultureInfo.InvariantCulture) +
                    " flight=" + mecha.flyPower.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
