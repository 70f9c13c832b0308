/*
 * Turns frames of per-beam upper and lower vessel wall positions into scrolling wall-distance
 * traces and current wall profiles, and computes vascular mechanics values on request through a
 * native library. Execute pulls frames from the first input cache, from the last processed time up
 * to the requested one. ProcessFrame turns each frame into a time-stamped list of wall pairs kept
 * in _timeVesselInfos, and entries older than the _sweepSpeed span are dropped. A per-beam
 * baseline in _waveBases must exist before anything is drawn: online it is measured from the data
 * and saved to the record, otherwise it is read back from the record. The traces and profiles are
 * then raised on the record as update events, while CalcParam separately reads raw frames for a
 * time range picked on the trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.Collections;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Utilities;
using ProcessMgr;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    public class PWVModeDisp : Visualizer
	{
        /// <summary>
        /// Binding to the native calculation; diameter must point to noBeams*noFrames floats laid
        /// out frame by frame, and resValue to NoParams floats that receive the results.
        /// </summary>
        private static class PWVParamsCalc
	    {
	        [DllImport("PWVAlgLib.dll", EntryPoint = "PWVAlgLib_CalcVascularMechanicalParams")]
	        public static extern void PWVAlgLib_CalcVascularMechanicalParams(IntPtr diameter, float scanWidth, float prf, //Input
	                                                                         int noBeams, int noFrames, IntPtr resValue);//resValue [0]pwv [1]DC [2]CC [3]E
	    }

        /// <summary>
        /// Wall pairs of one frame, in beam order, stamped with the frame time; the list stops at
        /// the first pair ProcessFrame rejects, so it can hold fewer entries than there are beams.
        /// </summary>
        private sealed class TimeVesselInfo
        {
            public double    Time        { get; private set; }
            public VList<VesselInfo> VesserInfos { get; private set; }

            public TimeVesselInfo(double time)
            {
                Time         = time;
                VesserInfos  = new VList<VesselInfo>();
            }
        }

        /// <summary>
        /// Upper and lower wall positions for one beam; Wave is their distance, positive when Lower
        /// is greater than Upper.
        /// </summary>
        private sealed class VesselInfo
        {
            public double Upper { get; private set; }
            public double Lower { get; private set; }

            public double Wave { get { return Lower - Upper; } }

            public VesselInfo(double upper, double lower)
            {
                Upper = upper;
                Lower = lower;
            }
        }

        /// <summary>
        /// Rolling history in ascending time order; after each Execute its first and last entries
        /// define _startTime and _endTime.
        /// </summary>
        private readonly VList<TimeVesselInfo>     _timeVesselInfos = new VList<TimeVesselInfo>();

		/// <summary>
		/// _sweepSpeed is used as a time span: it sets how far back history is kept and the X
		/// offset of the trace, so a full history runs from about -_sweepSpeed to 0.
		/// </summary>
		private double                                    _sweepSpeed;
		private double                                    _startTime;
		private double                                    _endTime;
		/// <summary>
		/// One baseline Wave per beam, subtracted from every trace point; it is only usable when
		/// its count equals _scanLines and _waveBaseReady is set.
		/// </summary>
		private readonly List<double>                     _waveBases = new List<double>();
		/// <summary>
		/// _waveLines has one point list per beam; _vesselLines has two lists, the lower and the
		/// upper wall of the newest frame.
		/// </summary>
		private readonly VList<VList<DPoint>>             _waveLines = new VList<VList<DPoint>>();
		private readonly VList<VList<DPoint>>             _vesselLines = new VList<VList<DPoint>>();
		private int                                       _scanLines;
		/// <summary>
		/// Most recently built frame entry, which ParseToVesselLines draws from.
		/// </summary>
		private TimeVesselInfo                            _timeVesselInfo;
		private double                                    _scanMaxWidth;
		private double                                    _gain = 1;

        /// <summary>
        /// Delta serves both as a float tolerance and as the offset that makes frame queries start
        /// just after _endTime, so the last processed frame is not fetched again.
        /// </summary>
        private const double Delta = 1e-8;
        /// <summary>
        /// MaxFrames bounds the diameter buffer in CalcParam, counted in values (beams times
        /// frames); CalcParam calls the native library only when it collects more frames than
        /// MinFrames.
        /// </summary>
        private const int MaxFrames = 50000;
        private const int MinFrames = 100;
        private const int NoParams = 4;
		private readonly float                            _waveRange;
		private double                                    _firstFrameTime;
		/// <summary>
		/// Gates all drawing in Execute.
		/// </summary>
		private bool                                      _waveBaseReady;
		/// <summary>
		/// Time of the last drawn frame in online mode, used to throttle redraws to
		/// MinRefreshTimeInterval.
		/// </summary>
		private double                                    _lastRefreshTime;

		private bool _needDraw = true;
		private const double MinRefreshTimeInterval = 20e-3;

        /// <summary>
        /// When set, every online batch is drawn even if the refresh throttle cleared _needDraw.
        /// </summary>
        private readonly bool _timerPWV = ResourceManager.GetValue("Display", "TimerPWV", false);

        private static readonly bool _debug = false;

        public PWVModeDisp(ImagePP imagePp)
            : base(ProcessUnitNames.PWVModeDisp, imagePp)
        {
            // Sets the vertical spread of the per-beam traces; it is read as text, with "0.5"
            // passed as the default.
            _waveRange = (float)Convert.ToDouble(ResourceManager.AppSettings("Functions", "PWVWaveRange", "0.5"));
            _gain = 1;
            InitializeCommands();
        }

        private void InitializeCommands()
        {
            // Registers the two record parameters that SetDmrParamImpl handles.
            CommandEntries.AddRange(new[]
                {
                    DataMgrHelper.Make<double>(RecordParams.PWV_SWEEPSPEED),
                    DataMgrHelper.Make<double>(RecordParams.PWV_GAIN),
                });
        }

		/// <summary>
		/// Converts one input frame into a TimeVesselInfo and places it at the end or the front of
		/// the history, depending on its time.
		/// </summary>
		private unsafe void ProcessFrame(Frame inputFrame)
		{
		    if (inputFrame == null)
		        return;

		    // The frame is read as floats in (upper, lower) pairs, one pair per beam.
		    var tdiFrameBuffer = (float*)inputFrame.FrameAddress().ToPointer();

            // A change in beam count, or a pre-processing frame earlier than the history's end,
            // means the history no longer continues, so it is discarded and the baseline must be
            // found again.
            if (_scanLines != inputFrame.GridSize.Beams ||
                (_runMode == RunModeEnum.PreProcessing && inputFrame.FrameTime.Time < _endTime))
            {
                _scanLines = inputFrame.GridSize.Beams;
                _timeVesselInfos.Clear();
                _lastRefreshTime = 0;
                _waveBaseReady = false;

            }

            _timeVesselInfo = new TimeVesselInfo(inputFrame.FrameTime.Time);
            var valid = true;

            // Two floats are consumed per accepted entry, since j is also advanced inside the
            // body; the first pair whose distance is not strictly between 0 and 100 ends the
            // frame, and the pairs read before it are kept.
            for (var j = 0; j < inputFrame.GridSize.Beams * inputFrame.GridSize.Samples; j++)
            {
                var upper = tdiFrameBuffer[j];
                var lower = tdiFrameBuffer[j + 1];

                var vesselInfo = new VesselInfo(upper, lower);
                    
                // Out-of-range values are only logged; whether a pair is kept depends on the
                // distance check below.
                if ((upper > 100 || lower > 100 || upper < 0 || lower < 0))
                    Logger.WriteLineInfo("Pwv invalid data upper:{0} Lower:{1}", upper, lower);

                if (vesselInfo.Wave > 0 && vesselInfo.Wave < 100)
                {
                    _timeVesselInfo.VesserInfos.Add(vesselInfo);
                    j = j + 1;
                }
                else
                {
                    valid = false;
                    break;
                }
            }

            // A frame newer than the history, or the first frame, is appended; a frame older than
            // _startTime is prepended; a frame inside the current range is dropped.
            if (_timeVesselInfos.Count <= 0 || inputFrame.FrameTime.Time > _endTime)
            {
                var count = _timeVesselInfos.Count;
                _needDraw = true;
                // Online redraws are throttled. With a refresh at 1.000 s and a new frame at 1.015
                // s, the 15 ms gap is below 20 ms, so _needDraw is cleared. A frame at 1.025 s is
                // drawn, and _lastRefreshTime takes the time of the previous last entry.
                if (_runMode == RunModeEnum.Online && count > 0)
                {
                    if (_timeVesselInfo.Time - _lastRefreshTime < MinRefreshTimeInterval)
                    {
                        _needDraw = false;
                    }
                    else
                    {
                        _lastRefreshTime = _timeVesselInfos[count - 1].Time;
                    }
                }

                _timeVesselInfos.Add(_timeVesselInfo);
            }
            else if (inputFrame.FrameTime.Time < _startTime)
            {
                _timeVesselInfos.Insert(0, _timeVesselInfo);    
            }
        }

        private void ParseToWaveBases(string str)
        {
            _waveBases.Clear();
            var parts = str.Split('|');
            if (parts.Length == _scanLines)
            {
                foreach (var part in parts)
                    _waveBases.Add(Convert.ToDouble(part));
                _waveBaseReady = true;
            }
        }

		/// <summary>
		/// Rebuilds each beam's trace from the whole history as baseline-corrected distance over
		/// time.
		/// </summary>
		private void ParseToWaveLines()
		{
		    _waveLines.Clear();
		    foreach (var timeVesselInfo in _timeVesselInfos)
		    {
		        for (var i = 0; i < timeVesselInfo.VesserInfos.Count; i++)
		        {
		            // An entry whose beam count differs from the baseline clears the baseline and
		            // stops, which the next Execute then treats as not ready.
		            if (_waveBases.Count != timeVesselInfo.VesserInfos.Count)
		            {
		                _waveBases.Clear();
		                return;
		            }

		            if (_waveLines.Count <= i)
		                _waveLines.Add(new VList<DPoint>());

		            var waves = _waveLines[i];
		            if (waves != null)
		            {
		                var vesWave = timeVesselInfo.VesserInfos[i].Wave - _waveBases[i];
		                // X puts the history's start at -_sweepSpeed. Y shifts each beam into its
		                // own band: with _waveRange 0.5, _gain 1 and 5 scan lines, the offset is
		                // -2 and the step is 1, so beams 0 to 4 center on -2, -1, 0, 1 and 2. A
		                // higher _gain narrows the spread.
		                waves.Add(new DPoint(timeVesselInfo.Time - _startTime - _sweepSpeed,
		                                     vesWave - _waveRange / _gain * 4 + i * (_waveRange / _gain*8.0 / (_scanLines - 1))));
		            }
		        }
		    }
		}

	    /// <summary>
	    /// Builds two profiles across the scan width from the newest frame entry: wall 0 from Lower
	    /// values, wall 1 from Upper values.
	    /// </summary>
	    private void ParseToVesselLines()
		{
	        // The width is read from the record once and then cached while it stays nonzero.
	        if (Math.Abs(_scanMaxWidth) < Delta)
	        {
	            _scanMaxWidth = InputProcessCaches[0].ModeRecord.GetParameter<double>(RecordParams.WIDTH,
	                                                                                  TimeStamp.LastTime,
	                                                                                  ParamCategoryEnum.Record);
	        }
		    _vesselLines.Clear();
	        if (_timeVesselInfo == null)return;
	        for (var wall = 0; wall < 2; wall++)
	        {
	            var lines = new VList<DPoint>();
	            for (var i = 0; i < _timeVesselInfo.VesserInfos.Count; i++)
	            {
	                // Beams are spaced evenly across the width, centered on zero and scaled by
	                // 100, and wall positions are divided by 10; with width 0.04 and 5 scan lines,
	                // X runs -2, -1, 0, 1, 2.
	                var vesPos = new DPoint
	                    {
	                        X = (-_scanMaxWidth/2.0 + _scanMaxWidth/(_scanLines - 1)*i) * 100,
	                        Y = (wall == 0 ?  _timeVesselInfo.VesserInfos[i].Lower : _timeVesselInfo.VesserInfos[i].Upper) / 10
	                    };
                    lines.Add(vesPos);
	            }
	            _vesselLines.Add(lines);
	        }
		}

	    private DPoint[][] ConvertWaveLinesToArray()
	    {
	        // Returns an empty array unless there is one trace per scan line, so an event carries
	        // either all beams or none.
	        if (_scanLines != _waveLines.Count)
                return new DPoint[0][];
            
            var WaveLinesTmpResult = new DPoint[_scanLines][];
            for (int i = 0; i < _scanLines; ++i)
            {
                WaveLinesTmpResult[i] = _waveLines[i].ToArray();
            }

            return WaveLinesTmpResult;
        }

        private DPoint[][] ConvertVesselLinesToArray()
        {
            // Both walls are needed; otherwise an empty array is returned.
            if (_vesselLines.Count != 2)
                return new DPoint[0][];

            var VesselLinesTmpResult = new DPoint[2][];
            for (int i = 0; i < 2; ++i)
            {
                VesselLinesTmpResult[i] = _vesselLines[i].ToArray();
            }

            return VesselLinesTmpResult;
        }

        protected override CopyParamResult CopyOtherParams(bool checkParams)
        {
            return CopyParamResult.Succeed;
        }

        protected override RunResult GetStateFromDataMgr()
        {
            return RunResult.SUCCEED;
        }

        protected override void ReadResources()
        {
        }

        protected override void ReleaseDataObjects()
        {
        }

        protected override void SetStateToDataMgr()
        {
        }

        public override bool Enable()
        {
            // Setting _initialized is what CalcParam checks before computing.
            _initialized = true;
            InitializeCheckInput(1);

            return true;
        }

        protected override ProcessingCache GetInputFromMode(ModeRecord modeRecord)
        {
            // Supplies the mode record's raw input as this unit's input.
            return modeRecord.RawInput;
        }

        /// <summary>
        /// Updates the history up to the frame at dmTimeStamp, rebuilds the baseline if needed and
        /// raises the drawing events; it always returns null.
        /// </summary>
        public override Frame Execute(TimeStamp dmTimeStamp)
        {
            var frame = InputProcessCaches[0].GetFrame(dmTimeStamp, true);

            if (frame == null)
                return null;

            // The record is looked up once and reused for the baseline and for update events.
            if (_record == null)
            {
                _record = InputProcessCaches[0].ModeRecord.GetRecord();
            }

            // A baseline whose size no longer matches the beam count, for example after
            // ParseToWaveLines cleared it, has to be rebuilt.
            if (_waveBaseReady)
            {
                if (_waveBases.Count != _scanLines)
                    _waveBaseReady = false;
            }

            // Online and pre-processing only move forward: a newer frame extends the history,
            // while an older one restarts it from that frame alone.
            if (_runMode == RunModeEnum.Online || _runMode == RunModeEnum.PreProcessing)
            {
                IOrderedEnumerable<Frame> processFrames = null;
                if (frame.FrameTime.Time >= _endTime)
                {
                    // Fetches every frame after _endTime up to the requested time in ascending
                    // order; history entries more than _sweepSpeed older than the newest fetched
                    // frame are then dropped.
                    processFrames = InputProcessCaches[0].GetFrames(
                        new TimeInterval(_endTime + Delta,
                            frame.FrameTime.Time)).OrderBy(x => x.FrameTime.Time);

                    //CB3063屏幕下边的波形图数据没有滚屏
                    if (processFrames.Any())
                    {
                        while (_timeVesselInfos.Count > 0 &&
                               processFrames.Last().FrameTime.Time - _timeVesselInfos[0].Time > _sweepSpeed)
                        {
                            _timeVesselInfos.RemoveAt(0);
                        }
                    }
                }
                else
                {
                    // Going back in time clears all history and traces, and ProcessFrame then
                    // starts a new history from this frame.
                    _firstFrameTime = frame.FrameTime.Time;
                    _vesselLines.Clear();
                    _waveLines.Clear();
                    _timeVesselInfos.Clear();
                    _lastRefreshTime = 0;
                }

                if (processFrames != null)
                {
                    foreach (var tmpFrame in processFrames)
                    {
                        ProcessFrame(tmpFrame);
                    }

                    _needDraw |= _timerPWV;
                }
                else
                {
                    ProcessFrame(frame);
                }
            }
            else
            {
                // In other run modes the history can also move backward, so older frames are
                // fetched and prepended.
                IOrderedEnumerable<Frame> processFrames = null;
                if (frame.FrameTime.Time.AlmostEquals(_endTime))
                {
                    //图像的结尾数据已经计算，所以这一帧就什么也不做
                }
                else if (frame.FrameTime.Time > _endTime)
                {
                    processFrames = InputProcessCaches[0].GetFrames(
                        new TimeInterval(_endTime + Delta,
                            frame.FrameTime.Time)).OrderBy(x => x.FrameTime.Time);

                    if (processFrames.Any())
                    {
                        while (_timeVesselInfos.Count > 0 &&
                               processFrames.Last().FrameTime.Time - _timeVesselInfos[0].Time > _sweepSpeed)
                        {
                            _timeVesselInfos.RemoveAt(0);
                        }
                    }
                } 
                else
                {
                    // Still within one sweep of the first frame: nothing earlier is loaded, the
                    // history is trimmed back to the requested time, and the newest remaining
                    // entry becomes the one drawn as profiles.
                    if (frame.FrameTime.Time - _firstFrameTime < _sweepSpeed)
                    {
                        while (_timeVesselInfos.Count > 0 && _timeVesselInfos[_timeVesselInfos.Count - 1].Time > frame.FrameTime.Time)
                        {
                            _timeVesselInfos.RemoveAt(_timeVesselInfos.Count - 1);
                        }

                        if (_timeVesselInfos.Count > 0)
                        {
                            _timeVesselInfo = _timeVesselInfos[_timeVesselInfos.Count - 1];
                        }

                    }
                    else
                    {
                        // Frames from one sweep before the requested time up to just before
                        // _startTime are fetched newest first. ProcessFrame inserts each at index
                        // 0, which keeps the history ascending. Entries more than _sweepSpeed
                        // after the oldest fetched frame are removed from the end.
                        processFrames = InputProcessCaches[0].GetFrames(new TimeInterval(Math.Max(0.0, frame.FrameTime.Time - _sweepSpeed), Math.Max(0.0, _startTime - Delta))).OrderByDescending(x => x.FrameTime.Time);
                        
                        if (processFrames.Any())
                        {
                            while (_timeVesselInfos.Count > 0 && _timeVesselInfos[_timeVesselInfos.Count - 1].Time - processFrames.Last().FrameTime.Time > _sweepSpeed)
                            {
                                _timeVesselInfos.RemoveAt(_timeVesselInfos.Count - 1);
                            }
                        }
                    }
                }

                if (processFrames != null)
                {
                    foreach (var tmpFrame in processFrames)
                        ProcessFrame(tmpFrame);
                }
            }

            // These bounds drive the next call's queries, the trace X offset and CalcParam's time
            // mapping.
            if (_timeVesselInfos.Count > 0)
            {
                _startTime = _timeVesselInfos[0].Time;
                _endTime = _timeVesselInfos[_timeVesselInfos.Count - 1].Time;
                if (!_waveBaseReady)
                {
                    if (_runMode == RunModeEnum.Online)
                    {
                        // Online, the baseline comes from the first history entry whose distances
                        // all lie within 1 to 20 and that has exactly one per scan line. It is
                        // stored on the record as '|'-joined text so that other run modes can read
                        // it back.
                        foreach (var info in _timeVesselInfos)
                        {
                            foreach (var ves in info.VesserInfos)
                            {
                                if (ves.Wave < 1 || ves.Wave > 20)
                                {
                                    _waveBases.Clear();
                                    break;
                                }

                                _waveBases.Add(ves.Wave);
                            }
                            if (_waveBases.Count == _scanLines)
                            {
                                _record.SetParameter(ParamCategoryEnum.Record, RecordParams.PWV_WAVE_BASE, string.Join("|", _waveBases));
                                _waveBaseReady = true;
                                break;
                            }

                            _waveBases.Clear();
                        }
                    }
                    else
                    {
                        var pmStr = _record.GetParameter(RecordParams.PWV_WAVE_BASE,string.Empty);
                        ParseToWaveBases(pmStr);
                    }

                    if (_waveBaseReady)
                        if (_debug)
                        {
                            Logger.ForceWriteLine("Pwv wave base: {0}", string.Join("|", _waveBases));
                        }
                }
            }
            else
            {
                _startTime = 0;
                _endTime = 0;
            }

            // Nothing is drawn until a baseline exists.
            if (!_waveBaseReady)
                return null;

	        if (_needDraw)
	        {
	            // Traces are rebuilt from the whole history on each draw.
	            ParseToWaveLines();
	            ParseToVesselLines();
	            var waveLines = ConvertWaveLinesToArray(); 
	            var vesLines = ConvertVesselLinesToArray();

                _record.Raise(UpdateIdEnum.PWV_WAVE, waveLines);
                _record.Raise(UpdateIdEnum.PWV_VES_WIDTH, vesLines);
	        }

            return null;
        }

	    protected override ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
	    {
	        param = null;
	        return ParamResult.PARAM_NOT_SUPPORT;
	    }

        protected override ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            // Stores the sweep span or the gain, mirrors it in the render cache and asks for a
            // full redraw; any other parameter is ignored but still reported as succeeded.
            switch (paramName)
            {
                case RecordParams.PWV_SWEEPSPEED:
                    _sweepSpeed = (double)param;
                    _renderCache.SetParameter(ParamCategoryEnum.Record, RecordParams.PWV_SWEEPSPEED, _sweepSpeed);
                    _record.Raise(UpdateIdEnum.WHOLE_RENDER, true);
                    break;
                case RecordParams.PWV_GAIN:
                    _gain = (double)param;
                    _renderCache.SetParameter(ParamCategoryEnum.Record, RecordParams.PWV_GAIN, _gain);
                    _record.Raise(UpdateIdEnum.WHOLE_RENDER, true);
                    break;
            }

            return ParamResult.SUCCEED;
        }
        
        /// <summary>
        /// Computes the four vascular values for a time range picked on the trace and returns them
        /// as a dictionary in returnValue. It reports success without setting returnValue when no
        /// frame is found or too few frames are collected.
        /// </summary>
        public override unsafe RunResult CalcParam(DataModelBase dataModelBase, RecordParams paramName, object placement, ref object returnValue)
        {
            if (paramName != RecordParams.PWV_CC)
                return RunResult.RECORD_PARAM_NOT_SUPPORT;
            if (!_initialized)
                return RunResult.NOT_INITIALIZED;
            // A request against the render cache is answered for the record; any other model
            // except the first mode record is refused.
            var model = dataModelBase == _renderCache ? _record : dataModelBase;
            if (model != _record && model != ModeRecords[0])
            {
                return RunResult.RECORD_PARAM_NOT_SUPPORT;
            }
            var ret = RunResult.SUCCEED;

            // placement holds two trace X positions. Adding _startTime and _sweepSpeed undoes the
            // offset used in ParseToWaveLines and gives absolute times, which are then put in
            // ascending order.
            var times = (double[])placement;
            var t1 = new TimeStamp(_startTime + times[0] + _sweepSpeed);
            var t2 = new TimeStamp(_startTime + times[1] + _sweepSpeed);
            TimeStamp tSmall, tLarge;
            var dis = times[1] - times[0];
            if (dis > 0)
            {
                tSmall = t1;
                tLarge = t2;
            }
            else
            {
                tSmall = t2;
                tLarge = t1;
            }
            using (var vArray = new NativeArray(MaxFrames * 4))
            {
                using (var res = new NativeArray(NoParams * 4))
                {
                    var frame = InputProcessCaches[0].GetFrame(tSmall, true);
                    if (frame == null) return ret;

                    var noBeams = frame.GridSize.Beams;


                    var n = 0;

                    // Collects one diameter per beam per frame until the frames pass tLarge or
                    // another frame would exceed MaxFrames values; with 64 beams, at most 781
                    // frames fit.
                    while (frame != null && frame.FrameTime.Time <= tLarge.Time && (n + 1) * noBeams <= MaxFrames)
                    {
                        var diaArray = (float*) vArray.Start.ToPointer();
                        var f = (float*) frame.FramePtr().ToPointer();
                        for (var i = 0; i < noBeams; i++)
                        {
                            // Beam i's pair starts at float 2i; its diameter is lower minus upper,
                            // stored at n*noBeams+i.
                            var x = i*2;
                            var y = n*noBeams + i;
                            diaArray[y] =  f[x + 1] - f[x];
                        }         
                        frame = frame.FindNeighbour(SearchTypeEnum.Backward);
                        ++n;
                    }

                    var start = vArray.Start;
                    var resStart = res.Start;
                    var scanWidth = this.InputProcessCaches[0].ModeRecord.GetParameter<float>(RecordParams.WIDTH);
                    var prf = this.InputProcessCaches[0].ModeRecord.GetParameter<float>(RecordParams.PRF);
                    // With 100 frames or fewer, the native call is skipped.
                    if (n <= MinFrames)
                    {
                        return ret;
                    }

                    PWVParamsCalc.PWVAlgLib_CalcVascularMechanicalParams(start, scanWidth, prf, noBeams, n, resStart);
                    var resValue = (float*) res.Start.ToPointer();
                    returnValue = new Dictionary<string, float>
                        {
                            { "PWV", *resValue},
                            { "DC", resValue[1]},
                            { "CC", resValue[2] },
                            { "E", resValue[3]}
                        };
                }
            }

            return ret;
        }

        protected override void SetRenderRegion()
        {
        }
    }
}
