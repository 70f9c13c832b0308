using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
	/// <summary>
	/// Two-dimensional low pass of a 16-bit frame into doubles: a boxcar or Gaussian kernel of
	/// CoefRow vectors by CoefColumn samples, centred on each pixel. Near the frame edges only the
	/// kernel weights that fall inside the frame count, so a flat input stays flat. The result is
	/// scaled by the gain (VMIFilterMNG).
	/// Parameters: VMIFilterType (the kernel by name, "BoxCar" or "Gaussian") and VMIFilterMode
	/// (the same by number), VMIFilterWidth (CoefColumn), VMIFilterSum (CoefRow), VMIFilterStd
	/// (the Gaussian standard deviation in pixels) and VMIFilterMNG (the gain).
	/// </summary>
	internal class TwoDimensionalLowPassAlgorithm : ITwoDimensionalLowPassAlgorithm, ITwoDimensionalLowPassAlgorithmParam
	{
		private TwoDimensionalLowPassAlgorithmEnum _algorithm = TwoDimensionalLowPassAlgorithmEnum.BoxCar;
		private int _std = 1;
		private double _gain = 1.0;
		private double[] _kernel;

		public TwoDimensionalLowPassAlgorithm()
		{
			CoefRow = 3;
			CoefColumn = 3;
		}

		public int CoefColumn { get; private set; }

		public int CoefRow { get; private set; }

		public void Initialize(ITwoDimensionalLowPassAlgorithmParam param)
		{
			CoefRow = Math.Max(1, param.CoefRow);
			CoefColumn = Math.Max(1, param.CoefColumn);
			_kernel = null;
		}

		/// <summary>
		/// Takes a VMI filter parameter; false for any other name. Sizes below 1 count as 1 and an
		/// unknown kernel name keeps the kernel.
		/// </summary>
		public bool SetParam(RecordParams name, object value)
		{
			switch (name)
			{
				case RecordParams.VMIFilterType:
					if (Enum.TryParse(Convert.ToString(value), true, out TwoDimensionalLowPassAlgorithmEnum algorithm) &&
					    Enum.IsDefined(typeof(TwoDimensionalLowPassAlgorithmEnum), algorithm))
						_algorithm = algorithm;
					break;
				case RecordParams.VMIFilterMode:
					_algorithm = (TwoDimensionalLowPassAlgorithmEnum)Convert.ToInt32(value);
					break;
				case RecordParams.VMIFilterWidth:
					CoefColumn = Math.Max(1, Convert.ToInt32(value));
					break;
				case RecordParams.VMIFilterSum:
					CoefRow = Math.Max(1, Convert.ToInt32(value));
					break;
				case RecordParams.VMIFilterStd:
					_std = Convert.ToInt32(value);
					break;
				case RecordParams.VMIFilterMNG:
					_gain = Convert.ToDouble(value);
					break;
				default:
					return false;
			}
			_kernel = null;
			return true;
		}

		/// <summary>
		/// Gives a VMI filter parameter as SetParam takes it; false and null for any other name.
		/// </summary>
		public bool GetParam(RecordParams name, out object value)
		{
			switch (name)
			{
				case RecordParams.VMIFilterType:
					value = _algorithm.ToString();
					return true;
				case RecordParams.VMIFilterMode:
					value = (int)_algorithm;
					return true;
				case RecordParams.VMIFilterWidth:
					value = CoefColumn;
					return true;
				case RecordParams.VMIFilterSum:
					value = CoefRow;
					return true;
				case RecordParams.VMIFilterStd:
					value = _std;
					return true;
				case RecordParams.VMIFilterMNG:
					value = _gain;
					return true;
				default:
					value = null;
					return false;
			}
		}

		/// <summary>
		/// Smooths frameSize.Y vectors of frameSize.X 16-bit samples, vectorIncrements bytes apart,
		/// into frameSize.X * frameSize.Y doubles written vector after vector.
		/// </summary>
		public unsafe void Process(IntPtr input, IntPtr output, IVector3D frameSize, int vectorIncrements)
		{
			var kernel = _kernel ?? (_kernel = MakeKernel());
			int rows = CoefRow, columns = CoefColumn;
			int rowStart = -(rows - 1) / 2, columnStart = -(columns - 1) / 2;
			var outPtr = (double*)output;

			for (int v = 0; v < frameSize.Y; v++)
			{
				for (int s = 0; s < frameSize.X; s++)
				{
					double sum = 0, weights = 0;
					for (int i = 0; i < rows; i++)
					{
						int vv = v + rowStart + i;
						if (vv < 0 || vv >= frameSize.Y)
							continue;
						var line = (ushort*)(input + vv * vectorIncrements);
						for (int j = 0; j < columns; j++)
						{
							int ss = s + columnStart + j;
							if (ss < 0 || ss >= frameSize.X)
								continue;
							double w = kernel[i * columns + j];
							sum += w * line[ss];
							weights += w;
						}
					}
					outPtr[v * frameSize.X + s] = weights > 0 ? _gain * sum / weights : 0;
				}
			}
		}

		/// <summary>
		/// Boxcar weights are all 1. Gaussian weights fall with the distance from the centre; a
		/// standard deviation below 1 gives the boxcar.
		/// </summary>
		private double[] MakeKernel()
		{
			int rows = CoefRow, columns = CoefColumn;
			var kernel = new double[rows * columns];
			double rowCentre = (rows - 1) / 2, columnCentre = (columns - 1) / 2;
			for (int i = 0; i < rows; i++)
			{
				for (int j = 0; j < columns; j++)
				{
					double d2 = (i - rowCentre) * (i - rowCentre) + (j - columnCentre) * (j - columnCentre);
					kernel[i * columns + j] = _algorithm == TwoDimensionalLowPassAlgorithmEnum.Gaussian && _std >= 1
						? Math.Exp(-d2 / (2.0 * _std * _std))
						: 1.0;
				}
			}
			return kernel;
		}
	}
}
