// Stand-in for the host's render side: render records, bitmaps that display units draw into and
// the render manager that gives each owner its region. Nothing is shown on a screen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Render
{
    /// <summary>Where a mode record is rendered, and the time intervals it shows.</summary>
    public partial class RenderRecord : DataModelBase
    {
        private readonly Dictionary<string, TimeInterval> _intervals = new Dictionary<string, TimeInterval>();

        public IntRect ViewPort { get; set; }

        public void SetTimeInterval(string name, TimeInterval interval)
        {
            _intervals[name] = interval;
        }

        public new TimeInterval GetTimeInterval(string name)
        {
            return _intervals.TryGetValue(name, out var interval) ? interval : base.GetTimeInterval(name);
        }

        public bool GetTimeInterval(string name, out double start, out double end)
        {
            var found = _intervals.TryGetValue(name, out var interval);
            start = (double)interval.Start;
            end = (double)interval.End;
            return found;
        }
    }

    /// <summary>The output cache of a display unit.</summary>
    public partial class RenderCache : DataModelBase
    {
    }

    public interface IVisualizer
    {
    }

    /// <summary>The pixels of one display unit: a back buffer of PixelWidth x PixelHeight.</summary>
    public partial class BitmapInfo : IDisposable
    {
        private static readonly ConditionalWeakTable<object, BitmapInfo> _byOwner = new ConditionalWeakTable<object, BitmapInfo>();

        public BitmapInfo(object owner, int bytesPerPixel)
        {
            Owner = owner;
            BytesPerPixel = bytesPerPixel;
            BackBuffer = new NativeBuffer(0);
            if (owner != null)
                _byOwner.TryAdd(owner, this);
        }

        /// <summary>The first bitmap made for the owner (a display unit's own; its helpers' come later).</summary>
        public static BitmapInfo Of(object owner)
        {
            return owner != null && _byOwner.TryGetValue(owner, out var info) ? info : null;
        }

        public object Owner { get; }

        public int BytesPerPixel { get; }

        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        public int Stride => PixelWidth * BytesPerPixel;

        public NativeBuffer BackBuffer { get; private set; }

        public TimeStamp LastFrameTime { get; set; }

        public IntRect DirtyRect { get; private set; }

        public int RenderCount { get; private set; }

        public override string ToString() => $"{PixelWidth}x{PixelHeight}, {BytesPerPixel} bytes a pixel";

        /// <summary>True when the size changed (the back buffer is then new and zeroed).</summary>
        public bool Resize(int width, int height)
        {
            if (width == PixelWidth && height == PixelHeight)
                return false;
            BackBuffer.Dispose();
            PixelWidth = width;
            PixelHeight = height;
            BackBuffer = new NativeBuffer(Stride * height);
            return true;
        }

        public void ClearBitmap()
        {
            BackBuffer.Clear();
        }

        public void Clear()
        {
            ClearBitmap();
            ClearDirtyRect(false);
        }

        public void ClearDirtyRect(bool all)
        {
            DirtyRect = all ? new IntRect(0, 0, PixelWidth, PixelHeight) : default;
        }

        public void SetBackBufferDirtyRect(IntRect rect)
        {
            DirtyRect = rect;
        }

        /// <summary>
        /// In this stub nothing is drawn or shown, and renderManager and layer are ignored: with
        /// all set the whole bitmap is marked dirty, and in every case RenderCount goes up by one.
        /// </summary>
        public void UpdateToRender(bool all, IRenderManager renderManager, int layer = 0)
        {
            if (all)
                ClearDirtyRect(true);
            RenderCount++;
        }

        public void Dispose()
        {
            BackBuffer.Dispose();
        }
    }

    public interface IRenderManager
    {
        void SetRenderRegion(object owner, IntRect region);
        void ClearRenderRegion(object owner);
        void ClearBitmapData(BitmapInfo bitmapInfo);
        void BitmapOwnerUnregister(object owner);
        object ProcessManager { get; }
        void Initialize(IntRect area);
        void SetBitmapData(BitmapInfo bitmapInfo);
        void SetSecondaryRenderManager(IRenderManager renderManager);
    }

    /// <summary>Keeps each owner's screen region; the owner sizes its bitmaps itself.</summary>
    public partial class RenderManager : IRenderManager
    {
        private readonly Dictionary<object, IntRect> _regions = new Dictionary<object, IntRect>();

        public IReadOnlyDictionary<object, IntRect> Regions => _regions;

        public void SetRenderRegion(object owner, IntRect region)
        {
            _regions[owner] = region;
        }

        public void ClearRenderRegion(object owner)
        {
            _regions.Remove(owner);
        }

        public void ClearBitmapData(BitmapInfo bitmapInfo)
        {
            bitmapInfo?.ClearBitmap();
        }

        public void BitmapOwnerUnregister(object owner)
        {
            _regions.Remove(owner);
        }

        /// <summary>
        /// In this stub a forced render only marks the whole bitmap dirty and counts the call,
        /// through UpdateToRender.
        /// </summary>
        public void ForceRender(BitmapInfo bitmapInfo)
        {
            bitmapInfo?.UpdateToRender(true, this);
        }
    }
}

namespace Alsaren.DataManager.GraphTransform
{
    public static partial class DisplaySetting
    {
        /// <summary>Bytes per pixel for a number of bits per pixel.</summary>
        public static int GetPixelSize(int bitsPerPixel)
        {
            return (bitsPerPixel + 7) / 8;
        }

        /// <summary>Bytes per row of a bitmap, rows aligned to 4 bytes.</summary>
        public static int GetDisplaySpace(int bitsPerPixel, int width)
        {
            return (width * bitsPerPixel + 31) / 32 * 4;
        }
    }
}

namespace Alsaren.DataManager.Memory
{
    /// <summary>Unmanaged bytes with an address per offset.</summary>
    public partial class NativeBuffer : IDisposable
    {
        private readonly Utilities.NativeArray _array;

        public NativeBuffer(int length)
        {
            _array = new Utilities.NativeArray(length);
        }

        public IntPtr Start => _array.Start;

        public int Length => _array.Length;

        public IntPtr Address(int offset) { return _array.Start + offset; }

        public unsafe byte this[int offset]
        {
            get => ((byte*)_array.Start)[offset];
            set => ((byte*)_array.Start)[offset] = value;
        }

        public unsafe void Clear()
        {
            new Span<byte>((void*)_array.Start, Math.Max(1, _array.Length)).Clear();
        }

        public void Dispose() { _array.Dispose(); }
    }

    /// <summary>Memory copies on addresses; Copy moves overlapping ranges correctly.</summary>
    public static partial class NativeMemory
    {
        public static unsafe void Copy(IntPtr destination, IntPtr source, int length)
        {
            if (length > 0)
                Buffer.MemoryCopy((void*)source, (void*)destination, length, length);
        }

        public static unsafe void MemZero(IntPtr address, int length)
        {
            if (length > 0)
                new Span<byte>((void*)address, length).Clear();
        }

        public static unsafe void MemSet(IntPtr address, int length, byte value)
        {
            if (length > 0)
                new Span<byte>((void*)address, length).Fill(value);
        }
    }
}
