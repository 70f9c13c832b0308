/*
 * Applies one display parameter change to the cached settings and display LUT parameters of
 * ImagelutProxyImpl for tissue, Doppler, flow, TFA and PMVI data, and returns a ParamResult
 * telling the caller whether the change was taken. SetParameterId receives a command code, a boxed
 * value and an optional data type. Generic codes such as COLORMAP, COMPRESS, GAIN, GAINOFFSET,
 * REJECT and INVERT are first rewritten to a mode-specific code and handled on a second pass of
 * the same loop. Most handlers check the data type with EnabledParamFor, convert the value, cache
 * it in a field, request the matching table rebuild through the DoUpdate calls or dirty flags, and
 * mirror the value to the data manager. All of it runs inside a MonitorWait on _encoderMutex.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.ImageMapLib;
using Alsaren.Infrastructure;
using Alsaren.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// Class ImagelutProxyImpl contains all DataManager/DataModel-dependent implementation aspects
    /// for the
    /// <see cref="Alsaren.DataManager.GraphTransform.ImagelutProxy" />
    /// class.
    /// </summary>
    public partial class ImagelutProxyImpl : ImagelutProxy, IFlowValueAccessor, IDataAccessProvider
    {
        /// <summary>
        /// Sets the parameter identifier.
        /// </summary>
        /// <param name="paramId">The parameter identifier.</param>
        /// <param name="param">The parameter.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <returns></returns>
        public override ProcessMgr.ParamResult SetParameterId(CodeCommandEnum paramId, object param, CDE_DataType dataType = CDE_DataType.INVALID)
        {
            // ROIINC_CODE is turned away before the mutex is taken, so it never waits on
            // _encoderMutex and never reaches the warning in the default case.
            if (paramId == CodeCommandEnum.ROIINC_CODE)
            {
                return ProcessMgr.ParamResult.IGNORED;
            }

            // Starts at IGNORED, and a handler overwrites it only when it applies the value. A
            // data type that is not enabled, an unchanged value or a value outside a range
            // therefore all return IGNORED. For example, TFA_TISSUE_NOISE_LEVEL with 12 fails its
            // range test and the call returns IGNORED.
            ProcessMgr.ParamResult result = ProcessMgr.ParamResult.IGNORED;

            // Kept because the dispatch cases overwrite paramId before the second pass, so the
            // warning in the default case can still log the code the caller actually sent.
            var originalParamId = paramId;

            // The MonitorWait object is disposed when the using block ends, including when a cast
            // or conversion inside a case throws. Its scope covers both passes of the loop, so a
            // redirected code is handled under the same wait as the generic code that led to it.
            using (new MonitorWait(_encoderMutex))
            {
                // Runs at most twice. Dispatch cases set a mode-specific paramId and continue,
                // which re-enters the switch, while every other case breaks out of the switch and
                // the break after it leaves the loop. No redirect target is itself a dispatch
                // case, so a third pass cannot happen.
                while (true)
                {
                    switch (paramId)
                    {
                        // Only switching ATO off has an effect here. A true value returns IGNORED.
                        // A false value removes the automatic tissue adjustment and reports
                        // SUCCEEDED, but only while _tissueATO is set; otherwise result stays
                        // IGNORED.
                        case CodeCommandEnum.ATO_CODE: // auto tissue optimization on/off
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                if (ConvertBool(param))
                                {
                                    result = ProcessMgr.ParamResult.IGNORED;
                                }
                                else if (_tissueATO)
                                {
                                    RemoveAutoAdjustTissue();
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        case CodeCommandEnum.ATOLEVEL_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                // The converted level is cached first, handed to the optimizer
                                // only when _autoBmodeOptimize exists, and recorded either way.
                                // Unlike the other handlers, this one reports OK rather than
                                // SUCCEEDED.
                                _atoLevel = ConvertInt(param);
                                if (_autoBmodeOptimize != null)
                                {
                                    _autoBmodeOptimize.UpdateLevel(_atoLevel);
                                }
                                ParamToDataManager(RecordParams.T_ATO_LEVEL, _atoLevel, true);
                                result = ProcessMgr.ParamResult.OK;
                            }
                            break;

                        // Both baseline codes share one handler. The raw param becomes the flow
                        // algorithm's baseline in display LUT slot 0 and the flow colour table is
                        // marked for rebuild, while the converted double is what is cached in
                        // _flowBaseline.
                        case CodeCommandEnum.BASELINE_CODE: // flow baseline
                        case CodeCommandEnum.FLOWBASELINE_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity))
                            {
                                SetDLutParam(RecordParams.F_BASELINE, RecordParams.T_FLOW_ALG, param, 0);
                                DoUpdateFlowColor(true);
                                UseEpFlow(false, CDE_DataType.ColorVelocity);
                                _flowBaseline = ConvertDouble(param);
                                ParamToDataManager(RecordParams.C_BASELINE, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                                // A second, narrower check. When FlowSonoCT is also enabled for
                                // this data type and the unit is in FB mode, the TFA flow map
                                // leaves its reserved table and is flagged for recalculation too.
                                if (EnabledParamFor(dataType, CDE_DataType.FlowSonoCT) && IsFBMode())
                                {
                                    _useRsvTfaFlow = false;
                                    _doUpdateTfaFlow = true;
                                    _anyChanges.Set(CDE_DataType.FlowSonoCT);
                                }
                            }
                            break;

                        case CodeCommandEnum.VELOCITYTRANSITION_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity))
                            {
                                // param must be a double[]. Its elements replace the whole
                                // contents of _flowVelocityTransition rather than being appended,
                                // and the flow colour table is rebuilt from them.
                                _flowVelocityTransition.Clear();
                                _flowVelocityTransition.AddRange((double[])param);
                                DoUpdateFlowColor(true);
                                UseEpFlow(false, CDE_DataType.ColorVelocity);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Maps the generic colormap code to the first data type EnabledParamFor
                        // accepts, checked in the order Fundamental, Harmonic, Doppler, with flow
                        // as the fallback. GAIN and GAINOFFSET test Doppler before Harmonic
                        // instead, so a data type that passes both checks reaches the harmonic
                        // colormap here but Doppler gain there.
                        case CodeCommandEnum.COLORMAP_CODE: // colormap, dispatched by data type
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                paramId = CodeCommandEnum.TISSUECOLORMAP_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                paramId = CodeCommandEnum.HARMONICCOLORMAP_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                paramId = CodeCommandEnum.DOPPLERCOLORMAP_CODE;
                            }
                            else
                            {
                                paramId = CodeCommandEnum.FLOWCOLORMAP_CODE;
                            }
                            // continue re-enters the while loop with the rewritten paramId instead
                            // of leaving it through the break after the switch.
                            continue;

                        // Colormap for Doppler data, stored in slot 2 of the per-slot tissue
                        // arrays. As the neighbouring cases show, slot 0 serves fundamental and
                        // M-mode and slot 1 serves harmonic.
                        case CodeCommandEnum.DOPPLERCOLORMAP_CODE: // doppler colormap
                            if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                // param must be a string. A null param becomes a null string and
                                // takes the empty-colormap branch below.
                                string newColormap = (string)param;
                                // When the slot's algorithm type is anything other than the
                                // literal OldAlgorithm, UpdateAlgTypeAndColormap may rewrite
                                // newColormap through ref. It also writes the resulting type
                                // straight into _displayLutTissueAlgTypes[2], so the checks below
                                // see the possibly adjusted name.
                                if (_displayLutTissueAlgTypes[2] != "OldAlgorithm")
                                {
                                    _displayLut.UpdateAlgTypeAndColormap(2, ref newColormap, out _displayLutTissueAlgTypes[2]); // make sure the new colormap is valid for the current tissue algorithm
                                }
                                // The algorithm type is recorded before the code knows whether the
                                // colormap will be applied. It is therefore sent even when the
                                // name turns out empty or is skipped below.
                                ParamToDataManager(RecordParams.PW_MODELMAP, _displayLutTissueAlgTypes[2], true);
                                // An empty name means falling back to the reserved colour table of
                                // slot 2. If slot 2 has no reserved table, the call reports
                                // FIL_NO_COLORTABLE and changes nothing else.
                                if (string.IsNullOrEmpty(newColormap))
                                {
                                    if (_rsvColorTableTissueBase[2] is null)
                                    {
                                        result = ProcessMgr.ParamResult.FIL_NO_COLORTABLE;
                                    }
                                    else
                                    {
                                        _useRsvTissue[2] = true;
                                        DoUpdateTissue(2, true, true);
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                                else
                                {
                                    // Names whose first three characters equal VIN in any letter
                                    // case skip the whole update and leave result as IGNORED.
                                    // Names shorter than three characters pass the length test
                                    // first, so Substring never runs on them. Example: "vinX"
                                    // upper-cases to VIN and is skipped, while "Ab" is applied.
                                    if (newColormap.Length < 3 || (newColormap.Substring(0, 3).ToUpper() != "VIN")) // special case for "VIN" default tissue colormaps
                                    {
                                        // Writes the cached algorithm type as the slot's baseline,
                                        // then reads it back so the cache holds whatever the
                                        // display LUT keeps. It then marks Doppler as the
                                        // algorithm being calculated and loads the Doppler
                                        // engineering parameters into slot 2, and only after that
                                        // sets the colormap as the sub-parameter.
                                        SetDLutParam(RecordParams.T_TISSUE_ALG, RecordParams.T_ALG_BASELINE, _displayLutTissueAlgTypes[2], 2);
                                        _displayLutTissueAlgTypes[2] = GetDLutParam<string>(RecordParams.T_TISSUE_ALG, RecordParams.T_ALG_BASELINE, 2);
                                        SetDLutParam(RecordParams.T_ALG_BEING_CALCED, RecordParams.T_ALG_BASELINE, "Doppler", 2);
                                        DLutReadEngParameters(CDE_DataType.Doppler, 2);
                                        SetDLutParam(RecordParams.T_ALG_SUB_PARAM, RecordParams.T_ALG_BASELINE, newColormap, 2);
                                        // After the LUT settings are in place, the name is cached,
                                        // slot 2 is rebuilt and the name is recorded. The
                                        // reserved-table flag is then cleared and Doppler is
                                        // flagged as changed.
                                        _tissueColormap[2] = newColormap;
                                        DoUpdateTissue(2, true, true);
                                        ParamToDataManager(RecordParams.T_COLORMAP_NAME, newColormap, true);
                                        _useRsvTissue[2] = false;

                                        _anyChanges.Set(CDE_DataType.Doppler);
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                            }
                            break;

                        // Harmonic colormap on slot 1. It follows the Doppler case step for step:
                        // validate against the current algorithm, record the type, fall back to
                        // the reserved table on an empty name, and otherwise reconfigure and
                        // rebuild the slot.
                        case CodeCommandEnum.HARMONICCOLORMAP_CODE: // harmonic mode colormap
                            if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                string newColormap = (string)param;

                                if (_displayLutTissueAlgTypes[1] != "OldAlgorithm")
                                {
                                    _displayLut.UpdateAlgTypeAndColormap(1, ref newColormap, out _displayLutTissueAlgTypes[1]); // make sure the new colormap is valid for the current tissue algorithm
                                }
                                ParamToDataManager(RecordParams.T_HARMONIC_TISSUE_ALG, _displayLutTissueAlgTypes[1], true);
                                // An empty name after validation rebuilds slot 1 and switches it
                                // to its reserved table. If slot 1 has no reserved table, the call
                                // reports FIL_NO_COLORTABLE.
                                if (string.IsNullOrEmpty(newColormap))
                                {
                                    if (_rsvColorTableTissueBase[1] is null)
                                    {
                                        result = ProcessMgr.ParamResult.FIL_NO_COLORTABLE;
                                    }
                                    else
                                    {
                                        DoUpdateTissue(1, true, true);
                                        _useRsvTissue[1] = true;
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                                else
                                {
                                    if (newColormap.Length < 3 || (newColormap.Substring(0, 3).ToUpper() != "VIN")) // special case for "VIN" default tissue colormaps
                                    {
                                        SetDLutParam(RecordParams.T_TISSUE_ALG, RecordParams.T_ALG_BASELINE, _displayLutTissueAlgTypes[1], 1);
                                        // Reads the baseline back through GetParameter as an
                                        // object and casts it to string, so the cache matches the
                                        // LUT after the write just before.
                                        _displayLut.GetParameter((int)RecordParams.T_TISSUE_ALG, (int)RecordParams.T_ALG_BASELINE, out object tissueBase, 1);
                                        _displayLutTissueAlgTypes[1] = (string)tissueBase;
                                        // Harmonic data is calculated under the Tissue label, the
                                        // same label the fundamental slot uses, while its
                                        // engineering parameters are read for
                                        // CDE_DataType.Harmonic into slot 1.
                                        SetDLutParam(RecordParams.T_ALG_BEING_CALCED, RecordParams.T_ALG_BASELINE, "Tissue", 1);
                                        DLutReadEngParameters(CDE_DataType.Harmonic, 1);
                                        SetDLutParam(RecordParams.T_ALG_SUB_PARAM, RecordParams.T_ALG_BASELINE, newColormap, 1);
                                        _tissueColormap[1] = newColormap;
                                        DoUpdateTissue(1, true, true);
                                        // The colormap name is recorded and the slot is switched
                                        // off its reserved table. Harmonic is flagged as changed
                                        // so the rebuilt slot 1 table takes effect.
                                        ParamToDataManager(RecordParams.T_COLORMAP_NAME, newColormap, false);
                                        _useRsvTissue[1] = false;

                                        _anyChanges.Set(CDE_DataType.Harmonic);
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                            }
                            break;

                        // Fundamental and M-mode colormaps share slot 0. Which data type must be
                        // enabled depends on the code that reached this case, and that code may be
                        // TISSUECOLORMAP_CODE set by the COLORMAP dispatch.
                        case CodeCommandEnum.TISSUECOLORMAP_CODE: // fundamental and mmode colormap
                        case CodeCommandEnum.MMODECOLORMAP_CODE:
                            if (EnabledParamFor(dataType, paramId == CodeCommandEnum.TISSUECOLORMAP_CODE ? CDE_DataType.Fundamental : CDE_DataType.MMode))
                            {
                                string newColormap = (string)param;
                                if (_displayLutTissueAlgTypes[0] != "OldAlgorithm")
                                {
                                    // Same validation as the other tissue slots: unless slot 0
                                    // still uses OldAlgorithm, the name and the cached type may
                                    // both be adjusted before the empty check.
                                    _displayLut.UpdateAlgTypeAndColormap(0, ref newColormap, out _displayLutTissueAlgTypes[0]); // make sure the new colormap is valid for the current tissue algorithm
                                }
                                ParamToDataManager(RecordParams.T_TISSUE_ALG, _displayLutTissueAlgTypes[0], true);
                                if (string.IsNullOrEmpty(newColormap))
                                {
                                    if (_rsvColorTableTissueBase[0] is null)
                                    {
                                        result = ProcessMgr.ParamResult.FIL_NO_COLORTABLE; // no reserved colormap! should only happen for cineloop data
                                    }
                                    else
                                    {
                                        // The empty-name fallback rebuilds slot 0 and selects its
                                        // reserved table, keeping the current algorithm type that
                                        // was just recorded.
                                        DoUpdateTissue(0, true, true);
                                        _useRsvTissue[0] = true;
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                                else
                                {
                                    if (newColormap.Length < 3 || (newColormap.Substring(0, 3).ToUpper() != "VIN")) // special case for "VIN" default tissue colormaps
                                    {
                                        // Same reconfiguration as the harmonic case, on slot 0
                                        // with the Fundamental engineering parameters, whichever
                                        // of the two codes arrived.
                                        SetDLutParam(RecordParams.T_TISSUE_ALG, RecordParams.T_ALG_BASELINE, _displayLutTissueAlgTypes[0], 0);
                                        _displayLut.GetParameter((int)RecordParams.T_TISSUE_ALG, (int)RecordParams.T_ALG_BASELINE, out object tissueBase, 0);
                                        _displayLutTissueAlgTypes[0] = (string)tissueBase;
                                        SetDLutParam(RecordParams.T_ALG_BEING_CALCED, RecordParams.T_ALG_BASELINE, "Tissue", 0);
                                        DLutReadEngParameters(CDE_DataType.Fundamental, 0);
                                        SetDLutParam(RecordParams.T_ALG_SUB_PARAM, RecordParams.T_ALG_BASELINE, newColormap, 0);
                                        _tissueColormap[0] = newColormap;
                                        DoUpdateTissue(0, true, true);
                                        // The name is recorded under M_COLORMAP_NAME for M-mode
                                        // and under T_COLORMAP_NAME for tissue. Both codes then
                                        // flag Fundamental as changed.
                                        ParamToDataMgr(paramId == CodeCommandEnum.MMODECOLORMAP_CODE ? RecordParams.M_COLORMAP_NAME : RecordParams.T_COLORMAP_NAME, newColormap, true);
                                        _useRsvTissue[0] = false;

                                        _anyChanges.Set(CDE_DataType.Fundamental);
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                            }
                            break;

                        // Accepted when EnabledParamFor passes for the combined velocity, power
                        // and colour-power mask, for PowerDoppler alone, or for M7.
                        case CodeCommandEnum.FLOWCOLORMAP_CODE: // flow colormap
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity | CDE_DataType.PowerDoppler | CDE_DataType.ColorPowerDoppler) ||
                                EnabledParamFor(dataType, CDE_DataType.PowerDoppler) ||
                                EnabledParamFor(dataType, CDE_DataType.M7))
                            {
                                string newColormap = (string)param;
                                // An empty name keeps the current flow maps. If slot 0 has a
                                // reserved flow table, all three flow tables are marked for
                                // rebuild and UseEpFlow is called with true, the only call in this
                                // method that passes true. Otherwise the call reports
                                // FIL_NO_COLORTABLE.
                                if (string.IsNullOrEmpty(newColormap))
                                {
                                    if (_rsvColorTableFlowBase[0] is null)
                                    {
                                        result = ProcessMgr.ParamResult.FIL_NO_COLORTABLE;
                                    }
                                    else
                                    {
                                        DoUpdateFlowColor(true);
                                        DoUpdateArb(true);
                                        DoUpdateFlowCode(true);
                                        UseEpFlow(true, CDE_DataType.ColorVelocity | CDE_DataType.PowerDoppler | CDE_DataType.ColorPowerDoppler);
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                                else
                                {
                                    // The whole incoming string, plus signs included, is recorded
                                    // as the colormap file before it is split.
                                    ParamToDataManager(RecordParams.P_CMAP_FILE, param, false);

                                    // For M7, only the TFA flow recalculation is flagged instead
                                    // of the flow colour rebuild. The arbitration and flow code
                                    // tables are rebuilt in both cases.
                                    if (EnabledParamFor(dataType, CDE_DataType.M7))
                                    {
                                        _doUpdateTfaFlow = true;
                                    }
                                    else
                                    {
                                        DoUpdateFlowColor(true);
                                    }

                                    DoUpdateArb(true);
                                    DoUpdateFlowCode(true);

                                    // A '+' separates one colormap per flow algorithm slot,
                                    // assigned by position. Example: "A+B" sets slot 0 to A and
                                    // slot 1 to B. "A+" yields a second, empty entry, and a name
                                    // without '+' sets only slot 0.
                                    string[] subColormaps = newColormap.Split(new char[] { '+' });

                                    for (int i = 0; i < subColormaps.Length; i++)
                                    {
                                        string subColormap = subColormaps[i];

                                        SetDLutParam(RecordParams.T_ALG_SUB_PARAM, RecordParams.T_FLOW_ALG, subColormap, i);
                                        _flowColormap[i] = subColormap;
                                    }

                                    // In FB mode, the flow mode type and SWEI display type are
                                    // read from the flow algorithm in slot 0 and copied into the
                                    // tissue map's parameters, so both hold the same values.
                                    // UpdateSweiKind runs between the read and the write.
                                    if (IsFBMode())
                                    {
                                        int flowDisplayType = GetDLutParam<int>(RecordParams.F_FLOWMODETYPE, RecordParams.T_FLOW_ALG, 0);
                                        int sweiDisplayType = GetDLutParam<int>(RecordParams.F_SWEI_DISPLAYTYPE, RecordParams.T_FLOW_ALG, 0);
                                        UpdateSweiKind();
                                        SetDLutParam(RecordParams.F_FLOWMODETYPE, RecordParams.T_TISSUE_MAP, flowDisplayType, 0);
                                        SetDLutParam(RecordParams.F_SWEI_DISPLAYTYPE, RecordParams.T_TISSUE_MAP, sweiDisplayType, 0);
                                        // Caches the SWEI display type just read as the secondary
                                        // flow display type.
                                        _flowDisplayTypeSecondary = ConvertInt(sweiDisplayType);
                                        // The flow mode record receives the same two values only
                                        // when ColorVelocity is enabled for this data type.
                                        if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity))
                                        {
                                            ((DataModelBase)_flowModeRecord).SetParameter(RecordParams.F_FLOWMODETYPE, flowDisplayType);
                                            ((DataModelBase)_flowModeRecord).SetParameter(RecordParams.F_SWEI_DISPLAYTYPE, sweiDisplayType);
                                        }
                                        // Re-evaluates the colour table type for each slot that
                                        // just received a colormap, using the count produced by
                                        // the split.
                                        for (int i = 0; i < subColormaps.Length; i++)
                                        {
                                            UpdateClutType(i);
                                        }
                                    }

                                    // Leaves the reserved flow tables for every flow type, since
                                    // new colormaps were just set.
                                    UseEpFlow(false, CDE_DataType.ColorVelocity | CDE_DataType.PowerDoppler | CDE_DataType.ColorPowerDoppler);

                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        // Dispatches brightness in the same Fundamental, Harmonic, Doppler order
                        // as COLORMAP, with flow as the fallback.
                        case CodeCommandEnum.COMPRESS_CODE: // brightness level, dispatched by data type
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                paramId = CodeCommandEnum.TISSUECOMPRESS_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                paramId = CodeCommandEnum.HARMONICCOMPRESS_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                paramId = CodeCommandEnum.DOPPLERCOMPRESS_CODE;
                            }
                            else
                            {
                                paramId = CodeCommandEnum.FLOWCOMPRESS_CODE;
                            }
                            continue;

                        // Doppler brightness acts on slot 2 but flags CDE_DataType.Fundamental in
                        // _anyChanges, as the harmonic and tissue brightness handlers do.
                        case CodeCommandEnum.DOPPLERCOMPRESS_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                // Requests the rebuild, caches the converted value and clears the
                                // reserved flag, so slot 2 is rebuilt from the cached settings
                                // rather than taken from its reserved table.
                                DoUpdateTissue(2, true, true);
                                _tissueCompress[2] = ConvertDouble(param);
                                _useRsvTissue[2] = false;
                                ParamToDataManager(RecordParams.T_TOPBRIGHTNESS_LEVEL, param, false);
                                _anyChanges.Set(CDE_DataType.Fundamental);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Harmonic brightness follows the same steps on slot 1.
                        case CodeCommandEnum.HARMONICCOMPRESS_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                DoUpdateTissue(1, true, true);
                                _tissueCompress[1] = ConvertDouble(param);
                                _useRsvTissue[1] = false;
                                ParamToDataManager(RecordParams.T_TOPBRIGHTNESS_LEVEL, param, false);
                                _anyChanges.Set(CDE_DataType.Fundamental);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        case CodeCommandEnum.TISSUECOMPRESS_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                DoUpdateTissue(0, true, true);
                                // As in the Doppler and Harmonic cases, the incoming value is
                                // applied locally and passed on to the data manager.
                                _tissueCompress[0] = ConvertDouble(param);
                                _useRsvTissue[0] = false;
                                // For brightness, gain offset and reject, the fundamental handlers
                                // pass true as the last argument to ParamToDataManager, where the
                                // Doppler and harmonic handlers pass false.
                                ParamToDataManager(RecordParams.T_TOPBRIGHTNESS_LEVEL, param, true);
                                _anyChanges.Set(CDE_DataType.Fundamental);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Flow brightness rebuilds only the flow colour table and leaves the
                        // reserved velocity map. The converted value goes to _flowCompress and the
                        // raw value to the data manager.
                        case CodeCommandEnum.FLOWCOMPRESS_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity))
                            {
                                DoUpdateFlowColor(true);
                                UseEpFlow(false, CDE_DataType.ColorVelocity);
                                _flowCompress = ConvertDouble(param);
                                ParamToDataManager(RecordParams.C_BRIGHTNESSLEVEL, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Gain dispatch tests Doppler before Harmonic, unlike COLORMAP, COMPRESS
                        // and REJECT. Its fallback is the colour flow brightness level code.
                        case CodeCommandEnum.GAIN_CODE: // gain, dispatched by data type
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                paramId = CodeCommandEnum.TISSUEGAIN_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                paramId = CodeCommandEnum.DOPPLERGAIN_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                paramId = CodeCommandEnum.HARMONICGAIN_CODE;
                            }
                            else
                            {
                                paramId = CodeCommandEnum.COLORFLOWBRIGHTNESSLEVEL_CODE;
                            }
                            continue;

                        case CodeCommandEnum.DOPPLERGAIN_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                // Doppler gain on slot 2 and harmonic gain on slot 1 each rebuild
                                // their slot, cache the value, leave the reserved table and flag
                                // Fundamental.
                                DoUpdateTissue(2, true, true);
                                _tissueGain[2] = ConvertDouble(param);
                                _useRsvTissue[2] = false;
                                ParamToDataManager(RecordParams.T_BRIGHTNESSLEVEL, param, false);
                                _anyChanges.Set(CDE_DataType.Fundamental); // update tissue
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        case CodeCommandEnum.HARMONICGAIN_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                DoUpdateTissue(1, true, true);
                                _tissueGain[1] = ConvertDouble(param);
                                _useRsvTissue[1] = false;
                                ParamToDataManager(RecordParams.T_BRIGHTNESSLEVEL, param, false);
                                _anyChanges.Set(CDE_DataType.Fundamental); // update tissue
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Power Doppler flow gain is cached as _flowGain and applied through the
                        // flow code table. It reaches here from GAIN_CODE whenever none of the
                        // tissue data types is enabled.
                        case CodeCommandEnum.COLORFLOWBRIGHTNESSLEVEL_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.PowerDoppler))
                            {
                                _flowGain = ConvertDouble(param);
                                ParamToDataManager(RecordParams.C_FLOWBRIGHTNESSLEVEL, param, false);
                                DoUpdateFlowCode(true);
                                UseEpFlow(false, CDE_DataType.PowerDoppler);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        case CodeCommandEnum.TISSUEGAIN_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                // Fundamental gain rebuilds slot 0, caches the converted value and
                                // switches the slot off its reserved table.
                                DoUpdateTissue(0, true, true);
                                _tissueGain[0] = ConvertDouble(param);
                                _useRsvTissue[0] = false;
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Gain offset dispatch uses the same Doppler-before-Harmonic order as
                        // GAIN, with the colour flow brightness offset as the fallback.
                        case CodeCommandEnum.GAINOFFSET_CODE: // gain offset, dispatched by data type
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                paramId = CodeCommandEnum.TISSUEGAINOFFSET_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                paramId = CodeCommandEnum.DOPPLERGAINOFFSET_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                paramId = CodeCommandEnum.HARMONICGAINOFFSET_CODE;
                            }
                            else
                            {
                                paramId = CodeCommandEnum.COLORFLOWBRIGHTNESS_OFFSET_CODE;
                            }
                            continue;

                        case CodeCommandEnum.DOPPLERGAINOFFSET_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                // Doppler gain offset for slot 2, cached and recorded under
                                // T_BRIGHTNESSOFFSET.
                                DoUpdateTissue(2, true, true);
                                _tissueGainOffset[2] = ConvertDouble(param);
                                _useRsvTissue[2] = false;
                                ParamToDataManager(RecordParams.T_BRIGHTNESSOFFSET, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        case CodeCommandEnum.HARMONICGAINOFFSET_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                // Harmonic gain offset for slot 1, recorded under the same record
                                // field as the Doppler offset.
                                DoUpdateTissue(1, true, true);
                                _tissueGainOffset[1] = ConvertDouble(param);
                                _useRsvTissue[1] = false;
                                ParamToDataManager(RecordParams.T_BRIGHTNESSOFFSET, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Power Doppler brightness offset, applied through the flow code table and
                        // cached in _flowGainOffset.
                        case CodeCommandEnum.COLORFLOWBRIGHTNESS_OFFSET_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.PowerDoppler))
                            {
                                DoUpdateFlowCode(true);
                                UseEpFlow(false, CDE_DataType.PowerDoppler);
                                _flowGainOffset = ConvertDouble(param);
                                ParamToDataManager(RecordParams.C_FLOWBRIGHTNESSOFFSET, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Every accepted call marks the flow code table for rebuild.
                        // _paramReadMask is flagged for PowerDoppler only when the MD flow type
                        // actually changes, and the value is recorded either way.
                        case CodeCommandEnum.COLORMAPMDFLOWTYPE_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.PowerDoppler))
                            {
                                DoUpdateFlowCode(true);
                                UseEpFlow(false, CDE_DataType.PowerDoppler);
                                int newFlowType = ConvertInt(param);
                                if (_flowMDFlowType != newFlowType)
                                {
                                    _flowMDFlowType = newFlowType;
                                    _paramReadMask.Set(CDE_DataType.PowerDoppler);
                                }
                                ParamToDataManager(RecordParams.T_PAR_FLOWMDFLOWMODETYPE, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        case CodeCommandEnum.TISSUEGAINOFFSET_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                // Fundamental gain offset for slot 0, with the same rebuild, cache
                                // and reserved-flag steps as the other slots.
                                DoUpdateTissue(0, true, true);
                                _tissueGainOffset[0] = ConvertDouble(param);
                                _useRsvTissue[0] = false;
                                ParamToDataManager(RecordParams.T_BRIGHTNESSOFFSET, param, true);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Doppler invert is accepted as a code but has no effect. INVERT_CODE
                        // lands here whenever Doppler is enabled for the data type.
                        case CodeCommandEnum.DOPPLERINVERT_CODE:
                            result = ProcessMgr.ParamResult.IGNORED; // ignore
                            break;

                        // Colour flow invert: the converted bool is cached, while the raw param is
                        // what gets recorded.
                        case CodeCommandEnum.COLORINVERT_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity))
                            {
                                DoUpdateFlowColor(true);
                                UseEpFlow(false, CDE_DataType.ColorVelocity);
                                _flowInvert = ConvertBool(param);
                                ParamToDataManager(RecordParams.C_INVERT, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Only two routes exist: Doppler invert when Doppler is enabled, and
                        // colour invert for everything else. That includes data types for which
                        // the colour invert check then fails and returns IGNORED.
                        case CodeCommandEnum.INVERT_CODE: // invert, dispatched by data type
                            if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                paramId = CodeCommandEnum.DOPPLERINVERT_CODE;
                            }
                            else
                            {
                                paramId = CodeCommandEnum.COLORINVERT_CODE;
                            }
                            continue;

                        // A new TFA tissue algorithm name is taken only if _tfaTissueAlgorithms
                        // considers it valid and its FB flag matches IsFBMode. The name is cached
                        // and flagged for recalculation but not recorded here.
                        case CodeCommandEnum.TFA_TISSUE_DR_TYPE: // tfa tissue algorithm name
                            if (EnabledParamFor(dataType, CDE_DataType.TissSonoCT))
                            {
                                string newVal = (string)param;
                                if (_tfaTissueAlgorithms.isValid(newVal) && _tfaTissueAlgorithms.isFB(newVal) == IsFBMode())
                                {
                                    _tfaTissueAlgorithmName = newVal;
                                    _doUpdateTfaTissue = true;
                                    _useRsvTfaTissue = false;
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        case CodeCommandEnum.TFA_TISSUE_NOISE_LEVEL: // tfa tissue denoise level
                            if (EnabledParamFor(dataType, CDE_DataType.TissSonoCT))
                            {
                                // Noise level changes are accepted only while the current
                                // algorithm's FB flag matches the mode, and only for values 0
                                // through 11. A value of 12 or -1 returns IGNORED without touching
                                // any state.
                                if (_tfaTissueAlgorithms.isFB(_tfaTissueAlgorithmName) == IsFBMode())
                                {
                                    int newVal = ConvertInt(param);
                                    if (newVal >= 0 && newVal < 12)
                                    {
                                        _doUpdateTfaTissue = true;
                                        _useRsvTfaTissue = false;
                                        _tfaTissueNoiseLevel = newVal;
                                        ParamToDataManager(RecordParams.TFA_TISSUE_SENSITIVITY, _tfaTissueNoiseLevel, true);
                                        _anyChanges.Set(CDE_DataType.TissSonoCT);
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                            }
                            break;

                        // The tissue and flow branches are independent. A data type enabled for
                        // both sets both persistences from the same value, and result is SUCCEEDED
                        // if either branch ran.
                        case CodeCommandEnum.TFA_TISSUE_PERSISTENCE: // tfa tissue and flow persistence
                            if (EnabledParamFor(dataType, CDE_DataType.TissSonoCT))
                            {
                                if (_tfaTissueAlgorithms.isFB(_tfaTissueAlgorithmName) == IsFBMode())
                                {
                                    double newVal = ConvertDouble(param);
                                    _useRsvTfaTissue = false;
                                    _doUpdateTfaTissue = true;
                                    _anyChanges.Set(CDE_DataType.TissSonoCT);
                                    _tfaTissuePersistence = newVal;
                                    ParamToDataManager(RecordParams.TFA_TISSUE_PERSISTENCE, _tfaTissuePersistence, true);
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            if (EnabledParamFor(dataType, CDE_DataType.FlowSonoCT))
                            {
                                if (_tfaFlowAlgorithms.isFB(_tfaFlowAlgorithmName) == IsFBMode())
                                {
                                    // Before the persistence is applied, the TFA flow algorithm
                                    // type is read from display LUT slot 1 and recorded, so the
                                    // data manager holds it next to the new persistence.
                                    _tfaFlowAlgorithmType = GetDLutParam<string>(RecordParams.TFA_FLOW_ALGORITHM, RecordParams.T_TFA_FLOW_ALG, 1);
                                    ParamToDataManager(RecordParams.TFA_FLOW_ALGORITHM, _tfaFlowAlgorithmType, true);

                                    double newVal = ConvertDouble(param);
                                    _useRsvTfaFlow = false;
                                    _doUpdateTfaFlow = true;
                                    _anyChanges.Set(CDE_DataType.FlowSonoCT);
                                    _tfaFlowPersistence = newVal;
                                    ParamToDataManager(RecordParams.TFA_FLOWPERSISTENCE, _tfaFlowPersistence, false);
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        // Applied only when the converted value differs exactly from _cfGain, so
                        // resending the same gain returns IGNORED with no rebuild. When applied,
                        // both the power Doppler code table and the TFA flow map are refreshed.
                        case CodeCommandEnum.CODE_INGAIN_CODE: // needed for CF & TFA Flow
                            if (EnabledParamFor(dataType, CDE_DataType.PowerDoppler) || EnabledParamFor(dataType, CDE_DataType.FlowSonoCT))
                            {
                                double newVal = ConvertDouble(param);
                                if (_cfGain != newVal)
                                {
                                    _cfGain = newVal;
                                    ParamToDataManager(RecordParams.CODE_INGAIN, param, false);
                                    DoUpdateFlowCode(true);
                                    UseEpFlow(false, CDE_DataType.PowerDoppler);
                                    _useRsvTfaFlow = false;
                                    _doUpdateTfaFlow = true;
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        // Acts only when the converted index differs from _aceIndex. The raw param
                        // goes to the flow mode record, both PowerDoppler and FlowSonoCT are
                        // flagged as changed, and the cached index is updated last.
                        case CodeCommandEnum.CODE_CHANGE_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.PowerDoppler) || EnabledParamFor(dataType, CDE_DataType.FlowSonoCT))
                            {
                                if (_aceIndex != ConvertInt(param))
                                {
                                    ((DataModelBase)_flowModeRecord).SetParameter(RecordParams.T_ACE_INDEX, param);
                                    DoUpdateFlowCode(true);
                                    UseEpFlow(false, CDE_DataType.PowerDoppler);
                                    _anyChanges.Set(CDE_DataType.PowerDoppler);
                                    _useRsvTfaFlow = false;
                                    _doUpdateTfaFlow = true;
                                    _anyChanges.Set(CDE_DataType.FlowSonoCT);
                                    _aceIndex = ConvertInt(param);
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        // Same change-only pattern as CODE_CHANGE_CODE, applied to the dynamic
                        // range index, which is also recorded in the data manager.
                        case CodeCommandEnum.CODEDYNAMICRANGE_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.PowerDoppler))
                            {
                                if (_eiDynamicRangeIndex != ConvertInt(param))
                                {
                                    ((DataModelBase)_flowModeRecord).SetParameter(RecordParams.T_EIDYNAMICRANGE_INDEX, param);
                                    ParamToDataManager(RecordParams.T_EIDYNAMICRANGE_INDEX, param, false);
                                    DoUpdateFlowCode(true);
                                    UseEpFlow(false, CDE_DataType.PowerDoppler);
                                    _anyChanges.Set(CDE_DataType.PowerDoppler);
                                    _useRsvTfaFlow = false;
                                    _doUpdateTfaFlow = true;
                                    _anyChanges.Set(CDE_DataType.FlowSonoCT);
                                    _eiDynamicRangeIndex = ConvertInt(param);
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        // Takes effect only when the flow mode record's kind is SWEI and
                        // NumericTools.AlmostEquals finds the new range more than 1e-06 away from
                        // the cached one; otherwise the call returns IGNORED.
                        case CodeCommandEnum.CODESWEIDYNAMICRANGE_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.PowerDoppler))
                            {
                                double val = ConvertDouble(param);
                                if (((ModeTypeBase)_flowModeRecord.Kind()).Description == N.SWEI && !NumericTools.AlmostEquals(_sweiDynamicRange, val, 1e-06))
                                {
                                    ((DataModelBase)_flowModeRecord).SetParameter(RecordParams.F_SWEI_DYNAMIC_RANGE, param);
                                    DoUpdateFlowCode(true);
                                    UseEpFlow(false, CDE_DataType.PowerDoppler);
                                    _anyChanges.Set(CDE_DataType.PowerDoppler);
                                    _useRsvTfaFlow = false;
                                    _doUpdateTfaFlow = true;
                                    _anyChanges.Set(CDE_DataType.FlowSonoCT);
                                    _sweiDynamicRange = val;
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        // The _sweiTrustedZoneState toggle applies only in SWEI mode and only on
                        // change. It refreshes the arbitration table rather than the flow code
                        // table.
                        case CodeCommandEnum.CODE_SWEITZ_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorPowerDoppler))
                            {
                                bool val = ConvertBool(param);
                                if (((ModeTypeBase)_flowModeRecord.Kind()).Description == N.SWEI && _sweiTrustedZoneState != val)
                                {
                                    ((DataModelBase)_flowModeRecord).SetParameter(RecordParams.F_SWEI_TZ_STATE, val);
                                    DoUpdateArb(true);
                                    UseEpFlow(false, CDE_DataType.ColorPowerDoppler);

                                    _sweiTrustedZoneState = val;
                                    ParamToDataManager(RecordParams.F_SWEI_TZ_STATE, val, false);

                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        // Reject dispatch uses the Fundamental, Harmonic, Doppler order, with flow
                        // reject as the fallback.
                        case CodeCommandEnum.REJECT_CODE: // reject level, dispatched by data type
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                paramId = CodeCommandEnum.TISSUEREJECT_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                paramId = CodeCommandEnum.HARMONICREJECT_CODE;
                            }
                            else if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                paramId = CodeCommandEnum.DOPPLERREJECT_CODE;
                            }
                            else
                            {
                                paramId = CodeCommandEnum.FLOWREJECT_CODE;
                            }
                            continue;

                        case CodeCommandEnum.DOPPLERREJECT_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Doppler))
                            {
                                // Doppler reject on slot 2 and harmonic reject on slot 1 both flag
                                // Fundamental as changed and record under T_REJECTLEVEL.
                                DoUpdateTissue(2, true, true);
                                _tissueReject[2] = ConvertDouble(param);
                                _useRsvTissue[2] = false;
                                ParamToDataManager(RecordParams.T_REJECTLEVEL, param, false);
                                _anyChanges.Set(CDE_DataType.Fundamental);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        case CodeCommandEnum.HARMONICREJECT_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Harmonic))
                            {
                                DoUpdateTissue(1, true, true);
                                _tissueReject[1] = ConvertDouble(param);
                                _useRsvTissue[1] = false;
                                ParamToDataManager(RecordParams.T_REJECTLEVEL, param, false);
                                _anyChanges.Set(CDE_DataType.Fundamental);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        case CodeCommandEnum.TISSUEREJECT_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                // Fundamental reject for slot 0, the target of REJECT_CODE when
                                // Fundamental is enabled.
                                DoUpdateTissue(0, true, true);
                                _tissueReject[0] = ConvertDouble(param);
                                _useRsvTissue[0] = false;
                                ParamToDataManager(RecordParams.T_REJECTLEVEL, param, true);
                                _anyChanges.Set(CDE_DataType.Fundamental);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Contrast dynamic range setting for slot 0, cached as an int in
                        // _tissueIsContrastDR.
                        case CodeCommandEnum.TISSUECONTRASTDR_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.Fundamental))
                            {
                                DoUpdateTissue(0, true, true);
                                _tissueIsContrastDR[0] = ConvertInt(param);
                                _useRsvTissue[0] = false;
                                ParamToDataManager(RecordParams.T_CONTRAST_DR, param, true);
                                _anyChanges.Set(CDE_DataType.Fundamental);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Flow reject rebuilds the colour velocity table and caches the converted
                        // value.
                        case CodeCommandEnum.FLOWREJECT_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity))
                            {
                                DoUpdateFlowColor(true);
                                UseEpFlow(false, CDE_DataType.ColorVelocity);
                                _flowReject = ConvertDouble(param);
                                ParamToDataManager(RecordParams.C_REJECTLEVEL, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Both priority codes set the same tissue priority, _arbTissuePri, and
                        // rebuild the arbitration table.
                        case CodeCommandEnum.ARBPRIORITY_CODE:
                        case CodeCommandEnum.ARBTISSUEPRIORITY_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorPowerDoppler))
                            {
                                DoUpdateArb(true);
                                UseEpFlow(false, CDE_DataType.ColorPowerDoppler);
                                _arbTissuePri = ConvertDouble(param);
                                ParamToDataManager(RecordParams.C_TISSUEPRIORITY, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // The priority index and range are only cached and recorded. Neither
                        // requests a table rebuild.
                        case CodeCommandEnum.ARBPRIORITYINDEX_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorPowerDoppler))
                            {
                                _arbTissuePriIndex = ConvertInt(param);
                                ParamToDataManager(RecordParams.T_TFA_TISSUE_PRIORITYINDEX, param, false);
                            }
                            break;

                        case CodeCommandEnum.ARBPRIORITYRANGE_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorPowerDoppler))
                            {
                                _arbTissuePriRange = ConvertInt(param);
                                ParamToDataManager(RecordParams.T_TFA_TISSUE_PRIORITYRANGE, param, false);
                            }
                            break;

                        // Arbitration threshold and transparency follow the same pattern:
                        // arbitration rebuild, reserved map left, then cache and record.
                        case CodeCommandEnum.ARBTHRESHOLD_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorPowerDoppler))
                            {
                                DoUpdateArb(true);
                                UseEpFlow(false, CDE_DataType.ColorPowerDoppler);
                                _arbThreshold = ConvertDouble(param);
                                ParamToDataManager(RecordParams.T_MT_THRESHOLD, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        case CodeCommandEnum.ARBTRANSPARENT_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorPowerDoppler))
                            {
                                DoUpdateArb(true);
                                UseEpFlow(false, CDE_DataType.ColorPowerDoppler);
                                _arbTransparent = ConvertInt(param);
                                ParamToDataManager(RecordParams.T_TRANSPARENT, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // VARIANCE and SATURATION set the same bool. All three flow tables are
                        // marked for rebuild, and the colour table type is re-evaluated for slots
                        // 0 and 1 regardless of how many flow colormaps are set.
                        case CodeCommandEnum.VARIANCE_CODE:
                        case CodeCommandEnum.SATURATION_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity | CDE_DataType.PowerDoppler | CDE_DataType.ColorPowerDoppler))
                            {
                                DoUpdateFlowColor(true);
                                DoUpdateArb(true);
                                DoUpdateFlowCode(true);
                                UseEpFlow(false, CDE_DataType.ColorVelocity | CDE_DataType.PowerDoppler | CDE_DataType.ColorPowerDoppler);

                                _flowVariance = ConvertBool(param);
                                for (int algIdx = 0; algIdx < 2; algIdx++)
                                {
                                    UpdateClutType(algIdx);
                                }

                                ParamToDataManager(RecordParams.C_SATURATION, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Tissue threshold for colour velocity, rebuilding the flow colour table.
                        case CodeCommandEnum.COLORMAPMINTISSUETHRESHOLD_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity))
                            {
                                DoUpdateFlowColor(true);
                                UseEpFlow(false, CDE_DataType.ColorVelocity);
                                _flowTissueThreshold = ConvertDouble(param);
                                ParamToDataManager(RecordParams.C_SYMMETRICTHRESHOLD, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Colour velocity transparency, cached as a double in _flowTransparency.
                        case CodeCommandEnum.COLORMAPTRANSPARENT_CODE:
                            if (EnabledParamFor(dataType, CDE_DataType.ColorVelocity))
                            {
                                DoUpdateFlowColor(true);
                                UseEpFlow(false, CDE_DataType.ColorVelocity);
                                _flowTransparency = ConvertDouble(param);
                                ParamToDataManager(RecordParams.C_TRANSPARENCY, param, false);
                                result = ProcessMgr.ParamResult.SUCCEEDED;
                            }
                            break;

                        // Recognised but without effect: the call returns IGNORED and logs no
                        // warning, unlike unknown codes.
                        case CodeCommandEnum.THIRD_EYE_ADDON_MODEL:
                            break;

                        // Checked with EnabledFor, which takes no data type argument. The outcome
                        // comes from SetFlowType, with param converted to an int and cast to
                        // FImModesEnum.
                        case CodeCommandEnum.FLOWTYPE_CODE:
                            if (EnabledFor(CDE_DataType.ColorVelocity | CDE_DataType.PowerDoppler | CDE_DataType.ColorPowerDoppler))
                            {
                                result = SetFlowType((FImModesEnum)ConvertInt(param));
                            }
                            else
                            {
                                result = ProcessMgr.ParamResult.IGNORED;
                            }
                            break;

                        // Only requests TFA recalculation, and each map is flagged only while it
                        // is not on its reserved table.
                        case CodeCommandEnum.TFA_BALANCE_CODE:
                            if (EnabledFor(CDE_DataType.TissSonoCT) && !_useRsvTfaTissue) // don't trigger the TFA if we're using the reserved map
                            {
                                _anyChanges.Set(CDE_DataType.TissSonoCT);
                                _doUpdateTfaTissue = true;
                            }
                            if (EnabledFor(CDE_DataType.FlowSonoCT) && !_useRsvTfaFlow) // don't trigger the TFA if we're using the reserved map
                            {
                                _anyChanges.Set(CDE_DataType.FlowSonoCT);
                                _doUpdateTfaFlow = true;
                            }
                            break;

                        // param must be a string. It is cached with no enabled check or
                        // validation.
                        case CodeCommandEnum.TISSUE_TYPE:
                            _tissueType = (string)param;
                            break;

                        // Runs without any enabled check and reports SUCCEEDED. The SWEI kind is
                        // cached, recorded, and applied through the flow code table and
                        // UpdateSweiKind.
                        case CodeCommandEnum.SWITCHCOLORMODE_CODE:
                            _sweiKind = ConvertInt(param);
                            ParamToDataManager(RecordParams.T_SHEARKIND_INDEX3, param, true);

                            DoUpdateFlowCode(true);
                            UpdateSweiKind();
                            UseEpFlow(false, CDE_DataType.PowerDoppler);
                            _anyChanges.Set(CDE_DataType.PowerDoppler);

                            result = ProcessMgr.ParamResult.SUCCEEDED;
                            break;

                        // An empty name reuses the current map when _sPMVIMapName is set, or
                        // reports FIL_NO_COLORTABLE when it is empty. A non-empty name is written
                        // to the PMVI algorithm in slot 0 before it is cached and rebuilt.
                        case CodeCommandEnum.CODE_PMVIMAP_CODE: // change PMVIMap Object
                            if (EnabledFor(CDE_DataType.Pmvi))
                            {
                                string tmp = (string)param;
                                if (string.IsNullOrEmpty(tmp))
                                {
                                    if (_sPMVIMapName == "")
                                    {
                                        result = ProcessMgr.ParamResult.FIL_NO_COLORTABLE;
                                    }
                                    else
                                    {
                                        DoUpdatePMVI(true);
                                        result = ProcessMgr.ParamResult.SUCCEEDED;
                                    }
                                }
                                else
                                {
                                    SetDLutParam(RecordParams.T_PMVI_MAP, RecordParams.T_PMVI_ALG, tmp, 0);
                                    _sPMVIMapName = tmp;
                                    DoUpdatePMVI(true);
                                    result = ProcessMgr.ParamResult.SUCCEEDED;
                                }
                            }
                            break;

                        // Codes with no handler log a warning with the caller's original code,
                        // data type and value, and return IGNORED.
                        default:
                            Logger.WriteLineWarning("ImagelutProxyImpl.SetparmeterId({0},{1},{2})  unknown parameter ", originalParamId, param, dataType);
                            result = ProcessMgr.ParamResult.IGNORED;
                            break;
                    } // END switch
                    // Leaves the loop after a handled case. Only the continue statements in the
                    // dispatch cases skip this break.
                    break;
                } // END while ( true )
            } // END using lock
            // Returned after the using block has disposed the MonitorWait.
            return result;
        }
    }
}
