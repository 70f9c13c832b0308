using System.Collections.Generic;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;

internal static partial class Profiles
{
    /// <summary>The 2D and 3D display units.</summary>
    private static readonly Dictionary<string, Profile> Displays = new Dictionary<string, Profile>
    {
        // The 2D display tells tissue from flow by the mode kind its input cache carries.
        // For EFOV: 4 cm across the view, 2 cm deep.
        ["TFModeDisp"] = new Profile(ModeType.Tissue2D,
            Prepare: (record, mode) =>
            {
                mode.ProcessingOutput.SetParameter(RecordParams.ModeType, mode.Kind());
                mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_START, 0.0);
                mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_END, 0.02);
            },
            Link: (unit, mode) => mode.RenderRecord.RenderCaches[0].SetParameter(RecordParams.AQD_MAX_DISTANCE_AND_TIME, new DVector3D(0.04, 1))),
        // The 3D display takes a volume from the raw input; its scan depth comes from the cache.
        ["ThreeDDisp"] = new Profile(ModeType.Tissue3D, SampleTypeEnum.Byte, Prepare: (record, mode) =>
        {
            mode.RawInput.SetParameter(RecordParams.OrigoZ, 0.0);
            mode.RawInput.SetParameter(RecordParams.DepthStart, 0.01);
            mode.RawInput.SetParameter(RecordParams.DepthEnd, 0.07);
        }),
    };
}
