using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;

/// <summary>
/// What the host does for a unit beyond linking it: the kind of its mode record, the sample type
/// of the frames it is given, whether it takes them live (through the realtime processing event)
/// and what else it reads from the records before its first frame.
/// </summary>
internal sealed record Profile(ModeType Kind, SampleTypeEnum SampleType = SampleTypeEnum.GrayScale, bool Live = false,
    Action<Record, ModeRecord> Prepare = null, Action<IProcessUnit, ModeRecord> Link = null, RunModeEnum? RunMode = null);

/// <summary>The profiles by unit name (the longest name a unit's name starts with); one part per area.</summary>
internal static partial class Profiles
{
    public static Profile Of(string name)
    {
        var profile = Filters.Concat(Compounding).Concat(Activitors).Concat(Displays).Concat(TimeMotion)
            .Where(p => name.StartsWith(p.Key, StringComparison.Ordinal))
            .OrderByDescending(p => p.Key.Length).Select(p => p.Value).FirstOrDefault() ?? new Profile(ModeType.BMode);
        // The parameters file may name the mode record's kind (HostRun/Kind = "CBI").
        var kind = Alsaren.Infrastructure.ResourceManager.GetValue("HostRun", "Kind", "");
        return kind.Length == 0 ? profile : profile with { Kind = KindOf(kind) };
    }
}
