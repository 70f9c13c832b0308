/*
 * Splits each packed input frame into several equal sub-frames, gives each a tilt and a rotation
 * offset from mode-record tables, and has a fusion algorithm combine them into one output frame.
 * Execute drives the path: when the grid size, the geometry flag or the configuration changes, it
 * rebuilds the tilt table and fusion level, then sets up a new output frame, fills the
 * per-sub-frame parameters and calls ProcessFrames. ProcessFrames reinitialises the algorithm only
 * when a rebuild or re-init was requested, and then calls combine. The _geometryChanged and
 * _initProcessing flags are how callbacks, Enable and parameter setters ask the next Execute to
 * reinitialise.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;
using Alsaren.ProcessUnits.DisplayLib.VFusionFilter;
using ImagePP = Alsaren.DataManager.Process.ImagePP;
using ParamResult = ProcessMgr.ParamResult;
using RunResult = ProcessMgr.RunResult;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    /// <summary>
    /// This class VFusionFilter splits each input frame into its OTVF sub-frames.
    /// It fuses the sub-frames together and outputs that result.
    /// </summary>
    public sealed class VFusionFilter4OTVFOld : Filter
    {
        /// <summary>
        /// Grid size of the frame that last triggered a rebuild; Enable resets it to zero so the
        /// first Execute always rebuilds.
        /// </summary>
        private        IVector3D _lastInputGridSize;

        /// <summary>
        /// Output grid is set equal to the input grid on each rebuild.
        /// </summary>
        private        IVector3D _outputGridSize;

        /// <summary>
        /// Shared parameter block passed by reference to the algorithm's init and combine; Width
        /// and Height are filled only during init.
        /// </summary>
        private        VFusionParameters _vfusionParams;

        /// <summary>
        /// Algorithm type name; UpdateProcParams compares old and new values to decide whether to
        /// recreate the algorithm, and DMC_FrameRate checks it for MotionRegistrateMean.
        /// </summary>
        private        string _vfuType;

        /// <summary>
        /// Requests an algorithm re-init on the next Execute without a geometry change;
        /// SetDmrParamImpl sets it and Execute clears it.
        /// </summary>
        private        bool _initProcessing;

        /// <summary>
        /// Selects the PView resource key in UpdateProcParams.
        /// </summary>
        private        bool _isPViewPresent;

        /// <summary>
        /// Input frame rate multiplied by the fusion level; the pending value is committed in
        /// ProcessFrames.
        /// </summary>
        private ProcessUnitParam<double> _frameRate;

        private bool _bFrameRateCB;

        /// <summary>
        /// Fusion algorithm created by UpdateProcParams and disposed in Dispose or when it is
        /// replaced.
        /// </summary>
        private IVFusionAlgorithm _vfuAlg;

        private TimeStamp _lastExecuteTime;

        private double _lastCopyFrameTime; 

        /// <summary>
        /// Per-sub-frame parameters, with a fixed capacity of MaxFramesVFU; entries at and above
        /// VFusionLevel are marked invalid by InitializeVFusionFrameAngles.
        /// </summary>
        private readonly VFusionFrameParam[] _frameParm = new VFusionFrameParam[MaxFramesVFU];

        /// <summary>
        /// Output frame owned by this filter; it is disposed before each replacement and on Disable
        /// or flush.
        /// </summary>
        private Frame _outputFrame;

        /// <summary>
        /// Angle copied into the parameters when needle enhancement is on; at zero it falls inside
        /// the 20 degree band, so the gain stays at -10.
        /// </summary>
        private readonly double _needleEnhanceAngle = 0.0;

        /// <summary>
        /// Capacity of _frameParm and of the input pointer array in ProcessFrames, so the fusion
        /// level must not exceed nine.
        /// </summary>
        internal const int MaxFramesVFU = 9;

        internal const int OTVFDefaultCount = 3;

        /// <summary>
        /// Flattened tilt table indexed by sub-frame count times the input DataId plus the
        /// sub-frame index.
        /// </summary>
        private List<double> _otvfTilts;

        /// <summary>
        /// Read once from resources and gates the step-by-step log lines in ProcessFrames.
        /// </summary>
        private bool _debugMe = ResourceManager.GetValue<bool>("DebugLog", "VFusionDebug", false);


        /// <summary>
        /// Copied into every active frame parameter on each Execute.
        /// </summary>
        public double VFusionAngle { get; set; }

        /// <summary>
        /// Registers the handled parameters and sets the geometry flag, so the first Execute builds
        /// the frame layout.
        /// </summary>
        public VFusionFilter4OTVFOld(ImagePP imagePp)
            : base(imagePp)
        {
            InitializeCommands();
            _initialized = false;
            ProcessUnitName = ProcessUnitNames.VFusionFilter;
            _outputSampleType = SampleTypeEnum.TDSynThByteBmode;
            _geometryChanged = true;
            _vfusionParams = new VFusionParameters {NeedleAdjustGain = -10.0};
            _lastInputGridSize = IVector3D.Zero;
            _isPViewPresent = false;
        }


        /// <summary>
        /// Clears the changed and valid flags on the active frame parameters, resets the frame-rate
        /// callback flag and the execute time, and releases the cached output frame.
        /// </summary>
        public override void Disable()
        {
            base.Disable();

            for (var i = 0; i < _vfusionParams.VFusionLevel; ++i)
            {
                _frameParm[i].ChangedFrame = false;
                _frameParm[i].ValidFrame   = false;
            }
            _bFrameRateCB       = false;
            _lastExecuteTime    = TimeStamp.ErrorTime;

            if (_outputFrame != null)
            {
                _outputFrame.Dispose();
                _outputFrame = null;
            }
        }

        /// <summary>
        /// Calls Disable before disposing the algorithm, so the output frame is released first.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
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

            switch (m.Description)
            {
                // Only a change of OTVF strategy is acted on here; other messages go to the base
                // class only.
                case UpdateIdEnum.OTVFStrategyChanged:
                    // Selecting a strategy other than the one last applied forces a rebuild so the
                    // algorithm is reinitialised with the new strategy.
                    if (_modeRecord.GetParameter(RecordParams.OTVFStrategySelector, OTVFStrategy.RotationError) != _vfusionParams.OtvfStrategy)
                    {
                        _geometryChanged = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Scales the input rate by the fusion level, so a 20 Hz input with three sub-frames gives
        /// 60. A changed rate forces a rebuild only for the MotionRegistrateMean type.
        /// </summary>
        protected override void DMC_FrameRate()
        {
            if (_inputProcessCache.TryGetParameter(ParamCategoryEnum.CurrentSettings, RecordParams.FrameRate, out double framerate))
            {
                _frameRate.New    = framerate * _vfusionParams.VFusionLevel;
                _bFrameRateCB     = true;
            }

            if (_frameRate.Changed() && "MotionRegistrateMean" == _vfuType)
                _geometryChanged     = true;
        }


        /// <summary>
        /// Dropping the cached output frame stops the next Execute from returning it as a
        /// time-stamp match.
        /// </summary>
        protected override void DMC_Flush(bool what)
        {
            base.DMC_Flush(what);
            if (_outputFrame != null)
            {
                _outputFrame.Dispose();
                _outputFrame = null;
            }
        }


        /// <summary>
        /// Enable frame processing and non-frame updates
        /// </summary>
        public override bool Enable()
        {
            // Zeroing the fusion level, size and reference index leaves the parameters empty until
            // the first Execute rebuilds them through InitializeVFusionFrameAngles.
            base.Enable();

            _initialized                     = false;
            _geometryChanged                 = true;

            _vfusionParams.ReferenceFrameIndex = 0;
            _vfusionParams.VFusionLevel        = 0;
            _vfusionParams.Width               = 0;
            _vfusionParams.Height              = 0;
            _vfusionParams.NeedleEnhanceOn     = false;

            _lastInputGridSize               = IVector3D.Zero;

            // Smart-focus state is read only when the render record has it; otherwise the previous
            // value stays.
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.ApplicationParams, RecordParams.SmartFocusEditingEnabled,out bool isSF))
            {
                _vfusionParams.isSmartFocus = isSF;
            }
    
            // Runs while VFusionLevel is still zero, so the algorithm is recreated only if the
            // type name differs from the last one chosen.
            UpdateProcParams();

            _initialized      = true;
            _initProcessing   = false; 
            _bFrameRateCB     = false;

            return true;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            // Repeated calls for the same time stamp and grid size return the cached frame without
            // fusing again.
            if (_outputFrame != null && _outputFrame.FrameTime == dmTimeStamp && _inputFrame.GridSize == _outputFrame.GridSize)
                return _outputFrame;

            var inputTimeStamp   = _inputFrame.FrameTime;
            var inputGridSize    = _inputFrame.GridSize;

            // ********** Check and create new output frame. here other dynamic parameters may be
            //            assigned. ***********
            bool configChanged, resolutionChanged;
            // PreExecute reports whether the configuration or resolution changed; only
            // configChanged is used below.
            var doRegistration = PreExecute(dmTimeStamp, out configChanged, out resolutionChanged, getInput);

            // A new grid size, a pending geometry flag or a configuration change rebuilds the
            // layout and keeps the geometry flag set, so ProcessFrames reinitialises the
            // algorithm.
            if ((_lastInputGridSize != inputGridSize ||_geometryChanged) || configChanged)
            {
                _lastInputGridSize = inputGridSize;
                Logger.ForceWriteLine("VFusion.GridSize OTVF({0})", _lastInputGridSize);
                _geometryChanged   = true;

                _outputGridSize       = inputGridSize;
                // Reloads the tilt table and sets VFusionLevel from the OTVF count.
                InitializeVFusionFrameAngles(inputTimeStamp);
            }

            // A new output frame is created on every call that misses the cache; a null result
            // aborts this Execute.
            if (_outputFrame != null)
                _outputFrame.Dispose();
            _outputFrame = SetupOutputFrame(inputTimeStamp, _outputGridSize, _outputSampleType);
            if(_outputFrame == null)
                return null;

            // Changed in geometry
            var inputDataChanged = _geometryChanged;
            // Needle gain is recalculated only on a rebuild or a requested re-init.
            if (_vfusionParams.NeedleEnhanceOn && (inputDataChanged || _initProcessing))
            {
                _vfusionParams.NeedleEnhanceAngle = _needleEnhanceAngle;

                // Above 20 degrees (about 0.349 rad), the gain drops by 45 dB per pi radians of
                // excess; for example, 0.5236 rad (30 degrees) gives -10 - 0.1745/pi*45 = -12.5.
                if (Math.Abs(_vfusionParams.NeedleEnhanceAngle) > 20*Math.PI/180)
                    _vfusionParams.NeedleAdjustGain = -10.0 - (Math.Abs(_vfusionParams.NeedleEnhanceAngle) - (20 * Math.PI / 180)) / Math.PI * 45;// Degree -  Radian 
                else
                    _vfusionParams.NeedleAdjustGain = -10.0;

            }

            var inputFrames         = new List<Frame>();
            var otvfOffset          = _modeRecord.GetParameter<double[]>(RecordParams.OTVFRotationOffsetAdjust, Array.Empty<double>(), inputTimeStamp);
            // The sub-frame count is read on every call; the fusion level is updated only on
            // rebuilds.
            var otvfCount           = _modeRecord.GetParameter<int>(RecordParams.OTVFCount, OTVFDefaultCount, inputTimeStamp);
            // Each sub-frame takes an equal share of the allocated input; with three sub-frames
            // and an allocated size of 3000, sub-frame i starts 1000*i past the input pointer.
            var otvfFrameCount      = _inputFrame.AllocatedSize() / otvfCount;

            for (int i = 0; i < otvfCount; i++)
            {
                // Every sub-frame reuses the input grid size, vector increment, sample size and
                // time stamp, and differs only in its start pointer.
                var otvfFrame = Frame.CreateFrame(_inputFrame.FramePtr() + i * otvfFrameCount,
                    _inputFrame.GridSize, _inputFrame.VectorIncrement, _inputFrame.SampleSize,
                    _inputFrame.FrameTime, null);
                inputFrames.Add(otvfFrame);
            }

            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                _frameParm[i].ValidFrame = true;
                var timeStamp            = (TimeStamp)inputFrames[i].FrameTime;
                _frameParm[i].ChangedFrame = true;
                _frameParm[i].FrameTime    = (double)timeStamp;
                // With three sub-frames and DataId 2, sub-frame 1 takes tilt entry 3*2+1 = 7, so
                // the table needs an entry for every DataId.
                _frameParm[i].FrameTilt    = _otvfTilts[otvfCount * _inputFrame.DataId + i];
                _frameParm[i].VFusionAngle = VFusionAngle;
                // The offset table wraps by modulo, so a short table repeats its entries; an empty
                // table gives no offset.
                _frameParm[i].FrameOffSet  = otvfOffset.Length > 0 ? otvfOffset[(otvfCount * _inputFrame.DataId + i) % otvfOffset.Length] : 0.0;
            }

            // If geometry changed then we are doing a complete update. Otherwise we're 
            // coming in over and over for e.g. flow etc
            var success = ProcessFrames(inputDataChanged || _initProcessing, 
                    inputGridSize, inputFrames, _outputFrame);

            // Both flags are cleared even when processing failed, so later calls only run combine
            // unless a change sets them again.
            _initProcessing    = false;
            _geometryChanged   = false;
            _lastExecuteTime   = _outputFrame.FrameTime;

            // On failure the frame is dropped and null is returned, so no partly fused image
            // leaves the filter.
            if (!success)
            {
                _outputFrame.Dispose();
                _outputFrame = null;
            }
            return _outputFrame;
        }

        /// <summary>
        ///  Set the Left, Right angle for each frame. Applies to the OTVF prototype
        /// </summary>
        private void InitializeVFusionFrameAngles(TimeStamp timeStamp)
        {
            // Entries beyond the fusion level are reset with tilt 2*pi, time -1 and both flags
            // false.
            var otvfTilt    = _modeRecord.GetParameter<double[]>(RecordParams.OTVFRotationTilt, Array.Empty<double>(), timeStamp);
            var otvfOffset  = _modeRecord.GetParameter<double[]>(RecordParams.OTVFRotationOffsetAdjust, Array.Empty<double>(), timeStamp);

            _otvfTilts = new List<double>();

            foreach (double ot in otvfTilt)
            {
                _otvfTilts.Add(ot);
            }

            _vfusionParams.ReferenceFrameIndex = 0;
            _vfusionParams.VFusionLevel        = _modeRecord.GetParameter(RecordParams.OTVFCount, OTVFDefaultCount, timeStamp);

            for (int i = _vfusionParams.VFusionLevel; i < _frameParm.Length; i++)
            {
                _frameParm[i].VFusionAngle = 0;
                _frameParm[i].FrameTilt = 2 * Math.PI;
                _frameParm[i].ChangedFrame = false;
                _frameParm[i].ValidFrame = false;
                _frameParm[i].FrameTime = -1;
            }
        }

        /// <summary>
        /// No parameters are served from this filter.
        /// </summary>
        protected override ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;

            return ParamResult.NotHandled;
        }

        /// <summary>
        /// Builds one row per sub-frame with Height entries, each set to totalLength, which marks
        /// every beam valid over the full width; it always returns true.
        /// </summary>
        private bool GetValidLenghts(IList<Frame> frames, int totalLength, out List<int[]> lengths)
        {
            lengths = new List<int[]>();

            for (var i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                var valid = new int[_vfusionParams.Height];
                lengths.Add(valid);
                for (int j = 0; j < _vfusionParams.Height; j++)
                {
                    valid[j] = totalLength;
                }
            }

            return true;
        }

        /// <summary>
        /// Registers the four record parameters this filter accepts through the command table.
        /// </summary>
        private void InitializeCommands()
        {
            CommandEntries.AddRange(new[]
            {
                DataMgrHelper.Make<bool>(RecordParams.Inited),
                DataMgrHelper.Make<double>(RecordParams.VFusionFrameRate),
                DataMgrHelper.Make<double>(RecordParams.VFusionAngle),
                DataMgrHelper.Make<bool>(RecordParams.SmartFocusEditingEnabled),
            });
        }




        /// <summary>
        /// Sets up the algorithm when initProcessing is true, checks the input size against the
        /// stored width and height, and fuses the sub-frames into the output buffer.
        /// </summary>
        private bool ProcessFrames(bool initProcessing, 
            IVector3D inputGridSize, List<Frame> inputFrames, Frame outputFrame)
        {
            var ptrOut = outputFrame.FramePtr();

            // Only the first VFusionLevel slots are filled; the rest stay IntPtr.Zero.
            var ptrIns = new IntPtr[MaxFramesVFU];
            for (var i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                ptrIns[i] = inputFrames[i].FramePtr();
            }

            // Commits the frame rate that DMC_FrameRate staged.
            if (_frameRate.Changed())
            {
                _frameRate.DoTransaction();
            }

            // Check if someone is continuously calling process. In this case (cine mode)
            // we don't want to spend time to reset the state for e.g. sentinel.
            _vfusionParams.Cine = RunModeEnum.Review == _runMode || RunModeEnum.Run == _runMode;
            var success = true;

            // Size, depth, scan mode, strategy and focus are loaded here only, so these values
            // stay fixed between re-inits.
            if (initProcessing) // geometry or FT mode transitions change algorithm state, trigger vfu tracking,
            {
                var endTime     = CpuClock.Current;
                var outputSize  = outputFrame.GridSize;
                // Width is the sample count and Height the beam count; the size check below
                // compares against these.
                _vfusionParams.Width       = inputGridSize.Samples;
                _vfusionParams.Height      = inputGridSize.Beams;
                _vfusionParams.OutputWidth = outputSize.Samples;
                // Live acquisition tracks motion; in Review or Run mode the state is read from the
                // record instead, and tracking falls back on when no smart-focus parameter is
                // found.
                var physicalMotionTracking = !_vfusionParams.Cine; // Cine, Review, running file etc
                if (!physicalMotionTracking)
                {
                    var success2 = ReadStateFromDataManager();
                    if (!success2)
                    {
                        physicalMotionTracking = true;
                    }
                }

                Logger.ForceWriteLineIf(_debugMe, "VFusion-1");

                success = GetValidLenghts(inputFrames, _vfusionParams.Width, out var valid);
                if (success)
                {
                    _vfusionParams.DepthStart = _inputProcessCache.GetDirectValue(RecordParams.DepthStart, _dataMgrTimeStamp, 0.0);
                    _vfusionParams.DepthEnd   = _modeRecord.GetDirectValue(RecordParams.DepthAtDisplayBoundary, _dataMgrTimeStamp, 0.0);
                    _vfusionParams.OrigoY     = _inputProcessCache.GetDirectValue(RecordParams.FOVOrigo, _dataMgrTimeStamp, DVector3D.Zero).Y;
                    _vfusionParams.LinearScan = _modeRecord.GetDirectValue(RecordParams.LinearScanMode, false);
                    _vfusionParams.TView      = _modeRecord.GetDirectValue(RecordParams.TissueViewActive, false);

                    _vfusionParams.IsPlaneWave = _modeRecord.GetParameter(RecordParams.PlaneWaveSound, false);

                    _vfusionParams.Focus         = 0;
                    // The strategy stored here is what the OTVFStrategyChanged callback compares
                    // against.
                    _vfusionParams.OtvfStrategy = _modeRecord.GetParameter(RecordParams.OTVFStrategySelector, OTVFStrategy.RotationError);

                    // The first focus depth is used when present; otherwise Focus stays 0.
                    var focalPoint = _modeRecord.GetParameter<double[]>(RecordParams.FocusDepth, _dataMgrTimeStamp);
                    if (focalPoint != null && focalPoint.Length > 0)
                    {
                        _vfusionParams.Focus = focalPoint[0];
                    }

                    var rotationOffsetAdjust = _modeRecord.GetDirectValue(RecordParams.RotationOffsetAdjust, _dataMgrTimeStamp,
                        Array.Empty<double>());
                    Logger.ForceWriteLineIf(_debugMe, "VFusion-2");
                    // The rotation offset array is passed as a single-entry list, and the tracking
                    // result is saved only when motion tracking is on.
                    success = _vfuAlg.init(_vfusionParams, _frameParm, 
                                    physicalMotionTracking, _dataMgrTimeStamp, valid,
                                    new List<double[]>(){rotationOffsetAdjust}, true);
                    if(physicalMotionTracking)
                        _vfuAlg.SaveOtvfParam();
                    Logger.ForceWriteLineIf(_debugMe, "VFusion-3");
                }
            }
             
            // Also catches calls without a re-init; for example, after Enable, Width is 0 until
            // init runs, so any input fails here.
            if (inputGridSize.Samples != _vfusionParams.Width || inputGridSize.Beams != _vfusionParams.Height)
            {
                Logger.WriteLineError("VFusion VFU size mismatch  {0} {1} -- {2} {3}",
                    inputGridSize.Samples, _vfusionParams.Width, inputGridSize.Beams, _vfusionParams.Height);
                success = false;
            }

            if (success)
            {
                // Times combine in milliseconds and reports the time only when a runtime
                // performance service is registered.
                var endTime = CpuClock.Current;
                var service = ServiceManager.Instance.GetService<IRuntimePerformance>();

                _vfuAlg.combine(ptrIns, ptrOut, _vfusionParams, _frameParm, out var averageFrameRate, IntPtr.Zero);

                service?.Report("VFusionFilter/OTVFcombine",
                    (CpuClock.Current - endTime) * 1000, saveToFile: true);

                VerifyHeap(outputFrame, "VerifyHeap 19");
            }

            return success;
        }
        /// <summary>
        /// Returns true only when the render record holds the smart-focus parameter, and copies its
        /// value into the fusion parameters.
        /// </summary>
        private bool ReadStateFromDataManager()
        {
            var readState    = false;
            var actionResult = RunResult.NoAction;
            var category     = ParamCategoryEnum.ApplicationParams;

            // Smart Focus Enable (QLR/SSGSF)
            if (_renderRecord.TryGetParameter(category, RecordParams.SmartFocusEditingEnabled, out bool sfEnabled))
            {
                readState               = true;
                _vfusionParams.isSmartFocus = sfEnabled;
            }

            return readState;
        }
        /// <summary>
        /// A changed smart-focus value requests a re-init and returns NoAction, the same as an
        /// unchanged value; any other parameter returns DoUpdate.
        /// </summary>
        protected override ParamResult SetDmrParamImpl(DataModelBase dataModelBase, RecordParams paramName, object param)
        {
            var actionResult = ParamResult.NoAction;

            switch (paramName)
            {
                case RecordParams.SmartFocusEditingEnabled:
                    if (_vfusionParams.isSmartFocus != (bool)param)
                    {
                        _vfusionParams.isSmartFocus = (bool)param;
                        _initProcessing = true;
                    }
                    break;

                default:
                    actionResult = ParamResult.DoUpdate;
                    break;
            }

            return actionResult;
        }

        /// <summary>
        /// The type comes from the PView resource when PView is present; otherwise it comes from
        /// the record, falling back to the XreMean resource default when empty. A fusion level of
        /// one always recreates the algorithm, and other levels recreate it only on a type change,
        /// accepting only XreMean or MotionRegistrateMean and throwing for anything else.
        /// </summary>
        private void UpdateProcParams()
        {
            var algoType = _vfuType;
            // by default we use Pview VFU algorithm which is scan-line weighted avearge, in order to smoothen the Line noise, but old field VFU algorithm ,Xreduce
            //  gain more information from frames,presents more consistent temporal smooth without flickering, but until it can be verified not effect acquiring real-time target,we don't switch to that. 
            if (_isPViewPresent)
            {
                _vfuType = ImagePPRes.GetValue("VFusionFilter", "VFusionTypeForPView", "MotionRegistrateMean");
            }

            else
            {
                _vfuType = _record.GetParameter<string>(ParamCategoryEnum.CurrentSettings, RecordParams.VFusionType);
                if (string.IsNullOrEmpty(_vfuType))
                    _vfuType = ImagePPRes.GetValue("VFusionFilter", "VFusionType", "XreMean");
            }
            // for OTVF, there is only one frame(proud machine or OTVF) or three frames
            if (_vfusionParams.VFusionLevel == 1)
            {
                _vfuAlg?.Dispose();

                _vfuAlg = CreateVFusionAlgorithm(_vfuType, ImagePPRes);
            }
            else
            {
                // Just wasting time to dispose and make a new object
                if (algoType != _vfuType)
                {
                    _vfuAlg?.Dispose();

                    if ("XreMean" == _vfuType || "MotionRegistrateMean" == _vfuType)
                    {
                        _vfuAlg = CreateVFusionAlgorithm(_vfuType, ImagePPRes);
                    }
                    else
                    {
                        _vfuAlg = null;
                        throw new InvalidOperationException("VFusion.Param 1");
                    }
                }
            }
        }

        /// <summary>
        /// Windows gets the managed implementation and other systems get the native one; both
        /// receive the same type, resources and records.
        /// </summary>
        private IVFusionAlgorithm CreateVFusionAlgorithm(string vfuType, ImagePP imagePPRes)
        {
            if (ServiceManager.Os.IsWin())
            {
                return new VFusionAlgorithm(vfuType, imagePPRes, _outputProcessCache, _renderRecord);
            }
            return new VFusionAlgorithmNative(vfuType, imagePPRes, _outputProcessCache, _renderRecord);
        }

        /// <summary>
        /// Resetting the execute time marks that no frame has been produced in the new run mode.
        /// </summary>
        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);
            _lastExecuteTime = TimeStamp.ErrorTime;
        }
    }
}
