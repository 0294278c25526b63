/*
 * Pure tuning formulas for Drow's damage falloff, frost, explosions, block, volley timing and
 * pierce chance.
 */
using System;

namespace DotaHero.DrowRanger
{
    public static class DrowBalance
    {
        public const float MaxRange = 4000;
        public const float ArrowProc = 1, PiercingProc = 1.5f, WinterProc = 2, ExplosionProc = 0;
        public static float Clamp(float x, float min, float max) => Math.Min(max, Math.Max(min, x));
        /// <summary>
        /// Every stack-based formula here clamps its count to 0..10.
        /// </summary>
        public static int Stacks(int n) => Math.Min(10, Math.Max(0, n));
        public static float ProjectileSpeed(float baseSpeed, bool pike) => baseSpeed * (pike ? 1.5f : 1);
        /// <summary>
        /// Damage falls linearly from full to the floor between start and end. Without pike,
        /// distance 60 gives 1 − 0.4 × 0.5 = 0.8.
        /// </summary>
        public static float Falloff(float distance, bool pike) { float start = pike ? 50 : 40, end = pike ? 100 : 80, floor = pike ? 0.75f : 0.60f; return 1 - (1 - floor) * Clamp((distance - start) / (end - start), 0, 1); }
        public static float FrostMultiplier(int n) => (float)Math.Pow(0.85, Stacks(n)); // 0.85^10=0.1968
        public static float ExplosionDamage(int n) => 1 + 0.5f * Stacks(n);
        /// <summary>
        /// Radius grows from 2 at one stack to 12 at ten stacks, and zero stacks count as one.
        /// </summary>
        public static float ExplosionRadius(int n) => 2 + 10 * (Math.Max(1, Stacks(n)) - 1) / 9.0f;
        public static float BlockAmplification(int bears, bool butterfly) => 0.15f * Math.Max(0, bears) + (butterfly ? 6 / 14.0f : 0);
        /// <summary>
        /// For example, two bears without butterfly give 0.3 / 1.3 ≈ 0.23.
        /// </summary>
        public static float BlockChance(int bears, bool butterfly) { var amp = BlockAmplification(bears, butterfly); return amp / (1 + amp); }
        public static float VolleyDuration(float attackSpeed) => 1.35f / (1 + 0.5f * (Math.Max(0.01f, attackSpeed) - 1));
        public static float PierceChance(bool equipped, bool active, bool nearby) => equipped ? (active ? (nearby ? 0.5f : 1) : (nearby ? 0 : 0.3f)) : 0;
    }
}
