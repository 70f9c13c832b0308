// Stands in for the host's image transformer service (IImageTransformer), which the host registers
// with the service registry. Plain: a crop copies the rectangle's rows, a resize takes the nearest
// pixel, a reverse flips up-down and left-right; images are rows of pixels of the given channels.
using System;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Render
{
    public sealed class ImageTransformer : IImageTransformer
    {
        public void Crop(object source, object target, IntSize sourceSize, IntRect roi, int channels)
        {
            var rect = new IntRect(0, 0, roi.Width, roi.Height);
            Copy(source, target, sourceSize, new IntSize(roi.Width, roi.Height), channels, (x, y) => (roi.Left + x, roi.Top + y), rect);
        }

        public void Resize(object source, object target, IntSize sourceSize, IntSize targetSize, InterpolationEnum interpolation, int channels)
        {
            Copy(source, target, sourceSize, targetSize, channels,
                (x, y) => (x * sourceSize.Width / Math.Max(1, targetSize.Width), y * sourceSize.Height / Math.Max(1, targetSize.Height)),
                new IntRect(0, 0, targetSize.Width, targetSize.Height));
        }

        public void Reverse(object source, object target, IntSize size, bool upDown, bool leftRight, int channels)
        {
            Copy(source, target, size, size, channels,
                (x, y) => (leftRight ? size.Width - 1 - x : x, upDown ? size.Height - 1 - y : y), new IntRect(0, 0, size.Width, size.Height));
        }

        /// <summary>The rectangle of a one-byte image, flipped within it.</summary>
        public void Reverse(object source, object target, IntSize size, IntRect rect, bool upDown, bool leftRight)
        {
            Copy(source, target, size, new IntSize(rect.Width, rect.Height), 1,
                (x, y) => (rect.Left + (leftRight ? rect.Width - 1 - x : x), rect.Top + (upDown ? rect.Height - 1 - y : y)),
                new IntRect(0, 0, rect.Width, rect.Height));
        }

        /// <summary>Each target pixel from the source pixel the map gives (black outside the source); a short target array grows.</summary>
        private static unsafe void Copy(object source, object target, IntSize sourceSize, IntSize targetSize, int channels,
            Func<int, int, (int X, int Y)> map, IntRect rect)
        {
            NativeArray src = source as NativeArray ?? (NativeArray)(source as NativeBuffer);
            NativeArray dst = target as NativeArray ?? (NativeArray)(target as NativeBuffer);
            int length = targetSize.Width * targetSize.Height * channels;
            if (dst.Length < length)
                dst.Resize(length);
            var from = (byte*)src.Start;
            var to = (byte*)dst.Start;
            for (int y = 0; y < rect.Height; y++)
                for (int x = 0; x < rect.Width; x++)
                {
                    var (sx, sy) = map(x, y);
                    bool inside = sx >= 0 && sy >= 0 && sx < sourceSize.Width && sy < sourceSize.Height;
                    for (int c = 0; c < channels; c++)
                        to[(y * targetSize.Width + x) * channels + c] = inside ? from[(sy * sourceSize.Width + sx) * channels + c] : (byte)0;
                }
        }
    }
}
