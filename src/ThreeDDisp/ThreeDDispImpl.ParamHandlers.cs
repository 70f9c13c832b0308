/*
 * Routes display parameter changes to the 3D renderer. Each handler takes a RecordParams key, a
 * boxed value and an updateImage flag. It picks a module, property and control for that key and
 * forwards the value through PIA_Alsaren3D_SetParameter. Most cases return that call's result, and
 * keys outside a handler's group return false. A few cases convert the value first:
 * comma-separated light vectors become float[3], a silhouette percentage is scaled, and the
 * multi-light struct is marshalled into an unmanaged buffer whose address is sent. State shared
 * across calls includes the ROI fields, cache slot 2 of _3DUIpresetCaches, the three light
 * direction vectors and the _isRender and _isFollicleLeft flags; the light-move case reads that
 * cache and feeds its result back into the same handler.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure;
using Alsaren.DataManager;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Core;
using Alsaren.Core.Infrastructure;
using Alsaren.Core.Models;
using Alsaren.DataTypes;
using Alsaren.DataManager.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl : Visualizer
    {
        #region private helper methods

        /// <summary>
        /// Maps ROI keys onto the eRender module's eROI property. EROI_Changed is tested before the
        /// switch and sent unchanged as eACCEPTROI. For the six box size and center keys, the value
        /// is stored through Init on the matching _3DROI field before it is forwarded, so the
        /// managed copy changes even if the forward returns false. The curve ROI and resize keys
        /// are forwarded without being stored. There is no try block, so a bad cast throws to the
        /// caller.
        /// </summary>
        private bool HandleROIParam(RecordParams paramName, object param, bool updateImage)
        {

            if (paramName == RecordParams.EROI_Changed)
            {
                return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                    UI_PROPERTY.eROI, UI_CTRL.eACCEPTROI, param, updateImage);
            }
            switch (paramName)
            {
                case RecordParams.eROISizeX:
                    // (float)param is an unbox, not a conversion, so it needs exactly a boxed
                    // float: a boxed double 5.0 or int 5 throws InvalidCastException here instead
                    // of becoming 5f.
                    _3DROISizeX.Init((float)param);
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eROIX, param, updateImage);
                case RecordParams.eROISizeY:
                    _3DROISizeY.Init((float)param);
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eROIY, param, updateImage);
                case RecordParams.eROISizeZ:
                    _3DROISizeZ.Init((float)param);
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eROIZ, param, updateImage);
                case RecordParams.eROICenterX:
                    _3DROICenterX.Init((float)param);
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eROICenterX, param, updateImage);
                case RecordParams.eROICenterY:
                    _3DROICenterY.Init((float)param);
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eROICenterY, param, updateImage);
                case RecordParams.eROICenterZ:
                    _3DROICenterZ.Init((float)param);
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eROICenterZ, param, updateImage);
                // Curve ROI sizes have no managed field in this handler; only the renderer
                // receives them.
                case RecordParams.eCurveROISizeX:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eCurveROIX, param, updateImage);
                case RecordParams.eCurveROISizeY:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eCurveROIY, param, updateImage);
                case RecordParams.eCurveROISizeZ:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eCurveROIZ, param, updateImage);
                case RecordParams.eCurveROI:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eCurveROI, param, updateImage);
                case RecordParams.eResizeROI:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eROI, UI_CTRL.eROIResize, param, updateImage);
                default:
                    break;
            }
            // False means the key is outside the ROI group, but a forward that reports failure
            // also returns false, so the result alone does not tell the two apart.
            return false;
        }

        /// <summary>
        /// Handles general render settings for the eRender module under the eRenderParam property.
        /// Most keys pass the value through unchanged. The light direction and attenuation keys
        /// parse a comma-separated string into float[3], and the silhouette key scales an int
        /// percentage into a filter width. Everything runs inside a try, so any cast or parse
        /// failure is logged with the key, value and flag, and becomes false.
        /// </summary>
        private bool HandleRenderParam(RecordParams paramName, object param, bool updateImage)
        {

            try
            {
                switch (paramName)
                {
                    // eViewType goes to the eRenderMode control, while eModelType below goes to
                    // eRenderType, so match keys to controls by the case, not by the names.
                    case RecordParams.eViewType:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eRenderMode,
                            param,
                            updateImage
                            );
                    case RecordParams.RenderMixEnable:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eRenderModeMix,
                            param,
                            updateImage);
                    case RecordParams.RenderMixFactor:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eMixAlpha,
                            param,
                            updateImage);
                    case RecordParams.eModelType:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eRenderType,
                            param,
                            updateImage
                            );

                    // Align-vector operations go to SetRefImageParam with the original key, the
                    // same route HandleNicheParam and HandleFollicleParam use for their own align
                    // keys.
                    case RecordParams.eAlginVectorOp:
                        return SetRefImageParam(paramName, param, updateImage);

                    // SkeletonEnable is sent through the same eRenderDisplayFormat control as
                    // RenderDisplayFormat below.
                    case RecordParams.SkeletonEnable:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eRenderDisplayFormat,
                            param,
                            updateImage
                            );

                    case RecordParams.RenderDisplayFormat:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eRenderDisplayFormat,
                            param,
                            updateImage);
                    // The normal and inverted threshold and transparency values each have their
                    // own control, so each of the four is set on its own.
                    case RecordParams.RenderGrayLow:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eThresholdLow,
                            param,
                            updateImage
                            );
                    case RecordParams.RenderTransparency:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eTransparency,
                            param,
                            updateImage);
                    case RecordParams.eThresholdLowInv:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eThresholdLowInv,
                            param,
                            updateImage
                            );
                    case RecordParams.eTransparencyInv:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eTransparencyInv,
                            param,
                            updateImage);
                    case RecordParams.DepthMapEnable:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eDepthMapEnable,
                            param,
                            updateImage
                            );
                    case RecordParams.eDepthMap:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eDepthMap,
                            param,
                            updateImage);
                    case RecordParams.RenderLightDir:
                        // param is turned into text with ToString and split on commas with empty
                        // entries dropped. So "0.5,,-1,2" still yields three parts (0.5, -1, 2),
                        // while "0.5,-1" yields two and nothing is sent.
                        string[] lightPosStr = param.ToString().Split(new char[] { ',' },
                            StringSplitOptions.RemoveEmptyEntries);
                        if (lightPosStr.Length == 3)
                        {
                            // Each part goes through float.Parse, so a part such as "x" throws
                            // FormatException, which the catch turns into false. The renderer
                            // receives the float[3], not the original string.
                            float[] lightPos = new float[3] { float.Parse(lightPosStr[0]), float.Parse(lightPosStr[1]), float.Parse(lightPosStr[2]) };
                            return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eRenderParam,
                            UI_CTRL.eRenderLightDir,
                            lightPos,
                            updateImage);
                        }
                        break;
                    case RecordParams.RenderLightAtt:
                        // Attenuation uses the same three-part comma format and parsing as the
                        // light direction above.
                        string[] lightAttStr = param.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (lightAttStr.Length == 3)
                        {
                            float[] lightAtt = new float[3] { float.Parse(lightAttStr[0]), float.Parse(lightAttStr[1]), float.Parse(lightAttStr[2]) };
                            return PIA_Alsaren3D_SetParameter(
                                            UI_MODULE.eRender,
                                            UI_PROPERTY.eRenderParam,
                                            UI_CTRL.eRenderLightAtt,
                                            lightAtt,
                                            updateImage
                                            );
                        }
                        break;
                    // Shadow and light intensity are passed through as they are, without the
                    // string parsing used for direction and attenuation.
                    case RecordParams.RenderShadowIntensity:
                        return PIA_Alsaren3D_SetParameter(
                           UI_MODULE.eRender,
                           UI_PROPERTY.eRenderParam,
                           UI_CTRL.eRenderShadowIntensity,
                           param,
                           updateImage
                           );

                    case RecordParams.RenderLightIntensity:
                        return PIA_Alsaren3D_SetParameter(
                           UI_MODULE.eRender,
                           UI_PROPERTY.eRenderParam,
                           UI_CTRL.eRenderLightIntensity,
                           param,
                           updateImage
                           );

                    case RecordParams.RenderSilhoutPercent:
                        // The value must be a boxed int and is scaled by 0.05, so 20 becomes a
                        // filter width of 1.0 and 100 becomes 5.0; that float is sent instead of
                        // the raw percentage. A boxed float or double throws InvalidCastException
                        // and ends up as false through the catch.
                        float filterWidth = (int)param * 0.05f;
                        return PIA_Alsaren3D_SetParameter(
                           UI_MODULE.eRender,
                           UI_PROPERTY.eRenderParam,
                           UI_CTRL.eRenderSilhoutPercent,
                           filterWidth,
                           updateImage
                           );
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                // The key, value and flag are logged with the exception so that a failing setting
                // can be traced; the caller only sees false.
                Logger.WriteLineError("HandleRenderParam({0},{1},{2} failed.)ex:{3}", 
                    paramName, param, updateImage,ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles the multi-light setup on the eRender module's eLight property. In every case it
        /// handles, the forward's result is ignored and the method returns true once the switch
        /// completes, so false comes only from an unknown key or a caught exception.
        /// RenderMultiLightMove needs an earlier RenderMultiLight call to have filled the preset
        /// cache, and it sends its result back through RenderMultiLight.
        /// </summary>
        private bool HandleLightParam(RecordParams paramName, object param, bool updateImage)
        {

            try
            {
                switch (paramName)
                {
                    case RecordParams.RenderMultiLight:
                        // Marshal.SizeOf on the boxed MultiLights gives its unmanaged size, which
                        // sizes the NativeArray buffer that the struct is copied into.
                        int nSize = Marshal.SizeOf(param);
                        NativeArray lightBytes = new NativeArray(nSize);
                        IntPtr pBufferLight = lightBytes.Start;

                        // fDeleteOld is false because the buffer is new and holds no earlier
                        // structure whose contents would need releasing first.
                        Marshal.StructureToPtr((MultiLights)param, pBufferLight, false);

                        // The managed value is kept in cache slot 2 under RenderMultiLight;
                        // RenderMultiLightMove reads and rotates this copy.
                        _3DUIpresetCaches[2][paramName] = param;

                        // The buffer address is sent as a 64-bit integer, and the buffer is
                        // disposed right after this call returns, so the address is only valid
                        // while the call runs.
                        PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eLight, UI_CTRL.eMultiLightSource, pBufferLight.ToInt64(), updateImage);

                        // The IntPtr.Zero check guards the Dispose, and clearing pBufferLight
                        // afterwards stops the local from holding the released address.
                        if (pBufferLight != IntPtr.Zero)
                        {
                            lightBytes.Dispose();
                            pBufferLight = IntPtr.Zero;
                        }
                        break;
                    case RecordParams.RenderMultiLightMove:
                        // PIA_Alsaren3D_GetLightMoveMatrix fills a 4x4 matrix, stored as 16
                        // floats, from the yaw and pitch below.
                        int matrixLength = 16;
                        float[] rotateMatrix = new float[matrixLength];
                        // param must be a double[] with yaw at index 0 and pitch at index 1, and
                        // both are narrowed to float. A shorter array or another type throws and
                        // is caught below.
                        double[] mouseTrans = (double[])param;
                        float rotateYaw = (float)mouseTrans[0];
                        float rotatePitch = (float)mouseTrans[1];
                        PIA_Alsaren3D_GetLightMoveMatrix(rotateMatrix, out matrixLength, rotateYaw, rotatePitch);

                        // With no cached RenderMultiLight value there is nothing to rotate, so the
                        // move is skipped and the method still returns true.
                        if (_3DUIpresetCaches[2].ContainsKey(RecordParams.RenderMultiLight))
                        {
                            MultiLights tmpLights = (MultiLights)_3DUIpresetCaches[2][RecordParams.RenderMultiLight];

                            if (tmpLights.MainLight.moveEnable)
                            {
                                // Only the upper-left 3x3 block is used, read row by row from
                                // indices 0-2, 4-6 and 8-10. For example, dir (1, 0, 0) becomes
                                // (m[0], m[4], m[8]), and an identity matrix leaves the direction
                                // unchanged. The result goes into _mainDir first, because writing
                                // dir[0] in place would change an input still needed for dir[1]
                                // and dir[2].
                                _mainDir[0] = tmpLights.MainLight.dir[0] * rotateMatrix[0] +
                                    tmpLights.MainLight.dir[1] * rotateMatrix[1] + tmpLights.MainLight.dir[2] * rotateMatrix[2];
                                _mainDir[1] = tmpLights.MainLight.dir[0] * rotateMatrix[4] +
                                    tmpLights.MainLight.dir[1] * rotateMatrix[5] + tmpLights.MainLight.dir[2] * rotateMatrix[6];
                                _mainDir[2] = tmpLights.MainLight.dir[0] * rotateMatrix[8] +
                                    tmpLights.MainLight.dir[1] * rotateMatrix[9] + tmpLights.MainLight.dir[2] * rotateMatrix[10];

                                tmpLights.MainLight.dir[0] = _mainDir[0];
                                tmpLights.MainLight.dir[1] = _mainDir[1];
                                tmpLights.MainLight.dir[2] = _mainDir[2];
                            }
                            // Each sub-light is rotated by the same matrix only when its own
                            // moveEnable is set, so lights without that flag keep their direction
                            // while the others turn together.
                            if (tmpLights.SubLight1.moveEnable)
                            {
                                _sub1Dir[0] = tmpLights.SubLight1.dir[0] * rotateMatrix[0] +
                                    tmpLights.SubLight1.dir[1] * rotateMatrix[1] + tmpLights.SubLight1.dir[2] * rotateMatrix[2];
                                _sub1Dir[1] = tmpLights.SubLight1.dir[0] * rotateMatrix[4] +
                                    tmpLights.SubLight1.dir[1] * rotateMatrix[5] + tmpLights.SubLight1.dir[2] * rotateMatrix[6];
                                _sub1Dir[2] = tmpLights.SubLight1.dir[0] * rotateMatrix[8] +
                                    tmpLights.SubLight1.dir[1] * rotateMatrix[9] + tmpLights.SubLight1.dir[2] * rotateMatrix[10];

                                tmpLights.SubLight1.dir[0] = _sub1Dir[0];
                                tmpLights.SubLight1.dir[1] = _sub1Dir[1];
                                tmpLights.SubLight1.dir[2] = _sub1Dir[2];
                            }
                            if (tmpLights.SubLight2.moveEnable)
                            {
                                _sub2Dir[0] = tmpLights.SubLight2.dir[0] * rotateMatrix[0] +
                                    tmpLights.SubLight2.dir[1] * rotateMatrix[1] + tmpLights.SubLight2.dir[2] * rotateMatrix[2];
                                _sub2Dir[1] = tmpLights.SubLight2.dir[0] * rotateMatrix[4] +
                                    tmpLights.SubLight2.dir[1] * rotateMatrix[5] + tmpLights.SubLight2.dir[2] * rotateMatrix[6];
                                _sub2Dir[2] = tmpLights.SubLight2.dir[0] * rotateMatrix[8] +
                                    tmpLights.SubLight2.dir[1] * rotateMatrix[9] + tmpLights.SubLight2.dir[2] * rotateMatrix[10];

                                tmpLights.SubLight2.dir[0] = _sub2Dir[0];
                                tmpLights.SubLight2.dir[1] = _sub2Dir[1];
                                tmpLights.SubLight2.dir[2] = _sub2Dir[2];
                            }

                            // The rotated setup is resent through the RenderMultiLight case, which
                            // marshals it again, replaces the cache entry and forwards it with
                            // updateImage false. The cache now holds the rotated directions, so
                            // the next move event starts from them and successive yaw and pitch
                            // values accumulate.
                            HandleLightParam(RecordParams.RenderMultiLight, tmpLights, false);
                        }
                        break;

                    case RecordParams.RenderMultiLightReset:
                        // Reset only replaces the three scratch vectors with zeros; the cached
                        // lights and the renderer are left as they are.
                        _mainDir = new float[3];
                        _sub1Dir = new float[3];
                        _sub2Dir = new float[3];
                        break;
                    case RecordParams.RenderMultiLightOpenThumbnail:
                        // _isRender is set to true before it is sent, so opening the thumbnail
                        // tells the renderer to render it regardless of the value passed in.
                        _isRender = true;
                        PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eLight, UI_CTRL.eMultiIsRenderThumbnail, _isRender, updateImage);
                        break;
                    // Closing the thumbnail does nothing here but still counts as handled, so the
                    // method returns true.
                    case RecordParams.RenderMultiLightCloseThumbnail:
                        break;

                    case RecordParams.RenderMultiLightThumbnailEnable:
                        PIA_Alsaren3D_SetParameter(UI_MODULE.eRender,
                        UI_PROPERTY.eLight, UI_CTRL.eMultiThumbnailParam, param, updateImage);
                        break;
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("HandleELightParam({0},{1},{2} failed.)ex:{3}",
                    paramName, param, updateImage, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles flow rendering on the eFlowRenderParam property. RenderType and
        /// RenderFlowInfoMix go to whatever module _activeModule holds at call time, while the
        /// other keys always target eRender. Every path returns from inside the switch or the
        /// catch.
        /// </summary>
        private bool HandleFlowRenderParam(RecordParams paramName, object param, bool updateImage)
        {

            try
            {
                switch (paramName)
                {
                    case RecordParams.RenderType: 
                        return PIA_Alsaren3D_SetParameter(
                                        _activeModule,
                                        UI_PROPERTY.eFlowRenderParam,
                                        UI_CTRL.eFlowRenderType,
                                        param,
                                        updateImage
                                        );

                    case RecordParams.RenderFlowInfoMix:
                        return PIA_Alsaren3D_SetParameter(
                                        _activeModule,
                                        UI_PROPERTY.eFlowRenderParam,
                                        UI_CTRL.eFlowBlendFactor,
                                        param,
                                        updateImage
                                        );

                    case RecordParams.RenderFlowInfo:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eFlowRenderParam,
                            UI_CTRL.eFlowRenderMode,
                            param,
                            updateImage);
                    case RecordParams.RenderFlowGrayLow:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eFlowRenderParam,
                            UI_CTRL.eThresholdLowFlow,
                            param,
                            updateImage
                            );
                    case RecordParams.RenderFlowTransparency:
                        return PIA_Alsaren3D_SetParameter(
                            UI_MODULE.eRender,
                            UI_PROPERTY.eFlowRenderParam,
                            UI_CTRL.eTransparencyFlow,
                            param,
                            updateImage);
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("HandleRenderParam({0},{1},{2} failed.)ex:{3}",
                    paramName, param, updateImage, ex);
                return false;
            }
        }


        /// <summary>
        /// Forwards slice-cut settings to the eMCUT module's eTUIParam property, with no try block,
        /// so exceptions from the forward reach the caller. eMcutCurrentSlice and eMcutSlicePlus
        /// both use eTUI_PREVNEXTSLICE, so only the value passed tells the two keys apart.
        /// </summary>
        private bool HandleTUIParam(RecordParams paramName, object param, bool updateImage)
        {
            switch (paramName)
            {
                case RecordParams.eMcutDisplayFormat:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eMCUT,
                         UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_DISPLAYFORMAT, param, updateImage);

                case RecordParams.eMcutCutSlice:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eMCUT,
                         UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_CUTSLICE, param, updateImage);

                case RecordParams.eMcutProtectDistance:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eMCUT,
                         UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_SLICEDIST, param, updateImage);

                case RecordParams.MCUTCount:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eMCUT,
                         UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_MAXSLICE, param, updateImage);

                case RecordParams.eMcutCurrentSlice:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eMCUT,
                         UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_PREVNEXTSLICE, param, updateImage);

                case RecordParams.eMcutSlicePlus:
                    return PIA_Alsaren3D_SetParameter(UI_MODULE.eMCUT,
                         UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_PREVNEXTSLICE, param, updateImage);

                default:
                    return false;
            }
        }

        #region Private Methods

        /// <summary>
        /// Maps niche-view keys onto the eNicheView module's eNicheViewParam property; the
        /// align-vector key goes to SetRefImageParam instead. VV_NICHE_DISPLAY_MODE is sent on
        /// eNicheView_ModelType and VV_NICHE_DISPLAY_LINE_PARAM on eNicheView_PlaneCenter, so key
        /// names and control names do not match one to one. Unknown keys leave the switch and
        /// return false.
        /// </summary>
        private bool HandleNicheParam(RecordParams paramName, object param, bool updateImage)
        {

            switch (paramName)
            {
                case RecordParams.eModelDispFormatTwoD:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eNicheView,
                        UI_PROPERTY.eNicheViewParam,
                        UI_CTRL.eNicheView_DispFormat,
                        param,
                        updateImage
                        );

                case RecordParams.VV_NICHE_ALIGN_VECTOR_OP:

                    return SetRefImageParam(paramName, param, updateImage);

                case RecordParams.VV_NICHE_DISPLAY_MODE:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eNicheView,
                        UI_PROPERTY.eNicheViewParam,
                        UI_CTRL.eNicheView_ModelType,
                        param,
                        updateImage
                        );

                case RecordParams.VV_NICHE_DISPLAY_LINE_PARAM:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eNicheView,
                        UI_PROPERTY.eNicheViewParam,
                        UI_CTRL.eNicheView_PlaneCenter,
                        param,
                        updateImage
                        );
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Forwards omni-view keys to the eOmniView module's eOmniViewParam property with the value
        /// unchanged, one control per key. It returns the forward's result, or false for an unknown
        /// key, and has no try block.
        /// </summary>
        private bool HandleOmniViewParam(RecordParams paramName, object param, bool updateImage)
        {

            switch (paramName)
            {
                case RecordParams.eModelDispFormat:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_DispFormat,
                        param,
                        updateImage
                        );

                case RecordParams.eLineSelectedChannel:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_ActiveLineIndex,
                        param,
                        updateImage
                        );



                case RecordParams.eReightRifreshesIt:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_RefreshDir,
                        param,
                        updateImage
                        );

                case RecordParams.eScanLineType:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_Linetype,
                        param,
                        updateImage
                        );
                case RecordParams.eDisplayThickness:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_VCIThickness,
                        param,
                        updateImage
                        );

                case RecordParams.OmniVIewRefSliceIndex:
                    return PIA_Alsaren3D_SetParameter(
                    UI_MODULE.eOmniView,
                    UI_PROPERTY.eOmniViewParam,
                    UI_CTRL.eOmniView_Refslice,
                    param,
                    updateImage
                    );
                case RecordParams.eScanLineEnable:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_EnableVCI,
                        param,
                        updateImage
                        );
                // The three scan lines each have their own control, Line1 to Line3, so one key
                // changes one line.
                case RecordParams.eScanLine1:
                    return PIA_Alsaren3D_SetParameter(
                       UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_Line1,
                        param,
                        updateImage
                        );
                case RecordParams.eScanLine2:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_Line2,
                        param,
                        updateImage
                        );

                case RecordParams.eScanLine3:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_Line3,
                        param,
                        updateImage
                        );

                // The gray-level keys reuse the eThresholdLow, eTransparency and eThresholdLowInv
                // control ids from HandleRenderParam, but send them with the eOmniView module and
                // eOmniViewParam property; eOmniViewGrayHigh is sent on eTransparency.
                case RecordParams.eOmniViewGrayLow:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eThresholdLow,
                        param,
                        updateImage
                        );

                case RecordParams.eOmniViewGrayHigh:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eTransparency,
                        param,
                        updateImage
                        );
                case RecordParams.eOmniViewGrayLowInv:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eThresholdLowInv,
                        param,
                        updateImage
                        );

                case RecordParams.VV_MIXER_FACTOR:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_MixFactor,
                        param,
                        updateImage
                        );
                // Clearing and resetting the cross lines use separate controls, and the value is
                // passed on as it is.
                case RecordParams.VV_CLINE_CROSS_VOLUME_CLEAR_CORSSLINE:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_lineClear,
                        param,
                        updateImage
                        );
                case RecordParams.VV_CLINE_CROSS_VOLUME_RESET_CORSSLINE:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eOmniView,
                        UI_PROPERTY.eOmniViewParam,
                        UI_CTRL.eOmniView_lineReset,
                        param,
                        updateImage
                        );
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps follicle-view keys onto the eFollicleView module's eFollicleViewParam property,
        /// giving each edit action (reset, redo, undo, pick, add, delete, merge, split) its own
        /// control. The align key goes to SetRefImageParam, and the result-selection key only
        /// updates a field. There is no try block, so cast or forward failures reach the caller.
        /// </summary>
        private bool HandleFollicleParam(RecordParams paramName, object param, bool updateImage)
        {

            switch (paramName)
            {
                case RecordParams.VV_FV_ALIGN_VECTOR_OP:
                    return SetRefImageParam(paramName, param, updateImage);

                case RecordParams.VV_FV_DISPLAY_MODE:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_DispFormat,
                        param,
                        updateImage
                        );

                case RecordParams.VV_FV_EDIT_RESET:
                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_EditReset,
                        param,
                        updateImage
                        );

                case RecordParams.VV_FV_EDIT_REDO:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_EditRedo,
                        param,
                        updateImage
                        );

                case RecordParams.VV_FV_EDIT_UNDO:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_EditUndo,
                        param,
                        updateImage
                        );

                case RecordParams.VV_FV_LEVEL:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_Level,
                        param,
                        updateImage
                        );

                case RecordParams.VV_MEASURE_CPT_EDIT_PICK:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_EditPick,
                        param,
                        updateImage
                        );
                case RecordParams.VV_MEASURE_CPT_EDIT_ADD:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_EditAdd,
                        param,
                        updateImage
                        );

                case RecordParams.VV_MEASURE_CPT_EDIT_DEL:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_EditDel,
                        param,
                        updateImage
                        );

                case RecordParams.VV_MEASURE_CPT_EDIT_MERGE:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_EditMerge,
                        param,
                        updateImage
                        );

                case RecordParams.VV_MEASURE_CPT_EDIT_SPLIT:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleView_EditSplit,
                        param,
                        updateImage
                        );

                case RecordParams.VV_MEASURE_POINTER:

                    return PIA_Alsaren3D_SetParameter(
                        UI_MODULE.eFollicleView,
                        UI_PROPERTY.eFollicleViewParam,
                        UI_CTRL.eFollicleVIew_FollicleArray,
                        param,
                        updateImage
                        );

                case RecordParams.VV_MEASURE_CPT_RESULT_SELECT_CHANGED:
                    // Only the _isFollicleLeft flag changes and nothing is sent, yet the method
                    // reports true. param must be a boxed bool, or the unbox throws to the caller.
                    _isFollicleLeft = (bool)param;
                    return true;

                default:
                    return false;
            }
        }

        #endregion

        #endregion

    }
}
