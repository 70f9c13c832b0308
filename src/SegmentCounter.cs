/*
 * Walks a DataManager time range as a chain of pieces, each one a data span followed by an
 * optional gap, using the RntTimeInterval parameter of the visualizer's time master. Each counter
 * holds one piece: data runs from _dataMgrStart to _dataMgrMid and the gap from _dataMgrMid to
 * _dataMgrEnd. Next builds the counter for the rest of the range until Done reports true.
 */
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
	public class SegmentCounter
	{
		//
		// Data variables
		//

		public double _dataMgrStart;
		public double _dataMgrMid;
		public double _dataMgrEnd;

		// Data Interval
		public TimeInterval _dataMgrInterval;

		public bool _done;

		public TimeMotionVisualizer _visualizer;

		// SegmentCounter
		// All time values are in the time domain of DataManager.
		public SegmentCounter(TimeMotionVisualizer baseV, double firstTime, double lastTime)
		{
			_visualizer = baseV;
			_done = false;
			// A range that ends at TimeStamp.LastTime, or an inverted range, yields no pieces at
			// all.
			if (lastTime == (double)TimeStamp.LastTime)
			{
				_done = true;
				return;
			}

			if (firstTime > lastTime)
			{
				_done = true;
				return;
			}

			_dataMgrInterval = new TimeInterval(firstTime, lastTime);
			_dataMgrStart = firstTime;

			TimeInterval timeInterval;

			// All time intervals are computed in the DataManager time
			// When TryGetParameter failed, rntTimeInterval are computed on one DM interval one by one.
			if (_visualizer._timeMaster.TryGetParameter(RecordParams.RntTimeInterval, out timeInterval, new TimeStamp(_dataMgrStart)) == false)
			{
				// With no interval, the rest of the range is a single data span with no gap, and
				// Next then finishes because _dataMgrEnd equals the range end.
				_dataMgrEnd = _dataMgrMid = lastTime;
				return;
			}

			var intTime = timeInterval;

			// The interval found at _dataMgrStart is taken as a gap from its Start to its End,
			// clamped into the range; for range 0–10 and interval 4–6 this gives data 0–4 and gap
			// 4–6, and Next continues from 6.
			_dataMgrMid = (double)intTime.Start;
			_dataMgrEnd = (double)intTime.End;

			// A gap that starts after the range end means the whole range is data: range 0–10 with
			// interval 12–14 gives data 0–10 and no gap.
			if (_dataMgrMid > (double)_dataMgrInterval.End)
			{
				_dataMgrEnd = _dataMgrMid = (double)_dataMgrInterval.End;
				return;
			}

			if (_dataMgrEnd > (double)_dataMgrInterval.End)
			{
				_dataMgrEnd = (double)_dataMgrInterval.End;
			}
			if (_dataMgrMid < (double)_dataMgrInterval.Start)
			{
				_dataMgrMid = (double)_dataMgrInterval.Start;
			}
		}

		public double DataEndTime()
		{
			return _dataMgrMid;
		}

		public double DataStartTime()
		{
			return _dataMgrStart;
		}

		public double DiscEndTime()
		{
			return _dataMgrEnd;
		}

		public double DiscStartTime()
		{
			return _dataMgrMid;
		}

		public bool Done()
		{
			return _done;
		}

		/// <summary>
		/// Once the gap reaches the range end, this counter is marked done instead of a new one
		/// being returned, so a loop can keep calling Next and checking Done.
		/// </summary>
		public SegmentCounter Next()
		{
			if (_done)
				return this;

			if (_dataMgrEnd == (double)_dataMgrInterval.End)
			{
				_done = true;
				return this;
			}

			return new SegmentCounter(_visualizer, _dataMgrEnd, (double)_dataMgrInterval.End);
		}

	}
}
