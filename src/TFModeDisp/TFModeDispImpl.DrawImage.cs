/*
 * Renders the current TF-mode frame into BitmapInfo and turns the unit on. DrawImage runs under
 * _mutex and draws only after Enable has set _initialized and valid data is present. It picks one
 * path: eFOV, replay of a saved PMVI image, live PMVI accumulation, vessel tracking, auto TGC, or
 * a plain transform with optional URM overlays. It then pushes the bitmap to the renderer, may
 * redraw on the secondary handler and may dump the flow image. Enable reads resources and
 * parameters, sets the LUT data types for gray-only or gray-plus-flow input, and then marks the
 * unit initialized.
 */
using System;
using System.Globalization;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Render;
using Alsaren.ProcessUnits.DisplayLib.Common;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.CarotidAutoTGC;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.FlowVelocity;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    using ISize = Alsaren.Infrastructure.DataTypes.IntSize;

    /// <summary>
    ///     TF模式的显示处理单元;
    /// </summary>
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        private void DrawImage()
        {
            // Serializes drawing with other code that locks _mutex, so state read here cannot
            // change partway through a frame.
            lock (_mutex)
            {
                if (!_initialized || !_hasValidDataItems)
                    return;
                // No frame is drawn while a graph-transform re-initialization is still pending.
                if (_graphTransformInitNeeded.Current)
                {
                    return;
                }
                // URM 需要重新回调计算比例，标志为True,期间不刷新图像
                if((_needCalURM || _needURMDrawUpdate || _tracechangeflag) || (_showURMVideo && _needCalVideoBack))
                {
                    // The pending URM flags only block drawing while a URM display mode is active;
                    // with URMDisplayMode.Other they are ignored.
                    if (_urmdisplayMode != URMDisplayMode.Other)
                    {
                        return;
                    }
                }

                //当视窗有效并且超出2个像素时，刷新
                if (_viewPort.IsValid() && _viewPort.Width > 1 && _viewPort.Height > 1)
                {
                    // PrepareBitmapInfo returns the view rectangle that every path below uses as
                    // its dirty rectangle.
                    var viewRect = PrepareBitmapInfo();

                    //TFD下的eFOV绘制
                    if (_efovController.IsWorking)
                    {
                        _efovController.DrawImage(CreateGraphTransformParam(), BitmapInfo, _convertParamter.UpDown.Current, CreateEfovParameter(), _graphTransformer, viewRect, CreateEfovParameter());
                    }
                    else
                    {
                        #region 设置变换参数                    

                        bool draw = false;

                        var graphTransformParam = CreateGraphTransformParam();

                        // The whole bitmap is cleared when the pneumothorax setting has just
                        // changed or URM is active, so pixels from the earlier image do not remain
                        // under the new one.
                        if (_isLungAutoPneumothorax.Changed() || _urmdisplayMode != URMDisplayMode.Other)
                        {
                            BitmapInfo.ClearBitmap();
                        }
                        #endregion

                        #region 渲染图像

                        // 回放管理中有保存的PMVI数据时，直接使用保存的累积图像
                        if (_runMode != RunModeEnum.Live && ModeRecords[0].GetParameter<bool>(RecordParams.HAS_SAVED_PMVI, false) && !_isResetPMVI && !(RenderManager.ProcessManager is ISlaveProcessManager))
                        {
                            BitmapInfo.LastFrameTime = graphTransformParam.Frames[0].FrameTime;
                            var savedAccFrame = ModeRecords[0].GetParameter<RecordNativeArray>(RecordParams.PMVI_ACC_FRAME, null, _pmviTimeStamp, ParamCategoryEnum.Other);
                            if (savedAccFrame != null)
                            {
                                draw = _graphTransformer.TransformPMVIOriImg(graphTransformParam, savedAccFrame, BitmapInfo, viewRect);
                            }
                            draw = true;
                        }
                        else if (_bcurPMVI)
                        {
                            // The first PMVI frame is stored once, when the current timestamp
                            // equals the last accumulated time and SaveFirstFlag is still false.
                            // It also seeds the transformer's accumulator from the first-frame and
                            // accumulation buffers, sized by the tissue grid.
                            if (curPMVIDim == _pmviTimeStamp.Time && !SaveFirstFlag)
                            {
                                SaveFirstFlag = true;
                                ModeRecords[0].SetParameter(RecordParams.PMVI_FIRST_FRAME, PMVIFirstFrmae, _pmviTimeStamp);
                                _graphTransformer.SetPMVIAccFirst(PMVIFirstFrmae.Start, PMVIAccFrmae.Start, _frames[0].GridSize.X, _frames[0].GridSize.Y);
                                // The record gets its own copy, because PMVIAccFrmae is
                                // overwritten by later accumulation.
                                var firstAccFrame = new RecordNativeArray(PMVIAccFrmae.Length);
                                NativeMemory.Copy(firstAccFrame.Start, PMVIAccFrmae.Start, PMVIAccFrmae.Length);
                                ModeRecords[0].SetParameter(RecordParams.PMVI_ACC_FRAME, firstAccFrame, _pmviTimeStamp);
                            }
                            // Accumulation happens only when time has moved past the last
                            // accumulated time, so redrawing the same frame does not add it twice.
                            if (curPMVIDim < _pmviTimeStamp.Time)
                            {
                                // 按电影时间计算当前帧的颜色索引
                                int colorIndex = (int)((_pmviTimeStamp.Time - _cineStart) / (_cineEnd - _cineStart) * (255 - PMVIColorOffset)) + PMVIColorOffset;
                                if (colorIndex < 0)
                                    colorIndex = 0;
                                if (colorIndex > 255)
                                    colorIndex = 255;
                                _graphTransformer.GetPMVIAccFrame(_frames[0].FramePtr(), colorIndex, PMVIAccFrmae.Start);
                                var accFrame = new RecordNativeArray(PMVIAccFrmae.Length);
                                NativeMemory.Copy(accFrame.Start, PMVIAccFrmae.Start, PMVIAccFrmae.Length);
                                // Timed-out PMVI accumulation entries are removed before the new
                                // snapshot is stored under the current timestamp.
                                ModeRecords[0].RemoveTimeoutParameter(ParamCategoryEnum.Other, RecordParams.PMVI_ACC_FRAME);
                                ModeRecords[0].SetParameter(RecordParams.PMVI_ACC_FRAME, accFrame, _pmviTimeStamp);
                                curPMVIDim = _pmviTimeStamp.Time;
                            }
                            draw = _graphTransformer.TransformPMVIOriImg(graphTransformParam, PMVIAccFrmae, BitmapInfo, viewRect);
                        }
                        else if (_vesselTracking)
                        {
                            BitmapInfo.LastFrameTime = graphTransformParam.Frames[0].FrameTime;
                            draw = DoVesselTracking(graphTransformParam, viewRect);
                        }
                        else if (_autoTgc && ModeRecords[1] == null)
                        {
                            _graphTransformer.SetAutoTgc(_autoTgc);
                            BitmapInfo.LastFrameTime = graphTransformParam.Frames[0].FrameTime;
                            draw = DoAutoTgc(graphTransformParam, viewRect);
                            _graphTransformer.SetAutoTgc(false);
                        }
                        else
                        {
                            draw = _graphTransformer.SwGraphTransform(graphTransformParam, BitmapInfo, viewRect, false);
                            // URM output is drawn over the tissue image only in a URM display mode
                            // when needDrawURM is set. With _showURMVideo it draws a video frame,
                            // and the index is capped at 199.
                            if (_urmdisplayMode != URMDisplayMode.Other && needDrawURM)
                            {
                                if (!_showURMVideo)
                                {
                                    DrawURMImgProcess();
                                }
                                else
                                {
                                    using (new AutoPerformance("Robin DrawVideo"))
                                    {
                                        DrawURMVideoImg(Math.Min(_videoIndex, 199));
                                    }
                                }
                            }
                        }

                        DoAutoLung();
                        DoVFetus(false);

                        // The render time is the later of the tissue frame and the flow frame, if
                        // a flow frame exists.
                        double lastFrameTime = _frames[0].Time1;
                        if (_frames[1] != null) lastFrameTime = Math.Max(lastFrameTime, _frames[1].Time1);

                        BitmapInfo.UpdateToRender(true, RenderManager, lastFrameTime);

                        // The secondary handler redraws only after a frame was actually drawn. It
                        // gets a fresh parameter set, so clearing its flow record does not affect
                        // the main image.
                        if (draw)
                        {
                            if (_secondaryVisualGraphicsHandler.RenderManager != null)
                            {
                                var p = CreateGraphTransformParam();
                                // The flow record is passed on only when flow input exists, is
                                // visible, is SWEI, and the reliable map is enabled; in every
                                // other case it is nulled.
                                if (InputProcessCaches[1] != null && Visible[1].Current && ModeRecords[1].Kind().Description == N.SWEI)
                                {
                                    if (!_enableReliableMap)
                                    {
                                        p.ModeRecords[1] = null;
                                    }
                                }
                                else
                                    p.ModeRecords[1] = null;
                                _secondaryVisualGraphicsHandler.DrawImage(2, p, _graphTransformer, viewRect);
                            }
                        }

                        #endregion
                    }

                    // Dumping happens only in post-processing with a flow frame. The callback is
                    // cleared once the dumped time is within 2 ms of the last flow frame, which
                    // ends the dump at the end of the clip.
                    if (_dumpFlowImage != null && _runMode == RunModeEnum.PostProcessing && _frames[1] != null)
                    {
                        var t = DumpFlowImage();
                        if (Math.Abs(t - ModeRecords[1].RawInput.GetFrame(TimeStamp.LastTime, false).FrameTime.Time) < 0.002)
                            _dumpFlowImage = null;
                    }
                }
                else
                {
                    // With a view port of 1 pixel or less in either dimension, nothing is drawn,
                    // and the existing bitmap is pushed without a frame time.
                    BitmapInfo.UpdateToRender(true, RenderManager);
                }
            }
        }

        /// <summary>
        /// Copies the rendered buffer into a new Bgr32 bitmap and passes it, with the flow frame
        /// time, to the dump callback. It returns that time so DrawImage can detect the last frame.
        /// </summary>
        private double DumpFlowImage()
        {
            double lfFrameTime = _frames[1].FrameTime.Time;
            // Three decimals in the invariant culture, so 1.23456 becomes "1.235" whatever the
            // system locale.
            string fFrameTime = lfFrameTime.ToString("f3", CultureInfo.InvariantCulture);
            var bmp = new NativeBitmap(BitmapInfo.PixelWidth, BitmapInfo.PixelHeight, NativeBitmap.PixelFormat.Bgr32, true);
            NativeMemory.Copy(bmp.Data, BitmapInfo.RenderBuffer.Start, BitmapInfo.RenderBuffer.Length);
            _dumpFlowImage(fFrameTime, bmp);

            return lfFrameTime;
        }

        /// <summary>
        /// Two-pass auto TGC. First a gray-only image is rendered into a temporary bitmap, and TGC
        /// is adjusted from it using the stored near and far gains, which default to 0. Then that
        /// gray buffer is colorized into BitmapInfo. Vessel detection runs on the final image. The
        /// result is that of the colorizing pass.
        /// </summary>
        private bool DoAutoTgc(GraphTransformParam graphTransformParam, IntRect dirtyRect)
        {
            double near = _renderRecord.GetParameter<double>(RecordParams.TFD_NEAR_TGC, 0d);
            double far = _renderRecord.GetParameter<double>(RecordParams.TFD_FAR_TGC, 0d);
            var tmpBitmapInfo = new BitmapInfo(this, 1) { LastFrameTime = graphTransformParam.Frames[0].FrameTime };
            tmpBitmapInfo.Resize(BitmapInfo.PixelWidth, BitmapInfo.PixelHeight);
            graphTransformParam.ColorEnable = false;
            _graphTransformer.SwGraphTransform(graphTransformParam, tmpBitmapInfo, dirtyRect, false);
            _autoTgcController.AdjustTgc(near, far, _frames[0], tmpBitmapInfo);

            //TFD增加Lumen识别功能：将血管识别和彩色分离开来
            graphTransformParam.ColorEnable = true;
            // The gray buffer is read before the temporary bitmap is disposed on the next line, so
            // this order must be kept.
            var result = _graphTransformer.TransformGrayToColor(graphTransformParam, tmpBitmapInfo.BackBuffer.Start, BitmapInfo, dirtyRect);
            tmpBitmapInfo.Dispose();

            var imageSize = new ISize(_viewPort.Width, _viewPort.Height);
            var imageBoundary = GetImageBoundary(imageSize);
            GetVesselBitMapInfo(graphTransformParam.Frames[0].FrameTime, imageBoundary);
            _autoTgcController.Detect(BitmapInfo, imageBoundary, imageSize, BitsPerPixel, _vesselBitMapInfo);

            return result;
        }

        /// <summary>
        /// Renders tissue only into a reused scratch bitmap, estimates the vessel angle and runs
        /// detection on it. It then draws the full image into BitmapInfo. Only the final transform
        /// decides the return value.
        /// </summary>
        private bool DoVesselTracking(GraphTransformParam graphTransformParam, IntRect dirtyRect)
        {
            bool result = false;
            if (_tempBitMapInfo == null)
            {
                // Created on first use with the same constructor arguments as the vessel bitmap,
                // then resized on every call to match BitmapInfo.
                _tempBitMapInfo = new  BitmapInfo(this, 4);
            }
            _tempBitMapInfo.LastFrameTime = graphTransformParam.Frames[0].FrameTime;
            _tempBitMapInfo.Resize(BitmapInfo.PixelWidth, BitmapInfo.PixelHeight);
            _graphTransformer.TransformTissue(graphTransformParam, _tempBitMapInfo.BackBuffer, dirtyRect);

            _autoTgcController.GetAngleOfVessel(_frames[0].FrameTime, _tempBitMapInfo, _renderRecord);

            var imageSize = new ISize(_viewPort.Width, _viewPort.Height);

            var imageBoundary = GetImageBoundary(imageSize);
            GetVesselBitMapInfo(graphTransformParam.Frames[0].FrameTime, imageBoundary);            
            _autoTgcController.Detect(_tempBitMapInfo, imageBoundary, imageSize, BitsPerPixel, _vesselBitMapInfo);
            // The scratch bitmap's dirty rectangle is cleared after detection, so the next frame
            // starts without it.
            _tempBitMapInfo.ClearDirtyRect(false);

            result = _graphTransformer.SwGraphTransform(graphTransformParam, BitmapInfo, dirtyRect);
            return result;
        }

        /// <param name="imageBoundary">此显示（image display，a.k.a. live area）的boundary，单位pixel</param>
        private void GetVesselBitMapInfo(TimeStamp timeStamp, IntRect imageBoundary)
        {
            // Created lazily and kept between frames; it is only resized to the image boundary and
            // stamped with the frame time here.
            if (_vesselBitMapInfo == null)
                _vesselBitMapInfo = new BitmapInfo(this, 4);
            _vesselBitMapInfo.LastFrameTime = timeStamp;
            _vesselBitMapInfo.Resize(imageBoundary.Width, imageBoundary.Height);
        }


        public override bool Enable()
        {
            // The dump callback and the V3D freeze flag are reset on each enable, so neither
            // carries over from an earlier session.
            _dumpFlowImage = null;
            _V3DFreeze = false;
            InitializeBasic(); // 基本初始化;

            _graphTransformer.Enable();
            _flowVelCalculator?.Enable();
            _useBitmap = true; // TFD使用Bitmap
            InitializeCheckInput(2); // 从数据源初始化血流参数(SampleType, DopAngle, flowtime);
            // Only the values 14 and 24 are acted on. Any other value, or a missing parameter,
            // leaves the flow record and the refresh mode unchanged.
            if (ModeRecords[1] != null && ModeRecords[1].TryGetParameter(ParamCategoryEnum.Other, RecordParams.SequenceShowScale, out int sequenceShowScale))
            {
                if (sequenceShowScale == 14) // 共享SC中的ModeRecord[1]
                {
                    ModeRecords[1] = null;
                    InputProcessCaches[1] = null;
                }
                else if (sequenceShowScale == 24)
                {
                    _flowRefreshMode = FlowRefreshMode.GrayScaleRefresh; // 2D+V灰度刷新
                }
            }

            ReadResources(); // 读资源:图像增强,视窗,deInterlace
            ReadParameters(_renderRecord);

            GetStateFromDataMgr(); // 读取DataMgr中先前保存的参数设定;

            #region 创建图象Lut

            _imgLutProxy.SetRecord(_record);
            _imgLutProxy.SetParameterId(CodeCommandEnum.VID_colorMap, "", CDE_DataType.CDE_None);
            _imgLutProxy.SetModeRecord(ModeRecords[0]);
            // With no flow input, the LUT covers gray tissue only, plus PMVI when a saved PMVI
            // image will be replayed. This matches the replay condition in DrawImage, except for
            // the slave check.
            if (InputProcessCaches[1] == null)
            {
                _codeDataType = CDE_DataType.CDE_Tissue_Gray;
                // 回放管理以下解析中，_runModel == Live时和回放时访问数据记录的param有所不同，本来可以使用一次
                if (_runMode != RunModeEnum.Live && ModeRecords[0].GetParameter<bool>(RecordParams.HAS_SAVED_PMVI, false) && !_isResetPMVI) // 回放管理中有保存的PMVI数据
                {
                    _codeDataType |= CDE_DataType.CDE_PMVI;
                }
                _imgLutProxy.SetDataTypes(_codeDataType);
            }
            else
            {
                // With flow input, the LUT always covers gray, flow and power. Direction is added
                // for the scanline-AI and power-and-direction sample types.
                bool scanlineAi = _inputFlowSampleType == SampleTypeEnum.AlsarenSampleTypeScanlineAi || _inputFlowSampleType == SampleTypeEnum.AlsarenSampleTypePowerAndDir;
                _codeDataType = CDE_DataType.CDE_Tissue_Gray | CDE_DataType.CDE_Flow | CDE_DataType.CDE_Flow_Power; // 所有Mode共有的DataType
                if (scanlineAi)
                    _codeDataType |= CDE_DataType.CDE_Flow_Direction; //Scanline Mode中增加方向

                _imgLutProxy.SetDataTypes(_codeDataType);
                _imgLutProxy.SetFlowModeRecord(ModeRecords[1]); // Flow;
            }
            _imgLutProxy.SetProcessCacheOut(_renderCache);// NOTE: TFD模式下不会进入CachingManager，设置该参数无意义，TFD模式下缓存由ProbeUnit管理;
            _imgLutProxy.Initialize(CDE_DataType.CDE_None);
            #endregion

            // _initialized is set before the parameter checks below; it is the flag that lets
            // DrawImage and EndBatchParam proceed.
            _initialized = true;

            ParamsChanged(true, true); // 检查TransmitterMode是否改变(依赖_isPre981判断参数改变);

            bool dummy;
            // ParamsChanged runs on both sides of CopyParams, so the second check sees the values
            // CopyParams has just copied.
            CopyParams(false, out dummy);

            ParamsChanged(true, true);

            //fix vvtk 156 need retrieve eitrance again anytime EP829
            RetrieveEITracePoints();
            // The URM display mode is read last, after the parameters are in place; DrawImage uses
            // it to gate URM drawing and bitmap clearing.
            GetUrmDisplayMode();

            return true;
        }

        public override ProcessMgr.TransactionResult EndBatchParam()
        {
            // Before Enable it reports UNKNOWN_ERROR and does not call the base class.
            if (!_initialized) return ProcessMgr.TransactionResult.UNKNOWN_ERROR;

            ProcessMgr.TransactionResult result = base.EndBatchParam();
            // Any result carrying the FAILURE bit is reduced to plain FAILURE, which drops any
            // other flags set with it.
            if ((result & ProcessMgr.TransactionResult.FAILURE) != 0)
                return ProcessMgr.TransactionResult.FAILURE;

            return result;
        }

        protected internal override void DMC_OnLiveSetupEnd()
        {
            base.DMC_OnLiveSetupEnd();
            // _firstRun is raised after the base live-setup handling has finished.
            _firstRun = true;
        }

        private bool IsCbiMode()
        {
            // True only for tissue modes whose description is CBI, UltrafastCBI or UrmCBI; every
            // other mode returns false.
            DataManager.Modes.ModeType imagingMode = ModeRecords[0].Kind();
            if (imagingMode.IsTissue())
            {
                if (imagingMode.Description == N.CBI|| imagingMode.Description == N.UltrafastCBI || imagingMode.Description == N.UrmCBI)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
