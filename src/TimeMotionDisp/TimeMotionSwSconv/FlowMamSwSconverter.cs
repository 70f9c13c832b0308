/*
 * Flow M-mode transform that keeps MamGraphTransform's tissue depth setup and sets the flow depth
 * range to exactly the tissue range, so flow and tissue share one vertical scale; tissue 0 to 5
 * gives flow 0 to 5.
 */
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv
{
    internal class FlowMamSwSconverter : MamGraphTransform
    {
        protected override void ParseFlowDepth(TimeMotionTransformParam paramMotionTransformParam,
                                               double tissueDepthStart,
                                               double tissueDepthEnd,
                                               out double flowDepthStart,
                                               out double flowDepthEnd)
        {
            flowDepthStart = tissueDepthStart;
            flowDepthEnd = tissueDepthEnd;
        }
    }
}
