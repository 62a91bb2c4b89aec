/*
 * Computes the mean and 95th-percentile value of the first count samples, sorting a copy in the
 * caller's scratch array so samples keeps its order.
 */
using System;

namespace SelriVo.Core.Measurement
{
    /// <summary>Average + 95th percentile of a rolling sample window (no allocations).</summary>
    public static class FrameStats
    {
        public static void Compute(float[] samples, int count, float[] scratch,
                                   out float mean, out float p95)
        {
            if (count <= 0) { mean = 0f; p95 = 0f; return; }
            double sum = 0;
            for (int i = 0; i < count; i++) sum += samples[i];
            mean = (float)(sum / count);
            Array.Copy(samples, scratch, count);
            Array.Sort(scratch, 0, count);
            // Nearest-rank index: count 10 gives ceil(9.5) - 1 = 9, the largest of ten, and count
            // 1 gives 0.
            int index = (int)Math.Ceiling(0.95 * count) - 1;
            p95 = scratch[index];
        }
    }
}
