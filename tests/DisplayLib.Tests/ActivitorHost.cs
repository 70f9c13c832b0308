using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.Infrastructure.Collections;

namespace DisplayLib.Tests
{
    /// <summary>The host's part for a unit that processes live frames as they come.</summary>
    internal sealed class ActivitorHost
    {
        public ActivitorHost(IProcessUnit unit, ModeType kind)
        {
            Unit = unit;
            Mode = new LiveModeRecord(kind);
            Record.ModeRecords.Add(Mode);
            Link();
        }

        /// <summary>Links the unit to the record and its live mode, as after creating or clearing it.</summary>
        public void Link()
        {
            Unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, Record);
            Unit.SetLinkParam(ProcessorCmdEnum.InputItem, Mode);
            Unit.SetLinkParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
            Unit.SetLinkParam(ProcessorCmdEnum.FrameProcessing, true);
        }

        public IProcessUnit Unit { get; }

        public Record Record { get; } = new LiveRecord();

        public LiveModeRecord Mode { get; }

        /// <summary>A live frame of the raw input's buffer, filled with the bytes.</summary>
        public Frame MakeFrame(double time, IVector3D grid, int sampleSize, byte[] data, int id = 0)
        {
            var frame = Mode.RawInput.GetFrameBuffer().AllocateFrame(new TimeStamp(time), grid, sampleSize, SampleTypeEnum.IQ);
            frame.DataId = id;
            Marshal.Copy(data, 0, frame.FrameAddress(), data.Length);
            return frame;
        }

        /// <summary>A raw input frame at the time, of the sample type, filled with the bytes.</summary>
        public Frame PutFrame(double time, IVector3D grid, SampleTypeEnum sampleType, byte[] data)
        {
            var frame = Mode.RawInput.CreateFrame(new TimeStamp(time), grid, sampleType);
            Marshal.Copy(data, 0, frame.FrameAddress(), data.Length);
            return frame;
        }

        /// <summary>Hands the frames to the realtime processing and gives what came back.</summary>
        public IList<Frame> Process(params Frame[] frames)
        {
            var list = new NotificationList<Frame>();
            list.AddRange(frames);
            var message = new DataManageMessage(UpdateIdEnum.CineFrameReady, Mode, list);
            Mode.RaiseRealtimeProcessing(message);
            return (IList<Frame>)message.Value;
        }
    }
}
