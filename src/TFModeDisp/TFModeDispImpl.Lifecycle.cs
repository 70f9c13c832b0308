/*
 * Sets up and tears down the TF-mode display unit and checks its zoom parameters. The constructor
 * builds the graph transformer, LUT proxy, lung, strain, fetal and auto-EF helpers and a
 * render-priority timer, and creates several of these only when a feature resource equals 1.
 * Parameter batches are refused until the unit is initialized. CopyOtherParams runs
 * CheckZoomParams before it commits the zoom and flip transactions. Disable commits pending
 * parameters and pushes state to the data manager when something changed, then clears frames,
 * caches and proxies; Dispose calls Disable and releases native and AI resources. The two-slot
 * _frames array lines up by index with ModeRecords and Visible.
 */
namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    using Enums;
    using Enums.Product;

    using Infrastructure;
    using Infrastructure.AI;
    using Infrastructure.ColorMap;
    using Infrastructure.DataTypes;
    using Infrastructure.Interfaces;
    using Infrastructure.IO;
    using Infrastructure.ResourceRelated;
    using Infrastructure.i18n;
    using Infrastructure.ColorCalculator;
    using Infrastructure.Outputs;

    using ImageMapLib;
    
    using DataEx.Calc;
    using DataEx.Peak;
    using Data;
    using DataTypes;
    using DataManager;
    using DataManager.Data;
    using DataManager.ImageBuffer;
    using DataManager.Infrastructure;
    using DataManager.Modes;
    using DataManager.GraphTransform;
    using DataManager.Base;
    using DataManager.Render;
    using DataManager.Process;
    using DataManager.Processing;
    using DataManager.AutoEF;
    using DataManager.Utilities;
    using DataManager.Memory;

    using global::VideoStatusInspectorCSLib;


    using Core.ImageMap;
    using Core.ImageMap.Base;
    using Core.ImageMap.Utils;
    
    using PAMAPI;

    using Process;

    using Processing;
    
    using StorageService;

    using UtilityService;

    using URM;

    using Capability;
    using Collections;
    using Drawing;
    using Graphics;
    using IMGCanvas;
    using imp;

    using Interfaces.Graphics;
    using Properties;
    using IBitmap = Drawing.IBitmap;
    using ISWSCalcLib;

    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        /// <summary>
        /// The PMVI fields below start at these defaults for each new instance; nothing in this
        /// part of the class changes them.
        /// </summary>
        private bool _bcurPMVI = false;
        private int _iPMVIThresh = 50;
        private double curFirstTimeDimPMVI = 0.0;
        private bool SaveFirstFlag = false;
        private double curPMVIDim = 0.0;
        private int PMVIColorOffset = 0;
        private string _pmviColorMapName = "PMVIPure1";
        private double _postGain = 1.0;

        /// <summary>
        /// Constructed with false, and Disable resets it to false and commits that value, so a
        /// disabled unit never keeps flow hidden.
        /// </summary>
        private ProcessUnitParam<bool> _transientHideFlow = new ProcessUnitParam<bool>(false);  //临时隐藏血流指示

        /// <summary>
        /// Holds one frame per input slot: index 0 goes with ModeRecords[0] and Visible[0], index 1
        /// with ModeRecords[1] and Visible[1]. Disable nulls both slots, and CheckZoomParams fails
        /// while slot 0 is null.
        /// </summary>
        private readonly Frame[] _frames = new Frame[2];

        private bool _vesselTracking = false;
        private bool _autoTgc = false;
        private bool _needInit = false;
        private bool _lastKeepImageBoundaryForBcWidthSync = false;
        private double _lastScanMaxDepth = 0;
        private bool _zoomStatusChange = false;
        /// <summary>
        /// Public so other code can set it; DoInvalidate raises MviResetByNotBase while it is true,
        /// a run mode is active and CBI mode is on.
        /// </summary>
        public bool _isResetMvi = false;
        public bool _isResetPMVI = false;

        /// <summary>
        /// While true and a run mode is active, DoInvalidate raises SaveImageBeforeScanConverted
        /// for each frame it renders.
        /// </summary>
        private  bool _savebeforeSCflag = false;
        private bool _firstRun = false;

        private bool _debugProcess = false;

        /// <summary>
        /// Shared with other threads: Disable clears it only while holding the list's
        /// ICollection.SyncRoot lock, so any other access needs the same lock.
        /// </summary>
        private readonly List<DVector3D> _eIDisplayPoints = new List<DVector3D>();

        //-------------LungAutoPneumothorax------------------------
        private int[] _lungAutoPneumothoraxLevel = new int[2];

        private byte[] _rgBytes = new byte[] {
                                                 0x80, 0x00, 0x00, 0xFF, 0x82, 0x00, 0x00, 0xFF, 0x84, 0x00, 0x00, 0xFF,
                                                 0x87, 0x00, 0x00, 0xFF, 0x89, 0x00, 0x00, 0xFF, 0x8B, 0x00, 0x00, 0xFF,
                                                 0x8D, 0x00, 0x00, 0xFF, 0x8F, 0x00, 0x00, 0xFF, 0x92, 0x00, 0x00, 0xFF,
                                                 0x94, 0x00, 0x00, 0xFF, 0x96, 0x00, 0x00, 0xFF, 0x98, 0x00, 0x00, 0xFF,
                                                 0x9A, 0x00, 0x00, 0xFF, 0x9D, 0x00, 0x00, 0xFF, 0x9F, 0x00, 0x00, 0xFF,
                                                 0xA1, 0x00, 0x00, 0xFF, 0xA3, 0x00, 0x00, 0xFF, 0xA5, 0x00, 0x00, 0xFF,
                                                 0xA7, 0x00, 0x00, 0xFF, 0xAA, 0x00, 0x00, 0xFF, 0xAC, 0x00, 0x00, 0xFF,
                                                 0xAE, 0x00, 0x00, 0xFF, 0xB0, 0x00, 0x00, 0xFF, 0xB2, 0x00, 0x00, 0xFF,
                                                 0xB5, 0x00, 0x00, 0xFF, 0xB7, 0x00, 0x00, 0xFF, 0xB9, 0x00, 0x00, 0xFF,
                                                 0xBB, 0x00, 0x00, 0xFF, 0xBD, 0x00, 0x00, 0xFF, 0xC0, 0x00, 0x00, 0xFF,
                                                 0xC2, 0x00, 0x00, 0xFF, 0xC4, 0x00, 0x00, 0xFF, 0xBE, 0x08, 0x08, 0xFF,
                                                 0xB8, 0x10, 0x10, 0xFF, 0xB2, 0x18, 0x18, 0xFF, 0xAB, 0x20, 0x20, 0xFF,
                                                 0xA5, 0x28, 0x28, 0xFF, 0x9F, 0x30, 0x30, 0xFF, 0x99, 0x38, 0x38, 0xFF,
                                                 0x93, 0x40, 0x40, 0xFF, 0x8D, 0x48, 0x48, 0xFF, 0x87, 0x50, 0x50, 0xFF,
                                                 0x81, 0x58, 0x58, 0xFF, 0x7B, 0x60, 0x60, 0xFF, 0x74, 0x68, 0x68, 0xFF,
                                                 0x6E, 0x70, 0x70, 0xFF, 0x68, 0x78, 0x78, 0xFF, 0x62, 0x80, 0x80, 0xFF,
                                                 0x5C, 0x87, 0x87, 0xFF, 0x56, 0x8F, 0x8F, 0xFF, 0x50, 0x97, 0x97, 0xFF,
                                                 0x4A, 0x9F, 0x9F, 0xFF, 0x43, 0xA7, 0xA7, 0xFF, 0x3D, 0xAF, 0xAF, 0xFF,
                                                 0x37, 0xB7, 0xB7, 0xFF, 0x31, 0xBF, 0xBF, 0xFF, 0x2B, 0xC7, 0xC7, 0xFF,
                                                 0x25, 0xCF, 0xCF, 0xFF, 0x1F, 0xD7, 0xD7, 0xFF, 0x19, 0xDF, 0xDF, 0xFF,
                                                 0x12, 0xE7, 0xE7, 0xFF, 0x0C, 0xEF, 0xEF, 0xFF, 0x06, 0xF7, 0xF7, 0xFF,
                                                 0x00, 0xFF, 0xFF, 0xFF, 0x00, 0xF7, 0xFF, 0xFF, 0x00, 0xF0, 0xFF, 0xFF,
                                                 0x00, 0xE8, 0xFF, 0xFF, 0x00, 0xE1, 0xFF, 0xFF, 0x00, 0xD9, 0xFF, 0xFF,
                                                 0x00, 0xD2, 0xFF, 0xFF, 0x00, 0xCA, 0xFF, 0xFF, 0x00, 0xC3, 0xFF, 0xFF,
                                                 0x00, 0xBB, 0xFF, 0xFF, 0x00, 0xB4, 0xFF, 0xFF, 0x00, 0xAC, 0xFF, 0xFF,
                                                 0x00, 0xA5, 0xFF, 0xFF, 0x00, 0x9D, 0xFF, 0xFF, 0x00, 0x96, 0xFF, 0xFF,
                                                 0x00, 0x8E, 0xFF, 0xFF, 0x00, 0x87, 0xFF, 0xFF, 0x00, 0x80, 0xFF, 0xFF,
                                                 0x00, 0x78, 0xFF, 0xFF, 0x00, 0x71, 0xFF, 0xFF, 0x00, 0x69, 0xFF, 0xFF,
                                                 0x00, 0x62, 0xFF, 0xFF, 0x00, 0x5A, 0xFF, 0xFF, 0x00, 0x53, 0xFF, 0xFF,
                                                 0x00, 0x4B, 0xFF, 0xFF, 0x00, 0x44, 0xFF, 0xFF, 0x00, 0x3C, 0xFF, 0xFF,
                                                 0x00, 0x35, 0xFF, 0xFF, 0x00, 0x2D, 0xFF, 0xFF, 0x00, 0x26, 0xFF, 0xFF,
                                                 0x00, 0x1E, 0xFF, 0xFF, 0x00, 0x17, 0xFF, 0xFF, 0x00, 0x0F, 0xFF, 0xFF,
                                                 0x00, 0x08, 0xFF, 0xFF, 0x00, 0x00, 0xFF, 0xFF, 0x00, 0x00, 0xFE, 0xFF,
                                                 0x00, 0x00, 0xFD, 0xFF, 0x00, 0x00, 0xFD, 0xFF, 0x00, 0x00, 0xFC, 0xFF,
                                                 0x00, 0x00, 0xFB, 0xFF, 0x00, 0x00, 0xFA, 0xFF, 0x00, 0x00, 0xF9, 0xFF,
                                                 0x00, 0x00, 0xF9, 0xFF, 0x00, 0x00, 0xF8, 0xFF, 0x00, 0x00, 0xF7, 0xFF,
                                                 0x00, 0x00, 0xF6, 0xFF, 0x00, 0x00, 0xF5, 0xFF, 0x00, 0x00, 0xF5, 0xFF,
                                                 0x00, 0x00, 0xF4, 0xFF, 0x00, 0x00, 0xF3, 0xFF, 0x00, 0x00, 0xF2, 0xFF,
                                                 0x00, 0x00, 0xF1, 0xFF, 0x00, 0x00, 0xF0, 0xFF, 0x00, 0x00, 0xF0, 0xFF,
                                                 0x00, 0x00, 0xEF, 0xFF, 0x00, 0x00, 0xEE, 0xFF, 0x00, 0x00, 0xED, 0xFF,
                                                 0x00, 0x00, 0xEC, 0xFF, 0x00, 0x00, 0xEC, 0xFF, 0x00, 0x00, 0xEB, 0xFF,
                                                 0x00, 0x00, 0xEA, 0xFF, 0x00, 0x00, 0xE9, 0xFF, 0x00, 0x00, 0xE8, 0xFF,
                                                 0x00, 0x00, 0xE8, 0xFF, 0x00, 0x00, 0xE7, 0xFF, 0x00, 0x00, 0xE6, 0xFF,
                                                 0x00, 0x00, 0xE5, 0xFF, 0x00, 0x00, 0xE4, 0xFF, 0x00, 0x00, 0xE4, 0xFF,
                                                 0x00, 0x00, 0xE3, 0xFF, 0x00, 0x00, 0xE2, 0xFF, 0x00, 0x00, 0xE1, 0xFF,
                                                 0x00, 0x00, 0xE0, 0xFF, 0x00, 0x00, 0xE0, 0xFF, 0x00, 0x00, 0xDF, 0xFF,
                                                 0x00, 0x00, 0xDE, 0xFF, 0x00, 0x00, 0xDD, 0xFF, 0x00, 0x00, 0xDC, 0xFF,
                                                 0x00, 0x00, 0xDB, 0xFF, 0x00, 0x00, 0xDB, 0xFF, 0x00, 0x00, 0xDA, 0xFF,
                                                 0x00, 0x00, 0xD9, 0xFF, 0x00, 0x00, 0xD8, 0xFF, 0x00, 0x00, 0xD7, 0xFF,
                                                 0x00, 0x00, 0xD7, 0xFF, 0x00, 0x00, 0xD6, 0xFF, 0x00, 0x00, 0xD5, 0xFF,
                                                 0x00, 0x00, 0xD4, 0xFF, 0x00, 0x00, 0xD3, 0xFF, 0x00, 0x00, 0xD3, 0xFF,
                                                 0x00, 0x00, 0xD2, 0xFF, 0x00, 0x00, 0xD1, 0xFF, 0x00, 0x00, 0xD0, 0xFF,
                                                 0x00, 0x00, 0xCF, 0xFF, 0x00, 0x00, 0xCF, 0xFF, 0x00, 0x00, 0xCE, 0xFF,
                                                 0x00, 0x00, 0xCD, 0xFF, 0x00, 0x00, 0xCC, 0xFF, 0x00, 0x00, 0xCB, 0xFF,
                                                 0x00, 0x00, 0xCB, 0xFF, 0x00, 0x00, 0xCA, 0xFF, 0x00, 0x00, 0xC9, 0xFF,
                                                 0x00, 0x00, 0xC8, 0xFF, 0x00, 0x00, 0xC7, 0xFF, 0x00, 0x00, 0xC7, 0xFF,
                                                 0x00, 0x00, 0xC6, 0xFF, 0x00, 0x00, 0xC5, 0xFF, 0x00, 0x00, 0xC4, 0xFF,
                                                 0x00, 0x00, 0xC3, 0xFF, 0x00, 0x00, 0xC2, 0xFF, 0x00, 0x00, 0xC2, 0xFF,
                                                 0x00, 0x00, 0xC1, 0xFF, 0x00, 0x00, 0xC0, 0xFF, 0x00, 0x00, 0xBF, 0xFF,
                                                 0x00, 0x00, 0xBE, 0xFF, 0x00, 0x00, 0xBE, 0xFF, 0x00, 0x00, 0xBD, 0xFF,
                                                 0x00, 0x00, 0xBC, 0xFF, 0x00, 0x00, 0xBB, 0xFF, 0x00, 0x00, 0xBA, 0xFF,
                                                 0x00, 0x00, 0xBA, 0xFF, 0x00, 0x00, 0xB9, 0xFF, 0x00, 0x00, 0xB8, 0xFF,
                                                 0x00, 0x00, 0xB7, 0xFF, 0x00, 0x00, 0xB6, 0xFF, 0x00, 0x00, 0xB6, 0xFF,
                                                 0x00, 0x00, 0xB5, 0xFF, 0x00, 0x00, 0xB4, 0xFF, 0x00, 0x00, 0xB3, 0xFF,
                                                 0x00, 0x00, 0xB2, 0xFF, 0x00, 0x00, 0xB2, 0xFF, 0x00, 0x00, 0xB1, 0xFF,
                                                 0x00, 0x00, 0xB0, 0xFF, 0x00, 0x00, 0xAF, 0xFF, 0x00, 0x00, 0xAE, 0xFF,
                                                 0x00, 0x00, 0xAD, 0xFF, 0x00, 0x00, 0xAD, 0xFF, 0x00, 0x00, 0xAC, 0xFF,
                                                 0x00, 0x00, 0xAB, 0xFF, 0x00, 0x00, 0xAA, 0xFF, 0x00, 0x00, 0xA9, 0xFF,
                                                 0x00, 0x00, 0xA9, 0xFF, 0x00, 0x00, 0xA8, 0xFF, 0x00, 0x00, 0xA7, 0xFF,
                                                 0x00, 0x00, 0xA6, 0xFF, 0x00, 0x00, 0xA5, 0xFF, 0x00, 0x00, 0xA5, 0xFF,
                                                 0x00, 0x00, 0xA4, 0xFF, 0x00, 0x00, 0xA3, 0xFF, 0x00, 0x00, 0xA2, 0xFF,
                                                 0x00, 0x00, 0xA1, 0xFF, 0x00, 0x00, 0xA1, 0xFF, 0x00, 0x00, 0xA0, 0xFF,
                                                 0x00, 0x00, 0x9F, 0xFF, 0x00, 0x00, 0x9E, 0xFF, 0x00, 0x00, 0x9D, 0xFF,
                                                 0x00, 0x00, 0x9D, 0xFF, 0x00, 0x00, 0x9C, 0xFF, 0x00, 0x00, 0x9B, 0xFF,
                                                 0x00, 0x00, 0x9A, 0xFF, 0x00, 0x00, 0x99, 0xFF, 0x00, 0x00, 0x99, 0xFF,
                                                 0x00, 0x00, 0x98, 0xFF, 0x00, 0x00, 0x97, 0xFF, 0x00, 0x00, 0x96, 0xFF,
                                                 0x00, 0x00, 0x95, 0xFF, 0x00, 0x00, 0x94, 0xFF, 0x00, 0x00, 0x94, 0xFF,
                                                 0x00, 0x00, 0x93, 0xFF, 0x00, 0x00, 0x92, 0xFF, 0x00, 0x00, 0x91, 0xFF,
                                                 0x00, 0x00, 0x90, 0xFF, 0x00, 0x00, 0x90, 0xFF, 0x00, 0x00, 0x8F, 0xFF,
                                                 0x00, 0x00, 0x8E, 0xFF, 0x00, 0x00, 0x8D, 0xFF, 0x00, 0x00, 0x8C, 0xFF,
                                                 0x00, 0x00, 0x8C, 0xFF, 0x00, 0x00, 0x8B, 0xFF, 0x00, 0x00, 0x8A, 0xFF,
                                                 0x00, 0x00, 0x89, 0xFF, 0x00, 0x00, 0x88, 0xFF, 0x00, 0x00, 0x88, 0xFF,
                                                 0x00, 0x00, 0x87, 0xFF, 0x00, 0x00, 0x86, 0xFF, 0x00, 0x00, 0x85, 0xFF,
                                                 0x00, 0x00, 0x84, 0xFF, 0x00, 0x00, 0x84, 0xFF, 0x00, 0x00, 0x83, 0xFF,
                                                 0x00, 0x00, 0x82, 0xFF, 0x00, 0x00, 0x81, 0xFF, 0x00, 0x00, 0x80, 0xFF,
                                                 0x00, 0x00, 0x80, 0xFF
                                             };
        /// <summary>
        /// Created with length 0.
        /// </summary>
        private NativeArray _rgbNativeArray=new NativeArray(0);
        private VList<SrSegmentInfo> _srLstSrSegmentInfo = new VList<SrSegmentInfo>();
        private bool _isMouseStrain = false;
        private DPoint[] _ratEndoPoints = new DPoint[0];
        private DPoint[] _ratEpiPoints = new DPoint[0];
        //-------------AutoEF------------------------
        private bool _smoothBound = false;
        /// <summary>
        /// Read once from the factory-debug resources and false by default; when true, the
        /// constructor creates DebugVFetusProxy in place of VFetusProxy.
        /// </summary>
        private readonly bool _debugVFetus = ResourceManager.GetValue<bool>(ResourceGroups.FactoryDebug, Root.EnableVFetusPlaneResultSimulator, false);
        private string _vFetusStage = "M3";
        private float _vFetusStandardScore = 50;
        private float _vFetusMeasureStandardScore = 50;

        /// <summary>
        /// URM process, image and draw parameters start as default objects, so these fields are
        /// never null when the unit is first used.
        /// </summary>
        private URMProcessParams _urmProcessParams=new URMProcessParams();
        private URMImgBaseParam _urmImgBaseParam= new URMImgBaseParam();
        private URMImgDrawParam _urmImgDrawParam= new URMImgDrawParam();
        private URMDisplayMode _urmdisplayMode = URMDisplayMode.Other;
        private bool needDrawURM = true;
        private bool _needURMDrawUpdate = true;
        private bool _needCalURM = true;
        private bool _tracechangeflag = true;
        private URMVideoParam _urmVideoParam = new URMVideoParam();
        private bool _showURMVideo = false;
        private bool _needCalVideoBack = false;
        private int _videoIndex = 0;
        private bool _needupdateURMbaseParam = false;


        /// <summary>
        /// Builds every helper the unit needs before any frame arrives and leaves _initialized
        /// false, so BeginBatchParam refuses batches until initialization happens elsewhere.
        /// </summary>
        public TFModeDispImpl(ImagePP imagePp)
            : base(ProcessUnitNames.TFModeDisp, imagePp)
        {
            // Keeps the last rendered image on screen.
            KeepLastImage = true;

            InitializeCommands();

            _convertParamter = new GraphTransformParamter();

            // Disable and Dispose use this EFOV controller and the graph transformer without null
            // checks, so both must be created here.
            _efovController = CreateEfovController();
            _flowVelCalculator = FlowVelocity.FlowVelCalculator.CreateFlowVelCalculator();
            _initialized = false;

            _secondaryVisualGraphicsHandler = new SecondaryVisualGraphicsHandle(this);

            _imgLutProxy = new ImagelutProxyImpl(ImagePPres);
            _graphTransformer = new Alsaren.DataManager.GraphTransform.GraphTransformer(ImagePPres, BfColorFormat.Bgra32);
            // Geometry size errors reported by the transformer are routed to this unit's handler.
            _graphTransformer.GeometrySizeErrored += SwSconverterOnGeometrySizeErrored;
            // A missing EI resource leaves both values at 0.0.
            _maxRefRatio = ResourceManager.GetValue<double>(ResourceGroups.EI, "MaxRefRatio", 0.0);
            _sweepSpeed = ResourceManager.GetValue<double>(ResourceGroups.EI, "SweepSpeed", 0.0);

            // Default radiant-flow lighting settings: ambient, diffuse and specular factors 0.8,
            // 0.4 and 0.2, shininess 2, smoothing sizes 5, 5 and 7, light type 0, edge protection
            // on.
            _useRadiantFlow.Init(false);
            _RadiantKa.Init(0.8);
            _RadiantKd.Init(0.4);
            _RadiantKs.Init(0.2);
            _RadiantShineness.Init(2);
            _RadiantSmoothBoxSize.Init(5);
            _RadiantSmoothEdgeSize.Init(5);
            _RadiantSmoothSize.Init(7);
            _RadiantLightType.Init(0);
            _RadiantNoEdgeProt.Init(false);

            // A strain feature is on when any one of the three option resources equals exactly 1;
            // for example StrainRate 0, VetStrainImaing 1 and LabStrainImaing 0 still creates the
            // proxy. Otherwise _srCmqLibProxy stays null, and Dispose checks for that.
            if (ResourceManager.GetValue<int>(ResourceGroups.OptionalFeatures, Root.StrainRate, 0) == 1 ||
                ResourceManager.GetValue<int>(ResourceGroups.OptionalFeatures, Root.VetStrainImaing, 0) == 1
                || ResourceManager.GetValue<int>(ResourceGroups.OptionalFeatures, Root.LabStrainImaing, 0) == 1)
            {
                _srCmqLibProxy = new CMQLibProxy(imagePp);
                _strainAiService = ServiceManager.Instance.GetService<IStrainAiService>();
            }

            // The int resource is cast straight to the enum, and 0 is used when the resource is
            // missing.
            _flowRefreshMode = (FlowRefreshMode)ResourceManager.GetValue<int>(ResourceGroups.FactoryDebug, Root.FlowRefreshMode, 0);
            // The interpolation buffer exists only in FlowState refresh mode, which blends the
            // tissue frames into it. Starting with length 0, it is sized later.
            if (_flowRefreshMode == FlowRefreshMode.FlowState)
            {
                _chazhiResult = new NativeArray(0);
            }

            // Lung defaults: 8 frames for pneumothorax, 4 for the pleural line, an empty viewport
            // and grid, and sensitivity 0.
            _lungPneumothoraxFramesNum.Init(8);
            _lungPleuralLineFramesNum.Init(4);
            _lungViewPort.Init(new IntSize());
            _lungPneumothoraxSensitivity.Init(0);
            _lungFrameGridSize.Init(new IVector3D());

            _lungAiAlgorithm = new LungAIAlgorithm();
            _lungAiCache = new LungAiCache(this);

            _lungAiDebug = ResourceManager.GetValue<bool>(ResourceGroups.LungAI, Root.Debug, false);

            // Auto-pneumothorax thresholds start at 2 and 16, the lung color-map opacity at 100,
            // no pending mask update, and SWEI kind 0.
            _LungAutoPneumothoraxThresholdLT.Init(2);
            _LungAutoPneumothoraxThresholdGT.Init(16);
            _lungColorMapOpacity.Init(100);
            _needUpdateMask.Init(false);
            _sweiKind.Init(0);


            // Either the basic or the advanced fetal option enables the proxy. Otherwise
            // _vFetusProxy stays null.
            if (ResourceManager.GetValue<int>(ResourceGroups.OptionalFeatures, Root.SupportVFetus, 0) == 1
                || ResourceManager.GetValue<int>(ResourceGroups.OptionalFeatures, Root.SupportVFetus_Advance, 0) == 1
                )
            {
                _vFetusProxy = _debugVFetus
                    ? (IVFetusProxy)new DebugVFetusProxy()  
                    : (IVFetusProxy)new VFetusProxy();
            }

            // The auto-EF service is looked up only when the AutoEf option equals 1; otherwise the
            // field stays null.
            if (ResourceManager.GetValue<int>(ResourceGroups.OptionalFeatures, Root.AutoEf, 0) == 1)
            {
                _autoEfAiService = ServiceManager.Instance.GetService<IAutoEfAiService>();
            }

            InitializeFrameInspector();

            // One controller serves both the carotid auto-TGC and the vessel-track options;
            // Dispose releases it with a null-conditional call.
            if (ResourceManager.GetValue<int>(ResourceGroups.OptionalFeatures, Root.CarotidAutoTGC, 0) == 1
                || ResourceManager.GetValue<int>(ResourceGroups.OptionalFeatures, Root.VesselTrack, 0) == 1)
            {
                _autoTgcController = new CarotidAutoTGC.CarotidAutoTgcController(ImagePPres);
            }

            // URM defaults: an empty output grid, no trace points, Velocity as the URM type and a
            // zero-length back buffer. URMVideoUpdate copies into that buffer only after it has
            // grown to match frame 0.
            _urmMeasureAlg = new URMMeasureAlg(this);
            _oldURMOutSize = new IVector3D();
            _urmTraceDPoints = new DPoint[0];
            _urmType.Init(URMType.Velocity);
            _tempUrmBackArray = new RecordNativeArray(0);

            // The timer ticks every 33 ms, about 30 times a second, at render priority and calls
            // OnVideoImgChangeEvent. It is not started here; Dispose stops it.
            _timer = ServiceManager.CurrentDispatcher.CreateTimer(VDispatcherPriority.Render);
            _timer.Interval = TimeSpan.FromMilliseconds(33);
            _timer.Tick += OnVideoImgChangeEvent;
        }

        #region module override

        /// <summary>
        /// Only the output setting of the second mode record is kept; a setting for any other
        /// record is ignored.
        /// </summary>
        public override void PropagateOutputSetting(ModeRecord modeRecord, DataManager.Process.ProcessUnits.OutputSetting setting)
        {
            if (ModeRecords[1] == modeRecord)
            {
                _inputFlowSampleType = setting.SampleType;
            }
        }

        #endregion

        #region params

        /// <summary>
        /// Returns ERR_INCOMPLETE without calling the base class while the unit is uninitialized,
        /// so no batch opens before the constructor's helpers have been fully set up.
        /// </summary>
        public override ProcessMgr.TransactionResult BeginBatchParam()
        {
            if (!_initialized)
            {
                return ProcessMgr.TransactionResult.ERR_INCOMPLETE;
            }
			
            base.BeginBatchParam();

            return ProcessMgr.TransactionResult.OK;
        }

        #endregion

        #region Other

        /// <summary>
        /// Returns OK at once when zoom is off. Otherwise it needs every mask bit for the current
        /// scan shape, a frame in slot 0 and five post-processing parameters read from input cache
        /// 0 at that frame's time. If any is missing it returns Fail and leaves the zoom values as
        /// they were. On success it passes each pending zoom value through RangeCheck with bounds
        /// taken from that geometry.
        /// </summary>
        private ProcessMgr.RunResult CheckZoomParams()
        {
            if (!_convertParamter.RzOn.New)
            {
                return ProcessMgr.RunResult.OK;
            }

            bool isLinearMode = IsLinearScan();
            int checkMask = isLinearMode ? RzLinearMask : RzSectorMask;
            // Every bit of checkMask must be set in the pending mask. For example, with a mask of
            // 0b111, a pending value of 0b101 fails and is reported through ReportZoomError.
            bool hasEnoughZoomParams = (_convertParamter.RzHasValueMask.New & checkMask) == checkMask;
            
            if (!hasEnoughZoomParams)
            {
                ReportZoomError(checkMask);
                return ProcessMgr.RunResult.Fail;
            }

            if (_frames[0] == null)
            {
                return ProcessMgr.RunResult.Fail;
            }

            // Parameters are read at the time stamp of the frame in slot 0, so the limits match
            // the image being shown.
            TimeStamp timeStamp = _frames[0].FrameTime;
            ProcessingCache currentCache = InputProcessCaches[0];

            if (!currentCache.TryGetParameter(RecordParams.xaxis_min, out double xmin, timeStamp, ParamCategoryEnum.Post))
            {
                return ProcessMgr.RunResult.Fail;
            }

            if (!currentCache.TryGetParameter(RecordParams.xaxis_max, out double xmax, timeStamp, ParamCategoryEnum.Post))
            {
                return ProcessMgr.RunResult.Fail;
            }

            if (!currentCache.TryGetParameter(RecordParams.startangle, out double startAngle, timeStamp, ParamCategoryEnum.Post))
            {
                return ProcessMgr.RunResult.Fail;
            }

            if (!currentCache.TryGetParameter(RecordParams.endangle, out double endAngle, timeStamp, ParamCategoryEnum.Post))
            {
                return ProcessMgr.RunResult.Fail;
            }

            // For linear scans the end angle drops by twice the cut length, but only when it
            // exceeds four times that length. For example, cut 5 and end angle 30: 30 > 20, so the
            // end angle becomes 20, while 18 would stay 18.
            if (isLinearMode)
            {
                double linearCutLength = ImagePPres.GetValue(Root.SpatialFilter, Root.LinearCutLength, 0.0);
                if (endAngle > linearCutLength * 4)
                {
                    endAngle -= 2 * linearCutLength;
                }
            }

            if (!currentCache.TryGetParameter(RecordParams.stangdeg, out double angle, timeStamp, ParamCategoryEnum.Post))
            {
                return ProcessMgr.RunResult.Fail;
            }
            

            // The end depth is bounded from the checked start depth, not from xmin, so the start
            // comes first. The tilt bounds are centred on the steer angle. For example, angle 10
            // and end angle 60 give bounds of -20 to 40. The width runs from 0 to the end angle,
            // and the X origin is centred on the start angle in the same way.
            _convertParamter.RzDepthStart.New = RangeCheck(xmin, xmax, _convertParamter.RzDepthStart.New);
            _convertParamter.RzDepthEnd.New = RangeCheck(_convertParamter.RzDepthStart.New, xmax, _convertParamter.RzDepthEnd.New);
            _convertParamter.RzTilt.New = RangeCheck(angle - (endAngle / 2), angle + (endAngle / 2), _convertParamter.RzTilt.New);
            _convertParamter.RzWidth.New = RangeCheck(0, endAngle, _convertParamter.RzWidth.New);
            _convertParamter.RzOrigoX.New = RangeCheck(startAngle - (endAngle / 2), startAngle + (endAngle / 2), _convertParamter.RzOrigoX.New);
            return ProcessMgr.RunResult.OK;
        }

        /// <summary>
        /// When checkParams is true, pending visibility is accepted first. If the zoom check fails,
        /// only the left-right and up-down flips are committed and NoAccept is returned, so the
        /// zoom values keep their current settings. Otherwise ParamsChanged runs and all zoom, mask
        /// and flip transactions are committed.
        /// </summary>
        protected override ProcessMgr.CopyParamResult CopyOtherParams(bool checkParams)
        {
            ProcessMgr.CopyParamResult copyParamResult = ProcessMgr.CopyParamResult.OK;

            if (checkParams) VisibleAccept(true);

            if (_convertParamter.NeedCheckZoomParams)
            {
                if (CheckZoomParams() == ProcessMgr.RunResult.Fail)
                {
                    _convertParamter.LeftRight.DoTransaction();
                    _convertParamter.UpDown.DoTransaction();
                    return ProcessMgr.CopyParamResult.NoAccept;
                }
                ParamsChanged(true, true);
            }

            // These commits also run when NeedCheckZoomParams is false, so pending zoom values are
            // taken over without a range check in that case.
            _convertParamter.RzDepthStart.DoTransaction();
            _convertParamter.RzDepthEnd.DoTransaction();
            _convertParamter.RzOn.DoTransaction();

            _convertParamter.RzWidth.DoTransaction();
            _convertParamter.RzTilt.DoTransaction();
            _convertParamter.RzOrigoX.DoTransaction();
            _convertParamter.RzHasValueMask.DoTransaction();

            _convertParamter.LeftRight.DoTransaction();
            _convertParamter.UpDown.DoTransaction();
      
            return copyParamResult;
        }

        /// <summary>
        /// ToArray copies the mode records, so nulling slot 1 affects only this parameter object.
        /// Slot 1 is left out while zoom is being written or the second layer is hidden, so the
        /// transformer then draws only slot 0.
        /// </summary>
        private GraphTransformParam CreateGraphTransformParam()
        {
            var modeRecords = ModeRecords.ToArray();
            if (_writeZoom || !Visible[1].Current)
            {
                modeRecords[1] = null;
            }
            return new GraphTransformParam(
                        _convertParamter.RzOn.Current,
                        _frames.ToArray(),
                        modeRecords,
                        _imgLutProxy,
                        _dataMgrTimeStamp,
                        true);
        }
        /// <summary>
        /// Clears the temporary flow hiding first. If the unit is initialized, it commits pending
        /// parameters with layer 0's visibility held at its current value. The data manager and the
        /// render cache's zoom and flip flags are updated only when the copy was accepted and a
        /// parameter was out of range or the ITF table changed. After that it shuts down the
        /// helpers, empties both frame slots and the lung caches, and resets the zoom parameters
        /// and viewport.
        /// </summary>
        public override void Disable()
        {
            _transientHideFlow.New = false;
            _transientHideFlow.DoTransaction();

            if (_initialized)
            {
                // Setting pending to current means this copy cannot change layer 0's visibility.
                Visible[0].New = Visible[0].Current;
                ProcessMgr.CopyParamResult copyResult = CopyParams(true, out bool otherOutOfRange);
                bool tableChanged = _imgLutProxy.ChangedTable(CodeTableEnum.ITF);
                if ((copyResult != ProcessMgr.CopyParamResult.NoAccept)
                    && (otherOutOfRange || tableChanged) )
                {
                    SetStateToDataMgr();
                    // With zoom off, the render cache is told is_puckeraa is false; the flip flags
                    // are written either way.
                    if (!_convertParamter.RzOn.Current)
                    {
                        _renderCache.SetParameter(RecordParams.is_puckeraa, false);
                    }

                    _renderCache.SetParameter(RecordParams.is_lrflip, _convertParamter.LeftRight.Current);
                    _renderCache.SetParameter(RecordParams.is_udflip, _convertParamter.UpDown.Current);
                }
            }

            _flowVelCalculator?.Disable();

            _efovController.DisableEFOVFunction(CreateEfovParameter());
            base.Disable();

            _secondaryVisualGraphicsHandler.Disable();

            // Dropping both frames means CheckZoomParams and CreateGraphTransformParam see no
            // stale frames after the unit is enabled again.
            for (int i = 0; i < 2; i++)
            {
                _frames[i] = null;
            }

            _hasValidDataItems = false;
            _convertParamter.Init();

            _hasValidDataItems = false;
            _isGeometryCallback = false;
            _graphTransformer.Disable();
            if (_imgLutProxy != null)
            {
                _imgLutProxy.Clear();
            }
            
            _viewPort.Reset();

            // Locking the list's SyncRoot keeps this clear from interleaving with other code that
            // holds the same lock.
            lock (((System.Collections.ICollection)_eIDisplayPoints).SyncRoot)
            {
                _eIDisplayPoints.Clear();
            }

            if (_srRoiSegmentInfos != null)
            {
                _srRoiSegmentInfos.Dispose();
            }


            _pleuralLineData = null;
            _bLineData = null;
            _bLineCacheData = null;
            _pleuralLineCacheData = null;
           // The single-frame replay cache may be null, so it is reset only when present.
           _lungAutoPneumothoraxSingleFrameReplayCache?.Reset();

            _lungAiCache.Clear();
        }
        /// <summary>
        /// Clears the render region, releases the base class, data-manager callbacks and render
        /// cache, then runs Disable before releasing the LUT proxy, native buffers, lung data,
        /// timer and AI proxies. Any exception is logged, not rethrown, and the steps after the one
        /// that threw are skipped.
        /// </summary>
        protected override void Dispose(bool disposeMe)
        {
            try
            {
                if (_graphicsHandleForClear != null)
                {
                    _graphicsHandleForClear.ClearRenderRegion(this);
                    _graphicsHandleForClear = null;
                }
                base.Dispose(disposeMe);
                DeleteAllDataMgrCallbacks();
                DataModelBase.Release(ref _renderCache);
                // Disable still runs here, after the render cache was released, so it relies on
                // the calls above leaving the unit in a state Disable can handle.
                Disable();
                _secondaryVisualGraphicsHandler.Dispose();
                if (_imgLutProxy != null)
                {
                    _imgLutProxy.Dispose();
                    _imgLutProxy = null;
                }

                _flowVelCalculator?.Dispose();
                PMVIFirstFrmae?.Dispose();
                PMVIAccFrmae?.Dispose();
                _graphTransformer.Dispose();

                _autoTgcController?.Dispose();
                _urmOutArray?.Dispose();

                DisposeLung();
                _vesselBitMapInfo?.Dispose();
                _tempBitMapInfo?.Dispose();
                _tempUrmBackArray?.Dispose();
                _timer.Stop();

                if (_srCmqLibProxy != null)
                {
                    _srCmqLibProxy.Dispose();
                    _srCmqLibProxy = null;
                }
                _urmMeasureAlg.Relase();
                _urmProcessAlg.Release();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Ex:{0}", ex);
            }
        }

        /// <summary>
        /// Only records that a geometry change arrived; the flag is read and reset elsewhere, and
        /// Disable clears it.
        /// </summary>
        protected override void DMC_Geometry(ObjectBase dmObject)
        {
            _isGeometryCallback = true;
        }

        /// <summary>
        /// Reacts only to a change in the second input cache while layer 1 is visible; changes to
        /// cache 0 or to a hidden layer 1 are ignored here.
        /// </summary>
        protected override void DMC_ParameterChange(ObjectBase dmObject)
        {
            if (dmObject == InputProcessCaches[1] && Visible[1].Current)
            {
                ParamsChanged(false, true);
            }
        }

        /// <summary>
        /// Redraws the bitmap when bitmap output is used, then raises events only for a real frame:
        /// CineFrameReady always, and the MVI reset and pre-scan-conversion save events only when
        /// their flags and a run mode are active. A frame that is disposed and has a zero address
        /// is logged with its time and the render time.
        /// </summary>
        private void DoInvalidate(Frame frame, TimeStamp renderTime)
        {
            if (_useBitmap)
            {
                DrawImage();
            }
            if (frame != null)
            {
                _record.Raise(UpdateIdEnum.CineFrameReady, renderTime.Time);

                if (_isResetMvi && _runMode != RunModeEnum.None && IsCbiMode())
                {
                    _record.Raise(UpdateIdEnum.MviResetByNotBase, renderTime.Time);
                }

                if(_savebeforeSCflag && _runMode != RunModeEnum.None)
                {
                    _record.Raise(UpdateIdEnum.SaveImageBeforeScanConverted, renderTime.Time);
                }

                if (frame.Disposed && frame.FrameAddress() == IntPtr.Zero)
                {
                    Logger.WriteLineError("TF.DoInvalidate:{0:F3}, {1:F3}. disposed:{2}", frame.FrameTime, renderTime, frame.Disposed);
                }
            }
        }

        #endregion
        /// <summary>
        /// URM视频播放
        /// </summary>
        private void URMVideoUpdate()
        {
             // Requires a frame in slot 0 whenever post gain is not 1 and the display mode is not
             // Other. Frame 0 is copied into the URM back buffer only when the buffer's length
             // equals the frame's allocated size, so a buffer that has not been resized is never
             // written past its end.
             if (_useBitmap)
            {
                if (_postGain != 1 && _urmdisplayMode != URMDisplayMode.Other && _tempUrmBackArray.Length == _frames[0].AllocatedSize())
                {
                    NativeMemory.Copy(_frames[0].FrameAddress(), _tempUrmBackArray.Start, (long)_frames[0].AllocatedSize());
                }
                DrawImage();
            }

        }
        /// <summary>
        /// Returns true when either mode record is URM and puts that slot's frame grid size into
        /// size. If both are URM, slot 1's size wins because it is checked last. With no URM record
        /// it returns false and size stays (0, 0).
        /// </summary>
        private bool GetURMOutGridSize(out IVector3D size)
        {
            size = new IVector3D(0, 0);
            bool isIncludeURM = false;
            var modeRecord0 = ModeRecords[0];
            var modeRecord1 = ModeRecords[1];
            if (modeRecord0 != null && modeRecord0.ModeName == N.URM)
            {
                isIncludeURM = true;
                size = _frames[0].GridSize;
            }
            if (modeRecord1 != null && modeRecord1.ModeName == N.URM)
            {
                isIncludeURM = true;
                size = _frames[1].GridSize;
            }
            return isIncludeURM;
        }
    }
}
