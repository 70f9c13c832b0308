/*
 * Builds and links what a display process unit needs around it. A record holds the mode under test
 * plus any extra modes, and that mode's render record refers to all of them. A render cache serves
 * as its output. Record, mode, cache and a render manager are passed to the unit through link
 * parameters, and its viewport is set. Get reads a parameter back for that mode.
 */
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure.DataTypes;

namespace DisplayLib.Tests
{
    /// <summary>Does the host's part for a display unit: record, mode, render cache, render manager, viewport.</summary>
    internal sealed class DisplayDrive
    {
        /// <summary>The unit draws the mode of the kind, and the further modes shown beside it.</summary>
        public DisplayDrive(IProcessUnit unit, ModeType kind, int width, int height, params ModeRecord[] others)
        {
            Unit = unit;
            Record = new Record();
            Mode = new ModeRecord(kind);
            Record.ModeRecords.Add(Mode);
            // The mode lists itself first among its reference modes, ahead of any others.
            Mode.RenderRecord.ReferenceModes.Add(Mode);
            foreach (var other in others)
            {
                Record.ModeRecords.Add(other);
                Mode.RenderRecord.ReferenceModes.Add(other);
            }
            Mode.RenderRecord.Record = Record;
            Cache = new RenderCache();
            Mode.RenderRecord.RenderCaches.Add(Cache);
            unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, Record);
            unit.SetLinkParam(ProcessorCmdEnum.ConnInputItem, Mode);
            unit.SetLinkParam(ProcessorCmdEnum.ConnOutputItem, Cache);
            // Manager's initializer runs before this constructor body, so the unit receives an
            // existing render manager here.
            unit.SetLinkParam(ProcessorCmdEnum.RenderManager, Manager);
            unit.SetViewPort(new IntRect(0, 0, width, height));
        }

        public IProcessUnit Unit { get; }

        public Record Record { get; }

        public ModeRecord Mode { get; }

        public RenderCache Cache { get; }

        public RenderManager Manager { get; } = new RenderManager();

        public object Get(RecordParams name)
        {
            // The value the unit reports for this mode; the call's own result is discarded.
            Unit.GetParam(Mode, name, out var value);
            return value;
        }
    }
}
