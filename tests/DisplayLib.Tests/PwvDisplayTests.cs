/*
 * Drives the PWV and strain-rate display units through a host drive over a B-mode record and
 * checks what they produce. Each PWV case fills raw frames of float wall positions, one (upper,
 * lower) pair per beam, then calls Update once over all of them. The first case reads the wave
 * points raised through the record's callback; the second asks for the vascular parameters over a
 * span. The strain-rate case checks that the unit refuses a sweep setting and draws nothing.
 */
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp;
using ProcessMgr;
using Xunit;

namespace DisplayLib.Tests
{
    public class PwvDisplayTests : NativeCallbackScope
    {
        [Fact]
        public void PwvModeDispRaisesEachBeamsWallDistanceAroundItsBase()
        {
            var host = new DisplayDrive(Made.Unit<PWVModeDisp>(ProcessUnitNames.PWVModeDisp.Name, new ImagePP()), ModeType.BMode, 100, 64);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Online);
            host.Unit.SetParam(host.Mode, RecordParams.PWV_SWEEPSPEED, 4.0);
            DPoint[][] waves = null;
            // The handler keeps only the PWV_WAVE payload, one point array per beam; if it is
            // never raised, waves stays null and the length check below throws.
            host.Record.TriggerCallbackEvent += (sender, m) => { if (m.Description == UpdateIdEnum.PWV_WAVE) waves = (DPoint[][])m.Value; };
            // Three beams of (upper, lower) wall positions; beam i of frame k lies 5 + i + k/2 apart.
            for (var k = 0; k < 5; k++)
            {
                var frame = host.Mode.RawInput.CreateFrame(new TimeStamp(0.1 + 0.1 * k), new IVector3D(2, 3), SampleTypeEnum.Float32bit);
                // Beam i holds 10 and 15 + i + k/2, so for beam 2 at frame 4 the distance is 9
                // against a base of 7.
                var walls = Enumerable.Range(0, 3).SelectMany(i => new[] { 10f, 15f + i + k * 0.5f }).ToArray();
                // The floats go straight into the frame's native buffer, pair by pair in beam
                // order, matching the 2 x 3 frame size.
                System.Runtime.InteropServices.Marshal.Copy(walls, 0, frame.FrameAddress(), walls.Length);
            }

            host.Unit.Update(0.5);

            // Beam i is drawn at (time - first - sweep, distance - base - 2 + 2i): the base is its
            // first distance, the wave range 0.5 spread over the beams.
            Assert.Equal(3, waves.Length);
            for (var i = 0; i < 3; i++)
                for (var k = 0; k < 5; k++)
                {
                    // Frame k lies at 0.1 + 0.1k s; less the first time 0.1 and the 4 s sweep that
                    // is 0.1k - 4, so frame 4 sits at -3.6.
                    Assert.Equal(0.1 * k - 4, waves[i][k].X, 9);
                    // Beam 2 at frame 4: distance 9 less base 7 is 2, then -2 + 4 gives 4.
                    Assert.Equal(k * 0.5 - 2 + 2 * i, waves[i][k].Y, 5);
                }
        }

        [Fact]
        public void PwvModeDispComputesTheVascularParametersOfTheSpan()
        {
            var host = new DisplayDrive(Made.Unit<PWVModeDisp>(ProcessUnitNames.PWVModeDisp.Name, new ImagePP()), ModeType.BMode, 100, 64);
            Assert.True(host.Unit.Initialize());
            host.Mode.SetParameter(RecordParams.PRF, 100f);
            host.Mode.SetParameter(RecordParams.WIDTH, 10f);
            host.Unit.SetParam(host.Mode, RecordParams.PWV_SWEEPSPEED, 2.0);
            // Two beams 10 mm apart, 6 mm wide; the pulse widens beam i at frame 10 + 2i.
            for (var k = 0; k < 102; k++)
            {
                var frame = host.Mode.RawInput.CreateFrame(new TimeStamp(0.01 + 0.01 * k), new IVector3D(2, 2), SampleTypeEnum.Float32bit);
                // Only one frame per beam reads 16.5, so beam 1's pulse arrives two frames, 0.02
                // s, after beam 0's.
                var walls = Enumerable.Range(0, 2).SelectMany(i => new[] { 10f, k == 10 + 2 * i ? 16.5f : 16f }).ToArray();
                System.Runtime.InteropServices.Marshal.Copy(walls, 0, frame.FrameAddress(), walls.Length);
            }
            // 1.02 is the time of the last frame, 0.01 + 0.01 * 101.
            host.Unit.Update(1.02);

            object result = null;
            // With a 2 s sweep the first frame is drawn at 0.01 - 0.01 - 2 = -2 and the last at
            // -0.99, so the span -2 to 0 covers every frame.
            Assert.Equal(RunResult.SUCCEED, host.Unit.CalcParameter(host.Mode, RecordParams.PWV_CC, new[] { -2.0, 0.0 }, ref result));

            // 10 mm in 0.02 s; DC = 1 / (1050 kg/m3 PWV^2), CC = DC pi 6^2 / 4, E = 2 / DC.
            var values = (System.Collections.Generic.Dictionary<string, float>)result;
            // PWV is 0.01 m / 0.02 s = 0.5, so PWV^2 = 0.25 and dc = 1000 / 262.5, about 3.81.
            var dc = 1000 / (1050 * 0.25);
            // 6^2 / 4 = 9 gives CC = dc pi 9, about 107.7; E = 2 / dc is 0.525.
            var expected = new[] { 0.5, dc, dc * System.Math.PI * 9, 2 / dc };
            var names = new[] { "PWV", "DC", "CC", "E" };
            for (var i = 0; i < 4; i++)
                Assert.Equal(expected[i], values[names[i]], expected[i] * 1e-5);
        }

        [Fact]
        public void StrainRateModeDispTakesNoParametersAndDrawsNothing()
        {
            var host = new DisplayDrive(Made.Unit<StrainRateModeDisp>(ProcessUnitNames.StrainRateModeDisp.Name, new ImagePP()), ModeType.BMode, 100, 64);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            host.Mode.RawInput.CreateFrame(new TimeStamp(0.1), new IVector3D(64, 1), SampleTypeEnum.Byte).CopyFrom(Enumerable.Repeat((byte)200, 64).ToArray());

            // In live mode the strain-rate unit refuses the sweep setting, returns null from
            // Update and records no render, even with a 64-sample frame of 200 waiting.
            Assert.Equal(ParamResult.PARAM_NOT_SUPPORT, host.Unit.SetParam(host.Mode, RecordParams.HorizontalSweep, 2.0));
            Assert.Null(host.Unit.Update(0.1));
            Assert.Equal(0, Alsaren.DataManager.Render.BitmapInfo.Of(host.Unit).RenderCount);
        }
    }
}
