/*
 * Runs one display tick for the 3D viewer and answers parameter queries about it. Execute locks
 * the mutex, fetches up to two input frames (slot 0 tissue, slot 1 flow) through GetFrames, and
 * tracks geometry and new frames in shared fields such as _frames, _hasValidDataItems and
 * _graphTransformInitNeeded. It then initialises the native 3D engine when needed and pushes
 * volume data into it along a branch chosen by _3DScanMode. Every path of Execute returns null, so
 * its effect is the state it leaves in the engine and these fields. GetDmrParamImpl answers fixed
 * queries from cached fields and engine-dependent ones only once _3DInit is set, and
 * GetStateFromDataMgr restores sub-states and patch-based flags from the records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Alsaren.Collections;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Render.Base;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter;
using Alsaren.Models.Base.Probe;
using RecordParams = Alsaren.DataManager.Infrastructure.RecordParams;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl : Visualizer
    {
        #region execute

        /// <summary>
        /// The steps run in a fixed order: freeze check, frame fetch, geometry check, parameter
        /// copy, storing frames, engine init, redraw and bitmap handling, and last the per-mode
        /// volume upload. Later steps read the flags earlier steps set, so reordering them changes
        /// which frames count as new.
        /// </summary>
        public override Frame Execute(TimeStamp dmTimeStamp)
        {
            var updateOutput = false;
            using (var monitor = new MonitorWait(_mutex))
            {
                using var sw = SmallProfile.Exec("run 3D");
                // Only when freeze-after-first-volume is on and a volume has been sent: the send
                // flag is cleared and VFreeze is raised once, and the tick ends before any frame
                // is fetched. The next tick then runs normally unless the flag is set again.
                if (_bFreeze4DAfterFirstVolume && _freeze4DAfterVolumeSend)
                {
                    _freeze4DAfterVolumeSend = false;
                    _record.Raise(UpdateIdEnum.VFreeze, true);
                    monitor.Release();
                    return null;
                }
                using var p2 = SmallProfile.Exec("Get frame");
                // get frames for SrcMode
                var frameHandle = new Frame[_frames.Length];
                // False means a visible record's cache had no frame at this time. A slot left
                // unfetched after that failure stays null in this freshly allocated array.
                var frameSucceed = GetFrames(dmTimeStamp, frameHandle);

                // handle viewport, // 更新geometry
                if (_dataMgrTimeStamp == TimeStamp.ErrorTime)
                {
                    // On the first tick _dataMgrTimeStamp is still ErrorTime, so the time is taken
                    // as the baseline and a geometry callback is forced. On later ticks only a
                    // changed timestamp triggers the geometry query, and that also forces an
                    // output update.
                    _dataMgrTimeStamp = dmTimeStamp;
                    _geometryCallback = true;
                    for (var i = 0; i < frameHandle.Length; i++)
                    {
                        if (frameHandle[i] != null)
                        {
                            // Records the time of each fetched frame as its slot's initial time.
                            // Slots whose fetch returned null keep their old value.
                            LastInitTime[i] = frameHandle[i].FrameTime;
                        }
                    }
                }
                else if (dmTimeStamp != _dataMgrTimeStamp)
                {
                    QueryGeometryChanges(dmTimeStamp, frameHandle);
                    updateOutput = true;
                }

                if (_geometryCallback)
                {
                    // Handling the callback invalidates the data items, so the frame loop below
                    // discards stored frames and every fetched frame counts as new. It also
                    // schedules a graph transform init for this same tick.
                    _geometryCallback = false;
                    _hasValidDataItems = false;
                    using var p3 = SmallProfile.Exec("parameter check");
                    ParamsChanged(false, false);
                    _graphTransformInitNeeded.SetCurrent(true);
                }

                // 只在初始化 geometry 時拿一次 param
                var res=CopyParams(!_hasValidDataItems, out _);
                // 儲存frames, 檢查frame是否是新的
                bool isNewFrame = false;
                // When data items are invalid, each slot is cleared before it is compared. The
                // loop stops at the first null handle, so later slots keep their old frame.
                // Example: if slot 0 holds the same frame object as last tick and slot 1 gets a
                // different one, only slot 1 is replaced and isNewFrame becomes true.
                for (var i = 0; i < _frames.Length; i++)
                {
                    if (!_hasValidDataItems)
                    {
                        _frames[i] = null;
                    }
                    if (frameHandle[i] == null)
                    {
                        //assert _frame[1] exist when _frame[0] exist.
                        break;
                    }
                    if (frameHandle[i] != _frames[i])
                    {
                        _frames[i] = frameHandle[i];
                        isNewFrame = true;
                    }
                }

                // RT3D keeps going without frames unless its 4D geometry has changed, so the
                // renderer can still be driven; in live mode every other mode stops here when a
                // frame fetch failed, and out of live mode the screen is cleared below.
                if (_runMode == RunModeEnum.Live && (_3DScanMode.Current != "RT3D" || _FourDGeoChanged) && !frameSucceed)
                {
                    return null;
                }

                // handle parameter
                if ((frameSucceed && isNewFrame) || _3DScanMode.Current == "RT3D")
                {
                    // Viewport rectangles are recomputed only while a redraw-all is pending and
                    // either a new frame arrived or the mode is RT3D. The pending flag is consumed
                    // further down, so this runs at most once per request unless frames keep
                    // failing.
                    if (_redrawAll.Current)
                    {
                        using var p4 = SmallProfile.Exec("do transaction");
                        UpdateViewportRects();
                    }
                }

                if (_graphTransformInitNeeded == true)
                {
                    using var p5 = SmallProfile.Exec("Init 3D");
                    // The engine is reinitialised only in live mode or after a free-3D geometry
                    // change. Both flags are cleared either way, so a pending init outside live
                    // mode without that change is dropped instead of retried.
                    if (_runMode == RunModeEnum.Live || _free3DGeoChangeFlag)
                        _3DInit.Init(bInitThreeDDll(_AcquisitionState, _ForceInit));
                    _graphTransformInitNeeded.Init(false);
                    _free3DGeoChangeFlag = false;
                }

                if ((_3DScanMode.Current != "RT3D" || _FourDGeoChanged) && !frameSucceed)
                {
                    if (_runMode == RunModeEnum.Live)
                    {
                        monitor.Release();
                        var ret = res == ProcessMgr.CopyParamResult.NoNewValue ? ProcessMgr.UpdateResultEnum.Succeed : (ProcessMgr.UpdateResultEnum)res;
                        return null;
                    }

                    // Outside live mode a failed fetch does not stop the tick. It forces an output
                    // update that clears the screen, and it invalidates the data items so the next
                    // successful fetch reloads both slots.
                    updateOutput = true; // clear screen.
                    _hasValidDataItems = false;
                }
                else
                {
                    // A new frame, or data items becoming valid again, each force the output to
                    // update. The second case also marks the items valid, so stored frames are
                    // kept from the next tick on.
                    if (isNewFrame)
                    {
                        updateOutput = true;
                    }
                    if (!_hasValidDataItems) // data items 無效時，清掉畫面。
                    {
                        updateOutput = true;
                        _hasValidDataItems = true;
                    }
                }

                using var p6 = SmallProfile.Exec("Update Vol");
                // 畫 3D part
                if (_redrawAll.Current)
                {
                    // Consuming redraw-all here pairs with the viewport update above and forces a
                    // full draw this tick.
                    _redrawAll.SetCurrent(false);
                    updateOutput = true;    // force draw. RedrawAll 表示要重繪所有畫面
                }

                // The mutex is given up here. The bitmap handling and every native volume call
                // below run after this Release.
                monitor.Release();
                if (updateOutput)
                {
                        if (!_bitmapReady)
                        {
                            // Only the first update after the bitmap stops being ready sets it
                            // ready and marks it changed. The changed flag is later passed as the
                            // force argument of the live RT3D init. The image is pushed to the
                            // viewport only when the viewer state is defined and viewport display
                            // is enabled.
                            _bitmapReady = true;
                            _bitMapChanged = true;
                            if (_AcquisitionState != ThreeDViewerState.ThreeD_State_Undefined && _bDisplayImageOnViewport)
                                vImageToDisplay();
                        }

                    
                }
                // In every mode except CFISTIC and PDISTIC, a flow frame in slot 1 is converted
                // with record 1's settings, the flow filter, the LUT proxy and the input cache. It
                // is then smoothed in place, with the last flag false only for power flow, and the
                // result replaces slot 1.
                if (_3DScanMode.Current!="CFISTIC" && _3DScanMode.Current != "PDISTIC" && _frames[1] is {SampleType:SampleType.eFlow })
                {
                    var sw1=SmallProfile.Exec("Convert flow 3D");
                    var newFrame = Utils.ConvertFlow3DFrame(_frames[1], ModeRecords[1], _CTdFlowFilterAlgorithm, _imgLutProxy, _flowInputFrameCache
                        , _dumpIndex
                        , ref _oldColorTable, _debugFlow3D);
                    PIA_Alsaren3D_Smooth3D(newFrame.FramePtr(), newFrame.GridSize.X,
                        newFrame.GridSize.Y, newFrame.GridSize.Z, 1, _flowType.Current != StreamType.ePower);
                    if (newFrame != null)
                    {
                        _frames[1] = newFrame;
                    }
                    _ = sw1.ToString();
                }
                // For V3D the || short-circuits, so UpdateFlow3DScanModeIf is not called and
                // _isFlow3D and _flowType.New keep their previous values. For other modes that
                // call sets them both, and the STIC-flow modes are then sent to their own branch
                // below.
                if (_3DScanMode.Current == "V3D" || (UpdateFlow3DScanModeIf() && _3DScanMode.Current != "CFISTIC" && _3DScanMode.Current != "PDISTIC"))
                {
                    if (_static3DVolumeAcquired)
                    {
                        // After a static volume is acquired, the flow type is committed and the
                        // engine is reinitialised. Review uses the volume-cine state and live uses
                        // the static state.
                        _flowType.DoTransaction();

                        if (!_bIsLive)
                        {
                            _3DInit.Init(bInitThreeDDll(ThreeDDispImpl.ThreeDViewerState.ThreeD_State_VolumeCine, false));

                        }
                        else
                        {
                            _3DInit.Init(bInitThreeDDll(ThreeDDispImpl.ThreeDViewerState.ThreeD_State_Static, false));
                        }
                    }
                    else
                    {
                        // Without an acquired volume, slot 1 is re-uploaded only when the flow
                        // type changed, not when a new frame arrives. The upload uses the
                        // committed flow type as its stream type.
                        var isChanged = _flowType.Changed();
                        if (isChanged)
                        {
                            _flowType.DoTransaction();
                            var frame = _frames[1];
                            var (dimX, dimY, dimZ) = frame.GridSize;

                            if (_3DInit.Current) PIA_Alsaren3D_UpdateVolumeData(frame.FramePtr(), dimX, dimY, dimZ, _smoothLevel, _flowType.Current);
                        }
                    }

                }
                else if (_3DScanMode.Current == "STIC")
                {
                    // Plain STIC uses only the tissue frame in slot 0.
                    var frame = _frames[0];
                    if (_static3DVolumeAcquired)
                    {
                        if (_bIsLive)
                        {
                            // In live mode the acquired frame is resorted and then removed from
                            // its own frame buffer. Both slots are cleared afterwards, so the next
                            // fetched frames compare as new.
                            var frame1 = _frames[0];
                            if (frame1 != null)
                            {
                                DoSticVolumeResort(frame1);
                                frame1.FrameBuffer.RemoveFrame(frame1);
                            }
                        }
                        _3DInit.Init(bInitThreeDDll(ThreeDDispImpl.ThreeDViewerState.ThreeD_State_Stic, false));
                        _frames[0] = null;
                        _frames[1] = null;
                    }
                    else if (isNewFrame)
                    {
                        // Each new frame is uploaded with the default stream type, and only while
                        // the engine is initialised.
                        var (dimX, dimY, dimZ) = frame.GridSize;
                        if (_3DInit.Current) PIA_Alsaren3D_UpdateVolumeData(frame.FramePtr(), dimX, dimY, dimZ, _smoothLevel);
                    }
                }
                else if (_3DScanMode.Current == "CFISTIC" || _3DScanMode.Current == "PDISTIC")
                {
                    // Same sequence as STIC but for a tissue and flow pair. The live resort and
                    // removal happen only when both slots hold frames.
                    if (_static3DVolumeAcquired)
                    {
                        _ = _flowType.DoTransaction();
                        if (_bIsLive)
                        {
                            var frame0 = _frames[0];
                            var frame1 = _frames[1];
                            if (frame0 != null && frame1 != null)
                            {
                                DoCFSticVolumeResort(frame0, frame1);
                                frame0.FrameBuffer.RemoveFrame(frame0);
                                frame1.FrameBuffer.RemoveFrame(frame1);
                            }
                        }
                        _3DInit.Init(bInitThreeDDll(ThreeDDispImpl.ThreeDViewerState.ThreeD_State_Stic, false));
                        _frames[0] = null;
                        _frames[1] = null;
                    }
                    else if (isNewFrame)
                    {
                        // Only PDISTIC converts and smooths the flow frame here, and only on a new
                        // frame because the general conversion above excludes both colour-STIC
                        // modes. CFISTIC passes slot 1 to the engine unconverted.
                        if (_3DScanMode.Current =="PDISTIC" && _frames[1] is { SampleType: SampleType.eFlow })
                        {
                            var newFrame = Utils.ConvertFlow3DFrame(_frames[1], ModeRecords[1], _CTdFlowFilterAlgorithm, _imgLutProxy, _flowInputFrameCache
                                    , _dumpIndex
                                    , ref _oldColorTable , _debugFlow3D);
                            PIA_Alsaren3D_Smooth3D(newFrame.FramePtr(), newFrame.GridSize.X,
                                newFrame.GridSize.Y, newFrame.GridSize.Z, 1, _flowType.Current != StreamType.ePower);
                            if (newFrame != null)
                            {
                                _frames[1] = newFrame;
                            }

                        }
                        var frame = _frames[0];
                        var frame1 = _frames[1];
                        var (dimX, dimY, dimZ) = frame.GridSize;
                        var (dimX1, dimY1, dimZ1) = frame1.GridSize;
                        if (_3DInit.Current)
                        {
                            // Tissue goes up with the default stream type and flow with the
                            // current _flowType, both using the same smoothing level.
                            PIA_Alsaren3D_UpdateVolumeData(frame.FramePtr(), dimX, dimY, dimZ, _smoothLevel);
                            PIA_Alsaren3D_UpdateVolumeData(frame1.FramePtr(), dimX1, dimY1, dimZ1, _smoothLevel, _flowType.Current);
                        }
                        using var p5 = SmallProfile.Exec("2 volume restruct");
                    }
                }
                else if (_3DScanMode.Current == "RT3D")
                {
                    // The direction is read from the render record at slot 0's frame time when a
                    // frame is stored, otherwise at the last data-manager time, with 1 as the
                    // default argument.
                    int volumeDirection = 1;
                    TimeStamp dataMgrTime = _dataMgrTimeStamp;
                    if (_frames[0] != null)
                    {
                        dataMgrTime = _frames[0].FrameTime;
                    }
                    volumeDirection = _renderRecord.GetParameter<int>(RecordParams.VolumeDirection, volumeDirection, dataMgrTime);
                    // A record value of 2 maps to 1 and every other value maps to 0. Example: if
                    // the call yields the default 1, the engine receives 0.
                    volumeDirection = volumeDirection == 2 ? 1 : 0; //Head to toe: 0 , toe to head: 1; 3D視角顛倒.
                    if (isNewFrame) Logger.ForceWriteLine("RT3D volumeDirection {0} ", volumeDirection);
                    if (_runMode == RunModeEnum.Live)
                    {   // 在採收狀態時，並不會有track buffer
                        // In live mode the engine is reinitialised in the live state on every RT3D
                        // tick, forced when the bitmap has just changed.
                        _3DInit.Init(bInitThreeDDll(ThreeDDispImpl.ThreeDViewerState.ThreeD_State_Live, _bitMapChanged));
                        if (isNewFrame)
                        {
                            // Frame times are appended only when they are not earlier than the
                            // last entry. Example: with last entry 7, a frame at 7 is appended
                            // again, while a frame at 5 is skipped.
                            if (_volumeCountArray.Count > 0)
                            {
                                if (_frames[0].FrameTime >= _volumeCountArray.Last())
                                {
                                    _volumeCountArray.Add(_frames[0].FrameTime);
                                }
                            }
                            else
                            {
                                _volumeCountArray.Add(_frames[0].FrameTime);
                            }
                            var (dimX, dimY, dimZ) = _frames[0].GridSize;
                            if (_3DInit.Current) PIA_Alsaren3D_UpdateVolumeData(_frames[0].FramePtr(), dimX, dimY, dimZ, _smoothLevel, StreamType.eTissue, volumeDirection);
                        }
                    }
                    else if ((_runMode == RunModeEnum.Review || _runMode == RunModeEnum.Offline) && _bIsLive)
                    {
                        // The time list is filled once from every frame in cache 0, using an
                        // interval from -1e21 up to LastTime. If the cache returns nothing, the
                        // miss is logged and the list stays empty, so the fill is retried on the
                        // next tick.
                        if (_volumeCountArray.Count == 0)
                        {
                            var renderFrames = InputProcessCaches[0].GetFrames(new TimeInterval(-1e21, TimeStamp.LastTime));
                            if (renderFrames == null || renderFrames.Length == 0)
                            {
                                Logger.WriteLineInfo("{0}, Cannot get the frame", logSpec);
                            }
                            else
                            {
                                for (var i = 0; i < renderFrames.Length; i++)
                                {
                                    _volumeCountArray.Add(renderFrames[i].FrameTime);
                                }
                            }
                        }

                        if (isNewFrame)
                        {
                            var (dimX, dimY, dimZ) = _frames[0].GridSize;
                            if (_3DInit.Current) PIA_Alsaren3D_UpdateVolumeData(_frames[0].FramePtr(), dimX, dimY, dimZ, _smoothLevel, StreamType.eTissue, volumeDirection);
                        }
                    }
                    else if ((_runMode == RunModeEnum.Offline || _runMode == RunModeEnum.Review) && !_bIsLive)
                    {
                        // In review or offline mode without the live flag, the engine is put in
                        // the cine-loop state on every tick before the same one-time time-list
                        // fill.
                        _3DInit.Init(bInitThreeDDll(ThreeDDispImpl.ThreeDViewerState.ThreeD_State_CineLoop, false));
                        if (_volumeCountArray.Count == 0)
                        {
                            var renderFrames = InputProcessCaches[0].GetFrames(new TimeInterval(-1e21, TimeStamp.LastTime));
                            if (renderFrames == null || renderFrames.Length == 0)
                            {
                                Logger.WriteLineInfo("{0}, Cannot get the frame", logSpec);
                            }
                            else
                            {
                                for (var i = 0; i < renderFrames.Length; i++)
                                {
                                    _volumeCountArray.Add(renderFrames[i].FrameTime);
                                }
                            }
                        }

                        if (isNewFrame)
                        {
                            var (dimX, dimY, dimZ) = _frames[0].GridSize;
                            PIA_Alsaren3D_UpdateVolumeData(_frames[0].FramePtr(), dimX, dimY, dimZ, _smoothLevel, StreamType.eTissue, volumeDirection);
                        }
                    }
                }

                var rtnUpdate = res == ProcessMgr.CopyParamResult.NoNewValue ? ProcessMgr.UpdateResultEnum.Succeed : (ProcessMgr.UpdateResultEnum)res;
                return null;
            }
        }

        /// <summary>
        /// Each of the 35 lines holds eight 32-bit words written as 8-digit hex, so the dump covers
        /// 1120 bytes starting at start.
        /// </summary>
        private unsafe void Dump(string fileName, IntPtr start, int length)
        {
            StreamWriter swDump = new StreamWriter(fileName);
            int* ptrDump = (int*)start.ToPointer();
            for (int line = 0; line < 35; line++)
            {
                for (int element = 0; element < 32 / 4; element++)
                {
                    swDump.Write("{0, 0:X8}", ptrDump[(line * 32) / 4 + element]);
                }
                swDump.Write("\n");
            }
            swDump.Close();
        }
        
        /// <summary>
        /// Update if 4D is Flow3D or Scan3D
        /// </summary>
        /// <returns> 4D is Flow3D or Scan3D</returns>
        private  bool UpdateFlow3DScanModeIf()
        {
            // Cleared first, so every mode outside the three flow groups leaves _isFlow3D false
            // and returns false.
            _isFlow3D = false;
            if (_3DScanMode.Current == N.Flow3D)
            {
                _isFlow3D = true;
                return true;
            }
            else if (_3DScanMode.Current == N.CFIFree3D || _3DScanMode.Current == N.CFIV3D || _3DScanMode.Current == N.CFISTIC)
            {
                _isFlow3D = true;
                // Only the pending value is set. It takes effect when a caller commits it with
                // DoTransaction, and the Changed check in Execute sees the difference first.
                _flowType.New = StreamType.eVelocity;
                return true;
            }
            else if (_3DScanMode.Current == N.PDIFree3D || _3DScanMode.Current == N.PDIV3D || _3DScanMode.Current == N.PDISTIC)
            {
                _isFlow3D = true;
                // The stream type depends on record 1's display type: directed-power brightness
                // gives directive power and every other type gives plain power. Flow3D itself
                // leaves the flow type unchanged.
                var displayType = (DisplayTypeEnum)ModeRecords[1].GetParameter<int>(RecordParams.PwPdDisplayType);
                var isDir = displayType == DisplayTypeEnum.PowerBrightnessDirectedPower;
                _flowType.New = isDir ? StreamType.eDirectivePower : StreamType.ePower;
                return true;
            }
            else
            {
                return false;
            }
        }

        private IntRect ToIntRect(D3RawViewPort rawViewPort)
        {
            // Converts an engine-relative rectangle to absolute coordinates by adding the main
            // viewport origin, keeping the size. Example: raw (10, 20) with main origin (100, 50)
            // gives (110, 70).
            return new IntRect(rawViewPort.Left + _viewPortMain.X, rawViewPort.Top + _viewPortMain.Y
                , rawViewPort.Width, rawViewPort.Height);
        }

        #endregion

        /// <summary>
        /// Fixed cases return Succeed straight from cached fields. The viewport and PPM cases
        /// answer only once the engine is initialised; otherwise they break to the UI lookup. That
        /// lookup also needs the engine, so an uninitialised engine returns Succeed with a null
        /// param.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            var paramResult = ProcessMgr.ParamResult.Succeed;
            switch (paramName)
            {
                case RecordParams.P3ViewPortRctAll:
                    if (_3DInit.Current)
                    {
                        int validVpCount;
                        var vps = new VList<D3ViewPort>();

                        // The native call fills _rawViewPortBuffer up to its length and reports
                        // how many entries are valid. Each entry is offset by the main viewport
                        // and has its MMPerPixel divided by MM_2_CM. If the call fails, an empty
                        // list is still returned with Succeed.
                        var result = PIA_Alsaren3D_GetViewPorts(_activeModule
                            , _rawViewPortBuffer, _rawViewPortBuffer.Length, out validVpCount);
                        if (result)
                        {
                            for (var index = 0; index < validVpCount; index++)
                            {
                                D3RawViewPort rawViewPort = _rawViewPortBuffer[index];
                                var vp = new D3ViewPort(rawViewPort.VPType, ToIntRect(rawViewPort),
                                    rawViewPort.MMPerPixel / MM_2_CM, rawViewPort.Index);

                                vps.Add(vp);
                            }
                        }
                        param = vps;
                        return paramResult;
                    }
                    break;
                case RecordParams.VolumeIndex:
                    param = _volumeCurrIndex;
                    return paramResult;
                case RecordParams.P3FollicleJsonData:
                    // Seven values are flattened per follicle for entries 1 through
                    // _follicleCount. Example: two follicles give 14 doubles. Entry 0 is not
                    // included; it is read separately for the max-diameter id and the undo and
                    // redo flags.
                    List<double> followInfos = new List<double>();
                    for (int i = 1; i <= _follicleCount; i++)
                    {
                        followInfos.Add(_follicleInfo[i].Id);
                        followInfos.Add(_follicleInfo[i].SphereDiameter);
                        followInfos.Add(_follicleInfo[i].MeanDiametar);
                        followInfos.Add(_follicleInfo[i].Volume);
                        followInfos.Add(_follicleInfo[i].BoxX);
                        followInfos.Add(_follicleInfo[i].BoxY);
                        followInfos.Add(_follicleInfo[i].BoxZ);
                    }
                    param = followInfos.ToArray();
                    return paramResult;
                case RecordParams.P3FollicleMaxDiameterID:
                    param = _follicleInfo[0].Id;
                    return paramResult;
                case RecordParams.P3FollicleUndoStatus:
                    param = _follicleInfo[0].undoAble;
                    return paramResult;
                case RecordParams.P3FollicleRedoStatus:
                    param = _follicleInfo[0].redoAble;
                    return paramResult;
                case RecordParams.FollicleIsLeft:
                    param = _isFollicleLeft;
                    return paramResult;
                case RecordParams.P3MPRMarkPlane:
                    // Always answers true.
                    param = true;
                    return paramResult;
                // The active module's PPM once the engine is initialised; before that the case
                // falls through to the UI lookup.
                case RecordParams.VmPPM:
                    if (_3DInit.Current)
                    {
                        var ppm = .0f;
                        PIA_Alsaren3D_GetModulePPM(_activeModule, ref ppm);
                        param = ppm;
                        return paramResult;
                    }
                    break;
                case RecordParams.P3UndoStatus:
                    param = _UndoStatus.Current;
                    return paramResult;
                case RecordParams.P3RedoStatus:
                    param = _RedoStatus.Current;
                    return paramResult;
                case RecordParams.P3UndoAllStatus:
                    param = _UndoAllStatus.Current;
                    return paramResult;
                case RecordParams.VmVmmSmartFace: 
                    param = _smartFaceEnable.Current; 
                    return paramResult;
                case RecordParams.P3RotateMainDir:
                    param = _mainDir;
                    return paramResult;
                case RecordParams.P3RotateSub1Dir:
                    param = _sub1Dir;
                    return paramResult;
                case RecordParams.P3RotateSub2Dir:
                    param = _sub2Dir;
                    return paramResult;
                case RecordParams.RenderBitmapInfo:
                    param = _renderBitmapInfo;
                    return paramResult;

            }

            if (_3DInit.Current)
            {
                // The parameter is routed by UI category to a retrieve method that fills param. An
                // unknown category returns InvalidParameter with param still null.
                var uiType = ParseUIObject(paramName);
                switch (uiType)
                {
                    case UI_PROPERTY.eCamera:
                        RetrieveCameraParam(paramName, ref param);
                        break;
                    case UI_PROPERTY.eObject:
                        RetrieveObjectParam(paramName, ref param);
                        break;
                    case UI_PROPERTY.eMagicEraseParam:
                        RetrieveMagicEraserParam(paramName, ref param);
                        break;
                    case UI_PROPERTY.eROI:
                        RetrieveRenderROIParam(paramName, ref param);
                        break;
                    case UI_PROPERTY.eFollicleViewParam:
                        RetrieveFollicleParam(paramName, ref param);
                        break;
                    case UI_PROPERTY.eVocalParam:
                        RetrieveVocalParam(paramName, ref param);
                        break;
                    case UI_PROPERTY.eEndoscopeParam:
                        RetrieveEndoscopeParam(paramName, ref param);
                        break;
                    case UI_PROPERTY.eLight:
                        RetrieveRenderMultiLightParam(paramName, ref param);
                        break;
                    default:
                        paramResult = ProcessMgr.ParamResult.InvalidParameter;
                        break;
                }
            }
            return paramResult;
        }

        private bool GetFrames(TimeStamp dataMgrTime, Frame[] frameHandle)
        {
            // Only slots 0 and 1 are read, and only for records that exist and are visible. Hidden
            // slots keep what the caller passed and do not count as failures. The first visible
            // slot with no frame ends the loop with false, so a failure in slot 0 leaves slot 1
            // unfetched.
            for (var param = 0; param < 2; param++)
            {
                if (ModeRecords[param] != null && Visible[param])
                {
                    frameHandle[param] = InputProcessCaches[param].GetFrame(dataMgrTime, true); // pause, next frame.
                    if (frameHandle[param] == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        protected override ProcessMgr.RunResult GetStateFromDataMgr()
        {
            object res;
            // Both flags are read from record 0 and changed only when the direct parameter exists.
            if (ModeRecords[0].TryGetParameter<object>(ParamCategoryEnum.Direct, RecordParams.P3MKSticUseCoarse, out res))
                _useCoarse = (bool)res;

            if (ModeRecords[0].TryGetParameter<object>(ParamCategoryEnum.Direct, RecordParams.VmVmmSmartFace, out res))
            {
                _smartFaceEnable.Init((bool)res);
            }

            RestoreRenderVolStateFromDataMgr();
            RestoreMCUTVolStateFromDataMgr();
            RestoreNicheViewVolStateFromDataMgr();
            RestoreOmniViewVolStateFromDataMgr(); // 2DOF
            RestoreFollicleViewVolStateFromDataMgr(); 
            RestoreMagicCutStateToDataMgr();
            RestoreVocalViewVolStateFromDataMgr();
            RestoreEndoscopeStateFromDataMgr();

            // The patch number defaults to 0, which disables both features. Example: patch 14000
            // resets _postGain to 1.0 and turns gamma adjustment off, while patch 16002 leaves
            // _postGain untouched and turns gamma adjustment on.
            var patch = ((DataModelBase)_record).GetDirectValue(RecordParams.PatchNumber, 0, true);
            var grayTransform = patch >= 14163;
            if (!grayTransform)
            {
                _postGain = 1.0;
            }
            _applyGammaAdj = patch >= 16002;

            return ProcessMgr.RunResult.Succeed;
        }
    }
}
