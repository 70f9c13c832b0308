/*
 * Creates the processing algorithm objects used by the display units, choosing for each one
 * between two implementations from a single operating-system check made when the type is first
 * used. Each factory method returns the unsuffixed class when that check reports Windows and the
 * class with the Native suffix otherwise, and hands the same constructor arguments to either. Two
 * methods also read product settings from ResourceManager. The elasto measure factory may return
 * null or throw off Windows. The graph transform factory can skip the OS choice entirely.
 */
using System;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.Common;
using Alsaren.ProcessUnits.DisplayLib.FlowActivitor;
using Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter;
using Alsaren.ProcessUnits.DisplayLib.SmoothFilter;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp;

namespace Alsaren.ProcessUnits.DisplayLib.DopActivitor
{
    internal class Alg
    {
        /// <summary>
        /// Set once by the static constructor and read by every factory below, so the OS query runs
        /// a single time rather than on each creation.
        /// </summary>
        private static readonly bool _win;

        static Alg()
        {
            _win = ServiceManager.Os.IsWin();
        }

        /// <summary>
        /// Unlike the other factories, this one passes the native handle of the ImagePP rather than
        /// the ImagePP object.
        /// </summary>
        public static IPluseDopplerAlgorithm PluseDopplerAlgorithm(ImagePP imagePp)
        {
            if (_win)
            {
                return new PluseDopplerAlgorithm(imagePp.Handle);
            }
            else
                return new PluseDopplerAlgorithmNative(imagePp.Handle);
        }

        public static IFlowProcessingAlgorithm FlowProcessingAlgorithm(ImagePP imagePpRes)
        {
            if (_win)
                return new FlowProcessingAlgorithm(imagePpRes);
            else
                return new FlowProcessingAlgorithmNative(imagePpRes);
        }

        public static IFlowCorrFilterAlgorithm CreateFlowCorrFilterAlgorithm(ImagePP imagePpRes)
        {
            if (_win)
                return new FlowCorrFilterAlgorithm(imagePpRes);
            else
                return new FlowCorrFilterAlgorithmNative(imagePpRes);
        }

        /// <summary>
        /// Fills the caller's resource struct through the static reader of the chosen class for the
        /// given mode; no algorithm instance is created.
        /// </summary>
        public static void ReadAlgorithmResource_FlowCorrFilter(ImagePP imagePpRes, int mode,
            ref FlowCorrFilterAlgorithmResource resource)
        {
            if (_win)
                FlowCorrFilterAlgorithm.ReadAlgorithmResource(imagePpRes, mode, ref resource);
            else
                FlowCorrFilterAlgorithmNative.ReadAlgorithmResource(imagePpRes, mode, ref resource);
        }

        public static ISpatialFilterAlgorithm SpatialFilterAlgorithm(string lateralsmooth, ImagePP imagePpRes, string sectionSuffix)
        {
            if (_win)
                return new SpatialFilterAlgorithm(lateralsmooth, imagePpRes, sectionSuffix);
            else
                return new SpatialFilterAlgorithmNative(lateralsmooth, imagePpRes, sectionSuffix);
        }

        public static IVSpeckle1Filter VSpeckle1FilterProxy(int blocks, ImagePP imagePpRes)
        {
            if (_win)
                return new VSpeckle1FilterProxy(blocks, imagePpRes);
            else
                return new VSpeckle1FilterProxyNative(blocks, imagePpRes);
        }

        public static IVspeckleNcdFilter VspeckleNcdFilterProxy(int blocks, ImagePP imagePpRes)
        {
            if (_win)
                return new VspeckleNcdFilterProxy(blocks, imagePpRes);
            else
                return new VspeckleNcdFilterProxyNative(blocks, imagePpRes);
        }

        public static IPanoramicViewLib PanoramicViewLib()
        {
            // The Windows branch creates PanoramicViewLib2; every other OS gets
            // PanoramicViewLibNative.
            if(_win)
                return new PanoramicViewLib2();
            else
                return new PanoramicViewLibNative();
        }

        public static IPanoramicViewManipulate PanoramicViewManipulate()
        {
            if(_win)
                return new PanoramicViewManipulate();
            else
                return new PanoramicViewManipulateNative();
        }

        /// <summary>
        /// Callers must accept a null result. Off Windows this returns null unless the SWEI
        /// optional feature is set to 1, in which case it throws NotSupportedException instead.
        /// </summary>
        public static ElastoMeasureLibProxy ElastoMeasureLibProxy()
        {
            if (_win)
                return new ElastoMeasureLibProxy();
            else
            {
                if (ResourceManager.GetValue("Product-OptionalFeatures", "SWEI", 0) == 1)
                {
                    throw new NotSupportedException(nameof(ElastoMeasureLibProxy));
                }
                return null;
            }
        }

        public static IGraphTransform GraphTransformerProxy(ImagePP imagePp)
        {
            // When NetGraphTransform is true, VGraphTransform is returned on every OS and _win is
            // never checked. The default false falls through to the OS choice.
            if (ResourceManager.GetValue("Product-GeneralSpecification","NetGraphTransform",false))
            {
                return new VGraphTransform(imagePp);
            }
            else
            {
                if (_win)
                    return new Alsaren.DataManager.GraphTransform.GraphTransformerProxy(imagePp);
                else
                    return new Alsaren.DataManager.GraphTransform.GraphTransformerProxyNative(imagePp);
            }
        }

        public static IAutoSpetrumOpt AutoSpetrumOpt(ImagePP imagePp)
        {
            if (_win)
                return new AutoSpetrumOpt(imagePp);
            else
                return new AutoSpetrumOptNative(imagePp);
        }
        public static IDynamicRangeControlImpl DynamicRangeControlImpl(ImagePP pRes)
        {
            if (_win)
                return new DynamicRangeControlImpl(pRes);
            else
                return new DynamicRangeControlImplNative(pRes);              
        }
    }
}
