/*
 * Connects native image-processing libraries to a managed parameter store so that native code can
 * ask for parameter values by section and tag. For one native handle and algorithm type,
 * RegisterCallback builds one callback object for each of nine value kinds. Each object is a small
 * C-style record whose first field points to a one-entry function table holding a managed
 * delegate; the record is pinned and its address goes to the matching native register function.
 * When the native side invokes a callback, the delegate reads the value through the static ImagePP
 * instance and returns the native default if anything throws. Callback objects are kept in static
 * dictionaries keyed by handle, so their delegates and pinned memory stay reachable while native
 * code holds their addresses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.ProcessUnits.DisplayLib;

#pragma warning disable CA1401  // For p/invoke methods: CA1401

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// Static hub shared by every registration; the nested classes hold the per-callback state.
    /// </summary>
    public class ImagePPNetCallBack
    {
        #region Delegate

        /// <summary>
        /// Each signature pairs a section and tag with a default value, and the in-array forms add
        /// a position; these have the same parameter shapes as the RunCBDel delegates in the vtable
        /// classes below.
        /// </summary>
        public delegate int DispatchDelegateInt(string section, string tag, int param);
        public delegate float DispatchDelegateFloat(string section, string tag, float param);
        public delegate double DispatchDelegateDouble(string section, string tag, double param);
        public delegate bool DispatchDelegateBool(string section, string tag, bool param);
        public delegate string DispatchDelegateString(string section, string tag, string param);
        public delegate int DispatchDelegateIntInArray(string section, string tag, int pos, int param);
        public delegate double DispatchDelegateDoubleInArray(string section, string tag, int pos, double param);
        public delegate bool DispatchDelegateBoolInArray(string section, string tag, int pos, bool param);

        #endregion

        #region DllImport

        /// <summary>
        /// Each register entry point receives the native handle, the address of a pinned
        /// CCallbackBase, one of the CALLBACK_GET_VALUE_* kind codes and the NativeAlgType as an
        /// int. FLOW_ALG_LIB and FlowCorrFilterAlgorithm both go through these FlowAlgLib
        /// functions.
        /// </summary>
        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern void FlowAlgLib_RegisterCallback(nint pHandle,
                                                               nint cbPtr,
                                                               int callBackType,
                                                               int NativeAlgType);

        /// <summary>
        /// Unregister functions receive only the handle and algorithm type, with no callback
        /// address or kind code.
        /// </summary>
        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern void FlowAlgLib_UnRegisterCallback(nint pHandle,
                                                                 int NativeAlgType);

        /// <summary>
        /// VSpeckle1Thread, VFusionFilter and SpatialFilter share one wrapper library.
        /// RegisterCallbackPerAlgType and UnRegisterCallback choose among them by NativeAlgType.
        /// </summary>
        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
        private static extern void VSpeckle1Thread_RegisterCallback(nint pHandle,
                                                                    nint cbPtr,
                                                                    int callBackType,
                                                                    int NativeAlgType);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
        private static extern void VSpeckle1Thread_UnRegisterCallback(nint pHandle,
                                                                      int NativeAlgType);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
        private static extern void VFusionFilter_RegisterCallback(nint pHandle,
                                                                  nint cbPtr,
                                                                  int callBackType,
                                                                  int NativeAlgType);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
        private static extern void VFusionFilter_UnRegisterCallback(nint pHandle,
                                                                    int NativeAlgType);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
        private static extern void SpatialFilter_RegisterCallback(nint pHandle,
                                                                  nint cbPtr,
                                                                  int callBackType,
                                                                  int NativeAlgType);

        [DllImport("libAlsaren_ImageProcessAlgWrapLib_Native.so")]
        private static extern void SpatialFilter_UnRegisterCallback(nint pHandle,
                                                                    int NativeAlgType);

        /// <summary>
        /// Both OKOptimize enum values are routed to this library, with the enum value passed along
        /// so the two stay distinguishable.
        /// </summary>
        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        private static extern void OKOptimize_RegisterCallback(nint pHandle,
                                                               nint cbPtr,
                                                               int callBackType,
                                                               int NativeAlgType);

        [DllImport("libAlsaren_OKOptimizeLib_Native.so")]
        private static extern void OKOptimize_UnRegisterCallback(nint pHandle,
                                                                 int NativeAlgType);

        #endregion

        #region const
        /// <summary>
        /// Each value goes both to the native register call and into m_iCallback of the matching
        /// callback record. No constants exist for 8 or 10.
        /// </summary>
        public const int CALLBACK_GET_VALUE_INT = 1;             // Callback for getting parameter values by integer
        public const int CALLBACK_GET_VALUE_BOOL = 2;            // Callback for getting parameter values by bool
        public const int CALLBACK_GET_VALUE_FLOAT = 3;           // Callback for getting parameter values by float
        public const int CALLBACK_GET_VALUE_DOUBLE = 4;          // Callback for getting parameter values by double
        public const int CALLBACK_GET_VALUE_STRING = 5;          // Callback for getting parameter values by string
        public const int CALLBACK_GET_VALUE_INT_IN_ARRAY = 6;    // Callback for getting parameter values by integer in array
        public const int CALLBACK_GET_VALUE_BOOL_IN_ARRAY = 7;   // Callback for getting parameter values by bool in array
        public const int CALLBACK_GET_VALUE_DOUBLE_IN_ARRAY = 9; // Callback for getting parameter values by double in array
        public const int CALLBACK_GET_VALUE_NUMBER_VECTOR = 11;  // Callback for getting parameter values by number vector


        /// <summary>
        /// Codes that arrive as the dataType argument of the number-vector callback; they choose
        /// the element type used to parse the default list and read the values. Any other code
        /// makes GetNumberDataVectorVaule return an empty string.
        /// </summary>
        public const int INT_VECTOR_DATA_TYPE = 1;
        public const int FLOAT_VECTOR_DATA_TYPE = 2;
        public const int DOUBLE_VECTOR_DATA_TYPE = 3;
        #endregion

        #region private function
        /// <summary>
        /// Single parameter source read by every callback of every handle. It is set only while
        /// still null, so later RegisterCallback calls with a different ImagePP keep the first one.
        /// </summary>
        private static ImagePP _imagePtr;
        /// <summary>
        /// One dictionary per callback kind, keyed by native handle. Holding the callback object
        /// here keeps its delegate, vtable buffer and pinned handle alive for as long as native
        /// code may call it. Registering the same handle again replaces the stored object.
        /// </summary>
        private static Dictionary<nint, IDisposable> mIntDisposes = new Dictionary<nint, IDisposable>();
        private static Dictionary<nint, IDisposable> mFloatDisposes = new Dictionary<nint, IDisposable>();
        private static Dictionary<nint, IDisposable> mDoubleDisposes = new Dictionary<nint, IDisposable>();
        private static Dictionary<nint, IDisposable> mBoolDisposes = new Dictionary<nint, IDisposable>();
        private static Dictionary<nint, IDisposable> mStringDisposes = new Dictionary<nint, IDisposable>();
        private static Dictionary<nint, IDisposable> mIntArrayDisposes = new Dictionary<nint, IDisposable>();
        private static Dictionary<nint, IDisposable> mBoolArrayDisposes = new Dictionary<nint, IDisposable>();
        private static Dictionary<nint, IDisposable> mDoubleArrayDisposes = new Dictionary<nint, IDisposable>();
        private static Dictionary<nint, IDisposable> mNumberVectorDisposes = new Dictionary<nint, IDisposable>();
        /// <summary>
        /// Values are passed to the native libraries as ints and also select which library's
        /// register and unregister functions are called.
        /// </summary>
        public enum NativeAlgType
        {
            FLOW_ALG_LIB = 1,
            FlowCorrFilterAlgorithm = 2,
            VSpeckle1ThreadAlg = 3,
            VFusion_Alg = 4,
            SpatialFilter_Alg = 5,
            OKOptimize_AutoSpetrumIF = 6,
            OKOptimize_AutoGrayScale = 7,
        }

        /// <summary>
        /// Must run before native code invokes any callback, because the getters read _imagePtr.
        /// Each RegisterCallbackX constructs its callback object, and construction itself performs
        /// the native registration. Nine kinds are registered in turn.
        /// </summary>
        public static void RegisterCallback(nint pHandle, ImagePP imagePP, NativeAlgType algType)
        {
            // If both _imagePtr and imagePP are null, _imagePtr stays null. The getters then
            // throw, and each OnCallback returns the native default.
            if (_imagePtr == null)
                _imagePtr = imagePP;
            RegisterCallbackInt(pHandle, algType);
            RegisterCallbackFloat(pHandle, algType);
            RegisterCallbackDouble(pHandle, algType);
            RegisterCallbackBool(pHandle, algType);
            RegisterCallbackString(pHandle, algType);
            RegisterCallbackIntInArray(pHandle, algType);
            RegisterCallbackDoubleInArray(pHandle, algType);
            RegisterCallbackBoolInArray(pHandle, algType);
            RegisterCallbackNumberVector(pHandle, algType);
        }

        /// <summary>
        /// The native side is told first, so it drops the callback addresses before the managed
        /// objects lose their last reference here. An algType outside the enum skips the native
        /// call but still clears the entries. Removing an entry does not call Dispose; the dropped
        /// object's finalizer frees its buffer and pinned handle when the collector runs it.
        /// </summary>
        public static void UnRegisterCallback(nint pHandle, NativeAlgType algType)
        {
            if (algType == NativeAlgType.FLOW_ALG_LIB ||
                algType == NativeAlgType.FlowCorrFilterAlgorithm)
                FlowAlgLib_UnRegisterCallback(pHandle, (int)algType);
            else if (algType == NativeAlgType.VSpeckle1ThreadAlg)
                VSpeckle1Thread_UnRegisterCallback(pHandle, (int)algType);
            else if (algType == NativeAlgType.VFusion_Alg)
                VFusionFilter_UnRegisterCallback(pHandle, (int)algType);
            else if (algType == NativeAlgType.SpatialFilter_Alg)
                SpatialFilter_UnRegisterCallback(pHandle, (int)algType);
            else if (algType == NativeAlgType.OKOptimize_AutoSpetrumIF ||
                     algType == NativeAlgType.OKOptimize_AutoGrayScale)
                OKOptimize_UnRegisterCallback(pHandle, (int)algType);

            // All nine kinds are cleared regardless of algType, since the dictionaries are keyed
            // by handle alone.
            if (mIntDisposes.ContainsKey(pHandle))
                mIntDisposes.Remove(pHandle);
            if (mDoubleDisposes.ContainsKey(pHandle))
                mDoubleDisposes.Remove(pHandle);
            if (mBoolDisposes.ContainsKey(pHandle))
                mBoolDisposes.Remove(pHandle);
            if (mStringDisposes.ContainsKey(pHandle))
                mStringDisposes.Remove(pHandle);
            if (mFloatDisposes.ContainsKey(pHandle))
                mFloatDisposes.Remove(pHandle);
            if (mIntArrayDisposes.ContainsKey(pHandle))
                mIntArrayDisposes.Remove(pHandle);
            if (mBoolArrayDisposes.ContainsKey(pHandle))
                mBoolArrayDisposes.Remove(pHandle);
            if (mDoubleArrayDisposes.ContainsKey(pHandle))
                mDoubleArrayDisposes.Remove(pHandle);
            if (mNumberVectorDisposes.ContainsKey(pHandle))
                mNumberVectorDisposes.Remove(pHandle);

        }

        /// <summary>
        /// The constructor builds the native record and registers it with the library; storing it
        /// in the dictionary is what keeps it reachable afterwards.
        /// </summary>
        private static void RegisterCallbackInt(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackInt(pHandle, algType);
            mIntDisposes[pHandle] = cb;
        }

        private static void RegisterCallbackFloat(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackFloat(pHandle, algType);
            mFloatDisposes[pHandle] = cb;
        }

        private static void RegisterCallbackDouble(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackDouble(pHandle, algType);
            mDoubleDisposes[pHandle] = cb;
        }

        private static void RegisterCallbackBool(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackBool(pHandle, algType);
            mBoolDisposes[pHandle] = cb;
        }

        private static void RegisterCallbackString(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackString(pHandle, algType);
            mStringDisposes[pHandle] = cb;
        }

        private static void RegisterCallbackIntInArray(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackIntInArray(pHandle, algType);
            mIntArrayDisposes[pHandle] = cb;
        }
        private static void RegisterCallbackDoubleInArray(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackDoubleInArray(pHandle, algType);
            mDoubleArrayDisposes[pHandle] = cb;
        }
        private static void RegisterCallbackBoolInArray(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackBoolInArray(pHandle, algType);
            mBoolArrayDisposes[pHandle] = cb;
        }

        /// <summary>
        /// Same pattern as the other kinds; the number-vector callback carries whole lists as
        /// comma-separated strings.
        /// </summary>
        private static void RegisterCallbackNumberVector(nint pHandle, NativeAlgType algType)
        {
            IDisposable cb = new CallbackNumberVector(pHandle, algType);
            mNumberVectorDisposes[pHandle] = cb;
        }
        /// <summary>
        /// Each getter reads through the shared _imagePtr and passes the native-supplied value as
        /// the default argument. A null _imagePtr raises NullReferenceException, which the calling
        /// OnCallback turns into returning that default.
        /// </summary>
        public static int GetIntVaule(string section, string tag, int def)
        {
            return _imagePtr.GetValue<int>(section, tag, def);
        }

        public static float GetFloatVaule(string section, string tag, float def)
        {
            return _imagePtr.GetValue<float>(section, tag, def);
        }

        public static double GetDoubleVaule(string section, string tag, double def)
        {
            return _imagePtr.GetValue(section, tag, def);
        }

        public static bool GetBoolVaule(string section, string tag, bool def)
        {
            return _imagePtr.GetValue(section, tag, def);
        }

        public static string GetStringVaule(string section, string tag, string def)
        {
            return _imagePtr.GetValue(section, tag, def);
        }

        /// <summary>
        /// The position from native code is forwarded unchanged to GetParamInArray; any range check
        /// is left to that method.
        /// </summary>
        public static int GetIntVauleInArray(string section, string tag, int pos, int def)
        {
            return _imagePtr.GetParamInArray(section, tag, pos, def);

        }

        public static double GetDoubleVauleInArray(string section, string tag, int pos, double def)
        {
            return _imagePtr.GetParamInArray(section, tag, pos, def);

        }

        public static bool GetBoolVauleInArray(string section, string tag, int pos, bool def)
        {
            return _imagePtr.GetParamInArray(section, tag, pos, def);

        }
        /// <summary>
        /// def is a comma-separated list parsed into the element type chosen by dataType.
        /// GetParameter then fills values, and the result is rejoined with commas. Example:
        /// dataType 1 and def "3,5" give defs [3, 5]; if values ends up as [4, 6, 7], the method
        /// returns "4,6,7".
        /// </summary>
        public static string GetNumberDataVectorVaule(string section, string tag, int dataType, string def)
        {
            // Stays empty when dataType matches none of the three codes.
            string value = String.Empty;
            if (dataType == INT_VECTOR_DATA_TYPE)
            {
                List<int> values = new List<int>();
                // StringSplitOptions.None keeps empty pieces, so an empty def or "1,,2" produces
                // an empty element and Convert throws FormatException. The number-vector
                // OnCallback catches this and returns the original string.
                List<int> defs = def.Split(new string[] { "," }, StringSplitOptions.None).Select(q => Convert.ToInt32(q)).ToList();
                // The result is read from values after this call, which depends on GetParameter
                // filling the list it is given.
                _imagePtr.GetParameter(section, tag, values, defs);
                value = String.Join(",", values);

            }
            else if (dataType == FLOAT_VECTOR_DATA_TYPE)
            {
                List<float> values = new List<float>();
                // For float and double lists, def is parsed and the result is written with the
                // invariant culture, so the decimal separator is always a period.
                List<float> defs = def.Split(new string[] { "," }, StringSplitOptions.None).Select(q => Convert.ToSingle(q, CultureInfo.InvariantCulture)).ToList();
                _imagePtr.GetParameter(section, tag, values, defs);
                value = String.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            }
            else if (dataType == DOUBLE_VECTOR_DATA_TYPE)
            {
                List<double> values = new List<double>();
                List<double> defs = def.Split(new string[] { "," }, StringSplitOptions.None).Select(q => Convert.ToDouble(q, CultureInfo.InvariantCulture)).ToList();
                _imagePtr.GetParameter<double>(section, tag, values, defs);
                value = String.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            }

            return value;
        }
        /// <summary>
        /// Routes the pinned record's address to the library that owns algType. AddrOfPinnedObject
        /// works only on an allocated pinned handle, so BuildCCallback must run first. An algType
        /// that matches no branch registers nothing, but the caller still stores its callback
        /// object.
        /// </summary>
        public static void RegisterCallbackPerAlgType(nint pHandle, System.Runtime.InteropServices.GCHandle m_pCCallbackBase, int callBackType, NativeAlgType algType)
        {
            if (algType == NativeAlgType.FLOW_ALG_LIB ||
                algType == NativeAlgType.FlowCorrFilterAlgorithm)
                FlowAlgLib_RegisterCallback(pHandle, m_pCCallbackBase.AddrOfPinnedObject(), callBackType, (int)algType);
            else if (algType == NativeAlgType.VSpeckle1ThreadAlg)
                VSpeckle1Thread_RegisterCallback(pHandle, m_pCCallbackBase.AddrOfPinnedObject(), callBackType, (int)algType);
            else if (algType == NativeAlgType.VFusion_Alg)
                VFusionFilter_RegisterCallback(pHandle, m_pCCallbackBase.AddrOfPinnedObject(), callBackType, (int)algType);
            else if (algType == NativeAlgType.SpatialFilter_Alg)
                SpatialFilter_RegisterCallback(pHandle, m_pCCallbackBase.AddrOfPinnedObject(), callBackType, (int)algType);
            else if (algType == NativeAlgType.OKOptimize_AutoSpetrumIF ||
                     algType == NativeAlgType.OKOptimize_AutoGrayScale)
                OKOptimize_RegisterCallback(pHandle, m_pCCallbackBase.AddrOfPinnedObject(), callBackType, (int)algType);

        }
        #endregion

        #region subclass
        /// <summary>
        /// Owns the three pieces native code reaches: the native vtable buffer, the CCallbackBase
        /// record whose first field points into that buffer, and the GCHandle that pins the record.
        /// A subclass fills all three in its BuildCCallback.
        /// </summary>
        public class CallbackBase : IDisposable
        {
            /// <summary>
            /// Native memory holding the marshalled function table; freed in Dispose.
            /// </summary>
            protected NativeArray m_pVTableBuffer;
            /// <summary>
            /// A non-zero value marks the buffer as built and not yet released, and it is the
            /// address stored in the record's m_vfptr.
            /// </summary>
            protected nint m_pVTable = IntPtr.Zero;
            /// <summary>
            /// Pinned so the address given to native code does not move during garbage collection;
            /// freeing it lets the record move again.
            /// </summary>
            protected GCHandle m_pCCallbackBase;
            /// <summary>
            /// Managed record that is pinned; its layout is described by the CCallbackBase class at
            /// the end of the file.
            /// </summary>
            protected CCallbackBase m_CCallbackBase;

            public CallbackBase()
            {

            }
            /// <summary>
            /// Runs Dispose once the object is unreachable, for example after UnRegisterCallback
            /// drops it from its dictionary.
            /// </summary>
            ~CallbackBase()
            {
                Dispose();
            }
            /// <summary>
            /// A second call does nothing, because the buffer step checks m_pVTable and the handle
            /// step checks IsAllocated.
            /// </summary>
            public void Dispose()
            {
                if (m_pVTable != IntPtr.Zero)
                {
                    m_pVTableBuffer.Dispose();
                    m_pVTable = IntPtr.Zero;
                }
                if (m_pCCallbackBase.IsAllocated)
                {
                    m_pCCallbackBase.Free();
                }
            }
        }
        /// <summary>
        /// The constructor builds before it registers, because registration needs the pinned
        /// record's address.
        /// </summary>
        public sealed class CallbackInt : CallbackBase
        {
            private CCallbackIntVTable VTable;

            public CallbackInt(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_INT, algType);
            }
            /// <summary>
            /// The VTable field keeps the delegate reachable. A marshalled function pointer does
            /// not keep its delegate alive, so without this field the delegate could be collected
            /// while native code still holds the pointer.
            /// </summary>
            public void BuildCCallback()
            {

                VTable = new CCallbackIntVTable();
                VTable.m_RunCallback = new CCallbackIntVTable.RunCBDel(OnCallback);


                // Sized from the marshalled layout: one function-pointer field, so 8 bytes in a
                // 64-bit process.
                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackIntVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                // The buffer is freshly allocated and holds no marshalled data yet, so fDeleteOld
                // is false.
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                // The vtable pointer is the first field and the kind code follows it, the shape of
                // a C++ object whose first word is its virtual table pointer.
                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_INT;

                // Pinning works because CCallbackBase holds only an nint and an int in sequential
                // layout, which makes it blittable.
                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            /// <summary>
            /// thisptr is accepted to match the native signature but is not read. Exceptions must
            /// not cross back into native code, so any failure returns the native default; with a
            /// null _imagePtr, for example, the result is pvParam unchanged.
            /// </summary>
            private int OnCallback(nint thisptr, string section, string tag, int pvParam)
            {

                try
                {
                    return GetIntVaule(section, tag, pvParam);
                }
                catch (Exception)
                {

                    return pvParam;
                }
            }

        }

        /// <summary>
        /// Same build-then-register pattern as CallbackInt, carrying a float value and the float
        /// kind code.
        /// </summary>
        public sealed class CallbackFloat : CallbackBase
        {
            private CCallbackFloatVTable VTable;

            public CallbackFloat(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_FLOAT, algType);

            }

            private void BuildCCallback()
            {
                VTable = new CCallbackFloatVTable();
                VTable.m_RunCallback = new CCallbackFloatVTable.RunCBDel(OnCallback);

                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackFloatVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_FLOAT;

                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            private float OnCallback(nint thisptr, string section, string tag, float pvParam)
            {
                try
                {
                    return GetFloatVaule(section, tag, pvParam);
                }
                catch (Exception)
                {
                    return pvParam;
                }
            }
        }
        /// <summary>
        /// Double variant; its record's m_iCallback is CALLBACK_GET_VALUE_DOUBLE.
        /// </summary>
        public sealed class CallbackDouble : ImagePPNetCallBack.CallbackBase
        {
            private CCallbackDoubleVTable VTable;

            public CallbackDouble(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_DOUBLE, algType);
            }

            private void BuildCCallback()
            {
                VTable = new CCallbackDoubleVTable();
                VTable.m_RunCallback = new CCallbackDoubleVTable.RunCBDel(OnCallback);

                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackDoubleVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_DOUBLE;

                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            private double OnCallback(nint thisptr, string section, string tag, double pvParam)
            {
                try
                {
                    return GetDoubleVaule(section, tag, pvParam);
                }
                catch (Exception)
                {
                    return pvParam;
                }
            }
        }

        /// <summary>
        /// Bool variant; the value and return use the delegate's default bool marshalling.
        /// </summary>
        public sealed class CallbackBool : ImagePPNetCallBack.CallbackBase
        {
            private CCallbackBoolVTable VTable;

            public CallbackBool(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_BOOL, algType);

            }

            private void BuildCCallback()
            {
                VTable = new CCallbackBoolVTable();
                VTable.m_RunCallback = new CCallbackBoolVTable.RunCBDel(OnCallback);

                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackBoolVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_BOOL;

                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            private bool OnCallback(nint thisptr, string section, string tag, bool pvParam)
            {
                try
                {
                    return GetBoolVaule(section, tag, pvParam);
                }
                catch (Exception)
                {
                    return pvParam;
                }
            }
        }

        /// <summary>
        /// String variant; section, tag and the default all cross the boundary as marshalled
        /// strings, and the returned string goes back the same way.
        /// </summary>
        public sealed class CallbackString : ImagePPNetCallBack.CallbackBase
        {
            private CCallbackStringVTable VTable;

            public CallbackString(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_STRING, algType);

            }

            private void BuildCCallback()
            {
                VTable = new CCallbackStringVTable();
                VTable.m_RunCallback = new CCallbackStringVTable.RunCBDel(OnCallback);

                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackStringVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_STRING;

                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            private string OnCallback(nint thisptr, string section, string tag, string pvParam)
            {
                try
                {
                    return GetStringVaule(section, tag, pvParam);
                }
                catch (Exception)
                {
                    return pvParam;
                }
            }
        }

        /// <summary>
        /// Adds a position argument that is passed straight through to GetIntVauleInArray.
        /// </summary>
        public sealed class CallbackIntInArray : ImagePPNetCallBack.CallbackBase
        {
            private CCallbackIntInArrayVTable VTable;

            public CallbackIntInArray(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_INT_IN_ARRAY, algType);

            }

            private void BuildCCallback()
            {
                VTable = new CCallbackIntInArrayVTable();
                VTable.m_RunCallback = new CCallbackIntInArrayVTable.RunCBDel(OnCallback);

                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackIntInArrayVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_INT_IN_ARRAY;

                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            private int OnCallback(nint thisptr, string section, string tag, int pos, int pvParam)
            {
                try
                {
                    return GetIntVauleInArray(section, tag, pos, pvParam);
                }
                catch (Exception)
                {
                    return pvParam;
                }
            }
        }

        /// <summary>
        /// Double-in-array variant, registered under code 9.
        /// </summary>
        public sealed class CallbackDoubleInArray : ImagePPNetCallBack.CallbackBase
        {
            private CCallbackDoubleInArrayVTable VTable;

            public CallbackDoubleInArray(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_DOUBLE_IN_ARRAY, algType);

            }

            private void BuildCCallback()
            {
                VTable = new CCallbackDoubleInArrayVTable();
                VTable.m_RunCallback = new CCallbackDoubleInArrayVTable.RunCBDel(OnCallback);

                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackDoubleInArrayVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_DOUBLE_IN_ARRAY;

                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            private double OnCallback(nint thisptr, string section, string tag, int pos, double pvParam)
            {
                try
                {
                    return GetDoubleVauleInArray(section, tag, pos, pvParam);
                }
                catch (Exception)
                {
                    return pvParam;
                }
            }
        }
        /// <summary>
        /// Bool-in-array variant, registered under code 7.
        /// </summary>
        public sealed class CallbackBoolInArray : ImagePPNetCallBack.CallbackBase
        {
            private CCallbackBoolInArrayVTable VTable;

            public CallbackBoolInArray(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_BOOL_IN_ARRAY, algType);

            }

            private void BuildCCallback()
            {
                VTable = new CCallbackBoolInArrayVTable();
                VTable.m_RunCallback = new CCallbackBoolInArrayVTable.RunCBDel(OnCallback);

                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackBoolInArrayVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_BOOL_IN_ARRAY;

                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            private bool OnCallback(nint thisptr, string section, string tag, int pos, bool pvParam)
            {
                try
                {
                    return GetBoolVauleInArray(section, tag, pos, pvParam);
                }
                catch (Exception)
                {
                    return pvParam;
                }
            }
        }
        /// <summary>
        /// Number-vector variant: native code passes a dataType code and a comma-separated default,
        /// and it receives a comma-separated string back.
        /// </summary>
        public sealed class CallbackNumberVector : ImagePPNetCallBack.CallbackBase
        {
            private CCallbackNumberVectorVTable VTable;

            public CallbackNumberVector(nint pHandle, NativeAlgType algType)
            {
                BuildCCallback();
                RegisterCallbackPerAlgType(pHandle, m_pCCallbackBase, CALLBACK_GET_VALUE_NUMBER_VECTOR, algType);
            }

            private void BuildCCallback()
            {
                VTable = new CCallbackNumberVectorVTable();
                VTable.m_RunCallback = new CCallbackNumberVectorVTable.RunCBDel(OnCallback);

                m_pVTableBuffer = new NativeArray(Marshal.SizeOf(typeof(CCallbackNumberVectorVTable)));
                m_pVTable = m_pVTableBuffer.Start;
                Marshal.StructureToPtr(VTable, m_pVTable, false);

                m_CCallbackBase = new CCallbackBase();
                m_CCallbackBase.m_vfptr = m_pVTable;
                m_CCallbackBase.m_iCallback = CALLBACK_GET_VALUE_NUMBER_VECTOR;

                m_pCCallbackBase = GCHandle.Alloc(m_CCallbackBase, GCHandleType.Pinned);
            }

            /// <summary>
            /// Parse failures in the default list or an unknown lookup end here and return pvParam
            /// unchanged; an unknown dataType does not throw and yields an empty string instead.
            /// </summary>
            private string OnCallback(nint thisptr, string section, string tag, int dataType, string pvParam)
            {
                try
                {
                    return GetNumberDataVectorVaule(section, tag, dataType, pvParam);
                }
                catch (Exception)
                {
                    return pvParam;
                }
            }
        }
        #endregion

        #region C structure
        /// <summary>
        /// Sequential layout places m_vfptr at offset 0 and m_iCallback right after it. On 64-bit
        /// that is offset 8, with the unmanaged size padded to 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CCallbackBase
        {
            /// CCallback* -> vfptr
            public nint m_vfptr;

            /// int
            public int m_iCallback;
        }

        /// <summary>
        /// A single function-pointer field. MarshalAs FunctionPtr makes StructureToPtr write a
        /// native-callable pointer for the delegate into the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackIntVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            /// <summary>
            /// Cdecl must match the calling convention the native library uses when it calls
            /// through the table.
            /// </summary>
            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate int RunCBDel(nint thisptr, string section, string tag, int pvParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackFloatVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate float RunCBDel(nint thisptr, string section, string tag, float pvParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackDoubleVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate double RunCBDel(nint thisptr, string section, string tag, double pvParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackBoolVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            /// <summary>
            /// bool uses the default interop marshalling here, which is a 4-byte value on both the
            /// parameter and the return.
            /// </summary>
            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate bool RunCBDel(nint thisptr, string section, string tag, bool pvParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackStringVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate string RunCBDel(nint thisptr, string section, string tag, string pvParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackIntInArrayVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate int RunCBDel(nint thisptr, string section, string tag, int pos, int pvParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackDoubleInArrayVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate double RunCBDel(nint thisptr, string section, string tag, int pos, double pvParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackBoolInArrayVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate bool RunCBDel(nint thisptr, string section, string tag, int pos, bool pvParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class CCallbackNumberVectorVTable
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            [NonSerialized]
            public RunCBDel m_RunCallback;

            /// <summary>
            /// dataType sits before the default string, the same order used by
            /// GetNumberDataVectorVaule.
            /// </summary>
            [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate string RunCBDel(nint thisptr, string section, string tag, int dataType, string pvParam);
        }

        #endregion
    }
}
