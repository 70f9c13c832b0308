/*
 * Wraps a native auto gray-scale optimizer behind IAutoGrayScaleOptimizor in two classes whose
 * code differs only in the library they bind to: OKOptimizeLib.dll or
 * libAlsaren_OKOptimizeLib_Native.so. Each constructor creates a native handle from the ImagePP's
 * handle and registers it with ImagePPNetCallBack. Every public method then forwards its
 * arguments, prefixed by that handle, to the matching native export. Dispose unregisters the
 * handle and releases it, after which _handle is IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// Windows用実装
    /// </summary>
    public class AutoGrayScaleOptimizor : IAutoGrayScaleOptimizor
    {
        #region ctr/dtr
        /// <summary>
        /// The native handle is created from imagePP.Handle, then registered together with imagePP
        /// under NativeAlgType.OKOptimize_AutoGrayScale; Dispose removes the registration using the
        /// same type.
        /// </summary>
        public AutoGrayScaleOptimizor(ImagePP imagePP)
        {
            this._handle = OKOptimize_AutoGrayScaleOptimizorCreateHandle(imagePP.Handle);
            ImagePPNetCallBack.RegisterCallback(this._handle, imagePP, ImagePPNetCallBack.NativeAlgType.OKOptimize_AutoGrayScale);
        }
        #endregion

        /// <summary>
        /// Native optimizer instance owned by this object; nonzero from construction until Dispose
        /// sets it to IntPtr.Zero.
        /// </summary>
        private IntPtr _handle;

        /// <summary>
        /// Every DllImport in this class names this library, so the runtime resolves all of these
        /// exports from the same binary on first call.
        /// </summary>
        const string dll = "OKOptimizeLib.dll";

        [DllImport(dll)]
        private static extern IntPtr OKOptimize_AutoGrayScaleOptimizorCreateHandle(IntPtr pRes);
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorInitial(IntPtr handle, string algtype);
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorReadImagePP(IntPtr handle);

        public void Initial(string optType)
        {
            OKOptimize_AutoGrayScaleOptimizorInitial(this._handle, optType);
        }

        public void ReadImagePP()
        {
            OKOptimize_AutoGrayScaleOptimizorReadImagePP(this._handle);
        }
        [DllImport(dll)]
        private static extern bool OKOptimize_AutoGrayScaleOptimizorUpdateLevel(IntPtr handle, int level);
        /// <summary>
        /// The native export returns a bool, which this wrapper discards; UpdateLevel itself
        /// returns void.
        /// </summary>
        public void UpdateLevel(int atoLevel)
        {
            OKOptimize_AutoGrayScaleOptimizorUpdateLevel(this._handle, atoLevel);
        }
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorApplyPrevMinMax(IntPtr handle, byte[] inputLUT, int inputLUTLength, byte[] outputLUT, int outputLUTLength, int RightEndpoint, int LeftEndpoint);
        /// <summary>
        /// Arguments are remapped: colorTableLengthTissue becomes inputLUTLength and i becomes
        /// outputLUTLength, and the endpoints are passed right first, then left. The byte arrays
        /// are blittable, so the marshaller pins them and passes pointers to the caller's own
        /// arrays.
        /// </summary>
        public void ApplyPrevMinMax(byte[] tmpMap, int colorTableLengthTissue, byte[] outMap, int i, int rightEndPoint, int leftEndPoint)
        {
            OKOptimize_AutoGrayScaleOptimizorApplyPrevMinMax(this._handle, tmpMap, colorTableLengthTissue, outMap, i, rightEndPoint, leftEndPoint);
        }
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorProcess(IntPtr handle, IntPtr inputFrame, byte[] inputLUT, int inputLUTlength, byte[] outputLUT, int outputLUTlength, ref ImagelutProxyImpl.ProcessParam par);
        /// <summary>
        /// Uses the same remapping as ApplyPrevMinMax, with inputImage passed through as a raw
        /// frame pointer and par handed to native code by reference.
        /// </summary>
        public void Process(IntPtr inputImage, byte[] tmpMap, int colorTableLengthTissue, byte[] outMap, int i, ImagelutProxyImpl.ProcessParam par)
        {
            OKOptimize_AutoGrayScaleOptimizorProcess(this._handle, inputImage, tmpMap, colorTableLengthTissue, outMap, i, ref par);
        }
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorRelease(IntPtr handle);

        /// <summary>
        /// The handle is copied and _handle zeroed before any native call, so a repeated Dispose
        /// finds IntPtr.Zero and does nothing. Unregistering comes before release so that
        /// ImagePPNetCallBack drops the handle before the native object is freed.
        /// </summary>
        public void Dispose()
        {
            if (this._handle != IntPtr.Zero)
            {
                IntPtr handle = _handle;
                _handle = IntPtr.Zero;
                ImagePPNetCallBack.UnRegisterCallback(handle, ImagePPNetCallBack.NativeAlgType.OKOptimize_AutoGrayScale);
                OKOptimize_AutoGrayScaleOptimizorRelease(handle);
            }
        }
    }

    /// <summary>
    /// Unix用実装
    /// </summary>
    public class AutoGrayScaleOptimizorNative : IAutoGrayScaleOptimizor
    {
        #region ctr/dtr
        /// <summary>
        /// Same construction as AutoGrayScaleOptimizor, but bound to the shared-object build of the
        /// library.
        /// </summary>
        public AutoGrayScaleOptimizorNative(ImagePP imagePP)
        {
            this._handle = OKOptimize_AutoGrayScaleOptimizorCreateHandle(imagePP.Handle);
            ImagePPNetCallBack.RegisterCallback(this._handle, imagePP, ImagePPNetCallBack.NativeAlgType.OKOptimize_AutoGrayScale);
        }
        #endregion

        private IntPtr _handle;

        /// <summary>
        /// Shared-object name; apart from this constant, the class body mirrors
        /// AutoGrayScaleOptimizor line for line.
        /// </summary>
        const string dll = "libAlsaren_OKOptimizeLib_Native.so";

        [DllImport(dll)]
        private static extern IntPtr OKOptimize_AutoGrayScaleOptimizorCreateHandle(IntPtr pRes);
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorInitial(IntPtr handle, string algtype);
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorReadImagePP(IntPtr handle);
 
        public void Initial(string optType)
        {
            OKOptimize_AutoGrayScaleOptimizorInitial(this._handle, optType);
        }

        public void ReadImagePP()
        {
            OKOptimize_AutoGrayScaleOptimizorReadImagePP(this._handle);
        }
        [DllImport(dll)]
        private static extern bool OKOptimize_AutoGrayScaleOptimizorUpdateLevel(IntPtr handle, int level);
        /// <summary>
        /// As in the other class, the native bool result is discarded.
        /// </summary>
        public void UpdateLevel(int atoLevel)
        {
            OKOptimize_AutoGrayScaleOptimizorUpdateLevel(this._handle, atoLevel);
        }
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorApplyPrevMinMax(IntPtr handle, byte[] inputLUT, int inputLUTLength, byte[] outputLUT, int outputLUTLength, int RightEndpoint, int LeftEndpoint);
        public void ApplyPrevMinMax(byte[] tmpMap, int colorTableLengthTissue, byte[] outMap, int i, int rightEndPoint, int leftEndPoint)
        {
            OKOptimize_AutoGrayScaleOptimizorApplyPrevMinMax(this._handle, tmpMap, colorTableLengthTissue, outMap, i, rightEndPoint, leftEndPoint);
        }
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorProcess(IntPtr handle, IntPtr inputFrame, byte[] inputLUT, int inputLUTlength, byte[] outputLUT, int outputLUTlength, ref ImagelutProxyImpl.ProcessParam par);
        public void Process(IntPtr inputImage, byte[] tmpMap, int colorTableLengthTissue, byte[] outMap, int i, ImagelutProxyImpl.ProcessParam par)
        {
            OKOptimize_AutoGrayScaleOptimizorProcess(this._handle, inputImage, tmpMap, colorTableLengthTissue, outMap, i, ref par);
        }
        [DllImport(dll)]
        private static extern void OKOptimize_AutoGrayScaleOptimizorRelease(IntPtr handle);

        /// <summary>
        /// Same ordering as AutoGrayScaleOptimizor.Dispose: zero the field first, then unregister,
        /// then release the copied handle.
        /// </summary>
        public void Dispose()
        {
            if (this._handle != IntPtr.Zero)
            {
                IntPtr handle = _handle;
                _handle = IntPtr.Zero;
                ImagePPNetCallBack.UnRegisterCallback(handle, ImagePPNetCallBack.NativeAlgType.OKOptimize_AutoGrayScale);
                OKOptimize_AutoGrayScaleOptimizorRelease(handle);
            }
        }
    }
}
