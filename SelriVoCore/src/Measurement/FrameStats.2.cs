using System;

namespace SelriVo.Core.Measurement
{
    /// <summary>
    /// Estatística de tempo de quadro pura: média e percentil 95. O percentil ordena uma cópia
    /// das amostras a cada chamada: feito para medição, não para o hot path.
    /// </summary>
    public static class FrameStats
    {
        /// <summary>Média e p95 das <paramref name="count"/> primeiras amostras; zero sem amostras.</summary>
        public static void Compute(float[] samples, int count, float[] scratch, out float mean, out float p95)
        {
            // Zero samples give 0 for both outputs, and the arrays are not read.
            if (count <= 0)
            {
                mean = 0f;
                p95 = 0f;
                return;
            }

            double sum = 0.0;
            for (int i = 0; i < count; i++)
            {
                // The sum is kept in double so long runs of float samples don't lose precision.
                sum += samples[i];
            }

            mean = (float)(sum / count);
            // Sorting a copy in scratch keeps the caller's sample order intact.
            Array.Copy(samples, scratch, count);
            Array.Sort(scratch, 0, count);
            // This is the nearest-rank index: 20 samples give ceil(19) = 19, so the 19th smallest.
            int k = (int)Math.Ceiling(0.95 * count);
            p95 = scratch[k - 1];
        }
    }
}
