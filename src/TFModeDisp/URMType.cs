namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    /// <summary>
    /// The URM image shown: the bubble density image, the velocity image or the flow angle image.
    /// The value is handed to the native URM algorithm as an int.
    /// </summary>
    public enum URMType
    {
        Img = 0,
        Velocity = 1,
        Angle = 2,
    }
}
