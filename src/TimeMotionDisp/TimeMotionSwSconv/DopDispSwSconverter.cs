/*
 * Sets up a time-motion graph whose vertical axis is a fixed normalized 0 to 1 span rather than
 * depths read from a record, then raises the geometry-initialized event with the data-manager
 * timestamp.
 */
using Alsaren.ImageMapLib;
using Alsaren.DataManager.Data;
using Alsaren.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv
{
	internal class DopDispSwSconverter : TimeMotionGraphTransformBase
	{
		protected override void TranformGeoInit(TimeMotionTransformParam timeMotionTransformParam, out double tissueDepthStart, out double tissueDepthEnd, out DVector3D tsOrigo, out DVector3D tsMaxValues)
		{
			tissueDepthStart = 0;
			tissueDepthEnd = 1;
			tsOrigo = new DVector3D(tissueDepthStart);
			tsMaxValues = new DVector3D(tissueDepthEnd);
			OnGraphTransformGeoInited(new SconvGeoInitArgs(timeMotionTransformParam.DmTimeStamp));
		}
	}
}
