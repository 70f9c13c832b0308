namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    using System;
    using System.Collections.Generic;
    using Alsaren.DataManager.Data;

    /// <summary>
    /// Interface for Vfusion image processing.
    /// </summary>
    public interface IVFusionAlgorithm
    {
        /// <summary>
        /// Call destract. It is a must for the caller to create call this function.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Initialize the parameters for Vfusion image processing, and called the native databse to deal with the
        /// init logic for Vfusion.
        /// </summary>
        /// <param name="vfusionParams">
        /// Vfusion parameters used to describe the features of Vfusion.
        /// </param>
        /// <param name="frameParam">
        /// Vfusion frame parameters one to describe each frame prepared to do this Vfusion.
        /// </param>
        /// <param name="readResources">
        /// Indicating if need to get resource values for this initialization. For Non VFUP or OTVF, Volume
        /// Vfusion, it should set to false.
        /// </param>
        /// <param name="time">
        /// Time stamp pointer in the native.
        /// </param>
        /// <param name="lengths">
        /// The lengths list collected from the scanning.
        /// </param>
        /// <param name="vectorPos">
        /// The vectors list collected from the scanning.
        /// </param>
        /// <param name="isOTVF">
        /// Is the process OTVF or not.
        /// </param>
        /// <returns>
        /// Indicating if Vfusion native initialization called succeed or not.
        /// </returns>
        bool init(
            VFusionParameters vfusionParams,
            VFusionFrameParam[] frameParam,
            bool readResources,
            TimeStamp time,
            IList<int[]> lengths,
            IList<double[]> vectorPos,
            bool isOTVF);

        /// <summary>
        /// Execute the main logic to do Vfusion image porcessing.
        /// </summary>
        /// <param name="inputPtrs">
        /// Array of input image buffer poiners.
        /// </param>
        /// <param name="outputPtr">
        /// Output image buffer pointer.
        /// </param>
        /// <param name="vfusionParams">
        /// Vfusion parameters used to describe the features of Vfusion.
        /// </param>
        /// <param name="frameParam">
        /// Vfusion frame parameters one to describe each frame prepared to do this Vfusion.
        /// </param>
        /// <param name="nebAngle">
        /// Output nebAngle parameter.
        /// </param>
        /// <param name="outputMaskPtr">
        /// Output mask pointer.
        /// </param>
        /// <returns>
        /// Indicating if Vfusion image processing succeeds or not.
        /// </returns>
        bool combine(
            IntPtr[] inputPtrs,
            IntPtr outputPtr,
            VFusionParameters vfusionParams,
            VFusionFrameParam[] frameParam,
            out float nebAngle,
            IntPtr outputMaskPtr);

        /// <summary>
        /// Write back parameters to databse. Will only call when finish the triggered click event to
        /// set VFuion updates to all scanning frames. This function along is not sufficient to prform
        /// all behaviours for VFP, we need source Vfusion algorithm to call back the datamanager to
        /// do the same thing.
        /// </summary>
        void SaveParamsToDM();

        /// <summary>
        /// Write back OTVF Param.
        /// </summary>
        void SaveOtvfParam();
    }
}
