// Stand-in for the host: what the activitor units (elasto, shear wave, TherapyI, flow, Doppler,
// pulse wave velocity) use of it: push settings, frame identities and the neighbours of a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>The core part of a process unit; the library calls nothing through it.</summary>
    public partial interface IProcessUnitCore
    {
    }

    /// <summary>How the push pulses of a shear-wave acquisition are sent and their echoes detected.</summary>
    public enum PushStrategy
    {
        None = 0,
        PWED,
        PWCD,
        SWED,
        SWCD,
        SWEI,
    }

    /// <summary>
    /// The push pulses of a shear-wave acquisition: the strategy and the beam positions. Laid out
    /// for the native library, which gets it inside its parameter block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct PushSetting
    {
        public const int MaxBeamPositions = 16;

        private PushStrategy _strategy;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxBeamPositions)]
        private double[] _beamPositions;

        public PushSetting(PushStrategy strategy)
        {
            _strategy = strategy;
            _beamPositions = new double[MaxBeamPositions];
        }

        /// <summary>No push: a strategy no packer handles.</summary>
        public static PushSetting Invalid => new PushSetting(PushStrategy.None);

        public PushStrategy Strategy => _strategy;

        public double[] BeamPositions => _beamPositions ??= new double[MaxBeamPositions];

        /// <summary>A copy with its own beam positions.</summary>
        public PushSetting Clone()
        {
            var copy = new PushSetting(_strategy);
            Array.Copy(BeamPositions, copy._beamPositions, MaxBeamPositions);
            return copy;
        }

        public void Update(PushStrategy strategy)
        {
            _strategy = strategy;
        }
    }
}

namespace Alsaren.DataManager.Data
{
    /// <summary>Which part of an acquisition a frame holds.</summary>
    public enum DataIDs
    {
        None = 0,
        IQOdd,
        IQEven,
        IQCombined,
    }

    /// <summary>Where to look for a neighbour of a frame.</summary>
    public enum SearchTypeEnum
    {
        Backward,
        DataId,
        FutureSearch,
        GreaterOrEqual,
        InputFrame,
        Next,
        Past,
        PastSearch,
        Previous,
        PreviousSibling,
    }
}

namespace Alsaren.DataManager.ImageBuffer
{
    public partial class Frame
    {
        /// <summary>Which part of an acquisition the frame holds.</summary>
        public DataIDs DataId { get; set; }

        /// <summary>The focus (for shear-wave frames the region) the frame was acquired with.</summary>
        public int Focus { get; set; }

        /// <summary>
        /// A frame of the same buffer next to this one: the latest earlier frame (Previous, Past,
        /// PastSearch, Backward), the earliest later frame (Next, FutureSearch), or the frame
        /// allocated just before this one (PreviousSibling); of the same sample type unless
        /// ignoreSampleType; null when there is none.
        /// </summary>
        public Frame FindNeighbour(SearchTypeEnum searchType, bool ignoreSampleType = false)
        {
            var frames = FrameBuffer.Frames().Where(f => ignoreSampleType || f.SampleType == SampleType).ToList();
            switch (searchType)
            {
                case SearchTypeEnum.Previous:
                case SearchTypeEnum.Past:
                case SearchTypeEnum.PastSearch:
                case SearchTypeEnum.Backward:
                    return frames.Where(f => f.FrameTime < FrameTime).OrderBy(f => f.FrameTime).LastOrDefault();
                case SearchTypeEnum.Next:
                case SearchTypeEnum.FutureSearch:
                    return frames.Where(f => f.FrameTime > FrameTime).OrderBy(f => f.FrameTime).FirstOrDefault();
                case SearchTypeEnum.PreviousSibling:
                    var all = FrameBuffer.Frames();
                    var index = all.IndexOf(this);
                    return all.Take(Math.Max(0, index)).LastOrDefault(f => frames.Contains(f));
                default:
                    throw new NotSupportedException(searchType.ToString());
            }
        }
    }

    public partial class FrameBuffer
    {
        /// <summary>The frames allocated here and not yet disposed, in the order of allocation.</summary>
        public List<Frame> Frames()
        {
            lock (_frames)
            {
                return _frames.Where(f => !f.IsDisposed).ToList();
            }
        }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct IVector3D
    {
        public static readonly IVector3D Zero = new IVector3D(0, 0, 0);
    }

    public partial struct DVector3D
    {
        public static readonly DVector3D Zero = new DVector3D(0, 0, 0);
    }
}

namespace Alsaren.DataManager.Base
{
    using Alsaren.DataManager.Infrastructure;

    public partial class DataModelBase
    {
        /// <summary>The value set at or before the time, else the default of T.</summary>
        public T GetParameter<T>(RecordParams param, TimeStamp time)
        {
            return GetParameter(param, default(T), time);
        }

        public T GetParameter<T>(RecordParams param, TimeStamp time, ParamCategoryEnum category)
        {
            return GetParameter(param, default(T), time);
        }

        public T GetDirectValue<T>(RecordParams param, T defaultValue)
        {
            return GetParameter(param, defaultValue, TimeStamp.LastTime);
        }

        public T GetDirectValue<T>(RecordParams param, TimeStamp time)
        {
            return GetParameter(param, default(T), time);
        }

        public T GetDirectValue<T>(RecordParams param, TimeStamp time, T defaultValue)
        {
            return GetParameter(param, defaultValue, time);
        }
    }
}

namespace Alsaren.DataManager.ImageBuffer
{
    public partial class Frame
    {
        /// <summary>The start of the frame's samples.</summary>
        public IntPtr FramePtr() { return FrameAddress(); }
    }
}

namespace Alsaren.DataManager.Modes
{
    using Alsaren.DataManager.ImageBuffer;

    public partial class LiveModeRecord
    {
        /// <summary>Frames made after the processing of live frames.</summary>
        public FrameBuffer PostProcess { get; } = new FrameBuffer();
    }
}

namespace Alsaren.DataManager.Utilities
{
    public partial class NativeArray
    {
        /// <summary>A new zeroed buffer of the length in place of the old one.</summary>
        public void Resize(int length)
        {
            Dispose();
            Length = length;
            Start = Marshal.AllocHGlobal(Math.Max(1, length));
            unsafe
            {
                new Span<byte>((void*)Start, Math.Max(1, length)).Clear();
            }
            GC.ReRegisterForFinalize(this);
        }
    }
}

namespace Alsaren.Infrastructure.UtilityService
{
    public partial class AsyncTaskManager
    {
        public void QueueUserWorkItem(Action work)
        {
            QueueUserWorkItem(_ => work(), null);
        }

        /// <summary>Waits for all queued work, looking every pollMilliseconds.</summary>
        public void CompletedAllTask(int pollMilliseconds)
        {
            while (Busy)
            {
                System.Threading.Thread.Sleep(pollMilliseconds);
            }
            CompletedAllTask();
        }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct TimeStamp
    {
        /// <summary>A span scaled, e.g. a duration times a rate.</summary>
        public static TimeStamp operator *(TimeStamp a, double b) { return new TimeStamp(a._value * b); }
    }

    /// <summary>Comparisons of real numbers within a small tolerance.</summary>
    public static partial class DoubleExtensions
    {
        public static bool NearlyEqual(this double a, double b)
        {
            return Math.Abs(a - b) < 1e-6;
        }
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.ImageBuffer;

    public partial class ProcessingCache
    {
        /// <summary>The frames from the interval's start to its end, both included, in time order.</summary>
        public Frame[] GetFrames(TimeInterval interval)
        {
            lock (_frames)
            {
                return _frames.Where(f => f.FrameTime >= interval.Start && f.FrameTime <= interval.End && !f.IsDisposed).ToArray();
            }
        }
    }
}

namespace Alsaren.Infrastructure.Collections
{
    public static partial class ReadableListExtensions
    {
        public static bool Contains<T>(this IReadableList<T> list, T item)
        {
            return list.Any(x => EqualityComparer<T>.Default.Equals(x, item));
        }
    }
}

namespace Alsaren.CustomEventArgs
{
    using Alsaren.DataManager.Data;

    /// <summary>What to write into a Doppler audio file: the time range and the file.</summary>
    public partial class StoreDopplerAudioArgs : EventArgs
    {
        public TimeStamp StartTime { get; set; }

        public TimeStamp StopTime { get; set; }

        public string FilePath { get; set; }
    }
}
