/*
 * Contract for an in-place flow smoothing filter over a Samples by Beams frame.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
	public interface IFlowSmoothFilterAlgorithm : IDisposable
	{
		#region FlowSmoothFilter_Filterframe

		/// <summary>
		/// flowInOut is both input and output; filterType is marshaled as an ANSI C string.
		/// </summary>
		bool FlowSmoothFilter_FilterFrame(
			IntPtr flowInOut,
			int Samples,
			int Beams,
			FImModesEnum DisplayMode,
			int DispType,
			bool filterLevelChanged,
			[MarshalAs(UnmanagedType.LPStr)]string filterType);

		#endregion FlowSmoothFilter_Filterframe
	}
}
