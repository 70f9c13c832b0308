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

        public override string ToString() => FormattableString.Invariant($"{Type} ({Rect.X},{Rect.Y} {Rect.Width}x{Rect.Height}) {CmPerPixel} cm/pixel #{Index}");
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
        /// <summary>The record of the mode record that owns this cache.</summary>
        public DataModelBase GetRecord() { return ModeRecord?.Record; }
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

    /// <summary>Names of sample kinds as the frames report them: a flow volume's are 32-bit flow samples.</summary>
    public static partial class SampleType
    {
        public const SampleTypeEnum eFlow = SampleTypeEnum.Alsaren_PwdJK_3D_32;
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
    public partial class BitmapInfo
    {
        /// <summary>The renderer has written the render buffer: all of it is to be drawn.</summary>
        public void InvalidateRenderBuffer(IRenderManager renderManager)
        {
            UpdateToRender(true, renderManager);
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

