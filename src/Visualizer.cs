/*
 * Manages one display unit that turns up to two input mode records into a bitmap handed to a
 * render manager, keeping pending "reinitialise graph transform" and "redraw all" requests until a
 * processing pass picks them up. Requests arrive through ParamsChanged, data-manager callbacks and
 * the processor-parameter setters; CopyParams later moves them into the current state and runs the
 * subclass parameter copy. Batch transactions (BeginBatchParam/EndBatchParam) defer those requests
 * in separate flags and replay them once when the outermost batch ends. Connections, in the form
 * of record, input mode record, output render cache and render manager, are set before
 * initialisation; Disable tears them down and re-arms every pending flag so the next start
 * rebuilds everything.
 */
using System;
using Alsaren.DataManager;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// A visualizer displays generated image data on a windows control.
    /// </summary>
    public abstract class Visualizer : DataMgrHelper, IVisualizer
    {
        #region Constructors & Destructors

        /// <summary>
        /// Sets up the per-input arrays (MaxItems slots each), a 4-byte-per-pixel bitmap descriptor
        /// and a frozen run mode. The unit starts unconnected and uninitialised, and the pending
        /// flags are armed later by Disable or ParamsChanged.
        /// </summary>
        protected Visualizer(ProcessUnitId name, ImagePP imagePP)
        {
            BitsPerPixel = Bf_DIB32;
            KeepLastImage = false;
            ImagePPres = imagePP;
            ProcessUnitName = name;
            BitmapInfo = new BitmapInfo(this, 4 /*ARGB or RGB+dummy*/);
            ModeRecords = new ModeRecord[MaxItems];
            InputProcessCaches = new ProcessingCache[MaxItems];
            Visible = new ProcessUnitParam<bool>[MaxItems];
            // One start time per input slot, matching MaxItems; QueryGeometryChanges advances
            // these, and Disable and SetConnFlush reset them to Zero.
            LastInitTime = new TimeStamp[] { TimeStamp.Zero, TimeStamp.Zero }; //frameCache frame times
            _colormapCallback = false;
            _runMode = RunModeEnum.FreezeImage;
            _timeMotionFreeze = false;
            _tissueFreeze = false;
            _alsarenDebugFlag = 0x00;
        }

        #endregion Constructors & Destructors

        #region Methods

        protected abstract ProcessMgr.CopyParamResult CopyOtherParams(bool checkParams);

        protected abstract ProcessMgr.RunResult GetStateFromDataMgr();

        protected abstract void ReadResources();

        protected abstract void ReleaseDataObjects();

        protected abstract void SetStateToDataMgr();

        protected abstract ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param);

        protected abstract ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param);

        /// <summary>
        /// The counter is changed under _mutex so nested batches from several threads count
        /// correctly; only the 0→1 step snapshots the pending flags, and inner Begin calls just
        /// increment. Example: Begin, Begin, End, End runs StartDoTransaction(true) on the first
        /// call and StartDoTransaction(false) on the last.
        /// </summary>
        public override ProcessMgr.TransactionResult BeginBatchParam()
        {
            lock (_mutex)
            {
                _numTransactions++;
                if (_numTransactions == 1)
                    return StartDoTransaction(true);
                return ProcessMgr.TransactionResult.Success;
            }
        }

        /// <summary>
        /// Passes trivially when the bitmap path is off; otherwise the descriptor must match the
        /// viewport exactly, e.g. a 100×50 bitmap against a 120×50 viewport logs an error and
        /// returns false.
        /// </summary>
        protected bool BitmapOk()
        {
            if (!_useBitmap)
                return true;

            int w = ViewPortWidth();
            int h = ViewPortHeight();
            if (BitmapInfo.PixelWidth != w || BitmapInfo.PixelHeight != h)
            {
                Logger.WriteLineError("The size of bitmap is mismatch({0},{1}), should be({2},{3})",
                    BitmapInfo.PixelWidth, BitmapInfo.PixelHeight, w, h);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Converts the two enums to the booleans ParamsChanged expects; only Init and Yes count as
        /// true.
        /// </summary>
        protected virtual ProcessMgr.ParamResult ChangedParams(GraphTransformer swSconvNeeded, RedrawAll redrawAll)
        {
            return ParamsChanged(swSconvNeeded == GraphTransformer.Init, redrawAll == RedrawAll.Yes);
        }

        /// <summary>
        /// Any visibility slot whose value changed forces both a transform re-init and a full
        /// redraw; DoTransaction is called on every slot, changed or not, after the check so
        /// Changed is evaluated first.
        /// </summary>
        protected virtual ProcessMgr.CopyParamResult CopyBaseParams(bool checkParams)
        {
            for (int i = 0; i < MaxItems; i++)
            {
                if (Visible[i].Changed())
                    ParamsChanged(true, true);
                Visible[i].DoTransaction();
            }
            return ProcessMgr.CopyParamResult.Success;
        }

        /// <summary>
        /// Called from the processing pass; it commits pending flags and copies parameters only
        /// when no batch is open, so changes made inside a batch wait until EndBatchParam replays
        /// them. changed reports whether a transform re-init is current or a parameter copy ran.
        /// </summary>
        protected ProcessMgr.CopyParamResult CopyParams(bool checkParams, out bool changed)
        {
            ProcessMgr.CopyParamResult ret = ProcessMgr.CopyParamResult.Success;
            changed = false;

            // A pending transform re-init is committed first, even during a batch, so Current can
            // be tested right after.
            if (_graphTransformInitNeeded.New)
            {
                _graphTransformInitNeeded.DoTransaction();
                _graphTransformInitNeeded.New = false;
            }
            if (_graphTransformInitNeeded.Current)
                changed = true;
            if (_doCopyParamRec && _numTransactions == 0)
            {
                ProcessMgr.CopyParamResult pret = CopyOtherParams(checkParams);

                // ReTrial returns before _doCopyParamRec is cleared, so the whole copy is
                // attempted again on the next call; non-ReTrial results are OR-combined into ret.
                if (pret == ProcessMgr.CopyParamResult.ReTrial)
                    return pret;
                ret |= pret;
                pret = CopyBaseParams(checkParams);
                if (pret == ProcessMgr.CopyParamResult.ReTrial)
                    return pret;
                ret |= pret;
                changed = true;

                // this has to be at the end here because other callback internal
                // need to be culled and process first. 
                // For the same reason, _graphTransformInitNeeded  also has to be here

                if (_redrawAll.New)
                {
                    _redrawAll.DoTransaction();
                    _redrawAll.New = false;
                }

                // Checked a second time because CopyOtherParams or CopyBaseParams may have called
                // ParamsChanged and set New again.
                if (_graphTransformInitNeeded.New)
                {
                    _graphTransformInitNeeded.DoTransaction();
                    _graphTransformInitNeeded.New = false;
                }
                _doCopyParamRec = false;
            }
            return ret;
        }

        /// <summary>
        /// Dispatches messages raised while replaying an interval; messages whose source is this
        /// unit's own render cache are ignored so its own output changes don't trigger geometry or
        /// colormap handling. Unlike DataMgrCallback, other descriptions are dropped.
        /// </summary>
        protected override void CallbacksFromInterval(DataManageMessage m)
        {
            UpdateIdEnum description = m.Description;
            ObjectBase src = m.SourceObject;
            switch (description)
            {
                case UpdateIdEnum.Geometry:
                    if (!object.ReferenceEquals(_renderCache, src))
                    {
                        DMC_Geometry(src);
                    }
                    break;
                case UpdateIdEnum.Colormap:
                    if (!object.ReferenceEquals(_renderCache, src))
                    {
                        DMC_ColorTable(src);
                    }
                    break;
                case UpdateIdEnum.ParorocessParameter:
                    if (!object.ReferenceEquals(_renderCache, src))
                    {
                        DMC_ParameterChange(src);
                    }
                    break;
            }
        }

        /// <summary>
        /// Same dispatch as CallbacksFromInterval, with the same self-source filter, but any other
        /// description goes to DMC_Other.
        /// </summary>
        protected override void DataMgrCallback(DataManageMessage m)
        {
            UpdateIdEnum description = m.Description;
            ObjectBase src = m.SourceObject;
            switch (description)
            {
                case UpdateIdEnum.Geometry:
                    if (!object.ReferenceEquals(_renderCache, src))
                    {
                        DMC_Geometry(src);
                    }
                    break;
                case UpdateIdEnum.Colormap:
                    if (!object.ReferenceEquals(_renderCache, src))
                    {
                        DMC_ColorTable(src);
                    }
                    break;
                case UpdateIdEnum.ParorocessParameter:
                    if (!object.ReferenceEquals(_renderCache, src))
                    {
                        DMC_ParameterChange(src);
                    }
                    break;
                default:
                    DMC_Other(m);
                    break;
            }
        }

        /// <summary>
        /// Returns the unit to its unconnected, uninitialised state. The order matters: callbacks
        /// are removed before data objects are released, freeze states are undone through the DMC_
        /// hooks so overrides see the unfreeze, and bitmap data is cleared while RenderManager is
        /// still set.
        /// </summary>
        public override void Disable()
        {
            _runMode = RunModeEnum.FreezeImage;
            _initialized = false;
            // Resetting the batch counter here means the ChangedParams call below takes the
            // non-transaction path and arms the flags directly.
            _numTransactions = 0L;
            for (int i = 0; i < LastInitTime.Length; i++)
            {
                LastInitTime[i] = TimeStamp.Zero;
            }
            DeleteAllDataMgrCallbacks();
            ReleaseDataObjects();
            if (_timeMotionFreeze)
                DMC_TimeMotionFreeze(false);
            if (_tissueFreeze)
                DMC_2DFreeze(false);
            for (int i = 0; i < MaxItems; i++)
                ModeRecords[i] = null;
            for (int i = 0; i < MaxItems; i++)
                InputProcessCaches[i] = null;
            _renderRecord = null;
            DataModelBase.Release(ref _renderCache);
            ProcessUnitOptions.Clear();
            _viewPortOrigin.Set(0, 0);
            _viewPort.Reset();
            if (RenderManager != null && BitmapInfo != null)
            {
                RenderManager.ClearBitmapData(BitmapInfo);
            }
            if (BitmapInfo != null)
            {
                BitmapInfo.Clear();
            }
            RenderManager = null;
            _colormapCallback = false;
            // Re-arms every pending request so the first CopyParams after re-enabling performs a
            // full copy, transform re-init and redraw.
            _doCopyParamRec = true;
            _graphTransformInitNeeded.New = true;
            _redrawAll.New = true;
            ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
            _hasValidDataItems = false;
            for (int i = 0; i < MaxItems; i++)
            {
                // All slots go back to visible; InitializeCheckInput later narrows them to the
                // slots that actually have a mode record.
                Visible[i].Init(true);
            }
            _dataMgrTimeStamp = TimeStamp.ErrorTime;
        }

        /// <summary>
        /// Unregisters from the render manager before the bitmap descriptor is disposed and nulled,
        /// so the manager no longer refers to it.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            DeleteAllDataMgrCallbacks();
            if (RenderManager != null)
            {
                RenderManager.BitmapOwnerUnregister(this);
                RenderManager.ClearBitmapData(BitmapInfo);
            }
            if (BitmapInfo != null)
            {
                BitmapInfo.Dispose();
                BitmapInfo = null;
            }
        }

        protected virtual void DMC_2DFreeze(bool freeze2D)
        {
            _tissueFreeze = freeze2D;
        }

        protected virtual void DMC_ColorTable(ObjectBase dmObject)
        {
            _colormapCallback = true;
        }

        protected virtual void DMC_ColorTableParamChanged(ObjectBase dmObject)
        {
            _colormapCallback = true;
        }

        /// <summary>
        /// Runs under _mutex because geometry messages can arrive while parameters are being
        /// copied; it invalidates the current data items and asks for a transform re-init through
        /// New rather than ParamsChanged, so it bypasses the batch deferral.
        /// </summary>
        protected virtual void DMC_Geometry(ObjectBase dmObject)
        {
            lock (_mutex)
            {
                _hasValidDataItems = false;
                _graphTransformInitNeeded.New = true;
            }
        }

        protected virtual void DMC_Other(DataManageMessage message)
        {
        }

        protected virtual void DMC_ParameterChange(ObjectBase dmObject)
        {
        }

        protected virtual ProcessMgr.RunResult DMC_TimeMotionFreeze(bool freezeTM)
        {
            _timeMotionFreeze = freezeTM;
            return ProcessMgr.RunResult.Success;
        }

        protected internal virtual void DMC_OnLiveSetupEnd()
        {
        }

        /// <summary>
        /// Clears the bitmap only when both the manager and descriptor exist, but always schedules
        /// a parameter copy for the next pass.
        /// </summary>
        protected virtual void DoGraphicsReset()
        {
            if (RenderManager != null && BitmapInfo != null)
            {
                RenderManager.ClearBitmapData(BitmapInfo);
                BitmapInfo.Clear();
            }
            _doCopyParamRec = true;
        }

        /// <summary>
        /// A surplus End (counter going below zero) is clamped to 0 and replays nothing; only the
        /// 1→0 step replays the deferred flags.
        /// </summary>
        public override ProcessMgr.TransactionResult EndBatchParam()
        {
            lock (_mutex)
            {
                _numTransactions--;
                if (_numTransactions < 0)
                {
                    _numTransactions = 0L;
                    return ProcessMgr.TransactionResult.Success;
                }
                if (_numTransactions == 0)
                    return StartDoTransaction(false);
                return ProcessMgr.TransactionResult.Success;
            }
        }

        protected virtual bool GetConnScrollTimeMotion(out object param)
        {
            param = null;
            return false;
        }

        /// <summary>
        /// Mode records map to their own slot; the render record and the connected record both
        /// report slot 0's pending value. Anything else is BelongsError.
        /// </summary>
        protected virtual ProcessMgr.ParamResult GetParamVisible(DataModelBase dmObj, out object param)
        {
            param = null;
            for (int i = 0; i < MaxItems; i++)
            {
                if (object.ReferenceEquals(dmObj, ModeRecords[i]))
                {
                    param = Visible[i].New;
                    return ProcessMgr.ParamResult.NoError;
                }
            }
            if (object.ReferenceEquals(dmObj, _renderRecord) || object.ReferenceEquals(dmObj, _record))
            {
                param = Visible[0].New;
                return ProcessMgr.ParamResult.NoError;
            }
            return ProcessMgr.ParamResult.BelongsError;
        }

        /// <summary>
        /// Returns false for any command it does not handle, so callers can tell "unsupported" from
        /// a null value.
        /// </summary>
        public override bool GetProcessorParam(ProcessorCmdEnum paramName, out object param)
        {
            param = null;
            bool ret = true;
            switch (paramName)
            {
                case ProcessorCmdEnum.RenderManager:
                    param = RenderManager;
                    break;
                case ProcessorCmdEnum.ConnScrollTimeMotion:
                    ret = GetConnScrollTimeMotion(out param);
                    break;
                case ProcessorCmdEnum.DebugAlsarenFlags:
                    param = _alsarenDebugFlag;
                    break;
                default:
                    ret = false;
                    break;
            }
            return ret;
        }

        protected virtual void InitializeBasic()
        {
            _initialized = false;
            ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
        }

        protected virtual ProcessingCache GetInputFromMode(ModeRecord modeRecord)
        {
            return modeRecord.ProcessingOutput;
        }

        /// <summary>
        /// Requires a connected record, otherwise it throws. inputCount must not exceed MaxItems
        /// (2), since it indexes the fixed-size arrays. Each filled slot gets a data-manager
        /// callback and its processing cache; empty slots are marked invisible.
        /// </summary>
        protected virtual void InitializeCheckInput(int inputCount)
        {
            if (_record == null)
            {
                throw new ArgumentException("Visualizer.CheckInput 1");
            }
            for (int i = 0; i < inputCount; i++)
            {
                Visible[i].Init(ModeRecords[i] != null);
                if (ModeRecords[i] != null)
                {
                    SetDataMgrCallback(null, ModeRecords[i]);
                    ProcessingCache cache = GetInputFromMode(ModeRecords[i]);
                    InputProcessCaches[i] = cache;
                }
            }
            // Keeps a time controller chosen earlier and falls back to the connected record only
            // when none is set.
            if (null == _timeController)
                _timeController = _record;
        }

        protected virtual void InitializeGraphics()
        {
            DoGraphicsReset();
        }

        protected virtual void OnViewPortChanged()
        {
        }

        /// <summary>
        /// Inside a batch the requests are only accumulated in the *Trans flags and NoError is
        /// returned; EndBatchParam later calls this method again with them. Outside a batch it arms
        /// the pending flags and a parameter copy, returning GTIndependent when a transform re-init
        /// is requested and RedrawAll otherwise.
        /// </summary>
        protected virtual ProcessMgr.ParamResult ParamsChanged(bool swSconvInitNeeded = true, bool redrawAll = true)
        {
            //no change, just set the parameter for the case
            //that it is in a transaction
            if (_numTransactions > 0L)
            {
                if (swSconvInitNeeded)
                    _swSconvInitNeededTrans = true;
                if (redrawAll)
                    _redrawAllTrans = true;
                return ProcessMgr.ParamResult.NoError;
            }
            if (swSconvInitNeeded)
                _graphTransformInitNeeded.New = true;
            if (redrawAll)
                _redrawAll.New = true;
            _doCopyParamRec = true;
            return swSconvInitNeeded ? ProcessMgr.ParamResult.GTIndependent : ProcessMgr.ParamResult.RedrawAll;
        }

        protected virtual bool RedrawNeeded()
        {
            return _redrawAll.Current;
        }

        /// <summary>
        /// Changing the record marks the unit uninitialised so it must be initialised again before
        /// Belongs accepts parameter calls.
        /// </summary>
        protected virtual void SetConnectedRecord(Record record)
        {
            _record = record;
            _initialized = false;
        }

        protected virtual void SetConnFileSave(bool start)
        {
        }

        /// <summary>
        /// Drops all accumulated frame state: requests a full re-init and redraw, invalidates data
        /// items and restarts both interval start times at Zero so the next geometry query covers
        /// everything from the beginning.
        /// </summary>
        protected virtual void SetConnFlush()
        {
            ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
            _hasValidDataItems = false;
            for (int i = 0; i < LastInitTime.Length; i++)
            {
                LastInitTime[i] = TimeStamp.Zero;
            }
            ReleaseDataObjects();
        }

        /// <summary>
        /// Only slot 0 is filled here, and the render record is taken from the mode record; a null
        /// record leaves the connections unchanged and returns RunFail.
        /// </summary>
        protected virtual ProcessMgr.RunResult SetConnInputItem(ModeRecord modeRecord)
        {
            if (modeRecord != null)
            {
                ModeRecords[0] = modeRecord;
                _renderRecord = modeRecord.RenderRecord;
                return ProcessMgr.RunResult.Success;
            }
            return ProcessMgr.RunResult.RunFail;
        }

        protected virtual void SetConnLiveTmBaseTime(double time)
        {
        }

        /// <summary>
        /// Reconnecting the same cache is a no-op, but switching caches after initialisation
        /// throws, so Disable must run first. The new cache is tagged with this unit's name.
        /// </summary>
        protected virtual ProcessMgr.RunResult SetConnOutputItem(RenderCache renderCache)
        {
            if (_renderCache == renderCache)
            {
                return ProcessMgr.RunResult.Success;
            }
            if (_initialized)
            {
                // disconnect needed
                throw new InvalidOperationException("Visualizer.SetConnOutputItem error 1");
            }
            _renderCache = renderCache;
            ((DataModelBase)_renderCache).SetParameter<string>(RecordParams.ProcessUnit, ProcessUnitName.Name);
            return ProcessMgr.RunResult.Success;
        }

        protected virtual ProcessMgr.RunResult SetConnScrollTimeMotion(object scrollInfo)
        {
            return ProcessMgr.RunResult.RunFail;
        }

        /// <summary>
        /// Order: store the rectangle, let subclasses react, push the render region (which reads
        /// _viewPort), request re-init and redraw, then mirror the rectangle into the render record
        /// when one is connected.
        /// </summary>
        public override void SetDisplayViewPort(IntRect viewPort)
        {
            _viewPort = viewPort;
            OnViewPortChanged();
            SetRenderRegion();
            ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
            if (_renderRecord != null)
            {
                _renderRecord.ViewPort = viewPort;
            }
        }

        /// <summary>
        /// Only flags a redraw when the value actually changes; the change itself reaches the
        /// transform re-init through CopyBaseParams, which sees Changed on the slot.
        /// _doCopyParamRec is set even when no slot matches.
        /// </summary>
        protected virtual ProcessMgr.ParamResult SetParamVisible(DataModelBase dmObj, bool visible)
        {
            ProcessMgr.ParamResult ret = ProcessMgr.ParamResult.NoError;
            for (int i = 0; i < MaxItems; i++)
            {
                if (object.ReferenceEquals(dmObj, ModeRecords[i]))
                {
                    if (visible != Visible[i].New)
                    {
                        Visible[i].New = visible;
                        ret = ProcessMgr.ParamResult.RedrawAll;
                    }
                }
                _doCopyParamRec = true;
            }
            return ret;
        }

        /// <summary>
        /// Flush and the two debug pairs are mutually exclusive branches; SetupLiveEnd is tested
        /// separately afterwards.
        /// </summary>
        public override void SetScannerCtrl(UpdateIdEnum enumValue)
        {
            if (enumValue == UpdateIdEnum.Flush)
            {
                SetConnFlush();
            }
            else if (enumValue == UpdateIdEnum.DebugOn)
                DMC_2DFreeze(true);
            else if (enumValue == UpdateIdEnum.DebugOff)
                DMC_2DFreeze(false);
            else if (enumValue == UpdateIdEnum.TmDebugOn)
                DMC_TimeMotionFreeze(true);
            else if (enumValue == UpdateIdEnum.TmDebugOff)
                DMC_TimeMotionFreeze(false);
            if (enumValue == UpdateIdEnum.SetupLiveEnd)
            {
                DMC_OnLiveSetupEnd();
            }
        }

        public override void SetProcessorParam(ProcessorCmdEnum paramName, object param)
        {
            switch (paramName)
            {
                case ProcessorCmdEnum.Flush:
                    SetConnFlush();
                    break;
                case ProcessorCmdEnum.ConnectedRecord:
                    SetConnectedRecord((Record)param);
                    break;
                case ProcessorCmdEnum.ConnInputItem:
                    SetConnInputItem((ModeRecord)param);
                    break;
                case ProcessorCmdEnum.ConnOutputItem:
                    SetConnOutputItem((RenderCache)param);
                    break;
                case ProcessorCmdEnum.RenderManager:
                    SetRenderManager((IRenderManager)param);
                    break;
                case ProcessorCmdEnum.GraphicReset:
                    DoGraphicsReset();
                    break;
                case ProcessorCmdEnum.FreezeRange:
                    // Ignored before initialisation; a null param selects the full range from
                    // FirstTime to LastTime, otherwise the given interval replaces it.
                    if (_initialized)
                    {
                        _framesInterval = new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime);
                        if (param != null)
                        {
                            _framesInterval = (TimeInterval)param;
                        }
                    }
                    break;
                case ProcessorCmdEnum.FileStart:
                    if (_initialized)
                    {
                        SetConnFileSave(true);
                    }
                    break;
                case ProcessorCmdEnum.FileStop:
                    if (_initialized)
                    {
                        SetConnFileSave(false);
                    }
                    break;
                case ProcessorCmdEnum.ConnLiveTmBaseTime:
                    SetConnLiveTmBaseTime(Convert.ToDouble(param));
                    break;
                case ProcessorCmdEnum.ConnScrollTimeMotion:
                    SetConnScrollTimeMotion(param);
                    break;
                case ProcessorCmdEnum.ViewPortOrigin:
                    _viewPortOrigin = (IVector3D)param;
                    break;
                case ProcessorCmdEnum.DebugAlsarenFlags:
                    _alsarenDebugFlag = (int)param;
                    break;
            }
        }

        protected virtual void SetRenderManager(IRenderManager renderManager)
        {
            RenderManager = renderManager;
        }

        /// <summary>
        /// The dirty rectangle is cleared before the new region is sent so no stale area from the
        /// old viewport is kept.
        /// </summary>
        protected virtual void SetRenderRegion()
        {
            if (BitmapInfo != null)
            {
                BitmapInfo.ClearDirtyRect(false);
            }
            if (RenderManager != null)
            {
                RenderManager.SetRenderRegion(this, _viewPort);
            }
        }

        /// <summary>
        /// Entering Live asks for a full redraw directly through New, bypassing any open batch;
        /// other modes only record the value.
        /// </summary>
        public override void SetRunMode(RunModeEnum runMode)
        {
            _runMode = runMode;
            if (_runMode == RunModeEnum.Live)
            {
                _redrawAll.New = true;
            }
        }

        /// <summary>
        /// On start, a request already current or still pending is carried into the batch flags and
        /// the pending New values are cleared, so CopyParams does not act on them mid-batch. On
        /// end, ParamsChanged is replayed once with the combined flags, and only if either is set.
        /// </summary>
        protected virtual ProcessMgr.TransactionResult StartDoTransaction(bool start)
        {
            if (start)
            {
                _swSconvInitNeededTrans = _graphTransformInitNeeded.Current || _graphTransformInitNeeded.New;
                _graphTransformInitNeeded.New = false;
                _redrawAllTrans = _redrawAll.Current || _redrawAll.New;
                _redrawAll.New = false;
            }
            else
            {
                if (_swSconvInitNeededTrans || _redrawAllTrans)
                    ParamsChanged(_swSconvInitNeededTrans, _redrawAllTrans);
            }
            return ProcessMgr.TransactionResult.Success;
        }

        public int ViewPortHeight()
        {
            // Computed as Bottom minus Top, e.g. Top 20, Bottom 220 gives 200.
            return _viewPort.Bottom - _viewPort.Top;
        }

        public int ViewPortWidth()
        {
            // Computed as Right minus Left, e.g. Left 10, Right 110 gives 100.
            return _viewPort.Right - _viewPort.Left;
        }

        public bool IsLiveVisual()
        {
            return _record is LiveRecord;
        }

        /// <summary>
        /// Requires the render manager to be the concrete RenderManager class, as the cast throws
        /// for any other IRenderManager implementation.
        /// </summary>
        public void RedrawCurrent()
        {
            if (RenderManager != null && BitmapInfo != null)
            {
                BitmapInfo.UpdateToRender(true, RenderManager, 0);
                ((Alsaren.DataManager.Render.RenderManager)RenderManager).ForceRender(BitmapInfo);
            }
        }

        public override void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting)
        {
            //nothing to do in this implementation.
        }

        /// <summary>
        /// A visualizer draws what its inputs hold up to a time; a frame given directly is drawn
        /// at its own time.
        /// </summary>
        public override Frame Execute(Frame inputFrame)
        {
            return Execute(inputFrame.FrameTime);
        }

        /// <summary>
        /// An uninitialised unit, or an invalid viewport when subclasses validate it, reports
        /// ImageRedrawed rather than an error; a missing render manager is logged and reported as
        /// ReturnError.
        /// </summary>
        protected override ProcessMgr.UpdateResultEnum CanExecute()
        {
            if (!_initialized || (ValidateViewPort() && !_viewPort.IsValid()))
                return ProcessMgr.UpdateResultEnum.ImageRedrawed;
            if (RenderManager == null)
            {
                Logger.WriteLineError("Update - called with no valid GraphicManagerHandle");
                return ProcessMgr.UpdateResultEnum.ReturnError;
            }
            return ProcessMgr.UpdateResultEnum.CanContinue;
        }

        protected virtual bool ValidateViewPort()
        {
            return true;
        }

        #region Dmr Getter/Setter

        /// <summary>
        /// Ownership is checked first, and a request aimed at the render cache is redirected to its
        /// render record. Verify may rewrite param by reference, and an Invalid result rejects the
        /// call. The subclass implementation runs under _mutex and receives the original paramName.
        /// </summary>
        public override ProcessMgr.ParamResult SetDmrParam(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ProcessMgr.ParamResult ret = Belongs(dmObj);
            if (ret != ProcessMgr.ParamResult.NoError)
            {
                return ret;
            }
            if (dmObj == _renderCache)
                dmObj = _renderRecord;
            RecordParams name = Verify(paramName, ref param);
            lock (_mutex)
            {
                switch (name)
                {
                    case RecordParams.Invalid:
                        return ProcessMgr.ParamResult.InvalidParam;
                    default:
                        return SetDmrParamImpl(dmObj, paramName, param);
                }
            }
        }

        /// <summary>
        /// Uses the same ownership check and render-cache redirection as SetDmrParam, but does not
        /// call Verify and does not take _mutex.
        /// </summary>
        public override ProcessMgr.ParamResult GetDmrParam(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            ProcessMgr.ParamResult ret = Belongs(dmObj);

            if (ret != ProcessMgr.ParamResult.NoError)
            {
                return ret;
            }
            if (dmObj == _renderCache)
                dmObj = _renderRecord;
            return GetDmrParamImpl(dmObj, paramName, out param);
        }

        /// <summary>
        /// Before initialisation every object is refused with OnlyAfterInit; afterwards the
        /// connected record, render record, render cache and any filled mode-record slot are
        /// accepted.
        /// </summary>
        protected virtual ProcessMgr.ParamResult Belongs(DataModelBase dmObj)
        {
            if (!_initialized)
                return ProcessMgr.ParamResult.OnlyAfterInit;
            if (dmObj == _record || dmObj == _renderRecord ||
                    dmObj == _renderCache)
            {
                return ProcessMgr.ParamResult.NoError;
            }
            for (int i = 0; i < MaxItems; i++)
            {
                if (ModeRecords[i] != null && ModeRecords[i] == dmObj)
                {
                    return ProcessMgr.ParamResult.NoError;
                }
            }
            return ProcessMgr.ParamResult.BelongsError;
        }

        /// <summary>
        /// frames must hold at least MaxItems entries. For each slot with both a record and a
        /// frame, interval callbacks run from the slot's last time up to the frame's time, and
        /// LastInitTime then advances so the next call starts where this one ended. Example: a
        /// start of Zero and a frame at t covers Zero..t, and the following call starts at t.
        /// </summary>
        protected void QueryGeometryChanges(TimeStamp currentTime, Frame[] frames)
        {
            using (new LockRelease(_mutex))
            {
                for (int i = 0; i < MaxItems; i++)
                {
                    if (ModeRecords[i] != null && frames[i] != null)
                    {
                        CallbacksFromInterval(ModeRecords[i], LastInitTime[i], frames[i].FrameTime);
                        LastInitTime[i] = frames[i].FrameTime;
                    }
                }
            }
            // Stored outside the LockRelease scope, after all slots have been processed.
            _dataMgrTimeStamp = currentTime;
        }

        #endregion Dmr Getter/Setter

        protected int BitsPerPixel { get; private set; }
        /// <summary>
        /// Set by the colormap callbacks.
        /// </summary>
        protected bool _colormapCallback;
        protected internal BitmapInfo BitmapInfo { get; private set; }
        /// <summary>
        /// Set when a parameter copy is pending; CopyParams clears it only after a copy that was
        /// not cut short by ReTrial.
        /// </summary>
        protected bool _doCopyParamRec;
        /// <summary>
        /// New holds a pending request to re-initialise the graph transform, and Current the state
        /// committed by CopyParams.
        /// </summary>
        protected ProcessUnitParam<bool> _graphTransformInitNeeded;
        protected ImagePP ImagePPres { get; private set; }
        protected bool _hasValidDataItems;
        protected bool _initialized;
        /// <summary>
        /// Start time of the next interval query for each input slot.
        /// </summary>
        protected TimeStamp[] LastInitTime { get; private set; }
        /// <summary>
        /// Guards the batch counter, geometry invalidation and parameter setting.
        /// </summary>
        protected readonly object _mutex = new object();
        protected TimeInterval _framesInterval;
        protected ModeRecord[] ModeRecords { get; private set; }
        /// <summary>
        /// Depth of nested BeginBatchParam calls; while it is above zero, ParamsChanged defers
        /// requests and CopyParams skips the parameter copy.
        /// </summary>
        protected long _numTransactions;
        protected ProcessingCache[] InputProcessCaches { get; private set; }

        /// <summary>
        /// if true, the visualizer keeps the last image(s) in the beginning.
        /// Name made to match the mode.
        /// </summary>
        public bool KeepLastImage { get; protected set; }

        protected bool _tissueFreeze;
        protected RunModeEnum _runMode;
        protected RenderCache _renderCache;
        protected RenderRecord _renderRecord;
        protected IRenderManager RenderManager { get; private set; }
        protected Record _record;
        /// <summary>
        /// Uses the same New/Current scheme as _graphTransformInitNeeded; RedrawNeeded reads
        /// Current.
        /// </summary>
        protected ProcessUnitParam<bool> _redrawAll;
        /// <summary>
        /// Holds redraw requests accumulated during an open batch, replayed by
        /// StartDoTransaction(false).
        /// </summary>
        protected bool _redrawAllTrans;
        protected bool _swSconvInitNeededTrans;
        protected DataModelBase _timeController;
        protected bool _timeMotionFreeze;
        protected IntRect _viewPort;
        protected IVector3D _viewPortOrigin;
        /// <summary>
        /// When false, BitmapOk skips the size check.
        /// </summary>
        protected bool _useBitmap;
        /// <summary>
        /// One visibility parameter per input slot; slot 0 also answers for the render record and
        /// the connected record.
        /// </summary>
        protected ProcessUnitParam<bool>[] Visible;

        /// <summary>
        /// ChangedParams treats only Init as a request to re-initialise.
        /// </summary>
        public enum GraphTransformer
        {
            Uninit = 0, Init = 1
        };

        public enum RedrawAll
        {
            No = 0, Yes = 1
        };

        /// <summary>
        /// Sizes every per-input array; SetConnInputItem fills slot 0 only, and
        /// InitializeCheckInput may fill up to this many slots.
        /// </summary>
        protected const int MaxItems = 2;
        protected internal const int Bf_DIB32 = 32;

        #endregion Methods
    }
}
