// Stand-in for the host: the services, parameter groups and graph transforms that the library's
// algorithm factory (DopActivitor/Alg.cs) and the algorithms it creates use. Plain: parameter
// groups hold their fields, services are looked up in a table, graph transforms keep what is set.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.Infrastructure
{
    /// <summary>Services by type.</summary>
    public static partial class ServiceManager
    {
        public static ServiceContainer Instance { get; } = new ServiceContainer();
    }

    /// <summary>Holds one service per type; a type not added gives null.</summary>
    public partial class ServiceContainer
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void AddService<T>(T service)
        {
            lock (_services)
                _services[typeof(T)] = service;
        }

        public T GetService<T>() where T : class
        {
            lock (_services)
                return _services.TryGetValue(typeof(T), out var service) ? (T)service : null;
        }
    }
}

namespace Alsaren.DataManager.Process
{
    public partial class ImagePP
    {
        /// <summary>A value of section+suffix, else of the section alone, else the default.</summary>
        public T GetValue<T>(string section, string suffix, string tag, T def)
        {
            return ImagePPEx.GetValue(this, section, suffix, tag, def);
        }

        /// <summary>An element of a list of section+suffix, else of the section alone, else the default.</summary>
        public T GetParamInArray<T>(string section, string suffix, string tag, int pos, T def)
        {
            return GetParamInArray(section + suffix, tag, pos, GetParamInArray(section, tag, pos, def));
        }
    }

    /// <summary>A scan converter: geometry and tables are set by parameter, per data kind.</summary>
    public partial interface IGraphTransform : IDisposable
    {
    }

    /// <summary>What the three scan converters share: the ImagePP they are made with.</summary>
    public abstract partial class GraphTransformBase : IGraphTransform
    {
        protected GraphTransformBase(ImagePP imagePP) { ImagePP = imagePP; }

        public ImagePP ImagePP { get; private set; }

        public void Dispose() { ImagePP = null; }
    }

    /// <summary>The managed scan converter.</summary>
    public partial class VGraphTransform : GraphTransformBase
    {
        public VGraphTransform(ImagePP imagePP) : base(imagePP) { }
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    using Alsaren.DataManager.Process;

    /// <summary>The scan converter of the Windows graphics library.</summary>
    public partial class GraphTransformerProxy : GraphTransformBase
    {
        public GraphTransformerProxy(ImagePP imagePP) : base(imagePP) { }
    }

    /// <summary>The scan converter of the native graphics library.</summary>
    public partial class GraphTransformerProxyNative : GraphTransformBase
    {
        public GraphTransformerProxyNative(ImagePP imagePP) : base(imagePP) { }
    }
}

namespace Alsaren.DataManager.ParameterGroup
{
    /// <summary>
    /// Parameters of the colour-flow engine, handed to it by reference: frame geometry, ensemble
    /// and the display mode it computes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct CFMLibParams
    {
        public int SamplesPerVector;
        public int NumberOfVectors;
        public int EnsembleSize;
        public int InputVectorIncrement;
        public int OutputVectorIncrement;
        public int DisplayMode;
    }

    /// <summary>Singular-value wall filter settings of one frame.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct SvdWallFilterParams
    {
        public bool Enable;
        public int LowRank;
        public int HighRank;
    }
}

namespace Alsaren.DataManager.Modes
{
    /// <summary>Settings of the VMI flow enhancement.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct VmiParams
    {
        public bool Enabled;
        public int Coef1;
        public int Coef2;
        public float Coef3;
        public bool DoLowPassFilter;
        public float Scalingfactor;
        public float Sigma;
    }

    /// <summary>Affine maps of flow onto tissue and of the motion between frames, 3x3 row-major.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct AffineCorrectParams
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public float[] FlowAffine;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public float[] MotionAffine;
    }

    /// <summary>
    /// Settings and state of the automatic dynamic range control, passed by reference to native
    /// code. The TGC points, splice and focus positions are fixed arrays of MaxPoints; the getters
    /// give those arrays themselves, the setters copy into them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial class DynamicRangeParms
    {
        public const int MaxPoints = 64;

        public RunModeEnum _runMode;
        public int _autoDRTurnOn, _autoDRBase, _autoDRTurnPoint, _binNum, _blockBHoleSize, _blockHeight, _blockTHoleSize, _isContrastDR, _focusSize, _spliceSize, _kernalHeight, _kernelx, _kernely, _lastCompoundAngles, _minBlockHeight, _minWidthThresh, _numOfBlocks, _numOfFrameAverage, _recentBufferNum, _skipWidth, _tdVSharpen, _totalTgcPorts;
        public float _autoDRGama, _blockBrightDefault, _blockBrightPercent, _blockDarkDefault, _blockDarkPercent, _compSlope, _drCoeffC, _drThreshC, _drTurnPointInA, _drTurnPointInB, _drTurnPointInC, _drTurnPointInC2, _drTurnPointInD, _drTurnPointInE, _drTurnPointOutA, _drTurnPointOutB, _drTurnPointOutC, _drTurnPointOutD, _drTurnPointOutE, _drValueA, _drValueB, _drZipFactorB, _fadeSlope, _grayBright, _grayDark, _grayDarkNF, _grayLevel, _imageBrightnessDb, _imgBrightFactor, _imgBrightFactorNF, _imgDarkFactor, _imgDarkFactorNF, _numOfDepth, _scanDepthEnd, _scanDepthStart, _skipHeightRatio, _tissueUpperDb, _varianceThresh, _widthDownRatio;
        public double _scanFreq, _sdr;
        public bool _bypass, _isActive, _isAvailable, _isBlockHoleInterp, _isCalcBandCorr, _isChangeHist, _isDRcontrolA, _isDRcontrolB, _isEnabled, _isFreezen, _isPostDRvalue, _isPostTGC, _isStartAutoTGC, _isUseBlockMean, _loadParamsFromRes, _medfilt;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxPoints)]
        private float[] _tgcPoint = new float[MaxPoints];

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxPoints)]
        private int[] _splicePositionLink = new int[MaxPoints];

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxPoints)]
        private double[] _focusPositionLink = new double[MaxPoints];

        public float[] Get_tgcPoint() { return _tgcPoint; }

        public void Set_tgcPoint(float[] points) { Array.Copy(points, _tgcPoint, Math.Min(points.Length, MaxPoints)); }

        public int[] Get_splicePosition_link() { return _splicePositionLink; }

        public void Set_splicePosition_link(int[] links) { Array.Copy(links, _splicePositionLink, Math.Min(links.Length, MaxPoints)); }

        public double[] Get_focusPosition_link() { return _focusPositionLink; }

        public void Set_focusPosition_link(double[] links) { Array.Copy(links, _focusPositionLink, Math.Min(links.Length, MaxPoints)); }
    }
}

namespace Alsaren.DataManager.Data
{
    /// <summary>A point or vector of doubles with up to three dimensions.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct DVector3D
    {
        public DVector3D(double x, double y, double z = 0) { X = x; Y = y; Z = z; }

        public double X;

        public double Y;

        public double Z;

        public override string ToString() { return $"({X},{Y},{Z})"; }
    }
}

namespace Alsaren.Render
{
    using Alsaren.DataManager.Utilities;

    /// <summary>A bitmap in unmanaged memory, rows aligned to 4 bytes.</summary>
    public partial class NativeBitmap : IDisposable
    {
        public enum PixelFormat
        {
            Bgr32,
            Format32bppRgb,
        }

        private NativeArray _data;

        public NativeBitmap(int width, int height, PixelFormat format, bool clear)
        {
            Width = width;
            Height = height;
            Format = format;
            Stride = width * 4;
            _data = new NativeArray(Math.Max(1, Stride * height));
        }

        public int Width { get; }

        public int Height { get; }

        public int Stride { get; }

        public PixelFormat Format { get; }

        public IntPtr Start => _data.Start;

        public void Dispose()
        {
            _data?.Dispose();
            _data = null;
        }
    }

    /// <summary>Scales 32-bit pixels into a bitmap.</summary>
    public interface IBitmapTransform
    {
        void Resize(IntPtr source, int width, int height, NativeBitmap.PixelFormat format, NativeBitmap target);
    }
}

namespace Alsaren.ImageMapLib
{
    /// <summary>The log dynamic range map editor's curve settings.</summary>
    public partial class LogDrMap
    {
        public int IsContrastDR { get; set; }
        public double ContrastDycPivotPt { get; set; }
        public double ContrastDycPivotPtOut { get; set; }
        public double ContrastDycPivotPt2 { get; set; }
        public double DycPivotOutValueD { get; set; }
        public double DycDesiredPivotValueD { get; set; }
        public double DycPivotOutValueE { get; set; }
        public double DycDesiredPivotValueE { get; set; }
        public double ContrastDycCoeff { get; set; }
        public double ContrastDycThresh { get; set; }
        public bool Bypass { get; set; }
    }

    /// <summary>The editor service of the log dynamic range map.</summary>
    public interface ILogDrMapEditor
    {
        LogDrMap Dr { get; }
    }
}

namespace Alsaren.Collections
{
    using Alsaren.Infrastructure.Collections;

    /// <summary>A list that can be handed out read-only.</summary>
    public partial class VList<T> : List<T>, IReadableList<T>
    {
        public VList() { }

        public VList(IEnumerable<T> items) : base(items) { }
    }
}
