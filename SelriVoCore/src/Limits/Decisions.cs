/*
 * Defines three stacking modes; Off is zero, so it is the default.
 */
namespace SelriVo.Core.Limits
{
    public enum StackMode { Off, Clamp, Aggregate }
}
