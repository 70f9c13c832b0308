using System;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using ParamResult = ProcessMgr.ParamResult;

namespace Alsaren.ProcessUnits.DisplayLib.TraceDisp
{
    /// <summary>
    /// One physiological trace on the trace display: the samples of its trace record and the
    /// display value of each pixel (NaN where nothing is drawn).
    /// </summary>
    public abstract class TraceEntry : ITraceEntry
    {
        private readonly TraceRecord _record;
        private readonly double _fullScale;

        protected TraceEntry(TraceRecord record, TraceTypeEnum type, string section)
        {
            _record = record;
            Type = type;
            PolyLine = new double[0];
            // A sample of +fullScale is drawn at the top, -fullScale at the bottom.
            _fullScale = ResourceManager.GetValue<double>(section, "FullScale", 2048);
        }

        public TraceTypeEnum Type { get; }

        public double[] PolyLine { get; private set; }

        public void DoTransaction()
        {
        }

        public ParamResult GetDmrParam(DataModelBase dmObj, RecordParams paramName, ref object param)
        {
            return ParamResult.NotHandled;
        }

        public void ReadStateFromDataManager(DataModelBase dmObj, ParamCategoryEnum category)
        {
        }

        /// <summary>
        /// A line of another length is replaced by one of count blank (NaN) pixels; a line of that
        /// length is kept, so a live sweep only redraws its new part.
        /// </summary>
        public void ResetTracePoints(int count)
        {
            if (PolyLine.Length == count)
                return;
            var line = new double[count];
            Array.Fill(line, double.NaN);
            PolyLine = line;
        }

        public void SaveStateToDataManager(DataModelBase dmObj, ParamCategoryEnum category)
        {
        }

        public ParamResult SetDmrParam(DataModelBase dmObj, RecordParams paramName, object param)
        {
            return ParamResult.NotHandled;
        }

        public bool UpdateTraceSamples(double startTime, double endTime, out TraceDataInfo[] samples, out double[] times)
        {
            return _record.GetSamples(startTime, endTime, out samples, out times);
        }

        public bool UpdateTraceTimes(double startTime, double endTime, out double[] times)
        {
            return _record.GetSamples(startTime, endTime, out _, out times);
        }

        /// <summary>The height from the top of the trace area, 0 to 1; a zero sample is at the middle.</summary>
        public double ValueToDisplay(double traceValue)
        {
            return 0.5 - 0.5 * traceValue / _fullScale;
        }
    }

    public sealed class ECGTraceEntry : TraceEntry
    {
        public ECGTraceEntry(TraceRecord record)
            : base(record, TraceTypeEnum.Ecg, "EcgTrace")
        {
        }
    }

    public sealed class CardicSoundTraceEntry : TraceEntry
    {
        public CardicSoundTraceEntry(TraceRecord record)
            : base(record, TraceTypeEnum.CardicSound, "CardicSoundTrace")
        {
        }
    }

    public sealed class PulseTraceEntry : TraceEntry
    {
        public PulseTraceEntry(TraceRecord record)
            : base(record, TraceTypeEnum.Pulse, "PulseTrace")
        {
        }
    }
}
