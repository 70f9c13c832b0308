/*
 * Wraps the native CBI boost library. A single handle created from an ImagePP serves both the
 * boost call, which combines two frames with a raw parameter block, and the log-compression call.
 * Dispose releases that handle.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using System.Security;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// Skips the runtime security stack walk on these per-frame native calls.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal class CBIboostAlgorithm : IDisposable
    {
        [DllImport("ImageProcessAlgWrapLib.dll")]
        private static extern IntPtr PDA_CBIboost_Create(IntPtr imagePP);

        [DllImport("ImageProcessAlgWrapLib.dll")]
        private static extern IntPtr PDA_CBIboost_Release(IntPtr imagePP);

        /// <summary>
        /// The args pointer points to an opaque parameter block that the caller must keep pinned
        /// for the duration of the call.
        /// </summary>
        [DllImport("ImageProcessAlgWrapLib.dll")]
        private static extern void PDA_CBIboost_FilterFrame(IntPtr handle,
                                                            IntPtr angleData,
                                                            IntPtr frameData, IntPtr output,
                                                            IVector3D gridSize, IntPtr args);

        [DllImport("ImageProcessAlgWrapLib.dll")]
        private static extern void PDA_CBILog_FilterFrame(IntPtr handle,
                                                          IntPtr frameData, IntPtr output,
                                                          IVector3D gridSize, float CBILogCDF,
                                                          int CBILogMax, int CBILogMin,
                                                          float CBILogCBIMU, float CBILogCutOff, float user_gain);
        /// <summary>
        /// The native instance; it is zero after Dispose.
        /// </summary>
        private IntPtr _handle;

        public CBIboostAlgorithm(ImagePP imagePP)
        {
            _handle = PDA_CBIboost_Create(imagePP.Handle);
        }

        /// <summary>
        /// The arguments are forwarded unchanged; user_gain carries the gain that the caller
        /// computed.
        /// </summary>
        public void ProcessCBILog(IntPtr frameData, IntPtr output, IVector3D gridSize, float CBILogCDF,
                                     int CBILogMax, int CBILogMin, float CBILogCBIMU, float CBILogCutOff, float user_gain)
        {
            PDA_CBILog_FilterFrame(_handle, frameData, output, gridSize, CBILogCDF,
                                   CBILogMax, CBILogMin, CBILogCBIMU, CBILogCutOff, user_gain);
        }

        public void Process(IntPtr angleData, IntPtr frameData, IntPtr output, IVector3D gridSize, IntPtr args)
        {
            PDA_CBIboost_FilterFrame(_handle, angleData, frameData, output, gridSize, args);
        }

        public void Dispose()
        {
            // The zero check and the reset make a second Dispose a no-op.
            if (_handle != IntPtr.Zero)
            {
                PDA_CBIboost_Release(_handle);
                _handle = new IntPtr();
            }
        }

    }

}
