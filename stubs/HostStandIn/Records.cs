// Stand-in for the host's records, frames and frame caches. Frames own unmanaged memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.ImageBuffer
{
    [Flags]
    public enum FrameFlagsEnum
    {
        None = 0,
        Recycle = 1,
        PersistentFrame = 2,
    }

    /// <summary>
    /// One frame: GridSize.X samples on each of GridSize.Y vectors (beams) and GridSize.Z planes,
    /// each vector VectorIncrement bytes apart in its own unmanaged buffer.
    /// </summary>
    public partial class Frame : IDisposable
    {
        private NativeArray _data;

        public Frame(TimeStamp frameTime, IVector3D gridSize, int sampleSizeInBytes, SampleTypeEnum sampleType, FrameBuffer frameBuffer = null)
        {
            FrameTime = frameTime;
            Time1 = frameTime;
            GridSize = gridSize;
            SampleSize = sampleSizeInBytes;
            SampleType = sampleType;
            VectorIncrement = gridSize.X * sampleSizeInBytes;
            FrameBuffer = frameBuffer ?? new FrameBuffer();
            _data = new NativeArray(Math.Max(1, VectorIncrement * Math.Max(1, gridSize.Y) * Math.Max(1, gridSize.Z)));
        }

        public TimeStamp FrameTime { get; set; }

        public TimeStamp Time1 { get; set; }

        public IVector3D GridSize { get; private set; }

        public int SampleSize { get; }

        public SampleTypeEnum SampleType { get; set; }

        public int VectorIncrement { get; private set; }

        public byte ProcessLevel { get; set; }

        public bool CopiedFromCache { get; set; }

        public bool Enabled { get; private set; }

        public FrameFlagsEnum Flags { get; set; }

        public FrameBuffer FrameBuffer { get; }

        public bool IsDisposed => _data == null;

        public IntPtr FrameAddress() { return _data.Start; }

        public int AllocatedSize() { return _data.Length; }

        public bool ContainsFlag(FrameFlagsEnum flag) { return (Flags & flag) == flag; }

        public void EnableFrame(bool enable) { Enabled = enable; }

        public byte[] ToArray()
        {
            var bytes = new byte[_data.Length];
            Marshal.Copy(_data.Start, bytes, 0, bytes.Length);
            return bytes;
        }

        public void CopyFrom(byte[] bytes)
        {
            Marshal.Copy(bytes, 0, _data.Start, Math.Min(bytes.Length, _data.Length));
        }

        /// <summary>Copies the samples of another frame, vector by vector.</summary>
        public bool CopyFrameData(Frame source)
        {
            CopyData(FrameAddress(), VectorIncrement, source.FrameAddress(), source.VectorIncrement, Math.Min(GridSize.Y, source.GridSize.Y) * Math.Max(1, Math.Min(GridSize.Z, source.GridSize.Z)));
            return true;
        }

        /// <summary>Copies vectors from one buffer to another, each with its own stride.</summary>
        public static void CopyData(IntPtr destination, int destinationIncrement, IntPtr source, int sourceIncrement, int vectors)
        {
            var length = Math.Min(destinationIncrement, sourceIncrement);
            var line = new byte[length];
            for (var v = 0; v < vectors; v++)
            {
                Marshal.Copy(source + v * sourceIncrement, line, 0, length);
                Marshal.Copy(line, 0, destination + v * destinationIncrement, length);
            }
        }

        public void Dispose()
        {
            _data?.Dispose();
            _data = null;
        }
    }

    /// <summary>Allocates frames and tells whether frames are waiting in it.</summary>
    public partial class FrameBuffer
    {
        private readonly List<Frame> _frames = new List<Frame>();

        public Frame AllocateFrame(TimeStamp time, IVector3D gridSize, int sampleSizeInBytes, SampleTypeEnum sampleType)
        {
            var frame = new Frame(time, gridSize, sampleSizeInBytes, sampleType, this);
            lock (_frames)
            {
                _frames.Add(frame);
            }
            return frame;
        }

        public int TotalFrames()
        {
            lock (_frames)
            {
                _frames.RemoveAll(f => f.IsDisposed);
                return _frames.Count;
            }
        }

        public bool HasData()
        {
            lock (_frames)
            {
                _frames.RemoveAll(f => f.IsDisposed);
                return _frames.Count > 0;
            }
        }

        public void Flush()
        {
            lock (_frames)
            {
                _frames.Clear();
            }
        }
    }

    /// <summary>A copy of a frame's samples kept for later, or a reference to its memory.</summary>
    public partial class FrameCache : IDisposable
    {
        private NativeArray _copy;
        private readonly Frame _frame;

        public FrameCache(Frame frame, bool copyData)
        {
            FrameTime = frame.FrameTime;
            GridSize = frame.GridSize;
            VectorIncrement = frame.VectorIncrement;
            if (copyData)
            {
                _copy = new NativeArray(frame.AllocatedSize());
                Frame.CopyData(_copy.Start, _copy.Length, frame.FrameAddress(), _copy.Length, 1);
            }
            else
            {
                _frame = frame;
            }
        }

        private FrameCache(TimeStamp time, IVector3D gridSize, int vectorIncrement, byte[] data)
        {
            FrameTime = time;
            GridSize = gridSize;
            VectorIncrement = vectorIncrement;
            _copy = new NativeArray(Math.Max(1, data.Length));
            Marshal.Copy(data, 0, _copy.Start, data.Length);
        }

        public TimeStamp FrameTime { get; }

        public IVector3D GridSize { get; private set; }

        public int VectorIncrement { get; private set; }

        public IntPtr FrameData => _copy != null ? _copy.Start : _frame.FrameAddress();

        private int DataLength => _copy != null ? _copy.Length : _frame.AllocatedSize();

        /// <summary>Header (time, grid, increment) then the samples; the returned object ends the loan.</summary>
        public IDisposable ToBytes(out byte[] data)
        {
            data = new byte[40 + DataLength];
            BitConverter.TryWriteBytes(new Span<byte>(data, 0, 8), (double)FrameTime);
            BitConverter.TryWriteBytes(new Span<byte>(data, 8, 4), GridSize.X);
            BitConverter.TryWriteBytes(new Span<byte>(data, 12, 4), GridSize.Y);
            BitConverter.TryWriteBytes(new Span<byte>(data, 16, 4), GridSize.Z);
            BitConverter.TryWriteBytes(new Span<byte>(data, 20, 4), VectorIncrement);
            Marshal.Copy(FrameData, data, 40, DataLength);
            return new Loan();
        }

        public static FrameCache LoadFrom(byte[] data)
        {
            var grid = new IVector3D(BitConverter.ToInt32(data, 8), BitConverter.ToInt32(data, 12), BitConverter.ToInt32(data, 16));
            return new FrameCache(new TimeStamp(BitConverter.ToDouble(data, 0)), grid, BitConverter.ToInt32(data, 20), data.Skip(40).ToArray());
        }

        public void Dispose()
        {
            _copy?.Dispose();
            _copy = null;
        }

        private sealed class Loan : IDisposable
        {
            public void Dispose() { }
        }
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.ImageBuffer;

    /// <summary>Holds the frames of one stage (raw input or processing output) by time.</summary>
    public partial class ProcessingCache : DataModelBase
    {
        private readonly List<Frame> _frames = new List<Frame>();
        private readonly FrameBuffer _frameBuffer = new FrameBuffer();

        public int Count { get { lock (_frames) return _frames.Count; } }

        public IReadOnlyList<Frame> Frames { get { lock (_frames) return _frames.Where(f => !f.IsDisposed).ToList(); } }

        public void Add(Frame frame)
        {
            lock (_frames)
            {
                _frames.RemoveAll(f => f.FrameTime == frame.FrameTime);
                _frames.Add(frame);
                _frames.Sort((a, b) => a.FrameTime.CompareTo(b.FrameTime));
            }
        }

        public void Clear()
        {
            lock (_frames)
            {
                _frames.Clear();
            }
        }

        /// <summary>
        /// The last frame at or before the time, added or allocated from its frame buffer, or null;
        /// at FirstTime the first frame.
        /// </summary>
        public Frame GetFrame(TimeStamp time)
        {
            lock (_frames)
            {
                var frames = _frames.Union(_frameBuffer.LiveFrames()).OrderBy(f => f.FrameTime).Where(f => !f.IsDisposed);
                return time == TimeStamp.FirstTime ? frames.FirstOrDefault() : frames.LastOrDefault(f => f.FrameTime <= time);
            }
        }

        /// <summary>Creates a frame of the type and adds it to this cache.</summary>
        public Frame CreateFrame(TimeStamp time, IVector3D gridSize, SampleTypeEnum sampleType)
        {
            var frame = _frameBuffer.AllocateFrame(time, gridSize, SampleSizeFromType(sampleType), sampleType);
            Add(frame);
            return frame;
        }

        public FrameBuffer GetFrameBuffer() { return _frameBuffer; }

        public void SetSampleType(SampleTypeEnum sampleType, double time)
        {
            SetParameter(RecordParams.SampleType, sampleType, new TimeStamp(Math.Min(time, (double)TimeStamp.FirstTime)));
        }

        public void ExecuteFlushFrames()
        {
            Clear();
            _frameBuffer.Flush();
        }

        /// <summary>Bytes per sample of a sample type.</summary>
        public int SampleSizeFromType(SampleTypeEnum sampleType)
        {
            switch (sampleType)
            {
                case SampleTypeEnum.Byte:
                case SampleTypeEnum.GrayScale:
                case SampleTypeEnum.Unsigned8bit:
                case SampleTypeEnum.Interleaved_UInt8:
                case SampleTypeEnum.ImagePPP_8_toDisp:
                case SampleTypeEnum.TDSynThByteBmode:
                case SampleTypeEnum.BmodeVFUProc:
                    return 1;
                case SampleTypeEnum.Byte2422:
                case SampleTypeEnum.RxRy_8_8:
                case SampleTypeEnum.Interleaved_UInt16:
                case SampleTypeEnum.PowerOnlyMapRGB:
                case SampleTypeEnum.k3Qk:
                case SampleTypeEnum.k3DFrame:
                    return 2;
                case SampleTypeEnum.Int8x3:
                case SampleTypeEnum.Flow3DRGB:
                    return 3;
                case SampleTypeEnum.IQ:
                case SampleTypeEnum.ZrhoIQ_16:
                case SampleTypeEnum.Float32bit:
                case SampleTypeEnum.IPP_32f:
                case SampleTypeEnum.RxIxRyIy_8_8_8_8:
                case SampleTypeEnum.Rgb32:
                case SampleTypeEnum.Color:
                case SampleTypeEnum.PowerOnlyRGB:
                case SampleTypeEnum.Alsaren_PwdJK_3D_32:
                    return 4;
                default:
                    return 1;
            }
        }
    }
}
