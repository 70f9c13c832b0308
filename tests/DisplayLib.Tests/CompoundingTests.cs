using System;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter;
using Alsaren.ProcessUnits.DisplayLib.VFusionFilter;
using Xunit;

namespace DisplayLib.Tests
{
    public class CompoundingTests
    {
        private const int Beams = 16, Samples = 16;

        /// <summary>Beam b of the input holds 10 * b + 20 on every sample.</summary>
        private static readonly byte[] BeamRamp =
            Enumerable.Range(0, Beams * Samples).Select(i => (byte)(10 * (i / Samples) + 20)).ToArray();

        [Fact]
        public void VfuTransformerCopiesTheCentreFrameOntoItself()
        {
            var host = LinearScan(new VFusionInterpFProcessorImpl(new ImagePP()), (0, 0.0), (1, 0.3));
            Assert.True(host.Unit.Initialize());
            var data = Enumerable.Range(0, Beams * Samples).Select(i => (byte)(i * 3)).ToArray();
            var input = host.PutFrame(5, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, data);

            var output = host.Unit.Update(5.0);

            Assert.Same(input, output);
            Assert.Equal(data, output.ToArray());
            Assert.Equal(1, output.ProcessLevel);
        }

        [Fact]
        public void VfuTransformerResamplesASteeredFrameAlongItsTilt()
        {
            // tan 0.6435 = 0.75, cos = 0.8: at depth 8 the steered beam starting at x - 6 passes x.
            var host = LinearScan(new VFusionInterpFProcessorImpl(new ImagePP()), (0, 0.0), (1, Math.Atan(0.75)));
            Assert.True(host.Unit.Initialize());
            var input = host.PutFrame(5, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, BeamRamp);
            input.DataId = 1;

            var output = host.Unit.Update(5.0).ToArray();

            Assert.Equal(10 * 4 + 20, output[10 * Samples + 8]);
            Assert.Equal(10 * 8 + 20, output[14 * Samples + 8]);
            // Below depth 12 the steered beam ends (16 samples of 15/16 mm): no source.
            Assert.Equal(0, output[10 * Samples + 14]);
        }

        [Fact]
        public void VFusionFilterAveragesTheSteeredFramesOfOneSet()
        {
            var host = SteeredSet(new VFusionFilterImpl(new ImagePP()), RecordParams.Angle, RecordParams.ScanLineRatio, out var frames);
            host.Mode.SetParameter(RecordParams.LinearScan, true);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.NiddleEnhanceGain, 0.5));

            var output = host.Unit.Update(3.0);

            AssertMeanOfSet(frames, output);
            Assert.Same(output, host.Mode.ProcessingOutput.GetFrame(new TimeStamp(3)));
        }

        [Fact]
        public void OldVFusionFilterAveragesTheSteeredFramesOfOneSet()
        {
            var host = SteeredSet(new VFusionFilterImplOld(new ImagePP()), RecordParams.TVFBeamIndex, RecordParams.VFusionValidLines, out var frames);

            Assert.True(host.Unit.Initialize());
            var output = host.Unit.Update(3.0);

            AssertMeanOfSet(frames, output);
        }

        /// <summary>
        /// Three steered frames (data ids 0, 1, 2 at tilts 0, 0.2, -0.2) at times 1, 2 and 3,
        /// every beam valid over its whole length.
        /// </summary>
        private static HostDrive SteeredSet(IProcessUnit unit, RecordParams angle, RecordParams validLength, out Frame[] frames)
        {
            var host = new HostDrive(unit, ModeType.BMode);
            var tilts = new[] { 0.0, 0.2, -0.2 };
            frames = new Frame[tilts.Length];
            for (int id = 0; id < tilts.Length; id++)
            {
                host.Mode.GetTotalInputIds().Add(id);
                host.Mode.SetParameter(id, angle, tilts[id]);
                host.Mode.SetParameter(id, validLength, Enumerable.Repeat(1.0, Beams).ToArray());
                var data = Enumerable.Range(0, Beams * Samples).Select(i => (byte)(i % 200 + 17 * id)).ToArray();
                frames[id] = host.PutFrame(id + 1, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, data);
                frames[id].DataId = id;
            }
            return host;
        }

        /// <summary>
        /// The output is as wide as cos of the largest slot tilt allows (unused slots hold 6.2832)
        /// and holds the rounded mean of the inputs.
        /// </summary>
        private static void AssertMeanOfSet(Frame[] frames, Frame output)
        {
            Assert.NotNull(output);
            int width = (int)(Samples * Math.Cos(6.2832));
            Assert.Equal(new IVector3D(width, Beams), output.GridSize);
            var inputs = frames.Select(f => f.ToArray()).ToArray();
            var bytes = output.ToArray();
            for (int b = 0; b < Beams; b++)
                for (int s = 0; s < width; s++)
                    Assert.Equal((inputs.Sum(i => i[b * Samples + s]) + 1) / 3, bytes[b * width + s]);
        }

        /// <summary>
        /// A linear probe: beams 1 mm apart, 16 samples over depths 0 to 15 mm; each (data id,
        /// tilt) is one steered acquisition of the mode.
        /// </summary>
        internal static HostDrive LinearScan(IProcessUnit unit, params (int id, double tilt)[] frames)
        {
            var host = new HostDrive(unit, ModeType.BMode);
            var mode = host.Mode;
            foreach (var (id, tilt) in frames)
            {
                mode.GetTotalInputIds().Add(id);
                mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, Beams).Select(b => (double)b).ToArray());
                mode.SetParameter(id, RecordParams.ProbeOpeningDeg, tilt);
            }
            mode.SetParameter(RecordParams.SpcTr_acutualImageWidth, 15.0);
            mode.SetParameter(RecordParams.SpcTr_lowFreqOrigoDS, 0.0);
            mode.SetParameter(RecordParams.SpcTr_startDepth, 0.0);
            mode.SetParameter(RecordParams.SpcTr_endDepth, 15.0);
            mode.SetParameter(RecordParams.SpcTr_isLinearArray, true);
            mode.SetParameter(RecordParams.TranSp_isCvfBeamsForcedZero, false);
            return host;
        }
    }
}
