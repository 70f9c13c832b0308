/*
 * Same speckle filter contract as VSpeckle1FilterProxy, but bound to the native shared library and
 * tied into ImagePPNetCallBack. The constructor creates the native filter and registers it for
 * callbacks; Dispose unregisters it before deleting it. Unlike the other proxy, it does not force
 * a level change on the first frame, and it can pass a cancel flag to the native side.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.Common
{
	public class VSpeckle1FilterProxyNative : IVSpeckle1Filter, IDisposable
	{
		private IntPtr _handle;
		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr VSpeckle1Thread_CreateFilter(int blocks, IntPtr pImagePP);

		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.StdCall)]
		internal static extern void VSpeckle1Thread_Delete(IntPtr pHandle);

		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.StdCall)]
		internal static extern bool VSpeckle1Thread_doFilterFrame(
			IntPtr pHandle,
			IntPtr inputPtr,
			IntPtr outputPtr,
			int inputVectorIncrement,
			int outputVectorIncrement,
			int width,
			int height,
			int blocks,
			int overlap,
			bool levelChanged,
			string blockStr,
			int edgeEnhanceLevel);

        #region Cancel
		/// <summary>
		/// Native entry that sets or clears a cancel request on the filter instance.
		/// </summary>
		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so", CallingConvention = CallingConvention.StdCall)]
		internal static extern void VSpeckle1Thread_Cancel(IntPtr pHandle, bool cancel);
		#endregion
		
		public VSpeckle1FilterProxyNative(int blocks, ImagePP imagePP)
		{
			this._handle = VSpeckle1Thread_CreateFilter(blocks, imagePP.Handle);
			// The registration uses the native handle as its key, so the same handle must be
			// passed when unregistering.
			ImagePPNetCallBack.RegisterCallback(this._handle, imagePP, ImagePPNetCallBack.NativeAlgType.VSpeckle1ThreadAlg);
		}

		public void Cancel(bool cancelRequest)
		{
			VSpeckle1Thread_Cancel(_handle, cancelRequest);
		}
		
		public bool doFilterFrame(IntPtr inputPtr, IntPtr outputPtr, int inputVectorIncrement, int outputVectorIncrement, int width, int height, int blocks, int overlap, bool levelChanged, string blockStr, int edgeEnhanceLevel)
		{
			// levelChanged is passed through unchanged; there is no first-frame override here.
			return VSpeckle1Thread_doFilterFrame(this._handle, inputPtr, outputPtr, inputVectorIncrement, outputVectorIncrement, width, height, blocks, overlap, levelChanged, blockStr, edgeEnhanceLevel);
		}

		public void Dispose()
		{
			// Unregisters before deleting so no callback is routed to a freed handle; zeroing
			// first makes repeated Dispose calls harmless.
			if (this._handle != IntPtr.Zero)
			{
				IntPtr temp = this._handle;
				this._handle = IntPtr.Zero;
				ImagePPNetCallBack.UnRegisterCallback(temp, ImagePPNetCallBack.NativeAlgType.VSpeckle1ThreadAlg);
				VSpeckle1Thread_Delete(temp);
			}
		}
	}
}
