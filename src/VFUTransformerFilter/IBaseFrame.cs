namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    /// <summary>
    /// The interface of the base frame.
    /// </summary>
    public interface IBaseFrame
    {
        /// <summary>
        /// Gets the base locations.
        /// </summary>
        /// <returns>center position map of the base locations</returns>
        ICenterPositionMap GetBaseLocations();
    }
}
