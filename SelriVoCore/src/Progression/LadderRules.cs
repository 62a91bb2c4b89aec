using System;
using System.Globalization;

namespace SelriVo.Core.Progression
{
    /// <summary>Parâmetros da escada: nota para subir, passo do multiplicador e teto.</summary>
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

    /// <summary>
    /// Regras puras da escada adaptativa: sobe quando o time vence com nota suficiente, desce na
    /// derrota e nunca passa do nível cujo multiplicador alcança o teto.
    /// </summary>
    public static class ProgressionLadder
    {
        /// <summary>Próximo nível dado o nível atual, a nota da run que acabou e se o time venceu.</summary>
        public static int Next(int level, float score, bool won, LadderRules r)
        {
            // Negative saved levels are treated as 0 before moving.
            level = Math.Max(0, level);
            // A loss always drops one level whatever the score. A NaN score on a win keeps the
            // level.
            int moved = !won ? level - 1 : !float.IsNaN(score) && score >= r.RaiseAt ? level + 1 : level;
            // Clamps to [0, top], so a bad MaxLevel or a loss at 0 never goes negative.
            return Math.Max(0, Math.Min(moved, MaxLevel(r)));
        }

        /// <summary>Nível do topo: o primeiro que alcança o teto do multiplicador, até 10000.</summary>
        public static int MaxLevel(LadderRules r)
        {
            // An invalid step or a cap of 1 or less leaves the ladder with a single level, 0.
            if (!ValidStep(r.Step) || !(r.MaxMultiplier > 1f) || float.IsInfinity(r.MaxMultiplier))
            {
                return 0;
            }

            // The 1e-6 absorbs float error so exact multiples don't round up one extra level. Step
            // 0.1 with max 2 gives ceil(10 − 1e-6) = 10.
            return (int)Math.Min(10000d, Math.Ceiling((r.MaxMultiplier - 1d) / r.Step - 1e-6));
        }

        /// <summary>
        /// Multiplicador do nível: 1 no nível 0; senão 1 + nível × passo, travado no teto.
        /// </summary>
        public static float Multiplier(int level, LadderRules r)
        {
            // Level 0 and invalid rules both mean no scaling.
            if (level <= 0 || !ValidStep(r.Step) || !(r.MaxMultiplier > 1f))
            {
                return 1f;
            }

            // Double arithmetic avoids int × float precision loss: level 5, step 0.1 gives 1.5.
            return (float)Math.Min(r.MaxMultiplier, 1.0 + level * (double)r.Step);
        }

        private static bool ValidStep(float step)
        {
            return !float.IsNaN(step) && !float.IsInfinity(step) && step > 0f;
        }

        /// <summary>Conteúdo do arquivo de estado: linhas "level=" e "runs=".</summary>
        public static string Serialize(int level, int runs)
        {
            // Negatives are written as 0, so Parse never has to drop them.
            return "level=" + Math.Max(0, level).ToString(CultureInfo.InvariantCulture)
                + "\nruns=" + Math.Max(0, runs).ToString(CultureInfo.InvariantCulture) + "\n";
        }

        /// <summary>
        /// Lê o estado; linhas inválidas ou com valor negativo são ignoradas e os campos ausentes
        /// ficam em zero.
        /// </summary>
        public static void Parse(string text, out int level, out int runs)
        {
            level = 0;
            runs = 0;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Splitting only on '\n' still reads CRLF files, because Trim removes the '\r'.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // eq ≤ 0 rejects lines without '=' and lines with an empty key. Values that are
                // negative or not numbers are skipped.
                if (eq <= 0 || !int.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
                {
                    continue;
                }

                // Unknown keys are ignored. A repeated key takes the last valid value.
                switch (line.Substring(0, eq).Trim())
                {
                    case "level":
                        level = value;
                        break;
                    case "runs":
                        runs = value;
                        break;
                }
            }
        }

        /// <summary>Resumo da run em texto para o chat: resultado, notas, contagens e a mudança do diretor.</summary>
        public static string Summary(RunStats s, RunScoreResult score, int oldLevel, int newLevel, float newMultiplier)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // A run with zero seconds prints 0.0 minutes.
            double minutes = s.Seconds / 60.0;
            var text = new System.Text.StringBuilder();
            text.Append("<color=#e5c07b>SelriVo</color> ").Append(s.Won ? "vitória" : "derrota")
                .Append(" em ").Append(minutes.ToString("F1", inv)).Append(" min | nota ")
                .Append((score.Total * 100f).ToString("F0", inv)).Append("/100\n");
            text.Append("velocidade ").Append(Pct(score.Speed)).Append(" · sobrevivência ")
                .Append(Pct(score.Survival)).Append(" · dano sofrido ").Append(Pct(score.Damage))
                .Append(" · abates ").Append(Pct(score.Kills)).Append('\n');
            text.Append(s.Kills).Append(" abates, ").Append(s.Deaths).Append(" mortes, ")
                .Append(s.HealthBarsLost.ToString("F1", inv)).Append(" vidas de dano sofrido\n");
            // The word describes the direction of change, not the multiplier.
            string move = newLevel > oldLevel ? "sobe" : newLevel < oldLevel ? "desce" : "mantém";
            text.Append("Diretor ").Append(move).Append(": nível ").Append(oldLevel)
                .Append(" -> ").Append(newLevel).Append(" (orçamento de spawn x")
                .Append(newMultiplier.ToString("F2", inv)).Append(" na próxima run)");
            return text.ToString();
        }

        private static string Pct(float v)
        {
            return (v * 100f).ToString("F0", CultureInfo.InvariantCulture);
        }
    }
}
