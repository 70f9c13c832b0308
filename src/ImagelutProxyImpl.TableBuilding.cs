/*
 * Builds and hands out the display lookup tables for tissue, compound tissue, flow colour, flow
 * encoding, arbitration, TFA and PMVI data, each kept as a ColorTable of four bytes per entry.
 * Each getter takes _encoderMutex, runs the matching Update method and returns either the computed
 * table or a reserved ("rsv") table that replaces it. An Update method returns at once unless its
 * dirty flag is set. Otherwise it passes parameters and a destination address to _displayLut, runs
 * the execute command, and clears the flag. Flow maps are built after tissue page 0 because they
 * read the tissue tables, and rebuilding that page marks the flow colour dirty again. At 32 bits
 * per pixel, ConvertColorTable makes the format-indexed surface and DIB slots refer to the base
 * table itself.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.ImageMapLib;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// LUT相关的实现，包含：颜色映射表，流染颜色表等。
    /// </summary>
    public partial class ImagelutProxyImpl : ImagelutProxy, IFlowValueAccessor, ImageMapLib.IDataAccessProvider
    {
        /// <summary>
        /// 获取ColorTableTissue32
        /// </summary>
        /// <param name="page"></param>
        /// <param name="forStore"></param>
        /// <returns></returns>
        private ColorTable GetColorTableTissue32(int page, bool forStore = false)
        {
            // The page is mapped to a data type first, so this check applies to whichever data
            // type that page belongs to.
            System.Diagnostics.Debug.Assert(EnabledFor(_tissuePageToDataType[page]));
            using (new MonitorWait(_encoderMutex))
            {
                // Refreshes the page under the lock, so the base table and its reversed copy are
                // current before one of them is chosen.
                UpdateColorTableTissue(page);
                bool flag = false;
                object obj;
                // The reverse flag counts only when the render record holds it; if the parameter
                // is absent, the normal table is returned.
                if (_renderRecord.TryGetParameter(RecordParams.BModeMapReverse, out obj))
                {
                    flag = (bool)obj;
                }

                // forStore ignores the display reversal, so a stored table always holds the
                // unreversed map even when the screen shows the reversed one.
                if (flag && !forStore)
                {
                    return GetReversedBaseColorTableTissue(page);
                }
                return GetBaseColorTableTissue(page);                
            }
        }

        /// <summary>
        /// 获取ColorTableTissueComp
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        private ColorTable GetColorTableTissueComp(ColorTabFmt format)
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Tissue));
            using (new MonitorWait(_encoderMutex))
            {
                // Rebuilds the compound base from tissue page 0 each time this is called, then
                // aliases both format slots to it.
                UpdateColorTableTissueComp();
                // format selects slot 0 (surface) or slot 1 (DIB), the two ref outputs that
                // ConvertColorTable fills.
                return _colorTableTissueComp[(int)format];
            }
        }


        /// <summary>
        /// Takes no lock; the callers in this file already hold _encoderMutex when they call it.
        /// </summary>
        private ColorTable GetBaseColorTableFlow(int idx)
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Flow)); 
            // In reserved mode the preloaded flow table is returned in place of the one the
            // display LUT computes, under the same index.
            if (IsRsvFlow(CDE_DataType.Flow))
            {
                return _rsvColorTableFlowBase[idx];
            }
            else
                return _colorTableFlowBase[idx];
        }
        /// <summary>
        /// 获取ColorTableFlow
        /// </summary>
        /// <param name="format"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        private ColorTable GetColorTableFlow(ColorTabFmt format, int idx)
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Flow));  
            using (new MonitorWait(_encoderMutex))
            {
                // A single _doUpdateFlow flag covers every idx, so building one index clears the
                // pending update for the others too.
                UpdateColorTableFlow(idx);
                // The outer index picks the flow table page and the inner index picks the surface
                // (0) or DIB (1) slot.
                return _colorTableFlow[idx][(int)format];
            }
        }
        /// <summary>
        /// 获取ColorTableFlow32
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        private ColorTable GetColorTableFlow32(int idx)
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Flow)); 
            using (new MonitorWait(_encoderMutex))
            {
                UpdateColorTableFlow(idx);
                // Returns the raw 32-bit base table instead of a format slot; at 32 bpp both give
                // the same object.
                return GetBaseColorTableFlow(idx);
            }
        }

        /// <summary>
        /// 获取FlowEncoderTable
        /// </summary>
        /// <returns></returns>
        private ColorTable GetFlowEncoderTable()
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.FlowCode));
            using (new MonitorWait(_encoderMutex))
            {
                // When a reserved encoder table exists, it is returned and the pending update is
                // cleared, so the display LUT never overwrites or rebuilds it.
                if (IsRsvFlow(CDE_DataType.FlowCode) && _rsvFlowCodeTable != null)
                {
                    DoUpdateFlowCode(false);
                    return _rsvFlowCodeTable;
                }

                // This runs only when the reserved branch above was not taken. In reserved mode
                // with no reserved table, the computed table is refreshed but then not returned,
                // and the method ends with null.
                UpdateFlowEncoder(0);

                if (!IsRsvFlow(CDE_DataType.FlowCode) && _flowCodeTable != null)
                {
                    return _flowCodeTable;
                }
            }

            return null;
        }

        /// <summary>
        /// 获取ArbitrationTable
        /// </summary>
        /// <returns></returns>
        private ColorTable GetArbitrationTable()
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Arb));
            using (new MonitorWait(_encoderMutex))
            {
                // Works like the flow encoder getter: a reserved table takes priority and clears
                // its dirty flag; reserved mode with no reserved table gives null.
                if (IsRsvFlow(CDE_DataType.Arb) && _rsvArbTable != null)
                {
                    DoUpdateArb(false);
                    return _rsvArbTable;
                }

                UpdateArbitrationTable(0);

                if (!IsRsvFlow(CDE_DataType.Arb) && _arbTable != null)
                {
                    return _arbTable;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取TfaTissueTable
        /// </summary>
        /// <returns></returns>
        private ColorTable GetTfaTissueTable()
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.TfaTissue));
            using (new MonitorWait(_encoderMutex))
            {
                // A reserved TFA tissue table is used only when it has entries; an empty one falls
                // through to the computed table.
                if (_useRsvTfaTissue && _rsvTfaTissueTable.Length > 0)
                {
                    // Clears the flag directly, so a later switch away from the reserved table
                    // will not rebuild until something sets it again.
                    _doUpdateTfaTissue = false;
                    return _rsvTfaTissueTable;
                }

                UpdateTfaTissue();

                // Length greater than zero marks a table that has been filled; otherwise null is
                // returned.
                if (!_useRsvTfaTissue && _tfaTissueTable.Length > 0)
                {
                    return _tfaTissueTable;
                }
            }
            return null;
        }
        /// <summary>
        /// 获取TfaFlowTable
        /// </summary>
        /// <returns></returns>
        private ColorTable GetTfaFlowTable()
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.TfaFlow)); 
            using (new MonitorWait(_encoderMutex))
            {
                // Unlike the tissue variant, this also checks the reserved table for null before
                // reading its length.
                if (_useRsvTfaFlow && _rsvTfaFlowTable != null && _rsvTfaFlowTable.Length > 0)
                {
                    _doUpdateTfaFlow = false;
                    return _rsvTfaFlowTable;
                }

                UpdateTfaFlow();

                if (!_useRsvTfaFlow && _tfaFlowTable.Length > 0)
                {
                    return _tfaFlowTable;
                }
            }
            return null;
        }


        /// <summary>
        /// 获取PMVITable
        /// </summary>
        /// <returns></returns>
        public override ColorTable GetPMVITable()
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Pmvi));
            using (new MonitorWait(_encoderMutex))
            {
                UpdatePMVITable();
                // Null is returned when the PMVI table has no entries, for example when no update
                // has ever allocated it.
                if (_pmviTable.Length > 0)
                {
                    return _pmviTable;
                }
            }

            return null;
        }
        /// <summary>
        /// 更新PMVITable
        /// </summary>
        private void UpdatePMVITable()
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Pmvi));

            // Without a pending update, the existing table and _pmviDeleteNum are left as they
            // are.
            if (!_doUpdatePMVI) return;
            if (_pmviTable == null)
            {
                // Allocated once: 256 entries of four bytes, 1024 bytes in all; later updates
                // write into the same memory.
                _pmviTable = new ColorTable(4 * 256);
            }
            // The address must be set before the execute command, because the display LUT writes
            // its result to that location.
            _displayLut.SetAddress(RecordParams.PMVIStoreTable, 0, _pmviTable.Address);
            SetDLutExecCommand(RecordParams.DlutParIndex, RecordParams.PMVIStoreTable, 0);
            object param;
            // The delete count is read back only after execution, so it matches the table that was
            // just produced.
            _displayLut.GetParameter((int)RecordParams.PMVIDeleteNum, (int)RecordParams.PMVIStoreTable, out param, 0);
            _pmviDeleteNum = (int)param;
            _doUpdatePMVI = false;
        }

        /// <summary>
        /// 更新颜色映射表Tissue的基本表
        /// </summary>
        /// <param name="idx"></param>
        private void UpdateColorTableTissueBase(int idx)
        {
            // A reserved page skips all display LUT programming; only the flow-tissue setup and
            // compound cleanup below still run for it.
            bool b = _useRsvTissue[idx];
            if (!b)
            {
                object mode;
                if (_modeRecord.TryGetParameter(RecordParams.PreCompressionCurve, out mode))
                {
                    // Values of 0.5 or more are converted; smaller ones are used as they are. For
                    // example, 40 gives 1 / (10^(0.025*40) + 1) = 1 / (10 + 1) ≈ 0.091, while 0.4
                    // stays 0.4.
                    double input = ConvertDouble(mode);
                    if(input >= 0.5)
                        input = 1.0 / (System.Math.Pow(10, 0.025 * input) + 1);
                    _tissuePreCompress[idx] = input;
                }
                // Page 2 reads DopplerMap engineering parameters, page 1 PdiTissue, and any other
                // page Tissue.
                if (idx == 2)
                     DLutReadEngParameters(CDE_DataType.DopplerMap, 2);
                else if (idx == 1)
                    DLutReadEngParameters(CDE_DataType.PdiTissue, 1);
                else
                    DLutReadEngParameters(CDE_DataType.Tissue, 0);

                // An empty algorithm name falls back to "GrayscaleMapSpline". The value is then
                // read back, so the field holds what the display LUT accepted and not what was
                // requested.
                if (string.IsNullOrEmpty(_displayLutTissueAlgTypes[idx]))
                {
                    _displayLutTissueAlgTypes[idx] = "GrayscaleMapSpline"; // Default
                }
                SetDLutParam(RecordParams.DLUTTissueMapAlgType      , RecordParams.DLUTTissueMapPageIdx, _displayLutTissueAlgTypes[idx],     idx);
                _displayLutTissueAlgTypes[idx] = GetDLutParam<string>(RecordParams.DLUTTissueMapAlgType, RecordParams.DLUTTissueMapPageIdx, idx);

                if (idx == 2)
                    SetDLutParam(RecordParams.DLUTTissueType        , RecordParams.DLUTTissueMapPageIdx, "Doppler", idx);
                else
                    SetDLutParam(RecordParams.DLUTTissueType        , RecordParams.DLUTTissueMapPageIdx, "Tissue", idx);
                SetDLutParam(RecordParams.DLUTTissueMapSize         , RecordParams.DLUTTissueMapPageIdx, 256,                                idx);
                // If setting the page's colormap name throws, the page's default colormap is set
                // instead, so the page is never left without a map type.
                try
                {
                    SetDLutParam(RecordParams.DLUTTissueMapType         , RecordParams.DLUTTissueMapPageIdx, _tissueColormap[idx],               idx);
                }
                catch (Exception)
                {
                    SetDLutParam(RecordParams.DLUTTissueMapType, RecordParams.DLUTTissueMapPageIdx, _defaultTissueColormap[idx], idx);
                }
                SetDLutParam(RecordParams.DLUTTissueMapPreCompress  , RecordParams.DLUTTissueMapPageIdx, _tissuePreCompress[idx],                     idx);
                SetDLutParam(RecordParams.DLUTTissueMapCompress     , RecordParams.DLUTTissueMapPageIdx, _tissueCompress[idx],                        idx);
                SetDLutParam(RecordParams.DLUTTissueMapReject       , RecordParams.DLUTTissueMapPageIdx, _tissueReject[idx],                          idx);
                SetDLutParam(RecordParams.ColorDynamicRangeEnable   , RecordParams.DLUTTissueMapPageIdx, _tissueIsContrastDR[idx],                    idx);
                // The gain written is the user gain plus the page's gain offset, so an offset of 3
                // with a gain of 10 sends 13.
                SetDLutParam(RecordParams.AOffset                   , RecordParams.DLUTTissueMapPageIdx, _tissueGain[idx] + _tissueGainOffset[idx], idx); 
                // Points the display LUT at this page's base table; the execute command below
                // fills it in place.
                _displayLut.SetAddress(RecordParams.DLUTTissueMapPageIdx, idx, _colorTableTissueBase[idx].Address);
                // "LinearMap" does not run the display LUT. The table is filled here with a gray
                // ramp.
                if (_tissueColormap[idx] != "LinearMap")
                {
                    SetDLutExecCommand(RecordParams.DlutParIndex, RecordParams.DLUTTissueMapPageIdx, idx); 
                }
                else
                {
                    int r, g, b2;
                    // The colour format sets which byte of each four-byte entry holds red, green
                    // and blue; the fourth byte is not written.
                    getRGBOffsets(BfColorFormat.Depth8, out r, out g, out b2);
                    IValueAccessor<byte> table = _colorTableTissueBase[idx];
                    // Entry i gets i in all three channels. For example, entry 100 becomes bytes
                    // 400..403 with R, G and B equal to 100 at their offsets.
                    for (int i = 0; i < 256; i++)
                    {
                        table[i * 4 + r] = (byte)i;
                        table[i * 4 + g] = (byte)i;
                        table[i * 4 + b2] = (byte)i;
                    }

                }
                // Records that page 0's gray map changed while auto tissue optimisation is on;
                // AutoAdjustColorTableTissue then reuses the previous min/max and takes a new
                // snapshot of the map.
                if (idx == 0 && _tissueATO)
                    _grayMapChangedOnAto = true;
            }
            if (b)
            {
                Logger.WriteLineWarning("Wrong Type Map!");
            }
            // For tissue pages 0 and 1 with a non-reserved, enabled flow path and no FB mode, page
            // 3 is set up as a low-resolution tissue map that the flow map blends against.
            if (!_FBMode && !IsRsvFlow(CDE_DataType.Flow) && EnabledFor(CDE_DataType.Flow) && (idx == 0 || idx == 1))
            {
                DLutReadEngParameters(CDE_DataType.FlowPdiTissue, 3);
                SetDLutParam(RecordParams.DLUTTissueMapType           , RecordParams.DLUTFlowMapPageIdx, _flowColormap[0],   0);

                // The low-resolution map name comes from the flow page's settings, with
                // "TVI_fallback" used when that name is empty.
                var name = GetDLutParam<string>(RecordParams.DLUTTissueMapLoResType, RecordParams.DLUTFlowMapPageIdx, 0);
                if (string.IsNullOrEmpty(name))
                    name = "TVI_fallback";
                SetDLutParam(RecordParams.DLUTTissueType              , RecordParams.DLUTTissueMapPageIdx, "Tissue",                   3);
                SetDLutParam(RecordParams.DLUTTissueMapSize           , RecordParams.DLUTTissueMapPageIdx,  256,                 3);
                SetDLutParam(RecordParams.DLUTTissueMapLoResSize      , RecordParams.DLUTTissueMapPageIdx,  256,                 3);

                SetDLutParam(RecordParams.DLUTTissueMapType           , RecordParams.DLUTTissueMapPageIdx, name,         3);
                // Page 3 copies compression, reject, dynamic range and gain from the page being
                // rebuilt, so it stays in step with whichever of pages 0 or 1 changed.
                SetDLutParam(RecordParams.DLUTTissueMapPreCompress    , RecordParams.DLUTTissueMapPageIdx, _tissuePreCompress[idx],    3);
                SetDLutParam(RecordParams.DLUTTissueMapCompress       , RecordParams.DLUTTissueMapPageIdx, _tissueCompress[idx],       3);
                SetDLutParam(RecordParams.DLUTTissueMapReject         , RecordParams.DLUTTissueMapPageIdx, _tissueReject[idx],         3);
                SetDLutParam(RecordParams.ColorDynamicRangeEnable     , RecordParams.DLUTTissueMapPageIdx, _tissueIsContrastDR[idx],            3);
                SetDLutParam(RecordParams.AOffset                     , RecordParams.DLUTTissueMapPageIdx, _tissueGain[idx] + _tissueGainOffset[idx], 3); 
                _displayLut.SetLoResAddress(RecordParams.DLUTTissueMapPageIdx, 3, _colorTableTissueLoRes.Address);
            }
            // Rebuilding page 0 drops the compound tables derived from it, so
            // UpdateColorTableTissueCompBase allocates and fills a fresh base the next time one is
            // requested.
            if (idx == 0)
            {
                // The format slots normally alias the compound base; only a slot that is a
                // separate object is disposed here, so the shared base is disposed once, just
                // below.
                if (_colorTableTissueComp[0] != _colorTableTissueCompBase)
                {
                    _colorTableTissueComp[0].Dispose();
                }
                _colorTableTissueComp[0] = null;
                if (_colorTableTissueComp[1] != _colorTableTissueCompBase)
                {
                    _colorTableTissueComp[1].Dispose();
                }
                _colorTableTissueComp[1] = null;
                if (_colorTableTissueCompBase != null)
                {
                    _colorTableTissueCompBase.Dispose();
                }
                _colorTableTissueCompBase = null;
            }
        }
        /// <summary>
        /// 更新基本颜色映射表Tissue
        /// </summary>
        /// <param name="page"></param>
        private void UpdateColorTableTissue(int page)
        {
            // Without a pending update, the existing base, converted and reversed tables stay as
            // they are.
            if (!_doUpdateTissue[page]) return;

            // The flag stays set when the screen depth is still unknown, so the page is rebuilt on
            // a later call once _bitsPerPixel is set.
            if (_bitsPerPixel == 0)
            {
                return;
            }

            UpdateColorTableTissueBase(page);
            var value = GetBaseColorTableTissue(page);
            // Converts the active base table, reserved or computed, so the surface and DIB slots
            // follow whichever one GetBaseColorTableTissue returns.
            ConvertColorTable(value, ColorTableLengthTissue, ref _colorTableTissue[page][0], ref _colorTableTissue[page][1]);
            ReverseColorTable(page);      
            _doUpdateTissue[page] = false;
            // Flow maps are built against tissue page 0, so rebuilding it marks the flow colour
            // tables dirty again.
            if (page == 0)
                DoUpdateFlowColor(true);
        }

        private void ReverseColorTable(int page)
        {
            var tissue = GetBaseColorTableTissue(page);
            // ReverseType 1 mirrors the entry order; any other value, 0 by default, inverts every
            // byte value.
            int reverseType = ResourceManager.GetValue<int>("BColorMap", "ReverseType", 0);
            // A reserved page also gets a reversed copy of its reserved table, allocated once with
            // the reserved table's length.
            if (_useRsvTissue[page])
            {
                var rsvTables = _rsvColorTableTissueBase[page];
                if (_rsvColorTableReverseTissueBase[page] == null)
                {
                    _rsvColorTableReverseTissueBase[page] = new ColorTable(rsvTables.Length);
                }
                for (int i = 0; i < rsvTables.Length / 4; i++)
                {
                    if (reverseType == 1)
                    {
                        // Entry i moves to the mirrored slot counted from the end of the active
                        // tissue table. With 1024 bytes, entry 0 (bytes 0..3) lands at bytes
                        // 1020..1023.
                        _rsvColorTableReverseTissueBase[page][tissue.Length - 4 - 4 * i] = rsvTables[4 * i];
                        _rsvColorTableReverseTissueBase[page][tissue.Length - 3 - 4 * i] = rsvTables[4 * i + 1];
                        _rsvColorTableReverseTissueBase[page][tissue.Length - 2 - 4 * i] = rsvTables[4 * i + 2];
                        _rsvColorTableReverseTissueBase[page][tissue.Length - 1 - 4 * i] = rsvTables[4 * i + 3];
                    }
                    else
                    {
                        // Each byte becomes 255 minus its value, the fourth byte included. For
                        // example, 200 becomes 55 and 0 becomes 255.
                        _rsvColorTableReverseTissueBase[page][4 * i] = (byte)(255 - rsvTables[4 * i]);
                        _rsvColorTableReverseTissueBase[page][4 * i + 1] = (byte)(255 - rsvTables[4 * i + 1]);
                        _rsvColorTableReverseTissueBase[page][4 * i + 2] = (byte)(255 - rsvTables[4 * i + 2]);
                        _rsvColorTableReverseTissueBase[page][4 * i + 3] = (byte)(255 - rsvTables[4 * i + 3]);
                    }
                }
            }
            // The reversed copy of the active table is rebuilt in both modes;
            // GetColorTableTissue32 returns it when the render record asks for reversal.
            for (int i = 0; i < tissue.Length / 4; i++)
            {
                if (reverseType == 1)
                {
                    _colorTableReverseTissue[page][tissue.Length - 4 - 4 * i] = tissue[4 * i];
                    _colorTableReverseTissue[page][tissue.Length - 3 - 4 * i] = tissue[4 * i + 1];
                    _colorTableReverseTissue[page][tissue.Length - 2 - 4 * i] = tissue[4 * i + 2];
                    _colorTableReverseTissue[page][tissue.Length - 1 - 4 * i] = tissue[4 * i + 3];
                }
                else
                {
                    _colorTableReverseTissue[page][4 * i] = (byte)(255 - tissue[4 * i]);
                    _colorTableReverseTissue[page][4 * i + 1] = (byte)(255 - tissue[4 * i + 1]);
                    _colorTableReverseTissue[page][4 * i + 2] = (byte)(255 - tissue[4 * i + 2]);
                    _colorTableReverseTissue[page][4 * i + 3] = (byte)(255 - tissue[4 * i + 3]);
                }
            }
        }

        /// <summary>
        /// 重写AutoAdjustColorTableTissue
        /// </summary>
        /// <param name="inputImage"></param>
        /// <param name="noSamples"></param>
        /// <param name="vectorIncrement"></param>
        /// <param name="noVectors"></param>
        /// <param name="startVector"></param>
        /// <param name="endVector"></param>
        /// <param name="startSample"></param>
        /// <param name="endSample"></param>
        /// <returns></returns>
        public override ProcessMgr.RunResult AutoAdjustColorTableTissue(IntPtr inputImage, int noSamples,
            int vectorIncrement, int noVectors, int startVector, int endVector, int startSample, int endSample)
        {
            // Fails before touching any table when the screen depth is unknown or no image is
            // given.
            if (_bitsPerPixel == 0)
            {
                return ProcessMgr.RunResult.Fail;
            }
            if (inputImage == IntPtr.Zero)
            {
                return ProcessMgr.RunResult.Fail;
            }
            byte[] gray = new byte[256];
            byte[] lut = new byte[256];
            double[,] color = new double[2, 256];
            getRGBOffsets(BfColorFormat.Depth8, out var cr, out var cg, out var cb);
            ColorTable table; 
            // When optimisation is already on and the gray map has not changed, it starts again
            // from the saved non-optimised map, so repeated runs never build on an already
            // optimised table.
            if (_tissueATO && !_grayMapChangedOnAto)
                table = _colorTableTissueNonATOBase;
            else
            {
                table = GetBaseColorTableTissue(0);
                // Otherwise the current page 0 map, 1024 bytes, is saved as the new non-optimised
                // starting point.
                _colorTableTissueNonATOBase.CopyFrom(table, 1024);
                _hasColorTableTissueNonATO = true; 
            }
            IValueAccessor<byte> tableValue = table;
            for (int i = 0; i < 256; i++)
            {
                byte r = tableValue[i * 4 + cr];
                byte g = tableValue[i * 4 + cg];
                byte b = tableValue[i * 4 + cb];
                // Each entry is split into a gray level and two colour-difference terms. The gray
                // goes to the optimiser; the colour terms are added back afterwards, so a tinted
                // map keeps its tint.
                gray[i] = RgbToGray(r, g, b);
                color[0, i] = (double)(0.596 * r - 0.275 * g - 0.321 * b);
                if (color[0, i] > 152)
                    color[0, i] = 152;
                if (color[0, i] < -152)
                    color[0, i] = -152;
                color[1, i] = (double)(0.212 * r - 0.523 * g + 0.311 * b);
                if (color[1, i] > 134)
                    color[0, i] = 134;
                if (color[1, i] < -134)
                    color[0, i] = -134;
            }

            double[] prevMinMax = new double[0];
            double prevmin = 0;
            double prevmax = 0;
            bool bPrevMinMax = false;
            // The stored minimum and maximum levels are read as a pair, index 0 being the minimum
            // and index 1 the maximum.
            prevMinMax = ParamFromDataManager(RecordParams.AMinLevel);
            if (prevMinMax.Length != 0)
            {
                prevmin = prevMinMax[0];
                prevmax = prevMinMax[1];
                // The pair is used only if both lie strictly between 0 and 255 and max is above
                // min. For example, [20, 230] is accepted, but [0, 200] and [150, 100] are not.
                if (prevmin > 0 && prevmin < 255 && prevmax > 0 && prevmax < 255 && prevmax > prevmin)
                {
                    bPrevMinMax = true;
                }
            }
            // After a gray map change under active optimisation, the previous window is applied to
            // the new gray curve and the image is not analysed again; otherwise the image region
            // is processed.
            if (_tissueATO && _grayMapChangedOnAto && bPrevMinMax)
            {
                if (_autoBmodeOptimize != null)
                {
                    _autoBmodeOptimize.ApplyPrevMinMax(gray, 256, lut, 256, (int)prevmax, (int)prevmin);
                }
            }
            else
            {
                var param = new ProcessParam(noSamples, vectorIncrement, noVectors, startVector, endVector, startSample,
                    endSample);
                if (_autoBmodeOptimize != null)
                {
                    _autoBmodeOptimize.Process(inputImage, gray, 256, lut, 256, param);
                }
            }
            // The result is always written to the computed page 0 base table, even when the source
            // was the saved non-optimised copy.
            table = _colorTableTissueBase[0];
            tableValue = table;
            double nv = 0;
            for (int i = 0; i < 256; i++)
            {
                // Red, green and blue are rebuilt from the optimised gray plus the colour terms
                // and clamped. For example, a sum of 270 is stored as 255 and a sum of -4 as 0. If
                // _autoBmodeOptimize is null, lut stays zero and only the colour terms remain.
                nv = lut[i] + 0.956 * color[0, i] + 0.621 * color[1, i];
                if (nv > 255) nv = 255;
                if (nv < 0) nv = 0;
                tableValue[i * 4 + cr] = (byte)nv;
                nv = lut[i] - 0.272 * color[0, i] - 0.647 * color[1, i];
                if (nv > 255) nv = 255;
                if (nv < 0) nv = 0;
                tableValue[i * 4 + cg] = (byte)nv;
                nv = lut[i] - 1.107 * color[0, i] + 1.704 * color[1, i];
                if (nv > 255) nv = 255;
                if (nv < 0) nv = 0;
                tableValue[i * 4 + cb] = (byte)nv;
            }
            _tissueATO = true;
            _anyChanges.Set(CDE_DataType.Tissue);
            // Clearing the flag means the next run starts from the saved non-optimised map until
            // the gray map is rebuilt again.
            _grayMapChangedOnAto = false;
            _anyChanges.Set(CDE_DataType.Tissue);
            ParamToDataMgr(RecordParams.AutoTissueMapOptimize, _tissueATO, true);
            // Aliases the surface and DIB slots for page 0 again, so consumers see the optimised
            // table without a full page rebuild.
            ConvertColorTable(_colorTableTissueBase[0], ColorTableLengthTissue, ref _colorTableTissue[0][0], ref _colorTableTissue[0][1]);
            return ProcessMgr.RunResult.Success;
        }

        private void UpdateColorTableTissueCompBase()
        {
            // Page 0 is rebuilt first if it is dirty, so the compound table is derived from the
            // current map.
            if (_doUpdateTissue[0])
                UpdateColorTableTissueBase(0);
            // Allocated lazily with FlowCodeTableLengthFB entries after the page 0 rebuild above
            // has released the previous one.
            if (_colorTableTissueCompBase == null)
                _colorTableTissueCompBase = new ColorTable(FlowCodeTableLengthFB);
            IValueAccessor<uint> tableValue = _colorTableTissueCompBase;
            if (tableValue == null)
                return;
            IValueAccessor<uint> colorTable = GetBaseColorTableTissue(0);
            // A 256 by 256 grid in which cell (i, j) takes the page 0 colour of the larger index.
            // For example, (10, 3) and (3, 10) both take entry 10, and (0, 0) takes entry 0.
            for (int i = 0; i < 256; ++i)
            {
                for (int j = 0; j < 256; ++j)
                {
                    int idx = (j < i) ? i : j;
                    tableValue[(i * 256) + j] = colorTable[idx];
                }
            }
        }

        /// <summary>
        /// 更新颜色映射表TissueComp
        /// </summary>
        private void UpdateColorTableTissueComp()
        {
            UpdateColorTableTissueCompBase();

            // Both format slots end up referring to the compound base itself at 32 bpp, which is
            // why the cleanup in UpdateColorTableTissueBase checks for aliasing before disposing.
            ConvertColorTable(_colorTableTissueCompBase, ColorTableLengthTissueComp, ref _colorTableTissueComp[0], ref _colorTableTissueComp[1]);
        }

        /// <summary>
        /// 更新颜色映射表Flow的基本表
        /// </summary>
        /// <param name="idx"></param>
        private void UpdateColorTableFlowBase(int idx)
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Flow)); 
            // The flow map is built against tissue page 0, or page 1 when plain tissue is
            // disabled, and that page is refreshed first so the addresses below point at current
            // data.
            int tissuePage = EnabledFor(CDE_DataType.Tissue) ? 0 : 1;
            UpdateColorTableTissue(tissuePage);
            // A reserved flow path skips all display LUT programming; GetBaseColorTableFlow then
            // returns the reserved table.
            if (!IsRsvFlow(CDE_DataType.Flow))
            {
                SetDLutParam(RecordParams.DLUTFlowMapInvert               , RecordParams.DLUTFlowMapPageIdx, _flowInvert,                idx);
                SetDLutParam(RecordParams.DLUTFlowMapBaseLine             , RecordParams.DLUTFlowMapPageIdx, _flowBaseline,              idx);
                SetDLutParam(RecordParams.DLUTFlowMapCompress             , RecordParams.DLUTFlowMapPageIdx, _flowCompress,              idx);
                SetDLutParam(RecordParams.DLUTTissueMapReject             , RecordParams.DLUTFlowMapPageIdx, _flowReject,                idx);
                SetDLutParam(RecordParams.DLUTFlowMapTissueThreshold      , RecordParams.DLUTFlowMapPageIdx, _flowTissueThreshold,       idx);
                SetDLutParam(RecordParams.DLUTFlowMapTransparency         , RecordParams.DLUTFlowMapPageIdx, _flowTransparency,          idx);
                SetDLutParam(RecordParams.DLUTFlowMapPowBitLength         , RecordParams.DLUTFlowMapPageIdx, _powBitLength,              idx);
                // The low-resolution tissue table, the visible page 0 tissue table and the
                // destination flow table must all be set before execution, because the display LUT
                // reads the first two while filling the third.
                _displayLut.SetLoResAddress(RecordParams.DLUTFlowMapPageIdx    , idx, _colorTableTissueLoRes.Address);
                _displayLut.SetVisibleTissueTable(RecordParams.DLUTFlowMapPageIdx, idx, _colorTableTissueBase[0].Address);
                _displayLut.SetAddress(RecordParams.DLUTFlowMapPageIdx    , idx, _colorTableFlowBase[idx].Address);
                SetDLutParIndex(idx);
                SetDLutExecCommand(RecordParams.DlutParIndex, RecordParams.DLUTFlowMapPageIdx, idx);
            }
        }
        /// <summary>
        /// 更新颜色映射表Flow
        /// </summary>
        /// <param name="idx"></param>
        private void UpdateColorTableFlow(int idx)
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Flow));

            // Returns without work when nothing is pending. A zero screen depth is logged and
            // leaves the flag set for a later attempt.
            if (!_doUpdateFlow) return;
            if (_bitsPerPixel == 0)
            {
                Logger.WriteLineError("Screen geometry setting error");
                return;
            }
            UpdateColorTableFlowBase(idx);  
            // The active table, reserved or computed, is converted, so reserved mode still fills
            // the format slots.
            ConvertColorTable(GetBaseColorTableFlow(idx), ColorTableLengthFlow, ref _colorTableFlow[idx][0], ref _colorTableFlow[idx][1]);
            DoUpdateFlowColor(false);
        }

        /// <summary>
        /// 更新ArbitrationTable
        /// </summary>
        /// <param name="idx"></param>
        private void UpdateArbitrationTable(int idx)
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.Arb));
            if (!_doUpdateArb) return;
            // The table length depends on the chosen arbitration algorithm. _arbTable is allocated
            // only the first time, at that length.
            int arbTableSize = _flowArbAlgorithms.tableLength(_flowArbAlgorithmName);
            if (_arbTable == null)
            {
                _arbTable = new ColorTable(arbTableSize);
            }
            SetDLutParam(RecordParams.DLUTAlfaMapType   , RecordParams.DLUTAlphaMapPageIdx, _flowArbAlgorithms.dlutName(_flowArbAlgorithmName), idx);
            // A scratch table of the same length receives the raw display LUT output for
            // algorithms that are not FB.
            ColorTable tempArbitrationTable = new ColorTable(arbTableSize);
            UpdateArbPar(idx);
            // FB algorithms write straight into _arbTable; the others write into the scratch
            // table, and ComputeArbitrationLut then derives _arbTable from it after execution.
            if (_flowArbAlgorithms.isFB(_flowArbAlgorithmName))
                _displayLut.SetAddress(RecordParams.DLUTAlphaMapPageIdx, idx, _arbTable.Address);
            else
                _displayLut.SetAddress(RecordParams.DLUTAlphaMapPageIdx, idx, tempArbitrationTable.Address);

            SetDLutExecCommand(RecordParams.DlutParIndex       , RecordParams.DLUTAlphaMapPageIdx, idx);

            if (!_flowArbAlgorithms.isFB(_flowArbAlgorithmName))
                ComputeArbitrationLut(tempArbitrationTable, _arbTable);
            // The scratch table is released on every call after use, including FB calls where it
            // was never written.
            tempArbitrationTable.Dispose();
            tempArbitrationTable = null;
            DoUpdateArb(false);

        }

        /// <summary>
        /// 更新FlowEncoder
        /// </summary>
        /// <param name="idx"></param>
        private void UpdateFlowEncoder(int idx)
        {
            System.Diagnostics.Debug.Assert(EnabledFor(CDE_DataType.FlowCode));

            // Without a pending update, the code table keeps its last contents.
            if (!_doUpdateCode) return;

            Debug.Assert(_flowEncAlgorithmName == "ColorFlowCR");
            int encoderTableLength = _flowEncAlgorithms.tableLength(_flowEncAlgorithmName);

            // The table holds twice the algorithm's table length. _codeTableSize keeps the length
            // it was sized for, so for example a change from 1024 to 2048 resizes it from 2048 to
            // 4096 entries.
            if (_flowCodeTable == null)
            {
                _flowCodeTable = new ColorTable(encoderTableLength*2);
                _codeTableSize = encoderTableLength;
            }
            else if (_codeTableSize != encoderTableLength)
            {
                _flowCodeTable.Resize(encoderTableLength * 2);
                _codeTableSize = encoderTableLength;
            }

            // The algorithm type goes first, then engineering parameters and code parameters, and
            // finally the destination address and execution, so the run uses the full parameter
            // set.
            SetDLutParam(RecordParams.DLUTFlowCodeType     , RecordParams.DLUTFlowCodePageIdx, _flowEncAlgorithms.dlutName(_flowEncAlgorithmName), idx);
            if (_flowEncAlgorithmName == "ColorFlowWK")
                SetDLutParam(RecordParams.FlowMDFlowType       , RecordParams.DLUTFlowCodePageIdx, _flowMDFlowType                                   , idx);
            DLutReadEngParameters(CDE_DataType.FlowCode, idx);
            UpdateFlowCodePar(idx);

            _displayLut.SetAddress(RecordParams.DLUTFlowCodePageIdx, idx, _flowCodeTable.Address);
            SetDLutExecCommand(RecordParams.DlutParIndex, RecordParams.DLUTFlowCodePageIdx, idx);

            _doUpdateCode = false;
        }

        /// <summary>
        /// 计算CBTissueTable
        /// </summary>
        /// <param name="page"></param>
        private void CBTissueTable(int page)
        {
            // Stays at -1.0 when there is no mode record or the fallback noise level is not found.
            double cbLevel = -1.0;
            string suffix = null;
            if (_modeRecord != null)
            {
                string others = null;
                // For a tissue mode, the description of the first flow mode in the same record is
                // passed along, so the suffix reflects a combined tissue/flow mode.
                if (_modeRecord.Kind().IsTissue())
                {
                    var other = _modeRecord.Record.Modes.FirstOrDefault(x => x.Kind().IsFlow());
                    if (other != null)
                    {
                        others = other.Kind().Description;
                    }
                }
                suffix = ImagePPEx.GetModeSuffix(_modeRecord.Kind().Description, others);
                _modeRecord.TryGetParameter(RecordParams.NoiseCbLevelFallback, out cbLevel, new TimeStamp(_dataMgrTimeStamp));
            }
            // The display LUT builds the table from the noise level, the TFA tissue noise and
            // persistence settings, the page and the mode suffix.
            _displayLut.CBTissueTable(cbLevel, _tfaTissueNoiseLevel, _tfaTissuePersistence, page, suffix);
        }

        /// <summary>
        /// 转换颜色表
        /// </summary>
        /// <param name="baseTable"></param>
        /// <param name="numColor"></param>
        /// <param name="colorTableSURFACE"></param>
        /// <param name="colorTableDIB"></param>
        /// <returns></returns>
        private ProcessMgr.RunResult ConvertColorTable(ColorTable baseTable, int numColor, ref ColorTable colorTableSURFACE, ref ColorTable colorTableDIB)
        {
            ProcessMgr.RunResult result = ProcessMgr.RunResult.Success;
            // Only 32 bits per pixel is handled: both outputs refer to the base table itself with
            // no copy, so later writes to the base show in both.
            if (_bitsPerPixel == 32)
            {
                colorTableSURFACE = baseTable;
                colorTableDIB = baseTable;
            }
            else
            {
                // Any other depth stops in the debugger and returns Fail, leaving both ref outputs
                // unchanged.
                Debugger.Break();
                result = ProcessMgr.RunResult.Fail;
            }
            return result;
        }
    }
}
