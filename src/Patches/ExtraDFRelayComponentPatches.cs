/*
 * Gives each Dark Fog relay its own relay and carrier speed multipliers, taken from the settings
 * when the game creates the relay (Init) or loads it (Import), and applies them at every step of
 * the relay's flight and its carrier's movement. A changed setting therefore reaches relays made
 * or loaded after it, as the settings say ("applies on reload"), and leaves relays already in
 * flight at the speed they started with.
 */
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    public static class ExtraDFRelayComponentPatches
    {
        /// <summary>
        /// Init and Import each need their own method: Harmony merges two HarmonyPatch
        /// attributes on one method into a single target.
        /// </summary>
        [HarmonyPatch(typeof(DFRelayComponent), "Init")]
        [HarmonyPostfix]
        public static void Postfix_Init(DFRelayComponent __instance) => TakeSettings(__instance);

        [HarmonyPatch(typeof(DFRelayComponent), "Import")]
        [HarmonyPostfix]
        public static void Postfix_Import(DFRelayComponent __instance) => TakeSettings(__instance);

        /// <summary>
        /// Stores the current settings on the relay's record (ExtraDFRelayComponentData), so
        /// the steps below read the relay's own values, not the settings.
        /// </summary>
        private static void TakeSettings(DFRelayComponent relay)
        {
            var extra = ExtraDFRelayComponentData.Get(relay);
            extra.Relay_Speed_Multiplier = DSP_Config.Dark_Fog_CONFIG.maxRelaySpeedMultiplier.Value;
            extra.Carrier_Speed_Multiplier = DSP_Config.Dark_Fog_CONFIG.maxCarrierSpeedMultiplier.Value;
        }

        /// <summary>
        /// Scales the speed of one flight step: with a relay multiplier of 2, a step of 10 moves
        /// the relay 20.
        /// </summary>
        [HarmonyPatch(typeof(DFRelayComponent), "RelaySailLogic")]
        [HarmonyPrefix]
        public static void Prefix_RelaySailLogic(DFRelayComponent __instance, ref float speed)
        {
            speed = (float)(speed * ExtraDFRelayComponentData.Get(__instance).Relay_Speed_Multiplier);
        }

        /// <summary>Scales the speed of one carrier step by the relay's carrier multiplier.</summary>
        [HarmonyPatch(typeof(DFRelayComponent), "CarrierLogic")]
        [HarmonyPrefix]
        public static void Prefix_CarrierLogic(DFRelayComponent __instance, ref float speed)
        {
            speed = (float)(speed * ExtraDFRelayComponentData.Get(__instance).Carrier_Speed_Multiplier);
        }
    }
}
