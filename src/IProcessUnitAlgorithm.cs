/*
 * Shared contracts and interop types for display algorithms. They cover pulse Doppler spectrum and
 * audio, native logging callbacks, contrast mode selectors, a colour-table entry, and automatic
 * grayscale optimisation.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Collections;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.ProcessUnits.DisplayLib
{
	public interface IPluseDopplerAlgorithm : IDisposable
	{
		void Initialize();
		void Reset();

		void SetParameter(RecordParams paramName, object value);

		object GetParameter(RecordParams paramName);

		/// <summary>
		/// Feeds one block of Doppler samples. It reports through enoughFrames whether enough data
		/// has built up, and through the audio outputs a buffer and its length in Ipp32fc units.
		/// </summary>
		void UpdateDopplerDatas(int numOfRangeSamples, int numOfTimeSamples, int vectorSampleIncrement, IntPtr dataVector32,
			IntPtr dataVector64, double time, int currentTimeIndexInFrame, out bool enoughFrames, bool isDataFmt0, bool isPlayAudio,
			out IntPtr audioData, out int audioDataLengthAsIpp32fc);

		void PlayAudio(IntPtr audioData, int audioDataLengthAsIpp32fc, bool passThrougAntiAlias);

		/// <summary>
		/// audioData, sampleLength and prfs are parallel arrays indexed by frame, with frames
		/// giving the count.
		/// </summary>
		void StoreAudio(IntPtr[] audioData, int[] sampleLength, float[] prfs, int frames, string filePath);

		bool GetSpectrum(IntPtr addr, out double time);

		IReadableList<RecordParams> GetParamsEnum(bool hasOtherParams, bool isCWmode);

		void StopPlaying();
	}

	internal enum LogParam
	{
		CDF,
		Max,
		Min,
		MU,
		CutOff,
	}

	/// <summary>
	/// Signature for native code to call back with a log line; the level is marshaled as a 32-bit
	/// integer and the message as an ANSI string.
	/// </summary>
	public delegate void LogCallback([MarshalAs(UnmanagedType.I4)]NativeLogLevel level, [MarshalAs(UnmanagedType.LPStr)]string message);
	
	public enum NativeLogLevel
	{
		LogLevelInfo,
		LogLevelWarn,
		LogLevelError,
		/// <summary>
		/// Equals the number of real levels (3) and is not itself a level.
		/// </summary>
		LogLevelCount
	}
	
	/// <summary>
	/// Explicit values so they match integers exchanged with other code.
	/// </summary>
	public enum ContrastDefaultMode
	{
		ContrastDefaultModeLowMI_B = 0,
		ContrastDefaultModeContrastOnly = 1,
		ContrastDefaultModeSingleView = 2,
		ContrastDefaultModeDualView = 3,
	}
	
	enum ContrastVisualType
	{
		ContrastVisualTypeReference = 0,
		ContrastVisualTypeHybrid = 1,
		ContrastVisualTypeContrast = 2,
	}

	/// <summary>
	/// Byte order blue, green, red, reserved, as in the Windows RGBQUAD layout.
	/// </summary>
	public struct RGBQUAD
	{
		public byte rgbBlue;
		public byte rgbGreen;
		public byte rgbRed;
		public byte rgbReserved;
	}

	/// <summary>
	/// Grayscale optimiser that builds output maps from a temporary map and the tissue colour table
	/// length.
	/// </summary>
	public interface IAutoGrayScaleOptimizor : IDisposable
	{
		void Initial(String optType);
		void ReadImagePP();
		void UpdateLevel(int atoLevel);
		void ApplyPrevMinMax(byte[] tmpMap, int colorTableLengthTissue, byte[] outMap, int i, int rightEndPoint, int leftEndPoint);
		void Process(IntPtr inputImage, byte[] tmpMap, int colorTableLengthTissue, byte[] outMap, int i, ImagelutProxyImpl.ProcessParam par);
	}
}
