/*
 * Acts as a real-time-only process unit that produces no frames from its Update methods. Once
 * SetLinkParam hands it a LiveModeRecord and Initialize succeeds, it subscribes to that record's
 * RealtimeProcessing event. For each event carrying a non-empty frame list, it allocates and drops
 * a 1 x 1 frame, disposes and empties the list, then raises TherapyIActivationRender. Clear and
 * Release detach the handler again.
 */
using System;
using System.Collections.Generic;
using ProcessMgr;
using Alsaren.DataManager;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Processing;
using Alsaren.Infrastructure.Collections;
using System.Linq;

namespace Alsaren.ProcessUnits.DisplayLib.TherapyIActivitor
{
    public sealed class TherapyIActivitorImpl : IProcessUnit, IProcessUnitCore
    {
		/// <summary>
		/// Set only through SetLinkParam; Initialize and the event handler both do nothing without
		/// it.
		/// </summary>
		private LiveModeRecord _modeRecord;

		#region IProcessUnitCore
		public void SetRunMode(RunModeEnum runMode)
        {
        }

		public void Clear()
		{
			if (_modeRecord != null)
			{
				_modeRecord.RealtimeProcessing -= OnModeRecordRealtimeProcessing;
			}
		}

		/// <summary>
		/// Any event value other than a non-empty NotificationList&lt;Frame&gt; is ignored, and no
		/// render update is raised for it.
		/// </summary>
		private void OnModeRecordRealtimeProcessing(object sender, DataManageMessage e)
		{
			if (_modeRecord != null)
			{
				NotificationList<Frame> update = e.Value as NotificationList<Frame>;
				if (update != null && update.Count > 0)
				{
					// A 1 x 1 frame is allocated through the record's PostProcess at the first
					// incoming frame's time and released at once; only the allocation call matters
					// here, not the frame.
					Frame frame = _modeRecord.PostProcess.AllocateFrame(update[0].FrameTime, new IVector3D(1, 1), 1, 0);
					frame.Dispose();
					// Every incoming frame is disposed and the list emptied before the render
					// update is raised.
					foreach (var ff in update)
						ff.Dispose();
					update.Clear();
					_modeRecord.Raise(UpdateIdEnum.TherapyIActivationRender, true);
				}
			}
		}

		/// <summary>
		/// Succeeds only if a record was linked beforehand. Each successful call adds another
		/// handler, so calling it twice runs the handler twice per event.
		/// </summary>
		public bool Initialize()
        {
            var result = _modeRecord != null;

			if (result)
			{
				_modeRecord.RealtimeProcessing += OnModeRecordRealtimeProcessing;
			}

			return result;
        }

        /// <summary>
        /// For ModeRecord, a value that is not a LiveModeRecord leaves the field null through the
        /// as cast. For QueueerResultType, false drops the record and true keeps it.
        /// Convert.ToBoolean throws if the value cannot be converted.
        /// </summary>
        public void SetLinkParam(ProcessorCmdEnum paramName, object param)
        {
            if (paramName == ProcessorCmdEnum.ModeRecord)
            {
                _modeRecord = param as LiveModeRecord;
            }
            else if (paramName == ProcessorCmdEnum.QueueerResultType)
            {
                bool isGeomCalc = Convert.ToBoolean(param);
                if (!isGeomCalc)
                {
                    _modeRecord = null;
                }
            }
        }

        public void SetLinkOptions(IList<ProcessUnitOptions> options)
        {
            // Linking without the RealTimeOnly option is rejected with an exception rather than
            // ignored.
            if (!options.Contains(ProcessUnitOptions.RealTimeOnly))
                throw new NotSupportedException("TherapyIActivitorImpl can only be RealTimeOnly.");
        }

        public RunResult Release()
        {
			Clear();
			return RunResult.Success;
        }

        /// <summary>
        /// Only QueueerResultType is answered, always with true. Every other parameter yields null
        /// and false.
        /// </summary>
        public bool GetLinkParam(ProcessorCmdEnum paramName, out object param)
        {
            if (paramName == ProcessorCmdEnum.QueueerResultType)
            {
                param = true;
                return true;
            }
            else
            {
                param = null;
                return false;
            }
        }
        
        /// <summary>
        /// Both Update overloads return null; this unit's work happens in the event handler
        /// instead.
        /// </summary>
        public Frame Update(Frame frame)
        {
            return null;
        }

        public Frame Update(double dataManagerTime)
        {
            return null;
        }

        /// <summary>
        /// Explicit interface implementation, reachable only through an IProcessUnit reference.
        /// </summary>
        bool IProcessUnit.IsTimeDependent()
        {
            return true;
        }

        public void SetViewPort(Infrastructure.DataTypes.IntRect viewPort)
        {
        }

        public TransactionResult StartTransaction()
        {
            return TransactionResult.NotSupported;
        }

        public TransactionResult DoTransaction()
        {
            return TransactionResult.NotSupported;
        }

        public ParamResult SetParam(DataModelBase dmObject, RecordParams paramName, object param)
        {
            return ParamResult.NotSupported;
        }

        public ParamResult GetParam(DataModelBase dmObject, RecordParams paramName, out object param)
        {
            param = null;
            return ParamResult.NotSupported;
        }

        public RunResult CalcParameter(DataModelBase dmObject, RecordParams paramName, object placement, ref object returnValue)
        {
            return RunResult.NotSupported;
        }

        public void SetScannerCtrl(UpdateIdEnum enumValue)
        {
            // no-op
        }

        public void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting)
        {
            return;
        }
        #endregion

        #region IProcessUnit

        public string GetName()
        {
            return ProcessUnitNames.TherapyIActivitor.Name;
        }

        public bool IsRenderPromoter()
        {
            return false;
        }
		#endregion
	}
}
