// Stand-in for the host: the gray-scale persistence algorithm of the host's interface assembly
// and its parameter groups, with the time and mode members the persistence filter reads. Plain:
// the time filter blends through the look-up table it is given (or takes the mean without one),
// motion estimation finds no motion.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Data
{
    public partial struct TimeStamp
    {
        public bool IsError() { return _value <= ErrorTime._value; }
    }
}

namespace Alsaren.DataManager.Processing
{
    public partial class ProcessingCache
    {
        /// <summary>Times of the frames from start to end, both included, in order.</summary>
        public TimeStamp[] GetFrameTimes(TimeStamp start, TimeStamp end)
        {
            lock (_frames)
            {
                return _frames.Where(f => !f.IsDisposed && f.FrameTime >= start && f.FrameTime <= end).Select(f => f.FrameTime).ToArray();
            }
        }
    }
}

namespace Alsaren.Interfaces
{
    /// <summary>A carotid detection of the AI layer and the time of the frame it was made on.</summary>
    public partial class CarotidDetectInfo
    {
        public bool Changed { get; set; }

        public TimeStamp FrameTime { get; set; }
    }

    /// <summary>Affine motion estimation between frames: starting matrix, region and pyramid.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AffineEstimateParams
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int _1X;
            public int _2Y;
            public int _3Width;
            public int _4Height;
        }

        public float* Affine0;
        public bool Enabled;
        public bool Persistance;
        public int PyramidLevels;
        public Rect Roi;
    }

    /// <summary>Settings of the contrast imaging micro-vessel display.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct CbiMviParams
    {
        public bool Enabled;
        public float FactorNlog;
        public float FactorSigmoid;
        public float FrameRate;
        public float Gain;
        public float[] MotionAffine;
        public float Thresh1;
        public float Thresh2;
        public float Thresh3;
        public float WindowSeconds;
        public float FactorDilate;
        public float FactorSmooth;
        public float NorIndex;
        public float skeleton_index;
        public float nor_max;
        public bool CbiHDMviEnable;
    }

    /// <summary>Affine-only motion correction of contrast imaging.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct CbiAffineParam
    {
        public bool Enable;
        public float thresh1;
        public float thresh2;
        public float thresh3;
        public float[] MotionAffine;

        public static CbiAffineParam Default => new CbiAffineParam { MotionAffine = new float[9] };
    }

    /// <summary>
    /// Gray-scale persistence. Frames are 8-bit, grid X samples on each of grid Y vectors, each
    /// with its own stride (strides: previous, current, output). With a table (256 x 256 bytes,
    /// as the look-up tables build it), a sample becomes the entry at previous * 256 + current;
    /// without one, the mean of both. No motion is found, so the motion factor is 0.
    /// </summary>
    public static partial class TissueCorrFilterAlgorithm
    {
        private static int _lastHandle;

        public static IntPtr pia_gray_scale_time_filter_create()
        {
            return new IntPtr(Interlocked.Increment(ref _lastHandle));
        }

        public static void pia_gray_scale_time_filter_release(IntPtr handle)
        {
        }

        public static double PIA_motionestimation(IntPtr previous, IntPtr current, int samples, int beams)
        {
            return 0.0;
        }

        public static unsafe void PIA_GrayScaleTimeFilter(IntPtr handle, IVector3D gridSize, IntPtr table, IntPtr previous,
            IntPtr current, IntPtr output, int[] strides, int frames, out double motionFactor,
            AffineEstimateParams affineEstimateParams, CbiMviParams cbiMviParams, CbiAffineParam cbiAffineParam, uint noise)
        {
            motionFactor = 0.0;
            var lut = (byte*)table;
            for (int v = 0; v < gridSize.Y; v++)
            {
                var p = (byte*)(previous + v * strides[0]);
                var c = (byte*)(current + v * strides[1]);
                var o = (byte*)(output + v * strides[2]);
                for (int s = 0; s < gridSize.X; s++)
                    o[s] = lut != null ? lut[p[s] * 256 + c[s]] : (byte)((p[s] + c[s] + 1) / 2);
            }
        }
    }
}
