using System;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.DataBuffers;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionPixelCalculator;
using Xunit;

namespace DisplayLib.Tests
{
    /// <summary>The rules the sweeping displays rest on: pixel ranges, envelope, noise ring.</summary>
    public class SweepRuleTests : NativeCallbackScope
    {
        /// <summary>A calculator over a 100 x 4 bitmap with the default 4 s sweep: 0.04 s a pixel.</summary>
        private static (ITimeMotionPixelCalculater calc, BitmapInfo bitmap) Calculator()
        {
            var bitmap = new BitmapInfo(new object(), 4);
            bitmap.Resize(100, 4);
            ITimeMotionPixelCalculater calc = new TimeMotionPixelCalculater(bitmap, 32);
            calc.ViewPort = new IntRect(0, 0, 100, 4);
            return (calc, bitmap);
        }

        [Fact]
        public void LiveSweepWrapsAtTheRightEdgeAndSkipsWholeSweeps()
        {
            var (calc, _) = Calculator();
            calc.InitRedraw(2.0, false, new DataModelBase(), 0);

            Assert.True(calc.ComputeLiveDisplayRange(2.0, 100, out var end, out var wrap));
            Assert.Equal((50, false), (end, wrap));
            calc.StartPixelPos = end;
            // Nothing new while the end stays on the start column.
            Assert.False(calc.ComputeLiveDisplayRange(2.0, 100, out _, out _));
            // 4.4 s lies 10 pixels into the next sweep.
            Assert.True(calc.ComputeLiveDisplayRange(4.4, 100, out end, out wrap));
            Assert.Equal((10, true), (end, wrap));
            Assert.Equal(0.0, calc.CurrentTimeAtLeftEdge);
            // 10 s is more than a sweep ahead: the left edge moves on by whole sweeps first.
            Assert.True(calc.ComputeLiveDisplayRange(10.0, 100, out end, out wrap));
            Assert.Equal((50, true), (end, wrap));
            Assert.Equal(4.0, calc.CurrentTimeAtLeftEdge);
        }

        [Fact]
        public void ReplayScrollShiftsTheBitmapAndAsksOnlyForTheUncoveredTime()
        {
            var (calc, bitmap) = Calculator();
            calc.InitTimeAtLeftEdge(2.0);
            Marshal.WriteInt32(bitmap.BackBuffer.Start + 10 * 4, 0x123456);
            var redraw = new ProcessUnitParam<bool>(false);
            var cache = new RenderCache();

            // Scrolling back by 1 s moves the picture 25 pixels right.
            calc.NewTimeAtLeftEdge = 1.0;
            Assert.True(calc.ComputeReplayDisplayRange(new TimeMotionParam(true, cache, 0, 10), ref redraw, out var start, out var end, out var shift));
            Assert.Equal(25, shift);
            Assert.Equal((1.0, 2.0), (Math.Round(start, 9), Math.Round(end, 9)));
            Assert.Equal(0x123456, Marshal.ReadInt32(bitmap.BackBuffer.Start + 35 * 4));
            Assert.Equal(0, Marshal.ReadInt32(bitmap.BackBuffer.Start + 10 * 4));

            // A full redraw asks for the whole width, clipped to the data.
            redraw.SetCurrent(true);
            Assert.True(calc.ComputeReplayDisplayRange(new TimeMotionParam(true, cache, 1.5, 3.0), ref redraw, out start, out end, out shift));
            Assert.Equal((0, 1.5, 3.0), (shift, start, end));
            Assert.Equal(5.0, cache.GetParameter<double>(Alsaren.DataManager.Infrastructure.RecordParams.LeftSafeTime), 9);
            // Without a move or a redraw there is nothing to draw.
            Assert.False(calc.ComputeReplayDisplayRange(new TimeMotionParam(true, cache, 0, 10), ref redraw, out _, out _, out _));
        }

        [Fact]
        public void AboveEnvelopeFindsThePeakAndMeanOfTheFlowSideAndInvertReadsTheOtherSide()
        {
            // 64 bins, zero velocity at bin 0; bins 63..44 hold flow towards the probe, bins 1..8 away.
            var line = new byte[64];
            for (var j = 1; j <= 20; j++) line[64 - j] = 200;
            for (var j = 1; j <= 8; j++) line[j] = 200;
            var address = Marshal.AllocHGlobal(64);
            try
            {
                Marshal.Copy(line, 0, address, 64);
                var process = new AutoDopTraceProcess();
                var ring = new RingBuffer2WithAddress();
                ring.Init(10);
                // The noise levels come from the spectra seen, as the trace does before each sweep.
                process.CalcNoise(Enumerable.Repeat(address, 10).ToArray(), 64, 10, 0, new double[10], 0, ring, new SpectrumCache(128, 1000));

                var peak = process.AboveEnvelope(0, 31, 0, 64, false, address, out var mean, 1.0);
                var peakInverted = process.AboveEnvelope(0, 31, 0, 64, true, address, out var meanInverted, 1.0);

                // Rows above the baseline are negative: the peak at the edge of the 20 flow bins, the
                // mean at their middle; inverted, the 8 bins of the other side (as positive rows).
                Assert.InRange(peak, -20, -19);
                Assert.InRange(mean, -11, -10);
                Assert.InRange(peakInverted, 7, 8);
                Assert.InRange(meanInverted, 4, 5);
            }
            finally
            {
                Marshal.FreeHGlobal(address);
            }
        }

        [Fact]
        public void NoiseRingReusesTheAveragesOfFramesSeenBefore()
        {
            var ring = new RingBuffer2WithAddress();
            ring.Init(4);
            ring.Add(2, (IntPtr)100);
            ring.Add(6, (IntPtr)101);
            // Before the ring wraps only the written slots count: (2 + 6) / 2.
            Assert.Equal(4.0, ring.GetAvg());
            ring.Add(10, (IntPtr)102);
            Assert.Equal(6.0, ring.GetAvg());

            // Finding frame 101 again puts the head on it; its stored average and the next one follow.
            Assert.True(ring.SearchAndMoveHead((IntPtr)101));
            Assert.True(ring.CheckOverwrapAndGetAvg((IntPtr)101, out var avg));
            Assert.Equal(4.0, avg);
            Assert.True(ring.CheckOverwrapAndGetAvg((IntPtr)102, out avg));
            Assert.Equal(6.0, avg);
            Assert.False(ring.CheckOverwrapAndGetAvg((IntPtr)100, out _));
            Assert.False(ring.SearchAndMoveHead((IntPtr)999));
        }
    }
}
