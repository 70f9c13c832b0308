using System.Collections.Generic;
using Alsaren.DataManager.Modes;

internal static partial class Profiles
{
    /// <summary>The display units.</summary>
    private static readonly Dictionary<string, Profile> Displays = new Dictionary<string, Profile>
    {
        ["TFModeDisp"] = new Profile(ModeType.BMode),
        ["FlowMAMModeDisp"] = new Profile(ModeType.FlowMAM),
        ["DopDisp"] = new Profile(ModeType.Doppler),
        ["DopTraceDisp"] = new Profile(ModeType.Doppler),
        ["TraceDisp"] = new Profile(ModeType.Trace),
    };
}
