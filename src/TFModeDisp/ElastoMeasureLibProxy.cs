/*
 * Wraps a native elastography measurement library behind one handle. The constructor obtains the
 * handle through an out argument. Each Calc method forwards the handle, an image pointer, its size
 * and either ROI rectangles or geometry points to a native export, which fills a caller-owned
 * result struct passed by reference. ReadResource does not use the handle and takes an
 * image-processing pointer directly. Dispose deletes the handle once.
 */
using System;
using System.Runtime.InteropServices;

using Alsaren.DataManager.Process;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public class ElastoMeasureLibProxy : IDisposable
    {
        /// <summary>
        /// Filled by the native create call and set back to zero before deletion, so the native
        /// delete runs at most once.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;

        #region P/Invoke
        [DllImport("ElastoMeasureLib.dll")]
        internal static extern void EIMeasure_CreateHandle(out IntPtr handle);

        [DllImport("ElastoMeasureLib.dll")]
        internal static extern void EIMeasure_CalcAllStrainValueInEllipse(IntPtr handle,
            IntPtr pImage,
            IntSize imageSize,
            IntRect measureROI,
            ref EiResult eiResult);

        [DllImport("ElastoMeasureLib.dll")]
        internal static extern void EIMeasure_CalcAllStrainValueInTwoEllipse(IntPtr handle,
            IntPtr pImage,
            IntSize imageSize,
            IntRect measureROI1,
            IntRect measureROI2,
            ref EiResult eiResult);

        [DllImport("ElastoMeasureLib.dll")]
        internal static extern void EIMeasure_DeleteHandle(IntPtr handle);

        /// <summary>
        /// Takes no measurement handle. dynamicRange is written through the out argument.
        /// </summary>
        [DllImport("ElastoMeasureLib.dll")]
        private static extern void EIMeasure_ReadResource(IntPtr imagePP, int EIdrIndex, out Double dynamicRange);

        [DllImport("ElastoMeasureLib.dll")]
        internal static extern void EIMeasure_CalcAllValueInEllipse(IntPtr handle, IntPtr pImage, IntSize imageSize, IntRect measureROI, ref SweResult swe);

        /// <summary>
        /// Because geometryPoint is marked In/Out, native changes to the geometry array are copied
        /// back to the caller's array.
        /// </summary>
        [DllImport("ElastoMeasureLib.dll")]
        internal static extern void EIMeasure_CalcEI(IntPtr handle, IntPtr pImage, IntSize imageSize, [In, Out]AutoMeasureDLLProxy.Geometry[] geometryPoint, ref EiResult eiResult);

        [DllImport("ElastoMeasureLib.dll")]
        internal static extern void EIMeasure_CalcSWE(IntPtr handle, IntPtr pImage, IntSize imageSize, [In, Out] AutoMeasureDLLProxy.Geometry[] geometryPoint, ref SweResult swe);

        #endregion
        public ElastoMeasureLibProxy()
        {
            EIMeasure_CreateHandle(out _handle);
        }

        public void CalcSwe(IntPtr pImage, IntSize imageSize, [In, Out] AutoMeasureDLLProxy.Geometry[] geometries, ref SweResult swe)
        {
            EIMeasure_CalcSWE(_handle, pImage, imageSize, geometries, ref swe);
        }

        public void CalcEi(IntPtr pImage, IntSize imageSize, [In, Out] AutoMeasureDLLProxy.Geometry[] geometries, ref EiResult eiResult)
        {
            EIMeasure_CalcEI(_handle, pImage, imageSize, geometries, ref eiResult);
        }

        /// <summary>
        /// Calls the strain export for a single ellipse ROI and fills an EiResult.
        /// </summary>
        public void CalcAllValueInEllipseEi(IntPtr pImage, IntSize imageSize, IntRect measureROI, ref EiResult eiResult)
        {
            EIMeasure_CalcAllStrainValueInEllipse(_handle, pImage, imageSize, measureROI, ref eiResult);
        }

        /// <summary>
        /// Takes two ROI rectangles and fills one EiResult from both of them.
        /// </summary>
        public void CalcAllValueInTwoEllipseEi(IntPtr pImage, IntSize imageSize, IntRect measureROI1, IntRect measureROI2, ref EiResult eiResult)
        {
            EIMeasure_CalcAllStrainValueInTwoEllipse(_handle, pImage, imageSize, measureROI1, measureROI2, ref eiResult);
        }

        /// <summary>
        /// Uses the same single-ROI form as the Ei variant, but fills an SweResult through a
        /// different export.
        /// </summary>
        public void CalcAllValueInEllipse(IntPtr pImage, IntSize imageSize, IntRect measureROI, ref SweResult swe)
        {
            EIMeasure_CalcAllValueInEllipse(_handle, pImage, imageSize, measureROI, ref swe);
        }

        public void ReadResource(IntPtr imagePP, int EIdrIndex, out Double dynamicRange)
        {
            EIMeasure_ReadResource(imagePP, EIdrIndex, out dynamicRange);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                var ptr = _handle;
                _handle = IntPtr.Zero;
                EIMeasure_DeleteHandle(ptr);
            }
        }

        /// <summary>
        /// ByValArray places the 256 floats inline, so the native struct holds four bytes of
        /// statistics followed by 1024 bytes of floats.
        /// </summary>
        public struct EiResult
        {
            public byte Mean;
            public byte Max;
            public byte Min;
            public byte StdDev;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256, ArraySubType = UnmanagedType.R4)]
            public float[] ValuePercent;
        }

        //获取剛度值
        public struct SweResult
        {
            /// <summary>
            /// Sequential layout aligns each UInt16 to two bytes. MeanValue sits at offset 0, one
            /// padding byte follows, and MeanValue2 starts at offset 2.
            /// </summary>
            public byte MeanValue;      //平均值(cm/s)
            public UInt16 MeanValue2;  //平均值(kpa)
            public byte MaxValue;      //最大值(cm/s)
            public UInt16 MaxValue2;   //最大值(kpa)
            public byte MinValue;      //最小值(cm/s)
            public UInt16 MinValue2;   //最小值(kpa)
            public byte StdDev;        //标准差(cm/s)
            public UInt16 StdDev2;      //标准差(kpa)
            public byte RlbIndex;      //可靠性指标

            public byte MedValue;       //中位数(cm/s)
            public ushort MedValue2;   //中位数(kpa)


            public byte IQR;		//四分位距*100(cm/s) 
            public ushort IQR2;		//四分位距*100(kpa)
            public float IQR_MED_Ratio1;		//四分位距/中位数(cm/s)
            public float IQR_MED_Ratio2;//四分位距/中位数(kpa)

            /// <summary>
            /// All three arrays are inline with 256 entries each. The marshalled struct therefore
            /// carries 2048 bytes of floats plus 512 bytes of ushorts.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256, ArraySubType = UnmanagedType.R4)]
            public float[] value1Percent;//各个范围的百分比
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256, ArraySubType = UnmanagedType.U2)]
            public ushort[] value2;//各个范围的标识
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256, ArraySubType = UnmanagedType.R4)]
            public float[] PercentOfValue2;//各个范围的百分比
        }
    }
}
