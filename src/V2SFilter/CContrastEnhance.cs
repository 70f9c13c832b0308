/*
 * Wraps a native contrast-enhancement engine that is addressed through one opaque handle, and adds
 * two tile filters that run parts of it on a strided buffer. The flag set at construction picks,
 * for every call, between two P/Invoke classes that declare the same entry points: one bound to a
 * Windows DLL and one to a shared object. Integer indices come back by reference from Sync1 and
 * Sync2 and are passed by value to MaskProcess1 and Process2. The raw-data properties fetch the
 * engine's buffer pointers from the native side on every read. The filters copy a strided region
 * of the difference buffer into a contiguous scratch tile, run the native step on it in place, and
 * copy the tile back.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.V2SFilter
{
    public class CContrastEnhance
    {
        /// <summary>
        /// Native engine handle that every call forwards as its first argument; this class neither
        /// creates nor releases it.
        /// </summary>
        private IntPtr _handle;
        /// <summary>
        /// Read once in the constructor, so every call on this instance takes the same branch for
        /// its whole lifetime.
        /// </summary>
        private bool _win;
        public CContrastEnhance(IntPtr handle)
        {
            _handle = handle;
            _win = ServiceManager.Os.IsWin();
        }

        /// <summary>
        /// The three ref ints are marshalled as pointers that the native side writes through. Their
        /// order (start, end, max) matches the start_ind, end_ind and max_ind parameters of
        /// MaskProcess1 and of the AsyncMaskProcess1 constructor.
        /// </summary>
        public void Sync1(int width, int height, IntPtr inputImage,
            ref int start_ind1, ref int end_ind1, ref int max_ind1)
        {
            if (_win) {
                Win.PIA_Contrast_Sync1(_handle, width, height, inputImage, ref start_ind1, ref end_ind1, ref max_ind1);
            } else {
                Other.PIA_Contrast_Sync1(_handle, width, height, inputImage, ref start_ind1, ref end_ind1, ref max_ind1);
            }
        }
        
        /// <summary>
        /// Returns three indices by reference, in the same order that Process2 takes them by value,
        /// so the outputs can be passed straight through.
        /// </summary>
        public void Sync2(int width, int height, IntPtr inputImage, ref int max_ind2, ref int start_ind2, ref int max_ind34)
        {
            if (_win) {
                Win.PIA_Contrast_Sync2(_handle, width, height, inputImage, ref max_ind2, ref start_ind2, ref max_ind34);
            } else {
                Other.PIA_Contrast_Sync2(_handle, width, height, inputImage, ref max_ind2, ref start_ind2, ref max_ind34);
            }
        }
        
        /// <summary>
        /// sizeOffset defaults to 0 and is forwarded unchanged.
        /// </summary>
        public void Process2(int width, int height, IntPtr inputImage,
            int max_ind2, int start_ind2, int max_ind34, int sizeOffset = 0)
        {
            if (_win) {
                Win.PIA_Contrast_Process2(_handle, width, height, inputImage, max_ind2, start_ind2, max_ind34, sizeOffset);
            } else {
                Other.PIA_Contrast_Process2(_handle, width, height, inputImage, max_ind2, start_ind2, max_ind34, sizeOffset);
            }
        }

        public void Normalization(int width, int height)
        {
            if (_win) {
                Win.PIA_Contrast_Normalization(_handle, width, height);
            } else {
                Other.PIA_Contrast_Normalization(_handle, width, height);
            }
        }
        
        public void Sync3(int width, int height, IntPtr outputImage)
        {
            if (_win) {
                Win.PIA_Contrast_Sync3(_handle, width, height, outputImage);
            } else {
                Other.PIA_Contrast_Sync3(_handle, width, height, outputImage);
            }
        }

        /// <summary>
        /// Forwards the dimensions to the native side under this handle.
        /// </summary>
        public void EnsureBuffer(int w, int h)
        {
            if (_win) {
                Win.PIA_Contrast_EnsureBuffer(_handle, w, h);
            } else {
                Other.PIA_Contrast_EnsureBuffer(_handle, w, h);
            }
        }

        /// <summary>
        /// Returns the native integer unchanged; no mapping or range check is applied on the
        /// managed side.
        /// </summary>
        public int ParamLevel()
        {
            if (_win) {
                return Win.PIA_Contrast_ParamLevel(_handle);
            } else {
                return Other.PIA_Contrast_ParamLevel(_handle);
            }
        }

        /// <summary>
        /// difOutput, inputImage and output are raw pointers passed as given; the caller owns their
        /// memory and must keep it valid for the call's duration.
        /// </summary>
        public void MaskProcess1(IntPtr difOutput, IntPtr inputImage, int width, int height, int start_ind, int end_ind,
            int max_ind, IntPtr output)
        {
            if (_win) {
                Win.PIA_Contrast_MaskProcess1(_handle, difOutput, inputImage, width, height, start_ind, end_ind, max_ind, output);
            } else {
                Other.PIA_Contrast_MaskProcess1(_handle, difOutput, inputImage, width, height, start_ind, end_ind, max_ind, output);
            }
        }

        /// <summary>
        /// Takes no indices. The two destination pointers are forwarded alongside the difference
        /// and input buffers.
        /// </summary>
        public void EdgeMask(IntPtr difOutput, IntPtr inputImage, int width, int height, IntPtr pDst, IntPtr pDst340)
        {
            if (_win) {
                Win.PIA_Contrast_EdgeMask(_handle, difOutput, inputImage, width, height, pDst, pDst340);
            } else {
                Other.PIA_Contrast_EdgeMask(_handle, difOutput, inputImage, width, height, pDst, pDst340);
            }
        }

        /// <summary>
        /// Crosses the native boundary as its underlying int, so these numeric values select the
        /// buffer that GetRawData returns. Renumbering a member changes which pointer comes back.
        /// </summary>
        internal enum RawData
        {
            DifOutput = 0,
            Output = 1,
            Dst = 2,
            Dst340 = 3
        }

        /// <summary>
        /// Each read makes a fresh native call rather than returning a cached pointer. Callers that
        /// use the pointer several times should read it once, as the filters below do.
        /// </summary>
        public IntPtr _pDifOutput => _win ? Win.PIA_Contrast_GetRawData(_handle, RawData.DifOutput) : Other.PIA_Contrast_GetRawData(_handle, RawData.DifOutput);
        public IntPtr _pOutput => _win ? Win.PIA_Contrast_GetRawData(_handle, RawData.Output) : Other.PIA_Contrast_GetRawData(_handle, RawData.Output);
        public IntPtr _pDst => _win ? Win.PIA_Contrast_GetRawData(_handle, RawData.Dst) : Other.PIA_Contrast_GetRawData(_handle, RawData.Dst); 
        public IntPtr _pDst340 => _win ? Win.PIA_Contrast_GetRawData(_handle, RawData.Dst340) : Other.PIA_Contrast_GetRawData(_handle, RawData.Dst340);

        /// <summary>
        /// Its entry points and signatures must stay identical to Other's. .NET binds a DllImport
        /// library on the first call, so only the class for the current OS ever needs its library
        /// present.
        /// </summary>
        private class Win
        {
            private const String LibName = "ImageProcessAlgWrapLib.dll";

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Sync1")]
            internal static extern void PIA_Contrast_Sync1(IntPtr pHandle, int width, int height, IntPtr inputImage,
                ref int start_ind1, ref int end_ind1, ref int max_ind1);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Sync2")]
            internal static extern void PIA_Contrast_Sync2(IntPtr pHandle, int width, int height, IntPtr inputImage,
                ref int max_ind2, ref int start_ind2, ref int max_ind34);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Process2")]
            internal static extern void PIA_Contrast_Process2(IntPtr pHandle, int width, int height, IntPtr inputImage,
                int max_ind2, int start_ind2, int max_ind34, int sizeOffset);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Normalization")]
            internal static extern void PIA_Contrast_Normalization(IntPtr pHandle, int width, int height);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Sync3")]
            internal static extern void PIA_Contrast_Sync3(IntPtr pHandle, int width, int height, IntPtr outputImage);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_EnsureBuffer")]
            internal static extern void PIA_Contrast_EnsureBuffer(IntPtr pHandle, int w, int h);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_ParamLevel")]
            internal static extern int PIA_Contrast_ParamLevel(IntPtr pHandle);
            
            [DllImport(LibName, EntryPoint = "PIA_Contrast_MaskProcess1")]
            internal static extern void PIA_Contrast_MaskProcess1(IntPtr pHandle,  IntPtr difOutput, IntPtr inputImage, int width,
                int height, int start_ind, int end_ind, int max_ind,  IntPtr output);
            
            [DllImport(LibName, EntryPoint = "PIA_Contrast_EdgeMask")]
            internal static extern void PIA_Contrast_EdgeMask(IntPtr pHandle,  IntPtr difOutput, IntPtr inputImage, int width,
                int height, IntPtr pDst, IntPtr pDst340);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_GetRawData")]
            internal static extern IntPtr PIA_Contrast_GetRawData(IntPtr pHandle, RawData rawData);
        }

        /// <summary>
        /// Mirrors Win entry for entry but names the shared-object library. Any new native function
        /// must be declared in both classes.
        /// </summary>
        private class Other
        {
            private const String LibName = "libAlsaren_ImageProcessAlgWrapLib_Native.so";

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Sync1")]
            internal static extern void PIA_Contrast_Sync1(IntPtr pHandle, int width, int height, IntPtr inputImage,
                ref int start_ind1, ref int end_ind1, ref int max_ind1);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Sync2")]
            internal static extern void PIA_Contrast_Sync2(IntPtr pHandle, int width, int height, IntPtr inputImage,
                ref int max_ind2, ref int start_ind2, ref int max_ind34);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Process2")]
            internal static extern void PIA_Contrast_Process2(IntPtr pHandle, int width, int height, IntPtr inputImage,
                int max_ind2, int start_ind2, int max_ind34, int sizeOffset);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Normalization")]
            internal static extern void PIA_Contrast_Normalization(IntPtr pHandle, int width, int height);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_Sync3")]
            internal static extern void PIA_Contrast_Sync3(IntPtr pHandle, int width, int height, IntPtr outputImage);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_EnsureBuffer")]
            internal static extern void PIA_Contrast_EnsureBuffer(IntPtr pHandle, int w, int h);

            [DllImport(LibName, EntryPoint = "PIA_Contrast_ParamLevel")]
            internal static extern int PIA_Contrast_ParamLevel(IntPtr pHandle);
            
            [DllImport(LibName, EntryPoint = "PIA_Contrast_MaskProcess1")]
            internal static extern void PIA_Contrast_MaskProcess1(IntPtr pHandle,  IntPtr difOutput, IntPtr inputImage, int width,
                int height, int start_ind, int end_ind, int max_ind,  IntPtr output);
            
            [DllImport(LibName, EntryPoint = "PIA_Contrast_EdgeMask")]
            internal static extern void PIA_Contrast_EdgeMask(IntPtr pHandle,  IntPtr difOutput, IntPtr inputImage, int width,
                int height, IntPtr pDst, IntPtr pDst340);
            
            [DllImport(LibName, EntryPoint = "PIA_Contrast_GetRawData")]
            internal static extern IntPtr PIA_Contrast_GetRawData(IntPtr pHandle, RawData rawData);
        }
    }

    /// <summary>
    /// Filter step that runs MaskProcess1 on one tile of the engine's difference buffer. The
    /// indices and the destination pointer are fixed at construction; the tile arrives through
    /// Execute.
    /// </summary>
    public class AsyncMaskProcess1 : Common.FilterProxy
    {
        private int _start_ind1;
        private int _end_ind1;
        private int _max_ind1;
        private int _x;
        private int _vectorIncrement;
        private CContrastEnhance _pFilter;
        /// <summary>
        /// Destination handed to the native MaskProcess1 call. It is separate from the pOut scratch
        /// tile that Execute receives.
        /// </summary>
        private IntPtr _pOut;

        public AsyncMaskProcess1(CContrastEnhance pFilter, int start_ind1, int end_ind1, int max_ind1, int x, int vectorIncrement, IntPtr pOut)
        {
            _pFilter = pFilter;
            _pOut = pOut;
            _start_ind1 = start_ind1;
            _end_ind1 = end_ind1;
            _max_ind1 = max_ind1;
            _x = x;
            _vectorIncrement = vectorIncrement;
        }
        
        /// <summary>
        /// Treats pOut as a contiguous w-by-h scratch tile. It moves the tile's rows between pOut
        /// and the difference buffer, runs the native step on pOut, then moves the rows in the
        /// opposite direction. It returns true once both loops finish.
        /// </summary>
        public override bool Execute(IntPtr pOut, IntPtr pIn, int outputSize, int w, int h)
        {
            // Read once so that both copy loops and the native call see the same buffer pointer.
            var diff = _pFilter._pDifOutput;
            for (int y = 0; y < h; y++)
            {
                // Tile row y sits at offset y*w, and its counterpart in the difference buffer sits
                // at y*_vectorIncrement + _x. For example, w=64, _vectorIncrement=512, _x=128 and
                // y=2 give a tile offset of 128 and a buffer offset of 1152.
                DataManager.Memory.NativeMemory.Copy(pOut + y * w, diff + (y * _vectorIncrement + _x), w);
            }
            // pOut is passed as the difOutput argument, so the native step works on the tile
            // rather than on the full buffer.
            _pFilter.MaskProcess1(pOut, pIn, w, h, _start_ind1, _end_ind1, _max_ind1, _pOut);
            for (int y = 0; y < h; y++)
            {
                // Same offsets as the first loop with source and destination swapped, so the rows
                // move back in the direction opposite to the first loop.
                DataManager.Memory.NativeMemory.Copy(diff + (y * _vectorIncrement + _x), pOut + y * w, w);
            }

            return true;
        }
    }

    /// <summary>
    /// Same tile scheme as AsyncMaskProcess1, but the native step is EdgeMask and the fixed
    /// arguments are its two destination pointers.
    /// </summary>
    public class AsyncEdgeMask : Common.FilterProxy
    {
        private int _x;
        private int _vectorIncrement;
        private IntPtr _pDst;
        private IntPtr _pDst340;
        private CContrastEnhance _pFilter;

        public AsyncEdgeMask(CContrastEnhance pFilter, int x, int vectorIncrement, IntPtr pDst, IntPtr pDst340)
        {
            _pFilter = pFilter;
            _pDst = pDst;
            _pDst340 = pDst340;
            _x = x;
            _vectorIncrement = vectorIncrement;
        }
        
        public override bool Execute(IntPtr pOut, IntPtr pIn, int outputSize, int w, int h)
        {
            var diff = _pFilter._pDifOutput;
            for (int y = 0; y < h; y++)
            {
                // Without parentheses this adds y*_vectorIncrement and then _x to the pointer,
                // which gives the same offset as the bracketed form in AsyncMaskProcess1.
                DataManager.Memory.NativeMemory.Copy(pOut + y * w, diff + y * _vectorIncrement + _x, w);
            }
            // The scratch tile again stands in for the difference buffer, and the rows go back
            // afterwards through the same offsets.
            _pFilter.EdgeMask(pOut, pIn, w, h, _pDst, _pDst340);
            for (int y = 0; y < h; y++)
            {
                DataManager.Memory.NativeMemory.Copy(diff + y * _vectorIncrement + _x, pOut + y * w, w);
            }

            return true;
        }
    }
}
