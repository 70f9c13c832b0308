/*
 * Stands in for the host around one process unit. The constructor builds a Record holding one
 * ModeRecord of the given kind and links both to the unit at process level 1. PutFrame then writes
 * raw frames into that mode record's input, ready for the unit's next Update.
 */
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;

namespace DisplayLib.Tests
{
    /// <summary>Does the host's part for a unit: records, links, frames in.</summary>
    internal sealed class HostDrive
    {
        public HostDrive(IProcessUnit unit, ModeType kind)
        {
            Unit = unit;
            Record = new Record();
            Mode = new ModeRecord(kind);
            Record.ModeRecords.Add(Mode);
            unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, Record);
            unit.SetLinkParam(ProcessorCmdEnum.InputItem, Mode);
            unit.SetLinkParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
        }

        public IProcessUnit Unit { get; }

        public Record Record { get; }

        public ModeRecord Mode { get; }

        /// <summary>A raw input frame at the time, filled with the bytes.</summary>
        public Frame PutFrame(double time, IVector3D grid, SampleTypeEnum sampleType, byte[] data)
        {
            // The bytes are copied to the frame's native address, so the data must be no longer
            // than the buffer that the grid and sample type give.
            var frame = Mode.RawInput.CreateFrame(new TimeStamp(time), grid, sampleType);
            Marshal.Copy(data, 0, frame.FrameAddress(), data.Length);
            return frame;
        }
    }
}
