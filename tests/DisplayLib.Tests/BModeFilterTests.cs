using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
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
    }
}
