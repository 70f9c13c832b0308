/*
 * Wraps one instance of the native colour-flow engine behind IFlowProcessingAlgorithm. The
 * constructor creates a handle from the image resource's handle. Initialize, SetParameter and
 * ProcessFrame forward calls to that handle, and Dispose releases it. Each call checks the handle
 * first, so after Dispose or a zero result from creation nothing reaches the library.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ParameterGroup;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.FlowActivitor
{
    /// <summary>
    /// Windows binding of the colour-flow engine in FlowAlgLib.dll. It owns one native handle per
    /// instance, made in the constructor and freed in Dispose; every member does nothing once the
    /// handle is zero.
    /// </summary>
    internal class FlowProcessingAlgorithm : IFlowProcessingAlgorithm
    {
        /// <summary>
        /// This is zero after Dispose, or when the native create call returned zero. Each member
        /// tests it before calling into the library.
        /// </summary>
        private IntPtr _handle;

        [DllImport("FlowAlgLib.dll")]
        private static extern IntPtr FlowAlgLib_Create(IntPtr imagePP);

        [DllImport("FlowAlgLib.dll")]
        private static extern void FlowAlgLib_Release(IntPtr pHandle);

        [DllImport("FlowAlgLib.dll")]
        private static extern bool FlowAlgLib_Initialize(IntPtr pHandle, ref CFMLibParams arg, string logCompType);

        [DllImport("FlowAlgLib.dll")]
        private static extern void FlowAlgLib_ProcessFrame(IntPtr pHandle, IntPtr iqData, IntPtr flowFrame, int startVector, int endVector, bool isNdrf, SvdWallFilterParams svdWallFilterParams);

        /// <summary>
        /// The value is passed as an object and marshalled by the runtime's default rule for
        /// object. The Linux binding instead converts it to double or string first.
        /// </summary>
        [DllImport("FlowAlgLib.dll")]
        private static extern bool FlowAlgLib_SetParameter(IntPtr pHandle, RecordParams name, object value);

        public FlowProcessingAlgorithm(ImagePP imagePP)
        {
            if (null == imagePP)
                throw new ArgumentNullException(nameof(imagePP));

            try
            {
                // A missing library or entry point raises here. The exception is logged and then
                // rethrown unchanged, so the caller still sees the original type.
                _handle = FlowAlgLib_Create(imagePP.Handle);
            }
            catch (Exception)
            {
                Logger.WriteLineError("Can not create FlowProcessingAlgorithm");
                throw;
            }
        }

        public bool Initialize(ref CFMLibParams arg, string logCompType)
        {
            // The && short-circuits, so the native call is made only with a live handle; otherwise
            // the result is false.
            return _handle != IntPtr.Zero && FlowAlgLib_Initialize(_handle, ref arg, logCompType);
        }

        public void ProcessFrame(IntPtr iqData, IntPtr flowFrame, int startVector, int endVector, bool isNdrf, SvdWallFilterParams svdWallFilterParams)
        {
            // With no handle the frame buffer is left untouched and no error is reported.
            if (_handle != IntPtr.Zero)
                FlowAlgLib_ProcessFrame(_handle, iqData, flowFrame, startVector, endVector, isNdrf, svdWallFilterParams);
        }

        public bool SetParameter(RecordParams name, object value)
        {
            return _handle != IntPtr.Zero && FlowAlgLib_SetParameter(_handle, name, value);
        }

        public void Dispose()
        {
            // The field is zeroed before the release so a repeated Dispose frees nothing twice.
            if (_handle != IntPtr.Zero)
            {
                var handle = _handle;
                _handle = IntPtr.Zero;
                // Release gets the saved copy because the field has already been zeroed.
                FlowAlgLib_Release(handle);
            }
        }
    }
}
