/*
 * Records the state of every traced ship per tick into a CSV under the plugin's trace directory,
 * with one file per start or save load. Row writes to a per-thread buffer, so concurrent callers
 * rarely contend. Flush runs under FileGate: it gathers queued full buffers and every thread's
 * tail, writes the header once game data exists, then appends. OnSaveLoaded discards buffered rows
 * and switches to a new file name. This trace is active whenever Init succeeded, independent of
 * the plugin DEBUG flag that gates TraceLog.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;

namespace DSP_Speed_and_Consumption_Tweaks.Utils
{
    // Per-tick ship movement trace: one CSV row per ship, appended to a
    // thread-local buffer slot. A slot's StringBuilder is swapped out and queued
    // once it reaches ~256 KiB; Flush drains Completed plus every slot's current
    // tail and appends them in one AppendAllText.
    internal static class VesselTrace
    {
        private const string DirName = "sct-traces";
        /// <summary>
        /// Orders Flush against OnSaveLoaded, so rows buffered before a load never land in the file
        /// started after it.
        /// </summary>
        private static readonly object FileGate = new object();
        /// <summary>
        /// Holds every thread's slot, registered on its first Row and never removed, so Flush still
        /// reaches the tails of threads that stopped writing.
        /// </summary>
        private static readonly ConcurrentQueue<BufferSlot> Slots = new ConcurrentQueue<BufferSlot>();
        /// <summary>
        /// Full builders handed off by Row and waiting for Flush.
        /// </summary>
        private static readonly ConcurrentQueue<StringBuilder> Completed =
            new ConcurrentQueue<StringBuilder>();

        private sealed class BufferSlot
        {
            /// <summary>
            /// Guards Builder between its owning thread in Row and Flush or OnSaveLoaded emptying
            /// it.
            /// </summary>
            internal readonly object Gate = new object();
            internal StringBuilder Builder = new StringBuilder(8192);
        }
        /// <summary>
        /// Each thread's own slot, null until that thread first calls Row.
        /// </summary>
        [ThreadStatic]
        private static BufferSlot _mine;

        private static string _dir;
        private static string _file;
        private static bool _disabled;
        private static bool _headerWritten;
        /// <summary>
        /// _pendingSave and _pendingTick hold the save name and tick from the last load for the
        /// header; _pendingLoad says they are valid.
        /// </summary>
        private static string _pendingSave;
        private static long _pendingTick;
        private static bool _pendingLoad;
        /// <summary>
        /// Checked only in Init, where a larger csv is renamed to .1 and replaces any older
        /// archive.
        /// </summary>
        private const long MaxBytes = 2L * 1024 * 1024;
        private const int FlushThreshold = 262144;
        private const string Columns =
            "tick,stationGid,shipIndex,stage,direction,t,"
            + "uSpeed,uPosX,uPosY,uPosZ,uRotX,uRotY,uRotZ,uRotW,warpState,itemGid,otherGId,starmap";

        internal static void Init(string pluginPath)
        {
            try
            {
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
                // Init picks a fresh file named with tick 0, and the first Flush that has rows
                // writes its header.
                _file = NextFilePath(0);
                _headerWritten = false;
                _pendingLoad = false;
                _disabled = false;
            }
            catch (Exception)
            {
                // Any failure leaves this trace off for the session.
                _disabled = true;
                _dir = null;
                _file = null;
            }
        }

        internal static bool IsActive
        {
            get { return !_disabled && !string.IsNullOrEmpty(_dir); }
        }

        // A fresh file starts at every save load, so one file never mixes two
        // sessions. Buffered rows are discarded under the file gate so Flush
        // cannot append stale rows after the fresh header.
        internal static void OnSaveLoaded()
        {
            if (!IsActive) { return; }
            lock (FileGate)
            {
                // Discard rows buffered but not yet written.
                StringBuilder leftover;
                while (Completed.TryDequeue(out leftover)) { }
                foreach (var slot in Slots)
                {
                    lock (slot.Gate) { slot.Builder.Length = 0; }
                }
                // Captured now because the header is written later, by the first flush with rows,
                // when the tick has moved on.
                _pendingSave = GameMain.data != null ? GameMain.data.gameName : null;
                _pendingTick = GameMain.gameTick;
                _pendingLoad = true;
                _headerWritten = false;
                // The header flag was cleared above, so the next flush with rows starts the new
                // file with a header.
                _file = NextFilePath(_pendingTick);
            }
        }

        private static string NextFilePath(long tick)
        {
            // Builds vessel-<local time to the second>-t<tick>.csv, so a load at tick 12000 gives
            // a name ending in -t12000.csv. Two calls in the same second with the same tick give
            // the same name, and their rows share that file.
            return Path.Combine(_dir, "vessel-"
                 + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                 + "-t" + tick.ToString(CultureInfo.InvariantCulture) + ".csv");
        }

        // Each thread appends to its own slot; a full buffer is swapped out and
        // queued for Flush, so the slot lock is held for a short append only.
        internal static void Row(long tick, int stationGid, ShipData ship, bool starmap)
        {
            if (!IsActive) { return; }
            // The first Row on a thread creates its slot and registers it once in Slots.
            var slot = _mine;
            if (slot == null) { slot = new BufferSlot(); _mine = slot; Slots.Enqueue(slot); }
            lock (slot.Gate)
            {
                var sb = slot.Builder;
                // Fields follow Columns in order. Fractions use up to six decimals in the
                // invariant culture so no ',' appears inside a number, and starmap is written as 1
                // or 0.
                sb.Append(tick.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(stationGid.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.shipIndex.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.stage.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.direction.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.t.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.uSpeed.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.uPos.x.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.uPos.y.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.uPos.z.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.uRot.x.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.uRot.y.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.uRot.z.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.uRot.w.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.warpState.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.itemId.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(ship.otherGId.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(starmap ? 1 : 0).Append('\n');
                // Swap out a full buffer.
                if (sb.Length >= FlushThreshold)
                {
                    // The swap keeps the slot lock short: the new builder takes further rows while
                    // the full one waits in Completed.
                    slot.Builder = new StringBuilder(8192);
                    Completed.Enqueue(sb);
                }
            }
        }

        // Drains the queued buffers and every slot's tail and appends them to the
        // current file.
        internal static void Flush()
        {
            if (!IsActive) { return; }
            lock (FileGate)
            {
                // Completed buffers go first, then each slot's tail, so each thread's rows stay in
                // order. Rows from different threads are grouped by slot, not sorted by tick.
                var sb = new StringBuilder(64 * 1024);
                StringBuilder done;
                while (Completed.TryDequeue(out done)) { sb.Append(done); }
                foreach (var slot in Slots)
                {
                    lock (slot.Gate)
                    {
                        sb.Append(slot.Builder);
                        slot.Builder.Length = 0;
                    }
                }
                if (sb.Length == 0) { return; }
                // The header waits until game data exists, and the drained rows wait with it.
                if (!_headerWritten && !TryWriteHeader()) { Completed.Enqueue(sb); return; }
                // Each flush makes one append, and a failure turns the trace off for the session.
                try { File.AppendAllText(_file, sb.ToString(), Encoding.UTF8); }
                catch (Exception) { _disabled = true; }
            }
        }

        private static bool TryWriteHeader()
        {
            // Writes a comment line with build, save and start tick, then the column names. It
            // returns false without writing while GameMain.data is null, and any exception turns
            // the trace off.
            try
            {
                if (GameMain.data == null) { return false; } // retry next flush
                // Prefer the save label and start tick captured at save load.
                var saveName = _pendingLoad && !string.IsNullOrEmpty(_pendingSave)
                    ? _pendingSave : GameMain.data.gameName;
                // Without a pending load, the current save name and tick are used, as for the file
                // Init created.
                var startTick = _pendingLoad ? _pendingTick : GameMain.gameTick;
                var header = "# build=" + GameConfig.gameVersion + "/" + GameConfig.build
                    + " save=" + saveName + " startTick=" + startTick.ToString(CultureInfo.InvariantCulture)
                    + "\n" + Columns + "\n";
                File.AppendAllText(_file, header, Encoding.UTF8);
                _headerWritten = true;
                // Pending values serve one header only.
                _pendingLoad = false;
                return true;
            }
            catch (Exception) { _disabled = true; return false; }
        }
    }
}
