namespace Alsaren.ProcessUnits.DisplayLib.V2SFilter
{
    using System;

    /// <summary>
    /// Following are the Tomtek TFI function H-file wrapper Methodology
    /// </summary>
    public interface ITomTekFilterInterface : IDisposable
    {
        /// <summary>
        /// Filter was called for every frame.
        /// </summary>
        /// <param name="output">unsigned int 16 array in one dimension output</param> 
        /// <param name="input">unsigned int 16 array in one dimension input</param>
        /// <param name="width">Image Width</param>
        /// <param name="height">Image Height</param> 
        /// <returns>Function successfully called</returns>
        int filter(IntPtr output, IntPtr input, int width, int height);
        
        /// <summary>
        /// Set the Parallel Geo of the TomTek Filter
        /// </summary>
        /// <param name="width">image width</param>
        /// <param name="height">image height</param>
        /// <returns>Function successfully called</returns>
        int setParallelGeometry(double width, double height);

        /// <summary>
        /// Set the Sector Geo of the TomTek Filter
        /// </summary>
        /// <param name="angle">angle for sector image</param>
        /// <param name="origoz">origoz</param>
        /// <param name="beamLength">beam length</param>
        /// <returns>Function successfully called</returns>
        int setSectorGeometry(double angle, double origoz, double beamLength);

        /// <summary>
        /// Set Preset By Percentage
        /// </summary>
        /// <param name="preset">value from [0, 100] belongs to Preset option in UI</param>
        /// <returns>Function successfully called</returns>
        int setPreset(uint preset);
    }

    /// <summary>
    /// Execution mode of the process unit
    /// </summary>
    public enum ProcessUnitExecutionMode
    {
        /// <summary>
        /// Run asynchronously
        /// </summary>
        ExecutionMode_AsyncRun,

        /// <summary>
        /// Run synchronously
        /// </summary>
        ExecutionMode_SyncRun,

        /// <summary>
        /// Do not run
        /// </summary>
        ExecutionMode_DoNotRun
    }

    /// <summary>
    /// spatial filter option type
    /// </summary>
    public enum Vspeckle_Type
    {
        /// <summary>
        /// mcm option
        /// </summary>
        VSPECKLE_MCM,

        /// <summary>
        /// ced option
        /// </summary>
        VSPECKLE_CED,

        /// <summary>
        /// ncd option
        /// </summary>
        VSPECKLE_NCD,

        /// <summary>
        /// abf option
        /// </summary>
        VSPECKLE_ABF,

        /// <summary>
        /// multiscale option
        /// </summary>
        VSPECKLE_MULTISCALE,

        /// <summary>
        /// tta option
        /// </summary>
        TTA,

        /// <summary>
        /// SR-InCD option
        /// </summary>
        SRINCD,

        /// <summary>
        /// For counting using
        /// </summary>
        VSPECKLE_ARRAYSIZE
    }
}
