/*
 * Applies cached 3D UI presets to the render engine and implements the 3D display's lifecycle
 * overrides, plus STIC volume resorting. Each Update*ModulePresets method reads the send sequence
 * of one or more _3DUIpresetCaches entries, indexed by UI_PROPERTY, and routes every key/value
 * pair through Copy3DPresets, which dispatches to a per-property handler. Enable creates the
 * render engine, pushes this instance onto _3DStackLock and builds the LUT proxy; Dispose runs
 * Disable, pops the instance and destroys the engine once the stack is empty. Data-manager
 * callbacks take _mutex and call ParamsChanged, while freeze and release share the
 * _live3DRenderSetup lock. The STIC methods split one input frame into one frame per shot in the
 * input process caches.
 */
namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    using Alsaren.Core.Common;
    using System;
    using Alsaren.DataManager;
    using Alsaren.DataManager.API;
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Memory;
    using Alsaren.DataManager.Modes;
    using Alsaren.DataManager.Process;
    using Alsaren.DataManager.Render;
    using Alsaren.ProcessUnits.DisplayLib.SmoothFilter;
    using Alsaren.Infrastructure;
    using Alsaren.Infrastructure.Annotations;
    using GraphTransform = Alsaren.DataManager.GraphTransform;

    /// <summary>
    /// 3D Display - Presets Save/Load/Send and inherited part.
    /// </summary>
    internal partial class ThreeDDispImpl : Visualizer
    {
        /// <summary>
        /// Copy3D the parameters. 
        /// </summary>
        /// <returns>
        /// Success code
        /// </returns>
        private ProcessMgr.ParamResult Copy3DParams()
        {
            var code = ProcessMgr.ParamResult.Success;
            return code;
        }

        /// <summary>
        /// Updates the common presets.
        /// switchModule is true when UpdateCommonPresets is invoked due to a modules switch.
        /// switchModule is false when UpdateCommonPresets is invoked due to a preset switch.
        /// </summary>
        /// <param name="switchModule">if set to <c>true</c> [switch module].</param>
        /// <returns>
        /// Success code
        /// </returns>
        private ProcessMgr.ParamResult UpdateCommonPresets(bool switchModule = false)
        {
            var code = ProcessMgr.ParamResult.Success;

            // Every object-cache key except record parameter 61004 is applied without showing a
            // new image. That key is routed to the zoom control of the active module instead, and
            // it is dropped entirely when the call comes from a module switch, so a switch keeps
            // the current zoom.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eObject].GetSendSequence())
            {
                if (pre.Key != (RecordParams)61004)
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
                else
                {
                    if (!switchModule)
                    {
                        // The zoom target depends on the module: in the render module it is
                        // applied to the camera property, and in every other module to the object
                        // property.
                        if (_activeModule == UI_MODULE.eRender)
                        {
                            PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eCamera, UI_CTRL.eZOOM, pre.Value, false);
                        }
                        else
                        {
                            PIA_Alsaren3D_SetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eZOOM, pre.Value, false);
                        }
                    }
                }
            }

            // The render-parameter and volume-render caches are sent after the object cache, so
            // their values are applied on top of whatever the object entries set.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eRenderParam].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eVolumeRender].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            // The post gain is not kept in any preset cache. It is sent from the _postGain field
            // under record parameter 30266 after all cached entries, so it is the last value
            // UpdateCommonPresets applies.
            Copy3DPresets((RecordParams)30266, _postGain, false, false);

            // Always Success: the results of Copy3DPresets and PIA_Alsaren3D_SetParameter are not
            // inspected.
            return code;
        }

        /// <summary>
        /// Updates the render module presets.
        /// </summary>
        /// <returns>
        /// Success code
        /// </returns>
        private ProcessMgr.ParamResult UpdateRenderModulePresets()
        {
            var code = ProcessMgr.ParamResult.Success;

            // Camera entries are sent before light entries, and flow-render entries are sent last
            // and only when _isFlow3D is set.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eCamera].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eLight].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            // The flow-render cache is appended only for flow 3D data. The TUI, niche, OmniView,
            // follicle, vocal, endoscope and magic cut updates repeat this same step after their
            // own cache.
            if (_isFlow3D)
            {
                foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFlowRenderParam].GetSendSequence())
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
            }

            return code;
        }

        /// <summary>
        /// Updates the TUI module presets.
        /// </summary>
        /// <returns>
        /// Success code
        /// </returns>
        private ProcessMgr.ParamResult UpdateTUIModulePresets()
        {
            var code = ProcessMgr.ParamResult.Success;

            // Sends the TUI parameter cache. Apart from the flow-render entries for flow 3D data,
            // no camera, light or object entries are sent here, so those stay at whatever an
            // earlier update applied.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eTUIParam].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            if (_isFlow3D)
            {
                foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFlowRenderParam].GetSendSequence())
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
            }

            return code;
        }

        /// <summary>
        /// Updates the niche module presets.
        /// </summary>
        /// <returns>
        /// Success code
        /// </returns>
        private ProcessMgr.ParamResult UpdateNicheModulePresets()
        {
            var code = ProcessMgr.ParamResult.Success;

            // Sends only the niche view cache, followed by the flow-render entries when the data
            // is flow 3D.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eNicheViewParam].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            if (_isFlow3D)
            {
                foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFlowRenderParam].GetSendSequence())
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
            }

            return code;
        }

        /// <summary>
        /// Updates the magic cut module presets.
        /// </summary>
        /// <returns>Success code</returns>
        private ProcessMgr.ParamResult UpdateMagicCutModulePresets()
        {
            var code = ProcessMgr.ParamResult.Success;

            // Magic cut builds on the render module: camera, light and flow entries are applied
            // first. The returned code is the render module's result, because the loops below do
            // not change it.
            code = UpdateRenderModulePresets();
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eMagicEraseParam].GetSendSequence())
            {
                // Magic erase entries are the only ones in these module updates sent with
                // showNewImage set, so each of them may refresh the displayed image.
                Copy3DPresets(pre.Key, pre.Value, true, false);
            }

            if (_isFlow3D)
            {
                foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFlowRenderParam].GetSendSequence())
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
            }

            return code;
        }

        /// <summary>
        /// Updates the OmniView module presets.
        /// </summary>
        /// <returns>Success code</returns>
        private ProcessMgr.ParamResult UpdateOmniViewModulePresets()
        {
            var code = ProcessMgr.ParamResult.Success;

            // Sends the OmniView cache, then the flow-render cache for flow 3D data.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eOmniViewParam].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            if (_isFlow3D)
            {
                foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFlowRenderParam].GetSendSequence())
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
            }

            return code;
        }

        /// <summary>
        /// Updates the Follicle module presets.
        /// </summary>
        /// <returns>Success code</returns>
        private ProcessMgr.ParamResult UpdateFollicleModulePresets()
        {
            var code = ProcessMgr.ParamResult.Success;

            // Sends the follicle view cache, then the flow-render cache for flow 3D data.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFollicleViewParam].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            if (_isFlow3D)
            {
                foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFlowRenderParam].GetSendSequence())
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
            }

            return code;
        }

        /// <summary>
        /// Updates the Vocal module presets.
        /// </summary>
        /// <returns>Success code</returns>
        private ProcessMgr.ParamResult UpdateVocalModulePresets()
        {
            var code = ProcessMgr.ParamResult.Success;

            // Sends the vocal parameter cache, then the flow-render cache for flow 3D data.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eVocalParam].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            if (_isFlow3D)
            {
                foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFlowRenderParam].GetSendSequence())
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
            }

            return code;
        }

        /// <summary>
        /// Updates the Endoscope module presets.
        /// </summary>
        /// <returns>Success code</returns>
        private ProcessMgr.ParamResult UpdateEndoscopeModulePresets()
        {
            var code = ProcessMgr.ParamResult.Success;

            // Sends the endoscope parameter cache, then the flow-render cache for flow 3D data.
            foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eEndoscopeParam].GetSendSequence())
            {
                Copy3DPresets(pre.Key, pre.Value, false, false);
            }

            if (_isFlow3D)
            {
                foreach (var pre in _3DUIpresetCaches[(int)UI_PROPERTY.eFlowRenderParam].GetSendSequence())
                {
                    Copy3DPresets(pre.Key, pre.Value, false, false);
                }
            }

            return code;
        }

        /// <summary>
        /// Updates the _3DUIRestorePresets.
        /// </summary>
        /// <returns>Success code</returns>
        private ProcessMgr.ParamResult UpdateRestorePresets()
        {
            var code = ProcessMgr.ParamResult.Success;
            // code is overwritten on every pass, so the method returns the result of the last
            // restored entry, or Success when the restore cache is empty.
            foreach (var pre in _3DUIRestoreCaches.GetSendSequence())
            {
                code = Copy3DPresets(pre.Key, pre.Value, false, false);                
                var propType = ParseUIObject(pre.Key);
                // Restored ROI values are also written back into the ROI preset cache, so a later
                // send of that cache repeats the restored ROI rather than the older preset.
                // Restored values of any other property only reach the handlers.
                if (propType == UI_PROPERTY.eROI) _3DUIpresetCaches[(int)propType][pre.Key] = pre.Value;
            }

            return code;
        }

        /// <summary>
        /// Copy3D the presets.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="param">The parameter.</param>
        /// <param name="showNewImage">if set to <c>true</c> [show new image].</param>
        /// <param name="updateUI">if set to <c>true</c> [update UI].</param>
        /// <returns>Success code</returns>
        private ProcessMgr.ParamResult Copy3DPresets(RecordParams paramName, object param, bool showNewImage = true, bool updateUI = true)
        {
            var code = ProcessMgr.ParamResult.Success;
            // ParseUIObject maps the record parameter to the UI property whose handler receives
            // the value. A property with no case in the switch below falls through, and the value
            // is silently ignored.
            var propType = ParseUIObject(paramName);

            switch (propType)
            {
                case UI_PROPERTY.eObject:
                    HandleObjectParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eCamera:
                    HandleCameraParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eRenderParam:
                    HandleRenderParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eFlowRenderParam:
                    HandleFlowRenderParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eROI:
                    HandleROIParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eRenderTexture:
                    HandleRenderTexture(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eTUIParam:
                    HandleTUIParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eNicheViewParam:
                    HandleNicheParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eMagicEraseParam:
                    HandleMagicEraserParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eOmniViewParam:
                    HandleOmniViewParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eFollicleViewParam:
                    HandleFollicleParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eVocalParam:
                    HandleVocalParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eEndoscopeParam:
                    HandleEndoscopeParam(paramName, param, showNewImage);
                    break;
                case UI_PROPERTY.eLight:
                    HandleLightParam(paramName, param, showNewImage);
                    break;
            }

            // Success is returned regardless of what the handler did, so callers cannot detect a
            // value that was rejected or ignored.
            return code;
        }

        #region Protected Methods

        /// <summary>
        /// Copies the other parameters.
        /// </summary>
        /// <param name="checkParams">The check parameters.</param>
        /// <returns>copy parameter result</returns>
        protected override ProcessMgr.CopyParamResult CopyOtherParams(bool checkParams)
        {
            // Reports NoChanges unconditionally, so the base copy logic sees no extra parameters
            // here whatever checkParams is.
            return ProcessMgr.CopyParamResult.NoChanges;
        }

        /// <summary>
        /// Handle for the DataManager geometry parameter (61006) change.
        /// </summary>
        /// <param name="dmObject">Data model object</param>
        protected override void DMC_Geometry([NotNull] ObjectBase dmObject)
        {
            // All geometry-change state is set under _mutex so that other holders of _mutex see a
            // consistent set of flags. _ForceInit and the cleared volume count array mark the
            // current volume state as invalid.
            using (new MonitorWait(_mutex))
            {
                _FourDGeoChanged = true;
                _ForceInit = true;
                _volumeCountArray.Clear();
                _geometryCallback = true;
                // Resets the internal record parameter 61006 to false before ParamsChanged runs,
                // so the change is handled once per callback.
                _record.SetParameter(ParamCategoryEnum.Internal, (RecordParams)61006, false);
                ParamsChanged(true, true);
            }
        }

        /// <summary>
        /// Handle parameter change.
        /// </summary>
        /// <param name="dmObject">Data model object</param>
        protected override void DMC_ParameterChange([NotNull] ObjectBase dmObject)
        {
            using (new MonitorWait(_mutex))
            {
                // Only reacts when the changed object is the V2 mode record and that record is
                // visible. Changes to any other object, or to a hidden V2 record, are ignored
                // here.
                if (dmObject == ModeRecords[(int)DataManageMessageParams.V2ModeRecord] && Visible[(int)DataManageMessageParams.V2ModeRecord] == true)
                {
                    ParamsChanged(false, true);
                }
            }
        }

        /// <summary>
        /// Other events.
        /// </summary>
        /// <param name="message"> the message.</param>
        protected override void DMC_Other([NotNull] DataManageMessage message)
        {
            // The base class handles the message first; this override only adds freeze and release
            // handling.
            base.DMC_Other(message);

            switch (message.Description)
            {
                case UpdateIdEnum.Release:
                    // Freeze and release only act in the live acquisition state, and
                    // _live3DRenderPaused keeps them paired. A release while not paused, or a
                    // freeze while already paused, makes no native call, so duplicate messages do
                    // not call PIA_Alsaren4D_Freeze or PIA_Alsaren4D_UnFreeze twice.
                    lock (_live3DRenderSetup)
                    {
                        if (_AcquisitionState == ThreeDViewerState.ThreeD_State_Live)
                        {
                            if (_live3DRenderPaused)
                            {
                                _live3DRenderPaused = false;
                                PIA_Alsaren4D_UnFreeze();
                            }
                        }
                    }
                    break;
                case UpdateIdEnum.Freeze:
                    lock (_live3DRenderSetup)
                    {
                        if (_AcquisitionState == ThreeDViewerState.ThreeD_State_Live)
                        {
                            if (!_live3DRenderPaused)
                            {
                                _live3DRenderPaused = true;
                                PIA_Alsaren4D_Freeze();
                            }
                        }
                    }
                    break;
            }
        }

        #endregion Protected Methods

        #region Public Methods

        /// <summary>
        /// Disables this instance.
        /// </summary>
        public override void Disable()
        {
            // The engine and data-manager teardown runs only after a successful Enable. The local
            // cleanup below it runs on every call, including the one made from Dispose.
            if (_initialized)
            {
                if (RenderManager != null)
                {
                    RenderManager.ClearRenderRegion(this);
                    if (BitmapInfo != null)
                    {
                        RenderManager.ClearBitmapData(BitmapInfo);
                    }
                }
                _infoUpdatedNeeded = false;
                bExitThreeDDll();
                _live3DRenderPaused = false;
                // Copies the current V1 visibility into New, so that CopyParams below compares
                // against a visibility that has not changed.
                Visible[(int)DataManageMessageParams.V1ModeRecord].New = Visible[(int)DataManageMessageParams.V1ModeRecord].Current;
                bool changed;
                var cp = CopyParams(true, out changed);
                bool tableChanged = _imgLutProxy.ChangedTable(GraphTransform.CodeTableEnum.ThreeDRender);
                // State is written back to the data manager only when the parameter copy did not
                // fail and either the parameters or the 3D render code table changed. tableChanged
                // is passed on so the data manager learns whether the table needs refreshing.
                if (cp != ProcessMgr.CopyParamResult.Failed && (changed || tableChanged))
                {
                    SetStateToDataMgr(tableChanged, true, false);
                }
            }

            base.Disable();

            // Drops the references held in the first two slots of _frames.
            for (int i = 0; i < 2; i++)
            {
                _frames[i] = null;
            }

            // dispose all flowFrameCaches.
            long memoryCacheShouldBeReleasedSize = 0;
            // Each cached flow input frame is disposed, and its size is added to a running total.
            // The total is logged only when it is greater than zero, for example when two cached
            // frames of 4096 and 8192 bytes add up to 12288.
            foreach (var item in _flowInputFrameCache)
            {
                memoryCacheShouldBeReleasedSize += item.Value.Size;
                ((IDisposable)item.Value).Dispose();
            }

            if (memoryCacheShouldBeReleasedSize > 0)
            {
                Logger.ForceWriteLine("The flowInputFrameCache takes up memory:{0}", memoryCacheShouldBeReleasedSize);
            }

            // The cache is cleared only after every frame in it has been disposed, so no entry
            // outlives its disposal.
            _flowInputFrameCache.Clear();
            _allowFlow = true;
            _hasValidDataItems = false;
            _viewPortMain.Reset();
            _volumeCountArray.Clear();
            _geometryCallback = false;

            _viewPortMain.Reset();
            // After the viewport is reset, it is registered again as this visualizer's render
            // region, replacing the region cleared at the start of the method.
            if (RenderManager != null)
            {
                RenderManager.SetRenderRegion(this, _viewPortMain);
            }

            _BitmapSize.Width = 0;
            _BitmapSize.Height = 0;

            // Returns the rotation, translation, reference slice, ROI size and cine values to
            // their start-up defaults. Cine commands start at -1, the loop runs from -15 to 15 at
            // speed 4 with a rotation step of 2, and the render direction starts at 3.
            _3DRotateX.Init(0);
            _3DRotateY.Init(0);
            _3DRotateZ.Init(0);
            _3DMoveHorizontal.Init(0);
            _3DMoveVertical.Init(0);
            _3DMoveAxisHorizontal.Init(0);
            _3DMoveAxisVertical.Init(0);
            _ThreeDMoveCurveVertical.Init(0);
            _ThreeDMoveCurveHorizontal.Init(0);
            _3DRefSlice.Init(0);
            _mcutRefSlice.Init(0);
            _fvRefSlice.Init(0);
            _3DROISizeX.Init(0f);
            _3DROISizeY.Init(0f);
            _3DROISizeZ.Init(0f);
            _3DCineCmd.Init(-1);
            _3DRefSlicePosition.Init(0);
            _CurvedROICP.Init(new DVector3D());
            _STICCindCmd.Init(-1);
            _3DRenderDirection.Init(3);
            _3DRenderImagingMode.Init((int)UI_RENDER_IMAGING_TYPE.eRISurface);
            _3DCine.Init(false);
            _3DCineLoopMode.Init(0);
            _3DCineLoopStart.Init(-15);
            _3DCineLoopEnd.Init(15);
            _3DCineRotAngle.Init(0);
            _3DCineLoopSpeed.Init(4);
            _3DCineRotAxis.Init(0);
            _3DCineRotStep.Init(2);
            _3DInit.Init(false);
            _ignoreViewportChanges = false;
            _bLateDmgrImport = false;
            _ForceInit = false;
            // Color maps and scan mode are reset to the empty string. Enable later sets the color
            // maps to "NotInit", a value distinct from this one.
            _4DColorMap.Init("");
            _4DFlowColorMap.Init("");
            _3DRenderImagingMode.Init((int)UI_RENDER_IMAGING_TYPE.eRISurface);
            _3DScanMode.Init("");

            _STICResortedFrameData.Dispose();

            if (_imageAngleTable != null)
            {
                _imageAngleTable.Dispose();
                _imageAngleTable = null;
            }

            if (_shotsAngleTable != null)
            {
                _shotsAngleTable.Dispose();
                _shotsAngleTable = null;
            }

            // following statements should be protected under Sync3DDllAccess
            using (new MonitorWait(_Sync3DDllAccess))
            {
                _AcquisitionState = ThreeDViewerState.ThreeD_State_Undefined;
                _ignore4DCallbacks = false;
                _bDisplayImageOnViewport = true;
                _bUpdate3DFlowMap = false;

                if (_imgLutProxy != null)
                {
                    _imgLutProxy.Dispose();
                    _imgLutProxy = null;
                }
            }

            // The angle tables and the old color table are disposed and set to null, so each null
            // check here skips a table that was never created or was already released.
            if (_imageAngleTableCF != null)
            {
                _imageAngleTableCF.Dispose();
                _imageAngleTableCF = null;
            }

            if (_shotsAngleTableCF != null)
            {
                _shotsAngleTableCF.Dispose();
                _shotsAngleTableCF = null;
            }

            if (_oldColorTable != null)
            {
                _oldColorTable.Dispose();
                _oldColorTable = null;
            }
        }

        /// <summary>
        /// Frees all data.
        /// </summary>
        /// <param name="disposeMe">Query whether the instance shall be disposed</param>
        protected override void Dispose(bool disposeMe)
        {
            // The base class is disposed first, then this instance releases its bitmap info,
            // data-manager callbacks and render cache.
            base.Dispose(disposeMe);
            _renderBitmapInfo.Dispose();

            DeleteAllDataMgrCallbacks();
            DataModelBase.Release(ref _renderCache);
            // Disable runs as part of disposal, so the teardown in Disable also happens when the
            // display is disposed without being disabled first.
            Disable();

            // Every successful Enable pushes this instance onto _3DStackLock, and each disposal
            // pops one entry. The shared render engine is destroyed only when the last entry is
            // gone, so one instance's disposal leaves the engine in place for the others.
            _3DStackLock.pop(this);

            if (_3DStackLock.empty())
            {
                Logger.WriteLineInfo("Destroy Render Engine!");
                PIA_Alsaren3D_DestroyRenderEngine();
            }

            if (_follicleInfo != null)
            {
                _follicleInfo.Dispose();
                _follicleInfo = null;
            }
            _CTdFlowFilterAlgorithm.Dispose();
        }

        /// <summary>
        /// Base graphics reset.
        /// </summary>
        protected override void DoGraphicsReset()
        {
            // When viewport changes are being ignored, the existing bitmap is kept: it stays ready
            // and is flagged as changed so it is shown again. Otherwise the bitmap must be rebuilt
            // before it counts as ready.
            base.DoGraphicsReset();

            if (_ignoreViewportChanges)
            {
                _bitmapReady = true;
                _bitMapChanged = true;
            }
            else
            {
                _bitmapReady = false;
            }
        }

        /// <summary>
        /// Do the stic volume resort.
        /// </summary>
        /// <param name="inputFrame">The input frame.</param>
        /// <returns>RunResult</returns>
        private ProcessMgr.RunResult DoSticVolumeResort(Frame inputFrame)
        {
            ProcessMgr.RunResult code = ProcessMgr.RunResult.Success;
            // The shot layout (shot count, frames per shot, duration, rotation angles, grid
            // offsets and frame order) comes from the V1 mode record. The input frame only
            // supplies the raw image bytes.
            var modeRecord = ModeRecords[(int)DataManageMessageParams.V1ModeRecord];

            int imgCnt     = modeRecord.GetParameter<int>((RecordParams)61104);
            int framesPerShot = modeRecord.GetParameter<int>((RecordParams)61105);
            double duration = modeRecord.GetParameter<double>((RecordParams)61107);
            // In this method imageSize is X * Y times the sample size, and this value is used both
            // as the byte stride and as the copy length.
            int imageSize = inputFrame.GridSize.X * inputFrame.GridSize.Y * inputFrame.SampleSize;

            uint[] rotateAngle = modeRecord.GetParameter<uint[]>((RecordParams)61150);
            uint[] gridOffsets = modeRecord.GetParameter<uint[]>((RecordParams)61151);
            int[] frameOffsetIndex = modeRecord.GetParameter<int[]>((RecordParams)61109);

            IntPtr inputFrameMemPtr = inputFrame.FramePtr();
            bool reverse  = true;
            // gridOffsets must hold at least four values, read in the order left, top, right,
            // bottom, and the same offsets are used for every image.
            uint transLeft = gridOffsets[0];
            uint transTop = gridOffsets[1];
            uint transRight = gridOffsets[2];
            uint transBottom = gridOffsets[3];

            // Each shot becomes its own frame in input cache 0, with Z set to framesPerShot.
            // Timestamps are evenly spaced over duration / (imgCnt + 1). For example, a duration
            // of 10 and 4 shots give a step of 2, so the shots are stamped at 0, 2, 4 and 6.
            for (int shot = 0; shot < imgCnt; shot++)
            {
                var newGridSize = inputFrame.GridSize;
                newGridSize.Z = framesPerShot;
                var dataType = (SampleTypeEnum)((DataModelBase)modeRecord.RawInput).GetParameter<int>((RecordParams)30162);
                var frame = InputProcessCaches[0].CreateFrame(TimeStamp.Zero + duration / (imgCnt + 1) * shot, newGridSize, dataType);
                frame.EnableFrame(false);
                IntPtr frameMemPtr = frame.FramePtr();

                for (int frame_in_group = 0; frame_in_group < framesPerShot; frame_in_group++)
                {
                    // frameOffsetIndex and rotateAngle are flat arrays indexed by shot *
                    // framesPerShot + frame_in_group. With 3 frames per shot, shot 1 frame 2 reads
                    // entry 5, and that entry selects which source image is copied into slot 2 of
                    // the new frame.
                    IntPtr srcPtr = inputFrameMemPtr + imageSize * frameOffsetIndex[shot * framesPerShot + frame_in_group];
                    IntPtr dstPtr = frameMemPtr + imageSize * frame_in_group;
                    NativeMemory.CopyMemory(dstPtr, srcPtr, (uint)imageSize);
                    uint rotate = rotateAngle[shot * framesPerShot + frame_in_group];

                    // The copied image is transformed in place in the destination frame, using its
                    // rotation angle, reverse set to true, the grid offsets and a scale of 1 on
                    // both axes.
                    SticInterop.PIA_Stic_Composition(dstPtr, rotate, reverse, (uint)
                        newGridSize.X, (uint)newGridSize.Y,
                        transLeft, transTop, transRight, transBottom,
                        1, 1);
                }
            }

            // The method takes ownership of inputFrame and releases it once all shots are built,
            // so callers must not use the frame afterwards.
            DataModelBase.Release(ref inputFrame);
            return code;
        }

        /// <summary>
        /// Do the stic volume resort.
        /// </summary>
        /// <param name="inputFrame">The input frame.</param>
        /// <param name="flowSticInputFrame">The flow stic input frame.</param>
        /// <returns>RunResult</returns>
        private ProcessMgr.RunResult DoCFSticVolumeResort(Frame inputFrame, Frame flowSticInputFrame)
        {
            ProcessMgr.RunResult code = ProcessMgr.RunResult.Success;
            var modeRecord = ModeRecords[(int)DataManageMessageParams.V1ModeRecord];
            var flowModeRecord = ModeRecords[(int)DataManageMessageParams.V2ModeRecord];
            // Tissue frames go to input cache 0 and flow frames to input cache 1. Each set uses
            // the sample type of its own mode record's raw input.
            var dataType = (SampleTypeEnum)((DataModelBase)modeRecord.RawInput).GetParameter<int>((RecordParams)30162);
            var flowdataType = (SampleTypeEnum)((DataModelBase)flowModeRecord.RawInput).GetParameter<int>((RecordParams)30162);

            int imgCnt = modeRecord.GetParameter<int>((RecordParams)61104);
            int framesPerShot = modeRecord.GetParameter<int>((RecordParams)61105);
            double duration = modeRecord.GetParameter<double>((RecordParams)61107);

            int imageSize = inputFrame.GridSize.X * inputFrame.GridSize.Y * inputFrame.SampleSize;
            // The flow image size is computed from the flow frame's own grid and sample size,
            // because its dimensions can differ from those of the tissue frame.
            int flowSticImageSize = flowSticInputFrame.GridSize.X * flowSticInputFrame.GridSize.Y * flowSticInputFrame.SampleSize;

            uint[] rotateAngle = modeRecord.GetParameter<uint[]>((RecordParams)61150);
            uint[] gridOffsets = modeRecord.GetParameter<uint[]>((RecordParams)61151);
            int[] frameOffsetIndex = modeRecord.GetParameter<int[]>((RecordParams)61109);

            IntPtr inputFrameMemPtr = inputFrame.FramePtr();
            IntPtr flowSticInputFrameMemPtr = flowSticInputFrame.FramePtr();

            bool reverse = true;
            // The tissue images are composed with reverse set to true and the flow images with
            // reverse set to false. Both use the same rotation angle and grid offsets.
            bool flowReverse = false;

            uint transLeft = gridOffsets[0];
            uint transTop = gridOffsets[1];
            uint transRight = gridOffsets[2];
            uint transBottom = gridOffsets[3];

            float inputxsize;
            float inputysize;
            float flowInputxsize;
            float flowInputysize;
            float flowxscale;
            float flowyscale;

            for (int shot = 0; shot < imgCnt; shot++)
            {
                var newGridSize = inputFrame.GridSize;
                newGridSize.Z = framesPerShot;
                var frame = InputProcessCaches[0].CreateFrame(TimeStamp.Zero + duration / (imgCnt + 1) * shot, newGridSize, dataType);
                frame.EnableFrame(false);
                IntPtr frameMemPtr = frame.FramePtr();

                var flowNewGridSize = flowSticInputFrame.GridSize;
                flowNewGridSize.Z = framesPerShot;
                var flowFrame = InputProcessCaches[1].CreateFrame(TimeStamp.Zero + duration / (imgCnt + 1) * shot, flowNewGridSize, flowdataType);
                flowFrame.EnableFrame(false);
                IntPtr flowFrameMemPtr = flowFrame.FramePtr();

                // The grid sizes are stored as floats before dividing, so the scale is fractional.
                // A flow X of 128 against a tissue X of 256 gives 0.5, where integer division
                // would give 0.
                flowInputxsize = flowNewGridSize.X;
                flowInputysize = flowNewGridSize.Y;
                inputxsize = newGridSize.X;
                inputysize = newGridSize.Y;

                flowxscale = flowInputxsize / inputxsize;
                flowyscale = flowInputysize / inputysize;

                for (int frame_in_group = 0; frame_in_group < framesPerShot; frame_in_group++)
                {

                    var srcPtr      = inputFrameMemPtr            + imageSize        * frameOffsetIndex[shot * framesPerShot + frame_in_group];
                    var dstPtr      = frameMemPtr                 + imageSize        * frame_in_group;
                    // The flow source is addressed with the same frameOffsetIndex entry as the
                    // tissue source, so the tissue and flow images in each slot come from the same
                    // acquired frame.
                    var flowSrcPtr  = flowSticInputFrameMemPtr    + flowSticImageSize* frameOffsetIndex[shot * framesPerShot + frame_in_group];
                    var flowDstPtr  = flowFrameMemPtr             + flowSticImageSize* frame_in_group;
                    NativeMemory.CopyMemory(dstPtr, srcPtr, (uint)imageSize);

                    uint rotate = rotateAngle[shot * framesPerShot + frame_in_group];

                    SticInterop.PIA_Stic_Composition(dstPtr, rotate, reverse, (uint)newGridSize.X, (uint)newGridSize.Y, transLeft, transTop, transRight, transBottom,1,1);

                    NativeMemory.CopyMemory(flowDstPtr, flowSrcPtr, (uint)flowSticImageSize);

                    // The flow images are composed with the flow/tissue scale, so the tissue-sized
                    // grid offsets can be applied to the flow grid.
                    SticInterop.PIA_Stic_Composition(flowDstPtr, rotate, flowReverse, (uint)flowNewGridSize.X, (uint)flowNewGridSize.Y, transLeft, transTop, transRight, transBottom, flowxscale, flowyscale);
                }
            }

            // Both input frames are owned by this method and released after resorting.
            DataModelBase.Release(ref inputFrame);
            DataModelBase.Release(ref flowSticInputFrame);
            return code;
        }

        /// <summary>
        /// Enables this instance.
        /// </summary>
        /// <returns>boolean value.</returns>
        public override bool Enable()
        {
            // Live mode is the default. Record parameter 30205 overrides it only when it holds a
            // value.
            _bIsLive = true;
            bool? _setByTestSystem = _record.GetParameter<bool?>((RecordParams)30205);
            if (_setByTestSystem.HasValue)
            {
                _bIsLive = _setByTestSystem.Value;
            }
            // Any previous 3D session is exited before a render engine is created. If creation
            // fails, Enable returns false without pushing onto _3DStackLock, so Dispose's pop has
            // no matching push for that instance.
            PIA_Alsaren3D_Exit();

            if (!PIA_Alsaren3D_CreateRenderEngine())
            {
                return false;
            }
            else
            {
                // The push is balanced by the pop in Dispose and keeps the shared engine alive
                // while this instance exists.
                _3DStackLock.push(this);
                InitializeBasic();
                ReadResources();
                _useBitmap = true;
                InitializeCheckInput(2);

                GetStateFromDataMgr();
                // State is read from the data manager first, and _bLateDmgrImport is then set.
                // Disable clears this flag again.
                _bLateDmgrImport = true;

                // When flow is not allowed, the V2 (flow) record is made invisible before the LUT
                // proxy is set up.
                if (!_allowFlow)
                {
                    Visible[(int)DataManageMessageParams.V2ModeRecord].New = false;
                }

                // The LUT proxy is created only if none exists. Disable disposes it and sets it to
                // null, so each Enable after a Disable builds a new proxy.
                if (_imgLutProxy == null)
                {
                    _imgLutProxy = new ImagelutProxyImpl(ImagePPres);
                }

                _imgLutProxy.SetRecord(_record);
                _imgLutProxy.SetModeRecord(ModeRecords[(int)DataManageMessageParams.V1ModeRecord]);
                // The data type passed to the LUT proxy depends on whether a V2 mode record
                // exists. Only in that case does the proxy also receive the flow mode record.
                if (ModeRecords[(int)DataManageMessageParams.V2ModeRecord] == null)
                {
                    _imgLutProxy.SetDataTypes((GraphTransform.CDE_DataType)1025);
                }
                else
                {
                    _imgLutProxy.SetDataTypes((GraphTransform.CDE_DataType)1039);
                    _imgLutProxy.SetFlowModeRecord(ModeRecords[(int)DataManageMessageParams.V2ModeRecord]);
                }
                _imgLutProxy.SetProcessCacheOut(_renderCache);
                _imgLutProxy.Initialize((GraphTransform.CDE_DataType)255);

                _probeMoveType = ModeRecords[(int)DataManageMessageParams.V1ModeRecord].GetParameter<string>((RecordParams)61152, _probeMoveType);
                // _initialized is set only at this point, after the engine and proxy are ready.
                // Disable and EndBatchParam check it before doing engine work.
                _initialized = true;
                _presetTransaction = false;

                _volumeCountArray.Clear();
                _static3DVolumeAcquired = false;
                _pre3DTransition = false;
                _infoUpdatedNeeded = true;
                // The color maps start as "NotInit", a value distinct from the empty string that
                // Disable leaves in them.
                _tissueColorMap.Init("NotInit");
                _4DColorMap.Init("NotInit");
                _4DFlowColorMap.Init("NotInit");
                // ParamsChanged runs before and after CopyParams, so changes are flagged both for
                // the state read in above and for whatever the copy itself changes.
                ParamsChanged(true, true);
                bool changed;
                CopyParams(false, out changed);
                ParamsChanged(true, true);
                return true;
            }
        }

        /// <summary>
        /// Handle EndBatchParam() calls.
        /// </summary>
        /// <returns>TransactionResult</returns>
        public override ProcessMgr.TransactionResult EndBatchParam()
        {
            // The base batch end always runs first, even when this display is not initialized.
            ProcessMgr.TransactionResult result = base.EndBatchParam();
            if (!_initialized)
                return ProcessMgr.TransactionResult.Deinitialized;

            // The result is treated as a bit set: any result with the Failed bit set is reduced to
            // plain Failed, and any other result is passed through unchanged.
            if (((int)result & (int)ProcessMgr.TransactionResult.Failed) > 0)
                return ProcessMgr.TransactionResult.Failed;

            return result;
        }
        #endregion Public Methods
    }
}
