/*
 * Runs shear wave elastography as a frame filter. Each incoming IQ frame is combined with its
 * preceding sibling frames into one packed buffer, laid out according to the current push
 * strategy. That buffer goes to a native algorithm instance chosen by the frame's Focus value,
 * which acts as the ROI index. On a geometry or parameter change, the ROI layout is reread from
 * the mode record, algorithm instances are added as needed and each one is initialized. Frames for
 * earlier ROIs are processed without output, possibly on a worker pool; only the frame for the
 * last ROI produces an output frame, after pending work completes. A PSWE flag is exposed through
 * the parameter interface and gates a frame-updated notification.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using ProcessMgr;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.API;
using Alsaren.Infrastructure.Collections;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Memory;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.UtilityService;

namespace Alsaren.ProcessUnits.DisplayLib.SWEI
{
    /// <summary>
    /// 剪切波弹性成像
    /// </summary>
    public sealed class SWEIActivitor : Filter
    {
        /// <summary>
        /// One native algorithm instance per ROI, indexed by the frame's Focus. Index 0 is created
        /// in the constructor and is passed as master to every later instance. The list only grows
        /// until Dispose clears it.
        /// </summary>
        private readonly List<SWEAlgorithm> _algorithms = new List<SWEAlgorithm>();
        /// <summary>
        /// Null unless the configured thread count exceeds 1. Every use is null-conditional or
        /// null-checked, so a null pool means all ROIs are processed synchronously.
        /// </summary>
        private readonly AsyncTaskManager _asyncTaskManager;
        /// <summary>
        /// Set only through SetDmrParamImpl; when true in live mode, frame events raise
        /// SWEFrameUpdated.
        /// </summary>
        private bool _isPSWE = false;

        /// <summary>
        /// Per-ROI grid sizes from SWEIROIRect. The list stays empty when a single ROI is
        /// configured, and Execute then counts one ROI.
        /// </summary>
        private readonly List<IVector3D> _sweiTransGridSize = new List<IVector3D>();
        /// <summary>
        /// Overlap rate captured at the last multi-ROI parameter refresh; it is used when sizing
        /// the stitched output.
        /// </summary>
        private int _overlapRate = 1;
        /// <summary>
        /// Displayed beams per ROI, parallel to _sweiTransGridSize.
        /// </summary>
        private readonly List<int> _subDispBeams = new List<int>();
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="imageRes">图像资源</param>
        public SWEIActivitor(ImagePP imageRes)
            : base(imageRes)
        {
            // Initialize the command entries
            InitializeCommands();

            // Store the unit name and type for this instance
            ProcessUnitName = ProcessUnitNames.SWEIActivitor;
            // Output frames are tagged with this sample type, and Enable publishes it to the
            // output process cache.
            _outputSampleType = SampleTypeEnum.SWEIKalmanTV;

            // Create one shear wave elastography (SWE) algorithm instance
            _algorithms.Add(new SWEAlgorithm(imageRes.Handle, null));

            // Create concurrent task pool when needed
            int num = ResourceManager.GetValue<int>("Product-GeneralSpecification", "SWEAlgoThreads", 1) - 1;
            // The configured count minus one becomes the worker count: the default 1 yields no
            // pool, and 3 yields a pool of 2.
            if (num > 0)
            {
                _asyncTaskManager = new AsyncTaskManager("SWEAlgoThreads", num);
            }
        }

        /// <summary>
        /// Get the parameters values
        /// </summary>
        /// <param name="dmObj"></param>
        /// <param name="name"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected override ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param)
        {
            // Only SWE_PSWE_ENABLE is answered; any other name yields NotFound with param left
            // null.
            ParamResult result = ParamResult.Succeed;
            param = null;
            switch (name)
            {
                case RecordParams.SWE_PSWE_ENABLE:
                    param = _isPSWE;
                    break;
                default:
                    result = ParamResult.NotFound;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Sets the param.
        /// </summary>
        /// <param name="dmObj">The dm obj.</param>
        /// <param name="name">The name.</param>
        /// <param name="param">The param.</param>
        /// <returns>Param result.</returns>
        protected override ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
        {
            ParamResult result = ParamResult.Succeed;
            switch (name)
            {
                case RecordParams.SWE_PSWE_ENABLE:
                    // Convert.ToBoolean accepts booleans, numbers (nonzero is true) and strings
                    // such as "True". A null param sets false, and an unconvertible string throws.
                    _isPSWE = Convert.ToBoolean(param);
                    break;
                default:
                    result = ParamResult.NotFound;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Packs the four frames of a single-push acquisition into one buffer of four times the
        /// beam count, in oldest-to-newest order. The current frame must be IQCombined, and its
        /// three previous siblings must be, going back, IQOdd, IQEven and IQOdd. If any of them is
        /// missing or has another data id, null is returned and the caller produces nothing for
        /// this frame. Each frame is copied whole, by its allocated size, back to back.
        /// </summary>
        private Frame PackSingePushFrames()
        {
            IVector3D gridSize = _inputFrame.GridSize;
            Frame inputFrame = null;
            if (_inputFrame.DataId == DataIDs.IQCombined)
            {
                Frame posBeamOddFrame = _inputFrame;

                Frame negBeamOddFrame = posBeamOddFrame.FindNeighbour(SearchTypeEnum.PreviousSibling, true);
                if (negBeamOddFrame != null
                    && negBeamOddFrame.DataId == DataIDs.IQOdd)
                {
                    Frame posbeamEvenFrame = negBeamOddFrame.FindNeighbour(SearchTypeEnum.PreviousSibling, true);
                    if (posbeamEvenFrame != null
                        && posbeamEvenFrame.DataId == DataIDs.IQEven)
                    {
                        Frame negbeamEvenFrame = posbeamEvenFrame.FindNeighbour(SearchTypeEnum.PreviousSibling, true);
                        if (negbeamEvenFrame != null
                            && negbeamEvenFrame.DataId == DataIDs.IQOdd)
                        {
                            // allocate new multi-component BB frame
                            inputFrame = _inputFrame.FrameBuffer.AllocateFrame(_inputFrame.FrameTime, new IVector3D(gridSize.Samples, gridSize.Beams * 4), _inputFrame.SampleSize, _inputFrame.SampleType);

                            // Copy the frame data to the output frame
                            IntPtr dest = inputFrame.FrameAddress();
                            // dest and the frame address start out equal, so the first block lands
                            // at offset 0 and each later copy follows the previous block's
                            // allocated size.
                            int size = negbeamEvenFrame.AllocatedSize();
                            NativeMemory.Copy(inputFrame.FrameAddress(), negbeamEvenFrame.FrameAddress(), size);
                            dest += size;

                            size = posbeamEvenFrame.AllocatedSize();
                            NativeMemory.Copy(dest, posbeamEvenFrame.FrameAddress(), size);
                            dest += size;

                            size = negBeamOddFrame.AllocatedSize();
                            NativeMemory.Copy(dest, negBeamOddFrame.FrameAddress(), size);
                            dest += size;

                            size = posBeamOddFrame.AllocatedSize();
                            NativeMemory.Copy(dest, posBeamOddFrame.FrameAddress(), size);
                        }
                    }
                }
            }
            return inputFrame;
        }
        /// <summary>
        /// Packs a comb-push pair: the current IQEven frame and its previous IQOdd sibling go into
        /// a buffer of twice the beam count, odd data first. Any other arrangement returns null.
        /// </summary>
        private Frame PackCombPushFrames()
        {
            IVector3D gridSize = _inputFrame.GridSize;
            Frame inputFrame = null;
            if (_inputFrame.DataId == DataIDs.IQEven)
            {
                Frame oddFrame = _inputFrame.FindNeighbour(SearchTypeEnum.PreviousSibling, true);
                if (oddFrame != null && oddFrame.DataId == DataIDs.IQOdd)
                {
                    // allocate new multi-component BB frame
                    inputFrame = _inputFrame.FrameBuffer.AllocateFrame(_inputFrame.FrameTime, new IVector3D(gridSize.Samples, gridSize.Beams * 2), _inputFrame.SampleSize, _inputFrame.SampleType);

                    // Copy the frame data to the output frame
                    IntPtr dest = inputFrame.FrameAddress();
                    int size = oddFrame.AllocatedSize();
                    NativeMemory.Copy(inputFrame.FrameAddress(), oddFrame.FrameAddress(), size);
                    dest += size;

                    size = _inputFrame.AllocatedSize();
                    NativeMemory.Copy(dest, _inputFrame.FrameAddress(), size);
                }
            }
            return inputFrame;
        }
        /// <summary>
        /// The SWED and SWEI strategies share the plane-wave single-push packing.
        /// </summary>
        private Frame PackLinePushFrames()
        {
            return PackSinglePushPlaneWaveFrames();
        }
        /// <summary>
        /// Uses the same pairing as PackCombPushFrames, but each block is reordered by
        /// ReArrangeFrameData. The odd frame gets packet size 1, which leaves its layout unchanged,
        /// and the even frame gets TrackingPacketSize (default 1).
        /// </summary>
        private Frame PackCombLinePushFrames()
        {
            IVector3D gridSize = _inputFrame.GridSize;
            Frame inputFrame = null;
            if (_inputFrame.DataId == DataIDs.IQEven)
            {
                Frame oddFrame = _inputFrame.FindNeighbour(SearchTypeEnum.PreviousSibling, true);
                if (oddFrame != null && oddFrame.DataId == DataIDs.IQOdd)
                {
                    // allocate new multi-component BB frame
                    inputFrame = _inputFrame.FrameBuffer.AllocateFrame(_inputFrame.FrameTime, new IVector3D(gridSize.Samples, gridSize.Beams * 2), _inputFrame.SampleSize, _inputFrame.SampleType);

                    // Copy the frame data to the output frame
                    IntPtr dest = inputFrame.FrameAddress();
                    int size = oddFrame.AllocatedSize();
                    ReArrangeFrameData(oddFrame, dest, 1, gridSize);
                    // The write position advances by the odd frame's allocated size, so the even
                    // block starts right after it.
                    dest += size;
                    int packetSize = _modeRecord.GetDirectValue<int>(RecordParams.TrackingPacketSize, _dataMgrTimeStamp, 1);
                    ReArrangeFrameData(_inputFrame, dest, packetSize, gridSize);
                }
            }
            return inputFrame;
        }
        /// <summary>
        /// Uses the same four-frame sibling walk and 4x-beam buffer as PackSingePushFrames. Here
        /// the two negative-beam frames are copied with packet size 1, and the two positive-beam
        /// frames are reordered by TrackingPacketSize.
        /// </summary>
        private Frame PackSinglePushPlaneWaveFrames()
        {
            IVector3D gridSize = _inputFrame.GridSize;
            Frame inputFrame = null;
            if (_inputFrame.DataId == DataIDs.IQCombined)
            {
                Frame posBeamOddFrame = _inputFrame;

                Frame negBeamOddFrame = posBeamOddFrame.FindNeighbour(SearchTypeEnum.PreviousSibling, true);
                if (negBeamOddFrame != null
                    && negBeamOddFrame.DataId == DataIDs.IQOdd)
                {
                    Frame posbeamEvenFrame = negBeamOddFrame.FindNeighbour(SearchTypeEnum.PreviousSibling, true);
                    if (posbeamEvenFrame != null
                        && posbeamEvenFrame.DataId == DataIDs.IQEven)
                    {
                        Frame negbeamEvenFrame = posbeamEvenFrame.FindNeighbour(SearchTypeEnum.PreviousSibling, true);
                        if (negbeamEvenFrame != null
                            && negbeamEvenFrame.DataId == DataIDs.IQOdd)
                        {
                            int packetSize = _modeRecord.GetDirectValue<int>(RecordParams.TrackingPacketSize, _dataMgrTimeStamp, 1);
                            // allocate new multi-component BB frame
                            inputFrame = _inputFrame.FrameBuffer.AllocateFrame(_inputFrame.FrameTime, new IVector3D(gridSize.Samples, gridSize.Beams * 4), _inputFrame.SampleSize, _inputFrame.SampleType);
                            // Copy the frame data to the output frame
                            IntPtr dest = inputFrame.FrameAddress();
                            int negBeamEvenFrameSize = negbeamEvenFrame.AllocatedSize();
                            ReArrangeFrameData(negbeamEvenFrame, dest, 1, gridSize);
                            dest += negBeamEvenFrameSize;

                            int posbeamEvenFrameSize = posbeamEvenFrame.AllocatedSize();
                            ReArrangeFrameData(posbeamEvenFrame, dest, packetSize, gridSize);
                            dest += posbeamEvenFrameSize;

                            int negBeamOddFrameSize = negBeamOddFrame.AllocatedSize();
                            ReArrangeFrameData(negBeamOddFrame, dest, 1, gridSize);
                            dest += negBeamOddFrameSize;

                            int posBeamOddFrameSize = posBeamOddFrame.AllocatedSize();
                            ReArrangeFrameData(posBeamOddFrame, dest, packetSize, gridSize);
                        }
                    }
                }
            }
            return inputFrame;
        }

        /// <summary>
        /// Copies srcFrame into dstPtr, regrouping it from packet-major order (all beams of packet
        /// 0, then packet 1, and so on) to beam-major order (all packets of beam 0, then beam 1).
        /// The source is read sequentially in blocks of one beam's samples, and block (packet j,
        /// beam i) lands at block index i * packetSize + j. Example: 3 beams, packetSize 2, 4
        /// samples; the block for packet 1, beam 2 goes to index 5, byte offset (2*2*4 + 1*4) * 8 =
        /// 160. With packetSize 1 this is a plain copy of noBeams blocks.
        /// </summary>
        private void ReArrangeFrameData(Frame srcFrame, IntPtr dstPtr, int packetSize, IVector3D gridSize)
        {
            int noBeams = gridSize.Beams;
            int noSamples = gridSize.Samples;
            // Each sample is handled as 8 bytes here, so copyByte covers one beam of one packet.
            int beamPtrLen = 8;
            IntPtr srcPtr = srcFrame.FrameAddress();
            var copyByte = noSamples * beamPtrLen;

            for (int j = 0; j < packetSize; j++)
            {
                for (int i = 0; i < noBeams; i++)
                {
                    IntPtr dest = dstPtr + (i * packetSize * noSamples + j * noSamples) * beamPtrLen;
                    NativeMemory.Copy(dest, srcPtr, copyByte);
                    srcPtr = srcPtr + copyByte;
                }
            }
        }

        /// <summary>
        /// The Execute method
        /// </summary>
        /// <param name="dmTime">Data manager time</param>
        /// <param name="getInput">get input information</param>
        /// <returns>A frame</returns>
        protected override Frame Execute(TimeStamp dmTime, bool getInput)
        {
            bool paramChanged, geoChanged;
            // PreExecute runs only when no input frame is held or the held frame has Focus 0, the
            // first ROI. Frames for later ROIs reuse the current state and report no change, so
            // reconfiguration can only start at the first ROI of a sequence.
            if (_inputFrame == null || _inputFrame.Focus == 0)
            {
                bool result = PreExecute(dmTime, out paramChanged, out geoChanged, getInput);
                if (!result)
                    return null;
            }
            else
            {
                paramChanged = false;
                geoChanged = false;
            }
            Frame inputFrame = null;
            // The strategy comes from the mode record's PushSetting. Any strategy not listed below
            // leaves inputFrame null and ends this call.
            PushSetting pushSetting = _modeRecord.GetParameter<PushSetting>(RecordParams.PushSetting, PushSetting.Invalid);
            switch (pushSetting.Strategy)
            {
                case PushStrategy.PWED:
                    inputFrame = PackSingePushFrames();
                    break;
                case PushStrategy.PWCD:
                    inputFrame = PackCombPushFrames();
                    break;
                case PushStrategy.SWED:
                    inputFrame = PackLinePushFrames();
                    break;
                case PushStrategy.SWCD:
                    inputFrame = PackCombLinePushFrames();
                    break;
                case PushStrategy.SWEI:
                    inputFrame = PackLinePushFrames();
                    break;
            }
            // A null packed frame means the required sibling frames are not all present yet, so
            // nothing is processed.
            if (inputFrame == null)
                return null;

            bool outputParamChanged = geoChanged || _geometryChanged || paramChanged;
            // ROI count in effect; it stays 1 while no multi-ROI layout is stored.
            int sweiTransGridSize = Math.Max(1, _sweiTransGridSize.Count);
            // Reconfiguration also covers a geometry change flagged earlier in _geometryChanged.
            if (outputParamChanged)
            {
                // Pending ROI work must finish before the shared lists and algorithm states are
                // rebuilt below.
                _asyncTaskManager?.CompletedAllTask(1); // Wait for asynchronous task completion
                _sweiTransGridSize.Clear();
                _subDispBeams.Clear();
                var roiWidths = new double[] { };
                var roiStarts = new double[] { };
                var roiEnds = new double[] { };
                TimeStamp frameDataId = _inputFrame.FrameTime;
                int roiNum = _modeRecord.GetParameter<int>(RecordParams.SWEIROINum, 1, frameDataId);
                // Only multi-ROI layouts fill the per-ROI lists; a single ROI leaves them empty
                // and uses the whole-frame parameters.
                if (roiNum > 1)
                {
                    var roiRect = _modeRecord.GetParameter<IVector3D[]>(RecordParams.SWEIROIRect, Array.Empty<IVector3D>(), frameDataId);
                    var dispBeams = _modeRecord.GetParameter<int[]>(RecordParams.SWEISubDispBeams, Array.Empty<int>(), frameDataId);

                    roiWidths = _modeRecord.GetParameter<double[]>(RecordParams.SWEIROIWidths, Array.Empty<double>(), frameDataId);
                    roiStarts = _modeRecord.GetParameter<double[]>(RecordParams.SWEIROIStarts, Array.Empty<double>(), frameDataId);
                    roiEnds = _modeRecord.GetParameter<double[]>(RecordParams.SWEIROIEnds, Array.Empty<double>(), frameDataId);


                    // The rect, display-beam, width and start arrays must each hold exactly roiNum
                    // entries. Otherwise the frame is dropped, with the per-ROI lists already
                    // cleared.
                    if (roiNum != roiRect.Length || roiNum != dispBeams.Length || roiNum != roiWidths.Length || roiNum != roiStarts.Length)
                        return null;

                    _overlapRate = _modeRecord.GetParameter<int>(RecordParams.SWEIOverlapRate, 0, frameDataId);
                    _sweiTransGridSize.AddRange(roiRect);
                    _subDispBeams.AddRange(dispBeams);
                }
                // From here on, the ROI count follows roiNum even when it is 1.
                sweiTransGridSize = roiNum;
                // Instances are only added, never removed. Growing from 1 to 3 ROIs adds two
                // instances, each linked to _algorithms[0] as master. With a single ROI the stored
                // list is empty, so none is added.
                if (_algorithms.Count != _sweiTransGridSize.Count)
                {
                    for (int j = _algorithms.Count; j < _sweiTransGridSize.Count; j++)
                    {
                        _algorithms.Add(new SWEAlgorithm(ImagePPRes.Handle, _algorithms[0]));
                    }
                }

                // Base parameters describe the whole input frame; the loop overrides the per-ROI
                // fields for multi-ROI layouts.
                var algoParam = GetAlgorithmParam(_inputFrame.GridSize, _inputFrame.FrameTime);

                algoParam.roiNum = sweiTransGridSize;

                for (int j = 0; j < sweiTransGridSize; j++)
                {
                    algoParam.roiIndex = j;
                    if (sweiTransGridSize > 1)
                    {
                        algoParam.noBeams = _sweiTransGridSize[j].Beams;
                        algoParam.DispBeams = _subDispBeams[j];
                        algoParam.roiWidth = (float)roiWidths[j];
                        algoParam.roiCenter = (float)roiStarts[j];
                        // roiEnds holds the beam positions of all ROIs back to back, split evenly.
                        // With 6 values and 3 ROIs, each ROI gets 2, so ROI 1 takes roiEnds[2] and
                        // roiEnds[3].
                        int beamPositionCount = roiEnds.Length / algoParam.roiNum;
                        for (int k = 0; k < beamPositionCount; k++)
                        {
                            algoParam.pushParams.BeamPositions[k] = roiEnds[j * beamPositionCount + k];
                        }
                    }
                    // The same algoParam is updated and passed for every ROI; fields the loop does
                    // not set keep their whole-frame values.
                    _algorithms[j].Initialize(ref algoParam);
                }
            }

            // Focus identifies the ROI this frame belongs to and selects its algorithm instance.
            int roiIndex = _inputFrame.Focus;
            // When a layout is stored, the frame's grid must equal the ROI's configured grid. On a
            // mismatch, the packed buffer is freed and the frame is dropped.
            if (_sweiTransGridSize.Count > 0 && roiIndex < _sweiTransGridSize.Count)
            {
                bool matchOutputSize = _sweiTransGridSize[roiIndex] == _inputFrame.GridSize;
                if (!matchOutputSize)
                {
                    Logger.WriteLineError("jdoe frame:sweiTransGridSizeBeams mismatch");
                    inputFrame.Dispose();
                    return null;
                }
            }
            // Only the frame for the last ROI produces output; frames for earlier ROIs only feed
            // their own algorithm instance.
            if (_inputFrame.Focus == sweiTransGridSize - 1)
            {
                TimeStamp outDataId = inputFrame.FrameTime;
                IVector3D gridSize = _inputFrame.GridSize;
                if (sweiTransGridSize > 1)
                {
                    int dispBeams = _subDispBeams[sweiTransGridSize - 1];
                    int overlapRate = _overlapRate;
                    int mla = _modeRecord.GetParameter<int[]>(RecordParams.ScanGptSeq, new int[] { 1, 1 }, outDataId)[1];
                    // The stitched width is the displayed beams of all ROIs, minus, for each of
                    // the n-1 joins, the overlap beams less both residual margins. Example: 3 ROIs
                    // of 40 displayed beams, 48 grid beams, overlap rate 2 and mla 4 give residual
                    // 4 and overlap 8, so 40*2 + 40 - (8 - 8)*2 = 120. With overlap rate 3, the
                    // overlap is 12 and the width is 112.
                    int residualBeams = (gridSize.Beams - dispBeams) / 2;
                    int nOveralpBeams = overlapRate * mla;
                    int finalBeams = _subDispBeams[0] * (sweiTransGridSize - 1) + dispBeams - (nOveralpBeams - residualBeams * 2) * (sweiTransGridSize - 1);
                    gridSize.Beams = finalBeams;
                }
                else
                {
                    // With one ROI, the output width is the configured SWEIDispBeams.
                    int beams = _modeRecord.GetParameter<int>(RecordParams.SWEIDispBeams, outDataId, ParamCategoryEnum.General);
                    gridSize.Beams = beams;
                }
                Frame outputFrame = SetupOutputFrame(outDataId, gridSize, _outputSampleType);
                // If no output frame is available, the packed input is freed and nothing is
                // returned.
                if (outputFrame == null)
                {
                    inputFrame.Dispose();
                    return null;
                }
                // Work queued for earlier ROIs must finish before the last ROI runs, because this
                // final call is the one that fills the output.
                _asyncTaskManager?.CompletedAllTask(1); // Wait for asynchronous task completion
                // Only this call passes an output pointer and beam count; earlier ROIs pass a zero
                // pointer and 0.
                _algorithms[roiIndex].ProcessFrame(inputFrame.FramePtr(), outputFrame.FramePtr(), gridSize.Beams);
                FinishFrameProcessing(outputFrame, true);
                // The packed frame belongs to this call and is freed once processed.
                inputFrame.Dispose();
                // Clearing the flag keeps the next frame from reconfiguring again.
                _geometryChanged = false;
                return outputFrame;
            }
            else
            {
                // A busy or absent pool makes the work run inline, so work is queued only when the
                // pool is idle.
                if (_asyncTaskManager != null && !_asyncTaskManager.Busy)
                {
                    // The lambda captures roiIndex and inputFrame and takes ownership of the
                    // packed frame, freeing it after processing.
                    _asyncTaskManager.QueueUserWorkItem(() =>
                    {
                        _algorithms[roiIndex].ProcessFrame(inputFrame.FramePtr(), IntPtr.Zero, 0);
                        inputFrame.Dispose();
                    });
                }
                else
                {
                    _algorithms[roiIndex].ProcessFrame(inputFrame.FramePtr(), IntPtr.Zero, 0);
                    inputFrame.Dispose();
                }
                _geometryChanged = false;
                // Frames for earlier ROIs return no output.
                return null;
            }
        }

        /// <summary>
        /// Gathers the whole-frame algorithm settings for the given frame time from the mode
        /// record, input process cache and record. Where defaults are given, it falls back to 1
        /// packet, an mla of 1 from the { 1, 1 } scan sequence default, and a sound velocity of
        /// 1540.
        /// </summary>
        private SWEAlgParam GetAlgorithmParam(IVector3D gridSize, TimeStamp time)
        {
            SWEAlgParam algorithmParam = new SWEAlgParam();
            algorithmParam.noSamples = gridSize.Samples;
            algorithmParam.noBeams = gridSize.Beams;
            algorithmParam.noPackets = _modeRecord.GetDirectValue<int>(RecordParams.TrackingPacketSize, time, 1);
            algorithmParam.mla = _modeRecord.GetParameter<int[]>(RecordParams.ScanGptSeq, new int[] { 1, 1 }, time)[1];
            algorithmParam.sampleRate = (int)_inputProcessCache.GetDirectValue<double>(RecordParams.SamplingFrequency, time, 1d);
            algorithmParam.xcorrBeamInterval = _modeRecord.GetParameter<int>(RecordParams.SWEIXcorrBeamInterval, 1);
            algorithmParam.m_smoothLevel = _modeRecord.GetParameter<int>(RecordParams.SWEISmoothLevel, time, ParamCategoryEnum.General);
            algorithmParam.isLinear = _modeRecord.GetParameter<bool>(RecordParams.ScanLinear, true, time);
            // Only the magnitude of the radius is used.
            algorithmParam.roc = Math.Abs(_modeRecord.GetParameter<float>(RecordParams.ScanRoc, 0f, time));
            algorithmParam.roiWidth = (float)_inputProcessCache.GetDirectValue<double>(RecordParams.SWEIROIWidth, time);
            algorithmParam.roiStart = (float)_inputProcessCache.GetDirectValue<double>(RecordParams.SWEIROIBegin, time);
            algorithmParam.roiEnd = (float)_inputProcessCache.GetDirectValue<double>(RecordParams.SWEIROIEnd, time);
            // Curved scans take the ROI center directly; linear scans use the X coordinate of the
            // ROI begin position instead.
            if (!algorithmParam.isLinear)
                algorithmParam.roiCenter = (float)_inputProcessCache.GetDirectValue<double>(RecordParams.SWEIROICenter, time);
            else
                algorithmParam.roiCenter = (float)_inputProcessCache.GetDirectValue<DVector3D>(RecordParams.SWEIROIBeginPos3D, time).X;

            algorithmParam.soundVel = (float)_record.GetDirectValue<double>(RecordParams.SoundVel, 1540d);
            algorithmParam.prf = (float)_modeRecord.GetDirectValue<double>(RecordParams.PRF, time);
            algorithmParam.freq = _modeRecord.GetParameter<float>(RecordParams.SWEIFreq, 0f, time);
            algorithmParam.pushParams = _modeRecord.GetParameter<PushSetting>(RecordParams.PushSetting, PushSetting.Invalid, time).Clone();

            // A combined line-push setting reaches the algorithm updated to the PWCD strategy.
            if (algorithmParam.pushParams.Strategy == PushStrategy.SWCD) algorithmParam.pushParams.Update(PushStrategy.PWCD);
            algorithmParam.overlapRate = _modeRecord.GetParameter<int>(RecordParams.SWEIOverlapRate, 0, time);
            algorithmParam.DispBeams = _modeRecord.GetParameter<int>(RecordParams.SWEIDispBeams, time, ParamCategoryEnum.General);
            algorithmParam.sampleFreq = (float)_modeRecord.GetParameter<double>(RecordParams.SWEISampleFreq, time, ParamCategoryEnum.General);
            return algorithmParam;
        }

        /// <summary>
        /// Waits for queued ROI work first, so that no task calls ProcessFrame on an instance
        /// released below. It then disables the filter and releases every native instance.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            _asyncTaskManager?.CompletedAllTask(1); // Wait for asynchronous task completion

            Disable();

            foreach (SWEAlgorithm i in _algorithms)
            {
                i.Dispose();
            }
            _algorithms.Clear();
        }
        /// <summary>
        /// Enables the SWEIActivitor instance.
        /// </summary>
        public override bool Enable()
        {
            // Returns false without enabling when FrameProcessing fails.
            if (!FrameProcessing())
                return false;
            base.Enable();

            // _initialized stays false while the output sample type is published and the data
            // manager callback is registered, and it becomes true only after both.
            _initialized = false;
            bool result = _outputProcessCache.SetParameter<SampleTypeEnum>(RecordParams.FrameSampleType, _outputSampleType);
            // Register a callback for change of the input position during the build image phase
            SetDataMgrCallback(null, _modeRecord);
            _initialized = true;
            return true;
        }

        protected override void DMC_FrameEvent(DataManageMessage m)
        {
            base.DMC_FrameEvent(m);
            // A frame list in the message raises SWEFrameUpdated only in PSWE mode with a live
            // mode record.
            if (_isPSWE && _modeRecord is Alsaren.DataManager.Modes.LiveModeRecord)
            {
                // If m.Value is not a frame list, the as cast gives null and nothing is raised.
                var frameBuffer = m.Value as NotificationList<Frame>;
                if (frameBuffer != null && frameBuffer.Count > 0)
                {
                    _modeRecord.Raise(UpdateIdEnum.SWEFrameUpdated, true);
                }
            }
        }

        /// <summary>
        /// Initializes the commands.
        /// </summary>
        private void InitializeCommands()
        {
            // Registers SWE_PSWE_ENABLE as a boolean command, the one parameter handled by the get
            // and set overrides.
            CommandEntries.AddRange(new CommandEntry[]
            {
                DataMgrHelper.Make<bool>(RecordParams.SWE_PSWE_ENABLE),
            });
        }
    }
}
