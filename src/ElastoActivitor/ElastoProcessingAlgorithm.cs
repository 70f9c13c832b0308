/*
 * Wraps a native elasto library behind a handle. The constructor creates the instance, Initialize
 * passes a parameter block, ProcessFrame turns a pair of frames into a strain frame, and Dispose
 * releases it. The parameter struct is laid out sequentially so it can be passed by reference
 * across the native boundary.
 */
namespace Alsaren.ProcessUnits.DisplayLib.ElastoActivitor
{
    using System;
    using System.Runtime.InteropServices;
    using Alsaren.DataManager.Process;

    /// <summary>
    /// Field order and types form the native layout, so reordering or retyping a field changes what
    /// the library reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 0)]
    internal struct ElastoLibParams
    {
        public double ScanMaxWidth;
        public double ScanMinDepth;
        public double ScanMaxDepth;
        public double EIDepthChanged;
        public double DmdFltRate;
        public double Dop_VeloctiyInTissue;
        public double EIOverLapRatio;
        public double MaxStrainValueOfDepth;
        public double CenterFrequency;

        public int SamplesPerLine;
        public int VFlow_InputLineBufferLength;
        public int LinesPerFrame;
        public int EINumOfWindowSteps;

        /// <summary>
        /// Stored as a byte so the flag occupies one byte in the native struct; the getter maps any
        /// non-zero value to true.
        /// </summary>
        private byte _spcTr_isLinearGeom;
        public bool SpcTr_isLinearGeom
        {
            get { return _spcTr_isLinearGeom != 0; }
            set { _spcTr_isLinearGeom = (byte)(value ? 1 : 0); }
        }

        /// <summary>
        /// Same one-byte encoding as the linear-geometry flag.
        /// </summary>
        private byte _VFlow_doLineInterpolation;
        public bool VFlow_doLineInterpolation
        {
            get { return _VFlow_doLineInterpolation != 0; }
            set { _VFlow_doLineInterpolation = (byte)(value ? 1 : 0); }
        }

        public int Dop_spatialSmoothLevel;
    }

    internal class ElastoProcessingAlgorithm : IDisposable
    {
        private const string LibName = "ElastoAlgLib.dll";

        /// <summary>
        /// Native instance; it is zero after Dispose.
        /// </summary>
        private IntPtr _handle;

        /// <summary>
        /// The algorithm type is marshalled as an ANSI C string.
        /// </summary>
        [DllImport(LibName, EntryPoint = "ElastoAlgLib_Create")]
        private static extern IntPtr ElastoAlgLib_Create(IntPtr imagePP,
            [MarshalAs(UnmanagedType.LPStr)]string coerciveAlgType);

        public ElastoProcessingAlgorithm(ImagePP imagePP, string coerciveAlgType)
        {
            _handle = ElastoAlgLib_Create(imagePP.Handle, coerciveAlgType);
        }

        [DllImport(LibName, EntryPoint = "ElastoAlgLib_Release")]
        private static extern void ElastoAlgLib_Release(IntPtr pHandle);

        public void Dispose()
        {
            // The handle is cleared before release, so a second Dispose does nothing.
            if (_handle != IntPtr.Zero)
            {
                var handle = _handle;
                _handle = IntPtr.Zero;
                ElastoAlgLib_Release(handle);
            }
        }


        [DllImport(LibName, EntryPoint = "ElastoAlgLib_Initialize")]
        private static extern bool ElastoAlgLib_Initialize(IntPtr pHandle, ref ElastoLibParams param);

        /// <summary>
        /// True once the native library has accepted the parameters last given; frames are
        /// processed only then.
        /// </summary>
        public bool Initialized { get; private set; }

        public void Initialize(ref ElastoLibParams param)
        {
            // A rejected parameter set leaves Initialized false, which stops ElastoActivitorImpl
            // from processing frames until a later setup succeeds.
            Initialized = ElastoAlgLib_Initialize(_handle, ref param);
        }


        [DllImport(LibName, EntryPoint = "ElastoAlgLib_ProcessFrame")]
        private static extern bool ElastoAlgLib_ProcessFrame(IntPtr pHandle, IntPtr prevFrameIQ, IntPtr postFrameIQ,
            int startBeam, int endBeam, IntPtr strainFrame, out float strengthIndex);

        public void ProcessFrame(IntPtr prevFrameIQ, IntPtr postFrameIQ, int startBeam, int endBeam, IntPtr strainFrame, out float strengthIndex)
        {
            // Forwards the buffers and beam range unchanged to the native instance; strengthIndex
            // is filled in by the library.
            ElastoAlgLib_ProcessFrame(_handle, prevFrameIQ, postFrameIQ, startBeam, endBeam, strainFrame, out strengthIndex);
        }
    }
}
