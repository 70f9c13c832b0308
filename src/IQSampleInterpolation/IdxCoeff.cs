/*
 * Four sample indices followed by four float weights, laid out sequentially so the struct can
 * cross to native code unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Alsaren.ProcessUnits.DisplayLib.IQSampleInterpolation
{
	[Serializable, StructLayout(LayoutKind.Sequential)]
	public struct IdxCoeff
	{
		public int Idx0;
		public int Idx1;
		public int Idx2;
		public int Idx3;

		public float W0;
		public float W1;
		public float W2;
		public float W3;
	}
}
