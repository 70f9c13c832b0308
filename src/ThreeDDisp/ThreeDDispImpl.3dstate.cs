/*
 * Copies 3D viewer state between the 3D engine and the first mode record, builds 256-entry BGRA
 * colour tables for the engine, follows viewport size changes, and passes rendered frames and
 * measurement results to the display. The Save methods read values from the engine and write them
 * as SysCfg parameters. The Restore methods read those parameters back into _3DUIRestoreCaches and
 * the undo/redo trackers, and do not call the engine. UpdateViewportRects resizes both bitmaps and
 * may run a deferred GetStateFromDataMgr. The display callbacks pull engine results and raise
 * update events on _record. CalcParam hands measurement requests to registered auto-calculators.
 */
using System;
using System.Linq;

using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Enum.Private;
using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.GraphTransform;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Logging;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.FileChecker;
using Alsaren.Infrastructure.Win64;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;
using System.Timers;
using Alsaren.ProcessUnits.DisplayLib.ThreeDDisp;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl
    {
        /// <summary>
        /// Writes the follicle view's volume and camera status to the SysCfg category of
        /// ModeRecords[0]. Each value is stored only when the engine read for it returns true. The
        /// follicle object array is stored only while the follicle view is the active module.
        /// </summary>
        private void SaveFollicleViewVolStateToDataMgr()
        {
            var category = ParamCategoryEnum.SysCfg;
            object paraValue = null;
            bool success = true;
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eFollicleView, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, ref paraValue))
                success = ModeRecords[0].SetParameter(category, RecordParams.VOL_3D_FOLLICLEVIEW_STATUS, paraValue);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eFollicleView, UI_PROPERTY.eCamera, UI_CTRL.eCameraStatus, ref paraValue))
                success = ModeRecords[0].SetParameter(category, RecordParams.CAM_3D_FOLLICLEVIEW_STATUS, paraValue);
            if (_activeModule == UI_MODULE.eFollicleView)
            {
                if (PIA_Alsaren3D_GetParameter(UI_MODULE.eFollicleView, UI_PROPERTY.eObject, UI_CTRL.eFollicleVIew_FollicleArray, ref paraValue))
                    success = ModeRecords[0].SetParameter(category, RecordParams.EXIST_OBJ_ARRAY_3N, paraValue);
            }
            else
            {
                // When another module is active, no array is read from the engine; the key
                // EXIST_OBJ_ARRAY_3N itself is stored as the value of FOLLICLEVIEW_OBJ_ARRAY_ID.
                ModeRecords[0].SetParameter(category, RecordParams.FOLLICLEVIEW_OBJ_ARRAY_ID, RecordParams.EXIST_OBJ_ARRAY_3N);
            }

            // Written on every call, whichever module is active and whatever the engine reads
            // returned.
            ModeRecords[0].SetParameter(category, RecordParams.isFollicleLeft, _isFollicleLeft);
        }

        /// <summary>
        /// Reads the saved follicle state back into _3DUIRestoreCaches, keyed by the same
        /// RecordParams used when saving. A key that is missing leaves its existing cache entry
        /// untouched, so an older value can survive a restore.
        /// </summary>
        private void RestoreFollicleViewVolStateFromDataMgr()
        {
            var category = ParamCategoryEnum.SysCfg;
            object paraValue = null;
            if (ModeRecords[0].TryGetParameter(category, RecordParams.VOL_3D_FOLLICLEVIEW_STATUS, out paraValue))
            {
                _3DUIRestoreCaches[RecordParams.VOL_3D_FOLLICLEVIEW_STATUS] = paraValue;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.CAM_3D_FOLLICLEVIEW_STATUS, out paraValue))
            {
                _3DUIRestoreCaches[RecordParams.CAM_3D_FOLLICLEVIEW_STATUS] = paraValue;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.isFollicleLeft, out paraValue))
            {
                // The direct cast throws InvalidCastException if the stored value is not a boxed
                // bool.
                _isFollicleLeft = (bool)paraValue;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.EXIST_OBJ_ARRAY_3N, out paraValue))
            {
                _3DUIRestoreCaches[RecordParams.EXIST_OBJ_ARRAY_3N] = paraValue;
            }
        }

        /// <summary>
        /// Stores the magic-eraser mask state, then the undo, redo and undo-all flags. The four
        /// mask values are read and stored only when the engine reports the eraser as enabled.
        /// </summary>
        private void SaveMagicCutStateToDataMgr()
        {
            var category = ParamCategoryEnum.SysCfg;
            object paraValue = null;
            bool success = true;

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Enable, ref paraValue))
            {
                // The direct cast throws InvalidCastException if the engine returns something
                // other than a boxed bool.
                bool bIsMagicEraserEnabled = (bool)paraValue;

                if (bIsMagicEraserEnabled)
                {
                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_MaskBit, ref paraValue))
                        success = ModeRecords[0].SetParameter(category, RecordParams.MC_MASKBIT, paraValue);

                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_FullBit, ref paraValue))
                        success = ModeRecords[0].SetParameter(category, RecordParams.MC_FullBit, paraValue);

                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_MaskVol, ref paraValue))
                        success = ModeRecords[0].SetParameter(category, RecordParams.MC_MASKVOL, paraValue);

                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_MaskedVol, ref paraValue))
                        success = ModeRecords[0].SetParameter(category, RecordParams.MC_MASKEDVOL, paraValue);
                }
            }

            // The three tracker flags are written on every call, even when the eraser is disabled
            // or its enable query fails, so they always match the in-memory trackers.
            ModeRecords[0].SetParameter(category, RecordParams.MC_ACTIVE_LAYER_IS_MASK_VOLUME, _UndoAllStatus.Current);
            ModeRecords[0].SetParameter(category, RecordParams.MC_CAN_REDO, _RedoStatus.Current);
            ModeRecords[0].SetParameter(category, RecordParams.MC_CAN_UNDO, _UndoStatus.Current);
        }

        /// <summary>
        /// Puts the four saved mask values into _3DUIRestoreCaches for later use and re-initialises
        /// the undo-all, redo and undo trackers from the stored flags. Only the mask values go
        /// through the cache; the trackers are set directly.
        /// </summary>
        private void RestoreMagicCutStateToDataMgr()
        {
            var category = ParamCategoryEnum.SysCfg;
            object paraValue = null;

            if (ModeRecords[0].TryGetParameter(category, RecordParams.MC_MASKVOL, out paraValue))
            {
                _3DUIRestoreCaches[RecordParams.MC_MASKVOL] = paraValue;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.MC_MASKEDVOL, out paraValue))
            {
                _3DUIRestoreCaches[RecordParams.MC_MASKEDVOL] = paraValue;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.MC_MASKBIT, out paraValue))
            {
                _3DUIRestoreCaches[RecordParams.MC_MASKBIT] = paraValue;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.MC_FullBit, out paraValue))
            {
                _3DUIRestoreCaches[RecordParams.MC_FullBit] = paraValue;
            }

            // The bool is boxed into an object and converted back with Convert.ToBoolean before it
            // is passed to Init.
            object undoAllStatus = ModeRecords[0].GetParameter<bool>(category, RecordParams.MC_ACTIVE_LAYER_IS_MASK_VOLUME);
            _UndoAllStatus.Init(Convert.ToBoolean(undoAllStatus));

            object redoStatus = ModeRecords[0].GetParameter<bool>(category, RecordParams.MC_CAN_REDO);
            _RedoStatus.Init(Convert.ToBoolean(redoStatus));

            object undoStatus = ModeRecords[0].GetParameter<bool>(category, RecordParams.MC_CAN_UNDO);
            _UndoStatus.Init(Convert.ToBoolean(undoStatus));
        }

        /// <summary>
        /// Only bStoreAlsarenVolume changes what is stored. displayLutChanged and bFullStore are
        /// not read in this method.
        /// </summary>
        private void SetStateToDataMgr(bool displayLutChanged, bool bFullStore, bool bStoreAlsarenVolume = false)
        {
            // Nothing is stored while the image is hidden in offline run mode.
            if (!_bDisplayImageOnViewport && _runMode == RunModeEnum.Offline) return;
       
            try
            {
                // The order of the save calls below is fixed. An exception in any one of them
                // skips all later saves, because the single catch block only logs the error and
                // does not rethrow.
                if (bStoreAlsarenVolume)
                {
                    ModeRecords[0].SetParameter(ParamCategoryEnum.SysCfg, RecordParams.VOL_3D_SMART_FACE, _useCoarse);
                    ModeRecords[0].SetParameter(ParamCategoryEnum.SysCfg, RecordParams.SmartFaceEnableState, _smartFaceEnable.Current);
                    SaveRenderVolStateToDataMgr();
                    SaveMCUTVolStateToDataMgr();
                    SaveNicheViewVolStateToDataMgr();
                    SaveOmniViewVolStateToDataMgr();
                    SaveFollicleViewVolStateToDataMgr();
                    SaveMagicCutStateToDataMgr();
                    SaveVocalViewVolStateToDataMgr();
                    SaveEndoscopeToDataManager();
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so callers never see a failure.
                Logger.WriteLineError("{0}, ThreeDDispImpl.SetStateToDataMgr unknown error. ex:{1}.", logSpec, e);
            }
        }

        private void UpdateViewportRects()
        {
            // Returns early when changes are suppressed or when all four edges equal the rectangle
            // already applied. Because _viewPortMain is updated on both paths below, a repeated
            // call with the same rectangle does nothing.
            if (_ignoreViewportChanges ||
                _viewPort.Top == _viewPortMain.Top && _viewPort.Left == _viewPortMain.Left &&
                _viewPort.Bottom == _viewPortMain.Bottom && _viewPort.Right == _viewPortMain.Right)
                return;

            // An invalid rectangle turns display off. It is still stored as the main viewport so
            // that the same invalid rectangle is skipped next time.
            if (!_viewPort.IsValid()) // invalid viewport while being 3D update.
            {
                _bDisplayImageOnViewport = false;
                _viewPortMain = _viewPort;
                // A pending deferred import is done now, and then the engine is exited.
                // _bLateDmgrImport stays set on this path.
                if (_bLateDmgrImport)
                {
                    GetStateFromDataMgr();
                    PIA_Alsaren3D_Exit();
                }
                return;
            }

            // Display is re-enabled, and the old bitmap data is unregistered and cleared before it
            // is resized.
            _bDisplayImageOnViewport = true;
            RenderManager.ClearBitmapData(BitmapInfo);
            BitmapInfo.Clear();
            if (_bitmapReady)
            {
                _bitmapReady = false;
            }

            _viewPortMain = _viewPort;
            RenderManager.SetRenderRegion(this, _viewPortMain);

            // For example, a viewport with Left 0, Right 800, Top 0 and Bottom 600 gives both
            // bitmaps a size of 800 by 600.
            _BitmapSize.Width = ViewPortWidth();
            _BitmapSize.Height = ViewPortHeight();

            BitmapInfo.Resize(_viewPortMain.Right - _viewPortMain.Left, _viewPortMain.Bottom - _viewPortMain.Top);
            _renderBitmapInfo.Resize(_viewPortMain.Right - _viewPortMain.Left, _viewPortMain.Bottom - _viewPortMain.Top);

            // Both bitmaps are registered again after their resize.
            RenderManager.SetBitmapData(BitmapInfo);
            RenderManager.SetBitmapData(_renderBitmapInfo);

            // The deferred import runs at most once per valid viewport, because the flag is
            // cleared right after it.
            if (_bLateDmgrImport)
            {
                GetStateFromDataMgr();
                _bLateDmgrImport = false;
            }

            // Requests a full redraw.
            _redrawAll.New = true;
            if (_bUpdate3DFlowMap && _imgLutProxy.ChangedTable(CodeTableEnum.TAble4dColor))
            {
                _bUpdate3DFlowMap = false;
            }
        }

        private bool IsFlowObj(DataModelBase obj)
        {
            // Matches the display record, the render record or the flow record ModeRecords[1].
            return (ReferenceEquals(obj, _record) || ReferenceEquals(obj, _renderRecord)
                || ReferenceEquals(obj, ModeRecords[1])); // FlowFw1
        }

        private bool IsTissueObj(DataModelBase obj)
        {
            // Matches the display record, the render record or the tissue record ModeRecords[0].
            return (ReferenceEquals(obj, _record) || ReferenceEquals(obj, _renderRecord)
                || ReferenceEquals(obj, ModeRecords[0])); // TissueFw0
        }

        /// <summary>
        /// Forwards a parameter to the image LUT proxy, picking the table type from the data model.
        /// On success it rebuilds the matching engine colour map and reports OK with UpdateImage.
        /// </summary>
        private ProcessMgr.ParamResult SetDmrParamToEncWrap(RecordParams paramName, object param, DataModelBase dmObj)
        {
            var result = ProcessMgr.ParamResult.None;

            CDE_DataType type = CDE_DataType.SyP_BadType;
            // ModeRecords[1] is not a tissue object, so it gets ImP_Imaging3DFM. ModeRecords[0] is
            // tissue but not flow, so it gets TFModeTissue. _record and _renderRecord count as
            // both, so they keep SyP_BadType.
            if (!IsTissueObj(dmObj)) type = CDE_DataType.ImP_Imaging3DFM;
            else if (!IsFlowObj(dmObj)) type = CDE_DataType.TFModeTissue;

            var imgLutResult = _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(paramName), param, type);
            // A colour map is rebuilt only for the three map parameters. Any other parameter with
            // the OK bit set still reaches ParamsChanged and the OK result.
            if ((imgLutResult & ProcessMgr.ParamResult.OK) != 0)
            {
                if (paramName == RecordParams.TissueColorMap)
                {
                    _tissueColorMap.Init((string)param);
                    UpdateSliceMap(true);
                }
                else if (paramName == RecordParams.RenderColorTable)
                {
                    UpdateRenderMap(true);
                }
                else if (paramName == RecordParams.FlowColorMap || paramName == RecordParams.FlowColorMap_3DFM)
                {
                    UpdateFlowRenderMap(true);
                }

                ParamsChanged(false, true);
                result = ProcessMgr.ParamResult.OK | ProcessMgr.ParamResult.UpdateImage;
            }
            else if (result == ProcessMgr.ParamResult.None || imgLutResult == ProcessMgr.ParamResult.None)
            {
                // Reached whenever the OK bit is not set; result is still None at this point, so
                // None is returned.
                return ProcessMgr.ParamResult.None;
            }
            else if (result == ProcessMgr.ParamResult.Error)
            {
                return imgLutResult;
            }

            return result;
        }

        /// <summary>
        /// Builds a 1024-byte BGRA table (256 entries of 4 bytes) from the 3D flow colour table and
        /// sends it to the active module's flow colour map.
        /// </summary>
        private void UpdateFlowRenderMap(bool updateImage)
        {
            uint i;
            uint pos = 0;

            _4DFlowColorMap.DoTransaction(); // retrieve the value from Fw.
            byte[] tDMRDtaFlowbgraMap = new byte[1024];
            // Returns before any proxy call while the colour map has not been initialised.
            if (tDMRDtaFlowbgraMap == null || _4DFlowColorMap == "NotInit") return;

            _imgLutProxy.SetTablesToDataMgr(CDE_DataType.SyP_BadType);
            ProcessMgr.ParamResult colorMapUpdate = _imgLutProxy.SetParameterId(CodeCommandEnum.DsI_CfgBfI3D4dFlowColor_ti, _4DFlowColorMap.Current, CDE_DataType.ImP_Imaging3DFM);
            bool gotTable = _imgLutProxy.GetColorTable(CDE_DataType._3DMODE4dFlowMap, out var lut, BfColorFormat.PixRGBA64);
            Dump("flowcolortbl", lut.Address, lut.Length);

            // In single-directional power mode, a dual-directional display reads entries 0 to 255
            // directly. Any other display type uses a shift of 8, so entry i comes from table
            // index i*256; for example, entry 2 reads index 512.
            var flowMode = (FImModesEnum)ModeRecords[1].GetParameter<int>(RecordParams.FIMMODE);
            int scale = 0;
            if (FImModesEnum.eSingleDirectionalPower == flowMode)
            {
                var displayType = (DisplayTypeEnum)ModeRecords[1].GetParameter<int>(RecordParams.FLOW_DISPLAY_TYPE);
                scale = displayType == DisplayTypeEnum.DualDirectionalPower ? 0 : 8;
                _flowType.New = displayType == DisplayTypeEnum.DualDirectionalPower ? StreamType.eSingedPower : StreamType.eUnsignedPower;
            }
            else
                _flowType.New = StreamType.eVelocity;
            // True when the signed-power state differs between the current and new flow type. In
            // that case the engine is not asked to redraw the image when the map is sent.
            bool bChanged = (_flowType.Current == StreamType.eSingedPower) ^ (_flowType.New == StreamType.eSingedPower);

            // Each 32-bit entry is split into its colour channels and written as B, G, R, A, so
            // entry i fills bytes 4i to 4i+3.
            if (gotTable) // Fw renader index: 256.
            {
                byte lutR, lutG, lutB, lutA;
                IValueAccessor<uint> accessor = lut;
                for (i = 0; i < 256; ++i)
                {
                    var value = accessor[(int)i << scale];
                    RGBQUAD rgbQuad = new RGBQUAD(value);
                    lutR = rgbQuad.rgbRed;
                    lutG = rgbQuad.rgbGreen;
                    lutB = rgbQuad.rgbBlue;
                    lutA = rgbQuad.rgbReserved;

                    tDMRDtaFlowbgraMap[pos++] = lutB;
                    tDMRDtaFlowbgraMap[pos++] = lutG;
                    tDMRDtaFlowbgraMap[pos++] = lutR;
                    tDMRDtaFlowbgraMap[pos++] = lutA;
                }
                // Entry 0 is overwritten with opaque black (B=0, G=0, R=0, A=255) whatever the
                // source table holds.
                tDMRDtaFlowbgraMap[0] = 0;
                tDMRDtaFlowbgraMap[1] = 0;
                tDMRDtaFlowbgraMap[2] = 0;
                tDMRDtaFlowbgraMap[3] = 255;
            }

            // The redraw flag is passed only when the caller asked for one and the signed-power
            // state did not change.
            PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eFlowColorMap, tDMRDtaFlowbgraMap, updateImage && !bChanged);
        }

        /// <summary>
        /// Builds the 256-entry BGRA render colour map in the same way as the flow map, but reads
        /// entries in order with no shift.
        /// </summary>
        private void UpdateRenderMap(bool updateImage)
        {
            uint i;
            uint pos = 0;

            _4DColorMap.DoTransaction(); // retrieve the value from Fw.
            byte[] tDMRDtabgraMap = new byte[1024];
            if (tDMRDtabgraMap == null || _4DColorMap == "NotInit") return;

            _imgLutProxy.SetParameterId(CodeCommandEnum.DsI_CfgBfI3D4dRenderingShp_ti, _4DColorMap.Current, CDE_DataType._3DModeRenderMap);
            _imgLutProxy.SetTablesToDataMgr(CDE_DataType._3DModeRenderMap);
            bool gotTable = _imgLutProxy.GetColorTable(CDE_DataType._3DModeRenderMap, out var lut, BfColorFormat.PixRGBA64);
            // If no table is returned, the array keeps its zero fill and is still sent to the
            // engine.
            if (gotTable) // Fw renader index: 256.
            {
                byte lutR, lutG, lutB, lutA;
                IValueAccessor<uint> accessor = lut;
                for (i = 0; i < 256; ++i)
                {
                    var value = accessor[(int)i];
                    RGBQUAD rgbQuad = new RGBQUAD(value);
                    lutR = rgbQuad.rgbRed;
                    lutG = rgbQuad.rgbGreen;
                    lutB = rgbQuad.rgbBlue;
                    lutA = rgbQuad.rgbReserved;

                    tDMRDtabgraMap[pos++] = lutB;
                    tDMRDtabgraMap[pos++] = lutG;
                    tDMRDtabgraMap[pos++] = lutR;
                    tDMRDtabgraMap[pos++] = lutA;
                }
            }

            PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eRenderMap, tDMRDtabgraMap, updateImage);
        }

        /// <summary>
        /// Builds the tissue slice colour map and sends it to the control used by the active
        /// module.
        /// </summary>
        private void UpdateSliceMap(bool updateImage)
        {
            uint i;
            uint pos = 0;

            _tissueColorMap.DoTransaction(); // retrieve the value from Fw.
            byte[] tDMRDtabgraMap = new byte[1024];
            if (tDMRDtabgraMap == null || _tissueColorMap == "NotInit") return;

            _imgLutProxy.SetParameterId(CodeCommandEnum.DsI_CfgBfI3DTissueMap_ti, _tissueColorMap.Current, CDE_DataType.TFModeTissue);
            _imgLutProxy.SetTablesToDataMgr(CDE_DataType.SyP_BadType);
            bool gotTable = _imgLutProxy.GetColorTable(CDE_DataType.TFModeTissue, out var lut, BfColorFormat.PixRGBA64);
            if (gotTable) // Fw renader index: 256.
            {
                byte lutR, lutG, lutB, lutA;
                IValueAccessor<uint> accessor = lut;
                for (i = 0; i < 256; ++i)
                {
                    var value = accessor[(int)i];
                    RGBQUAD rgbQuad = new RGBQUAD(value);
                    lutR = rgbQuad.rgbRed;
                    lutG = rgbQuad.rgbGreen;
                    lutB = rgbQuad.rgbBlue;
                    lutA = rgbQuad.rgbReserved;

                    tDMRDtabgraMap[pos++] = lutB;
                    tDMRDtabgraMap[pos++] = lutG;
                    tDMRDtabgraMap[pos++] = lutR;
                    tDMRDtabgraMap[pos++] = lutA;
                }
            }
            else
            {
                // Fallback grey ramp: entry i becomes (i, i, i, 255), so entry 128 is mid grey and
                // fully opaque.
                pos = 0;
                for (i = 0; i < 256; ++i)
                {
                    tDMRDtabgraMap[pos++] = (byte)i;
                    tDMRDtabgraMap[pos++] = (byte)i;
                    tDMRDtabgraMap[pos++] = (byte)i;
                    tDMRDtabgraMap[pos++] = 255;
                }
            }
            // The table is identical for every module; only the target control differs. Modules
            // not listed here use the same control as the magic-eraser and endoscope cases.
            switch (_activeModule)
            {
                case UI_MODULE.eMCUT:
                    PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eTUI_COLORMAP, tDMRDtabgraMap, updateImage);
                    break;
                case UI_MODULE.eNicheView:
                    PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eNicheView_ColorMapSlice, tDMRDtabgraMap, updateImage);
                    break;
                case UI_MODULE.eOmniView:
                    PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eOmniView_ColorMapSlice, tDMRDtabgraMap, updateImage);
                    break;
                case UI_MODULE.eFollicleView:
                    PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eFollicleView_ColorMapSlice, tDMRDtabgraMap, updateImage);
                    break;
                case UI_MODULE.eMagicEraser:
                    PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eSliceMap, tDMRDtabgraMap, updateImage);
                    break;
                case UI_MODULE.eVocal:
                    PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eVocalColorMapSlice, tDMRDtabgraMap, updateImage);
                    break;
                case UI_MODULE.eEndoscope:
                    PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eSliceMap, tDMRDtabgraMap, updateImage);
                    break;
                default: // eViewVol as well
                    PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eSliceMap, tDMRDtabgraMap, updateImage);
                    break;
            }
        }


        /// <summary>
        /// While an update is pending, fills _follicleInfo and _follicleCount from the engine and
        /// raises FOLLICLEINFO. It returns false on every path, including after a successful fetch.
        /// </summary>
        bool vFollicleInfoToDisplay()
        {
            try
            {
                if (_infoUpdatedNeeded)
                {
                    PIA_Alsaren3D_GetFollicleInfoResult(_follicleInfo.InnerArray, ref _follicleCount);
                    _record.Raise(UpdateIdEnum.FOLLICLEINFO, true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as critical, but not rethrown.
                Logger.WriteLineError("ThreeDDisp.InfoToDisplay failed. ex:{0}.", ex);
                var exceptionReporter = ServiceManager.Instance.GetService<IExceptionReporter>();
                if (exceptionReporter != null) //for testing
                {
                    exceptionReporter.ReportCriticalException(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Raises the follicle render event once and clears the pending flag only when both the
        /// fetch result and the flag are true.
        /// </summary>
        void vFollicleInfoToDisplayCallback()
        {
            if (vFollicleInfoToDisplay() && _FollicleRaiseEventNeeded)
            {
                _FollicleRaiseEventNeeded = false;
                _record.Raise(UpdateIdEnum.FOLLICLE_3D_RENDER_INFO, true);
            }
        }


        /// <summary>
        /// While an update is pending, fetches the vocal volume, surface and count, raises
        /// Vocal3DInfo and logs the values. Returns true only on that path.
        /// </summary>
        bool vVocalInfoToDisplay()
        {
            try
            {
                if (_infoUpdatedNeeded)
                {
                    PIA_Alsaren3D_GetVocalInfoResult(ref _vocalInfo, ref _vocalCount);

                    _record.Raise(UpdateIdEnum.Vocal3DInfo, true);
                    Logger.ForceWriteLine("VOCAL {0} , {1} ,{2}.\n", _vocalInfo.Volume, _vocalInfo.Surface, _vocalCount);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("ThreeDDisp.InfoToDisplay failed. ex:{0}.", ex);
                var exceptionReporter = ServiceManager.Instance.GetService<IExceptionReporter>();
                if (exceptionReporter != null) //for testing
                {
                    exceptionReporter.ReportCriticalException(ex);
                }
            }
            return false;
        }

        void vVocalInfoToDisplayCallback()
        {
            bool ret = vVocalInfoToDisplay();

            if (ret)
            {
                // The pending flag is cleared after every successful fetch, whatever its previous
                // value.
                _VocalRaiseEventNeeded = false;
                _record.Raise(UpdateIdEnum.Vocal3DInfo_Callback, true);
            }
        }


        /// <summary>
        /// Copies the engine's latest frame into the main bitmap. The guards are checked in order,
        /// and any one of them returning stops the copy. Returns true only when a frame was
        /// actually rendered.
        /// </summary>
        bool vImageToDisplay() // draw bitmap to viewport. run in Rs thread.
        {
            try
            {
                if (_pre3DTransition) return false;
                if (_ignore4DCallbacks) return false;
                if (!_bDisplayImageOnViewport) return false;
                if (!_visualActivated) return false;
                if (_bitmapReady)
                {
                    bool rendered;
                    // Both engine reads run inside the render-buffer lock, so the buffer cannot
                    // change while they run.
                    using (BitmapInfo.LockRenderBuffer())
                    {
                        NativeArray mainBuffer = BitmapInfo.RenderBuffer;
                        NativeArray renderBuffer = _renderBitmapInfo.RenderBuffer;
                        // An empty buffer is logged and may break into the debugger when the
                        // DebugBreaks setting is on. The render read below still runs.
                        if (mainBuffer.Length == 0)
                        {
                            Logger.WriteLineError("ThreeDDisp.vImageToDisplay, Render buffer is disposed.");
                            if (ResourceManager.GetValue("DebugBreaks", "ProcessUnitCriticalError", false))
                            {
                                System.Diagnostics.Debugger.Break();
                            }
                        }

                        // A thumbnail is requested only while _isRender is set. The flag is
                        // cleared and a HIP update is requested after the first successful read.
                        if (_isRender)
                        {
                            bool r = PIA_Alsaren3D_GetThumbnailResult(renderBuffer.Start, _renderBitmapInfo.PixelWidth, _renderBitmapInfo.PixelHeight);
                            if (r)
                            {
                                _isRender = false;
                                _record.Raise(UpdateIdEnum.HIP_UPDATE_REQUEST);
                            }
                        }

                        rendered = PIA_Alsaren3D_GetRenderResult(mainBuffer.Start, (uint)mainBuffer.Length);
                    }

                    // The render buffer is invalidated after the lock is released, so the render
                    // manager redraws the new frame.
                    if (rendered)
                    {
                        BitmapInfo.InvalidateRenderBuffer(this.RenderManager);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("ThreeDDisp.ImageToDisplay failed. ex:{0}.", ex);
                var exceptionReporter = ServiceManager.Instance.GetService<IExceptionReporter>();
                if (exceptionReporter != null) //for testing
                {
                    exceptionReporter.ReportCriticalException(ex);
                }
            }
            return false;
        }

        /// <summary>
        /// After a displayed frame, raises any pending follicle or vocal event once and then
        /// ImageDisplayed. Nothing is raised when no frame was displayed.
        /// </summary>
        void vImageToDisplayCallback()
        {
            bool ret = vImageToDisplay();

            if (ret && _FollicleRaiseEventNeeded)
            {
                _FollicleRaiseEventNeeded = false;
                _record.Raise(UpdateIdEnum.FOLLICLE_3D_RENDER_INFO, true);
            }

            if (ret && _VocalRaiseEventNeeded)
            {
                _VocalRaiseEventNeeded = false;
                _record.Raise(UpdateIdEnum.Vocal3DInfo_Callback, true);
            }

            if (ret) _record.Raise(UpdateIdEnum.ImageDisplayed, 0);
        }


        /// <summary>
        /// Derives every screen layout rectangle from the main viewport size, stores seven of them
        /// in _areaBounds and starts the render engine at that size.
        /// </summary>
        private bool alsaren3dinterfaceinit()
        {
            Alsaren3D_DISPLAY_DEVICE_STR stDeviceStr = new Alsaren3D_DISPLAY_DEVICE_STR();
            int dt_width = _viewPortMain.Right - _viewPortMain.Left;
            int dt_height = _viewPortMain.Bottom - _viewPortMain.Top;
            int half_width = dt_width / 2;
            int half_height = dt_height / 2;

            stDeviceStr.Reset();

            // The traces below use an 800 by 600 viewport, which gives half sizes of 400 and 300.
            // The full output rectangle runs from 0,0 to 799,599.
            stDeviceStr.rScreenOutputRect.Left = 0;
            stDeviceStr.rScreenOutputRect.Top = 0;
            stDeviceStr.rScreenOutputRect.Right = dt_width - 1;
            stDeviceStr.rScreenOutputRect.Bottom = dt_height - 1;

            // Inset by 18 pixels on every side; with 800 by 600 it runs from 18,18 to 781,581.
            stDeviceStr.rScreenSingleRect.Left = 18;
            stDeviceStr.rScreenSingleRect.Top = 18;
            stDeviceStr.rScreenSingleRect.Right = dt_width - 1 - 18;
            stDeviceStr.rScreenSingleRect.Bottom = dt_height - 1 - 18;

            stDeviceStr.rScreenQuadRectA.Left = 0;
            stDeviceStr.rScreenQuadRectA.Top = 0;
            stDeviceStr.rScreenQuadRectA.Right = half_width - 1;
            stDeviceStr.rScreenQuadRectA.Bottom = half_height - 1;

            // With 800 by 600, quad A spans x 0 to 399 and quad B spans x 399 to 799, because the
            // left edge is computed as 800-1-400.
            stDeviceStr.rScreenQuadRectB.Left = dt_width - 1 - half_width;
            stDeviceStr.rScreenQuadRectB.Top = 0;
            stDeviceStr.rScreenQuadRectB.Right = dt_width - 1;
            stDeviceStr.rScreenQuadRectB.Bottom = half_height - 1;

            stDeviceStr.rScreenQuadRectC.Left = 0;
            stDeviceStr.rScreenQuadRectC.Top = dt_height - 1 - half_height;
            stDeviceStr.rScreenQuadRectC.Right = half_width - 1;
            stDeviceStr.rScreenQuadRectC.Bottom = dt_height - 1;

            stDeviceStr.rScreenQuadRectRender.Left = dt_width - 1 - half_width;
            stDeviceStr.rScreenQuadRectRender.Top = dt_height - 1 - half_height;
            stDeviceStr.rScreenQuadRectRender.Right = dt_width - 1;
            stDeviceStr.rScreenQuadRectRender.Bottom = dt_height - 1;

            stDeviceStr.rScreenDualRectRef.Left = 0;
            // There is a 10-pixel gap between the two dual panes; with width 800 the reference
            // pane ends at x 395 and the render pane starts at x 405.
            stDeviceStr.rScreenDualRectRef.Right = dt_width / 2 - 5;
            stDeviceStr.rScreenDualRectRef.Top = 18;
            stDeviceStr.rScreenDualRectRef.Bottom = dt_height - 1 - 18;

            stDeviceStr.rScreenDualRectRender.Left = dt_width / 2 + 5;
            stDeviceStr.rScreenDualRectRender.Right = dt_width - 1;
            stDeviceStr.rScreenDualRectRender.Top = 18;
            stDeviceStr.rScreenDualRectRender.Bottom = dt_height - 1 - 18;

            stDeviceStr.rScreenFreeViewRef.Left = 0;
            stDeviceStr.rScreenFreeViewRef.Right = dt_width / 2 - 5;
            stDeviceStr.rScreenFreeViewRef.Top = 18;
            stDeviceStr.rScreenFreeViewRef.Bottom = dt_height - 1 - 18;

            stDeviceStr.rScreenFreeViewRender.Left = dt_width / 2 + 1;
            stDeviceStr.rScreenFreeViewRender.Right = dt_width - 1;
            stDeviceStr.rScreenFreeViewRender.Top = 0;
            stDeviceStr.rScreenFreeViewRender.Bottom = dt_height - 1;

            // Indexes 0 to 6 hold single, dual reference, dual render and quads A, B, C and
            // render. The free-view rectangles are not stored here.
            _areaBounds[0] = stDeviceStr.rScreenSingleRect;
            _areaBounds[1] = stDeviceStr.rScreenDualRectRef;
            _areaBounds[2] = stDeviceStr.rScreenDualRectRender;
            _areaBounds[3] = stDeviceStr.rScreenQuadRectA;
            _areaBounds[4] = stDeviceStr.rScreenQuadRectB;
            _areaBounds[5] = stDeviceStr.rScreenQuadRectC;
            _areaBounds[6] = stDeviceStr.rScreenQuadRectRender;

            // The layout rectangles are only stored in this method; the engine receives just the
            // width and height.
            return PIA_Alsaren3D_InitRenderEngine(dt_width, dt_height);

        }

        /// <summary>
        /// Returns DoNothing before initialisation. The render cache is treated as the render
        /// record, and other models outside the display, render and tissue records return UnityDone
        /// without any calculation.
        /// </summary>
        public override ProcessMgr.RunResult CalcParam(DataModelBase dataModelBase, RecordParams paramName, object placement, ref object returnValue)
        {
            if (!_initialized) return ProcessMgr.RunResult.DoNothing;
            DataModelBase dm = ReferenceEquals(dataModelBase, _renderCache) ? _renderRecord : dataModelBase;
            if (!ReferenceEquals(dm, _record) && !ReferenceEquals(dm, _renderRecord)
                && !ReferenceEquals(dm, ModeRecords[0]))
                return ProcessMgr.RunResult.UnityDone;

            var ret = ProcessMgr.RunResult.UnityDone;

            // A calculator is looked up by parameter name. When none is registered, the result
            // stays UnityDone and returnValue is left unchanged.
            var back = AutoCalculatorBase.Calculators.TryGetItem(paramName);
            if (back != null)
            {
                // The parameter object can be null when no bitmap is ready; a using block accepts
                // null and skips disposal in that case.
                using (var autoCalc3DParam = CreateAutoCalc3DParameter(placement))
                {
                    back.Calculate(placement, autoCalc3DParam, ref returnValue);
                }
                ret = ProcessMgr.RunResult.OK;
            }

            return ret;
        }

        /// <summary>
        /// Returns null while no bitmap is ready. A placement array with fewer than 12 values gives
        /// an empty rectangle and a NaN VOI.
        /// </summary>
        private AutoCalc3DParam CreateAutoCalc3DParameter(object placement)
        {
            if (!_bitmapReady) return null;

            // The direct cast throws InvalidCastException when the placement is not a double
            // array.
            var prm = (double[])placement;
            var viewportRect = IntRect.Empty;
            var voi = float.NaN;
            // Only the first five values are read: the VOI, then left, top, right and bottom.
            // Casting to int truncates, so 10.7 becomes 10.
            if (prm.Length >= 12)
            {
                voi = (float)prm[0];
                int rectLeft = (int)prm[1];
                int rectTop = (int)prm[2];
                int rectRight = (int)prm[3];
                int rectBottom = (int)prm[4];
                viewportRect = new IntRect(rectLeft, rectTop, rectRight, rectBottom);
            }
            return new AutoCalc3DParam(BitmapInfo, viewportRect, voi);
        }
    }
}
