/*
 * ProcData holds the state and buffers for one Doppler trace, and Reset zeroes them. SpectrumCache
 * stores fixed-length byte rows in a buffer of m_Vectors rows. Each time the buffer fills, it
 * estimates a low noise level (the mean of all cached values) and a high noise level (the mean of
 * the values above the low level), and blends both into running levels. CalcNoiseLevel maps a
 * sensitivity setting to a multiplier, re-estimates from the partly filled buffer when either
 * level is at most 5, and sets a gain. GetLowNoise and GetHighNoise return the stored levels times
 * that multiplier and gain, and Push resets the gain to 1.
 */
using System;


namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp
{
    class ProcData
    {
        public int StartPos { get; set; }
        public int EndPos { get; set; }
        public int Baseline { get; set; }
        public int Vectors { get; set; }
        public int DrawWidth { get; set; }
        public bool Valid { get; set; }
        public IntPtr[] DopplerData;        // 为了绘制边界，高度需要大一点
        public double[] DopplerTimeData;    // 回波容器
        public int[] StartPos2;  //二次划波起始范围
        public int[] EndPos2;    //二次划波结束范围

        public void Reset()
        {

            StartPos = 0;
            EndPos = 0;
            DrawWidth = 0;
            Baseline = 0;
            Vectors = 0;
            Valid = false;
            // Array.Resize to length zero leaves empty arrays, even when a field was null, so
            // later code sees Length 0 rather than null.
            Array.Resize(ref DopplerData, 0);
            Array.Resize(ref DopplerTimeData, 0);
            Array.Resize(ref StartPos2, 0);
            Array.Resize(ref EndPos2, 0);
        }
    }

    class SpectrumCache
    {
        public readonly DopTraceDispImpl _visualizer;
        private int m_Samples;
        private int m_Vectors;
        private int[] m_DataCache;
        private int m_CurIndex;
        private double m_NoiseLow;
        private double m_NoiseHigh;
        private double m_SumMean;
        private bool m_Init;
        /// <summary>
        /// Weight of the newest estimate: with an old level of 10 and a new estimate of 20, the
        /// blend is 20*0.7 + 10*0.3 = 17.
        /// </summary>
        private const double m_NoiseUpdateCoef = 0.7;

        //噪声强度缩放
        private double m_noiseThreshldGain = 1;
        //灵敏度
        private double m_sensitivity = 1; 
        private double m_senLevel = 50;
        private readonly double m_MaxSenLevel = 80; // 灵敏度最大(灵敏度设置界面设置)
        private readonly double m_MinSenLevel = 20; // 灵敏度最小(灵敏度设置界面设置)
        private readonly double m_MaxSensitivity = 0.8;
        /// <summary>
        /// Min is 1.2 and Max is 0.8, so the mapping falls: a higher level gives a smaller
        /// multiplier and so lower thresholds.
        /// </summary>
        private readonly double m_MinSensitivity = 1.2;

        public SpectrumCache(int samples, int vectors)
        {
            m_Samples = samples;
            m_Vectors = vectors;
            m_CurIndex = 0;
            m_SumMean = 0;
            m_NoiseLow = m_NoiseHigh = 0;
            m_Init = false;
            m_DataCache = new int[m_Samples * m_Vectors];
            // This returns early because m_senLevel is already 50, but the mapped value for 50 is
            // 1.0 anyway, so m_sensitivity = 1 agrees with it.
            calcSensitivity(m_senLevel);
        }

        // 根据灵敏度的配置计算噪声阈值的放大值
        private void calcSensitivity(double senlevel)
        {
            // The absolute value is clamped to [20, 80]: -90 becomes 80 and 10 becomes 20.
            double cursenlevel = Math.Min(Math.Max(Math.Abs(senlevel), m_MinSenLevel), m_MaxSenLevel);

            // An unchanged level skips the recomputation.
            if (Math.Abs(cursenlevel - m_senLevel) < 0.000001) return;

            m_senLevel = cursenlevel;
            // senlevel([20, 80])--->sensitivity([0.8, 1.2])
            // 1. 计算斜率： k = (0.8 - 1.2) /(80 - 20) = -0.006667
            // 2. 计算y轴的截距： b = 0.8 - k * 80 = 1.3333333
            // 3. y = kx + b = -0.006667 x + 1.33333
            double k = (m_MaxSensitivity - m_MinSensitivity) / (m_MaxSenLevel - m_MinSenLevel);
            double b = m_MaxSensitivity - k * m_MaxSenLevel;
            m_sensitivity = k * Math.Abs(m_senLevel) + b;
        }

        private void Estimate(ref double noiseL, ref double noiseH)
        {
            // m_SumMean adds up one row mean per row, so dividing by m_Vectors gives the mean of
            // the whole full buffer.
            noiseL = m_SumMean / m_Vectors;
            noiseH = 0;

            int count = 0;
            for (int i = 0; i < m_Samples * m_Vectors; i++)
            {
                if (m_DataCache[i] > noiseL)
                {
                    noiseH = noiseH + m_DataCache[i];
                    count++;
                }
            }

            // When no value exceeds the low level, the high level equals the low level.
            noiseH = count > 0 ? noiseH / count : noiseL;
        }

        public void Resize(int samples, int vectors)
        {
            m_DataCache = null;
            m_Samples = samples;
            m_Vectors = vectors;
            m_CurIndex = 0;
            m_SumMean = 0;
            m_NoiseLow = m_NoiseHigh = 0;
            m_Init = false;
            // Resize discards the cached rows and the noise state; the next estimate starts from
            // an empty buffer.
            m_DataCache = new int[m_Samples * m_Vectors];
        }

        public void Clear()
        {


            // The buffer contents stay, but with the index at 0 CalcNoiseLevel scans no rows until
            // new ones are pushed.
            m_CurIndex = 0;
            m_SumMean = 0;
            m_NoiseLow = m_NoiseHigh = 0;
            m_Init = false;
        }

        public bool BeInit()
        {
            return m_Init;
        }

        public int GetSample()
        {
            return m_Samples;
        }

        public double GetLowNoise()
        {
            return m_NoiseLow * m_sensitivity * m_noiseThreshldGain;
        }

        public double GetHighNoise()
        {
            return m_NoiseHigh * m_sensitivity * m_noiseThreshldGain;
        }

        public unsafe void Push(byte* data, int samples)
        {
            // Any gain set by CalcNoiseLevel lasts only until the next row arrives.
            m_noiseThreshldGain = 1;

            // A row of any other length is ignored completely and does not advance the index.
            if (samples == m_Samples)
            {
                double sum = 0;
                for (int i = 0; i < samples; i++)
                {
                    m_DataCache[m_CurIndex * m_Samples + i] = data[i];
                    sum += data[i];
                }

                m_SumMean += sum / m_Samples;
                m_CurIndex = m_CurIndex + 1;
                if (m_CurIndex == m_Vectors)
                {
                    m_CurIndex = 0;

                    double lown = 0;
                    double highn = 0;
                    Estimate(ref lown, ref highn);
                    m_SumMean = 0;

                    // A zero low level means there is no earlier estimate, so the first full
                    // buffer is taken directly.
                    if (m_NoiseLow > 0)
                    {
                        m_NoiseLow = lown * m_NoiseUpdateCoef + m_NoiseLow * (1.0 - m_NoiseUpdateCoef);
                        m_NoiseHigh = highn * m_NoiseUpdateCoef + m_NoiseHigh * (1.0 - m_NoiseUpdateCoef);
                    }
                    else
                    {
                        m_NoiseLow = lown;
                        m_NoiseHigh = highn;
                    }
                }
            }
        }

        public void CalcNoiseLevel(double sen)
        {
            m_noiseThreshldGain = 1;
            calcSensitivity(sen);
            // This fallback estimates from only the first m_CurIndex rows, the rows pushed since
            // the last full buffer.
            if (m_NoiseLow <= 5 || m_NoiseHigh <= 5)
            {
                m_NoiseHigh = 0;
                m_NoiseLow = 0;
                if (m_CurIndex > 0)
                    m_NoiseLow = m_SumMean / m_CurIndex;

                m_NoiseHigh = 0;
                int count = 0;
                for (int i = 0; i < m_Samples * m_CurIndex; i++)
                {
                    if (m_DataCache[i] > m_NoiseLow)
                    {
                        m_NoiseHigh += m_DataCache[i];
                        count++;
                    }
                }

                if (count > 0)
                    m_NoiseHigh /= count;
                else
                    m_NoiseHigh = 0;

                // Both levels are raised 10% and floored at 5, so m_NoiseLow is at least 5 below
                // and the logarithms stay positive.
                m_NoiseLow = Math.Max(m_NoiseLow * 1.1, 5);
                m_NoiseHigh = Math.Max(m_NoiseHigh * 1.1, 5);
            }
            double value = 1;
            double difVal = 0;
            if (m_NoiseLow > 1)
                difVal = (m_NoiseHigh - m_NoiseLow) / m_NoiseLow * Math.Log10(m_NoiseLow) / Math.Log10(2d);
            if (difVal < 0.9 || m_NoiseHigh - m_NoiseLow < 6)
            {
                // For narrow noise the gain is log(255)/log(low), at least 1.7: a low level of 5
                // gives about 3.44.
                value = Math.Max(1 * Math.Log10(255) / Math.Log10(m_NoiseLow), 1.7);
            }
            else if (difVal > 2 && m_NoiseHigh / m_NoiseLow > 2)
            {
                // A wide spread narrows the stored levels themselves, and the gain stays 1.
                m_NoiseLow *= 1.2;
                m_NoiseHigh *= 0.8;
            }
            m_noiseThreshldGain = value;
        }
    }
}
