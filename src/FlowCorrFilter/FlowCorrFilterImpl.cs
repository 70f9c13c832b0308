/*
 * Runs a frame-to-frame flow filter stage. Each Execute takes the current input frame and builds
 * an output frame, then either copies or converts it or blends it with earlier data through the
 * algorithm's FlowTimeFilter. In Process run mode the result is rebuilt from up to 11 raw input
 * frames, oldest first, using two ping-pong scratch buffers; other run modes blend with the
 * previous output held in _outputCache. With VMI on, a power channel taken from bits 12..19 of
 * each 32-bit sample is blended with a cached previous power frame, written back into a copy of
 * the frame, and that copy then goes through the normal filter. Parameter changes are stored as
 * pending values and committed at frame boundaries, and Enable must run before Execute because it
 * creates _freqBwFrame and sets the display mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Times;
using Math = System.Math;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
    /// <summary>
    /// Scratch buffers and the VMI cache persist across Execute calls and are reused frame after
    /// frame. Only the PreExecute and table-refresh part of Execute runs under _mutex; the
    /// filtering itself runs outside that lock.
    /// </summary>
    internal sealed class FlowCorrFilterImpl : FlowCorrelationFilter
    {
        /// <summary>
        /// When false, the display-mode path copies or converts every frame instead of time
        /// filtering. FlowCorrFilterAlgorithmSetup clears it for Flow_A and Flow_WALL, and Disable
        /// sets it back to true.
        /// </summary>
        private bool _enableFilter;

        private bool  _fbMode;
        /// <summary>
        /// Set from the link options in SetLinkOptions and makes Execute treat every frame as a
        /// first frame. _inFlow3D below is read from ProcessUnitOptions in Enable and drives
        /// FinishFrameProcessing and the output sample type.
        /// </summary>
        private bool _isFlow3D;

        /// <summary>
        /// Scratch for one converted frame packed at frameSize.X * 2 bytes per row. It is created
        /// in Enable, resized on demand, and released and set to null in Disable.
        /// </summary>
        private NativeArray _freqBwFrame;

	    /// <summary>
	    /// First of two ping-pong buffers for ProcessBasedOnRawInputs: one holds the running result
	    /// while the other receives the next filtered frame.
	    /// </summary>
	    private readonly NativeArray _tempOutputFrame1;

	    private readonly NativeArray _tempOutputFrame2;

	    /// <summary>
	    /// Selects where the min/max stretch of the VMI output is applied. AdjustAndCache stretches
	    /// inside DoPowFilter, so the stretched values also become the cached previous frame.
	    /// AdjustOnly stretches only the values ReplacePowData writes back, which leaves the cache
	    /// unstretched. None skips both.
	    /// </summary>
	    private enum LinearAdjust
	    {
		    None = 0,
		    AdjustOnly = 1,
		    AdjustAndCache = 2 
	    }
	    
	    /// <summary>
	    /// Each VMI parameter keeps a pending New value written by SetDmrParamImpl and a Current
	    /// value used by the filter. Changed and DoTransaction move the pending value across at a
	    /// frame boundary.
	    /// </summary>
	    private ProcessUnitParam<bool> _vmiOn;

	    private ProcessUnitParam<double> _vmiCoef1;

	    private ProcessUnitParam<double> _vmiCoef2;

	    private ProcessUnitParam<double> _vmiCoef3;

	    private ProcessUnitParam<double> _vmiScalingFactor;

	    private ProcessUnitParam<double> _vmiGloTh;

	    private ProcessUnitParam<double> _vmiLocTh;

	    private ProcessUnitParam<double> _vmiDifTh;

        /// <summary>
        /// Power channel of the current frame, packed at frameSize.X * 2 bytes per row.
        /// SeperateRawFramePow fills it, and DoPowFilter reads it as curPow.
        /// </summary>
        private readonly NativeArray _powData;

        /// <summary>
        /// Second channel filled by SeperateInputFramePowVecData and read by DoVecFilter as the
        /// current input.
        /// </summary>
        private readonly NativeArray _vecData;

        /// <summary>
        /// Holds the previous VMI power frame together with the time and grid it was built for.
        /// DoVMI resets it when time goes backwards or the grid changes.
        /// </summary>
        private readonly VmiCache _vmiCache;

        private readonly TwoDimensionalLowPassAlgorithm _twoDimLowPassAlgorithm;

	    /// <summary>
	    /// Multiplies the blended VMI pixel before clamping. It is read from the FLOW resource,
	    /// with a default of 1.0.
	    /// </summary>
	    private readonly double _vmiCoefficient;

	    /// <summary>
	    /// Multiplies the rise-based correction deltaBeta in DoPowFilter; the default is 1.0.
	    /// </summary>
	    private readonly double _bataCoefficient;

	    protected IFlowCorrFilterAlgorithm _CTdFlowFilterAlgorithm;

	    private readonly bool _vmiDebug;

	    private readonly LinearAdjust _linearAdjust;
        
        /// <summary>
        /// Last state logged by LogVmiState, so that only transitions are written.
        /// </summary>
        private VmiState _lastVmiState = VmiState.None;

        private bool _inFlow3D = false;

        /// <summary>
        /// Set in Enable from the Real_Time option. When set, Enable refuses to start while
        /// FrameProcessing() is false.
        /// </summary>
        private bool _realTimeProcess = false;

        /// <summary>
        /// Output starts as k3Qk; SetLinkOptions and FlowCorrFilterAlgorithmSetup may later switch
        /// it to k3DFrame. The native buffers start empty and are sized on first use.
        /// </summary>
        public FlowCorrFilterImpl(ImagePP imagePp) : base(imagePp)
        {
            _CTdFlowFilterAlgorithm = Alsaren.ProcessUnits.DisplayLib.DopActivitor.Alg.CreateFlowCorrFilterAlgorithm(ImagePPRes);
            this.InitializeCommands();
            ProcessUnitName = ProcessUnitNames.FlowCorrFilter;
            _outputSampleType = SampleTypeEnum.k3Qk;

	        this._fbMode = true;
            _tempOutputFrame1 = new NativeArray(0);
            _tempOutputFrame2 = new NativeArray(0);

	        this._powData = new NativeArray(0);
	        this._vecData = new NativeArray(0);
	        this._twoDimLowPassAlgorithm = new TwoDimensionalLowPassAlgorithm();
	        // VMI defaults are coef1 10, coef2 3, coef3 0.005 and scaling 0.2, with thresholds of
	        // 0.75 global, 0.75 local and 0.15 difference. DoPowFilter uses these values until a
	        // new value is committed.
	        this._vmiCoef1.Init(10);
	        this._vmiCoef2.Init(3);
	        this._vmiCoef3.Init(0.005);
	        this._vmiScalingFactor.Init(0.2);
	        this._vmiGloTh.Init(0.75);
	        this._vmiLocTh.Init(0.75);
	        this._vmiDifTh.Init(0.15);
	        this._vmiCache = new VmiCache();

	        this._vmiCoefficient = ResourceManager.GetValue("FLOW", "VMICoefficient", 1.0);
	        this._bataCoefficient = ResourceManager.GetValue("FLOW", "BetaCoefficient", 1.0);

	        this._vmiDebug = ResourceManager.GetValue("FLOW", "VMIDebug", false);

	        // An unset LinearAdjust resource falls back to None, so neither stretch runs.
	        this._linearAdjust = ResourceManager.GetValue("FLOW", "LinearAdjust", LinearAdjust.None);
        }

        /// <summary>
        /// Maps one frame through the 8-bit FlowPreFilterCt table into outputPtr using the given
        /// row strides. The current _displayMode and mode record are passed along, so
        /// FlowCorrFilterAlgorithmSetup must already have run.
        /// </summary>
        private void ConvertToFreqBw(IntPtr inputPtr, IVector3D frameSize, int inputVectorIncrement, int outputVectorIncrement, IntPtr outputPtr, TimeStamp time)
        {
            ColorTable ct;

            _imgLutProxy.GetTable(CodeTableEnum.FlowPreFilterCt, out ct, ColorTabFmt._8bit);

            _CTdFlowFilterAlgorithm.ConvertFlowFrame(inputPtr, ct.Address, outputPtr,

                frameSize.X, inputVectorIncrement, outputVectorIncrement,

                frameSize.Y, this._displayMode,
                _modeRecord, time);
        }

        /// <summary>
        /// Flow3D in the link options switches the output to k3DFrame before the base class handles
        /// the options; without it the sample type is left as it was.
        /// </summary>
        public override void SetLinkOptions(IList<ProcessUnitOptions> options)
        {
            if (OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Flow3D))
            {
                _isFlow3D = true;
                _outputSampleType = SampleTypeEnum.k3DFrame;
            }


            base.SetLinkOptions(options);
        }

        /// <summary>
        /// After the base class has applied the freeze, a 2D freeze puts the output cache into
        /// single-frame mode and unfreezing takes it out again.
        /// </summary>
        protected override void DMC_Freeze(bool freeze2D)
	    {
		    base.DMC_Freeze(freeze2D);
            if (freeze2D)
            {
                _outputCache.TryEnterSingleFrameMode();
            } else
            {
                _outputCache.ExitFromSingleFrameMode();
            }
	    }

        /// <summary>
        /// At the end of live setup, tables are pushed to the data manager only when the data type
        /// is not Real and PreFilterCt has changed. The time this takes is logged in milliseconds.
        /// </summary>
        internal protected override void DMC_OnLiveSetupEnd()
        {
            var time = CpuClock.Current;
            
            base.DMC_OnLiveSetupEnd();
            if (_codeDataType != CDE_DataType.Real)
            {
                var changedTable = _imgLutProxy.ChangedTable(CodeTableEnum.PreFilterCt, TimeStamp.LastTime);
                if (changedTable)
                {
                    _imgLutProxy.SetTablesToDataMgr();
                    Logger.ForceWriteLine("FlowCorrFilter.SetTablesToDataMgr {0:F1} ms", 1000 * (CpuClock.Current - time));
                }
            }


        }

        /// <summary>
        /// Single-frame mode is entered before the base class disables the unit, and the native
        /// buffers are released afterwards. _freqBwFrame is set to null, so Enable has to create a
        /// new one.
        /// </summary>
        public override void Disable()
        {
            _outputCache.TryEnterSingleFrameMode();

            base.Disable();
            _enableFilter = true;

            if (_freqBwFrame != null)
            {
                _freqBwFrame.Dispose();
                _freqBwFrame = null;
            }

            if (_tempOutputFrame1 != null)
            {
                _tempOutputFrame1.Dispose();
            }

            if (_tempOutputFrame2 != null)
            {
                _tempOutputFrame2.Dispose();
            }

            _vmiCache.Dispose();
            _vecData.Dispose();
            _powData.Dispose();
        }

	    /// <summary>
	    /// The output cache is disposed on every call, from Dispose or the finalizer alike. The
	    /// scratch frames and the algorithm are disposed only when disposeMe is true.
	    /// </summary>
	    protected override void Dispose(bool disposeMe)
	    {
		    _outputCache.Dispose();
		    base.Dispose(disposeMe);
		    if (disposeMe)
		    {
			    if (_tempOutputFrame1 != null)
			    {
				    _tempOutputFrame1.Dispose();
			    }

			    if (_tempOutputFrame2 != null)
			    {
				    _tempOutputFrame2.Dispose();
			    }

			    _CTdFlowFilterAlgorithm.Dispose();
		    }
	    }

        /// <summary>
        /// Order matters here. The real-time check can reject the enable before any state changes.
        /// base.Enable runs before the mode record is read. FlowCorrFilterAlgorithmSetup runs last,
        /// so _displayMode and _enableFilter reflect the current FlowImagingMode. _initialized is
        /// set only when everything succeeds.
        /// </summary>
        public override bool Enable()
        {
            _realTimeProcess = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Real_Time);
            if (_realTimeProcess)
            {
                if (!FrameProcessing())
                {
                    return false;
                }
            }

            _inFlow3D = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Flow3D);
            base.Enable();

            var modeVal = _modeRecord.GetParameter<int>(RecordParams.FlowImagingMode);
            _outputCache.OnFilterEnable(_modeRecord, _tissueFreeze);
            Alsaren.ProcessUnits.DisplayLib.DopActivitor.Alg.ReadAlgorithmResource_FlowCorrFilter(ImagePPRes, modeVal, ref _resource);
            _freqBwFrame = new NativeArray(0);

            FlowCorrFilterAlgorithmSetup(modeVal);

            _initialized = true;
            return true;
        }

        /// <summary>
        /// There are two routes. When the output cache asks for it, the frame is passed through as
        /// a copy. Otherwise the output is filtered or copied by the rules below. Every non-null
        /// result is added to _outputCache and passed to FinishFrameProcessing.
        /// </summary>
        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            Frame outputFrame = null;

            if (_outputCache.CopyFrame)
            {
                _outputCache.OnExecute();
                bool hasInput = GetInputFrame(dmTimeStamp, ref _inputFrame, false);
                var frameBuffer = _modeRecord.ProcessingOutput.GetFrameBuffer();
                bool hasFramed = frameBuffer != null && frameBuffer.TotalFrames() > 0;
                // && binds tighter than ||, so a frame is copied when new input arrived, or when
                // the processing buffer holds no frames yet and an earlier input is still held.
                // Example: no new input, an empty buffer and _inputFrame set still produce a copy.
                if (hasInput || !hasFramed && _inputFrame != null)
                {
                    outputFrame = SetupOutputFrame(_inputFrame.FrameTime, _inputFrame.GridSize, _outputSampleType);
                    outputFrame.CopyFrameData(_inputFrame);
                }
                // Clearing _inputFrame keeps no input between copy-path calls, and it also skips
                // the _dataMgrTimeStamp update at the end of Execute.
                _inputFrame = null;
            }
            else
            {
                bool firstInput = false;

                lock (_mutex)
                {
                    bool isFiltered;

                    // A failed PreExecute returns null before any output frame is allocated.
                    var preExOk = PreExecute(dmTimeStamp, out firstInput, out isFiltered, getInput);
                    if (!preExOk)
                    {
                        return null;
                    }

                    // A geometry change invalidates both the previous outputs and the VMI power
                    // frame, since their grid no longer matches.
                    if (_geometryChanged)
                    {
                        _outputCache.ResetCaches();
                        _vmiCache.Reset();
                    }

                    if (_codeDataType != CDE_DataType.Real)
                    {
                        var changedTable = _imgLutProxy.ChangedTable(CodeTableEnum.PreFilterCt, TimeStamp.LastTime);
                        if (changedTable)
                        {
                            _imgLutProxy.SetDMTime((double)_inputFrame.FrameTime);
                            var time = CpuClock.Current;
                            _imgLutProxy.SetTablesToDataMgr();
                            Logger.ForceWriteLine("FlowCorrFilter.SetTablesToDataMgr {0:F1} ms", 1000 * (CpuClock.Current - time));
                        }

                    }
                }

                // The null check comes before SetVolumeLocation, so a null frame from
                // SetupOutputFrame returns early.
                outputFrame = SetupOutputFrame(_inputFrame.FrameTime, _inputFrame.GridSize, _outputSampleType);
                if (outputFrame == null) return null;
                outputFrame.SetVolumeLocation(_inputFrame.GetVolumeLocation());

                // Switching VMI on or off clears both caches, so the first frame after the switch
                // is not blended with data the other route produced.
                if (_vmiOn.Changed())
                {
	                _vmiOn.DoTransaction();

	                _outputCache.ResetCaches();
	                _vmiCache.Reset();
                }

                bool veryBeginning = false;

                // In Flow3D every frame counts as a first frame, so display-mode frames are copied
                // or converted without time filtering.
                if (_isFlow3D)
                {
                    veryBeginning = true; 
                }else
                {
                    Frame prevFrame = _inputFrame.FindNeighbour(SearchTypeEnum.Past, true, 1, 0);
                    // Example: a frame with no past neighbour restarts the filter from the raw
                    // frame. So does a geometry change on a call where PreExecute reported that
                    // this was not the first input.
                    veryBeginning = prevFrame == null || (firstInput == false && _geometryChanged == true);
                }
                
	            // The flag is cleared only after veryBeginning has been decided from it.
	            _geometryChanged = false;
                
                // Process mode rebuilds the result from raw history on every call. Other modes
                // blend with the previous output taken from the cache.
                if (_runMode == RunModeEnum.Process)
                {
	                if (_vmiOn.Current)
	                {
		                ProcessVMI(outputFrame);
	                }
	                else
	                {
		                ProcessBasedOnRawInputs(outputFrame);
		                VerifyHeap(outputFrame, "VerifyHeap 4");
	                }
                }
                else
                {
	                if (veryBeginning ||!_enableFilter)
	                {
		                IntPtr inputPtr = _inputFrame.FramePtr();
		                int inputVectorIncrement = _inputFrame.VectorIncrement;

		                IVector3D frameSize = outputFrame.GridSize;
		                int outputVectorIncrement = outputFrame.VectorIncrement;

		                // Conversion happens only when _rxRyPowerInput is set and the input sample
		                // type differs from the output. Otherwise the raw rows are copied, each
		                // side at its own stride.
		                if (_rxRyPowerInput && !(_inputFrame.SampleType == outputFrame.SampleType))
		                {
                            ConvertToFreqBw(inputPtr, frameSize, inputVectorIncrement, outputVectorIncrement, outputFrame.FramePtr(), _inputFrame.FrameTime);
		                }
		                else 
		                {
			                Frame.CopyData(outputFrame.FramePtr(), outputVectorIncrement, 
				                inputPtr, inputVectorIncrement, frameSize.Beams);
		                }
	                }
	                else
	                {
		                if (_vmiOn.Current)
		                {
			                ProcessVMI(outputFrame);
		                }
		                else
		                {
			                ProcessBasedOnPrevOutput(_inputFrame, outputFrame);
			                VerifyHeap(outputFrame, "VerifyHeap 6");
		                }
	                }
                }
            }
	        
	        if (outputFrame != null)
            {
                _outputCache.Add(outputFrame, true);
                FinishFrameProcessing(outputFrame);
            }


	        // Only Process mode records the frame time. DoVMI compares the VMI cache time against
	        // this value to detect a step backwards.
	        if (_runMode == RunModeEnum.Process && _inputFrame != null)
	        {
		        _dataMgrTimeStamp = _inputFrame.FrameTime;
	        }

            _alsarenDebugFlag = 20;
            return outputFrame;
        }

        /// <summary>
        /// Always returns true. The output is built by replaying history: frames are stacked from
        /// newest to oldest, then popped oldest first and filtered one after another. The result
        /// therefore depends only on raw inputs, never on earlier outputs.
        /// </summary>
        bool ProcessBasedOnRawInputs(Frame outputFrame)
        {
            IntPtr inputPtr = _inputFrame.FramePtr();
            int inputVectorIncrement = _inputFrame.VectorIncrement;

            IntPtr outputPtr = outputFrame.FramePtr();
            IVector3D frameSize = outputFrame.GridSize;
            int outputVectorIncrement = outputFrame.VectorIncrement;

            var inputFrames = new Stack<Frame>();
            inputFrames.Push(_inputFrame);

            // The loop runs while the stack holds at most 10 frames, so it can end with 11: the
            // current frame plus 10 past ones. It stops early at a missing neighbour or a grid
            // size change.
            const int MaxLoopCount = 10;
            while (inputFrames.Count <= MaxLoopCount)
            {
                var frame = inputFrames.Peek();
                var previousFrame = frame.FindNeighbour(SearchTypeEnum.Past, true, 1, 0);
                if (previousFrame == null)
                {
                    break;
                }
                if (_inputFrame.GridSize != previousFrame.GridSize)
                {
                    break;
                }
                // Equal frame times are logged, and break into the debugger when that is allowed,
                // but the frame is still pushed.
                if (previousFrame.FrameTime == frame.FrameTime)
                {
                    Logger.WriteLineError("FlowCorrFilter debugBreak, frame time equal.");
                    if (AllowDebugBreaks)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                }
                inputFrames.Push(previousFrame);
            }

            var frameCount = inputFrames.Count;

            // With no usable history the frame is converted or copied without filtering.
            if (frameCount == 1)
            {
                if (_rxRyPowerInput)
                {
                    ConvertToFreqBw(inputPtr, frameSize,  _inputFrame.VectorIncrement, outputVectorIncrement, outputPtr, _inputFrame.FrameTime);
                }
                else
                {
                    Frame.CopyData(outputPtr, outputVectorIncrement, inputPtr, inputVectorIncrement, frameSize.Beams);
                }
            }
            else
            {

                //消除内存抖动
                int allocatedSize = outputFrame.AllocatedSize();
                // Buffers grow when too small and shrink only when they are more than 10 KiB
                // larger than needed. For example, when 100,000 bytes are needed, a 105,000-byte
                // buffer is kept and a 120,000-byte one is resized.
                if (_tempOutputFrame1.Length < allocatedSize || _tempOutputFrame1.Length > allocatedSize + 10 * 1024)
                {
                    _tempOutputFrame1.Resize(allocatedSize);
                    _tempOutputFrame2.Resize(allocatedSize);
                }

                var temp1 = _tempOutputFrame1.Start;
                var temp2 = _tempOutputFrame2.Start;

                // Example with three frames F0 (oldest), F1 and F2 and buffers A and B. F0 is
                // copied into A. For F1 the pointers swap, so B is written from A and F1. For F2
                // they swap back, so A is written from B and F2. A is then copied to the output.
                while (inputFrames.Count > 0)
                {
                    var frame = inputFrames.Peek();

                    inputPtr = frame.FramePtr();
                    if (_rxRyPowerInput)
                    {
                        // Two bytes per sample: a 64 by 300 grid needs 38,400 bytes.
                        int frameBytesCount = frameSize.Area() * 2;
                        if (_freqBwFrame.Length < frameBytesCount || _freqBwFrame.Length > frameBytesCount + 10 * 1024)
                        {
                            _freqBwFrame.Resize(frameBytesCount);
                        }

                        // Every history frame is converted with the current frame's row stride;
                        // the grid check above only guarantees that the sizes match.
                        ConvertToFreqBw(inputPtr, frameSize, _inputFrame.VectorIncrement, frameSize.X * 2, _freqBwFrame.Start, _inputFrame.FrameTime);

                        inputPtr = _freqBwFrame.Start;
                        inputVectorIncrement = frameSize.X * 2;
                    }

                    // The first popped frame is the oldest and only seeds the running result.
                    if (inputFrames.Count == frameCount)
                    {
                        Frame.CopyData(temp1, outputVectorIncrement, inputPtr, inputVectorIncrement, frameSize.Beams);
                    }
                    else
                    {
                        // After the swap, temp2 holds the running result and temp1 receives the
                        // new one, so no filter step reads and writes the same buffer.
                        var tempPtr = temp2;
                        temp2 = temp1;
                        temp1 = tempPtr;

                        FilterFrame(temp2, outputVectorIncrement, inputPtr, inputVectorIncrement, temp1, outputVectorIncrement, frame.FrameTime);
                    }

                    inputFrames.Pop();
                }
                // This copy uses the output stride, the same stride the scratch buffers were
                // written with.
                Frame.CopyData(outputPtr, outputVectorIncrement, temp1, outputVectorIncrement, frameSize.Beams);
            }
            VerifyHeap(outputFrame, "VerifyHeap 5");
            return true;
        }

        /// <summary>
        /// In Flow3D, while FrameProcessing() is true, a second k3Qk frame is allocated in the
        /// processing output buffer. It is filled by converting the output through the pre-filter
        /// table and then enabled. The base class then finishes the original output.
        /// </summary>
        protected override void FinishFrameProcessing(Frame outputFrame, bool checkFrameTime = true)
        {
            if (_inFlow3D && outputFrame != null && FrameProcessing())
            {
                var volumeLocation = _inputFrame.GetVolumeLocation();
                outputFrame.SetVolumeLocation(volumeLocation);

                var frame = _modeRecord.ProcessingOutput.GetFrameBuffer().AllocateFrame(outputFrame.FrameTime,
                    outputFrame.GridSize, 2, SampleTypeEnum.k3Qk);
                frame.ProcessLevel = outputFrame.ProcessLevel;

                var inputPtr = outputFrame.FramePtr();
                var inputIncrement = outputFrame.VectorIncrement;

                var gridSize = outputFrame.GridSize;

                var outputPtr = frame.FramePtr();
                var outputIncrement = frame.VectorIncrement;
                ConvertToFreqBw(inputPtr, gridSize, inputIncrement, outputIncrement, outputPtr, outputFrame.FrameTime);
                frame.EnableFrame(true);
            }

            base.FinishFrameProcessing(outputFrame);
        }

        /// <summary>
        /// Blends the input with the most recent cached output of the same grid; when there is no
        /// such output, the input is filtered against itself.
        /// </summary>
        void ProcessBasedOnPrevOutput(Frame inputFrame, Frame outputFrame)
        {
            var inputPtr = inputFrame.FramePtr();
            var inputTime = inputFrame.FrameTime;
            int inputVectorIncrement = inputFrame.VectorIncrement;
            
            var outputPtr = outputFrame.FramePtr();
            IVector3D frameSize = outputFrame.GridSize;
            int outputVectorIncrement = outputFrame.VectorIncrement;
            
            // The converted input lives in _freqBwFrame, so it stays valid only until the next
            // conversion into that buffer.
            if (_rxRyPowerInput)
            {
                int frameBytesCount = frameSize.Area() * 2;
                if (_freqBwFrame.Length < frameBytesCount || _freqBwFrame.Length > frameBytesCount + 10 * 1024)
                {
                    _freqBwFrame.Resize(frameBytesCount);
                }
                ConvertToFreqBw(inputPtr, frameSize, inputVectorIncrement, frameSize.X * 2, _freqBwFrame.Start, inputTime);
                inputPtr = _freqBwFrame.Start;
                inputVectorIncrement = frameSize.X * 2;
            }

            IntPtr prevInputPtr = inputPtr;
            int prevInputVectorIncrement = inputVectorIncrement;

            var lastFrame = _outputCache.FindPrevious(outputFrame.FrameTime, outputFrame.GridSize);
            if (lastFrame != null)
            {
                prevInputPtr = lastFrame.FrameData;
                // The cached output is read at the output frame's stride, because an earlier
                // output frame of the same grid wrote it.
                prevInputVectorIncrement = outputFrame.VectorIncrement;
            }
            FilterFrame(prevInputPtr, prevInputVectorIncrement, inputPtr, inputVectorIncrement, outputPtr, outputVectorIncrement, inputTime);
        }

        /// <summary>
        /// After the base class, starts or stops saving in the output cache for the given interval.
        /// </summary>
        protected override void SetConnFileSave(bool start, TimeInterval timespan)
        {
            base.SetConnFileSave(start, timespan);

            if (start)
            {
                _outputCache.StartSaving(timespan);
            }
            else
            {
                _outputCache.EndSaving();
            }

        }

        /// <summary>
        /// Runs one step of the time filter. The previous and current inputs, their strides and the
        /// output stride go to FlowTimeFilter, together with the MDFA table and the edge, motion,
        /// affine and VMI parameters for inputTime.
        /// </summary>
        void FilterFrame(IntPtr prevInputPtr, int prevInputVectorIncrement, IntPtr inputPtr, int inputVectorIncrement, IntPtr outputPtr, int outputVectorIncrement, TimeStamp inputTime)
        {
            string wmVal = _renderRecord.GetParameter<string>(RecordParams.RenderType);
            bool isFb = wmVal == "ColorFlowWK";

            // When RenderType is ColorFlowWK the call throws NotSupportedException, and Execute
            // then produces no output.
            if (isFb)
            {
                throw new NotSupportedException("TODO FB Tfa is not supported");
            }
            
            var filterdInputs = new IntPtr[2] { prevInputPtr, inputPtr };
            var vectorIncrements = new int[3] { prevInputVectorIncrement, inputVectorIncrement, outputVectorIncrement };

            ColorTable ct;
            _imgLutProxy.GetTable(CodeTableEnum.MDFA, out ct, ColorTabFmt._8bit);

            // The grid comes from _inputFrame rather than from the frames behind the pointers; in
            // the raw-history route every stacked frame shares that grid.
            var gridSize = _inputFrame.GridSize;
            _modeRecord.SetParameter(RecordParams.FlowGridSize, gridSize, inputTime);

	        int edgeThreshold = GetEdgeThreshold();
            _CTdFlowFilterAlgorithm.FlowTimeFilter(gridSize, GetDisplayTypePrimary(),
                _flowPreCodeFilterParams,
                ct.Address, _resource.MDFA,
	            _displayMode, GetVmiParams(), edgeThreshold, 
                GetEdgeFilter(), GetAffineCorrectParams(inputTime), GetMotionFactor(),
                filterdInputs, vectorIncrements, 2, outputPtr, 256u);

        }

        /// <summary>
        /// Maps the FlowImagingMode integer to the enum. Flow_A and Flow_WALL turn the filter off.
        /// PDI keeps the filter on but is handed to the algorithm as Flow_A, because _enableFilter
        /// is decided from the unmapped mode.
        /// </summary>
        void FlowCorrFilterAlgorithmSetup(int mode)
	    {
		    var displayMode = (FImModesEnum)mode;
		    _imgLutProxy?.SetFlowType(displayMode);
		    _outputSampleType = SampleTypeEnum.k3Qk;
		    if (_inFlow3D)
		    {
			    _outputSampleType = SampleTypeEnum.k3DFrame;
		    }
		    _enableFilter = (displayMode != FImModesEnum.Flow_A) && (displayMode != FImModesEnum.Flow_WALL);
		    _displayMode = displayMode == FImModesEnum.PDI ? FImModesEnum.Flow_A : displayMode;
	    }

	    /// <summary>
	    /// VMI parameters report their pending New values, so a value that was set but not yet
	    /// committed is what gets returned. A missing lut proxy gives NotAvailable for the edge
	    /// threshold, and unknown names give NotAvailable.
	    /// </summary>
	    protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
	    {
		    param = null;
		    var result = ProcessMgr.ParamResult.OK;
		    switch (paramName)
		    {
			    case RecordParams.ColorFlowEdgeThreshold:
				    result = _imgLutProxy?.GetParameterId(CodeCommandEnum.FlowEdgeThreshold, out param, _codeDataType) ?? ProcessMgr.ParamResult.NotAvailable;
				    break;
			    case RecordParams.VMIOn:
				    param = _vmiOn.New;
				    break;
			    case RecordParams.VMICoef1:
				    param = _vmiCoef1.New;
				    break;
			    case RecordParams.VMICoef2:
				    param = _vmiCoef2.New;
				    break;
			    case RecordParams.VMICoef3:
				    param = _vmiCoef3.New;
				    break;
			    case RecordParams.VMIScalingFactor:
				    param = _vmiScalingFactor.New;
				    break;
			    case RecordParams.VMIGloTh:
				    param = _vmiGloTh.New;
				    break;
			    case RecordParams.VMILocTh:
				    param = _vmiLocTh.New;
				    break;
			    case RecordParams.VMIDifTh:
				    param = _vmiDifTh.New;
				    break;
			    case RecordParams.VMIFilterMode:
			    case RecordParams.VMIFilterStd:
			    case RecordParams.VMIFilterSum:
			    case RecordParams.VMIFilterWidth:
			    case RecordParams.VMIFilterType:
			    case RecordParams.VMIFilterMNG:
				    _twoDimLowPassAlgorithm.GetParam(paramName, out param);
				    break;
			    default:
				    result = ProcessMgr.ParamResult.NotAvailable;
				    break;
		    }
		    
		    return result;
	    }

	    /// <summary>
	    /// Registers the parameters with the types SetDmrParamImpl casts to: a VMI coefficient must
	    /// arrive as a boxed double and VMIOn as a boxed bool.
	    /// </summary>
	    void InitializeCommands()
	    {
		    CommandEntries.AddRange(new[]
		    {
			    DataMgrHelper.Make<double>(RecordParams.MotionFactor),
			    DataMgrHelper.Make<double>(RecordParams.ColorFlowEdgeThreshold),
			    DataMgrHelper.Make<int>(RecordParams.FlowImagingTypeEnum),
			    DataMgrHelper.Make<bool>(RecordParams.RepFreqCorrOn),
			    DataMgrHelper.Make<float>(RecordParams.RepFreqRx1),
			    DataMgrHelper.Make<float>(RecordParams.RepFreqRx2),
			    DataMgrHelper.Make<float>(RecordParams.RepFreqRx3),
			    DataMgrHelper.Make<bool>(RecordParams.RepFreqCorrOn2),
			    DataMgrHelper.Make<float>(RecordParams.RepFreqRx21),
			    DataMgrHelper.Make<float>(RecordParams.RepFreqRx22),
			    DataMgrHelper.Make<bool>(RecordParams.KeyMDFAOn),
			    DataMgrHelper.Make<bool>(RecordParams.VMIOn),
			    DataMgrHelper.Make<double>(RecordParams.VMICoef1),
			    DataMgrHelper.Make<double>(RecordParams.VMICoef2),
			    DataMgrHelper.Make<double>(RecordParams.VMICoef3),
			    DataMgrHelper.Make<double>(RecordParams.VMIScalingFactor),
			    DataMgrHelper.Make<double>(RecordParams.VMIGloTh),
			    DataMgrHelper.Make<double>(RecordParams.VMILocTh),
			    DataMgrHelper.Make<double>(RecordParams.VMIDifTh),
			    DataMgrHelper.Make<int>(RecordParams.VMIFilterMode),
			    DataMgrHelper.Make<int>(RecordParams.VMIFilterStd),
			    DataMgrHelper.Make<string>(RecordParams.VMIFilterType),
			    DataMgrHelper.Make<int>(RecordParams.VMIFilterSum),
			    DataMgrHelper.Make<int>(RecordParams.VMIFilterWidth),
			    DataMgrHelper.Make<double>(RecordParams.VMIFilterMNG),
		    });
	    }

        /// <summary>
        /// VMI values are only stored as pending and take effect at the next frame that commits
        /// them. A boxed value of another type, such as an int for VMICoef1, throws
        /// InvalidCastException at the cast.
        /// </summary>
        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            var result = ProcessMgr.ParamResult.OK;
            switch (paramName)
            {
                case RecordParams.ColorFlowEdgeThreshold:
                    if (_imgLutProxy != null)
                    {
                        result = _imgLutProxy.SetParameterId(CodeCommandEnum.FlowEdgeThreshold, param, _codeDataType);
                    }
                    break;
                case RecordParams.MotionFactor:
                    if (_imgLutProxy != null)
                    {
                        // In Display mode the motion factor is always sent as 0, whatever the
                        // caller passed.
                        if (_runMode == RunModeEnum.Display)
                        {
                            result = _imgLutProxy.SetParameterId(CodeCommandEnum.MotionFactor, 0, _codeDataType);
                        }
                        else
                        {
                            result = _imgLutProxy.SetParameterId(CodeCommandEnum.MotionFactor, param, _codeDataType);
                        }
                    }
                    break;
                case RecordParams.FlowImagingTypeEnum:
                    _renderRecord.SetParameter(RecordParams.FlowImagingTypeEnum, param);
                    break;
                case RecordParams.RepFreqCorrOn:
                case RecordParams.RepFreqRx1:
                case RecordParams.RepFreqRx2:
                case RecordParams.RepFreqRx3:
                case RecordParams.RepFreqCorrOn2:
                case RecordParams.RepFreqRx21:
                case RecordParams.RepFreqRx22:
                case RecordParams.KeyMDFAOn:
                    _modeRecord.SetParameter(paramName, param);
                    break;
                case RecordParams.VMIOn:
                    _vmiOn.New = (bool)param;
                    break;
			    case RecordParams.VMICoef1:
				    _vmiCoef1.New = (double)param;
				    break;
			    case RecordParams.VMICoef2:
				    _vmiCoef2.New = (double)param;
				    break;
			    case RecordParams.VMICoef3:
				    _vmiCoef3.New = (double)param;
				    break;
			    case RecordParams.VMIScalingFactor:
				    _vmiScalingFactor.New = (double)param;
				    break;
			    case RecordParams.VMIGloTh:
				    _vmiGloTh.New = (double)param;
				    break;
			    case RecordParams.VMILocTh:
				    _vmiLocTh.New = (double)param;
				    break;
			    case RecordParams.VMIDifTh:
				    _vmiDifTh.New = (double)param;
				    break;
                case RecordParams.VMIFilterMode:
                case RecordParams.VMIFilterStd:
                case RecordParams.VMIFilterSum:
                case RecordParams.VMIFilterWidth:
                case RecordParams.VMIFilterType:
                case RecordParams.VMIFilterMNG:
                    _twoDimLowPassAlgorithm.SetParam(paramName, param);
                    break;
                // The incoming value is ignored; the current DisplayType from the render record is
                // sent again instead.
                case RecordParams.SideModeOnOff:
                    if (_codeDataType != CDE_DataType.Real && _imgLutProxy != null)
                    {
                        var displayType = _renderRecord.GetParameter<string>(RecordParams.DisplayType);
                        result = _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(RecordParams.DisplayType), displayType, _codeDataType);
                    }
                    break;
                // Unknown names go to the lut proxy when the data type is not Real and a proxy
                // exists; otherwise they return NotAvailable.
                default:
                    result = ProcessMgr.ParamResult.NotAvailable;
                    if (_codeDataType != CDE_DataType.Real && _imgLutProxy != null)
                    {
                        result = _imgLutProxy.SetParameterId(ImagelutProxy.RecordToEwCommand(paramName), param, _codeDataType);
                    }
                    break;
            }
            return result;
        }


        /// <summary>
        /// Display-mode VMI: one DoVMI step against the previous cached output.
        /// </summary>
        private void ProcessVMIBasedOnPrevOutput(Frame outputFrame)
        {
	        DoVMI(_inputFrame, outputFrame);
        }

        /// <summary>
        /// Process-mode VMI collects up to 11 same-grid frames as ProcessBasedOnRawInputs does. It
        /// then clears the VMI cache and replays them oldest first through DoVMI. A single frame is
        /// copied or converted without VMI.
        /// </summary>
        private void ProcessVMIBasedOnPrevOutputRawInput(Frame outputFrame)
        {
            IntPtr inputPtr = _inputFrame.FramePtr();
            int inputVectorIncrement = _inputFrame.VectorIncrement;

            IntPtr outputPtr = outputFrame.FramePtr();
            IVector3D frameSize = outputFrame.GridSize;
            int outputVectorIncrement = outputFrame.VectorIncrement;

            var inputFrames = new Stack<Frame>();
            inputFrames.Push(_inputFrame);

            const int MaxLoopCount = 10;
            while (inputFrames.Count <= MaxLoopCount)
            {
                var frame = inputFrames.Peek();
                var previousFrame = frame.FindNeighbour(SearchTypeEnum.Past, true, 1, 0);
                if (previousFrame == null)
                {
                    break;
                }
                if (_inputFrame.GridSize != previousFrame.GridSize)
                {
                    break;
                }
                if (previousFrame.FrameTime == frame.FrameTime)
                {
                    Logger.WriteLineError("FlowCorrFilter debugBreak, frame time equal.");
                    if (AllowDebugBreaks)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                }
                inputFrames.Push(previousFrame);
            }

            var frameCount = inputFrames.Count;

            if (frameCount == 1)
            {
                if (_rxRyPowerInput)
                {
                    ConvertToFreqBw(inputPtr, frameSize, _inputFrame.VectorIncrement, outputVectorIncrement, outputPtr, _inputFrame.FrameTime);
                }
                else
                {
                    Frame.CopyData(outputPtr, outputVectorIncrement, inputPtr, inputVectorIncrement, frameSize.Beams);
                }
            }
            else
            {
                // Resetting makes the oldest frame seed the cached power frame, so each call
                // starts its replay fresh.
                _vmiCache.Reset();
                while (inputFrames.Count > 0)
                {
                    var frame = inputFrames.Peek();
					DoVMI(frame, outputFrame);

                    // Each pass overwrites outputFrame and adds it to _outputCache, where
                    // ProcessBasedOnPrevOutput looks up a previous output in the next pass.
                    _outputCache.Add(outputFrame, true);
                    inputFrames.Pop();
                }
			}
        }

	    /// <summary>
	    /// Extracts the power of inputFrame and blends it into the cached previous power in place.
	    /// The result is written into bits 12..19 of a private copy of the frame, and the normal
	    /// previous-output filter then runs on that copy.
	    /// </summary>
	    private void DoVMI(Frame inputFrame, Frame outputFrame)
	    {
		    IVector3D frameSize = outputFrame.GridSize;

            SeperateRawFramePow(inputFrame, _powData);
            int powInputVectorIncrement = frameSize.X * 2;
            int powOutOutVectorIncrement = powInputVectorIncrement;

            int powDataSize = frameSize.Area() * 2;
			// The cache is dropped when it was built for a later time than the last recorded frame
			// time, or for another grid.
			if (_vmiCache.Time > _dataMgrTimeStamp || _vmiCache.GridSize != frameSize)
			{
				_vmiCache.Reset();
			}

            // An empty or mismatched cache is reseeded from the current power, so on the first
            // frame the previous power equals the current one.
            if (_vmiCache.Output.Length != powDataSize)
            {
                _vmiCache.Output.Resize(powDataSize);
                NativeMemory.Copy(_vmiCache.Output.Start, _powData.Start, powDataSize);
            }

			var ret = DoPowFilter(_vmiCache.Output.Start, _vmiCache.Output, _powData, powOutOutVectorIncrement, powInputVectorIncrement, frameSize);
		    
		    // The wrapper uses a copy of the input frame's memory, so ReplacePowData writes the
		    // filtered power into the copy before the normal time filter runs.
		    int rawCopySize = inputFrame.VectorIncrement * inputFrame.GridSize.Y;
		    var rawCopy = new NativeArray(rawCopySize);
		    NativeMemory.Copy(rawCopy.Start, inputFrame.FramePtr(), rawCopySize);
		    var frame = Frame.CreateFrame(rawCopy.Start, inputFrame.GridSize, inputFrame.VectorIncrement, inputFrame.SampleSize, inputFrame.FrameTime);
            ReplacePowData(frame, _vmiCache.Output.Start, ret);
            ProcessBasedOnPrevOutput(frame, outputFrame);
			// Time and grid are recorded after filtering, so the next call can decide whether the
			// cache still applies.
			_vmiCache.Time = _dataMgrTimeStamp;
			_vmiCache.GridSize = frameSize;

			// The wrapper frame is disposed before the memory it points into.
			frame.Dispose();
			rawCopy.Dispose();
		}

	    private void ProcessVMI(Frame outputFrame)
        {
            if (_runMode == RunModeEnum.Process)
            {
                ProcessVMIBasedOnPrevOutputRawInput(outputFrame);
            }
            else
            {
                ProcessVMIBasedOnPrevOutput(outputFrame);
            }
        }

        /// <summary>
        /// When called from DoVMI, prePow and outputPtr are the same cache buffer. Each pixel's
        /// previous value is read before that index is written, and the low-pass of prePow is taken
        /// before the loop. Returns minValue, maxValue, maxInput and minInput in that order, which
        /// is the order ReplacePowData reads them in.
        /// </summary>
        unsafe ushort[] DoPowFilter(IntPtr outputPtr, NativeArray prePow, NativeArray curPow ,int prevInputVectorIncrement, int inputVectorIncrement, IVector3D frameSize)
        {
	        // Pending VMI values are committed here, once per frame, before any of them is read.
	        if (_vmiCoef1.Changed()) _vmiCoef1.DoTransaction();
	        if (_vmiCoef2.Changed()) _vmiCoef2.DoTransaction();
	        if (_vmiCoef3.Changed()) _vmiCoef3.DoTransaction();
	        if (_vmiScalingFactor.Changed()) _vmiScalingFactor.DoTransaction();
	        if (_vmiGloTh.Changed()) _vmiGloTh.DoTransaction();
	        if (_vmiLocTh.Changed()) _vmiLocTh.DoTransaction();
	        if (_vmiDifTh.Changed()) _vmiDifTh.DoTransaction();
	        double coef1 = _vmiCoef1.Current;
	        double coef2 = _vmiCoef2.Current;
	        double coef3 = _vmiCoef3.Current;
	        double factor = _vmiScalingFactor.Current;
	        double gloTh = _vmiGloTh.Current;
	        double locTh = _vmiLocTh.Current;
	        double difTh = _vmiDifTh.Current;
	        
	        // Example: a 64 by 300 grid gives centerRoiLeft = round(21.33) = 21 and centerRoiUp =
	        // 100. After the decrements the rectangle spans columns 21..41 and rows 100..199,
	        // which is 21 by 100 pixels.
	        int centerRoiLeft = (int) Math.Round(frameSize.X / 3d);
	        int centerRoiRight = centerRoiLeft + 1;
	        int centerRoiEnd = 2 * centerRoiLeft;

	        int centerRoiUp =  (int) Math.Round((double) frameSize.Y / 3);
	        int centerRoiDown = centerRoiUp + 1;
            int centerRoiBottom = 2 * centerRoiUp;
            
            // The decrements turn the bounds into inclusive, zero-based indices.
            centerRoiRight--;
            centerRoiEnd--;
            centerRoiDown--;
            centerRoiBottom--;

            var localPre = PowLocal(prePow.Start, centerRoiRight, centerRoiEnd, centerRoiDown, centerRoiBottom, prevInputVectorIncrement);
            var localCur = PowLocal(curPow.Start, centerRoiRight, centerRoiEnd, centerRoiDown, centerRoiBottom, inputVectorIncrement);

            // gloGlo is Corr2 over the whole previous and current power frames, and locLoc is
            // Corr2 over the centre rectangles only.
            double gloGlo = _CTdFlowFilterAlgorithm.Corr2(prePow.Start, curPow.Start, frameSize.X, frameSize.Y);
            double locLoc = _CTdFlowFilterAlgorithm.Corr2(localPre.Start, localCur.Start, centerRoiEnd - centerRoiRight + 1, centerRoiBottom - centerRoiDown + 1);
            localPre.Dispose();
            localCur.Dispose();

            double thGlobal = gloTh;
            double thLocal = locTh;


            double gloLoc = gloGlo - locLoc;

            bool doMoco = false;
            // There are four cases. Both below threshold: NccMoco runs, and the coefficients
            // change too when the two values differ by less than difTh. Only global below:
            // coefficient change only. Only local below: NccMoco only. Anything else, including a
            // value exactly at a threshold, changes nothing.
            if (gloGlo < thGlobal && locLoc < thLocal)
            {
	            if (Math.Abs(gloLoc) < difTh)
	            {
		            // Example: 10, 3 and 0.005 become 12, 5 and -0.095, which lowers w for a
		            // positive beta so that more of the previous frame is kept.
		            coef1 = coef1 + 2;
		            coef2 = coef2 + 2;
		            coef3 = coef3 - 0.1;
	            }
	            LogVmiState(VmiState.BothCoffAndMoco);
	            doMoco = true;
            }else if (gloGlo < thGlobal && locLoc > thLocal)
            {
	            coef1 = coef1 + 2;
	            coef2 = coef2 + 2;
	            coef3 = coef3 - 0.1;
	            LogVmiState(VmiState.OnlyCoff);
            }
            else if (gloGlo > thGlobal && locLoc < thLocal)
            {
	            LogVmiState(VmiState.OnlyMoco);
	            doMoco = true;
            }
            else
            {
	            LogVmiState(VmiState.DoNothing);
            }

	        var doMocoTemp = new NativeArray(0);
            if (doMoco)
            {
	            // The NccMoco output holds one 16-bit value per pixel and replaces the current
	            // power as the input to the low-pass.
	            doMocoTemp.Resize(frameSize.Area() * 2);
	            _CTdFlowFilterAlgorithm.NccMoco(prePow.Start, curPow.Start, doMocoTemp.Start, frameSize.X, frameSize.Y);
            }

            int frameSizeInBytes = frameSize.Area() * 2;
            // Four times the 16-bit frame size gives 8 bytes per pixel, one double each, which is
            // how the loop reads tempPre and tempCur.
            int downSampleCount = 4;
            var tempPre = new NativeArray(frameSizeInBytes * downSampleCount);
            var tempCur = new NativeArray(frameSizeInBytes * downSampleCount);
            
            _twoDimLowPassAlgorithm.Process(prePow.Start, tempPre.Start, frameSize, prevInputVectorIncrement);
            _twoDimLowPassAlgorithm.Process(doMoco ? doMocoTemp.Start : curPow.Start, tempCur.Start, frameSize, inputVectorIncrement);

            var dataPrePtr = (double*)(void*)tempPre.Start;
            var dataCurPtr = (double*)(void*)tempCur.Start;

            var depPtr = (ushort*)(void*)prePow.Start;
            var curPtr = (ushort*)(void*)curPow.Start;
            var outPtr = (ushort*)(void*)outputPtr;

            ushort minValue = 0xFFFF;
            ushort maxValue = 0;

            ushort maxInput = 0;
            ushort minInput = 0xFFFF;
            
            for (int i = 0; i < frameSizeInBytes/2; i++)
            {
	            double dataPre = dataPrePtr[i];
	            double dataCur = dataCurPtr[i];

	            ushort prev = depPtr[i];
	            ushort curv = curPtr[i];

	            double beta = 0;
	            // beta is the relative rise of the low-passed current value over the previous one,
	            // and 0 when it falls. Example: previous 10 and current 30 give (30 - 10) / 40 =
	            // 0.5. A zero sum leaves beta at 0.
	            if (dataPre + dataCur != 0)
	            {
		            beta = Math.Max(0, (dataCur - dataPre) * 1) / (dataPre + dataCur);
	            }
	            
	            // Example with the defaults and beta 0.5: e^(-5) is about 0.0067 and 0.505^3 is
	            // about 0.129, so w is about 0.129. With previous 100, current 150 and a low-pass
	            // rise of 20, deltaBeta = 0.2 * 20 = 4, and the pixel is round(0.871 * 100 + 0.129
	            // * 146) = 106.
	            double w = Math.Min(Math.Max(Math.Pow(Math.E, -1.0 * coef1 * beta), Math.Pow(beta + coef3, coef2)), 1);
	            // With no rise, beta is 0 and w is 1. The result is then the current pixel plus
	            // factor times the fall, since deltaBeta is negative or zero.
	            double deltaBeta = factor * (dataCur - dataPre) * _bataCoefficient;
	            // A weight near 1 takes the current pixel minus a rise-based correction; a weight
	            // near 0 keeps the previous output. The blend is clamped to 0..255 before the
	            // cast to ushort.
	            ushort pixel = (ushort) Math.Max(0, Math.Min(255, Math.Round(_vmiCoefficient * ((1 - w) * prev + w * (curv - deltaBeta)))));

	            pixel &= 0xFF;
	            outPtr[i] = pixel;

	            // The output range and the current input range are tracked here for the linear
	            // stretch.
	            minValue = Math.Min(minValue, pixel);
	            maxValue = Math.Max(maxValue, pixel);
	            
	            maxInput = Math.Max(maxInput, curv);
                minInput = Math.Min(minInput, curv);
            }

            // Runs only in AdjustAndCache mode and only when the output is not flat. Example:
            // output 20..120 and input 0..200 give beta 2. Pixel 70 becomes round(2 * 50) + 0 =
            // 100, and pixel 120 becomes 200. Mid-range results are capped at 255.
            if (maxValue != minValue && this._linearAdjust == LinearAdjust.AdjustAndCache)
            {
	            var beta = ((double) maxInput - minInput) / ((double) maxValue - minValue);

                Logger.ForceWriteLineIf(_vmiDebug, $"LinearAdjust:fa {minValue}, fb {maxValue}, fc {maxInput}, fd {minInput}, beld {beta}.");

	            for (int i = 0; i < frameSizeInBytes/2; i++)
	            {
                    
                    ushort pixel = outPtr[i];

		            if (pixel >= minValue && pixel < maxValue)
			            outPtr[i] = (ushort) Math.Min(Math.Round(beta * (pixel - minValue)) + minInput, 255);
		            else if (pixel >= maxValue)
			            outPtr[i] = maxInput;
		            else if (pixel < minValue)
			            outPtr[i] = minInput;
	            }
            }

	        tempPre.Dispose();
            tempCur.Dispose();
            doMocoTemp.Dispose();

            return new ushort[]{minValue, maxValue, maxInput, minInput};
        }

        /// <summary>
        /// Copies the inclusive rectangle x1..x2, y1..y2 of 16-bit samples into a packed buffer.
        /// For the 21 by 100 rectangle above, that is 4,200 bytes in 42-byte rows, with source rows
        /// read at vectorIncrement stride starting at column x1. The caller owns the returned array
        /// and must dispose it.
        /// </summary>
        NativeArray PowLocal(IntPtr powPtr, int x1, int x2, int y1, int y2, int vectorIncrement)
        {
            var t = new NativeArray(0);

            int rectSizeInByte = (x2 - x1 + 1) * (y2 - y1 + 1) * 2;
            t.Resize(rectSizeInByte);

            int rectRowSizeInByte = (x2 - x1 + 1) * 2;

            for (int i = y1; i <= y2; i++)
            {
                IntPtr toPtr = t.Start + (i - y1) * rectRowSizeInByte;
                IntPtr fromPtr = powPtr + i * vectorIncrement + x1 * 2;
                NativeMemory.Copy(toPtr, fromPtr, rectRowSizeInByte);
            }

            return t;
        }

        /// <summary>
        /// Runs FilterFrame with preVec as the previous input and _vecData as the current one,
        /// stamped with the current input frame's time.
        /// </summary>
        void DoVecFilter(NativeArray preVec, int prevInputVectorIncrement, int inputVectorIncrement, IntPtr outputPtr, int outputVectorIncrement)
        {
            FilterFrame(preVec.Start, prevInputVectorIncrement, _vecData.Start, inputVectorIncrement, outputPtr, outputVectorIncrement, _inputFrame.FrameTime);
        }

	    /// <summary>
	    /// Resizes both buffers to one 16-bit value per pixel. The algorithm's ConvertFlowFrame
	    /// overload with separate power and vector outputs then fills them at X * 2 bytes per row,
	    /// using the pre-filter table and the current display mode.
	    /// </summary>
	    void SeperateInputFramePowVecData(Frame inputFrame)
	    {
		    IntPtr inputPtr = inputFrame.FramePtr();
		    int inputIncrement = inputFrame.VectorIncrement;
		    
		    var gridSize = inputFrame.GridSize;
		    int frameSizeInBytes = gridSize.Area() * 2;
		    int vectorSizeInByte = gridSize.X * 2;
		    
		    _powData.Resize(frameSizeInBytes);
		    _vecData.Resize(frameSizeInBytes);
		    
            ColorTable ct;
            _imgLutProxy.GetTable(CodeTableEnum.FlowPreFilterCt, out ct, ColorTabFmt._8bit);

            _CTdFlowFilterAlgorithm.ConvertFlowFrame(inputPtr, ct.Address, _powData.Start, _vecData.Start,
                gridSize.X, inputIncrement, vectorSizeInByte, gridSize.Y, this._displayMode);
	    }

	    /// <summary>
	    /// Splits each 16-bit sample into its high byte, which goes to pow, and its low byte, which
	    /// goes to vec; for example, 0x12AB gives pow 0x12 and vec 0xAB. Output rows use the input
	    /// stride, so pow and vec must each hold frameSize.Y * vectorIncrement bytes.
	    /// </summary>
	    unsafe void SeperatePrePowVec(IntPtr frameData, IVector3D frameSize, int vectorIncrement, NativeArray pow, NativeArray vec)
	    {
		    for (int j = 0; j < frameSize.Y; j++)
		    {
			    ushort* inputPtr = (ushort*) (void*) (frameData + j * vectorIncrement);

			    ushort* vecPtr = (ushort*) (void*) (vec.Start + j * vectorIncrement);
			    ushort* powPtr = (ushort*) (void*) (pow.Start + j * vectorIncrement);
			    
			    for (int i = 0; i < frameSize.X; i++)
			    {
				    ushort data = *inputPtr;
				    *powPtr = (ushort) ((data & 0xFF00) >> 8);
				    *vecPtr = (ushort) (data & 0xFF);

				    inputPtr++;
				    powPtr++;
				    vecPtr++;
			    }
		    }
	    }

	    /// <summary>
	    /// Works like SeperatePrePowVec but keeps only the high byte: 0x12AB gives 0x12.
	    /// </summary>
	    unsafe void SeperatePrePow(IntPtr frameData, IVector3D frameSize, int vectorIncrement, NativeArray pow)
	    {
		    for (int j = 0; j < frameSize.Y; j++)
		    {
			    ushort* inputPtr = (ushort*) (void*) (frameData + j * vectorIncrement);
			    ushort* powPtr = (ushort*) (void*) (pow.Start + j * vectorIncrement);
			    for (int i = 0; i < frameSize.X; i++)
			    {
				    ushort data = *inputPtr;
				    *powPtr = (ushort) ((data & 0xFF00) >> 8);

				    inputPtr++;
				    powPtr++;
			    }
		    }
	    }

        /// <summary>
        /// Reads each sample as a 32-bit word and keeps bits 12..19; in C#, &lt;&lt; binds tighter
        /// than &amp;, so the mask is 0xFF000. Example: 0x000AB123 &amp; 0xFF000 = 0xAB000, which
        /// shifted right by 12 gives 0xAB. Output rows are packed at X * 2 bytes, whatever the
        /// input stride is.
        /// </summary>
        unsafe void SeperateRawFramePow(Frame inputFrame, NativeArray powData)
        {
            IntPtr frameData = inputFrame.FramePtr();

            int vectorIncrement = inputFrame.VectorIncrement;
            var frameSize = inputFrame.GridSize;

            int beams = frameSize.X;
            int outputRowBytes = beams * 2;

            int totalSize = beams * frameSize.Y * 2;
            powData.Resize(totalSize);

            for (int height = 0; height < frameSize.Y; height++)
            {
                uint* input = (uint*)(void*)(frameData + height * vectorIncrement);

                ushort* output = (ushort*)(void*)((IntPtr)powData.Start + height * outputRowBytes);

                for (int beam = 0; beam < beams; beam++)
                {
                    uint raw = *input;
                    raw = raw & 0xFF << 12;
                    *output = (ushort)((raw) >> 12);

                    input++;
                    output++;
                }
            }
        }

        /// <summary>
        /// Writes the 8-bit power values back into the frame's own memory in place. With AdjustOnly
        /// and usable parameters, each value is stretched first, in the same way DoPowFilter does
        /// for AdjustAndCache.
        /// </summary>
        unsafe void ReplacePowData(Frame inputFrame, IntPtr powData, ushort[] linearAdjustParameters)
        {
            IntPtr frameData = inputFrame.FramePtr();

            int vectorIncrement = inputFrame.VectorIncrement;
            var frameSize = inputFrame.GridSize;

            int beams = frameSize.X;
            int outputRowBytes = beams * 2;
            int heights = frameSize.Y;

            IntPtr powDataPtr = powData;


            ushort minValue = 0xFFFF;
            ushort maxValue = 0;
            ushort maxInput = 0;
            ushort minInput = 0xFFFF;
            double beta = 0;

            bool canExecute = false;
            // A null array, or one of another length, leaves canExecute false, so pixels are
            // written back unstretched.
            if (linearAdjustParameters?.Length == 4)
            {
	            minValue = linearAdjustParameters[0];
	            maxValue = linearAdjustParameters[1];
	            maxInput = linearAdjustParameters[2];
	            minInput = linearAdjustParameters[3];

	            if (maxValue != minValue)
	            {
		            beta = ((double) maxInput - minInput) / ((double) maxValue - minValue);
		            canExecute = true;
	            }
            }
            
            Logger.ForceWriteLineIf(_vmiDebug, $"LinearAdjust:fa {minValue}, fb {maxValue}, fc {maxInput}, fd {minInput}, beld {beta} canExecute {canExecute}.");

            for (int height = 0; height < heights; height++)
            {
                uint* input = (uint*)(void*)(frameData + height * vectorIncrement);

                ushort* output = (ushort*)(void*)(powDataPtr + height * outputRowBytes);

                for (int beam = 0; beam < beams; beam++)
                {
                    uint raw = *input;

                    ushort pixel = *output;

                    if (canExecute && this._linearAdjust == LinearAdjust.AdjustOnly)
                    {
	                    if (pixel >= minValue && pixel < maxValue)
		                    pixel = (ushort) Math.Min(Math.Round(beta * (pixel - minValue)) + minInput, 255);
	                    else if (pixel >= maxValue)
		                    pixel = maxInput;
	                    else if (pixel < minValue)
		                    pixel = minInput;
                    }
                    // This reverses SeperateRawFramePow: the pixel goes into bits 12..19 and the
                    // rest of the word is kept, with any pixel bits above 8 dropped by the mask.
                    // Example: pixel 0xAB and raw 0x12345678 give 0x123AB678.
                    uint pixel2 = (uint)((pixel << 12) & 0xFF000);

                    raw = raw & (~0xFF000u);
                    raw = raw | pixel2;

                    *input = raw;
                    input++;

                    output++;
                }
            }
        }

        /// <summary>
        /// Logs only when VMIDebug is set, and only when the state differs from the last one
        /// logged.
        /// </summary>
        void LogVmiState(VmiState wmVmiState)
        {
            if (!this._vmiDebug) return;
	        if (_lastVmiState != wmVmiState)
	        {
		        Logger.ForceWriteLine($"VMI State changed from {_lastVmiState} to {wmVmiState}.");
		        _lastVmiState = wmVmiState;
	        }
        }

        /// <summary>
        /// Output is the persistent previous power frame; Time and GridSize let DoVMI decide
        /// whether it still applies.
        /// </summary>
        private class VmiCache
        {
            public NativeArray Output { get; }

            public TimeStamp Time { get; set; }

            public IVector3D GridSize { get; set; }

            public VmiCache()
            {
                Output = new NativeArray(0);
            }

            /// <summary>
            /// Reset keeps the array but sizes it to 0, which makes the next DoVMI reseed it from
            /// the current power.
            /// </summary>
            public void Reset()
            {
                Output.Resize(0);
            }

            public void Dispose()
            {
                Output.Dispose();
            }
        }

        /// <summary>
        /// None only marks the start, before any state has been logged.
        /// </summary>
        private enum VmiState
	    {
		    None,
		    BothCoffAndMoco,
		    OnlyCoff,
		    OnlyMoco,
		    DoNothing
	    }
    }
}
