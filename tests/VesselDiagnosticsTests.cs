/*
 * The vessel diagnostics Awake and Start run: the build line and the two attribution scans in the
 * load's log, the attribution verdict with this plug-in's prefix missing and with a second
 * Harmony id on the same method, and the load sanitizer on a broken and on a sound station read
 * back through the patched StationComponent.Import, where a sound station saved mid-flight flies
 * its vessel on and undoes its bookings as the unsaved one does.
 */
using System.IO;
using System.Linq;
using DSP_Speed_and_Consumption_Tweaks;
using DSP_Speed_and_Consumption_Tweaks.Patches;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using Example;
using HarmonyLib;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public class VesselDiagnosticsTests
    {
        private const string AllInPlace = "own prefix on all 3; no other Harmony id";
        private readonly PluginFixture _fixture;

        public VesselDiagnosticsTests(PluginFixture fixture) { _fixture = fixture; }

        [Fact]
        public void Load_LogsBuildLineAndBothAttributionScans()
        {
            Assert.Contains(_fixture.Log, l => l.Contains("[SCT] vessel build: version=2.5.0 harmony=2.4.3")
                && l.Contains(" trace=on padLeg=game farPadLeg=game proximityRamp=1000m"));
            foreach (var phase in new[] { "awake", "start" })
            {
                Assert.Contains(_fixture.Log, l => l.Contains("[SCT] vessel attribution (" + phase + "): prefixes InternalTickRemote=["
                    + ManifesteInfos.GUID + "]") && l.EndsWith("verdict: " + AllInPlace));
            }
        }

        [Fact]
        public void Scan_SecondHarmonyIdOnTheTick_IsNamedInTheVerdict()
        {
            var second = new Harmony("tests.second-owner");
            var start = _fixture.LogCount;
            try
            {
                second.Patch(AccessTools.Method(typeof(StationComponent), "InternalTickRemote"),
                    prefix: new HarmonyMethod(typeof(VesselDiagnosticsTests), nameof(OtherPrefix)));
                VesselAttribution.Scan("test");
                Assert.Equal("own prefix on all 3; also patched by tests.second-owner (InternalTickRemote)", VesselAttribution.LastVerdict);
                Assert.Contains(_fixture.LogSince(start), l => l.Contains("InternalTickRemote=[" + ManifesteInfos.GUID + ",tests.second-owner]"));
            }
            finally
            {
                second.UnpatchAll(second.Id);
                VesselAttribution.Scan("test");
            }
            Assert.Equal(AllInPlace, VesselAttribution.LastVerdict);
        }

        [Fact]
        public void Scan_OwnPrefixRemoved_IsReportedMissing()
        {
            var original = AccessTools.Method(typeof(StationComponent), "CalcArrivalRemainingTime");
            var prefix = AccessTools.Method(typeof(StationEtaPatches), nameof(StationEtaPatches.Prefix_CalcArrivalRemainingTime));
            var own = new Harmony(ManifesteInfos.GUID);
            var before = Describe(original);
            own.Unpatch(original, prefix);
            try
            {
                VesselAttribution.Scan("test");
                Assert.Equal("own prefix missing on CalcArrivalRemainingTime; no other Harmony id", VesselAttribution.LastVerdict);
            }
            finally
            {
                own.Patch(original, prefix: new HarmonyMethod(prefix));
                VesselAttribution.Scan("test");
            }
            Assert.Equal(before, Describe(original));
            Assert.Equal(AllInPlace, VesselAttribution.LastVerdict);
        }

        [Fact]
        public void Import_BrokenStation_IsCorrectedAndCounted()
        {
            var nan = float.NaN;
            var station = Station(workCount: 6, idleCount: 3,
                // Sound: in transit t is no progress value, so 3 stays.
                new ShipData { stage = 0, direction = 1, t = 3f, uPos = new VectorLF3(1, 2, 3), uSpeed = 5f, warpState = 0.5f, warperCnt = 1 },
                new ShipData { stage = 5, direction = 0, t = 1.5f, warpState = nan, warperCnt = -2 },
                new ShipData { stage = -1, direction = -3, t = -0.5f, warpState = 1.2f, uPos = new VectorLF3(double.NaN, 0, 0), uSpeed = nan },
                new ShipData { stage = -7, direction = 1, t = nan, warpState = -0.1f });
            var start = _fixture.LogCount;

            var loaded = Reload(station);

            Assert.Equal(4, loaded.workShipCount);
            Assert.Equal(0, loaded.idleShipCount);
            var s = loaded.workShipDatas;
            Assert.Equal((0, 1, 3f, 1.0, 5f, 0.5f, 1), (s[0].stage, s[0].direction, s[0].t, s[0].uPos.x, s[0].uSpeed, s[0].warpState, s[0].warperCnt));
            Assert.Equal((2, -1, 1f, 0f, 0), (s[1].stage, s[1].direction, s[1].t, s[1].warpState, s[1].warperCnt));
            Assert.Equal((-1, -1, 0f, 1f, 0.0, 0f), (s[2].stage, s[2].direction, s[2].t, s[2].warpState, s[2].uPos.x, s[2].uSpeed));
            Assert.Equal((-2, 1, 0f, 0f), (s[3].stage, s[3].direction, s[3].t, s[3].warpState));
            var lines = _fixture.LogSince(start).Where(l => l.Contains("[SCT] vessel load:")).ToList();
            Assert.Equal(new[] { "[Warning :DSP_Speed_and_Consumption_Tweaks] [SCT] vessel load: station id=7 gid=70 corrected 3 of 4 vessels, work count 6->4, idle count 3->0" }, lines);
        }

        [Fact]
        public void Import_SoundStation_IsUntouchedAndSilent()
        {
            // The two slots past the working count are cleared records (direction 0): not read.
            var station = Station(workCount: 1, idleCount: 2,
                new ShipData { stage = -2, direction = 1, t = 0.25f, uPos = new VectorLF3(4, 5, 6), warperCnt = 2 },
                default, default);
            var saved = Export(station);
            var start = _fixture.LogCount;

            var loaded = Reload(station);

            Assert.Equal(saved, Export(loaded));
            Assert.DoesNotContain(_fixture.LogSince(start), l => l.Contains("[SCT] vessel load"));

            // A station saved mid-flight and loaded again flies its vessel on as the unsaved one
            // does: saved on the way out, sailing in after the warp (it steers by its attitude,
            // velocity and turn rate), and on the far pad leg (it glides from the approach pose),
            // with proliferator points in the cargo. The two write the same record and order every
            // tick, dock and come home at the same ticks, deliver the same cargo and settle every
            // booking.
            foreach (var stage in new[] { 0, 1 })
            {
                var unsaved = MidFlight(stage);
                var reloaded = MidFlight(stage);
                var back = Reload(reloaded.Home);
                (reloaded.Home.workShipDatas, reloaded.Home.workShipOrders) = (back.workShipDatas, back.workShipOrders);
                (reloaded.Home.workShipCount, reloaded.Home.idleShipCount) = (back.workShipCount, back.idleShipCount);
                int diverged = -1;
                while (unsaved.BackIdleTick < 0 && unsaved.Ticks < 20000)
                {
                    unsaved.Tick();
                    reloaded.Tick();
                    if (diverged < 0 && !Export(unsaved.Home).SequenceEqual(Export(reloaded.Home))) diverged = unsaved.Ticks;
                }
                Assert.True(unsaved.BackIdleTick > 0, "the unsaved vessel did not come back");
                Assert.Equal((unsaved.FarDockTick, unsaved.BackIdleTick, unsaved.Far.storage[0].count, unsaved.Far.storage[0].inc),
                    (reloaded.FarDockTick, reloaded.BackIdleTick, reloaded.Far.storage[0].count, reloaded.Far.storage[0].inc));
                // The loaded orders undo the bookings as the unsaved ones do: every one ends at 0.
                Assert.Equal((0, 0), (unsaved.Far.storage[0].remoteOrder, unsaved.Home.storage[0].remoteOrder));
                Assert.Equal((0, 0), (reloaded.Far.storage[0].remoteOrder, reloaded.Home.storage[0].remoteOrder));
                Assert.Equal(-1, diverged);
            }
        }

        /// <summary>
        /// The example's round trip with 3 proliferator points per item in the home store, run to
        /// the first outbound tick at the stage (0: sailing in after the warp, 1: on the far pad leg).
        /// </summary>
        private static ExampleRemote MidFlight(int stage)
        {
            var data = new GameData();
            data.history.SetForNewGame();
            var remote = ExampleRemote.Create(data);
            remote.Home.storage[0].inc = 3 * ExampleRemote.ShipCarries;
            bool There(ShipData s) => remote.Home.workShipCount == 1 && s.direction > 0 && s.stage == stage && (stage != 0 || (remote.MaxWarpState == 1f && s.warpState == 0f));
            while (!There(remote.Home.workShipDatas[0]) && remote.Ticks < 20000) remote.Tick();
            Assert.True(There(remote.Home.workShipDatas[0]), "the vessel never reached stage " + stage);
            return remote;
        }

        private static bool OtherPrefix() => true;

        /// <summary>Every patch on the method: kind, owner, patch method and priority.</summary>
        private static string Describe(System.Reflection.MethodBase method)
        {
            var info = Harmony.GetPatchInfo(method);
            string Of(string kind, System.Collections.Generic.IEnumerable<Patch> patches) =>
                string.Join(";", patches.Select(p => kind + ":" + p.owner + ":" + p.PatchMethod.Name + ":" + p.priority));
            return string.Join("|", Of("pre", info.Prefixes), Of("post", info.Postfixes), Of("trans", info.Transpilers), Of("fin", info.Finalizers));
        }

        /// <summary>Not stellar, so reading it back does not arm the vessel watchdog.</summary>
        private static StationComponent Station(int workCount, int idleCount, params ShipData[] ships) => new StationComponent
        {
            id = 7, gid = 70, planetId = 101, isStellar = false,
            workShipCount = workCount, idleShipCount = idleCount,
            workShipDatas = ships, workShipOrders = new RemoteLogisticOrder[ships.Length],
        };

        private static byte[] Export(StationComponent station)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) station.Export(writer);
            return stream.ToArray();
        }

        /// <summary>Writes the station out and reads it into a new one through the patched Import.</summary>
        private static StationComponent Reload(StationComponent station)
        {
            var loaded = new StationComponent();
            using (var reader = new BinaryReader(new MemoryStream(Export(station)))) loaded.Import(reader);
            return loaded;
        }
    }
}
