/*
 * Computes the rectangles that frame a frozen URM image from mode-record and render-cache
 * parameters: the original tissue region, the URM ROI and an optional zoom region. CalRects uses
 * the display mode to choose a single or synchronized path. Each path builds corner points in one
 * shared frame, as boxes for linear apertures or annular-sector bounding boxes for convex ones. It
 * shifts all the points together so their minimum sits at the origin, then takes bounding boxes of
 * fixed index groups: 0-3 tissue, then 4-7 and 8-11 for flow or crop. Separate helpers give
 * pixel-space rects for sector and linear scans, and GetTransRect expresses one rect relative to
 * another.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Modes;
using Alsaren.DataTypes;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Data;
using Alsaren.DataManager;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public class UrmImgUtil
    {
        #region 计算URM图像组织/速度的显示框、计算比例
        /// <summary>
        /// 获取当前帧暂停显示数据的组织/速度区域信息和图像信息
        /// </summary>
        /// <param name="tissueRecord"></param>
        /// <param name="flowRecord"></param>
        /// <param name="renderCache"></param>
        /// <param name="BitmapInfo"></param>
        /// <param name="urmDisplayMode"></param>
        /// <returns></returns>
        public static URMRectsInfo CalRects(ModeRecord tissueRecord, ModeRecord flowRecord, RenderCache renderCache, BitmapInfo BitmapInfo, URMDisplayMode urmDisplayMode)
        {
            // A null tissue record yields null rather than an empty result, so callers must check
            // for null.
            if (tissueRecord == null)
                return null;
            var urmRectsInfo = new URMRectsInfo();
            //获取当前模式的显示模式
            if (urmDisplayMode == URMDisplayMode.Single)
            {
                // Both frame builders fill urmRectsInfo through the ref parameter; their bool
                // results are not used here.
                GetSingleImageFrame(tissueRecord, renderCache, ref urmRectsInfo);
            }
            else if (urmDisplayMode == URMDisplayMode.Synchronized)
            {
                GetSynchronizedImageFrame(tissueRecord, flowRecord, renderCache, ref urmRectsInfo);
            }
            // For URMDisplayMode.Other neither branch runs, so the info is returned as
            // constructed, with no rectangle assigned by this method.
            return urmRectsInfo;
        }

        /// <summary>
        /// 获取扇形边界矩形区域，主要由于四周扇形矩阵的左侧可能会超过最底部的左右坐标，造成最终的Roi会大于图像大小，导致送处理会抱错，于此弥补
        /// </summary>
        /// <param name="urmPiexlPoints"></param>
        /// <param name="tissueRecord"></param>
        /// <param name="leftright"></param>
        /// <param name="updown"></param>
        /// <returns></returns>
        public static DRect CalSectorBoundingRect(double[] urmPiexlPoints, ModeRecord tissueRecord, bool leftright, bool updown)
        {
            DRect URMRect = new DRect();
            // Exactly four points are expected, as eight interleaved x,y values; any other length
            // returns a default-constructed DRect.
            if (urmPiexlPoints.Length != 8)//表示点对数
                return URMRect;

            // Each coordinate is negated when its mirror flag is set, so the sector geometry below
            // is worked out in an unmirrored frame; the loop after the box calculation negates
            // again to map the result back.
            DPoint p1 = new DPoint(urmPiexlPoints[0] * (leftright ? -1 : 1), urmPiexlPoints[1] * (updown ? -1 : 1));
            DPoint p2 = new DPoint(urmPiexlPoints[2] * (leftright ? -1 : 1), urmPiexlPoints[3] * (updown ? -1 : 1));
            DPoint p3 = new DPoint(urmPiexlPoints[4] * (leftright ? -1 : 1), urmPiexlPoints[5] * (updown ? -1 : 1));
            DPoint p4 = new DPoint(urmPiexlPoints[6] * (leftright ? -1 : 1), urmPiexlPoints[7] * (updown ? -1 : 1));
            
            // The intersection of line p1-p2 with line p3-p4 is taken as the sector apex, and the
            // distances from it to p1 and p2 give the inner and outer radius. For parallel lines
            // findIntersection returns (0,0), so the radii are then measured from the origin.
            DPoint intersection = findIntersection(p1, p2, p3, p4);
            // 计算内半径
            double innerRadius = Math.Sqrt(Math.Pow(intersection.X - p1.X, 2) + Math.Pow(intersection.Y - p1.Y, 2));
            // 计算外半径
            double outerRadius = Math.Sqrt(Math.Pow(intersection.X - p2.X, 2) + Math.Pow(intersection.Y - p2.Y, 2));
            var angleSpan = tissueRecord.GetParameter<double>(RecordParams.TFOfUrmViewWidth, 0d);
            var rotated = tissueRecord.GetParameter<double>(RecordParams.sweepRotatingAngle);
            // The angular span is centred on π/2 minus the rotation. For example, a span of 1.0
            // with rotation 0 gives a start of about 1.071 rad and a stop of about 2.071 rad.
            var startAngle = Math.PI / 2 - rotated - angleSpan / 2;
            var stopAngle = Math.PI / 2 - rotated + angleSpan / 2;

            DPoint[] boundingBox = CalculateAnnularSectorBoundingBox(intersection.X, intersection.Y, innerRadius, outerRadius, startAngle, stopAngle);
            //进行四象限角度校正
            for (int i = 0; i < boundingBox.Length; i++)
            {
                // Mirroring back can swap which corner holds the minimum or maximum, which is why
                // the extremes are found again below instead of being read from fixed corner
                // positions.
                boundingBox[i].X *= (leftright ? -1 : 1);
                boundingBox[i].Y *= (updown ? -1 : 1);
            }
            double leftmostX = double.MaxValue, topmostY = double.MaxValue, rightmostX = double.MinValue, bottommostY = double.MinValue;
            //求取扇形范围的宽和高
            foreach (var info in boundingBox)
            {
                leftmostX = Math.Min(leftmostX, info.X);
                topmostY = Math.Min(topmostY, info.Y);
                rightmostX = Math.Max(rightmostX, info.X);
                bottommostY = Math.Max(bottommostY, info.Y);
            }

            // The rect runs from the smallest to the largest corner coordinates, so the width and
            // height are never negative.
            URMRect = new DRect(leftmostX, topmostY, rightmostX - leftmostX, bottommostY - topmostY);
            return URMRect;
        }

        /// <summary>
        /// 计算线扫URM模式边界坐标，主要由于平行的参数上下左右会插值，最终计算的区域会多出一部分，造成越界
        /// </summary>
        /// <param name="urmModeRecord"></param>
        /// <param name="renderCache"></param>
        /// <param name="BitmapInfo"></param>
        /// <param name="lr"></param>
        /// <param name="ud"></param>
        /// <returns></returns>
        public static DRect CalLinerBoundingRect(ModeRecord urmModeRecord,RenderCache renderCache,BitmapInfo BitmapInfo, bool lr, bool ud)
        {
            DRect URMRect = new DRect();
            // Pixel positions come from pixel = (value − out offset) / in scale × bitmap size,
            // using the render cache's hinging vectors. For example, with out.X = −20, in.X = 40
            // and PixelWidth 800, a left edge at −10 maps to x = 200, and a width of 20 maps to w
            // = 400.
            double urmStartDepth = urmModeRecord.GetParameter<double>(RecordParams.au32URMLinearStartLine, 0d);
            double urmEndDepth = urmModeRecord.GetParameter<double>(RecordParams.au32URMLinearEndLine, 0d);
            double viewWhdith = urmModeRecord.GetParameter<double>(RecordParams.TFOfUrmViewWidth, 0d);
            double roiTilt= urmModeRecord.GetParameter<double>(RecordParams.URMLinearRoiTilt, 0d);
            renderCache.TryGetParameter(RecordParams.au32HiggingInPrarms, out DVector3D higingInParams, TimeStamp.LastTime, category: ParamCategoryEnum.PostDraw);
            renderCache.TryGetParameter(RecordParams.au32HiggingOutPrarms, out DVector3D higingOutParams, TimeStamp.LastTime, category: ParamCategoryEnum.PostDraw);
            // Without lr this is the ROI's left edge (tilt − width/2). With lr it is the right
            // edge (tilt + width/2), which becomes the leftmost pixel edge after the sign flip in
            // x.
            double tempcenter = roiTilt - viewWhdith / 2.0 * (lr ? -1 : 1);
            // Under an up-down flip the end depth serves as the top and is negated in y, matching
            // the horizontal treatment.
            double urmStartWidth = ud ? urmEndDepth : urmStartDepth;
            // The height is end minus start, so it is positive only when the end depth lies beyond
            // the start depth.
            double urmViewHeight = urmEndDepth - urmStartDepth;
            double x = (lr ? -1 : 1) * (tempcenter - higingOutParams.X) / higingInParams.X * BitmapInfo.PixelWidth;
            double y = (ud ? -1 : 1) * (urmStartWidth - higingOutParams.Y) / higingInParams.Y * BitmapInfo.PixelHeight;
            double w = viewWhdith / higingInParams.X * BitmapInfo.PixelWidth;
            double h = urmViewHeight / higingInParams.Y * BitmapInfo.PixelHeight;
            URMRect = new DRect(x, y, w, h);
            return URMRect;
        }

        /// <summary>
        /// 获取两直线相交的点
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <returns></returns>
        private static DPoint findIntersection(DPoint p1, DPoint p2, DPoint p3, DPoint p4)
        {
            DPoint intersectionPoint = new DPoint(0,0);
            // 计算参数
            double a1 = p2.Y - p1.Y;
            double b1 = p1.X - p2.X;
            double c1 = a1 * p1.X + b1 * p1.Y;

            double a2 = p4.Y - p3.Y;
            double b2 = p3.X - p4.X;
            double c2 = a2 * p3.X + b2 * p3.Y;

            double determinant = a1 * b2 - a2 * b1;

            // A zero determinant means parallel or coincident lines; the point then stays at (0,0)
            // instead of causing a division by zero.
            if (determinant != 0)
            {
                double x = (b2 * c1 - b1 * c2) / determinant;
                double y = (a1 * c2 - a2 * c1) / determinant;
                intersectionPoint = new DPoint(x, y);
            }

            return intersectionPoint;
        }

        /// <summary>
        /// 获取UrmDispplayMode
        /// </summary>
        /// <param name="tissueRecord"></param>
        /// <param name="flowRecord"></param>
        /// <returns></returns>
        public static URMDisplayMode GetUrmDisplayMode(ModeRecord tissueRecord, ModeRecord flowRecord)
        {
            URMDisplayMode urmDisplayMode = URMDisplayMode.Other;
            // Single requires a URM tissue record and no flow record. Synchronized requires both
            // records and checks only the flow record's mode name. Every other case is Other,
            // including a null tissue record. The name comparison is ordinal and case-sensitive.
            if (tissueRecord != null && flowRecord == null && tissueRecord.ModeName == "URM")
            {
                urmDisplayMode = URMDisplayMode.Single;
            }
            else if (tissueRecord != null && flowRecord != null && flowRecord.ModeName == "URM")
            {
                urmDisplayMode = URMDisplayMode.Synchronized;
            }
            return urmDisplayMode;
        }

        /// <summary>
        /// 冻结后 计算URM的组织显示框、区域
        /// </summary>
        /// <param name="tissueRecord"></param>
        /// <param name="renderCache"></param>
        /// <param name="urmRectsInfo"></param>
        /// <returns></returns>
        private static bool GetSingleImageFrame(ModeRecord tissueRecord, RenderCache renderCache, ref URMRectsInfo urmRectsInfo)
        {
            //urm参数
            double au32URMLinearStartLine = tissueRecord.GetParameter<double>(RecordParams.au32URMLinearStartLine, 0d);
            double au32URMLinearEndLine = tissueRecord.GetParameter<double>(RecordParams.au32URMLinearEndLine, 0d);
            // The view length is the end line minus the start line, and the box is centred on it
            // vertically, from −length/2 to +length/2.
            double viewLength = au32URMLinearEndLine - au32URMLinearStartLine;
            double viewWhdith = tissueRecord.GetParameter<double>(RecordParams.TFOfUrmViewWidth, 0d);
            // This flag chooses the geometry: axis-aligned boxes when set, annular sectors
            // otherwise.
            var liner = tissueRecord.GetDirectValue(RecordParams.LinerApertureSymmetryStatus, false);
            var zoomed = renderCache.GetDirectValue(RecordParams.ZoomedStatus, false, true);
            DPoint[] points;
            //获取单张天线下的rois
            if (liner)
            {
                var roiTilt = tissueRecord.GetParameter<double>(RecordParams.URMLinearRoiTilt);
                if (!zoomed)
                {
                    // For example, a width of 20, a tilt of 2 and a length of 30 give corners
                    // spanning x −8..12 and y −15..15.
                    points = new DPoint[4] 
                    {
                        new DPoint(-viewWhdith / 2 + roiTilt, -viewLength / 2),    //左上角点
                        new DPoint(viewWhdith / 2 + roiTilt, -viewLength / 2),     //右上角点
                        new DPoint(-viewWhdith / 2 + roiTilt, viewLength / 2),     //左下角点
                        new DPoint(viewWhdith / 2 + roiTilt, viewLength / 2),      //右下角点
                    };
                }
                else
                {
                    var cropWidth = renderCache.GetParameter(RecordParams.u16cropWidth, 0d);
                    var cropHeight = renderCache.GetParameter(RecordParams.u16cropHeight, 0d);
                    var xorgi = renderCache.GetParameter(RecordParams.u16cropXOrg, 0d);
                    var yorgi = renderCache.GetParameter(RecordParams.u16cropYOrg, 0d);
                    // The crop's top and bottom are offset from the ROI's start and end lines and
                    // placed in the same centred frame. This lets normalization shift ROI and crop
                    // together while keeping their relative position.
                    var cropYDepth = yorgi - au32URMLinearStartLine;
                    var cropYDepth1 = cropHeight - au32URMLinearEndLine;
                    // The order matters: indices 0-3 are the ROI and 4-7 the crop, and the zoom
                    // box below reads 4-7.
                    points = new DPoint[]
                    {
                        new DPoint(-viewWhdith / 2 + roiTilt, -viewLength / 2),
                        new DPoint(viewWhdith / 2 + roiTilt, -viewLength / 2),
                        new DPoint(-viewWhdith / 2 + roiTilt, viewLength / 2),
                        new DPoint(viewWhdith / 2 + roiTilt, viewLength / 2),
                        new DPoint(-cropWidth / 2 + xorgi, -viewLength / 2 + cropYDepth),
                        new DPoint(cropWidth / 2 + xorgi, -viewLength / 2 + cropYDepth),
                        new DPoint(-cropWidth / 2 + xorgi, viewLength / 2 + cropYDepth1),
                        new DPoint(cropWidth / 2 + xorgi, viewLength / 2 + cropYDepth1),
                    };
                }
            }
            else
            {
                var roiTilt = tissueRecord.GetParameter<double>(RecordParams.URMConvexRoiTilt);
                var span = viewWhdith;
                // Radii are scaled by 100 and measured from roiTilt, and the apex sits at (0,
                // roiTilt × 100). The end-line radius is passed in the position
                // CalculateAnnularSectorBoundingBox treats as outer, so it decides the
                // axis-extreme bounds.
                var outRadius = (au32URMLinearStartLine - roiTilt) * 100;
                var inRadius = (au32URMLinearEndLine - roiTilt) * 100;
                var x = 0;
                var y = roiTilt * 100;
                var rotated = tissueRecord.GetParameter<double>(RecordParams.sweepRotatingAngle);
                var startAngle = Math.PI / 2 - rotated - span / 2;
                var stopAngle = Math.PI / 2 - rotated + span / 2;
                DPoint[] points1 = CalculateAnnularSectorBoundingBox(x, y, outRadius, inRadius, startAngle, stopAngle);

                if (zoomed)
                {
                    var cropWidth = renderCache.GetParameter(RecordParams.u16cropWidth, 0d);
                    var cropHeight = renderCache.GetParameter(RecordParams.u16cropHeight, 0d);
                    var cropAngle = renderCache.GetParameter(RecordParams.u16cropAngle, 0d);
                    var yorgi = renderCache.GetParameter(RecordParams.u16cropYOrg, 0d);
                    var cropXDepthOutRadius = (yorgi - roiTilt) * 100;
                    var cropXDepthInnerRadius = (cropHeight - roiTilt) * 100;
                    // The crop is treated as a sector too: its width serves as the angular span
                    // and cropAngle as the rotation, mirroring how the ROI angles are formed.
                    var cropStartAngle = Math.PI / 2 - cropAngle - cropWidth / 2;
                    var cropStopAngle = Math.PI / 2 - cropAngle + cropWidth / 2;

                    DPoint[] points2 = CalculateAnnularSectorBoundingBox(x, y, cropXDepthOutRadius, cropXDepthInnerRadius, cropStartAngle, cropStopAngle);
                    // The ROI box comes first, so the crop box lands at indices 4-7 as in the
                    // linear branch.
                    points = points1.Concat(points2).ToArray();
                }
                else
                {
                    points = points1;
                }
            }

            // NormalizePoints shifts the array in place by the shared minimum, so the smallest x
            // and y over all points become 0.
            var normalized = NormalizePoints(points);
            var rect = GetBoundingBox(normalized);

            // Both fields get the box of every point, so when zoomed the box covers the union of
            // ROI and crop, not the ROI alone.
            urmRectsInfo.Orig = rect;
            urmRectsInfo.URMRoi = rect;

            if (zoomed)
            {
                // Indices 4-7 exist only when zoomed, since both zoomed branches above build eight
                // points.
                DPoint[] ps = new DPoint[4] {
                    normalized[4],
                    normalized[5],
                    normalized[6],
                    normalized[7]
                };

                var zoomrect = GetBoundingBox(ps);
                urmRectsInfo.ZoomRoi = zoomrect;
                urmRectsInfo.IsZoom = true;
            }
            else
            {
                urmRectsInfo.IsZoom = false;
            }

            return true;
        }

        /// <summary>
        /// 冻结后 计算URM的速度和组织显示框、区域
        /// </summary>
        /// <param name="tissueRecord"></param>
        /// <param name="renderCache"></param>
        /// <param name="urmRectsInfo"></param>
        /// <returns></returns>
        private static bool GetSynchronizedImageFrame(ModeRecord tissueRecord,ModeRecord flowRecord, RenderCache renderCache, ref URMRectsInfo urmRectsInfo)
        {
            double au32URMLinearStartLine = tissueRecord.GetParameter<double>(RecordParams.au32URMLinearStartLine, 0d);
            double au32URMLinearEndLine = tissueRecord.GetParameter<double>(RecordParams.au32URMLinearEndLine, 0d);
            double viewLength = au32URMLinearEndLine - au32URMLinearStartLine;
            double viewWhdith = tissueRecord.GetParameter<double>(RecordParams.TFOfUrmViewWidth, 0d);
            var liner = tissueRecord.GetDirectValue(RecordParams.LinerApertureSymmetryStatus, false);

            // The flow record is read without a null check; Synchronized mode, as set by
            // GetUrmDisplayMode, implies a non-null flow record.
            double flow_au32URMLinearStartLine = flowRecord.GetParameter<double>(RecordParams.au32URMLinearStartLine, 0d);
            double flow_au32URMLinearEndLine = flowRecord.GetParameter<double>(RecordParams.au32URMLinearEndLine, 0d);
            double flow_viewWhdith = flowRecord.GetParameter<double>(RecordParams.TFOfUrmViewWidth, 0d);

            var zoomed = renderCache.GetDirectValue(RecordParams.ZoomedStatus, false, true);
            DPoint[] points;
            DPoint[] points1;
            DPoint[] points2;
            DPoint[] points3;
            var flow_touzhen = flow_viewWhdith;
            //获取单张天线下的rois
            if (liner)
            {
                var roiTilt = tissueRecord.GetParameter<double>(RecordParams.URMLinearRoiTilt);
                var flowRoiTilt = flowRecord.GetParameter<double>(RecordParams.URMLinearRoiTilt);
                //配置剩余显示 点的数量
                if (!zoomed)
                {
                    points = new DPoint[8]
                    {
                        new DPoint(-viewWhdith / 2 + roiTilt, -viewLength / 2),            //左上角点
                        new DPoint(viewWhdith / 2 + roiTilt, -viewLength / 2),             //右上角点
                        new DPoint(-viewWhdith / 2 + roiTilt, viewLength / 2),             //左下角点
                        new DPoint(viewWhdith / 2 + roiTilt, viewLength / 2),              //右下角点
                        new DPoint(-flow_touzhen / 2 + flowRoiTilt, -viewLength / 2+ flow_au32URMLinearStartLine-au32URMLinearStartLine),            //左上角点
                        new DPoint(flow_touzhen / 2 + flowRoiTilt, -viewLength / 2 + flow_au32URMLinearStartLine - au32URMLinearStartLine),             //右上角点
                        new DPoint(-flow_touzhen / 2 + flowRoiTilt, viewLength / 2 + flow_au32URMLinearEndLine - au32URMLinearEndLine),             //左下角点
                        new DPoint(flow_touzhen / 2 + flowRoiTilt, viewLength / 2 + flow_au32URMLinearEndLine - au32URMLinearEndLine),              //右下角点
                    };
                }
                else
                {
                    var cropWidth = renderCache.GetParameter(RecordParams.u16cropWidth, 0d);
                    var cropHeight = renderCache.GetParameter(RecordParams.u16cropHeight, 0d);
                    var xorgi = renderCache.GetParameter(RecordParams.u16cropXOrg, 0d);
                    var yorgi = renderCache.GetParameter(RecordParams.u16cropYOrg, 0d);
                    var cropYDepth = yorgi - au32URMLinearStartLine;
                    var cropYDepth1 = cropHeight - au32URMLinearEndLine;
                    // The crop corners follow at indices 8-11, which the zoom box below reads.
                    points = new DPoint[12]
                    {
                        new DPoint(-viewWhdith / 2 + roiTilt, -viewLength / 2),
                        new DPoint(viewWhdith / 2 + roiTilt, -viewLength / 2),
                        new DPoint(-viewWhdith / 2 + roiTilt, viewLength / 2),
                        new DPoint(viewWhdith / 2 + roiTilt, viewLength / 2),
                        new DPoint(-flow_touzhen / 2 + flowRoiTilt, -viewLength / 2 + flow_au32URMLinearStartLine - au32URMLinearStartLine),
                        new DPoint(flow_touzhen / 2 + flowRoiTilt, -viewLength / 2 + flow_au32URMLinearStartLine - au32URMLinearStartLine),
                        new DPoint(-flow_touzhen / 2 + flowRoiTilt, viewLength / 2 + flow_au32URMLinearEndLine - au32URMLinearEndLine),
                        new DPoint(flow_touzhen / 2 + flowRoiTilt, viewLength / 2 + flow_au32URMLinearEndLine - au32URMLinearEndLine),
                        new DPoint(-cropWidth / 2 + xorgi, -viewLength / 2 + cropYDepth),
                        new DPoint(cropWidth / 2 + xorgi, -viewLength / 2 + cropYDepth),
                        new DPoint(-cropWidth / 2 + xorgi, viewLength / 2 + cropYDepth1),
                        new DPoint(cropWidth / 2 + xorgi, viewLength / 2 + cropYDepth1),
                    };
                }
            }
            else
            {
                var rotated = tissueRecord.GetParameter<double>(RecordParams.sweepRotatingAngle);
                double flow_rotated = flowRecord.GetParameter<double>(RecordParams.sweepRotatingAngle);
                // Only the tissue tilt is read, and the flow sector uses it too, so both sectors
                // share the apex (0, roiTilt × 100) and the same radius origin.
                var roiTilt = tissueRecord.GetParameter<double>(RecordParams.URMConvexRoiTilt);
                var span = viewWhdith;
                var outRadius = (au32URMLinearStartLine - roiTilt) * 100;
                var inRadius = (au32URMLinearEndLine - roiTilt) * 100;
                var x = 0;
                var y = roiTilt * 100;
                var startAngle = Math.PI / 2 - rotated - span / 2;
                var stopAngle = Math.PI / 2 - rotated + span / 2;
                points1 = CalculateAnnularSectorBoundingBox(x, y, outRadius, inRadius, startAngle, stopAngle);

                double flow_span = flow_viewWhdith;
                double flow_outRadius = (flow_au32URMLinearStartLine - roiTilt) * 100;
                double flow_inRadius = (flow_au32URMLinearEndLine - roiTilt) * 100;
                double flow_startAngle = Math.PI / 2 - flow_rotated - flow_span / 2;
                double flow_stopAngle = Math.PI / 2 - flow_rotated + flow_span / 2;
                points2 = CalculateAnnularSectorBoundingBox(x, y, flow_outRadius, flow_inRadius, flow_startAngle, flow_stopAngle);

                if (zoomed)
                {
                    var cropWidth = renderCache.GetParameter(RecordParams.u16cropWidth, 0d);
                    var cropHeight = renderCache.GetParameter(RecordParams.u16cropHeight, 0d);
                    var cropAngle = renderCache.GetParameter(RecordParams.u16cropAngle, 0d);
                    var yorgi = renderCache.GetParameter(RecordParams.u16cropYOrg, 0d);
                    var cropXDepthOutRadius = (yorgi - roiTilt) * 100;
                    var cropXDepthInnerRadius = (cropHeight - roiTilt) * 100;
                    var cropStartAngle = Math.PI / 2 - cropAngle - cropWidth / 2;
                    var cropStopAngle = Math.PI / 2 - cropAngle + cropWidth / 2;

                    points3 = CalculateAnnularSectorBoundingBox(x, y, cropXDepthOutRadius, cropXDepthInnerRadius, cropStartAngle, cropStopAngle);
                    // The concatenation order fixes the index groups: tissue 0-3, flow 4-7, crop
                    // 8-11.
                    points = points1.Concat(points2).Concat(points3).ToArray();
                }
                else
                {
                    points = points1.Concat(points2).ToArray();
                }
            }
            //归一化Point坐标
            var normalized = NormalizePoints(points);
            DPoint[] p1 = new DPoint[4];
            DPoint[] p2 = new DPoint[4];
            for (int i =0;i< 4;i++)
            {
                // Orig is boxed from the tissue corners and URMRoi from the flow corners, after
                // the shared shift, so both share one origin.
                p1[i] = normalized[i];///原始图像中URM原始ROI区域
                p2[i] = normalized[i+4]; ///原始图像中URM实际ROI区域
            }
            var origRect = GetBoundingBox(p1);
            var rect = GetBoundingBox(p2);

            urmRectsInfo.Orig = origRect;
            urmRectsInfo.URMRoi = rect;

            if (zoomed)
            {
                // The zoom box reads indices 8-11, which are present only in the zoomed arrays.
                DPoint[] ps = new DPoint[4] {
                    normalized[8],
                    normalized[9],
                    normalized[10],
                    normalized[11],
                };

                var zoomrect = GetBoundingBox(ps);
                urmRectsInfo.ZoomRoi = zoomrect;
                urmRectsInfo.IsZoom = true;
            }
            else
            {
                urmRectsInfo.IsZoom = false;
            }
            return true;
        }

        /// <summary>
        /// 计算内外半径角度范围之间的最小 最大X，Y坐标，但是没考虑四象限的
        /// </summary>
        /// <param name="centerX"></param>
        /// <param name="centerY"></param>
        /// <param name="inRadius"></param>
        /// <param name="outRadius"></param>
        /// <param name="begAngle"></param>
        /// <param name="endAngle"></param>
        /// <returns></returns>
        private static DPoint[] CalculateAnnularSectorBoundingBox(double centerX, double centerY, double inRadius, double outRadius, double begAngle, double endAngle)
        {
            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;
            // Both angles are brought into [0, 2π]. After that, beg > end means the arc wraps
            // through angle 0.
            begAngle = NormalizeRadian(begAngle);
            endAngle = NormalizeRadian(endAngle);
            // The four corners combine both radii with both edge angles. They bound the sector
            // unless the arc crosses an axis direction, and the checks below handle those
            // crossings.
            DPoint[] points = new DPoint[] { new DPoint(centerX + inRadius * Math.Cos(begAngle), centerY + inRadius * Math.Sin(begAngle)),
                new DPoint(centerX + outRadius * Math.Cos(begAngle), centerY + outRadius * Math.Sin(begAngle)),
                new DPoint(centerX + inRadius * Math.Cos(endAngle), centerY + inRadius * Math.Sin(endAngle)),
                new DPoint(centerX + outRadius * Math.Cos(endAngle), centerY + outRadius * Math.Sin(endAngle))
            };

            // If the arc covers π/2, the sector's highest point lies on the outer arc. For
            // example, centre (0,0), radii 1 and 2 over π/3..2π/3 give maxY = 2, minY ≈ 0.866 from
            // the inner corners, and x from −1 to 1.
            if (((begAngle > endAngle && endAngle >= Math.PI / 2) || (begAngle <= Math.PI / 2 && endAngle >= Math.PI / 2)))
            {
                maxY = centerY + outRadius;

            }

            // This is the same test for 3π/2, the lowest point on the outer arc.
            if (((begAngle > endAngle && endAngle >= Math.PI * 3 / 2) || (begAngle <= Math.PI * 3 / 2 && endAngle >= Math.PI * 3 / 2)))
            {
                minY = centerY - outRadius;

            }

            // The π test uses a strict beg < π, unlike the ≤ tests above, so an arc starting
            // exactly at π relies on its corner point.
            if (((begAngle > endAngle && endAngle >= Math.PI) || (begAngle < Math.PI && endAngle >= Math.PI)))
            {
                minX = centerX - outRadius;
            }

            // A wrapped arc always crosses angle 0, where the outer arc reaches its largest x.
            if (begAngle > endAngle)
            {
                maxX = centerX + outRadius;
            }

            for (int i = 0; i < points.Length; i++)
            {
                if (points[i].X < minX) minX = points[i].X;
                if (points[i].X > maxX) maxX = points[i].X;
                if (points[i].Y < minY) minY = points[i].Y;
                if (points[i].Y > maxY) maxY = points[i].Y;
            }

            // The corners are returned in the order (minX,maxY), (maxX,maxY), (maxX,minY),
            // (minX,minY). The callers here only take extremes of these points, so the order does
            // not affect their results.
            DPoint[] rect = new DPoint[4]
            {
                new DPoint(minX,maxY),
                new DPoint(maxX,maxY),
                new DPoint(maxX, minY),
                new DPoint(minX, minY)
            };

            return rect;
        }

        /// <summary>
        /// 限定弧度大小
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        private static double NormalizeRadian(double angle)
        {
            while (angle > Math.PI * 2) angle -= Math.PI * 2;
            while (angle < 0) angle += Math.PI * 2;
            // The result lies in [0, 2π], and exactly 2π is kept rather than wrapped to 0. Each
            // loop pass moves the angle by one full turn.
            return angle;
        }

        /// <summary>
        /// 获取框选的四个点的坐标
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        private static DPoint[] NormalizePoints(DPoint[] points)
        {
            // An empty array is returned unchanged. Otherwise the caller's array is changed in
            // place, and the same reference is returned.
            if (points.Length == 0) return points;
            // 找到最小X和Y坐标
            double minX = points[0].X;
            double minY = points[0].Y;
            foreach (var p in points)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
            }

            // 将所有点移动到原点
            for (int i = 0; i < points.Length; i++)
            {
                // For example, (−10,−15) and (10,15) become (0,0) and (20,30).
                points[i] = new DPoint(points[i].X - minX, points[i].Y - minY);
            }

            return points;
        }

        /// <summary>
        /// 获取Rect框
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        private static DRect GetBoundingBox(DPoint[] points)
        {
            if (points.Length == 0)
            {
                // No points gives a zero-size rect at the origin.
                return new DRect(0, 0, 0, 0);
            }

            double minX = points[0].X, maxX = points[0].X;
            double minY = points[0].Y, maxY = points[0].Y;
            foreach (var p in points)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            // The width and height are max minus min, so they are never negative.
            return new DRect(minX, minY, maxX - minX, maxY - minY);
        }
        #endregion


        /// <summary>
        /// 获取缩放系数 获取矩形相对于基础矩形的缩放系数
        /// </summary>
        /// <param name="baseRect"></param>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static DRect GetTransRect(DRect baseRect, DRect rect)
        {
            // The rect is expressed as fractions of the base rect. For example, base (0,0,200,100)
            // and rect (50,25,100,50) give X 0.25, Y 0.25, Width 0.5 and Height 0.5. A zero base
            // width or height gives infinity or NaN through double division instead of an
            // exception.
            return new DRect
            {
                Width = rect.Width / baseRect.Width,
                Height = rect.Height / baseRect.Height,
                X = (rect.X - baseRect.X) / baseRect.Width,
                Y = (rect.Y - baseRect.Y) / baseRect.Height,
            };
        }
    }
}
