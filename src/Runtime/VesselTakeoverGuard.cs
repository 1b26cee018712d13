/*
 * PARTIAL FORM (issue: vessel logistics): whether the vessel takeover may run.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal static class VesselTakeoverGuard
    {
        public static bool Ready => false;

        public static void Resolve() { }

        public static void AssertRegistered(bool registered, string error) { }

        public static bool WarperFree(StationComponent station) => false;

        public static int SplitInc(StationComponent station, ref int n, ref int m, int p) => 0;

        public static void SetPriorityLock(StationComponent station, int index, int bucket) { }
    }
}
