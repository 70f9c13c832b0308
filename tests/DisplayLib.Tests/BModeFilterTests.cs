using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.Infrastructure.Collections;
using Alsaren.ProcessUnits.DisplayLib;
using Xunit;

namespace DisplayLib.Tests
{
    /// <summary>The host's part for a unit on a live mode record that processes frames as they come.</summary>
    internal sealed class LiveHost
    {
        public LiveHost(IProcessUnit unit, ModeType kind)
        {
            Unit = unit;
            Record = new LiveRecord();
            Mode = new LiveModeRecord(kind);
            Record.ModeRecords.Add(Mode);
            unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, Record);
            unit.SetLinkParam(ProcessorCmdEnum.InputItem, Mode);
            unit.SetLinkParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
            unit.SetLinkParam(ProcessorCmdEnum.FrameProcessing, true);
        }

        public IProcessUnit Unit { get; }

        public LiveRecord Record { get; }

        public LiveModeRecord Mode { get; }

        public Frame PutFrame(double time, IVector3D grid, SampleTypeEnum sampleType, byte[] data)
        {
            var frame = Mode.RawInput.CreateFrame(new TimeStamp(time), grid, sampleType);
            Marshal.Copy(data, 0, frame.FrameAddress(), data.Length);
            return frame;
        }

        /// <summary>Raises the realtime processing event with the frame; gives what the units put in its place.</summary>
        public IReadableList<Frame> Process(Frame frame)
        {
            var message = new DataManageMessage(UpdateIdEnum.ProcessingId, Mode, new NotificationList<Frame> { frame }, frame.FrameTime);
            Mode.RaiseRealtimeProcessing(message);
            return (IReadableList<Frame>)message.Value;
        }
    }

    public class BModeFilterTests
    {
        [Fact]
        public void CBISpeckleContrastMapsSamplesThroughTheSCurve()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("SpeckleContrastCBI", "CBISmf_Enable", true);
            imagePP.SetValue("SpeckleContrastCBI", "CBIcontrast_Smf1", 50.0);
            imagePP.SetValue("SpeckleContrastCBI", "CBIcontrast_Smf2", 150.0);
            var host = new LiveHost(new CBISpeckleContrastFilterImpl(imagePP), ModeType.CBI);
            Assert.True(host.Unit.Initialize());
            var frame = host.PutFrame(1, new IVector3D(4, 1), SampleTypeEnum.GrayScale, new byte[] { 40, 75, 100, 200 });

            var output = host.Unit.Update(frame);

            // 75: 2 * (25/100)^2 * 255 = 31.875; 100: 127.5 (the midpoint, still on the rising half).
            Assert.Equal(new byte[] { 0, 31, 127, 255 }, output.ToArray().Take(4).ToArray());
        }

        [Fact]
        public void CBIboostLogCompressesFramesWithData()
        {
            var host = new LiveHost(new CBIboostFilterImpl(new ImagePP()), ModeType.CBI);
            Assert.True(host.Unit.Initialize());
            host.Mode.SetParameter((RecordParams)62031, true);
            host.Unit.SetParam(host.Mode, RecordParams.LiveGain, 30f);
            var frame = host.PutFrame(2, new IVector3D(4, 1), SampleTypeEnum.GrayScale, new byte[] { 0, 100, 200, 255 });

            var output = Assert.Single(host.Process(frame));

            // Default CBI parameters: max 250, min 0, mu 30: 250 * ln(1 + 30 x / 255) / ln 31.
            Assert.Equal(new byte[] { 0, 185, 233, 250 }, output.ToArray().Take(4).ToArray());
        }
    }
}
