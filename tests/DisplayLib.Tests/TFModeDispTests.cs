/*
 * Tests of the 2D display unit, `TFModeDispImpl`, driven the way a host drives it. `TwoDHost`
 * builds a record with a tissue mode record and, if asked, a second flow or overlay record, and
 * links the unit to the record, the input mode, a render cache and a render manager. A test then
 * calls `Initialize`, sets a run mode or parameters, writes grayscale frames with `PutFrame` and
 * calls `Update`. Last, it reads bytes of the resulting 4-byte-per-pixel bitmap at `y * Stride + x
 * * 4 + channel`. One test changes a global debug resource and restores it in a `finally` block,
 * so other tests see the default again.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;
using Xunit;
using Record = Alsaren.DataManager.Records.Record;

namespace DisplayLib.Tests
{
    public class TFModeDispTests : NativeCallbackScope
    {
        /// <summary>The host's part for the 2D display: record, tissue mode, render record and cache, manager, view port.</summary>
        internal sealed class TwoDHost
        {
            /// <summary>
            /// Wires the unit up in order: mode records first, then the process manager, the link
            /// parameters, process level 1, and last the view port, whose width and height the
            /// drawn bitmap later takes. `Flow` stays null unless `flow` is true. `flowKind` lets a
            /// test make the second record EI, SWEI or ATI instead of `Flow2D`.
            /// </summary>
            public TwoDHost(int width, int height, bool flow = false, ModeType flowKind = null, ModeType kind = null)
            {
                Unit = Made.Unit<TFModeDispImpl>(ProcessUnitNames.TFModeDisp.Name, new ImagePP());
                Mode = new ModeRecord(kind ?? ModeType.Tissue2D) { RenderRecord = new RenderRecord() };
                Record.ModeRecords.Add(Mode);
                // The mode type is copied from the record's kind onto its processing output.
                Mode.ProcessingOutput.SetParameter(RecordParams.ModeType, Mode.Kind());
                if (flow)
                {
                    Flow = new ModeRecord(flowKind ?? ModeType.Flow2D);
                    // The second record joins the same record's mode list as the tissue mode, but
                    // only `Mode` is linked to the unit as input.
                    Record.ModeRecords.Add(Flow);
                    Flow.ProcessingOutput.SetParameter(RecordParams.ModeType, Flow.Kind());
                }
                // The render manager carries the host's process manager, so a test can flip
                // `IsFlowSuppressed` through `host.Process` after the unit is built.
                Manager.ProcessManager = Process;
                IProcessUnit unit = Unit;
                unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, Record);
                unit.SetLinkParam(ProcessorCmdEnum.ConnInputItem, Mode);
                unit.SetLinkParam(ProcessorCmdEnum.ConnOutputItem, Cache);
                unit.SetLinkParam(ProcessorCmdEnum.RenderManager, Manager);
                // The cast makes the boxed value a byte rather than an int.
                unit.SetLinkParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
                unit.SetViewPort(new IntRect(0, 0, width, height));
            }

            public TFModeDispImpl Unit { get; }
            public Record Record { get; } = new Record();
            public ModeRecord Mode { get; }
            public ModeRecord Flow { get; }
            public ProcessManager Process { get; } = new ProcessManager();
            public RenderManager Manager { get; } = new RenderManager();
            public RenderCache Cache { get; } = new RenderCache();

            /// <summary>
            /// Creates a grayscale frame at `time` on the given mode's processing output, or on the
            /// tissue mode when none is given. It copies `data` into the frame's native memory,
            /// vector after vector, `grid.X` samples each. The frame is returned so a test can also
            /// add it to a record's `RawInput`.
            /// </summary>
            public Frame PutFrame(double time, IVector3D grid, byte[] data, ModeRecord mode = null)
            {
                var frame = (mode ?? Mode).ProcessingOutput.CreateFrame(new TimeStamp(time), grid, SampleTypeEnum.GrayScale);
                Marshal.Copy(data, 0, frame.FrameAddress(), data.Length);
                return frame;
            }

            /// <summary>The data manager's process manager; it says whether flow is suppressed.</summary>
            internal sealed class ProcessManager : IDMProcessManager
            {
                /// <summary>
                /// Settable so a test can ask the unit to leave flow out.
                /// </summary>
                public bool IsFlowSuppressed { get; set; }

                public void BacktoNormalFlowRender()
                {
                }
            }
        }

        /// <summary>3 samples down each of 4 vectors; sample s of vector v is 10 * v + s.</summary>
        private static byte[] Ramp()
        {
            // Twelve bytes, ranging 0..32. For example, vector 2, sample 1 sits at index 2 * 3 + 1
            // = 7 and holds 21.
            var data = new byte[3 * 4];
            for (int v = 0; v < 4; v++)
                for (int s = 0; s < 3; s++)
                    data[v * 3 + s] = (byte)(10 * v + s);
            return data;
        }

        [Fact]
        public void TFModeDispDrawsTheTissueFrameIntoItsBitmap()
        {
            // An 8 x 6 port over 4 vectors of 3 samples, so each vector covers 2 pixel columns and
            // each sample 2 pixel rows.
            var host = new TwoDHost(8, 6);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            unit.SetRunMode(RunModeEnum.Live);
            // Left-right mirroring is switched on, so column 0 shows the last vector.
            Assert.True(ProcessMgr.ResultCheck.SUCCEEDED(unit.SetParam(host.Mode, GraphParams.LeftRight, true)));
            host.PutFrame(10, new IVector3D(3, 4), Ramp());

            unit.Update(10.0);

            // `BitmapInfo` is the unit's own bitmap, and its width follows the view port.
            var bitmap = host.Unit.BitmapInfo;
            Assert.Equal(8, bitmap.PixelWidth);
            // Pixel (x, y) shows vector x / 2 mirrored (left-right) and sample y / 2, gray in B, G and R.
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 8; x++)
                {
                    // Pixel (1, 5), for example, shows vector 3 - 0 = 3, sample 2, which is 32.
                    byte expected = (byte)(10 * (3 - x / 2) + y / 2);
                    Assert.Equal(expected, bitmap.BackBuffer[y * bitmap.Stride + x * 4 + 1]);
                }

            // The next frame replaces the image.
            host.PutFrame(20, new IVector3D(3, 4), Enumerable.Repeat((byte)99, 12).ToArray());
            unit.Update(20.0);
            // Index 0 is the first byte of pixel (0, 0). Every sample is 99, so mirroring does not
            // matter here.
            Assert.Equal(99, bitmap.BackBuffer[0]);
        }

        [Fact]
        public void TFModeDispInEfovReviewsThePanoramaOfTheAcquiredFrames()
        {
            var host = new TwoDHost(8, 6);
            IProcessUnit unit = host.Unit;
            // EFOV reads a maximum distance and time from the cache and the depth range from the
            // mode output, and these are set before `Initialize`.
            host.Cache.SetParameter(RecordParams.AQD_MAX_DISTANCE_AND_TIME, new DVector3D(0.04, 1));
            host.Mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_START, 0.0);
            host.Mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_END, 0.02);
            Assert.True(unit.Initialize());
            // Status, review mode, render area 8 x 6, EFOV view port (0, 0, 8, 6): Exit, PreRunning, Acquisition.
            void Efov(int status, int mode = 0) => unit.SetParam(host.Mode, RecordParams.EFOV_REVIEW_TSMAXVALUES_SETTINGS, new[] { status, mode, 8, 6, 0, 0, 8, 6 });
            // A fresh EFOV controller is already in PreRunning, where asking for PreRunning is
            // unchanged. Going through Exit first makes PreRunning a real change, and Acquisition
            // is taken only from PreRunning.
            Efov(3);
            Efov(0);
            Efov(1);
            host.PutFrame(10, new IVector3D(3, 4), Ramp());
            unit.Update(10.0);
            // The second acquired frame is the ramp plus 100, which keeps the two frames apart in
            // the panorama.
            host.PutFrame(20, new IVector3D(3, 4), Ramp().Select(b => (byte)(b + 100)).ToArray());
            unit.Update(20.0);

            // Review fitted to the view port, drawn with a frame that is not acquired.
            Efov(2, 1);
            // All 250. The panorama holds only the two acquired frames, so 250 never appears in
            // the expected values.
            host.PutFrame(30, new IVector3D(3, 4), Enumerable.Repeat((byte)250, 12).ToArray());
            unit.Update(30.0);

            // The panorama is the two 8 x 6 images side by side (16 x 6), shown at half size from
            // row 1: pixel (x, 1 + s) is vector x % 4, sample s of frame x / 4; the rest is black.
            var bitmap = host.Manager.Bitmaps[host.Unit];
            Assert.Equal((8, 6), (bitmap.PixelWidth, bitmap.PixelHeight));
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 8; x++)
                {
                    int s = y - 1;
                    // The 16-wide panorama is scaled by a half into 8 columns, giving 3 rows.
                    // Pixel (5, 2), for example, has s = 1, so it shows frame 1, vector 1, sample
                    // 1: 100 + 10 + 1 = 111. Rows 0, 4 and 5 fall outside and are 0.
                    byte expected = (byte)(s >= 0 && s < 3 ? 100 * (x / 4) + 10 * (x % 4) + s : 0);
                    Assert.Equal(expected, bitmap.BackBuffer[y * bitmap.Stride + x * 4 + 1]);
                }
        }

        [Fact]
        public void TFModeDispOnAStoredRecordReviewsThePanoramaSavedWithIt()
        {
            // EFOV on a view port twice the 2D port's width: status, review mode, render area, port.
            void Efov(TwoDHost h, int status, int mode = 0) =>
                ((IProcessUnit)h.Unit).SetParam(h.Mode, RecordParams.EFOV_REVIEW_TSMAXVALUES_SETTINGS, new[] { status, mode, 16, 6, 0, 0, 16, 6 });
            // Builds a host set up for EFOV. When a record is given, its saved panorama bytes are
            // copied onto the new record before `Initialize`, so the new unit can find them.
            TwoDHost Open(Record stored = null)
            {
                var h = new TwoDHost(8, 6);
                // The byte array is read from the stored record as one parameter and set as is on
                // the new one.
                if (stored != null) h.Record.SetParameter(RecordParams.CURRENT_EFOV_IMAGE_RAW_DATA, stored.GetParameter<byte[]>(RecordParams.CURRENT_EFOV_IMAGE_RAW_DATA));
                h.Cache.SetParameter(RecordParams.AQD_MAX_DISTANCE_AND_TIME, new DVector3D(0.04, 1));
                h.Mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_START, 0.0);
                h.Mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_END, 0.02);
                Assert.True(((IProcessUnit)h.Unit).Initialize());
                return h;
            }
            var live = Open();
            Efov(live, 3);
            Efov(live, 0);
            Efov(live, 1);
            live.PutFrame(10, new IVector3D(3, 4), Ramp());
            ((IProcessUnit)live.Unit).Update(10.0);
            live.PutFrame(20, new IVector3D(3, 4), Ramp().Select(b => (byte)(b + 100)).ToArray());
            ((IProcessUnit)live.Unit).Update(20.0);
            ((IProcessUnit)live.Unit).SetLinkParam(ProcessorCmdEnum.FileStart, null);

            // A second display on the stored record reviews the panorama fitted to the same port.
            var stored = Open(live.Record);
            // The second display goes straight to review, with no PreRunning or Acquisition of its
            // own.
            Efov(stored, 2, 1);
            stored.PutFrame(30, new IVector3D(3, 4), Enumerable.Repeat((byte)250, 12).ToArray());
            ((IProcessUnit)stored.Unit).Update(30.0);

            // Both frames side by side at full size: pixel (x, y) is vector x % 8 / 2, sample y / 2 of frame x / 8.
            var bitmap = stored.Manager.Bitmaps[stored.Unit];
            // The bitmap size follows the 16 x 6 EFOV port, not the 8 x 6 port of the host.
            Assert.Equal((16, 6), (bitmap.PixelWidth, bitmap.PixelHeight));
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 16; x++)
                    Assert.Equal((byte)(100 * (x / 8) + 10 * (x % 8 / 2) + y / 2), bitmap.BackBuffer[y * bitmap.Stride + x * 4 + 1]);
        }

        [Fact]
        public void TFModeDispDrawsTheFlowFrameOverTheTissueFrame()
        {
            var host = new TwoDHost(8, 6, flow: true);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            host.PutFrame(10, new IVector3D(3, 4), Ramp());
            var flow = new byte[3 * 4];
            // Index 1 * 3 + 2 is vector 1, sample 2. All other flow bytes are 0.
            flow[1 * 3 + 2] = 200;
            // The flow frame has the same time, 10, as the tissue frame and goes to the flow
            // record's output.
            host.PutFrame(10, new IVector3D(3, 4), flow, host.Flow);

            unit.Update(10.0);

            // Vector 1, sample 2 (pixels x 2..3, y 4..5) shows the flow in red; the rest the tissue in gray.
            var bitmap = host.Unit.BitmapInfo;
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 8; x++)
                {
                    bool isFlow = x / 2 == 1 && y / 2 == 2;
                    byte gray = (byte)(10 * (x / 2) + y / 2);
                    // Offset 2 is the red byte of a pixel and offset 1 the green one. Flow shows
                    // red with no green, while tissue has equal bytes. No mirroring is set here.
                    Assert.Equal(isFlow ? 200 : gray, bitmap.BackBuffer[y * bitmap.Stride + x * 4 + 2]);
                    Assert.Equal(isFlow ? 0 : gray, bitmap.BackBuffer[y * bitmap.Stride + x * 4 + 1]);
                }
        }

        [Fact]
        public void FlowStateRefreshShowsTheTissueMidwayBetweenTheLastTwoFramesUnderTheNewestFlow()
        {
            // The refresh mode is a global debug resource, so it is reset in the `finally` block
            // even when an assert fails.
            ResourceManager.SetValue(ResourceGroups.FactoryDebug, Root.FlowRefreshMode, (int)FlowRefreshMode.FlowState);
            try
            {
                var host = new TwoDHost(8, 6, flow: true);
                IProcessUnit unit = host.Unit;
                Assert.True(unit.Initialize());
                unit.SetRunMode(RunModeEnum.Live);
                // Frame k: the ramp plus 30 k; its flow at vector k, sample 2 (200 + k).
                for (int k = 1; k <= 3; k++)
                {
                    // Frame 2 is the ramp plus 60 and frame 3 the ramp plus 90, so their mean is
                    // the ramp plus 75.
                    host.PutFrame(10 * k, new IVector3D(3, 4), Ramp().Select(b => (byte)(b + 30 * k)).ToArray());
                    var flow = new byte[3 * 4];
                    // The flow point moves with k, so only the newest flow, at vector 3, may be
                    // shown.
                    flow[k * 3 + 2] = (byte)(200 + k);
                    host.PutFrame(10 * k, new IVector3D(3, 4), flow, host.Flow);
                    unit.Update(10.0 * k);
                }

                // The tissue is the mean of frames 2 and 3 (ramp + 75); vector 3, sample 2 shows flow 203.
                var bitmap = host.Unit.BitmapInfo;
                for (int y = 0; y < 6; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        bool isFlow = x / 2 == 3 && y / 2 == 2;
                        // Pixel (0, 0), for example, is expected to be 75 + 0 + 0 = 75.
                        byte gray = (byte)(75 + 10 * (x / 2) + y / 2);
                        Assert.Equal(isFlow ? 203 : gray, bitmap.BackBuffer[y * bitmap.Stride + x * 4 + 2]);
                        Assert.Equal(isFlow ? 0 : gray, bitmap.BackBuffer[y * bitmap.Stride + x * 4 + 1]);
                    }

                // With the tissue channel locked no tissue frame leads the flow: nothing new is drawn.
                host.Mode.SetParameter(RecordParams.ColorFlowLock, true);
                // Only a flow frame arrives at 40, with no tissue frame. `Update` returns null,
                // and pixel (6, 4), which is vector 3, sample 2, keeps its red 203.
                host.PutFrame(40, new IVector3D(3, 4), new byte[3 * 4], host.Flow);
                Assert.Null(unit.Update(40.0));
                Assert.Equal(203, bitmap.BackBuffer[4 * bitmap.Stride + 6 * 4 + 2]);
            }
            finally
            {
                ResourceManager.SetValue(ResourceGroups.FactoryDebug, Root.FlowRefreshMode, 0);
            }
        }

        [Fact]
        public void FrozenDisplayReviewsACachedFrameAndAutoFreezeStopsDrawing()
        {
            var host = new TwoDHost(8, 6);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            unit.SetRunMode(RunModeEnum.Live);
            for (int k = 1; k <= 3; k++)
            {
                host.PutFrame(10 * k, new IVector3D(3, 4), Ramp().Select(b => (byte)(b + 30 * k)).ToArray());
                unit.Update(10.0 * k);
            }
            var bitmap = host.Unit.BitmapInfo;
            // Byte 1 is the green of pixel (0, 0): ramp value 0 plus 90 from frame 3.
            Assert.Equal(90, bitmap.BackBuffer[1]);

            // Frozen, the host reviews frame 1; after the view manager's auto freeze nothing is drawn.
            unit.SetRunMode(RunModeEnum.Freeze);
            // Frozen, an update at time 10 draws the cached frame 1, which is 0 + 30.
            unit.Update(10.0);
            Assert.Equal(30, bitmap.BackBuffer[1]);
            // The auto-freeze event is raised on the tissue mode record.
            host.Mode.Raise(Alsaren.DataManager.UpdateIdEnum.P_ViewMan_AutoFreeze, null);
            // Time 30 would show 90 if it were drawn, so 30 staying proves nothing was drawn.
            unit.Update(30.0);
            Assert.Equal(30, bitmap.BackBuffer[1]);
        }

        [Theory]
        [InlineData("EI", 1)]
        [InlineData("SWEI", 2)]
        [InlineData("ATI", 1)]
        public void ElastographyAndAttenuationFramesAreDrawnOverTheTissue(string kind, int shownTissue)
        {
            // The fourth argument is `flowKind`, so the overlay record is EI, SWEI or ATI while
            // the tissue mode stays `Tissue2D`.
            var host = new TwoDHost(8, 6, flow: true, kind == "EI" ? ModeType.EI : kind == "SWEI" ? ModeType.SWEI : ModeType.ATI);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            unit.SetRunMode(RunModeEnum.Live);
            var overlay = new byte[3 * 4];
            overlay[1 * 3 + 2] = 200;
            // The overlay frame at 10 is both written to the output and added to the overlay
            // record's raw input.
            host.Flow.RawInput.Add(host.PutFrame(10, new IVector3D(3, 4), overlay, host.Flow));
            for (int k = 1; k <= 2; k++)
            {
                host.PutFrame(10 * k, new IVector3D(3, 4), Ramp().Select(b => (byte)(b + 30 * k)).ToArray());
                unit.Update(10.0 * k);
            }

            // Vector 1, sample 2 shows the overlay of 10 s in red; a new tissue frame alone is
            // drawn under SWEI only, the others wait for a new overlay frame.
            var bitmap = host.Unit.BitmapInfo;
            Assert.Equal((200, 0), (bitmap.BackBuffer[4 * bitmap.Stride + 2 * 4 + 2], bitmap.BackBuffer[4 * bitmap.Stride + 2 * 4 + 1]));
            // Pixel (0, 0) has ramp value 0, so green is 30 for the tissue frame at 10 and 60 for
            // the one at 20.
            Assert.Equal(30 * shownTissue, bitmap.BackBuffer[1]);
        }

        [Fact]
        public void PmviAccumulatesBrightSamplesInTheColourOfTheirCineTimeAndIsRestoredFromTheRecord()
        {
            // A 4 x 4 port over 4 vectors of 4 samples gives one pixel per sample.
            var host = new TwoDHost(4, 4, kind: ModeType.CBI);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            unit.SetParam(host.Mode, RecordParams.IsRPMVIImagingOn, true);
            // A cine range of 0..40 is what maps frame times to colours.
            unit.SetParam(host.Mode, ParamPack3.CineStart, 0.0);
            unit.SetParam(host.Mode, ParamPack3.CineEnd, 40.0);
            unit.SetRunMode(RunModeEnum.RtiOn);
            // Frame k: 20, with 200 at vector k, sample k.
            for (int k = 1; k <= 3; k++)
            {
                var data = Enumerable.Repeat((byte)20, 16).ToArray();
                // Index k * 4 + k puts the bright sample on the diagonal pixel (k, k).
                data[k * 4 + k] = 200;
                host.PutFrame(10 * k, new IVector3D(4, 4), data);
                unit.Update(10.0 * k);
            }

            // Frame 1 as it is, then the bright sample of 20 s in 127 (20 / 40 x 255), of 30 s in 191.
            var bitmap = host.Unit.BitmapInfo;
            // Pixel 0 stays 20 and pixel 1 keeps frame 1's 200. Pixel 2 is 20 / 40 * 255 = 127.5,
            // truncated to 127, and pixel 3 is 30 / 40 * 255 = 191.25, truncated to 191.
            Assert.Equal(new[] { 20, 200, 127, 191 }, new[] { 0, 1, 2, 3 }.Select(i => (int)bitmap.BackBuffer[i * bitmap.Stride + i * 4 + 1]));
            object time = null;
            unit.CalcParameter(host.Mode, RecordParams.PulmonaryVascularityIndex_TimeIndex, new[] { 2, 2 }, ref time);
            // At pixel (2, 2), colour 127 maps back to 127 / 255 * 40, about 19.92, rather than
            // 20, because the truncation is carried back.
            Assert.Equal(127 / 255.0 * 40, (double)time, 9);

            // Saved with the record, the PMVI image is restored by a display opened on it (its
            // first frame and colour map, as the first display saved them) and drawn.
            host.Mode.SetParameter(RecordParams.HAS_SAVED_PMVI, true);
            host.Mode.SetParameter(RecordParams.PMVIEnable, true);
            // The second unit gets the same record, mode and render manager but a fresh cache. It
            // gets no process level and no `ImagePP` argument.
            IProcessUnit reopened = Made.Unit<TFModeDispImpl>(ProcessUnitNames.TFModeDisp.Name);
            reopened.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, host.Record);
            reopened.SetLinkParam(ProcessorCmdEnum.ConnInputItem, host.Mode);
            reopened.SetLinkParam(ProcessorCmdEnum.ConnOutputItem, new RenderCache());
            reopened.SetLinkParam(ProcessorCmdEnum.RenderManager, host.Manager);
            reopened.SetViewPort(new IntRect(0, 0, 4, 4));
            Assert.True(reopened.Initialize());
            reopened.Update(30.0);
            var restored = ((TFModeDispImpl)reopened).BitmapInfo;
            Assert.Equal(new[] { 20, 200, 127, 191 }, new[] { 0, 1, 2, 3 }.Select(i => (int)restored.BackBuffer[i * restored.Stride + i * 4 + 1]));
        }

        [Fact]
        public void TheSecondaryScreenShowsTheTissueWithoutTheFlow()
        {
            var host = new TwoDHost(8, 6, flow: true);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            var secondary = new RenderManager();
            // The secondary screen is given as its own render manager, and its bitmap is found
            // there under the same unit.
            unit.SetParam(host.Mode, GraphParams.SecondaryCompState, secondary);
            host.PutFrame(10, new IVector3D(3, 4), Ramp());
            host.PutFrame(10, new IVector3D(3, 4), Enumerable.Repeat((byte)200, 12).ToArray(), host.Flow);

            unit.Update(10.0);

            // Pixel (2, 4): flow (red 200) on the main screen, tissue (gray 12) on the secondary one.
            var main = host.Unit.BitmapInfo;
            var second = secondary.Bitmaps[host.Unit];
            Assert.Equal((200, 0), (main.BackBuffer[4 * main.Stride + 2 * 4 + 2], main.BackBuffer[4 * main.Stride + 2 * 4 + 1]));
            // Pixel (2, 4) is vector 1, sample 2, ramp value 12. It is gray on the secondary
            // screen even though every flow byte is 200.
            Assert.Equal((12, 12), (second.BackBuffer[4 * second.Stride + 2 * 4 + 2], second.BackBuffer[4 * second.Stride + 2 * 4 + 1]));
        }

        [Fact]
        public void PostProcessingExportsEachFlowImageUpToTheLastRawFlowFrame()
        {
            var host = new TwoDHost(8, 6, flow: true);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            var exported = new System.Collections.Generic.List<string>();
            // The export callback records only the time string and ignores the bitmap.
            unit.SetParam(host.Mode, RecordParams.DumpFlowImage, (Action<string, Alsaren.Render.NativeBitmap>)((time, _) => exported.Add(time)));
            for (int k = 1; k <= 2; k++)
            {
                host.PutFrame(10 * k, new IVector3D(3, 4), Ramp());
                host.Flow.RawInput.Add(host.PutFrame(10 * k, new IVector3D(3, 4), Enumerable.Repeat((byte)(100 * k), 12).ToArray(), host.Flow));
            }
            // Post-processing is switched on after all frames are in place.
            unit.SetRunMode(RunModeEnum.PostProcessing);

            foreach (var time in new[] { 10.0, 20.0, 10.0 })
                unit.Update(time);

            // Times are formatted with three decimals. Going back to 10 after 20 exports nothing
            // more, so the list holds two entries.
            Assert.Equal(new[] { "10.000", "20.000" }, exported);
        }

        [Fact]
        public void SuppressedFlowIsLeftOutWithRealTimeImagingOff()
        {
            var host = new TwoDHost(8, 6, flow: true);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            // Suppression is read from the process manager that was given to the render manager.
            host.Process.IsFlowSuppressed = true;
            unit.SetRunMode(RunModeEnum.RtiOff);
            host.PutFrame(10, new IVector3D(3, 4), Ramp());
            host.PutFrame(10, new IVector3D(3, 4), Enumerable.Repeat((byte)200, 12).ToArray(), host.Flow);

            unit.Update(10.0);

            // Only the tissue is drawn: the pixel of vector 1, sample 2 stays gray (12).
            var bitmap = host.Unit.BitmapInfo;
            // Red and green are equal at 12, so pixel (2, 4) shows the tissue ramp and not the 200
            // flow.
            Assert.Equal(12, bitmap.BackBuffer[4 * bitmap.Stride + 2 * 4 + 2]);
            Assert.Equal(12, bitmap.BackBuffer[4 * bitmap.Stride + 2 * 4 + 1]);
        }

        [Fact]
        public void FlowVelocityQueriesSucceedWithoutAValueWhereNoCalculatorRuns()
        {
            var host = new TwoDHost(8, 6);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            object value = null;

            // The flow-velocity calculator exists on Windows only; here the query succeeds empty.
            Assert.Equal(ProcessMgr.RunResult.Success, unit.CalcParameter(host.Mode, RecordParams.ULTSpeed, new[] { 0.5, 0.5 }, ref value));
            Assert.Null(value);
            // A query nobody handles gives the tilt mask as result; a foreign model is refused.
            Assert.Equal((ProcessMgr.RunResult)16, unit.CalcParameter(host.Mode, RecordParams.HeartIndex, null, ref value));
            // The record passed is a new `Flow2D` one, not the unit's connected tissue mode.
            Assert.Equal(ProcessMgr.RunResult.WrongModelCategory, unit.CalcParameter(new ModeRecord(ModeType.Flow2D), RecordParams.ULTSpeed, null, ref value));
        }

        [Fact]
        public void AutoNTEllipseKeyPointsAreFractionsOfTheViewPort()
        {
            // Centre (50, 40), major axis 20 upright (angle 0), minor axis 10, view port 100 x 80:
            // major-axis ends first, then minor-axis ends.
            var points = GeometryUtility.GetEllipseKeyPoints(50, 40, 0, 20, 10, new IntRect(0, 0, 100, 80));

            // With the major axis upright and half-length 10, its ends are y = 50 and y = 30,
            // which over 80 give 0.625 and 0.375. The minor ends, x = 45 and x = 55, give 0.45 and
            // 0.55 over 100. Rounding to 9 places removes floating-point noise.
            Assert.Equal(new[] { 0.5, 0.625, 0.5, 0.375, 0.45, 0.5, 0.55, 0.5 }, points.Select(p => Math.Round(p, 9)));
            // The line's ends, (50, 20) and (100, 80), are divided by the port's 100 x 80.
            Assert.Equal(new[] { 0.5, 0.25, 1.0, 1.0 }, GeometryUtility.GetLineKeyPoints(50, 20, 100, 80, new IntRect(0, 0, 100, 80)));
        }

        [Fact]
        public void URMDisplayModeFollowsWhichRecordIsURM()
        {
            var urm = new ModeRecord(ModeType.URM);
            var tissue = new ModeRecord(ModeType.Tissue2D);

            // A URM record alone is Single, and a tissue record paired with a URM one is
            // Synchronized. Both other shown pairs give Other, including URM paired with tissue.
            Assert.Equal(URMDisplayMode.Single, UrmImgUtil.GetUrmDisplayMode(urm, null));
            Assert.Equal(URMDisplayMode.Synchronized, UrmImgUtil.GetUrmDisplayMode(tissue, urm));
            Assert.Equal(URMDisplayMode.Other, UrmImgUtil.GetUrmDisplayMode(tissue, new ModeRecord(ModeType.Flow2D)));
            Assert.Equal(URMDisplayMode.Other, UrmImgUtil.GetUrmDisplayMode(urm, tissue));
        }
    }
}
