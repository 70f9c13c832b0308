using System;
using System.Collections.Generic;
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
        /// first use: this test process is that of a product supporting them (with the OB AI
        /// measure). The configuration values are set back at once, so that nothing else reads them.
        /// </summary>
        [ModuleInitializer]
        internal static void SupportAutoAlgorithms()
        {
            ResourceManager.SetValue("Product-GeneralSpecification", "SupportAutoAlgorithms", 1);
            ResourceManager.SetValue("Product-OptionalFeatures", "OB AIMeasure", 1);
            RuntimeHelpers.RunClassConstructor(typeof(AutoCalculatorBase).TypeHandle);
            ResourceManager.SetValue("Product-GeneralSpecification", "SupportAutoAlgorithms", 0);
            ResourceManager.SetValue("Product-OptionalFeatures", "OB AIMeasure", 0);
        }

        /// <summary>
        /// A 2D display of a view of width x 16 pixels (4 cm deep) fed frames of 16 vectors of
        /// width samples: vector v (a row of the frame) drawn in column v * 16 / width, sample s in
        /// row s * 16 / width.
        /// </summary>
        private static TFModeDispTests.TwoDHost TwoD(int width = 16)
        {
            var host = new TFModeDispTests.TwoDHost(width, 16);
            host.Cache.SetParameter(RecordParams.CoordTransformScaleForMeasure, new DVector3D(0.04, 0.04));
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            unit.SetRunMode(RunModeEnum.Live);
            return host;
        }

        /// <summary>16 vectors of samples samples: value(vector, sample).</summary>
        private static byte[] Frame(Func<int, int, int> value, int samples = 16)
        {
            return Enumerable.Range(0, 16 * samples).Select(i => (byte)value(i / samples, i % samples)).ToArray();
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

        /// <summary>Live the display analyses the frames it drew; in replay it makes them of the raw input through the sub-units the host hands it.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LungAiFindsThePleuralLineAndColoursWhereTheLungSlides(bool replay)
        {
            ServiceManager.Instance.AddService<IImageTransformer>(new ImageTransformer());
            try
            {
                // A view wider than tall: 20 x 16.
                var host = TwoD(20);
                IProcessUnit unit = host.Unit;
                if (replay)
                {
                    unit.SetRunMode(RunModeEnum.Replay);
                    var smooth = Made.Unit<IProcessUnit>(ProcessUnitNames.SmoothFilter.Name);
                    smooth.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, host.Record);
                    smooth.SetLinkParam(ProcessorCmdEnum.InputItem, host.Mode);
                    smooth.SetLinkParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
                    Assert.True(smooth.Initialize());
                    host.Unit.SetSubProcessUnits(new Dictionary<ModeType, IList<IProcessUnit>> { [ModeType.Tissue2D] = new List<IProcessUnit> { smooth } });
                }
                unit.SetParam(host.Mode, PostExplore.Color.LungPneumothorax, true);
                unit.SetParam(host.Mode, PostExplore.Color.LungBLine, true);
                unit.SetParam(host.Mode, PostExplore.Color.LungPneumothoraxFramesNum, 4);
                unit.SetParam(host.Mode, PostExplore.Color.LungPneumothoraxSensitivity, 0.1);
                // The pleural line at sample 5 (row 4); below it (from sample 8, row 7) vectors 8-15
                // (columns 10-19) change by 40 a frame.
                for (var i = 0; i < 4; i++)
                {
                    var data = Frame((v, s) => s == 5 ? 220 : s >= 8 && v >= 8 && i % 2 == 1 ? 100 : 60, 20);
                    host.PutFrame(0.04 * (i + 1), new IVector3D(20, 16), data);
                    host.Mode.RawInput.CreateFrame(new TimeStamp(0.04 * (i + 1)), new IVector3D(20, 16), SampleTypeEnum.GrayScale).CopyFrom(data);
                    unit.Update(0.04 * (i + 1));
                }

                unit.GetParam(host.Mode, RecordParams.AI_LungPleuralLine, out var line);
                Assert.Equal(Enumerable.Range(0, 20), ((PleuralLineDataInfo)line).Points.Select(p => p.X));
                Assert.All(((PleuralLineDataInfo)line).Points, p => Assert.Equal((4, 4, 4), (p.TopBorderY, p.Y, p.BottomBorderY)));
                unit.GetParam(host.Mode, RecordParams.AI_LungBLine, out var bLines);
                Assert.Empty(((BLineDataInfo)bLines).Lines);
                // The change (40, at least the sensitivity's 25) is coloured; the rest stays gray.
                var bitmap = host.Unit.BitmapInfo;
                uint Pixel(int x, int y) => (uint)Marshal.ReadInt32(bitmap.BackBuffer.Start + y * bitmap.Stride + x * 4) & 0xFFFFFF;
                var slide = Pixel(19, 7);
                Assert.NotEqual(0x646464u, slide);
                Assert.NotEqual(0x3C3C3Cu, slide);
                for (var y = 0; y < 16; y++)
                    for (var x = 0; x < 20; x++)
                        Assert.Equal(y >= 7 && x >= 10 ? slide : y == 4 ? 0xDCDCDCu : 0x3C3C3Cu, Pixel(x, y));
            }
            finally
            {
                ServiceManager.Instance.AddService<IImageTransformer>(null);
            }
        }

        [Fact]
        public void AutoNtMeasuresTheTranslucencyBetweenTheBrightestEchoesOfTheBox()
        {
            // A view 18 wide, its gray image in rows padded to 20: the echoes drawn in rows 5 and 9.
            var host = TwoD(18);
            IProcessUnit unit = host.Unit;
            host.PutFrame(0.04, new IVector3D(18, 16), Frame((v, s) => s == 5 ? 200 : s == 10 ? 210 : 50, 18));
            unit.Update(0.04);

            // The box x, y from 0.25 to 0.75 of the 4 cm high view: columns 4-12, rows 4-11 (400 pixels a metre).
            object result = null;
            Assert.Equal(ProcessMgr.RunResult.Success, unit.CalcParameter(host.Mode, RecordParams.AM_MEASURE_NT, new[] { 0.04, 0, 0.25, 0.25, 0.75, 0.75 }, ref result));
            var nt = (DVector3D[])result;
            Assert.Equal(11, nt.Length);
            Assert.Equal((9.0, 1.0), (nt[0].X, nt[0].Z));
            // The largest thickness, 4 rows = 10 mm, first in column 4.
            Assert.Equal((4.0, 10.0), (nt[1].X, nt[1].Z));
            Assert.All(nt.Skip(2), p => Assert.Equal((5 / 16.0, 9 / 16.0, 10.0), (p.X, p.Y, p.Z)));
        }

        [Fact]
        public void AutoImageGivesEachCallAnImageOfItsOwn()
        {
            var host = TwoD();
            IProcessUnit unit = host.Unit;
            object first = null, second = null;
            host.PutFrame(0.04, new IVector3D(16, 16), Frame((v, s) => 40 + s));
            unit.Update(0.04);
            Assert.Equal(ProcessMgr.RunResult.Success, unit.CalcParameter(host.Mode, RecordParams.AM_MEASURE_IMAGE, new[] { 0.04 }, ref first));
            var pixels = ((byte[][])first)[1].ToArray();

            // A later call on another frame leaves the first call's image as it was.
            host.PutFrame(0.08, new IVector3D(16, 16), Frame((v, s) => 200 - s));
            unit.Update(0.08);
            unit.CalcParameter(host.Mode, RecordParams.AM_MEASURE_IMAGE, new[] { 0.04 }, ref second);
            Assert.NotEqual(pixels, ((byte[][])second)[1]);
            Assert.Equal(pixels, ((byte[][])first)[1]);
        }

        /// <summary>
        /// Each kind of auto measurement on the outline (200 on 40) of the box of columns 3-12 and
        /// rows 4-8 of a 16 x 16 view 4 cm deep (2.5 mm a pixel): the result the library forms from
        /// the stand-in's answer (lengths in cm, points over the view's size).
        /// </summary>
        [Theory]
        // The box's sides (22.5 and 10 mm) as two lines.
        [InlineData(RecordParams.AM_MEASURE_BLADDER, new[] { 0.04, 0, 0, 0, 0.5, 0, 0, 0, 4 }, new[] { 2, 2.25, 1, 2, 2, 2, 0.1875, 0.375, 0.75, 0.375, 2, 2, 0.46875, 0.25, 0.46875, 0.5 })]
        // From the seed (8, 6) the cavity of rows 5-7, columns 4-11; the apex (8, 5).
        [InlineData(RecordParams.AM_MEASURE_EF, new[] { 0.04, 0, 0, 0.5, 0, 0, 0, 4, 1, 0.5, 0.375 }, new[] { 0, 2, 1, 0, 0.5, 0.3125, 6, 0, 0.25, 0.3125, 0.25, 0.375, 0.25, 0.4375, 0.6875, 0.4375, 0.6875, 0.375, 0.6875, 0.3125 })]
        // In the ROI (4, 4)-(12, 8) (20 x 10 mm) the dark rows 5-7, columns 4-11 (17.5 x 5 mm).
        [InlineData(RecordParams.AM_MEASURE_FOLLICLE, new[] { 0.04, 0, 0, 0, 0.5, 0, 0, 0, 4, 1, 0, 0.25, 0.25, 0.75, 0.5 }, new[] { 5, 400, 20, 10, 17.5, 5, 1, 4, 1, 0.25, 0.375, 0.6875, 0.375, 0.46875, 0.3125, 0.46875, 0.4375 })]
        [InlineData(RecordParams.AM_MEASURE_LEVATOR_HIATUS, new[] { 0.04, 0, 0, 0, 0, 3, 0.25, 0.25, 0.75, 0.25, 0.5, 0.75 }, new[] { 0, 1, 4, 0, 0.25, 0.25, 0.75, 0.25, 0.5, 0.75, 0.25, 0.25 })]
        // From the sample volume (8, 6) up to row 4 and down to row 8.
        [InlineData(RecordParams.AM_MEASURE_VESSEL_DIAM, new[] { 0.04, 0, 0, 0, 0, 0, 0.5, 0.375, 0, 0.5, 0.375 }, new[] { 0, 1, 2, 2, 0.5, 0.25, 0.5, 0.5 })]
        // Real time, in the ROI of columns 4-5, rows 2-9: the wall rows 4 and 8, 10 mm apart.
        [InlineData(RecordParams.AM_MEASURE_IMT, new[] { 0.04, 0, 0.001, 0.25, 0.125, 0.375, 0.625, 0, 1 }, new[] { 1, 0, 0, 2, 0, 1, 0.25, 0.5, 10, 0.25, 0.5, 10 })]
        // Licensed: refused, the error code.
        [InlineData(RecordParams.AI_MEASURE_OB, new[] { 0.04, 0 }, new[] { 1.0 })]
        public void AutoMeasurementsGiveTheStandInsAnswerInTheLibrarysForm(RecordParams kind, double[] placement, double[] expected)
        {
            var host = TwoD();
            IProcessUnit unit = host.Unit;
            host.PutFrame(0.04, new IVector3D(16, 16), Frame((v, s) => (v == 3 || v == 12) && s >= 4 && s <= 8 || (s == 4 || s == 8) && v >= 3 && v <= 12 ? 200 : 40));
            unit.Update(0.04);

            object result = null;
            Assert.Equal(ProcessMgr.RunResult.Success, unit.CalcParameter(host.Mode, kind, placement, ref result));
            Assert.Equal(expected, result as double[] ?? ((DVector3D[])result).SelectMany(p => new[] { p.X, p.Y, p.Z }));
        }
    }
}
