using System.Collections.Generic;
using SelriVo.Core.Eligibility;

namespace SelriVo.Core.Pipeline
{
    /// <summary>
    /// O que se sabe sobre a pegada de um item: categoria, quantas peças vieram, quantas o
    /// jogador já tem, se ele está vivo e conectado e se está isento do teto.
    /// </summary>
    public readonly struct PickupContext
    {
        public PickupContext(ItemKind kind, int count, int currentStack, bool playerAlive, bool playerConnected, bool capExempt)
        {
            Kind = kind;
            Count = count;
            CurrentStack = currentStack;
            PlayerAlive = playerAlive;
            PlayerConnected = playerConnected;
            CapExempt = capExempt;
        }

        public ItemKind Kind { get; }
        /// <summary>Quantidade recebida nesta pegada</summary>
        public int Count { get; }
        public int CurrentStack { get; }
        public bool PlayerAlive { get; }
        /// <summary>Jogador desconectado nunca ganha bônus</summary>
        public bool PlayerConnected { get; }
        public bool CapExempt { get; }
    }

    public readonly struct MultiplierRules
    {
        /// <summary>
        /// Multiplicador usado quando o valor configurado é zero ou negativo.
        /// </summary>
        public const int DefaultMultiplier = 10;

        public MultiplierRules(int multiplier, bool includeLunar, bool includeVoid, int stackCap)
        {
            // multiplier 0 ou negativo vira o padrão
            Multiplier = multiplier <= 0 ? DefaultMultiplier : multiplier;
            IncludeLunar = includeLunar;
            IncludeVoid = includeVoid;
            // cap 0 significa sem teto; negativo vira 0
            StackCap = stackCap < 0 ? 0 : stackCap;
        }

        public int Multiplier { get; }
        public bool IncludeLunar { get; }
        public bool IncludeVoid { get; }
        public int StackCap { get; }
    }

    public static class MultiplierPipeline
    {
        /// <summary>
        /// Se a contagem já está no teto (teto positivo e contagem igual ou acima dele).
        /// </summary>
        public static bool AtHardCap(int currentStack, MultiplierRules rules)
        {
            // A cap of 0 means no cap, so this is never true then.
            return rules.StackCap > 0 && currentStack >= rules.StackCap;
        }

        /// <summary>
        /// Unidades extras a conceder ao dono: a quantidade vezes o multiplicador menos a própria
        /// quantidade, limitada ao teto (salvo isenção) e a <see cref="int.MaxValue"/> na
        /// contagem final. Zero com o jogador morto ou desconectado, quantidade não positiva ou
        /// categoria não elegível.
        /// </summary>
        public static int Resolve(PickupContext ctx, MultiplierRules rules)
        {
            // Dead or disconnected players get nothing, before the count or category is even
            // looked at.
            if (!ctx.PlayerAlive || !ctx.PlayerConnected)
            {
                return 0;
            }

            if (ctx.Count <= 0 || !EligibilityTable.IsEligible(ctx.Kind, rules))
            {
                return 0;
            }

            // The 64-bit product cannot overflow even with both values near int.MaxValue.
            long multiplied = (long)ctx.Count * rules.Multiplier;
            if (multiplied > int.MaxValue)
            {
                multiplied = int.MaxValue;
            }

            // The bonus excludes the picked-up count itself: 3 items with multiplier 10 give 27
            // extra.
            long bonus = multiplied - ctx.Count;

            if (rules.StackCap > 0 && !ctx.CapExempt)
            {
                // Headroom counts the pickup as already added. Cap 50, stack 40, count 3 leaves 7,
                // so the bonus becomes 7.
                long headroom = rules.StackCap - ((long)ctx.CurrentStack + ctx.Count);
                // A negative headroom, when already past the cap, gives 0 rather than removing
                // items.
                bonus = System.Math.Min(bonus, System.Math.Max(0, headroom));
            }

            // a contagem final nunca passa de int.MaxValue
            long intRoom = int.MaxValue - ((long)ctx.CurrentStack + ctx.Count);
            // Taking the max with 0 also covers intRoom being negative when the current stack and
            // count already exceed int.MaxValue.
            return (int)System.Math.Max(0, System.Math.Min(bonus, intRoom));
        }
    }

    /// <summary>Outro jogador que pode receber a pegada compartilhada</summary>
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
        /// <summary>Jogador desconectado fica de fora do compartilhamento</summary>
        public bool Connected { get; }
    }

    public static class SharingPipeline
    {
        /// <summary>
        /// Compartilhamento de uma pegada: cada outro jogador vivo, conectado e abaixo do teto
        /// recebe a quantidade mais o extra que o multiplicador lhe daria. Nada é dado com o
        /// compartilhamento desligado, com a pegada vinda do próprio compartilhamento, com
        /// quantidade não positiva ou com categoria que não se compartilha.
        /// </summary>
        public static int[] Resolve(
            PickupContext ctx,
            MultiplierRules rules,
            bool enabled,
            bool fromSharing,
            IReadOnlyList<Recipient> others)
        {
            // The array is parallel to others: entries stay 0 for anyone skipped or when nothing
            // is shared.
            int[] bonus = new int[others.Count];
            // fromSharing stops a shared pickup from being shared again, which would cascade.
            if (!enabled || fromSharing || ctx.Count <= 0 || !EligibilityTable.IsShareable(ctx.Kind))
            {
                return bonus;
            }

            for (int i = 0; i < others.Count; i++)
            {
                Recipient r = others[i];
                // Recipients at the cap get nothing, not even the base count, unlike the owner.
                if (!r.Alive || !r.Connected || MultiplierPipeline.AtHardCap(r.CurrentStack, rules))
                {
                    continue;
                }

                // Each recipient runs the owner's rules against their own stack, so cap headroom
                // is per player. The cap exemption comes from the original pickup.
                int extra = MultiplierPipeline.Resolve(
                    new PickupContext(
                        ctx.Kind,
                        ctx.Count,
                        r.CurrentStack,
                        r.Alive,
                        r.Connected,
                        ctx.CapExempt),
                    rules);
                // The recipient receives the base count plus the extra, added in long and
                // saturated to int.
                long total = (long)ctx.Count + extra;
                bonus[i] = (int)(total > int.MaxValue ? int.MaxValue : total);
            }

            return bonus;
        }
    }
}
