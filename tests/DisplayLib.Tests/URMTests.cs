using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp;
using Alsaren.ProcessUnits.DisplayLib.URM;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure.DataTypes;
using System.Linq;
using System.Collections.Generic;
using Xunit;

namespace DisplayLib.Tests
{
    public class URMTests
    {
        /// <summary>A 6x3 frame, zero but for one bubble of 200 at (x, 1).</summary>
        private static byte[] Bubble(int x)
        {
            var data = new byte[6 * 3];
            data[6 + x] = 200;
            return data;
        }

        [Fact]
        public void URMFilterCountsBubblesAndTracksTheirVelocity()
        {
            var host = new HostDrive(new URMFilter(new ImagePP()), ModeType.URM);
            Assert.True(host.Unit.Initialize());
            host.Mode.SetParameter(RecordParams.HorzLatPixelSize, 0.1);
            host.Mode.SetParameter(RecordParams.VertAxialPixelSize, 0.1);
            host.PutFrame(10, new IVector3D(6, 3), SampleTypeEnum.Byte, Bubble(2));
            host.Unit.Update(10.0);
            host.PutFrame(20, new IVector3D(6, 3), SampleTypeEnum.Byte, Bubble(4));

            var output = host.Unit.Update(20.0);

            // Density: one bubble at (2, 1) and one at (4, 1).
            var expected = new byte[6 * 3];
            expected[6 + 2] = expected[6 + 4] = 1;
            Assert.Equal(expected, output.ToArray()[..expected.Length]);
            DataModelBase record = host.Mode;
            Assert.Equal(6, record.GetParameter<int>(URMParams.Width));
            // Two pixels of 0.1 mm in 10 ms: 20 mm/s, moving sideways (angle 0, no depth direction).
            var velocity = new float[18];
            Marshal.Copy(record.GetParameter<RecordNativeArray>(URMParams.VelData).Start, velocity, 0, 18);
            Assert.Equal(20f, velocity[6 + 4], 3);
            Assert.Equal(0f, velocity[6 + 2]);
            var mask = new byte[18];
            Marshal.Copy(record.GetParameter<RecordNativeArray>(URMParams.URMMask).Start, mask, 0, 18);
            Assert.Equal(expected, mask);
        }
    
        [Fact]
        public void TFModeDispDrawsTheURMFilterVelocityOverTheDensityImage()
        {
            var urm = new HostDrive(new URMFilter(new ImagePP()), ModeType.URM);
            Assert.True(urm.Unit.Initialize());
            urm.Mode.SetParameter(RecordParams.HorzLatPixelSize, 0.1);
            urm.Mode.SetParameter(RecordParams.VertAxialPixelSize, 0.1);
            urm.PutFrame(10, new IVector3D(6, 3), SampleTypeEnum.Byte, Bubble(2));
            urm.Unit.Update(10.0);
            urm.PutFrame(20, new IVector3D(6, 3), SampleTypeEnum.Byte, Bubble(4));
            urm.Unit.Update(20.0);

            // The display shows the URM record full size: linear trace geometry 6 wide, 3 deep.
            var display = new TFModeDispImpl(urm.Record.ImagePP);
            var cache = new RenderCache();
            urm.Mode.RenderRecord = new RenderRecord();
            urm.Mode.ProcessingOutput.SetParameter(RecordParams.ModeType, ModeType.URM);
            urm.Mode.SetParameter(RenderTimeLineParams.IsTraceMode, true);
            urm.Mode.SetParameter(RecordParams.TFOfUrmViewWidth, 6.0);
            urm.Mode.SetParameter(RecordParams.URMLinearRoiTilt, 3.0);
            urm.Mode.SetParameter(RecordParams.au32URMLinearEndLine, 3.0);
            cache.SetParameter(RecordParams.au32HiggingInPrarms, new DVector3D(6, 3));
            cache.SetParameter(RecordParams.au32HiggingOutPrarms, new DVector3D(0, 0));
            ((DataModelBase)urm.Mode).SetParameter(URMParams.ColorMapName, "SRColorMap:Test");
            var ramp = Enumerable.Range(0, 256).ToList();
            foreach (var tag in new[] { "SR_Map_R", "SR_Map_G", "SR_Map_B" })
                urm.Record.ImagePP.SetValue("SRColorMap:Test", tag, ramp);
            urm.Record.ImagePP.SetValue("SRColorMap:Test", "SR_Map_Length", new List<int> { 256 });
            IProcessUnit unit = display;
            unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, urm.Record);
            unit.SetLinkParam(ProcessorCmdEnum.ConnInputItem, urm.Mode);
            unit.SetLinkParam(ProcessorCmdEnum.ConnOutputItem, cache);
            unit.SetLinkParam(ProcessorCmdEnum.RenderManager, new RenderManager());
            unit.SetViewPort(new IntRect(0, 0, 6, 3));
            Assert.True(unit.Initialize());

            unit.Update(20.0);

            // The velocity range (0 to 20 mm/s) is left on the record; the bubble at (4, 1) has the
            // top of the ramp (255), the one at (2, 1) was not linked (0), other pixels show the
            // density image (0 or 1) in gray.
            DataModelBase record = urm.Mode;
            Assert.Equal(20.0, record.GetParameter<double>(URMParams.Max), 3);
            var bitmap = display.BitmapInfo;
            Assert.Equal(255, bitmap.BackBuffer[bitmap.Stride + 4 * 4 + 2]);
            Assert.Equal(0, bitmap.BackBuffer[bitmap.Stride + 2 * 4 + 2]);
            Assert.Equal(0, bitmap.BackBuffer[0 * bitmap.Stride + 4 * 4 + 2]);

            // Measured over the whole screen: 2 of 18 pixels are vessels, velocities 20 and 0.
            object result = null;
            var region = new URMMeasureDataInput { Points = new List<DPoint> { new DPoint(0, 0), new DPoint(1, 0), new DPoint(1, 1), new DPoint(0, 1) } };
            Assert.Equal(ProcessMgr.RunResult.Success, unit.CalcParameter(urm.Mode, RecordParams.AutoMitralvalvetrace1, region, ref result));
            var measure = (URMMeasureDataOutput)result;
            Assert.Equal(18, measure.PixelCount);
            Assert.Equal(0.18, measure.Area, 6);
            Assert.Equal(2.0 / 18, measure.VesselDensity, 6);
            Assert.Equal(20.0, measure.VelocityMax, 3);
            Assert.Equal(10.0, measure.VelocityMean, 3);
        }
    }
}
