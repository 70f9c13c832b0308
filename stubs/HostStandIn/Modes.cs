// Stand-in for the host's records: the record of an exam, its mode records (raw input,
// processing output, render record) and the render side.
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Records
{
    /// <summary>Checks the memory a frame uses; the stand-in only checks the range is allocated.</summary>
    public partial class Allocator
    {
        public bool VerifyHeap(IntPtr address, int size, string callerName)
        {
            return address != IntPtr.Zero && size > 0;
        }
    }

    /// <summary>One exam's record: its parameters and its mode records.</summary>
    public partial class Record : DataModelBase
    {
        public Allocator Allocator { get; } = new Allocator();

        public ModeRecordList ModeRecords { get; }

        public Record() { ModeRecords = new ModeRecordList(this); }
    }

    public partial class LiveRecord : Record
    {
    }
}

namespace Alsaren.DataManager.Modes
{
    /// <summary>
    /// The kind of a mode record, compared by value: a kind made from another (EI and SWEI from
    /// Flow2D) equals it and keeps a description of its own.
    /// </summary>
    public sealed partial class ModeType : ModeTypeBase
    {
        public static readonly ModeType BMode = new ModeType("BMode", false, true, 2);
        public static readonly ModeType Tissue2D = new ModeType("Tissue2D", false, true, 2);
        public static readonly ModeType Tissue3D = new ModeType("Tissue3D", false, true, 3);
        public static readonly ModeType Flow2D = new ModeType("Flow2D", true, false, 2);
        public static readonly ModeType Flow3D = new ModeType("Flow3D", true, false, 3);
        public static readonly ModeType FlowM = new ModeType("FlowM", true, false, 1);
        public static readonly ModeType FlowMAM = new ModeType("FlowMAM", true, false, 1);
        public static readonly ModeType Doppler = new ModeType("Doppler", false, false, 1);
        public static readonly ModeType DopplerAudio = new ModeType("DopplerAudio", false, false, 1);
        public static readonly ModeType Trace = new ModeType("Trace", false, false, 1);
        public static readonly ModeType EI = new ModeType(N.EI, Flow2D);
        public static readonly ModeType SWEI = new ModeType(N.SWEI, Flow2D);

        private readonly bool _isFlow;
        private readonly bool _isTissue;
        private readonly int _dimensions;
        private readonly ModeType _kind;

        private ModeType(string description, bool isFlow, bool isTissue, int dimensions) : base(description)
        {
            _isFlow = isFlow;
            _isTissue = isTissue;
            _dimensions = dimensions;
            _kind = this;
        }

        private ModeType(string description, ModeType kind) : this(description, kind._isFlow, kind._isTissue, kind._dimensions)
        {
            _kind = kind._kind;
        }

        public override bool Equals(object obj) { return obj is ModeType other && ReferenceEquals(_kind, other._kind); }

        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_kind); }

        public static bool operator ==(ModeType a, ModeType b) { return ReferenceEquals(a, b) || (a is not null && a.Equals(b)); }

        public static bool operator !=(ModeType a, ModeType b) { return !(a == b); }

        public bool IsFlow() { return _isFlow; }

        public bool IsTissue() { return _isTissue; }

        public int Dimensions() { return _dimensions; }

        public override string ToString() { return Description; }
    }

    /// <summary>One mode of a record: its raw input, its processing output and where it renders.</summary>
    public partial class ModeRecord : DataModelBase
    {
        private readonly List<int> _inputIds = new List<int>();

        public ModeRecord(ModeType kind)
        {
            _kind = kind;
            RenderRecord = new RenderRecord();
            RawInput.ModeRecord = this;
            ProcessingOutput.ModeRecord = this;
        }

        private readonly ModeType _kind;

        public ProcessingCache RawInput { get; } = new ProcessingCache();

        public ProcessingCache ProcessingOutput { get; } = new ProcessingCache();

        public RenderRecord RenderRecord { get; set; }

        public ModeType Kind() { return _kind; }

        public IList<int> GetTotalInputIds() { return _inputIds; }

        /// <summary>A frame made outside the caches becomes valid once it has a buffer.</summary>
        public bool ValidateFrame(Frame frame)
        {
            return frame != null && frame.FrameAddress() != IntPtr.Zero;
        }
    }

    /// <summary>A mode record of live scanning; it raises the realtime processing events.</summary>
    public partial class LiveModeRecord : ModeRecord
    {
        public LiveModeRecord(ModeType kind) : base(kind) { }

        public event DataManageCallback RealtimeProcessing;

        public void RaiseRealtimeProcessing(DataManageMessage message)
        {
            RealtimeProcessing?.Invoke(this, message);
        }
    }
}
