namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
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
        /// ncdv option
        /// </summary>
        VSPECKLE_NCD,

        /// <summary>
        /// ABf option
        /// </summary>
        VSPECKLE_ABF,

        /// <summary>
        /// multislace option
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
