/*
 * Attaches per-relay speed multipliers and display fields to DFRelayComponent objects without
 * changing that type. Get finds or creates the record in a ConditionalWeakTable, so each relay has
 * exactly one record, kept only while the relay itself is alive.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Reflection.Emit;

using System.Runtime.CompilerServices;



namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    public class ExtraDFRelayComponent
    {
        public double Carrier_Speed_Multiplier { get => _carrier_Speed_Multiplier; set => _carrier_Speed_Multiplier = value; }
        public double Relay_Speed_Multiplier { get => _relay_Speed_Multiplier; set => _relay_Speed_Multiplier = value; }

        /// <summary>
        /// Both multipliers start at 1.0 for relays never configured.
        /// </summary>
        private double _carrier_Speed_Multiplier = 1.0;
        private double _relay_Speed_Multiplier = 1.0;

        public bool showFirst;
        public int position;
    }

    public static class ExtraDFRelayComponentData
    {
        private static readonly ConditionalWeakTable<DFRelayComponent, ExtraDFRelayComponent> table = new ConditionalWeakTable<DFRelayComponent, ExtraDFRelayComponent>();

        public static ExtraDFRelayComponent Get(DFRelayComponent instance) => table.GetOrCreateValue(instance);
    }
}
