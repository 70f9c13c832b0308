/*
 * Splits each input frame into its steered sub-frames, re-projects each one through the
 * transformer sub-filter, and compounds them into a single output frame with the fusion algorithm.
 * Enable checks that the strategy is OTVF2, then resets the fusion parameters, sets the fusion
 * level from the tilt list and builds the algorithm that Execute relies on. Execute calls
 * PreExecute under the mutex and cuts the input into sub-frames. It recomputes the output grid
 * when the input grid changes, and ProcessFrames then (re)initializes the algorithm when needed
 * before combining. _vfusionParams and _frameParm are shared state handed to the algorithm on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter;
using Alsaren.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    /// <summary>
    /// Second-generation voxel (OTVF) compounding. Like OTVF1CompoundFilterImpl it splits the input
    /// frame into its steered sub-frames, runs each through the VFU transformer and compounds them
    /// into one output frame; it runs for the OTVF2 re-projection strategy, where the transformer
    /// re-projects every sub-frame along its OTVF tilt and offset (otvfTiltValues, otvfPhaseOffSet).
    /// </summary>
    internal sealed class OTVF2CompoundFilter : Filter
    {
        /// <summary>
        /// Fixed number of sub-frame slots; the slot arrays and the pointer array in ProcessFrames
        /// are sized by it.
        /// </summary>
        internal const int MaxFramesVFU = 9;

        /// <summary>
        /// Slots at or beyond VFusionLevel stay marked invalid, with a tilt of 2π.
        /// </summary>
        readonly VFusionFrameParam[] _frameParm = new VFusionFrameParam[MaxFramesVFU];
        /// <summary>
        /// Data id of each sub-frame slot; slots beyond the fusion level hold byte.MaxValue.
        /// </summary>
        readonly int[] _dataIds = new int[MaxFramesVFU];
        readonly VFusionParameters _vfusionParams;
        /// <summary>
        /// Grid of the last first sub-frame; any difference marks a geometry change and recomputes
        /// the output grid, and Enable resets it to zero so the first frame always does.
        /// </summary>
        IVector3D _lastInputGridSize;
        /// <summary>
        /// Input grid with its sample count rescaled by ChangeGridSize; kept between frames until
        /// the input grid changes.
        /// </summary>
        IVector3D _outputGridSize;
        /// <summary>
        /// Fusion type the current _vfuAlg was built for, compared in UpdateProcParams to skip
        /// rebuilding.
        /// </summary>
        string _vfuType;
        /// <summary>
        /// Pending reinitialisation carried to later frames: set after a failed frame that needed
        /// init, or after a smart-focus change.
        /// </summary>
        bool _initProcessing;
        IVFusionAlgorithm _vfuAlg;
        readonly VFusionInterpFProcessorImpl _transformer;

        public OTVF2CompoundFilter(ImagePP imagePp)
            : base(imagePp)
        {
            _initialized = false;
            ProcessUnitName = ProcessUnitNames.OTVF2CompoundFilter;
            _outputSampleType = SampleTypeEnum.ZrhoIQ_16;
            _geometryChanged = true;
            _vfusionParams = new VFusionParameters { NeedleAdjustGain = -10.0, OtvfStrategy = OTVFStrategy.OTVF2 };
            _lastInputGridSize = IVector3D.Zero;
            // The transformer is the only sub-filter; InitializeInputFrames runs it on every
            // sub-frame, which comes at level 0.
            _transformer = new VFusionInterpFProcessorImpl(ImagePPRes);
            _transformer.SetProcessorParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
            ((NotificationList<Filter>)Subchain).Add(_transformer);
            CommandEntries.Add(DataMgrHelper.Make<bool>(RecordParams.UseVFuSmartFocus));
        }

        /// <summary>
        /// Without depth parameters the output shrinks by the cosine of the largest tilt, so the
        /// most steered frame still fits; with them it is scaled by depth range over scan width.
        /// </summary>
        protected override bool ChangeGridSize(ref IVector3D gridSize, double time)
        {
            int outputSampleCount;
            if (_inputProcessCache.TryGetParameter(RecordParams.ScanWidth, out double scanWidth, _dataMgrTimeStamp) &&
                _inputProcessCache.TryGetParameter(RecordParams.ScanDepth, out double depthEnd, _dataMgrTimeStamp) &&
                _inputProcessCache.TryGetParameter(RecordParams.MinScanDepth, out double depthStart, _dataMgrTimeStamp))
            {
                // Example: scan width 30, depths 10 to 50 give a ratio of 20/40 = 0.5, so 400
                // samples become 800.
                outputSampleCount = (int)(gridSize.Samples / ((scanWidth - depthStart) / (depthEnd - depthStart)));
            }
            else
            {
                // Largest absolute tilt among the used slots; with no slots it defaults to 0, cos
                // 0 = 1, and the size is unchanged. Tilts of -0.2, 0 and 0.2 rad turn 400 samples
                // into 392.
                outputSampleCount = (int)(gridSize.Samples * Math.Cos(_frameParm.Take(_vfusionParams.VFusionLevel).Select(x => Math.Abs(x.FrameTilt)).DefaultIfEmpty(0.0).Max()));
            }

            // A zero or unchanged count leaves gridSize as it was; Execute has already set it to
            // the input grid, so it ignores the result.
            if (0 == outputSampleCount || outputSampleCount == gridSize.Samples)
                return false;
            gridSize.Samples = outputSampleCount;
            return true;
        }

        public override void Disable()
        {
            base.Disable();
            // Only used slots are cleared, so the algorithm sees no valid frame until the next
            // InitializeInputFrames.
            for (int i = 0; i < _vfusionParams.VFusionLevel; ++i)
            {
                _frameParm[i].ChangedFrame = false;
                _frameParm[i].ValidFrame = false;
            }
        }

        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                // Disable runs after the base dispose and before the algorithm is released.
                Disable();
                _vfuAlg?.Dispose();
            }
        }

        public override bool Enable()
        {
            // Only the OTVF2 re-projection compounds here; any other strategy leaves the filter
            // disabled.
            if (_modeRecord.GetParameter(RecordParams.InPlane_TransSp_StrategyOTVF, OTVFStrategy.None) != OTVFStrategy.OTVF2)
                return false;

            // Sub-filters and the processing level are set before base.Enable; the fusion state is
            // reset afterwards.
            InitSubFilters(Subchain);
            SetProcessorParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
            base.Enable();

            _initialized = false;
            _geometryChanged = true;
            _vfusionParams.ReferenceFrameIndex = 0;
            // Zeroed here and then set from the tilt list by InitializeVFusionFrameAngles(true).
            _vfusionParams.VFusionLevel = 0;
            _vfusionParams.Width = 0;
            _vfusionParams.Height = 0;
            _lastInputGridSize = IVector3D.Zero;
            InitializeVFusionFrameAngles(true);

            // Without a capture-intent value, the smart-focus setting keeps its previous value.
            if (_renderRecord.TryGetParameter(ParamCategoryEnum.RenderCaptureIntent, RecordParams.UseVFuSmartFocus, out bool isSmartFocus))
                _vfusionParams.isSmartFocus = isSmartFocus;

            // May throw for an unsupported fusion type, leaving _initialized false.
            UpdateProcParams();
            _initialized = true;
            // The first frame still initializes the algorithm because _geometryChanged is true.
            _initProcessing = false;
            return true;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            List<Frame> inputFrames;
            bool vfuTimingChange, calcsReady;
            lock (_mutex)
            {
                if (!PreExecute(dmTimeStamp, out vfuTimingChange, out calcsReady, getInput))
                    return null;
                // A change in the number of steered frames throws rather than resizing silently.
                if (_geometryChanged || vfuTimingChange)
                    InitializeVFusionFrameAngles(false);
                inputFrames = InitializeInputFrames();
            }

            // Grid of the first sub-frame after the transformer has run on it.
            var inputGridSize = inputFrames[0].GridSize;
            var inputFrameTime = _inputFrame.FrameTime;
            if (_lastInputGridSize != inputGridSize)
            {
                _lastInputGridSize = inputGridSize;
                _geometryChanged = true;
                _outputGridSize = inputGridSize;
                // Its result is ignored: an unchanged count simply leaves _outputGridSize equal to
                // the input grid.
                ChangeGridSize(ref _outputGridSize, (double)inputFrameTime);
            }

            var outputFrame = SetupOutputFrame(inputFrameTime, _outputGridSize, _outputSampleType);
            if (null == outputFrame)
                return null;

            // Re-initialisation is needed when PreExecute reports new calculations or when
            // geometry or VFU timing changed.
            bool doAll = calcsReady || _geometryChanged || vfuTimingChange;
            bool success = ProcessFrames(doAll || _initProcessing, inputGridSize, inputFrames, outputFrame);
            // A failed frame is dropped and the reinitialisation stays pending for the next one.
            _initProcessing = !success && (_initProcessing || doAll);
            // Cleared even on failure; the pending init survives through _initProcessing.
            _geometryChanged = false;
            if (!success)
            {
                outputFrame.Dispose();
                return null;
            }
            FinishFrameProcessing(outputFrame);
            return outputFrame;
        }

        /// <summary>
        /// Sub-frame i is the i-th input id with the i-th OTVF tilt; the one with zero tilt is the
        /// reference frame.
        /// </summary>
        void InitializeVFusionFrameAngles(bool updateLevel)
        {
            var otvfTilts = _modeRecord.GetParameter(RecordParams.otvfTiltValues, Array.Empty<double>(), TimeStamp.LastTime);
            // Zip pairs each input id with its tilt, so the shorter list sets the count and extra
            // entries are dropped.
            var tilts = _modeRecord.GetTotalInputIds().Zip(otvfTilts, Tuple.Create).ToList();

            if (updateLevel)
                _vfusionParams.VFusionLevel = tilts.Count;
            else if (tilts.Count != _vfusionParams.VFusionLevel)
                throw new InvalidOperationException(string.Format("{0}, vfusion level({1}) doesn't match with vfusion angles({2}).",
                    ProcessUnitName.Name, _vfusionParams.VFusionLevel, tilts.Count));

            for (int i = 0; i < MaxFramesVFU; i++)
            {
                bool used = i < _vfusionParams.VFusionLevel;
                // Sub-frame slot i takes the i-th input id.
                _dataIds[i] = used ? tilts[i].Item1 : byte.MaxValue;
                // Unused slots get a tilt of 2π.
                _frameParm[i].FrameTilt = used ? tilts[i].Item2 : Math.PI * 2.0;
                // Reset to -1 so that the next InitializeInputFrames marks each used slot as
                // changed, unless a frame comes at time -1.
                _frameParm[i].FrameTime = -1.0;
                if (!used)
                {
                    _frameParm[i].ChangedFrame = false;
                    _frameParm[i].ValidFrame = false;
                }
                else if (0.0.NearlyEqual(tilts[i].Item2))
                {
                    // The last used slot with a near-zero tilt wins; if none has one, the index
                    // keeps its earlier value, which Enable sets to 0.
                    _vfusionParams.ReferenceFrameIndex = i;
                }
            }
        }

        /// <summary>
        /// The input frame holds the steered frames back to back, an equal share of its
        /// allocation each; every sub-frame goes through the transformer under its data id, with
        /// its OTVF tilt and offset at the frame's time (the offsets repeat when fewer).
        /// </summary>
        List<Frame> InitializeInputFrames()
        {
            var frames = new List<Frame>();
            var otvfTilts = _modeRecord.GetParameter(RecordParams.otvfTiltValues, Array.Empty<double>(), _inputFrame.FrameTime);
            var otvfOffsets = _modeRecord.GetParameter(RecordParams.otvfPhaseOffSet, Array.Empty<double>(), _inputFrame.FrameTime);
            // Integer share of the allocation: 1,200,000 bytes over 3 levels gives 400,000 bytes
            // per sub-frame.
            int frameSize = _inputFrame.AllocatedSize() / _vfusionParams.VFusionLevel;
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
            {
                var frame = Frame.CreateFrame(_inputFrame.FramePtr() + i * frameSize, _inputFrame.GridSize,
                    _inputFrame.VectorIncrement, _inputFrame.SampleSize, _inputFrame.FrameTime + i * 0.00001, null);
                frame.ForceSetProfile(_dataIds[i], _inputFrame.GetVolumeLocation());
                // The single transformer is shared by all sub-frames, so tilt and offset are set
                // just before each Execute.
                _transformer.OtvfTilt = otvfTilts[i];
                // With 3 tilts and 2 offsets, the sub-frames use offsets 0, 1, 0.
                _transformer.OtvfOffset = otvfOffsets[i % otvfOffsets.Length];
                Subchain[0].Execute(frame);
                frames.Add(frame);

                _frameParm[i].ValidFrame = true;
                // The slot counts as changed when its time moved by more than 1e-6 since the last
                // frame.
                _frameParm[i].ChangedFrame = !_frameParm[i].FrameTime.AlmostEquals((double)frame.FrameTime, 1E-6);
                _frameParm[i].FrameTime = (double)frame.FrameTime;
            }
            return frames;
        }

        bool ProcessFrames(bool initProcessing, IVector3D inputGridSize, List<Frame> inputFrames, Frame outputFrame)
        {
            // Slots beyond the fusion level stay IntPtr.Zero.
            var inputFramePtrs = new IntPtr[MaxFramesVFU];
            for (int i = 0; i < _vfusionParams.VFusionLevel; i++)
                inputFramePtrs[i] = inputFrames[i].FramePtr();

            // Any run mode other than Live or FrameMove counts as cine.
            _vfusionParams.Cine = RunModeEnum.Live != _runMode && RunModeEnum.FrameMove != _runMode;
            bool success = true;
            if (initProcessing)
            {
                // Width and Height recorded here are what the size check below compares against on
                // later frames.
                _vfusionParams.Width = inputGridSize.Samples;
                _vfusionParams.Height = inputGridSize.Beams;
                _vfusionParams.OutputWidth = outputFrame.GridSize.Samples;

                var lengths = new List<int[]>();
                var sampleAngles = new List<double[]>();
                foreach (var frame in inputFrames)
                {
                    // Valid lengths are fractions of the sample count: 0.75 of 400 samples is 300.
                    if (!_modeRecord.TryGetParameter(frame.DataId, RecordParams.OTVF_ValidLengths, out double[] valid, frame.FrameTime))
                    {
                        Logger.WriteLineError("{0} failed to get the valid length of data id {1}", ProcessUnitName.Name, frame.DataId);
                        return false;
                    }
                    lengths.Add(valid.Select(v => (int)(v * _vfusionParams.Width)).ToArray());
                    // Sample angles are optional; a missing entry becomes an empty array.
                    _modeRecord.TryGetParameter(frame.DataId, RecordParams.SampleAngles, out double[] angles, frame.FrameTime);
                    sampleAngles.Add(angles ?? Array.Empty<double>());
                }

                // Depth start is read from the input process cache and depth end from the mode
                // record.
                _vfusionParams.DepthStart = _inputProcessCache.GetDirectValue(RecordParams.MinScanDepth, _dataMgrTimeStamp, 0.0);
                _vfusionParams.DepthEnd = _modeRecord.GetDirectValue(RecordParams.ScanDepth, _dataMgrTimeStamp, 0.0);
                _vfusionParams.LinearScan = _modeRecord.GetDirectValue(RecordParams.IsLinearScan, false, true);
                _vfusionParams.TView = _modeRecord.GetDirectValue(RecordParams.TView, false, true);
                _vfusionParams.IsPlaneWave = _modeRecord.GetParameter(RecordParams.IsPlaneWave, false);
                var focusVector = _modeRecord.GetParameter<double[]>(RecordParams.FocusVector, _dataMgrTimeStamp);
                // Only the first focus is used; a missing or empty vector gives 0.
                _vfusionParams.Focus = focusVector != null && focusVector.Length > 0 ? focusVector[0] : 0;

                // Live runs initialize from the settings; a review reads the stored state first.
                success = _vfuAlg.init(_vfusionParams, _frameParm, !_vfusionParams.Cine, _dataMgrTimeStamp, lengths, sampleAngles, true);
                // Called after init whether or not init succeeded.
                _vfuAlg.SaveOtvfParam();
            }

            // Without an init on this frame, the input grid must still match the size of the last
            // init, or the frame fails.
            if (inputGridSize.Samples != _vfusionParams.Width || inputGridSize.Beams != _vfusionParams.Height)
            {
                Logger.WriteLineError("{0}: VFusion VFU size mismatch {1} {2} -- {3} {4}", ProcessUnitName.Name,
                    inputGridSize.Samples, inputGridSize.Beams, _vfusionParams.Width, _vfusionParams.Height);
                success = false;
            }

            if (success)
            {
                // Combines the sub-frames into the output frame; the out value is discarded.
                _vfuAlg.combine(inputFramePtrs, outputFrame.FramePtr(), _vfusionParams, _frameParm, out _, IntPtr.Zero);
                VerifyHeap(outputFrame, "VerifyHeap OTVF2");
            }
            return success;
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            // No parameter can be read from this filter.
            param = null;
            return ProcessMgr.ParamResult.Unsupported;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dataModelBase, RecordParams paramName, object param)
        {
            // Only UseVFuSmartFocus is accepted; every other key is reported as invalid.
            if (paramName != RecordParams.UseVFuSmartFocus)
                return ProcessMgr.ParamResult.InvalidKey;
            // Only an actual change forces reinitialisation.
            if (_vfusionParams.isSmartFocus != (bool)param)
            {
                _vfusionParams.isSmartFocus = (bool)param;
                // The algorithm is re-initialized on the next Execute.
                _initProcessing = true;
            }
            return ProcessMgr.ParamResult.Success;
        }

        /// <summary>
        /// The algorithm is rebuilt only when the fusion type changes; only the two named types
        /// are accepted.
        /// </summary>
        void UpdateProcParams()
        {
            string previous = _vfuType;
            // A capture-intent type takes precedence; when it is empty, the ImagePP setting is
            // used, with XreMean as the default.
            _vfuType = _record.GetParameter(ParamCategoryEnum.ProcessingCaptureIntent, RecordParams.VFusionType, string.Empty);
            if (string.IsNullOrEmpty(_vfuType))
                _vfuType = ImagePPRes.GetValue("VFusionFilter", "VFusionType", "XreMean");
            if (previous == _vfuType)
                return;
            _vfuAlg?.Dispose();
            _vfuAlg = null;
            // The old algorithm is already disposed at this point, so an unsupported type leaves
            // _vfuAlg null when the exception is thrown.
            if ("XreMean" != _vfuType && "MotionRegistrateMean" != _vfuType)
                throw new InvalidOperationException(ProcessUnitName.Name + ", VFusion.Param 1");
            // On Windows the managed algorithm class is used, elsewhere the native one, both built
            // with the same arguments.
            _vfuAlg = ServiceManager.Os.IsWin()
                ? (IVFusionAlgorithm)new VFusionAlgorithm(_vfuType, ImagePPRes, _outputProcessCache, _renderRecord)
                : new VFusionAlgorithmNative(_vfuType, ImagePPRes, _outputProcessCache, _renderRecord);
        }
    }
}
