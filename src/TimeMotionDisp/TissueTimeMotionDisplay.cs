/*
 * Abstract tissue time-motion display that adds zoom, vertical flip and edge-enhancement settings
 * on top of TimeMotionDisplayImpl. Settings are staged in each ProcessUnitParam's New value by the
 * parameter handlers and data-manager reads, checked in CheckOtherParams, and committed to Current
 * by CopyOtherParams. The transform parameters and IsVerticalInvert read only the committed
 * values. GetStateFromDataMgr and SetStateToDataMgr mirror the same settings to the render cache
 * and render record. Each incoming tissue vector is copied or edge-enhanced into TissueVectors,
 * then scaled by PostGain when that is not 1.
 */
using System;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Extensions;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.ImageMapLib;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv;
using ProcessMgr;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    public abstract class TissueTimeMotionDisplay : TimeMotionDisplayImpl
    {
        /// <summary>
        /// Apply zoom switch
        /// </summary>
        private ProcessUnitParam<bool> _rzOn;

        /// <summary>
        /// Apply zoom depth timemotion start
        /// </summary>
        private ProcessUnitParam<double> _rzDepthStart;

        /// <summary>
        /// Apply zoom depth timemotion end
        /// </summary>
        private ProcessUnitParam<double> _rzDepthEnd;

        /// <summary>
        /// Apply to invert vertical 
        /// </summary>
        protected ProcessUnitParam<bool> UpDown;

        /// <summary>
        /// Edge-enhancement weight used per vector in TransferTissueVectors, where 0 means a plain
        /// copy. As a plain int rather than a ProcessUnitParam, a new value takes effect
        /// immediately with no transaction.
        /// </summary>
        private int _edgeEnhancementWeight;

        private readonly bool _allowFlow;

        protected TissueTimeMotionDisplay(ProcessUnitId name, ImagePP imagePp)
            : base(name, CDE_DataType.Mode, imagePp)
        {
            _allowFlow = true;
            // Starting at 0 lets tissue vectors pass through unenhanced until a weight is read
            // from the data manager or set as a parameter.
            _edgeEnhancementWeight = 0;   
        }

        protected override void CheckOtherParams()
        {
            base.CheckOtherParams();
            // An enabled zoom with an invalid depth range is switched off rather than applied.
            if (_rzOn.New)
            {
                if (!CheckZoomParams())
                {
                    _rzOn.New = false;
                }
            }

            // A pending flip change alters the image orientation, so the bitmap is rebuilt and a
            // parameter change is signalled.
            if (UpDown.Changed())
            {
                BitmapInit();
                ParamsChanged();
            }
        }

        private bool CheckZoomParams()
        {
            // Zoom is valid only when neither depth is the -1 that Disable stores and start is
            // strictly below end. Start 2 with end 6 passes; start 6 with end 2, equal depths, or
            // a start of -1 fail. The -1 test is an exact comparison.
            if (_rzDepthStart.New != -1 && _rzDepthEnd.New != -1 && _rzDepthStart.New < _rzDepthEnd.New)
            {
                return true;
            }
            return false;

        }

        protected override ProcessMgr.CopyParamResult CopyOtherParams(bool checkParams)
        {
            var changed = base.CopyOtherParams(checkParams);
            // UpDown.Changed() is read before the DoTransaction calls below, so a pending flip is
            // counted in the returned result. The zoom params are committed without affecting it.
            if (UpDown.Changed())
                changed |= ProcessMgr.CopyParamResult.Changed;

            _rzOn.DoTransaction();
            _rzDepthStart.DoTransaction();
            _rzDepthEnd.DoTransaction();
            UpDown.DoTransaction();
            return changed;
        }

        protected abstract string GetModeName();

        protected override TimeMotionTransformParam CreateMotionSwSconvParam(FImModesEnum mode, double dmTimeStamp)
        {
            // Null input caches are dropped before their mode records are collected, so the list
            // holds only inputs that are present.
            var flowModeRecords = InputProcessCaches.Where(x => x != null).Select(x => (ModeRecord)x.ModeRecord).ToList();
            // Zoom values passed here are the committed Current ones, so a zoom set after the last
            // CopyOtherParams does not reach the transform yet.
            return new TissueTmTransformParam(
                                            _samplesPerVectorInTissue,
                                            _samplesPerVectorInFlow,
                                            _renderCache,
                                            _renderRecord,
                                            mode,
                                            dmTimeStamp,
                                            Visible[1].Current,
                                            flowModeRecords,
                                            _rzOn.Current,
                                            _rzDepthStart.Current,
                                            _rzDepthEnd.Current
                                            );
        }

        public override void Disable()
        {
            base.Disable();

            // Resets to zoom off with -1 unset depths. A later zoom enable then fails
            // CheckZoomParams until both depths are supplied.
            _rzOn.Init(false);
            _rzDepthEnd.Init(-1);
            _rzDepthStart.Init(-1);
            UpDown.Init(false);
        }

        protected override TimeMotionGraphTransformBase GenerateSwGraphTransformer()
        {
            return new TissueTimeMotionSwSconverter();
        }

        protected override RunResult GetStateFromDataMgr()
        {
            base.GetStateFromDataMgr();

            bool rzOnTemp;
            double rzDepthStartTemp;
            double rzDepthEndTemp;
            bool upDownTemp;
            int edgeEnhanceWeightTemp;
            // Each setting is overwritten only when its lookup succeeds, so a missing parameter
            // keeps the previous New value.
            var getParamSucceeded = _renderCache.TryGetParameter(ParamCategoryEnum.ModeOption, RecordParams.ApplyZoom, out rzOnTemp);
            if (getParamSucceeded)
            {
                _rzOn.New = rzOnTemp;
            }

            // Zoom depths are read only while zoom is on, so depths held in the cache while zoom
            // is off are ignored.
            if (_rzOn.New)
            {
                getParamSucceeded = _renderCache.TryGetParameter(ParamCategoryEnum.ModeOption, RecordParams.ZoomStartDepth, out rzDepthStartTemp);
                if (getParamSucceeded)
                {
                    _rzDepthStart.New = rzDepthStartTemp;
                }

                getParamSucceeded = _renderCache.TryGetParameter(ParamCategoryEnum.ModeOption, RecordParams.ZoomEndDepth, out rzDepthEndTemp);
                if (getParamSucceeded)
                {
                    _rzDepthEnd.New = rzDepthEndTemp;
                }
            }

            getParamSucceeded = _renderCache.TryGetParameter(ParamCategoryEnum.ModeOption, RecordParams.UpDown, out upDownTemp);
            if (getParamSucceeded)
            {
                UpDown.New = upDownTemp;
            }

            // The render record is read after the render cache, so when both hold UpDown, the
            // record's value wins; the edge weight below follows the same order.
            getParamSucceeded = _renderRecord.TryGetParameter(ParamCategoryEnum.ModeOption, RecordParams.UpDown, out upDownTemp);
            if (getParamSucceeded)
            {
                UpDown.New = upDownTemp;
            }

            getParamSucceeded = _renderCache.TryGetParameter(ParamCategoryEnum.ModeOption, RecordParams.EdgeEnhanceWeight, out edgeEnhanceWeightTemp);
            if (getParamSucceeded)
            {
                _edgeEnhancementWeight = edgeEnhanceWeightTemp;
            }
            getParamSucceeded = _renderRecord.TryGetParameter(ParamCategoryEnum.ModeOption, RecordParams.EdgeEnhanceWeight, out edgeEnhanceWeightTemp);
            if (getParamSucceeded)
            {
                _edgeEnhancementWeight = edgeEnhanceWeightTemp;
            }


            // The change is signalled unconditionally, even when no parameter was found.
            ParamsChanged(true);
            return RunResult.Success;
        }

        protected override bool IsVerticalInvert()
        {
            return UpDown.Current;
        }

        protected override void SetStateToDataMgr()
        {
            base.SetStateToDataMgr();
            _renderCache.SetParameter(ParamCategoryEnum.ModeOption, RecordParams.ApplyZoom, _rzOn.New);
            // Zoom depths are written only while zoom is on, matching GetStateFromDataMgr, which
            // reads them back only in that case.
            if (_rzOn.New)
            {
                _renderCache.SetParameter(ParamCategoryEnum.ModeOption, RecordParams.ZoomStartDepth, _rzDepthStart.New);
                _renderCache.SetParameter(ParamCategoryEnum.ModeOption, RecordParams.ZoomEndDepth, _rzDepthEnd.New);
            }

            // UpDown and the weight go to both cache and record because GetStateFromDataMgr reads
            // both, with the record taking precedence.
            _renderCache.SetParameter(ParamCategoryEnum.ModeOption, RecordParams.UpDown, UpDown.New);
            _renderRecord.SetParameter(ParamCategoryEnum.ModeOption, RecordParams.UpDown, UpDown.New);

            _renderRecord.SetParameter(ParamCategoryEnum.ModeOption, RecordParams.EdgeEnhanceWeight, _edgeEnhancementWeight);
            _renderCache.SetParameter(ParamCategoryEnum.ModeOption, RecordParams.EdgeEnhanceWeight, _edgeEnhancementWeight);
        }

        protected override ParamResult SpecificGetDmrParam(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            var result = ParamResult.NotSupportedParam;
            // True when the queried object is the second mode record; the depth cases then read
            // from mode index 1 instead of 0.
            var isModeObj = dmObj == ModeRecords[1];
            switch (paramName)
            {
                case RecordParams.EndOffsetY:
                case RecordParams.SectorAngle:
                case RecordParams.ApexOffsetX:
                case RecordParams.ApexOffsetY:
                    // Sector and apex geometry report NotSupportedMode, which is distinct from the
                    // NotSupportedParam returned for names not listed.
                    result = ParamResult.NotSupportedMode;
                    break;
                case RecordParams.BodyMarker:
                case RecordParams.ImageFileCheckSum:
                    result = PassOnGetDmrParam(dmObj, paramName, out param);
                    break;
                case RecordParams.ModeName:
                    // Only the unit's own record and render cache answer the mode name; any other
                    // object gets NotSupportedParam at once.
                    if (dmObj == _record || dmObj == _renderCache)
                    {
                        param = GetModeName();
                        result = ParamResult.Success;
                    }
                    else
                        return ParamResult.NotSupportedParam;
                    break;
                case RecordParams.EdgeEnhanceWeight:
                    param = _edgeEnhancementWeight;
                    result = ParamResult.Success;
                    break;
                case RecordParams.ApplyZoom:
                    // Pending New values are returned, so a value set but not yet committed is
                    // already visible to readers. Zoom depths are returned even while zoom is off.
                    param = _rzOn.New;
                    result = ParamResult.Success;
                    break;
                case RecordParams.ImageTopDepth:
                    param = GetDataMgrDoubleParam(isModeObj ? 1 : 0, RecordParams.ImageTopDepth, _dataMgrTimeStamp);
                    result = ParamResult.Success;
                    break;
                case RecordParams.ImageBottomDepth:
                    param = GetDataMgrDoubleParam(isModeObj ? 1 : 0, RecordParams.ImageBottomDepth, _dataMgrTimeStamp);
                    result = ParamResult.Success;
                    break;
                case RecordParams.ZoomStartDepth:
                    param = _rzDepthStart.New;
                    result = ParamResult.Success;
                    break;
                case RecordParams.ZoomEndDepth:
                    param = _rzDepthEnd.New;
                    result = ParamResult.Success;
                    break;
                case RecordParams.GainControl:
                    result = PassOnGetDmrParam(dmObj, paramName, out param);
                    break;
                case RecordParams.UpDown:
                    param = UpDown.New;
                    result = ParamResult.Success;
                    break;
            }
            return result;
        }

        protected override ParamResult SpecificSetDmrParam(DataModelBase dmObj, RecordParams paramName, object param)
        {
            var result = ParamResult.NotSupportedParam;
            switch (paramName)
            {
                case RecordParams.ApexOffsetX:
                case RecordParams.ApexOffsetY:
                    result = ParamResult.NotSupportedMode;
                    break;
                case RecordParams.BodyMarker:
                case RecordParams.ImageFileCheckSum:
                case RecordParams.GainControl:
                    result = PassOnSetParameter(dmObj, paramName, param);
                    break;
                case RecordParams.EdgeEnhanceWeight:
                    // Unboxing needs the exact boxed type: an int for the weight, a bool for zoom
                    // and flip, and a double for depths. Any other type throws
                    // InvalidCastException.
                    _edgeEnhancementWeight = (int)param;
                    result = ParamsChanged(true);
                    break;
                case RecordParams.ApplyZoom:
                    _rzOn.New = (bool)param;
                    result = ParamsChanged(true);
                    break;
                case RecordParams.ZoomStartDepth:
                    result = ParamResult.Success;
                    // A depth within NearlyEqual tolerance of the current one returns Success
                    // without signalling a change. Zoom and flip writes signal a change even when
                    // the value is repeated.
                    if (!_rzDepthStart.New.NearlyEqual((double)param))
                    {
                        _rzDepthStart.New = (double)param;
                        result = ParamsChanged(true);
                    }
                    break;
                case RecordParams.ZoomEndDepth:
                    result = ParamResult.Success;
                    if (!_rzDepthEnd.New.NearlyEqual((double)param))
                    {
                        _rzDepthEnd.New = (double)param;
                        result = ParamsChanged(true);
                    }
                    break;
                case RecordParams.UpDown:
                    UpDown.New = (bool)param;
                    result = ParamsChanged(true);
                    break;
            }
            return result;
        }

        protected override void TransferTissueVectors(IntPtr[] tissueData)
        {
            // The vector count comes from the input array, so TissueVectors must hold at least as
            // many buffers, each sized for _samplesPerVectorInTissue samples.
            var vectorCount = tissueData.Length;
            var samplesPerVector = _samplesPerVectorInTissue;

            for (var vectorIndex = 0; vectorIndex < vectorCount; vectorIndex++)
            {
                // A weight of 0 skips the native filter and copies the vector as is.
                if (_edgeEnhancementWeight == 0)
                {
                    NativeMemory.Copy(TissueVectors[vectorIndex], tissueData[vectorIndex], samplesPerVector);
                }
                else
                {
                    // Enhancement takes the incoming buffer as its input and writes the
                    // TissueVectors buffer as its output, so the incoming data is not modified.
                    TissueOperWrap.OneDEdgeEnhanceOperation(
                        tissueData[vectorIndex],
                        TissueVectors[vectorIndex],
                        _edgeEnhancementWeight,
                        samplesPerVector);
                }

                // Gain runs after the copy or enhancement, in place on TissueVectors, so it scales
                // the enhanced samples. A PostGain of exactly 1 skips the native call.
                if (PostGain != 1) 
                {
                    TissueOperWrap.OneDGainOperation(TissueVectors[vectorIndex],samplesPerVector,PostGain);
                }
            }
        }
    }
}
