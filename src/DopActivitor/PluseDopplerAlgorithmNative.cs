/*
 * Forwards each IPluseDopplerAlgorithm call through P/Invoke to the shared object
 * libAlsaren_PluseDopplerAlgWrapLib_Native.so, keeping one opaque handle from construction until
 * Dispose. Every public method does nothing and returns defaults when the handle is zero.
 * Parameter values are carried differently than through an object argument. SetParameter sends
 * strings to their own entry point and converts every other accepted value to a double.
 * GetParameter reads a double back and, for some parameter names, narrows it to float or int
 * before boxing it.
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
    class PluseDopplerAlgorithmNative : IPluseDopplerAlgorithm
    {
        /// <summary>
        /// Native handle owned by this instance; IntPtr.Zero means none was created or it has been
        /// released.
        /// </summary>
        IntPtr _handle;

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern IntPtr PDA_CreateHandle(IntPtr imagePP);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern void PDA_ReleaseHandle(IntPtr ppHandle);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern void PDA_Initialize(IntPtr ppHandle);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern void PDA_Reset(IntPtr ppHandle);

        /// <summary>
        /// Numeric parameters cross the boundary only as double, so the managed caller's original
        /// type is lost here; GetParameter rebuilds it for some names.
        /// </summary>
        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern void PDA_SetParameter(IntPtr ppHandle, RecordParams paramName, double value);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern void PDA_SetStringParameter(IntPtr ppHandle, RecordParams paramName, string value);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern bool PDA_GetParameter(IntPtr ppHandle, RecordParams paramName, out double value);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern void PDA_UpdateDopplerDatas(IntPtr ppHandle, int numOfRangeSamples, int numOfTimeSamples, int vectorSampleIncrement, IntPtr dataVector32, IntPtr dataVector64, double time, int currentTimeIndexInFrame, out bool enoughFrames, bool isDataFmt0, bool isPlayAudio, out IntPtr audioData, out int audioDataLengthAsIpp32fc);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern bool PDA_PlayAudio(IntPtr ppHandle, IntPtr audioData, int audioDataLengthAsIpp32fc, bool passThrougAntiAlias); 

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern bool PDA_StoreAudio(IntPtr ppHandle, IntPtr[] audioData, int[] audioDataLengthAsIpp32Fc, float[] prfs, int arrayLength, string filePath);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern bool PDA_GetSpectrum(IntPtr ppHandle, IntPtr addr, out double time);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern int PDA_GetParamsEnum(IntPtr ppHandle, bool hasOtherParams, bool isCWmode, [In, Out] RecordParams[] names, int size);

        [DllImport("libAlsaren_PluseDopplerAlgWrapLib_Native.so")]
        private static extern void PDA_StopPlaying(IntPtr ppHandle);

        public PluseDopplerAlgorithmNative(IntPtr imagePP)
        {
            _handle = IntPtr.Zero;
            try
            {
                // A failure to load the library or find the export is logged and rethrown
                // unchanged, so the constructor fails.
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
            {
                // The type checks run in order and pick one conversion; a string goes to its own
                // entry point, and every other case reaches the double overload.
                if (value is string)
                    PDA_SetStringParameter(_handle, paramName, (string)value);
                else if (value is bool)
                    PDA_SetParameter(_handle, paramName, (bool)value?1:0);
                else if (value is double)
                    PDA_SetParameter(_handle, paramName, (double)value);
                else if (value is float)
                {
                    float param = (float)value;
                    // The float is widened to double implicitly; for example, 0.1f arrives as
                    // 0.100000001490116, not 0.1.
                    PDA_SetParameter(_handle, paramName, param);
                }
                else if (value is int)
                {
                    int param = (int)value;
                    PDA_SetParameter(_handle, paramName, param);
                }                    
                else if (value is uint)
                {
                    uint param = (uint)value;
                    // Every uint and every int fits in a double exactly, so neither loses
                    // precision on the way.
                    PDA_SetParameter(_handle, paramName, param);
                }
                else
                    PDA_SetParameter(_handle, paramName, (double)value);
            }
        }

        /// <summary>
        /// Only the listed names are converted; any other name returns the double as read. A failed
        /// call or a missing handle returns null.
        /// </summary>
        public object GetParameter(RecordParams paramName)
        {
            object param = null;
            if (_handle != IntPtr.Zero)
            {
                double val;
                // If the native call returns false, param stays null even though val was written.
                if (PDA_GetParameter(_handle, paramName, out val))
                {
                    if (paramName == RecordParams.RecordParamPowerFromWaveform)
                    {
                        // Narrowing to float rounds to the nearest float value.
                        param = (float)val;
                    }
                    else if (paramName == RecordParams.RecordParamSampleVolum || 
                        paramName == RecordParams.RecordParamUltrasoundVelocityGain || paramName == RecordParams.Dop_OutputDataSize)
                    {
                        // The cast truncates toward zero: 3.7 becomes 3, and -2.5 becomes -2.
                        param = (int)val;
                    }
                    else if(paramName == RecordParams.RecordParamDopCinTblMode)
                    {
                        param = (double)val; 
                    }
                    else
                    {
                        param = val;
                    }
                }
            }
            return param;
        }

        public void UpdateDopplerDatas(int numOfRangeSamples, int numOfTimeSamples, int vectorSampleIncrement, IntPtr dataVector32, IntPtr dataVector64, double time, int currentTimeIndexInFrame, out bool enoughFrames, bool isDataFmt0, bool isPlayAudio, out IntPtr audioData, out int audioDataLengthAsIpp32fc)
        {
            audioData = IntPtr.Zero;
            audioDataLengthAsIpp32fc = 0;
            enoughFrames = false;
            if (_handle != IntPtr.Zero)
            {
                // The out values are preset to no audio, zero length and enoughFrames false for
                // the case of a zero handle.
                PDA_UpdateDopplerDatas(_handle, numOfRangeSamples, numOfTimeSamples, vectorSampleIncrement, dataVector32, dataVector64, time, currentTimeIndexInFrame, out enoughFrames, isDataFmt0, isPlayAudio, out audioData, out audioDataLengthAsIpp32fc);
            }
        }

        public void PlayAudio(IntPtr audioData, int audioDataLengthAsIpp32fc, bool passThrougAntiAlias)
        {
            if (_handle != IntPtr.Zero)
            {
                // The native bool result is not returned to the caller.
                PDA_PlayAudio(_handle, audioData, audioDataLengthAsIpp32fc, passThrougAntiAlias);
            }
        }

        public void StoreAudio(IntPtr[] audioData, int[] sampleLength, float[] prfs, int frames, string filePath)
        {
            // frames is passed as the array length, so it is expected to match the lengths of
            // audioData, sampleLength and prfs.
            if (_handle != IntPtr.Zero)
                PDA_StoreAudio(_handle, audioData, sampleLength, prfs, frames, filePath);
        }

        public bool GetSpectrum(IntPtr addr, out double time)
        {
            time = 0;
            if (_handle != IntPtr.Zero)
            {
                // time is set by the native call; it stays 0 when there is no handle.
                return PDA_GetSpectrum(_handle, addr, out time);
            }
            return false;
        }

        static readonly IReadableList<RecordParams> Empty = new VList<RecordParams>();
        public IReadableList<RecordParams> GetParamsEnum(bool hasOtherParams, bool isCWmode)
        {
            if (_handle != IntPtr.Zero)
            {
                var paramNames = new RecordParams[64];
                // The native side fills at most the 64 slots it is told about and returns the
                // count; Take(size) keeps only those, giving an empty list for zero or a negative
                // count.
                var size = PDA_GetParamsEnum(_handle, hasOtherParams, isCWmode, paramNames, paramNames.Length);
                return new VList<RecordParams>(paramNames.Take(size));
            }
            return Empty;
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                // The field is cleared first, so repeated Dispose calls and calls made after it
                // become no-ops, even if the release throws.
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
