namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    /// <summary>
    /// The URM display mode.
    /// </summary>
    public enum URMDisplayMode
    {
        /// <summary>
        /// Single display
        /// </summary>
        Single,

        /// <summary>
        /// Synchronized display
        /// </summary>
        Synchronized,

        /// <summary>
        /// Other display
        /// </summary>
        Other
    }
}
