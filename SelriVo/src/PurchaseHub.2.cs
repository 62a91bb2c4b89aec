using System;
using RoR2;

namespace SelriVo;

/// <summary>
/// Único <c>PurchaseInteraction.onPurchaseGlobalServer</c> que o mod mantém: um fan-out
/// com rebind por campo, no padrão do <see cref="MoneyHub"/>. Cada mecanismo fica
/// isolado no seu campo, e o evento só fica assinado enquanto houver assinante.
/// </summary>
internal static class PurchaseHub
{
    private static Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> _bazaar;
    private static Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> _spend;
    private static Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> _tax;
    private static bool _hooked;

    public static void SetBazaar(Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> f) { _bazaar = f; Sync(); }
    public static void SetSpend(Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> f) { _spend = f; Sync(); }
    public static void SetTax(Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> f) { _tax = f; Sync(); }

    /// <summary>
    /// This follows the MoneyHub pattern: the event is subscribed and unsubscribed only when the
    /// "any subscriber" state changes, so the handler is never attached twice.
    /// </summary>
    private static void Sync()
    {
        var needed = _bazaar != null || _spend != null || _tax != null;
        if (needed == _hooked)
        {
            return;
        }
        if (needed)
        {
            PurchaseInteraction.onPurchaseGlobalServer += OnPurchase;
        }
        else
        {
            PurchaseInteraction.onPurchaseGlobalServer -= OnPurchase;
        }
        _hooked = needed;
    }

    /// <summary>
    /// Subscribers run in a fixed order: bazaar, then spend, then tax. All three share the same
    /// results object, so changes made by an earlier one are visible to the later ones.
    /// </summary>
    private static void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
    {
        // Subscribers-irmãos, chamados em sequência com o mesmo contexto.
        _bazaar?.Invoke(ctx, results);
        _spend?.Invoke(ctx, results);
        _tax?.Invoke(ctx, results);
    }
}
