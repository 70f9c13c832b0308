/*
 * Wraps one native shear wave elastography instance behind an IntPtr handle. The constructor
 * creates it, optionally linked to another instance's handle as master. Initialize then sends
 * parameters and ProcessFrame runs the algorithm on a frame's data, both passing the handle.
 * Dispose releases the handle once and zeroes it, so repeated calls do nothing. The bool results
 * of the native calls are discarded.
 */
using System;
using System.Runtime.InteropServices;

namespace Alsaren.ProcessUnits.DisplayLib.SWEI
{
    internal class SWEAlgorithm : IDisposable
    {
        private IntPtr _handler;

        [DllImport("ShearWaveElastoAlgLib.dll", EntryPoint = "ShearWaveElastoAlg_Create")]
        private static extern IntPtr ShearWaveElastoAlg_Create(IntPtr imagePP, IntPtr masterAlgo);

        [DllImport("ShearWaveElastoAlgLib.dll", EntryPoint = "ShearWaveElastoAlg_ProcessFrame")]
        private static extern bool ShearWaveElastoAlg_ProcessFrame(IntPtr pHandle, IntPtr IQdata, IntPtr sweFrame, int dispBeams);

        [DllImport("ShearWaveElastoAlgLib.dll", EntryPoint = "ShearWaveElastoAlg_Initialize")]
        private static extern bool ShearWaveElastoAlg_Initialize(IntPtr pHandle, ref SWEAlgParam param);

        [DllImport("ShearWaveElastoAlgLib.dll", EntryPoint = "ShearWaveElastoAlg_Release")]
        private static extern bool ShearWaveElastoAlg_Release(IntPtr pHandle);

        public SWEAlgorithm(IntPtr imagePP, SWEAlgorithm masterAlgo)
        {
            // A null master is passed to the native create call as IntPtr.Zero.
            _handler = ShearWaveElastoAlg_Create(imagePP, (masterAlgo != null) ? masterAlgo._handler : IntPtr.Zero);
        }
        public void Dispose()
        {
            if (_handler != IntPtr.Zero)
            {
                ShearWaveElastoAlg_Release(_handler);
                // Zeroing the handle makes a second Dispose skip the release call.
                _handler = IntPtr.Zero;
            }
        }
        public void ProcessFrame(IntPtr input, IntPtr output, int dispBeams)
        {
            ShearWaveElastoAlg_ProcessFrame(_handler, input, output, dispBeams);
        }
        public void Initialize(ref SWEAlgParam param)
        {
            ShearWaveElastoAlg_Initialize(_handler, ref param);
        }
    }
}
