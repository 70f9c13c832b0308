/*
 * Compounds several steered acquisitions into one image. The input frame carries one sub-frame per
 * tilt angle, and the number of sub-frames is VFusionLevel. Enable runs only for the Vibrato
 * strategy: it resets the parameters, sets the level from the count of inputs that carry a tilt
 * angle, reads the stored settings and creates the fusion algorithm. Each Execute takes the lock
 * and calls PreExecute. It re-reads the angles when geometry, frame rate or timing changes, then
 * splits the input into per-angle frames, each run through the first subchain processor. Outside
 * the lock it sizes the output, re-initialises the algorithm when needed, and combines. Settings
 * go to and come back from the render record so cine replay can restore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib.Common;
using Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    internal sealed class OTVF1CompoundFilterImpl : Filter
    {
        /// <summary>
        /// Upper bound on angles; it sizes _frameParm, _dataIds and the pointer array passed to
        /// combine.
        /// </summary>
        internal const int MaxFramesVFU = 9;
        /// <summary>
        /// Per-angle tilt, phase offset, frame time and valid/changed flags, shared with the fusion
        /// algorithm. Slots at or beyond VFusionLevel get a tilt of 2π and are marked invalid.
        /// </summary>
        readonly VFusionFrameParam[] _frameParm = new VFusionFrameParam[MaxFramesVFU];
        /// <summary>
        /// Compared with each input grid size in Execute; a difference forces a new output size and
        /// a re-initialisation.
        /// </summary>
        IVector3D _lastInputGridSize;

        readonly VFusionParameters _vfusionParams;

        readonly bool _debugMe =
            ResourceManager.GetValue("DebugLog", "OTVFCompoundDebug", false);

        readonly bool _dumpFrame = false;

        /// <summary>
        /// Needle angle in radians, kept apart from _vfusionParams. It is copied in only when
        /// needle enhance is on and a re-initialisation happens.
        /// </summary>
        double _needleEnhanceAngle;
        string _vfuType;
        /// <summary>
        /// Set when an init pass could not finish, or when smart focus toggles; it makes the next
        /// Execute run the init pass again.
        /// </summary>
        bool _initProcessing;
        IVector3D _outputGridSize;
        ProcessUnitParam<double> _frameRate;
        /// <summary>
        /// Raised by DMC_FrameRate when a scan frame rate arrives. Execute and Disable clear it,
        /// and in Execute it triggers a re-read of the angles.
        /// </summary>
        bool _bFrameRateCB;
        IVFusionAlgorithm _vfuAlg;

        /// <summary>
        /// Data id for each active angle, in the same order as _frameParm. Unused slots hold
        /// byte.MaxValue.
        /// </summary>
        readonly int[] _dataIds = new int[MaxFramesVFU];

        /// <summary>
        /// If the process unit results in 3D data and should preserve the volume location, this flag will be true.
        /// </summary>
        bool _in3D;

        public OTVF1CompoundFilterImpl(ImagePP imagePp)
            : base(imagePp)
        {
            // Registers the three commands handled by SetDmrParamImpl.
            InitializeCommands();

            _initialized = false;
            ProcessUnitName = ProcessUnitNames.OTVF1CompoundFilter;

            _outputSampleType = SampleTypeEnum.ZrhoIQ_16;
            _geometryChanged = true;

            // −10 matches the gain Execute uses for needle angles up to 0.3491 rad.
            _vfusionParams = new VFusionParameters
            {
                NeedleAdjustGain = -10.0,
            };

            _lastInputGridSize = IVector3D.Zero;
            NotificationList<Filter> subchian = (NotificationList<Filter>) Subchain;
            VFusionInterpFProcessorImpl vfuInterpFProcessorImpl =
                new VFusionInterpFProcessorImpl(ImagePPRes);
            vfuInterpFProcessorImpl.SetProcessorParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
            // The interpolation processor must be Subchain[0]: InitializeInputFrames runs every
            // per-angle frame through that index.
            subchian.Add(vfuInterpFProcessorImpl);
        }

        protected override bool ChangeGridSize(ref IVector3D gridSize, double time)
        {
            int outputSampleCount;
            double depthEnd;
            double scanWidth;
            double depthStart;

            if (_inputProcessCache.TryGetParameter(RecordParams.ScanWidth, out scanWidth,
                    _dataMgrTimeStamp) &&
                _inputProcessCache.TryGetParameter(RecordParams.ScanDepth, out depthEnd,
                    _dataMgrTimeStamp) &&
                _inputProcessCache.TryGetParameter(RecordParams.MinScanDepth, out depthStart,
                    _dataMgrTimeStamp))
            {
                // Ratio of the usable width to the depth span. With scanWidth 30, depthStart 0,
                // depthEnd 40 and 400 samples, the ratio is 0.75 and the output gets (int)(400 /
                // 0.75) = 533 samples.
                double calcOutputWidth = (scanWidth - depthStart) / (depthEnd - depthStart);
                outputSampleCount = (int)(gridSize.Samples / calcOutputWidth);
            }
            else
            {
                // Without those parameters, the largest absolute tilt among active angles shortens
                // the output. With 400 samples and a largest tilt of 0.3 rad, the output gets
                // (int)(400·0.955) = 382 samples; with no active angles the tilt is 0 and the
                // count is unchanged.
                double maxFrameTilt =
                    _frameParm.Take(_vfusionParams.VFusionLevel).Select(x => Math.Abs(x.FrameTilt))
                        .DefaultIfEmpty(0.0).Max();
                outputSampleCount = (int)(gridSize.Samples * Math.Cos(maxFrameTilt));
            }

            // A zero or unchanged count leaves gridSize as it came and reports no change.
            if (0 == outputSampleCount || outputSampleCount == gridSize.Samples)
            {
                return false;
            }

            gridSize.Samples = outputSampleCount;
            return true;
        }

        public override void Disable()
        {
            base.Disable();
            // Clears the flags only for the active levels; slots beyond the level are already
            // invalid.
            for (int i = 0; i < _vfusionParams.VFusionLevel; ++i)
            {
                _frameParm[i].ChangedFrame = false;
                _frameParm[i].ValidFrame = false;
            }

            _bFrameRateCB = false;
        }

        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                // Disable runs before the algorithm is disposed, so the per-frame flags are reset
                // while the algorithm still exists.
                Disable();
                if (_vfuAlg != null)
                {
                    _vfuAlg.Dispose();
                }
            }
        }

        protected override void CallbacksFromInterval(DataManageMessage m)
        {
            base.CallbacksFromInterval(m);
            // A message whose Description converts to 9 makes the next Execute re-read the angles.
            if (9 == (int)m.Description)
            {
                _geometryChanged = true;
            }
        }

        protected override void DMC_FrameRate()
        {
            if (_inputProcessCache.TryGetParameter(ParamCategoryEnum.ProcessingCaptureIntent,
                    RecordParams.ScanFrameRate, out double frameRate))
            {
                // Every angle is a separate acquisition, so the rate handed on is scaled by the
                // level. For example, 20 Hz with 3 angles gives 60.
                _frameRate.New = frameRate * _vfusionParams.VFusionLevel;
                _bFrameRateCB = true;
            }

            // Only the MotionRegistrateMean algorithm depends on frame rate, so only it forces a
            // geometry reset.
            if (_frameRate.Changed() &&
                "MotionRegistrateMean" == _vfuType)
                _geometryChanged = true;
        }

        public override bool Enable()
        {
            if (ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.SurpressDataUpdate))
            {
                if (!FrameProcessing())
                    return false;
            }

            var vfuStrategy = _modeRecord.GetParameter(RecordParams.OTVFContrastStrategy,
                OTVFStrategy.ClutterNone);
            // Returning false leaves the unit disabled for every other contrast strategy.
            if (vfuStrategy != OTVFStrategy.Vibrato)
                return false;

            InitSubFilters(Subchain);
            SetProcessorParam(ProcessorCmdEnum.ProcessLevel, (byte)1);

            base.Enable();

            _initialized = false;
            _geometryChanged = true;
            _vfusionParams.ReferenceFrameIndex = 0;
            _vfusionParams.VFusionLevel = 0;
            _vfusionParams.Width = 0;
            _vfusionParams.Height = 0;
            _vfusionParams.NeedleEnhanceAngle = 0.4363323129985824; // DefaultNearlySatureIncidentAngle
            _vfusionParams.NeedleEnhanceOn = false;
            _lastInputGridSize = IVector3D.Zero;

            // Passing true lets the tilt count found in the mode record set VFusionLevel. Later
            // calls from Execute instead require that count to stay the same.
            InitializeVFusionFrameAngles(true);

            bool isSmartFocus;
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.RenderCaptureIntent, RecordParams.UseVFuSmartFocus,
                    out isSmartFocus))
            {
                _vfusionParams.isSmartFocus = isSmartFocus;
            }

            bool needleEnhanceOn;
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.RenderCaptureIntent, RecordParams.NeedleEnhanceOn,
                    out needleEnhanceOn))
            {
                _vfusionParams.NeedleEnhanceOn = needleEnhanceOn;
            }

            double needleEnhanceAngle;
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.RenderCaptureIntent, RecordParams.NeedleEnhanceAngle,
                    out needleEnhanceAngle))
            {
                _needleEnhanceAngle = needleEnhanceAngle;
            }

            // Runs after the level and settings are in place; it may replace or create _vfuAlg,
            // and it throws on an unsupported type.
            UpdateProcParams();

            _initialized = true;

            _initProcessing = false;
            _bFrameRateCB = false;

            _in3D = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Is3D);

            return true;
        }

        // Execute frame-by-frame processing.
        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            bool vfuTimingChange;
            bool calcsReady;
            List<Frame> inputFrames;
            lock (_mutex)
            {
                // When PreExecute returns false, no input frames are taken and no output is made.
                if (!PreExecute(dmTimeStamp, out vfuTimingChange,
                        out calcsReady, getInput))
                {
                    return null;
                }

                if (calcsReady)
                {
                    SaveStateToDataManager();
                }

                if ((_geometryChanged || _bFrameRateCB) ||
                    vfuTimingChange)
                {
                    _bFrameRateCB = false;
                    // Resets every FrameTime to −1, so the next InitializeInputFrames marks all
                    // frames as changed.
                    InitializeVFusionFrameAngles(false);
                }

                // Splitting stays inside the lock because it reads and writes _frameParm and
                // _dataIds.
                inputFrames = InitializeInputFrames();
            }

            var inputGridSize = inputFrames[0].GridSize;
            var inputFrameTime = _inputFrame.FrameTime;

            /* Take into account for case where user define different sweep length for different VFU angles.
             * Output length must accomodate the longest input.
             */
            if (_lastInputGridSize != inputGridSize)
            {
                _lastInputGridSize = inputGridSize;
                _geometryChanged = true;

                // OutputGridSize is determined by ChangeGridSize call for VFusionCompoundFilter.
                _outputGridSize = inputGridSize;
                // If ChangeGridSize reports no change, the output keeps the input grid size
                // assigned just above.
                ChangeGridSize(ref _outputGridSize, (double)inputFrameTime);

                Logger.ForceWriteLine(string.Format("{0}: InputGridSize({1}), OutputGridSize({2})",
                    ProcessUnitName.Name, _lastInputGridSize, _outputGridSize));
            }

            Frame outputFrame = SetupOutputFrame(inputFrameTime, _outputGridSize, _outputSampleType);
            if (null == outputFrame)
                return null;

            // Re-initialisation of the algorithm is needed on fresh calculations, on geometry
            // change, on timing change, or after a failed earlier init.
            bool doAll = calcsReady ||
                         _geometryChanged ||
                         vfuTimingChange;
            if (_vfusionParams.NeedleEnhanceOn && (doAll ||
                _initProcessing))
            {
                _vfusionParams.NeedleEnhanceAngle = _needleEnhanceAngle;
                // Above 0.3491 rad the gain drops by 45 dB per π of extra angle. For an angle of
                // 0.6 rad: −10 − (0.2509 / 3.1415)·45 ≈ −13.6.
                if (Math.Abs(_vfusionParams.NeedleEnhanceAngle) > 0.3491)
                    _vfusionParams.NeedleAdjustGain =
                        -10.0 - (Math.Abs(_vfusionParams.NeedleEnhanceAngle) - 0.3491) / 3.1415 * 45.0;
                else
                    _vfusionParams.NeedleAdjustGain = -10.0;
            }

            // Actual processing done here.
            bool initProcessing = ProcessFrames((doAll || _initProcessing),
                    inputGridSize, inputFrames, outputFrame);

            if (_dumpFrame)
                outputFrame.Dump("D:\\FrameDump\\" + GetName());

            if (!initProcessing)
            {
                // A failed pass that needed init stays pending, so the next frame retries it. The
                // unused output frame is released here and the method returns null below.
                _initProcessing |= doAll;
                outputFrame.Dispose();
            }
            else
            {
                _initProcessing = false;
            }

            // Cleared even on failure; a pending retry is carried by _initProcessing instead.
            _geometryChanged = false;

            if (!initProcessing)
                return null;

            FinishFrameProcessing(outputFrame);

            return outputFrame;
        }

        protected override void FinishFrameProcessing(Frame outputFrame, bool checkFrameTime = true)
        {
            if (_in3D && outputFrame != null)
            {
                // The input's volume location is copied only while frame processing is active, so
                // 3D output keeps the position of its source volume.
                if (FrameProcessing())
                {
                    int volumeLocation = _inputFrame.GetVolumeLocation();
                    outputFrame.SetVolumeLocation(volumeLocation);
                }
            }

            base.FinishFrameProcessing(outputFrame, checkFrameTime);
        }

        void InitializeVFusionFrameAngles(bool updateLevel)
        {
            // Collect valid labeled tilt angles.
            List<Tuple<int, double>> tiltVector = new List<Tuple<int, double>>();
            double value;
            // Inputs are taken in the order the mode record lists them, and that order decides
            // each frame's slot.
            foreach (int dataId in _modeRecord.GetTotalInputIds())
            {
                if (_modeRecord.TryGetParameter(dataId,
                        RecordParams.VFUTiltAngle, out value,
                        TimeStamp.LastTime))
                {
                    tiltVector.Add(Tuple.Create(dataId, value));
                }
            }

            if (updateLevel)
            {
                _vfusionParams.VFusionLevel = tiltVector.Count;
            }
            else if (tiltVector.Count != _vfusionParams.VFusionLevel)
            {
                // Execute calls this with updateLevel false, so a changed count of tilted inputs
                // after Enable stops processing with an exception.
                throw new InvalidOperationException(string.Format(
                    "{0}, vfusion level({1}) doesn't match with vfusion angles({2}).",
                    ProcessUnitName.Name, _vfusionParams.VFusionLevel, tiltVector.Count));
            }

            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                _dataIds[i] = tiltVector[i].Item1;
                double tiltValue = tiltVector[i].Item2;

                _frameParm[i].FrameTilt = tiltValue;
                _frameParm[i].FrameTime = -1.0;
                // The slot whose tilt is close to zero becomes the reference frame. If several
                // qualify the last one wins, and if none does the earlier index stays.
                if (0.0.NearlyEqual(tiltVector[i].Item2))
                {
                    _vfusionParams.ReferenceFrameIndex = i;
                }
            }

            for (int i = _vfusionParams.VFusionLevel; i < MaxFramesVFU; i++)
            {
                _frameParm[i].FrameTilt = Math.PI * 2.0; // Invalid
                _frameParm[i].ChangedFrame = false;
                _frameParm[i].ValidFrame = false;
                _frameParm[i].FrameTime = -1.0;
                _dataIds[i] = byte.MaxValue;
            }

            var phaseOffset = _modeRecord.GetParameter(RecordParams.VFU_PhaseOffset, Array.Empty<double>(),
                TimeStamp.LastTime);
            // Offsets are applied by slot position, in the same order as the collected tilts.
            for (int i = 0; i < phaseOffset.Length; ++i)
                _frameParm[i].PhaseOffSet = phaseOffset[i];

            if (_debugMe)
            {
                Logger.ForceWriteLine($"{ProcessUnitName.Name} PhaseOffSet: {String.Join(",", phaseOffset)}");
            }
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj,
            RecordParams paramName, out object param)
        {
            param = null;
            return ProcessMgr.ParamResult.Unsupported;
        }

        List<Frame> InitializeInputFrames()
        {
            var frames = new List<Frame>();
            Frame inputFrame = _inputFrame;
            // The input buffer is split evenly by level. For example, 600000 allocated bytes with
            // 3 angles give 200000 bytes for each sub-frame, and every sub-frame reuses the full
            // input grid size.
            int frameSize = inputFrame.AllocatedSize() / _vfusionParams.VFusionLevel;
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                int inputFrameDataId = _dataIds[i];
                IntPtr framePtr = inputFrame.FramePtr() + i * frameSize;

                var frame = Frame.CreateFrame(framePtr, inputFrame.GridSize,
                    inputFrame.GridSize.Samples, inputFrame.SampleSize,
                    inputFrame.FrameTime + i * 0.00001, null);
                // Tags the sub-frame with its angle's data id; GetValidLenghts and the
                // sample-angle lookup use that id later.
                frame.ForceSetProfile(inputFrameDataId, inputFrame.GetVolumeLocation());
                Subchain[0].Execute(frame);
                frames.Add(frame);
            }

            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                _frameParm[i].ValidFrame = true;
                var timestamp = frames[i].FrameTime;
                // Marks a frame as changed when its time moved by more than 1e-6 from the last
                // pass. A FrameTime of −1 after re-reading the angles always counts as changed.
                _frameParm[i].ChangedFrame = !_frameParm[i].FrameTime.AlmostEquals((double)timestamp, 1E-6);
                _frameParm[i].FrameTime = (double)timestamp;
            }

            return frames;
        }

        bool GetValidLenghts(IList<Frame> frames, int totalLength, out List<int[]> lengths)
        {
            lengths = new List<int[]>();
            bool success = true;
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                // Stops at the first level with no stored lengths. The result is then false, and
                // lengths holds only the earlier levels.
                if (!_modeRecord.TryGetParameter(frames[i].DataId,
                        RecordParams.OTVF_ValidLengths, out double[] validLenghts,
                        frames[i].FrameTime))
                {
                    success = false;
                    Logger.WriteLineError($"{ProcessUnitName.Name} failed to get the valid length at level {i}",
                        i);
                    break;
                }

                Logger.ForceWriteLineIf(_debugMe, $"{ProcessUnitName.Name}:  VFU {0}, ({1}) at {2}.",
                    frames[i].DataId, validLenghts.Length, frames[i].FrameTime);

                var length = new int[validLenghts.Length];
                lengths.Add(length);
                for (int j = 0; j < validLenghts.Length; j++)
                {
                    // Stored lengths are fractions of the sample count; 0.5 with 400 samples gives
                    // 200.
                    length[j] = (int)(validLenghts[j] * totalLength);
                }
            }

            return success;
        }

        void InitializeCommands()
        {
            CommandEntries.AddRange(new[]
            {
                DataMgrHelper.Make<bool>(RecordParams.NeedleEnhanceOn),
                DataMgrHelper.Make<double>(RecordParams.NeedleEnhanceAngle), DataMgrHelper.Make<bool>(RecordParams.UseVFuSmartFocus)
            });
        }

        bool ProcessFrames(bool initProcessing, IVector3D inputGridSize, List<Frame> inputFrames, Frame outputFrame)
        {
            var outputFramePtr = outputFrame.FramePtr();

            // Sized to the maximum; slots past VFusionLevel stay IntPtr.Zero.
            IntPtr[] inputFramePtrs = new IntPtr[MaxFramesVFU];
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                inputFramePtrs[i] = inputFrames[i].FramePtr();
            }

            if (_frameRate.Changed())
            {
                _frameRate.DoTransaction();
            }

            // Any run mode other than Live or FrameMove counts as cine replay.
            _vfusionParams.Cine = RunModeEnum.Live != _runMode &&
                                  RunModeEnum.FrameMove != _runMode;

            var success = true;
            if (initProcessing)
            {
                var outputGridSize = outputFrame.GridSize;
                _vfusionParams.Width = inputGridSize.Samples;
                _vfusionParams.Height = inputGridSize.Beams;
                _vfusionParams.OutputWidth = outputGridSize.Samples;

                // Live runs start from a stored frame. Cine first tries to restore the saved
                // settings and falls back to a stored frame when none are found.
                bool useStorageFrame = !_vfusionParams.Cine;
                bool fromStorageFrame = false;
                if (!useStorageFrame)
                {
                    fromStorageFrame = ReadStateFromDataManager();
                    if (!fromStorageFrame)
                    {
                        useStorageFrame = true;
                    }
                }

                success = GetValidLenghts(inputFrames, _vfusionParams.Width, out var lengths);
                if (success)
                {
                    _vfusionParams.DepthStart = _inputProcessCache.GetDirectValue(RecordParams.MinScanDepth,
                        _dataMgrTimeStamp, 0.0);
                    _vfusionParams.DepthEnd = _modeRecord.GetDirectValue(RecordParams.ScanDepth, _dataMgrTimeStamp,
                        0.0);
                    _vfusionParams.OrigoY = _inputProcessCache
                        .GetDirectValue(RecordParams.BeamOrigin, _dataMgrTimeStamp, DVector3D.Zero).Y;
                    // The trailing true argument is passed to GetDirectValue the same way for the
                    // linear-scan and TView flags.
                    _vfusionParams.LinearScan =
                        _modeRecord.GetDirectValue(RecordParams.IsLinearScan, false, true);
                    _vfusionParams.TView = _modeRecord.GetDirectValue(RecordParams.TView, false, true);
                    _vfusionParams.IsPlaneWave =
                        _modeRecord.GetParameter(RecordParams.IsPlaneWave, false);
                    _vfusionParams.Focus = 0;
                    _vfusionParams.OtvfStrategy = OTVFStrategy.Vibrato;

                    var focusVector = _modeRecord.GetParameter<double[]>(RecordParams.FocusVector, _dataMgrTimeStamp);
                    // Only the first focus entry is used; with no vector the focus stays 0.
                    if (focusVector != null && focusVector.Length > 0)
                    {
                        _vfusionParams.Focus = focusVector[0];
                    }

                    var sampleAngles = new List<double[]>();
                    double[] angles = null;
                    foreach (var frame in inputFrames)
                    {
                        // One sample-angle array is collected per input frame, in input order, and
                        // handed to init.
                        _modeRecord.TryGetParameter(frame.DataId, RecordParams.SampleAngles,
                            out angles, frame.FrameTime);
                        sampleAngles.Add(angles);
                    }

                    success = _vfuAlg.init(_vfusionParams,
                        _frameParm,
                        useStorageFrame,
                        _dataMgrTimeStamp,
                        lengths,
                        sampleAngles,
                        true);
                }

                // Saving follows init, so the algorithm's own parameters are written once it has
                // been set up.
                if (useStorageFrame)
                    SaveStateToDataManager();
            }

            // Checked on every frame, not only after init: an input whose size differs from the
            // one the algorithm was set up with skips combine and reports failure.
            if (inputGridSize.Samples != _vfusionParams.Width ||
                inputGridSize.Beams != _vfusionParams.Height)
            {
                Logger.WriteLineError(
                    $"{ProcessUnitName.Name}: VFusion VFU size mismatch  {inputGridSize.Samples} {inputGridSize.Beams} -- {_vfusionParams.Width} {_vfusionParams.Height}",
                    new object[]
                    {
                        inputGridSize.Samples, _vfusionParams.Width, inputGridSize.Beams, _vfusionParams.Height
                    });
                success = false;
            }

            if (success)
            {
                float rotationAngle;
                // Combines all active sub-frames into the output buffer; the rotation angle it
                // returns is not used here.
                _vfuAlg.combine(inputFramePtrs, outputFramePtr, _vfusionParams, _frameParm, out rotationAngle,
                    IntPtr.Zero);
                VerifyHeap(outputFrame, "VerifyHeap 19");
            }

            return success;
        }

        bool ReadStateFromDataManager()
        {
            // True when at least one of the three settings was found, and only those found are
            // applied.
            bool result = false;

            const ParamCategoryEnum category = ParamCategoryEnum.RenderCaptureIntent;

            bool isSmartFocus;
            if (_renderRecord.TryGetParameter(category, RecordParams.UseVFuSmartFocus,
                    out isSmartFocus))
            {
                result = true;
                _vfusionParams.isSmartFocus = isSmartFocus;
            }

            bool needleEnhanceOn;
            if (_renderRecord.TryGetParameter(category, RecordParams.NeedleEnhanceOn,
                    out needleEnhanceOn))
            {
                result = true;
                _vfusionParams.NeedleEnhanceOn = needleEnhanceOn;
            }

            double needleEnhanceAngle;
            if (_renderRecord.TryGetParameter(category, RecordParams.NeedleEnhanceAngle,
                    out needleEnhanceAngle))
            {
                result = true;
                _needleEnhanceAngle = needleEnhanceAngle;
            }

            return result;
        }

        /// <summary>
        /// Writes the fusion type to both the output cache and the render record, then the three
        /// render settings, then the algorithm's own parameters. ReadStateFromDataManager reads
        /// these settings back in cine.
        /// </summary>
        void SaveStateToDataManager()
        {
            _outputProcessCache.SetParameter(RecordParams.VFusionType, _vfuType);
            _renderRecord.SetParameter(RecordParams.VFusionType, _vfuType);

            _renderRecord.SetParameter(ParamCategoryEnum.RenderCaptureIntent, RecordParams.UseVFuSmartFocus,
                _vfusionParams.isSmartFocus);
            _renderRecord.SetParameter(ParamCategoryEnum.RenderCaptureIntent, RecordParams.NeedleEnhanceOn,
                _vfusionParams.NeedleEnhanceOn);
            _renderRecord.SetParameter(ParamCategoryEnum.RenderCaptureIntent, RecordParams.NeedleEnhanceAngle,
                _needleEnhanceAngle);
            _vfuAlg.SaveParamsToDM();
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dataModelBase,
            RecordParams paramName, object param)
        {
            ProcessMgr.ParamResult result = ProcessMgr.ParamResult.Success;
            switch (paramName)
            {
                case RecordParams.NeedleEnhanceOn:
                    _vfusionParams.NeedleEnhanceOn = (bool)param;
                    break;
                case RecordParams.NeedleEnhanceAngle:
                    // Commands give the angle in degrees and it is kept in radians; 30 becomes
                    // about 0.5236.
                    _needleEnhanceAngle = (double)param / 180.0 * Math.PI;
                    break;
                case RecordParams.UseVFuSmartFocus:
                    // Only a real toggle forces re-initialisation; repeating the same value leaves
                    // processing untouched.
                    if (_vfusionParams.isSmartFocus != (bool)param)
                    {
                        _vfusionParams.isSmartFocus = (bool)param;
                        _initProcessing = true;
                    }

                    break;
                default:
                    // Any other key is rejected without changing state.
                    result = ProcessMgr.ParamResult.InvalidKey;
                    break;
            }

            return result;
        }

        void UpdateProcParams()
        {
            string vfuTypeString = _vfuType;
            _vfuType = _record.GetParameter(ParamCategoryEnum.ProcessingCaptureIntent, RecordParams.VFusionType,
                string.Empty);
            if (string.IsNullOrEmpty(_vfuType))
            {
                // An empty or missing type falls back to the resource default, and then to
                // XreMean.
                _vfuType = ImagePPRes.GetValue("VFusionFilter", "VFusionType", "XreMean");
            }

            // The algorithm is rebuilt only when the type changes, so repeated calls keep the
            // existing instance.
            if (vfuTypeString != _vfuType)
            {
                _vfuAlg?.Dispose();
                if ("XreMean" == _vfuType ||
                    "MotionRegistrateMean" == _vfuType)
                {
                    _vfuAlg = CreateVFusionAlgorithm(_vfuType, ImagePPRes);
                }
                else
                {
                    _vfuAlg = null;
                    // Any type other than the two supported ones leaves no algorithm and throws.
                    throw new InvalidOperationException(ProcessUnitName.Name + ", VFusion.Param 1");
                }
            }
        }

        IVFusionAlgorithm CreateVFusionAlgorithm(string vfuType, ImagePP imagePPRes)
        {
            // On Windows this creates VFusionAlgorithm; on any other system it creates
            // VFusionAlgorithmNative, with the same arguments.
            if (ServiceManager.Os.IsWin())
            {
                return new VFusionAlgorithm(vfuType, imagePPRes, _outputProcessCache, _renderRecord);
            }
            else
                return new VFusionAlgorithmNative(vfuType, imagePPRes, _outputProcessCache, _renderRecord);
        }
    }
}
