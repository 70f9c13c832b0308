/*
 * Wraps an optimizer handle exported by OKOptimizeLib.dll for automatic spectrum scaling. The
 * constructor creates the handle from an ImagePP's native handle, and every other member forwards
 * to the library with that handle. AutoSpetrumOptImplInit, AutoProcessSpetrumScale, GetWhy and
 * prf_adj_count all need the handle to be live, so they belong between construction and Dispose.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    public class AutoSpetrumOpt:IAutoSpetrumOpt, IDisposable
    {
        /// <summary>
        /// Reads and writes the count inside the native optimizer, so the value is not cached on
        /// the managed side.
        /// </summary>
        public int prf_adj_count
        {
            get { return OKOptimize_AutoSpetrumOptimizorGetPrfAdjCount(_handle); }
            set { OKOptimize_AutoSpetrumOptimizorSetPrfAdjCount(_handle, value); }
        }

        [DllImport("OKOptimizeLib.dll")]
        private static extern void OKOptimize_AutoSpetrumOptimizorInitParam(IntPtr pHandle);
        
        [DllImport("OKOptimizeLib.dll")]
        private static extern IntPtr OKOptimize_AutoSpetrumOptimizorCreateHandle(IntPtr pRes);

        [DllImport("OKOptimizeLib.dll")]
        private static extern bool OKOptimize_AutoSpetrumOptimizorDoOptimizor(IntPtr pHandle, UInt32[] inDatas, 
            int fftDianShu, float[] spectPtr, ref float biaoChiWeiZhi, ref float dangQianPrf, ref int datasHangShu, 
            ref float jieZhiPinLv, int datasLieShu, bool fanZhuan);


        [DllImport("OKOptimizeLib.dll")]
        private static extern int OKOptimize_AutoSpetrumOptimizorGetPrfAdjCount(IntPtr pHandle);

        [DllImport("OKOptimizeLib.dll")]
        private static extern bool OKOptimize_AutoSpetrumOptimizorGetParams(IntPtr pHandle, out SpectrumParmMsg result, int index);

        [DllImport("OKOptimizeLib.dll")]
        private static extern void OKOptimize_AutoSpetrumOptimizorReleaseHandle(IntPtr pHandle);

        [DllImport("OKOptimizeLib.dll")]
        private static extern void OKOptimize_AutoSpetrumOptimizorSetPrfAdjCount(IntPtr pHandle, int NumOfTimes);

        /// <summary>
        /// Native handle owned by this object; IntPtr.Zero after Dispose.
        /// </summary>
        private IntPtr _handle;

        public AutoSpetrumOpt(ImagePP pRes)
        {
            _handle = OKOptimize_AutoSpetrumOptimizorCreateHandle(pRes.Handle);
        }

        /// <summary>
        /// baseLine, currentPrf, imgHeight and cutOffFreq go by reference, so the library can write
        /// new values back into the caller's variables.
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
                // The field is cleared before the release call, so a repeated Dispose finds
                // IntPtr.Zero and does nothing rather than releasing the same handle twice.
                var h = _handle;
                _handle = IntPtr.Zero;
                OKOptimize_AutoSpetrumOptimizorReleaseHandle(h);
            }
        }

        /// <summary>
        /// Only indexes 0 to 3 reach the library; any other value throws before the handle is used.
        /// </summary>
        public SpectrumParmMsg GetWhy(int index)
        {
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
