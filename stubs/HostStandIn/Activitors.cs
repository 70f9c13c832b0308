// Stand-in for the host: what the activitor units (elasto, shear wave, TherapyI, flow, Doppler,
// pulse wave velocity) use of it: push settings, frame data ids and focus, parameter reads, the
// frames of a time range, Doppler audio file arguments.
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
    /// <summary>The data ids (Frame.DataId) of the parts of a shear-wave acquisition.</summary>
    public static partial class DataIDs
    {
        public const int IQOdd = 1;
        public const int IQEven = 2;
        public const int IQCombined = 3;
    }
}

namespace Alsaren.DataManager.ImageBuffer
{
    public partial class Frame
    {
        /// <summary>The focus (for shear-wave frames the region) the frame was acquired with.</summary>
        public int Focus { get; set; }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct IVector3D
    {
        /// <summary>One vector of x samples.</summary>
        public IVector3D(int x) : this(x, 1, 1) { }
    }
}

namespace Alsaren.DataManager.Base
{
    using Alsaren.DataManager.Infrastructure;

    public partial class DataModelBase
    {
        public T GetDirectValue<T>(RecordParams param, TimeStamp time)
        {
            return GetParameter(param, default(T), time);
        }
    }
}

namespace Alsaren.DataManager.Utilities
{
    public partial class NativeArray
    {
        /// <summary>The address offset bytes from the start.</summary>
        public IntPtr Address(int offset) { return Start + offset; }
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.ImageBuffer;

    public partial class ProcessingCache
    {
        /// <summary>
        /// The frames from the interval's start to its end, both included, in time order: those added
        /// to the cache and those allocated from its frame buffer.
        /// </summary>
        public Frame[] GetFrames(TimeInterval interval)
        {
            lock (_frames)
            {
                return _frames.Union(_frameBuffer.LiveFrames())
                    .Where(f => f.FrameTime >= interval.Start && f.FrameTime <= interval.End && !f.IsDisposed)
                    .OrderBy(f => f.FrameTime).ToArray();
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

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>The processing priority a mode asks for.</summary>
    public enum ProcessPriority
    {
        Dop,
    }
}

namespace Alsaren.DataManager.Modes
{
    public partial class LiveModeRecord
    {
        /// <summary>The acquisition stream the mode's frames come in on.</summary>
        public int StreamId { get; set; }
    }
}

// The members below are also declared by the time-motion displays' stand-in (TimeMotion.cs); keep one.
namespace Alsaren.DataManager.Render
{
    using Alsaren.DataManager.Modes;

    public partial class RenderRecord
    {
        /// <summary>The mode records drawn through this render record.</summary>
        public List<ModeRecord> ReferenceModes { get; } = new List<ModeRecord>();

        public IList<ModeRecord> GetReferenceModes() { return ReferenceModes; }
    }
}
