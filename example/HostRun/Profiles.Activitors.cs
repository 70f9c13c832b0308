using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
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
        // Audio of pulsed-wave Doppler, time lines along the samples (format 0).
        ["DopAudioPlay"] = new Profile(ModeType.DopplerAudio, Prepare: (record, mode) =>
        {
            mode.SetParameter(RecordParams.AudioDataFormat, "0");
            mode.SetParameter(ParamCategoryEnum.ReceiveCategory, RecordParams.CwDopmode, false);
        }),
    };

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
