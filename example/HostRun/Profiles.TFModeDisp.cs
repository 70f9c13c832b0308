using System;
using System.Linq;
using System.Reflection;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using VideoStatusInspectorCSLib;

/// <summary>
/// The host's part in the 2D display beyond one tissue record: a second mode record beside it
/// (HostRun/SecondMode = "Flow2D", a kind of ModeType), whose frames are the lower halves of the
/// input's images (the upper halves are the tissue frames), and the data manager's process manager
/// on the render manager (HostRun/FlowSuppressed = true suppresses the flow).
/// </summary>
internal static partial class Profiles
{
    /// <summary>The second mode record of the 2D display, if the parameters file asks for one.</summary>
    private static ModeRecord _secondMode;

    /// <summary>The frames of the 2D display so far.</summary>
    private static int _frameCount;

    /// <summary>
    /// What the host's records hold for the 2D display before its first frame: the second mode
    /// record, the scan geometry and a saved PMVI image.
    /// </summary>
    private static void TwoDRecords(Record record, ModeRecord mode)
    {
        SecondMode(record, mode);
        ScanGeometry(mode);
        SavedPmvi(mode);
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
    /// The host's callbacks: the frame inspector's result (raised on the render record), the MVI
    /// reset (raised on the record) and, under AutoTri, the auto IVC callback with the drawn
    /// bitmap; each written to standard error. And the secondary screen's render manager.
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
        if (mode.GetParameter(RecordParams.AutoTri, false))
            unit.SetParam(mode, RecordParams.AutoIvcCallBack, (Action<BitmapInfo>)(b =>
                Console.Error.WriteLine("auto IVC callback: bitmap {0} x {1}, green of the first pixel {2}", b.PixelWidth, b.PixelHeight, b.BackBuffer[1])));
    }

    /// <summary>The render manager of the secondary screen, if the parameters file asks for one.</summary>
    private static RenderManager _secondaryScreen;

    /// <summary>
    /// What the host reads after the 2D display's frames: the bitmap of the secondary screen (its
    /// size, red pixels and mean gray) and what the file save step left on the render record, if
    /// it ran (FileStart, FileStop).
    /// </summary>
    private static void TwoDResults(IProcessUnit unit, ModeRecord mode)
    {
        if (_secondaryScreen != null && _secondaryScreen.Bitmaps.TryGetValue(unit, out var bitmap))
        {
            var pixels = Enumerable.Range(0, bitmap.PixelWidth * bitmap.PixelHeight)
                .Select(p => (B: bitmap.BackBuffer[p / bitmap.PixelWidth * bitmap.Stride + p % bitmap.PixelWidth * 4],
                    G: bitmap.BackBuffer[p / bitmap.PixelWidth * bitmap.Stride + p % bitmap.PixelWidth * 4 + 1],
                    R: bitmap.BackBuffer[p / bitmap.PixelWidth * bitmap.Stride + p % bitmap.PixelWidth * 4 + 2])).ToList();
            Console.Error.WriteLine("secondary screen: {0} x {1}, {2} red pixels, mean gray {3:F2}", bitmap.PixelWidth, bitmap.PixelHeight,
                pixels.Count(p => p.R != p.G), pixels.Average(p => (p.B + p.G + p.R) / 3));
        }
        var record = mode.RenderRecord;
        if (record.TryGetParameter(RecordParams.OUTPUT_RADINAT_KA, out double ka))
            Console.Error.WriteLine("saved with the file: radiant Ka {0}, pneumothorax frames {1}; last flagged {2}", ka,
                record.GetParameter(RecordParams.OUTPUT_LUNG_PNEUMOOT_FRAMES_NUM, 0), record.GetParameter<object>(RecordParams.OUTPUT_UPDATE_FLAG));
    }

    /// <summary>The mode kind of the name (a ModeType field: "Flow2D", "CBI", ...).</summary>
    private static ModeType KindOf(string name)
    {
        return (ModeType)typeof(ModeType).GetField(name, BindingFlags.Public | BindingFlags.Static).GetValue(null);
    }

    /// <summary>The data manager's process manager, which the 2D display asks whether flow is suppressed.</summary>
    private static void ProcessManager(IProcessUnit unit)
    {
        unit.GetLinkParam(ProcessorCmdEnum.RenderManager, out var manager);
        ((RenderManager)manager).ProcessManager = new HostProcessManager { IsFlowSuppressed = ResourceManager.GetValue("HostRun", "FlowSuppressed", false) };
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
    /// What the host does with each frame of the 2D display before it is drawn: from the time
    /// HostRun/AutoFreezeAt the view manager freezes the display on its own (P_ViewMan_AutoFreeze).
    /// With a second mode record, the image holds two frames one below the other: the upper half
    /// is the tissue frame (returned, in the display's input), the lower half the second record's
    /// frame of the same time (none where it is all zero), with the strain of HostRun/Strain.
    /// </summary>
    public static Func<ModeRecord, Frame, Frame> FrameOf(string name)
    {
        if (!name.StartsWith("TFModeDisp", StringComparison.Ordinal))
            return null;
        return (mode, frame) =>
        {
            if (frame.FrameTime.Time >= ResourceManager.GetValue("HostRun", "AutoFreezeAt", double.MaxValue))
                mode.Raise(UpdateIdEnum.P_ViewMan_AutoFreeze, null);
            if (_secondMode == null)
                return frame;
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
        };
    }
}
