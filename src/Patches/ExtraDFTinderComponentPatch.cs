/*
 * Scales the travel speed of the Dark Fog seeds (tinders) by the seed speed multiplier: with a
 * multiplier of 2, a flight step of 10 moves the seed 20. A seed is a struct in the game's pool
 * and carries no record of its own, so the setting is read at every step.
 */
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    public static class ExtraDFTinderComponentPatch
    {
        /// <summary>Scales the speed of one flight step of the seed.</summary>
        [HarmonyPatch(typeof(DFTinderComponent), "TinderSailLogic")]
        [HarmonyPrefix]
        public static void Prefix_TinderSailLogic(ref float speed)
        {
            speed = (float)(speed * DSP_Config.Dark_Fog_CONFIG.maxSeedSpeedMultiplier.Value);
        }
    }
}
