/*
 * Gathers the input frames for a two-slot visualizer and keeps its render parameters in sync with
 * the data manager. GetFrameHandlers fills one frame per slot from InputProcessCaches. Depending
 * on freeze state and _flowRefreshMode, it may move the requested time to a flow frame's time, or
 * replace the tissue frame with a Chazhi blend of it and its predecessor, held in the reused
 * _chazhiResult buffer. GetStateFromDataMgr copies Proposed values into fields and
 * ProcessUnitParam slots, then calls ParamsChanged. SetConnInputItem chooses which mode record
 * fills slot 1, and the remaining helpers size bitmaps, pass viewport changes on and log missing
 * zoom values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.Collections;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Interfaces;
using Alsaren.ProcessUnits.DisplayLib.URM;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        #region TFMode FrameHandlers
        /// <summary>
        /// Fills frameHandles one slot at a time for the requested time. It returns false as soon
        /// as a visible, unlocked slot has no frame, and otherwise returns true only if slot 0
        /// ended up with a frame. dataMgrTime is passed by ref because the loop can move it to a
        /// fetched flow frame's time, and the slot handled next is then read at that moved time.
        /// </summary>
        private bool GetFrameHandlers(ref TimeStamp dataMgrTime, Frame[] frameHandles)
        {
            var isFreezed = _runMode == RunModeEnum.Freeze;
            // Computed once, before the loop; tissue frames are blended only when at least one
            // non-null cache holds a flow mode.
            var hasFlow = InputProcessCaches.Any(x => x != null && x.ModeType.IsFlow());
            for (var i = 0; i < 2; ++i)
            {
                var index = i;
                // Reverses the visiting order, so i=0 handles slot 1 and i=1 handles slot 0,
                // letting the flow slot set the time before the tissue slot is read.
                if (!isFreezed && _flowRefreshMode == FlowRefreshMode.BM_B_Flow)
                { //BM+B不冻结时，FLOW是取最后一帧，B取小于FLOW最后一帧的上一帧
                    index = 1 - i;
                }

                // A null cache or a slot hidden in both Current and New leaves its frameHandles
                // entry as the caller passed it.
                if (InputProcessCaches[index] == null) continue;
                if (!Visible[index].Current && !Visible[index].New) continue;
                // ColorFlowLock is read with the Effective category at the requested time from
                // this slot's own record; a locked slot is skipped, just like a hidden one.
                bool isLock = GetParamter<bool>(RecordParams.ColorFlowLock, dataMgrTime, ModeRecords[index]);
                if(isLock)continue;
                var frame = InputProcessCaches[index].GetFrame(dataMgrTime, true);
                // Returning here leaves any slot not yet visited unfilled.
                if (frame == null)
                    return false;
                if (!isFreezed && _flowRefreshMode == FlowRefreshMode.BM_B_Flow)
                {
                    if (InputProcessCaches[index].ModeType.IsFlow())
                    { //BM+B不冻结时，FLOW是取最后一帧
                        // Later slots in this call are fetched at this flow frame's time rather
                        // than the originally requested one.
                        dataMgrTime = frame.FrameTime;
                    }
                }

                if (!isFreezed&&_flowRefreshMode == FlowRefreshMode.FlowState)
                {
                    // A skipped tissue slot leaves slot index-1 empty; the flow frame then stays the
                    // one fetched at the requested time.
                    if (InputProcessCaches[index].ModeType.IsFlow() && frameHandles[index - 1] != null)
                    {
                        // Flow is pulled at the time of the frame already stored in slot index-1,
                        // so this branch assumes flow sits at index 1 with tissue at index 0; if
                        // flow ever reached index 0 the array access at -1 would throw.
                        dataMgrTime = frameHandles[index-1].FrameTime;
                        // Replaces the frame fetched above with the one matching the tissue
                        // frame's time.
                        frame = InputProcessCaches[index].GetFrame(dataMgrTime, true);
                    }

                    if (hasFlow&&InputProcessCaches[index].ModeType.IsTissue())
                    {
                        // Blending needs a predecessor in the same buffer, so an index of 0 (first
                        // frame) or -1 (not found) keeps the frame as fetched.
                        var frameIdx = InputProcessCaches[index].GetFrameBuffer().Frames.IndexOf(frame);
                        if (frameIdx > 0)
                        {
                            var prevTissue = InputProcessCaches[index].GetFrameBuffer().Frames[frameIdx -1];
                            // The grid sizes must match because Chazhi walks both inputs using the
                            // new frame's cell count.
                            if (prevTissue != null && prevTissue.GridSize == frame.GridSize)
                            {
                                // The shared buffer is resized to X*Y when it is too small or at
                                // least 102400 elements too large. For a 256x512 grid (131072
                                // cells), lengths from 131072 to 233471 are kept, and anything
                                // outside that range is resized to 131072.
                                if (_chazhiResult.Length >= frame.GridSize.X * frame.GridSize.Y+1024*100||_chazhiResult.Length<frame.GridSize.X*frame.GridSize.Y)
                                    _chazhiResult.Resize(frame.GridSize.X * frame.GridSize.Y);
                                // Wraps _chazhiResult's memory with the new frame's layout and
                                // timestamp, so the stored frame refers to this reused buffer and
                                // the next blend overwrites it.
                                var chazhiResult = Frame.CreateFrame(_chazhiResult.Start, frame.GridSize, frame.VectorIncrement, frame.SampleSize, frame.FrameTime, null);
                                Chazhi(prevTissue, frame, chazhiResult);
                                frame = chazhiResult;
                            }
                        }
                    }
                }

                frameHandles[index] = frame;
            }
            // A slot 1 frame alone does not count as success; slot 0 must be filled.
            return frameHandles[0] != null;
        }

        /// <summary>
        /// Writes the truncated byte-wise average of two frames into chazhiResult. Each sum is
        /// taken in int, so 255+255 gives 510/2 = 255 without wrapping, and 3 and 4 give 3. Every
        /// call also logs the three timestamps through ForceWriteLine.
        /// </summary>
        private unsafe void Chazhi(Frame prevTissue,Frame newFrame,Frame chazhiResult)
        {
            byte* ptr1 = (byte*)prevTissue.FrameAddress();
            byte* ptr2 = (byte*)newFrame.FrameAddress();
            byte* dest = (byte*)chazhiResult.FrameAddress();
            // One byte per grid cell is processed, X*Y in total, taken from newFrame; SampleSize
            // is not consulted here.
            for (int i = 0; i < newFrame.GridSize.X * newFrame.GridSize.Y; i++)
            {
                *dest = (byte)((*ptr1 + *ptr2) / 2);
                ++ptr1;
                ++ptr2;
                ++dest;
            }

            Logger.ForceWriteLine("Chazhi: ({0}+{1})/2 = {2}",prevTissue.FrameTime ,newFrame.FrameTime,chazhiResult.FrameTime);
        }
        #endregion

        #region TFMode Utils
        /// <summary>
        /// Reads an Effective-category value at the given time from a mode record. On failure it
        /// returns whatever TryGetParameter left in the out parameter, so callers such as the
        /// ColorFlowLock check get no signal that the read failed.
        /// </summary>
        private static T GetParamter<T>(RecordParams recordParams, TimeStamp dataMgrTime, ModeRecord modeRecord)
        {
            const bool expectFail = false;
            T value;
            
            if (!modeRecord.TryGetParameter(recordParams, out value, dataMgrTime, ParamCategoryEnum.Effective))
            {
                Logger.WriteLineErrorIf(
                    expectFail,
                    "Error get {0}",
                    recordParams);
            }
            return value;
        }
        #endregion

        #region Viualizer override
        /// <summary>
        /// Reads Proposed-category values at TimeStamp.LastTime into fields; any parameter a record
        /// lacks keeps its previous value. ParamsChanged runs last so it sees every value read
        /// above, and the method returns Success in every case.
        /// </summary>
        protected override ProcessMgr.RunResult GetStateFromDataMgr()
        {
            const ParamCategoryEnum cate = ParamCategoryEnum.Proposed;
            ParamDeserialize(cate, _renderRecord, RecordParams.ImageFlipLeftRight, ref _convertParamter.LeftRight);
            ParamDeserialize(cate, _renderRecord, RecordParams.ImageFlipTopBottom, ref _convertParamter.UpDown);
            ParamDeserialize(cate, _renderCache, RecordParams.HasZoom, ref _convertParamter.RzOn);

            // Zoom geometry is read only while RzOn.New is true. A linear scan reads the origin
            // coordinate and sets RzLinearMask; otherwise the tilt is read and RzSectorMask is
            // set. The mask is assigned whether or not those reads succeed, which is what
            // ReportZoomError later checks against.
            if (_convertParamter.RzOn.New)
            {
                bool linearflag = IsLinearScan();

                ParamDeserialize(cate, _renderCache, RecordParams.LiveZoom_DepthStart, ref _convertParamter.RzDepthStart);
                ParamDeserialize(cate, _renderCache, RecordParams.LiveZoom_DepthEnd, ref _convertParamter.RzDepthEnd);
                ParamDeserialize(cate, _renderCache, RecordParams.LiveZoom_ScanWidth, ref _convertParamter.RzWidth);
                if (linearflag)
                {
                    ParamDeserialize(cate, _renderCache, RecordParams.LiveZoom_OriginCoord, ref _convertParamter.RzOrigoX);
                    _convertParamter.RzHasValueMask.New = RzLinearMask;
                }
                else
                {
                    ParamDeserialize(cate, _renderCache, RecordParams.LiveZoom_AdditionalCenterBias, ref _convertParamter.RzTilt);
                    _convertParamter.RzHasValueMask.New = RzSectorMask;
                }
            }

            ParamDeserialize(cate, _renderCache, RecordParams.PostGain, ref _postGain);
            // Order matters here: a PostGain found on the record overwrites the one just read from
            // the render cache.
            ParamDeserialize(cate, _renderRecord, RecordParams.PostGain, ref _postGain); // if not kernal PostGain from renderCache it should from record
            ParamDeserialize(cate, _renderRecord, RecordParams.URMStrainReferenceLevel, ref _referenceStrain);
            RetrieveLung();

            //FM
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantFLOWModeON, ref _useRadiantFlow);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantKa, ref _RadiantKa);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantKd, ref _RadiantKd);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantKs, ref _RadiantKs);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantShineness, ref _RadiantShineness);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantSmoothBoxSize, ref _RadiantSmoothBoxSize);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantSmoothEdgeSize, ref _RadiantSmoothEdgeSize);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantSmoothSize, ref _RadiantSmoothSize);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantUseParallelLight, ref _RadiantLightType);
            ParamDeserialize(cate, _renderRecord, RecordParams.RadiantRidgeMode, ref _RadiantNoEdgeProt);


            ParamDeserialize(cate, _renderRecord, RecordParams.ReliableMapEnable, ref _enableReliableMap);
            ParamDeserialize(cate, _renderRecord, RecordParams.StifinessMeasurementMethod, ref _sweiKind);

            // Built after all the reads above, so the efov controller receives the freshly read
            // values.
            _efovController.GetStateFromDataMgr(CreateEfovParameter());
            ParamsChanged(true, true);

            return ProcessMgr.RunResult.Success;
        }

        /// <summary>
        /// Appends one command entry per record parameter to CommandEntries. Each Make&lt;T&gt;
        /// pairs a parameter with the value type it is handled as, while Make2 entries take no type
        /// argument.
        /// </summary>
        private void InitializeCommands()
        {
            CommandEntries.AddRange(new CommandEntry[]{
                DataMgrHelper.Make<bool>(RecordParams.InvertColormapColor),
                DataMgrHelper.Make<int>(RecordParams.Colormap),
                DataMgrHelper.Make<bool>(RecordParams.ReliableMapOn),                          // 3005 
                DataMgrHelper.Make<int>(RecordParams.ReliableMapColormap),                     // 3008

                DataMgrHelper.Make<bool>(RecordParams.ImageLUTOn),
                DataMgrHelper.Make<DVector3D[]>(RecordParams.ImageLUTCoord),
                DataMgrHelper.Make<double>(RecordParams.ImageLUTGrayLevel),

                DataMgrHelper.Make<double>(RecordParams.TgcLowLevel),
                DataMgrHelper.Make<double>(RecordParams.TgcHighLevel),

                DataMgrHelper.Make<string>(RecordParams.BackGroundPath), 
                DataMgrHelper.Make<IVector3D>(RecordParams.BackGroundSizeMM), 

                DataMgrHelper.Make<bool>(RecordParams.ImageFlipLeftRight),
                DataMgrHelper.Make<bool>(RecordParams.LinearScanMode),
                DataMgrHelper.Make<int>(RecordParams.ProcessingType),
                DataMgrHelper.Make<double>(RecordParams.LaB),
                DataMgrHelper.Make<double>(RecordParams.LaD),
                DataMgrHelper.Make<bool>(RecordParams.IsParallellMeasure),
                DataMgrHelper.Make<double>(RecordParams.LiveZoom_DepthEnd),
                DataMgrHelper.Make<double>(RecordParams.LiveZoom_DepthStart),
                DataMgrHelper.Make<bool>(RecordParams.HasZoom),
                DataMgrHelper.Make<bool>(RecordParams.Unknown),
                DataMgrHelper.Make<double>(RecordParams.LiveZoom_OriginCoord),
                DataMgrHelper.Make<double>(RecordParams.LiveZoom_AdditionalCenterBias),
                DataMgrHelper.Make<double>(RecordParams.LiveZoom_ScanWidth),
                DataMgrHelper.Make2(RecordParams.ImageSize),
                DataMgrHelper.Make<double>(RecordParams.LiveZoom_OppositAngle),
                DataMgrHelper.Make<bool>(RecordParams.ImageFlipTopBottom),
                DataMgrHelper.Make<double>(RecordParams.SelectStart),
                DataMgrHelper.Make<double[]>(RecordParams.ShaderNoiseVector),
                DataMgrHelper.Make<double[]>(RecordParams.DrwSpatialConfiden),
                DataMgrHelper.Make<double[]>(RecordParams.FilterTimes),
                DataMgrHelper.Make<int>(RecordParams.SpikeRemoveRadius),
                DataMgrHelper.Make<string>(RecordParams.VisualMode),
                DataMgrHelper.Make<int>(RecordParams.TissOrFlowState),
                DataMgrHelper.Make<double>(RecordParams.PostGain),
                DataMgrHelper.Make<int>(RecordParams.DrwDynamicRange),
                DataMgrHelper.Make<double>(RecordParams.Tgc12),
                DataMgrHelper.Make<bool>(RecordParams.gen2dm_enable),
                DataMgrHelper.Make<int[]>(RecordParams.LGCParam),
                DataMgrHelper.Make<double[]>(RecordParams.GrayMap),
                DataMgrHelper.Make<double[]>(RecordParams.GrayMapX),
                DataMgrHelper.Make<double[]>(RecordParams.TgcCoefficients),
                DataMgrHelper.Make<double[]>(RecordParams.ColormapIndex),
                DataMgrHelper.Make<double[]>(RecordParams.ReliableMapThres),
                DataMgrHelper.Make<double[]>(RecordParams.ReliableMapColor),
                DataMgrHelper.Make<double[]>(RecordParams.ReliableMapIndex),
                DataMgrHelper.Make<double[]>(RecordParams.ReliableMapTransp),
                DataMgrHelper.Make<double[]>(RecordParams.ReliableMapWeight),
                DataMgrHelper.Make<double[]>(RecordParams.ReliableMapOffset),
                DataMgrHelper.Make<DVector3D[]>(RecordParams.Left_OutlinePoints),
                DataMgrHelper.Make<double>(RecordParams.Left_OutlinePoint_StartD),
                DataMgrHelper.Make<double>(RecordParams.URMStrainReferenceLevel),
                DataMgrHelper.Make2(RecordParams.TissAngioDynRng),
                DataMgrHelper.Make<bool>(RecordParams.ProgShadeForBMode),
                DataMgrHelper.Make<Alsaren.Infrastructure.Collections.IReadableList<Tuple<NativeArray,TimeStamp>>>(RecordParams.FrameBuffers),
                DataMgrHelper.Make<List<double>>(RecordParams.URMStrainHistory),
                DataMgrHelper.Make<DPoint[]>(RecordParams.CursorsPosition),
                DataMgrHelper.Make<int>(RecordParams.NumOfSample),
                DataMgrHelper.Make<VList<SrSegmentInfo>>(RecordParams.PWSamplePos),
                DataMgrHelper.Make<bool>(RecordParams.RadiantFLOWModeON),
                DataMgrHelper.Make<double>(RecordParams.RadiantKa),
                DataMgrHelper.Make<double>(RecordParams.RadiantKd),
                DataMgrHelper.Make<double>(RecordParams.RadiantKs),
                DataMgrHelper.Make<double>(RecordParams.RadiantShineness),
                DataMgrHelper.Make<int>(RecordParams.RadiantSmoothBoxSize),
                DataMgrHelper.Make<int>(RecordParams.RadiantSmoothEdgeSize),
                DataMgrHelper.Make<int>(RecordParams.RadiantSmoothSize),
                DataMgrHelper.Make<int>(RecordParams.RadiantUseParallelLight),
                DataMgrHelper.Make<bool>(RecordParams.RadiantRidgeMode),
                DataMgrHelper.Make<double>(RecordParams.BSC_PARA_VMS_THRESHOLD),
                DataMgrHelper.Make<bool>(RecordParams.FLOWTissDetectOn),
                DataMgrHelper.Make<int>(RecordParams.BodyMarkCfmDirection),
                DataMgrHelper.Make<bool>(RecordParams.LinearMode),
                DataMgrHelper.Make<bool>(RecordParams.BodyMarkSectorMode),
                DataMgrHelper.Make<bool>(RecordParams.BodyMarkConvexMode),
                DataMgrHelper.Make<PleuralLineDataInfo>(RecordParams.IetPleuralInfo),
                DataMgrHelper.Make<float>(RecordParams.YReference),
                DataMgrHelper.Make<BLineDataInfo>(RecordParams.BLineResult),
                DataMgrHelper.Make<bool>(RecordParams.IsBAge),
                DataMgrHelper.Make<double>(RecordParams.B3GainRegB),
                DataMgrHelper.Make<double>(RecordParams.B3OffsetRegB),
                DataMgrHelper.Make<double>(RecordParams.ElastoPostGain),
                DataMgrHelper.Make<int>(RecordParams.PleuralLineWidthMode),
                DataMgrHelper.Make<float>(RecordParams.BrokenLine_Score1), //30377
                DataMgrHelper.Make<float>(RecordParams.BrokenLine_Score2), //30378
                DataMgrHelper.Make<float>(RecordParams.BrokenLine_Score3), //30379
                DataMgrHelper.Make<float>(RecordParams.BrokenLine_Score4), //30380
                DataMgrHelper.Make<bool[]>(RecordParams.BrokenLine_LabelResult), //30376
                DataMgrHelper.Make<float>(RecordParams.BrokenLine_EnvelopeLength_Mean), //30381
                DataMgrHelper.Make<int[]>(RecordParams.BrokenLine_P1P2), //30383
                DataMgrHelper.Make<float>(RecordParams.BrokenLine_BorderLinePosition), //30382
                DataMgrHelper.Make<string>(RecordParams.BrokenLineResult), // 3902
                DataMgrHelper.Make<DPoint[]>(RecordParams.BrokenLineAiLayers), // 3808

                DataMgrHelper.Make<bool>(RecordParams.ResetVTQImage),
                DataMgrHelper.Make<int>(RecordParams.ClickedROICenterX),
                DataMgrHelper.Make<double>(RecordParams.ClickedROICenterY),
                DataMgrHelper.Make<double>(RecordParams.Tgc1),
                DataMgrHelper.Make<bool>(RecordParams.RadiantEnhanceOn),
                DataMgrHelper.Make<double>(RecordParams.RadiantEnhanceLevel),
                DataMgrHelper.Make2(RecordParams.TODvPath),
                DataMgrHelper.Make<CarotidDetectInfo>(RecordParams.CarotidDetectionInfo),
            });
        }

        #region Should correct

        /// <summary>
        /// Reads LinearScanMode from slot 0's record with no time or category given, and reports
        /// false when that parameter is absent.
        /// </summary>
        private bool IsLinearScan()
        {
            //线阵：linear mode
            //相控阵，凸阵：sector mode
            //convex mode
            if (ModeRecords[0].TryGetParameter(RecordParams.LinearScanMode, out var value))
                return (bool)value;
            return false;
        }
        #endregion
       


        /// <summary>
        /// Does nothing unless _useBitmap is set; when it is, both the main bitmap and the
        /// secondary graphics buffer are cleared.
        /// </summary>
        private void MemClear()
        {
            if (_useBitmap)
            {
                BitmapInfo.ClearBitmap();
                _secondaryVisualGraphicsHandler.MemZero();
            }
        }
        #region PropList value

        /// <summary>
        /// Both checks use reference equality, and _record and _renderRecord count as both flow and
        /// tissue objects.
        /// </summary>
        private bool IsFlowObj(DataModelBase obj)
        {
            return (obj == _record || obj == _renderRecord || obj == ModeRecords[1]);
        }

        private bool IsTissueObj(DataModelBase obj)
        {
            return (obj == _record || obj == _renderRecord || obj == ModeRecords[0]);
        }

        /// <summary>
        /// The base handler runs first, then the new _viewPort is pushed to the transformer, the
        /// efov controller and the lung size parameter. The timer is stopped unless the URM display
        /// mode is Other.
        /// </summary>
        protected override void OnViewPortChanged()
        {
            base.OnViewPortChanged();
            _graphTransformer.ViewPort = _viewPort;
            _efovController.ViewPort = _viewPort;
            _lungViewPort.New = new IntSize(_viewPort.Width,_viewPort.Height);
            if(_urmdisplayMode!=URMDisplayMode.Other)
                _timer.Stop();
        }

        /// <summary>
        /// Returns whether the value was found, and only then overwrites the target, so a missing
        /// parameter keeps the caller's default. Reads always use TimeStamp.LastTime.
        /// </summary>
        private bool ParamDeserialize<T>(ParamCategoryEnum category, DataModelBase handle, RecordParams name, ref T defaltValue)
        {
            var ok = handle.TryGetParameter(name, out T answer, TimeStamp.LastTime, category);
            if (ok)
            {
                defaltValue = answer;
            }
            return ok;
        }

        /// <summary>
        /// The ProcessUnitParam overload writes only New, leaving Current for the later change
        /// handling to compare against, and it does not report whether the read succeeded.
        /// </summary>
        private void ParamDeserialize<T>(ParamCategoryEnum category, DataModelBase handle, RecordParams name, ref ProcessUnitParam<T> defaltValue)
        {
            if (handle.TryGetParameter(name, out T answer, TimeStamp.LastTime, category))
            {
                defaltValue.New = answer;
            }
        }

        /// <summary>
        /// Sizes the main bitmap, both URM measurement images (one element per pixel) and the
        /// secondary bitmap to the viewport, then returns the viewport moved to the origin. For
        /// example, a viewport at left 100, top 50 is offset by -100,-50, so it keeps its size but
        /// starts at 0,0.
        /// </summary>
        private IntRect PrepareBitmapInfo()
        {
            var width = ViewPortWidth();
            var height = ViewPortHeight();
                
            BitmapInfo.Resize(width,height);
            _urmMeasureAlg._URMDenMeasureImg.Resize(width * height * 1L);
            _urmMeasureAlg._URMVelMeasureImg.Resize(width*height*1L);
            RenderManager.SetBitmapData(BitmapInfo);

            _secondaryVisualGraphicsHandler.PrepareBitmap(width,height);
                
                
            IntRect dstRect = _viewPort;
            dstRect.Offset(-_viewPort.Left, -_viewPort.Top);
            return dstRect;
        }

        #endregion

        /// <summary>
        /// Clamps value into [min, max]: with min 0 and max 10, 12 gives 10 and -3 gives 0. If min
        /// exceeds max, the result is max.
        /// </summary>
        private double RangeCheck(double min, double max, double value)
        {
            return System.Math.Min(max, System.Math.Max(min, value));
        }

        /// <summary>
        /// Sets only the New side of the flip parameters, and only for values present on the given
        /// record.
        /// </summary>
        private void ReadParameters(DataModelBase record)
        {
            if (record.TryGetParameter(RecordParams.ImageFlipLeftRight, out var value))
            {
                _convertParamter.LeftRight.New = (bool)value;
            }
            if (record.TryGetParameter(RecordParams.ImageFlipTopBottom, out value))
            {
                _convertParamter.UpDown.New = (bool)value;

            }
        }

        protected override void ReadResources()
        {
              _convertParamter.ReadResources();

        }
        
        /// <summary>
        /// Does nothing for null. Otherwise NativeMemory.Copy runs with the slot's frame pointer,
        /// the backup start and the backup's Length, and the backup is disposed afterwards, so the
        /// caller must not use it again.
        /// </summary>
        private void RecoverBackupFrame(NativeArray tempFrameData, int index)
        {
            if (tempFrameData != null)
            {
                NativeMemory.Copy(_frames[index].FramePtr(), tempFrameData.Start, tempFrameData.Length);
                tempFrameData.Dispose();
            }
        }

        /// <summary>
        /// Drops the references to both slot frames.
        /// </summary>
        protected override void ReleaseDataObjects()
        {
            for (var i = 0; i < 2; i++)
            {
                _frames[i] = null;
            }
        }
        /// <summary>
        /// Collects the name of every zoom parameter that is requested in mask but whose bit is
        /// absent from RzHasValueMask.New, then logs them on one error line. For example, with mask
        /// DepthEnd|Width and only DepthEnd present, the line names LiveZoo_ScanWidth.
        /// </summary>
        private void ReportZoomError(int mask)
        {
            //assume that there at least exist a lack.
            string missing = String.Empty;
            if ((mask & RzDepthEndMask) != 0 && ((_convertParamter.RzHasValueMask.New & RzDepthEndMask) == 0))
                missing += " LiveZoo_DepthEnd";
            if ((mask & RzDepthStartMask) != 0 && ((_convertParamter.RzHasValueMask.New & RzDepthStartMask) == 0))
                missing += " LiveZoo_DepthStart";
            if ((mask & RzOrigoXMask) != 0 && ((_convertParamter.RzHasValueMask.New & RzOrigoXMask) == 0))
                missing += " LiveZoo_OriginCoord";
            if ((mask & RzTiltMask) != 0 && ((_convertParamter.RzHasValueMask.New & RzTiltMask) == 0))
                missing += " LiveZoo_AdditionalCenterBias";
            if ((mask & RzWidthMask) != 0 && ((_convertParamter.RzHasValueMask.New & RzWidthMask) == 0))
                missing += " LiveZoo_ScanWidth";
            Logger.WriteLineError("Miss the parameter: {0} for the zoom", missing);
        }

        /// <summary>
        /// Clears _ato before SetStateToDataMgr runs, so the state pushed already carries false.
        /// </summary>
        private void SetAto()
        {
            _ato = false;
            SetStateToDataMgr();
        }
        #region Should check
        /// <summary>
        /// Chooses slot 1's record after the base call. A Flow2D or Flow3D mode is picked first. A
        /// URM tissue mode replaces it unless slot 0 is already URM, and an ATI tissue mode
        /// replaces whichever was chosen. When none of these exist, slot 1 becomes null, and the
        /// method returns Success in every case.
        /// </summary>
        protected override ProcessMgr.RunResult SetConnInputItem(ModeRecord modeRecord)
        {
            base.SetConnInputItem(modeRecord);

            ModeRecords[1] = _record.Modes.FirstOrDefault(
                x => x.Kind() == ModeType.Flow2D
                || x.Kind() == ModeType.Flow3D);
            var urmModeRecord =_record.Modes.FirstOrDefault(
                x =>
                {
                    var kind = x.Kind();
                    return kind != null && kind.IsTissue() &&
                           kind.Description == Alsaren.DataManager.Infrastructure.N.URM;
                });//URM works as Tissue+Flow;
            if (urmModeRecord != null&&ModeRecords[0].ModeName!=Alsaren.DataManager.Infrastructure.N.URM)
            {
                ModeRecords[1] = urmModeRecord;
            }

            var atiModeRecord = _record.Modes.FirstOrDefault(
                x =>
                {
                    var kind = x.Kind();
                    return kind != null && kind.IsTissue() &&
                           kind.Description == Alsaren.DataManager.Infrastructure.N.ATI;
                });
            if (atiModeRecord != null)
            {
                ModeRecords[1] = atiModeRecord;
            }

            return ProcessMgr.RunResult.Success;
        }
        #endregion
        #endregion

        #region viewport changed span
        /// <summary>
        /// The base call runs first so that UpdateViewportRects works from the new viewport.
        /// </summary>
        public override void SetDisplayViewPort(IntRect viewPort)
        {
            base.SetDisplayViewPort(viewPort);
            UpdateViewportRects();
        }

        #endregion


    }
}
