// Stand-in for the host: the types the 2D display unit (TFModeDisp) and the URM filter use from the
// data manager and its libraries, plain and holding real data.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataTypes;

namespace Alsaren.DataManager.Utilities
{
    public partial class NativeArray
    {
        /// <summary>A new zeroed block of the length, given as a long.</summary>
        public void Resize(long length)
        {
            Resize(checked((int)length));
        }
    }

    /// <summary>A native array kept as a record parameter.</summary>
    public partial class RecordNativeArray : NativeArray
    {
        public RecordNativeArray(int length) : base(length) { }
    }

    /// <summary>The parameters of the URM record: the URM source images and their scale and range.</summary>
    public static partial class URMParams
    {
        private const int Base = 0x40000000;
        public const RecordParams DeneData = (RecordParams)(Base + 1);
        public const RecordParams DirData = (RecordParams)(Base + 2);
        public const RecordParams VelData = (RecordParams)(Base + 3);
        public const RecordParams AngleData = (RecordParams)(Base + 4);
        public const RecordParams URMMask = (RecordParams)(Base + 5);
        public const RecordParams Width = (RecordParams)(Base + 6);
        public const RecordParams Height = (RecordParams)(Base + 7);
        public const RecordParams ResolutionData = (RecordParams)(Base + 8);
        public const RecordParams ScaleOfPixel_x = (RecordParams)(Base + 9);
        public const RecordParams ScaleOfPixel_y = (RecordParams)(Base + 10);
        public const RecordParams Max = (RecordParams)(Base + 11);
        public const RecordParams Min = (RecordParams)(Base + 12);
        public const RecordParams ColorMap = (RecordParams)(Base + 13);
        public const RecordParams ColorMapName = (RecordParams)(Base + 14);
    }

    /// <summary>A start point of the URM velocity video, in URM source pixels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct URMPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>The region of a URM measurement: a polygon, its points as fractions of the image.</summary>
    public partial class URMMeasureDataInput
    {
        public IList<DPoint> Points { get; set; }
    }
}

namespace Alsaren.DataManager.Modes
{
    public sealed partial class ModeType
    {
        /// <summary>The URM (super-resolution) image.</summary>
        public static readonly ModeType URM = new ModeType("URM", false, true, 2);
    }
}
