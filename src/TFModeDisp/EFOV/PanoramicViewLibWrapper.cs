/*
 * Connects the panoramic view to native libraries and prepares its bitmaps. BitmapProcessorLib
 * fits an image into a target box while keeping its aspect ratio and resizes pixels through the
 * registered IBitmapTransform. PViewZoomDescriptor packs a zoom bitmap behind a 20-byte header and
 * reads it back. PanoramicViewLib2 and PanoramicViewLibNative implement IPanoramicViewLib over
 * PanoramicViewLib2.dll and the native shared object respectively. Each creates its native
 * instance in its constructor, passes that handle to every call, and zeroes it in Release before
 * freeing it, so a second Release does nothing.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.Infrastructure;
using Alsaren.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV
{
    internal static class BitmapProcessorLib
    {
        /// <summary>
        /// Shrinks one side of the target so the original's aspect ratio fits inside it, then
        /// reports the width ratio as scale. For 1000×500 into 400×400, the ratio 2 exceeds 1, so
        /// targetHeight becomes 200 and scale is 0.4. For 500×1000, targetWidth becomes 200
        /// instead. Casting to int truncates the shrunk side.
        /// </summary>
        public static void CalculateScaleLevel(int originalWidth, int originalHeight, ref int targetWidth, ref int targetHeight, out double scale)
        {
            double originalScale = (double)originalWidth / originalHeight;
            if (originalScale > (double)targetWidth / targetHeight)
            {
                targetHeight = (int)(targetWidth / originalScale);
            }
            else
            {
                targetWidth = (int)(targetHeight * originalScale);
            }
            scale = (double)targetWidth / originalWidth;
        }

        /// <summary>
        /// Both overloads look up IBitmapTransform on each call and resize the source pixels into
        /// target, using target's pixel format.
        /// </summary>
        public static void Resize(PanoramicImage original, NativeBitmap target)
        {
            IBitmapTransform bitmapTransform = ServiceManager.Instance.GetService<IBitmapTransform>();
            bitmapTransform.Resize(original.Bitmap, original.Width, original.Height, target.Format, target);
        }

        public static void Resize(PViewZoomDescriptor original, NativeBitmap target)
        {
            IBitmapTransform bitmapTransform = ServiceManager.Instance.GetService<IBitmapTransform>();
            bitmapTransform.Resize(original.Buffer.Start, original.Width, original.Height, target.Format, target);
        }
    }

    internal class PViewZoomDescriptor
    {
        //Version(int:4) + Width(int:4) + Height(int:4) + PixelPerCM(double:8)
        private const int HeaderLength = 20;

        /// <summary>
        /// Read-only from outside; only FromByte sets it from stored data, and otherwise it stays
        /// 1.
        /// </summary>
        public int Version { get => _version; }

        public int Width { get; set; }
        public int Height { get; set; }
        public double PixelPerCM { get; set; }

        /// <summary>
        /// Pixel data that ToByte copies Width × Height RGBQUAD-sized entries from, so it must be
        /// at least that long.
        /// </summary>
        public NativeArray Buffer { get; set; }

        /// <summary>
        /// Returns an empty array when there is no usable buffer. Otherwise a BinaryWriter writes
        /// the 20-byte little-endian header into the preallocated array and the pixels are copied
        /// after it; 10×10 pixels with a 4-byte RGBQUAD give 400 + 20 = 420 bytes.
        /// </summary>
        public byte[] ToByte()
        {
            if ((Buffer == null) || (Buffer.Start == IntPtr.Zero) || (Buffer.Length == 0))
                return new byte[0];

            int length = Width * Height * Marshal.SizeOf(typeof(RGBQUAD));
            byte[] data = new byte[length + HeaderLength];
            // The stream writes into data itself, so disposing it leaves the header bytes in the
            // array.
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
            {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(ms))
                {
                    writer.Write(_version);
                    writer.Write(Width);
                    writer.Write(Height);
                    writer.Write(PixelPerCM);
                }
            }
            Marshal.Copy(Buffer.Start, data, HeaderLength, length);
            return data;
        }

        /// <summary>
        /// Returns null when data is shorter than the header, when a size is negative, or when the
        /// sizes ask for more pixel bytes than follow the header; trailing extra bytes are ignored.
        /// </summary>
        public static PViewZoomDescriptor FromByte(byte[] data)
        {
            if (data?.Length < HeaderLength)
                return null;

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(ms))
                {
                    int version = reader.ReadInt32();
                    int width = reader.ReadInt32();
                    int height = reader.ReadInt32();
                    double pixelPerCm = reader.ReadDouble();
                    // Computed as long so a large width × height cannot wrap before the
                    // comparison.
                    long requiredLength = (long)width * height * Marshal.SizeOf(typeof(RGBQUAD));
                    if (width < 0 || height < 0 || requiredLength > data.Length - HeaderLength)
                        return null;
                    int bitmapLength = (int)requiredLength;
                    // The new NativeArray is handed to the returned descriptor and is not disposed
                    // here.
                    NativeArray buffer = new NativeArray(bitmapLength);
                    Marshal.Copy(data, HeaderLength, buffer.Start, bitmapLength);
                    return new PViewZoomDescriptor()
                    {
                        _version = version,
                        Width = width,
                        Height = height,
                        Buffer = buffer,
                        PixelPerCM = pixelPerCm
                    };
                }
            }
        }

        private int _version = 1;
    }

    /// <summary>
    /// Implements IPanoramicViewLib over PanoramicViewLib2.dll and passes the geometry to that
    /// library's Initialize export unchanged.
    /// </summary>
    internal class PanoramicViewLib2 : IPanoramicViewLib
    {
        private IntPtr _libPtr;
        private static bool _debugMe = false;

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "PanoramicViewLib_Create")]
        private static extern IntPtr PanoramicViewLib_Create();

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "PanoramicViewLib_Release")]
        private static extern void PanoramicViewLib_Release(IntPtr pHandle);


        [DllImport("PanoramicViewLib2.dll", EntryPoint = "Initialize")]
        private static extern bool Initialize(IntPtr pHandle, ImageGeometryInfo geometryDescription);

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "ProcessFrame")]
        private static extern PViewStatus ProcessFrame(IntPtr pHandle, IntPtr frameData, int roiColor);

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "Stop")]
        private static extern void Stop(IntPtr pHandle);

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "Clear")]
        private static extern void Clear(IntPtr pHandle);

        [DllImport("PanoramicViewLib2.dll", EntryPoint = "GetImage")]
        private static extern PanoramicImage GetImage(IntPtr pHandle);

        /// <summary>
        /// Creates the native instance immediately; every later call passes its handle.
        /// </summary>
        public PanoramicViewLib2()
        {
            _libPtr = PanoramicViewLib_Create();
        }

        public void Clear()
        {
            Clear(_libPtr);
        }

        public PanoramicImage GetImage()
        {
            return GetImage(_libPtr);
        }

        public void Stop()
        {
            Stop(_libPtr);
        }

        /// <summary>
        /// Copies and zeroes _libPtr before the release call, so a repeated Release finds zero and
        /// skips it.
        /// </summary>
        public void Release()
        {
            if (_libPtr != IntPtr.Zero)
            {
                IntPtr handler = _libPtr;
                _libPtr = IntPtr.Zero;
                PanoramicViewLib_Release(handler);
            }
        }

        public PViewStatus ProcessFrame(IntPtr rgbquad, int roiColor)
        {
            return ProcessFrame(_libPtr, rgbquad, roiColor);
        }

        /// <summary>
        /// Returns whatever the native Initialize reports for the given geometry.
        /// </summary>
        public bool Initialize(ImageGeometryInfo geometryDescription)
        {
            return Initialize(_libPtr, geometryDescription);
        }
    }

    /// <summary>
    /// On this implementation, Initialize hands the geometry to the native UpdateGeometryInfo
    /// import.
    /// </summary>
    internal class PanoramicViewLibNative : IPanoramicViewLib
    {
        /// <summary>
        /// Native instance handle, created by the constructor and zero after Release.
        /// </summary>
        private IntPtr _libPtr;

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "PanoramicViewLib_Create")]
        private static extern IntPtr PanoramicViewLib_Create();

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "PanoramicViewLib_Release")]
        private static extern void PanoramicViewLib_Release(IntPtr pHandle);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "UpdateGeometryInfo")]
        private static extern bool UpdateGeometryInfo(IntPtr pHandle, GeometryDescription geometryInfo);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "ProcessFrame")]
        private static extern PViewStatus ProcessFrame(IntPtr pHandle, IntPtr frameData, int roiColor);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "Stop")]
        private static extern void Stop(IntPtr pHandle);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "Clear")]
        private static extern void Clear(IntPtr pHandle);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "GetRoi")]
        private static extern void GetRoi(IntPtr pHandle, out DVector3D topLeft, out DVector3D topRight, out DVector3D bottomLeft, out DVector3D bottomRight);

        [DllImport("libAlsaren_PanoramicViewLib_Native.so", EntryPoint = "GetImage")]
        private static extern PanoramicImage GetImage(IntPtr pHandle);

        public PanoramicViewLibNative()
        {
            _libPtr = PanoramicViewLib_Create();
        }

        public void Clear()
        {
            Clear(_libPtr);
        }

        public PanoramicImage GetImage()
        {
            return GetImage(_libPtr);
        }

        public void Stop()
        {
            Stop(_libPtr);
        }

        /// <summary>
        /// Zeroes the handle before releasing it, as PanoramicViewLib2 does, so calling it twice
        /// releases only once.
        /// </summary>
        public void Release()
        {
            if (_libPtr != IntPtr.Zero)
            {
                IntPtr handler = _libPtr;
                _libPtr = IntPtr.Zero;
                PanoramicViewLib_Release(handler);
            }
        }

        public PViewStatus ProcessFrame(IntPtr rgbquad, int roiColor)
        {
            return ProcessFrame(_libPtr, rgbquad, roiColor);
        }

        /// <summary>
        /// The frame's size, its depth (from 0, in millimetres) and the screen size as the largest
        /// image shown.
        /// </summary>
        public bool Initialize(ImageGeometryInfo geometryDescription)
        {
            // Only the probe type, unit, bitmap size, DepthEnd and screen limits are filled; every
            // other field, including DepthStart and the vector-angle pointer, keeps its default of
            // zero. depth is multiplied by 10 for the millimetre unit, so a depth of 4 becomes 40.
            var geometryInfo = new GeometryDescription
            {
                probeType = geometryDescription.probeType,
                scaleUnit = ScaleUnit.milliMeter,
                BitmapWidth = geometryDescription.imageWidth,
                BitmapHeight = geometryDescription.imageHeigth,
                DepthEnd = geometryDescription.depth * 10,
                MaxImageWidth = geometryDescription.screenWidth,
                MaxImageHeight = geometryDescription.screenHeight
            };
            return UpdateGeometryInfo(_libPtr, geometryInfo);
        }

        /// <summary>
        /// Forwards to the native GetRoi, which fills all four corner vectors.
        /// </summary>
        public void GetRoi(out DVector3D topLeft, out DVector3D topRight, out DVector3D bottomLeft, out DVector3D bottomRight)
        {
            GetRoi(_libPtr, out topLeft, out topRight, out bottomLeft, out bottomRight);
        }
    }
}
