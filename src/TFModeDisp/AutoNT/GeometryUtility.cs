/*
 * Converts shape key points from pixel coordinates into fractions of a viewport's width and
 * height, returning flat x,y lists: the four axis endpoints of an ellipse, or the two ends of a
 * line.
 */
using System;
using System.Collections.Generic;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT
{
    internal static class GeometryUtility
    {
        /// <summary>
        /// The angle is in degrees. The major axis runs along (sin, cos) and the minor axis along
        /// (cos, sin) of that angle, each at half its length. Example: center (200,100), angle 0,
        /// axes 100 and 40, viewport 400x200 give (0.5,0.75), (0.5,0.25), (0.45,0.5), (0.55,0.5),
        /// in that order.
        /// </summary>
        internal static IList<double> GetEllipseKeyPoints(float centerX, float centerY, float minorAxisByHorizontalAngle
                                            , float macroAxisLength, float minorAxisLength, IntRect viewPort)
        {
            List<double> res = new List<double>();
            var dx1 = 0.5 * macroAxisLength * Math.Sin(Math.PI * minorAxisByHorizontalAngle / 180);
            var dy1 = 0.5 * macroAxisLength * Math.Cos(Math.PI * minorAxisByHorizontalAngle / 180);

            var dx2 = 0.5 * minorAxisLength * Math.Cos(Math.PI * minorAxisByHorizontalAngle / 180);
            var dy2 = 0.5 * minorAxisLength * Math.Sin(Math.PI * minorAxisByHorizontalAngle / 180);

            var x1 = (centerX - dx1) / viewPort.Width;
            var y1 = (centerY + dy1) / viewPort.Height;

            var x2 = (centerX + dx1) / viewPort.Width;
            var y2 = (centerY - dy1) / viewPort.Height;

            var x3 = (centerX - dx2) / viewPort.Width;
            var y3 = (centerY - dy2) / viewPort.Height;

            var x4 = (centerX + dx2) / viewPort.Width;
            var y4 = (centerY + dy2) / viewPort.Height;

            res.AddRange(new List<double>() { x1, y1, x2, y2, x3, y3, x4, y4 });
            return res;
        }
        internal static IList<double> GetLineKeyPoints(int lineStartX, int lineStartY, int lineEndX, int lineEndY, IntRect viewPort)
        {
            return GetLineKeyPoints(lineStartX, lineStartY, lineEndX, lineEndY, viewPort.Width, viewPort.Height);
        }
        internal static IList<double> GetLineKeyPoints(int lineStartX, int lineStartY, int lineEndX, int lineEndY, int width, int height)
        {
            // Division is done in double, so a zero width or height gives infinity or NaN instead
            // of throwing.
            var x1 = lineStartX / (double)width;
            var y1 = lineStartY / (double)height;

            var x2 = lineEndX / (double)width;
            var y2 = lineEndY / (double)height;

            return new List<double>() { x1, y1, x2, y2 };
        }

    }
}
