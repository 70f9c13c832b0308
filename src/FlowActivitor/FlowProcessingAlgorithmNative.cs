using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ParameterGroup;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.FlowActivitor
{
    /// <summary>
    /// Linux binding of the colour-flow engine in the shared native library. It mirrors the
    /// Windows binding, except that parameter values cross the boundary as double, or as a string
    /// through a separate entry point, and that the handle registers the parameter callbacks so
    /// the engine reads its settings through ImagePPNetCallBack.
    /// </summary>
    internal class FlowProcessingAlgorithmNative : IFlowProcessingAlgorithm
    {
        private IntPtr _handle;

        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern IntPtr FlowAlgLib_Create(IntPtr imagePP);

        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern void FlowAlgLib_Release(IntPtr pHandle);

        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern bool FlowAlgLib_Initialize(IntPtr pHandle, ref CFMLibParams arg, string logCompType);

        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern void FlowAlgLib_ProcessFrame(IntPtr pHandle, IntPtr iqData, IntPtr flowFrame, int startVector, int endVector, bool isNdrf, SvdWallFilterParams svdWallFilterParams);

        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern bool FlowAlgLib_SetParameter(IntPtr pHandle, RecordParams name, double value);

        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern bool FlowAlgLib_SetStringParameter(IntPtr pHandle, RecordParams name, string value);

        public FlowProcessingAlgorithmNative(ImagePP imagePP)
        {
            if (null == imagePP)
                throw new ArgumentNullException(nameof(imagePP));

            try
            {
                _handle = FlowAlgLib_Create(imagePP.Handle);
            }
            catch (Exception)
            {
                Logger.WriteLineError("Can not create FlowProcessingAlgorithm");
                throw;
            }
            if (_handle != IntPtr.Zero)
                ImagePPNetCallBack.RegisterCallback(_handle, imagePP, ImagePPNetCallBack.NativeAlgType.FLOW_ALG_LIB);
        }

        public bool Initialize(ref CFMLibParams arg, string logCompType)
        {
            return _handle != IntPtr.Zero && FlowAlgLib_Initialize(_handle, ref arg, logCompType);
        }

        public void ProcessFrame(IntPtr iqData, IntPtr flowFrame, int startVector, int endVector, bool isNdrf, SvdWallFilterParams svdWallFilterParams)
        {
            if (_handle != IntPtr.Zero)
                FlowAlgLib_ProcessFrame(_handle, iqData, flowFrame, startVector, endVector, isNdrf, svdWallFilterParams);
        }

        /// <summary>
        /// A string goes to the string entry point and a bool is sent as 1 or 0; numbers and enums
        /// are sent as double. A value of another type (or null) is refused.
        /// </summary>
        public bool SetParameter(RecordParams name, object value)
        {
            if (_handle == IntPtr.Zero)
                return false;
            if (value is string text)
                return FlowAlgLib_SetStringParameter(_handle, name, text);
            if (value is bool flag)
                return FlowAlgLib_SetParameter(_handle, name, flag ? 1 : 0);
            if (value is IConvertible number && !(value is char) && !(value is DateTime))
                return FlowAlgLib_SetParameter(_handle, name, number.ToDouble(null));
            return false;
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                var handle = _handle;
                _handle = IntPtr.Zero;
                ImagePPNetCallBack.UnRegisterCallback(handle, ImagePPNetCallBack.NativeAlgType.FLOW_ALG_LIB);
                FlowAlgLib_Release(handle);
            }
        }
    }
}
