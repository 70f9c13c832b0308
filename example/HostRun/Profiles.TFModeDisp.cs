using System;
using System.Reflection;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;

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

    /// <summary>Adds the second mode record the file names to the record, beside the tissue one.</summary>
    private static void SecondMode(Record record, ModeRecord mode)
    {
        var name = ResourceManager.GetValue("HostRun", "SecondMode", "");
        if (name.Length == 0)
            return;
        var kind = (ModeType)typeof(ModeType).GetField(name, BindingFlags.Public | BindingFlags.Static).GetValue(null);
        _secondMode = new ModeRecord(kind);
        _secondMode.ProcessingOutput.SetParameter(RecordParams.ModeType, kind);
        record.ModeRecords.Add(_secondMode);
        mode.RenderRecord.ReferenceModes.Add(_secondMode);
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
    /// With a second mode record, the image holds two frames one below the other: the upper half
    /// is the tissue frame (returned, in the display's input), the lower half the second record's
    /// frame of the same time.
    /// </summary>
    public static Func<ModeRecord, Frame, Frame> FrameOf(string name)
    {
        if (_secondMode == null || !name.StartsWith("TFModeDisp", StringComparison.Ordinal))
            return null;
        return (mode, frame) =>
        {
            var bytes = frame.ToArray();
            var grid = new IVector3D(frame.GridSize.X, frame.GridSize.Y / 2);
            int half = grid.X * grid.Y;
            var tissue = mode.ProcessingOutput.CreateFrame(frame.FrameTime, grid, SampleTypeEnum.GrayScale);
            tissue.CopyFrom(bytes.AsSpan(0, half).ToArray());
            var second = _secondMode.ProcessingOutput.CreateFrame(frame.FrameTime, grid, SampleTypeEnum.GrayScale);
            second.CopyFrom(bytes.AsSpan(half, half).ToArray());
            return tissue;
        };
    }
}
