/*
 * Drives the flow filter units through HostDrive: each test makes a unit through the factory with
 * its own ImagePP store, initializes it, puts one raw frame of 16-bit samples into the flow mode
 * record and checks the bytes Update returns. The smoothing, interpolating and correlating filters
 * are checked this way, and the VMI settings are checked by reading back what SetParam accepted.
 * The last test calls the two-dimensional low pass directly on unmanaged buffers that are
 * allocated and freed around the call.
 */
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter;
using ProcessMgr;
using Xunit;

namespace DisplayLib.Tests
{
    /// <summary>
    /// The base class clears the store kept by the native callback bridge before and after each
    /// test, so the ImagePP made in a test is the one the native filters read.
    /// </summary>
    public class FlowSmoothingTests : NativeCallbackScope
    {
        /// <summary>
        /// Packs each 16-bit value low byte first, so n values give 2n bytes; 300 becomes 0x2C,
        /// 0x01. This is why six words are compared as the first 12 output bytes.
        /// </summary>
        private static byte[] Words(params ushort[] values)
        {
            return values.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();
        }

        [Fact]
        public void FlowSmoothFilterAveragesBeamsOverTheKernelOfItsFilterType()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("Flow_Spatial_Smoothing", "Box", 5);
            var host = new HostDrive(Made.Unit<FlowSmoothFilterImpl>(ProcessUnitNames.FlowSmoothFilter.Name, imagePP), ModeType.Flow2D);
            Assert.True(host.Unit.Initialize());
            // Level 1 has to be accepted before the filter smooths; at level zero frames pass
            // unchanged, as the next test shows.
            Assert.Equal(ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.SmoothFilterLevel, 1));
            // Two samples on each of three beams.
            host.PutFrame(1, new IVector3D(2, 3), SampleTypeEnum.k3Qk, Words(300, 30, 600, 60, 1200, 90));

            // Each word averages the same sample across all three beams: (300 + 600 + 1200) / 3 =
            // 700 and (30 + 60 + 90) / 3 = 60.
            var output = host.Unit.Update(1.0);

            // The kernel of 5 beams (read by the native filter from the store) covers all three.
            Assert.Equal(Words(700, 60, 700, 60, 700, 60), output.ToArray().Take(12).ToArray());
        }

        [Fact]
        public void FlowSmoothFilterRefusesANegativeLevelAndLeavesFramesAtLevelZero()
        {
            var host = new HostDrive(Made.Unit<FlowSmoothFilterImpl>(ProcessUnitNames.FlowSmoothFilter.Name, new ImagePP()), ModeType.Flow2D);
            Assert.True(host.Unit.Initialize());
            // A negative level is refused with FailBadParam, so the level keeps its initial zero.
            Assert.Equal(ParamResult.FailBadParam, host.Unit.SetParam(host.Mode, RecordParams.SmoothFilterLevel, -1));
            var data = Words(300, 30, 600, 60);
            host.PutFrame(1, new IVector3D(2, 2), SampleTypeEnum.k3Qk, data);

            Assert.Equal(data, host.Unit.Update(1.0).ToArray().Take(8).ToArray());
        }

        [Fact]
        public void FlowInterpolatingFilterInsertsBlendedBeams()
        {
            var imagePP = new ImagePP();
            // A beam factor of 3 turns the two beams of the frame into four, with two blended
            // beams inserted between them.
            imagePP.SetValue("FlowInterpolationFlow2D", "BeamFactor", 3);
            var host = new HostDrive(Made.Unit<FlowInterpolatingFilterImpl>(ProcessUnitNames.FlowInterpolatingFilter.Name, imagePP), ModeType.Flow2D);
            Assert.True(host.Unit.Initialize());
            // Power in the high byte, signed velocity in the low byte: 0x40 at -1 to 0x70 at +5.
            host.PutFrame(1, new IVector3D(1, 2), SampleTypeEnum.k3Qk, Words(0x40FF, 0x7005));

            var output = host.Unit.Update(1.0);

            // Thirds of the way: power 0x50, 0x60; velocity +1, +3.
            Assert.Equal((new IVector3D(1, 4), SampleTypeEnum.k3Qk), (output.GridSize, output.SampleType));
            // Power and velocity are blended separately: per inserted beam, velocity steps by (5 -
            // (-1)) / 3 = 2 and power steps by (0x70 - 0x40) / 3 = 0x10.
            Assert.Equal(Words(0x40FF, 0x5001, 0x6003, 0x7005), output.ToArray().Take(8).ToArray());
        }

        [Fact]
        public void FlowCorrFilterPassesAFrameWithoutHistoryThrough()
        {
            var host = new HostDrive(Made.Unit<FlowCorrFilterImpl>(ProcessUnitNames.FlowCorrFilter.Name, new ImagePP()), ModeType.Flow2D);
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            Assert.True(host.Unit.Initialize());
            host.PutFrame(1, new IVector3D(2, 2), SampleTypeEnum.k3Qk, Words(100, 200, 300, 400));

            var output = host.Unit.Update(1.0);

            Assert.Equal(SampleTypeEnum.k3Qk, output.SampleType);
            // With no earlier frame to correlate against, the first frame keeps its sample type
            // and its bytes.
            Assert.Equal(Words(100, 200, 300, 400), output.ToArray().Take(8).ToArray());
        }

        [Fact]
        public void FlowCorrFilterHandsTheVmiLowPassSettingsToItsLowPassFilter()
        {
            var host = new HostDrive(Made.Unit<FlowCorrFilterImpl>(ProcessUnitNames.FlowCorrFilter.Name, new ImagePP()), ModeType.Flow2D);
            Assert.True(host.Unit.Initialize());

            Assert.Equal(ParamResult.OK, host.Unit.SetParam(host.Mode, RecordParams.VMIFilterType, "gaussian"));
            Assert.Equal(ParamResult.OK, host.Unit.SetParam(host.Mode, RecordParams.VMIFilterWidth, 5));

            host.Unit.GetParam(host.Mode, RecordParams.VMIFilterType, out var type);
            host.Unit.GetParam(host.Mode, RecordParams.VMIFilterMode, out var mode);
            host.Unit.GetParam(host.Mode, RecordParams.VMIFilterWidth, out var width);
            // The filter type comes back capitalized as Gaussian, the mode reads 1 although it was
            // never set, and the width keeps the 5 that was set.
            Assert.Equal(("Gaussian", 1, 5), ((string)type, (int)mode, (int)width));
        }

        [Fact]
        public void TwoDimensionalLowPassAveragesTheKernelInsideTheFrame()
        {
            var lowPass = new TwoDimensionalLowPassAlgorithm();
            lowPass.SetParam(RecordParams.VMIFilterSum, 1);
            lowPass.SetParam(RecordParams.VMIFilterMNG, 2.0);
            // One vector of three samples; a 1 x 3 boxcar, doubled.
            var input = System.Runtime.InteropServices.Marshal.AllocHGlobal(6);
            // The output holds three 8-byte doubles in 24 bytes; the input holds three 16-bit
            // words in 6 bytes.
            var output = System.Runtime.InteropServices.Marshal.AllocHGlobal(24);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(Words(30, 60, 90), 0, input, 6);
                lowPass.Process(input, output, new IVector3D(3, 1), 6);
                var result = new double[3];
                // Worked: (30 + 60) / 2 * 2 = 90 at the first edge, (30 + 60 + 90) / 3 * 2 = 120
                // in the middle, and (60 + 90) / 2 * 2 = 150 at the last edge.
                System.Runtime.InteropServices.Marshal.Copy(output, result, 0, 3);
                // The edges average only the two samples inside the frame.
                Assert.Equal(new[] { 90.0, 120.0, 150.0 }, result);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(input);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(output);
            }
        }
    }
}
