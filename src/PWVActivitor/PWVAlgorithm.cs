namespace Alsaren.ProcessUnits.DisplayLib.PWVActivitor
{
    using System;
    using System.Runtime.InteropServices;
    using Alsaren.DataManager.Process;

    /// <summary>
    /// Field order and layout must stay as they are, since the struct is passed by reference to the
    /// native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PWVLibParams
    {
        public int SamplesPerLine;
        public int LinesPerFrame;
        public int InputLineBufferLength;

        /// <summary>
        /// Depth of the first sample and distance between samples, in mm, so the walls come back
        /// as depths in mm.
        /// </summary>
        public float StartDepth;
        public float SampleSpacing;
    }

    /// <summary>
    /// The vessel wall tracker of the pulse-wave-velocity library: for each beam of an IQ frame it
    /// gives the depths of the upper and the lower vessel wall.
    /// </summary>
    internal class PWVAlgorithm : IDisposable
    {
        private const string LibName = "PWVAlgLib.dll";

        private IntPtr _handle;

        [DllImport(LibName, EntryPoint = "PWVAlgLib_Create")]
        private static extern IntPtr PWVAlgLib_Create(IntPtr imagePP);

        public PWVAlgorithm(ImagePP imagePP)
        {
            _handle = PWVAlgLib_Create(imagePP.Handle);
        }

        [DllImport(LibName, EntryPoint = "PWVAlgLib_Release")]
        private static extern void PWVAlgLib_Release(IntPtr pHandle);

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                var handle = _handle;
                // Cleared before release, so a second Dispose does nothing.
                _handle = IntPtr.Zero;
                PWVAlgLib_Release(handle);
            }
        }

        [DllImport(LibName, EntryPoint = "PWVAlgLib_Initialize")]
        private static extern bool PWVAlgLib_Initialize(IntPtr pHandle, ref PWVLibParams param);

        public bool Initialize(ref PWVLibParams param)
        {
            return PWVAlgLib_Initialize(_handle, ref param);
        }

        [DllImport(LibName, EntryPoint = "PWVAlgLib_ProcessFrame")]
        private static extern bool PWVAlgLib_ProcessFrame(IntPtr pHandle, IntPtr iqFrame, IntPtr wallFrame);

        /// <summary>
        /// Writes one (upper, lower) pair of float depths per beam into wallFrame; false when the
        /// frame gave no walls.
        /// </summary>
        public bool ProcessFrame(IntPtr iqFrame, IntPtr wallFrame)
        {
            return PWVAlgLib_ProcessFrame(_handle, iqFrame, wallFrame);
        }
    }
}
