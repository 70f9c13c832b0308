/*
 * A filter stage that replaces each input frame's raw data with its tilt-to-center interpolated
 * form. It keeps a cache of VFusionInputFrame objects: a center frame, one per other input id, and
 * extra entries per id under the AdvC strategy, all built from mode-record parameters at a chosen
 * time stamp. The cache is rebuilt after enabling, after a geometry or input change, and at the
 * end of live setup. Execute sets up a zeroed output frame and splits the beams into _blocks
 * ranges. It runs one VFuTransformFilter per range through FilterInfo.Run, copies the result back
 * into the input frame, and disposes the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.ProcessUnits.DisplayLib.Common;
using Alsaren.DataManager;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Memory;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Utilities;
namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
	public sealed class VFusionInterpFProcessorImpl : Filter
	{
		/// <summary>
		/// One FilterInfo per beam block, reused for every frame.
		/// </summary>
		private readonly List<FilterInfo> _filterInfos = new List<FilterInfo>();
		private readonly int _blocks;
		private readonly List<VFusionInputFrame> _vFusionInputFramesCaches;
		private bool _debugMe = Infrastructure.ResourceManager.GetValue<bool>("DebugLog", "VFusionDebug", false);
		/// <summary>
		/// When this is 0 or less, no dump folder is created and _dumpFolder stays null.
		/// </summary>
		private int _totalDumpFrame;
		private readonly string _dumpFolder;
		private bool _initProcessing;
		private bool _needleEnhanceOn;
		private bool _isConvexProbe;
		public VFusionInterpFProcessorImpl(ImagePP imagePp):
			base(imagePp)
		{
			_vFusionInputFramesCaches = new List<VFusionInputFrame>();
			_initialized = false;
			ProcessUnitName = ProcessUnitNames.VFUTransformerFilter;
			_outputSampleType = (SampleTypeEnum)(SampleTypeEnumEx.VCell | SampleTypeEnumEx.VRaw);
			// Math.Max keeps at least one block even when the configured value is 0 or negative.
			_blocks = Math.Max(1, Infrastructure.ResourceManager.GetValue<int>("VFUTransformerFilter", "SyncBlocks", 1));
			for (int i = 0; i < _blocks; i++)
				_filterInfos.Add(new FilterInfo());
			_totalDumpFrame = Infrastructure.ResourceManager.GetValue<int>("FactoryDebug", "RealtimeVFUTransDumpFrames", -1); 
			if (_totalDumpFrame > 0)
			{
				_dumpFolder = Path.Combine("d:\\VFUDumpTemp", DateTime.Now.ToString("yyyy-MM-dd"));
				AlsarenDirectory.CreateDirectory(_dumpFolder);
			}
			// Registers the NeedleEnhancement parameter so that SetDmrParamImpl receives it.
			CommandEntries.Add(DataMgrHelper.Make<bool>(RecordParams.NeedleEnhancement));
		}

		 /// <summary>
		 /// The base is disposed first, then the cached frames, then the filter is disabled and
		 /// each block's FilterInfo is destroyed.
		 /// </summary>
		 protected override void Dispose(bool disposeMe)
		 {
		  	base.Dispose(disposeMe);
		  	if (disposeMe)
		  	{
		  		foreach (var vFusionInputFrame in _vFusionInputFramesCaches)
		  			vFusionInputFrame.Dispose();
		  		_vFusionInputFramesCaches.Clear();
		  		Disable();
		  		for (var i = 0; i < _filterInfos.Count; i++)
		  			_filterInfos[i].Destroy();
		  	}
		 }
		/// <summary>
		/// An optional unit with no frame processing returns false without enabling. Otherwise tilt
		/// and offset are reset to 0, and _initProcessing forces the next Execute to rebuild the
		/// cache.
		/// </summary>
		public override bool Enable()
		{
			if (ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Optional))
			{
				if (!FrameProcessing())
					return false;
			}
			OtvfTilt = 0;
			OtvfOffset = 0;
			base.Enable();
			// True only when both the Convex and the ProbeGuideLine parameters read false.
			_isConvexProbe = !_modeRecord.GetDirectValue<bool>(RecordParams.Convex, true, true)
				&& !_modeRecord.GetDirectValue<bool>(RecordParams.ProbeGuideLine, true, true);
			_initProcessing = true;
			return true;
		}

		/// <summary>
		/// With a non-Custom strategy and a recorded array, the offset is the last array entry
		/// below the frame time, or 0 when there is none. If a neighbouring input frame is found
		/// within maxDistance, its time replaces the frame time.
		/// </summary>
		private TimeStamp AdjustInitTime(Frame inputFrame, int maxDistance)
		{
			double effectiveOtvfOffset = 0; 
			var timeStamp = inputFrame.FrameTime;
			if (_modeRecord.GetParameter(RecordParams.OTVFStrategy, OTVFStrategy.Custom) != OTVFStrategy.Custom
			   && _modeRecord.TryGetParameter(RecordParams.OtvfTiltOffsetRecordTime, RecordParams.OtvfTiltOffsetRecordValues, out object obj) 
			   && obj is double[] otvfTiltOffsetRecordList)
			{
			  // find the most closest time for otvf's offset
			  effectiveOtvfOffset = otvfTiltOffsetRecordList.LastOrDefault(x => x < (double)timeStamp);
			}
			var tStamp = inputFrame.FindNeighbour(SearchTypeEnum.InputFrame, min:true, limit:maxDistance, effectiveOtvfOffset: effectiveOtvfOffset);
			if (tStamp != null)
			{
				Logger.ForceWriteLineIf(_debugMe, "VFu: change {0} to {1}.", timeStamp, tStamp.FrameTime);
				timeStamp = tStamp.FrameTime;
			}
			return timeStamp;
		}
		/// <summary>
		/// For a non-Custom strategy, ClearData marks the geometry as changed so that the cache is
		/// rebuilt later.
		/// </summary>
		protected override void CallbacksFromInterval(DataManageMessage m)
		{
			base.CallbacksFromInterval(m);
			if (m.Description == UpdateIdEnum.ClearData)
			{
				if (_modeRecord.GetParameter(RecordParams.OTVFStrategy, OTVFStrategy.Custom) != OTVFStrategy.Custom)
				{
					_geometryChanged = true;
				}
			}
		}
		/// <summary>
		/// Returns early while frames are being processed. The cache is rebuilt at
		/// TimeStamp.LastTime, and the flags are cleared only if every cached frame initializes.
		/// </summary>
		protected internal override void DMC_OnLiveSetupEnd()
		{
			base.DMC_OnLiveSetupEnd();
			if (FrameProcessing())
				return;
			if (_geometryChanged)
			{
				var startTimeStamp = TimeStamp.LastTime;
				// old frames are thrown away
				InitializeVFusionInputFramesCaches(startTimeStamp);
				var gridSize = _modeRecord.RawInput.GetGridSize(startTimeStamp);
				var isInit = true;
				double radiusConvex = 0;
				foreach (var vFusionInputFrame in _vFusionInputFramesCaches)
				{
					_modeRecord.TryGetParameter(vFusionInputFrame.DataId, RecordParams.ProbeOpeningDeg, ref radiusConvex, startTimeStamp);
					// Uses the cache count, which includes any extra AdvC entries. For example,
					// with 5 cached frames, only DataId 4 and DataId 2 can get needle enhancement.
					var expNe = _isConvexProbe && _needleEnhanceOn && (vFusionInputFrame.DataId == _vFusionInputFramesCaches.Count - 1 || vFusionInputFrame.DataId == _vFusionInputFramesCaches.Count / 2);

					if (vFusionInputFrame.Initialize(_modeRecord, radiusConvex, vFusionInputFrame.DataId, gridSize, startTimeStamp, expNe)
						!= ProcessStatus.ProcessSucceed)
						isInit = false;
					Logger.ForceWriteLine("VFusionInterp-0, gridSize:{0}", gridSize);
				}
				if (isInit)
				{
					_geometryChanged = false;
					_initProcessing = false;
				}
			}
		}
		public double OtvfTilt { get; set; }
		public double OtvfOffset { get; set; }
		/// <summary>
		/// Returns the input unchanged when it is already at this process level, and returns null
		/// when PreExecute fails.
		/// </summary>
		protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
		{
			var context = ServiceManager.Instance.GetService<IRuntimePerformance>();
			const bool debugme = false;
			var preExecute = PreExecute(dmTimeStamp, out var changed, out var initResult, getInput);
			Logger.ForceWriteLineIf(debugme, "VFusionInterp-1");
			if (preExecute && _inputFrame.ProcessLevel == ProcessLevel)
				return _inputFrame;
			if (!preExecute)
				return null;
			var gridSize = _inputFrame.GridSize;
			var outGridSize = gridSize;
			
			// Equivalent to initResult || _initProcessing || _geometryChanged || changed.
			if (!(!initResult && !_initProcessing) || _geometryChanged || changed)
			{
				var timeStamp = AdjustInitTime(_inputFrame, 10);
				// Tilt and offset are kept only under AdvC and are cleared for every other
				// strategy.
				if (_modeRecord.GetParameter(RecordParams.OTVFStrategy, OTVFStrategy.Custom, _inputFrame.FrameTime) != OTVFStrategy.AdvC)
					OtvfTilt = OtvfOffset = 0;
				InitializeVFusionInputFramesCaches(timeStamp);
				var isInit = true;
				double radiusConvex = 0;
				foreach (var vFusionInputFrame in _vFusionInputFramesCaches)
				{
					_modeRecord.TryGetParameter(vFusionInputFrame.DataId, RecordParams.ProbeOpeningDeg, ref radiusConvex, timeStamp);
					var expNe = _isConvexProbe && _needleEnhanceOn && (vFusionInputFrame.DataId == _vFusionInputFramesCaches.Count - 1 || vFusionInputFrame.DataId == _vFusionInputFramesCaches.Count / 2);
					if (vFusionInputFrame.Initialize(_modeRecord, radiusConvex, vFusionInputFrame.DataId, gridSize, timeStamp, expNe)
						!= ProcessStatus.ProcessSucceed)
						isInit = false;
					Logger.ForceWriteLineIf(debugme, "VFusionInterp-2, gridSize:{0}", gridSize);
				}
				if (isInit)
				{
					_initProcessing = false;
				}
			}
			// During cine looping the input passes through without interpolation, and the geometry
			// flag is still cleared.
			var disable = _modeRecord.GetParameter(RecordParams.CineFrameLooping, false);
			if (disable)
			{
				_geometryChanged = false;
				return _inputFrame;
			}
			var timeStam = _inputFrame.FrameTime;
			var outputFrame = SetupOutputFrame(timeStam, outGridSize, _outputSampleType);
			// Zeroing leaves any sample that no block writes as 0.
			NativeMemory.MemZero(outputFrame.FrameAddress(), outputFrame.AllocatedSize());
			if (outputFrame == null) return null;
			Logger.ForceWriteLineIf(debugme, "VFusionInterp-3");
			// Fails when no cached frame matches the DataId and the current tilt. The output is
			// then disposed and null is returned.
			var result = ProcessFrame(_inputFrame, outputFrame);
			Logger.ForceWriteLineIf(debugme, "VFusionInterp-4");
			if (result == false)
			{
				outputFrame.Dispose();
				return null;
			}
			VerifyHeap(outputFrame, "VerifyHeap 20");
			ReplaceRawInputFrame(_inputFrame, outputFrame);
			Logger.ForceWriteLineIf(debugme, "VFusionInterp-5");
			_geometryChanged = false;
			return _inputFrame;
		}
		/// <summary>
		/// When a frame buffer exists, the copy and the level update happen under its SyncRoot so
		/// that other holders of that lock see both at once. The output is disposed on both paths.
		/// </summary>
		static void ReplaceRawInputFrame(Frame inputFrame, Frame outputFrame)
		{
			if (inputFrame.FrameBuffer == null)
			{
				inputFrame.CopyFrameData(outputFrame);
				inputFrame.ProcessLevel = outputFrame.ProcessLevel;
			}
			else
			{
				lock (inputFrame.FrameBuffer.SyncRoot)
				{
					inputFrame.CopyFrameData(outputFrame);
					inputFrame.ProcessLevel = outputFrame.ProcessLevel;
				}
			}
			outputFrame.Dispose();
		}

		protected override Frame SetupOutputFrame(TimeStamp dmTimeStamp, IVector3D gridSize, SampleTypeEnum sampleType)
		{
			var outputFrame = base.SetupOutputFrame(dmTimeStamp, gridSize, sampleType);
			// The output takes its profile from the current input frame.
			outputFrame.CopyProfile(_inputFrame);
			return outputFrame;
		}
		protected override ProcessMgr.ParamResult GetDmrParamImpl(DataModelBase dataModelBase, RecordParams paramName, out object param)
		{
			param = null;
			return ProcessMgr.ParamResult.InvalidPara;
		}
		/// <summary>
		/// Looks up the cached frame by DataId and by exact equality of the double OtvfTilt. The
		/// beams are then split into _blocks ranges, each range gets its own VFuTransformFilter,
		/// and all blocks run together through FilterInfo.Run.
		/// </summary>
		private bool ProcessFrame(Frame inputFrame, Frame outputFrame, bool iqData = false)
		{
			var vFusionInputFrame = _vFusionInputFramesCaches.Find(x => x.DataId == inputFrame.DataId && x.OtvfTilt == OtvfTilt);
			if(vFusionInputFrame == null)
				return false;
			var size = outputFrame.GridSize;
			var blocksSplit = new List<AsyncBlock>();
			AsyncBlock.Seperate(blocksSplit, 0, _blocks, size.Beams, false);
			for (var i = 0; i < _blocks; i++)
			{
				var scan = new VFuTransformFilter(vFusionInputFrame, inputFrame.FrameTime, inputFrame.FramePtr(),
					inputFrame.VectorIncrement,  outputFrame.FramePtr(),
					blocksSplit[i].Start(), blocksSplit[i].End(), iqData: iqData);
				_filterInfos[i].Initialize(scan);
			}
			FilterInfo.Run(_filterInfos);
			return true;
		}
		/// <summary>
		/// Only NeedleEnhancement is accepted, and its value is cast to bool. Every other parameter
		/// is rejected.
		/// </summary>
		protected override ProcessMgr.ParamResult SetDmrParamImpl(DataModelBase dataModelBase, RecordParams paramName, object param)
		{
			if (paramName == RecordParams.NeedleEnhancement)
			{
				_needleEnhanceOn = (bool)param;
				return ProcessMgr.ParamResult.Success;
			}
			return ProcessMgr.ParamResult.InvalidPara;
		}
		/// <summary>
		/// Disposes and rebuilds the cache, with the center frame first. centerId is 0 unless the
		/// strategy is Adv in a CBISync mode, where it is 13 or 16 depending on SplitXindenImage.
		/// </summary>
		private void InitializeVFusionInputFramesCaches(TimeStamp timeStamp)
		{
			_vFusionInputFramesCaches.ForEach(x => x.Dispose());
			_vFusionInputFramesCaches.Clear();
			var otvfStrategy = _modeRecord.GetParameter(RecordParams.OTVFStrategy, OTVFStrategy.Custom, timeStamp, ParamCategoryEnum.Both);
			var centerId = 0; // default center line id
			if (otvfStrategy == OTVFStrategy.Adv && (_modeRecord.ModeName == N.CBISync || _modeRecord.ModeName == N.UltrafastCBISync))
			{
				var splitXinden = _modeRecord.Record.GetParameter(ParamCategoryEnum.Both, RecordParams.SplitXindenImage, true);
				if (splitXinden)
				{
				  centerId = 13;
				}
				else
				{
				  centerId = 16;
				}
			}
		  var vFusionInputFrame = new VFusionInputCenterFrame(centerId);
			_vFusionInputFramesCaches.Add(vFusionInputFrame);
			var vFusionAdaptiveParms = new List<double>();
			var vFusionOtvfParms = new List<double>();
			var vFusionParms = new List<double>();
			// This stays 1 except under AdvC, where it is read from the record with a default of
			// 3.
			int parmsPerInputFrame = 1;
			if (otvfStrategy == OTVFStrategy.AdvC)
			{
				var parms = _modeRecord.GetParameter(RecordParams.adaptiveVFusionOccurRecordFrequency, Array.Empty<double>(), timeStamp);
				var otvfParms = _modeRecord.GetParameter(RecordParams.adaptiveVFusionOtvfRecordFrequency, Array.Empty<double>(), timeStamp);
				foreach (double parm in parms)
					vFusionAdaptiveParms.Add(parm);
				foreach (double otvfParm in otvfParms)
					vFusionOtvfParms.Add(otvfParm);
				parmsPerInputFrame = _modeRecord.GetParameter(RecordParams.adaptiveVFusionOccurs, 3, timeStamp);
			}
			else if (otvfStrategy == OTVFStrategy.Adv)
			{
				var parms = _modeRecord.GetParameter(RecordParams.adaptiveVFusionCoreRecordFrequency, Array.Empty<double>(), timeStamp);
				foreach (double parm in parms)
					vFusionParms.Add(parm);
			}

			// Each id other than the center gets one frame. Under Adv the offset index is id -
			// centerId, and out-of-range indices give 0. For example, with centerId 13, id 15 uses
			// index 2 and id 10 gets 0.
			foreach (var id in _modeRecord.GetTotalInputIds())
			{
				if (id != vFusionInputFrame.DataId)
				{
					if (otvfStrategy == OTVFStrategy.AdvC)
						_vFusionInputFramesCaches.Add(new VFusionInputFrame(
							id, vFusionAdaptiveParms[id * parmsPerInputFrame],vFusionOtvfParms[0], vFusionInputFrame));
					else if (otvfStrategy == OTVFStrategy.Adv) 
					{
						_vFusionInputFramesCaches.Add(new VFusionInputFrame(
							id, 0, id - centerId >= 0 && vFusionParms.Count > (id - centerId) ? vFusionParms[id - centerId] : 0, vFusionInputFrame));
					}
					else
						_vFusionInputFramesCaches.Add(new VFusionInputFrame(id, 0, 0, vFusionInputFrame));
				}
				// Adds entries only when parmsPerInputFrame is above 1, and also does so for the
				// center id. For example, with 3 per frame, id 2 adds two entries with adaptive
				// indices 7 and 8 and otvf indices 7 and 8 modulo the list count.
				for (int i = 1; i < parmsPerInputFrame; i++)
					_vFusionInputFramesCaches.Add(new VFusionInputFrame(
						id, vFusionAdaptiveParms[id * parmsPerInputFrame + i], vFusionOtvfParms[(id * parmsPerInputFrame + i) % vFusionOtvfParms.Count], vFusionInputFrame));
			}
			// Every cached frame receives the same otvf list, which is empty unless the strategy
			// is AdvC.
			foreach (VFusionInputFrame vFusionFrame in _vFusionInputFramesCaches)
				vFusionFrame.UpdateOtvfAngles(vFusionOtvfParms);
		}
		/// <summary>
		/// Frame events are ignored.
		/// </summary>
		protected override void DMC_FrameEvent(DataManageMessage m) {}
	}
}
