namespace SelriVo.Core.Limits
{
    public enum StackMode { Off, Clamp, Aggregate }

    /// <summary>
    /// Limit caps stack counts; Apply maps a raw stack to its allowed value.
    /// </summary>
    public interface IStackPolicy
    {
        int Limit { get; }
        int Apply(int stack);
    }
}
