/*
 * Registers a strain-rate visualizer that produces nothing: Enable only marks it initialized,
 * Execute always returns null, and parameter reads and writes are reported as unsupported, while
 * the state and resource hooks do nothing.
 */
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Process;
using ProcessMgr;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    public class StrainRateModeDisp : Visualizer
    {
        public StrainRateModeDisp(ImagePP imagePp)
            : base(ProcessUnitNames.StrainRateModeDisp, imagePp)
        {
        }

        public override bool Enable()
        {
            _initialized = true;

            return true;
        }

        /// <summary>
        /// Returns no frame and raises no events, whatever the timestamp.
        /// </summary>
        public override Frame Execute(TimeStamp dmTimeStamp)
        {
            return null;
        }

        protected override CopyParamResult CopyOtherParams(bool checkParams)
        {
            return CopyParamResult.Succeed;
        }

        protected override RunResult GetStateFromDataMgr()
        {
            return RunResult.SUCCEED;
        }

        protected override void ReadResources()
        {
        }

        protected override void ReleaseDataObjects()
        {
        }

        protected override void SetStateToDataMgr()
        {
        }

        /// <summary>
        /// Every parameter is rejected, unlike the PWV visualizer, which accepts sweep speed and
        /// gain.
        /// </summary>
        protected override ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
        {
            return ParamResult.PARAM_NOT_SUPPORT;
        }

        protected override ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
        {
            param = null;
            return ParamResult.PARAM_NOT_SUPPORT;
        }
    }
}
