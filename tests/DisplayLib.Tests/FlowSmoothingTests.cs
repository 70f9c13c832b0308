using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter;
using ProcessMgr;
using Xunit;

namespace DisplayLib.Tests
{
    public class FlowSmoothingTests : NativeCallbackScope
    {
        private static byte[] Words(params ushort[] values)
        {
            return values.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();
        }

        [Fact]
        public void FlowSmoothFilterAveragesBeamsOverTheKernelOfItsFilterType()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("Flow_Spatial_Smoothing", "Box", 5);
            var host = new HostDrive(new FlowSmoothFilterImpl(imagePP), ModeType.Flow2D);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.SmoothFilterLevel, 1));
            // Two samples on each of three beams.
            host.PutFrame(1, new IVector3D(2, 3), SampleTypeEnum.k3Qk, Words(300, 30, 600, 60, 1200, 90));

            var output = host.Unit.Update(1.0);

            // The kernel of 5 beams (read by the native filter from the store) covers all three.
            Assert.Equal(Words(700, 60, 700, 60, 700, 60), output.ToArray().Take(12).ToArray());
        }

        [Fact]
        public void FlowSmoothFilterRefusesANegativeLevelAndLeavesFramesAtLevelZero()
        {
            var host = new HostDrive(new FlowSmoothFilterImpl(new ImagePP()), ModeType.Flow2D);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ParamResult.FailBadParam, host.Unit.SetParam(host.Mode, RecordParams.SmoothFilterLevel, -1));
            var data = Words(300, 30, 600, 60);
            host.PutFrame(1, new IVector3D(2, 2), SampleTypeEnum.k3Qk, data);

            Assert.Equal(data, host.Unit.Update(1.0).ToArray().Take(8).ToArray());
        }

        [Fact]
        public void FlowInterpolatingFilterInsertsBlendedBeams()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("FlowInterpolationFlow2D", "BeamFactor", 3);
            var host = new HostDrive(new FlowInterpolatingFilterImpl(imagePP), ModeType.Flow2D);
            Assert.True(host.Unit.Initialize());
            host.PutFrame(1, new IVector3D(1, 2), SampleTypeEnum.k3Qk, Words(300, 600));

            var output = host.Unit.Update(1.0);

            Assert.Equal(new IVector3D(1, 4), output.GridSize);
            Assert.Equal(Words(300, 400, 500, 600), output.ToArray().Take(8).ToArray());
        }

        [Fact]
        public void FlowCorrFilterPassesAFrameWithoutHistoryThrough()
        {
            var host = new HostDrive(new FlowCorrFilterImpl(new ImagePP()), ModeType.Flow2D);
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            Assert.True(host.Unit.Initialize());
            host.PutFrame(1, new IVector3D(2, 2), SampleTypeEnum.k3Qk, Words(100, 200, 300, 400));

            var output = host.Unit.Update(1.0);

            Assert.Equal(SampleTypeEnum.k3Qk, output.SampleType);
            Assert.Equal(Words(100, 200, 300, 400), output.ToArray().Take(8).ToArray());
        }
    }
}
