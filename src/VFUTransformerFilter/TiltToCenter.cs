/*
 * Resamples beam data onto a center-based output grid by passing position maps and buffer pointers
 * to a native library, with separate bindings for Windows and for other platforms. The static
 * constructor chooses the platform once, and each instance creates its own native handle. A
 * subclass computes positions through CalcPosition, which Initialize calls. Interpolate and
 * Interpolate_IQ then pass the input and output buffers, a beam range and the tables held by
 * _mapHelper to the native code. Dispose frees those tables first and releases the handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.MathLib;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
	internal abstract class TiltToCenter : IVFusionTransformerInterpolator
	{
		/// <summary>
		/// Owns four native buffers and exposes typed pointers to their starts. The pointers are
		/// set only in Allocate, so Allocate must run before either native calculation reads them.
		/// </summary>
		protected class PosMapHelper : IDisposable
		{
			readonly NativeArray _samplePosMap = new NativeArray(0);
			readonly NativeArray _beamPosMap = new NativeArray(0);
			readonly NativeArray _adressImg = new NativeArray(0);
			readonly NativeArray _factorImg = new NativeArray(0);
			public FloatPtr m_samplePosMap;
			public FloatPtr m_beamPosMap;
			public VIntPtr m_adressImg;
			public VIntPtr m_factorImg;

			public void Allocate(int size)
			{
				// Each buffer gets four times the requested size. For example, size 1000 resizes
				// all four to 4000.
				_samplePosMap.Resize(size * 4);
				_beamPosMap.Resize(size * 4);
				_adressImg.Resize(size * 4);
				_factorImg.Resize(size * 4);

				// The starts are read again after resizing so that the pointers match the buffers
				// as they are now, not as they were before the resize.
				m_samplePosMap = new FloatPtr(_samplePosMap.Start);
				m_beamPosMap = new FloatPtr(_beamPosMap.Start);
				m_adressImg = new VIntPtr(_adressImg.Start);
				m_factorImg = new VIntPtr(_factorImg.Start);
			}

			/// <summary>
			/// Frees the buffers but leaves the public pointers set, so they must not be passed to
			/// native code after this call.
			/// </summary>
			public void Dispose()
			{
				_samplePosMap.Dispose();
				_beamPosMap.Dispose();
				_adressImg.Dispose();
				_factorImg.Dispose();
			}
		}

		/// <summary>
		/// Windows bindings. The non-optimized calculation for Windows is declared on the outer
		/// class instead of here.
		/// </summary>
		private static class Win
		{
			private const string DLLName = "ImageProcessAlgWrapLib.dll";

			#region Interfaces

			[DllImport(DLLName)]
			internal static extern IntPtr PIA_VFUTiltToCenter_Create();

			[DllImport(DLLName)]
			internal static extern void PIA_VFUTiltToCenter_Release(IntPtr handle);

			[DllImport(DLLName)]
			internal static extern void PIA_VFUTiltToCenter_CalcOutImage_optm(IntPtr handle, IntPtr input, int vectorIncrement,IntPtr output, int beamStart, int beamEnd, int srcBeamNum, int dstSampleNum
				, IntPtr adressImg, IntPtr factorImg,IntPtr beamPosMap, IntPtr samplePosMap);
			#endregion
		}
		private static class Other
		{
			private const string DLLName = "libAlsaren_ImageProcessAlgWrapLib_Native.so";

			#region Interfaces

			[DllImport(DLLName)]
			internal static extern IntPtr PIA_VFUTiltToCenter_Create();

			[DllImport(DLLName)]
			internal static extern void PIA_VFUTiltToCenter_Release(IntPtr handle);

			[DllImport(DLLName)]
			internal static extern void PIA_VFUTiltToCenter_CalcOutImage_optm(IntPtr handle, IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd, int srcBeamNum, int dstSampleNum
				, IntPtr adressImg, IntPtr factorImg, IntPtr beamPosMap, IntPtr samplePosMap);

			[DllImport(DLLName)]
			internal static extern void PIA_VFUTiltToCenter_CalcOutImage(IntPtr handle, IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd, int srcBeamNum, int dstSampleNum
				, IntPtr beamPosMap, IntPtr samplePosMap);
			#endregion
		}

		/// <summary>
		/// The Windows binding that CalcOutImage uses when _win is set.
		/// </summary>
		[DllImport("ImageProcessAlgWrapLib.dll")]
		internal static extern void PIA_VFUTiltToCenter_CalcOutImage(IntPtr handle, IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd, int srcBeamNum, int dstSampleNum
				, IntPtr beamPosMap, IntPtr samplePosMap);
		
		/// <summary>
		/// Created in the constructor and set to zero in Dispose. That zero is what stops a second
		/// release.
		/// </summary>
		private IntPtr _handle;
		/// <summary>
		/// GetValidSampleFractions reads one fraction per entry, using each entry's m_TotalLength.
		/// </summary>
		protected readonly List<NullList> m_nullList = new List<NullList>();
		protected const int m_tableLength = 16;
		protected int m_dstBeamNum;
		protected int m_dstSampleNum;
		protected int m_srcBeamNum;
		protected int m_srcSampleNum;
		protected PosMapHelper _mapHelper = new PosMapHelper();

		/// <summary>
		/// Set once for the type in the static constructor. Every instance then uses the same
		/// binding set for create, calculate and release.
		/// </summary>
		private static bool _win;

		static TiltToCenter()
		{
			_win = Alsaren.Infrastructure.AlsarenOsPlatformExtensions.IsWin(ServiceManager.Os);
		}

		protected TiltToCenter()
		{
			_handle = _win ? Win.PIA_VFUTiltToCenter_Create() : Other.PIA_VFUTiltToCenter_Create();
		}

		public abstract void CalcPosition(IBeamsMap inputPos, ICenterPositionMap outputPos, bool isCurveNeedleEnhance);

		public double Focus { get; set; }

		public double OtvfTilt { get; set; }

		public double OtvfOffset { get; set; }

		public OTVFStrategy OtvfStrategy { get; set; }

		/// <summary>
		/// Matches sval exactly and is case-sensitive. Any other value returns null, so callers
		/// must check the result. probeName is used only for "Convex".
		/// </summary>
		public static TiltToCenter Create(string sval, string probeName)
		{
			TiltToCenter interpolator = null;
			switch (sval)
			{
				case "Linear":
					interpolator = new LinearTiltToCenter();
					break;
				case "Convex":
					interpolator = new ConvexTiltToCenter(probeName);
					break;
				case "VirtualConvex":
					interpolator = new VirtualConvexTiltToCenter();
					break;
			}
			return interpolator;
		}

		/// <summary>
		/// The optimized path, which also hands the native code the address and factor tables, not
		/// only the two position maps.
		/// </summary>
		public void CalcOutImage_optm(IntPtr input, int srcBeamStep, IntPtr output, int beamStart, int beamEnd)
		{
			if (_win)
			{
				Win.PIA_VFUTiltToCenter_CalcOutImage_optm(_handle, input, srcBeamStep, output, beamStart, beamEnd, m_srcBeamNum, m_dstSampleNum,
						(IntPtr)_mapHelper.m_adressImg, (IntPtr)_mapHelper.m_factorImg, (IntPtr)_mapHelper.m_beamPosMap, (IntPtr)_mapHelper.m_samplePosMap);
			}
			else
			{
				Other.PIA_VFUTiltToCenter_CalcOutImage_optm(_handle, input, srcBeamStep, output, beamStart, beamEnd, m_srcBeamNum, m_dstSampleNum,
						(IntPtr)_mapHelper.m_adressImg, (IntPtr)_mapHelper.m_factorImg, (IntPtr)_mapHelper.m_beamPosMap, (IntPtr)_mapHelper.m_samplePosMap);
			}
		}

		/// <summary>
		/// This path binds to the Windows library or to the other shared library by platform.
		/// </summary>
		public void CalcOutImage(IntPtr input, int srcBeamStep, IntPtr output, int beamStart, int beamEnd)
		{
			if (_win)
				PIA_VFUTiltToCenter_CalcOutImage(_handle, input, srcBeamStep, output, beamStart, beamEnd, m_srcBeamNum, m_dstSampleNum,
					(IntPtr)_mapHelper.m_beamPosMap, (IntPtr)_mapHelper.m_samplePosMap);
			else
				Other.PIA_VFUTiltToCenter_CalcOutImage(_handle, input, srcBeamStep, output, beamStart, beamEnd, m_srcBeamNum, m_dstSampleNum,
					(IntPtr)_mapHelper.m_beamPosMap, (IntPtr)_mapHelper.m_samplePosMap);
		}

		/// <summary>
		/// Pairs a beam index with a total length. GetValidSampleFractions reads only the length.
		/// </summary>
		protected struct NullList
		{
			public int m_beamIndex;
			public int m_TotalLength;

			public NullList(int beamIndex, int TotalLength)
			{
				m_beamIndex = beamIndex;
				m_TotalLength = TotalLength;
			}
		}

		/// <summary>
		/// Writes one fraction per m_nullList entry into op, which must hold at least that many
		/// values. For example, a length of 300 with noOfSamples 600 gives 0.5. With noOfSamples 0
		/// the double division gives infinity, or NaN when the length is also 0, and does not
		/// throw.
		/// </summary>
		public void GetValidSampleFractions(double[] op, int noOfSamples)
		{
			for (var i = 0; i < m_nullList.Count; i++)
			{
				op[i] = (double)m_nullList[i].m_TotalLength / (double)noOfSamples;
			}
		}

		/// <summary>
		/// The map buffers are freed on every call. Releasing the handle and calling OnDisposed
		/// happen only while the handle is non-zero, so repeated calls do not release the handle
		/// twice.
		/// </summary>
		public void Dispose()
		{
			_mapHelper.Dispose();
			if (_handle != IntPtr.Zero)
			{
				if (_win)
					Win.PIA_VFUTiltToCenter_Release(_handle);
				else
					Other.PIA_VFUTiltToCenter_Release(_handle);
				_handle = IntPtr.Zero;
				OnDisposed();
			}
		}

		protected virtual void OnDisposed()
		{
		}
		
		public void Initialize(IBeamsMap positionMap, ICenterPositionMap tiltToCenterPositionMap, bool isCurveNeedleEnhance)
		{
			CalcPosition(positionMap, tiltToCenterPositionMap, isCurveNeedleEnhance);
		}

		/// <summary>
		/// Returns null for any subclass other than the three tested here.
		/// </summary>
		public string InterpolatorType()
		{
			string otvfCenterType = null;
			if(this is LinearTiltToCenter)
				otvfCenterType = nameof(OTVFCenterType.Linear);
			else if(this is ConvexTiltToCenter)
				otvfCenterType = nameof(OTVFCenterType.Convex);
			else if(this is VirtualConvexTiltToCenter)
				otvfCenterType = nameof(OTVFCenterType.VirtualConvex);
			return otvfCenterType;
		}

		/// <summary>
		/// Optimized path. The vector increment is passed as the source beam step.
		/// </summary>
		public void Interpolate(IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd)
		{
			CalcOutImage_optm(input, vectorIncrement, output, beamStart, beamEnd);
		}

		/// <summary>
		/// Non-optimized path, which uses only the beam and sample position maps.
		/// </summary>
		public void Interpolate_IQ(IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd)
		{
			CalcOutImage(input, vectorIncrement, output, beamStart, beamEnd);
		}
	}
}
