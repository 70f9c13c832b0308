using Alsaren.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    //用于 URM 中 ROI 相关数据
    public class URMRectsInfo 
    {
        //原始框
        public DRect Orig { get; set; }
        //URM缩放后的框
        public DRect URMRoi { get; set; }
        //用户缩放的框
        public DRect ZoomRoi { get; set; }

        //是否缩放
        public bool IsZoom { get; set; }
    }
}
