namespace SelriVo.Core.Progression
{
    /// <summary>Bitolas da nota: o valor de cada fator que rende nota 0,5.</summary>
    public readonly struct ScorePars
    {
        public ScorePars(float chargeSeconds, float deathsPerPlayer, float healthBarsPerPlayerMinute, float killsPerMinute)
        {
            ChargeSeconds = chargeSeconds;
            DeathsPerPlayer = deathsPerPlayer;
            HealthBarsPerPlayerMinute = healthBarsPerPlayerMinute;
            KillsPerMinute = killsPerMinute;
        }

        public float ChargeSeconds { get; }
        public float DeathsPerPlayer { get; }
        public float HealthBarsPerPlayerMinute { get; }
        public float KillsPerMinute { get; }
    }

    /// <summary>
    /// Notas da run, cada uma de 0 a 1; o total é a média dos quatro fatores, cada um valendo um
    /// quarto.
    /// </summary>
    public readonly struct RunScoreResult
    {
        public RunScoreResult(float speed, float survival, float damage, float kills)
        {
            Speed = speed;
            Survival = survival;
            Damage = damage;
            Kills = kills;
            Total = (speed + survival + damage + kills) / 4f;
        }

        public float Speed { get; }
        public float Survival { get; }
        public float Damage { get; }
        public float Kills { get; }
        public float Total { get; }
    }

    /// <summary>Cálculo puro da nota da run a partir das estatísticas e das bitolas.</summary>
    public static class RunScore
    {
        /// <summary>Nota neutra: a que cada fator recebe sem dado válido.</summary>
        public const float Neutral = 0.5f;

        public static RunScoreResult Compute(RunStats s, ScorePars p)
        {
            // Zero or negative player counts divide as 1, so per-player rates stay finite.
            int players = System.Math.Max(1, s.Players);
            // Minutes feed both per-minute rates; zero turns those factors neutral below.
            double minutes = s.Seconds / 60.0;

            // velocidade: segundos de carga médios por fase contra a bitola; sem fase carregada, neutra
            float speed = s.ChargedStages > 0
                ? Lower(s.ChargeSeconds / s.ChargedStages, p.ChargeSeconds)
                : Neutral;

            // sobrevivência: mortes por jogador contra a bitola
            float survival = Lower(s.Deaths / (double)players, p.DeathsPerPlayer);

            // dano: barras de vida perdidas por jogador por minuto; run de zero segundos fica neutra
            float damage = minutes > 0
                ? Lower(s.HealthBarsLost / players / minutes, p.HealthBarsPerPlayerMinute)
                : Neutral;

            // abates: abates por minuto; run de zero segundos fica neutra
            float kills = minutes > 0.0
                ? Higher(s.Kills / minutes, p.KillsPerMinute)
                : Neutral;

            return new RunScoreResult(speed, survival, damage, kills);
        }

        // bitola / (bitola + valor): zero dá 1, o valor igual à bitola dá metade
        internal static float Lower(double value, float par)
        {
            // An invalid par or NaN value gives 0.5, so one bad input pulls the total neither up
            // nor down.
            if (!Valid(par) || double.IsNaN(value))
            {
                return Neutral;
            }

            // Negative values count as 0, giving 1. With par 2, a value of 6 gives 2 / 8 = 0.25.
            return (float)(par / (par + System.Math.Max(0.0, value)));
        }

        // valor / (valor + bitola): zero dá 0, o valor igual à bitola dá metade
        internal static float Higher(double value, float par)
        {
            if (!Valid(par) || double.IsNaN(value))
            {
                return Neutral;
            }

            // With par 4, 12 kills per minute give 12 / 16 = 0.75. Negative values count as 0.
            double clamped = System.Math.Max(0.0, value);
            return (float)(clamped / (clamped + par));
        }

        private static bool Valid(float par)
        {
            return !float.IsNaN(par) && !float.IsInfinity(par) && par > 0f;
        }
    }
}
