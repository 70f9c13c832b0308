/*
 * Converts 3D flow frames of sample type Alsaren_PwdJK_3D_32 into 8-bit display frames and returns
 * any other frame unchanged. Results are cached per frame time in a dictionary the caller
 * supplies. A frame is converted again only when its time is new or the FlowMap color table
 * differs from the copy held in the caller's oldColorTable. Each Z slice goes through the filter
 * algorithm into a 16-bit buffer, and one byte per sample is kept from it.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib.FlowCorrFilter;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    class Utils
    {
		public static unsafe Frame ConvertFlow3DFrame(
				Frame sourceFrame,
				ModeRecord modeRecord,
				IFlowCorrFilterAlgorithm cTdFlowFilterAlgorithm,
				ImagelutProxyImpl imgLutProxy,
				Dictionary<TimeStamp, FlowFrameCache> flowInputFrameCache,
				int dumpIndex,
				ref NativeArray oldColorTable,
				bool debugFlow3D)
		{
			Frame outputFrame = null;

			// Null and non-3D-flow frames pass straight through, so callers may hand in any frame.
			if (sourceFrame == null || sourceFrame.SampleType != SampleTypeEnum.Alsaren_PwdJK_3D_32)
			{
				return sourceFrame;
			}

			DisplayTypeEnum FlowMapType = (DisplayTypeEnum)modeRecord.GetParameter<int>(RecordParams.DisplayType);
			bool isCorrMap1 = (FlowMapType == DisplayTypeEnum.FImDisplayCorrMap1);
			Logger.ForceWriteLineIf(debugFlow3D, "Flow3D.Execute, FlowMapType:{0}", FlowMapType);

			int flowModeType = modeRecord.GetParameter<int>(RecordParams.FlowMode);
			FImModesEnum fImMode = (FImModesEnum)flowModeType;
			// HighLightCorrelator is converted as DirectionalPower; every other mode is used as
			// is.
			FImModesEnum fImMode3D = fImMode == FImModesEnum.HighLightCorrelator ? FImModesEnum.DirectionalPower : fImMode;

			int samples = sourceFrame.GridSize.Samples;
			int beams = sourceFrame.GridSize.Beams;
			int increment = sourceFrame.VectorIncrement;

			FlowFrameCache flowFrameCache = null;

			bool flowFrameDirty = false;
			// Entries are keyed by FrameTime and only added here, never removed, so the caller
			// decides how large the dictionary grows. Capacity is the allocated size divided by
			// SizeOfConstants.Int32.
			if (!flowInputFrameCache.ContainsKey(sourceFrame.FrameTime))
			{
				long capacity = sourceFrame.AllocatedSize() / SizeOfConstants.Int32;
				IVector3D fsize = sourceFrame.GridSize;
				flowFrameCache = new FlowFrameCache(capacity, fsize, increment / SizeOfConstants.Int32, samples, sourceFrame.FrameTime);
				flowInputFrameCache.Add(sourceFrame.FrameTime, flowFrameCache);
				flowFrameDirty = true;
			}
			else
			{
				flowFrameCache = flowInputFrameCache[sourceFrame.FrameTime];
			}

			ColorTable ct;
			imgLutProxy.GetTable(Alsaren.DataManager.GraphTransform.CodeTableEnum.FlowMap, out ct, ColorTabFmt.ColorMap);

			Dump("table" + dumpIndex.ToString(), ct.Address, ct.Length);

			bool colorDirty = false;
			bool checkMemory = true;
			// Conversion is skipped on color grounds only if the saved table exists, has the same
			// length and matches byte for byte.
			if (oldColorTable != null && oldColorTable.Length > 0 && oldColorTable.Length == ct.Length)
			{
				if (NativeMemory.CompareMemory(oldColorTable.Start, ct.Address, ct.Length))
				{
					checkMemory = false;
				}
			}
			if (checkMemory)
			{
				// On the first call, a length change or a content change, the saved copy is
				// created or resized and then refreshed. Because it is passed by ref, the copy
				// persists for the next call.
				if (oldColorTable == null)
					oldColorTable = new NativeArray(ct.Length);

				if (oldColorTable.Length != ct.Length)
					oldColorTable.Resize(ct.Length);

				NativeMemory.Copy(oldColorTable.Start, ct.Address, ct.Length);
				colorDirty = true;
			}

			Frame flowFrame = flowFrameCache.FlowFrame;
			NativeArray flowInput = flowFrameCache.FlowInput;

			// Without a new cache entry or a changed table, the cached FlowFrame is returned as it
			// is.
			if (flowFrameDirty || colorDirty)
			{
				flowFrame.SampleType = SampleTypeEnum.ImagePPP_8_toDisp;

				int fbufLen = sourceFrame.AllocatedSize();
				Dump("flowFrame" + dumpIndex.ToString(), sourceFrame.FrameAddress(), fbufLen);

				// One scratch buffer is reused for every slice and disposed after the loop.
				NativeArray flowOutput = new NativeArray((increment / 2 * beams));
				for (int z = 0; z < sourceFrame.GridSize.Z; z++)
				{
					// The source slice starts at z * beams * increment bytes, and the output slice
					// at z * samples * beams bytes, one byte per sample. For example, with 64
					// beams and 128 samples, slice 2 is written from byte 16384.
					IntPtr src = sourceFrame.FramePtr() + z * beams * increment;
					cTdFlowFilterAlgorithm.ConvertFlowFrame(src, ct.Address, flowOutput.Start, samples, increment, increment / 2, beams, fImMode3D, modeRecord, sourceFrame.FrameTime);

					byte* fTmpPtr = (byte*)(flowFrame.FramePtr() + z * samples * beams).ToPointer();
					ushort* flowOutputPtr = (ushort*)flowOutput.Start.ToPointer();
					// For Correlator without CorrMap1 display, the high byte is kept, otherwise
					// the low byte. For example, 0x12AB gives 0x12 here and 0xAB below.
					if (FImModesEnum.Correlator == fImMode && !isCorrMap1)
					{
						for (int k = 0; k < beams * samples; k++)
						{
							fTmpPtr[k] = (byte)((flowOutputPtr[k] & 0xFF00) >> 8);
						}
					}
					else
					{
						for (int k = 0; k < beams * samples; k++)
						{
							fTmpPtr[k] = (byte)(flowOutputPtr[k] & 0x00FF);
						}
					}
				}
				flowOutput.Dispose();
			}

			// The returned frame is the cache entry's own frame, so repeated calls with the same
			// FrameTime return the same instance.
			outputFrame = flowFrame;
			Dump("flowFramec" + dumpIndex.ToString(), outputFrame.FrameAddress(), (int)flowInput.Length);

			dumpIndex++;

			return outputFrame;
		}

        private static unsafe void Dump(string fileName, IntPtr start, int length)
        {
            return;
        }
    }
}
