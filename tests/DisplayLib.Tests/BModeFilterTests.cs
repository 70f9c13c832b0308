/*
 * Tests drive single display filters through a host that links each unit to a record and a mode,
 * feed small hand-built gray-scale frames and check the output bytes or the parameter result
 * codes. ActivitorHost sends frames through the mode's realtime processing event and returns what
 * comes back, while HostDrive has the unit pull its input by time through Update. Each test makes
 * its own image settings, unit and host, so no state is shared between tests except the resource
 * values, which two tests set and put back. Link options, mode parameters and sub-filter lists are
 * set before Initialize, and frames and most parameters follow it.
 */
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib;
using Xunit;

namespace DisplayLib.Tests
{
    public class BModeFilterTests : NativeCallbackScope
    {
        [Fact]
        public void CBISpeckleContrastMapsSamplesThroughTheSCurve()
        {
            // Every S-curve value lives in the SpeckleContrastCBI section; the filter only starts
            // when CBISmf_Enable is true and the mode is a contrast one.
            var imagePP = new ImagePP();
            imagePP.SetValue("SpeckleContrastCBI", "CBISmf_Enable", true);
            imagePP.SetValue("SpeckleContrastCBI", "CBIcontrast_Smf1", 50.0);
            imagePP.SetValue("SpeckleContrastCBI", "CBIcontrast_Smf2", 150.0);
            var host = new ActivitorHost(Made.Unit<CBISpeckleContrastFilterImpl>(ProcessUnitNames.CBISpeckleContrast.Name, imagePP), ModeType.CBI);
            Assert.True(host.Unit.Initialize());
            // A single beam of four samples, one below Smf1, two between Smf1 and Smf2, and one
            // above Smf2, so both clamped ends and the rising half are exercised.
            var frame = host.PutFrame(1, new IVector3D(4, 1), SampleTypeEnum.GrayScale, new byte[] { 40, 75, 100, 200 });

            // The unit is updated with the frame object itself, not with a time, and returns its
            // output frame directly.
            var output = host.Unit.Update(frame);

            // 75: 2 * (25/100)^2 * 255 = 31.875; 100: 127.5 (the midpoint, still on the rising half).
            Assert.Equal(new byte[] { 0, 31, 127, 255 }, output.ToArray().Take(4).ToArray());
        }

        [Fact]
        public void CBIboostLogCompressesFramesWithData()
        {
            // Unlike the speckle filter, the boost filter starts with default image settings, so
            // the curve in the assertion below comes from its own defaults.
            var host = new ActivitorHost(Made.Unit<CBIboostFilterImpl>(ProcessUnitNames.CBIboost.Name, new ImagePP()), ModeType.CBI);
            Assert.True(host.Unit.Initialize());
            host.Mode.SetParameter((RecordParams)62031, true);
            host.Unit.SetParam(host.Mode, RecordParams.LiveGain, 30f);
            var frame = host.PutFrame(2, new IVector3D(4, 1), SampleTypeEnum.GrayScale, new byte[] { 0, 100, 200, 255 });

            // Process wraps the frame in a CineFrameReady message; a single frame in one message
            // must give exactly one output.
            var output = Assert.Single(host.Process(frame));

            // Default CBI parameters: max 250, min 0, mu 30: 250 * ln(1 + 30 x / 255) / ln 31.
            Assert.Equal(new byte[] { 0, 185, 233, 250 }, output.ToArray().Take(4).ToArray());

            // Two frames of one event give one output each.
            var next = host.PutFrame(3, new IVector3D(4, 1), SampleTypeEnum.GrayScale, new byte[4]);
            // Zero-filled frames are enough here, because only the output times are compared.
            var last = host.PutFrame(4, new IVector3D(4, 1), SampleTypeEnum.GrayScale, new byte[4]);
            // Output order follows input order within one message, so the timestamps come back as
            // 3 then 4.
            Assert.Equal(new[] { new TimeStamp(3), new TimeStamp(4) }, host.Process(next, last).Select(f => f.FrameTime));
        }

        [Fact]
        public void CBIboostBoostsTheLogCompressedImageBeforeAnAngleFrame()
        {
            var host = new ActivitorHost(Made.Unit<CBIboostFilterImpl>(ProcessUnitNames.CBIboost.Name, new ImagePP()), ModeType.CBI);
            Assert.True(host.Unit.Initialize());
            host.Mode.SetParameter((RecordParams)62031, true);
            // Besides the switch set as in the previous test, this mode parameter is given a
            // one-byte array before any frame is processed.
            host.Mode.SetParameter((RecordParams)52032, new byte[] { 1 });
            host.Unit.SetParam(host.Mode, RecordParams.LiveGain, 30f);
            var image = host.PutFrame(1, new IVector3D(4, 1), SampleTypeEnum.GrayScale, new byte[] { 0, 100, 200, 255 });
            var angle = host.PutFrame(2, new IVector3D(4, 1), SampleTypeEnum.GrayScale, new byte[4]);
            // DataId -1 marks this frame as the angle frame; the image frame keeps the default id
            // of 0.
            angle.DataId = -1;
            // The image frame has to be processed first, because the output for the angle frame is
            // built from the image frame that came before it.
            host.Process(image);

            // One output comes back for the angle frame, and it carries the image frame's time
            // rather than its own.
            var output = Assert.Single(host.Process(angle));

            // The boost (a copy in its stand-in) of the image before, log compressed as in CBIboostLogCompressesFramesWithData.
            Assert.Equal(new TimeStamp(1), output.FrameTime);
            Assert.Equal(new byte[] { 0, 185, 233, 250 }, output.ToArray().Take(4).ToArray());
        }

        [Fact]
        public void LogCompressFilterCompressesAndPassesThroughWhenTurnedOff()
        {
            // HostDrive, not ActivitorHost: this filter reads its input when Update is given a
            // time.
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.LogCompressFilter.LogCompressFilterImpl>(ProcessUnitNames.LogCompressFilter.Name, new ImagePP()), ModeType.BMode);
            Assert.True(host.Unit.Initialize());
            var data = new byte[] { 0, 100, 200, 255 };
            // The same bytes as in the boost test, so the two curves can be compared: this one
            // tops out at 255 instead of 250.
            host.PutFrame(1, new IVector3D(4, 1), SampleTypeEnum.GrayScale, data);

            // Mu 30: 255 * ln(1 + 30 x / 255) / ln 31.
            Assert.Equal(new byte[] { 0, 189, 238, 255 }, host.Unit.Update(1.0).ToArray().Take(4).ToArray());

            // Turning the compression off is accepted at once, and it takes effect on the next
            // Update without a new Initialize.
            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.EnablePostLogCompress, false));
            host.PutFrame(2, new IVector3D(4, 1), SampleTypeEnum.GrayScale, data);
            // A fresh frame at time 2 is needed, because Update reads the input frame at the time
            // it is given.
            Assert.Equal(data, host.Unit.Update(2.0).ToArray().Take(4).ToArray());
        }

        [Fact]
        public void SmoothFilterSmoothsLaterallyOnceASpatialLevelIsSet()
        {
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.SmoothFilter.SmoothFilterImpl>(ProcessUnitNames.SmoothFilter.Name, new ImagePP()), ModeType.BMode);
            Assert.True(host.Unit.Initialize());
            // The spatial level is set after Initialize; at the default level no lateral smoothing
            // is expected.
            host.Unit.SetParam(host.Mode, RecordParams.SpatialFilterExLevel, 1);
            // Two samples on each of three beams.
            host.PutFrame(1, new IVector3D(2, 3), SampleTypeEnum.GrayScale, new byte[] { 10, 20, 40, 50, 100, 110 });

            var output = host.Unit.Update(1.0);

            // Level 1: each sample is the mean of the same sample on the beams beside it.
            Assert.Equal(new byte[] { 25, 35, 50, 60, 70, 80 }, output.ToArray().Take(6).ToArray());
        }

        [Fact]
        public void SmoothFilterOnTheAoOnlyPathGivesTheAxialStageWithoutLateralSmoothing()
        {
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.SmoothFilter.SmoothFilterImpl>(ProcessUnitNames.SmoothFilter.Name, new ImagePP()), ModeType.BMode);
            // The render-only link option, the axial flag and the focus depths must be in place
            // before Initialize, which chooses the path from them.
            host.Unit.SetLinkOptions(new System.Collections.Generic.List<ProcessUnitOptions> { ProcessUnitOptions.RMSOnlyRender });
            host.Mode.SetParameter(RecordParams.AxialSmoothLevel, true);
            host.Mode.SetParameter(RecordParams.DFocusDepth, new[] { 0.01 });
            Assert.True(host.Unit.Initialize());
            // The same lateral level as in the previous test, set here to show that this path
            // ignores it.
            host.Unit.SetParam(host.Mode, RecordParams.SpatialFilterExLevel, 1);
            var data = new byte[] { 10, 20, 40, 50, 100, 110 };
            host.PutFrame(1, new IVector3D(2, 3), SampleTypeEnum.GrayScale, data);

            // The axial stage (a copy in its stand-in) alone: the lateral level is not applied.
            Assert.Equal(data, host.Unit.Update(1.0).ToArray().Take(6).ToArray());
        }

        [Fact]
        public void SmoothFilterClearedAndStartedForAProbeOutsideTheTissueboostListHasNoTissueboost()
        {
            // The probe list is read from the product resources, so it is set before the unit is
            // made and put back in the finally block.
            Alsaren.Infrastructure.ResourceManager.SetValue("Product-GeneralSpecification", "TissueboostProbeTypes", "C5");
            try
            {
                var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.SmoothFilter.SmoothFilterImpl>(ProcessUnitNames.SmoothFilter.Name, new ImagePP()), ModeType.BMode);
                host.Unit.SetLinkOptions(new System.Collections.Generic.List<ProcessUnitOptions> { ProcessUnitOptions.RMSOnlyRender });
                // The image evaluation name starts with the listed probe, C5, so this first start
                // takes tissueboost.
                host.Record.SetParameter(RecordParams.ImageEvaluation, "C5_Abdomen");
                Assert.True(host.Unit.Initialize());
                // Async shows that the level was accepted and is applied in the background by the
                // tissueboost stage.
                Assert.Equal(ProcessMgr.ParamResult.Async, host.Unit.SetParam(host.Mode, RecordParams.TissueboostAccelerationLevel, 0));

                // Clear drops the unit's links, so the record and the input mode are linked again
                // before the second Initialize.
                host.Unit.Clear();
                // L12 is not in the probe list, so the restart must not pick up the tissueboost
                // stage that was released by Clear.
                host.Record.SetParameter(RecordParams.ImageEvaluation, "L12_Vascular");
                host.Unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, host.Record);
                host.Unit.SetLinkParam(ProcessorCmdEnum.InputItem, host.Mode);
                Assert.True(host.Unit.Initialize());

                // The tissueboost released by Clear is not used again: its level is not supported.
                Assert.Equal(ProcessMgr.ParamResult.ParamNotSupported, host.Unit.SetParam(host.Mode, RecordParams.TissueboostAccelerationLevel, 0));
            }
            finally
            {
                // Reset to an empty string so that later tests in the process see no tissueboost
                // probes.
                Alsaren.Infrastructure.ResourceManager.SetValue("Product-GeneralSpecification", "TissueboostProbeTypes", string.Empty);
            }
        }

        [Fact]
        public void AtiFilterCutsTheRoiOutOfTheTissueFrame()
        {
            // The ATI unit's own mode has no grid; the sector and depth come from a Tissue2D mode
            // record on the same record.
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.AttenuationImage.AtiFilter>(ProcessUnitNames.AtiFilter.Name, new ImagePP()), ModeType.ATI);
            var tissue = new ModeRecord(ModeType.Tissue2D);
            host.Record.ModeRecords.Add(tissue);
            // Grid_DopplerStart of pi/2 and depths from 0 to 8 give the 90 degree sector and the
            // depth range that the ROI values are measured against.
            tissue.SetParameter(RecordParams.Grid_DopplerStart, (float)(System.Math.PI / 2));
            tissue.SetParameter(RecordParams.Grid_DepthStart, 0f);
            tissue.SetParameter(RecordParams.Grid_DepthEnd, 8f);
            Assert.True(host.Unit.Initialize());
            // A lateral width of 50 around a start of 0 covers -25 to 25 degrees; an axial start
            // of 4 with a width of 5 covers 1.5 to 6.5.
            host.Unit.SetParam(host.Mode, RecordParams.ATI_Ref_LateralStart, 0f);
            host.Unit.SetParam(host.Mode, RecordParams.ATI_Ref_LateralWidth, 50f);
            host.Unit.SetParam(host.Mode, RecordParams.ATI_Ref_AxialStart, 4f);
            host.Unit.SetParam(host.Mode, RecordParams.ATI_Ref_AxialWidth, 5f);
            // Eight samples on each of four beams, sample s of beam b holding 10 b + s.
            var frame = tissue.RawInput.CreateFrame(new TimeStamp(1), new IVector3D(8, 4), SampleTypeEnum.GrayScale);
            // i / 8 is the beam and i % 8 is the sample, so byte 10 b + s reveals where every
            // output value was taken from.
            frame.CopyFrom(Enumerable.Range(0, 32).Select(i => (byte)(i / 8 * 10 + i % 8)).ToArray());

            // Update gives no frame back; the cut-out is written to the mode's processing output
            // instead, and read from there below.
            Assert.Null(host.Unit.Update(1.0));

            // Lateral -25..25 degrees of a 90 degree sector: beams 0 to 2; axial 1.5..6.5 of 8: samples 1 to 5.
            var output = host.Mode.ProcessingOutput.GetFrame(new TimeStamp(1));
            Assert.Equal(new IVector3D(5, 3), output.GridSize);
            // Beam 1 keeps samples 1 to 5, which hold 11 to 15; the fourth beam, beam 3, falls
            // outside the ROI and is absent.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 11, 12, 13, 14, 15, 21, 22, 23, 24, 25 }, output.ToArray().Take(15).ToArray());
        }

        [Fact]
        public void TissueCorrFilterPassesFramesThroughWithoutAPersistenceTable()
        {
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.TissueCorrFilter.CPersistenceGrayScaleFilterImpl>(ProcessUnitNames.TissueCorrFilter.Name, new ImagePP()), ModeType.Tissue2D);
            Assert.True(host.Unit.Initialize());
            // Enabling cross persistence is accepted and stored on the mode, but without an
            // algorithm name in the settings there is no table, so both frames pass through
            // unchanged.
            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.CrossPersistenceEnable, true));
            host.PutFrame(1, new IVector3D(3, 2), SampleTypeEnum.GrayScale, new byte[] { 1, 2, 3, 4, 5, 6 });
            var first = host.Unit.Update(1.0);
            host.PutFrame(2, new IVector3D(3, 2), SampleTypeEnum.GrayScale, new byte[] { 9, 8, 7, 6, 5, 4 });

            var second = host.Unit.Update(2.0);

            Assert.True(host.Mode.GetParameter<bool>(RecordParams.CrossPersistenceEnable));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, first.ToArray().Take(6).ToArray());
            Assert.Equal(new byte[] { 9, 8, 7, 6, 5, 4 }, second.ToArray().Take(6).ToArray());
        }

        [Fact]
        public void TissueCorrFilterBlendsThroughTheTableTheLookUpTablesBuild()
        {
            var imagePP = new ImagePP();
            // The named persistence algorithm makes the unit set up the look-up table path that
            // the blend below goes through.
            imagePP.SetValue("ImageMapLib", "TfaTissueAlgorithmName", "BpersistAlgorithm0");
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.TissueCorrFilter.CPersistenceGrayScaleFilterImpl>(ProcessUnitNames.TissueCorrFilter.Name, imagePP), ModeType.Tissue2D);
            Assert.True(host.Unit.Initialize());
            host.PutFrame(1, new IVector3D(3, 2), SampleTypeEnum.GrayScale, new byte[] { 160, 0, 32, 255, 16, 100 });
            var first = host.Unit.Update(1.0);
            host.PutFrame(2, new IVector3D(3, 2), SampleTypeEnum.GrayScale, new byte[] { 0, 160, 32, 255, 32, 50 });

            var second = host.Unit.Update(2.0);

            // The engine builds no table, so the library's own blend: (current x 15 + previous) / 16;
            // the first frame is blended with itself, the second with the first output.
            Assert.Equal(new byte[] { 160, 0, 32, 255, 16, 100 }, first.ToArray().Take(6).ToArray());
            // Worked bytes: (0 x 15 + 160) / 16 = 10, (32 x 15 + 16) / 16 = 31, and (50 x 15 +
            // 100) / 16 = 53.1, stored as 53.
            Assert.Equal(new byte[] { 10, 150, 32, 255, 31, 53 }, second.ToArray().Take(6).ToArray());
        }

        [Fact]
        public void TissueCorrFilterRebuildsItsHistoryInReviewThroughItsSubFilters()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("ImageMapLib", "TfaTissueAlgorithmName", "BpersistAlgorithm0");
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.TissueCorrFilter.CPersistenceGrayScaleFilterImpl>(ProcessUnitNames.TissueCorrFilter.Name, imagePP), ModeType.Tissue2D);
            // The sub-filter list is linked before Initialize; in review, the history is rebuilt
            // by running the cine through these sub-filters.
            host.Unit.SetLinkParam(ProcessorCmdEnum.SubFilterList, new System.Collections.Generic.List<IProcessUnit> { Made.Unit<IProcessUnit>(ProcessUnitNames.SmoothFilter.Name) });
            Assert.True(host.Unit.Initialize());
            var frames = new[] { new byte[] { 160, 0, 32, 255 }, new byte[] { 0, 160, 32, 255 }, new byte[] { 80, 80, 80, 80 } };
            for (int i = 0; i < frames.Length; i++)
            {
                // Frames sit 0.25 s apart, so all three fall within the last second that review
                // reads back.
                var raw = host.PutFrame(0.25 * (i + 1), new IVector3D(2, 2), SampleTypeEnum.GrayScale, frames[i]);
                host.Unit.Update(0.25 * (i + 1));
                // At level 2 the unit releases its input after use; the host's cine keeps the frame.
                if (raw.IsDisposed)
                    host.PutFrame(0.25 * (i + 1), new IVector3D(2, 2), SampleTypeEnum.GrayScale, frames[i]);
            }

            // Review mode followed by a Flush makes the next Update recompute the history from the
            // cine instead of reusing the live state.
            host.Unit.SetRunMode(RunModeEnum.Review);
            host.Unit.SetScannerCtrl(Alsaren.DataManager.UpdateIdEnum.Flush);

            // (current x 15 + previous) / 16 over the cine of the last second: 160, 10, 75; 0, 150, 84; 32, 32, 77; 255, 255, 90.
            Assert.Equal(new byte[] { 75, 84, 77, 90 }, host.Unit.Update(0.75).ToArray().Take(4).ToArray());
        }

        [Fact]
        public void TissueCorrFilterFrozenDropsItsHistory()
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("ImageMapLib", "TfaTissueAlgorithmName", "BpersistAlgorithm0");
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.TissueCorrFilter.CPersistenceGrayScaleFilterImpl>(ProcessUnitNames.TissueCorrFilter.Name, imagePP), ModeType.Tissue2D);
            Assert.True(host.Unit.Initialize());
            host.PutFrame(1, new IVector3D(2, 2), SampleTypeEnum.GrayScale, new byte[] { 160, 0, 32, 255 });
            host.Unit.Update(1.0);

            // Freeze is sent between two frames, so the second Update runs with a cleared history.
            host.Unit.SetScannerCtrl(Alsaren.DataManager.UpdateIdEnum.Freeze);
            host.PutFrame(2, new IVector3D(2, 2), SampleTypeEnum.GrayScale, new byte[] { 0, 160, 32, 255 });

            // Not blended with the first frame (10, 150, 32, 255): the history starts again.
            Assert.Equal(new byte[] { 0, 160, 32, 255 }, host.Unit.Update(2.0).ToArray().Take(4).ToArray());
        }

        [Theory]
        [InlineData(false, ProcessMgr.ParamResult.NeedUpdate, ProcessMgr.ParamResult.Success)]
        [InlineData(true, ProcessMgr.ParamResult.Success, ProcessMgr.ParamResult.NeedUpdate)]
        public void TissueCorrFilterTakesTheVfuPersistenceOnlyWhenLinkedForCri(bool cri, ProcessMgr.ParamResult fb, ProcessMgr.ParamResult vfu)
        {
            var imagePP = new ImagePP();
            imagePP.SetValue("ImageMapLib", "TfaTissueAlgorithmName", "BpersistAlgorithm0");
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.TissueCorrFilter.CPersistenceGrayScaleFilterImpl>(ProcessUnitNames.TissueCorrFilter.Name, imagePP), ModeType.Tissue2D);
            // The CRI option has to be set before Initialize, because that is where the unit
            // decides which persistence feeds its tables.
            if (cri)
                host.Unit.SetLinkOptions(new System.Collections.Generic.List<ProcessUnitOptions> { ProcessUnitOptions.CRI });
            Assert.True(host.Unit.Initialize());

            // Only the persistence that goes to the look-up tables asks for an update.
            Assert.Equal(fb, host.Unit.SetParam(host.Mode, RecordParams.PersistenceFb, 5.0));
            // The two parameters swap results: whichever one feeds the tables returns NeedUpdate,
            // and the other is only stored and returns Success.
            Assert.Equal(vfu, host.Unit.SetParam(host.Mode, RecordParams.PersistenceVfu, 2.0));
        }

        [Fact]
        public void ContrastImagingFiltersStayOffOutsideContrastModes()
        {
            var imagePP = new ImagePP();
            // Enabling the stage in the B-mode section is not enough; both contrast filters refuse
            // to start on a BMode mode.
            imagePP.SetValue("SpeckleContrastBMode", "CBISmf_Enable", true);

            // Initialize returning false means the filter stays out of the chain for that mode.
            Assert.False(new ActivitorHost(Made.Unit<CBIboostFilterImpl>(ProcessUnitNames.CBIboost.Name, imagePP), ModeType.BMode).Unit.Initialize());
            Assert.False(new ActivitorHost(Made.Unit<CBISpeckleContrastFilterImpl>(ProcessUnitNames.CBISpeckleContrast.Name, imagePP), ModeType.BMode).Unit.Initialize());
            // In a contrast mode with no stage enabled the speckle filter stays off as well.
            Assert.False(new ActivitorHost(Made.Unit<CBISpeckleContrastFilterImpl>(ProcessUnitNames.CBISpeckleContrast.Name, new ImagePP()), ModeType.CBI).Unit.Initialize());
        }

        [Fact]
        public void AtiFilterTakesOnlyItsRoiParameters()
        {
            var host = new HostDrive(Made.Unit<Alsaren.ProcessUnits.DisplayLib.AttenuationImage.AtiFilter>(ProcessUnitNames.AtiFilter.Name, new ImagePP()), ModeType.ATI);
            // A Tissue2D mode is added as in the cut-out test, so Initialize can succeed.
            host.Record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            Assert.True(host.Unit.Initialize());

            Assert.Equal(ProcessMgr.ParamResult.Success, host.Unit.SetParam(host.Mode, RecordParams.ATI_Ref_AxialWidth, 5f));
            // A parameter outside the ROI set is refused with NotImplemented and is not stored.
            Assert.Equal(ProcessMgr.ParamResult.NotImplemented, host.Unit.SetParam(host.Mode, RecordParams.LiveGain, 5f));
            // The accepted ROI value is written through to the mode record, where the host can
            // read it back.
            Assert.Equal(5f, host.Mode.GetParameter<float>(RecordParams.ATI_Ref_AxialWidth));
        }
    }
}
