/*
 * Contract for a flow processing algorithm that is initialised from a CFMLibParams block and then
 * processes IQ data into flow frames over a vector range.
 */
using System;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ParameterGroup;

namespace Alsaren.ProcessUnits.DisplayLib.FlowActivitor
{
	public interface IFlowProcessingAlgorithm : IDisposable
	{
		/// <summary>
		/// Takes the parameter block by reference and reports whether setup succeeded.
		/// </summary>
		bool Initialize(ref CFMLibParams arg, string logCompType);

		void ProcessFrame(IntPtr iqData, IntPtr flowFrame, int startVector, int endVector, bool isNdrf, SvdWallFilterParams svdWallFilterParams);

		bool SetParameter(RecordParams name, object value);
	}

	/// <summary>
	/// Spectral window choices. Members take implicit values from 0 (Rectwin) to 16 (Triang), so
	/// reordering them changes any integer stored or passed for them.
	/// </summary>
	public enum WindowEnum
	{
		Rectwin,
		Bartlett,
		Barthannwin,
		Blackman,
		Blackmanharris,
		Bohmanwin,
		Chebwin,
		Flattopwin,
		Gausswin,
		Hamming,
		Hann,
		Kaiser,
		Nuttallwin,
		Parzenwin,
		Taylorwin,
		Tukeywin,
		Triang
	};
}
