using System.Runtime.InteropServices;

namespace Alsaren.ProcessUnits.DisplayLib.URM
{
    /// <summary>Parameters of the URM velocity video, handed to the native URM algorithm.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class URMVideoParam
    {
        public float _VideoType;

        /// <summary>Scale of the particle step per video frame.</summary>
        public float _VideoScaler = 1.0f;

        public float _VideoDownSampleIndex = 1.0f;
    }
}
