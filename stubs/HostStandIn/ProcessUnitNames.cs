// Stand-in for the host's list of process unit names.
namespace Alsaren.DataManager.Process
{
    public static partial class ProcessUnitNames
    {
        public static readonly ProcessUnitId AtiFilter = new ProcessUnitId("AtiFilter");
        public static readonly ProcessUnitId CBISpeckleContrast = new ProcessUnitId("CBISpeckleContrast");
        public static readonly ProcessUnitId CBIboost = new ProcessUnitId("CBIboost");
        public static readonly ProcessUnitId DopActivitor = new ProcessUnitId("DopActivitor");
        public static readonly ProcessUnitId DopAudioPlay = new ProcessUnitId("DopAudioPlay");
        public static readonly ProcessUnitId DopDisp = new ProcessUnitId("DopDisp");
        public static readonly ProcessUnitId DopTraceDisp = new ProcessUnitId("DopTraceDisp");
        public static readonly ProcessUnitId ElastoActivitor = new ProcessUnitId("ElastoActivitor");
        public static readonly ProcessUnitId Empty = new ProcessUnitId("Empty");
        public static readonly ProcessUnitId Flow3DCorrFilter = new ProcessUnitId("Flow3DCorrFilter");
        public static readonly ProcessUnitId FlowActivitor = new ProcessUnitId("FlowActivitor");
        public static readonly ProcessUnitId FlowCorrFilter = new ProcessUnitId("FlowCorrFilter");
        public static readonly ProcessUnitId FlowFree3DVolumeFilter = new ProcessUnitId("FlowFree3DVolumeFilter");
        public static readonly ProcessUnitId FlowInterpolatingFilter = new ProcessUnitId("FlowInterpolatingFilter");
        public static readonly ProcessUnitId FlowMAMModeDisp = new ProcessUnitId("FlowMAMModeDisp");
        public static readonly ProcessUnitId FlowSmoothFilter = new ProcessUnitId("FlowSmoothFilter");
        public static readonly ProcessUnitId FlowV3DVolumeFilter = new ProcessUnitId("FlowV3DVolumeFilter");
        public static readonly ProcessUnitId Free3DVolumeFilter = new ProcessUnitId("Free3DVolumeFilter");
        public static readonly ProcessUnitId IqSampleInterpolator = new ProcessUnitId("IqSampleInterpolator");
        public static readonly ProcessUnitId LogCompressFilter = new ProcessUnitId("LogCompressFilter");
        public static readonly ProcessUnitId MAMModeDisp = new ProcessUnitId("MAMModeDisp");
        public static readonly ProcessUnitId MModeDisp = new ProcessUnitId("MModeDisp");
        public static readonly ProcessUnitId OTVF1CompoundFilter = new ProcessUnitId("OTVF1CompoundFilter");
        public static readonly ProcessUnitId OTVF2CompoundFilter = new ProcessUnitId("OTVF2CompoundFilter");
        public static readonly ProcessUnitId PWVActivitor = new ProcessUnitId("PWVActivitor");
        public static readonly ProcessUnitId PWVModeDisp = new ProcessUnitId("PWVModeDisp");
        public static readonly ProcessUnitId SWEIActivitor = new ProcessUnitId("SWEIActivitor");
        public static readonly ProcessUnitId SmoothFilter = new ProcessUnitId("SmoothFilter");
        public static readonly ProcessUnitId StrainRateModeDisp = new ProcessUnitId("StrainRateModeDisp");
        public static readonly ProcessUnitId TFModeDisp = new ProcessUnitId("TFModeDisp");
        public static readonly ProcessUnitId TherapyIActivitor = new ProcessUnitId("TherapyIActivitor");
        public static readonly ProcessUnitId ThreeDDisp = new ProcessUnitId("ThreeDDisp");
        public static readonly ProcessUnitId TissueCorrFilter = new ProcessUnitId("TissueCorrFilter");
        public static readonly ProcessUnitId TraceDisp = new ProcessUnitId("TraceDisp");
        public static readonly ProcessUnitId URMFilter = new ProcessUnitId("URMFilter");
        public static readonly ProcessUnitId V2SFilter = new ProcessUnitId("V2SFilter");
        public static readonly ProcessUnitId VFUTransformerFilter = new ProcessUnitId("VFUTransformerFilter");
        public static readonly ProcessUnitId VFusionFilter = new ProcessUnitId("VFusionFilter");
        public static readonly ProcessUnitId VFusionSmoothFilter = new ProcessUnitId("VFusionSmoothFilter");
        public static readonly ProcessUnitId VFusionV2SFilter = new ProcessUnitId("VFusionV2SFilter");
        public static readonly ProcessUnitId VolumeFilter = new ProcessUnitId("VolumeFilter");
    }
}
