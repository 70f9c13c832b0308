/*
 * Wraps one native speckle-filter instance created from an ImagePP handle. Filtering, geometry and
 * zoom calls are forwarded to the native library through P/Invoke with the stored handle, and
 * native status codes are returned unchanged. The first doFilterFrame after construction always
 * reports a level change, and Dispose releases the native instance at most once.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.Common
{
    public class VspeckleNcdFilterProxyNative : IVspeckleNcdFilter, IDisposable
    {
        private IntPtr _handle;
        private const string DllName = "libAlsaren_ImageProcessAlgWrapLib_Native.so";



        [DllImport(DllName, EntryPoint = "PIA_VSpeckleNcd_CreateFilter")]
        internal static extern IntPtr PIA_VSpeckleNcd_CreateFilter(int blocks, IntPtr pImagePP);

        [DllImport(DllName, EntryPoint = "PIA_VSpeckleNcd_Delete")]
        internal static extern void PIA_VSpeckleNcd_Delete(IntPtr pHandle);

        [DllImport(DllName, EntryPoint = "PIA_VspeckleNcd_doFilterFrame")]
        internal static extern Boolean PIA_VspeckleNcd_doFilterFrame([In, Out] IntPtr pHandle, IntPtr pImgIn, IntPtr pImgOut,
            int ImageWidth, int ImageHeight, int blocks, int overlap, bool srilevelchanged, string szSRIBlock, int edgeEnhanceLevel);

        [DllImport(DllName, EntryPoint = "PIA_VSpeckleNcd_SetGeometry")]
        internal static extern int PIA_VSpeckleNcd_SetGeometry([In, Out] IntPtr pHandle, [In, MarshalAs(UnmanagedType.U1)] Boolean isParallel, float origoz,
            float scanWidth, float depthStart, float depthEnd);

        [DllImport(DllName, EntryPoint = "PIA_VSpeckleNcd_SetZoom")]
        internal static extern int PIA_VSpeckleNcd_SetZoom([In, Out] IntPtr pHandle, bool readZoom, bool writeZoom);


        public VspeckleNcdFilterProxyNative(Int32 blocks, ImagePP imagePP)
        {
            _needInit = true;
            _handle = PIA_VSpeckleNcd_CreateFilter(blocks, imagePP.Handle);
        }

        private Boolean _needInit;

        public Boolean doFilterFrame(IntPtr inputPtr, IntPtr outputPtr, Int32 ImageWidth, Int32 ImageHeight, Int32 blocks, Int32 overlap,
            Boolean srilevelchanged, String szSRIBlock, int edgeEnhanceLevel)
        {
            // _needInit is cleared on the first frame, so srilevelchanged is forced true exactly
            // once, even when the caller reports no change.
            var need = _needInit;
            _needInit = false;
            return PIA_VspeckleNcd_doFilterFrame(_handle, inputPtr, outputPtr, ImageWidth, ImageHeight, blocks, overlap,
                                    srilevelchanged || need, szSRIBlock, edgeEnhanceLevel);
        }

        /// <summary>
        /// The bool and float arguments go to the native call as they are; isParallel is marshalled
        /// as a single byte.
        /// </summary>
        public Int32 setGeometry(bool isParallel, Single origoz,
                                 Single scanWidth, Single depthStart, Single depthEnd)
        {
            return PIA_VSpeckleNcd_SetGeometry(_handle, isParallel, origoz, scanWidth, depthStart, depthEnd);
        }

        public Int32 setZoom(bool readZoom, bool writeZoom)
        {
            return PIA_VSpeckleNcd_SetZoom(_handle, readZoom, writeZoom);
        }


        /// <summary>
        /// The handle is cleared before the native delete, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                var temp = _handle;
                _handle = IntPtr.Zero;
                PIA_VSpeckleNcd_Delete(temp);
            }
        }
    }
}
