/*
 * Maps time to horizontal pixels for a scrolling time-motion display and keeps the view's left
 * edge time and horizontal sweep as two ProcessUnitParam values. Pixel and time convert through
 * TimePerPixel, which is the sweep divided by the viewport width. In live mode
 * ComputeLiveDisplayRange advances the left edge one whole sweep at a time as data arrives, so the
 * image wraps around. In replay mode ComputeReplayDisplayRange turns a requested left edge into a
 * whole-pixel shift, shifts or clears the bitmap to match, and returns the time range that still
 * needs drawing.
 */
using System;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionPixelCalculator
{
    internal class TimeMotionPixelCalculater : ITimeMotionPixelCalculater
    {
        /// <summary>
        /// Live-mode pixel column where drawing resumes; ComputeLiveDisplayRange advances it and
        /// wraps it by the viewport width.
        /// </summary>
        private int _startPixelPos;
        private readonly int _bitsPerPixel;
        private bool _alignTimeMotionLeft;
        private IntRect _viewPort;
        private bool _isScrollAbsolute;
        private readonly BitmapInfo _bitmapInfo;
        /// <summary>
        /// Each parameter holds a Current value used for mapping and a separate New value; replay
        /// compares the two to find a scroll.
        /// </summary>
        ProcessUnitParam<double> _timeAtLeftEdge;
        ProcessUnitParam<double> _horizontalSweep;

        public TimeMotionPixelCalculater(BitmapInfo bitmapInfo, int bitsPerPixel)
        {
            _bitmapInfo = bitmapInfo;
            // The left edge starts at TimeStamp.ErrorTime and the sweep at 4 until the Init calls
            // supply real values.
            _timeAtLeftEdge = new ProcessUnitParam<double>((double)TimeStamp.ErrorTime);
            _horizontalSweep = new ProcessUnitParam<double>(4);
            _alignTimeMotionLeft = true;
            _bitsPerPixel = bitsPerPixel;
        }

        bool ITimeMotionPixelCalculater.AlignTimeMotionLeft
        {
            get { return _alignTimeMotionLeft; }
            set
            {
                _alignTimeMotionLeft = value;
            }
        }

        double ITimeMotionPixelCalculater.CurrentHorizontalSweep
        {
            get
            {
                return _horizontalSweep.Current;
            }
        }

        double ITimeMotionPixelCalculater.CurrentTimeAtLeftEdge
        {
            get
            {
                return _timeAtLeftEdge.Current;
            }
            set
            {
                _timeAtLeftEdge.SetCurrent(value);
            }
        }

        double ITimeMotionPixelCalculater.NewTimeAtLeftEdge
        {
            get
            {
                return _timeAtLeftEdge.New;
            }
            set
            {
                _timeAtLeftEdge.New = value;
            }
        }

        bool ITimeMotionPixelCalculater.IsHorizontalSweepChanged
        {
            get
            {
                return _horizontalSweep.Changed();
            }
        }

        bool ITimeMotionPixelCalculater.IsScrollAbsolute
        {
            get
            {
                return _isScrollAbsolute;
            }
            set
            {
                _isScrollAbsolute = value;
            }
        }

        bool ITimeMotionPixelCalculater.IsTimeAtLeftEdgeChanged
        {
            get
            {
                return _timeAtLeftEdge.Changed();
            }
        }

        double ITimeMotionPixelCalculater.NewHorizontalSweep
        {
            get
            {
                return _horizontalSweep.New;
            }

            set
            {
                _horizontalSweep.New = value;
            }
        }

        int ITimeMotionPixelCalculater.StartPixelPos
        {
            get
            {
                return _startPixelPos;
            }
            set
            {
                // A value below -1000 is only logged, and it breaks into the debugger when the
                // DebugBreaks setting asks for it; the value is still stored.
                if (value < -1000)
                {
                    Logger.WriteLineError("Start pixel pos invalid. {0}", value);
                    if (ResourceManager.GetValue<bool>("DebugBreaks", "ProcessUnitCriticalError", false))
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                }
                _startPixelPos = value;
            }
        }

        /// <summary>
        /// Right edge time is the left edge plus one sweep, since the viewport covers exactly one
        /// sweep.
        /// </summary>
        double ITimeMotionPixelCalculater.TimeAtRightEdge => _timeAtLeftEdge.Current + _horizontalSweep.Current;

        IntRect ITimeMotionPixelCalculater.ViewPort
        {
            get { return _viewPort; }
            set { _viewPort = value; }
        }

        /// <summary>
        /// Moves every row of the back buffer sideways by pixelCount pixels and zeroes the strip it
        /// leaves behind. That strip is the range ComputeReplayDisplayRange then redraws.
        /// </summary>
        private void BitmapDataShift(int pixelCount)
        {
            int stride = DisplaySetting.GetDisplaySpace(_bitsPerPixel, ViewPortWidth());

            if (!BitmapOk( _bitmapInfo))
                return;
            if (pixelCount == 0)
                return;

            int w = ViewPortWidth();
            int h = ViewPortHeight();
            var data = _bitmapInfo;
            // A shift of the full width or more leaves no pixel to keep, so the whole bitmap is
            // cleared.
            if (Math.Abs(pixelCount) >= w)
            {
                data.ClearBitmap();
                return;
            }
           
            int pixelSize = DisplaySetting.GetPixelSize(_bitsPerPixel);
            if (pixelCount > 0)
            {
                int shiftPixel = pixelCount;
                for (int y = 0; y < h; y++)
                {
                    // With positive pixelCount the row content moves toward higher columns, and
                    // the first shiftPixel * pixelSize bytes of the row are zeroed.
                    NativeMemory.Copy(data.BackBuffer.Address(y * stride + shiftPixel * pixelSize), data.BackBuffer.Address(y * stride),
                                 (w - shiftPixel) * pixelSize);
                    for (int k = 0; k < shiftPixel*pixelSize; k++)
                    { 
                        data.BackBuffer[y * stride + k] = 0;
                    }
                }
            }
            else
            {               
                int shiftPixel = -pixelCount;
                for (int y = 0; y < h; y++)
                {
                    // With negative pixelCount the content moves toward column 0, and the bytes
                    // from (w - shiftPixel) * pixelSize to the row end are zeroed.
                    NativeMemory.Copy(data.BackBuffer.Address(y * stride), data.BackBuffer.Address(y * stride + shiftPixel * pixelSize),
                                 (w - shiftPixel) * pixelSize);

                    for (int k = (w - shiftPixel) * pixelSize; k < w * pixelSize; k++)
                        data.BackBuffer[y * stride + k] = 0;
                }
            }
        }
        /// <summary>
        /// A bitmap whose size differs from the viewport is logged and left untouched, because the
        /// row arithmetic assumes the viewport's width and height.
        /// </summary>
        private bool BitmapOk(BitmapInfo bitmapInfo)
        {
            int w = ViewPortWidth();
            int h = ViewPortHeight();
            if (bitmapInfo.PixelWidth != w || bitmapInfo.PixelHeight != h)
            {
                Logger.WriteLineError("The size of bitmap is mismatch({0},{1}), should be({2},{3})",
                                      bitmapInfo.PixelWidth, bitmapInfo.PixelHeight, w, h);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns the pending left edge change into a whole number of pixels; a positive result
        /// means the new left edge time is earlier.
        /// </summary>
        private int ComputeReplayDataShift(int viewPortWidth)
        {
            if (!_timeAtLeftEdge.Changed())
                return 0;
            int newTimePixelPos = TimeToPixel(_timeAtLeftEdge.New, viewPortWidth);
            // In relative scrolling, a move that rounds to less than one pixel is ignored, so
            // Current stays put until the request adds up to a full pixel.
            if (newTimePixelPos == 0 && !_isScrollAbsolute)
                return 0;
            double timePerPixel = TimePerPixel(viewPortWidth);
            // Adding 0.9999 before Floor rounds up any fraction above 0.0001. Example: with 0.01
            // time per pixel, Current 10 and New 9.975 give 2.5 and a shift of 3, while New 10.025
            // gives -2.5 and a shift of -2.
            int dataShift = (int) Math.Floor((_timeAtLeftEdge.Current - _timeAtLeftEdge.New)/timePerPixel + 0.9999);
            return dataShift;
        }

        void ITimeMotionPixelCalculater.ApplyNewHorizontalSweep()
        {
            _horizontalSweep.DoTransaction();
        }

        //从StartPixelPos开始,找到endTime在不断滚动的背景下出现的横坐标
        bool ITimeMotionPixelCalculater.ComputeLiveDisplayRange(double endTime, int viewPortWidth, out int endPixelPos, out bool wrapAround)
        {
            wrapAround = false;
            // endPixelPos is measured from the current left edge and can lie more than one width
            // to the right of it.
            endPixelPos = TimeToPixel(endTime, viewPortWidth);
            // An equal position means no new column since the last call, so there is nothing to
            // draw.
            if (endPixelPos == _startPixelPos)
            {
                return false;
            }
            // _startPixelPos moves right one column at a time until endPixelPos lies within one
            // width of it. When the start reaches the width, the left edge jumps one sweep and
            // both positions drop by the width, which fits because one sweep spans exactly the
            // width in pixels.
            while (endPixelPos > _startPixelPos + viewPortWidth)
            {
                _startPixelPos++;
                if (_startPixelPos >= viewPortWidth)
                {
                    _timeAtLeftEdge.SetCurrent(_timeAtLeftEdge.Current + _horizontalSweep.Current);
                    _startPixelPos -= viewPortWidth;
                    endPixelPos -= viewPortWidth;
                }
            }
            // An end past the right side continues from the left side. Width 400, start 350 and
            // end 420 give wrapAround with endPixelPos 20.
            if (endPixelPos >= viewPortWidth)
            {
                wrapAround = true;
                endPixelPos -= viewPortWidth;
            }
            return true;
        }

        //计算C mode的动画播放，数据和图的范围
        bool ITimeMotionPixelCalculater.ComputeReplayDisplayRange
            (TimeMotionParam mmParameter,
            ref ProcessUnitParam<bool> redrawAll, out double startTime, out double endTime, out int dataShift)
        {
            startTime = 0;
            endTime = 0;
            int viewPortWidth = ViewPortWidth();

            dataShift = ComputeReplayDataShift(viewPortWidth);

            // Absolute scrolling takes the requested time exactly. Relative scrolling moves the
            // left edge by whole pixels only, so the shifted bitmap and the time mapping stay in
            // step; a shift of 3 at 0.01 per pixel moves 10 to 9.97, not 9.975.
            if (_isScrollAbsolute)
                _timeAtLeftEdge.DoTransaction();
            else if (dataShift != 0)
            {
                _timeAtLeftEdge.Init(_timeAtLeftEdge.Current - dataShift * TimePerPixel(viewPortWidth));
            }

            // Whenever anything will be drawn, the current right edge time is published to the
            // output cache as LeftSafeTime and marked temporary.
            if (redrawAll.Current || dataShift != 0)
            {
                mmParameter.OutputProcessCache.SetParameter(ParamCategoryEnum.Independent, RecordParams.LeftSafeTime ,_timeAtLeftEdge.Current + _horizontalSweep.Current);
                mmParameter.OutputProcessCache.SetTemporary(ParamCategoryEnum.Independent, RecordParams.LeftSafeTime);
            }

            // redrawAll is used up here. A shift of a whole width or more is handled like a full
            // redraw, because nothing in the bitmap can be kept.
            if (redrawAll.Current || dataShift >= viewPortWidth || dataShift <= -viewPortWidth)
            {
                redrawAll.SetCurrent(false);
                if (mmParameter.UseBitmap)
                    _bitmapInfo.ClearBitmap();
                startTime = PixelToTime(0, viewPortWidth);
                endTime = PixelToTime(viewPortWidth, viewPortWidth);
            }
            else if (dataShift > 0) //Scrolling right (data going left)
            {
                if (mmParameter.UseBitmap)
                    BitmapDataShift(dataShift);
                startTime = PixelToTime(0, viewPortWidth);
                endTime = PixelToTime(dataShift, viewPortWidth);
            }
            else if (dataShift < 0) //Scrolling left (data going right)
            {
                if (mmParameter.UseBitmap)
                    BitmapDataShift(dataShift);
                // The range starts one pixel before the cleared strip. Width 400 and shift -3 give
                // pixels 396 to 400.
                startTime = PixelToTime(viewPortWidth + dataShift - 1, viewPortWidth);
                endTime = PixelToTime(viewPortWidth, viewPortWidth);
            }
            else
            {
                return false;
            }
            // The range is clamped to the available data, and the method returns false when the
            // clamping leaves it empty.
            if (startTime < mmParameter.DataFirstTime)
            {
                startTime = mmParameter.DataFirstTime;
            }
            if (endTime > mmParameter.DataLastTime)
            {
                endTime = mmParameter.DataLastTime;
            }
            return startTime < endTime;
        }
        void ITimeMotionPixelCalculater.InitHorizontalSweep(double horizontalSweep)
        {
            _horizontalSweep.Init(horizontalSweep);
        }

        void ITimeMotionPixelCalculater.InitRedraw(double endTime, bool keepCineDisplay, DataModelBase timeController, double liveBaseTime)
        {
            // Cine display puts endTime at the right edge. With left alignment on, the left edge
            // is not allowed before the start of the TimeMotion interval.
            if (keepCineDisplay)
            {
                _timeAtLeftEdge.Init(endTime - _horizontalSweep.Current);
                if (_alignTimeMotionLeft)
                {
                    var unclippedFrameRange = timeController.GetTimeInterval("TimeMotion");
                    if (_timeAtLeftEdge.Current < (double)unclippedFrameRange.Start)
                        _timeAtLeftEdge.Init((double)unclippedFrameRange.Start);
                }
            }
            else
            {
                // Live display keeps left edges on whole sweeps counted from liveBaseTime. With
                // base 0, sweep 4 and endTime 13, the loop stops at 8, leaving endTime 1.25 widths
                // ahead for ComputeLiveDisplayRange to wrap.
                _timeAtLeftEdge.SetCurrent(liveBaseTime);
                _startPixelPos = 0;
                while (_timeAtLeftEdge.Current < endTime - _horizontalSweep.Current * 2)
                {
                    _timeAtLeftEdge.SetCurrent(_timeAtLeftEdge.Current + _horizontalSweep.Current);
                }
            }
        }

        void ITimeMotionPixelCalculater.InitTimeAtLeftEdge(double value)
        {
            _timeAtLeftEdge.Init(value);
        }

        void ITimeMotionPixelCalculater.MoveToRightEdge()
        {
            // Advances the left edge by exactly one sweep, so the old right edge becomes the new
            // left edge.
            _timeAtLeftEdge.SetCurrent(_timeAtLeftEdge.Current + _horizontalSweep.Current);
        }

        void ITimeMotionPixelCalculater.Reset()
        {
            _timeAtLeftEdge.SetCurrent(0);
            _startPixelPos = 0;
        }

        public double PixelToTime(int pixel)
        {
            return PixelToTime(pixel, ViewPortWidth());
        }

        private double PixelToTime(int pixel, int viewPortWidth)
        {
            // _timerAtLeftEdge is used as current frameRange.MinFrameTime
            double time = _timeAtLeftEdge.Current + pixel * TimePerPixel(viewPortWidth);
            return time;
        }

        /// <summary>
        /// TimePerPixel functions
        /// </summary>
        /// <returns></returns>
        public double TimePerPixel()
        {
            return TimePerPixel(ViewPortWidth());
        }

        private double TimePerPixel(int viewPortWidth)
        {
            // Example: a sweep of 4 over a width of 400 gives 0.01 time per pixel.
            double timePerPixel = _horizontalSweep.Current/viewPortWidth;
            return timePerPixel;
        }

        /// <summary>
        ///  Transform功能的转换函数，比如图形到显示区，显示区到图形坐标等
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public int TimeToPixel(double time)
        {
            return TimeToPixel(time, ViewPortWidth());
        }


        private int TimeToPixel(double time, int viewPortWidth)
        {
            // Midpoints round away from zero, so 1.5 pixels becomes 2 and -1.5 becomes -2.
            int pixel = (int) Math.Round(((time - _timeAtLeftEdge.Current)/TimePerPixel(viewPortWidth)),
                                         MidpointRounding.AwayFromZero);
            return pixel;
        }

        private int ViewPortHeight()
        {
            // Height and width come straight from the viewport edges, so the bitmap must match
            // these values for BitmapDataShift to act.
            return _viewPort.Bottom - _viewPort.Top;
        }

        private int ViewPortWidth()
        {
            return _viewPort.Right - _viewPort.Left;
        }
    }
}
