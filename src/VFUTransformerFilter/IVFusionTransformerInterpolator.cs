namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    using System;

    /// <summary>
    /// The interface Vfusion Transformer Interpolator.
    /// </summary>
    public interface IVFusionTransformerInterpolator
    {
        /// <summary>
        /// public method to call in order to dispose all interpolator resources.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Initialize the interpolator.
        /// </summary>
        /// <param name="positionMap">
        /// The position positionMap.
        /// </param>
        /// <param name="tiltToCenterPositionMap">
        /// Position map from the source grid to the image center.
        /// </param>
        /// <param name="isCurveNeedleEnhance">
        /// isCurveNeedleEnhance.
        /// </param>
        void Initialize(IBeamsMap positionMap, ICenterPositionMap tiltToCenterPositionMap, bool isCurveNeedleEnhance);

        /// <summary>
        /// returns the Interpolator Type.
        /// </summary>
        /// <returns>interpolator Type.</returns>
        string InterpolatorType();

        /// <summary>
        /// Get the valid sample fractions.
        /// </summary>
        /// <param name="op">Valid fraction.</param>
        /// <param name="noOfSamples">Number Of samples.</param>
        void GetValidSampleFractions(double[] op, int noOfSamples);

        /// <summary>
        /// Interpolation
        /// </summary>
        /// <param name="input">Input pointer.</param>
        /// <param name="vectorIncrement">Vector increment.</param>
        /// <param name="output">Output pointer.</param>
        /// <param name="beamStart">Beam start angle.</param>
        /// <param name="beamEnd">Beam end angle.</param>
        void Interpolate(IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd);

        /// <summary>
        /// Interpolation iq.
        /// </summary>
        /// <param name="input">Input pointer.</param>
        /// <param name="vectorIncrement">Vector increment.</param>
        /// <param name="output">Output pointer.</param>
        /// <param name="beamStart">Beam start angle.</param>
        /// <param name="beamEnd">Beam end angle.</param>
        void Interpolate_IQ(IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd);
    }
}
