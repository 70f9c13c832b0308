/*
 * Feeds Doppler frames to an audio algorithm, and can write a time range of them to an audio file.
 * Execute checks the record version and the audio data format, then runs PreExecute. It then
 * decides whether the algorithm must be set up again: after a geometry or mode change, a new
 * sampler-position change time, or a parameter flagged by SetDmrParamImpl. If so, it pushes every
 * parameter the algorithm lists and reinitializes it. HandleFrames then either stops playback or,
 * in replay, plays the frames that arrived since the last call. Execute always returns null, so
 * this unit yields no output frame.
 */
using System;
using System.Collections.Generic;
using Alsaren.CustomEventArgs;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Memory;
using ParamResult = ProcessMgr.ParamResult;

namespace Alsaren.ProcessUnits.DisplayLib.DopActivitor
{
    public sealed class DopAudioPlayImpl : Filter
    {
        /// <summary>
        /// Picked per OS by Alg at construction; Dispose releases it and sets it to null.
        /// </summary>
        private IPluseDopplerAlgorithm _algorithm;
        /// <summary>
        /// Enable sets this to 1e21, so the first frame gives a negative time difference. The
        /// replay catch-up in HandleFrames is skipped until a real previous time is stored.
        /// </summary>
        private double _previousInputFrameTime;
        /// <summary>
        /// Starts at -1e21 after Enable, so the first sampler-position change time read will differ
        /// and force a parameter update.
        /// </summary>
        private double _lastParamChangeTime;

        /// <summary>
        /// True when AudioDataFormat is "0". Frame length is then taken from GridSize.Samples
        /// instead of Beams, and GetParamsEnum receives the negated value.
        /// </summary>
        private bool _isDataFmt_0;
        private bool _isCWDmode;
        private bool _updateParameters = false;
        private bool _isDopAudioEnable;

        /// <summary>
        /// Read once from the DopplerAudio/PlayAudioReplay setting; when false, replay never passes
        /// frames to PlayAudio.
        /// </summary>
        private readonly bool _replayPlayAudio;

        private int _activeDopSampleIndex;

        public DopAudioPlayImpl(ImagePP imagePp) : base(imagePp)
        {
            InitializeCommands();
            ProcessUnitName = ProcessUnitNames.DopAudioPlay;
            _isDopAudioEnable = true;
            _isDataFmt_0 = true;
            _updateParameters = false;
            _isCWDmode = false;
            _algorithm = Alg.PluseDopplerAlgorithm(imagePp);
            _replayPlayAudio = ResourceManager.GetValue("DopplerAudio", "PlayAudioReplay", false);
        }

        public override void Disable()
        {
            // The algorithm is reset after the base disable; Dispose also goes through this path
            // because it calls Disable.
            base.Disable();
            if (_algorithm != null)
            {
                _algorithm.Reset();
            }
        }

        protected override void Dispose(bool disposeMe)
        {
            // Disposal order is base first, then Disable to reset the algorithm, then the
            // algorithm itself. Nulling it makes a second Dispose skip the algorithm.
            base.Dispose(disposeMe);

            if (disposeMe)
            {
                Disable();
                if (_algorithm != null)
                {
                    _algorithm.Dispose();
                    _algorithm = null;
                }
            }
        }

        public override bool Enable()
        {
            base.Enable();
            // _initialized stays false while the sentinel times and the Dopamplifier receive
            // parameter are written, and becomes true only at the end.
            _initialized = false;
            _previousInputFrameTime = 1e21;
            _lastParamChangeTime = -1e21;
            _modeRecord.SetParameter(ParamCategoryEnum.ReceiveCategory, RecordParams.Dopamplifier, 20);
            _initialized = true;
            return true;
        }

        /// <summary>
        /// A gap between frames counts as a break when it exceeds 2.5 frame durations. A duration
        /// is the frame's sample or beam count divided by the PRF. Example: 128 samples at PRF 4000
        /// give 0.032, so a gap above 0.08 is a break. A PRF of 0 makes the duration infinite or
        /// NaN, so no break is reported.
        /// </summary>
        private bool IsBreak(Frame inputFrame, float prf, double timeDiff)
        {
            var sz = inputFrame.GridSize;
            var grid = _isDataFmt_0 ? sz.Samples : sz.Beams;
            var frameTimeSpace = grid / prf;

            return timeDiff > 2.5 * frameTimeSpace;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            // Records older than version 6000 are not processed at all.
            if (_recordVersion < 6000)
            {
                return null;
            }

            var dataFmt = _modeRecord.GetParameter<string>(RecordParams.AudioDataFormat);
            // The format is read again on every call, so IsBreak and HandleFrames use the current
            // frame layout.
            _isDataFmt_0 = dataFmt == "0";

            bool fModeChanged, geoChanged;
            var inputOk = PreExecute(dmTimeStamp, out fModeChanged, out geoChanged, getInput);

            if (!inputOk)
            {
                return null;
            }

            //PRF is a function of aline spaceing, and frame/heart rate interleave.
            //PRF.  Change is detected based on time change from the last frame, and computing approximate PRF     

            var inputFrameTime = _inputFrame.FrameTime;
            var prfChange = false;
            if (!fModeChanged) //don't calculate change on Mode change...
            {
                // A negative difference, as on the first frame after Enable or when replay moves
                // backward, counts as a change without reading the PRF.
                var timeDiff = (double)(inputFrameTime - _previousInputFrameTime);
                if (timeDiff < 0)
                {
                    prfChange = true;
                }
                else
                {
                    // The PRF comes from the algorithm's own parameter set, filled by
                    // GetAllParams; a missing value throws.
                    var prfoj = _algorithm.GetParameter(RecordParams.UdPriFrequency);
                    if (prfoj == null)
                    {
                        throw new InvalidOperationException("Audio.Execute 1");
                    }
                    var prf = Convert.ToSingle(prfoj);
                    prfChange = IsBreak(_inputFrame, prf, timeDiff);
                }

                if (prfChange)
                {
                    prfChange = false;
                }
            }

            //Sample Volume and other background processing parameters

            if (!_updateParameters)
            {  // if we don't need to update them already...
                // The sampler position parameter is compared as a time value. Only a value that
                // differs from the last one seen schedules an update, so the same change is not
                // applied twice.
                if (_modeRecord.TryGetParameter(RecordParams.PrimitiveSamplerPosition, out double sampleChanged,
                    inputFrameTime, ParamCategoryEnum.ReceiveCategory))
                {
                    if (!sampleChanged.NearlyEqual(_lastParamChangeTime))
                    {
                        _lastParamChangeTime = sampleChanged;
                        Logger.WriteLineInfo("DopAudioPlayer param change time {0}", sampleChanged);
                        _updateParameters = true;
                    }
                }
            }

            // && binds tighter than ||, so _geometryChanged only counts in Live mode, while
            // geoChanged from PreExecute counts in any mode.
            if (geoChanged || _runMode == RunModeEnum.Live && _geometryChanged || fModeChanged || prfChange || _updateParameters)
            {
                SetupDopplerLib();
                _updateParameters = false;
            }

            // Frames are handled before _previousInputFrameTime is updated below, so HandleFrames
            // uses the previous call's frame time as the start of its catch-up interval.
            HandleFrames();

            FinishFrameProcessing(null, true);

            _geometryChanged = false;
            _previousInputFrameTime = (double)inputFrameTime;
            return null;
        }

        private void GetAllParams()
        {
            // CW mode is read first because the list of parameters the algorithm asks for depends
            // on it. If it is missing, the miss is logged and CW mode is treated as false.
            if (!_modeRecord.TryGetParameter<bool>(RecordParams.CwDopmode, out var Dop_isCWDMode, _dataMgrTimeStamp, ParamCategoryEnum.ReceiveCategory))
            {
                Logger.WriteLineError("DopplerAudio, Cannot find the <Dop_isCWDMode> in DM.");
            }
            _isCWDmode = Dop_isCWDMode;

            var parameters = _algorithm.GetParamsEnum(!_isDataFmt_0, _isCWDmode);

            // Each listed parameter is looked up in the mode record, input cache, render record
            // and record, in that order. The first non-null value is passed to the algorithm; a
            // parameter found nowhere is logged and left as it was.
            foreach (var parameter in parameters)
            {
                var param = _modeRecord.GetParameter<object>(parameter, _dataMgrTimeStamp, ParamCategoryEnum.ReceiveCategory);
                if (param == null)
                {
                    param = _inputProcessCache.GetParameter<object>(parameter, _dataMgrTimeStamp, ParamCategoryEnum.ReceiveCategory);
                }
                if (param == null)
                {
                    param = _renderRecord.GetParameter<object>(parameter, _dataMgrTimeStamp, ParamCategoryEnum.ReceiveCategory);
                }
                if (param == null)
                {
                    param = _record.GetParameter<object>(parameter, _dataMgrTimeStamp, ParamCategoryEnum.ReceiveCategory);
                }
                if (param != null)
                {
                    _algorithm.SetParameter(parameter, param);
                }
                else
                {
                    Logger.WriteLineError("DopplerAudio, Cannot find the parameter in DM - Param = {0}<{1}>", (int)parameter, parameter);
                }
            }
        }

        protected override ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param)
        {
            // This unit exposes no readable parameters; every request reports NoMatch.
            param = null;
            return ParamResult.NoMatch;
        }

        private void HandleFrames()
        {
            // Record mode or a disabled audio flag stops playback. In Live mode nothing is passed
            // to PlayAudio here; only replay with PlayAudioReplay set and time moving forward
            // feeds frames.
            if (_runMode == RunModeEnum.Record || !_isDopAudioEnable)
            {
                _algorithm.StopPlaying();
            }
            else
            {
                var frameTime = (double)_inputFrame.FrameTime;
                if (_replayPlayAudio && _runMode == RunModeEnum.Replay && _previousInputFrameTime < frameTime)
                {
                    var inputFrames = _inputProcessCache.GetFrames(new TimeInterval(_previousInputFrameTime, frameTime));
                    if (inputFrames == null || inputFrames.Length == 0)
                    {
                        Logger.WriteLineInfo("DopplerAudio Cannot get the frames");
                        return;
                    }

                    foreach (var frame in inputFrames)
                    {
                        // A frame at exactly the previous frame time is skipped so it is not
                        // played twice across calls.
                        if (frame.FrameTime == _previousInputFrameTime)
                        {
                            continue;
                        }
                        var framePtr = frame.FramePtr();
                        var samples = _isDataFmt_0 ? frame.GridSize.Samples : frame.GridSize.Beams;
                        _algorithm.PlayAudio(framePtr, samples, false);
                    }
                }
            }
        }

        private void InitializeCommands()
        {
            CommandEntries.AddRange(new[]{
                DataMgrHelper.Make<bool>(RecordParams.EnableTFAudio)
            });
        }

        protected override ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
        {
            ParamResult result;
            switch (name)
            {
                case RecordParams.EnableTFAudio:
                    {
                        // Toggled by the EnableTFAudio command registered in InitializeCommands;
                        // HandleFrames checks it on each call.
                        _isDopAudioEnable = (bool)param;
                        result = ParamResult.SetSuccess;
                        break;
                    }

                case RecordParams.StoreDopplerAudio1:
                    {
                        // Failures while storing are logged, and the set is still reported as
                        // successful.
                        try
                        {
                            StoreDopplerAudio(param);
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("SetDmrParamImpl e:{0}", e));
                        }
                        result = ParamResult.SetSuccess;
                        break;
                    }
                case RecordParams.ActiveDopSampleIndex:
                    {
                        _activeDopSampleIndex = Convert.ToInt32(param);
                        result = ParamResult.SetSuccess;
                        break;
                    }

                // For any other parameter the algorithm depends on, an update is scheduled but
                // NoMatch is still returned. Any other name leaves a pending flag as it is.
                default:
                    {
                        var paramsEnum = _algorithm.GetParamsEnum(!_isDataFmt_0, _isCWDmode);
                        _updateParameters |= paramsEnum.Contains(name);
                        result = ParamResult.NoMatch;
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// Builds parallel lists of data pointers, sample counts and PRFs for the frames in the
        /// requested interval, and hands them to StoreAudio in one call. Where IsBreak finds a gap,
        /// a zero-filled block is inserted first so the file keeps the time spacing.
        /// </summary>
        private void StoreDopplerAudio(object param)
        {
            Logger.ForceWriteLine("DopAudioPlayImpl.StoreDopplerAudio0");
            if (!(param is StoreDopplerAudioArgs args))
            {
                Logger.WriteLineError("args == null");
                return;
            }
            var inputFrames = _inputProcessCache.GetFrames(new TimeInterval(args.StartTime, args.StopTime));
            if (inputFrames.Length == 0)
            {
                Logger.WriteLineError("inputFrames.Length == 0");
                return;
            }
            var framePtrs = new List<IntPtr>();
            var emptyPtrs = new List<IntPtr>();
            var dataPtrs = new List<NativeArray>();
            var sampleCounts = new List<int>();
            var prfs = new List<float>();
            var totalSampleCount = 0;
            var lastFrameTime = TimeStamp.LastTime;
            float? prf = null;
            foreach (var frame in inputFrames)
            {
                var timeDiff = (double)(frame.FrameTime - lastFrameTime);
                // A negative difference skips the frame and only moves lastFrameTime. It is not
                // logged while lastFrameTime still holds its TimeStamp.LastTime start value.
                if (timeDiff < 0)
                {
                    if (lastFrameTime != TimeStamp.LastTime)
                        Logger.WriteLineError("timeDiff < 0");
                    lastFrameTime = frame.FrameTime;
                    continue;
                }

                var prfoj = _modeRecord.GetParameter<object>(RecordParams.UdPriFrequency, frame.FrameTime, ParamCategoryEnum.ReceiveCategory);
                if (prfoj == null)
                    throw new System.InvalidOperationException("Audio.Execute 1");

                var prf2 = Convert.ToSingle(prfoj);
                // The first frame's PRF is kept in prf and used for every gap position, while each
                // list entry records its own frame's PRF.
                prf = prf ?? prf2;
                var prfChange = IsBreak(frame, prf2, timeDiff);
                if (prfChange)
                {
                    // Gap length is the number of samples the span from StartTime to this frame
                    // would hold at the first PRF, minus the samples already queued. Example:
                    // StartTime 0, a frame at 1.0 and PRF 4000 give 4000. With 3000 queued, 1000
                    // zero samples are added at 8 bytes each, 8000 bytes.
                    var emptyAudioPointedByEnd = (int)(double)((frame.FrameTime - args.StartTime) * (double)prf.Value);
                    var emptySampleCount = emptyAudioPointedByEnd - totalSampleCount;
                    if (emptySampleCount <= 0)
                    {
                        Logger.WriteLineError("emptySampleCount <= 0");
                        // A non-positive gap skips the whole frame, not just the padding, and
                        // lastFrameTime is not updated.
                        continue;
                    }
                    var arraySize = 4 * emptySampleCount * 2;
                    var emptyData = new NativeArray(arraySize);
                    var emptyPtr = emptyData.Start;
                    NativeMemory.MemZero(emptyPtr, arraySize);
                    prfs.Add(prf2);
                    framePtrs.Add(emptyPtr);
                    dataPtrs.Add(emptyData);
                    emptyPtrs.Add(emptyPtr);
                    sampleCounts.Add(emptySampleCount);
                    // The running total jumps to the gap end, and the frame's own samples are then
                    // added on top of it below.
                    totalSampleCount = emptyAudioPointedByEnd;
                }
                prfs.Add(prf2);
                var framePtr = frame.FramePtr();
                framePtrs.Add(framePtr);
                var samples = _isDataFmt_0 ? frame.GridSize.Samples : frame.GridSize.Beams;
                sampleCounts.Add(samples);
                totalSampleCount += samples;
                lastFrameTime = frame.FrameTime;
            }

            var framePtrs2 = framePtrs.ToArray();
            var sampleCounts2 = sampleCounts.ToArray();
            var prfs2 = prfs.ToArray();

            // The zero-filled blocks are disposed only after StoreAudio returns, because their
            // pointers are in framePtrs2.
            _algorithm.StoreAudio(framePtrs2, sampleCounts2, prfs2, framePtrs.Count, args.FilePath);
            foreach (var memory in dataPtrs)
            {
                memory.Dispose();
            }
            Logger.ForceWriteLine("DopAudioPlayImpl.StoreDopplerAudio1");
        }

        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);

            // Every run mode change sets DoublePrimitiveProcessing on the algorithm again.
            _algorithm.SetParameter(RecordParams.DoublePrimitiveProcessing, true);
        }

        private void SetupDopplerLib()
        {
            // Parameters must reach the algorithm before Initialize is called.
            GetAllParams();
            _algorithm.Initialize();
        }

        protected override void SetConnInputItem(ModeRecord modeRecord)
        {
            base.SetConnInputItem(modeRecord);
        }
    }
}
