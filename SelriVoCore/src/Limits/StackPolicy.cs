using System;

namespace SelriVo.Core.Limits
{
    /// <summary>Política de teto do inventário</summary>
    public interface IStackPolicy
    {
        /// <summary>Teto do inventário</summary>
        int Limit { get; }

        /// <summary>Contagem depois de aplicar o teto</summary>
        int Apply(int stack);
    }

    /// <summary>
    /// Fábrica das políticas de teto: sem teto ou com teto fixo.
    /// </summary>
    public static class StackPolicy
    {
        // Política sem teto: a contagem passa intacta.
        public static readonly IStackPolicy Off = new OffPolicy();

        /// <summary>Política do modo: sem teto em Off, senão teto em <paramref name="limit"/>.</summary>
        public static IStackPolicy Create(StackMode mode, int limit)
        {
            // Any mode other than Off uses a clamp.
            return mode == StackMode.Off ? Off : Clamp(limit);
        }

        private sealed class OffPolicy : IStackPolicy
        {
            public int Limit
            {
                // Reports int.MaxValue as the limit, so callers can compare against it without a
                // special case.
                get { return int.MaxValue; }
            }

            public int Apply(int stack)
            {
                // Even negative counts are returned unchanged here, unlike ClampPolicy.
                return stack;
            }
        }

        // Política com teto; o limite é no mínimo um.
        public static IStackPolicy Clamp(int limit)
        {
            // Limits of zero or below become 1, so a clamp never empties the inventory.
            return new ClampPolicy(Math.Max(1, limit));
        }

        private sealed class ClampPolicy : IStackPolicy
        {
            private readonly int _limit;

            public ClampPolicy(int limit)
            {
                _limit = limit;
            }

            public int Limit
            {
                get { return _limit; }
            }

            public int Apply(int stack)
            {
                // Negative counts become 0.
                if (stack < 0)
                {
                    return 0;
                }

                return stack > _limit ? _limit : stack;
            }
        }
    }
}
