/*
 * Tests the display library's activitor units (elasto, SWEI, flow, Doppler spectrum, Doppler
 * audio, PWV and therapy) by giving them small hand-made frames and checking what they send back.
 * Most tests link a unit through an ActivitorHost, set mode parameters, call Initialize and then
 * hand frames to Process, which raises realtime processing with a CineFrameReady message and
 * returns the frame list the message holds afterwards. The Doppler audio tests use HostDrive
 * instead: they add raw frames and call Update at each frame's time. Each expected value is worked
 * out by hand from the input bytes or floats, and the arithmetic is traced in the comments below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.CustomEventArgs;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure.Collections;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.DopActivitor;
using Alsaren.ProcessUnits.DisplayLib.ElastoActivitor;
using Alsaren.ProcessUnits.DisplayLib.FlowActivitor;
using Alsaren.ProcessUnits.DisplayLib.PWVActivitor;
using Alsaren.ProcessUnits.DisplayLib.SWEI;
using Alsaren.ProcessUnits.DisplayLib.TherapyIActivitor;
using ProcessMgr;
using Xunit;

namespace DisplayLib.Tests
{
    public class ActivitorTests : NativeCallbackScope
    {
        [Fact]
        public void ElastoActivitorGivesTheStrainOfEachFramePair()
        {
            var host = new ActivitorHost(Made.Unit<ElastoActivitorImpl>(ProcessUnitNames.ElastoActivitor.Name, new ImagePP()), ModeType.BMode);
            // SamplesPerLine matches the grid width of 4. The 12 bytes of each frame are therefore
            // 3 vectors of 4 one-byte samples.
            host.Mode.SetParameter(RecordParams.SamplesPerLine, 4);
            Assert.True(host.Unit.Initialize());
            // The elasto unit answers OK for its own gain parameter, where other units in this
            // class answer Succeed or SetSuccess.
            Assert.Equal(ParamResult.OK, host.Unit.SetParam(host.Mode, RecordParams.CompoundLiveGainRange, 60));
            var pre = new byte[] { 10, 20, 30, 40, 0, 0, 0, 0, 200, 0, 5, 9 };
            var post = new byte[] { 12, 10, 30, 47, 0, 1, 2, 3, 0, 200, 5, 1 };

            // A pair of frames gives exactly one output, stamped with the later frame's time
            // (checked below).
            var output = host.Process(host.MakeFrame(1, new IVector3D(4, 3), 1, pre),
                host.MakeFrame(2, new IVector3D(4, 3), 1, post)).Single();

            // The strain is the per-byte absolute difference, held to 127. For example, 10 and 12
            // give 2, and 200 against 0 gives 200, which is held to 127.
            var strain = pre.Zip(post, (a, b) => (byte)Math.Min(127, Math.Abs(b - a))).ToArray();
            Assert.Equal(SampleTypeEnum.KomputerfestPostAdaptiveWeighted, output.SampleType);
            Assert.Equal(new TimeStamp(2), output.FrameTime);
            Assert.Equal(strain, output.ToArray().Take(12).ToArray());
            // The mean strain comes back through the mode's BasebandAngleBetweenFrames parameter.
            // Here it is (2+10+0+7+0+1+2+3+127+127+0+8)/12 = 287/12 ≈ 23.92, compared to 4 decimal
            // places.
            Assert.Equal((float)strain.Average(b => b), host.Mode.GetParameter<float>(RecordParams.BasebandAngleBetweenFrames), 4);
        }

        [Fact]
        public void ElastoActivitorSumsEarlierResultsWhenFramesInterleave()
        {
            var imagePP = new ImagePP();
            // FrameInterleaveEI in the Elasto_Processing section turns on the summing of earlier
            // pair results that this test checks.
            imagePP.SetValue("Elasto_Processing", "FrameInterleaveEI", 1);
            var host = new ActivitorHost(Made.Unit<ElastoActivitorImpl>(ProcessUnitNames.ElastoActivitor.Name, imagePP), ModeType.BMode);
            host.Mode.SetParameter(RecordParams.SamplesPerLine, 2);
            Assert.True(host.Unit.Initialize());
            var grid = new IVector3D(2, 1);

            // This pair would add 9 to each sample and 9 to the mean if it were kept. The asserts
            // below show that Clear drops it.
            host.Process(host.MakeFrame(0, grid, 1, new byte[] { 9, 9 }), host.MakeFrame(0.5, grid, 1, new byte[] { 0, 0 }));
            // Cleared and set up again, as when the host switches modes: the earlier results are dropped.
            host.Unit.Clear();
            // After Clear the unit must be linked again before Initialize, just as ActivitorHost's
            // constructor links it.
            host.Link();
            Assert.True(host.Unit.Initialize());

            var outputs = host.Process(host.MakeFrame(1, grid, 1, new byte[] { 0, 0 }),
                host.MakeFrame(2, grid, 1, new byte[] { 100, 3 }), host.MakeFrame(3, grid, 1, new byte[] { 40, 3 }));

            // The second pair gives 60 and 0, plus the first pair's 100 and 3, capped at 127.
            Assert.Equal(new byte[] { 127, 3 }, outputs.Last().ToArray().Take(2).ToArray());
            // The first pair's mean is (100+3)/2 = 51.5 and the second's is (60+0)/2 = 30. The
            // parameter holds their sum, with nothing left from the cleared pair.
            Assert.Equal(51.5f + 30f, host.Mode.GetParameter<float>(RecordParams.BasebandAngleBetweenFrames), 4);
        }

        [Fact]
        public void ElastoActivitorNeedsLiveFramesAndMatchingPairs()
        {
            // The HostDrive host, named recorded here, does not give the unit the live mode of an
            // ActivitorHost, and Initialize fails.
            var recorded = new HostDrive(Made.Unit<ElastoActivitorImpl>(ProcessUnitNames.ElastoActivitor.Name, new ImagePP()), ModeType.BMode);
            Assert.False(recorded.Unit.Initialize());

            var host = new ActivitorHost(Made.Unit<ElastoActivitorImpl>(ProcessUnitNames.ElastoActivitor.Name, new ImagePP()), ModeType.BMode);
            host.Mode.SetParameter(RecordParams.SamplesPerLine, 2);
            Assert.True(host.Unit.Initialize());
            // FlowBaseline is not an elasto parameter, so the unit answers NotSupported.
            Assert.Equal(ParamResult.NotSupported, host.Unit.SetParam(host.Mode, RecordParams.FlowBaseline, 1));
            // The two frames' grids differ (2 x 1 against 2 x 2), so the pair yields no output.
            Assert.Empty(host.Process(host.MakeFrame(1, new IVector3D(2, 1), 1, new byte[2]),
                host.MakeFrame(2, new IVector3D(2, 2), 1, new byte[4])));
        }

        /// <summary>
        /// Packs each float into its four bytes in order, so two floats form one I/Q sample of 8
        /// bytes, the sample size these tests pass.
        /// </summary>
        private static byte[] IQ(params float[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        [Fact]
        public void SWEIActivitorMapsACombinedPushPairAndTellsOfIt()
        {
            var host = new ActivitorHost(Made.Unit<SWEIActivitor>(ProcessUnitNames.SWEIActivitor.Name, new ImagePP()), ModeType.BMode);
            // The push strategy and the number of displacement beams are set before Initialize, as
            // every test here sets its parameters.
            host.Mode.SetParameter(RecordParams.PushSetting, new PushSetting(PushStrategy.PWCD));
            host.Mode.SetParameter(RecordParams.SWEIDispBeams, 2);
            Assert.True(host.Unit.Initialize());
            Assert.Equal(ParamResult.Succeed, host.Unit.SetParam(host.Mode, RecordParams.SWE_PSWE_ENABLE, true));
            var raised = new List<UpdateIdEnum>();
            host.Mode.TriggerCallbackEvent += (s, m) => raised.Add(m.Description);
            var grid = new IVector3D(3, 2);
            // Six complex samples on a 3 x 2 grid: (3,4), (6,8), (0,1), (300,0), (0,0) and (5,12).
            // Their magnitudes are 5, 10, 1, 300, 0 and 13.
            var odd = host.MakeFrame(1, grid, 8, IQ(3, 4, 6, 8, 0, 1, 300, 0, 0, 0, 5, 12), DataIDs.IQOdd);
            var even = host.MakeFrame(2, grid, 8, IQ(1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1), DataIDs.IQEven);

            var output = host.Process(odd, even).Single();

            Assert.Equal(SampleTypeEnum.SWEIKalmanTV, output.SampleType);
            Assert.Equal(new IVector3D(3, 2), output.GridSize);
            // The expected bytes equal the odd frame's magnitudes, with 300 held to 255.
            Assert.Equal(new byte[] { 5, 10, 1, 255, 0, 13 }, output.ToArray().Take(6).ToArray());
            // The callback handler added above records each raised description, so this checks
            // that a SWE frame update was announced.
            Assert.Contains(UpdateIdEnum.SWEFrameUpdated, raised);
        }

        [Fact]
        public void SWEIActivitorDropsFramesThatDoNotCompleteTheirPush()
        {
            var host = new ActivitorHost(Made.Unit<SWEIActivitor>(ProcessUnitNames.SWEIActivitor.Name, new ImagePP()), ModeType.BMode);
            host.Mode.SetParameter(RecordParams.PushSetting, new PushSetting(PushStrategy.PWED));
            host.Mode.SetParameter(RecordParams.SWEIDispBeams, 1);
            Assert.True(host.Unit.Initialize());
            // For a parameter that is not its own, this unit answers NotFound, where the elasto
            // unit answers NotSupported.
            Assert.Equal(ParamResult.NotFound, host.Unit.SetParam(host.Mode, RecordParams.FlowBaseline, 1));
            var grid = new IVector3D(1, 1);

            // A single push needs odd, even, odd and combined parts; the even part is missing here.
            Assert.Empty(host.Process(host.MakeFrame(1, grid, 8, IQ(3, 4), DataIDs.IQOdd),
                host.MakeFrame(2, grid, 8, IQ(3, 4), DataIDs.IQOdd), host.MakeFrame(3, grid, 8, IQ(3, 4), DataIDs.IQCombined)));
        }

        [Fact]
        public void FlowActivitorGivesTheEnsemblePowerOfEachSample()
        {
            var host = new ActivitorHost(Made.Unit<FlowActivitorImpl>(ProcessUnitNames.FlowActivitor.Name, new ImagePP()), ModeType.Flow2D);
            // An ensemble of 2 splits each 6-sample vector into two runs of 3, so the output grid
            // is 3 x 2.
            host.Mode.SetParameter(RecordParams.Processing_SizeOfPacket, 2);
            Assert.True(host.Unit.Initialize());
            // The engine is handed the parameter, but it is not the unit's own.
            Assert.Equal(ParamResult.NotSupported, host.Unit.SetParam(host.Mode, RecordParams.FlowBaseline, 3));
            // Two vectors of an ensemble of two runs of three samples each.
            var iq = IQ(1, 0, 2, 0, 0, 3, 3, 0, 0, 0, 4, 0).Concat(IQ(Enumerable.Repeat(2f, 12).ToArray())).ToArray();

            // The first vector holds (1,0), (2,0), (0,3) and then (3,0), (0,0), (4,0). The second
            // vector holds (2,2) six times.
            var output = host.Process(host.MakeFrame(7, new IVector3D(6, 2), 8, iq)).Single();

            // Mean of |I|^2+|Q|^2 over the ensemble.
            Assert.Equal(SampleTypeEnum.Interleaved_UInt16, output.SampleType);
            Assert.Equal(new IVector3D(3, 2), output.GridSize);
            var power = Enumerable.Range(0, 6).Select(i => BitConverter.ToUInt16(output.ToArray(), 2 * i)).ToArray();
            // Position 0 gives (1+9)/2 = 5, position 1 gives (4+0)/2 = 2, and position 2 gives
            // (9+16)/2 = 12.5, stored as 12 in UInt16. Every position of the second vector gives
            // (8+8)/2 = 8.
            Assert.Equal(new ushort[] { 5, 2, 12, 8, 8, 8 }, power);
        }

        [Fact]
        public void FlowActivitorGivesNoFrameWhenTheEnsembleExceedsTheVector()
        {
            var host = new ActivitorHost(Made.Unit<FlowActivitorImpl>(ProcessUnitNames.FlowActivitor.Name, new ImagePP()), ModeType.Flow2D);
            host.Mode.SetParameter(RecordParams.Processing_SizeOfPacket, 4);
            Assert.True(host.Unit.Initialize());

            // The 24 bytes are 3 complex samples per vector, fewer than the ensemble of 4, so no
            // frame comes out.
            Assert.Empty(host.Process(host.MakeFrame(7, new IVector3D(3, 1), 8, new byte[24])));
        }

        private static byte[] IQ16(params short[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        [Fact]
        public void DopActivitorGivesOneCentredSpectrumLinePerTimeLine()
        {
            var host = new ActivitorHost(Made.Unit<PluseSpectrumProImpl>(ProcessUnitNames.DopActivitor.Name, new ImagePP()), ModeType.Doppler);
            // SampleMode, the vector count and the raw input's sample type are set before
            // Initialize. The unit is put into Live run mode only after it.
            host.Mode.SetParameter(RecordParams.SampleMode, "1");
            host.Mode.SetParameter(RecordParams.Dop_nVectors, 1);
            host.Mode.RawInput.SetParameter(RecordParams.RawDataSampleType, (int)SampleTypeEnum.IQ);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            Assert.Equal(ParamResult.OK, host.Unit.SetParam(host.Mode, RecordParams.ShowSourceIndex, 0));
            // Two time lines of three range samples, 16-bit I and Q.
            var iq = IQ16(1, 2, -3, 4, 0, 0, 10, 20, 30, -40, 250, 250);

            // A 3 x 2 grid with 4-byte samples gives two time lines, and each time line yields one
            // spectrum line.
            var lines = host.Process(host.MakeFrame(9, new IVector3D(3, 2), 4, iq));

            // The library's line holds |I|+|Q| per range sample; the halves of the 96 output
            // samples are swapped, so the line starts at sample 48.
            Assert.Equal(2, lines.Count);
            Assert.All(lines, l => Assert.Equal(SampleTypeEnum.FloatDataNCs, l.SampleType));
            byte[] Centred(params byte[] line) => new byte[48].Concat(line).Concat(new byte[48 - line.Length]).ToArray();
            Assert.Equal(Centred(3, 7, 0), lines[0].ToArray().Take(96).ToArray());
            // The second line is 10+20 = 30, 30+40 = 70 and 250+250 = 500, and 500 is held to 255.
            Assert.Equal(Centred(30, 70, 255), lines[1].ToArray().Take(96).ToArray());
        }

        [Fact]
        public void DopActivitorDropsAPartlyFilledSpectrumFrameAfterAJump()
        {
            var host = new ActivitorHost(Made.Unit<PluseSpectrumProImpl>(ProcessUnitNames.DopActivitor.Name, new ImagePP()), ModeType.Doppler);
            host.Mode.SetParameter(RecordParams.SampleMode, "1");
            // With two vectors per spectrum frame and a PRF of 1000 Hz, each line lasts 1 ms.
            host.Mode.SetParameter(RecordParams.Dop_nVectors, 2);
            host.Mode.SetParameter(RecordParams.PRF, 1000d);
            host.Mode.RawInput.SetParameter(RecordParams.RawDataSampleType, (int)SampleTypeEnum.IQ);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            var grid = new IVector3D(1, 1);

            // One line lasts 1 ms at 1000 Hz; the 999 ms gap before the second frame is a jump.
            var lines = host.Process(host.MakeFrame(1, grid, 4, IQ16(1, 1)), host.MakeFrame(2, grid, 4, IQ16(2, 2)),
                host.MakeFrame(2.001, grid, 4, IQ16(3, 3)));

            // Byte 48, the first line sample, is 2+2 = 4. The single frame therefore starts with
            // the frame at time 2, and the frame at time 1, left alone before the jump, is
            // dropped.
            Assert.Equal(4, lines.Single().ToArray()[48]);
        }

        [Fact]
        public void DopAudioPlayPlaysWithoutMakingFrames()
        {
            var host = new HostDrive(Made.Unit<DopAudioPlayImpl>(ProcessUnitNames.DopAudioPlay.Name, new ImagePP()), ModeType.DopplerAudio);
            host.Record.SetParameter(RecordParams.InstanceId, 6000);
            host.Mode.SetParameter(RecordParams.AudioDataFormat, "0");
            host.Mode.SetParameter(RecordParams.UdPriFrequency, 4000d);
            Assert.True(host.Unit.Initialize());
            // The audio unit answers SetSuccess when TF audio is switched on.
            Assert.Equal(ParamResult.SetSuccess, host.Unit.SetParam(host.Mode, RecordParams.EnableTFAudio, true));
            host.PutFrame(1, new IVector3D(4, 1), SampleTypeEnum.IQ, new byte[16]);
            host.PutFrame(1.001, new IVector3D(4, 1), SampleTypeEnum.IQ, new byte[16]);

            // Update returns null for each frame and puts nothing in ProcessingOutput. Audio
            // playing yields no frames.
            Assert.Null(host.Unit.Update(1.0));
            Assert.Null(host.Unit.Update(1.001));
            Assert.Equal(0, host.Mode.ProcessingOutput.Count);
            // Initialize leaves Dopamplifier at 20 on the mode.
            Assert.Equal(20, host.Mode.GetParameter<int>(RecordParams.Dopamplifier));
        }

        [Fact]
        public void DopAudioPlayStoresTheAudioOfTheRangeWithSilenceForAGap()
        {
            var host = new HostDrive(Made.Unit<DopAudioPlayImpl>(ProcessUnitNames.DopAudioPlay.Name, new ImagePP()), ModeType.DopplerAudio);
            host.Record.SetParameter(RecordParams.InstanceId, 6000);
            host.Mode.SetParameter(RecordParams.AudioDataFormat, "0");
            // 4 samples a frame at 16 Hz: a frame lasts 0.25 s, a gap over 0.625 s is a break.
            host.Mode.SetParameter(RecordParams.UdPriFrequency, 16d);
            Assert.True(host.Unit.Initialize());
            // Audio frames as the spectrum processor writes them: 4 complex floats, sample s of frame k is (10k + s, -s).
            var times = new[] { 0.25, 0.5, 0.75, 1.5 };
            for (int k = 0; k < times.Length; k++)
            {
                // IVector3D(4) with 8-byte samples holds four complex floats per frame.
                var frame = host.Mode.RawInput.GetFrameBuffer().AllocateFrame(new TimeStamp(times[k]), new IVector3D(4), 8, SampleTypeEnum.IPP_32f);
                frame.CopyFrom(Enumerable.Range(0, 4).SelectMany(s => new[] { 10f * k + s, -s }).SelectMany(BitConverter.GetBytes).ToArray());
                host.Mode.RawInput.Add(frame);
                // Each frame is added to the raw input before Update is called at its time.
                host.Unit.Update(times[k]);
            }
            // The temporary file is where the store request below makes the unit write its audio.
            var file = System.IO.Path.GetTempFileName();

            var store = new StoreDopplerAudioArgs { StartTime = 0.25, StopTime = 1.5, FilePath = file };
            // Storing happens inside SetParam, so the file can be read as soon as the call
            // returns.
            Assert.Equal(ParamResult.SetSuccess, host.Unit.SetParam(host.Mode, RecordParams.StoreDopplerAudio1, store));

            // The first frame only marks the start; frames 1 and 2 follow, then silence up to
            // (1.5 - 0.25) s x 16 Hz = 20 samples, then frame 3.
            var bytes = System.IO.File.ReadAllBytes(file);
            System.IO.File.Delete(file);
            var samples = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, 4 * i)).ToArray();
            float[] Frame(int k) => Enumerable.Range(0, 4).SelectMany(s => new[] { 10f * k + s, -s }).ToArray();
            // Frames 1 and 2 give 8 complex samples. Filling up to 20 samples adds 12 zero
            // samples, the 24 floats of new float[2 * 12], and then frame 3 follows.
            Assert.Equal(Frame(1).Concat(Frame(2)).Concat(new float[2 * 12]).Concat(Frame(3)), samples);
        }

        [Fact]
        public void DopAudioPlayInReplayPlaysTheFramesSinceTheLastOne()
        {
            var device = System.IO.Path.GetTempFileName();
            // PDA_AUDIO_DEVICE names the temporary file that stands for the audio device, and the
            // replayed samples are read back from it.
            setenv("PDA_AUDIO_DEVICE", device, 1);
            // PlayAudioReplay is true only while the host and unit are made, and is set back to
            // false right after.
            Alsaren.Infrastructure.ResourceManager.SetValue("DopplerAudio", "PlayAudioReplay", true);
            var host = new HostDrive(Made.Unit<DopAudioPlayImpl>(ProcessUnitNames.DopAudioPlay.Name, new ImagePP()), ModeType.DopplerAudio);
            Alsaren.Infrastructure.ResourceManager.SetValue("DopplerAudio", "PlayAudioReplay", false);
            host.Record.SetParameter(RecordParams.InstanceId, 6000);
            host.Mode.SetParameter(RecordParams.AudioDataFormat, "0");
            host.Mode.SetParameter(RecordParams.UdPriFrequency, 16d);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetParam(host.Mode, RecordParams.EnableTFAudio, true);
            host.Unit.SetRunMode(RunModeEnum.Replay);
            float[] Frame(int k) => Enumerable.Range(0, 4).SelectMany(s => new[] { 10f * k + s, -s }).ToArray();
            for (int k = 0; k < 3; k++)
            {
                // Three frames, at 0.25, 0.5 and 0.75 s, with the same sample layout as the store
                // test.
                var frame = host.Mode.RawInput.GetFrameBuffer().AllocateFrame(new TimeStamp(0.25 * (k + 1)), new IVector3D(4), 8, SampleTypeEnum.IPP_32f);
                frame.CopyFrom(Frame(k).SelectMany(BitConverter.GetBytes).ToArray());
                host.Mode.RawInput.Add(frame);
                host.Unit.Update(0.25 * (k + 1));
            }

            // The first frame has no frame before it; each later one plays what came since.
            var bytes = System.IO.File.ReadAllBytes(device);
            // The variable is emptied before the file is deleted, so later tests do not write to
            // it.
            setenv("PDA_AUDIO_DEVICE", "", 1);
            System.IO.File.Delete(device);
            Assert.Equal(Frame(1).Concat(Frame(2)), Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, 4 * i)));
        }

        /// <summary>
        /// Setting the variable goes through libc's setenv, so this test needs a libc to load.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void PWVActivitorGivesTheWallDepthsOfEachBeam()
        {
            var host = new ActivitorHost(Made.Unit<PWVActivitorImpl>(ProcessUnitNames.PWVActivitor.Name, new ImagePP()), ModeType.BMode);
            // The 4 samples of a beam span 10 to 30 mm. Samples lie 5 mm apart: 10, 15, 20 and 25.
            host.Mode.SetParameter(RecordParams.DepthStart, 10d);
            host.Mode.SetParameter(RecordParams.DepthEnd, 30d);
            Assert.True(host.Unit.Initialize());
            // PWV_GAIN is answered NotSupported by this unit.
            Assert.Equal(ParamResult.NotSupported, host.Unit.SetParam(host.Mode, RecordParams.PWV_GAIN, 2d));
            // Magnitudes 1 5 2 9 on beam 0 and 7 0 3 1 on beam 1, 5 mm apart from 10 mm.
            var iq = IQ(1, 0, 3, 4, 0, 2, 9, 0, 0, 7, 0, 0, 3, 0, 0, 1);

            var output = host.Process(host.MakeFrame(4, new IVector3D(4, 2), 8, iq)).Single();

            Assert.Equal(SampleTypeEnum.Float32bit, output.SampleType);
            Assert.Equal(new IVector3D(2, 2), output.GridSize);
            var walls = Enumerable.Range(0, 4).Select(i => BitConverter.ToSingle(output.ToArray(), 4 * i)).ToArray();
            // The depths are those of each beam's two largest magnitudes, shallower first. Beam 0
            // has 5 at 15 mm and 9 at 25 mm. Beam 1 has 7 at 10 mm and 3 at 20 mm.
            Assert.Equal(new[] { 15f, 25f, 10f, 20f }, walls);
        }

        [Fact]
        public void PWVActivitorGivesNoFrameForABeamTooShortForTwoWalls()
        {
            var host = new ActivitorHost(Made.Unit<PWVActivitorImpl>(ProcessUnitNames.PWVActivitor.Name, new ImagePP()), ModeType.BMode);
            Assert.True(host.Unit.Initialize());

            // A 1 x 2 grid gives each beam a single sample, so no frame comes out.
            Assert.Empty(host.Process(host.MakeFrame(4, new IVector3D(1, 2), 8, IQ(1, 0, 2, 0))));
        }

        [Fact]
        public void TherapyIActivitorReleasesLiveFramesAndRaisesItsRender()
        {
            var mode = new LiveModeRecord(ModeType.BMode);
            // This unit is made without an ImagePP and linked by hand through its options and
            // ModeRecord, not through ActivitorHost.
            IProcessUnit unit = Made.Unit<TherapyIActivitorImpl>(ProcessUnitNames.TherapyIActivitor.Name);
            // RealTimeOnly is the option this unit accepts; the next test shows that an empty list
            // throws.
            unit.SetLinkOptions(new List<ProcessUnitOptions> { ProcessUnitOptions.RealTimeOnly });
            unit.SetLinkParam(ProcessorCmdEnum.ModeRecord, mode);
            Assert.True(unit.Initialize());
            var raised = new List<DataManageMessage>();
            mode.TriggerCallbackEvent += (s, m) => raised.Add(m);
            var frames = new NotificationList<Frame>();
            frames.Add(mode.RawInput.CreateFrame(new TimeStamp(5), new IVector3D(2, 2), SampleTypeEnum.Byte));

            mode.RaiseRealtimeProcessing(new DataManageMessage(UpdateIdEnum.CineFrameReady, mode, frames));

            // The unit takes every frame out of the message's list and out of the raw input, so
            // nothing is handed on.
            Assert.Empty(frames);
            Assert.True(mode.RawInput.GetFrame(new TimeStamp(5)) == null);
            // Exactly one message is raised, TherapyIActivationRender with the value true.
            Assert.Equal(UpdateIdEnum.TherapyIActivationRender, raised.Single().Description);
            Assert.Equal(true, raised.Single().Value);
            Assert.Null(unit.Update(5.0));
        }

        [Fact]
        public void TherapyIActivitorIsRealtimeOnlyAndUnlinksWithoutGeometry()
        {
            IProcessUnit unit = Made.Unit<TherapyIActivitorImpl>(ProcessUnitNames.TherapyIActivitor.Name);
            // Options without RealTimeOnly throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => unit.SetLinkOptions(new List<ProcessUnitOptions>()));
            unit.SetLinkParam(ProcessorCmdEnum.ModeRecord, new LiveModeRecord(ModeType.BMode));
            unit.SetLinkParam(ProcessorCmdEnum.QueueerResultType, false);
            // A live mode record with nothing else set makes Initialize fail.
            Assert.False(unit.Initialize());
            unit.SetLinkParam(ProcessorCmdEnum.ModeRecord, new ModeRecord(ModeType.BMode));
            // A plain, non-live ModeRecord makes Initialize fail as well.
            Assert.False(unit.Initialize());
        }
    }
}
