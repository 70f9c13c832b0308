using System.Collections.Generic;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;

internal static partial class Profiles
{
    /// <summary>The B-mode, flow and volume filters.</summary>
    private static readonly Dictionary<string, Profile> Filters = new Dictionary<string, Profile>
    {
        ["SmoothFilter"] = new Profile(ModeType.BMode),
        ["FlowCorrFilter"] = new Profile(ModeType.Flow2D),
        ["Flow3DCorrFilter"] = new Profile(ModeType.Flow3D, SampleTypeEnum.Flow3DRGB),
        ["FlowInterpolatingFilter"] = new Profile(ModeType.Flow2D),
        ["FlowSmoothFilter"] = new Profile(ModeType.Flow2D),
        ["CBIboost"] = new Profile(ModeType.BMode, Live: true),
    };
}
