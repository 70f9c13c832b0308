/*
 * Implements the VFetus proxy interface without calling any native library. The lifecycle methods
 * only set the three status properties, and the image and measure methods return 0 without reading
 * or writing the pointers passed to them. CreatePlaneResult hands off to one shared simulator
 * object that builds randomized plane results. Because that object is created once per process,
 * its frame counter runs on across calls and across proxy instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// VFetus 接口函数的 proxy 类，主要用于包装cpp接口的调用。
    /// </summary>
    internal class DebugVFetusProxy : IVFetusProxy
    {
        #region Public interface to external module

        /// <summary>
        /// VFetus 智能引导是否可用
        /// </summary>
        public bool InferEnabled { get; private set; }

        /// <summary>
        /// VFetus 指定切面测量是否可用
        /// </summary>
        public bool MeasureEnabled { get; private set; }

        /// <summary>
        /// VFetus 智能引导是否开启
        /// </summary>
        public bool InferStarted { get; private set; }

        /// <summary>
        /// 创建VFetus的智能引导和指定切面测量模型，用于进入定标或者检查页时，预先加载VFetus的推理模块，
        /// 加快检查下的智能引导的使用（避免CPU被占用，导致进入检查界面时切面过度时间较长，使用体验下降）
        /// </summary>
        /// <returns>错误码</returns>
        public InferErrCode CreateAiModel()
        {
            // Gives the same result from any prior state: both features become enabled, guidance
            // is left not started, and Success is returned.
            InferStarted = false;
            InferEnabled = true;
            MeasureEnabled = true;
            return InferErrCode.Success;
        }

        /// <summary>
        /// 销毁VFetus的智能引导和指定切面测量模型，用于退出检查界面时释放VFetus的推理模块，
        /// 降低内存的使用
        /// </summary>
        public void DestroyAiModel()
        {
            // InferStarted is not touched here, so it stays true until ShutDownInfer or the next
            // CreateAiModel clears it.
            InferEnabled = false;
            MeasureEnabled = false;
        }

        /// <summary>
        /// 开启VFetus的智能引导功能
        /// </summary>
        public void StartInfer()
        {
            // Unlike the native proxy, this does not check InferEnabled, so it marks guidance as
            // started even before CreateAiModel.
            InferStarted = true;
        }

        /// <summary>
        /// 关闭VFetus的智能引导功能
        /// </summary>
        public void ShutDownInfer()
        {
            InferStarted = false;
        }
        #endregion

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
            // Returns 0, the success code, and does not read inputImage.
            return 0;
        }

        /// <summary>
        /// 获取结果 - 异步方式获取VFetus推理模块的结果
        /// </summary>
        /// <param name="obNavOut">获取的结果数据</param>
        /// <returns></returns>
        public int GetInferResult(IntPtr obNavOut)
        {
            // Nothing is written to obNavOut, so its memory keeps whatever the caller put there.
            return 0;
        }

        /// <summary>
        /// 释放VFetus的智能引导结果对应指针，避免内存泄露
        /// </summary>
        /// <param name="obNavOut">智能引导结果数据对应的指针</param>
        /// <returns></returns>
        public int DestroyOBNavImage(IntPtr obNavOut)
        {
            // Returns 0 without touching the pointer.
            return 0;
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
            // Returns 0 and leaves obNavOut unchanged, the same as GetInferResult.
            return 0;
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
            // Returns 0 and leaves measureResult unchanged; measureInfo is ignored.
            return 0;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Uses the shared simulator, so the zero-score counter carries on across every proxy
        /// instance.
        /// </summary>
        public PlaneResult CreatePlaneResult(double frameTime)
        {
            return PlaneResultSimulator.Instance.CreatePlaneResult(frameTime);
        }

        /// <summary>
        /// Produces randomized PlaneResult objects. Plane ids and measure types are picked with
        /// equal chance from fixed pools.
        /// </summary>
        private class PlaneResultSimulator
        {
            /// <summary>
            /// Created on first use of Instance and kept for the rest of the process.
            /// </summary>
            private static PlaneResultSimulator _instance;

            private readonly int[] _planeIds;
            private readonly VFetusMeasureType[] _fetusMeasureTypes;

            /// <summary>
            /// Sets the score pattern. Calls 1 to 20 force FrameScore to 0 and raise the count to
            /// 20. Call 21 takes the else branch, keeps its random score and resets the count to 0.
            /// So one result in every 21 has a non-zero score.
            /// </summary>
            private int _count = 0;

            private PlaneResultSimulator()
            {
                // The pool that StandPlaneId is drawn from. The values are cast to int, the type
                // that GetRandomValue returns here.
                _planeIds = new[]
                {
                    (int) StandPlane.EDV,
                    (int) StandPlane.LVOT,
                    (int) StandPlane.A4C,
                    (int) StandPlane.RV_Out,
                    (int) StandPlane.Upper_Lip,
                    (int) StandPlane.Abd_Transverse,
                    (int) StandPlane.Femur,
                    (int) StandPlane.Midline_Sagittal,
                    (int) StandPlane.Four_Chambers,
                    (int) StandPlane.Fb,
                    (int) StandPlane.Trans_Cerebellum,
                    (int) StandPlane.UmbilicalCord,
                    (int) StandPlane.FetusNT,
                    (int) StandPlane.Lateral_ventricle_atrium,
                    (int) StandPlane.Cervix_0808,
                    (int) StandPlane.LE_0808
                };

                List<VFetusMeasureType> list = new List<VFetusMeasureType>();
                // Collects every defined value of the enum, so each measure type has the same
                // chance of being picked.
                foreach (var item in Enum.GetValues(typeof(VFetusMeasureType)))
                {
                    list.Add((VFetusMeasureType)item);
                }
                _fetusMeasureTypes = list.ToArray();
            }

            public static PlaneResultSimulator Instance
            {
                get => _instance ?? (_instance = new PlaneResultSimulator());
            }

            public PlaneResult CreatePlaneResult(double frameTime)
            {
                List<VFetusMeasureInfo> measureResults = new List<VFetusMeasureInfo>();
                // The nested ObNavOut initializer has no new, so it sets members on the ObNavOut
                // object that PlaneResult already holds.
                PlaneResult planeResult = new PlaneResult
                {
                    ObNavOut =
                    {
                        Status = ObNavOutputStatus.ValidResult,
                        StandPlaneId = GetRandomValue(_planeIds),
                        FrameTime = frameTime,
                        FrameScore = GetRandomScore()
                    },
                    MeasureResults = measureResults
                };
                // The random score set above is overwritten while the counter is below 20.
                if (_count < 20)
                {
                    planeResult.ObNavOut.FrameScore = 0;
                    _count++;
                }
                else
                {
                    _count = 0;
                }

                var measureType = GetRandomValue(_fetusMeasureTypes);
                // Every result gets the same fixed square with corners (10,10) and (20,20).
                var displayPoints = new DPoint[] {
                            new DPoint(10,10) ,
                            new DPoint(20,10) ,
                            new DPoint(20,20) ,
                            new DPoint(10,20) ,
                        };

                var result = new VFetusMeasureInfo(measureType, displayPoints);
                // measureResults is the same list already assigned to MeasureResults, so this
                // entry shows up in the returned result.
                measureResults.Add(result);

                return planeResult;
            }

            private T GetRandomValue<T>(T[] array)
            {
                var rnd = new Random();
                // Next(n) gives an index from 0 to n-1, so any element can be picked.
                int index = rnd.Next(array.Length);
                return array[index];
            }

            private float GetRandomScore()
            {
                Random rnd = new Random();
                // The upper bound of Next is exclusive, so scores range from 80 to 99, returned as
                // a float.
                int score = rnd.Next(80, 100);
                return score;
            }
        }
    }
}
