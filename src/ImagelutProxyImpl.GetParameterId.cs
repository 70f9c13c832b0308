/*
 * Answers parameter queries for the image LUT proxy and loads the display LUT's engineering
 * parameters that those queries depend on. GetParameterId takes a command code and a data-type
 * filter and returns either a cached field value or a curve read from the display LUT. Generic
 * codes such as gain or compress are first resolved to a per-mode code, and that code is checked
 * again before a value is returned. LUT-curve queries call DLutReadEngParameters. That method
 * reads each mode once and then clears the mode's bit in _paramReadMask, so a later read happens
 * only after the bit is set again, as ReadEngParameters does for all bits. The flow-accessor
 * members pass record reads and writes through to the flow-mode and render records.
 */
using System;
using System.Linq;
using Alsaren.DataManager.GraphTransform;
using Alsaren.Infrastructure;
using Alsaren.ImageMapLib;
using ImageMapLib.Utilities;
using System.Runtime.CompilerServices;
using VideoStatusInspector;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Comments;
using Alsaren.DataManager;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public partial class ImagelutProxyImpl : ImagelutProxy, IFlowValueAccessor, IDataAccessProvider
    {
        public override ProcessMgr.ParamResult GetParameterId(CodeCommandEnum paramId, out object param, CDE_DataType dataType = CDE_DataType.Both)
        {
            // Starts as SUCCESS, so any case that only assigns param reports success. For
            // CODE_TISSUE_TYPE, CODE_SWEI_TYPE and CODE_PMVI_DELETE_NUM this is the only status
            // they can return.
            var success = ProcessMgr.ParamResult.SUCCESS;
            var codeId = paramId;
            param = null;
            // The loop only runs again through a continue from a generic code that was redirected
            // to a specific one. Every other path returns after a single pass. No redirect assigns
            // CODE_INVALID, so FAIL is returned only when paramId is CODE_INVALID on entry.
            while (codeId != CodeCommandEnum.CODE_INVALID)
            {
                switch (codeId)
                {
                    case CodeCommandEnum.None:
                        success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;

                    // PRF and flow baseline both read the same _flowBaseline field, and both
                    // require ColorM.
                    case CodeCommandEnum.CODE_FLOW_BASELINE:
                    case CodeCommandEnum.CODE_PRF:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorM))
                            param = _flowBaseline;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_TISSUE_COLORMAP:
                        // The first data type that EnabledParamFor accepts decides the target,
                        // checked in the order D, M, Biaoji, Anatomy, and anything else falls back
                        // to the flow colormap. For example, if only Anatomy passes, codeId
                        // becomes CODE_TISSUE_COLORMAP_ANATOMY and the next pass returns
                        // _tissueColormap[2].
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            codeId = CodeCommandEnum.CODE_TISSUE_COLORMAP_D;
                        else if (EnabledParamFor(dataType, CDE_DataType.M))
                            codeId = CodeCommandEnum.CODE_TISSUE_COLORMAP_M;
                        else if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            codeId = CodeCommandEnum.CODE_TISSUE_COLORMAP_BIAOJI;
                        else if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            codeId = CodeCommandEnum.CODE_TISSUE_COLORMAP_ANATOMY;
                        else
                            codeId = CodeCommandEnum.CODE_FLOW_COLORMAP;
                        // continue goes back to the top of the while loop with the resolved code.
                        // The resolved case checks dataType again, so a fallback to the flow
                        // colormap still returns PARAM_NOT_SUPPORT when ColorM is not accepted.
                        continue;
                    // The tissue arrays here and below share one index layout: 0 for D, 1 for
                    // Biaoji (the _M codes), 2 for Anatomy. The LUT page numbers in the CODE_LUT_*
                    // cases follow the same layout.
                    case CodeCommandEnum.CODE_TISSUE_COLORMAP_ANATOMY:
                        if (!EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        else
                            param = _tissueColormap[2];
                        break;
                    case CodeCommandEnum.CODE_TISSUE_COLORMAP_BIAOJI:
                        if (!EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        else
                            param = _tissueColormap[1];
                        break;
                    case CodeCommandEnum.CODE_TISSUE_COLORMAP_D:
                        if (!EnabledParamFor(dataType, CDE_DataType.D))
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        else
                            param = _tissueColormap[0];
                        break;
                    case CodeCommandEnum.CODE_FLOW_COLORMAP:
                        if (!EnabledParamFor(dataType, CDE_DataType.ColorM))
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        else
                            param = _flowColormap[0];
                        break;
                    // Unlike the colormap cascade, this one has no separate M check. Biaoji
                    // resolves to CODE_LUT_M, which reads page 1.
                    case CodeCommandEnum.CODE_LUT:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            codeId = CodeCommandEnum.CODE_LUT_D;
                        else if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            codeId = CodeCommandEnum.CODE_LUT_M;
                        else if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            codeId = CodeCommandEnum.CODE_LUT_ANATOMY;
                        else
                            codeId = CodeCommandEnum.CODE_LUT_FLOW;
                        continue;
                    case CodeCommandEnum.CODE_LUT_ANATOMY:
                        // The status is set to PARAM_NOT_SUPPORT first, so it becomes SUCCESS only
                        // after the whole read sequence below has run.
                        success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                        {
                            // The engineering parameters for the page are loaded first, then the
                            // data source is set, and only then is the curve read. The curve
                            // therefore reflects the source chosen just before it.
                            // DLutReadEngParameters returns at once if this mode was already read
                            // since the mask was last set.
                            DLutReadEngParameters(CDE_DataType.Anatomy, 2);
                            // The anatomy page is given the data source "Doppler", while pages 0
                            // and 1 are given "Tissue".
                            SetDLutParam(RecordParams.LutDataSource, RecordParams.Gray, "Doppler", 2);
                            param = GetDLutParam<object>(RecordParams.LutCurve, RecordParams.Gray, 2);
                            success = ProcessMgr.ParamResult.SUCCESS;
                        }
                        break;
                    case CodeCommandEnum.CODE_LUT_M:
                        success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                        {
                            DLutReadEngParameters(CDE_DataType.Biaoji, 1);
                            SetDLutParam(RecordParams.LutDataSource, RecordParams.Gray, "Tissue", 1);
                            param = GetDLutParam<object>(RecordParams.LutCurve, RecordParams.Gray, 1);
                            success = ProcessMgr.ParamResult.SUCCESS;
                        }
                        break;
                    case CodeCommandEnum.CODE_LUT_D:
                        success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                        {
                            DLutReadEngParameters(CDE_DataType.D, 0);
                            SetDLutParam(RecordParams.LutDataSource, RecordParams.Gray, "Tissue", 0);
                            param = GetDLutParam<object>(RecordParams.LutCurve, RecordParams.Gray, 0);
                            success = ProcessMgr.ParamResult.SUCCESS;
                        }
                        break;
                    case CodeCommandEnum.CODE_LUT_FLOW:
                        success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        if (EnabledParamFor(dataType, CDE_DataType.ColorM))
                        {
                            // The flow curve comes from the Color mode on page 0, and no
                            // engineering reload or data-source write happens here. The ColorM
                            // page 0 read in ReadEngParameters is what loads it.
                            param = GetDLutParam<object>(RecordParams.LutCurve, RecordParams.Color, 0);
                            success = ProcessMgr.ParamResult.SUCCESS;
                        }
                        break;
                    // Compress, gain, offset and reject use the same D, Biaoji, Anatomy priority
                    // as CODE_LUT, with the flow variant as the fallback.
                    case CodeCommandEnum.CODE_COMPRESS:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            codeId = CodeCommandEnum.CODE_COMPRESS_D;
                        else if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            codeId = CodeCommandEnum.CODE_COMPRESS_M;
                        else if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            codeId = CodeCommandEnum.CODE_COMPRESS_ANATOMY;
                        else
                            codeId = CodeCommandEnum.CODE_COMPRESS_FLOW;
                        continue;
                    case CodeCommandEnum.CODE_COMPRESS_ANATOMY:
                        if (!EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        else
                            param = _tissueCompress[2];
                        break;
                    case CodeCommandEnum.CODE_COMPRESS_M:
                        if (!EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        else
                            param = _tissueCompress[1];
                        break;
                    case CodeCommandEnum.CODE_COMPRESS_D:
                        if (!EnabledParamFor(dataType, CDE_DataType.D))
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        else
                            param = _tissueCompress[0];
                        break;
                    // Flow compress is a single value rather than a per-page array, and it is
                    // gated on ColorM.
                    case CodeCommandEnum.CODE_COMPRESS_FLOW:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorM))
                            param = _flowCompress;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_GAIN:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            codeId = CodeCommandEnum.CODE_GAIN_D;
                        else if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            codeId = CodeCommandEnum.CODE_GAIN_M;
                        else if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            codeId = CodeCommandEnum.CODE_GAIN_ANATOMY;
                        else
                            codeId = CodeCommandEnum.CODE_GAIN_FLOW;
                        continue;
                    case CodeCommandEnum.CODE_GAIN_ANATOMY:
                        if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            param = _tissueGain[2];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_GAIN_M:
                        if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            param = _tissueGain[1];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_GAIN_D:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            param = _tissueGain[0];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_GAIN_FLOW:
                        // Flow gain is gated on ColorE, where most other flow values here require
                        // ColorM.
                        if (EnabledParamFor(dataType, CDE_DataType.ColorE))
                            param = _flowGain;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_OFFSET:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            codeId = CodeCommandEnum.CODE_OFFSET_D;
                        else if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            codeId = CodeCommandEnum.CODE_OFFSET_M;
                        else if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            codeId = CodeCommandEnum.CODE_OFFSET_ANATOMY;
                        else
                            codeId = CodeCommandEnum.CODE_OFFSET_FLOW;
                        continue;
                    case CodeCommandEnum.CODE_OFFSET_ANATOMY:
                        if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            param = _tissueGainOffset[2];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_OFFSET_M:
                        if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            param = _tissueGainOffset[1];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_OFFSET_FLOW:
                        // Flow offset follows flow gain and requires ColorE.
                        if (EnabledParamFor(dataType, CDE_DataType.ColorE))
                            param = _flowGainOffset;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_OFFSET_D:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            param = _tissueGainOffset[0];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    // The MD process type is a single flow field and needs ColorE.
                    case CodeCommandEnum.CODE_MD_PROCESS_TYPE:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorE))
                            param = _flowMDFlowType;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_OFFSET_BIAOJI:
                        // This code always reports PARAM_NOT_SUPPORT, whether requested directly
                        // or reached through CODE_INVERT.
                        success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_FLOW_INVERT:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorM))
                            param = _flowInvert;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_INVERT:
                        // When Anatomy is accepted, invert resolves to CODE_OFFSET_BIAOJI and
                        // returns PARAM_NOT_SUPPORT. Otherwise it resolves to flow invert, which
                        // still needs ColorM.
                        if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            codeId = CodeCommandEnum.CODE_OFFSET_BIAOJI;
                        else
                            codeId = CodeCommandEnum.CODE_FLOW_INVERT;
                        continue;
                    case CodeCommandEnum.CODE_REJECT_COM:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            codeId = CodeCommandEnum.CODE_REJECT_D;
                        else if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            codeId = CodeCommandEnum.CODE_REJECT_M;
                        else if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            codeId = CodeCommandEnum.CODE_REJECT_ANATOMY;
                        else
                            codeId = CodeCommandEnum.CODE_FLOW_REJECT;
                        continue;
                    case CodeCommandEnum.CODE_REJECT_ANATOMY:
                        if (EnabledParamFor(dataType, CDE_DataType.Anatomy))
                            param = _tissueReject[2];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_REJECT_M:
                        if (EnabledParamFor(dataType, CDE_DataType.Biaoji))
                            param = _tissueReject[1];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_REJECT_D:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            param = _tissueReject[0];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    // Contrast DR is only read from the D slot, index 0, and has no generic
                    // redirect.
                    case CodeCommandEnum.CODE_CONTRAST_DR:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            param = _tissueIsContrastDR[0];
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_FLOW_REJECT:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorM))
                            param = _flowReject;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    // Auto-separate and the auto-LUT tissue priority both return _arbTissuePri
                    // when ColorP is accepted.
                    case CodeCommandEnum.CODE_AUTO_SEPARATE:
                    case CodeCommandEnum.CODE_AUTOLUT_TISSUE_PRI:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorP))
                            param = _arbTissuePri;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_AUTOLUT_THRESHOLD:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorP))
                            param = _arbThreshold;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_AUTOLUT_TRANSPARENT:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorP))
                            param = _arbTransparent;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_FLOW_VARIANCE:
                    case CodeCommandEnum.CODE_VARIANCE:
                        // The filter is the union of ColorE, ColorM and ColorP, so passing any one
                        // of them in dataType returns the variance value.
                        if (EnabledParamFor(dataType, CDE_DataType.ColorE | CDE_DataType.ColorM | CDE_DataType.ColorP))
                            param = _flowVariance;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_FLOW_TISSUE_THRESHOLD:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorM))
                            param = _flowTissueThreshold;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_FLOW_TRANSPARENCY:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorM))
                            param = _flowTransparency;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_ATO:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            param = _tissueATO;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_GRAYMAP_CHANGED_ATO:
                        if (EnabledParamFor(dataType, CDE_DataType.D))
                            param = _grayMapChangedOnAto;
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_TISSUE_TYPE:
                        // Tissue type and SWEI type ignore dataType and always succeed.
                        param = _tissueType;
                        break;
                    case CodeCommandEnum.CODE_SWEI_TYPE:
                        param = _sweiKind;
                        break;
                    case CodeCommandEnum.CODE_PMVI_DELETE_NUM:
                        // This check uses EnabledFor, which does not look at dataType. When PMVI
                        // is not enabled, the result is still SUCCESS and param stays null, so
                        // callers must handle a null value.
                        if (EnabledFor(CDE_DataType.PMVI))
                        {
                            param = _pmviDeleteNum;
                        }
                        break;
                    case CodeCommandEnum.CODE_TISSUE_TFA_ALGORITHM_NAME:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorTFAT))
                        {
                            param = _tfaTissueAlgorithmName;
                        }
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_TISSUE_TFA_FRAME_COUNT:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorTFAT))
                        {
                            // The frame count is computed on each call from the current algorithm
                            // name, not read from a cached field.
                            param = _tfaTissueAlgorithms.frameCount(_tfaTissueAlgorithmName);
                        }
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_TISSUE_TFA_NOISE_LEVEL:
                        if (EnabledParamFor(dataType, CDE_DataType.ColorTFAT))
                        {
                            param = _tfaTissueNoiseLevel;
                        }
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    case CodeCommandEnum.CODE_TFA_PERSISTENCE:
                        // When both TFA types are accepted, tissue persistence wins over flow
                        // persistence.
                        if (EnabledParamFor(dataType, CDE_DataType.ColorTFAT))
                        {
                            param = _tfaTissuePersistence;
                        }
                        else if (EnabledParamFor(dataType, CDE_DataType.ColorTFAM))
                        {
                            param = _tfaFlowPersistence;
                        }
                        else
                            success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                    default:
                        // Any code without a case here reports PARAM_NOT_SUPPORT, including
                        // specific codes reached through a redirect.
                        success = ProcessMgr.ParamResult.PARAM_NOT_SUPPORT;
                        break;
                }
                // This return sits inside the loop, so every break from the switch ends the method
                // with the status built during that pass.
                return success;
            }
            return ProcessMgr.ParamResult.FAIL;
        }



        /// <summary>
        /// The explicit IFlowValueAccessor members pass straight through to _flowModeRecord or
        /// _renderRecord and add no checks of their own.
        /// </summary>
        bool IFlowValueAccessor.GetFlowModeRecordValue(RecordParams name, out object value)
        {
            return _flowModeRecord.TryGetParameter(name, out value);
        }
        void IFlowValueAccessor.SetFlowModeRecordValue(RecordParams name, object value)
        {
            _flowModeRecord.SetParameter(name, value);
        }
        void IFlowValueAccessor.SetRenderRecordValue(RecordParams name, object value)
        {
            _renderRecord.SetParameter(name, value);
        }

        /// <summary>
        /// Converts the frame rate of the tissue mode record (when tissue is true) or the flow mode
        /// record into the time between frames, read at the current data-manager timestamp.
        /// </summary>
        double IFlowValueAccessor.GetInterFrameTime(bool tissue)
        {
            // -1 marks "not read". Any negative result, from a null record, a failed lookup or a
            // negative conversion, leads to the fallback below.
            double frameRate = -1;
            object obj;
            if (tissue)
            {
                // The record is checked for null before the lookup, so a missing record leads to
                // the fallback instead of an exception.
                if (_modeRecord != null &&
                    _modeRecord.TryGetParameter(RecordParams.GetFrameRate, out obj, new Alsaren.DataManager.Data.TimeStamp(_dataMgrTimeStamp)))
                    frameRate = ConvertDouble(obj);
            }
            else
            {
                if (_flowModeRecord != null && _flowModeRecord.TryGetParameter(RecordParams.GetFrameRate, out obj, new Alsaren.DataManager.Data.TimeStamp(_dataMgrTimeStamp)))
                    frameRate = ConvertDouble(obj);
            }

            if (frameRate < 0)
            {
                // The failure is logged, and callers then get a fixed 0.02 instead of an error.
                Logger.WriteLineError("Failed to get the value of frame rate");
                return 0.02;
            }

            // The interval is the reciprocal of the frame rate. For example, a frame rate of 25
            // gives 1.0 / 25 = 0.04.
            return 1.0 / frameRate;
        }

        /// <summary>
        /// Writes one display LUT parameter at the given page. Any exception from the LUT is caught
        /// and logged, so the caller goes on without knowing whether the write happened.
        /// </summary>
        private void SetDLutParam(RecordParams parameter, RecordParams mode, object value, int page = 0)
        {
            try
            {
                _displayLut.SetParameter((int)parameter, (int)mode, value, page);
            }
            catch (Exception)
            {
                Logger.WriteLineError("Set to Lut {0}[{1}]  failed!", parameter, mode);
            }
        }

        /// <summary>
        /// Reads one display LUT parameter and casts it to T. On a failed read it logs the error,
        /// and when T is string it replaces the value with an empty string.
        /// </summary>
        private T GetDLutParam<T>(RecordParams parameter, RecordParams mode, int page = 0)
        {
            object value;
            if (!_displayLut.GetParameter((int)parameter, (int)mode, out value, page))
            {
                Logger.WriteLineError("Get from Lut {0}[{1}]  failed!", parameter, mode);

                if (typeof(T) == typeof(string))
                {
                    value = string.Empty;
                }
            }

            // A null value becomes default(T). A non-null value of the wrong type makes the cast
            // throw InvalidCastException, which this method does not catch.
            return value != null ? (T)value : default(T);
        }

        /// <summary>
        /// Marks the cached tissue, flow, arbitration, flow-code and TFA state for update. It then
        /// sets every bit of the read mask so each mode can be reloaded once, and reloads the color
        /// modes that are enabled.
        /// </summary>
        private void ReadEngParameters()
        {
            // Only the first tissue slot, index 0, is flagged here. The other tissue slots are not
            // touched.
            _doUpdateTissue[0] = true;
            DoUpdateFlowColor(true);
            DoUpdateArb(true);
            DoUpdateFlowCode(true);
            _doUpdateTfaTissue = true;
            _doUpdateTfaFlow = true;

            // Setting every bit here allows each later DLutReadEngParameters call for a mode to
            // run once. This includes the tissue LUT reads triggered by GetParameterId.
            _paramReadMask.SetAll();

            // ColorM page 0 is read when ColorM, ColorE or ColorTFAM is enabled, so the flow LUT
            // curve on page 0 is loaded for all three.
            if (EnabledFor(CDE_DataType.ColorM) || EnabledFor(CDE_DataType.ColorE)
                || EnabledFor(CDE_DataType.ColorTFAM))
                DLutReadEngParameters(CDE_DataType.ColorM, 0);
            // ColorE and ColorP are read separately, each into page 0, and only when that mode is
            // enabled.
            if (EnabledFor(CDE_DataType.ColorE))
                DLutReadEngParameters(CDE_DataType.ColorE, 0);

            if (EnabledFor(CDE_DataType.ColorP))
                DLutReadEngParameters(CDE_DataType.ColorP, 0);
        }


        /// <summary>
        /// Tells the display LUT to refresh one mode's engineering parameters into the given page.
        /// In live mode with the ColorT mode name, it also sends the TFA settings to the data
        /// manager.
        /// </summary>
        private void DLutReadEngParameters(CDE_DataType modeType, int page)
        {
            // Once a mode's bit is clear, later calls return immediately until the mask is set
            // again. Repeated GetParameterId LUT queries therefore do not reload each time.
            if (_paramReadMask.IsClear(modeType)) return;

            // The bit is cleared before the update. If the update below throws, the mode is still
            // treated as read.
            _paramReadMask.Clear(modeType);

            // The CDE data type is mapped to the record mode name that the LUT command and the
            // ColorT check below expect.
            RecordParams modeName = ModeTypeToModeName(modeType);
            // The LUT command and the data-manager writes run while holding _resourceMutex.
            // Anything else that uses the same mutex cannot interleave with them.
            using (new MonitorWait(_resourceMutex))
            {
                // Live records use the live update command, and cine playback uses the cine update
                // command. Both target the same mode and page.
                if (_isLiveRecord)
                    SetDLutExecCommand(RecordParams.LiveUpdateParameter, modeName, page);
                else
                    SetDLutExecCommand(RecordParams.CinePlayUpdateParameter, modeName, page);

                // TFA settings are only sent during live recording and only for the ColorT mode.
                // Tissue TFA and flow TFA are each sent when their own type passes the filter. The
                // tissue set includes the noise level, while the flow set sends only persistence
                // and algorithm name.
                if (_isLiveRecord && modeName == RecordParams.ColorT)
                {
                    if (EnabledParamFor(modeType, CDE_DataType.ColorTFAT))
                    {
                        ParamToDataManager(RecordParams.LiveColorTFAPersistenceRatioP, _tfaTissuePersistence, true);
                        ParamToDataManager(RecordParams.LiveColorTFANoiseLevel, _tfaTissueNoiseLevel, true);
                        ParamToDataManager(RecordParams.LiveColorTFAAlgorithmName, _tfaTissueAlgorithmName, true);
                    }
                    if (EnabledParamFor(modeType, CDE_DataType.ColorTFAM))
                    {
                        ParamToDataManager(RecordParams.LiveColorTFMPersistenceRatioP, _tfaFlowPersistence, false);
                        ParamToDataManager(RecordParams.LiveColorTFMAlgorithmName, _tfaFlowAlgorithmName, false);
                    }
                }
            }
        }
    }
}
