using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.Collections;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Interfaces;
using Xunit;

namespace DisplayLib.Tests
{
    /// <summary>
    /// The optional measurement features of the 2D display, switched on by OptionalFeatures
    /// resources; each test sets back the resources and services it set.
    /// </summary>
    public class MeasurementFeatureTests : NativeCallbackScope, IDisposable
    {
        private readonly List<string> _features = new List<string>();

        private void SwitchOn(string feature)
        {
            _features.Add(feature);
            ResourceManager.SetValue(ResourceGroups.OptionalFeatures, feature, 1);
        }

        void IDisposable.Dispose()
        {
            _features.ForEach(f => ResourceManager.SetValue(ResourceGroups.OptionalFeatures, f, 0));
            ServiceManager.Instance.AddService<IImageTransformer>(null);
            ServiceManager.Instance.AddService<ICarotidDetectService>(null);
            ServiceManager.Instance.AddService<IStrainAiService>(null);
            ServiceManager.Instance.AddService<IStatusInfoDisplay>(null);
            Dispose();
        }

        /// <summary>16 x 16, black but a 2 x 2 block of 200 on vectors 6 and 7, samples 4 + shift and 5 + shift.</summary>
        private static byte[] Block(int shift)
        {
            var data = new byte[16 * 16];
            foreach (var v in new[] { 6, 7 })
                foreach (var s in new[] { 4 + shift, 5 + shift })
                    data[v * 16 + s] = 200;
            return data;
        }

        // The block moves down 0, 2, 1, 3 pixels: every segment's radial displacement (and so the
        // global one, their mean) 0, 0.2, 0.1, 0.3 cm; without the straight drift from the first
        // to the last trigger frame 0, 0.1, -0.1, 0, velocity the next frame's change times 25:
        // 2.5, -5, 2.5. Human: the velocity of the global displacement for every segment, which
        // keeps its displacement and on the last frame its velocity (0.2 * 25). Vet: each
        // segment's displacement and velocity without drift (the last frame repeats it).
        [Theory]
        [InlineData(false, new[] { 0, 0.2, 0.1, 0.3 }, new[] { 2.5, -5, 2.5, 5 })]
        [InlineData(true, new[] { 0, 0.1, -0.1, 0 }, new[] { 2.5, -5, 2.5, 2.5 })]
        public void StrainRateProfileFollowsTheBlockWithoutDriftBetweenTheTriggers(bool vet, double[] displacement, double[] velocity)
        {
            SwitchOn(Root.StrainRate);
            var host = new TFModeDispTests.TwoDHost(16, 16);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            unit.SetParam(host.Mode, TFMode.IsVetProduct, vet);
            host.Mode.SetParameter(RecordParams.FrameRate, 25);
            host.PutFrame(0.04, new IVector3D(16, 16), Block(0));
            unit.Update(0.04);
            // 16 pixels are 1.6 cm; the ROI runs (2,2)-(8,2)-(8,12): two segments.
            host.Cache.SetParameter(RecordParams.CoordTransformScaleForMeasure, new DVector3D(0.016, 0.016, 0));
            unit.SetParam(host.Mode, TFMode.PinnedSegments, new[] { 1, 2 });
            unit.SetParam(host.Mode, TFMode.StrainRateRoiPoints, new[] { new DPoint(2, 2), new DPoint(8, 2), new DPoint(8, 12) });
            object value = null;
            unit.CalcParameter(host.Mode, RecordParams.StrainTrigTimes, new List<double> { 0.04, 0.16 }, ref value);
            var shifts = new[] { 0, 2, 1, 3 };
            var loop = new VList<Tuple<NativeArray, TimeStamp>>(shifts.Select((s, i) =>
            {
                var data = new NativeArray(256);
                Marshal.Copy(Block(s), 0, data.Start, 256);
                return Tuple.Create(data, new TimeStamp(0.04 * (i + 1)));
            }));

            unit.CalcParameter(host.Mode, RecordParams.StrainRateProfile, loop, ref value);

            var profile = Assert.IsType<SrTrackingResult>(value);
            var segments = profile.TimeSegmentInfos.Values.ToArray();
            Assert.Equal(4, segments.Length);
            for (int f = 0; f < 4; f++)
            {
                Assert.Equal(new[] { 1, 2 }, segments[f].Select(s => s.Id));
                Assert.Equal((2 + shifts[f]) / 16.0, segments[f][0].KeyNodes[0].MyoPoint.Y, 4);
                foreach (var segment in segments[f])
                {
                    Assert.Equal(displacement[f], segment.DisplacementR, 4);
                    Assert.Equal(velocity[f], segment.VelocityR, 3);
                }
            }
        }

        /// <summary>The host's strain AI, which finds no contour, and its status line.</summary>
        private sealed class NoContour : IStrainAiService, IStatusInfoDisplay
        {
            public string StatusKey { get; set; }
            public bool CanProcessEfContours => false;
            public void CardiacEventDetect(int sliceIndex, int frameCount, object imageFrames, double fps, out IReadableList<TimeStamp> edTimeStamps, out IReadableList<TimeStamp> esTimeStamps) => edTimeStamps = esTimeStamps = null;
            public int[][] DetectContours(object image, IntRect rect, int channels, bool isShortAxis, bool needSegment) => null;
            public int[] ProcessEfContours(object image, IntRect viewPort, int channels, object type) => null;
            public void SaveImageFile(int width, int height, object image, string path) { }
        }

        [Fact]
        public void StrainRateRoiWithoutPointsTellsWhereTheAiFindsNoContour()
        {
            SwitchOn(Root.StrainRate);
            var ai = new NoContour();
            ServiceManager.Instance.AddService<IImageTransformer>(new ImageTransformer());
            ServiceManager.Instance.AddService<IStrainAiService>(ai);
            ServiceManager.Instance.AddService<IStatusInfoDisplay>(ai);
            var host = new TFModeDispTests.TwoDHost(16, 16);
            IProcessUnit unit = host.Unit;
            Assert.True(unit.Initialize());
            host.PutFrame(0.04, new IVector3D(16, 16), Block(0));
            unit.Update(0.04);

            unit.SetParam(host.Mode, TFMode.PinnedSegments, new[] { 1, 2 });
            unit.SetParam(host.Mode, TFMode.StrainRateRoiPoints, new DPoint[0]);
            Assert.Equal("AutoDrawRoiFailed", ai.StatusKey);
        }

        /// <summary>The host's carotid detection: it answers each pushed image with the contour (2,3)-(12,6).</summary>
        private sealed class Detection : ICarotidDetectService
        {
            public Action<CarotidDetectInfo> Answer;
            public int Pushed;

            public void PushOneImage(BitmapInfo bitmapInfo)
            {
                Pushed++;
                var contour = new[] { new DPoint(2, 3), new DPoint(12, 3), new DPoint(12, 6), new DPoint(2, 6) };
                Answer(new CarotidDetectInfo { Changed = true, IsDetect = true, FrameTime = bitmapInfo.LastFrameTime, Contour = contour });
            }
        }

        private (TFModeDispTests.TwoDHost, Detection) CarotidHost(string feature)
        {
            SwitchOn(feature);
            var detection = new Detection();
            ServiceManager.Instance.AddService<IImageTransformer>(new ImageTransformer());
            ServiceManager.Instance.AddService<ICarotidDetectService>(detection);
            var host = new TFModeDispTests.TwoDHost(16, 16);
            detection.Answer = info => ((IProcessUnit)host.Unit).SetParam(host.Mode, RecordParams.AutoTgcDetectInfo, info);
            Assert.True(((IProcessUnit)host.Unit).Initialize());
            return (host, detection);
        }

        [Fact]
        public void CarotidAutoTgcEvensTheRowsOnceTheVesselIsDetected()
        {
            var (host, detection) = CarotidHost(Root.CarotidAutoTGC);
            IProcessUnit unit = host.Unit;
            unit.SetParam(host.Mode, RecordParams.AutoTGC, true);
            // Sample s (row s on the screen) is 160 - 8 s on every vector: the rows' mean is 100.
            var data = Enumerable.Range(0, 256).Select(i => (byte)(160 - 8 * (i % 16))).ToArray();
            host.PutFrame(0.04, new IVector3D(16, 16), data);
            unit.Update(0.04);
            var bitmap = host.Unit.BitmapInfo;
            Assert.Equal(160, bitmap.BackBuffer[1]);
            Assert.Equal(40, bitmap.BackBuffer[15 * bitmap.Stride + 1]);

            host.PutFrame(0.08, new IVector3D(16, 16), data);
            unit.Update(0.08);

            // Detected after the first frame, the second frame gets every row raised or lowered to 100.
            Assert.Equal(2, detection.Pushed);
            for (int y = 0; y < 16; y++)
                Assert.Equal(100, bitmap.BackBuffer[y * bitmap.Stride + 5 * 4 + 1]);
        }

        [Fact]
        public void VesselTrackingRaisesTheBoxOfTheDetectedContour()
        {
            var (host, detection) = CarotidHost(Root.VesselTrack);
            IProcessUnit unit = host.Unit;
            unit.SetParam(host.Mode, RecordParams.VesselTracking, true);
            var results = new List<VesselTrackResult>();
            host.Mode.RenderRecord.TriggerCallbackEvent += (s, e) => { if (e.Value is VesselTrackResult r) results.Add(r); };
            var data = Enumerable.Repeat((byte)90, 256).ToArray();

            host.PutFrame(0.04, new IVector3D(16, 16), data);
            unit.Update(0.04);
            Assert.Empty(results);
            host.PutFrame(0.08, new IVector3D(16, 16), data);
            unit.Update(0.08);

            // The contour (2,3)-(12,6) in the image of the whole view port: its box at angle 0.
            var result = Assert.Single(results);
            Assert.Equal(0, result.Angle);
            Assert.Equal(new[] { (2.0, 3.0), (12.0, 3.0), (12.0, 6.0), (2.0, 6.0) }, result.Vertexs.Select(p => (p.X, p.Y)));
            Assert.Equal(16, result.PixelWidth);
        }
    }
}
