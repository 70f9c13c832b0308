/*
 * Fuses several input frames, each taken from a different input data id and steering tilt, into
 * one output frame, and keeps the fusion settings in step with the data manager. Enable reads the
 * angle slots, sets the fusion level from how many input ids carry an angle, loads needle settings
 * and creates the fusion algorithm, so it must run before Execute. Each Execute call works under
 * _mutex: it refreshes the slots when the geometry, frame rate or algorithm changed, then collects
 * one frame per slot by walking the neighbours of the current input frame and passing each through
 * the sub-chain. It then sizes the output grid and either copies one frame or hands the frame
 * pointers to the algorithm's combine. The shared state is the per-slot arrays _frameParm and
 * DataIds, _vfusionParams, and the flags _geometryChanged and _initProcessing, which carry a
 * pending re-initialisation from one call to the next. User settings arrive through
 * SetDmrParamImpl and are written back by SaveStateToDataManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.UserMessage;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.API;
using Alsaren.Infrastructure;
using Alsaren.MathLib;
using Alsaren.Infrastructure.Collections;
using Alsaren.Utilities;
using Alsaren.ProcessUnits.DisplayLib.Exceptions;
using Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter;
using Alsaren.ProcessUnits.DisplayLib.SmoothFilter;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    /// <summary>
    /// This filter will integrate multiple input frames into one by using registration parameters.
    /// 
    /// When frame rate is full possible, this filter should work @ full frame rate.
    /// The value of output frame data, is equal to the last one of VFusion Level frames.
    /// 
    /// The estimated frame rate will be @ (Max frame rate - VFusionLevel + 1).
    /// </summary>
    public sealed class VFusionFilterImpl : Filter
    {
        /// <summary>
        /// Capacity of the per-slot arrays _frameParm, DataIds and the pointer array in
        /// ProcessFrames; only the first VFusionLevel entries are active, and the level must fit
        /// within this count.
        /// </summary>
        internal const int MaxFramesVFU = 9;
        /// <summary>
        /// Per-slot state (tilt, frame time, valid and changed flags, phase offset) that
        /// InitializeVFusionFrameAngles and InitializeInputFrames fill and that is passed whole to
        /// the algorithm's init and combine.
        /// </summary>
        private readonly VFusionFrameParam[] _frameParm = new VFusionFrameParam[MaxFramesVFU];
        /// <summary>
        /// Grid of the first gathered input frame at the last Execute; when it differs, Execute
        /// recomputes the output grid. The constructor and Enable reset it to Zero so that the
        /// first frame always triggers that recomputation.
        /// </summary>
        private IVector3D _lastInputGridSize;
        /// <summary>
        /// Input grid after ChangeGridSize has rescaled its sample count; it stays Zero until the
        /// first computation, which Execute uses in Cine mode to decide on the plain copy.
        /// </summary>
        private IVector3D _outputGridSize;
        private VFusionParameters _vfusionParams;
        /// <summary>
        /// Needle angles in radians: SetDmrParamImpl converts incoming degrees, and Execute copies
        /// them into _vfusionParams only on a call that re-initialises processing.
        /// </summary>
        private double _needleEnhanceAngle;
        private double _curveneedleEnhanceAngle;
        /// <summary>
        /// Set in Execute when the convex-probe angle differs from the linear needle angle by more
        /// than 1e-5; while it is true, ReadStateFromDataManager leaves _curveneedleEnhanceAngle
        /// alone.
        /// </summary>
        private bool _curveneedleChanged;
        private double _needleEnhanceV2Angle;
        /// <summary>
        /// Algorithm type name chosen by UpdateProcParams; a change of name makes it dispose and
        /// recreate _vfuAlg, and the name is written back by SaveStateToDataManager.
        /// </summary>
        private string _vfuType;
        // Flag indicating if we need to re-initialize the processing on next iteration.
        private bool _initProcessing;
        /// <summary>
        /// Selects which resource key UpdateProcParams reads for the algorithm type; the
        /// constructor sets it to false.
        /// </summary>
        private bool _isPViewPresent;

        // Process unit parameters to figure out when we can start recalculation.
        private ProcessUnitParam<double> _frameRate;
        /// <summary>
        /// Raised by DMC_FrameRate when a new maximum frame rate arrives and cleared by Execute
        /// once the angle slots have been rebuilt.
        /// </summary>
        private bool _bFrameRateCB;

        /// <summary>
        /// Fusion algorithm created by UpdateProcParams and used in ProcessFrames,
        /// ProcessConvexNeedleFrame and SaveStateToDataManager; Dispose releases it.
        /// </summary>
        private IVFusionAlgorithm _vfuAlg;
        private readonly bool _debugMe = ResourceManager.GetValue("DebugLog", "VFusionDebug", false);
        /// <summary>
        /// Time of the last output frame Execute produced, whether or not processing succeeded;
        /// Disable and SetRunMode reset it to ErrorTime.
        /// </summary>
        private TimeStamp _lastExecuteTime;
        private bool _dumpFrame = false;
        /// <summary>
        /// Frame time last placed in slot n of the VFUIndex pairing in InitializeInputFrames; a
        /// repeat of this time at slot 0 makes the two slots swap.
        /// </summary>
        private double _lastCopyFrameTime;
        private int _near_field_supression_number;
        /// <summary>
        /// When true, a slot counts as changed only if its frame time moved; otherwise every slot
        /// is marked changed on every call.
        /// </summary>
        private bool _isMotionMethod;
        /// <summary>
        /// True unless the mode is a linear scan or TView; it selects the curved-needle angle
        /// handling in Execute.
        /// </summary>
        private bool isConvexProbe;
        private bool _in3D = false;
        /// <summary>
        /// OTVF strategy read in Enable; FreeHand raises the process level of the frames that are
        /// found, and any value other than Off makes the first focus depth feed the algorithm.
        /// </summary>
        private OTVFStrategy _otvfStrategy;
        /// <summary>
        /// Data id to search for in each slot; unused slots hold Byte.MaxValue (255), and in
        /// VFusionV2 products the slot index itself is used.
        /// </summary>
        public int[] DataIds { get; private set; }
        /// <summary>
        /// Set true only when PreExecute rejects the frame in the current Execute call; every other
        /// path leaves it false.
        /// </summary>
        public bool IgnoreOnDuplicate { get; private set; }

        /// <summary>
        /// Registers the accepted commands, sets the defaults, and builds the sub-chain in a fixed
        /// order: the interpolation processor at process level 1, then the smooth filter.
        /// FindSpecificAngleFrame runs every found frame through both filters in that order.
        /// </summary>
        public VFusionFilterImpl(ImagePP imagePp) : base(imagePp)
        {
            InitializeCommands();
            _initialized = false;
            ProcessUnitName = ProcessUnitNames.VFusionFilter;
            _outputSampleType = SampleTypeEnum.InternalCompounded;
            _geometryChanged = true;
            // The starting needle gain of -10 is the same base value that Execute's gain formula
            // uses.
            _vfusionParams = new VFusionParameters {NeedleAdjustGain = -10.0};
            _lastInputGridSize = IVector3D.Zero;
            _isPViewPresent = false;
            // The method resource defaults to "Mean", so motion-based change tracking is on only
            // when the resource says "Motion".
            _isMotionMethod = "Motion" == ImagePPRes.GetValue("VFusionFilter", "VFusionMethod", "Mean");
            DataIds = new int[MaxFramesVFU];
            // Initialize sub filters of this processing unit.
            var useFilters = (NotificationList<Filter>)Subchain;
            var filter = new VFusionInterpFProcessorImpl(ImagePPRes);
            filter.SetProcessorParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
            useFilters.Add(filter);
            useFilters.Add(new VFusionSmoothFilterImpl(imagePp));
        }


        /// <summary>
        /// Scales the sample count of the output grid: by the ratio of the input and output depth
        /// ranges when all three depth parameters exist, otherwise by the cosine of the widest
        /// active tilt. The time argument is not read.
        /// </summary>
        protected override bool ChangeGridSize(ref IVector3D gridSize, double time)
        {
            int samples;
            if (_inputProcessCache.TryGetParameter(RecordParams.DepthStart, out double depthStart, _dataMgrTimeStamp) &&
                _inputProcessCache.TryGetParameter(RecordParams.DepthEnd, out double depthEnd, _dataMgrTimeStamp) &&
                _inputProcessCache.TryGetParameter(RecordParams.OutDepthStart, out double outDepthEnd, _dataMgrTimeStamp))
            {
                // Input depth range over output depth range, the output measured from
                // OutDepthStart. Example:
                // depthStart 10, depthEnd 50, OutDepthStart 0 gives scale 0.8, so 200 samples
                // become 250. If depthEnd equals OutDepthStart the divisor is zero.
                double scale = (depthEnd - depthStart) / (depthEnd - outDepthEnd);
                samples = (Int32)((Double)gridSize.Samples / scale);
            }
            else
            {
                // With no depth parameters, the widest steering tilt (in radians) sets the size.
                // Only the active slots up to VFusionLevel are considered, so unused slots never
                // affect the grid.
                double radians = _frameParm.Take(_vfusionParams.VFusionLevel).Select(x => Math.Abs(x.FrameTilt)).DefaultIfEmpty(0).Max();
                // Example: active tilts of -0.2, 0 and 0.2 radians give cos(0.2) ≈ 0.980, so 200
                // samples become 196. At level 0 the empty set defaults to 0, cos(0) is 1, and the
                // size is left unchanged.
                samples = (Int32)(gridSize.Samples * Math.Cos(radians));
            }
            // The grid is modified and true is returned only when the new count is non-zero and
            // differs from the old one; a zero or equal result leaves gridSize as it was and
            // returns false.
            if (samples != 0 && samples != gridSize.Samples)
            {
                gridSize.Samples = samples;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the valid and changed flags of the active slots (slots past the level were
        /// cleared when the angles were read) and drops any pending frame-rate refresh.
        /// </summary>
        public sealed override void Disable()
        {
            base.Disable();
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                _frameParm[i].ChangedFrame = false;
                _frameParm[i].ValidFrame = false;
            }
            _bFrameRateCB = false;
            _lastExecuteTime = TimeStamp.ErrorTime ;
        }

        /// <summary>
        /// Disable and the algorithm's disposal run only on an explicit dispose, after the base
        /// class has done its own part.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (!disposeMe) return;
            Disable();
            _vfuAlg?.Dispose();
        }

        /// <summary>
        /// Reacts only to OTVFMode messages; any non-zero strategy marks the geometry as changed,
        /// so the next Execute recomputes the grid and re-initialises the algorithm.
        /// </summary>
        protected override void CallbacksFromInterval(DataManageMessage m)
        {
            base.CallbacksFromInterval(m);
            if (m.Description != UpdateIdEnum.OTVFMode) return;
            if ((int)_modeRecord.GetParameter<OTVFStrategy>(RecordParams.OTVFStrategy) != 0)
            { 
                _geometryChanged = true;
            }
        }

        /// <summary>
        /// Stores the maximum input frame rate multiplied by the fusion level; for example, 20
        /// frames per second at level 3 gives 60. It flags the rate so that Execute rebuilds the
        /// angle slots.
        /// </summary>
        protected sealed override void DMC_FrameRate()
        {
            if (_inputProcessCache.TryGetParameter(default(ParamCategoryEnum), RecordParams.FrameRateMax, out double newFrameRate))
            {
                double mf = newFrameRate * _vfusionParams.VFusionLevel;
                _frameRate.New = mf;
                _bFrameRateCB = true;
            }
            // Only the MotionRegistrateMean type treats a changed rate as a geometry change, which
            // also forces re-initialisation.
            if (_frameRate.Changed() && "MotionRegistrateMean" == _vfuType)
                _geometryChanged = true;
        }

        /// <summary>
        /// The order matters: sub-filters and options are set up before base.Enable, then the
        /// parameters are reset, the slots and level are read, stored render settings override the
        /// defaults, and finally UpdateProcParams creates the algorithm for the new level.
        /// </summary>
        public override bool Enable()
        {
            _in3D = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.In3D);
            
            if (ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.FrameProcessing))
            {
                // When frame processing is requested but FrameProcessing() fails, the unit stays
                // disabled and base.Enable is never reached.
                if (!FrameProcessing())
                    return false;
            }
           
            _otvfStrategy = _modeRecord.GetParameter<OTVFStrategy>(RecordParams.OTVFStrategy);
            
            // Initialize sub filters of this processing unit.
            InitSubFilters(Subchain);
            // This unit works at process level 2, while the interpolation sub-filter was given
            // level 1 in the constructor.
            SetProcessorParam(ProcessorCmdEnum.ProcessLevel, (byte)2);

            if (_in3D)
            {
                // In 3D mode each sub-filter receives the same link options and frame processing
                // flag as this unit.
                foreach (var v in Subchain)
                {
                    v.SetLinkOptions(ProcessUnitOptions);
                    v.SetProcessorParam(ProcessorCmdEnum.FrameProcessing, (bool)FrameProcessing());
                }
            }
            

            // base.Enable() cannot be performed at any time - it may access items created here
            base.Enable();

            _initialized = false;
            _geometryChanged = true;
            // Width and Height start at zero and are filled on the first re-initialising call;
            // until then ProcessFrames' size check fails.
            _vfusionParams.ReferenceFrameIndex = 0;
            _vfusionParams.VFusionLevel = 0;
            _vfusionParams.Width = 0;
            _vfusionParams.Height = 0;

            // Default needle angle in radians for both needle versions; Execute replaces it from
            // the fields whenever it re-initialises with enhancement on.
            _vfusionParams.NeedleEnhanceAngle = 0.436332312998582436;
            _vfusionParams.NeedleEnhanceOn = false;

            _vfusionParams.NeedleEnhanceV2Angle = 0.436332312998582436;
            _vfusionParams.NeedleEnhanceV2On = false;
            _vfusionParams._needleGain = 0.75;
            _lastInputGridSize = IVector3D.Zero;

            // updateLevel true makes the fusion level equal the number of input ids that carry an
            // angle, replacing the zero set just above.
            InitializeVFusionFrameAngles(true);

            // Values already stored in the render record override the defaults here, so settings
            // that were set before a disable survive a re-enable.
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.SmartFocus, out bool smartfocus))
            {
                _vfusionParams.isSmartFocus = smartfocus;
            }

            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NiddleEnhanceOn, out bool  niddleEnhanceOn))
            {
                _vfusionParams.NeedleEnhanceOn = niddleEnhanceOn;
            }
            // The angle goes into a field, not into _vfusionParams; Execute copies it across on a
            // re-initialising call.
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NeedleEnhanceAngle, out double  angle))
            {
                _needleEnhanceAngle = angle;
            }

            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.IsUseAfterConvexNeedle, out bool  volumeNeedleEnhanceOn))
            {
                _vfusionParams.IsUseAfterConvexNeedle = volumeNeedleEnhanceOn;
            }
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.VolumeNeedleEnhanceAngle, out double  volumeAngle))
            {
                _curveneedleEnhanceAngle = volumeAngle;
            }
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NiddleEnhanceGain, out double  gain))
            {
                _vfusionParams._needleGain = gain;
            }
            // A probe counts as convex when neither linear scan nor TView is set.
            isConvexProbe = !_modeRecord.GetDirectValue(RecordParams.LinearScan, false) && !_modeRecord.GetDirectValue(RecordParams.TView, false);
            _vfusionParams.ConvexProbe = isConvexProbe;

            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.IsNeedleDetectionV2On, out bool  niddleEnhanceonV2))
            {
                _vfusionParams.NeedleEnhanceV2On = niddleEnhanceonV2;
            }
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NeedleEnhanceAngleV2, out double  angleV2))
            {
                _needleEnhanceV2Angle = angleV2;
            }

            // Tuning values come from resources with defaults of 5, -0.85 and 85.
            _vfusionParams.FilterTimes = (int)ImagePPRes.GetValue("VFusionFilter", "FilterTimes", 5);
            _vfusionParams.FilterMethod = (double)ImagePPRes.GetValue("VFusionFilter", "FilterMethod", -0.85);
            _vfusionParams.EdgeThreshold = (int)ImagePPRes.GetValue("VFusionFilter", "EdgeThreshold", 85);

            _vfusionParams.NeedleEnhanceV2AngleCount = (int)ImagePPRes.GetValue("VFusionFilter", "NeedleEnhanceV2AngleCount", 6);
            // An index or default angle left at zero is replaced from resources in Execute the
            // next time V2 enhancement re-initialises.
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NeedleEnhanceV2AngleIndex, out int  angleV2Index))
                _vfusionParams.NeedleEnhanceV2AngleIndex = angleV2Index;
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NeedleEnhanceV2DefaultAngle, out double  DefaultAngle))
                _vfusionParams.NeedleEnhanceV2DefaultAngle = DefaultAngle;

            // Runs after the level is known, because a level of 1 always recreates the algorithm
            // while other levels recreate it only when the type changes.
            UpdateProcParams();
            _initialized = true;
            // Pending re-initialisation is cleared because _geometryChanged is already true, which
            // forces it on the first Execute.
            _initProcessing = false;
            _bFrameRateCB = false;
            return true;
        }

        protected sealed override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            // Reset each call; it becomes true only when PreExecute rejects the frame.
            IgnoreOnDuplicate = false;
             List<Frame> inputFrames; 
            var logger = ServiceManager.Instance.GetService<IRuntimePerformance>();
            // This local is always false, so the numbered trace lines in Execute never print,
            // whatever _debugMe holds.
            bool debugMe = false;
            bool vFuAlgRenewed;
            bool updateBySaveState;
            bool convexneedleEnhance = false;
            // Prepare input and output buffers.
            // We lock here when we are synchronized with the calculation of VFusion frame parameters. We want to make sure that we do VFusion operation just after the parameters have been updated.
            lock (_mutex)
            {
                Logger.ForceWriteLineIf(debugMe, "VFusion2-1");
                // PreExecute also reports whether the algorithm was renewed and whether the state
                // should be saved; both feed the re-initialisation decision below.
                var frameExecAble = PreExecute(dmTimeStamp, out vFuAlgRenewed, out updateBySaveState, getInput, false);
                if (!frameExecAble)
                {
                    IgnoreOnDuplicate = true;
                    return null;
                }
                Logger.ForceWriteLineIf(debugMe, "VFusion2-2");
                // The curved-needle path is taken when needle enhancement, a convex probe and
                // IsUseAfterConvexNeedle are all on and the current frame's DataId is the last
                // slot index or the middle one. At level 5 that is DataId 4 or 2, and the frame's
                // own SAngle becomes the needle angle.
                if (_vfusionParams.NeedleEnhanceOn && isConvexProbe && _vfusionParams.IsUseAfterConvexNeedle)
                {
                    if (_inputFrame != null && (_inputFrame.DataId == _vfusionParams.VFusionLevel - 1
                        || _inputFrame.DataId == _vfusionParams.VFusionLevel / 2))
                    {
                        convexneedleEnhance = true;
                        _vfusionParams.NeedleEnhanceAngle = _inputFrame.SAngle;
                        _curveneedleEnhanceAngle = _inputFrame.SAngle;
                    }
                }
                else
                {
                    // Outside the curved-needle case the stored convex-needle frames are reset.
                    _modeRecord.ResetConvexNeedleFrameDictionary();
                }

                if (updateBySaveState)
                    SaveStateToDataManager();
                
                Logger.ForceWriteLineIf(debugMe, "VFusion2-3");
                // With updateLevel false, a change in the number of angled ids throws
                // InvalidOperationException out of Execute; the lock statement releases the mutex.
                if (_geometryChanged || _bFrameRateCB || vFuAlgRenewed)
                {
                    _bFrameRateCB = false;
                    InitializeVFusionFrameAngles(false);
                }

                Logger.ForceWriteLineIf(debugMe, "VFusion2-4");
                inputFrames = InitializeInputFrames();
                Logger.ForceWriteLineIf(debugMe, "VFusion2-5");
                // When any slot has no frame, the call returns null without clearing
                // _geometryChanged or _initProcessing, so the next call still re-initialises.
                if (inputFrames == null || inputFrames.Count == 0)
                    return null;
            }


            var bypassGridBug = false;
            // The plain copy is chosen only in Cine mode before any output grid exists, and only
            // when LiveGridSize equals 1.
            if (RunModeEnum.Cine == _runMode && _outputGridSize == IVector3D.Zero)
            {
                if (_inputProcessCache.TryGetParameter(RecordParams.LiveGridSize, out object lgs))
                {
                    bypassGridBug = 1 == (int)lgs;
                }
            }

            // Do we need to re-initialize algorithm? -> input/output grid changed
            var inputGridSize = inputFrames[0].GridSize;
            var frameBaseTime = _inputFrame.FrameTime;
            // Setting _geometryChanged here makes initProcessing true below, so the algorithm is
            // re-initialised with the new sizes.
            if (_lastInputGridSize != inputGridSize || _geometryChanged)
            {
                _lastInputGridSize = inputGridSize;
                Logger.ForceWriteLine("VFusion.GridSize({0})", _lastInputGridSize);
                _geometryChanged = true;
                _outputGridSize = inputGridSize;
                ChangeGridSize(ref _outputGridSize, (double)frameBaseTime);
            }

            Logger.ForceWriteLineIf(debugMe, "VFusion2-7");
            // The plain copy is kept only when ChangeGridSize left the output grid equal to the
            // input grid.
            if (bypassGridBug && _outputGridSize != inputGridSize)
            {
                bypassGridBug = false;
            }
            var outputFrame = SetupOutputFrame(frameBaseTime, _outputGridSize, _outputSampleType);
            if (outputFrame == null)
                return null;
            Logger.ForceWriteLineIf(debugMe, "VFusion2-8");

            // do compounding operation
            var initProcessing = updateBySaveState || _geometryChanged || vFuAlgRenewed || _initProcessing;
            // check needle enhance alt
            if (_vfusionParams.NeedleEnhanceOn && (initProcessing))
            {
                _vfusionParams.NeedleEnhanceAngle = _needleEnhanceAngle;
                if (isConvexProbe)
                {
                    _curveneedleChanged = Math.Abs(_vfusionParams.NeedleEnhanceAngle - _curveneedleEnhanceAngle) > 0.00001;
                    _vfusionParams.NeedleEnhanceAngle = _curveneedleEnhanceAngle;
                }
                if (Math.Abs(_vfusionParams.NeedleEnhanceAngle) > 0.3491)
                    _vfusionParams.NeedleAdjustGain = -10 - (Math.Abs(_vfusionParams.NeedleEnhanceAngle) - 0.3491) / 3.1415 * 45f;
                else _vfusionParams.NeedleAdjustGain = -10;
            }
            // Uses the same gain formula as the block above and runs after it, so when both
            // versions are on the V2 angle decides NeedleAdjustGain.
            if (_vfusionParams.NeedleEnhanceV2On && initProcessing)
            {
                _vfusionParams.NeedleEnhanceV2Angle = _needleEnhanceV2Angle;
                if (_vfusionParams.NeedleEnhanceV2AngleIndex == 0)
                    _vfusionParams.NeedleEnhanceV2AngleIndex = (int)ImagePPRes.GetValue("VFusionFilter", "NeedleEnhanceV2AngleIndex", 1);
                // A zero default angle is replaced by the resource value (25 by default) read as
                // an int.
                if (_vfusionParams.NeedleEnhanceV2DefaultAngle == 0)
                    _vfusionParams.NeedleEnhanceV2DefaultAngle = (int)ImagePPRes.GetValue("VFusionFilter", "NeedleEnhanceV2DefaultAngle", 25);
                if (Math.Abs(_vfusionParams.NeedleEnhanceV2Angle) > 0.3491)
                    _vfusionParams.NeedleAdjustGain = -10 - (Math.Abs(_vfusionParams.NeedleEnhanceV2Angle) - 0.3491) / 3.1415 * 45f;
                else _vfusionParams.NeedleAdjustGain = -10;
            }
            bool processed = false;
            // The plain copy takes the reference slot, the one whose tilt was nearly zero.
            if (bypassGridBug)
            {
                // Just copy the main frame's data.
                processed = outputFrame.CopyFrameData(inputFrames[_vfusionParams.ReferenceFrameIndex]);
            }
            else if (convexneedleEnhance && inputFrames.Count > 0)
            {
                // convex inputFrames[0] is not right now
                processed = ProcessConvexNeedleFrame(initProcessing, inputGridSize, inputFrames, _inputFrame, outputFrame);
                _modeRecord.AllocateConvexNeedleFramePtr(outputFrame.FrameTime.Time);
            }
            else
            {
                processed = ProcessFrames(initProcessing, inputGridSize, inputFrames, outputFrame);
                if (_dumpFrame) outputFrame.Dump("D:\\FrameDump\\" + GetName());
            }

            Logger.ForceWriteLineIf(debugMe, "VFusion2-9");
            // On failure the re-initialisation request is kept for the next call and the output
            // frame is disposed so that its DataId can be reused.
            if (!processed)
            {
                _initProcessing = _initProcessing || initProcessing;
                outputFrame.Dispose(); // release will not flag DataId no we can reassign same frame when we try again
            }
            else
            {
                _initProcessing = false;
            }
            // The geometry flag is cleared even after a failure; _initProcessing is what carries
            // the pending re-initialisation forward.
            _geometryChanged = false;
            _lastExecuteTime = outputFrame.FrameTime;
            // Shall we pass the frame to next unit? Based on this we can decimate data mgr writing.
            if (!processed)
                return null;
            // Only a processed frame reaches FinishFrameProcessing and is returned to the next
            // unit.
            FinishFrameProcessing(outputFrame, true);
            return outputFrame;
        }

        /// <summary>
        /// Only 3D and Free hand needs to cache the frame
        /// </summary>
        protected sealed override void FinishFrameProcessing(Frame outputFrame, bool checkFrameTime = true)
        {
            // Acts only in 3D mode: with frame processing the output gets the input's volume
            // location and joins the realtime output; otherwise, when output frames are cached,
            // the frame is enabled.
            if (_in3D && outputFrame != null)
            {
                if (FrameProcessing())
                {
                    // Set Volume location and offset
                    var volLocation = _inputFrame.GetVolumeLocation();
                    outputFrame.SetVolumeLocation(volLocation);
                    // Add the output to the volume pool
                    RealtimeProcessingOutput.Add(outputFrame);
                }
                else if (_cacheOutputFrame) // 3DCine mode
                {
                    // Enable according to value of 3DLocalVar.
                    outputFrame.EnableFrame(true);
                }
            }
        }
        /// <summary>
        /// Builds (id, tilt) pairs for the input ids that have an Angle, with tilt 0 for plane
        /// wave. It then sets or checks the level and fills the active slots. Example: ids 10, 11
        /// and 12 with angles -0.1, 0 and 0.1 give level 3, DataIds {10, 11, 12}, reference slot 1,
        /// and slots 3 to 8 set to tilt 6.2832 with id 255.
        /// </summary>
        private void InitializeVFusionFrameAngles(bool updateLevel)
        {
            var v = new List<Tuple<int, double>>();
            int i = 0;
            bool convexAngle = _modeRecord.GetParameter(RecordParams.IsPlaneWave, false);
            double[] t2offset = _modeRecord.GetParameter<double[]>(RecordParams.TXFrequencyBFrame, Array.Empty<double>());
            foreach (var id in _modeRecord.GetTotalInputIds())
            {
                try
                {
                    double vfusionAngle = new double();
                    if (_modeRecord.TryGetParameter(id, RecordParams.Angle, ref vfusionAngle, TimeStamp.LastTime))
                    {
                        if (convexAngle)
                        {
                            v.Add(Tuple.Create<int, double>(id, 0));
                        }
                        else
                        {
                            v.Add(Tuple.Create<int, double>(id, vfusionAngle));
                        }
                        // The counter i is read only by the error log in the catch block.
                        ++i;
                    }
                }
                catch (Exception)
                {
                    Logger.WriteLineError("InitializeVFusionFrameAngles. failed at loop:{0}", i);
                    throw;
                }
            }
            // VFusionV2 products drop the entry at a resource-given position (3 by default) before
            // the level is set or checked.
            if (ResourceManager.GetValue<int>("Product-GeneralSpecification", "VFusionV2", 0) == 1)
            {
                int PosVfusionidx = ResourceManager.GetValue<int>("Product-GeneralSpecification", "VFusionV2PosIndex", 3);
                v.RemoveAt(PosVfusionidx);
                i--;
            }
            if (updateLevel)
            {
                _vfusionParams.VFusionLevel = v.Count;
            }
            else if (v.Count != _vfusionParams.VFusionLevel)
            {
                // Without updateLevel the level is fixed, and a different number of angled ids is
                // treated as an error rather than adopted.
                throw new InvalidOperationException("VFusion filter, vfusion level doesn't match with vfusion angles.");
            }
            for (int j = 0; j < _vfusionParams.VFusionLevel; j++)
            {
                DataIds[j] = v[j].Item1;
                if (ResourceManager.GetValue<int>("Product-GeneralSpecification", "VFusionV2", 0) == 1)
                {
                    DataIds[j] = j;
                }
                var angle = v[j].Item2;
                _frameParm[j].FrameTilt = angle;
                // A FrameTime of -1 marks a slot with no frame yet; in motion mode the next
                // gathered frame counts as changed unless its time equals -1.
                _frameParm[j].FrameTime = -1;
                // The reference slot becomes the last slot whose tilt is nearly zero; when no slot
                // has a zero tilt, ReferenceFrameIndex keeps its previous value.
                if (v[j].Item2.NearlyEqual(0))
                {
                    _vfusionParams.ReferenceFrameIndex = j;
                }
            }
            for (int k = _vfusionParams.VFusionLevel; k < MaxFramesVFU; k++)
            {
                if (convexAngle)
                {
                    _frameParm[k].FrameTilt = 0;
                }
                else
                {
                    // Unused slots get a tilt of about 2π; the grid calculation reads only the
                    // first VFusionLevel slots.
                    _frameParm[k].FrameTilt = 6.2832;
                }
                _frameParm[k].ChangedFrame = false;
                _frameParm[k].ValidFrame = false;
                _frameParm[k].FrameTime = -1;
                DataIds[k] = Byte.MaxValue;
            }
            // Phase offsets are copied by position for every entry in the TXFrequencyBFrame array,
            // independent of the level.
            for (int i1 = 0; i1 < t2offset.Length; i1++)
                _frameParm[i1].PhaseOffSet = t2offset[i1];
            Logger.ForceWriteLineIf(_debugMe, "OTVF: " + string.Join(",", t2offset));
        }

        /// <summary>
        /// Every request succeeds with a null value for every parameter name.
        /// </summary>
        protected sealed override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            // default return DMR value. For all VFusion output data should be fine
            param = null;
            return ProcessMgr.ParamResult.Success;
        }

        // Go through the input frame and it's neighbours, until we find the frame with specific angle.
        private Frame FindSpecificAngleFrame(Frame baseFrame, int dataId, SearchTypeEnum searchType)
        {
            // Walks the neighbour chain in the given direction until the DataId matches, returning
            // null at the end of the chain. The frame found must share the current input grid. It
            // then goes through every sub-filter in order, and the result is kept only if it is
            // non-null with the same grid and the same DataId.
            Frame frame = baseFrame;
            while (frame != null)
            {
                if (frame.DataId == dataId)
                    break;
                frame = frame.FindNeighbour(searchType);
            }
            if (frame != null)
            {
                if (frame.GridSize != _inputFrame.GridSize)
                    return null;
                if (_dumpFrame) frame.Dump("D:\\FrameDump\\InputFrame");
                // Under the FreeHand strategy the frame's process level is raised before the
                // sub-chain runs.
                if (_otvfStrategy == OTVFStrategy.FreeHand) frame.ProcessLevel = (byte)EvaPreprocessLevel.V2Filter;
                foreach (var f in Subchain)
                {
                    frame = f.Execute(frame);
                    if (_dumpFrame) frame.Dump("D:\\FrameDump\\" + f.GetName());
                }
                bool bDataValid = frame != null && frame.GridSize == _inputFrame.GridSize && frame.DataId == dataId;
                if (bDataValid)
                    return frame;
            }
            return null;
        }

        /// <summary>
        /// Gathers one processed frame per active slot, searching past frames first and future
        /// frames only outside Run mode; a single missing slot makes the whole result null. It then
        /// updates each slot's valid and changed flags.
        /// </summary>
        private List<Frame> InitializeInputFrames()
        {
            var v = new List<Frame>();
            var t = _inputFrame;
            for (int i = 0; i < _vfusionParams.VFusionLevel; ++i)
            {
                int j = DataIds[i];
                var u = FindSpecificAngleFrame(t, j, SearchTypeEnum.PastSearch);
                // only allow future search when not in FreeRun
                if (u == null && RunModeEnum.Run != _runMode)
                {
                    u = FindSpecificAngleFrame(t, j, SearchTypeEnum.FutureSearch);
                }
                if (u == null)
                {
                    return null;
                }
                v.Add(u);
            }
            // The VFUIndex pairing applies only when slots 0 and n both look for id 0, so both
            // start from the same search result. An older id-0 frame goes into whichever slot it
            // suits by time, and the slot whose time equals the last copied time is swapped out.
            var n = _modeRecord.GetParameter(RecordParams.VFUIndex, 0);
            if (n > 0)
            {
                if (DataIds[0] == 0 && DataIds[n] == 0)
                {
                    var l = _modeRecord.RawInput.GetFrame(v[0].FrameTime).FindNeighbour(SearchTypeEnum.PastSearch);
                    l = FindSpecificAngleFrame(l, 0, SearchTypeEnum.PastSearch);
                    if (l != null)
                    {
                        var k = v[1].FrameTime;
                        // The older frame replaces slot 0 if it is closer in time to slot 1 than
                        // the current slot 0 is; otherwise it goes into slot n. Example: slot 0 at
                        // 100, older frame at 80, slot 1 at 85 gives |80-85| = 5 < 15, so slot 0
                        // becomes 80 and slot n keeps 100.
                        int x = Math.Abs((double)(l.FrameTime - k)) < Math.Abs((double)(v[0].FrameTime - k)) ? 0 : n;
                        v[x] = l;
                    }
                    var f = v[0];
                    if (f.FrameTime.Time.AlmostEquals(_lastCopyFrameTime, 0.000001))
                    {
                        v[0] = v[n];
                        v[n] = f;
                    }
                    _lastCopyFrameTime = (double)v[n].FrameTime;
                }
            }
            for (int i = 0; i < _vfusionParams.VFusionLevel; ++i)
            {
                _frameParm[i].ValidFrame = true;
                var m = v[i].FrameTime;
                // In motion mode an unmoved frame time (within 1e-6) leaves the slot unchanged; in
                // the other modes every slot is marked changed.
                if (_isMotionMethod)
                    _frameParm[i].ChangedFrame = !_frameParm[i].FrameTime.AlmostEquals((double)m, 0.000001);
                else
                    _frameParm[i].ChangedFrame = true;
                _frameParm[i].FrameTime = (double)m;
            }

            // When slots 0 and n have both changed, the one holding the older frame is marked
            // unchanged, so only the newer frame of the pair counts as new.
            if (n > 0)
            {
                var s = _frameParm[0];
                var o = _frameParm[n];
                if (!s.ChangedFrame || !o.ChangedFrame) return v;
                var m = (s.FrameTime > o.FrameTime) ? (n) : 0;
                _frameParm[m].ChangedFrame = false;
            }
            return v;
        }
        /// <summary>
        /// Returns false when either array is null or the lengths differ, and otherwise compares
        /// element by element within 1e-6; two empty arrays count as equal.
        /// </summary>
        private bool DoubleArrayIsEqual(double[] src, double[] dst)
        {
            if (src == null)
                return false;
            if (dst == null)
                return false;
            if (src.Length != dst.Length)
                return false;
            for (int i = 0; i < src.Length; i++)
            {
                if (Math.Abs(src[i] - dst[i]) > 0.000001)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// At level 1 it returns a single array of Height entries, each set to the full length.
        /// Otherwise each slot's ScanLineRatio values are scaled by the length, so a ratio of 0.75
        /// with 400 samples gives 300.
        /// </summary>
        private bool GetValidLenghts(IList<Frame> frames, Int32 totalLength, out List<Int32[]> lengths)
        {
            lengths = new List<Int32[]>();
            bool ret = true;
            if (_vfusionParams.VFusionLevel == 1)
            {
                Int32[] lens = new Int32[_vfusionParams.Height];
                lengths.Add(lens);
                for (int j = 0; j < _vfusionParams.Height; j++)
                {
                    lens[j] = totalLength;
                }
                return ret;
            }
            Double[] radil = Array.Empty<Double>();
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                if (!_modeRecord.TryGetParameter(frames[i].DataId, RecordParams.ScanLineRatio, ref radil, frames[i].FrameTime))
                {
                    // A slot without ratios is logged and left out, so the list becomes shorter
                    // than the level and the method returns false.
                    ret = false;
                    Logger.WriteLineError("VFusion It is failed to get the valid length at level {0}", i);
                }
                else
                {
                    Logger.ForceWriteLineIf(_debugMe, "VFu: {0}, ({1}) at {2}.", frames[i].DataId, radil.Length, frames[i].FrameTime);
                    var lens = new Int32[radil.Length];
                    lengths.Add(lens);
                    for (int j = 0; j < radil.Length; j++)
                    {
                        lens[j] = (Int32)(radil[j] * totalLength);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Registers the parameters that commands may set, with their types. SetDmrParamImpl
        /// handles each of them except DopplerFlowCongThreshold, which falls to its Ignored
        /// default.
        /// </summary>
        private void InitializeCommands()
        {
            CommandEntries.AddRange(new CommandEntry[]
            {
                DataMgrHelper.Make<bool>(RecordParams.NiddleEnhanceOn),
                DataMgrHelper.Make<double>(RecordParams.NeedleEnhanceAngle),
                DataMgrHelper.Make<double>(RecordParams.VolumeNeedleEnhanceAngle),
                DataMgrHelper.Make<bool>(RecordParams.IsUseAfterConvexNeedle),
                DataMgrHelper.Make<double>(RecordParams.DopplerFlowCongThreshold),
                DataMgrHelper.Make<bool>(RecordParams.SmartFocus),
                DataMgrHelper.Make<bool>(RecordParams.IsNeedleDetectionV2On),
                DataMgrHelper.Make<double>(RecordParams.NeedleEnhanceAngleV2),
                DataMgrHelper.Make<double>(RecordParams.NeedleEnhanceV2DefaultAngle),
                DataMgrHelper.Make<int>(RecordParams.NeedleEnhanceV2AngleIndex),
                DataMgrHelper.Make<double>(RecordParams.NiddleEnhanceGain),
            });
        }

        /// <summary>
        /// Collects the frame pointers, commits a pending frame-rate change and marks Cine mode. On
        /// a re-initialising call it reloads sizes, line lengths, depths and focus into the
        /// algorithm. It then checks the sizes and combines the slots into the output.
        /// </summary>
        private bool ProcessFrames(bool initProcessing,
            IVector3D inputGridSize,
            List<Frame> inputFrames,
            Frame outputFrame)
        {
            var outStart = outputFrame.FramePtr();
            // The array always has MaxFramesVFU entries; slots past the level stay IntPtr.Zero.
            var inStarts = new IntPtr[MaxFramesVFU];
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                inStarts[i] = inputFrames[i].FramePtr();
            }

            if (_frameRate.Changed())
            {
                _frameRate.DoTransaction();
            }
            _vfusionParams.Cine = RunModeEnum.Cine == _runMode || RunModeEnum.ReViewCine == _runMode;
            var ret = true;
            // init vfu params if input frame changed, or init processing
            if (initProcessing)
            {
                double time0 = CpuClock.Current;
                IVector3D outputGridSize = outputFrame.GridSize;
                _vfusionParams.Width = inputGridSize.Samples;
                _vfusionParams.Height = inputGridSize.Beams;
                _vfusionParams.OutputWidth = outputGridSize.Samples;
                // Outside Cine the algorithm starts from smart focus; in Cine the stored render
                // state is read first, and smart focus is used only when none was found.
                bool isInitBySmartFocus = !_vfusionParams.Cine;
                if (!isInitBySmartFocus)
                {
                    bool flag1 = ReadStateFromDataManager();
                    if (!flag1)
                    {
                        isInitBySmartFocus = true;
                    }
                }
                Logger.ForceWriteLineIf(_debugMe, "VFusion-1");
                List<int[]> lengthasList;
                // When the line lengths cannot be read, the algorithm's init is skipped and ret
                // stays false, but the state is still saved when smart focus was used.
                ret = GetValidLenghts(inputFrames, _vfusionParams.Width, out lengthasList);
                if (ret)
                {
                    _vfusionParams.DepthStart = _inputProcessCache.GetDirectValue(RecordParams.DepthStart, _dataMgrTimeStamp, 0d);
                    _vfusionParams.DepthEnd = _modeRecord.GetDirectValue(RecordParams.DepthEnd, _dataMgrTimeStamp, 0d);
                    _vfusionParams.ScanMaxWidth = _outputProcessCache.GetDirectValue(RecordParams.ScanMaxWidth, _dataMgrTimeStamp, 0d);
                    _vfusionParams.OrigoY = _inputProcessCache.GetDirectValue(RecordParams.VolumeOrigin, _dataMgrTimeStamp, DVector3D.Zero).Y;
                    _vfusionParams.LinearScan = _modeRecord.GetDirectValue(RecordParams.LinearScan, false);
                    _vfusionParams.TView = _modeRecord.GetDirectValue(RecordParams.TView, false);
                    _vfusionParams.IsPlaneWave = _modeRecord.GetParameter(RecordParams.IsPlaneWave, false);
                    _vfusionParams.Focus = 0.0;
                    if (_otvfStrategy != OTVFStrategy.Off)
                    {
                        // Only the first focus depth is used, and only when the OTVF strategy is
                        // not Off; otherwise Focus stays 0.
                        double[] otvfFocus = _modeRecord.GetParameter<double[]>(RecordParams.FocusDepth, _dataMgrTimeStamp);
                        if (otvfFocus != null && otvfFocus.Length > 0)
                        {
                            _vfusionParams.Focus = otvfFocus[0];
                        }
                    }
                    _vfusionParams.OtvfStrategy = _otvfStrategy;
                    List<double[]> vmask = new List<double[]>();
                    // The TGC curve is passed as the single mask entry, and an empty array is used
                    // when it is absent.
                    double[] vMask = _modeRecord.GetDirectValue(RecordParams.TgcCurve, _dataMgrTimeStamp, new double[0]);
                    vmask.Add(vMask);
                    Logger.ForceWriteLineIf(_debugMe, "VFusion-2");
                    ret = _vfuAlg.init(_vfusionParams, _frameParm, isInitBySmartFocus, _dataMgrTimeStamp, lengthasList, vmask, false);
                    Logger.ForceWriteLineIf(_debugMe, "VFusion-3");
                }
                if (isInitBySmartFocus)
                    SaveStateToDataManager();
                Logger.ForceWriteLineIf(_debugMe, "VFusion-4");
            }

            // This also fails when no re-initialisation has happened yet, because Width and Height
            // are still the zeros that Enable set.
            if ((inputGridSize.Samples != _vfusionParams.Width) ||
                (inputGridSize.Beams != _vfusionParams.Height))
            {
                Logger.WriteLineError("VFusion VFU size mismatch  {0} {1} -- {2} {3}",
                    inputGridSize.Samples, _vfusionParams.Width,
                    inputGridSize.Beams, _vfusionParams.Height);
                ret = false;
            }

            if (ret)
            {
                // Do compound data
                IntPtr pStart = IntPtr.Zero;
                // The V2 needle mode passes a mask buffer keyed by the output time and reports the
                // enhanced coverage afterwards; otherwise the stored masks are reset and a null
                // pointer is passed.
                if (_vfusionParams.NeedleEnhanceV2On)
                {
                    pStart = _modeRecord.CalculateMaskFramePtr(outputFrame.FrameTime.Time);
                }
                else
                {
                    _modeRecord.ResetMaskFrameDictionary();
                }
                _vfuAlg.combine(inStarts, outStart, _vfusionParams, _frameParm, out float haveEnhanced, pStart);
                if (_vfusionParams.NeedleEnhanceV2On)
                {
                    _record.Raise(UpdateIdEnum.EnhanceCoverage, haveEnhanced);
                }
                VerifyHeap(outputFrame, "VerifyHeap 19");
            }
            return ret;
        }

        /// <summary>
        /// Runs the same algorithm set-up as ProcessFrames except that it does not set
        /// OtvfStrategy. It then copies only the current input frame into the output, so the other
        /// slots are not combined here.
        /// </summary>
        private bool ProcessConvexNeedleFrame(bool initProcessing, IVector3D inputGridSize, List<Frame> inputFrames, Frame inputFrame, Frame outputFrame)
        {
            bool ret = true;
            // init vfu params if input frame changed, or init processing
            if (initProcessing)
            {
                double time0 = CpuClock.Current;
                IVector3D outputGridSize = outputFrame.GridSize;
                _vfusionParams.Width = inputGridSize.Samples;
                _vfusionParams.Height = inputGridSize.Beams;
                _vfusionParams.OutputWidth = outputGridSize.Samples;
                bool isInitBySmartFocus = !_vfusionParams.Cine;
                if (!isInitBySmartFocus)
                {
                    bool flag1 = ReadStateFromDataManager();
                    if (!flag1)
                    {
                        isInitBySmartFocus = true;
                    }
                }
                Logger.ForceWriteLineIf(_debugMe, "VFusion-1");
                List<int[]> lengthasList;
                ret = GetValidLenghts(inputFrames, _vfusionParams.Width, out lengthasList);
                if (ret)
                {
                    _vfusionParams.DepthStart = _inputProcessCache.GetDirectValue(RecordParams.DepthStart, _dataMgrTimeStamp, 0d);
                    _vfusionParams.DepthEnd = _modeRecord.GetDirectValue(RecordParams.DepthEnd, _dataMgrTimeStamp, 0d);
                    _vfusionParams.ScanMaxWidth = _outputProcessCache.GetDirectValue(RecordParams.ScanMaxWidth, _dataMgrTimeStamp, 0d);
                    _vfusionParams.OrigoY = _inputProcessCache.GetDirectValue(RecordParams.VolumeOrigin, _dataMgrTimeStamp, DVector3D.Zero).Y;
                    _vfusionParams.LinearScan = _modeRecord.GetDirectValue(RecordParams.LinearScan, false);
                    _vfusionParams.TView = _modeRecord.GetDirectValue(RecordParams.TView, false);
                    _vfusionParams.IsPlaneWave = _modeRecord.GetParameter(RecordParams.IsPlaneWave, false);
                    _vfusionParams.Focus = 0.0;
                    if (_otvfStrategy != OTVFStrategy.Off)
                    {
                        double[] otvfFocus = _modeRecord.GetParameter<double[]>(RecordParams.FocusDepth, _dataMgrTimeStamp);
                        if (otvfFocus != null && otvfFocus.Length > 0)
                        {
                            _vfusionParams.Focus = otvfFocus[0];
                        }
                    }
                    List<double[]> vmask = new List<double[]>();
                    double[] vMask = _modeRecord.GetDirectValue(RecordParams.TgcCurve, _dataMgrTimeStamp, new double[0]);
                    vmask.Add(vMask);
                    Logger.ForceWriteLineIf(_debugMe, "VFusion-2");
                    ret = _vfuAlg.init(_vfusionParams, _frameParm, isInitBySmartFocus, _dataMgrTimeStamp, lengthasList, vmask, false);
                    Logger.ForceWriteLineIf(_debugMe, "VFusion-3");
                }
                if (isInitBySmartFocus)
                    SaveStateToDataManager();
                Logger.ForceWriteLineIf(_debugMe, "VFusion-4");
            }

            // The copy covers output samples × beams, stepping by the input width in the source
            // and the output width in the destination. Example: 250 input samples and 200 output
            // samples copy the first 200 of each row. A narrower input fails instead.
            if (_inputFrame.GridSize.Samples >= outputFrame.GridSize.Samples)
            {
                vip.Copy_8u_C1R(inputFrame.FramePtr(), inputFrame.GridSize.Samples, outputFrame.FramePtr(), outputFrame.GridSize.Samples, new IppiSize(outputFrame.GridSize.Samples, outputFrame.GridSize.Beams));
            }
            else
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Loads each stored render setting that is present and returns true when at least one was
        /// found; ProcessFrames falls back to smart focus when it returns false.
        /// </summary>
        private bool ReadStateFromDataManager()
        {
            bool ret = false;
            ProcessMgr.RunResult result = ProcessMgr.RunResult.Complete;
            var cat = ParamCategoryEnum.JustDisplay;
            if (_renderRecord.TryGetParameter(cat, RecordParams.SmartFocus, out bool flag))
            {
                ret = true;
                _vfusionParams.isSmartFocus = flag;
            }
            if (_renderRecord.TryGetParameter(cat, RecordParams.NiddleEnhanceOn, out bool niddleEnhanceOn))
            {
                ret = true;
                _vfusionParams.NeedleEnhanceOn = niddleEnhanceOn;
            }
            if (_renderRecord.TryGetParameter(cat, RecordParams.IsUseAfterConvexNeedle, out bool volumeNeedleEnhanceOn))
            {
                ret = true;
                _vfusionParams.IsUseAfterConvexNeedle = volumeNeedleEnhanceOn;
            }
            if (_renderRecord.TryGetParameter(cat, RecordParams.NeedleEnhanceAngle, out double angle))
            {
                ret = true;
                _needleEnhanceAngle = angle;
            }
            // The curved angle is not reloaded while _curveneedleChanged is set, so the angle
            // taken in Execute is kept.
            if (_renderRecord.TryGetParameter(cat, RecordParams.VolumeNeedleEnhanceAngle, out double volumeAngle) && !_curveneedleChanged)
            {
                ret = true;
                _curveneedleEnhanceAngle = volumeAngle;
            }
            if (_renderRecord.TryGetParameter(cat, RecordParams.IsNeedleDetectionV2On, out bool niddleEnhanceonV2))
            {
                ret = true;
                _vfusionParams.NeedleEnhanceV2On = niddleEnhanceonV2;
            }
            if (_renderRecord.TryGetParameter(cat, RecordParams.NeedleEnhanceAngleV2, out double angleV2))
            {
                ret = true;
                _needleEnhanceV2Angle = angleV2;
            }
            if (_renderRecord.TryGetParameter(cat, RecordParams.NiddleEnhanceGain, out double gain))
            {
                ret = true;
                _vfusionParams._needleGain = gain;
            }
            return ret;
        }
        /// <summary>
        /// Writes the algorithm type to both the output cache and the render record, followed by
        /// every needle and smart-focus setting and then the algorithm's own parameters. The V2
        /// index and default angle are written only while V2 is on, and the result is Complete.
        /// </summary>
        private ProcessMgr.RunResult SaveStateToDataManager()
        {
            bool ret = true;
            _outputProcessCache.SetParameter(RecordParams.VFusionTypeParamName, _vfuType);
            _renderRecord.SetParameter(RecordParams.VFusionTypeParamName, _vfuType);

            _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.SmartFocus, _vfusionParams.isSmartFocus);
            _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NiddleEnhanceOn, _vfusionParams.NeedleEnhanceOn);
            _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NeedleEnhanceAngle, _needleEnhanceAngle);

            _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.VolumeNeedleEnhanceAngle, _curveneedleEnhanceAngle);
            _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.IsUseAfterConvexNeedle, _vfusionParams.IsUseAfterConvexNeedle);
            _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.IsNeedleDetectionV2On, _vfusionParams.NeedleEnhanceV2On);
            _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NeedleEnhanceAngleV2, _needleEnhanceV2Angle);
            _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NiddleEnhanceGain, _vfusionParams._needleGain);
            if (_vfusionParams.NeedleEnhanceV2On)
            {
                _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NeedleEnhanceV2AngleIndex, _vfusionParams.NeedleEnhanceV2AngleIndex);
                _renderRecord.SetParameter(ParamCategoryEnum.JustDisplay, RecordParams.NeedleEnhanceV2DefaultAngle, _vfusionParams.NeedleEnhanceV2DefaultAngle);
            }
            _vfuAlg.SaveParamsToDM();

            return ret ? ProcessMgr.RunResult.Complete : ProcessMgr.RunResult.RuntimeError;
        }

        /// <summary>
        /// Applies command values: angles are converted from degrees to radians (30 becomes about
        /// 0.5236) and unknown names return Ignored. A smart-focus change or any gain setting
        /// requests re-initialisation; angle changes wait for the next re-initialising call.
        /// </summary>
        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dataModelBase, RecordParams paramName, object param)
        {
            // default is ok. Ignore at setting 
            ProcessMgr.ParamResult dmrResult = ProcessMgr.ParamResult.Success;
            switch (paramName)
            {
                case RecordParams.IsNeedleDetectionV2On:
                    _vfusionParams.NeedleEnhanceV2On = (Boolean)param;
                    break;
                case RecordParams.NiddleEnhanceOn:
                    _vfusionParams.NeedleEnhanceOn = (Boolean)param;
                    break;
                case RecordParams.NeedleEnhanceAngle:
                    _needleEnhanceAngle = (Double)param / 180D * Math.PI;
                    break;
                case RecordParams.VolumeNeedleEnhanceAngle:
                    _curveneedleEnhanceAngle = (Double)param / 180D * Math.PI;
                    break;
                case RecordParams.IsUseAfterConvexNeedle:
                    _vfusionParams.IsUseAfterConvexNeedle = (Boolean)param;
                    break;
                case RecordParams.NeedleEnhanceAngleV2:
                    _needleEnhanceV2Angle = (Double)param / 180D * Math.PI;
                    break;
                case RecordParams.SmartFocus:
                    if (_vfusionParams.isSmartFocus != (Boolean)param)
                    {
                        _vfusionParams.isSmartFocus = (Boolean)param;
                        _initProcessing = true;
                    }
                    break;
                case RecordParams.NeedleEnhanceV2AngleIndex:
                    _vfusionParams.NeedleEnhanceV2AngleIndex = (int)param;
                    break;
                case RecordParams.NeedleEnhanceV2DefaultAngle:
                    _vfusionParams.NeedleEnhanceV2DefaultAngle = (double)param;
                    break;
                case RecordParams.NiddleEnhanceGain:
                    _vfusionParams._needleGain = (double)param;
                    _initProcessing = true;
                    break;
                default:
                    dmrResult = ProcessMgr.ParamResult.Ignored;
                    break;
            }
            return dmrResult;
        }
        /// <summary>
        /// Chooses the type from the PView resource or from the record, falling back to the
        /// resource default "XreMean". At level 1 the algorithm is always recreated. At other
        /// levels it is recreated only on a type change, and only the two listed types are
        /// accepted; any other type leaves _vfuAlg null and throws.
        /// </summary>
        private void UpdateProcParams()
        {
            var prevType = _vfuType;
            if (_isPViewPresent)
            {
                _vfuType = ImagePPRes.GetValue("VFusionFilter", "VFusionTypeForPView", "MotionRegistrateMean");
            }
            else
            {
                _vfuType = _record.GetParameter(default(ParamCategoryEnum), RecordParams.VFusionTypeParamName, string.Empty);
                if (string.IsNullOrEmpty(_vfuType))
                    _vfuType = ImagePPRes.GetValue("VFusionFilter", "VFusionType", "XreMean");
            }

            if (_vfusionParams.VFusionLevel == 1)
            {
                _vfuAlg?.Dispose();
                _vfuAlg = CreateVFusionAlgorithm(_vfuType, ImagePPRes);
            }
            else
            {
                // On the first Enable the previous type is null, so the algorithm is created then.
                if (prevType != _vfuType)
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
        /// Windows uses the managed algorithm and every other OS the native one, both built with
        /// the same resources and records.
        /// </summary>
        private IVFusionAlgorithm CreateVFusionAlgorithm(string vfuType, ImagePP imagePPRes)
        {
            return ServiceManager.Os.IsWin() ?
           (IVFusionAlgorithm)new VFusionAlgorithm(vfuType, imagePPRes, _outputProcessCache, _renderRecord)
           : new VFusionAlgorithmNative(vfuType, imagePPRes, _outputProcessCache, _renderRecord);
        }
        /// <summary>
        /// A run mode change resets the last execute time, as Disable does.
        /// </summary>
        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);
            _lastExecuteTime = TimeStamp.ErrorTime;
        }
    }
}
