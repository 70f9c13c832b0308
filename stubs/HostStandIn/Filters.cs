// Stand-in for the host: the members of frames, frame caches, records and clocks that the
// B-mode and flow filter units use. Plain: frames find their neighbours among the frames of their
// buffer, unmanaged arrays resize, parameters are read as stored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>How Frame.FindNeighbour picks a frame.</summary>
    public enum SearchTypeEnum
    {
        /// <summary>The frame the given number of places earlier in time.</summary>
        Past,
        /// <summary>The frame just before in time.</summary>
        Previous,
        /// <summary>The nearest frame in the direction whose data id is at least the one given.</summary>
        GreaterOrEqual,
        /// <summary>The nearest frame in the direction whose data id differs from this frame's.</summary>
        DataId,
        /// <summary>The frame just before in time, one step of a walk back.</summary>
        PastSearch,
        /// <summary>The frame just after in time, one step of a walk forward.</summary>
        FutureSearch,
        /// <summary>The frame just after in time.</summary>
        Next,
        /// <summary>The frame just after in time: a step of a walk through a span from its start (the PWV display's).</summary>
        Backward,
        /// <summary>A neighbouring input frame (see the input frame search).</summary>
        InputFrame,
        /// <summary>The frame allocated just before this one.</summary>
        PreviousSibling,
    }

    /// <summary>The parts of a mode record that changed, queued for its consumers.</summary>
    public partial class UpdateBits
    {
        public UpdateBits(UpdateIdEnum id) { Id = id; }

        public UpdateIdEnum Id { get; }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct IVector3D
    {
        /// <summary>Samples of the whole grid: X * Y * Z, an unset Z counting as 1.</summary>
        public int Area() { return X * Y * Math.Max(1, Z); }
    }
}

namespace Alsaren.DataManager.Utilities
{
    public partial class NativeArray
    {
        private bool _borrowed;

        /// <summary>An array over memory owned elsewhere; disposing it frees nothing.</summary>
        public static NativeArray Borrow(IntPtr start, int length)
        {
            var array = new NativeArray(0);
            Marshal.FreeHGlobal(array.Start);
            array.Start = start;
            array.Length = length;
            array._borrowed = true;
            GC.SuppressFinalize(array);
            return array;
        }

        /// <summary>Gives the array the length; a new length gets new zeroed memory.</summary>
        public void Resize(int length)
        {
            if (length == Length && Start != IntPtr.Zero)
                return;
            if (!_borrowed && Start != IntPtr.Zero)
                Marshal.FreeHGlobal(Start);
            _borrowed = false;
            Length = length;
            Start = Marshal.AllocHGlobal(Math.Max(1, length));
            unsafe
            {
                new Span<byte>((void*)Start, Math.Max(1, length)).Clear();
            }
            GC.ReRegisterForFinalize(this);
        }

        public unsafe byte this[int index]
        {
            get
            {
                CheckIndex(index);
                return ((byte*)Start)[index];
            }
            set
            {
                CheckIndex(index);
                ((byte*)Start)[index] = value;
            }
        }

        /// <summary>Throws when the array has no memory; the caller's name goes into the message.</summary>
        public void VerifyHeap(string callerName)
        {
            if (Start == IntPtr.Zero)
                throw new InvalidOperationException(callerName + ": the array has no memory");
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= Length)
                throw new IndexOutOfRangeException();
        }
    }
}

namespace Alsaren.DataManager.ImageBuffer
{
    public partial class Frame
    {
        private int _volumeLocation;

        /// <summary>Which data the frame carries; 0 unless set (-1 marks angle data of contrast imaging).</summary>
        public int DataId { get; set; }

        public IntPtr FramePtr() { return FrameAddress(); }

        /// <summary>The signed slice of a volume the frame belongs to.</summary>
        public int GetVolumeLocation() { return _volumeLocation; }

        public void SetVolumeLocation(int location) { _volumeLocation = location; }

        /// <summary>
        /// Takes the description of another frame: times, data id, volume slice. The processing
        /// level stays the frame's own (the VFU transformer stamps its input with its output's).
        /// </summary>
        public void CopyProfile(Frame source)
        {
            FrameTime = source.FrameTime;
            Time1 = source.Time1;
            DataId = source.DataId;
            _volumeLocation = source._volumeLocation;
        }

        /// <summary>A frame over memory owned elsewhere, vectorIncrement bytes per vector.</summary>
        public static Frame CreateFrame(IntPtr data, IVector3D gridSize, int vectorIncrement, int sampleSize, TimeStamp time)
        {
            var frame = new Frame(time, new IVector3D(0, 0, 0), sampleSize, SampleTypeEnum.Unset);
            frame._data.Dispose();
            frame._data = NativeArray.Borrow(data, vectorIncrement * Math.Max(1, gridSize.Y) * Math.Max(1, gridSize.Z));
            frame.GridSize = gridSize;
            frame.VectorIncrement = vectorIncrement;
            return frame;
        }

        /// <summary>
        /// A frame of the same buffer found by searchType: earlier in time (count places away for
        /// Past), later for Next, FutureSearch and Backward, the frame allocated just before this one for
        /// PreviousSibling; of the same sample type unless ignoreSampleType; null when there is none.
        /// </summary>
        public Frame FindNeighbour(SearchTypeEnum searchType, bool ignoreSampleType = false, int count = 1, int dataId = 0)
        {
            var frames = FrameBuffer.LiveFrames().Where(f => ignoreSampleType || f.SampleType == SampleType).ToList();
            var forward = searchType == SearchTypeEnum.Next || searchType == SearchTypeEnum.FutureSearch || searchType == SearchTypeEnum.Backward;
            var ordered = !forward
                ? frames.Where(f => f.FrameTime < FrameTime).OrderByDescending(f => f.FrameTime)
                : frames.Where(f => f.FrameTime > FrameTime).OrderBy(f => f.FrameTime);
            switch (searchType)
            {
                case SearchTypeEnum.Past:
                    return ordered.Skip(Math.Max(1, count) - 1).FirstOrDefault();
                case SearchTypeEnum.Previous:
                case SearchTypeEnum.PastSearch:
                case SearchTypeEnum.Backward:
                case SearchTypeEnum.Next:
                case SearchTypeEnum.FutureSearch:
                    return ordered.FirstOrDefault();
                case SearchTypeEnum.GreaterOrEqual:
                    return ordered.FirstOrDefault(f => f.DataId >= dataId);
                case SearchTypeEnum.DataId:
                    return ordered.FirstOrDefault(f => f.DataId != DataId);
                case SearchTypeEnum.PreviousSibling:
                    var all = FrameBuffer.LiveFrames();
                    return all.Take(Math.Max(0, all.IndexOf(this))).LastOrDefault(frames.Contains);
                default:
                    return null;
            }
        }
    }

    public partial class FrameBuffer
    {
        /// <summary>How many frames the buffer is meant to hold.</summary>
        public int MaxSize { get; set; } = 30;

        /// <summary>Allocates a frame with no sample type.</summary>
        public Frame AllocateFrame(TimeStamp time, IVector3D gridSize, int sampleSizeInBytes)
        {
            return AllocateFrame(time, gridSize, sampleSizeInBytes, SampleTypeEnum.Unset);
        }

        internal List<Frame> LiveFrames()
        {
            lock (_frames)
            {
                _frames.RemoveAll(f => f.IsDisposed);
                return _frames.ToList();
            }
        }
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.ImageBuffer;

    public partial class ProcessingCache
    {
        /// <summary>
        /// The last frame at or before the time (the flag asks the cache to hold the frame for the
        /// caller, which needs nothing here: GetFrame(TimeStamp.LastTime, true) is the newest frame).
        /// </summary>
        public Frame GetFrame(TimeStamp time, bool hold)
        {
            return GetFrame(time);
        }
    }
}

namespace Alsaren.DataManager.Base
{
    public partial class DataModelBase
    {
        /// <summary>The value at the time, or default(T).</summary>
        public T GetParameter<T>(RecordParams param, TimeStamp time)
        {
            return GetParameter(param, default(T), time);
        }

        public T GetParameter<T>(ParamCategoryEnum category, RecordParams param, T defaultValue)
        {
            return GetParameter(param, defaultValue);
        }

        public T GetParameter<T>(RecordParams param, T defaultValue, TimeStamp time, ParamCategoryEnum category)
        {
            return GetParameter(param, defaultValue, time);
        }

        /// <summary>The latest value, or the default; the flag (search the owners too) is not needed here.</summary>
        public T GetDirectValue<T>(RecordParams param, T defaultValue, bool searchOwners)
        {
            return GetParameter(param, defaultValue);
        }

        /// <summary>The value at the time, or the default.</summary>
        public T GetDirectValue<T>(RecordParams param, TimeStamp time, T defaultValue, bool searchOwners)
        {
            return GetParameter(param, defaultValue, time);
        }
    }
}

namespace Alsaren.DataManager.Modes
{
    using Alsaren.DataManager.ImageBuffer;

    public sealed partial class ModeType
    {
        public static readonly ModeType CBI = new ModeType(N.CBI, false, true, 2);
        public static readonly ModeType UltrafastCBI = new ModeType(N.UltrafastCBI, false, true, 2);
        public static readonly ModeType ATI = new ModeType(N.ATI, false, true, 2);
    }

    public partial class ModeRecord
    {
        private readonly List<KeyValuePair<TimeStamp, UpdateBits>> _updateCache = new List<KeyValuePair<TimeStamp, UpdateBits>>();

        /// <summary>Queues an update for the consumers of the mode.</summary>
        public void AddToUpdateCache(TimeStamp time, UpdateBits bits)
        {
            lock (_updateCache)
                _updateCache.Add(new KeyValuePair<TimeStamp, UpdateBits>(time, bits));
        }

        /// <summary>The updates queued so far.</summary>
        public IList<KeyValuePair<TimeStamp, UpdateBits>> UpdateCache
        {
            get { lock (_updateCache) return _updateCache.ToList(); }
        }
    }

    public partial class LiveModeRecord
    {
        /// <summary>The buffer of frames made while post-processing.</summary>
        public FrameBuffer PostProcess { get; } = new FrameBuffer();
    }
}

namespace Alsaren.DataManager.Process
{
    public partial class ImagePP
    {
        /// <summary>Fills values with the stored list, or with the defaults when none is stored.</summary>
        public void GetParameter<T>(string section, string tag, List<T> values, T[] defs)
        {
            GetParameter(section, tag, values, new List<T>(defs));
        }
    }
}

namespace Alsaren.Infrastructure.Times
{
    public partial class CpuClock
    {
        private static readonly System.Diagnostics.Stopwatch _process = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>Seconds since the process started.</summary>
        public static double Current => _process.Elapsed.TotalSeconds;

        /// <summary>A clock started now.</summary>
        public static CpuClock Now => new CpuClock();

        /// <summary>Seconds since this clock started.</summary>
        public double TotalSeconds => _watch.Elapsed.TotalSeconds;
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    using Alsaren.DataManager.Infrastructure;

    public abstract partial class ImagelutProxy
    {
        /// <summary>The data manager time the tables are read at.</summary>
        public void SetDMTime(double time) { _dataMgrTimeStamp = time; }

        /// <summary>The data kinds the tables are built for.</summary>
        public void SetDataTypes(CDE_DataType dataTypes) { _dataTypeMask = dataTypes; }

        /// <summary>
        /// The look-up table command of the same name as the record parameter once case, underscores
        /// and the CODE prefix or suffix are left aside (TissueColorMap gives TISSUECOLORMAP_CODE,
        /// taken before CODE_TISSUE_COLORMAP), or of the name the command gives the same value
        /// (PMVIColorMap: CODE_PMVIMAP_CODE), else CODE_INVALID.
        /// </summary>
        public static CodeCommandEnum RecordToEwCommand(RecordParams param)
        {
            if (param == RecordParams.PMVIColorMap)
                return CodeCommandEnum.CODE_PMVIMAP_CODE;
            if (System.Enum.TryParse(param.ToString(), out CodeCommandEnum command))
                return command;
            var name = NormalizeCommand(param.ToString());
            return ((CodeCommandEnum[])System.Enum.GetValues(typeof(CodeCommandEnum)))
                .Where(c => NormalizeCommand(c.ToString()) == name)
                .OrderBy(c => c.ToString().EndsWith("_CODE", StringComparison.Ordinal) ? 0 : 1)
                .DefaultIfEmpty(CodeCommandEnum.CODE_INVALID).First();
        }
    }
}

namespace Alsaren.DataManager.Processing
{
    public partial class ProcessingCache
    {
        public void SetSampleType(SampleTypeEnum sampleType, TimeStamp time)
        {
            SetSampleType(sampleType, (double)time);
        }
    }
}

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>What a volume filter's input connection carries.</summary>
    public enum ConnectionTypeEnum
    {
        TissueAndFlow2DFrames,
        StichedVolume,
        Flow3DFrames,
        Flow3DRamp,
    }
}
