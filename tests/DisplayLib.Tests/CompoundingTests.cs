using System;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter;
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
