/*
 * Mutable struct holding a window's start, count and pending damage; each copy changes
 * independently.
 */
namespace SelriVo.Core.Limits
{
    public struct BudgetWindow
    {
        public float Start;
        public int Count;
        public float PendingDamage;
    }
}
