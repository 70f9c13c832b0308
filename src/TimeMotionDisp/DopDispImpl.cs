/*
 * Builds the Doppler strip of a time-motion display: it picks one non-audio reference mode by
 * index and renders its vectors into the render cache. Display parameters (invert, baseline, beam
 * angle, spectral average) are read in GetStateFromDataMgr from the mode record, render record and
 * render cache, with later sources overriding earlier ones. New values are committed in
 * CopyOtherParams and written back to those stores in SetStateToDataMgr. When the scan converter
 * initialises its geometry, PRF-dependent smoothing and sharpening weights and the tissue baseline
 * offset are computed, and TransferTissueVectors then filters or copies each vector. A parameter
 * get of AutoSpectralOptimize runs DopplerAutoscale under _mutex, and a get of
 * SpectralOptimizeMetaData returns the results as an array.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Controls;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.DopActivitor;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv;
using ProcessMgr;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    /// <summary>
    /// 多普勒图像显示与处理
    /// </summary>
    public class DopDispImpl : TimeMotionDisplayImpl
    {
        /// <summary>
        /// 多普勒Hole大小
        /// </summary>
        private const int DopplerHoleSize = 3;

        #region 成员

        /// <summary>
        /// 多普勒频谱调整
        /// </summary>
        private IAutoSpetrumOpt _aso;

        //是否进行频谱自动优化
        private bool _asoStatus;

        //频谱优化基线
        private double _asoBaseline;

        //频谱优化范围
        private double _asoVelocity;

        //是否翻转
        private bool _asoInvert;

        //是否时间偏移
        private bool _asoTime;

        //是否返回延时
        private bool _asoJustDelay;

        /// <summary>
        /// Converted velocity scales: ParseVelocityScales fills this from the CW options, while
        /// Enable and the third adjustment in DopplerAutoscale empty it. DopplerAutoscale returns
        /// false while it is empty.
        /// </summary>
        private float[] _asoVelocityScales;

        // spectral average
        private string _spectralAverage;

        // Vector rate based-Doppler smoothing value(ultrasonic)
        private int _dopplerSmoothing;

        // previous Doppler sharpening value
        private int _oldDopplerSharpening;

        // Vector rate based-Doppler sharpening value(CW)
        private int _dopplerSharpening;

        // Doppler smoothing value at Low PRF(A smoothing constant)
        private double _lowPrfSmoothing;

        // Doppler smoothing value at High PRF(only for tissue doppler)
        private double _highPrfSmoothing;

        // Low PRF value
        private double _lowPrf;

        // High PRF value
        private double _highPrf;

        // Vector rate Weight value(A smoothing constant)
        private double _vectorRateWeight;

        // Sharpening Weight value(A sharpening constant)
        private double _sharpeningWeight;

        // Doppler filtering ON/OFF
        private bool _doDopplerFiltering;

        // Weight lut for smoothing scale
        private readonly int[] _weightLut;

        // 垂直翻转
        private ProcessUnitParam<bool> _invert;

        // 基线位置
        private ProcessUnitParam<double> _baseline;

        // CW角度矫正
        protected ProcessUnitParam<double> AngleCorrection;

        /// <summary>
        /// 3D索引
        /// </summary>
        private readonly int _index;

        #endregion

        /// <summary>
        /// 多普勒图像显示处理器的构造函数
        /// </summary>
        /// <param name="index"></param>
        /// <param name="imagePp"></param>
        public DopDispImpl(int index, ImagePP imagePp)
            : base(ProcessUnitNames.DopDisp, CDE_DataType.e_DOPPLER, imagePp)
        {
            // Selects which non-audio reference mode this instance displays (see SetConnInputItem)
            // and is appended to the cache process name.
            _index = index;
            // Owned by this instance and released in Dispose.
            _aso = Alg.AutoSpetrumOpt(imagePp);
            // Sharpening table with 256 entries, rebuilt in TransferTissueVectors whenever the
            // sharpening value changes.
            _weightLut = new int[256];
            // Because the old and current sharpening both start at zero, the table is not rebuilt
            // until sharpening becomes nonzero. Until then EdgeEnhanceOperation receives the
            // zero-filled table.
            _oldDopplerSharpening = _dopplerSharpening = _dopplerSmoothing = 0;
        }

        protected override RunResult SetConnInputItem(ModeRecord modeRecord)
        {
            // base.SetConnInputItem(modeRecord) 需要使用 RenderRecord
            _renderRecord = modeRecord.RenderRecord;

            ModeRecord mode = null;
            // Audio modes are dropped before indexing, so the index counts only displayable
            // Doppler modes. For example, with reference modes [Doppler, DopplerAudio, Doppler],
            // index 1 selects the third entry. An index past the end leaves mode null, and null is
            // what the base method receives.
            var dopModes = modeRecord.RenderRecord.GetReferenceModes().Where(x => x.Kind() != ModeType.DopplerAudio).ToArray();
            if (_index < dopModes.Length)
            {
                mode = dopModes[_index];
            }

            return base.SetConnInputItem(mode);
        }

        /// <summary>
        /// 设置Render缓冲区，外部轮询循环前调用
        /// </summary>
        /// <param name="renderCache"></param>
        /// <returns></returns>
        protected override RunResult SetConnOutputItem(RenderCache renderCache)
        {
            // Reconnecting the same cache is a no-op. Switching to a different cache is allowed
            // only before initialisation and throws afterwards.
            if (_renderCache == renderCache)
            {
                return RunResult.Success;
            }
            if (_initialized)
            {
                throw new InvalidOperationException("Visualizer.SetConnOutputItem error 1");
            }
            _renderCache = renderCache;
            // The index suffix tells the caches of several instances apart, e.g. "<name>-1" for
            // the second.
            _renderCache.SetParameter(RecordParams.CacheProcessName,
                $"{ProcessUnitName.Name}-{_index}");
            return RunResult.Success;
        }
        /// <summary>
        /// 获取输入信息
        /// </summary>
        /// <param name="modeRecord"></param>
        /// <returns></returns>
        protected override ProcessingCache GetInputFromMode(ModeRecord modeRecord)
        {
            // Doppler display reads the raw input cache of the mode rather than a processed one.
            return modeRecord.RawInput;
        }
        protected override void CheckOtherParams()
        {
            base.CheckOtherParams();

            // An invert change rebuilds the bitmap before parameters are flagged as changed.
            if (_invert.Changed())
            {
                BitmapInit();
                ParamsChanged(false, true);
            }
        }

        /// <summary>
        /// 根据PRF调节SW的平滑和锐化参数
        /// </summary>
        /// <param name="dmTimeStamp"></param>
        private void ComputeDopplerFilteringParams(double dmTimeStamp)
        {
            // A PRF of 500 is used when the mode record does not carry one.
            double prf = 500.0;
            if (ModeRecords[0].TryGetParameter(RecordParams.PRF, out var value))
                prf = (double)value;

            // The viewport width in pixels scales timeSpeed below. A wider viewport gives a larger
            // timeSpeed and therefore keeps more of the smoothing.
            double coef = _viewPort.Right - _viewPort.Left;

            // This compares the PRF read above against the PRF thresholds; the PRF value is also
            // used in timeSpeed.
            if (prf < _lowPrf)
                _dopplerSmoothing = (int)(256 * _lowPrfSmoothing);
            else if (prf > _highPrf)
                _dopplerSmoothing = (int)(256 * _highPrfSmoothing);
            else
            {
                // Between the two PRF bounds the smoothing blends linearly. With the defaults 1500
                // and 7500 and a PRF of 4500, the ratio is 0.5 and the weight is 256 *
                // (0.5*0.3 + 0.5*0.75) = 134. A PRF below LowPRF uses the low-PRF constant alone
                // and a PRF above HighPRF uses the high-PRF constant alone, so this division
                // only runs when HighPRF is larger than LowPRF.
                var ratio = (prf - _lowPrf) / (_highPrf - _lowPrf);
                _dopplerSmoothing =
                    (int)(256 * (ratio * _highPrfSmoothing + (1 - ratio) * _lowPrfSmoothing));
            }

            // Example: with PRF 4500 (weight 134 from the interpolation above), VectorRateWeight
            // 0.25, a sweep of 2 and a viewport width of 800, timeSpeed is 800 / (4500 * 0.25 * 2)
            // ≈ 0.356.
            double timeSpeed = 1 /
                (prf * _vectorRateWeight * TimeMotionPixelCalculater.CurrentHorizontalSweep / coef);

            // The clamp means timeSpeed can only reduce the smoothing, never raise it. A zero PRF
            // or sweep divides by zero to +Infinity, and the clamp turns that into 1.
            if (timeSpeed > 1.0) timeSpeed = 1.0;
            // Continuing the example, 134 * 0.356 truncates to 47.
            _dopplerSmoothing = (int)(_dopplerSmoothing * timeSpeed);

            // Sharpening follows smoothing: 47 * 0.35 truncates to 16.
            _dopplerSharpening = (int)(_dopplerSmoothing * _sharpeningWeight);
        }

        protected override CopyParamResult CopyOtherParams(bool checkParams)
        {
            var result = base.CopyOtherParams(checkParams);

            // Both invert and baseline changes report a transition-parameter change, and an angle
            // change reports a CW scale change. These tests are evaluated before the DoTransaction
            // calls below.
            if (_invert.Changed() || _baseline.Changed()) result |= CopyParamResult.TransitionParmChange;
            if (AngleCorrection.Changed()) result |= CopyParamResult.CWDopScaleChange;

            _baseline.DoTransaction();
            AngleCorrection.DoTransaction();
            _invert.DoTransaction();

            return result;
        }

        /// <summary>
        /// 禁用处理器
        /// </summary>
        public override void Disable()
        {
            // Disabling restores the defaults: not inverted, baseline at mid-height (0.5), and
            // zero angle correction.
            base.Disable();
            _invert.Init(false);
            _baseline.Init(0.5);
            AngleCorrection.Init(0.0);
        }
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            // The optimiser is released only on an explicit dispose. Nulling it makes a second
            // dispose skip it.
            if (disposeMe)
            {
                if (_aso != null)
                {
                    _aso.Dispose();
                    _aso = null;
                }
            }
        }
        /// <summary>
        /// 自动调节频谱
        /// </summary>
        /// <returns></returns>
        private bool DopplerAutoscale()
        {
            // The optimiser state and the aso fields are read and written together under _mutex,
            // so a query cannot interleave with another autoscale run.
            lock (_mutex)
            {
                // Each run clears the delay flag, and only the short-data branch below sets it
                // again.
                _asoJustDelay = false;
                // An armed status starts a fresh adjustment sequence and disarms itself. Otherwise
                // the call counts as one more adjustment.
                if (_asoStatus)
                {
                    _aso.AutoSpetrumOptImplInit();
                    _asoStatus = false;
                }
                else _aso.prf_adj_count++;

                // After more than two adjustments the sequence stops: status is re-armed, the
                // optimiser is reset and the velocity scales are cleared. Later calls then return
                // false at the scale check until CW options are parsed again.
                if (_aso.prf_adj_count > 2)
                {
                    _asoStatus = true;
                    _aso.AutoSpetrumOptImplInit();
                    Array.Resize(ref _asoVelocityScales, 0);
                    return false;
                }

                if (!ModeRecords[0].TryGetParameter(RecordParams.WF, out var value)) return false;
                var wf = (double)value;
                double now = _dataMgrTimeStamp;
                // In stop (frozen) mode the window ends at the last displayed time instead of the
                // live data time.
                if (_runMode == RunModeEnum.Stop)
                {
                    now = LastScreenTime(InputProcessCaches[0]);
                }

                // Requests the one-second window of Doppler vectors that ends at now.
                InputProcessCaches[0].GetVectors(new TimeInterval(now - 1.0, now), out TmLineBuffer tmLineBuffer, GeomChangeEnum.Doppler);
                var tmval = 0;
                if (tmLineBuffer != null)
                {
                    tmval = tmLineBuffer.Vectors.Length;
                }
                if (tmval < 1)
                { //无多普勒信号
                    return false;
                }
                // If the vectors cover less than 0.95 s, there is not enough history yet. The
                // sample volume depth is converted with the same C / (4 * WF) factor used for the
                // new PRF below, the delay and time flags are set, and the call reports true.
                if (tmLineBuffer.Times[tmval - 1] - tmLineBuffer.Times[0] < (1 - 0.05))
                {
                    _asoJustDelay = true;
                    _asoVelocity = 0;
                    //spike测试--pulsewave speed显示为0而非sample deth---20120926
                    if (ModeRecords[0].TryGetParameter(RecordParams.SampleVolumeDepth, out value))
                        _asoVelocity = (double)value;
                    _asoVelocity = (_asoVelocity * DataManager.Utilities.AlgUtility.C) / (wf * 4.0);
                    _asoTime = true;
                    return true;
                }
                // The sample count per vector comes from the grid size of the latest frame.
                // Without a frame the run gives up, so the 512 default is never actually used.
                int samples = 512;
                var r = InputProcessCaches[0].GetFrame(TimeStamp.LastTime, true, (long)FrameFields.GridSize);
                if (r != null)
                {
                    samples = r.GridSize.Samples;
                }
                else
                    return false;

                // Vectors are stored row by row, so vector i begins at samples * i. With 256
                // samples, sample 5 of vector 2 lands at index 517.
                var tmValues = new uint[samples * tmval];

                for (int i = 0; i < tmval; i++)
                {
                    IntPtr p = tmLineBuffer.Vectors[i];
                    for (int j = 0; j < samples; j++)
                    {
                        int v = Marshal.ReadByte(p + j);
                        tmValues[samples * i + j] = (uint)v;
                    }
                }

                double cwnpwrf = 0.0;
                if (ModeRecords[0].TryGetParameter(RecordParams.CWSpectrumScale, out value))
                    cwnpwrf = (double)value;
                if (ModeRecords[0].TryGetParameter(RecordParams.FrameRate, out value)) { }
                // spike测试---帧相关---url: 20110815-114.123, 20110816-73.75
                float dop_scale = 40.0f;
                // The scale stays 40 up to a CW spectrum scale of 45 and then grows by 5 per unit.
                // For example, 50 gives 40 + 5 * 5 = 65.
                if (cwnpwrf > 45.0) dop_scale = (float)(40.0 + (cwnpwrf - 45.0) * 5.0);
                // Maps the baseline from [0, 1] to [-1, 1], so 0.5 becomes 0 and 0.75 becomes 0.5.
                float baseline = (float)(_baseline.Current * 2 - 1);

                if (!ModeRecords[0].TryGetParameter(RecordParams.SampleVolumeDepth, out value))
                    return false;
                // The sample volume depth and WF are passed by reference as floats, and the
                // optimiser may rewrite them together with the scale, baseline and sample count.
                var cw = (float)(double)value;

                if (!ModeRecords[0].TryGetParameter(RecordParams.WF, out value))
                    return false;
                var refValue = (float)(double)value;

                //计算prf和刻度
                // 无自适应，认为只有一个刻度，做自适应需要添加实现方法
                if (_asoVelocityScales.Length < 1) return false;
                var scalecount = _asoVelocityScales.Length;
                // ToArray passes a copy, so the optimiser cannot change the stored scales.
                var scales = _asoVelocityScales.ToArray();
                // URL: 20120329-120.95 (low CF)
                bool isHandled = _aso.AutoProcessSpetrumScale(tmValues,
                    ref dop_scale, scalecount, scales, ref baseline, ref refValue,
                    ref samples, ref cw, tmval, false);

                if (isHandled)
                {
                    // The message is fetched for the current adjustment count. Its invert flag is
                    // then replaced by the current display invert, so the baseline mirroring below
                    // follows the screen state. An offset of 0.3 becomes 0.7 when inverted.
                    SpectrumParmMsg spMsg = _aso.GetWhy(_aso.prf_adj_count);
                    _asoBaseline = spMsg.jiZhunXianOffset;
                    _asoInvert = spMsg.isInvert;
                    _asoInvert = _invert.Current;//modify in 20150724
                    if (_asoInvert) //如果是反相的，那么基线应该是1-基线值
                        _asoBaseline = 1 - _asoBaseline;
                    double newPRF = spMsg.new_prf;//只会跳一级
                    // The proposed PRF is turned into a velocity with the same C / (4 * WF) factor
                    // as the short-data case.
                    _asoVelocity = (newPRF * DataManager.Utilities.AlgUtility.C) / (wf * 4.0);
                    _asoTime = spMsg.isFlag;
                    // When the optimiser reports no further time comparison, status is re-armed so
                    // the next call starts a fresh sequence.
                    if (!_asoTime)
                    { //频谱参数已经调整过一次了
                        _asoStatus = true;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// 启用处理器
        /// </summary>
        /// <returns></returns>
        public override bool Enable()
        {
            // Enabling needs a first mode record. It empties the velocity scales, arms
            // auto-optimisation and resets the spectral average to "Peak" before enabling the
            // base. It returns true whatever the base call does.
            if (ModeRecords[0] == null) { return false; };
            Array.Resize(ref _asoVelocityScales, 0);
            _asoStatus = true;
            _spectralAverage = "Peak";
            base.Enable();
            return true;
        }

        /// <summary>
        /// 多普勒图像显示处理SW转换器
        /// </summary>
        /// <returns></returns>
        protected override TimeMotionGraphTransformBase GenerateSwGraphTransformer()
        {
            return new DopDispSwSconverter();
        }

        protected override RunResult GetStateFromDataMgr()
        {
            // Each render-cache value is read after the matching render-record value, so the cache
            // wins when both hold one. All values land in New and take effect only after
            // CopyOtherParams commits them.
            base.GetStateFromDataMgr();

            // 从Model
            if (ModeRecords[0].TryGetParameter<double>(ParamCategoryEnum.CoordinateTransform, RecordParams.BeamAngle,
                out var beamAngle))
            {
                // The beam angle comes from the mode record and is kept in radians.
                AngleCorrection.New = beamAngle;
            }

            // 从RenderRecord
            if (_renderRecord.TryGetParameter<double>(ParamCategoryEnum.CoordinateTransform,
                RecordParams.DepthStart, out var depthStart))
            {
                // The baseline is read as DepthStart from the render record and then as
                // DSCTgtBaseline from the render cache, which overrides it.
                _baseline.New = depthStart;
            }

            // 刷新时虽然修改，但并未提交。
            if (_renderCache.TryGetParameter<double>(ParamCategoryEnum.CoordinateTransform,
                RecordParams.DSCTgtBaseline, out depthStart))
            {
                _baseline.New = depthStart;
            }

            if (_renderRecord.TryGetParameter<bool>(ParamCategoryEnum.CoordinateTransform,
                RecordParams.Invert, out var invert))
            {
                _invert.New = invert;
            }

            if (_renderCache.TryGetParameter<bool>(ParamCategoryEnum.CoordinateTransform,
                RecordParams.Invert, out invert))
            {
                _invert.New = invert;
            }

            if (_renderRecord.TryGetParameter<string>(ParamCategoryEnum.CoordinateTransform,
                RecordParams.SpectralAverage, out var average))
            {
                _spectralAverage = average;
            }

            if (_renderCache.TryGetParameter<string>(ParamCategoryEnum.CoordinateTransform,
                RecordParams.SpectralAverage, out average))
            {
                _spectralAverage = average;
            }

            // 参数变化
            ParamsChanged(true, true);
            return RunResult.Success;
        }

        protected override bool IsVerticalInvert()
        {
            // 是否垂直翻转
            return _invert.Current;
        }

        /// <summary>
        /// Filtering weights are recomputed only when filtering is enabled, but the tissue baseline
        /// offset is set on every geometry initialisation.
        /// </summary>
        protected override void OnSwSconverterOnSwSconvGeoInited(object sender, SconvGeoInitArgs sconvGeoInitArgs)
        {
            if (_doDopplerFiltering)
                ComputeDopplerFilteringParams(sconvGeoInitArgs.DmTime);
            // 增加一个Tissue参数，用以表示在2D图象中，maxtissue line 相对于视口顶部的偏移（像素为单位）
            SwSconvInitBaseline(sconvGeoInitArgs.DmTime);
        }

        private void ParseVelocityScales(string s)
        {
            // An empty string, or a missing WF, leaves the existing scales untouched.
            if (string.IsNullOrEmpty(s)) return;

            if (!ModeRecords[0].TryGetParameter(RecordParams.WF, out var value)) return;
            var wf = (double)value;

            // Scales are space-separated numbers parsed with the invariant culture. Each one
            // becomes 4 * v * WF / 1540. With WF 2.5e6, "0.5 1.0" yields about 3246.75 and
            // 6493.51.
            var velocityScales = s.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            var count = velocityScales.Length;
            Array.Resize(ref _asoVelocityScales, count);
            for (int i = 0; i < count; i++)
            {
                double velocityScale = Convert.ToDouble(velocityScales[i], CultureInfo.InvariantCulture);
                _asoVelocityScales[i] = (float)(4 * velocityScale * wf / 1540.0);
            }
        }


        /// <summary>
        /// 读取资源
        /// </summary>
        protected override void ReadResources()
        {
            // Each default applies when the DopDisp resource lacks the key. The PRF defaults 1500
            // and 7500 are the interpolation bounds used in ComputeDopplerFilteringParams.
            base.ReadResources();

            _doDopplerFiltering = ResourceManager.GetValue<bool>("DopDisp", "DopplerFiltering", true);
            _vectorRateWeight = ResourceManager.GetValue<double>("DopDisp", "VectorRateWeight", 0.25);
            _sharpeningWeight = ResourceManager.GetValue<double>("DopDisp", "SharpeningWeight", 0.35);
            _lowPrf = ResourceManager.GetValue<double>("DopDisp", "LowPRF", 1500.0);
            _highPrf = ResourceManager.GetValue<double>("DopDisp", "HighPRF", 7500.0);
            _lowPrfSmoothing = ResourceManager.GetValue<double>("DopDisp", "LowPRFSmoothing", 0.75);
            _highPrfSmoothing = ResourceManager.GetValue<double>("DopDisp", "HighPRFSmoothing", 0.3);
        }
        protected override void SetStateToDataMgr()
        {
            // Writes the pending (New) values, mirroring the reads in GetStateFromDataMgr. The
            // angle goes to the mode record and the render cache. The baseline is written as
            // DepthStart to the mode record and render record, and as DSCTgtBaseline to the render
            // cache.
            base.SetStateToDataMgr();

            // 修改Model
            ModeRecords[0].SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.BeamAngle,
                AngleCorrection.New);

            _renderCache.SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.BeamAngle,
                AngleCorrection.New); // 读取了修改后的角度

            ModeRecords[0].SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.DepthStart,
                _baseline.New);

            // 修改RenderRecord
            _renderRecord.SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.DepthStart,
                _baseline.New);

            _renderCache.SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.DSCTgtBaseline,
                _baseline.New);

            _renderRecord.SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.Invert,
                _invert.New);

            _renderCache.SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.Invert,
                _invert.New);

            _renderRecord.SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.SpectralAverage,
                _spectralAverage);

            _renderCache.SetParameter(ParamCategoryEnum.CoordinateTransform,
                RecordParams.SpectralAverage,
                _spectralAverage);
        }

        protected override ParamResult SpecificGetDmrParam(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            ParamResult result = ParamResult.WrongParam;
            // Names not listed here return WrongParam with a null value, while the CW scale names
            // explicitly return InvalidMethod.
            switch (paramName)
            {
                case RecordParams.Invert:
                    param = _invert.New;
                    result = ParamResult.Success;
                    break;
                case RecordParams.BeamAngle:
                    // The angle is stored in radians but reported in degrees, so 0.5236 reads back
                    // as about 30.0.
                    param = AngleCorrection.New * 180.0 / Math.PI;
                    result = ParamResult.Success;
                    break;
                case RecordParams.SpectralAverage:
                    param = _spectralAverage;
                    result = ParamResult.Success;
                    break;
                case RecordParams.AutoSpectralOptimize:
                    // Reading this parameter runs a full autoscale pass as a side effect, and the
                    // value is its success flag.
                    var asostatus = DopplerAutoscale();
                    param = asostatus;
                    result = ParamResult.Success;
                    break;
                case RecordParams.SpectralOptimizeMetaData:
                    // The array order is fixed: baseline, invert, velocity, time flag and delay
                    // flag, with the booleans as 0 or 1.
                    double[] asoParam = new double[5];
                    asoParam[0] = Convert.ToDouble(_asoBaseline); //调整头基线
                    asoParam[1] = Convert.ToDouble(_asoInvert); //是否翻转
                    asoParam[2] = Convert.ToDouble(_asoVelocity); //调整后速度
                    asoParam[3] = Convert.ToDouble(_asoTime); //是否比较时间
                    asoParam[4] = Convert.ToDouble(_asoJustDelay); //返回延时标志
                    param = asoParam;
                    result = ParamResult.Success;
                    break;
                case RecordParams.DSCTgtBaseline:
                case RecordParams.DepthStart:
                    var tgtBaseline = _baseline.New;
                    param = tgtBaseline;
                    result = ParamResult.Success;
                    break;
                case RecordParams.OutputTypeID:
                    // The output type is answered only for this processor's own record or render
                    // cache. Any other object gets WrongParam.
                    if (dmObj == _record || dmObj == _renderCache)
                    {
                        param = ModeType.Doppler.Name;
                        result = ParamResult.Success;
                    }
                    break;
                case RecordParams.CWSpectrumScale:
                case RecordParams.CWSpectrumScaleLevel:
                case RecordParams.CWSpectrumScaleLevelCount:
                case RecordParams.CWScaleMax:
                case RecordParams.CWScaleMin:
                case RecordParams.CWSpectrumScaleManual:
                case RecordParams.HighPrfMode:
                    result = ParamResult.InvalidMethod;
                    break;
            }
            return result;
        }

        protected override ParamResult SpecificSetDmrParam(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ParamResult result = ParamResult.WrongParam;
            switch (paramName)
            {
                case RecordParams.BeamAngle:
                    result = ParamResult.Success;
                    double newbeamAngle = Convert.ToDouble(param);
                    // The angle arrives in degrees and is range-checked against ±89.9 degrees
                    // before conversion. ParamsChanged runs before New is assigned, its result is
                    // discarded, and BeamAngleChanged is returned instead.
                    RangeCheck(RecordParams.BeamAngle, -89.9, 89.9, ref newbeamAngle);
                    newbeamAngle = ToRadians(newbeamAngle);
                    if (AngleCorrection.New != newbeamAngle)
                    {
                        ParamsChanged(false, false);
                        AngleCorrection.New = newbeamAngle;
                        result = ParamResult.BeamAngleChanged;
                    }
                    break;
                case RecordParams.SpectralAverage:
                    result = ParamResult.Success;
                    if (_spectralAverage != (string)param)
                    {
                        _spectralAverage = (string)param;
                        result = ParamsChanged(true, true);
                    }
                    break;
                case RecordParams.DepthStart:
                case RecordParams.DSCTgtBaseline:
                    result = ParamResult.Success;
                    // The unboxing cast needs a boxed double, so a boxed int here throws
                    // InvalidCastException. The value is range-checked against [0, 1], and an
                    // unchanged value returns Success without flagging a change.
                    double baseline = (double)param;
                    RangeCheck(paramName, 0, 1.0, ref baseline);
                    if (baseline != _baseline.New)
                    {
                        _baseline.New = baseline;
                        result = ParamsChanged(true, true);
                    }
                    break;
                case RecordParams.Invert:
                    result = ParamResult.Success;
                    if ((bool)param != _invert.New)
                    {
                        _invert.New = (bool)param;
                        result = ParamsChanged(true, true);
                    }
                    break;
                case RecordParams.AutoSpectralOptimizeEnable://自动优化
                    // Setting this arms or disarms the start of a new autoscale sequence on the
                    // next autoscale run.
                    _asoStatus = (bool)param;
                    ParamsChanged(true, true);
                    result = ParamResult.Success;
                    break;
                case RecordParams.CWOptions:
                    string cwOptions = (string)param;
                    // Replaces the velocity scales used by DopplerAutoscale; an empty string keeps
                    // the old ones.
                    ParseVelocityScales(cwOptions);
                    result = ParamResult.Success;
                    break;
                case RecordParams.CWSpectrumScale:
                case RecordParams.CWSpectrumScaleLevel:
                case RecordParams.CWSpectrumScaleLevelCount:
                case RecordParams.CWScaleMax:
                case RecordParams.CWScaleMin:
                    result = ParamResult.InvalidMethod;
                    break;
            }
            return result;
        }

        /// <summary>
        /// 组织并设置Tissue的偏移参数到Sw转换器中
        /// 
        /// ps: 之前为基线位置与心跳线的位置，由于Curved Anatomical M 模式中，基线代表的物理意义变成了M线的位置，而非心跳线，因此需要
        /// 重新设计计算思路。
        /// </summary>
        /// <param name="time"></param>
        private void SwSconvInitBaseline(double time)
        {
            // 基线参数
            double baselineValue;

            // spike测试--多普勒基线--url:20100929-writeIA5857
            double tissueOffset = 0;

            // 心跳穿过扫描盒子底边与基线的距离，注: 时域范围[0, 1]
            double baselinePosition;

            if (!TMTransformer.FBMode)
            {
                // Outside FB mode, the tissue offset is read from the mode record at the geometry
                // time and defaults to 0.
                tissueOffset = ModeRecords[0].GetParameter(RecordParams.DSCTgtBaseline, tissueOffset, new TimeStamp(time));
                var samplesPerVector = _samplesPerVectorInTissue - 1;
                // Multiplying and dividing by the same count leaves the result equal to
                // _baseline.Current whenever the count is nonzero.
                baselinePosition = _baseline.Current * samplesPerVector / samplesPerVector;
            }
            else
            {
                baselinePosition = _baseline.Current;
            }

            // Inversion mirrors the baseline before the offset is subtracted.
            if (_invert.Current) baselineValue = 1 - baselinePosition - tissueOffset;
            else baselineValue = baselinePosition - tissueOffset;

            // Example: baseline 0.6, offset 0.1 and viewport height 400 give (0.5 * 400 + 0.5)
            // truncated to 200 pixels. Inverted, the same values give 0.3 * 400, which is 120.
            TMTransformer.SetParameter(RecordParams.OriginOffsetY, "Tissue",
                (int)(baselineValue * ViewPortHeight() + 0.5));
        }

        public static double ToRadians(double angle)
        {
            // 30 degrees gives about 0.5236 radians.
            return angle * Math.PI / 180.0;
        }

        /// <summary>
        /// 平滑和锐化处理的结果
        /// </summary>
        /// <param name="tissueData"></param>
        protected override void TransferTissueVectors(IntPtr[] tissueData)
        {
            // Source vectors are never modified; results are always written into TissueVectors at
            // the same index.
            int vectors = tissueData.Length;
            int samples = _samplesPerVectorInTissue;
            if (_doDopplerFiltering)
            {
                // The sharpening table is rebuilt only when the value differs from the one used
                // last time.
                if (_dopplerSharpening != _oldDopplerSharpening)
                {
                    TissueOperWrap.GetTransitionCoeffLut(
                         _weightLut, 32, 64, 128, _dopplerSharpening);
                }

                for (int i = 0; i < vectors; i++)
                {
                    //使用封装好的wrapper计算
                    TissueOperWrap.ImageClosingOperation(tissueData[i], TissueVectors[i],
                        DopplerHoleSize, _dopplerSmoothing, samples);
                    TissueOperWrap.EdgeEnhanceOperation(TissueVectors[i], samples, _weightLut);

                    // Gain is skipped at exactly 1.0, where it would have no effect.
                    if(PostGain!=1.0)
                    {
                        TissueOperWrap.OneDGainOperation(TissueVectors[i], samples,PostGain);
                    }
                }
                // Recording the value used prevents rebuilding the table on every call while
                // sharpening is unchanged.
                _oldDopplerSharpening = _dopplerSharpening;
            }
            else
            {
                //为相容旧代码，不进行smoothing和sharpening 时，仍需将数据拷贝一份
                for (int i = 0; i < vectors; i++)
                {
                    // Even without filtering, the data is copied into TissueVectors so the later
                    // stages always read from the output buffers.
                    NativeMemory.Copy(TissueVectors[i], tissueData[i], samples);
                    if(PostGain!=1.0)
                    {
                        TissueOperWrap.OneDGainOperation(TissueVectors[i], samples,PostGain);
                    }
                }
            }
        }
    }
}
