/*
 * Implements a frame filter for CBI modes that can run up to three native stages in order: speckle
 * filtering, an SMF lookup table, and contrast. Enable reads each stage's switch and parameters
 * from the "SpeckleContrast" settings for the current mode and disables the filter when no stage
 * is on. On a geometry change, Execute resizes the intermediate native buffers, recomputes the
 * contrast scale and rebuilds the lookup table. After that, ProcessFrames chains the enabled
 * stages and copies the last result into the output frame.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.Infrastructure;
using System.Data;
using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Process;
using System.Linq;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public sealed class CBISpeckleContrastFilterImpl : Filter
    {
        /// <summary>
        /// Native wrapper that is owned by this filter and released in Dispose.
        /// </summary>
        readonly CBISpeckleContrastAlgorithm _algo;
        readonly ImagePP _imageRes;

        bool _speckleEnable;
        int _specklePara;
        double _speckleGauss;

        bool _contrastEnable;
        double _contrastPara1;
        double _contrastPara2;

        bool _smfEnable;
        double _contrastSmf1;
        double _contrastSmf2;

        /// <summary>
        /// Intermediate buffers. They start empty and are resized to X*Y elements whenever the
        /// geometry changes, so Execute must size them before ProcessFrames uses them.
        /// </summary>
        NativeArray _cbiSpeckle = new NativeArray(0);
        NativeArray _cbiContrast = new NativeArray(0);
        NativeArray _smfArray = new NativeArray(0);
        /// <summary>
        /// Recomputed from the grid size on each geometry change and passed to the contrast stage.
        /// </summary>
        double _contrastScale;

        public CBISpeckleContrastFilterImpl(ImagePP imageRes)
            : base(imageRes)
        {
            ProcessUnitName = ProcessUnitNames.CBISpeckleContrast;
            _outputSampleType = SampleTypeEnum.Unset;
            _imageRes = imageRes;
            _algo = new CBISpeckleContrastAlgorithm(_imageRes);
        }

        public override bool Enable()
        {
            base.Enable();
            _initialized = false;

            // A frame-processing setup failure aborts Enable without disabling the filter.
            if (ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.FrameProcessing))
            {
                if (!FrameProcessing())
                    return false;
            }

            // Only the CBI, UltrafastCBI and UrmCBI modes use this filter; any other mode disables
            // it.
            var enable = (_modeRecord.Kind()).Description == Alsaren.DataManager.Infrastructure.N.CBI
                         || (_modeRecord.Kind()).Description == Alsaren.DataManager.Infrastructure.N.UltrafastCBI
                         || (_modeRecord.Kind()).Description == Alsaren.DataManager.Infrastructure.N.UrmCBI;

            if (!enable)
            {
                Disable();
                return false;
            }

            const string Section = "SpeckleContrast";
            // The mode suffix selects mode-specific keys in the section, so each CBI mode can
            // carry its own values.
            var suffix = ImagePPEx.GetModeSuffix(_modeRecord.Kind().Description, null);
            _speckleEnable = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBISpeckle_Enable", false);
            _specklePara = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBISpeckle_Para", 0);
            _speckleGauss = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBI_Gauss", 0.0);

            _contrastEnable = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBIContrast_Enable", false);
            _contrastPara1 = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBIcontrast_Para1", 0.0);
            _contrastPara2 = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBIcontrast_Para2", 0.0);

            _smfEnable = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBISmf_Enable", false);
            _contrastSmf1 = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBIcontrast_Smf1", 0.0);
            _contrastSmf2 = ImagePPEx.GetValue(_imageRes, Section, suffix, "CBIcontrast_Smf2", 0.0);

            // With all three stages off there is no work to do, so the filter disables itself
            // rather than copying frames through.
            if (!_speckleEnable && !_contrastEnable && !_smfEnable)
            {
                Disable();
                return false;
            }

            _initialized = true;

            return true;
        }

        protected override void Dispose(bool disposeMe)
        {
            base.Dispose(disposeMe);
            if (disposeMe)
            {
                _algo.Dispose();
                _cbiSpeckle.Dispose();
                _cbiContrast.Dispose();
                _smfArray.Dispose();
            }
        }


        unsafe protected override Frame Execute(TimeStamp dmTime, bool getInput)
        {
            Frame outputFrame;

            // Only fetching the input frame is done under the lock; the buffer resizing and native
            // processing below run outside it.
            lock (_mutex)
            {
                // get input frame, output uninitialized frame for executing algorithm
                bool firstFrame;
                bool inputChanged;
                if (!PreExecute(dmTime, out firstFrame, out inputChanged, getInput))
                    return null;
            }

            if (_geometryChanged)
            {
                var size = _inputFrame.GridSize;
                // For example, a 512x512 grid gives 0.4; see CBIContrastScale.
                _contrastScale = CBIContrastScale(size);
                // The Z dimension is ignored, so the buffers hold one X by Y plane.
                var len = size.X * size.Y;
                _cbiSpeckle.Resize(len);
                _cbiContrast.Resize(len);

                // Rebuilt here because the table depends on _smfEnable and the SMF settings read
                // in Enable.
                LocalSMF();

                _geometryChanged = false;
            }

            outputFrame = ProcessFrames(_inputFrame);

            FinishFrameProcessing(outputFrame, true);

            return outputFrame;
        }

        Frame ProcessFrames(Frame inputFrame)
        {
            var outputFrame = SetupOutputFrame(_inputFrame.FrameTime, _inputFrame.GridSize, _outputSampleType);
            if (outputFrame == null)
                return null;

            // Tracks the output of the latest stage, so each enabled stage reads the previous
            // one's result.
            var frameData = inputFrame.FramePtr();

            if (_speckleEnable)
            {
                _algo.ProcessCBISpeckle(inputFrame.FramePtr(), _cbiSpeckle.Start, _inputFrame.GridSize, _specklePara, _speckleGauss);
                // Later stages now read the speckle output instead of the input frame.
                frameData = _cbiSpeckle.Start;
            }

            // When speckle is off, this stage receives the input frame's own pointer.
            if (_smfEnable)
                _algo.ProcessCBISMF(frameData, _inputFrame.GridSize, _smfArray.Start);

            if (_contrastEnable)
            {
                _algo.ProcessCBIContrast(frameData, _cbiContrast.Start, _inputFrame.GridSize, _contrastPara1, _contrastPara2, _contrastScale);
                frameData = _cbiContrast.Start;
            }

            // Copies outputFrame.AllocatedSize() bytes from the last stage's buffer, or from the
            // input frame if only SMF is enabled.
            NativeMemory.Copy(outputFrame.FramePtr(), frameData, outputFrame.AllocatedSize());

            return outputFrame;

        }

        /// <summary>
        /// Returns the largest table entry below sqrt(46340 / (X*Y)) whose ceiling-scaled grid area
        /// is still under 46340. For 512x512 the bound is about 0.420, so 0.4 is tried first and
        /// 205*205 = 42025 passes.
        /// </summary>
        double CBIContrastScale(IVector3D size)
        {
            double[] scale = { 0.5, 0.45, 0.4, 0.35, 0.30, 0.25, 0.20, 0.15, 0.10, 0.05 };
            var maxSize = 46340.0;
            var maxScale = Math.Sqrt(maxSize / (size.X * size.Y));

            var result = scale.Where(s => s < maxScale).First(s => (Math.Ceiling(size.X * s) * Math.Ceiling(size.Y * s)) < maxSize);

            return result;
        }

        void LocalSMF()
        {
            // Always 256 entries, one per 8-bit input level.
            _smfArray.Resize(256);
            if (_smfEnable)
            {
                // An S-curve between Smf1 and Smf2, with levels at or below Smf1 mapping to 0 and
                // levels at or above Smf2 mapping to 255. With Smf1=50 and Smf2=150, level 75 maps
                // to floor(2*0.25^2*255) = 31, level 100 to 127, and level 125 to
                // floor((1-2*0.25^2)*255) = 223.
                for (int i = 0; i < 256; i++)
                    if (_contrastSmf1 < i && i <= (_contrastSmf1 + _contrastSmf2) / 2)
                        _smfArray[i] = (byte)Math.Floor(2 * ((i - _contrastSmf1) * (1 / (_contrastSmf2 - _contrastSmf1)) * (i - _contrastSmf1) * (1 / (_contrastSmf2 - _contrastSmf1))) * 255);
                    else if ((_contrastSmf1 + _contrastSmf2) / 2 < i && i <= _contrastSmf2)
                        _smfArray[i] = (byte)Math.Floor((1 - 2 * ((_contrastSmf2 - i) * (1 / (_contrastSmf2 - _contrastSmf1)) * (_contrastSmf2 - i) * (1 / (_contrastSmf2 - _contrastSmf1)))) * 255);
                    else if (_contrastSmf2 <= i)
                        _smfArray[i] = (byte)255;
                    else
                        _smfArray[i] = (byte)0;
            }
            else
            {
                // When SMF is disabled the table is the identity ramp, so level i maps to i.
                for (int i = 0; i < 256; i++)
                    _smfArray[i] = (byte)i;
            }
        }

        /// <summary>
        /// This filter exposes no record parameters, so every get and set is declined.
        /// </summary>
        protected override ProcessMgr.ParamResult GetDmrParamImpl(Alsaren.DataManager.Base.DataModelBase dmObj, RecordParams name, out object param)
        {
            param = null;
            return ProcessMgr.ParamResult.ShouldNotHandle;
        }

        protected override ProcessMgr.ParamResult SetDmrParamImpl(Alsaren.DataManager.Base.DataModelBase dmObj, RecordParams name, object param)
        {
            return ProcessMgr.ParamResult.ShouldNotHandle;
        }
    }

}
