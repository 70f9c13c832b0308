/*
 * Sets up the 3D display's parameter entries and supplies the helpers and lifecycle overrides that
 * the rest of the class builds on. InitializeCommands fills CommandEntries with one entry per
 * record parameter. IsMyRenderRecord, MY_TISSUE and MY_FLOW decide by comparison with `==` whether
 * a data model is one this display owns: _record, _renderRecord, or one of the first two
 * ModeRecords slots. The overrides handle resource setup, dropping frame references, the start and
 * stop of a file-save connection, and viewport changes, and they share the fields
 * _BoxCarSettingXYZ, _frames, _ignoreViewportChanges and _record.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.ImageMapLib;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Services;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.DataTypes;
using Alsaren.Models;
using Alsaren.Core;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl : Visualizer
    {
        /// <summary>
        /// Builds the parameter entries for this display in one AddRange call on CommandEntries.
        /// Each generic Make&lt;T&gt; call pairs a RecordParams key with the value type given as
        /// its type argument, for example IVector3D, double, float[], IReadableList&lt;DPoint[]&gt;
        /// or object[]. The Make2 calls take no type argument and are used for DisplayRegion,
        /// ROIBoundingBox and the flow-vector and colour parameter groups.
        /// </summary>
        void InitializeCommands()
        {
            // Int32 and int, and Single and float, are the same C# types, so the mixed spellings
            // in this list produce identical entries. The inline comments only mark the groups of
            // sliding-plane and 3D-video parameters.
            CommandEntries.AddRange(
                DataMgrHelper.Make<IVector3D>(RecordParams.UltrasonicParam3DSpace),
                DataMgrHelper.Make<Double>(RecordParams.DynamicRangeValue),
                DataMgrHelper.Make<Double>(RecordParams.TgcLevelValue),
                DataMgrHelper.Make<Double>(RecordParams.LogLevelValue),
                DataMgrHelper.Make<Double>(RecordParams.LogSlopeValue),
                DataMgrHelper.Make<Double>(RecordParams.StcSelectValue),
                DataMgrHelper.Make<Double>(RecordParams.GlobalGainValue),
                DataMgrHelper.Make<Double>(RecordParams.ImageRotationValue),
                DataMgrHelper.Make<Int32>(RecordParams.RenderingMethodEnumValue),
                DataMgrHelper.Make<Int32>(RecordParams.SGE5BoxCarOption),
                DataMgrHelper.Make<Int32>(RecordParams.RiseDistanceValue),
                DataMgrHelper.Make<Int32>(RecordParams.XSmoothValue),
                DataMgrHelper.Make<Int32>(RecordParams.LeftRightFilterEnabledBoolValue),
                DataMgrHelper.Make<Int32>(RecordParams.XSmoothAtSurfaceValue),
                DataMgrHelper.Make<Int32>(RecordParams.XSmoothAwayFromSurfaceValue),
                DataMgrHelper.Make<float>(RecordParams.FadeRegionAValue),
                DataMgrHelper.Make<float>(RecordParams.FadeRegionBValue),
                DataMgrHelper.Make<float>(RecordParams.ChromaticValue),
                DataMgrHelper.Make<bool>(RecordParams.TransparencyEnabledValue),
                DataMgrHelper.Make<Int32>(RecordParams.LUTIndexValue),
                DataMgrHelper.Make<Int32>(RecordParams.TransparencyChromaticEnumValue),
                DataMgrHelper.Make<float>(RecordParams.SGTransparencyLevelValue),
                DataMgrHelper.Make<float>(RecordParams.SGTransparencyTone1Value),
                DataMgrHelper.Make<float>(RecordParams.SGTransparencyTone2Value),
                DataMgrHelper.Make<float>(RecordParams.SGTransparencySatValue),
                DataMgrHelper.Make<float>(RecordParams.SGTransparencyBrightnessValue),
                DataMgrHelper.Make<float>(RecordParams.SGTransparencyRepetitionFreqValue),
                DataMgrHelper.Make<Int32>(RecordParams.ColorMapValue),
                DataMgrHelper.Make<bool>(RecordParams.ColorMapEnabledValue),
                DataMgrHelper.Make<float>(RecordParams.ColormapTransit),
                DataMgrHelper.Make<Int32>(RecordParams.StrainismAlgorithmValue),
                DataMgrHelper.Make<Int32>(RecordParams.ColorLUTEnumValue),
                DataMgrHelper.Make<Int32>(RecordParams.ColorLUTSaturationValue),
                DataMgrHelper.Make<float>(RecordParams.ColorLUTBrightnessValue),
                DataMgrHelper.Make<Int32>(RecordParams.SpeckleReductionStrengthValue),
                DataMgrHelper.Make<Single>(RecordParams.SpeckleReductionThrValue),
                DataMgrHelper.Make<Int32>(RecordParams.SpeckleReductionMethodValue),
                DataMgrHelper.Make<Single>(RecordParams.SpeckleReductionSmoothValue),
                DataMgrHelper.Make<bool>(RecordParams.SpeckleReductionEnableBool),
                DataMgrHelper.Make<Int32>(RecordParams.SRSmthMethodValue),
                DataMgrHelper.Make<Int32>(RecordParams.SRSmthStrengthValue),
                DataMgrHelper.Make<Int32>(RecordParams.SRSmthLargeSampleValue),
                DataMgrHelper.Make<Int32>(RecordParams.SRSmthSegColorLimitValue),
                DataMgrHelper.Make<Int32>(RecordParams.SRSmthMorphologyValue),
                DataMgrHelper.Make<Int32>(RecordParams.SRSmthMorphologyStampDistValue),
                DataMgrHelper.Make<Int32>(RecordParams.SRSmthGaussFilterWinSizeValue),
                DataMgrHelper.Make<bool>(RecordParams.EnhanceEnableBool),
                DataMgrHelper.Make<int>(RecordParams.EnhanceMethodValue),
                DataMgrHelper.Make2(RecordParams.DisplayRegion),
                DataMgrHelper.Make2(RecordParams.ROIBoundingBox),
                DataMgrHelper.Make<Int32>(RecordParams.LightnessGainValue),
                DataMgrHelper.Make<Int32>(RecordParams.UltrasonicSurfaceOption),
                DataMgrHelper.Make<int>(RecordParams.ColorLUTSaturationValue),
                DataMgrHelper.Make<string>(RecordParams._3DPlaneType),
                DataMgrHelper.Make<string>(RecordParams.System3DImagingCenterFreq),
                DataMgrHelper.Make<double>(RecordParams.Wait3DProcessingTime),
                DataMgrHelper.Make<int>(RecordParams.PauseFlag),
                DataMgrHelper.Make<int>(RecordParams.DemoFlag),
                DataMgrHelper.Make<int>(RecordParams.ShowHistogrammFlag),
                DataMgrHelper.Make<int>(RecordParams.ActivePort),
                DataMgrHelper.Make<float>(RecordParams.ThresholdValueProperty),
                DataMgrHelper.Make<bool>(RecordParams.ThresholdValid),
                DataMgrHelper.Make<string>(RecordParams.UltrasonicParameters),
                DataMgrHelper.Make<int>(RecordParams.InputImageAngle),
                DataMgrHelper.Make<int>(RecordParams.ImageDisplayAngle),
                DataMgrHelper.Make<int>(RecordParams.MovementMethodValue),
                DataMgrHelper.Make<int>(RecordParams.VelocityValue),
                DataMgrHelper.Make<string>(RecordParams.AngioParameters),
                DataMgrHelper.Make<string>(RecordParams.FlowDetailParameter),
                DataMgrHelper.Make<bool>(RecordParams.DisplayDebugInformation),
                DataMgrHelper.Make<float>(RecordParams.EmGain),
                DataMgrHelper.Make<int>(RecordParams.EmVoltage1Q),
                DataMgrHelper.Make<int>(RecordParams.VolumeMode),
                DataMgrHelper.Make<float>(RecordParams.VolumeOpacityValue),
                DataMgrHelper.Make<int>(RecordParams.AlphaValue),
                DataMgrHelper.Make<int>(RecordParams.AlphaPlanePosIdx),
                DataMgrHelper.Make<float>(RecordParams.VolumeBrightnessValue),
                DataMgrHelper.Make<int>(RecordParams.SplitScreenRegion),
                DataMgrHelper.Make<int>(RecordParams.DisplayMode),
                DataMgrHelper.Make<bool>(RecordParams.VolumeScaleOpened),
                DataMgrHelper.Make<float>(RecordParams.VolumeContrastValue),
                DataMgrHelper.Make<Int32>(RecordParams.CineLoopPlayMode),
                DataMgrHelper.Make<Int32>(RecordParams.CineLoopPlayButton),
                DataMgrHelper.Make<Int32>(RecordParams.ImageIndex),
                DataMgrHelper.Make<float>(RecordParams.CineLoopScanPercentage),
                DataMgrHelper.Make<Int32>(RecordParams.CineLoopPositon),
                DataMgrHelper.Make<float>(RecordParams.CineLoopTime),
                DataMgrHelper.Make<float[]>(RecordParams.ProbePosBias),
                DataMgrHelper.Make<bool>(RecordParams.PartEndDetected),
                DataMgrHelper.Make<bool>(RecordParams.PartStartDetected),
                DataMgrHelper.Make<int[]>(RecordParams.FullVolAABB_MIN_MAX),
                DataMgrHelper.Make<int[]>(RecordParams.RoiScanConverterDimensions),
                DataMgrHelper.Make<float[]>(RecordParams.EmInboundary),
                DataMgrHelper.Make<int[]>(RecordParams.XWindowPosition),
                DataMgrHelper.Make<float[]>(RecordParams.ProbeRotation3D),
                DataMgrHelper.Make<float>(RecordParams.Speed_ProbeRotation3D_X),
                DataMgrHelper.Make<float>(RecordParams.Speed_ProbeRotation3D_Y),
                DataMgrHelper.Make<double>(RecordParams.Speed_ProbeRotation3D_Z),
                DataMgrHelper.Make<string>(RecordParams.SectionalPlanesJson),
                DataMgrHelper.Make<string>(RecordParams.SinglePlaneAnglesJson),
                DataMgrHelper.Make<Int32>(RecordParams.CineLoopPlayDirection),
                DataMgrHelper.Make<float>(RecordParams.CineLoopPlaySpeed),
                DataMgrHelper.Make<int>(RecordParams.BoundingBoxAngle),
                DataMgrHelper.Make<double[]>(RecordParams.ProbeCalibrationOffset),
                DataMgrHelper.Make<int>(RecordParams.BoundingBoxCenterX),
                DataMgrHelper.Make<bool>(RecordParams.FreeEditBool),
                DataMgrHelper.Make<bool>(RecordParams.IsAutoGetProbeOrientation),
                DataMgrHelper.Make<int>(RecordParams.BoundingBoxCenterY),
                DataMgrHelper.Make<int>(RecordParams.RotateLocation),
                DataMgrHelper.Make<int>(RecordParams.LockedRotateAngle),
                DataMgrHelper.Make<int>(RecordParams.CornerBrachSegType),
                DataMgrHelper.Make<int>(RecordParams.ColorDopplerCrossSectionMode),
                DataMgrHelper.Make<int>(RecordParams.SRSmthImageType),
                DataMgrHelper.Make<double>(RecordParams.VoxelWidth),
                DataMgrHelper.Make<int>(RecordParams.SRSmthSeStrecthDistance),
                DataMgrHelper.Make<bool>(RecordParams.XWindowRotateEnable),
                DataMgrHelper.Make<object[]>(RecordParams.SegmentationContours),
                DataMgrHelper.Make<object[]>(RecordParams.SegmentationMasks),
                DataMgrHelper.Make<object[]>(RecordParams.SegmentationLabels),
                DataMgrHelper.Make<uint>(RecordParams.SegmentationColor),
                DataMgrHelper.Make<uint>(RecordParams.SegmentationBorderColor),
                DataMgrHelper.Make<bool>(RecordParams.XOrientation),
                DataMgrHelper.Make<bool>(RecordParams.AutoReportImageCapture),
                DataMgrHelper.Make<bool>(RecordParams.PPMP_enable),
                DataMgrHelper.Make<bool>(RecordParams.NeedleProbeSteeringAngleEnable),
                DataMgrHelper.Make<bool>(RecordParams.SegmentationVisible),
                DataMgrHelper.Make<int>(RecordParams.SRSmthRemoveFineFlag),
                DataMgrHelper.Make<bool>(RecordParams.SRSmthRemoveFineEnabled),
                DataMgrHelper.Make<int>(RecordParams.SRSmthRemoveCoarseFlag),
                DataMgrHelper.Make<bool>(RecordParams.SRSmthRemoveCoarseEnabled),
                DataMgrHelper.Make<double>(RecordParams.EmFrameRate),
                DataMgrHelper.Make<double>(RecordParams.EmSampleRate),
                DataMgrHelper.Make<bool>(RecordParams.NeedleScanlineVisible),
                DataMgrHelper.Make<bool>(RecordParams.IsSteeringPrivewMode),
                DataMgrHelper.Make<bool>(RecordParams.IsSteeringDirectionBackward),
                DataMgrHelper.Make<bool>(RecordParams.LineScanVisible),
                DataMgrHelper.Make<int>(RecordParams.LineScanEnabled),
                DataMgrHelper.Make<int>(RecordParams.ScanLineDepth),
                DataMgrHelper.Make<int>(RecordParams.ScanLineIndex),
                DataMgrHelper.Make<int[]>(RecordParams.SteeringAngle),
                DataMgrHelper.Make<int[]>(RecordParams.ShowLineCount),
                DataMgrHelper.Make<int[]>(RecordParams.VolumeSizeMM),
                DataMgrHelper.Make<int[]>(RecordParams.ScanLineStart),
                DataMgrHelper.Make<int[]>(RecordParams.ScanLineEnd),
                DataMgrHelper.Make<bool>(RecordParams.ScanLineValid),
                DataMgrHelper.Make<bool>(RecordParams.RestartSegStatus),
                DataMgrHelper.Make<bool>(RecordParams.ResetStart),
                DataMgrHelper.Make<bool>(RecordParams.ResetEnd),
                DataMgrHelper.Make<IReadableList<DPoint[]>>(RecordParams.ExtraROIValue),
                DataMgrHelper.Make<int>(RecordParams.SlidingPlanePos),
                DataMgrHelper.Make<DPoint[]>(RecordParams.ThreeDDirectionVector),
                DataMgrHelper.Make<int>(RecordParams.SurfacePointMinX),
                DataMgrHelper.Make<int>(RecordParams.SurfacePointMaxX),
                DataMgrHelper.Make<int>(RecordParams.SurfacePointMaxY),
                DataMgrHelper.Make<int>(RecordParams.SurfacePointMinY),
                DataMgrHelper.Make<int>(RecordParams.IsShowMin3DVolumeSpace),
                DataMgrHelper.Make<int[]>(RecordParams.NeedleProbeDimensions),
                DataMgrHelper.Make<double[]>(RecordParams.NeedleProbeOffset),
                DataMgrHelper.Make<bool>(RecordParams.NeedleProbeViewEnable),
                DataMgrHelper.Make<int>(RecordParams.NeedleProbePlanesIndex),
                 DataMgrHelper.Make<int>(RecordParams.NeedleProbePlanesCenterIndex),
                DataMgrHelper.Make<int>(RecordParams.NeedleProbePlanesDepth),
                 DataMgrHelper.Make<int>(RecordParams.NeedleProbeSteeringAngle),
                DataMgrHelper.Make<int>(RecordParams.NeedleProbeGuideLineType),
                DataMgrHelper.Make<int>(RecordParams.NeedleProbeDisplayMode),
                DataMgrHelper.Make<int>(RecordParams.NeedleProbeScanDirection),
                DataMgrHelper.Make<int>(RecordParams.NeedleProbeGatePulseType),
                DataMgrHelper.Make<int>(RecordParams.NeedleProbeBeamForming),
                DataMgrHelper.Make<float[]>(RecordParams.NeedleProbePhysicalAngle),
                DataMgrHelper.Make<float[]>(RecordParams.XWindowPositionSpeed),
                DataMgrHelper.Make<double>(RecordParams.SegmentationScale),
                DataMgrHelper.Make<int>(RecordParams.SRSmthFillFlag),
                DataMgrHelper.Make<IReadableList<DPoint[]>>(RecordParams.SecondaryROIValue),
                DataMgrHelper.Make<int>(RecordParams.SRSmthGrayMedFilterWinsize),
                DataMgrHelper.Make<bool>(RecordParams.NeedleDetectEnabled),
                DataMgrHelper.Make<int>(RecordParams.SRSmthGrayMorThr),
                DataMgrHelper.Make<DPoint[]>(RecordParams.NeedleLinePoints),
                DataMgrHelper.Make<object[]>(RecordParams.NeedleDetectResult),
                DataMgrHelper.Make<int>(RecordParams.UltrasonicParam3DSpaceI),
                DataMgrHelper.Make<int>(RecordParams.UltrasonicParam3DSpaceJ),
                DataMgrHelper.Make<int>(RecordParams.UltrasonicParam3DSpaceK),
                DataMgrHelper.Make<string[]>(RecordParams.ThreeDPlaneType),
                // Sliding Plane
                DataMgrHelper.Make<double>(RecordParams.SlidingStep),
                DataMgrHelper.Make<float[]>(RecordParams.MoveNorm),
                DataMgrHelper.Make<float[]>(RecordParams.R_Matrix),
                DataMgrHelper.Make<int[]>(RecordParams.CenterPoint),
                DataMgrHelper.Make<bool>(RecordParams.AxialDirection),
                DataMgrHelper.Make<int>(RecordParams.SlidingStepTotalNum),
                DataMgrHelper.Make<int>(RecordParams.SlidingPlaneIdx),
                DataMgrHelper.Make<int>(RecordParams.SlidingPlaneInit_h),
                DataMgrHelper.Make<int>(RecordParams.SlidingPlaneInit_w),
                DataMgrHelper.Make<int>(RecordParams.SquareSize),
                //3D video
                DataMgrHelper.Make<int>(RecordParams.FrameIndex),
                DataMgrHelper.Make<int>(RecordParams.VideoTotalFrameNum),
                DataMgrHelper.Make<int>(RecordParams.LeftRightIdx), 
                DataMgrHelper.Make<int>(RecordParams.VideoRecodeType), 
                DataMgrHelper.Make<float>(RecordParams.VideoRecoderImageFps), 
                DataMgrHelper.Make<float[]>(RecordParams.DepthInfo),
                DataMgrHelper.Make<bool>(RecordParams.ImageInterpolation), 
                DataMgrHelper.Make<int>(RecordParams.SplitScreenType), 
                DataMgrHelper.Make<int>(RecordParams.FlowObjectAxis),
                DataMgrHelper.Make<int>(RecordParams.VelocityDistributionImage),
                DataMgrHelper.Make2(RecordParams.FlowVectorRegionOfInterest),
                DataMgrHelper.Make<string>(RecordParams.FlowVectorParameters),
                DataMgrHelper.Make<string>(RecordParams.FlowVectorSettings),
                DataMgrHelper.Make2(RecordParams.ChromaticParams),
                DataMgrHelper.Make2(RecordParams.VelocityColorParams),
                DataMgrHelper.Make2(RecordParams.VelocityScaleParams),
                DataMgrHelper.Make2(RecordParams.FlowObjectRegion),
                DataMgrHelper.Make2(RecordParams.FlowVectorDisplayParams)
                );
        }
        /// <summary>
        /// Reads the linear-scan flag from the first mode record only; ModeRecords[1] is never
        /// consulted here.
        /// </summary>
        bool IsLinearScan()
        {
            // The parameter is read as a nullable bool, so a value that was never set comes back
            // as null and does not need special handling by the caller.
            var res = ModeRecords[0].GetParameter<bool?>(RecordParams.IsLinearScan);
            // A missing value counts as not linear. For example, null gives false, true gives true
            // and false gives false.
            return res.HasValue ? res.Value : false;
        }

        /// <summary>
        /// True when dataModel is any of the four models this display renders from: _record,
        /// _renderRecord, ModeRecords[0] or ModeRecords[1]. It combines the cases of MY_TISSUE and
        /// MY_FLOW.
        /// </summary>
        bool IsMyRenderRecord(DataModelBase dataModel)
        {
            // Unlike MY_FLOW and MY_TISSUE, this compares against both ModeRecords slots without
            // first checking the slots for null.
            return dataModel == _record
                || dataModel == _renderRecord
                || dataModel == ModeRecords[0]
                || dataModel == ModeRecords[1]
                ;
        }

        /// <summary>
        /// Packs two 16-bit values into one unsigned 32-bit word: low fills bits 0–15 and hight
        /// fills bits 16–31.
        /// </summary>
        UInt32 MakeLong(int low, int hight)
        {
            // Each input is masked to its low 16 bits before the shift, so higher bits are dropped
            // rather than spilling into the other half. For example, low = 0x12345 becomes 0x2345
            // and hight = 3 becomes 0x30000, which gives 0x00032345; low = -1 contributes 0xFFFF.
            UInt32 result = (UInt32)((low & 0xffff) | ((hight & 0xffff) << 16));
            return result;
        }

        /// <summary>
        /// True for the shared records (_record, _renderRecord) or for the second mode record,
        /// which is the flow-side counterpart of MY_TISSUE.
        /// </summary>
        bool MY_FLOW(DataModelBase dataModel)
        {
            // The null check on ModeRecords[1] comes before the comparison, so an empty slot never
            // counts as a match, even when dataModel itself is null.
            return dataModel == _record
                 || dataModel == _renderRecord
                || ModeRecords[1] != null && dataModel == ModeRecords[1];
        }

        /// <summary>
        /// True for the shared records (_record, _renderRecord) or for the first mode record; this
        /// mirrors MY_FLOW but uses slot 0.
        /// </summary>
        bool MY_TISSUE(DataModelBase dataModel)
        {
            // As in MY_FLOW, an empty ModeRecords[0] slot is excluded before the comparison is
            // made.
            return dataModel == _record
                 || dataModel == _renderRecord
                || ModeRecords[0] != null && dataModel == ModeRecords[0];
        }

        /// <summary>
        /// Resets the box-car setting to 1 on all three axes and then recomputes parameters with
        /// ParamsChanged.
        /// </summary>
        protected override void ReadResources()
        {
            // The three axes are written before ParamsChanged is called, so anything that call
            // reads from _BoxCarSettingXYZ sees 1, 1, 1.
            _BoxCarSettingXYZ[0] = 1;
            _BoxCarSettingXYZ[1] = 1;
            _BoxCarSettingXYZ[2] = 1;
            // Called with both flags false; it runs after the box-car reset so that the reset
            // values are part of the recomputation.
            ParamsChanged(false, false);
        }

        /// <summary>
        /// Drops this display's references to its frame objects.
        /// </summary>
        protected override void ReleaseDataObjects()
        {
            // The loop is fixed at two slots, so _frames must hold at least two entries; slots
            // beyond index 1 are left untouched.
            for (int i = 0; i < 2; i++)
            {
                // Setting a slot to null only removes this object's reference to the frame; it
                // does not dispose the frame.
                _frames[i] = null;
            }
        }

        /// <summary>
        /// Extends the base handling of a file-save connection. Viewport changes are ignored while
        /// saving, and the data manager state and record-video parameter are set when saving
        /// begins.
        /// </summary>
        protected override void SetConnFileSave(bool start)
        {
            // The base class handles the connection first, and only then does this display adjust
            // its own state.
            base.SetConnFileSave(start);

            // The flag follows start: it is true after a start call and false after a stop call,
            // so viewport changes are ignored only while saving is active.
            _ignoreViewportChanges = start;
            // Only the start path writes state. On stop, only the flag is cleared, and
            // PPMP_Anatomy_Record_Video keeps the last value written here.
            if (start)
            {
                // Pushes this display's state to the data manager before the recording mode is
                // set, using the flag pattern false, true, true.
                SetStateToDataMgr(false, true, true);
                // Convert.ToInt32 on the enum member gives its underlying integer, which is then
                // stored as an int parameter on _record.
                int recordVideoType = Convert.ToInt32(VidRecordMode.Video_With_PIC);
                _record.SetParameter<int>(RecordParams.PPMP_Anatomy_Record_Video, recordVideoType);
            }
        }

        /// <summary>
        /// The empty body means link options passed to this visualizer have no effect, and the base
        /// implementation is not run.
        /// </summary>
        public override void SetLinkOptions(IList<ProcessUnitOptions> options)
        {
        }

        /// <summary>
        /// Applies a new display viewport and then rebuilds the derived viewport rectangles.
        /// </summary>
        public override void SetDisplayViewPort(IntRect viewPort)
        {
            // The base class handles the new viewport first, so UpdateViewportRects runs after
            // that handling is complete.
            base.SetDisplayViewPort(viewPort);
            // Runs on every viewport change, whatever the value of _ignoreViewportChanges, because
            // this method does not check that flag.
            UpdateViewportRects();
        }
    }
}
