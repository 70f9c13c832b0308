/*
 * Turns frames from a mode record's raw-input cache into output frames, as the abstract base for
 * display processing units. A frame arrives in one of two ways: it is pulled by time stamp through
 * Execute(TimeStamp), or it is pushed as a batch through a live record's RealtimeProcessing event
 * when frame processing is on. Setup runs in a fixed order: SetProcessorParam supplies the record,
 * input mode record and levels while the filter is disabled, Enable wires the inputs and output
 * cache, and Disable unhooks everything. Parameter and control calls first go through Belongs,
 * then the sub-filter chain, then this class, with unknown names passed to the abstract Impl
 * methods. _mutex guards the geometry flag, parameter writes and PreExecute.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Geometries;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Diagnostics;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.Infrastructure.Utilities;
using ParamResult = ProcessMgr.ParamResult;
using TransactionResult = ProcessMgr.TransactionResult;
using UpdateResultEnum = ProcessMgr.UpdateResultEnum;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.Utilities;
using System.Linq;
using Alsaren.Core;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// Base for filters that may own a chain of sub-filters, which receive the same enable,
    /// disable, run-mode, control and parameter calls.
    /// </summary>
    public abstract class Filter : DataMgrHelper
    {
        /// <summary>
        /// Caps realtime error logging: the counter is pre-incremented before the test, so at most
        /// 199 exceptions are logged until Enable or Disable resets it.
        /// </summary>
        private const int MaxRealtimeErrorLogCount = 200;

        /// <summary>
        /// PreExecute loads each input frame's grid size into New, and a pending Changed() commits
        /// it with DoTransaction and flags a geometry change.
        /// </summary>
        private ProcessUnitParam<IVector3D> _gridSize;
        protected Record _record;
        protected ProcessingCache _outputProcessCache;
        protected RenderRecord _renderRecord;
        protected ModeRecord _modeRecord;
        protected Frame _inputFrame;
        /// <summary>
        /// Follows the connected mode record's RawInput; SetConnInputItem sets it and Disable
        /// clears it.
        /// </summary>
        protected ProcessingCache _inputProcessCache { get; private set; }
        /// <summary>
        /// When true and frame processing is off, FinishFrameProcessing enables each output frame.
        /// </summary>
        protected bool _cacheOutputFrame;
        /// <summary>
        /// tissue freeze, which is decided by imageRes, 
        /// reflect image freeze, not guarantee time freeze for cineloop
        /// </summary>
        private bool _timeMotionFreeze;
        /// <summary>
        /// Set by DMC_Freeze. In Pause mode it lets GetInputFrame report an unchanged frame as
        /// changed if that frame has at least two grid dimensions.
        /// </summary>
        protected bool _tissueFreeze;
        protected IVector3D _viewPortSize;
        /// <summary>
        /// This class only ever sets the flag to true: on flush, Enable, a hidden CanExecute and a
        /// geometry callback or grid-size change in PreExecute.
        /// </summary>
        protected bool _geometryChanged;
        protected bool _geometryCallback;
        protected bool _colormapCallback;
        /// <summary>
        /// True means frames are pushed through the live record's RealtimeProcessing event instead
        /// of being fetched by time. It is set by ProcessorCmdEnum.FrameProcessing, and
        /// InitializeInputs forces it false when the mode record is not a LiveModeRecord.
        /// </summary>
        private bool _frameProcessing;
        protected bool _initialized;
        protected RunModeEnum _runMode;
        protected bool _visible;
        protected SampleTypeEnum _outputSampleType;
        protected string _probeFamily;
        protected string _probeName;
        protected string _application;
        /// <summary>
        /// Lock held by DMC_Geometry, SetDmrParam's own switch and PreExecute.
        /// </summary>
        protected object _mutex = new object();
        /// <summary>
        /// Loaded from the record's InstanceId in InitializeInputs.
        /// </summary>
        protected int _recordVersion;
        /// <summary>
        /// Static, so all filter instances share one last miss time, written when GetInputFrame
        /// finds no usable frame outside Pause mode.
        /// </summary>
        protected static TimeStamp _lastNoFrameTime;
        /// <summary>
        /// Parallel instance index, set by ProcessorCmdEnum.ParallelGroup. DMC_FrameEvent skips
        /// thread contexts whose CurrentIdx differs from it.
        /// </summary>
        private int _multiInstanceIdx;

        /// <summary>
        /// Child filters, filled by ProcessorCmdEnum.SubFilterList; the backing object is always a
        /// NotificationList&lt;Filter&gt;, which the casts elsewhere depend on.
        /// </summary>
        public IReadableList<Filter> Subchain { get; private set; }
        protected ImagePP ImagePPRes { get; private set; }

        /// <summary>
        /// the output of realtime processing
        /// </summary>
        protected NotificationList<Frame> RealtimeProcessingOutput { get; private set; }

        /// <summary>
        /// Processing stage of this filter. GetInputFrame compares it with the frame's own level,
        /// output frames are stamped with it, and SubFilterList numbers the children from it.
        /// </summary>
        internal byte ProcessLevel { get; set; }
        /// <summary>
        /// Called by GetDmrParam for every name this class does not handle itself.
        /// </summary>
        protected abstract ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param);
        /// <summary>
        /// Called by SetDmrParam for every verified name that is not probe, app, visibility or
        /// Invalid.
        /// </summary>
        protected abstract ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param);
        /// <summary>
        /// getInput is false when Execute(Frame) has already put the frame in _inputFrame, so no
        /// fetch from the cache is needed.
        /// </summary>
        protected abstract Frame Execute(TimeStamp dmTime, bool getInput);

        protected IDMProcessManager ProcessManager { get; private set; }

        protected bool RealtimeOnly { get; set; }

        /// <summary>
        /// 	Constructor.
        ///
        ///	</summary>
        /// <param name="imageRes"> image processing environment. </param>

        protected Filter(ImagePP imageRes)
        {
            ImagePPRes = imageRes;
            // The time stamp starts as ErrorTime until PreExecute records the first frame time.
            _dataMgrTimeStamp = TimeStamp.ErrorTime;
            _geometryChanged = false;
            _geometryCallback = false;
            _colormapCallback = false;
            _visible = false;
            _record = null;
            _initialized = false;
            _tissueFreeze = false;
            _frameProcessing = false;
            ProcessUnitName = ProcessUnitNames.Empty;
            _runMode = RunModeEnum.Live;
            _alsarenDebugFlag = 0;
            _recordVersion = 0;

            // Both lists exist from construction, so the Count checks and foreach loops elsewhere
            // never meet null.
            RealtimeProcessingOutput = new NotificationList<Frame>();
            Subchain = new NotificationList<Filter>();
        }
        /// <summary>
        /// 	Begins the batch parameter.
        /// </summary>
        public override TransactionResult BeginBatchParam()
        {
            // No batching state is kept; the call only reports whether the filter is enabled.
            if (!_initialized) return TransactionResult.NotInited;
            return TransactionResult.Successful;
        }

        protected virtual bool ChangeGridSize(ref IVector3D gridSize, double time)
        {
            return false;
        }

        protected virtual bool CopyParams()
        {
            return false;
        }

        /// <summary>
        /// Receives updates that PreExecute collects between the previous and current frame times.
        /// DynamicControl is forwarded whatever its source, while the other updates are only acted
        /// on when they come from this filter's mode record or its raw input.
        /// </summary>
        protected override void CallbacksFromInterval(DataManageMessage m)
        {
            var update = m.SourceObject;
            switch (m.Description)
            {
                case UpdateIdEnum.DynamicControl:
                    DMC_DynamicControl(update);
                    break;

                case UpdateIdEnum.Flush:
                    if (IsInputItem(update)) DMC_Flush(true);
                    break;

                case UpdateIdEnum.FrameRate:
                    if (IsInputItem(update)) DMC_FrameRate();
                    break;

                case UpdateIdEnum.Geometry:
                    if (IsInputItem(update))
                    {
                        DMC_Geometry(update);
                    }
                    break;

                case UpdateIdEnum.RFProcessing:
                    if (IsInputItem(update))
                    {
                        DMC_RFProcessing(update);
                    }
                    break;
            }
        }

        /// <summary>
        /// Of the direct data-manager messages, only Flush from an input item is handled; it marks
        /// the geometry as changed.
        /// </summary>
        protected override void DataMgrCallback(DataManageMessage m)
        {
            var update = m.SourceObject;
            var desc = m.Description;

            switch (desc)
            {
                case (UpdateIdEnum.Flush):
                    if (IsInputItem(update)) DMC_Flush(true);
                    break;
            }
        }

        /// <summary>
        /// Children are disabled before the parent. The realtime handler is removed while
        /// _frameProcessing still holds its old value, because the flag is cleared only at the end;
        /// clearing it earlier would leave the handler attached to the live record.
        /// </summary>
        public override void Disable()
        {
            _realtimeErrorLogCount = 0;

            if (Subchain.Count > 0)
            {
                foreach (Filter f in Subchain)
                {
                    f.Disable();
                }
            }

            _initialized = false;
            DeleteAllDataMgrCallbacks();
            if (_frameProcessing)
            {
                if (_modeRecord is LiveModeRecord live)
                {
                    live.RealtimeProcessing -= FrameEventCallbackFunc;
                }
            }

            _outputProcessCache = null;
            _inputProcessCache = null;
            _modeRecord = null;
            _renderRecord = null;
            _record = null;
            _tissueFreeze = false;
            _geometryCallback = false;
            _colormapCallback = false;
            _frameProcessing = false;

            // Visibility is reset to shown, matching the state that Enable sets.
            _visible = true;
            _dataMgrTimeStamp = TimeStamp.ErrorTime;
            _runMode = RunModeEnum.Live;
        }

        /// <summary>
        /// 	Disposes of the given disposeMe.
        ///
        ///	</summary>
        /// <param name="disposeMe"> true to dispose me. </param>

        protected override void Dispose(bool disposeMe)
        {
            // Disposes and removes the children only; disposeMe is not read and no state of this
            // filter is released here.
            if (Subchain.Count > 0)
            {
                foreach (Filter f in Subchain)
                {
                    f.Dispose();
                }
                ((NotificationList<Filter>)Subchain).Clear();
            }
        }

        protected virtual void DMC_DynamicControl(ObjectBase a)
        {
        }

        protected virtual void DMC_Flush(bool what)
        {
            _geometryChanged = true;
        }

        /// <summary>
        /// Handles a batch of frames pushed by the live record. Each frame runs through
        /// Execute(Frame), and m.Value is replaced with everything the frames produced.
        /// </summary>
        protected virtual void DMC_FrameEvent(DataManageMessage m)
        {
            if (FrameProcessing())
            {
                // Messages from another parallel instance's thread context are ignored, so each
                // frame is handled only by the instance whose index matches the context.
                if ((m.SourceObject is RealtimeProcessThreadContext context) &&
                    (context.CurrentIdx != _multiInstanceIdx))
                {
                    return;
                }
                // Output from every input frame is collected here and replaces m.Value, so the
                // caller gets the processed frames instead of its inputs. RealtimeProcessingOutput
                // is cleared before each frame, so each AddRange copies only that frame's output.
                var clonedList = new NotificationList<Frame>();
                // The cast throws if Value is not a frame list; FrameEventCallbackFunc catches the
                // exception and logs it within the limit.
                var frames = (IReadableList<Frame>)(m.Value);

                foreach (var item in frames)
                {
                    RealtimeProcessingOutput.Clear();
                    Execute(item);
                    if (RealtimeProcessingOutput.Count > 0)
                    {
                        clonedList.AddRange(RealtimeProcessingOutput);
                    }
                }

                m.Value = clonedList;
            }
            else
            {
                // Reached when the event fires while frame processing is off, for example after
                // the flag was cleared without unhooking.
                Logger.WriteLineError("Error on the set up of the frame processor");
            }
        }

        protected virtual void DMC_FrameRate()
        {
        }

        /// <summary>
        /// Only SetScannerCtrl calls this, and it does so only when frame processing is off.
        /// </summary>
        protected virtual void DMC_Freeze(bool freeze2D)
        {
            _tissueFreeze = freeze2D;
        }

        /// <summary>
        /// The flag is consumed at the next PreExecute, which commits the grid-size transaction and
        /// sets _geometryChanged.
        /// </summary>
        protected virtual void DMC_Geometry(ObjectBase a)
        {
            lock (_mutex)
            {
                _geometryCallback = true;
            }
        }

        /// <summary>
        /// Treated like a geometry update: the next PreExecute sees the flag and marks the geometry
        /// as changed.
        /// </summary>
        protected virtual void DMC_RFProcessing(ObjectBase a)
        {
            _geometryCallback = true;
        }

        protected internal virtual void DMC_OnLiveSetupEnd()
        {

        }

        /// <summary>
        /// Wires children to this filter's record and mode record, like SubFilterList does but
        /// without renumbering process levels. SetConnInputItem throws for a child that is enabled
        /// and gets a different mode record.
        /// </summary>
        protected void InitSubFilters(IEnumerable<Filter> filters)
        {
            foreach (var sub in filters)
            {
                sub.SetConnectedRecord(_record);
                sub.SetConnInputItem(_modeRecord);
            }
        }

        /// <summary>
        /// 	Enables this object.
        ///
        ///	</summary>
        /// <returns>
        /// 	true if it succeeds, false if it fails.
        /// </returns>

        public override bool Enable()
        {
            // Children are enabled first, and each enables its own children before this filter's
            // inputs are set up.
            _realtimeErrorLogCount = 0;

            if (Subchain.Count > 0)
            {
                foreach (Filter f in Subchain)
                {
                    f.Enable();
                }
            }

            _visible = true;
            // _initialized stays false until setup finishes. If InitializeInputs throws because no
            // record is connected, parameter calls keep returning NotInited.
            _initialized = false;
            _geometryChanged = true;
            InitializeInputs();
            if (FrameProcessing())
            {
                // With frame processing on, the raw input cache is given this filter's output
                // sample type.
                _modeRecord.RawInput.SetSampleType(_outputSampleType, 1e21);
            }

            // _modeRecord must already be connected through SetConnInputItem, otherwise this
            // dereference fails.
            _outputProcessCache = _modeRecord.ProcessingOutput;
            // SampleTypeEnum.Error means the filter declares no output sample type, so the cache's
            // setting is left as it is.
            if (_outputSampleType != SampleTypeEnum.Error)
            {
                _outputProcessCache.SetParameter(RecordParams.SampleType, _outputSampleType);
            }
            _initialized = true;

            return true;
        }

        /// <summary>
        /// 	Ends the batch parameter.
        ///
        ///	</summary>
        /// <returns>
        /// 	A TransactionResult.
        /// </returns>

        public override TransactionResult EndBatchParam()
        {
            // Like BeginBatchParam, this only reports whether the filter is enabled.
            if (!_initialized) return TransactionResult.NotInited;
            return TransactionResult.Successful;
        }

        private int _realtimeErrorLogCount;

        /// <summary>
        /// 	Frame event call back function.
        ///
        ///	</summary>
        /// <param name="me">
        /// 	Source for the.
        /// </param>
        /// <param name="m">
        /// 	Data manage message.
        /// </param>

        private void FrameEventCallbackFunc(object me, DataManageMessage m)
        {
            if ((m.SourceObject is RealtimeProcessThreadContext context) &&
                (context.TotalThreads == -1) &&
                (m.Value is int start))
            {
                if (FrameProcessing() &&
                    _multiInstanceIdx > 0 &&
                    _multiInstanceIdx > start &&
                    NeedMultiRealtimeThreads())
                {
                    m.Value = _multiInstanceIdx;
                }
            }
            else
            {
                try
                {
                    DMC_FrameEvent(m);
                }
                catch (Exception e)
                {
                    Logger.WriteLineErrorIf(
                        ++_realtimeErrorLogCount < MaxRealtimeErrorLogCount,
                        "Realtime process error: {0}.",
                        e);
                }
            }
        }

        /// <summary>
        /// The base filter never asks for extra realtime threads, so the setup query leaves Value
        /// unchanged unless a subclass overrides this.
        /// </summary>
        protected virtual bool NeedMultiRealtimeThreads()
        {
            return false;
        }

        /// <summary>
        /// 	Frame processing.
        ///
        ///	</summary>
        /// <returns>
        /// 	true if it succeeds, false if it fails.
        /// </returns>

        protected bool FrameProcessing()
        {
            return _frameProcessing;
        }

        /// <summary>
        /// 	Belongs the given dmObject.
        ///
        ///	</summary>
        /// <param name="dmObj"> the object me. </param>
        /// <returns>
        /// 	A ParamResult.
        /// </returns>

        protected virtual ParamResult Belongs(DataModelBase dmObj)
        {
            // NotInited is checked first, so a disabled filter reports NotInited even for objects
            // that are not its own. Any of the record, render record or mode record counts as its
            // own.
            if (!_initialized) return ParamResult.NotInited;
            if (dmObj != _record &&
                dmObj != _renderRecord &&
                dmObj != _modeRecord) return ParamResult.NotMine;
            return ParamResult.Successful;
        }

        /// <summary>
        /// 	Gets a dmr parameter.
        ///
        ///	</summary>
        /// <param name="dmObj"> the data mgr object. </param>
        /// <param name="paramName">  identifier for the parameter. </param>
        /// <param name="param">    [out] The parameter. </param>
        /// <returns>
        /// 	A ParamResult.
        /// </returns>

        public override ParamResult GetDmrParam(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            // param is cleared first, so every early return leaves it null.
            param = null;
            var result = Belongs(dmObj);
            if (result != ParamResult.Successful) return result;

            if (Subchain.Count > 0)
            {
                foreach (Filter f in Subchain)
                {
                    // Any result that is not a success is first mapped to Failed, which stops the
                    // search. A successful child result is returned directly, while success codes
                    // other than Successful let the next child or this filter try; param then
                    // holds whatever the last child wrote.
                    var r = f.GetDmrParam(dmObj, paramName, out param);
                    if (!ProcessMgr.ResultCheck.SUCCEEDED(r)) r = ParamResult.Failed;
                    switch (r)
                    {
                        case ParamResult.Successful:
                        case ParamResult.Failed:
                        case ParamResult.NotSupported:
                        case ParamResult.ModeNotSupported:
                            return r;

                        default: break;
                    }
                }
            }

            switch (paramName)
            {
                // Visibility is answered only for the mode record; asked of the record or render
                // record, it returns NotMine.
                case RecordParams.SystemVisible:
                    if (dmObj == _modeRecord)
                        param = _visible;
                    else result = ParamResult.NotMine;
                    break;

                default:
                    result = GetDmrParamImpl(dmObj, paramName, out param);
                    break;
            }

            return result;
        }

        /// <summary>
        /// 	Gets the input data.
        ///
        ///	</summary>
        /// <param name="dmTimeStamp"> the data manager time stamp. </param>
        /// <param name="myInput">	[in,out] my input. </param>
        /// <returns>
        /// 	true if it succeeds, false if it fails.
        /// </returns>

        protected virtual bool GetInputFrame(
            TimeStamp dmTimeStamp,
            ref Frame myInput,
            bool acceptProcessed = false)
        {
            // With frame processing on, Execute(Frame) has already set the input, so the fetch is
            // skipped and the call always reports success.
            if (FrameProcessing())
            {
                return true;
            }
            ProcessingCache src = _modeRecord.RawInput;
            Frame next = src.GetFrame(dmTimeStamp);

            // A frame is rejected if it is missing or a later stage has already processed it. A
            // frame at this filter's own level is accepted only with acceptProcessed. With
            // ProcessLevel 2, a level-3 frame is rejected, a level-2 frame needs acceptProcessed
            // and a level-1 frame is accepted.
            if (next == null || next.ProcessLevel > ProcessLevel ||
                (!acceptProcessed && next.ProcessLevel == ProcessLevel))
            {
                myInput = null;
                // The miss time is recorded only outside Pause mode.
                if (_runMode != RunModeEnum.Pause)
                {
                    if (_lastNoFrameTime != dmTimeStamp)
                    {
                        _lastNoFrameTime = dmTimeStamp;
                    }
                }
                return false;
            }
            else if (next == myInput)
            {
                // The same frame as last time counts as changed in Live mode, and in Pause mode
                // only with tissue freeze and a grid of at least two dimensions. In every other
                // case it returns false and PreExecute stops.
                bool changed = false;
                if (_runMode == RunModeEnum.Live)
                {
                    changed = true;
                }
                else if (_runMode == RunModeEnum.Pause && _tissueFreeze && next.GridSize.Dim >= 2)
                {
                    changed = true;
                }
                return changed;
            }
            else
            {
                myInput = next;
                return true;
            }
        }

        /// <summary>
        /// 	Gets a processor parameter.
        ///
        ///	</summary>
        /// <param name="paramId">	identifier for the parameter. </param>
        /// <param name="param">  	[out] The parameter. </param>
        /// <returns>
        /// 	true if it succeeds, false if it fails.
        /// </returns>

        public override bool GetProcessorParam(ProcessorCmdEnum paramId, out object param)
        {
            // Returns whether this class handled the id; param stays null for ids it does not
            // handle.
            param = null;
            bool visited = true;
            switch (paramId)
            {
                case ProcessorCmdEnum.FrameProcessing:
                    {
                        param = _frameProcessing;
                        break;
                    }

                case ProcessorCmdEnum.DebugFlag:
                    {
                        param = _alsarenDebugFlag;
                        break;
                    }

                case ProcessorCmdEnum.ProcessLevel:
                    {
                        param = ProcessLevel;
                        break;
                    }

                default:
                    {
                        visited = false;
                        break;
                    }
            }
            return visited;
        }

        /// <summary>
        /// 	Initializes the inputs.
        ///
        ///	</summary>
        /// <exception cref="ArgumentException">
        /// 	Thrown when the record has no source(s).
        /// </exception>

        protected virtual void InitializeInputs()
        {
            // A connected record is required, and _modeRecord is dereferenced below, so
            // SetConnInputItem must have run first.
            if (_record == null)
            {
                throw new ArgumentException("Filter.Init 1.");
            }

            _renderRecord = _modeRecord.RenderRecord;
            _recordVersion = _record.GetDirectValue<int>(RecordParams.InstanceId);

            if (_frameProcessing)
            {
                if (_modeRecord is LiveModeRecord live)
                {
                    // Removing before adding keeps exactly one subscription when Enable runs more
                    // than once.
                    live.RealtimeProcessing -= FrameEventCallbackFunc;
                    live.RealtimeProcessing += FrameEventCallbackFunc;
                }
                else
                {
                    _frameProcessing = false;
                }
            }
        }

        protected virtual bool IsInputItem(ObjectBase dmObj)
        {
            // A null dmObj gives false, but _modeRecord itself must be set.
            return (dmObj != null && (dmObj == _modeRecord || dmObj == _modeRecord.RawInput));
        }

        /// <summary>
        /// 	Mode 2d freeze.
        ///
        ///	</summary>
        /// <returns>
        /// 	true if it succeeds, false if it fails.
        /// </returns>

        protected bool Mode2DFreeze()
        {
            return _tissueFreeze;
        }

        protected virtual void ReleaseFrames()
        {
            // Only drops the reference; the frame is not disposed here.
            _inputFrame = null;
        }

        /// <summary>
        /// 	Sets a connected record.
        ///
        ///	</summary>
        /// <param name="record"> The record. </param>

        protected void SetConnectedRecord(Record record)
        {
            _record = record;
        }

        /// <summary>
        /// 	Sets a connection file save.
        ///
        ///	</summary>
        /// <param name="start">   true to start. </param>
        /// <param name="timespan"> the timespan. </param>

        protected virtual void SetConnFileSave(bool start, TimeInterval timespan)
        {
        }

        /// <summary>
        /// 	Sets a connection input item.
        ///
        ///	</summary>
        /// <exception cref="InvalidOperationException">
        /// 	Thrown when the requested operation is invalid.
        /// </exception>
        /// <param name="modeRecord"> The mode type. </param>

        protected virtual void SetConnInputItem(ModeRecord modeRecord)
        {
            // Setting the same mode record again is a no-op even while enabled; a different one is
            // refused once enabled.
            if (_modeRecord == modeRecord) return;

            if (_initialized == true)
            {
                throw new InvalidOperationException("Filter.SetConnInputItem, Can't set input handle while plugin is enabled.");
            }

            // Data-manager callbacks move from the old mode record to the new one before the field
            // changes.
            SetDataMgrCallback(_modeRecord, modeRecord);
            _modeRecord = modeRecord;

            if (modeRecord != null)
            {
                _inputProcessCache = modeRecord.RawInput;
            }
            else
            {
                _inputProcessCache = null;
            }
        }

        /// <summary>
        /// 	Sets a dmr parameter.
        ///
        ///	</summary>
        /// <param name="dmObj">	the data mgr object. </param>
        /// <param name="paramName">	identifier for the parameter. </param>
        /// <param name="param">  	the parameter. </param>
        /// <returns>
        /// 	A ParamResult.
        /// </returns>

        public override ParamResult SetDmrParam(DataModelBase dmObj, RecordParams paramName, object param)
        {
            // Unlike GetDmrParam, every child gets the value. Any child reporting Successful makes
            // the whole call succeed even when this filter's own handling fails.
            var result = Belongs(dmObj);
            if (result != ParamResult.Successful) return result;

            ParamResult subResult = ParamResult.UnknownParameter;
            if (Subchain.Count > 0)
            {
                foreach (Filter f in Subchain)
                {
                    if (f.SetDmrParam(dmObj, paramName, param) == ParamResult.Successful)
                        subResult = ParamResult.Successful;
                }
            }

            // Verify may rewrite param and map the name; an Invalid id makes this filter's own
            // result Failed.
            var paramId = Verify(paramName, ref param);

            lock (_mutex)
            {
                switch (paramId)
                {
                    case RecordParams.ProbeFamily:
                        {
                            _probeFamily = (string)param;
                            break;
                        }

                    case RecordParams.ProbeName:
                        {
                            _probeName = (string)param;
                            break;
                        }

                    case RecordParams.AppName:
                        {
                            _application = (string)param;
                            break;
                        }

                    case RecordParams.SystemVisible:
                        SetParamVisible(dmObj, (bool)param);
                        break;

                    case RecordParams.Invalid:
                        result = ParamResult.Failed;
                        break;

                    default:
                        // The original paramName is passed on, not the verified id.
                        result = SetDmrParamImpl(dmObj, paramName, param);
                        break;
                }
            }

            if (subResult == ParamResult.Successful || result == ParamResult.Successful) result = ParamResult.Successful;
            return result;
        }

        /// <summary>
        /// Visibility can only be changed for the mode record and only while frame processing is
        /// off; in all other cases it returns NotMine.
        /// </summary>
        protected virtual ParamResult SetParamVisible(DataModelBase dmObj, bool visible)
        {
            if (!FrameProcessing() && dmObj == _modeRecord)
            {
                _visible = visible;
                return ParamResult.Successful;
            }
            return ParamResult.NotMine;
        }

        /// <summary>
        /// 	Sets a scanner control.
        ///
        ///	</summary>
        /// <param name="enumValue"> Zero-based index of the enum value. </param>

        public override void SetScannerCtrl(UpdateIdEnum enumValue)
        {
            // Flush is always handled. Freeze and UnFreeze are ignored while frame processing is
            // on, so _tissueFreeze keeps its value.
            if (enumValue == UpdateIdEnum.Flush)
            {
                DMC_Flush(true);
            }
            else if ((enumValue == UpdateIdEnum.Freeze) && !FrameProcessing())
                DMC_Freeze(true);
            else if ((enumValue == UpdateIdEnum.UnFreeze) && !FrameProcessing())
                DMC_Freeze(false);

            // Checked separately from the flush and freeze chain, and every control is then
            // forwarded to the children.
            if (enumValue == UpdateIdEnum.LiveXSetupEnd)
            {
                DMC_OnLiveSetupEnd();
            }

            if (Subchain.Count > 0)
            {
                foreach (Filter f in Subchain)
                {
                    f.SetScannerCtrl(enumValue);
                }
            }
        }

        /// <summary>
        /// 	Sets a processor parameter.
        ///
        ///	</summary>
        /// <param name="paramId"> identifier for the parameter. </param>
        /// <param name="param">   the parameter. </param>

        public override void SetProcessorParam(ProcessorCmdEnum paramId, object param)
        {
            switch (paramId)
            {
                case ProcessorCmdEnum.ConnectedRecord:
                    {
                        SetConnectedRecord((Record)param);
                        break;
                    }

                case ProcessorCmdEnum.GeometryChanged:
                    {
                        // Geometry changes reported before Enable are ignored; Enable already sets
                        // _geometryChanged.
                        if (_initialized) DMC_Flush(true);	// this will set _geometryChanged to true;
                        break;
                    }

                case ProcessorCmdEnum.FrameProcessing:
                    {
                        _frameProcessing = (bool)param;
                        break;
                    }

                case ProcessorCmdEnum.InputItem:
                    {
                        SetConnInputItem((ModeRecord)param);
                        break;
                    }

                case ProcessorCmdEnum.SaveFile:
                    {
                        if (_initialized)
                        {
                            var timespan = (TimeInterval)param;
                            SetConnFileSave(true, timespan);
                        }
                        break;
                    }

                case ProcessorCmdEnum.NoSaveFile:
                    {
                        if (_initialized)
                        {
                            SetConnFileSave(false, TimeInterval.EmptyTimeInterval);
                        }
                        break;
                    }

                case ProcessorCmdEnum.DebugFlag:
                    {
                        _alsarenDebugFlag = (int)param;
                        break;
                    }

                case ProcessorCmdEnum.ProcessLevel:
                    {
                        ProcessLevel = (byte)param;
                        break;
                    }

                case ProcessorCmdEnum.ProcessManager:
                    {
                        ProcessManager = (IDMProcessManager)param;
                        break;
                    }

                case ProcessorCmdEnum.SubFilterList:
                    // Replaces the children, dropping any units that are not Filters, and numbers
                    // their levels upwards from this filter's level. The parent ends one level
                    // above the last child: ProcessLevel 1 with three children gives the children
                    // 1, 2 and 3 and the parent 4. GetInputFrame then lets each stage accept
                    // frames from the earlier ones.
                    var sublist = (NotificationList<Filter>)Subchain;
                    sublist.Clear();
                    var inputList = ((IEnumerable<IProcessUnit>)param).OfType<Filter>();
                    sublist.AddRange(inputList);
                    byte index = ProcessLevel;
                    foreach (var f in sublist)
                    {
                        f.SetConnectedRecord(_record);
                        f.SetConnInputItem(_modeRecord);
                        f.ProcessLevel = index++;
                    }
                    ProcessLevel = index;
                    break;

                case ProcessorCmdEnum.CacheOutputFrame:
                    _cacheOutputFrame = (bool)param;
                    break;

                case ProcessorCmdEnum.ParallelGroup:
                    // The parallel instance index used by DMC_FrameEvent and the thread-setup
                    // query.
                    _multiInstanceIdx = (int)param;
                    break;

                // Ids not listed here are ignored by this class.
                default: break; // these are h/w and application specific cmds. must be handled in subclass.
            }
        }

        /// <summary>
        /// 	Sets the run mode.
        ///
        ///	</summary>
        /// <param name="runMode"> The run mode. </param>

        public override void SetRunMode(RunModeEnum runMode)
        {
            // The run mode is passed down the whole sub-filter chain.
            _runMode = runMode;
            foreach (Filter f in Subchain)
            {
                f.SetRunMode(runMode);
            }
        }

        public override void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting)
        {
            // The output sample type is reported only for this filter's own mode record.
            if (modeRecord == _modeRecord)
            {
                setting.SampleType = _outputSampleType;
            }
        }

        // set up output frame -- overriden if more than one frame is created and returned
        /// <summary>
        /// _output frame = new frame.
        /// </summary>
        /// <param name="dmTimeStamp">  Date/Time to transfer to. </param>
        /// <param name="gridSize">	the grid size. </param>
        /// <param name="sampleType">  	the sample type. </param>
        /// <returns>
        /// 	A Frame.
        /// </returns>
        protected virtual Frame SetupOutputFrame(TimeStamp dmTimeStamp, IVector3D gridSize, SampleTypeEnum sampleType)
        {
            // With frame processing on and an input frame present, the output is allocated from
            // the input frame's buffer, sized for the sample type, and validated by the mode
            // record. Otherwise the output frame is created in the mode record's processing-output
            // cache.
            Frame gen;
            if (FrameProcessing() && _inputFrame != null)
            {
                int sampleSizeInBytes = _modeRecord.RawInput.SampleSizeFromType(sampleType);
                gen = _inputFrame.FrameBuffer.AllocateFrame(dmTimeStamp, gridSize, sampleSizeInBytes, sampleType);
                gen.ProcessLevel = ProcessLevel;
                _modeRecord.ValidateFrame(gen);
            }
            else
            {
                gen = _modeRecord.ProcessingOutput.CreateFrame(dmTimeStamp, gridSize, sampleType);
                gen.ProcessLevel = ProcessLevel;
            }

            // The output inherits Time1 and the cache-copy flag from its input, when there is one.
            if (_inputFrame != null)
            {
                gen.Time1 = _inputFrame.Time1;
                gen.CopiedFromCache = _inputFrame.CopiedFromCache;
            }

            return gen;
        }

        // finish up output frame -- override if more than one frame is created and returned

        /// <summary>
        /// _output frame = _output frame.
        /// </summary>
        /// <param name="outputFrame">	[in,out] The output frame. </param>
        /// <param name="checkFrameTime">	  	the parameter 1. </param>
        protected virtual void FinishFrameProcessing(Frame outputFrame, bool checkFrameTime = true)
        {
            // The input frame is disposed and dropped after processing except at process level 1,
            // where it is kept.
            if (ProcessLevel != 1 && _inputFrame != null)
            {
                ((IDisposable)_inputFrame).Dispose();
                _inputFrame = null;
            }

            if (outputFrame != null)
            {
                // In frame processing, outputs are collected for DMC_FrameEvent, which clears the
                // list before each input frame. Otherwise, with caching on, the frame is enabled,
                // and flow modes with a process manager go back to normal flow rendering.
                if (FrameProcessing())
                {
                    RealtimeProcessingOutput.Add(outputFrame);
                }
                else if (_cacheOutputFrame)
                {
                    outputFrame.EnableFrame(true);
                    if (_modeRecord != null && _modeRecord.Kind().IsFlow() && ProcessManager != null)
                    {
                        ProcessManager.BacktoNormalFlowRender();
                    }
                }
            }
        }

        protected void VerifyHeap(Frame frame, string callerName)
        {
            // Null frames are skipped. Without a record or allocator, an error naming the caller
            // is logged; otherwise the allocator checks the frame's address and allocated size.
            if (frame != null)
            {
                if (_record == null || _record.Allocator == null)
                {
                    Logger.WriteLineError("JordanCheck: filter::VerifyHeap record is null {0}, {1}.", _record == null, callerName);
                }
                else _record.Allocator.VerifyHeap(frame.FrameAddress(), frame.AllocatedSize(), callerName);
            }
        }

        /// <summary>
        /// 	Can execute.
        ///
        ///	</summary>
        /// <returns>
        /// 	A UpdateResultEnum.
        /// </returns>
        protected override UpdateResultEnum CanExecute()
        {
            // A hidden filter reports NotInited and flags a geometry change, so the geometry
            // counts as changed when it next runs.
            if (!_initialized) return UpdateResultEnum.NotInited;
            if (!_visible)
            {
                _geometryChanged = true;
                return UpdateResultEnum.NotInited;
            }
            return UpdateResultEnum.Successful;
        }

        /// <summary>
        /// Common first step for a subclass Execute. It fetches the input, syncs the time stamp and
        /// pending interval callbacks, commits grid-size changes and copies parameters. It returns
        /// false only when the input check finds nothing to process; changed comes from CopyParams.
        /// </summary>
        protected bool PreExecute(
            TimeStamp dmTimeStamp,
            out bool firstUpdate,
            out bool changed,
            bool checkInput = true,
            bool acceptProcessed = false)
        {
            lock (_mutex)
            {
                firstUpdate = _dataMgrTimeStamp == -1e22;
                if (checkInput)
                {
                    if (!GetInputFrame(dmTimeStamp, ref _inputFrame, acceptProcessed))
                    {
                        changed = false;
                        return false;
                    }
                }

                // sanity check.
                if (_inputFrame != null)
                {
                    // An input frame's own time replaces the requested time stamp for the steps
                    // below.
                    _gridSize.New = _inputFrame.GridSize;
                    dmTimeStamp = _inputFrame.FrameTime;
                }

                if (firstUpdate)
                {
                    _dataMgrTimeStamp = dmTimeStamp;
                }
                else if (dmTimeStamp != _dataMgrTimeStamp)
                {
                    // _mutex is released while the interval callbacks run and taken again
                    // afterwards. Handlers such as DMC_Geometry lock it themselves, and other
                    // threads can take it meanwhile.
                    using (new LockRelease(_mutex))
                    {
                        CallbacksFromInterval(_modeRecord, _dataMgrTimeStamp, dmTimeStamp);
                    }
                    _dataMgrTimeStamp = dmTimeStamp;
                }

                // A geometry callback or a new grid size commits the transaction once and clears
                // the callback flag.
                if (_geometryCallback || _gridSize.Changed())
                {
                    _geometryCallback = false;
                    _gridSize.DoTransaction();
                    _geometryChanged = true;
                }

                changed = CopyParams();
            }

            return true;
        }

        /// <summary>
        /// 	Executes the given input frame.
        ///
        ///	</summary>
        /// <param name="inputFrame"> The input frame. </param>
        /// <returns>
        /// 	A Frame.
        /// </returns>

        public override Frame Execute(Frame inputFrame)
        {
            // Stores the frame where GetInputFrame and SetupOutputFrame expect it, then runs with
            // getInput false.
            _inputFrame = inputFrame;
            var result = Execute(inputFrame.FrameTime, false);
            return result;
        }

        /// <summary>
        /// 	Executes the given dmTimeStamp.
        ///
        ///	</summary>
        /// <param name="dmTimeStamp"> Date/Time to transfer to. </param>
        /// <returns>
        /// 	A Frame.
        /// </returns>

        public override Frame Execute(TimeStamp dmTimeStamp)
        {
            // The pull path: the subclass fetches its input from the raw-input cache for this
            // time.
            var result = Execute(dmTimeStamp, true);
            return result;
        }

        #region IDisposable Support

        /// <summary>
        /// Swaps _owner's mode record for the lifetime of a using block and restores the previous
        /// one on dispose. Callbacks and _inputProcessCache are not switched.
        /// </summary>
        private class ModeRecordSwitch : IDisposable
        {
            private readonly ModeRecord _original;
            private readonly Filter _owner;
            
            public ModeRecordSwitch(Filter owner, ModeRecord mode)
            {
                _owner = owner;
                _original = owner._modeRecord;
                owner._modeRecord = mode;
            }
            
            void IDisposable.Dispose()
            {
                _owner._modeRecord = _original;
            }
        }

        /// <summary>
        /// The caller must dispose the result, otherwise the substitute mode record stays in place.
        /// </summary>
        protected IDisposable CoerceModeRecord(ModeRecord mode)
        {
            return new ModeRecordSwitch(this, mode);
        }
        
        #endregion

        #region Protected

        /// <summary>
        /// Derives visible coordinate bounds and per-pixel scales from a mode record's parameters.
        /// Y is centered on BaseY, falling back to GateLocation and then FocusLocation while the
        /// value is near zero. Example: baseY 5 and maxDepth 10 give minY 0 and maxY 10; minX -2,
        /// maxX 2 and image size 200x100 give scaleX 0.02 and scaleY 0.1. A null record yields
        /// infinite bounds and scales.
        /// </summary>
        protected static void TryGetTimeFilterCoord(
            DataModelBase modeRecord,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY,
            out double scaleX,
            out double scaleY,
            TimeStamp time)
        {
            // Visible limits are preferred for minX and maxX, with the full range only as a
            // fallback.
            minX = modeRecord?.GetParameter(RecordParams.VisibleMinX, double.NegativeInfinity, time) ??
                   double.NegativeInfinity;
            if (double.IsNegativeInfinity(minX))
                minX = modeRecord?.GetParameter(RecordParams.MinX, double.NegativeInfinity, time) ??
                       double.NegativeInfinity;
            maxX = modeRecord?.GetParameter(RecordParams.VisibleMaxX, double.PositiveInfinity, time) ??
                   double.PositiveInfinity;
            if (double.IsPositiveInfinity(maxX))
                maxX = modeRecord?.GetParameter(RecordParams.MaxX, double.PositiveInfinity, time) ??
                       double.PositiveInfinity;
            var baseY = modeRecord?.GetParameter(RecordParams.BaseY, 0d, time) ?? 0d;
            if (NumericTools.AlmostEquals(baseY, 0d, 1e-6))
                baseY = modeRecord?.GetParameter(RecordParams.GateLocation, 0d, time) ?? 0d;
            if (NumericTools.AlmostEquals(baseY, 0d, 1e-6))
                baseY = modeRecord?.GetParameter(RecordParams.FocusLocation, 0d, time) ?? 0d;
            var maxDepth = modeRecord?.GetParameter(RecordParams.MaxDepth, double.PositiveInfinity, time) ??
                           double.PositiveInfinity;
            minY = baseY - maxDepth / 2d;
            maxY = baseY + maxDepth / 2d;
            var gridSize = new IVector3D(1, 1);
            var imageSize = modeRecord?.GetParameter(RecordParams.ImageSize, gridSize, time) ?? gridSize;
            scaleX = (maxX - minX) / imageSize.X;
            scaleY = maxDepth / imageSize.Y;
        }

        /// <summary>
        /// The suffix is looked up from the description of the mode record's kind.
        /// </summary>
        protected string GetImagePPSectionSuffix(ModeRecord mode) =>
            ImagePPEx.GetModeSuffix(mode.Kind().Description);

        #endregion
    }
}
