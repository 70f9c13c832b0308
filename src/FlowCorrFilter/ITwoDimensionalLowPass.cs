/*
 * Contract for a two-dimensional low-pass filter with box-car or Gaussian kernels sized by row and
 * column coefficient counts.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.Infrastructure.Application;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
	public enum TwoDimensionalLowPassAlgorithmEnum
	{
		BoxCar = 0,
		Gaussian = 1
	}

	interface ITwoDimensionalLowPassAlgorithm
	{
		void Initialize(ITwoDimensionalLowPassAlgorithmParam param);
		/// <summary>
		/// Filters a frame of the given size from input to output, with vectorIncrements as the row
		/// stride.
		/// </summary>
		void Process(IntPtr input, IntPtr output, IVector3D frameSize, int vectorIncrements);
	}

	interface ITwoDimensionalLowPassAlgorithmParam
	{
		int CoefColumn { get; }
		int CoefRow { get; }
	}
}
