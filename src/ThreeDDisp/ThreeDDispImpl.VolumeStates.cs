/*
 * Moves 3D viewer state between the native 3D module, the first mode record in ModeRecords and the
 * _3DUIRestoreCaches dictionary, and reacts to run-mode changes of live 4D acquisition. Each Save
 * method asks PIA_Alsaren3D_GetParameter for values of one view module and writes those it gets
 * into the Current category of ModeRecords[0]. Each Restore method reads the same keys back from
 * that record into _3DUIRestoreCaches and does not push them to the module itself. Several modules
 * share the p3dVolume and p3dCamera keys, so a save for one module overwrites what another module
 * saved there. Two helpers turn stored raw bytes into a marshaled structure and transpose 4x4
 * matrices from records of older software versions.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Graph;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Graph.Infrastructure;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.AlsarenGE;
using Alsaren.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    partial class ThreeDDispImpl : Visualizer
    {
        /// <summary>
        /// Applies the base run-mode change, then runs one of two 4D transitions: going Active
        /// during live acquisition freezes the 4D stream, and going from Active or Frozen to Freeze
        /// in "RT3D" scan mode resets and unfreezes it.
        /// </summary>
        public override void SetRunMode(RunModeEnum runMode)
        {
            // The old mode is kept before base.SetRunMode because the branches below compare it
            // with the new mode now held in _runMode.
            RunModeEnum preRunMode = _runMode;
            base.SetRunMode(runMode);
            ParamsChanged(false, true);

            // Active while live: live cine stops and the current volume index points at the newest
            // entry of _volumeCountArray before PIA_Alsaren4D_Freeze is called.
            if (_runMode == RunModeEnum.Active && _AcquisitionState == ThreeDViewerState.ThreeD_State_Live)
            {
                _3DLiveCineActive = false;
                // Last valid index of the list, e.g. 5 entries give index 4; an empty list gives
                // -1.
                _volumeCurrIndex = _volumeCountArray.Count - 1;
                PIA_Alsaren4D_Freeze();
            }
            else if ((preRunMode == RunModeEnum.Active && _runMode == RunModeEnum.Freeze && _3DScanMode.Current == "RT3D")
                || (preRunMode == RunModeEnum.Frozen && _runMode == RunModeEnum.Freeze && _3DScanMode.Current == "RT3D"))
            {
                // Both transitions into Freeze in "RT3D" mode do the same work: cine is
                // reinitialised, 4D callbacks are accepted again, the stream is unfrozen and the
                // per-volume counts and the freeze-after-send flag are cleared.
                _3DCine.Init(false);
                _ignore4DCallbacks = false;
                _3DLiveCineActive = false;
                PIA_Alsaren4D_UnFreeze();
                _volumeCountArray.Clear();
                _freeze4DAfterVolumeSend = false;
            }
        }

        /// <summary>
        /// Copies the module's current light direction into the preset cache at index 3, in the
        /// same "x,y,z" text form that SaveRenderVolStateToDataMgr stores; nothing changes when the
        /// getter returns false.
        /// </summary>
        private void UpdateModuleUI()
        {
            object objectValue = null;

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eRenderParam, UI_CTRL.eRenderLightDir, ref objectValue))
            {
                float[] value = (float[])objectValue;
                // The three floats are joined with commas using float.ToString(), so {0.5, -1, 2}
                // becomes "0.5,-1,2" under a culture that uses '.' as decimal separator; only the
                // first three elements are read.
                string LightDirString = value[0].ToString() + "," + value[1].ToString() + "," + value[2].ToString();
                _3DUIpresetCaches[3][RecordParams.p3dLight] = LightDirString;
            }
        }
        protected override void SetStateToDataMgr()
        {

        }

        /// <summary>
        /// 把字节数组转换成对应结构体
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private object BytesToDataStruct(byte[] bytes, Type type)
        {
            // Builds a structure of the given type from the start of the byte array; a too short
            // array gives null, while extra bytes past Marshal.SizeOf(type) are ignored, e.g. a
            // 48-byte struct read from 60 bytes uses bytes 0 to 47.
            int size = Marshal.SizeOf(type);
            if (size > bytes.Length)
                return null;//长度不够，弹出函数

            // The structure is marshaled through a fixed-size native block of exactly the struct
            // size, so the copy below must not exceed size bytes.
            NativeArray nativeArray = new NativeArray(size); //创建个固定大小的缓存
            IntPtr structPtr = nativeArray.Start;//得到内存中数据的首地址（非托管内存地址）

            // Only size bytes are copied, which the length check above guarantees are present in
            // the array.
            Marshal.Copy(bytes, 0, structPtr, size); // 把C#托管内存的byte[数组中的数据，拷贝到非托管内存地址中，
            object obj = Marshal.PtrToStructure(structPtr, type);//将数据从 非托管内存 封送 到 托管对象,即从内存块中返回一个强类型对象
            // The native block is released only after PtrToStructure has produced the managed
            // object, since that call reads from structPtr.
            nativeArray.Dispose();
            return obj;

        }

        /// <summary>
        /// Reads render-module state (camera, volume, ROI bounds and curves, light direction, light
        /// attenuation, shadow intensity, multi-light) and stores each value the getter returns
        /// into the Current category of ModeRecords[0].
        /// </summary>
        private void SaveRenderVolStateToDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;

            // The same value variable is reused by every getter; a record entry is written only
            // when its getter returns true, so a failed read leaves the previously stored entry
            // unchanged.
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eCamera, UI_CTRL.eCameraStatus, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dCamera, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dVolume, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIX, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIX, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIY, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIY, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIZ, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIZ, value);


            // Light direction and attenuation are stored as comma-joined text of their first three
            // floats rather than as arrays, and are restored to the cache in that text form.
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eRenderParam, UI_CTRL.eRenderLightDir, ref value))
            {
                float[] rawLightDir = (float[])value;
                string LightDirString = rawLightDir[0].ToString() + "," + rawLightDir[1].ToString() + "," + rawLightDir[2].ToString();
                ModeRecords[0].SetParameter(category, RecordParams.p3dLight, LightDirString);
            }
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eRenderParam, UI_CTRL.eRenderLightAtt, ref value))
            {
                float[] rawLightAtt = (float[])value;
                string LightAttString = rawLightAtt[0].ToString() + "," + rawLightAtt[1].ToString() + "," + rawLightAtt[2].ToString();
                ModeRecords[0].SetParameter(category, RecordParams.p3dLightAtt, LightAttString);
            }
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eRenderParam, UI_CTRL.eRenderShadowIntensity, ref value))
            {
                ModeRecords[0].SetParameter(category, RecordParams.p3dShadowIntensity, value);
            }
            // The multi-light value is stored as returned; RestoreRenderVolStateFromDataMgr later
            // casts it to byte[] and marshals it into MultiLights.
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eLight, UI_CTRL.eMultiLightSource, ref value))
            {
                ModeRecords[0].SetParameter(category, RecordParams.p3dMultiLight, value);
            }


            // Each ROI value is written under the record key paired with it here, and
            // RestoreRenderVolStateFromDataMgr reads the same keys back.
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROIX, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIMinX, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROIY, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIMinY, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROIZ, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIMinZ, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROICenterX, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIMaxX, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROICenterY, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIMaxY, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eROICenterZ, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIMaxZ, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIX, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIX, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIY, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIY, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eRender, UI_PROPERTY.eROI, UI_CTRL.eCurveROIZ, ref value))
                ModeRecords[0].SetParameter(category, RecordParams.p3dROIZ, value);

        }

        /// <summary>
        /// Fills _3DUIRestoreCaches with the render-module values saved in ModeRecords[0], picking
        /// the camera and volume source by the record's software version.
        /// </summary>
        private void RestoreRenderVolStateFromDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            var mode = ModeRecords[0];
            object value;

            // The version is read straight from _record, with 0 as the value passed alongside it
            // to GetDirectValue.
            int softVersion = _record.GetDirectValue(RecordParams.SoftwareVersion, 0, true);

            object cam, vol;
            // Below this version the camera and volume are read as 16-float matrices from the
            // Compatibility category and transposed; otherwise they come as stored from the
            // Current category.
            if (softVersion < 17000)
            {
                cam = GetMatrixFromCompatibleParam(mode, ParamCategoryEnum.Compatibility, RecordParams.compat3dCamera);
                vol = GetMatrixFromCompatibleParam(mode, ParamCategoryEnum.Compatibility, RecordParams.compat3dVolume);
            }
            else
            {
                mode.TryGetParameter(category, RecordParams.p3dCamera, out cam);
                mode.TryGetParameter(category, RecordParams.p3dVolume, out vol);
            }
            // A missing camera or volume leaves any earlier cache entry in place instead of
            // clearing it.
            if (cam != null)
            {
                _3DUIRestoreCaches[RecordParams.p3dCamera] = cam;
            }

            if (vol != null)
            {
                _3DUIRestoreCaches[RecordParams.p3dVolume] = vol;
            }


            mode.TryGetParameter(category, RecordParams.p3dLight, out value);
            if (value != null)
            {
                _3DUIRestoreCaches[RecordParams.p3dLight] = value;
            }

            // The multi-light entry is cast directly to byte[]; a stored value of another type
            // throws InvalidCastException.
            mode.TryGetParameter(category, RecordParams.p3dMultiLight, out object obj);
            if (obj != null)
            {
                byte[] temp = (byte[])obj;
                object ret = BytesToDataStruct(temp, typeof(MultiLights));

                // Null means the bytes were shorter than MultiLights, in which case no multi-light
                // entry is cached.
                if (ret != null)
                {
                    MultiLights lightsGroup = new MultiLights();
                    lightsGroup = (MultiLights)ret;
                    _3DUIRestoreCaches[RecordParams.p3dMultiLight] = lightsGroup;
                }

            }

            mode.TryGetParameter(category, RecordParams.p3dLightAtt, out value);
            if (value != null)
            {
                _3DUIRestoreCaches[RecordParams.p3dLightAtt] = value;
            }

            mode.TryGetParameter(category, RecordParams.p3dGradShdInt, out value);
            if (value != null)
            {
                _3DUIRestoreCaches[RecordParams.p3dGradShdInt] = value;
            }

            mode.TryGetParameter(category, RecordParams.p3dShadowIntensity, out value);
            if (value != null)
            {
                _3DUIRestoreCaches[RecordParams.p3dShadowIntensity] = value;
            }

            mode.TryGetParameter(category, RecordParams.p3dBrightness, out value);
            if (value != null)
            {
                _3DUIRestoreCaches[RecordParams.p3dBrightness] = value;
            }

            // From here on, a key is cached whenever TryGetParameter reports it found, so a found
            // entry whose value is null is cached as null.
            if (mode.TryGetParameter(category, RecordParams.p3dROIMinX, out object roiMinX))
                _3DUIRestoreCaches[RecordParams.p3dROIMinX] = roiMinX;

            if (mode.TryGetParameter(category, RecordParams.p3dROIMinY, out object roiMinY))
                _3DUIRestoreCaches[RecordParams.p3dROIMinY] = roiMinY;

            if (mode.TryGetParameter(category, RecordParams.p3dROIMinZ, out object roiMinZ))
                _3DUIRestoreCaches[RecordParams.p3dROIMinZ] = roiMinZ;

            if (mode.TryGetParameter(category, RecordParams.p3dROIMaxX, out object roiMaxX))
                _3DUIRestoreCaches[RecordParams.p3dROIMaxX] = roiMaxX;

            if (mode.TryGetParameter(category, RecordParams.p3dROIMaxY, out object roiMaxY))
                _3DUIRestoreCaches[RecordParams.p3dROIMaxY] = roiMaxY;

            if (mode.TryGetParameter(category, RecordParams.p3dROIMaxZ, out object roiMaxZ))
                _3DUIRestoreCaches[RecordParams.p3dROIMaxZ] = roiMaxZ;

            if (mode.TryGetParameter(category, RecordParams.p3dROIX, out object roiX))
                _3DUIRestoreCaches[RecordParams.p3dROIX] = roiX;

            if (mode.TryGetParameter(category, RecordParams.p3dROIY, out object roiY))
                _3DUIRestoreCaches[RecordParams.p3dROIY] = roiY;

            if (mode.TryGetParameter(category, RecordParams.p3dROIZ, out object roiZ))
                _3DUIRestoreCaches[RecordParams.p3dROIZ] = roiZ;
        }

        /// <summary>
        /// Returns a transposed copy of a stored 16-element matrix, swapping element (row i, column
        /// j) with (row j, column i); a null array or one of any other length is returned as read,
        /// untransposed.
        /// </summary>
        private static float[] GetMatrixFromCompatibleParam(ModeRecord mode, ParamCategoryEnum category, RecordParams name)
        {
            var matrix = mode.GetParameter<float[]>(category, name);
            if (matrix != null && matrix.Length == 16)
            {
                // ToArray makes a copy so the swaps below do not change the array held by the mode
                // record.
                matrix = matrix.ToArray();
                // Only pairs above the diagonal are visited, so each of the six off-diagonal pairs
                // is swapped once, e.g. index 1 (row 0, column 1) with index 4 (row 1, column 0),
                // while indexes 0, 5, 10 and 15 stay put.
                for (int i = 0; i < 3; i++)
                {
                    for (int j = i + 1; j < 4; j++)
                    {
                        float temp = matrix[i * 4 + j];
                        matrix[i * 4 + j] = matrix[j * 4 + i];
                        matrix[j * 4 + i] = temp;
                    }
                }
            }
            return matrix;
        }

        /// <summary>
        /// Saves MCUT volume, camera and slice offset into ModeRecords[0]; camera status here comes
        /// from the eObject property, and volume and camera go under the same keys the other
        /// modules use.
        /// </summary>
        private void SaveMCUTVolStateToDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;
            bool ret = true;

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eMCUT, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dVolume, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eMCUT, UI_PROPERTY.eObject, UI_CTRL.eCameraStatus, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dCamera, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eMCUT, UI_PROPERTY.eTUIParam, UI_CTRL.eTUI_SLICEOFFSET, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dMCUT_OFFSET, value);
        }

        /// <summary>
        /// Copies MCUT volume, camera and slice offset from ModeRecords[0] into the restore cache,
        /// each only when the key is found.
        /// </summary>
        private void RestoreMCUTVolStateFromDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;
            int _sliceOffset = 0;

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dVolume, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dVolume] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dCamera, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dCamera] = value;
            }

            // The slice offset is read through the int-typed out overload, so it is cached as an
            // int.
            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dMCUT_OFFSET, out _sliceOffset))
            {
                _3DUIRestoreCaches[RecordParams.p3dMCUT_OFFSET] = _sliceOffset;
            }
        }

        /// <summary>
        /// Saves NicheView volume, camera and plane centre into ModeRecords[0], overwriting any
        /// volume or camera stored there by another module.
        /// </summary>
        private void SaveNicheViewVolStateToDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;
            bool ret = true;

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eNicheView, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dVolume, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eNicheView, UI_PROPERTY.eCamera, UI_CTRL.eCameraStatus, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dCamera, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eNicheView, UI_PROPERTY.eNicheViewParam, UI_CTRL.eNicheView_PlaneCenter, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dNicheView_Center, value);
        }

        /// <summary>
        /// Copies the NicheView volume, camera and plane centre found in ModeRecords[0] into the
        /// restore cache.
        /// </summary>
        private void RestoreNicheViewVolStateFromDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dVolume, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dVolume] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dCamera, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dCamera] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dNicheView_Center, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dNicheView_Center] = value;
            }
        }

        /// <summary>
        /// Saves OmniView volume, camera and its three line values into ModeRecords[0]; as with
        /// MCUT, camera status is read from the eObject property.
        /// </summary>
        private void SaveOmniViewVolStateToDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;
            bool ret = true;

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eOmniView, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dVolume, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eOmniView, UI_PROPERTY.eObject, UI_CTRL.eCameraStatus, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dCamera, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eOmniView, UI_PROPERTY.eOmniViewParam, UI_CTRL.eOmniView_Line1, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dOmniView_Line1, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eOmniView, UI_PROPERTY.eOmniViewParam, UI_CTRL.eOmniView_Line2, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dOmniView_Line2, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eOmniView, UI_PROPERTY.eOmniViewParam, UI_CTRL.eOmniView_Line3, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dOmniView_Line3, value);
        }

        /// <summary>
        /// Copies the OmniView volume, camera and three line values found in ModeRecords[0] into
        /// the restore cache.
        /// </summary>
        private void RestoreOmniViewVolStateFromDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dVolume, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dVolume] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dCamera, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dCamera] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dOmniView_Line1, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dOmniView_Line1] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dOmniView_Line2, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dOmniView_Line2] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dOmniView_Line3, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dOmniView_Line3] = value;
            }
        }

        /// <summary>
        /// Saves Vocal volume, camera, replay initial transform and point cloud into
        /// ModeRecords[0].
        /// </summary>
        private void SaveVocalViewVolStateToDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;
            bool ret = true;

            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eVocal, UI_PROPERTY.eObject, UI_CTRL.eVolumeStatus, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dVolume, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eVocal, UI_PROPERTY.eCamera, UI_CTRL.eCameraStatus, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dCamera, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalReplayInitialTrans, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dReplayInitialTrans, value);
            if (PIA_Alsaren3D_GetParameter(UI_MODULE.eVocal, UI_PROPERTY.eVocalParam, UI_CTRL.eVocalCloundPoints, ref value))
                ret = ModeRecords[0].SetParameter(category, RecordParams.p3dVocalPoints, value);
        }

        /// <summary>
        /// Copies the Vocal values found in ModeRecords[0] into the restore cache, reading the same
        /// four keys the matching save writes.
        /// </summary>
        private void RestoreVocalViewVolStateFromDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dVolume, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dVolume] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dCamera, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dCamera] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dReplayInitialTrans, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dReplayInitialTrans] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dVocalPoints, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dVocalPoints] = value;
            }

            // These two keys are also copied when present, although SaveVocalViewVolStateToDataMgr
            // does not write them.
            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dInitialLine, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dInitialLine] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dVocalInitLinePoint, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dVocalInitLinePoint] = value;
            }
        }

        /// <summary>
        /// Copies endoscope state from ModeRecords[0] into the restore cache: zoom camera status,
        /// the ROPuck camera, distance, field-of-view, screen distance and position values, and
        /// finally the shared camera and volume; there is no matching save in this class part.
        /// </summary>
        private void RestoreEndoscopeStateFromDataMgr()
        {
            ParamCategoryEnum category = ParamCategoryEnum.Current;
            object value = null;

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dZoomcameraStatus, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dZoomcameraStatus] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dROPuckCameraStatus, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dROPuckCameraStatus] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dROPuck_DistYStart, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dROPuck_DistYStart] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dROPuck_DistYStop, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dROPuck_DistYStop] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dROPuck_FOV, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dROPuck_FOV] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dROPuck_ScreenDistHori, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dROPuck_ScreenDistHori] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dROPuck_ScreenDistVert, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dROPuck_ScreenDistVert] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dROPuck_Position, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dROPuck_Position] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dCamera, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dCamera] = value;
            }

            if (ModeRecords[0].TryGetParameter(category, RecordParams.p3dVolume, out value))
            {
                _3DUIRestoreCaches[RecordParams.p3dVolume] = value;
            }
        }
    }
}
