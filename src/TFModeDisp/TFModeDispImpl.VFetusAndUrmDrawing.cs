/*
 * Runs a fetal-plane recognition model on the rendered frame and turns its output into measurement
 * overlays, and prepares and draws URM images through a URMProcessAlg instance. DoVFetus copies
 * the viewport back buffer into a three-channel byte array and pins it. It then either runs a
 * one-shot inference or pushes the frame and fetches the result, and reads an OBNavOut struct back
 * from native memory. From there it may call MeasureCommand, which parses OBOutParameters into
 * normalized points, and it raises a NewVFetusStatus event on the render record. The URM methods
 * share _urmProcessAlg, _URMModeRecord and the _urmImgDrawParam and _urmImgBaseParam structs.
 * GetUrmDisplayMode creates the algorithm object and picks the record that the others use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Diagnosis.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.PackageLog.WriteLog;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Enums.BasicSysConst;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Utilities;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;
using Alsaren.ProcessUnits.DisplayLib.URM;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        /// <summary>
        /// Returns the frame's measurements, or null when CanDoInfer refuses, the back buffer or
        /// viewport is empty, channel conversion yields nothing, or no measurement was made.
        /// doingMeasure is only passed on to CanDoInfer.
        /// </summary>
        private IList<VFetusMeasureInfo> DoVFetus(bool doingMeasure = false)
        {
            if (!CanDoInfer(doingMeasure))
            {
                return null;
            }

            // The debug path casts the proxy to DebugVFetusProxy, so this flag must only be set
            // when that proxy type is installed. Its ready-made plane result is sent and returned
            // without touching the image.
            if (_debugVFetus)
            {
                var time = _frames[0].FrameTime.Time;
                var planeResult = ((DebugVFetusProxy) _vFetusProxy).CreatePlaneResult(time);
                SendVFetusResult(planeResult);
                return planeResult.MeasureResults;
            }

            var bitmapInfo = BitmapInfo;
            var imagePointer = bitmapInfo.BackBuffer.Start;
            if (imagePointer == IntPtr.Zero || _viewPort.IsEmpty)
            {
                return null;
            }

            // Width and height come from _viewPort, while the conversion below uses
            // _graphTransformer.ViewPort. The native calls assume the array matches these
            // dimensions.
            var height = _viewPort.Height;
            var width = _viewPort.Width;
            var frameTime = _frames[0].FrameTime.Time;
            // The array is rented from ArrayCache.Byte and is returned to it at the end of the
            // method.
            ConvertImageChannel(_graphTransformer.ViewPort, bitmapInfo.BackBuffer, 3, out var inputImageArray);
            if (inputImageArray == null)
            {
                return null;
            }

            List<VFetusMeasureInfo> measureInfos = null;
            // Pinning keeps the array's address fixed for the native inference calls. The handle
            // is freed only after the native buffer block has finished.
            GCHandle gcHandle = GCHandle.Alloc(inputImageArray, GCHandleType.Pinned);
            var ptrAddress = gcHandle.AddrOfPinnedObject();
            // The output buffer is sized to OBNavOut and zeroed. When neither inference branch
            // runs, the marshalled struct is all zeros and infer_result stays -1, so the success
            // branch is skipped.
            var length = Marshal.SizeOf(typeof(OBNavOut));
            using (var nativeParamBuffer = new NativeArray(length))
            {
                NativeMemory.MemZero(nativeParamBuffer.Start, length);
                int infer_result = -1;
                // In the Measuring state a single synchronous inference writes straight into the
                // buffer. Otherwise, if the proxy has started inference, the frame is pushed, and
                // the result is fetched only when the push returned 0.
                if (_vFetusState == VFetusStatus.Measuring)
                {
                    Logger.ForceWriteLineIf(VFetusDebug, "VFetus: InferSingleImage begin. _vFetusStage=" + _vFetusStage);
                    infer_result = _vFetusProxy.InferSingleImage(ptrAddress, width, height, _vFetusStage,
                        _convertParamter.UpDown.Current,
                        _convertParamter.LeftRight.Current, frameTime,
                        nativeParamBuffer.Start);
                }
                else if (_vFetusProxy.InferStarted)
                {
                    Logger.ForceWriteLineIf(VFetusDebug,
                        $"PushImage, frameTime={frameTime}, _vFetusStage={_vFetusStage}");
                    infer_result = _vFetusProxy.PushImage(ptrAddress, width, height, _vFetusStage,
                        _convertParamter.UpDown.Current,
                        _convertParamter.LeftRight.Current, frameTime);
                    if (infer_result == 0)
                    {
                        infer_result = _vFetusProxy.GetInferResult(nativeParamBuffer.Start);
                        Logger.ForceWriteLineIf(VFetusDebug, $"GetInferResult, frameTime={frameTime}, end");
                    }
                }

                // The struct is read and logged whatever the return code was, so the log can show
                // zeroed fields for failed calls.
                var result =
                    (OBNavOut) Marshal.PtrToStructure(nativeParamBuffer.Start,
                        typeof(OBNavOut));
                Logger.ForceWriteLineIf(VFetusDebug,
                    $"VFetus: get result PlaneId={result.StandPlaneId}, FrameScore={result.FrameScore}, StandardScore={_vFetusStandardScore}, IsStandardPlane={result.IsStandardPlane}, ShouldMeasure={result.ShouldMeasure}, FrameTime={result.FrameTime}");
                // Both the native return code and the struct's own Status must report success
                // before any result is used.
                if (infer_result == 0 && result.Status == ObNavOutputStatus.Success)
                {
                    var planeResult = new PlaneResult();
                    // Measurements are computed whenever the plane qualifies, whatever the state.
                    // They are attached to the sent plane result only while Inferring; in
                    // Measuring they are only returned, and dumped to disk when debugging.
                    if (CanExecuteVFetusMeasure(result))
                    {
                        measureInfos = MeasureCommand(result.InputImageDataPtr, result.InputWidth,
                            result.InputHeight,
                            result.VerticalFlip, result.StandPlaneId, result.MeasureInfo);
                        if (measureInfos != null && _vFetusState == VFetusStatus.Inferring)
                        {
                            planeResult.MeasureResults = measureInfos;
                        }

                        if (measureInfos != null && _vFetusState == VFetusStatus.Measuring && VFetusDebug)
                        {
                            SaveDumpImageIf(inputImageArray, _viewPort, new TimeStamp(frameTime));
                        }
                    }

                    // In the Measuring state nothing is ever sent, because CanSendVFetusResult
                    // requires Inferring. While Inferring, a plane that qualifies for measurement
                    // but fails the send test still has its measurements returned.
                    if (CanSendVFetusResult(result))
                    {
                        planeResult.ObNavOut = result;
                        SendVFetusResult(planeResult);
                    }
                }

                // The native image held by the output buffer is released on every path that
                // reaches here, including failed inference.
                if (nativeParamBuffer.Start != IntPtr.Zero)
                {
                    _vFetusProxy.DestroyOBNavImage(nativeParamBuffer.Start);
                }
            }

            // These run after the native buffer is disposed, so nothing native refers to the
            // pinned array when it goes back to the cache.
            gcHandle.Free();
            ArrayCache.Byte.Return(inputImageArray);
            return measureInfos;
        }

        /// <summary>
        /// Builds a file name from characters 1 to 5 of the frame time text, then the current
        /// HHmmss and a three-digit millisecond, e.g. a save at 14:30:05.007 ends in
        /// "_143005_007.png". It assumes the frame time text has at least six characters.
        /// </summary>
        private void SaveDumpImageIf(byte[] inputImageArray, IntRect viewPort, TimeStamp frameTime)
        {
            DateTime now = DateTime.Now;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("{0}_{1}_{2:d3}.png", frameTime.ToString().Substring(1, 5),
                now.ToString("HHmmss"), now.Millisecond);
            var directoryPath = @"D:\VMind\TestImage";
            var imagePath = Path.Combine(directoryPath, stringBuilder.ToString());
            try
            {
                // A failure to create the directory is only logged, and saving is still attempted.
                AlsarenDirectory.CreateDirectory(directoryPath);
            }
            catch (Exception e)
            {
                Logger.ForceWriteLine("SaveDumpImageIf, CreateDirectory failed, imagePath=" + e.Message);
            }

            // Skipped silently when no strain AI service is present. Width and height are those of
            // the viewport the array was built from.
            _strainAiService?.SaveImageFile(viewPort.Width, viewPort.Height, inputImageArray, imagePath);
        }

        /// <summary>
        /// All three conditions are required. The score test is strict, so a FrameScore equal to
        /// _vFetusStandardScore does not send.
        /// </summary>
        private bool CanSendVFetusResult(OBNavOut result)
        {
            var satisfied = _vFetusState == VFetusStatus.Inferring &&
                            result.FrameScore > _vFetusStandardScore &&
                            result.IsStandardPlane;
            return satisfied;
        }

        /// <summary>
        /// Independent of state: the plane id must be one of _planeIdsForMeasure, the score must
        /// strictly exceed the measure threshold, and the plane must be standard.
        /// </summary>
        private bool CanExecuteVFetusMeasure(OBNavOut result)
        {
            var satisfied = _planeIdsForMeasure.Contains(result.StandPlaneId) &&
                            result.FrameScore > _vFetusMeasureStandardScore &&
                            result.IsStandardPlane;
            return satisfied;
        }

        /// <summary>
        /// Publishes the plane result as the payload of the NewVFetusStatus update on the render
        /// record, where listeners pick it up.
        /// </summary>
        private void SendVFetusResult(PlaneResult result)
        {
            ((DataModelBase) _renderRecord).Raise((UpdateIdEnum) EnumRenderRecordUpdateId.NewVFetusStatus, result);
        }

        /// <summary>
        /// Returns null when measuring is disabled or ApplyMeasure returns non-zero, and the latter
        /// is logged as an error. Otherwise it returns the parsed list, which is empty for a class
        /// ID the parser does not handle.
        /// </summary>
        private List<VFetusMeasureInfo> MeasureCommand(IntPtr imagePtr, int width, int height, bool verticalFlip,
            int standPlaneId,
            float[] inputMeasureInfo)
        {
            Logger.ForceWriteLineIf(VFetusDebug, $"VFetus: MeasureCommand begin, _isEnableMeasure={_vFetusProxy.MeasureEnabled}");
            if (!_vFetusProxy.MeasureEnabled)
            {
                return null;
            }

            // A zeroed OBOutParameters-sized buffer receives the measurement output and is
            // released when the using block ends.
            var length = Marshal.SizeOf(typeof(OBOutParameters));
            using (var nativeAutoDispParam = new NativeArray(length))
            {
                NativeMemory.MemZero(nativeAutoDispParam.Start, length);
                var measureResult = _vFetusProxy.ApplyMeasure(imagePtr, width, height,
                    verticalFlip, standPlaneId,
                    inputMeasureInfo, nativeAutoDispParam.Start);
                if (measureResult == 0)
                {
                    var obOutParams =
                        (OBOutParameters) Marshal.PtrToStructure(nativeAutoDispParam.Start,
                            typeof(OBOutParameters));
                    // Coordinates are normalized against the size of the image reported in the
                    // navigation output, not the viewport size.
                    List<VFetusMeasureInfo> measureInfos = ParseVFetusMeasureInfo(obOutParams, width, height);
                    Logger.ForceWriteLineIf(VFetusDebug,
                        "VFetus: get measure result, standPlaneId={0}",
                        standPlaneId);
                    return measureInfos;
                }

                Logger.WriteLineError("VFetus: ApplyMeasure failed. width ={0}, height={1}, ret={2}",
                    width, height, measureResult);
            }

            return null;
        }

        /// <summary>
        /// Only Inferring starts inference. Every other state, Measuring included, shuts it down,
        /// which is why DoVFetus uses the single-image call while Measuring.
        /// </summary>
        private void HandleVFetusState(VFetusStatus newState)
        {
            if (newState == VFetusStatus.Inferring)
            {
                _vFetusProxy.StartInfer();
            }
            else
            {
                _vFetusProxy.ShutDownInfer();
            }
        }

        /// <summary>
        /// Does nothing unless inference is enabled; otherwise it releases the AI model.
        /// </summary>
        private void DisposeVFetus()
        {
            if (!_vFetusProxy.InferEnabled)
            {
                return;
            }

            Logger.ForceWriteLineIf(VFetusDebug, "VFetus: DisposeVFetus Start!");
            _vFetusProxy?.DestroyAiModel();
            Logger.ForceWriteLineIf(VFetusDebug, "VFetus: DisposeVFetus End!");
        }

        /// <summary>
        /// Maps classID to one or more measure entries, and an unhandled classID gives an empty
        /// list. Line endpoints are normalized by GetLineKeyPoints using the input size. Ellipse
        /// axis ends are normalized here by dividing x by width and y by height.
        /// </summary>
        private List<VFetusMeasureInfo> ParseVFetusMeasureInfo(OBOutParameters obOutParams, int inputWidth,
            int inputHeight)
        {
            List<VFetusMeasureInfo> measureInfos = new List<VFetusMeasureInfo>();
            switch (obOutParams.classID)
            {
                case 101:
                    var crlOut = obOutParams.sCRLOutParam;
                    var crlPoints = GeometryUtility.GetLineKeyPoints(crlOut.nCRLLineStartX, crlOut.nCRLLineStartY,
                        crlOut.nCRLLineEndX,
                        crlOut.nCRLLineEndY, inputWidth, inputHeight);
                    // If GetLineKeyPoints does not return exactly four values, the factory yields
                    // null, and that null is still added to the list.
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(crlPoints, VFetusMeasureType.CRL));
                    break;
                case 102:
                    var ntOut = obOutParams.sNTOutParam;
                    var ntPoints = GeometryUtility.GetLineKeyPoints(ntOut.nNTLineStartX, ntOut.nNTLineStartY,
                        ntOut.nNTLineEndX,
                        ntOut.nNTLineEndY, inputWidth, inputHeight);
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(ntPoints, VFetusMeasureType.NT));
                    break;
                // This class yields three entries in order: HC as an ellipse, then BPD and OFD as
                // lines, all from the same output struct.
                case 312:
                    var hcbpdOut = obOutParams.sHCBPDOutParam;
                    // The casts to double come before the division; with integer division, a start
                    // x of 320 in a 640-wide image would give 0 instead of 0.5.
                    List<double> hcPoints = new List<double>()
                    {
                        (double) hcbpdOut.nHCMajorAxisStartX / inputWidth,
                        (double) hcbpdOut.nHCMajorAxisStartY / inputHeight,
                        (double) hcbpdOut.nHCMajorAxisEndX / inputWidth,
                        (double) hcbpdOut.nHCMajorAxisEndY / inputHeight,
                        (double) hcbpdOut.nHCMinorAxisStartX / inputWidth,
                        (double) hcbpdOut.nHCMinorAxisStartY / inputHeight,
                        (double) hcbpdOut.nHCMinorAxisEndX / inputWidth,
                        (double) hcbpdOut.nHCMinorAxisEndY / inputHeight
                    };
                    measureInfos.Add(CreateEllipseVFetusMeasureInfo(hcPoints, VFetusMeasureType.HC));
                    var bpdPoints = GeometryUtility.GetLineKeyPoints(hcbpdOut.nBPDLineStartX, hcbpdOut.nBPDLineStartY,
                        hcbpdOut.nBPDLineEndX,
                        hcbpdOut.nBPDLineEndY, inputWidth, inputHeight);
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(bpdPoints, VFetusMeasureType.BPD));
                    var ofdPoints = GeometryUtility.GetLineKeyPoints(hcbpdOut.nOFDLineStartX, hcbpdOut.nOFDLineStartY,
                        hcbpdOut.nOFDLineEndX,
                        hcbpdOut.nOFDLineEndY, inputWidth, inputHeight);
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(ofdPoints, VFetusMeasureType.OFD));
                    break;
                case 310:
                    var fvwOut = obOutParams.sLVWOutParam;
                    var fvwPoints = GeometryUtility.GetLineKeyPoints(fvwOut.nLVWLineStartX, fvwOut.nLVWLineStartY,
                        fvwOut.nLVWLineEndX,
                        fvwOut.nLVWLineEndY, inputWidth, inputHeight);
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(fvwPoints, VFetusMeasureType.FVW));
                    break;
                // This class yields two line entries, PFC then TCD, from one struct.
                case 307:
                    var pfctcdOut = obOutParams.sPFCOutParam;
                    var pfcPoints = GeometryUtility.GetLineKeyPoints(pfctcdOut.nPFCLineStartX, pfctcdOut.nPFCLineStartY,
                        pfctcdOut.nPFCLineEndX,
                        pfctcdOut.nPFCLineEndY, inputWidth, inputHeight);
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(pfcPoints, VFetusMeasureType.PFC));
                    var tcdLinePoints = GeometryUtility.GetLineKeyPoints(pfctcdOut.nTCDLineStartX,
                        pfctcdOut.nTCDLineStartY,
                        pfctcdOut.nTCDLineEndX,
                        pfctcdOut.nTCDLineEndY, inputWidth, inputHeight);
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(tcdLinePoints, VFetusMeasureType.TCD));
                    break;
                case 319:
                    var acOut = obOutParams.sACOutParam;
                    List<double> acPoins = new List<double>()
                    {
                        (double) acOut.nACMajorAxisStartX / inputWidth,
                        (double) acOut.nACMajorAxisStartY / inputHeight,
                        (double) acOut.nACMajorAxisEndX / inputWidth,
                        (double) acOut.nACMajorAxisEndY / inputHeight,
                        (double) acOut.nACMinorAxisStartX / inputWidth,
                        (double) acOut.nACMinorAxisStartY / inputHeight,
                        (double) acOut.nACMinorAxisEndX / inputWidth,
                        (double) acOut.nACMinorAxisEndY / inputHeight
                    };
                    measureInfos.Add(CreateEllipseVFetusMeasureInfo(acPoins, VFetusMeasureType.AC));
                    break;
                // Cases 302 and 314 read the same sFLOutParam fields and differ only in tagging
                // the result FL1 or FL2.
                case 302:
                    var fl1Out = obOutParams.sFLOutParam;
                    var flPoints = GeometryUtility.GetLineKeyPoints(fl1Out.nFLLineStartX, fl1Out.nFLLineStartY,
                        fl1Out.nFLLineEndX,
                        fl1Out.nFLLineEndY, inputWidth, inputHeight);
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(flPoints, VFetusMeasureType.FL1));
                    break;
                case 314:
                    var fl2Out = obOutParams.sFLOutParam;
                    var fl2Points = GeometryUtility.GetLineKeyPoints(fl2Out.nFLLineStartX, fl2Out.nFLLineStartY,
                        fl2Out.nFLLineEndX,
                        fl2Out.nFLLineEndY, inputWidth, inputHeight);
                    measureInfos.Add(CreateStraightLineVFetusMeasureInfo(fl2Points, VFetusMeasureType.FL2));
                    break;
            }

            return measureInfos;
        }

        /// <summary>
        /// Needs exactly eight values, read as x,y pairs for major start, major end, minor start
        /// and minor end. Those four points are stored in that order, and any other count returns
        /// null.
        /// </summary>
        private VFetusMeasureInfo CreateEllipseVFetusMeasureInfo(IList<double> points, VFetusMeasureType type)
        {
            if (points.Count == 8)
            {
                List<DPoint> majorAxisPoints = new List<DPoint>();
                majorAxisPoints.Add(new DPoint(points[0], points[1]));
                majorAxisPoints.Add(new DPoint(points[2], points[3]));
                majorAxisPoints.Add(new DPoint(points[4], points[5]));
                majorAxisPoints.Add(new DPoint(points[6], points[7]));
                VFetusMeasureInfo crlInfo =
                    new VFetusMeasureInfo(type, majorAxisPoints.ToArray());
                return crlInfo;
            }

            return null;
        }

        /// <summary>
        /// Needs exactly four values, read as two x,y endpoints; any other count returns null.
        /// </summary>
        private VFetusMeasureInfo CreateStraightLineVFetusMeasureInfo(IList<double> points, VFetusMeasureType type)
        {
            if (points.Count != 4)
            {
                return null;
            }

            List<DPoint> positionPoints = new List<DPoint>();
            positionPoints.Add(new DPoint(points[0], points[1]));
            positionPoints.Add(new DPoint(points[2], points[3]));
            VFetusMeasureInfo crlInfo = new VFetusMeasureInfo(type, positionPoints.ToArray());
            return crlInfo;
        }

        /// <summary>
        /// Builds a fresh URMProcessAlg from the record's ImagePP on each call. It derives the
        /// display mode from the first two mode records and then selects the URM record.
        /// </summary>
        private void GetUrmDisplayMode()
        {
            _urmProcessAlg = new URMProcessAlg(_record.ImagePP);
            _urmdisplayMode = UrmImgUtil.GetUrmDisplayMode(ModeRecords[0], ModeRecords[1]);
            UpdateURMBase();
        }

        /// <summary>
        /// Single uses the first mode record and Synchronized the second, and both mark the base
        /// parameters for refresh. Any other mode leaves the record and flag as they were.
        /// </summary>
        private void UpdateURMBase()
        {
            if (_urmdisplayMode == URMDisplayMode.Single)
            {
                _needupdateURMbaseParam = true;
                _URMModeRecord = ModeRecords[0];
            }
            else if (_urmdisplayMode == URMDisplayMode.Synchronized)
            {
                _needupdateURMbaseParam = true;
                _URMModeRecord = ModeRecords[1];
            }
        }

        private void DrawURMImgProcess()
        {
            DrawURMImg(_URMModeRecord);
        }

        /// <summary>
        /// VideoProcess text maps On to 2 and Middle to 1, while Off and any other value give 0.
        /// The text is read from the selected URM record.
        /// </summary>
        private void DrawURMVideoImg(int index)
        {
            ((DataModelBase) _URMModeRecord).TryGetParameter(
                VideoParams.VideoProcess, out string videotrasp, TimeStamp.ErrorTime);
            int processtype = 0;
            switch (videotrasp)
            {
                case "On":
                    processtype = 2;
                    break;
                case "Middle":
                    processtype = 1;
                    break;
                case "Off":
                    break;
                default:
                    processtype = 0;
                    break;
            }

            _urmProcessAlg.DrawURMVideo(index, vediotable.Address, processtype);
        }

        /// <summary>
        /// The rectangles are computed from both mode records and applied using the currently
        /// selected URM record.
        /// </summary>
        private void UpdateURMDiplayParam()
        {
            URMRectsInfo rectsInfo =
                UrmImgUtil.CalRects(ModeRecords[0], ModeRecords[1], _renderCache, BitmapInfo, _urmdisplayMode);
            UpdateURMDiplayParam(rectsInfo, _URMModeRecord);
        }

        /// <summary>
        /// Sets the recalc and redraw flags first, so needDrawURM is true unless the zoom check
        /// below clears it. The pixel bounding rect comes from a linear calculation in trace mode
        /// and from the URM sector pixel points otherwise. Both take the current flip state.
        /// </summary>
        private void UpdateURMDiplayParam(URMRectsInfo rectsInfo, ModeRecord urmModeRecord)
        {
            _needCalURM = _needCalVideoBack = _tracechangeflag = needDrawURM = true;
            var isTraceMode = ((DataModelBase) urmModeRecord).GetDirectValue(RenderTimeLineParams.IsTraceMode, false, false);
            var isZoomOn = ((DataModelBase) _renderCache).GetDirectValue(RenderModelParams.IsZoomOn, false, true);
            var transrect = new DRect(0, 0, 1, 1);
            IntRect pixelRoi = new IntRect();

            DRect endpoints = new DRect();
            if (isTraceMode)
            {
                endpoints = UrmImgUtil.CalLinerBoundingRect(urmModeRecord, _renderCache, BitmapInfo,
                    _convertParamter.LeftRight.Current, _convertParamter.UpDown.Current);
            }
            else
            {
                endpoints = UrmImgUtil.CalSectorBoundingRect(_graphTransformer.URMPiexlpoints, urmModeRecord,
                    _convertParamter.LeftRight.Current, _convertParamter.UpDown.Current);
            }

            // Under zoom, only the overlap of the URM area and the zoom area is drawn. An empty
            // overlap clears needDrawURM and returns before the draw parameters are updated.
            if (isZoomOn)
            {
                DRect interRect = DRect.Intersect(rectsInfo.URMRoi, rectsInfo.ZoomRoi);
                if (interRect == DRect.Empty)
                {
                    needDrawURM = false;
                    return;
                }

                needDrawURM = true;
                transrect = UrmImgUtil.GetTransRect(rectsInfo.URMRoi, interRect);
                var xpixel = 0.0;
                // When flipped, the start is mirrored inside the bounding rect. E.g. transrect X
                // 0.2 and Width 0.3 with endpoints X 100 and Width 400 gives 180 unflipped but
                // (1-0.2-0.3)*400+100 = 300 flipped. The ROI width is 0.3*400 = 120 in both cases.
                if (_convertParamter.LeftRight.Current)
                {
                    xpixel = ((1 - transrect.X - transrect.Width) * endpoints.Width) + endpoints.X;
                }
                else
                {
                    xpixel = (transrect.X * endpoints.Width) + endpoints.X;
                }

                var ypixel = 0.0;
                if (_convertParamter.UpDown.Current)
                {
                    ypixel = ((1 - transrect.Y - transrect.Height) * endpoints.Height) + endpoints.Y;
                }
                else
                {
                    ypixel = (transrect.Y * endpoints.Height) + endpoints.Y;
                }

                pixelRoi = new IntRect((int) xpixel, (int) ypixel, (int) (transrect.Width * endpoints.Width),
                    (int) (transrect.Height * endpoints.Height));
            }
            else
            {
                // Without zoom the whole bounding rect is used, truncated to integers, and
                // transrect stays the unit rect (0,0,1,1).
                pixelRoi = new IntRect((int) endpoints.X, (int) endpoints.Y, (int) endpoints.Width,
                    (int) endpoints.Height);
            }

            // The ZoomRoi fields carry the fractional transrect, while the Roi fields carry the
            // pixel rectangle. All fields are refreshed together before being handed to the
            // algorithm.
            _urmImgDrawParam.ZoomOn = isZoomOn ? 1 : 0;
            _urmImgDrawParam.ZoomRoix = transrect.X;
            _urmImgDrawParam.ZoomRoiy = transrect.Y;
            _urmImgDrawParam.ZoomRoiwidth = transrect.Width;
            _urmImgDrawParam.ZoomRoiheight = transrect.Height;
            _urmImgDrawParam.Screenimgptr = BitmapInfo.BackBuffer.Start;
            _urmImgDrawParam.Screenimgwidth = BitmapInfo.PixelWidth;
            _urmImgDrawParam.Screenimgheight = BitmapInfo.PixelHeight;
            _urmImgDrawParam.Roix = pixelRoi.X;
            _urmImgDrawParam.Roiy = pixelRoi.Y;
            _urmImgDrawParam.Roiwidth = pixelRoi.Width;
            _urmImgDrawParam.Roiheight = pixelRoi.Height;
            _urmImgDrawParam.LeftRight = _convertParamter.LeftRight.Current ? 1 : 0;
            _urmImgDrawParam.UpDown = _convertParamter.UpDown.Current ? 1 : 0;
            _urmProcessAlg.SetURMDrawParam(_urmImgDrawParam);
        }

        /// <summary>
        /// Collects native pointers to the density, direction, velocity, angle and mask arrays,
        /// plus source size, resolution and pixel scale, from the record. The Height parameter
        /// feeds Urmsrcheight and Width feeds Urmsrcwidth.
        /// </summary>
        private void UpdateURMBaseParam(ModeRecord urmModeRecord)
        {
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.DeneData, out RecordNativeArray deneRecord);
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.DirData, out RecordNativeArray dirRecord);
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.VelData, out RecordNativeArray velRecord);
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.AngleData, out RecordNativeArray angleRecord);
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.URMMask, out RecordNativeArray maskdata);

            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.Height, out int urmdepth);
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.Width, out int urmwidth);
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.ResolutionData, out double resdata);
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.ScaleOfPixel_x, out double scalex);
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.ScaleOfPixel_y, out double scaley);
            _urmImgBaseParam.Res = resdata;
            _urmImgBaseParam.Denptr = ((NativeArray) deneRecord).Start;
            _urmImgBaseParam.Dirptr = ((NativeArray) dirRecord).Start;
            _urmImgBaseParam.Velptr = ((NativeArray) velRecord).Start;
            _urmImgBaseParam.Angleptr = ((NativeArray) angleRecord).Start;
            _urmImgBaseParam.MaskPtr = ((NativeArray) maskdata).Start;
            _urmImgBaseParam.Urmsrcwidth = urmwidth;
            _urmImgBaseParam.Urmsrcheight = urmdepth;
            _urmImgBaseParam.ScaleOfPixel_x = scalex;
            _urmImgBaseParam.ScaleOfPixel_y = scaley;
            _urmImgBaseParam.ImgProcessVer = 1;
            // The speckel type comes from the image preprocessing resources, defaulting to 1 when
            // the entry is absent.
            _urmImgBaseParam.vespekeltype = ImagePPres.GetValue("URMVSpeckel", "URMVSpeckelType", 1);

            _urmProcessAlg.SetURMBaseParam(_urmImgBaseParam);
        }

        /// <summary>
        /// Draws with the ColorMap parameter, which CalURMImg stores. The processing type uses the
        /// same text mapping as the video path.
        /// </summary>
        private void DrawURMImg(ModeRecord urmModeRecord)
        {
            ((DataModelBase) urmModeRecord).TryGetParameter(URMParams.ColorMap, out ColorTable colorTable);
            var drawcolortable = colorTable.Address;
            ((DataModelBase) urmModeRecord).TryGetParameter(
                VideoParams.VideoProcess, out string videotrasp, TimeStamp.ErrorTime);
            int processtype = 0;
            switch (videotrasp)
            {
                case "On":
                    processtype = 2;
                    break;
                case "Middle":
                    processtype = 1;
                    break;
                case "Off":
                    break;
                default:
                    processtype = 0;
                    break;
            }

            // For the Angle type, a color table whose length isn't 1440 stops drawing with only an
            // info log.
            if (_urmType == URMType.Angle && colorTable.Length != 1440)
            {
                Logger.WriteLineInfo("Jordan:Angle ColorMapError");
                return;
            }

            _urmProcessAlg.DrawURM((int) _urmType.Current, drawcolortable, processtype);
        }

        /// <summary>
        /// Pushes the process parameters, computes the image, writes the resulting value range back
        /// to the record as Max and Min, then looks up the color map by name. It stores that map as
        /// the ColorMap that DrawURMImg reads.
        /// </summary>
        private void CalURMImg(ModeRecord urmModeRecord)
        {
            _urmProcessAlg.SetURMParam(_urmProcessParams);
            double urmmax = 0;
            double urmmin = 0;
            _urmProcessAlg.CalURMImg(ref urmmax, ref urmmin, (int) _urmType.Current);
            ((DataModelBase) urmModeRecord).SetParameter(URMParams.Max, urmmax);
            ((DataModelBase) urmModeRecord).SetParameter(URMParams.Min, urmmin);
            ((DataModelBase) urmModeRecord).TryGetParameter(
                URMParams.ColorMapName, out string _ColorMapName, TimeStamp.ErrorTime);
            var drawcolortable = GetURMColorMap(_ColorMapName);
            ((DataModelBase) urmModeRecord).SetParameter(URMParams.ColorMap, drawcolortable);
        }
    }
}
