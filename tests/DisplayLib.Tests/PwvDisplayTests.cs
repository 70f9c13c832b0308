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
            host.Record.TriggerCallbackEvent += (sender, m) => { if (m.Description == UpdateIdEnum.PWV_WAVE) waves = (DPoint[][])m.Value; };
            // Three beams of (upper, lower) wall positions; beam i of frame k lies 5 + i + k/2 apart.
            for (var k = 0; k < 5; k++)
            {
                var frame = host.Mode.RawInput.CreateFrame(new TimeStamp(0.1 + 0.1 * k), new IVector3D(2, 3), SampleTypeEnum.Float32bit);
                var walls = Enumerable.Range(0, 3).SelectMany(i => new[] { 10f, 15f + i + k * 0.5f }).ToArray();
                System.Runtime.InteropServices.Marshal.Copy(walls, 0, frame.FrameAddress(), walls.Length);
            }

            host.Unit.Update(0.5);

            // Beam i is drawn at (time - first - sweep, distance - base - 2 + 2i): the base is its
            // first distance, the wave range 0.5 spread over the beams.
            Assert.Equal(3, waves.Length);
            for (var i = 0; i < 3; i++)
                for (var k = 0; k < 5; k++)
                {
                    Assert.Equal(0.1 * k - 4, waves[i][k].X, 9);
                    Assert.Equal(k * 0.5 - 2 + 2 * i, waves[i][k].Y, 5);
                }
        }

        [Fact]
        public void StrainRateModeDispTakesNoParametersAndDrawsNothing()
        {
            var host = new DisplayDrive(Made.Unit<StrainRateModeDisp>(ProcessUnitNames.StrainRateModeDisp.Name, new ImagePP()), ModeType.BMode, 100, 64);
            Assert.True(host.Unit.Initialize());
            host.Unit.SetRunMode(RunModeEnum.Live);
            host.Mode.RawInput.CreateFrame(new TimeStamp(0.1), new IVector3D(64, 1), SampleTypeEnum.Byte).CopyFrom(Enumerable.Repeat((byte)200, 64).ToArray());

            Assert.Equal(ParamResult.PARAM_NOT_SUPPORT, host.Unit.SetParam(host.Mode, RecordParams.HorizontalSweep, 2.0));
            Assert.Null(host.Unit.Update(0.1));
            Assert.Equal(0, Alsaren.DataManager.Render.BitmapInfo.Of(host.Unit).RenderCount);
        }
    }
}
