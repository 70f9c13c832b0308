/*
 * Turns consecutive pairs of input frames into strain frames through a native elasto library, and
 * can blend each result with earlier cached outputs. Enable creates the library wrapper and marks
 * the unit ready. Execute pre-processes the input, sizes an output frame, sets up library
 * parameters when configuration or geometry changed, and hands the previous and current frames to
 * the library. When a frame interleave is configured, successful outputs are summed byte-wise with
 * matching cached frames, and the newest result replaces one cache slot. BeginBatchParam and
 * EndBatchParam count open batches, which hold back live gain changes, and Disable releases the
 * library and caches.
 */
namespace Alsaren.ProcessUnits.DisplayLib.ElastoActivitor
{
    using Alsaren.DataManager;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Base;
    using System;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Process;
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.GraphTransform;
    using Alsaren.DataManager.Memory;
    using Alsaren.DataManager.Utilities;

    public sealed class ElastoActivitorImpl : Filter
    {
        private ElastoProcessingAlgorithm _elastoAlgorithm;
        /// <summary>
        /// Depth of open parameter batches; CopyParams applies a pending live gain change only
        /// while this is zero.
        /// </summary>
        private int _numTransactions;

        /// <summary>
        /// Beam interpolation factor; ChangeGridSize uses it to expand the beam count, and
        /// ProcessFrame and SetupEILibRad use it to recover the input beam count.
        /// </summary>
        private readonly int _vectorInterpolationRate;
        /// <summary>
        /// Rate seen by the last ChangeGridSize call; a difference from the current rate forces one
        /// grid-size change pass.
        /// </summary>
        private int _vectorInterpolationRateOld;
        /// <summary>
        /// Parameters last passed to the native library; SetupEILibRad uses its fields as fallbacks
        /// and reinitializes only when a freshly built set differs.
        /// </summary>
        private ElastoLibParams _algoArg;
        private ProcessUnitParam<int> _liveGainRange;
        private readonly int _frameInterleave;
        /// <summary>
        /// Slot 0 is scratch for the newest output; the remaining slots hold earlier outputs to
        /// blend with.
        /// </summary>
        private OutputCache[] _cachedOutput;

        public ElastoActivitorImpl(ImagePP imagePp)
            : base(imagePp)
        {
            InitializeCommands();
            ProcessUnitName = ProcessUnitNames.ElastoActivitor;
            _outputSampleType = SampleTypeEnum.KomputerfestPostAdaptiveWeighted;

            _vectorInterpolationRate = 1;
            _vectorInterpolationRateOld = 1;
            _liveGainRange.New = 80;
            // With an interleave of 0 the cache has a single slot, and Execute skips blending.
            _frameInterleave = ImagePPRes.GetValue("Elasto_Processing", "FrameInterleaveEI", 0);
            _cachedOutput = new OutputCache[_frameInterleave + 1];
            for (var i = 0; i < _cachedOutput.Length; i++)
            {
                _cachedOutput[i] = new OutputCache();
            }
        }

        public override ProcessMgr.TransactionResult BeginBatchParam()
        {
            if (!_initialized)
                return ProcessMgr.TransactionResult.InternalError;

            // Nested batches are counted rather than flagged, so only the outermost EndBatchParam
            // brings the count back to zero.
            ++_numTransactions;
            return ProcessMgr.TransactionResult.OK;
        }

        protected override bool ChangeGridSize(ref IVector3D gridSize, double time)
        {
            // Rate 1 and unchanged: the grid is left as it is and false is returned.
            if ((_vectorInterpolationRate == 1) && (_vectorInterpolationRate == _vectorInterpolationRateOld))
                return false;

            if ((_vectorInterpolationRate == 1) && (_vectorInterpolationRate != _vectorInterpolationRateOld))
            {
                // do nothing : 실제 설정값(ImagePP 에서 읽힌 값)으로 필터링하기 위해 강제로 값을 바꿔주고 Basic Image Processing Loop 를 한번 실행 한다
            }
            else
            {
                // Inserts rate-1 beams between each pair of input beams, e.g. 64 beams at rate 2
                // become (64-1)*2+1 = 127.
                gridSize.Beams = (gridSize.Beams - 1) * _vectorInterpolationRate + 1;
            }
            // Remembering the rate makes the rate-1 reset branch run only once after a change.
            _vectorInterpolationRateOld = _vectorInterpolationRate;
            return true;
        }

        protected override bool CopyParams()
        {
            // Live gain changes are deferred while any batch is open so they are not applied
            // partway through one.
            if (_numTransactions == 0)
            {
                if (_liveGainRange.Changed())
                {
                    _liveGainRange.DoTransaction();
                    // True tells the caller that a parameter was committed.
                    return true;
                }
            }
            return false;
        }

        public override void Disable()
        {
            base.Disable();
            _initialized = false;

            // Resetting to defaults means the next SetupEILibRad sees a difference and
            // reinitializes the library.
            _algoArg = new ElastoLibParams();
            foreach (var cachedOutput in _cachedOutput)
            {
                cachedOutput.Dispose();
            }

            // Cleared so that a batch left open across Disable cannot keep blocking CopyParams.
            _numTransactions = 0;

            if (_elastoAlgorithm != null)
            {
                _elastoAlgorithm.Dispose();
                _elastoAlgorithm = null;
            }
        }

        protected override void Dispose(bool disposeMe)
        {
            // Disposing does the same teardown as Disable, whatever disposeMe is.
            Disable();
        }

        public override bool Enable()
        {
            if (!FrameProcessing())
                return false;

            var bIterativePhaseZero = _record.GetParameter<bool>(RecordParams.BasebandRetainPhaseZero);
            // An empty type is passed unless the record flag selects the iterative phase-zero
            // variant.
            var coerciveAlgType = string.Empty;
            if (bIterativePhaseZero)
            {
                coerciveAlgType = "BasebandIterativePhaseZero";
            }

            _elastoAlgorithm = new ElastoProcessingAlgorithm(ImagePPRes, coerciveAlgType);
            base.Enable();
            // Forced back to false until the output sample type is registered, so
            // Begin/EndBatchParam report InternalError meanwhile.
            _initialized = false;
            var b = _outputProcessCache.SetParameter
                                            (RecordParams.AcousticoStrainFrameSampleType, _outputSampleType);
            // A failed registration aborts enabling with an exception rather than a false return.
            if (!b)
                throw new InvalidOperationException("EI.Enable 1");
            _initialized = true;
            return true;
        }



        public override ProcessMgr.TransactionResult EndBatchParam()
        {
            if (!_initialized)
                return ProcessMgr.TransactionResult.InternalError;

            var retVal = ProcessMgr.TransactionResult.OK;

            --_numTransactions;

            // Unbalanced EndBatchParam calls are clamped so the count never goes negative.
            if (_numTransactions < 0)
            {
                _numTransactions = 0;
            }
            return retVal;
        }

        protected override unsafe Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            bool bNewConfig, bNewGeom;
            var preProcessed = PreExecute(dmTimeStamp, out bNewConfig, out bNewGeom, getInput);
            if (!preProcessed)
                return null;

            var outputTime = _inputFrame.FrameTime;
            var gridSize = _inputFrame.GridSize;

            // The return value is ignored; gridSize is updated in place when the interpolation
            // rate calls for it.
            ChangeGridSize(ref gridSize, outputTime);

            var numberOfSamplesPerLine = _modeRecord.GetParameter<int>(RecordParams.SamplesPerLine, _inputFrame.FrameTime, ParamCategoryEnum.Measurement);
            // The sample count comes from the measurement record at the input frame time, not from
            // the input grid.
            gridSize.Samples = numberOfSamplesPerLine;
            var outputFrame = SetupOutputFrame(outputTime, gridSize, _outputSampleType);
            if (outputFrame == null)
                return null;

            Frame prevInputFrame = null;
            // On any config or geometry change no previous frame is looked up, so ProcessFrame
            // sets up the library but yields no strain for this frame, and cached outputs are
            // cleared so stale frames are not blended.
            var requiresNewStartup = bNewConfig | _geometryChanged | bNewGeom;
            float strengthIndex;
            if (!requiresNewStartup)
            {
                // Sample type is ignored so the neighbour is found even if its type differs.
                prevInputFrame = _inputFrame.FindNeighbour(SearchTypeEnum.Previous, ignoreSampleType: true);
            }
            else
            {
                foreach (var outputCache in _cachedOutput)
                {
                    outputCache.Reset();
                }
            }
            var ret = ProcessFrame(requiresNewStartup, prevInputFrame, _inputFrame, outputFrame, out strengthIndex);
            if ((_cachedOutput.Length > 1) && ret)
            {
                const int HighestVal = 127;// (2 ^ 8 - 1) / 2, output is unsigned int

                // The fresh result is copied into scratch slot 0 before summing modifies
                // outputFrame, so the cache keeps the unblended output.
                _cachedOutput[0].CopyFrom(outputFrame, strengthIndex);

                // lastIndex picks the slot to overwrite: the last non-matching slot scanned, or a
                // matching slot older than the current pick.
                var lastIndex = 1;
                var firstIndex = 1;
                while (firstIndex < _cachedOutput.Length)
                {
                    // Only earlier frames with the same grid are blended in.
                    if (!_cachedOutput[firstIndex].IsMatch(outputFrame))
                    {
                        lastIndex = firstIndex;
                    }
                    else
                    {
                        if (_cachedOutput[firstIndex].Time < _cachedOutput[lastIndex].Time)
                        {
                            lastIndex = firstIndex;
                        }
                        
                        // Strength is summed alongside the pixels, e.g. 0.2 now plus 0.3 cached
                        // gives 0.5.
                        strengthIndex += _cachedOutput[firstIndex].Strength;

                        var pCached = (byte*)_cachedOutput[firstIndex].Buffer.ToPointer();
                        var pCurData = (byte*)outputFrame.FrameAddress().ToPointer();

                        // Byte-wise saturating add over the whole allocation: 100 + 50 gives 150,
                        // which is clipped to 127.
                        for (var j = 0; j < outputFrame.AllocatedSize(); j++)
                        {
                            *pCurData = (byte)Math.Min(HighestVal, *pCurData + *pCached);

                            pCached++;
                            pCurData++;
                        }
                    }
                    firstIndex++;
                }

                // Swapping puts the new output into the chosen slot and recycles that slot's
                // buffer as the next scratch slot 0, so no buffer is allocated per frame.
                var swap = _cachedOutput[lastIndex];
                _cachedOutput[lastIndex] = _cachedOutput[0];
                _cachedOutput[0] = swap;
            }
            if (!ret)
            {
                // A failed frame is disposed and not returned; the cache was not touched in that
                // case.
                outputFrame.Dispose();
            }
            else
            {
                // The summed strength is published as the record's angle-between-frames
                // measurement.
                _modeRecord.SetParameter(ParamCategoryEnum.Measurement, RecordParams.BasebandAngleBetweenFrames, strengthIndex);

                FinishFrameProcessing(outputFrame, true);
            }

            // The geometry flag is cleared after every call, whether processing succeeded or not.
            _geometryChanged = false;

            if (!ret)
                return null;
            else
                return outputFrame;
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            // No parameters are readable through this unit.
            return ProcessMgr.ParamResult.NotSupported;
        }


        private void InitializeCommands()
        {
            // Registers the parameters this unit accepts; SetDmrParamImpl acts only on
            // CompoundLiveGainRange.
            CommandEntries.AddRange(new[]
            {
                DataMgrHelper.Make<int>(
                                       RecordParams.CompoundLiveGainRange),

                DataMgrHelper.Make<double>(
                                       RecordParams.BasebandImporterImageRatio),
                DataMgrHelper.Make<double>(
                                       RecordParams.BasebandImporterVariableFrameRatioLive)
            });
        }



        private bool ProcessFrame(bool initProcessing, Frame prevInputFrame, Frame inputFrame, Frame outputFrame, out float strengthIndex)
        {
            // -1 marks the absence of a previous frame, which the pair check below rejects anyway.
            var inputVectorIncrement = prevInputFrame == null ? -1 : prevInputFrame.VectorIncrement;
            var inputVectorIncrement2 = inputFrame.VectorIncrement;

            var framePtr = outputFrame.FramePtr();

            var gridSize = outputFrame.GridSize;

            // Inverts ChangeGridSize: 127 output beams at rate 2 give (127-1)/2+1 = 64 input
            // beams.
            var beams = (gridSize.Beams - 1) / _vectorInterpolationRate + 1;

            var time = inputFrame.FrameTime;
            if (initProcessing)
            {
                // Setup runs before the pair check, so a restart prepares the library even though
                // this frame yields nothing.
                SetupEILibRad(time, inputVectorIncrement2, beams);
            }

            // A pair is only usable when both frames share grid and line stride, the previous
            // one is strictly earlier and the library is initialized; otherwise no strain is
            // produced and strength is NaN.
            if (prevInputFrame == null || prevInputFrame.GridSize != inputFrame.GridSize || inputVectorIncrement != inputVectorIncrement2
                || prevInputFrame.FrameTime >= inputFrame.FrameTime || !_elastoAlgorithm.Initialized)
            {
                strengthIndex = float.NaN;
                return false;
            }

            // calculate frame pointers
            var vectorPre = prevInputFrame.FramePtr();
            var vectorPost = inputFrame.FramePtr();

            // The beam range 0 to beams covers the whole input frame; the library writes strain
            // into the output frame buffer.
            _elastoAlgorithm.ProcessFrame(vectorPre, vectorPost, 0, beams, framePtr, out strengthIndex);
            VerifyHeap(outputFrame, "VerifyHeap 1");
            return true;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
        {
            if (name == RecordParams.CompoundLiveGainRange)
            {
                // Stored as pending; CopyParams commits it once no batch is open.
                _liveGainRange.New = (int)param;
                return ProcessMgr.ParamResult.OK;
            }
            else
                return ProcessMgr.ParamResult.NotSupported;

        }

        private void SetupEILibRad(TimeStamp time, int inputVectorIncrement, int beams)
        {
            var arg = new ElastoLibParams
            {
                LinesPerFrame = beams,
                VFlow_InputLineBufferLength = inputVectorIncrement
            };
            // Line interpolation is requested from the library only when this unit does no beam
            // interpolation itself.
            if (_vectorInterpolationRate == 1)
                arg.VFlow_doLineInterpolation = true;

            // Each GetDirectValue falls back to the last applied value, so a missing entry keeps
            // the previous setting.
            arg.SpcTr_isLinearGeom = _modeRecord.GetDirectValue(RecordParams.BasebandIsLinear, _algoArg.SpcTr_isLinearGeom);
            arg.ScanMaxWidth = _inputProcessCache.GetDirectValue(RecordParams.AcousticoStrainFrameWidth, time, _algoArg.ScanMaxWidth);
            arg.ScanMinDepth = _inputProcessCache.GetDirectValue(RecordParams.AcousticoStrainFrameStartDepth, time, _algoArg.ScanMinDepth);
            arg.ScanMaxDepth = _inputProcessCache.GetDirectValue(RecordParams.AcousticoStrainFrameDepth, time, _algoArg.ScanMaxDepth);
            arg.SamplesPerLine = _modeRecord.GetDirectValue(RecordParams.SamplesPerLine, time, _algoArg.SamplesPerLine);
            arg.MaxStrainValueOfDepth = _modeRecord.GetDirectValue(RecordParams.StrainFrameThreshFilter, time, _algoArg.MaxStrainValueOfDepth);
            arg.Dop_VeloctiyInTissue = _modeRecord.GetParameter<double>(RecordParams.BasebandMovingVelocity, time);
            arg.CenterFrequency = _modeRecord.GetParameter<double>(RecordParams.ImagingFrequency, time);
            arg.EIDepthChanged = _modeRecord.GetParameter<double>(RecordParams.StrainImageWidth, time);
            arg.Dop_spatialSmoothLevel = _modeRecord.GetParameter<int>(RecordParams.SamplesPerLine, time);
            arg.EINumOfWindowSteps = _modeRecord.GetParameter<int>(RecordParams.StrainImageRepetitionRate, time);
            arg.EIOverLapRatio = _modeRecord.GetParameter<double>(RecordParams.StrainScanDepth, time);
            arg.DmdFltRate = _modeRecord.GetParameter<double>(RecordParams.CompoundRfFrameIndicatorScale, time);

            // Struct Equals compares field by field, so the library is reinitialized only when
            // some value actually changed.
            if (!_algoArg.Equals(arg))
            {
                _algoArg = arg;
                _elastoAlgorithm.Initialize(ref _algoArg);
            }
        }

        /// <summary>
        /// Holds a copy of one output frame with its time, grid and strength for later blending.
        /// </summary>
        private class OutputCache : IDisposable
        {
            private IVector3D _gridSize;
            /// <summary>
            /// Starts empty and only grows in CopyFrom.
            /// </summary>
            private readonly NativeArray _buffer = new NativeArray(0);

            public IntPtr Buffer
            {
                get => _buffer.Start;
            }

            public TimeStamp Time { get; private set; }

            public float Strength { get; private set; }

            public OutputCache()
            {
                Reset();
            }

            public void Dispose()
            {
                _buffer.Dispose();
                // Reset after freeing so the slot carries no stale time, grid or strength.
                Reset();
            }

            public void Reset()
            {
                Time = TimeStamp.ErrorTime;
                Strength = float.NaN;
                // A zero grid makes IsMatch fail for any frame with a non-zero grid.
                _gridSize = IVector3D.Zero;
            }

            public void CopyFrom(Frame output, float strength)
            {
                // The buffer only grows, so a smaller frame reuses the larger allocation.
                if (_buffer.Length < output.AllocatedSize())
                {
                    _buffer.Resize(output.AllocatedSize());
                }

                NativeMemory.Copy(_buffer.Start, output.FrameAddress(), output.AllocatedSize());
                Time = output.FrameTime;
                _gridSize = output.GridSize;
                Strength = strength;
            }

            public bool IsMatch(Frame frame)
            {
                // Requiring a strictly earlier time and an identical grid keeps a frame from
                // blending with itself or with a differently sized one.
                return Time < frame.FrameTime && _gridSize == frame.GridSize;
            }
        }
    }
}
