using System;
using RoR2;

namespace SelriVo
{
    /// <summary>
    /// The one hook into the game's purchase flow. Each feature registers
    /// its callback here; the single subscription is attached only while
    /// any callback is set, and callbacks run in a fixed order.
    /// </summary>
    internal static class PurchaseHub
    {
        /// <summary>
        /// There is one slot per feature. A setter replaces that slot's callback, and null clears
        /// it.
        /// </summary>
        private static Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> _bazaar;
        private static Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> _spend;
        private static Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> _tax;
        private static bool _hooked;

        public static void SetBazaar(Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> f) { _bazaar = f; Sync(); }
        public static void SetSpend(Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> f) { _spend = f; Sync(); }
        public static void SetTax(Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> f) { _tax = f; Sync(); }

        private static void Sync()
        {
            bool on = _bazaar != null || _spend != null || _tax != null;
            // This prevents adding the handler twice, which would run every callback twice per
            // purchase.
            if (on == _hooked)
            {
                return;
            }
            if (on)
            {
                PurchaseInteraction.onPurchaseGlobalServer += OnPurchase;
            }
            else
            {
                PurchaseInteraction.onPurchaseGlobalServer -= OnPurchase;
            }
            _hooked = on;
        }

        /// <summary>
        /// The order is always bazaar, spend, tax, whatever order they were registered in. All
        /// three get the same ctx and results, and an exception stops the later ones.
        /// </summary>
        private static void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
        {
            _bazaar?.Invoke(ctx, results);
            _spend?.Invoke(ctx, results);
            _tax?.Invoke(ctx, results);
        }
    }
}
