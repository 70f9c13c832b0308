/*
 * Provides two IPanoramicViewManipulate implementations that forward rotate, translate, zoom,
 * region zoom and buffer release on a ManipulateImage to native exports. PanoramicViewManipulate
 * binds to PanoramicViewLib2.dll and PanoramicViewManipulateNative to
 * libAlsaren_PanoramicViewLib_Native.so. The image is passed by ref so the native side can write
 * to the caller's struct. Every wrapper catches any exception, logs it, and returns false, or
 * nothing in the case of release. A missing library or export therefore reaches callers only as a
 * false result and a log line.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV
{
    internal class PanoramicViewManipulate : IPanoramicViewManipulate
    {
        #region DllImport
        /// <summary>
        /// P/Invoke resolves entry points on first call, so a missing DLL or export appears as an
        /// exception inside the wrapper methods below, where it is caught, rather than when the
        /// object is created.
        /// </summary>
        [DllImport("PanoramicViewLib2.dll", EntryPoint = "RotateScreenImage")]
        private static extern bool RotateScreenImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "TranslateScreenImage")]
        private static extern bool TranslateScreenImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "ZoomScreenImage")]
        private static extern bool ZoomScreenImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "ZoomRoiScreenImage")]
        private static extern bool ZoomRoiScreenImage(ref ManipulateImage mImage, RoiScreenZoomInfo roiZoomInfo);

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "PanoramicImageBufferRelease")]
        private static extern void PanoramicImageBufferRelease(ref ManipulateImage mImage);
        #endregion
        #region IPanoramicViewManipulate

        /// <summary>
        /// Returns the native result, or false after logging when the call throws.
        /// </summary>
        public bool RotateImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo)
        {
            try
            {
                return RotateScreenImage(ref mImage, affineInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView RotateImage Failed.Ex:{0}", e));
                return false;
            }

        }

        /// <summary>
        /// Same pattern as rotation: native result, or false after logging when the call throws.
        /// </summary>
        public bool TranslateImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo)
        {
            try
            {
                return TranslateScreenImage(ref mImage, affineInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView TranslateImage Failed.Ex:{0}", e));
                return false;
            }

        }

        public bool ZoomImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo)
        {
            try
            {
                return ZoomScreenImage(ref mImage, affineInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView ZoomImage Failed.Ex:{0}", e));
                return false;
            }

        }

        /// <summary>
        /// Takes RoiScreenZoomInfo rather than ScreenAffineInfo and maps to ZoomRoiScreenImage;
        /// false means either a native failure or a caught exception.
        /// </summary>
        public bool DoZoom(ref ManipulateImage mImage, RoiScreenZoomInfo roiZoomInfo)
        {
            try
            {
                return ZoomRoiScreenImage(ref mImage, roiZoomInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView DoZoom Failed.Ex:{0}", e));
                return false;
            }

        }

        /// <summary>
        /// Failures are only logged; nothing tells the caller whether the buffer was released.
        /// </summary>
        public void ReleaseImageBuffer(ref ManipulateImage mImage)
        {
            try
            {
                PanoramicImageBufferRelease(ref mImage);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView ReleaseImageBuffer Failed.Ex:{0}", e));
            }
        }
        #endregion
    }

    /// <summary>
    /// Thin managed layer over libAlsaren_PanoramicViewLib_Native.so, the twin of
    /// PanoramicViewManipulate on Linux and Android.
    /// </summary>
    internal class PanoramicViewManipulateNative : IPanoramicViewManipulate
    {
        #region DllImport
        /// <summary>
        /// Same export names and signatures as PanoramicViewManipulate, resolved from the shared
        /// object instead.
        /// </summary>
        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "RotateScreenImage")]
        private static extern bool RotateScreenImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "TranslateScreenImage")]
        private static extern bool TranslateScreenImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "ZoomScreenImage")]
        private static extern bool ZoomScreenImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "ZoomRoiScreenImage")]
        private static extern bool ZoomRoiScreenImage(ref ManipulateImage mImage, RoiScreenZoomInfo roiZoomInfo);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "PanoramicImageBufferRelease")]
        private static extern void PanoramicImageBufferRelease(ref ManipulateImage mImage);
        #endregion
        #region IPanoramicViewManipulate
        /// <summary>
        /// Same contract as PanoramicViewManipulate: the native result, or false with a log line
        /// when an exception is thrown.
        /// </summary>
        public bool RotateImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo)
        {
            try
            {
                return RotateScreenImage(ref mImage, affineInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView RotateImage Failed.Ex:{0}", e));
                return false;
            }
        }

        public bool TranslateImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo)
        {
            try
            {
                return TranslateScreenImage(ref mImage, affineInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView TranslateImage Failed.Ex:{0}", e));
                return false;
            }
        }

        public bool ZoomImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo)
        {
            try
            {
                return ZoomScreenImage(ref mImage, affineInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView ZoomImage Failed.Ex:{0}", e));
                return false;
            }
        }

        /// <summary>
        /// A false result covers both a native refusal and a caught exception, and the two are
        /// distinguishable only in the log.
        /// </summary>
        public bool DoZoom(ref ManipulateImage mImage, RoiScreenZoomInfo roiZoomInfo)
        {
            try
            {
                return ZoomRoiScreenImage(ref mImage, roiZoomInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView DoZoom Failed.Ex:{0}", e));
                return false;
            }
        }

        /// <summary>
        /// As in PanoramicViewManipulate, a failure is logged and not reported to the caller.
        /// </summary>
        public void ReleaseImageBuffer(ref ManipulateImage mImage)
        {
            try
            {
                PanoramicImageBufferRelease(ref mImage);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("PanoramicView ReleaseImageBuffer Failed.Ex:{0}", e));
            }
        }

        #endregion
    }
}
