// Stands in for the host's fetal-analysis data types (Alsaren.DataTypes): the navigation output
// the AI library writes, the plane result the display raises, and the measure kinds.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Alsaren.DataTypes
{
    public enum ObNavOutputStatus
    {
        Success = 0,
        ValidResult = 0,
        NoResult = 1,
    }

    public enum StandPlane
    {
        EDV, LVOT, A4C, RV_Out, Upper_Lip, Abd_Transverse, Femur, Midline_Sagittal, Four_Chambers, Fb,
        Trans_Cerebellum, UmbilicalCord, FetusNT, Lateral_ventricle_atrium, Cervix_0808, LE_0808,
    }

    public enum VFetusMeasureType
    {
        CRL, NT, HC, BPD, OFD, FVW, PFC, TCD, AC, FL1, FL2,
    }

    /// <summary>The navigation output of one inferred frame, as the AI library lays it out.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct OBNavOut
    {
        public ObNavOutputStatus Status;
        public int StandPlaneId;
        public double FrameTime;
        public float FrameScore;
        [MarshalAs(UnmanagedType.I1)] public bool IsStandardPlane;
        [MarshalAs(UnmanagedType.I1)] public bool ShouldMeasure;
        [MarshalAs(UnmanagedType.I1)] public bool VerticalFlip;
        public IntPtr InputImageDataPtr;
        public int InputWidth;
        public int InputHeight;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public float[] MeasureInfo;
    }

    /// <summary>One measurement shown on a plane: its kind and the points that draw it.</summary>
    public partial class VFetusMeasureInfo
    {
        public VFetusMeasureInfo(VFetusMeasureType type, DPoint[] points)
        {
            Type = type;
            Points = points;
        }

        public VFetusMeasureType Type { get; }

        public DPoint[] Points { get; }
    }

    /// <summary>What the display raises for a recognised plane.</summary>
    public partial class PlaneResult
    {
        public OBNavOut ObNavOut;

        public List<VFetusMeasureInfo> MeasureResults { get; set; } = new List<VFetusMeasureInfo>();
    }
}
