using System.Collections.Generic;
using Alsaren.DataManager.Modes;

internal static partial class Profiles
{
    /// <summary>The 2D and 3D display units.</summary>
    private static readonly Dictionary<string, Profile> Displays = new Dictionary<string, Profile>
    {
        ["TFModeDisp"] = new Profile(ModeType.BMode),
    };
}
