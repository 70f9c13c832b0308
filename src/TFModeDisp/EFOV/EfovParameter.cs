/*
 * Groups the objects used by one EFOV processing step into a single immutable object: render
 * manager, output cache, visualizer, record, input caches, mode records and a data-manager
 * timestamp. Fields are readonly and assigned only in the constructor. The properties return the
 * stored references, so arrays and caches are shared with whoever built this object.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV
{
    class EfovParameter
    {
        private readonly IRenderManager _renderManager;
        private readonly RenderCache _outputProcessCache;
        private readonly IVisualizer _visualizer;
        private readonly Record _record;
        private readonly ProcessingCache[] _inputProcessCaches;
        private readonly ModeRecord[] _modeRecords;
        private readonly TimeStamp _dataMgrTimeStamp;

        public TimeStamp DataMgrTimeStamp { get { return _dataMgrTimeStamp; } }

        /// <summary>
        /// The ProcessingCache[] is returned as DataModelBase[] through array covariance, so
        /// storing an element of another DataModelBase type into it throws
        /// ArrayTypeMismatchException.
        /// </summary>
        public DataModelBase[] InputProcessCaches
        {
            get
            {
                DataModelBase[] org = _inputProcessCaches;
                return org;
            }
        }

        /// <summary>
        /// Returns the caller's array itself, so changes to its elements are visible to everyone
        /// holding this object.
        /// </summary>
        public ModeRecord[] ModeRecords
        {
            get
            {
                return _modeRecords;
            }
        }

        /// <summary>
        /// Exposes the stored RenderCache under its base type DataModelBase.
        /// </summary>
        public DataModelBase OutputProcessCache
        {
            get
            {
                return _outputProcessCache;
            }
        }

        public Record Record
        {
            get
            {
                return _record;
            }
        }

        public IRenderManager RenderManager
        {
            get
            {
                return _renderManager;
            }
        }

        public IVisualizer Visualizer
        {
            get
            {
                return _visualizer;
            }
        }

        /// <summary>
        /// No argument is checked; nulls and the arrays are stored as given.
        /// </summary>
        public EfovParameter(IRenderManager renderManager, RenderCache outputProcessCache, IVisualizer visualizer, Record record, ProcessingCache[] inputProcessCaches, ModeRecord[] modeRecords, TimeStamp dataMgrTimeStamp)
        {
            this._renderManager = renderManager;
            this._outputProcessCache = outputProcessCache;
            this._visualizer = visualizer;
            this._record = record;
            this._inputProcessCaches = inputProcessCaches;
            this._modeRecords = modeRecords;
            this._dataMgrTimeStamp = dataMgrTimeStamp;
        }
    }
}
