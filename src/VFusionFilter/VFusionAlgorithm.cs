/*
 * Wraps a native fusion filter, loaded from ImageProcessAlgWrapLib.dll, behind a handle that the
 * constructor creates and Dispose releases. init checks the length arrays against the parameters
 * and refreshes the accessor's arguments. It then pins the length arrays and frame parameters
 * while the native init runs, flattening several vector-position arrays into one pooled buffer
 * when more than one is given. combine runs the fusion on the input pointers and reads back a
 * needle enhance angle. It passes along a static motion flag that init sets from the current
 * render modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
	/// <summary>
	/// VFusionAlgorithm 算法
	/// </summary>
	public class VFusionAlgorithm : IDisposable, IVFusionAlgorithm
	{
		// VFusionAlgorithm 算法
		private readonly RenderRecord _render;
		private const string DLLName = "ImageProcessAlgWrapLib.dll";
		private IntPtr _handle;

		/// <summary>
		/// Static, so every instance shares it: the most recent init in any instance decides what
		/// the next combine in any instance passes.
		/// </summary>
		static bool mIgnoreMotion = false;
		public static bool IgnoreMotion { get => mIgnoreMotion; set => mIgnoreMotion = value; }

		// C++ DLL Interface 
		[DllImport(DLLName)]
		static extern IntPtr PIA_VFusionFilter_Create(string filterType);

		[DllImport(DLLName)]
		static extern void PIA_VFusionFilter_Release(IntPtr handle);

		[DllImport(DLLName)]
		static extern bool PIA_VFusionFilter_Init(IntPtr handle, VFusionParameters param, IntPtr frameParam, ref XreMeanArg algoArg, double[] WeiZiOfXian, int WeiZiOfXianLength, IntPtr[] youXiaoGaoDu, float[] frameGain);

		[DllImport(DLLName)]
		internal static extern bool PIA_VFusionFilter_combine(IntPtr handle, IntPtr[] inputPtrs, int length, IntPtr outputPtr, VFusionParameters vfusionParams, VFusionFrameParam[] frameParam, IntPtr outputMaskPtr);

		[DllImport(DLLName)]
		internal static extern float PIA_GetNeedleEnhanceAngle(IntPtr handle);

		private readonly XreMeanArgAccessor _accessor;

		/// <summary>
		/// 初始化Vinno.VFusionAlgorithm
		/// </summary>
		/// <param name="filterType"></param>
		/// <param name="imagePP"></param>
		/// <param name="output"></param>
		/// <param name="render"></param>
		public VFusionAlgorithm(string filterType, ImagePP imagePP, ProcessingCache output, RenderRecord render)
		{
			_render = render;


			// A failed create is only logged and the object is still built; combine later throws
			// InvalidOperationException while the handle stays zero.
			IntPtr ptr = PIA_VFusionFilter_Create(filterType);
			_handle = ptr;
			if (_handle == IntPtr.Zero)
				Logger.WriteLineError("Failed to create VFusion Algorithm");

			_accessor = new XreMeanArgAccessor(imagePP, output, render);
		}

		/// <summary>
		/// 放手资源
		/// </summary>
		public void Dispose()
		{
			if (_handle != IntPtr.Zero)
			{
				// The handle is cleared before the native release, so a second Dispose skips the
				// release.
				var t = _handle;
				_handle = IntPtr.Zero;
				PIA_VFusionFilter_Release(t);
			}
			// With a length of 0, ResizeIf hands the pooled buffer back and rents nothing.
			ResizeIf(0);
		}

		private double[] _vectorPosArray;
		/// <summary>
		/// Returns the current buffer to the shared double pool when its length differs from len,
		/// then rents a buffer when len is positive.
		/// </summary>
		void ResizeIf(int len)
		{
			if (_vectorPosArray != null && _vectorPosArray.Length != len)
			{
				ArrayCache.Double.Return(_vectorPosArray);
				_vectorPosArray = null;
			}

			if (len > 0)
				_vectorPosArray = ArrayCache.Double.Rent(len);
		}

		/// <summary>
		/// 初始化vfusion对象
		/// </summary>
		/// <param name="vfusionParams"></param>
		/// <param name="frameParam"></param>
		/// <param name="readResources"></param>
		/// <param name="time"></param>
		/// <param name="lengths"></param>
		/// <param name="vectorPos"></param>
		/// <param name="isOTVF"></param>
		public bool init(VFusionParameters vfusionParams, VFusionFrameParam[] frameParam, bool readResources, TimeStamp time, IList<int[]> lengths, IList<double[]> vectorPos, bool isOTVF)
		{
			bool result;
			// On a size mismatch it logs the row lengths and returns false, before the accessor or
			// the native side is touched.
			if (!vfusionParams.checkDataSize(lengths))
			{
				Logger.WriteLineError("XreMeanArg: param size error: Height:{0}   Lengths:{1}.", vfusionParams.Height, lengths.Aggregate(string.Empty, (s, ints) => s + ints.Length + ";"));
				result = false;
			}
			else
			{
				_accessor.Update(vfusionParams, time, readResources, isOTVF);
				if (isOTVF)
				{
					// Set after Update, so OTVF always uses "Mean" whatever Update chose.
					_accessor.AlgoArg.m_method = "Mean";
				}

				var pinHandles = new List<GCHandle>();
				try
				{
					foreach (var item in lengths)
					{
						// Pinning keeps each array's address fixed, so the pointers in ptrs stay
						// valid until the finally block frees the handles.
						pinHandles.Add(GCHandle.Alloc(item, GCHandleType.Pinned));
					}

					var ptrs = pinHandles.Select(x => x.AddrOfPinnedObject()).ToArray();

					// The whole frameParam array is pinned and passed as one pointer. It joins the
					// same list, so the finally block frees it too.
					var frameParamHandle = GCHandle.Alloc(frameParam, GCHandleType.Pinned);
					pinHandles.Add(frameParamHandle);

					var modes = _render.GetRecord().Modes;
					// ID is null when there are no modes. Worked values: a single B mode gives
					// false, a single "TNonL" mode gives false, and two modes or any other single
					// mode gives true.
					var ID = modes.FirstOrDefault()?.ModeName;
					// NOTE: 兼容B点亮度逻辑。
					IgnoreMotion = (ID != N.B && ID != "TNonL") || modes.Count != 1;


					// With one array, it goes straight to native code with its own length.
					if (vectorPos.Count == 1)
					{
						result = PIA_VFusionFilter_Init(_handle, vfusionParams, frameParamHandle.AddrOfPinnedObject(), ref _accessor.AlgoArg
							, vectorPos[0], vectorPos[0].Length, ptrs, _accessor.FrameGain);
					}
					else
					{
						// Several arrays are laid end to end. For example, three arrays of 4 fill
						// 12 slots, with array i starting at i*4. The length argument stays 4, the
						// size of one array.
						var len = vectorPos[0].Length;
						ResizeIf(len * vectorPos.Count);
						for (int i = 0; i < vectorPos.Count; i++)
							vectorPos[i].CopyTo(_vectorPosArray, i * len);

						result = PIA_VFusionFilter_Init(_handle, vfusionParams, frameParamHandle.AddrOfPinnedObject(), ref _accessor.AlgoArg
							, _vectorPosArray, len, ptrs, _accessor.FrameGain);
					}
				}
				finally
				{
					// Runs even if the native call throws, so no pin is left behind.
					pinHandles.ForEach(x => x.Free());
				}

			}
			return result;
		}

		/// <summary>
		/// 执行算法
		/// </summary>
		/// <param name="inputPtrs"></param>
		/// <param name="outputPtr"></param>
		/// <param name="vfusionParams"></param>
		/// <param name="frameParam"></param>
		/// <param name="nebAngle"></param>
		/// <param name="outputMaskPtr"></param>
		/// <returns></returns>
		public bool combine(IntPtr[] inputPtrs, IntPtr outputPtr, VFusionParameters vfusionParams, VFusionFrameParam[] frameParam, out float nebAngle, IntPtr outputMaskPtr)
		{
			if (_handle == IntPtr.Zero)
				throw new InvalidOperationException("VFusion.Process 1");

			try
			{
				// Copies the shared static flag into this call's parameters.
				vfusionParams.IgnoreMotion = IgnoreMotion;
				bool result = PIA_VFusionFilter_combine(_handle, inputPtrs, inputPtrs.Length, outputPtr, vfusionParams, frameParam, outputMaskPtr);
				// The angle is queried from the handle after every fusion call.
				nebAngle = PIA_GetNeedleEnhanceAngle(_handle);
				return result;
			}
			catch (Exception ex)
			{
				// Logged with the exception and rethrown unchanged.
				Logger.WriteLineError("Failed to combine. ex:{0}", ex);
				throw;
			}
		}

		/// <summary>
		/// 保存参数
		/// </summary>
		public void SaveParamsToDM()
		{
			// Delegates to the accessor.
			_accessor.SaveParams();
		}

		public void SaveOtvfParam()
		{
			// Delegates the OTVF parameter save to the accessor.
			_accessor.SaveOtvfParam();
		}
	}
}
