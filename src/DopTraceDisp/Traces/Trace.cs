/*
 * Builds the Max and Mean envelope polylines of a Doppler spectral display from per-vector Doppler
 * data, then derives per-heart-cycle measurements from the Max envelope. The Estimate*Envelope
 * methods write one point per pixel column, choosing the vector with the largest excursion that
 * falls in each column. LiveProcessing, ReplayProcessing and ReplayProcessingPWV ask the
 * TraceList's DopAutoTrace for cycle boundaries and call CalcAutoValues once per cycle slot.
 * CalcAutoValues places marker TracePoints and adds one value per slot to each DataBuffer. Markers
 * keep both a pixel and a time, so ReCalcAutoValues can re-project them with TimeToPixel and
 * recompute. Subclasses chosen by Factory supply the peak, minimum and per-vector envelope
 * searches.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.DataBuffers;

namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.Traces
{
    internal abstract class Trace
    {
        private const bool LogError = false;
        /// <summary>
        /// Velocity of the global peak marker, which is slot 0 of _peakValue. GlobalPeak sets it
        /// through its out parameter, and ReplayProcessing and CalcAutoValues set it by converting
        /// that marker's pixel position.
        /// </summary>
        private double _vpval;
        /// <summary>
        /// Number of cycle slots. SetMAPoint, IsMAPointBetween and MoveMAPoint ignore or reject any
        /// slot index at or above this value, and ReCalcAutoValues loops over exactly this many
        /// slots.
        /// </summary>
        private int _averagecycle; // global average cycle.
        /// <summary>
        /// Time of the newest cycle start handled by LiveProcessing. InitTrace and Reset set it to
        /// -1 so that the first real cycle time is always accepted.
        /// </summary>
        private double _prevStartCycle; // previous startTime of cycle

        /// <summary>
        /// Type string given to the constructor and returned unchanged by GetTraceType. This field
        /// shares its name with the TraceType class used by MaxTrace and MeanTrace.
        /// </summary>
        protected string TraceType;

        /// <summary>
        /// Outer envelope. Every measurement helper reads only this trace's polyline, and the
        /// Estimate*Envelope methods overwrite it column by column.
        /// </summary>
        protected TraceType MaxTrace;
        protected TraceType MeanTrace; //mean

        /// <summary>
        /// In this class it is only reset to 0 by Reset.
        /// </summary>
        protected int CurrentCycleIndex;

        private readonly ProcData _procData;
        private readonly DopTraceDispImpl _visualizer;

        /// <summary>
        /// Fills the per-vector noise array used by every Estimate*Envelope call. SetTraceType
        /// changes its detector setting.
        /// </summary>
        protected AutoDopTraceProcess _traceDector;

        /// <summary>
        /// Passed into every CalcNoise call together with _specCache. ClearNoiseCache empties both
        /// before replay estimation, inside Reset and inside SetTraceType.
        /// </summary>
        private RingBuffer2WithAddress _noiseCache;
        private SpectrumCache _specCache;

        /// <summary>
        /// Each measurement buffer gets one value per cycle slot through Add(value, slot) in
        /// CalcAutoValues. InitTrace sizes every buffer to the current slot count.
        /// </summary>
        private readonly DataBuffer _vps = new();
        private readonly DataBuffer _vedPoint = new();
        private readonly DataBuffer _vmd = new();
        private readonly DataBuffer _heartRate = new();
        private readonly DataBuffer _vti = new();

        private readonly DataBuffer _accel = new();
        private readonly DataBuffer _at = new();
        private readonly DataBuffer _et = new();
        private readonly DataBuffer _tamax = new();
        private readonly DataBuffer _tamean = new();
        private readonly DataBuffer _envtime = new();

        /// <summary>
        /// Per-slot markers that hold a pixel point, the matching time and an edit flag. When a
        /// marker's edit flag is set, CalcAutoValues reads its position instead of computing a new
        /// one.
        /// </summary>
        private readonly TracePoint _startSystole = new();
        private readonly TracePoint _endDiastole = new();
        private readonly TracePoint _peakSystole = new();
        private readonly TracePoint _minDiastole = new();
        /// <summary>
        /// Only slot 0 is used. It holds the global peak found by GlobalPeak, or (-1,-1) when no
        /// nonzero peak was found.
        /// </summary>
        private readonly TracePoint _peakValue = new();

        /// <summary>
        /// CalcAutoValues divides the velocity difference between _accelStart and _accelEnd by
        /// their time difference to get _accel, and stores that time difference in _at.
        /// </summary>
        private readonly TracePoint _accelStart = new();
        private readonly TracePoint _accelEnd = new();
        private readonly TracePoint _endDiastolePoint = new();

        /// <summary>
        /// Returns the y pixel of the extreme envelope point in columns start..end, and that
        /// point's column through accindex. Callers accept the result only when accindex lies
        /// inside the range they searched.
        /// </summary>
        public abstract int CalcMaxVelocity(bool invert, int start, int end, int baseline, out int accindex);

        /// <summary>
        /// Counterpart of CalcMaxVelocity. MinimalDiastole uses it to find the diastolic minimum
        /// and reads its column through accindex.
        /// </summary>
        public abstract int CalcMinVelocity(bool invert, int start, int end, int baseline, out int accindex);

        /// <summary>
        /// Called once per Doppler vector. It returns the envelope sample index for that vector and
        /// the mean sample index through vmean. The Estimate*Envelope methods convert both indices
        /// to signed pixel offsets from the baseline.
        /// </summary>
        public abstract double EstimateMax(int baseline, int dbaseline, double noise, int samples, bool invert,
            nint vecPointer, out int vmean, double vSpan);

        protected Trace(string type, ProcData procData, DopTraceDispImpl visualizer)
        {
            // The Estimate* and measurement methods read all display geometry and Doppler arrays
            // from these two references on every call.
            _procData = procData;
            _visualizer = visualizer;

            // Starts with a single slot. The processing methods resize the slot count later
            // through InitTrace.
            InitTrace(1);
            
            const int cacheSize = 10;
            // Both caches must exist before Reset runs, because Reset calls ClearNoiseCache.
            _noiseCache = new RingBuffer2WithAddress();
            _noiseCache.Init(cacheSize);
            
            _specCache = new SpectrumCache(128, 1000);

            _traceDector = new AutoDopTraceProcess();

            Reset();

            TraceType = type;
            // These objects are created after Reset, and Reset does not touch them, so the
            // polylines start fresh at construction.
            MaxTrace = new TraceType();
            MeanTrace = new TraceType();
        }

        /// <summary>
        /// Computes every measurement for one cycle spanning pixel columns start..end and stores
        /// the results in slot curIndex. When start is not below end it returns false before adding
        /// anything. The order of steps matters. StartDiastole yields ejectionEnd, which ends the
        /// systolic searches and starts the diastolic one. PeakSystole must run before
        /// MinimalDiastole, because MinimalDiastole starts its search at _peakSystole's column when
        /// that marker is set.
        /// </summary>
        private bool CalcAutoValues(int start, int end, int curIndex)
        {
            if (!(start < end))
            {
                return false;
            }

            // Beats per minute over the cycle. For example, a cycle lasting 0.8 s gives 60 / 0.8 =
            // 75.
            HeartRate(start, end, out var hr);
            _heartRate.Add(hr, curIndex);

            StartDiastole(start, end, out var ejectionEnd, curIndex);

            double vpm, streamVel;
            // An edited peak marker is converted to a velocity where it stands. It is not searched
            // for again and not moved.
            if (_peakSystole.IsEdit(curIndex)) // if _peakSystole is edited
            {
                vpm = _visualizer.PixelToVelocity(_peakSystole.GetPoint(curIndex).X,
                    _peakSystole.GetPoint(curIndex).Y,
                    _procData.Baseline);
                _vps.Add(vpm, curIndex);
            }
            else
            {
                // Searches the Max envelope between the cycle start and ejectionEnd. The
                // time-to-peak output in streamVel is not used here.
                PeakSystole(start, ejectionEnd, out vpm, out streamVel, curIndex);
                _vps.Add(vpm, curIndex);
            }

            double endDiasVel, at, accStartVel;
            // When not edited, _accelEnd is placed by the same peak search as systole over
            // start..ejectionEnd, so both markers land on the same column. at then holds the
            // absolute time of that column.
            if (_accelEnd.IsEdit(curIndex))
            {
                endDiasVel =
                    _visualizer.PixelToVelocity(_accelEnd.GetPoint(curIndex).X, _accelEnd.GetPoint(curIndex).Y,
                        _procData.Baseline);
                at = _visualizer.PixelToTime(_accelEnd.GetPoint(curIndex).X);
            }
            else
            {
                PeakSystoleBase(start, ejectionEnd, out endDiasVel, out streamVel, _accelEnd, curIndex);
                at = _visualizer.PixelToTime(_accelEnd.GetPoint(curIndex).X);
            }

            double accStartTm;
            if (_accelStart.IsEdit(curIndex))
            {
                accStartVel =
                    _visualizer.PixelToVelocity(_accelStart.GetPoint(curIndex).X, _accelStart.GetPoint(curIndex).Y,
                        _procData.Baseline);
                accStartTm = _visualizer.PixelToTime(_accelStart.GetPoint(curIndex).X);
            }
            else
            {
                // If the polyline is empty, GetYandVel fails and the point keeps its earlier
                // position, but the time is still set to the cycle start.
                if (GetYandVel(start, out var y, out accStartVel))
                    _accelStart.SetPoint(start, y, curIndex);

                accStartTm = _visualizer.PixelToTime(start);
                _accelStart.SetTime(accStartTm, curIndex);
            }

            // Acceleration is the velocity rise divided by the rise time. For example, going from
            // 0.2 to 1.0 over 0.1 s gives (1.0 - 0.2) / 0.1 = 8 velocity units per second. Spans
            // shorter than 0.0001 s store 0 instead of dividing.
            var accelTm = at - accStartTm;
            _at.Add(accelTm, curIndex);
            if (Math.Abs(accelTm) < 0.0001)
                _accel.Add(0.0, curIndex);
            else
                _accel.Add((endDiasVel - accStartVel) / accelTm, curIndex);

            // _endDiastole is always placed at the cycle end. _endDiastolePoint is moved there
            // only when it has not been edited, so an edited point keeps its position and
            // velocity.
            EndDiastole(end, out var vedMax, !_endDiastolePoint.IsEdit(curIndex), curIndex);
            if (_endDiastolePoint.IsEdit(curIndex))
            {
                _vedPoint.Add(
                    _visualizer.PixelToVelocity(_endDiastolePoint.GetPoint(curIndex).X,
                        _endDiastolePoint.GetPoint(curIndex).Y,
                        _procData.Baseline), curIndex);
            }
            else
            {
                _vedPoint.Add(vedMax, curIndex);
            }

            double vmd;
            if (_minDiastole.IsEdit(curIndex))
            {
                _vmd.Add(
                    _visualizer.PixelToVelocity(_minDiastole.GetPoint(curIndex).X, _minDiastole.GetPoint(curIndex).Y,
                        _procData.Baseline), curIndex);
            }
            else
            {
                // The search runs from ejectionEnd to the cycle end, or from the peak systole
                // column if that marker is valid, as decided inside MinimalDiastole.
                MinimalDiastole(ejectionEnd, end, out vmd, curIndex);
                _vmd.Add(vmd, curIndex);
            }

            // et is passed by ref and left untouched when EjectionTime fails. So _et gets the time
            // from start to ejectionEnd, and _envtime gets the time of the whole cycle, or the
            // previous value of et if that second call fails.
            double et = 0.0;
            EjectionTime(start, ejectionEnd, ref et);
            _et.Add(et, curIndex);
            EjectionTime(start, end, ref et);
            _envtime.Add(et, curIndex);

            // Integrates both envelopes over the whole cycle. It yields the Max integral and the
            // time-averaged Max and Mean velocities.
            VTI(start, end, out var vti, out var tamax, out var tamean);
            _vti.Add(vti, curIndex);
            _tamax.Add(tamax, curIndex);
            _tamean.Add(tamean, curIndex);

            // Reads slot 0 on every cycle whatever curIndex is, so _vpval follows the global peak
            // marker rather than this cycle.
            _vpval = _visualizer.PixelToVelocity(_peakValue.GetPoint(0).X,
                _peakValue.GetPoint(0).Y,
                _procData.Baseline);

            return true;
        }

        /// <summary>
        /// Forwards to both envelope traces. The null checks allow this to be called before those
        /// traces exist, for example from code running inside the constructor.
        /// </summary>
        public void DoTransaction()
        {
            MaxTrace?.DoTransaction();
            MeanTrace?.DoTransaction();
        }

        /// <summary>
        /// Clamps start and end into the Max polyline and returns their time difference in et. For
        /// example, with a polyline length of 8, the range -5..10 becomes 0..7. When the polyline
        /// is empty or start is still past end, it returns false and et keeps its incoming value.
        /// </summary>
        private bool EjectionTime(int start, int end, ref double et)
        {
            var line = GetTrace("Max").GetPolyLine();
            if (line.Length == 0)
            {
                return false;
            }

            if (start < 0)
            {
                start = 0;
            }

            if (!(end < line.Length))
            {
                end = line.Length - 1;
            }

            if (start > end)
            {
                return false;
            }

            var sTime = _visualizer.PixelToTime(start);
            var eTime = _visualizer.PixelToTime(end);
            et = eTime - sTime;
            return true;
        }

        private bool EndDiastole(int end, out double ed, bool withPoint, int index)
        {
            // The y value comes from the Max polyline at the clamped end column, and ed gets that
            // point's velocity.
            if (GetYandVel(end, out var y, out ed))
            {
                var ipoint = new IVector3D(end, y);
                SetMAPoint(_endDiastole, ipoint, false, index);
                if (withPoint)
                    SetMAPoint(_endDiastolePoint, ipoint, false, index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills columns StartPos..StartPos+DrawWidth-1 of the Max and Mean polylines for the live
        /// display. Any validation failure or exception is logged and returns false. Unlike the
        /// replay variants, it leaves the noise caches intact, and it skips vectors timed at or
        /// before the column just left of StartPos. This lets consecutive live calls continue where
        /// the last one stopped.
        /// </summary>
        public bool EstimateLiveEnvelope(int Sensitivity, int baseline)
        {
            try
            {
                var noise = new double[_procData.Vectors];

                // One noise value per vector is computed before the loop. EstimateMax then reads
                // the value at that vector's own index.
                _traceDector.CalcNoise(_procData.DopplerData, _visualizer.SamplesPerVectorInTissue, _procData.Vectors,
                    baseline, noise, Sensitivity, _noiseCache, _specCache);

                var vph = _visualizer.ViewPortHeight();
                if (!(vph > 0))
                {
                    throw new InvalidOperationException("Negative viewport");
                }

                if (!(_visualizer.SamplesPerVectorInTissue > 0))
                {
                    throw new InvalidOperationException("No data samples");
                }

                // Converts a sample index into display pixels. For example, a 400-pixel viewport
                // with 256 samples per vector gives 1.5625 pixels per sample.
                var pixelsPerSample = (double)vph / _visualizer.SamplesPerVectorInTissue;

                int ix;
                // The baseline is expressed in sample units and rounded to the nearest index. With
                // 1.5625 pixels per sample, a baseline of 200 pixels gives floor(128 + 0.5) = 128.
                var vmin = (int)Math.Floor(_procData.Baseline / pixelsPerSample + 0.5);
                var offset = 0;
                var vec = 0;
                double tm, tmlast;
                int vmaxdir,
                    vmindir,
                    vmaxpm = 0,
                    vmindipm = 0;

                var mputl = GetTrace("Max").GetPolyLine();
                var mnputl = GetTrace("Mean").GetPolyLine();
                if (mputl.Length == 0 || mnputl.Length == 0)
                {
                    throw new InvalidOperationException("No polyline  data");
                }

                // Every column written must exist in both polylines. The last written index is
                // StartPos + DrawWidth - 1.
                if (_procData.StartPos + _procData.DrawWidth > mputl.Length ||
                    _procData.StartPos + _procData.DrawWidth > mnputl.Length)
                {
                    throw new InvalidOperationException("DrawWidth size exceed polyline");
                }

                if (_procData.StartPos >= mputl.Length || !(_procData.StartPos < mnputl.Length))
                {
                    throw new InvalidOperationException("startPos exceeds polyline");
                }

                var vbaseline = _procData.Baseline;

                if (_procData.StartPos != 0)
                {
                    // Seeds the held values from the column just before StartPos. A run of columns
                    // without new vectors then continues that column's level instead of dropping
                    // to the baseline.
                    vmaxpm = mputl[_procData.StartPos - 1].Y - vbaseline;
                    vmindipm = mnputl[_procData.StartPos - 1].Y - vbaseline;
                }

                var pt = new IVector3D();
                var pt2 = new IVector3D();
                tm = _visualizer.PixelToTime(_procData.StartPos);
                // tmlast is the time of the column left of the window. Vectors at or before it
                // were drawn by an earlier call and are skipped below.
                tmlast = tm;
                if (_procData.StartPos > 0)
                    tmlast = _visualizer.PixelToTime(_procData.StartPos - 1);

                // envrr is the number of columns a value may be held with no new vector, and
                // efflag counts the columns held so far. Both are updated whenever a new vector
                // arrives.
                var envrr = 10;
                var efflag = 0;
                for (var i = 0; i < _procData.DrawWidth; i++)
                {
                    var pos = _procData.StartPos + i;
                    // The inner skip loop only advances vec, so each vector is consumed at most
                    // once per call, and the time data are scanned in order.
                    tm = _visualizer.PixelToTime(pos);
                    while (vec < _procData.Vectors && _procData.DopplerTimeData[vec] <= tmlast) vec++;

                    // A column takes new values only when at least one unconsumed vector is timed
                    // no later than the column's time. Otherwise the previous values are held.
                    if (vec < _procData.Vectors && _procData.DopplerTimeData[vec] <= tm)
                    {
                        vmaxpm = 0;
                        vmindipm = 0;
                        efflag = 0;
                        if (vec > 0)
                            envrr = (int)(2.0 * (_procData.DopplerTimeData[vec] - _procData.DopplerTimeData[vec - 1]) /
                                          _visualizer.TimePerPixel());

                        // All vectors that fall in this column compete. The one with the largest
                        // absolute envelope offset wins, and the mean offset is taken from that
                        // same vector.
                        while (vec < _procData.Vectors && _procData.DopplerTimeData[vec] <= tm)
                        {
                            var line1 = _procData.DopplerData[vec];
                            var wCenter = 1.0;

                            ix = (int)EstimateMax(offset, vmin, noise[vec], _visualizer.SamplesPerVectorInTissue,
                                _visualizer.Invert, line1, out var vmean,
                                wCenter);

                            // Rounds half away from zero while keeping the sign. For example,
                            // sample index 10 at 1.5625 pixels per sample gives 15.625, which
                            // becomes 16.
                            var vmaxpm2 = (ix - offset) * pixelsPerSample;
                            var qq = Math.Abs(vmaxpm2) + 0.5;
                            vmaxdir = (int)qq;
                            if (vmaxpm2 < 0.0) vmaxdir = -vmaxdir;

                            // Flipping the sign when the display is inverted keeps the offsets on
                            // the correct side of the baseline.
                            if (_visualizer.Invert) vmaxdir = -vmaxdir;

                            if (Math.Abs(vmaxdir) > Math.Abs(vmaxpm))
                            {
                                vmaxpm = vmaxdir;
                                // The mean offset uses the same rounding and inversion as the
                                // envelope. It is only updated when this vector becomes the new
                                // maximum.
                                var vmindipm2 = (vmean - offset) * pixelsPerSample;
                                var w = Math.Abs(vmindipm2) + 0.5;
                                vmindir = (int)w;
                                if (vmindipm2 < 0.0) vmindir = -vmindir;

                                if (_visualizer.Invert) vmindir = -vmindir;

                                vmindipm = vmindir;
                            }

                            vec++;
                        } // vec loop
                    }
                    else
                    {
                        // After more than envrr columns with no new vector, both envelopes fall
                        // back to the baseline.
                        if (++efflag > envrr)
                        {
                            vmaxpm = 0;
                            vmindipm = 0;
                        }
                    }

                    // Polyline Y is the baseline plus the signed offset, and X is the absolute
                    // column. The same pt and pt2 instances are reused for every column.
                    var posi = _procData.StartPos + i;
                    pt.Set(posi, vbaseline + vmaxpm);
                    mputl[posi] = pt;
                    pt2.Set(posi, vbaseline + vmindipm);
                    mnputl[posi] = pt2;
                } // i loop
            } // try
            catch (Exception ex)
            {
                Logger.WriteLineError("{0}.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replay variant of the envelope fill. It clears the noise caches before computing noise,
        /// starts vec at 0 without a skip pass, and does not seed held values. The first column
        /// therefore collects every vector timed up to its own time. It only checks DrawWidth
        /// against the polyline lengths, not StartPos.
        /// </summary>
        public bool EstimateReplayEnvelope(int Sensitivity, int baseline)
        {
            try
            {
                var noise = new double[_procData.Vectors];

                // Emptying the caches means replay noise is computed only from the current
                // DopplerData, with nothing carried over from earlier calls.
                ClearNoiseCache();
                _traceDector.CalcNoise(_procData.DopplerData, _visualizer.SamplesPerVectorInTissue, _procData.Vectors,
                    baseline, noise, Sensitivity, _noiseCache, _specCache);

                var vph = _visualizer.ViewPortHeight();
                if (!(vph > 0))
                {
                    throw new InvalidOperationException("Negative viewport");
                }

                if (!(_visualizer.SamplesPerVectorInTissue > 0))
                {
                    throw new InvalidOperationException("No data samples");
                }

                var dum_pixelsPerSample = (double)vph / _visualizer.SamplesPerVectorInTissue;

                int ix;
                var vmin = (int)Math.Floor(_procData.Baseline / dum_pixelsPerSample + 0.5);
                var offset = 0;
                var vec = 0;
                double tm;
                int vmaxdir,
                    vmindir,
                    vmaxpm = 0,
                    vmindipm = 0;

                var mputl = GetTrace("Max").GetPolyLine();
                var mnputl = GetTrace("Mean").GetPolyLine();
                if (mputl.Length == 0 || mnputl.Length == 0)
                {
                    throw new InvalidOperationException("No polyline data");
                }

                if (_procData.DrawWidth > mputl.Length ||
                    _procData.DrawWidth > mnputl.Length)
                {
                    throw new InvalidOperationException("DrawWidth size exceed polyline");
                }

                var vbaseline = _procData.Baseline;

                var pt = new IVector3D();
                var pt2 = new IVector3D();

                var envrr = 10;
                var efflag = 0;
                for (var i = 0; i < _procData.DrawWidth; i++)
                {
                    tm = _visualizer.PixelToTime(_procData.StartPos + i);
                    // Same column and vector matching as the live path, but vec starts at 0. A
                    // first column late in time therefore absorbs every earlier vector, and the
                    // largest of them wins.
                    if (vec < _procData.Vectors && _procData.DopplerTimeData[vec] <= tm)
                    {
                        vmaxpm = 0;
                        vmindipm = 0;
                        efflag = 0;
                        if (vec > 0)
                            envrr = (int)(2.0 * (_procData.DopplerTimeData[vec] - _procData.DopplerTimeData[vec - 1]) /
                                          _visualizer.TimePerPixel());

                        while (vec < _procData.Vectors && _procData.DopplerTimeData[vec] <= tm)
                        {
                            var line1 = _procData.DopplerData[vec];
                            var wCenter = 1.0;

                            ix = (int)EstimateMax(offset, vmin, noise[vec], _visualizer.SamplesPerVectorInTissue,
                                _visualizer.Invert, line1,
                                out var vmean, wCenter);

                            var vmaxpm2 = (ix - offset) * dum_pixelsPerSample;
                            vmaxdir = (int)(Math.Abs(vmaxpm2) + 0.5);
                            if (vmaxpm2 < 0.0) vmaxdir = -vmaxdir;

                            if (_visualizer.Invert) vmaxdir = -vmaxdir;

                            if (Math.Abs(vmaxdir) > Math.Abs(vmaxpm))
                            {
                                vmaxpm = vmaxdir;
                                var vmindipm2 = (vmean - offset) * dum_pixelsPerSample;
                                // vmindipm briefly holds the unsigned magnitude and is then
                                // replaced by the signed value, which gives the same result as the
                                // live path.
                                vmindipm = (int)(Math.Abs(vmindipm2) + 0.5);
                                vmindir = vmindipm;
                                if (vmindipm2 < 0.0) vmindir = -vmindir;

                                if (_visualizer.Invert) vmindir = -vmindir;

                                vmindipm = vmindir;
                            }

                            vec++;
                        } // vec loop
                    }
                    else
                    {
                        // Held values drop to the baseline once more than envrr columns pass
                        // without a vector.
                        if (++efflag > envrr)
                        {
                            vmaxpm = 0;
                            vmindipm = 0;
                        }
                    }

                    // Writes at the absolute column StartPos + i, as the live path does.
                    var pos = _procData.StartPos + i;
                    pt.Set(pos, vbaseline + vmaxpm);
                    mputl[pos] = pt;
                    pt2.Set(pos, vbaseline + vmindipm);
                    mnputl[pos] = pt2;
                } // i loop
            } // try
            catch (Exception ex)
            {
                Logger.WriteLineError("{0}.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same computation as EstimateReplayEnvelope, except each column is written at polyline
        /// index i rather than StartPos + i. Column times are still taken at StartPos + i, so the
        /// result is stored from polyline index 0.
        /// </summary>
        public bool EstimateReplayEnvelopeAll(int Sensitivity, int baseline)
        {
            try
            {
                var noise = new double[_procData.Vectors];

                // Clears the noise caches for the same reason as in EstimateReplayEnvelope.
                ClearNoiseCache();
                _traceDector.CalcNoise(_procData.DopplerData, _visualizer.SamplesPerVectorInTissue, _procData.Vectors,
                    baseline, noise, Sensitivity, _noiseCache, _specCache);

                var vph = _visualizer.ViewPortHeight();
                if (!(vph > 0))
                {
                    throw new InvalidOperationException("Negative viewport");
                }

                if (!(_visualizer.SamplesPerVectorInTissue > 0))
                {
                    throw new InvalidOperationException("No data samples");
                }

                var dum_pixelsPerSample = (double)vph / _visualizer.SamplesPerVectorInTissue;

                int ix;
                var vmin = (int)Math.Floor(_procData.Baseline / dum_pixelsPerSample + 0.5);
                var offset = 0;
                var vec = 0;
                double tm;
                int vmaxdir,
                    vmindir,
                    vmaxpm = 0,
                    vmindipm = 0;

                var mputl = GetTrace("Max").GetPolyLine();
                var mnputl = GetTrace("Mean").GetPolyLine();
                if (mputl.Length == 0 || mnputl.Length == 0)
                {
                    throw new InvalidOperationException("No polyline data");
                }

                if (_procData.DrawWidth > mputl.Length ||
                    _procData.DrawWidth > mnputl.Length)
                {
                    throw new InvalidOperationException("DrawWidth size exceed polyline");
                }

                var vbaseline = _procData.Baseline;

                var pt = new IVector3D();
                var pt2 = new IVector3D();

                var envrr = 10;
                var efflag = 0;
                for (var i = 0; i < _procData.DrawWidth; i++)
                {
                    tm = _visualizer.PixelToTime(_procData.StartPos + i);
                    // Vector matching is identical to EstimateReplayEnvelope. vec starts at 0, and
                    // all vectors up to the column time compete for that column.
                    if (vec < _procData.Vectors && _procData.DopplerTimeData[vec] <= tm)
                    {
                        vmaxpm = 0;
                        vmindipm = 0;
                        efflag = 0;
                        if (vec > 0)
                            envrr = (int)(2.0 * (_procData.DopplerTimeData[vec] - _procData.DopplerTimeData[vec - 1]) /
                                          _visualizer.TimePerPixel());

                        while (vec < _procData.Vectors && _procData.DopplerTimeData[vec] <= tm)
                        {
                            var line1 = _procData.DopplerData[vec];
                            var wCenter = 1.0;

                            ix = (int)EstimateMax(offset, vmin, noise[vec], _visualizer.SamplesPerVectorInTissue,
                                _visualizer.Invert, line1,
                                out var vmean, wCenter);

                            var vmaxpm2 = (ix - offset) * dum_pixelsPerSample;
                            vmaxdir = (int)(Math.Abs(vmaxpm2) + 0.5);
                            if (vmaxpm2 < 0.0) vmaxdir = -vmaxdir;

                            if (_visualizer.Invert) vmaxdir = -vmaxdir;

                            if (Math.Abs(vmaxdir) > Math.Abs(vmaxpm))
                            {
                                vmaxpm = vmaxdir;
                                var vmindipm2 = (vmean - offset) * dum_pixelsPerSample;
                                vmindipm = (int)(Math.Abs(vmindipm2) + 0.5);
                                vmindir = vmindipm;
                                if (vmindipm2 < 0.0) vmindir = -vmindir;

                                if (_visualizer.Invert) vmindir = -vmindir;

                                vmindipm = vmindir;
                            }

                            vec++;
                        } // vec loop
                    }
                    else
                    {
                        // After more than envrr empty columns, both envelopes return to the
                        // baseline.
                        if (++efflag > envrr)
                        {
                            vmaxpm = 0;
                            vmindipm = 0;
                        }
                    }

                    // Each point's X equals its polyline index, so GetYandVel and VTI read it back
                    // consistently.
                    var pos = i;
                    pt.Set(pos, vbaseline + vmaxpm);
                    mputl[pos] = pt;
                    pt2.Set(pos, vbaseline + vmindipm);
                    mnputl[pos] = pt2;
                } // i loop
            } // try
            catch (Exception ex)
            {
                Logger.WriteLineError("{0}.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps the type string to a subclass. Matching is case-sensitive. Any other string logs an
        /// error and returns null, so callers must check the result.
        /// </summary>
        public static Trace Factory(string type, ProcData procData, DopTraceDispImpl visualizer)
        {
            switch (type)
            {
                case "Both":
                    return new TraceBoth(procData, visualizer);
                case "Above":
                    return new TraceAbove(procData, visualizer);
                case "Below":
                    return new TraceBelow(procData, visualizer);
                default:
                    Logger.WriteLineError("unknown trace type");
                    return null;
            }
        }

        /// <summary>
        /// Boxes the slot 0 peak systole point into result and always returns true, even when that
        /// point is unset.
        /// </summary>
        public bool GetPeakSystole(ref object result)
        {
            result = _peakSystole.GetPoint(0);
            return true;
        }

        /// <summary>
        /// Only the exact strings "Max" and "Mean" are recognised. Anything else is logged and
        /// returns null, and callers that chain GetPolyLine onto the result would then fail.
        /// </summary>
        public TraceType GetTrace(string type)
        {
            if (type == "Max")
            {
                return MaxTrace;
            }

            if (type == "Mean")
            {
                return MeanTrace;
            }

            Logger.WriteLineError("Cannot get such trace");
            return null;
        }

        public string GetTraceType()
        {
            return TraceType;
        }

        /// <summary>
        /// Clamps x into the Max polyline and returns that point's y and velocity. For example, x =
        /// -3 reads column 0. The velocity uses the point's own X, which the Estimate* methods set
        /// equal to its index. It returns false with zeros when the polyline is empty.
        /// </summary>
        private bool GetYandVel(int x, out int y, out double vel)
        {
            y = 0;
            vel = 0.0;

            //Max側のポリラインだけを対象に、
            var line = GetTrace("Max").GetPolyLine();
            if (line.Length == 0)
            {
                return false;
            }

            if (x < 0)
            {
                x = 0;
            }

            if (!(x < line.Length))
            {
                x = line.Length - 1;
            }

            y = line[x].Y;
            vel = _visualizer.PixelToVelocity(line[x].X, y, _procData.Baseline);
            return true;
        }

        /// <summary>
        /// Finds the largest absolute velocity on the Max envelope inside the spans
        /// StartPos2[i]..EndPos2[i], each clamped into start..end. Spans with a negative start are
        /// skipped. The winner is stored in _peakValue slot 0, or (-1,-1) when every span peak was
        /// zero or no span was searched. It returns true in every case past the empty-polyline
        /// check.
        /// </summary>
        private bool GlobalPeak(int start, int end, out double pval) //local start end is polyline num
        {
            pval = 0.0;

            //Max側のポリラインだけを対象に、
            var line = GetTrace("Max").GetPolyLine();
            if (line.Length == 0)
            {
                return false;
            }

            if (start < 0)
            {
                start = 0;
            }

            if (!(end < line.Length))
            {
                end = line.Length - 1;
            }

            // After clamping, a reversed range collapses to the single column start.
            if (start > end)
            {
                end = start;
            }

            var spanCount = _procData.StartPos2.Length;
            var baseline = _procData.Baseline;

            var peakX = 0;

            for (var i = 0; i < spanCount; i++)
            {
                var spanStart = _procData.StartPos2[i];
                var spanEnd = _procData.EndPos2[i];
                if (spanStart < 0)
                {
                }
                else
                {
                    // Clamping pulls both span ends into start..end, so a span lying wholly
                    // outside the range collapses onto one of its edges.
                    if (spanStart < start)
                    {
                        spanStart = start;
                    }
                    else if (spanStart > end)
                    {
                        spanStart = end;
                    }

                    if (spanEnd < start)
                    {
                        spanEnd = start;
                    }
                    else if (spanEnd > end)
                    {
                        spanEnd = end;
                    }

                    //注意
                    //下記のStartとEndは逆転している可能性がある。
                    if (spanStart > spanEnd)
                    {
                        // A reversed span is treated as wrapping past the right edge. It is
                        // searched as spanStart..end and then start..spanEnd. For example, with
                        // range 0..499 and span 450..50, the searches are 450..499 and 0..50.
                        int x;
                        var wrapPeakY = CalcMaxVelocity(_visualizer.Invert, spanStart, end, baseline, out x);
                        if (spanStart <= x && x <= end)
                        {
                            var wrapPeakVelocity = _visualizer.PixelToVelocity(x, wrapPeakY, _procData.Baseline);
                            if (Math.Abs(wrapPeakVelocity) > Math.Abs(pval))
                            {
                                pval = wrapPeakVelocity;
                                peakX = x;
                            }
                        }

                        spanStart = start;
                    }

                    // A span peak only replaces the current one when its column lies inside the
                    // searched span and its absolute velocity is strictly larger, so ties keep the
                    // earlier peak.
                    var spanPeakY = CalcMaxVelocity(_visualizer.Invert, spanStart, spanEnd, baseline, out var spanPeakX);
                    if (spanStart <= spanPeakX && spanPeakX <= spanEnd)
                    {
                        var spanPeakVelocity = _visualizer.PixelToVelocity(spanPeakX, spanPeakY, _procData.Baseline);
                        if (Math.Abs(spanPeakVelocity) > Math.Abs(pval))
                        {
                            pval = spanPeakVelocity;
                            peakX = spanPeakX;
                        }
                    }
                }
            }

            // peakX stays 0 unless some span produced a nonzero peak, so line[peakX] is only read
            // for a real peak.
            if (pval != 0.0)
            {
                var peakY = line[peakX].Y;
                var x = peakX;
                var ipoint = default(IVector3D);
                ipoint.Set(x, peakY);
                SetMAPoint(_peakValue, ipoint, false, 0);
            }
            else
            {
                _peakValue.SetPoint(-1, -1, 0);
            }

            return true;
        }

        /// <summary>
        /// Returns beats per minute as 60 divided by the time from start to end, after clamping
        /// both into the Max polyline. If the clamped range is a single column, it returns false
        /// with hr = 0, which avoids dividing by zero.
        /// </summary>
        private bool HeartRate(int start, int end, out double hr)
        {
            hr = 0.0;

            var mputl = GetTrace("Max").GetPolyLine();
            if (mputl.Length == 0)
            {
                return false;
            }

            if (start < 0)
            {
                start = 0;
            }

            if (!(end < mputl.Length))
            {
                end = mputl.Length - 1;
            }

            if (start > end)
            {
                end = start;
            }

            // start - end is 0 only when the two columns coincide, which includes a reversed range
            // collapsed above.
            if (start - end == 0)
            {
                return false;
            }

            var tbeatd = _visualizer.PixelToTime(end);
            var tbeat = _visualizer.PixelToTime(start);
            var dbeat = tbeatd - tbeat;
            // For example, start at 1.0 s and end at 1.75 s give 60 / 0.75 = 80.
            hr = 60.0 / dbeat;
            return true;
        }

        /// <summary>
        /// Resizes every measurement buffer to the given number of cycle slots and records that
        /// count as _averagecycle. The marker TracePoints are not resized here. Setting
        /// _prevStartCycle to -1 makes LiveProcessing accept the next cycle it sees.
        /// </summary>
        public void InitTrace(int average)
        {
            _vps.Init(average);
            _vmd.Init(average);
            _vedPoint.Init(average);
            _heartRate.Init(average);
            _vti.Init(average);
            _accel.Init(average);
            _at.Init(average);
            _et.Init(average);
            _tamax.Init(average);
            _tamean.Init(average);
            _envtime.Init(average);
            _prevStartCycle = -1.0;
            _averagecycle = average;
        }

        /// <summary>
        /// With index -1, it checks every slot below _averagecycle. Otherwise it checks only slot
        /// index. It returns true only when every checked slot has x &gt;= 0 and a time within
        /// [start, end]. An index at or above _averagecycle returns false. For example, with 3
        /// slots and index -1, slots 0, 1 and 2 must all pass.
        /// </summary>
        private bool IsMAPointBetween(TracePoint tracePoint, double start, double end, int index = -1)
        {
            if (!(index < _averagecycle))
            {
                return false;
            }

            var firstSlot = 0;
            var endSlot = _averagecycle;
            if (index >= 0)
            {
                firstSlot = index;
                endSlot = index + 1;
            }

            for (var i = firstSlot; i < endSlot; i++)
            {
                var x = tracePoint.GetPoint(i).X;
                var time = tracePoint.GetTime(i);
                if (x < 0 || time < start || time > end)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Processes the newest live cycles. It finds the global peak across the viewport, runs
        /// live auto-tracing on the Max envelope, and fits the slot count to the TraceList's
        /// average. It then recomputes every slot, but only when the span is in time order and
        /// starts later than the last processed start. Otherwise it returns true without
        /// recomputing.
        /// </summary>
        public bool LiveProcessing(TraceList traceList)
        {
            traceList.SetCycleIndex(0);
            GlobalPeak(0, _visualizer.ViewPortWidth() - 1, out _vpval);
            if (!traceList.DopAutoTrace.AutoTraceLive(_procData, _visualizer, GetTrace("Max").GetPolyLine()))
                return false;

            // Re-initialising only on a change keeps existing buffer contents while the average
            // stays the same.
            var averageCycle = traceList.GetAverageCycle();
            if (_averagecycle != averageCycle)
            {
                InitTrace(averageCycle);
            }

            if (!(traceList.DopAutoTrace.GetNumCycle(averageCycle) > 0))
            {
                return false;
            }

            var startPos = 0;
            var startPos2 = 0;
            var endPos = 0;
            // The first call takes the start of the oldest slot (averageCycle - 1). The second
            // takes the end of the newest slot (0), so startPos..endPos covers all averaged
            // cycles.
            if (!traceList.DopAutoTrace.GetCycleIndex(ref startPos, ref startPos2, 0, averageCycle - 1, averageCycle))
                return false;
            if (!traceList.DopAutoTrace.GetCycleIndex(ref startPos2, ref endPos, 0, 0, averageCycle)) return false;

            // Cycle positions are shifted by EndPos and wrapped within the viewport width. For
            // example, with width 800 and EndPos 300, position 600 exceeds 500 and becomes 100,
            // while position 200 becomes 500.
            if (startPos > _visualizer.ViewPortWidth() - _procData.EndPos)
            {
                startPos -= _visualizer.ViewPortWidth() - _procData.EndPos;
            }
            else
            {
                startPos += _procData.EndPos;
            }

            if (endPos > _visualizer.ViewPortWidth() - _procData.EndPos)
            {
                endPos -= _visualizer.ViewPortWidth() - _procData.EndPos;
            }
            else
            {
                endPos += _procData.EndPos;
            }

            var time = startPos * _visualizer.TimePerPixel();
            var time2 = endPos * _visualizer.TimePerPixel();
            // When wrapping puts the start after the end, the averaged span crosses the wrap point
            // and nothing is recomputed on this call.
            if (time > time2)
            {
                return true;
            }

            var time3 = _visualizer.PixelToTime(startPos);
            // Stops the same set of cycles from being recomputed on every live frame. Only a cycle
            // start strictly later than the last one passes.
            if (time3 <= _prevStartCycle)
            {
                return true;
            }

            _prevStartCycle = time3;
            // Each slot's own boundaries get the same EndPos shift and wrap before CalcAutoValues.
            // Slots whose boundaries are not available are skipped, and their buffer entries are
            // left as they were.
            for (var i = 0; i < averageCycle; i++)
            {
                var startPos3 = 0;
                var startPos4 = 0;
                if (!traceList.DopAutoTrace.GetCycleIndex(ref startPos3, ref startPos4, 0, i, averageCycle))
                {
                    continue;
                }

                if (startPos3 > _visualizer.ViewPortWidth() - _procData.EndPos)
                {
                    startPos3 -= _visualizer.ViewPortWidth() - _procData.EndPos;
                }
                else
                {
                    startPos3 += _procData.EndPos;
                }

                if (startPos4 > _visualizer.ViewPortWidth() - _procData.EndPos)
                {
                    startPos4 -= _visualizer.ViewPortWidth() - _procData.EndPos;
                }
                else
                {
                    startPos4 += _procData.EndPos;
                }

                CalcAutoValues(startPos3, startPos4, i);
            }

            return true;
        }

        /// <summary>
        /// Finds the diastolic minimum on the Max envelope, searching from start, or from the peak
        /// systole column when that marker's x and y are both non-negative, up to end. It places
        /// _minDiastole on the envelope at the found column and returns that point's velocity in
        /// md. Clamping matches the other helpers.
        /// </summary>
        private bool MinimalDiastole(int start, int end, out double md, int index)
        {
            md = 0.0;

            var lineMax = GetTrace("Max").GetPolyLine();
            if (lineMax.Length == 0)
            {
                return false;
            }

            if (_peakSystole.GetPoint(index).X >= 0 && _peakSystole.GetPoint(index).Y >= 0)
            {
                start = _peakSystole.GetPoint(index).X;
            }

            if (start < 0)
            {
                start = 0;
            }

            if (!(end < lineMax.Length))
            {
                end = lineMax.Length - 1;
            }

            if (start > end)
            {
                end = start;
            }

            // Max側が前提となっている
            var val = CalcMinVelocity(_visualizer.Invert, start, end, _procData.Baseline, out var minX);
            // md uses the y returned by CalcMinVelocity, while the marker below takes y from the
            // polyline at the same column.
            md = _visualizer.PixelToVelocity(minX, val, _procData.Baseline);

            var x2 = minX;
            var y = lineMax[minX].Y;
            var ipoint = default(IVector3D);
            ipoint.Set(x2, y);
            SetMAPoint(_minDiastole, ipoint, false, index);

            return true;
        }

        /// <summary>
        /// Re-projects a marker's x from its stored time, keeping y, so it follows the data when
        /// the pixel-to-time mapping changes. Unset markers (x &lt; 0) and slots outside the
        /// current slot count are left alone.
        /// </summary>
        private void MoveMAPoint(TracePoint tracePoint, int index)
        {
            if (!(index < _averagecycle))
            {
                return;
            }

            if (tracePoint.GetPoint(index).X >= 0)
            {
                var point = tracePoint.GetPoint(index);
                tracePoint.SetPoint(_visualizer.TimeToPixel(tracePoint.GetTime(index)), point.Y, index);
            }
        }

        private bool PeakSystole(int start, int end, out double vps, out double at, int index)
        {
            return PeakSystoleBase(start, end, out vps, out at, _peakSystole, index);
        }

        /// <summary>
        /// Places ipoint at the Max envelope's peak in columns start..end. vps gets that peak's
        /// velocity, and at gets the time from start to the peak. Both PeakSystole and the
        /// automatic _accelEnd placement use it.
        /// </summary>
        private bool PeakSystoleBase(int start, int end, out double vps, out double at, TracePoint ipoint, int index)
        {
            vps = at = 0.0;

            //Max側のポリラインだけを対象に、
            var line = GetTrace("Max").GetPolyLine();
            if (line.Length == 0)
            {
                return false;
            }

            if (start < 0)
            {
                start = 0;
            }

            if (!(end < line.Length))
            {
                end = line.Length - 1;
            }

            if (start > end)
            {
                end = start;
            }

            //Max側が前提となっている
            var peakY = CalcMaxVelocity(_visualizer.Invert, start, end, _procData.Baseline, out var peakX);
            var time = _visualizer.PixelToTime(start);
            at = _visualizer.PixelToTime(peakX);
            at -= time;
            vps = _visualizer.PixelToVelocity(peakX, peakY, _procData.Baseline);

            //ピーク値を見つける
            var y = line[peakX].Y;
            var x = peakX;
            var value = default(IVector3D);

            value.Set(x, y);
            SetMAPoint(ipoint, value, false, index);
            return true;
        }

        /// <summary>
        /// Re-projects every marker and recomputes each slot that has both start and end markers
        /// set, using the moved start and end columns. It returns false at the first slot that
        /// fails, and also when no slot had both markers. Otherwise it returns the result of the
        /// last slot computed.
        /// </summary>
        private bool ReCalcAutoValues()
        {
            var flag = false;
            // The global peak marker moves first, so the _vpval refresh inside CalcAutoValues
            // reads its new position.
            MoveMAPoint(_peakValue, 0);
            for (var i = 0; i < _averagecycle; i++)
            {
                if (_startSystole.GetPoint(i).X >= 0 && _endDiastole.GetPoint(i).X >= 0)
                {
                    MoveMAPoint(_startSystole, i);
                    MoveMAPoint(_endDiastole, i);
                    MoveMAPoint(_peakSystole, i);
                    MoveMAPoint(_minDiastole, i);

                    MoveMAPoint(_accelStart, i);
                    MoveMAPoint(_accelEnd, i);
                    MoveMAPoint(_endDiastolePoint, i);

                    flag = CalcAutoValues(_startSystole.GetPoint(i).X, _endDiastole.GetPoint(i).X, i);
                    if (!flag)
                    {
                        return false;
                    }
                }
            }

            return flag;
        }

        /// <summary>
        /// Replay processing with a fixed 5 slots. It runs PWV auto-tracing, requires at least one
        /// cycle, finds the global peak, clamps the TraceList's cycle index into range,
        /// re-initialises the buffers and computes each slot whose boundaries are available. Slots
        /// without boundaries are skipped.
        /// </summary>
        public bool ReplayProcessingPWV(TraceList traceList)
        {
            var averageCycle = 5;
            traceList.DopAutoTrace.AutoTraceReplayPWV(_procData, _visualizer, GetTrace("Max").GetPolyLine());
            var hasCycles = traceList.DopAutoTrace.GetNumCycle(averageCycle) != 0;

            if (!hasCycles)
            {
                return false;
            }

            GlobalPeak(0, _procData.DrawWidth - 1, out _vpval);

            var cycleCount = traceList.DopAutoTrace.GetNumCycle(averageCycle);
            if (cycleCount < 1)
            {
                Logger.WriteLineErrorIf(false, "DTrace.ReplayProcessingPWV. There is one error on Heart Cycle");
                return false;
            }

            // Clamps the chosen cycle. For example, with 3 cycles, an index of 5 becomes 2 and -1
            // becomes 0. The clamped value is written back to the TraceList.
            var cycleIndex = traceList.GetCycleIndex();
            if (cycleIndex < 0)
            {
                cycleIndex = 0;
            }
            else if (cycleCount - cycleIndex - 1 < 0)
            {
                cycleIndex = cycleCount - 1;
            }

            traceList.SetCycleIndex(cycleIndex);

            InitTrace(averageCycle);

            for (var i = 0; i < averageCycle; i++)
            {
                var startPos = 0;
                var endPos = 0;
                if (!traceList.DopAutoTrace.GetCycleIndex(ref startPos, ref endPos, cycleIndex, i, averageCycle))
                {
                }
                else
                {
                    CalcAutoValues(startPos, endPos, i);
                }
            }

            return true;
        }

        /// <summary>
        /// Replays auto-tracing. With keepCalc, it tries to keep existing markers and edits instead
        /// of recomputing from scratch. They are kept only if the first cycle's timing barely moved
        /// and every marker still lies in the visible time range. Kept cycle markers are
        /// re-projected and recomputed through ReCalcAutoValues. Otherwise all slots are computed
        /// afresh, as in ReplayProcessingPWV but with the TraceList's average.
        /// </summary>
        public bool ReplayProcessing(TraceList traceList, bool keepCalc)
        {
            var globalPeakXPos = -1.0;

            if (keepCalc &&
                traceList.DopAutoTrace.GetNumCycle(_averagecycle) != 0)
            {
                var cycleTime = 0.0;
                // Records slot 0's second cycle-time output from before the retrace, for
                // comparison after AutoTraceReplay has run.
                traceList.DopAutoTrace.GetCycleTime(ref cycleTime, ref globalPeakXPos, 0, 0, _averagecycle);
            }

            traceList.DopAutoTrace.AutoTraceReplay(_procData, _visualizer, GetTrace("Max").GetPolyLine());
            var hasCycles = traceList.DopAutoTrace.GetNumCycle(_averagecycle) != 0;
            var keepPeakValue = keepCalc;
            var keepCyclePoints = keepCalc;

            if (keepCalc)
            {
                //トレースを再計算した場合は、作成した最新のインデックスが古い参照と比較して変化を比較する
                if (hasCycles)
                {
                    var cycleTime2 = 0.0;
                    var cycleTime3 = 0.0;
                    traceList.DopAutoTrace.GetCycleTime(ref cycleTime2, ref cycleTime3, 0, 0, _averagecycle);
                    // A shift larger than one pixel's worth of time means the detected cycle
                    // changed. All marker edits are then dropped and nothing is kept.
                    if (Math.Abs(cycleTime3 - globalPeakXPos) > _visualizer.TimePerPixel())
                    {
                        keepPeakValue = false;
                        keepCyclePoints = false;
                        ResetSetFlags();
                    }
                }


                // Visible range: the times of the first and last drawn columns.
                var time = _visualizer.PixelToTime(0);
                var time2 = _visualizer.PixelToTime(_procData.DrawWidth - 1);
                // The peak marker is kept only when it was edited, is still inside the visible
                // range, and the cycle did not shift.
                if (!keepPeakValue || !_peakValue.IsEdit(0) || !IsMAPointBetween(_peakValue, time, time2, 0))
                {
                    _peakValue.ClearEdit();
                    keepPeakValue = false;
                }


                // Cycle markers are kept only if every slot of all seven markers is set and
                // visible. Otherwise start and end are cleared fully, and the other markers only
                // lose their edit flags.
                if (!keepCyclePoints ||
                    !IsMAPointBetween(_startSystole, time, time2) ||
                    !IsMAPointBetween(_endDiastole, time, time2) ||
                    !IsMAPointBetween(_peakSystole, time, time2) ||
                    !IsMAPointBetween(_minDiastole, time, time2) ||
                    !IsMAPointBetween(_accelStart, time, time2) ||
                    !IsMAPointBetween(_accelEnd, time, time2) ||
                    !IsMAPointBetween(_endDiastolePoint, time, time2))
                {
                    _startSystole.Clear();
                    _endDiastole.Clear();
                    _peakSystole.ClearEdit();
                    _minDiastole.ClearEdit();
                    _accelStart.ClearEdit();
                    _accelEnd.ClearEdit();
                    _endDiastolePoint.ClearEdit();
                    keepCyclePoints = false;
                }
            }

            if (keepPeakValue)
            {
                MoveMAPoint(_peakValue, 0);
                _vpval = _visualizer.PixelToVelocity(_peakValue.GetPoint(0).X,
                    _peakValue.GetPoint(0).Y,
                    _procData.Baseline);
            }
            else
            {
                GlobalPeak(0, _procData.DrawWidth - 1, out _vpval);
            }

            // Returns before the hasCycles check, so kept markers are recomputed even when no
            // cycles were detected.
            if (keepCyclePoints)
            {
                return ReCalcAutoValues();
            }

            if (!hasCycles)
            {
                return false;
            }

            var averageCycle = traceList.GetAverageCycle();
            var cycleCount = traceList.DopAutoTrace.GetNumCycle(averageCycle);
            if (cycleCount < 1)
            {
                Logger.WriteLineErrorIf(false, "DTrace.ReplayProcessing. There is one error on Heart Cycle");
                return false;
            }

            // Same clamping as in ReplayProcessingPWV. For example, with 4 cycles, an index of 9
            // becomes 3.
            var cycleIndex = traceList.GetCycleIndex();
            if (cycleIndex < 0)
            {
                cycleIndex = 0;
            }
            else if (cycleCount - cycleIndex - 1 < 0)
            {
                cycleIndex = cycleCount - 1;
            }

            traceList.SetCycleIndex(cycleIndex);
            InitTrace(averageCycle);
            for (var i = 0; i < averageCycle; i++)
            {
                var startPos = 0;
                var endPos = 0;
                if (traceList.DopAutoTrace.GetCycleIndex(ref startPos, ref endPos, cycleIndex, i, averageCycle))
                    CalcAutoValues(startPos, endPos, i);
            }

            return true;
        }

        /// <summary>
        /// Clears all measurement buffers and cycle markers, drops only the edit flag of
        /// _peakValue, and empties the noise caches. The slot count set by InitTrace is unchanged.
        /// </summary>
        public void Reset()
        {
            _vps.Clear();
            _vedPoint.Clear();
            _vmd.Clear();
            _heartRate.Clear();
            _vti.Clear();
            _accel.Clear();
            _at.Clear();
            _et.Clear();
            _tamax.Clear();
            _tamean.Clear();
            _envtime.Clear();
            _startSystole.Clear();
            _endDiastole.Clear();
            _peakSystole.Clear();
            _minDiastole.Clear();
            _accelStart.Clear();
            _accelEnd.Clear();
            _endDiastolePoint.Clear();
            // Only the edit flag is dropped, so _peakValue keeps its last position.
            _peakValue.ClearEdit();
            _prevStartCycle = -1.0;
            CurrentCycleIndex = 0;
            ClearNoiseCache();
        }

        /// <summary>
        /// Drops every edit flag. Start and end markers are cleared fully, and the other markers
        /// keep their positions without the edit flag. ReplayProcessing calls this when the
        /// retraced first cycle moved.
        /// </summary>
        public void ResetSetFlags()
        {
            _startSystole.Clear();
            _endDiastole.Clear();
            _peakSystole.ClearEdit();
            _minDiastole.ClearEdit();
            _accelStart.ClearEdit();
            _accelEnd.ClearEdit();
            _endDiastolePoint.ClearEdit();
            _peakValue.ClearEdit();
        }

        /// <summary>
        /// Both caches are emptied together because every CalcNoise call receives them as a pair.
        /// </summary>
        public void ClearNoiseCache()
        {
            _noiseCache.Clear();
            _specCache.Clear();
        }

        /// <summary>
        /// Stores the point and its time, so MoveMAPoint can later re-project the point from that
        /// time. Slots at or above _averagecycle are silently ignored. maSet marks the slot as
        /// edited, and every call in this class passes false.
        /// </summary>
        private void SetMAPoint(TracePoint tracePoint, IVector3D ipoint, bool maSet, int index)
        {
            if (!(index < _averagecycle))
            {
                return;
            }

            tracePoint.SetPoint(ipoint, index);
            tracePoint.SetTime(_visualizer.PixelToTime(ipoint.X), index);
            if (maSet)
            {
                tracePoint.SetEdit(index);
            }
        }

        public void SetVisible(bool visible)
        {
            // Null checks match DoTransaction.
            MaxTrace?.SetVisible(visible);
            MeanTrace?.SetVisible(visible);
        }

        /// <summary>
        /// Places _startSystole at the cycle start and returns in sd the estimated end of systole
        /// as a column. That column is start plus systoleTime(heart rate) milliseconds, clamped to
        /// the cycle. When the polyline is empty, it returns false with sd = 0, and CalcAutoValues
        /// still uses that value.
        /// </summary>
        private bool StartDiastole(int start, int end, out int sd, int index)
        {
            if (GetYandVel(start, out var y, out _))
            {
                var ipoint = new IVector3D(start, y);
                SetMAPoint(_startSystole, ipoint, false, index);
            }

            //Max側のポリラインだけを対象に、
            var line = GetTrace("Max").GetPolyLine();
            if (line.Length == 0)
            {
                sd = 0;
                return false;
            }

            if (start < 0)
            {
                start = 0;
            }

            if (!(end < line.Length))
            {
                end = line.Length - 1;
            }

            if (start > end)
            {
                end = start;
            }

            // A single-column cycle has no duration, so sd is the start itself and no heart rate
            // is computed.
            if (start - end == 0)
            {
                sd = start;
            }
            else
            {
                var pixelToTime = _visualizer.PixelToTime(end);
                var pixelToTime2 = _visualizer.PixelToTime(start);
                var dbeat = pixelToTime - pixelToTime2;
                // For example, a 0.8 s cycle gives hr 75, so systoleTime is 550 - 150 = 400 ms and
                // sysTime is the start time plus 0.4 s.
                var hr = 60.0 / dbeat;
                var sysTime = pixelToTime2 + systoleTime(hr) / 1000.0;
                // Keeps sysTime inside the cycle. For example, a 0.2 s cycle gives hr 300 and
                // systoleTime -50 ms, so sysTime is clamped to the cycle start.
                sysTime = Math.Min(Math.Max(sysTime, pixelToTime2), pixelToTime);
                var sysPixel = _visualizer.TimeToPixel(sysTime);
                // Guards against TimeToPixel rounding to a column before start.
                if (sysPixel < start)
                {
                    sd = start;
                }
                else
                {
                    sd = sysPixel;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns milliseconds, falling linearly with heart rate. For example, hr 60 gives 550 -
        /// 120 = 430.
        /// </summary>
        private double systoleTime(double hr)
        {
            const double a = 550.0;
            const double b = 2.0;
            return a - b * hr;
        }

        /// <summary>
        /// Integrates the Max and Mean envelope velocities as rectangle sums over columns
        /// start..end-1, with each column weighted by TimePerPixel. VTI is the Max integral, and
        /// tamax and tamean are the integrals divided by the duration from start to end. For
        /// example, a constant 0.5 over 100 columns at 1 ms per pixel gives VTI 0.05 and tamax 0.05
        /// / 0.1 = 0.5.
        /// </summary>
        private bool VTI(int start, int end, out double VTI, out double tamax, out double tamean)
        {
            VTI = (tamax = (tamean = 0.0));
            var maxLine = GetTrace("Max").GetPolyLine();
            var meanLine = GetTrace("Mean").GetPolyLine();
            if (maxLine.Length == 0 || meanLine.Length == 0)
            {
                return false;
            }

            if (start < 0)
            {
                start = 0;
            }

            if (!(end < maxLine.Length))
            {
                end = maxLine.Length - 1;
            }

            if (start > end)
            {
                return false;
            }

            var maxIntegral = 0.0;
            for (var i = start; i < end; i++)
            {
                maxIntegral += _visualizer.PixelToVelocity(maxLine[i].X, maxLine[i].Y, _procData.Baseline) *
                       _visualizer.TimePerPixel();
            }

            VTI = maxIntegral;
            var meanIntegral = 0.0;
            for (var j = start; j < end; j++)
            {
                meanIntegral += _visualizer.PixelToVelocity(meanLine[j].X, meanLine[j].Y, _procData.Baseline) *
                        _visualizer.TimePerPixel();
            }

            var time = _visualizer.PixelToTime(start);
            var time2 = _visualizer.PixelToTime(end);
            tamax = VTI / (time2 - time);
            tamean = meanIntegral / (time2 - time);
            return true;
        }

        /// <summary>
        /// Clears both caches before changing the detector setting, so the next CalcNoise call does
        /// not start from entries built under the previous setting.
        /// </summary>
        public void SetTraceType(int flg)
        {
            ClearNoiseCache();
            _traceDector.SetTraceDetectorType(flg);
        }
    }
}
