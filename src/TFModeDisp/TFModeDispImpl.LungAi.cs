/*
 * Caches per-frame image data for the lung analysis and holds the buffers and parameter bundles
 * passed to the analysis routines. LungAiCache keeps up to 18 LungFrameCache entries in a list
 * guarded by the list's SyncRoot. When a new frame arrives, it drops frames that are newer or
 * built on another grid size. It serves frame windows either from the cache or by creating missing
 * frames through a caller-supplied function. Each LungFrameCache owns its source buffer and builds
 * a cropped, flipped copy on demand, rebuilding it only when the request changes.
 * PneumothoraxCache holds a one-byte-per-pixel output frame that can be serialized with a 14-byte
 * header and read back, and PointsWrapper keeps point coordinates in one native array per rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.Controls.ImageControls.ImageControl.Info;
using Alsaren.Core.Graph;
using Alsaren.DataManager.AD;
using Alsaren.DataManager.Base.AbstractParams;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Processing.Graph;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Scanning;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Log;
using woanware;
using TaskEx = System.Threading.Tasks.Task;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp;

/// <summary>
/// Holds one frame's image buffer, the orientation it was captured in, and a lazily built cropped
/// copy. Dispose frees both buffers, so the array passed to the constructor becomes owned by this
/// object.
/// </summary>
internal class LungFrameCache : IDisposable
{
    /// <summary>
    /// Crop rectangle and flip flags of the last GetCroppedData call. Together with _croppedRect
    /// below, they form the key that decides whether _croppedData must be rebuilt.
    /// </summary>
    private bool _croppedVerticalReverse;

    private bool _croppedLateralReverse;

    private NativeArray _croppedData;

    private IntRect _croppedRect = IntRect.Empty;

    public LungFrameCache(NativeArray array, IntSize size, TimeStamp timeStamp)
    {
        Buffer = array;
        Size = size;
        TimeStamp = timeStamp;
        // Starts empty and is filled by the transformer on the first GetCroppedData call whose
        // arguments differ from the initial key.
        _croppedData = new NativeArray(0);
    }

    public NativeArray Buffer { get; private set; }

    public TimeStamp TimeStamp { get; private set; }

    public IntSize Size { get; private set; }

    public IntRect ImageBoundary { get; set; }

    public IVector3D GridSize { get; set; }

    /// <summary>
    /// Orientation the stored Buffer already has; GetCroppedData compares the requested flips
    /// against these two flags.
    /// </summary>
    public bool VerticalReverse { get; set; }

    public bool LateralReverse { get; set; }

    public void Dispose()
    {
        Buffer.Dispose();
        _croppedData.Dispose();
    }

    public NativeArray GetCroppedData(IntRect croppedRect, bool verticalReverse, bool lateralReverse)
    {
        // Rebuilds only when the rectangle or either flag differs from the previous call, so
        // repeated identical requests return the same buffer without copying. A first call with
        // IntRect.Empty and both flags false matches the initial key and returns the still-empty
        // _croppedData.
        if (_croppedRect != croppedRect || verticalReverse != _croppedVerticalReverse || lateralReverse != _croppedLateralReverse)
        {
            _croppedRect = croppedRect;
            _croppedLateralReverse = lateralReverse;
            _croppedVerticalReverse = verticalReverse;
            // The flips actually applied are the difference between the requested and the stored
            // orientation. If the buffer is already vertically reversed and the caller asks for
            // vertical reverse, verticalReverse2 is false and no vertical flip happens; asking for
            // no reverse on that buffer flips it back.
            var lateralReverse2 = lateralReverse != LateralReverse;
            var verticalReverse2 = verticalReverse != VerticalReverse;
            var transformer = ServiceManager.Instance.GetService<IImageTransformer>();
            transformer.Reverse(Buffer, _croppedData, Size, croppedRect, verticalReverse2, lateralReverse2);
        }

        // The returned array belongs to this cache: the next call with different arguments
        // overwrites it, and Dispose frees it.
        return _croppedData;
    }
}

/// <summary>
/// Output frame of the pneumothorax analysis: one byte per pixel of Size plus the orientation it
/// was produced in. Update runs under _lock.
/// </summary>
internal class PneumothoraxCache : IDisposable
{

    /// <summary>
    /// BinaryWriter writes each int as 4 bytes and each bool as 1, giving 4 + 4 + 4 + 1 + 1 = 14.
    /// </summary>
    private const int HeaderLength = 14; // int + int + int + 2 * byte

    public NativeArray Buffer { get; private set; }

    public IntSize Size { get; private set; }

    public bool VerticalReverse { get; private set; }

    public bool LateralReverse { get; private set; }

    private readonly object _lock = new object();

    public PneumothoraxCache(IntSize size, bool verticalReverse, bool lateralReverse)
    {
        Buffer = new NativeArray(0);
        Update(size, verticalReverse, lateralReverse);
    }

    /// <summary>
    /// Resizes Buffer to Width * Height bytes and zeroes it, so after any Update the frame is
    /// blank; a 300x200 size gives 60,000 zeroed bytes.
    /// </summary>
    public void Update(IntSize size, bool verticalReverse, bool lateralReverse)
    {
        lock (_lock)
        {
            Size = size;
            VerticalReverse = verticalReverse;
            LateralReverse = lateralReverse;
            var length = size.Width * size.Height;
            Buffer.Resize(length);
            NativeMemory.MemZero(Buffer.Start, length);
        }
    }

    /// <summary>
    /// Returns false after Reset, because the default size gives a zero-length buffer.
    /// </summary>
    public bool IsValid()
    {
        return Buffer.Length > 0 && Size.Width > 0 && Size.Height > 0;
    }

    public void Reset()
    {
        Update(default(IntSize), false, false);
    }

    public void Dispose()
    {
        Buffer?.Dispose();
    }

    /// <summary>
    /// Writes the buffer length, width and height as little-endian ints, then the two flags as one
    /// byte each, then the raw pixel bytes from offset 14. A 3x2 frame therefore produces 6 + 14 =
    /// 20 bytes. An unallocated or empty buffer yields an empty array rather than a bare header.
    /// </summary>
    public byte[] ToBytes()
    {
        if (Buffer.Start == IntPtr.Zero || Buffer.Length == 0)
        {
            return Array.Empty<byte>();
        }

        var data = new byte[Buffer.Length + HeaderLength];
        using (var stream = new System.IO.MemoryStream(data))
        {
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write((int)Buffer.Length);
                writer.Write(Size.Width);
                writer.Write(Size.Height);
                writer.Write(VerticalReverse);
                writer.Write(LateralReverse);
            }
        }

        // The writer and stream are already disposed here, but data is still the local array, so
        // the pixels are copied straight into it after the header.
        Marshal.Copy(Buffer.Start, data, HeaderLength, (int)Buffer.Length);
        return data;
    }

    /// <summary>
    /// Reverses ToBytes. Returns null when data is null or shorter than the header, or when the
    /// stored length or width * height exceeds the bytes after the header. The product is computed
    /// as long so large dimensions cannot wrap into a small value.
    /// </summary>
    public static PneumothoraxCache LoadFrom(byte[] data)
    {
        if (data == null || data.Length < HeaderLength)
        {
            return null;
        }

        using (var stream = new System.IO.MemoryStream(data))
        {
            using (var reader = new System.IO.BinaryReader(stream))
            {
                var length = reader.ReadInt32();
                var width = reader.ReadInt32();
                var height = reader.ReadInt32();
                var verticalReverse = reader.ReadBoolean();
                var lateralReverse = reader.ReadBoolean();
                var available = data.Length - HeaderLength;
                if (length < 0 || length > available
                    || width < 0 || height < 0 || (long)width * height > available)
                {
                    return null;
                }

                var size = new IntSize(width, height);
                // The constructor allocates and zeroes width * height bytes; the buffer is then
                // resized to the stored length before the payload is copied, so its final length
                // follows the header's length field.
                var loadData = new PneumothoraxCache(size, verticalReverse, lateralReverse);
                loadData.Buffer.Resize(length);
                Marshal.Copy(data, HeaderLength, loadData.Buffer.Start, length);
                return loadData;
            }
        }
    }
}

/// <summary>
/// Stores a fixed number of coordinate arrays (the rank), each a native array of T. Point i of rank
/// r lives at byte offset i * size of T in array r. With the default rank 2, array 0 holds X values
/// and array 1 holds Y values, as GetX and GetY read them.
/// </summary>
internal abstract class PointsWrapper<T> : IDisposable where T : struct
{

    /// <summary>
    /// Last count passed to Resize. It starts at 0, so the constructor's Resize(0) allocates
    /// nothing, and a later Resize to the same count is skipped.
    /// </summary>
    private int _initPointCount;

    private const int DefaultPointsRank = 2;

    public int PointsCount;

    private readonly int _sizeOfT;

    private bool _isDisposed;

    private readonly NativeArray[] _pointsNativeArrays;

    /// <summary>
    /// Reads each array's current start address on every access and allocates a new IntPtr array
    /// each time.
    /// </summary>
    public IntPtr[] PointHandles => _pointsNativeArrays.Select(x => x.Start).ToArray();

    protected PointsWrapper(int rank, int initPointCount, int sizeOfT)
    {
        // A sizeOfT of 0 means the marshalled size of T is used.
        _sizeOfT = sizeOfT == 0 ? Marshal.SizeOf<T>() : sizeOfT;
        _pointsNativeArrays = new NativeArray[rank];
        for (var index = 0; index < _pointsNativeArrays.Length; index++)
        {
            _pointsNativeArrays[index] = new NativeArray(0);
        }
        Resize(initPointCount);
    }

    protected PointsWrapper(int initPointCount, int sizeOfT) : this(DefaultPointsRank, initPointCount, sizeOfT)
    {
    }

    /// <summary>
    /// Returns the given point across all ranks; with rank 2 it yields {x, y} for that point.
    /// </summary>
    public T[] this[int index]
    {
        get
        {
            var rank = _pointsNativeArrays.Length;
            var val = new T[rank];
            for (var i = 0; i < rank; i++)
            {
                val[i] = GetValue(_pointsNativeArrays[i], index);
            }

            return val;
        }
    }

    public T GetValue(int rankIndex, int pointIndex)
    {
        if (rankIndex < 0 || rankIndex >= _pointsNativeArrays.Length)
        {
            throw new IndexOutOfRangeException(nameof(rankIndex));
        }
        return GetValue(_pointsNativeArrays[rankIndex], pointIndex);
    }

    public void SetValue(int rankIndex, int pointIndex, T value)
    {
        if (rankIndex < 0 || rankIndex >= _pointsNativeArrays.Length)
        {
            throw new IndexOutOfRangeException(nameof(rankIndex));
        }
        SetValue(_pointsNativeArrays[rankIndex], pointIndex, value);
    }

    public T GetX(int index)
    {
        return GetValue(0, index);
    }

    public T GetY(int index)
    {
        return GetValue(1, index);
    }

    /// <summary>
    /// Marshals T from the native address at index * _sizeOfT; subclasses can replace this with
    /// direct pointer access.
    /// </summary>
    protected virtual T GetValue(NativeArray nativeArray, int index)
    {
        var pPoint = nativeArray.Address(index * _sizeOfT);
        return Marshal.PtrToStructure<T>(pPoint);
    }

    protected virtual void SetValue(NativeArray nativeArray, int index, T value)
    {
        var pPoint = nativeArray.Address(index * _sizeOfT);
        Marshal.StructureToPtr(value, pPoint, false);
    }

    /// <summary>
    /// Resizes every rank array to pointCount * _sizeOfT bytes, so 100 int points take 400 bytes
    /// per rank. PointsCount is updated only here, and only when the count changes.
    /// </summary>
    public void Resize(int pointCount)
    {
        if (_initPointCount != pointCount)
        {
            _initPointCount = pointCount;
            PointsCount = pointCount;
            var length = _sizeOfT * pointCount;
            for (var i = 0; i < _pointsNativeArrays.Length; i++)
            {
                _pointsNativeArrays[i].Resize(length);
            }
        }
    }

    /// <summary>
    /// Zeroes the full current length of each rank array without changing the point count.
    /// </summary>
    public void MemClear()
    {
        for (var i = 0; i < _pointsNativeArrays.Length; i++)
        {
            NativeMemory.MemZero(_pointsNativeArrays[i].Start, _pointsNativeArrays[i].Length);
        }
    }

    /// <summary>
    /// The flag makes repeated Dispose calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            for (var i = 0; i < _pointsNativeArrays.Length; i++)
            {
                _pointsNativeArrays[i].Dispose();
            }
        }
    }
}

/// <summary>
/// Int version with a fixed 4-byte element size; it reads and writes through int pointers instead
/// of marshalling.
/// </summary>
internal class IntPointsWrapper : PointsWrapper<int>
{
    public IntPointsWrapper(int rank, int initPointCount) : base(rank, initPointCount, 4)
    {
        
    }

    public IntPointsWrapper (int initPointCount) : base(initPointCount, 4)
    {
    }

    protected unsafe override int GetValue(NativeArray nativeArray, int index)
    {
        var ptr = (int*)nativeArray.Start;
        return ptr[index];
    }

    protected override unsafe void SetValue(NativeArray nativeArray, int index, int value)
    {
        var ptr = (int*)nativeArray.Start;
        ptr[index] = value;
    }
}

/// <summary>
/// Shared frame cache for the lung analysis, plus its current pneumothorax output frame. Every
/// access to _framesCache locks the list's SyncRoot. Frames dropped from the list are disposed
/// here, while frames returned to callers stay in the list.
/// </summary>
internal class LungAiCache : IDisposable
{
    private readonly TFModeDispImpl _owner;
    private readonly List<LungFrameCache> _framesCache;

    /// <summary>
    /// Upper bound on cached frames. Addframe trims to 17 before adding, and the window overload of
    /// GetFrames evicts leftover frames beyond this count.
    /// </summary>
    private const int MaxCachedNumOfFrames = 18;
    public PneumothoraxCache PneumothoraxOutputFrame { get; private set; }

    public LungAiCache(TFModeDispImpl owner)
    {
        _owner = owner;
        _framesCache = new List<LungFrameCache>(MaxCachedNumOfFrames);
        PneumothoraxOutputFrame = new PneumothoraxCache(default(IntSize), false, false);
    }

    /// <summary>
    /// Collects up to num frames taken at or before timeStamp whose image size and grid size match.
    /// It scans from the end of the list backwards, then reverses the result so it runs in list
    /// order. Nothing is returned unless the cache holds at least num frames, and fewer than num
    /// may still come back if too few match.
    /// </summary>
    public IList<LungFrameCache> GetFrames(TimeStamp timeStamp, int num, IntSize size, IVector3D gridSize)
    {
        var frames = new List<LungFrameCache>(num);
        lock (((System.Collections.ICollection)_framesCache).SyncRoot)
        {
            if (_framesCache.Count >= num)
            {
                for (var index = _framesCache.Count - 1; index >= 0; index--)
                {
                    var frameCache = _framesCache[index];
                    if (frameCache.TimeStamp <= timeStamp && frameCache.Size == size && frameCache.GridSize == gridSize)
                    {
                        frames.Add(frameCache);
                    }

                    if (frames.Count == num)
                    {
                        break;
                    }
                }
            }
        }

        frames.Reverse();
        return frames;
    }

    /// <summary>
    /// Builds a window of up to num frames for the requested times, reusing cached frames first and
    /// creating the rest through createFunc. Fewer than two times give an empty list; otherwise the
    /// span runs from times[0] to the last element of times.
    /// </summary>
    public IList<LungFrameCache> GetFrames(IList<TimeStamp> times, Func<TimeStamp, LungFrameCache> createFunc, int num, IVector3D gridSize)
    {
        var frames = new List<LungFrameCache>(num);
        if (times.Count < 2)
        {
            return frames;
        }
        var timeInterval = new TimeInterval(times[0], times[times.Count - 1]);
        lock (((System.Collections.ICollection)_framesCache).SyncRoot)
        {
            // Working copy sorted newest first. Reused frames are taken from it in that order, and
            // whatever remains is the set eligible for eviction.
            var cachedFrames = _framesCache.OrderByDescending(x => x.TimeStamp.Time).ToList();
            var newFrames = new List<LungFrameCache>(num);
            if (newFrames.Count < num && cachedFrames.Count > 0)
            {
                // 寻找时间区间内的, 图像尺寸一致的帧缓存
                for (var i = 0; i < cachedFrames.Count; i++)
                {
                    var cachedFrame = cachedFrames[i];
                    if (newFrames.Count < num
                        && timeInterval.Contains(cachedFrame.TimeStamp) && cachedFrame.GridSize == gridSize )
                    {
                        // Reused frames leave both lists here and are appended to _framesCache
                        // again at the end. The i-- makes up for the removal so the next element
                        // is not skipped.
                        newFrames.Add(cachedFrame);
                        cachedFrames.Remove(cachedFrame);
                        _framesCache.Remove(cachedFrame);
                        i--;
                    }
                }
            }

            if (newFrames.Count < num)
            {
                // 从first依次Pop, 直到选取到num个数据
                for (var i = 0; i < times.Count; i++)
                {
                    var timestamp = times[i];
                    // A frame is created for a time only when no chosen frame lies within 0.01 of
                    // it, so times already covered by a cached frame are skipped. A created frame
                    // with a different grid size is not added.
                    if (newFrames.Count < num
                        && newFrames.All(x => Math.Abs(x.TimeStamp - timestamp) > 0.01))
                    {
                        var newLungFrame = createFunc.Invoke(timestamp);
                        if (newLungFrame != null && newLungFrame.GridSize == gridSize)
                        {
                            newFrames.Add(newLungFrame);
                        }
                    }
                }
            }

            // Eviction count is the leftover cached frames plus the new window minus 18. With 15
            // leftovers and 6 in the window, 3 leftovers are disposed, each taken from index 0 of
            // the descending list, the newest remaining ones.
            var overFlow = cachedFrames.Count + newFrames.Count - MaxCachedNumOfFrames;
            if (overFlow > 0)
            {
                for (var i = 0; i < overFlow; i++)
                {
                    if (cachedFrames.Count > 0)
                    {
                        var firstFrame = cachedFrames[0];
                        cachedFrames[0].Dispose();
                        cachedFrames.RemoveAt(0);
                        _framesCache.Remove(firstFrame);
                    }
                }
            }

            _framesCache.AddRange(newFrames);
            // The cache receives the window in selection order, while the caller gets it sorted by
            // ascending time.
            frames.AddRange(newFrames.OrderBy(x => x.TimeStamp.Time));
        }
        return frames;
    }

    /// <summary>
    /// Matches on exact TimeStamp equality; returns null when no frame matches.
    /// </summary>
    public LungFrameCache GetFrame(TimeStamp timeStamp)
    {
        lock (((System.Collections.ICollection)_framesCache).SyncRoot)
        {
            return _framesCache.Find(x => x.TimeStamp == timeStamp);
        }
    }

    /// <summary>
    /// Wraps the buffer in a new frame and inserts it. With copyData false, the cache takes over
    /// the caller's buffer and disposes it on eviction; with true, it stores its own copy.
    /// </summary>
    public void Addframe(NativeArray buffer, IntSize imgSize, TimeStamp timeStamp, IntRect imageBoundary, IVector3D gridSize,
        bool verticalReverse, bool lateralReverse, bool copyData)
    {
        var newBuffer = buffer;
        if (copyData)
        {
            newBuffer = new NativeArray(buffer.Length);
            buffer.CopyTo(newBuffer);
        }

        var lungFrameCache = new LungFrameCache(newBuffer, imgSize, timeStamp)
        {
            VerticalReverse = verticalReverse,
            LateralReverse = lateralReverse,
            ImageBoundary = imageBoundary,
            GridSize = gridSize
        };
        lock (((System.Collections.ICollection)_framesCache).SyncRoot)
        {
            // 清除当前帧之后的缓存, 清除当前vectorFrame对应的缓存
            for (var index = _framesCache.Count - 1; index >= 0; index--)
            {
                // Drops frames later than the new one or built on another grid size. After this
                // loop every cached frame is at or before the new timestamp and shares its grid.
                if (_framesCache[index].TimeStamp > lungFrameCache.TimeStamp || _framesCache[index].GridSize != gridSize)
                {
                    _framesCache[index].Dispose();
                    _framesCache.RemoveAt(index);
                }
            }

            // Removes the oldest frames so that 17 remain before the add. With 18 cached, Take(1)
            // drops the earliest one and the list is back at 18 after Add.
            if (_framesCache.Count >= MaxCachedNumOfFrames)
            {
                var shouldRemoveList = _framesCache.OrderBy(x => x.TimeStamp.Time).Take(_framesCache.Count + 1 - MaxCachedNumOfFrames).ToArray();
                foreach (var frame in shouldRemoveList)
                {
                    frame.Dispose();
                    _framesCache.Remove(frame);
                }
            }

            _framesCache.Add(lungFrameCache);
        }
    }

    public bool IsCached(TimeStamp timeStamp)
    {
        lock (((System.Collections.ICollection)_framesCache).SyncRoot)
        {
            return _framesCache.Any(x => x.TimeStamp == timeStamp);
        }
    }

    /// <summary>
    /// Disposes each frame and empties the list under the same SyncRoot lock the other members use.
    /// </summary>
    private void InnerDispose(List<LungFrameCache> framesCache)
    {
        lock (((System.Collections.ICollection)framesCache).SyncRoot)
        {
            foreach (var frame in framesCache)
            {
                frame.Dispose();
            }

            framesCache.Clear();
        }
    }

    /// <summary>
    /// Resets the pneumothorax frame to an empty size so it stays usable, whereas Dispose frees it.
    /// </summary>
    public void Clear()
    {
        InnerDispose(_framesCache);
        PneumothoraxOutputFrame.Reset();
    }

    public void Dispose()
    {
        InnerDispose(_framesCache);
        PneumothoraxOutputFrame.Dispose();
    }
}


/// <summary>
/// Arguments for the pneumothorax routine: pointers to NumOfFrames input frames, the output frame
/// and a color map. ThresholdLT defaults to 0 and ThresholdGT to 15.
/// </summary>
internal class AutoPneumothoraxParam
{
    public IntPtr[] InputFrames;
    public IntPtr OutputFrame;
    public IntSize Size;
    public int NumOfFrames;
    public IntPtr ColorMap;
    public double ThresholdLT = default;
    public double ThresholdGT = 15d;
}

internal class AutoPleuralLineParam
{
    public IntPtr[] InputFrames;
    public int NumOfFrames;
    public double ImgDepth;
    public double CmPerPixel;
    public IntSize Size;
    public IntRect Boundary;
    public bool UpDown;
    public bool LeftRight;
}

internal class AutoBLineParam
{
    public double ImgDepth;
    public LungFrameCache Frame;
    public PleuralLineDataInfo PleuralLineData;
    public IntSize Size;
    public IntRect Boundary;
    public bool UpDown;
    public bool LeftRight;
    public double CmPerPixel;
}

internal class ColorMappingParam
{
    public IntPtr PneumothoraxData;
    public IntRect Boundary;
    public IntPtr Bitmap;
    public IntSize BitmapSize;
    public IntPtr BitmapMask;
    public PleuralLineDataInfo PleuralLineData;
    public int SensitivityThreshold;
    public IntPtr Colormap;
    public bool UpDown;
    public int Transparency;
    /// <summary>
    /// Each instance gets its own two-element byte array.
    /// </summary>
    public byte[] PneumothoraxLevel = new byte[2];
}
