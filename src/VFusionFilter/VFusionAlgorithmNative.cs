/*
 * Follows the same create, init, combine and release flow against a shared-object build of the
 * native library. When creation succeeds, the constructor registers the handle with
 * ImagePPNetCallBack as a VFusion algorithm, and Dispose unregisters it before the release. init
 * flattens multiple vector-position arrays into a new array on each call and logs the managed size
 * of VFusionFrameParam. combine calls a native entry point that takes no mask pointer and leaves
 * vfusionParams as the caller built it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
	/// <summary>
	/// VFusionAlgorithmNative 算法
	/// </summary>
	internal class VFusionAlgorithmNative : IDisposable, IVFusionAlgorithm
	{
		// VFusionAlgorithmNative 算法
		private const string DLLName = "libAlsaren_ImageProcessAlgWrapLib_Native.so";
		/// <summary>
		/// Zero when creation failed or after Dispose; combine rejects a zero handle.
		/// </summary>
		private IntPtr _handle;

		// C++ DLL Interface 
		[DllImport(DLLName)]
		static extern IntPtr PIA_VFusionFilter_Create(string filterType);

		[DllImport(DLLName)]
		static extern void PIA_VFusionFilter_Release(IntPtr handle);

		[DllImport(DLLName)]
		static extern bool PIA_VFusionFilter_Init(IntPtr handle, VFusionParameters param, IntPtr frameParam, ref XreMeanArg algoArg, double[] WeiZiOfXian, int WeiZiOfXianLength, IntPtr[] youXiaoGaoDu, float[] frameGain);

		[DllImport(DLLName)]
		internal static extern bool PIA_VFusionFilter_combine(IntPtr handle, IntPtr[] inputPtrs, int length, IntPtr outputPtr, VFusionParameters vfusionParams, VFusionFrameParam[] frameParam);

		[DllImport(DLLName)]
		internal static extern float PIA_GetNeedleEnhanceAngle(IntPtr handle);

		private readonly XreMeanArgAccessor _accessor;

		/// <summary>
		/// 初始化Vinno.VFusionAlgorithmNative
		/// </summary>
		/// <param name="filterType"></param>
		/// <param name="imagePP"></param>
		/// <param name="output"></param>
		/// <param name="render"></param>
		public VFusionAlgorithmNative(string filterType, ImagePP imagePP, ProcessingCache output, RenderRecord render)
		{
			IntPtr ptr = PIA_VFusionFilter_Create(filterType);
			_handle = ptr;
			// No callback is registered for a failed handle, so Dispose skips both the unregister
			// and the release.
			if (_handle == IntPtr.Zero)
				Logger.WriteLineError("Failed to create VFusion Algorithm");
			else
				ImagePPNetCallBack.RegisterCallback(_handle, imagePP, ImagePPNetCallBack.NativeAlgType.VFusion_Alg);
			_accessor = new XreMeanArgAccessor(imagePP, output, render);
		}

		/// <summary>
		/// 放手资源
		/// </summary>
		public void Dispose()
		{
			if (_handle != IntPtr.Zero)
			{
				var t = _handle;
				_handle = IntPtr.Zero;
				// Unregistered while the handle is still live, before the native release.
				ImagePPNetCallBack.UnRegisterCallback(t, ImagePPNetCallBack.NativeAlgType.VFusion_Alg);
				PIA_VFusionFilter_Release(t);
			}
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
		/// <param name="isOtvf"></param>
		public unsafe bool init(VFusionParameters vfusionParams, VFusionFrameParam[] frameParam, bool readResources, TimeStamp time, IList<int[]> lengths, IList<double[]> vectorPos, bool isOtvf)
		{
			bool result;
			// A mismatch is logged with each array's length and gives false without any native
			// call.
			if (!vfusionParams.checkDataSize(lengths))
			{
				Logger.WriteLineError("XreMeanArg: param size error: {0}.", lengths.Aggregate(string.Empty, (s, ints) => s + ints.Length + ";"));
				result = false;
			}
			else
			{
				_accessor.Update(vfusionParams, time, readResources, isOtvf);
				if (isOtvf)
				{
					// Overrides whatever method Update set, for OTVF only.
					_accessor.AlgoArg.m_method = "Mean";
				}

				var pinHandles = new List<GCHandle>();
				try
				{
					foreach (var item in lengths)
					{
						// Each array stays pinned only until the finally block runs.
						pinHandles.Add(GCHandle.Alloc(item, GCHandleType.Pinned));
					}

					var ptrs = pinHandles.Select(x => x.AddrOfPinnedObject()).ToArray();

					// Pinned as one block so a single pointer covers every frame's parameters.
					var frameParamHandle = GCHandle.Alloc(frameParam, GCHandleType.Pinned);
					pinHandles.Add(frameParamHandle);

					// A single array is passed as is, without copying.
					if (vectorPos.Count == 1)
					{
						result = PIA_VFusionFilter_Init(_handle, vfusionParams, frameParamHandle.AddrOfPinnedObject(), ref _accessor.AlgoArg
							, vectorPos[0], vectorPos[0].Length, ptrs, _accessor.FrameGain);
					}
					else
					{
						var len = vectorPos[0].Length;
						// Unlike the pooled variant, a fresh array is allocated on every
						// multi-array init. For example, two arrays of 5 give 10 doubles, while 5
						// is passed as the length.
						var AllPoss = new double[len * vectorPos.Count];

						for (int i = 0; i < vectorPos.Count; i++)
							vectorPos[i].CopyTo(AllPoss, i * len);

						// Taking sizeof of the struct needs an unsafe context, which is why the
						// method is marked unsafe; the size is written to the log even when normal
						// logging is off.
						var s = sizeof(VFusionFrameParam);

						Logger.ForceWriteLine($"OTVF {s}");

						result = PIA_VFusionFilter_Init(_handle, vfusionParams, frameParamHandle.AddrOfPinnedObject(), ref _accessor.AlgoArg
							, AllPoss, len, ptrs, _accessor.FrameGain);
					}
				}
				finally
				{
					// Frees the length-array pins and the frame-parameter pin together.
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
				// vfusionParams goes through as received, without the shared motion flag.
				bool result = PIA_VFusionFilter_combine(_handle, inputPtrs, inputPtrs.Length, outputPtr, vfusionParams, frameParam);
				// Read after each fusion call.
				nebAngle = PIA_GetNeedleEnhanceAngle(_handle);
				return result;
			}
			catch (Exception ex)
			{
				// Logged, then rethrown to the caller.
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
			// Delegates the OTVF save to the accessor.
			_accessor.SaveOtvfParam();
		}
	}
}
