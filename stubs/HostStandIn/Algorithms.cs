// Stand-in for the host: the services, parameter groups and graph transforms that the library's
// algorithm factory (DopActivitor/Alg.cs) and the algorithms it creates use. Plain: parameter
// groups hold their fields, services are looked up in a table, graph transforms keep what is set.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.Infrastructure
{
    /// <summary>The operating system the process runs on.</summary>
    public partial class OsInfo
    {
        public bool IsWin() { return OperatingSystem.IsWindows(); }
    }

    /// <summary>Services by type; the OS is the one the process runs on.</summary>
    public partial class ServiceManager
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static ServiceManager Instance { get; } = new ServiceManager();

        public static OsInfo Os { get; } = new OsInfo();

        public void AddService<T>(T service)
        {
            lock (_services)
                _services[typeof(T)] = service;
        }

        /// <summary>The registered service of type T, or null.</summary>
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

    public static partial class ImagePPEx
    {
        /// <summary>The section suffix of a flow display mode given by number: the mode's name.</summary>
        public static string GetModeSuffix(int mode)
        {
            return ((FImModesEnum)mode).ToString();
        }
    }

    /// <summary>A scan converter: geometry and tables are set by parameter, per data kind.</summary>
    public partial interface IGraphTransform : IDisposable
    {
    }

    /// <summary>The managed scan converter.</summary>
    public partial class VGraphTransform : IGraphTransform
    {
        public VGraphTransform(ImagePP imagePP) { ImagePP = imagePP; }

        public ImagePP ImagePP { get; private set; }

        public void Dispose() { ImagePP = null; }
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    using Alsaren.DataManager.Process;

    /// <summary>The scan converter of the Windows graphics library.</summary>
    public partial class GraphTransformerProxy : IGraphTransform
    {
        public GraphTransformerProxy(ImagePP imagePP) { ImagePP = imagePP; }

        public ImagePP ImagePP { get; private set; }

        public void Dispose() { ImagePP = null; }
    }

    /// <summary>The scan converter of the native graphics library.</summary>
    public partial class GraphTransformerProxyNative : IGraphTransform
    {
        public GraphTransformerProxyNative(ImagePP imagePP) { ImagePP = imagePP; }

        public ImagePP ImagePP { get; private set; }

        public void Dispose() { ImagePP = null; }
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
        public bool Enable;
        public int Level;
    }

    /// <summary>Affine motion correction settings.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct AffineCorrectParams
    {
        public bool Enable;
        public double Scale;
        public double ShiftX;
        public double ShiftY;
    }

    /// <summary>Settings of the automatic dynamic range control, passed by reference to native code.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial class DynamicRangeParms
    {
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
