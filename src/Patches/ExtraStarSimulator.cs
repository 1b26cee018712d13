/*
 * Scales each star's flare after the game sets it for the frame: the star of the player's system
 * (GameMain.localStar) by the local multiplier, every other star by the distant one. The game sets
 * the flare afresh each frame, so the scaling never compounds, and a live change shows on the next
 * frame.
 */
using HarmonyLib;
using DSP_Speed_and_Consumption_Tweaks.Runtime;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    public static class ExtraStarSimulator
    {
        /// <summary>
        /// Between stars GameMain.localStar is null, so every star counts as distant.
        /// </summary>
        [HarmonyPatch(typeof(StarSimulator), "LateUpdate")]
        [HarmonyPostfix]
        public static void Postfix_LateUpdate(StarSimulator __instance)
        {
            __instance.flareIntensity *= __instance.starData == GameMain.localStar
                ? TweakRuntime.LocalStarFlareMultiplier
                : TweakRuntime.DistantStarFlareMultiplier;
        }
    }
}
