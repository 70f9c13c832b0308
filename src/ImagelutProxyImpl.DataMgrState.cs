/*
 * Copies display look-up-table settings between this proxy's fields and data-manager record
 * parameters, one section per data type (B, M, common B-and-M, flow, ADF, PW/colour, TFA tissue
 * and TFA flow). GetStateFromDataMgr pulls values into the fields for each section that
 * EnabledParamFor accepts, and SetStateToDataMgr pushes them back. Both methods use the same slots
 * in the tissue arrays: 2 for B mode, 1 for M mode and 0 for common B-and-M. On the write side,
 * some parameters are sent only when _anyChanges has the section's flag set, while others are sent
 * whenever the section is enabled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.ImageMapLib;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public partial class ImagelutProxyImpl : ImagelutProxy, IFlowValueAccessor, IDataAccessProvider
    {
        #region private method

        /// <summary>
        /// Loads every enabled section's parameters into the fields. Each ParamFromDataManager call
        /// passes the field's current value as its last argument, so the existing value is what
        /// gets handed over as the fallback.
        /// </summary>
        private ProcessMgr.RunResult GetStateFromDataMgr(CDE_DataType dataType)
        {
            // Nothing below reassigns this, so the method returns Ok on every path.
            ProcessMgr.RunResult result = ProcessMgr.RunResult.Ok;

            // B Mode
            if (EnabledParamFor(dataType, CDE_DataType.BMode))
            {
                // B-mode values go to slot 2 of each tissue array; the M and common sections
                // repeat the same steps for slots 1 and 0.
                _tissueCompress[2] = ParamFromDataManager(RecordParams.R8_BCOMP, _tissueCompress[2]);
                _tissueGainOffset[2] = ParamFromDataManager(RecordParams.R8_BGGn, _tissueGainOffset[2]);
                _tissueGain[2] = ParamFromDataManager(RecordParams.R8_BG, _tissueGain[2]);
                _tissueReject[2] = ParamFromDataManager(RecordParams.R8_BREJECT, _tissueReject[2]);
                _tissueIsContrastDR[2] = ParamFromDataManager(RecordParams.R32_IS_CONTRAST_DR, _tissueIsContrastDR[2]);
                _tissueCompressInput[2] = _tissueCompress[2];
                // The gain input is the sum of raw gain and its offset. For example, gain 50 and
                // offset 3 give 53. Gain and offset themselves are still stored separately.
                _tissueGainInput[2] = _tissueGain[2] + _tissueGainOffset[2];
                _tissueRejectInput[2] = _tissueReject[2];

                // This two-key lookup falls back to an empty string, and an empty result leaves
                // the previous B colour map in place.
                var colMap = ParamFromDataManager(RecordParams.R8_BMAP, RecordParams.R32_BMAP_TYPE, string.Empty);
                if (!string.IsNullOrEmpty(colMap))
                    _tissueColormap[2] = colMap;

                // B mode reads its algorithm types from R32_DISPLAY_LUT_ALG_TYPES; M mode uses a
                // different key below.
                _displayLutTissueAlgTypes[2] = ParamFromDataManager(RecordParams.R32_DISPLAY_LUT_ALG_TYPES, _displayLutTissueAlgTypes[2]);
            }

            // M Mode
            if (EnabledParamFor(dataType, CDE_DataType.MMode))
            {
                _tissueCompress[1] = ParamFromDataManager(RecordParams.R8_BCOMP, _tissueCompress[1]);
                _tissueGainOffset[1] = ParamFromDataManager(RecordParams.R8_BGGn, _tissueGainOffset[1]);
                _tissueGain[1] = ParamFromDataManager(RecordParams.R8_BG, _tissueGain[1]);
                _tissueReject[1] = ParamFromDataManager(RecordParams.R8_BREJECT, _tissueReject[1]);
                _tissueIsContrastDR[1] = ParamFromDataManager(RecordParams.R32_IS_CONTRAST_DR, _tissueIsContrastDR[1]);
                _tissueCompressInput[1] = _tissueCompress[1];
                _tissueGainInput[1] = _tissueGain[1] + _tissueGainOffset[1];
                _tissueRejectInput[1] = _tissueReject[1];

                // M mode takes its map type from R32_MMAP_TYPE, where B mode uses R32_BMAP_TYPE.
                var colMap = ParamFromDataManager(RecordParams.R8_BMAP, RecordParams.R32_MMAP_TYPE, string.Empty);
                if (!string.IsNullOrEmpty(colMap))
                    _tissueColormap[1] = colMap;

                _displayLutTissueAlgTypes[1] = ParamFromDataManager(RecordParams.R32_DISPLAY_LUT_TISSUE_ALG_TYPE, _displayLutTissueAlgTypes[1]);
            }

            // Common B and M mode
            if (EnabledParamFor(dataType, CDE_DataType.CommonBandM))
            {
                _tissueCompress[0] = ParamFromDataManager(RecordParams.R8_BCOMP, _tissueCompress[0]);
                _tissueGainOffset[0] = ParamFromDataManager(RecordParams.R8_BGGn, _tissueGainOffset[0]);
                _tissueGain[0] = ParamFromDataManager(RecordParams.R8_BG, _tissueGain[0]);
                _tissueReject[0] = ParamFromDataManager(RecordParams.R8_BREJECT, _tissueReject[0]);
                _tissueIsContrastDR[0] = ParamFromDataManager(RecordParams.R32_IS_CONTRAST_DR, _tissueIsContrastDR[0]);
                _tissueCompressInput[0] = _tissueCompress[0];
                _tissueGainInput[0] = _tissueGain[0] + _tissueGainOffset[0];
                _tissueRejectInput[0] = _tissueReject[0];

                // The common section uses R32_MIX_BMAP_TYPE. Only a non-empty result replaces the
                // existing map in slot 0.
                var colMap = ParamFromDataManager(RecordParams.R8_BMAP, RecordParams.R32_MIX_BMAP_TYPE, string.Empty);
                if (!string.IsNullOrEmpty(colMap))
                    _tissueColormap[0] = colMap;
                else if (_tissueType != string.Empty)
                {
                    if (_tissueType != string.Empty)
                        colMap = ParamFromDataManager(RecordParams.R8_BMAP, RecordParams.R32_MIX_BMAP_TYPE, string.Empty);
                    if (!string.IsNullOrEmpty(colMap))
                        _tissueColormap[0] = colMap;
                }

                // Unlike B and M, this read falls back to an empty string. Slot 0 is overwritten
                // only when a non-empty string comes back.
                var lutAlgTypes = ParamFromDataManager(RecordParams.R32_DISPLAY_LUT_ALG_MIXMODE_TYPES, string.Empty);
                if (!string.IsNullOrEmpty(lutAlgTypes))
                {
                    _displayLutTissueAlgTypes[0] = lutAlgTypes;
                }

                // The ATO switch, ATO level and auto B-mode optimisation type are single fields,
                // not per-slot arrays, and they are read only in the common section.
                _tissueATO = ParamFromDataManager(RecordParams.R8_ATO_ON, _tissueATO);
                _atoLevel = ParamFromDataManager(RecordParams.R8_ATo, _atoLevel);
                _autoBmodeOptType = ParamFromDataManager(RecordParams.R32_AUTO_BMODE_OPT_TYPE, _autoBmodeOptType);
            }

            // 血流方式
            if (EnabledParamFor(dataType, (CDE_DataType.Flow | CDE_DataType.PwAndColor | CDE_DataType.ADF)) ||
                EnabledParamFor(dataType, CDE_DataType.PwAndColor) ||
                EnabledParamFor(dataType, CDE_DataType.TfaFlow) ||
                EnabledParamFor(dataType, CDE_DataType.SWE))
            {
                // This section is entered for the flow/PW-colour/ADF combination or for
                // PwAndColor, TfaFlow or SWE alone. That makes it broader than the flow-variance
                // write in SetStateToDataMgr.
                _flowVariance = ParamFromDataManager(RecordParams.R8_PDI_SENSITIVITY, _flowVariance);
                _tfaFlowAlgorithmType = ParamFromDataManager(RecordParams.R32_CFM_IMP_MODE, _tfaFlowAlgorithmType);

                // The mode is read straight from _flowModeRecord and applied only when the
                // parameter is present. It is converted with ConvertInt and cast to FImModesEnum
                // before being passed to SetFlowType.
                if (_flowModeRecord.TryGetParameter(RecordParams.R32_Mode, out object mode))
                    SetFlowType((FImModesEnum)ConvertInt(mode));
                if (_flowModeRecord.TryGetParameter(RecordParams.R32_Color2DisMode, out object colorSubMode))
                    _flowDisplayTypeSecondary = ConvertInt(colorSubMode);

                // The stored map is a '+'-joined list that fills _flowColormap from index 0. For
                // example, "A+B" sets [0]="A" and [1]="B", while later entries keep their earlier
                // values. The fallback is the current [0], so a missing value re-splits to that
                // single name.
                string fColMap = ParamFromDataManager(RecordParams.R32_CF_COLOR_MAP, _flowColormap[0]);
                string[] flowMaps = fColMap.Split('+');
                for (int index = 0; index < flowMaps.Length; index++)
                {
                    string currentMap = flowMaps[index];
                    _flowColormap[index] = currentMap;
                }
            }

            // 血流公共参数
            if (EnabledParamFor(dataType, CDE_DataType.Flow))
            {
                // The baseline is looked up through two keys, the DAG baseline offset and the
                // flowmap baseline.
                _flowBaseline = ParamFromDataManager(RecordParams.R32_CFM_DAGPROC_BASELINE_OFFSET, RecordParams.R32_DISPLAY_FLOWMAP_BASELINE, _flowBaseline);
                _flowCompress = ParamFromDataManager(RecordParams.R32_COL_COMP, _flowCompress);
                _flowReject = ParamFromDataManager(RecordParams.R32_COL_REJ, _flowReject);
                _flowTissueThreshold = ParamFromDataManager(RecordParams.R32_DISPLAY_FLOWMAP_THRESHOLD, _flowTissueThreshold);
                _flowTransparency = ParamFromDataManager(RecordParams.R32_DISPLAY_FLOWMAP_TRANSPARENCE, _flowTransparency);
                // The invert flag also uses a two-key lookup.
                _flowInvert = ParamFromDataManager(RecordParams.R8_COLOR_INVERT, RecordParams.R32_DISPLAY_FLOWMAP_LUT_INVERT, _flowInvert);
            }

            // 高级动态血流 ADF
            if (EnabledParamFor(dataType, CDE_DataType.ADF))
            {
                // ADF tissue-priority, threshold, transparency and algorithm-name values, read
                // only when the ADF section is enabled.
                _arbTissuePri = ParamFromDataManager(RecordParams.R32_ARB_TissuePri, _arbTissuePri);
                _arbTissuePriIndex = ParamFromDataManager(RecordParams.R32_ARB_TissuePriIndex, _arbTissuePriIndex);
                _arbTissuePriRange = ParamFromDataManager(RecordParams.R32_ARB_TissuePriRange, _arbTissuePriRange);
                _arbThreshold = ParamFromDataManager(RecordParams.R32_DISPLAY_ARFMAP_THRESHOLD, _arbThreshold);
                _arbTransparent = ParamFromDataManager(RecordParams.R32_DISPLAY_ARFMAP_TRANSPARENCE, _arbTransparent);
                _flowArbAlgorithmName = ParamFromDataManager(RecordParams.R32_ARB_ALGORITH_NAME, _flowArbAlgorithmName);

                // The SWEI trusted-zone state is read here and again in the PW/colour section. If
                // both sections are enabled, the later read is the one that remains.
                _sweiTrustedZoneState = ParamFromDataManager(RecordParams.R32_SWEI_TRUSTED_ZONE_STATE, _sweiTrustedZoneState);
            }

            // PW/Color 特有参数
            if (EnabledParamFor(dataType, CDE_DataType.PwAndColor))
            {
                // This reads both R8_CFGAIN into _cfGain and R8_CF_GAIN into _flowGain. They are
                // separate keys and separate fields.
                _cfGain = ParamFromDataManager(RecordParams.R8_CFGAIN, _cfGain);
                _flowGain = ParamFromDataManager(RecordParams.R8_CF_GAIN, _flowGain);
                _flowGainOffset = ParamFromDataManager(RecordParams.R8_CF_GAINn, _flowGainOffset);
                _flowMDFlowType = ParamFromDataManager(RecordParams.R32_DISPLAY_FLOWMAP_TYPES, _flowMDFlowType);
                _eiDynamicRangeIndex = ParamFromDataManager(RecordParams.R32_VTI_DYNAMIC_RANGE_INDEX, _eiDynamicRangeIndex);

                // The SWEI dynamic range and kind are read here, but SetStateToDataMgr does not
                // write them back.
                _sweiDynamicRange = ParamFromDataManager(RecordParams.R32_SWEI_DYNAMIC_RANGE, _sweiDynamicRange);
                _sweiTrustedZoneState = ParamFromDataManager(RecordParams.R32_SWEI_TRUSTED_ZONE_STATE, _sweiTrustedZoneState);
                _sweiKind = ParamFromDataManager(RecordParams.R32_SWEI_KIND, _sweiKind);
            }

            // TFA 组织
            if (EnabledParamFor(dataType, CDE_DataType.Tissue))
            {
                // The TFA tissue capture time comes from the record's current time-and-date
                // parameter. It is only read, never written.
                _tfaTissueCaptureTime = ParamFromDataManager(RecordParams.R32_CUR_TIME_AND_DATE, _tfaTissueCaptureTime);
            }

            // TFA 血流
            if (EnabledParamFor(dataType, CDE_DataType.TfaFlow))
            {
                // The TFA flow capture time is likewise only read.
                _tfaFlowCaptureTime = ParamFromDataManager(RecordParams.R32_CFM_IMP_CAPTURE_TIME, _tfaFlowCaptureTime);
            }

            return result;
        }

        /// <summary>
        /// Writes enabled sections back to the data manager. Inside each section, the values in the
        /// _anyChanges block are sent only when that section's change flag is set; the calls after
        /// the block are sent whenever the section is enabled.
        /// </summary>
        private void SetStateToDataMgr(CDE_DataType dataType)
        {
            // B Mode
            if (EnabledParamFor(dataType, CDE_DataType.BMode))
            {
                if (_anyChanges.IsSet(CDE_DataType.BMode))
                {
                    ParamToDataManager(RecordParams.R8_BCOMP, _tissueCompress[2]);
                    // The raw gain is written, not _tissueGainInput. The offset is written
                    // separately below, so a later read rebuilds the same sum.
                    ParamToDataManager(RecordParams.R8_BG, _tissueGain[2]);
                    ParamToDataManager(RecordParams.R8_BREJECT, _tissueReject[2]);
                    ParamToDataManager(RecordParams.R32_IS_CONTRAST_DR, _tissueIsContrastDR[2]);

                    if (!string.IsNullOrEmpty(_tissueColormap[2]))
                        ParamToDataManager(RecordParams.R8_BMAP, _tissueColormap[2]);
                }

                // The gain offset and algorithm types are written even without a recorded change
                // in B mode.
                ParamToDataManager(RecordParams.R8_BGGn, _tissueGainOffset[2]);
                ParamToDataManager(RecordParams.R32_DISPLAY_LUT_ALG_TYPES, _displayLutTissueAlgTypes[2], true);
            }

            // M Mode
            if (EnabledParamFor(dataType, CDE_DataType.MMode))
            {
                if (_anyChanges.IsSet(CDE_DataType.MMode))
                {
                    ParamToDataManager(RecordParams.R8_BCOMP, _tissueCompress[1]);
                    ParamToDataManager(RecordParams.R8_BG, _tissueGain[1]);
                    ParamToDataManager(RecordParams.R8_BREJECT, _tissueReject[1]);
                    ParamToDataManager(RecordParams.R32_IS_CONTRAST_DR, _tissueIsContrastDR[1]);

                    if (!string.IsNullOrEmpty(_tissueColormap[1]))
                        ParamToDataManager(RecordParams.R8_BMAP, _tissueColormap[1]);
                }

                ParamToDataManager(RecordParams.R8_BGGn, _tissueGainOffset[1]);
                ParamToDataManager(RecordParams.R32_DISPLAY_LUT_TISSUE_ALG_TYPE, _displayLutTissueAlgTypes[1], true);
            }

            // Common B and M mode
            if (EnabledParamFor(dataType, CDE_DataType.CommonBandM))
            {
                if (_anyChanges.IsSet(CDE_DataType.CommonBandM))
                {
                    // The common section passes true as the extra argument on each of its writes.
                    ParamToDataManager(RecordParams.R8_BCOMP, _tissueCompress[0], true);
                    ParamToDataManager(RecordParams.R8_BG, _tissueGain[0], true);
                    ParamToDataManager(RecordParams.R8_BREJECT, _tissueReject[0], true);
                    ParamToDataManager(RecordParams.R32_IS_CONTRAST_DR, _tissueIsContrastDR[0], true);

                    if (!string.IsNullOrEmpty(_tissueColormap[0]))
                    {
                        // The colour map and the ATO switch below go through ParamToDataMgr rather
                        // than ParamToDataManager.
                        ParamToDataMgr(RecordParams.R8_BMAP, _tissueColormap[0], true);
                    }
                }

                ParamToDataManager(RecordParams.R8_BGGn, _tissueGainOffset[0], true);
                ParamToDataMgr(RecordParams.R8_ATO_ON, _tissueATO, true);
                ParamToDataManager(RecordParams.R32_DISPLAY_LUT_ALG_MIXMODE_TYPES, _displayLutTissueAlgTypes[0], true);
                ParamToDataManager(RecordParams.R8_ATo, _atoLevel, true);
                ParamToDataManager(RecordParams.R32_AUTO_BMODE_OPT_TYPE, _autoBmodeOptType, true);
            }

            // 血流算法
            if (EnabledParamFor(dataType, (CDE_DataType.Flow | CDE_DataType.PwAndColor | CDE_DataType.ADF)))
            {
                // Flow variance is written only for the combined flow/PW-colour/ADF check, and
                // only when that combined change flag is set.
                if (_anyChanges.IsSet(CDE_DataType.Flow | CDE_DataType.PwAndColor | CDE_DataType.ADF))
                {
                    ParamToDataManager(RecordParams.R8_PDI_SENSITIVITY, _flowVariance);
                }
            }

            // 血流公共参数
            if (EnabledParamFor(dataType, CDE_DataType.Flow))
            {
                if (_anyChanges.IsSet(CDE_DataType.Flow))
                {
                    // Only the DAG baseline-offset key is written, even though the read side also
                    // checks the flowmap baseline key.
                    ParamToDataManager(RecordParams.R32_CFM_DAGPROC_BASELINE_OFFSET, _flowBaseline);
                    // 合并的彩色图格式串：color0+color1+...
                    if (!string.IsNullOrEmpty(_flowColormap[0]))
                    {
                        // This joins the colour maps in order, starting with [0] and adding
                        // "+name" for each following entry until the first empty one. For example,
                        // ["A","B","","C"] gives "A+B". When [0] is empty, nothing is written. The
                        // result is the form the read side splits on '+'.
                        string flowMapCombined = _flowColormap[0];
                        for (int i = 1; i < _flowColormap.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(_flowColormap[i]))
                            {
                                flowMapCombined += "+";
                                flowMapCombined += _flowColormap[i];
                            }
                            else
                                break;
                        }

                        ParamToDataManager(RecordParams.R32_CF_COLOR_MAP, flowMapCombined);
                    }

                    ParamToDataManager(RecordParams.R32_COL_COMP, _flowCompress);
                    ParamToDataManager(RecordParams.R32_COL_REJ, _flowReject);
                    ParamToDataManager(RecordParams.R32_DISPLAY_FLOWMAP_THRESHOLD, _flowTissueThreshold);
                    ParamToDataManager(RecordParams.R32_DISPLAY_FLOWMAP_TRANSPARENCE, _flowTransparency);
                    ParamToDataManager(RecordParams.R8_COLOR_INVERT, _flowInvert);
                    // _powBitLength is sent here but is not loaded by GetStateFromDataMgr.
                    ParamToDataManager(RecordParams.R32_DISPLAY_POW_BIT_LENGTH, _powBitLength);
                }
            }

            // ADF
            if (EnabledParamFor(dataType, CDE_DataType.ADF))
            {
                if (_anyChanges.IsSet(CDE_DataType.ADF))
                {
                    // ADF values go out only when the ADF change flag is set.
                    ParamToDataManager(RecordParams.R32_ARB_TissuePri, _arbTissuePri);
                    ParamToDataManager(RecordParams.R32_ARB_TissuePriIndex, _arbTissuePriIndex);
                    ParamToDataManager(RecordParams.R32_ARB_TissuePriRange, _arbTissuePriRange);
                    ParamToDataManager(RecordParams.R32_DISPLAY_ARFMAP_THRESHOLD, _arbThreshold);
                    ParamToDataManager(RecordParams.R32_DISPLAY_ARFMAP_TRANSPARENCE, _arbTransparent);
                    ParamToDataManager(RecordParams.R32_ARB_ALGORITH_NAME, _flowArbAlgorithmName);
                }
            }

            // PW/Color 特有
            if (EnabledParamFor(dataType, CDE_DataType.PwAndColor))
            {
                if (_anyChanges.IsSet(CDE_DataType.PwAndColor))
                {
                    ParamToDataManager(RecordParams.R8_CF_GAIN, _flowGain);
                    // _flowEncAlgorithmName is written under R32_ENC_ALG_TYPE; the read side has
                    // no matching load.
                    ParamToDataManager(RecordParams.R32_ENC_ALG_TYPE, _flowEncAlgorithmName);
                }

                // These PW/colour values, including the SWEI trusted-zone state, are written
                // whenever the section is enabled, regardless of the change flag.
                ParamToDataManager(RecordParams.R8_CFGAIN, _cfGain);
                ParamToDataManager(RecordParams.R8_CF_GAINn, _flowGainOffset);
                ParamToDataManager(RecordParams.R32_DISPLAY_FLOWMAP_TYPES, _flowMDFlowType);
                ParamToDataManager(RecordParams.R32_VTI_DYNAMIC_RANGE_INDEX, _eiDynamicRangeIndex);
                ParamToDataManager(RecordParams.R32_SWEI_TRUSTED_ZONE_STATE, _sweiTrustedZoneState);
            }

            // TFA 组织
            if (EnabledParamFor(dataType, CDE_DataType.Tissue))
            {
                if (_anyChanges.IsSet(CDE_DataType.Tissue))
                {
                    // Persistence, noise level and algorithm name are the TFA tissue values
                    // written back; the capture time read earlier is not among them.
                    ParamToDataManager(RecordParams.R32_TPC_PERSISTENCE, _tfaTissuePersistence, true);
                    ParamToDataManager(RecordParams.R32_TPC_NOISE_LEVEL, _tfaTissueNoiseLevel, true);
                    ParamToDataManager(RecordParams.R32_TPC_ALGO_NAME, _tfaTissueAlgorithmName, true);
                }
            }

            // TFA 血流
            if (EnabledParamFor(dataType, CDE_DataType.TfaFlow))
            {
                if (_anyChanges.IsSet(CDE_DataType.TfaFlow))
                {
                    // TFA flow persistence and algorithm name are sent only after a recorded TFA
                    // flow change.
                    ParamToDataManager(RecordParams.R32_CFM_IMP_Persistence, _tfaFlowPersistence);
                    ParamToDataManager(RecordParams.R32_CFM_IMP_ALGO_NAME, _tfaFlowAlgorithmName);
                }

                // The algorithm type is always written when TFA flow is enabled. Its matching read
                // happens in the flow section of GetStateFromDataMgr under R32_CFM_IMP_MODE.
                ParamToDataManager(RecordParams.R32_CFM_IMP_MODE, _tfaFlowAlgorithmType, true);
            }
        }

        #endregion
    }
}
