/*
 * Harmony postfix on GameSave.LoadCurrentGame. It logs the requested save name, its resolved file
 * path, the load result, the loaded game's internal name and the tick. It calls
 * VesselTrace.OnSaveLoaded only when the load succeeded, and catches and logs any exception so
 * none leaves the postfix.
 */
using BepInEx.Logging;
using DSP_Speed_and_Consumption_Tweaks.Utils;
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    internal class SaveNameSpy
    {
        [HarmonyPatch(typeof(GameSave), "LoadCurrentGame")]
        [HarmonyPostfix]
        internal static void Postfix_LoadCurrentGame(string saveName, bool __result)
        {
            try
            {
                // With no game data loaded, the name is logged as a marker instead of throwing.
                string internalName = GameMain.data != null ? GameMain.data.gameName : "<null>";
                long tick = GameMain.gameTick;
                string path;
                // Path building has its own guard, so a failure there only swaps in a marker and
                // the rest of the line is still logged.
                try
                {
                    path = GameConfig.gameSaveFolder + saveName + GameSave.saveExt;
                }
                catch (System.Exception)
                {
                    path = "<unresolved>";
                }

                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("[SCT] save spy: requested='" + saveName + "' path='" + path + "' result=" + __result + " internalName='" + internalName + "' tick=" + tick);

                if (__result)
                {
                    VesselTrace.OnSaveLoaded();
                }
            }
            catch (System.Exception ex)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError("[SCT] save spy failed: " + ex);
            }
        }
    }
}
