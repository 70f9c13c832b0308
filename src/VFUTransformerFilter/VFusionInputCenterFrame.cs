/*
 * Provides the reference frame of the fusion. It is built through the protected base constructor
 * with zero OTVF tilt and offset and no base frame, so it keeps a CenterPositionMap, gets no
 * interpolator and copies its beams through unchanged. Initialize lets the base class read the
 * scan geometry and then fills the map itself. Other frames reach that map through
 * GetBaseLocations to build their interpolation tables, so it holds this frame's latest geometry
 * only after this Initialize has run.
 */
namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Modes;
    using Alsaren.Infrastructure;
    public class VFusionInputCenterFrame : VFusionInputFrame, IBaseFrame
    {
        public VFusionInputCenterFrame(int id)
            : base(id, 0, 0)
        {
        }

        /// <summary>
        /// The base class runs its own GenerateSampleLocations only for frames that have a base
        /// frame, so this is the only place this frame's map is filled.
        /// </summary>
        private void GenerateBaseLocations()
        {
            this.PositionMap.Initialize(
                this.NoOfSamples,
                this.NoOfBeams,
                this.VectorAngles,
                this.DepthStart,
                this.DepthEnd,
                this.ScanWidth,
                this.OrigoZ,
                this.Tilt);
        }

        public ICenterPositionMap GetBaseLocations()
        {
            // The cast holds because the constructor chain leaves in place the CenterPositionMap
            // created by the protected base constructor.
            return (ICenterPositionMap)this.PositionMap;
        }

        public override ProcessMgr.RunResult Initialize(
            ModeRecord modeRecord,
            double sAngle,
            int dataId,
            IVector3D gridSize,
            TimeStamp timeStamp,
            bool isConvexNeedlFrame)
        {
            ProcessMgr.RunResult ret =
                base.Initialize(modeRecord, sAngle, dataId, gridSize, timeStamp,isConvexNeedlFrame);
            // The base class never sets _initialized for a frame without a base frame, so it is
            // set here; a failed result or an unchanged geometry leaves the previous value.
            if (ret ==ProcessMgr.RunResult.Success && this._paramsChanged)
            {
                this.GenerateBaseLocations();
                this._initialized = true;
            }

            // Every beam gets a ratio of 1, where other frames write the interpolator's valid
            // sample fractions; it is written whatever ret is.
            double[] valueRatio= new double [NoOfBeams];
            for (int i = 0; i < NoOfBeams; i++)
            {
                valueRatio[i] = 1;
            }

            modeRecord.SetParameter(dataId, RecordParams.SpcTr_valueRatio, valueRatio, timeStamp);
            Alsaren.Infrastructure.Logger.ForceWriteLineIf(this._debugMe, "VFu: set ({0}) at {1}.", valueRatio.Length, timeStamp);

            return ret;
        }

        public void ReleaseBaseLocations()
        {
        }
    }
}
