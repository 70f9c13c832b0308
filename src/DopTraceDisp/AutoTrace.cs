/*
 * Finds heart-cycle boundaries in a Doppler spectrum trace. Each entry point turns polyline
 * heights into signed amplitudes about the baseline and calls GetPeak, which splits the samples
 * into runs above and below a threshold and keeps the peaks of the dominant sign in _validPeaks.
 * GetStartSystole, or GetPWVFoot in PWV mode, then walks back from each peak to a cycle start and
 * appends it to _startSystole and _startSystoleTime. _numStartSystole keeps one start count per
 * segment and _numCycle sums the cycles; GetNumCycle, GetCycleIndex and GetCycleTime use these to
 * map a cycle number to two neighbouring starts. All working state lives in instance fields that
 * every entry point clears, so results last only until the next call, and two calls must not run
 * on one instance at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp;

namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp
{
    /// <summary>
    /// Results are read through the properties and the Get methods after an AutoTrace call; nothing
    /// is computed on read.
    /// </summary>
    class AutoTrace
    {
        /// <summary>
        /// Returns the internal list itself, so a caller holding it sees it cleared and refilled by
        /// the next AutoTrace call.
        /// </summary>
        public List<int> StartSystole { get { return _startSystole; } }

        public List<double> StartSystoleTime { get { return _startSystoleTime; } }

        /// <summary>
        /// Exposes _allValidPeaks, the peaks gathered over all segments of the last call, not the
        /// per-segment _validPeaks.
        /// </summary>
        public List<int> ValidPeaks { get { return _allValidPeaks; } }

        /// <summary>
        /// Live and PWV replay store one region covering the whole viewport. Plain replay stores
        /// one (start, end) pair per segment, including segments it later skips.
        /// </summary>
        public List<IVector3D> ValidSpectrumRegion { get { return _validSpectrumRegion; } }

        private int _intersectionMethod = 1;
        /// <summary>
        /// Read by GetPWVFoot: 1 selects GetPWVFootWithIntersectionMethod2, any other value selects
        /// the threshold method with a 0.2 ratio.
        /// </summary>
        public int PWVCalcMethod { get { return _intersectionMethod; } set { _intersectionMethod = value; } }
        /// <summary>
        /// Filled by UpdateStartPoints, one entry per valid peak in peak order: the first sample
        /// from the run start up to the peak whose magnitude reaches the second threshold.
        /// </summary>
        private List<int> _secondStartPoints = new List<int>();
        /// <summary>
        /// The start index of the threshold run that holds each valid peak, in the same order as
        /// _validPeaks.
        /// </summary>
        private List<int> _firstStartPoints = new List<int>();
        private List<IVector3D> _validSpectrumRegion = new List<IVector3D>();
        /// <summary>
        /// Peaks of the current segment as indexes into the buffer passed to GetPeak, in ascending
        /// order.
        /// </summary>
        private List<int> _validPeaks = new List<int>();
        private List<int> _allValidPeaks = new List<int>();
        private List<int> _startSystole = new List<int>();
        /// <summary>
        /// Three parallel lists for positive runs (start, end, and peak index of each run above
        /// +threshold). The M lists below hold the same for runs below −threshold.
        /// </summary>
        private List<int> _tmpMaxPointsP = new List<int>();
        private List<int> _tmpStartPointsP = new List<int>();
        private List<int> _tmpEndPointsP = new List<int>();
        private List<int> _tmpMaxPointsM = new List<int>();
        private List<int> _tmpStartPointsM = new List<int>();
        private List<int> _tmpEndPointsM = new List<int>();
        private List<double> _startSystoleTime = new List<double>();
        /// <summary>
        /// Copy of the buffer last passed to GetPeak; the Fp2 helpers and UpdateStartPoints read
        /// amplitudes from it by index.
        /// </summary>
        private int[] _rawData = new int[0];
        private int[] _peakIndexes = new int[0];
        /// <summary>
        /// One start-of-systole count per segment, set by the foot or systole search for the
        /// segment at _disconIndex.
        /// </summary>
        private int[] _numStartSystole = new int[0];
        enum Action
        {
            FindSecondValidPeak,
            FindNextValidPeaks,
            DoExit
        }

        /// <summary>
        /// Minimum segment width in pixels; shorter segments are skipped before any search.
        /// </summary>
        private const int WinSize = 32;
        private const double MaxDelta = 0.5;
        private const double MaxHeartCycleTime = 2;  //最大心率周期
        /// <summary>
        /// Peaks closer together than this many seconds are merged in Fp2CheckAndCopy, so that only
        /// the taller one is kept.
        /// </summary>
        private const double MinHeartCycleTime = 0.2; //最小心率周期
        private static bool _init = false;

        /// <summary>
        /// Traces a live sweep whose newest pixel is EndPos. The buffer is unrolled oldest first,
        /// so the peaks and starts it finds index that buffer, not screen pixels. Returns false
        /// when the visible trace lasts under 0.4 s, when the segment is invalid or too narrow,
        /// when the data is not Valid, when EndPos lies outside the viewport, or when no peak is
        /// found.
        /// </summary>
        public bool AutoTraceLive(ProcData pData, DopTraceDispImpl visualizer, IVector3D[] polyLine)
        {
            if (!_init)
            {
                _init = true;
            }
            _startSystole.Clear();
            _startSystoleTime.Clear();
            // Live mode has one segment, so one count slot.
            Array.Resize<int>(ref _numStartSystole, 1);
            _numCycle = 0;
            // The length in seconds is the per-pixel time times the point count; for example 0.002
            // s × 150 points gives 0.3 s, which is too short for a cycle.
            if ((visualizer.TimePerPixel() * polyLine.Length) < 0.4)
                return false;

            _disconIndex = 0;
            _numStartSystole[0] = 0;
            int start = pData.StartPos2[0];
            int end = pData.EndPos2[0];
            if (start < 0)//谱线无效
                return false;
            _numDataPoints = visualizer.ViewPortWidth();
            Array.Resize<int>(ref _peakIndexes, 0);
            _allValidPeaks.Clear();
            _validPeaks.Clear();
            _validSpectrumRegion.Clear();
            // Rejects a segment narrower than WinSize while handling wrap-around. When end < start
            // the valid part wraps, and the gap start − end must not exceed width − WinSize. For
            // example, with width 800: start 100 and end 120 leaves 20 < 32 and is rejected; start
            // 700 and end 10 leaves a gap of 690 ≤ 768 and is accepted.
            if ((end >= start && ((end - start) < WinSize)) || (end < start && ((start - end) > (_numDataPoints - WinSize))))
                return false;
            // Recorded before the remaining checks, so a false return may still leave this region
            // set.
            _validSpectrumRegion.Add(new IVector3D(0, (visualizer.ViewPortWidth() - 1)));

            int endPointIndex = pData.EndPos;
            int viewWidth = visualizer.ViewPortWidth();
            if (!pData.Valid)
            {
                return false;
            }
            if (endPointIndex > viewWidth - 1)
            {
                return false;
            }

            int[] rawData = new int[visualizer.ViewPortWidth()];
            int baseline = pData.Baseline;
            _maxPlus = visualizer.ViewPortHeight() - baseline - 2;
            _maxMinus = -baseline + 2;
            int index = 0;
            int value;
            // The first loop copies the pixels after EndPos to the right edge and the second wraps
            // round to pixels 0..EndPos, giving time order. For example, with width 10 and EndPos
            // 3, buffer slots 0..5 hold pixels 4..9 and slots 6..9 hold pixels 0..3.
            for (int i = endPointIndex + 1; i < viewWidth; i++, index++)
            {

                // Pixels before the segment start become 0. GetPeak leaves zero samples out of its
                // threshold mean, and they never open a run.
                if (i < start)
                    rawData[index] = 0;
                else
                {
                    value = polyLine[i].Y - baseline;
                    rawData[index] = value;
                }
            }
            for (int i = 0; i <= endPointIndex; i++, index++)
            {
                // In the wrapped part, pixels before start are zeroed only when start itself lies
                // before EndPos, that is, when the valid segment begins in the newest stretch.
                if ((i < start) && (start < endPointIndex))
                    rawData[index] = 0;
                else
                {
                    value = polyLine[i].Y - baseline;
                    rawData[index] = value;
                }
            }
  
            // On success _validPeaks, the temporary run lists, _firstStartPoints and
            // _secondStartPoints all refer to buffer indexes of rawData.
            if (GetPeak(visualizer, rawData) == false)
            {
                Array.Resize(ref rawData, 0);
                return false;
            }
            

            GetStartSystole(visualizer, rawData);
            // Index 0 is the pixel after EndPos, one sweep back: the times are moved as the PWV pass moves its own.
            ShiftStartSystoleForPWV(visualizer.PixelToTime(endPointIndex) - visualizer.PixelToTime(viewWidth - 1));
  
            Array.Resize(ref rawData, 0);
            // Peaks are copied only after GetPeak succeeded; a failed call leaves _allValidPeaks
            // empty.
            _allValidPeaks.AddRange(_validPeaks);
            
            return true;
        }
        /// <summary>
        /// Traces each stored segment on its own, in screen-pixel coordinates: samples outside
        /// [start, end) are zero, so peaks and starts are pixel indexes. Segments that are invalid,
        /// shorter than 0.4 s or narrower than WinSize, or that yield no peak, keep a count of 0.
        /// The method always returns true.
        /// </summary>
        public bool AutoTraceReplay(ProcData pData, DopTraceDispImpl visualizer, IVector3D[] polyLine)
        {
            if (!_init)
            {
                _init = true;
            }
            _startSystole.Clear();
            _startSystoleTime.Clear();
            int numData = pData.StartPos2.Length;
            Array.Resize<int>(ref _numStartSystole, numData);
            _numCycle = 0;
            _allValidPeaks.Clear();
            _validSpectrumRegion.Clear();
            for (int i = 0; i < numData; i++)
            {
                _disconIndex = i;
                _numStartSystole[i] = 0;
                int start = pData.StartPos2[i];
                int end = pData.EndPos2[i];
                // Added before the validity checks, so region i always matches segment i in
                // StartPos2 and EndPos2.
                _validSpectrumRegion.Add(new IVector3D(start,end));
                if (start < 0)
                    continue;
                double startTime = visualizer.PixelToTime(start);
                double endTime = visualizer.PixelToTime(end);
                if ((endTime - startTime) < 0.4)
                    continue;
                // GetPeak scans the full viewport width; the zero padding outside the segment adds
                // nothing to its threshold or runs.
                _numDataPoints = visualizer.ViewPortWidth();
                Array.Resize<int>(ref _peakIndexes, 0);
                _validPeaks.Clear();
                if ((end - start) < WinSize)
                    continue;

                // The buffer holds zeros up to start, trace values from start to end − 1, and
                // zeros up to DrawWidth.
                List<int> rawData = new List<int>();
                int index = 0;
                for (; index < start; index++)
                    rawData.Add(0);

                int baseline = pData.Baseline;
                _maxPlus = visualizer.ViewPortHeight() - baseline - 2;
                _maxMinus = -baseline + 2;
                for (; index < end; index++)
                {
                    int value = polyLine[index].Y - baseline;
                    rawData.Add(value);
                }
                for (; index < pData.DrawWidth; index++)
                    rawData.Add(0);

                if (GetPeak(visualizer, rawData) == false)
                {
                    rawData.Clear();
                    continue;
                }
                

                // The return value is not checked; with fewer than two peaks no start is recorded
                // and this segment's count stays 0.
                GetStartSystole(visualizer, rawData);

                rawData.Clear();
                _allValidPeaks.AddRange(_validPeaks);
            }
            return true;
        }

        /// <summary>
        /// PWV replay smooths the whole polyline with a 27-point mean for peak finding, then finds
        /// the foot on the unsmoothed trace. _numDataPoints is the segment end and smoothed samples
        /// before the segment start are zeroed, so GetPeak scans only the segment.
        /// </summary>
        public bool AutoTraceReplayPWV(ProcData pData, DopTraceDispImpl visualizer, IVector3D[] polyLine)
        {
            // Every segment is smoothed over the whole DrawWidth, but the scan stops at the
            // segment end through _numDataPoints.
            if (!_init)
            {
                _init = true;
            }
            _startSystole.Clear();
            _startSystoleTime.Clear();
            int numData = pData.StartPos2.Length;
            // One count slot per stored segment, written through _disconIndex.
            Array.Resize<int>(ref _numStartSystole, numData);
            _numCycle = 0;
            _allValidPeaks.Clear();
            _validSpectrumRegion.Clear();
            _validSpectrumRegion.Add(new IVector3D(0, (visualizer.ViewPortWidth() - 1)));
            for (int i = 0; i < numData; i++)
            {
                _disconIndex = i;
                _numStartSystole[i] = 0;
                int start = pData.StartPos2[i];
                int end = pData.EndPos2[i];

                if (start < 0)
                    continue;
                double startTime = visualizer.PixelToTime(start);
                double endTime = visualizer.PixelToTime(end);
                if ((endTime - startTime) < 0.4)
                    continue;
                // GetPeak scans samples 0..end − 1 only, so runs after this segment are never
                // seen.
                _numDataPoints = end;
                Array.Resize<int>(ref _peakIndexes, 0);
                _validPeaks.Clear();
                if ((end - start) < WinSize)
                    continue;

                List<int> rawData = new List<int>();
                int baseline = pData.Baseline;
                _maxPlus = visualizer.ViewPortHeight() - baseline - 2;
                _maxMinus = -baseline + 2;
                int index = 0;
                for (; index < pData.DrawWidth; index++)
                {
                    int value = polyLine[index].Y - baseline;
                    rawData.Add(value);
                }
                List<int> rawDataSmoothed = new List<int>();
                // A 27-sample window averages 13 samples on each side; the first and last 13
                // samples are copied unsmoothed.
                MeanSmoothRawData(rawData, rawDataSmoothed, 27);
                // Clears smoothed samples before the segment so they form no runs. The raw list
                // keeps them for the foot search.
                for (int k = 0; k < start; k++)
                    rawDataSmoothed[k] = 0;
                

                // Peaks, runs and _rawData now refer to smoothed amplitudes, while GetPWVFoot
                // below searches the unsmoothed trace at the same indexes.
                if (GetPeak(visualizer, rawDataSmoothed) == false)
                {
                    rawData.Clear();
                    continue;
                }
                

                GetPWVFoot(visualizer, rawData);

                rawData.Clear();
                _allValidPeaks.AddRange(_validPeaks);
            }
            // Start times are moved by the time offset of StartPos. The shift is applied once to
            // every collected time after all segments are processed.
            ShiftStartSystoleForPWV(visualizer.PixelToTime(pData.StartPos) - visualizer.PixelToTime(0));
            return true;
        }

        /// <summary>
        /// Moves every collected start time by the same offset in seconds; the pixel indexes in
        /// _startSystole are left as they are.
        /// </summary>
        private void ShiftStartSystoleForPWV(double shift)
        {
            for (int i = 0; i < _startSystoleTime.Count; ++i)
                _startSystoleTime[i] += shift;
        }

        /// <summary>
        /// Finds the peaks of the dominant sign in rawData[0.._numDataPoints) and stores them in
        /// _validPeaks. The result is false when there is no nonzero sample, no run, or no run of
        /// acceptable width. The first threshold is the rounded mean magnitude of the nonzero
        /// samples: for 0, 10, −20 and 30 it is 60 / 3 = 20.
        /// </summary>
        private bool GetPeak(DopTraceDispImpl visualizer, IList<int> rawData)
        {

            //Get threshold
            long ampSum = 0;
            int posNum = 0;
            for (int k = 0; k < _numDataPoints; k++)
            {
                if (rawData[k] != 0)
                {
                    ampSum += Math.Abs(rawData[k]);
                    posNum++;
                }
            }
            if (posNum == 0)
                return false;
            int threshold = (int)(ampSum * 1.0 / posNum + 0.5);//check points larger than 1/count of positive points

            _tmpMaxPointsP.Clear();
            _tmpStartPointsP.Clear();
            _tmpEndPointsP.Clear();
            _tmpMaxPointsM.Clear();
            _tmpStartPointsM.Clear();
            _tmpEndPointsM.Clear();
            _rawData = rawData.ToArray<int>();
            int status = 0;
            int maxPoint = 0;
            int numP = 0;
            int tmpVal = 0;
            int tmpThreshold = 0;
            int i = 0;


            // Skips ahead to the first sample with 0 < |v| < threshold. Scanning then starts
            // between runs, so no run is recorded with a start that lies after its true threshold
            // crossing.
            for (; i < _numDataPoints; i++)
            {
                if ((tmpVal = Math.Abs(rawData[i])) > 0 && tmpVal < threshold)
                    break;
            }


            // The sums are reset here so that the second threshold averages only samples inside
            // runs.
            ampSum = 0;

            posNum = 0;


            // A state machine over the samples: status 1 means inside a positive run, −1 inside a
            // negative run, 0 in between. Entering a run records its start; leaving it records end
            // = i − 1 and the peak index numP. A direct jump from one sign to the other closes one
            // run and opens the next at the same sample. A run still open at the end has a start
            // entry but no end or peak entry.
            for (; i < _numDataPoints; i++)
            {
                int value = rawData[i];
                if (value < -threshold)
                {

                    switch (status)
                    {
                        case 1:
                            _tmpEndPointsP.Add(i - 1);
                            _tmpMaxPointsP.Add(numP);
                            _tmpStartPointsM.Add(i);
                            maxPoint = value;
                            numP = i;
                            break;
                        case -1:
                            if (maxPoint > value)
                            {
                                maxPoint = value;
                                numP = i;
                            }
                            break;
                        case 0:
                            _tmpStartPointsM.Add(i);
                            maxPoint = value;
                            numP = i;
                            break;
                    }
                    status = -1;
                    ampSum += Math.Abs(value);
                    posNum++;
                }
                else
                    if (value > threshold)
                {

                    switch (status)
                    {
                        case -1:
                            _tmpEndPointsM.Add(i - 1);
                            _tmpMaxPointsM.Add(numP);
                            _tmpStartPointsP.Add(i);
                            maxPoint = value;
                            numP = i;
                            break;
                        case 1:
                            if (maxPoint < value)
                            {
                                maxPoint = value;
                                numP = i;
                            }
                            break;
                        case 0:
                            _tmpStartPointsP.Add(i);
                            maxPoint = value;
                            numP = i;
                            break;
                    }

                    status = 1;
                    ampSum += Math.Abs(value);
                    posNum++;
                }
                else
                {
                    switch (status)
                    {
                        case -1:
                            _tmpEndPointsM.Add(i - 1);
                            _tmpMaxPointsM.Add(numP);
                            break;
                        case 1:
                            _tmpEndPointsP.Add(i - 1);
                            _tmpMaxPointsP.Add(numP);
                            break;
                    }
                    status = 0;
                }
            }
            if (_tmpMaxPointsP.Count == 0 && _tmpMaxPointsM.Count == 0)
                return false;
            if (posNum == 0)
                return false;


            // The second threshold is 90% of the mean in-run magnitude, rounded; for a mean of 50
            // it is 45.
            tmpThreshold = (int)(ampSum * 0.9 / posNum + 0.5);
            // Drops weak or very narrow runs and returns the summed widths of the runs kept for
            // each sign.
            int sumMaxPointsRemovedWrongP = Fp2RemoveWrongMaxPoint(true, tmpThreshold);
            int sumMaxPointsRemovedWrongM = Fp2RemoveWrongMaxPoint(false, tmpThreshold);
            // The average width of all surviving runs, for example 120 samples over 12 runs gives
            // 10.
            int widthAve = (int)((sumMaxPointsRemovedWrongM + sumMaxPointsRemovedWrongP) * 1.0 / (_tmpMaxPointsP.Count + _tmpMaxPointsM.Count) + 0.5);
            // Counts only the runs within 0.35–3.0 times that average; numP and posNum are reused
            // here as those counts.
            sumMaxPointsRemovedWrongP = Fp2GetWidth(true, sumMaxPointsRemovedWrongP, widthAve, out numP);
            sumMaxPointsRemovedWrongM = Fp2GetWidth(false, sumMaxPointsRemovedWrongM, widthAve, out posNum);

            /* Find the valid points from t_tmp_maxPoints */
            if ((numP + posNum) == 0)
                return false;
            // The average is taken again over the in-range runs only, and the out-of-range runs
            // are then removed with that refined value.
            widthAve = (int)((sumMaxPointsRemovedWrongP + sumMaxPointsRemovedWrongM) * 1.0 / (numP + posNum) + 0.5);  // Average width
            Fp2RemoveWrongWidth(true, widthAve);
            Fp2RemoveWrongWidth(false, widthAve); 
            // Each sign's area above the first threshold decides which sign is the main flow; a
            // tie goes to positive.
            long ampP = Fp2GetAmount(true, threshold);
            long ampM = Fp2GetAmount(false, threshold);

            Fp2CheckAndCopy(visualizer, (ampP >= ampM));

            // Must run after Fp2CheckAndCopy, because it matches each entry of _validPeaks against
            // the run list of the same sign.
            UpdateStartPoints(tmpThreshold, (ampP >= ampM));

            return true;
        }

        /// <summary>
        /// For each valid peak it finds the run whose peak index equals it and records the run
        /// start and the first sample in that run with |v| ≥ threshold. _validPeaks is drawn from
        /// the same peak list in the same order, so one forward pointer suffices and each peak's
        /// entries land at its own position, which the PWV foot methods read by peak number.
        /// </summary>
        private void UpdateStartPoints(int threshold, bool isP)
        {
            var maxPoints = isP ? _tmpMaxPointsP : _tmpMaxPointsM;
            var startPoints = isP ? _tmpStartPointsP : _tmpStartPointsM;
            _secondStartPoints.Clear();
            _firstStartPoints.Clear();
            int indexPtr = 0;
            for(int i = 0;i < _validPeaks.Count;++i)
            {
                while(indexPtr < maxPoints.Count)
                {
                    if(maxPoints[indexPtr] != _validPeaks[i])
                    {
                        ++indexPtr;
                        continue;
                    }
                    int iter = startPoints[indexPtr];
                    
                    // Scans from the run start towards the peak; if no sample reaches threshold,
                    // no second start is added for this peak.
                    while(iter <= maxPoints[indexPtr])
                    {
                        if(Math.Abs(_rawData[iter]) < threshold)
                        {
                            ++iter;
                            continue;
                        }
                        _secondStartPoints.Add(iter);
                        break;
                    }
                    _firstStartPoints.Add(startPoints[indexPtr]);
                    break;
                }
            }
        }
        /// <summary>
        /// For each peak it searches back numSteps samples for the smallest magnitude and takes
        /// that as the start of systole. numSteps is 0.3 of the gap to the next peak, rounded; the
        /// last peak uses the gap to the previous one. For peaks at 100 and 200, numSteps is 30 and
        /// samples 99 down to 70 are searched. Fewer than two peaks gives false and records
        /// nothing.
        /// </summary>
        private bool GetStartSystole(DopTraceDispImpl visualizer, IList<int> rawData)
        {
            int cnt = 0;
            if (_validPeaks.Count < 2)
                return false;
            int preStart = -1;
            for (int i = 0; i < _validPeaks.Count; ++i)
            {
                int startSystole = _validPeaks[i];
               
                int index = _validPeaks[i];
                int numSteps;
                if (i == _validPeaks.Count - 1)
                    numSteps = (int) Math.Floor(0.3 * (_validPeaks[i] - _validPeaks[i - 1]) + 0.5);
                else
                    numSteps = (int) Math.Floor(0.3 * (_validPeaks[i + 1] - _validPeaks[i]) + 0.5);
                // Skips a peak that lies too close to the buffer start; for index 8 and numSteps
                // 30, 8 − 10 ≤ 0. When index − numSteps < 0, the window is cut at sample 0.
                if ((index - numSteps/3) > 0)
                {
                    if ((index - numSteps) < 0)
                        numSteps = index;
                    for (int j = 1; j <= numSteps; ++j)//向前寻找最近的起点
                    {
                        // The comparison is strict, so among equal minima the one nearest the peak
                        // is kept.
                        if (Math.Abs(rawData[index - j]) < Math.Abs(rawData[startSystole]))
                            startSystole = index - j;
                    }
                    
                    // Starts must strictly increase; a start equal to or before the previous one
                    // is dropped.
                    if (startSystole > preStart)
                    {
                        _startSystole.Add(startSystole);
                        _startSystoleTime.Add(visualizer.PixelToTime(startSystole));
                        ++cnt;
                        preStart = startSystole;
                    }
                }
            }
            _numStartSystole[_disconIndex] = cnt;
            // n starts bound n − 1 cycles, so each processed segment adds cnt − 1.
            _numCycle += cnt - 1;
            return true;
        }

        /// <summary>
        /// Smooths the raw trace with a window chosen by the horizontal sweep setting: under 2 uses
        /// 11, under 3 uses 7, under 4 uses 5, otherwise 3. If the parameter cannot be read, 3 is
        /// used. It then runs the foot method chosen by _intersectionMethod.
        /// </summary>
        private bool GetPWVFoot(DopTraceDispImpl visualizer, IList<int> rawData)
        {
            List<double> rawDataSmoothed = new List<double>();
            Object sweep = null;
            int smoothSize = 5;
            int smoothSize2 = 5;
            if (visualizer.GetParamHorizontalSweep(out sweep) == ProcessMgr.ParamResult.Ok)
            {
                // An unboxing cast: the parameter must be a boxed double, and any other boxed type
                // throws InvalidCastException.
                double sweepf = (double)sweep;
                if(sweepf < 2.0)
                {
                    smoothSize = 11;
                    smoothSize2 = 15;
                }
                else
                {
                    if(sweepf < 3.0)
                    {
                        smoothSize = 7;
                        smoothSize2 = 11;
                    }
                    else
                    {
                        if(sweepf < 4.0)
                        {
                            smoothSize = 5;
                            smoothSize2 = 7;
                        }
                        else
                        {
                            smoothSize = 3;
                            smoothSize2 = 5;
                        }
                    }
                }
                
            }
            else
            {
                smoothSize = 3;
                smoothSize2 = 5;
            }
            MeanSmoothRawData(rawData, rawDataSmoothed, smoothSize);
            if(_intersectionMethod == 1)
                return GetPWVFootWithIntersectionMethod2(visualizer, rawDataSmoothed, rawData);
            else
            {
                return GetPWVFootWithThresholdMethod(visualizer, rawDataSmoothed, rawData, 0.2f);
            }
        }

        /// <summary>
        /// For each peak it builds the slope of the smoothed magnitude going back from the peak
        /// and, for each slope maximum, looks for where the upstroke starts. The candidate is
        /// accepted only if it lies before the peak's second start. The result is then kept no
        /// earlier than the raw minimum and pushed forward across a flat bottom.
        /// </summary>
        private bool GetPWVFootWithThresholdMethod(DopTraceDispImpl visualizer, IList<double> smoothData, IList<int> rawData, float threshold)
        {
            if(_validPeaks.Count < 2)
                return false;
            int preStart = -1;
            int cnt = 0;
            for (int peakID = 0; peakID < _validPeaks.Count; ++peakID)
            {
                int index = _validPeaks[peakID];
                int numSteps;
                // Peaks too close to the buffer start are skipped, with the same rule as
                // GetStartSystole.
                if(!GetNumSteps(peakID, out numSteps))
                {
                    continue;
                }
                
                List<double> diffs = new List<double>();
                List<int> peaksOfDiffs = GetPWVDerivatives(peakID, index, numSteps, smoothData, diffs);

                int firstMaximataPtr = 0;
                int maximaOfDiffs = 0;
                int secondStart = _secondStartPoints[peakID];
                while(firstMaximataPtr < peaksOfDiffs.Count)
                {
                    double maxVal = diffs[peaksOfDiffs[firstMaximataPtr]];
                    int preEdge = index - peaksOfDiffs[firstMaximataPtr];
                    double sqrtV = maxVal * 0.5;
                    // The scan begins at the slope maximum and moves back in time while the slope
                    // stays positive. start ends at the earliest sample whose slope is still above
                    // half the maximum.
                    int start = preEdge;
                    
                    //Find rising edge
                    for(int i = index - start;i < numSteps;++i)
                    {
                        if(diffs[i] > sqrtV)
                        {
                            start = index - i;
                        }
                        if(diffs[i] < 0)
                            break;
                    }
                    sqrtV = maxVal * threshold;
                    int end = start;
                    // From that edge, moving further back, the foot is the first sample whose
                    // earlier neighbour's slope has fallen to threshold × maximum; for a maximum
                    // of 10 and a ratio of 0.2 that is a slope of 2 or less.
                    for (int i = index - start; i < numSteps; ++i)
                    {
                        if (diffs[i + 1] <= sqrtV)
                        {
                            end = index - i;
                            break;
                        }
                    }
                    // Slope peaks are visited from nearest the peak to farthest, so the last one
                    // accepted, the earliest in time, wins.
                    if(end < secondStart)
                        maximaOfDiffs = end;
                    ++firstMaximataPtr;
                }
                //Find the minimum which will be the optimal cut point
                int minValueIndex = GetPWVMinValueIndex(peakID, index, numSteps, rawData);
                // A candidate earlier than the raw minimum, or no candidate at all (0), is
                // replaced by the minimum.
                if(maximaOfDiffs < minValueIndex)
                    maximaOfDiffs = minValueIndex;
                else
                {
                    // Moves forward over samples equal to the foot value, but no further than the
                    // second start, so the foot sits at the end of a flat bottom.
                    for(int i = maximaOfDiffs + 1;i < secondStart;++i)
                    {
                        if(rawData[i] == rawData[maximaOfDiffs])
                            maximaOfDiffs = i;
                        else
                        {
                            break;
                        }
                    }
                }
                if(maximaOfDiffs > preStart)
                {
                    _startSystole.Add(maximaOfDiffs);
                    _startSystoleTime.Add(visualizer.PixelToTime(maximaOfDiffs));
                    ++cnt;
                    preStart = maximaOfDiffs;
                }
            }
            _numStartSystole[_disconIndex] = cnt;
            _numCycle += cnt - 1;
            return true;
        }

        /// <summary>
        /// Finds the foot as the point where a line fitted to the upstroke reaches the mean level
        /// near the diastolic minimum. The minimum search stops at the cutoff baseline, the mean
        /// uses up to 14 samples ending at that minimum, and the line is fitted through the 5
        /// smoothed samples ending at the run start. For a fit of y = 5x − 400 and a mean of 100,
        /// the crossing is x = (100 + 400) / 5 = 100.
        /// </summary>
        private bool GetPWVFootWithIntersectionMethod2(DopTraceDispImpl visualizer, IList<double> smoothData, IList<int> rawData)
        {
            if(_validPeaks.Count < 2)
                return false;
            int preStart = -1;
            int cnt = 0;
            for (int peakID = 0; peakID < _validPeaks.Count; ++peakID)
            {
                int index = _validPeaks[peakID];
                int numSteps;
                if (!GetNumSteps(peakID, out numSteps))
                {
                    continue;
                }
                int baseLine = GetBaseLine(visualizer);
                int minValueIndex = GetPWVMinValueIndex(peakID, index, numSteps, rawData, baseLine);
                const int initSize = 13;
                double meanAround = 0f;
                double sumAround = 0;
                // The window starts up to 13 samples before the minimum; indexes below 0 are
                // skipped, so near the buffer start the mean uses fewer samples.
                for(int i = minValueIndex - initSize;i <= minValueIndex;++i)
                {
                    if(i < 0)
                        continue;
                    meanAround += Math.Abs(rawData[i]);
                    sumAround += 1.0;
                }
                meanAround /= sumAround;
                List<double> smoothDataPart = new List<double>();
                List<double> smoothDataIdx = new List<double>();
                const int fittingSize = 4;
                for(int i = _firstStartPoints[peakID] - fittingSize;i <= _firstStartPoints[peakID];++i)
                {
                    smoothDataPart.Add(Math.Abs(smoothData[i]));
                    smoothDataIdx.Add(i);
                }
                double slope = 0.0;
                double intercept = 0.0;
                GetLineFitting(smoothDataPart, smoothDataIdx, out slope, out intercept);
                int minIndex = (int)((meanAround - intercept) / slope + 0.5);
                // The baseline-free minimum is the lower limit: a crossing earlier than it is
                // replaced by it.
                minValueIndex = GetPWVMinValueIndex(peakID, index, numSteps, rawData);
                if(minIndex < minValueIndex)
                    minIndex = minValueIndex;
                else
                {
                    // Moves forward over samples equal to the crossing value, up to the second
                    // start, as the threshold method does.
                    for(int i = minIndex + 1;i < _secondStartPoints[peakID];++i)
                    {
                        if(rawData[i] == rawData[minIndex])
                            minIndex = i;
                        else
                            break;
                    }
                }
                if(minIndex > preStart)
                {
                    _startSystole.Add(minIndex);
                    _startSystoleTime.Add(visualizer.PixelToTime(minIndex));
                    ++cnt;
                    preStart = minIndex;
                }
            }
            _numStartSystole[_disconIndex] = cnt;
            _numCycle += cnt - 1;
            return true;
        }

        /// <summary>
        /// Works like the threshold method, but each slope maximum gives a line fitted over ±size
        /// smoothed samples around it; its crossing with the mean magnitude of the 5 samples ending
        /// at the raw minimum is the candidate foot.
        /// </summary>
        private bool GetPWVFootWithIntersectionMethod(DopTraceDispImpl visualizer, IList<double> smoothData, IList<int> rawData, int size)
        {
            if (_validPeaks.Count < 2)
                return false;
            int preStart = -1;
            int cnt = 0;
            for (int peakID = 0; peakID < _validPeaks.Count; ++peakID)
            {
                int index = _validPeaks[peakID];
                int numSteps;
                if (!GetNumSteps(peakID, out numSteps))
                {
                    continue;
                }

                List<double> diffs = new List<double>();
                List<int> peaksOfDiffs = GetPWVDerivatives(peakID, index, numSteps, smoothData, diffs);


                int minValueIndex = GetPWVMinValueIndex(peakID, index, numSteps, rawData);
                int tmpSize = 5;
                int meanAmp = 0;
                int numPos = 0;

                for (int i = 0; i < tmpSize; i++)
                {
                    if ((minValueIndex - i) < 0)
                        break;
                    meanAmp += Math.Abs(rawData[minValueIndex - i]);
                    numPos++;
                }
                // meanAmp and numPos are integers, so the mean is truncated before it becomes a
                // double: 23 / 5 gives 4.
                double meanAvg = meanAmp / numPos;
                int fittingSize = size;

                int firstMaximataPtr = 0;
                int maximaOfDiffs = 0;
                int secondStart = _secondStartPoints[peakID];
                while (firstMaximataPtr < peaksOfDiffs.Count)
                {
                    double maxVal = diffs[peaksOfDiffs[firstMaximataPtr]];
                    int preEdge = index - peaksOfDiffs[firstMaximataPtr];
                    List<double> fittingPoints = new List<double>();
                    List<double> fittingIndexes = new List<double>();

                    for (int i = preEdge - fittingSize; i <= preEdge + fittingSize; i++)
                    {
                        // Fit points outside the buffer are skipped, so near the ends the line
                        // uses fewer samples.
                        if ((i < 0) || (i > (rawData.Count - 1)))
                            continue;
                        fittingPoints.Add(Math.Abs(smoothData[i]));
                        fittingIndexes.Add(i);
                    }
                    double slope = 0.0;
                    double intercept = 0.0;
                    GetLineFitting(fittingPoints, fittingIndexes, out slope, out intercept);
                    int intX = (int)((meanAvg - intercept) / slope + 0.5);
                    if (intX < secondStart)
                        maximaOfDiffs = intX;
                    ++firstMaximataPtr;
                }
                if (maximaOfDiffs < minValueIndex)
                    maximaOfDiffs = minValueIndex;

                if (maximaOfDiffs > preStart)
                {
                    _startSystole.Add(maximaOfDiffs);
                    _startSystoleTime.Add(visualizer.PixelToTime(maximaOfDiffs));
                    ++cnt;
                    preStart = maximaOfDiffs;
                }
            }
            _numStartSystole[_disconIndex] = cnt;
            _numCycle += cnt - 1;
            return true;
        }

        /// <summary>
        /// derivatives[i] is the central slope of |data| at startIndex − i, positive where the
        /// magnitude rises in time towards the peak; the entries at 0 and numSteps are 0. A segment
        /// opens when the slope exceeds 0.1 at or after the run start and closes when it drops
        /// below −0.1 or the scan ends; the step of the largest slope in each segment is returned.
        /// </summary>
        private List<int> GetPWVDerivatives(int peakIndex, int startIndex, int numSteps, 
            IList<double> rawData, List<double> derivatives)
        {
            /*
             rawData[startIndex] is the starting point
             derivatives.Count = numSteps + 1
             returns peaks of derivatives
             */
            derivatives.Clear();
            int minValueIndex = _firstStartPoints[peakIndex];
            int step = 0;
            bool found = false;
            List<int> peaksOfDiffs = new List<int>();
            double maxVal = double.MinValue;
            double deltaPix = 0;
            for(int i = 0;i <= numSteps; ++i)
            {
                if(i == 0 || i == numSteps)
                    deltaPix = 0;
                else
                    deltaPix = (Math.Abs(rawData[startIndex - i + 1]) - Math.Abs(rawData[startIndex - i - 1]))/2;
                derivatives.Add(deltaPix);
                if(deltaPix > 0.1 && !found && ((startIndex - i) >= minValueIndex))
                {
                    found = true;
                    // maxVal is reset only when a segment opens. While none is open it keeps
                    // tracking, so a larger slope seen before the next opening can set that
                    // segment's step.
                    maxVal = double.MinValue;
                }
                if(maxVal < deltaPix)
                {
                    maxVal = deltaPix;
                    step = i;
                }
                if((deltaPix < -0.1 || i == numSteps) && found)
                {
                    peaksOfDiffs.Add(step);
                    found = false;
                }
            }
            return peaksOfDiffs;
        }

        /// <summary>
        /// Returns the sample with the smallest |value| from the peak's run start back to
        /// startIndex − numSteps. If the run start is at or after the peak, the scan starts at one
        /// sample back. For a peak at 200, run start 185 and numSteps 30, samples 185 down to 170
        /// are checked. Ties keep the sample nearest the peak, and if the run start lies more than
        /// numSteps back, the peak itself is returned.
        /// </summary>
        private int GetPWVMinValueIndex(int peakIndex, int startIndex, int numSteps, IList<int> rawData)
        {
            int val = 0;
            int minValueIndex = startIndex;
            int minIndex = _firstStartPoints[peakIndex];
            for (int i = ((startIndex - minIndex) <= 0 ? 1 : startIndex - minIndex); i <= numSteps; ++i)
            {
                val = startIndex - i;
                if (Math.Abs(rawData[val]) < Math.Abs(rawData[minValueIndex]))
                    minValueIndex = val;
            }
            return minValueIndex;
        }

        /// <summary>
        /// Same scan, but it stops at the first sample whose magnitude is at or below baseLine, and
        /// ties move the minimum further back in time.
        /// </summary>
        private int GetPWVMinValueIndex(int peakIndex, int startIndex, int numSteps, IList<int> rawData, int baseLine)
        {
            int val = 0;
            int minValueIndex = startIndex;
            int minIndex = _firstStartPoints[peakIndex];
            for (int i = ((startIndex - minIndex) <= 0 ? 1 : startIndex - minIndex); i <= numSteps; ++i)
            {
                val = startIndex - i;
                if (Math.Abs(rawData[val]) <= baseLine)
                    break;
                if (Math.Abs(rawData[val]) <= Math.Abs(rawData[minValueIndex]))
                    minValueIndex = val;
            }
            return minValueIndex;
        }

        /// <summary>
        /// Least-squares line y = a·x + b. For (0,1), (1,3) and (2,5): n = 3, Σx² = 5, Σx = 3, Σxy
        /// = 13, Σy = 9, det = 15 − 9 = 6, a = (39 − 27) / 6 = 2 and b = (45 − 39) / 6 = 1. When
        /// the counts differ, or det is about zero (fewer than two distinct x values), a and b stay
        /// 0.
        /// </summary>
        private void GetLineFitting(List<double> ypoints, List<double> xpoints, out double a, out double b)//拟合法求直线参数
        {
            a = 0.0;
            b = 0.0;
            if (ypoints.Count != xpoints.Count)
                return;
            double ddx = 0.0, dX = 0.0, dXY = 0.0, dY = 0.0;
            for (int i = 0; i < ypoints.Count; i++)
            {
                ddx += xpoints[i] * xpoints[i];
                dX += xpoints[i];
                dXY += xpoints[i] * ypoints[i];
                dY += ypoints[i];
            }

            int n = ypoints.Count;
            double det = n * ddx - dX * dX;
            if (Math.Abs(det) > 0.000001)
            {
                a = (n * dXY - dX * dY) / det;
                b = (ddx * dY - dX * dXY) / det;
            }
        }

        /// <summary>
        /// A running median over size samples; the first and last size/2 samples are copied
        /// unchanged.
        /// </summary>
        private void MedianSmoothRawData(IList<int> rawData, IList<int> smoothedRawData, int size = 5)
        {
            smoothedRawData.Clear();
            int[] tmp = new int[size];
            for (int i = 0; i < rawData.Count; ++i)
            {
                if ((i >= size/2) && (i + size/2 < rawData.Count))
                {
                    for (int j = 0; j < size; ++j)
                    {
                        tmp[j] = rawData[i - size/2 + j];
                    }
                    Array.Sort(tmp);
                    smoothedRawData.Add(tmp[size/2]);
                }
                else
                {
                    smoothedRawData.Add(rawData[i]);
                }
            }

        }

        /// <summary>
        /// A running mean that keeps one sum. It is filled once at the first full window and then
        /// updated by dropping the sample that leaves and adding the one that enters, with each
        /// mean rounded to an integer. For size 5, indexes 2..Count − 3 are averaged and the rest
        /// are copied. If Count &lt; size, no window is full and everything is copied.
        /// </summary>
        private void MeanSmoothRawData(IList<int> rawData, IList<int> smoothData, int size = 5)
        {
            smoothData.Clear();
            double sum = 0;
            for (int i = 0; i < rawData.Count; ++i)
            {
                if ((i >= size / 2) && (i + size / 2 < rawData.Count))
                {
                    if(i == size/2)
                    {
                        for (int j = 0; j < size; ++j)
                        {
                            sum += rawData[i - size / 2 + j];
                        }
                        smoothData.Add((int) (sum / size + 0.5));
                    }
                    else
                    {
                        sum -= rawData[i - size/2 - 1];
                        sum += rawData[i + size/2 ];
                        smoothData.Add((int)(sum / size + 0.5));
                    }
                }
                else
                {
                    smoothData.Add(rawData[i]);
                }
            }

        }
        /// <summary>
        /// The same sliding mean as above, keeping the fractional result instead of rounding.
        /// </summary>
        private void MeanSmoothRawData(IList<int> rawData, IList<double> smoothData, int size = 5)
        {
            smoothData.Clear();
            double sum = 0;
            for (int i = 0; i < rawData.Count; ++i)
            {
                if ((i >= size / 2) && (i + size / 2 < rawData.Count))
                {
                    if (i == size / 2)
                    {
                        for (int j = 0; j < size; ++j)
                        {
                            sum += rawData[i - size / 2 + j];
                        }
                        smoothData.Add(sum / size);
                    }
                    else
                    {
                        sum -= rawData[i - size / 2 - 1];
                        sum += rawData[i + size / 2];
                        smoothData.Add(sum / size);
                    }
                }
                else
                {
                    smoothData.Add(rawData[i]);
                }
            }
        }

        /// <summary>
        /// Applies the window rule of GetStartSystole to peak i. It needs at least two peaks, which
        /// callers check, and returns false when the peak is too close to the buffer start to
        /// search.
        /// </summary>
        private bool GetNumSteps(int i, out int numSteps)
        {
            int index = _validPeaks[i];
            if (i == _validPeaks.Count - 1)
                numSteps = (int)Math.Floor(0.3 *
                    (_validPeaks[i] - _validPeaks[i - 1]) + 0.5);
            else
                numSteps = (int)Math.Floor(0.3 *
                    (_validPeaks[i + 1] - _validPeaks[i]) + 0.5);
            if ((index - numSteps / 3) > 0)
            {
                if ((index - numSteps) < 0)
                    numSteps = index;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The product of height and cutoff, truncated; for example 400 × 0.05 gives 20.
        /// </summary>
        private int GetBaseLine(DopTraceDispImpl visualizer)
        {
            return (int) (visualizer.ViewPortHeight() * visualizer.CutOffFreq());
        }

        /// <summary>
        /// Turns the chosen sign's run peaks into _validPeaks in two passes. The first marks a peak
        /// as an outlier when it differs by more than 1.5 times from a moving reference height. For
        /// heights 100, 160 and 150: 160 &gt; 150 marks index 0 and 160 becomes the reference; 150
        /// is within range, so it becomes the new reference. The second pass merges peaks closer
        /// than MinHeartCycleTime, keeping the taller one. With fewer than two peaks nothing is
        /// added.
        /// </summary>
        private void Fp2CheckAndCopy(DopTraceDispImpl visualizer, bool isP)
        {
            var tmp_maxPoints = isP ? _tmpMaxPointsP : _tmpMaxPointsM;

            int numMaxPointsMain = tmp_maxPoints.Count;
            if (numMaxPointsMain < 2)
                return;

            List<int> t_maxPointsMerged = new List<int>();
            int maxPointsHeight = Math.Abs(_rawData[tmp_maxPoints[0]]);
            int utmp0 = 0;
            for (int i = 1; i < numMaxPointsMain; i++)
            {
                int utmp = Math.Abs(_rawData[tmp_maxPoints[i]]);
                if (maxPointsHeight * PeakMaxRatio < utmp)
                {
                    t_maxPointsMerged.Add(utmp0);
                    maxPointsHeight = utmp;
                    utmp0 = i;
                }
                else if (maxPointsHeight > PeakMaxRatio * utmp)
                    t_maxPointsMerged.Add(i);
                else
                {
                    maxPointsHeight = utmp;
                    utmp0 = i;
                }
            }
            // The sentinel −1 never equals a loop index, so the marked list is never read past its
            // end.
            t_maxPointsMerged.Add(-1);
            int j = 0;
            int prePoint = -1;
            double preTime = 0;
            for (int i = 0; i < numMaxPointsMain; i++)
            {
                if (i == t_maxPointsMerged[j])
                {
                    j++;
                    continue;
                }
                int tmpPoint = tmp_maxPoints[i];
                double tmpTime = visualizer.PixelToTime(tmpPoint);
                if (prePoint != -1)
                {
                    double deltaTime = tmpTime - preTime;
                    // When the pending peak is taller, the current one is dropped and preTime
                    // stays at the kept peak. Otherwise the pending peak is replaced, even on a
                    // tie.
                    if (deltaTime < MinHeartCycleTime)
                    {
                        int cmp1 = Math.Abs(_rawData[prePoint]);
                        int cmp2 = Math.Abs(_rawData[tmpPoint]);
                        if (cmp1 > cmp2)
                            continue;
                    }
                    else
                    {
                        _validPeaks.Add(prePoint);
                    }
                }
                prePoint = tmpPoint;
                preTime = tmpTime;
            }
            if (prePoint != -1)
                _validPeaks.Add(prePoint);
        }

        /// <summary>
        /// Sums the magnitude above threshold over every sample of every run of one sign; for a run
        /// of 25, 40 and 15 with threshold 20 this gives 5 + 20 = 25.
        /// </summary>
        long Fp2GetAmount(bool isP, int threshold)
        {
            IList<int> tmp_startPoints, tmp_endPoints, tmp_maxPoints;
            if(isP)
            {
                tmp_startPoints = _tmpStartPointsP;
                tmp_endPoints = _tmpEndPointsP;
                tmp_maxPoints = _tmpMaxPointsP;
            }
            else
            {
                tmp_startPoints = _tmpStartPointsM;
                tmp_endPoints = _tmpEndPointsM;
                tmp_maxPoints = _tmpMaxPointsM;
            }
            long sumAmp = 0;
            int numMaxPoints = tmp_maxPoints.Count;
            for (int i = 0; i < numMaxPoints; i++)
            {
                int startPt = tmp_startPoints[i];
                int endPt = tmp_endPoints[i];
                for (int j = startPt; j <= endPt; j++)
                {
                    int tmp0 = (Math.Abs(_rawData[j]) - threshold);
                    if (tmp0 > 0)
                        sumAmp += tmp0;
                }
            }
            return sumAmp;
        }

        /// <summary>
        /// Merges neighbouring runs split by a short gap. When either run is wider than twice the
        /// gap, run i is dropped, run i + 1 takes its start, and it takes its peak if that is at
        /// least as tall. In a chain of merges, a pair whose total span exceeds twice the larger of
        /// the earlier width and the next run's width is not merged. It then keeps runs longer than
        /// three samples and returns their summed width.
        /// </summary>
        int Fp2GetUnion(bool isP)
        {
            IList<int> tmp_startPoints, tmp_endPoints, tmp_maxPoints;
            if (isP)
            {
                tmp_startPoints = _tmpStartPointsP;
                tmp_endPoints = _tmpEndPointsP;
                tmp_maxPoints = _tmpMaxPointsP;
            }
            else
            {
                tmp_startPoints = _tmpStartPointsM;
                tmp_endPoints = _tmpEndPointsM;
                tmp_maxPoints = _tmpMaxPointsM;
            }
            List<int> removeIdx = new List<int>();
            int tmpSum = 0;
            int numMaxPoints = tmp_maxPoints.Count;
            bool removeCurWidth = false;
            int preUnionWidth = 0;
            for (int i = 0; i < numMaxPoints - 1; i++)
            {
                int startPt = tmp_startPoints[i];
                int startPtNext = tmp_startPoints[i + 1];
                int endPt = tmp_endPoints[i];
                int endPtNext = tmp_endPoints[i + 1];
                int originPtMain = tmp_maxPoints[i];
                int originPtNext = tmp_maxPoints[i + 1];
                int negWidth = endPt - startPt + 1;
                int negWidthNext = endPtNext - startPtNext + 1;
                int posWidthUnion = startPtNext - endPt - 1;
                int totalWidthUnion = negWidth + negWidthNext + posWidthUnion;
                if (removeCurWidth)
                {
                    int uMax = preUnionWidth > negWidthNext ? preUnionWidth : negWidthNext;
                    if (totalWidthUnion > uMax * 2)
                    {
                        removeCurWidth = false;
                        continue;
                    }
                }
                if ((negWidth > posWidthUnion * 2) || (negWidthNext > posWidthUnion * 2))
                {
                    removeIdx.Add(i);
                    // For example, runs 10..19 and 23..30 have widths 10 and 8 and a gap of 3.
                    // Since 10 > 6 they merge, and the second becomes 10..30.
                    tmp_startPoints[i + 1] = startPt;
                    if (Math.Abs(_rawData[originPtMain]) >= Math.Abs(_rawData[originPtNext]))
                        tmp_maxPoints[i + 1] = originPtMain;
                    if (!removeCurWidth)
                        preUnionWidth = (negWidth > negWidthNext) ? negWidth : negWidthNext;
                    removeCurWidth = true;
                }
                else
                    removeCurWidth = false;
            }
            removeIdx.Add(-1);

            int j = 0;
            int k = 0;
            for (int i = 0; i < numMaxPoints; i++)
            {
                if (removeIdx[j] == i)
                {
                    j++;
                    continue;
                }
                int startPt = tmp_startPoints[i];
                int endPt = tmp_endPoints[i];
                int maxPoint = tmp_maxPoints[i];
                if (startPt + 2 < endPt)
                {
                    if (k != i)
                    {
                        tmp_startPoints[k] = startPt;
                        tmp_endPoints[k] = endPt;
                        tmp_maxPoints[k] = maxPoint;
                    }
                    k++;
                    tmpSum += (endPt - startPt + 1);
                }
            }
            ResizeList<int>(tmp_startPoints, k);
            ResizeList<int>(tmp_endPoints, k);
            ResizeList<int>(tmp_maxPoints, k);
            return tmpSum;
        }

        /// <summary>
        /// The peak threshold test covers indexes 0 to Count − 2 only. Every run, the last one
        /// included, must also have start + 2 &lt; end to be kept. The kept runs are compacted in
        /// place and their summed width is returned.
        /// </summary>
        int Fp2RemoveWrongMaxPoint(bool isP, int threshold)
        {
            IList<int> tmp_startPoints, tmp_endPoints, tmp_maxPoints;
            if (isP)
            {
                tmp_startPoints = _tmpStartPointsP;
                tmp_endPoints = _tmpEndPointsP;
                tmp_maxPoints = _tmpMaxPointsP;
            }
            else
            {
                tmp_startPoints = _tmpStartPointsM;
                tmp_endPoints = _tmpEndPointsM;
                tmp_maxPoints = _tmpMaxPointsM;
            }
            List<int> removeIdx = new List<int>();
            int sumWidth = 0;
            int numMaxPoints = tmp_maxPoints.Count;
            int maxPoint = 0;
            for (int i = 0; i < numMaxPoints - 1; i++)
            {
                maxPoint = tmp_maxPoints[i];
                if (Math.Abs(_rawData[maxPoint]) < threshold)
                    removeIdx.Add(i);
            }

            // The sentinel ends the ascending removal list; k reads it and j is the write position
            // of the compaction.
            removeIdx.Add(-1);

            int j = 0;
            int k = 0;
            for (int i = 0; i < numMaxPoints; i++)
            {
                if (removeIdx[k] == i)
                {
                    k++;
                    continue;
                }
                int startPt = tmp_startPoints[i];
                int endPt = tmp_endPoints[i];
                int maxPoint2 = tmp_maxPoints[i];
                if (startPt + 2 < endPt)
                {
                    if (j != i)
                    {
                        tmp_startPoints[j] = startPt;
                        tmp_endPoints[j] = endPt;
                        tmp_maxPoints[j] = maxPoint2;
                    }
                    j++;
                    sumWidth += (endPt - startPt + 1);
                }
            }
            ResizeList<int>(tmp_startPoints, j);
            ResizeList<int>(tmp_endPoints, j);
            ResizeList<int>(tmp_maxPoints, j);
            return sumWidth;
        }
        /// <summary>
        /// Only reads the lists. It returns widthSum minus the widths of runs outside [0.35, 3.0] ×
        /// widthAve and reports how many runs are within range. For an average of 10, widths 4 to
        /// 30 count and 3 or 31 do not.
        /// </summary>
        int Fp2GetWidth(bool isP, int widthSum, int widthAve, out int num)
        {
            /* remove maximals with only 1 point in its width, update sum_width and numMaxPointsNew */
            IList<int> tmp_startPoints, tmp_endPoints, tmp_maxPoints;
            if (isP)
            {
                tmp_startPoints = _tmpStartPointsP;
                tmp_endPoints = _tmpEndPointsP;
                tmp_maxPoints = _tmpMaxPointsP;
            }
            else
            {
                tmp_startPoints = _tmpStartPointsM;
                tmp_endPoints = _tmpEndPointsM;
                tmp_maxPoints = _tmpMaxPointsM;
            }
            int numMaxPointsMain = tmp_maxPoints.Count;
            int numMaxPointsNew = numMaxPointsMain;
            int sumWidthNew = widthSum;

            for (int i = 0; i < numMaxPointsMain; i++)
            {
                int startPtWidth = tmp_endPoints[i] - tmp_startPoints[i] + 1;
                if ((MinPeakWidthRatio * widthAve > startPtWidth) || (startPtWidth > widthAve * MaxPeakWidthRatio))
                {
                    numMaxPointsNew--;
                    sumWidthNew -= startPtWidth;
                }
            }
            num = numMaxPointsNew;
            return sumWidthNew;
        }
        /// <summary>
        /// Removes in place the runs whose width is outside the same 0.35–3.0 band, keeping the
        /// order of the three lists.
        /// </summary>
        void Fp2RemoveWrongWidth(bool isP, int widthAve)
        {
            IList<int> tmp_startPoints, tmp_endPoints, tmp_maxPoints;
            if (isP)
            {
                tmp_startPoints = _tmpStartPointsP;
                tmp_endPoints = _tmpEndPointsP;
                tmp_maxPoints = _tmpMaxPointsP;
            }
            else
            {
                tmp_startPoints = _tmpStartPointsM;
                tmp_endPoints = _tmpEndPointsM;
                tmp_maxPoints = _tmpMaxPointsM;
            }
            int numMaxPointsMain = tmp_maxPoints.Count;
            List<int> removeIdx = new List<int>();

            for (int i = 0; i < numMaxPointsMain; i++)
            {
                int width = tmp_endPoints[i] - tmp_startPoints[i] + 1;
                if ((MinPeakWidthRatio * widthAve > width) || (width > widthAve * MaxPeakWidthRatio))
                {
                    removeIdx.Add(i);
                }
            }
            removeIdx.Add(-1);
            int j = 0;
            int k = 0;
            for (int i = 0; i < numMaxPointsMain; i++)
            {
                if (removeIdx[j] == i)
                {
                    j++;
                    continue;
                }
                if (i != k)
                {
                    tmp_startPoints[k] = tmp_startPoints[i];
                    tmp_endPoints[k] = tmp_endPoints[i];
                    tmp_maxPoints[k] = tmp_maxPoints[i];
                }
                k++;
            }
            ResizeList<int>(tmp_startPoints, k);
            ResizeList<int>(tmp_endPoints, k);
            ResizeList<int>(tmp_maxPoints, k);
        }

        /// <summary>
        /// Maps a group number across segments to one cycle, given as the start indexes of two
        /// neighbouring starts. A segment with n starts offers n − aveNum groups and needs at least
        /// aveNum + 1 starts. Groups count back from each segment's last start, and index picks a
        /// cycle within the group. For one segment with 5 starts and aveNum 2: which 0, index 0
        /// gives starts 3→4; which 2, index 1 gives starts 0→1.
        /// </summary>
        public bool GetCycleIndex(ref int start, ref int end, int which, int index, int aveNum)
        {
            if ((which > (_numCycle - aveNum)) || (index >= aveNum))
                return false;
            //找cycle所对应的index值
            int length = _numStartSystole.Length;
            int tmpNumStart = 0;
            int tmpNumCycle = which;
            for (int i = 0; i < length; i++)
            {
                int tmp = _numStartSystole[i];
                tmpNumStart += tmp;
                if (tmp < (aveNum + 1))
                    continue;
                else if (tmpNumCycle < tmp - aveNum)
                {
                    // tmpNumStart − tmp is the first global index of this segment, so s always
                    // lies at least one index into it and s − 1 is never negative.
                    int s = tmpNumStart - tmpNumCycle - index - 1;
                    end = _startSystole[s];
                    start = _startSystole[s - 1];
                    return true;
                }
                tmpNumCycle -= (tmp - aveNum);
            }
            return false;
        }

        /// <summary>
        /// Works exactly like GetCycleIndex but returns the shifted start times instead of indexes.
        /// </summary>
        public bool GetCycleTime(ref double start, ref double end, int which, int index, int aveNum)
        {
            if ((which > (_numCycle - aveNum)) || (index >= aveNum))
                return false;
            //找cycle所对应的index值
            int length = _numStartSystole.Length;
            int tmpNumStart = 0;
            int tmpNumCycle = which;
            for (int i = 0; i < length; i++)
            {
                int tmp = _numStartSystole[i];
                tmpNumStart += tmp;
                if (tmp < (aveNum + 1))
                    continue;
                else if (tmpNumCycle < tmp - aveNum)
                {
                    int s = tmpNumStart - tmpNumCycle - index - 1;
                    end = _startSystoleTime[s];
                    start = _startSystoleTime[s - 1];
                    return true;
                }
                tmpNumCycle -= (tmp - aveNum);
            }
            return false;
        }

        /// <summary>
        /// Gives the number of groups GetCycleIndex accepts. For aveNum 1 it is _numCycle.
        /// Otherwise it sums n − aveNum over segments with more than aveNum starts: counts 5, 2 and
        /// 4 with aveNum 2 give 3 + 0 + 2 = 5. Below 1 it gives 0.
        /// </summary>
        public int GetNumCycle(int aveNum)
        {
            if (aveNum < 1)
                return 0;
            if (aveNum == 1)
            {
                if (_numCycle == 0)
                    return 0;
                return _numCycle;
            }
            int length = _numStartSystole.Length;
            int ans = 0;
            for (int i = 0; i < length; i++)
            {
                int tmp = _numStartSystole[i] - aveNum;
                if (tmp > 0)
                    ans += tmp;
            }
            return ans;
        }

        /// <summary>
        /// The number of leading samples GetPeak scans: the viewport width in live and replay mode,
        /// the segment end in PWV mode.
        /// </summary>
        private int _numDataPoints;
        private int _maxPlus;
        private int _maxMinus;
        /// <summary>
        /// The segment currently being traced; selects the _numStartSystole slot that the start
        /// searches write.
        /// </summary>
        private int _disconIndex;
        private int _numCycle;
        #region define for fp2
        const double PeakCoeff = 1.000;
        /// <summary>
        /// Runs wider than three times, or narrower than 0.35 times, the average width are left out
        /// of the average and removed.
        /// </summary>
        const double MaxPeakWidthRatio = 3.0;
        const double MinPeakWidthRatio = 0.35;
        /// <summary>
        /// The height ratio above which Fp2CheckAndCopy treats a peak as an outlier against its
        /// neighbour.
        /// </summary>
        const double PeakMaxRatio = 1.5;
        #endregion

        /// <summary>
        /// Returns the same live list as StartSystoleTime.
        /// </summary>
        public IList<double> GetStartSystoleTimeP()
        {
            return _startSystoleTime;
        }

        /// <summary>
        /// Trims from the end or pads with default(T) to reach newSize; it has to work through
        /// IList, because List&lt;T&gt;.RemoveRange is not on that interface.
        /// </summary>
        private void ResizeList<T>(IList<T> list, int newSize)
        {
            if(newSize < list.Count)
            {
                for(int i = list.Count - 1;i >= newSize;--i)
                {
                    list.RemoveAt(i);
                }
            }
            else if (newSize > list.Count)
            {
                for (int i = list.Count; i < newSize; ++i)
                {
                    list.Add(default(T));
                }
            }
        }
    }
}
