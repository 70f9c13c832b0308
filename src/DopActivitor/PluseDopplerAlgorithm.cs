/*
 * Forwards each IPluseDopplerAlgorithm call to the native library PluseDopplerAlgWrapLib.dll
 * through P/Invoke. The constructor creates one opaque handle from imagePP, every later call
 * passes that handle as its first argument, and Dispose releases it. Each public method first
 * checks that the handle is non-zero. When it is zero, because creation returned zero or Dispose
 * already ran, the method does nothing and returns defaults: null, false, zero or an empty list.
 * Parameter values cross the boundary as object in both directions.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.Collections;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.ProcessUnits.DisplayLib.DopActivitor
{
    class PluseDopplerAlgorithm : IPluseDopplerAlgorithm
    {
        /// <summary>
        /// Native handle owned by this instance; IntPtr.Zero means there is no handle, either
        /// because creation returned zero or because Dispose has run.
        /// </summary>
        IntPtr _handle;

        /// <summary>
        /// Each entry point is resolved by name on its first call, so a missing library or export
        /// surfaces as an exception from that call, not when the class loads.
        /// </summary>
        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern IntPtr PDA_CreateHandle(IntPtr imagePP);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern void PDA_ReleaseHandle(IntPtr ppHandle);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern void PDA_Initialize(IntPtr ppHandle);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern void PDA_Reset(IntPtr ppHandle);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern void PDA_SetParameter(IntPtr ppHandle, RecordParams paramName, object value);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern bool PDA_GetParameter(IntPtr ppHandle, RecordParams paramName, out object value);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern void PDA_UpdateDopplerDatas(IntPtr ppHandle, int numOfRangeSamples, int numOfTimeSamples, int vectorSampleIncrement, IntPtr dataVector32, IntPtr dataVector64, double time, int currentTimeIndexInFrame, out bool enoughFrames, bool isDataFmt0, bool isPlayAudio, out IntPtr audioData, out int audioDataLengthAsIpp32fc);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern bool PDA_PlayAudio(IntPtr ppHandle, IntPtr audioData, int audioDataLengthAsIpp32fc, bool passThrougAntiAlias);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern bool PDA_StoreAudio(IntPtr ppHandle, IntPtr[] audioData, int[] audioDataLengthAsIpp32Fc, float[] prfs, int arrayLength, string filePath);


        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern bool PDA_GetSpectrum(IntPtr ppHandle, IntPtr addr, out double time);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern int PDA_GetParamsEnum(IntPtr ppHandle, bool hasOtherParams, bool isCWmode, [Out] RecordParams[] names, int size);

        [DllImport("PluseDopplerAlgWrapLib.dll")]
        private static extern void PDA_StopPlaying(IntPtr ppHandle);

        public PluseDopplerAlgorithm(IntPtr imagePP)
        {
            _handle = IntPtr.Zero;
            try
            {
                // The exception is logged and then rethrown with "throw;", which keeps its
                // original stack trace, so construction fails and no instance is returned.
                _handle = PDA_CreateHandle(imagePP);
            }
            catch (Exception)
            {
                Logger.WriteLineError("Can not create PulseDopplerAlgorithm");
                throw;
            }
        }

        public void Initialize()
        {
            if (_handle != IntPtr.Zero)
                PDA_Initialize(_handle);
        }

        public void Reset()
        {
            if (_handle != IntPtr.Zero)
                PDA_Reset(_handle);
        }

        public void SetParameter(RecordParams paramName, object value)
        {
            if (_handle != IntPtr.Zero)
                PDA_SetParameter(_handle, paramName, value);
        }

        public object GetParameter(RecordParams paramName)
        {
            object param = null;
            if (_handle != IntPtr.Zero)
            {
                // Whether or not the native call reports success, param is returned as the call
                // left it; without a handle it stays null.
                if (PDA_GetParameter(_handle, paramName, out param))
                    return param;
            }
            return param;
        }

        public void UpdateDopplerDatas(int numOfRangeSamples, int numOfTimeSamples, int vectorSampleIncrement, IntPtr dataVector32, IntPtr dataVector64, double time, int currentTimeIndexInFrame, out bool enoughFrames, bool isDataFmt0, bool isPlayAudio, out IntPtr audioData, out int audioDataLengthAsIpp32fc)
        {
            // The out values are preset so that, without a handle, callers see no audio (zero
            // pointer, zero length) and enoughFrames false.
            audioData = IntPtr.Zero;
            audioDataLengthAsIpp32fc = 0;
            enoughFrames = false;
            if (_handle != IntPtr.Zero)
            {
                PDA_UpdateDopplerDatas(_handle, numOfRangeSamples, numOfTimeSamples, vectorSampleIncrement, dataVector32, dataVector64, time, currentTimeIndexInFrame, out enoughFrames, isDataFmt0, isPlayAudio, out audioData, out audioDataLengthAsIpp32fc);
            }
        }

        public void PlayAudio(IntPtr audioData, int audioDataLengthAsIpp32fc, bool passThrougAntiAlias)
        {
            if (_handle != IntPtr.Zero)
            {
                PDA_PlayAudio(_handle, audioData, audioDataLengthAsIpp32fc, passThrougAntiAlias);
            }
        }

        public void StoreAudio(IntPtr[] audioData, int[] sampleLength, float[] prfs, int frames, string filePath)
        {
            if (_handle != IntPtr.Zero)
                PDA_StoreAudio(_handle, audioData, sampleLength, prfs, frames, filePath);
        }

        public bool GetSpectrum(IntPtr addr, out double time)
        {
            time = 0;
            if (_handle != IntPtr.Zero)
            {
                return PDA_GetSpectrum(_handle, addr, out time);
            }
            return false;
        }

        static readonly IReadableList<RecordParams> Empty = new VList<RecordParams>();
        public IReadableList<RecordParams> GetParamsEnum(bool hasOtherParams, bool isCWmode)
        {
            if (_handle != IntPtr.Zero)
            {
                // Fixed 64-entry buffer; the native side is told its capacity and returns how many
                // names it wrote.
                var paramNames = new RecordParams[64];
                var size = PDA_GetParamsEnum(_handle, hasOtherParams, isCWmode, paramNames, paramNames.Length);
                // Take(size) copies only the first size entries: a count of zero or less gives an
                // empty list, and a count above 64 is capped at the 64 the buffer holds.
                return new VList<RecordParams>(paramNames.Take(size));
            }
            // The shared static empty list is returned, so callers must not rely on getting a
            // fresh instance here.
            return Empty;
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                // The field is cleared before the native release, so a second Dispose or any later
                // call sees zero and does nothing, even if the release itself throws.
                var handle = _handle;
                _handle = IntPtr.Zero;
                PDA_ReleaseHandle(handle);
            }
        }

        public void StopPlaying()
        {
            if (_handle != IntPtr.Zero)
            {
                PDA_StopPlaying(_handle);
            }
        }
    }
}
