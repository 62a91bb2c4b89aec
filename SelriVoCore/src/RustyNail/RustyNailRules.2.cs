namespace SelriVo.Core.RustyNail
{
    /// <summary>
    /// Regras do Prego Enferrujado: chance por camada de marcar o alvo (até 100%), dano da marca,
    /// sangramento, explosão opcional e o teto de marcas ativas.
    /// </summary>
    public static class RustyNailRules
    {
        /// <summary>White: 2 por cento mais 0,1 por camada extra.</summary>
        public const float ChanceBase = 2f;

        /// <summary>Por cento somado a cada camada extra da White.</summary>
        public const float ChancePerStack = 0.1f;

        /// <summary>Void: 2 por cento mais 0,5 por camada extra.</summary>
        public const float VoidChancePerStack = 0.5f;

        /// <summary>White: 10 por cento do dano do acerto mais 0,1 por camada extra.</summary>
        public const float NailBase = 0.1f;

        /// <summary>Multiplicador do dano da marca por camada extra da White.</summary>
        public const float NailPerStack = 0.001f;

        /// <summary>Void: 10 por cento do dano do acerto mais 0,5 por camada extra.</summary>
        public const float VoidNailPerStack = 0.005f;

        /// <summary>Duração do sangramento, em segundos.</summary>
        public const float BleedDuration = 3f;

        /// <summary>Duração da marca, em segundos.</summary>
        public const float MarkDuration = 3f;

        /// <summary>Dano causado ao final do sangramento: 250 por cento.</summary>
        public const float DetonationCoefficient = 2.5f;

        /// <summary>Explosão opcional da detonação: 150 por cento mais 50 por camada extra.</summary>
        public const float BurstBase = 1.5f;

        /// <summary>Multiplicador da explosão por camada extra.</summary>
        public const float BurstPerStack = 0.5f;

        /// <summary>Raio da explosão opcional.</summary>
        public const float BurstRadius = 12f;

        /// <summary>Teto de marcas ativas ao mesmo tempo.</summary>
        public const int MaxActiveMarks = 200;

        /// <summary>Chance em por cento para a contagem, até 100; zero sem camada.</summary>
        public static float ChancePercent(int stacks, float perStack)
        {
            // The chance is zero below one stack; the first stack gives the 2% base.
            if (stacks <= 0)
            {
                return 0f;
            }

            // With the Void per-stack value, 197 stacks give 2 + 0.5 × 196 = 100, the cap.
            float chance = ChanceBase + perStack * (stacks - 1);
            return chance < 100f ? chance : 100f;
        }

        /// <summary>Multiplicador do dano da marca para a contagem; zero sem camada.</summary>
        public static float NailCoefficient(int stacks, float perStack)
        {
            // The nail coefficient has no cap: 11 White stacks give 0.1 + 0.001 × 10 = 0.11.
            return stacks <= 0 ? 0f : NailBase + perStack * (stacks - 1);
        }

        /// <summary>Multiplicador da explosão opcional para a contagem; zero sem camada.</summary>
        public static float BurstCoefficient(int stacks)
        {
            // 3 stacks give 1.5 + 0.5 × 2 = 2.5.
            return stacks <= 0 ? 0f : BurstBase + BurstPerStack * (stacks - 1);
        }

        /// <summary>Se a marca ainda pode levar a doença a outro monstro, dada a sua geração.</summary>
        public static bool CanSpread(int generation, int maxChain)
        {
            // The test is strict: with maxChain 2, generations 0 and 1 spread and generation 2
            // does not.
            return generation < maxChain;
        }
    }
}
