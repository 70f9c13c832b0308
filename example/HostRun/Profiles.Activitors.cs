using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using Alsaren.CustomEventArgs;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.Infrastructure.Collections;

internal static partial class Profiles
{
    /// <summary>The activitors: most take their frames live, as IQ data from the front end.</summary>
    private static readonly Dictionary<string, Profile> Activitors = new Dictionary<string, Profile>
    {
        ["FlowActivitor"] = new Profile(ModeType.Flow2D, Live: true, Prepare: (record, mode) => AsIQ(mode, 8)),
        ["DopActivitor"] = new Profile(ModeType.Doppler, Live: true, Prepare: (record, mode) =>
        {
            // Time lines along the beams (format 1) of 16-bit IQ samples, pulsed wave.
            mode.SetParameter(RecordParams.SampleMode, "1");
            mode.SetParameter(ParamCategoryEnum.RunTime, RecordParams.Dop_isCWDMode, false);
            mode.RawInput.SetParameter(RecordParams.RawDataSampleType, (int)SampleTypeEnum.IQ);
            AsIQ(mode, 4);
        }),
        ["ElastoActivitor"] = new Profile(ModeType.BMode, Live: true),
        // A combined push: the frames come as odd and even parts in turn.
        ["SWEIActivitor"] = new Profile(ModeType.BMode, Live: true, Prepare: (record, mode) =>
        {
            mode.SetParameter(RecordParams.PushSetting, new PushSetting(PushStrategy.PWCD));
            AsIQ(mode, 8, DataIDs.IQOdd, DataIDs.IQEven);
            // The host shows what the unit raises on its mode (pSWE's frame updates).
            mode.TriggerCallbackEvent += (sender, message) => Console.Error.WriteLine("mode event {0}: {1}", message.Description, message.Value);
        }),
        ["PWVActivitor"] = new Profile(ModeType.BMode, Live: true, Prepare: (record, mode) => AsIQ(mode, 8)),
        // Realtime only, linked to its live mode record: it releases the frames and raises its render.
        ["TherapyIActivitor"] = new Profile(ModeType.BMode, Live: true,
            Prepare: (record, mode) => mode.TriggerCallbackEvent += (sender, message) =>
                Console.Error.WriteLine("{0}: {1}", message.Description, message.Value),
            Link: (unit, mode) =>
            {
                unit.SetLinkOptions(new List<ProcessUnitOptions> { ProcessUnitOptions.RealTimeOnly });
                unit.SetLinkParam(ProcessorCmdEnum.ModeRecord, mode);
            }),
        // Audio of pulsed-wave Doppler, time lines along the samples (format 0), as the spectrum
        // processor writes it: each image a frame of complex floats (the image the real part).
        ["DopAudioPlay"] = new Profile(ModeType.DopplerAudio, Live: true, Prepare: (record, mode) =>
        {
            mode.SetParameter(RecordParams.AudioDataFormat, "0");
            mode.SetParameter(ParamCategoryEnum.ReceiveCategory, RecordParams.CwDopmode, false);
            mode.RawInput.SetParameter(RecordParams.RawDataSampleType, (int)SampleTypeEnum.IPP_32f);
            // The host's audio device (of the Doppler library's stand-in): <output file>.played.
            var device = Environment.GetCommandLineArgs()[^1] + ".played";
            File.Delete(device);
            setenv("PDA_AUDIO_DEVICE", device, 1);
            AsIQ(mode, 8);
            ((LiveModeRecord)mode).RealtimeProcessing += (sender, message) =>
            {
                foreach (var frame in (IList<Frame>)message.Value)
                    frame.SampleType = SampleTypeEnum.IPP_32f;
            };
        }),
    };

    /// <summary>Sets a variable of the process's environment, where native code reads it.</summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>What the host does after the last frame, by unit name; given the output file.</summary>
    private static readonly Dictionary<string, Action<IProcessUnit, ModeRecord, string>> Finishes =
        new Dictionary<string, Action<IProcessUnit, ModeRecord, string>>
    {
        // The audio of the frames' time range is stored to <output file>.audio.
        ["DopAudioPlay"] = (unit, mode, output) =>
        {
            var frames = mode.RawInput.GetFrames(new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime));
            var args = new StoreDopplerAudioArgs { StartTime = frames[0].FrameTime, StopTime = frames[^1].FrameTime, FilePath = output + ".audio" };
            unit.SetParam(mode, RecordParams.StoreDopplerAudio1, args);
            Console.Error.WriteLine("stored audio {0} s to {1} s in {2}: {3} bytes", args.StartTime, args.StopTime, args.FilePath, File.Exists(args.FilePath) ? new FileInfo(args.FilePath).Length : 0);
            // What was played: complex floats, the I parts shown.
            var played = File.Exists(output + ".played") ? File.ReadAllBytes(output + ".played") : Array.Empty<byte>();
            Console.Error.WriteLine("played {0} samples, I: {1}", played.Length / 8,
                string.Join(" ", Enumerable.Range(0, played.Length / 8).Select(i => BitConverter.ToSingle(played, i * 8))));
        },
        ["Free3DVolumeFilter"] = Volumes,
        ["FlowFree3DVolumeFilter"] = Volumes,
        ["FlowV3DVolumeFilter"] = Volumes,
    };

    /// <summary>
    /// The volumes a 3D filter left in the processing output and, after the hand-off to
    /// acquisition, freeze or process, in the raw input.
    /// </summary>
    private static void Volumes(IProcessUnit unit, ModeRecord mode, string output)
    {
        foreach (var (name, cache) in new[] { ("processing output", mode.ProcessingOutput), ("raw input", mode.RawInput) })
            if (cache.GetFrame(TimeStamp.LastTime) is Frame frame)
                Console.Error.WriteLine("{0}: volume {1} x {2} x {3}, {4} planes, at {5}, mean {6:F2}", name, frame.GridSize.X, frame.GridSize.Y,
                    frame.GridSize.Z, frame.Planes, (double)frame.FrameTime, frame.ToArray().Average(b => b));
    }

    public static Action<IProcessUnit, ModeRecord, string> FinishOf(string name)
    {
        return Finishes.Concat(DisplaysEnd).Concat(FiltersEnd).Where(p => name.StartsWith(p.Key, StringComparison.Ordinal))
            .OrderByDescending(p => p.Key.Length).Select(p => p.Value).FirstOrDefault();
    }

    /// <summary>
    /// The front end's part: each 8-bit image handed to the live mode becomes, before the units
    /// see it, the IQ frame of the same grid whose in-phase part is the image (quadrature 0), as
    /// complex floats (8 bytes a sample) or 16-bit integers (4 bytes); the frames take the data
    /// ids given in turn.
    /// </summary>
    private static void AsIQ(ModeRecord mode, int sampleSize, params int[] dataIds)
    {
        int count = 0;
        ((LiveModeRecord)mode).RealtimeProcessing += (sender, message) =>
        {
            var frames = new NotificationList<Frame>();
            foreach (var image in (IList<Frame>)message.Value)
            {
                var iq = mode.RawInput.GetFrameBuffer().AllocateFrame(image.FrameTime, image.GridSize, sampleSize, SampleTypeEnum.IQ);
                var samples = image.ToArray();
                var bytes = new byte[iq.AllocatedSize()];
                for (int i = 0; i < image.GridSize.X * image.GridSize.Y; i++)
                {
                    if (sampleSize == 8)
                        BitConverter.TryWriteBytes(bytes.AsSpan(i * 8), (float)samples[i]);
                    else
                        BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), (short)samples[i]);
                }
                Marshal.Copy(bytes, 0, iq.FrameAddress(), bytes.Length);
                if (dataIds.Length > 0)
                    iq.DataId = dataIds[count++ % dataIds.Length];
                image.Dispose();
                frames.Add(iq);
            }
            message.Value = frames;
        };
    }
}
