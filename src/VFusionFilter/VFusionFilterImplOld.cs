/*
 * Fuses a set of tilted B-mode input frames, one per slot, into a single output frame through a
 * fusion algorithm object. Enable reads settings from the render record, fills the slot tables
 * (DataIds, _frameParm) through InitializeVFusionFrameAngles and creates the algorithm in
 * UpdateProcParams, so it must run before Execute. Each Execute, under _mutex, refreshes the slots
 * if needed and gathers one processed input per slot. It then recomputes the output grid and
 * either copies a reference frame, copies a convex-needle frame, or inits and runs the algorithm
 * in ProcessFrames. Only the first VFusionLevel of the MaxFramesVFU slots carry live data, and
 * Subchain holds an interpolation processor followed by a smoothing filter that each input passes
 * through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;
using Alsaren.MathLib;
using Alsaren.ProcessUnits.DisplayLib.SmoothFilter;
using Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter;
using Alsaren.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    /// <summary>
    /// _geometryChanged and _initProcessing decide whether ProcessFrames re-initializes the
    /// algorithm before combining; _geometryChanged and _bFrameRateCB also make Execute rebuild the
    /// slot tables first.
    /// </summary>
    public sealed class VFusionFilterImplOld : Filter
    {
        /// <summary>
        /// Upper bound on fused frames; it sizes _frameParm, _otvfCompounds, DataIds and the
        /// pointer array in ProcessFrames, so a VFusionLevel above 9 would index past them.
        /// </summary>
        internal const int MaxFramesVFU = 9;

        /// <summary>
        /// One entry per slot holding tilt, last frame time, phase offset and the
        /// ValidFrame/ChangedFrame flags; the whole array is handed to the algorithm's init and
        /// combine, and entries past VFusionLevel are reset by InitializeVFusionFrameAngles.
        /// </summary>
        readonly VFusionFrameParam [] _frameParm = new VFusionFrameParam [MaxFramesVFU];

        /// <summary>
        /// Read once per instance from the resource manager, default false; gates the
        /// ForceWriteLineIf traces in the init and valid-length paths.
        /// </summary>
        private bool _debugMe =
            ResourceManager.GetValue<bool>("DebugLog", "VFusionDebug", false);

        /// <summary>
        /// Holds VFUProcRate multiplied by VFusionLevel, set in DMC_FrameRate and committed by
        /// DoTransaction in ProcessFrames when it reports a change.
        /// </summary>
        private ProcessUnitParam <double> _frameRate;

        /// <summary>
        /// Created by UpdateProcParams, initialized on the init path of ProcessFrames or
        /// ProcessConvexNeedleFrame, run by combine in ProcessFrames, and disposed in Dispose or
        /// when replaced.
        /// </summary>
        private IVFusionAlgorithm _vfuAlg;

        /// <summary>
        /// Grid size of the previous first input; reset to Zero in the constructor and in Enable,
        /// so the first Execute after either recomputes the output grid.
        /// </summary>
        private IVector3D _lastInputGridSize;

        /// <summary>
        /// Input grid size after ChangeGridSize; Zero until the first Execute that reaches the grid
        /// computation, which is the only state in which Execute looks up PviewUsed.
        /// </summary>
        private IVector3D _outputGridSize;

        private VFusionParameters _vfusionParams;

        /// <summary>
        /// Output frame time of the last Execute that got past SetupOutputFrame; reset to ErrorTime
        /// by Disable and SetRunMode.
        /// </summary>
        private TimeStamp _lastExecuteTime;

        /// <summary>
        /// Time of the frame placed at the convex reference slot in the previous
        /// InitializeInputFrames call; a match with slot 0's time makes the two slots swap.
        /// </summary>
        private double _lastCopyFrameTime;

        /// <summary>
        /// When true, inputs, subchain results and outputs are dumped to files named after the
        /// stage or filter.
        /// </summary>
        private bool _dumpFrame = false;

        private int _near_field_supression_number;

        /// <summary>
        /// Needle-enhance angle in radians, since SetDmrParamImpl converts from degrees; copied
        /// into _vfusionParams only on the processing path of Execute.
        /// </summary>
        private double _needleEnhanceAngle;

        /// <summary>
        /// Convex-probe variant of the needle angle, also in radians; Execute overwrites it with
        /// the SAngle of a qualifying input frame on the convex needle path.
        /// </summary>
        private double _curveneedleEnhanceAngle;

        /// <summary>
        /// Set when the convex angle differs from the general angle by more than 1e-5; while set,
        /// ReadStateFromDataManager leaves _curveneedleEnhanceAngle untouched.
        /// </summary>
        private bool _curveneedleChanged;

        /// <summary>
        /// Radian angle for the second needle-enhance variant, applied to _vfusionParams on the
        /// processing path.
        /// </summary>
        private double _needleEnhanceV2Angle;

        /// <summary>
        /// True when the mode record has neither LinearScan nor TView; computed once per Enable.
        /// </summary>
        private bool isConvexProbe;

        /// <summary>
        /// Name of the fusion algorithm type; a change to it makes UpdateProcParams rebuild
        /// _vfuAlg, and only "MotionRegistrateMean" makes frame-rate changes force a geometry
        /// re-init.
        /// </summary>
        private string _vfuType;

        /// <summary>
        /// Pending re-init request; set when smart focus toggles or when a frame that needed
        /// processing failed, and cleared after a successful frame.
        /// </summary>
        private bool _initProcessing;

        /// <summary>
        /// Selects the PView resource key for the algorithm type in UpdateProcParams; false from
        /// the constructor.
        /// </summary>
        private bool _isPViewPresent;

        /// <summary>
        /// Set from the CorecLink_Cine option in Enable; turns on volume-location handling in
        /// FinishFrameProcessing and skips the later subchain filters in GetOtvfSingleFrame.
        /// </summary>
        private bool _in3D = false;

        /// <summary>
        /// Set when DMC_FrameRate receives a processing rate; Execute clears it and rebuilds the
        /// slot tables, and Disable clears it too.
        /// </summary>
        private bool _bFrameRateCB;

        /// <summary>
        /// One compound filter per slot; all of them get the same enable, disable, run mode and
        /// parameter calls, and GetOtvfFusionFrame picks one by the frame's data id.
        /// </summary>
        VFusionFilter4OTVFOld[] _otvfCompounds = new VFusionFilter4OTVFOld[MaxFramesVFU];

        /// <summary>
        /// Builds the Subchain in a fixed order: GetOtvfFusionFrame and GetOtvfSingleFrame cast or
        /// run Subchain[0] as the interpolation processor and run the rest from index 1, so the
        /// interpolator must stay first.
        /// </summary>
        public VFusionFilterImplOld(ImagePP imagePp)
                : base(imagePp)
        {
            InitializeCommands();
            _initialized = false;
            ProcessUnitName = ProcessUnitNames.VFusionFilter;
            _outputSampleType = SampleTypeEnum.BmodeVFUProc;
            _geometryChanged = true;
            // A start gain of -10 matches the value Execute uses for needle angles at or below its
            // threshold.
            _vfusionParams = new VFusionParameters {NeedleAdjustGain = -10};
            _lastInputGridSize = IVector3D.Zero;
            _isPViewPresent = false;
            DataIds = new int[MaxFramesVFU];

            var interpProcessor = new VFusionInterpFProcessorImpl(ImagePPRes);
            // Level 1 on the interpolator; GetOtvfFusionFrame stamps frames with the same level
            // after running it, and the stage itself takes level 2 in Enable.
            interpProcessor.SetProcessorParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
            ((NotificationList<Filter>)Subchain).Add(interpProcessor);
            ((NotificationList<Filter>)Subchain).Add(new VFusionSmoothFilterImpl(imagePp));

            for ( var i = 0; i < _otvfCompounds.Length; i++)
            {
                _otvfCompounds[i] = new VFusionFilter4OTVFOld(imagePp);
            }
        }

        /// <summary>
        /// Data id of the frame wanted in each slot; unused slots hold 0xff, and with the VFusionV2
        /// resource set each active slot holds its own index.
        /// </summary>
        public int[] DataIds { get; private set; }
        /// <summary>
        /// True only when PreExecute rejected the current Execute call; reset at the start of each
        /// call.
        /// </summary>
        public bool IgnoreOnDuplicate { get; private set; }

        /// <summary>
        /// Derives the output sample count in place and returns true only when it changed. With
        /// PView and depth parameters present, width = samples / ((pviewEnd - start) / (end -
        /// start)): start 0, end 10 and pview 12 give ratio 1.2, so 600 samples become 500.
        /// Otherwise width = samples * cos(largest active |tilt|): tilt 0.2 with 600 samples gives
        /// 600 * 0.98007, truncated to 588. Execute ignores the return value and uses the ref
        /// value.
        /// </summary>
        protected override bool ChangeGridSize(ref IVector3D gridSize, double time)
        {
            int newWidth;

            if (_inputProcessCache.TryGetParameter<double>(RecordParams.PviewDepthEndCm, out var v1,
                    _dataMgrTimeStamp) &&
                _inputProcessCache.TryGetParameter<double>(RecordParams.DepthEndCm, out var v2, _dataMgrTimeStamp) &&
                _inputProcessCache.TryGetParameter<double>(RecordParams.GlobalDepthStartCm, out var v3,
                    _dataMgrTimeStamp))
            {
                // With DepthEnd equal to GlobalDepthStart and a different PView end, the ratio is
                // infinite and newWidth truncates to 0, which the check below leaves unchanged.
                var depthRatio = (v1 - v3) / (v2 - v3);
                newWidth = (int) (gridSize.Samples / depthRatio);
            }
            else
            {
                // Covers only the first VFusionLevel slots; unused ones, which
                // InitializeVFusionFrameAngles fills with fixed tilts, are skipped.
                var maxValue = _frameParm.Take(_vfusionParams.VFusionLevel)
                        .Select(x => Math.Abs(x.FrameTilt)).DefaultIfEmpty(0).Max();
                // With no active slots the Max falls back to 0, and cos(0) keeps the width, so
                // nothing changes.
                newWidth = (int) (gridSize.Samples * Math.Cos(maxValue));
            }

            // A zero result would be an empty grid, so the size is left as it was.
            if (newWidth != 0 && newWidth != gridSize.Samples)
            {
                gridSize.Samples = newWidth;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the stage and its compounds to a state where the next Enable or Execute re-reads
        /// everything.
        /// </summary>
        public override void Disable()
        {
            base.Disable();

            foreach (var fusion in _otvfCompounds)
            {
                fusion.Disable();
            }

            // Only active slots are cleared here; InitializeVFusionFrameAngles already resets the
            // rest.
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                _frameParm[i].ChangedFrame = false;
                _frameParm[i].ValidFrame = false;
            }
            _bFrameRateCB = false; //force re-init incase of change while disabled
            // Matches the reset that SetRunMode performs.
            _lastExecuteTime = TimeStamp.ErrorTime;
        }

        /// <summary>
        /// On managed disposal the stage is disabled, and then the algorithm and every compound are
        /// released; base disposal runs first.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                Disable();
                if (_vfuAlg != null) _vfuAlg.Dispose();

                foreach (var fusion in _otvfCompounds)
                {
                    fusion.Dispose();
                }
            }
        }

        /// <summary>
        /// Marks the geometry changed when the valid-lines message arrives and an OTVF strategy is
        /// active, so the next Execute rebuilds the slot tables and re-inits the algorithm with the
        /// new valid-line data.
        /// </summary>
        protected override void CallbacksFromInterval(DataManageMessage m)
        {
            base.CallbacksFromInterval(m);

            //smart reco.
            if (m.Description == UpdateIdEnum.ValidLinesDone)
            {

                if (_modeRecord.GetParameter<OTVFStrategy>(RecordParams.TVFStrategy,
                        OTVFStrategy.None) != OTVFStrategy.None)
                {
                    _geometryChanged = true;
                }

            }
        }

        /// <summary>
        /// Sets the stage rate to the processing rate times the fusion level, e.g. 10 with 3 slots
        /// gives 30, and flags _bFrameRateCB so Execute rebuilds the slot tables.
        /// </summary>
        protected override void DMC_FrameRate()
        {
            if (_inputProcessCache.TryGetParameter<double>(ParamCategoryEnum.Iteration,
                RecordParams.VFUProcRate, out var v))
            {
                _frameRate.New = v * _vfusionParams.VFusionLevel;
                _bFrameRateCB = true;
            }

            if (_frameRate.Changed() && "MotionRegistrateMean" == _vfuType)    //only requires re-init if motionregistration present
                _geometryChanged = true;
        }

        /// <summary>
        /// Resets the fusion parameters, rebuilds the slots with the level taken from the record,
        /// reads settings from the render record and picks the algorithm. It returns false only
        /// when frames must be saved but FrameProcessing fails, and that happens before any
        /// sub-filter is touched.
        /// </summary>
        public override bool Enable()
        {
            _in3D = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.CorecLink_Cine);
            if (ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.SaveFramesOption) &&
                    !FrameProcessing())
                return false;

            // Sub-filters and compounds are initialized before the base and the compounds are
            // enabled.
            InitSubFilters(Subchain);
            InitSubFilters(_otvfCompounds);
            SetProcessorParam(ProcessorCmdEnum.ProcessLevel, (byte)2);

            base.Enable();

            foreach (var fusion in _otvfCompounds)
            {
                fusion.Enable();
            }

            _initialized = false;
            _geometryChanged = true;
            _vfusionParams.ReferenceFrameIndex = 0;
            // This level of 0 is replaced by InitializeVFusionFrameAngles(true) below, which must
            // precede UpdateProcParams because a level of 1 makes that method recreate the
            // algorithm.
            _vfusionParams.VFusionLevel = 0;
            _vfusionParams.Width = 0;
            _vfusionParams.Height = 0;
            _vfusionParams.NeedleEnhanceAngle = 0.4363323129985824;//25 * Math.PI / 180;
            _vfusionParams.NeedleEnhanceOn = false;
            _vfusionParams.NeedleEnhanceV2Angle = 0.4363323129985824;//25 * Math.PI / 180;
            _vfusionParams.NeedleEnhanceV2On = false;
            _lastInputGridSize = IVector3D.Zero;
            // true lets the level follow the number of tilt entries; later calls from Execute pass
            // false and throw if that count changes.
            InitializeVFusionFrameAngles(true);

            if (_renderRecord.TryGetParameter<bool>(ParamCategoryEnum.Render, RecordParams.SmartFocus,
                out var v1))
            {
                _vfusionParams.isSmartFocus = v1;
            }

            if (_renderRecord.TryGetParameter<bool>(ParamCategoryEnum.Render, RecordParams.NeedleEnhance,
                out var v2))
            {
                _vfusionParams.NeedleEnhanceOn = v2;
            }

            // Angles are taken as stored, with no degree conversion, since SaveStateToDataManager
            // writes the already converted radian fields back to this record.
            if (_renderRecord.TryGetParameter<double>(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceAngle,
                out var v3))
            {
                _needleEnhanceAngle = v3;
            }

            if (_renderRecord.TryGetParameter<bool>(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceInConvexProbe,
                out var v4))
            {
                _vfusionParams.IsUseAfterConvexNeedle = v4;
            }

            if (_renderRecord.TryGetParameter<double>(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceAngleInConvexProbe,
                out var v5))
            {
                _curveneedleEnhanceAngle = v5;
            }

            // The result also reaches the algorithm through _vfusionParams.ConvexProbe.
            isConvexProbe = !_modeRecord.GetDirectValue<bool>(RecordParams.LinearScan, false, true) &&
                    !_modeRecord.GetDirectValue<bool>(RecordParams.TView, false, true);

            _vfusionParams.ConvexProbe = isConvexProbe;

            if (_renderRecord.TryGetParameter<bool>(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceV2,
                out var v6))
            {
                _vfusionParams.NeedleEnhanceV2On = v6;
            }

            if (_renderRecord.TryGetParameter<double>(ParamCategoryEnum.Render,
                RecordParams.NeedleEnhanceV2Angle, out var v7))
            {
                _needleEnhanceV2Angle = v7;
            }

            // Fixed tuning values from the VFusionFilter resource section, with the given defaults
            // when a key is absent.
            _vfusionParams.FilterTimes = ImagePPRes.GetValue("VFusionFilter", "FilterTimes", 5);
            _vfusionParams.FilterMethod = ImagePPRes.GetValue("VFusionFilter", "FilterMethod", -0.85d);
            _vfusionParams.EdgeThreshold = ImagePPRes.GetValue("VFusionFilter", "EdgeThreshold", 85);
            _vfusionParams.NeedleEnhanceV2AngleCount =
                    ImagePPRes.GetValue("VFusionFilter", "NeedleEnhanceV2AngleCount", 6);

            // The index and default angle stay as previously set when the render record lacks
            // them; Execute later fills zero values from resources.
            if (_renderRecord.TryGetParameter<int>(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceV2AngleIndex,
                out var v8))
                _vfusionParams.NeedleEnhanceV2AngleIndex = v8;
            if (_renderRecord.TryGetParameter<double>(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceV2DefaultAngle,
                out var v9))
                _vfusionParams.NeedleEnhanceV2DefaultAngle = v9;

            // Relies on the level set by InitializeVFusionFrameAngles above.
            UpdateProcParams();

            _initialized = true;
            // _initProcessing can start false because _geometryChanged, set above, already makes
            // the first frame take the init path.
            _initProcessing = false;
            _bFrameRateCB = false;

            return true;
        }

        /// <summary>
        /// Produces one fused frame or null. Setup runs under the lock; then come the grid, the
        /// needle gain and one of three output paths. On failure the output is disposed and the
        /// processing request is carried to the next call through _initProcessing.
        /// </summary>
        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            IgnoreOnDuplicate = false; // Reset flag

            List<Frame> inputFrames;
            var rpStats = ServiceManager.Instance.GetService<IRuntimePerformance>();
            // A local constant false, so the numbered VFusion2 traces below do not print.
            var Debug = false;
            bool isNeedleEnhanceChanged, isSmartFocus;
            // Read once, so input gathering and processing use the same strategy.
            var otvfStrategy = _modeRecord.GetParameter<OTVFStrategy>(RecordParams.TVFStrategy, OTVFStrategy.None);
            var isConvexEn = false;
            // The lock covers PreExecute, the slot rebuild and input gathering; grid, gain and
            // combine run after it is released.
            lock (_mutex)
            {
                Logger.ForceWriteLineIf(Debug, "VFusion2-1");

                // Also yields the needle-change and smart-focus flags that decide on re-init
                // below.
                if (!PreExecute(dmTimeStamp, out isNeedleEnhanceChanged, out isSmartFocus, getInput))
                {
                    IgnoreOnDuplicate = true;
                    return null;
                }

                Logger.ForceWriteLineIf(Debug, "VFusion2-2");

                //缓存每一帧B线P线信息
                if (_vfusionParams.NeedleEnhanceOn && isConvexProbe && _vfusionParams.IsUseAfterConvexNeedle)
                {
                    // Only a frame whose DataId equals the last slot number or the middle one
                    // qualifies: with level 5 that is DataId 4 or 2 (5 / 2 = 2 in integer
                    // division). Its SAngle becomes both the fusion angle and the convex angle.
                    if (_inputFrame != null && (_inputFrame.DataId == _vfusionParams.VFusionLevel - 1 ||
                                                _inputFrame.DataId == _vfusionParams.VFusionLevel / 2))
                    {
                        isConvexEn = true;
                        _vfusionParams.NeedleEnhanceAngle = _inputFrame.SAngle;
                        _curveneedleEnhanceAngle = _inputFrame.SAngle;
                    }
                }
                else
                {
                    // Leaving the convex needle mode clears the record's cached convex frames.
                    _modeRecord.ResetConvexNeedleFrameDictionary();
                }

                // With smart focus on, the settings are written back to the render record on each
                // frame.
                if (isSmartFocus)
                {
                    SaveStateToDataManager();
                }
                Logger.ForceWriteLineIf(Debug, "VFusion2-3");

                // A rebuild with updateLevel false keeps VFusionLevel and throws if the number of
                // tilt entries no longer matches it.
                if (_geometryChanged ||
                        _bFrameRateCB || isNeedleEnhanceChanged)
                {
                    _bFrameRateCB = false;  //_geometryChanged is overwriting frame rate only call need to store state so frame rate gets set later
                    InitializeVFusionFrameAngles(false);
                }

                Logger.ForceWriteLineIf(Debug, "VFusion2-4");

                // Any slot without a usable frame makes the whole list null, so no output is
                // produced for this input.
                inputFrames = InitializeInputFrames(otvfStrategy);
                Logger.ForceWriteLineIf(Debug, "VFusion2-5");

                if (inputFrames == null || inputFrames.Count == 0)
                    return null;
            }
            var usingFrameData = false;

            //if ReferenceFrame is non-default use that frame and copy to output
            if (RunModeEnum.Live == _runMode && _outputGridSize == IVector3D.Zero)
            {
                if (_inputProcessCache.TryGetParameter(RecordParams.PviewUsed, out object paramObj))
                {
                    // Copy mode applies when PviewUsed equals 1; the value is unboxed as an int.
                    usingFrameData = 1 == (int) paramObj;
                }
            }
            var inputGridSize = inputFrames[0].GridSize;
            var currentTime = _inputFrame.FrameTime;
            // Setting _geometryChanged here also makes doProcessing true, so a new input size
            // re-inits the algorithm in this same call.
            if (_lastInputGridSize != inputGridSize || _geometryChanged)
            {
                _lastInputGridSize = inputGridSize;
                Logger.ForceWriteLine("VFusion.GridSize({0})", _lastInputGridSize);
                _geometryChanged = true;
                _outputGridSize = inputGridSize;
                // Starts from the input size, which ChangeGridSize narrows in place.
                ChangeGridSize(ref _outputGridSize, (double)currentTime);
            }
            Logger.ForceWriteLineIf(Debug, "VFusion2-7");

            // A direct copy needs equal grids, so a narrowed output falls back to fusion.
            if (usingFrameData && _outputGridSize != inputGridSize)
            {
                usingFrameData = false;
            }

            var outputFrame = SetupOutputFrame(currentTime, _outputGridSize, _outputSampleType);
            // Returns before _geometryChanged is cleared, so the grid work is repeated on the next
            // call.
            if (outputFrame == null)
                return null;

            Logger.ForceWriteLineIf(Debug, "VFusion2-8");

            // Re-init is needed when smart focus is on, the geometry changed or the needle setting
            // changed; _initProcessing adds a carried-over request.
            var doProcessing = isSmartFocus || _geometryChanged || isNeedleEnhanceChanged;
            if ((_vfusionParams.NeedleEnhanceOn && (doProcessing || _initProcessing)))
            {
                // The general angle is loaded first, so the convex comparison below measures the
                // convex angle against it.
                _vfusionParams.NeedleEnhanceAngle = _needleEnhanceAngle;
                if (isConvexProbe)
                {
                    // Records whether the convex angle departs from the general one before
                    // replacing it.
                    _curveneedleChanged = Math.Abs(_vfusionParams.NeedleEnhanceAngle - _curveneedleEnhanceAngle) > 1e-5;
                    _vfusionParams.NeedleEnhanceAngle = _curveneedleEnhanceAngle;
                }

                // The gain grows more negative as the angle passes 0.3491: angle 0.5 gives -10 -
                // (0.1509 / 3.1415 * 90 * 0.5), about -12.16; at or below the threshold it stays
                // -10.
                if (Math.Abs(_vfusionParams.NeedleEnhanceAngle) > 0.3491)
                    _vfusionParams.NeedleAdjustGain =
                            -10.0 - (Math.Abs(_vfusionParams.NeedleEnhanceAngle) - 0.3491) / 3.1415 * 90.0 * 0.5;
                else
                    _vfusionParams.NeedleAdjustGain = -10.0;
            }

            // Runs after the first needle block, so when both variants are on, the gain from the
            // V2 angle wins.
            if ((_vfusionParams.NeedleEnhanceV2On && (doProcessing || _initProcessing)))
            {
                _vfusionParams.NeedleEnhanceV2Angle = _needleEnhanceV2Angle;

                // A zero index or default angle counts as unset; the resource defaults are 1 and
                // 25.
                if (_vfusionParams.NeedleEnhanceV2AngleIndex == 0)
                    _vfusionParams.NeedleEnhanceV2AngleIndex =
                            ImagePPRes.GetValue("VFusionFilter", "NeedleEnhanceV2AngleIndex", 1);

                if (_vfusionParams.NeedleEnhanceV2DefaultAngle == 0)
                    _vfusionParams.NeedleEnhanceV2DefaultAngle =
                            ImagePPRes.GetValue("VFusionFilter", "NeedleEnhanceV2DefaultAngle", 25);

                // Same gain formula as the first needle variant, applied to the V2 angle.
                if (Math.Abs(_vfusionParams.NeedleEnhanceV2Angle) > 0.3491)
                    _vfusionParams.NeedleAdjustGain =
                            -10.0 - (Math.Abs(_vfusionParams.NeedleEnhanceV2Angle) - 0.3491) / 3.1415 * 90.0 * 0.5;
                else
                    _vfusionParams.NeedleAdjustGain = -10.0;
            }

            var isCopySuccess = false;
            if (usingFrameData)
            {
                // Copies the reference slot, which is the last slot with a near-zero tilt.
                isCopySuccess = outputFrame.CopyFrameData(inputFrames[_vfusionParams.ReferenceFrameIndex]);
            }
            else if (isConvexEn && inputFrames.Count > 0)
            {
                isCopySuccess = ProcessConvexNeedleFrame(doProcessing || _initProcessing, inputGridSize, inputFrames,
                        _inputFrame, outputFrame);

                // Called whether or not the copy succeeded.
                _modeRecord.AllocateConvexNeedleFramePtr(outputFrame.FrameTime.Time);
            }
            else
            {
                // Normal fusion path: it inits the algorithm when processing is needed and then
                // combines every active slot.
                isCopySuccess = ProcessFrames(doProcessing || _initProcessing, inputGridSize, inputFrames, outputFrame,
                        otvfStrategy);

                if (_dumpFrame)
                    outputFrame.Dump(@"D:\FrameDump\" + GetName());

            }
            Logger.ForceWriteLineIf(Debug, "VFusion2-9");

            if (!isCopySuccess)
            {
                // Keeps a failed processing request pending; _geometryChanged is cleared below
                // anyway, so the retry depends on this flag.
                _initProcessing |= doProcessing;
                outputFrame.Dispose();
            }
            else
            {
                _initProcessing = false;
            }

            _geometryChanged = false;
            // Updated on success and failure alike.
            _lastExecuteTime = outputFrame.FrameTime;

            if (!isCopySuccess) return null;

            FinishFrameProcessing(outputFrame);

            return outputFrame;
        }

        /// <summary>
        /// Acts only with the 3D cine option: the output takes the input's volume location and
        /// joins RealtimeProcessingOutput when FrameProcessing holds, or it is enabled when output
        /// frames are cached.
        /// </summary>
        protected override void FinishFrameProcessing(Frame outputFrame, bool checkFrameTime = true)
        {
            if (_in3D && outputFrame != null)
            {
                if (FrameProcessing())
                {
                    var volumePosition = _inputFrame.GetVolumeLocation();
                    outputFrame.SetVolumeLocation(volumePosition);
                    RealtimeProcessingOutput.Add(outputFrame);
                }
                else if (_cacheOutputFrame)
                {
                    outputFrame.EnableFrame(true);
                }
            }
        }

        /// <summary>
        /// Rebuilds the slot tables from the mode record. Each input id with a TVFBeamIndex becomes
        /// a (data id, tilt) pair, with tilt 0 under plane wave, and with the VFusionV2 resource
        /// set the entry at VFusionV2PosIndex (default 3) is removed. updateLevel true sets
        /// VFusionLevel to the pair count, while false requires the two to match. Active slots get
        /// their data id, tilt and a reset time; the rest get a fixed tilt, cleared flags and id
        /// 0xff.
        /// </summary>
        private void InitializeVFusionFrameAngles(bool updateLevel)
        {
            var otvfCompFrames = new List<Tuple<int, double>>();
            var j = 0;
            var bUsePlaneWave = _modeRecord.GetParameter<bool>(RecordParams.PlaneWave);

            var otvfPhaseOffSet = _modeRecord.GetParameter<double[]>(RecordParams.otvfPhaseOffSet, Array.Empty<double>(), TimeStamp.LastTime);

            double beamIndex = 0;
            foreach (var id in _modeRecord.GetTotalInputIds())
            {
                try
                {
                    // Ids without the parameter are skipped, so the pair count can be lower than
                    // the number of input ids.
                    if (_modeRecord.TryGetParameter(id, RecordParams.TVFBeamIndex, ref beamIndex))
                    {
                        if (bUsePlaneWave)
                        {
                            otvfCompFrames.Add(Tuple.Create(id, 0.0));
                        }
                        else
                        {
                            otvfCompFrames.Add(Tuple.Create(id, beamIndex));
                        }
                        j++;
                    }
                }
                catch (Exception)
                {
                    // Logs which entry failed, then rethrows the original exception.
                    Logger.WriteLineError("InitializeVFusionFrameAngles. failed at loop:{0}", j);
                    throw;
                }
            }
            if (ResourceManager.GetValue("Product-GeneralSpecification", "VFusionV2", 0) == 1)
            {
                int vfusionV2NoPosIndex = ResourceManager.GetValue("Product-GeneralSpecification", "VFusionV2PosIndex", 3);
                otvfCompFrames.RemoveAt(vfusionV2NoPosIndex);
                j--;
            }

            if (updateLevel)
            {
                _vfusionParams.VFusionLevel = otvfCompFrames.Count;
            }
            else if (otvfCompFrames.Count != _vfusionParams.VFusionLevel)
            {
                // The slot tables would otherwise disagree with the level already given to the
                // algorithm; only Enable lets the level change.
                throw new InvalidOperationException(
                            "VFusion filter, vfusion level doesn\'t match with vfusion angles.");
            }

            for (var i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                DataIds[i] = otvfCompFrames[i].Item1;
                if (ResourceManager.GetValue("Product-GeneralSpecification", "VFusionV2", 0) == 1)
                {
                    DataIds[i] = i;
                }
                var idx = otvfCompFrames[i].Item2;
                _otvfCompounds[i].VFusionAngle = idx;
                _frameParm[i].FrameTilt = idx;
                // -1 marks that no frame has been seen, so InitializeInputFrames reports the slot
                // as changed when a frame arrives.
                _frameParm[i].FrameTime = -1;

                // When several tilts are near zero the last one wins; if none is, the previous
                // reference index is kept.
                if (NumericExtension.NearlyEqual(otvfCompFrames[i].Item2, 0))
                {
                    _vfusionParams.ReferenceFrameIndex = i;
                }
            }

            for (var i = _vfusionParams.VFusionLevel; i < MaxFramesVFU; i++)
            {
                if (bUsePlaneWave)
                {
                    _frameParm[i].FrameTilt = 0;
                }
                else
                {
                    // Fixed filler tilt for unused slots outside plane wave; ChangeGridSize skips
                    // these slots.
                    _frameParm[i].FrameTilt = 6.2832;
                }
                _frameParm[i].ChangedFrame = false;
                _frameParm[i].ValidFrame = false;
                _frameParm[i].FrameTime = -1;
                DataIds[i] = 0xff;
            }

            // Offsets are assigned by array position from slot 0, independent of VFusionLevel.
            for (var i = 0; i < otvfPhaseOffSet.Length; i++)
                _frameParm[i].PhaseOffSet = otvfPhaseOffSet[i];

            Logger.ForceWriteLineIf(_debugMe, "OTVF: "+ string.Join(",", otvfPhaseOffSet));
        }

        /// <summary>
        /// Handles no parameter reads and reports NotHandled with a null value.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName,
            out object param)
        {
            param = null;
            return ProcessMgr.ParamResult.NotHandled;
        }

        /// <summary>
        /// Walks neighbours in the given direction from baseFrame until one carries dataId, then
        /// runs it through every Subchain filter in order. The result is returned only if the found
        /// frame and the processed frame both match the current input's grid and the processed
        /// frame keeps dataId; otherwise it is null.
        /// </summary>
        private Frame FindSpecificAngleFrame(Frame baseFrame, int dataId, SearchTypeEnum searchType)
        {
            var frame = baseFrame;
            while (frame != null && frame.DataId != dataId)
                frame = frame.FindNeighbour(searchType, true, 1);

            if (frame != null &&  frame.GridSize == _inputFrame.GridSize)
            {
                if (_dumpFrame)
                    frame.Dump(@"D:\FrameDump\InputFrame");
                foreach (var filter in Subchain)
                {
                    // Each filter's output becomes the next filter's input.
                    frame = filter.Execute(frame);
                    if (_dumpFrame)
                        frame.Dump(@"D:\FrameDump\" + filter.GetName());
                }

                if (frame != null && frame.GridSize == _inputFrame.GridSize && frame.DataId == dataId)
                {
                    return frame;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the fused input for slot idx from the nearest previous frame that carries the
        /// slot's data id. It returns null if that frame's grid differs, or if its tilt and
        /// phase-offset arrays, read at its own time, differ from those of the current input.
        /// Otherwise each zone's part of the frame is interpolated with its own tilt and offset,
        /// the compound for the data id merges the zones, and the remaining Subchain filters run on
        /// the result.
        /// </summary>
        private Frame GetOtvfFusionFrame(Frame currentInput, int idx, double[] inputFrameotvfTilts, double[] inputFrameotvfOffsets)
        {
            Frame otvfFusionFrame = null;
            var frame = currentInput;
            var dataId = DataIds[idx];
            while (frame != null && frame.DataId != dataId)
                frame = frame.FindNeighbour(SearchTypeEnum.Previous, true, 1);
            if (frame != null && frame.GridSize == _inputFrame.GridSize)
            {
                // this current may sometimes change at the lastest frame.
                var currentOtvfCompArray = _modeRecord.GetParameter<double[]>(RecordParams.otvfTiltValues, Array.Empty<double>(), frame.FrameTime);
                var currentOtvfPhaseOffset = _modeRecord.GetParameter<double[]>(RecordParams.otvfPhaseOffSet, Array.Empty<double>(), frame.FrameTime);

                // Compared with a tolerance of 1e-6 per element, so frames acquired under other
                // OTVF settings are rejected.
                var sameTilt = DoubleArrayIsEqual(inputFrameotvfTilts, currentOtvfCompArray) &&
                               DoubleArrayIsEqual(inputFrameotvfOffsets, currentOtvfPhaseOffset);
                if (!sameTilt)
                {
                    return null;
                }

                var activeZones = _modeRecord.GetParameter<int>(RecordParams.OtvfNumOfZones, 3, frame.FrameTime);
                 // Splits the allocation evenly; any remainder after the division is not assigned
                 // to a zone.
                 var numberOfLinesPerZone = frame.AllocatedSize() / activeZones;

                // inputs can be handled like this. and next, groupd these and adjust their steer angle.don`t forget to consider null!!
                for (var zone = 0; zone < activeZones; zone++)
                {
                    var framePointer = frame.FramePtr() + zone * numberOfLinesPerZone;
                    var subFrame = Frame.CreateFrame(framePointer, frame.GridSize, frame.GridSize.Samples,
                            frame.SampleSize, frame.FrameTime);//just CreateFrame ,use subFrame's CopyData

                    // Before Subchain[0] runs, tilt entry idx * activeZones + zone is set on it:
                    // slot 1 with 3 zones uses entries 3, 4 and 5, and offsets wrap by modulo, so
                    // a 2-entry offset array gives 1, 0, 1.
                    subFrame.CopyProfile(frame);
                    subFrame.ProcessLevel = frame.ProcessLevel;

                    ((Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter.VFusionInterpFProcessorImpl)Subchain[0]).OtvfTilt = currentOtvfCompArray[idx * activeZones + zone];
                    ((Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter.VFusionInterpFProcessorImpl)Subchain[0]).OtvfOffset = currentOtvfPhaseOffset[(idx * activeZones + zone) % currentOtvfPhaseOffset.Length];
                    if (_dumpFrame && subFrame.ProcessLevel == 0)
                        subFrame.Dump(@"D:\FrameDump\beforeVFUTransform" + zone, numberOfLinesPerZone);

                    // Only the interpolator runs per zone, and its return value is not kept; the
                    // compound below reads the parent frame.
                    Subchain[0].Execute(subFrame);
                    if (_dumpFrame)
                        subFrame.Dump(@"D:\FrameDump\otvfCompoundInputs" + zone,
                            numberOfLinesPerZone);
                }
                // Level 1, the interpolator's level from the constructor, is set only after all
                // zones are done.
                frame.ProcessLevel = 1;

                // Indexed by data id rather than by slot, so the data ids here must lie within
                // 0..8.
                var otvfCompFistFrame = _otvfCompounds[dataId].Execute(frame);

                otvfCompFistFrame.CopyProfile(frame);
                if (_dumpFrame)
                    otvfCompFistFrame.Dump(@"D:\FrameDump\otvfCompoundOutputs");

                // The remaining Subchain filters run next, leaving out the interpolator already
                // applied per zone.
                otvfFusionFrame = otvfCompFistFrame;

                // we can directly call subchain[1] to subchain[n]
                foreach (var filter in Subchain.Skip(1))
                {
                    otvfFusionFrame = filter.Execute(otvfFusionFrame);
                }
                // A filter that returns a new frame gets the compound frame's profile.
                if (otvfFusionFrame != otvfCompFistFrame)
                {
                    otvfFusionFrame.CopyProfile(otvfCompFistFrame);
                }
            }

            return otvfFusionFrame;
        }

        /// <summary>
        /// Forwards any parameter to every compound; SetDmrParamImpl calls this before its own
        /// switch, so the compounds also see parameters this stage reports as Unsupported.
        /// </summary>
        public void SetOtvfImpParam(DataModelBase dataModelBase, RecordParams paramName, object param)
        {
            foreach (var otvf in _otvfCompounds)
                otvf.SetDmrParam(dataModelBase, paramName, param);
        }

        /// <summary>
        /// Treats one input frame as count slices laid end to end and returns slice idx. With
        /// AllocatedSize 3000 and count 3, each slice is 1000 long and slice 2 starts at offset
        /// 2000. The slice is interpolated by Subchain[0], then rewrapped as a frame whose time is
        /// shifted by idx * 1e-5 (+2e-5 for slice 2), so the slices carry distinct times, and the
        /// later filters run on it unless in 3D.
        /// </summary>
        private Frame GetOtvfSingleFrame(Frame currentInput, int idx, int count)
        {
            Frame otvfSingelFrame = null;
            var frame = currentInput;
            var length = frame.AllocatedSize() / count;
            var dataId = DataIds[idx];
            var framePointer = frame.FramePtr() + idx * length;
            var subFrame = Frame.CreateFrame(framePointer, frame.GridSize, frame.GridSize.Samples,
                    frame.SampleSize, frame.FrameTime);

            // Forces the slot's data id onto the slice, since all slices share one parent frame.
            subFrame.ForceSetProfile(dataId, frame.GetVolumeLocation());
            subFrame.ProcessLevel = frame.ProcessLevel;

            Subchain[0].Execute(subFrame);
            // The parent is marked level 1 only after the last slice, so earlier slices copy the
            // parent's original level.
            if (idx == count - 1)
            {
                frame.ProcessLevel = 1;
            }

            otvfSingelFrame = Frame.CreateFrame(frame.FramePtr() + idx * length, frame.GridSize,
                    frame.GridSize.Samples, frame.SampleSize, frame.FrameTime + idx * 1e-5);

            otvfSingelFrame.ForceSetProfile(dataId, frame.GetVolumeLocation());

            foreach (var filter in Subchain.Skip(1))
            {
                // In 3D the slice is returned straight after interpolation.
                if (!_in3D) otvfSingelFrame = filter.Execute(otvfSingelFrame);
            }

            return otvfSingelFrame;
        }

        /// <summary>
        /// Gathers one frame per active slot according to the OTVF strategy; without a strategy it
        /// searches previous frames first and, outside Store mode, next frames. A missing slot
        /// makes the call return null. It then applies the convex reference adjustment and updates
        /// each slot's ValidFrame, ChangedFrame and FrameTime.
        /// </summary>
        private List<Frame> InitializeInputFrames(OTVFStrategy otvfStrategy)
        {
            var inputFrameList = new List<Frame>();
            var currentInput = _inputFrame;

            // Read at the current input's time; these are the reference values that every
            // fusion-slot frame must match.
            var otvfCompArray = _modeRecord.GetParameter<double[]>(RecordParams.otvfTiltValues, Array.Empty<double>(), _inputFrame.FrameTime);
            var otvfOffsetArray = _modeRecord.GetParameter<double[]>(RecordParams.otvfPhaseOffSet, Array.Empty<double>(), _inputFrame.FrameTime);
            for (var idx = 0; idx < _vfusionParams.VFusionLevel; idx++)
            {
                var dataId = DataIds[idx];

                Frame frame = null;
                if (otvfStrategy == OTVFStrategy.FusionAcrossZonesIncreasingOrder)
                    frame = GetOtvfFusionFrame(currentInput, idx, otvfCompArray, otvfOffsetArray);
                else if (otvfStrategy == OTVFStrategy.SingleAcrossZonesIncreasingOrder)
                    frame = GetOtvfSingleFrame(currentInput, idx, _vfusionParams.VFusionLevel);
                else
                {
                    frame = FindSpecificAngleFrame(currentInput, dataId, SearchTypeEnum.Previous);
                    if (frame == null && _runMode != RunModeEnum.Store)
                    {
                        frame = FindSpecificAngleFrame(currentInput, dataId, SearchTypeEnum.Next);
                    }
                }
                if (frame == null)
                {
                    return null;
                }
                inputFrameList.Add(frame);
            }

            // The adjustment runs only when a convex reference slot is set and both slot 0 and
            // that slot want data id 0.
            var convexPos = _modeRecord.GetParameter<int>(RecordParams.ConvexReferencePos, 0);
            if (convexPos > 0 && DataIds[0] == 0 && DataIds[0] == DataIds[convexPos])
            {   
                //DataIds：0,1,-1,0,1
                //inputFrameList：（输出帧）index0--dataId 0,           index1--dataId 1,           index2--dataId -1,          index3--dataId 0,        index4--dataId 1
                //_inputFrame：0,-1,1,-1/0,1
                //前5帧Pviewmax没有-1，需要将第一个0-dataId的对应时间拿到 RawInput
                //convexPos是正数且LinearValidLength为零的始终在index0，LinearValidLength非零的有可能在index0和index3
                //最终，使用的数目是一致的，在0和convexPos上
                var inputFrame = _modeRecord.RawInput.GetFrame(inputFrameList[0].FrameTime, true)
                        .FindNeighbour(SearchTypeEnum.Previous, true, 1);
                // Starts from the raw frame just before slot 0's frame and finds the earlier frame
                // with data id 0.
                inputFrame = FindSpecificAngleFrame(inputFrame, 0, SearchTypeEnum.Previous);

                if (inputFrame != null)
                {
                    var tsFirst = inputFrameList[1].FrameTime;

                    // The extra frame replaces whichever of slot 0 or convexPos it fits. With slot
                    // 1 at time 5, slot 0 at 8 and the found frame at 6, |6-5| = 1 < |8-5| = 3, so
                    // it goes to slot 0; with slot 1 at 10 the comparison is 4 against 2, so it
                    // goes to convexPos.
                    var indexPos = (Math.Abs(inputFrame.FrameTime - tsFirst) <
                                    Math.Abs(inputFrameList[0].FrameTime - tsFirst))
                            ? 0
                            : convexPos;
                    inputFrameList[indexPos] = inputFrame;
                }

                var outputFrame = inputFrameList[0];
                // If slot 0 now holds the frame that sat at convexPos on the last call, the two
                // slots trade frames.
                if (Utilities.NumericTools.AlmostEquals(outputFrame.FrameTime.Time, _lastCopyFrameTime))
                {
                    (inputFrameList[0], inputFrameList[convexPos]) = (inputFrameList[convexPos], outputFrame);
                }

                // Remembered for the next call's swap test.
                _lastCopyFrameTime = (double)inputFrameList[convexPos].FrameTime;
            }
            for (var zone = 0; zone < _vfusionParams.VFusionLevel; zone++)
            {
                _frameParm[zone].ValidFrame = true;
                var ts = inputFrameList[zone].FrameTime;
                // Flags slots whose frame time moved since the last call; the array goes on to
                // init and combine.
                _frameParm[zone].ChangedFrame = !Utilities.NumericTools.AlmostEquals(_frameParm[zone].FrameTime, ts);
                _frameParm[zone].FrameTime = (double)ts;
            }

            // When both convex slots changed, the one with the older time (slot 0 on a tie) is
            // marked unchanged, so only the newer of the pair counts as new.
            if (convexPos > 0)
            {
                var parm0 = _frameParm[0];
                var parm1 = _frameParm[convexPos];
                if (parm0.ChangedFrame && parm1.ChangedFrame)
                {
                    var keepIndex = parm0.FrameTime > parm1.FrameTime ? convexPos : 0;
                    _frameParm[keepIndex].ChangedFrame = false;
                }
            }

            return inputFrameList;
        }

        /// <summary>
        /// Element-wise comparison within 1e-6; a null on either side counts as unequal, and two
        /// empty arrays count as equal.
        /// </summary>
        private bool DoubleArrayIsEqual(double[] src, double[] dst)
        {
            if (src == null)
                return false;
            if (dst == null)
                return false;
            if (src.Length != dst.Length)
                return false;

            for (var i = 0; i < src.Length; i++)
                if (Math.Abs(src[i] - dst[i]) > 1e-6)
                    return false;
            return true;
        }

        /// <summary>
        /// Produces per-slot valid lengths in samples. At level 1 there is one array of Height
        /// entries, each the full length. Otherwise each slot's VFusionValidLines fractions, looked
        /// up for its data id at its frame time, are scaled and truncated, so 0.5 of 600 gives 300.
        /// A failed lookup logs and skips that slot, which shortens the list, and makes the result
        /// false, while later slots are still read.
        /// </summary>
        private bool GetValidLenghts(IList<Frame> frames, int totalLength, out List<int[]> lengths)
        {
            lengths = new List<int[]>();
            var ret = true;
            if (_vfusionParams.VFusionLevel == 1)
            {
                int[] dn = new int[_vfusionParams.Height];
                lengths.Add(dn);

                for (var j = 0; j < _vfusionParams.Height; j++)
                {

                    dn[j] = totalLength;
                }
            }
            else
            {
                for (int j = 0; j < _vfusionParams.VFusionLevel; j++)
                {
                    // alloate memory space for combination.
                    double[] beams = null;
                    if (!_modeRecord.TryGetParameter(frames[j].DataId, RecordParams.VFusionValidLines, ref beams, frames[j].FrameTime))
                    {
                        ret = false;
                        Logger.WriteLineError("VFusion It is failed to get the valid length at level {0}", (object)j);
                    }
                    else
                    {
                        Logger.ForceWriteLineIf(_debugMe, "VFu: {0}, ({2}) at {1}.", frames[j].DataId, frames[j].FrameTime, beams.Length);
                        int[] dn = new int[beams.Length];
                        lengths.Add(dn);
                        for (int i = 0; i < beams.Length; i++)
                        {
                            dn[i] = (int)(beams[i] * totalLength);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Registers the parameters this stage accepts, with their value types; OtvfMaxWidth has no
        /// case in SetDmrParamImpl, which forwards it to the compounds and then reports
        /// Unsupported.
        /// </summary>
        private void InitializeCommands()
        {
            CommandEntries.AddRange(new[]
            {
                DataMgrHelper.Make<bool>(RecordParams.NeedleEnhance),
                DataMgrHelper.Make<double>(RecordParams.NeedleEnhanceAngle),
                DataMgrHelper.Make<double>(RecordParams.NeedleEnhanceAngleInConvexProbe),
                DataMgrHelper.Make<bool>(RecordParams.NeedleEnhanceInConvexProbe),
                DataMgrHelper.Make<double>(RecordParams.OtvfMaxWidth),
                DataMgrHelper.Make<bool>(RecordParams.SmartFocus),
                DataMgrHelper.Make<bool>(RecordParams.NeedleEnhanceV2),
                DataMgrHelper.Make<double>(RecordParams.NeedleEnhanceV2Angle),
                DataMgrHelper.Make<double>(RecordParams.NeedleEnhanceV2DefaultAngle),
                DataMgrHelper.Make<int>(RecordParams.NeedleEnhanceV2AngleIndex)
            });
        }

        /// <summary>
        /// Writes the algorithm type to the output cache and the render record, and the current
        /// needle and smart-focus settings to the Render category; the V2 index and default angle
        /// are written only while V2 is on. Angles are written as the radian fields. It ends with
        /// the algorithm saving its own parameters, so _vfuAlg must exist.
        /// </summary>
        private ProcessMgr.RunResult SaveStateToDataManager()
        {
            var retResult = true;

            _outputProcessCache.SetParameter(RecordParams.VFusionParams, _vfuType);
            _renderRecord.SetParameter(RecordParams.VFusionParams, _vfuType);

            _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.SmartFocus,
                    _vfusionParams.isSmartFocus);
            _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.NeedleEnhance,
                    _vfusionParams.NeedleEnhanceOn);
            _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceAngle,
                    _needleEnhanceAngle);
            _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceAngleInConvexProbe,
                    _curveneedleEnhanceAngle);
            _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceInConvexProbe,
                    _vfusionParams.IsUseAfterConvexNeedle);
            _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceV2,
                    _vfusionParams.NeedleEnhanceV2On);
            _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceV2Angle,
                    _needleEnhanceV2Angle);
            if (_vfusionParams.NeedleEnhanceV2On)
            {
                _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceV2AngleIndex,
                        _vfusionParams.NeedleEnhanceV2AngleIndex);
                _renderRecord.SetParameter(ParamCategoryEnum.Render, RecordParams.NeedleEnhanceV2DefaultAngle,
                        _vfusionParams.NeedleEnhanceV2DefaultAngle);
            }
            _vfuAlg.SaveParamsToDM();
            return retResult ? ProcessMgr.RunResult.Success : ProcessMgr.RunResult.Error;
        }

        /// <summary>
        /// Forwards the parameter to the compounds, then applies it here; the casts throw if the
        /// boxed type is wrong. Angle parameters arrive in degrees and are stored as radians, so 30
        /// becomes 0.5236, while the V2 default angle is stored unconverted.
        /// </summary>
        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dataModelBase,
            RecordParams paramName, object param)
        {
            var retResult = ProcessMgr.ParamResult.Success;
            SetOtvfImpParam(dataModelBase, paramName, param);
            switch (paramName)
            {
                case RecordParams.NeedleEnhanceV2:
                    _vfusionParams.NeedleEnhanceV2On = (bool) param;
                    break;
                case RecordParams.NeedleEnhance:
                    _vfusionParams.NeedleEnhanceOn = (bool) param;
                    break;
                case RecordParams.NeedleEnhanceAngle:
                    _needleEnhanceAngle = ((double) param / 180) * Math.PI;
                    break;
                case RecordParams.NeedleEnhanceAngleInConvexProbe:
                    _curveneedleEnhanceAngle = ((double) param / 180) * Math.PI;
                    break;
                case RecordParams.NeedleEnhanceInConvexProbe:
                    _vfusionParams.IsUseAfterConvexNeedle = (bool) param;
                    break;
                case RecordParams.NeedleEnhanceV2Angle:
                    _needleEnhanceV2Angle = ((double) param / 180) * Math.PI;
                    break;
                case RecordParams.SmartFocus:
                    // Only a real toggle requests re-init, so repeating the same value does not
                    // restart the algorithm.
                    if (_vfusionParams.isSmartFocus != (bool) param)
                    {
                        _vfusionParams.isSmartFocus = (bool) param;
                        _initProcessing = true;
                    }
                    break;
                case RecordParams.NeedleEnhanceV2AngleIndex:
                    _vfusionParams.NeedleEnhanceV2AngleIndex = (int) param;
                    break;
                case RecordParams.NeedleEnhanceV2DefaultAngle:
                    _vfusionParams.NeedleEnhanceV2DefaultAngle = (double) param;
                    break;
                default:

                    retResult = ProcessMgr.ParamResult.Unsupported;
                    break;
            }
            return retResult;
        }

        /// <summary>
        /// Restores settings from the Render category of the render record and returns true if at
        /// least one was present; when it returns false, the callers save state instead. The convex
        /// angle is kept while _curveneedleChanged is set.
        /// </summary>
        private bool ReadStateFromDataManager()
        {
            var retResult = false;

            var ns = ParamCategoryEnum.Render;
            if (_renderRecord.TryGetParameter<bool>(ns, RecordParams.SmartFocus, out var v1))
            {
                retResult = true;
                _vfusionParams.isSmartFocus = v1;
            }
            if (_renderRecord.TryGetParameter<bool>(ns, RecordParams.NeedleEnhance, out var v2))
            {
                retResult = true;
                _vfusionParams.NeedleEnhanceOn = v2;
            }
            if (_renderRecord.TryGetParameter<bool>(ns, RecordParams.NeedleEnhanceInConvexProbe, out var v3))
            {
                retResult = true;
                _vfusionParams.IsUseAfterConvexNeedle = v3;
            }
            if (_renderRecord.TryGetParameter<double>(ns, RecordParams.NeedleEnhanceAngle, out var v4))
            {
                retResult = true;
                _needleEnhanceAngle = v4;
            }
            if (_renderRecord.TryGetParameter<double>(ns, RecordParams.NeedleEnhanceAngleInConvexProbe, out var v5) &&
                    !_curveneedleChanged)
            {
                retResult = true;
                _curveneedleEnhanceAngle = v5;
            }

            if (_renderRecord.TryGetParameter<bool>(ns, RecordParams.NeedleEnhanceV2, out var v8))
            {
                retResult = true;
                _vfusionParams.NeedleEnhanceV2On = v8;
            }
            if (_renderRecord.TryGetParameter<double>(ns, RecordParams.NeedleEnhanceV2Angle, out var v9))
            {
                retResult = true;
                _needleEnhanceV2Angle = v9;
            }

            return retResult;
        }

        /// <summary>
        /// Picks the algorithm type: the PView resource when PView is present, else the record
        /// value, else the resource default. At level 1 the algorithm is recreated on every call
        /// whatever the type. At higher levels only a type change recreates it, and then only
        /// XreMean or MotionRegistrateMean are accepted; any other name throws after _vfuAlg is set
        /// to null.
        /// </summary>
        private void UpdateProcParams()
        {
            var oldVfu = _vfuType;
            if (_isPViewPresent)
            {
                _vfuType = ImagePPRes.GetValue("VFusionFilter", "VFusionTypeForPView", "MotionRegistrateMean");
            }
            else
            {
                _vfuType = _record.GetParameter<string>(ParamCategoryEnum.Record, RecordParams.VFusionParams,
                        string.Empty);
                if (string.IsNullOrEmpty(_vfuType))
                    _vfuType = ImagePPRes.GetValue("VFusionFilter", "VFusionType", "XreMean");
            }

            if (_vfusionParams.VFusionLevel == 1)
            {
                if (_vfuAlg != null)
                {
                    _vfuAlg.Dispose();
                }
                _vfuAlg = CreateVFusionAlgorithm(_vfuType, ImagePPRes);
            }
            else if (oldVfu != _vfuType)
            {
                if (_vfuAlg != null)
                {
                    _vfuAlg.Dispose();
                }
                if ("XreMean" == _vfuType)
                {
                    _vfuAlg = CreateVFusionAlgorithm(_vfuType, ImagePPRes);
                }
                else if ("MotionRegistrateMean" == _vfuType)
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

        /// <summary>
        /// Creates VFusionAlgorithm on Windows and VFusionAlgorithmNative elsewhere, both with the
        /// output cache and the render record.
        /// </summary>
        private IVFusionAlgorithm CreateVFusionAlgorithm(string vfuType, ImagePP imagePPRes)
        {
            if (ServiceManager.Os.IsWin())
                return new VFusionAlgorithm(vfuType, imagePPRes, _outputProcessCache, _renderRecord);

            return new VFusionAlgorithmNative(vfuType, imagePPRes, _outputProcessCache, _renderRecord);
        }

        /// <summary>
        /// Propagates the mode to every compound and clears the last execute time, as Disable does.
        /// </summary>
        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);
            foreach (var fusion in _otvfCompounds)
                fusion.SetRunMode(runMode);
            _lastExecuteTime = TimeStamp.ErrorTime;
        }

        /// <summary>
        /// Runs the same init as ProcessFrames when requested, with one sample mask taken at the
        /// stage time and no strategy passed, then copies the current input frame, not a fused
        /// result, into the output. The copy takes rows of the output width, stepping through each
        /// frame by its own sample count, so 600-sample input rows are cut to 588 for a 588-sample
        /// output; a narrower input fails.
        /// </summary>
        private bool ProcessConvexNeedleFrame(bool initProcessing, IVector3D inputGridSize,
            List<Frame> inputFrames, Frame inputFrame, Frame outputFrame)
        {
            var retResult = true;
            if (initProcessing)
            {
                var t0 = CpuClock.Current;
                var outputGridSize = outputFrame.GridSize;
                // for rendering
                _vfusionParams.Width = inputGridSize.Samples;
                _vfusionParams.Height = inputGridSize.Beams;
                _vfusionParams.OutputWidth = outputGridSize.Samples;
                // Outside cine, state is saved; in cine it is read back and saved only if nothing
                // was found.
                var saveState = !_vfusionParams.Cine;
                if (!saveState)
                {
                    if (!ReadStateFromDataManager())
                    {
                        saveState = true;
                    }
                }

                Logger.ForceWriteLineIf(_debugMe, "VFusion-1");
                // Valid lengths are scaled to the input width in samples.
                retResult = GetValidLenghts(inputFrames, _vfusionParams.Width, out var validLengthVector);
                if (retResult)
                {
                    _vfusionParams.DepthStart = _inputProcessCache.GetDirectValue(RecordParams.GlobalDepthStartCm,
                        _dataMgrTimeStamp, 0.0);
                    _vfusionParams.DepthEnd =
                        _modeRecord.GetDirectValue(RecordParams.DepthEndCm, _dataMgrTimeStamp, 0.0);
                    _vfusionParams.ScanMaxWidth = _outputProcessCache.GetDirectValue(RecordParams.ScanMaxWidth,
                        _dataMgrTimeStamp, 0.0);
                    _vfusionParams.OrigoY = _inputProcessCache
                        .GetDirectValue(RecordParams.OrigoSample, _dataMgrTimeStamp, DVector3D.Zero).Y;
                    _vfusionParams.LinearScan =
                        _modeRecord.GetDirectValue(RecordParams.LinearScan, false, true);
                    _vfusionParams.TView = _modeRecord.GetDirectValue(RecordParams.TView, false, true);
                    _vfusionParams.IsPlaneWave = _modeRecord.GetParameter<bool>(RecordParams.PlaneWave);

                    {
                        _vfusionParams.Focus = 0;
                        var otvfStrategy = _modeRecord.GetParameter<OTVFStrategy>(RecordParams.TVFStrategy,
                                OTVFStrategy.None);

                        if (otvfStrategy != OTVFStrategy.None)
                        {
                            var focus = _modeRecord.GetParameter<double[]>(RecordParams.GlobalTxFocusCm,
                                    _dataMgrTimeStamp);
                            // Only the first focus entry is used; without a strategy the focus
                            // stays 0.
                            if (focus != null && focus.Length > 0)
                            {
                                _vfusionParams.Focus = focus[0];
                            }
                        }

                        var validLength = new List<double[]>();
                        var vLength = _modeRecord.GetDirectValue(RecordParams.NeedleEnhanceV2SampleMask,
                            _dataMgrTimeStamp, new double[] { }, true);
                        validLength.Add(vLength);

                        Logger.ForceWriteLineIf(_debugMe, "VFusion-2");
                        retResult = _vfuAlg.init(_vfusionParams, _frameParm,
                            saveState, _dataMgrTimeStamp, validLengthVector, validLength,
                            false);
                        Logger.ForceWriteLineIf(_debugMe, "VFusion-3");
                    }
                }
                if (saveState)
                    SaveStateToDataManager();
                Logger.ForceWriteLineIf(_debugMe, "VFusion-4");

            }

            if (_inputFrame.GridSize.Samples >= outputFrame.GridSize.Samples)
            {
                vip.Copy_8u_C1R(inputFrame.FramePtr(), inputFrame.GridSize.Samples,
                    outputFrame.FramePtr(), outputFrame.GridSize.Samples,
                    new IppiSize(outputFrame.GridSize.Samples, outputFrame.GridSize.Beams));
            }
            else
            {
                retResult = false;
            }

            return retResult;
        }
        /// <summary>
        /// Combines the active slots' input buffers into the output buffer. On the init path it
        /// collects geometry, valid lengths, focus and sample masks and re-inits the algorithm. It
        /// then checks the input against the size given at init and calls combine, passing a needle
        /// mask frame when V2 is on. It returns false on a valid-length, init or size failure.
        /// </summary>
        private bool ProcessFrames(bool initProcessing, IVector3D inputGridSize,
            List<Frame> inputFrames, Frame outputFrame, OTVFStrategy otvfStrategy)
        {
            var outputPointer = outputFrame.FramePtr();
            var framePointers = new IntPtr[MaxFramesVFU];
            for (var i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                // Pointers past VFusionLevel stay IntPtr.Zero.
                framePointers[i] = inputFrames[i].FramePtr();
            }
            if (_frameRate.Changed())
            {
                _frameRate.DoTransaction();
            }

            // Live and Review count as cine, which reads saved state instead of writing it.
            _vfusionParams.Cine = RunModeEnum.Live == _runMode || RunModeEnum.Review == _runMode;
            var retResult = true;
            if (initProcessing)
            {
                var t0 = CpuClock.Current;
                var outputGridSize = outputFrame.GridSize;
                // for rendering
                _vfusionParams.Width = inputGridSize.Samples;
                _vfusionParams.Height = inputGridSize.Beams;
                _vfusionParams.OutputWidth = outputGridSize.Samples;
                var saveState = !_vfusionParams.Cine;
                if (!saveState)
                {
                    if (!ReadStateFromDataManager())
                    {
                        saveState = true;
                    }
                }
                Logger.ForceWriteLineIf(_debugMe, "VFusion-1");
                retResult = GetValidLenghts(inputFrames, _vfusionParams.Width, out var validLengthVector);
                if (retResult)
                {
                    _vfusionParams.DepthStart = _inputProcessCache.GetDirectValue(RecordParams.GlobalDepthStartCm,
                            _dataMgrTimeStamp, 0.0);
                    _vfusionParams.DepthEnd =
                            _modeRecord.GetDirectValue(RecordParams.DepthEndCm, _dataMgrTimeStamp, 0.0);
                    _vfusionParams.ScanMaxWidth = _outputProcessCache.GetDirectValue(RecordParams.ScanMaxWidth,
                            _dataMgrTimeStamp, 0.0);
                    _vfusionParams.OrigoY = _inputProcessCache
                        .GetDirectValue(RecordParams.OrigoSample, _dataMgrTimeStamp, DVector3D.Zero).Y;
                    _vfusionParams.LinearScan =
                            _modeRecord.GetDirectValue(RecordParams.LinearScan, false, true);
                    _vfusionParams.TView = _modeRecord.GetDirectValue(RecordParams.TView, false, true);
                    _vfusionParams.IsPlaneWave = _modeRecord.GetParameter<bool>(RecordParams.PlaneWave);

                    {
                        _vfusionParams.Focus = 0;
                        _vfusionParams.OtvfStrategy = otvfStrategy;

                        if (otvfStrategy != OTVFStrategy.None)
                        {
                            var focus = _modeRecord.GetParameter<double[]>(RecordParams.GlobalTxFocusCm,
                                    _dataMgrTimeStamp);
                            if (focus != null && focus.Length > 0)
                            {
                                _vfusionParams.Focus = focus[0];
                            }
                        }

                        var validLength = new List<double[]>();
                        // With the single-slice strategy each slot gets its own mask, looked up by
                        // data id at its frame time; otherwise one mask is taken at the stage
                        // time.
                        if (otvfStrategy == OTVFStrategy.SingleAcrossZonesIncreasingOrder)
                        {
                            double[] vLength = null;
                            foreach (var frame in inputFrames)
                            {
                                // vLength is shared across iterations and the lookup result is not
                                // checked, so each entry is whatever the variable holds after the
                                // call.
                                _modeRecord.TryGetParameter(frame.DataId,
                                        RecordParams.NeedleEnhanceV2SampleMask, ref vLength,
                                        frame.FrameTime);

                                validLength.Add(vLength);
                            }
                        }
                        else
                        {
                            var vLength = _modeRecord.GetDirectValue(RecordParams.NeedleEnhanceV2SampleMask,
                                _dataMgrTimeStamp, new double[] { }, true);
                            validLength.Add(vLength);
                        }

                        Logger.ForceWriteLineIf(_debugMe, "VFusion-2");
                        retResult = _vfuAlg.init(_vfusionParams, _frameParm,
                            saveState, _dataMgrTimeStamp, validLengthVector, validLength,
                            false);
                        Logger.ForceWriteLineIf(_debugMe, "VFusion-3");
                    }
                }
                if (saveState)
                    SaveStateToDataManager();
                Logger.ForceWriteLineIf(_debugMe, "VFusion-4");

            }

            // Width and Height are set only on the init path, so a later input of another size
            // fails here until the next init.
            if (inputGridSize.Samples != _vfusionParams.Width || inputGridSize.Beams != _vfusionParams.Height)
            {
                Logger.WriteLineError("VFusion VFU size mismatch  {0} {1} -- {2} {3}", inputGridSize.Samples,
                        _vfusionParams.Width, inputGridSize.Beams, _vfusionParams.Height);
                retResult = false;
            }

            if (retResult)
            {
                var frameData = IntPtr.Zero;
                if (_vfusionParams.NeedleEnhanceV2On)
                {
                    // The mask frame is computed for the output time; with V2 off the record's
                    // mask cache is cleared and IntPtr.Zero is passed.
                    frameData = _modeRecord.CalculateMaskFramePtr(outputFrame.FrameTime.Time);
                }
                else
                {
                    _modeRecord.ResetMaskFrameDictionary();
                }
                _vfuAlg.combine(framePointers, outputPointer, _vfusionParams, _frameParm, out var repairPercentage,
                        frameData);
                if (_vfusionParams.NeedleEnhanceV2On)
                {
                    // The repair percentage from combine is published only while V2 is on.
                    _record.Raise(UpdateIdEnum.NeedleEnhanceV2RepairPercent, repairPercentage);
                }

                VerifyHeap(outputFrame, "VerifyHeap 19");
            }
            return retResult;
        }
    }
}
