/*
 * Concrete time-motion display unit registered under the M-mode display name. It reuses the tissue
 * display pipeline and fills the second mode slot with the render record's flow M-mode. Processing
 * is fed from each mode's raw input, and the mode name depends on whether that second layer is
 * visible.
 */
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using ProcessMgr;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    public class TMDispImpl : TissueTimeMotionDisplay
    {
        public TMDispImpl(ImagePP imagePp)
            : base(ProcessUnitNames.MModeDisp, imagePp)
        {
        }

        protected override RunResult SetConnInputItem(ModeRecord modeRecord)
        {
            base.SetConnInputItem(modeRecord);
            // FirstOrDefault leaves slot 1 null when the render record holds no FlowM mode, so
            // later users of ModeRecords[1] must tolerate null.
            ModeRecords[1] = _renderRecord.GetRecord().Modes.FirstOrDefault(x => x.Kind() == ModeType.FlowM);

            return RunResult.Success;
        }

        protected override ProcessingCache GetInputFromMode(ModeRecord modeRecord)
        {
            return modeRecord.RawInput;
        }

        protected override string GetModeName()
        {
            if (Visible[1].New)
            {
                return "TM+FM";
            }
            return "TM";
        }
    }
}
