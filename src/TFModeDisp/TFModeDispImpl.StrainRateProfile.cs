using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    /// <summary>
    /// The strain-rate profile of a loop: the ROI segments are tracked from frame to frame over
    /// all frames, drift is compensated, velocities, volumes and VVI points are computed for the
    /// heart cycle the trigger times mark (the whole loop without two triggers). Between the
    /// end-diastole frames (the triggers) drift is then removed: for a vet product from each
    /// segment's radial displacement, which with its velocity replaces the segment's; otherwise
    /// from the global displacement of the human velocity calculation, whose velocity becomes
    /// every segment's radial velocity (the segments keep their displacement). The volumes are
    /// corrected by the AI end-systolic volume where the strain AI service gives one, and the
    /// result is parsed per frame time.
    /// </summary>
    public sealed partial class TFModeDispImpl
    {
        private SrTrackingResult ComputeStrainRateProfile(IReadableList<Tuple<NativeArray, TimeStamp>> srFrames, List<double> trigTimes)
        {
            return ComputeStrainRateProfile(srFrames, trigTimes, false);
        }

        private SrTrackingResult ComputeStrainRateProfileForVet(IReadableList<Tuple<NativeArray, TimeStamp>> srFrames, List<double> trigTimes)
        {
            return ComputeStrainRateProfile(srFrames, trigTimes, true);
        }

        /// <summary>Null without an ROI, the strain library or at least two frames.</summary>
        private unsafe SrTrackingResult ComputeStrainRateProfile(IReadableList<Tuple<NativeArray, TimeStamp>> srFrames, List<double> trigTimes, bool vet)
        {
            var frames = srFrames?.ToList();
            if (frames == null || frames.Count < 2 || _srRoiSegmentInfos == null || _srCmqLibProxy == null || _srSegCount <= 0)
                return null;

            var cycles = ParseHeartCycles(srFrames, trigTimes);
            int start = cycles.Count >= 2 ? cycles.First() : 0;
            int stop = cycles.Count >= 2 ? cycles.Last() : frames.Count - 1;
            if (stop <= start)
                return null;
            InitCalcParam(stop, start);

            var graphTransform = CreateGraphTransformParam();
            var viewPort = _graphTransformer.ViewPort;
            var imageSize = new IntSize(viewPort.Width, viewPort.Height);
            var roi = _srRoiSegmentInfos.InnerArray;
            var segments = new SegmentInfo[frames.Count * _srSegCount];
            Array.Copy(roi, 0, segments, 0, _srSegCount);
            var weights = new float[Math.Max(1, _srParam.pointsNumberPerLayer * 3 * frames.Count)];
            var region = GetCroppedRegion((SrViewType)_srView);

            // The tracked segments own the key nodes that segments points at until the result is parsed.
            var tracks = new List<CMQLibProxy.SegmentInfos>();
            _srPrevSegmentInfos = _srRoiSegmentInfos;
            fixed (float* weights0 = weights)
            {
                for (int i = 1; i < frames.Count; i++)
                {
                    if (!DealTwoFrame(frames[i], frames[i - 1], imageSize, viewPort, graphTransform, out var tracked, weights0, region))
                        return null;
                    tracks.Add(tracked);
                    Array.Copy(tracked.InnerArray, 0, segments, i * _srSegCount, _srSegCount);
                }
            }

            using var volumeInfos = new CMQLibProxy.SimpsonVolumeInfos(frames.Count);
            var vviPoints = CreateVviPoints(stop - start);
            float fps = _srParam.frameTime > 0 ? 1 / _srParam.frameTime : 0;
            // End diastole at each trigger frame, else at the first frame.
            var edFrames = cycles.Count >= 2 ? cycles.ToArray() : new[] { start };
            var displacement = new float[frames.Count];
            var velocity = new float[frames.Count];
            fixed (SegmentInfo* all = segments)
            fixed (CMQLibProxy.SimpsonVolumeInfo* volumes = volumeInfos.InnerArray)
            fixed (VecPoint* vvi = vviPoints)
            fixed (float* dispGlobal = displacement)
            fixed (float* velGlobal = velocity)
            {
                var cycle = all + start * _srSegCount;
                _srCmqLibProxy.DriftsCompensation(cycle, stop - start + 1, _srSegCount, roi);
                if (!_srCmqLibProxy.ValidateStrainData(cycle, ref _srParam))
                    return null;
                _srCmqLibProxy.CalcVolumeInfos(cycle, roi, ref _srParam, volumes + start);
                if (vet)
                    _srCmqLibProxy.CalcVelocityVet(cycle, _srParam, edFrames.Select(c => c - start).ToArray(), edFrames.Length, fps);
                else
                    _srCmqLibProxy.CalcVelocityHuman(cycle, _srParam, fps, dispGlobal + start, velGlobal + start);
                if (_srParam.supportVvi && vviPoints.Length > 0)
                    _srCmqLibProxy.CalcVvi(cycle, vvi, _srParam);
            }
            if (vet)
                CalcRvDispAndVel(segments, edFrames, frames.Count, fps, _srSegCount);
            else
                CalcLaGlobalDispAndVel(displacement, edFrames, fps, segments, _srSegCount, out _, out _);

            if (_strainAiService != null && CanProcessEsv)
            {
                // End systole: the frame of least volume in the cycle.
                int esvIndex = Enumerable.Range(start, stop - start + 1).MinBy(i => volumeInfos[i].Volume);
                var esv = CalculateEdvOrEsvByAi(frames[esvIndex].Item1, imageSize, viewPort, graphTransform, _srParam.cmPerPixel, SrVolumeType.Esv);
                CorrectVolumesByEsv(volumeInfos.InnerArray, esv, esvIndex, start, stop, _srParam.cmPerPixel, frames.Count);
            }

            var times = frames.Select(tuple => tuple.Item2.Time).ToList();
            var result = ParseToSrTrackingResult(times, segments, _srSegCount, viewPort, start, stop, volumeInfos.InnerArray, vviPoints, fps);
            _srPrevSegmentInfos = _srRoiSegmentInfos;
            tracks.ForEach(track => track.Dispose());
            return result;
        }
    }
}
