using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.ImageBuffer;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    /// <summary>
    /// A frame as the native image-processing algorithms see it, passed by value: the address of
    /// the samples, the grid (samples per vector, vectors, planes), the bytes between vectors and
    /// per sample, and the frame time. The field order must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameContex
    {
        public IntPtr Data;
        public int Samples;
        public int Vectors;
        public int Planes;
        public int VectorIncrement;
        public int SampleSize;
        public double Time;

        /// <summary>
        /// The context of a frame; a null frame gives an empty context (zero address).
        /// </summary>
        public static FrameContex Create(Frame frame)
        {
            if (frame == null)
                return new FrameContex();

            return new FrameContex
            {
                Data = frame.FrameAddress(),
                Samples = frame.GridSize.X,
                Vectors = frame.GridSize.Y,
                Planes = Math.Max(1, frame.GridSize.Z),
                VectorIncrement = frame.VectorIncrement,
                SampleSize = frame.SampleSize,
                Time = (double)frame.FrameTime,
            };
        }
    }
}
