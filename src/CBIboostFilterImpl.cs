/*
 * Implements the CBI boost frame filter, which also performs optional log compression. A frame
 * with a nonnegative DataId is log-compressed and emitted. A frame with DataId -1 is paired with a
 * neighbouring data frame, which is log-compressed and then combined with the -1 frame by the
 * native boost step. The log-compression switches are re-read from the mode record on every frame,
 * while the five-value parameter sets are loaded once in Enable. The gain is computed from the
 * live gain with a configurable arithmetic expression. Every result leaves through
 * FinishFrameProcessing, so Execute itself always returns null.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.Infrastructure;
using System.Data;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public sealed class CBIboostFilterImpl : Filter
    {
        readonly CBIboostAlgorithm _algo;
        readonly ImagePP _ipp;
        bool _cBILogEnable;
        float[] _cBILogParams;
        bool _tissueLogEnable;
        float[] _tissueLogParams;
        /// <summary>
        /// Fallback values in the order CDF, Max, Min, MU, CutOff, used when the image resource has
        /// no CBIParams entry.
        /// </summary>
        float[] _defaultCBIParams = { 0.7f, 250, 0, 30, 10 };
        float[] _defaultTissueParams = { 0.992f, 250, 1, 16, 11 };
        /// <summary>
        /// A format string in which {0} is replaced by a gain before the string is evaluated; the
        /// default "{0}" returns the gain unchanged.
        /// </summary>
        string _cBILogCompressionGainComputeExpression;
        string _tissueLogCompressionGainComputeExpression;
        /// <summary>
        /// Set through SetDmrParamImpl, and used as the gain input for non-tissue frames.
        /// </summary>
        float _liveGain = 0;
        /// <summary>
        /// Used only as an expression evaluator for ComputeGain.
        /// </summary>
        private DataTable _dataTable;
        readonly int _paramsLength = 5;

        public CBIboostFilterImpl(ImagePP imageRes)
            : base(imageRes)
        {
            ProcessUnitName = ProcessUnitNames.CBIboost;
            _outputSampleType = SampleTypeEnum.Unset;
            _algo = new CBIboostAlgorithm(imageRes);
            _ipp = imageRes;
            _cBILogEnable = false;
            _tissueLogEnable = false;

            _cBILogCompressionGainComputeExpression = ResourceManager.GetValue<string>("CBI", "CBILogCompressionGainComputeExpression", "{0}");
            _tissueLogCompressionGainComputeExpression = ResourceManager.GetValue<string>("CBI", "TissueLogCompressionGainComputeExpression", "{0}");

            _dataTable = new DataTable();

            _cBILogParams = new float[_paramsLength];
            _tissueLogParams = new float[_paramsLength];
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(Alsaren.DataManager.Base.DataModelBase dmObj, RecordParams name, out object param)
        {
            param = null;
            return ProcessMgr.ParamResult.IgnoredByProcess;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(Alsaren.DataManager.Base.DataModelBase dmObj, RecordParams name, object param)
        {
            // Only LiveGain is stored; it must arrive as a boxed float. Every name still reports
            // Success.
            switch (name)
            {
                case RecordParams.LiveGain:
                    _liveGain = (float)param;
                    break;
            }

            return ProcessMgr.ParamResult.Success;
        }

        private float ComputeGain(float liveGain, string computeExpression)
        {
            // For example, with expression "{0}*2" and gain 3, the string "3*2" evaluates to 6.
            var expression = string.Format(computeExpression, liveGain);
            var gain = _dataTable.Compute(expression, string.Empty);

            return float.Parse(gain.ToString());
        }

        unsafe protected override Frame Execute(TimeStamp dmTime, bool getInput)
        {
            lock (_mutex)
            {
                // get input frame, output uninitialized frame for executing algorithm
                bool firstFrame;
                bool inputChanged;
                if (!PreExecute(dmTime, out firstFrame, out inputChanged, getInput))
                    return null;
            }

            // Data frames are log-compressed (or passed through) and emitted directly.
            if (_inputFrame.DataId >= 0)
            {
                var outputFrame = LogCompressionExecute(_inputFrame);
                FinishFrameProcessing(outputFrame, true);
            }
            else if (_inputFrame.DataId == -1)
            {
                // A -1 frame carries no data of its own, so the nearest neighbour frame with a
                // DataId supplies the data to boost.
                var frame = _inputFrame.FindNeighbour(SearchTypeEnum.DataId, true, 1);

                // Without a usable neighbour nothing is emitted for this frame.
                if (frame == null || frame.DataId == -1)
                    return null;

                // The raw boost parameter block is read from the mode record.
                var cbiBoostParameters = _modeRecord.GetParameter<byte[]>((RecordParams)52032, null);

                // check if params are set
                if (cbiBoostParameters == null || cbiBoostParameters.Length == 0)
                {
                    // With no parameters, the neighbour frame is emitted uncompressed and
                    // unboosted.
                    FinishFrameProcessing(frame, true);
                    return null;
                }

                frame = LogCompressionExecute(frame);

                var outputFrame = SetupOutputFrame(frame.FrameTime, frame.GridSize, frame.SampleType);

                // Pinning keeps the byte array at a fixed address while the native call reads it
                // through the pointer.
                fixed (byte* p = cbiBoostParameters)
                {
                    // The -1 frame is passed as the angle data and the compressed neighbour as the
                    // frame data.
                    _algo.Process(_inputFrame.FrameAddress(), frame.FrameAddress(), outputFrame.FrameAddress(), _inputFrame.GridSize, new IntPtr(p));
                }

                FinishFrameProcessing(outputFrame, true);
            }

            // DataId values below -1 reach here without emitting anything.
            return null;
        }



        private Frame LogCompressionExecute(Frame inputFrame)
        {
            // When boost is enabled in the record, log compression is skipped and the input frame
            // is returned as it is.
            var isCBIBoostEnabled = _modeRecord.GetParameter<bool>(RecordParams.IsCBIboostEnabled, false);
            if (isCBIBoostEnabled)
                return inputFrame;

            _cBILogEnable = _modeRecord.GetParameter<bool>((RecordParams)62031, false);
            _tissueLogEnable = _modeRecord.GetParameter<bool>((RecordParams)62032, false);
            var enable = false;
            float compressionGain;
            float CBILogCDF;
            float CBILogMax;
            float CBILogMin;
            float CBILogCBIMU;
            float CBILogCutOff;
            var liveGain = _liveGain;
            var liveGainMax = _modeRecord.GetParameter<float>(ParamCategoryEnum.Input, RecordParams.LiveGainMax, 0);

            // Tissue Doppler frames use the tissue parameter set and derive their gain from
            // LiveGainMax rather than from the live gain.
            if (inputFrame.DataId == (int)SampleTypeEnum.TissueDop || inputFrame.DataId == (int)SampleTypeEnum.PreProTissueDop)
            {
                compressionGain = ComputeGain(liveGainMax, _tissueLogCompressionGainComputeExpression);
                CBILogCDF = _tissueLogParams[0];
                CBILogMax = _tissueLogParams[1];
                CBILogMin = _tissueLogParams[2];
                CBILogCBIMU = _tissueLogParams[3];
                CBILogCutOff = _tissueLogParams[4];
                enable = _tissueLogEnable;
            }
            else
            {
                compressionGain = ComputeGain(liveGain, _cBILogCompressionGainComputeExpression);
                CBILogCDF = _cBILogParams[0];
                CBILogMax = _cBILogParams[1];
                CBILogMin = _cBILogParams[2];
                CBILogCBIMU = _cBILogParams[3];
                CBILogCutOff = _cBILogParams[4];
                enable = _cBILogEnable;
            }

            // If the selected kind is switched off, the input frame is returned unchanged and no
            // output frame is allocated.
            if (!enable)
                return inputFrame;

            var outputFrame = SetupOutputFrame(inputFrame.FrameTime, inputFrame.GridSize, inputFrame.SampleType);

            // Max and Min are stored as floats but truncated to int here, so 250.9 becomes 250.
            _algo.ProcessCBILog(inputFrame.FrameAddress(), outputFrame.FrameAddress(), inputFrame.GridSize, CBILogCDF, (int)CBILogMax, (int)CBILogMin, CBILogCBIMU, CBILogCutOff, compressionGain);
            // Copies the input frame's profile so the compressed frame carries the same metadata.
            outputFrame.CopyProfile(inputFrame);

            return outputFrame;
        }

        public override bool Enable()
        {
            base.Enable();
            _initialized = false;

            if (!FrameProcessing())
            {
                return false;
            }

            // The filter accepts exact CBI mode, or any mode whose description contains the
            // CBISync text.
            if (!((_modeRecord.Kind()).Description == Alsaren.DataManager.Infrastructure.N.CBI
               || (_modeRecord.Kind()).Description.Contains(Alsaren.DataManager.Infrastructure.N.CBISync)))
            {
                Disable();
                return false;
            }

            _initialized = true;

            _cBILogEnable = _modeRecord.GetParameter<bool>((RecordParams)62031, false);
            _tissueLogEnable = _modeRecord.GetParameter<bool>((RecordParams)62032, false);

            var cbiArray = new System.Collections.Generic.List<float>();
            // Only the first five values are copied; the arrays were sized to _paramsLength in the
            // constructor.
            _ipp.GetParameter("CBILogCompression", "CBIParams", cbiArray, _defaultCBIParams);
            for (int i = 0; i < _paramsLength; i++)
                _cBILogParams[i] = cbiArray[i];

            _ipp.GetParameter("CBILogCompression", "TissueParams", cbiArray, _defaultTissueParams);
            for (int i = 0; i < _paramsLength; i++)
                _tissueLogParams[i] = cbiArray[i];

            return true;
        }

        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                _algo.Dispose();
                _dataTable.Dispose();
            }
        }
    }

}
