/*
 * A base for process units that keeps a table of accepted command parameters and subscribes to
 * data model callback events. Subclasses fill CommandEntries, often with Make or Make2, and Verify
 * checks an incoming parameter name and value against that table. SetDataMgrCallback moves the
 * event subscription from one data model to another and keeps each model at most once in a private
 * list, so DeleteAllDataMgrCallbacks can unsubscribe all of them. Live event messages and interval
 * replays both end in abstract methods that the subclass implements.
 */
using System.Collections.Generic;

using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Threads;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public abstract class DataMgrHelper : ProcessUnitImplBase
    {
        protected DataMgrHelper()
        {
            CommandEntries = new List<CommandEntry>();
        }

        /// <summary>
        /// Builds an entry with no type, so Verify accepts any value for this name.
        /// </summary>
        protected static CommandEntry Make2(RecordParams name)
        {
            return new CommandEntry(name, null);
        }

        /// <summary>
        /// Records T so that Verify can check the value's type or convert it.
        /// </summary>
        protected static CommandEntry Make<T>(RecordParams name)
        {
            return new CommandEntry(name, typeof(T));
        }

        protected List<CommandEntry> CommandEntries { get; private set; }

        private readonly List<DataModelBase> _dataMgrCallbacks = new List<DataModelBase>();

        protected bool CommandContains(RecordParams param)
        {
            foreach(var ce in CommandEntries)
                if (ce.Name == param)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns param when the value is accepted, PARAM_TYPE_ERR when it cannot be converted,
        /// and INVALID when no entry has this name; RV_INIT passes without a lookup. Only the first
        /// entry with a matching name is checked, and because value is passed by ref, the caller
        /// gets whatever conversion leaves in it.
        /// </summary>
        protected RecordParams Verify(RecordParams param, ref object value)
        {
            if (param == RecordParams.RV_INIT)
                return param;
            foreach(var ce in CommandEntries)
            {
                if (ce.Name != param)
                    continue;
                // A null value or an untyped entry passes as it is, and an exact type match needs
                // no conversion.
                if (value == null || ce.Type == null || value.GetType() == ce.Type)
                    return param;
                var type = VarParam.VType(ce.Type);
                if (VarParam.TryConvert(ref value, type))
                {
                    if (_debugParamType) Logger.WriteLineInfo("DM.Verify Convert param {0}:{1} type {2} to {3}", param, value, type, ce.Type);
                    return param;
                }
                if (_debugParamType) Logger.WriteLineInfo("DM.Verify Can not convert param {0}:{1} type {2} to {3}", param, value, VarParam.VType(value), ce.Type);
                return RecordParams.PARAM_TYPE_ERR;
            }
            return RecordParams.INVALID;
        }

        private static bool _debugParamType;

        /// <summary>
        /// Adapts the event's (sender, message) shape to DataMgrCallback and drops the sender.
        /// </summary>
        protected void DataMgrCallbackFunc(object client, DataManageMessage message)
        {
            DataMgrCallback(message);
        }

        protected abstract void DataMgrCallback(DataManageMessage m);

        protected void SetDataMgrCallback(DataModelBase oldDataModel, DataModelBase newDataModel)
        {
            if (oldDataModel != null)
            {
                // Unsubscribes the old model only if this list holds it, and stops at the first
                // match.
                for (var i = _dataMgrCallbacks.Count - 1; i >= 0; --i)
                {
                    if (ReferenceEquals(_dataMgrCallbacks[i], oldDataModel))
                    {
                        oldDataModel.TriggerCallbackEvent -= DataMgrCallbackFunc;
                        _dataMgrCallbacks.RemoveAt(i);
                        break;
                    }
                }
            }

            if (newDataModel != null)
            {
                var exist = false;
                // The duplicate check stops the same model from being subscribed twice, which
                // would deliver each message twice.
                for (var i = _dataMgrCallbacks.Count - 1; i >= 0; --i)
                {
                    if (ReferenceEquals(_dataMgrCallbacks[i], newDataModel))
                    {
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    newDataModel.TriggerCallbackEvent += DataMgrCallbackFunc;
                    _dataMgrCallbacks.Add(newDataModel);
                }
            }
        }

        protected virtual void DeleteAllDataMgrCallbacks()
        {
            // Walks backwards because each call removes the current item from the list.
            for (var i = _dataMgrCallbacks.Count - 1; i >= 0; --i)
            {
                SetDataMgrCallback(_dataMgrCallbacks[i], null);
            }
            _dataMgrCallbacks.Clear();
        }

        protected void CallbacksFromInterval(DataModelBase dmObj, TimeStamp firstTime, TimeStamp lastTime)
        {
            var msgs = dmObj.CallbacksFromInterval(firstTime, lastTime);
            // A null result means there is nothing to replay.
            if (msgs == null)
                return;
            // Inside the WaitFor scope, the Written lock is released for the dispatch loop and
            // waited on again before the scope ends, so the handlers run without it held.
            using (WaitFor.Create(dmObj.Locker, WaitKindEnum.Written))
            {
                dmObj.Locker.Release(WaitKindEnum.Written);
                foreach (var msg in msgs)
                    CallbacksFromInterval(msg);
                dmObj.Locker.Wait(WaitKindEnum.Written);
            }
        }

        protected abstract void CallbacksFromInterval(DataManageMessage msg);

        /// <summary>
        /// Reads a parameter saved on the data model into value; when it was not saved, or was
        /// saved as another type, value is left as it is.
        /// </summary>
        protected void ParamDeserialize<T>(ParamCategoryEnum category, DataModelBase dmObj, RecordParams param, ref T value)
        {
            // A null dmObj leaves value unchanged; the lookup reads the parameter at
            // TimeStamp.LastTime.
            if (dmObj != null && dmObj.TryGetParameter(param, out T saved, TimeStamp.LastTime, category))
                value = saved;
        }
    }
}
