/*
 * Builds a single 3D flow volume from a stream of 2D frames, each tagged with a signed volume
 * location whose magnitude counts from 1 and whose sign gives the sweep direction. Execute pulls
 * each input frame, sizes the volume on the first frame through GridSizeInit, and hands the frame
 * to DoVolumeGeneration3D. In real-time run mode, that method allocates the volume at location ±1,
 * copies each frame into its slice once, and completes the volume when the location reaches the
 * frames-per-volume count. A direction flip against the first frame's direction, or a completed
 * volume, stops further generation until Disable or Enable resets the state. A reference to the
 * finished volume is kept in _outputCopy, and SetRunMode copies it into the raw input buffer when
 * switching to process mode.
 */
using System.Collections.Generic;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Modes;
using System;
using Alsaren.DataManager;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.Exceptions;
using Alsaren.Infrastructure;
using ResourceManager = Alsaren.Infrastructure.ResourceManager;
using ParamResult = ProcessMgr.ParamResult;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    public sealed class FlowV3DVolumeFilterImpl : Filter
    {
        #region constants

        /// <summary>
        /// Direction codes: forward comes from a positive volume location and backward from a
        /// negative one; -100 marks that no initial direction has been recorded since Enable.
        /// </summary>
        private const int InvalidVolumeDirection = -100;
        private const int VolumeDirectionForward = 1;
        private const int VolumeDirectionBackward = 2;

        public enum FilterMode
        {
            VolumeGeneration = 0,
            VolumeSweep = 1,
            Slicing = 2, 
            VolumeStitching = 3,
        }
        #endregion

        #region fields
        /// <summary>
        /// One byte per slice, set to 1 once that slice has been filled in the current volume so a
        /// repeated location is not written twice; cleared at each volume start and resized by
        /// GridSizeInit to the frames-per-volume count.
        /// </summary>
        private byte[] _framesInsertedIntoVolume;
        private IVector3D _outputGridSize;
        private int _framesPerVolume;
        /// <summary>
        /// Once set, DoVolumeGeneration3D returns at once for every frame, so only one volume is
        /// built until Disable or Enable clears it.
        /// </summary>
        private bool _firstVolumeComplete;
        private Frame _localOutputFrame;
        private double _persistence;
        private bool _firstFrame;
        /// <summary>
        /// Sweep step read on the first frame; a value of 0 or less reverses the order in which
        /// frames are placed into slices.
        /// </summary>
        private int _startSweepPos;
        /// <summary>
        /// Direction derived from the first frame's location sign after Enable; a later frame whose
        /// location has the other sign aborts generation.
        /// </summary>
        private int _initial3DVolumeDirection;
        /// <summary>
        /// Reference to the last completed volume, kept so SetRunMode can replay it into the raw
        /// input buffer; disposed by Enable, Dispose and SetRunMode.
        /// </summary>
        private Frame _outputCopy;
        
        private FImModesEnum _flowType;
        /// <summary>
        /// Volume sweep location. Positove for forward and Negative for backward.
        /// </summary>
        private int _volumeLocation;
        private TimeStamp _firstFrameTime;
        private double _inputFrameRate;
        private bool _doInterpFrame;
        private bool _realTimeProcess = false;
        private FilterMode _filterMode;
        private ConnectionTypeEnum _inputConnectionType;
        #endregion

        public FlowV3DVolumeFilterImpl(ImagePP imagePp)
            : base(imagePp)
        {
            InitializeCommands();
            // Starts empty; GridSizeInit resizes it once the frames-per-volume count is known.
            _framesInsertedIntoVolume = new byte[] { };
            ProcessUnitName = ProcessUnitNames.FlowV3DVolumeFilter;
            RealtimeOnly = false;
            _firstFrame = true;
        }

        private void CompleteVolume()
        {
            // Nothing to finish if no volume frame was allocated or it was already released.
            if (_localOutputFrame != null)
            {
                _modeRecord.RawInput.SetParameter<int>(RecordParams.OutputVolumeFrames, 1);
                _modeRecord.RawInput.SetParameter(RecordParams.ParamMode, ModeTypeExtension.CreateInstance(ModeType.Flow2D, string.Empty));
                _modeRecord.RawInput.SetParameter(RecordParams.ParamMode, ModeTypeExtension.CreateInstance(ModeType.Flow3D, string.Empty));
                _modeRecord.RawInput.SetParameter(RecordParams.InputGridSize, _localOutputFrame.GridSize);
                // The completed frame is both remembered here and passed on below; the field is
                // then cleared so a later ReleaseLocalOutputFrame does not dispose this frame.
                _outputCopy = _localOutputFrame;

                FinishFrameProcessing(_localOutputFrame, true);
                _record.Raise(UpdateIdEnum.FlowV3DVolumeStatus, 0);
                _localOutputFrame = null;
            }
        }

        public override void Disable()
        {
            base.Disable();
            // Resets generation state so the next Enable starts a new volume; the slice flags are
            // zeroed in place and the array keeps its length.
            _firstVolumeComplete = false;
            _persistence = 0.0;
            _inputFrame = null;
            ReleaseLocalOutputFrame();
            Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
           
        }

        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                Disable();
            }
            // _outputCopy is disposed even when disposeMe is false, after the base disposal has
            // run.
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
            // Drops the pending input and any half-built volume before the base flush.
            _inputFrame = null;
            ReleaseLocalOutputFrame();
            base.DMC_Flush(what);
        }
        private void DoVolumeGeneration(Frame inputFrame)
        {
            DoVolumeGeneration3D(inputFrame);
        }

        private void DoVolumeGeneration3D(Frame inputFrame)
        {
            if (_firstVolumeComplete)
            {
                return;
            }
            int volumeLocation = inputFrame.GetVolumeLocation();

            // Location 0 means the frame is not part of a sweep, so any partly built volume is
            // discarded.
            if (volumeLocation == 0)
            {
                ReleaseLocalOutputFrame();
                return;
            }
            // Outside real-time run mode frames are ignored, so volumes are built only from live
            // input.
            if (_runMode != RunModeEnum.Realtime)
            {
                return;
            }
            // Location 0 was handled above, so the sign alone picks the direction here.
            int volumeDirection = (volumeLocation < 0) ? VolumeDirectionBackward : VolumeDirectionForward;

            if (Math.Abs(volumeLocation) == 1)
            {
                // start of new volume
                _renderRecord.SetParameter(default(ParamCategoryEnum),
                    RecordParams.Flow3DVolumeDirection, volumeDirection, inputFrame.FrameTime);
               

                // Any earlier partial volume is discarded and all slice flags are cleared before
                // allocating a fresh frame sized X by Y by frames-per-volume.
                ReleaseLocalOutputFrame();
                Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
                _localOutputFrame = _outputProcessCache.CreateFrame(TimeStamp.Zero, _outputGridSize, this._outputSampleType);
                // On allocation failure generation just waits: the null check below skips every
                // frame until the next location ±1 retries.
                if (_localOutputFrame == null)
                {
                    Logger.WriteLineError("{0} failed to create local output frame.", ProcessUnitName.Name);
                    _record.Raise(UpdateIdEnum.OutOfMemory, true);
                }
                
            }

            // Also covers frames that arrive mid-sweep before any location ±1 has been seen.
            if (_localOutputFrame == null)
            {
                return;
            }

            // check the volume direction for 3D
            if (_initial3DVolumeDirection != InvalidVolumeDirection && _initial3DVolumeDirection != volumeDirection)
            {
                // A direction change against the first frame's direction ends generation until
                // re-enabled and is reported through the OutOfMemory update id.
                _firstVolumeComplete = true;
                ReleaseLocalOutputFrame();
                _modeRecord.Raise(UpdateIdEnum.OutOfMemory, true);
                return;
            }

            // insert into volume
            if (Math.Abs(volumeLocation) <= _framesPerVolume)
            {
                // Maps the signed location to a slice index. With 8 frames, location 3 gives 2,
                // location -3 gives -3 + 8 = 5, -1 gives 7 and -8 gives 0.
                int frameNo = (volumeLocation > 0) ? volumeLocation - 1 : volumeLocation + _framesPerVolume;
                // When the sweep step is 0 or less the index is mirrored; for example, slice 2 of
                // 8 becomes 8 - 2 - 1 = 5.
                frameNo = (_startSweepPos > 0) ? frameNo : _framesPerVolume - frameNo - 1;
                Logger.WriteLineInfo("Flow3DVolumeFilter, Insert Flow frame: {0}",frameNo);
                // The early return also skips the countdown and completion check, so only the
                // first arrival of each slice advances them.
                if (_framesInsertedIntoVolume[frameNo] == 1)
                {
                    // if frame has already been inserted into the volume - return (already done it for this volume)
                    return;
                }
                
                InsertFrameIntoVolume(inputFrame, _localOutputFrame, frameNo, _persistence);
                _framesInsertedIntoVolume[frameNo] = 1;
            }

            // Reached both for newly inserted slices and for locations beyond the frame count,
            // which are not inserted.
            UpdateCountdown(_framesPerVolume, volumeLocation);
            // check if complete volume
            if (Math.Abs(volumeLocation) >= _framesPerVolume)
            {
                // The first location whose magnitude reaches the frame count finishes the volume,
                // even if some slices were never filled.
                _firstVolumeComplete = true;
                CompleteVolume();
                _record.Raise(UpdateIdEnum.VolumeCompleted, true);
            }

        }

        protected void UpdateCountdown(int framesPerVolume, int volumeLocation)
        {
            float frameRate = _modeRecord.GetParameter<float>(RecordParams.SubFrameRate);
            // Seconds remaining are (frames per volume - location) / SubFrameRate, truncated by
            // the cast. For 8 frames, location 3 and rate 2.5, that is 5 / 2.5 = 2. The signed
            // location is used as given, so location -3 gives 11 / 2.5 = 4.4, raised as 4.
            float volumeCountDown = (framesPerVolume - volumeLocation)/frameRate;
            _record.Raise(UpdateIdEnum.FlowV3DCountDown, (int)volumeCountDown);
        }

        private void CheckInputProcessCache()
        {
        }

        public override bool Enable()
        {
            // Real-time execution, and RealtimeOnly below, require FrameProcessing to succeed
            // before any volume state is reset; a failure returns false.
            _realTimeProcess = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.ExecutesInRealtime);
            if (_realTimeProcess)
            {
                if (!FrameProcessing())
                {
                    return false;
                }
            }
            // Sentinel until Execute records the first frame's direction.
            _initial3DVolumeDirection = InvalidVolumeDirection;
            if (RealtimeOnly)
            {
                if (!FrameProcessing())
                {
                    return false;
                }
            }
            CheckInputProcessCache();
            // Assigned on every Enable, replacing the UInt8 value SetLinkOptions writes if that
            // ran earlier.
            _outputSampleType = SampleTypeEnum.Interleaved_UInt16;
            base.Enable();
            _firstVolumeComplete = false;
            _outputProcessCache.SetParameter<int>(RecordParams.OutputVolumeFrames, 1);
            // Chooses which byte of each 16-bit sample InsertFrameIntoVolume keeps; if FImMode
            // reads as null, Value throws InvalidOperationException.
            _flowType = (FImModesEnum)(_modeRecord.GetParameter<int?>(RecordParams.FImMode)).Value;
            // A volume kept from a previous enable is dropped.
            if (_outputCopy != null)
            {
                _outputCopy.Dispose();
                _outputCopy = null;
            }
            _volumeLocation = 0; // volume is at the start.
            // Makes the next Execute re-read the sweep step, re-size the volume and re-capture the
            // direction.
            _firstFrame = true;
            return true;
        }

        /// <summary>
        /// Integrating volume video frame
        /// </summary>
        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            // With getInput false, the frame already held in _inputFrame is processed again.
            if (getInput)
            {
                // No input frame at this time stamp yields null with no processing.
                if (!GetInputFrame(new TimeStamp((double)dmTimeStamp), ref _inputFrame, false))
                {
                    return null;
                }
            }

            Frame retFrame = _inputFrame;
            if (_firstFrame)
            {

                _firstFrame = false;
                // Frame-dependent setup runs once per enable: the sweep step, the volume size with
                // no forced count (-1), and the starting direction.
                _startSweepPos = _inputProcessCache.GetDirectValue<int>(RecordParams.SweepStep, retFrame.FrameTime, 0, true);
                GridSizeInit(retFrame.GridSize, retFrame.FrameTime, -1);
            
                ReleaseLocalOutputFrame();

                // _filterMode is only ever VolumeGeneration (also its default) or VolumeStitching,
                // so the direction is recorded on every first frame; location 0 counts as forward.
                if (_filterMode == FilterMode.VolumeGeneration || _filterMode == FilterMode.VolumeStitching)
                {
                    _initial3DVolumeDirection = (retFrame.GetVolumeLocation() < 0) ? VolumeDirectionBackward : VolumeDirectionForward;
                }
            }

            ProcessFrame(retFrame);

            // Unless ProcessLevel is 1, the input frame is disposed here and null is returned; the
            // volume itself leaves through FinishFrameProcessing in CompleteVolume.
            if (ProcessLevel != 1)
            {
                retFrame.Dispose();
                retFrame = null;
            }

            return retFrame;
        }

        protected override ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            var ret = ParamResult.OK;

            switch (paramName)
            {
                // Only the frames-per-volume count is answered; every other parameter is reported
                // Incompatible.
                case RecordParams.OutputVolumeFrames:
                    param = _framesPerVolume;
                    break;

                default:
                    ret = ParamResult.Incompatible;
                    break;
            }

            return ret;
        }

        private void GridSizeInit(IVector3D inputGridSize, TimeStamp time, int coerciveFramesPerVolume)
        {
            List<double> angleList = new List<double>();
            // check if we are in ASM mode
            bool asmMode;
            _inputProcessCache.TryGetParameter(RecordParams.ASMMode, out asmMode, time);

            // Count precedence: a positive forced count first. Otherwise, in ASM mode, the number
            // of entries in the angle array is used. Failing that, the OutputVolumeFrames
            // parameter applies, falling back to 8.
            if (coerciveFramesPerVolume>0)
            {
                _framesPerVolume = coerciveFramesPerVolume;
            }
            else
            {
                if (asmMode)
                {
                        double[] AngleArray = _inputProcessCache.GetParameter<double[]>(RecordParams.ASMAngleArray, time);
                        // With no angle array only an error is logged, and _framesPerVolume keeps
                        // its previous value (0 before it is first set).
                        if (AngleArray != null)
                        {
                            angleList.AddRange(AngleArray);
                            _framesPerVolume = angleList.Count;
                            Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
                        }
                        else
                        Logger.WriteLineError("No ImageAngle setting");
                }
                else
                {
                    if (!_inputProcessCache.TryGetParameter<int>(RecordParams.OutputVolumeFrames, out _framesPerVolume,
                                                      time))
                    {
                        _framesPerVolume = 8;
                        
                    }
                }
            }

            // resize the inserted tracking array
            if (_framesInsertedIntoVolume.Length != _framesPerVolume)
            {
                // Array.Resize keeps existing flags up to the new length and zero-fills any added
                // ones.
                Array.Resize(ref _framesInsertedIntoVolume, _framesPerVolume);
            }

            // The output volume keeps the input's X and Y and stacks one slice per frame on Z; for
            // example, a 128 by 200 input with 8 frames per volume gives 128 by 200 by 8.
            _outputGridSize = new IVector3D(inputGridSize.X, inputGridSize.Y, _framesPerVolume);

            _outputProcessCache.SetParameter(RecordParams.InputGridSize, _outputGridSize, time);
            _outputProcessCache.SetParameter<int>(RecordParams.FrameCount, _framesPerVolume);
            _inputFrameRate = _inputProcessCache.GetParameter<double>(RecordParams.FrameCount);
        }

        private void InitializeCommands()
        {
            // Don't add ICommandEntries here in Enable. They do not get removed in
            // Disable.

            CommandEntries.AddRange(new []
                                    {
                                        DataMgrHelper.Make<int>(RecordParams.CalcDepthPixels),
                                        DataMgrHelper.Make<int>(RecordParams.CalcWidthBeams),
                                        DataMgrHelper.Make<double>(RecordParams.InputWidthBeams),
                                        DataMgrHelper.Make<double>(RecordParams.InputDepthMm),
                                        DataMgrHelper.Make<double>(RecordParams.XDisplayCenterFraction),
                                        DataMgrHelper.Make<double>(RecordParams.ZEndFraction),
                                        DataMgrHelper.Make<double>(RecordParams.ZBeginFraction),
                                        DataMgrHelper.Make<double>(RecordParams.OutputZoomMagnification),
                                        DataMgrHelper.Make<double>(RecordParams.OutputZoomArbitraryScanAngleRad),
                                        DataMgrHelper.Make<double>(RecordParams.OutputScanAngleDegree),
                                        DataMgrHelper.Make<int>(RecordParams.SampleAlgorithm),
                                        DataMgrHelper.Make<double>(RecordParams.OutputZoomWidthBeams),
                                        DataMgrHelper.Make<double>(RecordParams.ScanAngleDegree),
                                        DataMgrHelper.Make<bool>(RecordParams.Freeze),
                                        DataMgrHelper.Make<double>(RecordParams.MechanicalIndex),
                                        DataMgrHelper.Make<double>(RecordParams.RenderingPresetGain),
                                        DataMgrHelper.Make<int>(RecordParams.DynamicRangeIndex),
                                        DataMgrHelper.Make<double>(RecordParams.RenderingPresetDelta),
                                        DataMgrHelper.Make<double>(RecordParams.RenderingPresetGainOffset),
                                        DataMgrHelper.Make<double>(RecordParams.RenderingPresetContrast),
                                        DataMgrHelper.Make<double>(RecordParams.SpatialColorIndex),
                                        DataMgrHelper.Make<double>(RecordParams.ColorNone),
                                        DataMgrHelper.Make<string>(RecordParams.ColorMapName),
                                        DataMgrHelper.Make<int>(RecordParams.OutputVolumeFrames),
                                        DataMgrHelper.Make<double>(RecordParams.ColorDynRangeIndex),
                                        DataMgrHelper.Make<double>(RecordParams.FrameRateActual),
                                        DataMgrHelper.Make<double>(RecordParams.CPUPowerScore),
                                        DataMgrHelper.Make<string>(RecordParams.LineDistribution),
                                        DataMgrHelper.Make<int>(RecordParams.CalcWidthBeams),
                                        DataMgrHelper.Make<double>(RecordParams.PreScanDepthMm),
                                        DataMgrHelper.Make<double>(RecordParams.DepthMm),
                                        DataMgrHelper.Make<string>(RecordParams.ImageOrigin),
                                        DataMgrHelper.Make<int>(RecordParams.OutputGridYSize)
                                    });

            // GuideErase is the entry SetDmrParamImpl handles to re-size the volume.
            CommandEntries.Add(DataMgrHelper.Make<bool>(RecordParams.GuideErase));
        }

        /// <summary>
        /// Writes one 2D frame into slice frameNo of the volume: a straight copy when sample types
        /// match, otherwise a per-sample narrowing of 16-bit input to 8-bit output.
        /// </summary>
        private unsafe void InsertFrameIntoVolume(Frame inputFrame, Frame outputFrame, int frameNo, double persistence)
        {
            IntPtr inputData = inputFrame.FramePtr();
            IntPtr outputData = outputFrame.FramePtr();
            IVector3D inputGridSize = inputFrame.GridSize;
            IVector3D outputGridSize = outputFrame.GridSize;
            int inputVectorIncrement = inputFrame.VectorIncrement;
            int outputVectorIncrement = outputFrame.VectorIncrement;

            // A zero width is only logged, with an optional debugger break when the
            // DebugBreaks/ProcessUnitCriticalError resource is set; execution then continues.
            if (inputGridSize.X == 0)
            {
                Logger.WriteLineError("Sam debugger. VolumeFilterImpl.InsertFrameIntoVolume. invalid grid size.");
                if (ResourceManager.GetValue("DebugBreaks", "ProcessUnitCriticalError", false))
                {
                    System.Diagnostics.Debugger.Break();
                }
            }

            if (inputFrame.SampleType == outputFrame.SampleType)
            {
                // Slices lie back to back, each offset by the input frame's allocated size, so
                // slice 3 starts at 3 times AllocatedSize().
                Frame.CopyData(outputData + frameNo * inputFrame.AllocatedSize(), inputFrame.VectorIncrement, inputData, inputFrame.VectorIncrement, inputFrame.GridSize.Beams);
            }
            else
            {
                // lineNum is the number of vectors (area divided by X), framebufferStep the output
                // bytes per slice, and frameNum the samples per vector.
                int lineNum = inputGridSize.Area() / inputGridSize.X;
                int framebufferStep = lineNum * outputVectorIncrement;
                int frameNum = inputGridSize.X;
                int sampleSize = outputFrame.SampleSize;

                // Frame_3D keeps the high byte of each 16-bit sample and other flow types keep the
                // low byte, so 0x12AB becomes 0x12 or 0xAB.
                if (FImModesEnum.Frame_3D == _flowType)
                {

                    for (int vectorIdx = 0; vectorIdx < lineNum; vectorIdx++)
                    {
                        IntPtr intputVectorPtr = (inputData + inputVectorIncrement * vectorIdx);
                        // Input and output pointers each advance by their own buffer's vector
                        // increment, so the two strides may differ.
                        IntPtr outputVectorPtr = (outputData + outputVectorIncrement * vectorIdx + frameNo * framebufferStep);

                        byte* volVectorPtr = (byte*)outputVectorPtr.ToPointer();
                        ushort* frameVectorPtr = (ushort*)intputVectorPtr.ToPointer();
                        for (int j = 0; j < frameNum; j++)
                        {
                            volVectorPtr[j] = (byte)((frameVectorPtr[j] & 0xff00) >> 8);
                        }
                    }
                }
                else
                {
                    for (int vectorIdx = 0; vectorIdx < lineNum; vectorIdx++)
                    {
                        IntPtr intputVectorPtr = (inputData + inputVectorIncrement * vectorIdx);
                        IntPtr outputVectorPtr = (outputData + outputVectorIncrement * vectorIdx + frameNo * framebufferStep);

                        byte* volVectorPtr = (byte*)outputVectorPtr.ToPointer();
                        ushort* frameVectorPtr = (ushort*)intputVectorPtr.ToPointer();
                        for (int j = 0; j < frameNum; j++)
                        {
                            volVectorPtr[j] = (byte)((frameVectorPtr[j] & 0xff));
                        }
                    }
                }
            }
        }

        private void ProcessFrame(Frame inputFrame)
        {
            DoVolumeGeneration(inputFrame);
        }

        /// <summary>
        /// Disposes the volume under construction, if any, and leaves the field null; it may be
        /// called when nothing is allocated.
        /// </summary>
        private void ReleaseLocalOutputFrame()
        {
            if (_localOutputFrame != null)
            {
                _localOutputFrame.Dispose();
            }
            _localOutputFrame = null;
        }

        public override void SetLinkOptions(IList<ProcessUnitOptions> options)
        {
            _outputSampleType = SampleTypeEnum.Interleaved_UInt8;
            // A VolumeGeneration or VolumeStitching option also sets the Flow3DRamp input
            // connection; with neither option the mode is VolumeGeneration and the connection type
            // keeps its previous value.
            if (OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.FlowV3DVolumeGeneration))
            {
                _filterMode = FilterMode.VolumeGeneration;
                _inputConnectionType = ConnectionTypeEnum.Flow3DRamp;
            }
            else if (OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.VolumeStitching))
            {
                _filterMode = FilterMode.VolumeStitching;
                _inputConnectionType = ConnectionTypeEnum.Flow3DRamp;
            }
            else
            {
                _filterMode = FilterMode.VolumeGeneration;
            }
            base.SetLinkOptions(options);
        }

        protected override ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            var ret = ParamResult.OK;

            switch (paramName)
            {
                // Re-sizes the volume from the current input frame and throws
                // VolumeNotReadyException if no frame has been received yet.
                case RecordParams.GuideErase:
                    Frame inputFrame = _inputFrame;
                    if (inputFrame == null)
                    {
                        throw new VolumeNotReadyException();
                    }
                    // _volumeLocation is only ever assigned 0, so this passes no forced count and
                    // GridSizeInit derives the size itself.
                    GridSizeInit(inputFrame.GridSize, inputFrame.FrameTime, _volumeLocation);
                    break;

                case RecordParams.Freeze:
                    // Don't have anything to do but we don't want to respond 
                    // with an error because it confuses the unit tests.
                    break;

                default:
                    ret = ParamResult.Incompatible;
                    break;
            }

            return ret;
        }

        public override void SetRunMode(RunModeEnum runMode)
        {
            base.SetRunMode(runMode);
            // Entering process mode with a saved volume replays it. Pending frames in raw input
            // and processing output are flushed first. Then a frame matching the saved one's time,
            // grid, sample size and type is allocated and filled.
            if ((_runMode == RunModeEnum.process) && (_outputCopy != null))
            {
                _modeRecord.RawInput.ExecuteFlushFrames();
                _modeRecord.ProcessingOutput.ExecuteFlushFrames();
                Frame outframe = _modeRecord.RawInput.GetFrameBuffer().AllocateFrame(_outputCopy.FrameTime, _outputCopy.GridSize , _outputCopy.SampleSize, _outputCopy.SampleType);
                if (outframe != null)
                {
                    outframe.ProcessLevel = ProcessLevel;
                    outframe.CopyFrameData(_outputCopy);
                    outframe.EnableFrame(false);
                }
                // The saved volume is released whether or not allocation succeeded, so each
                // completed volume is replayed at most once.
                _outputCopy.Dispose();
                _outputCopy = null;
            }
        }
    }
}
