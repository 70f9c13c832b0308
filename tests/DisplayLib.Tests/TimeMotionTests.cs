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
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp;
using Xunit;

namespace DisplayLib.Tests
{
    public class TimeMotionTests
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
            var host = new DisplayDrive(new TMDispImpl(new ImagePP()), ModeType.BMode, 100, 64);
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
    }
}
