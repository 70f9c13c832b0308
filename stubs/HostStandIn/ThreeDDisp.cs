// Stand-in for the host: the types and members the 3D display unit (ThreeDDisp) uses from the
// host's assemblies. Plain data types and services; nothing is drawn on a screen.
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Processing;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>The kind of 2D image a view port shows.</summary>
    public enum ViewPortType
    {
        B,
        M,
        CF,
        Panoramic,
    }

    /// <summary>A view port of a 3D display: its kind, screen rectangle and scale.</summary>
    public partial class D3ViewPort
    {
        public D3ViewPort(ViewPortType type, IntRect rect, double cmPerPixel, int index)
        {
            Type = type;
            Rect = rect;
            CmPerPixel = cmPerPixel;
            Index = index;
        }

        public ViewPortType Type { get; }

        public IntRect Rect { get; }

        public double CmPerPixel { get; }

        public int Index { get; }
    }
}

namespace Alsaren.Infrastructure.Annotations
{
    /// <summary>Marks a parameter that is never null.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.Modes;

    public partial class ProcessingCache
    {
        /// <summary>The mode record this cache belongs to.</summary>
        public ModeRecord Owner { get; internal set; }

        /// <summary>The record of the mode record that owns this cache.</summary>
        public DataModelBase GetRecord() { return Owner?.Record; }
    }
}

namespace Alsaren.DataManager.Geometry
{
    using Alsaren.DataManager.Modes;

    /// <summary>
    /// The beam geometry of a scan at a time, read from the parameters of its processing cache:
    /// grid (from the frame at that time, else GridSize), depth range, sector width and tilt of the
    /// beams and of the elevation planes (radians), and, where given, one angle per beam and per
    /// plane.
    /// </summary>
    public partial class BeamLevelGeometry
    {
        protected IVector3D _gridSize;
        protected double _depthStart;
        protected double _depthEnd;
        protected double[] _vectorAngles;
        protected double[] _imageAngles;
        protected bool _variableImageSpacing;
        protected DVector3D _origo;
        protected double _tiltOrigo;
        protected int _startSweepPos;
        protected double _volumeShift;
        protected double _width;
        protected double _tilt;
        protected double _elevationWidth;
        protected double _elevationTilt;

        public BeamLevelGeometry(ProcessingCache input, TimeStamp time, ModeTypeBase modeType)
        {
            ModeType = modeType;
            var frame = input.GetFrame(time);
            _gridSize = frame != null ? frame.GridSize : input.GetParameter(RecordParams.GridSize, default(IVector3D), time);
            _depthStart = input.GetParameter(RecordParams.DepthStart, 0.0, time);
            _depthEnd = input.GetParameter(RecordParams.DepthEnd, 0.0, time);
            _width = input.GetParameter(RecordParams.BeamWidth, 0.0, time);
            _tilt = input.GetParameter(RecordParams.BeamTilt, 0.0, time);
            _elevationWidth = input.GetParameter(RecordParams.ElevationWidth, 0.0, time);
            _elevationTilt = input.GetParameter(RecordParams.ElevationTilt, 0.0, time);
            _vectorAngles = input.GetParameter<double[]>(RecordParams.VectorAngles, null, time);
            _imageAngles = input.GetParameter<double[]>(RecordParams.ElevationAngles, null, time);
            _variableImageSpacing = _vectorAngles != null && _imageAngles != null;
            _origo = input.GetParameter(RecordParams.Origo, default(DVector3D), time);
            _tiltOrigo = input.GetParameter(RecordParams.TiltOrigo, 0.0, time);
            _startSweepPos = input.GetParameter(RecordParams.StartSweepPosition, 0, time);
            _volumeShift = input.GetParameter(RecordParams.VolumeShift, 0.0, time);
        }

        public ModeTypeBase ModeType { get; }

        public IVector3D GridSize => _gridSize;

        public double DepthStart => _depthStart;

        public double DepthEnd => _depthEnd;

        public double[] VectorAngles => _vectorAngles;

        public DVector3D Origo => _origo;
    }
}

namespace Alsaren.DataManager.Base
{
    public partial class DataModelBase
    {
        /// <summary>Raises a notification without a value.</summary>
        public void Raise(UpdateIdEnum id)
        {
            Raise(id, null);
        }
    }

    public partial struct ProcessUnitParam<T>
    {
        public static implicit operator T(ProcessUnitParam<T> param) { return param.Current; }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct IVector3D
    {
        /// <summary>Planes of a volume.</summary>
        public int Planes => Z;

        public void Deconstruct(out int x, out int y, out int z)
        {
            x = X;
            y = Y;
            z = Z;
        }
    }

    /// <summary>Names of sample kinds as the frames report them.</summary>
    public static partial class SampleType
    {
        public const SampleTypeEnum eFlow = SampleTypeEnum.eFlow;
    }

    /// <summary>A key and a value.</summary>
    public partial struct Pair<TKey, TValue>
    {
        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }

    /// <summary>Sizes in bytes of the basic types.</summary>
    public static partial class SizeOfConstants
    {
        public const int Int32 = sizeof(int);
    }
}

namespace Alsaren.Infrastructure.DataTypes
{
    public partial struct IntRect
    {
        /// <summary>A rectangle from coordinates in any unit, rounded to whole pixels.</summary>
        public IntRect(double x, double y, double width, double height)
            : this((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(width), (int)Math.Round(height))
        {
        }

        public static readonly IntRect Empty = new IntRect(0, 0, 0, 0);

        /// <summary>True for a rectangle without area.</summary>
        public bool IsEmpty => Width <= 0 || Height <= 0;

        /// <summary>Moves the rectangle by dx across and dy down.</summary>
        public void Offset(int dx, int dy)
        {
            X += dx;
            Y += dy;
        }
    }
}

namespace Alsaren.DataManager.ImageBuffer
{
    public partial class FrameBuffer
    {
        /// <summary>Takes a frame out of the buffer and frees it.</summary>
        public void RemoveFrame(Frame frame)
        {
            lock (_frames)
            {
                _frames.Remove(frame);
            }
            frame.Dispose();
        }
    }
}

namespace Alsaren.DataManager.Render
{
    using Alsaren.DataManager.Utilities;

    /// <summary>
    /// The render buffer is where a unit's renderer writes; InvalidateRenderBuffer hands it to
    /// the back buffer that is shown.
    /// </summary>
    public partial class BitmapInfo
    {
        private readonly object _renderLock = new object();
        private NativeArray _renderBuffer;

        public NativeArray RenderBuffer
        {
            get
            {
                var length = Stride * PixelHeight;
                if (_renderBuffer == null || _renderBuffer.Length != length)
                {
                    _renderBuffer?.Dispose();
                    _renderBuffer = new NativeArray(length);
                }
                return _renderBuffer;
            }
        }

        public IDisposable LockRenderBuffer()
        {
            return new Alsaren.DataManager.Process.MonitorWait(_renderLock);
        }

        /// <summary>Copies the render buffer into the back buffer and marks it all for drawing.</summary>
        public void InvalidateRenderBuffer(IRenderManager renderManager)
        {
            using (LockRenderBuffer())
            {
                var buffer = RenderBuffer;
                Memory.NativeMemory.Copy(BackBuffer.Start, buffer.Start, Math.Min(buffer.Length, BackBuffer.Length));
            }
            UpdateToRender(true, renderManager);
        }
    }

}

namespace Alsaren.DataManager.Infrastructure
{
    using Alsaren.DataManager.Render;

    public static partial class RenderManagerEx
    {
        /// <summary>Hands a bitmap to the render manager; all of it is to be drawn.</summary>
        public static void SetBitmapData(this IRenderManager renderManager, BitmapInfo bitmapInfo)
        {
            bitmapInfo?.ClearDirtyRect(true);
        }
    }
}

namespace Alsaren.DataManager.Memory
{
    public static partial class NativeMemory
    {
        /// <summary>True when the two ranges hold the same bytes.</summary>
        public static unsafe bool CompareMemory(IntPtr a, IntPtr b, int length)
        {
            return new ReadOnlySpan<byte>((void*)a, length).SequenceEqual(new ReadOnlySpan<byte>((void*)b, length));
        }
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    public abstract partial class ImagelutProxy
    {
        /// <summary>The cache the tables are written to.</summary>
        public void SetProcessCacheOut(object processCacheOut)
        {
            _processCacheOut = processCacheOut;
        }
    }

    public enum DisplayTypeEnum
    {
        Velocity,
        Power,
        DualDirectionalPower,
        PowerBrightnessDirectedPower,
        FImDisplayCorrMap1,
    }
}

namespace Alsaren.Infrastructure
{
    /// <summary>Named time measurements; the stand-in measures nothing.</summary>
    public static partial class SmallProfile
    {
        public static IDisposable Exec(string name)
        {
            return new Scope();
        }

        private sealed class Scope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public interface IExceptionReporter
    {
        void ReportCriticalException(Exception exception);
    }
}

namespace Alsaren.DataManager.Infrastructure
{
    using System.Runtime.InteropServices;

    /// <summary>3D render modes; NewHQ and above need the machine's support.</summary>
    public enum RenderMode3D
    {
        SurfSmooth = 0,
        SurfTexture = 1,
        MaxIP = 2,
        MinIP = 3,
        XRay = 4,
        NewHQ = 5,
    }

    /// <summary>The 3D overview (work module) the user chose.</summary>
    public enum OverviewState
    {
        None = 0,
        Render = 1,
        VocalAssistant = 8,
    }

    public enum UI_RENDER_IMAGING_TYPE
    {
        eRISurface = 0,
        eRIMaxIP = 1,
        eRIMinIP = 2,
        eRIXRay = 3,
    }

    /// <summary>Slots of a unit's mode records.</summary>
    public enum DataManageMessageParams
    {
        V1ModeRecord = 0,
        V2ModeRecord = 1,
    }

    public enum VidRecordMode
    {
        Video_Only = 0,
        Video_With_PIC = 1,
    }

    /// <summary>One light of the 3D renderer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Light3D
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool moveEnable;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] dir;
    }

    /// <summary>The lights of the 3D renderer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MultiLights
    {
        public Light3D MainLight;
        public Light3D SubLight1;
        public Light3D SubLight2;
    }
}

namespace Alsaren.Infrastructure.Collections
{
    using System.Linq;

    /// <summary>An object known by a name.</summary>
    public interface INamedObject<out TName>
    {
        TName Name { get; }
    }

    /// <summary>Objects looked up by their names.</summary>
    public interface INamedList<in TName, T> : IEnumerable<T>
    {
        /// <summary>The object of the name, or null when none has it.</summary>
        T TryGetItem(TName name);
    }

    /// <summary>A list of named objects; the owner is not used here.</summary>
    public partial class NamedList<TName, T> : List<T>, INamedList<TName, T> where T : class, INamedObject<TName>
    {
        public NamedList(object owner, int capacity) : base(capacity)
        {
        }

        public T TryGetItem(TName name)
        {
            return this.FirstOrDefault(item => EqualityComparer<TName>.Default.Equals(item.Name, name));
        }
    }
}

namespace Alsaren.DataManager.Memory
{
    /// <summary>Reads and writes floats of unmanaged memory by index.</summary>
    public sealed partial class FloatAccessor
    {
        private readonly IntPtr _start;

        public FloatAccessor(IntPtr start, long count)
        {
            _start = start;
            Count = count;
        }

        public long Count { get; }

        public unsafe float this[int index]
        {
            get => ((float*)_start)[index];
            set => ((float*)_start)[index] = value;
        }
    }

    /// <summary>Reads and writes 16-bit integers of unmanaged memory by index.</summary>
    public sealed partial class ShortAccessor
    {
        private readonly IntPtr _start;

        public ShortAccessor(IntPtr start, long count)
        {
            _start = start;
            Count = count;
        }

        public long Count { get; }

        public unsafe short this[int index]
        {
            get => ((short*)_start)[index];
            set => ((short*)_start)[index] = value;
        }
    }
}

namespace Alsaren.Infrastructure
{
    /// <summary>A file stream of the host.</summary>
    public partial class AlsarenFileStream : System.IO.FileStream
    {
        public AlsarenFileStream(string path, System.IO.FileMode mode) : base(path, mode)
        {
        }
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    /// <summary>The parameters of one scan conversion.</summary>
    public partial class GraphTransformParam
    {
    }

    /// <summary>
    /// A software scan converter drawing into a view port. The stand-in converts nothing: a
    /// conversion reports failure and leaves the bitmap as it is.
    /// </summary>
    public partial class GraphTransformer
    {
        public IntRect ViewPort { get; set; }

        public ProcessMgr.RunResult SwSconv2DPureGraphTransform(GraphTransformParam param, Utilities.NativeArray bitmap, IntRect dirtyRect)
        {
            return ProcessMgr.RunResult.Fail;
        }
    }
}

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>How the follicles of a 3D follicle measurement are edited.</summary>
    public enum FollicleEditTypeEnum
    {
        None = 0,
        Reset = 1,
        Add = 2,
        Delete = 3,
        Merge = 4,
        Split = 5,
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    public static partial class DisplaySetting
    {
        /// <summary>Bytes per row of a bitmap of the format, rows aligned to 4 bytes.</summary>
        public static int GetDisplaySpace(BfColorFormat format, int width)
        {
            var bitsPerPixel = format == BfColorFormat.Gray8 || format == BfColorFormat.Depth8 || format == BfColorFormat.Format8bppIndexed ? 8
                : format == BfColorFormat.PixRGBA64 ? 64 : 32;
            return GetDisplaySpace(bitsPerPixel, width);
        }
    }
}
