// Stand-in for the host: the members of frames, caches, mode kinds and task managers that the
// volume filters (3D and 4D volume building) use. Plain: a volume frame knows how many planes
// hold data, caches copy their parameters, the task manager waits for its tasks.
using System;
using System.Linq;
using System.Threading.Tasks;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.Exceptions
{
    /// <summary>Thrown when a volume is asked for before all its planes arrived.</summary>
    public partial class VolumeNotReadyException : Exception
    {
        public VolumeNotReadyException() : base("The volume is not complete yet.") { }
    }
}

namespace Alsaren.DataManager.Data
{
    public partial struct TimeInterval
    {
        /// <summary>The interval that holds every time.</summary>
        public static readonly TimeInterval WholeTimeAxis = new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime);
    }

    public partial struct TimeStamp
    {
        public static TimeStamp operator *(TimeStamp a, double b) { return new TimeStamp(a._value * b); }
    }
}

namespace Alsaren.DataManager.ImageBuffer
{
    /// <summary>A frame that is a volume: how many of its planes hold data.</summary>
    public interface I3DVolume
    {
        int Planes { get; set; }
    }

    public partial class Frame : I3DVolume
    {
        private int? _planes;

        /// <summary>Planes that hold data; all of GridSize.Z until set.</summary>
        public int Planes
        {
            get => _planes ?? Math.Max(1, GridSize.Z);
            set => _planes = value;
        }

        public bool Disposed => IsDisposed;

        /// <summary>The time the volume was captured in.</summary>
        public TimeStamp VolumeTime { get; private set; }

        public void SetVolumnTime(TimeStamp time) { VolumeTime = time; }
    }
}

namespace Alsaren.DataManager.Processing
{
    using Alsaren.DataManager.Modes;

    public partial class ProcessingCache
    {
        /// <summary>The kind of mode the cache holds frames of (its ModeType parameter).</summary>
        public ModeType ModeType => GetParameter<ModeType>(RecordParams.ModeType);

        /// <summary>Copies the parameter values set within the interval into the other cache.</summary>
        public void CopyParameters(ProcessingCache target, TimeInterval interval)
        {
            CopyParametersTo(target, interval);
        }
    }
}

namespace Alsaren.DataManager.Base
{
    public partial class DataModelBase
    {
        /// <summary>The value at the time, or default(T).</summary>
        public T GetParameter<T>(RecordParams param, TimeStamp time, ParamCategoryEnum category)
        {
            return GetParameter(param, default(T), time);
        }

        /// <summary>Copies the values set within the interval (a value from before it counts at its start).</summary>
        protected void CopyParametersTo(DataModelBase target, TimeInterval interval)
        {
            lock (_parameters)
            {
                foreach (var pair in _parameters)
                {
                    foreach (var value in pair.Value.Where(v => v.Key <= (double)interval.End))
                        target.SetParameter(pair.Key, value.Value, new TimeStamp(Math.Max(value.Key, (double)interval.Start)));
                }
            }
        }
    }
}

namespace Alsaren.DataManager.Modes
{
    /// <summary>Mode kinds made from another kind under a name of their own.</summary>
    public static partial class ModeTypeExtension
    {
        /// <summary>A kind equal to the base, described as base.name, or the base for an empty name.</summary>
        public static ModeType CreateInstance(ModeType baseType, string name)
        {
            return ModeType.Derive(baseType, name);
        }
    }

    public sealed partial class ModeType
    {
        internal static ModeType Derive(ModeType baseType, string name)
        {
            return string.IsNullOrEmpty(name)
                ? baseType
                : new ModeType(baseType.Description + "." + name, baseType);
        }
    }
}

namespace Alsaren.DataManager.Memory
{
    public static partial class NativeMemory
    {
        public static void CopyMemory(IntPtr destination, IntPtr source, uint length) { Copy(destination, source, (int)length); }

        public static void Copy(IntPtr destination, IntPtr source, uint length) { Copy(destination, source, (int)length); }
    }
}

namespace Alsaren.Infrastructure.UtilityService
{
    public partial class AsyncTaskManager
    {
        public void QueueUserWorkItem(Action action)
        {
            QueueUserWorkItem(_ => action(), null);
        }

        /// <summary>Waits up to the seconds for every queued task; true when all finished.</summary>
        public bool CompletedAllTask(int seconds)
        {
            Task[] tasks;
            lock (_tasks)
                tasks = _tasks.ToArray();
            try
            {
                return Task.WaitAll(tasks, TimeSpan.FromSeconds(seconds));
            }
            catch (AggregateException e)
            {
                // A task that failed has finished too; its error goes to the log.
                foreach (var inner in e.InnerExceptions)
                    Logger.WriteLineError("{0}: task failed: {1}", Name, inner);
                return true;
            }
        }
    }
}
