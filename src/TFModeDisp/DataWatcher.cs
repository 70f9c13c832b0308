/*
 * Times named sections of code against one shared Stopwatch and logs per-name totals. StartWatch
 * creates the entry for a name on first use, counts the call and returns a disposable timer.
 * Disposing that timer adds the elapsed ticks and one completed call to the name's entry. LogIf
 * writes the totals through Logger once the call count passes MaxCountForLogIf, then clears that
 * count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    /// <summary>
    /// 统计处理函数运行时间
    /// </summary>
    class DataWatcher
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Counts StartWatch calls across all names; only LogIf sets it back to zero, and Reset
        /// leaves it alone.
        /// </summary>
        private int _count = 0;
        public int Count => _count;
        /// <summary>
        /// Compared with a strict greater-than, so with the default 500 the 501st call is the first
        /// that makes LogIf write.
        /// </summary>
        public int MaxCountForLogIf { get; set; } = 500;

        /// <summary>
        /// 健为函数名称，值为耗时
        /// </summary>
        private IDictionary<string, DataContext> _statistics = new Dictionary<string, DataContext>();

        public DataWatcher()
        {

        }

        /// <summary>
        /// Stopwatch.Reset also stops the watch; the next StartWatch starts it again from zero.
        /// </summary>
        public void Reset()
        {
            foreach (var kvp in _statistics)
            {
                kvp.Value.Ticks = 0;
                kvp.Value.Count = 0;
            }

            _stopwatch.Reset();
        }

        private class DataContext
        {
            private readonly string _data;
            public long Ticks;
            public int Count;

            public DataContext(string data)
            {
                _data = data;
            }
        }

        private class Watcher : IDisposable
        {
            public Watcher(DataWatcher owner, string func)
            {
                _owner = owner;
                _func = func;
                _startTime = owner._stopwatch.Elapsed.Ticks;
            }

            public void Dispose()
            {
                // Clearing _owner below makes a second Dispose do nothing, so one timing is never
                // added twice.
                if (_owner != null)
                {
                    long timeTaken = _owner._stopwatch.Elapsed.Ticks - _startTime;
                    // The entry always exists here, because StartWatch creates it before it builds
                    // the Watcher.
                    var context = _owner._statistics[_func];

                    context.Count++;
                    context.Ticks += timeTaken;
                }

                _owner = null;
            }

            private DataWatcher _owner;
            private string _func;
            private long _startTime;
        }

        public IDisposable StartWatch(string func)
        {
            if (!_stopwatch.IsRunning)
            {
                _stopwatch.Start();
            }

            if (!_statistics.ContainsKey(func))
            {
                _statistics[func] = new DataContext(func);
            }

            ++_count;
            return new Watcher(this, func);
        }

        public void LogIf()
        {
            if (Count > MaxCountForLogIf)
            {
                LogToFile();
                _count = 0;
            }
        }

        public void LogToFile()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append($"DataWatcher Total:");
            foreach (var kvp in _statistics)
            {
                // Elapsed ticks are 100 ns units, so dividing by 10000 gives milliseconds: 25000
                // ticks over 2 calls prints 2.5ms and avg 1.25.
                stringBuilder.Append(
                    $"({kvp.Key},{kvp.Value.Ticks * 1.0 / 10000}ms,{kvp.Value.Count},avg:{kvp.Value.Ticks * 1.0 / 10000 / kvp.Value.Count});");
                stringBuilder.AppendLine();
            }

            Logger.ForceWriteLine(stringBuilder.ToString());
        }
    }
}
