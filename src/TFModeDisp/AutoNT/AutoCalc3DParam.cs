/*
 * Copies a rectangular region of a bitmap's render buffer into a packed native array, storing the
 * region's size and a pixels-per-metre scale with it. The constructor does the copy once, and
 * Dispose frees the array this object owns.
 */
using System;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT
{
    internal class AutoCalc3DParam : IDisposable
    {
        public NativeArray BitmapData { get; }
        public IntSize BitmapSize { get; }
        public float PixelPerM { get; private set; }

        public AutoCalc3DParam(BitmapInfo bitmapInfo, IntRect imageRange, float pixelPerM)
        {
            if (bitmapInfo == null)
                throw new ArgumentNullException(nameof(bitmapInfo));

            BitmapData = CreateBitmapArray(bitmapInfo, imageRange);
            BitmapSize = new IntSize(imageRange.Width, imageRange.Height);
            PixelPerM = pixelPerM;
        }

        public void Dispose()
        {
            BitmapData?.Dispose();
        }

        private static NativeArray CreateBitmapArray(BitmapInfo bitmapInfo, IntRect imageRange)
        {
            // The render buffer stays locked for the whole copy and is released when the using
            // block exits, including on the early return.
            using(bitmapInfo.LockRenderBuffer())
            {
                var start = bitmapInfo.RenderBuffer;
                var width = bitmapInfo.PixelWidth;
                var height = bitmapInfo.PixelHeight;
                if(width == 0 || height == 0)
                {
                    // An empty bitmap yields a null BitmapData, while BitmapSize is still set from
                    // imageRange.
                    return null;
                }

                // Bytes per pixel come from stride over width, e.g. stride 4000 and width 1000
                // give 4.
                var pixelSize = bitmapInfo.Stride/bitmapInfo.PixelWidth;
                var pixelWidth = imageRange.Width*pixelSize;
                var size = imageRange.Height*pixelWidth;

                var result = new NativeArray(size);
                NativeMemory.MemZero(result.Start, size);

                for(var i = 0; i < imageRange.Height; i++)
                {
                    // Row i is read Top+i strides down and Left pixels across, then written back
                    // to back with no row padding.
                    var sourceStart = IntPtr.Add(start.Start, imageRange.Left*pixelSize + bitmapInfo.Stride*(imageRange.Top + i));
                    var copyStart = IntPtr.Add(result.Start, pixelWidth*i);
                    NativeMemory.Copy(copyStart, sourceStart, pixelWidth);
                }

                return result;
            }
        }
    }
}
