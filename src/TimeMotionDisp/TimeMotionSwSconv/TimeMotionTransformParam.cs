/*
 * Bundles what a time-motion scan converter needs for one setup: sample counts, output cache,
 * render record, flow mode, data time stamp, flow visibility, and the tissue and flow mode
 * records. Every value is fixed at construction and exposed read-only. TissueTmTransformParam adds
 * an Rz flag and depth range, which the tissue converter uses in place of the tissue depths for
 * origin and max values.
 */
using System.Collections.Generic;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Render;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv
{
    public class TimeMotionTransformParam
    {
        protected const int MaxItems = 5;
        private readonly int _samplesPerVectorInTissue;

        private readonly bool _flowVisible;
        private readonly ModeRecord _flowModeRecord;
        private readonly ModeRecord _tissueModeRecord;
        private readonly int _samplesPerVectorInFlow;
        private readonly RenderCache _outputProcessCache;
        private readonly RenderRecord _renderRecord;
        private readonly FImModesEnum _fImMode;
        /// <summary>
        /// The time at which depth parameters are read from the mode records.
        /// </summary>
        private readonly double _dmTimeStamp;

        public double DmTimeStamp
        {
            get { return _dmTimeStamp; }
        }

        public FImModesEnum FImMode
        {
            get { return _fImMode; }
        }

        public ModeRecord FlowModeRecord
        {
            get { return _flowModeRecord; }
        }

        public ModeRecord TissueModeRecord
        {
            get { return _tissueModeRecord; }
        }

        public bool FlowVisible
        {
            get { return _flowVisible; }
        }

        /// <summary>
        /// Exposed as DataModelBase; SwSconvInit writes the viewport center and frame dimensions
        /// into it.
        /// </summary>
        public DataModelBase OutputProcessCache
        {
            get { return _outputProcessCache; }
        }

        public RenderRecord RenderRecord
        {
            get { return _renderRecord; }
        }

        public int SamplesPerVectorInFlow
        {
            get { return _samplesPerVectorInFlow; }
        }

        public int SamplesPerVectorInTissue
        {
            get
            {
                return _samplesPerVectorInTissue;
            }
        }

        /// <summary>
        /// Stores the values as given; modeRecords must hold at least one entry, and entries after
        /// the second are ignored.
        /// </summary>
        public TimeMotionTransformParam(
            int samplesPerVectorInTissue,
            int samplesPerVectorInFlow,
            RenderCache outputProcessCache,
            RenderRecord renderRecord,
            FImModesEnum fImMode,
            double dmTimeStamp,
            bool flowVisible,
            IList<ModeRecord> modeRecords
        )
        {
            _samplesPerVectorInTissue = samplesPerVectorInTissue;
            _samplesPerVectorInFlow = samplesPerVectorInFlow;
            _outputProcessCache = outputProcessCache;
            _renderRecord = renderRecord;
            _fImMode = fImMode;
            _dmTimeStamp = dmTimeStamp;   
            _flowVisible = flowVisible;

            // Index 0 is always the tissue record and is read unconditionally, so an empty list
            // fails here.
            _tissueModeRecord = modeRecords[0];
            // With a single record, FlowModeRecord stays null, and SwSconvInit then configures no
            // flow.
            if (modeRecords.Count>1)
            {
                _flowModeRecord = modeRecords[1];
            }
        }       
    }


    /// <summary>
    /// Adds an Rz switch and depth range; when RzOn is true, the tissue converter uses RzDepthStart
    /// and RzDepthEnd as origin and max values.
    /// </summary>
    public class TissueTmTransformParam : TimeMotionTransformParam
    {
        private readonly bool _rzOn;
        private readonly double _rzDepthStart;
        private readonly double _rzDepthEnd;

        public double RzDepthEnd
        {
            get { return _rzDepthEnd; }
        }

        public double RzDepthStart
        {
            get
            {
                return _rzDepthStart;
            }
        }

        public bool RzOn
        {
            get { return _rzOn; }
        }

        public TissueTmTransformParam(int samplesPerVectorInTissue, int samplesPerVectorInFlow, RenderCache outputProcessCache, RenderRecord renderRecord, FImModesEnum fImMode, double dmTimeStamp, bool flowVisible, IList<ModeRecord> modeRecords, bool rzOn, double rzDepthStart, double rzDepthEnd)
            : base(samplesPerVectorInTissue, samplesPerVectorInFlow, outputProcessCache, renderRecord, fImMode, dmTimeStamp, flowVisible, modeRecords)
        {
            _rzOn = rzOn;
            _rzDepthStart = rzDepthStart;
            _rzDepthEnd = rzDepthEnd;
        }
    }

}
