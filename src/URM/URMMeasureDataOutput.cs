namespace Alsaren.ProcessUnits.DisplayLib.URM
{
    /// <summary>
    /// The URM measurement of a region: its area, the share of it covered by vessels (pixels with a
    /// bubble density), and the mean density and the mean and largest velocity over those pixels.
    /// All zero when the region holds no pixel.
    /// </summary>
    public class URMMeasureDataOutput
    {
        /// <summary>Pixels inside the region.</summary>
        public int PixelCount { get; set; }

        /// <summary>Area of the region: pixels times the pixel size across and along depth.</summary>
        public double Area { get; set; }

        /// <summary>Pixels with a density over all pixels of the region, 0..1.</summary>
        public double VesselDensity { get; set; }

        public double DensityMean { get; set; }

        public double VelocityMean { get; set; }

        public double VelocityMax { get; set; }
    }
}
