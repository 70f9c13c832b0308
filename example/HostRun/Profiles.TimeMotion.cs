using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.UtilityService;

internal static partial class Profiles
{
    /// <summary>The sweeping displays (M-mode, Doppler, traces).</summary>
    private static readonly Dictionary<string, Profile> TimeMotion = new Dictionary<string, Profile>
    {
        ["MModeDisp"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte, Prepare: Recorded),
        ["MAMModeDisp"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte, Prepare: (r, m) => { Recorded(r, m); WithModes(r, ModeType.Tissue2D); MamChannels(r, m); }),
        ["FlowMAMModeDisp"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte,
            Prepare: (r, m) => { Recorded(r, m); WithModes(r, ModeType.Tissue2D, ModeType.Flow2D, ModeType.FlowMAM); Flow(r); }),
        ["DopDisp"] = new Profile(ModeType.Doppler, SampleTypeEnum.Byte, Prepare: Recorded),
        ["DopTraceDisp"] = new Profile(ModeType.Doppler, SampleTypeEnum.Byte, Prepare: DopplerTrace),
        ["TraceDisp"] = new Profile(ModeType.Trace, Prepare: Ecg),
        ["PWVModeDisp"] = new Profile(ModeType.BMode, SampleTypeEnum.Float32bit, Prepare: WallBases),
    };

    /// <summary>
    /// What the host does for a sweeping display after linking and parameters, before the first
    /// frame: its run mode (the units start frozen), and the parameters that are no numbers.
    /// </summary>
    private static readonly Dictionary<string, Action<IProcessUnit, ModeRecord>> TimeMotionStart = new Dictionary<string, Action<IProcessUnit, ModeRecord>>
    {
        ["MModeDisp"] = (u, m) => u.SetRunMode(RunModeEnum.Live),
        ["MAMModeDisp"] = (u, m) =>
        {
            u.SetRunMode(RunModeEnum.Replay);
            MamLine(u, m);
            // Under auto IVC the host draws the vessel walls and the widths of each cycle when the unit calls back.
            if (m.GetParameter(RecordParams.AutoIvc, false))
                u.SetParam(m, RecordParams.AutoMeasureCallback, (Action)(() => Show(u, m, "IVC trace", RecordParams.AutoMeasureResultLines)));
        },
        ["FlowMAMModeDisp"] = (u, m) => { u.SetRunMode(RunModeEnum.Replay); MamLine(u, m, RecordParams.FlowMAMPoints); },
        ["DopDisp"] = (u, m) => u.SetRunMode(RunModeEnum.Live),
        ["DopTraceDisp"] = (u, m) =>
        {
            u.SetRunMode(RunModeEnum.Live);
            // The host's auto VTI runs (the start's setting HostRun/AutoVti): the trace then ends in the cycles it separates.
            if (ResourceManager.GetValue("HostRun", "AutoVti", false))
                ServiceManager.Instance.AddService<IAutoVtiAiService>(new AutoVti());
            // The host draws the trace when the unit calls back: the peak and mean velocity lines.
            u.SetParam(m, RecordParams.TraceDrawCallback, (Action<int>)(i => Show(u, m, "Doppler trace", RecordParams.DopTraceEvenLine0)));
        },
        ["TraceDisp"] = (u, m) =>
        {
            u.SetRunMode(RunModeEnum.Acquisition);
            // The host draws the ECG when the render record tells of a new trace.
            m.RenderRecord.TriggerCallbackEvent += (s, e) => { if (e.Description == UpdateIdEnum.DisplayLib_Trace) Show(u, m, "ECG trace", RecordParams.EcgTracePoints); };
        },
    };

    /// <summary>
    /// What the host does for a sweeping display before each Update, at the frame's time (the
    /// Doppler trace's screen interval and the span recorded, which a review shows).
    /// </summary>
    private static readonly Dictionary<string, Action<ModeRecord, double>> TimeMotionFrame = new Dictionary<string, Action<ModeRecord, double>>
    {
        ["DopTraceDisp"] = (m, time) =>
        {
            // The screen interval moves on with the frames: it ends at the frame's time; the span
            // recorded runs from the first frame to it.
            m.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, time));
            m.RenderRecord.SetTimeInterval(string.Empty, new TimeInterval(0.04, time));
        },
        ["MAMModeDisp"] = (m, time) =>
        {
            // With more M channels the host reads which channels' input is to be processed anew.
            var channels = m.RenderRecord.GetReferenceModes();
            if (channels.Count > 1)
                Console.Error.WriteLine("{0} s: input changed {1}", time, string.Join(" ", channels.Select(c => c.GetParameter(RecordParams.IsInputChanged, false))));
        },
    };

    /// <summary>What the host does before each Update of the unit named (the longest name it starts with), or null.</summary>
    public static Action<ModeRecord, double> BeforeUpdateOf(string name)
    {
        return TimeMotionFrame.Where(p => name.StartsWith(p.Key, StringComparison.Ordinal))
            .OrderByDescending(p => p.Key.Length).Select(p => p.Value).FirstOrDefault();
    }

    /// <summary>The host's auto VTI, running.</summary>
    private sealed class AutoVti : IAutoVtiAiService
    {
        public bool IsRunning => true;

        public bool IsReplaying => false;
    }

    /// <summary>Writes the points of a trace the unit gives, as the host would draw them.</summary>
    private static void Show(IProcessUnit unit, ModeRecord mode, string what, RecordParams name)
    {
        unit.GetParam(mode, name, out var value);
        var points = value is IEnumerable<DPoint> d ? d.Select(p => (p.X, p.Y))
            : value is IEnumerable<DVector3D> v ? v.Select(p => (p.X, p.Y)) : Enumerable.Empty<(double, double)>();
        Console.Error.WriteLine("{0}: {1}", what, string.Join(" ", points.Select(p => $"({p.Item1:0.##},{p.Item2:0.##})")));
    }

    /// <summary>The start of the unit named (the longest name it starts with), or null.</summary>
    public static Action<IProcessUnit, ModeRecord> StartOf(string name)
    {
        return TimeMotionStart.Concat(DisplaysStart).Where(p => name.StartsWith(p.Key, StringComparison.Ordinal))
            .OrderByDescending(p => p.Key.Length).Select(p => p.Value).FirstOrDefault();
    }

    /// <summary>The frames come 0.04 s apart from 0.04 s on, recorded without a break: the scan interval.</summary>
    private static void Recorded(Record record, ModeRecord mode)
    {
        record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 1.0));
        mode.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 1.0));
        mode.RenderRecord.SetTimeInterval(RecordParams.Render_GeomChange_EndScan.ToString(), new TimeInterval(0.04, 1.0));
    }

    /// <summary>The further modes of the record that the unit reads.</summary>
    private static void WithModes(Record record, params ModeType[] kinds)
    {
        foreach (var kind in kinds)
            record.ModeRecords.Add(new ModeRecord(kind));
    }

    /// <summary>The further M channels the render record draws (the start's setting HostRun/MamChannels), after the first.</summary>
    private static void MamChannels(Record record, ModeRecord mode)
    {
        for (int i = 1; i < ResourceManager.GetValue("HostRun", "MamChannels", 1); i++)
        {
            var channel = new ModeRecord(mode.Kind());
            record.ModeRecords.Add(channel);
            mode.RenderRecord.ReferenceModes.Add(channel);
        }
    }

    /// <summary>The colour flow beside the tissue frames: none at 0.04 s, at 0.08 s in the deeper half.</summary>
    private static void Flow(Record record)
    {
        var flow = record.ModeRecords.First(x => x.Kind() == ModeType.Flow2D);
        flow.ProcessingOutput.CreateFrame(new TimeStamp(0.04), new IVector3D(16, 8), SampleTypeEnum.Byte2422);
        var frame = flow.ProcessingOutput.CreateFrame(new TimeStamp(0.08), new IVector3D(16, 8), SampleTypeEnum.Byte2422);
        frame.CopyFrom(Enumerable.Range(0, 16 * 8 * 2).Select(i => (byte)(i % 32 >= 16 ? 40 : 0)).ToArray());
    }

    /// <summary>The M line: down beam 3 of the 2D frames, one point a sample.</summary>
    private static void MamLine(IProcessUnit unit, ModeRecord mode, params RecordParams[] more)
    {
        var line = Enumerable.Range(0, 16).Select(r => new DVector3D(r, 3)).ToArray();
        foreach (var name in new[] { RecordParams.MamPoints, RecordParams.MamPoints2 }.Concat(more))
            unit.SetParam(mode, name, line);
        // The mode record keeps it too: under auto IVC the unit reads the line of each frame there.
        mode.SetParameter(RecordParams.MamPoints, line);
    }

    /// <summary>
    /// An ECG trace of a beat every 0.4 s, sampled every 0.01 s for 2 s; the render record holds
    /// the beats as the calibrated triggers. The start's setting HostRun/TraceRecords (1 to 3)
    /// adds, in the record's order, a heart-sound trace (-600 from 0.1 s to 0.12 s after each beat)
    /// and a pulse trace (rising 40 a sample from -800 at each beat); a review shows the 2 s.
    /// </summary>
    private static void Ecg(Record record, ModeRecord mode)
    {
        var traces = Enumerable.Range(0, ResourceManager.GetValue("HostRun", "TraceRecords", 1)).Select(_ => new TraceRecord()).ToList();
        for (var i = 0; i < 200; i++)
        {
            // Each record's samples carry its kind's field.
            var sample = new TraceDataInfo(i % 40 < 4 ? 800 : 0, i % 40 >= 10 && i % 40 < 13 ? -600 : 0, i % 40 * 40 - 800);
            foreach (var trace in traces)
                trace.AddSample(0.01 * i, sample);
        }
        record.TraceRecords.AddRange(traces);
        mode.SetParameter(RecordParams.LastTimeStamp, 2.0);
        mode.RenderRecord.SetParameter(RecordParams.FrameTrigCalibList, new[] { 0.0, 0.4, 0.8, 1.2, 1.6 });
        // The span a review shows.
        mode.RenderRecord.SetTimeInterval(string.Empty, new TimeInterval(0, 2.0));
    }

    /// <summary>The Doppler display's cache beside the trace: the baseline in the middle, velocities up to 0.63.</summary>
    private static void DopplerTrace(Record record, ModeRecord mode)
    {
        Recorded(record, mode);
        var dopDisp = new RenderCache { Description = "DopDisp", Index = 0 };
        dopDisp.SetParameter(RecordParams.Baseline, 0.5);
        dopDisp.SetParameter(RecordParams.GeomIntervalEnum, new TimeInterval(-0.63, 0.63));
        mode.RenderRecord.RenderCaches.Add(dopDisp);
        // The host keeps the trace's invert on the render record, where the unit reads it.
        mode.RenderRecord.SetParameter(RecordParams.DopTraceInvert, mode.GetParameter(RecordParams.DopTraceInvert, false));
    }

    /// <summary>
    /// A reviewed PWV record: the live run left the wall distance of each beam at its start as the
    /// base; the host shows the waves the unit raises.
    /// </summary>
    private static void WallBases(Record record, ModeRecord mode)
    {
        record.SetParameter(RecordParams.PWV_WAVE_BASE, "5|6|7");
        record.TriggerCallbackEvent += (sender, m) =>
        {
            if (m.Description == UpdateIdEnum.PWV_WAVE)
                Console.Error.WriteLine("PWV waves: {0}", string.Join("; ", ((DPoint[][])m.Value).Select(w => string.Join(" ", w.Select(p => $"({p.X:F2},{p.Y:F2})")))));
        };
    }
}
