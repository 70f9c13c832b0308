using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.Infrastructure.Collections;

internal static partial class Profiles
{
    /// <summary>Beams of the steered inputs (example/data/VFUTransformerFilter.pgm, VFusionFilter.pgm, OTVF*.pgm).</summary>
    private const int SteeredBeams = 8;

    /// <summary>The tilts (radians) of the steered acquisitions, by data id.</summary>
    private static readonly double[] Tilts = { 0.0, 0.2, -0.2 };

    /// <summary>The OTVF tilts (radians) along which OTVF2 re-projects its sub-frames, by data id.</summary>
    private static readonly double[] OtvfTilts = { 0.0, Math.Atan(0.5), -Math.Atan(0.5) };

    /// <summary>
    /// The compounding units, the IQ interpolator and the URM filter. The VFU transformer and
    /// VFusion work on the raw input cache and tell the steered frames apart by their data ids,
    /// which the host gives each frame from the mode's input ids in turn.
    /// </summary>
    private static readonly Dictionary<string, Profile> Compounding = new Dictionary<string, Profile>
    {
        // The centre acquisition (id 0) and one tilted by atan 0.75 (id 1) of a linear probe, beams
        // 1 mm apart; the tilted one is resampled onto the centre.
        ["VFUTransformerFilter"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte, Prepare: (record, mode) =>
        {
            var tilts = new[] { 0.0, Math.Atan(0.75) };
            for (int id = 0; id < tilts.Length; id++)
            {
                mode.GetTotalInputIds().Add(id);
                mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, SteeredBeams).Select(b => (double)b).ToArray(), TimeStamp.FirstTime);
                mode.SetParameter(id, RecordParams.ProbeOpeningDeg, tilts[id], TimeStamp.FirstTime);
            }
        }),
        // Three steered acquisitions (ids 0, 1, 2) of a linear probe, beams 1 mm apart, 16 samples
        // over depths 0 to 15 mm; every beam valid over its whole length. The old implementation
        // reads the tilt as TVFBeamIndex and the valid lengths as VFusionValidLines.
        ["VFusionFilter"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte, Prepare: (record, mode) =>
        {
            // The host shows what the unit raises on the record (the needle's coverage).
            record.TriggerCallbackEvent += (sender, message) => Console.Error.WriteLine("record event {0}: {1}", message.Description, message.Value);
            for (int id = 0; id < Tilts.Length; id++)
            {
                mode.GetTotalInputIds().Add(id);
                mode.SetParameter(id, RecordParams.Angle, Tilts[id], TimeStamp.FirstTime);
                mode.SetParameter(id, RecordParams.TVFBeamIndex, Tilts[id], TimeStamp.FirstTime);
                mode.SetParameter(id, RecordParams.ProbeOpeningDeg, Tilts[id], TimeStamp.FirstTime);
                mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, SteeredBeams).Select(b => (double)b).ToArray(), TimeStamp.FirstTime);
                mode.SetParameter(id, RecordParams.ScanLineRatio, Enumerable.Repeat(1.0, SteeredBeams).ToArray(), TimeStamp.FirstTime);
                mode.SetParameter(id, RecordParams.VFusionValidLines, Enumerable.Repeat(1.0, SteeredBeams).ToArray(), TimeStamp.FirstTime);
            }
        }),
        ["V2SFilter"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte, Prepare: SpeckleGeometry),
        ["VFusionV2SFilter"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte, Prepare: SpeckleGeometry),
        // Doppler IQ samples (16-bit I then Q) at twice the sample count (spectrum draw mode 2).
        ["IqSampleInterpolator"] = new Profile(ModeType.Doppler, Live: true, Prepare: (record, mode) =>
        {
            mode.SetParameter(RecordParams.Dop_SpectrumDrawMode, new[] { 2 });
            IqFrames(mode);
        }),
        // Bubble images of a URM acquisition.
        ["URMFilter"] = new Profile(ModeType.URM, SampleTypeEnum.Byte),
        ["OTVF1CompoundFilter"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte, Live: true, Prepare: PackedSet),
        ["OTVF2CompoundFilter"] = new Profile(ModeType.BMode, SampleTypeEnum.Byte, Live: true, Prepare: OtvfSet),
    };

    /// <summary>
    /// The geometry of the acquisition that the speckle stage reads from the raw input: parallel
    /// steering, no steering angle, 0.3 mm between beams and 0.1 mm between samples.
    /// </summary>
    private static void SpeckleGeometry(Record record, ModeRecord mode)
    {
        mode.RawInput.SetParameter(RecordParams.SteeringDirectionIsParallel, true);
        mode.RawInput.SetParameter(RecordParams.SpatialSampleIncrement, 0.0003);
        mode.RawInput.SetParameter(RecordParams.SpatialSampleIncrement2, 0.0001);
        mode.RawInput.SetParameter(RecordParams.BeamToSteeringAngle, 0.0);
        mode.RawInput.SetParameter(RecordParams.StartSampleOffset, 0.0);
    }

    /// <summary>
    /// The host hands on each image as IQ samples: every four bytes of a line are one sample
    /// (I and Q, 16 bits each), so an image of 4n bytes a line is a frame of n samples a vector.
    /// </summary>
    private static void IqFrames(ModeRecord mode)
    {
        ((LiveModeRecord)mode).RealtimeProcessing += (sender, message) =>
        {
            var iq = new NotificationList<Frame>();
            foreach (var bytes in (IEnumerable<Frame>)message.Value)
            {
                var grid = new IVector3D(bytes.GridSize.X / 4, bytes.GridSize.Y);
                var frame = bytes.FrameBuffer.AllocateFrame(bytes.FrameTime, grid, mode.RawInput.SampleSizeFromType(SampleTypeEnum.IQ), SampleTypeEnum.IQ);
                frame.CopyFrom(bytes.ToArray());
                bytes.Dispose();
                iq.Add(frame);
            }
            message.Value = iq;
        };
    }

    /// <summary>
    /// OTVF acquires the steered frames (ids 0, 1, 2; the linear probe of the VFusionFilter
    /// profile) together into one frame of the grid of one of them, the sub-frames back to back. Each input image holds the sub-frames one below the
    /// other; the host hands them on as such a packed frame.
    /// </summary>
    private static void PackedSet(Record record, ModeRecord mode)
    {
        for (int id = 0; id < Tilts.Length; id++)
        {
            mode.GetTotalInputIds().Add(id);
            mode.SetParameter(id, RecordParams.VFUTiltAngle, Tilts[id], TimeStamp.FirstTime);
            mode.SetParameter(id, RecordParams.OTVF_ValidLengths, Enumerable.Repeat(1.0, SteeredBeams).ToArray(), TimeStamp.FirstTime);
            mode.SetParameter(id, RecordParams.SampleAngles, Enumerable.Repeat(Tilts[id], SteeredBeams).ToArray(), TimeStamp.FirstTime);
            mode.SetParameter(id, RecordParams.ProbeOpeningDeg, Tilts[id], TimeStamp.FirstTime);
            mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, SteeredBeams).Select(b => (double)b).ToArray(), TimeStamp.FirstTime);
        }
        PackFrames(mode);
    }

    /// <summary>
    /// The packed set of PackedSet for OTVF2 (AdvC, one OTVF slot per data id, as the parameters
    /// file sets): the transformer re-projects sub-frame i along OTVF tilt i, the steered ones
    /// shifted 0.5 mm. Its shift values (0.5 for the steered ids, 0 for the centre) each name a
    /// block of the beam positions, both blocks the beams 1 mm apart.
    /// </summary>
    private static void OtvfSet(Record record, ModeRecord mode)
    {
        for (int id = 0; id < OtvfTilts.Length; id++)
        {
            mode.GetTotalInputIds().Add(id);
            mode.SetParameter(id, RecordParams.OTVF_ValidLengths, Enumerable.Repeat(1.0, SteeredBeams).ToArray(), TimeStamp.FirstTime);
            mode.SetParameter(id, RecordParams.SpcTr_lineScanAngles, Enumerable.Range(0, 2 * SteeredBeams).Select(b => (double)(b % SteeredBeams)).ToArray(), TimeStamp.FirstTime);
        }
        mode.SetParameter(RecordParams.otvfTiltValues, OtvfTilts);
        mode.SetParameter(RecordParams.otvfPhaseOffSet, new[] { 0.5 });
        mode.SetParameter(RecordParams.adaptiveVFusionOccurRecordFrequency, OtvfTilts);
        mode.SetParameter(RecordParams.adaptiveVFusionOtvfRecordFrequency, new[] { 0.5, 0.0 });
        PackFrames(mode);
    }

    /// <summary>The host hands on each input image, the sub-frames one below the other, as one packed frame.</summary>
    private static void PackFrames(ModeRecord mode)
    {
        ((LiveModeRecord)mode).RealtimeProcessing += (sender, message) =>
        {
            var packed = new NotificationList<Frame>();
            foreach (var stacked in (IEnumerable<Frame>)message.Value)
            {
                var grid = new IVector3D(stacked.GridSize.X, stacked.GridSize.Y / Tilts.Length);
                var frame = stacked.FrameBuffer.AllocateFrame(stacked.FrameTime, grid, stacked.SampleSize, stacked.SampleType);
                // The stand-in allocates a frame for its grid alone: give it the whole set's buffer.
                var data = typeof(Frame).GetField("_data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                ((IDisposable)data.GetValue(frame)).Dispose();
                data.SetValue(frame, new Alsaren.DataManager.Utilities.NativeArray(stacked.AllocatedSize()));
                frame.CopyFrom(stacked.ToArray());
                stacked.Dispose();
                packed.Add(frame);
            }
            message.Value = packed;
        };
    }
}
