/*
 * Harmony postfixes that reapply logistics stats after game history is imported or set up for a
 * new game. They also pass each free-mode config the game reads to MechaModeConfig.Apply.
 */
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using BepInEx.Logging;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;




namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    public static class ConfigsPatches
    {
        [HarmonyPatch(typeof(GameHistoryData), "Import")]
        [HarmonyPostfix]
        public static void Postfix_GameHistoryData_Import(GameHistoryData __instance)
        {
            TweakRuntime.ApplyLogisticsStats(__instance);
        }

        [HarmonyPatch(typeof(GameHistoryData), "SetForNewGame")]
        [HarmonyPostfix]
        public static void Postfix_GameHistoryData_SetForNewGame(GameHistoryData __instance)
        {
            TweakRuntime.ApplyLogisticsStats(__instance);
        }

        /// <summary>
        /// Patching the freeMode getter means Apply runs on the returned config every time the
        /// property is read, not just once.
        /// </summary>
        [HarmonyPatch(typeof(Configs), "get_freeMode")]
        [HarmonyPostfix]
        public static void postfix_freeMode(ref ModeConfig __result)
        {
            MechaModeConfig.Apply(__result);
        }

    }


}
