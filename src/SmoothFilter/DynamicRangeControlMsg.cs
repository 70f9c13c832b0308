/*
 * Wraps a dynamic-range and auto-TGC image filter. It gathers settings from a mode record, from
 * resource values and from an optional log DR map editor service into one DynamicRangeParms
 * object, then hands that object to an implementation obtained in the constructor. SetRunMode
 * chooses Run, PostProcess or PostClose, and Initialize branches on that choice. In Run it takes
 * settings from resources and writes the whole state back to the record; in the post modes it
 * first restores state saved earlier in the record. Initialize also compares depth, frequency,
 * compound, splice and focus values with those of its previous call and, in Run or PostProcess,
 * restarts auto TGC when any of them changed. SetParameter and StartAuto change single settings in
 * both the shared object and the record and raise NeedInit, while ProcessFrame only wraps two
 * frames and forwards them to the implementation.
 */
using System;
using System.Linq;

using ProcessMgr;

using Alsaren.ImageMapLib;
using Alsaren.Infrastructure;
using Alsaren.DataManager;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Data;

using Alsaren.ProcessUnits.DisplayLib.DopActivitor;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    /// <summary>
    /// The instance keeps one DynamicRangeParms object for its whole life and passes that same
    /// object to the implementation on every Initialize, so each Initialize hands over every
    /// setting changed here since the previous one.
    /// </summary>
    public class DynamicRangeControlMsg : IDisposable
    {
        #region private fields
        /// <summary>
        /// Shared settings object. The read methods, SetParameter and StartAuto only assign its
        /// fields and never replace it, and it is the object passed to the implementation's
        /// ReadAutoOptDataFromResource and Initialize.
        /// </summary>
        private DynamicRangeParms _data;
        /// <summary>
        /// Implementation that receives every Clear, StartAuto, Initialize, ProcessFrame and
        /// Dispose call made on this wrapper.
        /// </summary>
        private IDynamicRangeControlImpl _impl;
        /// <summary>
        /// Starts as Run, so an Initialize made before any SetRunMode call takes the Run branch and
        /// saves its state to the record.
        /// </summary>
        private RunModeEnum _runMode = RunModeEnum.Run;

        /// <summary>
        /// Returned by both ReadStateFromDataManager and SaveStateToDataManager whatever the
        /// individual reads or writes did.
        /// </summary>
        private const RunResult S_OK = RunResult.SuccessNotUsed;
        /// <summary>
        /// Resource object given to the constructor; Initialize uses it for every GetValue lookup
        /// of the DynamicControl section.
        /// </summary>
        private ImagePP ImagePPRes = null;

        /// <summary>
        /// Total TGC gain span used by the AutoTgc branch of SetParameter. With 40, slider values 0
        /// to 255 map to gains -20 to +20.
        /// </summary>
        private float m_tgcTotalGain;

        /// <summary>
        /// Looked up once in the constructor. When the service is absent this stays null, and
        /// ReadFromResources then keeps the resource values only.
        /// </summary>
        private ILogDrMapEditor _logDrMapEditor;

        private ModeRecord _modeRecord;
        private Frame _inputFrame;

        #endregion

        /// <summary>
        /// Gray bounds filled by the implementation through the out parameters of Initialize. Both
        /// stay -1 until then and return to -1 after Clear.
        /// </summary>
        public int LowGray = -1;
        public int UpGray = -1;

        /// <summary>
        /// Builds the shared settings and the implementation from the resource object. It also sets
        /// NeedInit and New to true, so callers see that Initialize has not yet run.
        /// </summary>
        public DynamicRangeControlMsg(ImagePP pRes)
        {
            _data = new DynamicRangeParms();
            LowGray = UpGray = -1;
            // The implementation is created with the same resource object that is kept in
            // ImagePPRes.
            _impl = DopActivitor.Alg.DynamicRangeControlImpl(pRes);
            ImagePPRes = pRes;

            // Fixes the TGC span at 40, giving the -20 to +20 range used when AutoTgc strings are
            // converted.
            m_tgcTotalGain = 40f;

            NeedInit = true;
            New = true;

            // The service may be unregistered; every later use checks for null first.
            _logDrMapEditor = ServiceManager.Instance.GetService<ILogDrMapEditor>();
        }

        /// <summary>
        /// Full reset: clears the implementation, both gray bounds and the posted DR and
        /// auto-TGC-start flags, and raises NeedInit and New so the next Initialize starts as on a
        /// new instance.
        /// </summary>
        public void Clear()
        {
            _impl.Clear();
            LowGray = UpGray = -1;

            // With both flags false, the next Initialize reads TGCAutoFlag from the record again
            // and the posted DR value no longer overrides drc_Linking until the record supplies it
            // once more.
            _data._isPostDRvalue = false;
            _data._isStartAutoTGC = false;
            NeedInit = true;
            New = true;
        }
        /// <summary>
        /// Lighter reset used by SetRunMode. It clears the implementation's overrides and the two
        /// flags, but leaves the gray bounds, NeedInit and New as they are.
        /// </summary>
        public void ClearOverRide()
        {
            _impl.ClearOverRide();
            _data._isPostDRvalue = false;
            _data._isStartAutoTGC = false;
        }

        /// <summary>
        /// Disposes only the implementation; the shared settings and the editor service are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            _impl.Dispose();
        }

        public void GetParameter(RecordParams paramName, ref object param)
        {

        }

        /// <summary>
        /// Gathers all settings for the current run mode into the shared object, detects geometry
        /// changes that need a new TGC, and initializes the implementation. On success it clears
        /// NeedInit and New; on an early return both keep their previous values.
        /// </summary>
        public void Initialize(ModeRecord modeRecord, Frame inputFrame)
        {
            _modeRecord = modeRecord;
            _inputFrame = inputFrame;

            object obj;
            bool suc;
            // All frame-time reads below use this timestamp, so they take the record's values as
            // of the input frame.
            TimeStamp timeStamp = inputFrame.FrameTime;
            // Each case decides where the stored settings come from and whether the rest of
            // Initialize runs at all. An early return skips the implementation's Initialize
            // completely.
            switch (_runMode)
            {
                case RunModeEnum.PostClose:
                    {
                        // A frozen single frame in PostClose is marked unavailable and returns
                        // right after the if, without reading the record.
                        if (_data._isFreezen)
                        {
                            _data._isAvailable = false;
                        }
                        else
                        {
                            // Restores the state saved in Run mode. Resources are read on top of
                            // it only when StartAuto asked for that, because SetRunMode sets
                            // _loadParamsFromRes to false in post modes.
                            ReadStateFromDataManager(modeRecord);
                            if (_data._loadParamsFromRes)
                                ReadFromResources();
                        }

                        // _isAvailable comes from the tgcautoinit key, so a record never saved in
                        // Run mode stops here.
                        if (!_data._isAvailable)
                            return;
                        break;
                    }
                case RunModeEnum.PostProcess:
                    {
                        // Same restore as PostClose, but with no check for a frozen frame.
                        ReadStateFromDataManager(modeRecord);
                        if (_data._loadParamsFromRes)
                            ReadFromResources();

                        if (!_data._isAvailable)
                            return;

                        // Sets the TGC points to a constant first; the TGCAutoPoints read further
                        // down puts recorded points back in place when the record holds a float
                        // array.
                        tgcSetZeros();

                        break;
                    }
                case RunModeEnum.Run:
                    {
                        // Run is always available. ReadFromResources therefore never returns early
                        // here and applies the editor values when the service exists.
                        _data._isAvailable = true;
                        ReadFromResources();
                        tgcSetZeros();

                        break;
                    }
                // Any other run mode returns without touching the implementation or the flags.
                default:
                    return;
            }

            bool newTGC = false;

            // Read with GetParameter rather than TryGetParameter, so this key has no fallback
            // here.
            _data._isEnabled = modeRecord.GetParameter<bool>(RecordParams.tgcautoeable);

            // StartAuto sets _isStartAutoTGC in non-Run modes, so the state it chose is kept
            // instead of being read back from TGCAutoFlag. When the key is missing, auto TGC is
            // treated as off.
            if (!_data._isStartAutoTGC)
            {
                suc = modeRecord.TryGetParameter(RecordParams.TGCAutoFlag, out obj);
                if (suc)
                    _data._isActive = Convert.ToBoolean(obj);
                else
                    _data._isActive = false;
            }

            // These four keys are read in every mode. A missing key keeps the value already in the
            // shared object.
            suc = modeRecord.TryGetParameter(RecordParams.dre_ThreshV, out obj);
            if (suc)
                _data._tdVSharpen = Convert.ToInt32(obj);

            suc = modeRecord.TryGetParameter(RecordParams.drc_Flag, out obj);
            if (suc)
                _data._isContrastDR = Convert.ToInt32(obj);

            suc = modeRecord.TryGetParameter(RecordParams.drc_Linking, out obj);
            if (suc)
                _data._drValueB = Convert.ToSingle(obj);

            suc = modeRecord.TryGetParameter(RecordParams.AutoDR_ZipFactor, out obj);
            if (suc)
                _data._drZipFactorB = Convert.ToSingle(obj);

            // In post modes, a DR value posted earlier through SetParameter replaces the
            // drc_Linking value read above, and a posted zip factor replaces AutoDR_ZipFactor.
            if (RunModeEnum.Run != _runMode)
            {
                suc = modeRecord.TryGetParameter(RecordParams.Ext_UsedDRValue_posted, out obj);
                if (suc)
                {
                    // A direct cast, so the stored value must be a boxed bool.
                    _data._isPostDRvalue = (bool)obj;
                    if (_data._isPostDRvalue == true)
                    {
                        suc = modeRecord.TryGetParameter(RecordParams.Ext_UsedDRValue_a_posted, out obj);
                        _data._drValueB = Convert.ToSingle(obj);

                        suc = modeRecord.TryGetParameter(RecordParams.Ext_UsedDRZipFactor_posted, out obj);
                        if (suc)
                            _data._drZipFactorB = Convert.ToSingle(obj);
                    }
                }
            }

            // Only PostProcess restores recorded TGC points here; PostClose keeps whatever
            // ReadStateFromDataManager set.
            if (RunModeEnum.PostProcess == _runMode)
            {
                suc = modeRecord.TryGetParameter(RecordParams.TGCAutoPoints, out obj);
                if (suc && obj is float[])
                {
                    _data.Set_tgcPoint((float[])obj);
                }
            }

            // These three values are read at the frame time and always overwrite the shared
            // object.
            modeRecord.TryGetParameter(RecordParams.Drvalue, out obj, timeStamp, ParamCategoryEnum.None);
            _data._drValueA = Convert.ToSingle(obj);

            modeRecord.TryGetParameter(RecordParams.drc_PivotPtOutA, out obj, timeStamp, ParamCategoryEnum.None);
            _data._drTurnPointOutA = Convert.ToSingle(obj);

            modeRecord.TryGetParameter(RecordParams.drc_PivotPtInA, out obj, timeStamp, ParamCategoryEnum.None);
            _data._drTurnPointInA = Convert.ToSingle(obj);

            // A change in start depth marks the TGC as new and flags _isPostTGC for the
            // implementation's Initialize below.
            modeRecord.TryGetParameter(RecordParams.DepthStart, out obj, timeStamp, ParamCategoryEnum.None);
            if (_data._scanDepthStart != Convert.ToSingle(obj))
            {
                _data._scanDepthStart = Convert.ToSingle(obj);
                newTGC = true;
                _data._isPostTGC = true;
            }

            // The end depth is handled the same way as the start depth.
            modeRecord.TryGetParameter(RecordParams.DepthStop, out obj, timeStamp, ParamCategoryEnum.None);
            if (_data._scanDepthEnd != Convert.ToSingle(obj))
            {
                _data._scanDepthEnd = Convert.ToSingle(obj);
                newTGC = true;
                _data._isPostTGC = true;
            }

            // A frequency change requests a new TGC but does not set _isPostTGC.
            modeRecord.TryGetParameter(RecordParams.PtScanFrequency, out obj, timeStamp, ParamCategoryEnum.None);
            if (_data._scanFreq != Convert.ToDouble(obj))
            {
                _data._scanFreq = Convert.ToDouble(obj);
                newTGC = true;
            }

            // The compound angle count is compared first and stored afterwards, so the next
            // Initialize compares against this frame's value.
            modeRecord.TryGetParameter(RecordParams.PtNumverofCompoundAngles_r, out obj, timeStamp, ParamCategoryEnum.None);
            if (_data._lastCompoundAngles != Convert.ToInt32(obj))
            {
                newTGC = true;
            }

            _data._lastCompoundAngles = Convert.ToInt32(obj);

            int[] spliceIndexArray = null;

            // CompoundSpliceAnglesRatio
            if (modeRecord.TryGetParameter(RecordParams.SpliceRatio, out obj, timeStamp, ParamCategoryEnum.None) &&
                obj is double[] spliceAnglesRatio)
            {
                // Converts each ratio to a column index. Ratios are capped at 1, so with
                // GridSize.X 400 a ratio of 0.5 gives 200 and a ratio of 1.3 gives 400.
                spliceIndexArray = spliceAnglesRatio
                                    .Select(x => (int)(inputFrame.GridSize.X * Math.Min(1d, x))).ToArray();
            }
            // CompoundSpliceAngles
            else if (modeRecord.TryGetParameter(RecordParams.SpliceAngle, out obj, timeStamp, ParamCategoryEnum.None) &&
                obj is int[] spliceAngles)
            {
                // The clamp below writes into the same array object that TryGetParameter returned
                // in obj. Values above the grid width become the width, for example 520 becomes
                // 400 when the width is 400.
                spliceIndexArray = spliceAngles;
                for (int ii = 0; ii < spliceIndexArray.Length; ++ii)
                {
                    //split point should not greater than screen width
                    if (spliceIndexArray[ii] > inputFrame.GridSize.X)
                    {
                        spliceIndexArray[ii] = inputFrame.GridSize.X;
                    }
                }
            }

            // When neither key yields an array, an empty array keeps the length comparison and
            // Set_splicePosition_link below working.
            if (spliceIndexArray == null)
            {
                Logger.WriteLineWarning("DynamibRangeControlMsg, fail to get SplicePoint value.");
                // Avoid the exception case below.
                spliceIndexArray = new int[0];
            }

            // A different number of splice points counts as a change. With the same count, any
            // element that differs from the stored link also counts as a change.
            if (_data._spliceSize != spliceIndexArray.Length)
            {
                _data._spliceSize = spliceIndexArray.Length;
                newTGC = true;
                _data._isPostTGC = true;
            }
            else
            {
                if (_data._spliceSize > 0)
                {
                    int[] splice_link = _data.Get_splicePosition_link();
                    for (int i = 0; i < spliceIndexArray.Length; i++)
                    {
                        if (spliceIndexArray[i] != splice_link[i])
                        {
                            newTGC = true;
                            _data._isPostTGC = true;
                        }
                    }
                }
            }
            // Stored after the comparison, so the next Initialize compares against this frame's
            // splice points.
            _data.Set_splicePosition_link(spliceIndexArray);

            // FocalDepth
            modeRecord.TryGetParameter(RecordParams.DFocusDepth, out obj, timeStamp, ParamCategoryEnum.None);
            // Focus depths follow the same rule as splice points: a different count or any
            // differing element requests a new TGC and sets _isPostTGC, and the new array is
            // stored afterwards.
            double[] newfocus = obj as double[];

            if (_data._focusSize != newfocus.Length)
            {
                _data._focusSize = newfocus.Length;
                newTGC = true;
                _data._isPostTGC = true;
            }
            else
            {
                if (_data._focusSize > 0)
                {
                    double[] focus_link = _data.Get_focusPosition_link();
                    for (int i = 0; i < newfocus.Length; i++)
                    {
                        if (newfocus[i] != focus_link[i])
                        {
                            newTGC = true;
                            _data._isPostTGC = true;
                        }
                    }
                }
            }
            _data.Set_focusPosition_link(newfocus);

            // Maps _numOfDepth onto the grid width and rounds by adding 0.5 before truncating. For
            // example, depth 8 with a scan from 0 to 16 and GridSize.X 512 gives 0.5 × 512 + 0.5 =
            // 256.5, which becomes 256. A depth above the scan start but below it in value gives a
            // negative result, which the next line clamps to 0.
            _data._numOfBlocks = (int)((_data._numOfDepth - _data._scanDepthStart) / (_data._scanDepthEnd - _data._scanDepthStart) * inputFrame.GridSize.X + 0.5);
            if (_data._numOfBlocks < 0)
                _data._numOfBlocks = 0;

            // Forced to false on every Initialize that gets this far, overriding Ext_UsedDRControl
            // as read by ReadStateFromDataManager. SaveStateToDataManager therefore writes false
            // for it in Run mode.
            _data._isDRcontrolA = false;

            // The suffix is derived from the mode kind's description, so each mode reads its own
            // variant of the DynamicControl keys.
            string modeSuffix = ImagePPEx.GetModeSuffix(modeRecord.Kind().Description, null);

            // Auto-DR and median filter settings are read from resources on every Initialize that
            // passes the switch, whatever the run mode. The last argument of each call is the
            // value given to GetValue alongside the key.
            _data._autoDRTurnOn = ImagePPEx.GetValue(ImagePPRes, "DynamicControl", modeSuffix, "AutoDRTurnOn", 0);
            _data._autoDRBase = ImagePPEx.GetValue(ImagePPRes, "DynamicControl", modeSuffix, "AutoDRBase", 60);
            _data._autoDRTurnPoint = ImagePPEx.GetValue(ImagePPRes, "DynamicControl", modeSuffix, "AutoDRTurnPoint", 180);
            _data._autoDRGama = (float)ImagePPEx.GetValue(ImagePPRes, "DynamicControl", modeSuffix, "AutoDRGama", 2.0);

            _data._medfilt = ImagePPEx.GetValue(ImagePPRes, "DynamicControl", modeSuffix, "MedfiltEnable", false);
            _data._kernelx = ImagePPEx.GetValue(ImagePPRes, "DynamicControl", modeSuffix, "MedfiltKernelX", 5);
            _data._kernely = ImagePPEx.GetValue(ImagePPRes, "DynamicControl", modeSuffix, "MedfiltKernelY", 7);
            _data._sdr = ImagePPEx.GetValue(ImagePPRes, "DynamicControl", modeSuffix, "MedfiltSDR", 1.0);
            // The implementation receives the fully assembled settings and returns the gray bounds
            // directly into LowGray and UpGray.
            _impl.Initialize(_data, modeRecord, FrameContex.Create(inputFrame), out LowGray, out UpGray);

            // _isPostTGC only has to be seen by this one implementation call, so it is reset
            // before any later Initialize.
            _data._isPostTGC = false;

            // Only Run writes state back, which is what makes tgcautoinit true for later post-mode
            // reads.
            if (_runMode == RunModeEnum.Run)
                SaveStateToDataManager(modeRecord);

            // A changed geometry restarts auto TGC with forceStart true, keeping the current
            // active state. PostClose never restarts it.
            if (newTGC &&
                (_runMode == RunModeEnum.Run || RunModeEnum.PostProcess == _runMode))
            {
                StartAuto(modeRecord, _data._isActive, true);
            }

            // This clears NeedInit after StartAuto has set it, so the restart above does not cause
            // another Initialize by itself.
            NeedInit = false;
            New = false;
        }

        /// <summary>
        /// Wraps both frames in contexts and returns the implementation's result unchanged.
        /// </summary>
        public bool ProcessFrame(Frame inputFrame, Frame outputFrame)
        {
            return _impl.ProcessFrame(FrameContex.Create(inputFrame),
                                        FrameContex.Create(outputFrame));
        }

        /// <summary>
        /// Sets the auto-TGC active state in the record, in the shared object and in the
        /// implementation, then raises NeedInit.
        /// </summary>
        public void StartAuto(ModeRecord modeRecord, bool state, bool forceStart)
        {
            // Written before the branch, so the record reflects the new state even when the
            // implementation call fails.
            modeRecord.SetParameter(RecordParams.TGCAutoFlag, state);
            _data._isActive = state;
            if (_data._isActive)
            {
                // A user-started activation also makes the next Initialize reload resource
                // parameters and marks the TGC for posting. Initialize's own forced restart
                // changes neither flag.
                if (forceStart == false)
                {
                    //StartAuto在CON exactive，TGCAuto，tgcfreezepoint，auto tgc按下執行tgc auto，但並未执行law brightness，改為強制執行TGCauto結果，而不從資料里覆蓋
                    _data._loadParamsFromRes = true;
                    _data._isPostTGC = true;
                }

            }
            else
            {
                // Deactivation always marks the TGC for posting, whatever forceStart is.
                _data._isPostTGC = true;
            }
            _impl.StartAuto(modeRecord, state, forceStart);

            // In post modes this makes the next Initialize keep _isActive instead of rereading
            // TGCAutoFlag. The flag stays set until Clear or ClearOverRide resets it.
            if (_runMode != RunModeEnum.Run)
                _data._isStartAutoTGC = true;
            NeedInit = true;
        }

        /// <summary>
        /// True when settings changed since the last complete Initialize. It is set by the
        /// constructor, Clear, StartAuto, SetParameter, ReadStateFromDataManager and SetRunMode,
        /// and cleared only at the end of a complete Initialize or by SetRunMode for PostClose.
        /// </summary>
        public bool NeedInit
        {
            get;
            private set;
        }

        /// <summary>
        /// Set true by the constructor and Clear and false by a complete Initialize. Callers can
        /// also set it directly.
        /// </summary>
        public bool New
        {
            get;
            set;
        }

        /// <summary>
        /// Fills the shared object from the implementation's resource data, then lets the log DR
        /// map editor override the contrast DR settings, the C, D and E pivot points, the
        /// coefficient, the threshold and bypass.
        /// </summary>
        private void ReadFromResources()
        {
            // Unavailable state is left untouched, so in post modes a missing tgcautoinit key also
            // skips resource loading.
            if (!_data._isAvailable)
                return;

            _impl.ReadAutoOptDataFromResource(_data);

            // From log drmap editor button.
            if (_logDrMapEditor != null)
            {
                // Applied after the resource read, so the editor's values take precedence over
                // both the resource values and any earlier record values.
                _data._isContrastDR = _logDrMapEditor.Dr.IsContrastDR;
                _data._drTurnPointInC = (float)_logDrMapEditor.Dr.ContrastDycPivotPt;
                _data._drTurnPointOutC = (float)_logDrMapEditor.Dr.ContrastDycPivotPtOut;
                _data._drTurnPointInC2 = (float)_logDrMapEditor.Dr.ContrastDycPivotPt2;

                _data._drTurnPointOutD = (float)_logDrMapEditor.Dr.DycPivotOutValueD;
                _data._drTurnPointInD = (float)_logDrMapEditor.Dr.DycDesiredPivotValueD;
                _data._drTurnPointOutE = (float)_logDrMapEditor.Dr.DycPivotOutValueE;
                _data._drTurnPointInE = (float)_logDrMapEditor.Dr.DycDesiredPivotValueE;

                _data._drCoeffC = (float)_logDrMapEditor.Dr.ContrastDycCoeff;
                _data._drThreshC = (float)_logDrMapEditor.Dr.ContrastDycThresh;

                _data._bypass = _logDrMapEditor.Dr.Bypass;
            }
        }

        /// <summary>
        /// Restores the state that SaveStateToDataManager wrote. Nothing is read unless tgcautoinit
        /// is present and true. A missing key either keeps the field's current value or assigns a
        /// fixed default, depending on the field.
        /// </summary>
        public RunResult ReadStateFromDataManager(ModeRecord modeRecord)
        {
            object obj;
            // A missing key counts as unavailable. The direct cast requires the stored value to be
            // a boxed bool.
            if (!modeRecord.TryGetParameter(RecordParams.tgcautoinit, out obj))
                _data._isAvailable = false;
            else
                _data._isAvailable = (bool)obj;

            if (_data._isAvailable)
            {
                bool suc = modeRecord.TryGetParameter(RecordParams.FrameAve, out obj);
                if (suc)
                    _data._numOfFrameAverage = Convert.ToInt32(obj);

                // The depth falls back to 0 when the key is missing; Initialize uses it in the
                // block count formula.
                suc = modeRecord.TryGetParameter(RecordParams.PreTGCDepthMax, out obj);
                if (suc)
                    _data._numOfDepth = Convert.ToSingle(obj);
                else
                    _data._numOfDepth = 0.0f;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_BlockNumber, out obj);
                if (suc)
                    _data._numOfBlocks = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.BlockHeight, out obj);
                if (suc)
                    _data._blockHeight = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.PreTGCMinBlockHeight, out obj);
                if (suc)
                    _data._minBlockHeight = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_DetectHeight, out obj);
                if (suc)
                    _data._kernalHeight = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.PreGrayBright, out obj);
                if (suc)
                    _data._grayBright = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.PreGrayDark, out obj);
                if (suc)
                    _data._grayDark = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.PreGrayDarkNF, out obj);
                if (suc)
                    _data._grayDarkNF = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_GrayLevel, out obj);
                if (suc)
                    _data._grayLevel = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_ImgBrightFactor, out obj);
                if (suc)
                    _data._imgBrightFactor = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_ImgDarkFactor, out obj);
                if (suc)
                    _data._imgDarkFactor = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_ImgBrightFactorNF, out obj);
                if (suc)
                    _data._imgBrightFactorNF = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_ImgDarkFactorNF, out obj);
                if (suc)
                    _data._imgDarkFactorNF = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.TMCToneMax, out obj);
                if (suc)
                    _data._tissueUpperDb = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_SkipHeightRatio, out obj);
                if (suc)
                    _data._skipHeightRatio = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_ImageBrightnessDb, out obj);
                if (suc)
                    _data._imageBrightnessDb = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_FadeSlope, out obj);
                if (suc)
                    _data._fadeSlope = Convert.ToSingle(obj);

                // These limits fall back to fixed defaults when missing: 0.8 and 0.6 for the
                // percentages, 0 for both defaults, and 1 and 4 for the top and bottom hole sizes.
                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_LimitBlockFactorUpper, out obj);
                if (suc)
                    _data._blockBrightPercent = Convert.ToSingle(obj);
                else
                    _data._blockBrightPercent = 0.8f;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_LimitBlockFactorLower, out obj);
                if (suc)
                    _data._blockDarkPercent = Convert.ToSingle(obj);
                else
                    _data._blockDarkPercent = 0.6f;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_LimitBlockUpper, out obj);
                if (suc)
                    _data._blockBrightDefault = Convert.ToSingle(obj);
                else
                    _data._blockBrightDefault = 0f;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_LimitBlockLower, out obj);
                if (suc)
                    _data._blockDarkDefault = Convert.ToSingle(obj);
                else
                    _data._blockDarkDefault = 0f;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_BlockTHoleSize, out obj);
                if (suc)
                    _data._blockTHoleSize = Convert.ToInt32(obj);
                else
                    _data._blockTHoleSize = 1;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_BlockBHoleSize, out obj);
                if (suc)
                    _data._blockBHoleSize = Convert.ToInt32(obj);
                else
                    _data._blockBHoleSize = 4;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_BufferNum, out obj);
                _data._recentBufferNum = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_SkipWidth, out obj);
                _data._skipWidth = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_BinNumber, out obj);
                _data._binNum = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_MinWidthThresh, out obj);
                _data._minWidthThresh = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_WidthDownRatio, out obj);
                _data._widthDownRatio = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_VarianceThresh, out obj);
                _data._varianceThresh = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_CompSlope, out obj);
                _data._compSlope = Convert.ToSingle(obj);

                // Both interpolation and block mean default to true when their keys are missing.
                suc = modeRecord.TryGetParameter(RecordParams.PreTGCInterpYN, out obj);
                if (suc)
                    _data._isBlockHoleInterp = Convert.ToBoolean(obj);
                else
                    _data._isBlockHoleInterp = true;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_UseBlockMean, out obj);
                if (suc)
                    _data._isUseBlockMean = Convert.ToBoolean(obj);
                else
                    _data._isUseBlockMean = true;

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_ChangeHist, out obj);
                if (suc)
                    _data._isChangeHist = Convert.ToBoolean(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_CalcBandCorr, out obj);
                if (suc)
                    _data._isCalcBandCorr = Convert.ToBoolean(obj);

                suc = modeRecord.TryGetParameter(RecordParams.AutoDR_ZipFactor, out obj);
                if (suc)
                    _data._drZipFactorB = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.MinDRB, out obj);
                if (suc)
                    _data._drTurnPointInB = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.MaxDRB, out obj);
                if (suc)
                    _data._drTurnPointOutB = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.dre_ThreshV, out obj);
                if (suc)
                    _data._tdVSharpen = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.drc_Flag, out obj);
                if (suc)
                    _data._isContrastDR = Convert.ToInt32(obj);

                suc = modeRecord.TryGetParameter(RecordParams.drc_PivotPtInC, out obj);
                if (suc)
                    _data._drTurnPointInC = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.drc_PivotPtOutC, out obj);
                if (suc)
                    _data._drTurnPointOutC = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.drc_PivotPtInC2, out obj);
                if (suc)
                    _data._drTurnPointInC2 = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.drc_Coeff, out obj);
                if (suc)
                    _data._drCoeffC = Convert.ToSingle(obj);

                suc = modeRecord.TryGetParameter(RecordParams.drc_Thresh, out obj);
                if (suc)
                    _data._drThreshC = Convert.ToSingle(obj);

                // exactive
                suc = modeRecord.TryGetParameter(RecordParams.Ext_UsedDRControl, out obj);
                // Direct casts, so both stored values must be boxed bools.
                if (suc)
                    _data._isDRcontrolA = (bool)obj;

                // TGC模式
                suc = modeRecord.TryGetParameter(RecordParams.PreTGCHardware, out obj);
                if (suc)
                    _data._isDRcontrolB = (bool)obj;

                // Points are taken only when the stored value is a float array; otherwise the
                // current points remain.
                suc = modeRecord.TryGetParameter(RecordParams.TGCAutoPoints, out obj);
                if (suc && obj is float[])
                {
                    _data.Set_tgcPoint((float[])obj);
                }

                // Uses 8 ports when the record has no port count.
                int totalTgcPorts;
                suc = modeRecord.TryGetParameter(ParamCategoryEnum.None, RecordParams.PreTGCPortNumber, out totalTgcPorts);
                if (suc)
                {
                    _data._totalTgcPorts = totalTgcPorts;
                }
                else
                {
                    _data._totalTgcPorts = 8;
                }

                float[] drTurnPointExts;
                // The array needs at least four entries, in the order Out D, In D, Out E, In E,
                // which is the layout SaveStateToDataManager writes.
                if (modeRecord.TryGetParameter(ParamCategoryEnum.None, RecordParams.DrTurnPointExts, out drTurnPointExts) && drTurnPointExts.Length >= 4)
                {
                    _data._drTurnPointOutD = drTurnPointExts[0];
                    _data._drTurnPointInD = drTurnPointExts[1];
                    _data._drTurnPointOutE = drTurnPointExts[2];
                    _data._drTurnPointInE = drTurnPointExts[3];
                }
                else
                {
                    Logger.WriteLineError(@"Fail to get DrTurnPointExts from DataManager, load values from ImagePP file.");
                    // Reads the resource values into a fresh object, so only the four D and E
                    // points are copied and the other fields of _data stay as restored.
                    var dzRange = new DynamicRangeParms();

                    _impl.ReadAutoOptDataFromResource(dzRange);
                    _data._drTurnPointOutD = dzRange._drTurnPointOutD;
                    _data._drTurnPointInD = dzRange._drTurnPointInD;
                    _data._drTurnPointOutE = dzRange._drTurnPointOutE;
                    _data._drTurnPointInE = dzRange._drTurnPointInE;
                }
            }

            // Raised whether or not the state was available, so callers must run Initialize again
            // after a restore.
            NeedInit = true;
            return S_OK;
        }

        /// <summary>
        /// Writes the current settings under the same keys that ReadStateFromDataManager reads, so
        /// a later post-mode restore gets them back.
        /// </summary>
        public RunResult SaveStateToDataManager(ModeRecord modeRecord)
        {
            // Written first; this is the key that makes the saved state count as available when
            // ReadStateFromDataManager runs later.
            modeRecord.SetParameter(RecordParams.tgcautoinit, true);

            modeRecord.SetParameter(RecordParams.FrameAve, _data._numOfFrameAverage);
            modeRecord.SetParameter(RecordParams.AutoDR_BlockNumber, _data._numOfBlocks);
            modeRecord.SetParameter(RecordParams.PreTGCDepthMax, _data._numOfDepth);
            modeRecord.SetParameter(RecordParams.BlockHeight, _data._blockHeight);
            modeRecord.SetParameter(RecordParams.PreTGCMinBlockHeight, _data._minBlockHeight);
            modeRecord.SetParameter(RecordParams.AutoDR_DetectHeight, _data._kernalHeight);
            modeRecord.SetParameter(RecordParams.PreGrayBright, _data._grayBright);
            modeRecord.SetParameter(RecordParams.PreGrayDark, _data._grayDark);
            modeRecord.SetParameter(RecordParams.PreGrayDarkNF, _data._grayDarkNF);
            modeRecord.SetParameter(RecordParams.AutoDR_GrayLevel, _data._grayLevel);
            modeRecord.SetParameter(RecordParams.AutoDR_ImgBrightFactor, _data._imgBrightFactor);
            modeRecord.SetParameter(RecordParams.AutoDR_ImgDarkFactor, _data._imgDarkFactor);
            modeRecord.SetParameter(RecordParams.AutoDR_ImgBrightFactorNF, _data._imgBrightFactorNF);
            modeRecord.SetParameter(RecordParams.AutoDR_ImgDarkFactorNF, _data._imgDarkFactorNF);
            modeRecord.SetParameter(RecordParams.TMCToneMax, _data._tissueUpperDb);
            modeRecord.SetParameter(RecordParams.AutoDR_SkipHeightRatio, _data._skipHeightRatio);
            modeRecord.SetParameter(RecordParams.AutoDR_ImageBrightnessDb, _data._imageBrightnessDb);
            modeRecord.SetParameter(RecordParams.AutoDR_FadeSlope, _data._fadeSlope);
            modeRecord.SetParameter(RecordParams.AutoDR_LimitBlockFactorUpper, _data._blockBrightPercent);
            modeRecord.SetParameter(RecordParams.AutoDR_LimitBlockFactorLower, _data._blockDarkPercent);
            modeRecord.SetParameter(RecordParams.AutoDR_LimitBlockUpper, _data._blockBrightDefault);
            modeRecord.SetParameter(RecordParams.AutoDR_LimitBlockLower, _data._blockDarkDefault);
            modeRecord.SetParameter(RecordParams.AutoDR_BlockTHoleSize, _data._blockTHoleSize);
            modeRecord.SetParameter(RecordParams.AutoDR_BlockBHoleSize, _data._blockBHoleSize);
            modeRecord.SetParameter(RecordParams.AutoDR_BufferNum, _data._recentBufferNum);
            modeRecord.SetParameter(RecordParams.AutoDR_SkipWidth, _data._skipWidth);
            modeRecord.SetParameter(RecordParams.AutoDR_BinNumber, _data._binNum);
            modeRecord.SetParameter(RecordParams.AutoDR_MinWidthThresh, _data._minWidthThresh);
            modeRecord.SetParameter(RecordParams.AutoDR_WidthDownRatio, _data._widthDownRatio);
            modeRecord.SetParameter(RecordParams.AutoDR_VarianceThresh, _data._varianceThresh);
            modeRecord.SetParameter(RecordParams.AutoDR_CompSlope, _data._compSlope);
            modeRecord.SetParameter(RecordParams.PreTGCInterpYN, _data._isBlockHoleInterp);
            modeRecord.SetParameter(RecordParams.AutoDR_UseBlockMean, _data._isUseBlockMean);
            modeRecord.SetParameter(RecordParams.AutoDR_ChangeHist, _data._isChangeHist);
            modeRecord.SetParameter(RecordParams.AutoDR_CalcBandCorr, _data._isCalcBandCorr);
            // Saves the posted DR flag, but not the posted value or the posted zip factor, which
            // only SetParameter writes.
            modeRecord.SetParameter(RecordParams.Ext_UsedDRValue_posted, _data._isPostDRvalue);
            modeRecord.SetParameter(RecordParams.AutoDR_ZipFactor, _data._drZipFactorB);
            modeRecord.SetParameter(RecordParams.MinDRB, _data._drTurnPointInB);
            modeRecord.SetParameter(RecordParams.MaxDRB, _data._drTurnPointOutB);
            modeRecord.SetParameter(RecordParams.Ext_UsedDRControl, _data._isDRcontrolA);
            modeRecord.SetParameter(RecordParams.PreTGCHardware, _data._isDRcontrolB);
            modeRecord.SetParameter(RecordParams.dre_ThreshV, _data._tdVSharpen);
            modeRecord.SetParameter(RecordParams.drc_Flag, _data._isContrastDR);
            modeRecord.SetParameter(RecordParams.drc_PivotPtInC, _data._drTurnPointInC);
            modeRecord.SetParameter(RecordParams.drc_PivotPtOutC, _data._drTurnPointOutC);
            modeRecord.SetParameter(RecordParams.drc_PivotPtInC2, _data._drTurnPointInC2);
            modeRecord.SetParameter(RecordParams.drc_Coeff, _data._drCoeffC);
            modeRecord.SetParameter(RecordParams.drc_Thresh, _data._drThreshC);
            modeRecord.SetParameter(RecordParams.PreTGCPortNumber, _data._totalTgcPorts);
            // Saves the current TGC points, including those written by tgcSetZeros or by the
            // AutoTgc branch.
            modeRecord.SetParameter(RecordParams.TGCAutoPoints, _data.Get_tgcPoint());
            // Packs the D and E pivot points in the four-element order that
            // ReadStateFromDataManager expects.
            modeRecord.SetParameter(RecordParams.DrTurnPointExts, new float[] { _data._drTurnPointOutD, _data._drTurnPointInD,
                                                                                _data._drTurnPointOutE, _data._drTurnPointInE });

            return S_OK;
        }

        /// <summary>
        /// Applies one named setting to the shared object and to the record, then raises NeedInit.
        /// Unknown names are logged but still raise NeedInit.
        /// </summary>
        public void SetParameter(ModeRecord modeRecord, RecordParams paramName, object param)
        {
            // In post modes the linking value is also saved as a posted DR value, so Initialize
            // later restores it in place of drc_Linking.
            if (paramName == RecordParams.drc_Linking)
            {
                _data._drValueB = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.drc_Linking, param);
                if (RunModeEnum.Run != _runMode)
                {
                    _data._isPostDRvalue = true;
                    modeRecord.SetParameter(RecordParams.Ext_UsedDRValue_posted, _data._isPostDRvalue);
                    modeRecord.SetParameter(RecordParams.Ext_UsedDRValue_a_posted, param);
                }
            }
            else if (RecordParams.AutoDR_ZipFactor == paramName)
            {
                _data._drZipFactorB = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.AutoDR_ZipFactor, param);
                // The zip factor is also saved as posted, but only in post modes and only after a
                // DR value has been posted.
                if (_runMode != RunModeEnum.Run && _data._isPostDRvalue)
                {
                    modeRecord.SetParameter(RecordParams.Ext_UsedDRZipFactor_posted, param);
                }
            }
            else if (RecordParams.Drvalue == paramName)
            {
                _data._drValueA = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.Drvalue, param);
            }
            else if (paramName == RecordParams.MinDRB)
            {
                _data._drTurnPointInB = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.MinDRB, param);
            }
            else if (paramName == RecordParams.MaxDRB)
            {
                _data._drTurnPointOutB = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.MaxDRB, param);
            }
            else if (paramName == RecordParams.PreAutoDR)
            {
                // Whatever string is passed, this branch turns hardware DR control B on; the cast
                // only requires the value to be a string or null.
                string opt = (string)param;
                _data._isDRcontrolB = true;
                modeRecord.SetParameter(RecordParams.PreTGCHardware, _data._isDRcontrolB);
            }
            else if (paramName == RecordParams.dre_ThreshV)
            {
                // Direct casts, so dre_ThreshV and drc_Flag require a boxed int; other numeric
                // branches go through Convert.ToSingle.
                _data._tdVSharpen = (int)param;
                modeRecord.SetParameter(RecordParams.dre_ThreshV, param);
            }
            else if (paramName == RecordParams.drc_Flag)
            {
                _data._isContrastDR = (int)param;
                modeRecord.SetParameter(RecordParams.drc_Flag, param);
            }
            else if (paramName == RecordParams.drc_PivotPtInC)
            {
                _data._drTurnPointInC = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.drc_PivotPtInC, param);
            }
            else if (paramName == RecordParams.drc_PivotPtOutC)
            {
                _data._drTurnPointOutC = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.drc_PivotPtOutC, param);
            }
            else if (paramName == RecordParams.drc_PivotPtInC2)
            {
                _data._drTurnPointInC2 = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.drc_PivotPtInC2, param);
            }
            else if (paramName == RecordParams.drc_Coeff)
            {
                _data._drCoeffC = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.drc_Coeff, param);
            }
            else if (paramName == RecordParams.drc_Thresh)
            {
                _data._drThreshC = Convert.ToSingle(param);
                modeRecord.SetParameter(RecordParams.drc_Thresh, param);
            }
            // TGC Auto.
            else if (paramName == RecordParams.AutoTgc)
            {
                // Parses semicolon-separated slider values with empty entries removed; the entry
                // count becomes the TGC port count.
                var pointsStr = (string)param;
                var strs = pointsStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                _data._totalTgcPorts = strs.Length;
                // Each parsed value is written into the array returned by Get_tgcPoint, so the
                // entry count must not exceed that array's length.
                var points = _data.Get_tgcPoint();
                for (int i = 0; i < strs.Length; ++i)
                {
                    float v = 0;
                    // An entry that fails to parse leaves v at 0, which becomes a gain of -20.
                    float.TryParse(strs[i], out v);
                    //Convert from (0~255) to (-20~20) gain.
                    points[i] = ((v - 127.5f) / 255.0f) * m_tgcTotalGain;
                }

                modeRecord.SetParameter(RecordParams.TGCAutoPoints, _data.Get_tgcPoint());

                // Marks the new points for posting by the next Initialize.
                _data._isPostTGC = true;
            }
            else
            {
                Logger.WriteLineError("SmoothFilter Unknown parameter: {0}", paramName);
            }

            NeedInit = true;
        }

        /// <summary>
        /// Records the run mode in both the wrapper and the shared object, clears the
        /// implementation's overrides, and decides whether resources are reloaded.
        /// </summary>
        public void SetRunMode(RunModeEnum rm, bool singleFrame)
        {
            _runMode = rm;
            _data._runMode = rm;
            // In PostClose this flag makes Initialize mark the state unavailable and return.
            _data._isFreezen = singleFrame;

            // Resets the posted and auto-start flags, so a new mode does not inherit them from the
            // previous one.
            ClearOverRide();

            // Only Run reloads resources on every Initialize; post modes do so only after a
            // user-started StartAuto.
            if (_runMode == RunModeEnum.Run)
                _data._loadParamsFromRes = true;
            else
                _data._loadParamsFromRes = false;

            // PostClose clears NeedInit; every other mode raises it.
            NeedInit = (RunModeEnum.PostClose == _runMode) ? false : true;
        }

        /// <summary>
        /// Sets each element of the array returned by Get_tgcPoint to the same constant, once per
        /// Initialize in Run or PostProcess mode.
        /// </summary>
        private void tgcSetZeros()
        {
            var points = _data.Get_tgcPoint();
            for (int i = 0; i < points.Length; ++i)
            {
                points[i] = -0.098039f;
            }
        }
    }
}
