using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.Collections;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Interfaces;

/// <summary>
/// The host's services and its part in the optional measurement features of the 2D display, which
/// the resources of the parameters file switch on (OptionalFeatures/...).
/// </summary>
internal static partial class Profiles
{
    /// <summary>What the host does for a display after linking and parameters, before the first frame.</summary>
    private static readonly Dictionary<string, Action<IProcessUnit, ModeRecord>> DisplaysStart = new Dictionary<string, Action<IProcessUnit, ModeRecord>>
    {
        ["TFModeDisp"] = (u, m) =>
        {
            Callbacks(u, m);
            // The carotid detection answers with the contour of the parameters file (x, y pairs).
            var contour = m.GetParameter(RecordParams.AutoTgcDetectInfo, Array.Empty<int>());
            CarotidDetection.Answer = image => u.SetParam(m, RecordParams.AutoTgcDetectInfo, new CarotidDetectInfo
            {
                Changed = true,
                IsDetect = contour.Length > 0,
                FrameTime = image.LastFrameTime,
                Contour = contour.Chunk(2).Select(p => new DPoint(p[0], p[1])).ToArray(),
            });
            m.RenderRecord.TriggerCallbackEvent += (s, e) =>
            {
                if (e.Description == UpdateIdEnum.VesselTrackResult && e.Value is VesselTrackResult r)
                    Console.Error.WriteLine("vessel track: angle {0}, corners {1}", r.Angle, string.Join(" ", r.Vertexs.Select(p => $"({p.X},{p.Y})")));
            };
        },
    };

    /// <summary>
    /// The strain-rate profile of the loop: the scale of the view port (16 pixels = 1.6 cm), an ROI
    /// by three points (two segments), the triggers at the first and the last frame; each frame's
    /// segments are written to standard error.
    /// </summary>
    private static void StrainRate(IProcessUnit unit, ModeRecord mode)
    {
        var frames = mode.ProcessingOutput.Frames.ToList();
        mode.RenderRecord.RenderCaches[0].SetParameter(RecordParams.CoordTransformScaleForMeasure, new DVector3D(0.016, 0.016, 0));
        unit.SetParam(mode, TFMode.PinnedSegments, new[] { 1, 2 });
        unit.SetParam(mode, TFMode.StrainRateRoiPoints, new[] { new DPoint(2, 2), new DPoint(8, 2), new DPoint(8, 12) });
        object none = null, result = null;
        unit.CalcParameter(mode, RecordParams.StrainTrigTimes, new List<double> { frames[0].FrameTime.Time, frames[^1].FrameTime.Time }, ref none);
        var loop = new VList<Tuple<NativeArray, TimeStamp>>(frames.Select(f =>
        {
            var data = new NativeArray(f.AllocatedSize());
            Marshal.Copy(f.ToArray(), 0, data.Start, data.Length);
            return Tuple.Create(data, f.FrameTime);
        }));
        unit.CalcParameter(mode, RecordParams.StrainRateProfile, loop, ref result);
        if (result is not SrTrackingResult profile)
        {
            Console.Error.WriteLine("strain rate: no profile");
            return;
        }
        foreach (var (time, segments) in profile.TimeSegmentInfos)
            Console.Error.WriteLine("strain rate at {0:F2}: {1}", time, string.Join("; ", segments.Select(s =>
                $"segment {s.Id} first node ({s.KeyNodes[0].MyoPoint.X:F3},{s.KeyNodes[0].MyoPoint.Y:F3}) displacement {s.DisplacementR:F3} velocity {s.VelocityR:F3} volume {s.Volume:F4}")));
    }
}

/// <summary>The host's services, registered before it makes a unit.</summary>
internal static class HostServices
{
    public static void Register()
    {
        ServiceManager.Instance.AddService<IImageTransformer>(new ImageTransformer());
        ServiceManager.Instance.AddService<ICarotidDetectService>(new CarotidDetection());
    }
}

/// <summary>The host's carotid detection: each image pushed is answered through Answer, as the start sets it.</summary>
internal sealed class CarotidDetection : ICarotidDetectService
{
    public static Action<BitmapInfo> Answer { get; set; }

    public void PushOneImage(BitmapInfo bitmapInfo)
    {
        Console.Error.WriteLine("carotid detection: image {0} x {1} pushed", bitmapInfo.PixelWidth, bitmapInfo.PixelHeight);
        Answer?.Invoke(bitmapInfo);
    }
}
