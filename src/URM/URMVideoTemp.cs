using Alsaren.DataManager.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.URM
{
    /// <summary>
    /// The rendered URM velocity video: Frames images of Width x Height 32-bit pixels one after the
    /// other in DstArray, which the receiver owns.
    /// </summary>
    public class URMVideoTemp
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public int Frames { get; set; }

        public NativeArray DstArray { get; set; }
    }
}
