/*
 * Exercises the 3D display unit through its process-unit interface over a Tissue3D record. A
 * shared helper links the record, mode, render cache and render manager, initializes the unit,
 * sets an 8 x 12 view port, depth 1 to 7 cm and the activation flag, applies the case's settings
 * in order, and only then stores a 6 x 4 x 3 byte volume at time 10. The cases then call Update
 * and read pixels from the unit's bitmap, values through GetParam, the renderer's static parameter
 * store, resorted frames of the record, or state saved to the record on FileStart.
 */
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.DataManager.Process;
using System;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.ThreeDDisp;
using Xunit;

namespace DisplayLib.Tests
{
    public class ThreeDDispTests : NativeCallbackScope
    {
        /// <summary>
        /// Samples run along a beam, Beams across a plane and Planes through the volume; Width x
        /// Height is the view port, so each beam spans two columns and each sample two rows.
        /// </summary>
        private const int Samples = 6, Beams = 4, Planes = 3, Width = 8, Height = 12;

        /// <summary>The host's part for the 3D display: records, render manager, view port, settings, a volume.</summary>
        private static (ThreeDDispImpl Unit, IProcessUnit Host, ModeRecord Mode, byte[] Volume) Drive(Action<ModeRecord> prepare, params (RecordParams, object)[] settings)
        {
            // The same unit is used both as its concrete type, for the view port and bitmap, and
            // as IProcessUnit for links, parameters and updates.
            var unit = Made.Unit<ThreeDDispImpl>(ProcessUnitNames.ThreeDDisp.Name, new Alsaren.DataManager.Process.ImagePP());
            IProcessUnit host = unit;
            var record = new Alsaren.DataManager.Records.Record();
            var mode = new ModeRecord(ModeType.Tissue3D);
            record.ModeRecords.Add(mode);
            // The prepare callback runs after the mode joins the record but before the links, so
            // records and parameters it adds are in place when the unit connects and initializes.
            prepare?.Invoke(mode);
            // The record, the input mode, an output render cache and a render manager are linked
            // before Initialize, whose success is asserted.
            host.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, record);
            host.SetLinkParam(ProcessorCmdEnum.ConnInputItem, mode);
            host.SetLinkParam(ProcessorCmdEnum.ConnOutputItem, new RenderCache());
            host.SetLinkParam(ProcessorCmdEnum.RenderManager, new RenderManager());
            Assert.True(host.Initialize());
            // The view port sets the bitmap size, checked as 8 x 12 in the middle-plane case.
            unit.SetDisplayViewPort(new IntRect(0, 0, Width, Height));
            mode.RawInput.SetParameter(RecordParams.OrigoZ, 0.0);
            // Depth runs from 0.01 m to 0.07 m: 6 cm over 6 samples, which the query case turns
            // into 200 pixels a metre.
            mode.RawInput.SetParameter(RecordParams.DepthStart, 0.01);
            mode.RawInput.SetParameter(RecordParams.DepthEnd, 0.07);
            host.SetParam(mode, RecordParams.SP_3DVISUAL_ACTIVIATE, true);
            // Settings go in the order given, so preset transaction markers bracket the values
            // listed between them.
            foreach (var (name, value) in settings)
                host.SetParam(mode, name, value);
            // Byte i * 7 truncated to 8 bits: sample 47 is 329 & 0xFF = 73. The index is plane *
            // 24 + beam * 6 + sample.
            var volume = Enumerable.Range(0, Samples * Beams * Planes).Select(i => (byte)(i * 7)).ToArray();
            // The volume is stored after every setting, at time 10, which the first Update reads.
            mode.RawInput.CreateFrame(new TimeStamp(10), new IVector3D(Samples, Beams, Planes), SampleTypeEnum.Byte).CopyFrom(volume);
            return (unit, host, mode, volume);
        }

        [Fact]
        public void ThreeDDispShowsTheMiddlePlaneOfAStaticVolume()
        {
            var (unit, host, _, volume) = Drive(null, (RecordParams.SP_3D_SCAN_MODE, "V3D"));

            host.Update(10.0);

            var bitmap = BitmapInfo.Of(unit);
            Assert.Equal((Width, Height), (bitmap.PixelWidth, bitmap.PixelHeight));
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Nearest sampling by integer division: column x shows beam x * 4 / 8 and row
                    // y sample y * 6 / 12 of plane 1; pixel (7, 11) reads index 24 + 18 + 5 = 47,
                    // byte 73.
                    var expected = volume[(Planes / 2) * Samples * Beams + (x * Beams / Width) * Samples + y * Samples / Height];
                    // Four bytes a pixel, row by row; the grey value fills the three colour bytes
                    // and alpha is 255.
                    var offset = (y * Width + x) * 4;
                    Assert.Equal(new byte[] { expected, expected, expected, 255 },
                        new[] { bitmap.BackBuffer[offset], bitmap.BackBuffer[offset + 1], bitmap.BackBuffer[offset + 2], bitmap.BackBuffer[offset + 3] });
                }
            }
        }

        [Theory]
        [InlineData(false, 3)] // 4D live: every volume is sent and the newest drawn; going Active keeps its index
        [InlineData(true, 2)]  // 4D cine review (30205 = false): the volume of the time chosen is drawn
        public void FourDDrawsTheNewestVolumeLiveAndTheChosenOneInCine(bool cine, int shown)
        {
            // Parameter 30205 is set to !cine on the record before linking: true for live RT3D,
            // false for cine.
            var (unit, host, mode, volume) = Drive(m => m.Record.SetParameter((RecordParams)30205, !cine), (RecordParams.SP_3D_SCAN_MODE, "RT3D"));
            host.SetRunMode(cine ? RunModeEnum.Review : RunModeEnum.Live);
            host.Update(10.0);
            // Volumes 2 and 3 arrive at times 20 and 30 with every byte raised by 10 and 20, so
            // volume index n carries +10n.
            for (int k = 2; k <= 3; k++)
            {
                mode.RawInput.CreateFrame(new TimeStamp(10 * k), new IVector3D(Samples, Beams, Planes), SampleTypeEnum.Byte)
                    .CopyFrom(volume.Select(b => (byte)(b + 10 * (k - 1))).ToArray());
                host.Update(10.0 * k);
            }
            if (cine)
            {
                // Cine picks volume shown - 1 = 1 and updates at its time, 20.
                host.SetParam(mode, RecordParams.MF_3DCINE_FRAME_INDEX, shown - 1);
                host.Update(10.0 * shown);
            }
            else
                host.SetRunMode(RunModeEnum.Active);

            host.GetParam(mode, RecordParams.VolumeIndex, out var index);
            // The last pixel: the last beam, sample (Height - 1) * Samples / Height of the middle plane.
            var expected = (byte)(volume[(Planes / 2) * Samples * Beams + (Beams - 1) * Samples + (Height - 1) * Samples / Height] + 10 * (shown - 1));
            // The first byte of the last pixel is checked together with the index the unit
            // reports.
            Assert.Equal((shown - 1, expected), ((int)index, BitmapInfo.Of(unit).BackBuffer[((Height - 1) * Width + Width - 1) * 4]));
        }

        [Fact]
        public void EachThreeDToolValueReachesTheRenderersParameterStore()
        {
            var (_, host, mode, _) = Drive(null, (RecordParams.SP_3D_SCAN_MODE, "V3D"));
            host.Update(10.0);
            // Each entry pairs a host parameter with the module, property and control under which
            // the renderer's store is expected to hold it; floats, ints, bools and an int array
            // are covered.
            var tools = new (RecordParams Name, object Value, UI_MODULE Module, UI_PROPERTY Property, UI_CTRL Control)[]
            {
                (RecordParams.SP_3DDISP_ROI_HALFSIZE_X, 0.25f, UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROIX),
                (RecordParams.SP_3DDISP_ROI_ORIGIN_Y, 0.5f, UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROICenterY),
                (RecordParams.SP_ALSAREN_TUI_TYPE, 2, UI_MODULE.eMCUT, UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_DISPLAYFORMAT),
                (RecordParams.SP_ALSAREN_TUI_SCALE, 3, UI_MODULE.eMCUT, UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_SLICEDIST),
                (RecordParams.SP_NICHE_MODE, 1, UI_MODULE.eNicheView, UI_PROPERTY.eNicheViewParam, UI_CTRL.eNicheView_ModelType),
                (RecordParams.SP_OMNIVIEW_MODE, 2, UI_MODULE.eOmniView, UI_PROPERTY.eOmniViewParam, UI_CTRL.eOmniView_DispFormat),
                (RecordParams.SP_046_CROSSPOINT_3DVOLUMEPOS, new[] { 1, 2, 3 }, UI_MODULE.eFollicleView, UI_PROPERTY.eFollicleViewParam, UI_CTRL.eFollicleView_EditPick),
                (RecordParams.SP_VOCAL_MEASUREMODE, 1, UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalCalMode),
                (RecordParams.SP_ENDOSCOPE_OPACITY_THRESHOLD_3D, 40, UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eThresholdLow),
                (RecordParams.SP_MAGICERASER_ICE_VOLUMEUNDO, true, UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Undo),
                (RecordParams.SP_3DVOLUMERENDER_FLOW_THRESHOLD_MIN, 20, UI_MODULE.eRender, UI_PROPERTY.eFlowRenderParam, UI_CTRL.eThresholdLowFlow),
            };

            // Every value is set before any is read, so one entry landing on another's slot would
            // show up as a mismatch.
            foreach (var tool in tools)
                host.SetParam(mode, tool.Name, tool.Value);

            foreach (var tool in tools)
            {
                object stored = null;
                // The parameter name is the assertion message, naming the entry that failed.
                Assert.True(ThreeDDispImpl.PIA_Alsaren3D_GetParameter(tool.Module, tool.Property, tool.Control, ref stored), tool.Name.ToString());
                Assert.Equal(tool.Value, stored);
            }
            // The host's look-ups of the same groups meet the values.
            host.GetParam(mode, RecordParams.SP_3DDISP_ROI_HALFSIZE_X, out var roiX);
            host.GetParam(mode, RecordParams.SP_MAGICERASER_ICE_VOLUMEUNDO, out var undo);
            // GetParam hands back the boxed float and bool as set, so they are cast before
            // comparing.
            Assert.Equal((0.25f, true), ((float)roiX, (bool)undo));
        }

        [Fact]
        public void ChoosingTheFollicleOverviewTurnsTheFollicleModulesCamera()
        {
            var (_, host, mode, _) = Drive(null, (RecordParams.SP_3D_SCAN_MODE, "V3D"));
            host.Update(10.0);
            var turn = new[] { 0.5, 0.25, 0.125, 1.0 };

            // Overview state 9 is set before the camera status, and the turn is then looked for
            // under the follicle module's trackball rotation.
            host.SetParam(mode, RecordParams.SP_OVERVIEW_STATE, 9);
            host.SetParam(mode, RecordParams.SCRIPT_3D4D_OFFLINE_CAMERA_STATUS, turn);

            object stored = null;
            Assert.True(ThreeDDispImpl.PIA_Alsaren3D_GetParameter(UI_MODULE.eFollicleView, UI_PROPERTY.eCamera, UI_CTRL.eTrackBallRotate, ref stored));
            // The stored array is compared element by element with the four values sent.
            Assert.Equal(turn, stored);
        }

        [Fact]
        public void QueriesAnswerFromTheGeometryAndViewPortAndThePreviewHoldsTheDrawnPlane()
        {
            // A linear free-3D probe: its beams at lateral positions 1 cm apart.
            var (unit, host, mode, _) = Drive(m =>
            {
                // These mode settings go in through prepare, before the unit links and
                // initializes.
                m.SetParameter(RecordParams.ThreeDScanMode, "FREE3D");
                m.SetParameter(RecordParams.IsLinearScan, true);
                // Angles spaced 0.01 apart, which for a linear scan are read as lateral positions.
                m.RawInput.SetParameter(RecordParams.VectorAngles, new[] { -0.015, -0.005, 0.005, 0.015 });
            }, (RecordParams.SP_3D_SCAN_MODE, "V3D"));
            host.Update(10.0);
            // A temporary file receives the preview; it is deleted at the end.
            var preview = System.IO.Path.GetTempFileName();

            // The path is passed as a one-element string array.
            host.SetParam(mode, RecordParams.SP_QUERY_PREVIEW_IMAGE, new[] { preview });
            host.GetParam(mode, RecordParams.VmPPM, out var ppm);
            host.GetParam(mode, RecordParams.P3ViewPortRctAll, out var ports);

            // 6 samples over 6 cm drawn 12 pixels high: 200 pixels a metre, 0.5 cm a pixel.
            var port = ((Alsaren.Collections.VList<D3ViewPort>)ports).Single();
            // 12 pixels over 0.06 m is 200 pixels a metre, and 6 cm over 12 pixels is 0.5 cm a
            // pixel; a single view port covers the whole 8 x 12 rect.
            Assert.Equal((200f, 0.5, new IntRect(0, 0, Width, Height)), ((float)ppm, port.CmPerPixel, port.Rect));
            // The last 8 * 12 * 3 = 288 bytes of the file are taken as three-byte pixels, skipping
            // whatever header precedes them.
            var rgb = System.IO.File.ReadAllBytes(preview)[^(Width * Height * 3)..];
            var drawn = BitmapInfo.Of(unit).BackBuffer;
            // The first byte of each drawn four-byte pixel is set against the first byte of each
            // three-byte preview pixel, in the same row order.
            Assert.Equal(Enumerable.Range(0, Width * Height).Select(p => drawn[p * 4]), rgb.Where((_, i) => i % 3 == 0));
            System.IO.File.Delete(preview);
        }

        // The last pixel: tissue 73 (sample 47 of the volume, 47 * 7 & 0xFF); the flow sample there,
        // through the flow code table (its low byte) and smoothed with its neighbours 66, 73, 73: 70.
        [Theory]
        [InlineData("Flow3D", 0, 70)]    // the flow in red over the tissue
        [InlineData("CFIV3D", 0, 70)]    // velocity
        [InlineData("PDIFree3D", 0, 70)] // power
        [InlineData("CFISTIC", 73, 73)]  // review (30205 = false): the flow goes unconverted, its bytes there 0
        public void FlowModesDrawTheTissueVolumeWithAFlowVolumeBeside(string scanMode, int blue, int red)
        {
            // Assigned inside prepare so the flow frame can be stored after Drive returns.
            ModeRecord flow = null;
            var (unit, host, mode, volume) = Drive(m =>
            {
                // 30205 is false only for the STIC mode, the review case.
                m.Record.SetParameter((RecordParams)30205, !scanMode.EndsWith("STIC"));
                // STICImageCount equals Planes here, so all three planes count as images.
                m.SetParameter(RecordParams.STICImageCount, Planes);
                flow = new ModeRecord(ModeType.Flow3D);
                m.Record.ModeRecords.Add(flow);
                // The colour map is named both on the flow record and, below, through the host
                // setting.
                flow.SetParameter(RecordParams.R32_CF_COLOR_MAP, "Velocity");
                flow.RawInput.SetParameter(RecordParams.OrigoZ, 0.0);
                flow.RawInput.SetParameter(RecordParams.DepthStart, 0.01);
                flow.RawInput.SetParameter(RecordParams.DepthEnd, 0.07);
            }, (RecordParams.SP_3D_SCAN_MODE, scanMode), (RecordParams.SP_3DVINNO_FLOW_COLORMAP, "Velocity"));
            // The flow codes are the volume's byte values widened to int, so the flow sample under
            // the last pixel sits at the same index 47 as the tissue.
            var codes = volume.Select(b => (int)b).ToArray();
            // A 32-bit sample type holds one int per sample, copied in with Marshal.Copy.
            var flowFrame = flow.RawInput.CreateFrame(new TimeStamp(10), new IVector3D(Samples, Beams, Planes), SampleTypeEnum.Alsaren_PwdJK_3D_32);
            System.Runtime.InteropServices.Marshal.Copy(codes, 0, flowFrame.FrameAddress(), codes.Length);

            host.Update(10.0);
            // The STIC case is updated a second time at the same time before the pixel is read.
            if (scanMode.EndsWith("STIC"))
                host.Update(10.0);

            var last = ((Height - 1) * Width + Width - 1) * 4;
            // Blue is byte 0 and red byte 2 of the last pixel.
            Assert.Equal((blue, red), ((int)BitmapInfo.Of(unit).BackBuffer[last], (int)BitmapInfo.Of(unit).BackBuffer[last + 2]));
        }

        [Fact]
        public void ADisplayReopenedOnTheSavedRecordRestoresVolumeCameraAndSmartFace()
        {
            // Distinct first values let each restored array be told apart from the ones set after
            // the save.
            double[] camera = { 1.0, 0, 0, 0.5 }, volumeState = { 2.0, 0, 0, 0.25 };
            var (_, host, mode, _) = Drive(m =>
            {
                m.Record.SetParameter((RecordParams)30205, false);
                // Both record parameters are set before the unit links.
                m.Record.SetParameter(RecordParams.SoftwareVersion, 17000);
            }, (RecordParams.SP_3D_SCAN_MODE, "V3D"), (RecordParams.SP_3DVINNO_CAMERA_STATUS, camera),
                (RecordParams.SP_3DVINNO_UPDATE_VOLUME_DATA_STATUS, volumeState), (RecordParams.SP_3DVINNO_ENABLE_SMARTFACE, true));
            host.Update(10.0);
            // FileStart saves the current state; the three changes that follow reach only the
            // first unit.
            host.SetLinkParam(ProcessorCmdEnum.FileStart, null);
            // The first display moves on after the save.
            host.SetParam(mode, RecordParams.SP_3DVINNO_CAMERA_STATUS, new[] { 3.0, 0, 0, 0.75 });
            host.SetParam(mode, RecordParams.SP_3DVINNO_UPDATE_VOLUME_DATA_STATUS, new[] { 4.0, 0, 0, 1.0 });
            host.SetParam(mode, RecordParams.SP_3DVINNO_ENABLE_SMARTFACE, false);

            // A second unit on the same record and mode, with a fresh cache and manager, is set up
            // as Drive does but without the saved settings.
            IProcessUnit second = Made.Unit<ThreeDDispImpl>(ProcessUnitNames.ThreeDDisp.Name, new Alsaren.DataManager.Process.ImagePP());
            second.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, mode.Record);
            second.SetLinkParam(ProcessorCmdEnum.ConnInputItem, mode);
            second.SetLinkParam(ProcessorCmdEnum.ConnOutputItem, new RenderCache());
            second.SetLinkParam(ProcessorCmdEnum.RenderManager, new RenderManager());
            Assert.True(second.Initialize());
            ((ThreeDDispImpl)second).SetDisplayViewPort(new IntRect(0, 0, Width, Height));
            second.SetParam(mode, RecordParams.SP_3DVISUAL_ACTIVIATE, true);
            second.SetParam(mode, RecordParams.SP_3D_SCAN_MODE, "V3D");
            // After its first Update it must report the saved values, not the later 3.0, 4.0 and
            // false.
            second.Update(10.0);

            second.GetParam(mode, RecordParams.SP_3DVINNO_CAMERA_STATUS, out var restoredCamera);
            second.GetParam(mode, RecordParams.SP_3DVINNO_UPDATE_VOLUME_DATA_STATUS, out var restoredVolume);
            second.GetParam(mode, RecordParams.VmVmmSmartFace, out var smartFace);
            Assert.Equal(camera, restoredCamera);
            Assert.Equal(volumeState, restoredVolume);
            Assert.True((bool)smartFace);
        }

        [Fact]
        public void SticResortsTheLiveVolumeAndComposesEachImage()
        {
            // The STIC split's result: one volume of planes 2 and 0, turned 180 and 0 degrees, no offsets.
            var (_, host, mode, volume) = Drive(m =>
            {
                // Two images are made from the three planes.
                m.SetParameter(RecordParams.STICImageCount, 2);
                // These parameter ids are set as they stand on the mode before linking.
                foreach (var (id, value) in new (int, object)[] { (61104, 1), (61105, 2), (61107, 1.0), (61109, new[] { 2, 0 }),
                             (61150, new uint[] { 180, 0 }), (61151, new uint[4]) })
                    m.SetParameter((RecordParams)id, value);
            }, (RecordParams.SP_3D_SCAN_MODE, "STIC"));

            host.Update(10.0);

            // Each image is mirrored left-right after its turn: plane 2 upside down, plane 0 mirrored.
            var resorted = mode.RawInput.GetFrame(new TimeStamp(0)).ToArray();
            const int size = Samples * Beams;
            for (int y = 0; y < Beams; y++)
                for (int x = 0; x < Samples; x++)
                {
                    // First image: plane 2 with beams reversed and samples kept; (0, 0) reads
                    // index 48 + 18 = 66.
                    Assert.Equal(volume[2 * size + (Beams - 1 - y) * Samples + x], resorted[y * Samples + x]);
                    // Second image: plane 0 with samples reversed and beams kept; (0, 0) reads
                    // index 5.
                    Assert.Equal(volume[y * Samples + Samples - 1 - x], resorted[size + y * Samples + x]);
                }
        }

        [Fact]
        public void ColourSticResortsTheFlowVolumeAsTheTissueOneItsShiftScaledToItsGrid()
        {
            // Planes 2 and 0, turned 180 and 0 degrees, shifted 2 tissue samples right; the flow on
            // half the tissue's grid (3 samples of 2 vectors), so shifted 1 sample, unmirrored.
            ModeRecord flow = null;
            var (_, host, _, _) = Drive(m =>
            {
                m.SetParameter(RecordParams.STICImageCount, 2);
                foreach (var (id, value) in new (int, object)[] { (61104, 1), (61105, 2), (61107, 1.0), (61109, new[] { 2, 0 }),
                             (61150, new uint[] { 180, 0 }), (61151, new uint[] { 2, 0, 0, 0 }) })
                    m.SetParameter((RecordParams)id, value);
                flow = new ModeRecord(ModeType.Flow3D);
                m.Record.ModeRecords.Add(flow);
            }, (RecordParams.SP_3D_SCAN_MODE, "CFISTIC"));
            // Flow bytes start at 1, so a 0 can only come from the column the shift leaves empty.
            var flowVolume = Enumerable.Range(1, 3 * 2 * Planes).Select(i => (byte)i).ToArray();
            flow.RawInput.CreateFrame(new TimeStamp(10), new IVector3D(3, 2, Planes), SampleTypeEnum.Byte).CopyFrom(flowVolume);

            host.Update(10.0);

            var resorted = flow.RawInput.GetFrame(new TimeStamp(0)).ToArray();
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 3; x++)
                {
                    // First image from plane 2 (offset 12): vectors reversed; column x reads
                    // sample 3 - x, so column 1 takes sample 2, column 2 sample 1, and column 0 is
                    // 0.
                    Assert.Equal(x == 0 ? 0 : flowVolume[2 * 6 + (1 - y) * 3 + 3 - x], resorted[y * 3 + x]);
                    // Second image from plane 0: each sample moves one column right, the last
                    // sample drops off and column 0 is 0; row 0 reads 0, 1, 2.
                    Assert.Equal(x == 0 ? 0 : flowVolume[y * 3 + x - 1], resorted[6 + y * 3 + x]);
                }
        }

        [Fact]
        public void PresetsReachTheEngineOnlyWhenItStartsAndItsStateIsSavedToTheRecord()
        {
            // Sixteen floats 0, 0.5, ..., 7.5.
            var volumeState = Enumerable.Range(0, 16).Select(i => i * 0.5f).ToArray();
            // The volume state and overview state are sent inside a preset transaction, ahead of
            // the scan mode.
            var (_, host, mode, _) = Drive(null,
                (RecordParams.SP_START_PRESET_TRANSACTION, true),
                (RecordParams.SP_3DVINNO_UPDATE_VOLUME_DATA_STATUS, volumeState),
                (RecordParams.SP_OVERVIEW_STATE, 1),
                (RecordParams.SP_END_PRESET_TRANSACTION, true),
                (RecordParams.SP_3D_SCAN_MODE, "V3D"));
            // A save before the first Update leaves p3dVolume unset.
            host.SetLinkParam(ProcessorCmdEnum.FileStart, null);
            Assert.False(mode.TryGetParameter(ParamCategoryEnum.Current, RecordParams.p3dVolume, out object _));

            // After the first Update, the next save writes the preset volume state to the mode.
            host.Update(10.0);
            host.SetLinkParam(ProcessorCmdEnum.FileStart, null);

            Assert.True(mode.TryGetParameter(ParamCategoryEnum.Current, RecordParams.p3dVolume, out float[] saved));
            Assert.Equal(volumeState, saved);
        }

        [Fact]
        public void StateKeptInTheRecordIsRestoredWhenTheUnitStarts()
        {
            var (_, host, mode, _) = Drive(m =>
            {
                // The undo flag goes in the SysCfg category and smart face in Direct, before the
                // unit initializes.
                m.SetParameter(ParamCategoryEnum.SysCfg, RecordParams.MC_CAN_UNDO, true);
                m.SetParameter(ParamCategoryEnum.Direct, RecordParams.VmVmmSmartFace, true);
            });

            // No scan mode and no Update: these come only from what the unit took from the record
            // on start; undo follows MC_CAN_UNDO and redo stays false.
            host.GetParam(mode, RecordParams.P3UndoStatus, out var undo);
            host.GetParam(mode, RecordParams.P3RedoStatus, out var redo);
            host.GetParam(mode, RecordParams.VmVmmSmartFace, out var smartFace);

            Assert.Equal((true, false, true), ((bool)undo, (bool)redo, (bool)smartFace));
        }
    }
}
