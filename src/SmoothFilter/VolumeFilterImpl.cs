/*
 * Builds 3D volumes out of a stream of 2D frames. Each frame is filtered for speckle and written
 * into its slot of an output volume; a plain single-slice extraction is also possible. Execute
 * takes the input frame and, on the first frame, runs GridSizeInit to size the volume and records
 * the sweep start position and direction. ProcessFrame then dispatches on _filterMode to
 * DoVolumeGeneration (the 3D or 4D path, chosen by _scanFourD), DoSlicing or DoVolumeSweep. The
 * generation paths map each frame's signed volume location to a slot and insert it inline or on
 * AsyncTaskManager workers that borrow a filter pair from the pools. When the last location
 * arrives, they wait for the workers and call CompleteVolume, which hands _localOutputFrame on.
 * SetLinkOptions chooses the mode and connection type that Enable and every later frame read, and
 * _localOutputFrame is shared with the workers under _outFrameLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.UtilityService;
using Alsaren.Models.Base;
using Alsaren.ProcessUnits.DisplayLib.Common;
using Alsaren.ProcessUnits.DisplayLib.DopActivitor;
using Alsaren.ProcessUnits.DisplayLib.ThreeDDisp;
using Alsaren.ProcessUnits.DisplayLib;
using ParamResult = ProcessMgr.ParamResult;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
   /// <summary>
   /// Process unit holding one volume under construction at a time, plus the filters and worker
   /// pool used to fill it.
   /// </summary>
   public class VolumeFilterImpl : Filter
   {
      /// <summary>
      /// Set by SetLinkOptions when none of the 3D option flags is present; it routes
      /// DoVolumeGeneration to the continuous 4D path, and nothing in this class sets it back to
      /// false.
      /// </summary>
      private bool _scanFourD = false;
      /// <summary>
      /// When true, the 3D path keeps slot numbers in arrival order instead of mirroring them by
      /// the start sweep position.
      /// </summary>
      private bool _scanFree3D = false;
      /// <summary>
      /// One byte per volume slot, where 1 means the slot is already filled in the current 3D
      /// volume; GridSizeInit resizes it to _framesPerVolume and a new volume clears it.
      /// </summary>
      private byte[] _framesInsertedIntoVolume;
      /// <summary>
      /// True until Execute has handled the first frame after construction, Disable or a flush;
      /// that first frame triggers grid sizing and direction capture.
      /// </summary>
      private bool _firstFrame;
      /// <summary>
      /// For generation modes this is the input's X and Y with Z equal to _framesPerVolume, so
      /// every slot holds one full input frame.
      /// </summary>
      private IVector3D _outputGridSize;
      private readonly NativeArray _aoOutputFrameData = new NativeArray(0);
      private readonly NativeArray _smoothOutputFrameData = new NativeArray(0);
      /// <summary>
      /// Slot count of a volume, taken from a forced value, the ImageAngle count, the input's
      /// VIS_TotalFrameCount, or 8 as a fallback.
      /// </summary>
      private int _framesPerVolume;
      /// <summary>
      /// Signed location of the previous 4D frame, with 0 meaning none yet; it is used to detect
      /// skipped, repeated or reversed locations.
      /// </summary>
      private int _prevVolumeLocation;
      /// <summary>
      /// In the 3D path, once this is true every further frame is ignored until Disable or Enable
      /// clears it; in the 4D path it only gates StoreInput.
      /// </summary>
      private bool _firstVolumeComplete;
      private FilterMode _filterMode;
      /// <summary>
      /// Volume currently being filled; it is replaced when a location of plus or minus 1 arrives
      /// and is nulled, without disposal, by CompleteVolume.
      /// </summary>
      protected Frame _localOutputFrame;
      /// <summary>
      /// Guards the IsFree flags of both filter pools, so that checking a flag and claiming the
      /// filter happen as one step.
      /// </summary>
      private readonly object _process = new object();
      /// <summary>
      /// Serialises disposal of _localOutputFrame against row copies into a volume made by worker
      /// threads in deNoise.
      /// </summary>
      private readonly object _outFrameLock = new object();
      /// <summary>
      /// Blend weight from PersistenceLevel; it is used only when inserting Flow3DFrames input.
      /// </summary>
      private double _persistence;
      /// <summary>
      /// Slice index used in slicing mode, clamped into 0..Z-1 of the input grid.
      /// </summary>
      private int _imageNo;
      /// <summary>
      /// Frame rate passed to the STIC split; DoSticSplitVolume logs an error when it is below 50.
      /// </summary>
      private double _inputFrameRate;
      /// <summary>
      /// SpeckleFilterEnhancement stages a new value here; Changed and DoTransaction detect and
      /// apply it once, and Current supplies the block string whose prefix picks the filter kind.
      /// </summary>
      private ProcessUnitParam<string> _speckleFilterParamSet;
      /// <summary>
      /// True unless the Axial_ImageManip option is present; every use of _axialFilter is gated on
      /// it.
      /// </summary>
      private bool _aoAllowed;
      private DynamicRangeControlMsg _axialFilter;
      private IVSpeckle1Filter _Vspeckle1Filter;
      private IVspeckleNcdFilter _ncdFilter;
      /// <summary>
      /// When set by configuration, each slice is overwritten with synthetic data by GenSimData
      /// before the STIC split.
      /// </summary>
      private readonly bool _sticSimu;
      private ISpatialFilterAlgorithm _smoothFilter;
      private ImagelutProxy _imgLutProxy;
      private bool _storeInput;
      private int _storeIndex;
      bool _realTimeProcess = false;
      /// <summary>
      /// When set by configuration, a 3D volume whose location-1 frame was missed is started at
      /// location 2 instead of waiting for the next sweep.
      /// </summary>
      readonly bool _addMissedFirstFrameFor3DMode;
      private ConnectionTypeEnum _inputConnectionType;
      /// <summary>
      /// Read on the first frame; a positive value keeps slot order, while zero or negative mirrors
      /// it, so that location 1 lands in the last slot.
      /// </summary>
      private int _startSweepPos;
      /// <summary>
      /// Direction of the first frame, 1 for a positive location and 2 for a negative one;
      /// InvalidVolumeDirection means it has not been captured since Enable.
      /// </summary>
      private int _initial3DVolumeDirection;
      private const int InvalidVolumeDirection = -100;
      /// <summary>
      /// Set when a frame was handed to VSpeckleAndInsertFrameIntoVolume or a worker, telling
      /// Execute not to dispose it, because that code disposes it instead.
      /// </summary>
      private bool _concurrencyProcess;
      /// <summary>
      /// Per-thread NCD filters, one per worker thread, so that concurrent inserts do not share one
      /// filter instance.
      /// </summary>
      private readonly NcdFilterInfo[] _ncdFilters;
      /// <summary>
      /// Per-thread VSpeckle1 filters, sized the same as the NCD pool and claimed together with it.
      /// </summary>
      private readonly VspeckleFilterInfo[] _vspeckle1Filters;
      private readonly AsyncTaskManager _asyncTaskManager;
      /// <summary>
      /// When true, 3D inserts run inline and each filtered frame is also copied into a new frame
      /// of the processing output.
      /// </summary>
      readonly bool _displayAfterVSpeckle;

      public VolumeFilterImpl(ProcessUnitId name, ImagePP imagePp)
         : base(imagePp)
      {
         // Configuration flag that makes the 4D path call StoreInput until the first volume
         // completes.
         _storeInput = ResourceManager.GetValue<bool>("FactoryDebug", "StoreInput4D", false);
         InitializeCommands();
         _filterMode = FilterMode.VolumeGeneration;
		 _framesInsertedIntoVolume = new byte[] { };
         ProcessUnitName = name;
         _firstFrame = true;
         _smoothFilter = DopActivitor.Alg.SpatialFilterAlgorithm("LateralSmooth", ImagePPRes, string.Empty);
         // Block counts below 1 are raised to 1; for example, a configured 0 becomes 1, so each
         // filter proxy gets at least one block.
         int syncBlocks = ResourceManager.GetValue<int>("VSpeckle-3D", "SyncBlocks", 1);
         if (syncBlocks < 1)
            syncBlocks = 1;
         int ncdSyncBlocks = ResourceManager.GetValue<int>("VSpeckle-3D", "NcdSyncBlocks", 1);
         if (ncdSyncBlocks < 1)
            ncdSyncBlocks = 1;

         _Vspeckle1Filter = DopActivitor.Alg.VSpeckle1FilterProxy(syncBlocks, ImagePPRes);
         _ncdFilter = DopActivitor.Alg.VspeckleNcdFilterProxy(ncdSyncBlocks, ImagePPRes);

         _sticSimu = ResourceManager.GetValue<bool>("STIC-Simu", "EnableSimu", false);

         // The pool size equals the task manager's thread limit (default 3), so each running
         // worker can usually claim its own filter pair.
         int maxthreads = ResourceManager.GetValue<int>("PostProcessing", "InParallelTissueMaxThreads", 3);
         _asyncTaskManager = new AsyncTaskManager("DoVolumeGeneration4D", maxthreads);
         _ncdFilters = new NcdFilterInfo[maxthreads];
         _vspeckle1Filters = new VspeckleFilterInfo[maxthreads];
         // Every pool slot gets its own proxy built with the same block count as the shared
         // filter, so pooled and shared filters are configured alike.
         for (int i = 0; i < _ncdFilters.Length; i++)
         {
            if (_ncdFilters[i] == null)
            {
               _ncdFilters[i] = new NcdFilterInfo(DopActivitor.Alg.VspeckleNcdFilterProxy(ncdSyncBlocks, ImagePPRes), true);
            }
         }

         for (int i = 0; i < _vspeckle1Filters.Length; i++)
         {
            if (_vspeckle1Filters[i] == null)
            {
               _vspeckle1Filters[i] = new VspeckleFilterInfo(DopActivitor.Alg.VSpeckle1FilterProxy(syncBlocks, ImagePPRes), true);
            }
         }

         // With this set, Enable returns false whenever FrameProcessing() is false.
         RealtimeOnly = true;
         // The remaining configuration reads feed readonly fields, so they are fixed for the life
         // of the instance.
         _displayAfterVSpeckle = ResourceManager.GetValue<bool>("SmoothFilter", "DisplayAfterVSpeckle", false);
         _addMissedFirstFrameFor3DMode = ResourceManager.GetValue<bool>("SmoothFilter", "AddMissedFirstFrameFor3DMode", false);
      }

      // virtual to allow override of this very basic and unclear behavior in test
      protected virtual void CompleteVolume()
      {
         // Does nothing when no volume is being built; otherwise a stitched volume is first split
         // by STIC, and the success flag is raised as SticSplitDone.
         if (_localOutputFrame != null)
         {
            if (_filterMode == FilterMode.VolumeStitching)
            {
                bool success = DoSticSplitVolume(_localOutputFrame);
                _record.Raise(UpdateIdEnum.SticSplitDone, success);
            }

            // The raw input is told the output counts as one frame and is given the output mode
            // and grid size before FinishFrameProcessing passes the volume on.
            _modeRecord.RawInput.SetParameter<int>(RecordParams.VIS_TotalFrameCount, 1);
            _modeRecord.RawInput.SetParameter<ModeType>(RecordParams.ModeType, _outputProcessCache.ModeType);
            _modeRecord.RawInput.SetParameter<IVector3D>(RecordParams.GridSize, _localOutputFrame.GridSize);
            FinishFrameProcessing(_localOutputFrame, true);
            _record.Raise(UpdateIdEnum.VolumeCompleted, 0);
            // The field is nulled without disposal, so a later ReleaseLocalOutputFrame cannot
            // dispose the volume that was just handed on.
            _localOutputFrame = null;
         }
      }

      public override void Disable()
      {
         // Clears per-run state so that the next Execute acts as a first frame and a new volume
         // starts from scratch.
         base.Disable();
         _firstFrame = true;
         _firstVolumeComplete = false;
         _aoOutputFrameData.Dispose();
         _smoothOutputFrameData.Dispose();
         _persistence = 0;
         _imageNo = 0;
         _inputFrame = null;
         // Besides disposing the partial volume, this also asks the task manager to cancel queued
         // inserts.
         ReleaseLocalOutputFrame();
         if (_axialFilter != null)
         {
            _axialFilter.Clear();
         }
         // Resets every slot flag; the array keeps its length until GridSizeInit resizes it.
         System.Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
         if (_imgLutProxy != null)
         {
            // The LUT proxy is recreated by the next Enable.
            _imgLutProxy.Dispose();
            _imgLutProxy = null;
         }
      }

      protected override void Dispose(bool disposeMe)
      {
         base.Dispose(disposeMe);
         if (disposeMe)
         {
            // _aoAllowed is cleared under the same _mutex that ProcessFrame takes, so once this
            // block ends ProcessFrame no longer touches the axial filter being disposed.
            lock (_mutex)
            {
               _aoAllowed = false;
               if (_axialFilter != null)
               {
                  _axialFilter.Dispose();
                  _axialFilter = null;
               }
               _smoothFilter.Dispose();
               _smoothFilter = null;
            }
            // Disable runs after the axial and smooth filters are gone; it only touches buffers,
            // the volume and the LUT proxy.
            Disable();

            _Vspeckle1Filter.Dispose();
            _Vspeckle1Filter = null;
            if (_ncdFilter != null)
            {
               _ncdFilter.Dispose();
               _ncdFilter = null;
            }
            // Queued tasks are cancelled before the pooled filters they would borrow are disposed.
            _asyncTaskManager.CancelAllTask();
            for (int i = 0; i < _ncdFilters.Length; i++)
            {
               if (_ncdFilters[i] != null)
               {
                  _ncdFilters[i].Dispose();
                  _ncdFilters[i] = null;
               }
            }

            for (int i = 0; i < _vspeckle1Filters.Length; i++)
            {
               if (_vspeckle1Filters[i] != null)
               {
                  _vspeckle1Filters[i].Dispose();
                  _vspeckle1Filters[i] = null;
               }
            }
         }
      }

      protected override void DMC_DynamicControl(ObjectBase a)
      {
         object answer;
         bool axiallyRotated = false;
        // The AxiallyRotated flag defaults to false when the record does not hold it.
        if (_modeRecord.TryGetParameter(RecordParams.AxiallyRotated, out answer)) axiallyRotated = (bool) answer;

         // Non-short-circuit & on two bools; when both are true, the next ProcessFrame
         // reinitialises the axial filter.
         if (_aoAllowed & axiallyRotated)
         {
            _geometryCallback = true;
         }
      }

      protected override void DMC_Flush(bool what)
      {
         // Resetting the previous location makes the 4D continuity checks start fresh, and
         // _firstFrame forces grid sizing to be redone on the next frame.
         _prevVolumeLocation = 0;
         _inputFrame = null;
         ReleaseLocalOutputFrame();
         _firstFrame = true;
         base.DMC_Flush(what);
      }


      private bool DoSlicing(Frame inputFrame)
      {
         // Copies slice _imageNo of the input into a new output frame and completes it at once;
         // the result is always true.
         ExtractImage(inputFrame, inputFrame.FrameTime, _outputGridSize, _imageNo);
         return true;
      }

      private bool DoSticSplitVolume(Frame inputFrame)
      {
         //STIC Split Algrithm Debug
         var framePointer = inputFrame.FramePtr();
         // Each Z slice is VectorIncrement times Y bytes; for example 256 x 128 gives 32768, so
         // slice 3 starts at offset 98304.
         var inputGridSize = inputFrame.GridSize;
         var dataWidth = inputFrame.VectorIncrement;
         var slicesize = dataWidth * inputGridSize.Y;

         IntPtr[] npSlices = new IntPtr[inputGridSize.Z];
         for (int n = 0; n < inputGridSize.Z; n++)
         {
            npSlices[n] = framePointer + (n * slicesize);

            //For Simulation test, get the edge of the image
            if( _sticSimu)
               GenSimData(npSlices[n], dataWidth, inputGridSize.Y, n, _inputFrameRate);
         }

         // A low frame rate is only logged; the split still runs.
         Logger.WriteLineErrorIf(_inputFrameRate < 50, "STIC, Input Frame Rate is too low!");
         
         double capTime = 0.0;
         // The native split receives one pointer per slice and returns counts, heart rate, capture
         // time and three unmanaged int arrays.
         var sticStatus = SticInterop.PIA_Stic_SplitVolume(npSlices, (uint)dataWidth, (uint)inputGridSize.Y, (uint)inputGridSize.Z, _inputFrameRate, out capTime);
         _modeRecord.SetParameter<int>(RecordParams.STIC_Num_Vols_Post, (int)sticStatus.NumOfVols);
         _modeRecord.SetParameter<int>(RecordParams.STIC_Num_Slices_Post, (int)sticStatus.NumOfSlices);
         _modeRecord.SetParameter<int>(RecordParams.STIC_Current_Heart_Rate, (int)sticStatus.HeartRate);

         // The resorted index and composition arrays hold NumOfVols times NumOfSlices ints each;
         // the max-info array holds 4.
         int[] stic_re_order = new int[sticStatus.NumOfVols * sticStatus.NumOfSlices];
         Marshal.Copy(sticStatus.STICResortedIndex, stic_re_order, 0, stic_re_order.Length);

         _modeRecord.SetParameter<int[]>(RecordParams.STIC_Resorted_Index, stic_re_order);
         int[] arraycompositionMaxInfo = new int[4];
         Marshal.Copy(sticStatus.STICCompositionMaxInfo, arraycompositionMaxInfo, 0, arraycompositionMaxInfo.Length);
         _modeRecord.SetParameter(RecordParams.STIC_CompositionMaxInfo, arraycompositionMaxInfo);

         int[] arraycompositionInfo = new int[sticStatus.NumOfVols * sticStatus.NumOfSlices];
         Marshal.Copy(sticStatus.STICCompositionInfoPtr, arraycompositionInfo, 0, arraycompositionInfo.Length);
         _modeRecord.SetParameter<int[]>(RecordParams.STIC_Composition_Info_PtrList, arraycompositionInfo);

         // The return value reflects only the status; the record parameters above are written
         // whether the split succeeded or not.
         bool result = sticStatus.Status == SticInterop.SticAlgorithmResult.ExecuteStatus.SUCCESS;

         // The unmanaged arrays are freed only after they have been copied into managed arrays,
         // and each pointer is zeroed after freeing.
         if (sticStatus.STICResortedIndex != IntPtr.Zero)
         {
            Marshal.FreeCoTaskMem(sticStatus.STICResortedIndex);
            sticStatus.STICResortedIndex = IntPtr.Zero;
         }
        
         if (sticStatus.STICCompositionInfoPtr != IntPtr.Zero)
         {
            Marshal.FreeCoTaskMem(sticStatus.STICCompositionInfoPtr);
            sticStatus.STICCompositionInfoPtr = IntPtr.Zero;
         }
         
         if (sticStatus.STICCompositionMaxInfo != IntPtr.Zero)
         {
            Marshal.FreeCoTaskMem(sticStatus.STICCompositionMaxInfo);
            sticStatus.STICCompositionMaxInfo = IntPtr.Zero;
         }

         _modeRecord.SetParameter<double>(RecordParams.STIC_Captured_Time, capTime);
         // The capture time is applied to _localOutputFrame, which CompleteVolume also passes in
         // as inputFrame.
         _localOutputFrame.SetVolumnTime(new TimeStamp(capTime));
        

         return result;
      }

      private bool DoVolumeGeneration(Frame inputFrame)
      {
         // The 4D path builds volumes continuously, while the 3D path stops after one volume.
         bool inFullSweepMode = _scanFourD;
         bool result;
         if (inFullSweepMode)
            result = DoVolumeGeneration4D(inputFrame);
         else
            result = DoVolumeGeneration3D(inputFrame);
         return result;
      }

      /// <summary>
      /// Create 3D volume from input frame that is 3D source image.
      /// </summary>
      /// <param name="inputFrame"></param>
      /// <returns></returns>
      private bool DoVolumeGeneration3D(Frame inputFrame)
      {
         // Only one 3D volume is built; after it completes, every frame returns true without work
         // until Disable or Enable.
         if (_firstVolumeComplete) return true;

         // The location is signed, 1..N by magnitude, with its sign giving sweep direction; 0
         // means the frame belongs to no volume and discards any partial one.
         int volumeLocation = inputFrame.GetVolumeLocation();
         if (volumeLocation == 0)
         {
            ReleaseLocalOutputFrame();
            return true;
         }

         //run mode replay freeze need complete volume
         if (_runMode == RunModeEnum.Normal)
         {
            int volumeDirection = volumeLocation < 0 ? 2 : 1;

            // Location plus or minus 1 starts a volume: it publishes the direction, drops any
            // partial volume, clears the slot flags and allocates a fresh frame.
            if (System.Math.Abs(volumeLocation) == 1)
            {
               _renderRecord.SetParameter(ParamCategoryEnum.Generic_Display_Runtime, RecordParams.ComputedVol3Direction, volumeDirection, inputFrame.FrameTime);
               ReleaseLocalOutputFrame();
               System.Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
               _localOutputFrame = _outputProcessCache.CreateFrame(inputFrame.FrameTime, _outputGridSize, _outputSampleType);
               if (_localOutputFrame == null)
               {
                  Logger.WriteLineError("{0} failed to create local output frame.", ProcessUnitName.Name);
                  // channel alignment needed for a new beginnging
                  _record.Raise(UpdateIdEnum.ChannelAlignment, true);
               }
            }
            // Recovery start when the first frame was missed: at location 2, with no volume yet
            // and the option enabled, a volume is started the same way as at location 1.
            if (System.Math.Abs(volumeLocation) == 2 && _localOutputFrame == null && _addMissedFirstFrameFor3DMode)
            {
               Logger.WriteLineError("Alex Check:  add missed first image (volumeLocation == 1) for 3D mode");
               _renderRecord.SetParameter(ParamCategoryEnum.Generic_Display_Runtime, RecordParams.ComputedVol3Direction, volumeDirection, inputFrame.FrameTime);
               ReleaseLocalOutputFrame();
               System.Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
               _localOutputFrame = _outputProcessCache.CreateFrame(inputFrame.FrameTime, _outputGridSize, _outputSampleType);
               if (_localOutputFrame == null)
               {
                  Logger.WriteLineError("{0} failed to create local output frame.", ProcessUnitName.Name);
                  // channel alignment needed for a new beginnging
                  _record.Raise(UpdateIdEnum.ChannelAlignment, true);
               }
            }

            // this can happen for example if acquire is first pressed in the middle of the sweep
            // it will take the first frame of a 3D volume acquired at the time to create a new volume
            // just skip such frame before any real volume is produced
            if (_localOutputFrame == null)
            {
               return false;
            }

            // A direction different from the first frame's ends generation. For example, a first
            // location of 3 gives direction 1, so a later location of -2 (direction 2) marks the
            // volume complete and discards it.
            if(_initial3DVolumeDirection != InvalidVolumeDirection && _initial3DVolumeDirection != volumeDirection)
            {
               _firstVolumeComplete = true;
               ReleaseLocalOutputFrame();
               _modeRecord.Raise(UpdateIdEnum.ChannelAlignment, true);
               return false;
            }

            // if volume comprises multiple grid slices they need to be created separately now
            // until then keep it simple
            if(System.Math.Abs(volumeLocation) <= _framesPerVolume)
            {
               // Slot mapping with N = 8: location 3 becomes 2, -3 becomes 5, -1 becomes 7 and -8
               // becomes 0. Unless scanning free 3D with a start position of zero or less, the
               // slot is then mirrored to N-fno-1, so 2 becomes 5.
               int fno = volumeLocation > 0 ? volumeLocation - 1 : volumeLocation + _framesPerVolume;
               if (!_scanFree3D)
                  fno = _startSweepPos > 0 ? fno : _framesPerVolume - fno - 1;

               // already covered in this volumelocation
               if (_framesInsertedIntoVolume[fno] == 1){ return true; }

               // A pending speckle setting is applied once here; only the frame that applies it
               // runs with levelChanged true.
               bool levelChanged = false;
               if (_speckleFilterParamSet.Changed())
               {
                  _speckleFilterParamSet.DoTransaction();
                  levelChanged = true;
               }
               var blockStr = _speckleFilterParamSet.Current ?? string.Empty;

               // Common case: the insert borrows a pooled filter pair, and that method disposes
               // the frame. Queued work reads _localOutputFrame when it runs, not when it is
               // queued.
               if (!levelChanged)
               {
                  _concurrencyProcess = true;
                  if(_displayAfterVSpeckle)
                     VSpeckleAndInsertFrameIntoVolume(inputFrame, fno, levelChanged, blockStr);
                  else
                     _asyncTaskManager.QueueUserWorkItem(
                        () => { VSpeckleAndInsertFrameIntoVolume(inputFrame, fno, levelChanged, blockStr); }
                     );
               }
               else
               {
                  // On a level change, queued inserts get up to 3 seconds to finish; the frame is
                  // then filtered inline with the shared filters so that the new level reaches
                  // every pool filter.
                  if (!_asyncTaskManager.CompletedAllTask(3))
                  {
                     Logger.WriteLineError("Tasks not complete in 3 seconds while level changed");
                  }
                  InsertFrameIntoVolume(inputFrame, _localOutputFrame, fno, _persistence, levelChanged, blockStr);
               }

               // The slot is marked as soon as the insert is dispatched, so a repeat of this
               // location is skipped even while its worker is still running.
               _framesInsertedIntoVolume[fno] = 1;
            }

            UpdateCountdown(_framesPerVolume, volumeLocation);       

            // At location N or beyond, the code waits for outstanding workers before completing,
            // so the volume is not handed on with slots still being written.
            if (System.Math.Abs(volumeLocation) >= _framesPerVolume)
            {
               _asyncTaskManager.CompletedAllTask(3);
               _firstVolumeComplete = true;
               CompleteVolume();

               // The flow map is cleared only when no flow mode is active in the record.
               if(!_modeRecord.Record.Modes.Any(x => x.Kind().IsFlow()))
               {
                  // clear the flow map at the beginning of a refresh, now that we know that the
                  // refresh frame is fully written into the volume
                  _record.Raise(UpdateIdEnum.ClearFlowMap, true);
               }
            }
         }

         return true;
      }

      /// <summary>
      /// Virtual function to be overriden in derived class
      /// (allows unit test to hijack the method)
      /// </summary>
      /// <param name="framesPerVolume"></param>
      /// <param name="volumeLocation"></param>
      virtual protected void UpdateCountdown(int framesPerVolume, int volumeLocation)
      {
         // Remaining seconds are (N minus location) divided by the frame rate, truncated. For N =
         // 40, location 10 and 15 fps this gives 2; location -10 gives 50/15 = 3.33, which becomes
         // 3.
         if (!_modeRecord.Record.Modes.Any(x => x.Kind().IsFlow()))
         {
            var frameRate = _modeRecord.GetParameter<float>(RecordParams.DataFrameRate);
            float timeForRemainder = (framesPerVolume - volumeLocation) / frameRate;
            _record.Raise(UpdateIdEnum.VolumeCountdown, (int)timeForRemainder);
         }
      }

      private void VSpeckleAndInsertFrameIntoVolume(
           Frame inputFrame, int fno, bool levelChanged,
           string blockStr)
      {
         bool hasNcdFilterFree = false;
         bool hasSpeckleFilterFree = false;
         // Both pools are searched separately; the insert is dropped only when neither has a free
         // entry.
         NcdFilterInfo ncdFilterInfo = FindFreeNcdFilter(ref hasNcdFilterFree);
         VspeckleFilterInfo vNcdFilterInfo = FindFreeSpeckleFilter(ref hasSpeckleFilterFree);

         // If only one pool has a free entry, the other lookup returns its entry 0, and that entry
         // is used here as well.
         if(!hasNcdFilterFree && !hasSpeckleFilterFree)
         {
            // Persistent frames are left to their owner; others are disposed here, because Execute
            // skips disposal when _concurrencyProcess is set.
            if (!inputFrame.ContainsFlag(FrameFlagsEnum.PersistentFrame))
            {
               inputFrame.Dispose();
            }

            Logger.ForceWriteLine("DoVolumeGeneration3D, Can't find Free Filter,will return");
            return;
         }

         InsertFrameIntoVolume(inputFrame, _localOutputFrame, fno, (float)_persistence, levelChanged, blockStr, ncdFilterInfo.NcdFilter, vNcdFilterInfo.Vspeckle1Filter);
         // The claimed entries are marked free again after the insert so that the next worker can
         // take them.
         ncdFilterInfo.IsFree = true;
         vNcdFilterInfo.IsFree = true;

         if (!inputFrame.ContainsFlag(FrameFlagsEnum.PersistentFrame))
         {
            inputFrame.Dispose();
         }
      }

      /// <summary>
      /// Create 4D volume from input frames that are 2D frames.
      /// SeeAlso: InsertFrameIntoVolume method.
      /// </summary>
      /// <param name="inputFrame"></param>
      /// <returns></returns>
      private bool DoVolumeGeneration4D(Frame inputFrame)
      {
         // Unlike the 3D path, this builds one volume per sweep indefinitely; location 0 discards
         // any partial volume.
         int volumeLocation = inputFrame.GetVolumeLocation();
         if (volumeLocation == 0)
         {
            ReleaseLocalOutputFrame();
            return true;
         }

         // Runs when frames are processed in real time or in Normal run mode; other frames only
         // update _prevVolumeLocation.
         if (FrameProcessing() || _runMode == RunModeEnum.Normal)
         {
            // A new volume starts at plus or minus 1; slot flags are not used on this path, so
            // nothing is cleared.
            if (System.Math.Abs(volumeLocation) == 1)
            {
               int volumeDirection = 1;
               if (volumeLocation < 0) volumeDirection = 2;
               _renderRecord.SetParameter(ParamCategoryEnum.Generic_Display_Runtime, RecordParams.ComputedVol3Direction, volumeDirection, inputFrame.FrameTime);
               ReleaseLocalOutputFrame();
               _localOutputFrame = _outputProcessCache.CreateFrame(inputFrame.FrameTime, _outputGridSize, _outputSampleType);
               if (_localOutputFrame == null)
               {
                  Logger.WriteLineError("{0} failed to create local output frame.", ProcessUnitName.Name);
                  // channel alignment needed for a new beginnging
                  _record.Raise(UpdateIdEnum.ChannelAlignment, true);
               }
               else
               {
                  if (ThreeDDispImpl.Debug4DVolumeUsage)
                  {
                     Logger.ForceWriteLine("Create 4d volume at:{0:x}, GridSize:{1}.", _localOutputFrame.FrameAddress().ToInt64(), _localOutputFrame.GridSize);
                  }
               }
            }

            // this can happen for example if acquire is first pressed in the middle of the sweep
            // it will take the first frame of a 4D volume acquired at the time to create a 4D volume
            // just skip such frame before any real volume is produced
            if (_localOutputFrame == null)
            {
               return false;
            }

            // these two lines of code deal with the beginning of a 4D volume, just an hour glass
            // ignore the movement in propeller to be consistent with the frame grabber behavior
            // when there is an abommalous interruption (likely due to noisy frame acquisition), a new beginning
            // are used

            // something miss to make frame grabber wrongly think it has come to a new beginning
            if (System.Math.Abs(volumeLocation) != 1 && _prevVolumeLocation != 0 && ((volumeLocation * _prevVolumeLocation) < 0))
            {
               ReleaseLocalOutputFrame();
               return true;
            }

            // something miss or something extra (or even more than 3 sectors moved)
            if (_prevVolumeLocation != volumeLocation)
            {
               // wrong1 is a same-sign step other than 1 (3 to 5); wrong2 is a restart at plus or
               // minus 1 when the previous location was not plus or minus N (6 to 1 with N = 8);
               // wrong3 is a location beyond N.
               bool wrong1 = ((volumeLocation * _prevVolumeLocation) > 0) && (System.Math.Abs(_prevVolumeLocation - volumeLocation) != 1);
               bool wrong2 = (System.Math.Abs(volumeLocation) == 1) && _prevVolumeLocation != 0 && (System.Math.Abs(_prevVolumeLocation) != _framesPerVolume);
               bool wrong3 = System.Math.Abs(volumeLocation) > _framesPerVolume;
               if (wrong1 || wrong2 || wrong3)
               {
                  Logger.WriteLineError("Volume4D, wrong volume location. prev:{0}, cur:{1}. wrong1:{2}, wrong2:{3}, wrong3: {4}", _prevVolumeLocation, volumeLocation, wrong1, wrong2, wrong3);

                  // Only wrong3 aborts; wrong1 and wrong2 are logged and the frame is still
                  // inserted into its slot.
                  if (wrong3) // Never expect this issue, skip it.
                  {
                     inputFrame.Dispose();
                     Logger.ForceWriteLine("DoVolumeGeneration4D failed as volumeLocation > _framesPerVolume");
                     return false;
                  }
               }
            }

            // Same slot mapping as the 3D path, but mirroring by start sweep position always
            // applies here.
            int frameLocationNo = volumeLocation > 0 ? volumeLocation - 1 : volumeLocation + _framesPerVolume;
            frameLocationNo = _startSweepPos > 0 ? frameLocationNo : _framesPerVolume - frameLocationNo - 1;

            if (!_firstVolumeComplete && _storeInput)
            {
               StoreInput(inputFrame, volumeLocation);
            }

            // As in the 3D path, a pending speckle setting forces this frame onto the inline,
            // all-filters path.
            bool levelChanged = false;
            if (_speckleFilterParamSet.Changed())
            {
               _speckleFilterParamSet.DoTransaction();
               levelChanged = true;
            }
            var blockStr = _speckleFilterParamSet.Current ?? string.Empty;

            if (!levelChanged)
            {
               _concurrencyProcess = true;
               // The volume is captured when the work is queued, so this frame is written into the
               // volume that was current then, even if the field is later replaced.
               Frame _outFrame = _localOutputFrame;
               _asyncTaskManager.QueueUserWorkItem(() =>
               {
                  bool hasNcdFilterFree = false;
                  bool hasSpeckleFilterFree = false;
                  NcdFilterInfo ncdFilterInfo = FindFreeNcdFilter(ref hasNcdFilterFree);
                  VspeckleFilterInfo vNcdFilterInfo = FindFreeSpeckleFilter(ref hasSpeckleFilterFree);
                  // When both pools are exhausted, the frame is disposed and dropped, leaving its
                  // slot unwritten for this sweep.
                  if (!hasNcdFilterFree && !hasSpeckleFilterFree)
                  {
                     inputFrame.Dispose();
                     Logger.ForceWriteLine("DoVolumeGeneration4D, Can't find Free Filter,will return");
                     return;
                  }

                  InsertFrameIntoVolume(inputFrame, _outFrame, frameLocationNo, (float)_persistence, levelChanged, blockStr, ncdFilterInfo.NcdFilter, vNcdFilterInfo.Vspeckle1Filter);
                  ncdFilterInfo.IsFree = true;
                  vNcdFilterInfo.IsFree = true;
                  // The worker disposes the input frame unconditionally, which is why Execute
                  // leaves it alone.
                  inputFrame.Dispose();
               });
            }
            else
            {
               if (!_asyncTaskManager.CompletedAllTask(3))
               {
                  Logger.WriteLineError("Tasks not complete in 3 seconds while level changed");
               }
               InsertFrameIntoVolume(inputFrame, _localOutputFrame, frameLocationNo, (float)_persistence, levelChanged, blockStr);
            }

			// if 4D volume is complete, then raise event
            if (System.Math.Abs(volumeLocation) == _framesPerVolume)
            {
               _asyncTaskManager.CompletedAllTask(3);
               _firstVolumeComplete = true;
               CompleteVolume();
            }
         }

         // Every frame that reaches this point becomes the reference for the next continuity
         // check.
         _prevVolumeLocation = volumeLocation;
         return true;
      }

      private VspeckleFilterInfo FindFreeSpeckleFilter(ref bool result)
      {
         // The lock is taken per entry, so two workers cannot claim the same filter; the first
         // free entry wins.
         for (int i = 0; i < _vspeckle1Filters.Length; i++)
         {
            lock (_process)
            {
               if (_vspeckle1Filters[i].IsFree)
               {
                  _vspeckle1Filters[i].IsFree = false;
                  result = true;
                  return _vspeckle1Filters[i];
               }
            }
         }

         // When no entry is free, entry 0 is returned without being claimed, and result is false.
         Logger.WriteLineError("Unexpected Error,VolumeFilterImpl FindFreeSpeckleFilter Can't Find Free _vspeckle1Filters,will return _vspeckle1Filters[0]");
         result = false;
         return _vspeckle1Filters[0];
      }

      private NcdFilterInfo FindFreeNcdFilter(ref bool result)
      {
         // Uses the same _process lock as the VSpeckle pool, so claims from both pools are
         // serialised together.
         for (int i = 0; i < _ncdFilters.Length; i++)
         {
            lock (_process)
            {
               if (_ncdFilters[i].IsFree)
               {
                  _ncdFilters[i].IsFree = false;
                  result = true;
                  return _ncdFilters[i];
               }
            }
         }

         Logger.WriteLineError("Unexpected Error,VolumeFilterImpl FindFreeNcdFilter Can't Find Free ncdFilter,will return _ncdFilters[0]");
         result = false;
         return _ncdFilters[0];
      }

      private void StoreInput(Frame inputFrame, int volumeLocation)
      {
      }

      private bool DoVolumeSweep(Frame inputFrame)
      {
         return true;
      }

      protected virtual bool CheckInputProcessCache()
      {
         bool result = true;
         // Outside slicing, the result is false when the input already reports a total frame count
         // of 1; in slicing it is always true.
         if (_filterMode != FilterMode.Slicing)
         {
            object answer;
            if (((DataModelBase)_inputProcessCache).TryGetParameter(RecordParams.VIS_TotalFrameCount, out answer) && (int)answer == 1)
            {
               result = false;
            }
         }
         return result;
      }

      public override bool Enable()
      {
         // With an allocated-frame option present, Enable fails unless frames are processed in
         // real time.
         _realTimeProcess = ProcessUnitOptions.Contains(Alsaren.DataManager.Infrastructure.ProcessUnitOptions.HasAllocatedFrame);
         if (_realTimeProcess)
         {
            if (!FrameProcessing())
            {
               return false;
            }
         }
         
         // Cleared so that the first frame after this Enable records the sweep direction anew.
         _initial3DVolumeDirection = InvalidVolumeDirection;

         if (RealtimeOnly && !FrameProcessing())
         {
            return false;
         }

         CheckInputProcessCache();

         if (_inputProcessCache != null)
         {
            // The output sample type follows the input's SampleType; it overrides the Float32
            // default set in SetLinkOptions.
            _outputSampleType = (SampleTypeEnum)((DataModelBase)_inputProcessCache).GetParameter<int>(RecordParams.SampleType);
         }

         base.Enable();

         // The LUT proxy is created once and kept across Enable calls until Disable disposes it.
         if (_imgLutProxy == null) _imgLutProxy = new ImagelutProxyImpl(ImagePPRes);

         // Output mode type: slicing gives Tissue2D labelled "Slicing", a Flow3DFrames input gives
         // Flow3D, and anything else gives Tissue3D.
         if (_filterMode == FilterMode.Slicing)
            _outputProcessCache.SetParameter<ModeType>(RecordParams.ModeType, ModeTypeExtension.CreateInstance(ModeType.Tissue2D, "Slicing"));
         else
         {
            if(_inputConnectionType == ConnectionTypeEnum.Flow3DFrames)
               _outputProcessCache.SetParameter<ModeType>(RecordParams.ModeType, ModeTypeExtension.CreateInstance(ModeType.Flow3D, string.Empty));
            else
               _outputProcessCache.SetParameter<ModeType>(RecordParams.ModeType, ModeTypeExtension.CreateInstance(ModeType.Tissue3D, string.Empty));
         }

         _prevVolumeLocation = 0;
         _firstVolumeComplete = false;
         _storeIndex = 0;
         // The output always reports one frame per volume.
         _outputProcessCache.SetParameter<int>(RecordParams.VIS_TotalFrameCount, 1);

         _imgLutProxy.SetRecord(_record);
         _imgLutProxy.SetDataTypes(CDE_DataType.MM_U8);
         _imgLutProxy.SetModeRecord(_modeRecord);
         _imgLutProxy.Initialize(CDE_DataType.MM_U8);
         _imgLutProxy.SetParameterId(CodeCommandEnum.CME_PersistAlgorithm, "BpersistAlgorithm0", CDE_DataType.INVALID);

         // A new axial filter is built and loaded from the record on every Enable while axial
         // operation is allowed.
         if (_aoAllowed)
         {
            _axialFilter = new DynamicRangeControlMsg(ImagePPRes);
            _axialFilter.ReadStateFromDataManager(_modeRecord);
         }

         return true;
      }

      protected override Frame Execute(TimeStamp dmTimeStamp, bool getInput)
      {
         // Normal run mode without real-time frame processing is rejected unless slicing.
         if (_runMode == RunModeEnum.Normal && !FrameProcessing() && _filterMode != FilterMode.Slicing)
         {
            // Does not handle overlapping yet
            throw new System.NotSupportedException();
         }

         if (getInput)
         {
            // When getInput is false, the frame left in _inputFrame by an earlier call is
            // processed again.
            bool valid = GetInputFrame(dmTimeStamp, ref _inputFrame, false);
            if (!valid) { return null; }
         }

         // Cleared per call; the generation paths set it when a worker or the 3D helper takes over
         // disposal of this frame.
         _concurrencyProcess = false;
         Frame image = _inputFrame;
         if (_firstFrame)
         {
            _firstFrame = false;
            _dataMgrTimeStamp = image.FrameTime;
            // Align start time to the first frame in the volume
            if (_scanFourD)
            {
               // Layout output frame at first frame's time stamp
               Frame doNothingFrame = ((LiveModeRecord)_modeRecord).PostProcess.AllocateFrame(image.FrameTime, new IVector3D(1, 1), 1, 0);
               doNothingFrame.Dispose();
            }

            // The start sweep position defaults to 0 when missing, which selects mirrored slot
            // order.
            _startSweepPos = _inputProcessCache.GetDirectValue<int>(RecordParams.StartSweepPosition, image.FrameTime, 0, true);

            // Passing -1 means the frame count is derived from input parameters rather than
            // forced.
            GridSizeInit(image.GridSize, image.FrameTime, -1);
            ReleaseLocalOutputFrame();
            // The initial direction is recorded only for 3D generation and stitching; the 4D path
            // does not use it.
            if ((_filterMode == FilterMode.VolumeGeneration && !_scanFourD) || _filterMode == FilterMode.VolumeStitching)
            {
               _initial3DVolumeDirection = image.GetVolumeLocation() < 0 ? 2 : 1;
            }
         }
       
         // Callbacks cover the interval from the previous frame time to this one, and the
         // timestamp then advances.
         CallbacksFromInterval(_modeRecord, _dataMgrTimeStamp, image.FrameTime);
         _dataMgrTimeStamp = _inputFrame.FrameTime;


         ProcessFrame(image);
         // The frame is disposed here unless ProcessLevel is 1 or a worker owns it; in that case
         // null is returned.
         if (ProcessLevel != 1 && !_concurrencyProcess)
         {
            image.Dispose();
            image = null;
         }
         return image;
      }

      private void ExtractImage(Frame inputFrame, TimeStamp dmTimeStamp, IVector3D gridSize, int imageNo)
      {
         IVector3D frameSize = inputFrame.GridSize;
         // When the input grid differs from the expected one, no slice is extracted and no volume
         // is completed.
         if (frameSize != gridSize)
         {
            // clicking slicing button will generate a buggy _gridSize for some reason
            // probably due to channel alignment, and status and geometry of source is invalid
            return;
         }
         // The index is clamped into range; for example, with Z = 10 an index of 12 becomes 9 and
         // -1 becomes 0.
         if (imageNo < 0) imageNo = 0;
         if (imageNo >= frameSize.Z) imageNo = frameSize.Z - 1;


         // Each call allocates a new one-byte-per-sample output; CompleteVolume below hands it on.
         _localOutputFrame = _outputProcessCache.CreateFrame(dmTimeStamp, _outputGridSize, SampleTypeEnum.Unsigned8bit);
         object answer;
         bool axiallyRotated = false;
         if (_modeRecord.TryGetParameter(RecordParams.AxiallyRotated, out answer)) axiallyRotated = (bool) answer;
         {
            // The axial filter produces the slice when it is allowed and the data is axially
            // rotated.
            if (_aoAllowed & axiallyRotated)
               _axialFilter.ProcessFrame(inputFrame, _localOutputFrame);
            else
            {
               IntPtr inputData = inputFrame.FramePtr();
               IntPtr outputData = _localOutputFrame.FramePtr();
               int inputVectorIncrement = inputFrame.VectorIncrement;
               int inputBeamIncrement = inputVectorIncrement * gridSize.Y;
               int outputVectorIncrement = _localOutputFrame.VectorIncrement;
               // Beam b is copied from input offset b*inInc + imageNo*inInc*Y. With inInc 512, Y
               // 100 and imageNo 2, beam 5 reads from 2560 + 102400 = 104960.
               for (int beamIndex = 0; beamIndex < frameSize.Y; beamIndex++)
               {
                  NativeMemory.Copy(
                     outputData + beamIndex * outputVectorIncrement,
                     inputData + (beamIndex * inputVectorIncrement + imageNo * inputBeamIncrement),
                     outputVectorIncrement);
               }
            }
         }

         CompleteVolume();
      }

      /// <summary>
      /// Simulation "data" validator, only works in simulation mode
      /// </summary>
      /// <param name="pImageSlices"></param>
      /// <param name="width"></param>
      /// <param name="height"></param>
      /// <param name="slice"></param>
      /// <param name="framerate"></param>
      /// <remarks>Used to valid STIC algorithm reliability</remarks>
      private void GenSimData(IntPtr pImageSlices, int width, int height, int slice, double framerate)
      {
         //Simulate and validator dara in the border region
         double fc = 15.707963267948966 / framerate;

         // Every byte of the slice gets the same value, (sin(fc*slice)+1)/2 scaled by 255, so the
         // value depends only on the slice index and frame rate; a sine of 0 gives 127.
         for (int y = 0; y < height; y++)
         {
            for (int x = 0; x < width; x++)
            {
               double val = (Math.Sin(fc * slice) + 1.0) / 2;
               Marshal.WriteByte(pImageSlices, y * width + x, (byte)(val * 255));
            }
         }
      }

      protected override ParamResult GetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, out object param)
      {
         param = null;
         ParamResult result = ParamResult.Done;
         // Only VIS_TotalFrameCount is answered, with the slot count; every other parameter is
         // reported as not handled.
         switch ((int)paramName)
         {
            case (int)RecordParams.VIS_TotalFrameCount:
               param = _framesPerVolume;
               break;

            default:
               result = ParamResult.ParamNotHandled;
               break;
         }
         return result;
      }


      /// <summary>
      /// Calculate output grid size;
      /// </summary>
      /// <param name="inputGridSize"></param>
      /// <param name="time"></param>
      /// <param name="coerciveFramesPerVolume"></param>
      protected void GridSizeInit(IVector3D inputGridSize, TimeStamp time, int coerciveFramesPerVolume) 
      {
         List<double> angleList = new List<double>();
         bool isDualAngle = false;
         // DualAngle defaults to false when the input cache does not hold it.
         _inputProcessCache.TryGetParameter<bool>(RecordParams.DualAngle, out isDualAngle, time, ParamCategoryEnum.Algorithm);

         // Precedence: a positive forced count wins, then the ImageAngle count for dual angle,
         // then VIS_TotalFrameCount, and finally 8.
         if (coerciveFramesPerVolume > 0)
         {
            _framesPerVolume = coerciveFramesPerVolume;
         }
         else
         {
            if (isDualAngle)
            {
               double[] imageAngle = ((DataModelBase) _inputProcessCache).GetParameter<double[]>(RecordParams.ImageAngle, time, ParamCategoryEnum.Algorithm);
               if (imageAngle != null)
               {
                  angleList.AddRange(imageAngle);
                  _framesPerVolume = angleList.Count;
                  System.Array.Clear(_framesInsertedIntoVolume, 0, _framesInsertedIntoVolume.Length);
               }
               else
                  Logger.WriteLineError("No ImageAngle setting");
            }
            else
            {
               if (!_inputProcessCache.TryGetParameter<int>(RecordParams.VIS_TotalFrameCount, out _framesPerVolume, time, ParamCategoryEnum.Algorithm))
               {
                  _framesPerVolume = 8;
               }
            }
         }
         // The flag array always ends with one entry per slot; Array.Resize keeps the flags of
         // slots that remain.
         if (_framesInsertedIntoVolume.Length != _framesPerVolume) Array.Resize(ref _framesInsertedIntoVolume, _framesPerVolume);

            string answer = string.Empty;
         switch (_filterMode)
         {
            case FilterMode.VolumeGeneration:
            case FilterMode.VolumeStitching:
               // Each slot holds one input frame, so Z is the frame count; for example 256 x 128
               // input with 40 frames gives 256 x 128 x 40.
               _outputGridSize = new IVector3D(inputGridSize.X, inputGridSize.Y, _framesPerVolume);
               _outputProcessCache.SetParameter<IVector3D>(RecordParams.GridSize, _outputGridSize, time);
               break;

            case FilterMode.VolumeSweep:
               Logger.WriteLineError("TODO Option VolumeSweep Not supported");
               if (ResourceManager.GetValue<bool>("DebugBreaks", "ProcessUnitCriticalError", false))
               {
                  System.Diagnostics.Debugger.Break();
               }
               _outputGridSize = new IVector3D(inputGridSize.X, inputGridSize.Y, _framesPerVolume);
               // In sweep mode the count is divided by the input Z; for example 40 frames with Z =
               // 4 gives 10.
               _framesPerVolume /= inputGridSize.Z;

               answer = string.Format("{0}=({1},{2},{3})", (int)RecordParams.GridSize, _outputGridSize.X, _outputGridSize.Y, _outputGridSize.Z);
               break;

            case FilterMode.Slicing:
               Logger.WriteLineError("TODO Option Slicing Not supported");
               if (ResourceManager.GetValue<bool>("DebugBreaks", "ProcessUnitCriticalError", false))
               {
                  System.Diagnostics.Debugger.Break();
               }
               _outputGridSize = new IVector3D(inputGridSize.X, inputGridSize.Y);
               answer = string.Format("{0}=({1},{2})", (int)RecordParams.GridSize, inputGridSize.X, inputGridSize.Y);
               // The slicing index is clamped to the input's Z range before the angle lookup.
               if (_imageNo < 0) _imageNo = 0;
               if (_imageNo >= inputGridSize.Z) _imageNo = inputGridSize.Z - 1;
               double angle;
               if (isDualAngle)
               {
                  angle = angleList[_imageNo];
               }
               else
               {
                  double sweepAngle = _inputProcessCache.GetParameter<double>(RecordParams.SweepAngle, time, ParamCategoryEnum.Algorithm);
                  double startAngle = _inputProcessCache.GetParameter<double>(RecordParams.StartAngle, time, ParamCategoryEnum.Algorithm);
                  // Angles are spread evenly across the sweep; with a sweep of 60, a start of 0
                  // and Z = 31, the step is 2, so index 0 gives -30 and index 30 gives 30.
                  double step = sweepAngle / (inputGridSize.Z - 1);
                  angle = startAngle - sweepAngle / 2 + step * _imageNo;
               }
               _outputProcessCache.SetParameter<double>(ParamCategoryEnum.Algorithm, RecordParams.ScanAngle, angle, time);
               break;

         }

         // The published frame count is the final one, after any sweep-mode division.
         _outputProcessCache.SetParameter<int>(RecordParams.FramesPerVolume, _framesPerVolume);
         _inputFrameRate = _inputProcessCache.GetParameter<double>(RecordParams.FramesPerVolume);

      }
      /// <summary>
      /// From command table
      /// </summary>
      private void InitializeCommands()
      {
         // Registers each parameter with its value type; SetDmrParamImpl decides which of them
         // have an effect.
         CommandEntries.AddRange(new CommandEntry[]
               {
                  DataMgrHelper.Make<int>(RecordParams.SmoothFilterEnable)
                  , DataMgrHelper.Make<int>(RecordParams.Smoothing)
                  , DataMgrHelper.Make<double>(RecordParams.FormOfFilterEdge)
                  , DataMgrHelper.Make<double>(RecordParams.exponentOfWeight)
                  , DataMgrHelper.Make<double>(RecordParams.exponentOfValue)
                  , DataMgrHelper.Make<double>(RecordParams.gainCompensationMultiplier)
                  , DataMgrHelper.Make<double>(RecordParams.gainCompensatePowerMultiplier)
                  , DataMgrHelper.Make<double>(RecordParams.resultNormalization)
                  , DataMgrHelper.Make<double>(RecordParams.contrastMaximum)
                  , DataMgrHelper.Make<double>(RecordParams.BmodeDynamicRange)
                  , DataMgrHelper.Make<int>(RecordParams.ApplyAlgorithm)
                  , DataMgrHelper.Make<double>(RecordParams.postProcRejectLevel)
                  , DataMgrHelper.Make<double>(RecordParams.SpeckleReducer)
                  , DataMgrHelper.Make<bool>(RecordParams.ApplyAlgorithmRequested)
                  , DataMgrHelper.Make<double>(RecordParams.CompoundAlgorithm)
                  , DataMgrHelper.Make<double>(RecordParams.EdgeContrast)
                  , DataMgrHelper.Make<int>(RecordParams.ApplySmoothing)
                  , DataMgrHelper.Make<double>(RecordParams.windowType)
                  , DataMgrHelper.Make<double>(RecordParams.BwindowSize)
                  , DataMgrHelper.Make<double>(RecordParams.Bwin_Center)
                  , DataMgrHelper.Make<double>(RecordParams.BwinWidth)
                  , DataMgrHelper.Make<double>(RecordParams.BwinOverlap)
                  , DataMgrHelper.Make<string>(RecordParams.Type)
                  , DataMgrHelper.Make<int>(RecordParams.VIS_TotalFrameCount)
                  , DataMgrHelper.Make<double>(RecordParams.CFIcontrast)
                  , DataMgrHelper.Make<double>(RecordParams.ImageGain)
                  , DataMgrHelper.Make<double>(RecordParams.Depth)
                  , DataMgrHelper.Make<string>(RecordParams.FilenameLabel)
                  , DataMgrHelper.Make<int>(RecordParams.WMR_SystemObjectID)
                  , DataMgrHelper.Make<double>(RecordParams.PersistenceLevel)
                  , DataMgrHelper.Make<double>(RecordParams.PersistAdapt)
                  , DataMgrHelper.Make<string>(RecordParams.SpeckleFilterEnhancement)
                  , DataMgrHelper.Make<int>(RecordParams.SmoothFilterLevel)
               }
            );

      }

      private unsafe void InsertFrameIntoVolume(
                  Frame inputFrame, Frame outputFrame, int frameNo, double persistence, bool levelChanged,
                  string blockStr, IVspeckleNcdFilter tempNcdFilter = null, IVSpeckle1Filter tempSpeckle1Filter = null)
                  
      {

         // Nothing is written when the target volume is gone, for example after
         // ReleaseLocalOutputFrame ran while the work was queued.
         if (outputFrame == null || outputFrame.Disposed) return;

         IntPtr inputFrameData = inputFrame.FramePtr();
         IntPtr outputVolumeData = outputFrame.FramePtr();
         IVector3D inputGridSize = inputFrame.GridSize;
         IVector3D outputGridSize = outputFrame.GridSize;
         int inputVectorIncrement = inputFrame.VectorIncrement;
         int outputVectorIncrement = outputFrame.VectorIncrement;

         if (inputGridSize.X == 0)
         {
            Logger.WriteLineError("Robin debugger. VolumeFilterImpl.InsertFrameIntoVolume. invalid grid size.");
            if (ResourceManager.GetValue<bool>("DebugBreaks", "ProcessUnitCriticalError", false))
            {
               System.Diagnostics.Debugger.Break();
            }
         }

         // Vectors per frame are area divided by X; for 256 x 128 that is 128. With an output
         // increment of 256, a slot spans 32768 bytes, so slot 3 starts at 98304.
         int numVectorsIn = inputGridSize.Area() / inputGridSize.X;
         int frameSizeInOutput = numVectorsIn * outputVectorIncrement;
         int rowLength = inputGridSize.X;
         int sampleSize = (int)outputFrame.SampleSize;

         // For 3D flow frames, use the image data directly from input
         if (_inputConnectionType == ConnectionTypeEnum.Flow3DFrames)
         {
            for (int vectorIndex = 0; vectorIndex < numVectorsIn; vectorIndex++)
            {
               IntPtr inputVector = inputFrameData + (inputVectorIncrement * vectorIndex);
               IntPtr outputVector = outputVolumeData + (outputVectorIncrement * vectorIndex) + frameNo * frameSizeInOutput;
               // A plain copy is used for multi-byte samples, for persistence below 0.001, or for
               // slot 0, which has no earlier slot to blend with.
               if ((sampleSize > 1) || (persistence < 0.001) || frameNo == 0)
               {
                  //only copy, no persistency at the edges
                  NativeMemory.Copy(outputVector, inputVector, outputVectorIncrement);
                  //avoid 0s
                  byte* outBytePtr = (byte*)outputVector.ToPointer();
                  for (int i = 0; i < outputVectorIncrement; i++)
                  {
                     if (outBytePtr[i] == 0)
                        outBytePtr[i] = 1;
                  }
               }
               else
               {
                  // persistency 
                  var lastLineScaled = (int)(persistence * 255.99); //make use of all 255 levels of the color map

                  var currentLineScaled = 256 - lastLineScaled;
                  var inbuf = (byte*)inputVector.ToPointer();
                  var lastbuf = (byte*)(outputVector - frameSizeInOutput).ToPointer();
                  var outbuf = (byte*)outputVector.ToPointer();
                  for (int i = 0; i < rowLength; i++)
                  {
                     var value1 = (byte)(((lastbuf[i] * lastLineScaled) + (inbuf[i] * currentLineScaled)) / 256);
                     if(value1 == 0)
                     {
                        value1 = 1;
                     }
                     outbuf[i] = value1;
                  }
               }
            }
         }
         else
         {
            // Tissue input is filtered, and deNoise writes it into the slot; if the volume was
            // disposed during filtering, the final pass is skipped.
            deNoise(inputFrame, outputFrame, inputFrameData, outputVolumeData, inputVectorIncrement, outputVectorIncrement, numVectorsIn, frameNo, frameSizeInOutput, levelChanged, blockStr, tempNcdFilter, tempSpeckle1Filter);
            if (outputFrame.Disposed) return;
         }

         // Replace zero samples of the inserted frame with 1, which prevent data overflow.
         byte* p = (byte*)(outputVolumeData + frameNo * frameSizeInOutput).ToPointer();
         for (int i = 0, l = outputGridSize.Beams * outputGridSize.Samples; i < l; i++)
         {
            if (p[i] < 1) { p[i] = 1; }
         }
      }

      protected virtual void deNoise(Frame inputFrame, Frame outFrame, IntPtr inputFrameData, IntPtr outputVolumeData, int inputVectorIncrement, int outputVectorIncrement, int numVectorsIn, int frameNo, int frameSizeInOutput, bool levelChanged, string blockStr, IVspeckleNcdFilter tempNcdFilter, IVSpeckle1Filter tempSpeckle1Filter)
      {
         // On a geometry change, geometry is read once and applied to every pooled NCD filter, the
         // borrowed one and the shared one, and the flag is cleared.
         if (_geometryChanged)
         {
            object answer;
            _inputProcessCache.TryGetParameter<object>(RecordParams.CurvedLinearGeometry, out answer, inputFrame.FrameTime, ParamCategoryEnum.Geometry);
            bool curvedrecordVal = (bool)answer;

            _inputProcessCache.TryGetParameter<object>(RecordParams.PitchLateralDirection, out answer, inputFrame.FrameTime, ParamCategoryEnum.Geometry);
            // Pitches and the elevation radius are multiplied by 1000; the lateral radius is
            // multiplied by 1000 when curved, and by 180/3.1415925 otherwise.
            float xPitch = Convert.ToSingle((double)answer) * 1000;
            _inputProcessCache.TryGetParameter<object>(RecordParams.PitchAxialDirection, out answer, inputFrame.FrameTime, ParamCategoryEnum.Geometry);
            float zPitch = Convert.ToSingle((double)answer) * 1000;
            _inputProcessCache.TryGetParameter<object>(RecordParams.RadiusCurvatureLateralDirection, out answer, inputFrame.FrameTime, ParamCategoryEnum.Geometry);
            float azimuthRadii = Convert.ToSingle((double) answer);
            float azimuthRadiusSet = curvedrecordVal ? azimuthRadii * 1000 : azimuthRadii * 180f / 3.1415925f;

            _inputProcessCache.TryGetParameter<object>(RecordParams.RadiusCurvatureElevationalDirection, out answer, inputFrame.FrameTime, ParamCategoryEnum.Geometry);
            float elevationRadiusSet = Convert.ToSingle(((double)answer) * 1000);

            _geometryChanged = false;
            foreach (NcdFilterInfo info in _ncdFilters)
            {
               info.NcdFilter.setGeometry(curvedrecordVal, elevationRadiusSet, azimuthRadiusSet, zPitch, xPitch);
               info.NcdFilter.setZoom(false, false);
            }

            if (tempNcdFilter != null)
            {
               tempNcdFilter.setGeometry(curvedrecordVal, elevationRadiusSet, azimuthRadiusSet, zPitch, xPitch);
               tempNcdFilter.setZoom(false, false);
            }

            if (_ncdFilter != null)
            {
               _ncdFilter.setGeometry(curvedrecordVal, elevationRadiusSet, azimuthRadiusSet, zPitch, xPitch);
               _ncdFilter.setZoom(false, false);
            }
         }

         var inputRFData = inputFrameData;
         
         // Scratch buffer holding one filtered frame of VectorIncrement times Y bytes; it is freed
         // in the finally block.
         int inputRFImageSize = inputFrame.VectorIncrement * inputFrame.GridSize.Y;
         var  inputRFFiltered = new NativeArray(inputRFImageSize);
         Vspeckle_Type lFilter;
         IVector3D inputGridSize;
         try
         {
            inputGridSize = inputFrame.GridSize;
            // A block string starting with "SRI" or "MSK" selects the NCD filter; any other
            // string, including an empty one, selects the multiscale VSpeckle filter.
            if (blockStr.StartsWith("SRI", StringComparison.Ordinal) || blockStr.StartsWith("MSK", StringComparison.Ordinal))
               lFilter = Vspeckle_Type.SRINCD;
            else
               lFilter = Vspeckle_Type.VSPECKLE_MULTISCALE;

            if (lFilter == Vspeckle_Type.SRINCD)
            {
               // On a level change, every pooled filter processes this frame once so that each
               // takes the new level; the last call below provides the output kept.
               if (levelChanged)
               {
                  foreach (NcdFilterInfo info in _ncdFilters)
                  {
                     info.NcdFilter.doFilterFrame(inputRFData, inputRFFiltered.Start, inputGridSize.Samples, inputGridSize.Beams,
                        1, 0, levelChanged, blockStr, 0);
                  }
               }

               // A borrowed pool filter is used when given; inline inserts fall back to the shared
               // filter.
               if (tempNcdFilter != null)
               {
                  tempNcdFilter.doFilterFrame(inputRFData, inputRFFiltered.Start, inputGridSize.Samples, inputGridSize.Beams, 1, 0, levelChanged, blockStr, 0);
               }
               else
               {
                  _ncdFilter.doFilterFrame(inputRFData, inputRFFiltered.Start, inputGridSize.Samples, inputGridSize.Beams, 1, 0, levelChanged, blockStr, 0);
               }
            }
            else
            {

               // 3 is CFM, this should use actual context instead of this hard coded value
               int contextInput = 2;
               int syncBlocks = ResourceManager.GetValue<int>("VSpeckle-3D", "SyncBlocks", 1);
               // The block overlap is read from configuration on every frame, defaulting to 40.
               int overlapBlocks = ResourceManager.GetValue<int>("VSpeckle-3D", "VSpeckle1BlockOverlap", 40);


               if (levelChanged)
               {
                  foreach (VspeckleFilterInfo info in _vspeckle1Filters)
                  {
                     info.Vspeckle1Filter.doFilterFrame(inputRFData, inputRFFiltered.Start,
                                       inputVectorIncrement, inputVectorIncrement, inputGridSize.Samples, inputGridSize.Beams, 1,
                                       overlapBlocks, levelChanged, blockStr, contextInput);
                  }
               }

               if (tempSpeckle1Filter != null)
               {
                  tempSpeckle1Filter.doFilterFrame(inputRFData, inputRFFiltered.Start,
                     inputVectorIncrement, inputVectorIncrement, inputGridSize.Samples, inputGridSize.Beams, 1, overlapBlocks, levelChanged, blockStr, contextInput);
               }
               else
               {
                  _Vspeckle1Filter.doFilterFrame(inputRFData, inputRFFiltered.Start,
                     inputVectorIncrement, inputVectorIncrement, inputGridSize.Samples, inputGridSize.Beams, 1, overlapBlocks, levelChanged, blockStr, contextInput);
               }
            }

            // The filtered frame is also published as its own frame, copying VectorIncrement times
            // Beams bytes.
            if (_displayAfterVSpeckle)
            {
               var validSpeckle = _modeRecord.ProcessingOutput.GetFrameBuffer().AllocateFrame(inputFrame.FrameTime, inputFrame.GridSize, inputFrame.SampleSize, inputFrame.SampleType);
               validSpeckle.ProcessLevel = inputFrame.ProcessLevel;
               var size = inputFrame.VectorIncrement * inputFrame.GridSize.Beams;
               var dest = validSpeckle.FrameAddress();
               var src = inputRFFiltered.Start;
               NativeMemory.Copy(dest, src, (uint) size);
               validSpeckle.EnableFrame(true);
            }
            // Filtered vectors are copied into the slot one at a time, each under _outFrameLock.
            for (int vectorIndex = 0; vectorIndex < numVectorsIn; vectorIndex++)
            {
               var input = (IntPtr) inputRFFiltered.Start + (inputVectorIncrement * vectorIndex);
               var output = outputVolumeData + (outputVectorIncrement * vectorIndex) + frameNo * frameSizeInOutput;
               // Avoid crash when final image is clocked into next screen 
               lock (_outFrameLock)
               {
                  // Checking disposal under the same lock that ReleaseLocalOutputFrame takes means
                  // a volume is never disposed mid-copy; after disposal the remaining rows are
                  // skipped.
                  if (outFrame == null || outFrame.Disposed) break;
                  NativeMemory.CopyMemory(output, input, (uint)outputVectorIncrement);
               }
            }
         }
         finally
         {
            // The scratch buffer is released even when a filter call throws.
            inputRFFiltered?.Dispose();
         }
      }

      protected bool ProcessFrame(Frame inputFrame)
      {
         bool result = true;
         object answer;
         bool axiallyRotated = false;
         if (_modeRecord.TryGetParameter(RecordParams.AxiallyRotated, out answer)) axiallyRotated = (bool)answer;

         lock (_mutex)
         {
            // The axial filter is reinitialised under _mutex after a geometry callback or when it
            // reports NeedInit, and the callback flag is then cleared.
            if (_aoAllowed & axiallyRotated &&
                  (_geometryCallback || _axialFilter.NeedInit))
            {
               _axialFilter.Initialize(_modeRecord, inputFrame);

               _geometryCallback = false;
            }
         }

         // Dispatches on the mode set by SetLinkOptions; an unlisted mode leaves the result true.
         switch (_filterMode)
         {
            case FilterMode.VolumeGeneration:
            case FilterMode.VolumeStitching:
               result = DoVolumeGeneration(inputFrame);
               break;

            case FilterMode.VolumeSweep:
               result = DoVolumeSweep(inputFrame);
               break;

            case FilterMode.Slicing:
               result = DoSlicing(inputFrame);
               break;
         }

         return result;
      }

      protected void ReleaseLocalOutputFrame()
      {
         // The task manager is asked to cancel its tasks first, so queued inserts do not start on
         // a volume that is about to be disposed; pending inserts of the previous volume are
         // dropped too.
         _asyncTaskManager.CancelAllTask();
         // Disposal waits for any row copy in progress, because deNoise holds the same lock.
         lock (_outFrameLock)
         {
            _localOutputFrame?.Dispose();
            _localOutputFrame = null;
         }
      }

      /// <summary>
      /// This is a tricky function that gets called multiple times. Future changes for frame listener
      /// + "update" could change when this function gets called
      /// </summary>
      /// <param name="options"></param>
      public override void SetLinkOptions(IList<ProcessUnitOptions> options)
      {
         ConnectionTypeEnum inputConnectionType2D = ConnectionTypeEnum.TissueAndFlow2DFrames;
         ConnectionTypeEnum inputConnectionType3D = ConnectionTypeEnum.StichedVolume;

         // Float32 is only a default; Enable replaces it with the input's sample type when an
         // input cache exists.
         _outputSampleType = SampleTypeEnum.Float32bit; // default float32

         // Options are checked in order Is3D, Is3DStiched, then Adapt_VOL_FRAMES, with continuous
         // 4D generation as the fallback; only the first two set the connection type.
         if (OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Is3D))
         {
            _filterMode = FilterMode.VolumeGeneration;
            _inputConnectionType = inputConnectionType2D;
         }
         else if (OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Is3DStiched))
         {
            _filterMode = FilterMode.VolumeStitching;
            _inputConnectionType = inputConnectionType2D;
         }
         else if (OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Adapt_VOL_FRAMES))
         {
            _scanFree3D = true;
            _filterMode = FilterMode.VolumeGeneration;
         }
         else
         {
            _scanFourD = true;
            _filterMode = FilterMode.VolumeGeneration;
         }

         // Axial operation is allowed unless Axial_ImageManip is present, and this flag gates
         // every use of _axialFilter.
         _aoAllowed = !OptionUtility.Has(options, Alsaren.DataManager.Infrastructure.ProcessUnitOptions.Axial_ImageManip);

         base.SetLinkOptions(options);

      }

      protected override ParamResult SetDmrParamImpl(DataModelBase dmObj, RecordParams paramName, object param)
      {
         ParamResult result = ParamResult.Done;

         switch (paramName)
         {
            // Accepted and ignored, but reported as Done.
            case RecordParams.ApplyAlgorithmRequested:
               break;

            case RecordParams.FilenameLabel:
            case RecordParams.ImageGain:
            case RecordParams.Depth:
            case RecordParams.WMR_SystemObjectID:
            case RecordParams.SmoothFilterEnable:
            case RecordParams.Smoothing:
            case RecordParams.FormOfFilterEdge:
            case RecordParams.exponentOfWeight:
            case RecordParams.exponentOfValue:
            case RecordParams.gainCompensationMultiplier:
            case RecordParams.gainCompensatePowerMultiplier:
            case RecordParams.resultNormalization:
            case RecordParams.contrastMaximum:
            case RecordParams.BmodeDynamicRange:
            case RecordParams.ApplyAlgorithm:
            case RecordParams.postProcRejectLevel:
            case RecordParams.SpeckleReducer:
            case RecordParams.CFIcontrast:
            case RecordParams.windowType:
            case RecordParams.BwindowSize:
            case RecordParams.Bwin_Center:
            case RecordParams.BwinWidth:
            case RecordParams.BwinOverlap:
            case RecordParams.CompoundAlgorithm:
               // Axial parameters reach the axial filter only when it is allowed; they are
               // reported as Done either way.
               if (_aoAllowed)
               {
                  _axialFilter.SetParameter(_modeRecord, paramName, param);
               }
               break;

            case RecordParams.EdgeContrast:
               if (_aoAllowed)
               {
                  _axialFilter.SetParameter(_modeRecord, paramName, param);
               }
               break;

            case RecordParams.ApplySmoothing:
               if (_aoAllowed)
               {
                  _axialFilter.SetParameter(_modeRecord, paramName, param);
               }
               break;

            case RecordParams.Type:
               // Type is forwarded only outside Normal run mode.
               if (_aoAllowed && _runMode != RunModeEnum.Normal)
               {
                  _axialFilter.SetParameter(_modeRecord, RecordParams.Type, param);
               }
               break;

            case RecordParams.PersistenceLevel:
               // The stored value drives Flow3DFrames blending; the call relies on the LUT proxy
               // that Enable creates.
               _persistence = (double)param;
               _imgLutProxy.SetParameterId(CodeCommandEnum.CME_PersistBlend, param, CDE_DataType.MM_U8);
               result = ParamResult.ChangeApplied;
               break;

            case RecordParams.PersistAdapt:
               // The LUT proxy's result is returned directly.
               result = _imgLutProxy.SetParameterId(CodeCommandEnum.CME_PersistAdapt, param, CDE_DataType.MM_U8);
               break;

            case RecordParams.SpeckleFilterEnhancement:
               // Only staged here; the next generation frame applies it through Changed and
               // DoTransaction.
               _speckleFilterParamSet.New = (string)param;
               break;

            case RecordParams.SmoothFilterLevel:
               _smoothFilter.UpdateLevel((int)param);
               break;

            default:
               // Parameters not listed above are reported as not handled.
               result = ParamResult.ParamNotHandled;
               break;
         }


         return result;
      }

      public override void SetRunMode(RunModeEnum runMode)
      {
         base.SetRunMode(runMode);

         // The axial filter receives the run mode with no axially reconstructed data available.
         if (_aoAllowed)
         {
            bool axiallyReconstructedDataAvailable = false;
            _axialFilter.SetRunMode(_runMode, axiallyReconstructedDataAvailable);
         }
      }

      /// <summary>
      /// Only VolumeGeneration and VolumeStitching are assigned within this class; Slicing and
      /// VolumeSweep are handled by the dispatch when set.
      /// </summary>
      public enum FilterMode
      {
         VolumeGeneration = 0,
         VolumeSweep,
         Slicing,
         VolumeStitching
      }

   }
}
