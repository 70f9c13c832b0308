// Stand-in for the host's infrastructure assembly (logging, resources, services, basic types):
// only the members that the library calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Alsaren.Infrastructure
{
    public enum LogType
    {
        None,
        Error,
        Warning,
        Info,
        All,
    }

    /// <summary>Writes log lines to standard error.</summary>
    public static partial class Logger
    {
        private static readonly object _sync = new object();

        public static LogType ShowLogType { get; set; } = LogType.All;

        public static bool IgnoreNative { get; set; }

        public static Times.CpuClock ErrorMonitorClock { get; } = new Times.CpuClock();

        /// <summary>Raised with each line written, after it reached standard error.</summary>
        public static event Action<TraceLevel, string> LineWritten;

        private static void Write(TraceLevel level, string format, object[] args)
        {
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (_sync)
            {
                Console.Error.WriteLine("[{0}] {1}", level, text);
            }
            LineWritten?.Invoke(level, text);
        }

        public static void WriteLineError(string format, params object[] args) { Write(TraceLevel.Error, format, args); }

        public static void WriteLineErrorIf(bool condition, string format, params object[] args) { if (condition) Write(TraceLevel.Error, format, args); }

        public static void WriteLineWarning(string format, params object[] args) { Write(TraceLevel.Warning, format, args); }

        public static void WriteLineInfo(string format, params object[] args) { Write(TraceLevel.Info, format, args); }

        public static void WriteLineInfoIf(bool condition, string format, params object[] args) { if (condition) Write(TraceLevel.Info, format, args); }

        public static void WriteLineVerbose(string format, params object[] args) { Write(TraceLevel.Verbose, format, args); }

        public static void ForceWriteLine(string format, params object[] args) { Write(TraceLevel.Info, format, args); }

        public static void ForceWriteLineIf(bool condition, string format, params object[] args) { if (condition) Write(TraceLevel.Info, format, args); }

        /// <summary>Native lines: TraceLevel.Off is written as an information line.</summary>
        public static void WriteNativeLogIf(TraceLevel level, string format, object[] args, bool condition)
        {
            Write(level == TraceLevel.Off ? TraceLevel.Info : level, format, args);
        }
    }

    /// <summary>Resource look-ups: the values the host's configuration set, else the default the caller gives.</summary>
    public static partial class ResourceManager
    {
        private static readonly Dictionary<(string, string), object> _values = new Dictionary<(string, string), object>();

        /// <summary>Sets a value of a section, as the host's configuration would.</summary>
        public static void SetValue(string section, string key, object value)
        {
            lock (_values)
                _values[(section, key)] = value;
        }

        public static T GetValue<T>(string section, string key, T defaultValue)
        {
            object value;
            lock (_values)
            {
                if (!_values.TryGetValue((section, key), out value))
                    return defaultValue;
            }
            if (value is T typed)
                return typed;
            if (typeof(T).IsEnum)
                return (T)Enum.Parse(typeof(T), value.ToString());
            return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Alsaren.Infrastructure.Times
{
    /// <summary>Elapsed time since construction.</summary>
    public partial class CpuClock
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public double TotalMilliSeconds => _watch.Elapsed.TotalMilliseconds;
    }
}

namespace Alsaren.Infrastructure.DataTypes
{
    public partial struct IntSize
    {
        public IntSize(int width, int height) { Width = width; Height = height; }

        public int Width { get; set; }

        public int Height { get; set; }
    }

    public partial struct IntRect : IEquatable<IntRect>
    {
        public IntRect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }

        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>Setting an edge moves it alone; the opposite edge stays.</summary>
        public int Left { get => X; set { Width += X - value; X = value; } }

        public int Top { get => Y; set { Height += Y - value; Y = value; } }

        public int Right { get => X + Width; set => Width = value - X; }

        public int Bottom { get => Y + Height; set => Height = value - Y; }

        public bool IsValid() { return Width > 0 && Height > 0; }

        public void Reset() { X = Y = Width = Height = 0; }

        public bool Equals(IntRect other) { return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height; }

        public override bool Equals(object obj) { return obj is IntRect r && Equals(r); }

        public override int GetHashCode() { return HashCode.Combine(X, Y, Width, Height); }

        public static bool operator ==(IntRect a, IntRect b) { return a.Equals(b); }

        public static bool operator !=(IntRect a, IntRect b) { return !a.Equals(b); }

        public override string ToString() { return $"({X},{Y},{Width},{Height})"; }
    }
}

namespace Alsaren.Infrastructure.Collections
{
    public interface IReadableList<out T> : IEnumerable<T>
    {
        int Count { get; }

        T this[int index] { get; }
    }
}

namespace Alsaren.Infrastructure.UtilityService
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>Runs work items on the thread pool, at most maxThreads at once, and waits for them.</summary>
    public partial class AsyncTaskManager
    {
        private readonly List<Task> _tasks = new List<Task>();
        private CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly SemaphoreSlim _slots;

        public static AsyncTaskManager Instance { get; } = new AsyncTaskManager("Shared", Environment.ProcessorCount);

        public AsyncTaskManager(string name, int maxThreads)
        {
            Name = name;
            _slots = new SemaphoreSlim(Math.Max(1, maxThreads));
        }

        public string Name { get; }

        public bool Busy { get { lock (_tasks) { _tasks.RemoveAll(t => t.IsCompleted); return _tasks.Count > 0; } } }

        public void QueueUserWorkItem(WaitCallback callback, object state)
        {
            var token = _cancel.Token;
            var task = Task.Run(() =>
            {
                _slots.Wait();
                try
                {
                    if (!token.IsCancellationRequested) callback(state);
                }
                finally
                {
                    _slots.Release();
                }
            });
            lock (_tasks)
            {
                _tasks.Add(task);
            }
        }

        public void CompletedAllTask()
        {
            Task[] tasks;
            lock (_tasks)
            {
                tasks = _tasks.ToArray();
                _tasks.Clear();
            }
            Task.WaitAll(tasks);
        }

        public void CancelAllTask()
        {
            _cancel.Cancel();
            CompletedAllTask();
            _cancel = new CancellationTokenSource();
        }
    }
}
