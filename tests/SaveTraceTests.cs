/*
 * The save-load spy and the vessel trace (a new CSV per successful load, a row per working vessel
 * per remote tick), the vessel watchdog, and debug mode, which is decided at load: that one loads a
 * second copy of the plug-in, with its stand-ins, in a load context and folder of its own, so the
 * shared load and its Harmony patches are left as they are.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Patches;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the shared collection, so the single fixture is injected and these tests never run
    /// alongside others that also change GameMain.data, GameMain.gameTick and the plug-in's static
    /// state.
    /// </summary>
    [Collection("plugin")]
    public class SaveTraceTests
    {
        /// <summary>
        /// Its log is read by index: a test takes LogCount as a mark and then looks only at the
        /// lines logged after it.
        /// </summary>
        private readonly PluginFixture _fixture;

        public SaveTraceTests(PluginFixture fixture) { _fixture = fixture; }

        /// <summary>A new game of the test's own with the example's two-star remote logistics.</summary>
        private static ExampleRemote NewRemote()
        {
            // Replaces the process-wide game data with a fresh game that keeps only the current
            // game name and has a new player, so every caller restores the earlier data in its
            // finally block.
            GameMain.data = new GameData { gameName = GameMain.data?.gameName, mainPlayer = new Player() };
            // The history is reset for a new game before the two-star remote logistics are built
            // on this data.
            GameMain.history.SetForNewGame();
            return ExampleRemote.Create(GameMain.data);
        }

        [Fact]
        public void LoadCurrentGame_SpyLogs_AndEachSuccessfulLoadStartsATrace()
        {
            // The load and the remote ticks below change the shared game data and tick, so both
            // are put back in finally.
            var savedData = GameMain.data;
            long savedTick = GameMain.gameTick;
            // A fresh name per run keeps this save, and the trace named after it, apart from
            // anything else in the shared save folder.
            string name = "sct-" + Guid.NewGuid().ToString("N");
            // Built as save folder, name and extension, which is the path the spy line is expected
            // to report.
            string save = GameConfig.gameSaveFolder + name + GameSave.saveExt;
            Directory.CreateDirectory(GameConfig.gameSaveFolder);
            // The save only has to exist here: it is written empty and the load is still expected
            // to return true.
            File.WriteAllText(save, "");
            // A tick from 700000 to 799999 makes it unlikely that a trace left by an earlier run
            // matches the lookups below.
            long tick = 700000 + new System.Random().Next(100000); // the trace file is named after it
            try
            {
                int start = _fixture.LogCount;
                GameMain.gameTick = tick;
                Assert.True(GameSave.LoadCurrentGame(name));
                // Advancing the tick before the failed load means that any trace it started would
                // carry tick+1 in its file name, which the check further down rules out.
                GameMain.gameTick = tick + 1;
                Assert.False(GameSave.LoadCurrentGame(name + "-missing")); // no new trace
                var log = _fixture.LogSince(start);
                // The successful request must log its exact line, ending with the tick at which
                // the load ran.
                Assert.Contains(log, l => l.EndsWith($"[SCT] save spy: requested='{name}' path='{save}' result=True internalName='{name}' tick={tick}"));
                // For the missing save, only the requested name and the false result are checked.
                Assert.Contains(log, l => l.Contains($"[SCT] save spy: requested='{name}-missing' ") && l.Contains(" result=False "));

                var remote = NewRemote();
                int rows = 0;
                // Each remote tick writes one row per working vessel at each of the two stations,
                // so rows adds both working counts after every tick; the game tick then moves on
                // for the next row.
                for (int i = 0; i < 5; i++)
                {
                    remote.Tick();
                    rows += remote.Home.workShipCount + remote.Far.workShipCount;
                    GameMain.gameTick++;
                }
                Time.realtimeSinceStartup += 1f; // the logs flush once a second
                // This frame runs the plug-in's update, which writes the buffered rows so the file
                // can be read below.
                _fixture.Host.Frame();

                var traces = Path.Combine(DSP_Speed_and_Consumption_Tweaks_Plugin.pluginPath, "sct-traces");
                // The failed load must not have created a trace named after tick+1.
                Assert.Empty(Directory.GetFiles(traces, "*-t" + (tick + 1) + ".csv"));
                // Single also fails if two traces carry this tick's name.
                var lines = File.ReadAllLines(Directory.GetFiles(traces, "*-t" + tick + ".csv").Single());
                // The first line records build, save name and the tick of the successful load, so
                // here startTick is tick and not tick+1.
                Assert.Equal($"# build={GameConfig.gameVersion}/{GameConfig.build} save={name} startTick={tick}", lines[0]);
                Assert.StartsWith("tick,stationGid,shipIndex,stage,", lines[1]);
                // Every line after the two header lines is one vessel row, so their count must
                // match the rows summed over the five ticks.
                Assert.Equal(rows, lines.Length - 2);
                // The first remote tick ran at tick+1, and its first row is station gid 1, ship
                // index 0.
                Assert.StartsWith($"{tick + 1},1,0,", lines[2]);
            }
            finally
            {
                // The empty save is deleted so the shared save folder does not keep files from
                // this test.
                File.Delete(save);
                GameMain.data = savedData;
                GameMain.gameTick = savedTick;
            }
        }

        /// <summary>
        /// Init without a remote tick must warn once after the deadline; Import followed by a
        /// remote tick must not warn at all.
        /// </summary>
        [Theory]
        [InlineData("Init", false)]
        [InlineData("Import", true)]
        public void Watchdog_ArmedByStellarStation_WarnsOnceWhenRemotePrefixNeverRan(string hook, bool prefixRuns)
        {
            // The watchdog arms and warns once per process: its state is set aside for the test.
            var fields = new[]
            {
                typeof(VesselWatchdog).GetField("_armed", BindingFlags.NonPublic | BindingFlags.Static),
                typeof(VesselWatchdog).GetField("_warned", BindingFlags.NonPublic | BindingFlags.Static),
                typeof(StationRemotePatches).GetField("_calls", BindingFlags.NonPublic | BindingFlags.Static),
            };
            // The three static values are captured first and written back in finally, so the
            // process keeps its own watchdog and call-count state.
            var saved = fields.Select(f => f.GetValue(null)).ToArray();
            var savedData = GameMain.data;
            long savedTick = GameMain.gameTick;
            try
            {
                // Setting all three to 0 starts the test unarmed, unwarned and with no recorded
                // prefix calls.
                foreach (var f in fields) f.SetValue(null, 0);
                int start = _fixture.LogCount;
                // The arming tick; the expected deadline is 200 ticks, so the warning falls due at
                // 5200.
                GameMain.gameTick = 5000;
                new StationComponent().Init(1, 101, false); // a planetary station arms nothing
                var stellar = new StationComponent();
                // The third argument true makes the station stellar, which arms the watchdog
                // through Init.
                if (hook == "Init") stellar.Init(2, 101, true);
                else
                {
                    // A stellar station is exported and then imported into a new one, so that
                    // arming happens through Import instead.
                    var stream = new MemoryStream();
                    new StationComponent { id = 2, planetId = 101, isStellar = true }.Export(new BinaryWriter(stream));
                    stream.Position = 0;
                    stellar.Import(new BinaryReader(stream));
                }
                // A remote tick on a new game gives the remote prefix a call, so no warning is
                // expected; the game data it replaces is restored in finally.
                if (prefixRuns) NewRemote().Tick();
                // 5199 is 199 ticks after arming, one short of the deadline, so this frame must
                // not warn.
                GameMain.gameTick = 5199;
                _fixture.Host.Frame();
                Assert.DoesNotContain(_fixture.LogSince(start), l => l.Contains("[SCT] vessel takeover: prefix never executed"));
                // At 5200 the deadline is reached; the second frame checks that the warning is
                // logged once and not again on every frame.
                GameMain.gameTick = 5200;
                _fixture.Host.Frame();
                _fixture.Host.Frame();
                var log = _fixture.LogSince(start);
                // Only one arming line appears, since the planetary Init earlier arms nothing.
                Assert.Single(log, l => l.Contains("[SCT] vessel watchdog: armed"));
                Assert.Contains(log, l => l.EndsWith($"[SCT] vessel watchdog: armed by StationComponent.{hook} at tick=5000 deadline=200 ticks"));
                Assert.Equal(prefixRuns ? 0 : 1, log.Count(l => l.Contains("[SCT] vessel takeover: prefix never executed after 200 game ticks since arming")));
            }
            finally
            {
                // Writes the saved values back in the same order in which the fields were listed.
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
                GameMain.data = savedData;
                GameMain.gameTick = savedTick;
            }
        }

        /// <summary>Loads the plug-in and its stand-ins from folder, apart from the test's own copies.</summary>
        private sealed class IsolatedLoad : AssemblyLoadContext
        {
            /// <summary>
            /// These assemblies are taken from the isolated folder; they are also the files the
            /// debug test copies there.
            /// </summary>
            internal static readonly string[] Own = { "DSP_Speed_and_Consumption_Tweaks", "Assembly-CSharp", "UnityEngine", "BepInEx", "HarmonyX" };
            private readonly string _folder;

            public IsolatedLoad(string folder) : base("sct-debug-load") { _folder = folder; }

            /// <summary>
            /// Returning null for every other name lets the default context resolve it, so
            /// framework and test assemblies stay shared.
            /// </summary>
            protected override Assembly Load(AssemblyName name) =>
                Own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(_folder, name.Name + ".dll")) : null;

            /// <summary>
            /// GetType with true throws when the type is missing, instead of returning null.
            /// </summary>
            public Type Type(string assembly, string type) => LoadFromAssemblyName(new AssemblyName(assembly)).GetType(type, true);
        }

        /// <summary>
        /// One case with no table on disk, so the embedded one is written; one case with a table
        /// already present, which must be kept and read.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DebugLoad_ExpectedInstructionsWrittenWhenAbsentAndRead_DebugLogsFlushed(bool tableOnDisk)
        {
            // Each case gets its own folder under the run's work folder, so the two cases never
            // see each other's table or log.
            var folder = Path.Combine(_fixture.WorkFolder, "debug-load-" + tableOnDisk);
            var configFolder = Path.Combine(folder, "config");
            Directory.CreateDirectory(configFolder);
            // Copies the test's own builds of the listed assemblies, overwriting any left from an
            // earlier run of the same case.
            foreach (var n in IsolatedLoad.Own) File.Copy(Path.Combine(AppContext.BaseDirectory, n + ".dll"), Path.Combine(folder, n + ".dll"), true);
            // The config turns DEBUG on before the plug-in is added, since debug mode is decided
            // at load.
            File.WriteAllText(Path.Combine(configFolder, "com.solvetor.DSP_Speed_and_Consumption_Tweaks.cfg"), "[Debug_CONFIG]\nDEBUG (Vanilla false) = true\n");
            string table = Path.Combine(folder, "expectedInstructions.csv");
            string embedded;
            // The embedded table is read to compare with the file written when none is on disk.
            using (var reader = new StreamReader(typeof(DSP_Speed_and_Consumption_Tweaks_Plugin).Assembly.GetManifestResourceStream("DSP_Speed_and_Consumption_Tweaks.expectedInstructions.csv")))
                embedded = reader.ReadToEnd();
            // A table already on disk is kept and read instead: here its header and one row.
            string onDisk = embedded.Split('\n')[0] + "\nOnDisk,>>>>,1,ldarg.2,,>>>>,1,ldarg.2,\n";
            if (tableOnDisk) File.WriteAllText(table, onDisk);

            // Types from this context are not the test's types, so everything below goes through
            // reflection.
            var load = new IsolatedLoad(folder);
            // Points the isolated BepInEx config path at this case's folder, so the plug-in reads
            // the config written above.
            load.Type("BepInEx", "BepInEx.Paths").GetProperty("ConfigPath").SetValue(null, configFolder);
            var gameObjectType = load.Type("UnityEngine", "UnityEngine.GameObject");
            var pluginType = load.Type("DSP_Speed_and_Consumption_Tweaks", "DSP_Speed_and_Consumption_Tweaks.DSP_Speed_and_Consumption_Tweaks_Plugin");
            var gameObject = Activator.CreateInstance(gameObjectType, "BepInEx_Manager");
            // Adding the plug-in component is what runs its load here; the assertions after it
            // check what that load produced.
            var plugin = gameObjectType.GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { pluginType });

            Assert.True((bool)pluginType.GetField("DEBUG").GetValue(null));
            // With no table on disk the embedded one is written out unchanged; a table already
            // present is left exactly as it was.
            Assert.Equal(tableOnDisk ? onDisk : embedded, File.ReadAllText(table));
            var list = (IList)pluginType.GetField("expextedInstructionsList").GetValue(null);
            var rows = File.ReadAllLines(table).Skip(1).Where(l => l.Length > 0).ToArray();
            // One parsed entry is expected per non-empty line after the header.
            Assert.Equal(rows.Length, list.Count);
            // The first column of the first row becomes the first entry's functionName.
            Assert.Equal(rows[0].Split(',')[0], list[0].GetType().GetField("functionName").GetValue(list[0]));

            // A debug line is written to sct.log beside the plug-in by the next once-a-second flush.
            load.Type("DSP_Speed_and_Consumption_Tweaks", "DSP_Speed_and_Consumption_Tweaks.Utils.ModLog")
                .GetMethod("Dump").Invoke(null, new object[] { "debug line", "", "" });
            // The debug line is only buffered until the next flush, so there is no log file yet.
            Assert.False(File.Exists(Path.Combine(folder, "sct.log")));
            // Setting the clock to 2 seconds makes the once-a-second flush due on the next Update.
            load.Type("UnityEngine", "UnityEngine.Time").GetField("realtimeSinceStartup").SetValue(null, 2f);
            pluginType.GetMethod("Update").Invoke(plugin, null);
            // The written line ends with the logged text and a newline.
            Assert.EndsWith(" debug line\n", File.ReadAllText(Path.Combine(folder, "sct.log")));
        }
    }
}
