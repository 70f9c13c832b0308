/*
 * Configures and restarts a native 3D volume render engine from the scan geometry of a tissue
 * stream and an optional flow stream. Incoming mode records are sorted into two slots, indexed by
 * tissueI and flowI. bInitThreeDDll closes the engine and reopens it. It then builds a
 * ScanGeoParam per stream through bInitializeVolume, which first fills that stream's native angle
 * tables through bInitializeAngleTable. It then picks a render module from _3DOverview.New and
 * either loads existing frames or creates a live app, depending on the requested viewer state.
 * Engine calls run inside MonitorWait scopes on _Sync3DDllAccess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl : Visualizer
    {
        /// <summary>
        /// Every static field is reset here once per process, and its value is then shared by all
        /// instances. The Flow3D debug flag is read from resources a single time, so later resource
        /// changes are not seen.
        /// </summary>
        static ThreeDDispImpl()
        {
            Debug4DVolumeUsage = false;
            _freeze4DAfterVolumeSend = false;
            _3DStackLock = new CScopedStackLockT<ThreeDDispImpl>();
            _bitMapChanged = false;
            _ignore4DCallbacks = false;
            _dumpIndex = 0;
            _debugSetParam = ResourceManager.GetValue<bool>("DebugLog", "Flow3D", false);
            _win = ServiceManager.Os.IsWin();
        }

        /// <summary>
        /// The record passed in fills the slot that matches its kind. The other slot is looked up
        /// in _record.Modes by kind. For example, a flow record goes to ModeRecords[flowI], and
        /// ModeRecords[tissueI] becomes the first Tissue2D mode. The render record always comes
        /// from the record passed in, and the result is always OK.
        /// </summary>
        protected override ProcessMgr.RunResult SetConnInputItem(ModeRecord modeRecord)
        {
            ModeType modeType = modeRecord.Kind();
            if (modeType.IsFlow())
            {
                ModeRecords[flowI] = modeRecord;
                // FirstOrDefault gives null when no Tissue2D mode exists. The geometry setup below
                // reads ModeRecords[tissueI] parameters with no null check, so a tissue record
                // must be in place before it runs.
                ModeRecords[tissueI] =
                    _record.Modes
                    .FirstOrDefault(x => x.Kind() == ModeType.Tissue2D);
            }
            else
            {
                ModeRecords[tissueI] = modeRecord;
                // Any flow kind matches here, and the first one in _record.Modes wins.
                ModeRecords[flowI] =
                    _record.Modes.FirstOrDefault(x => x.Kind().IsFlow());
            }

            _renderRecord = modeRecord.RenderRecord;

            return ProcessMgr.RunResult.OK;
        }

        public override ProcessMgr.TransactionResult BeginBatchParam()
        {
            // The base transaction starts even when this instance is not initialized, and the
            // error is reported only afterwards.
            base.BeginBatchParam();

            if (!_initialized)
                return ProcessMgr.TransactionResult.ERR_SYSTEM_ERROR;

            return ProcessMgr.TransactionResult.OK;
        }

        /// <summary>
        /// The live-render pause flag is cleared under its own lock before the DLL lock is taken,
        /// so the two locks are never held at once. The result is always true.
        /// </summary>
        private bool bExitThreeDDll()
        {
            lock (_live3DRenderSetup)
            {
                _live3DRenderPaused = false;
            }
            using (var mw = new MonitorWait(_Sync3DDllAccess))
            {
                _3DInit.Init(false);
                PIA_Alsaren3D_Exit();
                return true;
            }
        }

        /// <summary>
        /// Fills the two native angle tables the render engine reads through the pointers stored in
        /// ScanGeoParam; the flow stream uses the CF tables. Each table of the selected stream is
        /// disposed and reallocated on every call, so pointers from an
        /// earlier call are no longer usable afterwards. The image table holds one double per
        /// elevation plane and the shots table one double per scan line.
        /// </summary>
        private void bInitializeAngleTable(BeamSpaceGeometry beamSpaceGeometry, int type)
        {
            // These local names do not match the ScanGeoParam fields they feed. bInitializeVolume
            // writes GridSize.X to wNoOfSamples and GridSize.Z to wNoOfBImages, so numBImages is
            // the sample count along depth and numBelements is the plane count.
            int numBImages = beamSpaceGeometry.GridSize.X;
            int numBShots = beamSpaceGeometry.GridSize.Y;
            int numBelements = beamSpaceGeometry.GridSize.Z;

            // For the STIC scan modes, the plane count comes from STICImageCount and falls back to
            // ThreeDImageCount when that is zero. The image table can therefore be longer or
            // shorter than GridSize.Z.
            if (_3DScanMode.Current == "STIC"
                || _3DScanMode.Current == "CFISTIC"
                || _3DScanMode.Current == "PDISTIC")
            {
                numBelements = ModeRecords[tissueI].GetParameter<int>(RecordParams.STICImageCount);
                if (numBelements == 0) //when run sebq, 3DScanSweepAngle is 0
                {
                    numBelements = ModeRecords[tissueI].GetParameter<int>(RecordParams.ThreeDImageCount);
                }
            }

            double depthStart = beamSpaceGeometry.DepthStart;
            double depthEnd = beamSpaceGeometry.DepthEnd;
            // Depth covered by one sample. For example, a depth of 0.02 to 0.12 m over 200 samples
            // gives 0.0005 m per sample.
            double beamElementSizeMeters = (depthEnd - depthStart) / numBImages;

            // Any type other than flowI selects the tissue tables.
            NativeArray imageAngleTable = type == flowI ? _imageAngleTableCF : _imageAngleTable;
            if (imageAngleTable != null)
            {
                imageAngleTable.Dispose();
            }
            // The size is given in bytes. For example, 64 planes give 64 * 8 = 512 bytes.
            imageAngleTable = new NativeArray(numBelements * sizeof(double));   // in radians
            // The local only held the old reference, so the new array must be stored back into the
            // matching field. Otherwise the field would keep pointing at the disposed table.
            if (type == flowI) _imageAngleTableCF = imageAngleTable; else _imageAngleTable = imageAngleTable;

            NativeArray shotsAngleTable = type == flowI ? _shotsAngleTableCF : _shotsAngleTable;
            if (shotsAngleTable != null)
            {
                shotsAngleTable.Dispose();
            }
            shotsAngleTable = new NativeArray(numBShots * sizeof(double));      // in beam elements
            if (type == flowI) _shotsAngleTableCF = shotsAngleTable; else _shotsAngleTable = shotsAngleTable;

            // The scan mode is always read from the tissue record, even when the flow tables are
            // built, so the flow geometry follows the tissue scan mode.
            string scanMode = ModeRecords[tissueI].GetDirectValue<string>(RecordParams.ThreeDScanMode);
            if (scanMode == N.FREE3D || scanMode == N.CFIFree3D || scanMode == N.PDIFree3D)
            {
                // For a linear scan, each shot entry is a VectorAngles value divided by the sample
                // size, which expresses it in samples rather than radians. For example, 0.001 /
                // 0.0005 = 2.0. VectorAngles must hold at least numBShots entries.
                if (IsLinearScan())
                {
                    // Linear Scan
                    unsafe
                    {
                        double[] angles = beamSpaceGeometry.VectorAngles;
                        double* shotLine = (double*)shotsAngleTable.Start.ToPointer();
                        for (int bi = 0; bi < numBShots; bi++)
                            shotLine[bi] = angles[bi] / beamElementSizeMeters;
                    }
                }
                else
                {
                    unsafe
                    {
                        double*  shotLine = (double*)shotsAngleTable.Start.ToPointer();
                        for (int bi = 0; bi < numBShots; bi++)
                            shotLine[bi] = beamSpaceGeometry.GetScanLineAngleXK(bi);
                    }
                }

                unsafe
                {
                    double* imageLine = (double*)imageAngleTable.Start.ToPointer();
                    // For Free3D.Sector, the raw elevation angle is stored. Any other move type
                    // stores the angle divided by the sample size. This split matches the geoType
                    // choice in bInitializeVolume, which tells the engine how to read the table.
                    switch (_probeMoveType)
                    {
                        case "Free3D.Sector":
                            {
                                for (int bi = 0; bi < numBelements; bi++)
                                    imageLine[bi] = beamSpaceGeometry.GetElevationScanAngle(bi);
                                break;
                            }
                        default:
                            {
                                for (int bi = 0; bi < numBelements; bi++)
                                    imageLine[bi] = beamSpaceGeometry.GetElevationScanAngle(bi) / beamElementSizeMeters;
                                break;
                            }
                    }
                }

            }
            else
            {
                unsafe
                {
                    // Non-Free3D modes always store real scan line angles for the shots, whatever
                    // the probe move type.
                    double* line = (double*)shotsAngleTable.Start.ToPointer();
                    for (int bi = 0; bi < numBShots; bi++)
                        line[bi] = beamSpaceGeometry.GetScanLineAngleXK(bi);

                    line = (double*)imageAngleTable.Start.ToPointer();
                    // STIC spreads numBelements evenly spaced angles from the first to the last
                    // real plane angle. For example, real angles of -0.5 to 0.5 with numBelements
                    // = 11 give step 0.1 and entries -0.5, -0.4, ... 0.5.
                    if (_3DScanMode.Current == "STIC" || _3DScanMode.Current == "CFISTIC" || _3DScanMode.Current == "PDISTIC")
                    {
                        int numBelementsReal = beamSpaceGeometry.GridSize.Z;
                        double totalAngle = beamSpaceGeometry.GetElevationScanAngle(numBelementsReal - 1)
                            - beamSpaceGeometry.GetElevationScanAngle(0);
                        double step = totalAngle / (numBelements - 1);
                        for (int i = 0; i < numBelements; i++)
                            line[i] = beamSpaceGeometry.GetElevationScanAngle(0) + i * step;
                    }
                    else
                    {
                        // There is one elevation angle per plane index, so GetElevationScanAngle
                        // must accept every index from 0 to numBelements - 1.
                        for (int bi = 0; bi < numBelements; bi++)
                            line[bi] = beamSpaceGeometry.GetElevationScanAngle(bi);
                    }
                }
            }
        }

        /// <summary>
        /// Fills volumeData for one stream (tissueI or flowI) from its input cache and geometry. It
        /// also sets _origoZ, _ROCX and _startSweepPos, which are overwritten by each call. When
        /// OrigoZ is missing, the early return leaves volumeData as passed in and keeps the angle
        /// tables from an earlier call.
        /// </summary>
        private void bInitializeVolume(BeamSpaceGeometry beamSpaceGeometry, ref ScanGeoParam volumeData, int type)
        {
            ProcessingCache inputProcCache = InputProcessCaches[type];
            if (!inputProcCache.TryGetParameter(RecordParams.OrigoZ, out object value, _dataMgrTimeStamp, ParamCategoryEnum.Display))
            {
                Logger.WriteLineError("ThreeDDisp, Can not get OrigoZ.");
                return;
            }
            else
            {
                _origoZ = Convert.ToDouble(value);
            }

            // If ROCX is missing, _ROCX is set to _origoZ. This makes the (_ROCX - _origoZ) term
            // of dAbdominalConstant zero.
            if (!inputProcCache.TryGetParameter(RecordParams.ROCX, out value, _dataMgrTimeStamp, ParamCategoryEnum.Display))
            {
                Logger.WriteLineWarning("ThreeDDisp, Can not get  ROCX, use OrigoZ.");
                _ROCX = _origoZ;
            }
            else
            {
                _ROCX = Convert.ToDouble(value);
            }

            // Setup 3D render geometry parameters
            bInitializeAngleTable(beamSpaceGeometry, type);

            int numBImages = beamSpaceGeometry.GridSize.X;
            int numBShots = beamSpaceGeometry.GridSize.Y;
            int numBelements = beamSpaceGeometry.GridSize.Z;

            // The same plane count override used for the image table is applied here, so
            // wNoOfBImages equals the number of entries bInitializeAngleTable wrote.
            if (_3DScanMode.Current == "STIC" || _3DScanMode.Current == "CFISTIC" || _3DScanMode.Current == "PDISTIC")
            {
                numBelements = ModeRecords[tissueI].GetParameter<int>(RecordParams.STICImageCount);
                if (numBelements == 0) //when run sebq, 3DScanSweepAngle is 0
                {
                    numBelements = ModeRecords[tissueI].GetParameter<int>(RecordParams.ThreeDImageCount);
                }
            }

            double depthStart = beamSpaceGeometry.DepthStart;
            double depthEnd = beamSpaceGeometry.DepthEnd;
            double beamElementSizeMeters = (depthEnd - depthStart) / numBImages;
            double scanOffset = beamSpaceGeometry.Origo.Y;
            // The offset is the distance from the origin to the first sample, counted in samples.
            // For example, Origo.Y = -0.01, depthStart = 0.02 and a 0.0005 m sample give (0.01 +
            // 0.02) / 0.0005 = 60.
            scanOffset = (-scanOffset + depthStart) / beamElementSizeMeters;

            // The ushort casts truncate, so counts above 65535 wrap.
            volumeData.wNoOfBImages = (ushort)numBelements;
            volumeData.wNoOfBShots = (ushort)numBShots;
            volumeData.wNoOfSamples = (ushort)numBImages;

            // Worked example: OriginalAngle 0.04, _ROCX 0.05 and _origoZ 0.04 give (0.04 - 0.01) /
            // 0.0005 = 60.
            volumeData.dAbdominalConstant = (beamSpaceGeometry.OriginalAngle - (_ROCX - _origoZ)) / beamElementSizeMeters;
            // These pointers refer to the arrays that bInitializeAngleTable allocated just before.
            // The next call for the same type disposes those arrays, so the engine must be given
            // the new geometry before the old pointers are read again.
            volumeData.pdBImageAngleTable = type == flowI ? _imageAngleTableCF.Start : _imageAngleTable.Start;
            volumeData.pdShotsAngleTable = type == flowI ? _shotsAngleTableCF.Start : _shotsAngleTable.Start;
            volumeData.dVoxelSizeMeters = beamElementSizeMeters;
            // Only the RT3D scan mode passes on the geometry's volume shift. Every other mode
            // sends 0.
            if (_3DScanMode.Current == "RT3D")
                volumeData.volumeShift = beamSpaceGeometry.VolumeShift;
            else
                volumeData.volumeShift = 0.0;
            _startSweepPos = beamSpaceGeometry.StartSweepPos;

            string scanMode = ModeRecords[tissueI].GetDirectValue<string>(RecordParams.ThreeDScanMode);
            // geoType is set from two choices: linear or not, and Free3D.Sector or another move
            // type. Linear with Sector gives 3, linear otherwise gives 1, non-linear with Sector
            // gives 0, non-linear otherwise gives 2, and non-Free3D modes give 0. These values
            // must stay in step with the sample-unit or radian choice made in
            // bInitializeAngleTable.
            if (scanMode == N.FREE3D || scanMode == N.CFIFree3D || scanMode == N.PDIFree3D)
            {
                if (IsLinearScan())
                {
                    //Linear Scan
                    switch (_probeMoveType)
                    {
                        case "Free3D.Sector":
                            volumeData.geoType = 3;   // G_LINEARLUX_31_08_2017
                            break;
                        default:
                            {
                                volumeData.geoType = 1;
                                break;
                            }
                    }
                }
                else
                {
                    switch (_probeMoveType)
                    {
                        case "Free3D.Sector":
                            {
                                volumeData.geoType = 0;
                                break;
                            }
                        default:
                            {
                                volumeData.geoType = 2;
                                break;
                            }
                    }
                }
            }
            else
                volumeData.geoType = 0;   // G_PIEGLOBE

            volumeData.dBImageScanOffset = scanOffset;
        }

        protected override ProcessingCache GetInputFromMode(ModeRecord modeRecord)
        {
            // The raw input cache of the record is used, not a processed one.
            return modeRecord.RawInput;
        }

        /// <summary>
        /// Initializes 3D DLL
        /// </summary>
        /// <param name="newState">the requested viewer state</param>
        /// <param name="bForceReInit">if true is the DLL re-initialized even when the state is nct changed</param>
        /// <returns>true if the DLL is initialized</returns>
        private bool bInitThreeDDll(ThreeDViewerState newState, bool bForceReInit = false)
        {
            bool bReturn = false;

            // The engine is only touched when the state changes or a reinit is forced. Otherwise
            // the call returns true at once.
            if (newState != _AcquisitionState || bForceReInit)
            {
                // The engine is always exited first. Because Undefined returns before
                // _AcquisitionState is updated, the recorded state stays the old one, and a later
                // request for that old state is treated as unchanged.
                bExitThreeDDll();

                //let return true here, to avoid keeping the default system mode closed under 3d
                if (newState == ThreeDViewerState.ThreeD_State_Undefined)
                    return true;

                // A failure here returns false without recording the new state, so the next call
                // with the same state tries again.
                bReturn = alsaren3dinterfaceinit();
                if (!bReturn)
                {
                    return false;
                }

                // Without a ready bitmap this returns false after the DLL was already exited and
                // re-opened by alsaren3dinterfaceinit.
                if (!_bitmapReady)
                    return false;

                int numBImages = 0, numBShots = 0, numBelements = 0;
                ScanGeoParam stScanData = new ScanGeoParam();
                // Index 0 is tissueI, so this is the tissue geometry.
                ProcessingCache pc = InputProcessCaches[0];
                BeamSpaceGeometry beamSpaceGeometry = new BeamSpaceGeometry(pc);

                // Here the plane count follows the requested viewer state. The geometry setup
                // below follows the _3DScanMode string instead, and the two must agree for STIC.
                if (newState == ThreeDViewerState.ThreeD_State_Stic)
                {
                    numBelements = ModeRecords[tissueI].GetParameter<int>(RecordParams.STICImageCount);
                    if (numBelements == 0) //when run sebq, 3DScanSweepAngle is 0
                    {
                        numBelements = ModeRecords[tissueI].GetParameter<int>(RecordParams.ThreeDImageCount);
                    }
                }
                else
                {
                    numBelements = beamSpaceGeometry.GridSize.Z;
                }

                // At least two planes are needed. When the check fails, the engine stays open but
                // has no geometry, and the state is not recorded.
                if (numBelements <= 1)
                    return false;

                using (var wait = new MonitorWait(_Sync3DDllAccess))
                {
                    // The flag is cleared inside the DLL lock, before geometry setup, so changes
                    // reported during setup are kept.
                    _bitMapChanged = false;  // Reset flag before initialization is stared

                    bInitializeVolume(beamSpaceGeometry, ref stScanData, tissueI);

                    // Live, STIC and cine-loop states switch on coarse rendering when live.
                    // Nothing in this method switches it back off.
                    if (_bIsLive)
                    {
                        if (newState == ThreeDViewerState.ThreeD_State_Stic ||
                            newState == ThreeDViewerState.ThreeD_State_Live ||
                            newState == ThreeDViewerState.ThreeD_State_CineLoop)
                        {
                            _useCoarse = true;
                        }
                    }

                    // The ternary is equivalent to _useLowPerformance || _useCoarse for the tissue
                    // stream. The flow streams below use _useCoarse alone.
                    bReturn = PIA_Alsaren3D_InitScanGeometry(ref stScanData,
                        StreamType.eTissue, _useLowPerformance ? _useLowPerformance : _useCoarse);

                    if (!bReturn)
                    {
                        return false;
                    }
                }

                //if mode is a flow mode
                if (_isFlow3D)
                {
                    // FS-088036 - need to use the correct values from the Flow PROCESSING CACHE

                    if (ModeRecords[flowI] == null)
                        return false;

                    ScanGeoParam stScanDataFlow = new ScanGeoParam();

                    // Flow geometry comes from the flow cache and writes into the CF angle tables,
                    // so the tissue tables set up above stay valid.
                    BeamSpaceGeometry beamSpaceGeometryFlow = new BeamSpaceGeometry(InputProcessCaches[flowI]);

                    using (var wait = new MonitorWait(_Sync3DDllAccess))
                    {
                        _bitMapChanged = false;  // Reset flag before initialization is stared

                        bInitializeVolume(beamSpaceGeometryFlow, ref stScanDataFlow, flowI);

                        Logger.ForceWriteLineIf(_debugFlow3D, "Flow3D.PIA_Alsaren3D_InitScanGeometry for flows(velocity, power, signed power)");

                        //Set flow stream
                        bReturn = PIA_Alsaren3D_InitScanGeometry(ref stScanDataFlow, StreamType.eVelocity, _useCoarse);
                        // Each of the three stream calls is made even if an earlier one fails,
                        // because &= on bool does not short-circuit. The result is true only if
                        // all three succeed.
                        bReturn &= PIA_Alsaren3D_InitScanGeometry(ref stScanDataFlow, StreamType.ePower, _useCoarse);
                        bReturn &= PIA_Alsaren3D_InitScanGeometry(ref stScanDataFlow, StreamType.eSingedPower, _useCoarse);

                        if (!bReturn)
                            return false;
                    }
                }

                if (bReturn)
                {
                    // The image callback is registered before the module is chosen, so every
                    // module renders through it.
                    PIA_Alsaren3D_SetImageCallback(_imageToScreenCallback);

                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eRender);
                    // The chosen module gets the common presets and then its own presets, and is
                    // then set on the engine. Values 1 and 4 both select the render module, but
                    // only 1 can switch on SmartFace. The follicle and vocal modules register
                    // their info callbacks before the module switch. Any other value selects
                    // render without loading presets.
                    switch (_3DOverview.New)
                    {
                        case 1:
                            {
                                _activeModule = UI_MODULE.eRender;
                                UpdateCommonPresets(false);
                                UpdateRenderModulePresets();
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eRender);

                                if (_smartFaceEnable.Current)
                                {
                                    PIA_Alsaren3D_EnableSmartFace(_smartFaceEnable.Current);
                                }
                                break;
                            }
                        case 3:
                            {
                                _activeModule = UI_MODULE.eMCUT;
                                UpdateCommonPresets(false);
                                UpdateTUIModulePresets();
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eMCUT);
                                break;
                            }
                        case 6:
                            {
                                _activeModule = UI_MODULE.eMagicEraser;
                                UpdateCommonPresets(false);
                                UpdateMagicCutModulePresets();
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eMagicEraser);
                                break;
                            }
                        case 10:
                            {
                                _activeModule = UI_MODULE.eNicheView;
                                UpdateCommonPresets(false);
                                UpdateNicheModulePresets();
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eNicheView);
                                break;
                            }
                        case 4:
                            {
                                _activeModule = UI_MODULE.eRender;
                                UpdateCommonPresets(false);
                                UpdateRenderModulePresets();
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eRender);
                                break;
                            }
                        case 5:
                            {
                                _activeModule = UI_MODULE.eOmniView;
                                UpdateCommonPresets(false);
                                UpdateOmniViewModulePresets();
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eOmniView);
                                break;
                            }
                        case 9:
                            {
                                _activeModule = UI_MODULE.eFollicleView;
                                UpdateCommonPresets(false);
                                UpdateFollicleModulePresets();
                                PIA_Alsaren3D_SetFollicleInfoCallback(_follicleInfoToScreenCallback);
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eFollicleView);
                                break;
                            }
                        case 8:
                            {
                                _activeModule = UI_MODULE.eVocal;
                                UpdateCommonPresets(false);
                                UpdateVocalModulePresets();
                                PIA_Alsaren3D_SetVocalInfoCallback(_vocalInfoToScreenCallback);
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eVocal);
                                break;
                            }
                        case 11:
                            {
                                _activeModule = UI_MODULE.eEndoscope;
                                UpdateCommonPresets(false);
                                UpdateEndoscopeModulePresets();
                                PIA_Alsaren3D_SetRenderModule(UI_MODULE.eEndoscope);
                                break;
                            }
                        default:
                            _activeModule = UI_MODULE.eRender;
                            PIA_Alsaren3D_SetRenderModule(UI_MODULE.eRender);
                            break;
                    }

                    // When the display is not live, restore presets are applied after the module
                    // presets.
                    if (!_bIsLive)
                        UpdateRestorePresets();

                    switch (newState)
                    {
                        // Static and volume-cine states push the frames already in the input
                        // caches into the engine before creating the static app.
                        case ThreeDViewerState.ThreeD_State_Static:
                        case ThreeDViewerState.ThreeD_State_VolumeCine:
                            {
                                //Populate the Static Volume from that already present in the imputCache
                                IntPtr framePtr = _frames[tissueI].FramePtr();
                                IVector3D size = _frames[tissueI].GridSize;
                                // GridSize components are passed in the order samples, beams,
                                // planes, matching the layout of the frame buffer.
                                PIA_Alsaren3D_UpdateVolumeData(framePtr, size.Samples, size.Beams, size.Planes,
                                    _smoothLevel, StreamType.eTissue, 0);

                                // Only the stream selected in _flowType receives flow data.
                                if (_isFlow3D)
                                {
                                    IntPtr framePtr2 = _frames[flowI].FramePtr();
                                    IVector3D size2 = _frames[flowI].GridSize;
                                    PIA_Alsaren3D_UpdateVolumeData(
                                        framePtr2, size2.Samples, size2.Beams, size2.Planes,
                                        _smoothLevel, _flowType.Current, 0);
                                }

                                PIA_CreateStatic3DApp();
                                // The acquired flag is cleared and volume info is raised, so
                                // listeners can refresh for the new volume.
                                _static3DVolumeAcquired = false;
                                _record.Raise(UpdateIdEnum.UpdateIdVolumeInfo, true);
                            }
                            break;
                        case ThreeDViewerState.ThreeD_State_Live:
                            {
                                PIA_CreateLive3DApp();
                            }
                            break;
                        // Cine-loop and STIC states create the live app and freeze it at once.
                        // Only STIC also raises volume info.
                        case ThreeDViewerState.ThreeD_State_CineLoop:
                            {
                                PIA_CreateLive3DApp();
                                PIA_Alsaren4D_Freeze();
                            }
                            break;
                        case ThreeDViewerState.ThreeD_State_Stic:
                            {
                                PIA_CreateLive3DApp();
                                PIA_Alsaren4D_Freeze();
                                _static3DVolumeAcquired = false;
                                _record.Raise(UpdateIdEnum.UpdateIdVolumeInfo, true);
                            }
                            break;
                    }
                }

                // The new state is recorded only on this path. Every early false return keeps the
                // previous state, so a repeat request runs the full setup again.
                _AcquisitionState = newState;

                return bReturn;
            }
            else
                return true;
        }

        private bool bIsInCineMode()
        {
            // Always returns false.
            return false;
        }

        #region PDI

        private uint[] _BoxCarSettingXYZ;
        private bool _3DLiveCineActive;

        #endregion PDI

        internal static readonly bool Debug4DVolumeUsage;
        private static bool _freeze4DAfterVolumeSend;
        /// <summary>
        /// This lock is static, so one instance is shared by every ThreeDDispImpl.
        /// </summary>
        private static readonly CScopedStackLockT<ThreeDDispImpl> _3DStackLock;
        private bool _bDisplayImageOnViewport;
        private BitmapInfo _renderBitmapInfo;
        private IntRect _viewPortMain;
        private bool _bitmapReady;
        private IntSize _BitmapSize;
        private ImagelutProxyImpl _imgLutProxy;

        private bool _allowFlow;

        private ProcessUnitParam<int> _3DRefImage;
        private ProcessUnitParam<int> _3DRefSlice;
        private ProcessUnitParam<int> _mcutRefSlice;
        private ProcessUnitParam<int> _fvRefSlice;
        private ProcessUnitParam<int> _3DRefSlicePosition;
        private ProcessUnitParam<int> _3DRenderLayout;
        private ProcessUnitParam<int> _STICRenderLayout;
        private ProcessUnitParam <float> _3DROISizeX;
        private ProcessUnitParam <float> _3DROISizeY;
        private ProcessUnitParam <float> _3DROISizeZ;
        private ProcessUnitParam <float> _3DROICenterX;
        private ProcessUnitParam <float> _3DROICenterY;
        private ProcessUnitParam <float> _3DROICenterZ;
        private ProcessUnitParam<int> _3DOverview;
        private ProcessUnitParam<bool> _HQLightControlOn;
        private ProcessUnitParam<DVector3D> _CurvedROICP;
        private ProcessUnitParam <float> _CurvedROICPX;
        private ProcessUnitParam <float> _CurvedROICPY;
        private ProcessUnitParam <float> _CurvedROICPZ;
        private ProcessUnitParam<bool> _3DInit;
        private ProcessUnitParam<int> _3DRotateX;
        private ProcessUnitParam<int> _3DRotateY;
        private ProcessUnitParam<int> _3DRotateZ;
        private ProcessUnitParam<int> _3DRenderDirection;
        private ProcessUnitParam<int> _3DRenderOrientation;
        private ProcessUnitParam<int> _3DMoveVertical;
        private ProcessUnitParam<int> _3DMoveHorizontal;
        private ProcessUnitParam<int> _3DMoveAxisHorizontal;
        private ProcessUnitParam<int> _3DMoveAxisVertical;
        private ProcessUnitParam<int> _ThreeDMoveCurveVertical;
        private ProcessUnitParam<int> _ThreeDMoveCurveHorizontal;
        private ProcessUnitParam<int> _3DRenderImagingMode;
        private ProcessUnitParam<uint> _3DRenderGrayMode;
        private ProcessUnitParam<int> _3DMix;
        private ProcessUnitParam<int> _FVThreshold;
        private ProcessUnitParam<int> _3DThreshold;
        private ProcessUnitParam<int> _3DTransparency;
        private ProcessUnitParam<int> _FVTransparency;
        private ProcessUnitParam<int> _3DThresholdInv;
        private ProcessUnitParam<int> _3DTransparencyInv;
        private ProcessUnitParam<int> _3DThresholdHQ;
        private ProcessUnitParam<int> _3DTransparencyHQ;
        private ProcessUnitParam<int> _3DThresholdHQInv;
        private ProcessUnitParam<int> _3DTransparencyHQInv;
        private ProcessUnitParam<bool> _3DCine;
        private ProcessUnitParam<int> _3DCineRotAngle;
        private ProcessUnitParam<int> _3DCineRotStep;
        private ProcessUnitParam<int> _3DCineRotAxis;
        private ProcessUnitParam<int> _3DCineLoopMode;
        private ProcessUnitParam<int> _3DCineLoopSpeed;
        private ProcessUnitParam<int> _3DCineLoopStart;
        private ProcessUnitParam<int> _3DCineLoopEnd;
        private ProcessUnitParam<int> _3DCineCmd;
        private ProcessUnitParam<int> _STICCindCmd;
        private ProcessUnitParam<string> _3DScanMode;
        private ProcessUnitParam<string> _4DColorMap;
        private ProcessUnitParam<string> _4DFlowColorMap;
        private ProcessUnitParam<int> _McutFormat;
        private ProcessUnitParam<bool> _bEditRoi;
        private ProcessUnitParam<bool> _bAccepROI;
        private ProcessUnitParam<int> _MousePositionX;
        private ProcessUnitParam<int> _MousePositionY;
        private ProcessUnitParam<int> _SRV_ASlice_Position;
        private ProcessUnitParam<int> _SRV_BSlice_Position;
        private ProcessUnitParam<int> _SRV_CSlice_Position;
        private ProcessUnitParam<int> _SRV_Slice_Thickness;
        private ProcessUnitParam<bool> _TrackballRotateReset;
        private ProcessUnitParam<double> _TrackballRotateSpeed;
        private ProcessUnitParam<int> _FreeView_Direction;
        private ProcessUnitParam<int> _FreeView_Route;
        private ProcessUnitParam<double> _FreeView_Thickness;
        private ProcessUnitParam<bool> _SliderReleaseControl;
        private ProcessUnitParam<bool> _enableDepthMapping;
        private ProcessUnitParam<bool> _UndoStatus;
        private ProcessUnitParam<bool> _UndoAllStatus;
        private ProcessUnitParam<bool> _RedoStatus;

        /// <summary>
        /// This flag is static and shared across instances. It is cleared before each geometry
        /// setup in bInitThreeDDll.
        /// </summary>
        private static bool _bitMapChanged;
        private ProcessUnitParam<string> _tissueColorMap;
        private bool _bUpdate3DFlowMap;

        private bool _bLateDmgrImport;

        /// <summary>
        /// This flag is static, so it applies to every instance at once.
        /// </summary>
        private static bool _ignore4DCallbacks;
        private bool _bIsLive;
        private bool _ForceInit;
        private bool _FourDGeoChanged;

        private Frame[] _frames;
        /// <summary>
        /// Keyed by frame time stamp.
        /// </summary>
        private readonly Dictionary<TimeStamp, FlowFrameCache> _flowInputFrameCache;

        private bool _geometryCallback;
        private double _postGain;
        private double _postGainContrast;
        private bool _bFreeze4DAfterFirstVolume;
        private bool _ignoreViewportChanges;
        private bool _presetTransaction;

        private PresetCache[] _3DUIpresetCaches;
        private PresetCache _3DUIRestoreCaches;
        private object _mutex3DDisp;
        private UI_MODULE _activeModule;
        private Follicle3DInfos _follicleInfo;
        private int _follicleCount;
        private bool _isFollicleLeft;
        private VocalInfoExport _vocalInfo;
        private int _vocalCount;
        private NativeArray _imageAngleTable;    //for radial, image angle for each beam element[_3DRawData.ZGridSize]; for linear, scan offset each beam element
        private NativeArray _shotsAngleTable;    //for radial, scan line angles [_3DRawData.YGridSize]; for linear, beam angle each scan line  
        /// <summary>
        /// Filled when bInitializeAngleTable is called with flowI. Its Start pointer goes into the
        /// flow ScanGeoParam.
        /// </summary>
        private NativeArray _imageAngleTableCF;    //using in CF
        private NativeArray _shotsAngleTableCF;    //using in CF
        /// <summary>
        /// Compared with the requested state in bInitThreeDDll to skip a reinit. It is updated only
        /// after a full setup.
        /// </summary>
        private ThreeDViewerState _AcquisitionState;

        private const string logSpec = "Cat_35";

        /// <summary>
        /// Lock object taken through MonitorWait around engine exit, geometry setup and stream
        /// initialization.
        /// </summary>
        private object _Sync3DDllAccess;
        private List<double> _volumeCountArray;
        private int _volumeCurrIndex;
        private IntRect[] _areaBounds;
        private bool _static3DVolumeAcquired;
        private bool _pre3DTransition;
        /// <summary>
        /// Set by bInitializeVolume. When ROCX is missing, it falls back to _origoZ.
        /// </summary>
        private double _ROCX;
        private double _origoZ;
        /// <summary>
        /// Overwritten by each bInitializeVolume call, so after a flow setup it holds the flow
        /// stream's value.
        /// </summary>
        private int _startSweepPos;
        private bool _visualActivated;

        /// <summary>
        /// Holds π/2.
        /// </summary>
        private const double M_PI_2 = 1.570796326794896619;
        /// <summary>
        /// Switched on by bInitThreeDDll for live, STIC and cine-loop states while live, and passed
        /// to every stream setup.
        /// </summary>
        private bool _useCoarse;
        /// <summary>
        /// When true, it overrides _useCoarse for the tissue stream only.
        /// </summary>
        private bool _useLowPerformance;
        private ProcessUnitParam<bool> _smartFaceEnable;
        private readonly ImageToDisplayCallback _imageToScreenCallback;
        private readonly InfoToDisplayCallback _follicleInfoToScreenCallback;
        private readonly InfoToDisplayCallback _vocalInfoToScreenCallback;
        private NativeArray _STICResortedFrameData;

        /// <summary>
        /// Guards _live3DRenderPaused. bExitThreeDDll clears the pause flag under it.
        /// </summary>
        private readonly object _live3DRenderSetup;
        private bool _live3DRenderPaused;
        private bool _FollicleRaiseEventNeeded;
        private bool _VocalRaiseEventNeeded;
        private bool _infoUpdatedNeeded;
        private bool _free3DGeoChangeFlag;

        private bool _isFlow3D;
        private ProcessUnitParam<StreamType> _flowType;
        private static int _dumpIndex;
        private bool _applyGammaAdj;
        private D3RawViewPort[] _rawViewPortBuffer;
        private int _smoothLevel;
        private readonly List<float> _vocalPoints;
        private int _vocalLayers;
        private int _vocalIndex;
        private const int VocalSamplePointsCount = 64;
        private bool _vocalNeedIgnore;
        private RecordParams[] _vocalIgnorParames;
        private float[] _mainDir;
        private float[] _sub1Dir;
        private float[] _sub2Dir;
        private static bool _win;
        private bool _isRender;
        /// <summary>
        /// Compared with Free3D.Sector when choosing angle table units and geoType.
        /// </summary>
        private string _probeMoveType;
        private readonly IFlowCorrFilterAlgorithm _CTdFlowFilterAlgorithm;
        private bool _debugFlow3D;

        private NativeArray _oldColorTable;
        /// <summary>
        /// Index into ModeRecords, InputProcessCaches and _frames. Any type other than flowI
        /// selects the tissue angle tables.
        /// </summary>
        private const int tissueI = 0;
        private const int flowI = 1;

        /// <summary>
        /// Read once from resources in the static constructor.
        /// </summary>
        private static bool _debugSetParam;
    }
}
