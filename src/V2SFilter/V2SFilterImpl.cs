/*
 * Applies speckle reduction and sharpening to each image frame, using one of three paths chosen
 * from the first three characters of a string parameter: a multiscale filter followed by optional
 * contrast enhancement, a noise-diffusion (SRINCD) filter, or a preset-driven TTA filter that can
 * be split into blocks run on worker threads. Enable creates the native filter objects and worker
 * slots, and Disable writes settings back and disposes them. Execute runs once per frame: it
 * either replays a cached copy of the last output or calls DoFiltFrame and caches the result.
 * Parameter setters update fields and bump change counters, which DoFiltFrame consumes so the
 * native filters reload their settings only after a change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Helper;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.Common;
using TomTeckCommon;

namespace Alsaren.ProcessUnits.DisplayLib.V2SFilter
{
    public class V2SFilterImpl : Filter
    {
        /// <summary>
        /// Block count for the multiscale filter, read from configuration and clamped to at least
        /// 1; it also bounds how many worker slots contrast enhancement can use.
        /// </summary>
        private readonly int _vspeckle1Blocks;
        /// <summary>
        /// Worker slots shared by the TTA block filtering and the block-parallel contrast-enhance
        /// stages; Enable sizes it to the larger of the two block counts, so indexes up to either
        /// count stay in range.
        /// </summary>
        private readonly List<FilterInfo> _filterThreads = new List<FilterInfo>();
        private int _vSharpenLevel = 0;
        /// <summary>
        /// One TTA filter wrapper per block; the array length is fixed by configuration, and the
        /// entries are created lazily by DoFiltFrame and nulled again in Disable.
        /// </summary>
        private readonly ITomTekFilterInterface[] _vspeckle2Filters;
        /// <summary>
        /// Speckle preset string: "None" means pass-through, and otherwise its first three
        /// characters select _algorithmType.
        /// </summary>
        private string _speckleFilterParamSet;
        private int _edgeEhanceLevel;
        /// <summary>
        /// Set when a speckle or sharpness parameter is changed; CopyParams reports it and Execute
        /// clears it after pushing state to the records.
        /// </summary>
        private bool _changed;
        /// <summary>
        /// Counter raised on each speckle parameter change (and set to 1 by Enable); DoFiltFrame
        /// treats any value above zero as "reload settings" and then decrements it once.
        /// </summary>
        private int _speckleLevelChanged;
        private int _vSharpenLevelChanged;
        private readonly bool _threadingForContrastEnhance;
        private ProcessUnitExecutionMode _vspeckle1ExecutionMode;
        private ProcessUnitExecutionMode _vsharpenExecutionMode;
        private IVSpeckle1Filter _vspeckle1Filter;
        private Vspeckle_Type _algorithmType;
        private VEdgeEnhanceInterop _edgeEhanceFilter;
        private readonly bool _isVSpeckle2TimeDependent;
        private readonly bool _isVSpeckle1TimeDependent;
        /// <summary>
        /// Copy of the last filtered output, replayed when an input frame is marked as copied from
        /// cache; _cacheSize holds the grid it was taken at.
        /// </summary>
        private NativeArray _cacheData = new NativeArray(0);
        private IVector3D _cacheSize;
        private int _vspeckleNcdBlocks;
        private ProcessUnitExecutionMode _vspeckleNcdExecutionMode;
        private IVspeckleNcdFilter _vspeckleNcdFilter;

        /// <summary>
        /// Reads block counts and time-dependence flags from the "V2SFilter" configuration section;
        /// native filters are not created here but in Enable.
        /// </summary>
        public V2SFilterImpl(ImagePP imagePp) : base(imagePp)
        {
            InitializeCommands();
            ProcessUnitName = ProcessUnitNames.V2SFilter;
            _outputSampleType = SampleTypeEnum.SampleType_Adjusted;
            _speckleFilterParamSet = "None";
            _algorithmType = Vspeckle_Type.VSPECKLE_MULTISCALE;
            _edgeEhanceLevel = 0;
            _threadingForContrastEnhance = ResourceManager.GetValue<bool>("V2SFilter", "UseThreadForContrastEnhance", true);
            _vspeckle1ExecutionMode = _vsharpenExecutionMode = ProcessUnitExecutionMode.ExecutionMode_AsyncRun;

            _vspeckle1Blocks = ResourceManager.GetValue<int>("V2SFilter", "SyncBlocks", 1);
            // A zero or negative configured block count would give no blocks and no worker slots,
            // so every count is raised to 1.
            if (_vspeckle1Blocks < 1) _vspeckle1Blocks = 1;
            var vspeckle2Blocks = ResourceManager.GetValue<int>("V2SFilter", "VSpeckle2SyncBlocks", 1);
            if (vspeckle2Blocks < 1) vspeckle2Blocks = 1;
            _vspeckle2Filters = new ITomTekFilterInterface[vspeckle2Blocks];
            _vspeckleNcdBlocks = ResourceManager.GetValue<int>("V2SFilter", "NcdSyncBlocks", 1);
            _vspeckleNcdExecutionMode = ProcessUnitExecutionMode.ExecutionMode_AsyncRun;
            if (_vspeckleNcdBlocks < 1) _vspeckleNcdBlocks = 1;
            // The configuration keys state independence, so each flag is negated: by default
            // VSpeckle2 is time-dependent and VSpeckle1 is not.
            _isVSpeckle2TimeDependent = !ResourceManager.GetValue<bool>("V2SFilter", "VSpeckle2TimeIndependent", false);
            _isVSpeckle1TimeDependent = !ResourceManager.GetValue<bool>("V2SFilter", "VSpeckle1TimeIndependent", true);
        }

        public override void Disable()
        {
            // Settings are written back to the records only once the unit has been initialized,
            // before base.Disable runs.
            if (_initialized)
            {
                SetStateToDataMgr();
            }
            base.Disable();
            // Each native filter is disposed and its field nulled, so a later Enable or the lazy
            // TTA setup creates fresh instances.
            if (_edgeEhanceFilter != null)
            {
                _edgeEhanceFilter.Dispose();
                _edgeEhanceFilter = null;
            }
            if (_vspeckle1Filter != null)
            {
                _vspeckle1Filter.Dispose();
                _vspeckle1Filter = null;
            }
            if (_vspeckleNcdFilter != null)
            {
                _vspeckleNcdFilter.Dispose();
                _vspeckleNcdFilter = null;
            }
            for (int i = 0; i < _vspeckle2Filters.Length; i++)
            {
                if (_vspeckle2Filters[i] != null)
                {
                    _vspeckle2Filters[i].Dispose();
                    _vspeckle2Filters[i] = null;
                }
            }
            // Worker slots are destroyed and the list cleared, because Enable adds a new set each
            // time it runs.
            for (int i = 0; i < _filterThreads.Count; i++)
            {
                _filterThreads[i].Destroy();
            }
            _filterThreads.Clear();
        }

        public override bool Enable()
        {
            base.Enable();
            // Settings must be loaded before the filters are built, because the edge-enhance
            // filter is created with _edgeEhanceLevel already applied.
            GetStateFromDataMgr();

            if (ServiceManager.Os.IsWin())
            {
                _edgeEhanceFilter = new VEdgeEnhanceInterop(ImagePPRes, 1024, 512);
                // A zero native handle means the edge filter could not be created; leaving the
                // field null makes ContrastEnhance return without doing anything.
                if (_edgeEhanceFilter.Handle == IntPtr.Zero)
                {
                    _edgeEhanceFilter = null;
                }
                else
                {
                    _edgeEhanceFilter.UpdateFilterLevel(_edgeEhanceLevel);
                }

                _vspeckle1Filter = new VSpeckle1FilterProxy(_vspeckle1Blocks, ImagePPRes);
            }
            else
            {
                // Outside Windows no edge-enhance filter is created, so the multiscale path runs
                // without contrast enhancement.
                _vspeckle1Filter = new VSpeckle1FilterProxyNative(_vspeckle1Blocks, ImagePPRes);
                Logger.WriteLineError("TODO VEdgeEnhance Not implemented");
            }

            // One slot per block for whichever of the multiscale or TTA paths uses more blocks;
            // for example, 4 multiscale blocks and 2 TTA blocks give 4 slots.
            for (int i = 0; i < Math.Max(_vspeckle1Blocks, _vspeckle2Filters.Length); i++)
            {
                _filterThreads.Add(new FilterInfo());
            }

            // Both counters start at 1 so the first filtered frame passes the current preset and
            // sharpen level to the native filter.
            _speckleLevelChanged = _vSharpenLevelChanged = 1;

            if (ServiceManager.Os.IsWin())
                _vspeckleNcdFilter = new VspeckleNcdFilterProxy(_vspeckleNcdBlocks, ImagePPRes);
            else
                _vspeckleNcdFilter = new VspeckleNcdFilterProxyNative(_vspeckleNcdBlocks, ImagePPRes);
            return true;
        }

        /// <summary>
        /// Managed disposal also calls Disable to release the native filters and worker slots, and
        /// then frees the cached output buffer.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);

            if (disposeMe)
            {
                Disable();
                _cacheData.Dispose();
            }
        }

        /// <summary>
        /// Tells the base class whether parameters changed since the last time state was pushed to
        /// the records.
        /// </summary>
        protected override bool CopyParams()
        {
            return _changed;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            bool doProcess, needSetParam;
            // PreExecute fetches the input frame into _inputFrame and reports whether parameters
            // must be written back; a false result means there is no input, so no frame is
            // produced.
            bool bInput = PreExecute(dmTimeStamp, out doProcess, out needSetParam, getInput, false);
            if (!bInput) return null;

            if (needSetParam)
            {
                SetStateToDataMgr();
               _changed = false;
            }

            TimeStamp outputTime = _inputFrame.FrameTime;
            IVector3D outputGridSize = _inputFrame.GridSize;
            // The output frame keeps the input's time stamp and grid size; only the sample type
            // changes to the adjusted type.
            Frame outputFrame = SetupOutputFrame(outputTime, outputGridSize, _outputSampleType);
            if (outputFrame is null) return null;

            // A cached input can reuse the last filtered output only when that output was taken at
            // the same grid size; otherwise the frame goes through DoFiltFrame.
            if (_inputFrame.CopiedFromCache && CacheValid(outputGridSize))
            {
                // Copies VectorIncrement × Beams × SampleSize bytes of the cached output into the
                // new frame; for example, 512 × 128 × 1 gives 65536 bytes.
                NativeMemory.Copy(outputFrame.FrameAddress(), _cacheData.Start, (long)outputFrame.VectorIncrement * outputGridSize.Beams * outputFrame.SampleSize);
                FinishFrameProcessing(outputFrame, true);
                Logger.ForceWriteLine("V2SFilter.CopyFrame");
            }
            else
            {
                // Only a NoError result is finished and cached; on any other status the unfinished
                // output frame is still returned.
                var status = DoFiltFrame(_inputFrame, outputFrame);
                if (status == ProcessMgr.UpdateResultEnum.NoError)
                {
                    FinishFrameProcessing(outputFrame, true);
                    CacheOutout(outputFrame);
                }
                // Clearing the flag after filtering means geometry is sent to the filters only for
                // the first frame after a geometry change.
                _geometryChanged = false;
                _alsarenDebugFlag = 20;
            }
            return outputFrame;
        }

        /// <summary>
        /// Stores the grid size and a byte copy of the frame so a later cached input can skip
        /// filtering.
        /// </summary>
        private void CacheOutout(Frame outputFrame)
        {
            _cacheSize = outputFrame.GridSize;
            var byteSize = outputFrame.VectorIncrement * outputFrame.GridSize.Beams * outputFrame.SampleSize;
            // The buffer is resized when too small, or when more than 10240 bytes larger than
            // needed; for example, a need of 100000 keeps a 105000-byte buffer but shrinks a
            // 120000-byte one.
            if (_cacheData.Length < byteSize || _cacheData.Length > (byteSize + 10240))
            {
                _cacheData.Resize(byteSize);
            }
            NativeMemory.Copy(_cacheData.Start, outputFrame.FrameAddress(), byteSize);
        }

        private bool CacheValid(IVector3D gridSize)
        {
            // Compares the stored grid with the requested one using ==; before anything is cached
            // _cacheSize is null.
            return _cacheSize == gridSize;
        }

        /// <summary>
        /// Only the speckle preset (a string) and the sharpness level (an int) can be read back;
        /// any other name gives InvalidParam with a null value.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            ProcessMgr.ParamResult paramResult = ProcessMgr.ParamResult.NoError;
            switch (paramName)
            {
                case RecordParams.VSpeckFilterLevel:
                    param = _speckleFilterParamSet;
                    break;
                case RecordParams.VSharpnessLevel:
                    param = _vSharpenLevel;
                    break;
                default:
                    paramResult = ProcessMgr.ParamResult.InvalidParam;
                    break;
            }
            return paramResult;
        }

        /// <summary>
        /// Loads settings during Enable; the speckle preset is looked up in the output process
        /// cache, then the mode record, then the render record, and the first hit wins.
        /// </summary>
        private void GetStateFromDataMgr()
        {
            if ((_outputProcessCache.TryGetParameter(RecordParams.VSpeckFilterLevel, out var y)
                  || _modeRecord.TryGetParameter(RecordParams.VSpeckFilterLevel, out y))
                || _renderRecord.TryGetParameter(RecordParams.VSpeckFilterLevel, out y))
            {
                _speckleFilterParamSet = (string)y;
            }
            else
            {
                // With no stored preset the filter falls back to pass-through.
                _speckleFilterParamSet = "None";
            }

            // A "None" preset leaves _algorithmType as it was, since pass-through ignores the
            // algorithm.
            if (_speckleFilterParamSet != "None")
            {
                if (_speckleFilterParamSet.Length < 3)
                {
                    _algorithmType = Vspeckle_Type.VSPECKLE_MULTISCALE;
                }
                else
                {
                    // The prefix match is case-sensitive; for example, "SRI2" and "MSK1" both
                    // select SRINCD, "TTA7" selects TTA, and an unknown prefix such as "abc"
                    // selects multiscale. DoFiltFrame only handles multiscale, SRINCD and TTA, and
                    // throws NotSupportedException for the MCM, CED, NCD and ABF types chosen
                    // here.
                    string algorithmType = _speckleFilterParamSet.Substring(0, 3);
                    if (algorithmType == "mcm")
                    {
                        _algorithmType = Vspeckle_Type.VSPECKLE_MCM;
                    }
                    else if (algorithmType == "ced")
                    {
                        _algorithmType = Vspeckle_Type.VSPECKLE_CED;
                    }
                    else if (algorithmType == "ncd")
                    {
                        _algorithmType = Vspeckle_Type.VSPECKLE_NCD;
                    }
                    else if (algorithmType == "abf")
                    {
                        _algorithmType = Vspeckle_Type.VSPECKLE_ABF;
                    }
                    else if (algorithmType == "TTA")
                    {
                        _algorithmType = Vspeckle_Type.TTA;
                    }
                    else if (algorithmType == "SRI" || algorithmType == "MSK")
                    {
                        _algorithmType = Vspeckle_Type.SRINCD;
                    }
                    else if (algorithmType == "WLT")
                    {
                        _algorithmType = Vspeckle_Type.VSPECKLE_MULTISCALE;
                    }
                    else
                    {
                        _algorithmType = Vspeckle_Type.VSPECKLE_MULTISCALE;
                    }
                }
            }
            // Edge and sharpness levels come only from the render record, and execution modes only
            // from the mode record; each field keeps its current value when the parameter is
            // missing.
            if (_renderRecord.TryGetParameter(RecordParams.EdgeEnhanceLevel, out y))
            {
                _edgeEhanceLevel = Convert.ToInt32(y);
            }

            if (_renderRecord.TryGetParameter(RecordParams.VSharpnessLevel, out y))
            {
                _vSharpenLevel = Convert.ToInt32(y);
            }

            if (_modeRecord.TryGetParameter(RecordParams.VSpeckle1ExecutionMode, out y))
            {
                _vspeckle1ExecutionMode = (ProcessUnitExecutionMode)Convert.ToInt32(y);
            }

            if (_modeRecord.TryGetParameter(RecordParams.VSharpenExecutionMode, out y))
            {
                _vsharpenExecutionMode = (ProcessUnitExecutionMode)Convert.ToInt32(y);
            }
        }

        /// <summary>
        /// Registers the parameter names and value types this unit accepts through the data
        /// manager.
        /// </summary>
        private void InitializeCommands()
        {
            CommandEntries.AddRange(new[]{
                DataMgrHelper.Make<int>(RecordParams.VSharpnessLevel    ),
                DataMgrHelper.Make<string>(RecordParams.VSpeckFilterLevel),
                DataMgrHelper.Make<double>(RecordParams.EnhanceLevel    ),
                DataMgrHelper.Make<int>(RecordParams.VSpeckle1ExecutionMode),
                DataMgrHelper.Make<int>(RecordParams.VSharpenExecutionMode  ),
                DataMgrHelper.Make<double>(RecordParams.FilterLevel  )
            });
        }

        /// <summary>
        /// Keeps the preset consistent with the edge level, which is an int compared against 0.01:
        /// "None" with an edge level of 1 or more becomes "Low", and "Low" with a level of 0 or
        /// less becomes "None".
        /// </summary>
        private void SetAndCheckClarityRes(string paramSet)
        {
            _speckleFilterParamSet = paramSet;
            _changed = true;
            if (_speckleFilterParamSet == "None" && _edgeEhanceLevel > 0.01f)
            {
                _speckleFilterParamSet = "Low";
            }
            else if (_speckleFilterParamSet == "Low" && _edgeEhanceLevel < 0.01f)
            {
                _speckleFilterParamSet = "None";
            }
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ProcessMgr.ParamResult paramResult = ProcessMgr.ParamResult.NoError;
            switch (paramName)
            {
                // Accepted with no effect on state, so it still returns NoError.
                case RecordParams.EnhanceLevel:
                    break;
                case RecordParams.VSpeckFilterLevel:
                    string speckleParamSet = (string)param;
                    // Bumped before the comparison, so even setting the same preset again makes
                    // the native filter reload its settings on the next frame.
                    Interlocked.Increment(ref _speckleLevelChanged);
                    // The algorithm is re-parsed only for a new, non-"None" preset; unlike
                    // GetStateFromDataMgr there is no explicit "WLT" case, but it reaches the same
                    // multiscale default.
                    if (speckleParamSet != "None" && _speckleFilterParamSet != speckleParamSet)
                    {
                        if (speckleParamSet.Length < 3)
                        {
                            _algorithmType = Vspeckle_Type.VSPECKLE_MULTISCALE;
                        }
                        else
                        {
                            string algorithmType = speckleParamSet.Substring(0, 3);
                            if (algorithmType == "mcm")
                            {
                                _algorithmType = Vspeckle_Type.VSPECKLE_MCM;
                            }
                            else if (algorithmType == "ced")
                            {
                                _algorithmType = Vspeckle_Type.VSPECKLE_CED;
                            }
                            else if (algorithmType == "ncd")
                            {
                                _algorithmType = Vspeckle_Type.VSPECKLE_NCD;
                            }
                            else if (algorithmType == "abf")
                            {
                                _algorithmType = Vspeckle_Type.VSPECKLE_ABF;
                            }
                            else if (algorithmType == "TTA")
                            {
                                _algorithmType = Vspeckle_Type.TTA;
                            }
                            else if (algorithmType == "SRI" || algorithmType == "MSK")
                            {
                                _algorithmType = Vspeckle_Type.SRINCD;
                            }
                            else
                            {
                                _algorithmType = Vspeckle_Type.VSPECKLE_MULTISCALE;
                            }
                        }
                    }
                    // Applied after parsing, so the stored preset may become "Low" or "None"
                    // depending on the edge level even though _algorithmType was set from the
                    // requested string.
                    SetAndCheckClarityRes(speckleParamSet);
                    // InvalidData is OR-ed into the result so the caller knows the current output
                    // no longer matches the parameters.
                    paramResult |= ProcessMgr.ParamResult.InvalidData;
                    // When the result is pass-through, state is written to the records at once
                    // rather than waiting for Execute.
                    if (_speckleFilterParamSet == "None")
                        SetStateToDataMgr();
                    break;
                case RecordParams.VSharpnessLevel:
                    Interlocked.Increment(ref _vSharpenLevelChanged);
                    _changed = true;
                    _vSharpenLevel = Convert.ToInt32(param);
                    {
                        // The ContrastDR value is read only for the log line; DoFiltFrame reads it
                        // again when it applies the sharpen override.
                        var isContrastDR = _modeRecord.GetParameter<int>(ParamCategoryEnum.Image, RecordParams.ContrastDR);
                        Logger.WriteLineInfo("V2S.SetParam(IsContrastDR:{0}, VSharpen:{1})", isContrastDR, _vSharpenLevel);
                    }
                    paramResult |= ProcessMgr.ParamResult.InvalidData;
                    break;
                case RecordParams.VSpeckle1ExecutionMode:
                    // Execution modes are stored without change counters; they take effect on the
                    // next frame DoFiltFrame processes.
                    _vspeckle1ExecutionMode = (ProcessUnitExecutionMode)(int)param;
                    break;
                case RecordParams.VSharpenExecutionMode:
                    _vsharpenExecutionMode = (ProcessUnitExecutionMode)(int)param;
                    break;
                default:
                    paramResult = ProcessMgr.ParamResult.InvalidParam;
                    break;
            }
            return paramResult;
        }

        /// <summary>
        /// Writes the preset, sharpness and edge level to both records, and the two execution modes
        /// to the mode record only.
        /// </summary>
        private void SetStateToDataMgr()
        {
            _renderRecord.SetParameter(RecordParams.VSpeckFilterLevel, _speckleFilterParamSet);
            _modeRecord.SetParameter(RecordParams.VSpeckFilterLevel, _speckleFilterParamSet);

            _renderRecord.SetParameter(RecordParams.VSharpnessLevel, _vSharpenLevel);
            _modeRecord.SetParameter(RecordParams.VSharpnessLevel, _vSharpenLevel);

            _renderRecord.SetParameter(RecordParams.EdgeEnhanceLevel, _edgeEhanceLevel);
            _modeRecord.SetParameter(RecordParams.EdgeEnhanceLevel, _edgeEhanceLevel);

            _modeRecord.SetParameter(RecordParams.VSpeckle1ExecutionMode, (int)_vspeckle1ExecutionMode);

            _modeRecord.SetParameter(RecordParams.VSharpenExecutionMode, (int)_vsharpenExecutionMode);
        }

        /// <summary>
        /// Sends beam geometry to the noise-diffusion filter; each cached value is unboxed as bool
        /// or double, so the input cache must hold them with those types.
        /// </summary>
        private void SetGeometryInfoToFilter()
        {
            if (!_geometryChanged) return;

            _inputProcessCache.TryGetParameter<object>(RecordParams.SteeringDirectionIsParallel, out var isParallel, _inputFrame.FrameTime, ParamCategoryEnum.Image);
            _inputProcessCache.TryGetParameter<object>(RecordParams.SpatialSampleIncrement, out var beamSpacing_m, _inputFrame.FrameTime, ParamCategoryEnum.Image);
            // Spacings and the start offset are multiplied by 1000 before being passed on; for
            // example, 0.0002 becomes 0.2.
            var beamSpacing = Convert.ToSingle((double)beamSpacing_m) * 1000;
            _inputProcessCache.TryGetParameter<object>(RecordParams.SpatialSampleIncrement2, out var lineSpacing_m, _inputFrame.FrameTime, ParamCategoryEnum.Image);
            var lineSpacing = Convert.ToSingle((double)lineSpacing_m) * 1000;
            _inputProcessCache.TryGetParameter<object>(RecordParams.BeamToSteeringAngle, out var angle_rad, _inputFrame.FrameTime, ParamCategoryEnum.Image);
            var angle_rad_f = Convert.ToSingle((double)angle_rad);
            // With parallel steering the angle is multiplied by 1000; otherwise it is converted
            // from radians to degrees, for example 0.5236 × 180 / 3.1415925 ≈ 30.
            float angle = (bool)isParallel ? (angle_rad_f * 1000) : (angle_rad_f * 180 / 3.1415925f);
            _inputProcessCache.TryGetParameter<object>(RecordParams.StartSampleOffset, out var startSampleOffset_m, _inputFrame.FrameTime, ParamCategoryEnum.Image);
            float startSampleOffset = Convert.ToSingle(1000d * (double)startSampleOffset_m);
            if (_vspeckleNcdFilter != null)
            {
                _vspeckleNcdFilter.setGeometry((bool)isParallel, startSampleOffset, angle, lineSpacing, beamSpacing);
            }
        }

        /// <summary>
        /// Filters one frame into the output frame and returns AllocationFailed if a TTA call
        /// reports a nonzero status; an unsupported algorithm type throws instead.
        /// </summary>
        private ProcessMgr.UpdateResultEnum DoFiltFrame(Frame inputFrame, Frame outputFrame)
        {
            var gridSize = inputFrame.GridSize;
            bool noFilterOrUsedCache = _speckleFilterParamSet == "None";
            // Geometry is sent even when the frame is only copied, so _geometryChanged, which
            // Execute clears afterwards, is not lost for the noise-diffusion filter.
            SetGeometryInfoToFilter();
            // A pass-through preset or an input that is already a cached copy is copied without
            // filtering, and the cached-copy flag is carried over to the output.
            if (noFilterOrUsedCache || inputFrame.CopiedFromCache)
            {
                //no filters, copy
                outputFrame.CopyFrameData(inputFrame);
                outputFrame.CopiedFromCache = inputFrame.CopiedFromCache;
                
            }
            else
            {
                int inputVectorIncrement = inputFrame.VectorIncrement;
                IntPtr inputPt = inputFrame.FramePtr();
                IntPtr outputPtr = outputFrame.FramePtr();
                int outputVectorIncrement = outputFrame.VectorIncrement;
                if (_algorithmType == Vspeckle_Type.VSPECKLE_MULTISCALE)
                {
                    bool sw = false;
                    bool debugMessage = false;
                    Logger.WriteLineInfoIf(debugMessage, "V2SFilter start, w:{0}, h:{1}", gridSize.Beams, inputVectorIncrement);
                    int syncBlocks = _vspeckle1Blocks;

                    // A single-threaded speckle stage forces sharpening to run synchronously too,
                    // and the forced mode persists in the field for later frames.
                    if (_vspeckle1ExecutionMode == ProcessUnitExecutionMode.ExecutionMode_SyncRun && _vsharpenExecutionMode == ProcessUnitExecutionMode.ExecutionMode_AsyncRun)
                    {
                        Logger.WriteLineError("When running VSpeckle with one thread, VSharpen can not be multi-thread");
                        _vsharpenExecutionMode = ProcessUnitExecutionMode.ExecutionMode_SyncRun;
                    }
                    // Both SyncRun and DoNotRun count as "run once", which makes the speckle stage
                    // and ContrastEnhance use a single block.
                    bool vspeckle1RunOnce = _vspeckle1ExecutionMode != ProcessUnitExecutionMode.ExecutionMode_AsyncRun;
                    if (vspeckle1RunOnce)
                    {
                        syncBlocks = 1;
                    }
                    string filterParamSet = _speckleFilterParamSet;
                    int vsharpenLevel = _vSharpenLevel;
                    var param1Level = _modeRecord.GetParameter<int>(ParamCategoryEnum.Image, RecordParams.ContrastDR);
                    // When ContrastDR is 1 the sharpen level passed to the filter is forced to 2;
                    // the stored level is left unchanged.
                    if (param1Level == 1)
                    {
                        vsharpenLevel = 2;
                    }

                    if (_vspeckle1ExecutionMode != ProcessUnitExecutionMode.ExecutionMode_DoNotRun)
                    {
                        int vspecklePrefilterBlockOverlap = ResourceManager.GetValue<int>("V2SFilter", "VSpeckle1BlockOverlap", 40);
                        // Either counter being above zero makes the native filter reload its
                        // preset and sharpen level; each counter is then decremented once, so a
                        // change made during the call stays pending for the next frame.
                        bool setFilterParam = _speckleLevelChanged > 0;
                        bool setSharpParam = _vSharpenLevelChanged > 0;
                        _vspeckle1Filter.doFilterFrame(inputPt, outputPtr, inputVectorIncrement, outputVectorIncrement, gridSize.Samples, gridSize.Beams, syncBlocks, vspecklePrefilterBlockOverlap, setFilterParam || setSharpParam, filterParamSet, vsharpenLevel);
                        VerifyHeap(outputFrame, "VerifyHeap 17");
                        if (setFilterParam) Interlocked.Decrement(ref _speckleLevelChanged);
                        if (setSharpParam) Interlocked.Decrement(ref _vSharpenLevelChanged);
                    }
                    else
                    {
                        // With speckle filtering disabled the input is copied as is, so
                        // ContrastEnhance still has data in the output buffer to work on.
                        NativeMemory.Copy(outputPtr, inputPt, inputVectorIncrement * gridSize.Beams);
                    }
                    // Contrast enhancement runs in place on the output buffer, after the speckle
                    // stage.
                    ContrastEnhance(outputPtr, gridSize, inputVectorIncrement, syncBlocks);
                    Logger.WriteLineInfoIf(sw, "V2SFilter end");
                }
                else if (_algorithmType == Vspeckle_Type.SRINCD)
                {
                    bool vsw = false;
                    bool debugMessage = false;

                    Logger.WriteLineInfoIf(debugMessage, "V2SFilter start, w:{0}, h:{1}", gridSize.Beams, inputVectorIncrement);

                    // Block splitting for this path is done inside the noise-diffusion filter,
                    // using its own block count and overlap.
                    int syncBlocks = _vspeckleNcdBlocks;
                    int ncdBlockOverlap = ResourceManager.GetValue<int>("V2SFilter", "ncdBlockOverlap", 40);

                    string filterParamSet = _speckleFilterParamSet;
                    int vsharpenLevel = _vSharpenLevel;
                    var param1Level = _modeRecord.GetParameter<int>(ParamCategoryEnum.Image, RecordParams.ContrastDR);

                    // Here ContrastDR equal to 1 forces a sharpen level of -1, unlike the
                    // multiscale path, which forces 2.
                    if (param1Level == 1)
                    {
                        vsharpenLevel = -1;
                    }

                    bool setFilterParam = _speckleLevelChanged > 0;
                    _vspeckleNcdFilter.doFilterFrame(inputPt, outputPtr, gridSize.Samples, gridSize.Beams, syncBlocks, ncdBlockOverlap, setFilterParam, filterParamSet, vsharpenLevel);
                    VerifyHeap(outputFrame, "VerifyHeap 19");
                    if (setFilterParam) Interlocked.Decrement(ref _speckleLevelChanged);

                    Logger.WriteLineInfoIf(vsw, "V2SFilter end");
                }
                else if (_algorithmType == Vspeckle_Type.TTA)
                {
                    bool msw = false;
                    bool debugMessage = false;
                    Logger.WriteLineInfoIf(debugMessage, "V2SFilter start, w:{0}, h:{1}", gridSize.Beams, inputVectorIncrement);
                    // Wrappers are created on first use after Enable or Disable and then reused
                    // across frames.
                    for (int i = 0; i < _vspeckle2Filters.Length; i++)
                    {
                        if (_vspeckle2Filters[i] == null)
                        {
                            var t = new TomTeckFilterWrap();
                            _vspeckle2Filters[i] = t;
                        }
                    }

                    List<AsyncBlock> allBlocks = new List<AsyncBlock>();
                    int firstSamples = 0;
                    var asyncBlocksCount = _vspeckle2Filters.Length;
                    // With one block, allBlocks stays empty and the whole frame is filtered in one
                    // call further down.
                    if (asyncBlocksCount > 1)
                    {
                        int vspeckle2BlockOverlap = ResourceManager.GetValue<int>("V2SFilter", "BlockOverlap", 30);
                        AsyncBlock.Seperate(allBlocks, vspeckle2BlockOverlap, asyncBlocksCount, inputVectorIncrement, false);
                    }
                    int length = _speckleFilterParamSet.Length;
                    // Everything after the three-character prefix is parsed as the preset number,
                    // for example "TTA12" gives 12; a non-numeric or empty suffix makes
                    // Convert.ToUInt32 throw.
                    string param = _speckleFilterParamSet.Substring(3, length - 3);
                    uint preset = Convert.ToUInt32(param);
                    for (int i = 0; i < _vspeckle2Filters.Length; i++)
                    {
                        if (_vspeckle2Filters[i] != null)
                        {
                            if (preset != ulong.MaxValue)
                            {
                                // The preset is applied to every wrapper on every frame, and the
                                // first nonzero status aborts the frame as AllocationFailed.
                                if (_vspeckle2Filters[i].setPreset(preset) != 0) return ProcessMgr.UpdateResultEnum.AllocationFailed;
                            }
                        }
                    }

                    if (_geometryChanged)
                    {
                        _inputProcessCache.TryGetParameter<object>(RecordParams.SteeringDirectionIsParallel, out var isParallel, _inputFrame.FrameTime, ParamCategoryEnum.Image);
                        _inputProcessCache.TryGetParameter<object>(RecordParams.SpatialSampleIncrement, out var sampleIncrementValue, _inputFrame.FrameTime, ParamCategoryEnum.Image);
                        double sampleIncrement = (double)sampleIncrementValue;
                        _inputProcessCache.TryGetParameter<object>(RecordParams.SpatialSampleIncrement2, out var sampleIncrement2Value, _inputFrame.FrameTime, ParamCategoryEnum.Image);
                        double sampleIncrement2 = (double)sampleIncrement2Value;
                        _inputProcessCache.TryGetParameter<object>(RecordParams.BeamToSteeringAngle, out var beamAngleValue, _inputFrame.FrameTime, ParamCategoryEnum.Image);
                        double beamAngle = (double)beamAngleValue;
                        // Geometry is pushed only after a change; in both branches the sample
                        // spacing is 1000 × (SpatialSampleIncrement − SpatialSampleIncrement2),
                        // and the parallel angle is 1000 × BeamToSteeringAngle.
                        if ((bool)isParallel)
                        {
                            double spatialSampleIncrement = 1000 * (sampleIncrement - sampleIncrement2);
                            double parallelAngle = 1000 * beamAngle;
                            foreach (var vspeckle2Filter in _vspeckle2Filters)
                            {
                                if (vspeckle2Filter.setParallelGeometry(parallelAngle, spatialSampleIncrement) != 0)
                                    return ProcessMgr.UpdateResultEnum.AllocationFailed;
                            }
                        }
                        else
                        {
                            // For the sector case the values are passed to setSectorGeometry in
                            // the order computed here: the beam angle value as its first argument,
                            // and -1000 × StartSampleOffset as its second.
                            double startSampleOffset = beamAngle;
                            double sampleSpacing = 1000 * (sampleIncrement - sampleIncrement2);
                            _inputProcessCache.TryGetParameter<object>(RecordParams.StartSampleOffset, out var startSampleOffsetValue, _inputFrame.FrameTime, ParamCategoryEnum.Image);
                            double angle = -1000 * (double)startSampleOffsetValue;
                            foreach (var vspeckle2Filter in _vspeckle2Filters)
                            {
                                if (vspeckle2Filter.setSectorGeometry(startSampleOffset, angle, sampleSpacing) != 0)
                                    return ProcessMgr.UpdateResultEnum.AllocationFailed;
                            }
                        }
                    }
                    if (asyncBlocksCount <= 1)
                    {
                        // Single-block run: wrapper 0 filters the whole frame directly from input
                        // to output.
                        int result = _vspeckle2Filters[0].filter(outputPtr, inputPt, inputVectorIncrement, gridSize.Beams);
                        if (result != 0) return ProcessMgr.UpdateResultEnum.AllocationFailed;
                        VerifyHeap(outputFrame, "VerifyHeap 18");
                    }
                    else
                    {
                        for (int i = 0; i < asyncBlocksCount; i++)
                        {
                            int blockDataSize = (int)allBlocks[i].dataSamples * gridSize.Beams;
                            // Each worker slot gets its own filter wrapper and block description,
                            // and reads from the shared input pointer.
                            _filterThreads[i].Initialize(new TomTeckFilter(_vspeckle2Filters[i]), inputPt, inputVectorIncrement, gridSize.Beams, allBlocks[i]);
                            firstSamples += blockDataSize;
                        }
                        // Run processes all the slots, and any failure aborts the frame before
                        // stitching.
                        bool successful = FilterInfo.Run(_filterThreads);
                        if (!successful) return ProcessMgr.UpdateResultEnum.AllocationFailed;

                        //join them together
                        firstSamples = 0;
                        // Stitching drops each block's leading overlap. For beam j, dataSamples
                        // bytes are copied from the slot output at Width × j + preOverlap to the
                        // output at outputVectorIncrement × j plus the running sum of earlier
                        // blocks' dataSamples. For example, a block with Width 316, preOverlap 30
                        // and dataSamples 256 reads beam 2 from offset 662.
                        for (int i = 0; i < asyncBlocksCount; i++)
                        {
                            int cutPreNum = (int)allBlocks[i].preOverlap;
                            int dataSamples = (int)allBlocks[i].dataSamples;
                            for (int j = 0; j < gridSize.Beams; j++)
                            {
                                IntPtr threadResultWidth = _filterThreads[i]._pOut.Start + (int)allBlocks[i].Width() * j + cutPreNum;
                                // Output rows are addressed with the output frame's vector
                                // increment as the stride, so the stitched rows line up with the
                                // output frame layout.
                                IntPtr totalResult = outputPtr + outputVectorIncrement * j + firstSamples;
                                NativeMemory.Copy(totalResult, threadResultWidth, dataSamples);
                            }
                            firstSamples += dataSamples;
                        }
                    }

                    Logger.WriteLineInfoIf(msw, "V2SFilter end");
                }
                else
                {
                    // MCM, CED, NCD and ABF presets reach this point and stop the frame with an
                    // exception.
                    throw new NotSupportedException($"V2SFilter. {_speckleFilterParamSet} not supported");
                }
            }

            return ProcessMgr.UpdateResultEnum.NoError;
        }

        /// <summary>
        /// Enhances the frame in place, either in one FrameProcess call or as a staged pipeline
        /// whose middle stages run per block on the worker slots.
        /// </summary>
        private void ContrastEnhance(IntPtr inputPtr, IVector3D gridSize, int inputVectorIncrement, int blocks)
        {
            // No edge-enhance filter exists when creation failed or on non-Windows builds, so
            // enhancement is skipped.
            if (_edgeEhanceFilter == null)
            {
                return;
            }

            List<AsyncBlock> allBlocks = new List<AsyncBlock>();
            if (blocks > 1)
            {
                int blockOverlap = ResourceManager.GetValue<int>("V2SFilter", "BlockOverlap", 30);
                AsyncBlock.Seperate(allBlocks, blockOverlap, blocks, inputVectorIncrement, false);
            }

            bool debugMessage = false;
            // The staged pipeline needs more than one block, threading enabled in configuration
            // and async sharpen mode; with several blocks in SyncRun mode a single FrameProcess
            // call is used instead, and DoNotRun does nothing.
            if (blocks > 1)
            {
                CContrastEnhance contrastEnhance = new CContrastEnhance(_edgeEhanceFilter.Handle);
                if (_threadingForContrastEnhance && _vsharpenExecutionMode == ProcessUnitExecutionMode.ExecutionMode_AsyncRun)
                {
                    int imgWidth = inputVectorIncrement;
                    int imgHeight = gridSize.Beams;

                    // Buffer sizes come from the vector increment and the beam count, and the
                    // later stitching offsets use the same increment as row stride.
                    contrastEnhance.EnsureBuffer(imgWidth, imgHeight);

                    int pMask2Size = 0, pEdgeHist = 0, pEdgeProb = 0;
                    int levelX = 0, levelY = 0, levelZ = 0;

                    // A parameter level of zero skips every stage, leaving the frame unchanged.
                    if (contrastEnhance.ParamLevel() != 0)
                    {
                        // Whole-frame setup step whose out values feed every per-block mask task.
                        contrastEnhance.Sync1(imgWidth, imgHeight, inputPtr, ref pMask2Size, ref pEdgeHist, ref pEdgeProb);
                        Logger.WriteLineInfoIf(debugMessage, "Sync1 end");

                        int asyncCount = 0;
                        List<NativeArray> arrayMask4bf = new List<NativeArray>();
                        for (int i = 0; i < blocks; i++)
                        {
                            int size = allBlocks[i].dataSamples;
                            // Each block's mask buffer holds 4 bytes per sample over the block's
                            // full width, overlap included.
                            var mask = new NativeArray((long)gridSize.Beams * allBlocks[i].Width() * 4);
                            arrayMask4bf.Add(mask);
                            _filterThreads[i].Initialize(
                                new AsyncMaskProcess1(contrastEnhance, pMask2Size, pEdgeHist, pEdgeProb, allBlocks[i].Start(), 
                                    inputVectorIncrement, mask.Start),
                                inputPtr, inputVectorIncrement, gridSize.Beams, allBlocks[i]);
                            asyncCount += size;
                        }
                        FilterInfo.Run(_filterThreads);

                        asyncCount = 0;
                        IntPtr pOut = contrastEnhance._pOutput;
                        for (int i = 0; i < blocks; i++)
                        {
                            IntPtr mask4bfStart = arrayMask4bf[i].Start;
                            int cutPreNum = allBlocks[i].preOverlap;
                            int dataSamples = allBlocks[i].dataSamples;
                            for (int j = 0; j < gridSize.Beams; j++)
                            {
                                // Copies each block's mask rows, minus the leading overlap, into
                                // the shared output at element offset j × VectorIncrement +
                                // asyncCount with 4-byte elements; for example, increment 512,
                                // beam 3 and offset 256 give byte offset 4 × 1792 = 7168. Each
                                // block buffer is freed once it has been copied.
                                NativeMemory.Copy(pOut + 4 * (j * inputVectorIncrement + asyncCount), mask4bfStart + 4 * (allBlocks[i].Width() * j + cutPreNum), 4 * dataSamples);
                            }
                            asyncCount += dataSamples;
                            arrayMask4bf[i].Dispose();
                        }
                        Logger.WriteLineInfoIf(debugMessage, "MaskProcess1 end");

                        List<NativeArray> nativeMangitude = new List<NativeArray>();
                        List<NativeArray> nativeThetaIdx = new List<NativeArray>();
                        asyncCount = 0;
                        for (int i = 0; i < blocks; i++)
                        {
                            int dataSamples = allBlocks[i].dataSamples;
                            int blockWidth = allBlocks[i].Width();
                            var theta = new NativeArray((long)gridSize.Beams * blockWidth * 4);
                            // The edge step writes 4-byte magnitude values and 8-byte index values
                            // per sample, and the two buffers are stitched into _pDst and _pDst340
                            // with matching element sizes.
                            var thetaIdx = new NativeArray((long)gridSize.Beams * blockWidth * 8);
                            nativeMangitude.Add(theta);
                            nativeThetaIdx.Add(thetaIdx);
                            _filterThreads[i].Initialize(
                                new AsyncEdgeMask(contrastEnhance, allBlocks[i].Start(), inputVectorIncrement, theta.Start, thetaIdx.Start), 
                                inputPtr, inputVectorIncrement, gridSize.Beams, allBlocks[i]);
                            asyncCount += dataSamples;
                        }
                        FilterInfo.Run(_filterThreads);

                        asyncCount = 0;
                        IntPtr pDst2 = contrastEnhance._pDst;
                        IntPtr pDst3402 = contrastEnhance._pDst340;
                        for (int i = 0; i < blocks; i++)
                        {
                            IntPtr nativeMangitudeE = nativeMangitude[i].Start;
                            IntPtr nativeThetaIdxP = nativeThetaIdx[i].Start;
                            int cutPreNum = allBlocks[i].preOverlap;
                            int dataSamples = allBlocks[i].dataSamples;
                            for (int j = 0; j < gridSize.Beams; j++)
                            {
                                NativeMemory.Copy(pDst2 + 4 * (j * inputVectorIncrement + asyncCount), nativeMangitudeE + 4 * (allBlocks[i].Width() * j + cutPreNum), 4 * dataSamples);
                                NativeMemory.Copy(pDst3402 + 8 * (j * inputVectorIncrement + asyncCount), nativeThetaIdxP + 8 * (allBlocks[i].Width() * j + cutPreNum), 8 * dataSamples);
                            }
                            asyncCount += dataSamples;
                            nativeMangitude[i].Dispose();
                            nativeThetaIdx[i].Dispose();
                        }
                        Logger.WriteLineInfoIf(debugMessage, "EdgeMask end");

                        // The remaining stages work on the whole stitched image, in this order,
                        // and Sync3 writes the final result into the frame.
                        contrastEnhance.Normalization(imgWidth, imgHeight);

                        contrastEnhance.Sync2(imgWidth, imgHeight, inputPtr, ref levelX, ref levelY, ref levelZ);

                        contrastEnhance.Process2(imgWidth, imgHeight, inputPtr, levelX, levelY, levelZ, 0);

                        contrastEnhance.Sync3(imgWidth, imgHeight, inputPtr);
                    }
                }
                else
                {
                    if (_vsharpenExecutionMode == ProcessUnitExecutionMode.ExecutionMode_SyncRun)
                    {
                        _edgeEhanceFilter.FrameProcess(inputPtr, inputPtr, gridSize.Beams, inputVectorIncrement, inputVectorIncrement);
                    }
                }
            }
            else
            {
                // With a single block, enhancement runs in one call in both SyncRun and AsyncRun
                // modes.
                if (_vsharpenExecutionMode != ProcessUnitExecutionMode.ExecutionMode_DoNotRun)
                {
                    Logger.WriteLineInfoIf(debugMessage, "edgeEhance start");
                    _edgeEhanceFilter.FrameProcess(inputPtr, inputPtr, gridSize.Beams, inputVectorIncrement, inputVectorIncrement);
                    Logger.WriteLineInfoIf(debugMessage, "edgeEhance end");
                }
            }
        }

        /// <summary>
        /// The TTA path uses the VSpeckle2 time-dependence flag, and all other algorithm types use
        /// the VSpeckle1 flag.
        /// </summary>
        protected override bool IsTimeDependent()
        {
            if (_algorithmType == Vspeckle_Type.TTA)
            {
                return _isVSpeckle2TimeDependent;
            }
            return _isVSpeckle1TimeDependent;
        }
    }
}
