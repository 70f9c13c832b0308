// Stand-in for the host: data types, services and interfaces that the 2D display unit
// (TFModeDisp) and its helpers use from the data manager, the AI and measurement services and the
// graphics side. Plain: data types hold what they are given; services report nothing found.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataTypes
{
    public enum SrViewType { Unspecified, PAP, PMB, PML }

    public enum SrSpeciesType { Unspecified }


    public enum SrVolumeType { Esv }

    /// <summary>A point of the cardiac tracking, in pixels or normalised to the view port.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct VecPoint
    {
        public float X;
        public float Y;
        public float Dx;
        public float Dy;

        /// <summary>Makes the point relative to the view port: 0..1 across and down.</summary>
        public static void Normalize(ref VecPoint point, IntRect viewPort)
        {
            point.X = viewPort.Width > 0 ? (point.X - viewPort.Left) / viewPort.Width : 0;
            point.Y = viewPort.Height > 0 ? (point.Y - viewPort.Top) / viewPort.Height : 0;
        }
    }

    /// <summary>The epicardial, myocardial and endocardial point of one key node.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct KeyNodeInfo
    {
        public VecPoint EpiPoint;
        public VecPoint MyoPoint;
        public VecPoint EndoPoint;
        public float LocStrainC;
        public float LocStrainL;
        public float LocStrainR;
        public float LocStrainRateC;
        public float LocStrainRateL;
        public float LocStrainRateR;
        public float VelRadial;
        public float VelTangent;
        public float DisplacementRadial;
        public float DisplacementTangent;
    }

    /// <summary>One myocardial segment as the cardiac library fills it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct SegmentInfo
    {
        public int SegID;
        public int SegNoPts;
        public float SegStrainC;
        public float SegStrainL;
        public float SegStrainR;
        public float SegStrainRateC;
        public float SegStrainRateL;
        public float SegStrainRateR;
        public float SegDisplacementR;
        public float SegDisplacementT;
        public float SegVelocityR;
        public float SegVelocityT;
        public IntPtr KeyNodeInfoPtr;

        /// <summary>Points the segment at its block of key nodes.</summary>
        public void Init(IntPtr keyNodeInfos)
        {
            KeyNodeInfoPtr = keyNodeInfos;
        }
    }

    /// <summary>Parameters of the strain calculation handed to the cardiac library.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct CalcParams
    {
        public int allFrameNumber;
        public float cmPerPixel;
        [MarshalAs(UnmanagedType.U1)] public bool advancedStrain;
        [MarshalAs(UnmanagedType.U1)] public bool longAxis;
        public int pointsNumberPerLayer;
        public int segNumber;
        public float frameTime;
        [MarshalAs(UnmanagedType.U1)] public bool isMouseStrain;
        [MarshalAs(UnmanagedType.U1)] public bool executeMouseStrain;
        [MarshalAs(UnmanagedType.U1)] public bool isVetProduct;
        public SrViewType viewType;
        public int vviDisplayPointsPerSeg;
        [MarshalAs(UnmanagedType.U1)] public bool supportVvi;
        [MarshalAs(UnmanagedType.U1)] public bool supportDisplacement;
    }

    /// <summary>The image part the cardiac library looks at.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct InterestRegion
    {
        [MarshalAs(UnmanagedType.U1)] public bool imageCrop;
        public float left;
        public float right;
        public float top;
        public float bottom;
    }

    /// <summary>A rectangle of doubles (often fractions of an image).</summary>
    public partial struct DRect : IEquatable<DRect>
    {
        public static readonly DRect Empty = new DRect(0, 0, 0, 0);

        public DRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>The common part of two rectangles, or Empty when they do not overlap.</summary>
        public static DRect Intersect(DRect a, DRect b)
        {
            double left = Math.Max(a.X, b.X), top = Math.Max(a.Y, b.Y);
            double right = Math.Min(a.X + a.Width, b.X + b.Width), bottom = Math.Min(a.Y + a.Height, b.Y + b.Height);
            return right > left && bottom > top ? new DRect(left, top, right - left, bottom - top) : Empty;
        }

        public bool Equals(DRect other) { return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height; }

        public override bool Equals(object obj) { return obj is DRect other && Equals(other); }

        public override int GetHashCode() { return HashCode.Combine(X, Y, Width, Height); }

        public static bool operator ==(DRect a, DRect b) { return a.Equals(b); }

        public static bool operator !=(DRect a, DRect b) { return !a.Equals(b); }
    }

    public partial struct IntPoint
    {
        public IntPoint(int x, int y) { X = x; Y = y; }

        public int X { get; set; }

        public int Y { get; set; }
    }

    public partial class VFetusMeasureInfo { }

    public partial class PlaneResult { }

    /// <summary>A Simpson volume: its layers' diameters, length, area, volume and its change (a block of fixed size).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial class SrSimpsonVolumeInfo
    {
        public const int MaxLayers = 20;

        [field: MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxLayers)]
        public float[] LayerDiameters { get; private set; }

        public float Length { get; set; }

        public float Volume { get; set; }

        public float Differential { get; set; }

        public float area { get; set; }

        public void Init()
        {
            LayerDiameters = new float[MaxLayers];
        }
    }

    /// <summary>One tracked myocardial segment at one time.</summary>
    public partial class SrSegmentInfo
    {
        public int Id { get; set; }
        public float StrainC { get; set; }
        public float StrainL { get; set; }
        public float StrainR { get; set; }
        public float StrainRateC { get; set; }
        public float StrainRateL { get; set; }
        public float StrainRateR { get; set; }
        public float DisplacementR { get; set; }
        public float DisplacementT { get; set; }
        public float VelocityR { get; set; }
        public float VelocityT { get; set; }
        public float Volume { get; set; }
        public float VolumeDifferential { get; set; }
        public float Area { get; set; }
        public List<KeyNodeInfo> KeyNodes { get; set; }
    }

    /// <summary>The strain tracking over time: segments, Simpson volumes and VVI points per time.</summary>
    public partial class SrTrackingResult
    {
        public Dictionary<double, Alsaren.Collections.VList<SrSegmentInfo>> TimeSegmentInfos { get; } = new Dictionary<double, Alsaren.Collections.VList<SrSegmentInfo>>();
        public Dictionary<double, SrSimpsonVolumeInfo> TimeSimpsonVolInfos { get; } = new Dictionary<double, SrSimpsonVolumeInfo>();
        public Dictionary<double, Alsaren.Collections.VList<VecPoint>> VviPoints { get; } = new Dictionary<double, Alsaren.Collections.VList<VecPoint>>();
    }

    /// <summary>End-diastole and end-systole times found in a loop.</summary>
    public partial class SrCardiacEventResult
    {
        public bool Success { get; set; }
        public Alsaren.Infrastructure.Collections.IReadableList<TimeStamp> EdTimeStamps { get; set; }
        public Alsaren.Infrastructure.Collections.IReadableList<TimeStamp> EsTimeStamps { get; set; }
    }

    /// <summary>One point of the pleural line: its centre row and upper and lower border rows.</summary>
    public partial struct PleuralLinePoint
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int TopBorderY { get; set; }
        public int BottomBorderY { get; set; }

        /// <summary>Rows from the upper to the lower border.</summary>
        public int Thickness => BottomBorderY - TopBorderY;
    }

    /// <summary>The pleural line found in a lung image, in image pixels within Bounds.</summary>
    public partial class PleuralLineDataInfo
    {
        public PleuralLineDataInfo() : this(new List<PleuralLinePoint>(), new List<IntPoint>(), 0, 0, 0, new int[0]) { }

        public PleuralLineDataInfo(List<PleuralLinePoint> points, List<IntPoint> fill, int maxThicknessPosition, double imgDepth, double thicknessInCmPerPixel, int[] eachLineLength)
        {
            Points = points;
            Fill = fill;
            MaxThicknessPosition = maxThicknessPosition;
            ImgDepth = imgDepth;
            ThicknessInCmPerPixel = thicknessInCmPerPixel;
            EachLineLength = new List<int>(eachLineLength);
        }

        public List<PleuralLinePoint> Points { get; }
        public List<IntPoint> Fill { get; }
        public int MaxThicknessPosition { get; set; }
        public double ImgDepth { get; }
        public double ThicknessInCmPerPixel { get; }
        public List<int> EachLineLength { get; }
        public IntRect Bounds { get; set; }
        public bool VerticalReverse { get; set; }
        public bool LateralReverse { get; set; }

        public byte[] ToBytes() { return LungDataBytes.Write(this); }

        public static PleuralLineDataInfo FromBytes(byte[] bytes) { return LungDataBytes.Read<PleuralLineDataInfo>(bytes); }

        /// <summary>The points moved into the boundary and flipped as asked; null without points.</summary>
        public static PleuralLineDataInfo Transform(PleuralLineDataInfo info, IntRect boundary, bool upDown, bool leftRight)
        {
            if (info == null || info.Points.Count == 0)
                return null;
            var points = new List<PleuralLinePoint>();
            foreach (var p in info.Points)
            {
                int x = LungDataBytes.Map(p.X, info.Bounds.Left, info.Bounds.Width, boundary.Left, boundary.Width, leftRight != info.LateralReverse);
                int MapY(int y) => LungDataBytes.Map(y, info.Bounds.Top, info.Bounds.Height, boundary.Top, boundary.Height, upDown != info.VerticalReverse);
                points.Add(new PleuralLinePoint { X = x, Y = MapY(p.Y), TopBorderY = MapY(p.TopBorderY), BottomBorderY = MapY(p.BottomBorderY) });
            }
            return new PleuralLineDataInfo(points, info.Fill, info.MaxThicknessPosition, info.ImgDepth, info.ThicknessInCmPerPixel, info.EachLineLength.ToArray())
            {
                Bounds = boundary,
                VerticalReverse = upDown,
                LateralReverse = leftRight,
            };
        }
    }

    /// <summary>A line from a start to an end point.</summary>
    public partial class LineSegment
    {
        public IntPoint StartPoint { get; set; }
        public IntPoint EndPoint { get; set; }
    }

    /// <summary>A B-line: its left, centre and right edge lines and its width.</summary>
    public partial class BLine
    {
        public LineSegment Left { get; set; } = new LineSegment();
        public LineSegment Center { get; set; } = new LineSegment();
        public LineSegment Right { get; set; } = new LineSegment();
        public double Width { get; set; }

        /// <summary>Pixels from the left to the right edge.</summary>
        public int Thickness => Math.Abs(Right.StartPoint.X - Left.StartPoint.X);
    }

    /// <summary>The B-lines found in a lung image and their statistics.</summary>
    public partial class BLineDataInfo
    {
        public BLineDataInfo() : this(new List<BLine>()) { }

        public BLineDataInfo(List<BLine> lines) { Lines = lines; }

        public List<BLine> Lines { get; }
        public List<int> BLineWidth { get; } = new List<int>();
        public List<double> AreaPeaks { get; } = new List<double>();
        public List<double> DistPeaks { get; } = new List<double>();
        public double Area { get; set; }
        public double MeanArea { get; set; }
        public double MinArea { get; set; }
        public double MaxArea { get; set; }
        public double StdArea { get; set; }
        public double MeanDist { get; set; }
        public double MinDist { get; set; }
        public double MaxDist { get; set; }
        public double StdDist { get; set; }
        public double MeanPeakV { get; set; }
        public double MinPeakV { get; set; }
        public double MaxPeakV { get; set; }
        public double StdPeakV { get; set; }
        public IntRect Bounds { get; set; }
        public bool VerticalReverse { get; set; }
        public bool LateralReverse { get; set; }

        public byte[] ToBytes() { return LungDataBytes.Write(this); }

        public static BLineDataInfo FromBytes(byte[] bytes) { return LungDataBytes.Read<BLineDataInfo>(bytes); }

        /// <summary>The lines moved into the boundary and flipped as asked; null without lines.</summary>
        public static BLineDataInfo Transform(BLineDataInfo info, IntRect boundary, bool upDown, bool leftRight)
        {
            if (info == null || info.Lines.Count == 0)
                return null;
            IntPoint Map(IntPoint p) => new IntPoint(
                LungDataBytes.Map(p.X, info.Bounds.Left, info.Bounds.Width, boundary.Left, boundary.Width, leftRight != info.LateralReverse),
                LungDataBytes.Map(p.Y, info.Bounds.Top, info.Bounds.Height, boundary.Top, boundary.Height, upDown != info.VerticalReverse));
            LineSegment MapLine(LineSegment l) => new LineSegment { StartPoint = Map(l.StartPoint), EndPoint = Map(l.EndPoint) };
            var result = new BLineDataInfo(info.Lines.ConvertAll(l => new BLine { Left = MapLine(l.Left), Center = MapLine(l.Center), Right = MapLine(l.Right), Width = l.Width }))
            {
                Area = info.Area, MeanArea = info.MeanArea, MinArea = info.MinArea, MaxArea = info.MaxArea, StdArea = info.StdArea,
                MeanDist = info.MeanDist, MinDist = info.MinDist, MaxDist = info.MaxDist, StdDist = info.StdDist,
                MeanPeakV = info.MeanPeakV, MinPeakV = info.MinPeakV, MaxPeakV = info.MaxPeakV, StdPeakV = info.StdPeakV,
                Bounds = boundary, VerticalReverse = upDown, LateralReverse = leftRight,
            };
            result.BLineWidth.AddRange(info.BLineWidth);
            result.AreaPeaks.AddRange(info.AreaPeaks);
            result.DistPeaks.AddRange(info.DistPeaks);
            return result;
        }
    }

    /// <summary>Lung results kept as bytes (JSON) in the cine; positions mapped between boundaries.</summary>
    internal static class LungDataBytes
    {
        public static byte[] Write<T>(T value) { return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Options); }

        public static T Read<T>(byte[] bytes) where T : class
        {
            return bytes == null || bytes.Length == 0 ? null : System.Text.Json.JsonSerializer.Deserialize<T>(bytes, Options);
        }

        private static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };

        /// <summary>A coordinate from one range into another, mirrored when flip.</summary>
        public static int Map(int value, int fromStart, int fromLength, int toStart, int toLength, bool flip)
        {
            double f = fromLength > 0 ? (double)(value - fromStart) / fromLength : 0;
            if (flip)
                f = 1 - f;
            return toStart + (int)Math.Round(f * toLength);
        }
    }


    public enum VFetusStatus { Default, Inferring, Measuring, RecognizeResultCurrentFrameOnly }
}

namespace Alsaren.DataManager.GraphTransform
{
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Memory;
    using Alsaren.DataManager.Modes;
    using Alsaren.DataManager.Render;

    /// <summary>What one 2D scan conversion draws: the tissue and flow frames, their records, the look-up tables.</summary>
    public partial class GraphTransformParam
    {
        public GraphTransformParam(bool rzOn, Frame[] frames, ModeRecord[] modeRecords, ImagelutProxy imagelut, TimeStamp dataMgrTimeStamp, bool colorEnable)
        {
            RzOn = rzOn;
            Frames = frames;
            ModeRecords = modeRecords;
            Imagelut = imagelut;
            DataMgrTimeStamp = dataMgrTimeStamp;
            ColorEnable = colorEnable;
        }

        public bool RzOn { get; }
        public Frame[] Frames { get; }
        public ModeRecord[] ModeRecords { get; }
        public ImagelutProxy Imagelut { get; }
        public TimeStamp DataMgrTimeStamp { get; }
        public bool ColorEnable { get; set; }
        public bool TissueCopiedFromCache { get; set; }
    }

    /// <summary>The scan-conversion settings: flips and the read-zoom box, each current and pending.</summary>
    public partial class GraphTransformParamter
    {
        public ProcessUnitParam<bool> UpDown;
        public ProcessUnitParam<bool> LeftRight;
        public ProcessUnitParam<bool> RzOn;
        public ProcessUnitParam<int> RzHasValueMask;
        public ProcessUnitParam<double> RzDepthStart;
        public ProcessUnitParam<double> RzDepthEnd;
        public ProcessUnitParam<double> RzTilt;
        public ProcessUnitParam<double> RzWidth;
        public ProcessUnitParam<double> RzOrigoX;

        /// <summary>True while a zoom is on and a zoom value is pending.</summary>
        public bool NeedCheckZoomParams => RzOn.New && (RzDepthStart.Changed() || RzDepthEnd.Changed() || RzTilt.Changed() || RzWidth.Changed() || RzOrigoX.Changed());

        public void Init()
        {
            UpDown = LeftRight = RzOn = default;
            RzHasValueMask = default;
            RzDepthStart = RzDepthEnd = RzTilt = RzWidth = RzOrigoX = default;
        }

        /// <summary>
        /// In this stub the body is empty and no resource is read, so the fields keep the values
        /// from Init or from callers.
        /// </summary>
        public void ReadResources()
        {
        }
    }

    /// <summary>
    /// The software 2D scan converter. Plain: a frame (GridSize.X samples down each of GridSize.Y
    /// vectors) is drawn nearest-neighbour into the view rectangle, vectors across and samples
    /// down, flipped as the parameter says; a tissue sample gives a gray pixel, a non-zero flow
    /// sample (when colour is on and the flow's mode record, not a URM one, is handed) gives a red
    /// pixel of its value. No geometry (sector, tilt) and no
    /// look-up table is applied.
    /// </summary>
    public partial class GraphTransformer : IDisposable
    {
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();
        private GraphTransformParamter _convert;

        public GraphTransformer(Alsaren.DataManager.Process.ImagePP imagePP, BfColorFormat colorFormat)
        {
            ImagePP = imagePP;
            BfColorFormat = colorFormat;
        }

        public Alsaren.DataManager.Process.ImagePP ImagePP { get; }
        public BfColorFormat BfColorFormat { get; }
        public int BitsPerPixel => BfColorFormat == BfColorFormat.Format8bppIndexed || BfColorFormat == BfColorFormat.Gray8 || BfColorFormat == BfColorFormat.Depth8 ? 8 : 32;
        public IntRect ViewPort { get; set; }
        public bool Enabled { get; private set; }
        public bool Initialized { get; private set; }

        /// <summary>The corner points of the URM region on the screen (x, y pairs).</summary>
        public double[] URMPiexlpoints { get; private set; } = new double[8];

        public event EventHandler GeometrySizeErrored;

        public IReadOnlyDictionary<string, object> Settings => _settings;

        public void Enable() { Enabled = true; }

        public void Disable() { Enabled = false; }

        /// <summary>
        /// In this stub disposing only clears Enabled; nothing is released, and the converter can
        /// be enabled and used again afterwards.
        /// </summary>
        public void Dispose() { Enabled = false; }

        /// <summary>Takes the view port and flips; an empty view port is reported through GeometrySizeErrored.</summary>
        public ProcessMgr.RunResult SwGraphTransformInit(RenderCache renderCache, IntRect viewPort, GraphTransformParam param, bool efovWorking, ref ProcessUnitParam<bool> initNeeded, GraphTransformParamter convert)
        {
            ViewPort = viewPort;
            _convert = convert;
            if (!viewPort.IsValid() || param.Frames == null || param.Frames[0] == null)
            {
                GeometrySizeErrored?.Invoke(this, EventArgs.Empty);
                return ProcessMgr.RunResult.FAIL_BAD_PARAM;
            }
            URMPiexlpoints = new double[] { viewPort.Left, viewPort.Top, viewPort.Right, viewPort.Top, viewPort.Right, viewPort.Bottom, viewPort.Left, viewPort.Bottom };
            initNeeded.New = false;
            initNeeded.DoTransaction();
            Initialized = true;
            return ProcessMgr.RunResult.Success;
        }

        /// <summary>
        /// In this stub no cache parameter is compared: the result only says whether
        /// SwGraphTransformInit has succeeded once.
        /// </summary>
        public bool TissueInitByCaCheParams() { return Initialized; }

        /// <summary>Draws the frames into the bitmap's view rectangle.</summary>
        public bool SwGraphTransform(GraphTransformParam param, BitmapInfo bitmap, IntRect viewRect, bool UseInterpolation = false)
        {
            if (bitmap == null)
                return false;
            return Draw(param, bitmap.BackBuffer.Start, bitmap.Stride, bitmap.BytesPerPixel, bitmap.PixelWidth, bitmap.PixelHeight, viewRect, param.ColorEnable, 0);
        }

        /// <summary>Draws the frames into a buffer of the view port's size, one byte or four a pixel as the converter is.</summary>
        public bool SwGraphTransform(GraphTransformParam param, NativeArray target, IntRect rect, ref TimeStamp time, bool useInterpolation)
        {
            time = param.Frames?[0]?.FrameTime ?? time;
            return DrawInto(param, target.Start, target.Length, rect, BitsPerPixel / 8, param.ColorEnable, 0);
        }

        /// <summary>Draws the tissue frame's data (source) into a one-byte buffer of the rectangle's size.</summary>
        public bool SwGraphTransformTissue(GraphTransformParam param, NativeArray source, NativeArray target, IntRect rect)
        {
            var tissue = param.Frames?[0];
            if (tissue == null || source == null || target == null)
                return false;
            var copy = new Frame(tissue.FrameTime, tissue.GridSize, tissue.SampleSize, tissue.SampleType);
            NativeMemory.Copy(copy.FrameAddress(), source.Start, Math.Min(source.Length, copy.AllocatedSize()));
            var frames = new[] { copy, null };
            var p = new GraphTransformParam(param.RzOn, frames, param.ModeRecords, param.Imagelut, param.DataMgrTimeStamp, false);
            var done = DrawInto(p, target.Start, target.Length, new IntRect(0, 0, rect.Width, rect.Height), 1, false, 0);
            copy.Dispose();
            return done;
        }

        /// <summary>The tissue frame, one byte a pixel, in rows of the display space (the width rounded up to 4 bytes).</summary>
        public ProcessMgr.RunResult SwSconv2DPureGraphTransform(GraphTransformParam param, NativeArray target, IntRect rect)
        {
            int stride = DisplaySetting.GetDisplaySpace(BfColorFormat.Gray8, rect.Width);
            if (target == null || rect.Width <= 0 || rect.Height <= 0 || target.Length < stride * rect.Height)
                return ProcessMgr.RunResult.NOT_OK;
            return Draw(param, target.Start, stride, 1, rect.Width, rect.Height, new IntRect(0, 0, rect.Width, rect.Height), false, 0)
                ? ProcessMgr.RunResult.Success : ProcessMgr.RunResult.NOT_OK;
        }

        /// <summary>The flow frame alone, four bytes a pixel, uncoloured: each sample in the pixel's low byte.</summary>
        public bool SwSconvColorPureGraphTransform(GraphTransformParam param, NativeArray target, IntRect rect)
        {
            return DrawInto(param, target.Start, target.Length, rect, 4, true, 1, true);
        }

        public bool TransformTissue(GraphTransformParam param, NativeBuffer target, IntRect rect)
        {
            return Draw(param, target.Start, rect.Right * 4, 4, rect.Right, rect.Bottom, rect, false, 0) ;
        }

        /// <summary>Colours a one-byte gray image (of the bitmap's size) into the bitmap, then the flow over it.</summary>
        public unsafe bool TransformGrayToColor(GraphTransformParam param, IntPtr gray, BitmapInfo bitmap, IntRect rect)
        {
            var src = (byte*)gray;
            var dst = (byte*)bitmap.BackBuffer.Start;
            for (int y = 0; y < bitmap.PixelHeight; y++)
            {
                for (int x = 0; x < bitmap.PixelWidth; x++)
                {
                    byte g = src[y * bitmap.PixelWidth + x];
                    Put(dst + y * bitmap.Stride + x * bitmap.BytesPerPixel, bitmap.BytesPerPixel, g, g, g);
                }
            }
            return Draw(param, bitmap.BackBuffer.Start, bitmap.Stride, bitmap.BytesPerPixel, bitmap.PixelWidth, bitmap.PixelHeight, rect, true, 1);
        }

        /// <summary>The accumulated PMVI image drawn as the tissue frame.</summary>
        public bool TransformPMVIOriImg(GraphTransformParam param, NativeArray accumulated, BitmapInfo bitmap, IntRect rect)
        {
            return SwGraphTransformTissueToBitmap(param, accumulated, bitmap, rect);
        }

        private bool SwGraphTransformTissueToBitmap(GraphTransformParam param, NativeArray source, BitmapInfo bitmap, IntRect rect)
        {
            var tissue = param.Frames?[0];
            if (tissue == null || source == null)
                return false;
            var copy = new Frame(tissue.FrameTime, tissue.GridSize, tissue.SampleSize, tissue.SampleType);
            NativeMemory.Copy(copy.FrameAddress(), source.Start, Math.Min(source.Length, copy.AllocatedSize()));
            var p = new GraphTransformParam(param.RzOn, new[] { copy, null }, param.ModeRecords, param.Imagelut, param.DataMgrTimeStamp, false);
            var done = Draw(p, bitmap.BackBuffer.Start, bitmap.Stride, bitmap.BytesPerPixel, bitmap.PixelWidth, bitmap.PixelHeight, rect, false, 0);
            copy.Dispose();
            return done;
        }

        /// <summary>The left and right edges of the image drawn, in view port pixels, twice: left, right, left, right.</summary>
        public int[] GetImageBoundary()
        {
            return new[] { 0, ViewPort.Width, 0, ViewPort.Width };
        }

        /// <summary>Adds a frame to the PMVI accumulation: each sample above the threshold takes the colour index.</summary>
        public unsafe void GetPMVIAccFrame(IntPtr frame, int colorIndex, IntPtr accumulated)
        {
            int threshold = Get("PMVIThresh", 0);
            var src = (byte*)frame;
            var acc = (byte*)accumulated;
            for (int i = 0; i < _pmviLength; i++)
            {
                if (src[i] > threshold)
                    acc[i] = (byte)colorIndex;
            }
        }

        private int _pmviLength, _pmviSamples;

        public unsafe void SetPMVIAccFirst(IntPtr first, IntPtr accumulated, int width, int height)
        {
            _pmviLength = width * height;
            _pmviSamples = width;
            NativeMemory.Copy(accumulated, first, _pmviLength);
        }

        /// <summary>
        /// The colour index (time index) at a point of the view port: the accumulated sample drawn
        /// there (vectors across, samples down, flipped as drawn), or -1.
        /// </summary>
        public unsafe int GetPMVITimeIndex(IntPtr accumulated, int x, int y)
        {
            var view = ViewPort;
            if (accumulated == IntPtr.Zero || _pmviSamples <= 0 || x < 0 || y < 0 || x >= view.Width || y >= view.Height)
                return -1;
            int vectors = _pmviLength / _pmviSamples;
            int sample = (int)((long)y * _pmviSamples / view.Height), vector = (int)((long)x * vectors / view.Width);
            if (_convert?.UpDown.Current ?? false)
                sample = _pmviSamples - 1 - sample;
            if (_convert?.LeftRight.Current ?? false)
                vector = vectors - 1 - vector;
            return ((byte*)accumulated)[vector * _pmviSamples + sample];
        }

        /// <summary>
        /// In this stub each of these setters only stores its value in _settings. Only PMVIThresh
        /// is read back, by GetPMVIAccFrame, so the other values change no drawing.
        /// </summary>
        public void SetPMVI(bool on) { Set("PMVI", on); }
        public void SetPMVIColorBar(IntPtr table) { Set("PMVIColorBar", table); }
        public void SetPMVIFirstFrame(IntPtr frame) { Set("PMVIFirstFrame", frame); }
        public void SetPMVIThresh(int threshold) { Set("PMVIThresh", threshold); }
        public void SetArbtable(object table) { Set("Arbtable", table); }
        public void SetAutoTgc(bool on) { Set("AutoTgc", on); }
        public void SetFlowTransparent(int value) { Set("FlowTransparent", value); }
        public void SetRadiantFlow(bool on) { Set("RadiantFlow", on); }
        public void SetRadiantFlowKa(double value) { Set("RadiantFlowKa", value); }
        public void SetRadiantFlowKd(double value) { Set("RadiantFlowKd", value); }
        public void SetRadiantFlowKs(double value) { Set("RadiantFlowKs", value); }
        public void SetRadiantFlowShineness(double value) { Set("RadiantFlowShineness", value); }
        public void SetRadiantLightType(int value) { Set("RadiantLightType", value); }
        public void SetRadiantNoEdgeProt(bool value) { Set("RadiantNoEdgeProt", value); }
        public void SetRadiantSmoothBoxSize(int value) { Set("RadiantSmoothBoxSize", value); }
        public void SetRadiantSmoothEdgeSize(int value) { Set("RadiantSmoothEdgeSize", value); }
        public void SetRadiantSmoothSize(int value) { Set("RadiantSmoothSize", value); }
        public void SetSpatialfitlerLevel(int level) { Set("SpatialfitlerLevel", level); }
        public void SetSweiKind(int kind) { Set("SweiKind", kind); }
        public void SetValidScanMaxDepth(double depth) { Set("ValidScanMaxDepth", depth); }

        private void Set(string name, object value) { lock (_settings) _settings[name] = value; }

        private T Get<T>(string name, T def) { lock (_settings) return _settings.TryGetValue(name, out var v) && v is T t ? t : def; }

        private bool DrawInto(GraphTransformParam param, IntPtr target, int length, IntRect rect, int bytesPerPixel, bool color, int firstFrame, bool pure = false)
        {
            int width = rect.Width, height = rect.Height;
            if (target == IntPtr.Zero || width <= 0 || height <= 0 || length < width * height * bytesPerPixel)
                return false;
            return Draw(param, target, width * bytesPerPixel, bytesPerPixel, width, height, new IntRect(0, 0, width, height), color, firstFrame, pure);
        }

        private unsafe bool Draw(GraphTransformParam param, IntPtr target, int stride, int bytesPerPixel, int width, int height, IntRect rect, bool color, int firstFrame, bool pure = false)
        {
            var frames = param?.Frames;
            if (target == IntPtr.Zero || frames == null || !rect.IsValid())
                return false;
            bool upDown = _convert?.UpDown.Current ?? false, leftRight = _convert?.LeftRight.Current ?? false;
            bool drawn = false;
            for (int k = firstFrame; k < Math.Min(2, frames.Length); k++)
            {
                var frame = frames[k];
                // The flow frame is drawn only while its mode record is handed with it, and not
                // for a URM record, whose image the URM library draws.
                if (frame == null || frame.IsDisposed || (k == 1 && (!color || param.ModeRecords?[1] == null || param.ModeRecords[1].ModeName == Alsaren.DataManager.Infrastructure.N.URM)))
                    continue;
                var grid = frame.GridSize;
                var data = (byte*)frame.FrameAddress();
                int left = Math.Max(0, rect.Left), top = Math.Max(0, rect.Top);
                int right = Math.Min(width, rect.Right), bottom = Math.Min(height, rect.Bottom);
                for (int y = top; y < bottom; y++)
                {
                    int sample = (int)((long)(y - rect.Top) * grid.X / rect.Height);
                    if (upDown)
                        sample = grid.X - 1 - sample;
                    for (int x = left; x < right; x++)
                    {
                        int vector = (int)((long)(x - rect.Left) * Math.Max(1, grid.Y) / rect.Width);
                        if (leftRight)
                            vector = Math.Max(1, grid.Y) - 1 - vector;
                        byte v = data[vector * frame.VectorIncrement + sample * frame.SampleSize];
                        var pixel = (byte*)target + y * stride + x * bytesPerPixel;
                        if (k == 0)
                            Put(pixel, bytesPerPixel, v, v, v);
                        else if (pure)
                            *(int*)pixel = v;
                        else if (v != 0)
                            Put(pixel, bytesPerPixel, v, 0, 0);
                    }
                }
                drawn = true;
            }
            return drawn;
        }

        /// <summary>Writes a pixel: BGRA for four bytes, the red (or gray) value for one.</summary>
        private static unsafe void Put(byte* pixel, int bytesPerPixel, byte r, byte g, byte b)
        {
            if (bytesPerPixel >= 4)
            {
                pixel[0] = b;
                pixel[1] = g;
                pixel[2] = r;
                pixel[3] = 255;
            }
            else
            {
                pixel[0] = r;
            }
        }
    }

    public static partial class DisplaySetting
    {
        /// <summary>Bytes per row of a bitmap in the colour format, rows aligned to 4 bytes.</summary>
        public static int GetDisplaySpace(BfColorFormat format, int width)
        {
            int bits = format == BfColorFormat.Format8bppIndexed || format == BfColorFormat.Gray8 || format == BfColorFormat.Depth8 ? 8 : 32;
            return GetDisplaySpace(bits, width);
        }
    }
}

namespace Alsaren.DataManager.Processing
{
    public partial interface ITFModeDisp { }

    /// <summary>A display the data manager hands the process units of its modes' chains (per mode kind), to make a frame of a time.</summary>
    public partial interface ISubProcessUnit
    {
        void SetSubProcessUnits(Dictionary<Alsaren.DataManager.Modes.ModeType, IList<Alsaren.DataManager.Infrastructure.IProcessUnit>> subProcessUnits);
    }
}

namespace Alsaren.Infrastructure.AI
{
    public partial interface IAIRecognizeVisualizer { }

    public partial interface IStrainAiService { }

    public partial interface IAutoEfAiService { }

    public partial class AiLvVolumeResult { }
}


namespace Alsaren.DataManager.Memory
{
    public partial class FloatAccessor { }

    public partial class ShortAccessor { }
}

namespace Alsaren.DataManager.Modes
{
    /// <summary>How a 2D display pairs tissue and flow frames; 0, the plain one, takes both at the time asked.</summary>
    public enum FlowRefreshMode { GrayScaleRefresh = 0, BM_B_Flow = 1, FlowState = 2, OnlyColor = 3 }
}

namespace Alsaren.Infrastructure.Collections
{
    public partial interface INamedObject<T> { }

    public partial interface INamedList<TKey, TValue> { }
}

namespace Alsaren.Infrastructure.Times
{
    public partial interface IDispatcherTimer { }
}

namespace Alsaren.Infrastructure.DataTypes
{
    public static partial class ThreadHelper { }
}

namespace Alsaren.Infrastructure.NativeWin32APIs
{
    public static partial class Shlwapi { }

    public static partial class Kernel32 { }
}

namespace Alsaren.Controls.ImageControls.ImageControl.Element
{
    public partial class DrawElement { }

    public enum DrawElementColorType { }

    public partial class DrawElementGroup { }
}

namespace VideoStatusInspectorCSLib
{
    public partial class VideoStatusInspect { }

    public partial class CurrentVideoState { }
}

namespace Drawing
{
    public partial interface IBitmap { }
}

namespace Alsaren.Infrastructure.Collections
{
    public partial interface INamedObject<T>
    {
        T Name { get; }
    }

    public partial interface INamedList<TKey, TValue>
    {
        /// <summary>The item of the name, or null.</summary>
        TValue TryGetItem(TKey name);
    }
}

namespace Alsaren.Infrastructure.Collections
{
    /// <summary>Items found by their name.</summary>
    public partial class NamedList<TKey, TValue> : List<TValue>, INamedList<TKey, TValue> where TValue : class, INamedObject<TKey>
    {
        public NamedList(IEqualityComparer<TKey> comparer, int capacity) : base(capacity)
        {
            Comparer = comparer ?? EqualityComparer<TKey>.Default;
        }

        public IEqualityComparer<TKey> Comparer { get; }

        public TValue TryGetItem(TKey name)
        {
            return Find(item => Comparer.Equals(item.Name, name));
        }
    }
}

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>Parameter ids of the GraphParams group (the strain flags name the EFOV review parameters the 2D display hands to its EFOV controller).</summary>
    public static partial class GraphParams
    {
        public const RecordParams CqaeSettingUsage = (RecordParams)(0x41000000);
        public const RecordParams EfovFlow = (RecordParams)(0x41000001);
        public const RecordParams FetusEndometrialROICol = (RecordParams)(0x41000002);
        public const RecordParams FlowMapTransparency = (RecordParams)(0x41000003);
        public const RecordParams GraphDepthMax = (RecordParams)(0x41000004);
        public const RecordParams IsMouseStrain = (RecordParams)(0x41000005);
        public const RecordParams IsSrFastDraw = RecordParams.CURRENT_ZOOM_WIDTH;
        public const RecordParams IsSrOffLine = RecordParams.CURRENT_EFOV_ROTATE_ANGLE;
        public const RecordParams IsSrOn = RecordParams.EFOV_REVIEW_TSMAXVALUES_SETTINGS;
        public const RecordParams IsSrProcessPause = RecordParams.CURRENT_ZOOM_HEIGHT;
        public const RecordParams IsSrResize = RecordParams.CURRENT_ZOOM_ON;
        public const RecordParams IsSrTest = RecordParams.CURRENT_ZOOM_ORIGO_Y;
        public const RecordParams IsStrain = RecordParams.CURRENT_ZOOM_ORIGO_X;
        public const RecordParams LeftRight = (RecordParams)(0x4100000d);
        public const RecordParams MisosAngle = (RecordParams)(0x4100000e);
        public const RecordParams ReferenceStrain = (RecordParams)(0x4100000f);
        public const RecordParams ReliableColorMapEnable = (RecordParams)(0x41000010);
        public const RecordParams RzDepthEnd = (RecordParams)(0x41000011);
        public const RecordParams RzDepthStart = (RecordParams)(0x41000012);
        public const RecordParams RzOn = (RecordParams)(0x41000013);
        public const RecordParams RzOrigoX = (RecordParams)(0x41000014);
        public const RecordParams RzTilt = (RecordParams)(0x41000015);
        public const RecordParams RzWidth = (RecordParams)(0x41000016);
        public const RecordParams SecondaryCompState = (RecordParams)(0x41000017);
        public const RecordParams UpDown = (RecordParams)(0x41000018);
        public const RecordParams VetFetusEndoKeyPointEnable = (RecordParams)(0x41000019);
        public const RecordParams VetFetusEndometrialMeasureStandardScore = (RecordParams)(0x4100001a);
        public const RecordParams VetFetusEndometrialStage = (RecordParams)(0x4100001b);
        public const RecordParams VetFetusEndometrialStandardScore = (RecordParams)(0x4100001c);
        public const RecordParams VetFetusEndometrialState = (RecordParams)(0x4100001d);
        public const RecordParams ZoomWriteCine = (RecordParams)(0x4100001e);
    }

    /// <summary>Parameter ids of the TFMode group.</summary>
    public static partial class TFMode
    {
        public const RecordParams AutoMeasurePlacement = (RecordParams)(0x41010000);
        public const RecordParams IsRadiantOn = (RecordParams)(0x41010001);
        public const RecordParams IsVetProduct = (RecordParams)(0x41010002);
        public const RecordParams PinnedSegments = (RecordParams)(0x41010003);
        public const RecordParams RadianceKa = (RecordParams)(0x41010004);
        public const RecordParams RadianceKd = (RecordParams)(0x41010005);
        public const RecordParams RadianceKs = (RecordParams)(0x41010006);
        public const RecordParams RadianceLightType = (RecordParams)(0x41010007);
        public const RecordParams RadianceNoEdgeProt = (RecordParams)(0x41010008);
        public const RecordParams RadianceShiness = (RecordParams)(0x41010009);
        public const RecordParams RadianceSmoothBoxSize = (RecordParams)(0x4101000a);
        public const RecordParams RadianceSmoothEdgeSize = (RecordParams)(0x4101000b);
        public const RecordParams RadianceSmoothSize = (RecordParams)(0x4101000c);
        public const RecordParams SrTab = (RecordParams)(0x4101000d);
        public const RecordParams StrainRateRoiPoints = (RecordParams)(0x4101000e);
        public const RecordParams StrainResizeRoiPoints = (RecordParams)(0x4101000f);
        public const RecordParams StrainRoiSegments = (RecordParams)(0x41010010);
        public const RecordParams SupportDisplacement = (RecordParams)(0x41010011);
        public const RecordParams SupportVvi = (RecordParams)(0x41010012);
        public const RecordParams VisibleCenterUltLine = (RecordParams)(0x41010013);
        public const RecordParams VviDisplayPoints = (RecordParams)(0x41010014);
    }

    /// <summary>Parameter ids of the ParamPack3 group.</summary>
    public static partial class ParamPack3
    {
        public const RecordParams AutoDrawRoiPoints = (RecordParams)(0x41020000);
        public const RecordParams CineEnd = (RecordParams)(0x41020001);
        public const RecordParams CineStart = (RecordParams)(0x41020002);
        public const RecordParams InputStrainRoiEpiPoints = (RecordParams)(0x41020003);
        public const RecordParams IsCenterLineOn = RecordParams.CURRENT_EFOV_TRANSLATE_MOVE;
        public const RecordParams IsSmoothBound = (RecordParams)(0x41020005);
        public const RecordParams MicroVesselSize = (RecordParams)(0x41020006);
        public const RecordParams RedrawStrainRoi = (RecordParams)(0x41020007);
        public const RecordParams RoiInputAngle = (RecordParams)(0x41020008);
        public const RecordParams RoiRotateAngle = (RecordParams)(0x41020009);
        public const RecordParams SpeciesType = (RecordParams)(0x4102000a);
        public const RecordParams SrRoiAiRefined = (RecordParams)(0x4102000b);
        public const RecordParams SrRoiOutPoints = (RecordParams)(0x4102000c);
    }

    /// <summary>Parameter ids of the ParamPack4 group.</summary>
    public static partial class ParamPack4
    {
        public const RecordParams PostGain = (RecordParams)(0x41030000);
    }

    /// <summary>Parameter ids of the AlgoParams group.</summary>
    public static partial class AlgoParams
    {
        public const RecordParams ROIDataVersion = (RecordParams)(0x41040000);
    }

    /// <summary>Parameter ids of the VideoParams group.</summary>
    public static partial class VideoParams
    {
        public const RecordParams VideoProcess = (RecordParams)(0x41050000);
    }

    /// <summary>Parameter ids of the RenderTimeLineParams group.</summary>
    public static partial class RenderTimeLineParams
    {
        public const RecordParams IsTraceMode = (RecordParams)(0x41060000);
    }

    /// <summary>Parameter ids of the RenderModelParams group.</summary>
    public static partial class RenderModelParams
    {
        public const RecordParams IsZoomOn = (RecordParams)(0x41070000);
    }

    /// <summary>Parameter ids of the post-processing explorer, by group.</summary>
    public static partial class PostExplore
    {
        public static partial class Beamform
        {
            public const RecordParams IvcAutoMeasureRequest = RecordParams.CURRENT_EFOV_SCREEN_ZOOM_FACTOR;
            public const RecordParams VTableSize = (RecordParams)(0x41080001);
        }
        public static partial class Color
        {
            public const RecordParams IsLungAi = (RecordParams)(0x41090000);
            public const RecordParams LungALine = (RecordParams)(0x41090001);
            public const RecordParams LungAiColor = (RecordParams)(0x41090002);
            public const RecordParams LungAiScore = (RecordParams)(0x41090003);
            public const RecordParams LungAutoPneumothoraxThresholdGT = (RecordParams)(0x41090004);
            public const RecordParams LungAutoPneumothoraxThresholdLT = (RecordParams)(0x41090005);
            public const RecordParams LungBLine = (RecordParams)(0x41090006);
            public const RecordParams LungBLineDoQuant = (RecordParams)(0x41090007);
            public const RecordParams LungPleuralLine = (RecordParams)(0x41090008);
            public const RecordParams LungPneumothorax = (RecordParams)(0x41090009);
            public const RecordParams LungPneumothoraxFramesNum = (RecordParams)(0x4109000a);
            public const RecordParams LungPneumothoraxSensitivity = (RecordParams)(0x4109000b);
        }
    }

    /// <summary>Names of resource sections.</summary>
    public static partial class ResourceGroups
    {
        public const string EI = "EI";
        public const string FactoryDebug = "FactoryDebug";
        public const string LungAI = "LungAI";
        public const string OptionalFeatures = "OptionalFeatures";
    }

    /// <summary>Names of resource keys.</summary>
    public static partial class Root
    {
        public const string AutoEf = "AutoEf";
        public const string CarotidAutoTGC = "CarotidAutoTGC";
        public const string Debug = "Debug";
        public const string EnableVFetusPlaneResultSimulator = "EnableVFetusPlaneResultSimulator";
        public const string FlowRefreshMode = "FlowRefreshMode";
        public const string LabStrainImaing = "LabStrainImaing";
        public const string LinearCutLength = "LinearCutLength";
        public const string SpatialFilter = "SpatialFilter";
        public const string StrainRate = "StrainRate";
        public const string SupportVFetus = "SupportVFetus";
        public const string SupportVFetus_Advance = "SupportVFetus_Advance";
        public const string VesselTrack = "VesselTrack";
        public const string VetStrainImaing = "VetStrainImaing";
    }
}

namespace Alsaren.Render
{
    public partial class NativeBitmap
    {
        public IntPtr Data => Start;

        public int Length => Stride * Height;
    }
}

namespace Alsaren.Infrastructure.DataTypes
{
    public partial struct IntRect
    {
        public static readonly IntRect Empty = new IntRect(0, 0, 0, 0);

        public bool IsEmpty => Width <= 0 || Height <= 0;

        public void Offset(int dx, int dy)
        {
            X += dx;
            Y += dy;
        }
    }

    public partial struct IntSize : IEquatable<IntSize>
    {
        public bool Equals(IntSize other) { return Width == other.Width && Height == other.Height; }

        public override bool Equals(object obj) { return obj is IntSize other && Equals(other); }

        public override int GetHashCode() { return HashCode.Combine(Width, Height); }

        public static bool operator ==(IntSize a, IntSize b) { return a.Equals(b); }

        public static bool operator !=(IntSize a, IntSize b) { return !a.Equals(b); }
    }

    /// <summary>A gray or colour image at an address: width x height x channels bytes.</summary>
    public partial class IntptrRawImage
    {
        public IntptrRawImage(IntPtr data, int width, int height, int channels)
        {
            Data = data;
            Width = width;
            Height = height;
            Channels = channels;
        }

        public IntPtr Data { get; }
        public int Width { get; }
        public int Height { get; }
        public int Channels { get; }
    }
}

namespace Alsaren.DataManager.Memory
{
    /// <summary>Float values in unmanaged memory, Length of them.</summary>
    public unsafe partial class FloatAccessor
    {
        private readonly float* _start;

        public FloatAccessor(IntPtr start, int length) { _start = (float*)start; Length = length; }

        public FloatAccessor(IntPtr start, long length) : this(start, checked((int)length)) { }

        public int Length { get; }

        public float this[int index] { get => _start[index]; set => _start[index] = value; }
    }

    /// <summary>Short values in unmanaged memory, Length of them.</summary>
    public unsafe partial class ShortAccessor
    {
        private readonly short* _start;

        public ShortAccessor(IntPtr start, int length) { _start = (short*)start; Length = length; }

        public int Length { get; }

        public short this[int index] { get => _start[index]; set => _start[index] = value; }
    }
}

namespace Alsaren.DataManager.Data
{
    /// <summary>A 2D vector of doubles.</summary>
    public partial struct DVector
    {
        public DVector(double x, double y) { X = x; Y = y; }

        public double X { get; set; }

        public double Y { get; set; }

        public double Length => Math.Sqrt(X * X + Y * Y);
    }
}

namespace Alsaren.DataManager.Process
{
    using Alsaren.DataManager.Render;

    /// <summary>Detects the carotid in images pushed to it (an AI service of the host).</summary>
    public partial interface ICarotidDetectService
    {
        void PushOneImage(BitmapInfo bitmapInfo);
    }

    /// <summary>The vessel box found by tracking: its angle and four corners in bitmap pixels.</summary>
    public partial class VesselTrackResult
    {
        public float Angle { get; set; }
        public DPoint[] Vertexs { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
    }



}

namespace Alsaren.Infrastructure.AI
{
    /// <summary>The strain (cardiac) AI service of the host.</summary>
    public partial interface IStrainAiService
    {
        bool CanProcessEfContours { get; }
        void CardiacEventDetect(int sliceIndex, int frameCount, object imageFrames, double fps, out Alsaren.Infrastructure.Collections.IReadableList<TimeStamp> edTimeStamps, out Alsaren.Infrastructure.Collections.IReadableList<TimeStamp> esTimeStamps);
        int[][] DetectContours(object image, IntRect rect, int channels, bool isShortAxis, bool needSegment);
        int[] ProcessEfContours(object image, IntRect viewPort, int channels, object type);
        void SaveImageFile(int width, int height, object image, string path);
    }

    /// <summary>The automatic ejection fraction AI service of the host.</summary>
    public partial interface IAutoEfAiService
    {
        void LoadDiagnosisModel();
        void UnLoadDiagnosisModel();
        void StartAutoEfCalculation(int frameCount, float cmPerPixel);
        void PushOneImageForAutoEf(byte[] rgbImage, IntRect viewPort, int channels, double time);
        Dictionary<double, AiLvVolumeResult> StopAutoEfCalculation(IntRect viewPort);
    }
}

namespace Alsaren.Infrastructure.Times
{
    public partial interface IDispatcherTimer
    {
        TimeSpan Interval { get; set; }
        event EventHandler Tick;
        void Start();
        void Stop();
    }


}

namespace VideoStatusInspectorCSLib
{
    public partial class CurrentVideoState
    {
        public double MeanGray { get; set; }
    }

    /// <summary>Inspects a gray image; plain: gives its mean gray value.</summary>
    public partial class VideoStatusInspect
    {
        /// <summary>
        /// In this stub only MeanGray is computed. For example, a 2x2 one-channel image of 0, 0,
        /// 255 and 255 gives 127.5, and an empty image gives 0.
        /// </summary>
        public unsafe CurrentVideoState ImgDataCalculateCS(Alsaren.Infrastructure.DataTypes.IntptrRawImage image)
        {
            long sum = 0;
            long n = (long)image.Width * image.Height * image.Channels;
            var p = (byte*)image.Data;
            for (long i = 0; i < n; i++)
                sum += p[i];
            return new CurrentVideoState { MeanGray = n > 0 ? (double)sum / n : 0 };
        }
    }
}

namespace Alsaren.Infrastructure
{
    using Alsaren.Infrastructure.Times;
    using Alsaren.DataManager;

    public static partial class ServiceManager
    {
        /// <summary>The dispatcher of the user interface thread.</summary>
        public static Dispatcher CurrentDispatcher { get; } = new Dispatcher();
    }

    /// <summary>Makes timers; a timer ticks on a thread-pool timer.</summary>
    public partial class Dispatcher
    {
        /// <summary>
        /// In this stub the priority is ignored. Tick is raised on thread-pool threads by
        /// System.Threading.Timer, not on a user interface thread, so a handler that runs longer
        /// than Interval can run again before it has finished.
        /// </summary>
        public IDispatcherTimer CreateTimer(VDispatcherPriority priority) { return new DispatcherTimer(); }

        private sealed class DispatcherTimer : IDispatcherTimer
        {
            private System.Threading.Timer _timer;

            public TimeSpan Interval { get; set; }

            public event EventHandler Tick;

            public void Start()
            {
                _timer?.Dispose();
                _timer = new System.Threading.Timer(_ => Tick?.Invoke(this, EventArgs.Empty), null, Interval, Interval);
            }

            public void Stop()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }

    public static partial class AlsarenFile
    {
        public static void WriteAllText(string path, string text) { System.IO.File.WriteAllText(path, text); }
    }

    public static partial class AlsarenDirectory
    {
        public static bool Exists(string path) { return System.IO.Directory.Exists(path); }

        public static void Delete(string path, bool recursive) { System.IO.Directory.Delete(path, recursive); }
    }

    public partial class AlsarenFileStream : System.IO.FileStream
    {
        public AlsarenFileStream(string path, System.IO.FileMode mode) : base(path, mode) { }
    }

    public static partial class ResourceManager
    {
        /// <summary>Sets a value of a native resource section.</summary>
        public static void UpdateNativeSection(string section, string key, string value)
        {
            lock (NativeSections)
                NativeSections[(section, key)] = value;
        }

        public static readonly Dictionary<(string, string), string> NativeSections = new Dictionary<(string, string), string>();
    }
}

namespace Alsaren.DataManager.Render
{
    using Alsaren.DataManager.Data;
    using Alsaren.Infrastructure.DataTypes;

    /// <summary>Crops, scales and flips images (a host service).</summary>
    public partial interface IImageTransformer
    {
        void Crop(object source, object target, IntSize sourceSize, IntRect roi, int channels);
        void Resize(object source, object target, IntSize sourceSize, IntSize targetSize, InterpolationEnum interpolation, int channels);
        void Reverse(object source, object target, IntSize size, bool upDown, bool leftRight, int channels);
        void Reverse(object source, object target, IntSize size, IntRect rect, bool upDown, bool leftRight);
    }

    public enum InterpolationEnum { NearestNeighbor, Linear }

    /// <summary>Shows a status message on the screen.</summary>
    public partial interface IStatusInfoDisplay
    {
        string StatusKey { get; set; }
    }

    /// <summary>Measures the time of a block (disposed at its end).</summary>
    public sealed partial class AutoPerformance : IDisposable
    {
        private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

        public AutoPerformance(string name) { Name = name; }

        public string Name { get; }

        /// <summary>
        /// In this stub the elapsed time is only stopped and never reported or logged.
        /// </summary>
        public void Dispose() { _watch.Stop(); }
    }

    /// <summary>Index of the flow (velocity) frame among a 2D display's frames.</summary>
    public static partial class TfmDataTypes
    {
        public const int Tissue = 0;
        public const int Vel = 1;
    }

    /// <summary>Update ids a render record raises.</summary>
    public enum EnumRenderRecordUpdateId
    {
        NewVFetusStatus = 0x5000,
    }
}

namespace Alsaren.DataManager.Process.ProcessManagers
{
    /// <summary>A process manager that follows another one (no own processing).</summary>
    public partial interface ISlaveProcessManager
    {
    }
}

namespace Alsaren.DataManager
{
    public enum VDispatcherPriority { Render }
}

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>How the follicles of a follicle measurement are edited.</summary>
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
    /// <summary>Masks of the code data types.</summary>
    public static partial class CodeDataTypeMask
    {
        /// <summary>The data kinds that have a third (arbitration) colour table.</summary>
        public const CDE_DataType ThirdTableBIT = CDE_DataType.Arb | CDE_DataType.ARBITRATION;
    }
}

namespace Alsaren.DataTypes
{
    /// <summary>A line measured by the fetal measurement library, in image pixels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OBLineOut
    {
        public int StartX, StartY, EndX, EndY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OBCRLOutParam { public int nCRLLineStartX, nCRLLineStartY, nCRLLineEndX, nCRLLineEndY; }

    [StructLayout(LayoutKind.Sequential)]
    public struct OBNTOutParam { public int nNTLineStartX, nNTLineStartY, nNTLineEndX, nNTLineEndY; }

    [StructLayout(LayoutKind.Sequential)]
    public struct OBHCBPDOutParam
    {
        public int nHCMajorAxisStartX, nHCMajorAxisStartY, nHCMajorAxisEndX, nHCMajorAxisEndY;
        public int nHCMinorAxisStartX, nHCMinorAxisStartY, nHCMinorAxisEndX, nHCMinorAxisEndY;
        public int nBPDLineStartX, nBPDLineStartY, nBPDLineEndX, nBPDLineEndY;
        public int nOFDLineStartX, nOFDLineStartY, nOFDLineEndX, nOFDLineEndY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OBLVWOutParam { public int nLVWLineStartX, nLVWLineStartY, nLVWLineEndX, nLVWLineEndY; }

    [StructLayout(LayoutKind.Sequential)]
    public struct OBPFCOutParam
    {
        public int nPFCLineStartX, nPFCLineStartY, nPFCLineEndX, nPFCLineEndY;
        public int nTCDLineStartX, nTCDLineStartY, nTCDLineEndX, nTCDLineEndY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OBACOutParam
    {
        public int nACMajorAxisStartX, nACMajorAxisStartY, nACMajorAxisEndX, nACMajorAxisEndY;
        public int nACMinorAxisStartX, nACMinorAxisStartY, nACMinorAxisEndX, nACMinorAxisEndY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OBFLOutParam { public int nFLLineStartX, nFLLineStartY, nFLLineEndX, nFLLineEndY; }

    /// <summary>The fetal measurement of one standard plane, as the native measurement writes it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OBOutParameters
    {
        public int classID;
        public OBCRLOutParam sCRLOutParam;
        public OBNTOutParam sNTOutParam;
        public OBHCBPDOutParam sHCBPDOutParam;
        public OBLVWOutParam sLVWOutParam;
        public OBPFCOutParam sPFCOutParam;
        public OBACOutParam sACOutParam;
        public OBFLOutParam sFLOutParam;
    }
}

namespace Alsaren.DataManager.Modes
{
    using Alsaren.DataManager.ImageBuffer;

    public partial class ModeRecord
    {
        /// <summary>Raises the update on the record with the value.</summary>
        public void DoTriggerCallback(UpdateIdEnum id, object sender, object value)
        {
            // In this stub sender is ignored; only the id and the value reach Raise.
            Raise(id, value);
        }

        /// <summary>Drops the stored values of the parameter but the last.</summary>
        public void RemoveTimeoutParameter(ParamCategoryEnum category, RecordParams param)
        {
            if (TryGetParameter(param, out object last, TimeStamp.LastTime))
                SetParameter(category, param, last);
        }
    }

    public partial class LiveModeRecord
    {
        /// <summary>True while the scanner is paused.</summary>
        public bool ScanPaused { get; set; }
    }
}

namespace Alsaren.DataManager.Records
{
    public partial class Record
    {
        /// <summary>The image post-processing parameters of the exam.</summary>
        public Alsaren.DataManager.Process.ImagePP ImagePP { get; set; } = new Alsaren.DataManager.Process.ImagePP();
    }
}

namespace Alsaren.DataManager.Processing
{
    using System.Linq;
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Modes;

    public partial class ProcessingCache
    {
        /// <summary>The time of the frame at the index, oldest first.</summary>
        public TimeStamp GetFrameTime(int index)
        {
            var frames = Frames;
            return index >= 0 && index < frames.Count ? frames[index].FrameTime : TimeStamp.ErrorTime;
        }
    }
}

namespace Alsaren.DataManager.Base
{
    using System.Linq;

    /// <summary>A parameter value with the time it was set.</summary>
    public partial struct ParamItem<T>
    {
        public ParamItem(TimeStamp time, T element) { Time = time; Element = element; }

        public TimeStamp Time { get; }

        public T Element { get; }
    }

    public partial class DataModelBase
    {
        /// <summary>The values set within the interval, oldest first; false when none.</summary>
        public bool TryGetParameter<T>(RecordParams param, out List<ParamItem<T>> values, TimeInterval interval)
        {
            values = new List<ParamItem<T>>();
            lock (_parameters)
            {
                if (_parameters.TryGetValue(param, out var list))
                {
                    foreach (var pair in list.Where(p => p.Key >= (double)interval.Start && p.Key <= (double)interval.End))
                    {
                        if (VarParam.TryCast(pair.Value, out T value))
                            values.Add(new ParamItem<T>(new TimeStamp(pair.Key), value));
                    }
                }
            }
            return values.Count > 0;
        }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct TimeInterval
    {
        public bool Contains(TimeStamp time) { return time >= Start && time <= End; }
    }
}

namespace Alsaren.DataManager.Utilities
{
    public static partial class ListSearchExtensions
    {
        /// <summary>The index of the value nearest to the one given, -1 for an empty list.</summary>
        public static int GetNearestIndex(this IList<double> values, double value)
        {
            int best = -1;
            for (int i = 0; i < values.Count; i++)
            {
                if (best < 0 || Math.Abs(values[i] - value) < Math.Abs(values[best] - value))
                    best = i;
            }
            return best;
        }
    }

}

namespace Alsaren.DataManager.ImageBuffer
{
    using System.Linq;

    public partial class Frame
    {
        /// <summary>Writes the first length bytes to the file.</summary>
        public void Dump1(string path, int length)
        {
            var bytes = ToArray();
            System.IO.File.WriteAllBytes(path, bytes.Take(Math.Min(length, bytes.Length)).ToArray());
        }
    }

    public partial class FrameBuffer
    {
        /// <summary>The frames allocated and not disposed.</summary>
        public List<Frame> Frames
        {
            get
            {
                lock (_frames)
                {
                    _frames.RemoveAll(f => f.IsDisposed);
                    return _frames.ToList();
                }
            }
        }
    }
}

namespace Alsaren.DataManager.Render
{
    using Alsaren.DataManager.Memory;
    using Alsaren.DataManager.Utilities;

    public partial class BitmapInfo
    {
        /// <summary>The buffer drawn to the screen (the back buffer here).</summary>
        public NativeArray RenderBuffer => BackBuffer;

        /// <summary>Holds the render buffer for the block.</summary>
        public IDisposable LockRenderBuffer()
        {
            // In this stub the lock is a Monitor on the BitmapInfo itself, and RenderBuffer is the
            // back buffer, so there is no separate screen buffer to guard. Dispose must be called
            // on the same thread that took the lock.
            System.Threading.Monitor.Enter(this);
            return new Unlock(this);
        }

        private sealed class Unlock : IDisposable
        {
            private object _owner;

            public Unlock(object owner) { _owner = owner; }

            public void Dispose()
            {
                if (_owner != null)
                    System.Threading.Monitor.Exit(_owner);
                _owner = null;
            }
        }
    }

    public partial class RenderManager
    {
        /// <summary>The process manager that drives the displays.</summary>
        public object ProcessManager { get; set; }

        /// <summary>The whole render area.</summary>
        public IntRect Area { get; private set; }

        public IRenderManager SecondaryRenderManager { get; private set; }

        public void Initialize(IntRect area) { Area = area; }

        public void SetSecondaryRenderManager(IRenderManager renderManager) { SecondaryRenderManager = renderManager; }
    }
}

namespace Alsaren.DataManager.Memory
{
    using Alsaren.DataManager.Utilities;

    public static partial class NativeMemory
    {
        public static void MemZero(IntPtr address, long length) { MemZero(address, checked((int)length)); }
    }

    public partial class NativeBuffer
    {
        /// <summary>The buffer's bytes as a native array (the same memory).</summary>
        public static implicit operator NativeArray(NativeBuffer buffer) { return buffer?._array; }
    }
}

namespace Alsaren.DataManager.Utilities
{
    public partial class NativeArray
    {
        /// <summary>Copies the bytes into the target, which is resized to this length first.</summary>
        public void CopyTo(NativeArray target)
        {
            if (target.Length != Length)
                target.Resize(Length);
            Alsaren.DataManager.Memory.NativeMemory.Copy(target.Start, Start, Length);
        }
    }
}

namespace Alsaren.DataManager.Render
{
    public partial class BitmapInfo
    {
        /// <summary>Shows the bitmap as of the frame time.</summary>
        public void UpdateToRender(bool all, IRenderManager renderManager, double frameTime)
        {
            // In this stub the frame time is only stored in LastFrameTime, and the render goes to
            // layer 0.
            LastFrameTime = frameTime;
            UpdateToRender(all, renderManager, 0);
        }
    }
}

namespace Alsaren.DataManager.Process
{
    public partial class ImagePP
    {
        /// <summary>Fills values with the stored list; false (and values empty) when none is stored.</summary>
        public bool GetParameter<T>(string section, string tag, List<T> values)
        {
            GetParameter(section, tag, values, (List<T>)null);
            return values.Count > 0;
        }
    }
}

namespace Alsaren.DataManager.Base
{
}


namespace Alsaren.Interfaces
{
    using Alsaren.DataTypes;

    /// <summary>The carotid found in the last image given to the detection service.</summary>
    public partial class CarotidDetectInfo
    {
        public bool IsDetect { get; set; }
        public int SectionType { get; set; }
        public DPoint[] Contour { get; set; } = new DPoint[0];
    }
}
