/*
 * The mecha's stats are rebuilt from the settings at a new game, a load and a tech unlock; the
 * flight and sail steps follow the live multipliers; the flight energy costs follow their two
 * settings from the next set-up or load on.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using DSP_Speed_and_Consumption_Tweaks;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public class MechaTests
    {
        private readonly PluginFixture _fixture;

        public MechaTests(PluginFixture fixture) { _fixture = fixture; }

        /// <summary>Sets entries and a fresh game with a player for the body's run, then puts the old ones back.</summary>
        private void With(Action<Mecha> body, params (ConfigEntry<double> entry, double value)[] settings)
        {
            var saved = new double[settings.Length];
            var savedData = GameMain.data;
            var savedTechs = LDB.techs;
            for (int i = 0; i < settings.Length; i++) { saved[i] = settings[i].entry.Value; settings[i].entry.Value = settings[i].value; }
            try
            {
                _fixture.Host.Frame();
                GameMain.data = new GameData { mainPlayer = new Player() };
                LDB.techs = null;
                body(GameMain.mainPlayer.mecha);
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++) settings[i].entry.Value = saved[i];
                GameMain.data = savedData;
                LDB.techs = savedTechs;
                _fixture.Host.Frame();
            }
        }

        /// <summary>A save of a vanilla new-game mecha (walk 5, sail 1000), read back through Import.</summary>
        private static void LoadVanilla(Mecha mecha)
        {
            var stream = new MemoryStream();
            new Mecha { walkSpeed = 5f, jumpSpeed = 32f, maxSailSpeed = 1000f, maxWarpSpeed = 1e6f }.Export(new BinaryWriter(stream));
            stream.Position = 0;
            mecha.Import(new BinaryReader(stream));
        }

        [Fact]
        public void NewGameAndLoad_RebuildTheStatsFromTheSettings()
        {
            var land = DSP_Config.Mecha_LAND_CONFIG.WalkSpeedMultiplier;
            var cruise = DSP_Config.Mecha_CRUISE_CONFIG.CruiseMaxSpeedMultiplier;
            // The free-mode config alone gives 5 × 2 and 1000 × 1.5; the rebuild adds the unlocked
            // sail tech, 1000 × 1.5, which neither the config nor the save holds.
            With(mecha =>
            {
                GameMain.history.techStates[2903] = new TechState { unlocked = true };
                mecha.SetForNewGame();
                Assert.Equal((10f, 3000f), (mecha.walkSpeed, mecha.maxSailSpeed));
                LoadVanilla(mecha);
                Assert.Equal((10f, 3000f), (mecha.walkSpeed, mecha.maxSailSpeed));
            }, (land, 2.0), (cruise, 1.5));
        }

        [Fact]
        public void TechUnlock_GameAdditionIsReplacedByTheRebuild()
        {
            // The game adds 1000 to 2000; the rebuild gives 1000 × 2 + 1000 × 2 (sail tech unlocked).
            With(mecha =>
            {
                mecha.SetForNewGame();
                GameMain.history.techStates[2903] = new TechState { unlocked = true };
                GameMain.history.UnlockTechFunction(GameHistoryData.SailSpeedFunction, 1000.0, 1);
                Assert.Equal(4000f, mecha.maxSailSpeed);
            }, (DSP_Config.Mecha_CRUISE_CONFIG.CruiseMaxSpeedMultiplier, 2.0));
        }

        [Fact]
        public void FlightStep_SpeedFollowsTheLiveMultiplier()
        {
            var setting = DSP_Config.Mecha_LAND_CONFIG.FlightSpeedMultiplier;
            With(mecha =>
            {
                var fly = new PlayerMove_Fly { mecha = mecha, moveDirection = Vector3.forward };
                fly.GameTick(1);
                Assert.Equal(40f, fly.velocity.z);
                setting.Value = 0.5;
                fly.GameTick(2);
                Assert.Equal(10f, fly.velocity.z);
            }, (setting, 2.0));
        }

        [Fact]
        public void SailStep_GainFollowsTheLiveMultiplier_AndStopsAtMaxSailSpeed()
        {
            var setting = DSP_Config.Mecha_CRUISE_CONFIG.CruiseAccelerationRateMultiplier;
            With(mecha =>
            {
                mecha.maxSailSpeed = 1000f;
                var sail = new PlayerMove_Sail { mecha = mecha, heading = new VectorLF3(1, 0, 0) };
                sail.GameTick(1);
                Assert.Equal(3.0, sail.uVelocity.x, 9);
                setting.Value = 0.5;
                sail.GameTick(2);
                Assert.Equal(3.5, sail.uVelocity.x, 9);
                sail.uVelocity = new VectorLF3(999, 0, 0);
                setting.Value = 3.0;
                sail.GameTick(3);
                Assert.Equal(1000.0, sail.uVelocity.x, 9);
                // Above a lowered cap the step brakes to it; that braking is not scaled (not 1000 − 3 × 400).
                mecha.maxSailSpeed = 600f;
                sail.GameTick(4);
                Assert.Equal(600.0, sail.uVelocity.x, 9);
            }, (setting, 3.0));
        }

        [Fact]
        public void FlightEnergy_TakeoffAndFlightCostsFollowTheirSettings()
        {
            // Take-off 100000 × 0.5 = 50000 J, then 60000 W × 2 / 60 = 2000 J a tick.
            var land = (DSP_Config.Mecha_LAND_CONFIG.FlightTakeoffEnergyCostMultiplier, DSP_Config.Mecha_LAND_CONFIG.FlightEnergyCostMultiplier);
            With(mecha =>
            {
                mecha.SetForNewGame();
                var fly = new PlayerMove_Fly { mecha = mecha };
                fly.GameTick(1);
                Assert.Equal(-52000.0, mecha.coreEnergy, 6);
                fly.GameTick(2);
                Assert.Equal(-54000.0, mecha.coreEnergy, 6);
            }, (land.Item1, 0.5), (land.Item2, 2.0));
        }

        [Fact]
        public void FlightEnergy_ChangedSettingAppliesOnTheNextLoad()
        {
            var setting = DSP_Config.Mecha_LAND_CONFIG.FlightEnergyCostMultiplier;
            With(mecha =>
            {
                mecha.SetForNewGame();
                setting.Value = 3.0;
                Assert.Equal(120000.0, mecha.flyPower);
                LoadVanilla(mecha);
                Assert.Equal(180000.0, mecha.flyPower);
            }, (setting, 2.0));
        }
    }
}
