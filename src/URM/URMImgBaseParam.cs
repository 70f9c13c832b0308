using System;
using System.Runtime.InteropServices;

namespace Alsaren.ProcessUnits.DisplayLib.URM
{
    /// <summary>
    /// The URM source images the URM filter leaves on the URM record (density, direction, velocity
    /// and angle as floats, the mask as bytes, Urmsrcwidth x Urmsrcheight each) and their scale.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class URMImgBaseParam
    {
        public IntPtr Denptr;

        public IntPtr Dirptr;

        public IntPtr Velptr;

        public IntPtr Angleptr;

        public IntPtr MaskPtr;

        public int Urmsrcwidth;

        public int Urmsrcheight;

        /// <summary>Source pixels per image sample (super-resolution factor).</summary>
        public double Res;

        /// <summary>Size of one source pixel across, in mm.</summary>
        public double ScaleOfPixel_x;

        /// <summary>Size of one source pixel along depth, in mm.</summary>
        public double ScaleOfPixel_y;

        public int ImgProcessVer;

        public int vespekeltype;
    }
}
