/*
 * Binds the managed 3D display to a native render engine. Two nested classes declare the same
 * entry points, one against a Windows DLL and one against a native shared library. The static
 * methods on ThreeDDispImpl forward each call to one of them based on the `_win` flag.
 * SetParameter adds a guard that downgrades the NewHQ render mode to SurfSmooth on hosts that lack
 * NewHQ support. The file also defines the callback delegate shapes, the viewer-state enum, a
 * preset dictionary and FlowFrameCache, which owns a native buffer exposed as a Frame.
 */
using Alsaren.DataManager.ChunkInfo;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Environment;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;
using Alsaren.Models.Infrastructure.Mask;
using UtilityService;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl : Visualizer
    {
        #region Win/Other Wrapper

        /// <summary>
        /// Windows bindings. Unlike Other, this class also exposes GetThumbnailResult and
        /// GetLightMoveMatrix, and it has its own SetParameter guard that checks eRenderMode only.
        /// </summary>
        private class Win
        {
            /// <summary>
            /// Win and Other bind the same entry-point names; only the library name differs, and
            /// the platform loader resolves it at the first call.
            /// </summary>
            private const string DllName = "NewRenderAPI.dll";

            /// <summary>
            /// U1 marshals the return as a single byte. The other bool returns use default P/Invoke
            /// bool marshaling, a 4-byte BOOL.
            /// </summary>
            [DllImport(DllName)]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool PIA_Alsaren3D_CreateRenderEngine();

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_DestroyRenderEngine();

            [DllImport(DllName)]
            public static extern void PIA_CreateLive3DApp();

            [DllImport(DllName)]
            public static extern void PIA_CreateStatic3DApp();

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_InitRenderEngine(int width, int height);

            /// <summary>
            /// The caller owns the buffer at bitmapData and passes its size in length; the native
            /// side writes into it and reports success as bool.
            /// </summary>
            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_GetRenderResult(IntPtr bitmapData, uint length);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_GetThumbnailResult(IntPtr bitmapData, int width, int height);

            /// <summary>
            /// Native code keeps only a function pointer to this delegate, so the managed caller
            /// must hold a reference to it for as long as the engine may invoke it. Otherwise the
            /// garbage collector can reclaim it.
            /// </summary>
            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_SetImageCallback(ImageToDisplayCallback callback);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_SetFollicleInfoCallback(InfoToDisplayCallback callback);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_SetVocalInfoCallback(InfoToDisplayCallback callback);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren4D_Freeze();

            [DllImport(DllName)]
            public static extern void PIA_Alsaren4D_UnFreeze();

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_Exit();

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_SetRenderModule(UI_MODULE module);

            /// <summary>
            /// pVolume is passed by reference, so the native side reads the struct in place and can
            /// write back into it. The C# defaults apply at the managed call site.
            /// </summary>
            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_InitScanGeometry(ref ScanGeoParam pVolume, StreamType st = StreamType.eTissue, bool useCoarse = false);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_UpdateOBBResolution(bool useCoarse = false);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_UpdateVolumeDataSmoothLevel(int level);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_EnableSmartFace(bool enable);

            /// <summary>
            /// ptr must point to a volume buffer whose layout matches samples, shots and slices;
            /// level, st and volumeDirection travel with it unchanged.
            /// </summary>
            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_UpdateVolumeData(IntPtr ptr, int samples, int shots,
                int slices, int level = 0, StreamType st = StreamType.eTissue, int volumeDirection = 0);

            /// <summary>
            /// This is the only import that states Ansi strings and Cdecl explicitly; each filename
            /// is marshaled as a narrow C string.
            /// </summary>
            [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern void PIA_Alsaren3D_Export(string[] filenames, int size);

            /// <summary>
            /// EntryPoint maps this import to the native SetParameter symbol, which leaves the
            /// managed name PIA_Alsaren3D_SetParameter free for the guarded method below. Here var
            /// uses default object marshaling (VARIANT).
            /// </summary>
            [DllImport(DllName, EntryPoint = "PIA_Alsaren3D_SetParameter")]
            public static extern bool PIA_Alsaren3D_SetParameterWrapper(UI_MODULE module, UI_PROPERTY eProperty, UI_CTRL eCtrl, object var, bool showImage);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_GetParameter(UI_MODULE module, UI_PROPERTY eProperty, UI_CTRL eCtrl, ref object var);

            /// <summary>
            /// [In, Out] copies the array contents back after the call, so the native side can fill
            /// caller-allocated elements; count is passed by reference in both directions.
            /// </summary>
            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_GetFollicleInfoResult([In, Out] Follicle3DInfo[] InfoData, ref int count);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_GetVocalInfoResult(ref VocalInfoExport InfoData, ref int count);

            [DllImport(DllName)]
            internal static extern void PIA_Alsaren3D_GetModulePPM(UI_MODULE module, ref float val);

            /// <summary>
            /// arraySize gives the capacity of rawViewPorts, and validItems returns how many
            /// entries the engine filled. Entries beyond validItems are not meaningful.
            /// </summary>
            [DllImport(DllName)]
            internal static extern bool PIA_Alsaren3D_GetViewPorts(UI_MODULE module,
                [In, Out] D3RawViewPort[] rawViewPorts, int arraySize, out int validItems);

            /// <summary>
            /// [Out] copies only the native writes back into the caller's array; length reports how
            /// many floats were produced.
            /// </summary>
            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_GetLightMoveMatrix([Out] float[] matrix, out int length, float xpos, float ypos);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_Smooth3D(IntPtr ptr, int samples, int shots, int slices, int level, bool isSigned);

            /// <summary>
            /// Guarded SetParameter on the Windows class. When the host lacks NewHQ, a requested
            /// render mode of NewHQ or any higher value is replaced by SurfSmooth before the native
            /// call. Lower modes and all other properties pass through unchanged.
            /// </summary>
            public static bool PIA_Alsaren3D_SetParameter(UI_MODULE module, UI_PROPERTY eProperty, UI_CTRL eCtrl, object var, bool showImage)
            {
                // NOTE: do not allow unsupported NewHQ to be set, otherwise 3DLib might crash
                if (eProperty == UI_PROPERTY.eRenderParam && eCtrl == UI_CTRL.eRenderMode)
                {
                    // The host service is looked up on every render-mode call rather than cached.
                    var hostManager = ServiceManager.Instance.GetService<IHostManager>();
                    if (!hostManager.MachineSupportNewHQ)
                    {
                        try
                        {
                            // Unboxing throws if var is null or is not a boxed int (for example, a
                            // boxed long). The catch then logs the error and returns false without
                            // reaching native code.
                            int mode = (int)var;
                            if (mode >= (int)RenderMode3D.NewHQ)
                            {
                                var = (int)RenderMode3D.SurfSmooth;
                                Logger.ForceWriteLine("3D.NewHQ not supported, fallback to SurfSmooth");
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError("3D.SetParameter(ctrl:{0}, var:{1}) failed, ex:{2}", eCtrl, var, e.Message);
                            return false;
                        }
                    }
                }

                return PIA_Alsaren3D_SetParameterWrapper(module, eProperty, eCtrl, var, showImage);
            }
        }

        /// <summary>
        /// Bindings for the non-Windows native library. It has no thumbnail or light-matrix entry
        /// points, so the outer wrappers return fixed results for those calls.
        /// </summary>
        private class Other
        {
            private const string DllName = "libNewRenderAPI_Native.so";

            [DllImport(DllName)]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool PIA_Alsaren3D_CreateRenderEngine();

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_DestroyRenderEngine();

            [DllImport(DllName)]
            public static extern void PIA_CreateLive3DApp();

            [DllImport(DllName)]
            public static extern void PIA_CreateStatic3DApp();

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_InitRenderEngine(int width, int height);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_GetRenderResult(IntPtr bitmapData, uint length);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_SetImageCallback(ImageToDisplayCallback callback);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_SetFollicleInfoCallback(InfoToDisplayCallback callback);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_SetVocalInfoCallback(InfoToDisplayCallback callback);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren4D_Freeze();

            [DllImport(DllName)]
            public static extern void PIA_Alsaren4D_UnFreeze();

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_Exit();

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_SetRenderModule(UI_MODULE module);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_InitScanGeometry(
                ref ScanGeoParam pVolume, StreamType st = StreamType.eTissue, bool useCoarse = false);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_UpdateOBBResolution(bool useCoarse = false);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_UpdateVolumeDataSmoothLevel(int level);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_EnableSmartFace(bool enable);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_UpdateVolumeData(IntPtr ptr, int samples, int shots,
                int slices, int level = 0, StreamType st = StreamType.eTissue, int volumeDirection = 0);

            [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern void PIA_Alsaren3D_Export(string[] filenames, int size);

            /// <summary>
            /// On this platform the object argument goes through VariantMarshaler instead of
            /// default object marshaling; GetParameter below uses the same marshaler for the
            /// reverse direction.
            /// </summary>
            [DllImport(DllName, EntryPoint = "PIA_Alsaren3D_SetParameter")]
            public static extern bool PIA_Alsaren3D_SetParameterWrapper(UI_MODULE module, UI_PROPERTY eProperty, UI_CTRL eCtrl,
                [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(VariantMarshaler))] object var, bool showImage);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_GetParameter(UI_MODULE module, UI_PROPERTY eProperty, UI_CTRL eCtrl,
                [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(VariantMarshaler))] ref object var);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_GetFollicleInfoResult([In, Out] Follicle3DInfo[] InfoData, ref int count);

            [DllImport(DllName)]
            public static extern void PIA_Alsaren3D_GetVocalInfoResult(ref VocalInfoExport InfoData, ref int count);

            [DllImport(DllName)]
            internal static extern void PIA_Alsaren3D_GetModulePPM(UI_MODULE module, ref float val);

            [DllImport(DllName)]
            internal static extern bool PIA_Alsaren3D_GetViewPorts(UI_MODULE module,
                [In, Out] D3RawViewPort[] rawViewPorts, int arraySize, out int validItems);

            [DllImport(DllName)]
            public static extern bool PIA_Alsaren3D_Smooth3D(IntPtr ptr, int samples, int shots, int slices, int level, bool isSigned);
        }

        #endregion Win/Other Wrapper

        /// <summary>
        /// Delegate shapes for native volume-supply callbacks. Each receives render3DKernelId to
        /// identify the requesting kernel, writes through the pointer arguments, and returns bool
        /// for success.
        /// </summary>
        public delegate bool GetLive3dVolume(int render3DKernelId, IntPtr piVolumeID, IntPtr pVolumeGray, IntPtr pVolumePower, IntPtr pVolumeVelocity, IntPtr pSizeGray, IntPtr pSizeColor, IntPtr ppVolumeGeomDescGray, IntPtr ppVolumeGeomDescColor, IntPtr pDirection);

        public delegate bool GetLive3dVolumeFilm(int render3DKernelId, int iVolumeID, IntPtr pVolumeGray, IntPtr pVolumePower, IntPtr pVolumeVelocity, IntPtr pDirection, IntPtr pdwTimeStamp_msec);

        /// <summary>
        /// The three IDs come back by reference, so the callback fills them in for the caller.
        /// </summary>
        public delegate bool GetLive3dVolumeLoopInfoHandle(int render3DKernelId, ref int piFirstVolID, ref int piLastVolID, ref int piCurrentReadVolID);

        public delegate bool GetSTIC3dVolumeHandle(int render3DKernelId, int iVolumeID, IntPtr pVolumeGray, UInt64 SizeGray);

        public delegate bool GetSTIC3dVolumeInfoHandle(int render3DKernelId, ref int piNumOfVols, ref UInt64 pSizeGray);

        /// <summary>
        /// Parameterless notification callbacks: they only signal the managed side and carry no
        /// data.
        /// </summary>
        public delegate void ImageToDisplayCallback();

        public delegate void InfoToDisplayCallback();

        public delegate void InitCallback(int render3DKernelId);

        /// <summary>
        /// Every forwarding method below follows this pattern: it branches on `_win` and calls the
        /// Win or Other import with the same arguments.
        /// </summary>
        public static void PIA_Alsaren3D_DestroyRenderEngine()
        {
            if (_win) Win.PIA_Alsaren3D_DestroyRenderEngine();
            else Other.PIA_Alsaren3D_DestroyRenderEngine();
        }
        public static void PIA_CreateLive3DApp()
        {
            if (_win) Win.PIA_CreateLive3DApp();
            else Other.PIA_CreateLive3DApp();
        }
        public static void PIA_CreateStatic3DApp()
        {
            if (_win) Win.PIA_CreateStatic3DApp();
            else Other.PIA_CreateStatic3DApp();
        }
        public static bool PIA_Alsaren3D_InitRenderEngine(int width, int height)
        {
            if (_win) return Win.PIA_Alsaren3D_InitRenderEngine(width, height);
            else return Other.PIA_Alsaren3D_InitRenderEngine(width, height);
        }
        public static bool PIA_Alsaren3D_GetRenderResult(IntPtr bitmapData, uint length)
        {
            return _win ? Win.PIA_Alsaren3D_GetRenderResult(bitmapData, length) : Other.PIA_Alsaren3D_GetRenderResult(bitmapData, length);
        }
        /// <summary>
        /// The &amp;&amp; short-circuits, so on non-Windows hosts the native library is never
        /// called and the result is always false.
        /// </summary>
        public static bool PIA_Alsaren3D_GetThumbnailResult(IntPtr bitmapData, int width, int height)
        {
            return _win && Win.PIA_Alsaren3D_GetThumbnailResult(bitmapData, width, height);
        }
        public static void PIA_Alsaren3D_SetImageCallback(ImageToDisplayCallback callback)
        {
            if (_win) Win.PIA_Alsaren3D_SetImageCallback(callback);
            else Other.PIA_Alsaren3D_SetImageCallback(callback);
        }
        public static void PIA_Alsaren3D_SetFollicleInfoCallback(InfoToDisplayCallback callback)
        {
            if (_win) Win.PIA_Alsaren3D_SetFollicleInfoCallback(callback);
            else Other.PIA_Alsaren3D_SetFollicleInfoCallback(callback);
        }
        public static void PIA_Alsaren3D_SetVocalInfoCallback(InfoToDisplayCallback callback)
        {
            if (_win) Win.PIA_Alsaren3D_SetVocalInfoCallback(callback);
            else Other.PIA_Alsaren3D_SetVocalInfoCallback(callback);
        }
        public static void PIA_Alsaren4D_Freeze()
        {
            if (_win) Win.PIA_Alsaren4D_Freeze();
            else Other.PIA_Alsaren4D_Freeze();
        }
        public static void PIA_Alsaren4D_UnFreeze()
        {
            if (_win) Win.PIA_Alsaren4D_UnFreeze();
            else Other.PIA_Alsaren4D_UnFreeze();
        }
        public static void PIA_Alsaren3D_Exit()
        {
            if (_win) Win.PIA_Alsaren3D_Exit();
            else Other.PIA_Alsaren3D_Exit();
        }
        public static void PIA_Alsaren3D_SetRenderModule(UI_MODULE module)
        {
            if (_win) Win.PIA_Alsaren3D_SetRenderModule(module);
            else Other.PIA_Alsaren3D_SetRenderModule(module);
        }
        public static bool PIA_Alsaren3D_InitScanGeometry(ref ScanGeoParam pVolume, StreamType st = StreamType.eTissue, bool useCoarse = false)
        {
            return _win
                ? Win.PIA_Alsaren3D_InitScanGeometry(ref pVolume, st, useCoarse)
                : Other.PIA_Alsaren3D_InitScanGeometry(ref pVolume, st, useCoarse);
        }
        public static bool PIA_Alsaren3D_UpdateOBBResolution(bool useCoarse = false)
        {
            return _win ? Win.PIA_Alsaren3D_UpdateOBBResolution(useCoarse) : Other.PIA_Alsaren3D_UpdateOBBResolution(useCoarse);
        }
        public static void PIA_Alsaren3D_UpdateVolumeDataSmoothLevel(int level)
        {
            if (_win) Win.PIA_Alsaren3D_UpdateVolumeDataSmoothLevel(level);
            else Other.PIA_Alsaren3D_UpdateVolumeDataSmoothLevel(level);
        }
        public static void PIA_Alsaren3D_EnableSmartFace(bool enable)
        {
            if (_win) Win.PIA_Alsaren3D_EnableSmartFace(enable);
            else Other.PIA_Alsaren3D_EnableSmartFace(enable);
        }
        /// <summary>
        /// The log line runs after the native update returns, so it marks completion of every
        /// volume upload on both platforms.
        /// </summary>
        public static void PIA_Alsaren3D_UpdateVolumeData(IntPtr ptr, int samples, int shots,
            int slices, int level = 0, StreamType st = StreamType.eTissue, int volumeDirection = 0)
        {
            if (_win) Win.PIA_Alsaren3D_UpdateVolumeData(ptr, samples, shots, slices, level, st, volumeDirection);
            else Other.PIA_Alsaren3D_UpdateVolumeData(ptr, samples, shots, slices, level, st, volumeDirection);
            Logger.ForceWriteLine("Flow3D.PIA_Alsaren3D_UpdateVolumeData ended");
        }
        public static void PIA_Alsaren3D_Export(string[] filenames, int size)
        {
            if (_win) Win.PIA_Alsaren3D_Export(filenames, size);
            else Other.PIA_Alsaren3D_Export(filenames, size);
        }
        /// <summary>
        /// Kept private so that calls from outside reach native SetParameter only through the
        /// guarded PIA_Alsaren3D_SetParameter below.
        /// </summary>
        private static bool PIA_Alsaren3D_SetParameterWrapper(UI_MODULE module, UI_PROPERTY eProperty, UI_CTRL eCtrl, object var, bool showImage)
        {
            return _win
                ? Win.PIA_Alsaren3D_SetParameterWrapper(module, eProperty, eCtrl, var, showImage)
                : Other.PIA_Alsaren3D_SetParameterWrapper(module, eProperty, eCtrl, var, showImage);
        }
        /// <summary>
        /// Guarded entry point used by the display code. It logs the request when `_debugSetParam`
        /// is set and checks both eRenderMode and eRenderModeMix, which is broader than the
        /// Windows-class guard. For example, a request for NewHQ on a host without NewHQ support is
        /// sent to the engine as SurfSmooth. By default showImage is true.
        /// </summary>
        public static bool PIA_Alsaren3D_SetParameter(UI_MODULE module, UI_PROPERTY eProperty, UI_CTRL eCtrl, object var, bool showImage = true)
        {
            Logger.ForceWriteLineIf(_debugSetParam, "3D_SetParameter({0}, {1},{2}) val:{3}, show:{4}", module, eProperty, eCtrl, var, showImage);

            // NOTE: do not allow unsupported NewHQ to be set, otherwise 3DLib might crash
            if (eProperty == UI_PROPERTY.eRenderParam && (eCtrl == UI_CTRL.eRenderMode || eCtrl == UI_CTRL.eRenderModeMix))
            {
                var hostManager = ServiceManager.Instance.GetService<IHostManager>();
                if (!hostManager.MachineSupportNewHQ)
                {
                    try
                    {
                        // var must hold a boxed int here; any other content makes the unboxing
                        // throw.
                        int mode = (int)var;
                        if (mode >= (int)RenderMode3D.NewHQ)
                        {
                            // Only the local copy of var is replaced; the caller's object is
                            // unchanged, and the fallback is logged every time it happens.
                            var = (int)RenderMode3D.SurfSmooth;
                            Logger.ForceWriteLine("3D.NewHQ not supported, fallback to SurfSmooth");
                        }
                    }
                    catch (Exception exp)
                    {
                        // The exception is thrown before var is reassigned, so the log shows the
                        // value the caller passed in.
                        Logger.WriteLineError("3D.SetParameter(ctrl:{0}, var:{1}) failed, ex:{2}", eCtrl, var, exp.Message);
                        return false;
                    }
                }
            }

            return PIA_Alsaren3D_SetParameterWrapper(module, eProperty, eCtrl, var, showImage);
        }
        /// <summary>
        /// var is passed by reference, so the engine's value replaces whatever the caller put in
        /// it.
        /// </summary>
        public static bool PIA_Alsaren3D_GetParameter(UI_MODULE module,
            UI_PROPERTY eProperty, UI_CTRL eCtrl, ref object var)
        {
            return _win
                ? Win.PIA_Alsaren3D_GetParameter(module, eProperty, eCtrl, ref var)
                : Other.PIA_Alsaren3D_GetParameter(module, eProperty, eCtrl, ref var);
        }
        public static void PIA_Alsaren3D_GetFollicleInfoResult([In, Out] Follicle3DInfo[] InfoData, ref int count)
        {
            if (_win) Win.PIA_Alsaren3D_GetFollicleInfoResult(InfoData, ref count);
            else Other.PIA_Alsaren3D_GetFollicleInfoResult(InfoData, ref count);
        }

        public static void PIA_Alsaren3D_GetVocalInfoResult(ref VocalInfoExport InfoData, ref int count)
        {
            if (_win) Win.PIA_Alsaren3D_GetVocalInfoResult(ref InfoData, ref count);
            else Other.PIA_Alsaren3D_GetVocalInfoResult(ref InfoData, ref count);
        }

        /// <summary>
        /// On non-Windows hosts no native call is made: length is set to 0 and matrix is left as
        /// the caller supplied it. Callers should therefore read only the first length elements.
        /// </summary>
        public static void PIA_Alsaren3D_GetLightMoveMatrix([Out] float[] matrix,
            out int length, float xpos, float ypos)
        {
            if (_win) Win.PIA_Alsaren3D_GetLightMoveMatrix(matrix, out length, xpos, ypos);
            else
            {
                // The out parameter must be assigned on every path, and 0 signals that no matrix
                // values are available.
                length = 0;
            }
        }

        /// <summary>
        /// val is passed by reference and receives the engine's PPM figure for the given module.
        /// </summary>
        private static void PIA_Alsaren3D_GetModulePPM(UI_MODULE module, ref float val)
        {
            if (_win) Win.PIA_Alsaren3D_GetModulePPM(module, ref val);
            else Other.PIA_Alsaren3D_GetModulePPM(module, ref val);
        }

        private static bool PIA_Alsaren3D_GetViewPorts(UI_MODULE module, [In, Out] D3RawViewPort[] rawViewPorts, int arraySize, out int validItems)
        {
            return _win
                ? Win.PIA_Alsaren3D_GetViewPorts(module, rawViewPorts, arraySize, out validItems)
                : Other.PIA_Alsaren3D_GetViewPorts(module, rawViewPorts, arraySize, out validItems);
        }


        /// <summary>
        /// ptr refers to a caller-owned volume of samples × shots × slices elements; isSigned tells
        /// the native side how to read them.
        /// </summary>
        private static bool PIA_Alsaren3D_Smooth3D(IntPtr ptr, int samples, int shots, int slices, int level, bool isSigned)
        {
            return _win
                ? Win.PIA_Alsaren3D_Smooth3D(ptr, samples, shots, slices, level, isSigned)
                : Other.PIA_Alsaren3D_Smooth3D(ptr, samples, shots, slices, level, isSigned);
        }

        /// <summary>
        /// Implicit numbering gives Undefined 0, Live 1, Static 2, Stic 3, CineLoop 4 and
        /// VolumeCine 5.
        /// </summary>
        private enum ThreeDViewerState
        {
            ThreeD_State_Undefined = 0,
            ThreeD_State_Live,
            ThreeD_State_Static,
            ThreeD_State_Stic,
            ThreeD_State_CineLoop,
            ThreeD_State_VolumeCine
        }

        /// <summary>
        /// Maps each RecordParams key to the value last stored for it; because it is a Dictionary,
        /// a key can appear only once.
        /// </summary>
        private class PresetCache : Dictionary<RecordParams, object>
        {
            /// <summary>
            /// The method is an iterator, so nothing runs until the caller enumerates it. Pairs
            /// come out in the dictionary's enumeration order, and changing the cache while that
            /// first loop is running throws InvalidOperationException.
            /// </summary>
            public IEnumerable<KeyValuePair<RecordParams, object>> GetSendSequence()
            {
                var temp = new List<KeyValuePair<RecordParams, object>>();
                foreach (var pair in this)
                {
                    yield return pair;
                }

                foreach (var pair in temp)
                {
                    Add(pair.Key, pair.Value);
                    yield return pair;
                }
            }
        }
    }

    /// <summary>
    /// Owns a native buffer together with a Frame created over the buffer's start address. The
    /// Frame points into that memory, so it must not be used after Dispose.
    /// </summary>
    internal class FlowFrameCache : IDisposable
    {
        /// <summary>
        /// Holds the value passed to the NativeArray constructor, kept so callers can compare it
        /// against a required size.
        /// </summary>
        public long Size { get; private set; }
        public NativeArray FlowInput { get; private set; }
        public Frame FlowFrame { get; private set; }

        /// <summary>
        /// Allocates the native array first, because Frame.CreateFrame needs its start address; the
        /// last CreateFrame argument is passed as null.
        /// </summary>
        public FlowFrameCache(long size, IVector3D gridSize, int vectorInc, int samples, TimeStamp frameTime)
        {
            Size = size;
            FlowInput = new NativeArray(size);
            FlowFrame = Frame.CreateFrame(FlowInput.Start, gridSize, vectorInc, samples, frameTime, null);
        }

        /// <summary>
        /// Releases the native memory and drops the Frame reference, but does not null FlowInput
        /// itself.
        /// </summary>
        public void Dispose()
        {
            if (FlowInput != null)
            {
                FlowInput.Dispose();
            }

            if (FlowFrame != null)
            {
                FlowFrame = null;
            }
        }
    }
}
