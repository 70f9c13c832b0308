/*
 * Estimates, for each spectral line held as bytes in unmanaged memory, how far the signal reaches
 * above and below a baseline index and where its intensity-weighted mean lies, returning both
 * scaled through a span factor. CalcNoise runs first for a block of lines. Depending on the
 * detector type set through SetTraceDetectorType, it either feeds the lines into a spectrum cache
 * to refresh the low and high noise fields, or writes a noise level for each line and an edge
 * ratio. AboveEnvelope, BelowEnvelope and BothEnvelope then route to a positive or negative
 * envelope routine. For types 1 and 2 that routine finds the edge as the knee of the cumulative
 * intensity curve (the point farthest from its chord); other types use a threshold scan with
 * run-length rules. The knee-based routines check their result against the noise fields and keep
 * the last positions for each side in fields, so successive calls on one instance depend on each
 * other.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.DataBuffers;
using DataType = System.Double;
using Alsaren.DataManager.Data;
using Alsaren.Models.Base;

using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp
{
    /// <summary>
    /// Its fields carry the latest noise levels, the previous edge positions for each side, the
    /// edge ratio and the sector flag from call to call, so each result depends on earlier calls
    /// made on the same instance.
    /// </summary>
    class AutoDopTraceProcess
    {
        #region 全域

        //For PW Noise Inspection
        private int _lineCounter = 0;
        /// <summary>
        /// Count of leading span samples kept for the knee search in the type-1 routines, as
        /// returned by LocateReversePosition; the sector branch of LocateCoarseMaxVel also reads
        /// it.
        /// </summary>
        private int _reverseOccur = 0;
        /// <summary>
        /// Lower bound applied to every noise level the legacy CalcNoise path writes into
        /// noiseLevel.
        /// </summary>
        private readonly int _noiseMin = 20;
        /// <summary>
        /// The legacy noise value is _noiseLogCoefA times the corrected mean raised to 1/_noisePow,
        /// that is 20 times its square root; a corrected mean of 25 gives 100.
        /// </summary>
        private readonly double _noiseLogCoefA = 20.0;
        private readonly double _noisePow = 2.0;
        /// <summary>
        /// These three constants shape the offset Xavg that CalcNoise subtracts from the window
        /// mean before taking the square root; the steps are traced there.
        /// </summary>
        private readonly double _noiseOffsetA = 4.2;
        private readonly double _noiseOffsetB = 1.0;
        private readonly double _noiseOffsetRatio = 3;
        private readonly int _noiseTest = 0;
        /// <summary>
        /// 1/32 of the line, at least 4, is the run of above-noise samples the legacy envelopes
        /// hold back before accepting an edge; 256 samples give N = 8.
        /// </summary>
        private readonly double _signalLengthRatio = 0.03125;
        /// <summary>
        /// The legacy envelopes stop once this fraction of the line passes with no accepted sample
        /// and the scan is beyond 70% of the span; the larger gap applies until the first
        /// acceptance. For 256 samples they give 171 and 64.
        /// </summary>
        private readonly double _signalBlankRatioInit = 0.667;
        private readonly double _signalBlankRatioNormal = 0.25;
        /// <summary>
        /// Factor applied to the noise threshold right after a legacy envelope accepts a sample;
        /// the legacy CalcNoise path sets it to 1.0 or 0.5.
        /// </summary>
        private double _edgeRatio = 0.5;
        /// <summary>
        /// Only ever assigned true, so once a sector probe is seen it stays set for the instance.
        /// It quarters the noise check in CorrectMaxMinVelPos and turns on the slope-change search
        /// in LocateCoarseMaxVel.
        /// </summary>
        private bool _isSector = false;
        #endregion
        private ArrayList result = new ArrayList();

        //Peak分析用
        private readonly double _ValidToAllRatioThresh = 0.6;
        // PW_Z分析判斷用 add 2022.12.05
        private int s_PW_TRACE_METHOD2 = 1;
        #region Parameters
        /// <summary>
        /// Starting value for the largest-distance searches, so only distances strictly beyond zero
        /// can be picked.
        /// </summary>
        private readonly double s_DistanceThreshold = 0.0;
        /// <summary>
        /// Scales s_NoiseLow and s_NoiseHigh in the validity checks of CorrectMaxMinVelPos and both
        /// Adjust2 helpers.
        /// </summary>
        private readonly double s_NoiseThresh1 = 1.0;
     
        /// <summary>
        /// t值校正
        /// </summary>
        private readonly double s_NoiseThresh2 = 1.0;
        /// <summary>
        /// Fraction of the deepest smoothed distance that raw distances must reach for
        /// LocateCoarseMaxVel to extend its maximum outward; each CalcNoise call sets it to 1.0.
        /// </summary>
        private double s_MaxDistanceRatio = 0.9;
        /// <summary>
        /// Previous max and min positions for the positive side, -1 until the first
        /// CorrectMaxMinVelPos call for that side; they let a weak line reuse the last stored edge.
        /// The negative side has its own pair.
        /// </summary>
        private int s_prePosMaxVelPos = -1;
        private int s_prePosMinVelPos = -1;
        private int s_preNegMaxVelPos = -1;
        private int s_preNegMinVelPos = -1;
        /// <summary>
        /// Set from the spectrum cache by CalcNoise when the detector type is above zero; the
        /// legacy path leaves them as they are.
        /// </summary>
        private double s_NoiseHigh = 0.0;
        private double s_NoiseLow = 0.0;
        #endregion

        public AutoDopTraceProcess()
        {
        }

        /// <summary>
        /// Value 1 selects the cumulative-knee envelopes, 2 the variant with peak suppression, and
        /// anything else the legacy threshold scan; CalcNoise takes its spectrum-cache path for any
        /// value above zero.
        /// </summary>
        public void SetTraceDetectorType(int flg)
        {
            s_PW_TRACE_METHOD2 = flg;
        }

        /// <summary>
        /// Uses the positive routine normally and the negative one when invert is set. vmean
        /// receives that routine's intensity-weighted mean, and its intensity total is discarded.
        /// </summary>
        public int AboveEnvelope(int baseline, 
            int dbaseline, double noise, int samples, bool invert, 
            IntPtr vec_pointer, out int vmean, double VSpan)
        {
            int sumSpecter;
            if (invert)
                return NegativeEnvelope(baseline, 
                    dbaseline, noise, samples, invert, vec_pointer, out vmean, out sumSpecter, VSpan);
            else
                return PositiveEnvelope(baseline, 
                    dbaseline, noise, samples, invert, vec_pointer, out vmean, out sumSpecter, VSpan);
        }

        /// <summary>
        /// Mirror of AboveEnvelope: invert swaps which routine supplies the side below the
        /// baseline.
        /// </summary>
        public int BelowEnvelope(int baseline, 
            int dbaseline, double noise, int samples, bool invert, 
            IntPtr vec_pointer, out int vmean, double VSpan)
        {
            int sumSpecter;
            if (invert)
                return PositiveEnvelope(baseline, 
                    dbaseline, noise, samples, invert, vec_pointer, out vmean, out sumSpecter, VSpan);
            else
                return NegativeEnvelope(baseline,
                    dbaseline, noise, samples, invert, vec_pointer, out vmean, out sumSpecter, VSpan);
        }

        /// <summary>
        /// Runs both routines and keeps the side whose edge lies farther from the baseline,
        /// together with that side's vmean.
        /// </summary>
        public int BothEnvelope(int baseline, 
            int dbaseline, double noise, int samples, bool invert, 
            IntPtr vec_pointer, out int vmean, double VSpan)
        {
            int sumSpecter1;
            int vmean1;
            int vmean2;
            int sumSpecter2;
            // Both routines always run, so with detector types 1 and 2 each updates its own side's
            // previous positions, even though only one result is returned.
            int specter1 = PositiveEnvelope(baseline, 
                dbaseline, noise, samples, invert, vec_pointer, out vmean1, out sumSpecter1, VSpan);
            int specter2R = NegativeEnvelope(baseline, 
                dbaseline, noise, samples, invert, vec_pointer, out vmean2, out sumSpecter2, VSpan);
            // The positive routine scans toward lower indices and the negative toward higher ones,
            // so each difference measures distance from the baseline. For baseline 50, specter1 30
            // and specter2R 65, the positive side wins 20 to 15; a tie keeps the negative side.
            bool rvalue = (baseline - specter1) > (specter2R - baseline);
            if (rvalue)
                vmean = vmean1;
            else
                vmean = vmean2;
            return rvalue ? specter1 : specter2R;
        }
#region CalcMax and Min
        /// <summary>
        /// Returns the smallest Y in polyLine[start..end], end included, that lies below baseline,
        /// with the index of its first occurrence in accindex. With none, it returns baseline and
        /// accindex is start. When start or end is out of range, it returns baseline before
        /// accindex is touched.
        /// </summary>
        public int CalcMaxAbove(int start, int end, IVector3D[] polyLine, int baseline, ref int accindex)
        {
            if (start < 0 || end > polyLine.Length)
                return baseline;
            int rvalue = baseline;
            accindex = start;
            // A reversed range also returns baseline, but accindex has already been set to start.
            if (end < start)
                return baseline;
            for (int i = start; i <= end; i++)
                if (polyLine[i].Y < rvalue)
                {
                    rvalue = polyLine[i].Y;
                    accindex = i;
                }
            return rvalue;
        }

        /// <summary>
        /// Counterpart of CalcMaxAbove: the largest Y above baseline in the inclusive range, with
        /// the same fallbacks.
        /// </summary>
        public int CalcMaxBelow(int start, int end, IVector3D[] polyLine, int baseline, ref int accindex)
        {
            if (start < 0 || end > polyLine.Length)
                return baseline;
            int rvalue = baseline;
            accindex = start;
            if (end < start)
                return baseline;
            for (int i = start; i <= end; i++)
                if (polyLine[i].Y > rvalue)
                {
                    rvalue = polyLine[i].Y;
                    accindex = i;
                }
            return rvalue;
        }

        /// <summary>
        /// The search starts from 0 rather than baseline, so it returns the largest positive Y in
        /// the range, or 0 when none is positive; baseline comes back only from the range checks.
        /// For Y values 5, 9, 7 it returns 9 at the middle index.
        /// </summary>
        public int CalcMinAbove(int start, int end, IVector3D[] polyLine, int baseline, ref int accindex)
        {
            if (start < 0 || end > polyLine.Length)
                return baseline;
            int rvalue = 0;
            accindex = start;
            if (end < start)
                return baseline;
            for (int i = start; i <= end; i++)
                if (polyLine[i].Y > rvalue)
                {
                    rvalue = polyLine[i].Y;
                    accindex = i;
                }
            return rvalue;
        }

        /// <summary>
        /// Seeded from polyLine[start], so it returns the smallest Y in the range and accindex
        /// holds the first index of that minimum. Both range checks run before any element is read.
        /// </summary>
        public int CalcMinBelow(int start, int end, IVector3D[] polyLine, int baseline, ref int accindex)
        {
            if (start < 0 || end > polyLine.Length)
                return baseline;
            if (end < start)
                return baseline;
            int rvalue = polyLine[start].Y;
            accindex = start;
            for (int i = start; i <= end; i++)
                if (polyLine[i].Y < rvalue)
                {
                    rvalue = polyLine[i].Y;
                    accindex = i;
                }
            return rvalue;
        }
#endregion
#region Noise Searching and Noise Parameters
        /// <summary>
        /// Lines are looked up in noiseCache in order while lookups succeed; from the first miss
        /// on, every later line is computed. With detector type above zero, the computed lines go
        /// into _specCache and the low and high noise fields are refreshed. Otherwise noiseLevel[k]
        /// receives a level for every line and _edgeRatio is updated.
        /// </summary>
        internal void CalcNoise(
            IntPtr[] data, int samples, int vectors, 
            int baseline, double[] noiseLevel, int sensitivity, 
            RingBuffer2WithAddress noiseCache, SpectrumCache _specCache)
        {
            // Set on every call, so after any CalcNoise the extension threshold in
            // LocateCoarseMaxVel equals the deepest smoothed distance, or 0.5 if that is larger.
            s_MaxDistanceRatio = 1.0;
            // The cache is resized whenever the line length differs from the one it holds.
            if (_specCache.GetSample() != samples)
                _specCache.Resize(samples, 1000);
            // The legacy window skips 5% of the line on each side of the baseline and covers the
            // rest, wrapping past the end. For 256 samples and baseline 200, measureWin is 12 and
            // specWin 232. The window then runs over 212–255 and 0–187.
            int measureWin = (int)(samples * 0.05);
            int specWin = samples - 2 * measureWin;
            if (specWin < 1) specWin = 1;
            int testStart = baseline  + measureWin;
            // One subtraction is enough when baseline lies within [0, samples).
            if (!(testStart < samples))
                testStart -= samples;
            int testEnd = testStart + specWin;
            // bcontinue gates the cache lookups below; once any line misses, it stays false for
            // the remaining lines.
            bool bcontinue = noiseCache.SearchAndMoveHead(data[0]); //Fix "PW-N2 修改1 20190620.pdf": 避免noise cache 不同心意喔"
#region Special Noise Calc Method: Method2
            // Spectrum-cache path, taken for types 1 and 2 and any other value above zero;
            // noiseLevel is not written here.
            if (s_PW_TRACE_METHOD2 > 0)
            {
                for (int k = 0; k < vectors; k++)
                {
                    IntPtr matrix = data[k];
                    // A cache hit skips the line entirely; the average it returns is not used on
                    // this path.
                    if (bcontinue && noiseCache.CheckOverwrapAndGetAvg(matrix, out double noise))
                         continue;  // Speed up
                    bcontinue = false;
                    unsafe
                    {
                        _specCache.Push((byte*)matrix.ToPointer(), samples);
                    }
                }
                // The sign of sensitivity is dropped here, unlike in the legacy path.
                _specCache.CalcNoiseLevel(Math.Abs(sensitivity));
                s_NoiseLow = _specCache.GetLowNoise();
                s_NoiseHigh = _specCache.GetHighNoise();
            }
            #endregion
#region 既有Noise計算
            else
            {
                // Positive sensitivity counts double; negative sensitivity counts as given. Levels
                // over 100 get the adjusted value added, and lower ones are scaled by (100 + sens)
                // percent. With sensitivity 10, a noise of 50 becomes 60 and a noise of 150
                // becomes 170. Results below _noiseMin are raised to it.
                int sens = sensitivity;
                if (sens > 0) sens = 2 * sens;
                double edgeRatioSum = 0.0;
                for (int k = 0; k < vectors; k++)
                {
                    IntPtr matrix = data[k];
                    // A cached line reuses the noise value the cache returns, through the same
                    // sensitivity rule.
                    if (bcontinue && noiseCache.CheckOverwrapAndGetAvg(matrix, out double noise))
                    {
                        int noiseV;
                        if (noise > 100)
                            noiseV = (int)(noise + (100 * sens) / 100.0 + 0.5);
                        else
                            noiseV = (int)(noise * (100 + sens) / 100.0 + 0.5);
                        if (noiseV < _noiseMin)
                            noiseV = _noiseMin;
                        noiseLevel[k] = noiseV;
                        continue;  // Speed up
                    }
                    bcontinue = false;
                    unsafe
                    {
                        // First pass: the sum and peak over the window give the mean and the
                        // mean-to-peak ratio, which is averaged later into _edgeRatio.
                        long sum = 0;
                        int max = 0;
                        int i1;
                        //Compute
                        int i2;
                        for (i1 = testStart, i2 = testStart; i1 < testEnd; i1++, i2++)
                        {
                            if (!(i2 < samples))
                                i2 -= samples;
                            int sig = ((byte*)matrix.ToPointer())[i2];
                            sum += sig;
                            if (sig > max)
                                max = sig;
                        }
                        double mean = (double)sum / (double)specWin;
                        double peakRatio = (double)mean / (double)max;
                        edgeRatioSum += peakRatio;
                        // Second pass: subSum totals how far samples exceed the mean and cntCmd
                        // counts them. cmdmean then divides that excess by the number of samples
                        // at or below the mean.
                        double subSum = 0.0;
                        int cntCmd = 0;
                        for (i1 = testStart, i2 = testStart; i1 < testEnd; i1++, i2++)
                        {
                            if (!(i2 < samples))
                                i2 -= samples;
                            int sig = ((byte*)matrix.ToPointer())[i2];
                            double subdata = sig - mean;
                            if (subdata > 0)
                            { subSum += subdata; cntCmd++; }
                        }
                        double cmdmean = subSum / (specWin - cntCmd);
                        double subMean = mean - cmdmean;
                        // Xavg1 = 4.2·sqrt(mean − cmdmean) + 1. When cmdmean is under 3·Xavg1, the
                        // offset becomes 1.5·(cmdmean − Xavg1), clamped at zero. For mean 30 and
                        // cmdmean 5, Xavg1 = 22 and the offset is −25.5, which is clamped to 0, so
                        // the mean stays 30.
                        double Xavg1;
                        if (subMean > 0)
                            Xavg1 = _noiseOffsetA * Math.Sqrt(subMean) + _noiseOffsetB;
                        else
                            Xavg1 = _noiseOffsetB;
                        double Xavg;
                        if (cmdmean < _noiseOffsetRatio * Xavg1)
                            Xavg = _noiseOffsetRatio * (cmdmean - Xavg1) / (_noiseOffsetRatio - 1.0);
                        else
                            Xavg = cmdmean;
                        if (Xavg < 0)
                            Xavg = 0.0;
                        // The corrected mean maps to 20·sqrt(mean), so 30 gives about 109.5; a
                        // non-positive mean gives 0.
                        mean = mean - Xavg;
                        double noiseValue;
                        if (mean > 0)
                            noiseValue = _noiseLogCoefA * Math.Pow(mean, 1 / _noisePow);
                        else
                            noiseValue = 0.0;
                        // The value is stored against this line's address, and the level written
                        // comes from noiseCache.GetAvg() after the add, not from noiseValue alone.
                        noiseCache.Add(noiseValue, matrix);
                        int noiseLevel0;
                        if (noiseCache.GetAvg() > 100)
                            noiseLevel0 = (int)(noiseCache.GetAvg() + (100 * sens) / 100.0 + 0.5);
                        else
                            noiseLevel0 = (int)(noiseCache.GetAvg() * (100 + sens) / 100.0 + 0.5);
                        if (_noiseTest != 0)
                        {
                            _lineCounter++;
                            if (_lineCounter > 200 || _noiseTest > 1)
                            {
                                if (_lineCounter > 220)
                                    _lineCounter = 0;//Breakpoint
                            }
                        }
                        if (noiseLevel0 < _noiseMin)
                            noiseLevel0 = _noiseMin;
                        noiseLevel[k] = noiseLevel0;
                    }
                }
                // When line means average above 30% of their peaks, the legacy envelopes keep the
                // full noise threshold after an acceptance; otherwise it is halved.
                double edgeRatioAvg = edgeRatioSum / vectors;
                if (edgeRatioAvg > 0.3)
                    _edgeRatio = 1.0;
                else
                    _edgeRatio = 0.5;
            }
            #endregion 
        }
#endregion
#region Envelop Above and Below Baseline
        /// <summary>
        /// For detector types 1 and 2 this dispatches; otherwise it scans from the baseline toward
        /// lower indices down to a, wrapping indices below zero to the end of the line. It returns
        /// the last accepted sample as Y. vmean is the intensity-weighted mean of the accepted Y
        /// values.
        /// </summary>
        private unsafe int PositiveEnvelope(int baseline, 
            int dbaseline, double noise, int samples, bool invert, IntPtr vecPointer, out int vmean, out int sumSpecter, double vSpan)
        {
            if (s_PW_TRACE_METHOD2 == 1)
            {
                return PositiveEnvelope2(baseline, dbaseline, noise, samples, invert, vecPointer, out vmean, out sumSpecter, vSpan); 
            }
            else if (s_PW_TRACE_METHOD2 == 2)
            {
                return PositiveEnvelope3(baseline, dbaseline, noise, samples, invert, vecPointer, out vmean, out sumSpecter, vSpan);
            }
            // rvalue stays baseline, and vmean falls back to baseline, when no sample is accepted.
            int rvalue = baseline;
            int a;
            double vmeanSum = 0;
            sumSpecter = 0;
            // For 256 samples, dbaseline 100 and vSpan 1, a is baseline − 100 normally and
            // baseline − 155 when inverted.
            if (invert)
                a = baseline - (int)((samples - dbaseline - 1) * vSpan + 0.5);
            else
                a = baseline - (int)(dbaseline * vSpan + 0.5);
            int e = 0;
            int consecutive = 0;
            double smean = 0;
            int sum = 0;
            int i = baseline;
            int B = (int)(samples * _signalBlankRatioInit + 0.5);
            int BNormal = (int)(samples * _signalBlankRatioNormal + 0.5);
            int pixelsInEdge = B;
            // For baseline 200 and a = 100, regionEnd = 200 − 101·0.7, truncated to 129.
            int regionEnd = (int)(baseline - (baseline - a + 1) * (1.0 - 0.3));
            // N samples of a run are held back before any is accepted, or NHalf while within a
            // quarter line of the baseline.
            int N = (int)(samples * _signalLengthRatio + 0.5);
            if (N < 4) N = 4;
            int NHalf = N / 2;
            double noise2 = noise;
            int maxevelope = 0;
            // The scan stops early only beyond regionEnd, once more than pixelsInEdge samples have
            // passed since the last accepted one; that allowance shrinks from B to BNormal after
            // the first acceptance.
            for (int k = baseline; k >= a; k--)
            {
                //add 2020/11/11 為了避免rejection 造成曲線亂分叉
                if ((i - k > pixelsInEdge) && regionEnd > k)
                {
                    break;
                }
                int kk = k;
                if (k < 0) kk = samples + k;
                int vecValue = ((byte*)vecPointer.ToPointer())[kk];
                if (vecValue > maxevelope)
                {
                    maxevelope = vecValue;
                }
                if (vecValue > noise2)
                {
                    int Y = 0;
                    // Y rounds |k|/vSpan half up and restores the sign of k: k = −10 with vSpan 2
                    // gives −5, and k = 0 stays 0. The unwrapped k is used, so wrapped samples
                    // give negative Y.
                    if (k != 0)
                        Y = (int)(Math.Floor(Math.Abs((double)k) / vSpan + 0.5) * k / Math.Abs((double)k));
                    int nLimit;
                    if ((baseline - k) > (samples / 4))
                        nLimit = N;
                    else
                        nLimit = NHalf; //如果一半之後有出現弱訊號, 則強訊號還是無效, 在此假設是尖峰效應; 從baseline接近一半才可能是假象
                    // Until the run exceeds nLimit, samples are only accumulated; after that, each
                    // above-noise sample is accepted and the held-back totals join the weighted
                    // sums with it. With N = 8, far from the baseline, the ninth consecutive
                    // sample is the first accepted. e is not reset on acceptance, so the rest of
                    // that run is accepted sample by sample.
                    if (e++ < nLimit)
                    {
                        smean += Y * vecValue;
                        sum += vecValue;
                        continue;
                    }
                    rvalue = Y;
                    vmeanSum += rvalue * vecValue + smean;
                    sumSpecter += (vecValue + sum);
                    smean = 0;
                    sum = 0;
                    i = k;
                    pixelsInEdge = BNormal;
                    // After an acceptance, the threshold drops to noise·_edgeRatio until a
                    // below-threshold sample restores it.
                    noise2 = noise * _edgeRatio;
                }
                else
                {
                    // A sample at or below the threshold ends the run and discards the held-back
                    // totals, so bursts no longer than nLimit never move the edge.
                    e = 0;
                    consecutive = 0;
                    smean = 0;
                    sum = 0;
                    noise2 = noise;
                }
            }
            // Rounded intensity-weighted mean of the accepted Y values, including the held-back
            // samples with their own Y.
            vmean = (sumSpecter == 0) ? baseline : (int)Math.Floor(vmeanSum / (double)sumSpecter + 0.5);
            return rvalue;
        }
        /// <summary>
        /// Mirror of PositiveEnvelope: the scan runs from the baseline toward higher indices up to
        /// a, and indices at or past samples wrap to the start. dbaseline and its complement trade
        /// roles with invert.
        /// </summary>
        private unsafe int NegativeEnvelope(int baseline, 
            int dbaseline, double noise, int samples, bool invert, IntPtr vec_pointer, out int vmean, out int sumSpecter, double VSpan)
        {
            if (s_PW_TRACE_METHOD2 == 1)
            {
                return NegativeEnvelope2(baseline, dbaseline, noise, samples, invert, vec_pointer, out vmean, out sumSpecter,VSpan);
            }
            else if (s_PW_TRACE_METHOD2 == 2)  
            {
                return NegativeEnvelope3(baseline, dbaseline, noise, samples, invert, vec_pointer, out vmean, out sumSpecter, VSpan);
            }

            int rvalue = baseline;
            int a;
            double vmeanSum = 0;
            sumSpecter = 0;
            if (invert)
                a = baseline + (int)(dbaseline * VSpan + 0.5);
            else
                a = baseline + (int)((samples - dbaseline - 1) * VSpan + 0.5);
            int e = 0;
            int consecutive = 0;
            double smean = 0;
            int sum = 0;
            int i = baseline;
            int B = (int)(samples * _signalBlankRatioInit + 0.5);
            int BNormal = (int)(samples * _signalBlankRatioNormal + 0.5);
            int pixelsInEdge = B;
            // regionEnd lies 70% of the way from the baseline to a, on the high side.
            int regionEnd = (int)(baseline + (a - baseline + 1) * (1.0 - 0.3));
            int N = (int)(samples * _signalLengthRatio + 0.5);
            if (N < 4) N = 4;
            int NHalf = N / 2;
            double noise2 = noise;
            int maxevelope = 0;
            for (int k = baseline; k <= a; k++)
            {
                //add 2020/11/11 為了避免rejection 造成曲線亂分叉
                if ((k - i > pixelsInEdge) && regionEnd < k)
                {
                    break;
                }
                int kk = k;
                if (!(k < samples)) kk = k - samples;
                int vecValue = ((byte*)vec_pointer.ToPointer())[kk];
                if (vecValue > maxevelope)
                {
                    maxevelope = vecValue;
                }
                if (vecValue > noise2)
                {
                    int Y = 0;
                    // Same rounding as the positive side, applied to the unwrapped k.
                    if (k != 0)
                        Y = (int)(Math.Floor(Math.Abs((double)k) / VSpan + 0.5) * k / Math.Abs((double)k));
                    int nLimit;
                    if ((k - baseline) > (samples / 4))
                        nLimit = N;
                    else
                        nLimit = NHalf;
                    if (e++ < nLimit)
                    {
                        smean += Y * vecValue;
                        sum += vecValue;
                        continue;
                    }
                    rvalue = Y;
                    vmeanSum += rvalue * vecValue + smean;
                    sumSpecter += vecValue + sum;
                    smean = 0;
                    sum = 0;
                    i = k;
                    pixelsInEdge = BNormal;
                    noise2 = noise * _edgeRatio;
                }
                else
                {
                    e = 0;
                    consecutive = 0;
                    smean = 0;
                    sum = 0;
                    noise2 = noise;
                }
            }
            vmean = (sumSpecter == 0) ? baseline : (int)Math.Floor(vmeanSum / (double)sumSpecter + 0.5);
            return rvalue;
        }
#endregion
     
#region 新寬度追蹤方法（Trace Method2 add by 2022.12）
        /// <summary>
        /// Type-1 envelope. The e samples from the baseline outward to a go into srcArray, with
        /// index 0 at the baseline. After trailing samples are trimmed, the coarse maximum is the
        /// running-sum point farthest above its chord, refined toward the baseline. The minimum is
        /// the point farthest below the chord before it. CorrectMaxMinVelPos checks both against
        /// the noise fields and the previous positive-side result, and the maximum and centroid are
        /// then converted through vSpan.
        /// </summary>
        private unsafe int PositiveEnvelope2(int baseline, int dbaseline, double noise, int samples, bool invert, IntPtr vecPointer, out int vmean, out int sumSpecter, double vSpan)
        {
            //New 2022.12.05
            int a;
            sumSpecter = 0;

            if (invert)
                a = baseline - (int)((samples - dbaseline - 1) * vSpan + 0.5);
            else
                a = baseline - (int)(dbaseline * vSpan + 0.5);

            // The line is copied once, so later reads, including wrapped ones, use a managed
            // array.
            byte[] lineSignal = new byte[samples];
            for (int i = 0; i < samples; i++)
            {
                lineSignal[i] = ((byte*)vecPointer.ToPointer())[i];
            }
          
            int e = baseline - a + 1;
            byte[] srcArray = new byte[e];
            double[] xidx = new double[e];
            int t = 0;
            for (int k = baseline; k >= a; k--)
            {
                int kk = k;
                if (k <= 0)
                    kk = samples + k - 1;
                srcArray[t] = lineSignal[kk];
                // The index is taken before ++t, so xidx holds 1-based positions: xidx[0] = 1,
                // xidx[1] = 2 and so on.
                xidx[t] = ++t;
            }

            // reverseSum totals samples just beyond a, outside the span, for
            // LocateReversePosition. It takes six samples, doubled, when dbaseline equals 121, and
            // otherwise up to ten, stopping above index −128; negative indices wrap.
            int reverseSum = 0;
            if(dbaseline == 121)
            {
                for (int i = a; i >= (a - 5); i--)
                {
                    int ii = i;
                    if (i < 0)
                        ii = samples + i;
                    reverseSum += lineSignal[ii];
                }
                reverseSum *= 2;
            }
            else
            {
                for (int i = a; (i >= (a - 9))&& (i > -128); i--)
                {
                    int ii = i;
                    if (i < 0)
                        ii = samples + i;
                    reverseSum += lineSignal[ii];
                }
            }

            // The probe family is read on every call, and a case-insensitive match on SECTOR sets
            // _isSector.
            var probeManager = ServiceManager.Instance.GetService<IProbeManager>();
            var probeType = probeManager?.ActiveVisualProbe?.TypeInfo?.FamilyName;
            if (probeType != null && probeType.ToUpper().Equals("SECTOR"))
            {
                _isSector = true;
            }
            // Only the first _reverseOccur span samples enter the knee search, and data_m holds
            // their running sum.
            _reverseOccur = LocateReversePosition(srcArray, reverseSum);

            var data = new DataType[_reverseOccur];
            var data_m = new DataType[_reverseOccur];
            var sqrV = 0.0;
            for (int j = 0; j < _reverseOccur; j++)
            {
                sqrV += srcArray[j];
                data_m[j] = sqrV;
            }

            // Signed distance of each running-sum point from the chord through its first and last
            // points. It is negative where the curve lies above the chord, as when strong signal
            // near the baseline gives way to noise.
            CalcDistance(data, data_m, xidx);

            // −1 means no smoothed point lies above the chord; the maximum then falls back to the
            // last trimmed index.
            int maxVelPos = LocateCoarseMaxVel(data);
            var min_value = 0.0;
            if (maxVelPos >= 0)
                min_value = data[maxVelPos];
            else
                maxVelPos = data.Length - 1;

            // Moves the maximum toward the baseline to the outer end of the first run of three
            // samples above the noise, or to 0 when there is no such run.
            LocateFineMaxVel(ref maxVelPos, srcArray);

            // Only indices before the refined maximum are searched.
            int minVelPos = LocateCoarseMinVel(maxVelPos, data);
            // Reads and then overwrites the positive-side previous positions.
            CorrectMaxMinVelPos(ref maxVelPos, ref minVelPos, ref s_prePosMaxVelPos, ref s_prePosMinVelPos, data, srcArray, lineSignal);
            
            vmean = minVelPos;
            sumSpecter = 0;
            double vmeanSum2 = 0;
            for (int k = minVelPos; k <= maxVelPos; k++)
            {
                sumSpecter += srcArray[k];
                vmeanSum2 += (k * srcArray[k]);
            }
            // vmean is the intensity-weighted centroid index of [minVelPos, maxVelPos]. For
            // example, values 10, 30 and 20 at indices 2, 3 and 4 give 170 / 60 + 0.5, truncated
            // to 3. A zero total keeps minVelPos as the centroid index.
            vmean = (sumSpecter == 0) ? minVelPos : (int)(vmeanSum2 / sumSpecter + 0.5);
            // Converts the maximum index by subtracting index·vSpan, rounded, from the baseline,
            // then dividing by vSpan with sign-keeping half-up rounding. For baseline 128, index
            // 40 and vSpan 1.5: 128 − 60 = 68, then 45.
            a = baseline - (int)(maxVelPos * vSpan + 0.5);
            if (a != 0)
                a = (int)(Math.Floor(Math.Abs((double)a) / vSpan + 0.5) * a / Math.Abs((double)a));
            // The centroid index goes through the same conversion.
            vmean = baseline - (int)(vmean * vSpan + 0.5);
            if (vmean != 0)
                vmean = (int)(Math.Floor(Math.Abs((double)vmean) / vSpan + 0.5) * vmean / Math.Abs((double)vmean));
            return a;

        }
        /// <summary>
        /// Mirror of PositiveEnvelope2 toward higher indices. Indices at or past samples wrap to
        /// the start, and CorrectMaxMinVelPos uses the negative-side previous positions.
        /// </summary>
        private unsafe int NegativeEnvelope2(int baseline, int dbaseline, double noise, int samples, bool invert, IntPtr vec_pointer, out int vmean, out int sumSpecter, double VSpan)
        {
            sumSpecter = 0;
            int a;
            if (invert)
                a = baseline + (int)(dbaseline * VSpan + 0.5);
            else
                a = baseline + (int)((samples - dbaseline - 1) * VSpan + 0.5);

            byte[] lineSignal = new byte[samples];
            for (int i = 0; i < samples; i++)
            {
                lineSignal[i] = ((byte*)vec_pointer.ToPointer())[i];
            }

            int e = a- baseline  + 1;
            byte[] srcArray = new byte[e];
            double[] xidx = new double[e];
            int t = 0;
            for (int k = baseline; k <= a; k++)
            {
                int kk = k;
                if (!(k < samples)) kk = k - samples;
                srcArray[t] = lineSignal[kk];
                xidx[t] = ++t;
            }

            int reverseSum = 0;
            // Samples from a upward are summed without wrapping and stop at the line end: five,
            // doubled, when dbaseline equals 6, and otherwise up to ten.
            if (dbaseline == 6)
            {
                for (int i = a; i <= (a + 4) && i < samples; i++)
                {
                    reverseSum += lineSignal[i];
                }
                reverseSum *= 2;
            }
            else
            {
                for (int i = a; i <= (a + 9) && i < samples; i++)
                {
                    reverseSum += lineSignal[i];
                }
            }

            var probeManager = ServiceManager.Instance.GetService<IProbeManager>();
            var probeType = probeManager?.ActiveVisualProbe?.TypeInfo?.FamilyName;
            if (probeType != null && probeType.ToUpper().Equals("SECTOR"))
            {
                _isSector = true;
            }
            _reverseOccur = LocateReversePosition(srcArray, reverseSum);

            var data = new DataType[_reverseOccur];
            var data_m = new DataType[_reverseOccur];
            var sqrV = 0.0;
            for (int j = 0; j < _reverseOccur; j++)
            {
                sqrV += srcArray[j];
                data_m[j] = sqrV;
            }

            CalcDistance(data, data_m, xidx);

            int maxVelPos = LocateCoarseMaxVel(data);
            var min_value = 0.0;
            if (maxVelPos >= 0)
                min_value = data[maxVelPos];
            else
                maxVelPos = data.Length - 1;

            LocateFineMaxVel(ref maxVelPos, srcArray);

            int minVelPos = LocateCoarseMinVel(maxVelPos, data);
            CorrectMaxMinVelPos(ref maxVelPos, ref minVelPos, ref s_preNegMaxVelPos, ref s_preNegMinVelPos, data, srcArray, lineSignal);
            vmean = minVelPos;
            sumSpecter = 0;
            double vmeanSum2 = 0;
            for (int k = minVelPos; k <= maxVelPos; k++)
            {
                sumSpecter += srcArray[k];
                vmeanSum2 += (k * srcArray[k]);
            }
            vmean = (sumSpecter == 0) ? minVelPos : (int)(vmeanSum2 / sumSpecter + 0.5);
            // The maximum index is added to the baseline, then rounded through VSpan as on the
            // positive side.
            a = baseline + (int)(maxVelPos * VSpan + 0.5);
            if (a != 0)
                a = (int)(Math.Floor(Math.Abs((double)a) / VSpan + 0.5) * a / Math.Abs((double)a));
            vmean = baseline + (int)(vmean * VSpan + 0.5);
            if (vmean != 0)
                vmean = (int)(Math.Floor(Math.Abs((double)vmean) / VSpan + 0.5) * vmean / Math.Abs((double)vmean));
            return a;
        }
#endregion
#region 新寬度追蹤方法 第二方法
        /// <summary>
        /// Type-2 envelope. A first knee search over the whole span, with no trimming, gives the
        /// minimum and a first maximum. Peaks are then found on a smoothed copy, and samples past a
        /// chosen peak, or between early peaks, are pushed down toward noise before a second knee
        /// search may reset the maximum. Which branch runs depends on whether signal is still
        /// strong near the end of a span extended by peoffset. Checking, centroid and conversion
        /// follow PositiveEnvelope2.
        /// </summary>
        private unsafe int PositiveEnvelope3(int baseline, int dbaseline, double noise, int samples, bool invert, IntPtr vecPointer, out int vmean, out int sumSpecter, double vSpan)
        {
            //New 2022.12.05
            int a, a_1;
            sumSpecter = 0;
            int peoffset = 4;
            // a_1 ends the span used for the knee search. a lies peoffset lines beyond it when not
            // inverted and peoffset lines nearer when inverted, both scaled by vSpan.
            if (invert)
            {
                a_1 = baseline - (int)((samples - dbaseline - 1) * vSpan + 0.5);
                a = baseline - (int)((samples - (dbaseline+ peoffset) - 1) * vSpan + 0.5);
            }
                
            else
            {
                a_1 = baseline - (int)(dbaseline * vSpan + 0.5);
                a = baseline - (int)((dbaseline + peoffset) * vSpan + 0.5);
            }

            int i = baseline;
            int B = (int)(samples * _signalBlankRatioInit + 0.5);
            int BNormal = (int)(samples * _signalBlankRatioNormal + 0.5);
            int pixelsInEdge = B;
            int regionEnd1 = (int)(baseline - (baseline - a_1 + 1) * (1.0 - 0.3));

            byte[] lineSignal = new byte[samples];
            for (int i1 = 0; i1 < samples; i1++)
            {
                lineSignal[i1] = ((byte*)vecPointer.ToPointer())[i1];
            }

            int e = baseline - a_1 + 1;
            byte[] srcArray = new byte[e];
            double[] data = new double[e];
            double[] xidx = new double[e];
            double Sum = 0;
            int t = 0;
            int u = 0;
            // srcArray holds the span from the baseline outward and data holds its running sum,
            // both indexed from the baseline.
            for (int k = baseline; k >= a_1; k--)
            {
                int kk = k;
                if (k < 0)
                    kk = samples + k;
                int bi = lineSignal[kk];
                Sum += bi;
                srcArray[t] = (byte)bi;
                data[u] = Sum;
                xidx[t] = ++t;
                u++;
            }
            //Noise avg
            var noiseAvg = 0;
            // noiseAvg is the integer mean of the span. noiseAvg2 below is the integer mean of the
            // samples outside it, read from the baseline in the other direction with wrapping.
            for (var i1 = 0; i1 < e; i1++)
            {
                noiseAvg += srcArray[i1];
            }
            noiseAvg = noiseAvg / e;
            int e2 = samples - e + 1;
            byte[] srcArray2 = new byte[e2];
            t = 0;
            for (int k = baseline; k < (samples + a_1); k++)
            {
                int kk = k;
                if (!(k < samples)) kk = k - samples;
                int bi = lineSignal[kk];
                srcArray2[t] = (byte)bi;
                t++;
            }
            //Noise avg2
            var noiseAvg2 = 0;
            for (var i1 = 0; i1 < (samples - e); i1++)
            {
                noiseAvg2 += srcArray2[i1];
            }
            noiseAvg2 = noiseAvg2 / (samples - e);

            // This call works in place: the chord is fixed before the loop, and each element is
            // read before it is overwritten. From here on, data holds distances, not sums.
            CalcDistance(data, data, xidx);
            int maxVelPos = LocateCoarseMaxVel(data);
            var min_value = 0.0;
            if (maxVelPos >= 0)
                min_value = data[maxVelPos];
            else
                maxVelPos = data.Length - 1;

            LocateFineMaxVel(ref maxVelPos, srcArray);

            int minVelPos = LocateCoarseMinVel(maxVelPos, data);
            // STDEV rewrites srcArray in place and its return value is not needed. The coarse
            // positions above come from raw samples, while the copies below and the final centroid
            // use the cleaned ones.
            STDEV(srcArray);

            // Separate copies, so the suppression in either branch leaves srcArray untouched for
            // CorrectMaxMinVelPos and the centroid.
            byte[] cpydata = new byte[e];
            byte[] arr = new byte[e];   //確保後面增幅不影響(！不乾淨)
            for (int j = 0; j < srcArray.Length; j++)
            {
                cpydata[j] = srcArray[j];
                arr[j] = srcArray[j];
            }
            int e1 = baseline- a + 1;
            byte[] srcArray1 = new byte[e1];
            int t1 = 0;
            for (int k = baseline; k >= a; k--)
            {
                int kk = k;
                if (k < 0)
                    kk = samples + k;
                int bi = lineSignal[kk];
                srcArray1[t1] = (byte)bi;
                t1++;
            }

            // pksbegin sums four samples near the far end of the extended span. Its default sits
            // just below 4·s_NoiseLow, so spans of seven or fewer samples always take the else
            // branch.
            var pksbegin = (int)(4.0 * s_NoiseLow - 1.0);
            if (e1 > 7)
            {
                pksbegin = srcArray1[e1 - 6] + srcArray1[e1 - 5] + srcArray1[e1 - 4] +
                    srcArray1[e1 - 3];
            }
            // Strong far-end signal: smooth with a 12-sample trailing window, find peaks above
            // s_NoiseLow + 1, and flatten the samples past a chosen peak. SmoothData throws
            // ArgumentException when the span has fewer than 12 samples.
            if (pksbegin > 4.0 * s_NoiseLow)
            {
                var t_Data = SmoothData(cpydata, 12);
                var accpks = FindPeaks(t_Data, s_NoiseLow + 1.0);
                // With no peaks, two indices near the end of the extended span are used; a single
                // peak in the outer half is replaced by index 2.
                if (accpks == null || accpks.Count ==0)
                {
                    accpks.Add(e1 - 2);
                    accpks.Add(e1 - 1);
                }
                else if (accpks.Count == 1 && accpks[0] > (e / 2))
                {
                    accpks[0] = 2;
                }
                // test1 sums the first six samples. Its default sits just above 6·s_NoiseLow, so a
                // span of six or fewer fails the weak-start test.
                var test1 =(int)(6.0 * s_NoiseLow + 1.0);
                if (e > 6)
                {
                    test1 = cpydata[0] + cpydata[1] + cpydata[2] + cpydata[3] +
                    cpydata[4] + cpydata[5];
                }
                var acc1peak = 1;
                // When the span is quieter on average than the rest of the line and its start is
                // weak, suppression begins at index 1; otherwise it begins at the last peak.
                if ((noiseAvg < noiseAvg2) && (test1 < 6.0 * s_NoiseLow))
                {
                    acc1peak = 1;
                }
                else
                {
                    acc1peak =accpks[accpks.Count - 1];
                }
            
                // From acc1peak up to, but not including, the last sample, values above s_NoiseLow
                // become half of it, truncated to a byte. This keeps signal past that peak out of
                // the second knee search.
                var max4 = cpydata.Length;
                for (int j = acc1peak; j < max4 - 1; j++)
                {
                    if (cpydata[j] > s_NoiseLow)
                        cpydata[j] = (byte)(s_NoiseLow / 2.0);

                }

                // Second knee search on the suppressed copy, with the same 1-based positions and
                // the same inward refinement.
                var lxtraceData = new double[e];
                var lxdata = new double[e];
                var lxxidx = new double[e];
                var valuesum = 0.0;
                var valuesum1 = 0;
                for (int n = 0; n < e; n++)
                {
                    var acji = n;
                    var accji = cpydata[acji];
                    valuesum += accji;
                    lxtraceData[valuesum1] = valuesum;
                    lxxidx[valuesum1] = valuesum1 = valuesum1 + 1;
                }

                CalcDistance(lxdata, lxtraceData, lxxidx);

                maxVelPos = LocateCoarseMaxVel(lxdata);
                min_value = 0.0;
                if (maxVelPos >= 0)
                    min_value = lxdata[maxVelPos];
                else
                    maxVelPos = lxdata.Length - 1;

                LocateFineMaxVel(ref maxVelPos, cpydata);
            }
            else
            {
                // Otherwise, smooth with a 6-sample window and find peaks above the midpoint of
                // the two noise levels.
                var t_0_Data = SmoothData(arr, 6);
                var accpks_0 = FindPeaks(t_0_Data, (s_NoiseLow + s_NoiseHigh) / 2.0);

                // With no peaks, indices 1 and 2 are used, which still gives the second entry the
                // flattening needs.
                if (accpks_0 == null || accpks_0.Count ==0)
                {
                    accpks_0.Add(1);
                    accpks_0.Add(2);
                }
                if (accpks_0[0] == 0)
                {
                    accpks_0.Add(2);
                }
                // The second knee search runs only when at least two peaks exist; with one peak,
                // the first-pass maximum stands.
                if (accpks_0.Count > 1)
                {
                    // max2 is the second peak, pulled in by 2 when there are exactly two peaks and
                    // it lies beyond index 2. Samples 1 to max2 − 2 above the noise midpoint
                    // become s_NoiseLow; for peaks at 3 and 20, max2 = 18 and samples 1–16 are
                    // flattened.
                    int max2;
                    if (accpks_0.Count < 3 && accpks_0[1] > 2)
                            max2 = accpks_0[1] - 2;
                    else
                        max2 = accpks_0[1];

                    for (int z = 1; z < max2 - 1; z++)
                    {
                        if (arr[z] > (s_NoiseHigh + s_NoiseLow) / 2.0)
                            arr[z] = (byte)s_NoiseLow;
                    }

                    var accData = new double[e];
                    var valuesum2 = new double[e];
                    var accXidx = new double[e];

                    var accsumvalue = 0.0;
                    var accsum = 0;
                    for (int w = 0; w < e; w++)
                    {
                        var accIdx = w;
                        var accValue = arr[accIdx];
                        accsumvalue += accValue;
                        valuesum2[accsum] = accsumvalue;
                        accXidx[accsum] = accsum = accsum + 1;
                    }

                    CalcDistance(accData, valuesum2, accXidx);

                    maxVelPos = LocateCoarseMaxVel(accData);
                    min_value = 0.0;
                    if (maxVelPos >= 0)
                        min_value = accData[maxVelPos];
                    else
                        maxVelPos = accData.Length - 1;

                    LocateFineMaxVel(ref maxVelPos, arr);
                }
            }
           
            // The check uses the first-pass distances and the STDEV-cleaned samples, together with
            // the positive-side previous positions.
            CorrectMaxMinVelPos(ref maxVelPos, ref minVelPos, ref s_prePosMaxVelPos, ref s_prePosMinVelPos, data, srcArray, lineSignal);
            double vmeanSum1 = 0;
            var vmeanSum2 = minVelPos;
            sumSpecter = 0;
            vmeanSum1 = 0;
            for (int k = minVelPos; k <= maxVelPos; k++)
            {                
                sumSpecter = sumSpecter + srcArray[k];               
                vmeanSum1 += (k * srcArray[k]);
            }
            vmeanSum2 = (sumSpecter == 0) ? minVelPos : (int)(vmeanSum1 / sumSpecter + 0.5);
            a = baseline - (int)(maxVelPos * vSpan + 0.5);
            if (a != 0)
                a = (int)(Math.Floor(Math.Abs((double)a) / vSpan + 0.5) * a / Math.Abs((double)a));
            vmean = baseline - (int)(vmeanSum2 * vSpan + 0.5);
            if (vmean != 0)
                vmean = (int)(Math.Floor(Math.Abs((double)vmean) / vSpan + 0.5) * vmean / Math.Abs((double)vmean));
            return a;
        }
        /// <summary>
        /// Mirror of PositiveEnvelope3 toward higher indices, wrapping at samples, with the
        /// negative-side previous positions.
        /// </summary>
        private unsafe int NegativeEnvelope3(int baseline, int dbaseline, double noise, int samples, bool invert, IntPtr vec_pointer, out int vmean, out int sumSpecter, double VSpan)
        {
            sumSpecter = 0;
            int a,a_1;
            int peoffset = 4;
            double vmeanSum1 = 0.0;

            // Here a is peoffset lines nearer than a_1 when inverted and farther when not.
            if (invert)
            {
                a_1 = baseline + (int)(dbaseline * VSpan + 0.5);
                a = baseline + (int)((dbaseline - peoffset) * VSpan + 0.5);
            }
            else
            {
                a_1 = baseline + (int)((samples - dbaseline - 1) * VSpan + 0.5);
                a = baseline + (int)((samples - (dbaseline - peoffset) - 1) * VSpan + 0.5);
            }
            int i = baseline;
            int B = (int)(samples * _signalBlankRatioInit + 0.5);
            int BNormal = (int)(samples * _signalBlankRatioNormal + 0.5);
            int pixelsInEdge = B;
            int regionEnd1 = (int)(baseline + (a_1 - baseline + 1) * (1.0 - 0.3));



            byte[] lineSignal = new byte[samples];
            for (int i1 = 0; i1 < samples; i1++)
            {
                lineSignal[i1] = ((byte*)vec_pointer.ToPointer())[i1];
            }

            int e = a_1- baseline + 1;
            byte[] srcArray = new byte[e];
            double[] data = new double[e];
            double[] xidx = new double[e];
            double Sum = 0;
            int t = 0;
            int u = 0;
            for (int k = baseline; k <= a_1; k++)
            {
                int kk = k;
                if (!(k < samples))
                    kk = k - samples;
                int bi = lineSignal[kk];
                Sum += bi;
                srcArray[t] = (byte)bi;
                data[u] = Sum;
                xidx[t] = ++t;
                u++;
            }

            //Noise avg
            var noiseAvg = 0;
            for (var i1 = 0; i1 < e; i1++)
            {
                noiseAvg += srcArray[i1];
            }
            noiseAvg = noiseAvg / e;
            int e2 = samples - e + 1;
            byte[] srcArray2 = new byte[e2];
            t = 0;
            // Reads samples − e + 1 samples downward from the baseline, wrapping below zero, for
            // the outside average.
            for (int k = baseline; k > (a_1 - samples); k--)
            {
                int kk = k;
                if (k < 0)
                    kk = samples + k;
                int bi = lineSignal[kk];
                srcArray2[t] = (byte)bi;
                t++;
            }
            //Noise avg2
            var noiseAvg2 = 0;
            for (var i1 = 0; i1 < (samples - e); i1++)
            {
                noiseAvg2 += srcArray2[i1];
            }
            noiseAvg2 = noiseAvg2 / (samples - e);

            CalcDistance(data, data, xidx);

            int maxVelPos = LocateCoarseMaxVel(data);
            var min_value = 0.0;
            if (maxVelPos >= 0)
                min_value = data[maxVelPos];
            else
                maxVelPos = data.Length - 1;

            LocateFineMaxVel(ref maxVelPos, srcArray);

            int minVelPos = LocateCoarseMinVel(maxVelPos, data);
            // The same in-place cleanup as on the positive side, applied after the coarse
            // positions are found.
            STDEV(srcArray);

            byte[] cpydata = new byte[e];
            byte[] arr = new byte[e];   //確保後面增幅不影響(！不乾淨)
            for (int j = 0; j < srcArray.Length; j++)
            {
                cpydata[j] = srcArray[j];
                arr[j] = srcArray[j];
            }

            int e1 = a - baseline + 1;
            byte[] srcArray1 = new byte[e1];
            int t1 = 0;
            for (int k =baseline; k <=a; k++)
            {
                int kk = k;
                if (!(k < samples))
                    kk = k - samples;
                int bi = lineSignal[kk];
                srcArray1[t1] = (byte)bi;
                t1++;
            }

            // The same four-sample far-end test as the positive side, on the span extended upward.
            var pksbegin = (int)(4.0 * s_NoiseLow - 1.0);
            if (e1 > 7)
            {
                pksbegin = srcArray1[e1 - 6] + srcArray1[e1 - 5] + srcArray1[e1 - 4] +
                    srcArray1[e1 - 3];
            }
            if (pksbegin > 4.0 * s_NoiseLow)
            {
                var t_Data = SmoothData(cpydata, 12);
                var accpks = FindPeaks(t_Data, s_NoiseLow + 1.0);

                if (accpks == null || accpks.Count == 0)
                {
                    accpks.Add(e1 - 2);
                    accpks.Add(e1 - 1);
                }
                else if (accpks.Count == 1 && accpks[0] > (e / 2))
                {
                    accpks[0] = 2;
                }
                var test1 = (int)(6.0 * s_NoiseLow + 1.0);
                if (e > 6)
                {
                    test1 = cpydata[0] + cpydata[1] + cpydata[2] + cpydata[3] +
                    cpydata[4] + cpydata[5];
                }
                var acc1peak = 1;
                if ((noiseAvg < noiseAvg2) && (test1 < 6.0 * s_NoiseLow))
                {
                    acc1peak = 1;
                }
                else
                {
                    acc1peak = accpks[accpks.Count - 1];
                }

                var max4 = cpydata.Length;
                for (int j = acc1peak; j < max4 - 1; j++)
                {
                    if (cpydata[j] > s_NoiseLow)
                        cpydata[j] = (byte)(s_NoiseLow / 2.0);

                }

                var lxtraceData = new double[e];
                var lxdata = new double[e];
                var lxxidx = new double[e];
                var valuesum = 0.0;
                var valuesum1 = 0;
                for (int n = 0; n < e; n++)
                {
                    var acji = n;
                    var accji = cpydata[acji];
                    valuesum += accji;
                    lxtraceData[valuesum1] = valuesum;
                    lxxidx[valuesum1] = valuesum1 = valuesum1 + 1;
                }

                CalcDistance(lxdata, lxtraceData, lxxidx);
                maxVelPos = LocateCoarseMaxVel(lxdata);
                min_value = 0.0;
                if (maxVelPos >= 0)
                    min_value = lxdata[maxVelPos];
                else
                    maxVelPos = lxdata.Length - 1;

                LocateFineMaxVel(ref maxVelPos, cpydata);
            }
            else
            {
                var t_0_Data = SmoothData(arr, 6);
                var accpks_0 = FindPeaks(t_0_Data, (s_NoiseLow + s_NoiseHigh) / 2.0);

                if (accpks_0 == null || accpks_0.Count == 0)
                {
                    accpks_0.Add(1);
                    accpks_0.Add(2);
                }
                if (accpks_0[0] == 0)
                {
                    accpks_0.Add(2);
                }
                if (accpks_0.Count > 1)
                {
                    int max2;
                    if (accpks_0.Count < 3 && accpks_0[1] > 2)
                        max2 = accpks_0[1] - 2;
                    else
                        max2 = accpks_0[1];

                    for (int z = 1; z < max2 - 1; z++)
                    {
                        if (arr[z] > (s_NoiseHigh + s_NoiseLow) / 2.0)
                            arr[z] = (byte)s_NoiseLow;
                    }

                    var accData = new double[e];
                    var valuesum2 = new double[e];
                    var accXidx = new double[e];

                    var accsumvalue = 0.0;
                    var accsum = 0;
                    for (int w = 0; w < e; w++)
                    {
                        var accIdx = w;
                        var accValue = arr[accIdx];
                        accsumvalue += accValue;
                        valuesum2[accsum] = accsumvalue;
                        accXidx[accsum] = accsum = accsum + 1;
                    }

                    CalcDistance(accData, valuesum2, accXidx);

                    maxVelPos = LocateCoarseMaxVel(accData);
                    min_value = 0.0;
                    if (maxVelPos >= 0)
                        min_value = accData[maxVelPos];
                    else
                        maxVelPos = accData.Length - 1;

                    LocateFineMaxVel(ref maxVelPos, arr);
                }
            }

            // Reads and then overwrites the negative-side previous positions.
            CorrectMaxMinVelPos(ref maxVelPos, ref minVelPos, ref s_preNegMaxVelPos, ref s_preNegMinVelPos, data, srcArray, lineSignal);
            int vmeanSum2 = minVelPos;
            sumSpecter = 0;
            vmeanSum1 = 0;
            for (int k = minVelPos; k <= maxVelPos; k++)
            {
                sumSpecter = sumSpecter + srcArray[k];
                vmeanSum1 += (k * srcArray[k]);
            }
            vmeanSum2 = (sumSpecter == 0) ? minVelPos : (int)(vmeanSum1 / sumSpecter + 0.5);
            a = baseline + (int)(maxVelPos * VSpan + 0.5);
            if (a != 0)
                a = (int)(Math.Floor(Math.Abs((double)a) / VSpan + 0.5) * a / Math.Abs((double)a));
            vmean = baseline + (int)(vmeanSum2 * VSpan + 0.5);
            if (vmean != 0)
                vmean = (int)(Math.Floor(Math.Abs((double)vmean) / VSpan + 0.5) * vmean / Math.Abs((double)vmean));
            return a;
        }
#endregion

#region Curve Tracking Algorithm
        /// <summary>
        /// Locate the position where the curve switches from up to down (as switch from forword to reversed)
        /// </summary>
        /// <param name="signal"></param>
        /// <param name="reverseSum">The pixel value in the top 10 to 20 lines near the start line at Below Baseline</param>
        /// <returns></returns>
        private int LocateReversePosition(byte[] signal, int reverseSum)
        {
            // Returns how many leading samples to keep: the full length, or 10 or 20 fewer when
            // the last 30 samples drop off step by step. A signal of 64 samples or fewer is kept
            // whole.
            int length = signal.Length;
            int maxVelPos = length;
            if (length > 64)
            {
                // arr[0], arr[1] and arr[2] become the sums of the last, second-last and
                // third-last ten samples, selected by integer division of step by 10.
                var arr =new int[] { 0, 0, 0 };
                double step = 0;
                var start = (int)Math.Floor((double)step / 10);
                for(int i = length - 1; i > length - 31; i--)
                {
                    start = (int)Math.Floor((double)step / 10);
                    arr[start] += signal[i];
                    step++;
                }
                if ((arr[0] - reverseSum) > 200) //ignore the following codes and return
                {
                    return maxVelPos;
                }
                // These checks run in order, and a later match overrides an earlier one. For sums
                // 600, 450, 400 and reverseSum 700, the first check fails because a difference of
                // 100 is not under 100. The drop of 150 passes only the test requiring over 100
                // with arr[0] above 500, so the result is length − 10.
                if ((Math.Abs(arr[0] - reverseSum) < 100) && (Math.Min(arr[0], reverseSum) > 400))
                    maxVelPos = signal.Length - 10;
                if ((arr[0] - arr[1]) > 200)
                    maxVelPos = signal.Length - 10;
                if ((arr[1] - arr[2]) > 200)
                    maxVelPos = signal.Length - 20;
                if (((arr[0] - arr[1]) > 100) && (arr[0] > 500))
                    maxVelPos = signal.Length - 10;
                if (((arr[1] - arr[2]) > 90) && (arr[0] > 500))
                    maxVelPos = signal.Length - 20;

                return maxVelPos;
            }
            return maxVelPos;
        }

        //Compute the smooth data using disArray. (= 1/8 (i-4 + i-3 + . + i+2 + i+3))
        private int LocateCoarseMaxVel(DataType[] distArray)
        {
            var data_smooth = new double[distArray.Length];
            Smoothdata(data_smooth, distArray);

            // The first index whose smoothed distance is negative; it also sets the far limit of
            // the outward extension below.
            int maxVelPos = -1;
            for (int i = 0; i < data_smooth.Length; ++i)
            {
                if (data_smooth[i] < 0)
                {
                    maxVelPos = i;
                    break;
                }
            }

            if (maxVelPos < 0)
                //No max for trace
                return -1;

            //Find the point when orthogonal distance is maximum and positive direction (as down)
            int maxVelPosT = -1;
            // Since a negative smoothed value exists, this search always sets maxVelPosT, to the
            // most negative smoothed point.
            var maxV = s_DistanceThreshold;
            for (int i = 0; i < data_smooth.Length; ++i)
            {
                if (-data_smooth[i] > maxV)
                {
                    maxV = -data_smooth[i];
                    maxVelPosT = i;
                }
            }

            // For sector probes, the point moves to the outermost slope change of the smoothed
            // curve whose depth exceeds 10% of the deepest. peaklenlink holds differences of
            // adjacent three-point means, and the scan runs inward from index _reverseOccur − 1.
            if (_isSector)
            {
                double v1 = 0.0, v2 = 0.0;
                var maxVelPosTemp = maxVelPosT;
                var peaklen = _reverseOccur;
                var peaklenlink = new double[peaklen];
                for (int i = 2; i < peaklen - 3; ++i)
                {
                    v1 = (data_smooth[i] + data_smooth[i - 1] + data_smooth[i - 2]) / 3.0;
                    v2 = (data_smooth[i + 1] + data_smooth[i + 2] + data_smooth[i + 3]) / 3.0;
                    peaklenlink[i] = v2 - v1;
                }
                // The last three entries use one-step differences, because the three-sample means
                // would run past the end.
                peaklenlink[peaklen - 1] = data_smooth[peaklen - 1] - data_smooth[peaklen - 2];
                peaklenlink[peaklen - 2] = data_smooth[peaklen - 2] - data_smooth[peaklen - 3];
                peaklenlink[peaklen - 3] = data_smooth[peaklen - 3] - data_smooth[peaklen - 4];
                for (int i = peaklen - 1; i > 1; --i)
                {
                    if (peaklenlink[i] * peaklenlink[i - 1] < 0.0 && data_smooth[i] < 0.0)
                    {
                        if (Math.Abs(data_smooth[i]) > 0.1 * Math.Abs(maxV))
                        {
                            maxVelPosT = i;
                            break;
                        }
                    }
                }
            }

            // The point extends outward while raw distances stay at least threshold deep, up to
            // the mirror of the first negative index about maxVelPosT, capped at the last index.
            // It moves only when a shallower raw distance turns up in that range. With threshold
            // 10 and raw distances −11 then −9 past the point, it moves out by one.
            var threshold = Math.Max(maxV * s_MaxDistanceRatio, 0.5);
            int end = Math.Min(Math.Abs(maxVelPosT + maxVelPosT - maxVelPos), distArray.Length - 1);
            for (int i = maxVelPosT + 1; i <= end; i++)
            {
                if (-distArray[i] < threshold)
                {
                    maxVelPosT = i - 1;
                    break;
                }
            }

            return maxVelPosT;
        }

        private void LocateFineMaxVel(ref int maxVelPos, byte[] data)
        {
            // Walks from maxVelPos toward index 0 and stops at the first three consecutive samples
            // above the noise, returning the outermost of them (i + 2), or 0 when there is none.
            // With samples 20, 30, 25, 5 at indices 9–12, noise 8 and maxVelPos 12, the count
            // reaches 3 at index 9, giving 11.
            double noise = s_NoiseLow * s_NoiseThresh2;
            int consecutive = 3;
            int count = 0;
            int p = 0;
            for (int i = maxVelPos; i >= 0; --i)
            {
                if (data[i] > noise)
                    ++count;
                else
                    count = 0;
                if (count >= consecutive)
                {
                    p = i + consecutive - 1;
                    break;
                }
            }

            maxVelPos = p;
        }

        //Find the point when orthogonal distance is maximum and positive direction (count to left)
        private int LocateCoarseMinVel(int maxVelPos, DataType[] distArray)
        {
            // Returns the index before maxVelPos with the largest positive distance, where the
            // curve lies below the chord, or 0 when none is positive.
            int minVelPos = 0;
            var Mv = s_DistanceThreshold;
            for (int i = 0; i < maxVelPos; i++)
            {
                if (distArray[i] > Mv)
                {
                    Mv = distArray[i];
                    minVelPos = i;
                }
            }

            return minVelPos;
        }

        /// <summary>
        /// 驗證offset是否計算正確
        /// </summary>
        /// <param name="maxVelPos"></param>
        /// <param name="minVelpos"></param>
        /// <param name="preMaxPos"></param>
        /// <param name="preMinPos"></param>
        /// <param name="distArray"></param>
        /// <param name="posOrNegData"></param>
        /// <param name="lineSignal"></param>
        private void CorrectMaxMinVelPos(ref int maxVelPos, ref int minVelpos, ref int preMaxPos, ref int preMinPos, 
            DataType[] distArray, byte[] posOrNegData, byte[] lineSignal)
        {
            // Only the minimum is clamped; maxVelPos is used as given.
            if (minVelpos < 0)
                minVelpos = 0;

            //Compute average of lineSignal
            double avgLineSignal = 0.0;
            for (int i = 0; i < lineSignal.Length; ++i)
                avgLineSignal += lineSignal[i];
            avgLineSignal /= lineSignal.Length;

            //Compute average of posOrNegData (edge data) at [minVelPos, maxVelPos]
            double avgRange = 0.0;
            for (int i = minVelpos; i <= maxVelPos; ++i)
                avgRange += posOrNegData[i];
            // avgRange is the mean of the edge samples over the inclusive range.
            avgRange /= maxVelPos - minVelpos + 1;

            //Compute average of the values above avgRange at [minVelPos, maxVelPos]
            double noise2 = 0.0;
            int countAbove = 0;
            for (int i = minVelpos; i <= maxVelPos; ++i)
            {
                if (posOrNegData[i] > avgRange)
                {
                    noise2 += posOrNegData[i];
                    countAbove++;
                }
            }
            // If no sample exceeds the range mean, countAbove is 0 and noise2 becomes NaN, so the
            // reuse test below evaluates false.
            noise2 /= countAbove;

            //Check the edge is valid and process the result
            double compareRatio = avgRange / avgLineSignal;
            double noiseThresh = s_NoiseLow * s_NoiseThresh1;
            if (_isSector)
                noiseThresh *= 0.25;
            // The edge is dropped, with both positions set to 0, when the range mean is under 60%
            // of the whole line's mean or under s_NoiseLow·s_NoiseThresh1 (a quarter of that for
            // sector probes). It is also dropped when the range spans fewer than three samples.
            if (compareRatio < _ValidToAllRatioThresh || avgRange < noiseThresh || (maxVelPos - minVelpos + 1 < 3))
            {
                maxVelPos = 0;
                minVelpos = 0;
            }
            else
            {
                // Three-point means with integer division; the range ends clamp their neighbours
                // to the array, and entries outside the range stay 0.
                byte[] posOrNegData2 = new byte[posOrNegData.Length];
                for (int i = minVelpos + 1; i < maxVelPos; ++i)
                {
                    posOrNegData2[i] = (byte)((posOrNegData[i - 1] + posOrNegData[i] + posOrNegData[i + 1]) / 3);
                }
                posOrNegData2[minVelpos] = (byte)(
                    (posOrNegData[Math.Max(minVelpos - 1, 0)] +
                    posOrNegData[minVelpos] +
                    posOrNegData[Math.Min(minVelpos + 1, posOrNegData.Length - 1)]) / 3);
                posOrNegData2[maxVelPos] = (byte)(
                    (posOrNegData[Math.Max(maxVelPos - 1, 0)] +
                    posOrNegData[maxVelPos] +
                    posOrNegData[Math.Min(maxVelPos + 1, posOrNegData.Length - 1)]) / 3);

                //Find the max value in [minVelpos + 1, maxVelPos - 1]
                int p = 0;
                // p is the largest smoothed value strictly inside the range, and 0 when the range
                // has no interior.
                for (int i = minVelpos + 1; i < maxVelPos; ++i)
                    if (posOrNegData2[i] > p)
                        p = posOrNegData2[i];

                //Zero padding if minimum edge falls into the following condiction
                if (p < (s_NoiseHigh + s_NoiseLow) * 0.5)
                {
                    maxVelPos = 0;
                    minVelpos = 0;
                }
                else if (noise2 < s_NoiseHigh * s_NoiseThresh1 && preMaxPos >= 0 && preMinPos >= 0)
                {
                    // A range whose above-mean samples average under s_NoiseHigh·s_NoiseThresh1
                    // takes the previous positions, once both have been stored; they start at −1.
                    maxVelPos = preMaxPos;
                    minVelpos = preMinPos;
                }
            }
            // Adjust2 runs on every outcome, and its result is what gets stored for the next call
            // on this side. A zeroed maximum passes through unchanged, since both helpers return
            // early for positions of 1 or less.
            Adjust2(ref maxVelPos, ref minVelpos, posOrNegData, preMaxPos, preMinPos);

            //Update the position (max and min) if the follower curve is valid
            preMaxPos = maxVelPos;
            preMinPos = minVelpos;
        }

        /// <summary>
        /// Adjust2對於upper的判斷
        /// </summary>
        /// <param name="maxVelPos"></param>
        /// <param name="minVelPos"></param>
        /// <param name="posOrNegData"></param>
        /// <param name="preMax"></param>
        /// <param name="preMin"></param>
        /// <returns></returns>
        private int Adjust2_Upper(int maxVelPos, int minVelPos, byte[] posOrNegData, int preMax, int preMin)
        {
            // Pushes the maximum outward. It first extends through consecutive samples at or above
            // a threshold weighted three to one toward s_NoiseLow. Past that, a run of good
            // samples longer than twice the gap before it moves the maximum to the run's last
            // sample, and a run shorter than twice its gap ends the search. For bad, good, good,
            // good, bad, the run of 3 beats twice the gap of 1, so the maximum moves to the third
            // good sample.
            int newMaxPos = maxVelPos;
            if (maxVelPos <= 1)
            {
                return newMaxPos;
            }
            var noise = (s_NoiseLow * 0.75 + s_NoiseHigh * 0.25) * s_NoiseThresh1;
            var failedCountTemp = 0;
            var lastSucceedCount = 0;
            var newFirstSucceedCount = 0;
            for (int i = maxVelPos; i < posOrNegData.Length; i++)
            {
                if (posOrNegData[i] < noise)
                {
                    break;
                }
                newMaxPos = i;
            }
            // A run still open at the end of the array does not move the maximum, because only a
            // following below-threshold sample triggers the move.
            for (int q = newMaxPos + 1; q < posOrNegData.Length; q++)
            {
                if (posOrNegData[q] < noise)
                {
                    failedCountTemp += 1;
                    if (newFirstSucceedCount > 0 && newFirstSucceedCount > (lastSucceedCount * 2))
                    {
                        newMaxPos = q - 1;
                        newFirstSucceedCount = 0;
                        lastSucceedCount = 0;
                        continue;
                    }
                    else if (newFirstSucceedCount < (lastSucceedCount * 2))
                    {
                        break;
                    }
                    continue;
                }
                // lastSucceedCount takes the length of the gap that just ended, and the run count
                // restarts from this sample.
                if (failedCountTemp > 0)
                {
                    lastSucceedCount = failedCountTemp;
                }
                failedCountTemp = 0;
                newFirstSucceedCount += 1;
            }
            return newMaxPos;
        }

        /// <summary>
        /// Adjust2對於down的判斷
        /// </summary>
        /// <param name="maxVelPos"></param>
        /// <param name="minVelPos"></param>
        /// <param name="posOrNegData"></param>
        /// <param name="preMax"></param>
        /// <param name="preMin"></param>
        /// <returns></returns>
        private int Adjust2_Down(int maxVelPos, int minVelPos, byte[] posOrNegData, int preMax, int preMin)
        {
            // Pulls the maximum inward. It first moves to the outermost sample above the noise
            // midpoint, from maxVelPos down to minVelPos; it stays put if there is none. Scanning
            // further inward, the first good sample after a gap becomes the maximum when it lies
            // nearer the previous maximum than firstMax does, and preMax must be above 0.
            // Positions of 1 or less return unchanged.
            int newMaxPos = maxVelPos;
            if (maxVelPos <= 1)
            {
                return newMaxPos;
            }
            var noise = (s_NoiseLow + s_NoiseHigh) * s_NoiseThresh1 * 0.5;
            for (int i = maxVelPos; i >= minVelPos; i--)
            {
                if (posOrNegData[i] > noise)
                {
                    newMaxPos = i;
                    break;
                }
            }

            // firstMax follows the scan through each unbroken good run, from that run's second
            // sample on, and stays put across gaps.
            var succeedCount = 0;
            var failedCount = 0;
            var firstMax = newMaxPos;
            for (int i = newMaxPos; i >= minVelPos; i--)
            {
                if (posOrNegData[i] < noise)
                {
                    failedCount += 1;
                    succeedCount = 0;
                }
                else
                {
                    if (failedCount > 0 && preMax > 0 && (Math.Abs(preMax - i) < Math.Abs(firstMax - preMax)))
                    {
                        newMaxPos = i;
                    }
                    else if (failedCount == 0 && succeedCount > 0)
                    {
                        firstMax = i;
                    }
                    failedCount = 0;
                    succeedCount += 1;
                }
            }

            return newMaxPos;
        }

        //It is to improve the situation that a bad edge might become the maximum edge extreme,
        //while the other good edge should be selected as the maximum edge extreme.
        private void Adjust2(ref int maxVelPos, ref int minVelPos, byte[] posOrNegData, int preMax, int preMin)
        {
            // Down runs before Upper, so the outward extension starts from the possibly pulled-in
            // maximum; minVelPos is left as it is.
            maxVelPos = Adjust2_Down(maxVelPos, minVelPos, posOrNegData, preMax, preMin);    
            maxVelPos = Adjust2_Upper(maxVelPos, minVelPos, posOrNegData, preMax, preMin);
        }

        //It is to improve the situation that a bad edge might become the maximum edge extreme,
        //while the other good edge should be selected as the maximum edge extreme.
        private void Adjust(ref int maxVelPos, ref int minVelPos, byte[] posOrNegData)
        {
            double noise = s_NoiseLow * s_NoiseThresh1;

            // Bad to good swith for maximum in [minVelPos, maxVelPos]
            for (; maxVelPos >= minVelPos; --maxVelPos)
            {
                if (posOrNegData[maxVelPos] >= noise)
                    break;
            }
            if (maxVelPos < minVelPos)  //If all the values are bad, reset the value as 0.
                maxVelPos = 0;

            // Bad to good swith for minimum in [minVelPos, maxVelPos]
            for (; minVelPos <= maxVelPos; ++minVelPos)
            {
                if (posOrNegData[minVelPos] >= noise)
                    break;

            }
            if (minVelPos > maxVelPos)
                minVelPos = maxVelPos;
        }
        #endregion

        #region 輔助函數
        /// <summary>
        /// Compute orthogonal projection distance of each point in array [x,y] to the line through the first and the last point
        /// </summary>
        /// <param name="distArray"></param>
        /// <param name="y"></param>
        /// <param name="x"></param>
        private static void CalcDistance(DataType[] distArray, DataType[] y, DataType[] x)
        {
            // The output length sets how many points are used, so x and y must be at least that
            // long, and y may be the same array as distArray. Points above the chord get negative
            // distances. For y = 0, 10, 12, 12 at x = 1–4, m = 4 and b = −4, and the second point
            // gives (8 − 10 − 4)/√17 ≈ −1.46.
            int count = distArray.Length;
            //Calculate the slope and y-intercept
            double m = (y[count - 1] - y[0]) / (x[count - 1] - x[0]);
            double b = y[0] - m * x[0];
            // Line Equation: (mx - y + b = 0)
            //
            // Distance of orthogonal projection = (Mx + Ny + P) / sqrt(M^2 + N^2). 
            // Reference Wikipedia: https://en.wikipedia.org/wiki/Distance_from_a_point_to_a_line
            double A = m;       // Coefficient of x
            double B = -1.0;    // Coefficient of y
            double C = b;       // Constant
            // invMag holds sqrt(m² + 1), and the distances are divided by it.
            double invMag = Math.Sqrt(A * A + B * B);
            for (int i = 0; i < count; ++i)
            {
                distArray[i] = (A * x[i] + B * y[i] + C) / invMag;
            }
        }
        /// <summary>
        /// Indices 4 to len − 5 get the mean of the eight samples from i − 4 to i + 3. Indices 1–3
        /// and len − 4 to len − 2 are then overwritten with centred three-point means, and the
        /// first and last points are copied. The edge writes need at least five elements, and for
        /// fewer than eight they overlap, with the later writes winning.
        /// </summary>
        private static void Smoothdata(double[] output, double[] input)
        {
            int len = input.Length;
            for (int i = 0; i < len; ++i)
            {
                if (i > 3 && i < len - 4)
                {
                    output[i] = (input[i - 4]
                        + input[i - 3]
                        + input[i - 2]
                        + input[i - 1]
                        + input[i]
                        + input[i + 1]
                        + input[i + 2]
                        + input[i + 3]) / 8.0;
                }
                else
                {
                    output[i] = input[i];
                }
            }
            output[1] = (input[0] + input[1] + input[2]) / 3.0;
            output[2] = (input[1] + input[2] + input[3]) / 3.0;
            output[3] = (input[2] + input[3] + input[4]) / 3.0;
            output[len - 4] = (input[len - 3] + input[len - 4] + input[len - 5]) / 3.0;
            output[len - 3] = (input[len - 2] + input[len - 3] + input[len - 4]) / 3.0;
            output[len - 2] = (input[len - 1] + input[len - 2] + input[len - 3]) / 3.0;
        }
        /// <summary>
        /// Reports indices above threshold that are at least as high as both neighbours, so a flat
        /// top yields every index along it. The second-to-last index also counts when it only rises
        /// from its left. Index 0 and the last index are never reported, and an empty list is
        /// returned when nothing qualifies.
        /// </summary>
        private static List<int> FindPeaks(byte[] data, double threshold)
        {
            List<int> peaksIndices = new List<int>();

            for (int i = 1; i < data.Length - 1; i++)
            {
                if ((data[i] > threshold && data[i] >= data[i - 1] && data[i] >= data[i + 1])||
                    (data[i] > threshold && data[i] >= data[i - 1] && i == data.Length - 2))
                {
                    // 這是一個峰值
                    peaksIndices.Add(i);
                }
            }

            return peaksIndices;
        }
        /// <summary>
        /// Trailing moving average truncated to byte: each output averages the current sample and
        /// up to windowSize − 1 before it, so the first outputs use fewer samples. A window of 3
        /// over 3, 6, 9, 12 gives 3, 4, 6, 9. A window of zero or longer than the input throws
        /// ArgumentException.
        /// </summary>
        private static byte[] SmoothData(byte[] inputData, int windowSize)
        {
            if (windowSize <= 0 || windowSize > inputData.Length)
            {
                throw new ArgumentException("Invalid window size");
            }

            byte[] smoothedData = new byte[inputData.Length];
            Queue<byte> window = new Queue<byte>();
            double windowSum = 0;

            for (int i = 0; i < inputData.Length; i++)
            {
                if (window.Count >= windowSize)
                {
                    windowSum -= window.Dequeue();
                }

                window.Enqueue(inputData[i]);
                windowSum += inputData[i];

                smoothedData[i] = (byte)(windowSum / window.Count);
            }

            return smoothedData;
        }
        /// <summary>
        /// Replace the values deviating more than three standard deviations from the mean with the mean of their neighbours.
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        public byte[] STDEV(byte[] Data)
        {
            // Deviations are judged against an unmodified copy, so a replaced sample does not
            // affect its neighbour's replacement. The standard deviation is the population one,
            // divided by count.
            var srcCopy = new byte[Data.Length];
            for (int i = 0; i < Data.Length; i++)
            {
                srcCopy[i] = Data[i];
            }
            double sum = 0.0;
            double sum1 = 0.0;
            var count = Data.Length;
            for (int i = 0; i < count; i++)
            {
                sum = sum + Data[i];
            }
            var average = sum / count;
            for (int i = 0; i < count; i++)
            {
                sum1 = sum1 + (Data[i] - average) * (Data[i] - average);
            }
            var stdDev = Convert.ToSingle(Math.Sqrt((sum1) / count).ToString());
            // Indices 1 to length − 3 are checked, so the first sample and the last two are never
            // replaced. In twenty samples of 10 with one 100 inside, the mean is 14.5 and the
            // deviation about 19.6. Since 85.5 exceeds 58.8, the 100 becomes the truncated mean of
            // its original neighbours, 10; the array passed in is modified and returned.
            for (int i = 1; i < Data.Length - 2; i++)
            {
                var accTemp = Math.Abs(srcCopy[i] - average);
                if (accTemp > 3 * stdDev)
                    Data[i] = (byte)(0.5 * (srcCopy[i - 1] + srcCopy[i + 1]));
            }
            return Data;
        }
#endregion
    }
}
