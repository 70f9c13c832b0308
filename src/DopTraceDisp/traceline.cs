using System;
using System.Collections.Generic;

using Infrastructure = Alsaren.Infrastructure;
using ProcessUnits = Alsaren.ProcessUnits;
using Trace = Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.Traces.Trace;

using Alsaren.Core.PropertyBagService;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.ImageMapLib;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.Traces;

using System.Linq;
using VideoStatusInspectorCS;
using ProcessMgr;

namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp
{

    //###########################################################################
    //
    // TraceType
    //
    //
    // This class represents a sequence of points on an axis. Each axis is really
    // just one additional array.  Note that this class assumes that all IVector3D
    // points have the same Z value and only varies X and Y per point. In this
    // manner, the trace is always on a plane, which is fine since the endpoints of
    // the trace must be lined up with a column of pixels on that plane.
    //
    //###########################################################################
    //


    /// <summary>
    /// TraceType object.
    /// </summary>
    internal class TraceType
    {
        internal Boolean Inited { get; set; }                              // Indicates whether the initial shape
        private ProcessUnitParam<bool> _visible;           // Is the object visible?
        public IVector3D[] _polyLine = new IVector3D[0];
        private int _1stLastRawData;                  // Last Raw Data of Real-time image
        private int _2ndLastRawData;                  // 2nd Last Raw Data of Real-time image
        private int _new1stLastRawData;               // Last Raw Data of Real-time image
        private int _new2ndLastRawData;               // 2nd Last Raw Data of Real-time image

        public TraceType()
        {
            _visible.Init(false);
            _1stLastRawData = 0;
            _2ndLastRawData = 0;
            _new1stLastRawData = 0;
            _new2ndLastRawData = 0;
            Inited = false;
        }

        // Calculate 1D Median Filter for Real-time contour-line
        private void CalcMedianLive(int start, int end)
        {
            int[] v = new int[3], result;
            if (_polyLine.Length == 0) return;
            if (start < 0) start = 0;
            if (end > _polyLine.Length - 1) end = _polyLine.Length - 1;
            if (end - start < 1) return;      // at least we need 2 points (end > start)

            result = new int[end - start + 1];

            // Raw Y values are captured before any point is overwritten; they seed the next call.
            // When end - 1 equals start, the second-last raw value is the previous call's last
            // one.
            _new1stLastRawData = _polyLine[end - 1].Y;
            if ((end - 1) == start) _new2ndLastRawData = _1stLastRawData;
            else _new2ndLastRawData = _polyLine[end - 2].Y;

            // The first output uses the two raw Y values saved from the previous live call, so the
            // filter continues across call boundaries without a gap at start.
            v[0] = _2ndLastRawData;
            v[1] = _1stLastRawData;
            v[2] = _polyLine[start].Y;
            result[0] = Sort(v);

            v[0] = _1stLastRawData;
            v[1] = _polyLine[start].Y;
            v[2] = _polyLine[start + 1].Y;
            result[1] = Sort(v);

            int total = 2;
            for (int k = (start + 1); k < end; k++)
            {
                v[0] = _polyLine[k - 1].Y;
                v[1] = _polyLine[k].Y;
                v[2] = _polyLine[k + 1].Y;
                result[total++] = Sort(v);
            }

            // The saved raw values are replaced only after this call's medians have read the old
            // ones.
            _1stLastRawData = _new1stLastRawData;
            _2ndLastRawData = _new2ndLastRawData;

            // result[0] is the median centred on the point before start; with start at 0 that
            // point is the array's last entry, as the live trace wraps around.
            if (start > 0)
                _polyLine[start - 1].Set(_polyLine[start - 1].X, result[0]);
            else 
                _polyLine[_polyLine.Length - 1].Set(_polyLine[_polyLine.Length - 1].X, result[0]);

            // Results are written only after all medians are computed, so each median reads
            // unfiltered neighbours. The point at end is not written here; its median needs end +
            // 1, which comes with the next call.
            for (int i = 0; i < total - 1; i++)
                _polyLine[start + i].Set(_polyLine[start + i].X, result[i + 1]);
        }

        public void DoTransaction()
        {
            _visible.DoTransaction();
        }

        public IVector3D[] GetPolyLine() { return _polyLine; }

        public Boolean GetVisible()
        {
            return _visible.Current;
        }

        public void InitPolyLine(Int32 x, Int32 y)
        {
            // Re-initialisation is blocked once done; it lays points one pixel apart in X from x
            // at height y, and does nothing to a zero-length line.
            if (Inited) return;                  // prevent re-init
            for (int i = 0; i < _polyLine.Length; i++)
            {
                _polyLine[i] = new IVector3D(x + i, y);
            }
            Inited = true;
        }

        // Filter Live data
        public void LiveTraceFilter(int start, int end, bool wrapAround, int filterOrder)
        {
            if (_polyLine.Length == 0) return;
            // On wrap-around the filters run to the array's last index, ignoring end, so the tail
            // is finished before drawing restarts at the left.
            int loopEnd = wrapAround ? (_polyLine.Length - 1) : end;
            CalcMedianLive(start, loopEnd);
            MAFilterLive(start, loopEnd, filterOrder);
        }
        // Filter Replay data
        public void ReplayTraceFilter(int start, int end, int filterOrder)
        {
            if (_polyLine.Length == 0) return;
            MedianFilter(start, end);
            MAFilter(start, end, filterOrder);
        }

        // Filter Live data
        public void LiveMedianFilter(int start, int end, bool wrapAround)
        {
            if (_polyLine.Length == 0) return;
            if (wrapAround)
            {
                CalcMedianLive(start, _polyLine.Length - 1);
            }
            else
                CalcMedianLive(start, end);
        }
        // Median filter for Replay contour-line
        public void MedianFilter(int start, int end)
        {
            int[] v = new int[3];
            // Start and end are clamped so every k has neighbours k - 1 and k + 1; with fewer than
            // 3 points nothing is filtered.
            if (start < 1) start = 1;              // for median filter order 3, (k-1, k, k+1)
            if (end > _polyLine.Length - 2) end = _polyLine.Length - 2; // for median filter order 3, (k-1, k, k+1)
            if (start > end) return;

            int[] result = new int[end - start + 1];

            int total = 0;
            for (int i = start; i <= end; i++, total++)
            {
                v[0] = _polyLine[i - 1].Y;
                v[1] = _polyLine[i].Y;
                v[2] = _polyLine[i + 1].Y;

                result[total] = Sort(v);
            }

            //
            // write as a batch to minimize the effect of filtering on subsequent iterations.
            //
            for (int i = 0; i < total; i++)
                _polyLine[start + i].Set(_polyLine[start + i].X, result[i]);
        }

        // Moving average for Real-time contour-line.
        // Calculate the average from -filterOrder to +filterOrder index so it does need to wait for
        // filterOrder frames later to get the averaged data.
        // If calculation region is too large, use basic technique.
        public void MAFilterLive(int start, int end, int filterOrder)
        {
            if (_polyLine.Length == 0) return;
            if (start < 0) start = 0;
            if (end > _polyLine.Length - 1) end = _polyLine.Length - 1;
            if (end - start < 1) return;
            // A region larger than a quarter of the array goes to the basic filter. For example,
            // with 800 points any region over 200 points uses MAFilter.
            if (end - start + 1 > _polyLine.Length / 4)
            {     // Calculation region is too large; Use basic technique
                MAFilter(start, end, filterOrder);
                return;
            }
            int halfOrder = filterOrder;
            int totalOrder = 2 * halfOrder + 1;

            // The window reaches back 2 * halfOrder points from start; without that margin no
            // averaging is done. For example, filterOrder 2 needs start of at least 4.
            if (start - halfOrder - halfOrder >= 0)          // Only if start index has margin
            {
                int acc = 0;
                // The window holds totalOrder points ending at start, and its average goes to
                // start - halfOrder, so live output trails the newest point by halfOrder.
                for (int i = 0; i < totalOrder; i++)
                    acc += _polyLine[start - i].Y;                // Accumulate Y from (start - totalOrder + 1) to start
                _polyLine[start - halfOrder].Y = acc / totalOrder;// Average of the accumulated value is put into the result

                for (int i = (start + 1); i <= end; i++)            // Calculate moving average for each Y value
                {
                    // Each step drops the oldest point and adds the newest. Earlier outputs have
                    // already overwritten Y values at lower indices, so later sums can include
                    // smoothed values.
                    acc = acc - _polyLine[i - totalOrder].Y + _polyLine[i].Y;    // first point is discarded and last point is added
                    _polyLine[i - halfOrder].Y = acc / totalOrder;
                }
            }
        }


        // basic moving average for the center of the array.
        public void MAFilter(int start, int end, int filterOrder)
        {
            // A filter order of 0 means no smoothing, which getFilterOrder returns when filtering
            // is off or the sweep is fast.
            if (filterOrder == 0) return;

            int halfOrder = filterOrder;
            int totalOrder = 2 * halfOrder + 1;

            // The caller must supply at least 2 * filterOrder + 1 points from start; there is no
            // bounds clamp here.
            int[] raw = new int[_polyLine.Length];
            for (int i = 0; i < raw.Length; i++)
                raw[i] = _polyLine[i].Y;
            int sum = 0;
            for (int i = start; i < (start + totalOrder); i++)
                sum += _polyLine[i].Y;
            _polyLine[start + halfOrder].Y = sum / totalOrder;

            // The loop stops before end - halfOrder, so the last halfOrder points of the region,
            // and the first halfOrder, keep their values.
            for (int i = start + halfOrder + 1; i < end - halfOrder; i++)
            {
                sum = sum - raw[i - halfOrder - 1] + _polyLine[i + halfOrder].Y;
                _polyLine[i].Y = sum / totalOrder;
            }

        } //MAFilter


        public void SetVisible(Boolean visible)
        {
            _visible.New = visible;
        }

        //
        // The process of shifting requires a shift on the X values of each point.
        // Return true if something was actually shifted.
        //
        public Boolean ShiftPolyLines(Int32 shift, ref Int32 start, ref Int32 end)
        {
            int size = _polyLine.Length;
            // A zero shift counts as success, so callers treat it like a shift that was done.
            if (shift == 0) return true;  // no work to do, no problem
            if (shift > 0)
            {
                // A positive shift moves points right: points whose X lies within shift of the
                // last X are dropped, the rest are copied to the end, and X is renumbered to the
                // index.
                int x = _polyLine[size - 1].X - shift;
                int i = size - 1;
                while (i >= 0 && _polyLine[i].X > x) i--;
                // Returns false when every point lies past the cut, leaving the line unchanged.
                if (i < 0) return false;
                int j = size - 1;
                while (i >= 0)
                {
                    _polyLine[j].Set(j, _polyLine[i].Y);
                    i--;
                    j--;
                }
                // Vacated slots on the left are zeroed with X set to their index.
                while (j >= 0)
                {
                    _polyLine[j].Set(j, 0);
                    j--;
                }
            }
            else
            {
                // A negative shift moves points left; points with X below the first X minus shift
                // are dropped.
                int x = _polyLine[0].X - shift;
                int i = 0;
                while (i < size && _polyLine[i].X < x)
                {
                    i++;
                }
                if (i >= size) return false;
                int j = 0;
                while (i < size)
                {
                    _polyLine[j].Set(j, _polyLine[i].Y);
                    i++;
                    j++;
                }
                while (j < size)
                {
                    _polyLine[j].Set(j, 0);
                    j++;
                }
            }
            return true;
        }

        //
        // Sort 3 elements to return a median. If the center entry lies between the
        // left and the right entries, the center entry is the median; otherwise, if
        // the right entry lies between the left and the center entries, the right
        // entry is the median; otherwise, return the left entry.
        //
        private static int Sort(int[] v)         // Array of 3 int values
        {
            int result = v[0];
            int v1 = v[1];
            int v2 = v[2];

            // A product of zero or more means v1 is between the other two, ties included. The
            // product can overflow for very large Y values.
            if (((result - v1) * (v1 - v2)) >= 0)          // "v1" lies between "result" and "v2", so it is the median
                result = v[1];
            else
                if (((result - v2) * (v2 - v1)) >= 0)      // "v2" lies between "result" and "v1", so it is the median
                result = v[2];
            else
                result = v[0];                        // "result" is median

            return result;
        }
    }


    //###########################################################################
    //
    // TracePoint
    //
    // This class keeps track of which Trace polygon points are used for editing
    // a Trace. Theoretically, only 5 values are needed.
    //
    //###########################################################################
    //

    internal class TracePoint
    {
        /// <summary>
        /// Five edit slots; indices must be 0 to 4. Clear marks each slot unset with point and time
        /// set to -1.
        /// </summary>
        private readonly IVector3D[] _point = new IVector3D[5];
        private readonly double[] _time = new double[5];
        private readonly bool[] _set = new bool[5];

        public TracePoint()
        {
            Clear();
        }

        public void Clear()
        {
            for (int i = 0; i < 5; i++)
            {
                _point[i].Set(-1, -1);
                _time[i] = -1;
                _set[i] = false;
            }
        }

        /// <summary>
        /// Only edit flags are cleared; stored points and times stay for reuse.
        /// </summary>
        public void ClearEdit()
        {
            for (int i = 0; i < 5; i++)
            {
                 _set[i] = false;
            }
        }

        public IVector3D GetPoint(int index)
        {
            return _point[index];
        }

        public double GetTime(int index)
        {
            return _time[index];
        }

        public Boolean IsEdit(int index)
        {
            return _set[index];
        }

        public void SetEdit(int index)
        {
            _set[index] = true;
        }

        public void SetPoint(IVector3D p, int index)
        {
            _point[index] = p;
        }

        public void SetPoint(int x, int y, int index)
        {
            _point[index].Set(x, y);
        }

        public void SetTime(double time, int index)
        {
            _time[index] = time;
        }
    }




    //###########################################################################
    //
    // TraceList
    //
    // This class keeps track of all the Traces loaded
    // and which Trace is the currently selected one.
    //
    //###########################################################################
    //
    internal class TraceList : IDisposable
    {
        /// <summary>
        /// SetAverageCycle clamps the averaging count to 1 through this value.
        /// </summary>
        internal const Int32 MaxMean = 5;    // Related to hardware - don't touch

        private readonly ProcData _procData;
        private readonly DopTraceDispImpl _visualizer;
        private Trace _currentTrace;
        private ProcessUnitParam<bool> _enabled;       // True if in trace modification mode
        private int _averagecycle;       // Mean frames
        private bool _dopTraceMAFilterEnbaled;

        internal double Sensitivity { get; private set; }
        private const double SensitivityInitial = -20;
        private const double SensitivityStep = -1.5;

        private Int32 _cycleIndex;
        public List<Trace> _allTraces;      // A all traces of a given patient in easy to dish up array structure

        public AutoTrace DopAutoTrace { get; private set; }

        public TraceList(ProcData procData, DopTraceDispImpl visualizer)
        {
            DopAutoTrace = new AutoTrace();
            _procData = procData;
            _visualizer = visualizer;
            _currentTrace = null;
            _enabled.New = false;
            _averagecycle = 1;
            Sensitivity = 0;
            _cycleIndex = 0;
            _allTraces = new List<Trace>();
            _dopTraceMAFilterEnbaled = true;
        }

        public void Dispose()
        {
            _currentTrace = null;
            DeleteAll();
        }

        public void DeleteAll()
        {
            _currentTrace = null;
            _allTraces.Clear();
        }

        public void SetCycleIndex(int cycle)
        {
            _cycleIndex = cycle;
        }

        public int GetCycleIndex()
        {
            return _cycleIndex;
        }

        public Boolean TraceEnabled()       // true if in trace modification mode
        {
            return _enabled.Current;
        }

        public Int32 GetAverageCycle() { return _averagecycle; }

        public void DoTransaction()
        {
            for (int i = 0; i < _allTraces.Count; ++i)    // call DotTransaction for all traces
                _allTraces[i].DoTransaction();

            _enabled.DoTransaction();
        }

        // Create traces - set up a list of all traces to a freak in/out computing.
        public void CreateTraces()
        {
            // CreateTrace returns null when "Above" already exists, so the current trace is only
            // set on first creation.
            if (CreateTrace("Above") != null)      // for foolproof in case Above doesn't exist - create it if necessary
                SetCurrent("Above");                    // And make it current - which means freak in/out computing is valid

            CreateTrace("Below");
            CreateTrace("Both");
        }

        private Trace CreateTrace(String trace)
        {
            // Names are unique; a repeated create returns null and adds nothing.
            if (GetTrace(trace) != null) return null;

            Trace result = Trace.Factory(trace, _procData, _visualizer);

            if (result != null)
            {
                _allTraces.Add(result);               // success once
            }
            return result;
        }

        public Trace GetCurrent() { return _currentTrace; }

        // One of traces (such as Max, Mean) is visible?
        public Boolean AnyTraceVisible(string type)
        {
            for (int i = 0; i < _allTraces.Count; i++)
            {
                TraceType tt = _allTraces[i].GetTrace(type);
                if (tt != null && tt.GetVisible()) return true;
            }
            return false;
        }

        public Trace GetTrace(String trace)
        {
            for (int i = 0; i < _allTraces.Count; i++)
                if (_allTraces[i].GetTraceType() == trace)
                    return _allTraces[i];

            return null; // not found
        }

        public void SetCurrent(String trace)
        {
            Trace found = GetTrace(trace);
            if (found != null)
            {
                _currentTrace = found;
            }
            else
            {
                Logger.WriteLineError("TraceList.SetCurrent, Can't change current trace to {0}.", trace);
            }
        }

        /// <summary>
        /// Read State from DataManager
        /// </summary>
        /// <param name="dmObj">Acquisition DmObject</param>
        public void ReadStateFromDataManager(DataModelBase dmObj)
        {
            double sensitivy;
            // Sensitivity keeps its current value when the acquisition has no stored parameter.
            if (dmObj.TryGetParameter(
                ParamCategoryEnum.Both,
                RecordParams.TraceSensitivity,
                 out sensitivy))
            {
                Sensitivity = sensitivy;
            }

        }

        /// <summary>
        /// Save Current state to DataManager
        /// </summary>
        /// <param name="dmObj">Acquisition DmObject</param>
        public void SaveStateToDataManager(DataModelBase dmObj)
        {
            dmObj.SetParameter(
             ParamCategoryEnum.Both,
             RecordParams.TraceSensitivity,
             Sensitivity);
        }


        public void ResetAllTraces()
        {
            for (int i = 0; i < _allTraces.Count; i++)
                _allTraces[i].Reset();

            // This assumes a current trace has been set; before CreateTraces it is null.
            _currentTrace.Reset();
        }

        private void InitTraces(Int32 average)
        {
            for (int i = 0; i < _allTraces.Count; i++)
                _allTraces[i].InitTrace(average);
        }

        public void SetVisible(Boolean visible)
        {
            for (int i = 0; i < _allTraces.Count; i++)
                _allTraces[i].SetVisible(visible);
        }

        public void SetTraceMethod(int flg) { 
            for (int i = 0; i < _allTraces.Count; i++) 
                _allTraces[i].SetTraceType(flg); 
        }
        
        public void EnableTraceMAFilter(Boolean flg) { _dopTraceMAFilterEnbaled = flg; }

        // Process frame data - add values to feet of traces
        public void ProcessLiveFrames(Trace trace, Boolean wrapAround)
        {
            if (trace == null) return;

            // Sensitivity is truncated toward zero to an int; for example -21.5 becomes -21.
            trace.EstimateLiveEnvelope((int)Sensitivity, 0);

            // The same filter order applies to the Max and Mean lines, and each line is filtered
            // only if that trace has it.
            int filterOrder = getFilterOrder();
            TraceType traceLine = trace.GetTrace("Max");
            if (traceLine != null)
                traceLine.LiveTraceFilter(_procData.StartPos, _procData.EndPos, wrapAround, filterOrder);

            traceLine = trace.GetTrace("Mean");
            if (traceLine != null)
                traceLine.LiveTraceFilter(_procData.StartPos, _procData.EndPos, wrapAround, filterOrder);
        }

        // Process frame data - add values to feet of traces
        public void ProcessReplayFrames(Trace trace)
        {
            // Unlike the live path, replay rejects a null trace with an exception.
            if (trace == null) throw new ArgumentNullException("trace");

            trace.EstimateReplayEnvelope((int)Sensitivity, 0);
            int filterOrder = getFilterOrder();
            TraceType traceLine = trace.GetTrace("Max");
            if (traceLine != null)
                traceLine.ReplayTraceFilter(0, _procData.DrawWidth - 1, filterOrder);

            traceLine = trace.GetTrace("Mean");
            if (traceLine != null)
                traceLine.ReplayTraceFilter(0, _procData.DrawWidth - 1, filterOrder);
        }

        // Process frame data - add values to feet of traces
        public void ProcessReplayFramesPWV(Trace trace)
        {
            if (trace == null) throw new ArgumentNullException("trace");

            trace.EstimateReplayEnvelopeAll((int)Sensitivity, 0);
            int filterOrder = getFilterOrder();
            TraceType traceLine = trace.GetTrace("Max");
            if (traceLine != null)
                traceLine.ReplayTraceFilter(0, _procData.DrawWidth - 1, filterOrder);

            traceLine = trace.GetTrace("Mean");
            if (traceLine != null)
                traceLine.ReplayTraceFilter(0, _procData.DrawWidth - 1, filterOrder);
        }

        public void Enable(Boolean enable)
        {
            _enabled.New = enable;
            ResetAllTraces();
        }

        /// <summary>
        /// Out-of-range values are clamped: 0 becomes 1 and 9 becomes MaxMean, and every trace is
        /// then re-initialised.
        /// </summary>
        public void SetAverageCycle(Int32 averagecycle)
        {
            if (averagecycle < 1) _averagecycle = 1;
            else if (averagecycle > MaxMean) _averagecycle = MaxMean;
            else _averagecycle = averagecycle;

            InitTraces(_averagecycle);
        }

        public void SetSensitivity(double sens)
        {
            // Sensitivity changes relatively; each step of +1 lowers it by 1.5.
            Sensitivity += sens * SensitivityStep;
        }

        public void SetSensitivityAbs(double sens)
        {
            // Absolute setting maps step count to value: sens 2 gives -20 + 2 * -1.5 = -23.
            Sensitivity = SensitivityInitial + sens * SensitivityStep;
        }

        public double GetSensitivityAbs()
        {
            // This is the inverse of SetSensitivityAbs: -23 gives (-23 + 20) / -1.5 = 2.
            return ((Sensitivity - SensitivityInitial) / SensitivityStep);
        }

        public void ClearNoiseCache()
        {

        }

        private int getFilterOrder()
        {
            if (!_dopTraceMAFilterEnbaled)     // if DopTraceMAFilter disabled, set filterOrder to 0.
            {
                return 0;
            }
            else
            {
                int _filterOrder = 0;
                // High Frame rate : filterOrder 0.
                object data = null;
                if (_visualizer.GetParamHorizontalSweep(out data) == ParamResult.Ok)
                {
                    // The sweep value is unboxed as double, so any other boxed type throws an
                    // InvalidCastException.
                    double hsVal = (double)data;
                    // Slower sweeps get stronger smoothing: below 1.1 gives order 3, below 3.1
                    // gives 2, below 8.1 gives 1, and 8.1 or above gives 0. A failed parameter
                    // read also gives 0.
                    if (hsVal < 1.1)		// sweep0 or sweeep1
                        _filterOrder = 3;
                    else if (hsVal < 3.1)	// sweep2 or sweep3
                        _filterOrder = 2;
                    else if (hsVal < 8.1)
                        _filterOrder = 1;
                }

                return _filterOrder;
            }
        }
    }

}
