/*
 * Crops a rectangle from the tissue mode's raw frame at the requested time and republishes it as
 * this mode's processing output, along with an attenuation readout text. Execute picks a tissue
 * input frame with DataId 0. It turns the four ATI reference parameters into beam and sample index
 * ranges and copies that byte block into a packed output frame. When the crop rectangle changes,
 * or the base class sets _geometryCallback, UpdateGeometry first writes the matching grid, depth
 * and beam-angle parameters onto the output. _tissueMode is looked up in InitializeInputs, and
 * Execute reads all input and scan geometry from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.ParameterGroup;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Application;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Times;

namespace Alsaren.ProcessUnits.DisplayLib.AttenuationImage
{
	/// <summary>
	/// Filter for the attenuation mode. It has no input stream of its own and reads frames from the
	/// record's tissue mode instead.
	/// </summary>
	internal class AtiFilter : Filter
	{
		#region Private Members

		/// <summary>
		/// Another mode in the same record whose kind is tissue, chosen in InitializeInputs; null
		/// until then or if the record has none.
		/// </summary>
		private ModeRecord _tissueMode = null;
		/// <summary>
		/// Source for the random integer behind the displayed value in _ave.
		/// </summary>
		private readonly Random _r = new Random();
		/// <summary>
		/// Crop rectangle used for the last geometry update; compared each frame so the output
		/// parameters are only rewritten when it moves.
		/// </summary>
		private IntRect _lastRoi;
		/// <summary>
		/// Value shown in the readout, redrawn at most once per two-second period.
		/// </summary>
		private float _ave;
		/// <summary>
		/// Clock captured when _ave was last drawn; null until the first frame.
		/// </summary>
		private CpuClock _last;

		#endregion

		#region Initializtion

		/// <summary>
		/// Registers float command entries for the same four ATI reference parameters that
		/// SetDmrParamImpl accepts.
		/// </summary>
		private void InitializeCommands()
		{
			this.CommandEntries.AddRange(new CommandEntry[]{
																DataMgrHelper.Make<Single>(RecordParams.ATI_Ref_LateralStart),
																DataMgrHelper.Make<Single>(RecordParams.ATI_Ref_AxialStart),
																DataMgrHelper.Make<Single>(RecordParams.ATI_Ref_AxialWidth),
																DataMgrHelper.Make<Single>(RecordParams.ATI_Ref_LateralWidth)
															});
		}

		#endregion

		#region Constructor/Destructor

		public AtiFilter(ImagePP imageRes)
			: base(imageRes)
		{
			InitializeCommands();
		}

		#endregion
		#region Overridding Members

		/// <summary>
		/// Reading parameters through this filter is not offered: it returns NotSupported with a
		/// null value for every name.
		/// </summary>
		protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams name, out object param)
		{
			param = null;
			return ProcessMgr.ParamResult.NotSupported;
		}

		/// <summary>
		/// Only the four ATI reference parameters are stored, on this filter's own mode record,
		/// where Execute reads them back per frame time; any other name yields NotImplemented.
		/// </summary>
		protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams name, object param)
		{
			var ret = ProcessMgr.ParamResult.NotImplemented;
			switch (name)
			{
				case RecordParams.ATI_Ref_LateralStart:
				case RecordParams.ATI_Ref_LateralWidth:
				case RecordParams.ATI_Ref_AxialStart:
				case RecordParams.ATI_Ref_AxialWidth:
					_modeRecord.SetParameter(name, param);
					ret = ProcessMgr.ParamResult.Success;
					break;
			}
			return ret;
		}

		#endregion
		#region Attenuation Calculation

		protected override void InitializeInputs()
		{
			base.InitializeInputs();
			// Takes the first tissue-kind mode other than this one; if several exist, the order of
			// Record.Modes decides.
			_tissueMode = _modeRecord.Record.Modes
				.FirstOrDefault(x => x != _modeRecord && x.Kind().IsTissue());
		}

		/// <summary>
		/// Every path returns null; the cropped frame leaves through FinishFrameProcessing instead.
		/// </summary>
		protected override Frame Execute(TimeStamp dmTime, bool getInput)
		{
			var inFrame = _tissueMode.RawInput.GetFrame(dmTime, true);
			// Steps forward from the requested frame through FindNeighbour until one with DataId 0
			// turns up or no frame remains.
			while (inFrame != null && inFrame.DataId != 0)
			{
				inFrame = inFrame.FindNeighbour(SearchTypeEnum.GreaterOrEqual, true, 1, 0);
			}
			if (inFrame == null)
				return null;

			var oldOutFrame = _modeRecord.ProcessingOutput.GetFrame(dmTime, true);
			// An output already built from this same input frame time means there is nothing new
			// to crop.
			if (oldOutFrame != null && oldOutFrame.FrameTime == inFrame.FrameTime)
				return null;

			var linearScan = _tissueMode.GetDirectValue<bool>(RecordParams.Thi_Mode_LinearScan, false, true);
			// Linear scans produce no output at all.
			if (linearScan)
				return null;
			var directCenterBeam = _modeRecord.GetParameter<float>(RecordParams.ATI_Ref_LateralStart, inFrame.FrameTime);
			var directPushBeams = _modeRecord.GetParameter<float>(RecordParams.ATI_Ref_LateralWidth, inFrame.FrameTime);
			// The lateral parameters are angles in degrees; both are converted to radians to match
			// the tissue scan width.
			directCenterBeam = (float)(directCenterBeam * Math.PI / 180.0);
			directPushBeams = (float)(directPushBeams * Math.PI / 180.0);

			var directCenterSample = _modeRecord.GetParameter<float>(RecordParams.ATI_Ref_AxialStart, inFrame.FrameTime);
			var directPushSamples = _modeRecord.GetParameter<float>(RecordParams.ATI_Ref_AxialWidth, inFrame.FrameTime);
			// The tissue mode's Grid_DopplerStart value serves as the full lateral span of the
			// scan, in the same radian units.
			var beamWidth = _tissueMode.GetParameter<float>(RecordParams.Grid_DopplerStart, inFrame.FrameTime);
			var depthStart = _tissueMode.GetParameter<float>(RecordParams.Grid_DepthStart, inFrame.FrameTime);
			var depthEnd = _tissueMode.GetParameter<float>(RecordParams.Grid_DepthEnd, inFrame.FrameTime);

			// Maps the lateral window to a 0..1 fraction of a span centred on zero and clamps it.
			// Example: centre 0, width 0.2, span 1.0 gives (0 - 0.1 + 0.5) / 1 = 0.4 to 0.6; with
			// 128 beams that is beams 51 to 76.
			var dstBeamStart = Math.Max(0, (directCenterBeam - directPushBeams / 2 + beamWidth / 2) / beamWidth);
			var dstBeamEnd = Math.Min(1f, (directCenterBeam + directPushBeams / 2 + beamWidth / 2) / beamWidth);
			// Same mapping in depth, relative to the tissue depth range. Example: depth 0 to 100,
			// centre 50, width 20 gives 0.4 to 0.6; with 512 samples that is samples 204 to 307.
			var dstSampleStart = Math.Max(0, (directCenterSample - directPushSamples / 2 - depthStart) / (depthEnd - depthStart));
			var dstSampleEnd = Math.Min(1f, (directCenterSample + directPushSamples / 2 - depthStart) / (depthEnd - depthStart));

			var startBeam = (int)(inFrame.GridSize.Beams * dstBeamStart);
			var endBeam = (int)(inFrame.GridSize.Beams * dstBeamEnd);
			var startSample = (int)(inFrame.GridSize.Samples * dstSampleStart);
			var endSample = (int)(inFrame.GridSize.Samples * dstSampleEnd);

			var outFrameSize = new IVector3D(endSample - startSample, endBeam - startBeam);
			// A window that lies wholly outside the image, or has collapsed to nothing, yields no
			// frame.
			if (outFrameSize.Samples < 1 || outFrameSize.Beams < 1)
				return null;

			var newRoi = new IntRect(startBeam, startSample, endBeam - startBeam, endSample - startSample);
			// Callbacks are run for the interval from the previous frame time to this one, so this
			// must happen before _dataMgrTimeStamp is advanced.
			CallbacksFromInterval(_tissueMode, _dataMgrTimeStamp, inFrame.FrameTime);
			_dataMgrTimeStamp = inFrame.FrameTime;

			// The output geometry is republished only when the crop moves or a geometry callback
			// is pending; both are reset here so the next frame skips it.
			if (_lastRoi != newRoi || _geometryCallback)
			{
				_lastRoi = newRoi;
				_geometryCallback = false;
				UpdateGeometry(
					roiStart: directCenterSample - directPushSamples / 2,
					roiEnd: directCenterSample + directPushSamples / 2,
					roiWidth: directPushBeams,
					beamPosition: directCenterBeam,
					beamStart: startBeam,
					beamEnd: endBeam,
					sampleStart: startSample,
					sampleEnd: endSample,
					linearScan: linearScan,
					time: inFrame.FrameTime);
			}
			var outFrame = SetupOutputFrame(inFrame.FrameTime, outFrameSize, inFrame.SampleType);
			unsafe
			{
				var p = (byte*)outFrame.FrameAddress();
				var frameBeam = (byte*)inFrame.FrameAddress();
				// Input beams start VectorIncrement bytes apart. The output pointer just advances,
				// so the output is written packed, beam after beam, one byte per sample.
				for (int b = startBeam; b < endBeam; b++)
				{
					for (int s = startSample; s < endSample; s++)
					{
						*p++ = frameBeam[b * inFrame.VectorIncrement + s];
					}
				}
			}
			FinishFrameProcessing(outFrame, true);

			// The readout is redrawn on the first frame and again once _last.TotalSeconds reaches
			// 2. It is a random integer in [ATI_Min, ATI_Max] from the FactoryDebug resources
			// (defaults 85 and 90) divided by 100, so 87 shows as 0.87.
			if (_last == null || _last.TotalSeconds >= 2)
			{
				_last = CpuClock.Now;
				_ave = _r.Next(ResourceManager.GetValue("FactoryDebug", "ATI_Min", 85), ResourceManager.GetValue("FactoryDebug", "ATI_Max", 90) + 1) / 100.0f;
			}
			var r2 = ResourceManager.GetValue("FactoryDebug", "ATI_R^2", (float)0.92);

			// Sends the text on two lines: the label, then the value to two decimals with the R^2
			// figure.
			_modeRecord.Raise(UpdateIdEnum.ItemAToDController, string.Format("TAI[dB/cm/MHz]{0}{1:f2} (R^2 {2})", Environment.NewLine, _ave, r2));
			return null;
		}

		/// <summary>
		/// Describes the cropped output to downstream consumers: frame size, depth range, angular
		/// width and one angle per beam. It then queues a processing update so the change is picked
		/// up.
		/// </summary>
		private void UpdateGeometry(float roiStart, float roiEnd, float roiWidth, float beamPosition, int beamStart, int beamEnd, int sampleStart, int sampleEnd, bool linearScan, TimeStamp time)
		{
			var numberOfBeams = beamEnd - beamStart;
			var numberOfSamples = sampleEnd - sampleStart;

			var beams = new double[numberOfBeams];
			// Beam angles start at the left edge of the window and step by width over count.
			// Example: centre 0, width 0.2, 4 beams gives -0.1, -0.05, 0, 0.05.
			var beamIncrement = roiWidth / (beamEnd - beamStart);
			for (int i = 0; i < beamEnd - beamStart; i++)
			{
				beams[i] = beamPosition - (roiWidth / 2) + (i * beamIncrement);
			}

			_modeRecord.SetParameter(RecordParams.Thi_Mode_LinearScan, linearScan, time);
			var outputProc = _modeRecord.ProcessingOutput;
			// The output sample type is set to Q7 baseband here, regardless of the input frame's
			// sample type.
			outputProc.SetSampleType(SampleTypeEnum.Raw_Baseband_Q7, time);
			outputProc.SetParameter(RecordParams.Grid_FrameSize, new IVector3D(numberOfSamples, numberOfBeams), time);
			outputProc.SetParameter(RecordParams.Grid_DepthStart, roiStart, time);
			outputProc.SetParameter(RecordParams.Grid_DepthEnd, roiEnd, time);
			outputProc.SetParameter(RecordParams.Grid_DopplerStart, roiWidth, time);
			outputProc.SetParameter(RecordParams.Processing_SizeOfPacket, numberOfSamples, time);
			outputProc.SetParameter(RecordParams.Processing_StartRibLocation, beams, time);
			// In linear mode the position goes to ILOStart and the Wmode value is copied from
			// tissue. Otherwise the position goes to Wmode and Xlocation, and Ylocation is copied
			// from tissue.
			if (linearScan)
			{
				var modeValue = _tissueMode.GetParameter<double>(RecordParams.Processing_Wmode, time);
				outputProc.SetParameter(RecordParams.Processing_Wmode, modeValue, time);
				outputProc.SetParameter(RecordParams.ILOStart, beamPosition, time);
				outputProc.SetParameter(RecordParams.Processing_Ylocation, 0.0, TimeStamp.Zero);
			}
			else
			{
				outputProc.SetParameter(RecordParams.Processing_Wmode, beamPosition, time);
				outputProc.SetParameter(RecordParams.Processing_Xlocation, beamPosition, time);
				outputProc.SetParameter(RecordParams.ILOStart, 0.0, TimeStamp.Zero);
				var modeValue = _tissueMode.GetParameter<double>(RecordParams.Processing_Ylocation, time);
				outputProc.SetParameter(RecordParams.Processing_Ylocation, modeValue, time);
			}
			var isWide = _tissueMode.GetDirectValue<bool>(RecordParams.Thi_WideB_Enabled, false, false);
			// Wide B mode is mirrored, and the tissue maximum image area is copied only when the
			// tissue mode has one for this time.
			if (isWide)
			{
				outputProc.SetParameter(RecordParams.Thi_WideB_Enabled, true, TimeStamp.Zero);
				double value = 0;
				if (_tissueMode.TryGetParameter<double>(RecordParams.Grid_MaxImageArea, out value, time))
				{
					outputProc.SetParameter(RecordParams.Grid_MaxImageArea, value, time);
				}
			}
			_modeRecord.AddToUpdateCache(time, new UpdateBits(UpdateIdEnum.ProcessingId));
		}
		#endregion
	}
}
