/*
 * Draws the ECG, cardiac-sound and pulse traces of a time-motion display as per-pixel polylines,
 * and answers the UI's queries for trace points, trigger markers and cursor positions. Enable
 * creates one trace entry per trace record; the entry's position in the list equals its
 * TraceTypeEnum value, and later lookups depend on that. Each Execute call copies pending
 * parameters, then either sweeps live data into the polylines (acquisition) or shifts and redraws
 * them for replay. A successful draw raises an update that is throttled to the configured ECG
 * post-process rate. Frame-trigger markers are kept in a shared list: live drawing prunes it and
 * replay drawing rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Modes.TriggerR;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;

namespace Alsaren.ProcessUnits.DisplayLib.TraceDisp
{
    public sealed class TraceDispImpl : TimeMotionVisualizer
    {
        #region Private Fields
        /// <summary>
        /// Frame-trigger markers: First is the trigger time and Second is the band value read for
        /// that time, used as the marker's height. Live drawing prunes old entries and replay
        /// drawing rebuilds the list; it is cleared on Disable and whenever the run mode changes.
        /// </summary>
        private readonly List<FrameTrigContainerElm> _frameTrigs;
        /// <summary>
        /// The entry at index 0 cast to ECGTraceEntry, used to scale trigger markers; it is null if
        /// that entry has another type.
        /// </summary>
        private ECGTraceEntry _ecgTrace;
        /// <summary>
        /// Indexed by TraceTypeEnum value, because Enable adds one entry per trace record with
        /// index i cast to the type.
        /// </summary>
        private readonly List<ITraceEntry> _traceList;
        /// <summary>
        /// Set through TimeMotionDisplayMode; when frozen, live drawing ends at the frozen
        /// time-motion sweep instead of the last sample.
        /// </summary>
        private bool _timeMotionDisplay;
        /// <summary>
        /// Reused output list for TragerUIList; it is cleared and refilled on each query, so
        /// callers see the same instance each time.
        /// </summary>
        private readonly List<DPoint> _uiTrigPositions;

        private readonly List<DPoint> _uiEcgTracePoints;
        private readonly List<DPoint> _uiCardicSoundTracePoints;
        private readonly List<DPoint> _uiPulseTracePoints;
        /// <summary>
        /// Negated calibration delta, refreshed on every draw from the ECG manager (live) or the
        /// mode record (replay); zero when neither supplies one.
        /// </summary>
        private double _timeOffset;
        /// <summary>
        /// Pixel at the end of the last live draw; with _isFilter2100 it is moved by _timeOffset,
        /// and BoldPosition reports it.
        /// </summary>
        private int _endPixelPos;
        /// <summary>
        /// Static cache, so the resource is read once per process and shared by all instances.
        /// </summary>
        private static bool? _ecgWorksOnTissueUpdating;
        /// <summary>
        /// Minimum time between update notifications, in the unit that OnTraceUpdated compares it
        /// with (1000 divided by the rate); 0 disables throttling.
        /// </summary>
        private double _minIntervalsForDisplay = 0;
        /// <summary>
        /// Reference point of the throttle; it is moved forward in whole periods rather than set to
        /// the current tick.
        /// </summary>
        private double _lastTick = CpuClock.Current;

        private static bool EcgWorksOnTissueUpdating
        {
            get
            {
                // The value is read lazily on first access and is then never refreshed, even if
                // the resource changes later.
                if (!_ecgWorksOnTissueUpdating.HasValue)
                {
                    _ecgWorksOnTissueUpdating = ResourceManager.GetValue<bool>("EcgTrace", "EcgWorksOnTissueUpdating", false);
                }
                return _ecgWorksOnTissueUpdating.Value;
            }
        }

        /// <summary>
        /// Counts successful trace updates; _ignoreRate below counts Execute calls whose draw
        /// failed.
        /// </summary>
        private FrameRateCalculator _frameRate = new FrameRateCalculator("Trace.Update");

        private FrameRateCalculator _ignoreRate = new FrameRateCalculator("Trace.Ignore");
        /// <summary>
        /// Recomputed at the start of each draw; when true, live end positions include _timeOffset
        /// and trigger markers are filtered against the sample times.
        /// </summary>
        private bool _isFilter2100;

        #endregion Private Fields

        #region Public Constructors

        public TraceDispImpl(ImagePP imagePp)
            : base(ProcessUnitNames.TraceDisp, imagePp)
        {
            // Registers the exposed command parameters before any other state is set up.
            InitializeCommands();

            _frameTrigs = new List<FrameTrigContainerElm>();
            _traceList = new List<ITraceEntry>();


            _uiEcgTracePoints = new List<DPoint>();
            _uiCardicSoundTracePoints = new List<DPoint>();
            _uiPulseTracePoints = new List<DPoint>();
            _uiTrigPositions = new List<DPoint>();

            // Rates below 0.1 (including the default 0) leave _minIntervalsForDisplay at 0, so
            // updates are not throttled; for example, a rate of 25 gives 1000 / 25 = 40.
            float ecgPostProcessRate = ResourceManager.GetValue<float>("ECG", "ECGPostProcessRate", 0);
            if (ecgPostProcessRate >= 0.1)
            {
                _minIntervalsForDisplay = 1000 / ecgPostProcessRate;
            }
        }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// Commits pending parameter changes held in each trace entry and always reports success,
        /// even when the list is empty.
        /// </summary>
        protected override ProcessMgr.CopyParamResult CopyOtherParams(bool checkParams)
        {
            foreach (var p in _traceList)
            {
                p.DoTransaction();
            }

            return ProcessMgr.CopyParamResult.Succeeded;
        }

        /// <summary>
        /// Fills trace.PolyLine pixel by pixel from time-sorted samples. For each pixel it advances
        /// through every sample whose successor time the pixel's time has passed. When several
        /// samples fall into one pixel, it keeps the extreme with the larger magnitude so that
        /// narrow spikes still show. The sample index is carried over from pixel to pixel, so it
        /// never goes backward.
        /// </summary>
        private void CreatePolyLine(ITraceEntry trace, int startPos, int endPos, TraceDataInfo[] sampleArray, double[] timeArray)
        {
            // The range is clamped to the viewport, so callers may pass pixels that are off
            // screen.
            if (startPos < 0)
                startPos = 0;

            if (endPos >= ViewPortWidth())
                endPos = ViewPortWidth() - 1;

            int n = sampleArray.Length;
            // No samples means the polyline keeps its existing values for this range.
            if (n == 0)
                return;

            var skipped = 0;
            for (var pos = startPos; pos <= endPos; pos++)
            {
                var time = PixelToTime(pos);
                // At the last sample the next time is TimeStamp.LastTime, so the loop below cannot
                // run past the end of the array.
                var nextTime = skipped >= n - 1 ? TimeStamp.LastTime : timeArray[skipped + 1];
                var sample = GetTraceDataByType(sampleArray[skipped], trace.Type);
                // Both extremes start at 0, so zero is included in the comparison of the skipped
                // samples.
                int maxTrace = 0;
                int minTrace = 0;
                // Example: samples at t=0,1,2,3 and pixel time 2.5 starting at index 0 advance to
                // index 2, passing samples s1 and s2 into max/min.
                while (time > nextTime)
                {
                    skipped++;
                    nextTime = skipped >= n - 1 ? TimeStamp.LastTime : timeArray[skipped + 1];
                    sample = GetTraceDataByType(sampleArray[skipped], trace.Type);

                    if (sample > maxTrace)
                    {
                        maxTrace = sample;
                    }
                    if (sample < minTrace)
                    {
                        minTrace = sample;
                    }
                }

                // Equal extremes happen when no sample was skipped (both 0), and then the current
                // sample is used. Otherwise, s1=5 and s2=-8 give max 5 and min -8, and since 5 is
                // not greater than 8, -8 is kept.
                if (maxTrace != minTrace)
                {
                    if (maxTrace > Math.Abs(minTrace))
                    {
                        sample = maxTrace;
                    }
                    else
                    {
                        sample = minTrace;
                    }
                }


                // Pixels beyond the current polyline length are silently not written.
                if (pos < trace.PolyLine.Length)
                {
                    trace.PolyLine[pos] = trace.ValueToDisplay(sample);
                }
            }
        }

        /// <summary>
        /// Picks the channel that matches the trace type; unknown types fall back to the ECG value.
        /// </summary>
        private int GetTraceDataByType(TraceDataInfo ecgDataInfo, TraceTypeEnum type)
        {
            switch (type)
            {
                case TraceTypeEnum.Ecg:
                    return ecgDataInfo.EcgData;
                case TraceTypeEnum.CardicSound:
                    return ecgDataInfo.CardicSoundData;
                case TraceTypeEnum.Pulse:
                    return ecgDataInfo.PulseData;
                default:
                    return ecgDataInfo.EcgData;
            }
        }

        /// <summary>
        /// When the unit was initialized, it saves changed parameters to the data manager first
        /// (unless the copy is a temporary failure), because the lists are emptied afterwards.
        /// </summary>
        public override void Disable()
        {
            if (_initialized)
            {
                bool changed;
                ProcessMgr.CopyParamResult copyResult = CopyParams(true, out changed);
                if ((copyResult != ProcessMgr.CopyParamResult.TemporaryFailure) && changed)
                {
                    SetStateToDataMgr();
                }
            }

            _traceList.Clear();
            _frameTrigs.Clear();

            base.Disable();

            // Both cine markers are parked at TimeStamp.LastTime after the base class is disabled.
            _cineStart.SetCurrent(TimeStamp.LastTime);
            _cineEnd.SetCurrent(TimeStamp.LastTime);
        }

        /// <summary>
        /// The base class is disposed first; then Disable runs, data-manager callbacks are removed
        /// and the render cache is released.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                // Unregister callback methods
                Disable();
                DeleteAllDataMgrCallbacks();
                DataModelBase.Release(ref _renderCache);
            }
        }

        /// <summary>
        /// Live: drops markers older than intervalStart and returns early if none were removed; in
        /// live mode nothing is re-read, because result stays false. Replay: rebuilds the whole
        /// list from the render record's FrameTrigCalibList. With _isFilter2100, a trigger is kept
        /// only if the first trace's samples between the previous trigger and this one include this
        /// exact time.
        /// </summary>
        private void DrawFrameTrigMarkers(double intervalStart, bool live)
        {
            var changed = false;
            if (live)
            {
                // Assumes the list is ordered by time, so pruning can stop at the first marker
                // that is not older than intervalStart.
                while (_frameTrigs.Count > 0 && _frameTrigs.First().First < intervalStart)
                {
                    _frameTrigs.Remove(_frameTrigs.First());
                    changed = true;
                }

                if (!changed)
                    return;
            }

            try
            {
                object param = null;
                var result = false;

                if (!live)
                {
                    result = _renderRecord.TryGetParameter(RecordParams.FrameTrigCalibList, out param);
                }

                if (result && param is double[] && ((double[])param).Length > 0)
                {
                    //Store ecg signal ref point.
                    var frameTrigTimes = (double[])param;

                    _frameTrigs.Clear();

                    // On the first iteration prevTime equals time, so the first check covers a
                    // zero-length interval.
                    double prevTime = frameTrigTimes[0];
                    foreach (double time in frameTrigTimes)
                    {
                        // Each trigger's marker height is looked up from FrameTrigBandCalibList at
                        // that trigger's time.
                        int darkBandStartTime = _renderRecord.GetParameter<int>(RecordParams.FrameTrigBandCalibList, new TimeStamp(time));

                        if (_isFilter2100)
                        {
                            if (GetTriggerIntervalSamples(prevTime, time))
                            {
                                _frameTrigs.Add(new FrameTrigContainerElm(time, darkBandStartTime));
                            }
                        }
                        else
                        {
                            _frameTrigs.Add(new FrameTrigContainerElm(time, darkBandStartTime));
                        }
                        prevTime = time;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while reading parameters is logged and swallowed, leaving whatever
                // markers were already built.
                Logger.WriteLineError("{0}", e);
            }
        }

        /// <summary>
        /// Returns true only if the first trace entry's sample times for the interval contain
        /// endTime exactly (double equality); a failed sample fetch returns false.
        /// </summary>
        private bool GetTriggerIntervalSamples(double startTime, double endTime)
        {
            bool result = false;
            TraceDataInfo[] sampleArray;
            double[] timeArray;
            if (_traceList[0].UpdateTraceSamples(startTime, endTime, out sampleArray, out timeArray))
            {
                if (timeArray.Contains(endTime))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Draws one trace for the live sweep from startPixelPos up to the pixel of endTime. It
        /// returns without drawing when the interval is empty or reversed, starts left of the left
        /// edge, or ends past the right edge.
        /// </summary>
        private void DrawLiveTrace(ITraceEntry trace,
            int startPixelPos,
            double startTime,
            double endTime)
        {
            if (startTime >= endTime || (startTime < TimeMotionPixelCalculater.CurrentTimeAtLeftEdge))
                return;

            if (endTime > TimeMotionPixelCalculater.TimeAtRightEdge)
                return;

            // Stored even if the sample fetch fails, so BoldPosition follows the requested end
            // time.
            _endPixelPos = TimeToPixel(endTime);
            TraceDataInfo[] sampleArray;
            double[] timeArray;
            bool updateResult = trace.UpdateTraceSamples(
                startTime,
                endTime,
                out sampleArray,
                out timeArray);
            if (updateResult)
            {
                // The reset happens only after new samples are available, so a failed fetch leaves
                // the previous polyline intact.
                trace.ResetTracePoints(ViewPortWidth());
                if (_isFilter2100)
                {
                    CreatePolyLine(
                        trace,
                        startPixelPos,
                        _endPixelPos,
                        sampleArray,
                        timeArray);

                    // Only the bold position moves by the calibration offset; the polyline is
                    // drawn at the uncorrected end pixel.
                    _endPixelPos = TimeToPixel(endTime + _timeOffset);
                }
                else
                {
                    CreatePolyLine(
                        trace,
                        startPixelPos,
                        _endPixelPos,
                        sampleArray,
                        timeArray);
                }
            }
        }

        /// <summary>
        /// Runs one live sweep step. It finds the newest sample time and clamps it to the
        /// data-manager timestamp, lets the pixel calculator decide the range, and draws every
        /// trace from the previous end pixel. When the sweep wraps, it draws in two passes: first
        /// up to the right edge, then from pixel 0 after the window has moved. Finally it stores
        /// the new start pixel and prunes old trigger markers. It returns false on any missing or
        /// invalid time, which Execute counts as ignored.
        /// </summary>
        private bool DrawLiveTraces()
        {
            object time;
            if (!ModeRecords[0].TryGetParameter(RecordParams.LastTimeStamp, out time))
            {
                Logger.WriteLineError("Trace.GetLastTime failed");
                return false;
            }

            var lastTime = Convert.ToDouble(time);
            if (lastTime < 0)
            {
                Logger.WriteLineError("Trace.GetLastTime invalid");
                return false;
            }

            // With the resource off, a frozen time-motion display pins the trace end to the frozen
            // sweep's end; if that interval cannot be read, this step is skipped.
            if (!EcgWorksOnTissueUpdating)
            {
                if (_timeMotionFreeze && _timeMotionDisplay)
                {
                    double sweepTimeBegin;
                    double sweepTimeEnd;
                    if(_record.GetTimeInterval("TimeMotion",out sweepTimeBegin,out sweepTimeEnd))
                    {
                        lastTime = sweepTimeEnd;
                    }
                    else
                    {
                        return false;
                    }

                }
            }

            // Never draws beyond the timestamp of the current Execute call.
            if (lastTime > _dataMgrTimeStamp)
                lastTime = _dataMgrTimeStamp;

            double intervalEnd = lastTime;

            if (_redrawAll.Current)
            {
                // A full redraw rebuilds the sweep state and empties every polyline before
                // drawing.
                InitLiveFullRedraw(intervalEnd, !EcgWorksOnTissueUpdating);

                foreach (ITraceEntry trace in _traceList)
                {
                    trace.ResetTracePoints(0);
                }
            }

            int timeIncrement;
            bool reinit;
            bool res = TimeMotionPixelCalculater.ComputeLiveDisplayRange(intervalEnd, ViewPortWidth(), out timeIncrement, out reinit);
            if (!res)
                return false;

            // On a wrap, the first pass only reaches the time of the last pixel so that it fills
            // to the right edge.
            if (reinit)
            {
                Debug.Assert(timeIncrement < ViewPortWidth());
                intervalEnd = PixelToTime(ViewPortWidth() - 1);
            }

            // The first pass starts at the time of the pixel where the previous step ended.
            double thisEndTime = PixelToTime(TimeMotionPixelCalculater.StartPixelPos);
            // The left-edge time is saved here because MoveToRightEdge below changes it and it is
            // restored afterwards.
            double lastEndTime = TimeMotionPixelCalculater.CurrentTimeAtLeftEdge;

            foreach (ITraceEntry trace in _traceList)
            {
                DrawLiveTrace(trace, TimeMotionPixelCalculater.StartPixelPos, thisEndTime, intervalEnd);
            }

            if (reinit)
            {
                Debug.Assert(timeIncrement < ViewPortWidth());
                // The window moves before the second pass so that drawing can restart at pixel 0
                // with the new left-edge time.
                TimeMotionPixelCalculater.MoveToRightEdge();
            }


            foreach (ITraceEntry trace in _traceList)
            {
                if (reinit)
                {
                    DrawLiveTrace(
                        trace,
                        0,
                        TimeMotionPixelCalculater.CurrentTimeAtLeftEdge,
                        lastTime);
                }
            }

            if (reinit)
            {
                // Restores the saved left-edge time before the final placement, which
                // KeepCineDisplay selects.
                TimeMotionPixelCalculater.CurrentTimeAtLeftEdge = lastEndTime;
            }

            if (reinit)
            {
                if (KeepCineDisplay())
                {
                    TimeMotionPixelCalculater.InitTimeAtLeftEdge(TimeMotionPixelCalculater.TimeAtRightEdge);
                }
                else
                {
                    TimeMotionPixelCalculater.MoveToRightEdge();
                }
            }

            // The next step starts drawing from the pixel of the newest sample.
            TimeMotionPixelCalculater.StartPixelPos = TimeToPixel(lastTime);

            // Markers older than 97% of one sweep are dropped; for example, a sweep of 4 at
            // lastTime 100 keeps markers at 96.12 and later.
            double start = lastTime - TimeMotionPixelCalculater.CurrentHorizontalSweep * 0.97;
            DrawFrameTrigMarkers(start, true);

            if (_redrawAll.Current)
            {
                _redrawAll.SetCurrent(false);
            }

            return true;
        }

        /// <summary>
        /// Redraws one trace for replay. The existing polyline is shifted by dataShift pixels, and
        /// the vacated pixels are set to NaN. If resetTrace is set or the shift spans the whole
        /// line, every pixel is cleared instead. The pixels for the new interval are then drawn
        /// over it. The method always returns true, even if no samples could be fetched.
        /// </summary>
        private bool DrawReplayTrace(ITraceEntry trace,
            double startTime,
            double endTime,
            int dataShift,
            bool resetTrace)
        {
            var width = ViewPortWidth();
            TraceDataInfo[] sampleArray;
            double[] timeArray;
            bool updateResult = trace.UpdateTraceSamples(
                startTime,
                endTime,
                out sampleArray,
                out timeArray);
            if (updateResult)
            {
                trace.ResetTracePoints(width);

                if ((Math.Abs(dataShift) < trace.PolyLine.Length) && !resetTrace)
                {
                    if (dataShift > 0)
                    {
                        // Array.Copy handles the overlapping source and destination correctly. For
                        // example, with width 800 and a shift of 10, pixels 0..789 move to
                        // 10..799, and 0..9 become NaN gaps.
                        Array.Copy(trace.PolyLine, 0, trace.PolyLine, dataShift, trace.PolyLine.Length - dataShift);
                        for (int i = 0; i < dataShift; i++)
                            trace.PolyLine[i] = double.NaN;
                    }
                    else if (dataShift < 0)
                    {
                        // A negative shift moves the line left. For example, a shift of -10 copies
                        // 10..799 to 0..789 and clears 790..799.
                        Array.Copy(
                            trace.PolyLine,
                            -dataShift,
                            trace.PolyLine,
                            0,
                            trace.PolyLine.Length + dataShift);

                        for (int i = trace.PolyLine.Length + dataShift; i < trace.PolyLine.Length; i++)
                            trace.PolyLine[i] = double.NaN;
                    }
                }
                else
                {
                    for (int i = 0; i < trace.PolyLine.Length; i++)
                        trace.PolyLine[i] = double.NaN;
                }

                int startPos = TimeToPixel(startTime);
                int endPos = TimeToPixel(endTime);
                // With _isFilter2100, when endTime is within _timeOffset + 0.1 of the cine end and
                // some mode has one dimension, drawing extends to the cine end pixel.
                if (Math.Abs(_cineEnd.Current - endTime) < _timeOffset + 0.1 && _isFilter2100)
                {
                    if (_record?.Modes.Any(x => x.Kind().Dimensions() == 1) == true)
                    {
                        endPos = TimeToPixel(_cineEnd.Current);
                    }
                }
                CreatePolyLine(trace, startPos, endPos, sampleArray, timeArray);
            }
            return true;
        }

        /// <summary>
        /// Replays the render record's interval. The pixel calculator gives the cine range and the
        /// pixel shift and may reset _redrawAll through the ref argument. The traces are redrawn
        /// only when there is a shift or the calculator asks for an update. Trigger markers are
        /// rebuilt from the record afterwards.
        /// </summary>
        private bool DrawReplayTraces()
        {
            double start, end;
            if (!_renderRecord.GetTimeInterval("", out start, out end))
                return false;

            int timeIncrement;
            double cinestart, cineend;
            // The redraw flag is captured before the calculator can clear it, so a pending full
            // redraw still clears the polylines instead of shifting them.
            bool rr = _redrawAll.Current;
            bool needuser = TimeMotionPixelCalculater.ComputeReplayDisplayRange(CreateTimeMotionParam(end, start, end), ref _redrawAll, out cinestart, out cineend, out timeIncrement);

            if ((timeIncrement != 0) || needuser)
            {
                foreach (ITraceEntry trace in _traceList)
                {
                    DrawReplayTrace(trace, cinestart, cineend, timeIncrement, rr);
                }
            }

            _redrawAll.SetCurrent(false);
            DrawFrameTrigMarkers(TimeStamp.FirstTime, false);

            return true;
        }

        /// <summary>
        /// Sets up the unit for the current record: the first mode record must be of Trace kind and
        /// there must be at least one trace record, otherwise it throws. It builds one entry per
        /// trace record, loads saved state and copies parameters once. It returns true whenever it
        /// does not throw.
        /// </summary>
        public override bool Enable()
        {
            InitializeBasic();

            if (_record == null)
            {
                throw new ArgumentException("Trace.Enable 1");
            }

            if (_timeController == null) _timeController = _record;

            for (int k = 0; k < 2; k++)
            {
                // Visibility is set from ModeRecords before index 0 is reassigned below, so it
                // reflects the mode records that were present on entry.
                Visible[k].Init(ModeRecords[k] != null);
            }

            ModeRecords[0] = _record.Modes.FirstOrDefault(x => x.Kind() == ModeType.Trace);

            if (ModeRecords[0] == null)
            {
                throw new InvalidOperationException("Trace.Enable 3");
            }

            ReadResources();

            int count = _record.TraceRecords.Count;
            if (count < 1)
            {
                Logger.WriteLineError("ProcessUnits Debug break 2");
                // A resource flag can break into an attached debugger before the exception is
                // thrown.
                if (ResourceManager.GetValue<bool>("DebugBreaks", "ProcessUnitCriticalError", false))
                {
                    Debugger.Break();
                }

                throw new InvalidOperationException("Trace.Enable 4");
            }

            for (int i = 0; i < count; i++)
            {
                TraceRecord tc = _record.GetTrace(i);
                if (tc == null) throw new InvalidOperationException("Failed to get TraceRecord instance.");

                SetDataMgrCallback(null, tc);
                // The type comes from the record's index, so the order of trace records decides
                // which entry class is built and which UI list it feeds.
                ITraceEntry newArrow = CreateNewTraceEntry(tc, (TraceTypeEnum)i);

                _traceList.Add(newArrow);
            }

            // Marker heights in GetDmrParamImpl are scaled with this entry.
            _ecgTrace = _traceList[0] as ECGTraceEntry;

            GetStateFromDataMgr();
            _initialized = true;
            _doCopyParamRec = true;
            bool changed; // Not used, specified by the function.
            // The copy runs with checking disabled so that the initial parameters are applied
            // unconditionally.
            CopyParams(false, out changed);
            _doCopyParamRec = true;
            _timeMotionDisplay = false;
            return true;
        }

        /// <summary>
        /// Pulse and any value outside the known types produce a PulseTraceEntry.
        /// </summary>
        private ITraceEntry CreateNewTraceEntry(TraceRecord record, TraceTypeEnum traceType)
        {
            switch (traceType)
            {
                case TraceTypeEnum.Ecg:
                    return new ECGTraceEntry(record);
                case TraceTypeEnum.CardicSound:
                    return new CardicSoundTraceEntry(record);
                case TraceTypeEnum.Pulse:
                default:
                    return new PulseTraceEntry(record);
            }
        }

        /// <summary>
        /// Called per data-manager timestamp. It applies pending parameters under _mutex and saves
        /// them if they changed. It draws when in acquisition mode, when the timestamp differs from
        /// the last one drawn, or when a redraw is requested. It always returns null; results are
        /// published through the render record's update.
        /// </summary>
        public override Frame Execute(TimeStamp dmTimeStamp)
        {
            bool changed;
            ProcessMgr.CopyParamResult copyResult;
            lock (_mutex)
            {
                copyResult = CopyParams(true, out changed);
            }
            if ((copyResult != ProcessMgr.CopyParamResult.TemporaryFailure) && changed)
            {
                SetStateToDataMgr();

                _graphTransformInitNeeded.SetCurrent(false);
            }

            // The negated condition reads: draw if acquiring, or if the timestamp is new;
            // otherwise draw only when RedrawNeeded.
            if (_traceList.Count > 0 &&
                ((_runMode != RunModeEnum.Acquisition && dmTimeStamp == _dataMgrTimeStamp) == false ||
                 RedrawNeeded()))
            {
                bool graphUpdated;
                TimeStamp previousDataMgrTimeStamp = _dataMgrTimeStamp;
                _dataMgrTimeStamp = dmTimeStamp;
                // The filter flag and offset are reset on every draw; in live mode they stay
                // false/0 if no IECGManager service is registered.
                _isFilter2100 = false;
                _timeOffset = 0;
                if (_runMode == RunModeEnum.Acquisition)
                {
                    IECGManager ecgImpl = ServiceManager.Instance.GetService<IECGManager>();
                    if (ecgImpl != null)
                    {
                        _isFilter2100 = ecgImpl.NeedFilter;
                        _timeOffset = -1 * ecgImpl.TimeCalibrationDelta;
                    }
                    graphUpdated = DrawLiveTraces();
                }
                else
                {
                    _isFilter2100 = ModeRecords[0].GetParameter<bool>(RecordParams.EcgNeedFilter);
                    _timeOffset = -1 * ModeRecords[0].GetParameter<double>(RecordParams.EcgTimeCalibDelta);
                    graphUpdated = DrawReplayTraces();
                }

                // Failed draws are only counted; no update is raised for them.
                if (!graphUpdated)
                {
                    _ignoreRate.Push();
                }
                else
                {
                    OnTraceUpdated(dmTimeStamp.Time);
                }
            }
            return null;
        }

        /// <summary>
        /// Converts one trace's polyline into normalized UI points: x is pixel / width (pixel 400
        /// of 800 gives 0.5) and y is the display value. NaN pixels are skipped, so they appear as
        /// gaps. The trace is looked up by its type's value as an index, so a trace record must
        /// exist at that position.
        /// </summary>
        private void PrepareUiPoints(TraceTypeEnum type)
        {
            List<DPoint> uiPoints = _uiEcgTracePoints;
            switch (type)
            {
                case TraceTypeEnum.Ecg:
                    uiPoints = _uiEcgTracePoints;
                    break;

                case TraceTypeEnum.CardicSound:
                    uiPoints = _uiCardicSoundTracePoints;
                    break;

                case TraceTypeEnum.Pulse:
                    uiPoints = _uiPulseTracePoints;
                    break;
                default:
                    break;
            }

            uiPoints.Clear();

            double width = ViewPortWidth();

            double[] pl;
            var trace = _traceList[(int)type];
            // The polyline is copied under its SyncRoot so that the conversion works on a
            // consistent snapshot while drawing continues.
            lock (trace.PolyLine.SyncRoot)
            {
                pl = trace.PolyLine.ToArray();
            }

            for (int i = 0; i < pl.Length; ++i)
            {
                if (!double.IsNaN(pl[i]))
                {
                    uiPoints.Add(new DPoint(i / width, pl[i]));
                }
            }
        }

        /// <summary>
        /// Answers the UI's parameter queries. Pixel positions are computed from the current
        /// time-motion window, and trace-specific parameters fall through to the entries, where the
        /// first entry that handles them wins. Unknown parameters on other data objects return
        /// NoSuchParam.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(
            DataModelBase dmObj,
            RecordParams paramName,
            out object param)
        {
            param = null;
            ProcessMgr.ParamResult result = ProcessMgr.ParamResult.Succeeded;

            switch (paramName)
            {
                case RecordParams.HorizontalSweep:
                    result = GetParamHorizontalSweep(out param);

                    break;

                case RecordParams.TimeAtRightEdge:
                    param = TimeMotionPixelCalculater.TimeAtRightEdge;
                    break;

                case RecordParams.ChildModeUpdate:
                    if (dmObj == _record)
                    {
                        param = "Trace";
                    }
                    else
                        return ProcessMgr.ParamResult.NotHandled;

                    break;

                case RecordParams.BoldPosition:

                    if (_runMode == RunModeEnum.Acquisition)
                    {
                        // Only live mode has a bold sweep position; in replay -1 is returned.
                        param = _isFilter2100 ? _endPixelPos : TimeMotionPixelCalculater.StartPixelPos;
                    }
                    else
                    {
                        param = -1;
                    }

                    break;

                case RecordParams.EcgTracePoints:
                    PrepareUiPoints(TraceTypeEnum.Ecg);
                    param = _uiEcgTracePoints;

                    break;

                case RecordParams.CardicSoundTracePoints:
                    PrepareUiPoints(TraceTypeEnum.CardicSound);
                    param = _uiCardicSoundTracePoints;

                    break;

                case RecordParams.PulseTracePoints:
                    PrepareUiPoints(TraceTypeEnum.Pulse);
                    param = _uiPulseTracePoints;

                    break;

                // An empty array is returned when the render record has no trigger list.
                case RecordParams.FrameTrigCalibList:
                    param = new double[0];
                    object val = null;
                    if (_renderRecord.TryGetParameter(RecordParams.FrameTrigCalibList, out val) && val is double[])
                    {
                        param = (double[])val;
                    }

                    break;

                // Builds marker points from _frameTrigs. In acquisition every marker is used; in
                // replay only those inside the visible window are used. Pixels are wrapped back
                // into the viewport: for example, with left 10 and width 800, a pixel of 805 gives
                // s=815; if that passes the right bound it becomes 15, so rx = 5/800.
                case RecordParams.TragerUIList:
                    _uiTrigPositions.Clear();
                    int width = ViewPortWidth();
                    bool isAcquisition = _runMode == RunModeEnum.Acquisition;

                    var items = _frameTrigs.ToArray();
                    foreach (var item in items)
                    {
                        var timestamp = item.First;
                        var intensity = item.Second;

                        if (isAcquisition || ((timestamp >= TimeMotionPixelCalculater.CurrentTimeAtLeftEdge) && (timestamp <= TimeMotionPixelCalculater.TimeAtRightEdge)))
                        {
                            int s = _viewPort.Left + TimeToPixel(timestamp);
                            // A marker exactly on the right bound is moved one pixel left so that
                            // it stays inside.
                            if (s == _viewPort.Right)
                                s--;

                            if (s > _viewPort.Right)
                                s -= width;

                            if (s < _viewPort.Left)
                                s += width;

                            double rx = (double)(s - _viewPort.Left) / width;
                            double ry = _ecgTrace.ValueToDisplay(intensity);


                            _uiTrigPositions.Add(new DPoint(rx, ry));
                        }
                    }

                    param = _uiTrigPositions;

                    break;

                // Unlike TragerUIList, this builds a new list on each call directly from the
                // render record, with no window check and no sample filter.
                case RecordParams.TragerUIList2:
                    {
                        List<DPoint> frameTrigPoints = new List<DPoint>();
                        int width1 = ViewPortWidth();
                        if (_renderRecord.TryGetParameter(RecordParams.FrameTrigCalibList, out object val2) && val2 is double[] items2)
                        {
                            var itemList = GetFrameTrigs(items2);
                            foreach (var item in itemList)
                            {
                                var timestamp = item.First;
                                var intensity = item.Second;
                                int s = _viewPort.Left + TimeToPixel(timestamp);
                                if (s == _viewPort.Right)
                                    s--;

                                if (s > _viewPort.Right)
                                    s -= width1;

                                if (s < _viewPort.Left)
                                    s += width1;

                                double rx = (double)(s - _viewPort.Left) / width1;
                                double ry = _ecgTrace.ValueToDisplay(intensity);


                                frameTrigPoints.Add(new DPoint(rx, ry));
                            }
                        }

                        param = frameTrigPoints;

                        break;
                    }

                case RecordParams.CineStart:

                    // A cine position at or beyond the right bound is reported as -1.
                    int start = TimeToPixel(_cineStart.Current);
                    if (start >= _viewPort.Right)
                        start = -1;

                    param = start;

                    break;

                case RecordParams.CineEnd:

                    int end = TimeToPixel(_cineEnd.Current);
                    if (end >= _viewPort.Right)
                        end = -1;

                    param = end;

                    break;

                case RecordParams.LatestPosition:

                    // The data-manager time is clamped into the visible window before conversion,
                    // so the result always lies within the displayed range.
                    double currTime = Math.Min(
                        TimeMotionPixelCalculater.TimeAtRightEdge,
                        Math.Max(_dataMgrTimeStamp, TimeMotionPixelCalculater.CurrentTimeAtLeftEdge));
                    int pos = TimeToPixel(currTime);
                    if (pos >= _viewPort.Right)
                        --pos;

                    param = pos;

                    break;

                default:
                    result = ProcessMgr.ParamResult.NoSuchParam;

                    // Only the render record and the trace mode record are forwarded to the trace
                    // entries.
                    if (dmObj == _renderRecord || dmObj == ModeRecords[0])
                    {
                        foreach (ITraceEntry traceEntry in _traceList)
                        {
                            result = traceEntry.GetDmrParam(dmObj, paramName, ref param);
                            if (result != ProcessMgr.ParamResult.NotHandled)
                            {
                                break;
                            }
                        }

                        if (result == ProcessMgr.ParamResult.NotHandled)
                        {
                            result = ProcessMgr.ParamResult.NoSuchParam;
                        }
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Pairs each trigger time with its band value from the render record, keeping the input
        /// order.
        /// </summary>
        private List<FrameTrigContainerElm> GetFrameTrigs(double[] times)
        {
            List<FrameTrigContainerElm> frameTrigs = new List<FrameTrigContainerElm>();
            foreach (var time in times)
            {
                int darkBandStartTime = _renderRecord.GetParameter<int>(RecordParams.FrameTrigBandCalibList, new TimeStamp(time));
                frameTrigs.Add(new FrameTrigContainerElm(time, darkBandStartTime));
            }

            return frameTrigs;
        }

        /// <summary>
        /// After the base state is loaded, each entry reads render state from the mode record and
        /// the render record, then cache state from the render cache.
        /// </summary>
        protected override ProcessMgr.RunResult GetStateFromDataMgr()
        {
            base.GetStateFromDataMgr();

            foreach (ITraceEntry trace in _traceList)
            {
                trace.ReadStateFromDataManager(ModeRecords[0], ParamCategoryEnum.Render);
                trace.ReadStateFromDataManager(_renderRecord, ParamCategoryEnum.Render);
                trace.ReadStateFromDataManager(_renderCache, ParamCategoryEnum.Cache);
            }
            ProcessMgr.RunResult result = ProcessMgr.RunResult.Succeeded;

            ParamsChanged(false , false);
            return result;
        }

        /// <summary>
        /// Declares the parameters and value types that this unit registers as commands.
        /// </summary>
        private void InitializeCommands()
        {
            CommandEntries.AddRange(
                new CommandEntry[]
                    {
                        DataMgrHelper.Make<double>(RecordParams.EFindDuration),
                        DataMgrHelper.Make<double>(RecordParams.FreezeGraphEnd),
                        DataMgrHelper.Make<double>(RecordParams.FreezeGraphStart),
                        DataMgrHelper.Make<double>(RecordParams.TimeAtEnd),
                        DataMgrHelper.Make<double>(RecordParams.HorizontalSweep),
                        DataMgrHelper.Make<int>(RecordParams.ChildModeUpdate),
                        DataMgrHelper.Make<double>(RecordParams.TimeAtStart),
                        DataMgrHelper.Make<double>(RecordParams.TimeAtRightEdge),
                        DataMgrHelper.Make<bool>(RecordParams.TimeMotionDisplayMode),
                        DataMgrHelper.Make2(RecordParams.EcgTracePoints),
                        DataMgrHelper.Make<int>(RecordParams.BoldPosition),
                        DataMgrHelper.Make2(RecordParams.TragerUIList),
                        DataMgrHelper.Make<int>(RecordParams.CineStart),
                        DataMgrHelper.Make<int>(RecordParams.CineEnd),
                        DataMgrHelper.Make<int>(RecordParams.LatestPosition)
                    });
        }

        /// <summary>
        /// Throttles update notifications to _minIntervalsForDisplay. If called too early it sleeps
        /// for the remainder and measures again. Example with an interval of 40: an elapsed time of
        /// 25 sleeps 15, then raises if at least 40 has passed. An elapsed time of 130 raises and
        /// advances _lastTick by three periods (120), keeping the cadence on a fixed grid instead
        /// of drifting with late calls.
        /// </summary>
        private void OnTraceUpdated(double time)
        {

            double nowTick = CpuClock.Current;
            // The clock difference is scaled by 1000 into the unit of _minIntervalsForDisplay.
            var inerval = 1000 * Math.Abs(nowTick - _lastTick);
            if (inerval < _minIntervalsForDisplay)
            {
                Thread.Sleep((int)(_minIntervalsForDisplay - inerval));
                nowTick = CpuClock.Current;
                inerval = 1000 * Math.Abs(nowTick - _lastTick);
            }

            // With throttling off, every call raises the update; the bookkeeping below is skipped.
            if (_minIntervalsForDisplay <= 0 || inerval >= _minIntervalsForDisplay)
            {
                _renderRecord?.Raise(UpdateIdEnum.DisplayLib_Trace);
                _frameRate.Push();

            }

            if (_minIntervalsForDisplay > 0 && inerval >= _minIntervalsForDisplay)
            {
                int times = (int)(inerval / _minIntervalsForDisplay);
                _lastTick += _minIntervalsForDisplay * times / 1000;
            }

        }

        /// <summary>
        /// No data objects are owned here; the render cache is released in Dispose.
        /// </summary>
        protected override void ReleaseDataObjects()
        {
            // nothing
        }

        /// <summary>
        /// Applies parameters from the UI. Cine bounds and the horizontal sweep change the graph.
        /// Unknown parameters on the render or trace mode record go to every entry, not just the
        /// first. Each NeedGraphInit from an entry flags a parameter change, and the result
        /// returned is that of the last entry.
        /// </summary>
        protected override ProcessMgr.ParamResult SetDmrParamImpl(
            DataModelBase dmObj,
            RecordParams paramName,
            object param)
        {
            ProcessMgr.ParamResult result = ProcessMgr.ParamResult.Succeeded;

            switch (paramName)
            {
                case RecordParams.FreezeGraphStart:
                    SetParamCineStart((double)param);
                    ParamsChanged(false, true);
                    result = ProcessMgr.ParamResult.NeedGraphInit;
                    break;

                case RecordParams.FreezeGraphEnd:
                    SetParamCineEnd((double)param);
                    ParamsChanged(false, true);
                    result = ProcessMgr.ParamResult.NeedGraphInit;
                    break;

                case RecordParams.HorizontalSweep:
                    result = SetParamHorizontalSweep((double)param);
                    break;

                case RecordParams.TimeMotionDisplayMode:
                    // Only stores the flag; it takes effect on the next live draw.
                    _timeMotionDisplay = (bool)param;
                    break;

                case RecordParams.RtSampleIndex:
                    // not used
                    break;

                default:
                    result = ProcessMgr.ParamResult.NoSuchParam;
                    if (dmObj == _renderRecord || dmObj == ModeRecords[0])
                    {
                        foreach (ITraceEntry trace in _traceList)
                        {
                            result = trace.SetDmrParam(dmObj, paramName, param);
                            if (result == ProcessMgr.ParamResult.NotHandled)
                            {
                                continue;
                            }

                            if (result == ProcessMgr.ParamResult.NeedGraphInit)
                            {
                                ParamsChanged(false, true);
                            }
                        }

                        if (result == ProcessMgr.ParamResult.NotHandled)
                        {
                            result = ProcessMgr.ParamResult.NoSuchParam;
                        }
                    }

                    break;
            }

            return result;
        }

        protected override void SetRenderRegion()
        {
        }

        /// <summary>
        /// Triggers are cleared on a mode switch because live and replay fill the list from
        /// different sources.
        /// </summary>
        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);

            _frameTrigs.Clear();

            ParamsChanged(false, true);
        }

        /// <summary>
        /// Saves, for each entry, the same three targets and categories that GetStateFromDataMgr
        /// reads.
        /// </summary>
        protected override void SetStateToDataMgr()
        {
            base.SetStateToDataMgr();
            foreach (ITraceEntry trace in _traceList)
            {
                trace.SaveStateToDataManager(ModeRecords[0], ParamCategoryEnum.Render);
                trace.SaveStateToDataManager(_renderRecord, ParamCategoryEnum.Render);
                trace.SaveStateToDataManager(_renderCache, ParamCategoryEnum.Cache);
            }
        }

        #endregion Private Methods
    }
}
