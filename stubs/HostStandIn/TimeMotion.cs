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

    public partial class CpuClock
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>Seconds since the process started.</summary>
        public static double Current => _clock.Elapsed.TotalSeconds;
    }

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

namespace Alsaren.DataManager.Data
{
    public partial struct DVector3D
    {
        public static readonly DVector3D Zero = new DVector3D(0, 0, 0);

        public DVector3D(double x) : this(x, 0, 0) { }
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
    public partial struct TimeStamp
    {
        public double Time => _value;
    }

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
        public T GetParameter<T>(RecordParams param, TimeStamp time)
        {
            return GetParameter(param, default(T), time);
        }

        public T GetParameter<T>(ParamCategoryEnum category, RecordParams param, T defaultValue)
        {
            return GetParameter(param, defaultValue);
        }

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
        /// <summary>The mode records drawn through this render record.</summary>
        public List<ModeRecord> ReferenceModes { get; } = new List<ModeRecord>();

        /// <summary>The output caches of the display units drawing into this render record.</summary>
        public List<RenderCache> RenderCaches { get; } = new List<RenderCache>();

        public IList<ModeRecord> GetReferenceModes() { return ReferenceModes; }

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

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.ImageBuffer;

    public partial class ProcessingCache
    {
        /// <summary>The last frame at or before the time; with copy, a copy the caller owns.</summary>
        public Frame GetFrame(TimeStamp time, bool copy)
        {
            var frame = GetFrame(time);
            if (frame == null || !copy)
                return frame;
            var copied = new Frame(frame.FrameTime, frame.GridSize, frame.SampleSize, frame.SampleType);
            copied.CopyFrameData(frame);
            copied.CopiedFromCache = true;
            return copied;
        }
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
