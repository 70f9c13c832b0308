/*
 * Packages four values for fetching flow-velocity display data: a spectrum direction index,
 * color-velocity image preprocessing data, graph transform parameters and a graph transformer. The
 * constructor sets every property, and because each setter is private, a bundle keeps its
 * constructed values for its whole lifetime.
 */
using Alsaren.DataManager.Process;
using Alsaren.DataManager.GraphTransform;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.FlowVelocity
{
    /// <summary>
    /// 参数打包
    /// </summary>
    class FlowVelFetchParameter
    {
        /// <summary>
        /// Each argument is stored exactly as passed, without null checks, so a null argument only
        /// surfaces where its property is later used.
        /// </summary>
        public FlowVelFetchParameter(int eIdrIndex, GraphTransformParam graphTransformParam, ImagePP imagePpRes, GraphTransformer swGraphTransformer)
        {
            EIdrIndex = eIdrIndex;
            GraphTransformParam = graphTransformParam;
            ImagePpRes = imagePpRes;
            SwGraphTransformer = swGraphTransformer;
        }

        /// <summary>
        /// 频谱图方向参数
        /// </summary>
        public int EIdrIndex { get; private set; }

        /// <summary>
        /// 彩色速度图预处理参数
        /// </summary>
        public ImagePP ImagePpRes { get; private set; }

        /// <summary>
        /// 图形变换参数
        /// </summary>
        public GraphTransformParam GraphTransformParam { get; private set; }

        /// <summary>
        /// 频速图像GraphTransform
        /// </summary>
        public GraphTransformer SwGraphTransformer { get; private set; }
    }
}
