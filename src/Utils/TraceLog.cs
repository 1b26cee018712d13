/*
 * Buffers per-entity numeric samples as CSV rows, with one file per scope and trace name, and
 * appends them to disk when Flush is called. Add drops a sample that has neither changed nor come
 * due for a heartbeat. It keeps rows in per-file StringBuilders under one lock and adds the column
 * header only for a file that is new on disk. Flush copies the buffers under the lock and writes
 * them outside it. Init must run first, and every call does nothing unless the plugin DEBUG flag
 * is on and Init found a usable directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace DSP_Speed_and_Consumption_Tweaks.Utils
{
    internal static class TraceLog
    {
        private const string DirName = "sct-traces";
        /// <summary>
        /// Guards Buffers, States and Prepared, which Add and Flush may touch from different
        /// threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, StringBuilder> Buffers =
            new Dictionary<string, StringBuilder>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by file name, '|' and entity key, so each entity in a file keeps its own last
        /// value and heartbeat time.
        /// </summary>
        private static readonly Dictionary<string, SampleState> States =
            new Dictionary<string, SampleState>(StringComparer.Ordinal);
        /// <summary>
        /// File names whose header is already buffered or written. Flush adds every buffered file,
        /// so a later Add never repeats the header.
        /// </summary>
        private static readonly HashSet<string> Prepared = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by object identity without keeping the owners alive, so a collected owner's id
        /// goes with it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, EntityTag> EntityIds =
            new ConditionalWeakTable<object, EntityTag>();

        private static string _dir;
        private static bool _disabled;
        private static int _nextEntityId;
        /// <summary>
        /// A value counts as changed only when it moves by more than ChangeEpsilon; an unchanged
        /// value is still rewritten once HeartbeatSeconds have passed.
        /// </summary>
        private const double ChangeEpsilon = 1e-6;
        private const double HeartbeatSeconds = 5.0;
        /// <summary>
        /// The size cap is checked only in Init. For example, a 3 MiB csv is renamed to name.csv.1
        /// at the next start.
        /// </summary>
        private const long MaxBytes = 2L * 1024 * 1024;
        private const int FlushThreshold = 131072;
        private static readonly char[] PathSeparators = { '/', '\\' };

        private sealed class SampleState
        {
            public double Value;
            public double WrittenAt;
        }

        private sealed class EntityTag
        {
            public int Id;
        }

        public static void Init(string pluginPath)
        {
            try
            {
                // Without a plugin path, tracing stays off for the session.
                if (string.IsNullOrEmpty(pluginPath)) { _disabled = true; return; }
                _dir = Path.Combine(pluginPath, DirName);
                Directory.CreateDirectory(_dir);
                // Past the cap, demote the file to a .1 archive and start fresh.
                foreach (var file in Directory.GetFiles(_dir, "*.csv"))
                {
                    if (new FileInfo(file).Length <= MaxBytes) { continue; }
                    var archive = file + ".1";
                    if (File.Exists(archive)) { File.Delete(archive); }
                    File.Move(file, archive);
                }
            }
            catch (Exception)
            {
                // Any IO failure here turns tracing off, and clearing _dir also makes IsActive
                // false.
                _disabled = true;
                _dir = null;
            }
        }

        public static bool IsActive
        {
            get { return DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG && !_disabled && !string.IsNullOrEmpty(_dir); }
        }

        public static void Add(object owner, string scope, string trace, string entity, double value)
        {
            if (!IsActive) { return; }
            var file = Safe(scope) + "." + Safe(trace) + ".csv";
            var key = file + "|" + EntityKey(owner, entity);
            // Heartbeat time is real time, not game ticks. Example: 2.0 is written at 10 s,
            // 2.0000004 at 12 s is dropped, and 2.0 at 15.1 s is written again because 5 s have
            // passed.
            var heartbeat = HeartbeatClock();
            lock (Gate)
            {
                SampleState state;
                if (States.TryGetValue(key, out state))
                {
                    var changed = Math.Abs(state.Value - value) > ChangeEpsilon;
                    var due = heartbeat - state.WrittenAt >= HeartbeatSeconds;
                    if (!changed && !due) { return; }
                    state.Value = value;
                    state.WrittenAt = heartbeat;
                }
                else
                {
                    // The first sample for a key is always written.
                    States[key] = new SampleState { Value = value, WrittenAt = heartbeat };
                }

                StringBuilder sb;
                if (!Buffers.TryGetValue(file, out sb))
                {
                    sb = new StringBuilder(8192);
                    Buffers[file] = sb;
                }
                // The header is added only for a file not seen before and absent on disk, so
                // appending to a file left from an earlier run adds no second header.
                if (!Prepared.Contains(file) && !File.Exists(Path.Combine(_dir, file)))
                {
                    sb.Append("tick,time_s,entity,trace,value\n");
                    Prepared.Add(file);
                }

                long tick;
                double seconds;
                SimulationClock(out tick, out seconds);
                sb.Append(tick.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(seconds.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                  .Append(EntityKey(owner, entity)).Append(',')
                  .Append(trace).Append(',')
                  .Append(value.ToString("0.######", CultureInfo.InvariantCulture)).Append('\n');
            }
        }

        public static void Flush()
        {
            if (!IsActive) { return; }
            List<KeyValuePair<string, string>> pending;
            lock (Gate)
            {
                if (Buffers.Count == 0) { return; }
                // Text is copied and the builders are emptied under the lock, so file IO runs
                // unlocked and Add can keep buffering meanwhile.
                pending = new List<KeyValuePair<string, string>>(Buffers.Count);
                foreach (var kv in Buffers)
                {
                    if (kv.Value.Length == 0) { continue; }
                    pending.Add(new KeyValuePair<string, string>(kv.Key, kv.Value.ToString()));
                    kv.Value.Length = 0;
                }
                foreach (var file in Buffers.Keys) { Prepared.Add(file); }
            }
            foreach (var item in pending)
            {
                // A failed write turns tracing off for the session and ends this pass.
                try { File.AppendAllText(Path.Combine(_dir, item.Key), item.Value, Encoding.UTF8); }
                catch (Exception) { _disabled = true; return; }
            }
        }

        // Entities of the same kind share a CSV file and are told apart by a
        // per-instance counter.
        private static string EntityKey(object owner, string entity)
        {
            // Example: the first owner traced as "drone" gets "drone#1" and the next distinct
            // owner gets "drone#2". A null owner yields the bare name, and an empty name becomes
            // "entity".
            var name = string.IsNullOrEmpty(entity) ? "entity" : entity;
            if (owner == null) { return name; }
            EntityTag tag;
            if (!EntityIds.TryGetValue(owner, out tag))
            {
                tag = new EntityTag { Id = System.Threading.Interlocked.Increment(ref _nextEntityId) };
                // If another thread added a tag for the same owner first, Add throws and the
                // winner's tag is read back. One owner therefore keeps one id, and the losing
                // counter value is skipped.
                try { EntityIds.Add(owner, tag); }
                catch (ArgumentException) { EntityIds.TryGetValue(owner, out tag); }
            }
            return name + "#" + tag.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a name to a file-name part. Anything outside ASCII letters, digits, '.', '_' and
        /// '-' becomes '_', so "ship speed/max" gives "ship_speed_max"; null or empty gives "_".
        /// </summary>
        private static string Safe(string name)
        {
            if (string.IsNullOrEmpty(name)) { return "_"; }
            var chars = new StringBuilder(name.Length);
            foreach (var ch in name)
            {
                bool ok = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                          || (ch >= '0' && ch <= '9') || ch == '.' || ch == '_' || ch == '-';
                chars.Append(ok ? ch : '_');
            }
            return chars.Length == 0 ? "_" : chars.ToString();
        }

        private static double HeartbeatClock()
        {
            // A 64-bit monotonic timer, returned as seconds; Environment.TickCount would wrap
            // negative after about 24.9 days of uptime.
            return System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// Gives the game tick and its time at 60 ticks per second, so tick 3600 gives 60 s. If
        /// reading the game tick throws, the tick stays 0 and the time falls back to the heartbeat
        /// clock.
        /// </summary>
        private static void SimulationClock(out long tick, out double seconds)
        {
            tick = 0;
            seconds = 0.0;
            try
            {
                tick = GameMain.gameTick;
                seconds = tick / 60.0;
            }
            catch (Exception)
            {
                seconds = HeartbeatClock();
            }
        }
    }
}
