namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionPixelCalculator
{
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.GraphTransform;
    using Alsaren.DataTypes;
    using Alsaren.Infrastructure.DataTypes;
    using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp;

    /// <summary>
    /// TimeMotionPixelCalculater interface, Not enough info to create the class yet, so created
    /// a public interface for TimeMotionPixelCalculater to create a Mock object for unit test.
    /// </summary>
    public interface ITimeMotionPixelCalculater
    {
        /// <summary>
        /// Gets or sets the View port used in the canvas display for calculating Scan Geometry.
        /// </summary>
        IntRect ViewPort { get; set; }
        
        /// <summary>
        /// Gets horizontal sweep, set New Horizontal Sweep
        /// </summary>
        double CurrentHorizontalSweep { get; }
        
        /// <summary>
        /// Gets or sets The horizontal sweep in seconds - the number of seconds representing the right edge in the pixel canvas.
        /// </summary>
        double NewHorizontalSweep { get; set; }
        
        /// <summary>
        /// Gets a value indicating whether the horizontal sweep has been changed.
        /// </summary>
        bool IsHorizontalSweepChanged { get; }
        
        /// <summary>
        /// Gets the time at right edge - a time in seconds representing the right edge of the pixel canvas.
        /// </summary>
        double TimeAtRightEdge { get; }
        
        /// <summary>
        /// Gets a value indicating whether Whether the time at left edge is changed.
        /// </summary>
        bool IsTimeAtLeftEdgeChanged { get; }
        
        /// <summary>
        /// Gets or sets Time At Left Edge in seconds,
        /// </summary>
        double CurrentTimeAtLeftEdge { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Whether to stick the display to the left.
        /// </summary>
        bool AlignTimeMotionLeft { get; set; }

        /// <summary>
        /// Gets or sets ShiftX Position in Pixel
        /// </summary>
        int StartPixelPos { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether flag determining if scroll left is "relative" or "absolute".
        /// </summary>
        bool IsScrollAbsolute { get; set; }

        /// <summary>
        /// Gets or sets new Time At Left Edge in seconds,
        /// </summary>
        double NewTimeAtLeftEdge { get; set; }

        /// <summary>
        /// Init the Time At Left Edge
        /// </summary>
        /// <param name="value">value</param>
        void InitTimeAtLeftEdge(double value);

        /// <summary>
        /// Move to Right Edge, allowed in teh scroll mode
        /// </summary>
        void MoveToRightEdge();

        /// <summary>
        /// Time Per Pixel
        /// </summary>
        /// <returns>result</returns>
        double TimePerPixel();

        /// <summary>
        /// Reset the calculator
        /// </summary>
        void Reset();

        /// <summary>
        /// Return Pixel to Time
        /// </summary>
        /// <param name="pixel">pixel value</param>
        /// <returns>result</returns>
        double PixelToTime(int pixel);

        /// <summary>
        /// Time To  Pixel
        /// </summary>
        /// <param name="time">time value</param>
        /// <returns>result</returns>
        int TimeToPixel(double time);

        /// <summary>
        /// Display Range(REPLY)
        /// </summary>
        /// <param name="timeMotionParameter">timeMotionParameter</param>
        /// <param name="redrawAll">reDrawAll</param>
        /// <param name="startTime">Start Time</param>
        /// <param name="endTime">End Time</param>
        /// <param name="dataShift">Data Shfit Left</param>
        /// <returns>true if success</returns>
        bool ComputeReplayDisplayRange(
            TimeMotionParam timeMotionParameter,
            ref ProcessUnitParam<bool> redrawAll,
            out double startTime,
            out double endTime,
            out int dataShift);

        /// <summary>
        /// Compute Live Display Range
        /// </summary>
        /// <param name="endTime">End Time</param>
        /// <param name="viewPortWidth">view Port width</param>
        /// <param name="endPixelPos">End Pixel Position</param>
        /// <param name="isWrapAround">true if warp around</param>
        /// <returns>true if success</returns>
        bool ComputeLiveDisplayRange(double endTime, int viewPortWidth, out int endPixelPos, out bool isWrapAround);

        /// <summary>
        /// Init Horizontal Sweep
        /// </summary>
        /// <param name="horizontalSweep">horizontal Sweep</param>
        void InitHorizontalSweep(double horizontalSweep);

        /// <summary>
        /// Apply New Horizontal Sweep
        /// </summary>
        void ApplyNewHorizontalSweep();

        /// <summary>
        /// Init Redraw
        /// </summary>
        /// <param name="endTime">End Time</param>
        /// <param name="keepCineDisplay">is the display frozen</param>
        /// <param name="timeController">timeController</param>
        /// <param name="liveBaseTime">Base Time base on HardWare Live </param>
        void InitRedraw(double endTime, bool keepCineDisplay, DataModelBase timeController, double liveBaseTime);
    }
}
