// Stands in for the host's image-map library (the display LUT engine) and the look-up table
// base class: plain, it stores what is set and returns it; of the tables it computes only the
// flow code table and answers an instruction to compute another with failure.
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.GraphTransform
{
    public enum CodeCommandEnum
    {
        ARBPRIORITYINDEX_CODE = 0,
        ARBPRIORITYRANGE_CODE = 1,
        ARBPRIORITY_CODE = 2,
        ARBTHRESHOLD_CODE = 3,
        ARBTISSUEPRIORITY_CODE = 4,
        ARBTRANSPARENT_CODE = 5,
        ATOLEVEL_CODE = 6,
        ATO_CODE = 7,
        AUTO_RELATED_PARA = 8,
        BASELINE_CODE = 9,
        CCE_DISPID_RGBACCEPT = 10,
        CDE_ParameterType_ColorBar_BaseLine = 11,
        CDE_ParameterType_Visible_Mode = 12,
        CME_PersistAdapt = 13,
        CME_PersistAlgorithm = 14,
        CME_PersistBlend = 15,
        CODEDYNAMICRANGE_CODE = 16,
        CODESWEIDYNAMICRANGE_CODE = 17,
        CODE_ATO = 18,
        CODE_AUTOLUT_THRESHOLD = 19,
        CODE_AUTOLUT_TISSUE_PRI = 20,
        CODE_AUTOLUT_TRANSPARENT = 21,
        CODE_AUTO_SEPARATE = 22,
        CODE_CHANGE_CODE = 23,
        CODE_COMPRESS = 24,
        CODE_COMPRESS_ANATOMY = 25,
        CODE_COMPRESS_D = 26,
        CODE_COMPRESS_FLOW = 27,
        CODE_COMPRESS_M = 28,
        CODE_CONTRAST_DR = 29,
        CODE_FLOW_BASELINE = 30,
        CODE_FLOW_COLORMAP = 31,
        CODE_FLOW_INVERT = 32,
        CODE_FLOW_REJECT = 33,
        CODE_FLOW_TISSUE_THRESHOLD = 34,
        CODE_FLOW_TRANSPARENCY = 35,
        CODE_FLOW_VARIANCE = 36,
        CODE_GAIN = 37,
        CODE_GAIN_ANATOMY = 38,
        CODE_GAIN_D = 39,
        CODE_GAIN_FLOW = 40,
        CODE_GAIN_M = 41,
        CODE_GRAYMAP_CHANGED_ATO = 42,
        CODE_INGAIN_CODE = 43,
        CODE_INVALID = 44,
        CODE_INVERT = 45,
        CODE_LUT = 46,
        CODE_LUT_ANATOMY = 47,
        CODE_LUT_D = 48,
        CODE_LUT_FLOW = 49,
        CODE_LUT_M = 50,
        CODE_MD_PROCESS_TYPE = 51,
        CODE_OFFSET = 52,
        CODE_OFFSET_ANATOMY = 53,
        CODE_OFFSET_BIAOJI = 54,
        CODE_OFFSET_D = 55,
        CODE_OFFSET_FLOW = 56,
        CODE_OFFSET_M = 57,
        CODE_PMVIMAP_CODE = 58,
        CODE_PMVI_DELETE_NUM = 59,
        CODE_PRF = 60,
        CODE_REJECT_ANATOMY = 61,
        CODE_REJECT_COM = 62,
        CODE_REJECT_D = 63,
        CODE_REJECT_M = 64,
        CODE_SWEITZ_CODE = 65,
        CODE_SWEI_TYPE = 66,
        CODE_TFA_PERSISTENCE = 67,
        CODE_TISSUE_COLORMAP = 68,
        CODE_TISSUE_COLORMAP_ANATOMY = 69,
        CODE_TISSUE_COLORMAP_BIAOJI = 70,
        CODE_TISSUE_COLORMAP_D = 71,
        CODE_TISSUE_COLORMAP_M = 72,
        CODE_TISSUE_TFA_ALGORITHM_NAME = 73,
        CODE_TISSUE_TFA_FRAME_COUNT = 74,
        CODE_TISSUE_TFA_NOISE_LEVEL = 75,
        CODE_TISSUE_TYPE = 76,
        CODE_VARIANCE = 77,
        COLORFLOWBRIGHTNESSLEVEL_CODE = 78,
        COLORFLOWBRIGHTNESS_OFFSET_CODE = 79,
        COLORINVERT_CODE = 80,
        COLORMAPMDFLOWTYPE_CODE = 81,
        COLORMAPMINTISSUETHRESHOLD_CODE = 82,
        COLORMAPTRANSPARENT_CODE = 83,
        COLORMAP_CODE = 84,
        COLORPTHRESH_OFFSET = 85,
        COMPRESS_CODE = 86,
        DOPPLERCOLORMAP_CODE = 87,
        DOPPLERCOMPRESS_CODE = 88,
        DOPPLERGAINOFFSET_CODE = 89,
        DOPPLERGAIN_CODE = 90,
        DOPPLERINVERT_CODE = 91,
        DOPPLERREJECT_CODE = 92,
        DsI_CfgBfI3D4dFlowColor_ti = 93,
        DsI_CfgBfI3D4dRenderingShp_ti = 94,
        DsI_CfgBfI3DTissueMap_ti = 95,
        FLOWBASELINE_CODE = 96,
        FLOWCOLORMAP_CODE = 97,
        FLOWCOMPRESS_CODE = 98,
        FLOWREJECT_CODE = 99,
        FLOWTYPE_CODE = 100,
        FTA_G_Duration_Persistence = 101,
        FTA_G_Sample_Persistence = 102,
        FTA_Update_Persistence_Value = 103,
        FlowEdgeThreshold = 104,
        FrameRate = 105,
        GAINOFFSET_CODE = 106,
        GAIN_CODE = 107,
        HARMONICCOLORMAP_CODE = 108,
        HARMONICCOMPRESS_CODE = 109,
        HARMONICGAINOFFSET_CODE = 110,
        HARMONICGAIN_CODE = 111,
        HARMONICREJECT_CODE = 112,
        INVERT_CODE = 113,
        MMODECOLORMAP_CODE = 114,
        MotionFactor = 115,
        None = 116,
        REJECT_CODE = 117,
        ROIINC_CODE = 118,
        SATURATION_CODE = 119,
        SWITCHCOLORMODE_CODE = 120,
        TFA_BALANCE_CODE = 121,
        TFA_TISSUE_DR_TYPE = 122,
        TFA_TISSUE_NOISE_LEVEL = 123,
        TFA_TISSUE_PERSISTENCE = 124,
        THIRD_EYE_ADDON_MODEL = 125,
        TISSUECOLORMAP_CODE = 126,
        TISSUECOMPRESS_CODE = 127,
        TISSUECONTRASTDR_CODE = 128,
        TISSUEGAINOFFSET_CODE = 129,
        TISSUEGAIN_CODE = 130,
        TISSUEREJECT_CODE = 131,
        TISSUE_TYPE = 132,
        VARIANCE_CODE = 133,
        VELOCITYTRANSITION_CODE = 134,
        VID_colorMap = 135,
    }

    /// <summary>
    /// The look-up tables by kind. The 3D display's flow map is the flow code table: a 16-bit code
    /// for each 20-bit flow sample, as the flow conversion reads it.
    /// </summary>
    public enum CodeTableEnum
    {
        ALGORITHM = 0,
        ALL_TABLES = 1,
        ARBITRATION = 2,
        CDE_Table_Achromatic = TISSUE,
        CDE_Table_Chromatic = TISSUE,
        CDE_Table_Flow = FLOW,
        CDE_Table_Isogram = 6,
        CDE_Table_UnDefined = 7,
        COLOR_AVERAGE = 8,
        FLOW = 9,
        FLOW_32 = 10,
        FLOW_ENCODER = 11,
        FlowMap = FLOW_ENCODER,
        FlowPreFilterCt = 13,
        Grayscale = 14,
        ITF = 15,
        Level = 16,
        MDFA = PROCESSED_FLOW,
        PROCESSED_FLOW = 18,
        PROCESSED_TISSUE = 19,
        PreFilterCt = 20,
        TAble4dColor = 21,
        TEXT = 22,
        TEXT_32 = 23,
        THIRD_TABLE = 24,
        TISSUE = 25,
        TISSUE_32 = 26,
        ThreeDRender = 27,
        Unit16GrayTfa = PROCESSED_TISSUE,
        XAXIS = 29,
        XAXIS_32 = 30,
    }

    public enum BfColorFormat
    {
        BPP32 = 0,
        Bgra32 = 1,
        Depth8 = 2,
        Format8bppIndexed = 3,
        Gray8 = 4,
        ModeMapColorFormat = 5,
        PixRGBA64 = 6,
        Rgba32 = 7,
    }

    /// <summary>Formats of a colour table; the first two index the surface and bitmap copies.</summary>
    public enum ColorTabFmt
    {
        ArgbDirect = 0,
        GrayWithAlpha = 0,
        BITMAP = 1,
        ColorMap = 2,
        _8bit = 3,
    }
}

namespace Alsaren.ImageMapLib
{
    public enum CTE_FlowType
    {
        CTE_DOPPLER = 0,
        CTE_ELASTICITY = 1,
        CTE_FLOW_ANGIO = 2,
        CTE_FLOW_ANGIO_1 = 3,
        CTE_FLOW_POWER = 4,
        CTE_FLOW_POWER_Vis = 5,
        CTE_SWEI = 6,
        kFlowVelocity = 7,
    }

    public enum CF_Order
    {
        GAddr = 0,
        GAddrL = 1,
        VisibleTisColor = 2,
    }

    /// <summary>Names of the algorithms and tables the engine knows.</summary>
    public static partial class ImageLutDefines
    {
        public const string cstrBpersistAlgorithm0 = "BpersistAlgorithm0";
        public const string cstrBpersistAlgorithm1 = "BpersistAlgorithm1";
        public const string cstrColorFlowCR = "ColorFlowCR";
        public const string cstrColorFlowWK = "ColorFlowWK";
        public const string cstrNormal = "Normal";
        public const string cstrRadiology = "Radiology";
        public const string cstrScaleFactor = "ScaleFactor";
        public const string cstrvelocityMap = "velocityMap";
    }

    /// <summary>The algorithm names the engine gives for the current mode.</summary>
    public partial class ImagePPResource
    {
        public string[] AlgTypes { get; } = { string.Empty, string.Empty, string.Empty };
        public string AutoBmodeOptType { get; set; } = string.Empty;
        public string FlowArbAlgorithmName { get; set; } = string.Empty;
        public string FlowCodeAlgorithmName { get; set; } = string.Empty;
        public string FlowColormap { get; set; } = string.Empty;
        public string TfaFlowAlgorithmName { get; set; } = string.Empty;
        public string TfaFlowAlgorithmType { get; set; } = string.Empty;
        public string TfaTissueAlgorithmName { get; set; } = string.Empty;
    }

    public partial class FBArbParArg
    {
        public CTE_FlowType FlowType { get; set; }
        public int Mode { get; set; }
        public int PowBitLength { get; set; }
        public int ArbTransparent { get; set; }
        public double ArbThreshold { get; set; }
        public double ArbTissuePri { get; set; }
        public bool sweiTrustedDisplay { get; set; }
    }

    public partial class FBTfaFlowArg
    {
        public CTE_FlowType FlowType { get; set; }
        public int Mode { get; set; }
        public double TfaFlowPersistence { get; set; }
        public string FBTfaLutType { get; set; }
        public string TfaFlowAlgorithmName { get; set; }
        public string DlutName { get; set; }
        public double TfaFlowCaptureTime { get; set; }
        public int PowBitLength { get; set; }
        public double FlowBaseline { get; set; }
        public int AceIndex { get; set; }
    }

    public partial class FBFlowCodeParArg
    {
        public CTE_FlowType FlowType { get; set; }
        public int Mode { get; set; }
        public double LowVelocityReject { get; set; }
        public string FlowEncAlgorithmName { get; set; }
        public int PowBitLength { get; set; }
        public double CFGain { get; set; }
        public int AceIndex { get; set; }
        public int EIDynamicRangeIndex { get; set; }
        public FImModesEnum FImMode { get; set; }
        public double SWEIDynamicRange { get; set; }
    }

    /// <summary>
    /// The display LUT engine, plain: parameters are stored by (parameter, mode, page) and read
    /// back; instructions and table updates are recorded; the flow code table alone is computed
    /// (the library has no table of its own for it), an instruction to compute another (a TFA
    /// table, a map page) fails (and deletes no PMVI table entry). The time filter algorithms of its resource
    /// are the image resources' values of section ImageMapLib (TfaTissueAlgorithmName,
    /// TfaFlowAlgorithmName).
    /// </summary>
    public partial class ImageMapLibCalc : IDisposable
    {
        private readonly Dictionary<(int, int, int), object> _values = new Dictionary<(int, int, int), object>();
        private readonly ImagePP _imagePP;
        private readonly IDataAccessProvider _dataAccessProvider;
        private ImagePPResource _resource;

        public ImageMapLibCalc(ImagePP imagePP, IDataAccessProvider dataAccessProvider)
        {
            _imagePP = imagePP;
            _dataAccessProvider = dataAccessProvider;
        }

        /// <summary>The instructions executed, in order, as (parameter, mode, page).</summary>
        public List<(int, int, int)> Instructions { get; } = new List<(int, int, int)>();

        /// <summary>The last argument of each Update call, by name.</summary>
        public Dictionary<string, object> Updates { get; } = new Dictionary<string, object>();

        public string TissueSuffix { get; private set; }
        public string FlowSuffix { get; private set; }

        public void Initialize(ImagePPResource resource, string tissueSuffix, string flowSuffix)
        {
            _resource = resource;
            TissueSuffix = tissueSuffix;
            FlowSuffix = flowSuffix;
            resource.TfaTissueAlgorithmName = _imagePP.GetValue("ImageMapLib", tissueSuffix, nameof(resource.TfaTissueAlgorithmName), resource.TfaTissueAlgorithmName);
            resource.TfaFlowAlgorithmName = _imagePP.GetValue("ImageMapLib", flowSuffix, nameof(resource.TfaFlowAlgorithmName), resource.TfaFlowAlgorithmName);
        }

        public void SetParameter(int parameter, int mode, object value, int page)
        {
            _values[(parameter, mode, page)] = value;
        }

        public ProcessMgr.RunResult GetParameter(int parameter, int mode, out object value, int page)
        {
            return _values.TryGetValue((parameter, mode, page), out value) ? ProcessMgr.RunResult.OK : ProcessMgr.RunResult.Fail;
        }

        public unsafe ProcessMgr.RunResult SetInstruction(int parameter, int mode, int page)
        {
            Instructions.Add((parameter, mode, page));
            // The PMVI table is not built, so none of its entries is deleted.
            if (parameter == (int)RecordParams.DlutParIndex && mode == (int)RecordParams.PMVIStoreTable)
                _values[((int)RecordParams.PMVIDeleteNum, mode, page)] = 0;
            // The flow code table is the one it computes, the plainest code: each 20-bit flow
            // sample keeps its low 16 bits (its frequency the low byte, its bandwidth the next).
            if (parameter == (int)RecordParams.DlutParIndex && mode == (int)RecordParams.DLUTFlowCodePageIdx
                && _values.TryGetValue(((int)CF_Order.GAddr, mode, page), out var address))
            {
                var table = (ushort*)(nint)address;
                for (int k = 0; k < FlowCodeEntries; k++)
                    table[k] = (ushort)k;
                return ProcessMgr.RunResult.OK;
            }
            bool computesTable = parameter == (int)RecordParams.FLD_B_TFA_CalcTable_Capture || parameter == (int)RecordParams.DlutParIndex;
            return computesTable ? ProcessMgr.RunResult.Fail : ProcessMgr.RunResult.OK;
        }

        /// <summary>Entries of a flow code table: one for each 20-bit flow sample.</summary>
        private const int FlowCodeEntries = 1 << 20;

        public void UpdateFBTfaFlow(FBTfaFlowArg arg, IFlowValueAccessor flowValueAccessor) { Updates[nameof(UpdateFBTfaFlow)] = arg; }

        public void UpdateFBArbPar(int apg, FBArbParArg arg, IFlowValueAccessor flowValueAccessor) { Updates[nameof(UpdateFBArbPar)] = arg; }

        public void UpdateFBFlowCodePar(int fpg, FBFlowCodeParArg arg, IFlowValueAccessor flowValueAccessor) { Updates[nameof(UpdateFBFlowCodePar)] = arg; }

        public void UpdateTfaPersistence(int mode, double persistence, int index, double interFrameTime)
        {
            Updates[nameof(UpdateTfaPersistence)] = (mode, persistence, index, interFrameTime);
        }

        public void CBTissueTable(double frameRate, int noiseLevel, double persistence, int page, string suffix)
        {
            Updates[nameof(CBTissueTable)] = (frameRate, noiseLevel, persistence, page, suffix);
        }

        /// <summary>The colour map stays as given; the algorithm type is the one of the page.</summary>
        public void UpdateAlgTypeAndColormap(int page, ref string colormap, out string algType)
        {
            algType = _resource?.AlgTypes[page] ?? string.Empty;
        }

        public void Dispose() { _values.Clear(); }
    }

    /// <summary>What the engine asks of the table owner about the flow record.</summary>
    public interface IFlowValueAccessor
    {
        bool GetFlowModeRecordValue(RecordParams name, out object value);
        void SetFlowModeRecordValue(RecordParams name, object value);
        void SetRenderRecordValue(RecordParams name, object value);
        double GetInterFrameTime(bool tissue);
    }

    /// <summary>Static parameters the engine reads and writes through the table owner.</summary>
    public interface IDataAccessProvider
    {
        ProcessMgr.RunResult GetStaticParameter(ParamCategoryEnum section, RecordParams param, out object parVal);
        ProcessMgr.RunResult SetStaticParameter(ParamCategoryEnum section, RecordParams param, object parVal);
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    /// <summary>
    /// Base of the display look-up tables. It keeps the records the tables are for and which data
    /// kinds are enabled; the derived class does the work.
    /// </summary>
    public abstract partial class ImagelutProxy : IDisposable
    {
        protected Record _record;
        protected ModeRecord _modeRecord;
        protected RenderRecord _renderRecord;
        protected CDE_DataType _dataTypeMask;
        protected bool _isLiveRecord;
        protected double _dataMgrTimeStamp = (double)TimeStamp.LastTime;
        protected object _processCacheOut;

        protected ImagelutProxy(ImagePP imagePP)
        {
            ImagePPRes = imagePP;
        }

        public ImagePP ImagePPRes { get; }

        /// <summary>The data kinds the tables are built for.</summary>
        public CDE_DataType Enabled
        {
            get => _dataTypeMask;
            set => _dataTypeMask = value;
        }

        public virtual void SetModeRecord(ModeRecord modeRecord) { _modeRecord = modeRecord; }

        public virtual void SetFlowModeRecord(ModeRecord modeRecord) { }

        public virtual void SetRecord(Record record) { _record = record; _isLiveRecord = record is LiveRecord; }

        /// <summary>True when any of the kinds is enabled.</summary>
        protected bool EnabledFor(CDE_DataType kinds) { return (_dataTypeMask & kinds) != 0; }

        /// <summary>True when any of the kinds is both asked for and enabled.</summary>
        protected bool EnabledParamFor(CDE_DataType asked, CDE_DataType kinds) { return (asked & kinds & _dataTypeMask) != 0; }

        /// <summary>The values written under a parameter kind that is not a record parameter.</summary>
        public Dictionary<ArfiParameterKind, object> ArfiParameters { get; } = new Dictionary<ArfiParameterKind, object>();

        protected void ParamToDataManager(RecordParams name, object value, bool notify = false) { ParamToDataMgr(name, value, notify); }

        protected void ParamToDataManager(ArfiParameterKind name, object value) { ArfiParameters[name] = value; }

        /// <summary>The record's value at the data manager's time, or the default.</summary>
        protected T ParamFromDataManager<T>(RecordParams name, T defaultValue)
        {
            return _record != null && _record.TryGetParameter(name, out T value, new TimeStamp(_dataMgrTimeStamp)) ? value : defaultValue;
        }

        /// <summary>The first name's value, else the second's, else the default.</summary>
        protected T ParamFromDataManager<T>(RecordParams name, RecordParams otherName, T defaultValue)
        {
            return ParamFromDataManager(name, ParamFromDataManager(otherName, defaultValue));
        }

        protected double[] ParamFromDataManager(RecordParams name) { return ParamFromDataManager(name, new double[0]); }

        protected void ParamFromDataMgr<T>(RecordParams name, RecordParams otherName, ref T value)
        {
            value = ParamFromDataManager(name, otherName, value);
        }

        protected static double ConvertDouble(object value) { return Convert.ToDouble(value); }
        protected static int ConvertInt(object value) { return Convert.ToInt32(value); }
        protected static bool ConvertBool(object value) { return Convert.ToBoolean(value); }

        /// <summary>Byte offsets of red, green and blue in a 4-byte entry.</summary>
        protected static void getRGBOffsets(BfColorFormat format, out int r, out int g, out int b)
        {
            bool rgbOrder = format == BfColorFormat.Rgba32 || format == BfColorFormat.PixRGBA64;
            r = rgbOrder ? 0 : 2;
            g = 1;
            b = rgbOrder ? 2 : 0;
        }

        /// <summary>Bit shifts of blue, green and red in a 32-bit entry.</summary>
        protected static void getRGBShifts(BfColorFormat format, out int blue, out int green, out int red)
        {
            getRGBOffsets(format, out int r, out int g, out int b);
            blue = b * 8;
            green = g * 8;
            red = r * 8;
        }

        /// <summary>Luma of a colour (ITU-R BT.601 weights).</summary>
        protected static byte RgbToGray(byte r, byte g, byte b) { return (byte)((299 * r + 587 * g + 114 * b + 500) / 1000); }

        /// <summary>Writes a value to the record (and notifies when asked to).</summary>
        protected void ParamToDataMgr(RecordParams name, object value, bool notify)
        {
            _record?.SetParameter(name, value);
        }

        protected ProcessMgr.RunResult GetStaticParameter(ParamCategoryEnum section, RecordParams param, out object parVal)
        {
            parVal = null;
            return _record != null && _record.TryGetParameter(section, param, out parVal) ? ProcessMgr.RunResult.OK : ProcessMgr.RunResult.Fail;
        }

        protected ProcessMgr.RunResult SetStaticParameter(ParamCategoryEnum section, RecordParams param, object parVal)
        {
            if (_record == null) return ProcessMgr.RunResult.Fail;
            _record.SetParameter(section, param, parVal);
            return ProcessMgr.RunResult.OK;
        }

        public virtual void Initialize(CDE_DataType dataType = CDE_DataType.All) { }
        public virtual ProcessMgr.RunResult Clear() { return ProcessMgr.RunResult.OK; }
        public virtual void Dispose() { }
        public virtual void SetChangedState(CDE_DataType dataType, bool isChanged) { }
        public virtual ProcessMgr.ParamResult SetParameterId(CodeCommandEnum paramId, object param, CDE_DataType dataType = CDE_DataType.INVALID) { return ProcessMgr.ParamResult.IGNORED; }
        public virtual ProcessMgr.ParamResult GetParameterId(CodeCommandEnum paramId, out object param, CDE_DataType dataType = CDE_DataType.Both) { param = null; return ProcessMgr.ParamResult.IGNORED; }
        public virtual void SetTablesToDataMgr(CDE_DataType dataType = CDE_DataType.ALL_TABLES) { }
        public virtual void SetConnFileSave(bool start) { }
        public virtual bool ChangedTable(CodeTableEnum tableTypeID) { return false; }
        public virtual bool ChangedTable(CodeTableEnum tableTypeID, TimeStamp time) { return false; }
        public virtual bool GetTable(CodeTableEnum tableTypeID, out ColorTable colorTable, ColorTabFmt format = ColorTabFmt.BITMAP) { colorTable = null; return false; }
        public virtual bool GetColorTable(CDE_DataType tableType, out ColorTable table, BfColorFormat bitmapFormat) { table = null; return false; }
        public virtual ColorTable GetColorTable(CDE_DataType tableType, BfColorFormat bitmapFormat) { return null; }
        public virtual ColorTable GetPMVITable() { return null; }
        public virtual ProcessMgr.RunResult AutoAdjustColorTableTissue(IntPtr inputImage, int noSamples, int vectorIncrement, int noVectors, int startVector, int endVector, int startSample, int endSample) { return ProcessMgr.RunResult.OK; }
        public virtual ProcessMgr.ParamResult SetFlowType(FImModesEnum flowType) { return ProcessMgr.ParamResult.IGNORED; }
        public virtual bool GetFlowCodeFileTable() { return false; }
    }
}

namespace Alsaren.ImageMapLib.UserDefine
{
    public partial class ColorMapChangedArgument
    {
        public RecordParams ColoMapParamName { get; set; }
    }

    /// <summary>The user-defined display maps; raises UserDefineMapChanged when one changes.</summary>
    public partial class UserDefineDisplayMapManager
    {
        public static UserDefineDisplayMapManager Instance { get; } = new UserDefineDisplayMapManager();

        public event EventHandler<Alsaren.Infrastructure.CustomEventArgs.NotifyEventArgs<ColorMapChangedArgument>> UserDefineMapChanged;

        public void RaiseUserDefineMapChanged(ColorMapChangedArgument argument)
        {
            UserDefineMapChanged?.Invoke(this, new Alsaren.Infrastructure.CustomEventArgs.NotifyEventArgs<ColorMapChangedArgument>(argument));
        }
    }
}

namespace Alsaren.Infrastructure.CustomEventArgs
{
    public partial class NotifyEventArgs<T> : EventArgs
    {
        public NotifyEventArgs(T instance) { Instance = instance; }

        public T Instance { get; }
    }
}

namespace Alsaren.DataManager.Modes
{
    /// <summary>Names of mode record parameters.</summary>
    public static partial class ModeParamNames
    {
        public const RecordParams FImMode = RecordParams.FImMode;
        public const RecordParams AceIndex = (RecordParams)8069;
    }

    /// <summary>Names of colour flow parameters.</summary>
    public static partial class ColorFlowParamNames
    {
        public const RecordParams FlowColorMap = RecordParams.FlowColorMap;
        public const RecordParams LowVelReject = (RecordParams)30133;
        public const RecordParams FlowPRF = (RecordParams)30134;
        public const RecordParams PrfsSynthetic = (RecordParams)30373;
    }
}

namespace Alsaren.DataManager.Base
{
    public partial class DataModelBase
    {
        /// <summary>The latest value of a parameter in a category.</summary>
        public bool TryGetParameter<T>(ParamCategoryEnum category, RecordParams param, out T value)
        {
            return TryGetParameter(param, out value, TimeStamp.LastTime, category);
        }
    }
}

namespace Alsaren.DataManager.Infrastructure
{
    public enum ArfiParameterKind
    {
        ArfiShearWaveCaptureTime,
    }
}

namespace Alsaren.DataManager.Records
{
    /// <summary>The mode records of a record; a mode record added knows its record.</summary>
    public partial class ModeRecordList : List<Modes.ModeRecord>
    {
        private readonly Record _owner;

        public ModeRecordList(Record owner) { _owner = owner; }

        public new void Add(Modes.ModeRecord mode)
        {
            mode.Record = _owner;
            base.Add(mode);
        }
    }

    public partial class Record
    {
        public List<Modes.ModeRecord> Modes => ModeRecords;
    }
}

namespace Alsaren.DataManager.Modes
{
    public abstract partial class ModeTypeBase
    {
        protected ModeTypeBase(string description) { Description = description; }

        public string Description { get; }
    }

    public partial class ModeRecord
    {
        public Record Record { get; set; }

        public Record GetRecord() { return Record; }
    }
}

namespace Alsaren.DataManager.Process
{
    /// <summary>Holds a monitor for the time of a using block.</summary>
    public sealed partial class MonitorWait : IDisposable
    {
        private object _lock;

        public MonitorWait(object lockObject)
        {
            _lock = lockObject;
            System.Threading.Monitor.Enter(_lock);
        }

        /// <summary>Leaves the monitor before the end of the scope; Dispose then does nothing.</summary>
        public void Release()
        {
            if (_lock != null)
            {
                System.Threading.Monitor.Exit(_lock);
                _lock = null;
            }
        }

        public void Dispose() { Release(); }
    }

}

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>Mode names.</summary>
    public static partial class N
    {
        public const string ATI = "ATI";
        public const string B = "B";
        public const string CBI = "CBI";
        public const string CBISync = "CBISync";
        public const string CFI = "CFI";
        public const string CFIFree3D = "CFIFree3D";
        public const string CFISTIC = "CFISTIC";
        public const string CFIV3D = "CFIV3D";
        public const string EI = "EI";
        public const string FREE3D = "FREE3D";
        public const string Flow3D = "Flow3D";
        public const string PDI = "PDI";
        public const string PDIFree3D = "PDIFree3D";
        public const string PDISTIC = "PDISTIC";
        public const string PDIV3D = "PDIV3D";
        public const string SWEI = "SWEI";
        public const string TDI = "TDI";
        public const string TVI = "TVI";
        public const string URM = "URM";
        public const string UltrafastCBI = "UltrafastCBI";
        public const string UltrafastCBISync = "UltrafastCBISync";
        public const string UrmCBI = "UrmCBI";
        public const string UrmCBISync = "UrmCBISync";
    }
}

namespace Alsaren.Infrastructure.Utilities
{
    /// <summary>Shared arrays lent out and given back.</summary>
    public static partial class ArrayCache
    {
        public static System.Buffers.ArrayPool<byte> Byte => System.Buffers.ArrayPool<byte>.Shared;
    }

    /// <summary>Gives a lent array back to the cache when disposed.</summary>
    public sealed partial class ArrayLender : IDisposable
    {
        private byte[] _array;

        public ArrayLender(byte[] array) { _array = array; }

        public void Dispose()
        {
            if (_array != null) ArrayCache.Byte.Return(_array);
            _array = null;
        }
    }
}

namespace Alsaren.Infrastructure
{
    /// <summary>Elements of a table read and written by index.</summary>
    public interface IValueAccessor<T>
    {
        T this[int index] { get; set; }
    }

    /// <summary>Where the code runs.</summary>
    public static partial class ServiceManager
    {
        public static OsInfo Os { get; } = new OsInfo();
    }

    public partial class OsInfo
    {
        public bool IsWin() { return OperatingSystem.IsWindows(); }
    }
}

namespace Alsaren.Core
{
    /// <summary>Times a block and logs how long it took.</summary>
    public sealed partial class Performance : IDisposable
    {
        private readonly string _name;
        private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

        public Performance(string name) { _name = name; }

        public void Dispose() { Alsaren.Infrastructure.Logger.WriteLineInfo("{0}: {1} ms", _name, _watch.ElapsedMilliseconds); }
    }
}

namespace Alsaren.Gc
{
    public partial class GcAdapter
    {
        public static GcAdapter Instance { get; } = new GcAdapter();

        public void SuppressFinalize(object obj) { GC.SuppressFinalize(obj); }
    }
}

namespace Alsaren.DataManager.Base
{
    public partial class DataModelBase
    {
        /// <summary>The latest value of a parameter in a category, or the type's default.</summary>
        public T GetParameter<T>(ParamCategoryEnum category, RecordParams param)
        {
            return TryGetParameter(category, param, out T value) ? value : default(T);
        }
    }
}
