/*
 * Supplies display geometry for a 3D beam-space volume, along with small interop and container
 * helpers. BeamSpaceGeometry is built from a processing cache and reads the stored file version
 * once. It exposes base-class geometry fields and derives beam and slice angles either from stored
 * angle tables or from an even spread across the sector width. The bitmap header and palette
 * structs mirror native layouts, Follicle3DInfos owns one zeroed native buffer per element until
 * Dispose, and CScopedStackLockT keeps a locked list in which push moves a value to the end.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Geometry;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities;
using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    class BeamSpaceGeometry : BeamLevelGeometry
    {
        /// <summary>
        /// Read once in the constructor, and StartSweepPos depends on it.
        /// </summary>
        private readonly int _fileVersion;



        public new IVector3D GridSize { get { return _gridSize; } }
        public new double DepthStart { get { return _depthStart; } }
        public new double DepthEnd { get { return _depthEnd; } }
        public new double[] VectorAngles { get { return _vectorAngles; } }
        public new DVector3D Origo { get { return _origo; } }
        public double OriginalAngle { get { return _tiltOrigo; } }
        /// <summary>
        /// Files with a version below 16002 report 1 and ignore the stored start sweep position.
        /// </summary>
        public int StartSweepPos
        {
            get
            {
                var limit = _startSweepPos;
                if (_fileVersion < 16002)
                {
                    limit = 1;
                }
                return limit;
            }
        }
        public double VolumeShift
        {
            get
            {
                var limit = _volumeShift;

                return limit;
            }
        }


        public BeamSpaceGeometry(ProcessingCache input)
            : base(input, TimeStamp.LastTime, (ModeTypeBase)input.ModeType)
        {
            // Reads the file version as an int from the input's record, using parameter index 0.
            _fileVersion = ((DataModelBase)input.GetRecord()).GetDirectValue<int>(RecordParams.DMD_FILE_VERSION, 0, true);
        }

        #region Functions
        /// <summary>
        /// Gives the angle step between adjacent elevation slices: the elevation width is spread
        /// over GridSize.Z - 1 gaps, so GridSize.Z must exceed 1.
        /// </summary>
        private double getSliceNumber()
        {
            return _elevationWidth / (GridSize.Z - 1);
        }
        private double getElevationMinAngle()
        {
            return _elevationTilt - 0.5 * _elevationWidth;
        }

        // angle = elevationMinAngle + sliceNumber*j;
        public double GetElevationScanAngle(int indx)
        {
            // With variable spacing the angle comes from the stored image angle table. Otherwise,
            // for example, tilt 0, width 60 and GridSize.Z 31 give a step of 2 and a minimum of
            // -30, so index 15 yields 0.
            return _variableImageSpacing ? _imageAngles[indx] : getElevationMinAngle() + getSliceNumber() * indx;
        }


        /// <summary>
        /// Gives the beam-to-beam angle step: the sector width over GridSize.Beams - 1 gaps, which
        /// needs more than one beam.
        /// </summary>
        private double getLinesNumber()
        {
            return _width / (this.GridSize.Beams - 1);
        }
        private double getMinAngleOfSectorProbe()
        {
            return _tilt - 0.5 * _width;
        }
        //angle = (this.MinAngleOfSectorProbe + this.linesNumber*i);
        public double GetScanLineAngleXK(int beam)
        {
            // Beams follow the same scheme as slices: variable spacing uses VectorAngles.
            // Otherwise tilt 20, width 90 and 91 beams give a minimum of -25 and a step of 1, so
            // beam 10 lies at -15.
            return _variableImageSpacing
                ? VectorAngles[beam]
                : getMinAngleOfSectorProbe() + getLinesNumber() * beam;
        }
        #endregion
    }

    /// <summary>
    /// Mirrors the bitmap info header field layout; call Init before use, since a default instance
    /// has biSize 0.
    /// </summary>
    struct BITMAPINFOHEADER
    {
        public uint biSize;     //uint
        public int biWidth;     //int
        public int biHeight;    //int
        public ushort biPlanes;
        public ushort biBitCount;
        public BitmapCompressionMode biCompression;
        public uint biSizeImage;//uint
        public int biXPelsPerMeter; // int
        public int biYPelsPerMeter; //int
        public uint biClrUsed;//uint
        public uint biClrImportant;//uint
        public void Init()
        {
            // biSize must hold the marshalled size of this struct.
            biSize = (UInt32)Marshal.SizeOf(this);
        }
    };

    struct RGBQUAD
    {
        public byte rgbBlue;
        public byte rgbGreen;
        public byte rgbRed;
        public byte rgbReserved;
        /// <summary>
        /// Splits a packed 0xRRGGBB value into channels: 0x00336699 gives blue 0x99, green 0x66 and
        /// red 0x33. The top byte is dropped and rgbReserved is always 0xff.
        /// </summary>
        public RGBQUAD(UInt32 value)
        {
            rgbBlue = (byte)(value & 0xff);
            rgbGreen = (byte)((value & 0xff00) >> 8);
            rgbRed = (byte)((value & 0xff0000) >> 16);
            rgbReserved = 0xff;
        }
    }

    /// <summary>
    /// Holds count Follicle3DInfo entries next to one native buffer per entry, each sized to the
    /// marshalled Follicle3DInfo; callers must Dispose to free the buffers.
    /// </summary>
    public class Follicle3DInfos : IDisposable
    {
        private readonly Follicle3DInfo[] _fPoints;
        private readonly NativeArray[] _nativeArrays;

        /// <summary>
        /// Inner one dimensional array.
        /// </summary>
        public Follicle3DInfo[] InnerArray
        {
            get { return _fPoints; }
        }

        /// <summary>
        /// Returns the element at the specified index.
        /// </summary>
        public Follicle3DInfo this[int index]
        {
            get
            {
                return _fPoints[index];
            }
        }


        /// <summary>
        /// Constructs instance with the specific count of <see cref="Follicle3DInfo"/>.
        /// </summary>
        public Follicle3DInfos(int count = 100)
        {
            // A negative count is clamped to zero, which gives empty arrays and no native
            // allocations.
            _fPoints = new Follicle3DInfo[Math.Max(0, count)];
            _nativeArrays = new NativeArray[_fPoints.Length];
            int singleOffset = Marshal.SizeOf(typeof(Follicle3DInfo));
            for (int i = 0; i < _fPoints.Length; i++)
            {
                var emptyNativeArray = new NativeArray(singleOffset);
                // Zeroes each new buffer so it starts with no leftover memory content.
                DataManager.Memory.NativeMemory.MemZero(emptyNativeArray.Start, emptyNativeArray.Length);
                _nativeArrays[i] = emptyNativeArray;
            }
        }

        /// <summary>
        /// Release unmanaged memory.
        /// </summary>
        public void Dispose()
        {
            // Frees every native buffer allocated in the constructor.
            foreach (var nativeArray in _nativeArrays)
            {
                nativeArray.Dispose();
            }
        }
    }
    #region supporing classes
    /// <summary>
    /// A list in which push removes equal entries and appends, so the last element is the most
    /// recently pushed. push and pop lock on the list's SyncRoot, while empty, size and Get read
    /// without locking.
    /// </summary>
    class CScopedStackLockT<T> where T : class
    {
        public object SyncRoot
        {
            get
            {
                // This is the list's own ICollection.SyncRoot, so every locked block here guards
                // the same object as c.
                return ((System.Collections.ICollection)c).SyncRoot;
            }
        }


        private readonly System.Collections.Generic.List<T> c = new System.Collections.Generic.List<T>();

        public bool empty()
        {
            return this.c.Count == 0;
        }

        public int size()
        {
            return this.c.Count;
        }

        public T Get(int index)
        {
            // An out-of-range index, including a negative one, returns default(T), which is null
            // because T is a class.
            T ret = default(T);

            if (index >= 0 && index < this.c.Count)
            {
                ret = this.c[index];
            }

            return ret;
        }

        public void push(T val)
        { // If it exists, remove it and then add it to the end.
            lock (this.SyncRoot)
            {
                // Removing every equal entry first keeps a value at most once: pushing A, B, A
                // leaves B, A.
                this.c.RemoveAll(x => x.Equals(val));
                this.c.Add(val);
            }
        }


        public void pop(T val)
        { // Attempt to remove it.
            lock (this.SyncRoot)
            {
                // Removes all entries equal to val; a value that is not present leaves the list
                // unchanged.
                this.c.RemoveAll(x => x.Equals(val));
            }
        }
    }

    #endregion

}

#pragma warning restore 1591
