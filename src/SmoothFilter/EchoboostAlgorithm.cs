/*
 * Wraps a native EchoBoost image filter behind an opaque handle. The constructor creates the
 * filter for a level, image processing context and probe type, and Level forwards later level
 * changes. FilterFrame runs the filter on one frame into the object's single unmanaged output
 * buffer, which the next call writes again. Dispose deletes the native filter and frees that
 * buffer.
 */
namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Process;
    using Alsaren.DataManager.Utilities;
    using System;
    using System.Runtime.InteropServices;

    internal sealed class EchoboostAlgorithm
    {
        #region Dllimport

        [DllImport("ImageProcessAlgWrapLib.dll")]
        internal static extern IntPtr PIA_EchoBoost_CreateFilter(int level, IntPtr imagePP, [MarshalAs(UnmanagedType.LPStr)]string probeType);

        [DllImport("ImageProcessAlgWrapLib.dll")]
        internal static extern bool PIA_EchoBoost_doFilterFrame(IntPtr pHandle, IntPtr inputFrame, IntPtr outputFrame, int width, int height, double dr_lb, double dr_ub);
        
        [DllImport("ImageProcessAlgWrapLib.dll")]
        internal static extern void PIA_EchoBoost_UpdateLevel(IntPtr pHandle, int level);

        [DllImport("ImageProcessAlgWrapLib.dll")]
        internal static extern void PIA_EchoBoost_Delete(IntPtr pHandle);

        #endregion

        public int Level
        {
            get => _level;
            set
            {
                // The native update runs only on an actual change, so setting the same level again
                // makes no interop call.
                if (_level != value)
                {
                    _level = value;
                    PIA_EchoBoost_UpdateLevel(_handle, _level);
                }
            }
        }

        #region Constructors

        public EchoboostAlgorithm(int level, ImagePP imagePP, string probeType)
        {
            _handle = PIA_EchoBoost_CreateFilter(level, imagePP.Handle, probeType);
            // A zero handle means the native side could not build the filter, so construction
            // fails instead of leaving an unusable object.
            if (_handle == IntPtr.Zero)
            {
                throw new System.InvalidOperationException("Failed to create EchoboostAlgorithm instance.");
            }

            _level = level;
            // Starts empty; FilterFrame grows it on first use.
            _output = new NativeArray(0);
        }

        #endregion

        #region Methods

        public Frame FilterFrame(Frame inputFrame, double dr_lb, double dr_ub)
        {
            // The buffer only grows: after a 1 MB frame, a 0.5 MB frame reuses it without
            // resizing.
            if (_output.Length < inputFrame.AllocatedSize())
            {
                _output.Resize(inputFrame.AllocatedSize());
            }

            var outputFrame = Frame.CreateFrame(_output.Start, inputFrame.GridSize, inputFrame.VectorIncrement, 1, inputFrame.FrameTime);
            // Width is the beam count and height is the sample count; dr_lb and dr_ub are passed
            // through unchanged.
            var ret = PIA_EchoBoost_doFilterFrame(_handle, inputFrame.FrameAddress(), outputFrame.FrameAddress(), inputFrame.GridSize.Beams, inputFrame.GridSize.Samples, dr_lb, dr_ub);
            // A false native result yields null rather than a frame whose contents were never
            // written.
            return ret ? outputFrame : null;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                // Clearing the handle before the native delete makes a second Dispose do nothing;
                // the output buffer is released on the same path.
                var handle = _handle;
                _handle = IntPtr.Zero;
                PIA_EchoBoost_Delete(handle);
                _output.Dispose();
            }
        }

        #endregion

        private IntPtr _handle;
        private readonly NativeArray _output;
        private int _level;
    }
}
