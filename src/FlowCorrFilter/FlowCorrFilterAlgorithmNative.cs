/*
 * Linux binding of the same flow algorithm interface, loaded from a shared object. It also
 * registers the native handle with ImagePPNetCallBack after creation and unregisters it before
 * release. Its native time filter takes only the X and Y grid sizes and has no VMI or affine
 * parameters. The managed lookup loops give the same output as the Windows binding, and after
 * Dispose, Corr2 returns 0 and NccMoco does nothing.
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
    internal class FlowCorrFilterAlgorithmNative : IFlowCorrFilterAlgorithm, IDisposable
    {
        #region PRIVATE
        /// <summary>
        /// Native object owned by this instance; while it is nonzero it is also registered with
        /// ImagePPNetCallBack.
        /// </summary>
        private IntPtr _handle;
        #endregion

        #region DLL Call Interface
        /// <summary>
        /// The export names match the Windows library, so only the library file differs between the
        /// two bindings.
        /// </summary>
        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern IntPtr FlowCorrFilterAlgorithm_Create(IntPtr imagePP);
        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern void FlowCorrFilterAlgorithm_Release(IntPtr pHandle);
        /// <summary>
        /// The grid is passed as two separate ints instead of a vector struct, and this signature
        /// has no slots for VMI or affine correction data.
        /// </summary>
        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern bool FlowAlgLib_FlowTimeFilter(IntPtr pHandle, Int32 X, Int32 Y, int DisplayTypePrimary,
            FlowPreEncoderFilterParams flowPreEncoderFilterParams,
            IntPtr DdpTable, int flowMDFA, FImModesEnum displayMode, 
            int EdgeThreshold, int EdgeFilter, double motionFactor,
            IntPtr[] oldFrames, int[] vectorIncrements, int noFrames,
            IntPtr newFrame, uint fixedNewWeight);

        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern double FlowAlgLib_Corr2(IntPtr pHandle, IntPtr Frame1, IntPtr Frame2, Int32 x, Int32 y);
        [DllImport("libAlsaren_FlowAlgLib_Native.so")]
        private static extern void FlowAlgLib_NccMoco(IntPtr pHandle, IntPtr IntPutFrame1, IntPtr IntPutFrame2, IntPtr OutFrame, Int32 x, Int32 y);

        #endregion

        #region CONSTRUCTION
        public FlowCorrFilterAlgorithmNative(ImagePP imagePP)
        {
            if (null == imagePP)
                throw new ArgumentNullException(nameof(imagePP));

            _handle = FlowCorrFilterAlgorithm_Create(imagePP.Handle);
            // Registration needs the live handle, so it can only happen after Create has returned.
            ImagePPNetCallBack.RegisterCallback(_handle, imagePP, ImagePPNetCallBack.NativeAlgType.FlowCorrFilterAlgorithm);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                // The field is cleared first so that a repeated Dispose is a no-op.
                var h = _handle;
                _handle = IntPtr.Zero;
                // The callback is removed before release, so no registration remains that points
                // to a freed native object.
                ImagePPNetCallBack.UnRegisterCallback(h, ImagePPNetCallBack.NativeAlgType.FlowCorrFilterAlgorithm);
                FlowCorrFilterAlgorithm_Release(h);
            }
        }
        #endregion

        #region IFlowCorrFilterAlgorithm
        /// <summary>
        /// Same lookup as the Windows binding: row starts come from byte strides, and each sample
        /// is replaced by the ushort table entry at twice its value in bytes.
        /// </summary>
        public unsafe void ConvertFlowFrame(IntPtr inputPtr, IntPtr codedTable, IntPtr outputPtr, int vectorSize, int inputVectorIncrement, int outputVectorIncrement, int numberOfVectors, FImModesEnum displayMode, ModeRecord mode, TimeStamp time)
        {
            var pCodedTable = (ushort*)codedTable;

            if (displayMode == FImModesEnum.ColorFlowMap ||
                displayMode == FImModesEnum.ColorAngioMap)
            {
                // Map modes read 16-bit samples, so the table index is at most 0xFFFF.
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

                        pInData++;
                        pOutData++;
                    }
                }
            }
            else
            {
                // Other modes read 32-bit samples and keep the low 20 bits, so the table needs
                // 0x100000 entries.
                for (var i = 0; i < numberOfVectors; i++)
                {
                    var pInData = (uint*)(inputPtr + (i * inputVectorIncrement));
                    var pOutData = (ushort*)(outputPtr + (i * outputVectorIncrement));

                    for (var j = 0; j < vectorSize; j++)
                    {
                        // A velocity data value may have an RxRy Power bit set indicating
                        // a transition boundary of a flow anomoly.  This power bit must
                        // be masked off before decoding
                        var dataValue = (uint)(*pInData);
                        // E.g. 0xFFF00010 masks to 0x00010 and reads the entry at byte offset
                        // 0x20.
                        dataValue &= 0x0FFFFF;             // Mask off the Rx and Ry power-set bits
                        *pOutData = *(ushort*)((ulong)pCodedTable + dataValue * 2);

                        pInData++;
                        pOutData++;
                    }
                }
            }
        }

        /// <summary>
        /// Only GridSize.X and GridSize.Y reach the native call; the native signature takes no
        /// VmiParams or AffineCorrectParams.
        /// </summary>
        public bool FlowTimeFilter(IVector3D GridSize, int DisplayTypePrimary,
            FlowPreEncoderFilterParams flowPreCodeFilterParams,
            IntPtr DdpTable, int flowMDFA, FImModesEnum displayMode,
            VmiParams vmiParams,
            int EdgeThreshold, int EdgeFilter,
            AffineCorrectParams affineCorrectParams, double motionFactor,
            IntPtr[] oldFrames, int[] vectorIncrements, int noFrames,
            IntPtr newFrame, uint fixedNewWeight)
        {
            bool result = FlowAlgLib_FlowTimeFilter(
                _handle, GridSize.X, GridSize.Y, DisplayTypePrimary,
                flowPreCodeFilterParams,
                DdpTable, flowMDFA, displayMode,
                EdgeThreshold, EdgeFilter, motionFactor,
                oldFrames, vectorIncrements, noFrames,
                newFrame, fixedNewWeight);

            return result;
        }

        /// <summary>
        /// Same split as the Windows binding: the high byte of each table entry goes to the power
        /// plane and the low byte to the vector plane.
        /// </summary>
        public unsafe void ConvertFlowFrame(IntPtr inputPtr, IntPtr codedTable, IntPtr powPtr, IntPtr vecPtr, int vectorSize, int inputVectorIncrement, int outputVectorIncrement, int numberOfVectors, FImModesEnum displayMode)
        {
            // Entries are read as ushort, so each index below is scaled by 2 to get a byte offset.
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
                        // In map modes the whole 16-bit entry goes to the vector plane and the
                        // power plane is not written.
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
                    // The power plane shares the output row stride, so it must be as large as the
                    // vector plane.
                    var pPowData = (ushort*)(powPtr + (i * outputVectorIncrement));
                    for (var j = 0; j < vectorSize; j++)
                    {
                        uint dataValue = (uint)*pInData;
                        dataValue &= 0x0FFFFF;             // Mask off the Rx and Ry power-set bits
                        // E.g. input 0x00300005 masks to 0x00005, reads byte offset 0x0A, and an
                        // entry of 0x1234 writes 0x12 to power and 0x34 to the vector plane.
                        var origData = *(ushort*)((ulong)pCodedTable + dataValue * 2);
                        *pPowData = (ushort)((origData >> 8) & 0xFF);
                        *pOutData = (ushort)(origData & 0xFF);
                        pInData++;
                        pOutData++;
                        pPowData++;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the resource for the given mode, as in the Windows binding. PowerEdgeValue is read
        /// only when FilterIndex is zero or more, and from the slot at that index.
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
        /// Returns 0 after Dispose instead of calling native code.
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
        /// Does nothing after Dispose, so OutFrame is left unchanged.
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
