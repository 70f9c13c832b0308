/*
 * Routes each incoming record parameter to the 3D renderer, either by updating fields of this
 * display or by forwarding it as a module, property and control triple through
 * PIA_Alsaren3D_SetParameter. SetDmrParamImpl first applies the voice-assistant ignore list, then
 * takes _mutex and checks CommandContains. It then handles mode, freeze, scan, probe-motion and
 * export parameters directly. Anything left over is classified by ParseUIObject into a UI_PROPERTY
 * group and passed to that group's Handle method. Between the start and end preset-transaction
 * parameters, grouped values are only cached in _3DUIpresetCaches and are not applied to the
 * renderer.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.GraphTransform;
using Alsaren.Infrastructure;
using Alsaren.Models.Base;
using Alsaren.Core;
using Alsaren.CoreIn.Loggers;
using System.Timers;
using Alsaren.Core.Mgr;
using Alsaren.Core.Process;
using Alsaren.DataManager.Base;
using Alsaren.CoreProcess.AcqChain;
using Alsaren.DataManager.Parameters;
using Alsaren.DataManager.Data;
using Alsaren.Core.SourceData;
using Alsaren.DataManager.Process;
using Alsaren.DataManager;
using DataManager.GraphTransform;
using Alsaren.Core.Data;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    /// <summary>
    /// 核心类
    /// 具体实现类，用于将三维渲染SDK所需数据通过带参数的接口从主控软件传输到三维渲染中。
    /// </summary>
    internal partial class ThreeDDispImpl : Visualizer
    {
		#region 参数设置
		/// <summary>
		/// Returns NOT_CHANGED for nearly every path, including when a Handle method succeeds,
		/// because the handlers' bool results are discarded. NOT_CONTAINS means CommandContains
		/// rejected the name. Only SP_OVERVIEW_STATE assigns a different result, taken from
		/// ParamsChanged.
		/// </summary>
		protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ProcessMgr.ParamResult result = ProcessMgr.ParamResult.NOT_CHANGED;
            // This check runs before the lock is taken. It compares the pending _3DOverview.New
            // value, not Current, so a just-requested VocalAssistant state already triggers it.
            // Names in _vocalIgnorParames are then dropped with NOT_CHANGED and never reach the
            // renderer or the preset cache.
            if (_vocalNeedIgnore && _3DOverview.New == (int)OverviewState.VocalAssistant)
            {
                var realIgnors = _vocalIgnorParames.Contains(paramName);
				if (realIgnors)
				{
					return result;
				}
            }
            // All remaining work, including renderer calls and the preset-cache writes, runs
            // inside the MonitorWait scope on _mutex. The scope is released when the using block
            // ends, including on the early returns below.
            using (new MonitorWait(_mutex))
            {
                if (!this.CommandContains(paramName))
                {
                    return ProcessMgr.ParamResult.NOT_CONTAINS;
                }

                // Stays true for every case of the first switch and is cleared only by its
                // default. A parameter matched there therefore never reaches ParseUIObject, even
                // if it is also listed in one of its groups.
                bool handled = true;
                UI_PROPERTY property;
                switch (paramName)
                {
                    case RecordParams.SP_3DVISUAL_ACTIVIATE:
                        _visualActivated = System.Convert.ToBoolean(param);
                        break;
                    // Opens a preset transaction. Until SP_END_PRESET_TRANSACTION arrives, grouped
                    // UI parameters are only cached, and an overview change does not call
                    // HandleWorkingModule.
                    case RecordParams.SP_START_PRESET_TRANSACTION:
                        _presetTransaction = true;
                        break;
                    case RecordParams.SP_END_PRESET_TRANSACTION:
                        _presetTransaction = false;
                        break;
                    // New is set and committed with DoTransaction before Current is read, so the
                    // comparison sees the value just received.
                    case RecordParams.SP_3D_SCAN_MODE:
                        _3DScanMode.New = System.Convert.ToString(param);
                        _3DScanMode.DoTransaction();
                        // Because of short-circuit evaluation, UpdateFlow3DScanModeIf runs only
                        // when the mode is neither "V3D" nor "STIC". In this file
                        // _static3DVolumeAcquired is only ever set true here and never cleared.
                        if ((_3DScanMode.Current == "V3D" || _3DScanMode.Current == "STIC") ||
                            UpdateFlow3DScanModeIf())
                        {
                            _static3DVolumeAcquired = true;
                        }
                        break;
                    case RecordParams.SP_3DLIVECINE_ACTIVIATE:
                        _3DLiveCineActive = System.Convert.ToBoolean(param);

                        break;
                    case RecordParams.SP_ALSAREN41_FREEZE:
                        bool f = System.Convert.ToBoolean(param);
                        if (f)
                        {
                            PIA_Alsaren4D_UnFreeze();
                        }

                        else
                        {
                            PIA_Alsaren4D_Freeze();
                        }
                        break;
                    case RecordParams.SP_3D4D_LIVE_FREEZE_AFTER_FIRST_VOLUME:
                        _bFreeze4DAfterFirstVolume = System.Convert.ToBoolean(param);

                        break;
                    // The new state is stored even inside a preset transaction. Only the
                    // HandleWorkingModule reaction is skipped there, and ParamsChanged(true, true)
                    // runs whether or not the value changed.
                    case RecordParams.SP_OVERVIEW_STATE:
                        _3DOverview.New = System.Convert.ToInt32(param);
                        if (_3DOverview.Changed())
                        {
                            if (!_presetTransaction)
                                HandleWorkingModule();
                        }
                        result = ParamsChanged(true, true);
                        break;
                    case RecordParams.SP_ROI_USE_TESTACCEPTANCE:
                        _bAccepROI.Init((bool)param);
                        break;
                    case RecordParams.MF_3DCINE_FRAME_INDEX:
                        _volumeCurrIndex = System.Convert.ToInt32(param);
                        break;
                    case RecordParams.SP_HQ_LIGHT_ON:
                        _HQLightControlOn.Init(System.Convert.ToBoolean(param));
                        break;
                    case RecordParams.SCRIPT_3D4D_OFFLINE_CAMERA_STATUS:
                        // The direct cast requires param to be a double[]; any other type throws
                        // InvalidCastException. Arrays whose length is not exactly 4 are ignored
                        // without error.
                        double[] ParamsValue = (double[])param;
                        if (ParamsValue.Length == 4)
                        {
                            // With HQ light on, the same four values move the light instead of
                            // rotating the camera, and UpdateModuleUI then refreshes the module
                            // UI. The camera path makes no such refresh call.
                            if (_HQLightControlOn.Current)
                            {//HQ Light
                                PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderParam, UI_CTRL.eLightMove, ParamsValue, true);
                                UpdateModuleUI();
                            }
                            else
                            {
                                PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eCamera, UI_CTRL.eTrackBallRotate, ParamsValue, true);
                            }
                        }
                        break;
                    // The value of param is not read; receiving this name switches to follicle
                    // view. Common and follicle presets are updated before the render module is
                    // switched. _FollicleRaiseEventNeeded is set last so a follow-up event can be
                    // raised.
                    case RecordParams.SP_FOLLICLE_STATE:
                        _activeModule = UI_MODULE.eFollicleView;
                        UpdateCommonPresets(true);
                        UpdateFollicleModulePresets();
                        PIA_Alsaren3D_SetRenderModule(UI_MODULE.eFollicleView);
                        _FollicleRaiseEventNeeded = true;
                        break;
                    // Applies only when _probeMoveType is "Free3D.Linear" and ModeRecords[0] has
                    // SP_3DPROBE_MOVETYPE. The stored value is written to geometric X, Y is
                    // zeroed, and three flags request a forced geometry re-initialisation.
                    case RecordParams.SP_3DPROBE_MOVEDISTANCE:
                        object tmp;
                        if ((_probeMoveType == "Free3D.Linear") && 
                            ModeRecords[0].TryGetParameter(RecordParams.SP_3DPROBE_MOVETYPE, out tmp) == true)
                        {
                            // The stored value is multiplied by param taken as a percentage. For
                            // example, a stored 40 with param 25.0 gives 40 × 0.25 = 10. param
                            // must be a boxed double, or the unboxing cast throws.
                            double distance = Convert.ToDouble(tmp) *(((double)param /100));
                            InputProcessCaches[0].SetParameter(ParamCategoryEnum.Control, RecordParams.SP_AXIS_GEOMETRIC_X, distance);
                            InputProcessCaches[0].SetParameter(ParamCategoryEnum.Control, RecordParams.SP_AXIS_GEOMETRIC_Y, 0);
                            _graphTransformInitNeeded.SetCurrent(true);
                            _free3DGeoChangeFlag = true;
                            _ForceInit = true;
                        }
                        break;

                    // This is the sector counterpart of the linear case above and needs
                    // _probeMoveType "Free3D.Sector". tmp is fetched only as a presence check, and
                    // X receives the angle alone.
                    case RecordParams.SP_3DPROBE_MOVEANGLE:
                        if ((_probeMoveType == "Free3D.Sector")&&
                            ModeRecords[0].TryGetParameter(RecordParams.SP_3DPROBE_MOVETYPE, out tmp) == true)
                        {
                            // Converts degrees to radians, for example 90.0 / 180 × π ≈ 1.5708. As
                            // above, param must be a boxed double.
                            double angle = ((double)param / 180) * Math.PI;
                            InputProcessCaches[0].SetParameter(ParamCategoryEnum.Control, RecordParams.SP_AXIS_GEOMETRIC_X, angle);
                            InputProcessCaches[0].SetParameter(ParamCategoryEnum.Control, RecordParams.SP_AXIS_GEOMETRIC_Y, 0);
                            _graphTransformInitNeeded.SetCurrent(true);
                            _free3DGeoChangeFlag = true;
                            _ForceInit = true;
                        }
                        break;
                    // The previous _ignore4DCallbacks value is saved, so callbacks raised during
                    // the export are ignored. A nested call then restores the outer setting rather
                    // than forcing false.
                    case RecordParams.SP_QUERY_PREVIEW_IMAGE:
                        bool oldIgnore = _ignore4DCallbacks;
                        _ignore4DCallbacks = true;
                        try
                        {
                            // param must be a string[]. Its length is passed alongside it as the
                            // count for the export call.
                            string[] imageInfo = (string[])param;
                            PIA_Alsaren3D_Export(imageInfo, imageInfo.Length);
                        }
                        finally
                        {
                            // The finally block restores the flag even when the cast or the export
                            // throws.
                            _ignore4DCallbacks = oldIgnore;
                        }
                        break;
                    default:
                        handled = false;
                        break;
                }

                // Parameters consumed by the first switch return here, before any preset caching
                // or UI-property dispatch.
                if (handled) return result;

                // eNumOfProperties is used as the "no group" result. Such parameters skip caching
                // and go to SetDmrParamToEncWrap together with dmObj.
                property = ParseUIObject(paramName);
                if (property != UI_PROPERTY.eNumOfProperties)
                {
                    // During a preset transaction, the value is recorded under its property group
                    // and the method returns without touching the renderer. A repeated name
                    // overwrites the earlier value.
                    if (_presetTransaction)
                    {
                        _3DUIpresetCaches[(int)property][paramName] = param;
                        return result;
                    }
                    else
                    {
                        // Outside a transaction, the cache is refreshed only for names it already
                        // holds. This keeps a cached preset in step with later live edits without
                        // adding new entries.
                        if (_3DUIpresetCaches[(int)property].ContainsKey(paramName))
                            _3DUIpresetCaches[(int)property][paramName] = param;
                    }

                    // Every handler receives updateImage = true, so each change is rendered
                    // immediately. UI_PROPERTY values with no case here are silently ignored.
                    switch (property)
                    {
                        case UI_PROPERTY.eObject:
                            HandleObjectParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eCamera:
                            HandleCameraParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eRenderParam:
                            HandleRenderParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eFlowRenderParam:
                            HandleFlowRenderParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eROI:
                            HandleROIParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eRenderTexture:
                            HandleRenderTexture(paramName, param, true);
                            break;
                        case UI_PROPERTY.eTUIParam:
                            HandleTUIParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eNicheViewParam:
                            HandleNicheParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eMagicEraseParam:
                            HandleMagicEraserParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eOmniViewParam:
                            HandleOmniViewParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eFollicleViewParam:
                            HandleFollicleParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eVocalParam:
                            HandleVocalParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eEndoscopeParam:
                            HandleEndoscopeParam(paramName, param, true);
                            break;
                        case UI_PROPERTY.eLight:
                            HandleLightParam(paramName, param, true);
                            break;
                    }
                }
                else
                {
                    //numerical value types with too long switch paths to use switch statement be handled here                   
                    SetDmrParamToEncWrap(paramName, param, dmObj);
                }

            }
            return result;
        }

        /// <summary>
        /// Maps a record parameter to the UI_PROPERTY group whose handler owns it. Every name not
        /// listed falls to eNumOfProperties. Adding a parameter to a group here also requires a
        /// case in that group's Handle method, or the value is cached but not applied.
        /// </summary>
        private UI_PROPERTY ParseUIObject(RecordParams paramName)
        {
            switch (paramName)
            {
                #region eROI
                case RecordParams.SP_3DDISP_ROI_QUERY:
                case RecordParams.SP_3DDISP_ROI_ORIGIN_X:
                case RecordParams.SP_3DDISP_ROI_ORIGIN_Y:
                case RecordParams.SP_3DDISP_ROI_ORIGIN_Z:
                case RecordParams.SP_3DDISP_ROI_HALFSIZE_X:
                case RecordParams.SP_3DDISP_ROI_HALFSIZE_Y:
                case RecordParams.SP_3DDISP_ROI_HALFSIZE_Z:
                case RecordParams.SP_3DDISP_ROI_ROTATION_X:
                case RecordParams.SP_3DDISP_ROI_ROTATION_Y:
                case RecordParams.SP_3DDISP_ROI_ROTATION_Z:
                case RecordParams.SP_3DLIVECINE_AIMLINE_STATUS:
                case RecordParams.SP_ROI_USE_TESTACCEPTANCE:
                    return UI_PROPERTY.eROI;
                #endregion

                #region eObject
                // SP_3DVINNO_UPDATE_VOLUME_DATA_STATUS belongs to eObject, while
                // SP_3DVINNO_UPDATE_VOLUME_DATA belongs to eRenderParam below. These two similar
                // names are routed to different handlers.
                case RecordParams.SP_3DVINNO_ROTATE_X:
                case RecordParams.SP_3DVINNO_ROTATE_Y:
                case RecordParams.SP_3DVINNO_ROTATE_Z:
                case RecordParams.SP_3DVINNO_MOVE:
                case RecordParams.SP_3DVINNO_MOUSE_MOVE:
                case RecordParams.SP_3DVINNO_MOUSE_DELTA_MOVE:
                case RecordParams.SP_3DVINNO_MOUSE:
                case RecordParams.SP_3DVINNO_ZOOMTO:
                case RecordParams.SP_3D4D_RESET:
                case RecordParams.SP_REFERENCE_SLICE:
                case RecordParams.SP_3DVINNO_UPDATE_VOLUME_DATA_STATUS:
                    return UI_PROPERTY.eObject;
                #endregion

                #region eRenderParam
                // SP_SCAN_MODE, listed here, is a separate name from SP_3D_SCAN_MODE, which is
                // consumed earlier by SetDmrParamImpl.
                case RecordParams.SP_SCAN_MODE:
                case RecordParams.SP_STARTING_ANGLE_CENTER:
                case RecordParams.SP_STARTING_ANGLE_VIC_DELTA:
                case RecordParams.SP_TILT_INDEX:
                case RecordParams.SP_FLOW_3DVISUAL_ACTIVIATE:
                case RecordParams.SP_3DVOLUME_SCAN:
                case RecordParams.SP_3DSTIC_START_DIR:
                case RecordParams.SP_ALSAREN41_VOLUME_SIZE:
                case RecordParams.SP_5D_FORMAT_LIVE_CINE:
                case RecordParams.SP_5D3D_FRAME_NUM:
                case RecordParams.SP_3D_PROBE_AZIMUTHAL_ANGLE:
                case RecordParams.SP_3D_PROBE_ELE_ANGLE:
                case RecordParams.SP_3D_ANGLE_CHANGE_HT:
                case RecordParams.SP_3D_ANGLE_CHANGE_MT:
                case RecordParams.SP_3D_ANGLE_CHANGE_HA:
                case RecordParams.SCRIPT_3D4D_OFFLINE_DIR:
                case RecordParams.SCRIPT_3D4D_OFFLINE_DIR_A:
                case RecordParams.SCRIPT_3D4D_OFFLINE_DIR_B:
                case RecordParams.SP_MAIN_VIEW_STATUS:
                case RecordParams.SP_3DVINNO_UPDATE_VOLUME_DATA:
                    return UI_PROPERTY.eRenderParam;
                #endregion

                #region eRenderTexture
                case RecordParams.SP_3DVINNO_FLOW_COLORMAP:
                case RecordParams.SP_4DDISP_SLICE_COLORMAP:
                case RecordParams.SP_3DVINNO_COLORMAP:
                case RecordParams.SP_3DVINNO_SMOOTHLEVEL:
                case RecordParams.SP_3DRENDER_POSTGAIN:
                case RecordParams.SP_3DRENDER_BIAS_2D:
                case RecordParams.SP_3DRENDER_OFFSETX_2D:
                case RecordParams.SP_3DRENDER_OFFSETY_2D:
                case RecordParams.SP_3DRENDER_BIAS_3D:
                case RecordParams.SP_3DRENDER_OFFSETX_3D:
                case RecordParams.SP_3DRENDER_OFFSETY_3D:
                case RecordParams.SP_3DRENDER_BIAS_VCI:
                case RecordParams.SP_3DRENDER_OFFSETX_VCI:
                case RecordParams.SP_3DRENDER_OFFSETY_VCI:
                case RecordParams.SP_MPR_CINE:
                case RecordParams.SP_MPR_CINE_INTERVAL:
                case RecordParams.SP_3DVINNO_ENABLE_SMARTFACE:
                case RecordParams.SP_3DVINNO_BOXCOLOR_STATUS:
                case RecordParams.SP_3D_LIVECINE_ENABLE_3D2D:
                case RecordParams.SP_3D_LIVECINE_ENABLE_2D2D:
                    return UI_PROPERTY.eRenderTexture;
                #endregion

                #region eCamera
                case RecordParams.SP_3DVINNO_TEXTURE_FLIP:
                case RecordParams.SP_3DVINNO_VIEWDIR:
                case RecordParams.SP_3DVINNO_CAMERA_STATUS:
                    return UI_PROPERTY.eCamera;
                #endregion

				#region eMagicErase
				case RecordParams.SP_MAGICERASER_ICE_MODE:
				case RecordParams.SP_MAGICERASER_ICE_DEPLOY:
				case RecordParams.SP_MAGICERASER_ICE_VOLUMESELECT:
				case RecordParams.SP_MAGICERASER_ICE_VOLUMEERASE:
				case RecordParams.SP_MAGICERASER_ICE_SMOOTH_ERASE:
				case RecordParams.SP_MAGICERASER_ICE_VOLUMEEXPAND:
				case RecordParams.SP_MAGICERASER_ICE_SMOOTH_EXPAND:
				case RecordParams.SP_MAGICERASER_ICE_VOLUMEUNDO:
					return UI_PROPERTY.eMagicEraseParam;
				#endregion

				#region eNicheView
				case RecordParams.SP_NICHE_MODE:
				case RecordParams.SP_NICHE_ENABLE_FLAG:
				case RecordParams.SP_NICHE_POSITION_FLAG:
				case RecordParams.SP_NICHE_SNAP_PROGRESS:
					return UI_PROPERTY.eNicheViewParam;
				#endregion

				#region eOmniView
				case RecordParams.SP_OMNIVIEW_MODE:
				case RecordParams.SP_OMNIVIEW_SNAP_PROGRESS:
				case RecordParams.SP_OMNIVIEW_AP_ENABLE:
				case RecordParams.SP_OMNIVIEW_AP_POSITION_MODE:
				case RecordParams.SP_OMNIVIEW_AP_SNAP_PROGRESS:
				case RecordParams.SP_OMNIVIEW_COS_ENABLE:
				case RecordParams.SP_OMNIVIEW_COS_POSITION_MODE:
				case RecordParams.SP_OMNIVIEW_COS_SNAP_PROGRESS:
				case RecordParams.SP_OMNIVIEW_ROI_SHOW:
				case RecordParams.SP_OMNIVIEW_ROI_X:
				case RecordParams.SP_OMNIVIEW_ROI_Y:
				case RecordParams.SP_OMNIVIEW_ROI_Z:
				case RecordParams.SP_OMNIVIEW_ROI_OVERVIEW_SHOW:
				case RecordParams.SP_OMNIVIEW_ROI_OVERVIEW_X:
				case RecordParams.SP_OMNIVIEW_ROI_OVERVIEW_Y:
				case RecordParams.SP_OMNIVIEW_ROI_OVERVIEW_Z:
					return UI_PROPERTY.eOmniViewParam;
				#endregion

				#region eFollicleView State
				// This group also holds general names such as the JPEG compression level and the
				// save directory. They reach HandleFollicleParam regardless of the active module.
				case RecordParams.SP_COMMON_JPEG_COMPRESSLEVEL:
				case RecordParams.SP_046_MEASURE_RESULTS:
				case RecordParams.SP_046_MEASURE_DATA:
				case RecordParams.SP_046_CROSSPOINT_3DVOLUMEPOS:
				case RecordParams.SP_TUI_USE_NEW_PRESET:
				case RecordParams.MF3D_3DTHUMBNAIL_SAVE_FILENAME:
				case RecordParams.SP_3D4D_SAVE_DIR:
				case RecordParams.SP_3DTEXTURE_ROI_ON:
					return UI_PROPERTY.eFollicleViewParam;
				#endregion

				#region eVocalParam
				case RecordParams.SP_VOCAL_ASSISTANT_FLAGS:
				case RecordParams.SP_VOCAL_PEEK_UI_ROI_CENTER_X:
				case RecordParams.SP_VOCAL_PEEK_UI_ROI_CENTER_Y:
				case RecordParams.SP_VOCAL_PEEK_UI_ROI_CENTER_Z:
				case RecordParams.SP_VOCAL_PEEK_UI_ROI_SIZE_X:
				case RecordParams.SP_VOCAL_PEEK_UI_ROI_SIZE_Y:
				case RecordParams.SP_VOCAL_PEEK_UI_ROI_SIZE_Z:
				case RecordParams.SP_VOCAL_PEEK_UI_ROI_GAMMA:
				case RecordParams.SP_VOCAL_PEEK_UI_ROI_BIAS:
				case RecordParams.SP_VOCAL_PEEK_UI_REF_POINT_X:
				case RecordParams.SP_VOCAL_PEEK_UI_REF_POINT_Y:
				case RecordParams.SP_VOCAL_PEEK_UI_REF_POINT_Z:
				case RecordParams.SP_VOCAL_PEEK_UI_REF_DIST:
				case RecordParams.SP_VOCAL_PEEK_UI_CONFIDENSE:
				case RecordParams.SP_VOCAL_MEASUREMODE:
				case RecordParams.SP_VOCAL_MEASURE_VLA:
				case RecordParams.SP_VOCAL_MEASURE_VRA:
				case RecordParams.SP_VOCAL_MEASURE_EF:
				case RecordParams.SP_VOCAL_MEASURE_VL:
				case RecordParams.SP_VOCAL_MEASURE_VR:
				case RecordParams.SP_VOCAL_MEASURE_VC:
				case RecordParams.SP_VOCAL_MEASUREMENT_CENTERLINE:
				case RecordParams.SP_VOCAL_MEASUREMENT_CENTERPOINTS:
				case RecordParams.SP_VOCAL_FANVIEW_TANGENTLINES:
				case RecordParams.SP_VOCAL_MEASUREMENT_FANTANGENTLINES:
					return UI_PROPERTY.eVocalParam;
				#endregion eVocalParam

				#region eTui
				case RecordParams.SP_ALSAREN_ENABLE_TUI_FRAME:
				case RecordParams.SP_ALSAREN_TUI_SCALE:
				case RecordParams.SP_ALSAREN_TUI_TYPE:
				case RecordParams.SP_ALSAREN_TUI_OFFSET_Z:
				case RecordParams.SP_ALSAREN_TUI_OFFSET_X:
					return UI_PROPERTY.eTUIParam;
				#endregion

				#region eFlowRenderParam
				case RecordParams.SP_3DVOLUMERENDER_FLOW_VIEW_TYPE:
				case RecordParams.SP_3DVOLUMERENDER_FLOW_DIRECTION:
				case RecordParams.SP_3DVOLUMERENDER_FLOW_THRESHOLD_GAIN:
				case RecordParams.SP_3DVOLUMERENDER_FLOW_THRESHOLD_MIN:
				case RecordParams.SP_3DVOLUMERENDER_FLOW_THRESHOLD_MAX:
					return UI_PROPERTY.eFlowRenderParam;
				#endregion

				#region eEndoscope
				case RecordParams.SP_ENDOSCOPE_SURFACE_MODE:
				case RecordParams.SP_ENDOSCOPE_RATE:
				case RecordParams.SP_ENDOSCOPE_BIAS:
				case RecordParams.SP_ENDOSCOPE_MIN:
				case RecordParams.SP_ENDOSCOPE_MAX:
				case RecordParams.SP_ENDOSCOPE_RATE_3D:
				case RecordParams.SP_ENDOSCOPE_BIAS_3D:
				case RecordParams.SP_ENDOSCOPE_MIN_3D:
				case RecordParams.SP_ENDOSCOPE_MAX_3D:
				case RecordParams.SP_ENDOSCOPE_OPACITY_CONTROL:
				case RecordParams.SP_ENDOSCOPE_OPACITY_THRESHOLD:
				case RecordParams.SP_ENDOSCOPE_OPACITY_SCALE:
				case RecordParams.SP_ENDOSCOPE_OPACITY_POWER:
				case RecordParams.SP_ENDOSCOPE_OPACITY_CONTROL_3D:
				case RecordParams.SP_ENDOSCOPE_OPACITY_THRESHOLD_3D:
				case RecordParams.SP_ENDOSCOPE_OPACITY_SCALE_3D:
				case RecordParams.SP_ENDOSCOPE_OPACITY_POWER_3D:
				case RecordParams.SP_ENDOSCOPE_PLANE_X:
				case RecordParams.SP_ENDOSCOPE_PLANE_Y:
				case RecordParams.SP_ENDOSCOPE_PLANE_Z:
					return UI_PROPERTY.eEndoscopeParam;
				#endregion

				// Light parameters have no region block but follow the same rule: they map to
				// eLight and are handled by HandleLightParam.
				case RecordParams.SP_LIGHT_ENABLE:
				case RecordParams.SP_LIGHT_SAVE_LIGHT_LEVEL:
				case RecordParams.SP_LIGHT_LEVEL:
				case RecordParams.SP_LIGHT_RED:
				case RecordParams.SP_LIGHT_GREEN:
				case RecordParams.SP_LIGHT_BLUE:
					return UI_PROPERTY.eLight;
				// This default is the signal SetDmrParamImpl tests to choose the
				// SetDmrParamToEncWrap path.
				default:
                    return UI_PROPERTY.eNumOfProperties;
            }
        }

        //UI_PROPERTY.eCamera
        private bool HandleCameraParam(RecordParams paramName, object param, bool updateImage)
        {
            switch (paramName)
            {
                // Flip and view direction always target the eRender module. Camera status follows
                // _activeModule.
                case RecordParams.SP_3DVINNO_TEXTURE_FLIP:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender, UI_PROPERTY.eCamera, UI_CTRL.eImageFlip, param, updateImage);
                case RecordParams.SP_3DVINNO_VIEWDIR:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender, UI_PROPERTY.eCamera, UI_CTRL.eRenderViewDir, param, updateImage);
                case RecordParams.SP_3DVINNO_CAMERA_STATUS:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eCamera, UI_CTRL.eCameraStatus, param, updateImage);
                default:
                    break;
            }
            return false;
        }

        //UI_PROPERTY.eObject
        private bool HandleObjectParam(RecordParams paramName, object param, bool updateImage)
        {
            switch (paramName)
            {
                case RecordParams.SP_3DVINNO_ROTATE_X:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eROTATEX, param, updateImage);
                case RecordParams.SP_3DVINNO_ROTATE_Y:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eROTATEY, param, updateImage);
                case RecordParams.SP_3DVINNO_ROTATE_Z:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eROTATEZ, param, updateImage);
                case RecordParams.SP_3DVINNO_MOVE:
                    // In niche view, a move is sent as eMOVECenter. Every other module receives
                    // eMOVE with the same param.
                    if(_activeModule == UI_MODULE.eNicheView)
                        return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eMOVECenter, param, updateImage);
                    else
                        return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eMOVE, param, updateImage);
                case RecordParams.SP_3DVINNO_MOUSE_MOVE:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eMouseMove, param, updateImage);
                case RecordParams.SP_3DVINNO_MOUSE_DELTA_MOVE:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eMouseMoveDelta, param, updateImage);
                case RecordParams.SP_3DVINNO_MOUSE:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eMouse, param, updateImage);
                case RecordParams.SP_3DVINNO_ZOOMTO:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eZOOM, param, updateImage);
                case RecordParams.SP_3D4D_RESET:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eStatusReset, param, updateImage);
                case RecordParams.SP_REFERENCE_SLICE:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eRefSlicePos, param, updateImage);
                case RecordParams.SP_3DVINNO_UPDATE_VOLUME_DATA_STATUS:
                    return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, param, updateImage);
                default:
                    break;
            }
            return false;
        }
        
        //UI_PROPERTY.eRenderTexture
        private bool HandleRenderTexture(RecordParams paramName, object param, bool updateImage)
        {
            switch (paramName)
            {
                //固态化移植
                case RecordParams.SP_3DVINNO_SMOOTHLEVEL:
                    // The value is converted twice. The cached _smoothLevel and the value sent to
                    // the renderer therefore both come from the same Convert.ToInt32 result.
                    _smoothLevel = Convert.ToInt32(param);
                    PIA_Alsaren3D_UpdateVolumeDataSmoothLevel(Convert.ToInt32(param));
                    return true;
                case RecordParams.SP_3DVINNO_ENABLE_SMARTFACE:
                    // The renderer is called only when the value changes. A repeated identical
                    // value returns true without committing or re-sending.
                    _smartFaceEnable.New = Convert.ToBoolean(param);
                    if (_smartFaceEnable.Changed() == true)
                    {
                        _smartFaceEnable.DoTransaction();
                        PIA_Alsaren3D_EnableSmartFace(_smartFaceEnable.Current);
                    }
                    return true;
				//Visualize移植
				case RecordParams.SP_4DDISP_SLICE_COLORMAP:
					// param must be a string. The map is stored through Init before UpdateSliceMap
					// reads it, and updateImage decides whether a redraw follows.
					_tissueColorMap.Init((string)param);
					UpdateSliceMap(updateImage);
					return true;
				case RecordParams.SP_3DVINNO_COLORMAP:
					_4DColorMap.Init((string)param);
					UpdateRenderMap(updateImage);
					return true;
				// Both names feed the same flow color map. A box-color-status value is therefore
				// treated as a flow map string and overwrites _4DFlowColorMap.
				case RecordParams.SP_3DVINNO_FLOW_COLORMAP:	
				case RecordParams.SP_3DVINNO_BOXCOLOR_STATUS:
					_4DFlowColorMap.Init((string)param);
					UpdateFlowRenderMap(updateImage);
					return true;
				// The renderer's result is ignored here and true is returned, unlike the gamma
				// cases below.
				case RecordParams.SP_3D_LIVECINE_ENABLE_3D2D:
					PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eEnableNCD2D, param, updateImage);
					return true;
				case RecordParams.SP_3D_LIVECINE_ENABLE_2D2D:
					PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eEnableNCD3D, param, updateImage);
					return true;
				case RecordParams.SP_3DRENDER_BIAS_2D:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGamma2D_Bias, param, updateImage);
				case RecordParams.SP_3DRENDER_OFFSETX_2D:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGamma2D_OffsetX, param, updateImage);
				case RecordParams.SP_3DRENDER_OFFSETY_2D:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGamma2D_OffsetY, param, updateImage);
				case RecordParams.SP_3DRENDER_BIAS_3D:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGamma3D_Bias, param, updateImage);
				case RecordParams.SP_3DRENDER_OFFSETX_3D:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGamma3D_OffsetX, param, updateImage);
				case RecordParams.SP_3DRENDER_OFFSETY_3D:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGamma3D_OffsetY, param, updateImage);
				case RecordParams.SP_3DRENDER_BIAS_VCI:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGammaVCI_Bias, param, updateImage);
				case RecordParams.SP_3DRENDER_OFFSETX_VCI:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGammaVCI_OffsetX, param, updateImage);
				case RecordParams.SP_3DRENDER_OFFSETY_VCI:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGammaVCI_OffsetY, param, updateImage);
				// One post-gain value is sent to both the 3D and the 2D gamma controls. The method
				// returns only the 2D call's result, so a failure in the 3D call is not reported.
				case RecordParams.SP_3DRENDER_POSTGAIN:
					_postGain = Convert.ToDouble(param);// 0-255 (0.01)
					PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGamma3D_PostGain, param, updateImage);
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eGamma2D_PostGain, param, updateImage);
				case RecordParams.SP_MPR_CINE:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eMPRVCIEnable, param, updateImage);
				case RecordParams.SP_MPR_CINE_INTERVAL:
					return PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eRenderTexture, UI_CTRL.eMPRVCIthickness, param, updateImage);
			}
            // This is reached only for names outside the render-texture group. The switch has no
            // default case.
            return false;
        }
        #endregion
    }
}
