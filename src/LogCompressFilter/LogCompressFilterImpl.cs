using System;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.LogCompressFilter
{
    /// <summary>
    /// Log compression of B-mode amplitude frames into 8-bit gray scale:
    /// out = 255 * ln(1 + Mu * in / inMax) / ln(1 + Mu), rounded, where inMax is the largest value
    /// of the input sample size (255 for bytes, 65535 for 16-bit samples). Mu is read from the
    /// image resource ("LogCompression" with the mode suffix, tag "Mu", default 30); a Mu of 0 or
    /// less maps linearly. With EnablePostLogCompress off the samples pass through (16-bit
    /// samples keep their high byte).
    /// </summary>
    internal sealed class LogCompressFilterImpl : Filter
    {
        private const string Section = "LogCompression";
        private double _mu = 30.0;
        private bool _enable = true;

        public LogCompressFilterImpl(ImagePP imagePp) : base(imagePp)
        {
            ProcessUnitName = ProcessUnitNames.LogCompressFilter;
            _outputSampleType = SampleTypeEnum.GrayScale;
            InitializeCommands();
        }

        private void InitializeCommands()
        {
            CommandEntries.AddRange(new[]
            {
                DataMgrHelper.Make<bool>(RecordParams.EnablePostLogCompress),
            });
        }

        public override bool Enable()
        {
            base.Enable();
            _initialized = false;

            _mu = ImagePPEx.GetValue(ImagePPRes, Section, GetImagePPSectionSuffix(_modeRecord), "Mu", 30.0);
            _enable = _modeRecord.GetParameter(RecordParams.EnablePostLogCompress, true);

            _initialized = true;
            return true;
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param)
        {
            param = null;
            if (name != RecordParams.EnablePostLogCompress)
                return ProcessMgr.ParamResult.NotSupported;
            param = _enable;
            return ProcessMgr.ParamResult.Success;
        }

        /// <summary>
        /// Only EnablePostLogCompress is taken; it is kept in the mode record too, so that a later
        /// Enable starts from it.
        /// </summary>
        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
        {
            if (name != RecordParams.EnablePostLogCompress)
                return ProcessMgr.ParamResult.NotSupported;
            _enable = Convert.ToBoolean(param);
            _modeRecord.SetParameter(RecordParams.EnablePostLogCompress, _enable);
            return ProcessMgr.ParamResult.Success;
        }

        protected override unsafe Frame Execute(TimeStamp dmTime, bool getInput)
        {
            lock (_mutex)
            {
                if (!PreExecute(dmTime, out _, out _, getInput))
                    return null;
            }

            var input = _inputFrame;
            var outputFrame = SetupOutputFrame(input.FrameTime, input.GridSize, _outputSampleType);
            if (outputFrame == null)
                return null;

            int sampleSize = input.SampleSize;
            double inMax = sampleSize >= 2 ? ushort.MaxValue : byte.MaxValue;
            double scale = _mu > 0 ? 1.0 / Math.Log(1 + _mu) : 0;
            int vectors = input.GridSize.Y * Math.Max(1, input.GridSize.Z);
            for (int v = 0; v < vectors; v++)
            {
                var inLine = (byte*)(input.FrameAddress() + v * input.VectorIncrement);
                var outLine = (byte*)(outputFrame.FrameAddress() + v * outputFrame.VectorIncrement);
                for (int s = 0; s < input.GridSize.X; s++)
                {
                    int x = sampleSize >= 2 ? ((ushort*)inLine)[s] : inLine[s];
                    if (!_enable)
                    {
                        outLine[s] = (byte)(sampleSize >= 2 ? x >> 8 : x);
                        continue;
                    }
                    double t = _mu > 0 ? Math.Log(1 + _mu * x / inMax) * scale : x / inMax;
                    outLine[s] = (byte)Math.Floor(255 * t + 0.5);
                }
            }

            FinishFrameProcessing(outputFrame, true);
            return outputFrame;
        }
    }
}
