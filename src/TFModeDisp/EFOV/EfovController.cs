/*
 * Drives a panoramic imaging mode: SetDmrParam receives a status code and moves the controller
 * through PreRunning, Acquisition, Review and Exit, and DrawImage, called once per frame, acts on
 * whichever status is current. In Acquisition each transformed frame goes to the panoramic
 * library, and the library's screen image is copied into a 32-bit bitmap shown in a dedicated
 * viewport. In Review, the live or record-loaded panoramic image is rotated, zoomed or translated
 * through the manipulation interface, or a zoom region is drawn into a separate bitmap. Rotation,
 * translation and screen zoom arrive as pending values that DoManipulate commits. SetConnFileSave
 * and GetStateFromDataMgr store and restore the settings in records, and DisableEFOVFunction frees
 * every native buffer on exit.
 */
using System;
using Alsaren.Collections;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Times;
using Alsaren.Render;
using Alsaren.ProcessUnits.DisplayLib.DopActivitor;
using System.Runtime.InteropServices;
using System.Linq;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV
{
    /// <summary>
    /// 构景模式控制器
    /// </summary>
    internal class EfovController
    {
        /// <summary>
        /// 存储可写的panoramic image结构图像
        /// </summary>
        class PanoramicImagePtr : IDisposable
        {
            /// <summary>
            /// 指向panoramic image的Handle
            /// </summary>
            public IntPtr Handle { get; }

            /// <summary>
            /// 分配的native内存
            /// </summary>
            private NativeArray HandleBuffer;

            /// <summary>
            /// Copies the image struct into a native block so its address can be handed to the
            /// manipulation library as _mImage.PImage.
            /// </summary>
            public PanoramicImagePtr(PanoramicImage imge)
            {
                // Marshal.SizeOf gives the unmanaged size of the struct. StructureToPtr with
                // fDeleteOld false writes the fields into the fresh block without trying to free
                // anything it held before.
                var size = Marshal.SizeOf<PanoramicImage>(imge);
                HandleBuffer = new NativeArray(size);
                Handle = HandleBuffer.Start;
                Marshal.StructureToPtr(imge, Handle, false);
            }

            /// <summary>
            /// Frees the native block, so Handle is invalid afterwards. Callers therefore use this
            /// type only inside a using block and finish every library call that reads Handle
            /// before the block ends.
            /// </summary>
            public void Dispose()
            {
                HandleBuffer.Dispose();
            }
        }

        /// <summary>
        /// EFOV状态
        /// </summary>
        private enum EFOVStatusEnum
        {
            /// <summary>
            /// EFOV预处理阶段
            /// </summary>
            PreRunning = 0,

            /// <summary>
            /// 图像采集阶段，获取并处理图像
            /// </summary>
            Acquisition,

            /// <summary>
            /// 回放模式，not for EFOV
            /// </summary>
            Review,

            /// <summary>
            /// 结束EFOV功能，释放EFOV相应具柄及资源
            /// </summary>
            Exit
        };

        /// <summary>
        /// Review模式
        /// </summary>
        private enum ReviewModeEnum
        {
            /// <summary>
            /// 全分辨率模式
            /// </summary>
            FullResolutionPanorama = 0,

            /// <summary>
            /// 自适应大小
            /// </summary>
            AutoFitPanorama,

            /// <summary>
            /// 正常成像
            /// </summary>
            RawFrame,

            /// <summary>
            /// 局部放大图像
            /// </summary>
            Zoom
        };

        private double _roiCenterX;
        private double _roiCenterY;
        private int _panoramicImageRenderStartX;
        private int _panoramicImageRenderStartY;

        /// <summary>
        /// Current stage. SetDmrParam writes it only after the chosen branch has run, so each
        /// branch can still compare against the previous stage.
        /// </summary>
        private EFOVStatusEnum _status;

        private ReviewModeEnum _reviewMode;

        /// <summary>
        /// The setter skips the write when the value is equal. SetDmrParam's Review branch is the
        /// only writer.
        /// </summary>
        private ReviewModeEnum ReviewMode
        {
            get { return _reviewMode; }
            set
            {
                if (_reviewMode != value)
                {
                    _reviewMode = value;
                }
            }
        }


        /// <summary>
        /// Pixels per meter of the normal frame. It comes from GetPixelPerMeter when Acquisition
        /// starts, or from header.FramePPM on replay, and is divided by 100 wherever pixels per cm
        /// are needed. DisableEFOVFunction resets it to 0.
        /// </summary>
        private double _originalFramePpm;
        /// <summary>
        /// Screen rectangle in which the panorama is drawn. It is filled from the status array in
        /// SetDmrParam and sizes _efovBitmapData and the copy loop in UpdateEfovBitmapData.
        /// </summary>
        private IntRect _efovViewPort;

        /// <summary>
        /// Pixels deserialized from a record for replay. Both Bitmap and ScreenImage of
        /// _replayPanoramicImage point into this block, so it must stay alive while that image is
        /// in use. It is disposed only in DisableEFOVFunction.
        /// </summary>
        private NativeArray _panoramicImageBitmapData;

        /// <summary>
        /// 临时作为Fit To Screen的超声图像的存储，为PView的帧率，后续应该剥离能独立出来。
        /// </summary>
        private NativeArray _panoramicImageScreenData;

        /// <summary>
        /// Created on PreRunning and released on Exit. While it is non-null, GetPanoramicImage
        /// reads the library's image instead of _replayPanoramicImage.
        /// </summary>
        private IPanoramicViewLib _pViewLib;
        /// <summary>
        /// Four bytes per pixel, sized to _efovViewPort. During Acquisition it is created on the
        /// first frame; in Review it is created when first needed.
        /// </summary>
        private BitmapInfo _efovBitmapData;
        /// <summary>
        /// Image rebuilt from a stored record when Review starts without a library. Review later
        /// points its ScreenImage at _panoramicImageScreenData.
        /// </summary>
        private PanoramicImage _replayPanoramicImage;
        private readonly IPanoramicViewManipulate _pViewManipulate;
        /// <summary>
        /// Passed by ref to every manipulation call. PImage is set to a temporary native copy of
        /// the panoramic image before each call. Its buffers are released on PreRunning and on
        /// exit.
        /// </summary>
        private ManipulateImage _mImage;

        /// <summary>
        /// 由于此处严格循环，配合阶段控制，不使用DoTransaction的Param结构，简化类内设计
        /// </summary> 
        private bool _pViewStart = false;

        private NativeArray _vectorAngles;

        /// <summary>
        /// Created the first time Review enters Zoom mode and sized to _zoomViewPort. DrawImage
        /// writes zoomed pixels into it, and SetConnFileSave serialises its back buffer.
        /// </summary>
        private BitmapInfo _zoomBitmapData;

        private IntRect _zoomViewPort;

        /// <summary>
        /// Zoom rectangle as ratios of the screen image (origin, width and height).
        /// PrepareZoomParam passes these ratios as start and size ratios.
        /// </summary>
        private float _zoomOrigoX;
        private float _zoomOrigoY;
        private float _zoomWidth;
        private float _zoomHeight;
        /// <summary>
        /// Saved with the record. When it is true, SetConnFileSave also stores the zoom bitmap as a
        /// descriptor.
        /// </summary>
        private bool _zoomOn;

        /// <summary>
        /// Rotation in degrees; PrepareAffineParam converts it to radians. SetDmrParam writes New,
        /// DoManipulate commits it with DoTransaction, and the affine parameters are then built
        /// from Current.
        /// </summary>
        private ProcessUnitParam<float> _angle;
        /// <summary>
        /// Screen zoom multiplier. It starts at 1 and is reset to 1 on PreRunning. It also scales
        /// the reported pixels per cm and the logical image size.
        /// </summary>
        private ProcessUnitParam<float> _zoomScreenFactor;
        /// <summary>
        /// Two-element x/y pixel offset. A missing or wrongly sized array is replaced by zeros
        /// before use.
        /// </summary>
        private ProcessUnitParam<int[]> _translate;
        /// <summary>
        /// Passed with every frame to ProcessFrame. It is reset to 0 on construction and on
        /// PreRunning.
        /// </summary>
        public ProcessUnitParam<int> _roiColor;
        private VList<IntPoint> _roiPixels = new VList<IntPoint>();
        /// <summary>
        /// Zoom image restored from a record. It is drawn only when the zoom was not set by the
        /// user.
        /// </summary>
        private PViewZoomDescriptor _zoomDescriptor;
        /// <summary>
        /// Chooses between two zoom sources: true means a live zoom is computed from the zoom
        /// rectangle, false means the stored _zoomDescriptor is resized and shown.
        /// </summary>
        private bool _zoomFromEndUser;

        /// <summary>
        /// Set after a replay image is loaded and cleared at the end of DoManipulate. It forces one
        /// TranslateImage pass, which fills the replay screen buffer even when no manipulation
        /// value has changed.
        /// </summary>
        private bool _replayFirstNeedFitToScreen = false;

        /// <summary>
        /// Read once, from the DebugLog configuration section, with false as the default. It gates
        /// the per-frame timing log in DrawImage.
        /// </summary>
        private static readonly bool DebugAlgorithmPerformance = ResourceManager.GetValue<bool>("DebugLog", "DebugPViewAlgorithmPerformance", false);
        /// <summary>
        /// Initialises the screen zoom to 1 and the translation to zero. The rotation angle is
        /// first initialised when PreRunning is entered.
        /// </summary>
        public EfovController()
        {
            _pViewManipulate = Alg.PanoramicViewManipulate();
            _zoomScreenFactor.Init(1);
            _translate.Init(new int[2]);
            _roiColor.Init(0);
        }

        /// <summary>
        /// Raised on entering Acquisition and on each Review request other than RawFrame, before
        /// the render manager is re-initialised.
        /// </summary>
        public event EventHandler GraphicsReset;

        /// <summary>
        /// Raised when Review is requested with RawFrame mode. In that case no render setup is
        /// done.
        /// </summary>
        public event EventHandler RawFrame;

        /// <summary>
        /// Raised on entering Acquisition, just before GraphicsReset.
        /// </summary>
        public event EventHandler CheckUpDown;

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true during Acquisition, or during
        /// Review in any mode but RawFrame. PreRunning and Exit give false.
        /// </summary>
        public bool IsWorking
        {
            get
            {
                return _status == EFOVStatusEnum.Acquisition || _status == EFOVStatusEnum.Review && _reviewMode != ReviewModeEnum.RawFrame;
            }
        }

        /// <summary>
        /// Rectangle of the normal frame. It gives the image size and pixels per meter for the
        /// library, and DisableEFOVFunction restores it as the render region.
        /// </summary>
        public IntRect ViewPort { get; set; }


        /// <summary>
        /// clear when end
        /// </summary>
        /// <param name="parameter"></param>
        public void DisableEFOVFunction(EfovParameter parameter)
        {
            // Status changes first, so IsWorking turns false and GetDmrParam stops reporting
            // geometry while resources are torn down.
            _status = EFOVStatusEnum.Exit;
            _originalFramePpm = 0;

            // Only live records lose the raw panorama and the configuration mark. Stored records
            // keep them, so Review can load them again.
            if (parameter.Record is LiveRecord)
            {
                parameter.Record.SetParameter(ParamCategoryEnum.Common,
                    RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_IMAGE_RAW_DATA);
                parameter.Record.SetParameter(ParamCategoryEnum.Common,
                    RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_IMAGE_CONFIGURATION_MARK);
            }

            if (_panoramicImageBitmapData != null)
            {
                _panoramicImageBitmapData.Dispose();
                _panoramicImageBitmapData = null;
            }

            if (_panoramicImageScreenData != null)
            {
                _panoramicImageScreenData.Dispose();
                _panoramicImageScreenData = null;
            }

            // Frees the buffers the manipulation library attached to _mImage. Without this, the
            // next session would reuse stale screen buffers.
            _pViewManipulate.ReleaseImageBuffer(ref _mImage);

            // The library is stopped, cleared and released in that order, then set to null. The
            // next PreRunning therefore creates a fresh instance.
            if (_pViewLib != null)
            {
                _pViewLib.Stop();
                _pViewLib.Clear();
                _pViewLib.Release();
                _pViewLib = null;
            }

            // Each bitmap is cleared from the render manager before it is disposed, so the
            // renderer is not left holding a freed buffer.
            if (parameter.RenderManager != null && _efovBitmapData != null)
            {
                parameter.RenderManager.ClearBitmapData(_efovBitmapData);
            }

            if (_efovBitmapData != null)
            {
                _efovBitmapData.Dispose();
                _efovBitmapData = null;
            }

            if (_vectorAngles != null)
            {
                _vectorAngles.Dispose();
                _vectorAngles = null;
            }

            if (parameter.RenderManager != null && _zoomBitmapData != null)
            {
                parameter.RenderManager.ClearBitmapData(_zoomBitmapData);
            }
            if (_zoomBitmapData != null)
            {
                _zoomBitmapData.Dispose();
                _zoomBitmapData = null;
            }

            // Hands the render area back to the normal frame viewport.
            if (parameter.RenderManager != null)
            {
                parameter.RenderManager.SetRenderRegion(parameter.Visualizer, ViewPort);
            }

            if (_zoomDescriptor != null)
            {
                _zoomDescriptor?.Buffer.Dispose();
                _zoomDescriptor = null;
            }

        }

        /// <summary>
        /// Unsafe!!! The return _replayPanoramicImage will also be used in other threads. Lock Detection maybe needed.
        /// </summary>
        /// <returns></returns>
        private PanoramicImage GetPanoramicImage()
        {
            // Uses the library's image while a library exists; otherwise the image loaded from a
            // record.
            PanoramicImage image = _pViewLib != null ? _pViewLib.GetImage() : _replayPanoramicImage;
            return image;
        }

        public void DrawImage(GraphTransformParam graphTransformParam, BitmapInfo bitmapData, bool upDown,
            EfovParameter efovParameter, GraphTransformer graphTransformer, IntRect dirtyRect, EfovParameter parameter)
        {
            // Nothing is drawn without a transformer, a parameter object and transform settings.
            // Note that the library setup below uses the separate parameter argument.
            if (graphTransformer == null || efovParameter == null || graphTransformParam == null) return;

            efovParameter.RenderManager.ClearBitmapData(bitmapData);

            // Renders the current frame into bitmapData without interpolation. In Acquisition this
            // back buffer is what the panoramic library receives.
            var graphTransformResult = graphTransformer.SwGraphTransform(graphTransformParam, bitmapData, dirtyRect,
                UseInterpolation: false);

            if (graphTransformResult)
            {
                if (_status == EFOVStatusEnum.Acquisition)
                {
                    var eFOVRenderRegionSetted = false;

                    // On the first frame after Acquisition starts, the library geometry is set
                    // from this frame, the panorama bitmap is created and the render region
                    // switches to _efovViewPort. Clearing _pViewStart makes this happen once per
                    // Acquisition entry.
                    if (_pViewStart)
                    {
                        var updatePanoramicImageadGeometry = UpdatePanoramicAlgorithmImageGeometry(bitmapData.BackBuffer, parameter);

                        // When setting the geometry fails, Idle is raised and the render region is
                        // left unchanged.
                        if (!updatePanoramicImageadGeometry)
                        {
                            parameter.OutputProcessCache.Raise(UpdateIdEnum.Idle);
                        }
                        else
                        {
                            _efovBitmapData = new BitmapInfo(parameter.Visualizer, 4);
                            _efovBitmapData.Resize(_efovViewPort.Width, _efovViewPort.Height);
                            parameter.RenderManager.SetRenderRegion(parameter.Visualizer, _efovViewPort);
                            eFOVRenderRegionSetted = true;
                        }

                        efovParameter.RenderManager.SetBitmapData(_efovBitmapData);

                        _pViewStart = false;
                    }

                    var timer = CpuClock.Now;
                    // Feeds the library the transformed frame's pixels together with the current
                    // ROI colour value.
                    var processFrame = _pViewLib.ProcessFrame(bitmapData.BackBuffer.Start, _roiColor.New);
                    Logger.ForceWriteLineIf(DebugAlgorithmPerformance, "PViewLib, Process one frame spents: {0}ms.", timer.TotalMilliSeconds);

                    // Only Success and Finish yield an image to draw. Every other status leaves
                    // the display as it was.
                    if (processFrame == PViewStatus.Success || processFrame == PViewStatus.Finish)
                    {
                        PanoramicImage image = _pViewLib.GetImage();

                        // Finish draws the final panorama and raises Acquisition. Success first
                        // reports the image velocity under PviewViewLength, then draws and raises
                        // DefaultFreeze.
                        if (processFrame == PViewStatus.Finish)
                        {
                            UpdateEfovBitmapData(image, upDown, efovParameter.RenderManager);
                            efovParameter.OutputProcessCache.Raise(UpdateIdEnum.Acquisition);
                        }
                        else
                        {
                            var panoramicImageVelocity = new DVector3D(image.Velocity.X, image.Velocity.Y);
                            efovParameter.OutputProcessCache.Raise(UpdateIdEnum.PviewViewLength, panoramicImageVelocity);
                            UpdateEfovBitmapData(image, upDown, efovParameter.RenderManager);
                            efovParameter.OutputProcessCache.Raise(UpdateIdEnum.DefaultFreeze);
                        }

                        // The accumulated length goes out with every drawn frame.
                        efovParameter.OutputProcessCache.Raise(UpdateIdEnum.TimerElapsed, image.TotalLength);
                    }

                    // ReviewRequested is raised only on the frame where the panorama render region
                    // was just set up.
                    if (eFOVRenderRegionSetted)
                    {
                        efovParameter.OutputProcessCache.Raise(UpdateIdEnum.ReviewRequested);
                    }
                }
                else if (_status == EFOVStatusEnum.Review &&
                    (_reviewMode == ReviewModeEnum.AutoFitPanorama || _reviewMode == ReviewModeEnum.FullResolutionPanorama))
                {
                    // review 全景 auto/FullResolution
                    if (_pViewStart)
                    {
                        // A true _pViewStart means Acquisition has been entered but no frame has
                        // set up the library yet, so there is nothing to review.
                        Logger.WriteLineError("PView start is requested but not executed yet. no need process");
                        return;
                    }

                    // The zoom bitmap is cleared so that only the panorama bitmap stays bound.
                    if (_zoomBitmapData != null) efovParameter.RenderManager.ClearBitmapData(_zoomBitmapData);
                    efovParameter.RenderManager.SetBitmapData(_efovBitmapData);
                    PanoramicImage image = GetPanoramicImage();

                    // A zero screen pointer means there are no screen pixels to copy.
                    if (image.ScreenImage == IntPtr.Zero)
                    {
                        Logger.WriteLineError(" Get ScreenImage Data Null");
                        return;
                    }
                    // Pending rotate, zoom or translate requests are applied here, before the
                    // screen image is copied.
                    DoManipulate(image);

                    // Copies exactly the back buffer's byte length. ScreenImage must therefore
                    // hold the viewport's width × height × 4 bytes; the replay path in SetDmrParam
                    // sizes _panoramicImageScreenData for this.
                    NativeMemory.Copy(_efovBitmapData.BackBuffer.Start, image.ScreenImage, _efovBitmapData.BackBuffer.Length);
                    _efovBitmapData.UpdateToRender(true, efovParameter.RenderManager, 0);
                    efovParameter.OutputProcessCache.Raise(UpdateIdEnum.TimerElapsed, image.TotalLength);
                }
                else if (_status == EFOVStatusEnum.Review && _reviewMode == ReviewModeEnum.Zoom)
                {
                    // review for zoom

                    if (_efovBitmapData != null)
                        efovParameter.RenderManager.ClearBitmapData(_efovBitmapData);
                    // The panorama bitmap is cleared and the zoom bitmap becomes the displayed
                    // one.
                    efovParameter.RenderManager.SetBitmapData(_zoomBitmapData);
                    if (_zoomFromEndUser)
                    {
                        PanoramicImage image = GetPanoramicImage();

                        // On the first replay pass the screen image is filled before zooming.
                        if (_replayFirstNeedFitToScreen)
                            DoManipulate(image);

                        RoiScreenZoomInfo zoomInfo = PrepareZoomParam();

                        // The native copy of the image is only valid inside this block, so DoZoom
                        // and the copy of its result both run here.
                        using (var zoomImage = new PanoramicImagePtr(image))
                        {
                            _mImage.PImage = zoomImage.Handle;
                            _pViewManipulate.DoZoom(ref _mImage, zoomInfo);

                            // 照搬DoManipulate
                            var zoomImageSize = _mImage.RoiScreenWidth * _mImage.RoiScreenHeight * Marshal.SizeOf<RGBQUAD>();
                            // Byte count is RoiScreenWidth × RoiScreenHeight × 4 (the size of
                            // RGBQUAD). For example, 400 × 300 copies 480000 bytes into the zoom
                            // bitmap.
                            NativeMemory.Copy(_zoomBitmapData.BackBuffer.Start, _mImage.RoiScreenImage, zoomImageSize);

                        }
                    }
                    else if(_zoomDescriptor != null)
                    {
                        // paint scaled _zoomDescriptor.Buffer in bitmapdata
                        var targetBufferWidth = _zoomBitmapData.PixelWidth;
                        // The stored descriptor is scaled to the current zoom bitmap size. It is
                        // then copied in at that bitmap's full byte length.
                        var targetBufferHeight = _zoomBitmapData.PixelHeight;

                        using (var buffer = new NativeBitmap(targetBufferWidth, targetBufferHeight, NativeBitmap.PixelFormat.Format32bppRgb, true))
                        {
                            BitmapProcessorLib.Resize(_zoomDescriptor, buffer);
                            NativeMemory.Copy(_zoomBitmapData.BackBuffer.Start, buffer.Data, buffer.Length);
                        }
                    }

                    // Both zoom sources end by pushing the zoom bitmap to the renderer.
                    _zoomBitmapData.UpdateToRender(true, efovParameter.RenderManager, 0);
                }
            }
        }


        /// <summary>
        /// Applies at most one pending manipulation to the panoramic image through the native copy.
        /// The first Changed checks come before any DoTransaction, so each flag reflects the state
        /// before anything is committed.
        /// </summary>
        private void DoManipulate(PanoramicImage image)
        {
            using (var panoramicImage = new PanoramicImagePtr(image))
            {
                _mImage.PImage = panoramicImage.Handle;
                //translate和rotate，在外力下是随机出现的，在此处仅考虑一次处理一个的情况
                var rotateFlag = _angle.Changed();
                var translateFlag = _translate.Changed();
                var zoomFlag = _zoomScreenFactor.Changed();

                //加载新值_angle
                if (rotateFlag) _angle.DoTransaction();

                //加载新值_translate 
                if (translateFlag) _translate.DoTransaction();

                //加载新值_zoomScreenFactor 
                if (zoomFlag) _zoomScreenFactor.DoTransaction();

                // Built after the commits, so it carries every newly committed value, not only the
                // value of the operation chosen below.
                ScreenAffineInfo param = PrepareAffineParam();

                // Priority is rotate, then zoom, then translate. For example, when the angle and
                // the translation both change in one call, only RotateImage runs, although its
                // parameters include the new translation.
                if (rotateFlag)
                {
                    _pViewManipulate.RotateImage(ref _mImage, param);
                }
                else if (zoomFlag)
                {
                    _pViewManipulate.ZoomImage(ref _mImage, param);
                }
                else if (translateFlag || _replayFirstNeedFitToScreen)
                {
                    _pViewManipulate.TranslateImage(ref _mImage, param);
                }
            }

            // Cleared on every call, whichever branch ran.
            _replayFirstNeedFitToScreen = false;
        }


        private void FitPanoramaImageToRenderSize(PanoramicImage image, bool upDown, IRenderManager renderManager)
        {
            var efovViewPortWidth = _efovViewPort.Right - _efovViewPort.Left;
            var efovViewPortHeight = _efovViewPort.Bottom - _efovViewPort.Top;

            using (var scaled24BitPanoramic = new NativeBitmap(efovViewPortWidth, efovViewPortHeight,
                NativeBitmap.PixelFormat.Format32bppRgb, true))
            {
                BitmapProcessorLib.Resize(image, scaled24BitPanoramic);
                UpdateEfovBitmapData(0, 0, scaled24BitPanoramic.Data, efovViewPortWidth,
                    efovViewPortHeight, upDown, renderManager);
            }
        }



        //总长度 * 宽度比例 = 宽度像素个数
        public ProcessMgr.ParamResult GetDmrParam(RecordParams myParamName, IntRect viewPort, out object param)
        {
            param = null;
            var ret = ProcessMgr.ParamResult.SUCCEED;
            switch (myParamName)
            {
                // Reports [pixels per cm, render width, render height] only while IsWorking;
                // otherwise the result is INVALID.
                case RecordParams.ACTIVITIOR_GEOMETRY_INFO:
                    if (IsWorking)
                    {
                        // Meters to centimeters, for example 5000 pixels/m becomes 50 pixels/cm.
                        var pixelPerCM = _originalFramePpm / 100;

                        //RenderedPixelWidth
                        var renderViewPort = _efovViewPort;
                        // In zoom mode the reported width and height are those of the zoom
                        // viewport.
                        if (_reviewMode == ReviewModeEnum.Zoom)
                        {
                            renderViewPort = _zoomViewPort;
                        }
                        double widthpixels = renderViewPort.Right - renderViewPort.Left;
                        double heightpixels = renderViewPort.Bottom - renderViewPort.Top;

                        var pixelPermeter = new double[3];
                        PanoramicImage image = GetPanoramicImage();
                        // For the panorama views, pixels per cm is scaled by the image zoom and
                        // the screen zoom. For example, 50 × 0.5 × 2 gives 50. During Acquisition
                        // the frame value is reported unchanged.
                        if (_status == EFOVStatusEnum.Review &&
                            (_reviewMode == ReviewModeEnum.AutoFitPanorama || _reviewMode == ReviewModeEnum.FullResolutionPanorama))
                        {
                            //fit to render/full resolution
                            pixelPerCM = pixelPerCM * image.ZoomFactor * _zoomScreenFactor.New;
                        }
                        else if (_status == EFOVStatusEnum.Review && _reviewMode == ReviewModeEnum.Zoom)
                        {
                            //zoom
                            pixelPerCM = GetZoomPixelPerCm(pixelPerCM, image);
                        }

                        pixelPermeter[0] = pixelPerCM;		//几何信息中这里应该表达为：像素/cm
                        pixelPermeter[1] = widthpixels;		//render（global）中长度指的是渲染的像素个数
                        pixelPermeter[2] = heightpixels;
                        param = pixelPermeter;
                    }
                    else
                    {
                        ret = ProcessMgr.ParamResult.INVALID;
                    }
                    break;
                // Returns five default vectors.
                case RecordParams.EFOV_REVIEW_TSMAXVALUES_SETTINGS:
                    var tsSets = new DVector3D[5];
                    param = tsSets;
                    break;
                case RecordParams.CURRENT_ZOOM_ORIGO_X:
                    param = _zoomOrigoX;
                    break;
                case RecordParams.CURRENT_ZOOM_ORIGO_Y:
                    param = _zoomOrigoY;
                    break;
                case RecordParams.CURRENT_ZOOM_WIDTH:
                    param = _zoomWidth;
                    break;
                case RecordParams.CURRENT_ZOOM_HEIGHT:
                    param = _zoomHeight;
                    break;
                case RecordParams.CURRENT_ZOOM_ON:
                    param = _zoomOn;
                    break;
                // These report the pending New values, which can differ from what DoManipulate
                // last committed.
                case RecordParams.CURRENT_EFOV_ROTATE_ANGLE:
                    param = _angle.New;
                    break;
                case RecordParams.CURRENT_EFOV_TRANSLATE_MOVE:
                    // ToArray hands out a copy, so the caller cannot change the stored offset.
                    var translate = _translate.New;
                    param = translate?.ToArray();
                    break;
                case RecordParams.CURRENT_EFOV_SCREEN_ZOOM_FACTOR:
                    param = _zoomScreenFactor.New;
                    break;
                // Without a bitmap the size is [0, 0]. Otherwise it is a square whose side is the
                // rounded-up diagonal, the widest extent the image can span under any rotation.
                // Example: 300 × 400 gives 500, and zoom 0.5 with screen zoom 2 gives [500, 500].
                case RecordParams.CURRENT_EFOV_IMAGE_SIZE:
                    PanoramicImage panoramicImage = GetPanoramicImage();
                    if (panoramicImage.Bitmap == IntPtr.Zero)
                    {
                        param = new int[2];
                    }
                    else
                    {
                        var imageWidthLogical = Math.Ceiling(Math.Sqrt(panoramicImage.Width * panoramicImage.Width + panoramicImage.Height * panoramicImage.Height));
                        var imageHeightLogical = imageWidthLogical;

                        var zoomFactorBasedOnLogicalImageSize = panoramicImage.ZoomFactor * _zoomScreenFactor.New;
                        imageWidthLogical *= zoomFactorBasedOnLogicalImageSize;
                        imageHeightLogical *= zoomFactorBasedOnLogicalImageSize;
                        param = new int[2] { (int)imageWidthLogical, (int)imageHeightLogical };
                    }

                    break;
                default:
                    ret = ProcessMgr.ParamResult.INVALID;
                    break;
            }
            return ret;
        }

        //pixelPerCM：PView算法（正常扫描）Pixel/距离比值
        private double GetZoomPixelPerCm(double pixelPerCM, PanoramicImage image)
        {
            // Returns the input unchanged when neither zoom source applies.
            double zoomPixelPerCm = pixelPerCM;
            // hitting button `zoom`
            if (!_zoomFromEndUser && _zoomDescriptor != null)
            {
                //先shrink到render的尺寸，再算pixelPerCM
                int renderedPixelWidth = _zoomBitmapData.PixelWidth, renderedPixelHeight = _zoomBitmapData.PixelHeight;

                double scaleFactorBasedOnRender = 1;
                scaleFactorBasedOnRender = Math.Min(renderedPixelWidth * 1d / _zoomDescriptor.Width,
                    renderedPixelHeight * 1d / _zoomDescriptor.Height);
                zoomPixelPerCm = _zoomDescriptor.PixelPerCM * scaleFactorBasedOnRender;
            }
            else if (_zoomFromEndUser)
            {
                // hitting Zoom
                // factors are zoomFactor,screenZoomFactor,zoomOrigo/Width/Height

                //先计算当前的pixelPerCM
                zoomPixelPerCm = pixelPerCM * image.ZoomFactor * _zoomScreenFactor.New;
                //用户选框根据zoomOrigo、width、height
                double screenWidth = image.ScreenWidth * _zoomWidth;
                double screenHeight = image.ScreenHeight * _zoomHeight;

                double zoomRatio = Math.Max(screenWidth * 1f / _zoomViewPort.Width, screenHeight * 1f / _zoomViewPort.Height);

                zoomPixelPerCm /= zoomRatio;
            }
            return zoomPixelPerCm;
        }

        /// <summary>
        /// Pixels per meter is the viewport width divided by the X component of the stored max
        /// distance and time value. Example: 800 / 0.16 gives 5000. It returns -1 when the value is
        /// absent.
        /// </summary>
        private double GetPixelPerMeter(TimeStamp timeStamp, EfovParameter parameter)
        {
            object param = null;
            if (parameter.OutputProcessCache.TryGetParameter(
                RecordParams.AQD_MAX_DISTANCE_AND_TIME,
                out param,
                timeStamp, ParamCategoryEnum.Common))
            {
                var tsSets = (DVector3D)param;
                var pixelPerMeter = ViewPortWidth(ViewPort) / tsSets.X;
                return pixelPerMeter;
            }
            else
            {
                Logger.WriteLineError("Error when get TSMaxValues from {0}", parameter.OutputProcessCache);
                return -1;
            }

        }

        /// <summary>
        /// Variant used when Acquisition starts, reading the latest value from the output cache for
        /// the given viewport.
        /// </summary>
        private double GetPixelPerMeter(TimeStamp timeStamp, IntRect viewPort, DataModelBase outputProcessCache)
        {
            object param = null;
            outputProcessCache.TryGetParameter(RecordParams.AQD_MAX_DISTANCE_AND_TIME, out param, timeStamp, ParamCategoryEnum.Common);
            var tsSets = (DVector3D)param;

            var pixelPerMeter = ViewPortWidth(viewPort) / tsSets.X;
            return pixelPerMeter;
        }

        /// <summary>
        /// Reads the flag from the first mode record. False when the flag is absent.
        /// </summary>
        private bool IsLinearScan(EfovParameter parameter)
        {
            object linearProbe;
            if (parameter.ModeRecords[0].TryGetParameter(RecordParams.IS_LINEAR_PROBE, out linearProbe))
            {
                return (bool)linearProbe;
            }

            return false;
        }

        protected virtual void OnCheckUpDown()
        {
            CheckUpDown?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnGraphicsReset()
        {
            GraphicsReset?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnRawFrame()
        {
            RawFrame?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Applies one named setting. Zoom rectangle values return SUCCEED, state and manipulation
        /// values return CHANGED, and unknown names return INVALID.
        /// </summary>
        public ProcessMgr.ParamResult SetDmrParam(RecordParams myParamName, EfovParameter parameter, ref object param)
        {
            ProcessMgr.ParamResult ret = ProcessMgr.ParamResult.SUCCEED;
            switch (myParamName)
            {
                case RecordParams.EFOV_REVIEW_TSMAXVALUES_SETTINGS:		//wparam [0]=status(be used)
                    // Array layout: [0] status, [1] review mode, [2] and [3] render width and
                    // height, [4] to [7] the viewport's left, top, right and bottom.
                    var tsmaxvalues = (int[])param;
                    EFOVStatusEnum preStatus = _status, status = (EFOVStatusEnum)tsmaxvalues[0];

                    //Probe Acquisition Review
                    if (status == preStatus && status != EFOVStatusEnum.Review) return ProcessMgr.ParamResult.UNCHANGED;
                    // A repeated status is ignored, except Review, which is processed again so a
                    // new review mode or viewport takes effect.
                    switch (status)
                    {
                        case EFOVStatusEnum.PreRunning:
                            {
                                // The library is created once and kept across sessions until Exit
                                // releases it.
                                if (_pViewLib == null)
                                {
                                    _pViewLib = Alg.PanoramicViewLib();
                                }

                                //保证PViewLib已经被创建，清理，以备下一次使用
                                _pViewLib.Clear();

                                // The previous panorama bitmap is discarded, so the first
                                // Acquisition frame creates one sized to the new viewport.
                                if (_efovBitmapData != null)
                                {
                                    _efovBitmapData.Dispose();
                                    _efovBitmapData = null;
                                }

                                _pViewManipulate.ReleaseImageBuffer(ref _mImage);

                                // Rotation, translation, screen zoom and ROI colour return to
                                // identity values (0, [0, 0], 1 and 0).
                                _angle.Init(0);
                                _translate.Init(new int[2]);
                                _zoomScreenFactor.Init(1);
                                _roiColor.Init(0);
                                parameter.OutputProcessCache.Raise(UpdateIdEnum.DefaultFreeze);

                                // The native PView section is switched on here and switched off
                                // again on Exit.
                                ResourceManager.UpdateNativeSection("PView", "PViewEnable", "true");
                            }
                            break;
                        case EFOVStatusEnum.Acquisition:
                            //EFOV预处理阶段 进入EFOV处理阶段
                            if (preStatus != EFOVStatusEnum.PreRunning)
                            {
                                return ProcessMgr.ParamResult.REFUSE;
                            }
                            // Frame pixels per meter is taken now, from the normal ViewPort,
                            // before the render area is re-initialised.
                            _originalFramePpm = GetPixelPerMeter(TimeStamp.LastTime, ViewPort, parameter.OutputProcessCache);
                            OnCheckUpDown();
                            OnGraphicsReset();
                            {
                                var renderWidth = tsmaxvalues[2];
                                var renderHeight = tsmaxvalues[3];

                                var fullIntRect = new IntRect(0, 0, renderWidth, renderHeight);
                                parameter.RenderManager.Initialize(fullIntRect);
                                _efovViewPort.Left = tsmaxvalues[4];
                                _efovViewPort.Top = tsmaxvalues[5];
                                _efovViewPort.Right = tsmaxvalues[6];
                                _efovViewPort.Bottom = tsmaxvalues[7];
                                // The library starts from an empty state. _pViewStart makes the
                                // next DrawImage set the geometry from a real frame.
                                _pViewLib.Clear();
                                _pViewStart = true;
                                break;
                            }
                        case EFOVStatusEnum.Review:
                            {
                                // With no library and no loaded pixels, the panorama is loaded
                                // from the record. Coming from Acquisition, the running library is
                                // stopped so its image stays fixed.
                                if (_pViewLib == null && _panoramicImageBitmapData == null)
                                {
                                    LoadReplayPanoramicImage(parameter);
                                }
                                else if (_pViewLib != null && preStatus == EFOVStatusEnum.Acquisition)
                                {
                                    _pViewLib.Stop();
                                }

                                ReviewMode = (ReviewModeEnum)tsmaxvalues[1];

                                // RawFrame only raises an event. IsWorking is then false, so
                                // geometry requests return INVALID.
                                if (ReviewMode == ReviewModeEnum.RawFrame)
                                {
                                    OnRawFrame();
                                }
                                else
                                {
                                    OnGraphicsReset();
                                    var renderWidth = tsmaxvalues[2];
                                    var renderHeight = tsmaxvalues[3];
                                    var fullIntRect = new IntRect(0, 0, renderWidth, renderHeight);
                                    parameter.RenderManager.Initialize(fullIntRect);

                                    IntRect viewport = new IntRect(tsmaxvalues[4], tsmaxvalues[5], tsmaxvalues[6], tsmaxvalues[7]);
                                    parameter.RenderManager.SetRenderRegion(parameter.Visualizer, viewport);
                                    // Zoom keeps its viewport separately. Its bitmap is created on
                                    // the first Zoom request only.
                                    if (ReviewMode == ReviewModeEnum.Zoom)
                                    {
                                        _zoomViewPort = viewport;
                                        if (_zoomBitmapData == null)
                                        {
                                            _zoomBitmapData = new BitmapInfo(parameter.Visualizer, 4);
                                            _zoomBitmapData.Resize(_zoomViewPort.Width, _zoomViewPort.Height);

                                        }
                                    }
                                    else if (ReviewMode == ReviewModeEnum.AutoFitPanorama || ReviewMode == ReviewModeEnum.FullResolutionPanorama)
                                    {
                                        // for replay after exit pview
                                        if (!(parameter.Record is LiveRecord))
                                        {
                                            var ratio = _replayPanoramicImage.Width * 1d / viewport.Width;
                                            var ratio1 = _replayPanoramicImage.Height * 1d / viewport.Height;
                                            var maxRatio = Math.Max(ratio, ratio1);
                                            var zoomFactor = Math.Max(0, Math.Min(1, 1 / maxRatio));

                                            // Screen buffer holds viewport width × height pixels
                                            // of 4 bytes. DrawImage copies exactly that many bytes
                                            // out of it.
                                            var totalLength = viewport.Width * viewport.Height *
                                                              Marshal.SizeOf(typeof(RGBQUAD));
                                            if (_panoramicImageScreenData == null)
                                            {
                                                _panoramicImageScreenData = new NativeArray(0);
                                            }

                                            _panoramicImageScreenData.Resize(totalLength);

                                            _replayPanoramicImage.ZoomFactor = zoomFactor;
                                            _replayPanoramicImage.ScreenWidth = viewport.Width;
                                            _replayPanoramicImage.ScreenHeight = viewport.Height;
                                            // ScreenImage is moved off the deserialized pixels,
                                            // which stay as the Bitmap source. The first
                                            // DoManipulate pass then fills this buffer.
                                            _replayPanoramicImage.ScreenImage = _panoramicImageScreenData.Start;
                                        }
                                        _efovViewPort = viewport;
                                        if (_efovBitmapData == null)
                                        {
                                            _efovBitmapData = new BitmapInfo(parameter.Visualizer, 4);
                                            _efovBitmapData.Resize(_efovViewPort.Width, _efovViewPort.Height);
                                        }
                                    }
                                }
                            }

                            break;
                        case EFOVStatusEnum.Exit:
                            DisableEFOVFunction(parameter);
                            ResourceManager.UpdateNativeSection("PView", "PViewEnable", "false");
                            break;
                    }
                    // Reached only by branches that did not return early.
                    _status = status;		//此处直接改，算法的需要，需重新开始接收图像数据，更新图像集合等。
                    ret = ProcessMgr.ParamResult.CHANGED;
                    break;
                case RecordParams.CURRENT_ZOOM_ORIGO_X:
                    _zoomOrigoX = (float)param;
                    break;
                case RecordParams.CURRENT_ZOOM_ORIGO_Y:
                    _zoomOrigoY = (float)param;
                    break;
                case RecordParams.CURRENT_ZOOM_WIDTH:
                    _zoomWidth = (float)param;
                    break;
                case RecordParams.CURRENT_ZOOM_HEIGHT:
                    _zoomHeight = (float)param;
                    break;
                case RecordParams.CURRENT_ZOOM_ON:
                    // reset zoom parameter
                    var settings = (bool[])param;
                    if (settings.Length == 1)
                    {
                        _zoomOn = settings[0];
                        _zoomFromEndUser = true;
                    }
                    else if (settings.Length == 2)
                    {
                        _zoomOn = settings[0];
                        _zoomFromEndUser = settings[1];
                    }
                    ret = ProcessMgr.ParamResult.CHANGED;
                    break;
                case RecordParams.CURRENT_EFOV_ROTATE_ANGLE:
                    // Stored as pending values; DoManipulate commits and applies them on the next
                    // review draw.
                    _angle.New = (float)param;
                    ret = ProcessMgr.ParamResult.CHANGED;
                    break;
                case RecordParams.CURRENT_EFOV_TRANSLATE_MOVE:
                    _translate.New = (int[])param;
                    ret = ProcessMgr.ParamResult.CHANGED;
                    break;
                case RecordParams.CURRENT_EFOV_SCREEN_ZOOM_FACTOR:
                    _zoomScreenFactor.New = (float)param;
                    ret = ProcessMgr.ParamResult.CHANGED;
                    break;
                default:
                    ret = ProcessMgr.ParamResult.INVALID;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Stores the library's current panorama together with the frame pixels per meter. Without
        /// a library nothing is written.
        /// </summary>
        public void SavePanoramicImageDescriptor(Record record)
        {
            if ((_status == EFOVStatusEnum.Acquisition || _status == EFOVStatusEnum.Review) && _pViewLib != null)
            {
                var curImage = _pViewLib.GetImage();
                var pSerializer = new PanoramicImageStorage();
                var storageBuff = pSerializer.Serialize(curImage, _originalFramePpm);
                record.SetParameter(ParamCategoryEnum.Common, RecordParams.CURRENT_EFOV_IMAGE_RAW_DATA, storageBuff);
            }
        }

        /// <summary>
        /// With start set and an active session, settings are written. Without start, they are
        /// removed. With start but no active session, nothing is written.
        /// </summary>
        public void SetConnFileSave(EfovParameter parameter, bool start)
        {
            var category = ParamCategoryEnum.Common;
            var renderRecord = parameter.ModeRecords[0].RenderRecord;
            //Save rotate angle, translate pixels, zoom factor into ModeRecords
            if (start && (_status == EFOVStatusEnum.Acquisition || _status == EFOVStatusEnum.Review))
            {
                //以下参数是不相同的
                renderRecord.SetParameter(category, RecordParams.CURRENT_ZOOM_ON, _zoomOn);
                // A missing or wrongly sized offset is stored as [0, 0].
                var translate = _translate.New?.ToArray();
                if (translate?.Length != 2)
                {
                    translate = new int[2];
                }
                renderRecord.SetParameter(category, RecordParams.CURRENT_EFOV_ROTATE_ANGLE, _angle.New);
                renderRecord.SetParameter(category, RecordParams.CURRENT_EFOV_TRANSLATE_MOVE, translate);
                renderRecord.SetParameter(category, RecordParams.CURRENT_EFOV_SCREEN_ZOOM_FACTOR, _zoomScreenFactor.New);

                // The zoom bitmap's pixels and pixels per cm are stored. LoadReplayPanoramicImage
                // later restores them into _zoomDescriptor for the button zoom path.
                if (_zoomOn)
                {
                    // to be pixels in cm on current render size.
                    var pixelPerCM = _originalFramePpm / 100;

                    var zoomDescriptor = new PViewZoomDescriptor()
                    {
                        Width = _zoomBitmapData.PixelWidth,
                        Height = _zoomBitmapData.PixelHeight,
                        Buffer = _zoomBitmapData.BackBuffer,
                        PixelPerCM = GetZoomPixelPerCm(pixelPerCM, GetPanoramicImage())
                    };

                    var descriptorBytes = zoomDescriptor.ToByte();
                    renderRecord.SetParameter(category, RecordParams.CURRENT_EFOV_ZOOM_RAW_DATA, descriptorBytes);
                }
                else
                {
                    renderRecord.SetParameter(category, RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_ZOOM_RAW_DATA);
                }

                //Mark whether config record is efov or not
                parameter.Record.SetParameter(ParamCategoryEnum.Common, RecordParams.CURRENT_EFOV_IMAGE_CONFIGURATION_MARK, ReviewMode);
                SavePanoramicImageDescriptor(parameter.Record);
            }
            else if (!start)
            {
                renderRecord.SetParameter(category, RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_ZOOM_ON);
                renderRecord.SetParameter(category, RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_ROTATE_ANGLE);
                renderRecord.SetParameter(category, RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_TRANSLATE_MOVE);
                renderRecord.SetParameter(category, RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_SCREEN_ZOOM_FACTOR);
                renderRecord.SetParameter(category, RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_ZOOM_RAW_DATA);
                parameter.Record.SetParameter(category, RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_IMAGE_CONFIGURATION_MARK);
                // Raw panorama data is removed only from live records, matching
                // DisableEFOVFunction.
                if (parameter.Record is LiveRecord)
                {
                    parameter.Record.SetParameter(category, RecordParams.REMOVE_PARAMETER, RecordParams.CURRENT_EFOV_IMAGE_RAW_DATA);
                }
            }
        }

        /// <summary>
        /// DefaultFreeze is raised only while in PreRunning.
        /// </summary>
        public void StartGeometryCallback(EfovParameter parameter)
        {
            if (_status == EFOVStatusEnum.PreRunning)
            {
                parameter.OutputProcessCache.Raise(UpdateIdEnum.DefaultFreeze);
            }
        }

        /// <summary>
        /// Gives the library the frame and screen sizes, depth and probe type. It returns false
        /// when a depth offset is missing or an exception occurs, and true when there is no
        /// library.
        /// </summary>
        private bool UpdatePanoramicAlgorithmImageGeometry(NativeArray rgbdata, EfovParameter parameter)
        {
            object param = null;
            var pixelPerMeter = GetPixelPerMeter(parameter.DataMgrTimeStamp, parameter);
            var geometryinfo = new ImageGeometryInfo();
            try
            {
                geometryinfo.image = rgbdata.Start;
                var viewPortWidth = ViewPortWidth(ViewPort);
                var viewPortHeight = ViewPortHeight(ViewPort);

                geometryinfo.imageWidth = viewPortWidth;
                geometryinfo.imageHeigth = viewPortHeight;

                geometryinfo.screenWidth = _efovViewPort.Width;
                geometryinfo.screenHeight = _efovViewPort.Height;

                // Both depth offsets come from the first input cache at the data manager
                // timestamp. A missing offset stops initialisation.
                if (!parameter.InputProcessCaches[0].TryGetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_START, out param,
                    parameter.DataMgrTimeStamp, ParamCategoryEnum.Common))
                {
                    return false;
                }

                var imageRawDepthOffsetStart = (double)param * pixelPerMeter;

                if (!parameter.InputProcessCaches[0].TryGetParameter(RecordParams.IMAGE_RAW_DEPTH_OFFSET_END, out param,
                    parameter.DataMgrTimeStamp, ParamCategoryEnum.Common))
                {
                    return false;
                }

                var imageRawDepthOffsetEnd = (double)param * pixelPerMeter;

                // The pixelPerMeter factor cancels, so depth is (end − start) × 100. For example,
                // offsets 0.01 and 0.09 give 8.
                geometryinfo.depth = (imageRawDepthOffsetEnd - imageRawDepthOffsetStart) / pixelPerMeter * 100d;

                var isLinearProbe = IsLinearScan(parameter);
                if (isLinearProbe)
                {
                    geometryinfo.probeType = ProbeType.Linear;
                }
                else
                {
                    // Probe types starting with "Sector" become Sector. Anything else, including a
                    // missing value, becomes Curve.
                    var currentProbeType = parameter.Record.GetDirectValue(RecordParams.IMAGING_PROBE_TYPE, string.Empty);
                    geometryinfo.probeType = currentProbeType.StartsWith("Sector") ? ProbeType.Sector : ProbeType.Curve;
                }

                if (_pViewLib != null)
                {
                    return _pViewLib.Initialize(geometryinfo);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("UpdatePanoramicAlgorithmImageGeometry {0}", ex);
                return false;
            }
        }

        protected int ViewPortHeight(IntRect viewPort)
        {
            return viewPort.Bottom - viewPort.Top;
        }

        protected int ViewPortWidth(IntRect viewPort)
        {
            return viewPort.Right - viewPort.Left;
        }

        private void UpdateEfovBitmapData(double roiX, double roiY, IntPtr bitmapData, int bitmapWidth, int bitmapHeight, bool updown, IRenderManager renderManager)
        {
            var efovViewPortWidth = _efovViewPort.Right - _efovViewPort.Left;
            var efovViewPortHeight = _efovViewPort.Bottom - _efovViewPort.Top;

            int renderStartX;
            if (bitmapWidth > efovViewPortWidth)
            {
                renderStartX = (int)(bitmapWidth * roiX - efovViewPortWidth / 2d);
                renderStartX = Math.Min(Math.Max(0, renderStartX), bitmapWidth - efovViewPortWidth);
            }
            else
            {
                renderStartX = (bitmapWidth - efovViewPortWidth) / 2;
            }

            int renderStartY;
            if (bitmapHeight > efovViewPortHeight)
            {
                renderStartY = (int)(bitmapHeight * roiY - efovViewPortHeight / 2d);
                renderStartY = Math.Min(Math.Max(0, renderStartY), bitmapHeight - efovViewPortHeight);
            }
            else
            {
                renderStartY = (bitmapHeight - efovViewPortHeight) / 2;
            }

            var rowIndex = 0;
            var rowMultipler = 1;
            if (updown)
            {
                rowMultipler = -1;
                rowIndex = efovViewPortHeight - 1;
            }

            unsafe
            {
                var bitmapDataPtr = (byte*)_efovBitmapData.BackBuffer.Start;
                var bitmapRGB = (RGBQUAD*)bitmapData;
                for (var y = renderStartY; y < renderStartY + efovViewPortHeight; y++)
                {
                    var p = 0;

                    var rowOffset = rowIndex * efovViewPortWidth * 4;
                    rowIndex += rowMultipler;

                    for (var x = renderStartX; x < renderStartX + efovViewPortWidth; x++)
                    {
                        if (y >= 0 && y < bitmapHeight && x >= 0 && x < bitmapWidth)
                        {
                            var rgb = bitmapRGB[y * bitmapWidth + x];

                            bitmapDataPtr[rowOffset + p++] = rgb.rgbBlue;
                            bitmapDataPtr[rowOffset + p++] = rgb.rgbGreen;
                            bitmapDataPtr[rowOffset + p++] = rgb.rgbRed;
                            bitmapDataPtr[rowOffset + p++] = 255;
                        }
                        else
                        {
                            bitmapDataPtr[rowOffset + p++] = 0;
                            bitmapDataPtr[rowOffset + p++] = 0;
                            bitmapDataPtr[rowOffset + p++] = 0;
                            p++;
                        }
                    }
                }
            }

            _efovBitmapData.UpdateToRender(true, renderManager, 0d);

            _panoramicImageRenderStartX = renderStartX;
            _panoramicImageRenderStartY = renderStartY;
        }
        /// <summary>
        /// Copies the library's screen image into _efovBitmapData. It is cropped when larger than
        /// the viewport and centred with black borders when smaller.
        /// </summary>
        private void UpdateEfovBitmapData(PanoramicImage image, bool updown, IRenderManager renderManager)
        {
            var bitmapWidth = image.ScreenWidth;
            var bitmapHeight = image.ScreenHeight;
            var bitmapData = image.ScreenImage;

            var efovViewPortWidth = _efovViewPort.Right - _efovViewPort.Left;
            var efovViewPortHeight = _efovViewPort.Bottom - _efovViewPort.Top;

            int renderStartX;
            if (bitmapWidth > efovViewPortWidth)
            {
                //计算渲染区域的左上角坐标
                var roiX = 0;
                // With roiX fixed at 0, the start is −width/2, which the clamp raises to 0. For
                // example, a 1200-pixel image in an 800-pixel viewport shows columns 0 to 799.
                renderStartX = (int)(bitmapWidth * roiX - efovViewPortWidth / 2d);
                renderStartX = Math.Min(Math.Max(0, renderStartX), bitmapWidth - efovViewPortWidth);
            }
            else
            {
                // A negative start centres a narrower image. For example, 600 in 800 gives −100,
                // leaving 100 black columns on each side.
                renderStartX = (bitmapWidth - efovViewPortWidth) / 2;
            }

            int renderStartY;
            if (bitmapHeight > efovViewPortHeight)
            {
                var roiY = 0;
                renderStartY = (int)(bitmapHeight * roiY - efovViewPortHeight / 2d);
                renderStartY = Math.Min(Math.Max(0, renderStartY), bitmapHeight - efovViewPortHeight);
            }
            else
            {
                renderStartY = (bitmapHeight - efovViewPortHeight) / 2;
            }

            var rowIndex = 0;
            var rowMultipler = 1;
            // When flipped, destination rows are written from the bottom up, which mirrors the
            // image vertically.
            if (updown)
            {
                rowMultipler = -1;
                rowIndex = efovViewPortHeight - 1;
            }

            unsafe
            {
                //写入到FullResolution图像中
                var bitmapDataPtr = (byte*)_efovBitmapData.BackBuffer.Start;
                //源panoramic图像
                var bitmapRGB = (RGBQUAD*)bitmapData;
                for (var y = renderStartY; y < renderStartY + efovViewPortHeight; y++)
                {
                    var p = 0;

                    // The destination is tightly packed at viewport width × 4 bytes per row, which
                    // matches how DrawImage sizes the bitmap.
                    var rowOffset = rowIndex * efovViewPortWidth * 4;
                    rowIndex += rowMultipler;

                    for (var x = renderStartX; x < renderStartX + efovViewPortWidth; x++)
                    {
                        // Inside the source, pixels are written as blue, green, red with alpha
                        // 255. Outside it, they are written black and the alpha byte is skipped.
                        if (y >= 0 && y < bitmapHeight && x >= 0 && x < bitmapWidth)
                        {
                            var rgb = bitmapRGB[y * bitmapWidth + x];

                            bitmapDataPtr[rowOffset + p++] = rgb.rgbBlue;
                            bitmapDataPtr[rowOffset + p++] = rgb.rgbGreen;
                            bitmapDataPtr[rowOffset + p++] = rgb.rgbRed;
                            bitmapDataPtr[rowOffset + p++] = 255;
                        }
                        else
                        {
                            bitmapDataPtr[rowOffset + p++] = 0;
                            bitmapDataPtr[rowOffset + p++] = 0;
                            bitmapDataPtr[rowOffset + p++] = 0;
                            p++;
                        }

                    }
                }
            }
            _efovBitmapData.UpdateToRender(true, renderManager, 0d);
        }

        //需在MainWindowsControl对应的视图查找正确的_efov实例获取处理参数、状态
        public void GetStateFromDataMgr(EfovParameter parameter)
        {
            // Restores settings from the records. Rotation, translation, screen zoom and zoom on
            // come from the render record's Common category; the zoom rectangle comes from the
            // mode record's PlayFreeze category. Keys that are absent leave the current values in
            // place.
            var category = ParamCategoryEnum.Common;
            var mode = parameter.ModeRecords[0];
            var renderRecord = mode.RenderRecord;

            ParamDeserialize(category, renderRecord, RecordParams.CURRENT_ZOOM_ON, ref _zoomOn);
            ParamDeserialize(category, renderRecord, RecordParams.CURRENT_EFOV_ROTATE_ANGLE, ref _angle);
            ParamDeserialize(category, renderRecord, RecordParams.CURRENT_EFOV_TRANSLATE_MOVE, ref _translate);
            ParamDeserialize(category, renderRecord, RecordParams.CURRENT_EFOV_SCREEN_ZOOM_FACTOR, ref _zoomScreenFactor);

            category = ParamCategoryEnum.PlayFreeze;
            ParamDeserialize(category, mode, RecordParams.CURRENT_ZOOM_ORIGO_X, ref _zoomOrigoX);
            ParamDeserialize(category, mode, RecordParams.CURRENT_ZOOM_ORIGO_Y, ref _zoomOrigoY);
            ParamDeserialize(category, mode, RecordParams.CURRENT_ZOOM_WIDTH, ref _zoomWidth);
            ParamDeserialize(category, mode, RecordParams.CURRENT_ZOOM_HEIGHT, ref _zoomHeight);

        }

        /// <summary>
        /// Only New is set, so a restored value takes effect when DoManipulate next commits it.
        /// </summary>
        private void ParamDeserialize<T>(ParamCategoryEnum category, DataModelBase handle, RecordParams name, ref ProcessUnitParam<T> defaltValue)
        {
            T param;
            if (handle.TryGetParameter(name, out param, TimeStamp.LastTime, category))
            {
                defaltValue.New = param;
            }
        }


        private void ParamDeserialize<T>(ParamCategoryEnum category, DataModelBase handle, RecordParams name, ref T defaltValue)
        {
            T param;
            if (handle.TryGetParameter(name, out param, TimeStamp.LastTime, category))
            {
                defaltValue = param;
            }
        }

        private void LoadReplayPanoramicImage(EfovParameter parameter)
        {
            //review data
            byte[] curPanoramicImageBuffer;
            // The native pixel block comes back in _panoramicImageBitmapData and is owned by this
            // class until DisableEFOVFunction disposes it.
            if (parameter.Record.TryGetParameter(ParamCategoryEnum.Common, RecordParams.CURRENT_EFOV_IMAGE_RAW_DATA, out curPanoramicImageBuffer) && curPanoramicImageBuffer != null)
            {
                var pSerializer = new PanoramicImageStorage();
                PanoramicImageHeader header;
                var imageDeserialized = pSerializer.Deserialize(curPanoramicImageBuffer, out header,
                    out _panoramicImageBitmapData);

                if (imageDeserialized)
                {
                    _originalFramePpm = header.FramePPM;
                    // Screen and bitmap both start as the full-size stored pixels. Review then
                    // points the screen at a viewport-sized buffer.
                    _replayPanoramicImage = new PanoramicImage()
                    {
                        Bitmap = _panoramicImageBitmapData.Start,
                        Width = header.Width,
                        Height = header.Height,
                        ScreenImage = _panoramicImageBitmapData.Start,
                        ScreenWidth = header.Width,
                        ScreenHeight = header.Height,
                        TotalLength = header.TotalLength
                    };
                    // screen data is not null once it's updated by resize
                    _replayFirstNeedFitToScreen = true;
                }
                else
                {
                    Logger.WriteLineWarning($"LoadReplayPanoramicImage Failed. Header Version:{header.Version}");
                }
            }

            // The stored zoom image is loaded whether or not the panorama itself was restored.
            var modeRecord = parameter.ModeRecords[0];
            var renderRecord = modeRecord.RenderRecord;
            curPanoramicImageBuffer = null;
            if (renderRecord.TryGetParameter(ParamCategoryEnum.Common, RecordParams.CURRENT_EFOV_ZOOM_RAW_DATA,
                    out curPanoramicImageBuffer) && curPanoramicImageBuffer != null)
            {
                _zoomDescriptor = PViewZoomDescriptor.FromByte(curPanoramicImageBuffer);
            }
        }

        private ScreenAffineInfo PrepareAffineParam()
        {
            // Uses committed Current values. For example, 90 degrees becomes π/2 radians, and a
            // missing offset becomes [0, 0].
            var translate = _translate.Current?.ToArray();
            if (translate?.Length != 2)
            {
                translate = new int[2];
            }

            var result = new ScreenAffineInfo()
            {
                angle = _angle.Current * (Math.PI / 180d),
                screenZoomFactor = _zoomScreenFactor.Current,
                translationX = translate[0],
                translationY = translate[1]
            };
            return result;
        }

        private RoiScreenZoomInfo PrepareZoomParam()
        {
            // The zoom rectangle is passed as ratios of the source, and the output size is the
            // zoom viewport.
            var result = new RoiScreenZoomInfo()
            {
                startXRatio = _zoomOrigoX,
                startYRatio = _zoomOrigoY,
                widthRatio = _zoomWidth,
                heightRatio = _zoomHeight,
                roiScreenWidth = _zoomViewPort.Width,
                roiScreenHeight = _zoomViewPort.Height
            };
            return result;
        }
    }
}
