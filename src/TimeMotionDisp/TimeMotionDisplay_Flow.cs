/*
 * Builds time-motion lines by sampling each frame at a list of 2D points, where y selects a beam
 * row and x a position within that row. MAMDisplayImpl reads byte tissue frames at _AMMPoints, and
 * FlowMAMDisplayImpl adds 16-bit flow samples at _AMMFlowPoints. InitializeCheckInput must run
 * first, because it wires the source caches and ModeRecords slots. Synchronize then copies the
 * latest processed frame into the M-mode raw input cache. GetLineData gathers the cached frames
 * for a time interval into TmLineBuffer lines. Parameter updates replace the point lists and
 * request a transformer re-init through ChangedParams only when the values actually change.
 */
namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
	using System;
	using System.Linq;
	using ProcessMgr;
	using Alsaren.Core.GraphicTransform;
	using Alsaren.Core.Utilities;
	using Alsaren.DataManager;
	using Alsaren.DataManager.Base;
	using Alsaren.DataManager.Data;
	using Alsaren.DataManager.Data.WaveFilter;
	using Alsaren.DataManager.ImageBuffer;
	using Alsaren.DataManager.Infrastructure;
	using Alsaren.DataManager.Modes;
	using Alsaren.DataManager.Process;
	using Alsaren.DataManager.Process.ProcessUnits;
	using Alsaren.DataManager.Processing;
	using Alsaren.DataManager.Render;
	using Alsaren.DataManager.Utilities;
	using Alsaren.Infrastructure;
	using Alsaren.Infrastructure.Framework;
	using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp.TimeMotionSwSconv;
	using Alsaren.Utilities;
	using WaveViewer;

	public sealed class FlowMAMDisplayImpl : MAMDisplayImpl
	{
		/// <summary>
		/// Flow sampling points. A point of (-1, -1) produces 0 without reading the frame.
		/// </summary>
		private DVector3D[] _AMMFlowPoints;
		/// <summary>
		/// Processed output of the Flow2D mode, set in InitializeCheckInput. It is the copy source
		/// for Synchronize, the LUT mode record, and the source of flow sample ratios.
		/// </summary>
		private ProcessingCache _flowProcessingCache;
		/// <summary>
		/// Raw input of the FlowMAM mode. Synchronize fills it with copies of flow frames.
		/// </summary>
		private ProcessingCache _tmFlowProcessingCache;
		private double[] _flowSampleRatioCache;

		public FlowMAMDisplayImpl(ImagePP imagePp)
			: base(0, imagePp)
		{
			this.ProcessUnitName = ProcessUnitNames.FlowMAMModeDisp;
			_AMMFlowPoints = new DVector3D[0];
			_flowSampleRatioCache = new double[0];
		}

		protected override ParamResult Belongs(DataModelBase dmObj)
		{
			// Updates aimed at the Flow2D record are claimed here and never reach base.Belongs.
			if (this.GetFlowModeForImageLut() == dmObj)
			{
				return ParamResult.Processed;
			}
			return base.Belongs(dmObj);
		}

		protected override ModeRecord GetFlowModeForImageLut()
		{
			return _flowProcessingCache.ModeRecord;
		}

		protected override TimeMotionTransformParam CreateMotionSwSconvParam(
			FImModesEnum mode, double dmTimeStamp)
		{
			// Slot 1 is pointed at the Flow2D processed output only for the base call, so the base
			// builds its parameters from it; the FlowMAM raw input is then put back.
			ProcessingCache savedCache = InputProcessCaches[1];
			InputProcessCaches[1] = _flowProcessingCache;
			var result = base.CreateMotionSwSconvParam(mode, dmTimeStamp);
			InputProcessCaches[1] = savedCache;
			return result;
		}

		protected override void InitializeCheckInput(int inputCount)
		{
			base.InitializeCheckInput(inputCount);
			// A Flow2D mode supplies the flow source cache. A FlowMAM mode takes slot 1 with
			// visibility on, uses its raw input as the line source, and gets SampleInterval 1.0.
			foreach (var modeRecord in _record.Modes)
			{
				var temp = modeRecord.Kind();
				if (temp == ModeType.Flow2D)
				{
					_flowProcessingCache = modeRecord.ProcessingOutput;
				}

				if (temp == ModeType.FlowMAM)
				{
					ModeRecords[1] = modeRecord;
					Visible[1].Init(true);
					InputProcessCaches[1] = modeRecord.RawInput;
					_tmFlowProcessingCache = modeRecord.RawInput;
					modeRecord.SetParameter(RecordParams.SampleInterval, 1.0);
				}
			}
		}

		protected override void Synchronize(TimeStamp dmTimeStamp)
		{
			// Execute calls this only at index 0, which this class always passes to the base. The
			// base copies tissue frames, and the flow copy below follows the same rule.
			base.Synchronize(dmTimeStamp);

			if (Visible[1].Current)
			{
				var flowFrame = _flowProcessingCache.GetFrame(dmTimeStamp, true);
				if (flowFrame != null)
				{
					var frame = _tmFlowProcessingCache.GetFrame(dmTimeStamp, true);

					// A copy is made only when the target has no frame at that time or holds a
					// different frame time, so a repeated call for the same stamp copies nothing.
					if (frame == null || flowFrame.FrameTime != frame.FrameTime)
					{
						Frame newFrame;

						// Live mode allocates through the FlowMAM record's post-process stage.
						// Other modes allocate in the raw input's frame buffer.
						if (_runMode == RunModeEnum.Live)
						{
							newFrame = ((LiveModeRecord)ModeRecords[1]).PostProcess.AllocateFrame(
								flowFrame.FrameTime,
								flowFrame.GridSize,
								flowFrame.SampleSize,
								SampleTypeEnum.Byte);
						}
						else
						{
							var fb = ModeRecords[1].RawInput.GetFrameBuffer();
							newFrame = fb.AllocateFrame(
								flowFrame.FrameTime,
								flowFrame.GridSize,
								flowFrame.SampleSize,
								SampleTypeEnum.Byte);
						}

						newFrame.CopyFrameData(flowFrame);
						newFrame.EnableFrame(false);
					}
				}
			}
		}

		protected override string GetModeName()
		{
			return "FlowMAM";
		}

		protected override bool UpdateSample(double dmTimeStamp)
		{
			// The flow count is refreshed before the base call. The base result depends only on
			// the tissue points, so flow points alone cannot make it true.
			_samplesPerVectorInFlow = _AMMFlowPoints.Length;
			return base.UpdateSample(dmTimeStamp);
		}

		protected override ParamResult SpecificSetDmrParam(
			DataModelBase dmObj,
			RecordParams paramName,
			object param)
		{
			switch (paramName)
			{
				case RecordParams.FlowMAMPoints:
					{
						if (param != null)
						{
							var points = (DVector3D[])param;

							// A re-init is requested only on a real change, but the list is stored
							// either way. A null param keeps the old list and still reports
							// Processed.
							if (IsDifferent(_AMMFlowPoints, points))
							{
								this.ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
							}

							_AMMFlowPoints = (DVector3D[])param;
						}

						return ParamResult.Processed;
					}
			}

			return base.SpecificSetDmrParam(dmObj, paramName, param);
		}

		public override void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting)
		{
			// Both arguments are ignored and the base is not called; the flow input is always set
			// to Byte2422.
			this.SetInputFlowSampleType(SampleTypeEnum.Byte2422);
		}

		protected override TimeMotionGraphTransformBase GenerateSwGraphTransformer()
		{
			return new FlowMamSwSconverter();
		}

		protected override bool GetLineData(
			ref double dataMgrStartTime,
			ref double dataMgrEndTime,
			out TmLineBuffer tissueData,
			out TmLineBuffer flowData)
		{
			bool hasData = base.GetLineData(
				ref dataMgrStartTime,
				ref dataMgrEndTime,
				out tissueData,
				out flowData);

			if (!hasData)
			{
				return false;
			}

			// Flow lines are built only after the base has produced tissue lines and only while
			// flow is visible.
			if (Visible[1].Current)
			{
				var pointArray = _AMMFlowPoints;

				int vectorLength = pointArray.Length;
				if (vectorLength == 0)
				{
					// With no flow points this returns false, even though tissue lines were
					// already built.
					return false;
				}

				// The interval is extended so flow frames cover at least the tissue lines.
				// Example: last tissue time 5.2 and end 5.0 give an end of 5.2.
				double endTime = Math.Max(tissueData.Times[tissueData.Times.Length - 1], dataMgrEndTime);
				var frames = InputProcessCaches[1].GetFrames(new TimeInterval(dataMgrStartTime, endTime));
				if (frames.Length == 0)
				{
					return false;
				}

				var timePoints = frames
					.Select(x => x.FrameTime.Time)
					.ToArray();

				// Two bytes per point, because MyMethodFlow writes 16-bit samples.
				flowData = new TmLineBuffer(timePoints, vectorLength * 2);

				for (int i = 0; i < frames.Length; i++)
				{
					// Every frame uses the same flow points. Unlike the tissue path, they are not
					// re-read under AutoIvc.
					MyMethodFlow(
						pointArray,
						frames[i].GridSize.Beams,
						frames[i].VectorIncrement,
						frames[i].FrameAddress(),
						flowData.Vectors[i]);
				}
			}

			return true;
		}

		protected override void UpdateSampleRatioCache()
		{
			base.UpdateSampleRatioCache();

			// Rebuilt from AmmSamplePoints, so this array must stay index-aligned with that list.
			// MyMethodFlow indexes it with the flow point index and leaves points past its end
			// unscaled.
			_flowSampleRatioCache = new double[AmmSamplePoints.Length];

			for (int i = 0; i < AmmSamplePoints.Length; i++)
			{
				var p = AmmSamplePoints[i];

				bool hasValue =
					_flowProcessingCache.TryGetParameter(RecordParams.SampleRatio, p, out object value);

				_flowSampleRatioCache[i] = hasValue ? (double)value : double.MinValue;
			}
		}

		private unsafe void MyMethodFlow(
			DVector3D[] pointArray,
			int srcHoriSize,
			int vectorIncrement,
			IntPtr pIn,
			IntPtr pOut)
		{
			// Samples are 16-bit, and vectorIncrement is used as a row stride in bytes, so rows
			// hold vectorIncrement / 2 samples. Example: with stride 512, x is clamped to 0..255,
			// and point (10.7, 3.2) reads pt[3 * 512 / 2 + 10] = pt[778].
			var pt = (ushort*)pIn;
			var pl = (ushort*)pOut;

			double x;
			double y;

			for (int i = 0; i < pointArray.Length; i++)
			{
				y = pointArray[i].Y;
				x = pointArray[i].X;

				if (x == -1 && y == -1)
				{
					pl[i] = 0;
				}
				else
				{
					// As in the tissue sampler, the ratio is applied before clamping, so the
					// scaled x stays within the row.
					double ratio = i < _flowSampleRatioCache.Length ? _flowSampleRatioCache[i] : double.MinValue;
					if (!NumericTools.AlmostEquals(ratio, double.MinValue, 1.0E-6))
					{
						x = ratio * x;
					}

					// Unlike the tissue path there is no interpolation: after clamping, floor
					// picks the nearest lower sample.
					if (y < 0)
					{
						y = 0;
					}
					else if (y >= srcHoriSize)
					{
						y = srcHoriSize - 1;
					}

					if (x < 0)
					{
						x = 0;
					}
					else if (x >= vectorIncrement / 2)
					{
						x = vectorIncrement / 2 - 1;
					}

					// Math.floor 함수 use
					var row = (int)(Math.Floor(y));
					var col = (int)(Math.Floor(x));

					pl[i] = pt[row * vectorIncrement / 2 + col];
				}
			}
		}

		protected override ParamResult SetParamVisible(DataModelBase dmObj, bool visible)
		{
			ParamResult result = ParamResult.Processed;

			// Only the Flow2D record toggles flow visibility. For any other object, or when
			// nothing changes, the result stays Processed. _doCopyParamRec is set in every case.
			if (dmObj == _flowProcessingCache.ModeRecord && visible != Visible[1].New)
			{
				Visible[1].New = visible;
				result = ParamResult.DisplayingModeChanged;
			}

			_doCopyParamRec = true;
			return result;
		}
	}

	/// <summary>
	/// Samples byte tissue frames at _AMMPoints, optionally with the 4 x 4 weighted interpolation
	/// driven by _coeff.
	/// </summary>
	public class MAMDisplayImpl : TissueTimeMotionDisplay
	{
		/// <summary>
		/// Read from the Tissue2D mode's SampleInterval, defaulting to 30.
		/// </summary>
		protected int TissueSamplingRate;

		/// <summary>
		/// Points whose SampleRatio values fill _sampleRatioCache. They are set through MamPoints2
		/// only while AutoIvc is off.
		/// </summary>
		public DVector3D[] AmmSamplePoints;

		private const int _tableLength = 16;

		/// <summary>
		/// Sixteen rows of four weights, chosen by a fractional position quantized to sixteenths.
		/// Each row sums to 1 (for example 0.0698 + 0.8604 + 0.0698 + 0), so a flat region keeps
		/// its value.
		/// </summary>
		private readonly double[,] _coeff =
		{
			{ 0.0698, 0.8604, 0.0698, 0.0000 },
			{ 0.0344, 0.8575, 0.1159, -0.0077 },
			{ 0.0042, 0.8481, 0.1735, -0.0258 },
			{ -0.0223, 0.8305, 0.2396, -0.0479 },
			{ -0.0458, 0.8038, 0.3114, -0.0694 },
			{ -0.0664, 0.7674, 0.3862, -0.0871 },
			{ -0.0835, 0.7213, 0.4614, -0.0992 },
			{ -0.0962, 0.6663, 0.5346, -0.1047 },
			{ -0.1036, 0.6036, 0.6036, -0.1036 },
			{ -0.1047, 0.5346, 0.6663, -0.0962 },
			{ -0.0992, 0.4614, 0.7213, -0.0835 },
			{ -0.0871, 0.3862, 0.7674, -0.0664 },
			{ -0.0694, 0.3114, 0.8038, -0.0458 },
			{ -0.0479, 0.2396, 0.8305, -0.0223 },
			{ -0.0258, 0.1735, 0.8481, 0.0042 },
			{ -0.0077, 0.1159, 0.8575, 0.0344 }
		};

		/// <summary>
		/// Tissue sampling points. Their count is the number of bytes per line, and under AutoIvc
		/// DrawSegment replaces them from the mode record.
		/// </summary>
		private DVector3D[] _AMMPoints;

		private RenderRecord _tissueInputRenderRecord;

		/// <summary>
		/// Position among the reference modes. It is appended to the Visualizer name, and only
		/// index 0 runs Synchronize.
		/// </summary>
		private readonly int _index;

		/// <summary>
		/// Per-point factor applied to x. double.MinValue marks a point without a ratio.
		/// </summary>
		private double[] _sampleRatioCache;

		private ProcessingCache _tmProcessingCache;

		private ProcessingCache _tissueProcessingCache;

		/// <summary>
		/// Cleared after the first streaming draw that finds data.
		/// </summary>
		private bool _needInitializeLiveBaseTime;

		/// <summary>
		/// Chooses interpolated or direct sampling in MyMethod. It is read from product resources
		/// and defaults to true.
		/// </summary>
		private bool _needMAMInterpolation;

		public MAMDisplayImpl(int index, ImagePP imagePp)
			: base(ProcessUnitNames.MAMModeDisp, imagePp)
		{
			_index = index;
			_AMMPoints = new DVector3D[0];
			AmmSamplePoints = new DVector3D[0];
			_sampleRatioCache = new double[0];
			_needInitializeLiveBaseTime = true;
			_needMAMInterpolation = ResourceManager
				.GetValue<bool>("Product-GeneralSpecification", "NeedMAMInterpolation", true);
		}

		protected override RunResult SetConnOutputItem(RenderCache renderCache)
		{
			// Re-setting the same cache is a no-op, while a different cache after initialization
			// throws.
			if (_renderCache == renderCache)
			{
				return RunResult.OK;
			}

			if (_initialized)
			{
				throw new InvalidOperationException("Visualizer.SetConnOutputItem error 1");
			}

			_renderCache = renderCache;
			_renderCache.SetParameter(RecordParams.Visualizer, ProcessUnitName.Name + _index);
			return RunResult.OK;
		}

		protected override int GetDataMgrIntParam(
			int index,
			RecordParams paramName,
			TimeStamp dmTimeStamp)
		{
			if (paramName == RecordParams.MamPointCount)
			{
				return _AMMPoints.Length;
			}

			return base.GetDataMgrIntParam(index, paramName, dmTimeStamp);
		}

		protected override bool GetIntersectionTimeInterval(
			out double firstTime,
			out double lastTime)
		{
			var startTime = TimeStamp.Zero;
			var endTime = TimeStamp.Zero;

			InputProcessCaches[0].GetFrameBuffer()
				.GetTime(
					ref startTime,
					ref endTime,
					GetTimeFlag.AnyUnlocked | GetTimeFlag.TimeRegularOrder,
					false);

			firstTime = startTime.Time;
			lastTime = endTime.Time;

			// Returns false when the buffer reports TimeStamp.LastTime as the start; Draw treats
			// that as no data yet.
			return startTime != TimeStamp.LastTime;
		}

		protected override string GetModeName()
		{
			if (Visible[1].New)
			{
				return "MAM+FM";
			}

			return "MAM";
		}

		protected override void InitializeCheckInput(int inputCount)
		{
			base.InitializeCheckInput(inputCount);
			// The first Tissue2D mode supplies the render record, sampling rate and copy source.
			// If none is found, the throw below fires.
			var operatingMode = _record.Modes.FirstOrDefault(x => x.Kind() == ModeType.Tissue2D);

			if (operatingMode != null)
			{
				_tissueInputRenderRecord = operatingMode.RenderRecord;
				TissueSamplingRate = operatingMode.GetParameter(RecordParams.SampleInterval, 30);
				_tissueProcessingCache = operatingMode.ProcessingOutput;
			}

			if (_tissueInputRenderRecord == null)
			{
				throw new InvalidOperationException("MAM.CheckInput 1");
			}

			var refRecords = _renderRecord.GetReferenceModes();
			// With no more than _index reference modes, slot 0 stays unset. The raw input is
			// always taken from the first reference mode.
			if (_index < refRecords.Count)
			{
				ModeRecords[0] = refRecords[_index];

				operatingMode = refRecords[0];
				InputProcessCaches[0] = operatingMode.RawInput;
				_tmProcessingCache = operatingMode.RawInput;
				operatingMode.SetParameter(RecordParams.SampleInterval, 1.0);
			}
		}

		public override Frame Execute(TimeStamp dmTimeStamp)
		{
			// Only the instance with index 0 copies frames before executing.
			if (_index == 0)
			{
				this.Synchronize(dmTimeStamp);
			}

			return base.Execute(dmTimeStamp);
		}

		protected virtual void Synchronize(TimeStamp dmTimeStamp)
		{
			var tissueFrame = _tissueProcessingCache.GetFrame(dmTimeStamp, true);

			if (tissueFrame != null)
			{
				var frame = _tmProcessingCache.GetFrame(dmTimeStamp, true);

				// The same copy rule as the flow path: copy only when the target frame is missing
				// or has a different time.
				if (frame == null || tissueFrame.FrameTime != frame.FrameTime)
				{
					Frame newFrame;

					if (_runMode == RunModeEnum.Live)
					{
						newFrame = ((LiveModeRecord)ModeRecords[0]).PostProcess.AllocateFrame(
							tissueFrame.FrameTime,
							tissueFrame.GridSize,
							tissueFrame.SampleSize,
							SampleTypeEnum.Byte);
					}
					else
					{
						var fb = ModeRecords[0].RawInput.GetFrameBuffer();
						newFrame = fb.AllocateFrame(
							tissueFrame.FrameTime,
							tissueFrame.GridSize,
							tissueFrame.SampleSize,
							SampleTypeEnum.Byte);
					}

					newFrame.CopyFrameData(tissueFrame);
					newFrame.EnableFrame(false);
				}
			}
		}

		protected override bool GetLineData(
			ref double dataMgrStartTime,
			ref double dataMgrEndTime,
			out TmLineBuffer tissueData,
			out TmLineBuffer flowData)
		{
			flowData = null;
			tissueData = null;

			// The line width comes from _AMMPoints. Under AutoIvc, each frame instead samples the
			// point list stored on the mode record at that frame's time.
			var pointArray = _AMMPoints;
			int vectorLength = pointArray.Length;

			var frames = InputProcessCaches[0]
				.GetFrames(new TimeInterval(dataMgrStartTime, dataMgrEndTime));

			if (frames.Length == 0 || vectorLength == 0)
			{
				return false;
			}

			var timePoints = frames
				.Select(x => x.FrameTime.Time)
				.ToArray();

			tissueData = new TmLineBuffer(timePoints, vectorLength);

			for (int i = 0; i < frames.Length; i++)
			{
				if (AutoIvc)
				{
					pointArray = ModeRecords[0].GetParameter<DVector3D[]>(
						RecordParams.MamPoints, new TimeStamp(tissueData.Times[i]), ParamCategoryEnum.Default);
				}

				MyMethod(
					pointArray,
					frames[i].GridSize.Beams,
					frames[i].VectorIncrement,
					frames[i].FrameAddress(),
					tissueData.Vectors[i]);
			}

			return true;
		}

		protected override ParamResult SpecificSetDmrParam(
			DataModelBase dmObj,
			RecordParams paramName,
			object param)
		{
			switch (paramName)
			{
				case RecordParams.MamPoints:
					{
						if (param != null)
						{
							var points = (DVector3D[])param;

							// Under AutoIvc the points come from the mode record, so a change here
							// does not force a re-init.
							if (IsDifferent(_AMMPoints, points) && !AutoIvc)
							{
								this.ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
							}

							_AMMPoints = (DVector3D[])param;
						}

						return ParamResult.Processed;
					}

				case RecordParams.MamPoints2:
					{
						// Ignored under AutoIvc. Otherwise the ratio cache is rebuilt so it stays
						// index-aligned with the new points.
						if (param != null && !AutoIvc)
						{
							var points = (DVector3D[])param;
							if (IsDifferent(AmmSamplePoints, points))
							{
								this.ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
							}

							AmmSamplePoints = (DVector3D[])param;
							UpdateSampleRatioCache();
						}

						return ParamResult.Processed;
					}
				case RecordParams.AutoIvcMdLineLength:
					{
						var length = (double)param;

						// Changes of 0.1 or less do not trigger a re-init, but the new value is
						// stored regardless.
						if (Math.Abs(length - AutoIvcMdLineLength) > 0.1)
						{
							this.ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
						}

						AutoIvcMdLineLength = (double)param;
						return ParamResult.Processed;
					}
				case RecordParams.AutoIvcMLineState:
					{
						// The param is a delta added to the state, not a replacement value.
						var change = (int)param;

						AutoIvcMLineState += change;

						return ParamResult.Processed;
					}

				case RecordParams.AutoIvc:
					{
						AutoIvc = (bool)param;
						return ParamResult.Processed;
					}

				// Handled only by the base.
				case RecordParams.AutoIvcCenterLineLength: break;
			}

			return base.SpecificSetDmrParam(dmObj, paramName, param);
		}

		/// <summary>
		/// Compares X and Y within 1e-6 and ignores Z. Example: (1.0, 2.0) and (1.0000005, 2.0)
		/// count as equal, two empty arrays are equal, and arrays of different lengths always
		/// differ.
		/// </summary>
		protected bool IsDifferent(DVector3D[] pointsA, DVector3D[] pointsB)
		{
			bool result = false;

			if (pointsA.Length != pointsB.Length)
			{
				// 수가 바뀐 경우
				result = true;
			}
			else
			{
				for (int i = 0; i < pointsA.Length; i++)
				{
					if (!NumericTools.AlmostEquals(pointsA[i].X, pointsB[i].X, 1.0E-6) ||
						!NumericTools.AlmostEquals(pointsA[i].Y, pointsB[i].Y, 1.0E-6))
					{
						// 값이 바뀐 경우
						result = true;
						break;
					}
				}
			}

			return result;
		}

		protected virtual void UpdateSampleRatioCache()
		{
			_sampleRatioCache = new double[AmmSamplePoints.Length];

			for (int i = 0; i < AmmSamplePoints.Length; i++)
			{
				var p = AmmSamplePoints[i];

				bool hasValue =
					_tissueProcessingCache.TryGetParameter(RecordParams.SampleRatio, p, out object value);

				// If the tissue cache has no SampleRatio for a point, the sentinel leaves that
				// point unscaled in MyMethod.
				_sampleRatioCache[i] = hasValue ? (double)value : double.MinValue;
			}
		}

		protected override bool UpdateSample(double dmTimeStamp)
		{
			// Don't care timestamp
			_samplesPerVectorInTissue = _AMMPoints.Length;
			// No points means no samples and a false result.
			return _samplesPerVectorInTissue > 0;
		}

		private unsafe void MyMethod(
			DVector3D[] pointArray,
			int srcHoriSize,
			int vectorIncrement,
			IntPtr pIn,
			IntPtr pOut)
		{
			// Byte samples, with vectorIncrement as the row stride in samples and beams as the row
			// count.
			var pt = (byte*)pIn;
			var pl = (byte*)pOut;

			double x;
			double y;

			for (int i = 0; i < pointArray.Length; i++)
			{
				y = pointArray[i].Y;
				x = pointArray[i].X;

				if (x == -1 && y == -1)
				{
					pl[i] = 0;
				}
				else
				{
					// Ratios are skipped under AutoIvc, because MamPoints2 updates, and with them
					// the ratio cache, are ignored then.
					if (!AutoIvc)
					{
						double ratio = i < _sampleRatioCache.Length ? _sampleRatioCache[i] : double.MinValue;
						if (!NumericTools.AlmostEquals(ratio, double.MinValue, 1.0E-6))
						{
							x = ratio * x;
						}
					}

					if (y < 0)
					{
						y = 0;
					}
					else if (y >= srcHoriSize)
					{
						y = srcHoriSize - 1;
					}

					if (x < 0)
					{
						x = 0;
					}
					else if (x >= vectorIncrement)
					{
						x = vectorIncrement - 1;
					}

					// Math.floor 함수 use
					var row = (int)(Math.Floor(y));
					var col = (int)(Math.Floor(x));

					if (_needMAMInterpolation)
					{
						// The fractional parts select table rows. Example: y 3.3 gives v4 = 4
						// (weights -0.0458, 0.8038, 0.3114, -0.0694), and an integer x gives t4 =
						// 0.
						double v = y - row;
						double t = x - col;

						int v4 = (int)Math.Floor(v * 16.0);
						int t4 = (int)Math.Floor(t * 16.0);

						double[] c =
						{
							_coeff[v4, 0], _coeff[v4, 1], _coeff[v4, 2], _coeff[v4, 3]
						};
						double[] d =
						{
							_coeff[t4, 0], _coeff[t4, 1], _coeff[t4, 2], _coeff[t4, 3]
						};

						// Neighbour rows run from row-1 to row+2 and columns from col-1 to col+2,
						// clamped to the frame, so points at the border reuse the edge samples
						// instead of reading outside the frame.
						int upl = row - 1;
						if (upl < 0)
						{
							upl = 0;
						}

						int up = row + 1;
						if (up > srcHoriSize - 1)
						{
							up = srcHoriSize - 1;
						}

						int upp = row + 2;
						if (upp > srcHoriSize - 1)
						{
							upp = srcHoriSize - 1;
						}

						int vll = col - 1;
						if (vll < 0)
						{
							vll = 0;
						}

						int vr = col + 1;
						if (vr > vectorIncrement - 1)
						{
							vr = vectorIncrement - 1;
						}

						int vrr = col + 2;
						if (vrr > vectorIncrement - 1)
						{
							vrr = vectorIncrement - 1;
						}

						int m1 = upl * vectorIncrement;
						int z = row * vectorIncrement;
						int p1 = up * vectorIncrement;
						int pp1 = upp * vectorIncrement;

						// Separable weighting: each row's four samples are combined with d, and
						// the four row results are combined with c.
						var result =
							((pt[m1 + vll] * d[0]) + (pt[m1 + col] * d[1]) + (pt[m1 + vr] * d[2]) +
								(pt[m1 + vrr] * d[3])) * c[0] +
							((pt[z + vll] * d[0]) + (pt[z + col] * d[1]) + (pt[z + vr] * d[2]) +
								(pt[z + vrr] * d[3])) * c[1] +
							((pt[p1 + vll] * d[0]) + (pt[p1 + col] * d[1]) + (pt[p1 + vr] * d[2]) +
								(pt[p1 + vrr] * d[3])) * c[2] +
							((pt[pp1 + vll] * d[0]) + (pt[pp1 + col] * d[1]) + (pt[pp1 + vr] * d[2]) +
								(pt[pp1 + vrr] * d[3])) * c[3];

						// Negative weights can push the sum outside 0..255, so it is clamped
						// before the byte cast.
						pl[i] = (byte)Math.Max(0.0, Math.Min(result, 255.0));
					}
					else
					{
						// Without interpolation, the nearest lower sample is copied.
						double result = pt[row * vectorIncrement + col];
						pl[i] = (byte)Math.Max(0.0, Math.Min(result, 255.0));
					}
				}
			}
		}

		protected override void SetConnFileSave(bool start)
		{
			if (start)
			{
				var currentReferenceModes = _renderRecord.GetReferenceModes();
				// The loop starts at 1, so every reference mode except the first is flagged as
				// changed before the base starts saving.
				for (int i = 1; i < currentReferenceModes.Count; i++)
				{
					currentReferenceModes[i].SetParameter(RecordParams.IsInputChanged, true);
				}
			}

			base.SetConnFileSave(start);
		}

		protected override bool DrawSegmentsAndDiscontinuities(bool live, double startTime, double endTime)
		{
			// When not live, drawing stops at the current data-manager time even if a later end
			// was requested.
			if (live == false)
			{
				return base.DrawSegmentsAndDiscontinuities(
					false,
					startTime,
					Math.Min((double)_dataMgrTimeStamp, endTime));
			}

			return base.DrawSegmentsAndDiscontinuities(live, startTime, endTime);
		}

		protected override RunResult DrawSegment(
			double startTime,
			double endTime,
			SegmentCounter counter,
			int maxWidth)
		{
			// AutoIvc is re-read for every segment, overriding the value set through
			// SpecificSetDmrParam.
			AutoIvc = ModeRecords[0].GetParameter<bool>(
				RecordParams.AutoIvc);

			if (AutoIvc)
			{
				_AMMPoints = ModeRecords[0].GetParameter<DVector3D[]>(
					RecordParams.MamPoints);

				var length = ModeRecords[0].GetParameter<double>(
					RecordParams.AutoIvcMdLineLength);

				if (Math.Abs(length - AutoIvcMdLineLength) > 0.1)
				{
					this.ChangedParams(GraphTransformer.Init, RedrawAll.Yes);
				}

				AutoIvcMdLineLength = length;
			}

			var samples = _AMMPoints.Length;

			// Without points nothing is drawn, but the segment still reports OK.
			if (samples <= 0)
			{
				return RunResult.OK;
			}

			return base.DrawSegment(startTime, endTime, counter, maxWidth);
		}

		protected override bool Draw(bool live, double dmTimeStamp)
		{
			// Auto mode forces a full redraw and keeps the caller's live flag. All other modes
			// draw as live.
			if (_runMode == RunModeEnum.Auto)
			{
				_redrawAll.SetCurrent(true);
				return base.Draw(live, dmTimeStamp);
			}

			if (_runMode == RunModeEnum.Streaming)
			{
				// The first streaming draw anchors the live base time at the start of the input
				// buffer. Until data exists it returns false and retries on the next call.
				if (_needInitializeLiveBaseTime)
				{
					bool hasValue = this.GetIntersectionTimeInterval(out double startTime, out double _);
					if (!hasValue) return false;

					this.SetConnLiveTmBaseTime(startTime);
					_needInitializeLiveBaseTime = false;
				}
			}

			return base.Draw(true, dmTimeStamp);
		}

		protected override TimeMotionGraphTransformBase GenerateSwGraphTransformer()
		{
			return new MamGraphTransform();
		}
	}
}
