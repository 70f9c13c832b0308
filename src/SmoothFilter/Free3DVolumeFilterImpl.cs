/*
 * Builds a volume from 2D frames taken while the probe moves, placing each accepted frame into the
 * next plane of an output volume. SetDmrParamImpl stores the move settings in fields. In realtime
 * run mode, Execute uses those fields on the first frame of each volume to choose a plane count
 * and whether to drop early frames, then hands frames to the base ProcessFrame with a rising
 * volume location. deNoise only copies frame data into its plane. CompleteVolume writes elapsed
 * time and offset to the record and keeps the output frame, which SetRunMode copies into the raw
 * input buffer on switching to acquisition.
 */
namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    using System;
    using System.Linq;

    using Alsaren.DataManager;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Exceptions;
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Memory;
    using Alsaren.DataManager.Process;
    using Alsaren.Exceptions;
    using Alsaren.ProcessUnits.DisplayLib.Common;

    /// <summary>
    ///     Implements the free 3d volume processing filter
    /// </summary>
    public sealed class Free3DVolumeFilterImpl : VolumeFilterImpl
    {
        #region Fields

        /// <summary>
        /// Count of frames stored in the current volume; zero means the next realtime frame starts
        /// a new volume and triggers the frame count and timing setup in Execute.
        /// </summary>
        private int _volumeLocation;

        /// <summary>
        /// Together with _resolution, gives the planes per second wanted for linear moves (speed /
        /// resolution) and the time per plane (resolution / speed).
        /// </summary>
        private double _probeMoveSpeed;

        /// <summary>
        /// "Free3D.Linear" selects speed-based frame dropping and countdown rate; "Free3D.Sector"
        /// selects the angle-based offset in CompleteVolume.
        /// </summary>
        private string _probeMoveType;

        /// <summary>
        /// Angle in degrees; CompleteVolume converts it to radians for sector moves.
        /// </summary>
        private double _probeMoveAngle;

        private double _resolution;

        /// <summary>
        /// Seconds per volume; sets the initial plane count and the elapsed time after which the
        /// grid is resized to the planes stored so far.
        /// </summary>
        private double _free3DSeconds;

        /// <summary>
        /// Completed volume frame held after CompleteVolume; disposed in Enable and Dispose, or
        /// after being copied in SetRunMode.
        /// </summary>
        private Frame _outputCopy;

        /// <summary>
        /// Set in Enable from the process unit options; when true, Enable runs FrameProcessing
        /// first and fails if it does.
        /// </summary>
        private bool _realTimeProcess = false;
        /// <summary>
        /// Time of the first frame of the current volume; all elapsed times are measured from it.
        /// </summary>
        private TimeStamp _firstFrameTime;
        private double _inputFrameRate;
        /// <summary>
        /// True when input frames arrive faster than a linear move needs, so Execute drops frames
        /// that come before the next plane is due.
        /// </summary>
        private bool _doInterpFrame;
        #endregion

        #region Constructor

        public Free3DVolumeFilterImpl(DataManager.Process.ImagePP imagePp)
            : base(ProcessUnitNames.Free3DVolumeFilter, imagePp)
        {
            this.InitializeCommands();
            RealtimeOnly = false;
        }

        #endregion

        #region Methods
        protected override bool CheckInputProcessCache()
        {
            // No input cache check is done for this filter; every call passes.
            return true;
        }
        /// <summary>
        /// Enable
        /// </summary>
        /// <returns></returns>
        public override bool Enable()
        {
            _realTimeProcess = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Free3DVolumeNotFlush);
            if (_realTimeProcess)
            {
                if (!this.FrameProcessing())
                {
                    return false;
                }
            }             

            // Runs after the optional FrameProcessing step; its return value is not used.
            base.Enable();

            if (_outputCopy != null)
            {
                _outputCopy.Dispose();
                _outputCopy = null;
            }

            // The next realtime frame starts a new volume.
            _volumeLocation = 0;
            return true;
        }

        /// <summary>
        ///     Dispose
        /// </summary>
        /// <param name="disposeMe">Dispose this object</param>
        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);

            if (this._outputCopy != null)
            {
                this._outputCopy.Dispose();
                this._outputCopy = null;
            }
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            if (!_initialized)
            {
                return null;
            }

            // Only realtime mode stores frames; other modes read no input and return null.
            if (_runMode == RunModeEnum.Realtime)   //  real time
            {
                var bNewFrameReady = true;
                if (getInput)
                {
                    // When getInput is false, the current _inputFrame is reused as a new frame.
                    bNewFrameReady = GetInputFrame(dmTimeStamp, ref _inputFrame);
                }
                if (bNewFrameReady)
                {
                    if (_volumeLocation == 0)
                    {
                        _firstFrameTime = _inputFrame.FrameTime;
                        _inputFrameRate = _modeRecord.GetParameter<double>(RecordParams.FRAME_RATE);
                        
                        //calculate frames per Volume
                        int frameCounter;

                        // Example: speed 10 and resolution 0.5 give 20 planes per second; with 30
                        // frames per second input, frames are dropped and 5 seconds gives 100
                        // planes; with 15 frames per second input, none are dropped and the count
                        // is 5 * 15 = 75.
                        if (_probeMoveType == "Free3D.Linear")
                        {
                            var framePerMillionSeconds = _probeMoveSpeed / _resolution;
                            _doInterpFrame = _inputFrameRate > framePerMillionSeconds;
                            frameCounter = (int)(_free3DSeconds * _probeMoveSpeed / _resolution);
                            if (!_doInterpFrame)
                            {
                                //next stage use interpFrame's speed
                                frameCounter = (int)(_free3DSeconds * _inputFrameRate);
                            }
                        }
                        else
                        {
                            _doInterpFrame = false;
                            frameCounter = (int)(_free3DSeconds * _inputFrameRate);
                        }

                        // The grid is sized for frameCounter planes before the first frame is
                        // stored.
                        this.GridSizeInit(_inputFrame.GridSize, _inputFrame.FrameTime, frameCounter);
                        this.ReleaseLocalOutputFrame();
                    }
                    _inputFrame.EnableFrame(true);
                    Frame curInputFrame = _inputFrame;

                    if (_doInterpFrame)
                    {
                        // Example: 0.5 / 10 = 0.05 s per plane; at location 4, a frame 0.18 s
                        // after the first gives an offset of -0.02 and is dropped, while one at
                        // 0.21 s gives 0.01 and is stored.
                        double singleFrameDurationInSeconds = _resolution / _probeMoveSpeed;
                        double timeOffsetBetweenFrameAndVolume = (double)(_inputFrame.FrameTime -
                                                                          _firstFrameTime -
                                                                          _volumeLocation *
                                                                          singleFrameDurationInSeconds);
                        if (timeOffsetBetweenFrameAndVolume < 0)
                        {
                            curInputFrame = null;
                        }
                    }


                    if (curInputFrame != null)
                    {
                        // Once the volume duration has elapsed, the grid is resized to the planes
                        // stored so far plus this one.
                        if (_inputFrame.FrameTime - _firstFrameTime >= _free3DSeconds)
                        {
                            this.GridSizeInit(_inputFrame.GridSize, _inputFrame.FrameTime, _volumeLocation + 1);
                        }

                        // Pre-increment, so the first stored frame gets location 1 and
                        // _volumeLocation equals the planes filled.
                        curInputFrame.SetVolumeLocation(++_volumeLocation);
                        this.ProcessFrame(curInputFrame);
                    }
                }
            }

            // Output is delivered through base processing, not through the return value.
            return null;
        }

        protected override void UpdateCountdown(int framesPerVolume, int volumeLocation)
        {
            // The countdown is raised only when no mode of the record is a flow mode.
            if (!_modeRecord.Record.Modes.Any(x => x.Kind().IsFlow()))
            {
                float frameRate = _modeRecord.GetParameter<float>(RecordParams.DISPLAY_ACQUISITION_RATE);
                if (_probeMoveType == "Free3D.Linear")
                {
                    var framePerMillionSeconds = _probeMoveSpeed / _resolution;
                    var isPreFetchingFrame = _inputFrameRate > framePerMillionSeconds;
                    if (isPreFetchingFrame)
                    {
                        frameRate = (float)framePerMillionSeconds;
                    }
                }
                
                // Converts frames stored into elapsed seconds, e.g. 60 frames at 20 per second
                // gives 3; the int cast truncates 3.9 to 3.
                var accqPercent = volumeLocation / frameRate;
                _record.Raise(UpdateIdEnum.FRAME_COUNTDOWN,(int)accqPercent);
            }
        }

        protected override void deNoise(Frame inputFrame, 
                                        Frame outFrame, 
                                        IntPtr inputFrameData, 
                                        IntPtr outputVolumeData, 
                                        int inputVectorIncrement, 
                                        int outputVectorIncrement, 
                                        int numVectorsIn,
                                        int frameNo, 
                                        int frameSizeInOutput,
                                        bool levelChanged, 
                                        string blockStr, 
                                        IVspeckleNcdFilter tempNcdFilter, 
                                        IVSpeckle1Filter tempSpeckle1Filter)
        {
            // With matching strides, the whole frame is copied in one block to plane frameNo, at
            // offset frameNo * frameSizeInOutput.
            if (inputVectorIncrement == outputVectorIncrement)
            {
                NativeMemory.CopyMemory(outputVolumeData + frameNo * frameSizeInOutput, inputFrameData,
                    (uint)frameSizeInOutput);
            }
            else
            {
                // Otherwise each vector is copied on its own: outputVectorIncrement bytes read at
                // the input stride and written at the output stride, e.g. with strides 512 and
                // 400, vector 3 is read at 1536 and written at 1200 past the plane start.
                for (var vector = 0; vector < numVectorsIn; vector++)
                {
                    var s = inputFrameData + inputVectorIncrement * vector;
                    var d = outputVolumeData + outputVectorIncrement * vector + frameNo * frameSizeInOutput;
                    NativeMemory.CopyMemory(d, s, (uint)outputVectorIncrement);
                }
            }
        }

        protected override void CompleteVolume()
        {
            // Time from the first frame to the last input frame of this volume.
            var elapsedTime = _inputFrame.FrameTime.Time - _firstFrameTime;
            double offset = 0;
            switch (_probeMoveType)
            {
                case "Free3D.Sector":
                    // Degrees to radians, e.g. 90 gives pi / 2.
                    offset = _probeMoveAngle / 180 * Math.PI;
                    break;
                default:
                    // Other move types use elapsed time times speed, divided by 100; e.g. 5 s at
                    // speed 10 gives 0.5.
                    offset = elapsedTime * _probeMoveSpeed / 100;
                    break;
            }

            _modeRecord.SetParameter(RecordParams.FREE3D_3DVOLUME_TIME, elapsedTime);
            
            // The processing output parameters are copied first, so the offset and axial step set
            // next replace any copied values.
            _modeRecord.RawInput.CopyParameters(_modeRecord.ProcessingOutput, TimeInterval.WholeTimeAxis);
            _modeRecord.RawInput.SetParameter(ParamCategoryEnum.Common, RecordParams.OFFSET_X, offset);
            _modeRecord.RawInput.SetParameter(ParamCategoryEnum.Common, RecordParams.AXIAL_STEP, 0);
            if (_localOutputFrame != null)
            {
                // Planes are capped at the grid depth, e.g. Z 100 with 75 frames stored gives 75.
                _localOutputFrame.Planes = Math.Min(_localOutputFrame.GridSize.Z, _volumeLocation);
                // Keeps a reference, not a copy; this class then owns disposal of the frame.
                _outputCopy = _localOutputFrame;
            }
            base.CompleteVolume();
        }

        protected override void FinishFrameProcessing(Frame outputFrame, bool checkFrameTime = true)
        {
            // Clears the input frame after each processed frame, so a GRID_SIZE request throws
            // until the next frame arrives.
            this._inputFrame = null;
        }

        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);
            //copy to rawinput/out put for acq mode
            if (this._runMode == RunModeEnum.Acquisition && this._outputCopy != null)
            {
                // Both buffers are flushed before the kept volume is placed as the only new raw
                // input frame.
                _modeRecord.RawInput.ExecuteFlushFrames();
                _modeRecord.ProcessingOutput.ExecuteFlushFrames();
                var outputFrame = _modeRecord.RawInput.GetFrameBuffer().AllocateFrame(this._outputCopy.FrameTime, this._outputCopy.GridSize, this._outputCopy.SampleSize, this._outputCopy.SampleType);
                // If allocation returns null, nothing is copied, but the kept volume is still
                // disposed below.
                if (outputFrame != null)
                {
                    outputFrame.ProcessLevel = this.ProcessLevel;
                    outputFrame.CopyFrameData(this._outputCopy);
                    outputFrame.EnableFrame(false);
                }
                this._outputCopy.Dispose();
                this._outputCopy = null;
            }
        }
        #endregion

        #region Command dispatcher
        private void InitializeCommands()
        {       
            {
                this.CommandEntries.Add(DataMgrHelper.Make<double>(RecordParams.FREE3D_PROBEMOVESPEED));
                this.CommandEntries.Add(DataMgrHelper.Make<double>(RecordParams.FREE3D_PROBEMOVEANGLE));
                this.CommandEntries.Add(DataMgrHelper.Make<string>(RecordParams.FREE3D_PROBEMOVETYPE));
                this.CommandEntries.Add(DataMgrHelper.Make<double>(RecordParams.FREE3D_3DTIMEINSECONDS));
                this.CommandEntries.Add(DataMgrHelper.Make<double>(RecordParams.FREE3D_RESOLUTION));
                // GRID_SIZE acts as a start/stop trigger; SetDmrParamImpl ignores its value.
                this.CommandEntries.Add(DataMgrHelper.Make<bool>(RecordParams.GRID_SIZE));
            }
        }
        #endregion

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataManager.Base.DataModelBase dmObj, RecordParams paramName, object param)
        {
            var ret = ProcessMgr.ParamResult.OK;
            switch (paramName)
            {
                case RecordParams.FREE3D_PROBEMOVESPEED:
                    {
                        _probeMoveSpeed = (double)param;
                        break;
                    }
                case RecordParams.FREE3D_PROBEMOVEANGLE:
                    {
                        _probeMoveAngle = (double)param;
                        break;
                    }
                case RecordParams.FREE3D_PROBEMOVETYPE:
                    {
                        _probeMoveType = (string)param;
                        break;
                    }

                case RecordParams.GRID_SIZE:     //start / stop
                    {
                        {
                            var frame = this._inputFrame;
                            if (frame == null)
                            {
                                // A resize needs a current frame for its grid size and time.
                                throw new VolumeNotReadyException();
                            }
                            // Resizes the grid to the number of planes stored so far.
                            GridSizeInit(frame.GridSize, frame.FrameTime, this._volumeLocation);
                        }
                        break;
                    }
                case RecordParams.FREE3D_3DTIMEINSECONDS:
                    {
                        _free3DSeconds = Convert.ToDouble(param);
                        break;
                    }
                case RecordParams.FREE3D_RESOLUTION:
                    {
                        _resolution = Convert.ToDouble(param);
                        break;
                    }
                default:
                    // Parameters not handled here go to the base filter, and its result is
                    // returned.
                    ret = base.SetDmrParamImpl(dmObj, paramName, param);
                    break;
            }

            return ret;
        }
    }
}
