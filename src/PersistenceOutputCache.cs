/*
 * Keeps a short, time-ordered history of copied frames for a filter and uses it to hold a still
 * image. A cached or saved frame is copied into a newly allocated raw-input frame, and the next
 * OnExecute pushes it after flushing the raw input and processing output. OnFilterEnable must run
 * first, since it captures the mode record and the owner's process level that the other methods
 * read. StartSaving and EndSaving serialize one cached frame into the mode record, and
 * OnFilterEnable reads it back to restore the still frame. Most members guard the frame list with
 * its SyncRoot.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    internal class PersistenceOutputCache : IDisposable
    {
        /// <summary>
        /// True while in single-frame (still) mode; OnExecute acts only when it is set, and
        /// ExitFromSingleFrameMode restores state only when it is set.
        /// </summary>
        public bool CopyFrame { get; private set; }
        private readonly Filter _owner;
        /// <summary>
        /// Owner's process level captured in OnFilterEnable, before it may be forced to 1, and
        /// restored by ExitFromSingleFrameMode.
        /// </summary>
        private byte _originalProcessLevel;
        private readonly SampleTypeEnum _sampleType;
        /// <summary>
        /// Set only by OnFilterEnable, so calls that dereference it need that call to have run
        /// first.
        /// </summary>
        private ModeRecord _modeRecord;
        /// <summary>
        /// Oldest first and newest last, because Add keeps entries in rising FrameTime order;
        /// FindNearest and FindPrevious rely on that order.
        /// </summary>
        private readonly List<FrameCache> _framesCache;
        private Frame _coerciveInput; //用于单帧状态下的推送to COutputBuffer
        /// <summary>
        /// Keeps the rented buffer behind the serialized frame alive from StartSaving until
        /// EndSaving, or until the next StartSaving replaces it.
        /// </summary>
        private IDisposable _arrayRenter;

        /// <summary>
        /// Newest cached frame, read under the list lock; null when the cache is empty.
        /// </summary>
        public FrameCache Last
        {
            get {
                lock (((System.Collections.ICollection)_framesCache).SyncRoot)
                 {
                    if (_framesCache.Count > 0)
                    {
                        return _framesCache[_framesCache.Count - 1];
                    }
                }
                return null;
            }
        }
        public PersistenceOutputCache(Filter owner, SampleTypeEnum sampleType)
        {
            if (owner == null) throw new ArgumentNullException("owner");

            _owner = owner;
            _sampleType = sampleType;
            // 3 is passed as the default length; the value becomes the list capacity, which Add
            // treats as the limit.
            var cacheSize = ResourceManager.GetValue<int>("Product-GeneralSpecification", "PersistenceOutputCacheLength", 3);
            _framesCache = new List<FrameCache>(cacheSize);
        }
        /// <summary>
        /// Under the list lock, in live mode the newest cached frame becomes the pending still
        /// frame; in any mode a non-empty cache is then disposed and cleared.
        /// </summary>
        public void TryEnterSingleFrameMode()
        {
            lock (((System.Collections.ICollection)_framesCache).SyncRoot)
            {
                if (_framesCache.Count > 0)
                {
                    if (_modeRecord is LiveModeRecord) // 实时模式下将本地的缓存推到buffer，否则后续帧为空
                    {
                        var lastFrame  = _framesCache[_framesCache.Count - 1];
                        EnterSingleFrameMode(lastFrame);
                    }
                    _framesCache.ForEach(x => x.Dispose());
                    _framesCache.Clear();
                }
            }
        }
        /// <summary>
        /// When tissueFreeze is false, still-frame state is cleared first. A frame saved in the
        /// record is restored only when not already copying. Otherwise a true released-frames flag
        /// on the raw input turns copying on, so OnExecute can take a snapshot later.
        /// </summary>
        public void OnFilterEnable(ModeRecord modeRecord, bool tissueFreeze, bool doResetCache =true)
        {
            _modeRecord = modeRecord;
            // Read before ProcessLevel may be set to 1 below, so a later exit restores the value
            // the owner had at this point.
            _originalProcessLevel = _owner.ProcessLevel;
            if(doResetCache)
                ResetCaches();
            if (!tissueFreeze)
            {
                CopyFrame = false;
                CleanupCoerciveInput();
            }
            FrameCache singleFrameCache = null;
            if (!CopyFrame)
            {
                object someData;
                if (_modeRecord.TryGetParameter(RecordParams.OtheraFramesCache, out someData))
                {
                    singleFrameCache = FrameCache.LoadFrom((byte[])someData);
                }
            }
            if (singleFrameCache != null)
            {
                EnterSingleFrameMode(singleFrameCache);
            }
            else
            {
                bool doRelease;
                // Reads the flag at the latest time; only a present and true value turns copying
                // on.
                if (_modeRecord.RawInput.TryGetParameter(RecordParams.OtherFramesReleased, out doRelease, TimeStamp.LastTime, ParamCategoryEnum.ProcessUnit) && doRelease)
                {
                    CopyFrame = true;
                }
            }
            if (CopyFrame)
            {
                _owner.ProcessLevel = 1; //M mode需要活动线
            }
        }
        /// <summary>
        /// Allocates a frame at TimeStamp.Zero in the raw input buffer, sized by the cache's grid
        /// and this unit's sample type. It copies Beams vectors using each side's own vector
        /// increment, then disposes the cache and replaces any earlier pending frame.
        /// </summary>
        private void EnterSingleFrameMode(FrameCache frameCache)
        {
            if (CopyFrame && _coerciveInput != null)
            {
                Logger.WriteLineError("PersistenceOutputCache.EnterSingleFrameMode,  already entered.");
            }
            CopyFrame = true;

            var rawBuffer = _modeRecord.RawInput.GetFrameBuffer();
            var unitSize = _modeRecord.RawInput.SampleSizeFromType(_sampleType);
            var frame = rawBuffer.AllocateFrame(TimeStamp.Zero, frameCache.GridSize, unitSize, _sampleType);
            frame.ProcessLevel = 0;

            Frame.CopyData(frame.FrameAddress(), frame.VectorIncrement, frameCache.FrameData, frameCache.VectorIncrement, frameCache.GridSize.Beams);
            frameCache.Dispose(); // 进入静帧模式后不需要
            CleanupCoerciveInput();
            _coerciveInput = frame;
        }
        /// <summary>
        /// Acts only in copy mode: it restores the process level saved by OnFilterEnable and
        /// flushes both the raw input and the processing output.
        /// </summary>
        public void ExitFromSingleFrameMode()
        {
            if (CopyFrame)
            {
                CopyFrame = false;
                _owner.ProcessLevel = _originalProcessLevel;
                _modeRecord.RawInput.ExecuteFlushFrames(); //清空原始数据
                _modeRecord.ProcessingOutput.ExecuteFlushFrames(); //清空当前输出缓存
            }
        }
        /// <summary>
        /// Works only for two-dimensional modes, when frames are cached and the record holds no
        /// saved frame yet. If the raw input's frames-to-keep value for the interval exceeds the
        /// number of input ids, the frame nearest the interval end is serialized into the record
        /// and the raw input is flagged as released.
        /// </summary>
        public void StartSaving(TimeInterval timespan)
        {
            if (_modeRecord.Kind().Dimensions() != 2) //只支持二维模式
                return;

            object otherFramesData;
            var hasOtherFramesData = _modeRecord.TryGetParameter(RecordParams.OtheraFramesCache, out otherFramesData);
            lock (((System.Collections.ICollection)_framesCache).SyncRoot)
            {
                if (_framesCache.Count > 0 && !hasOtherFramesData)
                {
                    int keepFrames;
                    if (_modeRecord.RawInput.TryGetParameter(RecordParams.RawFramesToKeep, timespan, out keepFrames,
                        TimeStamp.LastTime, ParamCategoryEnum.ProcessUnit))
                    {
                        // For example, keepFrames 5 with 3 input ids saves a frame, while
                        // keepFrames 3 with 3 ids returns without saving.
                        if (keepFrames <= _modeRecord.GetTotalInputIds().Count) //至少使用一帧
                            return;
                        // 保存一帧数据
                        var frameCache = FindNearest(timespan.End);
                        // Releases the buffer from an earlier StartSaving that had no matching
                        // EndSaving.
                        if (_arrayRenter != null) _arrayRenter.Dispose();
                        byte[] frameData;
                        _arrayRenter = frameCache.ToBytes(out frameData);
                        _modeRecord.SetParameter(RecordParams.OtheraFramesCache, frameData);
                        _modeRecord.RawInput.SetParameter(RecordParams.OtherFramesReleased, true);
                    }
                }
            }
        }
        /// <summary>
        /// Does nothing unless StartSaving stored a frame. Then it marks the saved-frame and
        /// released-flag parameters for saving on the record, raw input and processing output, and
        /// releases the rented buffer.
        /// </summary>
        public void EndSaving()
        {
            if (_arrayRenter != null)
            {
                _modeRecord.SetParameter(RecordParams.SaveNamedParameters, RecordParams.OtheraFramesCache);
                _arrayRenter.Dispose();
                _arrayRenter = null;

                _modeRecord.RawInput.SetParameter(RecordParams.SaveNamedParameters, RecordParams.OtherFramesReleased);
                _modeRecord.ProcessingOutput.SetParameter(RecordParams.SaveNamedParameters, RecordParams.OtherFramesReleased);
            }
        }
        #region 其他帧历史缓存
        /// <summary>
        /// Walks from the oldest entry while the time distance keeps shrinking and returns the last
        /// entry before it grows. For times 10, 20, 30 and target 22 the distances are 12, 2, 8, so
        /// index 1 (time 20) is returned. It takes no lock; StartSaving calls it while holding the
        /// list lock.
        /// </summary>
        internal FrameCache FindNearest(TimeStamp time)
        {
            if (_framesCache.Count == 0)
            {
                return null;
            }
            var dif = double.MaxValue;
            var i = 0;
            while (i < _framesCache.Count && Math.Abs((double)(_framesCache[i].FrameTime - time)) < dif)
            {
                dif = Math.Abs((double)(_framesCache[i].FrameTime - time));
                i++;
            }
            // Keeps the index at least 1, so the return reads index 0 when the loop made no step.
            if (i < 1)
                i = 1;
            return _framesCache[i - 1];
        }
        /// <summary>
        /// Returns the newest entry strictly earlier than frameTime, and only if its grid size
        /// equals gridSize by ==; a mismatch yields null without looking further back.
        /// </summary>
        public FrameCache FindPrevious(TimeStamp frameTime, IVector3D gridSize)
        {
            lock (((System.Collections.ICollection)_framesCache).SyncRoot)
            {
                if (_framesCache.Count > 0)
                {
                    var i = _framesCache.Count - 1;
                    while (i >= 0 && _framesCache[i].FrameTime >= frameTime)
                    {
                        i--;
                        if (i < 0)
                            return null;
                    }
                    if (i >= 0)
                    {
                        // 找到时间匹配的帧
                        if (_framesCache[i].GridSize == gridSize)
                        {
                            return _framesCache[i];
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Drops every entry at or after the new frame's time, then evicts the oldest entry when
        /// the list is at capacity, so the order stays by time. With capacity 3 and times 10, 20,
        /// 30, adding 40 gives 20, 30, 40, and adding 25 gives 10, 20, 25.
        /// </summary>
        public void Add(Frame frame, bool copyData)
        {
            var cache = new FrameCache(frame, copyData);
            lock (((System.Collections.ICollection)_framesCache).SyncRoot)
            {
                for (var i = _framesCache.Count - 1; i >= 0; i--) //要是本地队列中已经有了该帧，则更新已有帧数据
                {
                    if (_framesCache[i].FrameTime >= frame.FrameTime)
                    {
                        _framesCache[i].Dispose();
                        _framesCache.RemoveAt(i);
                    }
                }
                if (_framesCache.Count == _framesCache.Capacity) //后进先出
                {
                    _framesCache[0].Dispose();
                    _framesCache.RemoveAt(0);
                }
                _framesCache.Add(cache);
            }
            
        }
        /// <summary>
        /// In copy mode with no pending frame, it snapshots from the cache only if the raw buffer
        /// holds no data. A pending frame is then pushed once: both buffers are flushed,
        /// EnableFrame(false) is called on it, and the field is cleared without disposing it.
        /// </summary>
        public void OnExecute()
        {
            if (CopyFrame)
            {
                if (_coerciveInput == null && _framesCache.Count > 0)
                {
                    // 不知道在哪里进入暂停状态，因此只在当前buffer为空的情况下快照
                    var buffer = _modeRecord.RawInput.GetFrameBuffer();
                    if (!buffer.HasData())
                    {
                        TryEnterSingleFrameMode();
                    }
                }
                if (_coerciveInput != null)
                {
                    _modeRecord.RawInput.ExecuteFlushFrames();
                    _modeRecord.ProcessingOutput.ExecuteFlushFrames();
                    _coerciveInput.EnableFrame(false);
                    _coerciveInput = null;
                }
            }
        }
        /// <summary>
        /// Disposes every cached frame and empties the list under its lock; the pending still frame
        /// is left as is.
        /// </summary>
        public void ResetCaches()
        {
            lock (((System.Collections.ICollection)_framesCache).SyncRoot)
            {
                _framesCache.ForEach(x => x.Dispose());
                _framesCache.Clear();
            }
        }
        #endregion
        private void CleanupCoerciveInput()
        {
            if (_coerciveInput != null)
            {
                _coerciveInput.Dispose();
                _coerciveInput = null;
            }
        }
        /// <summary>
        /// Releases the pending still frame and all cached frames.
        /// </summary>
        public void Dispose()
        {
            CleanupCoerciveInput();
            ResetCaches();
        }
    }
}
