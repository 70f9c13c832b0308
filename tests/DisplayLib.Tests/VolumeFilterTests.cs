/*
 * Tests the units that stack 2D frames into volumes. Each test sets up one filter in a host, sets
 * mode parameters, feeds small frames with known bytes, and checks the volume's grid size and
 * plane order. HostDrive tests place frames with PutFrame and advance them with Update at rising
 * times, then read ProcessingOutput. ActivitorHost tests pass frames to Process, which in the
 * VolumeFilter tests returns the finished volumes. Several tests then switch run mode to
 * Acquisition, to Freeze after Flush, or to process, and expect the newest RawInput frame to hold
 * the volume.
 */
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.SmoothFilter;
using Xunit;

namespace DisplayLib.Tests
{
    public class VolumeFilterTests : NativeCallbackScope
    {
        [Fact]
        public void Free3DVolumeFilterStacksTheFramesOfASweepIntoPlanesAndHandsThemToAcquisition()
        {
            // HostDrive is the Update-driven host: the unit picks up frames placed with PutFrame
            // when Update is called with a time.
            var host = new HostDrive(Made.Unit<Free3DVolumeFilterImpl>(ProcessUnitNames.Free3DVolumeFilter.Name, new ImagePP()), ModeType.Tissue2D);
            // The frame count here comes from the frame rate and sweep time set below, not from a
            // slice count.
            host.Unit.SetLinkOptions(new System.Collections.Generic.List<ProcessUnitOptions> { ProcessUnitOptions.Adapt_VOL_FRAMES });
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Realtime);
            // A rate of 2 frames a second over a sweep time of 1 second gives the two planes that
            // the 2x2x2 grid check expects.
            host.Mode.SetParameter(RecordParams.FRAME_RATE, 2.0);
            host.Unit.SetParam(host.Mode, RecordParams.FREE3D_PROBEMOVETYPE, "Free3D.Sector");
            host.Unit.SetParam(host.Mode, RecordParams.FREE3D_3DTIMEINSECONDS, 1.0);
            // Each 2x2 grayscale frame is 4 bytes, so the stacked volume's first 8 bytes are both
            // frames laid end to end.
            host.PutFrame(0, new IVector3D(2, 2), SampleTypeEnum.GrayScale, new byte[] { 1, 2, 3, 4 });
            // Update times 0.0 and 1.0 span the one-second sweep, so the second Update completes
            // the volume.
            host.Unit.Update(0.0);
            host.PutFrame(1, new IVector3D(2, 2), SampleTypeEnum.GrayScale, new byte[] { 5, 6, 7, 8 });
            host.Unit.Update(1.0);

            // Last() takes the newest output frame, which the test expects to be the finished
            // volume.
            var volume = host.Mode.ProcessingOutput.Frames.Last();
            Assert.Equal(new IVector3D(2, 2, 2), volume.GridSize);
            // Free 3D (the link option) keeps the planes in the order of the sweep.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, volume.ToArray().Take(8).ToArray());
            // The bytes are copied before the run mode changes, so the check compares RawInput
            // with what realtime produced.
            var planes = volume.ToArray();
            // Switching to Acquisition is the step that is expected to put the stacked volume into
            // RawInput.
            host.Unit.SetRunMode(RunModeEnum.Acquisition);
            // TimeStamp.LastTime reads the newest RawInput frame, which must match the volume byte
            // for byte.
            Assert.Equal(planes, host.Mode.RawInput.GetFrame(TimeStamp.LastTime).ToArray());
        }

        [Fact]
        public void Free3DVolumeFilterNotFlushStacksTheLiveFramesAndHandsThemToAcquisition()
        {
            // Fed live: with Free3DVolumeNotFlush the unit starts only when linked for frame processing.
            var host = new ActivitorHost(Made.Unit<Free3DVolumeFilterImpl>(ProcessUnitNames.Free3DVolumeFilter.Name, new ImagePP()), ModeType.Tissue2D);
            // The options list repeats Adapt_VOL_FRAMES from the first test and adds
            // Free3DVolumeNotFlush.
            host.Unit.SetLinkOptions(new System.Collections.Generic.List<ProcessUnitOptions> { ProcessUnitOptions.Adapt_VOL_FRAMES, ProcessUnitOptions.Free3DVolumeNotFlush });
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Realtime);
            host.Mode.SetParameter(RecordParams.FRAME_RATE, 2.0);
            host.Unit.SetParam(host.Mode, RecordParams.FREE3D_PROBEMOVETYPE, "Free3D.Sector");
            host.Unit.SetParam(host.Mode, RecordParams.FREE3D_3DTIMEINSECONDS, 1.0);
            // Frames go straight to Process here, with no Update times, so the sweep is built only
            // from frames pushed in.
            host.Process(host.MakeFrame(0, new IVector3D(2, 2), 1, new byte[] { 1, 2, 3, 4 }));
            host.Process(host.MakeFrame(1, new IVector3D(2, 2), 1, new byte[] { 5, 6, 7, 8 }));

            // No output volume is checked before this switch; the test only checks what
            // Acquisition hands to RawInput.
            host.Unit.SetRunMode(RunModeEnum.Acquisition);

            // Only the first 8 bytes are compared: two 4-byte planes in sweep order.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, host.Mode.RawInput.GetFrame(TimeStamp.LastTime).ToArray().Take(8).ToArray());
        }

        [Fact]
        public void VolumeFilterBuildsAFourDVolumeFromTheSweepLocations()
        {
            // ActivitorHost returns what the unit makes from each Process call, so the test can
            // check when a volume comes out.
            var host = new ActivitorHost(Made.Unit<VolumeFilterImpl>(ProcessUnitNames.VolumeFilter.Name, new ImagePP()), ModeType.Tissue2D);
            host.Unit.SetRunMode(RunModeEnum.Normal);
            Assert.True(host.Unit.Initialize());
            var input = host.Mode.RawInput;
            // A total of 2 frames sets the sweep length: the first Process returns nothing and the
            // second returns one volume.
            input.SetParameter(RecordParams.VIS_TotalFrameCount, 2);
            // The probe geometry the speckle filters are set up with.
            input.SetParameter(RecordParams.CurvedLinearGeometry, false);
            foreach (var name in new[] { RecordParams.PitchLateralDirection, RecordParams.PitchAxialDirection,
                         RecordParams.RadiusCurvatureLateralDirection, RecordParams.RadiusCurvatureElevationalDirection })
                input.SetParameter(name, 0.001);
            var first = host.PutFrame(1, new IVector3D(2, 2), SampleTypeEnum.GrayScale, new byte[] { 1, 2, 3, 4 });
            // Volume locations are given as 1 and 2, so each frame has its own slice in the sweep.
            first.SetVolumeLocation(1);
            var second = host.PutFrame(2, new IVector3D(2, 2), SampleTypeEnum.GrayScale, new byte[] { 5, 6, 7, 8 });
            second.SetVolumeLocation(2);

            Assert.Empty(host.Process(first));
            // Assert.Single also checks that finishing the sweep gives exactly one volume.
            var volume = Assert.Single(host.Process(second));

            Assert.Equal(new IVector3D(2, 2, 2), volume.GridSize);
            // Without a positive sweep start position the planes run from the last frame back.
            Assert.Equal(new byte[] { 5, 6, 7, 8, 1, 2, 3, 4 }, volume.ToArray().Take(8).ToArray());
        }

        [Fact]
        public void VolumeFilterFillsEverySliceOfASweepThatFollowsAnInterruptedOne()
        {
            var host = new ActivitorHost(Made.Unit<VolumeFilterImpl>(ProcessUnitNames.VolumeFilter.Name, new ImagePP()), ModeType.Tissue2D);
            host.Unit.SetRunMode(RunModeEnum.Normal);
            Assert.True(host.Unit.Initialize());
            var input = host.Mode.RawInput;
            // Two frames per sweep, as in the test before, so only an unbroken pair of locations 1
            // and 2 should make a volume.
            input.SetParameter(RecordParams.VIS_TotalFrameCount, 2);
            input.SetParameter(RecordParams.CurvedLinearGeometry, false);
            foreach (var name in new[] { RecordParams.PitchLateralDirection, RecordParams.PitchAxialDirection,
                         RecordParams.RadiusCurvatureLateralDirection, RecordParams.RadiusCurvatureElevationalDirection })
                input.SetParameter(name, 0.001);
            // A sweep broken off after its first slice (location 0), then a whole one.
            var locations = new[] { 1, 0, 1, 2 };
            // SelectMany joins the outputs of all four Process calls, so the list holds every
            // volume made over the run.
            var volumes = Enumerable.Range(0, locations.Length).SelectMany(n =>
            {
                // Frame n+1 is filled with the byte n+1, so each plane in the volume shows which
                // frame it came from: frames 3 and 4 are the whole sweep.
                var frame = host.PutFrame(n + 1, new IVector3D(2, 2), SampleTypeEnum.GrayScale, Enumerable.Repeat((byte)(n + 1), 4).ToArray());
                frame.SetVolumeLocation(locations[n]);
                return host.Process(frame);
            }).ToList();

            // The second sweep's planes, from the last frame back.
            Assert.Equal(new byte[] { 4, 4, 4, 4, 3, 3, 3, 3 }, Assert.Single(volumes).ToArray().Take(8).ToArray());
        }

        [Fact]
        public void VolumeFilterStitchingSortsTheSlicesIntoVolumesByTheHeartPeriod()
        {
            var host = new ActivitorHost(Made.Unit<VolumeFilterImpl>(ProcessUnitNames.VolumeFilter.Name, new ImagePP()), ModeType.Tissue2D);
            host.Unit.SetRunMode(RunModeEnum.Normal);
            // Is3DStiched turns on the heart-period split checked below.
            host.Unit.SetLinkOptions(new[] { ProcessUnitOptions.Is3DStiched });
            Assert.True(host.Unit.Initialize());
            var input = host.Mode.RawInput;
            // Eight frames make one sweep, and the split runs over all of them.
            input.SetParameter(RecordParams.VIS_TotalFrameCount, 8);
            // The split reads the acquisition frame rate from FramesPerVolume.
            input.SetParameter(RecordParams.FramesPerVolume, 50.0);
            input.SetParameter(RecordParams.CurvedLinearGeometry, false);
            foreach (var name in new[] { RecordParams.PitchLateralDirection, RecordParams.PitchAxialDirection,
                         RecordParams.RadiusCurvatureLateralDirection, RecordParams.RadiusCurvatureElevationalDirection })
                input.SetParameter(name, 0.001);
            // The brightness beats every second frame.
            for (int n = 0; n < 8; n++)
            {
                // The first pixel alternates 10, 50, 10, 50 and the second stays at 9, so the
                // brightness repeats every 2 frames.
                var frame = host.PutFrame(n, new IVector3D(2, 1), SampleTypeEnum.GrayScale, new byte[] { (byte)(10 + 40 * (n % 2)), 9 });
                frame.SetVolumeLocation(n + 1);
                host.Process(frame);
            }

            // With a 2-frame period the slices fall into two phases: even frames (0, 2, 4, 6) come
            // first, then odd frames (1, 3, 5, 7).
            Assert.Equal(new[] { 0, 2, 4, 6, 1, 3, 5, 7 }, host.Mode.GetParameter<int[]>(RecordParams.STIC_Resorted_Index));
            // At 50 frames a second, a 2-frame beat is 25 beats a second, which is 1500 a minute.
            Assert.Equal(1500, host.Mode.GetParameter<int>(RecordParams.STIC_Current_Heart_Rate));
            // One beat of 2 frames at 50 frames a second lasts 2 / 50 = 0.04 seconds; the 9 is the
            // number of decimal places compared.
            Assert.Equal(0.04, host.Mode.GetParameter<double>(RecordParams.STIC_Captured_Time), 9);
        }

        [Fact]
        public void FlowFree3DVolumeFilterStacksTheFlowFramesOfASweepAndHandsThemOnWhenFrozen()
        {
            var host = new HostDrive(Made.Unit<FlowFree3DVolumeFilterImpl>(ProcessUnitNames.FlowFree3DVolumeFilter.Name, new ImagePP()), ModeType.Flow2D);
            // Color flow mode and an input rate of 2 frames a second are set on the mode before
            // the unit starts.
            host.Mode.SetParameter(RecordParams.FlowImagingMode, (int)FImModesEnum.ColorFlow);
            host.Mode.SetParameter(RecordParams.InputFrameRate, 2.0);
            host.Unit.SetRunMode(RunModeEnum.FreeRun);
            Assert.True(host.Unit.Initialize());
            // A Flow3DEsctimate of 1.0 with the 2.0 input rate gives the two planes expected
            // below.
            host.Unit.SetParam(host.Mode, RecordParams.Flow3DEsctimate, 1.0);
            // A 1x2 Rgb32 frame is 2 pixels of 4 bytes, so each plane is 8 bytes and the two
            // planes fill 16.
            host.PutFrame(0, new IVector3D(1, 2), SampleTypeEnum.Rgb32, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            host.Unit.Update(0.0);
            host.PutFrame(1, new IVector3D(1, 2), SampleTypeEnum.Rgb32, new byte[] { 9, 10, 11, 12, 13, 14, 15, 16 });
            host.Unit.Update(1.0);

            // One second at two frames a second: two planes, in the order of the sweep.
            var volume = host.Mode.ProcessingOutput.Frames.Last();
            Assert.Equal(new IVector3D(1, 2, 2), volume.GridSize);
            Assert.Equal(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), volume.ToArray().Take(16).ToArray());
            // Flush is sent before Freeze; only after both does the test expect the stacked flow
            // volume in RawInput.
            host.Unit.SetScannerCtrl(Alsaren.DataManager.UpdateIdEnum.Flush);
            host.Unit.SetRunMode(RunModeEnum.Freeze);
            Assert.Equal(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), host.Mode.RawInput.GetFrame(TimeStamp.LastTime).ToArray().Take(16).ToArray());
        }

        [Fact]
        public void FlowV3DVolumeFilterPlacesFramesByTheirSweepLocationAndHandsTheVolumeOnInProcessMode()
        {
            var host = new HostDrive(Made.Unit<FlowV3DVolumeFilterImpl>(ProcessUnitNames.FlowV3DVolumeFilter.Name, new ImagePP()), ModeType.Flow2D);
            host.Mode.SetParameter(RecordParams.FImMode, (int)FImModesEnum.ColorFlow);
            // OutputVolumeFrames is read from RawInput and sets the sweep at 2 frames, so the
            // volume has depth 2.
            host.Mode.RawInput.SetParameter(RecordParams.OutputVolumeFrames, 2);
            host.Unit.SetRunMode(RunModeEnum.Realtime);
            Assert.True(host.Unit.Initialize());
            // A 2x1 interleaved 16-bit frame is 4 bytes, and SetVolumeLocation is chained onto the
            // frame PutFrame returns.
            host.PutFrame(1, new IVector3D(2, 1), SampleTypeEnum.Interleaved_UInt16, new byte[] { 1, 2, 3, 4 }).SetVolumeLocation(1);
            host.Unit.Update(1.0);
            host.PutFrame(2, new IVector3D(2, 1), SampleTypeEnum.Interleaved_UInt16, new byte[] { 5, 6, 7, 8 }).SetVolumeLocation(2);
            host.Unit.Update(2.0);

            // The output may hold more than the volume, so the frame with depth 2 is picked, and
            // Single expects only one such frame.
            var volume = host.Mode.ProcessingOutput.Frames.Single(f => f.GridSize.Z == 2);
            // Without a positive sweep step the planes run from the last frame back.
            Assert.Equal(new byte[] { 5, 6, 7, 8, 1, 2, 3, 4 }, volume.ToArray().Take(8).ToArray());
            // The volume reaches RawInput when the unit is switched to the process run mode, in
            // the same reversed order.
            host.Unit.SetRunMode(RunModeEnum.process);
            Assert.Equal(new byte[] { 5, 6, 7, 8, 1, 2, 3, 4 }, host.Mode.RawInput.GetFrame(TimeStamp.LastTime).ToArray().Take(8).ToArray());
        }

        [Fact]
        public void FlowV3DVolumeFilterFillsEverySliceOfASweepThatFollowsAnInterruptedOne()
        {
            var host = new HostDrive(Made.Unit<FlowV3DVolumeFilterImpl>(ProcessUnitNames.FlowV3DVolumeFilter.Name, new ImagePP()), ModeType.Flow2D);
            host.Mode.SetParameter(RecordParams.FImMode, (int)FImModesEnum.ColorFlow);
            host.Mode.RawInput.SetParameter(RecordParams.OutputVolumeFrames, 2);
            host.Unit.SetRunMode(RunModeEnum.Realtime);
            Assert.True(host.Unit.Initialize());
            // A sweep broken off after its first slice (location 0), then a whole one.
            var locations = new[] { 1, 0, 1, 2 };
            // Each frame gets its own Update time n+1, so the four frames are taken up one per
            // step.
            for (int n = 0; n < locations.Length; n++)
            {
                host.PutFrame(n + 1, new IVector3D(2, 1), SampleTypeEnum.Interleaved_UInt16, Enumerable.Repeat((byte)(n + 1), 4).ToArray()).SetVolumeLocation(locations[n]);
                host.Unit.Update(n + 1.0);
            }

            var volume = host.Mode.ProcessingOutput.Frames.Single(f => f.GridSize.Z == 2);
            // Single means the broken first sweep gave no volume; the planes hold frame 4 then
            // frame 3.
            Assert.Equal(new byte[] { 4, 4, 4, 4, 3, 3, 3, 3 }, volume.ToArray().Take(8).ToArray());
        }
    }
}
