// Stand-in for the host: the types and members the spatial-compounding units (VFusion, OTVF,
// VFU transformer, V2S) use from the host's assemblies.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.Exceptions { internal static class NamespaceMarker { } }

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>Compounding (OTVF) strategies; the default is none.</summary>
    public enum OTVFStrategy
    {
        None = 0,
        Off = None,
        OTVF0,
        OTVF1,
        OTVF2,
        OTVF,
        intp,
        PrepropFlux,
        Custom,
        Adv,
        AdvC,
        FreeHand,
        CRI,
        ClutterNone,
        Vibrato,
        RotationError,
        FusionAcrossZonesIncreasingOrder,
        SingleAcrossZonesIncreasingOrder,
    }

    /// <summary>Geometry kinds of the tilt-to-centre interpolators.</summary>
    public enum OTVFCenterType
    {
        Linear,
        Convex,
        VirtualConvex,
    }
}

namespace Alsaren.Infrastructure.Utilities
{
    /// <summary>Array geometries of a curved probe.</summary>
    public enum ProbeType
    {
        Curve,
        Phased,
    }
}

namespace Alsaren.DataManager.Data
{
    /// <summary>
    /// The compounding parameters handed to the native compounding library (by reference, in
    /// this field order).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial class VFusionParameters
    {
        public int VFusionLevel;
        public int ReferenceFrameIndex;
        public int Width;
        public int Height;
        public int OutputWidth;
        [MarshalAs(UnmanagedType.U1)] public bool Cine;
        [MarshalAs(UnmanagedType.U1)] public bool isSmartFocus;
        [MarshalAs(UnmanagedType.U1)] public bool NeedleEnhanceOn;
        [MarshalAs(UnmanagedType.U1)] public bool NeedleEnhanceV2On;
        [MarshalAs(UnmanagedType.U1)] public bool IsUseAfterConvexNeedle;
        [MarshalAs(UnmanagedType.U1)] public bool ConvexProbe;
        [MarshalAs(UnmanagedType.U1)] public bool LinearScan;
        [MarshalAs(UnmanagedType.U1)] public bool TView;
        [MarshalAs(UnmanagedType.U1)] public bool IsPlaneWave;
        [MarshalAs(UnmanagedType.U1)] public bool IgnoreMotion;
        public double NeedleEnhanceAngle;
        public double NeedleAdjustGain;
        public double _needleGain;
        public double NeedleEnhanceV2Angle;
        public int NeedleEnhanceV2AngleIndex;
        public int NeedleEnhanceV2AngleCount;
        public double NeedleEnhanceV2DefaultAngle;
        public double DepthStart;
        public double DepthEnd;
        public double ScanMaxWidth;
        public double OrigoY;
        public double Focus;
        public OTVFStrategy OtvfStrategy;
        public int FilterTimes;
        public double FilterMethod;
        public int EdgeThreshold;

        /// <summary>True when there is one valid-length list per level, each with one entry per beam.</summary>
        public bool checkDataSize(IList<int[]> lengths)
        {
            if (lengths == null || lengths.Count == 0 || lengths.Count != Math.Max(1, VFusionLevel))
                return false;
            foreach (var item in lengths)
            {
                if (item == null || item.Length != Height)
                    return false;
            }
            return true;
        }
    }

    /// <summary>One steered frame of a compounding set, as the native library reads it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct VFusionFrameParam
    {
        public double FrameTilt;
        public double FrameTime;
        public double PhaseOffSet;
        public double VFusionAngle;
        public double FrameOffSet;
        private int _validFrame;
        private int _changedFrame;

        public bool ValidFrame { get => _validFrame != 0; set => _validFrame = value ? 1 : 0; }

        public bool ChangedFrame { get => _changedFrame != 0; set => _changedFrame = value ? 1 : 0; }
    }
}

namespace Alsaren.MathLib
{
    /// <summary>A float array in unmanaged memory, indexed from an address.</summary>
    public partial struct FloatPtr
    {
        private readonly IntPtr _start;

        public FloatPtr(IntPtr start) { _start = start; }

        public unsafe float this[int index]
        {
            get => ((float*)_start)[index];
            set => ((float*)_start)[index] = value;
        }

        public static explicit operator IntPtr(FloatPtr p) { return p._start; }
    }

    /// <summary>An int array in unmanaged memory, indexed from an address.</summary>
    public partial struct VIntPtr
    {
        private readonly IntPtr _start;

        public VIntPtr(IntPtr start) { _start = start; }

        public unsafe int this[int index]
        {
            get => ((int*)_start)[index];
            set => ((int*)_start)[index] = value;
        }

        public static explicit operator IntPtr(VIntPtr p) { return p._start; }
    }
}

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>Extra sample-type bits the compounding units or into a SampleTypeEnum.</summary>
    [Flags]
    public enum SampleTypeEnumEx
    {
        VCell = 0x10000,
        VRaw = 0x20000,
    }

    /// <summary>Processing levels of the evaluation pre-processing chain.</summary>
    public enum EvaPreprocessLevel : byte
    {
        None = 0,
        V2Filter = 2,
    }

    /// <summary>Result codes of a processing step.</summary>
    public static partial class ProcessStatus
    {
        public const ProcessMgr.RunResult ProcessSucceed = ProcessMgr.RunResult.Success;
    }

}

namespace Alsaren.Infrastructure
{
    /// <summary>Platform checks on the OS information.</summary>
    public static partial class AlsarenOsPlatformExtensions
    {
        public static bool IsWin(OsInfo os) { return os.IsWin(); }
    }

    /// <summary>Directory operations.</summary>
    public static partial class AlsarenDirectory
    {
        public static void CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); }
    }
}

namespace Alsaren.Infrastructure.Interfaces
{
    /// <summary>Collects timing figures of the processing steps.</summary>
    public interface IRuntimePerformance
    {
        void Report(string name, double milliseconds, bool saveToFile = false);
    }
}

namespace Alsaren.Infrastructure.Utilities
{
    public static partial class ArrayCache
    {
        public static System.Buffers.ArrayPool<double> Double => System.Buffers.ArrayPool<double>.Shared;
    }
}

namespace Alsaren.DataManager.Data
{
    /// <summary>
    /// Comparisons of real numbers within a small tolerance; in the namespace every file that
    /// calls them names (the compounding units, DopAudioPlay, the time-motion displays).
    /// </summary>
    public static partial class NumericExtension
    {
        public static bool NearlyEqual(this double a, double b)
        {
            return Math.Abs(a - b) < 1e-6;
        }
    }
}

namespace Alsaren.Utilities
{
    using Alsaren.DataManager.Data;

    public static partial class NumericTools
    {
        public static bool AlmostEquals(this double a, double b)
        {
            return AlmostEquals(a, b, 1e-6);
        }

        public static bool AlmostEquals(double a, TimeStamp b)
        {
            return AlmostEquals(a, (double)b, 1e-6);
        }
    }
}

namespace Alsaren.MathLib
{
    /// <summary>A region size in pixels.</summary>
    public partial struct IppiSize
    {
        public IppiSize(int width, int height) { width_ = width; height_ = height; }

        private readonly int width_;
        private readonly int height_;

        public int Width => width_;

        public int Height => height_;
    }

    /// <summary>Image primitives on unmanaged rows.</summary>
    public static partial class vip
    {
        /// <summary>Copies a region of bytes row by row, each buffer with its own row step.</summary>
        public static void Copy_8u_C1R(IntPtr src, int srcStep, IntPtr dst, int dstStep, IppiSize roi)
        {
            var row = new byte[roi.Width];
            for (var y = 0; y < roi.Height; y++)
            {
                Marshal.Copy(src + y * srcStep, row, 0, roi.Width);
                Marshal.Copy(row, 0, dst + y * dstStep, roi.Width);
            }
        }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct TimeStamp
    {
        public double Time => _value;
    }

    public partial struct IVector3D
    {
        public static readonly IVector3D Zero = new IVector3D(0, 0, 0);
    }

    public partial struct DVector3D
    {
        public static readonly DVector3D Zero = new DVector3D(0, 0, 0);
    }
}

namespace Alsaren.DataManager.ImageBuffer
{
    using System.Linq;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Infrastructure;

    public partial class Frame
    {
        /// <summary>The steering angle of the frame.</summary>
        public double SAngle { get; set; }

        /// <summary>Gives the frame a data id and a volume slice.</summary>
        public void ForceSetProfile(int dataId, int volumeLocation)
        {
            DataId = dataId;
            _volumeLocation = volumeLocation;
        }

        /// <summary>Writes the samples to a file in the folder, named by the frame time.</summary>
        public void Dump(string folder)
        {
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, FrameTime + ".raw"), ToArray());
        }

        /// <summary>Writes the first vectors (lines) of the frame to a file in the folder.</summary>
        public void Dump(string folder, int lines)
        {
            System.IO.Directory.CreateDirectory(folder);
            var bytes = ToArray();
            Array.Resize(ref bytes, Math.Min(bytes.Length, Math.Max(0, lines) * VectorIncrement));
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, FrameTime + ".raw"), bytes);
        }

        /// <summary>A frame over memory owned elsewhere; the buffer it came from is not kept.</summary>
        public static Frame CreateFrame(IntPtr data, IVector3D gridSize, int vectorIncrement, int sampleSize, TimeStamp time, FrameBuffer frameBuffer)
        {
            return CreateFrame(data, gridSize, vectorIncrement, sampleSize, time);
        }

        /// <summary>
        /// The input frame search: among at most limit earlier frames of the buffer taken after
        /// effectiveOtvfOffset, the earliest (min) or the latest one; null when there is none.
        /// </summary>
        public Frame FindNeighbour(SearchTypeEnum searchType, bool min, int limit, double effectiveOtvfOffset)
        {
            var earlier = FrameBuffer.LiveFrames()
                .Where(f => f.FrameTime < FrameTime && (double)f.FrameTime > effectiveOtvfOffset && f.SampleType == SampleType)
                .OrderByDescending(f => f.FrameTime).Take(limit).ToList();
            return min ? earlier.LastOrDefault() : earlier.FirstOrDefault();
        }
    }

    public partial class FrameBuffer
    {
        /// <summary>Taken by writers that replace the samples of a frame of this buffer.</summary>
        public object SyncRoot => _frames;
    }
}

namespace Alsaren.DataManager.Memory
{
    public static partial class NativeMemory
    {
        public static void Copy(IntPtr destination, IntPtr source, long length)
        {
            Copy(destination, source, checked((int)length));
        }
    }
}

namespace Alsaren.DataManager.Utilities
{
    public partial class NativeArray
    {
        public NativeArray(long length) : this(checked((int)length)) { }
    }
}

namespace Alsaren.DataManager.Base
{
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Infrastructure;

    /// <summary>
    /// Parameters of one acquisition (data id) of a mode, each data id with its own store, and
    /// reads of the latest value.
    /// </summary>
    public partial class DataModelBase
    {
        private readonly Dictionary<int, DataModelBase> _byDataId = new Dictionary<int, DataModelBase>();

        private DataModelBase OfDataId(int dataId)
        {
            lock (_byDataId)
            {
                if (!_byDataId.TryGetValue(dataId, out var store))
                    _byDataId[dataId] = store = new DataModelBase();
                return store;
            }
        }

        public void SetParameter<T>(int dataId, RecordParams param, T value, TimeStamp time)
        {
            OfDataId(dataId).SetParameter(param, value, time);
        }

        public bool TryGetParameter<T>(int dataId, RecordParams param, ref T value, TimeStamp time)
        {
            if (!OfDataId(dataId).TryGetParameter(param, out T found, time))
                return false;
            value = found;
            return true;
        }

        public bool TryGetParameter<T>(int dataId, RecordParams param, ref T value)
        {
            return TryGetParameter(dataId, param, ref value, TimeStamp.LastTime);
        }

        public bool TryGetParameter<T>(int dataId, RecordParams param, out T value, TimeStamp time, ParamCategoryEnum category = default)
        {
            return OfDataId(dataId).TryGetParameter(param, out value, time);
        }

        public bool TryGetParameter(RecordParams param, out object value)
        {
            return TryGetParameter(param, out value, TimeStamp.LastTime);
        }

        /// <summary>A recorded list: the values of valueParam (its times are kept in timeParam).</summary>
        public bool TryGetParameter(RecordParams timeParam, RecordParams valueParam, out object value)
        {
            return TryGetParameter(valueParam, out value, TimeStamp.LastTime);
        }

        public T GetDirectValue<T>(RecordParams param, T defaultValue)
        {
            return GetParameter(param, defaultValue, TimeStamp.LastTime);
        }

        public T GetDirectValue<T>(RecordParams param, TimeStamp time, T defaultValue)
        {
            return GetParameter(param, defaultValue, time);
        }
    }
}

namespace Alsaren.DataManager.Modes
{
    public partial class ModeRecord
    {
        private readonly Dictionary<double, IntPtr> _maskFrames = new Dictionary<double, IntPtr>();
        private readonly HashSet<double> _convexNeedleFrames = new HashSet<double>();

        /// <summary>The mode's name (B, CBISync, ...): here its kind's description.</summary>
        public string ModeName => Kind().Description;

        /// <summary>The needle mask of the frame at the time, allocated on first use (one byte per sample).</summary>
        public IntPtr CalculateMaskFramePtr(double time)
        {
            lock (_maskFrames)
            {
                if (!_maskFrames.TryGetValue(time, out var mask))
                {
                    var frame = ProcessingOutput.GetFrame(new Data.TimeStamp(time));
                    mask = Marshal.AllocHGlobal(Math.Max(1, frame?.AllocatedSize() ?? 1));
                    _maskFrames[time] = mask;
                }
                return mask;
            }
        }

        public void ResetMaskFrameDictionary()
        {
            lock (_maskFrames)
            {
                foreach (var mask in _maskFrames.Values)
                    Marshal.FreeHGlobal(mask);
                _maskFrames.Clear();
            }
        }

        /// <summary>Marks the frame at the time as a convex-needle frame.</summary>
        public void AllocateConvexNeedleFramePtr(double time)
        {
            lock (_convexNeedleFrames)
                _convexNeedleFrames.Add(time);
        }

        public void ResetConvexNeedleFrameDictionary()
        {
            lock (_convexNeedleFrames)
                _convexNeedleFrames.Clear();
        }
    }
}

namespace Alsaren.DataManager.Render
{
    using Alsaren.DataManager.Records;

    public partial class RenderRecord
    {
        /// <summary>The record drawn through this render record.</summary>
        public Record Record { get; set; }

        public Record GetRecord() { return Record; }
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.ImageBuffer;

    public partial class ProcessingCache
    {
        /// <summary>The grid size of the frame at the time, or zero when there is none.</summary>
        public IVector3D GetGridSize(TimeStamp time)
        {
            return GetFrame(time)?.GridSize ?? IVector3D.Zero;
        }
    }
}
