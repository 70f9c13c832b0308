using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Process;
using Alsaren.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.TraceDisp;
using Xunit;

namespace DisplayLib.Tests
{
    public class TraceDisplayTests : NativeCallbackScope
    {
        /// <summary>A live trace display of the ECG record, and of heart-sound and pulse records as asked.</summary>
        private static (DisplayDrive host, TraceRecord ecg) LiveTrace(int records = 1)
        {
            var host = new DisplayDrive(Made.Unit<TraceDispImpl>(ProcessUnitNames.TraceDisp.Name, new ImagePP()), ModeType.Trace, 100, 40);
            host.Record.TraceRecords.AddRange(Enumerable.Range(0, records).Select(_ => new TraceRecord()));
            var ecg = host.Record.TraceRecords[0];
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Acquisition);
            return (host, ecg);
        }

        [Fact]
        public void TraceDispSweepsTheEcgSamplesAcrossTheViewport()
        {
            var (host, ecg) = LiveTrace();
            // 4 s across 100 pixels: one sample in the middle of each pixel up to 2 s.
            for (var i = 0; i < 50; i++)
                ecg.AddSample(0.02 + i * 0.04, new TraceDataInfo(i * 40 - 1000, 0, 0));
            host.Mode.SetParameter(RecordParams.LastTimeStamp, 2.0);

            host.Unit.Update(2.0);

            var points = (List<DPoint>)host.Get(RecordParams.EcgTracePoints);
            Assert.Equal(51, points.Count);
            // A pixel shows the last sample before its time; pixel 0 the first one.
            var entry = new ECGTraceEntry(ecg);
            for (var p = 0; p <= 50; p++)
            {
                Assert.Equal(p / 100.0, points[p].X, 9);
                Assert.Equal(entry.ValueToDisplay(System.Math.Max(0, p - 1) * 40 - 1000), points[p].Y, 9);
            }
            Assert.Equal(50, host.Get(RecordParams.BoldPosition));
        }

        [Fact]
        public void TraceDispSweepsOnPastTheRightEdge()
        {
            var (host, ecg) = LiveTrace();
            // Sample i at 0.02 + 0.04 i up to 5 s; the first update sweeps to 2 s, the second past 4 s.
            for (var i = 0; i < 125; i++)
                ecg.AddSample(0.02 + i * 0.04, new TraceDataInfo(i * 8 - 500, 0, 0));
            host.Mode.SetParameter(RecordParams.LastTimeStamp, 2.0);
            host.Unit.Update(2.0);
            host.Mode.SetParameter(RecordParams.LastTimeStamp, 5.0);

            host.Unit.Update(5.0);

            // Pixel p shows the last sample before its time, the first pixel of a pass its first
            // sample: 4 s to 5 s on pixels 0..25 of the next sweep, 2 s to 4 s still on 50..99.
            var entry = new ECGTraceEntry(ecg);
            var points = (List<DPoint>)host.Get(RecordParams.EcgTracePoints);
            for (var p = 0; p <= 25; p++)
                Assert.Equal(entry.ValueToDisplay(System.Math.Max(100, 99 + p) * 8 - 500), points[p].Y, 9);
            for (var p = 51; p < 100; p++)
                Assert.Equal(entry.ValueToDisplay((p - 1) * 8 - 500), points[p].Y, 9);
            Assert.Equal(25, host.Get(RecordParams.BoldPosition));
        }

        [Fact]
        public void SamplesFoldedIntoOnePixelKeepTheLargerMagnitude()
        {
            var (host, ecg) = LiveTrace();
            ecg.AddSample(0.02, new TraceDataInfo(10, 0, 0));
            ecg.AddSample(0.05, new TraceDataInfo(40, 0, 0));
            ecg.AddSample(0.07, new TraceDataInfo(-90, 0, 0));
            host.Mode.SetParameter(RecordParams.LastTimeStamp, 0.12);

            host.Unit.Update(0.12);

            var entry = new ECGTraceEntry(ecg);
            var y = ((List<DPoint>)host.Get(RecordParams.EcgTracePoints)).Select(p => p.Y).ToArray();
            Assert.Equal(new[] { 10, 10, -90, -90 }.Select(v => entry.ValueToDisplay(v)), y);
        }

        [Fact]
        public void TraceDispDrawsTheHeartSoundAndPulseRecordsBesideTheEcg()
        {
            var (host, ecg) = LiveTrace(3);
            // Each record's samples carry its kind's field; one sample a pixel (0.04 s).
            foreach (var trace in host.Record.TraceRecords)
                for (var i = 0; i < 10; i++)
                    trace.AddSample(0.02 + i * 0.04, new TraceDataInfo(0, -100 * i, 50 * i));
            host.Mode.SetParameter(RecordParams.LastTimeStamp, 0.4);

            host.Unit.Update(0.4);

            var entry = new ECGTraceEntry(ecg);
            var soundY = ((List<DPoint>)host.Get(RecordParams.CardicSoundTracePoints)).Select(p => p.Y).ToArray();
            var pulseY = ((List<DPoint>)host.Get(RecordParams.PulseTracePoints)).Select(p => p.Y).ToArray();
            for (var p = 1; p < 10; p++)
            {
                Assert.Equal(entry.ValueToDisplay(-100 * (p - 1)), soundY[p], 9);
                Assert.Equal(entry.ValueToDisplay(50 * (p - 1)), pulseY[p], 9);
            }
        }

        [Fact]
        public void TraceDispReviewAnswersTheHostsQueries()
        {
            var (host, ecg) = LiveTrace();
            for (var i = 0; i < 100; i++)
                ecg.AddSample(0.04 * i, new TraceDataInfo(i % 20 == 0 ? 800 : 0, 0, 0));
            host.Mode.SetParameter(RecordParams.LastTimeStamp, 2.0);
            host.Unit.Update(2.0);
            // The review: the span recorded, the beats as triggers, scrolled to 0, cine 1-3 s.
            host.Mode.RenderRecord.SetTimeInterval(string.Empty, new TimeInterval(0, 4.0));
            host.Mode.RenderRecord.SetParameter(RecordParams.FrameTrigCalibList, new[] { 0.0, 0.8, 1.6, 2.4, 3.2, 4.8 });
            host.Unit.SetRunMode(RunModeEnum.Replay);
            host.Unit.SetLinkParam(ProcessorCmdEnum.ConnScrollTimeMotion, new object[] { 0.0, true });
            host.Unit.SetParam(host.Mode, RecordParams.FreezeGraphStart, 1.0);
            host.Unit.SetParam(host.Mode, RecordParams.FreezeGraphEnd, 3.0);
            host.Unit.Update(3.0);

            // 4 s over 100 pixels: triggers in view at 0.2 x their time, the 4.8 s one left out.
            var triggers = (List<DPoint>)host.Get(RecordParams.TragerUIList);
            Assert.Equal(new[] { 0, 0.2, 0.4, 0.6, 0.8 }, triggers.Select(p => System.Math.Round(p.X, 6)));
            Assert.Equal((25, 75, -1, 4.0), ((int)host.Get(RecordParams.CineStart), (int)host.Get(RecordParams.CineEnd), (int)host.Get(RecordParams.BoldPosition), (double)host.Get(RecordParams.TimeAtRightEdge)));
        }
    }
}
