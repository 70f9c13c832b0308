/*
 * Wraps a native dynamic-range filter from the Windows wrapper library behind
 * IDynamicRangeControlImpl, calling its stdcall entry points. The constructor creates one native
 * handle bound to the ImagePP resource. Initialize, StartAuto, Clear, ClearOverRide and
 * ProcessFrame forward to that handle, while ReadAutoOptDataFromResource passes the resource
 * handle instead. The handle stays valid until Dispose releases it and resets the field to
 * IntPtr.Zero.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    internal class DynamicRangeControlImpl : IDynamicRangeControlImpl, IDisposable
    {
        private readonly ImagePP _pRes;
        /// <summary>
        /// Native filter handle, non-zero from successful construction until Dispose sets it back
        /// to IntPtr.Zero.
        /// </summary>
        private IntPtr _handle;

        [DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr PIA_DynamicRange_Create([MarshalAs(UnmanagedType.LPStr)] string filterType, IntPtr imagePP);

        [DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void PIA_DynamicRange_Release(IntPtr pHandle);

        /// <summary>
        /// The native success flag is what ProcessFrame hands straight back to its caller.
        /// </summary>
        [DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern bool PIA_DynamicRange_FilterFrame(IntPtr pHandle, FrameContex inputFrame, FrameContex outputFrame);

        /// <summary>
        /// This entry point reports the computed gray range through lowGray and upGray, unlike the
        /// Initialize declared for the .so library.
        /// </summary>
        [DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern bool PIA_DynamicRange_Initialize(IntPtr pHandle, DynamicRangeParms data, FrameContex inputFrame,
            out int lowGray, out int upGray);

        [DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern bool PIA_DynamicRange_StartAuto(IntPtr pHandle, bool state, bool forceStart);

        [DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void PIA_DynamicRange_Clear(IntPtr pHandle);

        [DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void PIA_DynamicRange_ClearOverRide(IntPtr pHandle);

        /// <summary>
        /// [In, Out] asks the marshaller to copy the data to native code and back, so values the
        /// native side writes can be returned to the caller.
        /// </summary>
        [DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void PIA_DynamicRange_ReadAutoOptDataFromResource(IntPtr pHandle, [In, Out]DynamicRangeParms data);

        public DynamicRangeControlImpl(ImagePP pRes)
        {
            _pRes = pRes;
            // An empty filter type string is passed; a zero handle means creation failed, so the
            // constructor throws rather than leave an instance with no native filter.
            _handle = PIA_DynamicRange_Create(string.Empty, pRes.Handle);
            if (_handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to create auto opt handle");
            }
        }

        /// <summary>
        /// context is not forwarded; lowGray and upGray come directly from the native call.
        /// </summary>
        public void Initialize(DynamicRangeParms data, ModeRecord context, FrameContex frameContext, out int lowGray, out int upGray)
        {
            PIA_DynamicRange_Initialize(_handle, data, frameContext, out lowGray, out upGray);
        }
        /// <summary>
        /// context is taken only to match the interface; only state and forceStart reach native
        /// code.
        /// </summary>
        public void StartAuto(ModeRecord context, bool state, bool forceStart)
        {
            PIA_DynamicRange_StartAuto(_handle, state, forceStart);
        }
        public void ReadAutoOptDataFromResource(DynamicRangeParms pData)
        {
            // Uses the ImagePP resource handle, not the filter handle created in the constructor.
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
            // Copying the field and zeroing it before release makes a second Dispose call see
            // IntPtr.Zero and do nothing, so each instance releases its native handle at most
            // once.
            var handle = _handle;
            if (handle != IntPtr.Zero)
            {
                _handle = IntPtr.Zero;
                PIA_DynamicRange_Release(handle);
            }
        }
    }
}
