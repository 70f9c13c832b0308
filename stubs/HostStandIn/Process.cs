// Stand-in for the host's processing framework: the imaging parameter store (ImagePP), process
// unit names and interfaces.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Process
{
    /// <summary>
    /// The imaging parameter store of a system: values by section and tag. A native library gets
    /// its Handle; reads that find nothing give the default.
    /// </summary>
    public partial class ImagePP : IDisposable
    {
        private readonly Dictionary<(string, string), object> _values = new Dictionary<(string, string), object>();
        private GCHandle _self;

        public ImagePP()
        {
            _self = GCHandle.Alloc(this, GCHandleType.Normal);
        }

        public IntPtr Handle => GCHandle.ToIntPtr(_self);

        public void SetValue(string section, string tag, object value)
        {
            lock (_values)
            {
                _values[(section, tag)] = value;
            }
        }

        private bool TryGet(string section, string tag, out object value)
        {
            lock (_values)
            {
                return _values.TryGetValue((section, tag), out value);
            }
        }

        public T GetValue<T>(string section, string tag, T def)
        {
            return TryGet(section, tag, out var raw) && VarParam.TryCast(raw, out T value) ? value : def;
        }

        /// <summary>One element of a list value (a list, an array or a comma separated string).</summary>
        public T GetParamInArray<T>(string section, string tag, int pos, T def)
        {
            var list = ReadList<T>(section, tag);
            return list != null && pos >= 0 && pos < list.Count ? list[pos] : def;
        }

        /// <summary>Fills values with the stored list, or with the defaults when none is stored; true when one is stored.</summary>
        public bool GetParameter<T>(string section, string tag, List<T> values, List<T> defs)
        {
            var stored = ReadList<T>(section, tag);
            values.Clear();
            values.AddRange(stored ?? defs);
            return stored != null;
        }

        private List<T> ReadList<T>(string section, string tag)
        {
            if (!TryGet(section, tag, out var raw) || raw == null)
                return null;
            if (raw is IEnumerable<T> typed)
                return new List<T>(typed);
            var items = raw is string s ? s.Split(',') : null;
            if (items == null)
                return null;
            var list = new List<T>();
            foreach (var item in items)
            {
                object converted = item.Trim();
                if (!VarParam.TryConvert(ref converted, typeof(T)))
                    return null;
                list.Add((T)converted);
            }
            return list;
        }

        public void Dispose()
        {
            if (_self.IsAllocated)
                _self.Free();
        }
    }

    public static partial class ImagePPEx
    {
        /// <summary>The section suffix of a mode: its description.</summary>
        public static string GetModeSuffix(this string modeDescription, string defaultSuffix = null)
        {
            return modeDescription ?? defaultSuffix ?? string.Empty;
        }

        /// <summary>The section suffix of a mode given by number: the number's text.</summary>
        public static string GetModeSuffix(int mode)
        {
            return mode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A value of section+suffix, else of the section alone, else the default.</summary>
        public static T GetValue<T>(ImagePP imagePP, string section, string suffix, string tag, T def)
        {
            return imagePP.GetValue(section + suffix, tag, imagePP.GetValue(section, tag, def));
        }
    }

    public partial class ProcessUnitId
    {
        public ProcessUnitId(string name) { Name = name; }

        public string Name { get; }

        public override string ToString() { return Name; }
    }
}

namespace Alsaren.DataManager.Process.ProcessUnits
{
    using Alsaren.DataManager.Modes;

    /// <summary>What a unit writes into a mode record's output.</summary>
    public partial class OutputSetting
    {
        public SampleTypeEnum SampleType { get; set; } = SampleTypeEnum.Unset;
    }
}

namespace Alsaren.DataManager.Infrastructure
{
    using Alsaren.DataManager.Process.ProcessUnits;
    using ParamResult = ProcessMgr.ParamResult;
    using RunResult = ProcessMgr.RunResult;
    using TransactionResult = ProcessMgr.TransactionResult;

    /// <summary>A process unit as the data manager drives it.</summary>
    public interface IProcessUnit
    {
        void Clear();
        bool Initialize();
        void SetLinkParam(ProcessorCmdEnum paramName, object param);
        bool GetLinkParam(ProcessorCmdEnum paramName, out object param);
        Frame Update(double dataManagerTime);
        Frame Update(Frame frame);
        void SetRunMode(RunModeEnum runMode);
        void SetViewPort(IntRect viewPort);
        TransactionResult StartTransaction();
        TransactionResult DoTransaction();
        ParamResult SetParam(DataModelBase dmObject, RecordParams paramName, object param);
        ParamResult GetParam(DataModelBase dmObject, RecordParams paramName, out object param);
        RunResult CalcParameter(DataModelBase dmObject, RecordParams paramName, object placement, ref object returnValue);
        RunResult Release();
        bool IsTimeDependent();
        void SetLinkOptions(IList<ProcessUnitOptions> options);
        void SetScannerCtrl(UpdateIdEnum enumValue);
        void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting);
    }
}
