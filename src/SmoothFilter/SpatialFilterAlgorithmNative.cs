/*
 * Wraps one native spatial filter from the shared library. The constructor creates the filter for
 * a filter type, image resource handle and section suffix, then registers the parameter callbacks
 * for that handle. UpdateLevel and FilterFrame pass the handle to the native calls, converting
 * frames to FrameContex values on each call. Dispose unregisters the callbacks and releases the
 * handle. All three methods share one lock.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    /// <summary>
    /// Linux twin of SpatialFilterAlgorithm over the shared native library. The handle registers
    /// the parameter callbacks so the native filter reads its settings through ImagePPNetCallBack.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    class SpatialFilterAlgorithmNative : ISpatialFilterAlgorithm
    {
        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", EntryPoint = "PIA_SpatialFilter_Create")]
        internal static extern IntPtr PIA_SpatialFilter_Create(string filterType, IntPtr imagePP, string sectionSuffix);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", EntryPoint = "PIA_SpatialFilter_FilterFrame")]
        internal static extern bool PIA_SpatialFilter_FilterFrame(IntPtr pHandle, FrameContex inputFrame, FrameContex outputFrame);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", EntryPoint = "PIA_SpatialFilter_UpdateLevel")]
        internal static extern void PIA_SpatialFilter_UpdateLevel(IntPtr pHandle, int level);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", EntryPoint = "PIA_SpatialFilter_Release")]
        internal static extern void PIA_SpatialFilter_Release(IntPtr pHandle);

        /// <summary>
        /// Unlike the other entry points, the hole-filling calls take no handle: they work only on
        /// the two frame contexts and the arguments passed.
        /// </summary>
        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", EntryPoint = "PIA_SpatialFilter_BlackHoleFilling")]
        internal static extern bool PIA_SpatialFilter_BlackHoleFilling(FrameContex inputFrame, FrameContex outputFrame, bool isRect, bool isBlock, double blackHoleFillingThreshold);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", EntryPoint = "PIA_SpatialFilter_Gn0HolesFilter")]
        internal static extern bool PIA_SpatialFilter_Gn0HolesFilter(FrameContex inputFrame, FrameContex outputFrame);

        /// <summary>
        /// Zero after Dispose; UpdateLevel and FilterFrame still pass it to the native calls then.
        /// </summary>
        private IntPtr _handle;
        private object _mutex = new object();

        public SpatialFilterAlgorithmNative(string filterType, ImagePP imagePP, string sectionSuffix)
        {
            _handle = PIA_SpatialFilter_Create(filterType, imagePP.Handle, sectionSuffix);

            // A zero handle means the library could not create the filter type, so the constructor
            // throws before registering any callbacks.
            if (_handle == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    string.Format("Failed to create algorithm {0}", filterType));
            }
            // Registration follows the zero check, so callbacks are only ever tied to a created
            // handle; Dispose unregisters with the same algorithm type.
            ImagePPNetCallBack.RegisterCallback(_handle, imagePP, ImagePPNetCallBack.NativeAlgType.SpatialFilter_Alg);
        }

        public void UpdateLevel(int spatialFilterLevel)
        {
            // The same lock as FilterFrame and Dispose, so a level change never runs alongside
            // filtering or release of this handle.
            lock (_mutex)
            {
                PIA_SpatialFilter_UpdateLevel(_handle, spatialFilterLevel);
            }
        }

        public bool FilterFrame(Frame inputFrame, Frame outputFrame)
        {
            lock (_mutex)
            {
                // A null frame gives a context with a zero address, which is handed to the library
                // as it is.
                return PIA_SpatialFilter_FilterFrame(_handle, FrameContex.Create(inputFrame), FrameContex.Create(outputFrame));
            }
        }

        /// <summary>
        /// The handle is cleared before it is released, so a second Dispose does nothing. This is
        /// locked so it waits for a FilterFrame call still running.
        /// </summary>
        public void Dispose()
        {
            lock (_mutex)
            {
                if (_handle != IntPtr.Zero)
                {
                    var handle = _handle;
                    _handle = IntPtr.Zero;
                    ImagePPNetCallBack.UnRegisterCallback(handle, ImagePPNetCallBack.NativeAlgType.SpatialFilter_Alg);
                    PIA_SpatialFilter_Release(handle);
                }
            }
        }
    }
}
