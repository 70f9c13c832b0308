// Stand-in for assorted host types: points, colour tables, a vector container and interfaces of
// the data manager's process managers.
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Utilities;

namespace Alsaren.DataTypes
{
    public partial struct DPoint
    {
        public DPoint(double x, double y) { X = x; Y = y; }

        public double X { get; set; }

        public double Y { get; set; }

        public override string ToString() { return $"({X},{Y})"; }
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    /// <summary>
    /// A colour look-up table of Length bytes in unmanaged memory, read by byte or by 4-byte
    /// entry.
    /// </summary>
    public unsafe partial class ColorTable : IDisposable, Alsaren.Infrastructure.IValueAccessor<byte>, Alsaren.Infrastructure.IValueAccessor<ushort>, Alsaren.Infrastructure.IValueAccessor<uint>
    {
        public ColorTable(int length)
        {
            Resize(length);
        }

        public int Length { get; private set; }

        public IntPtr Start { get; private set; }

        public IntPtr Address => Start;

        /// <summary>The byte at the index.</summary>
        public byte this[int index]
        {
            get { CheckIndex(index, 1); return ((byte*)Start)[index]; }
            set { CheckIndex(index, 1); ((byte*)Start)[index] = value; }
        }

        byte Alsaren.Infrastructure.IValueAccessor<byte>.this[int index]
        {
            get { CheckIndex(index, 1); return ((byte*)Start)[index]; }
            set { CheckIndex(index, 1); ((byte*)Start)[index] = value; }
        }

        ushort Alsaren.Infrastructure.IValueAccessor<ushort>.this[int index]
        {
            get { CheckIndex(index, 2); return ((ushort*)Start)[index]; }
            set { CheckIndex(index, 2); ((ushort*)Start)[index] = value; }
        }

        uint Alsaren.Infrastructure.IValueAccessor<uint>.this[int index]
        {
            get { CheckIndex(index, 4); return ((uint*)Start)[index]; }
            set { CheckIndex(index, 4); ((uint*)Start)[index] = value; }
        }

        /// <summary>A new zeroed buffer of the length in bytes (the old content is dropped).</summary>
        public void Resize(int length)
        {
            if (Start != IntPtr.Zero && length == Length) return;
            if (Start != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(Start);
            Length = length;
            Start = System.Runtime.InteropServices.Marshal.AllocHGlobal(Math.Max(length, 4));
            new Span<byte>((void*)Start, Math.Max(length, 4)).Clear();
        }

        /// <summary>Copies the first bytes of another table.</summary>
        public void CopyFrom(ColorTable source, int bytes)
        {
            Buffer.MemoryCopy((void*)source.Start, (void*)Start, Length, Math.Min(bytes, source.Length));
        }

        /// <summary>Copies the first bytes of an array.</summary>
        public void CopyFrom(byte[] source, int bytes)
        {
            System.Runtime.InteropServices.Marshal.Copy(source, 0, Start, Math.Min(Math.Min(bytes, source.Length), Length));
        }

        /// <summary>Copies the first bytes into an array.</summary>
        public void CopyTo(byte[] destination, int bytes)
        {
            System.Runtime.InteropServices.Marshal.Copy(Start, destination, 0, Math.Min(Math.Min(bytes, destination.Length), Length));
        }

        /// <summary>An element outside the table throws instead of touching memory it does not own.</summary>
        private void CheckIndex(int index, int size)
        {
            if (index < 0 || (long)(index + 1) * size > Length)
                throw new IndexOutOfRangeException($"element {index} of size {size} is outside {Length} bytes");
        }

        public void Dispose()
        {
            if (Start != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(Start);
            Start = IntPtr.Zero;
        }
    }
}

namespace Alsaren.ScanHq.Utilities
{
    /// <summary>A growable sequence with C++ style PushBack.</summary>
    public partial class Vector<T> : List<T>
    {
        public void PushBack(T item) { Add(item); }
    }
}

namespace Alsaren.DataManager.Process.ProcessManagers
{
    /// <summary>The data manager's process manager as the units see it.</summary>
    public interface IDMProcessManager
    {
        bool IsFlowSuppressed { get; }

        void BacktoNormalFlowRender();
    }

    /// <summary>The realtime thread that sends a frame event.</summary>
    public partial class RealtimeProcessThreadContext : Base.ObjectBase
    {
        public RealtimeProcessThreadContext(int currentIdx, int totalThreads)
        {
            CurrentIdx = currentIdx;
            TotalThreads = totalThreads;
        }

        public int CurrentIdx { get; }

        public int TotalThreads { get; }
    }
}

namespace Alsaren.DataManager.Interfaces
{
    public interface ITimeMotionVisualizer
    {
    }
}
