/*
 * Reads measurement values out of a software scan-converted color bitmap that is held in one
 * native buffer. Flow velocity samples pixels of that buffer at a point or along a line and scales
 * them by the Nyquist record. That buffer is filled by InitializeColorBitmap, either when it is
 * empty or through SetDmrParam. Strain and shear-wave requests refill the same buffer on every
 * call under the caller's lock. They then pass it, with trace points or rectangles, to the
 * ElastoMeasureLibProxy and convert the gray-level statistics it returns into physical values.
 * Enable must create that proxy before strain or shear-wave results can appear; Disable releases
 * the buffer and Dispose releases the proxy.
 */
using System;
using System.Collections.Generic;
using static Alsaren.ProcessUnits.DisplayLib.AutoMeasureDLLProxy;
using Alsaren.DataManager;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.DopActivitor;
using static Alsaren.ProcessUnits.DisplayLib.DopActivitor.Alg;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;
using Alsaren.Utilities;
using IntPoint = Alsaren.DataTypes.IntPoint;
using IntRect = Alsaren.Infrastructure.DataTypes.IntRect;
using IntSize = Alsaren.Infrastructure.DataTypes.IntSize;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.FlowVelocity
{
    /// <summary>
    /// Flow velocity calculation.
    /// </summary>
    internal class FlowVelCalculator : IFlowVelCalculator
    {
        /// <summary>
        /// ColorBitmap数据
        /// </summary>
        private readonly NativeArray _colorBitmapData = new NativeArray(0);

        /// <summary>
        /// 算法库的ElastoMeasure.dll的代理Handle
        /// </summary>
        private ElastoMeasureLibProxy _elastoMeasureHandle = null;

        /// <summary>
        /// Strain最大值对应的字节值
        /// </summary>
        private const byte MaxStrainByChar = 255;

        /// <summary>
        /// 创建一个流速计算器
        /// </summary>
        /// <returns></returns>
        public static IFlowVelCalculator CreateFlowVelCalculator()
        {
            // A calculator is created only on Windows; on any other OS the error is logged and
            // null is returned, so callers must check for null.
            if (ServiceManager.Os.IsWin())
                return new FlowVelCalculator();

            Logger.WriteLineError("Not Support FlowVelCalculator.");
            return null;
        }

        /// <summary>
        /// 计算流速
        /// </summary>
        /// <param name="paramName">目标参数名称</param>
        /// <param name="placement">坐标</param>
        /// <param name="paramter">参数</param>
        /// <param name="returnValue">结果</param>
        /// <param name="scanConvertLock">扫描转换锁</param>
        public void Calculate(RecordParams paramName, object placement, FlowVelFetchParameter paramter, ref object returnValue, object scanConvertLock)
        {
            // Any paramName other than these three leaves returnValue as it came in. Only the
            // strain and shear-wave path uses scanConvertLock.
            switch (paramName)
            {
                case RecordParams.FlowVelocityRaw:
                    // The bitmap is built lazily: only an empty buffer triggers
                    // InitializeColorBitmap, and later calls read whatever the buffer already
                    // holds.
                    if (_colorBitmapData.Length == 0)
                        InitializeColorBitmap(paramter);

                    CalculateFlowVel(placement, paramter, ref returnValue);
                    break;
                case RecordParams.Strain:
                case RecordParams.ShearWaveElasto:
                    CalculateStrain(placement, paramter, paramName, ref returnValue, scanConvertLock);
                    break;
            }
        }

        /// <summary>
        /// 计算流速
        /// </summary>
        /// <param name="placement">坐标</param>
        /// <param name="paramter">参数</param>
        /// <param name="returnValue">结果</param>
        private void CalculateFlowVel(object placement, FlowVelFetchParameter paramter, ref object returnValue)
        {
            double nyquistVel;
            // Without a Nyquist record nothing is computed and returnValue keeps its incoming
            // value.
            var hasValue = paramter.GraphTransformParam.ModeRecords[1].TryGetParameter(RecordParams.Nyquist, out nyquistVel, paramter.GraphTransformParam.DataMgrTimeStamp);
            if (hasValue)
            {
                var paramRect = paramter.SwGraphTransformer.ViewPort;
                // Viewport width and height in pixels; the width also serves as the row length
                // when FetchFlowVelocity indexes the buffer.
                var imageW = paramRect.Right - paramRect.Left;
                var imageH = paramRect.Bottom - paramRect.Top;

                var result = new List<double>();
                // placement must be a double array of normalized coordinates, or the cast throws.
                // Two values mean one point, four mean a line, and any other length yields no
                // samples.
                var location = (double[])placement;
                if (location.Length == 2)
                {
                    // Normalized coordinates scale by size minus one, so 1.0 maps to the last
                    // column. For example, with imageW 101, 0.5 gives X 50 and 1.0 gives X 100.
                    var pos = new IntPoint { X = (int)(location[0] * (imageW - 1)), Y = (int)(location[1] * (imageH - 1)) };
                    var vel = FetchFlowVelocity(pos, imageW, nyquistVel, _colorBitmapData);
                    result.Add(vel);
                }
                else if (location.Length == 4)
                {
                    var startPos = new IntPoint();
                    var endPos = new IntPoint();
                    startPos.X = (int)(location[0] * (imageW - 1));
                    startPos.Y = (int)(location[1] * (imageH - 1));
                    endPos.X = (int)(location[2] * (imageW - 1));
                    endPos.Y = (int)(location[3] * (imageH - 1));

                    // Picks the major axis: when the horizontal extent is larger, the walk takes
                    // one sample per column, so no column of the line is skipped.
                    if (startPos.X != endPos.X && Math.Abs(startPos.X - endPos.X) > Math.Abs(startPos.Y - endPos.Y))
                    {
                        var iteratorPos = new IntPoint();
                        // Slope of y over x. For example, start (0,0) and end (4,2) give deltaK
                        // 0.5, and x = 0..3 yields y = 0, 0, 1, 1. The end point itself is
                        // excluded because the loop stops on reaching endPos.X.
                        var deltaK = (double)(startPos.Y - endPos.Y) / (startPos.X - endPos.X);
                        var increment = endPos.X > startPos.X ? 1 : -1;
                        for (var x = startPos.X; x != endPos.X; x += increment)
                        {
                            iteratorPos.X = x;
                            iteratorPos.Y = (int)(deltaK * (x - startPos.X) + startPos.Y);
                            var vel = FetchFlowVelocity(iteratorPos, imageW, nyquistVel, _colorBitmapData);
                            result.Add(vel);
                        }
                    }
                    else if (startPos.Y != endPos.Y)
                    {
                        var iteratorPos = new IntPoint();
                        // Steep lines, and lines with equal extents, step one row at a time
                        // instead. If start and end coincide, neither branch runs and no sample is
                        // taken.
                        var deltaK = (double)(startPos.X - endPos.X) / (startPos.Y - endPos.Y);
                        var increment = endPos.Y > startPos.Y ? 1 : -1;
                        for (var y = startPos.Y; y != endPos.Y; y += increment)
                        {
                            iteratorPos.X = (int)(deltaK * (y - startPos.Y) + startPos.X);
                            iteratorPos.Y = y;
                            var vel = FetchFlowVelocity(iteratorPos, imageW, nyquistVel, _colorBitmapData);
                            result.Add(vel);
                        }
                    }
                }

                // returnValue is replaced only when at least one sample was fetched.
                if (result.Count > 0)
                    returnValue = result.ToArray();
            }
        }

        /// <summary>
        /// 计算strain或SWE
        /// </summary>
        /// <param name="placement"></param>
        /// <param name="paramter"></param>
        /// <param name="paramName"></param>
        /// <param name="returnValue"></param>
        /// <param name="scanConvertLock"></param>
        private void CalculateStrain(object placement, FlowVelFetchParameter paramter, RecordParams paramName, ref object returnValue, object scanConvertLock)
        {
            var location = (double[])placement;
            // Layout: [0] is the measure type, [1] is the point count, normalized coordinates
            // follow, and the last element is the shear-wave kind read further down. Shorter
            // arrays return with returnValue unchanged.
            if (location == null || location.Length < 7)//至少7个元素
                return;

            var paramRect = paramter.SwGraphTransformer.ViewPort;
            var imageW = paramRect.Right - paramRect.Left;
            var imageH = paramRect.Bottom - paramRect.Top;

            var measureType = (int)location[0];
            var pointsNum = (int)location[1];
            var iterator = 2;//Type和Points数段占据前两个数

            var measurePoints = new List<FPoint>();
            var circleROI = IntRect.Empty;
            var circleROI2 = IntRect.Empty;
            //Trace，记录画线绘制的点
            if (measureType == 0)
                for (int i = iterator; i < location.Length; i += 2)
                {
                    // Trace type 0 turns consecutive coordinate pairs into pixel points. It stops
                    // once pointsNum points are collected or the array runs out.
                    var fltPoint = new FPoint { X = (float)location[i] * imageW, Y = (float)location[i + 1] * imageH };
                    measurePoints.Add(fltPoint);
                    if (measurePoints.Count == pointsNum)
                        break;
                }

            //Circle测量，前面的值对应第一个圆形ROI，如果点数为4，后面的值对应第二个圆形ROI
            if (measureType == 3)
            {
                var x = location[iterator] * imageW;
                var y = location[iterator + 1] * imageH;
                var x2 = location[iterator + 2] * imageW;
                var y2 = location[iterator + 3] * imageH;
                // Circle type 3 reads four values, x, y, x2 and y2, as top-left and opposite
                // corner; the rectangle stores the difference as its size. For example, with
                // imageW 200, values 0.1 and 0.3 give x 20 and width 40.
                circleROI = new IntRect((int)x, (int)y, (int)(x2 - x), (int)(y2 - y));

                if (pointsNum == 4)
                {
                    // With four points, the second rectangle's four values start right after the
                    // first, at index 2 + 4 = 6.
                    iterator += pointsNum;
                    x = location[iterator] * imageW;
                    y = location[iterator + 1] * imageH;
                    x2 = location[iterator + 2] * imageW;
                    y2 = location[iterator + 3] * imageH;
                    circleROI2 = new IntRect((int)x, (int)y, (int)(x2 - x), (int)(y2 - y));
                }
            }

            var imageSize = new IntSize { Width = imageW, Height = imageH };

            var bitsPerPixel = paramter.SwGraphTransformer.BitsPerPixel;
            // Unlike InitializeColorBitmap, this path sizes the row stride from BitsPerPixel.
            var displaySpace = DisplaySetting.GetDisplaySpace(bitsPerPixel, imageW);
            var colorBitmapSize = displaySpace * imageH;
            // The buffer is reallocated only when it is too small or more than 10240 bytes larger
            // than needed; otherwise it is reused. Only the needed span is zeroed, so the
            // transform starts from a blank image.
            if (_colorBitmapData.Length < colorBitmapSize || _colorBitmapData.Length > colorBitmapSize + 1024 * 10)
                _colorBitmapData.Resize(colorBitmapSize);
            NativeMemory.MemZero(_colorBitmapData.Start, colorBitmapSize);

            var viewPortTemp = paramRect;
            // Shifting the viewport to the origin makes the transform write from the start of the
            // buffer, which matches the zero-based coordinates computed above.
            viewPortTemp.Offset(-paramRect.Left, -paramRect.Top);
            bool pureGraphTransform;
            // The lock serializes this scan conversion with any other code that holds the same
            // lock object.
            lock (scanConvertLock)
            {
                pureGraphTransform = paramter.SwGraphTransformer.SwSconvColorPureGraphTransform(paramter.GraphTransformParam, _colorBitmapData, viewPortTemp);
            }

            // If the transform fails or Enable never created the proxy, no result is produced and
            // returnValue stays unchanged.
            if (pureGraphTransform && _elastoMeasureHandle != null)
            {
                switch (paramName)
                {
                    case RecordParams.Strain:
                        ElastoMeasureLibProxy.EiResult eieResult = default(ElastoMeasureLibProxy.EiResult);

                        // For a trace, the points are wrapped into a single trace geometry for the
                        // library call; the using block disposes the geometry afterwards.
                        if (measureType == 0)
                            using (var geo = new AutoCalculatorBase.Geometries(1))
                            {
                                geo.InitGeometry(measurePoints.ToArray(), 0, GeometryType.Trace, measurePoints.Count);
                                _elastoMeasureHandle.CalcEi(_colorBitmapData.Start, imageSize, geo.InnerArray, ref eieResult);
                            }

                        // One ellipse ROI is measured for two points and two ellipses for four.
                        // Any other count leaves eieResult at its default, and that default is
                        // still processed below.
                        if (measureType == 3)
                            switch (pointsNum)
                            {
                                case 2:
                                    _elastoMeasureHandle.CalcAllValueInEllipseEi(_colorBitmapData.Start, imageSize, circleROI, ref eieResult);
                                    break;
                                case 4:
                                    _elastoMeasureHandle.CalcAllValueInTwoEllipseEi(_colorBitmapData.Start, imageSize, circleROI, circleROI2, ref eieResult);
                                    break;
                            }

                        ProcessStrainResult(paramter, eieResult, ref returnValue);
                        break;
                    case RecordParams.ShearWaveElasto:
                        ElastoMeasureLibProxy.SweResult tempShearWaveResult = default(ElastoMeasureLibProxy.SweResult);

                        if (measureType == 0)
                            using (var geo = new AutoCalculatorBase.Geometries(1))
                            {
                                geo.InitGeometry(measurePoints.ToArray(), 0, GeometryType.Trace, measurePoints.Count);
                                _elastoMeasureHandle.CalcSwe(_colorBitmapData.Start, imageSize, geo.InnerArray, ref tempShearWaveResult);
                            }

                        if (measureType == 3)
                        {
                            _elastoMeasureHandle.CalcAllValueInEllipse(_colorBitmapData.Start, imageSize, circleROI, ref tempShearWaveResult);
                        }

                        // The last placement element selects the shear-wave output kind used by
                        // ProcessSwvResult and CalculateMaxValue.
                        var swvkind = location[location.Length - 1];
                        ProcessSwvResult(paramter, tempShearWaveResult, swvkind, ref returnValue);
                        break;
                }
            }
        }

        /// <summary>
        /// 处理Strain计算结果
        /// </summary>
        /// <param name="paramter"></param>
        /// <param name="eiResult"></param>
        /// <param name="returnValue"></param>
        private void ProcessStrainResult(FlowVelFetchParameter paramter, ElastoMeasureLibProxy.EiResult eiResult, ref object returnValue)
        {
            double dynamicRange;
            // The dynamic range is read from the image processing resource at EIdrIndex and scales
            // every gray-to-strain conversion below.
            _elastoMeasureHandle.ReadResource(paramter.ImagePpRes.Handle, paramter.EIdrIndex, out dynamicRange);

            object maxStrainValue = null;
            var hasMaxStrain = paramter.GraphTransformParam.ModeRecords[1].TryGetParameter(RecordParams.EiMaxStrain, out maxStrainValue, paramter.GraphTransformParam.DataMgrTimeStamp);
            // This fallback only feeds the conversions; without the max-strain record the method
            // returns null further down anyway.
            var maxStrain = 0.025;
            if (hasMaxStrain)
                maxStrain = Convert.ToDouble(maxStrainValue);

            var meanGray = eiResult.Mean;
            // For example, maxStrain 0.025, dynamicRange 2 and a gray mean of 127.5 give 0.025 * 2
            // * 127.5 / 255 = 0.025.
            var mean = CalculateEiStrainValue(maxStrain, dynamicRange, eiResult.Mean);
            var min = CalculateEiStrainValue(maxStrain, dynamicRange, eiResult.Min);
            var max = CalculateEiStrainValue(maxStrain, dynamicRange, eiResult.Max);
            var stdDev = CalculateEiStrainValue(maxStrain, dynamicRange, eiResult.StdDev);

            // The result is rejected when the record is missing, when the gray mean is not
            // positive, or when the converted mean is not strictly between 0 and maxStrain.
            if (!hasMaxStrain || meanGray <= 0 || mean >= maxStrain || mean <= 0)
            {
                returnValue = null;
                return;
            }

            var result = new List<double>();
            result.AddRange(new[] { mean, max, min, stdDev });
            var count = 0;
            // The histogram index is the gray level. Each non-empty bin is appended as a (strain,
            // percent) pair, and count tallies those pairs.
            for (var i = 0; i < eiResult.ValuePercent.Length; i++)
            {
                if (eiResult.ValuePercent[i] > 0)
                {
                    var strain = CalculateEiStrainValue(maxStrain, dynamicRange, i);
                    result.Add(strain);
                    result.Add(eiResult.ValuePercent[i]);
                    count++;
                }
            }

            // The final layout is [count, mean, max, min, stdDev, strainRange, pairs...]:
            // inserting at 0 shifts the four statistics to 1..4, and strainRange then goes in at
            // 5.
            result.Insert(0, count);
            // strainRange is the strain that gray 255 maps to, the full scale of the conversion.
            var strainRange = maxStrain * dynamicRange;
            result.Insert(5, strainRange);
            returnValue = result.ToArray();
        }

        /// <summary>
        /// 由灰度值计算Strain值
        /// </summary>
        private static double CalculateEiStrainValue(double maxStrain, double dynamicRange, double grayValue)
        {
            // Linear map from the 0..255 gray scale onto 0..maxStrain*dynamicRange.
            return maxStrain * dynamicRange * grayValue / MaxStrainByChar;
        }

        /// <summary>
        /// 处理SWE计算结果
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="tempShearWaveResult"></param>
        /// <param name="swvkind"></param>
        /// <param name="returnValue"></param>
        private void ProcessSwvResult(FlowVelFetchParameter parameter, ElastoMeasureLibProxy.SweResult tempShearWaveResult, double swvkind, ref object returnValue)
        {
            object rangeValue;
            var hasRange = parameter.GraphTransformParam.ModeRecords[1].TryGetParameter(RecordParams.SwvDynamicRange, out rangeValue, parameter.GraphTransformParam.DataMgrTimeStamp);
            // Without the dynamic-range record, no shear-wave result is produced and returnValue
            // is set to null.
            if (!hasRange)
            {
                returnValue = null;
                return;
            }

            var dynamicRange = Convert.ToDouble(rangeValue);
            // maxValue is expressed in the same unit as the selected kind and caps the
            // distribution below.
            var maxValue = CalculateMaxValue(swvkind, dynamicRange);
            var overMaxPercent = 0d;
            // velScale converts a gray level into a velocity; 1 is passed as the last argument of
            // the lookup.
            var velScale = parameter.ImagePpRes.GetValue("ShearWaveElasto_Processing", "MaxSWV", 1d);
            var mean = double.NaN;
            var max = double.NaN;
            var min = double.NaN;
            var stdDev = double.NaN;
            var median = double.NaN;
            var iqr = double.NaN;
            var iqrMedRatio = double.NaN;
            // The reliability index is rescaled from 0..255 to 0..100; for example, 255 gives 100
            // and 51 gives 20.
            var reliability = tempShearWaveResult.RlbIndex / 255d * 100d;
            var distribution = new List<double>();

            // Kind 1 reports velocities from the first statistics set. In its histogram, the index
            // itself is the gray level.
            if (NumericTools.AlmostEquals(swvkind, 1d, 1e-06))
            {
                mean = CalculateSwvValue(velScale, tempShearWaveResult.MeanValue);
                max = CalculateSwvValue(velScale, tempShearWaveResult.MaxValue);
                min = CalculateSwvValue(velScale, tempShearWaveResult.MinValue);
                stdDev = CalculateSwvValue(velScale, tempShearWaveResult.StdDev);
                median = CalculateSwvValue(velScale, tempShearWaveResult.MedValue);
                iqr = CalculateSwvValue(velScale, tempShearWaveResult.IQR);
                iqrMedRatio = tempShearWaveResult.IQR_MED_Ratio1;
                for (var i = 0; i < tempShearWaveResult.value1Percent.Length; i++)
                {
                    if (tempShearWaveResult.value1Percent[i] > 0)
                    {
                        // Bins whose value reaches maxValue are not listed one by one; their
                        // percentages are summed into overMaxPercent.
                        var swv = CalculateSwvValue(velScale, i);
                        if (swv >= maxValue)
                        {
                            overMaxPercent += tempShearWaveResult.value1Percent[i];
                        }
                        else
                        {
                            distribution.Add(swv);
                            distribution.Add(tempShearWaveResult.value1Percent[i]);
                        }
                    }
                }
            }

            if (NumericTools.AlmostEquals(swvkind, 2d, 1e-06))
            {
                // Kind 2 uses the second statistics set, where each bin carries its own gray in
                // value2, and squares the velocity times 3 through CalculateE.
                mean = CalculateE(velScale, tempShearWaveResult.MeanValue2);
                max = CalculateE(velScale, tempShearWaveResult.MaxValue2);
                min = CalculateE(velScale, tempShearWaveResult.MinValue2);
                stdDev = CalculateE(velScale, tempShearWaveResult.StdDev2);
                median = CalculateE(velScale, tempShearWaveResult.MedValue2);
                iqr = CalculateE(velScale, tempShearWaveResult.IQR2);
                iqrMedRatio = tempShearWaveResult.IQR_MED_Ratio2;
                for (var i = 0; i < tempShearWaveResult.value2.Length; i++)
                {
                    if (tempShearWaveResult.PercentOfValue2[i] > 0)
                    {
                        var gray = tempShearWaveResult.value2[i];
                        var e = CalculateE(velScale, gray);
                        if (e >= maxValue)
                        {
                            overMaxPercent += tempShearWaveResult.PercentOfValue2[i];
                        }
                        else
                        {
                            distribution.Add(e);
                            distribution.Add(tempShearWaveResult.PercentOfValue2[i]);
                        }
                    }
                }
            }

            if (NumericTools.AlmostEquals(swvkind, 3d, 1e-06))
            {
                // Kind 3 reads the same second set but uses the plain squared velocity from
                // CalculateG.
                mean = CalculateG(velScale, tempShearWaveResult.MeanValue2);
                max = CalculateG(velScale, tempShearWaveResult.MaxValue2);
                min = CalculateG(velScale, tempShearWaveResult.MinValue2);
                stdDev = CalculateG(velScale, tempShearWaveResult.StdDev2);
                median = CalculateG(velScale, tempShearWaveResult.MedValue2);
                iqr = CalculateG(velScale, tempShearWaveResult.IQR2);
                iqrMedRatio = tempShearWaveResult.IQR_MED_Ratio2;
                for (var i = 0; i < tempShearWaveResult.value2.Length; i++)
                {
                    if (tempShearWaveResult.PercentOfValue2[i] > 0)
                    {
                        var gray = tempShearWaveResult.value2[i];
                        var g = CalculateG(velScale, gray);
                        if (g >= maxValue)
                        {
                            overMaxPercent += tempShearWaveResult.PercentOfValue2[i];
                        }
                        else
                        {
                            distribution.Add(g);
                            distribution.Add(tempShearWaveResult.PercentOfValue2[i]);
                        }
                    }
                }
            }

            // The pooled bins become one final pair at maxValue, so the distribution ends with the
            // overflow share.
            if (overMaxPercent > 0)
            {
                distribution.Add(maxValue);
                distribution.Add(overMaxPercent);
            }

            // The result is rejected when the range is NaN or any of mean, max and min is not
            // positive. An unrecognised kind leaves the statistics NaN, which these comparisons do
            // not catch, so the array is still built with NaN values.
            if (double.IsNaN(dynamicRange) || mean <= 0 || max <= 0 || min <= 0)
            {
                returnValue = null;
                return;
            }

            var distributionCount = distribution.Count;
            // The layout is ten header values, then the pairs. distributionCount counts doubles,
            // not pairs, including the overflow pair, so a reader takes distributionCount / 2
            // pairs after the header.
            distribution.InsertRange(0, new[] { mean, max, min, stdDev, reliability, median, iqr, iqrMedRatio, maxValue, distributionCount });
            returnValue = distribution.ToArray();
        }

        /// <summary>
        /// 根据SWE类型计算最大值
        /// </summary>
        private static double CalculateMaxValue(double sweiKind, double dynamicRange)
        {
            // For example, dynamicRange 5 gives a cap of 5 for velocity, 75 for kind 2 and 25 for
            // kind 3, matching CalculateSwvValue, CalculateE and CalculateG applied to the same
            // velocity.
            if (NumericTools.AlmostEquals(sweiKind, 1d, 1e-06))
                return dynamicRange;
            if (NumericTools.AlmostEquals(sweiKind, 2d, 1e-06))
                return 3d * dynamicRange * dynamicRange;
            if (NumericTools.AlmostEquals(sweiKind, 3d, 1e-06))
                return dynamicRange * dynamicRange;
            return double.NaN;
        }

        /// <summary>
        /// 由灰度值计算剪切波速度
        /// </summary>
        private static double CalculateSwvValue(double velScale, double swv)
        {
            // For example, velScale 10 and gray 51 give 10 * 51 / 255 = 2.
            return velScale * swv / 255d;
        }

        /// <summary>
        /// 由灰度值计算杨氏模量
        /// </summary>
        private static double CalculateE(double velScale, double e)
        {
            // This is three times the squared velocity; with velScale 10 and gray 51 the velocity
            // is 2, so the result is 12.
            return 3d * (e * velScale / 255d) * (e * velScale / 255d);
        }

        /// <summary>
        /// 由灰度值计算剪切模量
        /// </summary>
        private static double CalculateG(double velScale, double g)
        {
            // This is the squared velocity; with velScale 10 and gray 51 the result is 4.
            return (g * velScale / 255d) * (g * velScale / 255d);
        }

        public void Disable()
        {
            // Only the bitmap buffer is released here; the proxy stays alive for the next Enable.
            ResetColorBitmap();
        }

        public void Dispose()
        {
            // Nulling the handle lets a later Enable create a new proxy; the bitmap buffer is not
            // touched here.
            if (_elastoMeasureHandle != null)
            {
                _elastoMeasureHandle.Dispose();
                _elastoMeasureHandle = null;
            }
        }

        public void Enable()
        {
            // A proxy is created only once. If creation throws, the error is logged and the handle
            // stays null, so strain and shear-wave requests return nothing until a later Enable
            // succeeds.
            if (_elastoMeasureHandle == null)
            {
                try
                {
                    _elastoMeasureHandle = new ElastoMeasureLibProxy();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("FlowVelCalculator.Enabled failed. ex:{0}", ex);
                }
            }
        }

        /// <summary>
        /// 初始化ColorBitmap数据
        /// </summary>
        /// <param name="paramter"></param>
        private void InitializeColorBitmap(FlowVelFetchParameter paramter)
        {
            // Any exception during initialization is logged and swallowed, so callers never see a
            // failure here.
            try
            {
                var paramRect = paramter.SwGraphTransformer.ViewPort;
                var colorFormat = paramter.SwGraphTransformer.BfColorFormat;
                var imageW = paramRect.Right - paramRect.Left;
                var imageH = paramRect.Bottom - paramRect.Top;
                // The row stride here comes from BfColorFormat, and the buffer sizing follows the
                // same rules as in CalculateStrain.
                var displaySpace = DisplaySetting.GetDisplaySpace(colorFormat, imageW);
                var colorBitmapSize = displaySpace * imageH;
                if (_colorBitmapData.Length < colorBitmapSize || _colorBitmapData.Length > colorBitmapSize + 1024 * 10)
                    _colorBitmapData.Resize(colorBitmapSize);
                NativeMemory.MemZero(_colorBitmapData.Start, colorBitmapSize);

                var viewPortTemp = paramRect;
                viewPortTemp.Offset(-paramRect.Left, -paramRect.Top);
                // This transform runs without scanConvertLock.
                var pureGraphTransform = paramter.SwGraphTransformer.SwSconvColorPureGraphTransform(paramter.GraphTransformParam, _colorBitmapData, viewPortTemp);
                // A failed transform releases the buffer instead of keeping a blank image.
                if (!pureGraphTransform)
                    ResetColorBitmap();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Failed InitializeColorBitmap for CFVP!ex:{0}", ex);
            }
        }

        public void ResetColorBitmap()
        {
            // This shares its effect with Disable and with the stop branch of SetDmrParam.
            _colorBitmapData.Dispose();
        }

        public void SetDmrParam(bool start, FlowVelFetchParameter paramter)
        {
            // Starting builds the bitmap at once; stopping releases it.
            if (start)
                InitializeColorBitmap(paramter);
            else
                ResetColorBitmap();
        }

        /// <summary>
        /// 获取指定位置的流速
        /// </summary>
        /// <param name="position">位置</param>
        /// <param name="imageWidth">图像宽度</param>
        /// <param name="nyquistVel">Nyquist速度</param>
        /// <param name="colorBitmapData">ColorBitmap数据</param>
        /// <returns></returns>
        private unsafe double FetchFlowVelocity(IntPoint position, int imageWidth, double nyquistVel, NativeArray colorBitmapData)
        {
            // The buffer is read as 32-bit pixels, with imageWidth pixels per row. The pointer is
            // not range-checked, so the position must lie inside the image.
            var pixel = (int*)colorBitmapData.Start.ToPointer() + position.Y * imageWidth + position.X;
            // Only the low byte carries the velocity, read as a signed value from -128 to 127.
            var velByte = (sbyte)(*pixel & 255);
            // For example, byte 64 gives 64 / 127.5 ≈ 0.502 of the Nyquist velocity, and -128
            // gives about -1.004 of it.
            var vel = velByte / 127.5 * nyquistVel;
            // The result is clamped to plus or minus the Nyquist velocity, so -128 yields exactly
            // -nyquistVel, and then scaled by 100.
            return Math.Max(Math.Min(nyquistVel, vel), -nyquistVel) * 100d;
        }
    }
}
