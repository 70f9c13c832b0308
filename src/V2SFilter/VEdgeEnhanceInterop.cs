using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib.Common;

namespace Alsaren.ProcessUnits.DisplayLib.V2SFilter
{
    /// <summary>
    /// Edge-enhancement filter of the native image-processing library. The handle is also the one
    /// CContrastEnhance works on; a zero handle means the native filter could not be created.
    /// </summary>
    public class VEdgeEnhanceInterop : IEdgeEhanceFilter
    {
        private const string DLLName = "libAlsaren_ImageProcessAlgWrapLib_Native.so";

        [DllImport(DLLName)]
        private static extern IntPtr PIA_VEdgeEnhance_Create(IntPtr pImagePP, int maxWidth, int maxHeight);

        [DllImport(DLLName)]
        private static extern void PIA_VEdgeEnhance_Release(IntPtr handle);

        [DllImport(DLLName)]
        private static extern void PIA_VEdgeEnhance_UpdateFilterLevel(IntPtr handle, int level);

        [DllImport(DLLName)]
        private static extern void PIA_VEdgeEnhance_FrameProcess(IntPtr handle, IntPtr inputImage, IntPtr outputImage, int beams, int inputVectorIncrement, int outputVectorIncrement);

        /// <summary>
        /// maxWidth and maxHeight size the native work buffers (samples by beams).
        /// </summary>
        public VEdgeEnhanceInterop(ImagePP imagePP, int maxWidth, int maxHeight)
        {
            Handle = PIA_VEdgeEnhance_Create(imagePP.Handle, maxWidth, maxHeight);
        }

        public IntPtr Handle { get; private set; }

        public void UpdateFilterLevel(int mEdgeEhanceLevel)
        {
            if (Handle != IntPtr.Zero)
                PIA_VEdgeEnhance_UpdateFilterLevel(Handle, mEdgeEhanceLevel);
        }

        public void FrameProcess(IntPtr inputImage, IntPtr outputImage, int beams, int inputVectorIncrement, int outputVectorIncrement)
        {
            if (Handle != IntPtr.Zero)
                PIA_VEdgeEnhance_FrameProcess(Handle, inputImage, outputImage, beams, inputVectorIncrement, outputVectorIncrement);
        }

        public void Dispose()
        {
            // The handle is cleared first so a second Dispose does not release it again.
            if (Handle != IntPtr.Zero)
            {
                var handle = Handle;
                Handle = IntPtr.Zero;
                PIA_VEdgeEnhance_Release(handle);
            }
        }
    }
}
