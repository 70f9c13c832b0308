/*
 * Configures a display lookup-table engine (_displayLut) for colour flow, arbitration, flow-code
 * and TFA tissue and flow tables. SetFlowType, the DoUpdate helpers and the colour-map change
 * handler raise pending-update flags and mark data types in _anyChanges. The Update methods check
 * those flags, build or resize ColorTable buffers, pass parameters and buffer addresses to
 * _displayLut, and clear their flag when done. Change-detection helpers copy values from
 * _flowModeRecord into cached fields and report whether anything differed. ModeTypeToModeName maps
 * a data type to the table key that these calls address.
 */
using System;
using System.Diagnostics;

namespace Alsaren.ProcessUnits.DisplayLib
{
    using Nullable;
    using ProcessMgr;
    using TypeAliases;
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.GraphTransform;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Modes;
    using Alsaren.DataManager.Process;
    using Alsaren.ImageMapLib;
    using Alsaren.ImageMapLib.FBdefaultpara;
    using Alsaren.ImageMapLib.UserDefine;
    using Alsaren.Infrastructure;
    using Alsaren.Infrastructure.CustomEventArgs;

    public partial class ImagelutProxyImpl : ImagelutProxy, IFlowValueAccessor, IDataAccessProvider
    {
        /// <summary>
        /// Rebuilds the TFA tissue table only while _doUpdateTfaTissue is set, and clears the flag
        /// at the end. In the FB branch, page-0 parameters are set on BmodeCurrentFrame and the
        /// table may be filled here. The other branch targets MAPT_LUT_TYPE and leaves the table
        /// calculation to the engine.
        /// </summary>
        private void UpdateTfaTissue()
        {
            Debug.Assert(EnabledFor(CDE_DataType.CDE_MAPT));
            if (!_doUpdateTfaTissue)
            {
                return;
            }
            DLutReadEngParameters(CDE_DataType.CDE_MAPT, 0);
            if (_tfaTissueAlgorithms.isFB(_tfaTissueAlgorithmName))
            {
                // If the mode name changes, it also has to be set here
                SetDLutParam(RecordParams.BmodePersistenceAlg, RecordParams.BmodeCurrentFrame, "BmodePersistenceAlg", 0);

                // Only the algorithm named "BpersistAlgorithm1" selects persistence parameter 1.
                // Every other FB tissue algorithm selects 0.
                if (_tfaTissueAlgorithmName == "BpersistAlgorithm1")
                {
                    SetDLutParam(RecordParams.persistAlgorithmPar, RecordParams.BmodeCurrentFrame, 1);
                }
                else
                {
                    SetDLutParam(RecordParams.persistAlgorithmPar, RecordParams.BmodeCurrentFrame, 0);
                }
                // The table is created on first use and resized after that, so the address passed
                // to SetAddress is read only after its length fits the current algorithm.
                if (_tfaTissueTable == null)
                {
                    _tfaTissueTable = new ColorTable(_tfaTissueAlgorithms.tableLength(_tfaTissueAlgorithmName));
                }
                else
                {
                    _tfaTissueTable.Resize(_tfaTissueAlgorithms.tableLength(_tfaTissueAlgorithmName));
                }
                CBTissueTable(0);
                SetDLutParam(RecordParams.B_TFA_Table_Type, RecordParams.BmodeCurrentFrame, "uchar", 0);
                // The engine receives the raw buffer address. It must be set after the resize,
                // because resizing may move the buffer.
                _displayLut.SetAddress(RecordParams.BmodeCurrentFrame, 0, _tfaTissueTable.Address);

                    
                ParamToDataManager(ArfiParameterKind.ArfiShearWaveCaptureTime, _tfaTissueCaptureTime);
                IValueAccessor<byte> tfaTable = _tfaTissueTable;
                // A capture time below 1e-5 asks the engine to calculate the table. If that
                // command fails, a fallback blend is written instead. Entry i + j*256 gets (15*i +
                // j)/16, for example i=16, j=0 gives 240/16 = 15, and i=j=255 gives 4080/16 = 255.
                if (_tfaTissueCaptureTime < 1e-5)
                {
                    if (!SetDLutExecCommand(RecordParams.FLD_B_TFA_CalcTable_Capture, RecordParams.BmodeCurrentFrame, 0))
                    {
                        for (int i = 0; i < 256; ++i)
                        {
                            for (int j = 0; j < 256; ++j)
                            {
                                tfaTable[i + j * 256] = (byte) ((i * 15 + j) / 16);
                            }
                        }
                    }
                }
                else
                {
                    // With a capture time set, each entry keeps the larger of the two inputs. For
                    // example, i=10 and j=200 store 200.
                    for (int i = 0; i < 256; ++i)
                    {
                        for (int j = 0; j < 256; ++j)
                        {
                            int val = (i > j ? i : j);
                            tfaTable[i + j * 256] = (byte)val;
                        }
                    }
                }
            }
            else
            {
                int len = _tfaTissueAlgorithms.tableLength(_tfaTissueAlgorithmName);
                if (_tfaTissueTable == null)
                {
                    _tfaTissueTable = new ColorTable(len);
                }
                else
                {
                    _tfaTissueTable.Resize(len);
                }
                // In the non-FB branch the table is sized first. The engine then gets the
                // algorithm's dlut name, the uchar element type, the buffer address and the page-0
                // persistence, and calculates the table from those.
                var dlut = _tfaTissueAlgorithms.dlutName(_tfaTissueAlgorithmName);
                SetDLutParam(RecordParams.BmodePersistenceAlg, RecordParams.MAPT_LUT_TYPE, dlut);
                SetDLutParam(RecordParams.B_TFA_Table_Type, RecordParams.MAPT_LUT_TYPE, "uchar");
                _displayLut.SetAddress(RecordParams.MAPT_LUT_TYPE, 0, _tfaTissueTable.Address);
                UpdateTfaPersistence(_tfaTissuePersistence, 0);
                SetDLutExecCommand(RecordParams.FLD_B_TFA_CalcTable_Capture, RecordParams.MAPT_LUT_TYPE, 0);
            }
            _doUpdateTfaTissue = false;
        }
        /// <summary>
        /// Page 0 asks GetInterFrameTime for its true variant. Any other page asks for the false
        /// variant. The table key comes from ModeTypeToModeName(CDE_TFABFLOW2), so it follows
        /// _tfaFlowAlgorithmName.
        /// </summary>
        private void UpdateTfaPersistence(double persistence, int page)
        {
            RecordParams name = ModeTypeToModeName(CDE_DataType.CDE_TFABFLOW2);
            _displayLut.UpdateTfaPersistence(name, persistence, page, ((IFlowValueAccessor)this).GetInterFrameTime(page == 0));
        }
        /// <summary>
        /// Bundles the cached arbitration settings and hands them to _displayLut for page apg,
        /// addressed as FLD_C_LUT_TYPE. The IsFBMode() call also writes the FB calc-mode parameter.
        /// </summary>
        private void UpdateArbPar(int apg)
        {
            if (IsFBMode())
            {
                FBArbParArg arbPars = new FBArbParArg {
                    FlowType = _flowType,
                    Mode = (int) RecordParams.FLD_C_LUT_TYPE,
                    PowBitLength = _powBitLength,
                    ArbTransparent = _arbTransparent,
                    ArbThreshold = _arbThreshold,
                    ArbTissuePri = _arbTissuePri,
                    sweiTrustedDisplay = _sweiTrustedZoneState
                };
                _displayLut.UpdateFBArbPar(apg, arbPars, this);
            }
        }
        /// <summary>
        /// Returns true when the page's colour conversion table resolves to the dlut name "Power".
        /// A non-empty colour map name is written into the table before the name is read back. A
        /// null result is treated as empty.
        /// </summary>
        private bool IsIntensity(string[] colorMapName, int page)
        {
            string dlutName;
            // use colormap from BmodeColordSetting dialog  
            if (!string.IsNullOrEmpty(colorMapName[page]))
            {
                // setting FLD_COLOR_DLUT({40228}) as value 'Power' or other to 40299 DL_COLOR_CONVERT_TABLE.
                this.SetDLutParam(RecordParams.FLD_COLOR_DLUT, RecordParams.DL_COLOR_CONVERT_TABLE, colorMapName[page], page);
                // read out this value 'Power' or other to check is it the power mode
                dlutName = this.GetDLutParam<string>(RecordParams.DlFieldName, RecordParams.DL_COLOR_CONVERT_TABLE, page);
            }
            else
            {
                // read out this value 'Power' or other to check is it the power mode
                dlutName = this.GetDLutParam<string>(RecordParams.D_DLUTNAME, RecordParams.DL_COLOR_CONVERT_TABLE, page);
            }

            var colorMapDlut = string.IsNullOrEmpty(dlutName) ? string.Empty : dlutName;
            return colorMapDlut == "Power";
        }
        /// <summary>
        /// Chooses the colour lookup mode string for one page from _flowType. Elasticity and SWEI
        /// map directly. Angio types become "DisableVariance" and also set _flowTransparentMap.
        /// Power types become "Power". Variance enabled, or secondary display type 3, becomes
        /// "EnableVariance". For every non-elasticity type, an intensity colour map overrides the
        /// result with "Power".
        /// </summary>
        private void UpdateClutType(int page)
        {
            // The transparency flag is cleared on every call, so it stays set only while an angio
            // flow type is active.
            _flowTransparentMap = false;
            string mode;
            if (_flowType == CTE_FlowType.CTE_ELASTICITY)
            {
                mode = @"Elasticity";
            }
            else if (_flowType == CTE_FlowType.CTE_SWEI)
            {
                mode = "SWElasticity";
            }
            else
            {
                if (_flowType == CTE_FlowType.CTE_FLOW_ANGIO || _flowType == CTE_FlowType.CTE_FLOW_ANGIO_1)
                {
                    // Or they will be edge pixels that should be transparent.
                    _flowTransparentMap = true;
                    mode = @"DisableVariance";
                }
                else if (_flowType == CTE_FlowType.CTE_FLOW_POWER || _flowType == CTE_FlowType.CTE_FLOW_POWER_Vis)
                {
                    mode = @"Power";
                }
                else if (_flowVariance || _flowDisplayTypeSecondary == 3)
                {
                    mode = @"EnableVariance";
                }
                else
                {
                    mode = @"DisableVariance";
                }

                if (IsIntensity(_flowColormap, page))
                {
                    mode = "Power";
                }
            }
            // The same mode string is written to each table whose data type is enabled. With
            // TRIPLEX enabled, both the colour conversion table and the D table receive it.
            if (EnabledFor(CDE_DataType.CDE_FLOW) || EnabledFor(CDE_DataType.CDE_TRIPLEX) || EnabledFor(CDE_DataType.CDE_TFABFLOW2) ||EnabledFor(CDE_DataType.CDE_EPICCERE))
            {
                SetDLutParam(RecordParams.D_DLUTNAME, RecordParams.DL_COLOR_CONVERT_TABLE, mode, page);
            }
            if (EnabledFor(CDE_DataType.CDE_ANGIO))
            {
                SetDLutParam(RecordParams.D_DLUTNAME, RecordParams.FLD_C_LUT_TYPE, mode, page);
            }
            if (EnabledFor(CDE_DataType.CDE_TRIPLEX))
            {
                SetDLutParam(RecordParams.D_DLUTNAME, RecordParams.FLD_D_LUT_TYPE, mode, page);
            }
        }
        /// <summary>
        /// Maps a data type to the table key used with the display LUT. The three tissue types and
        /// MTINFO share B_DLUTNAME. TFABFLOW2 resolves to FLD_FTM_LUT_TYPE only for the
        /// "ColorFlowWK" algorithm, and to MAPT_LUT_TYPE otherwise.
        /// </summary>
        private RecordParams ModeTypeToModeName(CDE_DataType modeType)
        {
            switch (modeType)
            {
                case CDE_DataType.CDE_TISSUE:
                case CDE_DataType.CDE_TISSUE1:
                case CDE_DataType.CDE_TISSUE2:
                case CDE_DataType.CDE_MTINFO:
                    return RecordParams.B_DLUTNAME;
                case CDE_DataType.CDE_ELASTICITY:
                    return RecordParams.FLD_ECHOT_CALC_ELASTICITY_TABLE;
                case CDE_DataType.CDE_COLOR:
                    return RecordParams.DL_COLOR_CONVERT_TABLE;
                case CDE_DataType.CDE_ANGIO:
                    return RecordParams.FLD_C_LUT_TYPE;
                case CDE_DataType.CDE_TRIPLEX:
                    return RecordParams.FLD_D_LUT_TYPE;
                case CDE_DataType.CDE_MAPT:
                    return RecordParams.MAPT_LUT_TYPE;
                case CDE_DataType.CDE_TFABFLOW2:
                {
                    return _tfaFlowAlgorithmName == "ColorFlowWK" ? RecordParams.FLD_FTM_LUT_TYPE : RecordParams.MAPT_LUT_TYPE;
                }
            }
            // Any other type logs an error and returns the out-of-range value -1 cast to
            // RecordParams. Callers pass that value on without checking it.
            Logger.WriteLineError("ImageMapUIF : unknown or illegal mode setting!");
            return (RecordParams) (-1);
        }
        /// <summary>
        /// Fills result from lut over the arbitration algorithm's table length, not the tables' own
        /// lengths. Non-zero entries are inverted and zero stays zero. For example, 1 becomes 254,
        /// 200 becomes 55, and both 0 and 255 become 0.
        /// </summary>
        private void ComputeArbitrationLut(ColorTable lut, ColorTable result)
        {
            // Read from lut, write to result
            IValueAccessor<byte> lutValues = lut;
            IValueAccessor<byte> resultValues = result;

            int len = _flowArbAlgorithms.tableLength(_flowArbAlgorithmName);
            for (int i = 0; i < len; ++i)
            {
                if (lutValues[i] != 0)
                {
                    resultValues[i] = (byte)(255 - lutValues[i]);
                }
                else
                {
                    resultValues[i] = (byte)0;
                }
            }
        }
        /// <summary>
        /// Sends a calculate instruction for a parameter and table on one page, logs when it fails,
        /// and returns the engine's result. UpdateTfaTissue uses a false result to fill its table
        /// in software.
        /// </summary>
        private bool SetDLutExecCommand(RecordParams parameter, RecordParams mode, int page)
        {
            var ret = _displayLut.SetInstruction((int) parameter, (int) mode, page);
            if (!ret)
            {
                Logger.WriteLineError(@"set Lut instruction {0}[{1}]  failed!", parameter, mode);
            }
            return ret;
        }
        /// <summary>
        /// Passing false only clears the pending flag. The CDE_COLOR bit in _anyChanges is set when
        /// update is true and is never cleared here. The two helpers below follow the same pattern
        /// for CDE_ANGIO and CDE_TRIPLEX.
        /// </summary>
        private void DoUpdateFlowColor(bool update = true)
        {
            _doUpdateFlow = update;
            if (update)
            {
                _anyChanges.Set(CDE_DataType.CDE_COLOR);
            }
        }
        private void DoUpdateArb(bool update = true)
        {
            _doUpdateArb = update;
            if (update)
            {
                _anyChanges.Set(CDE_DataType.CDE_ANGIO);
            }
        }
        private void DoUpdateFlowCode(bool update = true)
        {
            _doUpdateCode = update;
            if (update)
            {
                _anyChanges.Set(CDE_DataType.CDE_TRIPLEX);
            }
        }
        /// <summary>
        /// Translates the UI flow mode into _flowType. Unsupported modes return ParamInvalid and
        /// keep the previous type. Nothing is marked when both the type and the FB state are
        /// unchanged.
        /// </summary>
        public override ParamResult SetFlowType(FImModesEnum flowType)
        {
            #region set flow type
            CTE_FlowType lastFlowType = _flowType;
            // The previous FB state is captured before IsFBMode() runs in the comparison below,
            // because that call sets _FBMode to true and writes the calc-mode parameter.
            bool lastFBMod = _FBMode;
            if (flowType == FImModesEnum.Flow_fb_ColorMap || flowType == FImModesEnum.Flow_fb_ColorMap_ColorWF
                || flowType == FImModesEnum.Flow_fb_ColorMap_PowerWF)
            {
                _flowType = CTE_FlowType.CTE_FLOW_POWER;
            }
            else if (flowType == FImModesEnum.Directional || flowType == FImModesEnum.Directional_fb)
            {
                _flowType = CTE_FlowType.CTE_DOPPLER;
            }
            else if (flowType == FImModesEnum.Flow_fb_VelocityVariance)
            {
                _flowType = CTE_FlowType.CTE_FLOW_ANGIO;
            }
            else if (flowType == FImModesEnum.Flow_fb_DirectionalVariance)
            {
                _flowType = CTE_FlowType.CTE_FLOW_ANGIO_1;
            }
            else if (flowType == FImModesEnum.Elastogram_fb)
            {
                _flowType = CTE_FlowType.CTE_ELASTICITY;
            }
            else if (flowType == FImModesEnum.Flow_Power_Map_fb_Visual)
            {
                _flowType = CTE_FlowType.CTE_FLOW_POWER_Vis;
            }
            else if (flowType == FImModesEnum.SWElastogram_fb)
            {
                _flowType = CTE_FlowType.CTE_SWEI;
            }
            else
            {
                return ParamResult.ParamInvalid;
            }
            if (lastFlowType == _flowType && lastFBMod == IsFBMode())
            {
                return ParamResult.Success;
            }
            #endregion
            DoUpdateFlowColor();
            DoUpdateArb();
            DoUpdateFlowCode();
            // Engineering parameters are re-read only when the flow type enters or leaves power,
            // elasticity, SWEI or visual power. A switch between, for example, Doppler and angio
            // skips the re-read.
            if (_flowType == CTE_FlowType.CTE_FLOW_POWER != (lastFlowType == CTE_FlowType.CTE_FLOW_POWER)
                || _flowType == CTE_FlowType.CTE_ELASTICITY != (lastFlowType == CTE_FlowType.CTE_ELASTICITY)
                || _flowType == CTE_FlowType.CTE_SWEI != (lastFlowType == CTE_FlowType.CTE_SWEI)
                || _flowType == CTE_FlowType.CTE_FLOW_POWER_Vis != (lastFlowType == CTE_FlowType.CTE_FLOW_POWER_Vis))
            {
                ReadEngParameters();
            }
            // Both display pages get their colour lookup type refreshed, but only once the display
            // LUT exists. ReloadUI is returned on any actual change.
            if (_displayLut != null)
            {
                for (int page = 0; page < 2; ++page)
                {
                    UpdateClutType(page);
                }
            }
            return ParamResult.ReloadUI;
        }
        /// <summary>
        /// Records whether the reserved flow table is used for a data type. For CDE_FLOW the whole
        /// bit set is overwritten with the type's value, or with 0. Other types set or clear only
        /// their own bit.
        /// </summary>
        private void UseEpFlow(bool useEpFlow, CDE_DataType dataType)
        {
            // The bit test catches any data type whose value contains the CDE_COLOR bits, not only
            // CDE_COLOR itself. It runs only while the transparent angio map is active and the
            // reserved flow table is being switched off.
            if (_flowTransparentMap && !useEpFlow && ((int)dataType & (int)CDE_DataType.CDE_COLOR) != 0)
            {
                // In ApplyFlowType when UseEpAlgorithm is modified:
                //   a= _imageMapUI->SetUseRsvFlow(val); if tissue, then b=_imageMapUI->SetUseRsvTissue(0)
                // This does not make sense. Why should flow lut and tissue lut change together?
                if (EnabledFor(CDE_DataType.CDE_TISSUE1))
                {
                    _useRsvTissue[0] = false;
                    DoUpdateTissue(0, true, false);
                }
                if (EnabledFor(CDE_DataType.CDE_TISSUE2))
                {
                    _useRsvTissue[1] = false;
                    DoUpdateTissue(1, true, false);
                }
            }
            if (useEpFlow)
            {
                if (dataType == CDE_DataType.CDE_FLOW)
                {
                    _useRsvFlow.Init((int) dataType);
                }
                else
                {
                    _useRsvFlow.Set(dataType);
                }
            }
            else
            {
                if (dataType == CDE_DataType.CDE_FLOW)
                {
                    _useRsvFlow.Init(0);
                }
                else
                {
                    _useRsvFlow.Clear(dataType);
                }
            }
        }
        private bool IsRsvFlow(CDE_DataType dataType)
        {
            return _useRsvFlow.IsSet(dataType);
        }
        /// <summary>
        /// Rebuilds the TFA flow table on page 1 while _doUpdateTfaFlow is set, then clears the
        /// flag. The table is sized first, because its address is passed to the engine after either
        /// branch.
        /// </summary>
        private void UpdateTfaFlow()
        {
            Debug.Assert(EnabledFor(CDE_DataType.CDE_TFABFLOW2));
            if (!_doUpdateTfaFlow)
            {
                return;
            }
            var len = _tfaFlowAlgorithms.tableLength(_tfaFlowAlgorithmName);
            if (_tfaFlowTable == null)
            {
                _tfaFlowTable = new ColorTable(len);
            }
            else
            {
                _tfaFlowTable.Resize(len);
            }
            // The key depends on _tfaFlowAlgorithmName. A TFA flow algorithm change can therefore
            // move these writes to a different table.
            var name = ModeTypeToModeName(CDE_DataType.CDE_TFABFLOW2);
            if (_tfaFlowAlgorithms.isFB(_tfaFlowAlgorithmName))
            {
                // The lookup type string is chosen with the same rules as UpdateClutType, but the
                // intensity check always reads page 0.
                string type;
                if (_flowType == CTE_FlowType.CTE_ELASTICITY)
                {
                    type = "Elasticity";
                }
                else if (_flowType == CTE_FlowType.CTE_SWEI)
                {
                    type = "SWElasticity";
                }
                else
                {
                    if (_flowType == CTE_FlowType.CTE_FLOW_ANGIO || _flowType == CTE_FlowType.CTE_FLOW_ANGIO_1)
                    {
                        type = "DisableVariance";
                    }
                    else if (_flowType == CTE_FlowType.CTE_FLOW_POWER ||  _flowType == CTE_FlowType.CTE_FLOW_POWER_Vis)
                    {
                        type = "Power";
                    }
                    else if (_flowVariance || _flowDisplayTypeSecondary == 3)
                    {
                        type = "EnableVariance";
                    }
                    else
                    {
                        type = "DisableVariance";
                    }

                    if (IsIntensity(_flowColormap, 0))
                    {
                        type = "Power";
                    }
                }
                FBTfaFlowArg fbTfaFlow = new FBTfaFlowArg {
                    FlowType = _flowType,
                    Mode = (int) name,
                    TfaFlowPersistence = _tfaFlowPersistence,
                    FBTfaLutType = type,
                    TfaFlowAlgorithmName = _tfaFlowAlgorithmName,
                    DlutName = _tfaFlowAlgorithms.dlutName(_tfaFlowAlgorithmName),
                    TfaFlowCaptureTime = _tfaFlowCaptureTime,
                    PowBitLength = _powBitLength,
                    FlowBaseline = _flowBaseline,
                    AceIndex = _aceIndex
                };
                _displayLut.UpdateFBTfaFlow(fbTfaFlow, this);
            }
            else
            {
                // For non-FB algorithms, the engineering parameters are read with page 0, while
                // the algorithm name and persistence are written to page 1.
                DLutReadEngParameters(CDE_DataType.CDE_TFABFLOW2, 0);
                SetDLutParam(RecordParams.BmodePersistenceAlg, name, _tfaFlowAlgorithms.dlutName(_tfaFlowAlgorithmName), 1);
                UpdateTfaPersistence(_tfaFlowPersistence, 1);
            }

            // Both branches finish by setting the uchar element type and the table address, then
            // issuing the calculate instruction on page 1.
            SetDLutParam(RecordParams.B_TFA_Table_Type, name, "uchar", 1);
            _displayLut.SetAddress(name, 1, _tfaFlowTable.Address);
            SetDLutExecCommand(RecordParams.FLD_B_TFA_CalcTable_Capture, name, 1);
            _doUpdateTfaFlow = false;
        }
        /// <summary>
        /// Builds the flow-code parameters for page fpg and sends them to the D table.
        /// </summary>
        private void UpdateFlowCodePar(int fpg)
        {
            RecordParams name = RecordParams.FLD_D_LUT_TYPE;
            if (IsFBMode())
            {
                // With no flow mode record, the default enum value is used. The wall filter type
                // falls back to "ProjIIR" when the resource has no entry for the mode suffix.
                FImModesEnum fImMode = this._flowModeRecord?.GetParameter<FImModesEnum>(ModeParamNames.FImMode) ?? default(FImModesEnum);
                string wallFilterType = ImagePPEx.GetValue(ImagePPRes, "Flow_Wall_Filtering", ImagePPEx.GetModeSuffix((int)fImMode), "WallfilterType", "ProjIIR");
                // Unless the wall filter is "SVD", the colour-map wall-filter variants collapse to
                // Flow_fb_ColorMap and Directional_fb collapses to Directional before being passed
                // on.
                if (wallFilterType != "SVD")
                {
                    if (fImMode == FImModesEnum.Flow_fb_ColorMap_ColorWF || fImMode == FImModesEnum.Flow_fb_ColorMap_PowerWF)
                    {
                        fImMode = FImModesEnum.Flow_fb_ColorMap;
                    }
                    else if (fImMode == FImModesEnum.Directional_fb)
                    {
                        fImMode = FImModesEnum.Directional;
                    }
                }
                FBFlowCodeParArg flowCodeArg = new FBFlowCodeParArg {
                    FlowType = _flowType,
                    Mode = (int) name,
                    LowVelocityReject = _lowVelocityReject,
                    FlowEncAlgorithmName = _flowEncAlgorithmName,
                    PowBitLength = _powBitLength,
                    CFGain = _cfGain,
                    AceIndex = _aceIndex,
                    EIDynamicRangeIndex = _eiDynamicRangeIndex,
                    FImMode = fImMode,
                    SWEIDynamicRange = _sweiDynamicRange
                };
                _displayLut.UpdateFBFlowCodePar(fpg, flowCodeArg, this);
            }
        }
        /// <summary>
        /// Sets _FBMode to true, writes it as the FB calc-mode parameter, and returns true on every
        /// call. Each caller that tests it therefore also writes this parameter.
        /// </summary>
        private bool IsFBMode()
        {
            _FBMode = true;
            SetDLutParam(RecordParams.FLD_CalcMode, RecordParams.FBMode, _FBMode);
            return _FBMode;
        }
        /// <summary>
        /// Copies the low-velocity reject value at the given time into _lowVelocityReject. Returns
        /// true only when the converted value differs from the cached one. A missing record or
        /// parameter returns false and keeps the cache.
        /// </summary>
        private bool WallFilterChanged(TimeStamp time)
        {
            double val;
            object obj;

            bool isFlag = false;
            if (_flowModeRecord != null && _flowModeRecord.TryGetParameter<object>(ColorFlowParamNames.LowVelReject, out obj, time)) // {30133}
            {
                val = ConvertDouble(obj);
                if (_lowVelocityReject != val)
                {
                    isFlag = true;
                    _lowVelocityReject = val;
                }
            }
            return isFlag;
        }
        /// <summary>
        /// Same pattern for the ACE index, read without a timestamp and converted with ConvertInt.
        /// </summary>
        private bool AceSelectionChanged()
        {
            int val;
            object obj;

            bool isFlag = false;
            if (_flowModeRecord != null && _flowModeRecord.TryGetParameter(ModeParamNames.AceIndex, out obj)) // {8069}
            {
                val = ConvertInt(obj);
                if (_aceIndex != val)
                {
                    isFlag = true;
                    _aceIndex = val;
                }
            }
            return isFlag;
        }
        /// <summary>
        /// Reports a change when the flow PRF value differs from the cache, or when the synthetic
        /// PRF array is a different array.
        /// </summary>
        private bool FlowPRFChanged(TimeStamp time)
        {
            object obj;
            double[] newPrfs;

            bool isFlag = false;
            if (_flowModeRecord != null)
            {
                double val;
                if (_flowModeRecord.TryGetParameter<object>(ColorFlowParamNames.FlowPRF, out obj, time)) // {30134}
                {
                    val = ConvertDouble(obj);
                    if (_flowPRF != val)
                    {
                        isFlag = true;
                        _flowPRF = val;
                    }
                }
                // Only a three-element double array is accepted. Anything else falls back to
                // InvalidFlowPrfs. The arrays are compared by reference, and _flowPrfs is replaced
                // whether or not a change was reported.
                newPrfs = InvalidFlowPrfs;
                if (_flowModeRecord.TryGetParameter<object>(ColorFlowParamNames.PrfsSynthetic, out obj, time)) // {30373}
                {
                    double[] m = obj as double[];
                    if (m != null && m.Length == 3)
                    {
                        newPrfs = m;
                    }
                }
                if (!isFlag)
                {
                    isFlag = (newPrfs != _flowPrfs);
                }
                _flowPrfs = newPrfs;
            }
            return isFlag;
        }
        /// <summary>
        /// Packs two byte tables into one 16-bit table, with the frequency byte low and the
        /// bandwidth byte high. For example, freq 0x12 and bw 0x34 give 0x3412. Both input arrays
        /// must hold at least the encoding algorithm's table length.
        /// </summary>
        private void ConvertFreqBwLut(byte[] freqLut, byte[] bwLut, ColorTable freqBwLut)
        {
            IValueAccessor<ushort> out0 = freqBwLut;
            Debug.Assert(_flowEncAlgorithmName == "ColorFlowCR");
            int len = _flowEncAlgorithms.tableLength(_flowEncAlgorithmName);
            for (int i = 0; i < len; ++i)
            {
                out0[i] = (ushort)(freqLut[i] + (bwLut[i] << 8));
            }
        }
        /// <summary>
        /// Unpacks the 16-bit table in ColorTable memory back into the two byte arrays, reversing
        /// ConvertFreqBwLut. A null array is skipped. A short array, or a packed table shorter than
        /// tableLength * 2, throws before any memory is read.
        /// </summary>
        private unsafe void SaveFreqBwLut(ColorTable freqBwLut, byte[] freqLut, byte[] bwLut)
        {
            Debug.Assert(_flowEncAlgorithmName == "ColorFlowCR");
            var tableLength = _flowEncAlgorithms.tableLength(_flowEncAlgorithmName);
            if (freqLut != null && freqLut.Length < tableLength)
            {
                throw new InvalidOperationException("Length 1");
            }
            if (bwLut != null && bwLut.Length < tableLength)
            {
                throw new InvalidOperationException("Length 2");
            }
            if (freqBwLut.Length < tableLength * 2)
            {
                throw new InvalidOperationException("Length 3");
            }
            short* ptr = (short*)((IntPtr)freqBwLut.Address).ToPointer();
            if (freqLut != null)
            {
                fixed (byte* fptr = freqLut)
                {
                    for (int i = 0; i < tableLength; ++i)
                    {
                        fptr[i] = (byte)ptr[i];
                    }
                }
            }
            if (bwLut != null)
            {
                fixed (byte* bfptr = bwLut)
                {
                    for (int i = 0; i < tableLength; ++i)
                    {
                        // The shift brings the high byte down, and the byte cast keeps only those
                        // 8 bits, so the sign of the short does not reach the result.
                        bfptr[i] = (byte)(ptr[i] >> 8);
                    }
                }
            }
        }
        /// <summary>
        /// Reports whether the reserved flow table is selected for TRIPLEX, based on the bit kept
        /// by UseEpFlow.
        /// </summary>
        public override bool GetFlowCodeFileTable()
        {
            return IsRsvFlow(CDE_DataType.CDE_TRIPLEX);
        }
        /// <summary>
        /// The record stored here is read by the change-detection helpers and UpdateFlowCodePar,
        /// and is written to by SetStateToDisplaylut.
        /// </summary>
        public override void SetFlowModeRecord(ModeRecord modeRecord)
        {
            _flowModeRecord = modeRecord;
        }
        /// <summary>
        /// Only a change to the flow colour map parameter marks the flow colour, arbitration and
        /// flow-code tables for rebuild. Other colour maps are ignored.
        /// </summary>
        private void OnUserDefinedUserDefineMapChanged(object sender, NotifyEventArgs<ColorMapChangedArgument> arg)
        {
            if (arg.Instance.ColoMapParamName == ColorFlowParamNames.FlowColorMap)
            {
                DoUpdateFlowColor();
                DoUpdateArb();
                DoUpdateFlowCode();
            }
        }
        /// <summary>
        /// Sends the cached SWEI kind only while the flow mode record's kind is SWEI. Otherwise,
        /// including when there is no record, 0 is sent.
        /// </summary>
        private void UpdateSweiKind()
        {
            int sweiKind = 0;
            if (_flowModeRecord?.Kind().Description == N.SWEI)
            {
                sweiKind = _sweiKind;
            }
            SetDLutParam(RecordParams.FLD_SWEI_KIND, RecordParams.FLD_D_LUT_FORMAT_CONVERT, sweiKind);
        }
        /// <summary>
        /// Pushes the current display state for the data types enabled in dataType into the display
        /// LUT.
        /// </summary>
        private RunResult SetStateToDisplaylut(CDE_DataType dataType)
        {
            if (EnabledParamFor(dataType, CDE_DataType.CDE_FLOW))
            {
                //flow dlutname
                for (var page = 0; page < 2; ++page)
                {
                    UpdateClutType(page);
                }
            }
            // For flow, triplex or TFA flow, each page's colour map is written first, so the
            // primary and secondary display types read back below reflect it. The flow mode record
            // is dereferenced without a null check on this path, so one must have been set through
            // SetFlowModeRecord.
            if (EnabledParamFor(dataType, CDE_DataType.CDE_FLOW) || EnabledParamFor(dataType, CDE_DataType.CDE_TRIPLEX)
                || EnabledParamFor(dataType, CDE_DataType.CDE_TFABFLOW2))
            {
                for (var page = 0; page < 2; ++page)
                {
                    SetDLutParam(RecordParams.FLD_COLOR_DLUT, RecordParams.DL_COLOR_CONVERT_TABLE, _flowColormap[page], page);
                }
                
                int primaryKind = GetDLutParam<int>(RecordParams.FLD_DISPLAY_TYPE_PRIMARY, RecordParams.DL_COLOR_CONVERT_TABLE);
                int secondaryKind = GetDLutParam<int>(RecordParams.FLD_DISPLAY_TYPE_SECONDARY, RecordParams.DL_COLOR_CONVERT_TABLE);

                // SWEI 模式设置颜色Kind
                UpdateSweiKind();

                SetDLutParam(RecordParams.FLD_DISPLAY_TYPE_PRIMARY, RecordParams.FBMode, primaryKind);
                SetDLutParam(RecordParams.FLD_DISPLAY_TYPE_SECONDARY, RecordParams.FBMode, secondaryKind);

                // ImageMapUI.UpdateLut 中对 mode record变更了一次颜色主从
                _flowModeRecord.SetParameter(RecordParams.FLD_DISPLAY_TYPE_PRIMARY, primaryKind);
                _flowModeRecord.SetParameter(RecordParams.FLD_DISPLAY_TYPE_SECONDARY, secondaryKind);
                // The secondary display type is cached because the value 3 turns on
                // "EnableVariance" in the lookup type selection.
                _flowDisplayTypeSecondary = ConvertInt(secondaryKind);
            }
            //----- attack convert tables -----
            if (EnabledParamFor(dataType, CDE_DataType.CDE_ANGIO))
            {
                // For angio, the arbitration algorithm's dlut name is set before the engineering
                // parameters are read for page 0.
                SetDLutParam(RecordParams.BmodePersistenceAlg, RecordParams.FLD_C_LUT_TYPE, _flowArbAlgorithms.dlutName(_flowArbAlgorithmName));
                DLutReadEngParameters(CDE_DataType.CDE_ANGIO, 0);
            }
            return RunResult.Success;
        }
    }
}
