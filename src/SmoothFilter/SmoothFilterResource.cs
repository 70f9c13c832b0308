namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameters used in Smooth Filter - Hole Filling, defined & initialized in resource.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SmoothFilterResource
    {
        /// <summary>
        /// Spatial Filter Algorithm Type
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string SpatialFilterAlgorithmType;

        /// <summary>
        /// Black Hole Filling Enable flag
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool BlackHoleFillingEnable;

        /// <summary>
        /// Black Hole Filling: threshold
        /// </summary>
        public double BlackHoleFillingThreshold;

        /// <summary>
        /// Black Hole Filling: check rect or not
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool BlackHoleFillingisRect;

        /// <summary>
        /// Black Hole Filling: check block or not
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool BlackHoleFillingisBlock;
    }
}
