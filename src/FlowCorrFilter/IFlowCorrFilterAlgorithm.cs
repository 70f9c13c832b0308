/*
 * Types for the flow correlation filter: parameter indices, filter settings, and a marshalable
 * result block. The algorithm interface converts coded flow frames to display data and
 * time-filters a new frame against a set of older ones. It also offers frame correlation and
 * motion correction helpers.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.ParameterGroup;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
	/// <summary>
	/// FlowCorrFilter algorithm Enums
	/// </summary>
	enum AlgorithmParamEnum
	{
		/// <summary>
		/// Values are explicit, so they can be used as fixed indices.
		/// </summary>
		DisplayTypePrimary = 0,
		DisplayTypeSecondary = 1,
		EdgeThreshold = 2,
		EdgeFilter = 3,
		FlowPreCodeFilterIndex = 4,
		DisplayMode = 5,
	}

	/// <summary>
	/// Managed copy of the FilterIndex and PowerEdgeValue outputs of the resource block, passed
	/// into FlowTimeFilter.
	/// </summary>
	public struct FlowPreEncoderFilterParams
	{
		public int FilterIndex;
		public int PowerEdgeValue;
	}

	/// <summary>
	/// Sequential ANSI layout so the block matches a native structure field for field, with MDFA as
	/// input and the rest as outputs.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	struct FlowCorrFilterAlgorithmResource
	{
		#region Input

		public int MDFA;

		#endregion Input

		#region Output

		public int FilterIndex;

		public int PowerEdgeValue;

		/// <summary>
		/// Fixed 128-character inline buffer; with the terminator it holds at most 127 characters.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string FlowEdgeFilter;

		#endregion Output
	}

	public interface IFlowCorrFilterAlgorithm : IDisposable
	{
		#region ConvertFlowFrame and Filter

		/// <summary>
		/// Converts one flow frame through the coded table into a single output, using the mode
		/// record and time for context.
		/// </summary>
		void ConvertFlowFrame(
			IntPtr inputPtr,
			IntPtr codedTable,
			IntPtr outputPtr,
			int vectorSize,
			int inputVectorIncrement,
			int outputVectorIncrement,
			int numberOfVectors,
			FImModesEnum displayMode,
			ModeRecord mode, 
			TimeStamp time);

		/// <summary>
		/// oldFrames and vectorIncrements are parallel arrays and noFrames gives how many entries
		/// are used.
		/// </summary>
		bool FlowTimeFilter(
			IVector3D GridSize,
			int DisplayTypePrimary,
			FlowPreEncoderFilterParams flowPreCodeFilterParams,
			IntPtr DdpTable,
			int flowMDFA,
			FImModesEnum displayMode,
			VmiParams vmiParams,
			int EdgeThreshold,
			int EdgeFilter,
			AffineCorrectParams affineCorrectParams,
			double motionFactor,
			IntPtr[] oldFrames,
			int[] vectorIncrements,
			int noFrames, 
			IntPtr newFrame,
			UInt32 fixedNewWeight);

		#endregion ConvertFlowFrame and Filter


		#region ConvertFlowFrame  post 

		/// <summary>
		/// Variant that writes power and velocity to two separate outputs.
		/// </summary>
		void ConvertFlowFrame(
			IntPtr inputPtr,
			IntPtr codedTable,
			IntPtr outputPowPtr,
			IntPtr outputVecPtr,
			int vectorSize,
			int inputVectorIncrement,
			int outputVectorIncrement,
			int numberOfVectors,
			FImModesEnum displayMode);

		#endregion ConvertFlowFrame

		#region Corr2 and other purpose

		/// <summary>
		/// Returns a correlation value between two frames of size x by y.
		/// </summary>
		double Corr2(IntPtr Frame1, IntPtr Frame2, int x, int y);

		void NccMoco(IntPtr IntPutFrame1, IntPtr IntPutFrame2, IntPtr OutFrame, int x, int y);

		#endregion Corr2 and other purpose
	}
}
