using System;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using ProcessMgr;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp;
using Xunit;

namespace DisplayLib.Tests
{
    public class TimeMotionTests : NativeCallbackScope
    {
        /// <summary>One 64-sample line a pixel (4 s over 100 pixels) up to 2 s, line i all of value 2i+10.</summary>
        internal static void PutLines(ModeRecord mode, int lines, int samples = 64)
        {
            for (var i = 0; i < lines; i++)
            {
                var frame = mode.RawInput.CreateFrame(new TimeStamp(0.02 + i * 0.04), new IVector3D(samples, 1), SampleTypeEnum.Byte);
                frame.CopyFrom(Enumerable.Repeat((byte)(2 * i + 10), samples).ToArray());
            }
            mode.RenderRecord.SetTimeInterval(RecordParams.Render_GeomChange_EndScan.ToString(), new TimeInterval(0.02, 0.02 + (lines - 1) * 0.04));
        }

        internal static uint[] Column(IProcessUnit unit, int x, int rows)
        {
            var bitmap = BitmapInfo.Of(unit);
            return Enumerable.Range(0, rows).Select(y => (uint)Marshal.ReadInt32(bitmap.BackBuffer.Start + y * bitmap.Stride + x * 4)).ToArray();
        }

        internal static uint Gray(int v) { return (uint)(v | v << 8 | v << 16); }

        [Fact]
        public void MModeDispSweepsTheLinesIntoTheBitmap()
        {
            var host = new DisplayDrive(Made.Unit<TMDispImpl>(ProcessUnitNames.MModeDisp.Name, new ImagePP()), ModeType.BMode, 100, 64);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            Assert.Equal(ParamResult.SUCCEEDED, host.Unit.SetParam(host.Mode, RecordParams.TissueColorMap, "LinearMap"));
            PutLines(host.Mode, 50);
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 2.0));

            host.Unit.Update(2.0);

            // Pixel x (time 0.04 x) lies half way from line x-1 to line x: line x-1's value 2x+8, in gray.
            for (var x = 1; x < 50; x++)
                Assert.All(Column(host.Unit, x, 64), p => Assert.Equal(Gray(2 * x + 8), p & 0xFFFFFF));
            Assert.All(Column(host.Unit, 60, 64), p => Assert.Equal(0u, p));
        }

        [Fact]
        public void MamModeDispSamplesTheTwoDimensionalFramesAlongItsLine()
        {
            var host = new DisplayDrive(Made.Unit<MAMDisplayImpl>(ProcessUnitNames.MAMModeDisp.Name + "0", new ImagePP()), ModeType.BMode, 100, 64);
            var tissue = new ModeRecord(ModeType.Tissue2D);
            host.Record.ModeRecords.Add(tissue);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Replay);
            host.Unit.SetParam(host.Mode, RecordParams.TissueColorMap, "LinearMap");
            // The line runs down beam 3 of the 16-beam frames: one point a row.
            var line = Enumerable.Range(0, 64).Select(r => new DVector3D(r, 3)).ToArray();
            host.Unit.SetParam(host.Mode, RecordParams.MamPoints, line);
            host.Unit.SetParam(host.Mode, RecordParams.MamPoints2, line);
            host.Unit.SetLinkParam(ProcessorCmdEnum.ConnScrollTimeMotion, new object[] { 0.0, true });
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 2.0));
            for (var i = 0; i < 50; i++)
            {
                // Frame i holds 2i+10 everywhere: the interpolation weights sum to one.
                var frame = tissue.ProcessingOutput.CreateFrame(new TimeStamp(0.02 + i * 0.04), new IVector3D(64, 16), SampleTypeEnum.Byte);
                frame.CopyFrom(Enumerable.Repeat((byte)(2 * i + 10), 64 * 16).ToArray());
                host.Unit.Update(0.02 + i * 0.04);
            }

            // Each column, swept as its frame came in, is one line down the beam: that of frame x-1
            // or x (2x+8 to 2x+10), the same on every row.
            for (var x = 1; x < 49; x++)
            {
                var column = Column(host.Unit, x, 64);
                Assert.All(column, p => Assert.Equal(column[0], p));
                Assert.Equal(Gray((int)(column[0] & 0xFF)), column[0] & 0xFFFFFF);
                Assert.InRange((int)(column[0] & 0xFF), 2 * x + 8, 2 * x + 10);
            }
        }

        [Fact]
        public void MamModeDispFileStartMarksTheOtherChannelsInputChanged()
        {
            var second = new ModeRecord(ModeType.BMode);
            var host = new DisplayDrive(Made.Unit<MAMDisplayImpl>(ProcessUnitNames.MAMModeDisp.Name + "0", new ImagePP()), ModeType.BMode, 100, 64, second);
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            Assert.True(host.Unit.Initialize());

            // The channels after the first are to be processed anew; FileStop leaves the marks.
            host.Unit.SetLinkParam(ProcessorCmdEnum.FileStart, null);
            host.Unit.SetLinkParam(ProcessorCmdEnum.FileStop, null);
            Assert.Equal((false, true), (host.Mode.GetParameter(RecordParams.IsInputChanged, false), second.GetParameter(RecordParams.IsInputChanged, false)));
        }

        /// <summary>
        /// A FlowMAM display along column 3 of 50 tissue frames (gray 2i + 10), 0.04 s apart; the
        /// flow frame of frame i, where there is one, is put by the caller; the line's samples start
        /// at <paramref name="first"/>.
        /// </summary>
        private static DisplayDrive FlowMam(Action<ModeRecord, TimeStamp, int> putFlow, int first = 0)
        {
            var host = new DisplayDrive(Made.Unit<FlowMAMDisplayImpl>(ProcessUnitNames.FlowMAMModeDisp.Name, new ImagePP()), ModeType.BMode, 100, 64);
            var tissue = new ModeRecord(ModeType.Tissue2D);
            var flow = new ModeRecord(ModeType.Flow2D);
            host.Record.ModeRecords.Add(tissue);
            host.Record.ModeRecords.Add(flow);
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.FlowMAM));
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Replay);
            host.Unit.SetParam(host.Mode, RecordParams.TissueColorMap, "LinearMap");
            var line = Enumerable.Range(first, 64).Select(r => new DVector3D(r, 3)).ToArray();
            host.Unit.SetParam(host.Mode, RecordParams.MamPoints, line);
            host.Unit.SetParam(host.Mode, RecordParams.MamPoints2, line);
            host.Unit.SetParam(host.Mode, RecordParams.FlowMAMPoints, line);
            host.Unit.SetLinkParam(ProcessorCmdEnum.ConnScrollTimeMotion, new object[] { 0.0, true });
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 2.0));
            for (var i = 0; i < 50; i++)
            {
                var time = new TimeStamp(0.02 + i * 0.04);
                tissue.ProcessingOutput.CreateFrame(time, new IVector3D(64, 16), SampleTypeEnum.Byte).CopyFrom(Enumerable.Repeat((byte)(2 * i + 10), 64 * 16).ToArray());
                putFlow(flow, time, i);
                host.Unit.Update(time.Time);
            }
            return host;
        }

        [Fact]
        public void FlowMamModeDispLaysTheFlowAlongTheLineOverTheTissue()
        {
            // Flow from frame 25 on.
            var host = FlowMam((flow, time, i) => flow.ProcessingOutput.CreateFrame(time, new IVector3D(64, 16), SampleTypeEnum.Byte2422)
                .CopyFrom(Enumerable.Repeat((byte)(i < 25 ? 0 : 40), 64 * 16 * 2).ToArray()));

            // Before the flow the tissue line shows in gray; from it on the flow covers it in the
            // flow table's colour (the plain table stand-in leaves its entries at zero).
            for (var x = 1; x < 24; x++)
                Assert.InRange((int)(Column(host.Unit, x, 64)[5] & 0xFF), 2 * x + 8, 2 * x + 10);
            for (var x = 27; x < 49; x++)
                Assert.All(Column(host.Unit, x, 64), p => Assert.Equal(0u, p));
        }

        [Fact]
        public void FlowMamModeDispTakesPointsPastTheColumnEndFromItsLastSample()
        {
            // Flow only in column 4; the line's samples 64-127 lie past the end of column 3, so each
            // takes column 3's last sample (no flow) and the tissue line shows in gray.
            var host = FlowMam((flow, time, i) => flow.ProcessingOutput.CreateFrame(time, new IVector3D(64, 16), SampleTypeEnum.Byte2422)
                .CopyFrom(Enumerable.Range(0, 64 * 16 * 2).Select(j => (byte)(j / 128 == 4 ? 40 : 0)).ToArray()), 64);

            for (var x = 1; x < 49; x++)
                Assert.InRange((int)(Column(host.Unit, x, 64)[5] & 0xFF), 2 * x + 8, 2 * x + 10);
        }

        [Fact]
        public void FlowMamModeDispSkipsTheSegmentsThatHoldNoFlowFrame()
        {
            // Flow frames (no flow in them) with frames 0-24 and 40-49, none between.
            var host = FlowMam((flow, time, i) =>
            {
                if (i < 25 || i >= 40)
                    flow.ProcessingOutput.CreateFrame(time, new IVector3D(64, 16), SampleTypeEnum.Byte2422);
            });

            // The tissue line shows in gray (no flow covers it) where flow frames are; the segments
            // between, with no flow frame, are skipped and stay black; drawing goes on after them.
            foreach (var x in Enumerable.Range(1, 24).Concat(Enumerable.Range(41, 9)))
                Assert.InRange((int)(Column(host.Unit, x, 64)[5] & 0xFF), 2 * x + 8, 2 * x + 10);
            for (var x = 26; x < 40; x++)
                Assert.All(Column(host.Unit, x, 64), p => Assert.Equal(0u, p & 0xFFFFFF));
            // Each of the 35 flow frames is copied once into the FlowMAM mode's raw input.
            Assert.Equal(35, host.Record.ModeRecords[3].RawInput.GetFrameBuffer().TotalFrames());
        }

        [Fact]
        public void DopDispOfChannelOneSweepsTheSecondDopplerModesSpectra()
        {
            var unit = Made.Unit<DopDispImpl>(ProcessUnitNames.DopDisp.Name + "1", new ImagePP());
            var second = new ModeRecord(ModeType.Doppler);
            var host = new DisplayDrive(unit, ModeType.Doppler, 100, 64, second);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            host.Unit.SetParam(second, RecordParams.TissueColorMap, "LinearMap");
            PutLines(second, 50);
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 2.0));

            host.Unit.Update(2.0);

            for (var x = 1; x < 50; x++)
                Assert.All(Column(host.Unit, x, 64), p => Assert.Equal(Gray(2 * x + 8), p & 0xFFFFFF));
        }

        /// <summary>A Doppler display of 16 x 16 pixels over 0.16 s; frame i of 16 spectra at 0.04 (i + 1).</summary>
        private static DisplayDrive DopplerSpectra(int frames, byte[] line, params (RecordParams, object)[] settings)
        {
            var host = new DisplayDrive(Made.Unit<DopDispImpl>(ProcessUnitNames.DopDisp.Name + "0", new ImagePP()), ModeType.Doppler, 16, 16);
            foreach (var (name, value) in settings)
                host.Mode.SetParameter(name, value);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            host.Unit.SetParam(host.Mode, RecordParams.TissueColorMap, "LinearMap");
            host.Unit.SetParam(host.Mode, RecordParams.HorizontalSweep, 0.16 * frames);
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 2.0));
            for (var i = 0; i < frames; i++)
                host.Mode.RawInput.CreateFrame(new TimeStamp(0.04 * (i + 1)), new IVector3D(16, 16), SampleTypeEnum.Byte)
                    .CopyFrom(Enumerable.Range(0, 256).Select(j => line[j % 16]).ToArray());
            host.Mode.RenderRecord.SetTimeInterval(RecordParams.Render_GeomChange_EndScan.ToString(), new TimeInterval(0.04, 0.04 * frames));
            return host;
        }

        /// <summary>Flow 200 in bins 1-3 (below the baseline), 100 in bins 13-15 (above it).</summary>
        private static readonly byte[] TwoSided = { 0, 200, 200, 200, 0, 0, 0, 0, 0, 0, 0, 0, 0, 100, 100, 100 };

        [Fact]
        public void DopDispDrawsBinZeroOnTheBaselineRow()
        {
            var host = DopplerSpectra(2, TwoSided);
            host.Unit.SetParam(host.Mode, RecordParams.DSCTgtBaseline, 0.25);

            host.Unit.Update(0.08);

            // Baseline 0.25 of 16 rows: bin 0 on row 4, bins 13-15 above it, bins 1-3 below.
            Assert.Equal(new[] { 0, 100, 100, 100, 0, 200, 200, 200, 0 }, Column(host.Unit, 3, 9).Select(p => (int)(p & 0xFF)));
        }

        [Fact]
        public void DopDispOptimisesBaselineAndScaleFromTheSpectrum()
        {
            // 25 frames (0.96 s of lines); at WF 385 the scales are the velocities.
            var host = DopplerSpectra(25, TwoSided, (RecordParams.WF, 385.0), (RecordParams.SampleVolumeDepth, 1.0));
            host.Unit.SetParam(host.Mode, RecordParams.CWOptions, "50 100 200 400");
            host.Unit.SetParam(host.Mode, RecordParams.AutoSpectralOptimizeEnable, true);
            host.Unit.Update(1.0);

            Assert.Equal(true, host.Get(RecordParams.AutoSpectralOptimize));
            // Flow 3 bins above, 3 below: baseline 0.5; 385 x 6 / 16 = 144 needs scale 200; PRF changed.
            Assert.Equal(new[] { 0.5, 0, 200, 1, 0 }, (double[])host.Get(RecordParams.SpectralOptimizeMetaData));
        }

        [Fact]
        public void MModeDispReviewRedrawsFromTheScrolledLeftEdge()
        {
            var host = new DisplayDrive(Made.Unit<TMDispImpl>(ProcessUnitNames.MModeDisp.Name, new ImagePP()), ModeType.BMode, 100, 64);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            host.Unit.SetParam(host.Mode, RecordParams.TissueColorMap, "LinearMap");
            PutLines(host.Mode, 50);
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 2.0));
            host.Unit.Update(2.0);

            host.Unit.SetRunMode(RunModeEnum.Replay);
            host.Unit.SetLinkParam(ProcessorCmdEnum.ConnScrollTimeMotion, new object[] { 1.0, true });
            host.Unit.Update(1.5);

            // The left edge 1.0 s on, the live columns move 25 pixels left (live pixel x shows line
            // x - 1): pixel x shows line 24 + x; the right edge is at 1.0 + 4 s.
            for (var x = 0; x < 24; x++)
                Assert.Equal(Gray(2 * (24 + x) + 10), Column(host.Unit, x, 64)[0] & 0xFFFFFF);
            Assert.Equal(5.0, host.Get(RecordParams.PixelAtTimePosition));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MModeDispFrozenKeepsTheCineWithoutAnEraseBar(bool frozen)
        {
            var host = new DisplayDrive(Made.Unit<TMDispImpl>(ProcessUnitNames.MModeDisp.Name, new ImagePP()), ModeType.BMode, 100, 64);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            host.Unit.SetParam(host.Mode, RecordParams.TissueColorMap, "LinearMap");
            if (frozen)
                host.Unit.SetScannerCtrl(Alsaren.DataManager.UpdateIdEnum.TmDebugOn);
            PutLines(host.Mode, 125);
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 5.0));
            for (var i = 1; i <= 25; i++)
                host.Unit.Update(0.2 * i);

            // The second sweep has reached pixel 24 (5 s); unfrozen an erase bar blanks pixels
            // 24-28, frozen they keep the first sweep (pixel x: line x - 1).
            for (var x = 24; x < 29; x++)
                Assert.Equal(frozen ? Gray(2 * (x - 1) + 10) : 0u, Column(host.Unit, x, 64)[0] & 0xFFFFFF);
        }
    }
}
