/*
 * Turns ultrasound frames into viewport images and derives cardiac tracking data from them:
 * AI-contour Simpson volumes, frame-to-frame segment tracking through _srCmqLibProxy, ROI
 * segmentation and post-processing, and conversion of native segment records into managed tracking
 * results. Every use of _graphTransformer's SwGraphTransform methods here runs under _mutex.
 * DealTwoFrame tracks from _srPrevSegmentInfos and replaces it with the new result on success, so
 * frames must be fed in time order. FindRatStainOuter and AiRoiPostProcess both replace
 * _srRoiSegmentInfos, _srSegCount and _srLstSrSegmentInfo. The drift-compensation helpers rewrite
 * radial displacement and velocity in place in the frame-major segment array, and the VFetus
 * members decide whether fetal inference may run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Alsaren.Collections;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Process.Layout;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp

{
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        /// <summary>
        /// Transforms one frame into a viewport-sized buffer, converts it to a 3-channel image for
        /// the AI contour service, and runs the Simpson calculation on the contours. The returned
        /// info is initialized first, so a failed transform or a failed calculation yields an empty
        /// but usable result rather than null.
        /// </summary>
        private SrSimpsonVolumeInfo CalculateEdvOrEsvByAi(
            NativeArray frame, IntSize imageSize, IntRect viewPort,
            GraphTransformParam graphTransform, float cmPerPixel, SrVolumeType type)
        {
            var volumeInfo= new SrSimpsonVolumeInfo();
            volumeInfo.Init();

            // The buffer holds one element per pixel of imageSize.
            var imageLength = imageSize.Width * imageSize.Height;
            using (var finalArray = new NativeArray(imageLength))
            {
                // Zeroed so pixels the transform does not write read as zero.
                NativeMemory.MemZero(finalArray.Start, imageLength);

                // The target buffer starts at the viewport's top-left corner, so the viewport is
                // shifted to the origin; for example (100,50,400,300) becomes (0,0,400,300).
                var viewPortTr = viewPort;
                viewPortTr.Offset(-viewPort.Left, -viewPort.Top);

                bool trans;
                lock (_mutex)
                {
                    trans = _graphTransformer.SwGraphTransformTissue(graphTransform, frame, finalArray, viewPortTr);
                }

                if (!trans) return volumeInfo;
                // The image produced here is handed back to ArrayCache.Byte once contours and
                // volumes are computed.
                ConvertImageChannel(viewPort, finalArray, 3, out var image);
                var contourData =
                    _strainAiService.ProcessEfContours(image, viewPort, 3, type);

                var succeed = GetSimpsonVolumeCalculationResult(contourData, cmPerPixel, 20, out var layerXArray,
                    out var layerYArray, out var lengthStartArray, out var lengthEndArray, out var volumeArray);
                // Returned before the success check so the image is released on both paths.
                ArrayCache.Byte.Return(image);

                if (!succeed) return volumeInfo;
                // Index 0 holds x and index 1 holds y. Start (10,0) and end (40,40) give diff
                // (-30,-40) of length 50 pixels; at 0.02 cm per pixel the length is 1.0 cm.
                var diff = new DVector(lengthStartArray[0] - lengthEndArray[0], lengthStartArray[1] - lengthEndArray[1]);
                volumeInfo.Length = (float)diff.Length * cmPerPixel;
                volumeInfo.Volume = volumeArray[0];
                // Layer endpoints come in pairs: elements i and i+1 are the two ends of one layer,
                // so layer i/2 gets their pixel distance scaled to cm. The arrays must have even
                // length.
                for (var i = 0; i < layerXArray.Length; i += 2)
                {
                    var distance = new DVector(layerXArray[i] - layerXArray[i + 1], layerYArray[i] - layerYArray[i + 1]);
                    volumeInfo.LayerDiameters[i / 2] = (float)distance.Length * cmPerPixel;
                }
            }

            return volumeInfo;
        }

        /// <summary>
        /// Transforms the previous and current frames into zeroed viewport buffers, then asks the
        /// native tracker to move the segments in _srPrevSegmentInfos from the previous image onto
        /// the current one. On success the new segment set becomes _srPrevSegmentInfos for the next
        /// call and true is returned. Any failed transform or failed tracking returns false; if
        /// tracking itself fails, srDstSegmentInfos still holds the newly allocated set.
        /// </summary>
        private unsafe bool DealTwoFrame(Tuple<NativeArray, TimeStamp> currFrame, Tuple<NativeArray, TimeStamp> prevFrame,
            IntSize imageSize, IntRect viewPort, GraphTransformParam graphTransform, out CMQLibProxy.SegmentInfos srDstSegmentInfos,
            float* weights0,InterestRegion region = new InterestRegion())
        {
            srDstSegmentInfos = null;
            var prevArray = prevFrame.Item1;
            // tempArray is sized like the raw previous frame because it is fed to the transform as
            // a source.
            var prevLength = prevArray.Length;

            var imageLength = imageSize.Width * imageSize.Height;
            using (var tempArray = new NativeArray(prevLength))
            {
                using (var prevPPArray = new NativeArray(imageLength))
                {
                    using (var prevPPTPArray = new NativeArray(imageLength))
                    {
                        NativeMemory.MemZero(prevPPTPArray.Start, imageLength);

                        var viewPortTr = viewPort;
                        viewPortTr.Offset(-viewPort.Left, -viewPort.Top);
                        bool trans;
                        // Stays IntPtr.Zero unless Elastix is set; the tracker receives it either
                        // way.
                        IntPtr elasticArrayPtr = IntPtr.Zero;
                        lock (_mutex)
                        {
                            trans = _graphTransformer.SwGraphTransformTissue(graphTransform, prevArray, prevPPTPArray,
                                viewPortTr);
                            if (Elastix)
                            {
                                // A uniformly 255 source transformed with the same parameters
                                // fills prevPPArray, whose start is then passed to the tracker as
                                // elasticArrayPtr.
                                NativeMemory.MemSet(tempArray.Start, prevLength, 255);

                                // A failure here aborts the whole method even when the
                                // previous-frame transform succeeded; the lock statement still
                                // releases _mutex on this early return.
                                if (!_graphTransformer.SwGraphTransformTissue(graphTransform, tempArray,
                                    prevPPArray, viewPortTr)) return false;
                                elasticArrayPtr = prevPPArray.Start;
                            }
                        }

                        // A failed previous-frame transform skips the current frame entirely and
                        // ends at the final return false.
                        if (trans)
                        {
                            using (var currPPTSArray = new NativeArray(imageLength))
                            {
                                NativeMemory.MemZero(currPPTSArray.Start, imageLength);

                                // Shifts a fresh copy of the viewport to start at the origin,
                                // the same as for the previous frame.
                                viewPortTr = viewPort;
                                viewPortTr.Offset(-viewPort.Left, -viewPort.Top);
                                // The lock is taken again separately, so other users of
                                // _graphTransformer can run between the two transforms.
                                lock (_mutex)
                                {
                                    trans = _graphTransformer.SwGraphTransformTissue(graphTransform, currFrame.Item1,
                                        currPPTSArray, viewPortTr);
                                }

                                if (trans)
                                {
                                    srDstSegmentInfos=new CMQLibProxy.SegmentInfos(7);
									// The previous segment positions are read from
									// _srPrevSegmentInfos and the tracked positions are written
									// into srDstSegmentInfos; weights0 and region pass straight
									// through to the native call.
									if (!_srCmqLibProxy.CardiacMotionTracking(
										prevPPTPArray.Start, imageSize, _srPrevSegmentInfos.InnerArray,
										currPPTSArray.Start, imageSize, srDstSegmentInfos.InnerArray,
										srDstSegmentInfos.InnerArray.Length, _srSegCount,
										elasticArrayPtr, weights0, region))
										return false;
                                    _srPrevSegmentInfos = srDstSegmentInfos;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds per-frame segment lists, Simpson volume info and VVI point lists keyed by frame
        /// time. segmentInfoArray is frame-major, so frame i, segment j sits at i*srSegCount+j, and
        /// its frame count must equal times.Count or only an empty result is returned. volumeInfos
        /// needs an entry for every frame, and stop must be greater than start because the VVI
        /// group size divides by stop-start.
        /// </summary>
        private static SrTrackingResult ParseToSrTrackingResult(IReadOnlyList<double> times,
            SegmentInfo[] segmentInfoArray, int srSegCount, IntRect viewport, 
			int start,int stop, CMQLibProxy.SimpsonVolumeInfo[] volumeInfos, VecPoint[] vviPoints, float fps = 0)
        {
            var trackingResult = new SrTrackingResult();

            var frameCount = segmentInfoArray.Length / srSegCount;
            // With start 2, stop 5 and 30 points, each of frames 2, 3 and 4 receives a group of
            // 10.
            var vviPointsCount = vviPoints.Length / (stop-start);
            if (times.Count<=0 || times.Count != frameCount)
            {
                Logger.WriteLineError("ParseSrSegments error, time count:{0}, segmentArray count:{1}, SegCount:{2}.", times.Count, segmentInfoArray.Length, srSegCount);
                return trackingResult;
            }

            //相邻两帧 1->2 2->3 之间时间差
            var volume = volumeInfos[0].Volume;
            int j = 0;
            float volumeDifferential = float.NaN;
            float area = float.NaN;
			for (var i = 0; i < frameCount; i++)
            {
                volume = i >= start && i <= stop ? volumeInfos[i].Volume : volume;
                // Outside the range, area falls back to frame start's value rather than carrying
                // the last one.
                area = i >= start && i <= stop ? volumeInfos[i].area : volumeInfos[start].area;
                // The last frame has no successor, so it keeps the differential computed for the
                // frame before it. Inside the range the value is the volume change times fps; it
                // is 0 outside the range, and always 0 when fps is left at its default.
                if (i + 1 < frameCount)
                {
					volumeDifferential = i >= start && i + 1 <= stop ? (volumeInfos[i+1].Volume - volumeInfos[i].Volume) * fps : 0f;
                }
                var time = times[i];
                var segList = new VList<SrSegmentInfo>();
                for (var j2 = 0; j2 < srSegCount; j2++)
                {
                    // Each segment gets the frame-wide volume, differential and area copied onto
                    // it.
                    var info = ConvertToSrSegmentInfo(segmentInfoArray[i * srSegCount + j2], viewport);
                    info.Volume = volume;
                    info.VolumeDifferential = volumeDifferential;
					info.Area = area;
					segList.Add(info);
                }
                var simpsonVolumeInfo = ConvertToSrSimpsonVolumeInfo(volumeInfos[i]);

                trackingResult.TimeSegmentInfos.Add(time, segList);
                trackingResult.TimeSimpsonVolInfos.Add(time, simpsonVolumeInfo);

                // Frame stop gets no VVI group, so the groups consumed through j cover frames
                // start to stop-1 only.
                if (i >= start && i <= stop - 1) // 保证VVI最后一点是endo最后一点
                {
                    var vecList = new VList<VecPoint>();
                    for (int k = 0; k < vviPointsCount; k++)
                    {
                        // Normalization happens in place, so the caller's vviPoints array is
                        // changed too.
                        VecPoint.Normalize(ref vviPoints[j], viewport);
                        vecList.Add(vviPoints[j]);
                        j = j + 1;
                    }

                    trackingResult.VviPoints.Add(time, vecList);
                }
            }
            return trackingResult;
        }

        /// <summary>
        /// Copies the scalar strain, strain-rate, displacement and velocity fields, then reads
        /// SegNoPts key-node structs from native memory and normalizes each point against the
        /// viewport.
        /// </summary>
        private static unsafe SrSegmentInfo ConvertToSrSegmentInfo(SegmentInfo segmentInfo, IntRect viewport)
        {
            var segment = new SrSegmentInfo();
            segment.Id = segmentInfo.SegID;
            segment.StrainC = segmentInfo.SegStrainC;
            segment.StrainL = segmentInfo.SegStrainL;
            segment.StrainR = segmentInfo.SegStrainR;
            segment.StrainRateC = segmentInfo.SegStrainRateC;
            segment.StrainRateL = segmentInfo.SegStrainRateL;
            segment.StrainRateR = segmentInfo.SegStrainRateR;
            segment.DisplacementR = segmentInfo.SegDisplacementR;
            segment.DisplacementT = segmentInfo.SegDisplacementT;
            segment.VelocityR = segmentInfo.SegVelocityR;
            segment.VelocityT = segmentInfo.SegVelocityT;

            var keyNodeInfos = new List<KeyNodeInfo>();
            Logger.ForceWriteLineIf(_srDebug, "Strain: segId = {0}", segment.Id);
            for (int k = 0; k < segmentInfo.SegNoPts; k++)
            {
                // The k-th struct lies sizeof(KeyNodeInfo)*k bytes after KeyNodeInfoPtr, so that
                // pointer must be valid for SegNoPts entries; PtrToStructure copies each one into
                // a managed value.
                var tmp = (KeyNodeInfo)Marshal.PtrToStructure(segmentInfo.KeyNodeInfoPtr + sizeof(KeyNodeInfo) * k, typeof(KeyNodeInfo));
                NormalizeKeyNodeInfoPoints(ref tmp, viewport);
                keyNodeInfos.Add(tmp);
            }

            segment.KeyNodes = keyNodeInfos;
            return segment;
        }

        /// <summary>
        /// Logs the raw points when _srDebug is set, then normalizes the myocardial, endocardial
        /// and epicardial points in place through the ref parameter.
        /// </summary>
        private static void NormalizeKeyNodeInfoPoints(ref KeyNodeInfo keyNodeInfo, IntRect viewPort)
        {
            Logger.ForceWriteLineIf(_srDebug, "Strain: {0},{1}       {2},{3}        {4},{5}",
                keyNodeInfo.EpiPoint.X, keyNodeInfo.EpiPoint.Y, keyNodeInfo.MyoPoint.X, keyNodeInfo.MyoPoint.Y, keyNodeInfo.EndoPoint.X, keyNodeInfo.EndoPoint.Y);
            VecPoint.Normalize(ref keyNodeInfo.MyoPoint, viewPort);
            VecPoint.Normalize(ref keyNodeInfo.EndoPoint, viewPort);
            VecPoint.Normalize(ref keyNodeInfo.EpiPoint, viewPort);
        }
        /// <summary>
        /// Renders the current data-manager frame, segments it from the user ROI points with the
        /// native proxy, and stores viewport-normalized endo and epi outlines in _ratEndoPoints and
        /// _ratEpiPoints. When _smoothBound is set, the outlines are also resampled through
        /// AiRoiPostProcess and _srLstSrSegmentInfo is rebuilt from the result. Nothing changes if
        /// the transform fails.
        /// </summary>
        private void FindRatStainOuter()
        {
            var graphTransform = CreateGraphTransformParam();

            Logger.WriteLineInfo("FindRatStainOuter: _dataMgrTimeStamp={0}", _dataMgrTimeStamp.Time);
            var viewport = _graphTransformer.ViewPort;
            var imageSize = new IntSize()
            {
                Height = viewport.Height,
				//imageSize: Choose possible width or height dimensions **according to bitsPerPixel**
                Width = DisplaySetting.GetDisplaySpace(_graphTransformer.BitsPerPixel, viewport.Width)
            };
            using (var prevPPTSArray = new NativeArray(imageSize.Width * imageSize.Height))
            {
				//Fills up nativemem with 0, saver for strainpoints calc
				NativeMemory.MemZero(prevPPTSArray.Start, prevPPTSArray.Length);
                var viewportTr = viewport;
                viewportTr.Offset(-viewport.Left, -viewport.Top);
                bool trans;
                // Filled by the transform and then used to look up the pixel spacing.
                TimeStamp dataMgrTimeStamp = default(TimeStamp);
                lock (_mutex)
                {
                    trans = _graphTransformer.SwGraphTransform(graphTransform, prevPPTSArray, viewportTr, ref dataMgrTimeStamp,false);
                }

                if (trans)
                {
                    var cmPerPixel = GetCmPerPixel(dataMgrTimeStamp);
                    // Truncated to whole pixels; _mwt 10 with 0.05 cm per pixel gives 10/0.5 = 20.
                    var roiRadius = (int)(_mwt / (cmPerPixel * 10));

                    var srView = (SrViewType)_srView;
                    _srCmqLibProxy.CardiacInitialize(srView, _pinnedSegmentIds);

                    _srRoiSegmentInfos?.Dispose();
                    _srRoiSegmentInfos = new CMQLibProxy.SegmentInfos(7);
                    var segmentInfoArray = _srRoiSegmentInfos.InnerArray;
                    _srSegCount = 0;
                    // With _smoothBound, the output arrays are sized for five points per pinned
                    // segment instead of one per ROI point; entries past the copied ROI points
                    // stay zero.
                    var count = _srRoiPoints.Length;
                    if (_smoothBound)
                    {
                        count = _pinnedSegmentIds.Length * 5;
                    }
                    var roiVecPoints = new VecPoint[count];
                    var outVecPoints = new VecPoint[count];
                    _ratEndoPoints = new DPoint[count];
                    _ratEpiPoints = new DPoint[count];
                    for (var i = 0; i < _srRoiPoints.Length; i++)
                    {
                        roiVecPoints[i].X = (float)_srRoiPoints[i].X;
                        roiVecPoints[i].Y = (float)_srRoiPoints[i].Y;
                    }
                    // The input count is the real ROI point count, while count is the output
                    // capacity; _srSegCount receives the number of segments written.
                    _srCmqLibProxy.RatCardiacSegmentation(prevPPTSArray.Start, imageSize,
                        roiVecPoints, _srRoiPoints.Length, outVecPoints, segmentInfoArray, ref _srSegCount, _smoothBound, count, roiRadius);

                    var viewPortWidth = _graphTransformer.ViewPort.Width;
                    var viewPortHeight = _graphTransformer.ViewPort.Height;
                    // Stored as fractions of the viewport size, so x 200 in a 400-pixel-wide
                    // viewport becomes 0.5.
                    for (var i = 0; i < count; i++)
                    {
                        _ratEpiPoints[i] = new DPoint(outVecPoints[i].X / viewPortWidth,
                            outVecPoints[i].Y / viewPortHeight);
                        _ratEndoPoints[i] = new DPoint(roiVecPoints[i].X / viewPortWidth,
                            roiVecPoints[i].Y / viewPortHeight);
                    }

                    if (_smoothBound)// smooth bound on UI
                    {
						// Cleared before post-processing, so a failed post-process leaves the list
						// empty.
						_srLstSrSegmentInfo.Clear();
						var srNumRoiPts = _pinnedSegmentIds.Length * 5;
						var numOfItvPts = ResourceManager.GetValue("StrainRate", "NumOfItvPts", 20);
						// Points are flattened to interleaved integer x,y pairs with truncation;
						// (12.7, 5.2) becomes 12, 5.
						var intyPolar = roiVecPoints.SelectMany(point2D => new[] { (int)point2D.X, (int)point2D.Y }).ToArray();
						var extyPolar = outVecPoints.SelectMany(point2D => new[] { (int)point2D.X, (int)point2D.Y }).ToArray();


						var parms = new[] { intyPolar, extyPolar };

						// Both angle arguments are zero here, unlike AiRoiPostProcess, which
						// passes the stored input and rotate angles.
						if (!_srCmqLibProxy.AiRoiPostProcess(parms[0], parms[1], parms[0].Length, parms[1].Length,
							srNumRoiPts, numOfItvPts, segmentInfoArray, ref _srSegCount,0f,0f)) return;

						var segCount = _srSegCount;
						for (var i = 0; i < segCount; i++)
						{
							var srSegmentInfo = ConvertToSrSegmentInfo(_srRoiSegmentInfos[i], _graphTransformer.ViewPort);
							_srLstSrSegmentInfo.Add(srSegmentInfo);
						}
					}
                }
            }
        }

        /// <summary>
        /// Scales the normalized ROI endo and epi points back to viewport pixels, reversing the
        /// division done in FindRatStainOuter, and runs the native post-process with the stored
        /// angles into a fresh segment set. Only on success is _srLstSrSegmentInfo rebuilt.
        /// _srRoiEpiPoints must be at least as long as _srRoiPoints.
        /// </summary>
        private void AiRoiPostProcess()
        {
            var count = _srRoiPoints.Length;
            var roiPoints = new DPoint[count];
            var roiEpiPoints = new DPoint[count];

            // The old native segment set is disposed before being replaced, even if the
            // post-process later fails.
            _srRoiSegmentInfos?.Dispose();
            _srRoiSegmentInfos = new CMQLibProxy.SegmentInfos(7);
            var segmentInfoArray = _srRoiSegmentInfos.InnerArray;

            var viewPortWidth = _graphTransformer.ViewPort.Width;
            var viewPortHeight = _graphTransformer.ViewPort.Height;

            for (var i = 0; i < count; i++)
            {
                // A fraction of 0.25 in a 400-pixel-wide viewport maps back to x = 100.
                roiEpiPoints[i] = new DPoint(_srRoiEpiPoints[i].X * viewPortWidth,
                    _srRoiEpiPoints[i].Y * viewPortHeight);
                roiPoints[i] = new DPoint(_srRoiPoints[i].X * viewPortWidth, _srRoiPoints[i].Y * viewPortHeight);
            }

            var srNumRoiPts = _pinnedSegmentIds.Length * 5;
            var numOfItvPts = ResourceManager.GetValue("StrainRate", "NumOfItvPts", 20);
            var intyPolar = roiPoints.SelectMany(point2D => new[] { (int)point2D.X, (int)point2D.Y }).ToArray();
            var extyPolar = roiEpiPoints.SelectMany(point2D => new[] { (int)point2D.X, (int)point2D.Y }).ToArray();


            var parms = new[] { intyPolar, extyPolar };

            if (!_srCmqLibProxy.AiRoiPostProcess(parms[0], parms[1], parms[0].Length, parms[1].Length,
                srNumRoiPts, numOfItvPts, segmentInfoArray, ref _srSegCount, (float)_strainRoiInputAngle, (float)_strainRoiRotateAngle)) return;

            // Cleared only after success, so a failed post-process keeps the previous segment
            // list.
            _srLstSrSegmentInfo.Clear();
            var segCount = _srSegCount;
            for (var i = 0; i < segCount; i++)
            {
                var srSegmentInfo = ConvertToSrSegmentInfo(_srRoiSegmentInfos[i], _graphTransformer.ViewPort);
                _srLstSrSegmentInfo.Add(srSegmentInfo);
            }
        }

        /// <summary>
        /// Maps each trigger time to the index of the frame whose time GetNearestIndex picks, in
        /// trigger order. With fewer than two triggers there is not one full cycle, so an empty
        /// list is returned. Two triggers that land on the same frame produce a repeated index.
        /// </summary>
        private List<int> ParseHeartCycles(IReadableList<Tuple<NativeArray, TimeStamp>> srFrames, List<double> trigTimes)
        {
            var cycsFrames = new List<int>(); // 各心动周期首尾的帧index

            if (trigTimes == null || trigTimes.Count < 2) return cycsFrames;

            var times = srFrames.Select(tuple => tuple.Item2.Time).ToList();
            foreach (var trigTime in trigTimes)
            {
                var frameIndex = times.GetNearestIndex(trigTime);
                cycsFrames.Add(frameIndex);
            }

            return cycsFrames;
        }

        /// <summary>
        /// Copies the scalar fields, then reads LayerDiametersCount floats from the native pointer,
        /// so LayerDiameters must hold at least that many.
        /// </summary>
        private static unsafe SrSimpsonVolumeInfo ConvertToSrSimpsonVolumeInfo(CMQLibProxy.SimpsonVolumeInfo volumeInfo)
        {
            var simpsonVolumeInfo = new SrSimpsonVolumeInfo();
            simpsonVolumeInfo.Init();

            simpsonVolumeInfo.Length = volumeInfo.Length;
            simpsonVolumeInfo.Volume = volumeInfo.Volume;
            simpsonVolumeInfo.Differential = volumeInfo.VolumeDifferential;
            simpsonVolumeInfo.area = volumeInfo.area;

            var layerDiameterPtr = (float*)((IntPtr)volumeInfo.LayerDiametersStart).ToPointer();
            for (var i = 0; i < volumeInfo.LayerDiametersCount; i++)
            {
                simpsonVolumeInfo.LayerDiameters[i] = layerDiameterPtr[i];
            }

            return simpsonVolumeInfo;
        }

        /// <summary>
        /// For each segment, gathers the radial displacement across all frames, removes per-cycle
        /// drift using the ED frames, and writes the corrected displacement and velocity back in
        /// place. When the StrainRate/DumpData setting is on, the corrected series are also dumped.
        /// </summary>
        private static void CalcRvDispAndVel(SegmentInfo[] segmentInfoArray, IReadOnlyList<int> EDfrms, int frameCount, float FPS, int segCount)
        {
            var rvDisp = ResourceManager.GetValue("StrainRate", "DumpData", false);
            for (var segId = 0; segId < segCount; ++segId)
            {
                var disps = GetDisplacementOfSegment(segmentInfoArray, segId, segCount, frameCount).ToArray();
                Compensate_disps_drifts_vet(disps, EDfrms, FPS, out var disps_correct,out var velocities_correct);
                SetDispAndVelOfSegment(segmentInfoArray, segId, segCount, disps_correct, velocities_correct);
                if (rvDisp)
                {
                    DumpArray(disps_correct, $"disps_correct_{segId}");
                    DumpArray(velocities_correct, $"velocities_correct_{segId}");
                }
            }
        }

        /// <summary>
        /// A lazy iterator stepping through the frame-major array with stride segCount.
        /// </summary>
        private static IEnumerable<float> GetDisplacementOfSegment(SegmentInfo[] segmentInfoArray, int segIndex, int segCount, int frameCount)
        {
            for (int i = 0; i < frameCount; ++i)
            {
                yield return segmentInfoArray[i * segCount + segIndex].SegDisplacementR;
            }
        }

        /// <summary>
        /// Velocities are forward differences, one shorter than the displacements, so any frame
        /// past their end reuses the final velocity.
        /// </summary>
        private static void SetDispAndVelOfSegment(SegmentInfo[] segmentInfoArray, int segIndex, int segCount, float[] disps_correct, float[] velocities_correct)
        {
            var len = disps_correct.Length;
            for (var i = 0; i < len; ++i)
            {
                segmentInfoArray[i * segCount + segIndex].SegDisplacementR = disps_correct[i];
                if (i < velocities_correct.Length)
                {
                    segmentInfoArray[i * segCount + segIndex].SegVelocityR = velocities_correct[i];
                }
                else
                {
                    segmentInfoArray[i * segCount + segIndex].SegVelocityR = velocities_correct.Last();
                }
            }
        }

        /// <summary>
        /// Compensates one global displacement curve and writes the same per-frame velocity into
        /// every segment. Nothing is written when the array is null or too short for
        /// velocities_correct.Length frames. The final frame's velocity is left as it was, since
        /// there is one fewer velocity than frames.
        /// </summary>
        private static void CalcLaGlobalDispAndVel(float[] disps, IReadOnlyList<int> EDfrms, float FPS, SegmentInfo[] segmentInfoArray, int segCount, out float[] disps_correct, out float[] velocities_correct)
        {
            Compensate_disps_drifts_vet(disps, EDfrms, FPS, out disps_correct, out velocities_correct);
            if (segmentInfoArray == null || segmentInfoArray.Length < velocities_correct.Length * segCount) return;
            for (var si = 0; si < velocities_correct.Length; si++)
            {
                for (var segId = 0; segId < segCount; ++segId)
                    segmentInfoArray[si * segCount + segId].SegVelocityR = velocities_correct[si];
            }
        }

        /// <summary>
        /// Removes linear drift per heart cycle: within each span between consecutive ED frames,
        /// subtracts the straight line from the first to the last displacement so both ends become
        /// zero relative, then adds the offset that makes the ED frame read zero. Example: span
        /// values 0,2,5 give slope drift=5 over spanLength=2, so subtracted 0,2.5,5 and result 0,-0.5,0.
        /// </summary>
        private static void Compensate_disps_drifts_vet(float[] disps, IReadOnlyList<int> EDfrms, float FPS,
            out float[] disps_correct, out float[] velocities_correct)
        {
            if (disps == null)
            {
                disps_correct = new float[0];
                velocities_correct = new float[0];
                return;
            }
            // EDfrms must be non-empty, ascending and within disps; the first index is read
            // unguarded.
            var frame_num = disps.Length;
            var ed_num = EDfrms.Count;
            disps_correct = new float[disps.Length];
            // Frames before the first ED are offset so the first ED frame reads zero.
            for (var f = 0; f < EDfrms[0]; ++f)
            {
                disps_correct[f] = disps[f] - disps[EDfrms[0]];
            }

            var shift_sofar = -disps[EDfrms[0]];

            for (var iburst = 0; iburst < ed_num - 1; ++iburst)
            {
                // The span includes both ED frames, so its length is the frame gap plus one; a
                // repeated ED index gives a single-element span and spanLength becomes zero.
                var tmp_disps = disps.Skip(EDfrms[iburst]).Take(EDfrms[iburst + 1] - EDfrms[iburst] + 1).ToArray();
                var drift = tmp_disps.Last() - tmp_disps.First();
                var steps = Enumerable.Range(0, tmp_disps.Length);
                var spanLength = tmp_disps.Length - 1;

                var driftLine = steps.Select(p2 => drift * p2 / spanLength);

                tmp_disps = tmp_disps.Zip(driftLine, (o, p) => (o - p)).ToArray();
                var ct = 0;
                for (var i = EDfrms[iburst]; i <= EDfrms[iburst + 1]; ++i)
                {
                    disps_correct[i] = tmp_disps[ct++] + shift_sofar;
                }

                // The ED frame that closes this span is written again as the start of the next
                // span, and both writes give zero.
                shift_sofar = -disps[EDfrms[iburst + 1]];
            }

            // Frames from the last ED onward are only shifted, not detrended, so the last ED frame
            // reads zero.
            for (var i = EDfrms.Last(); i < frame_num; ++i)
            {
                disps_correct[i] = disps[i] + shift_sofar;
            }

            // Forward differences times FPS; displacements 1 then 3 at 50 FPS give velocity 100.
            // The result has one element fewer than disps_correct.
            velocities_correct = disps_correct.Skip(1).Zip(disps_correct.Take(disps_correct.Length - 1), (next, prev) => (next - prev) * FPS).ToArray();
        }

        #region VFetus
        /// <summary>
        /// Read from configuration on every access.
        /// </summary>
        private bool VFetusDebug => ResourceManager.GetValue("FactoryDebug", "VFetusDebug", false);

		/// <summary>
		/// Creates the AI model only when enabling and a proxy exists; the returned code is kept in
		/// _inferErrCode.
		/// </summary>
		private void OnInitializeVFetus(bool setEnable)
		{
			if (setEnable == false) return;
			if (_vFetusProxy != null)
			{
				_inferErrCode = _vFetusProxy.CreateAiModel();
			}
		}

		/// <summary>
		/// Inference is refused in the Default state, in current-frame-only mode when no
		/// measurement is running, under a slave process manager, and when BitmapInfo is null.
		/// Otherwise the proxy's InferEnabled flag decides.
		/// </summary>
		private bool CanDoInfer(bool doingMeasure)
		{
			if (_vFetusState == VFetusStatus.Default)
			{
				return false;
			}
			if (_vFetusState == VFetusStatus.RecognizeResultCurrentFrameOnly && !doingMeasure)
			{
				return false;
			}
			if (RenderManager.ProcessManager is ISlaveProcessManager || BitmapInfo == null) // excluding slave mode and codecs
			{
				return false;
			}
			return _vFetusProxy.InferEnabled;
		}
		#endregion
    }
} 
