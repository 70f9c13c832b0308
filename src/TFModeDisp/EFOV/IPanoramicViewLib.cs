namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV
{
    using System;
    using Alsaren.DataManager.Data;

    /// <summary>
    /// Interface of the panoramic view algorithm.
    /// </summary>
    internal interface IPanoramicViewLib
    {
        /// <summary>
        /// Clear the panoramic view.
        /// </summary>
        void Clear();

        /// <summary>
        /// Gets the current panoramic image.
        /// </summary>
        /// <returns>panoramic image</returns>
        PanoramicImage GetImage();

        /// <summary>
        /// Stop the panoramic view.
        /// </summary>
        void Stop();

        /// <summary>
        /// Release the panoramic view resources.
        /// </summary>
        void Release();

        /// <summary>
        /// Process one frame.
        /// </summary>
        /// <param name="rgbquad">frame image pointer</param>
        /// <param name="roiColor">roi color</param>
        /// <returns>process status</returns>
        PViewStatus ProcessFrame(IntPtr rgbquad, int roiColor);

        /// <summary>
        /// Initialize the panoramic view.
        /// </summary>
        /// <param name="geometryDescription">image geometry</param>
        /// <returns>true if success</returns>
        bool Initialize(ImageGeometryInfo geometryDescription);
    }

    /// <summary>
    /// Interface to manipulate the panoramic image.
    /// </summary>
    internal interface IPanoramicViewManipulate
    {
        /// <summary>
        /// Rotate the image.
        /// </summary>
        /// <param name="mImage">manipulated image</param>
        /// <param name="affineInfo">affine info</param>
        /// <returns>true if success</returns>
        bool RotateImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        /// <summary>
        /// Translate the image.
        /// </summary>
        /// <param name="mImage">manipulated image</param>
        /// <param name="affineInfo">affine info</param>
        /// <returns>true if success</returns>
        bool TranslateImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        /// <summary>
        /// Zoom the image.
        /// </summary>
        /// <param name="mImage">manipulated image</param>
        /// <param name="affineInfo">affine info</param>
        /// <returns>true if success</returns>
        bool ZoomImage(ref ManipulateImage mImage, ScreenAffineInfo affineInfo);

        /// <summary>
        /// Zoom the image by roi.
        /// </summary>
        /// <param name="mImage">manipulated image</param>
        /// <param name="roiZoomInfo">roi zoom info</param>
        /// <returns>true if success</returns>
        bool DoZoom(ref ManipulateImage mImage, RoiScreenZoomInfo roiZoomInfo);

        /// <summary>
        /// Release the image buffers.
        /// </summary>
        /// <param name="mImage">manipulated image</param>
        void ReleaseImageBuffer(ref ManipulateImage mImage);
    }

    /// <summary>
    /// Image geometry info
    /// </summary>
    internal struct ImageGeometryInfo
    {
        /// <summary>
        /// image pointer
        /// </summary>
        internal IntPtr image;

        /// <summary>
        /// image width
        /// </summary>
        internal int imageWidth;

        /// <summary>
        /// image height
        /// </summary>
        internal int imageHeigth;

        /// <summary>
        /// depth
        /// </summary>
        internal double depth;

        /// <summary>
        /// probe type
        /// </summary>
        internal ProbeType probeType;

        /// <summary>
        /// screen width
        /// </summary>
        internal int screenWidth;

        /// <summary>
        /// screen height
        /// </summary>
        internal int screenHeight;
    }

    /// <summary>
    /// Manipulated image buffers
    /// </summary>
    internal struct ManipulateImage
    {
        /// <summary>
        /// image pointer
        /// </summary>
        public IntPtr PImage;

        /// <summary>
        /// rotated image pointer
        /// </summary>
        public IntPtr RotatePanImage;

        /// <summary>
        /// rotated image width
        /// </summary>
        public int RotateWidth;

        /// <summary>
        /// rotated image height
        /// </summary>
        public int RotateHeight;

        /// <summary>
        /// zoomed image pointer
        /// </summary>
        public IntPtr ZoomPanImage;

        /// <summary>
        /// zoomed image width
        /// </summary>
        public int ZoomWidth;

        /// <summary>
        /// zoomed image height
        /// </summary>
        public int ZoomHeight;

        /// <summary>
        /// roi screen image pointer
        /// </summary>
        public IntPtr RoiScreenImage;

        /// <summary>
        /// roi screen width
        /// </summary>
        public int RoiScreenWidth;

        /// <summary>
        /// roi screen height
        /// </summary>
        public int RoiScreenHeight;
    }

    /// <summary>
    /// Panoramic view status
    /// </summary>
    internal enum PViewStatus
    {
        /// <summary>
        /// Success
        /// </summary>
        Success,

        /// <summary>
        /// Failed
        /// </summary>
        Failed,

        /// <summary>
        /// Finish
        /// </summary>
        Finish,

        /// <summary>
        /// Fatal error
        /// </summary>
        FatalError
    }

    /// <summary>
    /// Panoramic image
    /// </summary>
    internal struct PanoramicImage
    {
        /// <summary>
        /// bitmap pointer
        /// </summary>
        public IntPtr Bitmap;

        /// <summary>
        /// width
        /// </summary>
        public int Width;

        /// <summary>
        /// height
        /// </summary>
        public int Height;

        /// <summary>
        /// screen image pointer
        /// </summary>
        public IntPtr ScreenImage;

        /// <summary>
        /// screen width
        /// </summary>
        public int ScreenWidth;

        /// <summary>
        /// screen height
        /// </summary>
        public int ScreenHeight;

        /// <summary>
        /// velocity
        /// </summary>
        public DVector3D Velocity;

        /// <summary>
        /// zoom factor
        /// </summary>
        public double ZoomFactor;

        /// <summary>
        /// total length
        /// </summary>
        public double TotalLength;
    }

    /// <summary>
    /// Probe type
    /// </summary>
    internal enum ProbeType
    {
        /// <summary>
        /// Linear
        /// </summary>
        Linear,

        /// <summary>
        /// Curve
        /// </summary>
        Curve,

        /// <summary>
        /// Sector
        /// </summary>
        Sector,

        /// <summary>
        /// Unknown
        /// </summary>
        UnKnown
    }

    /// <summary>
    /// Roi screen zoom info
    /// </summary>
    internal struct RoiScreenZoomInfo
    {
        /// <summary>
        /// roi screen width
        /// </summary>
        public int roiScreenWidth;

        /// <summary>
        /// roi screen height
        /// </summary>
        public int roiScreenHeight;

        /// <summary>
        /// start x ratio
        /// </summary>
        public double startXRatio;

        /// <summary>
        /// start y ratio
        /// </summary>
        public double startYRatio;

        /// <summary>
        /// width ratio
        /// </summary>
        public double widthRatio;

        /// <summary>
        /// height ratio
        /// </summary>
        public double heightRatio;
    }

    /// <summary>
    /// Scale unit
    /// </summary>
    internal enum ScaleUnit
    {
        /// <summary>
        /// millimeter
        /// </summary>
        milliMeter,

        /// <summary>
        /// pixel
        /// </summary>
        Pixel
    }

    /// <summary>
    /// Screen affine info
    /// </summary>
    internal struct ScreenAffineInfo
    {
        /// <summary>
        /// angle
        /// </summary>
        public double angle;

        /// <summary>
        /// translation x
        /// </summary>
        public double translationX;

        /// <summary>
        /// translation y
        /// </summary>
        public double translationY;

        /// <summary>
        /// screen zoom factor
        /// </summary>
        public double screenZoomFactor;
    }
}
