/*
 * Runs each input frame through a chain of smoothing stages and writes the result into the output
 * frame. An optional tissueboost pass and the axial filter write into aoOutputFrame. The lateral
 * spatial filter or the Gn0 holes filter then writes into tempFrame, and black-hole filling writes
 * into the output frame; any stage that does not run copies its input through, so the next stage
 * always reads its own buffer. SetLinkOptions creates _axialFilter, and Enable relies on it when
 * deciding whether to start and whether to build the tissueboost algorithm. Enable then reads
 * resources, syncs them with the records and creates the algorithms, while Disable releases them.
 * In 3D, Enable enlarges the output buffer and Disable restores it, and a geometry change makes
 * Execute drop frames until the next Enable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Scheme;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.DopActivitor;
using JetBrains.Annotations;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Scheme.Color;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    /// <summary>
    /// This is the implementation of Smooth Filter PU
    /// </summary>
    [UsedImplicitly]
    public class SmoothFilterImpl : Filter
    {
        /// <summary>
        /// Starts with "LateralSmooth"; ReadResources overwrites it from ImagePP, then
        /// SyncStateWithDataManager overwrites it again with any values already in the records.
        /// </summary>
        private SmoothFilterResource _resource;
        /// <summary>
        /// Backing store for tempFrame, the result after the spatial stage; ProcessFrame resizes it
        /// on every call to the input grid size.
        /// </summary>
        private readonly NativeArray _tempFrameData;
        /// <summary>
        /// Backing store for aoOutputFrame, the result after the axial stage; always resized to the
        /// same length as _tempFrameData.
        /// </summary>
        private readonly NativeArray _aoOutputFrameData; 

        /// <summary>
        /// Set by SetLinkOptions when RMSOnlyRender is present; it switches off the lateral filter,
        /// allows black-hole filling, makes IsTimeDependent false and enables the extra 3D copy in
        /// FinishFrameProcessing.
        /// </summary>
        private bool _aoOnly;
        /// <summary>
        /// Recomputed on every Enable from the M3DRead option.
        /// </summary>
        private bool _in3D;
        /// <summary>
        /// Created only in SetLinkOptions; while it is null the axial stage, tissueboost and most
        /// parameter forwarding are skipped. Disable only clears it, and only Dispose(true)
        /// disposes it.
        /// </summary>
        private DynamicRangeControlMsg _axialFilter;
        private ISpatialFilterAlgorithm _spatialFilterAlgorithm;
        private ISpatialFilterAlgorithm _holeFillingFilter;
        /// <summary>
        /// Set by DataMgrCallback on GeometryChanged2 during 3D processing and cleared only by
        /// Enable; while it is set, Execute drops frames.
        /// </summary>
        private bool _3DFailed;
        /// <summary>
        /// Makes the PostProcess allocation in Execute happen once per Enable.
        /// </summary>
        private bool _3DFrameReceived;
        /// <summary>
        /// -1 means no saved size; otherwise it holds the output buffer MaxSize from before Enable
        /// enlarged it for 3D.
        /// </summary>
        private int _originalOutputBufferSize;

        /// <summary>
        /// Exists only when Enable found an axial filter and a matching probe type; otherwise it is
        /// null.
        /// </summary>
        private EchoboostAlgorithm _echoboost;  // tissueboost

        /// <summary>
        /// Read once here; when true, FinishFrameProcessing skips the 3D copy into ProcessingOutput
        /// for aoOnly.
        /// </summary>
        private readonly bool _displayAfterVSpeckle;

        public SmoothFilterImpl(ImagePP imageRes)
            : base(imageRes)
        {
            // Registers the record parameters this unit handles; SetDmrParamImpl dispatches on
            // them.
            InitializeCommands();
            _originalOutputBufferSize = -1;
            _resource = new SmoothFilterResource() { SpatialFilterAlgorithmType = "LateralSmooth" };
            ProcessUnitName = ProcessUnitNames.SmoothFilter;
            _outputSampleType = SampleTypeEnum.Color;
            // Both arrays start empty and grow on the first ProcessFrame.
            _tempFrameData = new NativeArray(0);
            _aoOutputFrameData = new NativeArray(0);
            _displayAfterVSpeckle = ResourceManager.GetValue("SmoothFilter", "DisplayAfterVSpeckle", false);

        }

        public override void Disable()
        {
            // Restores the size only if Enable saved one; resetting the field to -1 keeps a second
            // Disable from writing it again.
            if (_in3D && _originalOutputBufferSize != -1)
            {
                var outputBuf = _modeRecord.ProcessingOutput.GetFrameBuffer();
                outputBuf.MaxSize = _originalOutputBufferSize;
                _originalOutputBufferSize = -1;
            }
            base.Disable();
            _tempFrameData.Dispose();
            _aoOutputFrameData.Dispose();

            // The algorithm fields are nulled so they are not disposed twice; Enable creates new
            // instances.
            if (_spatialFilterAlgorithm != null)
            {
                _spatialFilterAlgorithm.Dispose();
                _spatialFilterAlgorithm = null;
            }

            if (_holeFillingFilter != null)
            {
                _holeFillingFilter.Dispose();
                _holeFillingFilter = null;
            }

            if (_axialFilter != null)
            {
                // Only cleared, not dropped, because nothing but SetLinkOptions recreates the
                // axial filter.
                _axialFilter.Clear();
            }

            _echoboost?.Dispose();
            _echoboost = null;
        }

        public override bool Enable()
        {
            _3DFrameReceived = false;
            _in3D = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.M3DRead);
            if (_in3D)
            {
                // In 3D, Enable fails when the base FrameProcessing() check is false, before any
                // state is changed.
                if (!FrameProcessing())
                    return false;

                {
                    var outputBuf = _modeRecord.ProcessingOutput.GetFrameBuffer();
                    var numBeams = _modeRecord.GetParameter<int>(RecordParams.ScanNumBeams, 30);
                    _originalOutputBufferSize = outputBuf.MaxSize;
                    // Allows five frames per beam; with the fallback of 30 beams, MaxSize becomes
                    // 150.
                    outputBuf.MaxSize = numBeams * 5;
                    Logger.ForceWriteLine("3D: ProcessingOutput buffer MaxSize {0}", outputBuf.MaxSize);
                }
            }

            _3DFailed = false;
            base.Enable();
            // Stays false during setup and becomes true only when Enable reaches its end, so any
            // early return leaves the unit uninitialized.
            _initialized = false;
            if (_axialFilter == null)
            {
                // Fails when the record demands AO-only smoothing but no axial filter exists; by
                // this point base.Enable has already run.
                if (_modeRecord.TryGetParameter(RecordParams.SmoothFilterAoOnly, out bool aoOnlyRequired) && aoOnlyRequired)
                    return false;
            }

            // The suffix selects the resource section used both for reading resources and for
            // creating the algorithms.
            var suffix = GetImagePPSectionSuffix(_modeRecord);
            ReadResources(suffix);
            // Must follow ReadResources: record values override the resource defaults, or the
            // defaults are written into the records, so the algorithm type used below reflects the
            // record.
            SyncStateWithDataManager();

            if (_holeFillingFilter != null)
            {
                _holeFillingFilter.Dispose();
                _holeFillingFilter = null;
            }
            _spatialFilterAlgorithm = DopActivitor.Alg.SpatialFilterAlgorithm(_resource.SpatialFilterAlgorithmType, ImagePPRes,
                suffix);
            _holeFillingFilter = DopActivitor.Alg.SpatialFilterAlgorithm("BlackHoleFilling", ImagePPRes, suffix);
            // Applies the stored level only when the record has one; SpatialFilterExLevel stores
            // it so that a later Enable restores it.
            if (_modeRecord.TryGetParameter(RecordParams.AoSpatialFilterLevel, out object param))
            {
                _spatialFilterAlgorithm.UpdateLevel((int)param);
            }


            // Tissueboost is considered only with an axial filter, because ProcessFrame runs it
            // only inside the axial stage.
            if (_axialFilter != null)
            {
                // 初始化tissueboost加速阈值分级
                var strTissueboostProbeTypes = ResourceManager.GetValue("Product-GeneralSpecification", "TissueboostProbeTypes", string.Empty);
                if (!string.IsNullOrEmpty(strTissueboostProbeTypes))
                {
                    // The resource value is a space-separated list of probe types. The
                    // ImageEvaluation value must split on '_' into exactly two parts, for example
                    // "AB_CD" into "AB" and "CD", and the first part must be in the list.
                    var tissueboostProbeTypes = strTissueboostProbeTypes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var strProbeType = _modeRecord.Record.GetDirectValue(RecordParams.ImageEvaluation, string.Empty, true);
                    var sProbeType = strProbeType.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tissueboostProbeTypes.Length > 0 && sProbeType.Length == 2 && tissueboostProbeTypes.Contains(sProbeType[0]))
                    {
                        // The level defaults to 0, and at 0 ProcessFrame skips tissueboost.
                        var level = _modeRecord.GetParameter(RecordParams.TissueboostAccelerationLevel, 0);
                        _echoboost = new EchoboostAlgorithm(level, ImagePPRes, sProbeType[0]);
                    }
                }
            }

            _initialized = true;
            return true;
        }

        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);

            if (disposeMe)
            {
                // Disposing under _mutex means the axial filter cannot be released while
                // ProcessFrame holds the lock and is using it.
                lock (_mutex)
                {
                    if (_axialFilter != null)
                    {
                        _axialFilter.Dispose();
                        _axialFilter = null;
                    }
                }

                // Disable then restores the buffer and releases the native arrays and the
                // algorithms.
                Disable();
            }
        }

        protected override void DataMgrCallback(DataManageMessage m)
        {
            base.DataMgrCallback(m);
            if (_in3D && FrameProcessing())
            {
                if (m.Description == UpdateIdEnum.GeometryChanged2)
                {
                    // A geometry change during 3D processing marks the run as failed; Execute then
                    // drops every frame until Enable runs again.
                    _3DFailed = true;
                }
            }
        }

        protected override void DMC_DynamicControl([NotNull] DataManager.Base.ObjectBase objectBase)
        {
            // For the mode record, when axial smoothing is on, this sets the base
            // _geometryCallback flag.
            if (_axialFilter != null && objectBase == _modeRecord)
            {
                if (_modeRecord.TryGetParameter(RecordParams.AxialSmoothLevel, out object axialSmoothLevel) && (bool)axialSmoothLevel)
                {
                    _geometryCallback = true;
                }
            }
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            if (_in3D && _3DFailed)
            {
                // Finishes with null, so the base class still completes this frame's bookkeeping
                // without an output.
                FinishFrameProcessing(null);
                return null;
            }

            bool inputChanged;
            bool ippChanged;

            // The base PreExecute loads _inputFrame and reports whether the input or the ImagePP
            // settings changed.
            var havePrepared = PreExecute(dmTimeStamp, out inputChanged, out ippChanged, getInput);
            // 预处理不成功，立即返回
            if (!havePrepared)
                return null;

            if (_in3D && !_3DFrameReceived)
            {
                // Once per Enable, allocates a 1x1 PostProcess frame at the first frame's time and
                // disposes it at once.
                _3DFrameReceived = true;
                ((LiveModeRecord)_modeRecord).PostProcess.AllocateFrame(_inputFrame.FrameTime, new IVector3D(1, 1), 1).Dispose();
            }

            //计算内存的申请需求
            var frameTime = _inputFrame.FrameTime;
            var gridSize = _inputFrame.GridSize;
            var outputSampleType = _outputSampleType;
            // The output uses the input's sample type unless the input is EmptySample, in which
            // case it keeps Color.
            if (_inputFrame.SampleType != SampleTypeEnum.EmptySample && _inputFrame.SampleType != outputSampleType)
                outputSampleType = _inputFrame.SampleType;

            var outputFrame = SetupOutputFrame(frameTime, gridSize, outputSampleType);
            // With no output frame, the method returns without calling FinishFrameProcessing.
            if (outputFrame == null)
                return null;
            outputFrame.CopiedFromCache = _inputFrame.CopiedFromCache;

            // 任一发生改变都需要重新Process。
            var initProcessing = (ippChanged || _geometryChanged) || inputChanged;

            // Processing must come before finishing, and _geometryChanged is cleared only
            // afterwards, so a geometry change forces exactly one reinitializing pass.
            ProcessFrame(initProcessing, _inputFrame, outputFrame);
            FinishFrameProcessing(outputFrame);

            _geometryChanged = false;
            _alsarenDebugFlag = 20;

            return outputFrame;
        }

        protected override void FinishFrameProcessing([CanBeNull] Frame outputFrame, bool checkFrameTime=true)
        {
            // In 3D the output frame takes the input's volume location. In aoOnly, unless
            // display-after-VSpeckle is set, a copy of it is also allocated in the
            // ProcessingOutput buffer and enabled.
            if (_in3D && outputFrame != null && FrameProcessing())
            {
                var volLocation = _inputFrame.GetVolumeLocation();
                outputFrame.SetVolumeLocation(volLocation);
                if (_aoOnly && !_displayAfterVSpeckle)
                {
                    var frame = _modeRecord.ProcessingOutput.GetFrameBuffer().AllocateFrame(outputFrame.FrameTime,outputFrame.GridSize,outputFrame.SampleSize,outputFrame.SampleType);
                    frame.ProcessLevel = outputFrame.ProcessLevel;
                    frame.CopyFrameData(outputFrame);
                    frame.EnableFrame(true);
                }
            }
            // Always passes true to the base call, whatever checkFrameTime was.
            base.FinishFrameProcessing(outputFrame, true);
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            // This unit answers no parameter reads.
            param = null;
            return ProcessMgr.ParamResult.ParamNotSupported;
        }

        private bool Gn0HolesFilter(Frame inputFrame, Frame outputFrame)
        {
            // Calls the DllImport entry directly, with no operating-system switch.
            bool rc = SpatialFilterAlgorithm.PIA_SpatialFilter_Gn0HolesFilter(FrameContex.Create(inputFrame), FrameContex.Create(outputFrame));
            return rc;
        }

        private void InitializeCommands()
        {
            // Each entry pairs a record parameter with its value type; SetDmrParamImpl forwards
            // most of them to the axial filter.
            this.CommandEntries.AddRange(new[]
           {
                DataMgrHelper.Make<int>(RecordParams.SmoothFilterLevel), // 8001
                DataMgrHelper.Make<int>(RecordParams.EnableSide), // 8002
                DataMgrHelper.Make<double>(RecordParams.AmplifierFactor), // 8003
                DataMgrHelper.Make<double>(RecordParams.SaturationFactor), // 8004
                DataMgrHelper.Make<double>(RecordParams.FlowDynamicRange), // 8005
                DataMgrHelper.Make<double>(RecordParams.TissueDynamicRange), // 8006
                DataMgrHelper.Make<double>(RecordParams.ColorDynamicRange), // 8007
                DataMgrHelper.Make<double>(RecordParams.SavedTissueDynamicRange), // 8008
                DataMgrHelper.Make<double>(RecordParams.SavedFlowDynamicRange), // 8009
                DataMgrHelper.Make<double>(RecordParams.SavedColorDynamicRange), // 8010
                DataMgrHelper.Make<int>(RecordParams.EnableStore), // 8011
                DataMgrHelper.Make<double>(RecordParams.B_CurveAdjustment), //8013
                DataMgrHelper.Make2(RecordParams.ColorMapInd),
                DataMgrHelper.Make<bool>(RecordParams.ProcessControlRevert), // 1
                DataMgrHelper.Make<double>(RecordParams.CustomLowGray), //8018
                DataMgrHelper.Make<double>(RecordParams.OutputOffset), // 11

                DataMgrHelper.Make<int>(RecordParams.ColorMapId),
                DataMgrHelper.Make<int>(RecordParams.MapExtName),
                DataMgrHelper.Make<double>(RecordParams.GlobalGain),        // 8094
                DataMgrHelper.Make<double>(RecordParams.CurveGlobalGain0),  // 8095
                DataMgrHelper.Make<double>(RecordParams.CurveGlobalGain1),  // 8096
                DataMgrHelper.Make<double>(RecordParams.CurveGlobalGain2),  // 8097
                DataMgrHelper.Make<double>(RecordParams.CurveGlobalGain3),  // 8098
                DataMgrHelper.Make<string>(RecordParams.ProbeType),
                DataMgrHelper.Make<double>(RecordParams.ProcessorScale),
                DataMgrHelper.Make<double>(RecordParams.LowGray),
                DataMgrHelper.Make<double>(RecordParams.UpGray),
                DataMgrHelper.Make<string>(RecordParams.SmoothFilter),
                DataMgrHelper.Make<string>(RecordParams.DopplerActvtor),
                DataMgrHelper.Make<string>(RecordParams.ImageEvaluation),
                DataMgrHelper.Make<string>(RecordParams.B_CurveId),
                DataMgrHelper.Make<int>(RecordParams.SpatialFilterExLevel)
            });
        }

        // 改成虚函数，供动态改灰度显示的子对象重载
        protected virtual void ProcessFrame(bool initProcessing, Frame inputFrame, Frame outputFrame)
        {
            // A zero frame address only logs an error and may break into the debugger; processing
            // still continues.
            if (inputFrame.FrameAddress() == IntPtr.Zero || outputFrame.FrameAddress() == IntPtr.Zero)
            {
                Logger.WriteLineError("DebugBreak, Smooth.ProcessFrame 1");
                if (AllowDebugBreaks)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }


            // Axial smoothing is treated as off when the record has no AxialSmoothLevel.
            var axialSmoothLevel = false;
            if (_modeRecord.TryGetParameter(RecordParams.AxialSmoothLevel, out object param))
            {
                axialSmoothLevel = (bool)param;
            }

            lock (_mutex)
            {
                if (_axialFilter != null & axialSmoothLevel)
                {
                    // Reinitializes the axial filter when the frame requires it or when the filter
                    // reports that it needs init or is new.
                    if (initProcessing || _axialFilter.NeedInit || _axialFilter.New)
                    {
                        _axialFilter.Initialize(_modeRecord, outputFrame);
                    }
                }
            }

            // The buffer length is X*Y*SampleSize; for example, a 256 by 512 grid with SampleSize
            // 4 needs 524288.
            _tempFrameData.Resize(inputFrame.GridSize.X * inputFrame.GridSize.Y * _inputFrame.SampleSize);
            _aoOutputFrameData.Resize(_tempFrameData.Length);
            // Both frames are views over the native arrays, with a row stride of X*SampleSize, and
            // are disposed in the finally block.
            var tempFrame = Frame.CreateFrame(_tempFrameData.Start, inputFrame.GridSize, inputFrame.GridSize.X * _inputFrame.SampleSize, _inputFrame.SampleSize, inputFrame.FrameTime);
            tempFrame.SampleType = _inputFrame.SampleType;
            var aoOutputFrame = Frame.CreateFrame(_aoOutputFrameData.Start, inputFrame.GridSize, inputFrame.GridSize.X * _inputFrame.SampleSize, _inputFrame.SampleSize, inputFrame.FrameTime);
            aoOutputFrame.SampleType = _inputFrame.SampleType;
            
            try
            {
                // Records whether any stage wrote; if none did, the output is copied straight from
                // the input.
                var changed = false;
				//axial filter
				var axialChanged = false;
                lock (_mutex)
                {
                    if (axialSmoothLevel && _axialFilter != null)
                    {
                        // try tissueboost
                        if (_echoboost != null && _echoboost.Level > 0 && _axialFilter.LowGray >= 0 && _axialFilter.UpGray > 0)
                        {
                            var echoBoostFrame = _echoboost.FilterFrame(inputFrame, _axialFilter.LowGray, _axialFilter.UpGray);
                            if (echoBoostFrame != null)
                            {
                                inputFrame = echoBoostFrame;
                            }
                        }
                        _axialFilter.ProcessFrame(inputFrame, aoOutputFrame);
                        _aoOutputFrameData.VerifyHeap(@"VerifyHeap 8");
                        axialChanged = true;
                    }
                }
                changed |= axialChanged;
                // Copies the input through so the spatial stage always reads aoOutputFrame.
                if (!axialChanged)
                    Frame.CopyData(aoOutputFrame.FrameAddress(), aoOutputFrame.VectorIncrement, inputFrame.FrameAddress(), inputFrame.VectorIncrement, inputFrame.GridSize.Beams);

                var spatialChanged = false;
                // LateralSmoothLevel acts as an on/off switch; SpatialFilterExLevel turns it on.
                if (_modeRecord.TryGetParameter(RecordParams.LateralSmoothLevel, out param))
                {
                    spatialChanged = (bool)param;
                }

                // The lateral filter runs only when it is switched on and the unit is not aoOnly.
                if (spatialChanged && !_aoOnly)
                {

                    _spatialFilterAlgorithm.FilterFrame(aoOutputFrame, tempFrame);
                    _tempFrameData.VerifyHeap(@"VerifyHeap 9");
                    spatialChanged = true;
                }
                else
                {
                    spatialChanged = false;
                    // When the lateral filter does not run, any algorithm type other than
                    // "LateralSmooth" still gets the Gn0 holes filter.
                    if (_resource.SpatialFilterAlgorithmType != "LateralSmooth")
                    {
                        Gn0HolesFilter(aoOutputFrame, tempFrame);
                        _tempFrameData.VerifyHeap(@"VerifyHeap 10");
                        spatialChanged = true;
                    }
                }
                changed |= spatialChanged;
                // Copies through so tempFrame always holds the current result.
                if (!spatialChanged)
                    Frame.CopyData(tempFrame.FrameAddress(), tempFrame.VectorIncrement, aoOutputFrame.FrameAddress(), aoOutputFrame.VectorIncrement, aoOutputFrame.GridSize.Beams);

                var blackHoleFillingChanged = false;

                // Black-hole filling runs only in aoOnly when it is enabled, and it writes
                // straight into outputFrame.
                if (_resource.BlackHoleFillingEnable && _aoOnly)
                {
                    _holeFillingFilter.FilterFrame(tempFrame, outputFrame);
                    VerifyHeap(outputFrame, @"VerifyHeap 11");
                    blackHoleFillingChanged = true;
                }
                changed |= blackHoleFillingChanged;
                // There are three outcomes: nothing ran, so the input is copied; filling ran, so
                // outputFrame is already final; otherwise tempFrame is copied to the output.
                if (!changed)
                    outputFrame.CopyFrameData(inputFrame);
                else if (!blackHoleFillingChanged)
                    Frame.CopyData(outputFrame.FrameAddress(), outputFrame.VectorIncrement, tempFrame.FrameAddress(), tempFrame.VectorIncrement, tempFrame.GridSize.Beams);
            }
            finally
            {
                tempFrame.Dispose();
                aoOutputFrame.Dispose();
            }
        }
        
        private void ReadResources(string suffix)
        {
            // Reads the algorithm type and filling switch from "SpatialFilter", and the filling
            // parameters from "SpatialFilter:BlackHoleFilling", in the suffix section, with the
            // defaults shown.
            _resource.SpatialFilterAlgorithmType = ImagePPRes.GetValue("SpatialFilter", suffix, "AlgorithmType", "LateralSmooth");
            _resource.BlackHoleFillingEnable = ImagePPRes.GetValue("SpatialFilter", suffix, "BlackHoleFillingEnable", false);
            _resource.BlackHoleFillingThreshold = ImagePPRes.GetValue("SpatialFilter:BlackHoleFilling", suffix, "BlackHoleFillingThreshold", 39.0);
            _resource.BlackHoleFillingisRect = ImagePPRes.GetValue("SpatialFilter:BlackHoleFilling", suffix, "BlackHoleFillingisRect", true);
            _resource.BlackHoleFillingisBlock = ImagePPRes.GetValue("SpatialFilter:BlackHoleFilling", suffix, "BlackHoleFillingisBlock", true);
        }

        private ProcessMgr.RunResult SyncStateWithDataManager()
        {
            // The algorithm type lives on _renderRecord, and the filling settings live on
            // _modeRecord. In each case an existing record value wins; otherwise the resource
            // value is written into the record.
            if (!_renderRecord.TryGetParameter(RecordParams.AoSpatialFilterType, out object param))
                _renderRecord.SetParameter(RecordParams.AoSpatialFilterType, _resource.SpatialFilterAlgorithmType);
            else
                _resource.SpatialFilterAlgorithmType = (string)param;

            if (_modeRecord.TryGetParameter(RecordParams.BlackHoleFillingControlParam, out param))
                _resource.BlackHoleFillingEnable = (bool)param;
            else
                _modeRecord.SetParameter(RecordParams.BlackHoleFillingControlParam, _resource.BlackHoleFillingEnable);

            if (_modeRecord.TryGetParameter(RecordParams.BlackHoleFillingControlParam4, out param))
                _resource.BlackHoleFillingThreshold = (double)param;
            else
                _modeRecord.SetParameter(RecordParams.BlackHoleFillingControlParam4, _resource.BlackHoleFillingThreshold);

            if (_modeRecord.TryGetParameter(RecordParams.BlackHoleFillingControlParam2, out param))
                _resource.BlackHoleFillingisRect = (bool)param;
            else
                _modeRecord.SetParameter(RecordParams.BlackHoleFillingControlParam2, _resource.BlackHoleFillingisRect);

            if (_modeRecord.TryGetParameter(RecordParams.BlackHoleFillingControlParam3, out param))
                _resource.BlackHoleFillingisBlock = (bool)param;
            else
                _modeRecord.SetParameter(RecordParams.BlackHoleFillingControlParam3, _resource.BlackHoleFillingisBlock);

            if (_axialFilter != null)
            {
                // Reloads axial state only while axial smoothing is on.
                if (_modeRecord.TryGetParameter(RecordParams.AxialSmoothLevel, out param) && (bool)param)
                {
                    _axialFilter.ReadStateFromDataManager(_modeRecord);
                }
            }

            // Always reports success, and Enable does not check the result.
            return ProcessMgr.RunResult.Success;
        }

        public override void SetLinkOptions(IList<ProcessUnitOptions> options)
        {
            if (OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.RMSOnlyRender))
            {
                // Nothing here sets _aoOnly back to false.
                _aoOnly = true;
                if (_axialFilter == null)
                {
                    // The axial filter is created once, and only when AxialAOCreate is true, which
                    // is the default.
                    var axCreate = ResourceManager.GetValue("SmoothFilter", "AxialAOCreate", true);
                    if (axCreate)
                    {
                        _axialFilter = new DynamicRangeControlMsg(ImagePPRes);
                    }
                }
            }
            base.SetLinkOptions(options);
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dataModelBase, RecordParams paramName, object param)
        {
            // Any parameter not handled below is reported as not supported.
            var result = ProcessMgr.ParamResult.ParamNotSupported;

            switch (paramName)
            {
                case RecordParams.ProcessControlRevert: //1
                    if (_axialFilter != null)
                    {
                        // Starts or stops the axial filter's auto mode with the given flag,
                        // without forcing a start.
                        _axialFilter.StartAuto(_modeRecord, (bool)param, forceStart: false);
                        result = ProcessMgr.ParamResult.ParamSucceeded;
                    }
                    break;

                case RecordParams.SmoothFilter:
                case RecordParams.B_CurveAdjustment:
                case RecordParams.CurveGlobalGain0:
                case RecordParams.CurveGlobalGain1:
                case RecordParams.CurveGlobalGain2:
                case RecordParams.CurveGlobalGain3:
                case RecordParams.GlobalGain:
                case RecordParams.OutputOffset:
                case RecordParams.ProcessorScale:
                case RecordParams.LowGray:
                case RecordParams.UpGray:
                case RecordParams.AmplifierFactor:
                case RecordParams.CustomLowGray:
                case RecordParams.EnableSide:
                case RecordParams.EnableStore:
                case RecordParams.FlowDynamicRange:
                case RecordParams.SavedColorDynamicRange:
                case RecordParams.SavedFlowDynamicRange:
                case RecordParams.SavedTissueDynamicRange:
                case RecordParams.SaturationFactor:
                case RecordParams.SmoothFilterLevel:
                case RecordParams.TissueDynamicRange:
                case RecordParams.ColorDynamicRange:
                case RecordParams.HueControl:
                    if (_axialFilter != null)
                    {
                        _axialFilter.SetParameter(_modeRecord, paramName, param);
                        // Forwarded whenever an axial filter exists, but success is reported only
                        // when a non-default run mode has been set.
                        if (_runMode != default(RunModeEnum))
                            result = ProcessMgr.ParamResult.ParamSucceeded;
                    }
                    break;

                case RecordParams.ColorMapId:
                case RecordParams.MapExtName:
                    if (_axialFilter != null)
                    {
                        _axialFilter.SetParameter(_modeRecord, paramName, param);
                        if (_runMode != default(RunModeEnum))
                            result = ProcessMgr.ParamResult.ParamSucceeded;
                    }
                    break;

                case RecordParams.ProbeType:
                    // Probe type changes reach the axial filter only in Live mode.
                    if (_axialFilter != null && RunModeEnum.Live == _runMode)
                    {
                        _axialFilter.SetParameter(_modeRecord, paramName, param);
                        result = ProcessMgr.ParamResult.ParamSucceeded;
                    }
                    break;

                case RecordParams.SpatialFilterExLevel:
                    int spatialFilterLevel = Convert.ToInt32(param);
                    // Applies the new level, turns lateral smoothing on and stores the level,
                    // which Enable reapplies.
                    _spatialFilterAlgorithm.UpdateLevel(spatialFilterLevel);
                    _modeRecord.SetParameter(RecordParams.LateralSmoothLevel, true);
                    _modeRecord.SetParameter(RecordParams.AoSpatialFilterLevel, spatialFilterLevel);
                    break;
                case RecordParams.TissueboostAccelerationLevel:
                    if (_echoboost != null)
                    {
                        _echoboost.Level = Convert.ToInt32(param);
                        // Stores the level back into the record.
                        _modeRecord.SetParameter(RecordParams.TissueboostAccelerationLevel, _echoboost.Level);
                        result = default(ProcessMgr.ParamResult);
                    }
                    break;
            }

            return result;
        }

        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);
            // Forwards _runMode, read after base.SetRunMode, with dumping off.
            if (_axialFilter != null)
            {
                bool bDump = false;
                _axialFilter.SetRunMode(_runMode, bDump);
            }
        }

        private bool BlackHoleFilling([NotNull] Frame inputFrame, Frame outputFrame, bool isRect, bool isBlock, double blackHoleFillingThreshold)
        {
            // Wraps both frames and uses the operating-system-specific black-hole filling entry
            // below.
            var input = FrameContex.Create(inputFrame);
            var output = FrameContex.Create(outputFrame);
            var rc = PIA_SpatialFilter_BlackHoleFilling(input, output, isRect, isBlock, blackHoleFillingThreshold);
            return rc;
        }

        private bool PIA_SpatialFilter_BlackHoleFilling(FrameContex input, FrameContex output, bool isRect, bool isBlock, double blackHoleFillingThreshold)
        {
            // When IsWin() is true it uses the SpatialFilterAlgorithm import; otherwise it uses
            // SpatialFilterAlgorithmNative.
            return ServiceManager.Os.IsWin()
                ? SpatialFilterAlgorithm.PIA_SpatialFilter_BlackHoleFilling(input, output, isRect, isBlock, blackHoleFillingThreshold)
                : SpatialFilterAlgorithmNative.PIA_SpatialFilter_BlackHoleFilling(input, output, isRect, isBlock, blackHoleFillingThreshold);
        }

        protected override bool IsTimeDependent()
        {
            // In aoOnly the unit is not time-dependent.
            return !_aoOnly;
        }
    }
}
