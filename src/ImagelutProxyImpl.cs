/*
 * Keeps the display lookup-table settings for the tissue pages (B-mode, M-mode and tissue), color
 * flow, arbitration, flow code, TFA and lung maps, and passes them to an ImageMapLibProxy and to
 * the data manager. The constructor picks a gray-scale optimizer for the platform, creates the
 * display LUT proxy, maps each tissue page to its data type and calls Clear. Initialize checks
 * that the needed mode records are present, raises every update flag, writes default settings for
 * each enabled data type, and then reads tables and pushes state to the display LUT and then to
 * the data manager. Later, SetChangedState sets or clears the per-type update flags, but only
 * after Initialize has set _initialized; Clear drops the records and returns the object to the
 * uninitialized state. Dispose runs Clear, frees the cached and owned color tables, and
 * unsubscribes from user-defined map changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.Core;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Gc;
using Alsaren.Models.Base;
using Alsaren.ImageMapLib.UserDefine;
using Alsaren.Infrastructure;
using Alsaren.DataManager.GraphTransform;
using Alsaren.ImageMapLib;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Modes;

namespace Alsaren.ProcessUnits.DisplayLib
{
    // Handles common setup for all types of display lut usage
    public partial class ImagelutProxyImpl : ImagelutProxy, IFlowValueAccessor, IDataAccessProvider
    {
        #region Member

        private bool _isDebug = false;                    // true if in developer mode need to open pp auto
        private bool _disposed = false;
        /// <summary>
        /// Mask used for reading parameters; Initialize sets every bit before IsFBMode and the
        /// wall-filter, ACE and PRF handlers run, so each of them sees all parameters as needing a
        /// read.
        /// </summary>
        private Mask _paramReadMask = new Mask(0);
        private Object _encoderMutex = new Object();

        // Keep track of bits per pixel
        private int _bitsPerPixel = 32;

        // indicates if update requested
        private bool[] _doUpdateTissue = new bool[NumTissueIndexes];

        /// <summary>
        /// Tissue page 0 holds B-mode; the constructor maps it to CDE_DataType.BMode in
        /// _tissuePageToDataType.
        /// </summary>
        private const int TfaTissueIndex = 0;
        /// <summary>
        /// Value 3 lies just past the three tissue pages 0–2, so it never indexes the per-page
        /// tissue arrays sized by NumTissueIndexes.
        /// </summary>
        private const int LoResIndex = 3;

        /// <summary>
        /// Length of every per-page tissue array below; valid pages are 0, 1 and 2, and any other
        /// page passed to DoUpdateTissue would throw on the array access.
        /// </summary>
        internal const int NumTissueIndexes = 3;
        internal const int NumFlowIndexes = 2;
        /// <summary>
        /// Display LUT proxy created in the constructor with this object as its accessor;
        /// Initialize passes it the mode records, and Dispose frees it and sets it to null.
        /// </summary>
        private ImageMapLibProxy _displayLut;
        /// <summary>
        /// Set only at the very end of Initialize and reset by Clear; SetChangedState ignores every
        /// call while it is false, and the one-time SetDLutParam block in Initialize runs only
        /// while it is false.
        /// </summary>
        private bool _initialized;

        private bool _tissueATO;       // auto image optimization on
        private string _autoBmodeOptType;          // Automatic gray scale optimization algorithm name
        private IAutoGrayScaleOptimizor _autoBmodeOptimize; // Automatic gray scale optimization
        private int _atoLevel;             // Automatic gray scale optimization param level
        /// <summary>
        /// Cleared with the saved non-ATO table in RemoveAutoAdjustTissue once the B-mode table has
        /// been restored.
        /// </summary>
        private bool _grayMapChangedOnAto; // greyMap has been modified by auto optimize
        /// <summary>
        /// Per-page algorithm type, copied from ImagePPResource.AlgTypes for each enabled tissue
        /// page during Initialize.
        /// </summary>
        private string[] _displayLutTissueAlgTypes = new string[NumTissueIndexes];
        private string[] _tissueColormap = new string[NumTissueIndexes];         // Colormap file name
        private string[] _defaultTissueColormap = new string[NumTissueIndexes];  // DefaultColormap file name
        private string _tissueType;            // _tissueType
        private double[] _tissueCompress = new double[NumTissueIndexes];
        private double[] _tissuePreCompress = new double[NumTissueIndexes];
        private double[] _tissueGain = new double[NumTissueIndexes];
        private double[] _tissueGainOffset = new double[NumTissueIndexes];
        private bool[] _tissueInvert = new bool[NumTissueIndexes];
        private double[] _tissueReject = new double[NumTissueIndexes];
        private int[] _tissueIsContrastDR = new int[NumTissueIndexes];
        private bool _useRsvTfaTissue;
        /// <summary>
        /// One bit per data type; DoUpdateTissue sets the bit for a page's mapped type,
        /// RemoveAutoAdjustTissue sets BMode, and Initialize sets all bits.
        /// </summary>
        private Mask _anyChanges = new Mask(0);
        /// <summary>
        /// Per-page switch for using the reserve tissue tables; Clear turns all three off, and
        /// RemoveAutoAdjustTissue turns off page 0.
        /// </summary>
        private bool[] _useRsvTissue = new bool[NumTissueIndexes];

        /// <summary>
        /// The *Input arrays keep the values last given for gain, compression and reject, apart
        /// from the working arrays above; Initialize sets both to the same defaults.
        /// </summary>
        private double[] _tissueGainInput = new double[NumTissueIndexes];
        private double[] _tissueCompressInput = new double[NumTissueIndexes];
        private double[] _tissueRejectInput = new double[NumTissueIndexes];
        /// <summary>
        /// Set by DoUpdateTissue whenever a page is marked for update, and reset to false for each
        /// page Initialize gives defaults.
        /// </summary>
        private bool[] _tissueAdjusted = new bool[NumTissueIndexes];
        /// <summary>
        /// Translates a tissue page number into the data-type bit set in _anyChanges: 0 is BMode, 1
        /// is MMode, 2 is Tissue.
        /// </summary>
        private CDE_DataType[] _tissuePageToDataType = new CDE_DataType[NumTissueIndexes];

        // Flow Properties
        private const int FlowPage = 0;

        /// <summary>
        /// Flow record; Initialize needs it whenever any flow, code, arb or TFA flow type is
        /// enabled, and it also serves as the fallback source of _record and _renderRecord.
        /// </summary>
        private ModeRecord _flowModeRecord = null;
        private bool _allowFlowColorTable;

        private CTE_FlowType _flowType;

        private bool _FBMode = false; // true if Fixed or Baseline mode and degenerated to Velocity

        /// <summary>
        /// Starts as the shared InvalidFlowPrfs value until flow PRF state is read.
        /// </summary>
        private double[] _flowPrfs = InvalidFlowPrfs;
        private string[] _flowColormap = new string[NumFlowIndexes];
        private double _lowVelocityReject = 0;
        /// <summary>
        /// Index -1 means no ACE selection yet; Clear restores -1 and Initialize raises it to 0
        /// when a flow-related type is enabled.
        /// </summary>
        private int _aceIndex;
        /// <summary>
        /// SetDLutParIndex sends at most the first 10 entries of this list and returns at once when
        /// it is empty.
        /// </summary>
        private List<double> _flowVelocityTransition = new List<double>();
        /// <summary>
        /// Reserve-table use for flow, one bit per flow data type; Clear clears all bits.
        /// </summary>
        private Mask _useRsvFlow = new Mask(0);

        private double _flowPRF;
        private bool _doUpdateFlow;
        private bool _flowTransparentMap;
        private double _flowBaseline;
        private double _flowCompress;
        private double _flowReject;
        private bool _flowVariance;                             // false=>velocity true=>energy encoding
        private bool _flowInvert;                               // invert velocity/variance color
        private double _flowTissueThreshold;
        private double _flowTransparency;                       // 0 to 1
        private int _flowDisplayTypeSecondary;
        private int _powBitLength;
        /// <summary>
        /// Update flags for the arb and code tables, raised together with the flow color flag by
        /// Initialize and set to isChanged by SetChangedState.
        /// </summary>
        private bool _doUpdateArb;                              // arb table update
        private double _arbTissuePri;
        private int _arbTissuePriIndex;
        private int _arbTissuePriRange;
        private double _arbThreshold;
        private int _arbTransparent;
        private string _flowArbAlgorithmName;

        private bool _doUpdateCode;
        private double _flowGain;
        private double _flowGainOffset;
        private double _cfGain;                                // color offset

        /// <summary>
        /// Size of the current flow code table; the two lengths below are 2^20 and 2^18 entries and
        /// are the table lengths in the flow encoding algorithm entries.
        /// </summary>
        private long _codeTableSize;
        private const int FlowCodeTableLength = 1048576;
        private const int FlowCodeTableLengthFB = 262144;

        private int _flowMDFlowType;
        private string _flowEncAlgorithmName;

        // Tfa Flow Properties
        private bool _useRsvTfaFlow;
        private const int TfaFlowIndex = 1;
        private const int TfaFlowTableLengthFB = 1114112;
        private const int TfaFlowTableLengthFBWK = 262656;

        // EI Mode
        private int _eiDynamicRangeIndex;
        private double _sweiDynamicRange;
        private bool _sweiTrustedZoneState;
        private int _sweiKind;

        // lung opertion
        private string _lungColormap;
        /// <summary>
        /// Lung color table created from the lung colormap; Initialize ends by calling
        /// UpdateLungColormap with an empty name, and Dispose frees the table.
        /// </summary>
        private ColorTable _lungColorTable = null;

        // TFA Tissue operation
        private bool _doUpdateTfaTissue;
        private double _tfaTissuePersistence;
        private int _tfaTissueNoiseLevel;
        private string _tfaTissueAlgorithmName;
        /// <summary>
        /// 65536 entries, the table length used by both B-mode persistence algorithm entries.
        /// </summary>
        private const int CBTfaTissueTableLength = 65536;
        private ColorTable _tfaTissueTable;
        private double _tfaTissueCaptureTime;

        // TFA Flow operation
        private bool _doUpdateTfaFlow;
        private double _tfaFlowPersistence;

        private string _tfaFlowAlgorithmName;                   // type of TFA algo for flow
        private string _tfaFlowAlgorithmType;

        private ColorTable _tfaFlowTable;                       // Ct for Tfa flow
        private double _tfaFlowCaptureTime;

        #endregion

        #region Const & Static

        /// <summary>
        /// 2^17 entries, the table length shared by both arb algorithm entries.
        /// </summary>
        private const int ArbTableLength = 131072;                
        private const int ColorTableLengthDoppler = 256;        // Color table length in bytes for PW Doppler and M Mode
        private const int ColorTableLengthMMode = 256;
        private const int ColorTableLengthTissue = 256;         // Color table length in bytes for tissue as processed by display LUT
        private const int ColorTableLengthTissueComp = 65536;   // Color table length in bytes for tissue compression used by image pp
        private const int ColorTableLengthFlow = 65536;         // Color table length in bytes for color flow

        /// <summary>
        /// One base tissue table per page with room for 1024 entries; RemoveAutoAdjustTissue copies
        /// 1024 entries into page 0 of it.
        /// </summary>
        private ColorTablePageMap _colorTableTissueBase = new ColorTablePageMap(NumTissueIndexes, 1024);
        private ColorTablePageMap _colorTableReverseTissue = new ColorTablePageMap(NumTissueIndexes, 1024);
        /// <summary>
        /// True only while _colorTableTissueNonATOBase holds a copy of the B-mode table from before
        /// auto optimization; RemoveAutoAdjustTissue restores that copy only when this is set.
        /// </summary>
        private bool _hasColorTableTissueNonATO = false;
        private ColorTable _colorTableTissueNonATOBase = new ColorTable(1024);
        /// <summary>
        /// Reserve tissue tables, one per page, used when the matching _useRsvTissue entry is on.
        /// </summary>
        private ColorTable[] _rsvColorTableTissueBase = new ColorTable[NumTissueIndexes];
        private ColorTable[] _rsvColorTableReverseTissueBase = new ColorTable[NumTissueIndexes];

        /// <summary>
        /// Per-page tissue tables with two format slots for each page.
        /// </summary>
        private ColorTablePageFormatMap _colorTableTissue = new ColorTablePageFormatMap(NumTissueIndexes, 2);
        private ColorTable _colorTableTissueLoRes = new ColorTable(1024);

        /// <summary>
        /// Two tissue compression tables for image processing; each one is 65536 entries, as
        /// ColorTableLengthTissueComp states.
        /// </summary>
        private ColorTable[] _colorTableTissueComp = new ColorTable[2];
        private ColorTable _colorTableTissueCompBase;

        /// <summary>
        /// One 262144-entry base flow table per flow index, with the reserve copy below using the
        /// same size.
        /// </summary>
        private ColorTablePageMap _colorTableFlowBase = new ColorTablePageMap(NumFlowIndexes, 262144);
        private ColorTablePageFormatMap _colorTableFlow = new ColorTablePageFormatMap(NumFlowIndexes, 2);
        private ColorTable _arbTable;
        private ColorTable _flowCodeTable;

        private ColorTablePageMap _rsvColorTableFlowBase = new ColorTablePageMap(NumFlowIndexes, 262144);
        private ColorTable _rsvArbTable = null;
        private ColorTable _rsvFlowCodeTable = null;
        private ColorTable _rsvTfaTissueTable;
        private ColorTable _rsvTfaFlowTable;
        private ColorTable _nonCausalRsvTfaTissueTable;

        // Here are the Pmvi
        private string _sPMVIMapName = "";
        private bool _doUpdatePMVI = false;
        private ColorTable _pmviTable;
        private int _pmviDeleteNum = 0;

        #endregion

        #region Tfa

        /// <summary>
        /// Valid TFA tissue algorithms; Initialize checks the name from ImagePPResource against
        /// this list and logs an error when it is not found, but keeps the name.
        /// </summary>
        private readonly TfaAlgorithms _tfaTissueAlgorithms = new TfaAlgorithms(new[] {
                                        new AlgEntry(ImageLutDefines.cstrBpersistAlgorithm0,  "BmodePersistenceAlg", true, true, 2, CBTfaTissueTableLength),
                                        new AlgEntry(ImageLutDefines.cstrBpersistAlgorithm1,  "BmodePersistenceAlg", true, true, 2, CBTfaTissueTableLength),
        });

        /// <summary>
        /// Valid TFA flow algorithms; an unknown name from the resource falls back to the
        /// cstrRadiology entry.
        /// </summary>
        private readonly TfaAlgorithms _tfaFlowAlgorithms = new TfaAlgorithms(new[] {
                                        new AlgEntry(ImageLutDefines.cstrRadiology,           "SwitchToFlow",      true, true, 2, TfaFlowTableLengthFB),
        });

        /// <summary>
        /// Flow code algorithms; Initialize falls back to "ColorFlowCR" when the resource name is
        /// not in the list and sends the entry's dlutName to the display LUT.
        /// </summary>
        private readonly FlowEncAlgorithms _flowEncAlgorithms = new FlowEncAlgorithms(new[] {
                                        new AlgEntry(ImageLutDefines.cstrColorFlowWK,         ImageLutDefines.cstrvelocityMap,      true, true, 2, FlowCodeTableLengthFB),
                                        new AlgEntry(ImageLutDefines.cstrColorFlowCR,         ImageLutDefines.cstrNormal,           false, true, 1, FlowCodeTableLength),
        });

        /// <summary>
        /// Arb algorithms; Initialize falls back to "ColorFlowWK" when the resource name is not in
        /// the list and sends the entry's dlutName as the capture algorithm name.
        /// </summary>
        private readonly FlowEncAlgorithms _flowArbAlgorithms = new FlowEncAlgorithms(new[] {
                                        new AlgEntry(ImageLutDefines.cstrColorFlowWK,         ImageLutDefines.cstrScaleFactor,      true, true, 1, ArbTableLength),
                                        new AlgEntry(ImageLutDefines.cstrColorFlowCR,         "FunderCoeff",                        false, true, 1, ArbTableLength),
        });

        #endregion

        #region C'Tor
        /// <summary>
        /// The class constructor.
        /// </summary>
        /// <param name="imagePP">
        /// The imagePP parameter.
        /// </param>
        public ImagelutProxyImpl(ImagePP imagePP) : base(imagePP)
        {
            // Set to true on every construction, whatever the initializer above holds.
            _isDebug = true;    // If in development needs to open the auto function.

            // Windows gets the managed optimizer and other platforms get the native one; both are
            // built on the same imagePP.
            if (ServiceManager.Os.IsWin())
                _autoBmodeOptimize = new AutoGrayScaleOptimizor(imagePP);
            else
            {
                _autoBmodeOptimize = new AutoGrayScaleOptimizorNative(imagePP);
            }

            // Velocity is the starting flow type until IsFBMode and WallFilterChanged set it
            // during Initialize.
            _flowType = CTE_FlowType.kFlowVelocity;

            _displayLut = new ImageMapLibProxy(ImagePPRes, this);

            // Page 1 is reached through TfaFlowIndex (also 1), so the M-mode page and the TFA flow
            // index share a number; DoUpdateTissue relies on this when it tests page 0 or 1.
            _tissuePageToDataType[TfaTissueIndex]           = CDE_DataType.BMode;
            _tissuePageToDataType[TfaFlowIndex]             = CDE_DataType.MMode;
            _tissuePageToDataType[2]                        = CDE_DataType.Tissue;

            // Set here and then set to the same values again by Clear below, so a new object
            // starts with no ACE selection and no PRF.
            _aceIndex = -1;
            _flowPRF = -1.0;

            // Clear leaves the object uninitialized with no records, so Initialize must be called
            // with records in place before SetChangedState has any effect.
            Clear();
            // The handler is removed again in Dispose; without that, the singleton manager would
            // keep this object reachable.
            UserDefineDisplayMapManager userDefineDisplayMapManager = UserDefineDisplayMapManager.Instance;
            if (userDefineDisplayMapManager != null)
            {
                userDefineDisplayMapManager.UserDefineMapChanged += OnUserDefinedUserDefineMapChanged;
            }
        }
        #endregion

        #region D'Tor

        /// <summary>
        /// Runs its body at most once, guarded by _disposed; managed tables are freed only when
        /// disposing is true, but the object is marked disposed in both cases.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Clear drops the record references and flags before the tables are freed, so
                    // nothing still points at a record that is being released.
                    Clear();
                    DeleteCacheTables();
                    if (_displayLut != null)
                    {
                        _displayLut.Dispose();
                        _displayLut = null;
                    }

                    if (_colorTableTissueNonATOBase != null)
                    {
                        _colorTableTissueNonATOBase.Dispose();
                        _colorTableTissueNonATOBase = null;
                    }

                    if (_colorTableTissueLoRes != null)
                    {
                        _colorTableTissueLoRes.Dispose();
                        _colorTableTissueLoRes = null;
                    }

                    // Frees each tissue page's base table and sets the slot to null, so a second
                    // pass would skip it.
                    for (int n = 0; n < NumTissueIndexes; ++n)
                    {
                        if (_colorTableTissueBase[n] != null)
                        {
                            _colorTableTissueBase[n].Dispose();
                            _colorTableTissueBase[n] = null;
                        }
                    }

                    for (int n = 0; n < NumTissueIndexes; ++n)
                    {
                        if (_rsvColorTableReverseTissueBase[n] != null)
                        {
                            _rsvColorTableReverseTissueBase[n].Dispose();
                            _rsvColorTableReverseTissueBase[n] = null;
                        }
                    }

                    for (int n = 0; n < NumTissueIndexes; ++n)
                    {
                        if (_colorTableReverseTissue[n] != null)
                        {
                            _colorTableReverseTissue[n].Dispose();
                            _colorTableReverseTissue[n] = null;
                        }
                    }

                    // The auto gray-scale optimizer is owned here, since the constructor creates
                    // it, so it is freed here as well.
                    if (_autoBmodeOptimize != null)
                    {
                        _autoBmodeOptimize.Dispose();
                        _autoBmodeOptimize = null;
                    }

                    if (_lungColorTable != null)
                    {
                        _lungColorTable.Dispose();
                        _lungColorTable = null;
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Calls Dispose(true), then unsubscribes the handler the constructor added, then
        /// suppresses finalization through GcAdapter.
        /// </summary>
        public override void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            UserDefineDisplayMapManager userDefineDisplayMapManager = UserDefineDisplayMapManager.Instance;
            if (userDefineDisplayMapManager != null)
            {
                userDefineDisplayMapManager.UserDefineMapChanged -= OnUserDefinedUserDefineMapChanged;
            }
            // Suppress finalization.
            GcAdapter.Instance.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// The records must be in place before this call, with the mode record for tissue, M-mode,
        /// EISR, TFA tissue or PMVI and the flow mode record for flow types. dataType limits which
        /// defaults are reset; the update flags and the change mask are raised for all types.
        /// </summary>
        public override void Initialize(CDE_DataType dataType = CDE_DataType.All)
        {
            using (new Performance("Initialize"))
            {
                // The three checks run in order, and the first one that fails throws; for example,
                // with B-mode enabled and no mode record, "Init 1" is thrown before any state
                // changes.
                if ((_modeRecord == null) &&
                    (EnabledFor(CDE_DataType.BMode) ||
                    EnabledFor(CDE_DataType.Tissue) ||
                    EnabledFor(CDE_DataType.MMode) ||
                    EnabledFor(CDE_DataType.Eisr)))
                {
                    throw new System.InvalidOperationException("ImageProxy.Init 1");
                }
                else if (((_modeRecord == null) &&
                       (EnabledFor(CDE_DataType.TfaTissue) ||
                        EnabledFor(CDE_DataType.Pmvi))))
                {
                    throw new System.InvalidOperationException("ImageProxy.Init 2");
                }
                else if (((_flowModeRecord == null) &&
                    (EnabledFor(CDE_DataType.Flow | CDE_DataType.Code | CDE_DataType.Arb) ||
                     EnabledFor(CDE_DataType.TfaFlow))))
                {
                    throw new System.InvalidOperationException("ImageProxy.Init 3");
                }

                // _record is taken from the mode record first and from the flow mode record only
                // when there is no mode record; a record already set is kept.
                if (_record == null)
                {
                    if (_modeRecord != null)
                        _record = _modeRecord.GetRecord();
                    else if (_flowModeRecord != null)
                        _record = _flowModeRecord.GetRecord();
                }

                if (_record == null)
                {
                    throw new System.InvalidOperationException("ImageProxy.Init 4");
                }

                // The render record follows the same order: mode record first, flow mode record
                // otherwise.
                if (_renderRecord == null)
                {
                    if (_modeRecord != null)
                        _renderRecord = _modeRecord.RenderRecord;
                    else
                        _renderRecord = _flowModeRecord.RenderRecord;
                }

                if (_renderRecord == null)
                {
                    throw new System.InvalidOperationException("ImageProxy.Init 5");
                }

                // Defaults to not live when the record has no ImagemodeIslive parameter.
                _isLiveRecord = false;
                object isLive;
                if (_record.TryGetParameter(RecordParams.ImagemodeIslive, out isLive))
                    _isLiveRecord = ConvertBool(isLive);

                _dataMgrTimeStamp = (double)TimeStamp.LastTime;

                // Every tissue page and every flow, arb, code and TFA table is marked for update,
                // whatever dataType is, so the next table pass rebuilds all of them.
                _doUpdateTissue[2] = true;
                _doUpdateTissue[1] = true;
                _doUpdateTissue[0] = true;

                DoUpdateFlowColor(true);
                DoUpdateArb(true);
                DoUpdateFlowCode(true);
                _doUpdateTfaTissue = true;
                _doUpdateTfaFlow = true;

                // Once per record frame setup for running drawing loops
                if (_initialized == false)
                {
                    // Runs only before the first completed Initialize, because _initialized is set
                    // at the end and reset only by Clear.
                    if (EnabledFor(CDE_DataType.BMode) ||
                        EnabledFor(CDE_DataType.Tissue) ||
                        EnabledFor(CDE_DataType.MMode) ||
                        EnabledFor(CDE_DataType.Flow))
                            SetDLutParam(RecordParams.RECORD_GAINOFFSET, RecordParams.RECORD_RENDERCAPDATANAME, 4, 0);
                    if (EnabledFor(CDE_DataType.Flow | CDE_DataType.Code | CDE_DataType.Arb))
                        SetDLutParam(RecordParams.RECORD_FLOWGAIN, RecordParams.RECORD_RENDERCAPDATANAME, 2, 0);
                    if (EnabledFor(CDE_DataType.TfaTissue) ||
                        EnabledFor(CDE_DataType.TfaFlow))
                        SetDLutParam(RecordParams.RECORD_FLOWARB, RecordParams.RECORD_RENDERCAPDATANAME, 2, 0);
                }

                // The IsFBMode call need to precede WallFilterChanged due to flow type determination
                _paramReadMask.SetAll();
                IsFBMode();
                WallFilterChanged(TimeStamp.LastTime);
                AceSelectionChanged();
                FlowPRFChanged(TimeStamp.LastTime);

                // A fresh resource object provides the default algorithm names, colormaps and
                // algorithm types used in the rest of this method.
                ImagePPResource res = new ImagePPResource();
                _displayLut.Initialize(res, _modeRecord, _flowModeRecord);
                double valueFrom0To1;
                // Page 2 (tissue) defaults: gain 1, compression 1, offset 0, pre-compression
                // 0.0589; reject is first set to 0 along with its input, then set to 3, so the
                // working reject is 3 while the input stays 0.
                if (EnabledParamFor(dataType, CDE_DataType.Tissue))
                {
                    _tissueCompress[2] = _tissueCompressInput[2] = valueFrom0To1 = 1.0;
                    _tissueGainOffset[2] = 0;
                    _tissueGain[2] = _tissueGainInput[2] = valueFrom0To1 = 1.0;
                    _tissueReject[2] = _tissueRejectInput[2] = valueFrom0To1 = 0;
                    _tissueAdjusted[2] = false;
                    _tissueInvert[2] = false;
                    _tissueReject[2] = 3;
                    _tissueIsContrastDR[2] = 0;
                    _tissuePreCompress[2] = 0.0589;
                    _displayLutTissueAlgTypes[2] = res.AlgTypes[2];
                }
                // Pages 1 and 0 get the same defaults as page 2 except that reject and reject
                // input are both 10; page 0 also turns auto optimization off and drops any saved
                // non-ATO table.
                if (EnabledParamFor(dataType, CDE_DataType.MMode))
                {
                    _tissueCompress[1] = _tissueCompressInput[1] = valueFrom0To1 = 1.0;
                    _tissueGainOffset[1] = 0;
                    _tissueGain[1] = _tissueGainInput[1] = valueFrom0To1 = 1.0;
                    _tissueReject[1] = _tissueRejectInput[1] = valueFrom0To1 = 10;
                    _tissueIsContrastDR[1] = 0;
                    _tissueAdjusted[1] = false;
                    _tissuePreCompress[1] = 0.0589;
                    _displayLutTissueAlgTypes[1] = res.AlgTypes[1];
                }
                if (EnabledParamFor(dataType, CDE_DataType.BMode))
                {
                    _tissueCompress[0] = _tissueCompressInput[0] = valueFrom0To1 = 1.0;
                    _tissueGainOffset[0] = 0;
                    _tissueGain[0] = _tissueGainInput[0] = valueFrom0To1 = 1.0;
                    _tissueReject[0] = _tissueRejectInput[0] = valueFrom0To1 = 10;
                    _tissueIsContrastDR[0] = 0;
                    _tissueAdjusted[0] = false;
                    _tissuePreCompress[0] = 0.0589;
                    _tissueATO = false;
                    _hasColorTableTissueNonATO = false;
                    _displayLutTissueAlgTypes[0] = res.AlgTypes[0];
                }
                if (EnabledFor(CDE_DataType.Eisr))
                {
                    DLutReadEngParameters(CDE_DataType.Eisr, FlowPage);
                }

                // Flow display defaults: baseline 0.5, transparency 0.25, an 8-bit power length,
                // and the resource's colormap on flow page 0.
                if (EnabledParamFor(dataType, CDE_DataType.Flow | CDE_DataType.Code | CDE_DataType.Arb) ||
                    EnabledParamFor(dataType, CDE_DataType.Code) ||
                    EnabledParamFor(dataType, CDE_DataType.TfaFlow))
                {
                    _flowTransparentMap = false;
                    _flowBaseline = 0.5;  // can be set to middle if not CFM
                    _flowColormap[FlowPage] = res.FlowColormap;
                    _flowCompress = 1;
                    _flowReject = 0;
                    _flowTissueThreshold = 0;
                    _flowTransparency = 0.25;
                    _flowVariance = false;
                    _flowInvert = false;
                    _flowDisplayTypeSecondary = 0;
                    _powBitLength = 8;
                    _cfGain = 0;
                    // A negative index (the -1 set by Clear) becomes 0, and an index already
                    // selected is kept.
                    if (_aceIndex < 0)
                        _aceIndex = 0;
                }
                if (EnabledParamFor(dataType, CDE_DataType.Flow) ||
                    EnabledParamFor(dataType, CDE_DataType.Code) ||
                    EnabledParamFor(dataType, CDE_DataType.TfaFlow))
                {
                    DLutReadEngParameters(CDE_DataType.Flow, FlowPage);
                }

                // Arb tissue-priority settings are reset on every call, whatever dataType is.
                _arbTissuePri = 0.5;
                _arbTissuePriIndex = 7;
                _arbTissuePriRange = 11;
                _arbThreshold = 0.1;
                _arbTransparent = 0;

                if (EnabledParamFor(dataType, CDE_DataType.Arb))
                {
                    _flowArbAlgorithmName = res.FlowArbAlgorithmName;
                    // An unknown arb algorithm name is replaced before its dlutName is looked up,
                    // so the display LUT always gets a name from the list.
                    if (!_flowArbAlgorithms.isValid(_flowArbAlgorithmName))
                        _flowArbAlgorithmName = "ColorFlowWK";

                    SetDLutParam(RecordParams.RECORD_COLORFLOWENGMODEL,                  // capture algorithm name
                                RecordParams.RECORD_COLORFLOWCORRMAPNAME,
                                _flowArbAlgorithms.dlutName(_flowArbAlgorithmName),
                                FlowPage);

                    // The arb code enable flag is sent as false on every Initialize that covers
                    // Arb.
                    bool isDetected = false;
                    SetDLutParam(RecordParams.RECORD_COLORARBCODEENABLE,                 // capture enable boolean
                                RecordParams.RECORD_COLORFLOWCORRMAPNAME,
                                isDetected,
                                FlowPage);

                    DLutReadEngParameters(CDE_DataType.Arb, FlowPage);
                }

                // Flow gain, gain offset and MD flow type are reset on every call, whatever
                // dataType is.
                _flowGain = 1;
                _flowGainOffset = 0;
                _flowMDFlowType = 0;

                if (EnabledParamFor(dataType, CDE_DataType.Code))
                {
                    _flowEncAlgorithmName = res.FlowCodeAlgorithmName;
                    // An unknown code algorithm name falls back to "ColorFlowCR" before its
                    // dlutName is sent.
                    if (!_flowEncAlgorithms.isValid(_flowEncAlgorithmName))
                        _flowEncAlgorithmName = "ColorFlowCR";

                    SetDLutParam(RecordParams.RECORD_COLORFLOWENGMODEL,
                                RecordParams.RECORD_FLOWENCCORRMAP,
                                _flowEncAlgorithms.dlutName(_flowEncAlgorithmName),
                                FlowPage);

                    DLutReadEngParameters(CDE_DataType.Code, FlowPage);
                }

                // TFA Tissue Per Record Setup
                _tfaTissuePersistence = 0.5;
                _tfaTissueNoiseLevel = 0;
                _tfaTissueCaptureTime = 0;

                _tfaFlowPersistence = 0.3;
                _tfaFlowCaptureTime = 0;
                // TFA persistence and capture time are reset above on every call, while the
                // algorithm names are replaced only for the enabled TFA types.
                if (EnabledParamFor(dataType, CDE_DataType.TfaTissue))
                {
                    _tfaTissueAlgorithmName = res.TfaTissueAlgorithmName;
                    if (!_tfaTissueAlgorithms.isValid(_tfaTissueAlgorithmName))
                        Logger.WriteLineError("Illegal or does not set: B mode FrameAvg Alg");
                }

                if (EnabledParamFor(dataType, CDE_DataType.TfaFlow))
                {
                    _tfaFlowAlgorithmName = res.TfaFlowAlgorithmName;
                    if (!_tfaFlowAlgorithms.isValid(_tfaFlowAlgorithmName))
                        _tfaFlowAlgorithmName = ImageLutDefines.cstrRadiology;
                }

                // Every data type is marked as changed, so the table and state steps below treat
                // all of them as new.
                _anyChanges.SetAll();

                _autoBmodeOptType = res.AutoBmodeOptType;
                _tfaFlowAlgorithmType = res.TfaFlowAlgorithmType;

                // Reads state from the data manager for dataType after all the defaults above are
                // written.
                GetStateFromDataMgr(dataType);

                // The TFA flow algorithm type from the resource is sent on the TFA flow index
                // every time, whether or not TFA flow is enabled.
                SetDLutParam(RecordParams.RECORD_FLOWMODELSELECT,
                            RecordParams.RECORD_RENDERTCFBPERSISTTABLENAME,
                            _tfaFlowAlgorithmType,
                            TfaFlowIndex);

                // The optimizer is set up with the resource's algorithm type, reads its image
                // processing parameters and then receives the current ATO level, in that order.
                if (_autoBmodeOptimize != null)
                {
                    _autoBmodeOptimize.Initial(_autoBmodeOptType);
                    _autoBmodeOptimize.ReadImagePP();
                    _autoBmodeOptimize.UpdateLevel(_atoLevel);
                }

                // Process all changed color maps
                ReadTables(dataType);

                // Set state to displaylut
                SetStateToDisplaylut(dataType);

                // Set state to data mgr
                SetStateToDataMgr(dataType);

                // Tables are read first, then state goes to the display LUT, then to the data
                // manager, and lung colormap handling comes last.
                UpdateLungColormap("");

                // Set only after every step has succeeded; if anything above throws, the object
                // stays uninitialized and SetChangedState keeps ignoring calls.
                _initialized = true;
            }
        }

        /// <summary>
        /// Resets the record references, reserve-table switches and type mask, and always returns
        /// OK. The color tables are not freed here, so the constructor and Dispose can both call
        /// it.
        /// </summary>
        public override ProcessMgr.RunResult Clear()
        {
            // All three tissue pages are listed here; TfaFlowIndex is page 1.
            _useRsvTissue[TfaTissueIndex] = false;
            _useRsvTissue[TfaFlowIndex] = false;
            _useRsvTissue[2] = false;
            _useRsvFlow.ClearAll();
            _useRsvTfaTissue = false;
            _useRsvTfaFlow = false;
            _modeRecord = null;
            _flowModeRecord = null;
            _renderRecord = null;
            _processCacheOut = null;
            _record = null;
            _isLiveRecord = false;
            _allowFlowColorTable = true;
            // With no data type enabled, a later Initialize will not require any mode record until
            // types are enabled again.
            _dataTypeMask = CDE_DataType.None;
            _lowVelocityReject = 0.0;
            // Back to "no ACE selection", so the next Initialize with flow enabled selects index
            // 0.
            _aceIndex = -1;
            // SetChangedState does nothing until Initialize runs again.
            _initialized = false;
            _tissueType = "";
            return ProcessMgr.RunResult.OK;
        }

        #region Interface Methods

        /// <summary>
        /// Sets or clears the pending-update flag for each type in dataType. isChanged false clears
        /// a pending update, and isChanged true also invalidates the reserve flow tables for flow,
        /// arb and code.
        /// </summary>
        public override void SetChangedState(CDE_DataType dataType, bool isChanged)
        {
            // Before Initialize, or after Clear, the request is dropped rather than queued.
            if (!_initialized)
                return;
            if (
                EnabledParamFor(dataType, CDE_DataType.Tissue)
            )
            {
                DoUpdateTissue(2, isChanged);
            }

            if (
                EnabledParamFor(dataType, CDE_DataType.MMode)
            )
            {
                DoUpdateTissue(1, isChanged);
            }

            if (EnabledParamFor(dataType, CDE_DataType.BMode))
            {
                DoUpdateTissue(0, isChanged);
            }

            // Flow, arb and code are checked one at a time, so a mask with several of these bits
            // updates each of them.
            if (EnabledParamFor(dataType, CDE_DataType.Flow))
            {
                DoUpdateFlowColor(isChanged);
                if (isChanged)
                    UseEpFlow(false, CDE_DataType.Flow);  // invalidate if base changed
            }
            if (EnabledParamFor(dataType, CDE_DataType.Arb))
            {
                DoUpdateArb(isChanged);
                if (isChanged)
                    UseEpFlow(false, CDE_DataType.Arb);   // invalidate if base changed
            }
            if (EnabledParamFor(dataType, CDE_DataType.Code))
            {
                DoUpdateFlowCode(isChanged);
                if (isChanged)
                    UseEpFlow(false, CDE_DataType.Code); // invalidate if base changed
            }
            // The TFA flags are set straight to isChanged, so false cancels a pending TFA table
            // update.
            if (EnabledParamFor(dataType, CDE_DataType.TfaTissue))
            {
                _doUpdateTfaTissue = isChanged;
            }
            if (EnabledParamFor(dataType, CDE_DataType.TfaFlow))
            {
                _doUpdateTfaFlow = isChanged;
            }
        }
        #endregion

        #region Private Helpers

        /// <summary>
        /// Sets the page's update flag to update. When the update is true, it also marks the page
        /// adjusted and sets its data type in _anyChanges; for page 0 or 1 with a transparent flow
        /// map and flow enabled, the flow color table is rebuilt too, unless updateFlow is false.
        /// </summary>
        private void DoUpdateTissue(int page, bool update = true, bool updateFlow = true)
        {
            // A false value only clears the flag; no change bit is set and the flow table is not
            // touched.
            _doUpdateTissue[page] = update;
            if (update)
            {
                // flow colormap must update if transparent
                if (updateFlow && 
                    EnabledFor(CDE_DataType.Flow) &&
                    ((page == TfaTissueIndex) || (page == TfaFlowIndex)) && _flowTransparentMap)
                {
                    DoUpdateFlowColor(true);
                    UseEpFlow(false, CDE_DataType.Flow); // invalidate if base changed
                }
                // For example, page 1 sets the MMode bit in _anyChanges through
                // _tissuePageToDataType.
                _tissueAdjusted[page] = true;
                _anyChanges.Set(_tissuePageToDataType[page]);
            }
        }

        /// <summary>
        /// Undoes auto optimization on the B-mode page when a pre-ATO copy exists. Whether or not a
        /// copy exists, the ATO enable state is then written to the data manager.
        /// </summary>
        private void RemoveAutoAdjustTissue()
        {
            // Without a saved copy, the B-mode table and flags are left as they are.
            if (_hasColorTableTissueNonATO)
            {
                _tissueATO = false;
                _useRsvTissue[TfaTissueIndex] = false;
                _anyChanges.Set(CDE_DataType.BMode);
                ColorTable colorTableTissue = GetBaseColorTableTissue(TfaTissueIndex);
                // Copies 1024 entries, the full capacity of both tables, from the saved copy back
                // into page 0's base table, then drops the saved copy and marks page 0 for update.
                colorTableTissue.CopyFrom(this._colorTableTissueNonATOBase, 1024);
                _hasColorTableTissueNonATO = false;
                _grayMapChangedOnAto = false;
                DoUpdateTissue(TfaTissueIndex, true, true);
            }
            // Writes the current ATO state; after a restore this is always false.
            base.ParamToDataMgr(RecordParams.RECORD_VIMAGEOPTTISSUEENABLE, _tissueATO, true);
        }

        /// <summary>
        /// Sends each velocity transition to the display LUT on page idx, scaled to 0–255 against
        /// the flow record's highest Q-scale value.
        /// </summary>
        private void SetDLutParIndex(int idx)
        {
            // With no transitions or no flow record there is nothing to scale, so no parameter is
            // sent.
            if (_flowVelocityTransition.Count == 0)
            {
                return;
            }
            if (_flowModeRecord == null)
            {
                return;
            }

            // A scaleMax of 0 would divide by zero in the loop, giving an infinite or NaN value.
            double scaleMax = _flowModeRecord.GetParameter<double>(RecordParams.RECORD_FLOWHIGHESTQSCALE);
            // At most 10 transitions are sent, so entries past index 9 are ignored.
            int iterateMax = Math.Min(this._flowVelocityTransition.Count, 10);
            for (int i = 0; i < iterateMax; i++)
            {
                // The parameter key moves one step from TRANSITION0 for each entry. For example,
                // transition 2.0 with scaleMax 8.0 gives 2.0 / 8.0 * 255 = 63.75.
                SetDLutParam(RecordParams.RECORD_FLOWSCALETRANSITION0 + i,
                            RecordParams.RECORD_FLOWSCALESELECT,
                            _flowVelocityTransition[i] / scaleMax * 255d,
                            idx);
            }
        }

        #endregion
    }
}
