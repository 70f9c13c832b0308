/*
 * Contracts for native-backed image filters: two speckle filter variants and an edge enhancement
 * filter. Each owns a native resource and is released through IDisposable.
 */
using System;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.ParameterGroup;

namespace Alsaren.ProcessUnits.DisplayLib.Common
{
	/// <summary>
	/// Speckle filter that works on a whole image given by width and height, with no row stride. It
	/// also accepts scan geometry and zoom settings; VspeckleNcdFilterProxy implements it.
	/// </summary>
	public interface IVspeckleNcdFilter : IDisposable
	{
		bool doFilterFrame(
			IntPtr inputPtr,
			IntPtr outputPtr,
			int ImageWidth,
			int ImageHeight,
			int blocks,
			int overlap,
			bool srilevelchanged,
			string szSRIBlock,
			int edgeEnhanceLevel);

		int setGeometry(bool isParallel, float origoz, float scanWidth, float depthStart, float depthEnd);

		int setZoom(bool readZoom, bool writeZoom);
	}

	/// <summary>
	/// Speckle filter that takes separate input and output row strides; VSpeckle1FilterProxy and
	/// VSpeckle1FilterProxyNative implement it.
	/// </summary>
	public interface IVSpeckle1Filter : IDisposable
	{
		bool doFilterFrame(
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
	}

	public interface IEdgeEhanceFilter : IDisposable
	{
		void UpdateFilterLevel(int mEdgeEhanceLevel);

		void FrameProcess(IntPtr inputImage, IntPtr outputImage, int beams, int inputVectorIncrement, int outputVectorIncrement);

	}
}
