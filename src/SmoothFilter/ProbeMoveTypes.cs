namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    /// <summary>
    /// The probe movement types as defined by Vsystem.
    /// </summary>
    internal static class ProbeMoveTypes
    {
        /// <summary>
        /// The probe move type (for linear probe) equals to the resource string 'Free3D.Linear'.
        /// </summary>
        public const string Linear = "Free3D.Linear";

        /// <summary>
        /// The probe move type (for sector probe) equals to the resource string 'Free3D.Sector'.
        /// </summary>
        public const string Sector = "Free3D.Sector";
    }
}
