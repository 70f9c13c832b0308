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
    /// <summary>A colour look-up table: Length entries of 4 bytes in unmanaged memory.</summary>
    public partial class ColorTable : IDisposable
    {
        private readonly NativeArray _data;

        public ColorTable(int length)
        {
            Length = length;
            _data = new NativeArray(length * sizeof(uint));
        }

        public int Length { get; }

        public IntPtr Start => _data.Start;

        public unsafe uint this[int index]
        {
            get => ((uint*)_data.Start)[index];
            set => ((uint*)_data.Start)[index] = value;
        }

        public void Dispose() { _data.Dispose(); }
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
