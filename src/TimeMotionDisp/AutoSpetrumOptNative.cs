/*
 * Does the same job as the Windows DLL wrapper, but calls libAlsaren_OKOptimizeLib_Native.so and
 * ties the handle to ImagePPNetCallBack. The constructor creates the handle and then registers a
 * callback that links it to the ImagePP under the OKOptimize_AutoSpetrumIF type, and Dispose
 * undoes both in reverse order. The other members forward to the library with the live handle.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;


namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    public class AutoSpetrumOptNative:IAutoSpetrumOpt, IDisposable
    {
        /// <summary>
        /// Reads and writes the count stored in the native optimizer; nothing is cached here.
        /// </summary>
        public int prf_adj_count
        {
            get { return OKOptimize_AutoSpetrumOptimizorGetPrfAdjCount(_handle); }
            set { OKOptimize_AutoSpetrumOptimizorSetPrfAdjCount(_handle, value); }
        }

        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        private static extern void OKOptimize_AutoSpetrumOptimizorInitParam(IntPtr pHandle);
        
        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        private static extern IntPtr OKOptimize_AutoSpetrumOptimizorCreateHandle(IntPtr pRes);

        /// <summary>
        /// The return value and the fanZhuan flag are marshaled as one-byte booleans instead of the
        /// default four-byte form, so the managed side and the library agree on the size of each
        /// bool.
        /// </summary>
        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool OKOptimize_AutoSpetrumOptimizorDoOptimizor(IntPtr pHandle, UInt32[] inDatas, 
            int fftDianShu, float[] spectPtr, ref float biaoChiWeiZhi, ref float dangQianPrf, ref int datasHangShu, 
            ref float jieZhiPinLv, int datasLieShu, [MarshalAs(UnmanagedType.I1)] bool fanZhuan);


        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        private static extern int OKOptimize_AutoSpetrumOptimizorGetPrfAdjCount(IntPtr pHandle);

        /// <summary>
        /// This return value is also marshaled as a one-byte boolean.
        /// </summary>
        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool OKOptimize_AutoSpetrumOptimizorGetParams(IntPtr pHandle, out SpectrumParmMsg result, int index);

        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        private static extern void OKOptimize_AutoSpetrumOptimizorReleaseHandle(IntPtr pHandle);

        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        private static extern void OKOptimize_AutoSpetrumOptimizorSetPrfAdjCount(IntPtr pHandle, int NumOfTimes);

        private IntPtr _handle;

        public AutoSpetrumOptNative(ImagePP pRes)
        {
            _handle = OKOptimize_AutoSpetrumOptimizorCreateHandle(pRes.Handle);
            // Registration runs after the handle exists, because the handle is the key for the
            // callback entry.
            ImagePPNetCallBack.RegisterCallback(_handle, pRes, ImagePPNetCallBack.NativeAlgType.OKOptimize_AutoSpetrumIF);
        }

        /// <summary>
        /// The four ref values can be overwritten by the library and read back by the caller after
        /// the call.
        /// </summary>
        public bool AutoProcessSpetrumScale(uint[] datasPtr, ref float noiseThresh,
            int numOfBins, float[] speedArray, ref float baseLine, ref float currentPrf, ref int imgHeight,
            ref float cutOffFreq, int nLength, bool isInvert)
        {
            return OKOptimize_AutoSpetrumOptimizorDoOptimizor(_handle, datasPtr, numOfBins, speedArray, ref baseLine, ref currentPrf, 
                ref imgHeight, ref cutOffFreq, nLength, isInvert);
        }

        public void AutoSpetrumOptImplInit()
        {
            OKOptimize_AutoSpetrumOptimizorInitParam(_handle);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                // The callback is unregistered while the handle is still valid and before it is
                // released, so no registered entry is left pointing at a freed handle; zeroing
                // afterwards turns a second Dispose into a no-op.
                ImagePPNetCallBack.UnRegisterCallback(_handle, ImagePPNetCallBack.NativeAlgType.OKOptimize_AutoSpetrumIF);
                OKOptimize_AutoSpetrumOptimizorReleaseHandle(_handle);
                _handle = IntPtr.Zero;
            }
        }

        public SpectrumParmMsg GetWhy(int index)
        {
            // Only indexes 0 to 3 are passed on; anything else throws first.
            if (index < 0 || index > 3)
            {
                throw new ArgumentOutOfRangeException("index", string.Format("Index {0} out of range 3", index));
            }
            SpectrumParmMsg re;
            OKOptimize_AutoSpetrumOptimizorGetParams(_handle, out re, index);
            return re;
        }

    }
}
