using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Interfaces;

namespace Alsaren.ProcessUnits.DisplayLib.TissueCorrFilter
{
    public sealed partial class CPersistenceGrayScaleFilterImpl
    {
        /// <summary>
        /// Gray-scale persistence, run as the flow persistence filter runs. In copy mode frames
        /// pass through. Otherwise each new input is blended with the previous output of the same
        /// grid through the persistence table; without a previous output the input is copied
        /// live, and outside live scanning the history is rebuilt from the raw input first
        /// (OnCreateProcessedFrame). Without a persistence table frames are copied. Each output
        /// is cached for the next blend.
        /// </summary>
        protected override unsafe Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            Frame outputFrame = null;

            // In copy mode no persistence is applied, and the frame is only passed through.
            if (_outputCache.CopyFrame)
            {
                _outputCache.OnExecute();
                bool hasInput = GetInputFrame(dmTimeStamp, ref _inputFrame, false);
                var frameBuffer = _modeRecord.ProcessingOutput.GetFrameBuffer();
                bool hasFramed = frameBuffer != null && frameBuffer.TotalFrames() > 0;
                // Because && binds tighter than ||, a frame is copied on new input, or from the
                // held input while the output buffer is still empty.
                if (hasInput || !hasFramed && _inputFrame != null)
                {
                    outputFrame = SetupOutputFrame(_inputFrame.FrameTime, _inputFrame.GridSize, _outputSampleType);
                    outputFrame.CopyFrameData(_inputFrame);
                }
                // The input is dropped so that the next call fetches a fresh one.
                _inputFrame = null;
            }
            else
            {
                lock (_mutex)
                {
                    if (!PreExecute(dmTimeStamp, out _, out _, getInput))
                        return null;

                    if (_geometryChanged)
                    {
                        // After a geometry change the caches are cleared, so no blend mixes frames
                        // of different grids.
                        _outputCache.ResetCaches();
                        ClearInputFrameCache();
                    }
                    // A null table makes the frame a plain copy.
                    _imgLutProxy.GetTable(CodeTableEnum.Unit16GrayTfa, out _tfaTable, ColorTabFmt._8bit);
                }

                outputFrame = SetupOutputFrame(_inputFrame.FrameTime, _inputFrame.GridSize, _outputSampleType);
                if (outputFrame == null)
                    return null;

                float* affine0 = stackalloc float[9];
                // This is a 3x3 row-major identity, used as the starting affine estimate.
                affine0[0] = affine0[4] = affine0[8] = 1;
                TimeStamp time = _inputFrame.FrameTime;
                // Right after a geometry change there is no previous frame; the flag is cleared
                // here so the next frame can blend.
                var previous = _geometryChanged ? null : _outputCache.FindPrevious(time, _inputFrame.GridSize);
                _geometryChanged = false;

                if (_tfaTable == null)
                {
                    outputFrame.CopyFrameData(_inputFrame);
                }
                else if (previous == null && _runMode != RunModeEnum.Live)
                {
                    OnCreateProcessedFrame(time, outputFrame, affine0);
                }
                else if (previous == null)
                {
                    outputFrame.CopyFrameData(_inputFrame);
                }
                else
                {
                    int[] strides = { previous.VectorIncrement, _inputFrame.VectorIncrement, outputFrame.VectorIncrement };
                    CbiMviParams cbiMviParams = GetCbiMviParams(time);
                    CbiAffineParam cbiAffine = GetCbiAffineParam(time);
                    AffineEstimateParams affineEstimateParams = GetAffineEstimateParams(affine0, time);
                    TissueCorrFilterAlgorithm.PIA_GrayScaleTimeFilter(_handle, _inputFrame.GridSize, _tfaTable.Address,
                        previous.FrameData, _inputFrame.FramePtr(), outputFrame.FramePtr(), strides, 2, out double motionFactor,
                        affineEstimateParams, cbiMviParams, cbiAffine, 512);
                    _motionFactor = motionFactor;
                    if (_updateAiTime)
                        GetSpecificFrameMotionFactor(affineEstimateParams, cbiMviParams, cbiAffine, 512);
                }

                // Cross persistence estimates the motion between this input and the one before.
                if (_enableMotionEstimation)
                {
                    // The copy kept below outlives _inputFrame, which is replaced on the next
                    // call.
                    _motionEstimationFactor = MotionEstimation(_previousInputFrame, _inputFrame);
                    _previousInputFrame?.Dispose();
                    _previousInputFrame = _modeRecord.RawInput.GetFrameBuffer().AllocateFrame(time, _inputFrame.GridSize, _inputFrame.SampleSize, _inputFrame.SampleType);
                    _previousInputFrame.CopyFrameData(_inputFrame);
                }
            }

            if (outputFrame != null)
            {
                // Caching every output is what lets FindPrevious return it for the next blend.
                _outputCache.Add(outputFrame, true);
                FinishFrameProcessing(outputFrame);
            }
            return outputFrame;
        }
    }
}
