/*
 * Dark Fog relays, carriers and seeds, Dyson rockets and sails, and star flares follow their
 * settings through the loaded plug-in's patches on the game's stand-ins.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using DSP_Speed_and_Consumption_Tweaks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the shared collection, because these tests change the plug-in's config entries and
    /// GameMain.localStar.
    /// </summary>
    [Collection("plugin")]
    public class SpaceTests
    {
        private readonly PluginFixture _fixture;

        public SpaceTests(PluginFixture fixture) { _fixture = fixture; }

        /// <summary>Sets entries for the body's run and puts the old values back.</summary>
        private static void With(Action body, params (ConfigEntry<double> entry, double value)[] settings)
        {
            // Each old value is saved before the new one is written, and finally writes them all
            // back even when an assertion fails.
            var saved = new double[settings.Length];
            for (int i = 0; i < settings.Length; i++) { saved[i] = settings[i].entry.Value; settings[i].entry.Value = settings[i].value; }
            try { body(); }
            finally { for (int i = 0; i < settings.Length; i++) settings[i].entry.Value = saved[i]; }
        }

        /// <summary>
        /// Writes only an id and reads it through Import, giving a relay that comes from a load and
        /// not from Init.
        /// </summary>
        private static DFRelayComponent Loaded(int id)
        {
            var stream = new MemoryStream();
            new BinaryWriter(stream).Write(id);
            stream.Position = 0;
            var relay = new DFRelayComponent();
            relay.Import(new BinaryReader(stream));
            return relay;
        }

        [Fact]
        public void RelayCarrierAndSeed_MoveByTheirMultipliersPerStep()
        {
            var fog = (relay: DSP_Config.Dark_Fog_CONFIG.maxRelaySpeedMultiplier,
                carrier: DSP_Config.Dark_Fog_CONFIG.maxCarrierSpeedMultiplier,
                seed: DSP_Config.Dark_Fog_CONFIG.maxSeedSpeedMultiplier);
            With(() =>
            {
                // Each logic step is given 10, so multipliers of 2, 3 and 4 move the relay,
                // carrier and seed 20, 30 and 40.
                var relay = new DFRelayComponent();
                relay.Init(1);
                relay.RelaySailLogic(10f);
                relay.CarrierLogic(10f);
                var seed = new DFTinderComponent();
                seed.TinderSailLogic(10f);
                Assert.Equal((20.0, 30.0, 40.0), (relay.sailDistance, relay.carrierDistance, seed.sailDistance));
            }, (fog.relay, 2.0), (fog.carrier, 3.0), (fog.seed, 4.0));
        }

        [Fact]
        public void Relay_TakesTheSettingsWhenCreatedOrLoaded_NotLater()
        {
            var setting = DSP_Config.Dark_Fog_CONFIG.maxRelaySpeedMultiplier;
            DFRelayComponent early = null;
            // The relay is created while the setting is 2; the setting goes back to its old value
            // before the next block.
            With(() => { early = new DFRelayComponent(); early.Init(1); }, (setting, 2.0));
            With(() =>
            {
                // This relay is loaded while the setting is 5.
                var loaded = Loaded(2);
                early.RelaySailLogic(10f);
                loaded.RelaySailLogic(10f);
                // The relay made at 2 keeps 2; the one loaded after the change takes 5.
                Assert.Equal((20.0, 50.0), (early.sailDistance, loaded.sailDistance));
            }, (setting, 5.0));
        }

        /// <summary>Ticks until the rocket leaves the pool.</summary>
        private static int RocketFrames(DysonSphere sphere)
        {
            // Launched 100 m out at 600 m/s.
            int id = sphere.AddDysonRocket(new DysonRocket { dist = 100, uSpeed = 600 });
            int frames = 0;
            // The rocket has left the pool when its slot's id is back to 0; each tick counts as
            // one frame.
            while (sphere.rocketPool[id].id != 0) { sphere.RocketGameTick(); frames++; }
            return frames;
        }

        private static int BulletFrames(DysonSwarm swarm)
        {
            // A sail bullet with a flight time of 0.5 s.
            int id = swarm.AddBullet(new SailBullet { maxt = 0.5f }, 1);
            int frames = 0;
            // The frame count is passed as the tick, so each step advances it by one.
            while (swarm.bulletPool[id].id != 0) { swarm.BulletGameTick(frames); frames++; }
            return frames;
        }

        [Fact]
        public void RocketAndSail_ReachTheirTargetInFewerFrames_FromTheNextLaunch()
        {
            var dyson = (rocket: DSP_Config.DysonSphere_CONFIG.RocketSpeedMutliplier,
                sail: DSP_Config.DysonSphere_CONFIG.SolarSailBulletSpeedMutliplier);
            // The same sphere and swarm serve both launches, so the second count shows the new
            // speed applying from the next launch.
            var sphere = new DysonSphere();
            var swarm = new DysonSwarm();
            int rocket1 = 0, sail1 = 0, rocket2 = 0, sail2 = 0;
            // First both multipliers are 1, then both are 2.
            With(() => { rocket1 = RocketFrames(sphere); sail1 = BulletFrames(swarm); }, (dyson.rocket, 1.0), (dyson.sail, 1.0));
            With(() => { rocket2 = RocketFrames(sphere); sail2 = BulletFrames(swarm); }, (dyson.rocket, 2.0), (dyson.sail, 2.0));
            // 100 m at 600 m/s is 10 m a tick: 10 ticks, 5 at twice the speed; a 0.5 s sail
            // flight is 30 ticks, 15 at twice the speed.
            Assert.Equal((10, 5, 30, 15), (rocket1, rocket2, sail1, sail2));
        }

        [Fact]
        public void StarFlare_LocalAndDistantFollowTheirMultipliers_Live()
        {
            var star = (local: DSP_Config.StarData_CONFIG.local_star_flare_multiplier,
                distant: DSP_Config.StarData_CONFIG.distant_flare_multiplier);
            // Both stars have luminosity 2, so the expected intensities are 2 times the multiplier
            // that applies.
            var here = new StarSimulator { starData = new StarData { luminosity = 2f } };
            var there = new StarSimulator { starData = new StarData { luminosity = 2f } };
            var savedLocal = GameMain.localStar;
            // Only here is the local star; there stays distant.
            GameMain.localStar = here.starData;
            try
            {
                With(() =>
                {
                    here.LateUpdate(); there.LateUpdate();
                    // Local 2 × 3 gives 6, distant 2 × 0.5 gives 1.
                    Assert.Equal((6f, 1f), (here.flareIntensity, there.flareIntensity));
                    // The entry changes in the middle of the run and the next LateUpdate already
                    // uses it: 2 × 0.25 gives 0.5.
                    star.local.Value = 0.25;
                    here.LateUpdate();
                    Assert.Equal(0.5f, here.flareIntensity);
                    // Between stars there is no local star: every star is distant.
                    GameMain.localStar = null;
                    here.LateUpdate();
                    // With no local star, here gets the distant multiplier: 2 × 0.5 gives 1.
                    Assert.Equal(1f, here.flareIntensity);
                }, (star.local, 3.0), (star.distant, 0.5));
            }
            finally { GameMain.localStar = savedLocal; }
        }
    }
}
