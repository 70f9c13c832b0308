namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    /// <summary>
    /// The interface of the center position map: the sample and beam positions of the reference
    /// (centre) grid that steered frames are interpolated onto.
    /// </summary>
    public interface ICenterPositionMap
    {
        /// <summary>
        /// Finds the position of a sample on a beam.
        /// </summary>
        /// <param name="s">Sample index.</param>
        /// <param name="b">Beam index.</param>
        /// <param name="sPos">Sample (depth) position.</param>
        /// <param name="bPos">Beam position.</param>
        void Find(int s, int b, out double sPos, out double bPos);
    }
}
