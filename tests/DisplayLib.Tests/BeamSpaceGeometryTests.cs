/*
 * Tests that the geometry built from a mode's raw input spreads the scan-line and elevation angles
 * evenly over their widths around their tilts. They also check that angle tables given on the raw
 * input replace that spread, and that the start sweep position depends on the record's file
 * version. Volume builds the mode both tests read.
 */
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.ProcessUnits.DisplayLib.ThreeDDisp;
using Xunit;

namespace DisplayLib.Tests
{
    public class BeamSpaceGeometryTests
    {
        /// <summary>A tissue volume of 5 samples, 3 beams and 5 planes with its geometry in the raw input.</summary>
        private static ModeRecord Volume(int fileVersion)
        {
            var record = new Alsaren.DataManager.Records.Record();
            var mode = new ModeRecord(ModeType.Tissue3D);
            record.ModeRecords.Add(mode);
            // The file version goes on the record, while the geometry parameters go on the mode's
            // raw input.
            record.SetParameter(RecordParams.DMD_FILE_VERSION, fileVersion);
            mode.RawInput.CreateFrame(new TimeStamp(1), new IVector3D(5, 3, 5), SampleTypeEnum.Byte);
            mode.RawInput.SetParameter(RecordParams.BeamWidth, 0.6);
            mode.RawInput.SetParameter(RecordParams.BeamTilt, 0.1);
            mode.RawInput.SetParameter(RecordParams.ElevationWidth, 0.8);
            mode.RawInput.SetParameter(RecordParams.ElevationTilt, -0.2);
            mode.RawInput.SetParameter(RecordParams.StartSweepPosition, 3);
            return mode;
        }

        [Fact]
        public void AnglesSpreadEvenlyOverTheWidthsAndOldFilesStartTheSweepAtOne()
        {
            var geometry = new BeamSpaceGeometry(Volume(16001).RawInput);

            // Width 0.6 over 3 beams gives steps of 0.6 / 2 = 0.3 centred on tilt 0.1; width 0.8
            // over 5 planes gives steps of 0.8 / 4 = 0.2 centred on -0.2.
            Assert.Equal(new[] { -0.2, 0.1, 0.4 }, new[] { 0, 1, 2 }.Select(geometry.GetScanLineAngleXK), new Tolerance());
            Assert.Equal(new[] { -0.6, -0.4, -0.2, 0.0, 0.2 }, new[] { 0, 1, 2, 3, 4 }.Select(geometry.GetElevationScanAngle), new Tolerance());
            // With version 16001 the stored start position of 3 gives way to 1.
            Assert.Equal(1, geometry.StartSweepPos);
        }

        [Fact]
        public void AngleTablesGivenReplaceTheEvenSpreadAndNewFilesKeepTheSweepStart()
        {
            var mode = Volume(16002);
            mode.RawInput.SetParameter(RecordParams.VectorAngles, new[] { -0.3, 0.0, 0.5 });
            mode.RawInput.SetParameter(RecordParams.ElevationAngles, new[] { -0.5, -0.1, 0.0, 0.1, 0.7 });

            var geometry = new BeamSpaceGeometry(mode.RawInput);

            // The table entries are checked exactly, since they are taken as given rather than
            // computed.
            Assert.Equal(0.5, geometry.GetScanLineAngleXK(2));
            Assert.Equal(0.7, geometry.GetElevationScanAngle(4));
            Assert.Equal(3, geometry.StartSweepPos);
        }

        private sealed class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) { return System.Math.Abs(a - b) < 1e-9; }

            /// <summary>
            /// A constant hash puts every value in one bucket, so values that Equals treats as
            /// within tolerance never hash apart.
            /// </summary>
            public int GetHashCode(double value) { return 0; }
        }
    }
}
