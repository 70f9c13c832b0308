using System;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
	/// <summary>
	/// Beam interpolation of colour flow frames: between each two neighbouring beams it inserts
	/// factor - 1 beams blended linearly from them (rounded), so a frame of n beams becomes one of
	/// (n - 1) * factor + 1. Samples (1 or 2 bytes) are read as k3Qk: the power (high byte) and the
	/// signed velocity (low byte) are blended apart; the output is k3Qk. The factor comes from the
	/// image resource ("FlowInterpolation" with the mode suffix, tag "BeamFactor", default 2, at
	/// least 1); with ImageInterpolation off (it is on by default) frames pass through with their
	/// grid.
	/// </summary>
	internal sealed class FlowInterpolatingFilterImpl : Filter
	{
		private const string Section = "FlowInterpolation";
		private int _factor = 2;
		private bool _enable = true;

		public FlowInterpolatingFilterImpl(ImagePP imagePp) : base(imagePp)
		{
			ProcessUnitName = ProcessUnitNames.FlowInterpolatingFilter;
			_outputSampleType = SampleTypeEnum.k3Qk;
			CommandEntries.Add(DataMgrHelper.Make<bool>(RecordParams.ImageInterpolation));
		}

		public override bool Enable()
		{
			base.Enable();
			_factor = Math.Max(1, ImagePPEx.GetValue(ImagePPRes, Section, GetImagePPSectionSuffix(_modeRecord), "BeamFactor", 2));
			_enable = _modeRecord.GetParameter(RecordParams.ImageInterpolation, true);
			return true;
		}

		protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param)
		{
			param = null;
			if (name != RecordParams.ImageInterpolation)
				return ProcessMgr.ParamResult.NotSupported;
			param = _enable;
			return ProcessMgr.ParamResult.Success;
		}

		protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
		{
			if (name != RecordParams.ImageInterpolation)
				return ProcessMgr.ParamResult.NotSupported;
			_enable = Convert.ToBoolean(param);
			_modeRecord.SetParameter(RecordParams.ImageInterpolation, _enable);
			return ProcessMgr.ParamResult.Success;
		}

		protected override unsafe Frame Execute(TimeStamp dmTime, bool getInput)
		{
			lock (_mutex)
			{
				if (!PreExecute(dmTime, out _, out _, getInput))
					return null;
			}

			var input = _inputFrame;
			var grid = input.GridSize;
			int factor = _enable && grid.Y > 1 ? _factor : 1;
			var outputGrid = new IVector3D(grid.X, (grid.Y - 1) * factor + 1, grid.Z);
			var outputFrame = SetupOutputFrame(input.FrameTime, outputGrid, _outputSampleType);
			if (outputFrame == null)
				return null;

			bool wide = input.SampleSize >= 2;
			for (int b = 0; b < outputGrid.Y; b++)
			{
				int left = b / factor, step = b % factor;
				int right = Math.Min(left + 1, grid.Y - 1);
				var a = (byte*)(input.FrameAddress() + left * input.VectorIncrement);
				var c = (byte*)(input.FrameAddress() + right * input.VectorIncrement);
				var o = (byte*)(outputFrame.FrameAddress() + b * outputFrame.VectorIncrement);
				for (int s = 0; s < grid.X; s++)
				{
					int va = wide ? ((ushort*)a)[s] : a[s];
					int vc = wide ? ((ushort*)c)[s] : c[s];
					int power = (int)Math.Round((va >> 8) + ((vc >> 8) - (va >> 8)) * (double)step / factor, MidpointRounding.AwayFromZero);
					int velocity = (int)Math.Round((sbyte)va + ((sbyte)vc - (sbyte)va) * (double)step / factor, MidpointRounding.AwayFromZero);
					((ushort*)o)[s] = (ushort)(power << 8 | (byte)velocity);
				}
			}

			FinishFrameProcessing(outputFrame, true);
			return outputFrame;
		}
	}
}
