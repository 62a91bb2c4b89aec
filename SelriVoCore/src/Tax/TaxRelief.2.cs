namespace SelriVo.Core.Tax
{
    /// <summary>
    /// Alívio do imposto: White, Green e Red abatidas reduzem o dano sofrido (20%, 30% e 50%, até
    /// 100% com as três) e aumentam o ouro recebido (10%, 20% e 30%).
    /// </summary>
    public static class TaxRelief
    {
        /// <summary>Por cento do dano sofrido retirado pela White.</summary>
        public const int WhitePercent = 20;

        /// <summary>Por cento do dano sofrido retirado pela Green.</summary>
        public const int GreenPercent = 30;

        /// <summary>Por cento do dano sofrido retirado pela Red.</summary>
        public const int RedPercent = 50;

        /// <summary>Por cento de ouro a mais pela White.</summary>
        public const int WhiteGoldPercent = 10;

        /// <summary>Por cento de ouro a mais pela Green.</summary>
        public const int GreenGoldPercent = 20;

        /// <summary>Por cento de ouro a mais pela Red.</summary>
        public const int RedGoldPercent = 30;

        /// <summary>
        /// Fração do dano recebido que sobra: 1 quando não há nenhuma, até 0 com White, Green e
        /// Red juntas.
        /// </summary>
        public static float Multiplier(bool white, bool green, bool red)
        {
            // Percentages add up, so all three pieces give 20 + 30 + 50 = 100 and the multiplier
            // reaches exactly 0. White plus Red gives 70, leaving 0.3 of the damage.
            int total = (white ? WhitePercent : 0) + (green ? GreenPercent : 0) + (red ? RedPercent : 0);
            // Float division keeps the fractional result; integer division would give 0 for any
            // total above zero.
            return (100 - total) / 100f;
        }

        /// <summary>
        /// Ouro com o bônus das peças somado ao valor, arredondado ao inteiro mais próximo e
        /// limitado a <see cref="uint.MaxValue"/>. Sem nenhuma peça ou com valor zero devolve o
        /// próprio valor.
        /// </summary>
        public static uint Gold(uint amount, bool white, bool green, bool red)
        {
            // Gold bonuses also add up, so all three pieces give 10 + 20 + 30 = 60, and the amount
            // is multiplied by 1.6.
            int total = (white ? WhiteGoldPercent : 0) + (green ? GreenGoldPercent : 0) + (red ? RedGoldPercent : 0);
            // Returning early keeps the value exact when there is no bonus, and skips the 64-bit
            // arithmetic.
            if (total == 0 || amount == 0)
            {
                return amount;
            }

            // The 64-bit product cannot overflow for any uint amount times 160. Adding 50 before
            // dividing by 100 rounds half up: 15 gold with White gives (15 × 110 + 50) / 100 = 17.
            ulong value = ((ulong)amount * (uint)(100 + total) + 50UL) / 100UL;
            // Saturates instead of wrapping when the bonus pushes a large amount past uint range.
            return value <= uint.MaxValue ? (uint)value : uint.MaxValue;
        }
    }
}
