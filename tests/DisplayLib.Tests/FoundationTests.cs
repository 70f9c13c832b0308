/*
 * Checks small DisplayLib building blocks, one per test: a native speckle filter reading an offset
 * from its ImagePP through the callback bridge, when a SegmentCounter reports done, bit tests on a
 * Mask, and how a ColorTablePageMap creates and looks up pages.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.Common;
using Xunit;

namespace DisplayLib.Tests
{
    public class FoundationTests : NativeCallbackScope
    {
        [Fact]
        public void NativeFilterReadsParameterThroughImagePPCallback()
        {
            var imagePP = new ImagePP();
            // The native filter reads this value back through the callback. Each output byte is
            // expected to be its input plus 7, and 250 gives 255 rather than wrapping.
            imagePP.SetValue("VSpeckle1", "OutputOffset", 7);
            const int width = 4, height = 3;
            var input = Marshal.AllocHGlobal(width * height);
            var output = Marshal.AllocHGlobal(width * height);
            try
            {
                var samples = new byte[] { 0, 10, 20, 250, 1, 2, 3, 4, 100, 101, 102, 103 };
                Marshal.Copy(samples, 0, input, samples.Length);
                using (var filter = new VSpeckle1FilterProxyNative(1, imagePP))
                {
                    Assert.True(filter.doFilterFrame(input, output, width, width, width, height, 1, 0, false, "", 0));
                }
                var result = new byte[samples.Length];
                Marshal.Copy(output, result, 0, result.Length);
                Assert.Equal(new byte[] { 7, 17, 27, 255, 8, 9, 10, 11, 107, 108, 109, 110 }, result);
            }
            finally
            {
                Marshal.FreeHGlobal(input);
                Marshal.FreeHGlobal(output);
            }
        }

        [Fact]
        public void SegmentCounterIsDoneForOpenOrBackwardRanges()
        {
            // An end at TimeStamp.LastTime leaves the range open, and a start of 50 after an end
            // of 10 runs backward; both count as done at once.
            Assert.True(new SegmentCounter(null, 0, (double)Alsaren.DataManager.Data.TimeStamp.LastTime).Done());
            Assert.True(new SegmentCounter(null, 50, 10).Done());
        }

        [Fact]
        public void MaskTestsAnyOverlappingBitAndClearsAllBitsOfAType()
        {
            var mask = new Mask(0b0101);
            // IsSet needs any shared bit: 0b0101 & 0b0011 = 0b0001. IsClear needs none: 0b0101 &
            // 0b1010 = 0. Clearing 0b0111 removes bits 0 and 2, which leaves 0.
            Assert.True(mask.IsSet((CDE_DataType)0b0011));
            Assert.True(mask.IsClear((CDE_DataType)0b1010));
            mask.Clear((CDE_DataType)0b0111);
            Assert.Equal(0, mask.GetMask());
            Assert.Equal(-1, new Mask(-1).GetMask());
        }

        [Fact]
        public void ColorTablePageMapAddsPagesOnWriteAndThrowsOnUnknownRead()
        {
            var map = new ColorTablePageMap(2, 16);
            // Index 1 already reads a 16-entry table while index 2 throws, so reads never create
            // pages; assigning index 5 adds a page with the assigned table's length.
            Assert.Equal(16, map[1].Length);
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => map[2]);
            map[5] = new ColorTable(4);
            Assert.Equal(4, map[5].Length);
        }
    }
}
