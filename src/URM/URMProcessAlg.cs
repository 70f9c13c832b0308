using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.URM
{
    /// <summary>
    /// The URM image algorithm: takes the source images the URM filter produced, computes the shown
    /// image (density, velocity or angle) with its range, and draws it, or the velocity video, into
    /// the screen bitmap through a colour table. The work is done by the native URM library.
    /// </summary>
    public sealed class URMProcessAlg
    {
        private const string DllName = "libAlsaren_URMAlgLib_Native.so";

        private IntPtr _handle;

        public URMProcessAlg(ImagePP imagePP)
        {
            ImagePPRes = imagePP;
            _handle = URM_Create();
        }

        public ImagePP ImagePPRes { get; }

        public void SetURMParam(URMProcessParams param)
        {
            URM_SetProcessParam(_handle, param);
        }

        public void SetURMBaseParam(URMImgBaseParam param)
        {
            URM_SetBaseParam(_handle, param);
        }

        public void SetURMDrawParam(URMImgDrawParam param)
        {
            URM_SetDrawParam(_handle, param);
        }

        /// <summary>Computes the image of the type and gives its largest and smallest value.</summary>
        public void CalURMImg(ref double max, ref double min, int type)
        {
            URM_CalImg(_handle, ref max, ref min, type);
        }

        /// <summary>Draws the computed image into the screen ROI through the colour table.</summary>
        public void DrawURM(int type, IntPtr colorTable, int processType)
        {
            URM_DrawImg(_handle, type, colorTable, processType);
        }

        /// <summary>
        /// Writes the image of the type at screen size into dst, one byte a pixel: 0 outside the
        /// vessels, 1 to 255 from the min to the max it gives back.
        /// </summary>
        public void CalURMMeasurImg(IntPtr dst, int type, ref double max, ref double min)
        {
            URM_CalMeasureImg(_handle, dst, type, ref max, ref min);
        }

        /// <summary>Limits drawing to the polygon of the points (screen pixels); none: no limit.</summary>
        public void CalTraceMaskImg(int width, int height, List<DPoint> points)
        {
            var xy = points.SelectMany(p => new[] { p.X, p.Y }).ToArray();
            URM_CalTraceMask(_handle, width, height, xy, points.Count);
        }

        public unsafe void PreURMVideo(URMVideoParam param, URMPoint* startPoints, int frames, int* frameSteps, ref double velMin, ref double velMax)
        {
            URM_PreVideo(_handle, param, (IntPtr)startPoints, frames, (IntPtr)frameSteps, ref velMin, ref velMax);
        }

        public unsafe void CalURMVideo(NativeArray dst, URMVideoParam param, URMPoint* startPoints, int frames, int* frameSteps, IntPtr colorTable, int running)
        {
            URM_CalVideo(_handle, dst.Start, param, (IntPtr)startPoints, frames, (IntPtr)frameSteps, colorTable, running);
        }

        /// <summary>Draws frame index of the video prepared by PreURMVideo into the screen ROI.</summary>
        public void DrawURMVideo(int index, IntPtr colorTable, int processType)
        {
            URM_DrawVideo(_handle, index, colorTable, processType);
        }

        public void Release()
        {
            if (_handle == IntPtr.Zero)
                return;
            URM_Release(_handle);
            _handle = IntPtr.Zero;
        }

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr URM_Create();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void URM_Release(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void URM_SetProcessParam(IntPtr handle, URMProcessParams param);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void URM_SetBaseParam(IntPtr handle, URMImgBaseParam param);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void URM_SetDrawParam(IntPtr handle, URMImgDrawParam param);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int URM_CalImg(IntPtr handle, ref double max, ref double min, int type);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int URM_DrawImg(IntPtr handle, int type, IntPtr colorTable, int processType);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int URM_CalMeasureImg(IntPtr handle, IntPtr dst, int type, ref double max, ref double min);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int URM_CalTraceMask(IntPtr handle, int width, int height, double[] xy, int count);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int URM_PreVideo(IntPtr handle, URMVideoParam param, IntPtr startPoints, int frames, IntPtr frameSteps, ref double velMin, ref double velMax);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int URM_CalVideo(IntPtr handle, IntPtr dst, URMVideoParam param, IntPtr startPoints, int frames, IntPtr frameSteps, IntPtr colorTable, int running);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int URM_DrawVideo(IntPtr handle, int index, IntPtr colorTable, int processType);
    }
}
