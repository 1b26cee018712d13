/*
 * Scales how fast rockets fly up to the Dyson sphere and sails fly out to their swarm orbit. Each
 * launch reads the multiplier from TweakRuntime, so a live change applies to the next rocket or
 * sail launched.
 */
using HarmonyLib;
using DSP_Speed_and_Consumption_Tweaks.Runtime;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    public static class ExtraDysonSphere
    {
        /// <summary>
        /// Scales the rocket's speed as it leaves the silo: with a multiplier of 2, a rocket at
        /// 600 m/s flies at 1200 m/s and reaches its node in half the ticks.
        /// </summary>
        [HarmonyPatch(typeof(DysonSphere), "AddDysonRocket")]
        [HarmonyPrefix]
        public static void Prefix_AddDysonRocket(ref DysonRocket rocket)
        {
            rocket.uSpeed = (float)(rocket.uSpeed * TweakRuntime.RocketSpeedMultiplier);
        }

        /// <summary>
        /// Divides the sail's flight time by the multiplier: with a multiplier of 2, a flight of
        /// 1 s takes 0.5 s.
        /// </summary>
        [HarmonyPatch(typeof(DysonSwarm), "AddBullet")]
        [HarmonyPrefix]
        public static void Prefix_AddBullet(ref SailBullet bullet)
        {
            bullet.maxt = (float)(bullet.maxt / TweakRuntime.SolarSailBulletSpeedMultiplier);
        }
    }
}
