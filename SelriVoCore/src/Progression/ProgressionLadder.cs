/*
 * Turns a finished run into a difficulty level for the next run. RunScore rates four aspects of
 * the run against reference values and averages them. ProgressionLadder.Next moves the level using
 * that total and the win flag, and Multiplier maps the level to a spawn multiplier capped by
 * LadderRules. Serialize and Parse carry level and run count between runs as text, and Summary
 * fills a Portuguese or English template from one shared argument array.
 */
using System;
using System.Globalization;

namespace SelriVo.Core.Progression
{
    /// <summary>
    /// Step is the multiplier gained per level and MaxMultiplier its ceiling; a non-positive or
    /// non-finite step, or a ceiling not above 1, makes MaxLevel 0, so Next keeps the level at 0.
    /// </summary>
    public readonly struct LadderRules
    {
        public LadderRules(float raiseAt, float step, float maxMultiplier)
        {
            RaiseAt = raiseAt;
            Step = step;
            MaxMultiplier = maxMultiplier;
        }

        public float RaiseAt { get; }
        public float Step { get; }
        public float MaxMultiplier { get; }
    }

    public static class ProgressionLadder
    {
        // format order: 0 outcome pt, 1 outcome en, 2 minutes, 3 score, 4 speed,
        // 5 survival, 6 damage, 7 kills, 8 kills count, 9 deaths, 10 health bars,
        // 11 movement pt, 12 movement en, 13 old level, 14 new level, 15 multiplier
        public const string SummaryPt =
            "<color=#e5c07b>SelriVo</color> {0} em {2} min | nota {3}/100\n" +
            "velocidade {4} · sobrevivência {5} · dano sofrido {6} · abates {7}\n" +
            "{8} abates, {9} mortes, {10} vidas de dano sofrido\n" +
            "Diretor {11}: nível {13} -> {14} (orçamento de spawn x{15} na próxima run)";

        /// <summary>
        /// Both templates follow the argument order listed above SummaryPt, and each reads only its
        /// own language's outcome and movement words.
        /// </summary>
        public const string SummaryEn =
            "<color=#e5c07b>SelriVo</color> {1} in {2} min | score {3}/100\n" +
            "speed {4} · survival {5} · damage taken {6} · kills {7}\n" +
            "{8} kills, {9} deaths, {10} health bars of damage taken\n" +
            "Director {12}: level {13} -> {14} (spawn budget x{15} next run)";

        public static int Next(int level, float score, bool won, LadderRules r)
        {
            level = Math.Max(0, level);
            // A loss always drops one level; a win raises it only when score reaches RaiseAt (a
            // NaN score never does), and otherwise the level holds.
            int next = !won ? level - 1 : !float.IsNaN(score) && score >= r.RaiseAt ? level + 1 : level;
            // The result is clamped to 0..MaxLevel, so with invalid rules the level stays 0.
            return Math.Max(0, Math.Min(next, MaxLevel(r)));
        }

        /// <summary>Last ladder level before spawn pressure reaches its configured ceiling.</summary>
        public static int MaxLevel(LadderRules r)
        {
            if (!ValidStep(r.Step) || !(r.MaxMultiplier > 1f) || float.IsInfinity(r.MaxMultiplier)) return 0;
            // Example: MaxMultiplier 2 and Step 0.25 give (2 - 1) / 0.25 = 4, and ceil(4 -
            // 0.000001) = 4; the tiny offset stops float noise just above a whole number from
            // adding a level. The result is capped at 10000.
            double level = Math.Ceiling((r.MaxMultiplier - 1d) / r.Step - 0.000001d);
            return (int)Math.Min(10000d, level);
        }

        public static float Multiplier(int level, LadderRules r)
        {
            if (level <= 0 || !ValidStep(r.Step) || !(r.MaxMultiplier > 1f)) return 1f;
            // Linear in level, then capped: Step 0.25 and MaxMultiplier 2 give 1.75 at level 3 and
            // 2, not 2.25, at level 5.
            return (float)Math.Min(r.MaxMultiplier, 1d + level * (double)r.Step);
        }

        static bool ValidStep(float step) => !float.IsNaN(step) && !float.IsInfinity(step) && step > 0f;

        public static string Serialize(int level, int runs) =>
            "level=" + Math.Max(0, level).ToString(CultureInfo.InvariantCulture) + "\n" +
            "runs=" + Math.Max(0, runs).ToString(CultureInfo.InvariantCulture) + "\n";

        /// <summary>
        /// Reads Serialize output: missing keys stay 0, unknown keys are skipped, and a repeated
        /// key keeps its last valid value.
        /// </summary>
        public static void Parse(string text, out int level, out int runs)
        {
            level = 0;
            runs = 0;
            if (string.IsNullOrEmpty(text)) return;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                // Skips lines with no '=' or with '=' first, since those have no key.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                // Non-integer or negative values are skipped, which leaves the earlier value or 0.
                if (!int.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out var value) || value < 0) continue;
                if (key == "level") level = value;
                else if (key == "runs") runs = value;
            }
        }

        /// <summary>Raw inputs of a finished-run summary line; a view localizes the words.</summary>
        public static string[] SummaryArgs(RunStats s, RunScoreResult score,
            int oldLevel, int newLevel, float newMultiplier)
        {
            // Element order must match the format indexes listed above SummaryPt. Invariant
            // culture keeps the decimal point fixed whatever the machine locale, and score parts
            // in 0..1 become whole percents.
            var c = CultureInfo.InvariantCulture;
            return new[] {
                s.Won ? "vitória" : "derrota", s.Won ? "victory" : "defeat",
                (s.Seconds / 60.0).ToString("F1", c),
                (score.Total * 100f).ToString("F0", c),
                Pct(score.Speed), Pct(score.Survival), Pct(score.Damage), Pct(score.Kills),
                s.Kills.ToString(c), s.Deaths.ToString(c), s.HealthBarsLost.ToString("F1", c),
                newLevel > oldLevel ? "sobe" : newLevel < oldLevel ? "desce" : "mantém",
                newLevel > oldLevel ? "goes up" : newLevel < oldLevel ? "goes down" : "holds",
                oldLevel.ToString(c), newLevel.ToString(c),
                newMultiplier.ToString("F2", c) };
        }

        public static string Summary(RunStats s, RunScoreResult score,
            int oldLevel, int newLevel, float newMultiplier, bool english = false)
        {
            var c = CultureInfo.InvariantCulture;
            string template = english ? SummaryEn : SummaryPt;
            return string.Format(c, template, SummaryArgs(s, score, oldLevel, newLevel, newMultiplier));
        }

        static string Pct(float v) => (v * 100f).ToString("F0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reference values for a run; a measurement equal to its par scores exactly 0.5.
    /// </summary>
    public readonly struct ScorePars  // seconds and per-minute reference values
    {
        public ScorePars(float chargeSeconds, float deathsPerPlayer,
                         float healthBarsPerPlayerMinute, float killsPerMinute)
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

    public readonly struct RunScoreResult
    {
        public RunScoreResult(float speed, float survival, float damage, float kills)
        {
            Speed = speed;
            Survival = survival;
            Damage = damage;
            Kills = kills;
            // Total is the unweighted mean of the four parts; when they come from
            // RunScore.Compute, each part and therefore Total lies in 0..1.
            Total = (speed + survival + damage + kills) / 4f;
        }

        public float Speed { get; }
        public float Survival { get; }
        public float Damage { get; }
        public float Kills { get; }
        public float Total { get; }
    }

    /// <summary>Plain-number run snapshot so the ladder rule stays testable without the game.</summary>
    public readonly struct RunStats
    {
        public RunStats(int players, double seconds, int chargedStages, double chargeSeconds,
                        int deaths, int kills, double healthBarsLost, bool won)
        {
            Players = players;
            Seconds = seconds;
            ChargedStages = chargedStages;
            ChargeSeconds = chargeSeconds;
            Deaths = deaths;
            Kills = kills;
            HealthBarsLost = healthBarsLost;
            Won = won;
        }

        public int Players { get; }
        public double Seconds { get; }
        public int ChargedStages { get; }
        public double ChargeSeconds { get; }
        public int Deaths { get; }
        public int Kills { get; }
        public double HealthBarsLost { get; }
        public bool Won { get; }
    }

    /// <summary>Neutral pars map to 0.5; lower is better for speed/deaths/damage-taken, higher for kills.</summary>
    public static class RunScore
    {
        public const float Neutral = 0.5f;

        public static RunScoreResult Compute(RunStats s, ScorePars p)
        {
            // At least one player is counted, so a zero player count cannot cause a division by
            // zero.
            int players = Math.Max(1, s.Players);
            double minutes = s.Seconds / 60d;
            // Speed is the average charge time per charged stage. With no charged stage, or with
            // zero minutes for the rate-based parts below, a part is Neutral.
            float speed = s.ChargedStages > 0 ? Lower(s.ChargeSeconds / s.ChargedStages, p.ChargeSeconds) : Neutral;
            float survival = Lower(s.Deaths / (double)players, p.DeathsPerPlayer);
            float damage = minutes > 0d ? Lower(s.HealthBarsLost / players / minutes, p.HealthBarsPerPlayerMinute) : Neutral;
            float kills = minutes > 0d ? Higher(s.Kills / minutes, p.KillsPerMinute) : Neutral;
            return new RunScoreResult(speed, survival, damage, kills);
        }

        /// <summary>
        /// Lower is better: par / (par + value), so value 0 gives 1, value equal to par gives 0.5,
        /// and three times par gives 0.25. Negative values count as 0, and an invalid par or a NaN
        /// value gives Neutral.
        /// </summary>
        internal static float Lower(double value, float par) =>
            !Valid(par) || double.IsNaN(value) ? Neutral : (float)(par / (par + Math.Max(0d, value)));

        internal static float Higher(double value, float par)
        {
            if (!Valid(par) || double.IsNaN(value)) return Neutral;
            // Higher is better: v / (v + par), so 30 kills a minute against par 20 gives 0.6.
            double v = Math.Max(0d, value);
            return (float)(v / (v + par));
        }

        static bool Valid(float par) => !float.IsNaN(par) && !float.IsInfinity(par) && par > 0f;
    }
}
