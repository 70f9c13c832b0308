/*
 * Draws one Doppler spectral trace, made of a "Max" and a "Mean" polyline, over a time-motion
 * display, and answers parameter queries about it. Each Execute call copies parameters. In live
 * mode it then appends the newest columns as the display sweeps; in replay mode it rebuilds the
 * whole viewport. Both paths read line vectors from the first input cache, map their times to
 * pixel columns, split the columns into cycle segments from geometry change points, copy the
 * vector pointers into the shared ProcData and hand it to the TraceList that builds the polylines.
 * The trace list and ProcData are touched under _traceMutex, while CopyParams and geometry
 * messages use the base _mutex. Enable must run before Execute, since it finds the DopDisp render
 * cache that supplies baseline and velocity range and creates the traces.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alsaren.DataManager;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.Traces;
using Alsaren.UtilityService;

#endregion

namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp
{
    /// <summary>
    /// Pixel and time conversion (TimeToPixel, PixelToTime, TimeMotionPixelCalculater), the run
    /// mode, the render record and the input caches all come from the time-motion base. Instances
    /// are told apart by the index passed to the constructor.
    /// </summary>
    public sealed class DopTraceDispImpl : TimeMotionVisualizer
    {
        /// <summary>
        /// Number of slots kept at the end of the even-line array for discrete wave regions, with
        /// unused slots filled with (-1, -1). It matches the ten (start, end) pairs
        /// FilterDiscreteCycles can read back.
        /// </summary>
        const int MaxWavesCount = 10;
        /// <summary>
        /// Guards the trace list and ProcData while traces are drawn, cleared, deleted or
        /// reconfigured. A C# lock is reentrant, so ClearTrace can take it again from inside a draw
        /// that already holds it.
        /// </summary>
        readonly object _traceMutex = new object();
        /// <summary>
        /// Called with this unit's index after each Execute pass. It is set by the
        /// TraceDrawCallback parameter and cleared by TraceDrawCallbackWeak and by Enable.
        /// </summary>
        private Action<int> _traceDrawCallBack;
        int _dispFormat; // Baseline Position. (0:Top, 1:Middle, 2:Bottom)
        int _dispPriority; // Priority. (0:Above, 1:Below)
        /// <summary>
        /// Set by ClearTraces to force the next Execute to draw and to make a replay draw treat the
        /// view as changed. It is reset at the end of Execute and DrawReplay.
        /// </summary>
        private bool _updateAll;
        /// <summary>
        /// Set by geometry changes and TimeResolution updates to force a redraw. Unlike _updateAll,
        /// it does not make a replay draw treat the view as changed.
        /// </summary>
        private bool _updateAllWithoutAutoCalc;
        /// <summary>
        /// Sweep, baseline and invert from the last replay draw. Together with _viewPortRect they
        /// decide whether the next replay draw has the same geometry and can keep the trace set
        /// flags.
        /// </summary>
        private double _horizontalSweepBuffer;
        private double _baselineBuffer;
        private bool _invertBuffer;
        /// <summary>
        /// Pending baseline that incoming Baseline values are compared with in SetDmrParamImpl.
        /// Disable resets it to 0.5.
        /// </summary>
        ProcessUnitParam<double> _baseline; // 0 - 1.0
        readonly TraceList _traceList;
        /// <summary>
        /// Shared with the TraceList, which receives this same object in the constructor. Every
        /// draw fills its positions, baseline and vector pointers before it calls the trace list.
        /// </summary>
        readonly ProcData _procData;
        /// <summary>
        /// True while a file save runs on this connection. Replay draws then skip trace building
        /// and reset only the current pair.
        /// </summary>
        private bool _savingFile;
        /// <summary>
        /// Viewport as it was at the last replay draw, compared edge by edge with _viewPort.
        /// </summary>
        IntRect _viewPortRect;
        /// <summary>
        /// Index of the Doppler input in InputProcessCaches and Visible.
        /// </summary>
        private const int Doppler = 0;
        /// <summary>
        /// Milliseconds a live Execute sleeps after drawing. Zero, the resource default, means no
        /// sleep.
        /// </summary>
        int _sleepTimeOfDopplerTrace = 0;
        /// <summary>
        /// Starting capacity of the pointer and time arrays. CopyProcData grows them when more
        /// vectors arrive and never shrinks them.
        /// </summary>
        private const int ProcDataItems = 100;
        /// <summary>
        /// Render cache of the DopDisp unit with the same index, found in Enable. It supplies the
        /// baseline fraction and the velocity interval used for pixel-to-velocity conversion.
        /// </summary>
        RenderCache _dopDispCache;
        /// <summary>
        /// Selects which Doppler reference mode this unit connects to and which DopTraceEvenLine
        /// parameter it answers.
        /// </summary>
        private readonly int _index;

        /// <summary>
        /// Read again from DopTraceInvert on the render record at each draw. It flips velocity
        /// signs and the above/below choice.
        /// </summary>
        internal bool Invert { get; private set; }

        /// <summary>
        /// Sample count per vector of the newest input frame, updated by
        /// ReadGeomSetupFromDataManager.
        /// </summary>
        internal int SamplesPerVectorInTissue { get; private set; }

        /// <summary>
        /// ProcData is created and reset before the TraceList takes it, and its arrays are grown to
        /// ProcDataItems afterwards. Array.Resize replaces the arrays on the same ProcData object
        /// the trace list was given.
        /// </summary>
        public DopTraceDispImpl(int index, ImagePP imagePp)
            : base(ProcessUnitNames.DopTraceDisp, imagePp)
        {
            _index = index;
            InitializeCommands();
            _procData = new ProcData();
            _procData.Reset();
            _traceList = new TraceList(_procData, this);
            Array.Resize(ref _procData.DopplerData, ProcDataItems);
            Array.Resize(ref _procData.DopplerTimeData, ProcDataItems);

            _updateAll = false;
            _updateAllWithoutAutoCalc = false;
            // Read once here. A missing entry gives 0, which turns off the sleep in Execute.
            _sleepTimeOfDopplerTrace =
                ResourceManager.GetValue("Doppler", "SleepTimeOfDopplerTrace", 0);
        }

        /// <summary>
        /// Picks the input mode for this trace. Audio Doppler modes are dropped from the reference
        /// list. With two or more left, the one at _index is taken and the render record is kept;
        /// for example, three Doppler modes and _index 1 select the second. With at most one left,
        /// the given record is used as is. With two or more but _index past the end, null reaches
        /// the base.
        /// </summary>
        protected override ProcessMgr.RunResult SetConnInputItem(ModeRecord modeRecord)
        {
            ModeRecord modeRecordEx = null;

            var DopplerModeRecordArray = modeRecord.RenderRecord.GetReferenceModes().Where(x => x.Kind() != ModeType.DopplerAudio).ToArray();

            if (DopplerModeRecordArray.Length > 1)
            {
                if (DopplerModeRecordArray.Length > _index)
                {
                    modeRecordEx = DopplerModeRecordArray[_index];
                    _renderRecord = modeRecord.RenderRecord;
                }
            }
            else
            {
                modeRecordEx = modeRecord;
            }

            return base.SetConnInputItem(modeRecordEx);
        }

        /// <summary>
        /// A hidden Doppler input marks the unit uninitialized. DoGraphicsReset then returns early,
        /// CalcParam returns Unknown, and InitializeTraces runs again on the next Enable.
        /// </summary>
        void CheckOtherParams()
        {
            if (!Visible[Doppler].New)
            {
                _initialized = false;
            }
        }

        /// <summary>
        /// Only resets the Inited flag of one trace so it is rebuilt; its points are not touched.
        /// Null is accepted and still reports success, so callers can pass GetTrace results
        /// unchecked.
        /// </summary>
        bool ClearTrace(TraceType tracetype)
        {
            lock (_traceMutex)
            {
                if (tracetype == null)
                    return true;

                tracetype.Inited = false;

                return true;
            }
        }

        /// <summary>
        /// 清除中整個畫面.所有波型
        /// </summary>
        /// <returns>成功</returns>
        bool ClearTraces()
        {

            // Resets Max and Mean of every trace type, skipping null entries, and then all traces
            // in the list. It sets _updateAll, so the next Execute redraws and a replay draw
            // treats the view as changed.
            for (int i = 0; i < _traceList._allTraces.Count; i++)
            { 
                var tracetype = _traceList._allTraces[i];
                if (tracetype == null) continue;
                ClearTrace(tracetype.GetTrace("Max"));
                ClearTrace(tracetype.GetTrace("Mean"));
            };

            _traceList.ResetAllTraces();
            _updateAll = true;

            return true;
        }


        /// <summary>
        /// Runs the visibility check only when asked, then commits pending trace list changes
        /// through DoTransaction. The result is always Done.
        /// </summary>
        protected override ProcessMgr.CopyParamResult CopyOtherParams(bool checkParams)
        {
            if (checkParams)
                CheckOtherParams();

            _traceList.DoTransaction();

            return ProcessMgr.CopyParamResult.Done;
        }

        /// <summary>
        /// Copies the vector pointers and their times, not the sample bytes behind them, so the
        /// line buffer must stay valid while traces are built. The caller sets _procData.Vectors
        /// first, and both input arrays must hold at least that many entries. When debug breaks are
        /// allowed, a length mismatch breaks into the debugger.
        /// </summary>
        bool CopyProcData(IntPtr[] dopplerArray, double[] dopplerTimeArray)
        {

            if (ProcessUnitImplBase.AllowDebugBreaks && (_procData.Vectors != dopplerArray.Length || _procData.Vectors != dopplerTimeArray.Length))
            {
                Logger.WriteLineError("DebugBreak at DopTraceDispImpl.CopyProcData.");
                System.Diagnostics.Debugger.Break();
            }

            // Capacity only grows. For example, 150 vectors with a capacity of 100 resize both
            // arrays to 150, and a later call with 80 vectors leaves them at 150.
            if (_procData.Vectors > _procData.DopplerData.Length)
            {
                Array.Resize(ref _procData.DopplerData, _procData.Vectors);
                Array.Resize(ref _procData.DopplerTimeData, _procData.Vectors);
            }

            // Copy the Doppler data from the DataManager to the process unit.
            for (int i = 0; i < _procData.Vectors; ++i)
            {
                _procData.DopplerData[i] = dopplerArray[i];
                _procData.DopplerTimeData[i] = dopplerTimeArray[i];
            }

            return true;
        }

        /// <summary>
        /// A geometry change while tracing is on forces a redraw on the next Execute. Parameters
        /// are flagged as changed in either case, under the base mutex.
        /// </summary>
        protected override void DMC_Geometry(ObjectBase dmObject)
        {
            lock (_mutex)
            {
                if (_traceList.TraceEnabled())
                {
                    _updateAllWithoutAutoCalc = true;
                }

                ParamsChanged(true, true);
            }
        }

        protected override void DMC_Other(DataManageMessage message)
        {
            base.DMC_Other(message);

            // New trace defaults make the drawn traces stale, so they are cleared before
            // parameters are flagged as changed.
            if(message.Description == UpdateIdEnum.DopplerTraceDefaultsChanged)
            {
                lock (_mutex)
                {
                    if (_traceList.TraceEnabled())
                    {
                        ClearTraces();
                    }

                    ParamsChanged(true, true);
                }
            }
        }

        /// <summary>
        /// Removes every trace from the list under the trace mutex. Unlike ClearTraces, it does not
        /// set _updateAll.
        /// </summary>
        bool DeleteTraces()
        {
            lock (_traceMutex)
            {
                // Delete all traces
                _traceList.DeleteAll();

                return true;
            }
        }

        /// <summary>
        /// Returns display state to its defaults: baseline in the middle, priority above, a 2 by 2
        /// viewport, no inversion and no file save. The replay comparison buffers get the same
        /// values, with a sweep of 0, and the next replay draw compares against these.
        /// </summary>
        public override void Disable()
        {
            base.Disable();

            _dispFormat = 1; // The Baseline is in the middle
            _dispPriority = 0; // Priority is Above
            IntRect rect = new IntRect(0, 0, 2, 2);
            _viewPort = rect;
            OnViewPortChanged();
            _baseline.Init(0.5); // Middle
            Invert = false;
            _invertBuffer = false;
            _horizontalSweepBuffer = 0;
            _baselineBuffer = 0.5;
            _viewPortRect = rect;
            _savingFile = false;
        }

        protected override void Dispose(bool disposeMe)
        {
            // Set ourself to a disable state
            Disable();
            DeleteTraces();
            _procData.Reset();
        }

        /// <summary>
        /// Acts only after Enable and with a render manager present. Each trace type's Max and Mean
        /// go to OneGraphicsReset, which only checks for null.
        /// </summary>
        protected override void DoGraphicsReset()
        {
            base.DoGraphicsReset();
            if (!_initialized)
                return;

            if (RenderManager == null)
            {
                Logger.WriteLineError("invalid RenderManager");
                return;
            }

            for (int i = 0; i < _traceList._allTraces.Count; i++)
            {
                var tracetype = _traceList._allTraces[i];
                if (tracetype != null && tracetype.GetTrace("Max") != null) OneGraphicsReset(tracetype.GetTrace("Max"));
                if (tracetype != null && tracetype.GetTrace("Mean") != null) OneGraphicsReset(tracetype.GetTrace("Mean"));
            }
            
        }

        /// <summary>
        /// 即時波型繪製
        /// </summary>
        /// <returns>成功</returns>
        bool DrawLiveTraces()
        {
            // Any exception from the live draw is logged and turned into false, which Execute
            // keeps in forceDraw.
            try
            {
                return DrawLiveTracesImpl();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Failed DrawLiveTraces.ex:{0}", ex);
                return false;
            }
        }

        /// <summary>
        /// 即時波型繪製實作
        /// </summary>
        /// <returns>成功</returns>
        bool DrawLiveTracesImpl()
        {
            // The whole live pass holds the trace mutex, so parameter changes through
            // SetDmrParamImpl wait until the pass ends.
            lock (_traceMutex)
            {
                // An empty screen interval means no data yet. Returning true keeps that from
                // counting as a failure.
                TimeInterval interval = ScreenTimeInterval(ModeRecords[0]);

                if (interval.IsEmpty())
                    return true;

                //update the last time area 
                _dataMgrTimeStamp = interval.End;
                // lastTime starts at the newest data time. It is later clamped to the last
                // column's time when the sweep reaches the right edge.
                double lastTime = _dataMgrTimeStamp;
                bool firstData = false;
                // A pending full redraw rereads the frame geometry and restarts the live display.
                // firstData then makes this pass clear the traces and, at the end, clear the
                // redraw flag.
                if (_redrawAll.Current)
                {
                    ReadGeomSetupFromDataManager();
                    InitLiveFullRedraw(lastTime, true);
                    firstData = true;
                }


                int deltaShift;
                bool endOfImage;
                // Returns false when no new column fits, which ends the pass. endOfImage reports
                // that the sweep reached the right edge.
                if (!TimeMotionPixelCalculater.ComputeLiveDisplayRange(lastTime, ViewPortWidth(), out deltaShift, out endOfImage))
                    return true;

                // Copy the time controller image
                if (endOfImage)
                    lastTime = PixelToTime(ViewPortWidth() - 1);

                double firstTime;
                // There are three ways to choose where this pass starts. When continuing a sweep,
                // it starts one column before the previous EndPos so the new piece joins the old
                // one; for example, EndPos 240 gives StartPos 239. On a first pass that hits the
                // right edge, it starts one sweep before the newest data. Otherwise it starts at
                // the left edge, column 0.
                if ((TimeMotionPixelCalculater.StartPixelPos > 0) && _procData.EndPos > 0 && !firstData)
                {
                    firstTime = PixelToTime(_procData.EndPos - 1);
                    _procData.StartPos = _procData.EndPos - 1;
                }
                else if (firstData && endOfImage)
                {
                    firstTime = _dataMgrTimeStamp - TimeMotionPixelCalculater.CurrentHorizontalSweep;
                    _procData.StartPos = TimeToPixel(firstTime);
                }
                else 
                {
                    firstTime = TimeMotionPixelCalculater.CurrentTimeAtLeftEdge;
                    _procData.StartPos = 0;
                }

                // Read from the DataManager
                TmLineBuffer lineBuffer;
                // A failed read, including an empty result, ends the pass without error.
                if (!ReadDataFromDataManager(firstTime, _dataMgrTimeStamp, Doppler, out lineBuffer))
                    return true;

                int vectors = lineBuffer.Vectors.Length;

                if (vectors <= 0)
                    return true;

                _procData.Vectors = vectors;


                // Compute the number of pixels added
                int pixelsAdded = TimeToPixel(lastTime);
                // The last new column is the column of lastTime, clamped to the last viewport
                // column. DrawWidth counts both ends; for example, StartPos 239 and column 251
                // give 13 columns.
                if (pixelsAdded >= ViewPortWidth())
                    pixelsAdded = ViewPortWidth() - 1;
                _procData.DrawWidth = pixelsAdded - _procData.StartPos + 1;
                _procData.EndPos = pixelsAdded;

                Invert = _renderRecord.GetParameter(RecordParams.DopTraceInvert, false);

                // The baseline is a fraction of the viewport height. For example, height 257 and
                // baseline 0.5 give row 256 * 0.5 = 128. A missing value gives row 0.
                double currentBaseline = _dopDispCache.GetParameter(RecordParams.Baseline, 0d);
                int cgPerViewPortHeight = (int)((ViewPortHeight() - 1) * currentBaseline);

                _procData.Baseline = cgPerViewPortHeight;

                // The query window spans one sweep back from lastTime, clamped at time zero. It is
                // passed both as the key and as the initial value of changeTimes. The value
                // returned must unbox as an int and is used as the number of geometry change
                // points in the window.
                var dopDispCacheRenderDirectionTimeInterval = new TimeInterval();
                dopDispCacheRenderDirectionTimeInterval.Start = new TimeStamp(lastTime - TimeMotionPixelCalculater.CurrentHorizontalSweep);
                if (dopDispCacheRenderDirectionTimeInterval.Start < 0)
                    dopDispCacheRenderDirectionTimeInterval.Start = TimeStamp.Zero;
                dopDispCacheRenderDirectionTimeInterval.End = new TimeStamp(lastTime);
                object changeTimes = dopDispCacheRenderDirectionTimeInterval;
                double dopDispCacheRenderDirectionTimeInterval1Start = lastTime;

                if (!InputProcessCaches[0].TryGetParameter<object>(RecordParams.GeomChangeTimes1, dopDispCacheRenderDirectionTimeInterval, ref changeTimes, TimeStamp.Zero))
                {
                    return false;
                }

                int cycleBegin = (int)changeTimes;

                // Holds one segment per change point plus the oldest one. StartPos2 and EndPos2
                // hold each segment's first and last column, and -1 in both marks a segment that
                // is not drawn.
                Array.Resize(ref _procData.StartPos2, cycleBegin + 1);
                Array.Resize(ref _procData.EndPos2, cycleBegin + 1);
                int startPos;
                // The oldest segment begins right after the newest column, or at column 0 when the
                // newest column is the last one.
                if (pixelsAdded >= ViewPortWidth() - 1) startPos = 0; else startPos = pixelsAdded + 1;

                if (cycleBegin != 0)
                {
                    // Walks back in time from lastTime. Each step reads the cycle interval at the
                    // cursor time; segment i runs from that interval's end to the cursor, and the
                    // cursor then moves to the interval's start. A time earlier than the left edge
                    // has the left-edge time added before it is mapped to a column.
                    for (var i = 0; i < cycleBegin; ++i)
                    {
                        TimeInterval timeInterval;
                        if(!InputProcessCaches[0].TryGetParameter<TimeInterval>(RecordParams.GeomCyclePts1, out timeInterval, new TimeStamp(dopDispCacheRenderDirectionTimeInterval1Start)))
                        {
                            return false; 
                        }
                        TimeInterval TmInt1 = timeInterval;
                        if (TmInt1.End >= lastTime) // GeomCyclePts 要比lasttime早
                        {
                            _procData.StartPos2[i] = -1;
                            _procData.EndPos2[i] = -1;
                        }
                        else
                        {
                            double st = TmInt1.End;
                            if (st < TimeMotionPixelCalculater.CurrentTimeAtLeftEdge)
                                st += TimeMotionPixelCalculater.CurrentTimeAtLeftEdge;
                            _procData.StartPos2[i] = TimeToPixel(st);
                            st = dopDispCacheRenderDirectionTimeInterval1Start;
                            if (st < TimeMotionPixelCalculater.CurrentTimeAtLeftEdge)
                                st += TimeMotionPixelCalculater.CurrentTimeAtLeftEdge;
                            _procData.EndPos2[i] = TimeToPixel(st);
                        }
                        dopDispCacheRenderDirectionTimeInterval1Start = TmInt1.Start;
                    }


                    // The oldest segment is dropped when the cursor has gone back a full sweep or
                    // more. Otherwise it runs from startPos to the cursor's column.
                    if (dopDispCacheRenderDirectionTimeInterval1Start <= lastTime - TimeMotionPixelCalculater.CurrentHorizontalSweep)
                    {
                        _procData.StartPos2[cycleBegin] = -1;
                        _procData.EndPos2[cycleBegin] = -1;
                    }
                    else
                    {
                        _procData.StartPos2[cycleBegin] = startPos;
                        double st = dopDispCacheRenderDirectionTimeInterval1Start;
                        if (st < TimeMotionPixelCalculater.CurrentTimeAtLeftEdge)
                            st += TimeMotionPixelCalculater.CurrentTimeAtLeftEdge;
                        _procData.EndPos2[cycleBegin] = TimeToPixel(st);
                    }
                }
                else
                {
                    // With no change points, the single segment runs from startPos to the newest
                    // column; for example, 0 to 511 when a 512-column sweep has just reached its
                    // last column.
                    _procData.StartPos2[0] = startPos;
                    _procData.EndPos2[0] = pixelsAdded;
                }



                // Copy the Doppler data from the DataManager to the process unit.
                if (!CopyProcData(lineBuffer.Vectors, lineBuffer.Times))
                    return false;

                // ProcData is marked valid only once positions, baseline, segments and pointers
                // are all set.
                _procData.Valid = true;
                Trace traces = _traceList.GetCurrent();
                // Without a current trace type, or without its Max or Mean trace, the pass fails
                // before the sweep position below is advanced.
                if (traces == null)
                    return false;

                var max = traces.GetTrace("Max");
                var mean = traces.GetTrace("Mean");

                if (max == null || mean == null)
                    return false;

                // Polylines are rebuilt only when tracing is on and no ProcData field is negative.
                // Otherwise the current pair is reset.
                if (_traceList.TraceEnabled() && ValidProcData())
                {
                    if (firstData)
                    {
                        ClearTrace(max);
                        ClearTrace(mean);
                    }

                    // The build is skipped when the window is empty or reaches past either screen
                    // edge.
                    if (!(firstTime >= lastTime || firstTime < TimeMotionPixelCalculater.CurrentTimeAtLeftEdge ||
                        lastTime > TimeMotionPixelCalculater.TimeAtRightEdge))
                    {
                        IVector3D[] ma  = max.GetPolyLine();

                        int currentViewPortWidth = ViewPortWidth();
                        // Each polyline has one point per viewport column. Both lines are
                        // reinitialized with the baseline row before ProcessLiveFrames fills in
                        // the new data.
                        if (ma.Length != currentViewPortWidth)
                        {
                            Array.Resize(ref max._polyLine, currentViewPortWidth);
                            Array.Resize(ref mean._polyLine, currentViewPortWidth);
                        }

                        max.InitPolyLine(0, cgPerViewPortHeight);
                        mean.InitPolyLine(0, cgPerViewPortHeight);

                        _traceList.ProcessLiveFrames(traces, endOfImage);

                        if (max.GetVisible())
                        {
                            int endPos = _procData.EndPos;
                            if (endPos > 0 && endPos < ViewPortWidth() - 1)
                                --endPos;
                        }

                        if (mean.GetVisible())
                        {
                            int endPos = _procData.EndPos;
                            if (endPos > 0 && endPos < ViewPortWidth() - 1)
                                --endPos;
                        }
                    }
                }
                else
                {
                    ClearTrace(max);
                    ClearTrace(mean);
                }
                // At the right edge the sweep restarts, and the next pass starts at column 0.
                // Either the left edge jumps to the current right-edge time, when the cine display
                // is kept, or the calculator moves to the right edge. Otherwise the next pass
                // starts at the newest data column.
                if (endOfImage)
                {
                    if (KeepCineDisplay())
                    {
                        TimeMotionPixelCalculater.InitTimeAtLeftEdge(TimeMotionPixelCalculater.TimeAtRightEdge);
                    }
                    else
                    {
                        TimeMotionPixelCalculater.MoveToRightEdge();
                    }
                    TimeMotionPixelCalculater.StartPixelPos = 0;
                }
                else
                {
                    TimeMotionPixelCalculater.StartPixelPos = TimeToPixel(_dataMgrTimeStamp);
                }

                // Runs on every pass that gets this far, whether or not the polylines were
                // rebuilt.
                traces.LiveProcessing(_traceList);

                //after all, we must set this false.otherwise when we will display the graph area
                if (firstData)
                {
                    _redrawAll.SetCurrent(false);
                }

                return true;
            }
        }

        /// <summary>
        /// Computes trace results over the whole recorded range instead of the visible window, with
        /// polylines as long as that range is wide in columns. It is reached through
        /// CalcPWVReplayTraces, which sets the horizontal sweep parameter to 1 around it.
        /// </summary>
        bool CalcPWVReplay(double dataMgrLastTime)
        {
            // A calculation during a file save is only logged, with an optional debugger break,
            // and still goes on.
            if(_savingFile)
            {
                Logger.WriteLineError("DebugBreak at DopTraceDispImpl.CalcPWVReplay");
                if (ProcessUnitImplBase.AllowDebugBreaks)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
            // Nothing on screen means nothing to compute.
            if (ScreenTimeInterval(_timeController).IsEmpty())
            {
                return false;
            }

            // Start the replay at the beginning it if is not saving the file and it is a new image
            // When directly replaying, the start time of the data should reset.
            double replayDataStart;
            double replayDataEnd;
            // The replay range comes from the render record. Without one, nothing is computed.
            bool hasReplayRange = _renderRecord.GetTimeInterval("", out replayDataStart, out replayDataEnd);
            if (!hasReplayRange)
            {
                return false;
            }
            // The left edge is saved and moved to the recording start for the calculation, then
            // restored on every exit from the calculation.
            double temp = TimeMotionPixelCalculater.NewTimeAtLeftEdge;
            TimeMotionPixelCalculater.InitTimeAtLeftEdge(replayDataStart);
            try
            {

                //Calculate the new interval to be drawn
                double firsttime;
                double lasttime;
                int DeltaPixShift;

                // Updates _redrawAll for the replay range set up above.
                TimeMotionPixelCalculater.ComputeReplayDisplayRange(CreateTimeMotionParam(dataMgrLastTime, replayDataStart, replayDataEnd), ref _redrawAll, out firsttime, out lasttime, out DeltaPixShift);

                if (!ReadGeomSetupFromDataManager())
                {
                    return false;
                }


                // Read from the DataManager
                TmLineBuffer lineBuffer;
                // The whole replay range is read, not just the visible part.
                if (!ReadDataFromDataManager(replayDataStart, replayDataEnd, Doppler, out lineBuffer))
                    return false;

                int vectors = lineBuffer.Vectors.Length;

                // No vectors is not an error, but nothing is computed.
                if (vectors <= 0)
                    return true;

                //Copy data from buffer

                // Copy the Doppler data from the DataManager to the process unit.
                _procData.Vectors = vectors;
                if (!CopyProcData(lineBuffer.Vectors, lineBuffer.Times))
                    return false;


                // Compute the number of pixels added
                int startPos = TimeToPixel(_procData.DopplerTimeData[0]);
                int endPos = TimeToPixel(_procData.DopplerTimeData[_procData.Vectors - 1]);
            
                // Columns come from the first and last data times. Unlike the live path, DrawWidth
                // is the plain difference; for example, columns 20 and 620 give 600.
                _procData.StartPos = startPos;
                _procData.EndPos = endPos;
                _procData.DrawWidth = endPos - startPos;

                Invert = _renderRecord.GetParameter(RecordParams.DopTraceInvert, false);

                double storedBaseline;
                double dopplerBaseline = 0.5;
                // Uses the baseline stored at the replay end, or 0.5 if none is stored. For
                // example, height 301 and 0.25 give row 75.
                if (_dopDispCache.TryGetParameter(RecordParams.Baseline, out storedBaseline, new TimeStamp(replayDataEnd)))
                    dopplerBaseline = storedBaseline;

                int cgPerViewPortHeight = ViewPortHeight();
                int baselineY = (int)((cgPerViewPortHeight - 1) * dopplerBaseline);
                _procData.Baseline = baselineY;

                TimeInterval renderDirectionTimeInterval = new TimeInterval(replayDataStart, replayDataEnd);
                object changeTimes = renderDirectionTimeInterval;

                if (!InputProcessCaches[0].TryGetParameter<object>(RecordParams.GeomChangeTimes1, renderDirectionTimeInterval, ref changeTimes, new TimeStamp(0.000000)))
                {
                    return false;
                }

                // Only the first segment is set, covering columns 0 to DrawWidth. Any further
                // entries keep zero or earlier values.
                int cycleBegin = (int)changeTimes;
                System.Array.Resize(ref _procData.StartPos2, cycleBegin + 1);
                System.Array.Resize(ref _procData.EndPos2, cycleBegin + 1);
                _procData.StartPos2[0] = 0;
                _procData.EndPos2[0] = _procData.DrawWidth;

                int maxTracelineLength = endPos - startPos;
                _procData.Valid = true;

                // The trace type, "Above" or "Below", is chosen from the data itself, not from the
                // current trace setting.
                string replayCheckAboveBelow = AutoCheckAboveBelow(Invert);

                Trace traces = _traceList.GetTrace(replayCheckAboveBelow);
                if (traces == null)
                    return false;
                var max = traces.GetTrace("Max");
                var mean = traces.GetTrace("Mean");
                if (max == null || mean == null)
                    return false;


                // Same check as in DrawReplay. When the viewport, sweep, baseline and invert all
                // match the last draw and no full update is pending, the set flags are kept.
                // Otherwise the new values are remembered and the flags reset.
                bool samesize = false;
                if (!_updateAll && _horizontalSweepBuffer == TimeMotionPixelCalculater.CurrentHorizontalSweep && _baselineBuffer == dopplerBaseline && _viewPortRect.Top == _viewPort.Top && _viewPortRect.Left == _viewPort.Left && 
                                 _viewPortRect.Bottom == _viewPort.Bottom && _viewPortRect.Right == _viewPort.Right && Invert == _invertBuffer)
                {
                    samesize = true;
                }
                else
                {
                    _horizontalSweepBuffer = TimeMotionPixelCalculater.CurrentHorizontalSweep;
                    _baselineBuffer = dopplerBaseline;
                    _viewPortRect = _viewPort;
                    _invertBuffer = Invert;
                    traces.ResetSetFlags();
                }

                // A changed view clears every trace, which also sets _updateAll. During a file
                // save, or with an unchanged view, only this pair is reset.
                if (!_savingFile && !samesize)
                {
                    ClearTraces();
                }
                else
                {
                    ClearTrace(max);
                    ClearTrace(mean);
                }

                // The polylines get one point per column of the recorded range.
                if (max.GetPolyLine().Length != maxTracelineLength)
                {
                    Array.Resize(ref max._polyLine, maxTracelineLength);
                    Array.Resize(ref mean._polyLine, maxTracelineLength);
                }

                _traceList.ProcessReplayFramesPWV(traces);

                // ReplayProcessingPWV runs after the frames are processed, on the trace type
                // chosen above.
                traces.ReplayProcessingPWV(_traceList);
                return true;
            }
            finally
            {
                // Runs on every exit, so the left edge saved above is restored even after an early
                // return or an exception.
                TimeMotionPixelCalculater.InitTimeAtLeftEdge(temp);
            }
        }

        /// <summary>
        /// Reads byte `point` of the sample line that vector `vector` points to, giving 0 to 255.
        /// There is no bounds check, and callers read points 0 through 127.
        /// </summary>
        unsafe int GetDopplerData(int vector, int point) => ((byte*)_procData.DopplerData[vector].ToPointer())[point];

        /// <summary>
        /// Returns how many of the newest vectors cover about 4 time-stamp units at the average
        /// rate. For example, 400 vectors spanning 10 units give (400 * 4) / 10 = 160. A span under
        /// 4 units returns all vectors.
        /// </summary>
        int GetCheckedDopplerDataLength()
        {
            var LimitTStamp = 4;
            var oldestTimeStamp = _procData.DopplerTimeData[0];          
            var newestTimeStamp = _procData.DopplerTimeData[_procData.Vectors - 1];
            if (newestTimeStamp < (oldestTimeStamp + LimitTStamp)) return _procData.Vectors;
            return (int)((_procData.Vectors * LimitTStamp) / (newestTimeStamp - oldestTimeStamp));
        }

        /// <summary>
        /// Picks a gray-level threshold by Otsu's method over points 0 to 127 of the first `length`
        /// vectors. Each candidate splits the histogram into values up to the candidate and the
        /// rest, and the candidate with the largest between-class variance is kept.
        /// </summary>
        int GetOtsuThreshold(int length)
        {
            long[] histData = new long[256];
            int currentData = 0;
            for (var i = 0; i < length; ++i)
                for (int j = 0; j < 128; ++j)
                {
                    currentData = GetDopplerData(i, j);
                    ++histData[currentData];
                }
            long totalPixels = 0;
            currentData = 0;
            // totalPixels is the sum of all values (each value times its count). The upper class
            // mean is found from it by subtraction.
            for (; currentData < 256; ++currentData) totalPixels += currentData * histData[currentData];
            
            long totalDataPixels = length * 128;
            long foreGroundPixels = 0, backGroundPixels = 0;
            double maxtraceValue = 0, traceValue = 0;
            double foreGroundMean = 0, backGroundMean = 0, foreGroundMeanSum = 0, backGroundMeanSum = 0;
            int threshold = 0;

            for (currentData = 0; currentData < 256; currentData++)
            {
                foreGroundPixels += histData[currentData];
                backGroundPixels = totalDataPixels - foreGroundPixels;
                foreGroundMeanSum += currentData * histData[currentData];
                // Candidates with an empty class are skipped. If every point has the same value,
                // all candidates are skipped and 0 is returned.
                if (foreGroundPixels == 0 || backGroundPixels == 0)
                    continue;
                foreGroundMean = foreGroundMeanSum / foreGroundPixels;
                backGroundMean = (totalPixels - foreGroundMeanSum) / backGroundPixels;
                // Weight of the lower class times weight of the upper class times the squared
                // difference of their means: the between-class variance up to a constant factor.
                traceValue = foreGroundPixels * backGroundPixels * (foreGroundMean - backGroundMean) * (foreGroundMean - backGroundMean);
                // Using >= makes ties go to the higher candidate. With half the points at 10 and
                // half at 200, every candidate from 10 to 199 scores the same and 199 is returned.
                if (traceValue >= maxtraceValue)
                {
                    maxtraceValue = traceValue;
                    threshold = currentData;
                }
            }
            return threshold;
        }

        /// <summary>
        /// Decides whether the signal lies above or below the baseline from the newest vectors
        /// alone. For each vector it finds a baseline row from a dark gap and sorts bright points
        /// to either side. It then compares their average distance from the top row with that from
        /// the bottom row.
        /// </summary>
        string AutoCheckAboveBelow(bool invert = false)
        {
            var traceLength = GetCheckedDopplerDataLength();
            var otsuThreshold = GetOtsuThreshold(traceLength);
            var dopplerBaselineValue = _dopDispCache.GetParameter<double>(RecordParams.Baseline, 0d);
            // The configured baseline becomes a split row on a 128-row scale, measured from the
            // opposite side unless inverted. For example, baseline 0.25 gives row (1 - 0.25) * 128
            // = 96.
            if (!invert) dopplerBaselineValue = 1 - dopplerBaselineValue;
            var threshold = (int)(dopplerBaselineValue * 128);
            int aboveCases = 0, aboveBaseSum = 0;
            int belowCases = 0, belowBaseSum = 0;
            int currentData = 0;
            // Only rows 32 to 96 are searched for the dark gap.
            var searframe = 32;
            var endofframe = 128 - searframe;
            var dopplerBaseValue = 0;
            for (var i = _procData.Vectors - traceLength; i < _procData.Vectors; ++i)
            {
                var outterTop = searframe;
                var outterBtm = searframe;
                var outterStart = false;
                // Top-down scan for the first run of points below the Otsu threshold. The scan
                // stops at the first bright point after the run starts.
                for (var k = searframe; k <= endofframe; ++k)
                {
                    currentData = GetDopplerData(i, k);
                    if (currentData < otsuThreshold)
                    {
                        if (!outterStart)
                        {
                            outterTop = k;
                            outterBtm = k;
                            outterStart = true;
                        }
                        else outterBtm = k;
                    }
                    else if ((currentData >= otsuThreshold) && outterStart) break; 
                }
                // Bottom-up scan for the same kind of run, from row 96 toward row 32, finding the
                // run nearest the bottom.
                var innerTop = endofframe;
                var innerBtm = endofframe;
                outterStart = false;
                for (var k = endofframe; k >= searframe; --k)
                {
                    currentData = GetDopplerData(i, k);
                    if (currentData < otsuThreshold)
                    {
                        if (!outterStart)
                        {
                            innerTop = k;
                            innerBtm = k;
                            outterStart = true;
                        }
                        else innerBtm = k;
                    }
                    else if ((currentData >= otsuThreshold) && outterStart) break; 
                }

                // The center of the longer of the two dark runs is taken as this vector's baseline
                // row, with the top-down run winning a tie. For example, a top run over rows 60 to
                // 62 and a bottom run over rows 70 to 80 give (80 + 70) / 2 = 75.
                dopplerBaseValue = (innerTop - innerBtm) > (outterBtm - outterTop) ? (innerTop + innerBtm) / 2 : (outterTop + outterBtm) / 2;

                // A bright point above both the split row and the estimated baseline adds its row
                // index. A bright point at or below both adds its distance from row 127.
                for (var j = 0; j < 128; ++j)
                {
                    currentData = GetDopplerData(i, j);
                    if (currentData < otsuThreshold) continue;
                    if ((j < threshold) && (j <= dopplerBaseValue))
                    {
                        aboveCases++;
                        aboveBaseSum += j;
                    }

                    if ((j >= threshold) && (j > dopplerBaseValue))
                    {
                        belowCases++;
                        belowBaseSum += (127 - j);
                    }
                }
            }
            // A side's average counts only if it has more than one twentieth of traceLength
            // points, for example more than 8 for 160 vectors. Otherwise it is 0.
            var minimumcheckcases = traceLength / 20;
            double averageBelow = (belowCases > minimumcheckcases) ? (double)(belowBaseSum) / (double)belowCases : 0.0; 
            double averageAbove = (aboveCases > minimumcheckcases) ? (double)(aboveBaseSum) / (double)aboveCases : 0.0; 
            // "Above" wins when bright points below the baseline lie farther from the bottom row
            // on average than those above lie from the top row. The Invert property swaps the
            // answer.
            var pwvShowAboveBaseln = averageBelow > averageAbove;
            if (Invert) pwvShowAboveBaseln = !pwvShowAboveBaseln;
            return pwvShowAboveBaseln ? "Above" : "Below";
        }

        /// <summary>
        /// Redraws the visible replay window, which spans one sweep from its left edge, clamped to
        /// the replay range. It returns early only when nothing moved. Otherwise it reads the
        /// window again and rebuilds the traces, first scrolling the existing polylines when no
        /// full redraw is pending.
        /// </summary>
        bool DrawReplay(double dataMgrLastTime)
        {
            if (_savingFile)
            {
                Logger.WriteLineError("DebugBreak at DopTraceDispImpl.DrawReplay");
                if (ProcessUnitImplBase.AllowDebugBreaks)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
            if (ScreenTimeInterval(_timeController).IsEmpty())
            {
                return false;
            }

            double replayDataStart;
            double replayDataEnd;
            bool hasReplayRange = _renderRecord.GetTimeInterval("", out replayDataStart, out replayDataEnd);
            if (!hasReplayRange)
            {
                return false;
            }
            //Work around replay scan encode until reach finished scan
            if (dataMgrLastTime == 1e21) dataMgrLastTime = replayDataEnd;

            //sometimes we may not redraw but let the graph scroll  
            bool needdraw = _redrawAll.Current || _updateAll || _updateAllWithoutAutoCalc;
            // Returns early only when the calculator reports no redraw, there is no pixel shift
            // and no update is pending.
            int DeltaPixShift;
            double firsttime;
            double lasttime;
            bool needredraw = TimeMotionPixelCalculater.ComputeReplayDisplayRange(CreateTimeMotionParam(dataMgrLastTime, replayDataStart, replayDataEnd), ref _redrawAll, out firsttime, out lasttime, out DeltaPixShift);
            if (!needredraw && DeltaPixShift == 0 && !needdraw)
                return true;

            //update all the traces
            Trace traces = _traceList.GetCurrent();
            if (traces == null)
                return false;

            var max = traces.GetTrace("Max");
            var mean = traces.GetTrace("Mean");

            if (max == null || mean == null)
                return false;

            int deltaPos = 0;
            int deltaPos2 = 0;
            // Without a pending redraw, visible lines are first shifted by the pixel delta, and a
            // line that cannot shift forces a full redraw. Both shifts share deltaPos and
            // deltaPos2.
            if (!needdraw)
            {
                if (mean.GetVisible() && !mean.ShiftPolyLines(DeltaPixShift, ref deltaPos, ref deltaPos2))
                    needdraw = true;
                if (max.GetVisible() && !max.ShiftPolyLines(DeltaPixShift, ref deltaPos, ref deltaPos2))
                    needdraw = true;
            }

            // Last column index from the viewport rectangle. LaT and firstTime are the times at
            // this column and at column 0, clamped to the replay range.
            int viewPortWidth = _viewPort.Right - _viewPort.Left - 1;

            double LaT = PixelToTime(viewPortWidth); // viewportend
            double firstTime = PixelToTime(0); // viewport start
            if (firstTime < replayDataStart)
                firstTime = replayDataStart;
            if (LaT > replayDataEnd)
                LaT = replayDataEnd;

            // One sweep of data is read from firstTime, clamped to the replay end.
            var lastDataTime = firstTime + TimeMotionPixelCalculater.CurrentHorizontalSweep;
            if (lastDataTime > replayDataEnd)
                lastDataTime = replayDataEnd;

            // Read from the DataManager
            if (!ReadGeomSetupFromDataManager())
            {
                return false;
            }
            

            // A failed or empty read returns true without drawing.
            TmLineBuffer lineBuffer;
            if (!ReadDataFromDataManager(firstTime, lastDataTime, Doppler, out lineBuffer))
                return true;

            int vectors = lineBuffer.Vectors.Length;

            //  Invalid time, If the no vector
            if (vectors <= 0)
                return true;
            
            // A replay draw always covers the full viewport.
            _procData.StartPos = 0;
            var currentViewPortWidth = ViewPortWidth();
            _procData.DrawWidth = currentViewPortWidth;
            _procData.EndPos = currentViewPortWidth - 1;
            _procData.Vectors = vectors;

            Invert = _renderRecord.GetParameter(RecordParams.DopTraceInvert, false);

            double storedBaseline;
            // Uses the baseline stored at the right-edge time, or 0.5 if none is stored.
            double dopplerBaseline = 0.5;
            if (_dopDispCache.TryGetParameter(RecordParams.Baseline, out storedBaseline, new TimeStamp(LaT)))
                dopplerBaseline = storedBaseline;

            int cgPerViewPortHeight = ViewPortHeight();
            int baselineY = (int)((cgPerViewPortHeight - 1) * dopplerBaseline);
            _procData.Baseline = baselineY;

            // Change points are looked up from the left edge to the right-edge time.
            TimeInterval renderDirectionTimeInterval = new TimeInterval(TimeMotionPixelCalculater.CurrentTimeAtLeftEdge, LaT);
            object changeTimes = renderDirectionTimeInterval;
            var checktimestamp = LaT;

            if (!InputProcessCaches[0].TryGetParameter<object>(RecordParams.GeomChangeTimes1, renderDirectionTimeInterval, ref changeTimes, new TimeStamp(0.000000)))
            {
                return false;
            }

            int cycleBegin = (int)changeTimes;

            System.Array.Resize(ref _procData.StartPos2, cycleBegin + 1);
            System.Array.Resize(ref _procData.EndPos2, cycleBegin + 1);

            // Walks back from the right-edge time like the live path, but without shifting early
            // times. Each segment runs from a cycle's end to the cursor, clamped to the last
            // column, and the cursor moves to the cycle's start. The oldest segment starts at
            // column 0 unless the cursor has reached the left edge.
            if (cycleBegin != 0)
            {
                for (var i = 0; i < cycleBegin; ++i)
                {
                    TimeInterval cyclePts;
                    if (!InputProcessCaches[0].TryGetParameter<TimeInterval>(RecordParams.GeomCyclePts1, out cyclePts, new TimeStamp(checktimestamp)))
                    {
                        return false;
                    }
                    TimeInterval TmInt1 = cyclePts;
                    if (TmInt1.End >= LaT) //GeomCyclePts 要比lasttime早 TimeInterval boundary problem
                    {
                        _procData.StartPos2[i] = -1;
                        _procData.EndPos2[i] = -1;
                    }
                    else
                    {
                        _procData.StartPos2[i] = TimeToPixel(TmInt1.End);
                        _procData.EndPos2[i] = TimeToPixel(checktimestamp);
                        if (_procData.EndPos2[i] > currentViewPortWidth - 1)
                            _procData.EndPos2[i] = currentViewPortWidth - 1;
                    }
                    checktimestamp = TmInt1.Start;
                }


                if (checktimestamp <= TimeMotionPixelCalculater.CurrentTimeAtLeftEdge)
                {
                    _procData.StartPos2[cycleBegin] = -1;
                    _procData.EndPos2[cycleBegin] = -1;
                }
                else
                {
                    _procData.StartPos2[cycleBegin] = 0;
                    _procData.EndPos2[cycleBegin] = TimeToPixel(checktimestamp);
                }
            }
            else
            {
                // Without change points, one segment covers the whole viewport; for example,
                // columns 0 to 511 for width 512.
                _procData.StartPos2[0] = 0;
                _procData.EndPos2[0] = currentViewPortWidth - 1;
            }


            // Copy the Doppler data from the DataManager to the process unit.
            if (!CopyProcData(lineBuffer.Vectors, lineBuffer.Times))
                return false;

            // Valid is set only after segments, baseline and pointers are in place.
            _procData.Valid = true;

            bool samesize = false;
            if (!_updateAll && _horizontalSweepBuffer == TimeMotionPixelCalculater.CurrentHorizontalSweep && _baselineBuffer == dopplerBaseline && 
                _viewPortRect.Top == _viewPort.Top && _viewPortRect.Left == _viewPort.Left && 
                _viewPortRect.Bottom == _viewPort.Bottom && _viewPortRect.Right == _viewPort.Right && Invert == _invertBuffer)
            {
                samesize = true;
            }
            else
            {
                _horizontalSweepBuffer = TimeMotionPixelCalculater.CurrentHorizontalSweep;
                _baselineBuffer = dopplerBaseline;
                _viewPortRect = _viewPort;
                _invertBuffer = Invert;
                traces.ResetSetFlags();
            }

            // All traces are cleared only when a full redraw is due, no file is being saved and
            // the view changed. Otherwise only this pair is reset.
            if (needdraw && !_savingFile && !samesize)
            {
                ClearTraces();
            }
            else
            {
                ClearTrace(max);
                ClearTrace(mean);
            }

            if (max.GetPolyLine().Length != currentViewPortWidth)
            {
                Array.Resize(ref max._polyLine, currentViewPortWidth);
                Array.Resize(ref mean._polyLine, currentViewPortWidth);
            }

            // No trace is built or processed while a file is being saved.
            if (!_savingFile && ValidProcData())
                _traceList.ProcessReplayFrames(traces);

            if (!_savingFile)
                traces.ReplayProcessing(_traceList, samesize);

            // The redraw request is cleared only after a full draw, while the update flags are
            // cleared on every completed pass.
            if (needdraw)
            {
                _redrawAll.SetCurrent(false);
            }

            _updateAll = false;
            _updateAllWithoutAutoCalc = false;
            return true;
        }

        /// <summary>
        /// Sets the horizontal sweep parameter to 1 and applies it, runs CalcPWVReplay, and after
        /// it returns sets and applies the previous sweep again. The data manager timestamp is read
        /// under the trace mutex. Exceptions are logged and give false.
        /// </summary>
        bool CalcPWVReplayTraces()
        {
            lock (_traceMutex)
            {
                double dataMgrLastTime = _dataMgrTimeStamp;
                var currentHorizontalSweep = TimeMotionPixelCalculater.CurrentHorizontalSweep;
                try
                {
                    SetParamHorizontalSweep(1);
                    TimeMotionPixelCalculater.ApplyNewHorizontalSweep();
                    bool result = CalcPWVReplay(dataMgrLastTime);
                    SetParamHorizontalSweep(currentHorizontalSweep);
                    TimeMotionPixelCalculater.ApplyNewHorizontalSweep();
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Failed CalcPWVReplayTraces.ex:{0}", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Redraw and Clear Traces
        /// </summary>
        /// <returns>成功</returns>
        bool DrawReplayTraces()
        {
            // Replay counterpart of DrawLiveTraces. The whole draw holds the trace mutex, and an
            // exception is logged and reported as false.
            lock (_traceMutex)
            {
                double dataMgrLastTime = _dataMgrTimeStamp;
                try
                {
                    return DrawReplay(dataMgrLastTime);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Failed DrawReplayTraces.ex:{0}", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// The trace reads the raw input of the mode record.
        /// </summary>
        protected override ProcessingCache GetInputFromMode(ModeRecord modeRecord)
        {
            return modeRecord.RawInput;
        }
        /// <summary>
        /// Setup order matters. Inputs and graphics come first, then the DopDisp render cache with
        /// the matching index (left unchanged if none matches), then the traces, resources and
        /// stored state. The first input cache becomes the time master and any callback is dropped.
        /// Parameters are then copied between two ParamsChanged calls with _doCopyParamRec set.
        /// </summary>
        public override bool Enable()
        {
            InitializeBasic();
            InitializeGraphics();

            InitializeCheckInput(1);

            if (_renderRecord != null)
            {
                for (int i = 0; i < _renderRecord.TotalRenderCaches(); ++i)
                {
                    var rc = _renderRecord.GetRenderCache(i);
                    if (rc.Description == ProcessUnitNames.DopDisp.Name && rc.Index == _index)
                    {
                        _dopDispCache = rc;
                        break;
                    }
                }
            }
            InitializeTraces();
            ReadResources();
            GetStateFromDataMgr(); // don't do it before InitializeTraces

            _timeMaster = InputProcessCaches[0];
            _traceDrawCallBack = null;
            _initialized = true;
            ParamsChanged(false, false);
            _doCopyParamRec = true;
            bool otherParamsChanged;
            CopyParams(false, out otherParamsChanged);
            ParamsChanged(false, false);
            return true;
        }

        /// <summary>
        /// Every path returns null. Results reach callers through the traces, the data manager
        /// state and the draw callback. Instances whose index is outside NumberOfDopTraces do
        /// nothing; for example, with two traces configured the instance with index 2 returns at
        /// once.
        /// </summary>
        public override Frame Execute(TimeStamp dmTimeStamp)
        {

            if (ModeRecords[0] == null)
            {
                return null;
            }

            int numberOfDopplerTraces = ModeRecords[0].GetParameter(ParamCategoryEnum.DisplaySetting, RecordParams.NumberOfDopTraces, 1);
            if(_index + 1 > numberOfDopplerTraces)
            {
                return null;
            }

            bool forceDraw = true;
            bool otherParamsChanged;
            ProcessMgr.CopyParamResult copyParamResult;
            lock (_mutex)
            {
                // Parameters are copied under the base mutex.
                copyParamResult = CopyParams(true, out otherParamsChanged);
            }
            // hack: somebody set DataManager::m_ResultsDone to false, so Graph Transform can't not update parameters
            if (copyParamResult != ProcessMgr.CopyParamResult.Error && otherParamsChanged)
            {
                SetStateToDataMgr();
                _graphTransformInitNeeded.SetCurrent(false);
            }
            // When tracing is off, all traces are cleared and the callback is still notified.
            if (!_traceList.TraceEnabled())
            {
                ClearTraces();
                OnTraceUpdated();
                return null;
            }

            int tracesize = _traceList._allTraces.Count;
            // A draw happens when traces exist and an update is pending, the unit is live, the
            // timestamp moved, or the base asks for a redraw. Replay therefore redraws only on
            // change.
            if (tracesize > 0 &&
                ((_updateAll || _updateAllWithoutAutoCalc ||
                _runMode == RunModeEnum.Live || dmTimeStamp != _dataMgrTimeStamp) || RedrawNeeded()))
            {
                _dataMgrTimeStamp = dmTimeStamp;
                if (_runMode == RunModeEnum.Live)
                    forceDraw = DrawLiveTraces();
                else
                    forceDraw = DrawReplayTraces();
            }

            OnTraceUpdated();

            // The timestamp and flags are reset after every pass, whether drawn or not.
            _dataMgrTimeStamp = dmTimeStamp;
            _updateAll = false;
            _updateAllWithoutAutoCalc = false;

            // The sleep comes after the callback and only in live mode.
            if (_runMode == RunModeEnum.Live && _sleepTimeOfDopplerTrace != 0)
            {
                Thread.Sleep(_sleepTimeOfDopplerTrace);
            }
            if (copyParamResult == ProcessMgr.CopyParamResult.Error || !forceDraw)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Serves read-only parameters from the traces. StartSystoleTimePoint first runs the
        /// full-range PWV calculation. Even-line queries aimed at another index give
        /// CommandNotFound.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;

            if (ModeRecords[0] == null)
            {
                return ProcessMgr.ParamResult.Error;
            }

            ProcessMgr.ParamResult returnCode = ProcessMgr.ParamResult.Done;

            if (paramName == RecordParams.GeomChangeType1)
            {
                dmObj.TryGetParameter(RecordParams.GeomChangeType1, out param);
            } 
            else if (paramName == RecordParams.ObjEnable)
            {
                // ObjEnable reports whether tracing is on.
                param = _traceList.TraceEnabled();
                returnCode = ProcessMgr.ParamResult.Done;
            }
            else if (paramName == RecordParams.DopTraceType)
            {
                lock (_traceMutex)
                {
                    string type = null;
                    Trace t = _traceList.GetCurrent();
                    if (t != null)
                        type = t.GetTraceType();
                    param = type;
                }
            }
            else if (paramName == RecordParams.DopTraceAverageCycle)
            {
                param = _traceList.GetAverageCycle();
            }
            else if (paramName == RecordParams.DopTraceInterpolateMethod)
            {
                param = _traceList.DopAutoTrace.PWVCalcMethod;
            }
            else if (paramName == RecordParams.DopTraceBaseSensitivity || paramName == RecordParams.DopAutoTraceBaseSensitivity)
            {
                param = _traceList.Sensitivity;
            }
            else if (paramName == RecordParams.DopTraceEvenLine0 || paramName == RecordParams.DopTraceEvenLine1 || paramName == RecordParams.DopTraceEvenLine2 || paramName == RecordParams.DopTraceEvenLine3)
            {
                param = GetDopTraceLine(paramName);
                if (param == null)
                {
                    returnCode = ProcessMgr.ParamResult.CommandNotFound;
                }
            }
            else if (paramName == RecordParams.DopTraceStartSystoleTimePoint)
            {
                CalcPWVReplayTraces();
                param = GetDopTraceStartSystoleTimePoint();
            }
            else
            {
                returnCode = ProcessMgr.ParamResult.NotSupported;
            }
            return returnCode;
        }

        private object GetDopTraceLine(RecordParams paramName)
        {
            object returnValue = null;

            var currentLine = 0;
            switch (paramName)
            {
                case RecordParams.DopTraceEvenLine1:
                    currentLine = 1;
                    break;
                case RecordParams.DopTraceEvenLine2:
                    currentLine = 2;
                    break;
                case RecordParams.DopTraceEvenLine3:
                    currentLine = 3;
                    break;
            }
            
            if(currentLine == _index)
            {
                returnValue = GetCurrentDopTraceEvenLine();
            }
            return returnValue;
        }

        /// <summary>
        /// Reacts only to events on its own record, its render record (the render cache counts as
        /// the render record) or its first mode record. In replay, an even-line request for this
        /// index redraws and returns the array through returnValue. The result is Continue in every
        /// case.
        /// </summary>
        public override ProcessMgr.RunResult CalcParam(DataModelBase dataModelBase, RecordParams paramName, object placement, ref object returnValue)
        {
            if (!_initialized)
                return ProcessMgr.RunResult.Unknown;

            DataModelBase eventDataModelBase = (dataModelBase == _renderCache ? _renderRecord : dataModelBase);

            if (eventDataModelBase != _record && eventDataModelBase != _renderRecord && eventDataModelBase != ModeRecords[0])
                return ProcessMgr.RunResult.Continue;

            var checkdata = -1;
            switch (paramName)
            {
                case RecordParams.DopTraceEvenLine0:
                    checkdata = 0;
                    break;
                case RecordParams.DopTraceEvenLine1:
                    checkdata = 1;
                    break;
                case RecordParams.DopTraceEvenLine2:
                    checkdata = 2;
                    break;
                case RecordParams.DopTraceEvenLine3:
                    checkdata = 3;
                    break;
            }
            if (checkdata == _index && _runMode == RunModeEnum.Replay)
            {
                DrawReplayTraces();
                returnValue = GetCurrentDopTraceEvenLine();
            }

            ProcessMgr.RunResult returncode = ProcessMgr.RunResult.Continue;
            return returncode;
        }

        /// <summary>
        /// After the base state is read, the trace list reads its settings from the render cache.
        /// </summary>
        protected override ProcessMgr.RunResult GetStateFromDataMgr()
        {
            base.GetStateFromDataMgr();
            _traceList.ReadStateFromDataManager(_renderCache);
            ParamsChanged(false, false);
            return ProcessMgr.RunResult.Done;
        }

        /// <summary>
        /// Returns null when a trace is missing, the viewport has no height or no segment has been
        /// laid out.
        /// </summary>
        private object GetDopTraceStartSystoleTimePoint()
        {
            Trace t = _traceList.GetCurrent();
            var max = t.GetTrace("Max");
            var mean = t.GetTrace("Mean");
            // Return null if any trace hasn't be created or the process unit hasn't complete preparing.
            if (max == null || mean == null || ViewPortHeight() == 0 || _procData.StartPos2.Length < 1)
            {
                return null;
            }

            return _traceList.DopAutoTrace.StartSystoleTime;
        }

        /// <summary>
        /// Builds the even-line array for the current trace type, or returns null when there is
        /// none.
        /// </summary>
        private object GetCurrentDopTraceEvenLine()
        {
            Trace t = _traceList.GetCurrent();
            if (t != null)
            {
                TraceType traceType = null;
                TraceType maxTraceType = t.GetTrace("Max");
                TraceType MeanTraceType = t.GetTrace("Mean");

                if (maxTraceType.GetVisible())
                {
                    traceType = maxTraceType;
                }
                else if (MeanTraceType.GetVisible())
                {
                    traceType = maxTraceType;
                }

                return GetAlsarenDopTraceEvenLine(t, traceType);

            }
            return null;
        }

        [Obsolete]
        private DVector3D[] GetAlsarenDopTraceEvenLine(Trace trace, TraceType traceType)
        {
            var max = trace.GetTrace("Max");
            var mean = trace.GetTrace("Mean");
            // Return null if any trace hasn't be created or the process unit hasn't complete preparing.
            if (max == null || mean == null || ViewPortHeight() == 0 || _procData.StartPos2.Length < 1)
            {
                return null;
            }

            IVector3D[] trace0 = max.GetPolyLine();
            IVector3D[] trace1 = mean.GetPolyLine();

            // Return null if getting trace error 
            if (trace0 == null || trace0.Length == 0 || trace1 == null || trace1.Length == 0)
            {
                return null;
            }

            TimeInterval screenInterval;
            double hsweep = TimeMotionPixelCalculater.CurrentHorizontalSweep;
            // The velocity interval at the current data timestamp sets the vertical scale.
            bool TryGetIntervelResult = _dopDispCache.TryGetParameter(RecordParams.GeomIntervalEnum, out screenInterval, _dataMgrTimeStamp);
            if (TryGetIntervelResult)
            {
                double start = screenInterval.Start;
                double end = screenInterval.End;
                // Velocity per row; for example, the interval -50 to 50 over 201 rows gives 0.5.
                double velPerPixel = (end - start) / (ViewPortHeight() - 1);
                double timePerPixel = TimePerPixel();
                int vFlip = Invert ? -1 : 1;

                int StartSystoleCount = _traceList.DopAutoTrace.StartSystole.Count;
                int ValidPeaksCount = _traceList.DopAutoTrace.ValidPeaks.Count;
                int ValidSpectrumRegionCount = _traceList.DopAutoTrace.ValidSpectrumRegion.Count;

                //count, something like checksum
                var eventTraceSize = 2 + trace0.Length + trace1.Length + StartSystoleCount + ValidPeaksCount + ValidSpectrumRegionCount + MaxWavesCount;
                DVector3D[] eventTrace = new DVector3D[eventTraceSize];

                int index = 0;
                eventTrace[0] = new DVector3D(trace0.Length, trace1.Length);
                eventTrace[1] = new DVector3D(StartSystoleCount, ValidPeaksCount, ValidSpectrumRegionCount);
                index = 2;
                // Max Line
                for (int i = 0; i < trace0.Length; i++, index++)
                {
                    eventTrace[index] = PixelToLogic(trace0[i], timePerPixel, hsweep, end, velPerPixel, vFlip);
                }

                // Mean Line
                for (int i = 0; i < trace1.Length; i++, index++)
                {
                    eventTrace[index] = PixelToLogic(trace1[i], timePerPixel, hsweep, end, velPerPixel, vFlip);
                }

                // Systole and peak indices are filtered by ParseCorrectCycleIndex, which in live
                // mode also shifts them against the sweep position.
                List<int> StartSystole = ParseCorrectCycleIndex(_traceList.DopAutoTrace.StartSystole, trace0.Length);

                for (int i = 0; (i < StartSystole.Count) && (index < eventTraceSize); i++)
                {
                    eventTrace[index++] = new DVector3D(StartSystole[i]);
                }

                List<int> ValidPeaks = ParseCorrectCycleIndex(_traceList.DopAutoTrace.ValidPeaks, trace0.Length);

                for (int i = 0; (i < ValidPeaks.Count) && (index < eventTraceSize); i++)
                {
                    eventTrace[index++] = new DVector3D(ValidPeaks[i]);
                }

                for (int i = 0; (i < ValidSpectrumRegionCount) && (index < eventTraceSize); i++)
                {
                    eventTrace[index++] = new DVector3D(_traceList.DopAutoTrace.ValidSpectrumRegion[i].X, _traceList.DopAutoTrace.ValidSpectrumRegion[i].Y);
                }

                // Slot 1 is rewritten with the counts after filtering, so a reader knows how many
                // index entries follow.
                eventTrace[1] = new DVector3D(StartSystole.Count, ValidPeaks.Count, ValidSpectrumRegionCount);

                IAutoVtiAiService autoVtiAiService = ServiceManager.Instance.GetService<IAutoVtiAiService>();
                // Region pairs are added only while the auto VTI service is running or replaying.
                // Otherwise the array ends after the spectrum regions.
                if (autoVtiAiService != null && (autoVtiAiService.IsRunning || autoVtiAiService.IsReplaying)) 
                {
                    // The Max points are taken back from slot 2 onward, already in time and
                    // velocity units.
                    var maxTraceLinePoints = eventTrace.ToList().GetRange(2, trace0.Length).Select(point => new DPoint(point.X, point.Y)).ToList();
                    
                    List<Tuple<int, int>>  discreteRegions;
                    FilterDiscreteCycles(maxTraceLinePoints, out discreteRegions);
                    // Up to MaxWavesCount pairs are written and the rest padded with (-1, -1).
                    // With no regions, all slots are padded.
                    if (discreteRegions != null && (discreteRegions.Count > 0))
                    {
                        for (var i = 0; (i < (discreteRegions.Count)) && (index < eventTraceSize); i++)
                        {
                            eventTrace[index++] = new DVector3D(discreteRegions[i].Item1, discreteRegions[i].Item2);
                        }
                        for (var i = discreteRegions.Count; (i < MaxWavesCount) && (index < eventTraceSize); i++)
                        {
                            eventTrace[index++] = new DVector3D(-1, -1);
                        }
                    }
                    else
                    {
                        for (var i = 0; (i < MaxWavesCount) && (index < eventTraceSize) ; i++)
                        {
                            eventTrace[index++] = new DVector3D(-1, -1);
                        }
                    }
            
                }

                return eventTrace;
            } // If get interval result
            return null;
        }

        /// <summary>
        /// Passes the Max line to the native measure and reads back region pairs from a buffer of
        /// 80 viewed as Length / 4 ints. Only pairs starting below int index 20 are read, so at
        /// most ten. A pair is kept when its start is non-negative and its end is at least two past
        /// the start. discreteRegions stays null when the native call reports no regions.
        /// </summary>
        static void FilterDiscreteCycles(List<DPoint> maxTraceLine, out List<Tuple<int, int>> discreteRegions)
        {
            discreteRegions = null;
            var maxValidRegion = 0;
            using (NativeArray OutputStart = new NativeArray(80))
            {
                AutoMeasureDLLProxy.PIA_AutoVTIMeasure(maxTraceLine.ToArray(), maxTraceLine.Count, OutputStart.Start, ref maxValidRegion);
                if (maxValidRegion > 0)
                {
                    discreteRegions = new List<Tuple<int, int>>();
                    var OutputStartInt = new IntAccessor(OutputStart.Start, OutputStart.Length / 4);
                    for (var validIndex = 0; validIndex < (maxValidRegion * 2); validIndex += 2)
                    {
                        if ((validIndex < 20) && OutputStartInt[validIndex] >= 0 &&
                            OutputStartInt[validIndex + 1] >= (OutputStartInt[validIndex] + 2))
                            discreteRegions.Add(
                                new Tuple<int, int>(OutputStartInt[validIndex], OutputStartInt[validIndex + 1]));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the indices TryCorrectSystoleIndex accepts when there are more of them than the
        /// average-cycle setting, and otherwise the rejected ones. In replay every index is
        /// accepted unchanged, so the result is the whole list or, with too few entries, an empty
        /// list. For example, an average cycle of 3 and four accepted indices return those four.
        /// </summary>
        List<int> ParseCorrectCycleIndex(List<int> source, int traceLength)
        {
            int averageCycle = _traceList.GetAverageCycle();
            List<int> matchAverageCycle = new List<int>();
            List<int> matchLiveNear = new List<int>();
            for (var i = 0; i < source.Count; i++)
            {
                int systoleIndex = source[i];
                if (!TryCorrectSystoleIndex(ref systoleIndex, _procData.EndPos, traceLength))
                {
                    matchLiveNear.Add(systoleIndex);
                    continue;
                }
                matchAverageCycle.Add(systoleIndex);
            }

            return (matchAverageCycle.Count > averageCycle) ? matchAverageCycle : matchLiveNear;
        }

        /// <summary>
        /// In live mode the stored index counts from the column after the current position and
        /// wraps at the trace length. It is rejected when it lands past EndPos, and the shifted
        /// value is kept either way. For example, with EndPos 300 and length 512, 250 becomes 551,
        /// wraps to 39 and is accepted, while 100 becomes 401 and is rejected.
        /// </summary>
        bool TryCorrectSystoleIndex(ref int index, int currentPosition, int traceCount)
        {
            if(_runMode == RunModeEnum.Live)
            {
                index = index + currentPosition + 1;

                if(index > traceCount)
                {
                    index = index - traceCount;
                }

                if(index > _procData.EndPos)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps a column to a time and a row to a velocity. Time is x times the time per pixel
        /// minus the sweep. Velocity counts down from velEnd by velPerPixel per row, is snapped to
        /// 0 within half a row, flipped when inverted and scaled by 100. For example, velEnd 50,
        /// 0.5 per row and row 40 give 30, returned as 3000; column 100 at 0.01 per pixel with
        /// sweep 5 gives -4.
        /// </summary>
        DVector3D PixelToLogic(IVector3D pixel, double timePerPixel, double horizontalsweep, double velEnd, double velPerPixel, int invert)
        {
            double x = pixel.X * timePerPixel - horizontalsweep;
            double y = invert * (velEnd - velPerPixel * pixel.Y);
            if ((Math.Abs(y)) < (velPerPixel / 2)) y = 0;
            return new DVector3D(x, y * 100);
        }


        /// <summary>
        /// Resets the replay comparison buffers to the same defaults Disable uses, and resets the
        /// set flags of the current trace, which must exist.
        /// </summary>
        void initBuffers()
        {
            _horizontalSweepBuffer = 0;
            _baselineBuffer = 0.5;
            _invertBuffer = false;
            _viewPortRect = new IntRect(0, 0, 2, 2);
            Trace traces = _traceList.GetCurrent(); // Already checked once this function operates
            traces.ResetSetFlags();
        }


        /// <summary>
        /// Registers every parameter this unit accepts, with its value type. SetDmrParamImpl casts
        /// incoming values to these types.
        /// </summary>
        void InitializeCommands()
        {
            CommandEntries.AddRange(new CommandEntry[]
            {
                DataMgrHelper.Make<double>(RecordParams.TimeResolution),
                DataMgrHelper.Make<double>(RecordParams.DefaultBaseline),
                DataMgrHelper.Make<string>(RecordParams.DopTraceType),
                DataMgrHelper.Make<int>(RecordParams.DefaultDispFormat),            // Only for DefaultXml
                DataMgrHelper.Make<int>(RecordParams.DefaultDispPriority),          // Only for DefaultXml
                DataMgrHelper.Make<double>(RecordParams.Baseline),

                DataMgrHelper.Make<bool>(RecordParams.DopTraceEnable), // Live
                DataMgrHelper.Make<bool>(RecordParams.DopTraceClear),  // Live

                DataMgrHelper.Make<double>(RecordParams.DopTraceBaseSensitivity), // Can be set, Setting dialog
                DataMgrHelper.Make<double>(RecordParams.DefaultHorizontalSweep), // Only for DefaultXml

                DataMgrHelper.Make<bool>(RecordParams.DopTraceInvert), // Replay

                DataMgrHelper.Make<int>(RecordParams.DopTraceAverageCycle), // Only for DefaultXml

                DataMgrHelper.Make<double>(RecordParams.DopTraceAbsSensitivity), // Can be set, Setting dialog
                DataMgrHelper.Make2(RecordParams.TraceDrawCallback),
                DataMgrHelper.Make2(RecordParams.TraceDrawCallbackWeak),

                DataMgrHelper.Make<Alsaren.DataManager.Data.DVector3D[]>(RecordParams.DopTraceEvenLine0),
                DataMgrHelper.Make<Alsaren.DataManager.Data.DVector3D[]>(RecordParams.DopTraceEvenLine1),
                DataMgrHelper.Make<Alsaren.DataManager.Data.DVector3D[]>(RecordParams.DopTraceEvenLine2),
                DataMgrHelper.Make<Alsaren.DataManager.Data.DVector3D[]>(RecordParams.DopTraceEvenLine3),
                DataMgrHelper.Make<int>(RecordParams.DopTraceMethod),
                DataMgrHelper.Make<bool>(RecordParams.DopTraceEnableMAFilter),

            });
        }

        /// <summary>
        /// Runs only while _initialized is false, that is, before Enable completes or after
        /// CheckOtherParams cleared it. Traces are created hidden and disabled with ProcData
        /// invalid, and tracing stays off until DopTraceEnable.
        /// </summary>
        bool InitializeTraces()
        {
            if (_initialized)
                return true;

            _traceList.CreateTraces();

            _procData.Valid = false;

            _traceList.SetVisible(false);
            _traceList.Enable(false);

            bool otherParamsChanged;
            CopyParams(true, out otherParamsChanged);
            return true;
        }

        /// <summary>
        /// Only checks for null; the trace itself is not changed.
        /// </summary>
        bool OneGraphicsReset(TraceType tracetype)
        {
            if (tracetype == null)
                return false;

            return true;
        }

        /// <summary>
        /// Notifies the listener with this unit's index so it can tell which trace changed.
        /// </summary>
        void OnTraceUpdated()
        {
            if (_traceDrawCallBack != null)
            {
                _traceDrawCallBack(_index);
            }
        }

        /// <summary>
        /// Converts a screen point to a velocity using the interval valid at that column's time. It
        /// returns 0 at the baseline row, with no height, or without an interval. For example, the
        /// interval -50 to 50 over 201 rows gives 50 - 0.5 * 60 = 20 at row 60, or -20 when
        /// inverted.
        /// </summary>
        public double PixelToVelocity(int x, int y, int baseline)
        {
            if (ViewPortHeight() == 0)
                return 0;

            if (y == baseline)
                return 0.0;

            double time = PixelToTime(x);

            TimeInterval screenInterval;
            if(!_dopDispCache.TryGetParameter(RecordParams.GeomIntervalEnum, out screenInterval, new TimeStamp(time)))
            {
                return 0;
            }

            double start = screenInterval.Start;
            double end = screenInterval.End;
            double velPerPixel = (end - start) / (ViewPortHeight() - 1);
            double velocity = end - velPerPixel * y;

            if ((Math.Abs(velocity)) < (velPerPixel / 2))
                velocity = 0;

            if (Invert)
                velocity = -velocity;

            return velocity;
        }

        /// <summary>
        /// Read data from the DataManager
        /// </summary>
        bool ReadDataFromDataManager(double firstTime, double lastTime, int inputHandleIndex, out TmLineBuffer lineBuffer)
        {
            // A lastTime of exactly 1e21 is replaced by the last screen time of that input before
            // reading. A window that ends before it starts, or an empty result, gives false.
            // Vectors are requested with Geometry change handling.
            lineBuffer = TmLineBuffer.Empty; // Synchronize with original.
            if (firstTime > lastTime)
                return false;
            if (lastTime == 1e21)
            {
                lastTime = LastScreenTime(InputProcessCaches[inputHandleIndex]);
                if (firstTime > lastTime)
                    return false;
            }
            InputProcessCaches[inputHandleIndex].GetVectors(new TimeInterval(firstTime, lastTime), ref lineBuffer, GeomChangeEnum.Geometry);

            if (lineBuffer == null || lineBuffer.Vectors.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the newest frame of the first mode's raw input and keeps its sample count per
        /// vector. Returns false when there is no mode record or no frame.
        /// </summary>
        bool ReadGeomSetupFromDataManager()
        {
            if (ModeRecords[0] == null)
            {
                return false;
            }
            Frame currentFrame = ModeRecords[0].RawInput.GetFrame(TimeStamp.LastTime, true);
            if (currentFrame != null)
            {
                SamplesPerVectorInTissue = currentFrame.GridSize.Samples;
                return true;
            }
            return false;
        }

        protected override void ReleaseDataObjects()
        {

        }

        /// <summary>
        /// Also keeps the save state locally for the replay paths.
        /// </summary>
        protected override void SetConnFileSave(bool start)
        {
            base.SetConnFileSave(start);
            _savingFile = start;
        }

        /// <summary>
        /// The DopDisp render cache is accepted in addition to whatever the base accepts.
        /// </summary>
        protected override ProcessMgr.ParamResult Belongs(DataModelBase dmObj)
        {
            if (dmObj == _dopDispCache)
            {
                return ProcessMgr.ParamResult.Done;
            }
            return base.Belongs(dmObj);
        }

        /// <summary>
        /// Every change holds the trace mutex, so it cannot interleave with a draw. Values are cast
        /// to their registered types, so a value of another type throws InvalidCastException.
        /// </summary>
        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            if (ModeRecords[0] == null)
            {
                return ProcessMgr.ParamResult.Error;
            }

            ProcessMgr.ParamResult result = ProcessMgr.ParamResult.Done;

            lock (_traceMutex)
            {
                switch (paramName)
                {
                    case RecordParams.DefaultHorizontalSweep:
                        // A sweep change invalidates ProcData while tracing is on.
                        result = SetParamHorizontalSweep((double)param);
                        if (_traceList.TraceEnabled())
                        {
                            _procData.Valid = false;
                        }
                        break;
                    case RecordParams.Baseline:
                    case RecordParams.DefaultBaseline:
                        {
                            result = ProcessMgr.ParamResult.Done;
                            double inBaseline = (double)param;
                            // Changes of 0.0001 or less are ignored, for example 0.5 to 0.50005. A
                            // larger change clears the traces when tracing is on.
                            if (Math.Abs(_baseline.New - inBaseline) > 0.0001)
                            {
                                _baseline.New = inBaseline;
                                if (_traceList.TraceEnabled())
                                {
                                    ClearTraces();
                                }

                                result = ParamsChanged(true, true);
                            }

                            break;
                        }
                    case RecordParams.DopTraceInvert:
                        _procData.Valid = false;
                        result = ParamsChanged(true, true);
                        break;
                    case RecordParams.TimeResolution:
                        _updateAllWithoutAutoCalc = true;
                        break;
                    case RecordParams.DopTraceEnable:
                        result = ProcessMgr.ParamResult.Done;
                        // The value sent is not inspected. Tracing turns on when it is off and
                        // this index is within NumberOfDopTraces; for example, index 1 with one
                        // trace configured stays off.
                        if (!_traceList.TraceEnabled())
                        {
                            int numberOfDopplerTraces = ModeRecords[0].GetParameter(ParamCategoryEnum.DisplaySetting, RecordParams.NumberOfDopTraces, 1);
                            if (!(_index + 1 > numberOfDopplerTraces))
                            {
                            _traceList.Enable(true);
                            _procData.Valid = false;
                            result = ParamsChanged(true, true);
                            }
                        }
                        break;
                    case RecordParams.DopTraceClear:
                        // Clears, hides and disables the traces.
                        _procData.Valid = false;
                        ClearTraces();
                        _traceList.SetVisible(false);
                        _traceList.Enable(false);
                        result = ParamsChanged(true, true);
                        break;
                    case RecordParams.DopTraceType:
                        result = ProcessMgr.ParamResult.Done;
                        // Switching to a different type clears the traces first.
                        if (_traceList.GetCurrent().GetTraceType() != (string)param)
                        {
                            ClearTraces();
                            _traceList.SetCurrent((string)param);
                            result = ParamsChanged(true, true);
                        }
                        break;
                    case RecordParams.DopTraceAverageCycle:
                        _traceList.SetAverageCycle((int)param);
                        result = ParamsChanged(true, true);
                        break;
                    case RecordParams.DopTraceBaseSensitivity:
                        _traceList.SetSensitivity((double)param);
                        // A sensitivity change flags parameters only in replay.
                        if (_runMode == RunModeEnum.Replay)
                            ParamsChanged(true, true);
                        result = ProcessMgr.ParamResult.Done;
                        break;
                    case RecordParams.DopTraceAbsSensitivity:
                        _traceList.SetSensitivityAbs((double)param);
                        result = ParamsChanged(true, true);
                        break;
                    case RecordParams.DefaultDispPriority:
                        result = ProcessMgr.ParamResult.Done;
                        int iParam = (int)param;
                        // A priority or format change clears traces only while tracing is on; the
                        // new value is stored either way.
                        if (iParam != _dispPriority)
                        {
                            // Only pay attention to the changes if in the trace process
                            if (_traceList.TraceEnabled())
                            {
                                ClearTraces();
                                ParamsChanged(true, true);
                            }
                        }
                        _dispPriority = iParam;
                        break;
                    case RecordParams.DefaultDispFormat:
                        result = ProcessMgr.ParamResult.Done;
                        iParam = (int)param;
                        if (iParam != _dispFormat)
                        {
                            // Only pay attention to the changes if in the trace process
                            if (_traceList.TraceEnabled())
                            {
                                ClearTraces();
                                ParamsChanged(true, true);
                            }
                        }
                        _dispFormat = iParam;
                        break;
                    case RecordParams.TraceDrawCallback:
                        // TraceDrawCallbackWeak simply removes the callback.
                        _traceDrawCallBack = (Action<int>)param;
                        break;
                    case RecordParams.TraceDrawCallbackWeak:
                        _traceDrawCallBack = null;
                        break;
                    case RecordParams.DopTraceInterpolateMethod:
                        _traceList.DopAutoTrace.PWVCalcMethod = (int)param;
                        break;
                    case RecordParams.DopTraceMethod:
                        _traceList.SetTraceMethod((int)param);
                        result = ParamsChanged(true, true);
                        break;
                    case RecordParams.DopTraceEnableMAFilter:
                        _traceList.EnableTraceMAFilter((bool)param);
                        result = ParamsChanged(true, true);
                        break;
                    default:
                        result = ProcessMgr.ParamResult.NotSupported;
                        break;
                }
                return result;
            }
        }

        protected override void SetRenderRegion()
        {

        }

        /// <summary>
        /// Saves the trace settings after the base state and raises DopTraceAppChanged on the
        /// render cache.
        /// </summary>
        protected override void SetStateToDataMgr()
        {
            base.SetStateToDataMgr();
            _traceList.SaveStateToDataManager(_renderCache);
            _renderCache.Raise(UpdateIdEnum.DopTraceAppChanged);
        }

        /// <summary>
        /// ProcData is usable when none of its positions, baseline, vector count or width is
        /// negative.
        /// </summary>
        bool ValidProcData()
        {
            if (_procData.StartPos < 0)
            {
                return false;
            }
            else if (_procData.EndPos < 0)
            {
                return false;
            }
            else if (_procData.Baseline < 0)
            {
                return false;
            }
            else if (_procData.Vectors < 0)
            {
                return false;
            }
            else if (_procData.DrawWidth < 0)
            {
                return false;
            }
            return true;
        }
    }
}
