using System.Collections.Generic;
using Alsaren.DataManager.Modes;

internal static partial class Profiles
{
    /// <summary>The sweeping displays (M-mode, Doppler, traces).</summary>
    private static readonly Dictionary<string, Profile> TimeMotion = new Dictionary<string, Profile>
    {
        ["FlowMAMModeDisp"] = new Profile(ModeType.FlowMAM),
        ["DopDisp"] = new Profile(ModeType.Doppler),
        ["DopTraceDisp"] = new Profile(ModeType.Doppler),
        ["TraceDisp"] = new Profile(ModeType.Trace),
    };
}
