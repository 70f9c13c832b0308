using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    /// <summary>
    /// Smooths each steered frame along its vectors before the frames are compounded. Like the
    /// VFU transformer it works on the input frame in place: the smoothed samples replace the
    /// input's, the frame is stamped with this unit's level and returned, so the compounding
    /// filter keeps its frame (time, DataId) and a frame at this level passes untouched. Inside a
    /// compounding filter it has no level of its own and keeps the transformer's: there a frame
    /// no later than the last one smoothed of its acquisition (DataId) has been smoothed already,
    /// however often the filter gathers it again.
    /// </summary>
    public sealed class VFusionSmoothFilterImpl : Filter
    {
        /// <summary>
        /// Number of [1 2 1]/4 passes along each vector; 0 leaves the samples as they are.
        /// </summary>
        private int _smoothLevel;

        /// <summary>Time of the newest frame smoothed, by DataId.</summary>
        private readonly Dictionary<int, TimeStamp> _smoothedUntil = new Dictionary<int, TimeStamp>();

        public VFusionSmoothFilterImpl(ImagePP imagePp) : base(imagePp)
        {
            _initialized = false;
            ProcessUnitName = ProcessUnitNames.VFusionSmoothFilter;
            // The frame keeps its own sample type; no output type is published.
            _outputSampleType = SampleTypeEnum.Error;
            CommandEntries.Add(DataMgrHelper.Make<int>(RecordParams.SmoothFilterLevel));
        }

        public override bool Enable()
        {
            base.Enable();
            _smoothedUntil.Clear();
            // A level stored with the mode wins over the configured one.
            _smoothLevel = _modeRecord.GetParameter(RecordParams.SmoothFilterLevel,
                ImagePPRes.GetValue("VFusionSmoothFilter", "SmoothLevel", 0));
            return true;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            if (!PreExecute(dmTimeStamp, out _, out _, getInput))
                return null;
            // Already smoothed at this level: nothing more to do.
            if (_inputFrame.ProcessLevel == ProcessLevel ||
                _smoothedUntil.TryGetValue(_inputFrame.DataId, out var last) && _inputFrame.FrameTime <= last)
                return _inputFrame;

            var grid = _inputFrame.GridSize;
            int sampleSize = _inputFrame.SampleSize;
            int rowBytes = grid.Samples * sampleSize;
            int vectors = Math.Max(1, grid.Beams) * Math.Max(1, grid.Z);
            var row = new byte[rowBytes];
            var smoothed = new byte[rowBytes];
            var lockTarget = _inputFrame.FrameBuffer != null ? _inputFrame.FrameBuffer.SyncRoot : _mutex;
            lock (lockTarget)
            {
                for (int v = 0; v < vectors && _smoothLevel > 0; v++)
                {
                    IntPtr line = _inputFrame.FramePtr() + v * _inputFrame.VectorIncrement;
                    Marshal.Copy(line, row, 0, rowBytes);
                    for (int pass = 0; pass < _smoothLevel; pass++)
                    {
                        SmoothVector(row, smoothed, grid.Samples, sampleSize);
                        Array.Copy(smoothed, row, rowBytes);
                    }
                    Marshal.Copy(row, 0, line, rowBytes);
                }
                _inputFrame.ProcessLevel = Math.Max(ProcessLevel, _inputFrame.ProcessLevel);
                _smoothedUntil[_inputFrame.DataId] = _inputFrame.FrameTime;
            }
            return _inputFrame;
        }

        /// <summary>
        /// Like the VFU transformer it takes no realtime frames itself: the compounding filter runs
        /// it on the frames it gathers, and the frames go on to it unchanged.
        /// </summary>
        protected override void DMC_FrameEvent(DataManageMessage m) {}

        /// <summary>
        /// One [1 2 1]/4 pass, rounded, on each byte lane of the samples; the end samples use
        /// themselves in place of the missing neighbour. Example: 0, 40, 80 gives 10, 40, 70.
        /// </summary>
        private static void SmoothVector(byte[] input, byte[] output, int samples, int sampleSize)
        {
            for (int s = 0; s < samples; s++)
            {
                int prev = Math.Max(0, s - 1), next = Math.Min(samples - 1, s + 1);
                for (int lane = 0; lane < sampleSize; lane++)
                {
                    int sum = input[prev * sampleSize + lane] + 2 * input[s * sampleSize + lane] + input[next * sampleSize + lane];
                    output[s * sampleSize + lane] = (byte)((sum + 2) / 4);
                }
            }
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            if (paramName != RecordParams.SmoothFilterLevel)
                return ProcessMgr.ParamResult.InvalidPara;
            param = _smoothLevel;
            return ProcessMgr.ParamResult.Success;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            if (paramName != RecordParams.SmoothFilterLevel)
                return ProcessMgr.ParamResult.InvalidPara;
            // Negative levels count as off.
            _smoothLevel = Math.Max(0, (int)param);
            _modeRecord.SetParameter(RecordParams.SmoothFilterLevel, _smoothLevel);
            return ProcessMgr.ParamResult.Success;
        }
    }
}
