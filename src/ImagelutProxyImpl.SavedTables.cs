/*
 * Loads saved lookup tables from the current record into this instance's reserved tissue, flow,
 * arbitration, flow-code and TFA tables, and then triggers a flow-color update. ReadTables holds
 * the encoder mutex throughout. Each table group is read only when its bit is set both in the
 * record's Color FunctionMask and in the requested data type. A table is adopted only when its
 * byte length matches what the format or algorithm expects. ConvertColorTable packs RGB byte
 * triplets into 32-bit entries, and SaveColorTable unpacks them back. The two IDataAccessProvider
 * members forward to the base class.
 */
using Alsaren.Core;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using VideoStatusInspectorCSLib;
using Alsaren.ImageMapLib;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public partial class ImagelutProxyImpl : ImagelutProxy, IFlowValueAccessor, IDataAccessProvider
    {
        /// <summary>
        /// Static, so one lock object and one counter are shared by every instance of the class.
        /// </summary>
        private static object _resourceMutex = new object();
        private static int _counter = 0;

        /// <summary>
        /// A single empty array shared by all instances.
        /// </summary>
        private static readonly double[] InvalidFlowPrfs = new double[0];

        /// <summary>
        /// dataType chooses which table groups are considered. Several paths return early and then
        /// skip every later group and the final DoUpdateFlowColor call: no record, a live record, a
        /// missing tissue table, or a missing Ens1 flow table.
        /// </summary>
        private void ReadTables(CDE_DataType dataType)
        {
            using (new MonitorWait(_encoderMutex))
            {
                if (_record == null)
                {
                    return;
                }

                // The flag starts true. It becomes false only when Ens4 is enabled and the stored
                // algorithm name is empty or not valid. The TFA tissue table section further down
                // needs it to be true.
                var tfaTissuePersistenceChanged = true;
                if (EnabledParamFor(dataType, CDE_DataType.Ens4))
                {
                    // The current field values are passed as the second argument, so these reads
                    // fall back to what the instance already holds.
                    _tfaTissuePersistence = ParamFromDataManager(RecordParams.TfaTissuePersistence, _tfaTissuePersistence);
                    _tfaTissueNoiseLevel = ParamFromDataManager(RecordParams.TfaTissueNoiseLevel, _tfaTissueNoiseLevel);
                    var tfaTissueAlgorithmName = ParamFromDataManager(RecordParams.TfaTissueAlgorithm, string.Empty);
                    if (!string.IsNullOrEmpty(tfaTissueAlgorithmName))
                    {
                        // Only a valid algorithm name replaces the stored one. An invalid name
                        // keeps the old name and blocks the saved TFA tissue table.
                        tfaTissuePersistenceChanged = _tfaTissueAlgorithms.isValid(tfaTissueAlgorithmName);
                        if (tfaTissuePersistenceChanged)
                            _tfaTissueAlgorithmName = tfaTissueAlgorithmName;
                    }
                    else
                        tfaTissuePersistenceChanged = false;
                }

                var tfaFlowPersistenceChanged = true;
                if (EnabledParamFor(dataType, CDE_DataType.Ens5))
                {
                    // Same pattern as the tissue block. The flow flag gates the TFA flow table
                    // section.
                    _tfaFlowPersistence = ParamFromDataManager(RecordParams.TfaFlowPersistence, _tfaFlowPersistence);
                    var tfaFlowAlgorithmName = ParamFromDataManager(RecordParams.TfaFlowAlgorithm, string.Empty);
                    if (!string.IsNullOrEmpty(tfaFlowAlgorithmName))
                    {
                        tfaFlowPersistenceChanged = _tfaFlowAlgorithms.isValid(tfaFlowAlgorithmName);
                        if (tfaFlowPersistenceChanged)
                            _tfaFlowAlgorithmName = tfaFlowAlgorithmName;
                    }
                    else
                        tfaFlowPersistenceChanged = false;
                }

                // live re-capture should not use the saved color maps
                if (_isLiveRecord)
                    return;

                // oColorTable is reused by ref for every table read below.
                object oColorTable = null;
                var paramReadMask = new Mask(0);

                // If the record has no mask, all bits are set and written back as a temporary
                // parameter, so every enabled group is read.
                if (_record.TryGetParameter(ParamCategoryEnum.Color, RecordParams.FunctionMask, out int paramReadMaskBits))
                    paramReadMask.Init(paramReadMaskBits);
                else
                {
                    paramReadMask.SetAll();
                    _record.SetParameter(ParamCategoryEnum.Color, RecordParams.FunctionMask, paramReadMask.GetMask());
                    _record.SetTemporary(ParamCategoryEnum.Color, RecordParams.FunctionMask);
                }

                // Ens6 fills reserved tissue slot 2.
                if (paramReadMask.IsSet(CDE_DataType.Ens6))
                {
                    if (EnabledParamFor(dataType, CDE_DataType.Ens6))
                    {
                        ParamFromDataMgr(RecordParams.RsvTissueColorTable, RecordParams.RsvFlashTisTable, ref oColorTable);
                        // A missing table ends the whole method, not just this group.
                        if (oColorTable == null)
                            return;

                        var colorTable = (byte[])oColorTable;
                        // 1536 or 768 bytes mean 512 or 256 RGB entries. For example, 768 / 3 =
                        // 256 entries are converted into a 1024-entry table that is allocated on
                        // first use.
                        if (colorTable.Length == 3 * 512 || colorTable.Length == 3 * 256)
                        {
                            if (_rsvColorTableTissueBase[2] == null)
                                _rsvColorTableTissueBase[2] = new ColorTable(1024);

                            ConvertColorTable(colorTable, _rsvColorTableTissueBase[2],
                                colorTable.Length / 3);
                            _useRsvTissue[2] = true;
                            _anyChanges.Clear(CDE_DataType.Ens6);
                        }
                    }
                }

                // This group runs when Ens0 is in the mask and either Ens0 or Ens7 is requested.
                // It fills reserved tissue slot 0.
                if (paramReadMask.IsSet(CDE_DataType.Ens0)
                    && (EnabledParamFor(dataType, CDE_DataType.Ens0) || EnabledParamFor(dataType, CDE_DataType.Ens7)))
                {
                    ParamFromDataMgr(RecordParams.RsvTissueColorTable, RecordParams.TisSwOfTable, ref oColorTable);
                    if (oColorTable == null)
                    {
                        if (_tissueType != "")
                            ParamFromDataMgr(RecordParams.RsvTissueColorTable, RecordParams.TisSwOfTable, ref oColorTable);
                        if (oColorTable == null)
                            return;
                    }
                    byte[] colorTable = (byte[])oColorTable;

                    if (colorTable.Length == 3 * 512)
                    {
                        Logger.WriteLineError("map size is error");
                        return;
                    }

                    if (colorTable.Length == 3 * 512 || colorTable.Length == 3 * 256)
                    {
                        if (_rsvColorTableTissueBase[0] == null)
                            _rsvColorTableTissueBase[0] = new ColorTable(1024);
                        ConvertColorTable(colorTable, _rsvColorTableTissueBase[0], colorTable.Length / 3);
                        _useRsvTissue[0] = true;
                        _anyChanges.Clear(CDE_DataType.Ens0);
                    }

                    // The ATO step runs only for Ens0 and only while _tissueATO is set.
                    if (EnabledParamFor(dataType, CDE_DataType.Ens0))
                    {
                        if (_tissueATO)
                        {
                            ParamFromDataMgr(RecordParams.RsvPupTissueATO, RecordParams.RsvPupTissueATO, ref oColorTable);
                            if (oColorTable == null && _tissueType != "")
                            {
                                ParamFromDataMgr(RecordParams.RsvPupTissueATO, RecordParams.RsvPupTissueATO, ref oColorTable);
                            }
                            if (oColorTable != null)
                            {
                                colorTable = (byte[])oColorTable;
                                // The ATO table must be 768 bytes, which is 256 RGB entries. It is
                                // converted into the non-ATO base, and slot 0 of the reserved
                                // tissue table is copied into the working tissue base.
                                if (colorTable.Length == 3 * 512 / 2)
                                {
                                    ConvertColorTable(colorTable, _colorTableTissueNonATOBase, colorTable.Length / 3);
                                    _colorTableTissueBase[0].CopyFrom(_rsvColorTableTissueBase[0], 1024);
                                    _hasColorTableTissueNonATO = true;
                                }
                                else
                                {
                                    // A wrong size or a missing table turns ATO off for this
                                    // instance.
                                    _tissueATO = false;
                                }
                            }
                            else
                            {
                                _tissueATO = false;
                            }
                        }
                    }
                }

                // Ens7 fills reserved tissue slot 1. It tries the main-table key first and falls
                // back to TisSwOfTable.
                if (
                    paramReadMask.IsSet(CDE_DataType.Ens7)
                    && EnabledParamFor(dataType, CDE_DataType.Ens7)
                )
                {
                    ParamFromDataMgr(RecordParams.RsvTissueColorTable, RecordParams.MainTisSwOfTable, ref oColorTable);
                    if (oColorTable == null)
                        ParamFromDataMgr(RecordParams.RsvTissueColorTable, RecordParams.TisSwOfTable,
                            ref oColorTable);

                    // As with the other tissue groups, a missing table ends the method.
                    if (oColorTable == null)
                        return;

                    byte[] colorTable = (byte[])oColorTable;

                    if (colorTable.Length == 3 * 512 || colorTable.Length == 3 * 256)
                    {
                        if (_rsvColorTableTissueBase[1] == null)
                            _rsvColorTableTissueBase[1] = new ColorTable(1024);
                        ConvertColorTable(colorTable, _rsvColorTableTissueBase[1], colorTable.Length / 3);
                        _useRsvTissue[1] = true;
                        _anyChanges.Clear(CDE_DataType.Ens7);
                    }
                }

                // The energy-flow bit length is shared by the Ens1–Ens3 and Ens5 groups. It is
                // read when any of them applies.
                if ((paramReadMask.IsSet(CDE_DataType.Ens1 | CDE_DataType.Ens2 | CDE_DataType.Ens3)
                     && EnabledParamFor(dataType, CDE_DataType.Ens1 | CDE_DataType.Ens2 | CDE_DataType.Ens3))
                    || (paramReadMask.IsSet(CDE_DataType.Ens5)
                        && EnabledParamFor(dataType, CDE_DataType.Ens5)))
                {
                    _powBitLength = ParamFromDataManager(RecordParams.EnergyFlowBitPerPixel, _powBitLength);
                    // A stored value of 0 is replaced by 8 and written back to the record.
                    if (_powBitLength == 0)
                    {
                        _powBitLength = 8;
                        ParamToDataMgr(RecordParams.EnergyFlowBitPerPixel, _powBitLength, false);
                    }
                }

                // Ens1 expects 65536 RGB entries, which is 196608 bytes, converted into flow base
                // slot 0.
                if (paramReadMask.IsSet(CDE_DataType.Ens1) &&
                    (EnabledParamFor(dataType, CDE_DataType.Ens1)))
                {
                    ParamFromDataMgr(RecordParams.RsvFlowColorTable, RecordParams.RsvFlowColorTable,
                        ref oColorTable);
                    if (oColorTable == null)
                    {
                        // A missing flow table disables EP flow for Ens1, Ens2 and Ens3 together
                        // and ends the method.
                        UseEpFlow(false, CDE_DataType.Ens1 | CDE_DataType.Ens2 | CDE_DataType.Ens3);
                        return;
                    }

                    if (oColorTable != null)
                    {
                        var colorTable = (byte[])oColorTable;
                        if (colorTable.Length == 65536 * 3)
                        {
                            ConvertColorTable(colorTable, _rsvColorTableFlowBase[0], 65536);
                            UseEpFlow(true, CDE_DataType.Ens1);
                            _anyChanges.Clear(CDE_DataType.Ens1);
                        }
                        else
                        {
                            // A wrong size disables the same three groups and logs an error, but
                            // reading continues with the next group.
                            UseEpFlow(false, CDE_DataType.Ens1 | CDE_DataType.Ens2 | CDE_DataType.Ens3);
                            Logger.WriteLineError("size of color map is error");
                        }
                    }
                }

                // The Ens3 arbitration table is copied as raw bytes, with no RGB conversion.
                if (paramReadMask.IsSet(CDE_DataType.Ens3) &&
                    (EnabledParamFor(dataType, CDE_DataType.Ens3)))
                {
                    object oArbParameters = null;
                    ParamFromDataMgr(RecordParams.FlowArbPAR, RecordParams.FlowArbPAR, ref oArbParameters);
                    if (oArbParameters != null)
                    {
                        // An empty algorithm name falls back to ColorFlowWK, which is stored back
                        // in the record.
                        var arbitrationAlgorithm = ParamFromDataManager(RecordParams.FlowArbParType, string.Empty);
                        if (!string.IsNullOrEmpty(arbitrationAlgorithm))
                        {
                            _flowArbAlgorithmName = arbitrationAlgorithm;
                        }
                        else
                        {
                            _flowArbAlgorithmName = "ColorFlowWK";
                            ParamToDataMgr(RecordParams.FlowArbParType, _flowArbAlgorithmName, false);
                        }

                        if (_flowArbAlgorithms.isValid(_flowArbAlgorithmName))
                        {
                            var tableLength = _flowArbAlgorithms.tableLength(_flowArbAlgorithmName);
                            var colorTable = (byte[])oArbParameters;
                            // The data is adopted only when its length equals the algorithm's
                            // table length. The table is allocated on first use with that length.
                            if (colorTable.Length == tableLength)
                            {
                                if (_rsvArbTable == null)
                                    _rsvArbTable = new ColorTable(tableLength);

                                _rsvArbTable.CopyFrom(colorTable, tableLength);
                                UseEpFlow(true, CDE_DataType.Ens3);
                                _anyChanges.Clear(CDE_DataType.Ens3);
                            }
                            else
                            {
                                UseEpFlow(false, CDE_DataType.Ens3);
                                Logger.WriteLineError("size of color arbitration lut is error");
                            }
                        }
                        else
                            UseEpFlow(false, CDE_DataType.Ens3);
                    }
                    else
                        UseEpFlow(false, CDE_DataType.Ens3);
                }

                // Ens2 builds the flow-code table, which is always twice the algorithm's table
                // length.
                if (paramReadMask.IsSet(CDE_DataType.Ens2) && (EnabledParamFor(dataType, CDE_DataType.Ens2)))
                {
                    object oFlowFtParameters = null;
                    ParamFromDataMgr(RecordParams.FlowEncChroma, RecordParams.FlowEncChroma, ref oFlowFtParameters);
                    if (oFlowFtParameters != null)
                    {
                        // An empty encoder name falls back to ColorFlowCR, which is written back
                        // to the record.
                        var flowEncAlg = ParamFromDataManager(RecordParams.FlowEncType, string.Empty);
                        if (!string.IsNullOrEmpty(flowEncAlg))
                        {
                            _flowEncAlgorithmName = flowEncAlg;
                        }
                        else
                        {
                            _flowEncAlgorithmName = "ColorFlowCR";
                            ParamToDataMgr(RecordParams.FlowEncType, _flowEncAlgorithmName, false);
                        }
                        _paramReadMask.Set(CDE_DataType.Ens2);
                        System.Diagnostics.Debug.Assert(_flowEncAlgorithmName == "ColorFlowCR");

                        if (_flowEncAlgorithms.isValid(_flowEncAlgorithmName))
                        {
                            var tableLength = _flowEncAlgorithms.tableLength(_flowEncAlgorithmName);
                            var colorTable = (byte[])oFlowFtParameters;
                            // For an FB algorithm, one saved array holds the whole table. With a
                            // table length of 256, it must be 512 bytes.
                            if (_flowEncAlgorithms.isFB(_flowEncAlgorithmName))
                            {
                                if (colorTable.Length == tableLength * 2)
                                {
                                    // An existing table is resized and reused rather than
                                    // reallocated.
                                    if (_rsvFlowCodeTable != null)
                                    {
                                        _rsvFlowCodeTable.Resize(tableLength * 2);
                                    }
                                    else
                                    {
                                        _rsvFlowCodeTable = new ColorTable(tableLength * 2);
                                    }
                                    _rsvFlowCodeTable.CopyFrom(colorTable, tableLength * 2);
                                    UseEpFlow(true, CDE_DataType.Ens2);
                                    _anyChanges.Clear(CDE_DataType.Ens2);
                                }
                                else
                                {
                                    UseEpFlow(false, CDE_DataType.Ens2);
                                    Logger.WriteLineError("size of ft is wrong");
                                }
                            }
                            else
                            {
                                // Other algorithms combine the chroma array with a separate
                                // frequency/bandwidth array. Each must be exactly tableLength
                                // bytes, and ConvertFreqBwLut merges them into the double-length
                                // table.
                                object oFlowFrqParameters = null;
                                ParamFromDataMgr(
                                    RecordParams.FlowEncFreqbw,
                                    RecordParams.FlowEncFreqbw,
                                    ref oFlowFrqParameters);
                                if (oFlowFrqParameters != null)
                                {
                                    var colorTable1 = (byte[])oFlowFrqParameters;
                                    if (colorTable.Length == tableLength && colorTable1.Length == tableLength)
                                    {
                                        if (_rsvFlowCodeTable != null)
                                        {
                                            _rsvFlowCodeTable.Resize(tableLength * 2);
                                        }
                                        else
                                        {
                                            _rsvFlowCodeTable = new ColorTable(tableLength * 2);
                                        }

                                        ConvertFreqBwLut(colorTable, colorTable1, _rsvFlowCodeTable);

                                        UseEpFlow(true, CDE_DataType.Ens2);
                                        _anyChanges.Clear(CDE_DataType.Ens2);
                                    }
                                    else
                                    {
                                        UseEpFlow(false, CDE_DataType.Ens2);
                                        Logger.WriteLineError("size of ft is wrong");
                                    }
                                }
                                else
                                {
                                    // A missing frequency/bandwidth array disables Ens2, just as a
                                    // size mismatch does.
                                    UseEpFlow(false, CDE_DataType.Ens2);
                                }
                            }
                        }
                        else
                            UseEpFlow(false, CDE_DataType.Ens2);
                    }
                    else
                    {
                        UseEpFlow(false, CDE_DataType.Ens2);
                    }
                }

                // The saved TFA tissue table is used only if the algorithm check above passed.
                if (
                    tfaTissuePersistenceChanged && paramReadMask.IsSet(CDE_DataType.Ens4)
                    && EnabledParamFor(dataType, CDE_DataType.Ens4)
                )
                {
                    // An algorithm whose saveTable is false never uses a saved table, so the
                    // reserved one is switched off.
                    if (!_tfaTissueAlgorithms.saveTable(_tfaTissueAlgorithmName))
                    {
                        _useRsvTfaTissue = false;
                    }
                    else
                    {
                        ParamFromDataMgr(
                            RecordParams.TfaTissueMapData,
                            RecordParams.TfaTissueMapData,
                            ref oColorTable);

                        if (oColorTable != null)
                        {
                            var tableLength = _tfaTissueAlgorithms.tableLength(_tfaTissueAlgorithmName);

                            var tfaTab = (byte[])oColorTable;
                            // On a length mismatch, _useRsvTfaTissue keeps its previous value, and
                            // the Ens4 change bit stays set.
                            if (tfaTab.Length == tableLength)
                            {
                                if (_rsvTfaTissueTable != null)
                                {
                                    _rsvTfaTissueTable.Resize(tableLength);
                                }
                                else
                                {
                                    _rsvTfaTissueTable = new ColorTable(tableLength);
                                }

                                _rsvTfaTissueTable.CopyFrom(tfaTab, tableLength);
                                _useRsvTfaTissue = true;
                                _anyChanges.Clear(CDE_DataType.Ens4);
                            }
                        }
                    }
                }

                // Same flow as the tissue TFA section, using the flow algorithm and flow table.
                if (tfaFlowPersistenceChanged && paramReadMask.IsSet(CDE_DataType.Ens5)
                                              && EnabledParamFor(dataType, CDE_DataType.Ens5)
                )
                {
                    if (!_tfaFlowAlgorithms.saveTable(_tfaFlowAlgorithmName))
                    {
                        _useRsvTfaFlow = false;
                    }
                    else
                    {
                        ParamFromDataMgr(
                            RecordParams.TfaFlowMapData,
                            RecordParams.TfaFlowMapData,
                            ref oColorTable);

                        if (oColorTable != null)
                        {
                            var tableLength = _tfaFlowAlgorithms.tableLength(_tfaFlowAlgorithmName);
                            int flowTableLength = tableLength;
                            // ColorFlowWK also accepts a second length, TfaFlowTableLengthFBWK.
                            // The table is sized to whichever length the saved data has.
                            if (_tfaFlowAlgorithmName == "ColorFlowWK")
                                flowTableLength = TfaFlowTableLengthFBWK;
                            var tfaFlowTab = (byte[])oColorTable;
                            if (tfaFlowTab.Length == tableLength || tfaFlowTab.Length == flowTableLength)
                            {
                                if (_rsvTfaFlowTable != null)
                                {
                                    _rsvTfaFlowTable.Resize(tfaFlowTab.Length);
                                }
                                else
                                {
                                    _rsvTfaFlowTable = new ColorTable(tfaFlowTab.Length);
                                }

                                _rsvTfaFlowTable.CopyFrom(tfaFlowTab, tfaFlowTab.Length);
                                _useRsvTfaFlow = true;
                                _anyChanges.Clear(CDE_DataType.Ens5);
                            }
                        }
                    }
                }

                // Both steps run only if no earlier return was taken. They still run under the
                // encoder mutex.
                _doUpdateTfaFlow = true;
                DoUpdateFlowColor(true);
            }
        }

        /// <summary>
        /// Each RGB triplet becomes one 32-bit entry with alpha at 0xFF. Byte positions come from
        /// the Rgba32 offsets and bit positions from the Bgra32 shifts. Counts other than 256, 512
        /// and 65536 write nothing.
        /// </summary>
        private void ConvertColorTable(byte[] rgbTable, ColorTable colorTable, int numberOfEntries)
        {
            IValueAccessor<uint> translateLut = colorTable;
            getRGBShifts(BfColorFormat.Bgra32, out int addBl, out int addGr, out int addRd);
            getRGBOffsets(BfColorFormat.Rgba32, out int offsetR, out int offsetG, out int offsetB);

            // For 256 and 65536 entries, each source triplet maps to the destination entry with
            // the same index.
            if (numberOfEntries == 256 || numberOfEntries == 65536)
            {
                for (var index = 0; index < numberOfEntries; index++)
                    translateLut[index] = (uint)((rgbTable[index * 3 + offsetR] << addBl) +        // blue channel
                                                 (rgbTable[index * 3 + offsetG] << addGr) +             // green channel
                                                 (rgbTable[index * 3 + offsetB] << addRd) +             // red channel
                                                 0xFF000000);   // alpha channel
            }
            else if (numberOfEntries == 512)
            {
                // For 512 entries, two source triplets write the same destination index (index >>
                // 1), so the odd one wins. For example, entries 4 and 5 both go to slot 2, and
                // slot 2 ends up holding entry 5.
                for (var index = 0; index < numberOfEntries; index++)
                    translateLut[index >> 1] = (uint)((rgbTable[index * 3 + offsetR] << addBl) +
                                                      (rgbTable[index * 3 + offsetG] << addGr) +
                                                      (rgbTable[index * 3 + offsetB] << addRd) +
                                                      0xFF000000);
            }
        }

        /// <summary>
        /// The reverse of ConvertColorTable. Each channel is taken by shifting the 32-bit entry
        /// right and truncating it to a byte. rgbTable must hold 3 × numOutput bytes.
        /// </summary>
        private void SaveColorTable(ColorTable colorTable, byte[] rgbTable, int numInput, int numOutput)
        {
            IValueAccessor<uint> translateLut = colorTable;
            getRGBShifts(BfColorFormat.Bgra32, out var addBl, out var addGr, out var addRd);
            getRGBOffsets(BfColorFormat.Rgba32, out var offsetR, out var offsetG, out var offsetB);

            // Expanding 256 entries to 512 writes each entry twice, in two consecutive triplets.
            // That uses 6 bytes per input entry.
            if (numInput == 256 && numOutput == 512)
            {
                for (var index = 0; index < numInput; index++)
                {
                    var R = (byte)(translateLut[index] >> addBl);
                    var G = (byte)(translateLut[index] >> addGr);
                    var B = (byte)(translateLut[index] >> addRd);

                    rgbTable[index * 6 + offsetR] = R;
                    rgbTable[index * 6 + offsetG] = G;
                    rgbTable[index * 6 + offsetB] = B;
                    rgbTable[index * 6 + 3 + offsetR] = R;
                    rgbTable[index * 6 + 3 + offsetG] = G;
                    rgbTable[index * 6 + 3 + offsetB] = B;
                }
            }
            else
            {
                // Any other pair of counts must be equal, one triplet per entry. The assert checks
                // this only in debug builds.
                System.Diagnostics.Debug.Assert(numInput == numOutput);

                for (var index = 0; index < numInput; index++)
                {
                    var R = (byte)(translateLut[index] >> addBl);
                    var G = (byte)(translateLut[index] >> addGr);
                    var B = (byte)(translateLut[index] >> addRd);

                    rgbTable[index * 3 + offsetR] = R;
                    rgbTable[index * 3 + offsetG] = G;
                    rgbTable[index * 3 + offsetB] = B;
                }
            }
        }

        /// <summary>
        /// Both explicit IDataAccessProvider members pass straight through to the base class's
        /// static parameter methods.
        /// </summary>
        ProcessMgr.RunResult IDataAccessProvider.GetStaticParameter(ParamCategoryEnum section, RecordParams param, out object parVal)
        {
            return base.GetStaticParameter(section, param, out parVal);
        }

        ProcessMgr.RunResult IDataAccessProvider.SetStaticParameter(ParamCategoryEnum section, RecordParams param, object parVal)
        {
            return base.SetStaticParameter(section, param, parVal);
        }

        /// <summary>
        /// An immutable value type that holds sample and vector counts and ranges. Its readonly
        /// fields can be set only by this constructor.
        /// </summary>
        public struct ProcessParam
        {
            readonly int _noSamples;
            readonly int _vectorInc;
            readonly int _noVectors;
            readonly int _startVector;
            readonly int _endVector;
            readonly int _startSample;
            readonly int _endSample;

            /// <summary>
            /// The arguments map in order: sampleNo to _noSamples and vectorNo to _noVectors. The
            /// rest map by matching name.
            /// </summary>
            public ProcessParam(int sampleNo,
                int vectorInc,
                int vectorNo,
                int startVector,
                int endVector,
                int startSample,
                int endSample)
            {
                _noSamples = sampleNo;
                _vectorInc = vectorInc;
                _noVectors = vectorNo;
                _startVector = startVector;
                _endVector = endVector;
                _startSample = startSample;
                _endSample = endSample;
            }
        }
    }
}
