using System;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
	/// <summary>
	/// Spatial smoothing of colour flow frames. Each output is a copy of the input frame that the
	/// flow smoothing algorithm filters in place. The level (SmoothFilterLevel, 0 by default)
	/// picks the filter type from the image resource ("Flow_Spatial_Smoothing" with the mode
	/// suffix, list "FilterType"); without an entry, level 0 is "None" (no smoothing) and any
	/// other level "Box". The algorithm is told when the level changed since the last frame.
	/// </summary>
	internal sealed class FlowSmoothFilterImpl : Filter
	{
		private const string Section = "Flow_Spatial_Smoothing";
		private readonly IFlowSmoothFilterAlgorithm _algorithm;
		private int _level;
		private bool _levelChanged;

		public FlowSmoothFilterImpl(ImagePP imagePp) : base(imagePp)
		{
			ProcessUnitName = ProcessUnitNames.FlowSmoothFilter;
			_outputSampleType = SampleTypeEnum.k3Qk;
			_algorithm = ServiceManager.Os.IsWin()
				? (IFlowSmoothFilterAlgorithm)new FlowSmoothFilterAlgorithm(ImagePPRes)
				: new FlowSmoothFilterAlgorithmNative(ImagePPRes);
			CommandEntries.Add(DataMgrHelper.Make<int>(RecordParams.SmoothFilterLevel));
		}

		public override bool Enable()
		{
			base.Enable();
			_level = _modeRecord.GetParameter(RecordParams.SmoothFilterLevel, 0);
			_levelChanged = true;
			return true;
		}

		/// <summary>
		/// The filter type of a level, as the image resource names it.
		/// </summary>
		private string FilterType(int level)
		{
			return ImagePPRes.GetParamInArray(Section, GetImagePPSectionSuffix(_modeRecord), "FilterType", level,
				level == 0 ? "None" : "Box");
		}

		protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param)
		{
			param = null;
			if (name != RecordParams.SmoothFilterLevel)
				return ProcessMgr.ParamResult.NotSupported;
			param = _level;
			return ProcessMgr.ParamResult.Success;
		}

		/// <summary>
		/// Only SmoothFilterLevel is taken; a level below 0 is refused.
		/// </summary>
		protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
		{
			if (name != RecordParams.SmoothFilterLevel)
				return ProcessMgr.ParamResult.NotSupported;
			var level = Convert.ToInt32(param);
			if (level < 0)
				return ProcessMgr.ParamResult.FailBadParam;
			_levelChanged |= level != _level;
			_level = level;
			_modeRecord.SetParameter(RecordParams.SmoothFilterLevel, level);
			return ProcessMgr.ParamResult.Success;
		}

		protected override Frame Execute(TimeStamp dmTime, bool getInput)
		{
			lock (_mutex)
			{
				if (!PreExecute(dmTime, out _, out _, getInput))
					return null;
			}

			var outputFrame = SetupOutputFrame(_inputFrame.FrameTime, _inputFrame.GridSize, _inputFrame.SampleType);
			if (outputFrame == null)
				return null;
			outputFrame.CopyFrameData(_inputFrame);

			var displayMode = _modeRecord.GetParameter(RecordParams.FImMode, FImModesEnum.NONE);
			var dispType = _modeRecord.GetParameter<int>(RecordParams.DisplayTypePrimary);
			int vectors = outputFrame.GridSize.Y * Math.Max(1, outputFrame.GridSize.Z);
			if (_algorithm.FlowSmoothFilter_FilterFrame(outputFrame.FrameAddress(), outputFrame.GridSize.X, vectors,
				displayMode, dispType, _levelChanged, FilterType(_level)))
			{
				_levelChanged = false;
			}

			FinishFrameProcessing(outputFrame, true);
			return outputFrame;
		}

		protected override void Dispose(bool disposeMe)
		{
			base.Dispose(disposeMe);
			if (disposeMe)
				_algorithm.Dispose();
		}
	}
}
