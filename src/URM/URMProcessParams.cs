using System.Runtime.InteropServices;

namespace Alsaren.ProcessUnits.DisplayLib.URM
{
    /// <summary>
    /// Post-processing parameters of the URM image, set from the URM sliders and handed to the
    /// native URM algorithm as one block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class URMProcessParams
    {
        /// <summary>Power applied to the density image.</summary>
        public double IntPowerDen = 1.0;

        /// <summary>Power applied to the direction image.</summary>
        public double IntPowerDir = 1.0;

        /// <summary>Sigma of the Gaussian smoothing, in source pixels.</summary>
        public double SigmaGauss;

        /// <summary>Scale of the vessel enhancement.</summary>
        public double VessScale = 1.0;

        /// <summary>Lower velocity limit as a fraction of the velocity range.</summary>
        public float VelMinScaler;

        /// <summary>Upper velocity limit as a fraction of the velocity range.</summary>
        public float VelMaxScaler = 1.0f;

        /// <summary>Number of smoothing iterations.</summary>
        public int iterations;

        public float URMSigmaDen;

        public float URMSigmaStep;

        /// <summary>Number of Gaussian iterations on the direction image.</summary>
        public int URMDirIterGauss;

        /// <summary>Down-sampling of the density image.</summary>
        public float DownsampleIndex = 1.0f;
    }
}
