namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies IAutoSpetrumOpt interface, it's used to find
    /// the new-PRF based on the spectrum data. (Optimizing Spectrum TO None Empty)
    /// </summary>
    public interface IAutoSpetrumOpt : System.IDisposable
    {
        /// <summary>
        /// Gets or sets prf_adj_count
        /// </summary>
        int prf_adj_count { get; set; }

        /// <summary>
        /// AutoProcess SpetrumScale.
        /// </summary>
        /// <param name="datasPtr">raw spectrum data in ushort form</param>
        /// <param name="noiseThresh">current noise threshold value</param>
        /// <param name="numOfBins">numOfBins</param>
        /// <param name="speedArray">array of computed speed in centimeter based on PRF</param>
        /// <param name="baseLine">y of the base line</param>
        /// <param name="currentPrf">current prf</param>
        /// <param name="imgHeight">highest point in the spectrum</param>
        /// <param name="cutOffFreq">cut-off frequency</param>
        /// <param name="nLength">number of frequency point</param>
        /// <param name="isInvert">is image invert</param>
        /// <returns>true if success</returns>
        bool AutoProcessSpetrumScale(
            uint[] datasPtr,
            ref float noiseThresh,
            int numOfBins,
            float[] speedArray,
            ref float baseLine,
            ref float currentPrf,
            ref int imgHeight,
            ref float cutOffFreq,
            int nLength,
            bool isInvert);

        /// <summary>
        /// AutoSpetrumOptImplInit
        /// </summary>
        void AutoSpetrumOptImplInit();

        /// <summary>
        /// GetWhy
        /// </summary>
        /// <param name="index">index</param>
        /// <returns>SpectrumParmMsg</returns>
        SpectrumParmMsg GetWhy(int index);
    }

    /// <summary>
    /// Spectrum Params Message
    /// </summary>
    public struct SpectrumParmMsg
    {
        /// <summary>
        /// jiZhunXianOffset
        /// </summary>
        public float jiZhunXianOffset;

        /// <summary>
        /// new_prf
        /// </summary>
        public float new_prf;

        /// <summary>
        /// isFlag
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool isFlag;

        /// <summary>
        /// isInvert
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool isInvert;
    }
}
