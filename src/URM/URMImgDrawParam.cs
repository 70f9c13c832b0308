using System;
using System.Runtime.InteropServices;

namespace Alsaren.ProcessUnits.DisplayLib.URM
{
    /// <summary>
    /// Where the URM image is drawn: the screen bitmap (32-bit pixels), the ROI on it that the URM
    /// source covers, the part of the source shown when zoomed, and the flips.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class URMImgDrawParam
    {
        public IntPtr Screenimgptr;

        public int Screenimgwidth;

        public int Screenimgheight;

        public int Roix;

        public int Roiy;

        public int Roiwidth;

        public int Roiheight;

        /// <summary>1 when only the zoom rectangle of the source is shown.</summary>
        public int ZoomOn;

        public double ZoomRoix;

        public double ZoomRoiy;

        public double ZoomRoiwidth;

        public double ZoomRoiheight;

        public int LeftRight;

        public int UpDown;
    }
}
