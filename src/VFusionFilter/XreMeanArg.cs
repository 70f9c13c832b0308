/*
 * Holds the parameters for the XreMean fusion routine in one value struct. Its fields are laid out
 * in sequence, the default for C# structs, and m_method carries a MarshalAs attribute. So field
 * order, field types and the fixed string size together set its marshalled layout.
 */
namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// XreMean函数所用的参数
    /// </summary>
    internal struct XreMeanArg
    {
        /// <summary>
        /// Float and double fields are mixed, so changing any field's type changes its size and
        /// shifts every later field in the layout.
        /// </summary>
        public float m_gainUnit;

        public float m_gainThresh;

        public float m_grayStretchLeftYZ;

        public float m_grayStretchRightYZ;

        /// <summary>
        /// 两图拼接处调节系数
        /// </summary>
        public double m_spliceFactor1;

        /// <summary>
        /// 两图拼接处调节系数
        /// </summary>
        public double m_spliceFactor2;

        /// <summary>
        /// Fifteen doubles follow in five groups of three, suffixed 1 to 3, each at a fixed
        /// position.
        /// </summary>
        public double m_zXTiltSdQz1;

        public double m_zXTiltSdQz2;

        public double m_zXTiltSdQz3;

        public double m_zDTiltSdQz1;

        public double m_zDTiltSdQz2;

        public double m_zDTiltSdQz3;

        public double m_zXFocusSdQz1;

        public double m_zXFocusSdQz2;

        public double m_zXFocusSdQz3;

        public double m_zDFocusSdQz1;

        public double m_zDFocusSdQz2;

        public double m_zDFocusSdQz3;

        public double m_zMFocusSdQz1;

        public double m_zMFocusSdQz2;

        public double m_zMFocusSdQz3;

        /// <summary>
        /// 第一区域结束深度系数
        /// </summary>
        public double m_zoneEndDepth1;

        /// <summary>
        /// 第二区域结束深度系数
        /// </summary>
        public double m_zoneEndDepth2;

        /// <summary>
        /// 第三区域结束深度系数
        /// </summary>
        public double m_zoneEndDepth3;

        /// <summary>
        /// 第四区域结束深度系数
        /// </summary>
        public double m_zoneEndDepth4;

        /// <summary>
        /// 融合方法
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string m_method;

        /// <summary>
        /// These three floats come after the inline 128-character method buffer, so their offsets
        /// depend on its SizeConst.
        /// </summary>
        public float m_Motion_max;

        public float m_Smooth_high;

        public float m_Smooth_low;
    }
}
