namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    /// <summary>
    /// The input slots of a time-motion display: the tissue mode record and the flow mode record
    /// shown over it (the same slots as TimeMotionVisualizer.TISSUE and FLOW).
    /// </summary>
    public enum InputEnum
    {
        TISSUE = TimeMotionVisualizer.TISSUE,
        FLOW = TimeMotionVisualizer.FLOW,
    }
}
