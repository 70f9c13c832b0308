/*
 * Splits a row range into blocks that overlap at inner edges and runs one filter job per block on
 * worker threads. Seperate or SeperateNcd fills the block list. Each FilterInfo then gets a proxy
 * and a packed copy of its block's span of every beam row through Initialize. Run queues every
 * job, waits on all finish events and fails if any proxy's Execute returned false. Each FilterInfo
 * owns its buffers and proxy and disposes them in Destroy or on replacement.
 */
using System.Collections.Generic;
using System.Threading;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.UtilityService;
using Alsaren.ScanHq.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.Common
{
    /// <summary>
    /// One block: dataSamples positions from dataIndex, widened by the overlaps, so Start() to
    /// End() is the inclusive span that is copied.
    /// </summary>
    public struct AsyncBlock
    {
        public int dataIndex;
        public int dataSamples;
        public int preOverlap;
        public int postOverlap;

        public int Width()
        {
            return dataSamples + preOverlap + postOverlap;
        }

        public int Start()
        {
            return dataIndex - preOverlap;
        }

        public int End()
        {
            return dataIndex + dataSamples + postOverlap - 1;
        }

        /// <summary>
        /// Block ends fall on truncated multiples of height/blockCount, and the last block takes
        /// the remainder. Example: height 10, 3 blocks, overlap 2 gives sizes 3, 3, 4 at 0, 3, 6,
        /// and the middle block spans 1 to 7.
        /// </summary>
        public static void Seperate(IList<AsyncBlock> blocks, int overlap, int blockCount, int height, bool logIt = false)
        {
            Logger.WriteLineInfoIf(logIt, "ASyncBlock width:{0}", height);
            float increment = (float)height / blockCount;
            int start = 0;
            for (int i = 0; i < blockCount; i++)
            {
                int samples = (int)(increment * (i + 1) - start);
                if (i == blockCount - 1)
                {
                    samples = height - start;
                }

                AsyncBlock block;
                block.dataIndex = start;
                block.preOverlap = i == 0 ? 0 : overlap;
                block.postOverlap = i == blockCount - 1 ? 0 : overlap;
                block.dataSamples = samples;
                start += samples;

                blocks.Add(block);
                Logger.WriteLineInfoIf(logIt, "ASyncBlock: start:{0}, width:{1}, end:{2}", block.Start(), block.Width(), block.End());
            }
        }
    }

    public class FilterInfo
    {
        public NativeArray _pOut;
        int _w;
        int _h;
        ManualResetEvent _FinishedEvent;
        /// <summary>
        /// Capacity of both buffers. It only grows, and this value, not the current block size, is
        /// what is passed to the proxy's Execute.
        /// </summary>
        int _outSize;

        NativeArray _pIn;
        int _inputSize;

        FilterProxy _pFilterProxy;

        bool _successful;

        /// <summary>
        /// Shared by all instances; while true, Start queues nothing and leaves the finish event as
        /// it is.
        /// </summary>
        public static bool CancelPending = false;


        public FilterInfo()
        {
            // Created signaled so that waits before the first Start return at once.
            _FinishedEvent = new ManualResetEvent(true);
            _successful = false;
        }

        public FilterProxy Proxy
        {
            get
            {
                return _pFilterProxy;
            }
        }

        /// <summary>
        /// Buffers and proxy are disposed even if the 500 ms wait timed out.
        /// </summary>
        public void Destroy()
        {
            if (!_FinishedEvent.WaitOne(500))
            {
                Logger.WriteLineError("FilterInfo.Destroy, wait finish event timeout");
            }

            if (_pOut != null)
            {
                _pOut.Dispose();
                _pOut = null;
            }

            if (_pIn != null)
            {
                _pIn.Dispose();
                _pIn = null;
            }

            if (_pFilterProxy != null)
            {
                _pFilterProxy.Dispose();
                _pFilterProxy = null;
            }
        }

        /// <summary>
        /// Disposes any previous proxy. Rows are packed one after another with stride Width().
        /// </summary>
        public void Initialize(FilterProxy filterProxy, System.IntPtr pIn, int samples, int beams,
            AsyncBlock blockInfo)
        {
            if (_pFilterProxy != null)
            {
                _pFilterProxy.Dispose();
            }
            _pFilterProxy = filterProxy;

            int outputSize = blockInfo.Width() * beams;
            if (_outSize < outputSize)
            {
                if (_pOut != null)
                {
                    _pOut.Dispose();
                }
                _pOut = new NativeArray(outputSize);
                _outSize = outputSize;

                if (_pIn != null)
                {
                    _pIn.Dispose();
                }
                _pIn = new NativeArray(outputSize);
            }

            for (int i = 0; i < beams; i++)
            {
                // Start() already includes preOverlap, so the copy takes in the neighbouring
                // block's edge positions.
                System.IntPtr src = pIn + samples * i + blockInfo.Start();
                System.IntPtr dest = (System.IntPtr)_pIn.Start + i * blockInfo.Width();
                NativeMemory.Copy(dest, src, blockInfo.Width());
            }

            _w = blockInfo.Width();
            _h = beams;

            _successful = false;
        }

        public void SetProcessNum(int num)
        {
            _pFilterProxy.SetProcessExcuteNum(num);
        }

        /// <summary>
        /// Replaces only the proxy; buffers and dimensions from an earlier Initialize are kept.
        /// </summary>
        public void Initialize(FilterProxy filterProxy)
        {
            if (_pFilterProxy != null)
            {
                _pFilterProxy.Dispose();
            }
            _pFilterProxy = filterProxy;

            _successful = false;
        }

        public WaitHandle GetFinishedEvent()
        {
            return _FinishedEvent;
        }

        public void Start()
        {
            // Cleared first, so a cancelled or unfinished job reads as unsuccessful.
            _successful = false;
            if (!CancelPending)
            {
                _FinishedEvent.Reset();

                AsyncTaskManager.Instance.QueueUserWorkItem(ExecuteOnce, null);
            }
        }

        public bool IsSuccessful()
        {
            return _successful;
        }

        /// <summary>
        /// Missing buffers go to the proxy as IntPtr.Zero. The event is set in every case, which
        /// releases Run and Destroy.
        /// </summary>
        private void ExecuteOnce(object state)
        {
            var inputPtr = System.IntPtr.Zero;
            var resultPtr = System.IntPtr.Zero;

            if (_pIn != null)
                inputPtr = _pIn.Start;

            if (_pOut != null)
                resultPtr = _pOut.Start;

            if (_pFilterProxy != null)
                _successful = _pFilterProxy.Execute(resultPtr, inputPtr, _outSize, _w, _h);

            _FinishedEvent.Set();
        }

        /// <summary>
        /// The list needs at least one filter, because the single-filter branch indexes filters[0]
        /// and runs it on the calling thread. With CancelPending set, WaitAll returns at once and
        /// every block is logged as failed.
        /// </summary>
        public static bool Run(IList<FilterInfo> filters)
        {
            var isSuccess = true;
            int count = filters.Count;
            if (count > 1)
            {
                WaitHandle[] handles = new WaitHandle[count];
                for (int i = 0; i < count; i++)
                {
                    filters[i].Start();
                    handles[i] = filters[i].GetFinishedEvent();
                }
                WaitHandle.WaitAll(handles);

                for (int i = 0; i < count; i++)
                {
                    if (!filters[i].IsSuccessful())
                    {
                        Logger.WriteLineError("FilterInfo.Run(block {0}) failed", i);
                        isSuccess = false;
                    }
                }
            }
            else
            {
                filters[0].ExecuteOnce(null);
                isSuccess = filters[0].IsSuccessful();
            }
            return isSuccess;
        }

        /// <summary>
        /// Every block but the last holds a multiple of 3 positions. Example: lens 100 and 3 blocks
        /// round to 33; rst is then 3, giving 36, so the indices are 0, 36, 72 and the last block
        /// holds 28.
        /// </summary>
        public static bool SeperateNcd(
            Vector<AsyncBlock> blocks,
            int overlap,
            int blockCount,
            int lens)
        {
            var sliceWidth = 3;

            int per = sliceWidth;
            var blockLens = (int)(lens / (float)blockCount + 0.5);
            var rst = per - (blockLens % per);
            blockLens += rst;

            for (int i = 0; i < blockCount; i++)
            {
                AsyncBlock block;
                block.dataIndex = blockLens * i;
                block.dataSamples = blockLens;

                block.preOverlap = overlap;
                if (i == 0)
                {
                    block.preOverlap = 0;
                }

                block.postOverlap = overlap;
                if (i == blockCount - 1)
                {
                    block.dataSamples = lens - ((blockCount - 1) * blockLens);
                    block.postOverlap = 0;
                }

                blocks.PushBack(block);
            }

            // The blocks are appended even when false is returned.
            if ((blocks[blocks.Count - 1].dataSamples < overlap) || (blocks[blocks.Count - 1].preOverlap > blocks[0].dataSamples))
            {
                return false;
            }

            return true;
        }
    }
}
