/*
 * Defines native-layout structs for panoramic geometry and image headers, plus a storage class
 * that turns a panoramic image into a byte array and back. Serialize writes the marshalled header
 * followed by Width × Height RGBQUAD pixels. Deserialize reads the header, accepts versions 1 and
 * 2, checks the sizes and copies the pixels into a new NativeArray. A stream exactly 8 bytes short
 * is also accepted and read as a header without its final TotalLength field.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV
{
#pragma warning disable 0169
    /// <summary>
    /// Field order and types form the layout handed to the native UpdateGeometryInfo; reordering or
    /// retyping a field changes what native code reads.
    /// </summary>
    internal struct GeometryDescription
    {
        internal ProbeType probeType;
        internal ScaleUnit scaleUnit;
        internal double BitmapWidth;
        internal double BitmapHeight;
        internal double DepthStart;
        internal double DepthEnd;
        internal double TopLeftXIndex;
        internal double TopLeftYIndex;
        internal double TopRightXIndex;
        internal double TopRightYIndex;
        internal double BottomLeftXIndex;
        internal double BottomLeftYIndex;
        internal double BottomRightXIndex;
        internal double BottomRightYIndex;
        internal double ROCX;
        internal double Width;
        internal double SteerAngle;
        internal double distancePerPixel;
        internal double MaxImageWidth;
        internal double MaxImageHeight;
        internal IntPtr _VectorAngles;
        internal int _VectorAnglesLength;
        /// <summary>
        /// Points at the caller's NativeArray without copying and counts 8 bytes per angle, so 1024
        /// bytes give 128 angles. The array must stay alive as long as this struct is used
        /// natively.
        /// </summary>
        public unsafe void UpdateVectorAngles(NativeArray data)
        {
            _VectorAnglesLength = (int)data.Length / 8;
            _VectorAngles = data.Start;
        }
    }

    internal struct PanoramicImageHeader
    {
        public int Version;
        public double FramePPM;
        public int Width;
        public int Height;
        public double TotalLength;
        /// <summary>
        /// Pixel bytes only, excluding the header; for example 100 × 50 pixels with a 4-byte
        /// RGBQUAD give 20000 bytes.
        /// </summary>
        public int GetBitmapStreamLength()
        {
            return Width * Height * Marshal.SizeOf(typeof(RGBQUAD));
        }

        /// <summary>
        /// Leaves Version as it was read and zeroes only the sizes, scale and length.
        /// </summary>
        public void Reset()
        {
            Height = Width = 0;
            FramePPM = 0;
            TotalLength = 0;
        }
    }
#pragma warning restore 0169

    internal class PanoramicImageStorage
    {
        /// <summary>
        /// Version stamped into every header that Serialize writes; always 1.
        /// </summary>
        private int _version;

        public PanoramicImageStorage()
        {
            _version = 1;
        }

        /// <summary>
        /// The header goes through a temporary NativeArray because Marshal.StructureToPtr needs
        /// unmanaged memory; the pixel bytes are then copied directly from image.Bitmap to follow
        /// it.
        /// </summary>
        internal byte[] Serialize(PanoramicImage image, double framePPM)
        {
            PanoramicImageHeader header;
            header.Version = _version;
            header.FramePPM = framePPM;

            IntPtr bitmap = image.Bitmap;
            int width = image.Width;
            int height = image.Height;
            header.Width = width;
            header.Height = height;
            header.TotalLength = image.TotalLength;

            int headerLength = Marshal.SizeOf(typeof(PanoramicImageHeader));
            int bitmapLength = header.GetBitmapStreamLength();
            byte[] buffer = new byte[headerLength + bitmapLength];

            using (NativeArray headerBuffer = new NativeArray(headerLength))
            {
                Marshal.StructureToPtr(header, headerBuffer.Start, true);
                Marshal.Copy(headerBuffer.Start, buffer, 0, headerLength);
            }
            Marshal.Copy(bitmap, buffer, headerLength, bitmapLength);
            return buffer;
        }

        public bool Deserialize(byte[] rawData, out PanoramicImageHeader header, out NativeArray bitmap)
        {
            int headerLength = Marshal.SizeOf(typeof(PanoramicImageHeader));
            using (NativeArray headerBuffer = new NativeArray(headerLength))
            {
                Marshal.Copy(rawData, 0, headerBuffer.Start, headerLength);
                header = (PanoramicImageHeader)Marshal.PtrToStructure(headerBuffer.Start, typeof(PanoramicImageHeader));
            }

            // Any version other than this instance's, 1 or 2 is rejected with the header reset and
            // no bitmap returned.
            if ((header.Version != _version) && (header.Version != 1) && (header.Version != 2))
            {
                header.Reset();
                bitmap = null;
                return false;
            }

            long bitmapLength = (long)header.Width * header.Height * Marshal.SizeOf(typeof(RGBQUAD));
            // check is the number of bytes rawData lacks: zero or below means enough data, with
            // any extra ignored; 8 means the short header form; any other positive value is
            // rejected.
            long check = headerLength + bitmapLength - rawData.Length;
            if (header.Width < 0 || header.Height < 0 || bitmapLength > int.MaxValue || (check > 0 && check != 8))
            {
                header.Reset();
                bitmap = null;
                return false;
            }

            bitmap = new NativeArray((int)bitmapLength);
            // In the short form the pixels begin 8 bytes earlier, and the TotalLength just read
            // came from pixel bytes, so it is zeroed.
            if (check == 8)
            {
                headerLength -= 8;
                header.TotalLength = 0;
            }
            Marshal.Copy(rawData, headerLength, bitmap.Start, (int)bitmap.Length);
            return true;
        }
    }
}
