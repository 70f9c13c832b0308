/*
 * Sets up the vertical geometry of a time-motion graph from the tissue mode record's top and
 * bottom image depths at the transform's timestamp, then raises the geometry-initialized event.
 * Only TissueTmTransformParam inputs are accepted; any other type, or null, throws
 * ArgumentException.
 */
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Data;
using System;
using Alsaren.DataTypes;
using Alsaren.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv
{
	internal class MamGraphTransform : TimeMotionGraphTransformBase
	{
		protected override void TranformGeoInit(TimeMotionTransformParam timeMotionTransformParam, out double tissueDepthStart, out double tissueDepthEnd, out DVector3D tsOrigo, out DVector3D tsMaxValues)
		{
			var tissueParam = timeMotionTransformParam as TissueTmTransformParam;
			if (tissueParam != null)
			{
				tissueDepthStart = GetDataMgrDoubleParam(tissueParam.TissueModeRecord, RecordParams.ImageTopDepth, tissueParam.DmTimeStamp);
				tissueDepthEnd = GetDataMgrDoubleParam(tissueParam.TissueModeRecord, RecordParams.ImageBottomDepth, tissueParam.DmTimeStamp);
				// Both depths within 1e-6 of zero would give an empty span, so 0 to 5 is
				// substituted to keep start below end. A single zero depth, such as top 0 and
				// bottom 8, is kept as read.
				if (tissueDepthStart.AlmostEquals(0, 1e-6)
				    && tissueDepthEnd.AlmostEquals(0, 1e-6))
				{
					//防止記憶體中的timeRange被初始化造成的start==end的情形
					//memory time range may be initialized to cause start==end situation
					tissueDepthStart = 0f;
					tissueDepthEnd = 5f;
				}

				tsOrigo = new DVector3D(tissueDepthStart);
				tsMaxValues = new DVector3D(tissueDepthEnd);
				OnGraphTransformGeoInited(new SconvGeoInitArgs(tissueParam.DmTimeStamp));
			}
			else
			{
				throw new ArgumentException("timeMotionTransformParam");
			}
		}
	}
}
