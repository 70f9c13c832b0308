/*
 * Wraps a native speckle filter in the Windows wrapper library behind IVSpeckle1Filter. The
 * constructor creates the native instance from the block count and the ImagePP handle,
 * doFilterFrame forwards each frame with that handle, and Dispose deletes it.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.Common
{
	public class VSpeckle1FilterProxy : IVSpeckle1Filter, IDisposable
	{
		private IntPtr _handle;
		/// <summary>
		/// True until the first frame, so the first doFilterFrame call reports a level change and
		/// the native filter sets itself up.
		/// </summary>
		private bool _needInit;

		[DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr PIA_VSpeckle1Thread_CreateFilter(int blocks, IntPtr pImagePP);

		[DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern void PIA_VSpeckle1Thread_Delete(IntPtr pHandle);

		[DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern bool PIA_VSpeckle1Thread_doFilterFrame(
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

		public VSpeckle1FilterProxy(int blocks, ImagePP imagePP)
		{
			_needInit = true;
			_handle = PIA_VSpeckle1Thread_CreateFilter(blocks, imagePP.Handle);
		}

		public bool doFilterFrame(IntPtr inputPtr, IntPtr outputPtr, int inputVectorIncrement, int outputVectorIncrement, int width, int height, int blocks, int overlap, bool levelChanged, string blockStr, int edgeEnhanceLevel)
		{
			// Reads and clears the flag in one step, so only the first frame forces levelChanged
			// to true.
			bool temp = _needInit;
			_needInit = false;
			return PIA_VSpeckle1Thread_doFilterFrame(_handle, inputPtr, outputPtr, inputVectorIncrement, outputVectorIncrement, width, height, blocks, overlap, levelChanged || temp, blockStr, edgeEnhanceLevel);
		}

		public void Dispose()
		{
			// The handle is zeroed before the native delete, so a second Dispose call does
			// nothing.
			if (this._handle != IntPtr.Zero)
			{
				IntPtr temp = this._handle;
				this._handle = IntPtr.Zero;
				PIA_VSpeckle1Thread_Delete(temp);
			}
		}
	}
}
