/*
 * Runs one display cycle per data-manager time stamp and answers parameter queries for this
 * visualizer. Execute works under _mutex: it gathers frames, checks for depth, geometry,
 * colour-map, parameter, PMVI and URM changes, and re-initialises _graphTransformer when needed.
 * After releasing the lock it applies post gain, runs EI, strain-rate and IMT analysis, and
 * invalidates the display. Its finally block restores the slot-1 record it may have hidden and
 * reports timing. GetDmrParamImpl answers queries from local fields, the efov controller or the
 * input caches, and GetDmrParamFromEncWrap passes unhandled names to the image LUT proxy. Slot 0
 * is the tissue layer and slot 1 the flow or overlay layer.
 */
using System;
using System.Linq;
using ExchangeLib;
using Alsaren.DataManager;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.DataTypes.ImageMapping;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities.DataClips;
using Alsaren.Graphics.CSLib.Render;
using Alsaren.ImageMapLib;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.Helpers;
using StdX;
using Alsaren.CoreIn.Diagnostics;
using Runtime;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.InterOp.Data;
using Alsaren.DataTypes.ParameterRelatived;
using Alsaren.Models.Base;
using Alsaren.ImageMapLib.Geometry;
using DisplayLib.DisplayCommon;
using Alsaren.Core.VideoStatusRecognize;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.ParamResult;
using Alsaren.CoreIn;
using Alsaren.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl : Visualizer,
        IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        /// <summary>
        /// Returns null on every path; the rendered result leaves only through DoInvalidate and the
        /// shared fields this method updates.
        /// </summary>
        public override Frame Execute(TimeStamp dmTimeStamp)
        {
            // Returns before the try block, so the timing bookkeeping in finally is skipped and
            // the next reported ProcessDelta spans the whole frozen interval.
            if (_V3DFreeze)
                return null;

            // The URM timer stays stopped for the cycle and is started again only at the end, when
            // _showURMVideo is set. Early returns leave it stopped.
            if (_urmdisplayMode != URMDisplayMode.Other)
                _timer.Stop();
            // These locals are declared outside the try block so that the finally block and the
            // unlocked post-processing can reach them.
            bool invalidateNeeded = false;
            ProcessingCache infSavedCache = null;
            ModeRecord infSavedRecord = null;
            NativeArray urmBackTmp = null;
            try
            {
                // Flow counts as suppressed only when a slot-1 record exists, the process manager
                // reports suppressed flow, and the run mode is RtiOff.
                var infSuppress = ModeRecords[1] != null && ((IDMProcessManager)RenderManager.ProcessManager).IsFlowSuppressed && _runMode == RunModeEnum.RtiOff;
                // Because && binds tighter than ||, this means infSuppress, or a slot-1
                // LiveModeRecord that is both frozen and has its scan paused.
                var hiddenFlow = infSuppress ||
                    ModeRecords[1] is LiveModeRecord mr && mr.GetParameter(RecordParams.Freeze, false) && mr.ScanPaused;
                // The pending value is compared by Changed() in the re-init test and committed at
                // _transientHideFlow.DoTransaction(), so any toggle of hiding forces exactly one
                // graph-transform re-init.
                _transientHideFlow.New = hiddenFlow;
                if (hiddenFlow)
                {
                    // Slot 1 is detached for this cycle so that all code below sees no flow. The
                    // finally block restores the record and cache; _frames[1] is filled again only
                    // when a new slot-1 frame arrives.
                    infSavedCache = InputProcessCaches[1];
                    infSavedRecord = ModeRecords[1];
                    InputProcessCaches[1] = null;
                    ModeRecords[1] = null;
                    _frames[1] = null;
                }
                // All frame, geometry and parameter state is read and written under _mutex. Post
                // gain, analysis and invalidation run after the lock is released.
                lock (_mutex)
                {
                    Frame[] frames = new Frame[MaxItems];
                    TimeStamp stamp = dmTimeStamp;
                    // GetFrameHandlers fills up to MaxItems slots and may move dmTimeStamp, which
                    // it takes by ref. On false nothing is drawn, but the finally block still
                    // runs.
                    if (!GetFrameHandlers(ref dmTimeStamp, frames))
                    {
                        return null;
                    }

                    #region Depth Control
                    // When there is no tissue record, both values keep their defaults of false and
                    // 0.
                    bool keepImageBoundaryForBcWidthSync = false;
                    double scanMaxDepth = 0;
                    if(ModeRecords[0] != null)
                    {
                        keepImageBoundaryForBcWidthSync = ModeRecords[0].GetParameter(RecordParams.BcExtendMode, false);
                        scanMaxDepth = ModeRecords[0].GetParameter(RecordParams.ScanMaxDepth, 0d);
                    }
                    // A cached tissue frame is skipped when nothing affecting layout changed: no
                    // zoom change, BcExtendMode off now and last cycle, and equal depth. Example:
                    // depth 120 twice with no zoom change returns; 120 then 140 continues.
                    if (frames[0].CopiedFromCache && !_zoomStatusChange && !(_lastKeepImageBoundaryForBcWidthSync || keepImageBoundaryForBcWidthSync) &&
                        NumericTools.AlmostEquals(scanMaxDepth, _lastScanMaxDepth, 1e-6))
                        return null;
                    // These values are latched only when the cycle continues, so the next skip
                    // test compares against the last processed cycle.
                    _zoomStatusChange = false;
                    _lastKeepImageBoundaryForBcWidthSync = keepImageBoundaryForBcWidthSync;
                    _lastScanMaxDepth = scanMaxDepth;
                    #endregion

                    #region Hide Flow
                    // ErrorTime marks a cycle that has not yet been initialised. The first cycle
                    // stores the time, forces a geometry callback and records each present frame's
                    // time; later cycles query geometry changes instead.
                    if (_dataMgrTimeStamp == TimeStamp.ErrorTime)
                    {
                        _dataMgrTimeStamp = dmTimeStamp;
                        _isGeometryCallback = true;
                        for (int i = 0; i < frames.Length; i++)
                        {
                            if (frames[i] != null)
                            {
                                LastInitTime[i] = frames[i].FrameTime;
                            }
                        }
                    }
                    else
                    {
                        QueryGeometryChanges(dmTimeStamp, frames);
                    }
                    if (_isGeometryCallback)
                    {
                        StartGeometryCallback();
                    }
                    // The result of StartColorMapCallBack replaces, not ORs, the ALGORITHM-table
                    // result whenever a colour-map callback is pending.
                    bool trigGtInit = _imgLutProxy.ChangedTable(CodeTableEnum.ALGORITHM);
                    if (_colormapCallback)
                    {
                        trigGtInit = StartColorMapCallBack();
                    }
                    // Passes the stored _dataMgrTimeStamp rather than this call's dmTimeStamp.
                    _imgLutProxy.SetDMTime(_dataMgrTimeStamp.Time);
                    bool frameChanged = false;
                    _graphTransformInitNoGeomChange = false;
                    // Toggling slot-1 visibility counts as a frame change even when no new frame
                    // arrived.
                    if (InputProcessCaches[1] != null && Visible[1].Changed())
                    {
                        frameChanged = true;
                    }
                    // True when slot 1 has a cache and is visible, unless its record is SWEI. It
                    // gates the radiant-flow parameter sync and decides which new frames count as
                    // changes.
                    bool compareFlowDisplay = InputProcessCaches[1] != null && Visible[1].Current;
                    if (compareFlowDisplay)
                    {
                        if (ModeRecords[1].Kind().Description == N.SWEI)
                        {
                            compareFlowDisplay = false;
                        }
                    }
                    // Until the first redraw sets _hasValidDataItems, held frames are dropped
                    // every cycle. A new slot-1 frame always marks a change; other slots do so
                    // only when compareFlowDisplay is off.
                    for (int c = 0; c < MaxItems; ++c)
                    {
                        if (!_hasValidDataItems)
                        {
                            _frames[c] = null;
                        }
                        if (frames[c] != null && frames[c] != _frames[c])
                        {
                            _frames[c] = frames[c];
                            if (c == 1 || !compareFlowDisplay)
                            {
                                frameChanged = true;
                            }
                        }
                    }
                    #endregion

                    #region Param Changes
                    // paramChanged and copyParamResult decide at SetStateToDataMgr whether the
                    // state is pushed back. Auto TGC is switched off on the transformer every
                    // cycle.
                    var copyParamResult = CopyParams(true, out var paramChanged);
                    _graphTransformer.SetAutoTgc(false);
                    // Each tracked value that reports Changed() is committed with DoTransaction
                    // and then sent to the transformer, so unchanged values are never resent.
                    if (_useRadiantFlow.Changed())
                    {
                        _useRadiantFlow.DoTransaction();
                        _graphTransformer.SetRadiantFlow(_useRadiantFlow.Current);
                    }
                    // While flow comparison is off, radiant lighting and smoothing changes are
                    // neither committed nor sent. They reach the transformer once flow is shown
                    // again.
                    if (compareFlowDisplay)
                    {
                        if (_RadiantKa.Changed())
                        {
                            _RadiantKa.DoTransaction();
                            _graphTransformer.SetRadiantFlowKa(_RadiantKa.Current);
                        }
                        if (_RadiantKd.Changed())
                        {
                            _RadiantKd.DoTransaction();
                            _graphTransformer.SetRadiantFlowKd(_RadiantKd.Current);
                        }
                        if (_RadiantKs.Changed())
                        {
                            _RadiantKs.DoTransaction();
                            _graphTransformer.SetRadiantFlowKs(_RadiantKs.Current);
                        }
                        if (_RadiantShineness.Changed())
                        {
                            _RadiantShineness.DoTransaction();
                            _graphTransformer.SetRadiantFlowShineness(_RadiantShineness.Current);
                        }
                        if (_RadiantSmoothBoxSize.Changed())
                        {
                            _RadiantSmoothBoxSize.DoTransaction();
                            _graphTransformer.SetRadiantSmoothBoxSize(_RadiantSmoothBoxSize.Current);
                        }
                        if (_RadiantSmoothEdgeSize.Changed())
                        {
                            _RadiantSmoothEdgeSize.DoTransaction();
                            _graphTransformer.SetRadiantSmoothEdgeSize(_RadiantSmoothEdgeSize.Current);
                        }
                        if (_RadiantSmoothSize.Changed())
                        {
                            _RadiantSmoothSize.DoTransaction();
                            _graphTransformer.SetRadiantSmoothSize(_RadiantSmoothSize.Current);
                        }
                        if (_RadiantLightType.Changed())
                        {
                            _RadiantLightType.DoTransaction();
                            _graphTransformer.SetRadiantLightType(_RadiantLightType.Current);
                        }
                        if (_RadiantNoEdgeProt.Changed())
                        {
                            _RadiantNoEdgeProt.DoTransaction();
                            _graphTransformer.SetRadiantNoEdgeProt(_RadiantNoEdgeProt.Current);
                        }
                    }
                    // The SWEI kind is synced whether or not flow is displayed.
                    if (_sweiKind.Changed())
                    {
                        _sweiKind.DoTransaction();
                        _graphTransformer.SetSweiKind(_sweiKind.Current);
                    }
                    if (trigGtInit)
                    {
                        // The third colour table is fetched again only when _codeDataType has
                        // ThirdTableBIT and that table changed. If GetTable fails, the previous
                        // arbtable stays in place.
                        if ((_codeDataType & CodeDataTypeMask.ThirdTableBIT) != 0 &&
                            _imgLutProxy.ChangedTable(CodeTableEnum.THIRD_TABLE, TimeStamp.LastTime))
                        {
                            if (_imgLutProxy.GetTable(CodeTableEnum.THIRD_TABLE, out var thirdColorTable))
                                _graphTransformer.SetArbtable(thirdColorTable);
                        }
                        _graphTransformInitNoGeomChange = true; // 仅参数改变时，继续GT初始化
                    }
                    // State goes back to the data manager only when copying parameters did not
                    // fail with a bad parameter and a parameter or the trigger changed.
                    if (copyParamResult != ProcessMgr.CopyParamResult.FailBadParam)
                    {
                        if(paramChanged||trigGtInit)
                        {
                            SetStateToDataMgr();
                        }
                    }
                    #endregion

                    #region Auto Tissue Optimization
                    // Automatic tissue optimisation also runs when the proxy reports
                    // AUTO_RELATED_PARA as true. The proxy call must return OK before ato is cast.
                    bool adjustGainCurve =
                        _imgLutProxy.GetParameterId(CodeCommandEnum.AUTO_RELATED_PARA, out var ato) == ProcessMgr.ParamResult.OK && (bool)ato;
                    if ((_ato || adjustGainCurve) && _frames[0] != null &&
                        _frames[0].FrameAddress() != IntPtr.Zero)
                    {
                        var vInc = _frames[0].VectorIncrement;
                        var grid = _frames[0].GridSize;
                        // The last four arguments run from 1 to size minus 1 in each direction, so
                        // index 0 is excluded. For a 256 x 512 grid they are 1..511 and 1..255.
                        _imgLutProxy.AutoAdjustColorTableTissue(_frames[0].FrameAddress(), grid.X, vInc, grid.Y,
                            1, grid.Y - 1, 1, grid.X - 1);
                        SetAto();
                    }
                    if (trigGtInit)
                        _redrawAll.SetCurrent(true); // GT再初始化后也需刷新一张图
                    #endregion

                    // Stays NOT_OK unless the transformer is re-initialised this cycle; only
                    // FAIL_BAD_PARAM blocks the redraw later.
                    var gtResult = ProcessMgr.RunResult.NOT_OK;

                    // _needInit is set to whether the init frame came from cache, so an init from
                    // cached data is followed by another once the first live tissue frame arrives.
                    var backTissueUpdated = _needInit && !_frames[0].CopiedFromCache;
                    bool pmviInitNeeded = false;
                    _pmviTimeStamp = _frames[0].FrameTime;
                    #region PMVI
                    // PMVI starts only in CBI mode with a reset requested, in Pause or RtiOn, and
                    // not under a slave process manager.
                    if (IsCbiMode() && _isResetPMVI && (_runMode == RunModeEnum.Pause || _runMode == RunModeEnum.RtiOn) &&
                        !(RenderManager.ProcessManager is ISlaveProcessManager))
                    {
                        // curFirstTimeDimPMVI is refreshed after this block, so this test uses the
                        // previous cycle's value. On start the current tissue frame is copied into
                        // PMVIFirstFrmae, an accumulation buffer is allocated, and the transformer
                        // and record receive the colour map.
                        if (!_bcurPMVI && dmTimeStamp.Time >= curFirstTimeDimPMVI)
                        {
                            var dataType2 = CDE_DataType.Internal;
                            _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(RecordParams.PMVIColorMap), _pmviColorMapName, dataType2);
                            var pmviColorBar = _imgLutProxy.GetPMVITable();
                            _imgLutProxy.GetParameterId(CodeCommandEnum.CODE_PMVI_DELETE_NUM, out var colorOffsetObj, dataType2);
                            PMVIColorOffset = (int)colorOffsetObj;
                            _bcurPMVI = true;
                            if (_bcurPMVI)
                                curPMVIDim = _pmviTimeStamp.Time;
                            pmviInitNeeded = true;
                            PMVIFirstFrmae = new RecordNativeArray(_frames[0].AllocatedSize());
                            PMVIAccFrmae = new RecordNativeArray(_frames[0].AllocatedSize());
                            NativeMemory.Copy(PMVIFirstFrmae.Start, _frames[0].FrameAddress(), _frames[0].AllocatedSize());
                            _graphTransformer.SetPMVIFirstFrame(PMVIFirstFrmae.Start);
                            _graphTransformer.SetPMVI(_bcurPMVI);
                            _graphTransformer.SetPMVIColorBar(pmviColorBar.Address);
                            _graphTransformer.SetPMVIThresh(_iPMVIThresh);
                            ModeRecords[0].SetParameter(RecordParams.PMVIColorMap, _pmviColorMapName);
                        }
                        frameChanged = true; //too many situation to consider , so update whenever vc is enabled
                    }
                    else if (_bcurPMVI)
                    {
                        // When the start conditions lapse, PMVI is switched off and a
                        // graph-transform re-init is requested.
                        _bcurPMVI = false;
                        pmviInitNeeded = true;
                        _graphTransformer.SetPMVI(_bcurPMVI);
                    }
                    #endregion
                    curFirstTimeDimPMVI = (double)ModeRecords[0].ProcessingOutput.GetFrameTime(0);

                    #region Geometry
                    // _oldURMOutSize is updated only when GetURMOutGridSize succeeds. Any change
                    // in size forces a re-init.
                    if (GetURMOutGridSize(out var outArraySize))
                    {
                        if (_oldURMOutSize != outArraySize)
                        {
                            _graphTransformInitNeeded.SetCurrent(true);
                            _oldURMOutSize = outArraySize;
                        }
                    }
                    // A re-init happens when it is pending, when only parameters changed, when
                    // flow hiding toggled, when live tissue replaces a cached init, or when PMVI
                    // starts or stops.
                    if ((_graphTransformInitNeeded.Current || _graphTransformInitNoGeomChange || _transientHideFlow.Changed()) ||
                        backTissueUpdated ||
                        pmviInitNeeded)
                    {
                        // Outside a pending reset, PMVI is restored from the record, with the
                        // colour map and first frame read from the record instead of a fresh
                        // snapshot.
                        if (_runMode != RunModeEnum.RtiOff && ModeRecords[0].GetParameter(RecordParams.PMVIEnable, false) &&
                            !_isResetPMVI && !(RenderManager.ProcessManager is ISlaveProcessManager))
                        {
                            _graphTransformer.SetPMVI(true);
                            _pmviColorMapName = ModeRecords[0].GetParameter<string>(RecordParams.PMVIColorMap);
                            var dataType2 = CDE_DataType.Internal;
                            _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(RecordParams.PMVIColorMap), _pmviColorMapName, dataType2);
                            var pmviColorBar = _imgLutProxy.GetPMVITable();
                            _graphTransformer.SetPMVIColorBar(pmviColorBar.Address);
                            var pmviFirstFrame = ModeRecords[0].GetParameter<RecordNativeArray>(RecordParams.PMVI_FIRST_FRAME).Start;
                            _graphTransformer.SetPMVIFirstFrame(pmviFirstFrame);
                        }
                        _needInit = _frames[0].CopiedFromCache;
                        MemClear();
                        var gtParam = CreateGraphTransformParam();
                        gtParam.TissueCopiedFromCache = _frames[0].CopiedFromCache;
                        // _graphTransformInitNeeded is passed by ref, so the transformer decides
                        // whether the request stays pending. _needURMDrawUpdate makes the URM
                        // block refresh its display parameters.
                        gtResult = _graphTransformer.SwGraphTransformInit(_renderCache, _viewPort, gtParam,
                            _efovController.IsWorking, ref _graphTransformInitNeeded, _convertParamter);
                        _needURMDrawUpdate = true;
                    }
                    #endregion

                    #region URM
                    // Each URM step runs once per raised flag and then clears it, in this fixed
                    // order: base parameters, display parameters, trace mask, type commit, image,
                    // video background.
                    if (_urmdisplayMode != URMDisplayMode.Other)
                    {
                        urmBackTissueTimeStamp = dmTimeStamp;

                        int imgWidth = ViewPortWidth();
                        int imgHeight = ViewPortHeight();
                        BitmapInfo.Resize(imgWidth, imgHeight);

                        if (_needupdateURMbaseParam)
                        {
                            UpdateURMBaseParam(_URMModeRecord);
                            _needupdateURMbaseParam = false;
                        }

                        if (_needURMDrawUpdate)
                        {
                            UpdateURMDiplayParam();
                            _needURMDrawUpdate = false;
                        }

                        if (_tracechangeflag)
                        {
                            CalTracePointMask();
                            _tracechangeflag = false;
                        }

                        if (_urmType.Changed())
                            _urmType.DoTransaction();

                        if (_needCalURM)
                        {
                            CalURMImg(_URMModeRecord);
                            _needCalURM = false;
                        }

                        // The video background is prepared only when the URM record enables
                        // ShowBackVideo and a recalculation is pending.
                        if (_URMModeRecord.GetParameter(RecordParams.ShowBackVideo, false) && _needCalVideoBack)
                        {
                            PreURMVideo();
                            _needCalVideoBack = false;
                        }
                    }
                    #endregion

                    // Committed after the re-init test, so Changed() reports a hide toggle in one
                    // cycle only.
                    _transientHideFlow.DoTransaction();

                    #region Copy from Cache
                    if (_frames[0].CopiedFromCache)
                    {
                        // A cached tissue frame is re-initialised from cached parameters. On
                        // failure the cycle ends without a redraw.
                        var result = _graphTransformer.TissueInitByCaCheParams();
                        if (!result)
                            return null;
                    }
                    #endregion

                    #region Update DisplayImage
                    if (gtResult != ProcessMgr.RunResult.FAIL_BAD_PARAM)
                    {
                        // _postParamChange is consumed only when a redraw is actually granted
                        // here.
                        if (frameChanged || _postParamChange)
                        {
                            _postParamChange = false;
                            invalidateNeeded = true;
                        }
                    }
                    #endregion
                    // _redrawAll, raised after a GT re-init trigger, forces a redraw even when
                    // gtResult is FAIL_BAD_PARAM.
                    if (_redrawAll.Current)
                    {
                        _redrawAll.SetCurrent(false);
                        invalidateNeeded = true; // when params changed, there's no frame change
                    }
                }
                if (invalidateNeeded)
                {
                    // With post gain other than 1 and URM active, the raw tissue is backed up in
                    // urmBackTmp, gain is applied in place, and the gained frame is copied to
                    // _tempUrmBackArray. RecoverBackupFrame receives urmBackTmp, which is null
                    // when this branch did not run.
                    if (_postGain != 1 && _urmdisplayMode != URMDisplayMode.Other)
                    {
                        urmBackTmp = new NativeArray(_frames[0].AllocatedSize());
                        NativeMemory.Copy(urmBackTmp.Start, _frames[0].FramePtr(), _frames[0].AllocatedSize());
                        PostGainAdjust(_frames[0].FramePtr(), _frames[0].AllocatedSize());
                        _tempUrmBackArray.Resize(_frames[0].AllocatedSize());
                        NativeMemory.Copy(_tempUrmBackArray.Start, _frames[0].FrameAddress(), _frames[0].AllocatedSize());
                    }

                    #region 按形态分别调用进行临床功能分析
                    // After this, the frame loop stops dropping held frames.
                    _hasValidDataItems = true;
                    // EI analysis needs live replay and a visible slot-1 EI record with a frame,
                    // so cycles with hidden flow skip it.
                    if (!_singleFrameReplay && ModeRecords[1] != null && Visible[1].Current && _frames[1] != null)
                    {
                        ModeType curMode = ModeRecords[1].Kind();
                        if (curMode.Description == N.EI)
                            ProcessEI(ModeRecords[1], _frames[1]);
                    }
                    #endregion
                    // Dumps the tissue frame only in RtiOn, into a folder read from
                    // ResourceManager with a default, under a subfolder named after the mode.
                    if (_frames[0] != null && _runMode == RunModeEnum.RtiOn && (_savebeforeSCflag || _renderRecord.GetParameter(RecordParams.SwEnableDump, false) == true))
                    {
                        var path = $@"{ResourceManager.GetValue<string>("DebugHelper", "framebeforeSCDumpFolder", "D:\\FrameBeforeSC")}\{ModeRecords[0].ModeName}";
                        _frames[0].Dump1(path, _frames[0].AllocatedSize());
                    }
                    DoInvalidate(_frames[0], dmTimeStamp);
                    _alsarenDebugFlag = 20;
                    ProcessStrainRate(_frames[0].FrameTime);
                    ProcessImt(_frames[0].FrameTime);

                    // The auto IVC callback fires at most once per distinct dmTimeStamp, and only
                    // with a non-empty bitmap that has a back buffer.
                    if (_autoIvc && _lastDmTimeStamp != dmTimeStamp)
                    {
                        _lastDmTimeStamp = dmTimeStamp;
                        if (BitmapInfo.PixelWidth != 0 && BitmapInfo.PixelHeight != 0)
                        {
                            if (BitmapInfo.BackBuffer != null)
                            {
                                _autoIvcCallBack?.Invoke(BitmapInfo);
                            }
                        }
                    }
                }

                if (_frameInspectorActived)
                {
                    // Runs on every cycle that reaches this point, even when nothing was redrawn.
                    UpdateFrameInspectorResult(_frames[0]);
                }

                RecoverBackupFrame(urmBackTmp, 0);

                if (_urmdisplayMode != URMDisplayMode.Other && _showURMVideo)
                {
                    _timer.Start();
                }
                return null;
            }
            finally
            {
                // Runs on every exit from the try block, including early returns. Slot 1 is
                // restored only when it was hidden this cycle.
                if (infSavedRecord != null)
                {
                    ModeRecords[1] = infSavedRecord;
                    InputProcessCaches[1] = infSavedCache;
                }
                // ProcessDelta is the time between the ends of consecutive cycles in ms. Example:
                // previous end 10.000 s, now 10.033 s gives 33 ms.
                double now = CpuClock.Current;
                var runtimePerformance = ServiceManager.Instance.GetService < IRuntimePerformance >();
                if (runtimePerformance != null)
                {
                    runtimePerformance.Report("TFDisplay.ProcessDelta", (now - _lastRender) * 1000, true);
                }
                Logger.ForceWriteLineIf(_debugProcess, "TF.Execute({0:F0}), ProcessDelta:{1:F0} ms.",
                    (dmTimeStamp.Time - _lastExecuteTime) * 1000, (now - _lastRender) * 1000);
                _lastExecuteTime = dmTimeStamp.Time;
                _lastRender = now;
            }
        }

        /// <summary>
        /// param starts as null and the result as OK. Names handled here are answered locally;
        /// names marked for wrapping go through the image LUT proxy.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmInputObj, RecordParams paramName, out object param)
        {
            param = null;
            ProcessMgr.ParamResult rlt = ProcessMgr.ParamResult.OK;
            bool needWrapStgEncResult = false;
            switch (paramName)
            {
                case RecordParams.FmWidthMin:
                case RecordParams.FmWidthMax:
                case RecordParams.FmMaxPgSizeInPixcel:
                case RecordParams.FmMaxVgSizeInPixcel:
                case RecordParams.FmMaxGridLineSizeInPixcel:
                case RecordParams.FmField2Size1:
                case RecordParams.FmField2Size2:
                case RecordParams.FmField3Size2:
                case RecordParams.FmAllField3Size:
                case RecordParams.qualifyParamNoError:
                case RecordParams.FmPictureDynamicRange:
                    // Extended-FOV sizing and quality parameters come from the efov controller for
                    // the current viewport.
                    rlt = _efovController.GetDmrParam(paramName, _viewPort, out param);
                    break;
                case RecordParams.VisiblePgs:
                    // The name is swapped to VisiblePgsNumber and answered by the proxy. rlt stays
                    // OK, so the wrapper reports OK whatever the proxy returns.
                    needWrapStgEncResult = true;
                    paramName = RecordParams.VisiblePgsNumber;
                    break;
                case RecordParams.RCenter:
                    rlt = GetParamVisible(dmInputObj, out param);
                    break;
                case RecordParams.PinchCrossLineEndFlag:
                    // Pinch values are the pending New values of _convertParamter, not committed
                    // ones.
                    param = _convertParamter.LeftRight.New;
                    break;
                case RecordParams.PinchCrossLineStartFlag:
                    param = _convertParamter.UpDown.New;
                    break;
                case RecordParams.PinchWindowEnd:
                    // Each optional pinch value is returned only when its bit is set in
                    // RzHasValueMask; otherwise FailBadParam is returned with param left null.
                    if ((_convertParamter.RzHasValueMask.New & RzDepthEndMask) != 0)
                        param = _convertParamter.RzDepthEnd.New;
                    else
                        rlt = ProcessMgr.ParamResult.FailBadParam;
                    break;
                case RecordParams.PinchWindowStart:
                    if ((_convertParamter.RzHasValueMask.New & RzDepthStartMask) != 0)
                        param = _convertParamter.RzDepthStart.New;
                    else
                        rlt = ProcessMgr.ParamResult.FailBadParam;
                    break;
                case RecordParams.PinchWindowStatus:
                    param = _convertParamter.RzOn.New;
                    break;
                case RecordParams.PinchWindowMinBeam:
                    if ((_convertParamter.RzHasValueMask.New & RzOrigoXMask) != 0)
                        param = _convertParamter.RzOrigoX.New;
                    else
                        rlt = ProcessMgr.ParamResult.FailBadParam;
                    break;
                case RecordParams.PinchWindowCenterAngle:
                    if ((_convertParamter.RzHasValueMask.New & RzTiltMask) != 0)
                        param = _convertParamter.RzTilt.New * 180d / Math.PI;
                    else
                        rlt = ProcessMgr.ParamResult.FailBadParam;
                    break;
                case RecordParams.PinchWindowSectorAngle:
                    if ((_convertParamter.RzHasValueMask.New & RzWidthMask) != 0)
                    {
                        // On linear scans the width is divided by the panel pitch, for example
                        // 19.2 / 0.3 = 64. If the pitch is unavailable, param stays null while the
                        // result is still OK.
                        if (IsLinearScan())
                        {
                            if (ModeRecords[0]
                                .TryGetParameter(RecordParams.UndTransPanelPitch, out double pitch,
                                    _dataMgrTimeStamp))
                                param = _convertParamter.RzWidth.New / pitch;
                        }
                        else
                            param = _convertParamter.RzWidth.New * 180d / Math.PI;
                    }
                    else
                        rlt = ProcessMgr.ParamResult.FailBadParam;
                    break;
                case RecordParams.ProbeModeScanHeadLinear:
                    param = IsLinearScan();
                    rlt = ProcessMgr.ParamResult.OK;
                    break;
                case RecordParams.DpRefractionAngle:
                case RecordParams.Steer:
                case RecordParams.SteerAngle:
                case RecordParams.ScanMaxAngle:
                case RecordParams.ScanMinAngle:
                case RecordParams.ScanSpanAngle:
                case RecordParams.PanelAngleRadian:
                    // Angles come from the slot-1 cache only when the query is for the slot-1
                    // record and it is pending visible; otherwise slot 0 is used.
                    int flowIndex = dmInputObj == ModeRecords[1] && Visible[1].New ? 1 : 0;
                    if (!InputProcessCaches[flowIndex].TryGetParameter(paramName, out param,
                        _dataMgrTimeStamp))
                        return ProcessMgr.ParamResult.FailBadParam; //cannot get real steer from OKR

                    // Steer, and SteerAngle on non-linear scans, are converted to degrees, for
                    // example 0.2618 rad to 15. Other angle names are returned as stored.
                    if (paramName == RecordParams.Steer ||
                        (paramName == RecordParams.SteerAngle && !IsLinearScan()))
                    {
                        bool isLaState = false;
                        // Conversion is skipped for flow when tissue ILaState is true and flow
                        // ILaState is false.
                        if (flowIndex == 1 && ModeRecords[0].TryGetParameter(RecordParams.ILaState, out bool state))
                        {
                            if (state)
                            {
                                if (ModeRecords[1].TryGetParameter(RecordParams.ILaState, out state))
                                    isLaState = !state;
                            }
                        }

                        if (!isLaState)
                        {
                            double angle = (double)param;
                            param = angle * 180d / Math.PI;
                        }
                    }

                    break;
                case RecordParams.PostGain:
                    param = _postGain;
                    break;
                case RecordParams.EI_ROI:
                    // Locking the list's SyncRoot gives the caller a consistent copied array of
                    // DPoint values rather than the live list.
                    lock (((System.Collections.ICollection)_eIDisplayPoints).SyncRoot)
                    {
                        param = _eIDisplayPoints.Select(point => new DPoint(point.X, point.Y)).ToArray();
                    }

                    break;
                case RecordParams.EICineCurrentIndex:
                    param = _eICineCurrent;
                    break;
                case RecordParams.SRLstSRSegmentInfo:
                    param = _srLstSrSegmentInfo;
                    break;
                case RecordParams.SRResizeResults:
                    param = _srResizeResults;
                    break;
                case RecordParams.AI_LungIsAi:
                    param = _isLungAi;
                    break;
                case RecordParams.AI_LungPleuralLine:
                    param = _pleuralLineData;
                    break;
                case RecordParams.AI_LungAutoPneumothorax:
                    param = _isLungAutoPneumothorax.New;
                    break;
                case RecordParams.AI_LungAutoPleuralLine:
                    param = _isLungAutoPleuralLine.New;
                    break;
                case RecordParams.AI_LungAutoBLine:
                    param = _isLungAutoBLine.New;
                    break;
                case RecordParams.AI_LungALine:
                    param = _isLungALine;
                    break;
                case RecordParams.AI_LungPneumothoraxFrames:
                    param = _lungPneumothoraxFramesNum.New;
                    break;
                case RecordParams.AI_LungPneumothoraxSensitivity:
                    param = _lungPneumothoraxSensitivity.New;
                    break;
                case RecordParams.AI_LungBLine:
                    param = _bLineData;
                    break;
                case RecordParams.AI_LungBLineDoQuant:
                    param = _bLineDoQuant.New;
                    break;
                case RecordParams.AI_LungAutoPneumothoraxLevel:
                    lock (_lungAutoPneumothoraxLevel)
                    {
                        // ToArray copies, so the -1 markers set for the first two entries when
                        // auto pneumothorax is off, current and pending, never touch the stored
                        // levels.
                        var pneumothoraxLevel = _lungAutoPneumothoraxLevel.ToArray();
                        if (!_isLungAutoPneumothorax.Current && !_isLungAutoPneumothorax.New)
                        {
                            pneumothoraxLevel[0] = -1;
                            pneumothoraxLevel[1] = -1;
                        }

                        param = pneumothoraxLevel;
                    }

                    break;
                case RecordParams.AI_LungAutoPneumothoraxThresholdLT:
                    param = _LungAutoPneumothoraxThresholdLT.New;
                    break;
                case RecordParams.AI_LungAutoPneumothoraxThresholdGT:
                    param = _LungAutoPneumothoraxThresholdGT.New;
                    break;
                case RecordParams.LungColorMapOpacity:
                    param = _lungColorMapOpacity.New;
                    break;
                case RecordParams.InferEnable:
                    param = _vFetusProxy.InferEnabled;
                    break;
                case RecordParams.InferErrCode:
                    param = _inferErrCode;
                    break;
                case RecordParams.RatEndoPoints:
                    param = _ratEndoPoints;
                    break;
                case RecordParams.RatEpiPoints:
                    param = _ratEpiPoints;
                    break;
                case RecordParams.FrameInspectorActived:
                    param = _frameInspectorActived;
                    break;
                case RecordParams.AutoDrawRoiPoints:
                    param = _autoDrawRoiPoints;
                    break;
                default:
                    // Unknown names are passed to the proxy, and its result decides the outcome.
                    rlt = ProcessMgr.ParamResult.NotSupported;
                    needWrapStgEncResult = true;
                    break;
            }

            return needWrapStgEncResult
                ? GetDmrParamFromEncWrap(paramName, out param, dmInputObj, rlt)
                : rlt;
        }

        /// <summary>
        /// Asks the image LUT proxy for a parameter on the tissue, flow or internal table, then
        /// merges the two results.
        /// </summary>
        private ProcessMgr.ParamResult GetDmrParamFromEncWrap(RecordParams paramName, out object param,
            DataModelBase dmObj, ProcessMgr.ParamResult result)
        {
            var dataType = CDE_DataType.Internal;
            // Not tissue gives Flow, tissue only gives Tissue, and an object that is both gives
            // Internal.
            if (!IsTissueObj(dmObj))
                dataType = CDE_DataType.Flow;
            else if (!IsFlowObj(dmObj))
                dataType = CDE_DataType.Tissue;

            var trans = _imgLutProxy.GetParameterId(ImagelutProxy.RecordToEwCommand(paramName), out param, dataType);

            // Either OK wins. Otherwise NotSupported defers to the proxy's result, and any other
            // local failure is kept. Example: local FailBadParam with a failing proxy returns
            // FailBadParam.
            if (result == ProcessMgr.ParamResult.OK || trans == ProcessMgr.ParamResult.OK)
                return ProcessMgr.ParamResult.OK;
            return result == ProcessMgr.ParamResult.NotSupported ? trans : result;
        }
    }
}
