namespace Alsaren.ProcessUnits.DisplayLib.PWVActivitor
{
    using System;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Process;
    using Alsaren.DataManager.ImageBuffer;

    /// <summary>
    /// Pulse-wave-velocity stage: turns each live IQ frame into the depths of the upper and lower
    /// vessel wall on every beam through the native library. Each output beam holds one
    /// (upper, lower) pair of floats in mm, the layout PWVModeDisp reads.
    /// </summary>
    public sealed class PWVActivitorImpl : Filter
    {
        private PWVAlgorithm _pwvAlgorithm;
        private PWVLibParams _algoArg;

        public PWVActivitorImpl(ImagePP imagePp)
            : base(imagePp)
        {
            ProcessUnitName = ProcessUnitNames.PWVActivitor;
            _outputSampleType = SampleTypeEnum.Float32bit;
        }

        public override void Disable()
        {
            base.Disable();
            _initialized = false;

            // Clearing the parameters makes the next SetupPWVLib differ from them, so the library
            // is initialized again after re-enabling.
            _algoArg = new PWVLibParams();

            if (_pwvAlgorithm != null)
            {
                _pwvAlgorithm.Dispose();
                _pwvAlgorithm = null;
            }
        }

        protected override void Dispose(bool disposeMe)
        {
            Disable();
        }

        public override bool Enable()
        {
            // Live frames only, as the other activitors.
            if (!FrameProcessing())
                return false;

            _pwvAlgorithm = new PWVAlgorithm(ImagePPRes);
            base.Enable();
            _initialized = false;
            if (!_outputProcessCache.SetParameter(RecordParams.FrameSampleType, _outputSampleType))
                throw new InvalidOperationException("PWV.Enable 1");
            _initialized = true;
            return true;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            if (!PreExecute(dmTimeStamp, out _, out _, getInput))
                return null;

            var inputGrid = _inputFrame.GridSize;
            // Two samples, upper and lower wall, per input beam.
            var outputFrame = SetupOutputFrame(_inputFrame.FrameTime, new IVector3D(2, inputGrid.Beams), _outputSampleType);
            if (outputFrame == null)
                return null;

            var ret = SetupPWVLib(_inputFrame.FrameTime, inputGrid, _inputFrame.VectorIncrement)
                      && _pwvAlgorithm.ProcessFrame(_inputFrame.FramePtr(), outputFrame.FramePtr());
            _geometryChanged = false;
            if (!ret)
            {
                outputFrame.Dispose();
                return null;
            }

            VerifyHeap(outputFrame, "PWV VerifyHeap");
            FinishFrameProcessing(outputFrame, true);
            return outputFrame;
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            return ProcessMgr.ParamResult.NotSupported;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
        {
            return ProcessMgr.ParamResult.NotSupported;
        }

        /// <summary>
        /// The library is initialized again only when the frame geometry or the depth range
        /// differs from the last set-up; false when it refuses the parameters.
        /// </summary>
        private bool SetupPWVLib(TimeStamp time, IVector3D gridSize, int inputVectorIncrement)
        {
            var startDepth = _modeRecord.GetDirectValue(RecordParams.DepthStart, time, 0d);
            var endDepth = _modeRecord.GetDirectValue(RecordParams.DepthEnd, time, startDepth);
            var arg = new PWVLibParams
            {
                SamplesPerLine = gridSize.Samples,
                LinesPerFrame = gridSize.Beams,
                InputLineBufferLength = inputVectorIncrement,
                StartDepth = (float)startDepth,
                // The samples cover the depth range evenly: 4 samples over 10 to 30 mm are 5 mm apart.
                SampleSpacing = gridSize.Samples > 0 ? (float)((endDepth - startDepth) / gridSize.Samples) : 0f
            };

            if (!_algoArg.Equals(arg))
            {
                if (!_pwvAlgorithm.Initialize(ref arg))
                    return false;
                _algoArg = arg;
            }
            return true;
        }
    }
}
