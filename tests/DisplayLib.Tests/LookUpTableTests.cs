/*
 * Exercises the ImagelutProxyImpl made by ProcessModuleFactory. CreateTables wires a tissue mode
 * record and a flow mode record into a Record and enables data kinds, then each test calls
 * Initialize and reads tables or parameters. Saved color tables in the record replace the
 * generated tissue and flow maps, and setting parameters regenerates tables. Listeners on the
 * static Logger.LineWritten event catch error and warning lines around the calls and are removed
 * in finally, so later tests do not feed them.
 */
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.ImageMapLib;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib;
using Xunit;
using Record = Alsaren.DataManager.Records.Record;

namespace DisplayLib.Tests
{
    public class LookUpTableTests : NativeCallbackScope
    {
        /// <summary>The host's part: a record with a B mode record and a flow mode record.</summary>
        private static ImagelutProxyImpl CreateTables(Record record, CDE_DataType kinds)
        {
            // B mode is added before flow, so ModeRecords[0] is the tissue record that the frame
            // rate test sets.
            var lut = (ImagelutProxyImpl)ProcessModuleFactory.Instance.CreateImagelutProxy(new ImagePP());
            var tissue = new ModeRecord(ModeType.BMode);
            var flow = new ModeRecord(ModeType.Flow2D);
            record.ModeRecords.Add(tissue);
            record.ModeRecords.Add(flow);
            lut.SetModeRecord(tissue);
            lut.SetFlowModeRecord(flow);
            lut.Enabled = kinds;
            return lut;
        }

        [Fact]
        public void LinearTissueMapIsAGrayRamp()
        {
            var lut = CreateTables(new Record(), CDE_DataType.All);
            lut.Initialize();

            var result = lut.SetParameterId(CodeCommandEnum.TISSUECOLORMAP_CODE, "LinearMap", CDE_DataType.Fundamental);
            Assert.True(lut.GetTable(CodeTableEnum.TISSUE, out ColorTable table));

            Assert.True(ProcessMgr.ResultCheck.SUCCEEDED(result), result.ToString());
            IValueAccessor<uint> entries = table;
            // Entry i must be gray i in its low three bytes, so 0x80 gives 0x808080; the top byte
            // is masked off and not checked.
            for (int i = 0; i < 256; i++)
                Assert.Equal((uint)(i | i << 8 | i << 16), entries[i] & 0xFFFFFF);
        }
    
        [Fact]
        public void SavedGrayMapOfAReviewedRecordIsTheTissueTable()
        {
            // 256 RGB triples, an inverted gray map: entry i is 255 - i.
            var saved = new byte[3 * 256];
            // Byte k belongs to triple k / 3, so triple j holds 255 - j in all three channels and
            // entry 0 is white.
            for (int i = 0; i < saved.Length; i++)
                saved[i] = (byte)(255 - i / 3);
            var record = new Record();
            record.SetParameter(RecordParams.RsvTissueColorTable, saved);
            var lut = CreateTables(record, CDE_DataType.All);
            lut.Initialize();

            Assert.True(lut.GetTable(CodeTableEnum.TISSUE, out ColorTable table));
            IValueAccessor<uint> entries = table;
            for (int i = 0; i < 256; i++)
            {
                uint v = (uint)(255 - i);
                Assert.Equal(v | v << 8 | v << 16, entries[i] & 0xFFFFFF);
            }
        }

        [Fact]
        public void SavedFlowMapOfAReviewedRecordIsTheFlowTable()
        {
            // 65536 RGB triples, one per flow and energy index: entry i is gray i & 0xFF.
            var saved = new byte[3 * 65536];
            // Triple j holds (byte)j, so entry i is gray i & 0xFF; entry 300 is 0x2C2C2C.
            for (int i = 0; i < saved.Length; i++)
                saved[i] = (byte)(i / 3);
            var record = new Record();
            record.SetParameter(RecordParams.RsvFlowColorTable, saved);
            record.SetParameter(ParamCategoryEnum.Color, RecordParams.FunctionMask, (int)CDE_DataType.Flow); // only the flow map saved
            var lut = CreateTables(record, CDE_DataType.All);
            lut.Initialize();

            Assert.True(lut.GetTable(CodeTableEnum.FLOW_32, out ColorTable table));
            IValueAccessor<uint> entries = table;
            // Every 97th of the 65536 entries is checked, which still spreads the checks over both
            // index bytes.
            for (int i = 0; i < 65536; i += 97)
            {
                uint v = (uint)(i & 0xFF);
                Assert.Equal(v | v << 8 | v << 16, entries[i] & 0xFFFFFF);
            }
        }

        [Fact]
        public void FundamentalBrightnessAndFlowPersistenceTableFollowTheirSettings()
        {
            var lut = CreateTables(new Record(), CDE_DataType.All);
            lut.Initialize();

            lut.SetParameterId(CodeCommandEnum.COMPRESS_CODE, 0.5, CDE_DataType.Fundamental);
            // The value set with COMPRESS_CODE is read back under CODE_COMPRESS for the same data
            // kind.
            lut.GetParameterId(CodeCommandEnum.CODE_COMPRESS, out object brightness, CDE_DataType.Fundamental);

            // No flow persistence algorithm configured: the flow one is used, its table made.
            Assert.Equal(0.5, (double)brightness);
            Assert.True(lut.GetTable(CodeTableEnum.PROCESSED_FLOW, out ColorTable _));
        }

        [Fact]
        public void EngineParametersOfEveryKindAreReadUnderAKnownMode()
        {
            var errors = new System.Collections.Generic.List<string>();
            System.Action<System.Diagnostics.TraceLevel, string> listener = (level, text) => { if (level == System.Diagnostics.TraceLevel.Error) errors.Add(text); };
            // The listener is subscribed before the proxy is made, so errors from its creation,
            // from Initialize and from both map changes are collected.
            Logger.LineWritten += listener;
            try
            {
                var lut = CreateTables(new Record(), CDE_DataType.All);
                lut.Initialize();
                lut.SetParameterId(CodeCommandEnum.HARMONICCOLORMAP_CODE, "Map1", CDE_DataType.All);
                lut.SetParameterId(CodeCommandEnum.DOPPLERCOLORMAP_CODE, "Map2", CDE_DataType.All);
                lut.GetTable(CodeTableEnum.TEXT, out ColorTable _);
            }
            finally
            {
                Logger.LineWritten -= listener;
            }

            // Only this message fails the test; other error lines may appear.
            Assert.DoesNotContain(errors, line => line.Contains("unknown or illegal mode"));
        }

        [Fact]
        public void TfaTissueTableHoldsThePeakOnceACaptureTimeIsSet()
        {
            var record = new Record();
            record.SetParameter(RecordParams.R32_CUR_TIME_AND_DATE, 12.5);
            var lut = CreateTables(record, CDE_DataType.All);
            lut.Initialize();

            lut.SetParameterId(CodeCommandEnum.TFA_TISSUE_DR_TYPE, ImageLutDefines.cstrBpersistAlgorithm0, CDE_DataType.TissSonoCT);
            Assert.True(lut.GetTable(CodeTableEnum.PROCESSED_TISSUE, out ColorTable table));

            IValueAccessor<byte> bytes = table;
            Assert.Equal(65536, table.Length);
            // The 65536-byte table is indexed by two bytes, the low index plus the high index
            // times 256, and holds the larger of the two: 40 and 90 give 90, and 200 and 3 give
            // 200.
            Assert.Equal(90, bytes[40 + 90 * 256]);
            Assert.Equal(200, bytes[200 + 3 * 256]);
        }

        [Fact]
        public void InterFrameTimeComesFromTheFrameRateOrFallsBackTo50PerSecond()
        {
            var record = new Record();
            var lut = CreateTables(record, CDE_DataType.All);
            // The rate is set on the tissue record after wiring and before Initialize.
            record.ModeRecords[0].SetParameter(RecordParams.GetFrameRate, 25.0);
            lut.Initialize();
            IFlowValueAccessor accessor = lut;

            // With true the time is 1 / 25 = 0.04 s from the set rate. With false it is the 1 / 50
            // = 0.02 s fallback. Both are compared to 12 decimals.
            Assert.Equal(0.04, accessor.GetInterFrameTime(true), 12);
            Assert.Equal(0.02, accessor.GetInterFrameTime(false), 12);
        }

        [Fact]
        public void NativeLogLinesReachTheLogger()
        {
            var lines = new System.Collections.Generic.List<string>();
            System.Action<System.Diagnostics.TraceLevel, string> listener = (level, text) => { if (level == System.Diagnostics.TraceLevel.Warning) lines.Add(text); };
            Logger.LineWritten += listener;
            try
            {
                AndroidNativeLogManager.ConnectToNativeLogger();
                AndroidNativeLogManager.DisconnectFromNativeLogger();
            }
            finally
            {
                Logger.LineWritten -= listener;
            }

            // Connecting is expected to log exactly this one warning line; disconnecting adds none
            // at that level.
            Assert.Equal(new[] { "NAT: logger: callback attached for level 1" }, lines);
        }
    }
}
