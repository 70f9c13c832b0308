using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.URM
{
    /// <summary>
    /// Ultrasound localisation microscopy (URM) filter. Each input frame (one byte a sample, X
    /// samples down each of Y vectors) is searched for bubbles: samples at or above the
    /// localisation threshold that are the largest of their 3x3 neighbourhood. Every bubble adds
    /// one to the density image at its place; a bubble within the link distance of a bubble of the
    /// previous frame gives a velocity (distance in mm over the frame interval in s), a direction
    /// (+1 moving deeper, -1 moving up) and an angle (degrees 0..360, 0 across, 90 deeper) that are
    /// averaged per pixel. The images (Y pixels across, X rows down) are left on the URM record
    /// (URMParams), where the 2D display reads them, and the output frame shows the density,
    /// clipped at 255, laid out as the input.
    /// </summary>
    internal sealed class URMFilter : Filter
    {
        private RecordNativeArray _density;
        private RecordNativeArray _direction;
        private RecordNativeArray _velocity;
        private RecordNativeArray _angle;
        private RecordNativeArray _mask;
        private float[] _velocitySum;
        private float[] _directionSum;
        private float[] _angleSum;
        private int[] _linked;
        private List<(int X, int Y)> _lastBubbles = new List<(int X, int Y)>();
        private TimeStamp _lastTime;
        private bool _hasLast;
        private IVector3D _size;

        public URMFilter(ImagePP imagePp) : base(imagePp)
        {
            ProcessUnitName = ProcessUnitNames.URMFilter;
            _outputSampleType = SampleTypeEnum.GrayScale;
        }

        /// <summary>Samples from this value on can be bubbles.</summary>
        private int Threshold => ImagePPRes.GetValue("URMFilter", "LocalizationThreshold", 128);

        /// <summary>Largest step in pixels between frames that links two bubbles.</summary>
        private double LinkDistance => ImagePPRes.GetValue("URMFilter", "LinkDistance", 3.0);

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param)
        {
            param = null;
            return ProcessMgr.ParamResult.NotSupported;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
        {
            return ProcessMgr.ParamResult.NotSupported;
        }

        protected override ProcessMgr.UpdateResultEnum CanExecute()
        {
            if (!_initialized || !_visible)
                return ProcessMgr.UpdateResultEnum.NeedSetup;
            return ProcessMgr.UpdateResultEnum.OK;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            if (!GetInputFrame(dmTimeStamp, ref _inputFrame, false) || _inputFrame == null)
                return null;

            var size = _inputFrame.GridSize;
            if (_linked == null || _size.X != size.X || _size.Y != size.Y)
                Reset(size);

            var bubbles = Localize(_inputFrame);
            Accumulate(bubbles, _inputFrame.FrameTime);
            PublishImages();

            var output = SetupOutputFrame(_inputFrame.FrameTime, size, _outputSampleType);
            WriteDensity(output);
            FinishFrameProcessing(output, true);
            return output;
        }

        private void Reset(IVector3D size)
        {
            _size = size;
            int n = size.X * size.Y;
            _density = new RecordNativeArray(n * sizeof(float));
            _direction = new RecordNativeArray(n * sizeof(float));
            _velocity = new RecordNativeArray(n * sizeof(float));
            _angle = new RecordNativeArray(n * sizeof(float));
            _mask = new RecordNativeArray(n);
            _velocitySum = new float[n];
            _directionSum = new float[n];
            _angleSum = new float[n];
            _linked = new int[n];
            _lastBubbles.Clear();
            _hasLast = false;
        }

        /// <summary>The bubbles of the frame: X the vector (across), Y the sample (down).</summary>
        private List<(int X, int Y)> Localize(Frame frame)
        {
            int samples = frame.GridSize.X, vectors = frame.GridSize.Y, stride = frame.VectorIncrement;
            var data = new byte[stride * vectors];
            Marshal.Copy(frame.FrameAddress(), data, 0, data.Length);
            var bubbles = new List<(int X, int Y)>();
            int threshold = Threshold;
            for (int x = 0; x < vectors; x++)
            {
                for (int y = 0; y < samples; y++)
                {
                    int v = data[x * stride + y];
                    if (v < threshold || !IsPeak(data, stride, vectors, samples, x, y, v))
                        continue;
                    bubbles.Add((x, y));
                }
            }
            return bubbles;
        }

        /// <summary>No neighbour is larger, and equal neighbours before it (in scan order) win.</summary>
        private static bool IsPeak(byte[] data, int stride, int vectors, int samples, int x, int y, int v)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    int nx = x + dx, ny = y + dy;
                    if ((dx == 0 && dy == 0) || nx < 0 || ny < 0 || nx >= vectors || ny >= samples)
                        continue;
                    int n = data[nx * stride + ny];
                    if (n > v || (n == v && (dx < 0 || (dx == 0 && dy < 0))))
                        return false;
                }
            }
            return true;
        }

        private unsafe void Accumulate(List<(int X, int Y)> bubbles, TimeStamp time)
        {
            var density = (float*)_density.Start;
            double dt = _hasLast ? time - _lastTime : 0;
            double pixelX = _modeRecord.GetParameter(RecordParams.HorzLatPixelSize, 1.0);
            double pixelY = _modeRecord.GetParameter(RecordParams.VertAxialPixelSize, 1.0);
            double link = LinkDistance;
            foreach (var (x, y) in bubbles)
            {
                int i = y * _size.Y + x;
                density[i] += 1;
                if (dt <= 0)
                    continue;
                // The nearest bubble of the previous frame within the link distance is where it came from.
                double best = double.MaxValue;
                (int X, int Y) from = default;
                foreach (var last in _lastBubbles)
                {
                    double d = Math.Sqrt((x - last.X) * (x - last.X) + (y - last.Y) * (y - last.Y));
                    if (d < best)
                    {
                        best = d;
                        from = last;
                    }
                }
                if (best > link)
                    continue;
                double mx = (x - from.X) * pixelX, my = (y - from.Y) * pixelY;
                _velocitySum[i] += (float)(Math.Sqrt(mx * mx + my * my) / dt);
                _directionSum[i] += y > from.Y ? 1 : y < from.Y ? -1 : 0;
                _angleSum[i] += (float)((Math.Atan2(my, mx) * 180.0 / Math.PI + 360.0) % 360.0);
                _linked[i]++;
            }
            _lastBubbles = bubbles;
            _lastTime = time;
            _hasLast = true;
        }

        private unsafe void PublishImages()
        {
            var density = (float*)_density.Start;
            var velocity = (float*)_velocity.Start;
            var direction = (float*)_direction.Start;
            var angle = (float*)_angle.Start;
            var mask = (byte*)_mask.Start;
            for (int i = 0; i < _linked.Length; i++)
            {
                int n = _linked[i];
                velocity[i] = n > 0 ? _velocitySum[i] / n : 0;
                direction[i] = n > 0 ? _directionSum[i] / n : 0;
                angle[i] = n > 0 ? _angleSum[i] / n : 0;
                mask[i] = (byte)(density[i] > 0 ? 1 : 0);
            }

            DataModelBase record = _modeRecord;
            record.SetParameter(URMParams.DeneData, _density);
            record.SetParameter(URMParams.DirData, _direction);
            record.SetParameter(URMParams.VelData, _velocity);
            record.SetParameter(URMParams.AngleData, _angle);
            record.SetParameter(URMParams.URMMask, _mask);
            record.SetParameter(URMParams.Width, _size.Y);
            record.SetParameter(URMParams.Height, _size.X);
            record.SetParameter(URMParams.ResolutionData, 1.0);
            record.SetParameter(URMParams.ScaleOfPixel_x, _modeRecord.GetParameter(RecordParams.HorzLatPixelSize, 1.0));
            record.SetParameter(URMParams.ScaleOfPixel_y, _modeRecord.GetParameter(RecordParams.VertAxialPixelSize, 1.0));
        }

        private unsafe void WriteDensity(Frame output)
        {
            var density = (float*)_density.Start;
            var target = (byte*)output.FrameAddress();
            for (int x = 0; x < _size.Y; x++)
            {
                for (int y = 0; y < _size.X; y++)
                    target[x * output.VectorIncrement + y] = (byte)Math.Min(255f, density[y * _size.Y + x]);
            }
        }
    }
}
