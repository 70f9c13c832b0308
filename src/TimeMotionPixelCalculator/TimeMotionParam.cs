/*
 * Holds the values that ComputeReplayDisplayRange reads. UseBitmap decides whether the bitmap is
 * cleared or shifted, OutputProcessCache receives LeftSafeTime, and DataFirstTime and DataLastTime
 * clamp the returned time range.
 */
using Alsaren.DataManager.Base;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionPixelCalculator
{
    public class TimeMotionParam
    {
        public TimeMotionParam(bool useBitmap, 
            DataModelBase outputProcessCache,
            double dataFirstTime,
            double dataLastTime)
        {
            UseBitmap = useBitmap;
            OutputProcessCache = outputProcessCache;
            DataFirstTime = dataFirstTime;
            DataLastTime = dataLastTime;
        }

        public bool UseBitmap { get; private set; }
        public DataModelBase OutputProcessCache { get; private set; }
        public double DataFirstTime { get; private set; }
        public double DataLastTime { get; private set; }
    }
}
