using System.Collections.Generic;
using SelriVo.Core.Eligibility;

namespace SelriVo.Core.Pipeline
{
    /// <summary>Inputs for resolving one pickup, owner or recipient.</summary>
    public readonly struct PickupContext
    {
        public PickupContext(ItemKind kind, int count, int currentStack,
                             bool playerAlive, bool playerConnected, bool capExempt)
        {
            Kind = kind;
            Count = count;
            CurrentStack = currentStack;
            PlayerAlive = playerAlive;
            PlayerConnected = playerConnected;
            CapExempt = capExempt;
        }

        public ItemKind Kind { get; }
        public int Count { get; }
        public int CurrentStack { get; }
        public bool PlayerAlive { get; }
        public bool PlayerConnected { get; }
        public bool CapExempt { get; }
    }

    /// <summary>Policy options chosen in the config (multiplier defaults to x10, negative caps become 0).</summary>
    public readonly struct MultiplierRules
    {
        public const int DefaultMultiplier = 10;

        public MultiplierRules(int multiplier, bool includeLunar, bool includeVoid, int stackCap)
        {
            // Zero or negative falls back to x10.
            Multiplier = multiplier <= 0 ? DefaultMultiplier : multiplier;
            IncludeLunar = includeLunar;
            IncludeVoid = includeVoid;
            // Zero means no cap, so negative input also means no cap.
            StackCap = stackCap < 0 ? 0 : stackCap;
        }

        public int Multiplier { get; }
        public bool IncludeLunar { get; }
        public bool IncludeVoid { get; }
        public int StackCap { get; }
    }

    public static class MultiplierPipeline
    {
        /// <summary>True once a finite cap is reached.</summary>
        public static bool AtHardCap(int currentStack, MultiplierRules rules) =>
            rules.StackCap > 0 && currentStack >= rules.StackCap;

        /// <summary>
        /// Extra count to add for one grant. Never goes negative, never crosses the cap
        /// (unless exempt), and never pushes the stack past int.MaxValue.
        /// </summary>
        public static int Resolve(PickupContext ctx, MultiplierRules rules)
        {
            // Dead or disconnected players receive no extra.
            if (!ctx.PlayerAlive || !ctx.PlayerConnected) return 0;
            if (ctx.Count <= 0 || !EligibilityTable.IsEligible(ctx.Kind, rules)) return 0;

            // Multiply first, in 64-bit, so the int32 boundary is checked on the true product
            // rather than on (CurrentStack + extra) * multiplier computed from unchecked ints.
            long multiplied = (long)ctx.Count * rules.Multiplier;
            // The product is clamped so extra stays representable.
            if (multiplied > int.MaxValue) multiplied = int.MaxValue;
            // Extra excludes the picked-up count; x1 adds nothing.
            long extra = multiplied - ctx.Count;

            if (rules.StackCap > 0 && !ctx.CapExempt)
            {
                // Room counts the base grant as already held. E.g. cap 100, stack 95, count 1,
                // x10: room 4, so extra 4.
                long room = rules.StackCap - ((long)ctx.CurrentStack + ctx.Count);
                extra = System.Math.Min(extra, System.Math.Max(0L, room));
            }

            // Keeps stack + count + extra at most int.MaxValue even when cap-exempt.
            long intCap = int.MaxValue - ((long)ctx.CurrentStack + ctx.Count);
            return (int)System.Math.Max(0L, System.Math.Min(extra, intCap));
        }
    }

    /// <summary>A potential extra recipient of a duplicated share.</summary>
    public readonly struct Recipient
    {
        public Recipient(int currentStack, bool alive, bool connected)
        {
            CurrentStack = currentStack;
            Alive = alive;
            Connected = connected;
        }

        public int CurrentStack { get; }
        public bool Alive { get; }
        public bool Connected { get; }
    }

    /// <summary>
    /// Duplicates shareable items, with the multiplier applied, to connected living
    /// non-capped teammates. The loop guard is fromSharing.
    /// </summary>
    public static class SharingPipeline
    {
        public static int[] Resolve(PickupContext ctx, MultiplierRules rules,
                                    bool enabled, bool fromSharing,
                                    IReadOnlyList<Recipient> others)
        {
            // One slot per teammate in the same order; zero means that teammate gets nothing.
            var extras = new int[others.Count];
            // Grants made by sharing never share again, so copies cannot cascade.
            if (!enabled || fromSharing || ctx.Count <= 0 || !EligibilityTable.IsShareable(ctx.Kind))
                return extras;

            for (int i = 0; i < others.Count; i++)
            {
                var other = others[i];
                // Teammates already at the cap receive nothing at all, not even the base count.
                if (!other.Alive || !other.Connected || MultiplierPipeline.AtHardCap(other.CurrentStack, rules)) continue;

                int recipientExtra = MultiplierPipeline.Resolve(
                    new PickupContext(ctx.Kind, ctx.Count, other.CurrentStack, other.Alive, other.Connected, ctx.CapExempt),
                    rules);
                // Each teammate gets the base count plus an extra judged against their own stack.
                long total = (long)ctx.Count + recipientExtra;
                extras[i] = total > int.MaxValue ? int.MaxValue : (int)total;
            }

            return extras;
        }
    }
}
