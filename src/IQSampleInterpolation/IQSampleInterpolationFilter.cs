/*
 * Upsamples each vector of an IQ frame along its samples, using a cached bicubic table. Enable and
 * SetDmrParamImpl both take the factor from the first entry of the spectrum draw mode array,
 * falling back to 1 when it is null or empty. Execute computes the target sample count, sets up an
 * output frame carrying the input's profile, and then either copies the data or calls
 * EnvBiCubic4Pwd. The BicubicCache it passes is rebuilt only when the sample counts change.
 * EnvBiCubic4Pwd loads each vector into a managed buffer, sums four weighted source samples per
 * lane, and writes the rounded, clamped results back.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.IQSampleInterpolation
{
    /// <summary>
    /// Raises the sample count of IQ frames by bicubic interpolation along each vector. The factor
    /// is the first entry of the spectrum draw mode, as the pulsed-wave processor takes it, and
    /// the target stays within MaxSamples; a factor of 1 or less copies the frame.
    /// </summary>
    public sealed class IQSampleInterpolationFilter : Filter
    {
        /// <summary>Frames at or above this sample count are not interpolated.</summary>
        public const int MaxSamples = 512;

        /// <summary>
        /// This is reused across frames. Update keeps the table while the source and target counts
        /// stay the same, so a steady stream builds it only once.
        /// </summary>
        private readonly BicubicCache _cache = new BicubicCache();
        /// <summary>
        /// A factor of 1 or less never resizes the frame.
        /// </summary>
        private int _sampleIncreaseTimes = 1;

        public IQSampleInterpolationFilter(ImagePP imagePp) : base(imagePp)
        {
            _initialized = false;
            ProcessUnitName = ProcessUnitNames.IqSampleInterpolator;
            _outputSampleType = SampleTypeEnum.IQ;
            CommandEntries.Add(DataMgrHelper.Make<int[]>(RecordParams.Dop_SpectrumDrawMode));
        }

        public override bool Enable()
        {
            base.Enable();
            var drawMode = _modeRecord.GetParameter<int[]>(RecordParams.Dop_SpectrumDrawMode, TimeStamp.LastTime);
            _sampleIncreaseTimes = drawMode != null && drawMode.Length > 0 ? drawMode[0] : 1;
            return true;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            if (!PreExecute(dmTimeStamp, out _, out _, getInput))
                return null;

            var gridSize = _inputFrame.GridSize;
            var targetGridSize = gridSize;
            // Example: 100 samples with factor 4 give min(512, 400) = 400, and 200 samples give
            // min(512, 800) = 512. A frame already at 512 or more keeps its count.
            if (_sampleIncreaseTimes > 1 && gridSize.Samples < MaxSamples)
                targetGridSize.Samples = Math.Min(MaxSamples, gridSize.Samples * _sampleIncreaseTimes);

            var outputFrame = SetupOutputFrame(_inputFrame.FrameTime, targetGridSize, _outputSampleType);
            if (outputFrame == null)
                return null;
            outputFrame.CopyProfile(_inputFrame);
            // Equal grids mean no resize was chosen, so the data is copied unchanged.
            if (targetGridSize == gridSize)
            {
                outputFrame.CopyFrameData(_inputFrame);
            }
            else
            {
                _cache.Update(gridSize.Samples, targetGridSize.Samples);
                EnvBiCubic4Pwd(_inputFrame, outputFrame, _cache);
            }
            FinishFrameProcessing(outputFrame);
            return outputFrame;
        }

        /// <summary>
        /// Fills every vector of the target from the same vector of the input through the cache's
        /// indices and weights. One-byte samples are interpolated as bytes; wider samples as
        /// 16-bit lanes (I and Q), each rounded and held within its range.
        /// </summary>
        public static void EnvBiCubic4Pwd(Frame input, Frame target, BicubicCache cache)
        {
            int sampleSize = input.SampleSize;
            // One-byte samples form a single lane. A 4-byte sample gives two 16-bit lanes at byte
            // offsets 0 and 2 within the sample.
            int lanes = sampleSize == 1 ? 1 : sampleSize / 2;
            // Vectors are limited by the smaller beam count of the two frames, and each Z slice
            // adds more vectors; a Z of 0 counts as 1.
            int vectors = Math.Min(input.GridSize.Beams, target.GridSize.Beams) * Math.Max(1, input.GridSize.Z);
            // This holds a whole input vector, including any padding up to VectorIncrement, so
            // every clamped index from the cache reads inside it.
            var source = new byte[input.VectorIncrement];
            var result = new byte[target.GridSize.Samples * sampleSize];
            var coefficients = cache.Coefficients;
            // This guards against a cache whose coefficient count differs from the frame's target
            // sample count.
            int samples = Math.Min(coefficients.Length, target.GridSize.Samples);
            for (int v = 0; v < vectors; v++)
            {
                Marshal.Copy(input.FramePtr() + v * input.VectorIncrement, source, 0, source.Length);
                for (int i = 0; i < samples; i++)
                {
                    var c = coefficients[i];
                    for (int lane = 0; lane < lanes; lane++)
                    {
                        double value = c.W0 * Read(source, c.Idx0, lane, sampleSize) + c.W1 * Read(source, c.Idx1, lane, sampleSize)
                            + c.W2 * Read(source, c.Idx2, lane, sampleSize) + c.W3 * Read(source, c.Idx3, lane, sampleSize);
                        // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5
                        // becomes 4.
                        Write(result, i, lane, sampleSize, (int)Math.Round(value));
                    }
                }
                // Only the filled samples are copied back; bytes beyond samples * sampleSize in
                // each target vector keep their previous contents.
                Marshal.Copy(result, 0, target.FramePtr() + v * target.VectorIncrement, samples * sampleSize);
            }
        }

        private static int Read(byte[] vector, int index, int lane, int sampleSize)
        {
            // A 16-bit lane is read as a signed value in the machine's byte order.
            return sampleSize == 1 ? vector[index] : BitConverter.ToInt16(vector, index * sampleSize + lane * 2);
        }

        private static void Write(byte[] vector, int index, int lane, int sampleSize, int value)
        {
            if (sampleSize == 1)
            {
                // Bicubic weights can overshoot the source range, so an interpolated 270 is stored
                // as 255 and -4 as 0.
                vector[index] = (byte)Math.Max(0, Math.Min(255, value));
            }
            else
            {
                // Wide lanes are likewise clamped to -32768..32767 before the two bytes are
                // written.
                short s = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
                BitConverter.TryWriteBytes(new Span<byte>(vector, index * sampleSize + lane * 2, 2), s);
            }
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            // No parameter is reported back to callers.
            return ProcessMgr.ParamResult.Unsupported;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            // Only the draw mode is accepted. Execute reads the factor on every call, so the new
            // value applies from the next frame.
            if (paramName != RecordParams.Dop_SpectrumDrawMode)
                return ProcessMgr.ParamResult.InvalidKey;
            // A param that is not an int[] throws here, while null gives a factor of 1.
            var drawMode = (int[])param;
            _sampleIncreaseTimes = drawMode != null && drawMode.Length > 0 ? drawMode[0] : 1;
            return ProcessMgr.ParamResult.Success;
        }
    }
}
