using Alsaren.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    /// <summary>
    /// Holds one diameter measurement: the largest and smallest diameter in mm, their ratio in
    /// Grade, and the points that bound each diameter and the measured span.
    /// </summary>
    public class AutoIvcMeasureResult
    {
        /// <summary>
        /// maximum Diameter in mm
        /// </summary>
        public double DMax { get; set; }
        /// <summary>
        /// minimum Diameter in mm
        /// </summary>
        public double DMin { get; set; }
        /// <summary>
        /// maximum Diameter divide minimum Diameter
        /// </summary>
        public double Grade { get; set; }
        public DPoint Start { get; set; }
        public DPoint End { get; set; }
        public DPoint DMaxTopIndex { get; set; }
        public DPoint DMaxBottomIndex { get; set; }

        public DPoint DMinTopIndex { get; set; }
        public DPoint DMinBottomIndex { get; set; }
    }
}
