using System;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.IQSampleInterpolation;
using Alsaren.ProcessUnits.DisplayLib.V2SFilter;
using Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter;
using Alsaren.ProcessUnits.DisplayLib.VFusionFilter;
using Xunit;

namespace DisplayLib.Tests
{
    public class CompoundingTests : NativeCallbackScope
    {
        private const int Beams = 16, Samples = 16;

        /// <summary>
        /// The native callback bridge reads from the first ImagePP registered in the process, so
        /// every unit here that registers a native handle shares one, with the speckle offset
        /// FoundationTests uses.
        /// </summary>
        private static readonly ImagePP Shared = SharedImagePP();

        /// <summary>Beam b of the input holds 10 * b + 20 on every sample.</summary>
        private static readonly byte[] BeamRamp =
            Enumerable.Range(0, Beams * Samples).Select(i => (byte)(10 * (i / Samples) + 20)).ToArray();

        [Fact]
        public void VfuTransformerCopiesTheCentreFrameOntoItself()
        {
            var host = LinearScan(Made.Unit<VFusionInterpFProcessorImpl>(ProcessUnitNames.VFUTransformerFilter.Name, new ImagePP()), (0, 0.0), (1, 0.3));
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
            var host = LinearScan(Made.Unit<VFusionInterpFProcessorImpl>(ProcessUnitNames.VFUTransformerFilter.Name, new ImagePP()), (0, 0.0), (1, Math.Atan(0.75)));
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
        public void VfuTransformerResamplesASteeredSectorFrameAlongItsTilt()
        {
            // A sector probe, apex at the origin (r = 0), beams 1/8 rad apart, depths 1 to 16 mm:
            // tilting by 5/16 rad turns every depth by -5/16 rad, so output beam b reads source
            // beam b - 2.5 at the same sample: beam 8 gives 70 + 10 * 8 / 16 = 75 (halfway to 80),
            // beam 15 gives 140 + 5 = 145, and beam 2 (-0.5) has no source.
            var host = LinearScan(Made.Unit<VFusionInterpFProcessorImpl>(ProcessUnitNames.VFUTransformerFilter.Name, new ImagePP()), (0, 0.0), (1, 0.3125));
            host.Record.SetParameter(RecordParams.System_ProductCode, "SectorTest");
            host.Mode.SetParameter(RecordParams.SpcTr_isLinearArray, false);
            host.Mode.SetParameter(RecordParams.InPlane_TransSp_StrategyOTVF, OTVFStrategy.None);
            host.Mode.SetParameter(RecordParams.SpcTr_startDepth, 1.0);
            host.Mode.SetParameter(RecordParams.SpcTr_endDepth, 16.0);
            foreach (var id in new[] { 0, 1 })
                host.Mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, Beams).Select(b => (b - 7.5) / 8).ToArray(), TimeStamp.FirstTime);
            Assert.True(host.Unit.Initialize());
            host.PutFrame(5, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, BeamRamp).DataId = 1;

            var output = host.Unit.Update(5.0).ToArray();

            Assert.Equal(75, output[8 * Samples + 8]);
            Assert.Equal(145, output[15 * Samples + 12]);
            Assert.Equal(0, output[2 * Samples + 8]);
        }

        [Fact]
        public void VFusionFilterCompoundsTheResampledSmoothedFramesOfOneSet()
        {
            var host = SteeredSet(Made.Unit<VFusionFilterImpl>(ProcessUnitNames.VFusionFilter.Name, Shared), RecordParams.Angle, RecordParams.ScanLineRatio, out _);
            host.Mode.SetParameter(RecordParams.LinearScan, true);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.NiddleEnhanceGain, 0.5));

            var output = host.Unit.Update(3.0);

            AssertResampledMean(output, 15, 23);
            Assert.Same(output, host.Mode.ProcessingOutput.GetFrame(new TimeStamp(3)));
        }

        [Fact]
        public void VFusionFilterKeepsTheSampleCountWhenTheOutputStartsAtTheInputDepth()
        {
            var host = SteeredSet(Made.Unit<VFusionFilterImpl>(ProcessUnitNames.VFusionFilter.Name, Shared), RecordParams.Angle, RecordParams.ScanLineRatio, out _);
            host.Mode.SetParameter(RecordParams.LinearScan, true);
            host.Mode.RawInput.SetParameter(RecordParams.DepthStart, 0.0);
            host.Mode.RawInput.SetParameter(RecordParams.DepthEnd, 15.0);
            host.Mode.RawInput.SetParameter(RecordParams.OutDepthStart, 0.0);
            Assert.True(host.Unit.Initialize());

            AssertResampledMean(host.Unit.Update(3.0), Samples, 23);
        }

        [Theory]
        [InlineData(RecordParams.NiddleEnhanceOn, RecordParams.NeedleEnhanceAngle, -11.4592)]
        [InlineData(RecordParams.IsNeedleDetectionV2On, RecordParams.NeedleEnhanceV2AngleIndex, 2)]
        public void VFusionFilterEnhancesTheNeedleFromTheFrameSteeredTowardsIt(RecordParams on, RecordParams towards, object value)
        {
            var host = SteeredSet(Made.Unit<VFusionFilterImpl>(ProcessUnitNames.VFusionFilter.Name, Shared), RecordParams.Angle, RecordParams.ScanLineRatio, out _);
            host.Mode.SetParameter(RecordParams.LinearScan, true);
            var coverage = new System.Collections.Generic.List<object>();
            host.Record.TriggerCallbackEvent += (sender, message) => { if (message.Description == Alsaren.DataManager.UpdateIdEnum.EnhanceCoverage) coverage.Add(message.Value); };
            Assert.True(host.Unit.Initialize());
            host.Unit.SetParam(host.Mode, on, true);
            host.Unit.SetParam(host.Mode, towards, value);
            host.Unit.SetParam(host.Mode, RecordParams.NiddleEnhanceGain, 0.5);

            var bytes = host.Unit.Update(3.0).ToArray();

            // Needle -0.2 rad (-11.46 degrees), or V2 angle index 2: the frame steered -0.2 rad.
            // Beam 8 at depth 4: mean 125 raised by 0.5 x (200 - 125); beam 0 there: 20 is below the mean 47.
            Assert.Equal(163, bytes[8 * 15 + 4]);
            Assert.Equal(47, bytes[0 * 15 + 4]);
            // V2 raises the share of samples it raised on the record.
            Assert.Equal(on == RecordParams.IsNeedleDetectionV2On ? 1 : 0, coverage.Count(c => (float)c > 0 && (float)c < 1));
        }

        [Fact]
        public void VFusionFilterInCineRestoresTheNeedleStateSavedLive()
        {
            var host = SteeredSet(Made.Unit<VFusionFilterImpl>(ProcessUnitNames.VFusionFilter.Name, Shared), RecordParams.Angle, RecordParams.ScanLineRatio, out _);
            host.Mode.SetParameter(RecordParams.LinearScan, true);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetParam(host.Mode, RecordParams.IsNeedleDetectionV2On, true);
            host.Unit.SetParam(host.Mode, RecordParams.NeedleEnhanceV2AngleIndex, 2);
            host.Unit.SetParam(host.Mode, RecordParams.NiddleEnhanceGain, 0.5);
            host.Unit.Update(3.0);

            host.Unit.SetParam(host.Mode, RecordParams.IsNeedleDetectionV2On, false);
            host.Unit.SetRunMode(RunModeEnum.Cine);
            host.Unit.SetScannerCtrl(Alsaren.DataManager.UpdateIdEnum.Flush);

            // The set at 2 s enhanced as V2 was saved live, not the plain mean 125 of V2 off.
            Assert.Equal(163, host.Unit.Update(2.0).ToArray()[8 * 15 + 4]);
        }

        [Fact]
        public void VFusionFilterInThreeDPassesItsLiveOutputOn()
        {
            var unit = Made.Unit<VFusionFilterImpl>(ProcessUnitNames.VFusionFilter.Name, Shared);
            var host = new ActivitorHost(unit, ModeType.BMode);
            var tilts = new[] { 0.0, 0.2, -0.2 };
            host.Mode.SetParameter(RecordParams.LinearScan, true);
            host.Mode.SetParameter(RecordParams.SmoothFilterLevel, 1);
            for (int id = 0; id < tilts.Length; id++)
            {
                host.Mode.GetTotalInputIds().Add(id);
                host.Mode.SetParameter(id, RecordParams.Angle, tilts[id], TimeStamp.FirstTime);
                host.Mode.SetParameter(id, RecordParams.ScanLineRatio, Enumerable.Repeat(1.0, Beams).ToArray(), TimeStamp.FirstTime);
                host.Mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, Beams).Select(b => (double)b).ToArray(), TimeStamp.FirstTime);
                host.Mode.SetParameter(id, RecordParams.ProbeOpeningDeg, tilts[id], TimeStamp.FirstTime);
            }
            foreach (var (name, value) in new (RecordParams, object)[] { (RecordParams.SpcTr_acutualImageWidth, 15.0), (RecordParams.SpcTr_lowFreqOrigoDS, 0.0),
                         (RecordParams.SpcTr_startDepth, 0.0), (RecordParams.SpcTr_endDepth, 15.0), (RecordParams.SpcTr_isLinearArray, true), (RecordParams.TranSp_isCvfBeamsForcedZero, false) })
                host.Mode.SetParameter(name, value);
            unit.SetLinkOptions(new System.Collections.Generic.List<ProcessUnitOptions> { ProcessUnitOptions.In3D });
            Assert.True(host.Unit.Initialize());

            // The sub-filters pass the live frames on; the set is complete with the third.
            var outputs = tilts.Select((_, id) =>
            {
                var frame = host.MakeFrame(id + 1, new IVector3D(Samples, Beams), 1, SteeredData(id), id);
                frame.SampleType = SampleTypeEnum.Byte;
                return host.Process(frame);
            }).ToList();

            Assert.Empty(outputs[0]);
            AssertResampledMean(Assert.Single(outputs[2]), 15, 23);
        }

        [Fact]
        public void VFusionFilterGivesNothingWhileAnAngleOfTheSetIsMissing()
        {
            var host = SteeredSet(Made.Unit<VFusionFilterImpl>(ProcessUnitNames.VFusionFilter.Name, Shared), RecordParams.Angle, RecordParams.ScanLineRatio, out var frames);
            Assert.True(host.Unit.Initialize());
            frames[1].Dispose();

            Assert.Null(host.Unit.Update(3.0));
        }

        [Fact]
        public void OldVFusionFilterCompoundsTheResampledSmoothedFramesOfOneSet()
        {
            var host = SteeredSet(Made.Unit<VFusionFilterImplOld>(ProcessUnitNames.VFusionFilter.Name, Shared, Made.OfDepthVersion(20010)), RecordParams.TVFBeamIndex, RecordParams.VFusionValidLines, out _);

            Assert.True(host.Unit.Initialize());

            AssertResampledMean(host.Unit.Update(3.0), 15, 23);
        }

        [Fact]
        public void V2SFilterReducesSpeckleOfTheFrameWithTheNativeFilter()
        {
            var host = SpeckleHost(Made.Unit<V2SFilterImpl>(ProcessUnitNames.V2SFilter.Name, Shared));
            Assert.True(host.Unit.Initialize());
            host.Unit.SetParam(host.Mode, RecordParams.VSpeckFilterLevel, "Medium");
            var data = Enumerable.Range(0, Beams * Samples).Select(i => (byte)(i % 240)).ToArray();
            host.PutFrame(4, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, data);

            var output = host.Unit.Update(4.0);

            // The speckle stand-in adds the offset read through the callback ("VSpeckle1", 7).
            Assert.Equal(data.Select(d => (byte)(d + 7)).ToArray(), output.ToArray());
            Assert.Same(output, host.Mode.ProcessingOutput.GetFrame(new TimeStamp(4)));
        }

        [Fact]
        public void V2SFilterTtaPresetSmoothsAcrossTheBeams()
        {
            var host = SpeckleHost(Made.Unit<V2SFilterImpl>(ProcessUnitNames.V2SFilter.Name, Shared));
            Assert.True(host.Unit.Initialize());
            host.Unit.SetParam(host.Mode, RecordParams.VSpeckFilterLevel, "TTA1");
            host.PutFrame(4, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, BeamRamp);

            var output = host.Unit.Update(4.0).ToArray();

            // Preset 1: the mean of the 3 x 3 square, cut at the edges; only the edge beams change.
            var expected = BeamRamp.ToArray();
            for (int s = 0; s < Samples; s++) { expected[s] = 25; expected[(Beams - 1) * Samples + s] = 165; }
            Assert.Equal(expected, output);
        }

        [Fact]
        public void V2SFilterRepeatsItsLastResultForAFrameRestoredFromCache()
        {
            var host = SpeckleHost(Made.Unit<V2SFilterImpl>(ProcessUnitNames.V2SFilter.Name, Shared));
            Assert.True(host.Unit.Initialize());
            host.Unit.SetParam(host.Mode, RecordParams.VSpeckFilterLevel, "Medium");
            host.PutFrame(4, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, BeamRamp);
            var first = host.Unit.Update(4.0).ToArray();
            var cached = host.PutFrame(5, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, new byte[Beams * Samples]);
            cached.CopiedFromCache = true;

            Assert.Equal(first, host.Unit.Update(5.0).ToArray());
        }

        [Fact]
        public void VFusionV2SFilterCopiesTheFrameWhileSpeckleReductionIsOff()
        {
            var host = SpeckleHost(Made.Unit<VFusionV2SFilterImpl>(ProcessUnitNames.VFusionV2SFilter.Name, Shared));
            Assert.True(host.Unit.Initialize());
            host.Unit.SetParam(host.Mode, RecordParams.VSpeckFilterLevel, "None");
            host.PutFrame(4, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, BeamRamp);

            var output = host.Unit.Update(4.0);

            Assert.Equal(BeamRamp, output.ToArray());
            Assert.Same(output, host.Mode.ProcessingOutput.GetFrame(new TimeStamp(4)));
        }

        [Fact]
        public void VFusionSmoothFilterSmoothsEachVectorInPlace()
        {
            var host = new HostDrive(Made.Unit<VFusionSmoothFilterImpl>(ProcessUnitNames.VFusionSmoothFilter.Name, new ImagePP()), ModeType.BMode);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.SmoothFilterLevel, 1));
            var data = Enumerable.Range(0, Beams * Samples).Select(i => (byte)(i % Samples * i % 7 * 30)).ToArray();
            var input = host.PutFrame(4, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, data);

            var output = host.Unit.Update(4.0);

            Assert.Same(input, output);
            var expected = data.Select((d, i) =>
            {
                int s = i % Samples, v = i - s;
                return (byte)((data[v + Math.Max(0, s - 1)] + 2 * d + data[v + Math.Min(Samples - 1, s + 1)] + 2) / 4);
            });
            Assert.Equal(expected, output.ToArray());
            Assert.Equal(1, output.ProcessLevel);
        }

        [Fact]
        public void OTVF1CompoundFilterCompoundsTheResampledSubFramesOfAVibratoFrame()
        {
            var host = PackedSet(Made.Unit<OTVF1CompoundFilterImpl>(ProcessUnitNames.OTVF1CompoundFilter.Name, Shared));
            host.Mode.SetParameter(RecordParams.OTVFContrastStrategy, OTVFStrategy.Vibrato);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.UseVFuSmartFocus, true));

            // Not smoothed: sample 0 of beam 5 is (0 + 20 + 20 + 1) / 3.
            AssertResampledMean(host.Unit.Update(3.0), 15, 13);
        }

        [Fact]
        public void OTVFCompoundFiltersStayOffForOtherStrategies()
        {
            Assert.False(PackedSet(Made.Unit<OTVF1CompoundFilterImpl>(ProcessUnitNames.OTVF1CompoundFilter.Name, Shared)).Unit.Initialize());
            Assert.False(PackedSet(Made.Unit<OTVF2CompoundFilter>(ProcessUnitNames.OTVF2CompoundFilter.Name, Shared)).Unit.Initialize());
        }

        [Fact]
        public void OTVF2CompoundFilterCompoundsTheSubFramesReprojectedAlongTheirOtvfTilt()
        {
            var host = PackedSet(Made.Unit<OTVF2CompoundFilter>(ProcessUnitNames.OTVF2CompoundFilter.Name, Shared));
            var mode = host.Mode;
            // AdvC, one OTVF slot per data id: the transformer keeps sub-frame i at OTVF tilt i, the
            // steered ones shifted by the first shift value; each shift value names a block of beam positions.
            var otvfTilts = new[] { 0.0, Math.Atan(0.5), -Math.Atan(0.5) };
            mode.SetParameter(RecordParams.InPlane_TransSp_StrategyOTVF, OTVFStrategy.OTVF2);
            mode.SetParameter(RecordParams.OTVFStrategy, OTVFStrategy.AdvC);
            mode.SetParameter(RecordParams.adaptiveVFusionOccurs, 1);
            mode.SetParameter(RecordParams.adaptiveVFusionOccurRecordFrequency, otvfTilts);
            mode.SetParameter(RecordParams.adaptiveVFusionOtvfRecordFrequency, new[] { 0.5, 0.0 });
            mode.SetParameter(RecordParams.InPlane_OTVF_ShiftOrTilt_Parameters, 2);
            mode.SetParameter(RecordParams.otvfTiltValues, otvfTilts);
            mode.SetParameter(RecordParams.otvfPhaseOffSet, new[] { 0.5 });
            for (int id = 0; id < otvfTilts.Length; id++)
                mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, 2 * Beams).Select(b => (double)(b % Beams)).ToArray(), TimeStamp.FirstTime);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.UseVFuSmartFocus, true));

            // tan 0.5: at depth 4 the beams of sub-frames 1 and 2 that reach beam 9 start at
            // 9 - 2 + 0.5 = 7.5 and 9 + 2 + 0.5 = 11.5, giving (8 * 20 + 8 * 200) / 16 = 110 and 200:
            // (120 + 110 + 200 + 1) / 3 = 143 (OTVF1: 173). Beam 0 has no source in sub-frame 1 (-1.5).
            // The output keeps (int)(16 * cos) = 14 samples. Depth 13 lies past both steered frames
            // (13 / cos / (15 / 16) = 15.5 samples of 16, outside the transformer's margin).
            var bytes = host.Unit.Update(3.0).ToArray();
            Assert.Equal(143, bytes[9 * 14 + 4]);
            Assert.Equal((120 + 0 + 20 + 1) / 3, bytes[0 * 14 + 4]);
            Assert.Equal((120 + 1) / 3, bytes[9 * 14 + 13]);
        }

        [Fact]
        public void IqSampleInterpolatorRaisesTheSampleCountBicubically()
        {
            var host = new HostDrive(Made.Unit<IQSampleInterpolationFilter>(ProcessUnitNames.IqSampleInterpolator.Name, new ImagePP()), ModeType.Doppler);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.Dop_SpectrumDrawMode, new[] { 2 }));
            // Two beams of four IQ samples; I rises by 100 per sample, Q is a constant -50.
            var iq = new short[] { 0, -50, 100, -50, 200, -50, 300, -50, 0, -50, 400, -50, 0, -50, 400, -50 };
            var data = iq.SelectMany(BitConverter.GetBytes).ToArray();
            host.PutFrame(4, new IVector3D(4, 2), SampleTypeEnum.IQ, data);

            var output = host.Unit.Update(4.0);

            Assert.Equal(new IVector3D(8, 2), output.GridSize);
            var result = Enumerable.Range(0, 32).Select(i => BitConverter.ToInt16(output.ToArray(), 2 * i)).ToArray();
            // Target i sits at source 3i/7; inside the ramp it stays straight (129 at 9/7), next to
            // the ends the repeated end sample bends it (36, not 43, at 3/7).
            Assert.Equal(new short[] { 0, 36, 85, 129, 171, 215, 264, 300 }, result.Take(16).Where((_, i) => i % 2 == 0));
            Assert.All(result.Take(16).Where((_, i) => i % 2 == 1), q => Assert.Equal(-50, q));
            Assert.Equal(new short[] { 0, 400 }, new[] { result[16], result[30] });
        }

        /// <summary>
        /// A mode with the geometry the speckle stage reads: parallel steering, 0.1 mm sample and
        /// 0.3 mm beam increments.
        /// </summary>
        private static HostDrive SpeckleHost(IProcessUnit unit)
        {
            var host = new HostDrive(unit, ModeType.BMode);
            host.Mode.RawInput.SetParameter(RecordParams.SteeringDirectionIsParallel, true);
            host.Mode.RawInput.SetParameter(RecordParams.SpatialSampleIncrement, 0.0003);
            host.Mode.RawInput.SetParameter(RecordParams.SpatialSampleIncrement2, 0.0001);
            host.Mode.RawInput.SetParameter(RecordParams.BeamToSteeringAngle, 0.0);
            host.Mode.RawInput.SetParameter(RecordParams.StartSampleOffset, 0.0);
            return host;
        }

        /// <summary>
        /// One input frame at time 3 holding the three steered frames of SteeredData (ids 0, 1, 2
        /// at tilts 0, 0.2, -0.2 of the linear scan) back to back, every beam valid over its whole
        /// length. The host allocates such a
        /// frame for its grid times the number of sub-frames.
        /// </summary>
        private static HostDrive PackedSet(IProcessUnit unit)
        {
            var tilts = new[] { 0.0, 0.2, -0.2 };
            var host = LinearScan(unit, tilts.Select((t, id) => (id, t)).ToArray());
            for (int id = 0; id < tilts.Length; id++)
            {
                host.Mode.SetParameter(id, RecordParams.VFUTiltAngle, tilts[id], TimeStamp.FirstTime);
                host.Mode.SetParameter(id, RecordParams.OTVF_ValidLengths, Enumerable.Repeat(1.0, Beams).ToArray(), TimeStamp.FirstTime);
                host.Mode.SetParameter(id, RecordParams.SampleAngles, Enumerable.Repeat(tilts[id], Beams).ToArray(), TimeStamp.FirstTime);
            }
            var input = Enumerable.Range(0, tilts.Length).SelectMany(SteeredData).ToArray();
            var frame = host.PutFrame(3, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, Array.Empty<byte>());
            var buffer = new Alsaren.DataManager.Utilities.NativeArray(input.Length);
            typeof(Frame).GetField("_data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(frame, buffer);
            frame.CopyFrom(input);
            return host;
        }

        private static ImagePP SharedImagePP()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("VSpeckle1", "OutputOffset", 7);
            return imagePP;
        }

        /// <summary>
        /// Three steered frames of SteeredData on the linear scan (data ids 0, 1, 2 at tilts 0,
        /// 0.2, -0.2) at times 1, 2 and 3, every beam valid over its whole length, smoothed once
        /// along each vector.
        /// </summary>
        private static HostDrive SteeredSet(IProcessUnit unit, RecordParams angle, RecordParams validLength, out Frame[] frames)
        {
            var tilts = new[] { 0.0, 0.2, -0.2 };
            var host = LinearScan(unit, tilts.Select((t, id) => (id, t)).ToArray());
            host.Mode.SetParameter(RecordParams.SmoothFilterLevel, 1);
            frames = new Frame[tilts.Length];
            for (int id = 0; id < tilts.Length; id++)
            {
                host.Mode.SetParameter(id, angle, tilts[id], TimeStamp.FirstTime);
                host.Mode.SetParameter(id, validLength, Enumerable.Repeat(1.0, Beams).ToArray(), TimeStamp.FirstTime);
                frames[id] = host.PutFrame(id + 1, new IVector3D(Samples, Beams), SampleTypeEnum.Byte, SteeredData(id));
                frames[id].DataId = id;
            }
            return host;
        }

        /// <summary>The centre frame (id 0) holds 0 on sample 0 and 120 below; the steered frames 20 on beams 0 to 7 and 200 on beams 8 to 15.</summary>
        private static byte[] SteeredData(int id)
        {
            return Enumerable.Range(0, Beams * Samples)
                .Select(i => (byte)(id == 0 ? (i % Samples == 0 ? 0 : 120) : (i / Samples < 8 ? 20 : 200))).ToArray();
        }

        /// <summary>
        /// The output is width samples wide and holds the rounded mean of the resampled frames of
        /// SteeredData, one byte per sample as the compounding stand-in writes it. At depth 4 (tan 0.2 = 0.2027) the beams steered by
        /// +0.2 and -0.2 that pass beam 8 start at 7.19 and 8.81: bilinear in 1/16 steps
        /// (13 * 20 + 3 * 200) / 16 = 54 and 200, so (120 + 54 + 200 + 1) / 3 = 125 where the
        /// plain mean is 173. At beam 0 the +0.2 frame has no source (0), the -0.2 one gives
        /// beam 1 on the margin (20): 47. Sample 0 of the centre smoothed is (0 + 0 + 120 + 2) / 4
        /// = 30, so beam 5 there holds (30 + 20 + 20 + 1) / 3 = 23 when smoothed.
        /// </summary>
        private static void AssertResampledMean(Frame output, int width, int beam5Sample0)
        {
            Assert.NotNull(output);
            Assert.Equal(new IVector3D(width, Beams), output.GridSize);
            var bytes = output.ToArray();
            Assert.Equal(125, bytes[8 * width + 4]);
            Assert.Equal(47, bytes[0 * width + 4]);
            Assert.Equal(beam5Sample0, bytes[5 * width + 0]);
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
                mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, Beams).Select(b => (double)b).ToArray(), TimeStamp.FirstTime);
                mode.SetParameter(id, RecordParams.ProbeOpeningDeg, tilt, TimeStamp.FirstTime);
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
