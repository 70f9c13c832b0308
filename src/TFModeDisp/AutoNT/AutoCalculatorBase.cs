/*
 * Keeps a registry of automatic measurement calculators, keyed by RecordParams id and built once
 * by the static constructor from product configuration flags. A caller looks up a calculator and
 * calls Calculate with a double[] of parameters, mostly viewport-normalized coordinates. The 2D
 * overload first scan-converts the current view into a zeroed 8-bit gray buffer under a
 * caller-supplied lock. The 3D overload passes a caller-owned bitmap straight through. Each
 * subclass's OnCalculate scales coordinates to pixels, calls an AutoMeasureDLLProxy routine with
 * preallocated native buffers, and flattens the output into counts, values and points divided back
 * by the viewport size. Some calculators hold static native module pointers that their InitLib
 * must create first, and the follicle calculators keep a native handle between a reset call and
 * later edit calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using VSP.VideoStatus.Inspector;
using System.IO;
using Alsaren.Infrastructure.Utilities;
using Alsaren.Infrastructure.Enums;
using Alsaren.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT
{
    /// <summary>
    /// Abstract base and registry in one type. Its only constructor is private, so only the nested
    /// classes below can derive from it. The RecordParams id passed to that constructor is the key
    /// under which the instance is found in Calculators.
    /// </summary>
    internal abstract class AutoCalculatorBase : INamedObject<RecordParams>
    {
        /// <summary>
        /// Also read by AICalculator and its subclasses to choose flip handling and which part of
        /// the native result to log.
        /// </summary>
        private readonly RecordParams _calculatorId;

        private readonly bool needDump = false;

        /// <summary>
        /// Assigned only by the static constructor. When the SupportAutoAlgorithms flag is not 1,
        /// no calculators are added to it, so every lookup by id finds nothing.
        /// </summary>
        public static INamedList<RecordParams, AutoCalculatorBase> Calculators { get; private set; }

        /// <summary>
        /// Explicit implementation, so the id is visible only through INamedObject, which is how
        /// the named list keys its entries.
        /// </summary>
        RecordParams INamedObject<RecordParams>.Name
        {
            get
            {
                return _calculatorId;
            }
        }

        /// <summary>
        /// Private, so outside code can neither create nor derive calculators; all instances come
        /// from the static constructor.
        /// </summary>
        private AutoCalculatorBase(RecordParams calculatorId)
        {
            _calculatorId = calculatorId;
        }

        /// <summary>
        /// Runs once, before Calculators is first read. Native libraries that a calculator relies
        /// on are initialised here, before or right after that calculator is added. AI calculator
        /// constructors set their license paths before AICalculator.InitLib creates the shared
        /// module manager.
        /// </summary>
        static AutoCalculatorBase()
        {
            var calculators = new NamedList<RecordParams, AutoCalculatorBase>(null, 4);
            // Master switch with default 0. Unless it reads 1, none of the optional flags below
            // are checked either.
            if (ResourceManager.GetValue<int>("Product-GeneralSpecification", "SupportAutoAlgorithms", 0) == 1)
            {
                // Fixed set of calculators. AM_MEASURE_NT and AM_MEASURE_IT share
                // AutoNTCalculator, and seven ids share AutoOBCalculator, whose constructor throws
                // for any other id.
                calculators.AddRange(new AutoCalculatorBase[]
                {
                    new AutoLevatorHiatusCalculator(),
                    new AutoIMTCalculator(),
                    new AutoNTCalculator(RecordParams.AM_MEASURE_NT),
                    new AutoNTCalculator(RecordParams.AM_MEASURE_IT),
                    new AutoOBCalculator(RecordParams.AM_MEASURE_HC),
                    new AutoOBCalculator(RecordParams.AM_MEASURE_BPD),
                    new AutoOBCalculator(RecordParams.AM_MEASURE_OFD),
                    new AutoOBCalculator(RecordParams.AM_MEASURE_FL),
                    new AutoOBCalculator(RecordParams.AM_MEASURE_AC),
                    new AutoOBCalculator(RecordParams.AM_MEASURE_BLADDER),
                    new AutoImageCalculator(RecordParams.AM_MEASURE_IMAGE),
                    new AutoOBCalculator(RecordParams.AM_MEASURE_HL),
                    new AutoEFCalculator(),
                    new AutoFollicleCalculator(),
                    new AutoVesselDiamCalculator()
                });

                if (ResourceManager.GetValue<int>("Product-OptionalFeatures", "AutoEn", 0) == 1)
                {
                    // Creates the static endo module pointer before the instance is added;
                    // AutoEnCalculator's OnCalculate passes that pointer to its native routine
                    // without checking it.
                    AutoEnCalculator.InitLib();
                    calculators.Add(new AutoEnCalculator(RecordParams.AM_MEASURE_EN));
                }

                // Set by any of the AI flags below, so the one shared AI module manager is created
                // at most once, and only when at least one AI calculator exists.
                var needInitAiLib = false;
                if (ResourceManager.GetValue<int>("Product-OptionalFeatures", "OB AIMeasure", 0) == 1)
                {
                    needInitAiLib = true;
                    calculators.Add(new AIOBCalculator(RecordParams.AI_MEASURE_OB));
                }
                if (ResourceManager.GetValue<int>("Product-OptionalFeatures", "DDH AIMeasure", 0) == 1)
                {
                    needInitAiLib = true;
                    calculators.Add(new AIDDHCalculator(RecordParams.AI_MEASURE_DDH));
                }
                if (ResourceManager.GetValue<int>("Product-OptionalFeatures", "Follicle AIMeasure", 0) == 1)
                {
                    needInitAiLib = true;
                    calculators.Add(new AIFollicleCalculator(RecordParams.AI_MEASURE_FOLLICLE));
                }
                if (ResourceManager.GetValue<int>("Product-OptionalFeatures", "VAS AIMeasure", 0) == 1)
                {
                    needInitAiLib = true;
                    calculators.Add(new AIVASCalculator(RecordParams.AI_MEASURE_VAS));
                }
                if (ResourceManager.GetValue<int>("Product-OptionalFeatures", "LEVA AIMeasure", 0) == 1)
                {
                    needInitAiLib = true;
                    calculators.Add(new AILEVACalculator(RecordParams.AI_MEASURE_LEVA));
                }
                // The AI calculators above were all constructed first, so their SetLicensePath
                // calls happen before the manager exists.
                if (needInitAiLib)
                {
                    AICalculator.InitLib();
                }

                // Unlike the optional calculators, the uterine library is initialised and its
                // calculator added whenever the master switch is on.
                AutoUterineCalculator.InitLib();
                calculators.Add(new AutoUterineCalculator(RecordParams.AM_MEASURE_UTERINE));
            }
            // Published after all adds, so readers never see a partly filled list from this
            // constructor.
            Calculators = calculators;
        }

        /// <summary>
        /// Subclass hook. It gets scaled pixel-space inputs and returns a flattened result, usually
        /// a double[], or null when the native routine reports failure. The 2D path disposes
        /// grayBitmapData right after this returns, so an override must not keep it.
        /// </summary>
        protected abstract object OnCalculate(double[] inputParameters,
                                              IntRect viewPort,
                                              float depth,
                                              float pixPerM,
                                              NativeArray grayBitmapData,
                                              IntSize imageSize,
                                              bool upDown,
                                              bool leftRight);

        /// <summary>
        /// 2D entry point. Converts the current view into a gray image, derives pixel density and
        /// depth from it, and stores the subclass result in returnValue. returnValue keeps the
        /// caller's value on every early return and whenever scan conversion fails.
        /// </summary>
        public void Calculate(object placement, AutoCalculatorParam paramter, ref object returnValue, object scanConvertLock)
        {
            // A null placement passes through as null and is rejected below. A non-null placement
            // of any other type makes the cast throw InvalidCastException.
            var inputParameters = (double[])placement;
            if (inputParameters == null || inputParameters.Length < 1 || paramter == null)
            {
                return;
            }

            // An empty viewport leaves nothing to scan-convert and would divide by zero when
            // coordinates are normalized, so the call returns early.
            var viewPort = paramter.SwGraphTransformer.ViewPort;
            if (viewPort.IsEmpty)
            {
                return;
            }

            // Slot 0 is the physical height that the viewport's pixel height spans. Example: 600
            // px over 0.12 gives 5000 pixels per metre. A zero height gives an infinite density
            // rather than an exception, because this is double division.
            var physicalHeight = inputParameters[0];
            var pixPerM = (float)(viewPort.Height / physicalHeight);
            // Depth span passed to subclasses, which copy it into CScanInfo.depth.
            var depth = (float)(paramter.DepthEnd - paramter.DepthStart);
            // The buffer width comes from GetDisplaySpace for Gray8 and can differ from
            // viewPort.Width. Calculators receive it as imageSize.Width for the native call, but
            // they normalize coordinates by viewPort.Width.
            var imageSize = new IntSize
            {
                Height = viewPort.Height,
                Width = DisplaySetting.GetDisplaySpace(BfColorFormat.Gray8, viewPort.Width)
            };

            // Width × height bytes, one per gray pixel, freed when the using block ends.
            using (var grayBitmapData = new NativeArray(imageSize.Width * imageSize.Height))
            {
                // Zeroed first, so any part the transform does not write reads as black instead of
                // leftover memory.
                NativeMemory.MemZero(grayBitmapData.Start, grayBitmapData.Length);
                var dirtyRect = viewPort;
                // Moves the rectangle to the buffer origin. Example: viewport (100, 50, 640, 480)
                // becomes (0, 0, 640, 480), because the destination buffer holds only the
                // viewport.
                dirtyRect.Offset(-viewPort.Left, -viewPort.Top);
                Logger.WriteLineInfo("AutoCalculatorBase:Calculate, dirtyRect={0}, ", dirtyRect.ToString());
                ProcessMgr.RunResult runResult;
                // Serialises use of the shared graph transformer with other scan-conversion users.
                // A null lock object makes lock throw ArgumentNullException.
                lock (scanConvertLock)
                {
                    runResult = paramter.SwGraphTransformer.SwSconv2DPureGraphTransform(paramter.GraphTransformParam, grayBitmapData, dirtyRect);
                }

                // Only a successful transform reaches OnCalculate; otherwise returnValue keeps
                // whatever the caller passed in.
                if (ProcessMgr.ResultCheck.SUCCEEDED(runResult))
                {
                    // The mismatch is only logged, and OnCalculate still runs on the buffer.
                    if (grayBitmapData.Length < imageSize.Height * imageSize.Width)
                    {
                        Logger.WriteLineError("grayBitmapData.Length is less than imageSize Length");
                    }
                    returnValue = OnCalculate(inputParameters, viewPort, depth, pixPerM, grayBitmapData, imageSize, paramter.IsFlipVertical, paramter.IsFlipHorizontal);
                }
            }
        }

        /// <summary>
        /// 3D entry point. There is no scan conversion, lock or flip: the caller's bitmap and pixel
        /// density are used as given, and depth is 0. At least 12 parameters are required, more
        /// than the 2D path's 1.
        /// </summary>
        public void Calculate(object placement, AutoCalc3DParam parameter, ref object returnValue)
        {
            var inputParameters = (double[])placement;
            if (inputParameters == null || inputParameters.Length < 12 || parameter == null)
            {
                return;
            }

            // The viewport is the whole bitmap at the origin, so normalized coordinates scale by
            // the bitmap size.
            var viewPort = new IntRect(0, 0, parameter.BitmapSize.Width, parameter.BitmapSize.Height);
            returnValue = OnCalculate(inputParameters, viewPort, 0f, parameter.PixelPerM, parameter.BitmapData, parameter.BitmapSize, false, false);
        }

        /// <summary>
        /// Flattens native output into the layout the callers read: [valueCount, values…,
        /// geometryCount, then per geometry: pointCount, type, x/width, y/height…]. Example: 1
        /// value 4.2 and one 2-point line in a 640×480 view give [1, 4.2, 1, 2, type, x1/640,
        /// y1/480, x2/640, y2/480].
        /// </summary>
        private static double[] FormatResult(IntRect viewPort, int calcValueCount, float[] calcValues, int geometryCount, Geometries geometries)
        {
            var result = new List<double> { calcValueCount };
            // When calcValues is missing or shorter than calcValueCount, no values follow even
            // though the count is still written.
            if (calcValueCount > 0 && calcValues != null && calcValues.Length != 0 && calcValues.Length >= calcValueCount)
            {
                for (var i = 0; i < calcValueCount; i++)
                {
                    result.Add(calcValues[i]);
                }
            }

            result.Add(geometryCount);
            // If geometries is null, the null-conditional makes the comparison false, so only the
            // count is written and no geometry blocks follow.
            if (geometries?.InnerArray.Length >= geometryCount)
            {
                for (var i = 0; i < geometryCount; i++)
                {
                    result.Add(geometries[i].PointCount);
                    result.Add((int)geometries[i].GeometryType);
                    // Length() divided by 4 gives the float count handed to the accessor. The loop
                    // then reads those floats as x,y pairs, two per step.
                    var points = new FloatAccessor(geometries[i].GeometryPoint, geometries[i].Length() / 4);
                    // Example: a Length() of 32 gives 8 floats, so j takes 0, 2, 4 and 6, which is
                    // four points.
                    for (var j = 0; j < geometries[i].Length() / 4; j += 2)
                    {
                        result.Add(points[j] / viewPort.Width);
                        result.Add(points[j + 1] / viewPort.Height);
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Same layout as the Geometries overload, but built from managed point lists, which
        /// calculators that get only a few points back from native code can fill directly.
        /// </summary>
        private static double[] FormatResult(IntRect viewPort, int calcValueCount, float[] calcValues, params AutoMeasureGeometry[] geometries)
        {
            var result = new List<double> { calcValueCount };
            if (calcValueCount > 0 && calcValues != null && calcValues.Length != 0 && calcValues.Length >= calcValueCount)
            {
                for (var i = 0; i < calcValueCount; i++)
                {
                    result.Add(calcValues[i]);
                }
            }

            // No geometries means a single 0 geometry count, so readers still find the field they
            // expect.
            if (geometries == null || geometries.Length == 0)
            {
                result.Add(0);
                return result.ToArray();
            }

            result.Add(geometries.Length);
            foreach (var geometry in geometries)
            {
                // Entries without points write no block of their own.
                if (geometry.PointsCount > 0)
                {
                    result.Add(geometry.PointsCount);
                    result.Add((int)geometry.GeometryType);
                    foreach (var point in geometry.Points)
                    {
                        result.Add(point.X / viewPort.Width);
                        result.Add(point.Y / viewPort.Height);
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Managed holder for one geometry. It copies the caller's list into an array, so later
        /// changes to that list do not affect it.
        /// </summary>
        private class AutoMeasureGeometry
        {
            public AutoMeasureDLLProxy.FPoint[] Points { get; private set; }

            public AutoMeasureDLLProxy.GeometryType GeometryType { get; private set; }

            /// <summary>
            /// A null list passed to the constructor leaves Points null, which reads as a count of
            /// 0.
            /// </summary>
            public int PointsCount { get => this.Points != null ? this.Points.Length : 0; }

            public AutoMeasureGeometry(AutoMeasureDLLProxy.GeometryType geometryType, List<AutoMeasureDLLProxy.FPoint> points)
            {
                GeometryType = geometryType;

                if (points != null)
                {
                    Points = points.ToArray();
                }
            }
        }

        /// <summary>
        /// Fixed number of native Geometry structs, each backed by its own zeroed native point
        /// buffer, that native routines fill through InnerArray. Dispose frees those buffers, after
        /// which the structs still hold their old pointers and must not be used.
        /// </summary>
        public class Geometries : IDisposable
        {
            /// <summary>
            /// Point capacity of each geometry, passed to Init and multiplied by the FPoint size to
            /// get each buffer's byte length.
            /// </summary>
            private const int geometryPointSize = 4 * 3600 * 81;
            /// <summary>
            /// Each struct records its own buffer pointer and capacity, set in the constructor.
            /// </summary>
            private readonly AutoMeasureDLLProxy.Geometry[] _geometrys;
            /// <summary>
            /// Owns the memory the structs point into. It is kept here only so Dispose can free it.
            /// </summary>
            private readonly NativeArray[] _nativeArrays;

            public AutoMeasureDLLProxy.Geometry this[int index]
            {
                get
                {
                    return _geometrys[index];
                }
            }

            public AutoMeasureDLLProxy.Geometry[] InnerArray => _geometrys;

            /// <summary>
            /// Defaults to 10 slots, and a negative count gives none. Every slot gets a
            /// full-capacity buffer, so each instance allocates that much memory until it is
            /// disposed.
            /// </summary>
            public Geometries(int count = 10)
            {
                _geometrys = new AutoMeasureDLLProxy.Geometry[Math.Max(0, count)];
                _nativeArrays = new NativeArray[_geometrys.Length];
                // Bytes per geometry: the marshalled FPoint size times the point capacity.
                var geoPointSize = Marshal.SizeOf(typeof(AutoMeasureDLLProxy.FPoint)) * geometryPointSize;

                for (var i = 0; i < _geometrys.Length; i++)
                {
                    var nativeArray = new NativeArray(geoPointSize);
                    NativeMemory.MemZero(nativeArray.Start, nativeArray.Length);
                    _nativeArrays[i] = nativeArray;
                    // Indexing an array of structs gives the element itself, so Init changes the
                    // stored struct and not a copy.
                    _geometrys[i].Init(geometryPointSize, nativeArray.Start);
                }
            }

            /// <summary>
            /// Fills one slot from managed points before a native import. geometryIndex must be
            /// below the slot count given to the constructor, or the array access throws. The
            /// points must fit within the slot's capacity.
            /// </summary>
            public unsafe void InitGeometry(AutoMeasureDLLProxy.FPoint[] points, int geometryIndex, AutoMeasureDLLProxy.GeometryType geometryType, int pointCount)
            {
                _geometrys[geometryIndex].GeometryType = geometryType;
                _geometrys[geometryIndex].PointCount = pointCount;
                // Pins the managed array so its address stays fixed while NativeMemory.Copy reads
                // from it.
                fixed (AutoMeasureDLLProxy.FPoint* pointsPtr = points)
                {
                    NativeMemory.Copy(_geometrys[geometryIndex].GeometryPoint, (IntPtr)pointsPtr, points.Length * Marshal.SizeOf(typeof(AutoMeasureDLLProxy.FPoint)));
                }
            }

            #region Implementation of IDisposable

            /// <summary>
            /// Frees every slot's buffer. Native calls must have finished and their results been
            /// read before this.
            /// </summary>
            public void Dispose()
            {
                foreach (var nativeArray in _nativeArrays)
                {
                    nativeArray.Dispose();
                }
            }

            #endregion
        }

        /// <summary>
        /// Native float buffer of count entries (default 20, negatives clamp to 0), zeroed on
        /// creation. Native routines write values through Start, and the indexer reads them back as
        /// floats.
        /// </summary>
        private class CalcValues : IDisposable
        {
            private readonly int _count;
            private NativeArray _nativeArray;
            private FloatAccessor _accessor;

            public float this[int index]
            {
                get
                {
                    return _accessor[index];
                }
            }

            public IntPtr Start => _nativeArray.Start;

            /// <summary>
            /// The accessor covers exactly count floats, so indexing past count goes beyond the
            /// buffer.
            /// </summary>
            public CalcValues(int count = 20)
            {
                _count = Math.Max(0, count);
                _nativeArray = new NativeArray(sizeof(float) * _count);
                NativeMemory.MemZero(_nativeArray.Start, _nativeArray.Length);
                _accessor = new FloatAccessor(_nativeArray.Start, _count);
            }

            #region Implementation of IDisposable

            public void Dispose()
            {
                _nativeArray.Dispose();
            }

            #endregion
        }


        /// <summary>
        /// Trace-line calculator. Its protected constructor and IMTTraceLine let AutoNTCalculator
        /// reuse the buffers under other ids.
        /// </summary>
        private class AutoIMTCalculator : AutoCalculatorBase
        {
            /// <summary>
            /// Lets derived calculators register under their own ids.
            /// </summary>
            protected AutoIMTCalculator(RecordParams calculatorId) : base(calculatorId)
            {
            }

            public AutoIMTCalculator() : base(RecordParams.AM_MEASURE_IMT)
            {
            }

            /// <summary>
            /// Reads [2] as a distance scaled by pixPerM, [3..6] as normalized ROI corners, [7]
            /// &gt; 0 to trace two lines, and [8] &gt; 0 to pick the RealTime native routines. The
            /// result is a DVector3D[] from the trace lines, or null when the native routine does
            /// not return 1.
            /// </summary>
            protected override object OnCalculate(double[] inputParamters,
                                                  IntRect viewPort,
                                                  float depth,
                                                  float pixPerM,
                                                  NativeArray grayBitmapData,
                                                  IntSize imageSize,
                                                  bool updown,
                                                  bool leftright)
            {
                object returnValue = null;
                // Example: 0.001 × 5000 pixels per metre gives 5, and the cast truncates any
                // fraction.
                var biasLine = (int)(inputParamters[2] * pixPerM);
                // Example: 0.25 × a 640-pixel-wide viewport gives 160.
                var startX = (int)(inputParamters[3] * viewPort.Width);
                var startY = (int)(inputParamters[4] * viewPort.Height);
                var endX = (int)(inputParamters[5] * viewPort.Width);
                var endY = (int)(inputParamters[6] * viewPort.Height);
                // Any value above zero counts as set; 0 and negative values do not.
                var isAutoIMTRoi = inputParamters[7] > 0;
                var isMeasureBilateral = inputParamters[8] > 0;
                // Built from the two corners as origin plus width and height, so the ROI width is
                // also the trace lines' column count.
                var roiRect = new IntRect(startX, startY, endX - startX, endY - startY);

                if (isAutoIMTRoi)
                {
                    // Two trace lines sized to the ROI width: the native routine fills the second
                    // one through the parameters that follow ReliabilityRate.
                    using (var traceLine = new IMTTraceLine(roiRect.Width, viewPort.Height))
                    using (var traceLineFront = new IMTTraceLine(roiRect.Width, viewPort.Height))
                    {
                        var result = 0;
                        // Flag [8] only chooses between the RealTime routine and the other one;
                        // both take the same buffers in the same order.
                        if (isMeasureBilateral)
                        {
                            result = AutoMeasureDLLProxy.PIA_AutoMeasureIMTBilateralRealTime(grayBitmapData.Start,
                                                                                             imageSize,
                                                                                             roiRect,
                                                                                             biasLine,
                                                                                             pixPerM,
                                                                                             traceLine.RoiWidth,
                                                                                             traceLine.Intima,
                                                                                             traceLine.Wall,
                                                                                             traceLine.Thickness,
                                                                                             ref traceLine.ReliabilityRate,
                                                                                             traceLineFront.Intima,
                                                                                             traceLineFront.Wall,
                                                                                             traceLineFront.Thickness,
                                                                                             ref traceLineFront.ReliabilityRate);
                        }
                        else
                        {
                            result = AutoMeasureDLLProxy.PIA_AutoMeasureIMTbilateral(grayBitmapData.Start,
                                                                                     imageSize,
                                                                                     roiRect,
                                                                                     biasLine,
                                                                                     pixPerM,
                                                                                     traceLine.RoiWidth,
                                                                                     traceLine.Intima,
                                                                                     traceLine.Wall,
                                                                                     traceLine.Thickness,
                                                                                     ref traceLine.ReliabilityRate,
                                                                                     traceLineFront.Intima,
                                                                                     traceLineFront.Wall,
                                                                                     traceLineFront.Thickness,
                                                                                     ref traceLineFront.ReliabilityRate);
                        }
                        // Only a return of 1 counts as success; any other value leaves the result
                        // null.
                        if (result == 1)
                        {
                            var traceLinePoints = traceLine.FormateValue();
                            var traceLineFrontPoints = traceLineFront.FormateValue();
                            // Each FormateValue array is [header, (width, 0, rate), columns…],
                            // which is RoiWidth + 2 entries. The merge keeps a single new header
                            // (2, 0, 0) and drops each line's own header. Example: width 100 gives
                            // two 102-entry arrays and 102 + 102 + 1 − 2 = 203 entries.
                            var values = new DVector3D[traceLinePoints.Length + traceLineFrontPoints.Length + 1 - 2];
                            values[0] = new DVector3D(2, 0, 0);
                            // With width 100 this fills entries 1–101 from the first trace line,
                            // starting at its rate entry.
                            Array.Copy(traceLinePoints, 1, values, 1, traceLinePoints.Length - 1);
                            // The second line goes right after, at entries 102–202 for width 100.
                            Array.Copy(traceLineFrontPoints, 1, values, traceLinePoints.Length, traceLineFrontPoints.Length - 1);
                            returnValue = values;
                        }
                    }
                }
                else
                {
                    // Single-line mode: the only output is the FormateValue layout of one trace
                    // line.
                    using (var traceLine = new IMTTraceLine(roiRect.Width, viewPort.Height))
                    {
                        var result = 0;
                        if (isMeasureBilateral)
                        {
                            result = AutoMeasureDLLProxy.PIA_AutoMeasureIMTRealTime(grayBitmapData.Start,
                                                                                    imageSize,
                                                                                    roiRect,
                                                                                    biasLine,
                                                                                    pixPerM,
                                                                                    traceLine.Intima,
                                                                                    traceLine.Wall,
                                                                                    traceLine.Thickness,
                                                                                    traceLine.RoiWidth,
                                                                                    ref traceLine.ReliabilityRate);
                        }
                        else
                        {
                            result = AutoMeasureDLLProxy.PIA_AutoMeasureIMT(grayBitmapData.Start,
                                                                            imageSize,
                                                                            roiRect,
                                                                            biasLine,
                                                                            pixPerM,
                                                                            traceLine.Intima,
                                                                            traceLine.Wall,
                                                                            traceLine.Thickness,
                                                                            traceLine.RoiWidth,
                                                                            ref traceLine.ReliabilityRate);
                        }
                        if (result == 1)
                        {
                            returnValue = traceLine.FormateValue();
                        }
                    }
                }

                return returnValue;
            }

            /// <summary>
            /// Debugging aid. It paints a size-byte buffer with 255 at each column's intima row and
            /// 128 at its wall row, offsetting columns by left and skipping rows marked -1, then
            /// writes the buffer to a file.
            /// </summary>
            protected static void DumpAutoNtCalculateResult(int size, int roiWidth, NativeArray vIntima, NativeArray vWall, double left, IntSize imageSize)
            {
                using (var autoNTResultDatas = new NativeArray(size))
                {
                    for (var i = 0; i < roiWidth; i++)
                    {
                        var intimany = vIntima[i];
                        var wallny = vWall[i];
                        var realI = i + (int)left;
                        if (intimany != -1)
                        {
                            autoNTResultDatas[intimany * imageSize.Width + realI] = (byte)255;
                        }
                        if (wallny != -1)
                        {
                            autoNTResultDatas[wallny * imageSize.Width + realI] = (byte)128;
                        }
                    }
                    DumpGraphTransformedData("E://result.dat", autoNTResultDatas);
                }
            }

            /// <summary>
            /// Copies the native bytes into a managed array one at a time and writes them as a
            /// whole. FileMode.Create replaces any existing file.
            /// </summary>
            private static void DumpGraphTransformedData(string fileName, NativeArray bitmapData)
            {
                using (var fileStream = new AlsarenFileStream(fileName, FileMode.Create))
                using (var writer = new BinaryWriter(fileStream))
                {
                    var data = new byte[bitmapData.Length];
                    for (var i = 0; i < bitmapData.Length; i++)
                    {
                        data[i] = bitmapData[i];
                    }
                    writer.Write(data);
                }
            }

            /// <summary>
            /// Owns the native output buffers for one trace: a short per ROI column for intima and
            /// for wall, and a float per column for thickness. ReliabilityRate receives the native
            /// rate by reference.
            /// </summary>
            protected class IMTTraceLine : IDisposable
            {
                public int RoiWidth => _roiWidth;
                private readonly int _roiWidth;

                private readonly int _viewPortHeight;
                private NativeArray _intima;
                private NativeArray _wall;
                private NativeArray _thickness;
                private ShortAccessor _intimaAccessor;
                private ShortAccessor _wallAccessor;
                private FloatAccessor _thicknessAccessor;
                public IntPtr Intima { get { return _intima.Start; } }
                public IntPtr Wall { get { return _wall.Start; } }
                public IntPtr Thickness { get { return _thickness.Start; } }
                /// <summary>
                /// A field and not a property, because the native calls take it with ref, which
                /// needs a variable.
                /// </summary>
                public float ReliabilityRate = 0;

                /// <summary>
                /// Byte sizes follow the element types: 2 × width for shorts and 4 × width for
                /// floats. Example: width 100 gives 200, 200 and 400 bytes.
                /// </summary>
                public IMTTraceLine(int roiWidth, int viewPortHeight)
                {
                    _roiWidth = roiWidth;
                    _viewPortHeight = viewPortHeight;
                    // All three buffers are zeroed below, so columns the native routine does not
                    // write read as 0, not as -1.
                    _intima = new NativeArray(2 * _roiWidth);
                    _wall = new NativeArray(2 * _roiWidth);
                    _thickness = new NativeArray(4 * _roiWidth);
                    _intimaAccessor = new ShortAccessor(_intima.Start, _roiWidth);
                    _wallAccessor = new ShortAccessor(_wall.Start, _roiWidth);
                    _thicknessAccessor = new FloatAccessor(_thickness.Start, _roiWidth);
                    NativeMemory.MemZero(_intima.Start, _intima.Length);
                    NativeMemory.MemZero(_wall.Start, _wall.Length);
                    NativeMemory.MemZero(_thickness.Start, _thickness.Length);
                }

                /// <summary>
                /// Turns one column into a DVector3D of intima row, wall row and thickness. Rows
                /// are divided by the viewport height: 240 of 480 gives 0.5. Thickness is passed
                /// through unscaled. A -1 in any field stays -1.
                /// </summary>
                protected DVector3D this[int index]
                {
                    get
                    {
                        var intima = _intimaAccessor[index];
                        var wall = _wallAccessor[index];
                        var thickness = _thicknessAccessor[index];
                        double intimaNormalized = -1;
                        double wallNormalized = -1;
                        double thicknessNormalized = -1;
                        // -1 marks a column with no intima found; it is not normalized, so readers
                        // can still detect it.
                        if (intima != -1)
                        {
                            intimaNormalized = Convert.ToDouble(intima) / _viewPortHeight;
                        }
                        if (wall != -1)
                        {
                            wallNormalized = Convert.ToDouble(wall) / _viewPortHeight;
                        }
                        // Thickness is a float, so it is compared with -1 using a 1e-6 tolerance
                        // rather than by equality.
                        if (!NumericTools.AlmostEquals(thickness, -1, 1e-06f))
                        {
                            thicknessNormalized = Convert.ToDouble(thickness);
                        }

                        return new DVector3D(intimaNormalized, wallNormalized, thicknessNormalized);
                    }
                }


                #region Implementation of IDisposable

                public void Dispose()
                {
                    _intima.Dispose();
                    _wall.Dispose();
                    _thickness.Dispose();
                }

                #endregion

                /// <summary>
                /// Public entry that defers to the overridable layout, so NTTraceLine can change
                /// the header rows.
                /// </summary>
                public DVector3D[] FormateValue()
                {
                    return OnFormateValue();
                }

                /// <summary>
                /// Layout: [0] = (1, 0, 0), [1] = (RoiWidth, 0, ReliabilityRate), then one entry
                /// per column from the indexer. Example: width 3 gives 5 entries.
                /// </summary>
                protected virtual DVector3D[] OnFormateValue()
                {
                    var originalValueCount = 1; var resultValue = new DVector3D[RoiWidth + 2];
                    resultValue[0] = new DVector3D(originalValueCount, 0, 0);
                    resultValue[1] = new DVector3D(RoiWidth, 0, ReliabilityRate);
                    for (int i = 0; i < RoiWidth; i++)
                    {
                        resultValue[i + 2] = this[i];
                    }
                    return resultValue;
                }
            }
        }

        /// <summary>
        /// Reuses the trace-line buffers with a different native signature. The routine is picked
        /// by id, and only AM_MEASURE_NT and AM_MEASURE_IT map to one, which are the two ids the
        /// registry creates.
        /// </summary>
        private class AutoNTCalculator : AutoIMTCalculator
        {
            private readonly Calculator _calculator;
            /// <summary>
            /// Any other id leaves _calculator unassigned.
            /// </summary>
            public AutoNTCalculator(RecordParams calculatorId = RecordParams.AM_MEASURE_NT) : base(calculatorId)
            {
                if (calculatorId == RecordParams.AM_MEASURE_NT)
                {
                    _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureNT;
                }
                else if (calculatorId == RecordParams.AM_MEASURE_IT)
                {
                    _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureIT;
                }
            }

            /// <summary>
            /// Parameter layout differs from the base: [2..5] are the normalized ROI corners, with
            /// no distance or mode flags. The result is the NTTraceLine layout, or null unless the
            /// routine returns 1.
            /// </summary>
            protected override object OnCalculate(double[] inputParamters, IntRect viewPort, float depth, float pixPerM, NativeArray grayBitmapData, IntSize imageSize, bool updown, bool leftright)
            {
                object returnValue = null;
                // Example: 0.1 × a 640-pixel width gives a start column of 64.
                var startX = (int)(inputParamters[2] * viewPort.Width);
                var startY = (int)(inputParamters[3] * viewPort.Height);
                var endX = (int)(inputParamters[4] * viewPort.Width);
                var endY = (int)(inputParamters[5] * viewPort.Height);
                var roiRect = new IntRect(startX, startY, endX - startX, endY - startY);
                using (var traceLine = new NTTraceLine(roiRect.Width, viewPort.Height))
                {
                    var result = 0;
                    // Besides the buffers, the routine returns the reliability rate, a maximum
                    // thickness and two points through ref fields of the trace line.
                    result = _calculator(grayBitmapData.Start,
                                         imageSize,
                                         roiRect,
                                         pixPerM,
                                         traceLine.Intima,
                                         traceLine.Wall,
                                         traceLine.Thickness,
                                         traceLine.RoiWidth,
                                         ref traceLine.ReliabilityRate,
                                         ref traceLine.MathThickness,
                                         ref traceLine.MaxThicknessP1,
                                         ref traceLine.MaxThicknessP2);
                    if (result == 1)
                    {
                        returnValue = traceLine.FormateValue();
                    }
                }
                return returnValue;
            }

            /// <summary>
            /// Adds fields for the extra ref outputs of the NT and IT routines and puts them in the
            /// header rows.
            /// </summary>
            private class NTTraceLine : IMTTraceLine
            {
                public float MathThickness = 0;
                public AutoMeasureDLLProxy.FPoint MaxThicknessP1;
                public AutoMeasureDLLProxy.FPoint MaxThicknessP2;
                public NTTraceLine(int roiWidth, int viewPortHeight) : base(roiWidth, viewPortHeight)
                {
                    MaxThicknessP1 = new AutoMeasureDLLProxy.FPoint();
                    MaxThicknessP2 = new AutoMeasureDLLProxy.FPoint();
                }

                /// <summary>
                /// Layout: [0] = (RoiWidth, 0, ReliabilityRate), [1] carries MaxThicknessP1's X and
                /// MathThickness, then one entry per column. Example: width 3 gives 5 entries.
                /// </summary>
                protected override DVector3D[] OnFormateValue()
                {
                    var returnValue = new DVector3D[this.RoiWidth + 2];
                    returnValue[0] = new DVector3D(this.RoiWidth, 0, this.ReliabilityRate);
                    returnValue[1] = new DVector3D(MaxThicknessP1.X, MaxThicknessP1.X, this.MathThickness);
                    for (var i = 0; i < this.RoiWidth; i++)
                    {
                        returnValue[i + 2] = this[i];
                    }

                    return returnValue;
                }
            }

            /// <summary>
            /// Shared signature of the two native routines, so one field can hold either.
            /// </summary>
            private delegate int Calculator(IntPtr pWholeImage,
                IntSize wholeImageSize,
                IntRect roiRange,
                float pixelPerMeter,
                IntPtr pB11,
                IntPtr pB22,
                IntPtr pThickness,
                int length,
                ref float reliablityRate,
                ref float maxThickness,
                ref AutoMeasureDLLProxy.FPoint point1,
                ref AutoMeasureDLLProxy.FPoint point2);
        }

        /// <summary>
        /// One class for seven ids; each id is bound in the constructor to its own native routine
        /// with the same signature.
        /// </summary>
        private class AutoOBCalculator : AutoCalculatorBase
        {
            private readonly Calculator _calculator;

            /// <summary>
            /// Binding once at construction means OnCalculate only needs to call the stored
            /// delegate.
            /// </summary>
            public AutoOBCalculator(RecordParams calculatorId) : base(calculatorId)
            {
                switch (calculatorId)
                {
                    case RecordParams.AM_MEASURE_HC:
                        _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureHC;
                        break;
                    case RecordParams.AM_MEASURE_BPD:
                        _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureBPD;
                        break;
                    case RecordParams.AM_MEASURE_OFD:
                        _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureOFD;
                        break;
                    case RecordParams.AM_MEASURE_FL:
                        _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureFL;
                        break;
                    case RecordParams.AM_MEASURE_AC:
                        _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureAC;
                        break;
                    case RecordParams.AM_MEASURE_BLADDER:
                        _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureBladder;
                        break;
                    case RecordParams.AM_MEASURE_HL:
                        _calculator = AutoMeasureDLLProxy.PIA_AutoMeasureHL;
                        break;
                    // Any id outside the seven throws, so a calculator can never exist without a
                    // routine.
                    default:
                        throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// Reads [2] as angle, which also fills roi_width, [3] as ROC, [4] and [5] as the
            /// normalized screen start, [6] as the beam position, and [7] and [8] as depth values
            /// scaled by 0.01. Returns a FormatResult array, or null unless the routine returns 1.
            /// </summary>
            protected override object OnCalculate(double[] inputParamters, IntRect viewPort, float depth, float pixPerM, NativeArray grayBitmapData, IntSize imageSize, bool updown, bool leftright)
            {
                object returnValue = null;
                // The depth values are scaled by 0.01: 25 becomes 0.25. The start point is in
                // pixels: 0.5 of a 640 width is 320.
                var cScanInfo = new AutoMeasureDLLProxy.CScanInfo
                {
                    depth = depth,
                    angle = inputParamters[2],
                    ROC = inputParamters[3],
                    xStartScreen = (int)(inputParamters[4] * viewPort.Width),
                    yStartScreen = (int)(inputParamters[5] * viewPort.Height),
                    upDown = updown,
                    leftRight = leftright,
                    roi_width = inputParamters[2],
                    roi_beamPosition = inputParamters[6],
                    roi_depthStart = inputParamters[7] * 0.01,
                    roi_depthEnd = inputParamters[8] * 0.01,
                };

                // Ten geometry slots and 20 value slots, the default sizes. Both are freed when
                // this method returns, after their contents have been copied into managed arrays.
                using (var geo = new Geometries())
                {
                    using (var values = new CalcValues())
                    {
                        var geoCount = 0;
                        var valueCount = 0;
                        float reliabilityRate = 0;
                        // The routine writes into the native buffers and reports how many
                        // geometries and values it used through the ref counts.
                        var result = _calculator(grayBitmapData.Start, imageSize, pixPerM, cScanInfo, geo.InnerArray, ref geoCount, values.Start, ref valueCount, ref reliabilityRate);
                        if (result == 1)
                        {
                            // Sized to the reported count, so FormatResult's length check always
                            // passes here.
                            float[] calcValues = new float[valueCount];
                            double[] formatedResult;
                            if (valueCount > 0)
                            {
                                for (int i = 0; i < valueCount; ++i)
                                {
                                    // unit cm => mm
                                    calcValues[i] = values[i]/10;
                                }
                            }
                            // Geometry points are divided by the viewport size inside
                            // FormatResult, while values stay as converted above.
                            formatedResult = FormatResult(viewPort, valueCount, calcValues, geoCount, geo);
                            returnValue = formatedResult;
                        }
                    }
                }

                return returnValue;
            }
            /// <summary>
            /// Common signature of the seven routines. The geometry array is passed as-is, and the
            /// native side writes into the point buffers it refers to.
            /// </summary>
            private delegate int Calculator(IntPtr pWholeImage, IntSize wholeImageSize, float pixelPerMeter, AutoMeasureDLLProxy.CScanInfo inputScanInfo, AutoMeasureDLLProxy.Geometry[] geometryPoint, ref int geometryCount, IntPtr values, ref int valuesCount, ref float reliabilityRate);
        }

        /// <summary>
        /// Measures nothing: it packages the gray image and its metadata for a consumer.
        /// </summary>
        private class AutoImageCalculator : AutoCalculatorBase
        {
            public AutoImageCalculator(RecordParams calculatorId) : base(calculatorId)
            {
            }

            /// <summary>
            /// Copies the gray buffer row by row into a rented array of at least width × height
            /// bytes. Source and destination use the same stride, so the copy is one to one. The
            /// caller must hand the array back to ArrayCache.Byte.
            /// </summary>
            private static unsafe void ConvertImageChannel(IntSize imageSize, NativeArray sourceArray, out byte[] dstDataArray)
            {
                var width = imageSize.Width;
                var height = imageSize.Height;
                // A rented array may be longer than requested, which is why the caller copies
                // exactly width × height bytes out of it.
                dstDataArray = ArrayCache.Byte.Rent(width * height);
                fixed (byte* dstPtr = dstDataArray)
                {
                    // Uses imageSize.Width as the row stride, which matches how the 2D Calculate
                    // sized the buffer.
                    for (var h = 0; h < height; h++)
                    {
                        var sourcePtr = (byte*)IntPtr.Add(sourceArray.Start, h * width);
                        var tempDstPtr = dstPtr + h * width;
                        for (var w = 0; w < width; w++)
                        {
                            var color = *sourcePtr++;
                            *tempDstPtr++ = color;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns a byte[2][]: element 0 is the 26-byte metadata and element 1 is the raw gray
            /// pixels.
            /// </summary>
            protected override object OnCalculate(double[] inputParamters, IntRect viewPort, float depth, float pixPerM, NativeArray grayBitmapData, IntSize imageSize, bool upDown, bool leftRight)
            {
                object returnValue = null;
                byte[] convertedImage = null;

                ConvertImageChannel(imageSize, grayBitmapData, out convertedImage);

                // Example: 5000 pixels per metre gives 100 / 5000 = 0.02.
                float depthPerM = 100 / pixPerM;
                // 26 bytes is exactly what is written: five 4-byte ints (20), one 4-byte float
                // (24) and two 1-byte bools (26).
                using (var metaStream = new MemoryStream(26))
                {
                    // meta
                    using (var metaWriter = new BinaryWriter(metaStream))
                    {
                        var channelsCount = 1;
                        metaWriter.Write(imageSize.Height);
                        metaWriter.Write(imageSize.Width);
                        metaWriter.Write(viewPort.Height);
                        metaWriter.Write(viewPort.Width);
                        metaWriter.Write(channelsCount);
                        metaWriter.Write(depthPerM);
                        metaWriter.Write(upDown);
                        metaWriter.Write(leftRight);
                    }

                    // Trims the rented array to width × height, because the rented array may be
                    // longer.
                    var imageBytes = new byte[imageSize.Width * imageSize.Height];
                    Buffer.BlockCopy(convertedImage, 0, imageBytes, 0, imageBytes.Length);
                    // Both arrays are plain managed copies, so they stay valid after the rented
                    // buffer is returned below.
                    var imageData = new byte[2][]
                    {
                    metaStream.ToArray(),
                    imageBytes
                    };
                    returnValue = imageData;
                }

                // Returned only after imageBytes has its own copy.
                ArrayCache.Byte.Return(convertedImage);

                return returnValue;
            }
        }

        /// <summary>
        /// One native call that returns a vertex point and a contour into a flat float buffer.
        /// </summary>
        private class AutoEFCalculator : AutoCalculatorBase
        {
            /// <summary>
            /// Capacity in points. The buffer holds two floats per point, and the native routine is
            /// told this capacity through geoCount.
            /// </summary>
            private const int maxGeometryPointSize = 4000;

            public AutoEFCalculator() : base(RecordParams.AM_MEASURE_EF)
            {
            }

            /// <summary>
            /// Reads [1] as angle, which also fills roi_width, [2] as ROC, [3] and [4] as the
            /// normalized start, [5] as beam position, [6] and [7] as depth values scaled by 0.01,
            /// [8] as the mass point count, and x,y pairs from [9] onward.
            /// </summary>
            protected override object OnCalculate(double[] inputParameters, IntRect viewPort, float depth, float pixPerM,
                NativeArray grayBitmapData, IntSize imageSize, bool upDown, bool leftRight)
            {
                object returnValue = null;
                // 4000 points × 2 floats × 4 bytes = 32000 bytes.
                using (var geoArr = new NativeArray(maxGeometryPointSize * 2 * sizeof(float)))
                {
                    var cScanInfo = new AutoMeasureDLLProxy.CScanInfo
                    {
                        depth = depth,
                        angle = inputParameters[1],
                        ROC = inputParameters[2],
                        xStartScreen = (int)(inputParameters[3] * viewPort.Width),
                        yStartScreen = (int)(inputParameters[4] * viewPort.Height),
                        upDown = upDown,
                        leftRight = leftRight,
                        roi_width = inputParameters[1],
                        roi_beamPosition = inputParameters[5],
                        roi_depthStart = inputParameters[6] * 0.01,
                        roi_depthEnd = inputParameters[7] * 0.01,
                    };

                    // A negative count is clamped to 0, which leaves no mass points.
                    var massPointSize = Math.Max(0, (int)inputParameters[8]);
                    var massPoints = new List<AutoMeasureDLLProxy.FPoint>();
                    // Example: count 3 reads the pairs [9,10], [11,12] and [13,14]; i advances
                    // twice per pass.
                    for (var i = 9; i < massPointSize * 2 + 9;)
                    {
                        var x = (float)(inputParameters[i++] * viewPort.Width);
                        var y = (float)(inputParameters[i++] * viewPort.Height);
                        massPoints.Add(new AutoMeasureDLLProxy.FPoint
                        {
                            X = x,
                            Y = y
                        });
                    }

                    // In/out: capacity going in, and the number of points written coming back.
                    var geoCount = maxGeometryPointSize;
                    var areaVertex = new AutoMeasureDLLProxy.FPoint();
                    // Returns 1 on success; the contour goes into geoArr and the vertex into
                    // areaVertex.
                    var result = AutoMeasureDLLProxy.PIA_AutoMeasureEF(grayBitmapData.Start, imageSize, pixPerM, cScanInfo, massPoints.ToArray(), geoArr.Start, ref areaVertex, ref geoCount);
                    if (result == 1)
                    {
                        // Header in FormatResult form: 0 values, 2 geometries, a 1-point type-0
                        // geometry holding the normalized vertex, then a geoCount-point type-0
                        // geometry whose points follow.
                        var ret = new List<double>
                        {
                            0,
                            2,
                            1,
                            0,
                            areaVertex.X / viewPort.Width,
                            areaVertex.Y / viewPort.Height,
                            geoCount,
                            0
                        };
                        var lines = new FloatAccessor(geoArr.Start, geoArr.Length / sizeof(float));
                        // Also stops at the buffer capacity, so a reported count above 4000 cannot
                        // read past geoArr.
                        for (var i = 0; i < geoCount * 2 && i < maxGeometryPointSize * 2; i += 2)
                        {
                            ret.Add(lines[i] / viewPort.Width);
                            ret.Add(lines[i + 1] / viewPort.Height);
                        }
                        returnValue = ret.ToArray();
                    }
                }
                return returnValue;
            }
        }

        /// <summary>
        /// Stateful calculator. A Reset call creates a native detection handle and records the
        /// viewport and pixel density. Later edit calls reuse them. The single registry instance
        /// holds this state for every caller.
        /// </summary>
        private class AutoFollicleCalculator : AutoCalculatorBase
        {
            /// <summary>
            /// Native detection handle. It is deleted before a new one is created on each Reset.
            /// </summary>
            private IntPtr _pHandle;
            private IntRect _initViewPort;
            private float _pixPerM;
            /// <summary>
            /// Slot count given to both Geometries and the native calls, so the two always agree.
            /// </summary>
            private const int MaximumCount = 50;

            public AutoFollicleCalculator() : base(RecordParams.AM_MEASURE_FOLLICLE)
            {
            }

            /// <summary>
            /// [9] picks Reset or an edit type. Reset reads [2..8] for scan info, [10] for
            /// detection type and [11..14] for the ROI corners. Edits read x,y pairs from [11]
            /// onward. Returns the follicle layout built below, or null.
            /// </summary>
            protected override object OnCalculate(double[] inputParamters, IntRect viewPort, float depth,
                float pixPerM, NativeArray grayBitmapData, IntSize imageSize, bool upDown, bool leftRight)
            {
                object returnValue = null;
                // The double is first truncated to int and then read as the enum value.
                var editType = (FollicleEditTypeEnum)(int)inputParamters[9];
                using (var geoArr = new Geometries(MaximumCount))
                {
                    using (var values = new CalcValues(250))
                    {
                        var geoCount = 0;
                        var areaValue = 0f;
                        var valueCount = 0;
                        var result = 0;
                        // Reset runs a full detection and saves the viewport so later edit
                        // coordinates scale the same way.
                        if (editType == FollicleEditTypeEnum.Reset)
                        {
                            _initViewPort = viewPort;
                            var cScanInfo = new AutoMeasureDLLProxy.CScanInfo
                            {
                                depth = depth,
                                angle = inputParamters[2],
                                ROC = inputParamters[3],
                                xStartScreen = (int)(inputParamters[4] * viewPort.Width),
                                yStartScreen = (int)(inputParamters[5] * viewPort.Height),
                                upDown = upDown,
                                leftRight = leftRight,
                                roi_width = inputParamters[2],
                                roi_beamPosition = inputParamters[6],
                                roi_depthStart = inputParamters[7] * 0.01,
                                roi_depthEnd = inputParamters[8] * 0.01,
                            };
                            var roiStartX = (int)(inputParamters[11] * viewPort.Width);
                            var roiStartY = (int)(inputParamters[12] * viewPort.Height);
                            var roiX2 = (int)(inputParamters[13] * viewPort.Width);
                            var roiY2 = (int)(inputParamters[14] * viewPort.Height);

                            var roiRec = new IntRect(roiStartX, roiStartY, roiX2 - roiStartX, roiY2 - roiStartY);
                            // Frees the previous handle first, so at most one native detection is
                            // alive per instance.
                            if (_pHandle != IntPtr.Zero)
                            {
                                AutoMeasureDLLProxy.PIA_AutoMeasureDeleteDetectionFol2D(_pHandle);
                                _pHandle = IntPtr.Zero;
                            }

                            // out writes _pHandle directly; if creation fails, detection is
                            // skipped and result stays not equal to 1.
                            result = AutoMeasureDLLProxy.PIA_AutoMeasureCreateDetectionFol2D(out _pHandle, grayBitmapData.Start, imageSize, cScanInfo, pixPerM, roiRec);
                            if (result == 1)
                            {
                                var detectionType = (int)inputParamters[10];
                                result = AutoMeasureDLLProxy.PIA_AutoMeasureDoDetectionFol2D(_pHandle, detectionType, pixPerM, geoArr.InnerArray, MaximumCount, ref geoCount, values.Start, ref valueCount, ref areaValue);
                                // Saved only after a successful create, and reported in every
                                // later result header.
                                _pixPerM = pixPerM;
                            }
                        }
                        else
                        {
                            // An edit with no handle from an earlier Reset leaves result at 0 and
                            // returns null.
                            if (_pHandle != IntPtr.Zero)
                            {
                                var editPoints = new List<AutoMeasureDLLProxy.FPoint>();
                                // i runs from 6 to (Length − 1) / 2 and reads [2i − 1] and [2i].
                                // Example: Length 17 gives i = 6, 7 and 8, which are the pairs
                                // [11,12], [13,14] and [15,16]. Points scale by the Reset
                                // viewport, not the current one.
                                for (var i = 6; i <= (inputParamters.Length - 1) / 2; i++)
                                {
                                    var x = (int)(inputParamters[2 * i - 1] * _initViewPort.Width);
                                    var y = (int)(inputParamters[2 * i] * _initViewPort.Height);
                                    editPoints.Add(new AutoMeasureDLLProxy.FPoint { X = x, Y = y });
                                }
                                result = AutoMeasureDLLProxy.PIA_AutoMeasureDoEditFol2D(_pHandle, (int)editType, pixPerM, editPoints.ToArray(), editPoints.Count, geoArr.InnerArray, MaximumCount, ref geoCount, values.Start, ref valueCount, ref areaValue);
                            }
                        }

                        if (result == 1)
                        {
                            var resultValues = new List<double>();
                            // The first five native values are skipped, but the header counts
                            // _pixPerM as well. Example: valueCount 9 gives 9 + 1 − 5 = 5, which
                            // is _pixPerM plus values[5..8].
                            resultValues.Add(valueCount + 1 - 5);
                            resultValues.Add(_pixPerM);
                            if (valueCount > 0)
                            {
                                for (var i = 5; i < valueCount; i++)
                                {
                                    resultValues.Add(values[i]);
                                }
                            }

                            // Geometry slot 0 is skipped, so the header is one less than the
                            // native count.
                            resultValues.Add(geoCount - 1);
                            for (var i = 1; i < geoCount; i++)
                            {
                                resultValues.Add(geoArr[i].PointCount);
                                resultValues.Add((int)geoArr[i].GeometryType);
                                var points = new FloatAccessor(geoArr[i].GeometryPoint, geoArr[i].Length() / 4);
                                // Length() / 8 is the number of x,y pairs, each two 4-byte floats,
                                // that are read from the accessor.
                                for (var j = 0; j < geoArr[i].Length() / 8; j++)
                                {
                                    resultValues.Add(points[2 * j] / _initViewPort.Width);
                                    resultValues.Add(points[2 * j + 1] / _initViewPort.Height);
                                }
                            }
                            returnValue = resultValues.ToArray();
                        }
                    }
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Sends three reference points and a slice count to the native routine. The geometries it
        /// returns go out through FormatResult with no values.
        /// </summary>
        private class AutoLevatorHiatusCalculator : AutoCalculatorBase
        {
            public AutoLevatorHiatusCalculator() : base(RecordParams.AM_MEASURE_LEVATOR_HIATUS)
            {
            }

            /// <summary>
            /// Reads [5] as the slice count (negatives become 0) and three normalized x,y pairs
            /// from [6..11].
            /// </summary>
            protected override object OnCalculate(double[] inputParameters, IntRect viewPort, float depth, float pixPerM,
                NativeArray bitmapData, IntSize imageSize, bool upDown, bool leftRight)
            {
                object returnValue = null;
                using (var geometries = new Geometries())
                {
                    // Example: 4.7 truncates to 4.
                    var sliceCount = Math.Max(0, (int)inputParameters[5]);
                    var points = new List<AutoMeasureDLLProxy.FPoint>();
                    for (var i = 0; i < 3; i++)
                    {
                        var index = 6 + 2 * i;
                        var x = (float)(inputParameters[index] * viewPort.Width);
                        var y = (float)(inputParameters[index + 1] * viewPort.Height);
                        points.Add(new AutoMeasureDLLProxy.FPoint { X = x, Y = y });
                    }

                    var geoCount = 0;
                    // The ref geoCount comes back as the number of filled slots, and FormatResult
                    // reads only that many.
                    var result = AutoMeasureDLLProxy.PIA_AutoMeasureLevatorHiatus(bitmapData.Start, imageSize, viewPort, 4, pixPerM, points.ToArray(), sliceCount, geometries.InnerArray, ref geoCount);
                    if (result == 1)
                    {
                        // Empty value section: the result starts with 0, then the geometry count.
                        returnValue = FormatResult(viewPort, 0, null, geoCount, geometries);
                    }
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Base of the AI calculators. It runs the Executor on the gray image using the module
        /// manager pointer shared by all of them, copies out a MeasureResult, and leaves formatting
        /// to CalGeometryInfo.
        /// </summary>
        private class AICalculator : AutoCalculatorBase
        {
            protected const string LogKeyWord = "AI_Measure";
            protected readonly string AIType;
            protected Calculator Executor;
            protected ReleaseNative DoRelease;
            /// <summary>
            /// A single static shared by every AI subclass and created once by InitLib. While it is
            /// zero, OnCalculate returns null.
            /// </summary>
            protected static IntPtr _aiPtr = IntPtr.Zero;

            protected AICalculator(RecordParams calculatorId, string aiType) : base(calculatorId)
            {
                AIType = aiType;
            }

            /// <summary>
            /// Creates the manager only while the pointer is zero, so repeat calls reuse it, and a
            /// failed create is retried on the next call.
            /// </summary>
            public static void InitLib()
            {
                if (_aiPtr == IntPtr.Zero)
                {
                    _aiPtr = AutoMeasureDLLProxy.PIA_createModuleManager();
                }
            }

            /// <summary>
            /// Default path for the AI ids that do not override OnCalculate. A failure returns a
            /// one-element array holding the native code; success returns whatever CalGeometryInfo
            /// builds.
            /// </summary>
            protected override object OnCalculate(double[] inputParameters, IntRect viewPort, float depth, float pixPerM,
                NativeArray grayBitmapData, IntSize imageSize, bool upDown, bool leftRight)
            {
                // Returns null before allocating anything, unlike the native failure case below,
                // which returns an error code.
                if (_aiPtr == IntPtr.Zero)
                {
                    return null;
                }

                // Sized to one MeasureResult, which the native routine fills through its pointer.
                var resultArray = new NativeArray(Marshal.SizeOf(typeof(AutoMeasureDLLProxy.MeasureResult)));
                try
                {
                    var calResult = -1;
                    // Only the OB, DDH and VAS ids run the Executor here. Any other id keeps
                    // calResult at -1 and gets [-1].
                    switch (_calculatorId)
                    {
                        case RecordParams.AI_MEASURE_OB:
                        case RecordParams.AI_MEASURE_DDH:
                            calResult = Executor(_aiPtr, grayBitmapData.Start, imageSize.Width, imageSize.Height, upDown, leftRight, resultArray.Start);
                            break;
                        // VAS gets the inverse of the vertical flip flag, while OB and DDH receive
                        // it unchanged.
                        case RecordParams.AI_MEASURE_VAS:
                            calResult = Executor(_aiPtr, grayBitmapData.Start, imageSize.Width, imageSize.Height, !upDown, leftRight, resultArray.Start);
                            break;
                    }

                    // 0 means success; any other code goes back to the caller as a one-element
                    // array instead of null.
                    if (calResult != 0)
                    {
                        Logger.WriteLineError("{0} fail to recognize, calResult={1}", AIType, calResult);
                        return new double[] { calResult };
                    }

                    Logger.WriteLineInfo("{0} recognize successfully, calResult={1}", AIType, calResult);
                    // Copies the native bytes into a managed struct, so the result stays valid
                    // after resultArray is freed in finally.
                    var result = (AutoMeasureDLLProxy.MeasureResult)Marshal.PtrToStructure(resultArray.Start, typeof(AutoMeasureDLLProxy.MeasureResult));
                    return CalGeometryInfo(viewPort, grayBitmapData, imageSize, result, pixPerM);
                }
                catch (Exception ex)
                {
                    // Logs with the AI type and rethrows, so the caller still sees the exception;
                    // finally frees the buffer either way.
                    Logger.WriteLineError("{2} failed to recognize {1} ! ex:{0}", ex, AIType, LogKeyWord);
                    throw;
                }
                finally
                {
                    resultArray.Dispose();
                }
            }

            /// <summary>
            /// Default produces no result. Each AI subclass overrides this with its own layout.
            /// </summary>
            protected virtual object CalGeometryInfo(IntRect viewPort, NativeArray grayBitmapData, IntSize imageSize, AutoMeasureDLLProxy.MeasureResult result, float pixPerM)
            {
                return null;
            }

            /// <summary>
            /// Example: pixel (320, 240) in a 640×480 viewport gives [0.5, 0.375].
            /// </summary>
            protected IList<double> GetPointInViewPort(int pointX, int pointY, IntRect viewPort)
            {
                var x = (double)pointX / viewPort.Width;
                var y = (double)pointY / viewPort.Height;
                return new List<double> { x, y };
            }

            /// <summary>
            /// Force-logs the part of the result that belongs to this calculator's id, using
            /// reflection over the matching struct type.
            /// </summary>
            protected void LogAiInfo(AutoMeasureDLLProxy.MeasureResult result)
            {
                Logger.ForceWriteLine(LogKeyWord + " recognize type: " + AIType);
                // OB details are logged only when a type was recognized, meaning TypeId is not 0.
                if (_calculatorId == RecordParams.AI_MEASURE_OB && result.OBParameters.TypeId != 0)
                {
                    Logger.ForceWriteLine(LogKeyWord + " TypeId: " + result.OBParameters.TypeId.ToString());
                    switch (result.OBParameters.TypeId)
                    {
                        case AutoMeasureDLLProxy.OBParaType.AC:
                            var acParameters = result.OBParameters.OB_AC_OutParameters;
                            Logger.ForceWriteLine(LogKeyWord + " AC info: " + LogTypeFields(typeof(AutoMeasureDLLProxy.OB_AC_OutParameters), acParameters));
                            break;
                        case AutoMeasureDLLProxy.OBParaType.FLHL:
                            var flParameters = result.OBParameters.OB_FL_OutParameters;
                            Logger.ForceWriteLine(LogKeyWord + " FL_HL info: " + LogTypeFields(typeof(AutoMeasureDLLProxy.OB_FL_OutParameters), flParameters));
                            break;
                        case AutoMeasureDLLProxy.OBParaType.HC:
                            var hcParameters = result.OBParameters.OB_HC_BPD_OFD_OutParameters;
                            Logger.ForceWriteLine(LogKeyWord + " HC_BPD_OFD info: " + LogTypeFields(typeof(AutoMeasureDLLProxy.OB_HC_BPD_OFD_OutParameters), hcParameters));
                            break;
                    }
                }
                else if (_calculatorId == RecordParams.AI_MEASURE_DDH)
                {
                    var ddhParameters = result.DDHParameters;
                    Logger.ForceWriteLine(LogKeyWord + " " + AIType + " info: " + LogTypeFields(typeof(AutoMeasureDLLProxy.DDHOutParameters), ddhParameters));
                }
                else if (_calculatorId == RecordParams.AI_MEASURE_FOLLICLE)
                {
                    var follicleParameters = result.FollicleParameters;
                    Logger.ForceWriteLine(string.Format("{0} {1} info: nFollicleNum_{2}, nOvaryNum_{3}", LogKeyWord, AIType, follicleParameters.nFollicleNum, follicleParameters.nOvaryNum));
                }
                else if (_calculatorId == RecordParams.AI_MEASURE_VAS)
                {
                    var vasParameters = result.VASParameters.ParameterList;
                    Logger.ForceWriteLine(LogKeyWord + " " + AIType + " ParameterList info: " + LogTypeFields(typeof(AutoMeasureDLLProxy.VASImageParameters), vasParameters));
                }
                else if (_calculatorId == RecordParams.AI_MEASURE_LEVA)
                {
                    var levaParameters = result.LEVAParameters.imageParams;
                    Logger.ForceWriteLine(LogKeyWord + " " + AIType + " ImageParameters info: " + LogTypeFields(typeof(AutoMeasureDLLProxy.LEVAImageParameters), levaParameters));
                }
            }

            /// <summary>
            /// Joins every public field as "Name_Value;  ". instance must be of the given type for
            /// GetValue to work.
            /// </summary>
            private static string LogTypeFields(Type type, object instance)
            {
                var fields = type.GetFields();
                // Aggregate with an empty seed returns an empty string when the type has no public
                // fields.
                return fields.Aggregate(string.Empty, (current, field) => current + string.Format("{0}_{1};  ", field.Name, field.GetValue(instance)));
            }

            /// <summary>
            /// Called from AI constructors, which run inside the static constructor. Every failure
            /// is logged and none is thrown, so a license problem cannot stop the registry from
            /// being built.
            /// </summary>
            protected void SetLicensePath()
            {
                try
                {
                    var licenseFileName = AutoMeasureUtility.GetVAimLicenseFileName(AIType);
                    if (string.IsNullOrEmpty(licenseFileName))
                    {
                        return;
                    }

                    var licenseDirectory = AutoMeasureUtility.VAimLicenseDirectory;
                    if (string.IsNullOrEmpty(licenseDirectory))
                    {
                        return;
                    }

                    var licensePath = Path.Combine(licenseDirectory, licenseFileName);
                    // The native setter reports failure by returning false, which is logged but
                    // not treated as fatal.
                    if (!AutoMeasureDLLProxy.PIA_setLicensePath(licensePath, AIType))
                    {
                        Logger.ForceWriteLine("Set VAim License Path Failed, path={0}, type={1}", licensePath, AIType);
                    }
                }
                catch (Exception ex)
                {
                    // Catches everything from the utility lookups and the native call, for the
                    // reason given above.
                    Logger.WriteLineError("Set VAim License Path Failed, ex = {0}", ex);
                }
            }

            /// <summary>
            /// Executor signature shared by OB, DDH, VAS and follicle. The result pointer is the
            /// MeasureResult buffer.
            /// </summary>
            protected delegate int Calculator(IntPtr aiPtr, IntPtr pWholeImage, int nSrcWidth, int nSrcHeight, bool isVerticalFlip, bool isHorizontalFlip, IntPtr result);

            /// <summary>
            /// Release hook for the native measurement of each subclass, assigned in the subclass
            /// constructors.
            /// </summary>
            protected delegate void ReleaseNative(IntPtr aiPtr);
        }

        /// <summary>
        /// AI calculator whose result reports a recognized type and the geometry for that type.
        /// </summary>
        private class AIOBCalculator : AICalculator
        {
            public AIOBCalculator(RecordParams calculatorId) : base(calculatorId, "OB")
            {
                Executor = AutoMeasureDLLProxy.PIA_doOBMeasure;
                DoRelease = AutoMeasureDLLProxy.PIA_doneOBMeasure;
                SetLicensePath();
            }

            /// <summary>
            /// Builds [1, typeValue, geometryCount, then pointCount, type and points per geometry].
            /// AC gives one 4-point ellipse, FLHL one 2-point line, and HC an ellipse plus two
            /// lines. The single value is the type code 1, 2 or 3.
            /// </summary>
            protected override object CalGeometryInfo(IntRect viewPort, NativeArray grayBitmapData, IntSize imageSize, AutoMeasureDLLProxy.MeasureResult result, float pixPerM)
            {
                // TypeId 0 means nothing was recognized, which is logged and returned as null.
                if (result.OBParameters.TypeId == 0)
                {
                    Logger.WriteLineInfo("{1} failed to recognize {0} type.", AIType, LogKeyWord);
                    return null;
                }

                // A TypeId outside the three cases adds nothing, and the method returns an empty
                // array.
                var values = new List<double>();
                var valueCount = 1;
                var typeValue = 0;
                var geometryCount = 0;
                var pointCount = 0;
                var geometryType = 0;
                // Each case writes its own header, because the geometry count and shapes differ by
                // type.
                switch (result.OBParameters.TypeId)
                {
                    case AutoMeasureDLLProxy.OBParaType.AC:
                        typeValue = 1;
                        geometryCount = 1;
                        pointCount = 4;
                        geometryType = 1;
                        values.AddRange(new List<double> { valueCount, typeValue, geometryCount, pointCount, geometryType });
                        var acParameters = result.OBParameters.OB_AC_OutParameters;
                        var acPoints = GeometryUtility.GetEllipseKeyPoints(acParameters.fACEllipseCenterX, acParameters.fACEllipseCenterY, acParameters.fACAngle, acParameters.fACEllipseMacroAxis, acParameters.fACEllipseMinorAxis, viewPort);
                        values.AddRange(acPoints);
                        break;
                    case AutoMeasureDLLProxy.OBParaType.FLHL:
                        typeValue = 2;
                        geometryCount = 1;
                        pointCount = 2;
                        geometryType = 2;
                        values.AddRange(new List<double> { valueCount, typeValue, geometryCount, pointCount, geometryType });
                        var flParameters = result.OBParameters.OB_FL_OutParameters;
                        var flPoints = GeometryUtility.GetLineKeyPoints(flParameters.nFLLineStartX, flParameters.nFLLineStartY, flParameters.nFLLineEndX, flParameters.nFLLineEndY, viewPort);
                        values.AddRange(flPoints);
                        break;
                    // HC declares 3 geometries: the ellipse header is written together with the
                    // main header, and each of the two lines adds its own pointCount and type
                    // pair.
                    case AutoMeasureDLLProxy.OBParaType.HC:
                        typeValue = 3;
                        geometryCount = 3;
                        pointCount = 4;
                        geometryType = 1;
                        values.AddRange(new List<double> { valueCount, typeValue, geometryCount, pointCount, geometryType });
                        var hcParameters = result.OBParameters.OB_HC_BPD_OFD_OutParameters;
                        var hcPoints = GeometryUtility.GetEllipseKeyPoints(hcParameters.fHCEllipseCenterX, hcParameters.fHCEllipseCenterY, hcParameters.fHCAngle, hcParameters.fHCEllipseMacroAxis, hcParameters.fHCEllipseMinorAxis, viewPort);
                        values.AddRange(hcPoints);
                        // Values switch to the line shape, and this pair is written before each of
                        // the two line blocks.
                        pointCount = 2;
                        geometryType = 2;
                        values.AddRange(new List<double> { pointCount, geometryType });
                        hcPoints = GeometryUtility.GetLineKeyPoints(hcParameters.nBPDLineStartX, hcParameters.nBPDLineStartY, hcParameters.nBPDLineEndX, hcParameters.nBPDLineEndY, viewPort);
                        values.AddRange(hcPoints);
                        values.AddRange(new List<double> { pointCount, geometryType });
                        hcPoints = GeometryUtility.GetLineKeyPoints(hcParameters.nOFDLineStartX, hcParameters.nOFDLineStartY, hcParameters.nOFDLineEndX, hcParameters.nOFDLineEndY, viewPort);
                        values.AddRange(hcPoints);
                        break;
                }

                LogAiInfo(result);
                return values.ToArray();
            }
        }

        /// <summary>
        /// AI calculator that returns six measured values and one combined polyline of key points.
        /// </summary>
        private class AIDDHCalculator : AICalculator
        {
            public AIDDHCalculator(RecordParams calculatorId) : base(calculatorId, "DDH")
            {
                Executor = AutoMeasureDLLProxy.PIA_doDDHMeasure;
                DoRelease = AutoMeasureDLLProxy.PIA_doneDDHMeasure;
                SetLicensePath();
            }

            /// <summary>
            /// Accepts the result only when Standard is non-zero and Alpha, Beta and nFHC are each
            /// further than 1e-6 from 0; otherwise it logs and returns null.
            /// </summary>
            protected override object CalGeometryInfo(IntRect viewPort, NativeArray grayBitmapData, IntSize imageSize, AutoMeasureDLLProxy.MeasureResult result, float pixPerM)
            {
                var ddh = result.DDHParameters;
                // Alpha, Beta and nFHC are compared with a tolerance, since they are
                // floating-point values.
                if (Convert.ToInt32(ddh.Standard) != 0
                    && !NumericTools.AlmostEquals(ddh.Alpha, 0f, 1e-06f)
                    && !NumericTools.AlmostEquals(ddh.Beta, 0f, 1e-06f)
                    && !NumericTools.AlmostEquals(ddh.nFHC, 0f, 1e-06f))
                {
                    var values = new List<double>();
                    var valueCount = 6;
                    var geometryCount = 1;
                    // The count 6 covers the six values that follow; geometryCount 1 comes right
                    // after them.
                    values.AddRange(new List<double> { valueCount, ddh.Alpha, ddh.Beta, ddh.nFHC, ddh.nPFD, ddh.nFHC_D, ddh.nFHC_d, geometryCount });
                    // Six line segments, each giving a start and an end point, make the 12 points
                    // of this one geometry.
                    var pointCount = 12;
                    var geometryType = 0;
                    values.AddRange(new List<double> { pointCount, geometryType });
                    var points = GeometryUtility.GetLineKeyPoints(ddh.nBaselineStartX, ddh.nBaselineStartY, ddh.nBaselineEndX, ddh.nBaselineEndY, viewPort);
                    values.AddRange(points);
                    // AddRange has already copied the points into values, so clearing the list
                    // does not change the result.
                    points.Clear();
                    points = GeometryUtility.GetLineKeyPoints(ddh.nIliumX, ddh.nIliumY, ddh.nVertexX, ddh.nVertexY, viewPort);
                    values.AddRange(points);
                    points.Clear();
                    points = GeometryUtility.GetLineKeyPoints(ddh.nAcetabulumX, ddh.nAcetabulumY, ddh.nGlenoidallabrumX, ddh.nGlenoidallabrumY, viewPort);
                    values.AddRange(points);
                    points.Clear();
                    points = GeometryUtility.GetLineKeyPoints(ddh.nCaputFemorisOuterlineStartX, ddh.nCaputFemorisOuterlineStartY, ddh.nCaputFemorisOuterlineEndX, ddh.nCaputFemorisOuterlineEndY, viewPort);
                    values.AddRange(points);
                    points.Clear();
                    points = GeometryUtility.GetLineKeyPoints(ddh.nCaputFemorisInnerlineStartX, ddh.nCaputFemorisInnerlineStartY, ddh.nCaputFemorisInnerlineEndX, ddh.nCaputFemorisInnerlineEndY, viewPort);
                    values.AddRange(points);
                    points.Clear();
                    points = GeometryUtility.GetLineKeyPoints(ddh.nPubiclineStartX, ddh.nPubiclineStartY, ddh.nPubiclineEndX, ddh.nPubiclineEndY, viewPort);
                    values.AddRange(points);
                    LogAiInfo(result);
                    return values.ToArray();
                }

                // Reached when the acceptance test fails.
                Logger.WriteLineInfo("{1} failed to recognize {0} type.", AIType, LogKeyWord);
                return null;
            }
        }

        /// <summary>
        /// Runs the endo module and turns its two-point result into one distance value plus the
        /// line.
        /// </summary>
        private class AutoEnCalculator : AutoCalculatorBase
        {
            protected Calculator Executor;
            /// <summary>
            /// Separate from the AI manager pointer, and created by this class's InitLib before the
            /// instance is registered.
            /// </summary>
            protected static IntPtr _aiPtr = IntPtr.Zero;

            public AutoEnCalculator(RecordParams calculatorId) : base(calculatorId)
            {
                Executor = AutoMeasureDLLProxy.PIA_doENDOMeasure;
            }

            /// <summary>
            /// Creates the pointer only while it is zero, so repeated calls keep the first manager.
            /// </summary>
            public static void InitLib()
            {
                if (_aiPtr == IntPtr.Zero)
                {
                    _aiPtr = AutoMeasureDLLProxy.PIA_createEndoModuleManager();
                }
            }

            /// <summary>
            /// Succeeds only when geometry slot 0 holds exactly two points at a non-zero normalized
            /// distance. It then returns FormatResult with that distance as the single value and
            /// one geometry. Otherwise it logs a warning and returns null.
            /// </summary>
            protected override object OnCalculate(double[] inputParamters, IntRect viewPort, float depth, float pixPerM, NativeArray grayBitmapData, IntSize imageSize, bool updown, bool leftright)
            {
                object returnValue = null;
                using (var geometries = new Geometries())
                {
                    var geoCount = 0;
                    var result = Executor(_aiPtr, grayBitmapData.Start, imageSize.Width, imageSize.Height, updown, leftright, geometries.InnerArray, ref geoCount);
                    // This routine reports success as 0, unlike the AutoMeasure routines above,
                    // which return 1.
                    if (result == 0)
                    {
                        var calcValues = new float[1];
                        // InnerArray.Length is the slot count (10 by default), not the native
                        // geoCount. The two-point check below decides whether the result is valid.
                        if (geometries.InnerArray.Length != 0)
                        {
                            var points = new FloatAccessor(geometries[0].GeometryPoint, geometries[0].Length() / 4);
                            var normalizedPoints = new List<Tuple<float, float>>();
                            // Reads Length() / 4 floats as x,y pairs, each normalized by the
                            // viewport.
                            for (var i = 0; i < geometries[0].Length() / 4; i += 2)
                            {
                                normalizedPoints.Add(new Tuple<float, float>(points[i] / viewPort.Width, points[i + 1] / viewPort.Height));
                            }

                            // Example: 16 bytes from Length() gives 4 floats, which is 2 points.
                            if (normalizedPoints.Count == 2)
                            {
                                // Distance in normalized units. Example: (0.1, 0.2) and (0.4, 0.6)
                                // give √(0.09 + 0.16) = 0.5.
                                calcValues[0] = (float)Math.Sqrt(Math.Pow(normalizedPoints[0].Item1 - normalizedPoints[1].Item1, 2) + Math.Pow(normalizedPoints[0].Item2 - normalizedPoints[1].Item2, 2));
                                if (calcValues[0] <= 0)
                                {
                                    Logger.WriteLineWarning("calculated result is invalid. distance is zero.");
                                    return null;
                                }
                            }
                            else
                            {
                                Logger.WriteLineWarning("calculated result is invalid. geometriesPoint count is not 2.");
                                return null;
                            }
                        }
                        else
                        {
                            Logger.WriteLineWarning("calculated result is invalid. there is not any geometriesPoint.");
                            return null;
                        }

                        // FormatResult writes geometry 0 again as pixel points divided by the
                        // viewport size.
                        returnValue = FormatResult(viewPort, 1, calcValues, 1, geometries);
                    }
                }

                return returnValue;
            }

            /// <summary>
            /// [In, Out] makes the marshaller copy the struct array back after the call, so native
            /// changes to the slots reach the managed array.
            /// </summary>
            protected delegate int Calculator(IntPtr aiPtr, IntPtr pWholeImage, int nSrcWidth, int nSrcHeight, bool isVerticalFlip, bool isHorizontalFlip, [In, Out] AutoMeasureDLLProxy.Geometry[] geometryPoint, ref int geometryCount);
        }

        /// <summary>
        /// Combines AI detection with a native editing handle. A Reset call detects follicles with
        /// the AI Executor; edit calls import the caller's contours into the handle once and then
        /// apply edits there.
        /// </summary>
        private class AIFollicleCalculator : AICalculator
        {
            private IntPtr _pHandle;
            private float _pixPerM;
            private IntRect _initViewPort;
            private const int MaximumCount = 50;
            /// <summary>
            /// False until the caller's contours have been imported into the handle. It is cleared
            /// again after each successful AI detection, so the next edit imports fresh contours.
            /// </summary>
            private bool _initImport = false;

            public AIFollicleCalculator(RecordParams calculatorId) : base(calculatorId, "FOLLICLE")
            {
                Executor = AutoMeasureDLLProxy.PIA_doFOLLICLEMeasure;
                DoRelease = AutoMeasureDLLProxy.PIA_doneFOLLICLEMeasure;
                SetLicensePath();
            }

            /// <summary>
            /// [6] is the edit type, where Reset means detection. Edits read the edit point count
            /// at [8], point pairs from [9] onward, and then the contours for import. Detection
            /// returns the CalGeometryInfo layout; edits return the EditFollicleGeometry layout.
            /// </summary>
            protected override object OnCalculate(double[] inputParameters, IntRect viewPort, float depth, float pixPerM,
                NativeArray grayBitmapData, IntSize imageSize, bool upDown, bool leftRight)
            {
                var resultArray = new NativeArray(Marshal.SizeOf(typeof(AutoMeasureDLLProxy.MeasureResult)));
                // Stored on every call, so edit coordinates always scale by the current viewport.
                _pixPerM = pixPerM;
                _initViewPort = viewPort;
                try
                {
                    // An edit is any type other than Reset, provided slot 6 exists.
                    var isEdit = inputParameters.Length > 6 && (FollicleEditTypeEnum)(int)inputParameters[6] != FollicleEditTypeEnum.Reset;
                    var editType = (FollicleEditTypeEnum)(int)inputParameters[6];
                    var cScanInfo = new AutoMeasureDLLProxy.CScanInfo();
                    // A placeholder ROI and a default scan info, used only when a detection handle
                    // has to be created here.
                    var roiRect = new IntRect(0, 0, 2, 2);

                    if (isEdit)
                    {
                        var valueCount = 0;
                        var geoCount = 0;
                        var areaValue = 0f;
                        // An edit that arrives before any Reset creates the handle lazily; if that
                        // fails, the method returns null below.
                        if (_pHandle == IntPtr.Zero)
                        {
                            AutoMeasureDLLProxy.PIA_AutoMeasureCreateDetectionFol2D(out _pHandle, grayBitmapData.Start, imageSize, cScanInfo, pixPerM, roiRect);
                        }
                        if (_pHandle == IntPtr.Zero)
                        {
                            return null;
                        }

                        // Example: 2 edit points read the pairs [9,10] and [11,12], since i runs
                        // from 5 and reads [2i − 1] and [2i].
                        var editPointCount = Convert.ToInt32(inputParameters[8]);
                        var editPoints = new List<AutoMeasureDLLProxy.FPoint>();
                        // The loop reads pairs in order, with i as the pair number counted from 5.
                        for (var i = 5; i < 5 + editPointCount; i++)
                        {
                            var x = (int)(inputParameters[2 * i - 1] * _initViewPort.Width);
                            var y = (int)(inputParameters[2 * i] * _initViewPort.Height);
                            editPoints.Add(new AutoMeasureDLLProxy.FPoint { X = x, Y = y });
                        }

                        // Points to the first slot after the edit pairs: 9 + 2 × 2 = 13 for two
                        // points, where the follicle count is stored.
                        var index = 9 + editPointCount * 2;
                        using (var geometries = new Geometries(MaximumCount))
                        {
                            using (var values = new CalcValues(250))
                            {
                                // Import layout: follicle count, then per follicle a point count
                                // and x,y pairs, then an ovary count in the same form.
                                // Pre-increments keep index on the last slot read. Follicles and
                                // ovaries together must not exceed the 50 slots.
                                if (!_initImport)
                                {
                                    var follicleCount = Convert.ToInt32(inputParameters[index]);
                                    for (var i = 0; i < follicleCount; i++)
                                    {
                                        var points = new List<AutoMeasureDLLProxy.FPoint>();
                                        var pointCount = Convert.ToInt32(inputParameters[++index]);
                                        for (var j = 0; j < pointCount; j++)
                                        {
                                            var x = (int)(inputParameters[++index] * _initViewPort.Width);
                                            var y = (int)(inputParameters[++index] * _initViewPort.Height);
                                            points.Add(new AutoMeasureDLLProxy.FPoint { X = x, Y = y });
                                        }
                                        // Follicles fill slots 0 to follicleCount − 1 as traces,
                                        // and the ovaries go after them.
                                        geometries.InitGeometry(points.ToArray(), i, AutoMeasureDLLProxy.GeometryType.Trace, pointCount);
                                    }

                                    var ovaryCount = Convert.ToInt32(inputParameters[++index]);
                                    for (var i = 0; i < ovaryCount; i++)
                                    {
                                        var points = new List<AutoMeasureDLLProxy.FPoint>();
                                        var pointCount = Convert.ToInt32(inputParameters[++index]);
                                        for (var j = 0; j < pointCount; j++)
                                        {
                                            var x = (int)(inputParameters[++index] * _initViewPort.Width);
                                            var y = (int)(inputParameters[++index] * _initViewPort.Height);
                                            points.Add(new AutoMeasureDLLProxy.FPoint { X = x, Y = y });
                                        }
                                        // The slot is offset by follicleCount, so ovaries follow
                                        // the follicles without gaps.
                                        geometries.InitGeometry(points.ToArray(), i + follicleCount, AutoMeasureDLLProxy.GeometryType.Trace, pointCount);
                                    }

                                    // In/out: the number of slots filled on the way in; the native
                                    // import may change it.
                                    geoCount = follicleCount + ovaryCount;
                                    // Seeds the handle with the caller's contours so the edit
                                    // below works on what the user sees.
                                    AutoMeasureDLLProxy.PIA_AutoMeasureImportFollicles(_pHandle, pixPerM, MaximumCount, geometries.InnerArray, ref geoCount, values.Start, ref valueCount);
                                    // Later edits skip the import and work on the handle's current
                                    // state until a new detection clears this flag.
                                    _initImport = true;
                                }

                                // Applies the edit and refills the same geometry and value
                                // buffers, which are formatted before the using blocks free them.
                                AutoMeasureDLLProxy.PIA_AutoMeasureDoEditFol2D(_pHandle, (int)editType, pixPerM, editPoints.ToArray(), editPoints.Count, geometries.InnerArray, MaximumCount, ref geoCount, values.Start, ref valueCount, ref areaValue);
                                return EditFollicleGeometry(valueCount, geoCount, geometries, values);
                            }
                        }
                    }

                    // A Reset always starts from a new handle, so edits after this detection begin
                    // clean.
                    if (editType == FollicleEditTypeEnum.Reset)
                    {
                        if (_pHandle != IntPtr.Zero)
                        {
                            AutoMeasureDLLProxy.PIA_AutoMeasureDeleteDetectionFol2D(_pHandle);
                            _pHandle = IntPtr.Zero;
                        }
                        AutoMeasureDLLProxy.PIA_AutoMeasureCreateDetectionFol2D(out _pHandle, grayBitmapData.Start, imageSize, cScanInfo, pixPerM, roiRect);
                    }

                    var calResult = -1;
                    // Without the shared AI manager, calResult stays -1 and the method returns
                    // null.
                    if (_aiPtr != IntPtr.Zero)
                    {
                        calResult = Executor(_aiPtr, grayBitmapData.Start, imageSize.Width, imageSize.Height, upDown, leftRight, resultArray.Start);
                    }

                    // Unlike the base class, failure returns null here rather than an error-code
                    // array.
                    if (calResult != 0)
                    {
                        Logger.WriteLineError("{0} fail to recognize, calResult={1}, edit={2}", AIType, calResult, isEdit);
                        return null;
                    }

                    // After a successful detection, the next edit must import the new contours
                    // that the caller sends back.
                    _initImport = false;
                    var result = (AutoMeasureDLLProxy.MeasureResult)Marshal.PtrToStructure(resultArray.Start, typeof(AutoMeasureDLLProxy.MeasureResult));
                    return CalGeometryInfo(viewPort, grayBitmapData, imageSize, result, pixPerM);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("{2} failed to recognize {1} ! ex:{0}", ex, AIType, LogKeyWord);
                    throw;
                }
                finally
                {
                    resultArray.Dispose();
                }
            }

            /// <summary>
            /// Edit result layout: [count + 1, _pixPerM, values…, geometryCount, then per geometry:
            /// pointCount, type, x/width, y/height…]. Unlike AutoFollicleCalculator, all values and
            /// every geometry from slot 0 are included.
            /// </summary>
            private object EditFollicleGeometry(int calcValueCount, int geometryCount, Geometries geometries, CalcValues values)
            {
                // The + 1 counts _pixPerM, which sits first in the value section.
                var result = new List<double> { calcValueCount + 1, _pixPerM };
                if (calcValueCount > 0)
                {
                    for (var i = 0; i < calcValueCount; i++)
                    {
                        result.Add(values[i]);
                    }
                }

                result.Add(geometryCount);
                // Points scale by the stored viewport through Length() / 8 x,y pairs, as in
                // AutoFollicleCalculator.
                for (var i = 0; i < geometryCount; i++)
                {
                    result.Add(geometries[i].PointCount);
                    result.Add((int)geometries[i].GeometryType);
                    var points = new FloatAccessor(geometries[i].GeometryPoint, geometries[i].Length() / 4);
                    for (var j = 0; j < geometries[i].Length() / 8; j++)
                    {
                        result.Add(points[2 * j] / _initViewPort.Width);
                        result.Add(points[2 * j + 1] / _initViewPort.Height);
                    }
                }

                return result.ToArray();
            }

            /// <summary>
            /// Reports follicles and one ovary. When there are several ovaries, only the one with
            /// the largest area is kept, together with its follicles. Returns null when nothing was
            /// found or a count exceeds its array.
            /// </summary>
            protected override object CalGeometryInfo(IntRect viewPort, NativeArray grayBitmapData, IntSize imageSize, AutoMeasureDLLProxy.MeasureResult result, float pixPerM)
            {
                var parameters = result.FollicleParameters;
                if ((parameters.nFollicleNum > 0 && parameters.sFollicle != null) || (parameters.nOvaryNum > 0 && parameters.sOvary != null))
                {
                    LogAiInfo(result);
                    var values = new List<double>();
                    var follicleCount = parameters.nFollicleNum;
                    var ovaryCount = parameters.nOvaryNum;
                    // Defaults to ovary 0 and all follicles, which is used when there is at most
                    // one ovary.
                    var selectedOvary = new Tuple<int, int, double>(0, follicleCount, 0d);
                    var follicleStart = 0;
                    // Follicles are taken to be listed in ovary order, so the chosen ovary's
                    // follicles start after the follicles of all earlier ovaries.
                    if (ovaryCount > 1 && parameters.sOvary != null)
                    {
                        var ovaries = new List<Tuple<int, int, double>>();
                        for (var i = 0; i < ovaryCount; i++)
                        {
                            var ovary = parameters.sOvary[i];
                            ovaries.Add(new Tuple<int, int, double>(i, ovary.nFollicleNumInOvary, ovary.OVARY_AREA));
                        }

                        // Keeps the largest area. Example: areas 10, 30 and 20 with follicle
                        // counts 3, 2 and 4 select ovary 1, with 2 follicles starting at index 3.
                        // If no area exceeds 0, the seed wins and the follicle count becomes 0.
                        selectedOvary = ovaries.Aggregate(new Tuple<int, int, double>(0, 0, 0d), (biggest, next) => next.Item3 > biggest.Item3 ? next : biggest);
                        if (selectedOvary.Item1 > 0)
                        {
                            // Adds up the follicle counts of all ovaries before the chosen one.
                            for (var i = selectedOvary.Item1 - 1; i >= 0; i--)
                            {
                                follicleStart += ovaries[i].Item2;
                            }
                        }

                        follicleCount = selectedOvary.Item2;
                        ovaryCount = 1;
                    }

                    // Two counts, four numbers per follicle, four per ovary, and pixPerM. Example:
                    // 2 follicles and 1 ovary give 2 + 8 + 4 + 1 = 15.
                    var valueCount = 2 + 4 * follicleCount + 4 * ovaryCount + 1;
                    values.AddRange(new List<double> { valueCount, follicleCount, ovaryCount });
                    if (follicleCount > 0 && parameters.sFollicle != null)
                    {
                        // Guards the loops below from indexing past the native follicle array.
                        if (follicleCount > parameters.sFollicle.Length)
                        {
                            Logger.WriteLineInfo("{1} failed to process {0} type, follicle num :{2} ", AIType, LogKeyWord, follicleCount);
                            return null;
                        }

                        // Each follicle adds perimeter, area, roundness value and edge point
                        // count, in that order.
                        for (var i = follicleStart; i < follicleStart + follicleCount; i++)
                        {
                            var follicle = parameters.sFollicle[i];
                            values.AddRange(new List<double> { follicle.FOLLICLE_PERI, follicle.FOLLICLE_AREA, follicle.FOLLICLE_CIRCLE, follicle.nEdgePtsNum });
                        }
                    }

                    if (ovaryCount > 0 && parameters.sOvary != null)
                    {
                        if (ovaryCount > parameters.sOvary.Length)
                        {
                            Logger.WriteLineInfo("{1} failed to process {0} type, ovary num :{2} ", AIType, LogKeyWord, ovaryCount);
                            return null;
                        }

                        // Only the selected ovary is reported, even when the native result holds
                        // several.
                        var ovary = parameters.sOvary[selectedOvary.Item1];
                        values.AddRange(new List<double> { ovary.OVARY_PERI, ovary.OVARY_AREA, ovary.OVARY_CIRCLE, ovary.nEdgePtsNum });
                    }

                    // pixPerM closes the value section, which matches the + 1 in valueCount.
                    values.Add(pixPerM);
                    // Three geometries each: two diameter lines and an edge contour.
                    var geometryCount = follicleCount * 3 + ovaryCount * 3;
                    values.Add(geometryCount);
                    var pointCount = 0;
                    var geometryType = 0;
                    if (follicleCount > 0 && parameters.sFollicle != null)
                    {
                        for (var i = follicleStart; i < follicleStart + follicleCount; i++)
                        {
                            var follicle = parameters.sFollicle[i];
                            pointCount = 2;
                            geometryType = 2;
                            values.AddRange(new List<double> { pointCount, geometryType });
                            values.AddRange(GeometryUtility.GetLineKeyPoints(follicle.ptD1StartX, follicle.ptD1StartY, follicle.ptD1EndX, follicle.ptD1EndY, viewPort));
                            values.AddRange(new List<double> { pointCount, geometryType });
                            values.AddRange(GeometryUtility.GetLineKeyPoints(follicle.ptD2StartX, follicle.ptD2StartY, follicle.ptD2EndX, follicle.ptD2EndY, viewPort));
                            // The edge contour is added only when both coordinate arrays exist and
                            // have equal length; nEdgePtsNum points are read from them.
                            if (follicle.vecEdgePtsX != null && follicle.vecEdgePtsY != null && follicle.vecEdgePtsX.Length == follicle.vecEdgePtsY.Length)
                            {
                                pointCount = follicle.nEdgePtsNum;
                                geometryType = 0;
                                values.AddRange(new List<double> { pointCount, geometryType });
                                for (var j = 0; j < pointCount; j++)
                                {
                                    values.AddRange(GetPointInViewPort(follicle.vecEdgePtsX[j], follicle.vecEdgePtsY[j], viewPort));
                                }
                            }
                        }
                    }

                    // The selected ovary is written in the same form as a follicle.
                    if (ovaryCount > 0 && parameters.sOvary != null)
                    {
                        var ovary = parameters.sOvary[selectedOvary.Item1];
                        pointCount = 2;
                        geometryType = 2;
                        values.AddRange(new List<double> { pointCount, geometryType });
                        values.AddRange(GeometryUtility.GetLineKeyPoints(ovary.ptD1StartX, ovary.ptD1StartY, ovary.ptD1EndX, ovary.ptD1EndY, viewPort));
                        values.AddRange(new List<double> { pointCount, geometryType });
                        values.AddRange(GeometryUtility.GetLineKeyPoints(ovary.ptD2StartX, ovary.ptD2StartY, ovary.ptD2EndX, ovary.ptD2EndY, viewPort));
                        if (ovary.vecEdgePtsX != null && ovary.vecEdgePtsY != null && ovary.vecEdgePtsX.Length == ovary.vecEdgePtsY.Length)
                        {
                            pointCount = ovary.nEdgePtsNum;
                            geometryType = 0;
                            values.AddRange(new List<double> { pointCount, geometryType });
                            for (var j = 0; j < pointCount; j++)
                            {
                                values.AddRange(GetPointInViewPort(ovary.vecEdgePtsX[j], ovary.vecEdgePtsY[j], viewPort));
                            }
                        }
                    }

                    return values.ToArray();
                }

                Logger.WriteLineInfo("{1} failed to recognize {0} type.", AIType, LogKeyWord);
                return null;
            }
        }

        /// <summary>
        /// AI calculator with its own executors, which also take a channel count, plus an edit mode
        /// that sends the caller's eleven landmarks to the native side.
        /// </summary>
        private class AILEVACalculator : AICalculator
        {
            private LevaCalculator LevaExecutor;
            private LevaEditCalculator LevaEditExecutor;

            /// <summary>
            /// Sets LevaExecutor and not the base Executor, because this class overrides
            /// OnCalculate and calls its own delegates.
            /// </summary>
            public AILEVACalculator(RecordParams calculatorId) : base(calculatorId, "LEVA")
            {
                LevaExecutor = AutoMeasureDLLProxy.PIA_doLEVAMeasure;
                DoRelease = AutoMeasureDLLProxy.PIA_doneLEVAMeasure;
                LevaEditExecutor = AutoMeasureDLLProxy.PIA_ModifyLEVAMeasure;
                SetLicensePath();
            }

            /// <summary>
            /// Accepts a contour of 1 to 300 points. Output: 7 values (six image measures and
            /// pixPerM), then 2 geometries: 11 landmark points of type 1, followed by the contour
            /// as type 0.
            /// </summary>
            protected override object CalGeometryInfo(IntRect viewPort, NativeArray grayBitmapData, IntSize imageSize, AutoMeasureDLLProxy.MeasureResult result, float pixPerM)
            {
                var contourSize = result.LEVAParameters.imageParams.LHcontourSize;
                // Also bounds the contour loop below; a size outside the range gives a log line
                // and null.
                if (contourSize > 0 && contourSize <= 300)
                {
                    var imageParams = result.LEVAParameters.imageParams;
                    var anatomys = result.LEVAParameters.anatomys;
                    var values = new List<double>();
                    // The 7 counts the six measures plus pixPerM, added on the next line.
                    double valueCount = 7;
                    values.Add(valueCount);
                    values.AddRange(new List<double> { imageParams.AP, imageParams.LR, imageParams.area, imageParams.circum, imageParams.L_LUG, imageParams.R_LUG, pixPerM });
                    double geometryCount = 2;
                    values.Add(geometryCount);
                    // One point for each of the 11 landmarks that follow.
                    double pointCount = 11;
                    double geometryType = 1;
                    values.AddRange(new List<double> { pointCount, geometryType });
                    values.AddRange(GetPointInViewPort(anatomys.S.x, anatomys.S.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.U.x, anatomys.U.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.PR.x, anatomys.PR.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.LL.x, anatomys.LL.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.RL.x, anatomys.RL.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.S_RL1.x, anatomys.S_RL1.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.RL_PR1.x, anatomys.RL_PR1.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.RL_PR2.x, anatomys.RL_PR2.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.PR_LL1.x, anatomys.PR_LL1.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.PR_LL2.x, anatomys.PR_LL2.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.LL_S1.x, anatomys.LL_S1.y, viewPort));
                    // The contour size was checked above, so the loop stays within the accepted
                    // 1–300 points.
                    pointCount = imageParams.LHcontourSize;
                    geometryType = 0;
                    values.AddRange(new List<double> { pointCount, geometryType });
                    for (var i = 0; i < pointCount; i++)
                    {
                        var point = imageParams.LHcontour[i];
                        values.AddRange(GetPointInViewPort(point.x, point.y, viewPort));
                    }

                    LogAiInfo(result);
                    return values.ToArray();
                }

                Logger.WriteLineInfo("{1} failed to recognize {0} type.", AIType, LogKeyWord);
                return null;
            }

            /// <summary>
            /// [5] equal to 1 selects edit mode, where landmarks from [6..27] are sent to the
            /// native side. Otherwise a default MeasureResult is sent. A native failure code
            /// returns as a one-element array; success returns the CalGeometryInfo layout.
            /// </summary>
            protected override object OnCalculate(double[] inputParameters, IntRect viewPort, float depth, float pixPerM,
                NativeArray grayBitmapData, IntSize imageSize, bool upDown, bool leftRight)
            {
                if (_aiPtr == IntPtr.Zero)
                {
                    return null;
                }

                var resultArray = new NativeArray(Marshal.SizeOf(typeof(AutoMeasureDLLProxy.MeasureResult)));
                try
                {
                    // Only exactly 1 selects edit mode.
                    var isEdit = inputParameters[5] == 1;
                    var measureResult = CreateMeasureResult(inputParameters, viewPort, isEdit);
                    // Writes the prepared struct into the native buffer before the call, so the
                    // edit routine can read the landmarks from it.
                    Marshal.StructureToPtr(measureResult, resultArray.Start, true);
                    int calResult;
                    // Both delegates get the channel count 4 and the same buffer, which they fill
                    // with the result.
                    if (isEdit)
                    {
                        calResult = LevaEditExecutor(_aiPtr, grayBitmapData.Start, imageSize.Width, imageSize.Height, 4, upDown, leftRight, resultArray.Start);
                    }
                    else
                    {
                        calResult = LevaExecutor(_aiPtr, grayBitmapData.Start, imageSize.Width, imageSize.Height, 4, upDown, leftRight, resultArray.Start);
                    }

                    // 0 means success; any other code is logged with the mode and returned to the
                    // caller.
                    if (calResult != 0)
                    {
                        Logger.WriteLineError("{0} fail to recognize, calResult={1}, edit={2}", AIType, calResult, isEdit);
                        return new double[] { calResult };
                    }

                    var result = (AutoMeasureDLLProxy.MeasureResult)Marshal.PtrToStructure(resultArray.Start, typeof(AutoMeasureDLLProxy.MeasureResult));
                    return CalGeometryInfo(viewPort, grayBitmapData, imageSize, result, pixPerM);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("{2} failed to recognize {1} ! ex:{0}", ex, AIType, LogKeyWord);
                    throw;
                }
                finally
                {
                    resultArray.Dispose();
                }
            }

            /// <summary>
            /// In edit mode with at least 28 parameters, it fills the eleven landmarks from
            /// normalized pairs at [6..27]. Otherwise it returns a default struct.
            /// </summary>
            private AutoMeasureDLLProxy.MeasureResult CreateMeasureResult(double[] inputParameters, IntRect viewPort, bool edit)
            {
                var result = new AutoMeasureDLLProxy.MeasureResult();
                // Both conditions must hold; an edit call with fewer than 28 entries sends a
                // default struct.
                if (inputParameters.Length >= 28 && edit)
                {
                    result.LEVAParameters.anatomys.S.x = (ushort)(inputParameters[6] * viewPort.Width);
                    result.LEVAParameters.anatomys.S.y = (ushort)(inputParameters[7] * viewPort.Height);
                    result.LEVAParameters.anatomys.U.x = (ushort)(inputParameters[8] * viewPort.Width);
                    result.LEVAParameters.anatomys.U.y = (ushort)(inputParameters[9] * viewPort.Height);
                    result.LEVAParameters.anatomys.PR.x = (ushort)(inputParameters[10] * viewPort.Width);
                    result.LEVAParameters.anatomys.PR.y = (ushort)(inputParameters[11] * viewPort.Height);
                    result.LEVAParameters.anatomys.LL.x = (ushort)(inputParameters[12] * viewPort.Width);
                    result.LEVAParameters.anatomys.LL.y = (ushort)(inputParameters[13] * viewPort.Height);
                    result.LEVAParameters.anatomys.RL.x = (ushort)(inputParameters[14] * viewPort.Width);
                    result.LEVAParameters.anatomys.RL.y = (ushort)(inputParameters[15] * viewPort.Height);
                    result.LEVAParameters.anatomys.S_RL1.x = (ushort)(inputParameters[16] * viewPort.Width);
                    result.LEVAParameters.anatomys.S_RL1.y = (ushort)(inputParameters[17] * viewPort.Height);
                    result.LEVAParameters.anatomys.RL_PR1.x = (ushort)(inputParameters[18] * viewPort.Width);
                    result.LEVAParameters.anatomys.RL_PR1.y = (ushort)(inputParameters[19] * viewPort.Height);
                    result.LEVAParameters.anatomys.RL_PR2.x = (ushort)(inputParameters[20] * viewPort.Width);
                    result.LEVAParameters.anatomys.RL_PR2.y = (ushort)(inputParameters[21] * viewPort.Height);
                    result.LEVAParameters.anatomys.PR_LL1.x = (ushort)(inputParameters[22] * viewPort.Width);
                    result.LEVAParameters.anatomys.PR_LL1.y = (ushort)(inputParameters[23] * viewPort.Height);
                    result.LEVAParameters.anatomys.PR_LL2.x = (ushort)(inputParameters[24] * viewPort.Width);
                    result.LEVAParameters.anatomys.PR_LL2.y = (ushort)(inputParameters[25] * viewPort.Height);
                    result.LEVAParameters.anatomys.LL_S1.x = (ushort)(inputParameters[26] * viewPort.Width);
                    result.LEVAParameters.anatomys.LL_S1.y = (ushort)(inputParameters[27] * viewPort.Height);
                }

                return result;
            }

            /// <summary>
            /// The measure and modify routines share this shape; two delegate types keep the two
            /// fields separate.
            /// </summary>
            private delegate int LevaCalculator(IntPtr aiPtr, IntPtr pWholeImage, int nSrcWidth, int nSrcHeight, int channels, bool isVerticalFlip, bool isHorizontalFlip, IntPtr result);

            private delegate int LevaEditCalculator(IntPtr aiPtr, IntPtr pWholeImage, int nSrcWidth, int nSrcHeight, int channels, bool isVerticalFlip, bool isHorizontalFlip, IntPtr result);
        }

        /// <summary>
        /// AI calculator with four measured values and eight landmark points. It uses the base
        /// OnCalculate, which passes it the inverted vertical flip.
        /// </summary>
        private class AIVASCalculator : AICalculator
        {
            public AIVASCalculator(RecordParams calculatorId) : base(calculatorId, "VAS")
            {
                Executor = AutoMeasureDLLProxy.PIA_doVASMeasure;
                DoRelease = AutoMeasureDLLProxy.PIA_doneVASMeasure;
                SetLicensePath();
            }

            /// <summary>
            /// Accepts any result whose reported size is non-zero. Output: 4 values, then 1
            /// geometry of 8 type-0 points normalized by the viewport.
            /// </summary>
            protected override object CalGeometryInfo(IntRect viewPort, NativeArray grayBitmapData, IntSize imageSize, AutoMeasureDLLProxy.MeasureResult result, float pixPerM)
            {
                // A size of 0 means nothing was recognized, which is logged and returned as null.
                if (result.VASParameters.size != 0)
                {
                    var parameterList = result.VASParameters.ParameterList;
                    var values = new List<double>();
                    double valueCount = 4;
                    values.Add(valueCount);
                    values.AddRange(new List<double> { parameterList.BSD, parameterList.UTA, parameterList.RA, parameterList.DB });
                    double geometryCount = 1;
                    values.Add(geometryCount);
                    double pointCount = 8;
                    double geometryType = 0;
                    values.AddRange(new List<double> { pointCount, geometryType });
                    var anatomys = result.VASParameters.AnatomyList;
                    values.AddRange(GetPointInViewPort(anatomys.S.x, anatomys.S.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.U.x, anatomys.U.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.E.x, anatomys.E.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.R.x, anatomys.R.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.V.x, anatomys.V.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.RefP.x, anatomys.RefP.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.DBFoot.x, anatomys.DBFoot.y, viewPort));
                    values.AddRange(GetPointInViewPort(anatomys.BSDFoot.x, anatomys.BSDFoot.y, viewPort));
                    LogAiInfo(result);
                    return values.ToArray();
                }

                Logger.WriteLineInfo("{1} failed to recognize {0} type.", AIType, LogKeyWord);
                return null;
            }
        }

        private class AutoVesselDiamCalculator : AutoCalculatorBase
        {
            public AutoVesselDiamCalculator() : base(RecordParams.AM_MEASURE_VESSEL_DIAM)
            {
            }

            /// <summary>
            /// Needs exactly 11 parameters: [6] and [7] are a common point, [8] a direction, [9]
            /// and [10] a start point, all normalized. Returns a FormatResult line of two points,
            /// or null. Exceptions are logged and turned into null rather than thrown.
            /// </summary>
            protected override object OnCalculate(double[] inputParamters, IntRect viewPort, float depth, float pixPerM, NativeArray grayBitmapData, IntSize imageSize, bool updown, bool leftright)
            {
                try
                {
                    // Any other parameter count falls through and returns null.
                    if (inputParamters.Length == 11)
                    {
                        // Each double is cast to float before it is multiplied by the integer
                        // width, so the point is a float pixel coordinate.
                        var commonPoint = new AutoMeasureDLLProxy.FPoint
                        {
                            X = (float)inputParamters[6] * viewPort.Width,
                            Y = (float)inputParamters[7] * viewPort.Height
                        };
                        var direction = (int)inputParamters[8];
                        var volumeStart = new AutoMeasureDLLProxy.FPoint
                        {
                            X = (float)inputParamters[9] * viewPort.Width,
                            Y = (float)inputParamters[10] * viewPort.Height
                        };
                        // Inputs outside the viewport are rejected before the native call.
                        if (!IsPointValid(commonPoint, viewPort) || !IsPointValid(volumeStart, viewPort))
                        {
                            Logger.WriteLineInfo("AutoVesselDiamCalculator: commanPoint or volumeStart is invalid");
                            return null;
                        }

                        var startPoint = new AutoMeasureDLLProxy.FPoint();
                        var endPoint = new AutoMeasureDLLProxy.FPoint();
                        var result = AutoMeasureDLLProxy.PIA_AutoMeasureVIT(grayBitmapData.Start, imageSize, commonPoint, direction, volumeStart, ref startPoint, ref endPoint, pixPerM);
                        // The output must succeed with 1, and both returned points must lie inside
                        // the viewport.
                        if (result == 1 && IsPointValid(startPoint, viewPort) && IsPointValid(endPoint, viewPort))
                        {
                            var points = new List<AutoMeasureDLLProxy.FPoint> { startPoint, endPoint };
                            var geometry = new AutoMeasureGeometry(AutoMeasureDLLProxy.GeometryType.StraightLine, points);
                            return FormatResult(viewPort, 0, null, new AutoMeasureGeometry[] { geometry });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This calculator catches and logs, while the AI calculators rethrow.
                    Logger.WriteLineError("AutoVesselDiamCalculator: OnCalculate exception. e = {0}", ex);
                }

                return null;
            }

            /// <summary>
            /// Half-open check: 0 ≤ X &lt; width and 0 ≤ Y &lt; height. Example: for width 640, X =
            /// 640 is rejected.
            /// </summary>
            protected static bool IsPointValid(AutoMeasureDLLProxy.FPoint point, IntRect viewPort)
            {
                return point.X >= 0 && point.X < viewPort.Width && point.Y >= 0 && point.Y < viewPort.Height;
            }
        }

        /// <summary>
        /// Runs the uterine module and returns geometry slot 0 as normalized points.
        /// </summary>
        private class AutoUterineCalculator : AutoCalculatorBase
        {
            protected Calculator Executor;
            /// <summary>
            /// Own static pointer, created by InitLib when the registry is built.
            /// </summary>
            protected static IntPtr _aiPtr = IntPtr.Zero;

            public AutoUterineCalculator(RecordParams calculatorId) : base(calculatorId)
            {
                Executor = AutoMeasureDLLProxy.PIA_doUterineMeasure;
            }

            /// <summary>
            /// Creates the pointer only while it is zero.
            /// </summary>
            public static void InitLib()
            {
                if (_aiPtr == IntPtr.Zero)
                {
                    _aiPtr = AutoMeasureDLLProxy.PIA_createUterineModuleManager();
                }
            }

            /// <summary>
            /// Returns a List&lt;double&gt; of normalized x,y pairs rather than a double[] like
            /// most calculators, holding geometry slot 0's points.
            /// </summary>
            protected override object OnCalculate(double[] inputParamters, IntRect viewPort, float depth, float pixPerM, NativeArray grayBitmapData, IntSize imageSize, bool updown, bool leftright)
            {
                var values = new List<double>();
                // Slot 0 is cast to int as the view type.
                var viewType = (int)inputParamters[0];
                using (var geometries = new Geometries())
                {
                    var geoCount = 0;
                    // Fills the geometry slots in place through their native buffers and reports
                    // the count through geoCount.
                    Executor(_aiPtr, grayBitmapData.Start, imageSize.Width, imageSize.Height, viewType, updown, leftright, geometries.InnerArray, ref geoCount);
                    // Reads Length() / 4 floats from slot 0 as x,y pairs, each normalized by the
                    // viewport width or height.
                    var points = new FloatAccessor(geometries[0].GeometryPoint, geometries[0].Length() / 4);
                    for (var i = 0; i < geometries[0].Length() / 4; i += 2)
                    {
                        values.Add(points[i] / viewPort.Width);
                        values.Add(points[i + 1] / viewPort.Height);
                    }
                }

                return values;
            }

            protected delegate int Calculator(IntPtr aiPtr, IntPtr pWholeImage, int nSrcWidth, int nSrcHeight, int viewType, bool isVerticalFlip, bool isHorizontalFlip, [In, Out] AutoMeasureDLLProxy.Geometry[] geometryPoint, ref int geometryCount);
        }
    }
}
