/*
 * Managed front for a native tissue image-processing library. Each public static method forwards
 * its arguments unchanged to one of two sets of P/Invoke entry points: the Windows DLL exports
 * with the PIA_ prefix, or the shared-object exports otherwise. The OS is checked once in the
 * static constructor and cached, so each call only branches on a bool. Because P/Invoke resolves a
 * library on first call, only the one for the running OS has to be present. Buffers are raw IntPtr
 * values, so callers own the memory and must size it for vectorSize samples; no argument is
 * checked here.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.ImageMapLib;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
	internal class TissueOperWrap
	{
		/// <summary>
		/// Cached result of the OS check; true routes every call to the Windows exports, false to
		/// the shared-object exports.
		/// </summary>
		private static bool _win;
		
		/// <summary>
		/// Runs once before the class is first used; if ServiceManager.Os throws here, the type
		/// becomes unusable and later calls fail with TypeInitializationException.
		/// </summary>
		static TissueOperWrap()
		{
			_win = ServiceManager.Os.IsWin();
		}
		
	    /// <summary>
        /// Completes the edge enhancement process in one dimension
        /// vector is 1 in,out defined on the Dll side, If the vector has too many zeros, 
        /// it will cause discontinuity， 
        /// </summary>
		[DllImport("ImageProcessAlgWrapLib.dll")]
		private static extern void PIA_TissueOperWrapAPI_EdgeEnhanceOperation(IntPtr vector, int vectorSize, int[] weightLut);
		
		/// <summary>
		/// Builds a weight lookup table from low, mid and high thresholds and a maximum weight. The
		/// int array is blittable and passed directly, so values written by native code land in the
		/// caller's array.
		/// </summary>
		[DllImport("ImageProcessAlgWrapLib.dll")]
		private static extern void PIA_TissueOperWrapAPI_GetTransitionCoeffLut(int[] weightLut, int lowThreshold, int mid, int highThreshold, int maxWeight);
		
	    /// <summary>
        ///      Closed operations       
        ///      input: argIn[]     |     output: argOut[]
        ///      100       20     
        ///      100       10          20  |  56  58  69  74  -----  maxHoleSize 4 weight 20
        ///    104 106     75         //                               100 100 100 100 
        ///     56  58     69      102 104  106  125  127              100  20 100 100 
        ///     74  80    115       76  78   80   85  57      ----\---\ 100  10 100 100 
        ///    120 122    125       69  71   73   75  76          //     100 100 100 100
        ///    127 130    130       57  59   61   63  65      119 120  121  124  125 126
        /// </summary>
		[DllImport("ImageProcessAlgWrapLib.dll")]
		private static extern void PIA_TissueOperWrapAPI_ImageClosingOperation(IntPtr argIn, IntPtr argOut, int maxHoleSize, int weight, int vectorSize);
		
	    /// <summary>
        /// input:     1 2 3 4 5 6 7      or|      1 2 2 3 4 5 6 7
        ///            1 2 2 3 4 5 6 7       |      1 2 2 3 4 5 6 7
        /// weight = 0:     -6 0 2 0 -2 0      or|      -6 0 0 2 0 -2 0
        /// output:    -48 -24 -8 -8 -8 -8 -2 0 8|  -48 -24 0 -8 -8 -8 -8 -2 0 8
        /// output > 255, clamped to 255; output < 0, clamp to 0;             
        /// </summary>
		[DllImport("ImageProcessAlgWrapLib.dll")]
		private static extern void PIA_TissueOperWrapAPI_OneDEdgeEnhanceOperation(IntPtr argIn, IntPtr argOut, int weight, int vectorSize);
		
	    /// <summary>
        /// vector is 1 in,out defined on the Dll side, output > 255, clamped to 255;
        /// </summary>
		[DllImport("ImageProcessAlgWrapLib.dll")]
		private static extern void PIA_TissueOperWrapAPI_OneDGainOperation(IntPtr vector, int vectorSize, double k);
		
		/// <summary>
        /// vector is 1 in,out defined on the Dll side, If the vector has too many zeros, 
        /// it will cause discontinuity， 
        /// </summary>
		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
		private static extern void TissueOperWrapAPI_EdgeEnhanceOperation(IntPtr vector, int vectorSize, int[] weightLut);
		
		/// <summary>
		/// Shared-object counterpart of the lookup-table export, reached only when the cached OS
		/// check is false.
		/// </summary>
		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
		private static extern void TissueOperWrapAPI_GetTransitionCoeffLut(int[] weightLut, int lowThreshold, int mid, int highThreshold, int maxWeight);
		
	    /// <summary>
        ///      Closed operations       
        ///      input: argIn[]     |     output: argOut[]
        ///      100       20     
        ///      100       10          20  |  56  58  69  74  -----  maxHoleSize 4 weight 20
        ///    104 106     75         //                               100 100 100 100 
        ///     56  58     69      102 104  106  125  127              100  20 100 100 
        ///     74  80    115       76  78   80   85  57      ----\---\ 100  10 100 100 
        ///    120 122    125       69  71   73   75  76          //     100 100 100 100
        ///    127 130    130       57  59   61   63  65      119 120  121  124  125 126
        /// </summary>
		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
		private static extern void TissueOperWrapAPI_ImageClosingOperation(IntPtr argIn, IntPtr argOut, int maxHoleSize, int weight, int vectorSize);
		
	    /// <summary>
        /// input:     1 2 3 4 5 6 7      or|      1 2 2 3 4 5 6 7
        ///            1 2 2 3 4 5 6 7       |      1 2 2 3 4 5 6 7
        /// weight = 0:     -6 0 2 0 -2 0      or|      -6 0 0 2 0 -2 0
        /// output:    -48 -24 -8 -8 -8 -8 -2 0 8|  -48 -24 0 -8 -8 -8 -8 -2 0 8
        /// output > 255, clamped to 255; output < 0, clamp to 0;             
        /// </summary>
		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
		private static extern void TissueOperWrapAPI_OneDEdgeEnhanceOperation(IntPtr argIn, IntPtr argOut, int weight, int vectorSize);
		
	    /// <summary>
        /// vector is 1 in,out defined on the Dll side, output > 255, clamped to 255;
        /// </summary>
		[DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
		private static extern void TissueOperWrapAPI_OneDGainOperation(IntPtr vector, int vectorSize, double k);

        /// <summary>
        /// Applies the lookup-table edge enhancement in place on vector through the export for the
        /// current OS.
        /// </summary>
        public static void EdgeEnhanceOperation(IntPtr vector, int vectorSize, int[] weightLut)
        {
	        if (_win == true)
	        {
	        	PIA_TissueOperWrapAPI_EdgeEnhanceOperation(vector, vectorSize, weightLut);
	        }
	        else
	        {
	        	TissueOperWrapAPI_EdgeEnhanceOperation(vector, vectorSize, weightLut);
	        }
        }

        /// <summary>
        /// Dispatches the lookup-table build; weightLut must already be allocated by the caller,
        /// since native code only receives its elements.
        /// </summary>
        public static void GetTransitionCoeffLut(int[] weightLut, int lowThreshold, int mid, int highThreshold, int maxWeight)
        {
	        if (_win == true)
	        {
	        	PIA_TissueOperWrapAPI_GetTransitionCoeffLut(weightLut, lowThreshold, mid, highThreshold, maxWeight);
	        }
	        else
	        {
	        	TissueOperWrapAPI_GetTransitionCoeffLut(weightLut, lowThreshold, mid, highThreshold, maxWeight);
	        }
        }

        /// <summary>
        /// Closing operation with separate input and output buffers; maxHoleSize and weight pass
        /// through untouched to the native routine.
        /// </summary>
        public static void ImageClosingOperation(IntPtr argIn, IntPtr argOut, int maxHoleSize, int weight, int vectorSize)
        {
	        if (_win == true)
	        {
	        	PIA_TissueOperWrapAPI_ImageClosingOperation(argIn, argOut, maxHoleSize, weight, vectorSize);
	        }
	        else
	        {
	        	TissueOperWrapAPI_ImageClosingOperation(argIn, argOut, maxHoleSize, weight, vectorSize);
	        }
        }

        /// <summary>
        /// One-dimensional edge enhancement from argIn into argOut. TransferTissueVectors calls it
        /// with the incoming tissue vector as argIn and a TissueVectors buffer as argOut.
        /// </summary>
        public static void OneDEdgeEnhanceOperation(IntPtr argIn, IntPtr argOut, int weight, int vectorSize)
        {
	        if (_win == true)
	        {
	        	PIA_TissueOperWrapAPI_OneDEdgeEnhanceOperation(argIn, argOut, weight, vectorSize);
	        }
	        else
	        {
	        	TissueOperWrapAPI_OneDEdgeEnhanceOperation(argIn, argOut, weight, vectorSize);
	        }
        }

        /// <summary>
        /// Scales vector in place by k in native code. TransferTissueVectors calls it only when
        /// PostGain differs from 1.
        /// </summary>
        public static void OneDGainOperation(IntPtr vector, int vectorSize, double k)
        {
	        if (_win == true)
	        {
	        	PIA_TissueOperWrapAPI_OneDGainOperation(vector, vectorSize, k);
	        }
	        else
	        {
	        	TissueOperWrapAPI_OneDGainOperation(vector, vectorSize, k);
	        }
        }
    }
}
