using System.Collections.Generic;
using Alsaren.DataManager.Modes;

internal static partial class Profiles
{
    /// <summary>The compounding units and the IQ interpolator.</summary>
    private static readonly Dictionary<string, Profile> Compounding = new Dictionary<string, Profile>
    {
        ["VFusionFilter"] = new Profile(ModeType.BMode),
    };
}
