/*
 * Collects work for the main thread from any thread. General actions go into a concurrent queue,
 * while mecha and logistics stat re-application are flags, so repeated requests collapse into a
 * single call. Drain applies any pending stats first, then runs the queued actions in order,
 * logging each exception so one failure does not stop the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace DSP_Speed_and_Consumption_Tweaks.Runtime
{
    internal static class MainThreadQueue
    {
        private static readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        /// <summary>
        /// 1 means pending; several requests between two Drain calls lead to a single apply.
        /// </summary>
        private static int _applyMechaPending;
        private static int _applyLogisticsPending;

        public static void Enqueue(Action action)
        {
            if (action == null) return;
            _queue.Enqueue(action);
        }

        public static void EnqueueApplyMechaStats()
        {
            // Drain safely on main thread; Interlocked.Exchange returns the prior value.
            Interlocked.Exchange(ref _applyMechaPending, 1);
        }

        public static void EnqueueApplyLogisticsStats()
        {
            Interlocked.Exchange(ref _applyLogisticsPending, 1);
        }

        // Backwards compatible alias
        public static void EnqueueApplyWalkSpeed() => EnqueueApplyMechaStats();

        public static void Drain()
        {
            // Exchanging to 0 both reads and clears the flag in one step, so a request made during
            // the apply is kept for the next Drain.
            if (Interlocked.Exchange(ref _applyMechaPending, 0) == 1)
            {
                try { TweakRuntime.ApplyMechaStats(); }
                catch (Exception e) { DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString()); }
            }

            if (Interlocked.Exchange(ref _applyLogisticsPending, 0) == 1)
            {
                try { TweakRuntime.ApplyLogisticsStats(); }
                catch (Exception e) { DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString()); }
            }

            // Actions enqueued while draining are also run in this same pass.
            while (_queue.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception e) { DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString()); }
            }
        }
    }
}
