using System;

namespace SelriVo.Core.Stats
{
    /// <summary>Bastion scales a shield over health and forces its regeneration.</summary>
    public static class Bastion
    {
        public const float ShieldPerStack = 0.4f;      // 40% extra shield per stack
        public const float RegenDelaySeconds = 2.0f;

        /// <summary>Extra shield from stacks; zero or negative input gives zero.</summary>
        public static float ExtraShield(float maxHealth, int stacks)
        {
            if (stacks <= 0 || maxHealth <= 0f) return 0f;
            // Linear in stacks, e.g. 100 health with 3 stacks gives 120 shield.
            return maxHealth * ShieldPerStack * stacks;
        }

        /// <summary>Regeneration is forced only while the shield is below max and no hit came within the delay.</summary>
        public static bool ShouldForceRegen(float timeSinceLastHit, float shield, float maxShield) =>
            maxShield > 0f && shield < maxShield && timeSinceLastHit >= RegenDelaySeconds;
    }

    /// <summary>Heavy Heart rewards muscle with health and punishes fragility on separate scales.</summary>
    public static class HeavyHeart
    {
        public const float HealthPerStack = 0.5f;       // +50% health per stack, compounded
        public const float DamageTakenPerStack = 0.3f;  // +30% damage received per stack, compounded
        public const double MaxMultiplier = 1e30;

        public static float HealthMultiplier(int stacks) => Compound(1.5, stacks);

        public static float DamageTakenMultiplier(int stacks) => Compound(1.3f, stacks);

        static float Compound(double factor, int stacks)
        {
            if (stacks <= 0) return 1f;
            double value = Math.Pow(factor, stacks);
            // Capped so the float result stays finite, e.g. at 2 stacks health is x2.25 and damage
            // taken about x1.69.
            return (float)(value < MaxMultiplier ? value : MaxMultiplier);
        }
    }

    /// <summary>Multishot fan budgeting and angle math.</summary>
    public static class MultiShot
    {
        /// <summary>Extra projectiles to add, clamped to the maximum.</summary>
        public static int ExtraShots(int stacks, int maxExtra)
        {
            if (stacks <= 0 || maxExtra <= 0) return 0;
            // Stack count up to maxExtra; e.g. 7 stacks with max 5 gives 5.
            return stacks < maxExtra ? stacks : maxExtra;
        }

        /// <summary>
        /// Deterministic alternating fan: index 0 = +step, 1 = -step, 2 = +step*2,
        /// 3 = -step*2, ... so trimming keeps the innermost shots first.
        /// </summary>
        public static float FanAngle(int index, float step)
        {
            if (index < 0) return 0f;
            // Indices 0 and 1 share ring 1, 2 and 3 share ring 2. E.g. step 5 at index 3 gives
            // -10.
            int ring = index / 2 + 1;
            return (index % 2 == 0 ? 1f : -1f) * ring * step;
        }

        /// <summary>Projectiles actually allowed this frame given an already-used count.</summary>
        public static int Budget(int wanted, int usedThisFrame, int maxPerFrame)
        {
            int remaining = maxPerFrame - usedThisFrame;
            // E.g. 50 per frame, 45 used, 10 wanted gives 5; an exhausted or overspent frame gives
            // 0.
            return wanted <= 0 || remaining <= 0 ? 0 : wanted < remaining ? wanted : remaining;
        }
    }

    public static class PortalBattery
    {
        public const float ChargePerStack = 0.1f;      // +10% charge rate per stack

        /// <summary>
        /// Additive, e.g. 3 team stacks give x1.3.
        /// </summary>
        public static float ChargeRateMultiplier(int teamStacks) =>
            teamStacks > 0 ? 1f + ChargePerStack * teamStacks : 1f;
    }

    /// <summary>
    /// Self-heal math: flat + extra * (stacks-1), scaled by level and (for extra stacks)
    /// current max health, applied per tick by dt.
    /// </summary>
    public static class SelfHeal
    {
        public const float SelfishFlat = 5.0f;
        public const float SelfishPerStack = 0.0001f;
        public const float VoidFlat = 15.0f;
        public const float VoidPerStack = 0.005f;
        public const float LevelScaling = 0.2f;        // +20% per level above 1

        /// <summary>Per-second amount for one stack family at a character level.</summary>
        public static float PerSecond(int stacks, float flat, float perExtraStack, float fullHealth, float level)
        {
            if (stacks <= 0) return 0f;
            float l = level < 1f ? 1f : level;
            // Levels below 1 count as 1, and the max-health term starts only at the second stack.
            // E.g. Void, 3 stacks, 1000 health, level 1: 15 + 0.005 * 2 * 1000 = 25 per second.
            return flat * (1f + LevelScaling * (l - 1f)) + perExtraStack * (stacks - 1) * fullHealth;
        }

        /// <summary>Amount to apply this tick for both families combined.</summary>
        public static float AmountPerTick(int selfish, int voidStacks, float fullHealth, float level, float interval)
        {
            // A zero or negative interval heals nothing.
            if (interval <= 0f) return 0f;
            float perSecond = PerSecond(selfish, SelfishFlat, SelfishPerStack, fullHealth, level)
                              + PerSecond(voidStacks, VoidFlat, VoidPerStack, fullHealth, level);
            return perSecond * interval;
        }
    }

    public static class ShortNumber
    {
        static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;
        // descending: (threshold, PT suffix, EN abbreviation)
        static readonly (double, string, string)[] Steps = {
            (1e12, " tri", "T"), (1e9, " bi", "B"), (1e6, " mi", "M"), (1000, " mil", "K") };

        /// <summary>
        /// Thresholds are checked largest first on the magnitude, so negatives get suffixes too.
        /// E.g. 1500 gives "1,5 mil" in pt-BR and "1.5K" in English; below 1000 it is a whole
        /// number.
        /// </summary>
        public static string Format(double value, bool english = false)
        {
            var c = english ? En : Pt;
            double m = value < 0 ? -value : value;
            foreach (var (t, pt, en) in Steps)
                if (m >= t) return (value / t).ToString("0.#", c) + (english ? en : pt);
            return value.ToString("0", c);
        }
    }

    public static class SpeedToDamage
    {
        public const float FirstStackRatio = 1.0f;   // damage gained per unit of speed, first stack
        public const float ExtraStackRatio = 0.5f;   // each further stack adds this much to the ratio

        /// <summary>Total damage-per-speed ratio for a stack count (1 stack = 1.0, each more +0.5).</summary>
        public static float Ratio(int stacks) => stacks > 0 ? FirstStackRatio + ExtraStackRatio * (stacks - 1) : 0f;

        /// <summary>
        /// Converts a move-speed surplus into extra damage (positive only — never a penalty below neutral).
        /// Returns the speed clamped back to the neutral cap and the raised damage.
        /// Returns false when there is nothing to convert (no stacks, at/below neutral, or NaN/Inf).
        /// </summary>
        public static bool Convert(float moveSpeed, float neutralSpeed, float damage, int stacks,
                                   out float newSpeed, out float newDamage)
        {
            newSpeed = moveSpeed;
            newDamage = damage;
            // The negated comparisons also reject NaN speeds. Neutral or slower speed leaves both
            // values as given.
            if (stacks <= 0 || !(neutralSpeed > 0f) || !(moveSpeed > neutralSpeed) ||
                float.IsInfinity(moveSpeed) || float.IsNaN(damage)) return false;

            float surplus = moveSpeed / neutralSpeed - 1f;   // how far above neutral, as a fraction
            newSpeed = neutralSpeed;                          // clamp back to the neutral cap
            // E.g. neutral 7, speed 10.5, 2 stacks: surplus 0.5, ratio 1.5, damage x1.75.
            newDamage = damage * (1f + surplus * Ratio(stacks));
            return true;
        }
    }

    /// <summary>Keeps combined max health + shield within a hard ceiling.</summary>
    public static class StatPool
    {
        public const float MaxCombined = 1e9f;

        /// <summary>Scale factor in (0,1] to apply to max health; 1 when already under the ceiling.</summary>
        public static float ClampScale(float maxHealth, float maxShield)
        {
            float total = maxHealth + maxShield;
            // E.g. 1.5e9 health plus 0.5e9 shield gives scale 0.5.
            return (total > MaxCombined && total > 0f) ? MaxCombined / total : 1f;
        }

        /// <summary>
        /// Carries current health/shield across a max-stat change: a raised max adds its
        /// increase to the current value, which never ends above the new max.
        /// </summary>
        public static float Adjust(float current, float previousMax, float newMax)
        {
            float delta = newMax - previousMax;
            float adjusted = delta > 0f ? current + delta : current;
            // The negated comparison sends NaN to newMax. E.g. current 50 with max 100 raised to
            // 150 gives 100; max lowered to 40 gives 40.
            return !(adjusted < newMax) ? newMax : adjusted;
        }
    }
}
