/*
 * Draws a scrolling time-motion display into a back buffer, working in DataManager time, with a
 * pixel calculator that converts between time and pixel columns and tracks the sweep, the
 * left-edge time and the sweep position. Draw takes the rendered intersection interval and either
 * advances the live sweep or recomputes a replay window. It then hands the time range to
 * DrawSegmentsAndDiscontinuities, which splits it with SegmentCounter into data spans, drawn by a
 * derived class's DrawSegment, and gaps, drawn as erase bars. Parameter setters only stage new
 * values; CopyBaseParams applies sweep and cine changes, and most changes request a full redraw.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.DataManager.Interfaces;
using Alsaren.DataManager.ImageBuffer;
using TimeMotionPixelCalculater = Alsaren.ProcessUnits.DisplayLib.TimeMotionPixelCalculator.TimeMotionPixelCalculater;
using TimeMotion = Alsaren.ProcessUnits.DisplayLib.TimeMotionPixelCalculator;
using Alsaren.DataManager.Activity;
using RunResult = ProcessMgr.RunResult;
using ParamResult = ProcessMgr.ParamResult;
using CopyParamResult = ProcessMgr.CopyParamResult;

namespace Alsaren.ProcessUnits.DisplayLib
{
	public abstract class TimeMotionVisualizer : Visualizer, ITimeMotionVisualizer
	{
		private const uint ColorBlack = 0xFF000000u;
		private const uint ColorRed = 0xFFFF0000u;
		public const int TISSUE = 0;
		public const int FLOW = 1;

		private static readonly bool _debugDiscontinuity;
		/// <summary>
		/// Source of the RntTimeInterval parameter that SegmentCounter reads; Disable sets it to
		/// null.
		/// </summary>
		protected internal DataModelBase _timeMaster;
		/// <summary>
		/// Base time for live full redraws, passed to InitRedraw; set by SetConnLiveTmBaseTime and
		/// zeroed by Disable and SetConnFlush.
		/// </summary>
		private double _liveBaseTime;

		protected ProcessUnitParam<double> _cineStart;
		protected ProcessUnitParam<double> _cineEnd;
		/// <summary>
		/// Width in pixels of the bar blanked just ahead of the live sweep; ReadResources sets it
		/// to 5, and DrawDiscontinuity borrows it for a single call.
		/// </summary>
		protected int _eraseBarWidth;

		protected readonly TimeMotion.ITimeMotionPixelCalculater TimeMotionPixelCalculater;
		protected TimeMotionVisualizer(ProcessUnitId name, ImagePP imagePp)
			: base(name, imagePp)
		{
			TimeMotionPixelCalculater = new TimeMotionPixelCalculater(BitmapInfo, BitsPerPixel);
		}

		/// <summary>
		/// An ErrorUnchangeable result from the base skips all local updates. A pending sweep is
		/// applied and forces a full redraw, and cine start and end are committed together when
		/// either one changed.
		/// </summary>
		protected override CopyParamResult CopyBaseParams(bool checkParams)
		{
			var ret = base.CopyBaseParams(checkParams);
			if (ret == CopyParamResult.ErrorUnchangeable) return ret;

			if (TimeMotionPixelCalculater.IsHorizontalSweepChanged)
			{
				TimeMotionPixelCalculater.ApplyNewHorizontalSweep();
				ChangedParams(GraphTransformer.Uninit, RedrawAll.Yes);
				ret |= CopyParamResult.RedrawAll;
			}

			if (_cineStart.Changed() || _cineEnd.Changed())
			{
				_cineStart.DoTransaction();
				_cineEnd.DoTransaction();
			}

			return ret;
		}

		/// <summary>
		/// Clamps the data range to 0 through TimeStamp.LastTime before passing it, together with
		/// the bitmap flag and the render cache, to the replay range computation.
		/// </summary>
		protected TimeMotion.TimeMotionParam CreateTimeMotionParam(double dmTimeStamp, double dataFirstTime, double dataLastTime)
		{
			return new TimeMotion.TimeMotionParam(_useBitmap, _renderCache
				, Math.Max(dataFirstTime, 0)
				, Math.Min(dataLastTime, (double)TimeStamp.LastTime)
			);
		}

		/// <summary>
		/// Restores the calculator to an absolute scroll at pixel 0 with a sweep of 4.0, and zeroes
		/// cine start and end, before the base Disable runs.
		/// </summary>
		public override void Disable()
		{
			_liveBaseTime = 0;
			TimeMotionPixelCalculater.IsScrollAbsolute = true;
			TimeMotionPixelCalculater.StartPixelPos = 0;
			TimeMotionPixelCalculater.InitHorizontalSweep(4.0);

			_cineStart.Init(0);
			_cineEnd.Init(0);

			// Reset render region, so I will get an invalidate call again after enable later,
			// And this assert is always true.
			//
			if (RenderManager != null)
			{
				RenderManager.ClearRenderRegion(this);
			}

			_timeMaster = null;
			base.Disable();
		}

		/// <summary>
		/// Returns true without drawing when there is no intersection interval, or in live mode
		/// while the timestamp is not past the interval start; otherwise it returns whether every
		/// segment drew.
		/// </summary>
		protected virtual bool Draw(bool live, double dmTimeStamp)
		{
			// GetIntersectionTimeInterval is in the data-mgr time domain.
			//
			if (!GetIntersectionTimeInterval(out var firstTime, out var lastTime)) return true;

			// Keeps the timestamp from going past the last available data time.
			if (dmTimeStamp > lastTime) dmTimeStamp = lastTime;

			var success = true;

			if (_redrawAll.Current)
			{
				BitmapInfo.ClearBitmap();
				if (live) InitLiveFullRedraw(dmTimeStamp);
			}

			if (live)
			{
				if (dmTimeStamp <= firstTime) return true;	// Warning-up

				bool beyondScreenRange;
				var moved = TimeMotionPixelCalculater.ComputeLiveDisplayRange(dmTimeStamp, ViewPortWidth(), out var newPixelPos, out beyondScreenRange);

				if (moved)
				{
					// Time at the column where the previous live draw stopped; the new draw covers
					// the span from there up to the timestamp.
					var startTime = PixelToTime(TimeMotionPixelCalculater.StartPixelPos);
					if (startTime >= dmTimeStamp)
					{
						// With nothing new to draw, Unfrozen returns without drawing, while Rerun
						// resets the left edge to the timestamp so that drawing restarts from it.
						if (_runMode == RunModeEnum.Unfrozen) return true;                                 // No move
						
						if (_runMode == RunModeEnum.Rerun) TimeMotionPixelCalculater.InitTimeAtLeftEdge(dmTimeStamp);
					}

					success = DrawSegmentsAndDiscontinuities(true, startTime, dmTimeStamp);

					// Fill end segment
					if (!KeepCineDisplay())
					{
						// Unless a frozen cine display is kept, a bar is blanked just ahead of the
						// new sweep position.
						DrawEraseBar(newPixelPos, false);
					}
					else if (beyondScreenRange)
					{
						// When the cine is kept and the sweep has passed the screen, the next page
						// starts at the current right-edge time.
						TimeMotionPixelCalculater.InitTimeAtLeftEdge(TimeMotionPixelCalculater.TimeAtRightEdge);
					}

					// END DRAWING
					BitmapInfo.LastFrameTime = new TimeStamp(dmTimeStamp);
					BitmapInfo.UpdateToRender(_redrawAll.Current, RenderManager);

					// Saved after drawing so the next live draw starts from this column.
					TimeMotionPixelCalculater.StartPixelPos = newPixelPos;

					if (_runMode == RunModeEnum.Rerun)
					{
						// Offset of the timestamp from the left edge, clamped to 0 through the
						// sweep: with sweep 4 and left edge 10, timestamp 15 gives 5 and is
						// reported as 4, while timestamp 9 is reported as 0.
						var currentOffset = dmTimeStamp - TimeMotionPixelCalculater.CurrentTimeAtLeftEdge;
						currentOffset = Math.Min(TimeMotionPixelCalculater.CurrentHorizontalSweep, Math.Max(0, currentOffset));

						ModeRecords[0].Raise(UpdateIdEnum.RntReplayOffset, currentOffset);
					}
				}
			}
			else
			{
				var redraw = GetRedraw();
				// Replay recomputes the visible window on every call and may update the redraw
				// flag; when the window moved, the whole bitmap is handed to rendering.
				var moved = TimeMotionPixelCalculater.ComputeReplayDisplayRange(CreateTimeMotionParam(dmTimeStamp, firstTime, lastTime), ref redraw, out var drawStartTime, out var drawEndTime, out var unused);

				if (moved)
				{
					success = DrawSegmentsAndDiscontinuities(false, drawStartTime, drawEndTime);

					BitmapInfo.LastFrameTime = new TimeStamp(dmTimeStamp);
					BitmapInfo.UpdateToRender(true, RenderManager);
				}

				var currentOffset = dmTimeStamp - TimeMotionPixelCalculater.CurrentTimeAtLeftEdge;
				currentOffset = Math.Min(TimeMotionPixelCalculater.CurrentHorizontalSweep, Math.Max(0, currentOffset));

				ModeRecords[0].Raise(UpdateIdEnum.RntReplayOffset, currentOffset);
			}

			_redrawAll.Init(false);
			return success;
		}

		protected virtual ProcessUnitParam<bool> GetRedraw()
		{
			return _redrawAll;
		}

		/// <summary>
		/// Blanks the columns from startPixelPos up to endPixelPos by widening the erase bar for
		/// one call and then restoring it. It returns the requested width, which can be more than
		/// was drawn near the right edge.
		/// </summary>
		protected int DrawDiscontinuity(int startPixelPos, int endPixelPos)
		{
			// A trick for drawing discontinuity
			var old = _eraseBarWidth;
			var width = endPixelPos - startPixelPos;
			_eraseBarWidth = width;

			DrawEraseBar(startPixelPos, true);

			_eraseBarWidth = old;

			return width;
		}

		/// <summary>
		/// Fills columns starting at pixelPos in black, or in red for a discontinuity when
		/// _debugDiscontinuity is set. The width is the smaller of _eraseBarWidth and the columns
		/// left, so viewport 100, pixelPos 97 and bar 5 give 3. Out-of-range positions and an
		/// unusable bitmap return 0, depths other than 32 bits return 0, and with no bitmap the
		/// width is returned without drawing.
		/// </summary>
		private int DrawEraseBar(int pixelPos, bool discontinuity)
		{
			const int IMAGE_BLACK = unchecked((int)ColorBlack);
			const int IMAGE_RED = unchecked((int)ColorRed);

			if (_useBitmap && !BitmapOk()) return 0;
			var viewPortWidth = ViewPortWidth();
			if (pixelPos < 0 || pixelPos >= viewPortWidth) return 0;

			var width = viewPortWidth - pixelPos;
			if (width > _eraseBarWidth) width = _eraseBarWidth;

			if (_useBitmap)
			{
				if (BitsPerPixel == 32)
				{
					// Filling black bar
					var stride = DisplaySetting.GetDisplaySpace(BitsPerPixel, ViewPortWidth());
					var color = IMAGE_BLACK;
					if (_debugDiscontinuity && discontinuity)
					{
						color = IMAGE_RED;
					}

					var start = BitmapInfo.BackBuffer.Start;
					// At 32 bits per pixel each column is 4 bytes, and each row then advances by
					// the stride from DisplaySetting rather than by the viewport width.
					start += (pixelPos * 4);

					// Fill from top to bottom.
					var height = ViewPortHeight();
					for (var pos = 0; pos < height; ++pos)
					{
						for (var p = 0; p < width; ++p)
							Marshal.WriteInt32(start + (p * 4), color);

						start += stride;
					}

					// Marks only the filled rectangle as changed in the back buffer.
					BitmapInfo.SetBackBufferDirtyRect(new IntRect(pixelPos, 0, width, height));
				}
				else
				{
					width = 0;
				}
			}
			return width;
		}

		/// <summary>
		/// Fallback that reports failure, so drawing fails unless a derived class overrides it.
		/// </summary>
		protected virtual RunResult DrawSegment(double startTime, double endTime, SegmentCounter counter, int maxWidth)
		{
			return RunResult.FunctionFailed;
		}

		protected virtual bool DrawSegmentsAndDiscontinuities(bool live, double startTime, double endTime)
		{
			// Loop again to draw segments and discontinuities.
			// INPUT: Time values are all in the data-manager's time domain.
			// 

			var success = true;

			// max sweep width per rendering segment
			//
			var maxWidth = ViewPortWidth();

			//counter, make sure we cover the whole time range queried.
			var current = TimeMotionPixelCalculater.TimeAtRightEdge;

			// current is the time at the right edge; in live mode, a piece that crosses it is
			// split so that drawing wraps around to column 0.
			for (var counter = new SegmentCounter(this, startTime, endTime); !counter.Done(); counter = counter.Next())
			{
				if (counter._dataMgrStart < counter._dataMgrMid)
				{
					// Live partition: the data span is drawn up to the right edge, the calculator
					// wraps to pixel 0, and drawing resumes from that time.
					if (live && counter._dataMgrStart < current && current < counter._dataMgrMid)
					{
						// Partition case
						var res = DrawSegment(counter._dataMgrStart, current, counter, maxWidth);
						success = success && res != RunResult.FunctionFailed;
						TimeMotionPixelCalculater.MoveToRightEdge();
						TimeMotionPixelCalculater.StartPixelPos = 0;
						counter._dataMgrStart = current;
					}

					var result = DrawSegment(counter._dataMgrStart, counter._dataMgrMid, counter, maxWidth);
					success = success && result != RunResult.FunctionFailed;
				}

				// Gaps are drawn only while every segment so far has succeeded and only when this
				// piece has a non-empty gap.
				if (!success || !(counter._dataMgrMid < counter._dataMgrEnd)) continue;

				var start = TimeToPixel(counter._dataMgrMid);
				var end = TimeToPixel(counter._dataMgrEnd);

				// A gap that crosses the right edge is blanked from its start to the viewport end,
				// then again from column 0 to its end pixel once the calculator has wrapped.
				if (live && counter._dataMgrMid < current && current < counter._dataMgrEnd)
				{
					// To DEBUG, show red bar by setting DebugDiscontinuity to true
					DrawDiscontinuity(start, maxWidth);
					TimeMotionPixelCalculater.MoveToRightEdge();
					TimeMotionPixelCalculater.StartPixelPos = 0;
					end = TimeToPixel(counter._dataMgrEnd);
					DrawDiscontinuity(0, end);
				}
				else
				{
					DrawDiscontinuity(start, end);
				}
			}
			return success;
		}

		protected override bool GetConnScrollTimeMotion(out object scrollInfo)
		{
			// Reports the current left-edge time.
			scrollInfo = TimeMotionPixelCalculater.CurrentTimeAtLeftEdge;
			// Let sinkers query and confirm that pull is enabled.
			return true;
		}

		protected virtual bool GetIntersectionTimeInterval(out double start, out double end)
		{
			// Time interval to render
			// All time values were computed in the domain of data-manager
			return _renderRecord.GetTimeInterval("Intersection", out start, out end);
		}

		public ParamResult GetParamHorizontalSweep(out object param)
		{
			param = TimeMotionPixelCalculater.NewHorizontalSweep;
			return ParamResult.Success;
		}

		protected override RunResult GetStateFromDataMgr()
		{
			ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
			return RunResult.Normal;
		}

		protected void InitLiveFullRedraw(double endTime, bool canKeepCine = true)
		{
			TimeMotionPixelCalculater.InitRedraw(endTime, canKeepCine && KeepCineDisplay(), _timeController, _liveBaseTime);
		}

		protected bool KeepCineDisplay()
		{
			// The cine stays on screen only while time-motion is frozen and no new left-edge time
			// is pending.
			return _timeMotionFreeze && !TimeMotionPixelCalculater.IsTimeAtLeftEdgeChanged;
		}

		protected double LastScreenTime(DataModelBase h)
		{
			return (double)ScreenTimeInterval(h).End;
		}

		protected override void OnViewPortChanged()
		{
			base.OnViewPortChanged();

			// Used in sweep (in mm) calculation
			TimeMotionPixelCalculater.ViewPort = _viewPort;
		}

		public double PixelToTime(int pixel)
		{
			return TimeMotionPixelCalculater.PixelToTime(pixel);
		}

		protected void RangeCheck(RecordParams name, double min, double max, ref double val)
		{
			// Clamps val into min through max, so 0.05 with a min of 0.1 becomes 0.1.
			val = Math.Min(max, Math.Max(min, val));
		}

		protected override void ReadResources()
		{
			// Defaults are a 5-pixel erase bar and a sweep of 4, aligned to the left.
			_eraseBarWidth = 5;

			TimeMotionPixelCalculater.NewHorizontalSweep = 4;
			TimeMotionPixelCalculater.AlignTimeMotionLeft = true;
		}

		protected virtual bool ReadSetupFromDataManager()
		{
			return true;
		}

		protected override bool RedrawNeeded()
		{
			// A pending left-edge change forces a redraw in every mode except Unfrozen.
			if (_runMode != RunModeEnum.Unfrozen && TimeMotionPixelCalculater.IsTimeAtLeftEdgeChanged)
				return true;

			return base.RedrawNeeded();
		}

		protected TimeInterval ScreenTimeInterval(DataModelBase h)
		{
			return h.GetTimeInterval(string.Empty);
		}

		protected override void SetConnFlush()
		{
			base.SetConnFlush();
			// A flush clears the live base time and the calculator's position state.
			_liveBaseTime = 0;

			// Also reset pos calculation members
			TimeMotionPixelCalculater.Reset();
		}

		protected override void SetConnLiveTmBaseTime(double time)
		{
			_liveBaseTime = time;
			ChangedParams(GraphTransformer.Uninit, RedrawAll.Yes);
		}

		protected override RunResult SetConnScrollTimeMotion(object scrollInfo)
		{
			// Expects an object array holding the new left-edge time as a double and the
			// absolute-scroll flag as a bool; any other shape throws on the casts.
			var objs = (object[])scrollInfo;
			TimeMotionPixelCalculater.NewTimeAtLeftEdge = (double)objs[0];
			TimeMotionPixelCalculater.IsScrollAbsolute = (bool)objs[1];
			return RunResult.Normal;
		}

		protected ParamResult SetParamCineEnd(double cineEnd)
		{
			// Only staged here; CopyBaseParams commits start and end together, without a full
			// redraw.
			_cineEnd.New = cineEnd;
			return ChangedParams(GraphTransformer.Uninit, RedrawAll.No);
		}

		protected ParamResult SetParamCineStart(double cineStart)
		{
			_cineStart.New = cineStart;
			return ChangedParams(GraphTransformer.Uninit, RedrawAll.No);
		}

		protected ParamResult SetParamHorizontalSweep(double horSweep)
		{
			// An unchanged request returns before clamping; otherwise the sweep is clamped to 0.1
			// through TimeStamp.LastTime and staged for CopyBaseParams.
			if (horSweep == TimeMotionPixelCalculater.NewHorizontalSweep)
			{
				return ParamResult.Success;
			}

			RangeCheck(RecordParams.HorSweepMillimeter, 0.1, (double)TimeStamp.LastTime, ref horSweep);
			TimeMotionPixelCalculater.NewHorizontalSweep = horSweep;

			return ChangedParams(GraphTransformer.Uninit, RedrawAll.Yes);
		}

		public override void SetRunMode(RunModeEnum scParam)
		{
			// Entering Unfrozen from another mode restarts the sweep at pixel 0 with a full
			// redraw, and leaving Unfrozen also redraws fully; changes between the other modes do
			// nothing here.
			var oldMode = _runMode;
			base.SetRunMode(scParam);
			if (_runMode == RunModeEnum.Unfrozen)
			{
				if (oldMode == _runMode) return;

				TimeMotionPixelCalculater.StartPixelPos = 0;
				ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
			}
			else
			{
				if (oldMode == RunModeEnum.Unfrozen)
				{
					ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
				}
			}
		}

		protected override void SetStateToDataMgr()
		{
			// To make TCD idle curve continuous (from live to frozen)
			// Store current HS of the tCD or ICT object to the live frame as well.
			_renderCache.SetParameter(ParamCategoryEnum.Frame, RecordParams.HorSweepMillimeter, TimeMotionPixelCalculater.CurrentHorizontalSweep);
		}

		public double TimePerPixel()
		{
			return TimeMotionPixelCalculater.TimePerPixel();
		}

		public int TimeToPixel(double time)
		{
			return TimeMotionPixelCalculater.TimeToPixel(time);
		}

		public double CutOffFreq()
		{
            object cutOffFrq = null;
            // Returns the PeakVelocity parameter of the first mode record, or 0 when it is absent;
            // the stored object must be a double for the unboxing cast to succeed.
            if (ModeRecords[0].TryGetParameter(RecordParams.PeakVelocity, out cutOffFrq))
                return (double)cutOffFrq;

            return 0;
		}
	}
}
