// Stand-in for the host's utility types: unmanaged arrays, notification lists, numeric helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Utilities
{
    /// <summary>A block of zeroed unmanaged memory, freed on dispose.</summary>
    public partial class NativeArray : IDisposable
    {
        public NativeArray(int length)
        {
            Length = length;
            Start = Marshal.AllocHGlobal(Math.Max(1, length));
            unsafe
            {
                new Span<byte>((void*)Start, Math.Max(1, length)).Clear();
            }
        }

        public IntPtr Start { get; private set; }

        public int Length { get; private set; }

        public void Dispose()
        {
            if (Start != IntPtr.Zero && !_borrowed)
            {
                Marshal.FreeHGlobal(Start);
                Start = IntPtr.Zero;
                Length = 0;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A finalized array is left empty: an owner finalized with it (finalization order is not
        /// defined) may still dispose it, and that must not free the memory again.
        /// </summary>
        ~NativeArray()
        {
            if (Start != IntPtr.Zero && !_borrowed)
                Marshal.FreeHGlobal(Start);
            Start = IntPtr.Zero;
        }
    }
}

namespace Alsaren.Infrastructure.Collections
{
    /// <summary>A list that raises an event when it changes.</summary>
    public partial class NotificationList<T> : IReadableList<T>, IList<T>
    {
        private readonly List<T> _items = new List<T>();

        public event EventHandler Changed;

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _items[index];
            set { _items[index] = value; OnChanged(); }
        }

        public void Add(T item) { _items.Add(item); OnChanged(); }

        public void AddRange(IEnumerable<T> items) { _items.AddRange(items); OnChanged(); }

        public void Clear() { _items.Clear(); OnChanged(); }

        public bool Contains(T item) { return _items.Contains(item); }

        public void CopyTo(T[] array, int arrayIndex) { _items.CopyTo(array, arrayIndex); }

        public int IndexOf(T item) { return _items.IndexOf(item); }

        public void Insert(int index, T item) { _items.Insert(index, item); OnChanged(); }

        public bool Remove(T item) { var removed = _items.Remove(item); if (removed) OnChanged(); return removed; }

        public void RemoveAt(int index) { _items.RemoveAt(index); OnChanged(); }

        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private void OnChanged() { Changed?.Invoke(this, EventArgs.Empty); }
    }
}

namespace Alsaren.Utilities
{
    public static partial class NumericTools
    {
        public static bool AlmostEquals(this double a, double b, double tolerance)
        {
            return Math.Abs(a - b) <= tolerance;
        }
    }
}
