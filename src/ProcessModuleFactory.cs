/*
 * Maps a process-unit name to a new processing unit built from the record's image-processing
 * settings, and creates image LUT proxies, all through one shared factory instance. CreateModule
 * tests the name against a fixed chain of known names, mostly by exact match and for a few
 * families by prefix. It reads a one-digit channel from the last character of some names and picks
 * between two implementations by a version value in the record. Clear is called on every unit it
 * returns; unknown names and unparsable channel suffixes throw.
 */
using System;
using System.Globalization;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.ProcessUnits.DisplayLib.ElastoActivitor;
using Alsaren.ProcessUnits.DisplayLib.FlowActivitor;
using Alsaren.ProcessUnits.DisplayLib.PWVActivitor;
using Alsaren.ProcessUnits.DisplayLib.SmoothFilter;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.DopActivitor;
using Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter;
using Alsaren.ProcessUnits.DisplayLib.TissueCorrFilter;
using Alsaren.ProcessUnits.DisplayLib.TraceDisp;
using Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter;
using Alsaren.ProcessUnits.DisplayLib.VFusionFilter;
using Alsaren.ProcessUnits.DisplayLib.V2SFilter;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp;
using Alsaren.ProcessUnits.DisplayLib.ThreeDDisp;
using Alsaren.ProcessUnits.DisplayLib.TherapyIActivitor;
using Alsaren.ProcessUnits.DisplayLib.LogCompressFilter;
using Alsaren.ProcessUnits.DisplayLib.SWEI;
using Alsaren.ProcessUnits.DisplayLib.DopTraceDisp;
using Alsaren.ProcessUnits.DisplayLib.IQSampleInterpolation;
using Alsaren.ProcessUnits.DisplayLib.AttenuationImage;
using Alsaren.ProcessUnits.DisplayLib.URM;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// Serves as both the process-unit creator and the image LUT creator; it has no instance state,
    /// and Instance is the shared object.
    /// </summary>
    public class ProcessModuleFactory : IProcessUnitCreator, IImageLutCreator
    {
        /// <summary>
        /// Created once when the type initializes and never replaced.
        /// </summary>
        private static ProcessModuleFactory _instance = new ProcessModuleFactory();
        public static ProcessModuleFactory Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Wraps the given ImagePP settings in a new ImagelutProxyImpl on each call; nothing is
        /// cached.
        /// </summary>
        public ImagelutProxy CreateImagelutProxy(ImagePP ippRes)
        {
            return new ImagelutProxyImpl(ippRes);
        }

        /// <summary>
        /// Branches are tested top to bottom and the first match wins, so a name that fits an
        /// earlier prefix test never reaches a later branch; a new name that shares a prefix must
        /// be placed with that in mind. Exact tests use ordinal string equality, while the
        /// StartsWith tests use the default culture-sensitive comparison.
        /// </summary>
        public IProcessUnit CreateModule(string name, IRecord record)
        {
            // Every branch either assigns this or throws, so the Clear call at the end always has
            // a unit.
            IProcessUnit processUnit;
            // M-mode names carry their channel as the last character, so a name ending in '2'
            // yields channel 2. Only one digit is read, which limits channels to 0 through 9, and
            // a name whose last character is not a digit throws InvalidOperationException.
            if (name.StartsWith(ProcessUnitNames.MAMModeDisp.Name)) // M模式
            {
                int channel;
                if (int.TryParse(name.Substring(name.Length - 1, 1), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out channel))
                {
                    processUnit = new MAMDisplayImpl(channel, record.ImagePP);
                }
                else
                {
                    // The message quotes the full name, so the bad suffix shows in the exception
                    // text.
                    throw new InvalidOperationException(string.Format("Invalid MAM display module name: {0}.", name));
                }
            }
            else if (name == ProcessUnitNames.VFUTransformerFilter.Name)
            {
                processUnit = new VFusionInterpFProcessorImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.SmoothFilter.Name == name) // B数据平滑滤波
            {
                processUnit = new SmoothFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.VolumeFilter.Name == name) // B数据平滑滤波
            {
                // Unlike its neighbours, this constructor also receives the unit-name descriptor
                // itself.
                processUnit = new VolumeFilterImpl(ProcessUnitNames.VolumeFilter, record.ImagePP);
            }
            else if (ProcessUnitNames.TissueCorrFilter.Name == name) // 实时组织矫正滤波
            {
                processUnit = new CPersistenceGrayScaleFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.FlowCorrFilter.Name == name) // B数据血流滤波
            {
                processUnit = new FlowCorrFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.Flow3DCorrFilter.Name == name) // B数据血流3D滤波
            {
                processUnit = new Flow3DCorrFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.FlowInterpolatingFilter.Name == name)
            {
                processUnit = new FlowInterpolatingFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.VFusionFilter.Name == name)
            {
                // The record must be a Record, or this cast throws InvalidCastException; 20030 is
                // passed as the default value, which is on the newer side of the threshold.
                var volVersion = ((Record)record).GetDirectValue<int>(RecordParams.V1DepthVersion, 20030, true);
                // Versions below 20020 select the older implementation, so 20010 gives
                // VFusionFilterImplOld, while 20020 or 20030 give VFusionFilterImpl.
                if (volVersion < 20020)
                {
                    processUnit = new VFusionFilterImplOld(record.ImagePP);
                }
                else
                {
                    processUnit = new VFusionFilterImpl(record.ImagePP);
                }
            }
            else if (ProcessUnitNames.V2SFilter.Name == name)
            {
                processUnit = new V2SFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.VFusionV2SFilter.Name == name)
            {
                processUnit = new VFusionV2SFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.FlowActivitor.Name == name) // Flow actibity
            {
                processUnit = new FlowActivitorImpl(record.ImagePP);
            }
            else if (name.StartsWith(ProcessUnitNames.DopActivitor.Name)) // Dop actibity
            {
                // Every name that begins with the DopActivitor name maps to the same
                // implementation, and no channel is read from the suffix.
                processUnit = new PluseSpectrumProImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.TFModeDisp.Name == name)
            {
                processUnit = new TFModeDispImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.ThreeDDisp.Name == name)
            {
                processUnit = new ThreeDDispImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.MModeDisp.Name == name)
            {
                processUnit = new TMDispImpl(record.ImagePP);
            }
            else if (name.StartsWith(ProcessUnitNames.DopDisp.Name))
            {
                // Doppler display names follow the same one-digit channel suffix rule as the
                // M-mode branch.
                int channel;
                if (int.TryParse(name.Substring(name.Length - 1, 1), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out channel))
                {
                    processUnit = new DopDispImpl(channel, record.ImagePP);
                }
                else
                {
                    throw new InvalidOperationException(string.Format("Invalid DopDispImpl module name: {0}.", name));
                }
            }
            else if (ProcessUnitNames.TraceDisp.Name == name)
            {
                processUnit = new TraceDispImpl(record.ImagePP);
            }
            else if (name.StartsWith(ProcessUnitNames.DopTraceDisp.Name))
            {
                // Doppler trace names also take their channel from a single final digit; a
                // non-digit last character throws.
                int channel;
                if (int.TryParse(name.Substring(name.Length - 1, 1), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out channel))
                {
                    processUnit = new DopTraceDispImpl(channel, record.ImagePP);
                }
                else
                {
                    throw new InvalidOperationException(string.Format("Invalid DopTraceDisp module name: {0}.", name));
                }
            }
            else if (ProcessUnitNames.ElastoActivitor.Name == name) // Elasto activity
            {
                processUnit = new ElastoActivitorImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.DopAudioPlay.Name == name) // Dop audio play
            {
                processUnit = new DopAudioPlayImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.FlowMAMModeDisp.Name == name) // Flow M模式
            {
                processUnit = new FlowMAMDisplayImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.TherapyIActivitor.Name == name) // TherapyI processing
            {
                // The only unit in this chain built without the record's ImagePP settings.
                processUnit = new TherapyIActivitorImpl();
            }
            else if (ProcessUnitNames.PWVActivitor.Name == name)
            {
                processUnit = new PWVActivitorImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.Free3DVolumeFilter.Name == name) // 3D
            {
                processUnit = new Free3DVolumeFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.FlowFree3DVolumeFilter.Name == name) // 3D
            {
                processUnit = new FlowFree3DVolumeFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.FlowV3DVolumeFilter.Name == name) // V3D
            {
                processUnit = new FlowV3DVolumeFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.PWVModeDisp.Name == name)
            {
                processUnit = new PWVModeDisp(record.ImagePP);
            }
            else if (ProcessUnitNames.VFusionSmoothFilter.Name == name)
            {
                processUnit = new VFusionSmoothFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.StrainRateModeDisp.Name == name)
            {
                processUnit = new StrainRateModeDisp(record.ImagePP);
            }
            else if (ProcessUnitNames.SWEIActivitor.Name == name) // SWEI Actibity
            {
                processUnit = new SWEIActivitor(record.ImagePP);
            }
            else if (name == ProcessUnitNames.FlowSmoothFilter.Name)
            {
                processUnit = new FlowSmoothFilterImpl(record.ImagePP);
            }
            else if (name == ProcessUnitNames.LogCompressFilter.Name)
            {
                processUnit = new LogCompressFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.IqSampleInterpolator.Name == name) // IQ interpolation
            {
                processUnit = new IQSampleInterpolationFilter(record.ImagePP);
            }

            else if (ProcessUnitNames.CBIboost.Name == name) // 基波增强滤波
            {
                processUnit = new CBIboostFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.CBISpeckleContrast.Name == name) // 基波降斑滤波
            {
                processUnit = new CBISpeckleContrastFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.OTVF1CompoundFilter.Name == name) // 体素复合成像第一代
            {
                processUnit = new OTVF1CompoundFilterImpl(record.ImagePP);
            }
            else if (ProcessUnitNames.OTVF2CompoundFilter.Name == name) // 体素复合成像第二代
            {
                processUnit = new OTVF2CompoundFilter(record.ImagePP);
            }
            else if (ProcessUnitNames.AtiFilter.Name == name) // 衰减反射系数
            {
                processUnit = new AtiFilter(record.ImagePP);
            }
            else if (ProcessUnitNames.URMFilter.Name == name) // 超分辨图像（URM）
            {
                processUnit = new URMFilter(record.ImagePP);
            }
            else
                throw new NotSupportedException(string.Format("Unkonw process module name: {0}.", name));
            // Clear runs on each newly created unit before it is returned, in every branch that
            // did not throw.
            processUnit.Clear();
            return processUnit;
        }
    }
}
