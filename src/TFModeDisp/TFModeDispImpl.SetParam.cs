/*
 * Routes incoming display parameters into this visualizer's state. SetDmrParamImpl switches on the
 * parameter id and does one or more of these: stores the value in a field or in a pending New
 * slot, raises recompute flags, or calls ParamsChanged so the transform is rebuilt. Ids it marks,
 * and any id it does not recognize, are passed on through SetDmrParamToEncWrap to the image LUT
 * proxy, limited to flow data, tissue data or both. SetRunMode, SetRenderRegion and
 * SetStateToDataMgr keep run-mode switches, the secondary graphics and the render cache and record
 * in step with the same fields.
 */
using System;
using System.Linq;
using ParamResult = ProcessMgr.ParamResult;
using AIBiometriasLib.DataType;
using Alsaren.BasicTypes;
using Alsaren.Collections;
using Alsaren.Core;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Platform;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataProcessAlgorithm;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Extension;
using Alsaren.GImage;
using Alsaren.Image;
using Alsaren.Image.Color;
using Alsaren.Image.Draw;
using Alsaren.Image.Imaging;
using Alsaren.Image.Processing;
using Alsaren.Image.ROI;
using Alsaren.Imaging.Filters;
using Alsaren.InOut;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.Platform.MCU9.Smv;
using Alsaren.Infrastructure.Platform.MCU9.Smv.Wrappper;
using Alsaren.Interfaces;
using Alsaren.Mathmatics;
using Alsaren.ProcessUnits.VetHelper;
using Alsaren.Render;
using Alsaren.Render.Enums;
using Alsaren.RGL.Shader.Beamformation.Helper;
using Alsaren.RGL;
using MCU9 = Alsaren.Infrastructure.Platform.MCU9;
using VisualRender = Alsaren.DataManager.Render;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        /// <summary>
        /// Returns the proxy's result instead of the local one whenever ewsupport is set. For the
        /// cases that set it, any ParamResult already held in ret is replaced by what
        /// SetDmrParamToEncWrap returns.
        /// </summary>
        protected override ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ParamResult ret = ParamResult.OK;
            // Set by a case when the image LUT proxy must also receive the parameter. It is also
            // set by default, so an id this switch does not handle reaches the proxy rather than
            // failing straight away.
            bool ewsupport = false;
            switch (paramName)
            {
                case RecordParams.SignalDataRenderUID:
                    // Only flags that post parameters changed; nothing is stored and ParamsChanged
                    // is not called here.
                    _postParamChange = true;
                    break;
                case RecordParams.RenderUID:
                    _postParamChange = true;
                    break;
                case ParamPack4.PostGain:
                    _postGain = (double)param;
                    _postParamChange = true;

                    // Stores the gain before calling ParamsChanged, so the rebuild it triggers
                    // reads the new value.
                    ret = ParamsChanged(false, true);
                    break;
                case RecordParams.CPleft:
                    _eIdrIndex = (int)param;
                    break;
                case RecordParams.Ato:
                    // A true value only sets the local flag. A false value is not stored; it is
                    // sent to the proxy under the HasRenderData id in place of Ato.
                    if ((bool)param)
                    {
                        _ato = true;
                    }
                    else
                    {
                        ewsupport = true;
                        paramName = RecordParams.HasRenderData;
                    }
                    break;
                case RecordParams.RtPd25:
                    // Sets ewsupport as well, so this result is replaced by the proxy's result
                    // when the method returns.
                    ret = ParamsChanged(false, false);
                    ewsupport = true;
                    break;
                case GraphParams.LeftRight:
                    // Only the pending New slot is written, and the mask update is flagged
                    // alongside it before ParamsChanged runs.
                    _convertParamter.LeftRight.New = (bool)param;
                    _needUpdateMask.New = true;
                    ret = ParamsChanged();
                    break;
                case RecordParams.SteeringAngle:
                    ewsupport = true;
                    // Convert.ToInt32 accepts any boxed numeric type here, so the check does not
                    // depend on how the angle was boxed. The change is still forwarded to the
                    // proxy whatever the value.
                    if (System.Convert.ToInt32(param) == 14)
                    {
                        InputProcessCaches[1] = null; //伸缩角度发生变化的时刻tissue的buffer要清空掉，不能让flow和tissue不能对应上
                    }
                    ret = ParamsChanged(true, false);
                    break;
                case GraphParams.RzDepthEnd:
                    var depthEnd = (double)param;
                    // The has-value bit is OR-ed in even when the depth is unchanged, so the mask
                    // records that a depth end was supplied at least once.
                    _convertParamter.RzHasValueMask.New |= RzDepthEndMask;
                    // Compared against the pending New value. ParamsChanged runs only when the
                    // difference is beyond NearlyEqual's tolerance.
                    if (_convertParamter.RzDepthEnd.New.NearlyEqual(depthEnd) == false)
                    {
                        _convertParamter.RzDepthEnd.New = depthEnd;
                        ret = ParamsChanged();
                    }
                    break;
                case GraphParams.RzDepthStart:
                    var depthStart = (double)param;
                    _convertParamter.RzHasValueMask.New |= RzDepthStartMask;
                    // Unlike the depth end, this compares against the Current value rather than
                    // the pending New one.
                    if (_convertParamter.RzDepthStart.Current.NearlyEqual(depthStart) == false)
                    {
                        _convertParamter.RzDepthStart.New = depthStart;
                        ret = ParamsChanged();
                    }
                    break;
                case GraphParams.RzOn:
                    // Only a real on/off change marks the zoom status as changed and starts a
                    // rebuild. Repeating the same state is a no-op.
                    if (_convertParamter.RzOn.New != (bool)param)
                    {
                        _zoomStatusChange = true;
                        _convertParamter.RzOn.New = (bool)param;
                        ret = ParamsChanged();
                    }
                    break;
                case GraphParams.ZoomWriteCine:
                    // The status flag is raised before the assignment, because the comparison
                    // needs the old value.
                    if (_writeZoom != (bool)param) _zoomStatusChange = true;
                    _writeZoom = (bool)param;
                    break;
                case GraphParams.RzOrigoX:
                    var origoX = (double)param;
                    _convertParamter.RzHasValueMask.New |= RzOrigoXMask;
                    // Compared against Current, in the same way as the depth start.
                    if (_convertParamter.RzOrigoX.Current.NearlyEqual(origoX) == false)
                    {
                        _convertParamter.RzOrigoX.New = origoX;
                        ret = ParamsChanged();
                    }
                    break;
                case GraphParams.RzTilt:
                    // Clamps the degrees to the range -90 to 90 and then converts to radians. For
                    // example, 45 gives 45 / 180 × π ≈ 0.785, and 120 is first clamped to 90,
                    // giving ≈ 1.571.
                    double tilt = RangeCheck(-90d, 90d, (double)param);
                    tilt = tilt / 180.0 * Math.PI;
                    _convertParamter.RzHasValueMask.New |= RzTiltMask;
                    if (_convertParamter.RzTilt.New.NearlyEqual(tilt) == false)
                    {
                        _convertParamter.RzTilt.New = tilt;
                        ret = ParamsChanged();
                    }
                    break;
                case GraphParams.RzWidth:
                    double width;
                    // For linear scans the width is scaled by the MisosAngle read from the former
                    // parameters at the current data-manager timestamp. If that lookup fails, the
                    // raw value is kept. For other scans the value is treated as degrees, so 30
                    // becomes ≈ 0.524 radians.
                    if (IsLinearScan())
                    {
                        width = (double)param;
                        if (ModeRecords[0].TryGetParameter<double>(GraphParams.MisosAngle,
                            out double misosAngle, _dataMgrTimeStamp, ParamCategoryEnum.Former))
                        {
                            width = misosAngle * width;
                        }
                    }
                    else
                    {
                        width = (double)param / 180.0 * Math.PI;
                    }
                    _convertParamter.RzHasValueMask.New |= RzWidthMask;
                    // The change test uses the unclamped width. The stored value is then clamped
                    // to the range 0 to 1000, so 1500 is stored as 1000.
                    if (_convertParamter.RzWidth.New.NearlyEqual(width) == false)
                    {
                        _convertParamter.RzWidth.New = width;
                        _convertParamter.RzWidth.New = RangeCheck(0d, 1000d, _convertParamter.RzWidth.New);
                        ret = ParamsChanged();
                    }
                    break;
                case GraphParams.SecondaryCompState:
                    // Passes the raw parameter, together with the render manager and the current
                    // viewport, to the secondary graphics handler. No rebuild is requested here.
                    _secondaryVisualGraphicsHandler.Update(param, RenderManager, _viewPort);
                    break;
                case GraphParams.UpDown:
                    _convertParamter.UpDown.New = (bool)param;
                    _needUpdateMask.New = true;
                    ret = ParamsChanged();
                    break;
                case TFMode.VisibleCenterUltLine:
                    // The result of SetParamVisible becomes this method's return value.
                    ret = SetParamVisible(dmObj, (bool)param);
                    break;
                case PostExplore.Beamform.VTableSize:
                    int pCL = (int)param;
                    // Passes the integer straight to the graph transformer; no rebuild is
                    // requested.
                    _graphTransformer.SetSpatialfitlerLevel(pCL);
                    break;
                case GraphParams.IsSrOn:
                case GraphParams.IsStrain:
                case GraphParams.IsSrTest:
                case GraphParams.IsSrFastDraw:
                case GraphParams.IsSrProcessPause:
                case GraphParams.IsSrResize:
                case GraphParams.IsSrOffLine:
                case ParamPack3.IsCenterLineOn:
                case PostExplore.Beamform.IvcAutoMeasureRequest:
                    // All of these ids share one path. The efov controller receives the id, a
                    // freshly built parameter set and param by reference, so it can replace the
                    // value, and its result is returned.
                    ret = _efovController.SetDmrParam(paramName, CreateEfovParameter(), ref param);
                    break;
                case GraphParams.EfovFlow:
                    // Does nothing when no flow velocity calculator exists.
                    _flowVelCalculator?.SetDmrParam((bool)param, CreateFlowVelFetchParameter());
                    break;
                case GraphParams.ReferenceStrain:
                    _referenceStrain = (double)param;
                    break;
                case TFMode.SrTab:
                    _srView = (int)param;
                    break;
                case TFMode.PinnedSegments:
                    _pinnedSegmentIds = (int[])param;
                    break;
                case GraphParams.IsMouseStrain:
                    _isMouseStrain = (bool)param;
                    break;
                case TFMode.IsVetProduct:
                    _isVetProduct = (bool)param;
                    break;
                case TFMode.VviDisplayPoints:
                    _srParam.vviDisplayPointsPerSeg = (int)param;
                    break;
                case TFMode.SupportVvi:
                    _srParam.supportVvi = (bool)param;
                    break;
                case TFMode.SupportDisplacement:
                    _srParam.supportDisplacement = (bool)param;
                    break;
                case TFMode.StrainRoiSegments:
                    // The segment list is cast directly, so a value of another type throws
                    // InvalidCastException.
                    var segInfo = (VList<SrSegmentInfo>)param;
                    UpdateStrainRoi(segInfo);
                    break;
                // start:strain rate algorithm process
                case TFMode.StrainRateRoiPoints:
                    // The points are stored before ComputeStrainRateRoi runs, so the computation
                    // reads the new set.
                    _srRoiPoints = (DPoint[])param;
                    ComputeStrainRateRoi();
                    break;
                case TFMode.StrainResizeRoiPoints:
                    // Same order as above: store first, then recompute the resize points.
                    _srResizeRoiPoints = (DPoint[])param;
                    ComputeStrainResizeRoiPoints();
                    break;
                case TFMode.AutoMeasurePlacement:
                    // Kept as an untyped object, with no cast or validation.
                    _autoMeasurePlacement = param;
                    break;

                // start: 'radiant' params save
                case TFMode.IsRadiantOn:
                    // These radiant settings only write pending New slots. None of them calls
                    // ParamsChanged or reaches the proxy from here.
                    _useRadiantFlow.New = (bool)param;
                    break;
                case TFMode.RadianceKa:
                    _RadiantKa.New = (double)param;
                    break;
                case TFMode.RadianceKd:
                    _RadiantKd.New = (double)param;
                    break;
                case TFMode.RadianceKs:
                    _RadiantKs.New = (double)param;
                    break;
                case TFMode.RadianceShiness:
                    _RadiantShineness.New = (double)param;
                    break;
                case TFMode.RadianceSmoothBoxSize:
                    _RadiantSmoothBoxSize.New = (int)param;
                    break;
                case TFMode.RadianceSmoothEdgeSize:
                    _RadiantSmoothEdgeSize.New = (int)param;
                    break;
                case TFMode.RadianceSmoothSize:
                    _RadiantSmoothSize.New = (int)param;
                    break;
                case TFMode.RadianceLightType:
                    _RadiantLightType.New = (int)param;
                    break;
                case TFMode.RadianceNoEdgeProt:
                    _RadiantNoEdgeProt.New = (bool)param;
                    break;
                // end: 'radiant' params save

                case PostExplore.Color.IsLungAi:
                    // The lung settings use Convert rather than unboxing casts, so any convertible
                    // boxed type is accepted.
                    _isLungAi = Convert.ToBoolean(param);
                    break;
                case PostExplore.Color.LungPneumothorax:
                    _isLungAutoPneumothorax.New = Convert.ToBoolean(param);
                    break;
                case PostExplore.Color.LungPleuralLine:
                    _isLungAutoPleuralLine.New = Convert.ToBoolean(param);
                    break;
                case PostExplore.Color.LungBLine:
                    _isLungAutoBLine.New = Convert.ToBoolean(param);
                    break;
                case PostExplore.Color.LungALine:
                    _isLungALine = Convert.ToBoolean(param);
                    break;
                case PostExplore.Color.LungPneumothoraxFramesNum:
                    _lungPneumothoraxFramesNum.New = Convert.ToInt32(param);
                    break;
                case PostExplore.Color.LungPneumothoraxSensitivity:
                    _lungPneumothoraxSensitivity.New = Convert.ToSingle(param);
                    break;
                case PostExplore.Color.LungAiColor:
                    // The value itself is ignored; receiving this id only rebuilds the lung colour
                    // table.
                    InitLungColorTable();
                    break;
                case PostExplore.Color.LungBLineDoQuant:
                    _bLineDoQuant.New = Convert.ToBoolean(param);
                    break;
                case PostExplore.Color.LungAutoPneumothoraxThresholdLT:
                    _LungAutoPneumothoraxThresholdLT.New = Convert.ToDouble(param);
                    break;
                case PostExplore.Color.LungAutoPneumothoraxThresholdGT:
                    _LungAutoPneumothoraxThresholdGT.New = Convert.ToDouble(param);
                    break;
                case PostExplore.Color.LungAiScore:
                    // The score id writes the colour map opacity slot, converted to an int.
                    _lungColorMapOpacity.New = Convert.ToInt32(param);
                    break;
                case AlgoParams.ROIDataVersion:
                    // Only requests a rebuild; the version value is not stored.
                    ret = ParamsChanged();
                    break;
                case GraphParams.ReliableColorMapEnable:
                    _enableReliableMap = (bool)param;
                    ret = ParamsChanged();
                    break;
                case GraphParams.CqaeSettingUsage:
                    // Stores the pending kind, rebuilds, and also forwards the value to the proxy,
                    // whose result is returned instead of the rebuild's.
                    _sweiKind.New = (int)param;
                    ewsupport = true;
                    ret = ParamsChanged();
                    break;
                case GraphParams.FlowMapTransparency:
                    ewsupport = true;
                    // Applied to the graph transformer immediately and also forwarded to the
                    // proxy.
                    _graphTransformer.SetFlowTransparent(Convert.ToInt32(param));
                    break;
                case RecordParams.AutoTri:
                    _autoIvc = (bool)param;
                    break;
                case RecordParams.AutoIvcCallBack:
                    _autoIvcCallBack = (Action<BitmapInfo>)param;
                    break;
                case GraphParams.VetFetusEndoKeyPointEnable:
                    var isEndoEnabled = (bool)param;
                    // Passes the flag to OnInitializeVFetus and does not keep it in a field of its
                    // own.
                    OnInitializeVFetus(isEndoEnabled);
                    break;
                case GraphParams.VetFetusEndometrialState:
                    // The handler runs before the field is overwritten, so during the call
                    // _vFetusState still holds the previous status.
                    HandleVFetusState((VFetusStatus)param);
                    _vFetusState = (VFetusStatus)param;
                    break;
                case GraphParams.VetFetusEndometrialStage:
                    _vFetusStage = (string)param;
                    break;
                case GraphParams.VetFetusEndometrialStandardScore:
                    _vFetusStandardScore = (float)param;
                    break;
                case GraphParams.VetFetusEndometrialMeasureStandardScore:
                    _vFetusMeasureStandardScore = (float)param;
                    break;
                case GraphParams.FetusEndometrialROICol:
                    // Writes into the efov controller's pending colour slot directly.
                    _efovController._roiColor.New = (int)param;
                    break;
                // strain telescope
                case ParamPack3.SrRoiOutPoints:
                    // Shares the _srRoiPoints field with StrainRateRoiPoints and SrRoiAiRefined,
                    // so the most recent of these ids decides the stored points.
                    _srRoiPoints = (DPoint[])param;
                    FindRatStainOuter();
                    break;
                case ParamPack3.SrRoiAiRefined:
                    _srRoiPoints = (DPoint[])param;
                    AiRoiPostProcess();
                    break;
                case ParamPack3.InputStrainRoiEpiPoints:
                    _srRoiEpiPoints = (DPoint[])param;
                    break;
                case ParamPack3.IsSmoothBound:
                    _smoothBound = (bool)param;
                    break;
                case ParamPack3.SpeciesType:
                    _speciesType = (SrSpeciesType)param;
                    break;
                case ParamPack3.MicroVesselSize:
                    _mwt = (double)param;
                    break;
                case ParamPack3.RoiRotateAngle:
                    _strainRoiRotateAngle = (double)param;
                    break;
                case ParamPack3.RoiInputAngle:
                    _strainRoiInputAngle = (double)param;
                    break;
                case ParamPack3.RedrawStrainRoi:
                    _redrawStrainRoi = (bool)param;
                    break;
                case ParamPack3.AutoDrawRoiPoints:
                    _autoDrawRoiPoints = (int[][])param;
                    break;
                case ParamPack3.CineStart:
                    _cineStart = (double)param;
                    break;
                case ParamPack3.CineEnd:
                    _cineEnd = (double)param;
                    break;
                case RecordParams.IsSWs:
                    {
                        // The value is written to the first mode record and then read back. The
                        // branch below tests the stored parameter rather than param.
                        ModeRecords[0].SetParameter(paramName, param);

                        if (!ModeRecords[0].GetParameter<bool>(RecordParams.IsSWs))
                        {
                            // When the feature is off, the save flag is reset and six result
                            // histories are cleared. Each clear is a separate SetParameter call
                            // that uses ClearHistory with the target id as its value.
                            SaveFirstFlag = false;
                            ModeRecords[0].SetParameter(RecordParams.ClearHistory, RecordParams.IntVelocityRatio);
                            ModeRecords[0].SetParameter(RecordParams.ClearHistory, RecordParams.ShearRate);
                            ModeRecords[0].SetParameter(RecordParams.ClearHistory, RecordParams.SwE);
                            ModeRecords[0].SetParameter(RecordParams.ClearHistory, RecordParams.VsE);
                            ModeRecords[0].SetParameter(RecordParams.ClearHistory, RecordParams.SdWsE);
                            ModeRecords[0].SetParameter(RecordParams.ClearHistory, RecordParams.ElasticityRatio);
                        }
                    }
                    break;
                case RecordParams.IsRPMVIImagingOn:
                    _isResetPMVI = (bool)param;

                    // Enabling ORs the PMVI bit into the data-type mask and initializes the proxy
                    // for PMVI. Disabling only clears the bit and updates the mask, without any
                    // matching teardown call.
                    if (_isResetPMVI)
                    {
                        _codeDataType |= CDE_DataType.PMVI;
                        _imgLutProxy.SetDataTypes(_codeDataType);
                        _imgLutProxy.Initialize(CDE_DataType.PMVI);
                    }
                    else
                    {
                        _codeDataType &= ~CDE_DataType.PMVI;
                        _imgLutProxy.SetDataTypes(_codeDataType);
                    }
                    break;
                case RecordParams.IPMVIThresh:
                    _iPMVIThresh = (int)param;
                    break;
                case RecordParams.PMVIColorMapName:
                    // The name gets a fixed prefix, so a param of "Hot" becomes "PMVIPureHot". It
                    // is written to the mode record and sent to the proxy for all data types.
                    _pmviColorMapName = "PMVIPure" + param;
                    ModeRecords[0].SetParameter(RecordParams.PMVIColorMap, _pmviColorMapName);
                    _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(RecordParams.PMVIColorMap), _pmviColorMapName, CDE_DataType.All);
                    break;
                case RecordParams.IsMVIImagingOn:
                    _isResetMvi = (bool)param;
                    break;
                case RecordParams.FrameInspectorEnableChanged:
                    _frameInspectorActived = (bool)param;
                    break;
                case GraphParams.GraphDepthMax:
                    _graphTransformer.SetValidScanMaxDepth((double)param);
                    break;
                // PostProcessParams begin.
                case RecordParams.DumpFlowImage:
                    _dumpFlowImage = (Action<string, NativeBitmap>)param;
                    // The callback is always stored. It fires immediately only when velocity
                    // frames exist and the display is in Cine mode.
                    if (_frames[TfmDataTypes.Vel] != null && _runMode == RunModeEnum.Cine)
                    {
                        DumpFlowImage();
                    }
                    break;
                case RecordParams.AutoTGC:
                    // The controller is reset and the new state logged only on a real change.
                    // Repeating the same value does nothing.
                    if (_autoTgc != (bool)param)
                    {
                        _autoTgc = (bool)param;
                        _autoTgcController.Reset();
                        Logger.ForceWriteLine("AutoTGC:{0}", _autoTgc);
                    }
                    break;
                case RecordParams.VesselTracking:
                    // Any change to vessel tracking also resets the auto TGC controller.
                    if (_vesselTracking != (bool)param)
                    {
                        _vesselTracking = (bool)param;
                        _autoTgcController.Reset();
                    }
                    break;
                case RecordParams.AutoTgcDetectInfo:
                    // A value of any other type is silently ignored.
                    if (param is CarotidDetectInfo info)
                    {
                        _autoTgcController.OnDetectInfoUpdate(info);
                    }
                    break;
                case RecordParams.UrmTraceDPoints:
                    _urmTraceDPoints = (DPoint[])param;
                    // Flags that the trace points changed, so they can be picked up later.
                    _tracechangeflag = true;
                    break;
                case RecordParams.UrmDownsample:
                    _urmProcessParams.DownsampleIndex = (float)param;
                    // Unlike the other URM values, downsampling asks for a full rebuild through
                    // ParamsChanged(true, true).
                    ret = ParamsChanged(true, true);
                    break;
                case RecordParams.UrmVideoDownsample:
                    _urmVideoParam._VideoDownSampleIndex = (float)param;
                    _needCalVideoBack = true;
                    break;
                case RecordParams.UrmPowerD:
                    // The slider value is divided by 10, so 25 becomes 2.5. The URM recompute is
                    // flagged and a transform change is raised on the render record.
                    _urmProcessParams.IntPowerDen = (float)param / 10.0;
                    _needCalURM = true;
                    _renderRecord.Raise(UpdateIdEnum.TransformParameterChanged);
                    break;
                case RecordParams.UrmPowerN:
                    _urmProcessParams.IntPowerDir = (float)param / 10.0;
                    _needCalURM = true;
                    _renderRecord.Raise(UpdateIdEnum.TransformParameterChanged);
                    break;
                case RecordParams.UrmSigmaGauss:
                    _needCalURM = true;
                    // Halved, so 3 becomes 1.5. Only the recompute flag is set, without raising a
                    // transform change.
                    _urmProcessParams.SigmaGauss = (float)param / 2.0;
                    break;
                case RecordParams.UrmVesselScale:
                    // Divided by 5, so 10 becomes 2.
                    _urmProcessParams.VessScale = (float)param / 5.0;
                    _needCalURM = true;
                    break;
                case RecordParams.UrmShowType:
                    _needCalURM = true;
                    // The string is parsed into a URMType by name. A name that is not in the enum
                    // throws ArgumentException.
                    _urmType.New = (URMType)Enum.Parse(typeof(URMType), (string)param);
                    _renderRecord.Raise(UpdateIdEnum.TransformParameterChanged);
                    break;
                case RecordParams.UrmVelMax:
                    _urmProcessParams.VelMaxScaler = (float)param;
                    _needCalURM = true;
                    _renderRecord.Raise(UpdateIdEnum.TransformParameterChanged);
                    break;
                case RecordParams.UrmVelMin:
                    _urmProcessParams.VelMinScaler = (float)param;
                    _needCalURM = true;
                    _renderRecord.Raise(UpdateIdEnum.TransformParameterChanged);
                    break;
                case RecordParams.UrmIterations:
                    // The value arrives boxed as a float, so it has to be unboxed to float before
                    // it is truncated to int. Unboxing straight to int would throw
                    // InvalidCastException. For example, 3.7 gives 3.
                    _urmProcessParams.iterations = (int)(float)param;
                    _needCalURM = true;
                    break;
                case RecordParams.UrmSigmaDensity:
                    // These sigma and video settings are only stored. They set no recompute flag
                    // and raise no change.
                    _urmProcessParams.URMSigmaDen = (float)param;
                    break;
                case RecordParams.UrmSigmaStep:
                    _urmProcessParams.URMSigmaStep = (float)param;
                    break;
                case RecordParams.UrmVideoScaler:
                    _urmVideoParam._VideoScaler = (float)param;
                    break;
                case RecordParams.UrmDirIterGauss:
                    _urmProcessParams.URMDirIterGauss = (int)(float)param;
                    break;
                case RecordParams.PanToItSave:
                    // Only a change is handled. It is stored locally and copied to the first mode
                    // named CBISync, UltrafastCBISync or UrmCBISync that has a render record.
                    if (_savebeforeSCflag != (bool)param)
                    {
                        _savebeforeSCflag = (bool)param;
                        var urmUsImageViewer = _record.Modes.FirstOrDefault(x => x.ModeName == N.CBISync ||
                            x.ModeName == N.UltrafastCBISync || x.ModeName == N.UrmCBISync);
                        if (urmUsImageViewer is { RenderRecord: not null })
                        {
                            urmUsImageViewer.RenderRecord.SetParameter(RecordParams.PanToItSave, _savebeforeSCflag);
                        }
                    }
                    break;
                case RecordParams.ShowUrmVideo:
                    _showURMVideo = (bool)param;
                    // The two recompute flags are set as opposites: showing the video requests the
                    // video background, and hiding it requests the URM image.
                    _needCalURM = !_showURMVideo;
                    _needCalVideoBack = _showURMVideo;
                    _renderRecord.Raise(UpdateIdEnum.TransformParameterChanged);
                    break;
                case RecordParams.UrmVideoReset:
                    // The timer is stopped only while the video is shown in a display mode other
                    // than Other. The index is reset to 0 in every case.
                    if (_urmdisplayMode != URMDisplayMode.Other && _showURMVideo)
                    { 
                        _timer.Stop();
                    }
                    _videoIndex = 0;
                    break;
                case RecordParams.UrmVideoType:
                    _urmVideoParam._VideoType = (float)param;
                    _needCalVideoBack = true;
                    break;

                // PostProcessParams end.
                default:
                    // Unknown ids start out as NotSupport, but because ewsupport is set, the
                    // proxy's answer replaces it.
                    ret = ParamResult.NotSupport;
                    ewsupport = true;
                    break;
            }

            return ewsupport ? SetDmrParamToEncWrap(paramName, param, dmObj) : ret;
        }

        /// <summary>
        /// Forwards one parameter to the image LUT proxy. It picks the data types from the kind of
        /// data object and turns the proxy's answer into this visualizer's result.
        /// </summary>
        private ParamResult SetDmrParamToEncWrap(RecordParams paramName, object param, DataModelBase dmObj)
        {
            ParamResult ret = ParamResult.OK;
            var codeDataType = CDE_DataType.All;
            // A non-tissue object is limited to flow. A tissue object that is not flow is limited
            // to tissue. An object that is both keeps All, and one that is neither falls into the
            // flow branch.
            if (!IsTissueObj(dmObj))
            {
                codeDataType = CDE_DataType.Flow;
            }
            else if (!IsFlowObj(dmObj))
            {
                codeDataType = CDE_DataType.Tissue;
            }
            var encRet = _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(paramName), param, codeDataType);
            // A colour map change triggers a rebuild, and a mode-record transform event as well
            // when the id is ColorMapName. The result reports both the change and that it
            // completes asynchronously; what ParamsChanged returns is not used.
            if ((encRet & ParamResult.ChangeColorMap) != 0)
            {
                if (paramName == RecordParams.ColorMapName)
                {
                    ModeRecords[0].Raise(UpdateIdEnum.TransformParameterChanged);
                }

                ParamsChanged(false, true);
                ret = ParamResult.ChangeColorMap | ParamResult.Async;
            }
            else if (encRet == ParamResult.OK)
            {
                // Any other proxy result, NotSupport included, is returned unchanged.
                return ParamResult.OK;
            }
            else
            {
                return encRet;
            }
            return ret;
        }

        protected override void SetRenderRegion()
        {
            base.SetRenderRegion();
            // Runs after the base call, so the secondary graphics handler receives _viewPort as it
            // stands once the base region is set.
            _secondaryVisualGraphicsHandler.SetRenderRegion(_viewPort);
        }

        public override void SetRunMode(RunModeEnum runMode)
        {
            // Captured before the base call, because the base call updates _runMode.
            RunModeEnum lastRunMode = _runMode;

            base.SetRunMode(runMode);

            // Parameters are re-applied only when the mode crosses into or out of StopAcquire. For
            // example, StopAcquire to Cine triggers it, while Cine to Acquire does not.
            if ((lastRunMode == RunModeEnum.StopAcquire) != (_runMode == RunModeEnum.StopAcquire))
            {
                ParamsChanged(false, false);       //实时和回放切换的时候设置一次参数
            }

            // The lung AI cache is cleared whenever the resulting mode is StopAcquire, including
            // when it already was.
            if (_runMode == RunModeEnum.StopAcquire)
            {
                _lungAiCache.Clear();
            }
        }

        protected override void SetStateToDataMgr()
        {
            // Pushes the lookup tables for every data type before the geometry and gain values.
            _imgLutProxy.SetTablesToDataMgr(CDE_DataType.All);

            // Flip and gain values go to both the render cache and the render record, and the
            // pending New flip values are sent. The reference strain and reliable-map flag go to
            // the record only.
            _renderCache.SetParameter(GraphParams.LeftRight, _convertParamter.LeftRight.New);
            _renderRecord.SetParameter(GraphParams.LeftRight, _convertParamter.LeftRight.New);
            _renderCache.SetParameter(GraphParams.UpDown, _convertParamter.UpDown.New);
            _renderRecord.SetParameter(GraphParams.UpDown, _convertParamter.UpDown.New);
            _renderCache.SetParameter(ParamPack4.PostGain, _postGain);
            _renderRecord.SetParameter(ParamPack4.PostGain, _postGain);
            _renderRecord.SetParameter(GraphParams.ReferenceStrain, _referenceStrain);
            _renderRecord.SetParameter(GraphParams.ReliableColorMapEnable, _enableReliableMap);
            // Raised on the cache last, after all of its parameters are set.
            _renderCache.Raise(UpdateIdEnum.TransformParameterChanged);
        }
    }
}
