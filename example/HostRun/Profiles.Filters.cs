using System.Collections.Generic;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.ProcessUnits.DisplayLib;

internal static partial class Profiles
{
    /// <summary>The B-mode, flow and volume filters.</summary>
    private static readonly Dictionary<string, Profile> Filters = new Dictionary<string, Profile>
    {
        ["SmoothFilter"] = new Profile(ModeType.BMode),
        // The image resources name the gray persistence algorithm that the look-up tables build
        // the blend table for.
        // HostRun/SubFilter names a unit the host runs before it (its sub-filter list): the
        // persistence then runs at the level after it, and rebuilds its history in review through it.
        ["TissueCorrFilter"] = new Profile(ModeType.Tissue2D, Prepare: (record, mode) =>
            record.ImagePP.SetValue("ImageMapLib", "TfaTissueAlgorithmName", "BpersistAlgorithm0"),
            Link: (unit, mode) =>
            {
                var name = ResourceManager.GetValue("HostRun", "SubFilter", "");
                if (name.Length > 0)
                    unit.SetLinkParam(ProcessorCmdEnum.SubFilterList,
                        new List<IProcessUnit> { ProcessModuleFactory.Instance.CreateModule(name, mode.RenderRecord.Record) });
            }),
        // The flow persistence algorithm from the image resources; the time filter maps the flow
        // grid onto the record's tissue mode. VMI takes 32-bit samples (its power in bits 12..19):
        // with VMI on the host declares them on the input.
        ["FlowCorrFilter"] = new Profile(ModeType.Flow2D, SampleTypeEnum.k3Qk, Prepare: (record, mode) =>
        {
            record.ImagePP.SetValue("ImageMapLib", "TfaFlowAlgorithmName", "Radiology");
            record.ModeRecords.Add(new ModeRecord(ModeType.Tissue2D));
            if (mode.GetParameter(RecordParams.VMIOn, false))
                mode.RawInput.SetSampleType(SampleTypeEnum.Rgb32, 0.0);
        }),
        ["Flow3DCorrFilter"] = new Profile(ModeType.Flow3D, SampleTypeEnum.Flow3DRGB),
        ["FlowInterpolatingFilter"] = new Profile(ModeType.Flow2D, SampleTypeEnum.k3Qk),
        // The flow smoothing kernel of the box filter type, in beams, from the image resources.
        ["FlowSmoothFilter"] = new Profile(ModeType.Flow2D, SampleTypeEnum.k3Qk,
            Prepare: (record, mode) => record.ImagePP.SetValue("Flow_Spatial_Smoothing", "Box", 5)),
        // Contrast imaging: a CBI mode record; the boost runs only where the record turns its log stage on.
        // With HostRun/CbiBoost the host follows each image (data id 0) with the angle frame of its
        // boost pass (data id -1) and gives the boost its parameter block (record parameter 52032).
        ["CBIboost"] = new Profile(ModeType.CBI, Live: true, Prepare: (record, mode) =>
        {
            mode.SetParameter((RecordParams)62031, true);
            if (ResourceManager.GetValue("HostRun", "CbiBoost", false))
            {
                mode.GetTotalInputIds().Add(0);
                mode.GetTotalInputIds().Add(-1);
                mode.SetParameter((RecordParams)52032, new byte[] { 1 });
            }
        }),
        // The speckle filter's S-curve stage, from the image resources of the CBI section.
        ["CBISpeckleContrast"] = new Profile(ModeType.CBI, Live: true, Prepare: (record, mode) =>
        {
            record.ImagePP.SetValue("SpeckleContrastCBI", "CBISmf_Enable", true);
            record.ImagePP.SetValue("SpeckleContrastCBI", "CBIcontrast_Smf1", 50.0);
            record.ImagePP.SetValue("SpeckleContrastCBI", "CBIcontrast_Smf2", 150.0);
        }),
        // A sweep of two frames (HostRun/SweepFrames: of that many): the host's frame grabber gives
        // each live frame its place in the sweep. STIC stitching reads the acquisition frame rate
        // (25 a second) from the input's FramesPerVolume.
        ["VolumeFilter"] = new Profile(ModeType.Tissue2D, Live: true, RunMode: RunModeEnum.Normal, Prepare: (record, mode) =>
        {
            int sweep = ResourceManager.GetValue("HostRun", "SweepFrames", 2);
            SweepOfTwo(mode, sweep);
            mode.RawInput.SetParameter(RecordParams.FramesPerVolume, 25.0);
            mode.RawInput.SetSampleType(SampleTypeEnum.GrayScale, 0.0);
            mode.RawInput.SetParameter(RecordParams.VIS_TotalFrameCount, sweep);
            mode.RawInput.SetParameter(RecordParams.CurvedLinearGeometry, false);
            foreach (var name in new[] { RecordParams.PitchLateralDirection, RecordParams.PitchAxialDirection,
                         RecordParams.RadiusCurvatureLateralDirection, RecordParams.RadiusCurvatureElevationalDirection })
                mode.RawInput.SetParameter(name, 0.001);
        }),
        // Attenuation imaging cuts its ROI (degrees, depth) out of the tissue mode's frames: the live
        // frames are the tissue mode's, a 90 degree sector 8 deep.
        ["AtiFilter"] = new Profile(ModeType.ATI, Live: true, Prepare: (record, mode) =>
        {
            var tissue = new ModeRecord(ModeType.Tissue2D);
            record.ModeRecords.Add(tissue);
            tissue.SetParameter(RecordParams.Grid_DopplerStart, (float)(System.Math.PI / 2));
            tissue.SetParameter(RecordParams.Grid_DepthStart, 0f);
            tissue.SetParameter(RecordParams.Grid_DepthEnd, 8f);
            mode.SetParameter(RecordParams.ATI_Ref_LateralStart, 0f);
            mode.SetParameter(RecordParams.ATI_Ref_LateralWidth, 50f);
            mode.SetParameter(RecordParams.ATI_Ref_AxialStart, 4f);
            mode.SetParameter(RecordParams.ATI_Ref_AxialWidth, 5f);
            ((LiveModeRecord)mode).RealtimeProcessing += (sender, message) =>
            {
                foreach (var frame in (IReadableList<Frame>)message.Value)
                    tissue.RawInput.Add(frame);
            };
        }),
        // The volume takes the sample type of the frames the host declares on the input.
        ["Free3DVolumeFilter"] = new Profile(ModeType.Tissue2D,
            Prepare: (record, mode) => mode.RawInput.SetSampleType(SampleTypeEnum.GrayScale, 0.0)),
        ["FlowFree3DVolumeFilter"] = new Profile(ModeType.Flow2D, SampleTypeEnum.Rgb32, RunMode: RunModeEnum.FreeRun),
        ["FlowV3DVolumeFilter"] = new Profile(ModeType.Flow2D, SampleTypeEnum.Interleaved_UInt16, Live: true, RunMode: RunModeEnum.Realtime,
            Prepare: (record, mode) =>
            {
                SweepOfTwo(mode);
                mode.RawInput.SetParameter(RecordParams.OutputVolumeFrames, 2);
            }),
    };

    /// <summary>What the host reads back from a filter after its frames: the STIC split of a stitched volume.</summary>
    private static readonly Dictionary<string, System.Action<IProcessUnit, ModeRecord, string>> FiltersEnd =
        new Dictionary<string, System.Action<IProcessUnit, ModeRecord, string>>
    {
        ["VolumeFilter"] = (unit, mode, _) =>
        {
            if (mode.TryGetParameter(RecordParams.STIC_Resorted_Index, out int[] index))
                System.Console.Error.WriteLine("STIC split: {0} volumes of {1} slices, heart rate {2}, captured time {3}, slices by volume {4}",
                    mode.GetParameter<int>(RecordParams.STIC_Num_Vols_Post), mode.GetParameter<int>(RecordParams.STIC_Num_Slices_Post),
                    mode.GetParameter<int>(RecordParams.STIC_Current_Heart_Rate), mode.GetParameter<double>(RecordParams.STIC_Captured_Time),
                    string.Join(" ", index));
        },
    };

    /// <summary>
    /// The host's frame grabber numbers the frames of a sweep of two (or of the length given): each
    /// live frame gets its place (1, 2, 1, ...) before the units take it.
    /// </summary>
    private static void SweepOfTwo(ModeRecord mode, int length = 2)
    {
        int count = 0;
        ((LiveModeRecord)mode).RealtimeProcessing += (sender, message) =>
        {
            foreach (var frame in (IReadableList<Frame>)message.Value)
                frame.SetVolumeLocation(count++ % length + 1);
        };
    }
}
