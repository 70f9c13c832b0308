// Stand-in for the host's data-model base classes: objects that store record parameters over
// time and raise data-manager notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Threads;

namespace Alsaren.DataManager.Base
{
    public partial class ObjectBase
    {
    }

    public delegate void DataManageCallback(object client, DataManageMessage message);

    /// <summary>
    /// Keeps every parameter as a list of (time, value) pairs; a read at a time gets the last
    /// value set at or before it. Values set without a time hold from the start.
    /// </summary>
    public partial class DataModelBase : ObjectBase
    {
        private readonly Dictionary<RecordParams, List<KeyValuePair<double, object>>> _parameters =
            new Dictionary<RecordParams, List<KeyValuePair<double, object>>>();
        private readonly List<DataManageMessage> _messages = new List<DataManageMessage>();

        public event DataManageCallback TriggerCallbackEvent;

        public Locker Locker { get; } = new Locker();

        public virtual void SetParameter<T>(RecordParams param, T value, TimeStamp time)
        {
            lock (_parameters)
            {
                if (!_parameters.TryGetValue(param, out var list))
                {
                    _parameters[param] = list = new List<KeyValuePair<double, object>>();
                }
                var t = (double)time;
                list.RemoveAll(p => p.Key >= t);
                list.Add(new KeyValuePair<double, object>(t, value));
            }
        }

        public void SetParameter<T>(ParamCategoryEnum category, RecordParams param, T value, TimeStamp time)
        {
            SetParameter(param, value, time);
        }

        public bool SetParameter<T>(ParamCategoryEnum category, RecordParams param, T value)
        {
            SetParameter(param, value, TimeStamp.FirstTime);
            return true;
        }

        public bool SetParameter<T>(RecordParams param, T value)
        {
            SetParameter(param, value, TimeStamp.FirstTime);
            return true;
        }

        public bool TryGetParameter(RecordParams param, out object value, TimeStamp time)
        {
            lock (_parameters)
            {
                value = null;
                if (!_parameters.TryGetValue(param, out var list))
                    return false;
                // ErrorTime stands for no time: the last value is read.
                var t = time == TimeStamp.ErrorTime ? double.MaxValue : (double)time;
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].Key <= t)
                    {
                        value = list[i].Value;
                        return true;
                    }
                }
                return false;
            }
        }

        public bool TryGetParameter<T>(RecordParams param, out T value, TimeStamp time)
        {
            if (TryGetParameter(param, out object raw, time) && VarParam.TryCast(raw, out value))
                return true;
            value = default;
            return false;
        }

        public bool TryGetParameter<T>(RecordParams param, out T value)
        {
            return TryGetParameter(param, out value, TimeStamp.LastTime);
        }

        public T GetParameter<T>(RecordParams param, T defaultValue, TimeStamp time)
        {
            return TryGetParameter(param, out T value, time) ? value : defaultValue;
        }

        public T GetParameter<T>(RecordParams param, T defaultValue)
        {
            return GetParameter(param, defaultValue, TimeStamp.LastTime);
        }

        public T GetParameter<T>(RecordParams param)
        {
            return GetParameter(param, default(T), TimeStamp.LastTime);
        }

        public T GetDirectValue<T>(RecordParams param)
        {
            return GetParameter(param, default(T), TimeStamp.LastTime);
        }

        public bool TryGetParameter<T>(RecordParams param, out T value, TimeStamp time, ParamCategoryEnum category)
        {
            return TryGetParameter(param, out value, time);
        }

        /// <summary>A parameter kept for a time interval: the value set at the interval's end.</summary>
        public bool TryGetParameter<T>(RecordParams param, TimeInterval interval, out T value, TimeStamp time, ParamCategoryEnum category)
        {
            return TryGetParameter(param, out value, interval.End);
        }

        /// <summary>Marks a parameter as not saved with the record; the stand-in keeps no such list.</summary>
        public void SetTemporary(ParamCategoryEnum category, RecordParams param)
        {
        }

        public TimeInterval GetTimeInterval(string name)
        {
            return GetParameter(RecordParams.RntTimeInterval, TimeInterval.EmptyTimeInterval);
        }

        /// <summary>Raises a notification with a value at the last time.</summary>
        public void Raise(UpdateIdEnum id, object value)
        {
            Notify(new DataManageMessage(id, this, value, TimeStamp.LastTime));
        }

        public static void Release<T>(ref T dataModel) where T : class
        {
            dataModel = null;
        }

        /// <summary>Stores the message for interval replay and raises it to the subscribers.</summary>
        public void Notify(DataManageMessage message)
        {
            lock (_messages)
            {
                _messages.Add(message);
            }
            TriggerCallbackEvent?.Invoke(this, message);
        }

        /// <summary>Messages stored with a time after first and up to last, or null when none.</summary>
        public IList<DataManageMessage> CallbacksFromInterval(TimeStamp firstTime, TimeStamp lastTime)
        {
            lock (_messages)
            {
                var list = _messages.Where(m => m.Time > firstTime && m.Time <= lastTime).ToList();
                return list.Count == 0 ? null : list;
            }
        }
    }

    /// <summary>A parameter with a current and a pending value; a value type, usable unassigned.</summary>
    public partial struct ProcessUnitParam<T>
    {
        public ProcessUnitParam(T value)
        {
            Current = value;
            New = value;
        }

        public ProcessUnitParam() : this(default(T)) { }

        public T Current { get; set; }

        public T New { get; set; }

        /// <summary>Sets both the current and the pending value.</summary>
        public void Init(T value)
        {
            Current = value;
            New = value;
        }

        public void SetCurrent(T value)
        {
            Current = value;
        }

        public bool Changed()
        {
            return !EqualityComparer<T>.Default.Equals(Current, New);
        }

        /// <summary>Makes the pending value current; true when it differed.</summary>
        public bool DoTransaction()
        {
            var changed = Changed();
            Current = New;
            return changed;
        }
    }

    /// <summary>Value conversions for parameters handed in as objects.</summary>
    public static partial class VarParam
    {
        public static Type VType(Type type)
        {
            return System.Nullable.GetUnderlyingType(type) ?? type;
        }

        public static Type VType(object value)
        {
            return value?.GetType();
        }

        public static bool TryConvert(ref object value, Type type)
        {
            if (value == null || type == null)
                return false;
            if (type.IsInstanceOfType(value))
                return true;
            try
            {
                if (type.IsEnum)
                {
                    value = value is string s ? System.Enum.Parse(type, s) : System.Enum.ToObject(type, value);
                    return true;
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    value = Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
            }
            return false;
        }

        public static bool TryCast<T>(object raw, out T value)
        {
            if (raw is T t)
            {
                value = t;
                return true;
            }
            object converted = raw;
            if (TryConvert(ref converted, VType(typeof(T))))
            {
                value = (T)converted;
                return true;
            }
            value = default;
            return false;
        }
    }
}

namespace Alsaren.DataManager.Threads
{
    public enum WaitKindEnum
    {
        Written,
    }

    /// <summary>A lock per wait kind, taken with Wait and given back with Release.</summary>
    public partial class Locker
    {
        private readonly SemaphoreSlim _written = new SemaphoreSlim(1, 1);

        public void Wait(WaitKindEnum kind) { _written.Wait(); }

        public void Release(WaitKindEnum kind) { _written.Release(); }
    }

    public static partial class WaitFor
    {
        public static IDisposable Create(Locker locker, WaitKindEnum kind)
        {
            locker.Wait(kind);
            return new Releaser(locker, kind);
        }

        private sealed class Releaser : IDisposable
        {
            private readonly Locker _locker;
            private readonly WaitKindEnum _kind;

            public Releaser(Locker locker, WaitKindEnum kind) { _locker = locker; _kind = kind; }

            public void Dispose() { _locker.Release(_kind); }
        }
    }
}
