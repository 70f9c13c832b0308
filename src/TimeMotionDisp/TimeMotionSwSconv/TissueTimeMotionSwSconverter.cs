/*
 * Sets up tissue geometry for the time-motion scan converter. It reads tissue depth start and end
 * from the tissue record at the bundle's time stamp and takes origin and max values from the Rz
 * range when RzOn is set, or from those depths otherwise. It then raises GraphTransformGeoInited.
 */
using System;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv
{
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Infrastructure;

    class TissueTimeMotionSwSconverter : TimeMotionGraphTransformBase
    {
        protected override void TranformGeoInit(
            TimeMotionTransformParam timeMotionTransformParam, 
            out double tissueDepthStart, 
            out double tissueDepthEnd, 
            out DVector3D tsOrigo, 
            out DVector3D tsMaxValues)
        {
            // Only TissueTmTransformParam is accepted; any other type, or null, throws
            // ArgumentException.
            var transformParam = timeMotionTransformParam as TissueTmTransformParam;
            if (transformParam != null)
            {
                tissueDepthStart = GetDataMgrDoubleParam(transformParam.TissueModeRecord, RecordParams.DEPTH_START, transformParam.DmTimeStamp);
                tissueDepthEnd = GetDataMgrDoubleParam(transformParam.TissueModeRecord, RecordParams.DEPTH_END, transformParam.DmTimeStamp);

                if (transformParam.RzOn)
                {
                    tsOrigo = new DVector3D(transformParam.RzDepthStart);
                    tsMaxValues = new DVector3D(transformParam.RzDepthEnd);
                }
                else
                {
                    // With RzOn false, depths 0 to 80 give origin DVector3D(0) and max
                    // DVector3D(80).
                    tsOrigo = new DVector3D(tissueDepthStart);
                    tsMaxValues = new DVector3D(tissueDepthEnd);
                }

                OnGraphTransformGeoInited(new SconvGeoInitArgs(transformParam.DmTimeStamp));
            }
            else
            {
                throw new ArgumentException("timeMotionTransformParam");
            }
        }
    }
}
