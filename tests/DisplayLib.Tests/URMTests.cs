using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp;
using Alsaren.ProcessUnits.DisplayLib.URM;
using Xunit;

namespace DisplayLib.Tests
{
    public class URMTests : NativeCallbackScope
    {
        /// <summary>6 vectors of 3 samples, zero but for one bubble of 200 on vector x, sample 1.</summary>
        private static byte[] Bubble(int x)
        {
            var data = new byte[6 * 3];
            data[x * 3 + 1] = 200;
            return data;
        }

        /// <summary>The URM filter on 0.1 mm pixels given a bubble at (2, 1), then 0.01 s later at (4, 1) (vector, sample).</summary>
        private static (HostDrive Host, Frame Output) FilterTwoFrames()
        {
            var host = new HostDrive(Made.Unit<URMFilter>(ProcessUnitNames.URMFilter.Name, new ImagePP()), ModeType.URM);
            Assert.True(host.Unit.Initialize());
            host.Mode.SetParameter(RecordParams.HorzLatPixelSize, 0.1);
            host.Mode.SetParameter(RecordParams.VertAxialPixelSize, 0.1);
            host.PutFrame(0.01, new IVector3D(3, 6), SampleTypeEnum.Byte, Bubble(2));
            host.Unit.Update(0.01);
            host.PutFrame(0.02, new IVector3D(3, 6), SampleTypeEnum.Byte, Bubble(4));
            return (host, host.Unit.Update(0.02));
        }

        /// <summary>
        /// A 2D display of the URM record, or of a tissue record beside it (the host's part): linear
        /// trace geometry covering the 6 x 3 screen, a gray ramp colour map of 256 entries, the URM
        /// image of the type shown.
        /// </summary>
        private static TFModeDispImpl ShowURM(HostDrive urm, string showType, ModeRecord tissue = null)
        {
            var display = Made.Unit<TFModeDispImpl>(ProcessUnitNames.TFModeDisp.Name, urm.Record.ImagePP);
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
            foreach (var map in new[] { "SRColorMap:Test", "SRColorMap:ColorMap4" })
            {
                foreach (var tag in new[] { "SR_Map_R", "SR_Map_G", "SR_Map_B" })
                    urm.Record.ImagePP.SetValue(map, tag, ramp);
                urm.Record.ImagePP.SetValue(map, "SR_Map_Length", new List<int> { 256 });
            }
            IProcessUnit unit = display;
            unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, urm.Record);
            unit.SetLinkParam(ProcessorCmdEnum.ConnInputItem, tissue ?? urm.Mode);
            unit.SetLinkParam(ProcessorCmdEnum.ConnOutputItem, cache);
            unit.SetLinkParam(ProcessorCmdEnum.RenderManager, new RenderManager { ProcessManager = new TFModeDispTests.TwoDHost.ProcessManager() });
            unit.SetViewPort(new IntRect(0, 0, 6, 3));
            Assert.True(unit.Initialize());
            unit.SetParam(urm.Mode, RecordParams.UrmShowType, showType);
            unit.Update(0.02);
            return display;
        }

        /// <summary>The red byte of the display's pixel.</summary>
        private static byte Red(TFModeDispImpl display, int x, int y)
        {
            return display.BitmapInfo.BackBuffer[y * display.BitmapInfo.Stride + x * 4 + 2];
        }

        [Fact]
        public void URMFilterCountsBubblesAndTracksTheirVelocity()
        {
            var (host, output) = FilterTwoFrames();

            // Density in the frame: one bubble on vector 2 and one on vector 4, sample 1.
            var expected = new byte[6 * 3];
            expected[2 * 3 + 1] = expected[4 * 3 + 1] = 1;
            Assert.Equal(expected, output.ToArray()[..expected.Length]);
            // The record's images are 6 across and 3 down: the bubbles at (2, 1) and (4, 1).
            DataModelBase record = host.Mode;
            Assert.Equal(6, record.GetParameter<int>(URMParams.Width));
            expected = new byte[6 * 3];
            expected[6 + 2] = expected[6 + 4] = 1;
            // Two pixels of 0.1 mm in 0.01 s: 20 mm/s, moving sideways (angle 0, no depth direction).
            var velocity = new float[18];
            Marshal.Copy(record.GetParameter<RecordNativeArray>(URMParams.VelData).Start, velocity, 0, 18);
            Assert.Equal(20f, velocity[6 + 4], 3);
            Assert.Equal(0f, velocity[6 + 2]);
            var mask = new byte[18];
            Marshal.Copy(record.GetParameter<RecordNativeArray>(URMParams.URMMask).Start, mask, 0, 18);
            Assert.Equal(expected, mask);
        }

        [Fact]
        public void TFModeDispDrawsAndMeasuresTheURMFilterVelocity()
        {
            var (urm, _) = FilterTwoFrames();

            var display = ShowURM(urm, "Velocity");

            // The velocity range (0 to 20 mm/s) is left on the record; the bubble at (4, 1) has the
            // top of the ramp (255), the one at (2, 1) was not linked (0), other pixels show the
            // density image (0 or 1) in gray.
            DataModelBase record = urm.Mode;
            Assert.Equal(20.0, record.GetParameter<double>(URMParams.Max), 3);
            Assert.Equal(255, Red(display, 4, 1));
            Assert.Equal(0, Red(display, 2, 1));
            Assert.Equal(0, Red(display, 4, 0));

            // Measured over the whole screen: 2 of 18 pixels are vessels, velocities 20 and 0.
            object result = null;
            var region = new URMMeasureDataInput { Points = new List<DPoint> { new DPoint(0, 0), new DPoint(1, 0), new DPoint(1, 1), new DPoint(0, 1) } };
            Assert.Equal(ProcessMgr.RunResult.Success, ((IProcessUnit)display).CalcParameter(urm.Mode, RecordParams.AutoMitralvalvetrace1, region, ref result));
            var measure = (URMMeasureDataOutput)result;
            Assert.Equal(18, measure.PixelCount);
            Assert.Equal(0.18, measure.Area, 6);
            Assert.Equal(2.0 / 18, measure.VesselDensity, 6);
            Assert.Equal(20.0, measure.VelocityMax, 3);
            Assert.Equal(10.0, measure.VelocityMean, 3);
        }

        [Fact]
        public void BesideATissueRecordTheURMImageIsDrawnOverTheTissue()
        {
            var (urm, _) = FilterTwoFrames();
            var tissue = new ModeRecord(ModeType.Tissue2D) { RenderRecord = new RenderRecord() };
            urm.Record.ModeRecords.Add(tissue);
            tissue.ProcessingOutput.SetParameter(RecordParams.ModeType, ModeType.Tissue2D);
            var frame = tissue.ProcessingOutput.CreateFrame(new TimeStamp(0.02), new IVector3D(3, 6), SampleTypeEnum.GrayScale);
            frame.CopyFrom(Enumerable.Repeat((byte)50, 18).ToArray());

            var display = ShowURM(urm, "Velocity", tissue);

            // The velocity image over the tissue (gray 50): the linked bubble in 255, the other in 0.
            Assert.Equal(new byte[] { 255, 0, 50, 50 }, new[] { Red(display, 4, 1), Red(display, 2, 1), Red(display, 4, 0), Red(display, 0, 2) });
        }

        [Fact]
        public void TheURMVelocityVideoMovesItsStartPointsAlongTheFlow()
        {
            var (urm, _) = FilterTwoFrames();
            var display = ShowURM(urm, "Velocity");
            IProcessUnit unit = display;
            // Two start points, video frames 0 and 1 step along; one step is 20 mm/s x 0.05 = 1 pixel.
            urm.Mode.SetParameter(RecordParams.URMVelVideoStartPoint, new[] { new URMPoint { X = 4, Y = 1 }, new URMPoint { X = 2, Y = 1 } });
            urm.Mode.SetParameter(RecordParams.URMVelVideoFrames, new[] { 0, 1 });
            urm.Mode.SetParameter(RecordParams.URMVelVideoRunning, "On");
            unit.SetParam(urm.Mode, RecordParams.UrmVideoScaler, 0.05f);
            object result = null;

            Assert.Equal(ProcessMgr.RunResult.Success, unit.CalcParameter(urm.Mode, RecordParams.URMVideo, null, ref result));

            var video = (URMVideoTemp)result;
            Assert.Equal((2, 6, 3), (video.Frames, video.Width, video.Height));
            var pixels = new byte[video.DstArray.Length];
            Marshal.Copy(video.DstArray.Start, pixels, 0, pixels.Length);
            // Red of (x, y) in frame k; the fast point has the top colour, the still one the bottom.
            byte Red(int k, int x, int y) => pixels[k * 6 * 3 * 4 + (y * 6 + x) * 4 + 2];
            Assert.Equal(255, Red(0, 4, 1));
            Assert.Equal(0, Red(1, 4, 1));
            Assert.Equal(255, Red(1, 5, 1));
        }

        [Fact]
        public void TheURMAngleImageNeedsAColourTableOf1440Entries()
        {
            var (urm, _) = FilterTwoFrames();

            var display = ShowURM(urm, "Angle");

            // With the 256-entry map the angle image is skipped: the bubbles show their density (1).
            Assert.Equal(1, Red(display, 4, 1));
            Assert.Equal(1, Red(display, 2, 1));
        }
    }
}
