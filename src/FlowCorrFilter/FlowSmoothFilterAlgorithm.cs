using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
	/// <summary>
	/// Windows binding of the flow spatial smoothing in FlowAlgLib.dll; one native handle per
	/// instance, made in the constructor and freed in Dispose.
	/// </summary>
	internal class FlowSmoothFilterAlgorithm : IFlowSmoothFilterAlgorithm
	{
		private IntPtr _handle;

		[DllImport("FlowAlgLib.dll")]
		private static extern IntPtr FlowSmoothFilter_Create(IntPtr imagePP);

		[DllImport("FlowAlgLib.dll")]
		private static extern void FlowSmoothFilter_Release(IntPtr pHandle);

		[DllImport("FlowAlgLib.dll")]
		private static extern bool FlowSmoothFilter_FilterFrame(IntPtr pHandle, IntPtr flowInOut, int samples, int beams,
			FImModesEnum displayMode, int dispType, bool filterLevelChanged, [MarshalAs(UnmanagedType.LPStr)] string filterType);

		public FlowSmoothFilterAlgorithm(ImagePP imagePP)
		{
			if (null == imagePP)
				throw new ArgumentNullException(nameof(imagePP));

			_handle = FlowSmoothFilter_Create(imagePP.Handle);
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
				FlowSmoothFilter_Release(h);
			}
		}
	}
}
