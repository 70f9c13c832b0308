/*
 * Handles several per-frame display tasks: saving lung-AI and rendering settings with a file,
 * geometry and colour-map callbacks, visibility changes, a post-gain lookup table, EI strain
 * tracing, a frame inspector, and the automatic lung pipeline. DoAutoLung commits pending settings
 * through PrepareProcessLungAiParam, caches the current frame, and runs pleural-line detection
 * through DoAutoPleuralLine before the pneumothorax and B-line steps. _pleuralLineData from
 * DoAutoPleuralLine and the EI trace in _eIDisplayPoints from ProcessEI are later read by
 * SetConnFileSave. In single-frame replay, RetrieveEITracePoints restores that trace from the
 * render record. Every access to _eIDisplayPoints locks the same ICollection.SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Alsaren.Core;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.API;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Modes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;

using VideoStatusInspectorCSLib;


namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        #region Live/Cine/Replay

        /// <summary>
        /// Sets or flags the output parameters saved with the file
        /// </summary>
        /// <param name="start">true: Run</param>
        protected override void SetConnFileSave(bool start)
        {
            // The replay flag decides whether the per-frame result data (EI trace and lung AI
            // buffers) is written or flagged, in addition to the settings that are handled in
            // every case.
            bool isCineRepaly = _record.GetParameter<bool>(ParamCategoryEnum.P_Record, RecordParams.P_IsReplay);
            //Output singleframe of cine and non-cine
            if (start)
            {
                if (isCineRepaly)
                {
                    DVector3D[] eiDisplayPoints;
                    // Taking a snapshot under the SyncRoot lock, the same lock ProcessEI and
                    // RetrieveEITracePoints use, keeps the array from being read while another
                    // thread clears and refills the list.
                    lock (((System.Collections.ICollection)_eIDisplayPoints).SyncRoot)
                    {
                        eiDisplayPoints = _eIDisplayPoints.ToArray();
                    }
                    _renderRecord.SetParameter(RecordParams.ECG_DISPLAY_POINTS, eiDisplayPoints);
                    _renderRecord.SetParameter(RecordParams.ECG_DISPLAY_CURRENT, _eICineCurrent);

                    // Pneumothorax processing also relies on the pleural line, so its data is
                    // saved when either feature is on. A null result is stored as an empty byte
                    // array, so the key always holds a value.
                    if (_isLungAutoPleuralLine.Current || _isLungAutoPneumothorax.Current)
                    {
                        var pleuralLine = _pleuralLineData?.ToBytes() ?? new byte[0];
                        _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_PLERUAL_LINE_DATA, pleuralLine);
                    }

                    // The pneumothorax output frame is saved only while pneumothorax detection is
                    // on, with the same empty-array fallback when the cache holds no frame.
                    if (_isLungAutoPneumothorax.Current)
                    {
                        var pneumoFrame = _lungAiCache.PneumothoraxOutputFrame?.ToBytes() ?? new byte[0];
                        _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_PNEUMOTHORAX_FRAME, pneumoFrame);
                    }

                    if (_isLungAutoBLine.Current)
                    {
                        var bLine = _bLineData?.ToBytes() ?? Array.Empty<byte>();
                        _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_B_LINE_DATA, bLine);
                    }
                }
                // These settings are written whether or not this is a replay. They are read from
                // Current, so only values already committed by PrepareProcessLungAiParam or
                // DoAutoLung are saved.
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_ISLUNGAI, _isLungAi);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_AUTO_PNEUMOOT, _isLungAutoPneumothorax.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_AUTO_PLEURALLINE, _isLungAutoPleuralLine.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_A_LINE, _isLungALine);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_AUTO_B_LINE, _isLungAutoBLine.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_PNEUMOOT_FRAMES_NUM, _lungPneumothoraxFramesNum.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_PNEUMOOT_SENSITIVITY, _lungPneumothoraxSensitivity.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_B_LINE_NT_QUANT, _bLineDoQuant.Current);

                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_AUTO_PNEUMOOT_NT_THRESHOLD_LT, _LungAutoPneumothoraxThresholdLT.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_AUTO_PNEUMOOT_NT_THRESHOLD_GT, _LungAutoPneumothoraxThresholdGT.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_LUNG_COLORMAP_OPACITY, _lungColorMapOpacity.Current);

                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_USE_RADIANTFLOW, _useRadiantFlow.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADINAT_KA, _RadiantKa.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADINAT_KD, _RadiantKd.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADINAT_KS, _RadiantKs.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADINAT_SHINENESS, _RadiantShineness.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADINAT_SMOOTH_BOX, _RadiantSmoothBoxSize.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADINAT_SMOOTH_EDGE, _RadiantSmoothEdgeSize.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADINAT_SMOOTH_SIZE, _RadiantSmoothSize.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADIAN_LIGHT_TYPE, _RadiantLightType.Current);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_RADIAN_NO_EDGE_PORT, _RadiantNoEdgeProt.Current);
            }
            else
            {
                // With start false, nothing is copied; instead each key is passed as the value of
                // OUTPUT_UPDATE_FLAG, one call per key.
                if (isCineRepaly)
                {
                    _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.ECG_DISPLAY_POINTS);
                    _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.ECG_DISPLAY_CURRENT);
                    _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_PLERUAL_LINE_DATA);
                    _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_PNEUMOTHORAX_FRAME);
                }
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_USE_RADIANTFLOW);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADINAT_KA);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADINAT_KD);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADINAT_KS);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADINAT_SHINENESS);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADINAT_SMOOTH_BOX);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADINAT_SMOOTH_EDGE);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADINAT_SMOOTH_SIZE);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADIAN_LIGHT_TYPE);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_RADIAN_NO_EDGE_PORT);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_ISLUNGAI);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_AUTO_PLEURALLINE);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_A_LINE);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_AUTO_B_LINE);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_AUTO_PNEUMOOT);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_PNEUMOOT_FRAMES_NUM);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_PNEUMOOT_SENSITIVITY);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_B_LINE_DATA);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_B_LINE_NT_QUANT);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_AUTO_PNEUMOOT_NT_THRESHOLD_LT);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_AUTO_PNEUMOOT_NT_THRESHOLD_GT);
                _renderRecord.SetParameter(ParamCategoryEnum.P_OutPut, RecordParams.OUTPUT_UPDATE_FLAG, RecordParams.OUTPUT_LUNG_COLORMAP_OPACITY);
            }
            // After this class's own keys are handled, the LUT proxy, the EFOV controller (with a
            // freshly built parameter) and the base class receive the same start flag, in that
            // order.
            _imgLutProxy.SetConnFileSave(start);
            _efovController.SetConnFileSave(CreateEfovParameter(), start);
            base.SetConnFileSave(start);
        }
        #endregion

        #region ColorMapCallBack
        /// <summary>
        /// Clears the pending colour-map request. In live mode it marks the LUT as changed for
        /// every data type so that it is rebuilt. It always reports success.
        /// </summary>
        private bool StartColorMapCallBack()
        {
            _colormapCallback = false;
            if (_runMode == RunModeEnum.Live)
                _imgLutProxy.SetChangedState(CDE_DataType.CDE_DATATYPE_UNKNOWN, true);
            return true;
        }
        #endregion

        #region StartGeometryCallback
        /// <summary>
        /// Start up processing of geometry changing
        /// </summary>
        private void StartGeometryCallback()
        {
            // Both flags are cleared first, so a geometry change arriving during ParamsChanged
            // sets them again and is not lost. Data items are treated as invalid until they are
            // rebuilt for the new geometry.
            _isGeometryCallback = false;
            _hasValidDataItems = false;

            ParamsChanged(true, true);

            // Requests a graph-transform re-initialisation, then passes the new geometry to the
            // EFOV controller.
            _graphTransformInitNeeded.SetCurrent(true);
            _efovController.StartGeometryCallback(CreateEfovParameter());
        }
        /// <summary>
        /// Changed Sconverter SizeError to ChangedParams(GraphTransformer.Init, RedrawAll.No).
        /// </summary>
        private void SwSconverterOnGeometrySizeErrored(object sender, EventArgs eventArgs)
        {
            // A size error from the scan converter is answered by re-initialising the graph
            // transformer without forcing a full redraw.
            ChangedParams(GraphTransformer.Init, RedrawAll.No);
        }
        #endregion

        #region UpdateViewportRects

        private void UpdateViewportRects()
        {           
            // The timer is stopped for every URM display mode except Other.
            if (_urmdisplayMode != URMDisplayMode.Other)
                _timer.Stop();
            lock (_mutex)
            {   //Relase Image Object Protect memory leakage
                // Native bitmap data is released under _mutex before the list is emptied; clearing
                // the list alone would drop the references without freeing them.
                RenderManager.ClearBitmapData(BitmapInfo);
                BitmapInfo.Clear();
            }
            _secondaryVisualGraphicsHandler.UpdateViewportRects();
            _flowVelCalculator?.ResetColorBitmap();
        }
        #endregion

        #region VisibleAccept
        /// <summary>
        /// When checkParams is set and Visible[0] has no pending true value, the display is marked
        /// uninitialised and nothing is committed.
        /// </summary>
        private void VisibleAccept(bool checkParams)
        {
            if (checkParams)
            {
                if (!Visible[0].New)
                {
                    _initialized = false;
                    return;
                }
            }
            // Both visibility entries are checked. Any change triggers ParamsChanged(false, false)
            // before its value is committed, so the comparison still sees the old value.
            for (int i = 0; i < 2; ++i)
            {
                if (Visible[i].Changed()) ParamsChanged(false, false);
                Visible[i].DoTransaction();
            }
            // RGB accept is enabled when the second view is visible, and always in live mode.
            _imgLutProxy.SetParameterId(CodeCommandEnum.CCE_DISPID_RGBACCEPT, Visible[1].Current || _runMode == RunModeEnum.Live, CDE_DataType.CDE_DATATYPE_UNKNOWN);
            _graphTransformInitNoGeomChange = true;
        }
        #endregion

        #region PostGainAdjust
        /// <summary>
        /// Remaps 8-bit pixels in place through a 256-entry table. The caller must supply at least
        /// length writable bytes.
        /// </summary>
        private unsafe void PostGainAdjust(IntPtr inputImage, int length)
        {
            double gain = this._postGain;
            // Gain is clamped to [1/8, 8], which is about -18.06 dB to +18.06 dB after 20·log10.
            gain = Math.Min(Math.Max(1.0 / 8, gain), 8.0);
            double log10dB = Math.Log10(gain) * 20;

            byte[] setTable = new byte[256];
            for (int i = 0; i < 256; ++i)
            {
                double gainDb;
                // A positive gain is ramped in over inputs 0–149 so that dark pixels are boosted
                // less. From 150 upward, and for any negative gain at every level, the full dB
                // value applies.
                if (i < 150 && log10dB > 0)
                {
                    gainDb = log10dB / 150.0 * i;
                }
                else
                {
                    gainDb = log10dB;
                }
                // Each dB is worth 7 output levels. With gain 2 (6.02 dB), input 75 gets 75 +
                // 3.01·7 ≈ 96.07, which gives 96, and input 200 gives 242. With gain 0.5, input
                // 100 gives 57.86, which rounds to 58.
                gainDb = i + gainDb * 7.0;
                int idx = (int)Math.Floor(gainDb + 0.5);
                // Rounding is half-up, and the result is clamped to 0–255, so large gains saturate
                // at 255 instead of wrapping.
                idx = Math.Min(Math.Max(0, idx), 255);

                setTable[i] = (byte)idx;
            }
            byte* inputImage_pointer = (byte*)inputImage.ToPointer();
            for (int index = 0; index < length; ++index)
            {
                int ref_data = inputImage_pointer[index];

                inputImage_pointer[index] = setTable[ref_data];
            }
        }
        #endregion

        #region SetGraphicsHandleForClear
        protected override void SetRenderManager(IRenderManager renderManager)
        {
            base.SetRenderManager(renderManager);
            // A null render manager leaves the previous clear handle in place.
            if (renderManager != null)
            {
                _graphicsHandleForClear = renderManager;
            }
        }
        #endregion

        #region ProcessImt
        private void ProcessImt(TimeStamp dmTimeStamp)
        {
            // Auto measurement is skipped when the process manager is a slave.
            if (RenderManager.ProcessManager is ISlaveProcessManager) return;
            
            // Looks up the calculator registered under the cine image tag. Nothing runs unless
            // both it and a measure placement exist.
            AutoCalculatorBase autoNtCalc = AutoCalculatorBase.Calculators.TryGetItem(RecordParams.CINE_IMAGE_TAG);
            if (autoNtCalc != null && _autoMeasurePlacement != null)
            {
                object retVal = null;
                // _mutex is passed in so the calculator can synchronise with other users of this
                // display's data. Whatever retVal holds after the call is raised as the image
                // measurement result.
                autoNtCalc.Calculate(this._autoMeasurePlacement, CreateAutoMeasureParameter(), ref retVal, this._mutex);
                _renderRecord.Raise(UpdateIdEnum.P_SnE_MeasRes_IMG, retVal);
            }
        }
        #endregion

        #region ValidateViewPort
        protected override bool ValidateViewPort()
        {
            // Always returns false.
            return false;
        }
        #endregion

        #region DataMgrCallback
        protected override void DataMgrCallback(DataManageMessage m)
        {
            switch (m.Description)
            {
                // Only auto-freeze messages are handled; they set the V3D freeze flag, and every
                // other message is ignored.
                case UpdateIdEnum.P_ViewMan_AutoFreeze:
                    _V3DFreeze = true;
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region EI
        private void RetrieveEITracePoints()
        {
            // Single-frame replay means any non-live record whose replay flag is set. Only then is
            // the EI trace read back from the render record, where SetConnFileSave stores it
            // during replay.
            _singleFrameReplay = !(_record is LiveRecord) && _record.GetParameter<bool>(ParamCategoryEnum.P_Record, RecordParams.P_IsReplay);
            //Output singleframe of Cine and non-Cine
            if (_singleFrameReplay)
            {
                base.ParamDeserialize(default(ParamCategoryEnum), _renderRecord, RecordParams.ECG_DISPLAY_CURRENT, ref _eICineCurrent);
                var eiDisplayPoints = new DVector3D[0];
                base.ParamDeserialize(default(ParamCategoryEnum), _renderRecord, RecordParams.ECG_DISPLAY_POINTS, ref eiDisplayPoints);
                // The stored points replace the whole list under the shared lock.
                lock (((System.Collections.ICollection)_eIDisplayPoints).SyncRoot)
                {
                    _eIDisplayPoints.Clear();
                    _eIDisplayPoints.AddRange(eiDisplayPoints);
                }
            }
        }

        /// <summary>
        /// Caculate and sample the EI(Elastic Imaging) strain value
        /// </summary>
        /// <param name="flowMode"></param>
        /// <param name="flowFrame"></param>
        private void ProcessEI(ModeRecord flowMode, Frame flowFrame)
        {
            double viewStartTime, viewEndTime;
            var rawInputStartTimeStamp = flowMode.RawInput.GetFrame(TimeStamp.FirstTime, false).FrameTime;
            //Start the trace start time.Snapshot need an entire cycle after freeze time vice versa
            TimeStamp triggerOccurrenceTime = flowFrame.FrameTime;
            // The trace window is _sweepSpeed long and ends at the triggering frame. If that would
            // start at or before the first raw frame, it is anchored at the first frame instead.
            // For example, with the first frame at 10 and a sweep of 3, a trigger at 11 gives
            // 10–13 and a trigger at 20 gives 17–20.
            if (triggerOccurrenceTime - _sweepSpeed <= rawInputStartTimeStamp)
            {
                viewStartTime = (double)rawInputStartTimeStamp;
                viewEndTime = (double)(rawInputStartTimeStamp + _sweepSpeed);
            }
            else
            {
                viewStartTime = (double)(triggerOccurrenceTime - _sweepSpeed);
                viewEndTime = (double)(triggerOccurrenceTime);
            }
            // If no reference strain exists in the window, the trace, the cursor and the finish
            // callback are all left untouched.
            if (flowMode.TryGetParameter<double>(RecordParams.ReferenceStrain, out var strainValues, new TimeInterval(viewStartTime, viewEndTime)))
            {
                var newPoints = new List<DVector3D>();
                foreach (var item in strainValues)
                {
                    var strainValue = item.Element;
                    // Each strain sample is clamped to ±_referenceStrain·_maxRefRatio.
                    var refValue = _referenceStrain * _maxRefRatio;
                    if (strainValue > refValue) strainValue = refValue;
                    if (strainValue < -refValue) strainValue = -refValue;
                    newPoints.Add(new DVector3D((double)item.Time, strainValue));
                }
                var start = viewStartTime;
                if (newPoints.Count > 0)
                {
                    // Times are rebased so the first sample sits at X = 0. With no samples, the
                    // previous list is kept and start stays at the window start.
                    start = newPoints[0].X;
                    lock (((System.Collections.ICollection)_eIDisplayPoints).SyncRoot)
                    {
                        _eIDisplayPoints.Clear();
                        foreach (var item in newPoints)
                        {
                            _eIDisplayPoints.Add(new DVector3D(item.X - start, item.Y));
                        }
                    }
                }
                // The cursor is the trigger time relative to the first sample, never below 0. Once
                // the trigger lies beyond first frame + sweep, it is pinned to _sweepSpeed.
                if (triggerOccurrenceTime - start < 0)
                {
                    _eICineCurrent = 0;
                }
                else
                {
                    _eICineCurrent = (double)(triggerOccurrenceTime - start);
                }
                if (triggerOccurrenceTime > rawInputStartTimeStamp + _sweepSpeed)
                {
                    _eICineCurrent = _sweepSpeed;
                }
                flowMode.DoTriggerCallback(UpdateIdEnum.P_SnE_UelastStrain_Finish, flowMode, null);
            }
        }
        #endregion

        #region Render Frame Inspector
        private void InitializeFrameInspector()
        {
            _inspector = new VideoStatusInspect();
        }

        private void UpdateFrameInspectorResult(Frame frame)
        {
            // The frame memory is wrapped as a single-channel image using GridSize for width and
            // height. The inspection result is stored and raised to listeners.
            IntPtr ptr = frame.FrameAddress();
            int width = frame.GridSize.X;
            int height = frame.GridSize.Y;
            IntptrRawImage source = new IntptrRawImage(ptr, width, height, 1);
            _frameInspectorResult = _inspector.ImgDataCalculateCS(source);
            _renderRecord.Raise(UpdateIdEnum.P_Render_VideoFrameInspector_Finished, _frameInspectorResult);
        }
        #endregion

        #region DoAutoLung
        private void DoAutoLung()
        {
            // Whether either toggle changed is captured before committing, because Changed() is
            // checked against the pending value and would no longer apply after DoTransaction.
            bool autoLung = _isLungAutoPneumothorax.Changed() || _isLungAutoBLine.Changed();
            if (_isLungAutoPneumothorax.Changed()) { _isLungAutoPneumothorax.DoTransaction(); }
            if (_isLungAutoBLine.Changed()) { _isLungAutoBLine.DoTransaction(); }

            bool needAiProcess = _isLungAutoPneumothorax.Current || _isLungAutoBLine.Current;
            // Turning both features off clears the AI cache once, then no further work is done.
            if (autoLung && !needAiProcess) _lungAiCache.Clear();
            if (!needAiProcess) { return; }
            InitLungColorTable();
            PrepareProcessLungAiParam();

            // The viewport rectangle is moved to the origin, keeping its size, so the region is
            // relative to the image.
            IntRect contentRegion = _viewPort;
            contentRegion.Offset( -_viewPort.Left, -_viewPort.Top );
            
            // In single-frame replay, frame caching and pleural-line detection are skipped and the
            // pneumothorax and B-line steps run directly. Otherwise, a failed pleural line stops
            // the whole pass before TriggerLungDataChanged.
            if (!_singleFrameReplay)
            {
                CacheLungAiProcessedFrame(contentRegion);

                if (!DoAutoPleuralLine()) { return; }
            }

            if (_isLungAutoPneumothorax.Current)
            {
                ProcessLungAutoPneumothorax();
            }

            if (_isLungAutoBLine.Current)
            {
                ProcessAutoBLine();
            }

            TriggerLungDataChanged();
        }

        private bool DoAutoPleuralLine()
        {
            // With pneumothorax on, the larger pneumothorax frame count is fetched; otherwise the
            // pleural-line count is used.
            int numOfFrames = 
                _isLungAutoPneumothorax.Current ? 
                    _lungPneumothoraxFramesNum.Current : 
                    _lungPleuralLineFramesNum.Current;
            IntSize viewPort = _lungViewPort.Current;
            TimeStamp time = _dataMgrTimeStamp;
            IntRect boudary = _imageBoundary.Current;

            IList<LungFrameCache> frames = GetLungFrames(viewPort, numOfFrames, time);

            // The algorithm runs only when exactly the requested number of frames is available, so
            // a short history returns false.
            if (frames.Count == numOfFrames)
            {
                // For pneumothorax, only the newest _lungPleuralLineFramesNum frames are passed.
                // With 10 fetched and a count of 4, six are skipped. A count of 10 or more keeps
                // all of them, because Skip with zero or a negative count returns the whole
                // sequence.
                LungFrameCache[] availableFrame = 
                    _isLungAutoPneumothorax.Current ?
                        frames.Skip(numOfFrames - _lungPleuralLineFramesNum.Current).ToArray() : 
                        frames.ToArray();

                // Depth is read from the first input processing cache at the same time stamp, then
                // scaled by 100.
                ProcessingCache cache = InputProcessCaches[0];
                
                double depth;
                cache.TryGetParameter(RecordParams.Depth, out depth, time, ParamCategoryEnum.P_OutPut);
                depth *= 100;

                double cmPerPixel = GetCmPerPixel(time);
                IntSize size = new IntSize(boudary.Width, boudary.Height);
                IntPtr[] ptrs = GetLungFrameBoundaryData(availableFrame, boudary);
                AutoPleuralLineParam autoPleuralLineParameter = new AutoPleuralLineParam() {
                    CmPerPixel = cmPerPixel,
                    ImgDepth = depth,
                    InputFrames = ptrs,
                    Size = size,
                    Boundary = boudary,
                    LeftRight = _convertParamter.LeftRight.Current,
                    UpDown = _convertParamter.UpDown.Current,
                    NumOfFrames = ptrs.Length
                };

                // The detected line is written into _pleuralLineData, which SetConnFileSave
                // serialises during replay. The algorithm's success is returned unchanged.
                bool processResult = _lungAiAlgorithm.AutoPleuralLine(autoPleuralLineParameter, out _pleuralLineData);
                return processResult;
            }
            else
            {
                return false;
            }
        }

        private IntPtr[] GetLungFrameBoundaryData(LungFrameCache[] frames, IntRect boundary)
        {
            int len = frames.Length;
            IntPtr[] result = new IntPtr[len];
            for (int i = 0; i < len; i++)
            {
                var frame = frames[i];
                // Each frame is cropped to the image boundary with the current flip settings. Only
                // the start addresses are collected, in frame order.
                result[i] = frame.GetCroppedData(boundary, _convertParamter.UpDown.Current, _convertParamter.LeftRight.Current).Start;
            }
            return result;
        }

        private IList<LungFrameCache> GetLungFrames(IntSize viewPort, int numOfFrames, TimeStamp time)
        {
            IList<LungFrameCache> frames;
            if (_runMode == RunModeEnum.Live)
            {
                // Live mode reads the most recent frames straight from the cache by time.
                frames = _lungAiCache.GetFrames(time, numOfFrames, viewPort, _lungFrameGridSize.Current);
            }
            else
            {
                int len = numOfFrames;
                // 考虑异方差导致的影响
                // DispCache的缓存算法不考虑ReplayOperator，部分list会有失效的情况
                if (_runMode == RunModeEnum.Replay)
                {
                    // Replay requests twice as many candidate times, so enough valid frames can
                    // remain after entries become invalid. Missing frames are generated on demand
                    // by GenerateLungFrame.
                    len = Convert.ToInt32(numOfFrames * 2);
                }
                var times = GetLungAutoPneumothoraxFrameTimes(time, len);
                frames = _lungAiCache.GetFrames(times, GenerateLungFrame, numOfFrames, _lungFrameGridSize.Current);
            }
            return frames;
        }
        
        private double GetCmPerPixel(TimeStamp timeStamp)
        {
            double pixelPerMeter = GetPixelPerMeter(timeStamp);
            // Example: a 500-pixel-wide viewport with scale.X = 0.1 gives 5000 px/m, which is 0.02
            // cm per pixel.
            double cmPerPixel = 100 / pixelPerMeter;
            return cmPerPixel;
        }
        private double GetPixelPerMeter(TimeStamp timeStamp)
        {
            return GetPixelPerMeter(timeStamp, _viewPort, _renderCache);
        }
        private double GetPixelPerMeter(TimeStamp timeStamp, IntRect viewPort, DataModelBase outputProcessCache)
        {
            object obj = null;
            outputProcessCache.TryGetParameter(RecordParams.CoordTransformScaleForMeasure, out obj, timeStamp, ParamCategoryEnum.P_OutPut);
            var scale = (DVector3D)obj;
            // Pixels per metre is the viewport width divided by the X component of the measurement
            // scale taken from the render cache at that time.
            double pixelPerMeter = viewPort.Width / scale.X;
            return pixelPerMeter;
        }

        private void PrepareProcessLungAiParam()
        {
            // prepare strictly used to prevent invaild frame
            bool needClear = false;
            bool needCalcMask = false;
            // A change in viewport, grid size or image boundary clears the frame cache, because
            // cached frames no longer match. Only viewport or grid-size changes force the mask to
            // be recomputed.
            if (_lungViewPort.Changed()) { _lungViewPort.DoTransaction(); needClear = true;needCalcMask = true; }
            // The grid size is taken from the first frame of this pass.
            _lungFrameGridSize.New = _frames[0].GridSize;
            if (_lungFrameGridSize.Changed()) { _lungFrameGridSize.DoTransaction(); needClear = true; needCalcMask = true; }
            _imageBoundary.New = GetImageBoundary(_lungViewPort.Current);
            if (_imageBoundary.Changed()) { _imageBoundary.DoTransaction(); needClear = true; }
            if (needClear) { _lungAiCache.Clear(); }
            // A pending or current mask-update request also forces recomputation, and then resets
            // the request to false.
            if (_needUpdateMask.Current || _needUpdateMask.New)
            {
                needCalcMask = true;
                _needUpdateMask.Init(false);
            }
            if (needCalcMask)
            {
                UpdateMask();
            }
            // The remaining settings are committed so their Current values are used by the steps
            // that follow and by SetConnFileSave.
            if (_lungPleuralLineFramesNum.Changed()) { _lungPleuralLineFramesNum.DoTransaction(); }
            if (_lungPneumothoraxFramesNum.Changed()) { _lungPneumothoraxFramesNum.DoTransaction(); }
            if (_lungPneumothoraxSensitivity.Changed()) { _lungPneumothoraxSensitivity.DoTransaction(); }
            // Sensitivity is mapped to a byte threshold: clamped to 0–255 after multiplying by
            // 255, then truncated. For example, 0.5 gives 127.5, which becomes 127.
            _pneumothoraxBGRXMappingThreshold = (byte)Math.Min(255.0f, Math.Max(0f, _lungPneumothoraxSensitivity.Current * 255.0f));
            if (_bLineDoQuant.Changed()) { _bLineDoQuant.DoTransaction(); }
            if (_LungAutoPneumothoraxThresholdGT.Changed()) { _LungAutoPneumothoraxThresholdGT.DoTransaction(); }
            if (_LungAutoPneumothoraxThresholdLT.Changed()) { _LungAutoPneumothoraxThresholdLT.DoTransaction(); }
            if (_lungColorMapOpacity.Changed()) { _lungColorMapOpacity.DoTransaction(); }
        }
        #endregion

    }
}
