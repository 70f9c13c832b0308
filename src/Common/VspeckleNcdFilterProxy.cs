/*
 * Wraps the native NCD speckle filter from the Windows wrapper library behind IVspeckleNcdFilter.
 * The constructor creates it from a block count and the ImagePP handle. setGeometry and setZoom
 * configure it and return the native status integer unchanged. doFilterFrame filters one image of
 * the given width and height. Dispose deletes the native instance once.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.Common
{
	public class VspeckleNcdFilterProxy : IVspeckleNcdFilter, IDisposable
	{
		private IntPtr _handle;
		/// <summary>
		/// Forces srilevelchanged to true on the first doFilterFrame call only, so the native
		/// filter sets up its level state.
		/// </summary>
		private bool _needInit;

		[DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr PIA_VSpeckleNcd_CreateFilter(int blocks, IntPtr pImagePP);

		[DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern void PIA_VSpeckleNcd_Delete(IntPtr pHandle);

		[DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern bool PIA_VspeckleNcd_doFilterFrame(
			IntPtr pHandle,
			IntPtr pImgIn,
			IntPtr pImgOut,
			int ImageWidth,
			int ImageHeight,
			int blocks,
			int overlap,
			bool srilevelchanged,
			string szSRIBlock,
			int edgeEnhanceLevel);

		[DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern int PIA_VSpeckleNcd_SetGeometry(
			IntPtr pHandle,
			bool isParallel,
			float origoz,
			float scanWidth,
			float depthStart,
			float depthEnd);

		[DllImport("ImageProcessAlgWrapLib.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern int PIA_VSpeckleNcd_SetZoom(IntPtr pHandle, bool readZoom, bool writeZoom);

		public VspeckleNcdFilterProxy(int blocks, ImagePP imagePP)
		{
			_needInit = true;
			this._handle = PIA_VSpeckleNcd_CreateFilter(blocks, imagePP.Handle);
		}

		public bool doFilterFrame(IntPtr inputPtr, IntPtr outputPtr, int ImageWidth, int ImageHeight, int blocks, int overlap, bool srilevelchanged, string szSRIBlock, int edgeEnhanceLevel)
		{
			// Read and cleared together, so each later frame passes the caller's flag as is.
			var tmp = _needInit;
			_needInit = false;
			return PIA_VspeckleNcd_doFilterFrame(this._handle, inputPtr, outputPtr, ImageWidth, ImageHeight, blocks, overlap, srilevelchanged || tmp, szSRIBlock, edgeEnhanceLevel);
		}

		/// <summary>
		/// Sends the scan shape (parallel or not, origin, scan width and depth range) to the native
		/// filter and returns its status code.
		/// </summary>
		public int setGeometry(bool isParallel, float origoz, float scanWidth, float depthStart, float depthEnd)
		{
			return PIA_VSpeckleNcd_SetGeometry(this._handle, isParallel, origoz, scanWidth, depthStart, depthEnd);
		}

		public int setZoom(bool readZoom, bool writeZoom)
		{
			return PIA_VSpeckleNcd_SetZoom(this._handle, readZoom, writeZoom);
		}
		
		public void Dispose()
		{
			// Zeroing the handle before deleting it makes a second Dispose a no-op.
			if (this._handle != IntPtr.Zero)
			{
				IntPtr temp = this._handle;
				this._handle = IntPtr.Zero;
				PIA_VSpeckleNcd_Delete(temp);
			}
		}
	}
}
