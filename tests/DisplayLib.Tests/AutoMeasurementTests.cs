using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp;
using Xunit;

namespace DisplayLib.Tests
{
    /// <summary>The optional measurements of the displays, switched on as the host switches them on.</summary>
    public class AutoMeasurementTests : NativeCallbackScope
    {
        /// <summary>
        /// The auto measurements are made once a process, from the product's configuration at
        /// first use: this test process is that of a product supporting them. The configuration
        /// value is set back at once, so that nothing else reads it.
        /// </summary>
        [ModuleInitializer]
        internal static void SupportAutoAlgorithms()
        {
            ResourceManager.SetValue("Product-GeneralSpecification", "SupportAutoAlgorithms", 1);
            RuntimeHelpers.RunClassConstructor(typeof(AutoCalculatorBase).TypeHandle);
            ResourceManager.SetValue("Product-GeneralSpecification", "SupportAutoAlgorithms", 0);
        }

        /// <summary>
        /// A 2D display of a 16 x 16 view (4 cm wide and deep) fed 16 x 16 frames: vector v (a row
        /// of the frame) drawn in column v, sample s in row s.
        /// </summary>
        private static TFModeDispTests.TwoDHost TwoD()
        {
            var host = new TFModeDispTests.TwoDHost(16, 16);
            host.Cache.SetParameter(RecordParams.CoordTransformScaleForMeasure, new DVector3D(0.04, 0.04));
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            unit.SetRunMode(RunModeEnum.Live);
            return host;
        }

        /// <summary>16 vectors of 16 samples: value(vector, sample).</summary>
        private static byte[] Frame(Func<int, int, int> value)
        {
            return Enumerable.Range(0, 256).Select(i => (byte)value(i / 16, i % 16)).ToArray();
        }

        [Fact]
        public void MamAutoIvcGivesTheWallsAndTheWidestAndNarrowestVesselOfEachCycle()
        {
            var host = new DisplayDrive(Made.Unit<MAMDisplayImpl>(ProcessUnitNames.MAMModeDisp.Name + "0", new ImagePP()), ModeType.BMode, 16, 16);
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Replay);
            host.Unit.SetParam(host.Mode, RecordParams.TissueColorMap, "LinearMap");
            host.Unit.SetParam(host.Mode, RecordParams.HorizontalSweep, 0.16);
            // The host keeps auto IVC, the M line and its length (16 units over 16 rows) on the mode record.
            host.Mode.SetParameter(RecordParams.AutoIvc, true);
            host.Mode.SetParameter(RecordParams.AutoIvcMdLineLength, 16.0);
            host.Unit.SetParam(host.Mode, RecordParams.Render_RespiratoryCycleUpdate, 0.08);
            var line = Enumerable.Range(0, 16).Select(r => new DVector3D(r, 3)).ToArray();
            host.Mode.SetParameter(RecordParams.MamPoints, line);
            host.Record.SetParameter(RecordParams.RntTimeInterval, new TimeInterval(0, 1.0));
            host.Mode.RenderRecord.SetTimeInterval(RecordParams.Render_GeomChange_EndScan.ToString(), new TimeInterval(0.04, 1.0));
            // Along the line: the upper wall at point 3 (200), the lower one at 10 and 12 in turn (220).
            for (var i = 0; i < 8; i++)
            {
                var frame = host.Mode.RawInput.CreateFrame(new TimeStamp(0.04 * (i + 1)), new IVector3D(16, 16), SampleTypeEnum.Byte);
                frame.CopyFrom(Frame((v, s) => s == 3 ? 200 : s == (i % 2 == 0 ? 10 : 12) ? 220 : 40));
                host.Unit.Update(0.04 * (i + 1));
            }

            var result = (DVector3D[])host.Get(RecordParams.AutoMeasureResultLines);
            int width = (int)result[0].X, entries = (int)result[1].X;
            Assert.Equal(16, width);
            // The walls of the swept columns (5 to 15): the upper one on row 3, the lower on row 10 or 12.
            Assert.All(Enumerable.Range(5, 11), x => Assert.Equal(3, result[3 + x].Y));
            Assert.All(Enumerable.Range(5, 11), x => Assert.Contains(result[3 + width + x].Y, new[] { 10.0, 12.0 }));
            // Each cycle (six entries): widest 12 - 3, narrowest 10 - 3.
            Assert.True(entries >= 6);
            for (var c = 3 + 2 * width; c < result.Length; c += 6)
                Assert.Equal((9.0, 7.0), (result[c + 2].X, result[c + 2].Y));
        }

        [Fact]
        public void LungAiFindsThePleuralLineAndColoursWhereTheLungSlides()
        {
            ServiceManager.Instance.AddService<IImageTransformer>(new ImageTransformer());
            try
            {
                var host = TwoD();
                IProcessUnit unit = host.Unit;
                unit.SetParam(host.Mode, PostExplore.Color.LungPneumothorax, true);
                unit.SetParam(host.Mode, PostExplore.Color.LungBLine, true);
                unit.SetParam(host.Mode, PostExplore.Color.LungPneumothoraxFramesNum, 4);
                unit.SetParam(host.Mode, PostExplore.Color.LungPneumothoraxSensitivity, 0.1);
                // The pleural line at sample 5; below it (from sample 8) vectors 0-7 change by 40 a frame.
                for (var i = 0; i < 4; i++)
                {
                    host.PutFrame(0.04 * (i + 1), new IVector3D(16, 16), Frame((v, s) => s == 5 ? 220 : s >= 8 && v < 8 && i % 2 == 1 ? 100 : 60));
                    unit.Update(0.04 * (i + 1));
                }

                unit.GetParam(host.Mode, RecordParams.AI_LungPleuralLine, out var line);
                Assert.Equal(Enumerable.Range(0, 16), ((PleuralLineDataInfo)line).Points.Select(p => p.X));
                Assert.All(((PleuralLineDataInfo)line).Points, p => Assert.Equal((5, 5, 5), (p.TopBorderY, p.Y, p.BottomBorderY)));
                unit.GetParam(host.Mode, RecordParams.AI_LungBLine, out var bLines);
                Assert.Empty(((BLineDataInfo)bLines).Lines);
                // The change (40, at least the sensitivity's 25) is coloured; the rest stays gray.
                var bitmap = host.Unit.BitmapInfo;
                uint Pixel(int x, int y) => (uint)Marshal.ReadInt32(bitmap.BackBuffer.Start + y * bitmap.Stride + x * 4) & 0xFFFFFF;
                var slide = Pixel(0, 8);
                Assert.NotEqual(0x646464u, slide);
                Assert.NotEqual(0x3C3C3Cu, slide);
                for (var y = 0; y < 16; y++)
                    for (var x = 0; x < 16; x++)
                        Assert.Equal(y >= 8 && x < 8 ? slide : y == 5 ? 0xDCDCDCu : 0x3C3C3Cu, Pixel(x, y));
            }
            finally
            {
                ServiceManager.Instance.AddService<IImageTransformer>(null);
            }
        }

        [Fact]
        public void AutoNtMeasuresTheTranslucencyBetweenTheBrightestEchoesOfTheBox()
        {
            var host = TwoD();
            IProcessUnit unit = host.Unit;
            host.PutFrame(0.04, new IVector3D(16, 16), Frame((v, s) => s == 5 ? 200 : s == 10 ? 210 : 50));
            unit.Update(0.04);

            // The box x, y from 0.25 to 0.75 of the 4 cm high view: columns 4-11, rows 4-11 (400 pixels a metre).
            object result = null;
            Assert.Equal(ProcessMgr.RunResult.Success, unit.CalcParameter(host.Mode, RecordParams.AM_MEASURE_NT, new[] { 0.04, 0, 0.25, 0.25, 0.75, 0.75 }, ref result));
            var nt = (DVector3D[])result;
            Assert.Equal(10, nt.Length);
            Assert.Equal((8.0, 1.0), (nt[0].X, nt[0].Z));
            // The largest thickness, 5 rows = 12.5 mm, first in column 4.
            Assert.Equal((4.0, 12.5), (nt[1].X, nt[1].Z));
            Assert.All(nt.Skip(2), p => Assert.Equal((5 / 16.0, 10 / 16.0, 12.5), (p.X, p.Y, p.Z)));
        }
    }
}
