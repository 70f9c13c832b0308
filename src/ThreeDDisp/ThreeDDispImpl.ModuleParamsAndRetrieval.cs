/*
 * Routes 3D display settings to a native layer and reads values back, as one part of the
 * ThreeDDispImpl partial class. Each Handle method switches on a RecordParams key, maps it to a
 * module, property and control, and passes the value through PIA_Alsaren3D_SetParameter; keys
 * outside its group return false. The Retrieve methods answer reads either with
 * PIA_Alsaren3D_GetParameter or from state this class keeps: the _3DUIpresetCaches slots, the
 * magic-eraser flags refreshed by UpdateMagicCutStatus, and _vocalInfo. The vocal handlers keep a
 * flat x,y float buffer of contours, along with a layer count and a current layer index, and
 * VocalContour edits overwrite that buffer in place. HandleWorkingModule picks the active native
 * module from _3DOverview.New and applies presets before switching to it.
 */
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.GraphTransform;
using Alsaren.ProcessUnits.DisplayLib.ThreeDDisp;
using Alsaren.Infrastructure.Utility.Log;
using System;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.DataTypes;
using Alsaren.ImageMapLib;
using VideoStatusInspectorCSLib;
using Alsaren.CoreIn.Res.Timers;
using Alsaren.Core.Log;
using System.Collections.Concurrent;
using Alsaren.Core.VidInfo;
using Alsaren.Infrastructure.Unity;
using Alsaren.Core;
using Alsaren.DataManager;
using Alsaren.CoreIn;
using Alsaren.Infrastructure.Resources;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl: Visualizer
   {
        /// <summary>
        /// Applies one vocal-module setting. Cases that end in break report true whatever the
        /// native call returned. Cases that return the native call report its result. Any key
        /// outside the vocal group returns false. Several cases reset _vocalIndex to 0, so a later
        /// VocalContour edit writes layer 0 until VocalFrameIndex moves it.
        /// </summary>
        private bool HandleVocalParam(RecordParams paramName, object param, bool updateImage)
        {
            switch (paramName)
            {
                case RecordParams.VocalEditBegin:
                    // Entering edit mode sets _vocalNeedIgnore and restarts the layer index before
                    // the native module is told that editing has started.
                    _vocalNeedIgnore = true;
                    _vocalIndex = 0;
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalStatus, VocalState.Start);
                    break;

                // Ending an edit marks the editor Done and raises _VocalRaiseEventNeeded before
                // the new contour set is loaded.
                case RecordParams.VocalEditEnd:
                    _vocalNeedIgnore = false;
                    _vocalIndex = 0;
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalStatus, VocalState.Done);
                    _VocalRaiseEventNeeded = true;
                    // The contours are flattened one after another into x,y pairs. Two contours of
                    // three points each give twelve floats: x0,y0 to x2,y2 of the first, then the
                    // same for the second. A param that is not an IReadableList<DPoint[]> leaves
                    // the buffer empty, and the empty array is still sent.
                    var contours = param as IReadableList<DPoint[]>;
                    // The buffer is rebuilt from scratch rather than merged, so its length
                    // afterwards sets the layout that VocalContour checks.
                    _vocalPoints.Clear();
                    if (contours != null)
                    {
                        foreach (var contour in contours)
                        {
                            foreach (var pt in contour)
                            {
                                _vocalPoints.Add((float)pt.X);
                                _vocalPoints.Add((float)pt.Y);
                            }
                        }
                    }
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalContours, _vocalPoints.ToArray());
                    break;
                case RecordParams.VocalStopStatus:
                    _vocalNeedIgnore = false;
                    _vocalIndex = 0;
                    // param must be a boxed int here. Only the value 2 sets
                    // _VocalRaiseEventNeeded, and the same value is then passed on unchanged as
                    // the native status.
                    if (((int)param) == 2)
                    {
                        _VocalRaiseEventNeeded = true;
                    }
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalStatus, param);
                    break;
                // Auto edit sends the Done status, then passes the point cloud in param through
                // unchanged; the contour buffer is left as it was.
                case RecordParams.VocalAutoEditComplete:
                    _VocalRaiseEventNeeded = true;
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalStatus, VocalState.Done);
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalCloundPoints, param);
                    break;
                // Clearing puts the editor back in Edit state and, like VocalEditBegin, sets
                // _vocalNeedIgnore. Unlike the break cases, it returns the native call's result.
                case RecordParams.VocalEditorClear:
                    _vocalNeedIgnore = true;
                    _vocalIndex = 0;
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalStatus, VocalState.Edit);
                // Undo only rewinds the layer index; _vocalNeedIgnore keeps its current value.
                case RecordParams.VocalEditorUndo:
                    _vocalIndex = 0;
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalStatus, VocalState.ReDo);

                case RecordParams.VocalState:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalDisplayFormat, param, updateImage);
                // Both reference-image keys go through SetRefImageParam, which also raises
                // RefImageChangedId when the set succeeds.
                case RecordParams.VocalRefImage:
                    return SetRefImageParam(paramName, param, updateImage);
                case RecordParams.VocalContourRefImage:
                    return SetRefImageParam(paramName, param, updateImage);
                case RecordParams.VocalContourMode:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalContourMode, param, updateImage);
                case RecordParams.VocalRenderMode:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalRenderMode, param, updateImage);
                // _vocalLayers is kept because VocalContour uses it to check the buffer size and
                // to bound the layer index.
                case RecordParams.VocalFrameNumber:
                    _vocalLayers = (int)(param);
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalLayers, param, updateImage);
                // _vocalIndex chooses which layer the next VocalContour writes.
                case RecordParams.VocalFrameIndex:
                    _vocalIndex = (int)(param);
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalIndex, param, updateImage);
                // Overwrites one layer of the flat buffer in place and resends the whole buffer.
                // The edit is applied only when the buffer length equals _vocalLayers *
                // VocalSamplePointsCount * 2 and _vocalIndex is below _vocalLayers. Otherwise
                // nothing is sent, and the method still returns true through the break.
                case RecordParams.VocalContour:
                    if ((_vocalLayers * VocalSamplePointsCount * 2) == _vocalPoints.Count)
                    {
                        if (_vocalIndex < _vocalLayers)
                        {
                            var value = param as DPoint[];
                            if (value != null)
                            {
                                // Layer k starts at float index k * VocalSamplePointsCount * 2.
                                // For example, with 4 sample points per layer and _vocalIndex 1,
                                // point i goes to indices 8 + 2i and 9 + 2i. The incoming array
                                // must hold at least VocalSamplePointsCount points; any extra
                                // points are ignored.
                                for (var i = 0; i < VocalSamplePointsCount; ++i)
                                {
                                    _vocalPoints[_vocalIndex * VocalSamplePointsCount * 2 + 2 * i] = (float)value[i].X;
                                    _vocalPoints[_vocalIndex * VocalSamplePointsCount * 2 + 2 * i + 1] = (float)value[i].Y;
                                }
                            }
                            // A null param, or one that is not DPoint[], skips the overwrite, but
                            // the unchanged buffer is still resent.
                            return PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalContours, _vocalPoints.ToArray());
                        }
                    }
                    break;
                // Rebuilds the buffer the same way VocalEditEnd does, but sends no Done status.
                case RecordParams.VocalReplayCalculateUpdate:
                    _vocalNeedIgnore = false;
                    _vocalIndex = 0;
                    _VocalRaiseEventNeeded = true;
                    var contours1 = param as IReadableList<DPoint[]>;
                    _vocalPoints.Clear();
                    if (contours1 != null)
                    {
                        foreach (var contour in contours1)
                        {
                            foreach (var pt in contour)
                            {
                                _vocalPoints.Add((float)pt.X);
                                _vocalPoints.Add((float)pt.Y);
                            }
                        }
                    }
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalContours, _vocalPoints.ToArray());
                    break;
                case RecordParams.VocalReplayCalculateInitTransf:
                    // The cast needs a float[] or null; any other type throws
                    // InvalidCastException.
                    var initaltransform = (float[])param;
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalReplayInitialTrans, initaltransform);
                    break;
                case RecordParams.VocalCalMode:
                    _VocalRaiseEventNeeded = true;
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalCalMode, param);
                    break;
                // Claimed by the vocal group with no native call, so the method reports it as
                // handled.
                case RecordParams.VocalRefSlice:
                    break;
                case RecordParams.VocalDisplayMode:
                    // Like VocalCalMode and the threshold and shell keys, a display-mode change
                    // sets _VocalRaiseEventNeeded along with forwarding the value.
                    _VocalRaiseEventNeeded = true;
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalDisplayMode, param);
                    break;
                case RecordParams.VocalThresholdVolume:
                    _VocalRaiseEventNeeded = true;
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalThresholdVolume, param);
                    break;
                case RecordParams.VocalShellDistance:
                    _VocalRaiseEventNeeded = true;
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalShellDistance, param);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Applies magic-eraser commands and masks. Every recognised key is forwarded, then
        /// UpdateMagicCutStatus re-reads whether undo, redo and reset are available. The result is
        /// true for recognised keys whatever the native call returned.
        /// </summary>
        private bool HandleMagicEraserParam(RecordParams paramName, object param, bool updateImage)
        {
            switch (paramName)
            {
                case RecordParams.MC_Erase:
                    // MC_Erase expects param as object[] {IntPtr handle, int width, int height}.
                    // Width and height are widened to IntPtr so all three travel as one IntPtr[];
                    // for example {h, 640, 480} becomes {h, (IntPtr)640, (IntPtr)480}.
                    var value = (object[])param;
                    var handle = (IntPtr)value[0];
                    var width = (int)value[1];
                    var height = (int)value[2];
                    var ptrs = new[] { handle, (IntPtr)width, (IntPtr)height };
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Erase, ptrs, updateImage);
                    break;
                case RecordParams.MC_UndoErase:
                    // Undo, redo and reset act as triggers, so the value passed is the constant
                    // true and param is ignored.
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Undo, true, updateImage);
                    break;
                case RecordParams.MC_RedoErase:
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Redo, true, updateImage);
                    break;
                case RecordParams.MC_ResetErase:
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Reset, true, updateImage);
                    break;
                // The mask keys pass param through unchanged, and the status refresh below runs
                // after them as well.
                case RecordParams.MC_MaskVol:
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_MaskVol, param, updateImage);
                    break;
                case RecordParams.MC_MaskedVol:
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_MaskedVol, param, updateImage);
                    break;
                case RecordParams.MC_MaskBit:
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_MaskBit, param, updateImage);
                    break;
                case RecordParams.MC_FullBit:
                    PIA_Alsaren3D_SetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_FullBit, param, updateImage);
                    break;
                default:
                    return false;
            }
            // Runs after every recognised key, so the cached flags read by
            // RetrieveMagicEraserParam follow the native state after each command.
            UpdateMagicCutStatus();

            return true;
        }

        /// <summary>
        /// Forwards each endoscope key to the endoscope module and returns the native result. The
        /// reference image is routed through SetRefImageParam so that the change is also announced.
        /// </summary>
        private bool HandleEndoscopeParam(RecordParams paramName, object param, bool updateImage)
        {
            switch (paramName)
            {
                case RecordParams.Endoscope3DMoveType:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DMoveType, param, updateImage);
                case RecordParams.Endoscope3DMovePoint:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DMovePoint, param, updateImage);
                case RecordParams.Endoscope3DMoveVector:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DMoveVector, param, updateImage);
                case RecordParams.Endoscope3DViewAngle:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DViewAngle, param, updateImage);
                case RecordParams.Endoscope3DMoveOn:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DMoveOn, param, updateImage);
                case RecordParams.Endoscope3DDispFormat:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DDispFormat, param, updateImage);
                case RecordParams.Endoscope3DTransparency:
                    // Transparency and the low threshold map to generic controls (eTransparency,
                    // eThresholdLow) rather than endoscope-specific ones, scoped by the endoscope
                    // module and property.
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eTransparency, param, updateImage);
                case RecordParams.Endoscope3DLowThreshold:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eThresholdLow, param, updateImage);
                case RecordParams.Endoscope3DTrakingType:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DTrakingType, param, updateImage);
                case RecordParams.Endoscope3DDefineType:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DDefineType, param, updateImage);
                case RecordParams.Endoscope3DDefineIndex:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DDefineIndex, param, updateImage);
                case RecordParams.Endoscope3DFrameSkipStep:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DFrameSkipStep, param, updateImage);
                case RecordParams.Endoscope3DPreDoneRefImage:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DPreDoneRefImage, param, updateImage);
                case RecordParams.Endoscope3DTrackPoint:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DTrackPoint, param, updateImage);
                case RecordParams.Endoscope3DRefImage:
                    return SetRefImageParam(paramName, param, updateImage);
                case RecordParams.Endoscope3DAddTrans:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DAddTrans, param, updateImage);
                case RecordParams.Endoscope3DDepthMapEnable:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eDepthMapEnable, param, updateImage);
                case RecordParams.Endoscope3DDepthMap:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eDepthMap, param, updateImage);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Copies the current endoscope state from the native layer into the first mode record.
        /// Each value is written only when its read succeeds, so a failed read leaves the record's
        /// earlier value in place. param is shared by every read, and only values from successful
        /// reads are stored.
        /// </summary>
        private void SaveEndoscopeToDataManager()
        {
            // The default category is passed for every write below.
            ParamCategoryEnum paramType = default(ParamCategoryEnum);
            object param = null;
            bool result = true;
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DMovePoint, ref param))
                result = ModeRecords[0].SetParameter(paramType, RecordParams.Endoscope3DMovePoint, param);

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DDefineIndex, ref param))
                result = ModeRecords[0].SetParameter(paramType, RecordParams.Endoscope3DDefineIndex, param);

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DAddTrans, ref param))
                result = ModeRecords[0].SetParameter(paramType, RecordParams.Endoscope3DAddTrans, param);

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DTrackPoint, ref param))
                result = ModeRecords[0].SetParameter(paramType, RecordParams.Endoscope3DTrackPoint, param);

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DPreDoneRefImage, ref param))
                result = ModeRecords[0].SetParameter(paramType, RecordParams.Endoscope3DPreDoneRefImage, param);

            // Camera and volume status are read from the endoscope module itself, not from
            // _activeModule as RetrieveCameraParam and RetrieveObjectParam do.
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eCamera, UI_CTRL.eCameraStatus, ref param))
                ModeRecords[0].SetParameter(paramType, RecordParams.CameraStatus, param);

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, ref param))
                ModeRecords[0].SetParameter(paramType, RecordParams.VolumeStatus, param);
        }

        /// <summary>
        /// Caches whether undo, redo and reset-all are available now, so RetrieveMagicEraserParam
        /// can answer without a native call.
        /// </summary>
        private void UpdateMagicCutStatus()
        {
            object param = null;
            // The read results are not checked, so whatever param holds afterwards is converted,
            // and a null converts to false. Because param is shared, each Init sees the value left
            // by its own read or by an earlier one.
            PIA_Alsaren3D_GetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Undo, ref param);
            _UndoStatus.Init(Convert.ToBoolean(param));

            PIA_Alsaren3D_GetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Redo, ref param);
            _RedoStatus.Init(Convert.ToBoolean(param));

            PIA_Alsaren3D_GetParameter(UI_MODULE.eMagicEraser, UI_PROPERTY.eMagicEraseParam, UI_CTRL.eMC_Reset, ref param);
            _UndoAllStatus.Init(Convert.ToBoolean(param));
        }

        /// <summary>
        /// Sends a reference-image index to the module that owns paramName. If the native call
        /// succeeds, it raises RefImageChangedId with a single (paramName, index) pair. A key not
        /// listed here returns false and raises nothing.
        /// </summary>
        private bool SetRefImageParam(RecordParams paramName, object param, bool updateImage)
        {
            var result = false;
            switch (paramName)
            {
                case RecordParams.RenderRefImage:
                    result = PIA_Alsaren3D_SetParameter(UI_MODULE.eRender, UI_PROPERTY.eRenderParam, UI_CTRL.eRenderRefImage, param, updateImage);
                    break;
                case RecordParams.NicheView_RefSlice:
                    result = PIA_Alsaren3D_SetParameter(UI_MODULE.eNicheView, UI_PROPERTY.eNicheViewParam, UI_CTRL.eNicheView_RefSlice, param, updateImage);
                    break;
                case RecordParams.FollicleView_RefSlice:
                    result = PIA_Alsaren3D_SetParameter(UI_MODULE.eFollicleView, UI_PROPERTY.eFollicleViewParam, UI_CTRL.eFollicleView_RefSlice, param, updateImage);
                    break;
                case RecordParams.VocalRefImage:
                    result = PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalRefImage, param, updateImage);
                    break;
                case RecordParams.VocalContourRefImage:
                    result = PIA_Alsaren3D_SetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalContourRefImage, param, updateImage);
                    break;
                case RecordParams.Endoscope3DRefImage:
                    result = PIA_Alsaren3D_SetParameter(UI_MODULE.eEndoscope, UI_PROPERTY.eEndoscopeParam, UI_CTRL.eEndoscope3DRefImage, param, updateImage);
                    break;
            }
            if (result)
            {
                // param must be a boxed int when the set succeeds, since it is unboxed for the
                // event payload. For example, VocalRefImage with 7 raises [{VocalRefImage, 7}].
                var data = new Pair<RecordParams, int>[] { new Pair<RecordParams, int> { Key = paramName, Value = (int)param } }; 
                _record.Raise(UpdateIdEnum.RefImageChangedId, data);
            }
            return result;
        }

        /// <summary>
        /// Reads camera status from whichever module is active. It returns true for this key even
        /// when the native read fails.
        /// </summary>
        private bool RetrieveCameraParam(RecordParams paramName, ref object param)
        {
            switch (paramName)
            {
                case RecordParams.CameraStatus:
                    PIA_Alsaren3D_GetParameter(_activeModule, UI_PROPERTY.eCamera, UI_CTRL.eCameraStatus, ref param);
                    break;
                default:
                    return false;
            }
            return true;
        }

        private bool RetrieveObjectParam(RecordParams paramName, ref object param)
        {
            switch (paramName)
            {
                // Like the camera status, volume status comes from _activeModule, and the native
                // read's result is not reported back.
                case RecordParams.VolumeStatus:
                    PIA_Alsaren3D_GetParameter(_activeModule, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, ref param);
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Answers from the flags refreshed by UpdateMagicCutStatus instead of querying the native
        /// layer, so values are current as of the last refresh. Unknown keys set param to false as
        /// well as returning false.
        /// </summary>
        private bool RetrieveMagicEraserParam(RecordParams paramName, ref object param)
        {
            switch (paramName)
            {
                case RecordParams.MC_UndoErase:
                    param = _UndoStatus.Current;
                    break;
                case RecordParams.MC_RedoErase:
                    param = _RedoStatus.Current;
                    break;
                case RecordParams.MC_ResetErase:
                    param = _UndoAllStatus.Current;
                    break;
                default:
                    param = false;
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one ROI extent from the render module. On success it returns the value and stores
        /// it in preset cache slot 5, so the cache follows the native value. A failed read leaves
        /// param untouched but still returns true, since only unknown keys return false.
        /// </summary>
        private bool RetrieveRenderROIParam(RecordParams paramName, ref object param)
        {
            // A boxed 0 is the starting value handed to the native read.
            var value = (object)0;
            switch (paramName)
            {
                case RecordParams.RenderROIX:
                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROIX, ref value))
                    {
                        param = value;
                        // Each ROI key has its own entry in slot 5, keyed by the same RecordParams
                        // value that was requested.
                        _3DUIpresetCaches[5][RecordParams.RenderROIX] = value;
                    }
                    break;
                case RecordParams.RenderROIY:
                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROIY, ref value))
                    {
                        param = value;
                        _3DUIpresetCaches[5][RecordParams.RenderROIY] = value;
                    }
                    break;
                case RecordParams.RenderROIZ:
                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROIZ, ref value))
                    {
                        param = value;
                        _3DUIpresetCaches[5][RecordParams.RenderROIZ] = value;
                    }
                    break;
                case RecordParams.RenderCurveROIX:
                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIX, ref value))
                    {
                        param = value;
                        _3DUIpresetCaches[5][RecordParams.RenderCurveROIX] = value;
                    }
                    break;
                case RecordParams.RenderCurveROIY:
                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIY, ref value))
                    {
                        param = value;
                        _3DUIpresetCaches[5][RecordParams.RenderCurveROIY] = value;
                    }
                    break;
                case RecordParams.RenderCurveROIZ:
                    if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIZ, ref value))
                    {
                        param = value;
                        _3DUIpresetCaches[5][RecordParams.RenderCurveROIZ] = value;
                    }
                    break;
                default:
                    return false;
            }

            return true;
        }

        private bool RetrieveEndoscopeParam(RecordParams paramName, ref object param)
        {
            var value = (object)0;
            switch (paramName)
            {
                case RecordParams.Endoscope3DPreDoneRefImage:
                    break;
                default:
                    return false;
            }

            return true;
        }

        private bool RetrieveFollicleParam(RecordParams paramName, ref object param)
        {
            return false;
        }

        /// <summary>
        /// Answers vocal reads from _vocalInfo or from preset cache slot 12, without a native call.
        /// </summary>
        private bool RetrieveVocalParam(RecordParams paramName, ref object param)
        {
            var value = (object)0;
            switch (paramName)
            {
                case RecordParams.VocalAnalysis:
                    // The four results are packed in a fixed order that consumers must rely on:
                    // [0] volume, [1] surface, [2] lower-threshold volume, [3] higher-threshold
                    // volume.
                    var analysis = new double[4];
                    analysis[0] = _vocalInfo.Volume;
                    analysis[1] = _vocalInfo.Surface;
                    analysis[2] = _vocalInfo.LowerThrVolume;
                    analysis[3] = _vocalInfo.HigherThrVolume;
                    param = analysis;
                    break;
                case RecordParams.VocalReplayCalculateInitTransf:
                    param = _vocalInfo.initialTrans;
                    break;
                case RecordParams.VocalHistData:
                    // A null histogram gives an empty int array instead of null, so this key
                    // always returns an array.
                    var hist = _vocalInfo.Hist?.ToArray() ?? new int[0];
                    param = hist;
                    break;
                case RecordParams.VocalShellDistance:
                    // Shell distance and threshold volume are read back from cache slot 12 rather
                    // than from the native layer.
                    param = _3DUIpresetCaches[12][RecordParams.VocalShellDistance];
                    break;
                case RecordParams.VocalThresholdVolume:
                    param = _3DUIpresetCaches[12][RecordParams.VocalThresholdVolume];
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Light parameters come from preset cache slot 2, not from the native layer.
        /// </summary>
        private bool RetrieveRenderMultiLightParam(RecordParams paramName, ref object param)
        {
            switch (paramName)
            {
                case RecordParams.RenderLightParam:
                    param = _3DUIpresetCaches[2][RecordParams.RenderLightParam];
                    break;
                default:
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Switches the native renderer to the module chosen by _3DOverview.New. Both info
        /// callbacks are detached first, so after the switch only the follicle or vocal module has
        /// one attached. Each case sets _activeModule, applies common presets and then module
        /// presets, and only then calls PIA_Alsaren3D_SetRenderModule. For example, New == 8
        /// selects eVocal, runs UpdateVocalModulePresets and attaches _vocalInfoToScreenCallback.
        /// An unlisted code returns false, with _activeModule unchanged and both callbacks already
        /// detached.
        /// </summary>
        private bool HandleWorkingModule()
        {
            PIA_Alsaren3D_SetFollicleInfoCallback(null);
            PIA_Alsaren3D_SetVocalInfoCallback(null);

            switch (_3DOverview.New)
            {
                case 1: //Render
                    _activeModule = UI_MODULE.eRender;
                    UpdateCommonPresets(true);
                    UpdateRenderModulePresets();
                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eRender);
                    break;
                case 3://TUI
                    _activeModule = UI_MODULE.eMCUT;
                    UpdateCommonPresets(true);
                    UpdateTUIModulePresets();
                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eMCUT);
                    break;
                case 6://MC
                    _activeModule = UI_MODULE.eMagicEraser;
                    UpdateCommonPresets(true);
                    UpdateMagicCutModulePresets();
                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eMagicEraser);
                    break;
                case 10://niche
                    _activeModule = UI_MODULE.eNicheView;
                    UpdateCommonPresets(true);
                    UpdateNicheModulePresets();
                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eNicheView);
                    break;
                case 5://light
                    _activeModule = UI_MODULE.eOmniView;
                    UpdateCommonPresets(true);
                    UpdateOmniViewModulePresets();
                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eOmniView);
                    break;
                case 9://follicle
                    _activeModule = UI_MODULE.eFollicleView;
                    UpdateCommonPresets(true);
                    UpdateFollicleModulePresets();
                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eFollicleView);
                    // The follicle callback is attached after the module switch.
                    PIA_Alsaren3D_SetFollicleInfoCallback(_follicleInfoToScreenCallback);
                    break;
                case 8://vocal
                    _activeModule = UI_MODULE.eVocal;
                    UpdateCommonPresets(true);
                    UpdateVocalModulePresets();
                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eVocal);
                    // As in the follicle case, the vocal callback is attached only after the
                    // module switch.
                    PIA_Alsaren3D_SetVocalInfoCallback(_vocalInfoToScreenCallback);
                    break;
                case 11://endoscope view
                    _activeModule = UI_MODULE.eEndoscope;
                    UpdateCommonPresets(true);
                    UpdateEndoscopeModulePresets();
                    PIA_Alsaren3D_SetRenderModule(UI_MODULE.eEndoscope);
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
