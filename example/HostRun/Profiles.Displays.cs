using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;

internal static partial class Profiles
{
    /// <summary>The 2D and 3D display units.</summary>
    private static readonly Dictionary<string, Profile> Displays = new Dictionary<string, Profile>
    {
        // The 2D display tells tissue from flow by the mode kind its input cache carries.
        // For EFOV: 4 cm across the view, 2 cm deep; for the lung analysis 4 cm deep.
        ["TFModeDisp"] = new Profile(ModeType.Tissue2D,
            Prepare: (record, mode) =>
            {
                mode.ProcessingOutput.SetParameter(RecordParams.ModeType, mode.Kind());
                mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_START, 0.0);
                mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_END, 0.02);
                // The scan depth the lung analysis is told: 4 cm.
                mode.ProcessingOutput.SetParameter(RecordParams.Depth, 0.04);
                TwoDRecords(record, mode);
            },
            Link: (unit, mode) =>
            {
                TwoDLink(unit, mode);
                mode.RenderRecord.RenderCaches[0].SetParameter(RecordParams.AQD_MAX_DISTANCE_AND_TIME, new DVector3D(0.04, 1));
                // The measure scale of the screen: the image is 4 cm wide and deep.
                mode.RenderRecord.RenderCaches[0].SetParameter(RecordParams.CoordTransformScaleForMeasure, new DVector3D(0.04, 0.04));
                // The lung analysis works on the frames the display keeps while scanning.
                if (mode.GetParameter(PostExplore.Color.LungPneumothorax, false) || mode.GetParameter(PostExplore.Color.LungBLine, false))
                    unit.SetRunMode(RunModeEnum.Live);
            }),
        // The 3D display takes a volume from the raw input; its scan depth comes from the cache.
        ["ThreeDDisp"] = new Profile(ModeType.Tissue3D, SampleTypeEnum.Byte, Prepare: (record, mode) =>
        {
            mode.RawInput.SetParameter(RecordParams.OrigoZ, 0.0);
            mode.RawInput.SetParameter(RecordParams.DepthStart, 0.01);
            mode.RawInput.SetParameter(RecordParams.DepthEnd, 0.07);
            // A linear free-3D probe's beams stand at the lateral positions the file gives (m).
            var positions = mode.GetParameter<double[]>(RecordParams.VectorAngles);
            if (positions != null)
                mode.RawInput.SetParameter(RecordParams.VectorAngles, positions);
            // With HostRun/Flow3D = 1 (or 2) a flow volume mode stands beside the tissue one, of the
            // same geometry and the file's parameters (its colour map, R32_CF_COLOR_MAP).
            if (ResourceManager.GetValue("HostRun", "Flow3D", 0) != 0)
            {
                var flow = new ModeRecord(ModeType.Flow3D);
                record.ModeRecords.Add(flow);
                foreach (var name in new[] { RecordParams.OrigoZ, RecordParams.DepthStart, RecordParams.DepthEnd, RecordParams.VectorAngles })
                    if (mode.RawInput.TryGetParameter(name, out object value))
                        flow.RawInput.SetParameter(name, value);
                foreach (var name in new[] { RecordParams.R32_CF_COLOR_MAP, RecordParams.FlowMode, RecordParams.PwPdDisplayType, RecordParams.ThreeDScanMode })
                    if (mode.TryGetParameter(name, out object value))
                        flow.SetParameter(name, value);
            }
        }),
    };

    /// <summary>
    /// What the host does with a display's frame before it is drawn; the frame the display is
    /// given. 3D: with a flow volume mode (HostRun/Flow3D), the flow volume of the same time is
    /// added, each image sample the velocity code of a 32-bit flow sample; with HostRun/Flow3D = 2
    /// (colour STIC) 8-bit flow samples, as the flow processor leaves them, on a coarser grid: every
    /// second sample of every second vector. 2D: TwoDFrame.
    /// </summary>
    private static readonly Dictionary<string, Func<ModeRecord, Frame, Frame>> DisplaysFrame = new Dictionary<string, Func<ModeRecord, Frame, Frame>>
    {
        ["ThreeDDisp"] = (mode, frame) =>
        {
            var flow = mode.Record.ModeRecords.FirstOrDefault(m => m.Kind() == ModeType.Flow3D);
            if (flow == null)
                return frame;
            var samples = frame.ToArray();
            if (ResourceManager.GetValue("HostRun", "Flow3D", 0) == 2)
            {
                var (x, y, z) = frame.GridSize;
                var grid = new IVector3D(x / 2, Math.Max(y / 2, 1), z);
                flow.RawInput.CreateFrame(frame.FrameTime, grid, SampleTypeEnum.Byte).CopyFrom(Enumerable.Range(0, grid.X * grid.Y * z)
                    .Select(i => samples[i / (grid.X * grid.Y) * x * y + i / grid.X % grid.Y * 2 * x + i % grid.X * 2]).ToArray());
                return frame;
            }
            var codes = samples.Select(s => (int)s).ToArray();
            var flowFrame = flow.RawInput.CreateFrame(frame.FrameTime, frame.GridSize, SampleTypeEnum.Alsaren_PwdJK_3D_32);
            Marshal.Copy(codes, 0, flowFrame.FrameAddress(), codes.Length);
            return frame;
        },
        ["TFModeDisp"] = TwoDFrame,
    };

    public static Func<ModeRecord, Frame, Frame> FrameOf(string name)
    {
        return DisplaysFrame.Where(p => name.StartsWith(p.Key, StringComparison.Ordinal))
            .OrderByDescending(p => p.Key.Length).Select(p => p.Value).FirstOrDefault();
    }

    /// <summary>
    /// A second display of the name opened on the first one's record and mode (as the host opens
    /// a saved exam): linked, given the first one's view port and the mode's values of the
    /// settings named, and drawn at the time of the mode's last frame.
    /// </summary>
    private static IProcessUnit Reopen(string name, IProcessUnit first, ModeRecord mode, params RecordParams[] settings)
    {
        var bitmap = BitmapInfo.Of(first);
        var second = Program.OpenDisplay(name, mode.Record, mode, new RenderManager(), new IntRect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
        second.Initialize();
        foreach (var setting in settings)
            if (mode.TryGetParameter(setting, out object value))
                second.SetParam(mode, setting, value);
        second.Update((double)mode.RawInput.Frames.Last().FrameTime);
        return second;
    }

    /// <summary>What the host asks of a display after its frames: the results of the measurements switched on.</summary>
    private static readonly Dictionary<string, Action<IProcessUnit, ModeRecord, string>> DisplaysEnd = new Dictionary<string, Action<IProcessUnit, ModeRecord, string>>
    {
        // STIC: the volumes the display resorted from the acquired one, each image as composed.
        // With HostRun/Reopen = 1 a second 3D display opens on the record the first one saved to
        // (Link FileStart) and tells the state it restored.
        ["ThreeDDisp"] = (unit, mode, _) =>
        {
            // Colour STIC: the flow volumes too.
            if (mode.GetParameter(RecordParams.SP_3D_SCAN_MODE, string.Empty).EndsWith("STIC"))
                foreach (var cache in new[] { mode.RawInput, mode.ProcessingOutput }.Concat(mode.Record.ModeRecords.Where(m => m.Kind() == ModeType.Flow3D).Select(m => m.RawInput)))
                    foreach (var frame in cache.GetFrames(new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime)).Where(f => f.GridSize.Z > 1))
                        Console.Error.WriteLine("{0}volume at {1:0.###}: {2}", cache == mode.RawInput || cache == mode.ProcessingOutput ? "" : "flow ", (double)frame.FrameTime,
                            string.Join(" | ", frame.ToArray().Chunk(frame.GridSize.X * frame.GridSize.Y).Select(i => string.Join(" ", i))));
            if (ResourceManager.GetValue("HostRun", "Reopen", 0) != 1)
                return;
            var second = Reopen("ThreeDDisp", unit, mode, RecordParams.SP_3DVISUAL_ACTIVIATE, RecordParams.SP_3D_SCAN_MODE);
            string Query(RecordParams name) => second.GetParam(mode, name, out var value) + " " + (value is System.Collections.IEnumerable items
                ? string.Join(" ", items.Cast<object>()) : value);
            var bitmap = BitmapInfo.Of(second);
            var pixels = Pixels(bitmap).Select(p => (int)p.B).ToList();
            Console.Error.WriteLine("reopened: smart face {0}; camera {1}; volume {2}; rendered {3} x {4}, mean gray {5:F2}",
                Query(RecordParams.VmVmmSmartFace), Query(RecordParams.SP_3DVINNO_CAMERA_STATUS),
                Query(RecordParams.SP_3DVINNO_UPDATE_VOLUME_DATA_STATUS), bitmap.PixelWidth, bitmap.PixelHeight, pixels.DefaultIfEmpty().Average());
        },
        ["TFModeDisp"] = (unit, mode, output) =>
        {
            ReviewStored(mode, output);
            TwoDResults(unit, mode);
            if (ResourceManager.GetValue(ResourceGroups.OptionalFeatures, Root.StrainRate, 0) == 1)
                StrainRate(unit, mode);
            if (mode.GetParameter(PostExplore.Color.LungPneumothorax, false) || mode.GetParameter(PostExplore.Color.LungBLine, false))
            {
                unit.GetParam(mode, RecordParams.AI_LungPleuralLine, out var line);
                unit.GetParam(mode, RecordParams.AI_LungBLine, out var bLines);
                unit.GetParam(mode, RecordParams.AI_LungAutoPneumothoraxLevel, out var level);
                var points = ((PleuralLineDataInfo)line)?.Points ?? new List<PleuralLinePoint>();
                Console.Error.WriteLine("pleural line: {0}; B lines: {1}; pneumothorax levels: {2}",
                    string.Join(" ", points.Select(p => $"({p.X},{p.TopBorderY}-{p.Y}-{p.BottomBorderY})")),
                    ((BLineDataInfo)bLines)?.Lines.Count, string.Join(" ", (IEnumerable<int>)level ?? Array.Empty<int>()));
            }
            // The nuchal translucency in the box the user drew: the middle half of a 4 cm high view.
            if (ResourceManager.GetValue("Product-GeneralSpecification", "SupportAutoAlgorithms", 0) == 1)
            {
                object result = null;
                var run = unit.CalcParameter(mode, RecordParams.AM_MEASURE_NT, new[] { 0.04, 0, 0.25, 0.25, 0.75, 0.75 }, ref result);
                Console.Error.WriteLine("NT ({0}): {1}", run, result is DVector3D[] v
                    ? string.Join(" ", v.Select(p => $"({p.X:0.###},{p.Y:0.###},{p.Z:0.###})")) : "none");
            }
        },
    };
}
