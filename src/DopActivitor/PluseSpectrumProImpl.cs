/*
 * Turns Doppler input frames into spectrum output frames and audio samples. Execute, under _mutex,
 * validates the input, may upsample the sample axis bicubically, detects time jumps and reruns
 * SetupDopplerLib when geometry, a reset, a jump or a changed parameter requires it. HandleFrames
 * then feeds each line of each new frame to the IPluseDopplerAlgorithm outside the lock.
 * ProcessDopplerFrame collects _currentOutVectors spectra per output frame, while audio from all
 * lines is gathered, optionally played, and posted to the linked DopplerAudio mode. Parameters set
 * from outside are cached and applied on the next setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Times;
using Alsaren.ProcessUnits.DisplayLib.Common;
using Alsaren.ProcessUnits.DisplayLib.IQSampleInterpolation;

namespace Alsaren.ProcessUnits.DisplayLib.DopActivitor
{
    public sealed class PluseSpectrumProImpl : Filter
    {
        #region private constant

        /// <summary>
        /// Upper bound for _currentOutSamples; SetupDopplerLib ignores a larger output size
        /// reported by the algorithm.
        /// </summary>
        private const int MaxOutSamples = 256;

        #endregion

        #region private variable

        private IPluseDopplerAlgorithm _algorithm;

        /// <summary>
        /// Time of the last handled input frame, used for jump detection and as the lower end of
        /// the replay window in HandleFrames.
        /// </summary>
        private double _previousInputFrameTime;

        /// <summary>
        /// True when SampleMode is "0". The frame's Samples axis then gives the number of lines fed
        /// to the algorithm and half of Beams gives the points per line; otherwise Beams gives the
        /// lines and Samples the points.
        /// </summary>
        private bool _isDataFmt_0;
        private readonly NativeArray _outBuffer;
        /// <summary>
        /// _currentOutVectorNo counts the spectra in _outBuffer since the last output frame. Setup,
        /// jumps, run-mode changes and Enable reset it, which drops a partial set.
        /// </summary>
        private int _currentOutVectorNo;
        private int _currentOutVectors;
        private int _currentOutSamples;
        private double _currentOutDataRate;

        private bool _isCWDmode;

        /// <summary>
        /// Values received through SetDmrParamImpl; GetAllParams prefers them over values looked up
        /// in the records.
        /// </summary>
        private readonly Dictionary<RecordParams, object> _parmeterMapPool = new Dictionary<RecordParams, object>();

        /// <summary>
        /// Set by SetDmrParamImpl and cleared after the next setup in Execute.
        /// </summary>
        private bool _updateParameters;
        private ModeRecord _audioMode;
        private ProcessingCache _audioOutput;
        /// <summary>
        /// Guards _audioMode and _audioOutput, which SetDmrParamImpl can change while a frame is
        /// processed.
        /// </summary>
        private readonly object _audioLock = new object();
        private NativeArray _audioBuffer;
        private const int SizeOfIpp32fC = 8; // == SampleType.IPP_32f_C1.SizeOf() * 2;
        private readonly bool _realTimePlayAudio;

        private bool _doInterpolation;
        /// <summary>
        /// Reused storage for the upsampled frame; the replacement _inputFrame points into it, so
        /// the data holds only until the next interpolation.
        /// </summary>
        private readonly NativeArray _interpolatedFrameData = new NativeArray(0);
        private readonly BicubicCache _bicubicCache = new BicubicCache();

        /// <summary>
        /// _index is this unit's line number derived from the stream id; audio is played and linked
        /// only when it equals _activeSampleLineIndex.
        /// </summary>
        private int _index;
        private int _activeSampleLineIndex;

        #endregion

        #region Construction, Initialization and Destruction

        /// <summary>
        /// The output starts at 1 vector of 96 samples and rate 500 until Enable and
        /// SetupDopplerLib replace these values.
        /// </summary>
        public PluseSpectrumProImpl(ImagePP imagePp) : base(imagePp)
        {
            InitializeCommands();
            _previousInputFrameTime = (double)TimeStamp.FirstTime;
            ProcessUnitName = ProcessUnitNames.DopActivitor;
            _outputSampleType = SampleTypeEnum.FloatDataNCs;
            _isDataFmt_0 = true;

            _outBuffer = new NativeArray(MaxOutSamples * 4);
            _currentOutVectorNo = 0;
            _currentOutVectors = 1;
            _currentOutSamples = 96;
            _currentOutDataRate = 500d;

            _algorithm = Alg.PluseDopplerAlgorithm(imagePp);

            _realTimePlayAudio = ResourceManager.GetValue("DopplerAudio", "PlayAudioRealTime", true);
            _audioBuffer = new NativeArray(8192);
        }



        /// <summary>
        /// Dropping the audio mode stops parameters and audio from being forwarded after disabling.
        /// </summary>
        public override void Disable()
        {
            base.Disable();
            if (_algorithm != null)
            {
                _algorithm.Reset();
            }

            _audioMode = null;
        }

        /// <summary>
        /// Disable runs again here so the algorithm is reset before it is disposed; buffers are
        /// released only when disposeMe is true.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);

            if (disposeMe)
            {
                Disable();

                if (_algorithm != null)
                {
                    _algorithm.Reset();
                    _algorithm.Dispose();
                    _algorithm = null;
                }

                _outBuffer.Dispose();

                if (_audioBuffer != null)
                {
                    _audioBuffer.Dispose();
                    _audioBuffer = null;
                }

                _interpolatedFrameData.Dispose();
            }
        }

        /// <summary>
        /// _initialized stays false when FrameProcessing fails, so a failed Enable leaves the unit
        /// marked uninitialized.
        /// </summary>
        public override bool Enable()
        {
            _previousInputFrameTime = (double)TimeStamp.FirstTime;
            _currentOutVectorNo = 0;
            base.Enable();

            _initialized = false;
            _doInterpolation = ResourceManager.GetValue("Product-GeneralSpecification", "PWDSampleInterpolation", false);

            string sampleMode = _modeRecord.GetParameter<string>(RecordParams.SampleMode);
            _isDataFmt_0 = (sampleMode == "0");

            _currentOutVectors = _modeRecord.GetParameter<int>(RecordParams.Dop_nVectors);
            _currentOutDataRate = _inputProcessCache.GetParameter<double>(RecordParams.FrameRate);
            if (!FrameProcessing())
            {
                return false;
            }

            UpdateAudioOutput();

            _modeRecord.SetParameter(ParamCategoryEnum.RunTime, RecordParams.PriorityLevel, ProcessPriority.Dop);
            _initialized = true;
            return true;
        }

        #endregion

        /// <summary>
        /// Frames with no beams are rejected, and the pending geometry flag is cleared with them.
        /// </summary>
        protected override bool GetInputFrame(TimeStamp dmTimeStamp, ref Frame myInput, bool acceptProcessed = false)
        {
            var rst = base.GetInputFrame(dmTimeStamp, ref myInput, acceptProcessed);

            if (_inputFrame.GridSize.Beams == 0)
            {
                _geometryChanged = false;
                rst = false;
            }

            return rst;
        }

        /// <summary>
        /// Always returns null; output frames leave through FinishFrameProcessing in
        /// ProcessDopplerFrame.
        /// </summary>
        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            TimeStamp timeStamp;
            lock (_mutex)
            {
                var success = PreExecute(dmTimeStamp, out var reset, out var geometryChanged, getInput);
                if (!success)
                {
                    return null;
                }

                timeStamp = _inputFrame.FrameTime;

                // The first entry of Dop_SpectrumDrawMode is the upsampling factor; when it is
                // absent, no interpolation happens.
                var sampleIncreaseTimes = 0;
                int[] data = _modeRecord.GetParameter<int[]>(RecordParams.Dop_SpectrumDrawMode, _inputFrame.FrameTime,
                    ParamCategoryEnum.ProcessResult);
                if (data != null)
                    sampleIncreaseTimes = data[0];

                if (_doInterpolation && sampleIncreaseTimes > 1 && _inputFrame.GridSize.Beams > 0 && _inputFrame.GridSize.Samples < 512)
                {
                    var targetGridsize = _inputFrame.GridSize;
                    // Example: 128 samples with factor 3 become 384, while factor 5 would give 640
                    // and is capped at 512.
                    targetGridsize.Samples = Math.Min(512, targetGridsize.Samples * sampleIncreaseTimes);
                    var tatSampleSize = targetGridsize.Samples * _inputFrame.SampleSize;
                    _interpolatedFrameData.Resize(tatSampleSize * targetGridsize.Beams);
                    var targetFrame = Frame.CreateFrame(_interpolatedFrameData.Start, targetGridsize, tatSampleSize,
                        _inputFrame.SampleSize, timeStamp, _inputFrame.FrameBuffer);
                    targetFrame.SampleType = _inputFrame.SampleType;
                    targetFrame.CopyProfile(_inputFrame);

                    _bicubicCache.Update(_inputFrame.GridSize.Samples, targetGridsize.Samples);
                    IQSampleInterpolationFilter.EnvBiCubic4Pwd(_inputFrame, targetFrame, _bicubicCache);

                    // The rest of Execute and HandleFrames works on the upsampled frame.
                    _inputFrame = targetFrame;
                }

                var detectJumping = false;
                if (!reset)
                {
                    // pos is the gap since the last handled frame; a negative gap counts as a
                    // jump.
                    var pos = (double)(timeStamp - _previousInputFrameTime);
                    if (pos < 0)
                        detectJumping = true;
                    else
                    {
                        //当前一帧较上一帧左跳或右跳太大时，会导致PW和CW处理过程中出现数组非法访问错误
                        var prf = _algorithm.GetParameter(RecordParams.PRF);
                        if (prf == null)
                        {
                            throw new InvalidOperationException("PW.Execute 1");
                        }

                        var value = Convert.ToSingle(prf);
                        var gridSize = _inputFrame.GridSize;
                        var dataSamples = _isDataFmt_0 ? gridSize.Samples : gridSize.Beams;
                        // Expected frame duration is the Samples or Beams count chosen by
                        // _isDataFmt_0 divided by PRF. Example: 128 at PRF 4000 gives 0.032, so a
                        // gap over 0.08 is a jump.
                        var timeInterval = (float)dataSamples / value;
                        if (pos > 2.5 * timeInterval)
                        {
                            detectJumping = true;
                        }
                    }

                    // A jump drops the partial spectrum set and asks the algorithm to reset its
                    // thresholds.
                    if (detectJumping)
                    {
                        _currentOutVectorNo = 0;
                        _algorithm.SetParameter(RecordParams.Dop_NeedResetThreasholds, true);
                    }
                }

                if (_inputFrame.GridSize.Beams != 0)
                {
                    // The bitwise | evaluates every flag; any one of them triggers a full setup.
                    if ((geometryChanged || _geometryChanged) | reset | detectJumping | _updateParameters)
                    {
                        var lastTickCount = CpuClock.Current;
                        SetupDopplerLib();
                        var ts = CpuClock.Current - lastTickCount;
                        // ts is logged as 1000 * ts milliseconds, so it is in seconds and any
                        // setup over one second is reported.
                        if (ts > 1)
                        {
                            Logger.WriteLineError(
                                "SetupDopplerLib({0},{1},{2},{3},{4}) spent too much time, {5:F3} ms", geometryChanged,
                                _geometryChanged, reset, detectJumping, _updateParameters, 1000 * ts);
                        }

                        lock (_audioLock)
                        {
                            _audioMode?.SetParameter(ParamCategoryEnum.RunTime, RecordParams.Dop_PWDSamplingPro,
                                _inputFrame.FrameTime.Time, _inputFrame.FrameTime);
                        }

                        // Spectra collected under the old setup are discarded.
                        _currentOutVectorNo = 0;
                        _updateParameters = false;
                    }
                }
            }

            // Runs outside _mutex; _previousInputFrameTime moves forward only after the frames
            // have been handled.
            HandleFrames();
            _geometryChanged = false;
            _previousInputFrameTime = (double)timeStamp;
            return null;
        }

        /// <summary>
        /// Looks each algorithm parameter up in order: the SetDmrParamImpl cache, the mode record,
        /// the input cache, the render record, then the base record. A value found nowhere is
        /// skipped, and found values go to the algorithm and to any audio mode.
        /// </summary>
        private void GetAllParams()
        {
            var isDopDataFormat = !_isDataFmt_0;

            // If the flag is missing, the error is logged and isCw stays false, so the non-CW
            // parameter set is used.
            if (!_modeRecord.TryGetParameter(RecordParams.Dop_isCWDMode, out bool isCw, _dataMgrTimeStamp, ParamCategoryEnum.RunTime))
            {
                Logger.WriteLineError("DopSpectrum, Cannot find the <Dop_isCWDMode> in DM.");
            }
            _isCWDmode = isCw;
            var paramsEnum = _algorithm.GetParamsEnum(isDopDataFormat, _isCWDmode);

            foreach (var param in paramsEnum)
            {
                Object data;
                var flag = _parmeterMapPool.TryGetValue(param, out data);
                if (!flag)
                {
                    data = _modeRecord.GetParameter<Object>(param, _dataMgrTimeStamp, ParamCategoryEnum.RunTime);
                    if (data == null)
                    {
                        data = _inputProcessCache.GetParameter<Object>(param, _dataMgrTimeStamp, ParamCategoryEnum.RunTime);
                    }
                    if (data == null)
                    {
                        data = _renderRecord.GetParameter<Object>(param, _dataMgrTimeStamp, ParamCategoryEnum.RunTime);
                    }
                    if (data == null)
                    {
                        data = _record.GetParameter<Object>(param, _dataMgrTimeStamp, ParamCategoryEnum.RunTime);
                    }
                }

                if (data != null)
                {
                    lock (_audioLock)
                    {
                        _audioMode?.SetParameter(ParamCategoryEnum.RunTime, param, data, _dataMgrTimeStamp);
                    }

                    _algorithm.SetParameter(param, data);
                }
            }
        }

        /// <summary>
        /// Answers no parameter queries.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName,
            out object param)
        {
            param = null;
            return ProcessMgr.ParamResult.Unknown;
        }

        /// <summary>
        /// Feeds every line of the frame to the algorithm in turn. Any returned audio samples are
        /// appended to _audioBuffer, and a spectrum is taken whenever the algorithm reports a new
        /// line ready.
        /// </summary>
        private void HandleFrame(IntPtr inputPtr32, IntPtr inputPtr64, TimeStamp frameTime)
        {
            var gridSize = _inputFrame.GridSize;
            int points, beams;
            if (_isDataFmt_0)
            {
                points = gridSize.Beams / 2;
                beams = gridSize.Samples;
            }
            else
            {
                points = gridSize.Samples;
                beams = gridSize.Beams;
            }

            var sampleSize = _inputFrame.SampleSize;

            // The line stride is VectorIncrement divided by the sample size, falling back to
            // points when the sample size is zero.
            int increment = points;
            if (sampleSize > 0)
                increment = _inputFrame.VectorIncrement / sampleSize;

            var detectJump = false;
            var cachedWriteIndex = 0;
            for (var beam = 0; beam < beams; beam++)
            {
                IntPtr audioBuffer;
                var audioSampleCount = 0;
                bool showNewWall;
                _algorithm.UpdateDopplerDatas(points, beams, increment, inputPtr32, inputPtr64, (double)frameTime, beam,
                    out showNewWall, _isDataFmt_0, detectJump,
                    out audioBuffer, out audioSampleCount);

                if (audioSampleCount != 0)
                {
                    // The buffer grows to twice the needed byte count and keeps what is cached.
                    // Example: 1000 cached plus 100 new samples need 8800, so a buffer of 8192 is
                    // replaced by one of 17600.
                    if (_audioBuffer.Length < (cachedWriteIndex + audioSampleCount) * SizeOfIpp32fC)
                    {
                        var newBuffer = _audioBuffer;
                        _audioBuffer = new NativeArray(2 * (cachedWriteIndex + audioSampleCount) * SizeOfIpp32fC);
                        NativeMemory.Copy(_audioBuffer.Start, newBuffer.Start, newBuffer.Length);
                        newBuffer.Dispose();
                    }

                    NativeMemory.Copy(_audioBuffer.Address(cachedWriteIndex * SizeOfIpp32fC), audioBuffer,
                        audioSampleCount * SizeOfIpp32fC);

                    cachedWriteIndex += audioSampleCount;
                }

                if (showNewWall)
                {
                    ProcessDopplerFrame();
                }
            }

            // Real-time playback happens only for the active line. The audio frame is posted
            // whenever an output is linked, as one vector of cachedWriteIndex complex samples.
            if (cachedWriteIndex > 0)
            {
                if (_realTimePlayAudio && _activeSampleLineIndex == _index)
                {
                    _algorithm.PlayAudio(_audioBuffer.Start, cachedWriteIndex, false);
                }

                lock (_audioLock)
                {
                    if (_audioOutput != null)
                    {
                        gridSize = new IVector3D(cachedWriteIndex);
                        var totalSampleSize = cachedWriteIndex * SizeOfIpp32fC;
                        _audioOutput.SetParameter(ParamCategoryEnum.ProcessResult, RecordParams.FrameGridDim, gridSize,
                            frameTime);
                        var audioFrame = ((LiveModeRecord)_audioMode).PostProcess
                            .AllocateFrame(frameTime, gridSize, SizeOfIpp32fC);
                        audioFrame.SampleType = SampleTypeEnum.IPP_32f;
                        Frame.CopyData(audioFrame.FrameAddress(), audioFrame.VectorIncrement, _audioBuffer.Start, totalSampleSize, 1);
                        audioFrame.EnableFrame(false);
                    }
                }
            }
        }

        /// <summary>
        /// Only live mode produces output. When FrameProcessing holds, only the current frame is
        /// handled. Otherwise each cached frame after _previousInputFrameTime up to the current
        /// frame time is handled, so skipped frames still reach the algorithm.
        /// </summary>
        private void HandleFrames()
        {
            _inputProcessCache.TryGetParameter(RecordParams.RawDataSampleType, out var inputTypeObj);
            var inputSampleType = (SampleTypeEnum)inputTypeObj;
            // IQ and other inputs are told apart by which of the two pointers handed to
            // HandleFrame is non-zero; the other is IntPtr.Zero.
            var isIq = inputSampleType == SampleTypeEnum.IQ;

            if (_runMode == RunModeEnum.Live)
            {
                if (FrameProcessing())
                {
                    IntPtr inputPtr, inputPtr64;
                    if (isIq)
                    {
                        inputPtr64 = _inputFrame.FramePtr();
                        inputPtr = IntPtr.Zero;
                    }
                    else
                    {
                        inputPtr64 = IntPtr.Zero;
                        inputPtr = _inputFrame.FramePtr();
                    }

                    HandleFrame(inputPtr64, inputPtr, _inputFrame.FrameTime);
                }
                else
                {
                    var passed = _inputProcessCache.GetFrames(new TimeInterval(_previousInputFrameTime, (double)_inputFrame.FrameTime));
                    foreach (var frame in passed)
                    {
                        if (frame.FrameTime > _previousInputFrameTime && frame.FrameTime <= _inputFrame.FrameTime)
                        {
                            IntPtr inputPtr, inputPtr64;
                            if (isIq)
                            {
                                inputPtr64 = frame.FramePtr();
                                inputPtr = IntPtr.Zero;
                            }
                            else
                            {
                                inputPtr64 = IntPtr.Zero;
                                inputPtr = frame.FramePtr();
                            }

                            if (_inputFrame != null)
                            {
                                HandleFrame(inputPtr64, inputPtr, frame.FrameTime);
                            }
                        }
                    }
                }
            }
        }

        private void InitializeCommands()
        {
        }

        /// <summary>
        /// GetSpectrum writes into slot _currentOutVectorNo of _outBuffer. Once _currentOutVectors
        /// spectra are collected, an output frame stamped with the last spectrum's time is emitted.
        /// </summary>
        private void ProcessDopplerFrame()
        {
            double currentOutDataTime;
            var newFrame = _algorithm.GetSpectrum((IntPtr)_outBuffer.Start + _currentOutVectorNo * _currentOutSamples,
                out currentOutDataTime);
            if (newFrame)
                _currentOutVectorNo += 1;

            if (_currentOutVectorNo == _currentOutVectors)
            {
                var targetGridsize = new IVector3D(_currentOutSamples);
                var outFrame = SetupOutputFrame(new TimeStamp(currentOutDataTime), targetGridsize, _outputSampleType);
                var framePtr = outFrame.FramePtr();
                // The loop runs once, copying only the first vector with its halves swapped.
                // Example: 96 samples send 48..95 to 0..47 and 0..47 to 48..95; with 5, positions
                // 2..4 go to 0..2 and 0..1 to 3..4.
                for (var k = 0; k < 1; k++)
                {
                    NativeMemory.Copy(framePtr + k * _currentOutSamples,
                        (IntPtr)_outBuffer.Start + k * _currentOutSamples + _currentOutSamples / 2,
                        (_currentOutSamples + 1) / 2);
                    NativeMemory.Copy(framePtr + k * _currentOutSamples + (_currentOutSamples + 1) / 2,
                        (IntPtr)_outBuffer.Start + k * _currentOutSamples, _currentOutSamples / 2);
                }

                FinishFrameProcessing(outFrame, true);
                _currentOutVectorNo = 0;
            }
        }

        /// <summary>
        /// Links the first DopplerAudio reference mode when this line is active and unlinks
        /// otherwise. If the line is active but no such mode exists, the previous _audioMode is
        /// kept.
        /// </summary>
        private void UpdateAudioOutput()
        {
            if (_activeSampleLineIndex == _index)
            {
                var dopplerAudioModes = _renderRecord.GetReferenceModes()
                    .Where(x => x.Kind() == ModeType.DopplerAudio).ToArray();
                if (dopplerAudioModes.Length != 0)
                {
                    _audioMode = dopplerAudioModes[0];
                }
            }
            else
            {
                _audioMode = null;
            }


            if (_audioMode != null)
            {
                _audioOutput = _audioMode.RawInput;
                _audioOutput.SetParameter(RecordParams.RawDataSampleType, (int)SampleTypeEnum.IPP_32f);
            }
            else
            {
                _audioOutput = null;
            }
        }

        /// <summary>
        /// Cached algorithm parameters trigger a setup on the next Execute but still return
        /// Unknown; only ShowSourceIndex returns OK.
        /// </summary>
        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName,
            object param)
        {
            var paramsEnum = _algorithm.GetParamsEnum(!_isDataFmt_0, _isCWDmode);
            if (paramsEnum.Contains(paramName))
            {
                _parmeterMapPool[paramName] = param;

                _updateParameters = true;
            }

            if ((paramName == RecordParams.ShowSourceIndex))
            {
                _activeSampleLineIndex = Convert.ToInt32(param);
                lock (_audioLock)
                {
                    UpdateAudioOutput();
                }
                return ProcessMgr.ParamResult.OK;
            }


            return ProcessMgr.ParamResult.Unknown;
        }

        /// <summary>
        /// Changing run mode drops the partial spectrum set and resets the algorithm thresholds.
        /// </summary>
        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);

            _currentOutVectorNo = 0;
            _algorithm.SetParameter(RecordParams.Dop_NeedResetThreasholds, true);
        }

        /// <summary>
        /// Re-initializes the algorithm with all parameters and adopts its output size only if it
        /// is at most MaxOutSamples. The output frame rate is the input rate times Dop_nVectors;
        /// for example, 100 times 4 gives 400.
        /// </summary>
        private void SetupDopplerLib()
        {
            GetAllParams();
            _algorithm.Initialize();

            var object_score = _algorithm.GetParameter(RecordParams.Dop_OutputDataSize);
            if (object_score != null)
            {
                var value = (int)object_score;
                if (_currentOutSamples != value && !(MaxOutSamples < value))
                    _currentOutSamples = value;
            }

            var nVectors = _modeRecord.GetParameter<int>(RecordParams.Dop_nVectors);
            _currentOutDataRate = _inputProcessCache.GetParameter<double>(RecordParams.FrameRate) * nVectors;
            _outputProcessCache.SetParameter(RecordParams.FrameRate, _currentOutDataRate);
        }

        protected override void SetConnInputItem(ModeRecord modeRecord)
        {
            base.SetConnInputItem(modeRecord);

            // Example: StreamId 12 gives 0, 13 gives 1, 15 gives 3, and 16 wraps to 0.
            if (modeRecord is LiveModeRecord liveModeRecord)
                _index = ((int)liveModeRecord.StreamId - 12 + 4) % 4;
            else
                _index = 0;
        }
    }
}
