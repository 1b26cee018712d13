/*
 * Stand-in for the few HarmonyX-only members the plug-in calls, which Lib.Harmony (the package this
 * build uses) does not have. Each hands on to Lib.Harmony's own member that does the same work.
 */
using System;

namespace HarmonyLib
{
    /// <summary>HarmonyX's PatchAll(Type) and CodeMatcher.MatchForward(bool, ...), on Lib.Harmony.</summary>
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the Harmony-annotated patches of one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Moves to the next match; with useEnd, to its last instruction, else to its first.</summary>
        public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches) =>
            useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
    }

    /// <summary>
    /// HarmonyX's marker for a patch whose exceptions are caught and logged instead of reaching the
    /// game. Lib.Harmony has no such wrapping, so here it only marks the patch.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute
    {
    }
}
