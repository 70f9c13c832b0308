using System.Collections.Generic;
using Alsaren.DataManager.Modes;

internal static partial class Profiles
{
    /// <summary>The activitors: most take their frames live.</summary>
    private static readonly Dictionary<string, Profile> Activitors = new Dictionary<string, Profile>
    {
        ["FlowActivitor"] = new Profile(ModeType.Flow2D, Live: true),
        ["DopActivitor"] = new Profile(ModeType.Doppler, Live: true),
        ["ElastoActivitor"] = new Profile(ModeType.BMode, Live: true),
        ["SWEIActivitor"] = new Profile(ModeType.BMode, Live: true),
        ["PWVActivitor"] = new Profile(ModeType.BMode, Live: true),
        ["DopAudioPlay"] = new Profile(ModeType.DopplerAudio),
    };
}
