namespace Alsaren.ProcessUnits.DisplayLib.FlowActivitor
{
    using System;
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.ParameterGroup;
    using Alsaren.DataManager.Process;
    using Alsaren.ProcessUnits.DisplayLib.DopActivitor;

    /// <summary>
    /// Colour-flow stage: turns each live IQ ensemble frame into a flow frame through the flow
    /// engine. Each input vector holds the ensemble's runs of samples one after another, so an
    /// output vector has the input samples divided by the ensemble size, 16 bits each.
    /// </summary>
    public sealed class FlowActivitorImpl : Filter
    {
        private const string WallFilterSection = "Flow_Wall_Filtering";

        private IFlowProcessingAlgorithm _flowAlgorithm;
        private CFMLibParams _algoArg;
        private string _logCompType;

        public FlowActivitorImpl(ImagePP imagePp)
            : base(imagePp)
        {
            ProcessUnitName = ProcessUnitNames.FlowActivitor;
            _outputSampleType = SampleTypeEnum.Interleaved_UInt16;
            // Made here so that parameters reach the engine before the first frame.
            _flowAlgorithm = Alg.FlowProcessingAlgorithm(imagePp);
        }

        public override void Disable()
        {
            base.Disable();
            _initialized = false;

            // Clearing the set-up makes the next frame initialize the engine again.
            _algoArg = new CFMLibParams();
            _logCompType = null;
        }

        protected override void Dispose(bool disposeMe)
        {
            Disable();
            if (_flowAlgorithm != null)
            {
                _flowAlgorithm.Dispose();
                _flowAlgorithm = null;
            }
        }

        public override bool Enable()
        {
            // Live frames only, as the other activitors.
            if (!FrameProcessing())
                return false;

            base.Enable();
            _initialized = false;
            if (!_outputProcessCache.SetParameter(RecordParams.FrameSampleType, _outputSampleType))
                throw new InvalidOperationException("Flow.Enable 1");
            _initialized = true;
            return true;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            if (!PreExecute(dmTimeStamp, out _, out _, getInput))
                return null;

            var time = _inputFrame.FrameTime;
            var inputGrid = _inputFrame.GridSize;
            var ensemble = Math.Max(1, _modeRecord.GetDirectValue(RecordParams.Processing_SizeOfPacket, time, 1));
            var outputGrid = new IVector3D(inputGrid.Samples / ensemble, inputGrid.Beams);
            var outputFrame = SetupOutputFrame(time, outputGrid, _outputSampleType);
            if (outputFrame == null)
                return null;

            // The flow mode picks the wall-filter settings, as it does for the colour look-up tables.
            var fImMode = _modeRecord.GetParameter(RecordParams.FImMode, default(FImModesEnum), time);
            var modeSuffix = ImagePPEx.GetModeSuffix((int)fImMode);
            var svdWallFilter = new SvdWallFilterParams
            {
                Enable = ImagePPEx.GetValue(ImagePPRes, WallFilterSection, modeSuffix, "WallfilterType", "ProjIIR") == "SVD",
                LowRank = ImagePPEx.GetValue(ImagePPRes, WallFilterSection, modeSuffix, "SVDLowRank", 0),
                HighRank = ImagePPEx.GetValue(ImagePPRes, WallFilterSection, modeSuffix, "SVDHighRank", 0)
            };
            var isNdrf = ImagePPEx.GetValue(ImagePPRes, WallFilterSection, modeSuffix, "NDRF", false);

            var arg = new CFMLibParams
            {
                SamplesPerVector = outputGrid.Samples,
                NumberOfVectors = outputGrid.Beams,
                EnsembleSize = ensemble,
                InputVectorIncrement = _inputFrame.VectorIncrement,
                OutputVectorIncrement = outputFrame.VectorIncrement,
                DisplayMode = (int)fImMode
            };
            var logCompType = ImagePPEx.GetValue(ImagePPRes, "Flow_Processing", modeSuffix, "LogCompType", string.Empty);

            // The engine is initialized again only when its set-up differs from the last one.
            var ret = true;
            if (!arg.Equals(_algoArg) || logCompType != _logCompType)
            {
                ret = _flowAlgorithm.Initialize(ref arg, logCompType);
                _algoArg = ret ? arg : new CFMLibParams();
                _logCompType = ret ? logCompType : null;
            }
            _geometryChanged = false;
            if (!ret)
            {
                outputFrame.Dispose();
                return null;
            }

            _flowAlgorithm.ProcessFrame(_inputFrame.FramePtr(), outputFrame.FramePtr(), 0, outputGrid.Beams, isNdrf, svdWallFilter);
            VerifyHeap(outputFrame, "Flow VerifyHeap");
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
            // Every parameter goes to the engine, which keeps those it knows; as for the Doppler
            // activitors, that does not make it the unit's own, and the unit takes none itself.
            _flowAlgorithm.SetParameter(name, param);
            return ProcessMgr.ParamResult.NotSupported;
        }
    }
}
