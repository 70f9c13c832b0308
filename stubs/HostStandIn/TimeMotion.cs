// Stand-in for the host's time-motion side: trace records of the physiological traces (ECG, heart
// sound, pulse), line buffers that collect the vectors of one-dimensional frames over a time span,
// and the ECG service. Only the members the library calls; data is kept, nothing is invented.
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Memory;
using Alsaren.DataTypes;
using Alsaren.Enums;

namespace Alsaren.Enums
{
    /// <summary>The kind of a physiological trace; its value is the trace record's index.</summary>
    public enum TraceTypeEnum
    {
        Ecg = 0,
        CardicSound = 1,
        Pulse = 2,
    }
}

namespace Alsaren.DataTypes
{
    /// <summary>One sample of the physiological traces.</summary>
    public partial struct TraceDataInfo
    {
        public TraceDataInfo(int ecg, int cardicSound, int pulse)
        {
            EcgData = ecg;
            CardicSoundData = cardicSound;
            PulseData = pulse;
        }

        public int EcgData { get; set; }

        public int CardicSoundData { get; set; }

        public int PulseData { get; set; }
    }
}

namespace Alsaren.DataManager.Modes.Trace
{
    /// <summary>A trigger marker: its time (First) and its height (Second).</summary>
    public partial class FrameTrigContainerElm
    {
        public FrameTrigContainerElm(double first, int second)
        {
            First = first;
            Second = second;
        }

        public double First { get; }

        public int Second { get; }
    }

    /// <summary>The samples of one trace, in time order.</summary>
    public partial class TraceRecord : DataModelBase
    {
        private readonly List<double> _times = new List<double>();
        private readonly List<TraceDataInfo> _samples = new List<TraceDataInfo>();

        public void AddSample(double time, TraceDataInfo sample)
        {
            lock (_times)
            {
                var index = _times.BinarySearch(time);
                if (index < 0)
                    index = ~index;
                _times.Insert(index, time);
                _samples.Insert(index, sample);
            }
        }

        /// <summary>The samples from startTime to endTime (both included); false when there are none.</summary>
        public bool GetSamples(double startTime, double endTime, out TraceDataInfo[] samples, out double[] times)
        {
            lock (_times)
            {
                var first = _times.FindIndex(t => t >= startTime);
                var count = first < 0 ? 0 : _times.Skip(first).TakeWhile(t => t <= endTime).Count();
                times = count > 0 ? _times.GetRange(first, count).ToArray() : new double[0];
                samples = count > 0 ? _samples.GetRange(first, count).ToArray() : new TraceDataInfo[0];
                return count > 0;
            }
        }
    }
}

namespace Alsaren.DataManager.Records
{
    using Alsaren.DataManager.Modes.Trace;

    public partial class Record
    {
        /// <summary>The physiological traces, index by TraceTypeEnum.</summary>
        public List<TraceRecord> TraceRecords { get; } = new List<TraceRecord>();

        public TraceRecord GetTrace(int index)
        {
            return index >= 0 && index < TraceRecords.Count ? TraceRecords[index] : null;
        }
    }
}

namespace Alsaren.Infrastructure.Times
{
    using System.Diagnostics;

    /// <summary>Counts events; Rate is the events per second since the first.</summary>
    public partial class FrameRateCalculator
    {
        private readonly Stopwatch _watch = new Stopwatch();

        public FrameRateCalculator(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int Count { get; private set; }

        public double Rate => _watch.Elapsed.TotalSeconds > 0 ? Count / _watch.Elapsed.TotalSeconds : 0;

        public void Push()
        {
            if (Count++ == 0)
                _watch.Start();
        }
    }
}

namespace Alsaren.Infrastructure.Interfaces
{
    /// <summary>The ECG service: whether its filter runs and the delay it adds.</summary>
    public interface IECGManager
    {
        bool NeedFilter { get; }

        double TimeCalibrationDelta { get; }
    }
}



namespace Alsaren.DataManager.GraphTransform
{
    /// <summary>Which kind of setup change splits the vectors a time-motion query returns.</summary>
    public enum GeomChangeEnum
    {
        None = 0,
        Geometry = 1,
        Doppler = 2,
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.GraphTransform;
    using Alsaren.DataManager.ImageBuffer;

    /// <summary>
    /// The vectors (lines) of a time span, each with its time and size in bytes. Vectors either
    /// point into the frames of a cache or into memory this buffer owns.
    /// </summary>
    public partial class TmLineBuffer : IDisposable
    {
        public static TmLineBuffer Empty => new TmLineBuffer(new double[0], new IntPtr[0], new int[0]);

        private readonly List<NativeBuffer> _owned = new List<NativeBuffer>();

        public TmLineBuffer(double[] times, IntPtr[] vectors, int[] vectorSize)
        {
            Times = times;
            Vectors = vectors;
            VectorSize = vectorSize;
        }

        /// <summary>Own zeroed vectors of vectorSizeInBytes, one for each time.</summary>
        public TmLineBuffer(double[] times, int vectorSizeInBytes)
        {
            Times = times;
            Vectors = new IntPtr[times.Length];
            VectorSize = new int[times.Length];
            for (var i = 0; i < times.Length; i++)
            {
                var buffer = new NativeBuffer(vectorSizeInBytes);
                buffer.Clear();
                _owned.Add(buffer);
                Vectors[i] = buffer.Start;
                VectorSize[i] = vectorSizeInBytes;
            }
        }

        public double[] Times { get; }

        public IntPtr[] Vectors { get; }

        public int[] VectorSize { get; }

        public void Dispose()
        {
            _owned.ForEach(b => b.Dispose());
            _owned.Clear();
        }
    }

    public partial class ProcessingCache
    {
        /// <summary>
        /// The vectors of the frames in the interval, and of the last frame before it and the first
        /// after it, so that the lines at both ends of a display are there. A frame of several
        /// vectors spreads their times evenly from its Time1 to its FrameTime.
        /// </summary>
        public void GetVectors(TimeInterval interval, ref TmLineBuffer lineBuffer, GeomChangeEnum split = GeomChangeEnum.None)
        {
            var frames = Frames.Where(f => !f.IsDisposed).ToList();
            var first = Math.Max(0, frames.FindLastIndex(f => f.FrameTime < interval.Start));
            var last = frames.FindIndex(f => f.FrameTime > interval.End);
            last = last < 0 ? frames.Count - 1 : last;
            var times = new List<double>();
            var vectors = new List<IntPtr>();
            for (var i = first; i <= last && i < frames.Count; i++)
            {
                var frame = frames[i];
                var count = Math.Max(1, frame.GridSize.Y) * Math.Max(1, frame.GridSize.Z);
                var t1 = (double)frame.Time1;
                var t2 = (double)frame.FrameTime;
                for (var v = 0; v < count; v++)
                {
                    times.Add(count == 1 ? t2 : t1 + (t2 - t1) * v / (count - 1));
                    vectors.Add(frame.FrameAddress() + v * frame.VectorIncrement);
                }
            }
            lineBuffer = new TmLineBuffer(times.ToArray(), vectors.ToArray(), times.Select(t => 0).ToArray());
            for (int i = first, n = 0; i <= last && i < frames.Count; i++)
            {
                var count = Math.Max(1, frames[i].GridSize.Y) * Math.Max(1, frames[i].GridSize.Z);
                for (var v = 0; v < count; v++)
                    lineBuffer.VectorSize[n++] = frames[i].VectorIncrement;
            }
        }

        /// <summary>As above; with maxVectors, only the newest maxVectors of them.</summary>
        public void GetVectors(TimeInterval interval, out TmLineBuffer lineBuffer, GeomChangeEnum split, int maxVectors = int.MaxValue)
        {
            lineBuffer = null;
            GetVectors(interval, ref lineBuffer, split);
            var skip = Math.Max(0, lineBuffer.Times.Length - maxVectors);
            if (skip > 0)
                lineBuffer = new TmLineBuffer(lineBuffer.Times.Skip(skip).ToArray(), lineBuffer.Vectors.Skip(skip).ToArray(), lineBuffer.VectorSize.Skip(skip).ToArray());
        }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct TimeInterval
    {
        /// <summary>An interval is empty when it ends before it starts or is not set.</summary>
        public bool IsEmpty() { return End < Start || Start == ErrorTimeValue; }

        private const double ErrorTimeValue = -1e22;
    }
}

namespace Alsaren.DataManager.Base
{
    using Alsaren.DataManager.Infrastructure;

    public partial class DataModelBase
    {
        /// <summary>
        /// A value handed in holding a time interval comes back holding how often the parameter
        /// changed within it (the change times); otherwise the value set at the interval's end.
        /// </summary>
        public bool TryGetParameter<T>(RecordParams param, TimeInterval interval, ref T value, TimeStamp time)
        {
            if (value is TimeInterval)
            {
                lock (_parameters)
                {
                    var changes = _parameters.TryGetValue(param, out var list)
                        ? list.Count(p => p.Key > interval.Start && p.Key <= interval.End) : 0;
                    value = (T)(object)changes;
                }
                return true;
            }
            if (!TryGetParameter(param, out T found, interval.End))
                return false;
            value = found;
            return true;
        }

        public void Raise(UpdateIdEnum id)
        {
            Raise(id, null);
        }
    }
}

namespace Alsaren.DataManager.Records
{
    public partial class Record
    {
        private readonly Dictionary<string, TimeInterval> _intervals = new Dictionary<string, TimeInterval>();

        public void SetTimeInterval(string name, TimeInterval interval)
        {
            _intervals[name] = interval;
        }

        public bool GetTimeInterval(string name, out double start, out double end)
        {
            var found = _intervals.TryGetValue(name, out var interval);
            start = interval.Start;
            end = interval.End;
            return found;
        }
    }
}

namespace Alsaren.DataManager.Render
{
    using Alsaren.DataManager.Modes;

    public partial class RenderRecord
    {
        /// <summary>The output caches of the display units drawing into this render record.</summary>
        public List<RenderCache> RenderCaches { get; } = new List<RenderCache>();

        public int TotalRenderCaches() { return RenderCaches.Count; }

        public RenderCache GetRenderCache(int index) { return RenderCaches[index]; }
    }

    public partial class RenderCache
    {
        /// <summary>The name of the unit that owns the cache, and its channel.</summary>
        public string Description { get; set; }

        public int Index { get; set; }
    }
}

namespace Alsaren.DataManager.Utilities
{
    /// <summary>Ints at an address, by index.</summary>
    public partial struct IntAccessor
    {
        private readonly IntPtr _start;

        public IntAccessor(IntPtr start, int length)
        {
            _start = start;
            Length = length;
        }

        public int Length { get; }

        public unsafe int this[int index]
        {
            get => ((int*)_start)[index];
            set => ((int*)_start)[index] = value;
        }
    }
}

namespace Alsaren.Models.Base
{
    public interface IProbeManager
    {
        IProbe ActiveVisualProbe { get; }
    }

    public interface IProbe
    {
        ProbeTypeInfo TypeInfo { get; }
    }

    public partial class ProbeTypeInfo
    {
        /// <summary>LINEAR, CONVEX, SECTOR, ...</summary>
        public string FamilyName { get; set; }
    }
}

namespace Alsaren.UtilityService
{
    /// <summary>The AI velocity-time-integral service: whether it runs live or on a replay.</summary>
    public interface IAutoVtiAiService
    {
        bool IsRunning { get; }

        bool IsReplaying { get; }
    }
}

namespace Alsaren.DataManager.Memory
{
    using System.Runtime.InteropServices;

    /// <summary>A heap of unmanaged blocks, freed one by one or all on dispose.</summary>
    public interface IAlsarenHeap : IDisposable
    {
        IntPtr Allocate(int size);

        void Deallocate(IntPtr block);
    }

    public static partial class SharedMemoryFactory
    {
        public static IAlsarenHeap CreateHeap(string name, int initialSize, int maximumSize)
        {
            return new Heap();
        }

        private sealed class Heap : IAlsarenHeap
        {
            private readonly HashSet<IntPtr> _blocks = new HashSet<IntPtr>();

            public IntPtr Allocate(int size)
            {
                var block = Marshal.AllocHGlobal(Math.Max(1, size));
                lock (_blocks)
                    _blocks.Add(block);
                return block;
            }

            public void Deallocate(IntPtr block)
            {
                lock (_blocks)
                {
                    if (_blocks.Remove(block))
                        Marshal.FreeHGlobal(block);
                }
            }

            public void Dispose()
            {
                lock (_blocks)
                {
                    foreach (var block in _blocks)
                        Marshal.FreeHGlobal(block);
                    _blocks.Clear();
                }
            }
        }
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    using System.Runtime.InteropServices;
    using Alsaren.DataManager.Infrastructure;

    /// <summary>
    /// One stream of time-motion lines for the scan converter: the line addresses, the bytes of a
    /// line, for each output column the line it starts from and how far (0..255) towards the next
    /// line it lies, and the colour table of the samples.
    /// </summary>
    public partial class TransformParamTM
    {
        public TransformParamTM(string mode, IntPtr[] vectors, int vectorSize, int[] vectorIndexTable, byte[] vectorOffsetTable, ColorTable colorTable)
        {
            Mode = mode;
            Vectors = vectors;
            VectorSize = vectorSize;
            VectorIndexTable = vectorIndexTable;
            VectorOffsetTable = vectorOffsetTable;
            ColorTable = colorTable;
        }

        public string Mode { get; }

        public IntPtr[] Vectors { get; }

        public int VectorSize { get; }

        public int[] VectorIndexTable { get; }

        public byte[] VectorOffsetTable { get; }

        public ColorTable ColorTable { get; }
    }

    /// <summary>
    /// The plain time-motion scan conversion shared by the scan converters: each output column is
    /// its line interpolated towards the next by the column's offset, each row the sample at the
    /// same fraction of the line (upDown flips the rows), each sample coloured through the stream's
    /// table (gray when there is none). In a mix a non-zero flow sample covers the tissue. An origin
    /// offset (OriginOffsetY, the Doppler baseline's row) puts sample 0 on that row, the line
    /// running on below it and wrapping round from the top.
    /// </summary>
    public sealed partial class TimeMotionScanConverter
    {
        private readonly Dictionary<(string, RecordParams), object> _parameters = new Dictionary<(string, RecordParams), object>();

        public bool Initialized { get; private set; }

        public bool SetParameter(RecordParams param, string mode, object value)
        {
            lock (_parameters)
                _parameters[(mode, param)] = value;
            Initialized = false;
            return true;
        }

        public object GetParameter(string mode, RecordParams param)
        {
            lock (_parameters)
                return _parameters.TryGetValue((mode, param), out var value) ? value : null;
        }

        public void Initialize()
        {
            Initialized = true;
        }

        private int Rows => GetParameter("Tissue", RecordParams.FRAME_DIMENSIONS) is IVector3D size ? size.Y : 0;

        public void Transform(TransformParamTM tissue, TransformParamTM flow, int pitch, IntPtr destination, int width, bool upDown)
        {
            var rows = Rows;
            var origin = GetParameter("Tissue", RecordParams.OriginOffsetY) is int offset ? offset : 0;
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < rows; y++)
                {
                    var row = ((upDown ? rows - 1 - y : y) - origin % rows + rows) % rows;
                    var color = Color(tissue, x, row, rows, 1);
                    if (flow != null)
                    {
                        var flowSample = Sample(flow, x, row, rows, 2);
                        if (flowSample != 0)
                            color = Color(flow, x, row, rows, 2);
                    }
                    Marshal.WriteInt32(destination + y * pitch + x * 4, (int)color);
                }
            }
        }

        private static int Sample(TransformParamTM stream, int x, int row, int rows, int sampleSize)
        {
            if (stream.Vectors == null || stream.Vectors.Length == 0 || x >= stream.VectorIndexTable.Length)
                return 0;
            var samples = stream.VectorSize / sampleSize;
            var sample = Math.Min(samples - 1, row * samples / Math.Max(1, rows));
            var index = Math.Min(stream.VectorIndexTable[x], stream.Vectors.Length - 1);
            var next = Math.Min(index + 1, stream.Vectors.Length - 1);
            var a = Read(stream.Vectors[index], sample, sampleSize);
            var b = Read(stream.Vectors[next], sample, sampleSize);
            return a + (b - a) * stream.VectorOffsetTable[x] / 255;
        }

        private static int Read(IntPtr line, int sample, int sampleSize)
        {
            return sampleSize == 2 ? (ushort)Marshal.ReadInt16(line + sample * 2) : Marshal.ReadByte(line + sample);
        }

        private static uint Color(TransformParamTM stream, int x, int row, int rows, int sampleSize)
        {
            var value = Sample(stream, x, row, rows, sampleSize);
            var table = stream.ColorTable;
            if (table != null && table.Length >= 4)
                return ((Alsaren.Infrastructure.IValueAccessor<uint>)table)[Math.Min(value, table.Length / 4 - 1)];
            var gray = (uint)Math.Min(255, value);
            return 0xFF000000u | gray << 16 | gray << 8 | gray;
        }
    }
}

namespace Alsaren.DataManager.Process
{
    using Alsaren.DataManager.GraphTransform;
    using Alsaren.DataManager.Infrastructure;

    public partial interface IGraphTransform
    {
        bool SetParameter(RecordParams param, string mode, object value);

        void Initialize();

        void TransformTimeMotionLines(TransformParamTM stream, int pitch, IntPtr destination, int destinationWidth, IntPtr preLine, bool upDown);

        void TransformTimeMotionLinesMix(TransformParamTM stream1, TransformParamTM stream2, int pitch, IntPtr destination, int destinationWidth, bool upDown);
    }

    /// <summary>The time-motion scan conversion, the same in the three scan converters.</summary>
    public abstract partial class GraphTransformBase
    {
        public TimeMotionScanConverter ScanConverter { get; } = new TimeMotionScanConverter();

        public bool SetParameter(RecordParams param, string mode, object value) { return ScanConverter.SetParameter(param, mode, value); }

        public void Initialize() { ScanConverter.Initialize(); }

        public void TransformTimeMotionLines(TransformParamTM stream, int pitch, IntPtr destination, int destinationWidth, IntPtr preLine, bool upDown)
        {
            ScanConverter.Transform(stream, null, pitch, destination, destinationWidth, upDown);
        }

        public void TransformTimeMotionLinesMix(TransformParamTM stream1, TransformParamTM stream2, int pitch, IntPtr destination, int destinationWidth, bool upDown)
        {
            ScanConverter.Transform(stream1, stream2, pitch, destination, destinationWidth, upDown);
        }
    }
}

namespace Alsaren.DataManager.Base
{
    public partial struct ProcessUnitParam<T>
    {
        /// <summary>A parameter reads as its current value.</summary>
        public static implicit operator T(ProcessUnitParam<T> param) { return param.Current; }
    }
}

namespace Alsaren.DataManager.Render
{
    public partial class RenderManager
    {
        /// <summary>The bitmaps handed over for showing, by owner.</summary>
        public Dictionary<object, BitmapInfo> Bitmaps { get; } = new Dictionary<object, BitmapInfo>();

        public void SetBitmapData(BitmapInfo bitmapInfo)
        {
            if (bitmapInfo != null)
                Bitmaps[bitmapInfo.Owner] = bitmapInfo;
        }
    }
}

namespace Alsaren.DataManager.Modes
{
    using Alsaren.DataManager.ImageBuffer;

    public partial class ModeType
    {
        public string Name => Description;
    }

}

namespace Alsaren.DataManager.Data
{
    public partial struct TimeInterval
    {
        public double Length() { return End.Time - Start.Time; }
    }
}

namespace Alsaren.DataManager.ImageBuffer
{
    /// <summary>Which parts of a frame a copy takes.</summary>
    [Flags]
    public enum FrameFields : long
    {
        None = 0,
        GridSize = 1,
        Data = 2,
        All = GridSize | Data,
    }

    [Flags]
    public enum GetTimeFlag
    {
        None = 0,
        AnyUnlocked = 1,
        TimeRegularOrder = 2,
    }

    public partial class FrameBuffer
    {
        private List<Frame> Live()
        {
            return LiveFrames().OrderBy(f => f.FrameTime).ToList();
        }

        /// <summary>The times of the first and last frame held; LastTime as start when there is none.</summary>
        public void GetTime(ref TimeStamp startTime, ref TimeStamp endTime, GetTimeFlag flags, bool locked)
        {
            var frames = Live();
            startTime = frames.Count > 0 ? frames[0].FrameTime : new TimeStamp(TimeStamp.LastTime);
            endTime = frames.Count > 0 ? frames[frames.Count - 1].FrameTime : new TimeStamp(TimeStamp.LastTime);
        }

        /// <summary>The times of the first and last frame held; both stay as given when there is none.</summary>
        public void GetStartTime(ref TimeStamp startTime, ref TimeStamp endTime)
        {
            var frames = Live();
            if (frames.Count == 0)
                return;
            startTime = frames[0].FrameTime;
            endTime = frames[frames.Count - 1].FrameTime;
        }
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Modes;

    public partial class ProcessingCache
    {
        /// <summary>The mode record this cache belongs to.</summary>
        public ModeRecord ModeRecord { get; set; }

        /// <summary>The last frame at or before the time; with copy, a copy the caller owns of the fields asked for.</summary>
        public Frame GetFrame(TimeStamp time, bool copy, long fields)
        {
            var frame = GetFrame(time, copy);
            if (frame != null && copy && (fields & (long)FrameFields.Data) == 0)
                Memory.NativeMemory.MemZero(frame.FrameAddress(), frame.AllocatedSize());
            return frame;
        }
    }
}

namespace Alsaren.DataManager.Base
{
    using Alsaren.DataManager.Infrastructure;

    public partial class DataModelBase
    {
        /// <summary>The value at a sample point; the stand-in keeps one value for all points.</summary>
        public bool TryGetParameter(RecordParams param, DVector3D point, out object value)
        {
            return TryGetParameter(param, out value);
        }

        /// <summary>Whether a notification of the kind was raised with a time after first and up to last.</summary>
        public bool HasCallbacksInInterval(UpdateIdEnum id, TimeStamp firstTime, TimeStamp lastTime)
        {
            return CallbacksFromInterval(firstTime, lastTime)?.Any(m => m.Description == id) == true;
        }
    }
}

namespace Alsaren.DataManager.Utilities
{
    public static partial class AlgUtility
    {
        /// <summary>Speed of sound in tissue, m/s.</summary>
        public const double C = 1540.0;
    }

}

namespace Alsaren.DataManager.Data
{
    public partial struct DVector3D
    {
        public DVector3D(double x) : this(x, 0, 0) { }
    }
}

namespace Alsaren.DataManager.Extensions
{
    public static partial class DoubleExtensions
    {
        public static bool NearlyEqual(this double a, double b, double tolerance = 1e-9)
        {
            return Math.Abs(a - b) <= tolerance;
        }
    }
}

namespace Alsaren.Infrastructure
{
    public enum AlsarenOsPlatform
    {
        Windows,
        Linux,
        MacOs,
    }

    public partial class OsInfo
    {
        public AlsarenOsPlatform Platform => OperatingSystem.IsWindows() ? AlsarenOsPlatform.Windows
            : OperatingSystem.IsMacOS() ? AlsarenOsPlatform.MacOs : AlsarenOsPlatform.Linux;

        public static bool operator ==(OsInfo os, AlsarenOsPlatform platform) { return os?.Platform == platform; }

        public static bool operator !=(OsInfo os, AlsarenOsPlatform platform) { return !(os == platform); }

        public override bool Equals(object obj) { return ReferenceEquals(this, obj); }

        public override int GetHashCode() { return 0; }
    }

    public static partial class ResourceManager
    {
        /// <summary>An application setting; the stand-in gives the default.</summary>
        public static string AppSettings(string section, string key, string defaultValue)
        {
            return defaultValue;
        }
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    using Alsaren.DataManager.Infrastructure;

    public abstract partial class ImagelutProxy
    {
        /// <summary>A command name without case, underscores and the CODE prefix or suffix.</summary>
        internal static string NormalizeCommand(string name)
        {
            var n = name.Replace("_", string.Empty).ToUpperInvariant();
            if (n.StartsWith("CODE", StringComparison.Ordinal))
                n = n.Substring(4);
            if (n.EndsWith("CODE", StringComparison.Ordinal))
                n = n.Substring(0, n.Length - 4);
            return n;
        }

        public virtual void SetProcessCacheOut(object processCacheOut) { _processCacheOut = processCacheOut; }

    }
}
