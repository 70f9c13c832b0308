namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    using System;
    using Alsaren.DataManager.ImageBuffer;

    /// <summary>
    /// Spatial filter algorithm, Specify the method on how the Noise Reduction processes the input image.
    /// </summary>
    public interface ISpatialFilterAlgorithm : IDisposable
    {
        /// <summary>
        /// Update the Output Buffer and temporary buffer size with the given variables.
        /// Based on the settings, the buffer is updated to either as a new data buffer, or
        /// update with existing buffers.
        /// </summary>
        /// <param name="scVar">The allocation size for the output buffer</param>
        void UpdateLevel(int scVar);

        /// <summary>
        /// Filter the given input frame, and save the result in the output frame.
        /// Depends on the settings, it will be filter using weighted temporal filter,
        /// and/or by spatial division.
        /// </summary>
        /// <param name="aoOutputFrame">Output filtered frame</param>
        /// <param name="tempFrame">Temporary frame</param>
        /// <returns>Completion status</returns>
        bool FilterFrame(Frame aoOutputFrame, Frame tempFrame);
    }
}
