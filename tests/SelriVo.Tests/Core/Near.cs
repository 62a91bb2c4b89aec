using Xunit;

namespace SelriVo.Tests.Core
{
    internal static class Near
    {
        // Float results are compared within a small tolerance.
        public static void Eq(double expected, double actual, double tol = 1e-4) =>
            Assert.InRange(actual, expected - tol, expected + tol);
    }
}
