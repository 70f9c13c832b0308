namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    /// <summary>
    /// The interface of the beams position map.
    /// </summary>
    public interface IBeamsMap
    {
        /// <summary>
        /// Gets the vertical size.
        /// </summary>
        /// <returns>vertical size</returns>
        int GetVertSize();

        /// <summary>
        /// Gets the depth start.
        /// </summary>
        /// <returns>depth start</returns>
        double GetDepthStart();

        /// <summary>
        /// Initialize the beams map.
        /// </summary>
        /// <param name="noOfSamples">Number of samples.</param>
        /// <param name="noOfBeams">Number of beams.</param>
        /// <param name="vectorAngles">Vector angles.</param>
        /// <param name="depthStart">Depth start.</param>
        /// <param name="depthEnd">Depth end.</param>
        /// <param name="scanWidth">Scan width.</param>
        /// <param name="origoZ">Origo z.</param>
        /// <param name="tilt">Tilt.</param>
        void Initialize(int noOfSamples, int noOfBeams, double[] vectorAngles, double depthStart, double depthEnd, double scanWidth, double origoZ, double tilt);
    }
}
