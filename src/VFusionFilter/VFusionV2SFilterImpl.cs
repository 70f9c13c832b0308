using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib.V2SFilter;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    /// <summary>
    /// The speckle-reduction and sharpening (V2S) stage run on compounded frames: the V2S filter
    /// under the VFusionV2SFilter unit name.
    /// </summary>
    public sealed class VFusionV2SFilterImpl : V2SFilterImpl
    {
        public VFusionV2SFilterImpl(ImagePP imagePp) : base(imagePp)
        {
            ProcessUnitName = ProcessUnitNames.VFusionV2SFilter;
        }
    }
}
