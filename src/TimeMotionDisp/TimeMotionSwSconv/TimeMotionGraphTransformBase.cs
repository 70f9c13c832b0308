/*
 * Drives a software scan converter that turns time-motion lines into pixels for a viewport. Enable
 * creates the underlying graph transformer. SwSconvInit then pushes tissue and optional flow
 * geometry into it and initialises it, and the TransformTimeMotionLines methods forward rendering
 * calls to it, so Enable must run before the others. A subclass supplies tissue depths and origin
 * through TranformGeoInit, can override ParseFlowDepth and raises GraphTransformGeoInited through
 * OnGraphTransformGeoInited; Dispose releases the transformer.
 */
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using System;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv
{
    public abstract class TimeMotionGraphTransformBase
    {
        /// <summary>
        /// Created by Enable and set back to null by Dispose; every forwarding method assumes it is
        /// non-null.
        /// </summary>
        private IGraphTransform _transformer;

        /// <summary>
        /// Raised by subclasses through OnGraphTransformGeoInited and carries the data time used
        /// for the geometry.
        /// </summary>
        public event EventHandler<SconvGeoInitArgs> GraphTransformGeoInited;

        /// <summary>
        /// SwSconvInit uses this to set the flow type and to fetch the level color table, so it
        /// must be set before flow is configured.
        /// </summary>
        public ImagelutProxy ImgLut { get; set; }
        /// <summary>
        /// When true, SwSconvInit also forwards the FB depth flag, color map, move direction and
        /// begin color for flow.
        /// </summary>
        public bool FBMode { get; set; }

        /// <summary>
        /// Sets the output frame size and the viewport center that SwSconvInit writes.
        /// </summary>
        public IntRect ViewPort { get; set; }

        /// <summary>
        /// Subclasses implement this to produce the tissue depth range, origin and max values from
        /// the parameter bundle.
        /// </summary>
        protected abstract void TranformGeoInit(
            TimeMotionTransformParam timeMotionTransformParam,
            out double tissueDepthStart,
            out double tissueDepthEnd,
            out DVector3D tsOrigo, 
            out DVector3D tsMaxValues);


        public TimeMotionGraphTransformBase()
        {
        }

        public void Dispose()
        {
            // Nulling the field after disposal lets a later Enable build a fresh transformer, and
            // a repeated Dispose does nothing.
            if (_transformer != null){
                _transformer.Dispose();
                _transformer = null;
            }
        }

        public void Enable(ImagePP imagePp)
        {
            // Only the first call creates a transformer; later calls keep the existing one, even
            // for a different imagePp.
            if (_transformer == null)
            {
                _transformer = DisplayLib.DopActivitor.Alg.GraphTransformerProxy(imagePp);
            }
        }

        protected double GetDataMgrDoubleParam(ModeRecord modeRecord, RecordParams paramName, double timestamp)
        {
            // Reads index 0 of the parameter at the given time in the physical category.
            double retVal = modeRecord.GetParameter<double> (paramName, 0, new TimeStamp(timestamp), ParamCategoryEnum.Physical);
            return retVal;
        }

        protected int GetDataMgrIntParam(ModeRecord modeRecord, RecordParams paramName, double timestamp)
        {
            int retVal = modeRecord.GetParameter<int>(paramName, 0, new TimeStamp(timestamp), ParamCategoryEnum.Physical);
            return retVal;
        }

        protected void OnGraphTransformGeoInited(SconvGeoInitArgs e)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var handler = GraphTransformGeoInited;
            if (handler != null) handler(this, e);
        }

        public bool SetParameter(RecordParams param, string mode, object value)
        {
            return _transformer.SetParameter(param, mode, value);
        }

        public void SwSconvInit(TimeMotionTransformParam paramMotionTransformParam)
        {
            // Frame size equals viewport size: Left 10, Right 650, Top 0 and Bottom 480 give 640
            // by 480.
            var outDimensions = new IVector3D(
                ViewPortWidth(ViewPort),
                ViewPortHeight(ViewPort));
            var vertexPerLine = new IVector3D(paramMotionTransformParam.SamplesPerVectorInTissue, 1);

            // Viewport origin and frame size go into the output cache before the geometry is
            // computed.
            paramMotionTransformParam.OutputProcessCache.SetParameter(RecordParams.VIEWPORT_CENTER, new IVector3D(ViewPort.Left, ViewPort.Top));
            paramMotionTransformParam.OutputProcessCache.SetParameter(RecordParams.FRAME_DIMENSIONS, outDimensions);

            double tissueDepthStart, tissueDepthEnd;
            DVector3D tsOrigo, tsMaxValues;
            // The subclass fills these values, which are then sent as the Tissue settings below.
            TranformGeoInit(paramMotionTransformParam, out tissueDepthStart, out tissueDepthEnd, out tsOrigo, out tsMaxValues);
            
            _transformer.SetParameter(RecordParams.FRAME_DIMENSIONS, "Tissue", outDimensions);
            _transformer.SetParameter(RecordParams.SAMPLES_PER_VECTOR, "Tissue", vertexPerLine);
            _transformer.SetParameter(RecordParams.DISPLAY_MODE, "Tissue", paramMotionTransformParam.FImMode);            
            _transformer.SetParameter(RecordParams.DEPTH_START, "Tissue", tissueDepthStart);
            _transformer.SetParameter(RecordParams.DEPTH_END, "Tissue", tissueDepthEnd);            
            _transformer.SetParameter(RecordParams.ORIGO_MM, "Tissue", tsOrigo);
            _transformer.SetParameter(RecordParams.MAX_VALUES_MM, "Tissue", tsMaxValues);

            // Flow settings are sent only when a flow record exists and flow is visible; otherwise
            // only tissue is configured before Initialize.
            if (paramMotionTransformParam.FlowModeRecord != null && paramMotionTransformParam.FlowVisible)
            {
                vertexPerLine = new IVector3D(paramMotionTransformParam.SamplesPerVectorInFlow, 1);

                // select flow type
                object val;
                // Without a FLOW_SELECT value, or later without the level color table, the method
                // returns before Initialize is reached.
                if (!paramMotionTransformParam.FlowModeRecord.TryGetParameter(RecordParams.FLOW_SELECT, out val))
                {
                    return;
                }
                ImgLut.SetFlowType((FImModesEnum)Convert.ToInt32(val));

                // Maps the selected flow mode to its M-mode display type; an unknown mode logs an
                // error and yields None.
                var mType = ToMType((FImModesEnum) ((int) val));
                _transformer.SetParameter(RecordParams.DISPLAY_MODE, "Flow", mType);

                // Get color lut
                ColorTable table;
                // The table is fetched in direct ARGB format, and its address later goes to the
                // transformer as the flow level conversion table.
                bool ok = ImgLut.GetTable(CodeTableEnum.Level, out table, ColorTabFmt.ArgbDirect);
                if (!ok)
                {
                    Logger.WriteLineError("Failed to get the table of color level");
                    return;
                }

                if (FBMode)
                {
                    // The depth flag comes from the flow mode record; the other three FB values
                    // come from the render record.
                    object val2 = paramMotionTransformParam.FlowModeRecord.GetParameter<int>(RecordParams.F_DEPTH_FLAG);
                    _transformer.SetParameter(RecordParams.F_DEPTH_FLAG, "Flow", val2);
                    val2 = paramMotionTransformParam.RenderRecord.GetParameter<string>(RecordParams.FB_COLOR_MAP);
                    _transformer.SetParameter(RecordParams.FB_COLOR_MAP, "Flow", val2);
                    val2 = paramMotionTransformParam.RenderRecord.GetParameter<string>(RecordParams.FB_MOVE_DIRECTION);
                    _transformer.SetParameter(RecordParams.FB_MOVE_DIRECTION, "Flow", val2);
                    val2 = paramMotionTransformParam.RenderRecord.GetParameter<int>(RecordParams.FB_BEGIN_COLOR);
                    _transformer.SetParameter(RecordParams.FB_BEGIN_COLOR, "Flow", val2);
                }

                double flowDepthStart;
                double flowDepthEnd;
                // By default this reads the flow depth start and end from the flow record at
                // DmTimeStamp; the tissue depths are passed so that overrides can use them.
                ParseFlowDepth(paramMotionTransformParam, tissueDepthStart, tissueDepthEnd, out flowDepthStart, out flowDepthEnd);

                _transformer.SetParameter(RecordParams.SAMPLES_PER_VECTOR, "Flow", vertexPerLine);
                _transformer.SetParameter(RecordParams.DEPTH_START, "Flow", flowDepthStart);
                _transformer.SetParameter(RecordParams.DEPTH_END, "Flow", flowDepthEnd);
                _transformer.SetParameter(RecordParams.LEVEL_CONVERT_TABLE_ADDR, "Flow", table.Address);
            }

            // Applies every parameter set above, so it must come after all SetParameter calls of
            // this setup.
            _transformer.Initialize();
        }

        protected virtual void ParseFlowDepth(TimeMotionTransformParam paramMotionTransformParam, double tissueDepthStart,
            double tissueDepthEnd, out double flowDepthStart, out double flowDepthEnd)
        {
            // Ignores the tissue depths and reads the flow depths directly at DmTimeStamp.
            flowDepthStart = GetDataMgrDoubleParam(paramMotionTransformParam.FlowModeRecord, RecordParams.DEPTH_START, paramMotionTransformParam.DmTimeStamp);
            flowDepthEnd = GetDataMgrDoubleParam(paramMotionTransformParam.FlowModeRecord, RecordParams.DEPTH_END, paramMotionTransformParam.DmTimeStamp);
        }

        #region helper

        private FImModesEnum ToMType(FImModesEnum input)
        {
            // For example, Power becomes PowerM, AmpS becomes VelM and VarS becomes VarM, while
            // ImgM1, ImgM2 and VarImgM fall to the error path.
            switch (input)
            {
                case FImModesEnum.Power:
                    return FImModesEnum.PowerM;
                case FImModesEnum.AmpS:
                case FImModesEnum.AmpP:
                    return FImModesEnum.VelM;
                case FImModesEnum.AmpS_Power:
                case FImModesEnum.VarP:
                case FImModesEnum.AmpP_POWER:
                    return FImModesEnum.VarM;
                case FImModesEnum.PowerS:
                    return FImModesEnum.VelM;
                case FImModesEnum.VarS:
                    return FImModesEnum.VarM;
                case FImModesEnum.ImgM1:
                case FImModesEnum.ImgM2:
                case FImModesEnum.VarImgM:
                default:
                    Logger.WriteLineError("Unknown display mode {0}", input);
                    return FImModesEnum.None;
            }
        }

        #endregion


        #region mix
        public void TransformTimeMotionLinesMix(TransformParamTM stream1, TransformParamTM stream2, int pitch, IntPtr destination, int destinationWidth, bool upDown = false)
        {
            // Blends two streams into destination in a single transformer call.
            _transformer.TransformTimeMotionLinesMix(stream1, stream2, pitch, destination, destinationWidth, upDown);
        }
        #endregion

        #region plain
        public void TransformTimeMotionLines(TransformParamTM stream, int pitch, IntPtr destination, int destinationWidth, IntPtr preLine, bool upDown = false)
        {
           _transformer.TransformTimeMotionLines(stream,pitch,destination,destinationWidth,preLine,upDown);
        }

        #endregion

        protected int ViewPortHeight(IntRect dirtyRect)
        {
            return dirtyRect.Bottom - dirtyRect.Top;
        }

        protected int ViewPortWidth(IntRect dirtyRect)
        {
            return dirtyRect.Right - dirtyRect.Left;
        }
    }

    /// <summary>
    /// Event data for GraphTransformGeoInited, holding the data time stamp at which the geometry
    /// was read.
    /// </summary>
    public class SconvGeoInitArgs : EventArgs
    {
        private readonly double _dmTime;

        public SconvGeoInitArgs(double dmTime)
        {
            _dmTime = dmTime;
        }

        public double DmTime { get { return _dmTime; } }
    }
}
