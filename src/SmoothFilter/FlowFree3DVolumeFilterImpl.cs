/*
 * Builds one 3D flow volume from 2D frames taken while the probe is moved by hand. Execute gives
 * each accepted input frame a rising volume location and passes it through ProcessFrame to
 * DoVolumeGeneration3D, which uses InsertFrameIntoVolume to write it into the matching plane of a
 * locally allocated volume frame. When the location reaches _framesPerVolume, CompleteVolume
 * records motion parameters, moves the volume to _outputCopy and raises a generated event. Motion
 * settings from SetDmrParamImpl fix the plane count and the frame spacing. Enable restarts the
 * count, and SetRunMode republishes the finished volume on Freeze.
 */
namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    using Alsaren.DataManager;
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Modes;
    using Alsaren.DataManager.Process;
    using Alsaren.Exceptions;
    using Alsaren.Infrastructure;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using ParamResult = ProcessMgr.ParamResult;

    /// <summary>
    /// class that scan-converts input beams directly, without creating a new data set, suitable for real-time display
    /// </summary>
    public sealed class FlowFree3DVolumeFilterImpl : Filter
    {
        /// <summary>
        /// One flag per volume slot, set to 1 once that slot holds a frame; a frame for a slot that
        /// is already filled is skipped rather than written again.
        /// </summary>
        private byte[] _framesInsertedIntoVolume;
        private IVector3D _outputGridSize;
        private int _framesPerVolume;
        /// <summary>
        /// Set once a volume is finished or aborted; DoVolumeGeneration3D then ignores every frame
        /// until Disable or Enable clears it.
        /// </summary>
        private bool _firstVolumeComplete;
        /// <summary>
        /// The volume currently being filled; CompleteVolume hands it to _outputCopy, and
        /// ReleaseLocalOutputFrame disposes it in all other cases.
        /// </summary>
        private Frame _localOutputFrame;
        private double _persistence;
        /// <summary>
        /// Enable sets this to InvalidVolumeDirection, which switches off the direction check in
        /// DoVolumeGeneration3D.
        /// </summary>
        private int _initial3DVolumeDirection = 0;
        const int InvalidVolumeDirection = -100;

        /// <summary>
        /// The last completed volume, owned here until SetRunMode copies it on Freeze or until
        /// Enable or Dispose releases it.
        /// </summary>
        private Frame _outputCopy;

        private FImModesEnum _flowType;

        //update flow volume
        private double _probeMoveSpeed;
        private string _probeMoveType;
        private double _probeMoveAngle;
        private double _resolution;
        private double _free3DSeconds;
        /// <summary>
        /// Counts the frames accepted since Enable; zero tells Execute to work out the volume size
        /// again from the current settings.
        /// </summary>
        private int _volumeLocation;
        private TimeStamp _firstFrameTime;
        private double _inputFrameRate;
        /// <summary>
        /// True when the input rate exceeds _probeMoveSpeed / _resolution; Execute then drops
        /// frames so that accepted frames keep a fixed time spacing.
        /// </summary>
        private bool _doInterpFrame;
        private int _dispMain;
        private bool _realTimeProcess = false;
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="imagePp"></param>
        public FlowFree3DVolumeFilterImpl(ImagePP imagePp)
            : base(imagePp)
        {
            this.InitializeCommands();
            _framesInsertedIntoVolume = new byte[0];
            ProcessUnitName = ProcessUnitNames.FlowFree3DVolumeFilter;
            RealtimeOnly = false;
        }

        /// <summary>
        /// finish 3D volume
        /// </summary>
        private void CompleteVolume()
        {
            // Elapsed time from the first accepted frame to the current one.
            double duration = _inputFrame.FrameTime.Time - _firstFrameTime;
            double volumeAngle = 0;
            switch (_probeMoveType)
            {
                case "Free3D.Sector":
                    // Sector sweeps use the configured angle converted from degrees to radians, so
                    // 90 gives π/2.
                    volumeAngle = _probeMoveAngle / 180 * Math.PI;
                    break;
                case "Free3D.Linear":
                default:
                    // Linear and unrecognised motion types derive the range from time and speed,
                    // scaled by 1/100: a duration of 5 at speed 20 gives 1.0.
                    volumeAngle = duration * _probeMoveSpeed / 100;
                    break;
            }

            _modeRecord.SetParameter(RecordParams.Free3DVolumeDuration, duration);
            // Raw input first takes over the processing output's parameters on the whole time
            // axis, and then the motion range and a zero direction are written on top.
            _modeRecord.RawInput.CopyParameters(_modeRecord.ProcessingOutput, TimeInterval.WholeTimeAxis);
            _modeRecord.RawInput.SetParameter(ParamCategoryEnum.Default, RecordParams.Volume3DMotionRange, (object)volumeAngle, TimeStamp.Zero);
            _modeRecord.RawInput.SetParameter(ParamCategoryEnum.Default, RecordParams.Volume3DMotionDirection, (object)0, TimeStamp.Zero);
            //change volume to disaply vol
            if (_localOutputFrame != null)
            {
                ((I3DVolume)_localOutputFrame).Planes = Math.Min(_localOutputFrame.GridSize.Z, _volumeLocation);
                // The visible plane count was just capped to the frames actually placed, so a
                // 200-plane volume that ended at location 150 shows 150 planes. The reference
                // moves to _outputCopy, which is why _localOutputFrame is cleared below without
                // being disposed.
                _outputCopy = _localOutputFrame;
            }

            if (_localOutputFrame != null)
            {
                _modeRecord.RawInput.SetParameter<int>(RecordParams.FlowBaseline, 1);
                {
                    _modeRecord.RawInput.SetParameter<ModeType>(RecordParams.DispMode, ModeTypeExtension.CreateInstance(ModeType.Flow2D, string.Empty));
                    _modeRecord.RawInput.SetParameter<ModeType>(RecordParams.DispMode, ModeTypeExtension.CreateInstance(ModeType.Flow3D, string.Empty));
                    _modeRecord.RawInput.SetParameter<IVector3D>(RecordParams.GridSize, _localOutputFrame.GridSize);
                    // FinishFrameProcessing only clears _inputFrame here; the volume stays
                    // reachable through _outputCopy.
                    FinishFrameProcessing(_localOutputFrame, true);
                    _record.Raise(UpdateIdEnum.UpdateIdFlowFree3DVolumeGenerated, 0);
                    _localOutputFrame = null;
                }
            }
        }

        public override void Disable()
        {
            base.Disable();
            _firstVolumeComplete = false;
            _persistence = 0;
            _inputFrame = null;
            ReleaseLocalOutputFrame();
            // The slot flags are zeroed, but _volumeLocation is kept; only Enable resets it.
            Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
        }

        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                Disable();
            }
            // _outputCopy is released even when disposeMe is false.
            if (_outputCopy != null)
            {
                _outputCopy.Dispose();
                _outputCopy = null;
            }
        }

        protected override void DMC_DynamicControl(ObjectBase a)
        {
        }

        protected override void DMC_Flush(bool what)
        {
            // Flushing drops the pending input and any partly filled volume, so the volume under
            // construction is lost.
            _inputFrame = null;
            ReleaseLocalOutputFrame();
            base.DMC_Flush(what);
        }

        private void DoVolumeGeneration(Frame inputFrame)
        {
            this.DoVolumeGeneration3D(inputFrame);
        }

        private void DoVolumeGeneration3D(Frame inputFrame)
        {
            if (_firstVolumeComplete)
            // nothing more to do                           
            { return; }

            // Execute numbers frames 1, 2, 3 and so on; negative locations mark a sweep in the
            // other direction and fill slots from the end.
            int volumeLocation = inputFrame.GetVolumeLocation();

            if (volumeLocation == 0)
            { //not a first or last frame in volume
                
                ReleaseLocalOutputFrame();
                return;
            }

            if (_runMode != RunModeEnum.FreeRun)
            { return; }

            // Positive locations give direction 1 and negative ones give direction 2.
            int initialDir = (volumeLocation < 0) ? 2 : 1;
            // Location ±1 starts a volume: a fresh output frame of _outputGridSize is allocated
            // and replaces any earlier partial one.
            if (Math.Abs(volumeLocation) == 1)
            {
                // set the scan trailing to (+/-) 1, which is the starting of a volume.
                _renderRecord.SetParameter(ParamCategoryEnum.Default, RecordParams.ScanTrailing, (object)initialDir, inputFrame.FrameTime);

                //local output frame
                ReleaseLocalOutputFrame();
                _localOutputFrame = _outputProcessCache.CreateFrame(TimeStamp.Zero, _outputGridSize, _outputSampleType);
                // If allocation fails, a stop is raised and the null check below skips this frame
                // and the ones that follow.
                if (_localOutputFrame == null)
                {
                    Logger.WriteLineError("{0} failed to create local output frame.", ProcessUnitName.Name);
                    _record.Raise(UpdateIdEnum.UpdateIdStopVolGenerator, true);
                }
            }

            if (_localOutputFrame == null)
            { return; }

            // A stored direction that differs from this frame's direction ends generation without
            // completing a volume.
            if (_initial3DVolumeDirection != InvalidVolumeDirection && _initial3DVolumeDirection != initialDir)
            {
                _firstVolumeComplete = true;
                ReleaseLocalOutputFrame();
                _modeRecord.Raise(UpdateIdEnum.UpdateIdStopVolGenerator, true);
                return;                
            }

            if (Math.Abs(volumeLocation) <= _framesPerVolume)
            {
                // Slot index: location 1 maps to slot 0; with 8 frames per volume, location -1
                // maps to slot 7 and location -8 maps to slot 0.
                int frameNo = volumeLocation > 0 ?
                    volumeLocation - 1 : volumeLocation + _framesPerVolume;

                Logger.WriteLineInfo("Flow3DVolumeFilter, Insert Flow frame: {0}", frameNo);

                // An already filled slot returns before both the countdown update and the
                // completion check.
                if (_framesInsertedIntoVolume[frameNo] == 1)
                { return; }

                InsertFrameIntoVolume(inputFrame, _localOutputFrame, frameNo, _persistence);
                _framesInsertedIntoVolume[frameNo] = 1;
            }

            UpdateCountdown(_framesPerVolume, volumeLocation);

            // Locations beyond _framesPerVolume insert nothing but still complete the volume.
            if (Math.Abs(volumeLocation) < _framesPerVolume)
            { return; }

            _firstVolumeComplete = true;
            this.CompleteVolume();
            _record.Raise(UpdateIdEnum.UpdateIdEnableScan, true);
        }

        protected void UpdateCountdown(int framesPerVolume, int volumeLocation)
        {
            // The display frame rate is used by default; in linear mode it is replaced by
            // _probeMoveSpeed / _resolution when the input rate is higher.
            float frameRate = _modeRecord.GetParameter<float>(RecordParams.Flow3DDispFrameRate);
            if (_probeMoveType == "Free3D.Linear")
            {
                double frameRateForLinear = this._probeMoveSpeed / this._resolution;
                bool isFrameRateEnough = this._inputFrameRate > frameRateForLinear;
                if (isFrameRateEnough)
                {
                    frameRate = (float)(frameRateForLinear);
                }
            }

            // The location divided by the rate, truncated: location 80 at rate 40 raises 2.
            int countDown = (int)(volumeLocation / frameRate);

            _record.Raise(UpdateIdEnum.UpdateIdFocusVolGenerator, countDown);
        }

        private void CheckInputProcessCache()
        {
        }

        public override bool Enable()
        {
            // With the real-time option, enabling fails when FrameProcessing reports false.
            _realTimeProcess = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.RealTimeProcess);
            if (_realTimeProcess)
            {
                if (!FrameProcessing())
                {
                    return false;
                }
            }

            // Switches off the scan direction check for this run.
            _initial3DVolumeDirection = InvalidVolumeDirection;
            if (RealtimeOnly && !FrameProcessing())
            {
                return false;
            }

            this.CheckInputProcessCache();
            // Set before base.Enable, and it replaces the Int8x3 chosen in SetLinkOptions.
            _outputSampleType = SampleTypeEnum.Rgb32;

            base.Enable();
            _firstVolumeComplete = false;
            _outputProcessCache.SetParameter<int>(RecordParams.FlowBaseline, 1);
            // Casting a null int? to the enum throws, so FlowImagingMode must be set before
            // Enable.
            _flowType = (FImModesEnum)_modeRecord.GetParameter<int?>(RecordParams.FlowImagingMode);
            if (_outputCopy != null)
            {
                _outputCopy.Dispose();
                _outputCopy = null;
            }
            // Zero makes the next Execute recompute the volume size and the first frame time.
            _volumeLocation = 0;
            return true;
        }

        /// <summary>
        /// Always returns null; a finished volume leaves through CompleteVolume instead.
        /// </summary>
        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            if (!_initialized)
            { return null; }

            if (_runMode != RunModeEnum.FreeRun)
            { return null; }

            // With getInput false, the previously fetched _inputFrame is processed again.
            if (getInput && !GetInputFrame(dmTimeStamp, ref _inputFrame))
            {
                return null;
            }

            if (_volumeLocation == 0)
            {
                // Frames per volume is duration × speed / resolution, for example 5 × 20 / 0.5 =
                // 200. When the input rate is not above speed / resolution (40 here), it is
                // duration × input rate instead, for example 5 × 30 = 150. A result of 0 lets
                // GridSizeInit fall back to image angles or FlowBaseline.
                double frameRateForLinear = _probeMoveSpeed / _resolution;
                _inputFrameRate = _modeRecord.GetParameter<double>(RecordParams.InputFrameRate);
                _doInterpFrame = _inputFrameRate > frameRateForLinear;
                _firstFrameTime = _inputFrame.FrameTime;
                int volumneFrameNum = (int)(_free3DSeconds * _probeMoveSpeed / _resolution);
                if (!_doInterpFrame)
                {
                    volumneFrameNum = (int)(_free3DSeconds * _inputFrameRate);//using auto frame rate
                }
                
                // GridSizeInit replaces _inputFrameRate with the input cache value, and
                // UpdateCountdown later uses that value.
                GridSizeInit(_inputFrame.GridSize, _inputFrame.FrameTime, volumneFrameNum);
                this.ReleaseLocalOutputFrame();
            }
            _inputFrame.EnableFrame(true);

            if (_doInterpFrame)
            {
                double timeInterval = _resolution / _probeMoveSpeed;
                // Frame k is taken only once at least k × resolution / speed has passed since the
                // first frame. With a spacing of 0.025 and location 3 due at 0.075, a frame
                // arriving 0.06 after the first is skipped.
                double delataTime = _inputFrame.FrameTime - _firstFrameTime - _volumeLocation * timeInterval;
                if (delataTime < 0)
                {
                    return null;//jump this frame
                }
            }

            Frame currentInputFrame = _inputFrame;
            if (currentInputFrame == null)
            {
                
                return null;
            }

            // Once the planned duration has passed, the volume is shortened to end at this frame:
            // forcing framesPerVolume to _volumeLocation + 1 makes the next location equal to it,
            // so DoVolumeGeneration3D completes.
            if (_inputFrame.FrameTime - _firstFrameTime >= _free3DSeconds)
            {
                GridSizeInit(_inputFrame.GridSize, _inputFrame.FrameTime, _volumeLocation + 1);
            }

            // Pre-increment: the first accepted frame gets location 1.
            currentInputFrame.SetVolumeLocation(++_volumeLocation);

            ProcessFrame(currentInputFrame);

            return null;
        }

        protected override ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            ParamResult retVal = ParamResult.ParamNoPermission;

            switch (paramName)
            {
                case RecordParams.FlowBaseline:
                    // FlowBaseline reports the current frames per volume while the result stays
                    // ParamNoPermission; other names return ParamInvalid.
                    param = _framesPerVolume;
                    break;
                default:
                    retVal = ParamResult.ParamInvalid;
                    break;
            }
            return retVal;
        }

        private void GridSizeInit(IVector3D inputGridSize, TimeStamp time, int coerciveFramesPerVolume)
        {
            List<double> inputImageAngle = new List<double>();
            bool isSetImageAngle;
            _inputProcessCache.TryGetParameter(RecordParams.ImageAngleEnabled, out isSetImageAngle, time);
            // A positive forced count wins. Otherwise the length of the image angle list is used
            // when image angles are enabled, and failing that the input cache's FlowBaseline, and
            // failing that 8.
            if (coerciveFramesPerVolume > 0)
            {
                _framesPerVolume = coerciveFramesPerVolume;
            }
            else
            {
                if (isSetImageAngle)
                {
                    var imageAngle = _inputProcessCache.GetParameter<double[]>(RecordParams.ImageAngle, time);
                    if (imageAngle != null)
                    {
                        inputImageAngle.AddRange(imageAngle);
                        _framesPerVolume = inputImageAngle.Count;
                        // Only this path clears the slot flags.
                        Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
                    }
                    else
                    {
                        Logger.WriteLineError("No ImageAngle setting");
                    }
                }
                else
                {
                    if (!_inputProcessCache.TryGetParameter(RecordParams.FlowBaseline, out _framesPerVolume, time))
                    {//focus no such setting
                        _framesPerVolume = 8;
                    }
                }
            }
            // Array.Resize keeps the existing flags and zero-fills new slots, so the flags of
            // slots already filled survive a size change.
            if (_framesInsertedIntoVolume.Length != _framesPerVolume)
            {
                Array.Resize(ref _framesInsertedIntoVolume, _framesPerVolume);
            }
            // The output volume keeps the input's X and Y and uses one plane per frame, so a
            // 128×256 input with 200 frames gives 128×256×200.
            _outputGridSize = new IVector3D(inputGridSize.X, inputGridSize.Y, _framesPerVolume);
            _outputProcessCache.SetParameter(RecordParams.GridSize, _outputGridSize, time);
            // The output's InputFrameRate parameter is set to the frames-per-volume count.
            _outputProcessCache.SetParameter<int>(RecordParams.InputFrameRate, _framesPerVolume);
            _inputFrameRate = _inputProcessCache.GetParameter<double>(RecordParams.InputFrameRate);
        }

        private void InitializeCommands()
        {
            // Each entry pairs a RecordParams name with the value type accepted for it; of these,
            // SetDmrParamImpl acts only on Flow3DMotionType, Flow3DMotionDirection,
            // Flow3DMotionRange, ImageAngleEnableSetting, Flow3DEsctimate, Flow3DResolution and
            // Command1.
            this.CommandEntries.AddRange(new CommandEntry[]{
                DataMgrHelper.Make<int>(RecordParams.Flow3DLinesPerStm), //			8001
                DataMgrHelper.Make<int>(RecordParams.Flow3DScanType), //			8002
                DataMgrHelper.Make<double>(RecordParams.Flow3DFreqShift), //			8003
                DataMgrHelper.Make<double>(RecordParams.Flow3DFreqBlue), //			8004
                DataMgrHelper.Make<double>(RecordParams.Flow3DCornerTurn),//			8005
                DataMgrHelper.Make<double>(RecordParams.Flow3DPostSmooth),//			8006
                DataMgrHelper.Make<double>(RecordParams.Flow3DPersistence),//			8007
                DataMgrHelper.Make<double>(RecordParams.Flow3DSFX0),		//			8008
                DataMgrHelper.Make<double>(RecordParams.Flow3DSFX1),		//			8009
                DataMgrHelper.Make<double>(RecordParams.Flow3DSFY0),		//			8010
                DataMgrHelper.Make<int>(RecordParams.Flow3DPwrMax),		//			8011				
                DataMgrHelper.Make<double>(RecordParams.Flow3DSliceFilter), //			8013
                DataMgrHelper.Make<double>(RecordParams.FlowIntensityCurve),//			8018
                DataMgrHelper.Make<bool>(RecordParams.Command1),	  //	    1
                DataMgrHelper.Make<double>(RecordParams.Flow3DInputFrameRate),//40053
                DataMgrHelper.Make<double>(RecordParams.Flow3DIntensityThreshold),//11
                DataMgrHelper.Make<int>(RecordParams.Flow3DRenderMode),//8093
                DataMgrHelper.Make<double>(RecordParams.Flow3DOpacity),//8094
                DataMgrHelper.Make<double>(RecordParams.Flow3DBrightness),//8095
                DataMgrHelper.Make<double>(RecordParams.Flow3DContrast),//8096
                DataMgrHelper.Make<double>(RecordParams.Flow3DThreshold),//8097
                DataMgrHelper.Make<double>(RecordParams.Flow3DSmoothness),//8098
                DataMgrHelper.Make<string>(RecordParams.ProbeName),//104
                DataMgrHelper.Make<int>(RecordParams.FlowBaseline),//30179
                DataMgrHelper.Make<double>(RecordParams.Flow3DVolumeDuration),//8019
                DataMgrHelper.Make<double>(RecordParams.Flow3DPriorityBackground),//9
                DataMgrHelper.Make<double>(RecordParams.Flow3DIntensityEnhance), //10
                DataMgrHelper.Make<string>(RecordParams.ImageStat),//8
                DataMgrHelper.Make<int>(RecordParams.DataMgrScanDirection),//4001
                DataMgrHelper.Make<double>(RecordParams.ImageTautTime),//7008    // multi period
                DataMgrHelper.Make<double>(RecordParams.ImageFrameTimeMin), //7011  // pri min
                DataMgrHelper.Make<string>(RecordParams.Flow3DCutType),//4003
                DataMgrHelper.Make<int>(RecordParams.Flow3DFlashSuppress)//8020
            });

            this.CommandEntries.Add(DataMgrHelper.Make<double>(RecordParams.Flow3DMotionRange));
            this.CommandEntries.Add(DataMgrHelper.Make<double>(RecordParams.Flow3DMotionDirection));
            this.CommandEntries.Add(DataMgrHelper.Make<string>(RecordParams.Flow3DMotionType));
            this.CommandEntries.Add(DataMgrHelper.Make<double>(RecordParams.Flow3DEsctimate));
            this.CommandEntries.Add(DataMgrHelper.Make<double>(RecordParams.Flow3DResolution));
            this.CommandEntries.Add(DataMgrHelper.Make<bool>(RecordParams.ImageAngleEnableSetting));
            
        }

        /// <summary>
        /// Writes one 2D frame into plane frameNo of the volume. frameNo must stay below the
        /// output's plane count, because none of the pointer writes here are bounds-checked.
        /// </summary>
        private unsafe void InsertFrameIntoVolume(
               Frame inputFrame, Frame outputFrame,
               int frameNo, double persistence)
        {
            IntPtr inputAddr = inputFrame.FramePtr();
            IntPtr outputAddr = outputFrame.FramePtr();

            IVector3D inputGridSize = inputFrame.GridSize;
            IVector3D outputGridSize = outputFrame.GridSize;

            int inVectorIncrement = inputFrame.VectorIncrement;
            int outVectorIncrement = outputFrame.VectorIncrement;

            // A zero-width input is only logged, with an optional debugger break controlled by the
            // DebugBreaks resource setting; processing then continues.
            if (inputGridSize.X == 0)
            {
                Logger.WriteLineError("Robin debugger. VolumeFilterImpl.InsertFrameIntoVolume. invalid grid size.");
                if (ResourceManager.GetValue<bool>("DebugBreaks", "ProcessUnitCriticalError", false))
                {
                    Debugger.Break();
                }
            }

            // Matching sample types are copied unchanged, one plane per input AllocatedSize, so
            // frameNo 3 starts at 3 × AllocatedSize.
            if (inputFrame.SampleType == outputFrame.SampleType)
            {
                Frame.CopyData(outputAddr + frameNo * inputFrame.AllocatedSize(),
                    inputFrame.VectorIncrement,
                    inputAddr,
                    inputFrame.VectorIncrement,
                    inputFrame.GridSize.Beams);

                return;
            }

            // Vectors per plane is Area / X, and one output plane spans that many output vectors.
            int totalVectors = inputGridSize.Area() / inputGridSize.X;
            int outFrameIncrement = totalVectors * outVectorIncrement;
            int lineWidth = inputGridSize.X;
            int outputSampleSize = outputFrame.SampleSize;//unused for now.

            if (FImModesEnum.ColorFlow == _flowType)
            {
                for (int i = 0; i < totalVectors; i++)
                {
                    IntPtr inVectorPtr = inputAddr + inVectorIncrement * i;
                    IntPtr outVectorPtr = outputAddr + outVectorIncrement * i + frameNo * outFrameIncrement;

                    byte* outData = (byte*)outVectorPtr.ToPointer();
                    ushort* inData = (ushort*)inVectorPtr.ToPointer();

                    for (int j = 0; j < lineWidth; ++j)
                    {
                        // Color flow keeps the high byte of each 16-bit sample, so 0xABCD becomes
                        // 0xAB.
                        outData[j] = (byte)((inData[j] & 0xff00) >> 8);
                    }
                }
            }
            else
            {
                for (int i = 0; i < totalVectors; i++)
                {
                    IntPtr inVectorPtr = inputAddr + inVectorIncrement * i;
                    IntPtr outVectorPtr = outputAddr + outVectorIncrement * i + frameNo * outFrameIncrement;

                    byte* outData = (byte*)outVectorPtr.ToPointer();
                    ushort* inData = (ushort*)inVectorPtr.ToPointer();

                    for (int j = 0; j < lineWidth; ++j)
                    {
                        // Other flow modes keep the low byte, so 0xABCD becomes 0xCD.
                        outData[j] = (byte)((inData[j] & 0x00ff));
                    }
                }
            }
        }

        private void ProcessFrame(Frame inputFrame)
        {
            DoVolumeGeneration(inputFrame);
        }

        private void ReleaseLocalOutputFrame()
        {
            if (_localOutputFrame != null)
                _localOutputFrame.Dispose();
            _localOutputFrame = null;
        }

        /// <summary>
        /// set link options
        /// </summary>
        /// <param name="options"></param>
        public override void SetLinkOptions(IList<ProcessUnitOptions> options)
        {
            // Int8x3 holds only until the next Enable sets Rgb32.
            _outputSampleType = SampleTypeEnum.Int8x3;
            base.SetLinkOptions(options);
        }

        /// <summary>
        /// Does not call the base method; it only drops the input frame reference, so frames are
        /// not passed on from here.
        /// </summary>
        protected override void FinishFrameProcessing(Frame outputFrame, bool checkFrameTime = true)
        {
            _inputFrame = null;
        }

        protected override ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            ParamResult retVal = ParamResult.ParamNoPermission;
            switch (paramName)
            {
                case RecordParams.Flow3DMotionType:
                    _probeMoveType = (string)param;
                    break;
                case RecordParams.Flow3DMotionDirection:
                    _probeMoveAngle = (double)param;
                    break;
                case RecordParams.Flow3DMotionRange:
                    // Flow3DMotionRange sets the speed used for both the slot spacing and the
                    // volume size.
                    _probeMoveSpeed = (double)param;
                    break;
                case RecordParams.ImageAngleEnableSetting:
                    Frame inputFrame = _inputFrame;
                    if (inputFrame == null)
                    {
                        throw new VolumeNotReadyException();
                    }
                    // Resizes the volume with _volumeLocation as the forced count; at zero, the
                    // image angle or FlowBaseline setting decides the size instead.
                    GridSizeInit(inputFrame.GridSize, inputFrame.FrameTime, _volumeLocation);
                    break;
                case RecordParams.Flow3DEsctimate:
                    _free3DSeconds = Convert.ToDouble(param);
                    break;
                case RecordParams.Flow3DResolution:
                    _resolution = Convert.ToDouble(param);
                    break;
                case RecordParams.Command1:
                    break;
                default:
                    retVal = ParamResult.ParamInvalid;
                    break;
            }
            return retVal;
        }
        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);

            // On Freeze, a finished volume is republished: both frame queues are flushed and a raw
            // input frame with the same time, size and sample layout receives a copy. The copy is
            // released even if allocation failed.
            if (_runMode == RunModeEnum.Freeze && _outputCopy != null)
            {
                _modeRecord.RawInput.ExecuteFlushFrames();
                _modeRecord.ProcessingOutput.ExecuteFlushFrames(); // flush self output frame just in case with not enough frame for baseline
                Frame f = _modeRecord.RawInput.GetFrameBuffer().AllocateFrame(_outputCopy.FrameTime, _outputCopy.GridSize, _outputCopy.SampleSize, _outputCopy.SampleType);
                if (f != null)
                {
                    f.ProcessLevel = this.ProcessLevel;
                    f.CopyFrameData(_outputCopy);
                    f.EnableFrame(false);
                }
                _outputCopy.Dispose();
                _outputCopy = null;
            }

        }
    }
}
