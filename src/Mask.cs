/*
 * Holds lookup-table index constants, a bit mask over CDE_DataType flags, and a list of named
 * algorithm settings queried by name. Mask keeps its bits in a uint, so SetAll and negative ints
 * passed to the constructor keep all 32 bits. TfaAlgorithms finds the first entry whose name
 * matches and returns one of its fields. An unknown name gets a fallback instead: false, a frame
 * count of 2, a length of 0 or an empty string. FlowEncAlgorithms and FlowArbAlgorithms add only
 * separate types over the same lookup.
 */
using Alsaren.DataManager.GraphTransform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public sealed class LutIndex
    {
        public const int Tissue = 0;
        public const int MMode = 1;
        public const int Dop = 2;
        public const int LungAi = 1000;
    }

    public sealed class LutIndexFlow
    {
        public const int Flow = 0;
        public const int SWEI = 1;
    }

    public class Mask
    {
        private uint _mask = 0;
        public Mask(int mask = 0)
        {
            _mask = (uint)mask;
        }

        public bool IsSet(CDE_DataType type)
        {
            // A type covering several bits counts as set if any one of them is set. For example,
            // mask 0b0100 with type 0b0110 gives true.
            return ((_mask & (uint)type) != 0);
        }

        public bool IsClear(CDE_DataType type)
        {
            // True only when none of the type's bits are set, so this is always the opposite of
            // IsSet.
            return ((_mask & (uint)type) == 0);
        }

        public int GetMask()
        {
            // After SetAll, the cast back to int gives -1.
            return (int)_mask;
        }

        public void Set(CDE_DataType type)
        {
            _mask |= (uint)type;
        }

        public void SetAll()
        {
            _mask = (uint)0xFFFFFFFF;
        }

        public void Clear(CDE_DataType type)
        {
            // Clears every bit of the type and leaves all other bits as they were.
            _mask &= ~(uint)type;
        }

        public void ClearAll()
        {
            _mask = 0;
        }

        public void Init(int mask)
        {
            _mask = (uint)mask;
        }
    }

    public class AlgEntry
    {
        public AlgEntry(string algName, string dlutName, bool isFB, bool saveTable, int frameCount, int tableLength)
        {
            TableLength = tableLength;
            FrameCount = frameCount;
            SaveTable = saveTable;
            IsFB = isFB;
            DlutName = dlutName;
            AlgName = algName;
        }

        public string AlgName { get; private set; }
        public string DlutName { get; private set; }
        public bool IsFB { get; private set; }

        public bool SaveTable { get; private set; }

        public int FrameCount { get; private set; }
        public int TableLength { get; private set; }
    }

    public class TfaAlgorithms
    {
        private readonly List<AlgEntry> _entries = new List<AlgEntry>();

        public TfaAlgorithms(IEnumerable<AlgEntry> entries)
        {
            // The entries are read once into this class's own list, so later changes to the source
            // collection are not seen.
            _entries.AddRange(entries);
        }

        public int index(string algName)
        {
            // Names are matched case-sensitively, and if two entries share a name the first one
            // wins. AlgEntry does not override Equals, so IndexOf finds that same instance by
            // reference.
            var entry = _entries.FirstOrDefault(x => x.AlgName == algName);
            if (entry != null)
                return _entries.IndexOf(entry);
            else return -1;
        }
        public bool isValid(string algName)
        {
            return index(algName) >= 0;
        }

        public bool isFB(string algName)
        {
            var index = this.index(algName);
            return index < 0 ? false : _entries[index].IsFB;
        }

        public bool saveTable(string algName)
        {
            var index = this.index(algName);
            return index < 0 ? false : _entries[index].SaveTable;
        }

        public int frameCount(string algName)
        {
            var index = this.index(algName);
            // An unknown name gives a frame count of 2, not 0, unlike the other lookups, which
            // fall back to zero, false or empty.
            return index < 0 ? 2 : _entries[index].FrameCount;
        }

        public int tableLength(string algName)
        {
            var index = this.index(algName);
            return index < 0 ? 0 : _entries[index].TableLength;
        }

        public string dlutName(string algName)
        {
            var index = this.index(algName);
            return index < 0 ? string.Empty : _entries[index].DlutName;
        }
    }

    public class FlowEncAlgorithms : TfaAlgorithms
    {
        public FlowEncAlgorithms(IEnumerable<AlgEntry> entries) : base(entries) { }
    }

    public class FlowArbAlgorithms : TfaAlgorithms
    {
        public FlowArbAlgorithms(IEnumerable<AlgEntry> entries) : base(entries) { }
    }
}
