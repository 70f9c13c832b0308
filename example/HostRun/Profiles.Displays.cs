using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;

internal static partial class Profiles
{
    /// <summary>The 2D and 3D display units.</summary>
    private static readonly Dictionary<string, Profile> Displays = new Dictionary<string, Profile>
    {
        // The 2D display tells tissue from flow by the mode kind its input cache carries.
        // For EFOV: 4 cm across the view, 2 cm deep; for the lung analysis 4 cm deep.
        ["TFModeDisp"] = new Profile(ModeType.Tissue2D,
            Prepare: (record, mode) =>
            {
                mode.ProcessingOutput.SetParameter(RecordParams.ModeType, mode.Kind());
                mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_START, 0.0);
                mode.ProcessingOutput.SetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_END, 0.02);
                // The scan depth the lung analysis is told: 4 cm.
                mode.ProcessingOutput.SetParameter(RecordParams.Depth, 0.04);
                TwoDRecords(record, mode);
            },
            Link: (unit, mode) =>
            {
                TwoDLink(unit, mode);
                mode.RenderRecord.RenderCaches[0].SetParameter(RecordParams.AQD_MAX_DISTANCE_AND_TIME, new DVector3D(0.04, 1));
                // The measure scale of the screen: the image is 4 cm wide and deep.
                mode.RenderRecord.RenderCaches[0].SetParameter(RecordParams.CoordTransformScaleForMeasure, new DVector3D(0.04, 0.04));
                // The lung analysis works on the frames the display keeps while scanning.
                if (mode.GetParameter(PostExplore.Color.LungPneumothorax, false) || mode.GetParameter(PostExplore.Color.LungBLine, false))
                    unit.SetRunMode(RunModeEnum.Live);
            }),
        // The 3D display takes a volume from the raw input; its scan depth comes from the cache.
        ["ThreeDDisp"] = new Profile(ModeType.Tissue3D, SampleTypeEnum.Byte, Prepare: (record, mode) =>
        {
            mode.RawInput.SetParameter(RecordParams.OrigoZ, 0.0);
            mode.RawInput.SetParameter(RecordParams.DepthStart, 0.01);
            mode.RawInput.SetParameter(RecordParams.DepthEnd, 0.07);
        }),
    };

    /// <summary>What the host asks of a display after its frames: the results of the measurements switched on.</summary>
    private static readonly Dictionary<string, Action<IProcessUnit, ModeRecord, string>> DisplaysEnd = new Dictionary<string, Action<IProcessUnit, ModeRecord, string>>
    {
        ["TFModeDisp"] = (unit, mode, _) =>
        {
            TwoDResults(unit, mode);
            if (ResourceManager.GetValue(ResourceGroups.OptionalFeatures, Root.StrainRate, 0) == 1)
                StrainRate(unit, mode);
            if (mode.GetParameter(PostExplore.Color.LungPneumothorax, false) || mode.GetParameter(PostExplore.Color.LungBLine, false))
            {
                unit.GetParam(mode, RecordParams.AI_LungPleuralLine, out var line);
                unit.GetParam(mode, RecordParams.AI_LungBLine, out var bLines);
                unit.GetParam(mode, RecordParams.AI_LungAutoPneumothoraxLevel, out var level);
                var points = ((PleuralLineDataInfo)line)?.Points ?? new List<PleuralLinePoint>();
                Console.Error.WriteLine("pleural line: {0}; B lines: {1}; pneumothorax levels: {2}",
                    string.Join(" ", points.Select(p => $"({p.X},{p.TopBorderY}-{p.Y}-{p.BottomBorderY})")),
                    ((BLineDataInfo)bLines)?.Lines.Count, string.Join(" ", (IEnumerable<int>)level ?? Array.Empty<int>()));
            }
            // The nuchal translucency in the box the user drew: the middle half of a 4 cm high view.
            if (ResourceManager.GetValue("Product-GeneralSpecification", "SupportAutoAlgorithms", 0) == 1)
            {
                object result = null;
                var run = unit.CalcParameter(mode, RecordParams.AM_MEASURE_NT, new[] { 0.04, 0, 0.25, 0.25, 0.75, 0.75 }, ref result);
                Console.Error.WriteLine("NT ({0}): {1}", run, result is DVector3D[] v
                    ? string.Join(" ", v.Select(p => $"({p.X:0.###},{p.Y:0.###},{p.Z:0.###})")) : "none");
            }
        },
    };
}
