/*
 * Base class for flow correlation filters. It creates the flow algorithm object and an output
 * cache, and at Enable time reads the per-mode algorithm resource and configures the lookup-table
 * proxy with the coded data types. Helper methods collect the edge filter code, thresholds, VMI
 * settings, motion factor and affine coefficients from the mode and render records for derived
 * classes. PropagateOutputSetting must run before Enable so that a power-only output also selects
 * RxRy power coding. Dispose disables the filter and releases the proxy and the algorithm.
 */
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using ModeType = Alsaren.DataManager.Modes.ModeType;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
    internal abstract class FlowCorrelationFilter : Filter
    {
        /// <summary> C++ Resource information retrieved from the ImagePP </summary>
        protected FlowCorrFilterAlgorithmResource _resource;

        /// <summary> Handy utility class for ImageLog transforms </summary>
        protected ImagelutProxy           _imgLutProxy;

        /// <summary> Which coded data type to use </summary>
        protected CDE_DataType          _codeDataType;

        /// <summary>
        /// Set to true when a power-only output setting is propagated for this filter's mode
        /// record, and never cleared in this class; Enable reads it to add RxRy power coding.
        /// </summary>
        protected bool                  _rxRyPowerInput;

        /// <summary>
        /// Flow algorithm object built by DopActivitor.Alg and owned by this filter; Dispose
        /// releases it.
        /// </summary>
        protected IFlowCorrFilterAlgorithm      cl;
        /// <summary> Holder of the User Parameters that are based off of the Display Mode </summary>
        protected FlowPreEncoderFilterParams    _flowPreCodeFilterParams;

        /// <summary> Current display mode of operation </summary>
        protected FImModesEnum                  _displayMode;
        /// <summary>
        /// Output cache built for the same Flow3DRGB sample type as this filter's output.
        /// </summary>
        protected readonly PersistenceOutputCache _outputCache;

        /// <summary>
        /// Nine zeros, used as the default motion affine when the render record has no temporal
        /// affine coefficients.
        /// </summary>
        private readonly float[] _emptyAffine;

        protected FlowCorrelationFilter(ImagePP imagePp) : base(imagePp)
        {
            cl = DopActivitor.Alg.CreateFlowCorrFilterAlgorithm(ImagePPRes);

            ProcessUnitName = ProcessUnitNames.FlowCorrFilter;
            _outputSampleType = SampleTypeEnum.Flow3DRGB;
            _outputCache = new PersistenceOutputCache(this, _outputSampleType);
            _displayMode = FImModesEnum.NONE;
            // FilterIndex 1 is copied into _resource below, so ReadAlgorithmResource reads
            // PowerEdgeValue from slot 1 of the array.
            _flowPreCodeFilterParams.FilterIndex = 1;
            _flowPreCodeFilterParams.PowerEdgeValue = 0; 

            _resource = new FlowCorrFilterAlgorithmResource
            {
                FilterIndex = _flowPreCodeFilterParams.FilterIndex
            };
            _emptyAffine = new float[9];
        }

        public override void PropagateOutputSetting(ModeRecord modeRecord, Alsaren.DataManager.Process.ProcessUnits.OutputSetting setting)
        {
            // Settings for other mode records leave the flag unchanged, but are still passed to
            // the base.
            if (_modeRecord== modeRecord)
            {
                // Check for the coded Power or RxRyPower.
                if (setting.SampleType == SampleTypeEnum.PowerOnlyRGB || setting.SampleType == SampleTypeEnum.PowerOnlyMapRGB)
                {
                    _rxRyPowerInput = true;
                }
            }
            base.PropagateOutputSetting(modeRecord, setting);
        }

        protected override void DMC_FrameRate()
        {
            // _codeDataType is zero until Enable runs, so a frame-rate change before Enable does
            // not touch the proxy.
            if (_codeDataType != 0 && _imgLutProxy != null)
                _imgLutProxy.SetParameterId(CodeCommandEnum.FrameRate, null, CDE_DataType.unknownDT);
        }

        /// <summary>
        /// Handle the Enable state, and process Setup for this Process
        /// </summary>
        public override bool Enable()
        {
            base.Enable();

            // Assume that the process must be setup for operation.
            _initialized = false;

            int     mode = _modeRecord.GetParameter<int>(RecordParams.ModeCount);
            // The resource is refreshed on every Enable, so a mode change takes effect here, and
            // PowerEdgeValue is copied into the filter parameters.
            DopActivitor.Alg.ReadAlgorithmResource_FlowCorrFilter(ImagePPRes, mode, ref _resource);
            _flowPreCodeFilterParams.PowerEdgeValue = _resource.PowerEdgeValue;

            // Force codeDataType to RGB
            _codeDataType = CDE_DataType.RGB48U | CDE_DataType.YuvOut;
            // With RxRy input the flags become RxRyP_RGB48U | RGB48U | YuvOut.
            if (_rxRyPowerInput)
                _codeDataType = CDE_DataType.RxRyP_RGB48U | _codeDataType;

            // The proxy is created once and reused by later Enable calls, so its record, data
            // types and mode records are set again each time.
            if (_imgLutProxy == null)
                _imgLutProxy = new ImagelutProxyImpl(ImagePPRes);

            _imgLutProxy.SetRecord(_record);
            _imgLutProxy.SetDataTypes(_codeDataType | CDE_DataType.TfaFlow | CDE_DataType.CDE_TFABFLOW2);

            // Handy objects
            _imgLutProxy.SetModeRecord(_modeRecord);
            _imgLutProxy.SetFlowModeRecord(_modeRecord);

            _imgLutProxy.Initialize(CDE_DataType.unknownDT | CDE_DataType.TfaFlow);
            return true;
        }

        /// <summary>
        /// Handle the Disable state
        /// </summary>
        public override void Disable()
        {
            if (_initialized)
            {
                if (_imgLutProxy != null)
                {
                    var changed = _imgLutProxy.ChangedTable(CodeTableEnum.Grayscale);
                }
            }

            base.Disable();
            if (_imgLutProxy != null)
            {
                // The proxy is cleared but kept, so the next Enable can reuse it; only Dispose
                // releases it.
                _imgLutProxy.Clear();
            }
        }

        /// <summary>
        /// Handle the IDispose pattern
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                // Disable runs after the base Dispose, so the proxy is cleared and then released,
                // and the algorithm's native handle is released last.
                Disable();
                if (_imgLutProxy != null)
                {
                    _imgLutProxy.Dispose();
                    _imgLutProxy = null;
                }
                cl.Dispose();
            }
        }

        /// <summary>
        /// Maps the edge filter name by exact, case-sensitive match: "None" gives 0, "ColorFlowCR"
        /// gives 1, and any other value, including "ColorFlowWK" or null, gives 2.
        /// </summary>
        protected int GetEdgeFilter()
        {
            int     EdgeFilter = 2;
            if ("None" == _resource.FlowEdgeFilter)
            {
                EdgeFilter = 0;
            }
            else if ("ColorFlowCR" == _resource.FlowEdgeFilter)
            {
                EdgeFilter = 1;
            }
            return EdgeFilter;
        }

        protected int GetDisplayTypePrimary()
        {
            int     DisplayTypePrimary = _modeRecord.GetParameter<int>(RecordParams.DisplayTypePrimary);
            return DisplayTypePrimary;
        }

        protected int GetEdgeThreshold()
        {
            // Uses 0 when the render record has no GreyThresh value.
            int     EdgeThreshold = _renderRecord.GetParameter(RecordParams.GreyThresh, 0);
            return EdgeThreshold;
        }

        protected VmiParams GetVmiParams()
        {
            // VMI is enabled only in the three smoothed power and angio modes, and then only if
            // VmiEnabled, which defaults to true, allows it; the coefficients are filled in either
            // way.
            return new VmiParams()
            {
                Enabled = (_displayMode == FImModesEnum.PWRMotionSmoothed ||
                           _displayMode == FImModesEnum.AngioSmoothed ||
                           _displayMode == FImModesEnum.DirPwrMotionSmoothed) &&
                          _modeRecord.GetParameter(RecordParams.VmiEnabled, true),
                Coef1 = _modeRecord.GetParameter(RecordParams.VmiCoeff1, 5),
                Coef2 = _modeRecord.GetParameter(RecordParams.VmiCoeff2, 5),
                Coef3 = _modeRecord.GetParameter(RecordParams.VmiCoeff3, 0.4f),
                DoLowPassFilter = _modeRecord.GetParameter(RecordParams.EnableVmiSubSampling, false),
                Scalingfactor = _modeRecord.GetParameter(RecordParams.VmiScalingFactor, 0.2f),
                Sigma = _modeRecord.GetParameter(RecordParams.VmiSigma, 0.5f),
            };
        }

        protected double GetMotionFactor()
        {
            // Uses 0 when the render record has no MotionFactor value.
            double factor = _renderRecord.GetParameter(RecordParams.MotionFactor, 0d);
            return factor;
        }

        protected AffineCorrectParams GetAffineCorrectParams(TimeStamp time)
        {
            // Fills a 9-element matrix with scales in [0] and [4], shifts in [2] and [5], and 1 in
            // [8]; e.g. xBmOffset 0.2 over yBmOffset 0.1 gives [0] = 2, and lateral offsets 3 and
            // 1 give [2] = (3 - 1) / 0.1 = 20.
            var flowAffine = new float[9];

            TryGetTimeFilterCoord(_modeRecord, out var frameAxialOffset, out _,
                out var frameLateralOffset, out _, out var xFmOffset, out var xBmOffset, time);
            // First throws InvalidOperationException when the record has no Tissue2D mode.
            var tissue2dRecord = _record.Modes.First(modeRecord => modeRecord.Kind() == ModeType.Tissue2D);
            TryGetTimeFilterCoord(tissue2dRecord, out var frameAxialOffset1, out _,
                out var frameLateralOffset1, out _, out var yFmOffset, out var yBmOffset, time);

            flowAffine[0] = (float)(xBmOffset / yBmOffset);
            var lateralShift = frameLateralOffset - frameLateralOffset1;
            flowAffine[2] = (float)(lateralShift / yBmOffset);
            flowAffine[4] = (float)(xFmOffset / yFmOffset);
            var axialShift = frameAxialOffset - frameAxialOffset1;
            flowAffine[5] = (float)(axialShift / yFmOffset);
            flowAffine[8] = 1;
            // Get previous affine information
            return new AffineCorrectParams()
            {
                FlowAffine = flowAffine,
                MotionAffine = _renderRecord.GetParameter(RecordParams.TemporalAffineCoefficients,
                    _emptyAffine, time, ParamCategoryEnum.Global)
            };
        }
    }
}
