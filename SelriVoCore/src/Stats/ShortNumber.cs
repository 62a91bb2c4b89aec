using System;
using System.Globalization;

namespace SelriVo.Core.Stats
{
    /// <summary>
    /// Número curto em pt-BR, com sufixos curtos e uma casa decimal no máximo: "2,3 mil",
    /// "12 mi", "4 tri". Abaixo de mil, o número arredondado sem casas.
    /// </summary>
    public static class ShortNumber
    {
        public static string Format(double value)
        {
            // Thresholds are checked on the absolute value, so negatives get the same suffixes
            // with their sign kept.
            double magnitude = value < 0d ? -value : value;
            // Steps is ordered from largest to smallest, so the first match is the biggest suffix
            // that fits.
            foreach (ValueTuple<double, string> step in Steps)
            {
                if (magnitude >= step.Item1)
                {
                    // The "0.#" format gives at most one decimal, dropped when it is zero: 2300
                    // gives "2,3 mil" and 12,000,000 gives "12 mi".
                    return (value / step.Item1).ToString("0.#", Pt) + step.Item2;
                }
            }

            // Below 1000 the value is rounded to an integer with no suffix.
            return value.ToString("0", Pt);
        }

        /// <summary>
        /// This is declared after Format but, as a static readonly field, is initialised before the
        /// first call.
        /// </summary>
        private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

        private static readonly ValueTuple<double, string>[] Steps = new[]
        {
            ValueTuple.Create(1e12, " tri"),
            ValueTuple.Create(1e9, " bi"),
            ValueTuple.Create(1e6, " mi"),
            ValueTuple.Create(1000d, " mil"),
        };
    }
}
