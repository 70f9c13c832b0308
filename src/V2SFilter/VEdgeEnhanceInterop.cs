using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.Common;

namespace Alsaren.ProcessUnits.DisplayLib.V2SFilter
{
    /// <summary>
    /// Edge-enhancement filter of the native image-processing library (the Windows library or the
    /// shared object). The handle is also the one CContrastEnhance works on; a zero handle means
    /// the native filter could not be created.
    /// </summary>
    public class VEdgeEnhanceInterop : IEdgeEhanceFilter
    {
        private static class Win
        {
            private const string DLLName = "ImageProcessAlgWrapLib.dll";

            [DllImport(DLLName)]
            internal static extern IntPtr PIA_VEdgeEnhance_Create(IntPtr pImagePP, int maxWidth, int maxHeight);

            [DllImport(DLLName)]
            internal static extern void PIA_VEdgeEnhance_Release(IntPtr handle);

            [DllImport(DLLName)]
            internal static extern void PIA_VEdgeEnhance_UpdateFilterLevel(IntPtr handle, int level);

            [DllImport(DLLName)]
            internal static extern void PIA_VEdgeEnhance_FrameProcess(IntPtr handle, IntPtr inputImage, IntPtr outputImage, int beams, int inputVectorIncrement, int outputVectorIncrement);
        }

        private static class Other
        {
            private const string DLLName = "libAlsaren_ImageProcessAlgWrapLib_Native.so";

            [DllImport(DLLName)]
            internal static extern IntPtr PIA_VEdgeEnhance_Create(IntPtr pImagePP, int maxWidth, int maxHeight);

            [DllImport(DLLName)]
            internal static extern void PIA_VEdgeEnhance_Release(IntPtr handle);

            [DllImport(DLLName)]
            internal static extern void PIA_VEdgeEnhance_UpdateFilterLevel(IntPtr handle, int level);

            [DllImport(DLLName)]
            internal static extern void PIA_VEdgeEnhance_FrameProcess(IntPtr handle, IntPtr inputImage, IntPtr outputImage, int beams, int inputVectorIncrement, int outputVectorIncrement);
        }

        private readonly bool _win;

        /// <summary>
        /// maxWidth and maxHeight size the native work buffers (samples by beams).
        /// </summary>
        public VEdgeEnhanceInterop(ImagePP imagePP, int maxWidth, int maxHeight)
        {
            // The platform is checked once; every native call goes to the Windows library or to
            // the shared object, as CContrastEnhance does with the same handle.
            _win = ServiceManager.Os.IsWin();
            Handle = _win ? Win.PIA_VEdgeEnhance_Create(imagePP.Handle, maxWidth, maxHeight)
                : Other.PIA_VEdgeEnhance_Create(imagePP.Handle, maxWidth, maxHeight);
        }

        public IntPtr Handle { get; private set; }

        public void UpdateFilterLevel(int mEdgeEhanceLevel)
        {
            if (Handle == IntPtr.Zero)
                return;
            if (_win)
                Win.PIA_VEdgeEnhance_UpdateFilterLevel(Handle, mEdgeEhanceLevel);
            else
                Other.PIA_VEdgeEnhance_UpdateFilterLevel(Handle, mEdgeEhanceLevel);
        }

        public void FrameProcess(IntPtr inputImage, IntPtr outputImage, int beams, int inputVectorIncrement, int outputVectorIncrement)
        {
            if (Handle == IntPtr.Zero)
                return;
            if (_win)
                Win.PIA_VEdgeEnhance_FrameProcess(Handle, inputImage, outputImage, beams, inputVectorIncrement, outputVectorIncrement);
            else
                Other.PIA_VEdgeEnhance_FrameProcess(Handle, inputImage, outputImage, beams, inputVectorIncrement, outputVectorIncrement);
        }

        public void Dispose()
        {
            // The handle is cleared first so a second Dispose does not release it again.
            if (Handle != IntPtr.Zero)
            {
                var handle = Handle;
                Handle = IntPtr.Zero;
                if (_win)
                    Win.PIA_VEdgeEnhance_Release(handle);
                else
                    Other.PIA_VEdgeEnhance_Release(handle);
            }
        }
    }
}
