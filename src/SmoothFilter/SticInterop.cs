namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
    using System;
    using System.Runtime.InteropServices;

    using FLOAT = System.Single;
    using INT32 = System.Int32;
    using UINT32 = System.UInt32;
    using UINT64 = System.UInt64;

    /// <summary>
    /// STIC Interoperability for STIC
    /// </summary>
    internal static class SticInterop
    {
        /// <summary>
        /// STIC algorithm entry function
        /// </summary>
        /// <param name="PtrArray">Pointer array of as scan received images. Each pointer refs to one image</param>
        /// <param name="width">Image Width</param>
        /// <param name="height">Image Height</param>
        /// <param name="numSlices">Numbers of as scan raw images</param>
        /// <param name="acquisitionFrameRate">The frame rate to which plane was acquired</param>
        /// <param name="sticpahsetime">STIC phase time</param>
        /// <returns>STIC Algorithm Result structure</returns>
        [DllImport("ImageProcessAlgWrapLib.dll")]
        internal static extern SticAlgorithmResult PIA_Stic_SplitVolume(
              IntPtr[] PtrArray
            , UINT32 width
            , UINT32 height
            , UINT32 numSlices
            , double acquisitionFrameRate
            , out double sticpahsetime);

        /// <summary>
        /// Based on STIC algorithm part one's resorted index to fill the STIC algorithm part two's required strucutre. Each 
        /// Strcture saves different orientation's volume image, the scan orientation of these volume images are different but
        /// similar
        /// </summary>
        /// <param name="DataArray">a memory block allocation pointer contain STIC algorithm part two's required structure.</param>
        /// <param name="Composition">Composition of STIC, 1= 4 views, 2= 2 views, 4= 1 view</param>
        /// <param name="isB">true= B mode, false= RF mode</param>
        /// <param name="width">The width of the input rf buffer</param>
        /// <param name="height">The height of the input rf buffer</param>
        /// <param name="maxU">Upper view save maximum planes</param>
        /// <param name="maxD">Under view save maximum planes</param>
        /// <param name="maxL">Lift view save maximum planes</param>
        /// <param name="maxR">Right view save maximum planes</param>
        /// <param name="ratiow">2 Views and 4 views length axis ratio based on image width</param>
        /// <param name="ratioh">2 Views and 4 views width axis ratio based on image width</param>
        [DllImport("ImageProcessAlgWrapLib.dll")]
        internal static extern void PIA_Stic_Composition(
            IntPtr DataArray
            , UINT32 Composition
            , bool isB
            , UINT32 width, UINT32 height
            , UINT32 maxU, UINT32 maxD, UINT32 maxL, UINT32 maxR
            , float ratiow, float ratioh);

        /// <summary>
        /// The stic algorithm result enum, SUCCESS = 0, INVALID_ARGUMENT = 1, RUNTIME_ERROR = .... etc
        /// </summary>
        internal struct SticAlgorithmResult
        {
            /// <summary>
            /// Stic algorithm status enum
            /// </summary>
            public ExecuteStatus Status;

            /// <summary>
            /// The number of the found acquisition sample volumes, line up with the STICResortedIndex
            /// </summary>
            public UINT32 NumOfVols;

            /// <summary>
            /// Number of Sample Slices used by each celebrated volume.
            /// </summary>
            public UINT32 NumOfSlices;

            /// <summary>
            /// The resored scan image index
            /// </summary>
            public IntPtr STICResortedIndex;

            /// <summary>
            /// STIC calculation information
            /// </summary>
            public IntPtr STICCompositionInfoPtr;

            /// <summary>
            /// STIC calculation max information
            /// </summary>
            public IntPtr STICCompositionMaxInfo;

            /// <summary>
            /// Cardiac Heart Rate, to easy to paint waveform
            /// </summary>
            public double HeartRate;

            /// <summary>
            /// Execute status
            /// </summary>
            internal enum ExecuteStatus
            {
                /// <summary>
                /// Success
                /// </summary>
                SUCCESS = 0,

                /// <summary>
                /// Argumetn invalid
                /// </summary>
                INVALID_ARGUMENT,

                /// <summary>
                /// Runtime Error
                /// </summary>
                RUNTIME_ERROR,

                /// <summary>
                /// Bad Alloc
                /// </summary>
                BAD_ALLOC
            } 
        }
    }
}
