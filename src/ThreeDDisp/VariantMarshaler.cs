using System;
using System.Runtime.InteropServices;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    /// <summary>
    /// Passes an object to the 3D engine of the other platform as a VARIANT block (type tag,
    /// three reserved words, 16 bytes of value), as the COM marshalling does on Windows, which the
    /// runtime does not offer elsewhere. Numbers, booleans and enums are held in the block, a
    /// string as a BSTR, an array of numbers as a one-dimensional SAFEARRAY and any other struct as
    /// VT_RECORD pointing at its bytes. Coming back, an unknown record is read as its bytes.
    /// </summary>
    internal sealed class VariantMarshaler : ICustomMarshaler
    {
        /// <summary>
        /// The block is 24 bytes: a 2-byte type tag and three reserved 2-byte words fill the first
        /// 8, and the value sits in the 16 bytes from offset 8.
        /// </summary>
        private const int VariantSize = 24;
        /// <summary>
        /// The SAFEARRAY header is read and written with cDims at 0, cbElements at 4, pvData at 16
        /// and the first bound's element count at 24.
        /// </summary>
        private const int SafeArraySize = 32;
        private const ushort VT_EMPTY = 0, VT_I2 = 2, VT_I4 = 3, VT_R4 = 4, VT_R8 = 5, VT_BSTR = 8, VT_BOOL = 11,
            VT_I1 = 16, VT_UI1 = 17, VT_UI2 = 18, VT_UI4 = 19, VT_I8 = 20, VT_UI8 = 21, VT_RECORD = 36, VT_ARRAY = 0x2000;

        private static readonly VariantMarshaler Instance = new VariantMarshaler();

        /// <summary>
        /// The cookie is ignored and every caller shares one instance, which is possible because
        /// the marshaler keeps no per-call state.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie)
        {
            return Instance;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            var block = Marshal.AllocHGlobal(VariantSize);
            // Zeroing keeps the reserved words and unused value bytes at 0, so a null object
            // yields an all-zero VT_EMPTY block.
            Marshal.Copy(new byte[VariantSize], 0, block, VariantSize);
            var value = block + 8;
            // An enum is sent as its underlying integer, so an int-based enum travels as VT_I4.
            var obj = managedObj is Enum ? Convert.ChangeType(managedObj, Enum.GetUnderlyingType(managedObj.GetType())) : managedObj;
            ushort vt;
            switch (obj)
            {
                case null: vt = VT_EMPTY; break;
                // VARIANT_TRUE is -1, meaning all bits set; false is 0.
                case bool b: vt = VT_BOOL; Marshal.WriteInt16(value, (short)(b ? -1 : 0)); break;
                case string s: vt = VT_BSTR; Marshal.WriteIntPtr(value, Marshal.StringToBSTR(s)); break;
                case Array a when VarType(a.GetType().GetElementType()) != VT_EMPTY:
                    // The tag is VT_ARRAY ORed with the element tag, so an int[] travels as
                    // 0x2003.
                    vt = (ushort)(VT_ARRAY | VarType(a.GetType().GetElementType()));
                    Marshal.WriteIntPtr(value, ToSafeArray(a));
                    break;
                default:
                    vt = VarType(obj.GetType());
                    if (vt == VT_EMPTY)
                    {
                        // Any other struct: its bytes, and their count in place of the record info.
                        vt = VT_RECORD;
                        // StructureToPtr is called with fDeleteOld false because the memory is
                        // freshly allocated and holds nothing to release.
                        var size = Marshal.SizeOf(obj);
                        var record = Marshal.AllocHGlobal(size);
                        Marshal.StructureToPtr(obj, record, false);
                        Marshal.WriteIntPtr(value, record);
                        Marshal.WriteIntPtr(value + IntPtr.Size, (IntPtr)size);
                    }
                    else
                    {
                        // At most 8 bytes are written, in machine byte order; an int fills the
                        // first 4 and the zeroed rest stays 0.
                        var bytes = ToBytes(obj);
                        Marshal.Copy(bytes, 0, value, bytes.Length);
                    }
                    break;
            }
            Marshal.WriteInt16(block, (short)vt);
            return block;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            var vt = (ushort)Marshal.ReadInt16(pNativeData);
            var value = pNativeData + 8;
            switch (vt)
            {
                case VT_EMPTY: return null;
                case VT_BOOL: return Marshal.ReadInt16(value) != 0;
                case VT_BSTR: return Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(value));
                case VT_RECORD:
                    // A record comes back as raw bytes because the block carries only its pointer
                    // and byte count, not its type.
                    var bytes = new byte[(long)Marshal.ReadIntPtr(value + IntPtr.Size)];
                    Marshal.Copy(Marshal.ReadIntPtr(value), bytes, 0, bytes.Length);
                    return bytes;
            }
            // Arrays are tested after the switch, since the scalar tags handled there never have
            // the VT_ARRAY bit.
            if ((vt & VT_ARRAY) != 0)
            {
                var array = Marshal.ReadIntPtr(value);
                // Only the first bound is read, so every array comes back one-dimensional.
                var result = Array.CreateInstance(ClrType((ushort)(vt & ~VT_ARRAY)), Marshal.ReadInt32(array + 24));
                var size = Marshal.SizeOf(result.GetType().GetElementType());
                for (int i = 0; i < result.Length; i++)
                {
                    // Element i is read at pvData plus i times the managed size of the element
                    // type.
                    result.SetValue(Marshal.PtrToStructure(Marshal.ReadIntPtr(array + 16) + i * size, result.GetType().GetElementType()), i);
                }
                return result;
            }
            // Any tag not handled above is read through ClrType, where an unmapped tag falls back
            // to double.
            return Marshal.PtrToStructure(value, ClrType(vt));
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            // This releases exactly what MarshalManagedToNative allocated for each kind of tag,
            // then frees the block itself.
            var vt = (ushort)Marshal.ReadInt16(pNativeData);
            var held = Marshal.ReadIntPtr(pNativeData + 8);
            if (vt == VT_BSTR)
            {
                Marshal.FreeBSTR(held);
            }
            else if (vt == VT_RECORD)
            {
                Marshal.FreeHGlobal(held);
            }
            else if ((vt & VT_ARRAY) != 0)
            {
                // The data is freed before the header because its pointer is read from the header.
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(held + 16));
                Marshal.FreeHGlobal(held);
            }
            Marshal.FreeHGlobal(pNativeData);
        }

        /// <summary>
        /// Marshalling leaves nothing on the managed side, so there is nothing to release.
        /// </summary>
        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return VariantSize;
        }

        private static IntPtr ToSafeArray(Array array)
        {
            var size = Marshal.SizeOf(array.GetType().GetElementType());
            // Math.Max keeps an empty array's allocation at 1 byte instead of 0, so pvData still
            // points at memory; for example, 3 doubles take 24 bytes.
            var data = Marshal.AllocHGlobal(Math.Max(1, array.Length * size));
            for (int i = 0; i < array.Length; i++)
            {
                var bytes = ToBytes(array.GetValue(i));
                Marshal.Copy(bytes, 0, data + i * size, bytes.Length);
            }
            var safeArray = Marshal.AllocHGlobal(SafeArraySize);
            // The header is zeroed so that fFeatures, cLocks and the lower bound stay 0.
            Marshal.Copy(new byte[SafeArraySize], 0, safeArray, SafeArraySize);
            Marshal.WriteInt16(safeArray, 1);            // cDims
            Marshal.WriteInt32(safeArray + 4, size);     // cbElements
            Marshal.WriteIntPtr(safeArray + 16, data);   // pvData
            Marshal.WriteInt32(safeArray + 24, array.Length); // rgsabound[0].cElements
            return safeArray;
        }

        private static byte[] ToBytes(object value)
        {
            switch (value)
            {
                case sbyte v: return new[] { (byte)v };
                case byte v: return new[] { v };
                case short v: return BitConverter.GetBytes(v);
                case ushort v: return BitConverter.GetBytes(v);
                case int v: return BitConverter.GetBytes(v);
                case uint v: return BitConverter.GetBytes(v);
                case long v: return BitConverter.GetBytes(v);
                case ulong v: return BitConverter.GetBytes(v);
                case float v: return BitConverter.GetBytes(v);
                // Both callers pass only the ten types that VarType maps, so only a double reaches
                // this branch.
                default: return BitConverter.GetBytes((double)value);
            }
        }

        /// <summary>
        /// VT_EMPTY here means the type is not one of the plain numbers.
        /// </summary>
        private static ushort VarType(Type type)
        {
            if (type == typeof(sbyte)) return VT_I1;
            if (type == typeof(byte)) return VT_UI1;
            if (type == typeof(short)) return VT_I2;
            if (type == typeof(ushort)) return VT_UI2;
            if (type == typeof(int)) return VT_I4;
            if (type == typeof(uint)) return VT_UI4;
            if (type == typeof(long)) return VT_I8;
            if (type == typeof(ulong)) return VT_UI8;
            if (type == typeof(float)) return VT_R4;
            if (type == typeof(double)) return VT_R8;
            return VT_EMPTY;
        }

        /// <summary>
        /// This is the inverse of VarType, with any other tag read as double.
        /// </summary>
        private static Type ClrType(ushort vt)
        {
            switch (vt)
            {
                case VT_I1: return typeof(sbyte);
                case VT_UI1: return typeof(byte);
                case VT_I2: return typeof(short);
                case VT_UI2: return typeof(ushort);
                case VT_I4: return typeof(int);
                case VT_UI4: return typeof(uint);
                case VT_I8: return typeof(long);
                case VT_UI8: return typeof(ulong);
                case VT_R4: return typeof(float);
                default: return typeof(double);
            }
        }
    }
}
