/*
 * Wraps the native prenatal inference library behind the VFetus proxy interface. A manager handle,
 * a guidance pipeline handle and a measure module handle are kept in static fields, so every
 * instance shares them. The constructor creates the manager. CreateAiModel then picks a license
 * file, matches it, builds the pipeline and, if that works, loads the measure model. StartInfer
 * and ShutDownInfer run and stop the pipeline, and DestroyAiModel tears down the pipeline and then
 * the measure module. The image and measure calls pass the shared handles straight to native code,
 * so they rely on CreateAiModel having set them up first.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// VFetus 接口函数的 proxy 类，主要用于包装cpp接口的调用。
    /// </summary>
    internal class VFetusProxy : IVFetusProxy, IDisposable
    {
        #region Public interface to external module

        /// <summary>
        /// VFetus 智能引导是否可用
        /// </summary>
        public bool InferEnabled => _isEnableInfer; 

        /// <summary>
        /// VFetus 指定切面测量是否可用
        /// </summary>
        public bool MeasureEnabled => _isEnableMeasure;

        /// <summary>
        /// VFetus 智能引导是否开启
        /// </summary>
        public bool InferStarted => _startInfer;

        #endregion

        #region Const and Read-Only variables

        /// <summary>
        /// VFetus 临时缓存目录
        /// </summary>
        private string VFetusCachePath => Path.Combine(VFetusResourcePath, "Cache");

        /// <summary>
        /// VFetus 专业版的license文件保存路径
        /// </summary>
        private string VFetusProfessionalLicensePath => Path.Combine(VFetusResourcePath, "License", "LICENSE_RayOBNav");

        /// <summary>
        /// VFetus 体验版的license文件保存路径
        /// </summary>
        private string VFetusSampleLicensePath => Path.Combine(VFetusResourcePath, "License", "LICENSE_RayOBNavBase");

        /// <summary>
        /// VFetus 智能导航模型文件路径
        /// </summary>
        private string PlaneInferModelPath => Path.Combine(ServiceManager.RootPath, "VFetus", "models", "model_RayOBNav_alsaren.pb");

        /// <summary>
        /// VFetus 指定切面测量模型文件路径
        /// </summary>
        private string MeasureModelPath => Path.Combine(ServiceManager.RootPath, "VFetus", "models", "model_OBMea_Alsaren.pb");

        /// <summary>
        /// 是否VFetus的调试开关
        /// </summary>
        private bool VFetusDebug => ResourceManager.GetValue<bool>("FactoryDebug", "VFetusDebug", false);

        /// <summary>
        /// Every DllImport below loads its entry point from this library.
        /// </summary>
        internal const string LibName = "AIPrenatalInferLib.dll";

        /// <summary>
        /// These flags are static like the handles, so every instance reports and changes the same
        /// state.
        /// </summary>
        private static bool _startInfer = false;
        /// <summary>
        /// Read only by InitialMeasure; nothing in this class changes it from true.
        /// </summary>
        private bool _supportMeasure = true;
        private static bool _isEnableInfer = false;
        private static bool _isEnableMeasure = false;

        /// <summary>
        /// Zero means the handle has not been created or has been released. Each create and destroy
        /// path checks this before acting.
        /// </summary>
        private static IntPtr _handler = IntPtr.Zero;          //外部所有接口的管理类指针
        private static IntPtr _inferPipeline = IntPtr.Zero;    //智能引导接口指针 
        private static IntPtr _measureModuleHandler = IntPtr.Zero;    //智能测量接口指针 

        /// <summary>
        /// The cache directory and both license paths are built on this fixed root. The model paths
        /// are built on ServiceManager.RootPath instead.
        /// </summary>
        private const string VFetusResourcePath = @"D:\VMind";

        /// <summary>
        /// Worked out once when the type is initialized, from the logger directory at that time.
        /// </summary>
        private static readonly string LogPath = Path.Combine(Logger.Directory, "VMind");

        #endregion

        #region Native interface

        /// <summary>
        /// Returns a zero pointer when it fails; the constructor and CheckLicense treat zero as
        /// failure.
        /// </summary>
        [DllImport(LibName, EntryPoint = "PIA_CreateAIPrenatalInferManager")]
        public static extern IntPtr PIA_CreateAIPrenatalInferManager();

        [DllImport(LibName, EntryPoint = "PIA_ReleaseAIPrenatalInferManager")]
        public static extern void PIA_ReleaseAIPrenatalInferManager(IntPtr pHandle);

        [DllImport(LibName, EntryPoint = "PIA_MatchInferLicense")]
        public static extern int PIA_MatchInferLicense(IntPtr pHandle, string licensePath);

        /// <summary>
        /// The native side writes the new pipeline pointer through the out parameter;
        /// CreateInferPipeline passes the static field for it directly.
        /// </summary>
        [DllImport(LibName, EntryPoint = "PIA_CreateInferPipeline")]
        public static extern int PIA_CreateInferPipeline(IntPtr pHandle, string licensePath, string modelPath, string cacheDir, string logPath, out IntPtr inferPipeline);

        [DllImport(LibName, EntryPoint = "PIA_DestroyInferPipeline")]
        public static extern int PIA_DestroyInferPipeline(IntPtr pHandle, IntPtr inferPipeline);

        [DllImport(LibName, EntryPoint = "PIA_StartInfer")]
        public static extern int PIA_StartInfer(IntPtr pHandle, IntPtr inferPipeline);

        [DllImport(LibName, EntryPoint = "PIA_ShutDown")]
        public static extern int PIA_ShutDown(IntPtr pHandle, IntPtr inferPipeline);

        /// <summary>
        /// With default P/Invoke marshaling, the string goes as an ANSI char pointer and each bool
        /// as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(LibName, EntryPoint = "PIA_PushImage")]
        public static extern int PIA_PushImage(IntPtr pHandle, IntPtr inferPipeline, IntPtr imageDataPtr, int imageWidth, int imageHeight, string stage, bool verticalFlip, bool horizontalFlip, double frameTime);

        [DllImport(LibName, EntryPoint = "PIA_GetOut")]
        public static extern int PIA_GetOut(IntPtr pHandle, IntPtr inferPipeline, IntPtr obNavOut);

        [DllImport(LibName, EntryPoint = "PIA_DestroyOBNavImage")]
        public static extern int PIA_DestroyOBNavImage(IntPtr pHandle, IntPtr obNavOut);

        [DllImport(LibName, EntryPoint = "PIA_InferSingleImage")]
        public static extern int PIA_InferSingleImage(IntPtr pHandle, IntPtr inferPipeline, IntPtr imageDataPtr, int imageWidth, int imageHeight, string stage, bool verticalFlip, bool horizontalFlip, double frameTime, IntPtr obNavOut);

        /// <summary>
        /// The measure module has its own handle, separate from the manager. Its release call takes
        /// only that handle.
        /// </summary>
        [DllImport(LibName, EntryPoint = "PIA_CreateMeasureModule")]
        public static extern IntPtr PIA_CreateMeasureModule();

        [DllImport(LibName, EntryPoint = "PIA_ReleaseMeasureModule")]
        public static extern void PIA_ReleaseMeasureModule(IntPtr pHandle);

        [DllImport(LibName, EntryPoint = "PIA_MatchMeasureLicense")]
        public static extern int PIA_MatchMeasureLicense(IntPtr pHandle, string licensePath, string logDir);

        [DllImport(LibName, EntryPoint = "PIA_InitGraphForMeasure")]
        public static extern int PIA_InitGraphForMeasure(IntPtr pHandle, IntPtr measureHandle, string modelPath);

        [DllImport(LibName, EntryPoint = "PIA_ApplyMeasure")]
        public static extern int PIA_ApplyMeasure(IntPtr pHandle, IntPtr measureHandle, IntPtr imageSrc, int width, int height, bool verticalFlip, int classType, float[] measureInfo, IntPtr result);

        #endregion

        /// <summary>
        /// 创建外部所有接口的管理类
        /// </summary>
        public VFetusProxy()
        {
            // The handle is static, so only the first instance, or the first one after Dispose,
            // creates a manager.
            if (_handler == IntPtr.Zero)
            {
                _handler = PIA_CreateAIPrenatalInferManager();
            }
        }

        /// <summary>
        /// 释放外部所有接口的管理类
        /// </summary>
        public void Dispose()
        {
            // Releases the manager shared by all instances and zeroes it, so the next constructor
            // creates a new one.
            if (_handler != IntPtr.Zero)
            {
                PIA_ReleaseAIPrenatalInferManager(_handler);
                _handler = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 检测指定的VFetus授权文件是否有效
        /// 主要用于授权测试使用，非正常数据采集调用
        /// </summary>
        /// <param name="licensePath">授权文件保存路径</param>
        /// <returns>检测结果</returns>
        public static int CheckLicense(string licensePath)
        {
            // 如果 dongle 中含有 VFetus_Advance 成员，则必须导入专业版
            bool dongleHasVFetusAdvanced = 1 == ResourceManager.GetValue<int>("Product-OptionalFeatures", "SupportVFetus_Advance", 0);
            // Checks only the file name prefix. The null-conditional and the == true together turn
            // a null file name into false.
            bool isLicenseOfBaseVersion = Path.GetFileName(licensePath)?.StartsWith(@"LICENSE_RayOBNavBase") == true;
            if (dongleHasVFetusAdvanced && isLicenseOfBaseVersion) // 要求专业版，但是传入了体验版
            {
                Logger.WriteLineError($"VFetus License Error: Dongle has enabled professional feature, but license is base version; Need import professional license.");
                return (int)InferErrCode.VMind_Need_Professional_License;
            }

            // Uses a temporary manager of its own, so the check never touches the shared _handler
            // or the pipeline.
            IntPtr handler = PIA_CreateAIPrenatalInferManager();
            // Stays -1 when the temporary manager cannot be created, and that is what gets
            // returned.
            int result = -1;

            if (handler != IntPtr.Zero)
            {
                // Validates the file with the measure license check, not the guidance check.
                result = PIA_MatchMeasureLicense(handler, licensePath, LogPath);
                if (result != 0)
                {
                    Logger.WriteLineError($"VMind OB: Match measure license failed, errCode={result}, licensePath={licensePath}");
                }
                else
                {
                    Logger.ForceWriteLine($"VMind OB: Match measure license success, licensePath={licensePath}");
                }

                //销毁handler
                PIA_ReleaseAIPrenatalInferManager(handler);
            }

            return result;
        }

        /// <summary>
        /// 创建VFetus的智能引导和指定切面测量模型，用于进入定标或者检查页时，预先加载VFetus的推理模块，
        /// 加快检查下的智能引导的使用（避免CPU被占用，导致进入检查界面时切面过度时间较长，使用体验下降）
        /// </summary>
        /// <returns>错误码</returns>
        public InferErrCode CreateAiModel()
        {
            // Returns at once only when both features are up. If guidance works but measure
            // failed, a later call tries the measure setup again.
            if (_isEnableMeasure && _isEnableInfer)
            {
                return InferErrCode.Success;
            }

            // Cleared before any setup, so after a rebuild StartInfer has to be called again.
            _startInfer = false;

            //检查管理类是否创建成功
            if (_handler == IntPtr.Zero)
            {
                // Without a manager no license or pipeline call can be made, so guidance is marked
                // unavailable.
                _isEnableInfer = false;
                Logger.WriteLineError($"VFetus: CreateAIPrenatalInferManager failed");
                return InferErrCode.ALSAREN_INFER_FAILED;
            }

            // Delta is read at two points so the memory logged can be split between the pipeline
            // and the measure model.
            MemoryMonitor monitor = new MemoryMonitor();

            //创建智能引导model
            var errCode = CreateInferPipeline();
            // When the pipeline fails, measure setup is skipped, since InitialMeasure needs
            // guidance to be enabled.
            if (errCode != InferErrCode.Success)
            {
                Logger.WriteLineError($"VFetus: CreateInferPipeline failed, errorCode={errCode}");
                return errCode;
            }

            // Memory grown by the pipeline alone.
            double preMemory = monitor.Delta;

            // A measure failure does not change the result; CreateAiModel still returns Success,
            // and MeasureEnabled stays false.
            InitialMeasure();

            // Example: Delta reads 120 MB after the pipeline and 150 MB after measure setup,
            // giving a plane delta of 120 and a measure delta of 30.
            double measureMemory = monitor.Delta - preMemory;
            Logger.ForceWriteLineIf(VFetusDebug, $"VFetus: CreateAiModel, Mem Delta={monitor.Delta:F1}MB, plane Delta={preMemory:F1}MB, Measure Delta={measureMemory:F2}MB");
            return InferErrCode.Success;
        }

        /// <summary>
        /// 销毁VFetus的智能引导和指定切面测量模型，用于退出检查界面时释放VFetus的推理模块，
        /// 降低内存的使用
        /// </summary>
        public void DestroyAiModel()
        {
            // Returns early only when guidance is disabled; otherwise the pipeline is destroyed
            // first, then the measure module.
            if (!_isEnableInfer) //已处于非启用状态，则不用重复操作
                return;

            //销毁智能引导类
            DestroyInferPipeline();

            //销毁智能测量类
            DestroyMeasureModule();
        }

        /// <summary>
        /// 开启VFetus的智能引导功能
        /// </summary>
        public void StartInfer()
        {
            // A failed or missing pipeline leaves _isEnableInfer false, so this also stops a start
            // on a zero pipeline handle.
            if (!_isEnableInfer || _startInfer) //model未创建成功，或者模型已开启，则忽律开启指令
                return;

            int errCode = PIA_StartInfer(_handler, _inferPipeline);
            // Marked as started only when the native call returns 0.
            _startInfer = errCode == 0;
            if (!_startInfer)
                Logger.WriteLineError($"VFetus: StartInfer failed. errCode={errCode}");
            else
                Logger.ForceWriteLineIf(VFetusDebug, "VFetus: StartInfer success");
        }

        /// <summary>
        /// 关闭VFetus的智能引导功能
        /// </summary>
        public void ShutDownInfer()
        {
            // Does nothing when guidance was never started, so calling it twice is harmless.
            if (_inferPipeline != IntPtr.Zero && _startInfer) //model已开启
            {
                // The native return code is not checked; the flag is cleared in any case.
                PIA_ShutDown(_handler, _inferPipeline);
                _startInfer = false;
                Logger.ForceWriteLineIf(VFetusDebug, "VFetus: ShutDownInfer!");
            }
        }

        /// <summary>
        /// 向VFetus推理模块推送图像
        /// </summary>
        /// <param name="inputImage">VFetus推理模块的输入图</param>
        /// <param name="imageWidth">输入图的宽度</param>
        /// <param name="imageHeight">输入图的高度</param>
        /// <param name="stage">胎儿筛查项，对应 VFetus.InferModels 定义的项</param>
        /// <param name="verticalFlip">图片是否需要竖直方向翻转</param>
        /// <param name="horizontalFlip">图片是否需要水平方向翻转</param>
        /// <param name="frameTime">图片时间戳</param>
        /// <returns>0为成功，其他值失败</returns>
        public int PushImage(IntPtr inputImage, int imageWidth, int imageHeight, string stage, bool verticalFlip, bool horizontalFlip, double frameTime)
        {
            // Passes the shared manager and pipeline handles to native code with no state check.
            return PIA_PushImage(_handler, _inferPipeline, inputImage, imageWidth, imageHeight, stage, verticalFlip, horizontalFlip, frameTime);
        }

        /// <summary>
        /// 获取结果 - 异步方式获取VFetus推理模块的结果
        /// </summary>
        /// <param name="obNavOut">获取的结果数据</param>
        /// <returns></returns>
        public int GetInferResult(IntPtr obNavOut)
        {
            // Reads the next guidance output that the pipeline has for images sent by PushImage.
            return PIA_GetOut(_handler, _inferPipeline, obNavOut);
        }

        /// <summary>
        /// 释放VFetus的智能引导结果对应指针，避免内存泄露
        /// </summary>
        /// <param name="obNavOut">智能引导结果数据对应的指针</param>
        /// <returns></returns>
        public int DestroyOBNavImage(IntPtr obNavOut)
        {
            // Needs only the manager handle, not the pipeline.
            return PIA_DestroyOBNavImage(_handler, (obNavOut));
        }

        /// <summary>
        /// 同步获取VFetus推理结果
        /// </summary>
        /// <param name="inputImage">推理图</param>
        /// <param name="imageWidth">推理图宽度</param>
        /// <param name="imageHeight">推理图高度</param>
        /// <param name="stage">胎儿筛查项，对应 VFetus.InferModels 定义的项</param>
        /// <param name="verticalFlip">图片是否需要竖直方向翻转</param>
        /// <param name="horizontalFlip">图片是否需要水平方向翻转</param>
        /// <param name="frameTime">图像的时间戳，用于区分哪些结果属于哪帧图像</param>
        /// <param name="obNavOut">结果数据（平面得分+识别信息）</param>
        /// <returns>错误码（0～11）</returns>
        public int InferSingleImage(IntPtr inputImage, int imageWidth, int imageHeight, string stage, bool verticalFlip, bool horizontalFlip, double frameTime, IntPtr obNavOut)
        {
            // Runs inference on one image through the pipeline and writes the output to obNavOut.
            return PIA_InferSingleImage(_handler, _inferPipeline, inputImage, imageWidth, imageHeight, stage, verticalFlip, horizontalFlip, frameTime, obNavOut);
        }

        /// <summary>
        /// 执行指定平面测量
        /// </summary>
        /// <param name="imagePtr">图片数据指针</param>
        /// <param name="imageWidth">图片长度</param>
        /// <param name="imageHeight">图片高度</param>
        /// <param name="verticalFlip">图片是否垂直翻转</param>
        /// <param name="standPlaneId">标准切面id,对应 VFetus.InferModels 定义的类型</param>
        /// <param name="measureInfo">交互信息，在单次识别是必要，自动识别是为空</param>
        /// <param name="measureResult">测量结果</param>
        /// <returns></returns>
        public int ApplyMeasure(IntPtr imagePtr, int imageWidth, int imageHeight, bool verticalFlip, int standPlaneId, float[] measureInfo, IntPtr measureResult)
        {
            // Uses the measure module handle set by InitialMeasure.
            return PIA_ApplyMeasure(_handler, _measureModuleHandler, imagePtr, imageWidth, imageHeight, verticalFlip, standPlaneId, measureInfo, measureResult);
        }

        /// <summary>
        /// 释放VFetus的测量模块资源
        /// </summary>
        private void DestroyMeasureModule()
        {
            // Does nothing if no module exists, so calling it again is harmless. _isEnableMeasure
            // is cleared only when a module is actually released.
            if (_measureModuleHandler != IntPtr.Zero)
            {
                PIA_ReleaseMeasureModule(_measureModuleHandler);
                _measureModuleHandler = IntPtr.Zero;
                _isEnableMeasure = false;
                Logger.ForceWriteLineIf(VFetusDebug, $"VFetus: Release measure module!");
            }
        }


        /// <summary>
        /// 释放VFetus的智能导航
        /// </summary>
        private void DestroyInferPipeline()
        {
            if (_inferPipeline != IntPtr.Zero)
            {
                // Stops a running pipeline before it is destroyed, which also clears _startInfer.
                ShutDownInfer();
                PIA_DestroyInferPipeline(_handler, _inferPipeline);
                _inferPipeline = IntPtr.Zero;
                _isEnableInfer = false;
                Logger.ForceWriteLineIf(VFetusDebug, $"VFetus: DestroyInferPipeline!");
            }
        }

        /// <summary>
        /// 创建VFetus的智能導航
        /// </summary>
        /// <returns></returns>
        private InferErrCode CreateInferPipeline()
        {
            // An existing pipeline is reused and reported as Success without checking the license
            // again.
            if (_inferPipeline == IntPtr.Zero)
            {
                string licensePath = GetLicensePath();
                if (string.IsNullOrEmpty(licensePath))
                    return InferErrCode.LICENSE_NOT_FOUND;

                // GetLicensePath reports that a professional license is needed by returning this
                // enum name instead of a path, so that case is matched here by string.
                if (licensePath == InferErrCode.VMind_Need_Professional_License.ToString())
                    return InferErrCode.VMind_Need_Professional_License;

                int errCode = PIA_MatchInferLicense(_handler, licensePath);
                if (errCode != 0)
                {
                    Logger.WriteLineError("PIA_MatchInferLicense failed. errorCode = {0}", errCode);
                    // The native error number is cast straight to InferErrCode.
                    return (InferErrCode)errCode;
                }

                errCode = PIA_CreateInferPipeline(_handler, licensePath, PlaneInferModelPath, VFetusCachePath, LogPath, out _inferPipeline);
                if (errCode != 0)
                {
                    Logger.WriteLineError("PIA_CreateInferPipeline failed. errorCode = {0}", errCode);
                }

                // Whether guidance is enabled depends on the returned pointer, not on errCode.
                _isEnableInfer = _inferPipeline != IntPtr.Zero;

                if (_isEnableInfer)
                {
                    Logger.ForceWriteLineIf(VFetusDebug, "VFetus: CreateInferPipeline success.");
                }
                else
                {
                    Logger.WriteLineError($"VFetus: CreateInferPipeline failed");
                }

                // The native create code is returned converted to the enum, whether or not the
                // pointer was set.
                return (InferErrCode)errCode;
            }

            return InferErrCode.Success;
        }

        /// <summary>
        /// 初始化VFetus的平面测量
        /// </summary>
        private void InitialMeasure()
        {
            // Reads the static flag, so a module loaded by any instance counts.
            if (MeasureEnabled) //测量模块处于已启用，无需再开启
                return;

            // Measure setup needs guidance to be enabled first; CreateAiModel makes sure of this
            // by running it only after the pipeline succeeds.
            if (!InferEnabled || !_supportMeasure) //导航处于关闭状态或不支持指定切面测量
                return;

            // Calls GetLicensePath again, so the edition checks and their log lines run a second
            // time.
            int errCode = PIA_MatchMeasureLicense(_handler, GetLicensePath(), LogPath);
            if (errCode != 0)
            {
                Logger.WriteLineError("VFetus: Match measure license failed!, errCode={0}", errCode);
                return;
            }

            //创建测量模块
            _measureModuleHandler = PIA_CreateMeasureModule();
            // A zero handle means creation failed; the model is not loaded and measure stays
            // disabled.
            if (_measureModuleHandler == IntPtr.Zero)
            {
                Logger.WriteLineError("VFetus: Create measure module failed!");
                return;
            }
            Logger.ForceWriteLineIf(VFetusDebug, "VFetus: create measure module success!");
            //加载测量模型，必须在创建测量模块之后才可调用 
            errCode = PIA_InitGraphForMeasure(_handler, _measureModuleHandler, MeasureModelPath);
            // The measure model can only be loaded into a module that has been created. Measure
            // counts as enabled only when that load returns 0.
            _isEnableMeasure = errCode == 0;
            if (!_isEnableMeasure)
            {
                // Clears the handle after a failed load, so DestroyMeasureModule will not release
                // it later.
                _measureModuleHandler = IntPtr.Zero;
                Logger.WriteLineError("VFetus: load measure model failed, errCode={0}", errCode);
                return;
            }
            Logger.ForceWriteLineIf(VFetusDebug, $"VFetus: InitGraphForMeasure success!");
        }

        /// <summary>
        /// 是否满足VFetus的体验版授权，若否则通过专业版license验证
        /// </summary>
        /// <returns></returns>
        private bool IsVFetusSample()
        {
            try
            {
                // Sample edition needs all of these: the base feature flag on, the advanced flag
                // off, either license file present, and a Windows 10 host. A missing host manager
                // service counts as false.
                return 1 == ResourceManager.GetValue<int>("Product-OptionalFeatures", "SupportVFetus", 0)
                    && 0 == ResourceManager.GetValue<int>("Product-OptionalFeatures", "SupportVFetus_Advance", 0)
                    && (AlsarenFile.Exists(VFetusSampleLicensePath) || AlsarenFile.Exists(VFetusProfessionalLicensePath))
                    && ServiceManager.Instance.GetService<UtilityService.IHostManager>()?.IsWindows10 == true; //根据项目要求，需要window10才可使用
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"IsVFetusSample failed. e={e}");
                return false;
            }
        }

        /// <summary>
        /// 是否满足VFetus的专业版授权
        /// </summary>
        /// <returns></returns>
        private bool IsVFetusProfessional()
        {
            try
            {
                // Professional edition needs the advanced flag on, the professional license file
                // present and a Windows 10 host. An exception counts as not met.
                return 1 == ResourceManager.GetValue<int>("Product-OptionalFeatures", "SupportVFetus_Advance", 0)
                    && AlsarenFile.Exists(VFetusProfessionalLicensePath)
                    && ServiceManager.Instance.GetService<UtilityService.IHostManager>()?.IsWindows10 == true; //根据项目要求，需要window10才可使用
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"IsVFetusProfessional failed. e={e}");
                return false;
            }
        }

        /// <summary>
        /// 获取VFetus的license文件路径
        /// 目前license共计2类
        ///     专业版：智能引导和平面测量全提供
        ///     体验版：智能引导可用，平面测量不可用
        /// 目前检验策略为：
        ///     体验版授权下，优先加载专业版license，其次加载体验版license
        ///     专业版授权下，必须加载专业版license
        ///     要求专业版但只存在体验版license时，返回需要专业版授权的错误标识
        /// </summary>
        /// <returns></returns>
        private string GetLicensePath()
        {
            // Stays empty when no edition matches, which CreateInferPipeline reports as
            // LICENSE_NOT_FOUND.
            string licensePath = string.Empty;

            // Example: flags set to base 1 and advanced 0, with only the sample file present.
            // Sample edition matches, the professional file is missing, so the sample path is
            // returned.
            if (IsVFetusSample()) // DLL 优先在 sample 版本, 支持无加密狗运行
            {
                if (AlsarenFile.Exists(VFetusProfessionalLicensePath))
                {
                    licensePath = VFetusProfessionalLicensePath;
                    Logger.ForceWriteLine($"VFetus: sample edition, professional license:" + licensePath);
                }
                else if (AlsarenFile.Exists(VFetusSampleLicensePath))
                {
                    licensePath = VFetusSampleLicensePath;
                    Logger.ForceWriteLine($"VFetus: sample edition, sample license:" + licensePath);
                }
            }
            else if (IsVFetusProfessional()) // 正式版必须使用专业版 license
            {
                licensePath = VFetusProfessionalLicensePath;
                Logger.ForceWriteLine($"VFetus: professional edition, professional license:" + licensePath);
            }
            else
            {
               // Reached when neither edition matches. Example: advanced flag 1 with only the
               // sample file present. The sample check fails because of the advanced flag, and the
               // professional check fails because its file is missing.
               bool dongleHasVFetusAdvanced = 1 == ResourceManager.GetValue<int>("Product-OptionalFeatures", "SupportVFetus_Advance", 0);
               bool isLicenseOfBaseVersion = AlsarenFile.Exists(VFetusSampleLicensePath);
               if (dongleHasVFetusAdvanced && isLicenseOfBaseVersion) // 要求专业版，但是传入了体验版
               {
                   Logger.WriteLineError($"VFetus License Error: Dongle has enabled professional feature, but license is base version; Need import professional license.");
                   // Returns an enum name as a sentinel string; CreateInferPipeline compares
                   // against it to tell this case from a real path.
                   return InferErrCode.VMind_Need_Professional_License.ToString();
               }
            }

            // An empty path is only logged here; callers decide how to treat it.
            if (String.IsNullOrEmpty(licensePath)) // 这个检查到此不是必须, 但以后可能需要使用
                Logger.WriteLineError("VFetus: can't find RayOB license");

            return licensePath;
        }
    }
}
