/*
 * Wraps a native speckle-filter library through P/Invoke, choosing either a Windows DLL or a
 * shared object once per process from the OS check. One native manager is created lazily and
 * shared by every instance. Each instance gets its own filter handle from that manager, and the
 * setters and filter calls act on that handle. Construct the wrapper, configure it with the
 * setters, call filter, then Dispose to give the handle back to the manager.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.V2SFilter
{
    public class TomTeckFilterWrap: ITomTekFilterInterface, IDisposable
    {
        /// <summary>
        /// Entry points bound to the Windows DLL; Other declares the same signatures against the
        /// shared object, and only the set matching _win is called.
        /// </summary>
        private class Win
        {
            private const string LibName = "ImageProcessAlgWrapLib.dll";

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_CreateFilterInstanceManager(out IntPtr ppHandle);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_CreateFilterInstance(IntPtr pManager, out IntPtr ppHandle);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_ReleaseFilterInstance(IntPtr pManager, IntPtr ppHandle);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_setPreset(IntPtr ppHandle, uint preset);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_setParallelGeometry(IntPtr ppHandle, double widthMilliMeters, double heightMilliMeters);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_setSectorGeometry(IntPtr ppHandle, double angle, double pivotDistanceMillimeters, double beamLengthMillimeters);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_filter(IntPtr ppHandle, IntPtr pImageOutput, IntPtr pImageInput, uint width, uint height);
        }

        private class Other
        {
            private const string LibName = "libAlsaren_ImageProcessAlgWrapLib_Native.so";

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_CreateFilterInstanceManager(out IntPtr ppHandle);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_CreateFilterInstance(IntPtr pManager, out IntPtr ppHandle);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_ReleaseFilterInstance(IntPtr pManager, IntPtr ppHandle);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_setPreset(IntPtr ppHandle, uint preset);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_setParallelGeometry(IntPtr ppHandle, double widthMilliMeters, double heightMilliMeters);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_setSectorGeometry(IntPtr ppHandle, double angle, double pivotDistanceMillimeters, double beamLengthMillimeters);

            [DllImport(LibName)]
            internal static extern int PIA_VSpeckle2_filter(IntPtr ppHandle, IntPtr pImageOutput, IntPtr pImageInput, uint width, uint height);
        }

        /// <summary>
        /// Shared native manager, created once by EnsureManager and passed to every instance's
        /// create and release calls; zero means it has not been created yet.
        /// </summary>
        private static IntPtr _manager;
        /// <summary>
        /// Per-instance handle, zero before creation and after Dispose.
        /// </summary>
        private IntPtr _filterHandle;
        static readonly object Mutex;
        private const int RETURN_CODE_SUCCESS = 0;
        /// <summary>
        /// Set once in the static constructor, so every call picks its native set without
        /// rechecking the OS.
        /// </summary>
        private static bool _win;

        static TomTeckFilterWrap()
        {
            Mutex = new object();
            _win = ServiceManager.Os.IsWin();
        }
        /// <summary>
        /// Double-checked lock: the outer test skips locking once the manager exists, and the inner
        /// test stops two threads that both saw zero from creating it twice.
        /// </summary>
        private static void EnsureManager()
        {
            if (_manager == IntPtr.Zero)
            {
                lock (Mutex)
                {
                    if (_manager == IntPtr.Zero)
                    {
                        int ret = _win
                            ? Win.PIA_VSpeckle2_CreateFilterInstanceManager(out _manager)
                            : Other.PIA_VSpeckle2_CreateFilterInstanceManager(out _manager);
                        // A failed create throws here, so the constructor never goes on to request
                        // an instance.
                        VerifyRes(ret);
                    }
                }
            }
        }

        /// <summary>
        /// Turns any code other than zero into an InvalidOperationException that carries the code,
        /// so -3 gives "return value: -3".
        /// </summary>
        private static void VerifyRes(int res)
        {
            if (res != RETURN_CODE_SUCCESS)
            {
                throw new InvalidOperationException($"VSpeckle2 algorithm failed. return value: {res}");
            }
        }

        public TomTeckFilterWrap()
        {
            EnsureManager();
            // Instance creation against the shared manager is serialized under the same lock used
            // to build the manager.
            lock (Mutex)
            {
                int ret = _win
                    ? Win.PIA_VSpeckle2_CreateFilterInstance(_manager, out _filterHandle)
                    : Other.PIA_VSpeckle2_CreateFilterInstance(_manager, out _filterHandle);
                VerifyRes(ret);
            }
        }

        /// <summary>
        /// Returns the native code unchecked, so callers must test it. Sizes are cast to uint, so a
        /// width of -1 arrives as 4294967295.
        /// </summary>
        public int filter(IntPtr output, IntPtr input, int width, int height)
        {
            return _win
                ? Win.PIA_VSpeckle2_filter(_filterHandle, output, input, (uint) width, (uint) height)
                : Other.PIA_VSpeckle2_filter(_filterHandle, output, input, (uint) width, (uint) height);
        }
        /// <summary>
        /// The setters pass their values straight to the handle and return the raw code without
        /// VerifyRes, so a failed setting does not throw.
        /// </summary>
        public int setParallelGeometry(double width, double height)
        {
            return _win
                ? Win.PIA_VSpeckle2_setParallelGeometry(_filterHandle, width, height)
                : Other.PIA_VSpeckle2_setParallelGeometry(_filterHandle, width, height);
        }
        public int setSectorGeometry(double angle, double origoz, double beamLength)
        {
            return _win
                ? Win.PIA_VSpeckle2_setSectorGeometry(_filterHandle, angle, origoz, beamLength)
                : Other.PIA_VSpeckle2_setSectorGeometry(_filterHandle, angle, origoz, beamLength);
        }
        public int setPreset(uint preset)
        {
            return _win
                ? Win.PIA_VSpeckle2_setPreset(_filterHandle, preset)
                : Other.PIA_VSpeckle2_setPreset(_filterHandle, preset);
        }

        /// <summary>
        /// The handle is copied and zeroed before release, so a second Dispose does nothing. The
        /// release code is ignored, and the shared manager stays for other instances.
        /// </summary>
        public void Dispose()
        {
            if (_filterHandle != IntPtr.Zero)
            {
                var tmp = _filterHandle;
                _filterHandle = IntPtr.Zero;
                if (_win)
                {
                    Win.PIA_VSpeckle2_ReleaseFilterInstance(_manager, tmp);
                }
                else
                {
                    Other.PIA_VSpeckle2_ReleaseFilterInstance(_manager, tmp);
                }
            }
        }
    }
}
