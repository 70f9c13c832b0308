/*
 * Wraps a native image-processing library for CBI frames. It holds one native handle, created from
 * an ImagePP, that is shared by the speckle, contrast and SMF calls. The handle has to stay alive
 * until Dispose releases it.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using System.Security;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// Skips the runtime security stack walk on every native call, which matters because these
    /// calls run once per frame.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal class CBISpeckleContrastAlgorithm : IDisposable
    {
        [DllImport("ImageProcessAlgWrapLib2.dll")]
        private static extern IntPtr PDA_CBIAlgorithm2_Create(IntPtr imagePP);
        [DllImport("ImageProcessAlgWrapLib2.dll")]
        private static extern IntPtr PDA_CBIAlgorithm2_Release(IntPtr imagePP);
        [DllImport("ImageProcessAlgWrapLib2.dll")]
        private static extern void PDA_CBISpeckle_FilterFrame(IntPtr handle,
                                                       IntPtr frameData, IntPtr output,
                                                       IVector3D gridSize, int specklePara, double gauss);

        [DllImport("ImageProcessAlgWrapLib2.dll")]
        private static extern void PDA_CBIContrast_FilterFrame(IntPtr handle,
                                                       IntPtr frameData, IntPtr output,
                                                       IVector3D gridSize, double contrastPara1, double contrastPara2, double scale);

        [DllImport("ImageProcessAlgWrapLib2.dll")]
        private static extern void PDA_CBISMF_FilterFrame(IntPtr handle,
                                                       IntPtr frameData, IVector3D gridSize, IntPtr smfPtr);


        /// <summary>
        /// The native instance created in the constructor; it is zero after Dispose.
        /// </summary>
        private IntPtr _handle;

        public CBISpeckleContrastAlgorithm(ImagePP imagePP)
        {
            // Passes the ImagePP's native handle so the native side can bind to that image
            // resource.
            _handle = PDA_CBIAlgorithm2_Create(imagePP.Handle);
        }

        public void ProcessCBISpeckle(IntPtr frameData, IntPtr output, IVector3D gridSize, int specklePara, double gauss)
        {
            PDA_CBISpeckle_FilterFrame(_handle, frameData, output, gridSize, specklePara, gauss);
        }

        public void ProcessCBIContrast(IntPtr frameData, IntPtr output, IVector3D gridSize, double contrastPara1, double contrastPara2, double scale)
        {
            PDA_CBIContrast_FilterFrame(_handle, frameData, output, gridSize, contrastPara1, contrastPara2, scale);
        }

        /// <summary>
        /// Has no separate output buffer, only the frame data, the grid size and the lookup table
        /// pointer.
        /// </summary>
        public void ProcessCBISMF(IntPtr frameData, IVector3D gridSize, IntPtr smfPtr)
        {
            PDA_CBISMF_FilterFrame(_handle, frameData, gridSize, smfPtr);
        }

        public void Dispose()
        {
            // The zero check plus the reset below make repeated Dispose calls release the native
            // instance only once.
            if (_handle != IntPtr.Zero)
            {
                PDA_CBIAlgorithm2_Release(_handle);
                _handle = new IntPtr();
            }
        }

    }

}
