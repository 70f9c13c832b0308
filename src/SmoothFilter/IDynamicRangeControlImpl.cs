namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    using System;
    using Alsaren.DataManager.Modes;

    /// <summary>
    /// The interface for the implementation of Dynamic Range Control for the different image processing units.
    /// </summary>
    public interface IDynamicRangeControlImpl : IDisposable
    {
        /// <summary>
        /// Clear the History Table
        /// </summary>
        void Clear();

        /// <summary>
        /// Implementaion for Clear History Over-Ride, default as NA
        /// </summary>
        void ClearOverRide();

        /// <summary>
        /// Dispose resources used by IDRC objec.
        /// </summary>
        new void Dispose();

        /// <summary>
        /// Calls IDRC algorithm to process the data
        /// </summary>
        /// <param name="data">Specified the parameters for DRC.</param>
        /// <param name="modeRecord">Specified the mode parameters - to get the transducer codes</param>
        /// <param name="frameContex">Specified the frame context.</param>
        /// <param name="lowGray">return the low gray after idrc auto.</param>
        /// <param name="upGray">return the up gray after idrc auto.</param>
        void Initialize(DynamicRangeParms data, ModeRecord modeRecord, FrameContex frameContex, out int lowGray, out int upGray);

        /// <summary>
        /// Execute the processing algorithm for DRC.
        /// </summary>
        /// <param name="frameContex1">Specified the program input frame context.</param>
        /// <param name="frameContex2">Specified the program output frame context.</param>
        /// <returns>return the frame execute status.</returns>
        bool ProcessFrame(FrameContex frameContex1, FrameContex frameContex2);

        /// <summary>
        /// Start the IDRC Auto.
        /// </summary>
        /// <param name="modeRecord">Mode Record</param>
        /// <param name="state">True: Start Auto Process</param>
        /// <param name="forceStart">Force Start Auto Process</param>
        void StartAuto(ModeRecord modeRecord, bool state, bool forceStart);

        /// <summary>
        /// ReadAutoOptDataFromResource
        /// </summary>
        /// <param name="data">data</param>
        void ReadAutoOptDataFromResource(DynamicRangeParms data);
    }
}
