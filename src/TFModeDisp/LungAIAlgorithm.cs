/*
 * Calls the native AutoMeasureDLLProxy routines for pneumothorax detection, pleural-line
 * detection, B-line detection and pneumothorax colour mapping, treating a positive native return
 * as success. The managed PleuralLineDataInfo is turned into the native PleuralLineInfo struct
 * before each call that needs it, and native results are turned back into managed data. AutoBLine
 * can mirror the image and the pleural-line rows vertically before the native call. After a
 * successful call it converts the results using the unmirrored line. PleuralLineFill turns the
 * sparse pleural-line points into one row per column, and ConvertToBlineData uses that row as the
 * start point of each B-line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Utility;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    class LungAIAlgorithm : IDisposable
    {
        public LungAIAlgorithm()
        {
        }

        /// <summary>
        /// Only the positive-return check is done here; the frames, size, colour map and thresholds
        /// go to the native routine unchanged.
        /// </summary>
        public bool AutoPneumothorax(AutoPneumothoraxParam param)
        {
            var ret = AutoMeasureDLLProxy.PIA_AutoPneumothorax(param.InputFrames, param.OutputFrame, param.Size,
                                                       param.NumOfFrames, param.ColorMap, param.ThresholdLT, param.ThresholdGT);
            return ret > 0;
        }

        public bool AutoPleuralLine(AutoPleuralLineParam param, out PleuralLineDataInfo pleuralLineData)
        {
            var pleuralLineInfo = new AutoMeasureDLLProxy.PleuralLineInfo();
            var ret = AutoMeasureDLLProxy.PIA_AutoPleuralLine(param.InputFrames, param.Size, param.ImgDepth, param.CmPerPixel, param.NumOfFrames, ref pleuralLineInfo);
            // On failure the out value is an empty PleuralLineDataInfo, so callers always get a
            // non-null object.
            pleuralLineData = ret > 0 ? ConvertToPleuralLineData(pleuralLineInfo, param.ImgDepth, param.CmPerPixel, param.Boundary, param.UpDown, param.LeftRight) : new PleuralLineDataInfo();
            return ret > 0;
        }

        public bool AutoBLine(AutoBLineParam param, out BLineDataInfo bLineData)
        {
            var frame = param.Frame;
            var nativeArray = frame.Buffer;
            var inputPtr = nativeArray.Start;

            var size = param.Size;
            var pleuralLineData = param.PleuralLineData;
            var boundary = param.Boundary;
            var pleuralLineInfo = ConvertToPleuralLineInfo(pleuralLineData);

            NativeArray targetArr = null;
            // When UpDown is set, the routine is given a vertically mirrored copy of the frame.
            // Row i of the copy is row height-1-i of the source, so with height 4, row 0 gets
            // source row 3.
            if (param.UpDown)
            {
                var imgHeight = size.Height;
                var imgWidth = size.Width;
                targetArr = new NativeArray(nativeArray.Length);
                for (int i = 0; i < imgHeight; i++)
                {
                    var src = nativeArray.Address((imgHeight - i - 1) * imgWidth);
                    var tar = targetArr.Address(i * imgWidth);
                    // Copies imgWidth elements per row, so the frame is taken to be one element
                    // per pixel with no row padding.
                    NativeMemory.Copy(tar, src, imgWidth);
                }

                inputPtr = targetArr.Start;
                for (int i = 0; i < pleuralLineInfo.totalPointCount; i++)
                {
                    var tb = pleuralLineInfo.upperRowIndex[i];
                    var bb = pleuralLineInfo.lowerRowIndex[i];
                    var cr = pleuralLineInfo.centerRowIndex[i];

                    // Rows are mirrored as imgHeight minus the row, and upper and lower swap
                    // because the flip reverses which border is on top. For example, upper 10 and
                    // lower 14 at height 100 become upper 86 and lower 90.
                    pleuralLineInfo.upperRowIndex[i] = imgHeight - bb;
                    pleuralLineInfo.centerRowIndex[i] = imgHeight - cr;
                    pleuralLineInfo.lowerRowIndex[i] = imgHeight - tb;
                }
            }

            //调用DLL接口
            var bLineInfo = new AutoMeasureDLLProxy.BLineInfo();
            var ret = AutoMeasureDLLProxy.PIA_AutoBLine(inputPtr, size, param.ImgDepth, ref pleuralLineInfo, ref bLineInfo);

            if (ret > 0)
            {
                if (param.UpDown)
                {
                    // Rebuilt from the original data so the conversion works on the unmirrored
                    // rows, not on the mirrored values or whatever the by-ref call left in the
                    // struct.
                    pleuralLineInfo = ConvertToPleuralLineInfo(pleuralLineData);
                }

                bLineData = ConvertToBlineData(bLineInfo, pleuralLineInfo, param);
            }
            else
            {
                bLineData = new BLineDataInfo();
            }
            // Frees the temporary mirrored copy; it is null when no flip was made.
            targetArr?.Dispose();
            return ret > 0;
        }

        public void AutoPneumothoraxMapping(ColorMappingParam param)
        {
            var pleuralLineInfo = ConvertToPleuralLineInfo(param.PleuralLineData);

            AutoMeasureDLLProxy.PIA_AutoPneumothoraxMapping(param.PneumothoraxData, param.Boundary, param.Bitmap, param.BitmapSize, param.BitmapMask, ref pleuralLineInfo,
                                                         param.SensitivityThreshold, param.Colormap, param.UpDown, param.PneumothoraxLevel, param.Transparency);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Copies each point's column, centre, upper and lower rows into the native arrays after
        /// Init. It also derives the maximum and mean thickness from the points themselves.
        /// </summary>
        private static AutoMeasureDLLProxy.PleuralLineInfo ConvertToPleuralLineInfo(PleuralLineDataInfo pleuralLineData)
        {
            var pleuralLineInfo = new AutoMeasureDLLProxy.PleuralLineInfo();
            pleuralLineInfo.Init();

            var points = pleuralLineData.Points;
            var pointCount = points.Count;
            pleuralLineInfo.totalPointCount = pointCount;
            var totalThickness = 0;
            var maxThicknessInPixel = 0;
            for (int i = 0; i < pointCount; i++)
            {
                var point = points[i];
                pleuralLineInfo.colIndex[i] = point.X;
                pleuralLineInfo.centerRowIndex[i] = point.Y;
                pleuralLineInfo.upperRowIndex[i] = point.TopBorderY;
                pleuralLineInfo.lowerRowIndex[i] = point.BottomBorderY;

                totalThickness += point.Thickness;
                if (point.Thickness > maxThicknessInPixel)
                {
                    maxThicknessInPixel = point.Thickness;
                }
            }

            var lineCount = pleuralLineData.EachLineLength.Count;
            pleuralLineInfo.lineCount = lineCount;
            for (int i = 0; i < lineCount; i++)
            {
                pleuralLineInfo.eachLineLength[i] = pleuralLineData.EachLineLength[i];
            }

            pleuralLineInfo.maxThicknessPosition = pleuralLineData.MaxThicknessPosition;
            pleuralLineInfo.maxThicknessInPixel = maxThicknessInPixel;
            if (pointCount > 0)
            {
                // Integer division truncates, so thicknesses 3, 4 and 4 give a mean of 3. With no
                // points the mean is left as Init set it, which avoids a division by zero.
                pleuralLineInfo.meanThicknessInPixel = totalThickness / pointCount;
            }

            return pleuralLineInfo;
        }

        /// <summary>
        /// Native coordinates are relative to the ROI, so boundary X and Y are added to every
        /// point. Only the first lineCount entries of eachLineLength are kept, and the flip flags
        /// and bounds are stored with the result.
        /// </summary>
        private static PleuralLineDataInfo ConvertToPleuralLineData(AutoMeasureDLLProxy.PleuralLineInfo pleuralLineInfo, double imgDepth, double thicknessInCmPerPixel, IntRect boundary, bool upDown, bool leftRight)
        {
            //直达线数据
            var pleuralLinePoints = new List<PleuralLinePoint>();
            var totalPointCount = pleuralLineInfo.totalPointCount;
            for (int i = 0; i < totalPointCount; i++)
            {
                var point = new PleuralLinePoint
                {
                    X = pleuralLineInfo.colIndex[i] + boundary.X,
                    Y = pleuralLineInfo.centerRowIndex[i] + boundary.Y,
                    TopBorderY = pleuralLineInfo.upperRowIndex[i] + boundary.Y,
                    BottomBorderY = pleuralLineInfo.lowerRowIndex[i] + boundary.Y,
                };
                pleuralLinePoints.Add(point);
            }

            //每条直达线的长度
            var eachLineLength = pleuralLineInfo.eachLineLength.Take(pleuralLineInfo.lineCount).ToArray();

            var pleuralLineData = new PleuralLineDataInfo(pleuralLinePoints, new List<IntPoint>(), pleuralLineInfo.maxThicknessPosition, imgDepth, thicknessInCmPerPixel, eachLineLength);
            pleuralLineData.Bounds = boundary;
            pleuralLineData.VerticalReverse = upDown;
            pleuralLineData.LateralReverse = leftRight;
            return pleuralLineData;
        }

        /// <summary>
        /// Each B-line is three vertical segments at the native left, centre and right columns.
        /// Each segment starts at the pleural-line row for its column and ends at the last image
        /// row, or at row 0 when UpDown is set. The per-peak arrays are trimmed to bLineCount.
        /// Coordinates stay ROI-relative, and Bounds carries the offset.
        /// </summary>
        private static BLineDataInfo ConvertToBlineData(AutoMeasureDLLProxy.BLineInfo bLineInfo,
            AutoMeasureDLLProxy.PleuralLineInfo pleuralLineInfo,
            AutoBLineParam param)
        {
            var bLineCount = bLineInfo.bLineCount;
            var bLines = new List<BLine>(bLineCount);
            var size = param.Size;
            var imgWidth = size.Width;
            var pleuralLineFill = new int[imgWidth];
            PleuralLineFill(pleuralLineInfo, pleuralLineFill, size, param.UpDown);
            var bottomY = param.UpDown ? 0 : size.Height - 1;

            for (int i = 0; i < bLineCount; i++)
            {
                var bLine = new BLine();
                bLine.Left.StartPoint = new IntPoint(bLineInfo.leftIndex[i], pleuralLineFill[bLineInfo.leftIndex[i]]);
                bLine.Left.EndPoint = new IntPoint(bLineInfo.leftIndex[i], bottomY);
                bLine.Center.StartPoint = new IntPoint(bLineInfo.centerIndex[i], pleuralLineFill[bLineInfo.centerIndex[i]]);
                bLine.Center.EndPoint = new IntPoint(bLineInfo.centerIndex[i], bottomY);
                bLine.Right.StartPoint = new IntPoint(bLineInfo.rightIndex[i], pleuralLineFill[bLineInfo.rightIndex[i]]);
                bLine.Right.EndPoint = new IntPoint(bLineInfo.rightIndex[i], bottomY);
                bLine.Width = bLine.Thickness * param.CmPerPixel;
                bLines.Add(bLine);
            }

            var bLinedata = new BLineDataInfo(bLines);
            bLinedata.BLineWidth.AddRange(bLineInfo.bLineWidth.Take(bLineCount));
            bLinedata.Area = bLineInfo.area;
            bLinedata.AreaPeaks.AddRange(bLineInfo.areaPeaks.Take(bLineCount));
            bLinedata.MeanArea = bLineInfo.meanArea;
            bLinedata.MaxArea = bLineInfo.maxArea;
            bLinedata.MinArea = bLineInfo.minArea;
            bLinedata.StdArea = bLineInfo.stdArea;
            bLinedata.DistPeaks.AddRange(bLineInfo.distPeaks.Take(bLineCount));
            bLinedata.MeanDist = bLineInfo.meanDist;
            bLinedata.MaxDist = bLineInfo.maxDist;
            bLinedata.MinDist = bLineInfo.minDist;
            bLinedata.StdDist = bLineInfo.stdDist;
            bLinedata.MeanPeakV = bLineInfo.meanPeakV;
            bLinedata.MaxPeakV = bLineInfo.maxPeakV;
            bLinedata.MinPeakV = bLineInfo.minPeakV;
            bLinedata.StdPeakV = bLineInfo.stdPeakV;

            bLinedata.Bounds = param.Boundary;
            bLinedata.VerticalReverse = param.UpDown;
            bLinedata.LateralReverse = param.LeftRight;
            return bLinedata;
        }

        /// <summary>
        /// Fills one row value per image column from the pleural-line points, using the lower
        /// border normally and the upper border when flipped.
        /// </summary>
        private static void PleuralLineFill(AutoMeasureDLLProxy.PleuralLineInfo pleuralLineInfo, int[] pleuralLineFill, IntSize imgSize, bool upDown)
        {
            var imgWidth = imgSize.Width;
            var imgHeight = imgSize.Height;
            // With fewer than two points there is nothing to interpolate. A flipped image gets the
            // bottom row everywhere; otherwise the array is left as the caller passed it, which is
            // all zeros from ConvertToBlineData.
            if (pleuralLineInfo.totalPointCount < 2)
            {
                if (upDown)
                {
                    for (int i = 0; i < imgWidth; i++)
                    {
                        pleuralLineFill[i] = imgHeight - 1;
                    }
                }

                return;
            }

            var colIndex = new List<int>();
            var cci = new List<int>();
            int startCol = 0, endCol;
            var totalLinePointCount = pleuralLineInfo.totalPointCount;
            var fillBy = upDown ? pleuralLineInfo.upperRowIndex : pleuralLineInfo.lowerRowIndex;
            for (int i = 0; i < totalLinePointCount; i++)
            {
                endCol = pleuralLineInfo.colIndex[i];

                // startCol holds the column after the previous point, so a mismatch means a gap.
                // The gap is recorded as a pair of (column, row) ends in colIndex and cci. A first
                // point past column 0 records the pair (0,0) to (its column, its row).
                if (startCol != endCol)
                {
                    if (i == 0)
                    {
                        colIndex.Add(0);
                        cci.Add(0);
                        colIndex.Add(endCol);
                        cci.Add(fillBy[0]);
                        startCol = endCol;
                    }
                    else
                    {
                        colIndex.Add(pleuralLineInfo.colIndex[i - 1]);
                        cci.Add(fillBy[i - 1]);
                        colIndex.Add(pleuralLineInfo.colIndex[i]);
                        cci.Add(fillBy[i]);
                        startCol = endCol;
                    }
                }

                pleuralLineFill[endCol] = fillBy[i];
                startCol++;

            }
            // If the points cover a contiguous run from column 0, there are no gaps, and the
            // columns after the last point copy its row.
            if (colIndex.Count == 0)
            {
                for (int i = pleuralLineInfo.colIndex[totalLinePointCount - 1] + 1; i < imgWidth; i++)
                {
                    pleuralLineFill[i] = fillBy[totalLinePointCount - 1];
                }
                return;
            }
            // Adds a final pair from the last point to the last column so the tail is filled too;
            // the row 0 placed at that end is never read by the tail branch.
            if (colIndex.Last() != imgWidth - 1)
            {
                colIndex.Add(pleuralLineInfo.colIndex[totalLinePointCount - 1]);
                cci.Add(fillBy[totalLinePointCount - 1]);
                colIndex.Add(imgWidth - 1);
                cci.Add(0);
            }
            // For example, points at column 5 row 20 and column 9 row 28 give the pairs (0,5),
            // (5,9) and (9,w-1). Columns 0 to 4 get 20, columns 6, 7 and 8 get 22, 24 and 26, and
            // columns 10 onward get 28.
            var k = 0;

            for (; k < colIndex.Count;)
            {
                if (colIndex[k] == 0)
                {
                    for (int j = 0; j < colIndex[1]; j++)
                    {
                        pleuralLineFill[j] = cci[1];
                    }
                }
                else if (colIndex[k + 1] == imgWidth - 1)
                {
                    for (int j = colIndex[k] + 1; j < imgWidth; j++)
                    {
                        pleuralLineFill[j] = cci[k];
                    }
                }
                else
                {
                    // The slope is the row change per column across the gap. Each inner column is
                    // rounded to the nearest integer row, and the two end columns keep their own
                    // point values.
                    var k1 = (cci[k + 1] - cci[k]) * 1.0 / (colIndex[k + 1] - colIndex[k]);
                    for (int j = 1; j < colIndex[k + 1] - colIndex[k]; j++)
                    {
                        var val = (colIndex[k] + j);
                        pleuralLineFill[(int)val] = (int)Math.Round(cci[k] + k1 * j);
                    }
                }

                k += 2;
            }
        }
    }
}
