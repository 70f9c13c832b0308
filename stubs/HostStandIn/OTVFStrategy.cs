// Stand-in for the host: the compounding strategy enum (the same as the compounding branch's, in
// Compounding.cs there; keep one of the two when both are merged).
namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>Compounding (OTVF) strategies; the default is none.</summary>
    public enum OTVFStrategy
    {
        None = 0,
        Off = None,
        OTVF0,
        OTVF1,
        OTVF2,
        OTVF,
        intp,
        PrepropFlux,
        Custom,
        Adv,
        AdvC,
        FreeHand,
        CRI,
        ClutterNone,
        Vibrato,
        RotationError,
        FusionAcrossZonesIncreasingOrder,
        SingleAcrossZonesIncreasingOrder,
    }
}
