/*
 * Passes flow frames through to a Flow3DRGB output without changing their data, and refuses every
 * record-parameter get or set. CanExecute allows a run only after setup and while the unit is
 * visible. Execute then copies the cached input frame into a new output frame, either when new
 * input arrived or when the primary output buffer holds no frames yet.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
    internal sealed class Flow3DCorrFilterImpl : Filter
    {
        public Flow3DCorrFilterImpl(ImagePP imagePp): base(imagePp)
        {
            ProcessUnitName = ProcessUnitNames.Flow3DCorrFilter;
            _outputSampleType = SampleTypeEnum.Flow3DRGB;
        }

        protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param)
        {
            param = null;
            return ProcessMgr.ParamResult.NotSupported;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
        {
            return ProcessMgr.ParamResult.NotSupported;
        }

        /// <summary>
        /// Both an uninitialized and a hidden unit report NeedSetup, so OK is returned only when
        /// both flags are set.
        /// </summary>
        protected override ProcessMgr.UpdateResultEnum CanExecute()
        {
            if (!_initialized)
                return ProcessMgr.UpdateResultEnum.NeedSetup;

            if (!_visible)
            {
                return ProcessMgr.UpdateResultEnum.NeedSetup;
            }
            return ProcessMgr.UpdateResultEnum.OK;
        }

        protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
        {
            Frame outputFrame = null;

            // The input frame is fetched into the shared _inputFrame field, so the last frame
            // stays available for later calls even when nothing new arrives.
            var     updateInput = GetInputFrame(dmTimeStamp, ref _inputFrame, false);

            var     primaryOutput = _modeRecord.ProcessingOutput.GetFrameBuffer();
            // Persisting means the primary output buffer already holds at least one frame; a null
            // buffer counts as not persisting.
            var     isPersisting = primaryOutput != null && primaryOutput.TotalFrames() > 0;
            // This reads as updateInput || (!isPersisting && _inputFrame != null): new input is
            // always copied, and with no new input the cached frame is copied again only if the
            // output buffer is empty, e.g. after it was cleared.
            if (updateInput || !isPersisting && _inputFrame != null)
            {
                outputFrame = SetupOutputFrame(_inputFrame.FrameTime, _inputFrame.GridSize, _outputSampleType);
                outputFrame.CopyFrameData(_inputFrame);
            }

            // When no output frame was built, nothing is finished and null is returned to the
            // caller.
            if (outputFrame != null)
            {
                FinishFrameProcessing(outputFrame, true);
            }
            _alsarenDebugFlag = 20;
            return outputFrame;
        }
    }
}
