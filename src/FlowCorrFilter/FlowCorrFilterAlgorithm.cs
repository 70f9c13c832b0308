/*
 * Wraps a native flow-processing object created from the ImagePP handle, and forwards the time
 * filter, correlation and motion-compensation calls to it. The two ConvertFlowFrame overloads run
 * in managed unsafe code and decode raw flow samples through a table of 16-bit entries.
 * ReadAlgorithmResource fills a resource struct from ImagePP parameters. After Dispose, Corr2
 * returns 0 and NccMoco does nothing.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using ModeType = Alsaren.DataManager.Modes.ModeType;

namespace Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter
{
    internal class FlowCorrFilterAlgorithm : IFlowCorrFilterAlgorithm, IDisposable
    {
        #region PRIVATE
        /// <summary>
        /// Native object owned by this instance; Dispose sets it to zero, and Corr2 and NccMoco
        /// check for zero before they call native code.
        /// </summary>
        private IntPtr _handle;
        #endregion

        #region DLL Call Interface
        /// <summary>
        /// These entry points are bound by name in the native library, so their parameter order and
        /// types must match its exports exactly.
        /// </summary>
        [DllImport("FlowAlgLib.dll")]
        private static extern IntPtr FlowCorrFilterAlgorithm_Create(IntPtr imagePP);
        [DllImport("FlowAlgLib.dll")]
        private static extern void FlowCorrFilterAlgorithm_Release(IntPtr pHandle);
        /// <summary>
        /// Structs go by value, and the oldFrames and vectorIncrements arrays are marshalled as
        /// native arrays; noFrames tells the native side how many entries to read.
        /// </summary>
        [DllImport("FlowAlgLib.dll")]
        private static extern bool FlowAlgLib_FlowTimeFilter(IntPtr pHandle, IVector3D GridSize, int DisplayTypePrimary, FlowPreEncoderFilterParams flowPreEncoderFilterParams, IntPtr DdpTable, int flowMDFA, FImModesEnum displayMode, VmiParams vmiParams, int EdgeThreshold, int EdgeFilter, AffineCorrectParams affineCorrectParams, double motionFactor, IntPtr[] oldFrames, int[] vectorIncrements, int noFrames, IntPtr newFrame, uint fixedNewWeight);
        [DllImport("FlowAlgLib.dll")]
        private static extern double FlowAlgLib_Corr2(IntPtr pHandle, IntPtr Frame1, IntPtr Frame2, Int32 x, Int32 y);
        [DllImport("FlowAlgLib.dll")]
        private static extern void FlowAlgLib_NccMoco(IntPtr pHandle, IntPtr IntPutFrame1, IntPtr IntPutFrame2, IntPtr OutFrame, Int32 x, Int32 y);

        #endregion

        #region CONSTRUCTION
        public FlowCorrFilterAlgorithm(ImagePP imagePP)
        {
            if (null == imagePP)
                throw new ArgumentNullException(nameof(imagePP));

            // The native object is tied to the ImagePP's own handle, so the ImagePP must outlive
            // this wrapper.
            _handle = FlowCorrFilterAlgorithm_Create(imagePP.Handle);
        }

        /// <summary>
        /// The handle is copied and the field cleared before release, so a second Dispose sees zero
        /// and does not release the same object twice.
        /// </summary>
        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                var h = _handle;
                _handle = IntPtr.Zero;
                FlowCorrFilterAlgorithm_Release(h);
            }
        }
        #endregion

        #region IFlowCorrFilterAlgorithm
        /// <summary>
        /// Row i of the input starts at inputPtr + i * inputVectorIncrement bytes and row i of the
        /// output at outputPtr + i * outputVectorIncrement, so both strides are in bytes and may
        /// include padding; each of the vectorSize samples in a row is replaced by its table entry.
        /// </summary>
        public unsafe void ConvertFlowFrame(IntPtr inputPtr, IntPtr codedTable, IntPtr outputPtr, int vectorSize, int inputVectorIncrement, int outputVectorIncrement, int numberOfVectors, FImModesEnum displayMode, ModeRecord mode, TimeStamp time)
        {
            var pCodedTable = (ushort*)codedTable;

            // In the two map modes, input samples are 16-bit, so the table needs 65536 entries;
            // other modes read 32-bit samples.
            if (displayMode == FImModesEnum.ColorFlowMap ||
                displayMode == FImModesEnum.ColorAngioMap)
            {
                for (var i = 0; i < numberOfVectors; i++)
                {
                    var pInData = (ushort*)(inputPtr + (i * inputVectorIncrement));
                    var pOutData = (ushort*)(outputPtr + (i * outputVectorIncrement));

                    for (var j = 0; j < vectorSize; j++)
                    {
                        // A velocity data value may have an RxRy Power bit set indicating
                        // a transition boundary of a flow anomoly.  This power bit should
                        // NOT be set for color flow operation and masked off before decoding.            
                        var dataValue = (uint)(*pInData);
                        dataValue &= 0x0000FFFF;             // Mask off the Rx and Ry power-set bits
                        *pOutData = *(ushort*)((ulong)pCodedTable + dataValue * 2);

                        // Pointer increments step by element size, 2 bytes here for both input and
                        // output.
                        pInData++;
                        pOutData++;
                    }
                }
            }
            else
            {
                for (var i = 0; i < numberOfVectors; i++)
                {
                    // Input here is 32-bit per sample while output stays 16-bit, so the two rows
                    // advance at different byte rates.
                    var pInData = (uint*)(inputPtr + (i * inputVectorIncrement));
                    var pOutData = (ushort*)(outputPtr + (i * outputVectorIncrement));

                    for (var j = 0; j < vectorSize; j++)
                    {
                        // A velocity data value may have an RxRy Power bit set indicating
                        // a transition boundary of a flow anomoly.  This power bit must
                        // be masked off before decoding
                        var dataValue = (uint)(*pInData);
                        // Keeping the low 20 bits means the table must hold 0x100000 entries (2
                        // MiB); e.g. 0x00312345 becomes 0x12345 and reads byte offset 0x2468A.
                        dataValue &= 0x0FFFFF;             // Mask off the Rx and Ry power-set bits
                        *pOutData = *(ushort*)((ulong)pCodedTable + dataValue * 2);

                        pInData++;
                        pOutData++;
                    }
                }
            }
        }

        /// <summary>
        /// Forwards every argument unchanged to the native filter, including the full GridSize,
        /// VmiParams and AffineCorrectParams, and returns its result.
        /// </summary>
        public bool FlowTimeFilter(IVector3D GridSize, int DisplayTypePrimary,
            FlowPreEncoderFilterParams flowPreCodeFilterParams,
            IntPtr DdpTable, int flowMDFA, FImModesEnum displayMode,
            VmiParams vmiParams, int EdgeThreshold, int EdgeFilter,
            AffineCorrectParams affineCorrectParams, double motionFactor,
            IntPtr[] oldFrames, int[] vectorIncrements, int noFrames,
            IntPtr newFrame, uint fixedNewWeight)
        {
            bool result = FlowAlgLib_FlowTimeFilter(_handle, GridSize, DisplayTypePrimary,
                                                    flowPreCodeFilterParams,
                                                    DdpTable, flowMDFA, displayMode,
                                                    vmiParams, EdgeThreshold, EdgeFilter,
                                                    affineCorrectParams, motionFactor,
                                                    oldFrames, vectorIncrements, noFrames,
                                                    newFrame, fixedNewWeight);

            return result;
        }

        /// <summary>
        /// Splits decoded samples into two planes that share outputVectorIncrement as their row
        /// stride. The map modes write only vecPtr with whole table entries, while other modes
        /// write both planes.
        /// </summary>
        public unsafe void ConvertFlowFrame(IntPtr inputPtr, IntPtr codedTable, IntPtr powPtr, IntPtr vecPtr, int vectorSize, int inputVectorIncrement, int outputVectorIncrement, int numberOfVectors, FImModesEnum displayMode)
        {
            var pCodedTable = (ushort*)codedTable;

            if (displayMode == FImModesEnum.ColorFlowMap ||
                displayMode == FImModesEnum.ColorAngioMap)
            {
                for (var i = 0; i < numberOfVectors; i++)
                {
                    var pInData = (ushort*)(inputPtr + (i * inputVectorIncrement));
                    var pOutData = (ushort*)(vecPtr + (i * outputVectorIncrement));
                    for (var j = 0; j < vectorSize; j++)
                    {
                        var dataValue = (uint)(*pInData);
                        // Same 16-bit index as the map branch of the other overload, so the table
                        // still needs 65536 entries.
                        dataValue &= 0x0000FFFF;
                        *pOutData = *(ushort*)((ulong)pCodedTable + dataValue * 2);

                        pInData++;
                        pOutData++;
                    }
                }
            }
            else
            {
                for (var i = 0; i < numberOfVectors; i++)
                {
                    var pInData = (uint*)(inputPtr + (i * inputVectorIncrement));
                    var pOutData = (ushort*)(vecPtr + (i * outputVectorIncrement));
                    // The power plane is laid out with the same row stride as the vector plane, so
                    // powPtr must point to a buffer of the same size.
                    var pPowData = (ushort*)(powPtr + (i * outputVectorIncrement));
                    for (var j = 0; j < vectorSize; j++)
                    {
                        uint dataValue = (uint)*pInData;
                        dataValue &= 0x0FFFFF;             // Mask off the Rx and Ry power-set bits
                        var maskedValue = dataValue & 0xFF000;
                        var maskedValue2 = (dataValue & 0xFFF);
                        var lutValue = *(ushort*)((ulong)pCodedTable + maskedValue * 2);
                        var lutValue2 = *(ushort*)((ulong)pCodedTable + maskedValue2 * 2);
                        var origData = *(ushort*)((ulong)pCodedTable + dataValue * 2);
                        // The high byte of the entry goes to the power plane and the low byte to
                        // the vector plane, each widened to ushort; e.g. entry 0xA37C gives 0x00A3
                        // and 0x007C.
                        var lutValuePow = (ushort)((origData >> 8) & 0xFF);
                        var lutValueByte = (ushort)(origData & 0xFF);
                         *pPowData = lutValuePow;
                         *pOutData = lutValueByte;
                        pInData++;
                        pOutData++;
                        pPowData++;
                    }
                }
            }
        }

        /// <summary>
        /// The mode number becomes a suffix that is passed to every lookup, so each mode reads its
        /// own parameter set. PowerEdgeValue is read from the array at FilterIndex, which the
        /// caller must set beforehand; when FilterIndex is negative, PowerEdgeValue keeps its
        /// earlier value.
        /// </summary>
        static internal void ReadAlgorithmResource(Alsaren.DataManager.Process.ImagePP imagePP, int mode, ref FlowCorrFilterAlgorithmResource resource)
        {
            string modeSuffix = ImagePPEx.GetModeSuffix(mode);

            resource.MDFA = imagePP.GetValue("Flow_Frame_Averaging", modeSuffix, "MotionFactorMap", 2045);

            resource.FlowEdgeFilter = imagePP.GetValue("ColorFlowEdgeFilter", modeSuffix, "FlowEdgeFilter", "ColorFlowWK");
            if (resource.FilterIndex >= 0)
            {
                resource.PowerEdgeValue = imagePP.GetParamInArray("Flow_Spatial_Smoothing", modeSuffix,
                    "PowerEdgeValue", resource.FilterIndex, 0);
            }
        }

        /// <summary>
        /// Returns 0 instead of calling native code once the handle has been released.
        /// </summary>
        public double Corr2(IntPtr Frame1, IntPtr Frame2, int x, int y)
        {
            if (_handle != IntPtr.Zero)
            {
                return FlowAlgLib_Corr2(_handle, Frame1, Frame2, x, y);
            }
            return 0d;
        }

        /// <summary>
        /// Results are written natively into OutFrame; the call does nothing after Dispose, and
        /// OutFrame is left untouched.
        /// </summary>
        public void NccMoco(IntPtr IntPutFrame1, IntPtr IntPutFrame2, IntPtr OutFrame, int x, int y)
        {
            if (_handle != IntPtr.Zero)
            {
                FlowAlgLib_NccMoco(_handle, IntPutFrame1, IntPutFrame2, OutFrame, x, y);
            }
        }
        #endregion
    }
}
