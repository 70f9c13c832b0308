using System.Runtime.InteropServices;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.ProcessUnits.DisplayLib.URM;
using Xunit;

namespace DisplayLib.Tests
{
    public class URMTests
    {
        /// <summary>A 6x3 frame, zero but for one bubble of 200 at (x, 1).</summary>
        private static byte[] Bubble(int x)
        {
            var data = new byte[6 * 3];
            data[6 + x] = 200;
            return data;
        }

        [Fact]
        public void URMFilterCountsBubblesAndTracksTheirVelocity()
        {
            var host = new HostDrive(new URMFilter(new ImagePP()), ModeType.URM);
            Assert.True(host.Unit.Initialize());
            host.Mode.SetParameter(RecordParams.HorzLatPixelSize, 0.1);
            host.Mode.SetParameter(RecordParams.VertAxialPixelSize, 0.1);
            host.PutFrame(10, new IVector3D(6, 3), SampleTypeEnum.Byte, Bubble(2));
            host.Unit.Update(10.0);
            host.PutFrame(20, new IVector3D(6, 3), SampleTypeEnum.Byte, Bubble(4));

            var output = host.Unit.Update(20.0);

            // Density: one bubble at (2, 1) and one at (4, 1).
            var expected = new byte[6 * 3];
            expected[6 + 2] = expected[6 + 4] = 1;
            Assert.Equal(expected, output.ToArray()[..expected.Length]);
            DataModelBase record = host.Mode;
            Assert.Equal(6, record.GetParameter<int>(URMParams.Width));
            // Two pixels of 0.1 mm in 10 ms: 20 mm/s, moving sideways (angle 0, no depth direction).
            var velocity = new float[18];
            Marshal.Copy(record.GetParameter<RecordNativeArray>(URMParams.VelData).Start, velocity, 0, 18);
            Assert.Equal(20f, velocity[6 + 4], 3);
            Assert.Equal(0f, velocity[6 + 2]);
            var mask = new byte[18];
            Marshal.Copy(record.GetParameter<RecordNativeArray>(URMParams.URMMask).Start, mask, 0, 18);
            Assert.Equal(expected, mask);
        }
    }
}
