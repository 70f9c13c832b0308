using System.Linq;
using Alsaren.DataManager.Base;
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
    public class FlowFilterTests : NativeCallbackScope
    {
        [Fact]
        public void Flow3DCorrFilterCopiesTheInputAsFlow3DRGB()
        {
            var host = new HostDrive(Made.Unit<Flow3DCorrFilterImpl>(ProcessUnitNames.Flow3DCorrFilter.Name, new ImagePP()), ModeType.Flow3D);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ParamResult.NotSupported, host.Unit.SetParam(host.Mode, RecordParams.FlowBaseline, 3));
            var data = Enumerable.Range(0, 4 * 2 * 3).Select(i => (byte)(i * 5)).ToArray();
            host.PutFrame(10, new IVector3D(4, 2), SampleTypeEnum.Flow3DRGB, data);

            var output = host.Unit.Update(10.0);

            Assert.NotNull(output);
            Assert.Equal(SampleTypeEnum.Flow3DRGB, output.SampleType);
            Assert.Equal(data, output.ToArray().Take(data.Length).ToArray());
            Assert.Same(output, host.Mode.ProcessingOutput.GetFrame(new TimeStamp(10)));
        }

        [Fact]
        public void FlowCorrFilterTimeFiltersEachFrameAfterTheFirst()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("ImageMapLib", "TfaFlowAlgorithmName", "Radiology");
            var host = new HostDrive(Made.Unit<FlowCorrFilterImpl>(ProcessUnitNames.FlowCorrFilter.Name, imagePP), ModeType.Flow2D);
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            Assert.True(host.Unit.Initialize());
            var frames = new[] { new byte[] { 1, 0, 2, 0, 3, 0, 4, 0 }, new byte[] { 9, 0, 8, 1, 7, 0, 6, 2 }, new byte[] { 5, 5, 5, 5, 0, 0, 1, 1 } };

            var outputs = frames.Select((data, i) =>
            {
                host.PutFrame(i + 1, new IVector3D(2, 2), SampleTypeEnum.k3Qk, data);
                return host.Unit.Update(i + 1.0).ToArray();
            }).ToList();

            // The first frame is copied; the later ones go through the time filter with the flow
            // persistence table, whose fixed new weight 256 of 256 keeps the new frame.
            Assert.Equal(frames, outputs);
        }

        [Theory]
        [InlineData(false, 0x20u, 0x40u)]
        [InlineData(true, 0x20u, 0x40u)]
        // The raw cine keeps its powers, so review rebuilds the live result:
        // (0x60 + (0x60 + 0x20) / 2) / 2 = 0x50.
        [InlineData(true, 0x60u, 0x50u)]
        public void FlowCorrFilterVmiFiltersThePowerBitsOfThirtyTwoBitSamples(bool review, uint second, uint expected)
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("ImageMapLib", "TfaFlowAlgorithmName", "Radiology");
            var host = new HostDrive(Made.Unit<FlowCorrFilterImpl>(ProcessUnitNames.FlowCorrFilter.Name, imagePP), ModeType.Flow2D);
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            Assert.True(host.Unit.Initialize());
            // Weight 1, a low pass one sample wide: the power less half its rise since the last output.
            foreach (var (name, value) in new (RecordParams, object)[] { (RecordParams.VMIOn, true), (RecordParams.VMICoef1, 0.0),
                         (RecordParams.VMIScalingFactor, 0.5), (RecordParams.VMIGloTh, -1.0), (RecordParams.VMILocTh, -1.0),
                         (RecordParams.VMIFilterWidth, 1), (RecordParams.VMIFilterSum, 1) })
                host.Unit.SetParam(host.Mode, name, value);
            // In review (run mode Process) each update rebuilds the VMI history from the raw cine.
            if (review)
                host.Unit.SetRunMode(RunModeEnum.Process);
            // Two samples a vector, the power in bits 12..19 (0x20, the second, then 0x60 and 0x41), other bits kept.
            var powers = new[] { new uint[] { 0x20, 0x20, 0x20, 0x20 }, new uint[] { second, second, second, second }, new uint[] { 0x60, 0x41, 0x60, 0x41 } };
            byte[] output = null;
            for (int i = 0; i < powers.Length; i++)
            {
                var data = powers[i].SelectMany(p => System.BitConverter.GetBytes(0xA0300ABCu | p << 12)).ToArray();
                host.PutFrame(i + 1, new IVector3D(2, 2), SampleTypeEnum.Rgb32, data);
                output = host.Unit.Update(i + 1.0).ToArray();
            }

            // The 2-byte output keeps the first 32-bit sample of each vector: after 0x20 twice,
            // (0x60 + 0x20) / 2 = 0x40.
            var sample = System.BitConverter.GetBytes(0xA0300ABCu | expected << 12);
            Assert.Equal(sample.Concat(sample).ToArray(), output.Take(8).ToArray());
        }

        [Fact]
        public void FlowCorrFilterLinkedForFlow3DCopiesEachVolume()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("ImageMapLib", "TfaFlowAlgorithmName", "Radiology");
            var host = new HostDrive(Made.Unit<FlowCorrFilterImpl>(ProcessUnitNames.FlowCorrFilter.Name, imagePP), ModeType.Flow2D);
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            host.Unit.SetLinkOptions(new System.Collections.Generic.List<ProcessUnitOptions> { ProcessUnitOptions.Flow3D });
            Assert.True(host.Unit.Initialize());
            for (int i = 1; i <= 2; i++)
            {
                // Two 16-bit samples a vector, four vectors; each volume taken as a first frame.
                var data = Enumerable.Range(0, 16).Select(b => (byte)(40 * i + b)).ToArray();
                host.PutFrame(i, new IVector3D(2, 4), SampleTypeEnum.k3Qk, data);
                var output = host.Unit.Update(i);
                Assert.Equal(SampleTypeEnum.k3DFrame, output.SampleType);
                Assert.Equal(data, output.ToArray());
            }
        }

        [Fact]
        public void FilterAnswersOnlyForItsOwnRecordsAndOnlyOnceInitialized()
        {
            var host = new HostDrive(Made.Unit<Flow3DCorrFilterImpl>(ProcessUnitNames.Flow3DCorrFilter.Name, new ImagePP()), ModeType.Flow3D);
            Assert.Equal(ParamResult.NotInited, host.Unit.SetParam(host.Mode, RecordParams.FlowBaseline, 3));
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ParamResult.NotMine, host.Unit.SetParam(new DataModelBase(), RecordParams.FlowBaseline, 3));
            Assert.Null(host.Unit.Update(10.0));
        }
    }
}
