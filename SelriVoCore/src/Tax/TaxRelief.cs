/*
 * Tier-based adjustments: Multiplier shrinks a cost by the summed relief percents, and Gold raises
 * a gold amount by a separate set of summed percents.
 */
namespace SelriVo.Core.Tax
{
    /// <summary>Item-tier relief on costs and on gold.</summary>
    public static class TaxRelief
    {
        public const int WhitePercent = 20;
        public const int GreenPercent = 30;
        public const int RedPercent = 50;
        public const int WhiteGoldPercent = 10;
        public const int GreenGoldPercent = 20;
        public const int RedGoldPercent = 30;

        public static float Multiplier(bool white, bool green, bool red)
        {
            int relief = (white ? WhitePercent : 0) + (green ? GreenPercent : 0) + (red ? RedPercent : 0);
            // White only gives 0.8; all three tiers sum to 100 and give 0.
            return (100 - relief) / 100f;
        }

        /// <summary>Raises a gold amount by the combined relief percent, rounded and saturated.</summary>
        public static uint Gold(uint amount, bool white, bool green, bool red)
        {
            int percent = (white ? WhiteGoldPercent : 0) + (green ? GreenGoldPercent : 0) + (red ? RedGoldPercent : 0);
            if (percent == 0 || amount == 0) return amount;
            // Rounds to nearest with halves up: 7 gold at 160% is (1120 + 50) / 100 = 11. The
            // ulong math cannot overflow before the clamp.
            ulong value = ((ulong)amount * (ulong)(100 + percent) + 50) / 100;
            return value <= uint.MaxValue ? (uint)value : uint.MaxValue;
        }
    }
}
