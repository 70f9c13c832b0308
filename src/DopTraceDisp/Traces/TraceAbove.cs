/*
 * Provides the three Doppler trace variants, named Above, Below and Both, which differ in which
 * side of the baseline they measure. Each reads the polyline of the trace named "Max" and passes
 * it to the matching _traceDector method, along with the start and end range and a reference
 * level. Envelope estimation goes to the Above, Below or Both envelope method of the detector.
 * TraceBoth measures both sides and keeps the larger excursion. For its minimum, TraceBoth uses
 * the peak-systole height as the reference instead of the baseline.
 */
using System;
using Alsaren.DataManager.Data;

namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.Traces
{
    internal class TraceAbove : Trace
    {
        public TraceAbove(ProcData procData, DopTraceDispImpl visualizer) : base("Above", procData, visualizer)
        {
        }

        public override int CalcMaxVelocity(bool invert, int start, int end, int baseline, out int accindex)
        {
            // accindex is zeroed here and then filled by the detector through ref.
            accindex = 0;
            var traceMax = GetTrace("Max");
            var buf = traceMax.GetPolyLine();
            return _traceDector.CalcMaxAbove(start, end, buf, baseline, ref accindex);
        }

        public override int CalcMinVelocity(bool invert, int start, int end, int baseline, out int accindex)
        {
            // Same Max polyline and range as CalcMaxVelocity, but using the detector's minimum
            // search above the baseline.
            accindex = 0;
            var traceMax = GetTrace("Max");
            var buf = traceMax.GetPolyLine();
            return _traceDector.CalcMinAbove(start, end, buf, baseline, ref accindex);
        }

        public override double EstimateMax(int baseline, int dbaseline, double noise, int samples, bool invert,
            IntPtr vecPointer, out int vmean, double vSpan)
        {
            return _traceDector.AboveEnvelope(baseline, dbaseline, noise, samples, invert,  vecPointer, out vmean, vSpan);
        }
    }

    internal class TraceBelow : Trace
    {
        public TraceBelow(ProcData procData, DopTraceDispImpl visualizer) : base("Below", procData, visualizer)
        {
        }

        public override int CalcMaxVelocity(bool invert, int start, int end, int baseline, out int accindex)
        {
            accindex = 0;
            var traceMax = GetTrace("Max");
            var buf = traceMax.GetPolyLine();
            return _traceDector.CalcMaxBelow(start, end, buf, baseline, ref accindex);
        }

        public override int CalcMinVelocity(bool invert, int start, int end, int baseline, out int accindex)
        {
            // Same Max polyline and range as CalcMaxVelocity, but using the detector's minimum
            // search below the baseline.
            accindex = 0;
            var traceMax = GetTrace("Max");
            var buf = traceMax.GetPolyLine();
            return _traceDector.CalcMinBelow(start, end, buf, baseline, ref accindex);
        }

        public override double EstimateMax(int baseline, int dbaseline, double noise, int samples, bool invert,
            IntPtr vecPointer, out int vmean, double vSpan)
        {
            return _traceDector.BelowEnvelope(baseline, dbaseline, noise, samples, invert,  vecPointer, out vmean, vSpan);
        }
    }

    internal class TraceBoth : Trace
    {
        public TraceBoth(ProcData procData, DopTraceDispImpl visualizer) : base("Both", procData, visualizer)
        {
        }

        public override int CalcMaxVelocity(bool invert, int start, int end, int baseline, out int accindex)
        {
            var indexAbove = 0;
            var indexBelow = 0;

            int maxRes;
            var traceMax = GetTrace("Max");
            var buf = traceMax.GetPolyLine();
            var maxAbove = _traceDector.CalcMaxAbove(start, end, buf, baseline, ref indexAbove);
            var maxBelow = _traceDector.CalcMaxBelow(start, end, buf, baseline, ref indexBelow);

            // The side further from the baseline wins. Example: baseline 100, above maximum 40,
            // below maximum 130 gives 60 > 30, so the above value and index are returned. A tie
            // returns the below result.
            if (baseline - maxAbove > maxBelow - baseline)
            {
                maxRes = maxAbove;
                accindex = indexAbove;
            }
            else
            {
                maxRes = maxBelow;
                accindex = indexBelow;
            }

            return maxRes;
        }

        /// <summary>
        /// The reference is the Y of the peak-systole point rather than the baseline. A Y smaller
        /// than baseline searches with CalcMaxBelow from that height; otherwise CalcMaxAbove is
        /// used. GetPeakSystole must set value to an IVector3D, or the cast or the Y read throws.
        /// </summary>
        public override int CalcMinVelocity(bool invert, int start, int end, int baseline, out int accindex)
        {
            accindex = 0;

            object value = null;
            GetPeakSystole(ref value);

            var peakSystole = (IVector3D) value;

            var peakSystoleHeight = peakSystole.Y;

            var traceMax = GetTrace("Max");
            var buf = traceMax.GetPolyLine();
            return peakSystoleHeight < baseline
                ? _traceDector.CalcMaxBelow(start, end, buf, peakSystoleHeight, ref accindex)
                : _traceDector.CalcMaxAbove(start, end, buf, peakSystoleHeight, ref accindex);
        }

        public override double EstimateMax(int baseline, int dbaseline, double noise, int samples, bool invert,
            IntPtr vecPointer, out int vmean, double vSpan)
        {
            return _traceDector.BothEnvelope(baseline, dbaseline, noise, samples, invert,  vecPointer, out vmean, vSpan);
        }
    }
}
