using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
	/// <summary>
	/// Linux binding of the flow spatial smoothing in the shared native library; one native handle per
	/// instance, made in the constructor and freed in Dispose. The handle registers the parameter
	/// callbacks, through which the native filter reads its kernel for the filter type.
	/// </summary>
	internal class FlowSmoothFilterAlgorithmNative : IFlowSmoothFilterAlgorithm
	{
		private IntPtr _handle;

		[DllImport("libAlsaren_FlowAlgLib_Native.so")]
		private static extern IntPtr FlowSmoothFilter_Create(IntPtr imagePP);

		[DllImport("libAlsaren_FlowAlgLib_Native.so")]
		private static extern void FlowSmoothFilter_Release(IntPtr pHandle);

		[DllImport("libAlsaren_FlowAlgLib_Native.so")]
		private static extern bool FlowSmoothFilter_FilterFrame(IntPtr pHandle, IntPtr flowInOut, int samples, int beams,
			FImModesEnum displayMode, int dispType, bool filterLevelChanged, [MarshalAs(UnmanagedType.LPStr)] string filterType);

		public FlowSmoothFilterAlgorithmNative(ImagePP imagePP)
		{
			if (null == imagePP)
				throw new ArgumentNullException(nameof(imagePP));

			_handle = FlowSmoothFilter_Create(imagePP.Handle);
			ImagePPNetCallBack.RegisterCallback(_handle, imagePP, ImagePPNetCallBack.NativeAlgType.FLOW_ALG_LIB);
		}

		/// <summary>
		/// False once the handle is released.
		/// </summary>
		public bool FlowSmoothFilter_FilterFrame(IntPtr flowInOut, int Samples, int Beams, FImModesEnum DisplayMode, int DispType, bool filterLevelChanged, string filterType)
		{
			return _handle != IntPtr.Zero &&
			       FlowSmoothFilter_FilterFrame(_handle, flowInOut, Samples, Beams, DisplayMode, DispType, filterLevelChanged, filterType);
		}

		public void Dispose()
		{
			if (_handle != IntPtr.Zero)
			{
				var h = _handle;
				_handle = IntPtr.Zero;
				ImagePPNetCallBack.UnRegisterCallback(h, ImagePPNetCallBack.NativeAlgType.FLOW_ALG_LIB);
				FlowSmoothFilter_Release(h);
			}
		}
	}
}
