/*
 * Collects timestamped debug lines into per-scope in-memory buffers and appends them to files
 * under the plugin folder, only while DEBUG is on and Init has bound a folder. Dump and Trace
 * derive a scope from the caller's source-file stem and member name. Append normalizes that scope,
 * caps the number of buffers, and adds the line under a shared lock. Flush drains every non-empty
 * buffer and writes each one through PathFor, which maps a scope to the root file or a scoped
 * file. Until Init sets _pluginPath, IsActive is false and every call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace DSP_Speed_and_Consumption_Tweaks.Utils
{
    /// <summary>
    /// Self-owned debug log for this mod, in parallel with BepInEx's LogOutput.log (it never writes
    /// there). Named sct.log in the plugin folder, and gated behind DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG:
    /// when DEBUG is false nothing is written.
    ///
    /// Buffered; Flush() appends each buffered scope to its file. Files larger than the size limit are
    /// rotated to a ".1" backup when Init runs.
    ///
    /// Scoped-file path. Dump/Trace with the default arguments place the line in the per-method file
    /// sct-logs/{FileStem}.{method}.log (for example sct-logs/Patch_Smoker.Apply.log).
    /// An empty scope, or any new scope once the scope limit is reached, goes to the root sct.log.
    /// This produces one file per (file-stem, scope) pair - bounded by patch file count, not by gametick count.
    /// </summary>
    internal static class ModLog
    {
        private const string RootFileName = "sct.log";
        private const string ScopeDirName = "sct-logs";
        private const string FallbackScope = "_misc";
        /// <summary>
        /// Rotation limit is 2 MiB, 2,097,152 bytes; a file of exactly that size is not rotated.
        /// </summary>
        private const long MaxBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Measured in characters of StringBuilder.Length, not bytes; a buffer reaching 131,072
        /// characters makes Append flush every buffer at once.
        /// </summary>
        private const int FlushThreshold = 128 * 1024;
        /// <summary>
        /// Once 40 keys exist, including _root, new scopes share the _misc buffer, which can itself
        /// become a 41st entry. Keys are never removed, because Flush only empties the builders.
        /// </summary>
        private const int MaxScopeFiles = 40;
        private const int MaxScopeNameLength = 80; // Keeps a filename component from being abused into something odd.
        /// <summary>
        /// Guards both Buffers and Prepared; it is taken by Append, Flush and PathFor.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, StringBuilder> Buffers = new Dictionary<string, StringBuilder>(StringComparer.Ordinal);
        /// <summary>
        /// Records scopes whose header check has already run, so File.Exists is tested at most once
        /// per scope per session.
        /// </summary>
        private static readonly HashSet<string> Prepared = new HashSet<string>(StringComparer.Ordinal);
        private static readonly char[] PathSeparators = { '/', '\\' };
        private static string _pluginPath;
        /// <summary>
        /// Set by a failed Init or a failed flush and never cleared, so after any IO failure
        /// logging stays off until the game restarts.
        /// </summary>
        private static bool _disabled;

        /// <summary>Binds the plugin folder and the plain log. Safe to call once from Awake.</summary>
        public static void Init(string pluginPath)
        {
            try
            {
                // With no folder, logging is switched off for the whole session.
                if (string.IsNullOrEmpty(pluginPath))
                {
                    _disabled = true;
                    return;
                }
                _pluginPath = pluginPath;

                string scopeDir = Path.Combine(pluginPath, ScopeDirName);
                // CreateDirectory does nothing if the folder exists; if it throws, the catch below
                // disables logging.
                Directory.CreateDirectory(scopeDir);

                // Rotation runs only here, over the root file and the *.log files in the scope
                // folder, so a file can grow past MaxBytes during a session.
                RotateFile(Path.Combine(pluginPath, RootFileName));
                foreach (string f in Directory.GetFiles(scopeDir, "*.log"))
                {
                    RotateFile(f);
                }
            }
            catch (Exception)
            {
                _disabled = true;
                // Clearing the path also makes IsActive false, independently of _disabled.
                _pluginPath = null;
            }
        }

        /// <summary>
        /// True when lines go to an enabled file: DEBUG on, init succeeded, and not disabled by IO error.
        /// Call sites guard on this to skip evaluating expensive message arguments when disabled.
        /// </summary>
        public static bool IsActive => DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG && !_disabled && !string.IsNullOrEmpty(_pluginPath);

        /// <summary>Appends one line to the plugin-folder file, in the scoped and root file path depending on the argument / default argument settings.</summary>
        public static void Dump(
            string line,
            [CallerMemberName] string scope = "",
            [CallerFilePath] string file = "")
        {
            // The scope is qualified with the caller's file stem before normalization, so the
            // buffer key looks like Patch_Smoker.Apply.
            Append(QualifyScope(scope, file), line);
        }

        /// <summary>
        /// Appends one verbose diagnostic line, in the scoped and root file path depending on the argument / default argument settings.
        /// Same routing and gating as {@link Dump} but prefixed TRACE so a reader can grep it out.
        /// </summary>
        public static void Trace(
            string line,
            [CallerMemberName] string scope = "",
            [CallerFilePath] string file = "")
        {
            // Append puts the timestamp in front, so the line reads as "HH:mm:ss.fff TRACE
            // message".
            Append(QualifyScope(scope, file), "TRACE " + line);
        }

        private static string QualifyScope(string scope, string file)
        {
            // An explicitly empty file argument skips qualification and returns the bare scope.
            if (string.IsNullOrEmpty(file))
            {
                return scope;
            }
            // Derive the patch's source-file stem from the fully-qualified compile path,
            // e.g. ".../Utils/Patch_Smoker.cs" -> "Patch_Smoker", then qualify as "Patch_Smoker.Apply".
            int lastSep = file.LastIndexOfAny(PathSeparators);
            string name = lastSep >= 0 ? file.Substring(lastSep + 1) : file;
            int dot = name.LastIndexOf('.');
            // Requiring dot > 0 keeps a name that starts with '.' whole; only the last extension
            // is removed, so "A.B.cs" becomes "A.B".
            if (dot > 0)
            {
                name = name.Substring(0, dot);
            }
            if (!string.IsNullOrEmpty(scope))
            {
                return name + "." + scope;
            }
            // With a file but no member name, the stem alone becomes the scope and routes to
            // sct-logs/{stem}.log, not to the root file.
            return name; // Root-level top-level file (no method scope at all).
        }

        /// <summary>Flushes buffered lines to file(s). Safe from any thread; a failed flush disables further writes.</summary>
        // Synchronized: one flush at a time, so two threads never open the same file at once and
        // each drained batch is written before the next is drained.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Flush()
        {
            // The IsActive check happens before locking, so a disabled log never takes Gate here.
            if (!IsActive) return;

            List<KeyValuePair<string, string>> drained = null;
            lock (Gate)
            {
                if (Buffers.Count == 0) return;
                drained = new List<KeyValuePair<string, string>>(Buffers.Count);
                foreach (var pair in Buffers)
                {
                    // Snapshots the text and resets Length to 0 inside the lock, so lines appended
                    // during the file writes go into the next flush instead of being lost or
                    // written twice.
                    if (pair.Value.Length > 0)
                    {
                        drained.Add(new KeyValuePair<string, string>(pair.Key, pair.Value.ToString()));
                        pair.Value.Length = 0;
                    }
                }
            }

            // File writes run outside Gate, so other threads can keep appending while disk IO is
            // in progress.
            foreach (var kv in drained)
            {
                try
                {
                    string path = PathFor(kv.Key);
                    if (path == null) continue;
                    File.AppendAllText(path, kv.Value, Encoding.UTF8);
                }
                catch (Exception)
                {
                    _disabled = true;
                    return;
                }
            }
        }

        private static void Append(string scope, string message)
        {
            // Scope normalization runs before the lock, keeping the locked section short.
            if (!IsActive) return;

            string bufferKey = NormalizeScope(scope);
            bool flushNow;
            lock (Gate)
            {
                if (!Buffers.TryGetValue(bufferKey, out var sb))
                {
                    // The cap is checked only when a key is new; lines for existing keys keep
                    // going to their own buffers.
                    if (Buffers.Count >= MaxScopeFiles)
                    {
                        bufferKey = FallbackScope; // A best-effort fallback for bounding spikes.
                        Buffers.TryGetValue(bufferKey, out sb);
                    }

                    if (sb == null)
                    {
                        sb = new StringBuilder(8192);
                        Buffers[bufferKey] = sb;
                    }
                }
                // Timestamps use local time to the millisecond with invariant formatting, so the
                // format does not change with the system culture.
                sb.Append(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture))
                  .Append(' ').Append(message).Append('\n');
                flushNow = sb.Length >= FlushThreshold;
            }

            // Flush runs after the lock is released, and it takes Gate again for its own drain.
            if (flushNow)
            {
                Flush();
            }
        }

        /// <summary>
        /// Routes a scope to its destination file. Newly touched per-method scope files are emitted with an initial header line.
        /// Header prep occurs under gate lock, making per-file header creation thread-safe.
        /// </summary>
        private static string PathFor(string scope)
        {
            // _misc and _root both append to sct.log, which never gets a scope header.
            if (scope == FallbackScope || scope == "_root")
            {
                return Path.Combine(_pluginPath, RootFileName);
            }

            string scopedFile = Path.Combine(Path.Combine(_pluginPath, ScopeDirName), scope + ".log");
            lock (Gate)
            {
                // A header is written only when the scoped file does not exist yet; a file left
                // from an earlier session is appended to without a new header.
                if (!Prepared.Contains(scope))
                {
                    Prepared.Add(scope);
                    if (!File.Exists(scopedFile))
                    {
                        // This header write happens while Gate is held, so concurrent Append calls
                        // wait for it.
                        File.AppendAllText(scopedFile,
                            "==== " + scope + " | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                            " | " + ManifesteInfos.VersionString + " ====\n", Encoding.UTF8);
                    }
                }
            }

            return scopedFile;
        }

        /// <summary>Routes an empty scope to the root file, normalizes file-path-unsafe characters.</summary>
        private static string NormalizeScope(string scope)
        {
            if (string.IsNullOrEmpty(scope))
            {
                return "_root";
            }

            // Allow-list: alphanumerics, '_', '-', '.'. Everything else (e.g. '<' in compiler-generated names) becomes '_'.
            var sb = new StringBuilder(Math.Min(scope.Length, MaxScopeNameLength));
            // Names are cut at 80 characters, so two scopes that differ only after that point
            // share one buffer and one file.
            for (int i = 0; i < scope.Length && sb.Length < MaxScopeNameLength; i++)
            {
                char ch = scope[i];
                bool safe = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                            || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-' || ch == '.';
                // For example, "Patch_Smoker.<Apply>b__0" becomes "Patch_Smoker._Apply_b__0".
                sb.Append(safe ? ch : '_');
            }
            return sb.Length == 0 ? "_root" : sb.ToString();
        }

        private static void RotateFile(string path)
        {
            if (!File.Exists(path)) return;
            if (new FileInfo(path).Length <= MaxBytes) return;

            string backup = path + ".1";
            // Only one backup generation is kept. The old .1 file is deleted first because
            // File.Move throws when the destination already exists.
            if (File.Exists(backup)) File.Delete(backup);
            File.Move(path, backup);
        }
    }
}
