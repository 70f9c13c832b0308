/*
 * Runs a gray-scale tissue persistence filter that blends each frame with earlier ones through a
 * native time filter held in _handle. Enable reads resource offsets and saved persistence values,
 * creates the two output caches and the image LUT proxy once, and reconfigures them on every call;
 * Disable saves changed state and drops cached frames, and Dispose releases the native handle.
 * Parameter changes go through SetDmrParam, and SetDmrParamImpl routes each one to a field, the
 * mode record or the LUT proxy before the input frame caches are emptied. When frames must be
 * rebuilt, GenerateInputFrame runs raw frames through Subchain, and OnCreateProcessedFrame or
 * GetInputFrames gather them, reusing cached frames by timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;

using Alsaren.Interfaces;
using Alsaren.Infrastructure;


namespace Alsaren.ProcessUnits.DisplayLib.TissueCorrFilter
{
    public sealed partial class CPersistenceGrayScaleFilterImpl : Filter
    {
        /// <summary>
        /// Upper bound on rebuilt input frames; it becomes the initial Capacity of
        /// _inputFrameCache, and OnCreateProcessedFrame trims the timestamp list against that
        /// Capacity.
        /// </summary>
        private const int MaxCacheFrame = 20;
        private static bool _debugTissueCorrectionFilter = true;
        private static bool _debugPersistence = false;
        private static bool _debugCbiPersistence = false;
        /// <summary>
        /// Written by the CineEnd parameter.
        /// </summary>
        private double _cineStart;
        /// <summary>
        /// True when the compound (CRI) path is active; it then selects the VFu persistence value
        /// and offset instead of the FB ones. Once set it stays true until Disable clears it.
        /// </summary>
        private bool _compoundRad;
        /// <summary>
        /// FB persistence value from the data manager; -1 means not yet received, and
        /// SaveStateToDataManager skips negative values.
        /// </summary>
        private double _persistenceFb;
        private double _persistenceVfu;
        private ImagelutProxy _imgLutProxy;
        private ColorTable _tfaTable;
        /// <summary>
        /// Motion factor reported by the last native filter step in OnCreateProcessedFrame.
        /// </summary>
        private double _motionFactor = 0.0;
        static private List<int> Dummy = new List<int>();
        /// <summary>
        /// Frames rebuilt for frozen persistence, kept between calls so a later rebuild can reuse
        /// them by time; ClearInputFrameCache disposes them.
        /// </summary>
        private readonly List<Frame> _inputFrameCache;
        /// <summary>
        /// Rebuilt frames for CBI persistence keyed by frame time; a duplicate time keeps the first
        /// frame stored.
        /// </summary>
        private readonly Dictionary<TimeStamp, Frame> _cbiInputFrameCache;
        /// <summary>
        /// Output frame cache shared with the freeze, file-save and carotid AI paths; created in
        /// the first Enable.
        /// </summary>
        private PersistenceOutputCache _outputCache;
        private PersistenceOutputCache _outputneedleCache;
        private bool _enableMotionEstimation;
        private Frame _previousInputFrame;
        /// <summary>
        /// Offset added to _persistenceFb, read from the second entry of the resource list in
        /// ReadResources; 0 when absent.
        /// </summary>
        private int _persistencyFactor;
        /// <summary>
        /// Offset added to _persistenceVfu, read from the first entry of the resource list; 0 when
        /// absent.
        /// </summary>
        private int _persistencyFactorVFu;

        public bool _isResetMvi = false;
		public bool _isResetPMVI = false;

		/// <summary>
		/// Native filter instance created in the constructor and released only in Dispose(true);
		/// every PIA_GrayScaleTimeFilter call passes it.
		/// </summary>
		private readonly IntPtr _handle;
        /// <summary>
        /// Nine zero floats used as the motion affine when no CBI sync mode supplies one.
        /// </summary>
        private readonly float[] _emptyAffine;
        private bool _cbiAffineOnly;
		private bool _enablePostLogCompress;
        private double _motionEstimationFactor;
		/// <summary>
		/// Frame time of the latest changed carotid detection; AutoTgcEnable resets it to
		/// TimeStamp.ErrorTime.
		/// </summary>
		private TimeStamp _carotidAiTime;

		private bool _supportBlackImageInspection = ResourceManager.GetValue<bool>("Product-GeneralSpecification", "SupportBlackImageInspection", false);

		private bool _carotidAutoTgc = false;
		/// <summary>
		/// Set when a new carotid detection time arrives and cleared when
		/// GetSpecificFrameMotionFactor handles it.
		/// </summary>
		private bool _updateAiTime = false;
		public CPersistenceGrayScaleFilterImpl(ImagePP imagePp)
            : base(imagePp)
        {
            // Registers the accepted parameters before the base class can route any of them here.
            InitializeCommands();
            _initialized = false;
	        _motionFactor = 0;
            _imgLutProxy = null;
            ProcessUnitName = ProcessUnitNames.TissueCorrFilter;
            _outputSampleType = SampleTypeEnum.GrayScale;
            _persistenceVfu = -1;
            _persistenceFb = -1;
            _inputFrameCache = new List<Frame>(MaxCacheFrame);
            _cbiInputFrameCache = new Dictionary<TimeStamp, Frame>();
            // The native handle must exist before any filtering call and is paired with the
            // release in Dispose.
            _handle = TissueCorrFilterAlgorithm.pia_gray_scale_time_filter_create();
            _emptyAffine = new float[9];
        }

        protected override void DMC_Freeze(bool freeze2D)
        {
            base.DMC_Freeze(freeze2D);

            // delete persistency filter memory at freeze
            // recover persistency filter memory when thaw
            if (freeze2D)
                _outputCache?.TryEnterSingleFrameMode();
            else
                _outputCache.ExitFromSingleFrameMode();
        }

        public override void Disable()
        {
            // The previous input frame is owned here and disposed so it cannot survive into the
            // next Enable.
            if (_previousInputFrame != null)
            {
                _previousInputFrame.Dispose();
                _previousInputFrame = null;
            }
            // State is written back only after a completed Enable, and only when the LUT proxy
            // reports that the 16-bit gray TFA table changed.
            if (_initialized)
            {
                bool tableChanged = _imgLutProxy?.ChangedTable(CodeTableEnum.Unit16GrayTfa) == true;
                if (tableChanged)
                {
                    SaveStateToDataManager();
                }
            }
            base.Disable();
            // Compound mode is forgotten here, so the next Enable or SetLinkOptions must detect it
            // again.
            _compoundRad = false;
            if (_imgLutProxy != null)
            {
                _imgLutProxy.Clear();
            }
            // Rebuilt frames belong to the old setup and are disposed rather than reused.
            ClearInputFrameCache();
        }

        protected override void Dispose(bool disposeMe)
        {
            // Both output caches are created in Enable; they are still null if no Enable
            // happened before disposing.
            _outputCache?.Dispose();
            _outputneedleCache?.Dispose();

            // The caches are disposed before base cleanup; the native handle is released only on
            // an explicit dispose, after Disable has freed the cached frames.
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                Disable();
                TissueCorrFilterAlgorithm.pia_gray_scale_time_filter_release(_handle);
                if (_imgLutProxy != null)
                {
                    _imgLutProxy.Dispose();
                    _imgLutProxy = null;
                }
            }
        }

        protected override void DMC_FrameRate()
        {
            // A frame-rate change asks the proxy to refresh its persistence value for the floating
            // source data types.
            _imgLutProxy?.SetParameterId(CodeCommandEnum.FTA_Update_Persistence_Value, null,
                CDE_DataType.FloatingSrcDataTypes);
        }

        public override bool Enable()
        {
            base.Enable();

            // _initialized stays false while setup runs, so a Disable during Enable does not save
            // partial state.
            _initialized = false;
            _cbiAffineOnly = false;
            // ReadResources resets both persistence offsets before reading them, so offsets from a
            // previous mode never leak into this one.
            ReadResources();

            // read start value from data manager
            ReadStateFromDataManager();

            // Compound mode can already be on through SetLinkOptions; otherwise the CRI OTVF
            // strategy turns it on.
            if (!_compoundRad)
            {
                if (_modeRecord.GetParameter<OTVFStrategy>(RecordParams.OTVFStrategy) == OTVFStrategy.CRI)
                {
                    _compoundRad = true;
                }
            }
            _enableMotionEstimation = _modeRecord.GetParameter<bool>(RecordParams.CrossPersistenceEnable, false);

            // The first Enable builds each output cache; later calls pass false as the third
            // argument to the existing cache instead of building a new one.
            if (_outputCache == null)
            {
                _outputCache = new PersistenceOutputCache(this, _outputSampleType);
                _outputCache.OnFilterEnable(_modeRecord, _tissueFreeze);
            }
            else
            {
                _outputCache.OnFilterEnable(_modeRecord, _tissueFreeze, false);
            }

            if (_outputneedleCache == null)
            {
                _outputneedleCache = new PersistenceOutputCache(this, _outputSampleType);
                _outputneedleCache.OnFilterEnable(_modeRecord, _tissueFreeze);
            }
            else
            {
                _outputneedleCache.OnFilterEnable(_modeRecord, _tissueFreeze, false);
            }

            // The proxy is built once and then reconfigured on every Enable with the current
            // records and data types.
            if (_imgLutProxy == null)
            {
                _imgLutProxy = new ImagelutProxyImpl(ImagePPRes);
            }
            _imgLutProxy.SetRecord(_record);
            _imgLutProxy.SetDataTypes(CDE_DataType.Unit16Scale | CDE_DataType.TfaTissue | CDE_DataType.CDE_MAPT | CDE_DataType.TFA_TISSUE);
            _imgLutProxy.SetModeRecord(_modeRecord);
            _imgLutProxy.Initialize(CDE_DataType.FloatingSrcDataTypes | CDE_DataType.TfaTissue);
            _initialized = true;
            return true;
        }

        private void ReadResources()
        {
            string[] modePrefixes = new[] { N.B, "TNonL" };
            string[] directionPrefix = new[] { N.CFI, N.PDI, N.TDI, N.TVI, N.EI, N.SWEI };
            // Both offsets start at 0, which stays in force when there is no Flow2D mode, no
            // matching resource key or an empty list.
            _persistencyFactor = _persistencyFactorVFu = 0;
            string modeName = _modeRecord.ModeName;
            ModeRecord flow2d = _record.Modes.FirstOrDefault(x => x.Kind() == ModeType.Flow2D);
            if (flow2d != null)
            {
                string flow2dMode = flow2d.ModeName;
                List<int> par = new List<int>();
                // The key joins the current mode name and the Flow2D mode name; a returned list of
                // [2, 1] gives the VFu offset 2 and the FB offset 1.
                if (ImagePPRes.GetParameter("BmodeTemporalPersistence", string.Format("PersistenceFactor_{0}_{1}", modeName, flow2dMode), par, Dummy))
                {
                    if (par.Count > 0)
                    {
                        _persistencyFactorVFu = par[0];
                        if (par.Count > 1)
                        {
                            _persistencyFactor = par[1];
                        }
                    }
                }
            }
        }


        private void InitializeCommands()
        {
            // Each entry pairs a record parameter with the value type it is read as; parameters
            // missing from this list are not registered here.
            CommandEntries.AddRange(new[]
            {
                DataMgrHelper.Make<double>(RecordParams.CineEnd),
                DataMgrHelper.Make<double>(RecordParams.PersistenceFb),
                DataMgrHelper.Make<double>(RecordParams.PersistenceVfu),
                DataMgrHelper.Make<bool>(RecordParams.ParameterPersistenceEnable),
                DataMgrHelper.Make<int>(RecordParams.ParameterPersistenceLevel),
                DataMgrHelper.Make<double>(RecordParams.PersistenceThreshold),
                DataMgrHelper.Make<bool>(RecordParams.CrossPersistenceEnable),
                DataMgrHelper.Make<bool>(RecordParams.Cbi_ISEnable),

                DataMgrHelper.Make<float>(RecordParams.Cbi_Mvi_Factor_Nlog),
                DataMgrHelper.Make<float>(RecordParams.Cbi_Mvi_Factor_Sigmoid),
                DataMgrHelper.Make<float>(RecordParams.Cbi_Mvi_Gain),
                DataMgrHelper.Make<float>(RecordParams.Cbi_Mvi_Thresh1),
                DataMgrHelper.Make<float>(RecordParams.Cbi_Mvi_Thresh2),
                DataMgrHelper.Make<float>(RecordParams.Cbi_Mvi_Thresh3),
                DataMgrHelper.Make<float>(RecordParams.Cbi_Mvi_WindowSeconds),
                DataMgrHelper.Make<bool>(RecordParams.CbiOnlyAffineEnable),
                DataMgrHelper.Make<float>(RecordParams.NeedlePersistenceDilateFactor),
                DataMgrHelper.Make<float>(RecordParams.NeedlePersistenceSmoothingFactor),
                DataMgrHelper.Make<float>(RecordParams.NeedlePersistenceNormalizedFactor),



                DataMgrHelper.Make<bool>(RecordParams.IsBmodeCborAlgorithm),
                DataMgrHelper.Make<bool>(RecordParams.AutoTgcEnable),
                DataMgrHelper.Make<CarotidDetectInfo>(RecordParams.TimeUpdateCarotidAILayer)
            });
        }


		protected override void SetConnFileSave(bool start, TimeInterval timespan)
        {
            base.SetConnFileSave(start, timespan);
            // Starting a connection file save hands the time span to the output cache, and
            // stopping ends the cache's saving.
            if (start)
                _outputCache.StartSaving(timespan);
            else _outputCache.EndSaving();
        }

       
        /// <summary>
        /// Outside the CBI modes the level is 0.
        /// </summary>
        private int GetPersistenceLevel()
        {
            int level = 0;
            if (IsCbiMode())
            {
                level = GetCbiLevelByImagePPes(_modeRecord);
            }
            return level;
        }

        private int GetCbiLevelByImagePPes(ModeRecord mode)
        {
			// The level is the persistence value plus its resource offset, floored at 0 and
			// truncated to an int; for example FB 3 with offset -5 gives max(0, -2) = 0, and FB
			// 2.7 with offset 1 gives 3.
			int level = (int)Math.Max(0, _persistenceFb + _persistencyFactor);
            if (_compoundRad)
            {
                level = (int)Math.Max(0, _persistenceVfu + _persistencyFactorVFu);
            }

            // The computed level and a default of 0 go to the BmodeTemporalPersistence
            // Persistence_Level entry for the mode's suffix, and that lookup result is returned
            // instead of the raw level.
            string suffix = ImagePPEx.GetModeSuffix(mode.Kind().Description);
            int pLevel = ImagePPRes.GetParamInArray("BmodeTemporalPersistence", suffix, "Persistence_Level", level, 0);
            return pLevel;
        }

        private bool IsCbiMode()
        {
            ModeType modeType = _modeRecord.Kind();
            // True only for tissue modes described as CBI, UltrafastCBI or UrmCBI; the Sync
            // variants are handled by IsCbiSyncMode.
            return modeType.IsTissue()
                && ((modeType.Description == N.CBI || modeType.Description == N.UltrafastCBI ) || 
                    modeType.Description == N.UrmCBI);
        }
        private bool IsCbiSyncMode()
        {
            ModeType modeType = _modeRecord.Kind();
            return modeType.IsTissue()
                && ((modeType.Description == N.CBISync
                ||(modeType.Description == N.UltrafastCBISync)||
                (modeType.Description == N.UrmCBISync)));
        }

		private void AddCbiInputFrameCache(Frame newFrame)
        {
            // An existing entry for the same time is kept and the new frame is not stored.
            if (!_cbiInputFrameCache.ContainsKey(newFrame.FrameTime))
            {
                _cbiInputFrameCache.Add(newFrame.FrameTime, newFrame);
            }
        }

        /// <summary>
        /// Builds up to level frame addresses, newest first, for the CBI time filter; level must be
        /// at least 1 because slot 0 is always written.
        /// </summary>
        private IntPtr[] GetInputFrames(int level)
        {
            Frame[] cache = new Frame[level];
            // Slot 0 is the current input frame itself, because later filter steps need the frame
            // inside the array to be the same frame that was passed in.
            cache[0] = _inputFrame; // 与老版代码不同，这里确保第一帧与输入帧一致，后面的步骤滤波时时需要内部的帧与传递进来的帧是同一个
            _cbiInputFrameCache.Remove(_inputFrame.FrameTime);

            // Earlier cached frames move into a local map so GenerateInputFrame can take them over
            // by time; the shared cache then holds only the current frame plus the frames rebuilt
            // below.
            Dictionary<TimeStamp, Frame> frameCache = new Dictionary<TimeStamp, Frame>(_cbiInputFrameCache);
            _cbiInputFrameCache.Clear(); // 从缓存中删除后再添加，以便在后面生成过程中仍旧可以用上
            _cbiInputFrameCache.Add(_inputFrame.FrameTime, _inputFrame);

            Frame currentFrame = _modeRecord.RawInput.GetFrame(_inputFrame.FrameTime);
            if (currentFrame != null)
            {
                // Walks back through raw input one neighbour at a time; the first missing
                // neighbour or a frame that cannot be rebuilt ends the walk, leaving the remaining
                // slots null.
                for (int i = 1; i < level; i++)
                {
                    // 获取前一帧
                    currentFrame = currentFrame.FindNeighbour(SearchTypeEnum.Previous);
                    if (currentFrame != null)
                    {
                        // 生成前一帧滤波后的数据帧
                        Frame newFrame = GenerateInputFrame(frameCache, currentFrame.FrameTime, _inputFrame.GridSize);
                        if (newFrame == null)
                            break;
                        cache[i] = newFrame;
                        AddCbiInputFrameCache(newFrame);
                    }
                    else
                        break;
                }
            }

            // ReSharper disable once PossibleMultipleEnumeration
            foreach (Frame frame in frameCache.Values)
                frame.Dispose();

            // 返回前将几帧以此排列
            // ReSharper disable once UseCollectionExpression
            List<IntPtr> inputFrames = new List<IntPtr>();
            StringBuilder debugOutput = new StringBuilder();
            // Null slots and frames without an address are skipped, so the array can be shorter
            // than level; for example level 4 with only two earlier frames available returns 3
            // addresses.
            foreach (Frame frame in cache)
            {
                if (frame != null && frame.FrameAddress() != IntPtr.Zero)
                {
                    inputFrames.Add(frame.FrameAddress());
                    if (_debugCbiPersistence)
                    {
                        debugOutput.Append((double)frame.FrameTime).Append(',');
                    }
                }
            }
            if (level != inputFrames.Count)
            {
                Logger.WriteLineInfoIf(_debugCbiPersistence, $"GetInputFrames：level:{level} framesTotal{inputFrames.Count} ");
            }
            Logger.WriteLineInfoIf(_debugCbiPersistence, $"GetInputFrames：frameFrameTime  {debugOutput} ");
            return inputFrames.ToArray();
        }

        /// <summary>
        /// Affine estimation stays disabled unless the mode is a CBI Sync mode or the Flow2D mode
        /// has flow crop enabled.
        /// </summary>
        private unsafe AffineEstimateParams GetAffineEstimateParams(float* affine0, TimeStamp time)
        {
            ModeRecord flow2d = _record.Modes.FirstOrDefault(modeRecord => modeRecord.Kind() == ModeType.Flow2D);
            var paramz = new AffineEstimateParams { Affine0 = affine0 };
            if (_modeRecord.ModeName != N.CBISync&&_modeRecord.ModeName != N.UltrafastCBISync&&_modeRecord.ModeName != N.UrmCBISync&&flow2d?.GetParameter<bool>(RecordParams.FlowCropEnable) != true)
            {
                return paramz;
            }

            paramz.Enabled = true;
            paramz.Persistance = _modeRecord.GetParameter<bool>(RecordParams.ParameterPersistenceEnable, false);
            // Pyramid level defaults to 4 when the parameter is unset.
            paramz.PyramidLevels = _modeRecord.GetParameter<int>(RecordParams.ParameterPersistenceLevel, 4);
			//找到flow的crop roi坐标，然后与cbi的roi做交集，以缩小roi范围，降低计算量。
			//缩小的区域返回
            
            TryGetTimeFilterCoord(_modeRecord, out double top, out double bottom, out double left, out double right, out double scaleHorizontal, out double scaleVertical, time);
            // Coordinates are read for both this mode and the Flow2D mode at the same time so
            // their rectangles can be intersected.
            TryGetTimeFilterCoord(flow2d, out double flowTop, out double flowBottom, out double flowLeft, out double flowRight, out _, out _, time);
            // Clamps the flow rectangle inside this mode's rectangle; for example flow top 10 with
            // mode top 20 becomes 20.
            if (flowTop < top) flowTop = top;
            if (flowBottom > bottom) flowBottom = bottom;
            if (flowLeft < left) flowLeft = left;
            if (flowRight > right) flowRight = right;
            // Offsets are taken from this mode's top and left edges; the top-to-bottom span feeds
            // X and width, and the left-to-right span feeds Y and height.
            double dX = flowTop - top;
            double dY = flowLeft - left;
            double width = flowBottom - flowTop;
            double height = flowRight - flowLeft;
            // Physical lengths are divided by the scale factors and truncated to whole samples;
            // for example an offset of 5.0 at scale 0.3 gives 16.
            paramz.Roi = new AffineEstimateParams.Rect
            {
                _1X = (int)(dX / scaleHorizontal),
                _2Y = (int)(dY / scaleVertical),
                _3Width = (int)(width / scaleHorizontal),
                _4Height = (int)(height / scaleVertical)
            };
            return paramz;
        }

        private CbiAffineParam GetCbiAffineParam(TimeStamp time)
        {
            var paramz = CbiAffineParam.Default;
            // Returns the default parameters unless affine-only mode is on and a CBI Sync mode
            // exists in the record.
            if (!_cbiAffineOnly) return paramz;
            var cbiSyncRecord = _record.Modes.FirstOrDefault(modeRecord => modeRecord.ModeName == N.CBISync|| modeRecord.ModeName == N.UltrafastCBISync|| modeRecord.ModeName == N.UrmCBISync);
            if (cbiSyncRecord == null) return paramz;
            paramz.Enable = true;
            paramz.thresh1 = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Thresh1, 0.05f);
            paramz.thresh2 = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Thresh2, 0.05f);
            paramz.thresh3 = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Thresh3, 5.0f);

            // The crop motion affine for this time comes from the sync mode's render record, with
            // the zero array as the fallback.
            paramz.MotionAffine = cbiSyncRecord.RenderRecord.GetParameter<float[]>(RecordParams.CropMotionAffine, _emptyAffine, time);
            return paramz;
        }

        /// <summary>
        /// 获取CBI是否开启MVI的条件
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private CbiMviParams GetCbiMviParams(TimeStamp time)
        {
			var paramz = new CbiMviParams();
			//cbi灰阶显示开关关闭时
			if (!_modeRecord.GetParameter<bool>(RecordParams.Cbi_ISEnable))
			{
				return paramz;
			}
			//非冻结状态且mvi复位未按下时
			if (_modeRecord.GetParameter<bool>(RecordParams.Cbi_ISEnable) && _runMode !=  RunModeEnum.Freeze && _isResetMvi == false)
			{
				return paramz;
			}

			paramz.Enabled = true;
            paramz.FactorNlog = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Factor_Nlog);
            paramz.FactorSigmoid = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Factor_Sigmoid, 5.0f);

			//此处开始传入mvi灰阶显示需要的参数
			paramz.FrameRate = _modeRecord.GetParameter<float>(RecordParams.FrameRate);
            paramz.Gain = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Gain, 0.8f);
            var cbi = _record.Modes.FirstOrDefault(x => x.ModeName == N.CBISync || x.ModeName == N.UltrafastCBISync || x.ModeName == N.UrmCBISync);
            // Without a CBI Sync mode, or without a stored affine, the zero array is used.
            paramz.MotionAffine = cbi?.RenderRecord.GetParameter<float[]>(RecordParams.CropMotionAffine, _emptyAffine, time) ?? _emptyAffine;
			paramz.Thresh1 = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Thresh1, 0.05f);
			paramz.Thresh2 = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Thresh2, 0.05f);
			paramz.Thresh3 = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_Thresh3, 5.0f);
			paramz.WindowSeconds = _modeRecord.GetParameter<float>(RecordParams.Cbi_Mvi_WindowSeconds, 5.0f);
            paramz.FactorDilate = _modeRecord.GetParameter<float>(RecordParams.NeedlePersistenceDilateFactor, 3.0f);//NeedlePersistenceDilateFactor          
            paramz.FactorSmooth = _modeRecord.GetParameter<float>(RecordParams.NeedlePersistenceSmoothingFactor, 3.0f);//NeedlePersistenceSmoothingFactor
            paramz.NorIndex = _modeRecord.GetParameter<float>(RecordParams.NeedlePersistenceNormalizedFactor, 0.5f);//NeedlePersistenceNormalizedFactor
            paramz.skeleton_index = _modeRecord.GetParameter<float>(RecordParams.skeleton_index_algo, 3.0f);
            paramz.nor_max = _modeRecord.GetParameter<float>(RecordParams.nor_max_algo, 1.0f);
            paramz.CbiHDMviEnable = _modeRecord.GetParameter<bool>(RecordParams.CbiHDMviEnable, false);

            return paramz;
        }

        private double MotionEstimation(Frame prev, Frame curr)
        {
            // Frames of different grid size cannot be compared, so a missing previous frame or a
            // size change gives 0.0.
            if (prev != null && prev.GridSize == curr.GridSize)
            {
                return TissueCorrFilterAlgorithm.PIA_motionestimation(prev.FrameAddress(), curr.FrameAddress(), curr.GridSize.Samples, curr.GridSize.Beams);
            }
            else
                return 0.0;
        }

        private void GetSpecificFrameMotionFactor(AffineEstimateParams affineEstimateParams, CbiMviParams cbiMviParams, CbiAffineParam cbiAffine, uint tmpNoise)
        {
			// Runs only when carotid auto TGC is on and a positive detection time has been
			// received.
			if (_carotidAutoTgc && _carotidAiTime.Time > 0)
            {
				_updateAiTime = false;
				// The cached output frame before the detection time serves as the previous frame;
				// without one nothing is computed.
				FrameCache cc = _outputCache.FindPrevious(_carotidAiTime, _inputFrame.GridSize);
                if (cc == null) return;
                unsafe
                {
                    //MotionFactor
                    IntPtr prev = cc.FrameData;
                    // A temporary output frame receives the filtered result and is disposed at the
                    // end of the block; only the motion factor is kept.
                    using (Frame output = SetupOutputFrame(_carotidAiTime, _inputFrame.GridSize, _outputSampleType))
                    {
                        IntPtr curr = _inputFrame.FramePtr();
                        IntPtr accum = output.FramePtr();
                        int[] strides = { _inputFrame.VectorIncrement, _inputFrame.VectorIncrement, output.VectorIncrement };

                        //strides 可以理解为图片的宽度
                        TissueCorrFilterAlgorithm.PIA_GrayScaleTimeFilter(_handle, _inputFrame.GridSize, _tfaTable.Address
                          , prev, curr, accum, strides, 2, out double motionFactor, affineEstimateParams, cbiMviParams, cbiAffine, tmpNoise);                        _renderRecord.SetParameter(RecordParams.FbPersistenceFactor, Math.Round(motionFactor, 6));
                    }
                }
            }
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            // Both persistence values are read back from the same LUT duration setting; without a
            // proxy the result stays Success with a null value.
            param = null;
            var result = ProcessMgr.ParamResult.Success;
            switch (paramName)
            {
                case RecordParams.PersistenceFb:
                case RecordParams.PersistenceVfu:
                    if (_imgLutProxy != null)
                    {
                        result = _imgLutProxy.GetParameterId(CodeCommandEnum.FTA_G_Duration_Persistence, out param, CDE_DataType.Unit16Scale);
                    }
                    break;
                case RecordParams.PersistenceThreshold:
                    if (_imgLutProxy != null)
                    {
                        result = _imgLutProxy.GetParameterId(CodeCommandEnum.FTA_G_Sample_Persistence, out param, CDE_DataType.Unit16Scale);
                    }
                    break;
                default:
                    result = ProcessMgr.ParamResult.NotSupport;
                    break;
            }
            return result;
        }

		/// <summary>
		/// Returns a frame of the given grid size for frameTime: a cached frame is taken out of
		/// frameCache so the caller owns it, and otherwise the frame is rebuilt through Subchain.
		/// </summary>
		private Frame GenerateInputFrame(Dictionary<TimeStamp, Frame> frameCache, TimeStamp frameTime, IVector3D gridSize)
        {
            Frame frame;
            if (frameCache.TryGetValue(frameTime, out frame))
            {
                frameCache.Remove(frameTime);
            }
            else
            {
                // The first filter runs on the time and each later filter on the previous output;
                // any null output stops the chain and returns null, and an empty Subchain also
                // yields null.
                foreach (var filter in Subchain)
                {
                    if (frame == null)
                    {
                        frame = filter.Execute(frameTime);
                    }
                    else
                    {
                        frame = filter.Execute(frame);
                    }
                    if (frame == null)
                    {
                        return null;
                    }
                }
            }
            // A frame of a different grid size cannot be blended with the output, so it is
            // disposed and treated as missing.
            if (frame != null && frame.GridSize != gridSize)
            {
                frame.Dispose();
                frame = null;
            }
            return frame;
        }

		//输入时间，输出框架，缓冲区指针。
		private unsafe void OnCreateProcessedFrame(TimeStamp currentTime, Frame outputFrame, float* affine0)
        {
			// restore data from cine memory
			double persistenceTime = ResourceManager.GetValue("FactoryDebug", "PersistenceTime", 1.0);

			// The window reaches back by the FactoryDebug PersistenceTime in seconds (default 1.0)
			// and is clamped at time zero.
			TimeStamp startTime = currentTime - persistenceTime;
            if (startTime < 0) startTime = TimeStamp.Zero;
            IVector3D gridSize = outputFrame.GridSize;
            TimeStamp[] times = _modeRecord.RawInput.GetFrameTimes(startTime, currentTime);

			// do not cache too many frames
			int skip = times.Length - _inputFrameCache.Capacity;
			if (skip > 0)
            {
                times = times.Skip(skip).ToArray();
            }
		
			// Existing cached frames move into a lookup by time so GenerateInputFrame can reuse
			// them; the member cache is refilled below.
			Dictionary<TimeStamp, Frame> cache = _inputFrameCache.ToDictionary(x => x.FrameTime);
			_inputFrameCache.Clear();
            List<Frame> newCache = new List<Frame>();
			// Walks from the newest time backwards and inserts each frame at the front, so
			// newCache ends up oldest first; the first frame that cannot be rebuilt stops the
			// walk.
			for (int i = times.Length - 1; i >= 0; i--)
			{
                TimeStamp frameTime = times[i];

                Frame frozenInput = GenerateInputFrame(cache, frameTime, gridSize);
                if (frozenInput == null)
                {
                    break;
                }
                _inputFrameCache.Add(frozenInput);
                newCache.Insert(0, frozenInput);
            }

            int persistenceOnStart = ResourceManager.GetValue<int>("FactoryDebug", "PersistenceOnStart", 0);
            // When fewer past frames exist than the FactoryDebug PersistenceOnStart count, frames
            // after the current time are also added, up to that count in total.
            if (times.Length < persistenceOnStart)
            {
                int index = 0;
                TimeStamp[] nextTimes = _modeRecord.RawInput.GetFrameTimes(currentTime, currentTime + persistenceTime);
                if (nextTimes.Length != 0 && newCache.Count > 0)
                {
                    // The later time range starts at currentTime, so its first entry is skipped
                    // when it equals the last frame already collected.
                    if (newCache[newCache.Count - 1].FrameTime == nextTimes[0])
                    {
                        index = 1;
                    }
                }
                while (index < nextTimes.Length)
                {
                    TimeStamp frameTime = nextTimes[index++];
                    Frame frozenInput = GenerateInputFrame(cache, frameTime, gridSize);
                    if (frozenInput == null)
                    {
                        break;
                    }
                    _inputFrameCache.Add(frozenInput);
                    newCache.Insert(0, frozenInput);
                    if (newCache.Count == persistenceOnStart)
                    {
                        break;
                    }
                }
            }

            // Cached frames that were not reused are disposed.
            foreach (Frame frame in cache.Values)
                frame.Dispose();

            // The filter needs two frames: with none, the current input is used, and a single
            // frame is paired with itself.
            if (newCache.Count == 0)
            {
                newCache.Add(_inputFrame);
            }
            if (newCache.Count == 1)
            {
                newCache.Add(newCache[0]);
            }

            if (_debugPersistence)
            {
                StringBuilder debugOutput = new StringBuilder();
                for (int i = 0; i < newCache.Count; i++)
                {
                    debugOutput.AppendFormat("{0:F4} ", newCache[i].FrameTime.Time);
                }
                Logger.WriteLineInfo("Persistence:{0}", debugOutput.ToString());
            }

            // process new frame
            Frame prev = newCache[0];
            int[] strides = new int[3];
            // Folds the frames into outputFrame one step at a time, using the output as the
            // previous frame after the first step; for [f1, f2, f3] this gives out = F(f1, f2),
            // then out = F(out, f3).
            for (int i = 0; i < newCache.Count - 1; i++)
            {
                uint tmpNoise = 512;
                Frame curr = newCache[i + 1];
                strides[0] = prev.VectorIncrement;
                strides[1] = curr.VectorIncrement;
                strides[2] = outputFrame.VectorIncrement;
                double motionFactor;
                TimeStamp t = curr.FrameTime;
                // The transform matrix is stored for each step's frame time before the affine
                // parameters are read for that time.
                _modeRecord.SetParameter(RecordParams.TransMatrix, gridSize, t);
				AffineEstimateParams affineEstimateParams = GetAffineEstimateParams(affine0, t);

				// Rebuild steps pass empty MVI and default CBI affine parameters, so only the
				// affine estimate varies between steps.
				TissueCorrFilterAlgorithm.PIA_GrayScaleTimeFilter(_handle, gridSize, _tfaTable.Address,
                    prev.FrameAddress(), curr.FrameAddress(), outputFrame.FrameAddress(), strides, 2, out motionFactor, affineEstimateParams,
                    new CbiMviParams(), CbiAffineParam.Default, tmpNoise);

				prev = outputFrame;
                _motionFactor = motionFactor;
            }
        }

        private void ReadStateFromDataManager()
        {
            double value;
            // The FB value is read from FbPersistence, the same key SaveStateToDataManager writes.
            if (TryGetValue(RecordParams.FbPersistence, out value))
            {
                _persistenceFb = value;
            }
            if (TryGetValue(RecordParams.PersistenceVfu, out value))
            {
                _persistenceVfu = value;
            }
        }

        private void SaveStateToDataManager()
        {
            // Negative values are the unset marker from the constructor and are not written.
            if (_persistenceFb >= 0)
            {
                _renderRecord.SetParameter(RecordParams.FbPersistence, _persistenceFb);
                _modeRecord.SetParameter(RecordParams.FbPersistence, _persistenceFb);
            }
            if (_persistenceVfu >= 0)
            {
                _renderRecord.SetParameter(RecordParams.PersistenceVfu, _persistenceVfu);
                _modeRecord.SetParameter(RecordParams.PersistenceVfu, _persistenceVfu);
            }
            // LUT tables are also pushed back so the data manager holds the current tables.
            _imgLutProxy?.SetTablesToDataMgr(CDE_DataType.FloatingSrcDataTypes);
        }

        public override void SetLinkOptions(IList<ProcessUnitOptions> options)
        {
            // A CRI link option turns on compound mode before Enable runs.
            if (OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.CRI))
                _compoundRad = true;
            base.SetLinkOptions(options);
        }

        public override ProcessMgr.ParamResult SetDmrParam(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ProcessMgr.ParamResult result = base.SetDmrParam(dmObj, paramName, param);
            List<RecordParams> paramsNotNeedClearCache = new List<RecordParams>() { RecordParams.TimeUpdateCarotidAILayer };
            // Any successfully applied parameter except a carotid AI layer update empties both
            // input frame caches, so the next rebuild uses frames made with the new settings.
            if (result == ProcessMgr.ParamResult.Success && !paramsNotNeedClearCache.Contains(paramName))
            {
                ClearInputFrameCache();
            }
            return result;
        }


        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ProcessMgr.ParamResult result = ProcessMgr.ParamResult.Success;

			CarotidDetectInfo detectInfo;
			bool sendToImagelut = false;
            switch (paramName)
            {
                case RecordParams.CineEnd:
                    _cineStart = (double)param;
                    break;
                // FB persistence reaches the LUT only outside compound mode, as the value plus its
                // offset floored at 0, and the result then asks for an update.
                case RecordParams.PersistenceFb:
                    _persistenceFb = (double)param;
                    if (!_compoundRad && _imgLutProxy != null)
                    {
                        _imgLutProxy.SetParameterId(CodeCommandEnum.FTA_G_Duration_Persistence, Math.Max(0, _persistenceFb + _persistencyFactor), CDE_DataType.Unit16Scale);
                        result = ProcessMgr.ParamResult.NeedUpdate;
                    }
                    break;
                // VFu persistence reaches the LUT only in compound mode, with the same floor at 0.
                case RecordParams.PersistenceVfu:
                    _persistenceVfu = (double)param;
                    if (_compoundRad && _imgLutProxy != null)
                    {
                        _imgLutProxy.SetParameterId(CodeCommandEnum.FTA_G_Duration_Persistence, Math.Max(0, _persistenceVfu + _persistencyFactorVFu), CDE_DataType.Unit16Scale);
                        result = ProcessMgr.ParamResult.NeedUpdate;
                    }
                    break;
                case RecordParams.PersistenceThreshold:
                    if (_imgLutProxy != null)
                    {
                        result = _imgLutProxy.SetParameterId(CodeCommandEnum.FTA_G_Sample_Persistence, param, CDE_DataType.Unit16Scale);
                    }
                    break;
                case RecordParams.CrossPersistenceEnable:
                    _enableMotionEstimation = (bool)param;
                    _modeRecord.SetParameter(RecordParams.CrossPersistenceEnable, _enableMotionEstimation);
                    break;
                case RecordParams.ParameterPersistenceEnable:
                case RecordParams.ParameterPersistenceLevel:
                    _modeRecord.SetParameter(paramName, param);
                    break;

                // The reset flag is handled only when it changes, and is then copied to the CBI
                // Sync render record along with a modify notice for its crop motion affine.
                case RecordParams.Cbi_ISRestFlag:
                    if (_isResetMvi != (bool)param)
                    {
                        _isResetMvi = (bool) param;
                        ModeRecord mode = _record.Modes.FirstOrDefault(x => x.ModeName == N.CBISync || x.ModeName == N.UltrafastCBISync || x.ModeName == N.UrmCBISync);
                        if (mode != null && mode.RenderRecord != null)
                        {
                            mode.RenderRecord.SetParameter(RecordParams.TgcModifyOrigin, RecordParams.CropMotionAffine);
                            mode.RenderRecord.SetParameter(RecordParams.Cbi_ISRestFlag, _isResetMvi);
                        }
                    }
                    break;
                case RecordParams.CbiPMVIReset:
                    if (_isResetPMVI != (bool)param)
                    {
                        _isResetPMVI = (bool)param;
                        ModeRecord mode = _record.Modes.FirstOrDefault(x => x.ModeName == N.CBISync || x.ModeName == N.UltrafastCBISync || x.ModeName == N.UrmCBISync);
                        if (mode != null && mode.RenderRecord != null)
                        {
                            mode.RenderRecord.SetParameter(RecordParams.CbiPMVIReset, _isResetPMVI);
                        }
                    }
                    break;

                case RecordParams.Cbi_ISEnable:
                case RecordParams.Cbi_Mvi_Factor_Nlog:
                case RecordParams.Cbi_Mvi_Factor_Sigmoid:
                case RecordParams.Cbi_Mvi_Gain:
                case RecordParams.Cbi_Mvi_Thresh1:
                case RecordParams.Cbi_Mvi_Thresh2:
                case RecordParams.Cbi_Mvi_Thresh3:
                case RecordParams.Cbi_Mvi_WindowSeconds:
                case RecordParams.NeedlePersistenceDilateFactor:
                case RecordParams.NeedlePersistenceSmoothingFactor:
                case RecordParams.NeedlePersistenceNormalizedFactor:
                    // MVI settings are stored in the mode record, where GetCbiMviParams reads them
                    // at filter time.
                    _modeRecord.SetParameter<object>(paramName, param);
                    if (!_modeRecord.GetParameter<bool>(RecordParams.Cbi_ISEnable))
                    {
						//cbisync不开启的情况下，mvi灰阶显示关闭
						_modeRecord.SetParameter(RecordParams.TgcModifyOrigin, RecordParams.Cbi_Mvi_Result1);
						_modeRecord.SetParameter(RecordParams.TgcModifyOrigin, RecordParams.Cbi_Mvi_Result2);
						_modeRecord.SetParameter(RecordParams.TgcModifyOrigin, RecordParams.Cbi_Mvi_Result3);
                    }
                    break;
                case RecordParams.CbiOnlyAffineEnable:
                    _cbiAffineOnly = (bool) param;
                        break;
                case RecordParams.EnablePostLogCompress:
                    _modeRecord.SetParameter(paramName, param);
					_enablePostLogCompress = Convert.ToBoolean(param);
					break;
                case RecordParams.AutomaticInterpolation:
                case RecordParams.IsBmodeCborAlgorithm:
                    _modeRecord.SetParameter(paramName, param);
                    break;
                case RecordParams.AutoTgcEnable:
                    // Turning auto TGC on or off discards any pending carotid detection time.
                    _carotidAutoTgc = (bool)param;
                    _carotidAiTime = TimeStamp.ErrorTime;
                    break;
                case RecordParams.TimeUpdateCarotidAILayer:
                    // A detection time is taken only while auto TGC is on, only when the info
                    // reports a change, and only when its frame time is not an error time.
                    if (_carotidAutoTgc && param is CarotidDetectInfo && (detectInfo = (CarotidDetectInfo)param).Changed && !detectInfo.FrameTime.IsError())
                    {
                        _carotidAiTime = detectInfo.FrameTime;
                        _updateAiTime = true;
                    }
                    break;

                default:
                    sendToImagelut = true;
                    result = ProcessMgr.ParamResult.NotSupport;
                    break;
            }
            // Every named case returns here; only parameters this filter does not handle go on to
            // the LUT proxy.
            if (!sendToImagelut)
                return result;

            // Only the default case reaches this point, so the local result is NotSupport and the
            // proxy's result is returned; without a proxy NotSupport is returned.
            if (_imgLutProxy != null)
            {
                var type = CDE_DataType.Unit16Scale;
                var result1 = _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(paramName), param, type);
                if (result == ProcessMgr.ParamResult.NotSupport)
                    result = result1;
                else
                if (result1 != ProcessMgr.ParamResult.Success)
                    result = result1;
            }
            return result;
        }
        /// <summary>
        /// Disposes every frame in both caches and empties them, which forces later persistence
        /// steps to rebuild their frames.
        /// </summary>
        private void ClearInputFrameCache()
        {
            foreach (Frame frame in _inputFrameCache)
                frame.Dispose();

            foreach (KeyValuePair<TimeStamp, Frame> keyValuePair in _cbiInputFrameCache)
                keyValuePair.Value.Dispose();

            _cbiInputFrameCache.Clear();
            _inputFrameCache.Clear();
        }
        /// <summary>
        /// Returns false and the default value when the parameter is absent; a stored value of
        /// another type makes the cast throw InvalidCastException.
        /// </summary>
        private bool TryGetValue<T>(RecordParams param, out T value)
        {
            value = default(T);
            object obj;
            bool result = _modeRecord.TryGetParameter(param, out obj);
            if (result)
            {
                value = (T)obj;
            }
            return result;
        }
    }
}
