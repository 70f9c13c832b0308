using System;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.FlowVelocity;
using Xunit;
using ParamResult = ProcessMgr.ParamResult;

namespace DisplayLib.Tests
{
    /// <summary>Rules the 2D display rests on: the flow-velocity read and the EFOV controller's states.</summary>
    public class TFModeRuleTests : NativeCallbackScope
    {
        private sealed class Screen : IVisualizer
        {
        }

        [Fact]
        public void FlowVelocityIsTheSignedFlowByteScaledToTheNyquistVelocity()
        {
            // 3 samples down each of 4 vectors, one pixel each in a 4 x 3 view port: pixel (x, y) is byte 3x + y.
            var flow = new Frame(new TimeStamp(10), new IVector3D(3, 4), 1, SampleTypeEnum.GrayScale);
            var data = new byte[12];
            data[0] = 64;
            data[3] = 128;
            data[7] = 127;
            data[11] = 192;
            Marshal.Copy(data, 0, flow.FrameAddress(), data.Length);
            var modes = new[] { new ModeRecord(ModeType.Tissue2D), new ModeRecord(ModeType.Flow2D) };
            var transformer = new GraphTransformer(new ImagePP(), BfColorFormat.Bgra32) { ViewPort = new IntRect(0, 0, 4, 3) };
            var param = new GraphTransformParam(false, new[] { null, flow }, modes, null, new TimeStamp(10), true);
            var fetch = new FlowVelFetchParameter(0, param, new ImagePP(), transformer);
            var calculator = new FlowVelCalculator();
            object value = "given";
            double[] Read(params double[] placement)
            {
                calculator.Calculate(RecordParams.FlowVelocityRaw, placement, fetch, ref value, null);
                return ((double[])value).Select(v => Math.Round(v, 3)).ToArray();
            }

            // Without a Nyquist velocity on the flow record nothing is computed: the value stays as given.
            calculator.Calculate(RecordParams.FlowVelocityRaw, new[] { 0.0, 0.0 }, fetch, ref value, null);
            Assert.Equal("given", value);

            // Nyquist 0.5 m/s: byte b (signed) gives b / 127.5 * 0.5, held within +-0.5, in cm/s.
            modes[1].SetParameter(RecordParams.Nyquist, 0.5);
            Assert.Equal(new[] { -25.098 }, Read(1.0, 1.0));
            // A line from (0, 0) to (3, 2) walks x 0..2 with y = 2x / 3 truncated; its end is left out.
            Assert.Equal(new[] { 25.098, -50, 49.804 }, Read(0.0, 0.0, 1.0, 1.0));

            // The colour bitmap is kept until reset: a new flow byte is read only after that.
            Marshal.WriteByte(flow.FrameAddress(), 0);
            Assert.Equal(new[] { 25.098 }, Read(0.0, 0.0));
            calculator.ResetColorBitmap();
            Assert.Equal(new[] { 0.0 }, Read(0.0, 0.0));
        }

        [Fact]
        public void EfovFlowIsTakenWhereNoFlowVelocityCalculatorRuns()
        {
            var host = new TFModeDispTests.TwoDHost(8, 6, flow: true);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());

            // The calculator exists on Windows only; here switching EFOV flow on has nothing to start.
            Assert.True(ProcessMgr.ResultCheck.SUCCEEDED(unit.SetParam(host.Mode, GraphParams.EfovFlow, true)));
        }

        [Fact]
        public void EfovControllerStepsFromPreRunningThroughAcquisitionAndReviewToExit()
        {
            var manager = new RenderManager();
            var cache = new RenderCache();
            cache.SetParameter(RecordParams.AQD_MAX_DISTANCE_AND_TIME, new DVector3D(0.1, 1));
            var screen = new Screen();
            var parameter = new EfovParameter(manager, cache, screen, new LiveRecord(), null, new[] { new ModeRecord(ModeType.Tissue2D) }, new TimeStamp(10));
            var efov = new EfovController { ViewPort = new IntRect(0, 0, 400, 300) };
            int resets = 0, rawFrames = 0, freezes = 0;
            efov.GraphicsReset += (s, e) => resets++;
            efov.RawFrame += (s, e) => rawFrames++;
            cache.TriggerCallbackEvent += (c, m) => freezes += m.Description == UpdateIdEnum.DefaultFreeze ? 1 : 0;
            ParamResult Ask(int status, int mode = 0)
            {
                // Status, review mode, render size 800 x 600, EFOV view port (0, 0, 400, 300).
                object settings = new[] { status, mode, 800, 600, 0, 0, 400, 300 };
                return efov.SetDmrParam(RecordParams.EFOV_REVIEW_TSMAXVALUES_SETTINGS, parameter, ref settings);
            }
            string PView() => ResourceManager.NativeSections[("PView", "PViewEnable")];

            // A fresh controller is in PreRunning: asking for it again changes nothing.
            Assert.Equal(ParamResult.UNCHANGED, Ask(0));
            Assert.Equal(ParamResult.CHANGED, Ask(3));
            Assert.Equal("false", PView());
            // Acquisition is entered from PreRunning only.
            Assert.Equal(ParamResult.REFUSE, Ask(1));

            // PreRunning makes the panoramic algorithm, resets rotation and asks for a freeze.
            object angle = 30f;
            efov.SetDmrParam(RecordParams.CURRENT_EFOV_ROTATE_ANGLE, parameter, ref angle);
            Assert.Equal(ParamResult.CHANGED, Ask(0));
            efov.GetDmrParam(RecordParams.CURRENT_EFOV_ROTATE_ANGLE, default, out angle);
            Assert.Equal((0f, 1, "true"), ((float)angle, freezes, PView()));

            Assert.Equal(ParamResult.CHANGED, Ask(1));
            Assert.Equal((true, 1), (efov.IsWorking, resets));
            Assert.Equal(ParamResult.UNCHANGED, Ask(1));

            // Every review request is taken; reviewing the raw frame is not EFOV work, the panorama is.
            Assert.Equal(ParamResult.CHANGED, Ask(2, 2));
            Assert.Equal((false, 1), (efov.IsWorking, rawFrames));
            Assert.Equal(ParamResult.CHANGED, Ask(2, 1));
            Assert.Equal((true, 2), (efov.IsWorking, resets));
            Assert.Equal(new IntRect(0, 0, 400, 300), manager.Regions[screen]);

            // Exit ends the work and gives the display its own view port back.
            efov.ViewPort = new IntRect(0, 0, 200, 100);
            Assert.Equal(ParamResult.CHANGED, Ask(3));
            Assert.Equal((false, "false"), (efov.IsWorking, PView()));
            Assert.Equal(efov.ViewPort, manager.Regions[screen]);
        }
    }
}
