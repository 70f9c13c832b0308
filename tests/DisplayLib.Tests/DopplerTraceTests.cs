using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp;
using Xunit;

namespace DisplayLib.Tests
{
    public class DopplerTraceTests : NativeCallbackScope
    {
        /// <summary>A spectrum of 64 bins: bin 0 zero velocity, flow towards the probe in the last bins.</summary>
        internal static byte[] Spectrum(int flowBins, byte level = 200)
        {
            var line = new byte[64];
            for (var j = 1; j <= flowBins; j++)
                line[64 - j] = level;
            return line;
        }

        private static DisplayDrive LiveTrace(System.Func<int, int> flowBins, int lines, bool movingAverage = true)
        {
            var host = TraceHost();
            host.Unit.SetParam(host.Mode, RecordParams.DopTraceEnableMAFilter, movingAverage);
            // One spectrum in the middle of each pixel (4 s over 100 pixels).
            for (var i = 0; i < lines; i++)
            {
                var frame = host.Mode.RawInput.CreateFrame(new TimeStamp(0.02 + i * 0.04), new IVector3D(64, 1), SampleTypeEnum.Byte);
                frame.CopyFrom(Spectrum(flowBins(i)));
            }
            host.Mode.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, lines * 0.04));
            host.Unit.Update(lines * 0.04);
            return host;
        }

        private static DisplayDrive TraceHost()
        {
            var host = new DisplayDrive(Made.Unit<DopTraceDispImpl>(ProcessUnitNames.DopTraceDisp.Name + "0", new ImagePP()), ModeType.Doppler, 100, 64);
            var dopDisp = new RenderCache { Description = "DopDisp", Index = 0 };
            dopDisp.SetParameter(RecordParams.Baseline, 0.5);
            dopDisp.SetParameter(RecordParams.GeomIntervalEnum, new TimeInterval(-0.63, 0.63));
            host.Mode.RenderRecord.RenderCaches.Add(dopDisp);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            host.Unit.SetParam(host.Mode, RecordParams.DopTraceEnable, true);
            return host;
        }

        [Fact]
        public void DopTraceDispFindsTheStartOfEachSystole()
        {
            // Beats every 0.8 s (20 pixels): 6 pixels of systole rising to 24 bins, then 4 bins;
            // the trace as traced, without the moving average.
            var host = LiveTrace(i => i % 20 < 6 ? 24 - 3 * System.Math.Abs(i % 20 - 3) : 4, 95, false);

            // After the max and mean lines: the systole starts, then the peaks, then the region traced.
            var line = (DVector3D[])host.Get(RecordParams.DopTraceEvenLine0);
            var events = line.Skip(2 + (int)line[0].X + (int)line[0].Y).ToArray();
            Assert.Equal((4, 4, 1), ((int)line[1].X, (int)line[1].Y, (int)line[1].Z));
            Assert.Equal(new[] { 20, 40, 60, 80, 23, 43, 63, 83 }, events.Take(8).Select(p => (int)p.X));
            Assert.Equal((0, 99), ((int)events[8].X, (int)events[8].Y));
            // Their times (no span recorded, so the review pass cannot run): 0.04 s a pixel.
            var times = (System.Collections.Generic.IList<double>)host.Get(RecordParams.DopTraceStartSystoleTimePoint);
            Assert.Equal(new[] { 0.8, 1.6, 2.4, 3.2 }, times.Select(t => System.Math.Round(t, 2)));
        }

        [Fact]
        public void DopTraceDispTracesEachFrameAsTheScreenIntervalMovesOn()
        {
            var host = TraceHost();
            // Rows above the baseline (row 31 of 63, 0.02 a row from 0.63 down; values are velocity x 100).
            int RowsAbove(DVector3D p) => 31 - (int)System.Math.Round((0.63 - p.Y / 100) / 0.02);
            for (var i = 0; i < 12; i++)
            {
                // The host moves the screen interval on to end at each frame's time before its update.
                var time = 0.02 + i * 0.04;
                host.Mode.RawInput.CreateFrame(new TimeStamp(time), new IVector3D(64, 1), SampleTypeEnum.Byte).CopyFrom(Spectrum(20));
                host.Mode.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, time));
                host.Unit.Update(time);

                // The frame's pixel shows the peak at the edge of its 20 flow bins; two pixels on, nothing yet.
                var line = (DVector3D[])host.Get(RecordParams.DopTraceEvenLine0);
                var pixel = (int)(time / 0.04);
                Assert.Equal(19, RowsAbove(line[2 + pixel]));
                Assert.Equal(0, RowsAbove(line[4 + pixel]));
            }
        }

        [Fact]
        public void TheMovingAverageSmoothsAStepOfTheTrace()
        {
            // The peak steps from 4 bins (row 28 from the top, 0.07) to 24 bins (row 8, 0.47) at
            // pixel 26. At a 4 s sweep the average runs over 3 rows of the unsmoothed trace:
            // pixel 25 (28+28+8)/3 = 21, then 44/3 = 14, then 8.
            var host = LiveTrace(i => i < 25 ? 4 : 24, 50);

            var line = (DVector3D[])host.Get(RecordParams.DopTraceEvenLine0);
            Assert.Equal(new[] { 7, 21, 35, 47, 47, 47, 47, 47 }, line.Skip(2 + 24).Take(8).Select(p => (int)System.Math.Round(p.Y)));
        }

        [Fact]
        public void DopTraceDispTracesThePeakVelocityOfTheSpectra()
        {
            var host = LiveTrace(i => 20, 50);

            // The velocity range 1.26 over 63 rows: 0.02 a row, baseline at row 31; values are velocity x 100.
            var line = (DVector3D[])host.Get(RecordParams.DopTraceEvenLine0);
            var rowsAbove = line.Select(p => 31 - (int)System.Math.Round((0.63 - p.Y / 100) / 0.02)).ToArray();
            var width = (int)line[0].X;
            Assert.Equal(100, width);
            // Swept pixels 0..50 (2 s): the peak at the edge of the 20 flow bins, the mean near their middle.
            Assert.All(rowsAbove.Skip(2).Take(51), r => Assert.InRange(r, 19, 20));
            Assert.All(rowsAbove.Skip(2 + width).Take(51), r => Assert.InRange(r, 10, 11));
            Assert.Equal(-4.0, line[2].X, 9);
        }

        [Fact]
        public void DopTraceDispUnderAutoVtiEndsInTheCyclesSeparated()
        {
            Alsaren.Infrastructure.ServiceManager.Instance.AddService<Alsaren.UtilityService.IAutoVtiAiService>(new AutoVti());
            try
            {
                var line = (DVector3D[])LiveTrace(i => 20, 50).Get(RecordParams.DopTraceEvenLine0);

                // A steady spectrum has no cycle to separate: the ten slots say none.
                Assert.All(line.Skip(line.Length - 10), p => Assert.Equal((-1.0, -1.0), (p.X, p.Y)));
            }
            finally
            {
                Alsaren.Infrastructure.ServiceManager.Instance.AddService<Alsaren.UtilityService.IAutoVtiAiService>(null);
            }
        }

        [Theory]
        [InlineData("Above", false, 12)]
        [InlineData("Below", false, -20)]
        [InlineData("Both", false, -20)]
        [InlineData("Below", true, 12)]
        public void DopTraceDispTracesTheSideItsKindNames(string kind, bool invert, int rows)
        {
            var host = TraceHost();
            host.Mode.RenderRecord.SetParameter(RecordParams.DopTraceInvert, invert);
            host.Unit.SetParam(host.Mode, RecordParams.DopTraceType, kind);
            // Flow in the last 12 bins (towards the probe) and in bins 1-20 (away).
            var line = Spectrum(12);
            for (var j = 1; j <= 20; j++)
                line[j] = 200;
            for (var i = 0; i < 25; i++)
                host.Mode.RawInput.CreateFrame(new TimeStamp(0.02 + i * 0.04), new IVector3D(64, 1), SampleTypeEnum.Byte).CopyFrom(line);
            host.Mode.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 1.0));
            host.Unit.Update(1.0);

            // Rows from the baseline (row 31, 0.02 a row, read 1, inverted -1; values velocity x 100),
            // within one of the flow's edge.
            var peak = ((DVector3D[])host.Get(RecordParams.DopTraceEvenLine0))[2 + 10].Y;
            Assert.InRange((peak - (invert ? -1 : 1)) / 2, rows - 1.5, rows + 0.5);
        }

        /// <summary>
        /// 2.4 s of beats drawn live, then reviewed from its start: line i at 0.04 (i + 1) of 128
        /// bins, a beat every 0.8 s rising to 48 bins, else 8.
        /// </summary>
        private static DisplayDrive ReviewedBeats(double sweep = 0)
        {
            var host = TraceHost();
            if (sweep > 0)
                host.Unit.SetParam(host.Mode, RecordParams.DefaultHorizontalSweep, sweep);
            for (var i = 0; i < 60; i++)
            {
                var line = new byte[128];
                for (var j = 1; j <= (i % 20 < 6 ? 48 - 6 * System.Math.Abs(i % 20 - 3) : 8); j++)
                    line[128 - j] = 200;
                host.Mode.RawInput.CreateFrame(new TimeStamp(0.04 * (i + 1)), new IVector3D(128, 1), SampleTypeEnum.Byte).CopyFrom(line);
            }
            // The record's screen interval and the span recorded, which the review shows.
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 2.4));
            host.Mode.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 2.4));
            host.Mode.RenderRecord.SetTimeInterval(string.Empty, new TimeInterval(0.04, 2.4));
            host.Unit.Update(2.4);
            host.Unit.SetRunMode(RunModeEnum.Replay);
            host.Unit.SetLinkParam(ProcessorCmdEnum.ConnScrollTimeMotion, new object[] { 0.0, true });
            return host;
        }

        [Fact]
        public void DopTraceDispReviewFindsTheSystoleStarts()
        {
            var host = ReviewedBeats();
            object line0 = null;
            host.Unit.CalcParameter(host.Mode, RecordParams.DopTraceEvenLine0, 0, ref line0);
            var starts = (System.Collections.Generic.IList<double>)host.Get(RecordParams.DopTraceStartSystoleTimePoint);

            // The review trace lists two systole starts and two peaks (the first beat has no foot);
            // the starts, traced 1 s a view, are the last diastole lines: 19 and 39 (0.8, 1.6 s).
            var header = ((DVector3D[])line0)[1];
            Assert.Equal((2, 2), ((int)header.X, (int)header.Y));
            Assert.Equal(new[] { 0.8, 1.6 }, starts.Select(t => System.Math.Round(t, 2)));
        }

        [Fact]
        public void DopTraceDispReviewKeepsTheLiveTraceWhileTheFileIsSaved()
        {
            // A 1 s sweep: live, the 2.4 s wrapped; a review pass would trace the first second.
            var host = ReviewedBeats(1.0);
            var live = (DVector3D[])host.Get(RecordParams.DopTraceEvenLine0);
            host.Unit.SetLinkParam(ProcessorCmdEnum.FileStart, null);

            object saving = null;
            host.Unit.CalcParameter(host.Mode, RecordParams.DopTraceEvenLine0, 0, ref saving);

            Assert.Equal(live, (DVector3D[])saving);
        }

        private sealed class AutoVti : Alsaren.UtilityService.IAutoVtiAiService
        {
            public bool IsRunning => true;

            public bool IsReplaying => false;
        }
    }
}
