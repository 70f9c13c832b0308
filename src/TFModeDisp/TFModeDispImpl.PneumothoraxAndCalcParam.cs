/*
 * Runs the lung AI features (pneumothorax detection, B-line detection, color table and mask setup)
 * and routes CalcParam requests to the matching calculators. ProcessLungAutoPneumothorax picks a
 * path. Single-frame replay reuses a stored result. Live reads frames that
 * CacheLungAiProcessedFrame put in _lungAiCache. Other replay modes rebuild frames through
 * GenerateLungFrame and the sub process unit chain. The live and replay paths both convert frames
 * with SwSconvPneumothoraxGrayTransform, detect into PneumothoraxOutputFrame and color the tissue
 * bitmap through DoPneumothoraxBGRXMapping, which uses _mask and _rgbNativeArray. The two
 * pneumothorax levels are shared under a lock on their array. RetrieveLung loads the settings and
 * offline caches that these paths read, and DisposeLung frees the native resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.Render;
using Alsaren.DataManager;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.AI;
using Alsaren.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;
using RecordNativeArray = Alsaren.DataManager.Utilities.RecordNativeArray;
using IntRect = Alsaren.Infrastructure.DataTypes.IntRect;
using IntSize = Alsaren.Infrastructure.DataTypes.IntSize;
using LiveRecord = Alsaren.DataManager.Records.LiveRecord;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl :
        Visualizer,
        IAIRecognizeVisualizer,
        ITFModeDisp,
        ISubProcessUnit
    {
        /// <summary>
        /// Builds the pixel mask later passed as BitmapMask during color mapping. It feeds a
        /// uniform 255 frame of the lung grid size through the same grayscale conversion used for
        /// real frames, so the mask holds what that conversion writes over the full viewport, and
        /// pixels it leaves alone stay zero.
        /// </summary>
        private void UpdateMask()
        {
            // Frees the previous mask before replacing it; on the first call _mask is null and
            // nothing is freed.
            _mask?.Dispose();
            NativeArray maskData = new NativeArray(_lungFrameGridSize.Current.X * _lungFrameGridSize.Current.Y);
            NativeMemory.MemSet(maskData.Start, maskData.Length, 255);
            IVector3D size = _lungFrameGridSize.Current;
            GraphTransformParam param = CreateGraphTransformParam();
            // Clears the second mode record and frame slot so only the primary mode's data is
            // converted.
            param.ModeRecords[1] = null;
            param.Frames[1] = null;
            // Wraps maskData's memory as a frame whose row stride equals the grid width, so the
            // frame does not own a copy of the data.
            Frame frame = Frame.CreateFrame(maskData.Start, size, size.X, 1, _dataMgrTimeStamp, null);
            param.Frames[0] = frame;
            // The dirty rectangle starts at the origin and spans the whole lung viewport, giving a
            // mask the same size as the converted lung image.
            _mask = SwSconvPneumothoraxGrayTransform(param, new IntRect(0, 0, _lungViewPort.Current.Width, _lungViewPort.Current.Height));
            ((IDisposable)frame).Dispose();
            maskData.Dispose();
        }

        /// <summary>
        /// Converts the current frame's dirty region to 8-bit grayscale and stores it in
        /// _lungAiCache with the boundary, grid size and flip flags in effect, so the live
        /// pneumothorax path can later fetch several recent frames.
        /// </summary>
        private void CacheLungAiProcessedFrame(IntRect dirtyRect)
        {
            TimeStamp timeStamp = _dataMgrTimeStamp;
            // Each timestamp is converted at most once; a repeated call for a cached timestamp
            // returns without work.
            if (_lungAiCache.IsCached(timeStamp))
                return;
            IntSize size = _lungViewPort.Current;
            GraphTransformParam param = CreateGraphTransformParam();
            // Only the primary mode is converted, as in UpdateMask.
            param.ModeRecords[1] = null;
            param.Frames[1] = null;
            NativeArray nativeArray = SwSconvPneumothoraxGrayTransform(param, dirtyRect);
            _lungAiCache.Addframe(nativeArray, size, timeStamp, _imageBoundary.Current, _lungFrameGridSize.Current,
                _convertParamter.UpDown.Current, _convertParamter.LeftRight.Current, false);
            Logger.ForceWriteLineIf(_lungAiDebug,
                string.Format("[lung] Cached Frame starting...Time:[{0}]...DirtyRect:[{1}]", timeStamp, dirtyRect));
        }

        /// <summary>
        /// Returns true when a pneumothorax result was produced. Single-frame replay, live and
        /// other replay modes each take their own path.
        /// </summary>
        private bool ProcessLungAutoPneumothorax()
        {
            if (_singleFrameReplay)
            {
                return ProcessAutoPneumothoraxSingleFrameReplay();
            }

            IntSize size = _lungViewPort.Current;
            TimeStamp timeStamp = _dataMgrTimeStamp;
            int numOfFrames = _lungPneumothoraxFramesNum.Current;
            bool result;
            if (_runMode == RunModeEnum.Live)
            {
                result = ProcessAutoPneumothoraxLive(size, numOfFrames, timeStamp);
            }
            else
            {
                result = ProcessAutoPneumothoraxReplay(numOfFrames, timeStamp);
            }

            // On failure the output frame is reset and both levels are set to -1, so stale values
            // from an earlier success are not shown.
            if (!result)
            {
                _lungAiCache.PneumothoraxOutputFrame.Reset();
                // Locked because DoPneumothoraxBGRXMapping writes the same array.
                lock (_lungAutoPneumothoraxLevel)
                {
                    _lungAutoPneumothoraxLevel[0] = -1;
                    _lungAutoPneumothoraxLevel[1] = -1;
                }
            }

            return result;
        }

        /// <summary>
        /// Produces a tightly packed 8-bit buffer of dirtyRect's size that the caller owns and must
        /// dispose. The conversion writes rows at the display stride for 8bpp indexed data. When
        /// that stride differs from the width, the rows are repacked. For example, with a stride of
        /// 304 and a width of 301, row i is copied as 301 bytes from offset i*304 to offset i*301.
        /// </summary>
        private NativeArray SwSconvPneumothoraxGrayTransform(GraphTransformParam graphTransformParam, IntRect dirtyRect)
        {
            IntSize sizeOfImage = new IntSize(dirtyRect.Width, dirtyRect.Height);
            int displaySpace = DisplaySetting.GetDisplaySpace(BfColorFormat.Format8bppIndexed, sizeOfImage.Width);
            NativeArray result = new NativeArray(displaySpace * sizeOfImage.Height);
            // Zeroing first leaves every pixel the conversion does not write at 0, which
            // UpdateMask relies on.
            NativeMemory.MemZero(result.Start, result.Length);
            // The graph transformer is shared, so it runs under _mutex, the same lock CalcParam
            // hands to its calculators.
            lock (_mutex)
            {
                _graphTransformer.SwSconv2DPureGraphTransform(graphTransformParam, result, dirtyRect);
            }

            if (displaySpace != sizeOfImage.Width)
            {
                NativeArray nativeArray = new NativeArray(sizeOfImage.Width * sizeOfImage.Height);
                int width = sizeOfImage.Width;
                for (int i = 0; i < sizeOfImage.Height; i++)
                {
                    NativeMemory.Copy(nativeArray.Address(i * width), result.Address(i * displaySpace), width);
                }

                // The padded buffer is released once its rows are copied, and the packed one is
                // returned in its place.
                result.Dispose();
                result = nativeArray;
            }

            return result;
        }

        /// <summary>
        /// Succeeds only when the cache yields exactly numOfFrames frames for this viewport and
        /// grid size. A partial set is logged and treated as failure rather than run with fewer
        /// frames.
        /// </summary>
        private bool ProcessAutoPneumothoraxLive(IntSize viewPort, int numOfFrames, TimeStamp time)
        {
            IList<LungFrameCache> frames = _lungAiCache.GetFrames(time, numOfFrames, viewPort, _lungFrameGridSize.Current);
            if (frames.Count == numOfFrames)
            {
                return ProcessAutoPneumothoraxWidthPleuralLine(frames, time);
            }

            Logger.ForceWriteLineIf(_lungAiDebug,
                string.Format("[lung] AutoPneumothorax Live Failed...Frames:[{0}/({1})]]", frames.Count, numOfFrames));
            return false;
        }

        /// <summary>
        /// Replay has no pre-cached frames. It collects candidate frame times and lets the cache
        /// build missing frames with GenerateLungFrame, which returns null for frames of another
        /// grid size.
        /// </summary>
        private bool ProcessAutoPneumothoraxReplay(int numOfFrames, TimeStamp time)
        {
            int actualRequireFrameNum = numOfFrames;
            // In suspended replay twice as many candidate times are gathered, e.g. 8 frames needed
            // gives 16 times. The returned count is still checked against numOfFrames.
            if (_runMode == RunModeEnum.SuspendedReplay)
            {
                actualRequireFrameNum = Convert.ToInt32(numOfFrames * 2);
            }

            IList<TimeStamp> frameTimes = GetLungAutoPneumothoraxFrameTimes(time, actualRequireFrameNum);
            IList<LungFrameCache> frames =
                _lungAiCache.GetFrames(frameTimes, GenerateLungFrame, numOfFrames, _lungFrameGridSize.Current);
            if (frames.Count == numOfFrames)
            {
                return ProcessAutoPneumothoraxWidthPleuralLine(frames, time);
            }

            Logger.ForceWriteLineIf(_lungAiDebug,
                string.Format("[lung] AutoPneumothorax Replay Failed. Frames Generate not enough...Frames:[Have:({0})/Need:({1})]"
                    , frames.Count, numOfFrames));
            return false;
        }

        /// <summary>
        /// Resizes the shared output frame to the boundary size, crops every input frame to the
        /// boundary under the current flip flags, and passes the cropped pointers with both
        /// thresholds to the detection algorithm. The result is written straight into
        /// PneumothoraxOutputFrame's buffer.
        /// </summary>
        private bool DoAutoPneumothorax(IList<LungFrameCache> bitmapCaches, IntRect boundary)
        {
            IntSize boundarySize = new IntSize(boundary.Width, boundary.Height);
            // The output frame must match the boundary size before its buffer pointer is read
            // below.
            _lungAiCache.PneumothoraxOutputFrame.Update(boundarySize, _convertParamter.UpDown.Current,
                _convertParamter.LeftRight.Current);
            IntPtr[] croppedFrames = new IntPtr[bitmapCaches.Count];
            for (int i = 0; i < croppedFrames.Length; i++)
            {
                NativeArray croppedData = bitmapCaches[i].GetCroppedData(boundary, _convertParamter.UpDown.Current,
                    _convertParamter.LeftRight.Current);
                croppedFrames[i] = croppedData.Start;
            }

            IntPtr output = _lungAiCache.PneumothoraxOutputFrame.Buffer.Start;
            AutoPneumothoraxParam autoPneumothoraxParam = new AutoPneumothoraxParam
            {
                ColorMap = IntPtr.Zero,
                InputFrames = croppedFrames,
                OutputFrame = output,
                Size = boundarySize,
                NumOfFrames = bitmapCaches.Count,
                ThresholdGT = _LungAutoPneumothoraxThresholdGT.Current,
                ThresholdLT = _LungAutoPneumothoraxThresholdLT.Current
            };
            bool result = _lungAiAlgorithm.AutoPneumothorax(autoPneumothoraxParam);
            Logger.ForceWriteLineIf(_lungAiDebug, "[lung] DoAutoPneumothorax  " + (result ? "Success" : "Failed"));
            return result;
        }

        /// <summary>
        /// Coloring only happens after detection succeeds. On failure the caller resets the output
        /// and levels.
        /// </summary>
        private bool ProcessAutoPneumothoraxWidthPleuralLine(IList<LungFrameCache> bitmapCaches, TimeStamp time)
        {
            IntRect boundary = _imageBoundary.Current;
            Logger.ForceWriteLineIf(_lungAiDebug,
                string.Format("[lung] ProcessAutoPneumothoraxWidthPleuralLine Starting,Boundary：{0}", boundary));
            bool result = DoAutoPneumothorax(bitmapCaches, boundary);
            if (!result)
            {
                return false;
            }

            // Maps the detection output onto the tissue bitmap using the current pleural line data
            // and the lung color table.
            DoPneumothoraxBGRXMapping(_pleuralLineData, BitmapInfo, _lungAiCache.PneumothoraxOutputFrame.Buffer, boundary,
                _rgbNativeArray);
            return true;
        }

        /// <summary>
        /// Raises the GlobalContext_AutoPennLT callback on the primary mode record, with the record
        /// itself as the sender.
        /// </summary>
        internal void TriggerLungDataChanged()
        {
            var mode = ModeRecords[0];
            mode.DoTriggerCallback(UpdateIdEnum.GlobalContext_AutoPennLT, mode, null);
        }

        /// <summary>
        /// Fills a mapping request from the pneumothorax buffer, tissue bitmap, mask, color table,
        /// orientation and opacity. It runs the mapping and then publishes the two levels it
        /// reports. _mask must already exist, so UpdateMask has to run first.
        /// </summary>
        private void DoPneumothoraxBGRXMapping(PleuralLineDataInfo pleuralLineData, BitmapInfo tissueBitmap, NativeArray pneumothoraxData,
            IntRect boundary, NativeArray colorMap)
        {
            ColorMappingParam param = new ColorMappingParam
            {
                PneumothoraxData = pneumothoraxData.Start,
                Boundary = boundary,
                Bitmap = tissueBitmap.BackBuffer.Start,
                BitmapSize = new IntSize(tissueBitmap.PixelWidth, tissueBitmap.PixelHeight),
                BitmapMask = _mask.Start,
                SensitivityThreshold = _pneumothoraxBGRXMappingThreshold,
                Colormap = colorMap.Start,
                UpDown = _convertParamter.UpDown.Current,
                Transparency = _lungColorMapOpacity.Current,
                PleuralLineData = pleuralLineData,
            };

            _lungAiAlgorithm.AutoPneumothoraxMapping(param);
            // The level array doubles as its own lock; ProcessLungAutoPneumothorax takes the same
            // lock when resetting it.
            lock (_lungAutoPneumothoraxLevel)
            {
                _lungAutoPneumothoraxLevel[0] = param.PneumothoraxLevel[0];
                _lungAutoPneumothoraxLevel[1] = param.PneumothoraxLevel[1];
            }
        }

        /// <summary>
        /// Shows a stored pneumothorax result instead of detecting again. Pleural line data saved
        /// with the record is moved into the current boundary and orientation, or left empty if
        /// none can be made. Returns false when no valid cached result exists.
        /// </summary>
        private bool ProcessAutoPneumothoraxSingleFrameReplay()
        {
            PleuralLineDataInfo transformedInfo = null;
            IntRect boundary = _imageBoundary.Current;
            if (_pleuralLineCacheData != null)
            {
                transformedInfo = PleuralLineDataInfo.Transform(_pleuralLineCacheData, boundary,
                    _convertParamter.UpDown.Current, _convertParamter.LeftRight.Current);
            }

            if (transformedInfo == null)
            {
                transformedInfo = new PleuralLineDataInfo();
            }

            PneumothoraxCache cacheData = _lungAutoPneumothoraxSingleFrameReplayCache;
            if (cacheData != null && cacheData.IsValid())
            {
                IImageTransformer transformer = ServiceManager.Instance.GetService<IImageTransformer>();
                BitmapInfo backTissueBitmap = BitmapInfo;
                // The cached buffer is scaled from its stored size to the current boundary with
                // nearest-neighbour sampling.
                IntSize backTissueBitmapSize = cacheData.Size;
                IntSize boundarySize = new IntSize(boundary.Width, boundary.Height);
                NativeArray nativeArray = new NativeArray(0);
                transformer.Resize(cacheData.Buffer, nativeArray, backTissueBitmapSize, boundarySize,
                    InterpolationEnum.NearestNeighbor, 1);
                // A flip is needed only where the current orientation differs from the one stored
                // with the cache. For example, stored VerticalReverse true with current UpDown
                // true means no vertical flip, and current UpDown false means one.
                bool up = _convertParamter.UpDown.Current != cacheData.VerticalReverse;
                bool left = _convertParamter.LeftRight.Current != cacheData.LateralReverse;
                // Without a flip, the resized buffer itself is mapped and copied.
                NativeArray nativeArray2 = nativeArray;
                if (up || left)
                {
                    nativeArray2 = new NativeArray(0);
                    transformer.Reverse(nativeArray, nativeArray2, boundarySize, up, left, 1);
                }
                
                DoPneumothoraxBGRXMapping(transformedInfo, backTissueBitmap, nativeArray2, boundary, _rgbNativeArray);
                _lungAiCache.PneumothoraxOutputFrame.Update(boundarySize, _convertParamter.UpDown.Current,
                    _convertParamter.LeftRight.Current);
                // The output frame is resized first, then receives the oriented result, so later
                // reads see the same data that was colored.
                nativeArray2.CopyTo(_lungAiCache.PneumothoraxOutputFrame.Buffer);
                nativeArray2.Dispose();
                nativeArray.Dispose();
                // Keeps the transformed pleural line data as the current one for later mapping and
                // B-line work.
                _pleuralLineData = transformedInfo;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Derives the horizontal extent of the image from four native values. Left is the smaller
        /// of the first and third values, right the larger of the second and fourth, and the width
        /// is rounded down to even. The top is always 0 and the height the full viewport. When the
        /// native array is null or not four long, the full viewport is used.
        /// </summary>
        private IntRect GetImageBoundary(IntSize viewPort)
        {
            int[] imageBoundaryNative = _graphTransformer.GetImageBoundary();
            int boundaryLeft = 0;
            int boundaryTop = 0;
            int boundaryWidth = viewPort.Width;
            int boundaryHeight = viewPort.Height;
            if (imageBoundaryNative != null && imageBoundaryNative.Length == 4)
            {
                int left = Math.Min(imageBoundaryNative[0], imageBoundaryNative[2]);
                int right = Math.Max(imageBoundaryNative[1], imageBoundaryNative[3]);
                boundaryLeft = left;
                // Example: values 100, 540, 90, 545 give left 90, right 545 and width 455/2*2 =
                // 454.
                boundaryWidth = Math.Abs(right - left) / 2 * 2;
                // The width is taken before left is clamped. With left -10 and right 300 the width
                // stays 310 and left becomes 0.
                if (boundaryLeft < 0)
                {
                    boundaryLeft = 0;
                }

                // Example: viewport width 640, left 400, width 300 overflows, so the width becomes
                // (640-400)/2*2 = 240.
                if (boundaryLeft + boundaryWidth > viewPort.Width)
                {
                    boundaryWidth = (viewPort.Width - boundaryLeft) / 2 * 2;
                }
            }

            return new IntRect(boundaryLeft, boundaryTop, boundaryWidth, boundaryHeight);
        }

        /// <summary>
        /// Builds one cache entry for replay from the processed frame at the given time. It returns
        /// null when no frame exists or its grid size differs from the current lung grid, so frames
        /// from another setup are never mixed in. The entry records the orientation, boundary and
        /// grid size in effect.
        /// </summary>
        private LungFrameCache GenerateLungFrame(TimeStamp timeStamp)
        {
            Frame frame = GetProcessedFrame(ModeRecords[0].Kind(), timeStamp.Time);
            if (frame != null)
            {
                if (frame.GridSize != _lungFrameGridSize.Current)
                {
                    return null;
                }
            }

            if (frame != null)
            {
                IntRect viewPort = _viewPort;
                // Shifts the viewport to the origin, so the converted buffer covers the viewport's
                // size starting at 0,0.
                viewPort.Offset(-_viewPort.Left, -_viewPort.Top);
                ModeRecord[] modeRecords = ModeRecords.ToArray();
                // Only the primary mode is converted; the second slot is left empty.
                modeRecords[1] = null;
                Frame[] frames = {frame, null};
                GraphTransformParam graphTransformParam = new GraphTransformParam(_convertParamter.RzOn.Current,
                    frames, modeRecords, _imgLutProxy, _dataMgrTimeStamp, true);
                NativeArray result = SwSconvPneumothoraxGrayTransform(graphTransformParam, viewPort);
                return new LungFrameCache(result, new IntSize(viewPort.Width, viewPort.Height), timeStamp)
                {
                    VerticalReverse = _convertParamter.UpDown.Current,
                    LateralReverse = _convertParamter.LeftRight.Current,
                    ImageBoundary = _imageBoundary.Current,
                    GridSize = _lungFrameGridSize.Current
                };
            }

            return null;
        }

        /// <summary>
        /// Picks up to num frame times whose grid size matches the frame at timeStamp. It walks the
        /// raw frames between timeStamp - 2 and timeStamp from the last element back to the first
        /// and stops as soon as num are found. An empty list comes back when no frame exists at
        /// timeStamp.
        /// </summary>
        private IList<TimeStamp> GetLungAutoPneumothoraxFrameTimes(TimeStamp timeStamp, int num)
        {
            List<TimeStamp> ret = new List<TimeStamp>();
            ModeRecord modeRecord = ModeRecords[0];
            Frame frame = modeRecord.RawInput.GetFrame(timeStamp, true);
            if (frame == null)
            {
                return ret;
            }

            IVector3D gridSize = frame.GridSize;
            // The window ends at the requested time, so no later frames are chosen.
            TimeStamp startTime = timeStamp - 2;
            TimeStamp endTime = timeStamp;
            TimeInterval timeInterval = new TimeInterval(startTime, endTime);
            Frame[] frames = modeRecord.RawInput.GetFrames(timeInterval);
            ret.Capacity = frames.Length;
            for (int i = frames.Length - 1; i >= 0; i--)
            {
                if (frames[i].GridSize == gridSize)
                {
                    ret.Add(frames[i].FrameTime);
                }

                if (ret.Count == num)
                {
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Restores B-line results saved with the record, placed in the current boundary and
        /// orientation. If the transform yields null, empty data is used. Returns true whenever
        /// saved data exists.
        /// </summary>
        private bool ProcessAutoBLineSingleFrameReplay()
        {
            IntRect boundary = _imageBoundary.Current;
            if (_bLineCacheData != null)
            {
                BLineDataInfo? nullable = BLineDataInfo.Transform(_bLineCacheData, boundary,
                    _convertParamter.UpDown.Current, _convertParamter.LeftRight.Current);
                _bLineData = nullable ?? new BLineDataInfo();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs the cached lung frame for the current data time; without one it returns false and
        /// _bLineData is unchanged. The depth parameter read at time is multiplied by 100 before
        /// use. The algorithm also gets the current pleural line data and writes its result
        /// straight into _bLineData.
        /// </summary>
        private bool ProcessAutoBLineLiveAndReplay(TimeStamp time)
        {
            LungFrameCache lungFrameCache = _lungAiCache.GetFrame(_dataMgrTimeStamp);
            if (lungFrameCache != null)
            {
                ProcessingCache processingCache = InputProcessCaches[0];
                processingCache.TryGetParameter(RecordParams.ControlPara1, out double imgDepth, time,
                    ParamCategoryEnum.Raw);
                imgDepth *= 100;
                var cmPerPixel = GetCmPerPixel(time);
                AutoBLineParam param = new AutoBLineParam
                {
                    ImgDepth = imgDepth,
                    Size = lungFrameCache.Size,
                    Boundary = _imageBoundary.Current,
                    Frame = lungFrameCache,
                    PleuralLineData = _pleuralLineData,
                    LeftRight = _convertParamter.LeftRight.Current,
                    UpDown = _convertParamter.UpDown.Current,
                    CmPerPixel = cmPerPixel,
                };
                bool ret = _lungAiAlgorithm.AutoBLine(param, out _bLineData);
                return ret;
            }

            return false;
        }

        private bool ProcessAutoBLine()
        {
            if (_singleFrameReplay)
            {
                return ProcessAutoBLineSingleFrameReplay();
            }

            bool result = ProcessAutoBLineLiveAndReplay(_dataMgrTimeStamp);
            return result;
        }

        private void ProcessAutoALine()
        {
        }

        /// <summary>
        /// Runs only while the native color table is empty, so later calls do nothing. It copies
        /// _rgBytes as is into the native table used for mapping. It also builds a 768-byte table,
        /// three bytes per entry, from the first three bytes of each four-byte entry in reverse
        /// order. For example, entry bytes b0 b1 b2 b3 become b2 b1 b0. _rgBytes must hold at least
        /// 1024 bytes for the 256 entries read.
        /// </summary>
        private void InitLungColorTable()
        {
            if (_rgbNativeArray.Length == 0)
            {
                _rgbNativeArray.Resize(_rgBytes.Length);
                Marshal.Copy(_rgBytes, 0, _rgbNativeArray.Start, _rgBytes.Length);

                byte[] post = new byte[768];
                for (int colorcnt = 0; colorcnt < 256; ++colorcnt)
                {
                    post[colorcnt * 3] = _rgBytes[colorcnt * 4 + 2];
                    post[colorcnt * 3 + 1] = _rgBytes[colorcnt * 4 + 1];
                    post[colorcnt * 3 + 2] = _rgBytes[colorcnt * 4];
                }

                // The three-byte table is handed to the primary mode's render record as its color
                // table.
                ModeRecords[0].RenderRecord.SetParameter(RecordParams.ColorTable, post);
            }
        }
        
        /// <summary>
        /// Loads the lung AI switches, frame count, sensitivity, thresholds and opacity from the
        /// render record. Offline review means a non-live record with IsQuant set. Only there are
        /// the saved pleural line, pneumothorax and B-line blobs read; they feed the single-frame
        /// replay paths.
        /// </summary>
        private void RetrieveLung()
        {
            bool isOfflineReview = _record is not LiveRecord
                                   && _record.GetParameter<bool>(ParamCategoryEnum.Set, RecordParams.IsQuant);
            
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara2, ref _isLungAi);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara3,
                ref _isLungAutoPneumothorax);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara6, ref _isLungALine);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara5, ref _isLungAutoBLine);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara7,
                ref _isLungAutoPleuralLine);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara4,
                ref _lungPneumothoraxFramesNum);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara13,
                ref _lungPneumothoraxSensitivity);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara15,
                ref _bLineDoQuant);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.FloatPar18,
                ref _LungAutoPneumothoraxThresholdLT);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.FloatPar19,
                ref _LungAutoPneumothoraxThresholdGT);
            ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.ControlPara21,
                ref _lungColorMapOpacity);
            if (isOfflineReview)
            {
                byte[] plData = Array.Empty<byte>();
                if (ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.CellString1,
                        ref plData))
                {
                    _pleuralLineCacheData = PleuralLineDataInfo.FromBytes(plData);
                }

                byte[] pCacheData = Array.Empty<byte>();
                // The pneumothorax and B-line blobs are parsed only when deserialization succeeds
                // and the blob is not empty.
                if (ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.CellString3,
                        ref pCacheData) && pCacheData.Length != 0)
                {
                    _lungAutoPneumothoraxSingleFrameReplayCache = PneumothoraxCache.LoadFrom(pCacheData);
                }
                
                byte[] bLineData = Array.Empty<byte>();
                if (ParamDeserialize(ParamCategoryEnum.Raw, _renderRecord, RecordParams.CellString5,
                        ref bLineData) && bLineData.Length != 0)
                {
                    _bLineCacheData = BLineDataInfo.FromBytes(bLineData);
                }
            }
        }

        /// <summary>
        /// The algorithm and the replay cache are nulled after disposal, so a repeated call skips
        /// them.
        /// </summary>
        private void DisposeLung()
        {
            if (_lungAiAlgorithm != null)
            {
                _lungAiAlgorithm.Dispose();
                _lungAiAlgorithm = null;
            }

            if (_lungAutoPneumothoraxSingleFrameReplayCache != null)
            {
                _lungAutoPneumothoraxSingleFrameReplayCache.Dispose();
                _lungAutoPneumothoraxSingleFrameReplayCache = null;
            }

            _rgbNativeArray.Dispose();
            _lungAiCache.Dispose();
            _mask?.Dispose();
        }

        /// <summary>
        /// Passes a frame through the chain of sub process units registered for the mode. For units
        /// A, B and C, A.Update(time) gives f1, B.Update(f1) gives f2, and C.Update(f2) gives the
        /// result. If any step returns null the chain stops and null is returned. Null also comes
        /// back when no units are registered for the mode.
        /// </summary>
        private Frame GetProcessedFrame(ModeType modeType, double dataTime)
        {
            if (_subProcessUnits != null && _subProcessUnits.TryGetValue(modeType, out var subPus))
            {
                Frame frame = null;
                for (int i = 0; i < subPus.Count; i++)
                {
                    if (i == 0)
                    {
                        frame = subPus[i].Update(dataTime);
                    }
                    else
                    {
                        if (frame == null)
                        {
                            break;
                        }

                        frame = subPus[i].Update(frame);
                    }
                }

                return frame;
            }

            return null;
        }

        /// <summary>
        /// GetProcessedFrame reads this dictionary, so replay frame generation finds nothing until
        /// it is set.
        /// </summary>
        public void SetSubProcessUnits(Dictionary<ModeType, IList<IProcessUnit>> subProcessUnits)
        {
            _subProcessUnits = subProcessUnits;
        }

        /// <summary>
        /// Answers a parameter request. It returns NotInitialized before initialization and
        /// WrongModelCategory for models other than the record, the render record or the primary
        /// mode record; the render cache counts as the render record. Named parameters are handled
        /// first, then the registered auto calculators, then the flow velocity cases. Any other
        /// name returns RzTiltMask cast to a run result.
        /// </summary>
        public override ProcessMgr.RunResult CalcParam(DataModelBase dataModelBase, RecordParams paramName, object placement,
            ref object returnValue)
        {
            if (!_initialized)
                return ProcessMgr.RunResult.NotInitialized;
            var recordModel = dataModelBase == _renderCache ? _renderRecord : dataModelBase;
            if (recordModel != _record && recordModel != _renderRecord && recordModel != ModeRecords[0])
                return ProcessMgr.RunResult.WrongModelCategory;

            // The trigger times stored here are used by later StrainRateProfile requests, so they
            // must be sent first.
            if (paramName == RecordParams.StrainTrigTimes)
            {
                _strainTrigTimes = (List<double>)placement;
                return ProcessMgr.RunResult.Success;
            }
            if (paramName == RecordParams.StrainRateProfile)
            {
                var param = (IReadableList<Tuple<NativeArray, TimeStamp>>)placement;
                returnValue = _isVetProduct
                    ? ComputeStrainRateProfileForVet(param, _strainTrigTimes)
                    : ComputeStrainRateProfile(param, _strainTrigTimes);
                return ProcessMgr.RunResult.Success;
            }

            if (paramName == RecordParams.AutoCardiacSimpsonTrace)
            {
                // The diagnosis model is loaded for this one request and unloaded right after the
                // trace is computed.
                _autoEfAiService.LoadDiagnosisModel();
                var tupleParam = (Tuple<bool, List<Tuple<NativeArray, TimeStamp>>>)placement;
                returnValue = GetAutoCardiacSimpsonTrace(tupleParam);
                _autoEfAiService.UnLoadDiagnosisModel();
                return ProcessMgr.RunResult.Success;
            }

            if (paramName == RecordParams.QueryKVEvaluationData)
            {
                returnValue = DoVFetus(true);
                return ProcessMgr.RunResult.Success;
            }

            if (paramName == RecordParams.PulmonaryVascularityIndex_TimeIndex)
            {
                returnValue = CalPMVITimeIndex(placement);
                return ProcessMgr.RunResult.Success;
            }

            if (paramName == RecordParams.AutoDopplerTrace)
            {
                // placement must be a tuple of an int and the frame list, or the cast throws.
                var (isDiagMode, array) = (Tuple<int,
                    IReadableList<Tuple<NativeArray, TimeStamp>>>)placement;
                returnValue = ComputeCardiacEventDetection(isDiagMode, array);
                return ProcessMgr.RunResult.Success;
            }
            
            if (paramName == RecordParams.AutoMitralvalvetrace1)
            {
                returnValue = CalURMData(placement);
                return ProcessMgr.RunResult.Success;
            }
            if (paramName == RecordParams.URMVideo)
            {
                returnValue = CalURMVideo();
                return ProcessMgr.RunResult.Success;
            }

            var runResult = (ProcessMgr.RunResult)RzTiltMask;
            var calculator = AutoCalculatorBase.Calculators.TryGetItem(paramName);
            if (calculator != null)
            {
                // Calculators get the shared mutex so their work does not overlap the graph
                // transformer.
                calculator.Calculate(placement, CreateAutoMeasureParameter(), ref returnValue, _mutex);
                runResult = ProcessMgr.RunResult.Success;
            }
            else
            {
                switch (paramName)
                {
                    case RecordParams.TemporalInformation:
                    case RecordParams.GrayRecord3:
                    case RecordParams.ULTSpeed:
                    {
                        // When no flow velocity calculator exists, returnValue is left unchanged
                        // but the result is still Success.
                        _flowVelCalculator?.Calculate(paramName, placement, CreateFlowVelFetchParameter(),
                            ref returnValue, _mutex);
                        runResult = ProcessMgr.RunResult.Success;
                        break;
                    }
                }
            }

            return runResult;
        }

        /// <summary>
        /// Converts a color index into a time within the cine range. arg must be an int array of at
        /// least two values, which go to the native lookup with the accumulated PMVI frame. An
        /// index of 0 or less gives 0. Otherwise the time is linear in the index: PMVIColorOffset
        /// maps to 0 and 255 maps to the full _cineEnd - _cineStart.
        /// </summary>
        public double CalPMVITimeIndex(object arg)
        {
            GraphTransformParam graphTransformParam = CreateGraphTransformParam();
            int[] array = (int[])arg;
            RecordNativeArray bts = ModeRecords[0].GetParameter<RecordNativeArray>(RecordParams.PMVI_ACC_FRAME, null, _dataMgrTimeStamp);
            int index = _graphTransformer.GetPMVITimeIndex(bts.Start, array[0], array[1]);
            double timeIndex = 0;
            if (index > 0)
            {
                timeIndex = ((double)index - PMVIColorOffset) / (255.0 - PMVIColorOffset) * (_cineEnd - _cineStart);
            }

            return timeIndex;
        }
    }
}
