using System;

namespace Alsaren.ProcessUnits.DisplayLib.IQSampleInterpolation
{
    /// <summary>
    /// The four source indices and the four bicubic (Catmull-Rom) weights of every target sample
    /// of a vector resampled from one sample count to another. The ends of the source are
    /// aligned with the ends of the target, and indices past either end repeat the end sample.
    /// </summary>
    public class BicubicCache
    {
        public int SourceSamples { get; private set; }

        public int TargetSamples { get; private set; }

        public IdxCoeff[] Coefficients { get; private set; } = Array.Empty<IdxCoeff>();

        /// <summary>
        /// Rebuilds the table when either sample count changed. Example: 4 samples to 7 puts
        /// target 1 at source 0.5, with weights -0.0625, 0.5625, 0.5625, -0.0625 on 0, 0, 1, 2.
        /// </summary>
        public void Update(int sourceSamples, int targetSamples)
        {
            if (sourceSamples == SourceSamples && targetSamples == TargetSamples)
                return;
            SourceSamples = sourceSamples;
            TargetSamples = targetSamples;
            var coefficients = new IdxCoeff[Math.Max(0, targetSamples)];
            double step = targetSamples > 1 ? (sourceSamples - 1) / (double)(targetSamples - 1) : 0;
            for (int i = 0; i < coefficients.Length; i++)
            {
                double x = i * step;
                int k = (int)Math.Floor(x);
                double t = x - k;
                coefficients[i] = new IdxCoeff
                {
                    Idx0 = Clamp(k - 1),
                    Idx1 = Clamp(k),
                    Idx2 = Clamp(k + 1),
                    Idx3 = Clamp(k + 2),
                    W0 = (float)(((-0.5 * t + 1.0) * t - 0.5) * t),
                    W1 = (float)((1.5 * t - 2.5) * t * t + 1.0),
                    W2 = (float)(((-1.5 * t + 2.0) * t + 0.5) * t),
                    W3 = (float)((0.5 * t - 0.5) * t * t),
                };
            }
            Coefficients = coefficients;
        }

        private int Clamp(int index)
        {
            return Math.Max(0, Math.Min(SourceSamples - 1, index));
        }
    }
}
