/*
 * Builds the parameter objects and event wiring that the flow-velocity, auto-measurement, URM and
 * EFOV helpers need, and runs the strain-rate pipeline for the display. For strain, the current
 * frame is rendered into a temporary buffer through the graph transformer. Regions of interest
 * then come either from AI contour detection followed by CMQ post-processing, or from user-placed
 * points passed to CMQ segmentation. The results live in the shared fields _srRoiSegmentInfos,
 * _srSegCount and _srLstSrSegmentInfo, which UpdateStrainRoi, GetCroppedRegion, InitCalcParam and
 * CreateVviPoints later read or overwrite. Graph-transformer rendering is done under _mutex, and
 * CorrectVolumesByEsv adjusts Simpson volume curves in place around the end-systolic frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Alsaren.Collections;
using Alsaren.CoreIn.CoreUtility;
using Alsaren.DataManager;
using Alsaren.DataManager.ArgumentsConvert.TimeStampConvertHelper;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Database;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.VideoStatusServices;
using Alsaren.DataTypes;
using Alsaren.Display.RenderInfo;
using Alsaren.ImageLib;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Communications;
using Alsaren.Infrastructure.Communications.Messensger;
using Alsaren.Infrastructure.Communications.Messensger.Messages;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Interfaces.PUAdapter;
using Alsaren.Infrastructure.Utilities;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.Platform;
using Alsaren.MathLib;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.FlowVelocity;
using Alsaren.ProcessUnits.DisplayLib.URM;
using Alsaren.Utilities;
using vs;
using static Alsaren.Infrastructure.NativeWin32APIs.Shlwapi;
using Alsaren.Infrastructure.Extensions;
using static Alsaren.Infrastructure.NativeWin32APIs.Kernel32;
using Alsaren.ImageMapLib;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        /// <summary>
        /// 返回URM测量输出数据，用于在Display显示
        /// </summary>
        /// <param name="arg">URM测量输入数据</param>
        /// <returns>URM测量输出数据</returns>
        private URMMeasureDataOutput CalURMData(Object arg)
        {
            // The cast throws if arg is not a URMMeasureDataInput. The freshly constructed output
            // is what the caller receives when the bitmap is too small to measure.
            var urmMeasureDataInput = (URMMeasureDataInput)arg;
            var urmMeasureDataOutput = new URMMeasureDataOutput();

            int imageWidth = BitmapInfo.PixelWidth;
            int imageHeight = BitmapInfo.PixelHeight;

            // Both bitmap dimensions must exceed one pixel. For a 1-pixel or empty bitmap the
            // algorithm is skipped and the empty output is returned.
            if (imageWidth > 1 && imageHeight > 1)
            {
                // Pixel sizes always come from the first mode record, lateral for X and axial for
                // Y, so ModeRecords must not be empty here.
                double pixelSizeX = ModeRecords[0].GetParameter<double>(RecordParams.HorzLatPixelSize);
                double pixelSizeY = ModeRecords[0].GetParameter<double>(RecordParams.VertAxialPixelSize);
                urmMeasureDataOutput = _urmMeasureAlg.CalURMMeasureData(urmMeasureDataInput, imageWidth, imageHeight, pixelSizeX,pixelSizeY);
            }
            return urmMeasureDataOutput;
        }

        private FlowVelFetchParameter CreateFlowVelFetchParameter()
        {
            // A second mode record is needed to refresh the index. Without one, _eIdrIndex keeps
            // whatever value it held from an earlier call.
            if (ModeRecords.Length > 1)
            {
                ModeRecords[1].TryGetParameter(RecordParams.HeartIndex, out var l_Eidr);
                // The fetched value goes through double and is then truncated to int, so 3.7
                // becomes 3.
                var l_eidr = Convert.ToDouble(l_Eidr);
                _eIdrIndex = (int)l_eidr;
            }

            return new FlowVelFetchParameter(_eIdrIndex, CreateGraphTransformParam(), ImagePPres, _graphTransformer);
        }

        private AutoCalculatorParam CreateAutoMeasureParameter()
        {
            // The depth window depends on the RzOn setting. The up/down and left/right flags are
            // passed as well, so the calculator sees the current image orientation.
            CalculateDepth(out double depthStart, out double depthEnd);

            return new AutoCalculatorParam(depthStart, depthEnd, CreateGraphTransformParam(), _graphTransformer, _convertParamter.UpDown.Current, _convertParamter.LeftRight.Current);
        }

        private void CalculateDepth(out double depthStart, out double depthEnd)
        {
            // With RzOn set, the depth range comes from the RzDepthStart/RzDepthEnd settings.
            // Otherwise the scan min/max depth is read from the first input cache at the current
            // data-manager timestamp.
            if (_convertParamter.RzOn.Current)
            {
                depthStart = _convertParamter.RzDepthStart.Current;
                depthEnd = _convertParamter.RzDepthEnd.Current;
            }
            else
            {
                // A failed lookup is only logged, not thrown. The out value is then whatever
                // TryGetParameter assigned on failure, and the caller still uses it.
                if (!(InputProcessCaches[0]).TryGetParameter(RecordParams.ScanMinDepth, out depthStart, _dataMgrTimeStamp))
                {
                    Logger.WriteLineError("AutoNt Error when get RecordParams.ScanMinDepth");
                }
                if (!(InputProcessCaches[0]).TryGetParameter(RecordParams.ScanMaxDepth, out depthEnd, _dataMgrTimeStamp))
                {
                    Logger.WriteLineError("AutoNt Error when get RecordParams.ScanMaxDepth");
                }
            }
        }

        private EfovController CreateEfovController()
        {
            // Three handlers are attached and none are detached here, so the controller keeps this
            // instance reachable for as long as it lives.
            var l_ctrl = new EfovController();
            l_ctrl.GraphicsReset += EfovControllerOnGraphicsReset;
            l_ctrl.CheckUpDown += EfovControllerOnCheckUpDown;
            l_ctrl.RawFrame += EfovControllerOnRawFrame;

            return l_ctrl;
        }

        private EfovParameter CreateEfovParameter()
        {
            // The parameter bundles this visualizer together with its caches and the current
            // timestamp, so it reflects state at the moment of the call.
            return new EfovParameter(RenderManager, _renderCache, this, _record, InputProcessCaches, ModeRecords, _dataMgrTimeStamp);
        }

        private void EfovControllerOnRawFrame(object sender, EventArgs e)
        {
            // A raw frame always resets graphics. The buffers are cleared and the software graph
            // transform re-initialised only when up/down flipping is active, so the flipped
            // geometry is rebuilt.
            DoGraphicsReset();

            if (_convertParamter.UpDown.Current)
            {
                MemClear();
                // _graphTransformInitNeeded is passed by ref, so the transformer may update this
                // shared flag as part of initialisation.
                _graphTransformer.SwGraphTransformInit(_renderCache, _viewPort, CreateGraphTransformParam(), _efovController.IsWorking, ref _graphTransformInitNeeded, _convertParamter);
            }
        }

        private void EfovControllerOnCheckUpDown(object sender, EventArgs e)
        {
            // This follows the same re-initialisation path as the raw-frame handler but without a
            // graphics reset. It also flags IsRockTypeChanged in the render cache so later
            // rendering notices the orientation change.
            if (_convertParamter.UpDown.Current)
            {
                MemClear();
                _graphTransformer.SwGraphTransformInit(_renderCache, _viewPort, CreateGraphTransformParam(), _efovController.IsWorking, ref _graphTransformInitNeeded, _convertParamter);
                _renderCache.SetParameter(RecordParams.IsRockTypeChanged, true);
            }
        }

        private void EfovControllerOnGraphicsReset(object sender, EventArgs e)
        {
            DoGraphicsReset();
        }

        /// <summary>
        /// Runs once, before the type is first used. AdvancedStrain is forced on, and Elastix is
        /// read from the product specification with a default of true.
        /// </summary>
        static TFModeDispImpl()
        {
            AdvancedStrain = true;
            Elastix = ResourceManager.GetValue<bool>("Product-GeneralSpecification", "StrainUseElastix", true);
            if (!Elastix) return;
            string? l_pentiumPath = Path.Combine(ServiceManager.RootPath, "pentium");
            // Elastix is disabled when the process PATH already lists RootPath\pentium. A null
            // PATH leaves Elastix unchanged because the null-conditional comparison yields false.
            var l_envPath = Environment.GetEnvironmentVariable("path", EnvironmentVariableTarget.Process);
            // The match is on whole ';'-separated entries, ignoring case. An entry with a trailing
            // backslash is a different string and does not match.
            if (l_envPath?.Split(';').Contains(l_pentiumPath, StringComparer.OrdinalIgnoreCase) == true)
                Elastix = false;
        }

        public static bool AdvancedStrain { get; set; }
        public static bool Elastix { get; set; }

        private void ProcessStrainRate(TimeStamp dmTimeStamp)
        {
            // CardiacUpdate is raised only when ViewLock exists and is true. The cast assumes the
            // stored value is a boxed bool.
            if (ModeRecords[0].TryGetParameter(RecordParams.ViewLock, out var locked) && (bool)locked)
            {
                _renderRecord.Raise(UpdateIdEnum.CardiacUpdate, dmTimeStamp.Time);
            }
        }

        private bool IsShortAxis(SrViewType viewType)
        {
            // Only PMB, PML and PAP count as short-axis views. Every other view type, Unspecified
            // included, is treated as long-axis.
            var isShort = false;
            switch (viewType)
            {
                case SrViewType.PMB:
                case SrViewType.PML:
                case SrViewType.PAP:
                    isShort = true;
                    break;
                default:
                    break;
            }
            return isShort;
        }

        private IntRect GetCroppedData(NativeArray srcData, IntRect srcRect,
             NativeArray croppedData)
        {
            // Only the width and height of srcRect are used here, and its origin is ignored.
            var imageSize = new IntSize(srcRect.Width, srcRect.Height);

            // The boundary is recomputed on every call but committed only when it differs, so
            // Current always holds the latest boundary.
            _imageBoundary.New = GetImageBoundary(imageSize);

            if (_imageBoundary.Changed())
            {
                _imageBoundary.DoTransaction();
            }

            var rect = _imageBoundary.Current;

            // Bits are turned into bytes per pixel, so 32 bpp gives 4.
            var bpp = _graphTransformer.BitsPerPixel >> 3;
            var imageDataMgr = ServiceManager.Instance.GetService<IImageTransformer>();
            // croppedData is filled by the image transformer service, and the returned rect
            // describes its size.
            imageDataMgr.Crop(srcData, croppedData, imageSize, rect, bpp);

            return rect;
        }

        /// <summary>
        /// Compute the regions of interest by using SR CMQ Lib
        /// </summary>
        private void ComputeStrainRateRoi()
        {
            // Reads the transform parameters now, so the ROI is computed for the state at
            // _dataMgrTimeStamp.
            GraphTransformParam param = CreateGraphTransformParam();
            Logger.WriteLineInfo("ComputeStrainRateRoi: _dataMgrTimeStamp={0}", _dataMgrTimeStamp.Time);

            IntRect viewPort = _graphTransformer.ViewPort;
            // The height is the viewport height, but the width goes through GetDisplaySpace for
            // the pixel depth. The buffer therefore holds width times height elements of display
            // space.
            IntSize bmpSize = new IntSize
            {
                Height = viewPort.Height,
                Width = DisplaySetting.GetDisplaySpace(_graphTransformer.BitsPerPixel, viewPort.Width)
            };
            // The buffer is zeroed next so that areas the transform does not write stay black, and
            // it is disposed when the method ends.
            using var graphData = new NativeArray(bmpSize.Width * bmpSize.Height);

            NativeMemory.MemZero(graphData.Start, graphData.Length);
            var rect = viewPort;
            // Moving the rect to the origin makes the transform write from the buffer's top-left
            // corner. A viewport of (100,50,640,480) becomes (0,0,640,480).
            rect.Offset(-viewPort.Left, -viewPort.Top);
            TimeStamp timeStamp = default;
            bool hasValidResult;
            // _mutex also guards the tissue transform in DumpStrainImage, so the two never use the
            // graph transformer at the same time.
            lock (_mutex)
            {
                hasValidResult = _graphTransformer.SwGraphTransform(param, graphData, rect, ref timeStamp, false);
            }

            // If rendering fails, the previous segment infos, count and list are all left
            // untouched.
            if (hasValidResult)
            {
                var viewType = (SrViewType)_srView;
                // CMQ must be initialised with the view type and pinned segments before either
                // post-processing or segmentation runs.
                _srCmqLibProxy.CardiacInitialize(viewType, _pinnedSegmentIds);
                _srRoiSegmentInfos?.Dispose();
                // The previous native segment store is disposed before replacement. The new one
                // holds seven entries, which caps how many segments can be produced or edited
                // later.
                _srRoiSegmentInfos = new CMQLibProxy.SegmentInfos(7);

                SegmentInfo[] segInfoS = _srRoiSegmentInfos.InnerArray;
                var segInfoCount = segInfoS.Length;
                _srSegCount = 0;
                // With no user-placed points, the AI path is taken. Otherwise CMQ segments the
                // image from those points.
                if (_srRoiPoints.Length == 0)
                {
                    var needSegment = ResourceManager.GetValue<bool>("StrainRate", "NeedSegment", false);
                    // Mouse strain always forces the two-wall segmented path, whatever the
                    // configuration says.
                    needSegment = needSegment || _isMouseStrain;

                    var xy0 = DetectRoiFromAi(graphData, viewPort, viewType, needSegment);

                    // When a redraw is requested, the cached points from the previous run replace
                    // the fresh AI result, although detection still ran.
                    if (_redrawStrainRoi)
                        xy0 = _autoDrawRoiPoints;
                    if (needSegment)
                    {
                        //right wall
                        if (xy0 != null && xy0.Length > 1) //0 is left wall border line, 1 is right wall border line
                        {
                            // Each pinned segment gets five points per layer, so 6 pinned segments
                            // give 30. The interval point count defaults to 20.
                            var segCount = _pinnedSegmentIds.Length * 5;
                            var itvCount = ResourceManager.GetValue<int>("StrainRate", "NumOfItvPts", 20);
                            _srCmqLibProxy.AiRoiPostProcess(xy0[0], xy0[1], xy0[0].Length, xy0[1].Length, segCount, itvCount,
                                segInfoS, ref _srSegCount, (float)_strainRoiInputAngle, 0);
                        }
                    }
                    else if (xy0 != null && xy0.Length > 0)
                    {
                        // The single-contour path uses only the first contour and passes the
                        // native array capacity as the limit.
                        _srCmqLibProxy.AiRoiPostProcess(bmpSize, xy0[0], xy0[0].Length, segInfoS, segInfoCount, ref _srSegCount);
                    } 
                    // Cached whether null or not, so a later redraw reuses exactly this result.
                    _autoDrawRoiPoints = xy0;
                    // No segments found, from either a null result or post-processing, produces a
                    // status message instead of an exception.
                    if (_srSegCount == 0)
                        ServiceManager.Instance.GetService<IStatusInfoDisplay>().StatusKey = "AutoDrawRoiFailed";
                }
                else
                {
                    // User points are narrowed from double to float for the native VecPoint
                    // layout.
                    VecPoint[] points = new VecPoint[_srRoiPoints.Length];
                    for (int j = 0; j < _srRoiPoints.Length; j++)
                    {
                        points[j].X = (float)_srRoiPoints[j].X;
                        points[j].Y = (float)_srRoiPoints[j].Y;
                    }

                    _srCmqLibProxy.CardiacSegmentation(graphData.Start, bmpSize, points, 3, segInfoS, segInfoCount, ref _srSegCount, 
                        _speciesType);
                }

                // The managed list is rebuilt from scratch, holding only the first _srSegCount
                // native entries converted against the current viewport.
                _srLstSrSegmentInfo.Clear();

                for (int iRoi = 0; iRoi < _srSegCount; iRoi++)
                {
                    var srSegInfo = ConvertToSrSegmentInfo(_srRoiSegmentInfos[iRoi], _graphTransformer.ViewPort);
                    _srLstSrSegmentInfo.Add(srSegInfo);
                }
            }
        }

        private int[][] DetectRoiFromAi(NativeArray srcData, IntRect srcRect, SrViewType viewType, bool needSegment)
        {
            // The cropped buffer starts empty and is filled by GetCroppedData. It is disposed when
            // this block ends.
            int[][] xy0;
            using (NativeArray croppedData = new NativeArray(0))
            {
                var rect = GetCroppedData(srcData, srcRect, croppedData);
                // BGRA pixels are reduced to three bytes each because DetectContours is called
                // with three channels.
                ConvertImageChannel(rect, croppedData, 3, out byte[] dstDataArray);
                if (_srDebug)
                    SaveStrainImage(rect, dstDataArray);

                bool isShort = IsShortAxis(viewType);
                xy0 = _strainAiService.DetectContours(dstDataArray, rect, 3, isShort, needSegment);
                // The rented buffer goes back to ArrayCache once DetectContours has returned, so
                // it must not be touched after this line.
                ArrayCache.Byte.Return(dstDataArray);
                // A null or empty result is only logged. Callers must check both cases themselves.
                if (xy0 == null || xy0.Length == 0)
                {
                    Logger.WriteLineInfo("DetectRoiFromAi, xy0 is null");
                }
            }
            return xy0;
        }

        private void SaveStrainImage(IntRect viewPort, byte[] dstDataArray)
        {
            try
            {
                // The folder comes from configuration. Each call overwrites the same
                // StrainAiROI.png, and any I/O error is logged rather than thrown.
                string l_imgPath = ResourceManager.GetValue<string>("StrainRate", "DumpPath", @"d:\strain");
                AlsarenDirectory.CreateDirectory(l_imgPath);
                string imagePath = Path.Combine(l_imgPath, "StrainAiROI.png");
                _strainAiService.SaveImageFile(viewPort.Width, viewPort.Height, dstDataArray, imagePath);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("SaveStrainImage error,{0}", ex.Message);
            }
        }

        /// <summary>
        /// HeartWall Align use it
        /// </summary>
        private void ComputeStrainResizeRoiPoints()
        {
            // The resize points are normalised to 0..1 and scaled to viewport pixels, so X 0.5 on
            // a 640-wide viewport gives 320.
            int pointCount = _srResizeRoiPoints.Length;
            VecPoint[] srcPoints = new VecPoint[pointCount];

            var viewPort = _graphTransformer.ViewPort;
            for (var i = 0; i < pointCount; i++)
            {
                srcPoints[i].X = (float)_srResizeRoiPoints[i].X * viewPort.Width;
                srcPoints[i].Y = (float)_srResizeRoiPoints[i].Y * viewPort.Height;
            }

            var dstPoints = new VecPoint[pointCount];
            _srCmqLibProxy.ResizeRoi(srcPoints, dstPoints, pointCount);

            // Results stay in pixel units. They are not normalised back.
            _srResizeResults = dstPoints.Select(x => new DPoint(x.X, x.Y)).ToArray();
        }

        //To restore the 3 channel image
        private static unsafe void ConvertImageChannel(IntRect viewPort, NativeArray sourceArray, int dstChannel,
            out byte[] dstDataArray)
        {
            // assume it's BGRA now, lowest 3 bytes are valid
            const int srcBytesPerPixel = 4;
            // The rented array may be longer than width*3*height. Only that prefix is written, and
            // the caller must return the array to ArrayCache.
            var width = viewPort.Width;
            var height = viewPort.Height;
            var dstRowBytes = width * dstChannel;
            dstDataArray = ArrayCache.Byte.Rent(dstRowBytes * height);
            fixed (byte* dstDataPtr = dstDataArray)
            {
                var srcRowBytes = viewPort.Width * srcBytesPerPixel;
                for (var row = 0; row < height; row++)
                {
                    // Source rows are assumed to be tightly packed at width*4 bytes. Each pixel is
                    // read as one int.
                    var srcDataPtr = (int*)IntPtr.Add(sourceArray.Start, row * srcRowBytes);
                    var dstDataPointer = dstDataPtr + row * dstRowBytes;
                    for (var column = 0; column < width; column++)
                    {
                        // The low byte comes out first, so 0xFF102030 yields 0x30, 0x20, 0x10. B,
                        // G and R keep their order and alpha is dropped.
                        var data = *srcDataPtr++;
                        *dstDataPointer++ = (byte)(data & 0xFF);
                        *dstDataPointer++ = (byte)((data >> 8) & 0xFF);
                        *dstDataPointer++ = (byte)((data >> 16) & 0xFF);
                    }
                }
            }
        }
        private void PixelizeKeyNodeInfoPoints(ref KeyNodeInfo keyNodeInfo, IntRect viewPort)
        {
            // Converts normalised positions to pixels for the three layers. The Dx/Dy components
            // are not scaled.
            keyNodeInfo.MyoPoint.X *= viewPort.Width;
            keyNodeInfo.MyoPoint.Y *= viewPort.Height;
            keyNodeInfo.EndoPoint.X *= viewPort.Width;
            keyNodeInfo.EndoPoint.Y *= viewPort.Height;
            keyNodeInfo.EpiPoint.X *= viewPort.Width;
            keyNodeInfo.EpiPoint.Y *= viewPort.Height;
        }

        private void UpdateStrainRoi(VList<SrSegmentInfo> srSegmentInfoList)
        {
            // An empty list just zeroes the segment count, leaving the native data as it was.
            if (srSegmentInfoList.Count == 0)
            {
                _srSegCount = 0;
            }
            else
            {
                // A list longer than the native capacity is ignored entirely, and nothing is
                // written.
                if (!(srSegmentInfoList.Count > _srRoiSegmentInfos.InnerArray.Length))
                {
                    for (var i = 0; i < srSegmentInfoList.Count; i++)
                    {
                        // KeyNodeInfo is a struct, so keyNode is a copy. Pixelising it leaves the
                        // caller's list in normalised units.
                        var srSegInfo = srSegmentInfoList[i];

                        var segInfo = _srRoiSegmentInfos.InnerArray[i];
                        var keyNodeInfoPtr = new FloatPtr(segInfo.KeyNodeInfoPtr);
                        var pointer = 0;
                        // Only SegNoPts nodes are written per segment. The list must hold at least
                        // that many key nodes.
                        for (int j = 0; j < segInfo.SegNoPts; j++)
                        {
                            var keyNode = srSegInfo.KeyNodes[j];
                            PixelizeKeyNodeInfoPoints(ref keyNode, _graphTransformer.ViewPort);

                            // Each node is written as 22 consecutive floats: X, Y, Dx and Dy for
                            // endo, myo and epi, then the six local strain values, two velocities
                            // and two displacements. The order must match the native KeyNodeInfo
                            // layout.
                            keyNodeInfoPtr[pointer++] = keyNode.EndoPoint.X;
                            keyNodeInfoPtr[pointer++] = keyNode.EndoPoint.Y;
                            keyNodeInfoPtr[pointer++] = keyNode.EndoPoint.Dx;
                            keyNodeInfoPtr[pointer++] = keyNode.EndoPoint.Dy;

                            keyNodeInfoPtr[pointer++] = keyNode.MyoPoint.X;
                            keyNodeInfoPtr[pointer++] = keyNode.MyoPoint.Y;
                            keyNodeInfoPtr[pointer++] = keyNode.MyoPoint.Dx;
                            keyNodeInfoPtr[pointer++] = keyNode.MyoPoint.Dy;

                            keyNodeInfoPtr[pointer++] = keyNode.EpiPoint.X;
                            keyNodeInfoPtr[pointer++] = keyNode.EpiPoint.Y;
                            keyNodeInfoPtr[pointer++] = keyNode.EpiPoint.Dx;
                            keyNodeInfoPtr[pointer++] = keyNode.EpiPoint.Dy;

                            keyNodeInfoPtr[pointer++] = keyNode.LocStrainL;
                            keyNodeInfoPtr[pointer++] = keyNode.LocStrainRateL;
                            keyNodeInfoPtr[pointer++] = keyNode.LocStrainR;
                            keyNodeInfoPtr[pointer++] = keyNode.LocStrainRateR;
                            keyNodeInfoPtr[pointer++] = keyNode.LocStrainC;
                            keyNodeInfoPtr[pointer++] = keyNode.LocStrainRateC;
                            keyNodeInfoPtr[pointer++] = keyNode.VelTangent;
                            keyNodeInfoPtr[pointer++] = keyNode.VelRadial;
                            keyNodeInfoPtr[pointer++] = keyNode.DisplacementTangent;
                            keyNodeInfoPtr[pointer++] = keyNode.DisplacementRadial;
                        }
                    }
                }
            }
        }

        private static void DumpArray<T>(IEnumerable<T> list, string fileName) where T : struct
        {
            using FileStream fs = File.OpenWrite(@"D:\strain\" + fileName + ".bin");
            object variant;
            float floatVal = default;
            double doubleVal = default;
            foreach (T obj in list)
            {
                variant = obj;
                if (variant is float)
                {
                    floatVal = (float)variant;
                }

                if (variant is float)
                {

                    fs.Write(BitConverter.GetBytes(floatVal), 0, 4);
                }
                if (variant is double)
                {
                    doubleVal = (double)variant;

                }
                if (variant is double)
                {

                    fs.Write(BitConverter.GetBytes(doubleVal), 0, 8);
                }
            }
        }

        private void DumpStrainImage(IReadableList<Tuple<NativeArray, TimeStamp>> srFrames,
            List<int> edFrameIndexList, IntSize imageSize, IntRect viewPort, GraphTransformParam graphTransform)
        {
            try
            {
                // The dump folder is deleted and recreated on each call, so only the latest dump
                // remains.
                string l_cmqStrainImagePath = ResourceManager.GetValue<string>("StrainRate", "DumpImagePath", @"d:\StrainImage");
                if (AlsarenDirectory.Exists(l_cmqStrainImagePath))
                {
                    AlsarenDirectory.Delete(l_cmqStrainImagePath, true);
                }
                AlsarenDirectory.CreateDirectory(l_cmqStrainImagePath);

                // End-diastolic frame indices are joined with a full-width semicolon into
                // edIndex.txt.
                AlsarenFile.WriteAllText(Path.Combine(l_cmqStrainImagePath, "edIndex.txt"), string.Join("；", edFrameIndexList));
                var graphLen = imageSize.Width * imageSize.Height;
                var rect = viewPort;
                rect.Offset(-viewPort.Left, -viewPort.Top);
                for (var iFrame = 0; iFrame < srFrames.Count; iFrame++)
                {
                    // One zeroed buffer per frame, sized from imageSize, freed at the end of each
                    // iteration.
                    using var graphData = new NativeArray(graphLen);
                    NativeMemory.MemZero(graphData.Start, graphLen);
                    bool hasValidResult;
                    lock (_mutex)
                    {
                        // Tissue-only rendering is done under _mutex, like the ROI computation.
                        hasValidResult = _graphTransformer.SwGraphTransformTissue(graphTransform, srFrames[iFrame].Item1, graphData, rect);
                    }
                    if (hasValidResult)
                    {
                        ConvertImageChannel(_graphTransformer.ViewPort, graphData, 3, out var dstDataArray);
                        // A frame whose transform fails gets no file, but names keep the frame
                        // index, so the numbering can have gaps.
                        string imagePath = Path.Combine(l_cmqStrainImagePath, "image" + iFrame.ToString() + ".png");

                        _strainAiService.SaveImageFile(viewPort.Width, viewPort.Height, dstDataArray, imagePath);
                    }
                }
            }
            catch (Exception err)
            {
                // Any failure aborts the remaining frames and is only logged.
                Logger.WriteLineError("DumpStrainImage error,{0}", err.Message);
            }
        }
        private unsafe InterestRegion GetCroppedRegion(SrViewType viewType)
        {
            if (viewType == SrViewType.Unspecified)
            {
                // An unspecified view returns a default region with no crop requested.
                return new InterestRegion();
            }
            var xs = new List<float>();
            var ys = new List<float>();

            for (var i = 0; i < _srSegCount; i++)
            {
                for (var j = 0; j < _srRoiSegmentInfos[i].SegNoPts; j++)
                {
                    // Key nodes are read straight from native memory at struct-size strides,
                    // taking epi and endo positions only.
                    var keyNode = (KeyNodeInfo)Marshal.PtrToStructure(_srRoiSegmentInfos[i].KeyNodeInfoPtr + sizeof(KeyNodeInfo) * j, typeof(KeyNodeInfo));
                    xs.Add(keyNode.EpiPoint.X);
                    xs.Add(keyNode.EndoPoint.X);

                    ys.Add(keyNode.EpiPoint.Y);
                    ys.Add(keyNode.EndoPoint.Y);
                }
            }

            // The bounding box is padded by 50 pixels and clamped to between 1 and the viewport
            // size. A minimum x of 30 gives -20, which clamps to 1. Min/Max need at least one
            // segment with points.
            var gap = 50;
            float left = xs.Min() - gap;
            if (left < 1)
                left = 1;
            float right = xs.Max() + gap;
            if (right > ViewPortWidth())
                right = ViewPortWidth();
            float top = ys.Min() - gap;
            if (top < 1)
                top = 1;
            float bottom = ys.Max() + gap;
            if (bottom > ViewPortHeight())
                bottom = ViewPortHeight();

            return new InterestRegion()
            {
                imageCrop = true,
                left = left,
                right = right,
                top = top,
                bottom = bottom,
            };
        }

        /// <summary>
        /// HeartWall Align and SR use it
        /// </summary>
        private void InitCalcParam(int stopIndex, int startIndex)
        {

            // The frame range is inclusive, so start 10 and stop 39 give 30 frames.
            _srParam.allFrameNumber = stopIndex - startIndex + 1;
            _srParam.cmPerPixel = (float)GetCmPerPixel(_dataMgrTimeStamp);
            _srParam.advancedStrain = AdvancedStrain;
            _srParam.longAxis = !IsShortAxis((SrViewType)_srView);
            // Five points per layer per segment, matching the count used for AI post-processing.
            _srParam.pointsNumberPerLayer = _srSegCount * 5;
            _srParam.segNumber = _srSegCount;
            // The default of 0.02 s applies only when no frame rate is recorded. At 25 fps it
            // becomes 0.04 s.
            _srParam.frameTime = 0.02f;

            _srParam.isMouseStrain = _isMouseStrain;
            _srParam.executeMouseStrain = false;
            _srParam.isVetProduct = _isVetProduct;

            // VVI is forced off for fewer than two frames. Otherwise the existing supportVvi value
            // is kept.
            if (_srParam.allFrameNumber < 2)
                _srParam.supportVvi = false;
            _srParam.viewType = (SrViewType)_srView;
            if (ModeRecords[0].TryGetParameter(RecordParams.FrameRate, out var vfr))
            {
                _srParam.frameTime = 1 / Convert.ToSingle(vfr);
            }

        }

        private IEnumerable<SrSpeciesType> ParseSupportStrainVvi()
        {
            List<SrSpeciesType> results = new List<SrSpeciesType>();
            try
            {
                // A comma-separated list of enum names. Names that fail to parse are skipped, so
                // an empty setting gives an empty list. The default yields only Unspecified.
                string? srSpecies = ResourceManager.GetValue<string>("StrainRate", "SupportStrainVvi", "Unspecified");
                if (!string.IsNullOrEmpty(srSpecies))
                {
                    string[] srSpeciesArray = srSpecies.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var species in srSpeciesArray)
                    {
                        if (Enum.TryParse<SrSpeciesType>(species, out var srSpeciesType))
                        {
                            results.Add(srSpeciesType);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while reading or parsing adds Unspecified to whatever was already
                // collected.
                results.Add(SrSpeciesType.Unspecified);
            }

            return results;
        }
        private VecPoint[] CreateVviPoints(int vviFrameCount)
        {
            // Without VVI support, an empty array is returned instead of null.
            if (!_srParam.supportVvi)
                return Array.Empty<VecPoint>();

            // Short-axis views add one extra point per frame. With 6 segments, 5 points each and
            // 30 frames, that is (30+1)*30 = 930 points, against 900 for long-axis.
            int vviDataLen = IsShortAxis((SrViewType)_srView) ? (_srSegCount * _srParam.vviDisplayPointsPerSeg + 1) * vviFrameCount : _srSegCount * _srParam.vviDisplayPointsPerSeg * vviFrameCount;

            VecPoint[] vviData = new VecPoint[vviDataLen];
            return vviData;
        }

        /// <summary>
        /// Requires both EF-contour support in the AI service and _srView equal to 0 or 2.
        /// </summary>
        private bool CanProcessEsv => _strainAiService.CanProcessEfContours && (_srView == 0 || _srView == 2);

        private unsafe void CorrectVolumesByEsv(CMQLibProxy.SimpsonVolumeInfo[] simpsonVolumeInfo0, SrSimpsonVolumeInfo correctedEsv, int esvIndex, int startIndex, int stopIndex, float cmPerPixel, int frameCount)
        {

            //野带无EF数据返回
            if (frameCount < 0)
                return;
            
            // deltaVolume is how much the uncorrected volume at the ES index exceeds the corrected
            // one. Correction runs only for a valid index, a finite non-zero corrected volume and
            // a positive difference.
            float correctedEsvVolume = correctedEsv.Volume;
            //倒数第二的d1生成的容量与最后的ES的容量的差
            float deltaVolume = esvIndex >= 0 ? simpsonVolumeInfo0[esvIndex].Volume - correctedEsvVolume : 0;

            //设置日志
            if (esvIndex == -1 || correctedEsvVolume == 0 ||
                float.IsInfinity(correctedEsvVolume) || float.IsNaN(correctedEsvVolume) || deltaVolume <= 0)
            {
                Logger.WriteLineInfo("CorrectVolumesByEsv, volume is not correct, volume={0}", correctedEsvVolume);
                return;
            }


            ///****计算ES-ED中的frameCount****
            float edToEsFrameCount = esvIndex - startIndex + 1 - 1;
            float esToDeFrameCount = stopIndex - esvIndex + 1 - 1;

            //按百分比线性插值，对ED—ES, ES-ED两段序列进行修正
            for (var i = startIndex; i <= stopIndex; i++)
            {
                // The subtraction ramps linearly. With start 0, ES 10, stop 20 and delta 6, frame
                // 5 loses 3, frame 15 loses (20-15)/10*6 = 3, and both ends lose nothing.
                if (i >= startIndex && i < esvIndex)
                {
                    float percent = (i - startIndex) / edToEsFrameCount;
                    simpsonVolumeInfo0[i].Volume -= deltaVolume * percent;
                }
                else if (i > esvIndex && i <= stopIndex)
                {
                    // A near-zero volume after ES stops the loop, so the remaining frames stay
                    // uncorrected.
                    if (NumericTools.AlmostEquals(simpsonVolumeInfo0[i].Volume, 0, 1e-06f))
                    {
                        Logger.WriteLineError("Volume, error={0}, index ={1}", simpsonVolumeInfo0[i].Volume, i);
                        break;
                    }
                    else
                    {
                        float percent = (stopIndex - i) / esToDeFrameCount;
                        simpsonVolumeInfo0[i].Volume -= deltaVolume * percent;
                    }
                }
                //修正，避免EF计算算法报错
                if (simpsonVolumeInfo0[i].Volume < 2)
                {
                    Logger.WriteLineError("Volume, error={0}, index ={1}", simpsonVolumeInfo0[i].Volume, i);
                }
            }


            //修正esv的体积，不然会出现修正的EF是100不正确，保持与计算出来的ESVOlume一致
            simpsonVolumeInfo0[esvIndex].Volume = correctedEsv.Volume;
            // The ES frame takes the corrected volume, length and diameters exactly, so it matches
            // the separately computed ESV.
            simpsonVolumeInfo0[esvIndex].Length = correctedEsv.Length;
            for (int index = 0; index < correctedEsv.LayerDiameters.Length; index++)
            {
                // Diameters are written through a raw pointer, so the native buffer must hold at
                // least LayerDiameters.Length floats.
                var addrDiameters = (float*)(((IntPtr)simpsonVolumeInfo0[esvIndex].LayerDiametersStart) + index * sizeof(float));
                *addrDiameters = correctedEsv.LayerDiameters[index];
            }

            //数据文件
            var dumpData = ResourceManager.GetValue<bool>("StrainRate", "DumpData", false);
            // When enabled, cmPerPixel is written first, followed by every volume in the array
            // (not just startIndex..stopIndex) as 4-byte floats. Write errors are only logged.
            if (dumpData)
            {
                try
                {
                    using (var stream = new AlsarenFileStream(@"d:\strain\volumes_corrected.bin", FileMode.Create))
                    using (var writer = new BinaryWriter(stream))
                    {
                        writer.Write(cmPerPixel);
                        foreach (var volume in simpsonVolumeInfo0)
                        {
                            writer.Write(volume.Volume);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Strain: dump volumes_corrected.bin failed. ex={0}", ex.Message);
                }
            }
        }
    }       
}
