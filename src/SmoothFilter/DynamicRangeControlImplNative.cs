/*
 * Wraps the same dynamic-range filter from the shared-object build of the wrapper library behind
 * IDynamicRangeControlImpl, calling its cdecl entry points. Here native creation takes only the
 * ImagePP handle, and native Initialize returns no gray range. The constructor creates one filter
 * handle. Initialize, StartAuto, Clear, ClearOverRide and ProcessFrame forward to it, while
 * ReadAutoOptDataFromResource passes the resource handle. Dispose releases the handle once and
 * leaves IntPtr.Zero behind.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    internal class DynamicRangeControlImplNative : IDynamicRangeControlImpl, IDisposable
    {
        private readonly ImagePP _pRes;
        /// <summary>
        /// Native filter handle, non-zero between successful construction and Dispose.
        /// </summary>
        private IntPtr _handle;

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr PIA_DynamicRange_Create(IntPtr imagePP);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PIA_DynamicRange_Release(IntPtr pHandle);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool PIA_DynamicRange_FilterFrame(IntPtr pHandle, FrameContex inputFrame, FrameContex outputFrame);

        /// <summary>
        /// Unlike the stdcall variant, this Initialize has no gray outputs, which is why the
        /// managed Initialize must supply them itself.
        /// </summary>
        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool PIA_DynamicRange_Initialize(IntPtr pHandle, DynamicRangeParms data, FrameContex inputFrame);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool PIA_DynamicRange_StartAuto(IntPtr pHandle, bool state, bool forceStart);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PIA_DynamicRange_Clear(IntPtr pHandle);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PIA_DynamicRange_ClearOverRide(IntPtr pHandle);

        /// <summary>
        /// [In, Out] asks the marshaller to copy the data both ways so native changes can be
        /// returned to the caller.
        /// </summary>
        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PIA_DynamicRange_ReadAutoOptDataFromResource(IntPtr pHandle, [In, Out]DynamicRangeParms data);

        public DynamicRangeControlImplNative(ImagePP pRes)
        {
            _pRes = pRes;
            // No filter type is passed here; a zero result means the native side created nothing,
            // so the constructor throws InvalidOperationException.
            _handle = PIA_DynamicRange_Create(pRes.Handle);
            if (_handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to create auto opt handle");
            }
        }

        public void Initialize(DynamicRangeParms data, ModeRecord context, FrameContex frameContext, out int lowGray, out int upGray)
        {
            // C# requires out parameters to be assigned before returning, and the native call
            // gives no range, so both are set to -1; a caller always sees lowGray = -1 and upGray
            // = -1 from this implementation.
            lowGray = upGray = -1; //Always set 
            PIA_DynamicRange_Initialize(_handle, data, frameContext);
        }
        /// <summary>
        /// context is accepted for the interface but never reaches native code.
        /// </summary>
        public void StartAuto(ModeRecord context, bool state, bool forceStart)
        {
            PIA_DynamicRange_StartAuto(_handle, state, forceStart);
        }
        public void ReadAutoOptDataFromResource(DynamicRangeParms pData)
        {
            // Passes the ImagePP resource handle rather than the filter handle.
            PIA_DynamicRange_ReadAutoOptDataFromResource(_pRes.Handle, pData);
        }
        public void Clear()
        {
            PIA_DynamicRange_Clear(_handle);
        }

        public void ClearOverRide()
        {
            PIA_DynamicRange_ClearOverRide(_handle);
        }

        public bool ProcessFrame(FrameContex inputFrame, FrameContex outputFrame)
        {
            return PIA_DynamicRange_FilterFrame(_handle, inputFrame, outputFrame);
        }

        public void Dispose()
        {
            // Reading the field into a local and zeroing it before release means a repeated
            // Dispose call finds IntPtr.Zero and skips the native release.
            var handle = _handle;
            if (handle != IntPtr.Zero)
            {
                _handle = IntPtr.Zero;
                PIA_DynamicRange_Release(handle);
            }
        }
    }
}
