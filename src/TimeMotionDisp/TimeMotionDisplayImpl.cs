/*
 * Draws a scrolling time-motion strip into a bitmap back buffer from a tissue input and,
 * optionally, a flow input, and traces vessel edges on the drawn image. Execute is the entry
 * point: it copies parameters under a lock, refreshes lookup-table state, then draws live or
 * replay through the base Draw, which calls DrawSegment for each time segment. DrawSegment fetches
 * vectors for its time range, converts packed flow samples through a colour code table, and
 * decimates or pads the vectors. It then builds per-column vector-index and blend-offset tables
 * and hands them to the graph transformer, which writes the pixels. When auto measurement is
 * enabled, a native routine scans the drawn back buffer, and the resulting edges and vessel widths
 * are split into respiratory cycles and packed into a point array that is returned on a parameter
 * read. Enable must run before drawing, because it creates the image lookup proxy that most other
 * methods use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv;
using IVector3D = Alsaren.DataManager.Data.IVector3D;
using DPoint = Alsaren.DataTypes.DPoint;
using IntRect = Alsaren.Infrastructure.DataTypes.IntRect;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    /// <summary>
    /// Subclasses supply the graph transformer, the vertical-invert flag, their own parameter get
    /// and set handling (tried before the shared handling), and the copy of tissue vectors into
    /// TissueVectors.
    /// </summary>
    public abstract class TimeMotionDisplayImpl : TimeMotionVisualizer
    {
        /// <summary>
        /// Starts at 1.0 and is overwritten from the render cache and then the render record in
        /// GetStateFromDataMgr. It is set through User_Gain_Post and written back to both stores in
        /// SetStateToDataMgr.
        /// </summary>
        protected double PostGain { get; private set; }

        #region import

        /// <summary>
        /// Called only from DrawAutoIvcTrace. It receives the back buffer, its pixel size, a column
        /// range and the time per pixel, and fills three caller-allocated arrays of length end
        /// minus start. A false return is only logged.
        /// </summary>
        [DllImport("AutoIvcMeasureDll.dll")]
        public static extern bool AutoMeasureMmode(IntPtr imgPtr, int width, int height, int start, int end, double time_interval, int[] EdgeBom, int[] EdgeTop, int[] vesselWidth);

        #endregion import
        #region AutoIvc Measure Trace

        /// <summary>
        /// Raised when the newest cycle boundary moves by more than 0.1 in time, exported as the
        /// third entry of the result array, and cleared when AutoMeasureResultLines is read.
        /// </summary>
        private bool _needUpdateAutoIvcResult = false;
        /// <summary>
        /// Set through AutoMeasureCallback. Execute invokes it at its end whether or not anything
        /// was drawn.
        /// </summary>
        private Action _traceDrawCallBack;

        /// <summary>
        /// Each trace holds one point per viewport column. DrawAutoIvcTrace resizes them when the
        /// width changes, and ResetAutoIvcTrace replaces them.
        /// </summary>
        private AutoIvcTrace _topLine;
        private AutoIvcTrace _bottomLine;
        /// <summary>
        /// Rebuilt from scratch by every AnalyzeIvcMeasureResult call, with one entry for each
        /// cycle boundary whose start column is not negative.
        /// </summary>
        private readonly List<AutoIvcMeasureResult> _autoIvcMeasureList;
        /// <summary>
        /// Cycle length in the same time units as the display. A zero value disables cycle
        /// splitting in both the live and the replay branch.
        /// </summary>
        private double _respiratoryCycle;

        /// <summary>
        /// Starts at -1, so any first boundary at time 0 or later differs by more than 0.1 and
        /// raises the update flag.
        /// </summary>
        private double _lastAutoIvcEndTime = -1;

        /// <summary>
        /// Each tuple holds a cycle's start time, its start column and its end column.
        /// AnalyzeIvcMeasureResult reads an end column below the start column as a cycle that runs
        /// to the right edge and continues from column 0.
        /// </summary>
        private List<Tuple<double, int, int>> _ctiCycleBoundaryIndex = new List<Tuple<double, int, int>>();
        /// <summary>
        /// Holds one vessel width per viewport column, written in the drawn range by
        /// DrawAutoIvcTrace and read whole by AnalyzeIvcMeasureResult.
        /// </summary>
        private int[] _vesselWidth = new int[0];
        /// <summary>
        /// Scale for converting pixel rows to output units: a value is multiplied by this divided
        /// by ViewPortHeight. While it is zero, every converted height and width is zero.
        /// </summary>
        protected double AutoIvcMdLineLength = 0.0;
        public bool AutoIvc;
        /// <summary>
        /// Start time and start column of the next live cycle. It is advanced by whole respiratory
        /// cycles, and the column drops to 0 when a cycle ends exactly at the viewport width.
        /// </summary>
        private Tuple<double, int> _lastTime = new Tuple<double, int>(0.0, 0);
        /// <summary>
        /// Copied as-is into the Grade of every measure result and exported as the sixth entry of
        /// each result.
        /// </summary>
        public int AutoIvcMLineState = 0;
        /// <summary>
        /// True after a replay draw. It keeps DrawSegment from tracing each segment, because the
        /// replay path traces the whole visible range once after drawing.
        /// </summary>
        private bool _replayAutoIvc = false;
        private TimeStamp _lastFrameTime = new TimeStamp(0);

        #endregion
        #region Constants & Enums

        /// <summary>
        /// Each converted flow sample is one 16-bit code, so a flow vector is
        /// _samplesPerVectorInFlow times this many bytes, in decimation, transfer and conversion
        /// alike.
        /// </summary>
        private const int FlowSampleSize = 2;

        #endregion Constants & Enums
        #region Members

        // Usages:
        // 1. Lut for the background (greyscale)
        // 2. Type for AIP translation table
        private CDE_DataType _codeDataType;

        // 1. Lut for the mModeTypeBase
        // 2. Type for AIP translation table
        private readonly CDE_DataType _tissueTableType;

        // Color bar and base line
        private double _flowBaseline;

        // Tissue interleaf index and offset
        private int[] _tissueVectorIndexTable = new int[0];
        /// <summary>
        /// Both tables hold one entry per drawn column: the index of the earlier vector and a 0–255
        /// blend fraction toward the next one. BuildScanconvTables only grows them; Disable empties
        /// them.
        /// </summary>
        private byte[] _tissueVectorOffsetTable = new byte[0];

        // Flow interleaf index and offset
        private int[] _flowVectorIndexTable = new int[0];
        /// <summary>
        /// Built the same way as the tissue tables, but from the flow time array, and only while
        /// flow is drawn.
        /// </summary>
        private byte[] _flowVectorOffsetTable = new byte[0];

        /// <summary>
        /// Fetched again on every redraw by GetPtrToColorTables and cleared by Disable. The flow
        /// table is fetched only while flow is visible.
        /// </summary>
        private ColorTable _colorTableTissue;
        private ColorTable _colorTableFlow;

        /// <summary>
        /// Created lazily through TMTransformer; use the property so the first access builds it.
        /// </summary>
        private TimeMotionGraphTransformBase _graphTransformer;
        /// <summary>
        /// Both counts come from the input frame GridSize in UpdateSample, so they follow the frame
        /// nearest each segment's midpoint.
        /// </summary>
        protected int _samplesPerVectorInTissue;
        protected int _samplesPerVectorInFlow;

        /// <summary>
        /// Native vectors of fixed length handed to the transformer. TransferVectors resizes them
        /// and the subclass fills them from the decimated pointers.
        /// </summary>
        protected NativeArrayList TissueVectors { get; private set; }
        private readonly NativeArrayList _flowVectors;
        /// <summary>
        /// Scratch heap for decimated or padded vectors. MMGraphTransform returns every block to it
        /// at the end of the same segment.
        /// </summary>
        private IAlsarenHeap _decimateHeap;

        /// <summary>
        /// Created once in Enable and disposed in Disable. Methods that use it assume Enable has
        /// run since the last Disable.
        /// </summary>
        protected ImagelutProxy _imgLutProxy;

        /// <summary>
        /// Scratch line of viewport height × 4 bytes, zeroed on every lookup-table change or
        /// geometry re-init. It is passed to the transformer only for M-mode tissue without flow.
        /// </summary>
        private NativeArray _preBitMap = new NativeArray(0);

        /// <summary>
        /// The transformer factory is reached from the constructor through ReadFBMode, so it runs
        /// before any subclass constructor body and must not rely on subclass fields set there.
        /// </summary>
        protected abstract TimeMotionGraphTransformBase GenerateSwGraphTransformer();
        protected abstract bool IsVerticalInvert();
        protected abstract ProcessMgr.ParamResult SpecificGetDmrParam(DataModelBase dmObj, RecordParams paramName,
                                                                    out object param);

        protected abstract ProcessMgr.ParamResult SpecificSetDmrParam(DataModelBase dmObj, RecordParams paramName,
                                                                    object param);
        protected abstract void TransferTissueVectors(IntPtr[] tissueData);

        /// <summary>
        /// Set from PropagateOutputSetting for FlowM records or through SetInputFlowSampleType. It
        /// decides the lookup data types in Enable and whether GetFlowDataFromDataMgr converts
        /// packed samples.
        /// </summary>
        private SampleTypeEnum _inputFlowSampleType;

        protected TimeMotionGraphTransformBase TMTransformer
        {
            get { return _graphTransformer ?? (_graphTransformer = GenerateSwGraphTransformer()); }
        }

        #endregion Members
        #region Construction

        /// <summary>
        /// Order matters: commands are registered first, then the buffers and the decimation heap,
        /// then ReadFBMode creates the transformer, and only then can its geometry-init event be
        /// subscribed.
        /// </summary>
        protected TimeMotionDisplayImpl(ProcessUnitId name, CDE_DataType tissueTableType, Alsaren.DataManager.Process.ImagePP imagePp)
            : base(name, imagePp)
        {
            InitializeCommands();
            _tissueTableType = tissueTableType;

            _imgLutProxy = null;

            TissueVectors = new NativeArrayList(0, 0);
            _flowVectors = new NativeArrayList(0, 0);
            _decimateHeap = SharedMemoryFactory.CreateHeap("TMDecimateHeap", 0, 0);

            ReadFBMode();
            TMTransformer.GraphTransformGeoInited += SwSconverterOnGraphTransformGeoInited;

            PostGain = 1.0;

            _topLine = new AutoIvcTrace();
            _bottomLine = new AutoIvcTrace();
            _autoIvcMeasureList = new List<AutoIvcMeasureResult>();
        }

        #endregion Construction
        #region Propagation

        /// <summary>
        /// Only FlowM records carry a flow sample type here; settings for any other mode kind are
        /// ignored.
        /// </summary>
        public override void PropagateOutputSetting(ModeRecord modeRecord,
                                                  OutputSetting setting)
        {
            if (modeRecord.Kind() == ModeType.FlowM)
            {
                _inputFlowSampleType = setting.SampleType;
            }
        }

        #endregion Propagation
        #region Lifetime

        /// <summary>
        /// Reports success whatever the base transaction returned.
        /// </summary>
        public override ProcessMgr.TransactionResult BeginBatchParam()
        {
            base.BeginBatchParam();
            return ProcessMgr.TransactionResult.TransactionSucceded;
        }

        // the bitmap size is calculated similarly to the calculation in
        // m-mode because the mechanism is identical
        protected bool BitmapInit()
        {
            var newWidth = ViewPortWidth();
            var newHeight = ViewPortHeight();

            var bitmapChanged = BitmapInfo.Resize(newWidth, newHeight);
            if (!bitmapChanged)
            {
                BitmapInfo.ClearBitmap();
            }

            RenderManager.SetBitmapData(BitmapInfo);
            return true;
        }

        /// <summary>
        /// For each column, the loop walks the time array until the column's time falls between
        /// times[i] and times[i+1]. It stores i and 255·(t−times[i])/(times[i+1]−times[i]).
        /// Example: times {0,10,20}, first time 0, 4 per pixel. Column 1 gets index 0 and offset
        /// 102; column 3 (t=12) gets index 1 and offset 51; column 5 (t=20) gets index 1 and offset
        /// 255. Column 6 passes the last vector, so it and all later columns get index 2 with
        /// offset 255. The array must be non-empty.
        /// </summary>
        private void BuildScanconvTables(double[] timeArray,
                                        int startPixelPos, int endPixelPos,
                                        ref int[] vectorIndexTable, ref byte[] vectorOffsetTable)
        {
            // find minimum vectorinterleaf and offset + maximum vectorinterleaf and offset
            var pixels = endPixelPos - startPixelPos;
            if (vectorIndexTable.Length < pixels)
                Array.Resize(ref vectorIndexTable, pixels);

            if (vectorOffsetTable.Length < pixels)
                Array.Resize(ref vectorOffsetTable, pixels);

            var firstTime = PixelToTime(startPixelPos);
            var currentIndex = 0;
            var lastTime = timeArray[0];
            int length = timeArray.Length;
            for (int pixelIndex = 0; pixelIndex < pixels; pixelIndex++)
            {
                // Past the last vector the next time is the LastTime sentinel, which no target
                // exceeds, so the inner loop stops there.
                var currentTime = (currentIndex >= length - 1) ? TimeStamp.LastTime : timeArray[currentIndex + 1];
                var targetTime = firstTime + pixelIndex * TimePerPixel();

                // move forward in the time array until correspondig interval is located
                while (targetTime > currentTime)
                {
                    currentIndex++;
                    lastTime = currentTime;
                    currentTime = (currentIndex >= length - 1) ? TimeStamp.LastTime : timeArray[currentIndex + 1];
                }

                if (currentTime == TimeStamp.LastTime)
                {
                    // All remaining columns repeat the last vector at full weight, and the early
                    // return skips the blend below.
                    while (pixelIndex < pixels)
                    {
                        vectorIndexTable[pixelIndex] = currentIndex;
                        vectorOffsetTable[pixelIndex++] = 255;
                    }

                    return;
                }

                vectorIndexTable[pixelIndex] = currentIndex;
                // Abs keeps the fraction positive when the first column lies before times[0]:
                // lastTime then still equals times[0] while the target is earlier.
                vectorOffsetTable[pixelIndex] = (byte)(255.0 *
                                                       Math.Abs(targetTime - lastTime) /
                                                       (currentTime - lastTime));
            }
        }

        /// <summary>
        /// A hidden tissue view clears _initialized, so Execute returns early on its next call. Any
        /// change in flow visibility marks parameters changed.
        /// </summary>
        protected virtual void CheckOtherParams()
        {
            if (!Visible[0].New)
            {
                _initialized = false; // if m-mode isn't visibile the TM should be disabled
            }

            if (Visible[1].Changed())
            {
                ParamsChanged(true, true);
            }
        }

        /// <summary>
        /// After the native vectors are disposed, the frame-buffer mode is set on the transformer
        /// again.
        /// </summary>
        private void ClearVectors()
        {
            TissueVectors.Dispose();
            _flowVectors.Dispose();

            ReadFBMode();
        }

        /// <summary>
        /// The baseline is compared only when the code type includes a flow, VTX or power bit. A
        /// different value reports ProcessingParamChanged. Both visibility transactions are then
        /// committed, so Changed() checks in the next call compare against these values.
        /// </summary>
        protected override ProcessMgr.CopyParamResult CopyOtherParams(bool checkParams)
        {
            ProcessMgr.CopyParamResult res = ProcessMgr.CopyParamResult.CopyConfigNotChanged;

            if (checkParams)
                CheckOtherParams();

            if ((_codeDataType & (CDE_DataType.CDE_Type_Flow_D | CDE_DataType.CDE_Type_VTX_D | CDE_DataType.CDE_Type_Power_D)) != 0)
            {
                object param;
                if (_imgLutProxy.GetParameterId(CodeCommandEnum.CDE_ParameterType_ColorBar_BaseLine, out param) ==
                    ProcessMgr.ParamResult.Succeded)
                {
                    var newBaseline = (double)param;
                    if (_flowBaseline != newBaseline)
                        res |= ProcessMgr.CopyParamResult.ProcessingParamChanged;
                    _flowBaseline = newBaseline;
                }
            }

            Visible[0].DoTransaction();
            Visible[1].DoTransaction();

            return res;
        }

        /// <summary>
        /// Bundles the current sample counts, the render stores, the mode, the time stamp and flow
        /// visibility for the transformer's per-segment init.
        /// </summary>
        protected virtual TimeMotionTransformParam CreateMotionSwSconvParam(FImModesEnum mode, double dmTimeStamp)
        {
            return new TimeMotionTransformParam(_samplesPerVectorInTissue, _samplesPerVectorInFlow,
                                                _renderCache, _renderRecord, mode, dmTimeStamp, Visible[1].Current, ModeRecords);
        }

        /// <summary>
        /// If the decimation conditions are fulfilled the input vectors are decimated. The decimation is done in a fast way.
        /// </summary>
        /// <param name="lineBuffer">Each result of DM.GetVectors is 'data slice' with typical following properties:
        ///             a) Starttime is sligthtly less or equal to first time of present display
        ///             b) End time is sligthtly more then last time of present display
        /// This means that first and last vectors can intersects with display time.
        /// </param> 
        /// <returns>Returns true if the vectors are decimated</returns>
        private bool Decimate(TmLineBuffer lineBuffer, int samplesPerVector, int bytesPrSample,
                            out IntPtr[] decimatedVectors, out double[] decimatedTimeArray)
        {
            // The output arrays start as the buffer's own arrays. When the method returns false
            // the caller uses them directly and must not free them.
            decimatedVectors = lineBuffer.Vectors;
            decimatedTimeArray = lineBuffer.Times;

            // Checks if the width of a display pixel corresponds to larger than one vector
            bool decimate = false;
            int vectorsCount = lineBuffer.Vectors.Length;

            if (vectorsCount > 1)
            {
                // Average spacing between vectors. Example: 11 vectors spanning 0..10 give a
                // period of 1. With 6 time units per pixel the factor is 6, halved to 3, so 4
                // vectors are kept from indexes 0, 3, 6 and 9.
                var vectorPeriod = (lineBuffer.Times[vectorsCount - 1] - lineBuffer.Times[0])/(vectorsCount - 1);
                var decimationFactor = (int) (TimePerPixel()/vectorPeriod);

                if (decimationFactor < vectorsCount)
                {
                    // Halving turns factors 2 and 3 into 1, so decimation starts only when a pixel
                    // covers at least four vectors.
                    if (decimationFactor > 1)
                        decimationFactor /= 2;

                    if (decimationFactor > 1)
                    {
                        int decimatedVectorsCount = ((vectorsCount + decimationFactor - 1)/decimationFactor);
                        decimatedTimeArray = new double[decimatedVectorsCount];
                        decimatedVectors = new IntPtr[decimatedVectorsCount];

                        for (int vectorIndex = 0; vectorIndex < decimatedVectorsCount; vectorIndex++)
                        {
                            decimatedTimeArray[vectorIndex] = lineBuffer.Times[vectorIndex * decimationFactor];
                            // Every output block has the full vector length, whatever size the
                            // source vectors had.
                            decimatedVectors[vectorIndex] = _decimateHeap.Allocate(samplesPerVector * bytesPrSample);
                        }

                        DecimateVectors(lineBuffer, samplesPerVector * bytesPrSample, decimationFactor, decimatedVectors);
                        decimate = true;
                    }
                }
            }

            // Even without decimation, vectors of unequal size are copied into uniform zero-padded
            // blocks, so the transformer can use one stride. The size check reads VectorSize[0],
            // so the buffer must not be empty.
            if (!decimate)
            {
                bool differnetVectorLengths = false;
                var previous = lineBuffer.VectorSize[0];
                foreach (var size in lineBuffer.VectorSize)
                {
                    if (previous != size)
                    {
                        differnetVectorLengths = true;
                        break;
                    }
                }

                if (differnetVectorLengths)
                {
                    decimatedVectors = new IntPtr[lineBuffer.Vectors.Length];

                    for (int index = 0; index < decimatedVectors.Length; index++)
                    {
                        decimatedVectors[index] = _decimateHeap.Allocate(samplesPerVector * bytesPrSample);
                    }

                    DecimateVectors(lineBuffer, samplesPerVector * bytesPrSample, 1, decimatedVectors);
                    decimate = true;
                }
            }

            return decimate;
        }

        /// <summary>
        /// Copies the first vector of each group of decimationFactor inputs into its output block.
        /// Shorter inputs are zero-padded to length; longer ones are cut. With factor 1, every
        /// input is copied.
        /// </summary>
        private void DecimateVectors(TmLineBuffer lineBuffer, int length, int decimationFactor, IntPtr[] outVectors)
        {
            int decimatedIndex = -1;
            for (int lineIndex = 0; lineIndex < lineBuffer.Vectors.Length; lineIndex++)
            {
                int index = lineIndex / decimationFactor;
                if (index != decimatedIndex)
                {
                    IntPtr inVector = lineBuffer.Vectors[lineIndex];
                    IntPtr outVector = outVectors[index];

                    if (lineBuffer.VectorSize[lineIndex] < length)
                    {
                        NativeMemory.Copy(outVector, inVector, lineBuffer.VectorSize[lineIndex]);
                        NativeMemory.MemZero(outVector + lineBuffer.VectorSize[lineIndex], length - lineBuffer.VectorSize[lineIndex]);
                    }
                    else
                    {
                        NativeMemory.Copy(outVector, inVector, length);
                    }

                    decimatedIndex = index;
                }
            }
        }

        /// <summary>
        /// While initialized, pending parameter and table changes are pushed to the data manager
        /// before teardown. Then the bitmap mode, tables, scratch buffers and lookup proxy are
        /// released, and the baseline returns to 0.5.
        /// </summary>
        public override void Disable()
        {
            if (_initialized)
            {
                bool doParamCallback;

                ProcessMgr.CopyParamResult res = CopyParams(true, out doParamCallback);
                bool displayLutChanged = _imgLutProxy.ChangedTable(CodeTableEnum.CDE_Table_UnDefined);
                if (res != ProcessMgr.CopyParamResult.NoProcessCaches &&
                  (doParamCallback || displayLutChanged))
                {
                    SetStateToDataMgr(displayLutChanged);
                }
            }

            base.Disable();

            _useBitmap = true;
            _colorTableTissue = null;
            _colorTableFlow = null;

            _preBitMap.Dispose();

            Array.Resize(ref _tissueVectorIndexTable, 0);
            Array.Resize(ref _tissueVectorOffsetTable, 0);

            Array.Resize(ref _flowVectorIndexTable, 0);
            Array.Resize(ref _flowVectorOffsetTable, 0);

            if (_imgLutProxy != null)
            {
                _imgLutProxy.Dispose();
                _imgLutProxy = null;
                // The transformer is referenced through the field, so its lookup reference is
                // cleared without creating a new transformer.
                _graphTransformer.ImgLut = null;
            }

            _flowBaseline = 0.5;

            ClearVectors();
        }

        protected override void Dispose(bool disposeMe)
        {
            // Disable runs after the base dispose, then callbacks and the render cache are
            // released, and the transformer and heap are disposed last.
            base.Dispose(disposeMe);

            if (disposeMe)
            {
                Disable();
                DeleteAllDataMgrCallbacks();

                DataModelBase.Release(ref _renderCache);

                TMTransformer.Dispose();
                _decimateHeap.Dispose();
                _decimateHeap = null;
            }
        }

        #endregion Lifetime
        #region Core Functionality

        #region DrawRegion

        /// <summary>
        /// A hidden tissue view counts as a successful draw, so Execute does not treat it as a
        /// failure.
        /// </summary>
        private bool DrawLive(double dmTimeStamp)
        {
            if (!Visible[0].Current)
            {
                return true;
            }
            return Draw(true, dmTimeStamp);
        }

        private bool DrawReplay(double dmTimeStamp)
        {
            if (!Visible[0].Current)
                return true;

            return Draw(false, dmTimeStamp);
        }

        /// <summary>
        /// Draws the columns for one time segment. The end column is clamped to maxWidth, and an
        /// empty or reversed span returns success without drawing.
        /// </summary>
        protected override ProcessMgr.RunResult DrawSegment(double startTime, double endTime, SegmentCounter counter, int maxWidth)
        {
            int startPixelPos = TimeToPixel(startTime);
            int endPixelPos = TimeToPixel(endTime);

            if (endPixelPos > maxWidth)
                endPixelPos = maxWidth;

            if (endPixelPos <= startPixelPos)
                return ProcessMgr.RunResult.Success;

            double startTimeData = counter.DataStartTime();
            double endTimeData = Math.Min(endTime, counter.DataEndTime());

            // Sample counts and transformer settings come from the frame at the midpoint of the
            // segment's data range.
            double sampleTime = (counter.DataStartTime() + counter.DataEndTime()) * 0.5;
            if (!UpdateSample(sampleTime)) // if graph-transform cannot be performed -> no data recived
            {
                return ProcessMgr.RunResult.Success;
            }

            // Graph transform switch settings
            // (Unavoidable: this must be done for every segment...)
            if (_tissueTableType == CDE_DataType.CDE_Type_PW_D)
                SwSconvInit(FImModesEnum.PWM_MODE, sampleTime);
            else
            {
                SwSconvInit(FImModesEnum.Mmode_MODE, sampleTime);
            }

            TmLineBuffer missing = null;
            TmLineBuffer DoppLineData = null;
            try
            {
                // The start and end times are narrowed in place to the tissue data actually
                // returned, and the column range is adjusted to them below.
                bool vectorsOk = GetLineData(ref startTimeData, ref endTimeData, out missing, out DoppLineData);

                if (!vectorsOk)
                {
                    return (ProcessMgr.RunResult)ProcessMgr.TMErrorCode.EW_TM_GetData;
                }

                int tmpStart = TimeToPixel(startTimeData);
                // Columns before the first returned vector are drawn as a discontinuity, and
                // drawing starts at the data.
                if (tmpStart > startPixelPos)
                {
                    DrawDiscontinuity(startPixelPos, tmpStart);
                    startPixelPos = tmpStart;
                }

                int tmpEnd = endPixelPos;
                endPixelPos = TimeToPixel(endTimeData);
                // A one-column shortfall from rounding is drawn as data rather than left as a
                // discontinuity. Example: requested end 100 and data end 99 give 100.
                if (tmpEnd - endPixelPos == 1)
                    endPixelPos += 1;

                if (startPixelPos < 0)
                    startPixelPos = 0;

                ScanconvTMData(missing, DoppLineData, startPixelPos, endPixelPos);

                if (endPixelPos < tmpEnd)
                {
                    DrawDiscontinuity(endPixelPos, tmpEnd);
                }

                // During replay the trace is computed once over the whole range in Execute, not
                // per segment.
                if (AutoIvc && !_replayAutoIvc)
                    DrawAutoIvcTrace(startPixelPos, endPixelPos);
            }
            finally
            {
                // Both buffers are disposed even after a failed fetch, because the out parameters
                // may already hold data.
                missing?.Dispose();
                DoppLineData?.Dispose();
            }

            return ProcessMgr.RunResult.Success;
        }

        /// <summary>
        /// The time range is narrowed to the tissue vectors actually read, so flow is fetched for
        /// the same window. Flow is read only while an input exists and Visible[1] is set.
        /// </summary>
        protected virtual bool GetLineData(ref double dataMgrStartTime, ref double dataMgrEndTime, out TmLineBuffer tissueData, out TmLineBuffer flowData)
        {
            tissueData = null;
            flowData = null;

            // Get Tissue input vectors
            if (!GetDataFromDataMgr(dataMgrStartTime, dataMgrEndTime, out tissueData, 0))
                return false;

            // Adjust start/endtime to actual tissue vector data read from datamanager
            if (dataMgrStartTime < tissueData.Times[0])
                dataMgrStartTime = tissueData.Times[0];

            if (dataMgrEndTime > tissueData.Times[tissueData.Times.Length - 1])
                dataMgrEndTime = tissueData.Times[tissueData.Times.Length - 1];

            // Get Flow input Vectors
            if (InputProcessCaches[1] != null && Visible[1] == true)
            {
                if (!GetFlowDataFromDataMgr(dataMgrStartTime, dataMgrEndTime, out flowData))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Default flow record for the lookup proxy; subclasses may pick another.
        /// </summary>
        protected virtual ModeRecord GetFlowModeForImageLut()
        {
            return ModeRecords[(int)InputEnum.FLOW];
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Order is required: inputs are checked, then state is read from the data manager, then
        /// the proxy is created once and bound to the record, the cache and the tissue mode.
        /// </summary>
        public override bool Enable()
        {
            Logger.WriteLineVerbose("TimeMotionDisp Initialization is starting");
            InitializeBasic();
            InitializeGraphics();

            TMTransformer.Enable(ImagePPres);

            InitializeCheckInput(2);

            if (ModeRecords[(int)InputEnum.TISSUE] == null)
                return false;

            ReadResources();
            _timeMaster = InputProcessCaches[0];
            Logger.WriteLineVerbose("TimeMotionDisp Initialization which is before the InitializeRendering");
            GetStateFromDataMgr();

            if (_imgLutProxy == null)
            {
                _imgLutProxy = new ImagelutProxyImpl(ImagePPres);
                _graphTransformer.ImgLut = _imgLutProxy;
            }

            _imgLutProxy.SetRecord(_record);
            _imgLutProxy.SetProcessCacheOut(_renderCache);
            _imgLutProxy.SetModeRecord(ModeRecords[(int)InputEnum.TISSUE]);

            if (InputProcessCaches[1] == null)
            {
                _codeDataType = _tissueTableType;
                _imgLutProxy.SetDataTypes(_tissueTableType);
            }
            else
            {
                // Flow sample types VTI, VTC and VTS are treated as already remapped, so the VTX
                // type is left out. Example: M-mode tissue with VTI flow yields M | Flow | Power.
                bool alreadyRemappedSource =
                    (_inputFlowSampleType == SampleTypeEnum.VTI || _inputFlowSampleType == SampleTypeEnum.VTC || _inputFlowSampleType == SampleTypeEnum.VTS);

                _codeDataType = _tissueTableType | CDE_DataType.CDE_Type_Flow_D | CDE_DataType.CDE_Type_Power_D;
                if (!alreadyRemappedSource)
                {
                    _codeDataType = _codeDataType | CDE_DataType.CDE_Type_VTX_D;
                }

                _imgLutProxy.SetDataTypes(_codeDataType);

                _imgLutProxy.SetFlowModeRecord(GetFlowModeForImageLut());
            }

            _imgLutProxy.Initialize(CDE_DataType.CDE_Data_UnDefined);

            // If there is flow data: flow baseline needs to be updated
            if (InputProcessCaches[1] != null)
            {
                object param;
                if (_imgLutProxy.GetParameterId(CodeCommandEnum.CDE_ParameterType_ColorBar_BaseLine, out param) ==
                  ProcessMgr.ParamResult.Succeded)
                    _flowBaseline = (double)param;
            }

            _initialized = true;

            // Parameters are flagged changed before and after the initial copy, so the first
            // Execute pushes state and redraws.
            ParamsChanged(true, true);
            _doCopyParamRec = true;

            bool doParamCallback;
            CopyParams(false, out doParamCallback);
            ParamsChanged(true, true);

            return true;
        }

        /// <summary>
        /// When the base result carries an execution request, only that flag is returned and any
        /// other flags are dropped.
        /// </summary>
        public override ProcessMgr.TransactionResult EndBatchParam()
        {
            ProcessMgr.TransactionResult result = base.EndBatchParam();
            if ((result & ProcessMgr.TransactionResult.ExecutionRequest) != 0)
                return ProcessMgr.TransactionResult.ExecutionRequest;
            return result;
        }

        #endregion
        #region Execution

        /// <summary>
        /// Copies parameters and lookup changes under the mutex, pushes changed state, re-checks
        /// geometry, then draws when in live mode, when the time moved or when a redraw is needed.
        /// It always returns null.
        /// </summary>
        public override Frame Execute(TimeStamp dmTimeStamp)
        {
            ProcessMgr.CopyParamResult res;
            bool anyChanged;
            bool displayLutChanged;

            lock (_mutex)
            {
                // An uninitialized unit still copies parameters first, so pending changes are
                // consumed before it returns null.
                res = CopyParams(true, out anyChanged);

                if (!_initialized)
                {
                    return null;
                }

                // Check to see if the display lookup table has been changed via user interface
                displayLutChanged = (_imgLutProxy.ChangedTable(CodeTableEnum.CDE_Table_UnDefined));

                // If the image colormap and/or ColorParameteres has been changed
                if (_colormapCallback)
                {
                    // A colormap callback counts as a table change. In live mode it also marks the
                    // proxy's tables changed for all data types.
                    _colormapCallback = false;
                    displayLutChanged = true;
                    if (_runMode == RunModeEnum.Live)
                        _imgLutProxy.SetChangedState(CDE_DataType.CDE_Data_UnDefined, true);
                }

                _imgLutProxy.SetDMTime(_dataMgrTimeStamp);

                if (displayLutChanged)
                {
                    _redrawAll.SetCurrent(true);

                    if (_tissueTableType == CDE_DataType.CDE_Type_M_Mode_D)
                    {
                        // The M-mode scratch line must be cleared whenever the tables change, or
                        // stale colours would carry into the next strip.
                        _preBitMap.Resize(_viewPort.Height*4);
                        NativeMemory.MemZero(_preBitMap.Start, _preBitMap.Length);
                    }
                }
            }
            // On macOS only, the whole strip is redrawn when the left-edge time moves back to an
            // earlier, valid time.
            if (ServiceManager.Os == AlsarenOsPlatform.MacOs)
                if (TimeMotionPixelCalculater.IsTimeAtLeftEdgeChanged &&
                Math.Abs(TimeMotionPixelCalculater.NewTimeAtLeftEdge - TimeStamp.ErrorTime.Time) > 0.0001)
                {
                    if (TimeMotionPixelCalculater.NewTimeAtLeftEdge <
                        TimeMotionPixelCalculater.CurrentTimeAtLeftEdge)
                    {
                        _redrawAll.SetCurrent(true);
                        Logger.ForceWriteLine("TimeMotionDisplayImpl.Execute _redrawAll set true");
                    }
                }
            // An empty back buffer means the bitmap was never sized; it is created and a full
            // redraw is forced.
            if (BitmapInfo.BackBuffer.Length == 0)
            {
                BitmapInit();
                _redrawAll.New = true;
            }

            // When the flow cache raised a new-buffer callback between the old and new time
            // stamps, the flow tables are marked changed.
            if (_dataMgrTimeStamp != dmTimeStamp)
            {
                if (InputProcessCaches[1] != null &&
                    ((DataModelBase)InputProcessCaches[1]).HasCallbacksInInterval(
                        UpdateIdEnum.UPDATE_ID_NEW_READ_BUFFER, _dataMgrTimeStamp, dmTimeStamp))
                    _imgLutProxy.SetChangedState(CDE_DataType.CDE_Data_UnDefined, true);
            }

            _imgLutProxy.SetDMTime(_dataMgrTimeStamp);

            // Nothing is pushed when there are no process caches; otherwise any parameter or table
            // change is pushed with the tables.
            if (res != ProcessMgr.CopyParamResult.NoProcessCaches && (anyChanged || displayLutChanged))
            {
                SetStateToDataMgr(displayLutChanged);
            }

            // A geometry re-init aborts the frame when the screen interval is empty; otherwise it
            // forces a full redraw and clears the flag.
            if (_graphTransformInitNeeded.Current)
            {
                if (!GetGeomSetupFromDataMgr())
                    return null;

                _redrawAll.SetCurrent(true);
                _graphTransformInitNeeded.SetCurrent(false);

                if (_tissueTableType == CDE_DataType.CDE_Type_M_Mode_D)
                {
                    _preBitMap.Resize(_viewPort.Height*4);
                    NativeMemory.MemZero(_preBitMap.Start, _preBitMap.Length);
                }
            }
            bool drawReturn = true;

            // Time stamps within 1e-6 of each other count as equal, so a replay frame at an
            // unchanged time is skipped unless a redraw is pending.
            if ((_runMode == RunModeEnum.Live || (Math.Abs(_dataMgrTimeStamp - dmTimeStamp) > 0.000001)) || (RedrawNeeded()))
            {
                _dataMgrTimeStamp = dmTimeStamp;

                if (!GetPtrToColorTables())
                    return null;

                // Changed parameters restart the live trace; replay keeps rebuilding the trace
                // from its own range.
                if (anyChanged && _runMode != RunModeEnum.Replay && AutoIvc)
                {
                    ResetAutoIvcTrace();
                }

                if (_runMode == RunModeEnum.Live)
                {
                    drawReturn = DrawLive(_dataMgrTimeStamp);
                    _replayAutoIvc = false;
                }
                else
                {
                    _replayAutoIvc = true;
                    drawReturn = DrawReplay(_dataMgrTimeStamp);
                    if (AutoIvc)
                    {
                        double firstTime;
                        double lastTime;
                        int startPixel;
                        int endPixelPos;

                        GetIntersectionTimeInterval(out firstTime, out lastTime);

                        // The replay trace always starts at column 0 and ends at the last data
                        // column, capped at the viewport width.
                        startPixel = 0;
                        endPixelPos = TimeToPixel(lastTime) >= ViewPortWidth() ? ViewPortWidth() : TimeToPixel(lastTime);

                        DrawAutoIvcTrace(startPixel, endPixelPos);

                    }
                }
                _alsarenDebugFlag = 20;
            }

            _traceDrawCallBack?.Invoke();

            if (!drawReturn || res == ProcessMgr.CopyParamResult.NoProcessCaches)
                return null;

            return null; // This function doesn't generate any processing output.
        }

        /// <summary>
        /// A reversed range fails. The LastTime sentinel is replaced by the last on-screen time of
        /// that input. An empty or null result fails, which makes DrawSegment return an error code.
        /// </summary>
        private bool GetDataFromDataMgr(double firstTime, double lastTime, out TmLineBuffer dataBuffer, int inputIndex)
        {
            dataBuffer = TmLineBuffer.Empty;

            if (firstTime > lastTime)
                return false;

            if (lastTime == TimeStamp.LastTime)
            {
                lastTime = LastScreenTime(InputProcessCaches[inputIndex]);
                if (firstTime > lastTime)
                    return false;
            }

            InputProcessCaches[inputIndex].GetVectors(new TimeInterval(firstTime, lastTime), ref dataBuffer);

            if (dataBuffer == null || dataBuffer.Vectors.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 and logs a warning when the parameter cannot be read at that time.
        /// </summary>
        protected double GetDataMgrDoubleParam(int index, RecordParams paramName, TimeStamp dmTimeStamp)
        {
            double value = 0;
            if (!InputProcessCaches[index].TryGetParameter(paramName, out value, dmTimeStamp))
            {
                Logger.WriteLineWarning("Can not get int value from dm by name{0}", paramName);
            }

            return value;
        }

        /// <summary>
        /// Same fallback as the double variant: 0 and a warning on failure.
        /// </summary>
        protected virtual int GetDataMgrIntParam(int index, RecordParams paramName, TimeStamp dmTimeStamp)
        {
            int value = 0;
            if (!InputProcessCaches[index].TryGetParameter(paramName, out value, dmTimeStamp))
            {
                Logger.WriteLineWarning("Can not get int value from dm by name{0}", paramName);
            }

            return value;
        }

        /// <summary>
        /// Lookup runs in three stages: the subclass first, then the time-motion parameters below,
        /// then the image lookup proxy for anything else.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            // If input is flow index = 1 else index = 0
            int index = dmObj == ModeRecords[(int)InputEnum.FLOW] ? (int)InputEnum.FLOW : (int)InputEnum.TISSUE;

            bool passOnGetDmrParam = false;

            // 1) Handle Tissue params / gray processing params.
            ProcessMgr.ParamResult paramRes = SpecificGetDmrParam(dmObj, paramName, out param);

            if (paramRes != ProcessMgr.ParamResult.ParamNotFound)
            {
                return paramRes;
            }

            paramRes = ProcessMgr.ParamResult.Succeded;

            // 2) Handle TM params.
            switch (paramName)
            {
                case RecordParams.User_Gain_Post:
                    param = PostGain;
                    break;

                case RecordParams.HorizontalSweep:
                    paramRes = GetParamHorizontalSweep(out param);
                    break;

                case RecordParams.PixelAtTimePosition:
                    param = TimeMotionPixelCalculater.TimeAtRightEdge;
                    break;

                case RecordParams.FHReferenceLinePosition:
                case RecordParams.FHZeroLinePosition:
                case RecordParams.TM_Invert_Angle:
                    {
                        double doubleParam = GetDataMgrDoubleParam(index, paramName, _dataMgrTimeStamp);

                        // The stored angle is in radians and is returned in degrees; for example
                        // π/2 becomes 90.
                        if (paramName == RecordParams.TM_Invert_Angle)
                            doubleParam = doubleParam * 180.0 / Math.PI;

                        param = doubleParam;
                    }
                    break;

                case RecordParams.Visible:
                    paramRes = GetParamVisible(dmObj, out param);
                    break;

                case RecordParams.AutoMeasureResultLines:
                    param = GetCurrentAutoIvcTraceLine();
                    // Reading the result lines clears the update flag, so the next read reports 0
                    // until a new boundary arrives.
                    _needUpdateAutoIvcResult = false;
                    break;

                default:
                    passOnGetDmrParam = true;
                    break;
            }

            if (passOnGetDmrParam)
            {
                paramRes = PassOnGetDmrParam(dmObj, paramName, out param);
            }

            return paramRes;
        }

        /// <summary>
        /// RxRy_8_8 input throws. RxIxRyIy_8_8_8_8 input is converted, and every other type is read
        /// unchanged from input 1.
        /// </summary>
        private bool GetFlowDataFromDataMgr(double firstTime, double lastTime, out TmLineBuffer flowData)
        {
            if (_inputFlowSampleType == SampleTypeEnum.RxRy_8_8)
            {
                throw new NotSupportedException($"Sample type: {SampleTypeEnum.RxRy_8_8} is not supported.");
            }

            flowData = TmLineBuffer.Empty;

            bool convert = (_inputFlowSampleType == SampleTypeEnum.RxIxRyIy_8_8_8_8);

            if (!convert)
            {
                return GetDataFromDataMgr(firstTime, lastTime, out flowData, 1);
            }

            TmLineBuffer obtained = null;
            try
            {
                // The converted buffer is sized from the sample count, so it fails when no flow
                // frame has set that count yet.
                if (!GetDataFromDataMgr(firstTime, lastTime, out obtained, 1) || _samplesPerVectorInFlow <= 0)
                    return false;

                int vectorSizeInBytes = _samplesPerVectorInFlow * FlowSampleSize;
                flowData = new TmLineBuffer(obtained.Times, vectorSizeInBytes);

                ColorTable flowCodeTable;
                bool res = _imgLutProxy.GetTable(CodeTableEnum.CDE_Table_Isogram, out flowCodeTable);

                if (!res)
                    return false;

                for (int i = 0; i < obtained.Vectors.Length; i++)
                {
                    // Each packed input sample takes 4 bytes. Example: a 400-byte vector gives 100
                    // samples. With 128 expected samples, 100 are converted, and 56 bytes from
                    // byte 200 are zeroed.
                    var originalSizeInSamples = obtained.VectorSize[i] / 4;
                    convertFlowFrame(obtained.Vectors[i], flowCodeTable.Address, flowData.Vectors[i],
                                     Math.Min(originalSizeInSamples, _samplesPerVectorInFlow));

                    if (originalSizeInSamples < _samplesPerVectorInFlow)
                    {
                        NativeMemory.MemZero(flowData.Vectors[i] + (originalSizeInSamples * FlowSampleSize),
                                            (_samplesPerVectorInFlow - originalSizeInSamples) * FlowSampleSize);
                    }
                }

                return true;
            }
            finally
            {
                // Only the unconverted source is disposed here; the converted buffer goes to the
                // caller, who disposes it.
                obtained?.Dispose();
            }
        }

        /// <summary>
        /// Geometry counts as ready only when the screen interval of the record has positive
        /// length.
        /// </summary>
        private bool GetGeomSetupFromDataMgr()
        {
            var scrStartTime = ScreenTimeInterval(_record).Length();

            return scrStartTime > 0;
        }

        /// <summary>
        /// Reads the render end-scan interval. With visible flow, it narrows that interval to the
        /// flow frame buffer's range: the later start and the earlier end. Example: render 2..10
        /// and flow 3..12 give 3..10.
        /// </summary>
        protected override bool GetIntersectionTimeInterval(out double firstTime, out double lastTime)
        {
            firstTime = lastTime = 0;
            bool success;

            double renderFirst;
            double renderLast;
            bool renderSuc = _renderRecord.GetTimeInterval(RecordParams.Render_GeomChange_EndScan.ToString(),
                                                            out renderFirst, out renderLast);
            if (!renderSuc)
            {
                Logger.WriteLineInfo("TimeMotionDisp GetIntersectionTimeInterval fail , TimeMotion is not executed" + GetName());
                return false;
            }
            if (InputProcessCaches[1] != null && Visible[1] == true)
            {
                double firstInputTime;
                double lastInputTime;
                success = _renderRecord.GetTimeInterval(RecordParams.Render_GeomChange_EndScan.ToString(), out firstInputTime, out lastInputTime);
                if (success)
                {
                    var start = new TimeStamp(firstInputTime);
                    var end = new TimeStamp(lastInputTime);
                    InputProcessCaches[1].GetFrameBuffer().GetStartTime(ref start, ref end);
                    double firstTissueTime = start.Time;
                    double lastTissueTime = end.Time;
                    firstTime = firstTissueTime > firstInputTime ? firstTissueTime : firstInputTime;
                    lastTime = lastTissueTime < lastInputTime ? lastTissueTime : lastInputTime;
                }
            }
            else
            {
                firstTime = renderFirst;
                lastTime = renderLast;
                success = true;
            }

            return success;
        }

        /// <summary>
        /// PW tissue uses the achromatic table, M-mode the chromatic table, and any other type the
        /// tissue colour table. The flow table is also required while flow is visible.
        /// </summary>
        protected bool GetPtrToColorTables()
        {
            bool res;

            // 1. Get the grayscale color table
            if (_tissueTableType == CDE_DataType.CDE_Type_PW_D)
            {
                res = _imgLutProxy.GetTable(CodeTableEnum.CDE_Table_Achromatic, out _colorTableTissue,
                                            ColorTabFmt.GrayWithAlpha);
            }
            else if (_tissueTableType == CDE_DataType.CDE_Type_M_Mode_D)
            {
                res = _imgLutProxy.GetTable(CodeTableEnum.CDE_Table_Chromatic, out _colorTableTissue,
                                            ColorTabFmt.GrayWithAlpha);
            }
            else
            {
                res = _imgLutProxy.GetColorTable(CDE_DataType.CDE_Type_Tissue_D, out _colorTableTissue,
                                                  BfColorFormat.ModeMapColorFormat);
            }

            if (!res)
            {
                return false;
            }

            // 2. Get the flow color table
            if (InputProcessCaches[1] != null && Visible[1] == true)
            {
                res = _imgLutProxy.GetTable(CodeTableEnum.CDE_Table_Flow, out _colorTableFlow, ColorTabFmt.GrayWithAlpha);
                if (!res)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The record is read after the cache, so its gain and cycle values win when both hold one.
        /// Flow visibility comes back from TM_ReferenceLinepos, which SetStateToDataMgr writes.
        /// </summary>
        protected override ProcessMgr.RunResult GetStateFromDataMgr()
        {
            base.GetStateFromDataMgr();

            double n;
            if (_renderCache.TryGetParameter(ParamCategoryEnum.Graph, RecordParams.User_Gain_Post, out n))
                PostGain = n;

            if (_renderRecord.TryGetParameter(ParamCategoryEnum.Graph, RecordParams.User_Gain_Post, out n))
                PostGain = n;

            if (_renderCache.TryGetParameter(ParamCategoryEnum.Graph, RecordParams.Render_RespiratoryCycleUpdate, out n))
            {
                _respiratoryCycle = n;
            }

            if (_renderRecord.TryGetParameter(ParamCategoryEnum.Graph, RecordParams.Render_RespiratoryCycleUpdate, out n))
            {
                _respiratoryCycle = n;
            }
            if (InputProcessCaches[1] != null)
            {
                bool visible;
                if (_renderCache.TryGetParameter(ParamCategoryEnum.Mode, RecordParams.TM_ReferenceLinepos, out visible))
                {
                    Visible[1].New = visible;
                }
            }

            return ProcessMgr.RunResult.Success;
        }

        /// <summary>
        /// Registers each data-manager parameter this unit handles, together with its value type.
        /// </summary>
        private void InitializeCommands()
        {
            CommandEntries.AddRange(new[]
                                        {
                                          DataMgrHelper.Make<double>(RecordParams.UpdateValueTimeMotion),
                                          DataMgrHelper.Make<bool>(RecordParams.Cine_Status),
                                          DataMgrHelper.Make<double[]>(RecordParams.Replay_PlayStatus),
                                          DataMgrHelper.Make<bool>(RecordParams.Render_Enabled),
                                          DataMgrHelper.Make<string>(RecordParams.Rendering_SubCategory),

                                          DataMgrHelper.Make<double>(RecordParams.Status_ReplayReview_RateReviewTime),

                                          DataMgrHelper.Make<double>(RecordParams.Render_NegativeOffset),
                                          DataMgrHelper.Make<double>(RecordParams.Cine_EndProcessTime),

                                          DataMgrHelper.Make<double>(RecordParams.MMode_RespiratoryCycle),
                                          DataMgrHelper.Make<double>(RecordParams.Render_MinimumInputFrameInterval),
                                          DataMgrHelper
                                          .Make<int>(RecordParams.EW_ExecutionIndex_EnvelopeSpacing),
                                          DataMgrHelper.Make<int>(RecordParams.Render_FrameBufferSize),

                                          DataMgrHelper
                                          .Make<double>(RecordParams.PreGainBaseStructure),
                                          DataMgrHelper.Make<string>(RecordParams.SampleTypeNameHelper),

                                          DataMgrHelper.Make<double>(RecordParams.HorizontalSweep),
                                          DataMgrHelper.Make<bool>(RecordParams.SetHarmonicMode),
                                          DataMgrHelper.Make<int>(RecordParams.Cine_Length),

                                          DataMgrHelper.Make<double>(RecordParams.FHReferenceLinePosition),
                                          DataMgrHelper.Make<double>(RecordParams.FHZeroLinePosition),
                                          DataMgrHelper.Make<double>(RecordParams.FHSlantAngleFromZeroLinePosition),
                                          DataMgrHelper.Make<double>(RecordParams.FHSlantAngle),
                                          DataMgrHelper.Make<bool>(RecordParams.FHLineVisible),
                                          DataMgrHelper.Make<double>(RecordParams.TM_Invert_Angle),
                                          DataMgrHelper.Make<double>(RecordParams.PixelAtTimePosition),
                                          DataMgrHelper.Make<bool>(RecordParams.Refresh_Display_IMAGELUT),
                                          DataMgrHelper.Make<string>(RecordParams.Graph_CineName),
                                          DataMgrHelper.Make<int>(RecordParams.Graph_CineSize),
                                          DataMgrHelper.Make<double>(RecordParams.User_Gain_Post),

                                          DataMgrHelper.Make<DVector3D[]>(RecordParams.ImageCallback_ColorBar),
                                          DataMgrHelper
                                          .Make<DVector3D[]>(RecordParams.Render_EchoLinePostion),
                                          DataMgrHelper.Make<double>(RecordParams.GraphTransform_AspectRatio),
                                          DataMgrHelper.Make<DVector3D[]>(RecordParams.AutoMeasurePollLines),
                                          DataMgrHelper.Make<DVector3D[]>(RecordParams.AutoMeasureResultLines),
                                          DataMgrHelper.Make<double>(RecordParams.Render_RespiratoryCycleUpdate)
                                        });
        }

        #endregion
        #region Transformation

        /// <summary>
        /// Decimates or pads tissue (1 byte per sample) and flow (2 bytes), builds the column
        /// tables for each, copies the vectors into native lists, and has the transformer write
        /// width columns starting at startPixelPos. Only that span is marked dirty.
        /// </summary>
        private void MMGraphTransform(TmLineBuffer tissueData, TmLineBuffer flowData, int startPixelPos, int endPixelPos)
        {
            var width = endPixelPos - startPixelPos;

            if (width < 1)
                return;

            // Look if we need to decimate, scan convert and transform (converting
            // to presentable data)
            IntPtr[] decimatedTissuevectors;
            double[] decimatedTissueTimes;
            bool tissueDecimated = Decimate(tissueData, _samplesPerVectorInTissue, 1, out decimatedTissuevectors,
                                            out decimatedTissueTimes);
            BuildScanconvTables(decimatedTissueTimes, startPixelPos, endPixelPos, ref _tissueVectorIndexTable, ref _tissueVectorOffsetTable);

            IntPtr[] decimatedFlowVectors = new IntPtr[0];
            bool flowDecimated = false;
            bool withFlow = (InputProcessCaches[1] != null && Visible[1].Current);
            if (withFlow)
            {
                double[] decimatedFlowTimes;
                flowDecimated = Decimate(flowData, _samplesPerVectorInFlow, 2, out decimatedFlowVectors,
                                            out decimatedFlowTimes);
                BuildScanconvTables(decimatedFlowTimes, startPixelPos, endPixelPos, ref _flowVectorIndexTable, ref _flowVectorOffsetTable);
            }

            bool invert = IsVerticalInvert();
            // The back-buffer address is offset by the pixel size times the start column, and
            // stride is the byte width of a full row.
            int stride = DisplaySetting.GetDisplaySpace(BitsPerPixel, ViewPortWidth());

            if (withFlow)
            {
                TransferVectors(decimatedTissuevectors, decimatedFlowVectors);
                IntPtr backBufferAdress =
                    BitmapInfo.BackBuffer.Address(DisplaySetting.GetPixelSize(BitsPerPixel) * startPixelPos);

                TransformParamTM tissueParam = new TransformParamTM("Tissue", TissueVectors.Addresses, _samplesPerVectorInTissue,
                                                                  _tissueVectorIndexTable, _tissueVectorOffsetTable, _colorTableTissue);
                TransformParamTM flowParam = new TransformParamTM("Flow", _flowVectors.Addresses, _samplesPerVectorInFlow * FlowSampleSize,
                                                                _flowVectorIndexTable, _flowVectorOffsetTable, _colorTableFlow);

                TMTransformer.TransformTimeMotionLinesMix(tissueParam, flowParam, stride, backBufferAdress, width,
                                                        invert);

                BitmapInfo.SetBackBufferDirtyRect(new IntRect(startPixelPos, 0, endPixelPos - startPixelPos,
                                                              _viewPort.Height));
            }
            else
            {
                TransferVectors(decimatedTissuevectors, new IntPtr[0]);
                IntPtr backBufferAddress =
                    BitmapInfo.BackBuffer.Address(DisplaySetting.GetPixelSize(BitsPerPixel) * startPixelPos);

                TransformParamTM tissueParam = new TransformParamTM("Tissue", TissueVectors.Addresses, _samplesPerVectorInTissue,
                    _tissueVectorIndexTable, _tissueVectorOffsetTable, _colorTableTissue);
                var preBitMap = IntPtr.Zero;
                if (_tissueTableType == CDE_DataType.CDE_Type_M_Mode_D)
                {
                    preBitMap = _preBitMap.Start;
                }

                TMTransformer.TransformTimeMotionLines(tissueParam, stride, backBufferAddress, width, preBitMap, invert);

                BitmapInfo.SetBackBufferDirtyRect(new IntRect(startPixelPos, 0, endPixelPos - startPixelPos,
                                                              _viewPort.Height));
            }

            // Free decimated vectors...
            if (tissueDecimated)
            {
                foreach (IntPtr intPtr in decimatedTissuevectors)
                {
                    if (intPtr != IntPtr.Zero)
                    {
                        _decimateHeap.Deallocate(intPtr);
                    }
                }
            }

            if (flowDecimated)
            {
                foreach (IntPtr intPtr in decimatedFlowVectors)
                {
                    if (intPtr != IntPtr.Zero)
                    {
                        _decimateHeap.Deallocate(intPtr);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the middle of three values. Example: (3,7,5) gives 5 and (9,2,4) gives 4.
        /// </summary>
        protected byte MedianFilter(byte x, byte y, byte z)
        {
            return x < y ? (y < z ? y : x < z ? z : x) : (y > z ? y : (x > z ? z : x));
        }

        /// <summary>
        /// Hook for subclasses; it is called when the transformer raises its geometry-init event.
        /// </summary>
        protected virtual void OnSwSconverterOnSwSconvGeoInited(object sender, SconvGeoInitArgs sconvGeoInitArgs)
        {
        }

        protected override void OnViewPortChanged()
        {
            base.OnViewPortChanged();
            // Keeps the transformer's viewport in step with the unit's after every change.
            TMTransformer.ViewPort = _viewPort;
        }

        /// <summary>
        /// Flow-record parameters use the Flow type, tissue-record parameters the tissue table
        /// type, and any other record the undefined type.
        /// </summary>
        protected ProcessMgr.ParamResult PassOnGetDmrParam(DataModelBase dmObj, RecordParams paramName,
                                                          out object param)
        {
            CDE_DataType dataType = CDE_DataType.CDE_Data_UnDefined;

            if (dmObj == ModeRecords[(int)InputEnum.FLOW])
                dataType = CDE_DataType.CDE_Type_Flow;
            else if (dmObj == ModeRecords[(int)InputEnum.TISSUE])
                dataType = _tissueTableType;

            ProcessMgr.ParamResult paramRes = _imgLutProxy.GetParameterId(ImagelutProxy.RecordToEwCommand(paramName), out param, dataType);

            return paramRes;
        }

        protected ProcessMgr.ParamResult PassOnSetParameter(DataModelBase dmObj, RecordParams paramName, object param)
        {
            CDE_DataType dataType = CDE_DataType.CDE_Data_UnDefined;

            if (dmObj == ModeRecords[(int)InputEnum.FLOW])
                dataType = CDE_DataType.CDE_Type_Flow;
            else if (dmObj == ModeRecords[(int)InputEnum.TISSUE])
                dataType = _tissueTableType;

            ProcessMgr.ParamResult paramRes = _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(paramName),
                                                                        param, dataType);
            // When the proxy reports a change, processing parameters are flagged so the next
            // Execute pushes them.
            if ((paramRes & ProcessMgr.ParamResult.Changed) != 0)
            {
                ParamsChanged(false, true);
            }

            return paramRes;
        }

        /// <summary>
        /// Frame-buffer mode is always switched on; it is re-applied after resources are read and
        /// after vectors are cleared.
        /// </summary>
        private void ReadFBMode()
        {
            TMTransformer.FBMode = true;
        }

        protected override void ReadResources()
        {
            base.ReadResources();
            ReadFBMode();
        }

        protected override void ReleaseDataObjects()
        {
        }

        /// <summary>
        /// Skips past vectors that end before the start time. It refuses to draw when no vector
        /// remains, or when only the last one remains and the start lies after it. Example: times
        /// {0,10,20} with start 25 returns false; start 15 proceeds.
        /// </summary>
        private bool ScanconvTMData(TmLineBuffer tissueData, TmLineBuffer flowData, int startPixelPos,
                                  int endPixelPos)
        {
            if (endPixelPos < startPixelPos)
                return false;

            double startTime = PixelToTime(startPixelPos);
            int tissueStart = 0;

            while (tissueStart + 1 < tissueData.Times.Length && startTime > tissueData.Times[tissueStart + 1])
            {
                tissueStart++;
            }

            if ((tissueData.Times.Length - tissueStart) <= 0 ||
                ((tissueData.Times.Length - tissueStart) == 1 && startTime > tissueData.Times[tissueStart]))
            {
                return false;
            }

            MMGraphTransform(tissueData, flowData, startPixelPos, endPixelPos);
            return true;
        }

        /// <summary>
        /// The subclass handles the parameter first. SampleTypeNameHelper flags a change and is
        /// then also forwarded to the proxy, whose result replaces the flag result.
        /// </summary>
        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ProcessMgr.ParamResult paramRes = SpecificSetDmrParam(dmObj, paramName, param);

            if (paramRes != ProcessMgr.ParamResult.ParamNotFound)
            {
                return paramRes;
            }

            bool paramNotFound = false;

            paramRes = ProcessMgr.ParamResult.Succeded;

            switch (paramName)
            {
                case RecordParams.SampleTypeNameHelper:
                    paramNotFound = true;
                    paramRes = ParamsChanged(true, false);
                    break;

                case RecordParams.User_Gain_Post:
                    PostGain = (double)param;
                    paramRes = ParamsChanged(true, true);
                    break;

                case RecordParams.Cine_EndProcessTime:
                    paramRes = SetParamCineStart((double)param);
                    break;

                case RecordParams.Render_NegativeOffset:
                    paramRes = SetParamCineEnd((double)param);
                    break;

                case RecordParams.HorizontalSweep:
                    paramRes = SetParamHorizontalSweep((double)param);
                    // A new sweep changes the time per column, so the live trace is restarted.
                    if (AutoIvc)
                    {
                        ResetAutoIvcTrace();
                    }

                    break;

                case RecordParams.Visible:
                    paramRes = SetParamVisible(dmObj, (bool)param);
                    break;

                case RecordParams.AutoMeasureCallback:
                    _traceDrawCallBack = (Action)param;
                    break;

                case RecordParams.Render_RespiratoryCycleUpdate:
                    // Only a different cycle length is stored, and any change restarts the trace.
                    if (Math.Abs(_respiratoryCycle - (double)param) > 0)
                    {
                        _respiratoryCycle = (double)param;
                        ResetAutoIvcTrace();
                    }
                    break;

                case RecordParams.EnableAutoMeasure:
                    AutoIvc = (bool)param;
                    break;

                default:
                    paramNotFound = true;
                    break;
            }

            if (paramNotFound)
            {
                paramRes = PassOnSetParameter(dmObj, paramName, param);
            }

            return paramRes;
        }

        /// <summary>
        /// The proxy's visible-mode flag stays on in live mode even with flow hidden.
        /// TM_ReferenceLinepos stores flow visibility, and is true when there is no flow input.
        /// </summary>
        protected override void SetStateToDataMgr()
        {
            base.SetStateToDataMgr();

            _imgLutProxy.SetParameterId(CodeCommandEnum.CDE_ParameterType_Visible_Mode,
                                          Visible[1].Current || _runMode == RunModeEnum.Live,
                                          CDE_DataType.CDE_Data_UnDefined);

            _renderCache.SetParameter(ParamCategoryEnum.Mode,
                                        RecordParams.TM_ReferenceLinepos, InputProcessCaches[1] == null || Visible[1].New);

            _renderRecord.SetParameter(ParamCategoryEnum.Graph, RecordParams.User_Gain_Post, PostGain);
            _renderCache.SetParameter(ParamCategoryEnum.Graph, RecordParams.User_Gain_Post, PostGain);

            _renderRecord.SetParameter(ParamCategoryEnum.Graph, RecordParams.Render_RespiratoryCycleUpdate, _respiratoryCycle);
            _renderCache.SetParameter(ParamCategoryEnum.Graph, RecordParams.Render_RespiratoryCycleUpdate, _respiratoryCycle);
        }

        /// <summary>
        /// Pushes the recorded state and all lookup tables, then raises RunUpdateEnter on the
        /// render cache.
        /// </summary>
        private void SetStateToDataMgr(bool displayLutChanged)
        {
            SetStateToDataMgr();
            _imgLutProxy.SetTablesToDataMgr(CDE_DataType.CDE_Data_UnDefined);
            _renderCache.Raise(UpdateIdEnum.RunUpdateEnter);
        }

        private void SwSconverterOnGraphTransformGeoInited(object sender, SconvGeoInitArgs sconvGeoInitArgs)
        {
            OnSwSconverterOnSwSconvGeoInited(sender, sconvGeoInitArgs);
        }

        /// <summary>
        /// Builds fresh transformer parameters for each segment from the current sample counts and
        /// mode.
        /// </summary>
        private void SwSconvInit(FImModesEnum mode, double dmTimeStamp)
        {
            TMTransformer.SwSconvInit(CreateMotionSwSconvParam(mode, dmTimeStamp));
        }

        private void TransferVectors(IntPtr[] tissueData, IntPtr[] flowData)
        {
            int tissueVectors = tissueData.Length;
            int tissueVectorLength = _samplesPerVectorInTissue;
            // The tissue list is resized to the vector count and sample length, then filled by the
            // subclass. Flow vectors are copied here at 2 bytes per sample.
            TissueVectors.ResizeIf(tissueVectors, tissueVectorLength);
            TransferTissueVectors(tissueData);

            int flowVectors = flowData.Length;
            int flowVectorLength = _samplesPerVectorInFlow * FlowSampleSize;
            _flowVectors.ResizeIf(flowVectors, flowVectorLength);

            if (flowVectors > 0)
            {
                for (int index = 0; index < flowVectors; ++index)
                {
                    NativeMemory.Copy(_flowVectors[index], flowData[index], flowVectorLength);
                }
            }
        }

        /// <summary>
        /// Returns false when there is no tissue input or frame, or, while flow is visible, no
        /// flow frame; drawing then skips the segment. The sample count for flow is updated
        /// only while flow is visible.
        /// </summary>
        protected virtual bool UpdateSample(double dmTimeStamp)
        {
            ProcessingCache tissueBuffer = InputProcessCaches[(int)InputEnum.TISSUE];
            if (tissueBuffer == null)
            {
                Logger.WriteLineInfo("filter:" + GetName() + " InputProcessCaches[TISSUE] is null.");
                return false;
            }

            Frame tissueFrame = tissueBuffer.GetFrame(new TimeStamp(dmTimeStamp), false);
            if (tissueFrame == null)
            {
                Logger.WriteLineInfo("filter:" + GetName() + " tissue input frame is null.");
                return false;
            }
            // These counts feed decimation, transfer and flow conversion for the same segment.
            _samplesPerVectorInTissue = tissueFrame.GridSize.Samples;

            if (InputProcessCaches[(int)InputEnum.FLOW] != null && Visible[1].Current)
            {
                Frame flowFrame = InputProcessCaches[(int)InputEnum.FLOW].GetFrame(new TimeStamp(dmTimeStamp), false);
                if (flowFrame == null)
                {
                    Logger.WriteLineInfo("filter:" + GetName() + " flow input frame is null.");
                    return false;
                }
                _samplesPerVectorInFlow = flowFrame.GridSize.Samples;
            }

            return true;
        }

        /// <summary>
        /// Each 32-bit input sample keeps its low 20 bits as an index into a table of 16-bit codes,
        /// so the table must cover every index the mask allows. vectorSize is a count of samples,
        /// not bytes.
        /// </summary>
        unsafe private void convertFlowFrame(IntPtr inputPtr, IntPtr flowCodeTable, IntPtr outputPtr, int vectorSize)
        {
            var pF = (ushort*)flowCodeTable;
            var pL = (uint*)inputPtr;
            var pPix = (ushort*)outputPtr;
            for (int j = 0; j < vectorSize; j++)
            {
                uint lEntry = *pL;
                lEntry &= 0xFFFFF;
                *pPix = *(((ushort*)pF) + lEntry);
                pL++;
                pPix++;
            }
        }

        /// <summary>
        /// Lets subclasses set the flow sample type directly, bypassing PropagateOutputSetting.
        /// </summary>
        protected void SetInputFlowSampleType(SampleTypeEnum sampleType)
        {
            _inputFlowSampleType = sampleType;
        }

        #endregion
        #region AutoIvc Measure Trace
        /// <summary>
        /// Runs the native edge measure over the drawn columns, stores the top and bottom traces
        /// and per-column vessel widths, then updates the cycle boundaries and the measure results.
        /// Any exception is logged and the trace stays as far as it got.
        /// </summary>
        private void DrawAutoIvcTrace(int startPixelPos, int endPixelPos)
        {
            try
            {
                if (_topLine.PolyLine.Length != ViewPortWidth())
                {
                    Array.Resize(ref _topLine.PolyLine, ViewPortWidth());
                }
                if (_bottomLine.PolyLine.Length != ViewPortWidth())
                {
                    Array.Resize(ref _bottomLine.PolyLine, ViewPortWidth());
                }

                if (_vesselWidth.Length != ViewPortWidth())
                {
                    // A width change invalidates the stored column indexes, so the boundaries are
                    // dropped.
                    _ctiCycleBoundaryIndex = new List<Tuple<double, int, int>>();
                    Array.Resize(ref _vesselWidth, ViewPortWidth());
                }

                int[] bottomLineIndex = new int[endPixelPos - startPixelPos];
                int[] topLineIndex = new int[endPixelPos - startPixelPos];
                int[] vesselWidth = new int[endPixelPos - startPixelPos];

                _topLine.InitPolyLine(0, -100);
                _bottomLine.InitPolyLine(0, -100);

                var win = Infrastructure.Times.CpuClock.Now;
                var switchOn = ResourceManager.GetValue("DebugLog", "AutoIvcDebug", false);

                if (!AutoMeasureMmode(BitmapInfo.BackBuffer.Start, BitmapInfo.PixelWidth, BitmapInfo.PixelHeight, startPixelPos, endPixelPos, TimePerPixel(), bottomLineIndex, topLineIndex, vesselWidth))
                {
                    Logger.ForceWriteLineIf(switchOn, "AutoIVC : AutoMeasureMmode  return false");
                }
                Logger.ForceWriteLineIf(switchOn, "AutoIVC TimeMotion Spent time is {0}", win.TotalMilliSeconds);

                _topLine.UpdateLine(startPixelPos, endPixelPos, topLineIndex);
                _bottomLine.UpdateLine(startPixelPos, endPixelPos, bottomLineIndex);

                for (int vectorIndex = startPixelPos, index = 0; index < endPixelPos - startPixelPos && vectorIndex < ViewPortWidth(); vectorIndex++, index++)
                {
                    _vesselWidth[vectorIndex] = vesselWidth[index];
                }

                // Replay rebuilds the boundaries from multiples of the cycle length, newest first.
                // Example: start 3, end 10, cycle 2 adds boundaries at 8, 6 and 4; the cycle
                // starting at 2 is skipped because it is 1 away from the start.
                if (_replayAutoIvc)
                {
                    double startTime = PixelToTime(startPixelPos);
                    double endTime = PixelToTime(endPixelPos);
                    _ctiCycleBoundaryIndex = new List<Tuple<double, int, int>>();
                    if (endTime - startTime >= _respiratoryCycle && _respiratoryCycle > 0)
                    {
                        int cycleCount = (int)Math.Truncate(endTime / _respiratoryCycle);

                        for (int index = cycleCount; index * _respiratoryCycle > startTime; index--)
                        {
                            if ((index - 1) * _respiratoryCycle >= startTime)
                            {
                                _ctiCycleBoundaryIndex.Add(new Tuple<double, int, int>((index - 1) * _respiratoryCycle, TimeToPixel((index - 1) * _respiratoryCycle), TimeToPixel(index * _respiratoryCycle)));
                            }
                            else if (Math.Abs((index - 1) * _respiratoryCycle - startTime) < 0.1)
                            {
                                _ctiCycleBoundaryIndex.Add(new Tuple<double, int, int>(startTime, 0, TimeToPixel(startTime + _respiratoryCycle)));
                            }
                        }
                    }
                    AnalyzeIvcMeasureResult();
                }
                else
                {
                    // Live mode adds one boundary per whole cycle since _lastTime. Example:
                    // _lastTime (0,0), cycle 2, end 5 adds cycles from 0 and from 2 and leaves
                    // _lastTime at 4.
                    double endTime = PixelToTime(endPixelPos);

                    if (endTime - _lastTime.Item1 >= _respiratoryCycle && _respiratoryCycle != 0)
                    {
                        double lastMRenderTime = endTime - _lastTime.Item1;

                        double cycleCount = Math.Truncate(lastMRenderTime / _respiratoryCycle);

                        for (int index = 0; index < cycleCount; index++)
                        {
                            if (TimeToPixel(_lastTime.Item1 + _respiratoryCycle) >= 0)
                            {
                                _ctiCycleBoundaryIndex.Add(new Tuple<double, int, int>(_lastTime.Item1, _lastTime.Item2, TimeToPixel(_lastTime.Item1 + _respiratoryCycle)));
                            }

                            if (TimeToPixel(_lastTime.Item1 + _respiratoryCycle) == ViewPortWidth())
                                _lastTime = new Tuple<double, int>(_lastTime.Item1 + _respiratoryCycle, 0);
                            else
                                _lastTime = new Tuple<double, int>(_lastTime.Item1 + _respiratoryCycle, TimeToPixel(_lastTime.Item1 + _respiratoryCycle));
                        }
                        // Boundaries older than one horizontal sweep are dropped, but at least one
                        // is kept.
                        while (_ctiCycleBoundaryIndex.Count > 1 && (_lastTime.Item1 - _ctiCycleBoundaryIndex.First().Item1) >= TimeMotionPixelCalculater.CurrentHorizontalSweep)
                        {
                            _ctiCycleBoundaryIndex.RemoveAt(0);
                        }
                        AnalyzeIvcMeasureResult();
                    }

                    while (_ctiCycleBoundaryIndex.Count > 1 && (endTime - _ctiCycleBoundaryIndex.First().Item1) > TimeMotionPixelCalculater.CurrentHorizontalSweep && !_replayAutoIvc)
                    {
                        _ctiCycleBoundaryIndex.RemoveAt(0);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("AutoIvc: TimeMotion GetAutoIvcTrace Error,Exception message：{0},\r\n Stack:{1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// For each boundary, finds the widest and narrowest vessel columns and their positions,
        /// scales the widths to units, and converts the cycle's start and end columns to times
        /// relative to the current sweep.
        /// </summary>
        private void AnalyzeIvcMeasureResult()
        {
            List<int> vesselWidthList = _vesselWidth.ToList();

            if (_ctiCycleBoundaryIndex.Count > 0)
            {
                if (Math.Abs(_lastAutoIvcEndTime - _ctiCycleBoundaryIndex.Last().Item1) > 0.1)
                {
                    _lastAutoIvcEndTime = _ctiCycleBoundaryIndex.Last().Item1;
                    _needUpdateAutoIvcResult = true;
                }
            }

            _autoIvcMeasureList.Clear();

            double pixelTime = TimePerPixel();
            double currentLeftTimeOnScreen = TimeMotionPixelCalculater.CurrentHorizontalSweep;

            foreach (var boundary in _ctiCycleBoundaryIndex)
            {
                int thisCycleStartIndex = boundary.Item2;
                int thisCycleEndIndex = boundary.Item3;
                // This happens before the first ivc in each replay and when the first ivc is left of view left side.
                if (thisCycleStartIndex < 0)
                    continue;

                int maxIndex = 0, maxVesselWidth = 0, minIndex = 0, minVesselWidth = 0;
                // A wrapped cycle is searched from its start column to the right edge and from
                // column 0 to its end column, and the more extreme value wins.
                if (thisCycleEndIndex - thisCycleStartIndex < 0)
                {
                    List<int> subList = vesselWidthList.GetRange(thisCycleStartIndex, ViewPortWidth() - thisCycleStartIndex);
                    if (subList.Count != 0)
                    {
                        maxVesselWidth = subList.Max();
                        minVesselWidth = subList.Min();
                        maxIndex = subList.IndexOf(maxVesselWidth);
                        maxIndex += thisCycleStartIndex;
                        minIndex = subList.IndexOf(minVesselWidth);
                        minIndex += thisCycleStartIndex;
                    }

                    List<int> subList2 = vesselWidthList.GetRange(0, thisCycleEndIndex);
                    int maxVesselWidth2 = subList2.Max();
                    int minVesselWidth2 = subList2.Min();
                    if (maxVesselWidth2 > maxVesselWidth)
                    {
                        // NOTE: If there are values of vesselWidth equals max value thus IndexOf(max) is at farther positon (later edge of ivc).
                        // Such situation exists, so reorder the ivc cycle boundary index or just fix IndexOf(max) (current code).
                        // Or algorithm DLL return index of first value which equals to max value. Currently choose the 1st one.
                        maxIndex = subList2.IndexOf(maxVesselWidth2);
                        maxVesselWidth = maxVesselWidth2;
                    }

                    if (minVesselWidth2 < minVesselWidth)
                    {
                        // NOTE: same with building max index.
                        minIndex = subList2.IndexOf(minVesselWidth2);
                        minVesselWidth = minVesselWidth2;
                    }
                }
                else
                {
                    List<int> subList = vesselWidthList.GetRange(thisCycleStartIndex, thisCycleEndIndex - thisCycleStartIndex);
                    maxVesselWidth = subList.Max();
                    minVesselWidth = subList.Min();
                    // NOTE: same with building max index.
                    maxIndex = subList.IndexOf(maxVesselWidth);
                    minIndex = subList.IndexOf(minVesselWidth);
                    minIndex += thisCycleStartIndex;
                    maxIndex += thisCycleStartIndex;
                }

                // convert pixel -> unit(px)
                double unitRatio = AutoIvcMdLineLength / ViewPortHeight();

                AutoIvcMeasureResult result = new AutoIvcMeasureResult
                {
                    Start = new DPoint(boundary.Item2 * pixelTime - currentLeftTimeOnScreen, 0),
                    End = new DPoint(boundary.Item3 * pixelTime - currentLeftTimeOnScreen, 0),
                    DMax = maxVesselWidth * unitRatio,
                    DMin = minVesselWidth * unitRatio,
                    Grade = AutoIvcMLineState,
                    DMinTopIndex = new DPoint(minIndex, 0),
                    DMinBottomIndex = new DPoint(minIndex, 0),
                    DMaxTopIndex = new DPoint(maxIndex, 0),
                    DMaxBottomIndex = new DPoint(maxIndex, 0)
                };

                _autoIvcMeasureList.Add(result);
            }
        }
        /// <summary>
        /// Clears the traces, the results, the live cycle start and the boundaries. Vessel widths
        /// and the last reported end time are kept.
        /// </summary>
        private void ResetAutoIvcTrace()
        {
            _topLine = new AutoIvcTrace();
            _bottomLine = new AutoIvcTrace();
            _autoIvcMeasureList.Clear();
            _lastTime = new Tuple<double, int>(0, 0);
            _ctiCycleBoundaryIndex.Clear();
        }

        private object GetCurrentAutoIvcTraceLine()
        {
            return GetAlsarenAutoIvcTraceEvenLine();
        }

        /// <summary>
        /// Layout: [0] holds the top and bottom lengths, [1] six times the result count, and [2]
        /// the update flag; then come the top points, the bottom points, and six entries per
        /// result. Example: width 4 with one result gives 17 entries.
        /// </summary>
        private DVector3D[] GetAlsarenAutoIvcTraceEvenLine()
        {
            if (_topLine != null && ViewPortHeight() != 0)
            {
                var topLineArray = _topLine.GetPolyLine();
                var bottomLineArray = _bottomLine.GetPolyLine();

                if (topLineArray != null && topLineArray.Length != 0)
                {
                    double pixelTime = TimePerPixel();

                    DVector3D[] phPoints = new DVector3D[topLineArray.Length * 2 + 3 + _autoIvcMeasureList.Count * 6];

                    int index = 0;
                    // first export top and bottom line lengths
                    phPoints[index] = new DVector3D(topLineArray.Length, bottomLineArray.Length);
                    // then export the number of measure result entries
                    index = 1;
                    phPoints[index] = new DVector3D(_autoIvcMeasureList.Count * 6, 0);

                    index = 2;
                    phPoints[index] = new DVector3D(_needUpdateAutoIvcResult ? 1 : 0, 0);

                    index = 3;
                    for (int topLineIndex = 0; topLineIndex < topLineArray.Length; topLineIndex++, index++)
                    {
                        phPoints[index] = PixelToLogic(topLineArray[topLineIndex], pixelTime, TimeMotionPixelCalculater.CurrentHorizontalSweep);
                    }

                    for (int bottomLineIndex = 0; bottomLineIndex < bottomLineArray.Length; bottomLineIndex++, index++)
                    {
                        phPoints[index] = PixelToLogic(bottomLineArray[bottomLineIndex], pixelTime, TimeMotionPixelCalculater.CurrentHorizontalSweep);
                    }

                    double unitRatio = AutoIvcMdLineLength / ViewPortHeight();

                    foreach (var measureResult in _autoIvcMeasureList)
                    {
                        phPoints[index] = new DVector3D(measureResult.Start.X, measureResult.Start.Y); index++;
                        phPoints[index] = new DVector3D(measureResult.End.X, measureResult.End.Y); index++;
                        phPoints[index] = new DVector3D(measureResult.DMax, measureResult.DMin); index++;
                        // The result column indexes the top and bottom traces directly, so each
                        // index must lie within the viewport width.
                        phPoints[index] = new DVector3D(measureResult.DMinTopIndex.X * pixelTime - TimeMotionPixelCalculater.CurrentHorizontalSweep, topLineArray[(int)measureResult.DMinTopIndex.X].Y * unitRatio, bottomLineArray[(int)measureResult.DMinTopIndex.X].Y * unitRatio); index++;
                        phPoints[index] = new DVector3D(measureResult.DMaxTopIndex.X * pixelTime - TimeMotionPixelCalculater.CurrentHorizontalSweep, topLineArray[(int)measureResult.DMaxTopIndex.X].Y * unitRatio, bottomLineArray[(int)measureResult.DMaxTopIndex.X].Y * unitRatio); index++;
                        phPoints[index] = new DVector3D(measureResult.Grade, 0); index++;
                    }

                    return phPoints;
                }
            }

            return null;
        }

        /// <summary>
        /// Converts a trace point: column × time per pixel minus the sweep, and row × line length ÷
        /// height. Example: 0.01 per pixel, sweep 5, column 200 gives −3; length 20 and height 400
        /// turn row 100 into 5.
        /// </summary>
        private DVector3D PixelToLogic(IVector3D pixel, double timePerPixel, double horizontalSweep)
        {
            var x = pixel.X * timePerPixel - horizontalSweep;
            var unitRatio = AutoIvcMdLineLength / ViewPortHeight();
            var y = unitRatio * pixel.Y;
            return new DVector3D(x, y);
        }
        #endregion
        #endregion Core Functionality
    }
}
