// Stands in for the host's image transformer service (IImageTransformer): plain crops, scales and
// flips of native byte arrays, pixel by pixel, channels bytes a pixel, rows packed.
using System;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Render
{
    public sealed class ImageTransformer : IImageTransformer
    {
        public void Crop(object source, object target, IntSize sourceSize, IntRect roi, int channels)
        {
            Copy((NativeArray)source, sourceSize, roi, (NativeArray)target, false, false, channels);
        }

        /// <summary>Nearest neighbour, whatever interpolation is asked.</summary>
        public void Resize(object source, object target, IntSize sourceSize, IntSize targetSize, InterpolationEnum interpolation, int channels)
        {
            var from = (NativeArray)source;
            var to = (NativeArray)target;
            to.Resize(targetSize.Width * targetSize.Height * channels);
            for (int y = 0; y < targetSize.Height; y++)
                for (int x = 0; x < targetSize.Width; x++)
                    for (int c = 0; c < channels; c++)
                        to[(y * targetSize.Width + x) * channels + c] =
                            from[((y * sourceSize.Height / targetSize.Height) * sourceSize.Width + x * sourceSize.Width / targetSize.Width) * channels + c];
        }

        public void Reverse(object source, object target, IntSize size, bool upDown, bool leftRight, int channels)
        {
            Copy((NativeArray)source, size, new IntRect(0, 0, size.Width, size.Height), (NativeArray)target, upDown, leftRight, channels);
        }

        /// <summary>The rectangle of a one-byte image, flipped as asked.</summary>
        public void Reverse(object source, object target, IntSize size, IntRect rect, bool upDown, bool leftRight)
        {
            Copy((NativeArray)source, size, rect, (NativeArray)target, upDown, leftRight, 1);
        }

        private static void Copy(NativeArray from, IntSize size, IntRect rect, NativeArray to, bool upDown, bool leftRight, int channels)
        {
            to.Resize(rect.Width * rect.Height * channels);
            for (int y = 0; y < rect.Height; y++)
                for (int x = 0; x < rect.Width; x++)
                {
                    int sx = rect.X + (leftRight ? rect.Width - 1 - x : x);
                    int sy = rect.Y + (upDown ? rect.Height - 1 - y : y);
                    for (int c = 0; c < channels; c++)
                        to[(y * rect.Width + x) * channels + c] = from[(sy * size.Width + sx) * channels + c];
                }
        }
    }
}
