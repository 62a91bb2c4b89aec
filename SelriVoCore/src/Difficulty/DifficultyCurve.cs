using System;

namespace SelriVo.Core.Difficulty
{
    /// <summary>Intensidade de cada eixo da curva de dificuldade.</summary>
    public readonly struct DifficultyGains
    {
        public DifficultyGains(float health, float damage, float quantity, float pace)
        {
            Health = health;
            Damage = damage;
            Quantity = quantity;
            Pace = pace;
        }

        public float Health { get; }
        public float Damage { get; }
        public float Quantity { get; }
        public float Pace { get; }
    }

    /// <summary>Multiplicadores aplicados no jogo por eixo.</summary>
    public readonly struct DifficultyMultipliers
    {
        public DifficultyMultipliers(float health, float damage, float quantity, float pace)
        {
            Health = health;
            Damage = damage;
            Quantity = quantity;
            Pace = pace;
        }

        public float Health { get; }
        public float Damage { get; }
        public float Quantity { get; }
        public float Pace { get; }

        /// <summary>Todos os eixos em 1.</summary>
        public static readonly DifficultyMultipliers Identity = new DifficultyMultipliers(1f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Como o fator de dificuldade vira os quatro multiplicadores (vida, dano, quantidade e
    /// ritmo): cada eixo cresce 1 + (fator - 1) × intensidade, travado entre
    /// <see cref="MinMultiplier"/> e <see cref="MaxMultiplier"/>.
    /// </summary>
    public static class DifficultyCurve
    {
        public const float DefaultFactor = 1f;

        /// <summary>
        /// Piso de cada multiplicador.
        /// </summary>
        public const float MinMultiplier = 0.1f;

        /// <summary>Teto de cada multiplicador.</summary>
        public const float MaxMultiplier = 1000f;

        public static float SanitizeFactor(float factor)
        {
            // An invalid factor becomes 1, which makes every axis 1.
            return float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0f ? DefaultFactor : factor;
        }

        public static DifficultyMultipliers Evaluate(float factor, DifficultyGains gains)
        {
            float f = SanitizeFactor(factor);
            return new DifficultyMultipliers(
                Axis(f, gains.Health),
                Axis(f, gains.Damage),
                Axis(f, gains.Quantity),
                Axis(f, gains.Pace));
        }

        /// <summary>
        /// Aplica um bônus em por cento ao multiplicador, travado entre o piso e o teto; bônus
        /// que não é número ou infinito conta como zero.
        /// </summary>
        public static float WithBonus(float multiplier, float bonusPercent)
        {
            float percent = float.IsNaN(bonusPercent) || float.IsInfinity(bonusPercent) ? 0f : bonusPercent;
            // The scaling is done in double: multiplier 2 with a 50% bonus gives 3, and -100%
            // gives 0, which is then raised to the floor.
            double scaled = multiplier * (1.0 + percent / 100.0);
            return (float)Math.Min(MaxMultiplier, Math.Max(MinMultiplier, scaled));
        }

        private static float Axis(float factor, float gain)
        {
            // An invalid gain leaves the axis at 1.
            if (float.IsNaN(gain) || float.IsInfinity(gain))
            {
                return 1f;
            }

            // Factor 3 with gain 0.5 gives 1 + 2 × 0.5 = 2. A factor below 1 lowers the axis, down
            // to the 0.1 floor.
            double scaled = 1.0 + (factor - 1.0) * gain;
            return (float)Math.Clamp(scaled, MinMultiplier, MaxMultiplier);
        }
    }
}
