/*
 * Part of the display class that declares its state fields and prepares ultrasound frames for
 * cardiac AI services. The AutoEF path renders each frame through the shared graph transformer
 * into a zeroed buffer and converts it to a three-channel byte image. It pushes those images
 * between a start and a stop call on the AutoEF service, then returns the pooled byte arrays once
 * the stop call has produced its result. The cardiac event path requires 32-bit pixels and a frame
 * rate of at least 1, then lazily crops each rendered frame to a square around its opaque region
 * and resizes it to 112 by 112 while the strain AI service enumerates them. A separate helper pins
 * managed arrays and hands them to a native Simpson volume routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Alsaren.Core.Geom;
using Alsaren.Core.Params;
using Alsaren.Core.Services;
using Alsaren.Core.Utilities;
using Alsaren.Core.Utilities.Logging.ArchRequirementSatisfied;
using Alsaren.CoreIn.Configuration;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Geom;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.Volume;
using Alsaren.Enums;
using Alsaren.Graph.Utilities;
using Alsaren.ImageMapLib;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Files;
using Alsaren.Infrastructure.Security;
using Alsaren.Infrastructure.Serialization;
using Alsaren.Infrastructure.Times;
using Alsaren.Infrastructure.Utilities;
using Alsaren.Models;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.CarotidAutoTGC;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.FlowVelocity;
using Alsaren.ProcessUnits.DisplayLib.URM;
using Alsaren.SecondaryDataManager.Measures.HRFlow.Corr;
using Alsaren.UtilityService;
using VideoStatusInspectorCSLib;
using Alsaren.DataManager.Render.EFOV;
using MathNet.Numerics.Distributions;
using HIFU.Managers;
using Alsaren.Render;
using Alsaren.Infrastructure.Params.ModeParameter;
using Alsaren.Infrastructure.Logging;
using Alsaren.Timing;
using System.Xml.Serialization;
using HIFU.Managers.BLine;
using Alsaren.Infrastructure.Collections;
using Alsaren.DataManager.GraphTransform.IMap;
using Alsaren.DataManager.GraphTransform.ReliableMap;
using Alsaren.DataManager.Measures;
using AudioManagerCommon.Enums;
using HIFU.Managers.pleuralLine;
using Alsaren.DataTypes;
using Alsaren.DataTypes.Ext;
using Alsaren.DataTypes.Protocol;
using Alsaren.SecondaryDataManager.Processing;
using Alsaren.SecondaryDataManager.Measure;
using Alsaren.DataManager.GraphTransform.IRM;
using Alsaren.DataManager.GraphTransform.AdaptiveImageV2;
using static Alsaren.ProcessUnits.DisplayLib.TFModeDisp.TFModeDispImpl;
using Alsaren.DataManager.GraphTransform.OptimizationMap;
using Alsaren.VNFetus.Enums;
using System.IO;
using Alsaren.DataManager.GraphTransform.AdaptiveImageV1;
using FileUtils;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        #region 基础参数
        /// <summary>
        /// Resolved once from the service registry when the instance is built; the AutoEF methods
        /// below call its start, push and stop members on this one instance.
        /// </summary>
        private readonly IAutoEfAiService _autoEfAiService = ServiceManager.Instance.GetService<IAutoEfAiService>();
        #endregion

        #region 常量
        /// <summary>
        /// Side length in pixels of the square frames handed to cardiac event detection; with four
        /// channels each frame is 112 × 112 × 4 = 50,176 bytes.
        /// </summary>
        private const int CONST_CED_IMAGE_SIZE = 112;
        /// <summary>
        /// Required bytes per pixel for cardiac event detection; it is multiplied by 8 and compared
        /// with the transformer's bits per pixel, so only 32-bit output passes.
        /// </summary>
        private const int CONST_CED_IMAGE_CHANNEL = 4;

        /// <summary>
        /// Bit combinations of the single masks below: 27 = 1 + 2 + 8 + 16 sets depth end, depth
        /// start, width and tilt, while 15 = 1 + 2 + 4 + 8 sets depth end, depth start, origo X and
        /// width.
        /// </summary>
        public const int RzSectorMask = 27;
        public const int RzLinearMask = 15;
        /// <summary>
        /// Single-bit flags; each is a distinct power of two, so they can be OR-ed together and
        /// tested independently.
        /// </summary>
        private const int RzDepthEndMask = 1;
        private const int RzDepthStartMask = 2;
        private const int RzOrigoXMask = 4;
        private const int RzWidthMask = 8;
        private const int RzTiltMask = 16;

        #endregion

        #region AutoEF
        private double _cineStart;
        private double _cineEnd;
        private TimeStamp _pmviTimeStamp;
        private RecordNativeArray PMVIFirstFrmae;
        private RecordNativeArray PMVIAccFrmae;
        private ImagelutProxy _imgLutProxy;
        private CDE_DataType _codeDataType;
        private IVector3D _oldURMOutSize;
        #endregion

        #region imagelut参数
        private bool _isGeometryCallback;
        private bool _postParamChange;
        private bool _graphTransformInitNoGeomChange;

        private IRenderManager _graphicsHandleForClear;

        /// <summary>
        /// Renders tissue frames for both the AutoEF and cardiac event paths; its viewport and bits
        /// per pixel define the image sizes used there.
        /// </summary>
        private readonly Alsaren.DataManager.GraphTransform.GraphTransformer _graphTransformer;
        private readonly SecondaryVisualGraphicsHandle _secondaryVisualGraphicsHandler;
        /// <summary>
        /// Supplies the up-down flag that decides whether cropped cardiac frames are taken from the
        /// bottom edge and passed through Reverse.
        /// </summary>
        private readonly GraphTransformParamter _convertParamter;
        private SampleTypeEnum _inputFlowSampleType;
        #endregion

        #region ato参数
        private bool _ato;
        private bool _writeZoom;
        private object _autoMeasurePlacement;
        private ProcessUnitParam<bool> _useRadiantFlow;
        private ProcessUnitParam<double> _RadiantKa;
        private ProcessUnitParam<double> _RadiantKd;
        private ProcessUnitParam<double> _RadiantKs;
        private ProcessUnitParam<double> _RadiantShineness;
        private ProcessUnitParam<int> _RadiantSmoothBoxSize;
        private ProcessUnitParam<int> _RadiantSmoothEdgeSize;
        private ProcessUnitParam<int> _RadiantSmoothSize;
        private ProcessUnitParam<int> _RadiantLightType;
        private ProcessUnitParam<bool> _RadiantNoEdgeProt;
        private bool _enableReliableMap;
        private ProcessUnitParam<int> _sweiKind;
        private readonly CarotidAutoTgcController _autoTgcController;
        private bool _autoIvc;
        private TimeStamp _lastDmTimeStamp;
        private Action<BitmapInfo> _autoIvcCallBack;
        #endregion

        private BitmapInfo _vesselBitMapInfo;
        private NativeArray _urmOutArray;
        private FlowRefreshMode _flowRefreshMode;
        private BitmapInfo _tempBitMapInfo;
        /// <summary>
        /// Thread-static, so each thread sees its own copy, shared by all instances on that thread
        /// and starting at 0.
        /// </summary>
        [ThreadStatic]
        private static double _lastRender;

        /// <summary>
        /// Also held per thread rather than per instance, starting at 0 on each thread.
        /// </summary>
        [ThreadStatic]
        private static double _lastExecuteTime;
        private bool _V3DFreeze;
        private int[] _pinnedSegmentIds;

        private NativeArray _chazhiResult;
        private Action<string, NativeBitmap> _dumpFlowImage;
        #region 单帧回放

        private bool _singleFrameReplay;

        #endregion

        #region 参考壁/速度动态应变参考宽度
        private double _referenceStrain;
        
        private readonly double _maxRefRatio;
        private readonly double _sweepSpeed;
        private double _eICineCurrent;
        #endregion

        #region 肺AI 参数
        private bool _frameInspectorActived;
        private CurrentVideoState _frameInspectorResult;
        private VideoStatusInspect _inspector;
        private readonly bool _lungAiDebug;
        private bool _isLungAi;
        
        private ProcessUnitParam<bool> _isLungAutoPneumothorax;

        private ProcessUnitParam<int> _lungPneumothoraxFramesNum;
        private ProcessUnitParam<int> _lungPleuralLineFramesNum;
        private ProcessUnitParam<IntSize> _lungViewPort;
        
        private ProcessUnitParam<bool> _isLungAutoPleuralLine;
        
        private ProcessUnitParam<IVector3D> _lungFrameGridSize;
        
        private bool _isLungALine;
        private ProcessUnitParam<bool> _isLungAutoBLine;
        private LungAIAlgorithm _lungAiAlgorithm;
        private LungAiCache _lungAiCache;
        private Dictionary<ModeType, IList<IProcessUnit>> _subProcessUnits;

       
        //临时测试：只用肺单帧回放 用于缓存结果的
        private PneumothoraxCache _lungAutoPneumothoraxSingleFrameReplayCache;

        private ProcessUnitParam<float> _lungPneumothoraxSensitivity;

        private BLineDataInfo _bLineData;
        private PleuralLineDataInfo _pleuralLineData;

        private ProcessUnitParam<bool> _bLineDoQuant;
        private PleuralLineDataInfo _pleuralLineCacheData;
        private BLineDataInfo _bLineCacheData;
        private byte _pneumothoraxBGRXMappingThreshold;
        private ProcessUnitParam<IntRect> _imageBoundary;
        private ProcessUnitParam<double> _LungAutoPneumothoraxThresholdLT;

        private ProcessUnitParam<double> _LungAutoPneumothoraxThresholdGT;
        private NativeArray _mask;
        private ProcessUnitParam<bool> _needUpdateMask;
        private ProcessUnitParam<int> _lungColorMapOpacity;
        #endregion

        private int _eIdrIndex;
        
        #region Flow Velocity
        private readonly IFlowVelCalculator _flowVelCalculator;
        private List<double> _strainTrigTimes;
        #endregion

        #region URM 、marix
        private URMMeasureAlg _urmMeasureAlg;
        #endregion

        #region EFOV
        private readonly EfovController _efovController;
        #endregion
        #region SR

        private DPoint[] _srRoiPoints;
        private DPoint[] _srRoiEpiPoints;
        private DPoint[] _srResizeRoiPoints;
        private DPoint[] _srResizeResults;
        private int _srView;
        private ICMQLibProxy _srCmqLibProxy;
        private IStrainAiService _strainAiService;
        private CMQLibProxy.SegmentInfos _srRoiSegmentInfos;
        private CMQLibProxy.SegmentInfos _srPrevSegmentInfos;
        /// <summary>
        /// Static, so one value is shared by every instance of the class.
        /// </summary>
        private static bool _srDebug;

        private bool _isVetProduct;
        private int _srSegCount;

        private CalcParams _srParam;
        private SrSpeciesType _speciesType;
        private bool _redrawStrainRoi;
        private int[][] _autoDrawRoiPoints;
        private double _mwt;
        private double _strainRoiRotateAngle;
        private double _strainRoiInputAngle;

        #region vFetus
        private readonly IVFetusProxy _vFetusProxy;
        private VFetusStatus _vFetusState;
        #endregion
        #endregion

        /// <summary>
        /// Channel count used both when converting rendered frames to byte images and when pushing
        /// them to the AutoEF service, so the two stay consistent.
        /// </summary>
        private const int DataChannel = 3;
        private InferErrCode _inferErrCode;
        private static List<int> _planeIdsForMeasure;
        
        private URMProcessAlg _urmProcessAlg;
        #region URM/ colorflow颜色变量
        static int U8;
        static int F32;
        static int D64;
        public ProcessUnitParam<URMType> _urmType;
        private ColorTable _urmColorTable;
        
        #endregion

        private ColorTable vediotable;
        private DPoint[] _urmTraceDPoints;
        private RecordNativeArray _tempUrmBackArray;
        private IDispatcherTimer _timer;
        private TimeStamp urmBackTissueTimeStamp;
        private ModeRecord _URMModeRecord;
        #region 汇々心脏增强流量AI Alg


        /// <summary>
        /// Only the frame list in Item2 is used; the Boolean in Item1 is ignored. The image width
        /// comes from the display spacing for the current bits per pixel rather than the raw
        /// viewport width, the height is the viewport height, and the time of the whole AutoEF run
        /// is logged.
        /// </summary>
        private Dictionary<double, AiLvVolumeResult> GetAutoCardiacSimpsonTrace(Tuple<bool, List<Tuple<NativeArray, TimeStamp>>> srFrames)
        {

            IntRect viewPort = _graphTransformer.ViewPort;
            var transformParam = CreateGraphTransformParam();
            var imageSize = new IntSize()
            {
                Height = viewPort.Height,
                Width = DisplaySetting.GetDisplaySpace(_graphTransformer.BitsPerPixel, viewPort.Width)
            };
            CpuClock OnceCpuClock = new CpuClock();
            var result = GetAutoEfResult(transformParam, imageSize, srFrames.Item2);
            Logger.ForceWriteLine($"AutoEF:  GetAutoEfResult:{OnceCpuClock.TotalMilliSeconds}ms");
            return result;

        }

        /// <summary>
        /// Runs one AutoEF session. The service is started with the frame count and the
        /// centimetre-per-pixel scale of the current data timestamp, each frame is pushed in list
        /// order, and the stop call returns the result keyed by double values. Frames that fail
        /// conversion are skipped, so fewer images may be pushed than the count announced at start.
        /// </summary>
        private Dictionary<double, AiLvVolumeResult> GetAutoEfResult(GraphTransformParam transformParam, IntSize imageSize,
            List<Tuple<NativeArray, TimeStamp>> frames)
        {
            float cmPerPixel = (float)GetCmPerPixel(_dataMgrTimeStamp);
            //开启推帧
            _autoEfAiService.StartAutoEfCalculation(frames.Count, cmPerPixel);

            // With an empty list both times are null and the log shows empty values instead of
            // throwing.
            var startFrameTime = frames.FirstOrDefault()?.Item2.Time;
            var endFrameTime = frames.LastOrDefault()?.Item2.Time;
            Logger.ForceWriteLine($"AutoEF: StartFrameTime:{startFrameTime:F5}, EndFrameTime:{endFrameTime:F5}");
            //推帧
            var byteArrays = new List<byte[]>();
            // Each converted array is collected here so that it stays out of the byte cache until
            // the stop call has returned.
            foreach (Tuple<NativeArray, TimeStamp> t in frames)
            {
                //推一帧给AutoEF算法
                PushOneImageForAutoEf(transformParam, imageSize, t, byteArrays);
            }

            //停止推帧
            var efResult = _autoEfAiService.StopAutoEfCalculation(_graphTransformer.ViewPort);

            //字节数组归还缓存
            byteArrays.ForEach(x => ArrayCache.Byte.Return(x));
            return efResult;
        }

        /// <summary>
        /// Renders one frame and pushes it with its timestamp's time. Nothing is pushed when the
        /// viewport is empty or the conversion yields null or no bytes, and only pushed arrays are
        /// added to the list for later return to the cache.
        /// </summary>
        private  void PushOneImageForAutoEf(
            GraphTransformParam graphTransform, 
            IntSize imageSize,
            Tuple<NativeArray, TimeStamp> frame, List<byte[]> byteArrays)
        {
            IntRect viewPort = _graphTransformer.ViewPort;


            if (viewPort.IsEmpty) return;


            var rgbImageBytes = ConvertToRgbImage(graphTransform, viewPort, imageSize, frame);
            if (rgbImageBytes == null || rgbImageBytes.Length == 0)
                return;
            double time=frame.Item2.Time;
            _autoEfAiService.PushOneImageForAutoEf(rgbImageBytes, viewPort, DataChannel, time);
            byteArrays.Add(rgbImageBytes);
        }

        /// <summary>
        /// Allocates a temporary buffer of width × height of the given image size and zeroes it, so
        /// areas the transform does not write stay at zero. The tissue frame is rendered into the
        /// viewport moved to the origin, so a viewport at (100, 50) sized 400 × 300 becomes (0, 0,
        /// 400, 300). On a failed transform null is returned; otherwise the buffer is converted
        /// with the shared channel count, and the temporary buffer is disposed on exit.
        /// </summary>
        private  byte[] ConvertToRgbImage(GraphTransformParam graphTransform,
            IntRect viewPort, IntSize imageSize,
            Tuple<NativeArray, TimeStamp> edvOrEsvFrame)
        {
            int pixels = imageSize.Width * imageSize.Height;
            using (NativeArray tempRenderBuffer = new NativeArray(pixels))
            {
                NativeMemory.MemZero(tempRenderBuffer.Start, tempRenderBuffer.Length);
                IntRect rectangle = viewPort;
                rectangle.Offset(-viewPort.Left, -viewPort.Top);
                bool success = _graphTransformer.SwGraphTransformTissue(graphTransform, edvOrEsvFrame.Item1,
                    tempRenderBuffer, rectangle);
                if (!success)
                    return null;

               
                ConvertImageChannel(viewPort, tempRenderBuffer, DataChannel, out var rgbImageBytes);
                return rgbImageBytes;
            }
        }

        #endregion

        #region 汇々心脏增强流量SR Alg

        /// <summary>
        /// All out arrays are allocated before the empty check, so callers get non-null arrays even
        /// when false is returned; each layer array holds lay × 2 values, e.g. 40 for lay = 20.
        /// Every array is pinned for the native call, and true is returned for any non-empty input
        /// regardless of what the native routine computed. The one-element float result is filled
        /// but not returned.
        /// </summary>
        private unsafe bool GetSimpsonVolumeCalculationResult(int[] aiResult, float cmPerPixel, int lay, out float[] layerXs, out float[] layerYs, out float[] apical,
            out float[] bisector, out float[] volume)
        {
            var floatResult = new float[1];
            bisector = new float[2];
            apical = new float[2];
            layerXs = new float[lay * 2];
            layerYs = new float[lay * 2];
            volume = new float[1];

            if (aiResult.Length == 0)
                return false;
            fixed (int* aiPtr = aiResult)
            fixed (float* resultPtr = floatResult)
            fixed (float* bisectorPtr = bisector)
            fixed (float* apicalPtr = apical)
            fixed (float* layerXPtr = layerXs)
            fixed (float* layerYPtr = layerYs)
            fixed (float* volumePtr = volume)
            {
                _srCmqLibProxy.Simpson_VolumeCalculation(aiPtr, aiResult.Length, lay,
                    resultPtr, bisectorPtr, apicalPtr, layerXPtr, layerYPtr, cmPerPixel, volumePtr);
            }

            return true;
        }

        /// <summary>
        /// Any exception, including the pixel-format and frame-rate checks, is logged with its type
        /// and message and turned into a result with Success false and no timestamps.
        /// </summary>
        private SrCardiacEventResult ComputeCardiacEventDetection(int sliceIndex, IReadableList<Tuple<NativeArray, TimeStamp>> srFrames)
        {
            try
            {
                IReadableList<TimeStamp> edTimeStamps;
                IReadableList<TimeStamp> esTimeStamps;
                InnerComputeCardiacEventDetection(sliceIndex, srFrames, out edTimeStamps, out esTimeStamps);

                return new SrCardiacEventResult()
                {
                    Success = true,
                    EdTimeStamps = edTimeStamps,
                    EsTimeStamps = esTimeStamps,
                };
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("CardiacEventDetect error, {0}: {1}", ex.GetType().Name, ex.Message);
                return new SrCardiacEventResult()
                {
                    Success = false,
                };
            }
        }

        private void InnerComputeCardiacEventDetection(int sliceIndex, IReadableList<Tuple<NativeArray, TimeStamp>> srFrames,
            out IReadableList<TimeStamp> edTimeStamps, out IReadableList<TimeStamp> esTimeStamps)
        {
            // Bits per pixel must equal 4 × 8 = 32; any other pixel format throws before frames
            // are touched.
            if (_graphTransformer.BitsPerPixel != CONST_CED_IMAGE_CHANNEL * 8)
            {
                throw new InvalidOperationException($"Image channel count mismatch, required: {CONST_CED_IMAGE_CHANNEL}, actual: {_graphTransformer.BitsPerPixel}");
            }

            // The lookup's Boolean result is discarded; a missing parameter makes Convert.ToSingle
            // of null give 0, which the check below rejects along with any rate under 1.
            _ = ModeRecords[0].TryGetParameter(RecordParams.MP_FrameRate, out var fpsObj);
            var fps = Convert.ToSingle(fpsObj);
            if (fps < 1)
            {
                throw new InvalidOperationException("Failed to get fps");
            }

            // 1. crop & resize
            var imageSize = _graphTransformer.ViewPort;
            // CropAndResizeImages is an iterator, so no cropping happens here; frames are
            // rendered, cropped and resized one by one as the AI service enumerates the sequence.
            var imageFrames = CropAndResizeImages(imageSize, srFrames);

            // 3. ai prediction
            _strainAiService.CardiacEventDetect(sliceIndex, srFrames.Count, imageFrames, fps, out edTimeStamps, out esTimeStamps);
        }
        
        /// <summary>
        /// 将图像裁剪为1:1，然后resize为112x112的样式
        /// </summary>
        /// <param name="inputImageSize"></param>
        /// <param name="srFrames"></param>
        /// <returns></returns>
        private IEnumerable<Tuple<NativeArray, TimeStamp>> CropAndResizeImages(IntRect inputImageSize, 
            IEnumerable<Tuple<NativeArray, TimeStamp>> srFrames)
        {
            // Channel count for crop and resize, matching the 32-bit pixels the caller requires.
            const int channels = 4;
            var imageTransformer = ServiceManager.Instance.GetService<IImageTransformer>();
            // Without an image transformer or a frame sequence the result is simply empty.
            if (imageTransformer is null || srFrames is null)
            {
                yield break;
            }

            //内部变换参数            
            var graphTransform = CreateGraphTransformParam();
            bool isUpsideDown = _convertParamter.UpDown.Current;
            // Byte size of one rendered frame, width × height × bits per pixel / 8, e.g. 800 × 600
            // × 32 / 8 = 1,920,000; the cast to long keeps the product from overflowing int.
            long requiredImageSize = (long)inputImageSize.Width * inputImageSize.Height * _graphTransformer.BitsPerPixel / 8;

            var dirtyRect = inputImageSize;
            dirtyRect.Offset(-inputImageSize.Left, -inputImageSize.Top);

            //默认是中心裁剪，裁剪完成后的中心点位置
            var w = inputImageSize.Width;
            var h = inputImageSize.Height; 
            // The starting square is the shorter side. cropBuffer is sized from it and stays large
            // enough, because sz can only shrink afterwards.
            var sz = Math.Min(w, h);
            var roi = new IntRect((w - sz) / 2, (h - sz) / 2, sz, sz);
            var croppedSize = new IntSize(sz, sz);

            bool hasCalcTransparent = false;
            var srcSize = new IntSize(w, h);
            var finalImageLength = CONST_CED_IMAGE_SIZE * CONST_CED_IMAGE_SIZE * channels;
            var dstSize = new IntSize(CONST_CED_IMAGE_SIZE, CONST_CED_IMAGE_SIZE);

            var cropBufferLength = (long)sz * sz * channels;
            using NativeArray cropBuffer = new NativeArray(cropBufferLength);
            using NativeArray transformed = new NativeArray(requiredImageSize);
            using NativeArray reversed = new NativeArray(isUpsideDown ? finalImageLength : 1);
            using NativeArray result = new NativeArray(finalImageLength);

            foreach (var (frame, timeStamp) in srFrames)
            {
                // The graph transformer is shared, so rendering holds _mutex; cropping and
                // resizing work on this method's own buffers outside the lock.
                lock (_mutex)
                {
                    _graphTransformer.SwGraphTransformTissue(graphTransform, frame, transformed, dirtyRect);
                }                                

                //计算活动区域
                if (!hasCalcTransparent)
                {
                    // The square is measured on the first frame only and reused for all later
                    // frames. Example: for an 800 × 600 viewport sz starts at 600; an opaque run
                    // of 500 gives sz = 500 and roi (150, 0, 500, 500), or (150, 100, 500, 500)
                    // when upside down so the square sits on the bottom edge. If no run is found
                    // the helper returns int.MaxValue and sz stays 600.
                    var transparentRange = FindTransparentBorder(inputImageSize, transformed);
                    sz = Math.Min(sz, transparentRange);

                    // 1.1 裁剪帧图像为 1:1
                    roi = isUpsideDown ?
                        new IntRect((w - sz) / 2, h - sz, sz, sz) :
                        new IntRect((w - sz) / 2, 0, sz, sz);
                    croppedSize = new IntSize(sz, sz);
                    hasCalcTransparent = true;
                }

                // Copies the roi out of the full-frame buffer, whose rows span the full viewport
                // width given by srcSize.
                imageTransformer.Crop(transformed, cropBuffer, srcSize, roi, channels);

                // 1.2 resize 裁剪好的 ROI
                if (!isUpsideDown)
                {
                    // Scales the square to 112 × 112 with linear interpolation directly into the
                    // output buffer.
                    imageTransformer.Resize(cropBuffer, result, croppedSize, dstSize, InterpolationEnum.Linear, channels);
                }
                else
                {
                    // For upside-down images the resize writes to an intermediate buffer that is
                    // then passed through Reverse into the output; that buffer is full size only
                    // in this case and a single byte otherwise.
                    imageTransformer.Resize(cropBuffer, reversed, croppedSize, dstSize, InterpolationEnum.Linear, channels);
                    imageTransformer.Reverse(reversed, result, dstSize, true, false, channels);
                }
                // The same result buffer is yielded for every frame and overwritten on the next
                // iteration, so a consumer must use or copy it before advancing; all buffers are
                // disposed when enumeration ends.
                yield return Tuple.Create<NativeArray, TimeStamp>(result, timeStamp);
            }
        }
       
        /// <summary>
        /// 找图像中第一段不透明区域的宽度
        /// </summary>
        /// <param name="inputImageSize"></param>
        /// <param name="transformed"></param>
        /// <returns></returns>
        private unsafe int FindTransparentBorder(IntRect inputImageSize, NativeArray transformed)
        {
            // Reads the buffer as 32-bit pixels and takes alpha from the top byte. Scanning rows
            // top to bottom and columns left to right, it records the first column with alpha
            // above 0 as the start; a later transparent pixel, or reaching the last column,
            // returns the distance from that start. Example: width 800, opaque from 150 to 649 and
            // transparent at 650 gives 650 − 150 = 500; opaque through the end gives 799 − 150 =
            // 649.
            int width = inputImageSize.Width;
            int height = inputImageSize.Height;
            int* buffer = (int*)transformed.Start.ToPointer();

            int col = int.MaxValue;
            int alpha;
            int curColTransparentStart = -1;
            for (int row = 0; row < height; ++row)
            {
                for (int colIdx = 0; colIdx < width; ++colIdx)
                {
                    int rgba = (buffer + row * width)[colIdx];
                    alpha = (rgba >> 24) & (0xFF);

                    if (curColTransparentStart < 0 && alpha > 0)
                    {
                        curColTransparentStart = colIdx;
                        continue;
                    }
                    if (curColTransparentStart > 0 && (alpha <= 0 || colIdx == width - 1))
                    {
                        return colIdx - curColTransparentStart;
                    }
                }
            }
            // When no run was closed, int.MaxValue is returned so the caller's Math.Min leaves its
            // size unchanged.
            return col;
        }

       

        #endregion
    }
}
