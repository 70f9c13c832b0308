using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.URM;
using Alsaren.Render;
using VideoStatusInspectorCSLib;

/// <summary>
/// The host's part in the 2D display beyond one tissue record, each switched by a setting of the
/// parameters file: a second mode record beside the tissue one (HostRun/SecondMode = "Flow2D", a
/// ModeType name), fed with the lower halves of the input's images, with the strain of each frame
/// (HostRun/Strain); a record saved with its PMVI image (HostRun/SavedPmvi); the URM filter on the
/// URM record (HostRun/UrmFilter); the process manager (HostRun/FlowSuppressed); the view manager's
/// auto freeze (HostRun/AutoFreezeAt); the secondary screen (HostRun/SecondaryScreen) and the flow
/// image export (HostRun/DumpFlow); the host's callbacks and what it reads after the frames.
/// </summary>
internal static partial class Profiles
{
    /// <summary>The second mode record of the 2D display, if the parameters file asks for one.</summary>
    private static ModeRecord _secondMode;

    /// <summary>The frames of the 2D display so far.</summary>
    private static int _frameCount;

    /// <summary>The host's URM filter on the URM record (the display's or the second one), if HostRun/UrmFilter.</summary>
    private static IProcessUnit _urmFilter;

    /// <summary>The URM record the filter works on.</summary>
    private static ModeRecord _urmMode;

    /// <summary>The render manager of the secondary screen, if the parameters file asks for one.</summary>
    private static RenderManager _secondaryScreen;

    /// <summary>
    /// What the host's records hold for the 2D display before its first frame: the second mode
    /// record, the scan geometry, a saved PMVI image and the URM filter.
    /// </summary>
    private static void TwoDRecords(Record record, ModeRecord mode)
    {
        SecondMode(record, mode);
        ScanGeometry(mode);
        SavedPmvi(mode);
        UrmFilter(record, mode);
    }

    /// <summary>Adds the second mode record the file names to the record, beside the tissue one.</summary>
    private static void SecondMode(Record record, ModeRecord mode)
    {
        var name = ResourceManager.GetValue("HostRun", "SecondMode", "");
        if (name.Length == 0)
            return;
        var kind = KindOf(name);
        _secondMode = new ModeRecord(kind);
        _secondMode.ProcessingOutput.SetParameter(RecordParams.ModeType, kind);
        record.ModeRecords.Add(_secondMode);
        mode.RenderRecord.ReferenceModes.Add(_secondMode);
    }

    /// <summary>The mode kind of the name (a ModeType field: "Flow2D", "CBI", ...).</summary>
    private static ModeType KindOf(string name)
    {
        return (ModeType)typeof(ModeType).GetField(name, BindingFlags.Public | BindingFlags.Static).GetValue(null);
    }

    /// <summary>
    /// The scan geometry the data manager keeps with the display's input frames: the steering of
    /// the parameters file.
    /// </summary>
    private static void ScanGeometry(ModeRecord mode)
    {
        if (mode.TryGetParameter(RecordParams.Steer, out double steer))
            mode.ProcessingOutput.SetParameter(RecordParams.Steer, steer);
    }

    /// <summary>
    /// A record saved with its PMVI image (HostRun/SavedPmvi: its samples, one a sample of the
    /// frame): the accumulated image and the flag that it is there.
    /// </summary>
    private static void SavedPmvi(ModeRecord mode)
    {
        var samples = ResourceManager.GetValue("HostRun", "SavedPmvi", Array.Empty<int>());
        if (samples.Length == 0)
            return;
        var image = new RecordNativeArray(samples.Length);
        for (int i = 0; i < samples.Length; i++)
            image[i] = (byte)samples[i];
        mode.SetParameter(RecordParams.PMVI_ACC_FRAME, image);
        mode.SetParameter(RecordParams.HAS_SAVED_PMVI, true);
    }

    /// <summary>
    /// The host's part in the URM display (HostRun/UrmFilter = true): the URM filter on the URM
    /// record, with the pixel sizes and URM geometry of the file, and the SR_Map colour maps of the
    /// image resources (the record's ColorMapName and SRColorMap:ColorMap4, the measure's): a gray
    /// ramp of 256 entries.
    /// </summary>
    private static void UrmFilter(Record record, ModeRecord mode)
    {
        if (!ResourceManager.GetValue("HostRun", "UrmFilter", false))
            return;
        _urmMode = mode.Kind() == ModeType.URM ? mode : _secondMode;
        // A URM record beside the tissue one takes the file's URM values too.
        foreach (var name in new[] { RecordParams.HorzLatPixelSize, RecordParams.VertAxialPixelSize, RecordParams.TFOfUrmViewWidth,
            RecordParams.URMLinearRoiTilt, RecordParams.au32URMLinearStartLine, RecordParams.au32URMLinearEndLine, RenderTimeLineParams.IsTraceMode, URMParams.ColorMapName })
        {
            if (mode.TryGetParameter(name, out object value))
                _urmMode.SetParameter(name, value);
        }
        _urmFilter = HostFilter(ProcessUnitNames.URMFilter.Name, record, _urmMode);
        var ramp = Enumerable.Range(0, 256).ToList();
        foreach (var map in new[] { ((DataModelBase)_urmMode).GetParameter(URMParams.ColorMapName, ""), "SRColorMap:ColorMap4" })
        {
            foreach (var tag in new[] { "SR_Map_R", "SR_Map_G", "SR_Map_B" })
                record.ImagePP.SetValue(map, tag, ramp);
            record.ImagePP.SetValue(map, "SR_Map_Length", new List<int> { 256 });
        }
    }

    /// <summary>
    /// The host's part after linking: the data manager's process manager, which the 2D display asks
    /// whether flow is suppressed, and the screen's geometry for the URM display.
    /// </summary>
    private static void TwoDLink(IProcessUnit unit, ModeRecord mode)
    {
        UrmScreen(mode);
        SubUnits(unit, mode);
        unit.GetLinkParam(ProcessorCmdEnum.RenderManager, out var manager);
        ((RenderManager)manager).ProcessManager = new HostProcessManager { IsFlowSuppressed = ResourceManager.GetValue("HostRun", "FlowSuppressed", false) };
    }

    /// <summary>
    /// The process units of the tissue mode's chain that the data manager hands the display
    /// (HostRun/SubUnits: their names, in the chain's order), linked on the display's mode; out of
    /// live the display makes the lung analysis' frames of a time through them.
    /// </summary>
    private static void SubUnits(IProcessUnit unit, ModeRecord mode)
    {
        var value = ResourceManager.GetValue<object>("HostRun", "SubUnits", null);
        var names = value as string[] ?? (value is string one ? new[] { one } : Array.Empty<string>());
        if (names.Length == 0)
            return;
        var chain = names.Select(name => HostFilter(name, mode.Record, mode)).ToList();
        ((ISubProcessUnit)unit).SetSubProcessUnits(new Dictionary<ModeType, IList<IProcessUnit>> { [mode.Kind()] = chain });
    }

    /// <summary>A filter of the host's chain on the mode: made, linked at process level 1 and initialized.</summary>
    private static IProcessUnit HostFilter(string name, Record record, ModeRecord mode)
    {
        var filter = ProcessModuleFactory.Instance.CreateModule(name, record);
        filter.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, record);
        filter.SetLinkParam(ProcessorCmdEnum.InputItem, mode);
        filter.SetLinkParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
        filter.Initialize();
        return filter;
    }

    private sealed class HostProcessManager : IDMProcessManager
    {
        public bool IsFlowSuppressed { get; set; }

        public void BacktoNormalFlowRender()
        {
            Console.Error.WriteLine("process manager: back to normal flow render");
        }
    }

    /// <summary>
    /// The screen's geometry in the trace mode of the URM display: the screen shows the URM view
    /// (TFOfUrmViewWidth across about URMLinearRoiTilt, the URM start to end line down).
    /// </summary>
    private static void UrmScreen(ModeRecord mode)
    {
        if (_urmMode == null)
            return;
        double width = _urmMode.GetParameter(RecordParams.TFOfUrmViewWidth, 0.0), tilt = _urmMode.GetParameter(RecordParams.URMLinearRoiTilt, 0.0);
        double start = _urmMode.GetParameter(RecordParams.au32URMLinearStartLine, 0.0), end = _urmMode.GetParameter(RecordParams.au32URMLinearEndLine, 0.0);
        mode.RenderRecord.RenderCaches[0].SetParameter(RecordParams.au32HiggingInPrarms, new DVector3D(width, end - start));
        mode.RenderRecord.RenderCaches[0].SetParameter(RecordParams.au32HiggingOutPrarms, new DVector3D(tilt - width / 2, start));
    }

    /// <summary>
    /// The host's callbacks: the frame inspector's result (raised on the render record), the MVI
    /// reset (raised on the record) and, under AutoTri, the auto IVC callback with the drawn
    /// bitmap, the flow images exported; each written to standard error. And the secondary
    /// screen's render manager.
    /// </summary>
    private static void Callbacks(IProcessUnit unit, ModeRecord mode)
    {
        mode.RenderRecord.TriggerCallbackEvent += (s, e) =>
        {
            if (e.Description == UpdateIdEnum.P_Render_VideoFrameInspector_Finished && e.Value is CurrentVideoState state)
                Console.Error.WriteLine("frame inspector: mean gray {0:0.##}", state.MeanGray);
        };
        mode.RenderRecord.Record.TriggerCallbackEvent += (s, e) =>
        {
            if (e.Description == UpdateIdEnum.MviResetByNotBase)
                Console.Error.WriteLine("MVI reset at {0:0.##}", e.Value);
        };
        // The secondary screen (HostRun/SecondaryScreen = true): its render manager.
        if (ResourceManager.GetValue("HostRun", "SecondaryScreen", false))
            unit.SetParam(mode, GraphParams.SecondaryCompState, _secondaryScreen = new RenderManager());
        // The flow images the display exports in post-processing (HostRun/DumpFlow = true).
        if (ResourceManager.GetValue("HostRun", "DumpFlow", false))
            unit.SetParam(mode, RecordParams.DumpFlowImage, (Action<string, NativeBitmap>)((time, b) =>
            {
                var pixels = new byte[b.Length];
                Marshal.Copy(b.Data, pixels, 0, pixels.Length);
                Console.Error.WriteLine("flow image {0}: {1} x {2}, {3} red pixels", time, b.Width, b.Height,
                    Enumerable.Range(0, b.Width * b.Height).Count(p => pixels[p / b.Width * b.Stride + p % b.Width * 4 + 2] != pixels[p / b.Width * b.Stride + p % b.Width * 4 + 1]));
            }));
        if (mode.GetParameter(RecordParams.AutoTri, false))
            unit.SetParam(mode, RecordParams.AutoIvcCallBack, (Action<BitmapInfo>)(b =>
                Console.Error.WriteLine("auto IVC callback: bitmap {0} x {1}, green of the first pixel {2}", b.PixelWidth, b.PixelHeight, b.BackBuffer[1])));
    }

    /// <summary>
    /// What the host does with each frame of the 2D display before it is drawn: from the time
    /// HostRun/AutoFreezeAt the view manager freezes the display on its own (P_ViewMan_AutoFreeze).
    /// With a second mode record, the image holds two frames one below the other: the upper half
    /// is the tissue frame (returned, in the display's input), the lower half the second record's
    /// frame of the same time (none where it is all zero), with the strain of HostRun/Strain.
    /// </summary>
    private static Frame TwoDFrame(ModeRecord mode, Frame frame)
    {
        if (frame.FrameTime.Time >= ResourceManager.GetValue("HostRun", "AutoFreezeAt", double.MaxValue))
            mode.Raise(UpdateIdEnum.P_ViewMan_AutoFreeze, null);
        var tissue = _secondMode == null ? frame : Split(mode, frame);
        // The host's URM filter turns the URM record's bubble image into its images and frame.
        var urm = _urmFilter?.Update(frame.FrameTime.Time);
        return _urmMode == mode ? urm ?? tissue : tissue;
    }

    /// <summary>The image's upper half as the tissue frame, its lower half as the second record's frame.</summary>
    private static Frame Split(ModeRecord mode, Frame frame)
    {
        var bytes = frame.ToArray();
        var grid = new IVector3D(frame.GridSize.X, frame.GridSize.Y / 2);
        int half = grid.X * grid.Y;
        var tissue = mode.ProcessingOutput.CreateFrame(frame.FrameTime, grid, SampleTypeEnum.GrayScale);
        tissue.CopyFrom(bytes.AsSpan(0, half).ToArray());
        var lower = bytes.AsSpan(half, half).ToArray();
        // A lower half all zero: no frame for the second record (it keeps its last one).
        if (lower.Any(b => b != 0))
        {
            var second = _secondMode.RawInput.CreateFrame(frame.FrameTime, grid, SampleTypeEnum.GrayScale);
            second.CopyFrom(lower);
            _secondMode.ProcessingOutput.Add(second);
        }
        // The strain the elastography computes for the frame (HostRun/Strain, one a frame).
        var strain = ResourceManager.GetValue("HostRun", "Strain", Array.Empty<double>());
        if (_frameCount < strain.Length)
            _secondMode.SetParameter(RecordParams.ReferenceStrain, strain[_frameCount], frame.FrameTime);
        _frameCount++;
        return tissue;
    }

    /// <summary>
    /// What the host reads after the 2D display's frames: the bitmap of the secondary screen (its
    /// size, red pixels and mean gray) and what the file save step left on the render record, if
    /// it ran (FileStart, FileStop).
    /// </summary>
    private static void TwoDResults(IProcessUnit unit, ModeRecord mode)
    {
        UrmMeasure(unit, mode);
        PmviReopen(unit, mode);
        if (_secondaryScreen != null && _secondaryScreen.Bitmaps.TryGetValue(unit, out var bitmap))
        {
            var pixels = Pixels(bitmap);
            Console.Error.WriteLine("secondary screen: {0} x {1}, {2} red pixels, mean gray {3:F2}", bitmap.PixelWidth, bitmap.PixelHeight,
                pixels.Count(p => p.R != p.G), pixels.Average(p => (p.B + p.G + p.R) / 3));
        }
        var record = mode.RenderRecord;
        if (record.TryGetParameter(RecordParams.OUTPUT_RADINAT_KA, out double ka))
            Console.Error.WriteLine("saved with the file: radiant Ka {0}, pneumothorax frames {1}; last flagged {2}", ka,
                record.GetParameter(RecordParams.OUTPUT_LUNG_PNEUMOOT_FRAMES_NUM, 0), record.GetParameter<object>(RecordParams.OUTPUT_UPDATE_FLAG));
    }

    /// <summary>
    /// The PMVI review of the record as the host saves it (HostRun/PmviReopen = true): the record
    /// marked as saved with its PMVI image (HAS_SAVED_PMVI), a second display opened on it and drawn
    /// at the last frame's time. Written to standard error: the first frame and accumulated image
    /// the first display saved with the record, and the green of each pixel the second one drew.
    /// </summary>
    private static void PmviReopen(IProcessUnit unit, ModeRecord mode)
    {
        if (!ResourceManager.GetValue("HostRun", "PmviReopen", false))
            return;
        mode.SetParameter(RecordParams.HAS_SAVED_PMVI, true);
        var second = Reopen("TFModeDisp", unit, mode);
        string Samples(RecordParams name) => mode.GetParameter<RecordNativeArray>(name) is { } a ? string.Join(" ", Enumerable.Range(0, a.Length).Select(i => a[i])) : "none";
        var bitmap = BitmapInfo.Of(second);
        Console.Error.WriteLine("PMVI saved: first frame {0}; accumulated {1}; reopened display drew {2}", Samples(RecordParams.PMVI_FIRST_FRAME),
            Samples(RecordParams.PMVI_ACC_FRAME), string.Join(" ", Pixels(bitmap).Select(p => p.G)));
    }

    /// <summary>The blue, green and red of each pixel of the bitmap, row by row.</summary>
    private static List<(byte B, byte G, byte R)> Pixels(BitmapInfo bitmap)
    {
        int Offset(int p) => p / bitmap.PixelWidth * bitmap.Stride + p % bitmap.PixelWidth * 4;
        return Enumerable.Range(0, bitmap.PixelWidth * bitmap.PixelHeight)
            .Select(p => (bitmap.BackBuffer[Offset(p)], bitmap.BackBuffer[Offset(p) + 1], bitmap.BackBuffer[Offset(p) + 2])).ToList();
    }

    /// <summary>The URM image's range and the measure over the whole screen, written to standard error.</summary>
    private static void UrmMeasure(IProcessUnit unit, ModeRecord mode)
    {
        if (_urmMode == null)
            return;
        object result = null;
        var screen = new URMMeasureDataInput { Points = new List<DPoint> { new DPoint(0, 0), new DPoint(1, 0), new DPoint(1, 1), new DPoint(0, 1) } };
        unit.CalcParameter(mode, RecordParams.AutoMitralvalvetrace1, screen, ref result);
        if (result is URMMeasureDataOutput m)
            Console.Error.WriteLine("URM: range {0:0.###} to {1:0.###}; measure: {2} pixels, area {3:0.###}, vessel density {4:0.###}, velocity mean {5:0.###}, max {6:0.###}",
                ((DataModelBase)_urmMode).GetParameter(URMParams.Min, 0.0), ((DataModelBase)_urmMode).GetParameter(URMParams.Max, 0.0),
                m.PixelCount, m.Area, m.VesselDensity, m.VelocityMean, m.VelocityMax);
    }
}
