using System;
using System.Collections.Generic;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl : Visualizer
    {
        /// <summary>
        /// Millimetres per centimetre: the engine reports view port scales in mm per pixel, the
        /// host takes cm per pixel.
        /// </summary>
        private const double MM_2_CM = 10.0;

        /// <summary>
        /// The commands this unit handles itself in SetDmrParamImpl before the UI routing.
        /// </summary>
        private static readonly RecordParams[] ControlCommands =
        {
            RecordParams.SP_3DVISUAL_ACTIVIATE, RecordParams.SP_START_PRESET_TRANSACTION,
            RecordParams.SP_END_PRESET_TRANSACTION, RecordParams.SP_3D_SCAN_MODE,
            RecordParams.SP_3DLIVECINE_ACTIVIATE, RecordParams.SP_ALSAREN41_FREEZE,
            RecordParams.SP_3D4D_LIVE_FREEZE_AFTER_FIRST_VOLUME, RecordParams.SP_OVERVIEW_STATE,
            RecordParams.SP_ROI_USE_TESTACCEPTANCE, RecordParams.MF_3DCINE_FRAME_INDEX,
            RecordParams.SP_HQ_LIGHT_ON, RecordParams.SCRIPT_3D4D_OFFLINE_CAMERA_STATUS,
            RecordParams.SP_FOLLICLE_STATE, RecordParams.SP_3DPROBE_MOVEDISTANCE,
            RecordParams.SP_3DPROBE_MOVEANGLE, RecordParams.SP_QUERY_PREVIEW_IMAGE,
        };

        /// <summary>
        /// The 3D display of a tissue volume and, where the record holds one, a flow volume. The
        /// render engine itself is created in Enable.
        /// </summary>
        public ThreeDDispImpl(ImagePP imagePp)
            : base(ProcessUnitNames.ThreeDDisp, imagePp)
        {
            KeepLastImage = true;

            InitializeCommands();
            // Besides the display parameters, the unit takes its control commands and every
            // parameter that ParseUIObject routes to a property of the engine.
            foreach (var command in ControlCommands)
            {
                CommandEntries.Add(Make2(command));
            }
            foreach (RecordParams param in Enum.GetValues(typeof(RecordParams)))
            {
                if (ParseUIObject(param) != UI_PROPERTY.eNumOfProperties && !CommandContains(param))
                {
                    CommandEntries.Add(Make2(param));
                }
            }

            _BoxCarSettingXYZ = new uint[3];
            // The render-image bitmap has an owner of its own, so the unit's bitmap stays its main one.
            _renderBitmapInfo = new BitmapInfo(new object(), Bf_DIB32 / 8);
            _frames = new Frame[MaxItems];
            _flowInputFrameCache = new Dictionary<TimeStamp, FlowFrameCache>();
            _3DUIpresetCaches = new PresetCache[(int)UI_PROPERTY.eVolumeRender + 1];
            for (int i = 0; i < _3DUIpresetCaches.Length; i++)
            {
                _3DUIpresetCaches[i] = new PresetCache();
            }
            _3DUIRestoreCaches = new PresetCache();
            _mutex3DDisp = new object();
            _Sync3DDllAccess = new object();
            _live3DRenderSetup = new object();
            _activeModule = UI_MODULE.eRender;
            _follicleInfo = new Follicle3DInfos();
            _AcquisitionState = ThreeDViewerState.ThreeD_State_Undefined;
            _volumeCountArray = new List<double>();
            _areaBounds = new IntRect[7];
            _STICResortedFrameData = new NativeArray(0);
            _rawViewPortBuffer = new D3RawViewPort[16];
            _vocalPoints = new List<float>(VocalSamplePointsCount * 3);
            _vocalIgnorParames = new RecordParams[0];
            _mainDir = new float[3];
            _sub1Dir = new float[3];
            _sub2Dir = new float[3];
            _allowFlow = true;
            _bDisplayImageOnViewport = true;
            _postGain = 1.0;
            _flowType.Init(StreamType.eTissue);
            _CTdFlowFilterAlgorithm = DopActivitor.Alg.CreateFlowCorrFilterAlgorithm(ImagePPres);

            // The engine keeps these callbacks; the fields hold them for the unit's lifetime.
            _imageToScreenCallback = vImageToDisplayCallback;
            _follicleInfoToScreenCallback = vFollicleInfoToDisplayCallback;
            _vocalInfoToScreenCallback = vVocalInfoToDisplayCallback;
        }

        /// <summary>
        /// A display unit renders what its input caches hold at a time, so a frame handed in is
        /// rendered at its own time.
        /// </summary>
        public override Frame Execute(Frame inputFrame)
        {
            return Execute(inputFrame.FrameTime);
        }
    }
}
