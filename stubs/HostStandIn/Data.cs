// Stand-in for the host's data types (time stamps, vectors, messages, parameter store).
using System;
using System.Collections.Generic;
using System.Globalization;
using Alsaren.DataManager.Base;

namespace Alsaren.DataManager.Data
{
    /// <summary>A data-manager time in milliseconds.</summary>
    public partial struct TimeStamp : IEquatable<TimeStamp>, IComparable<TimeStamp>
    {
        private readonly double _value;

        public static readonly TimeStamp ErrorTime = new TimeStamp(-1e22);
        public const double FirstTime = -1e21;
        public const double LastTime = 1e21;
        public static readonly TimeStamp Zero = new TimeStamp(0);

        public TimeStamp(double value) { _value = value; }

        public double Value => _value;

        public static implicit operator double(TimeStamp t) { return t._value; }

        public static implicit operator TimeStamp(double value) { return new TimeStamp(value); }

        public static double operator -(TimeStamp a, TimeStamp b) { return a._value - b._value; }

        public static TimeStamp operator +(TimeStamp a, TimeStamp b) { return new TimeStamp(a._value + b._value); }

        public static bool operator ==(TimeStamp a, TimeStamp b) { return a._value == b._value; }

        public static bool operator !=(TimeStamp a, TimeStamp b) { return a._value != b._value; }

        public static bool operator <(TimeStamp a, TimeStamp b) { return a._value < b._value; }

        public static bool operator >(TimeStamp a, TimeStamp b) { return a._value > b._value; }

        public static bool operator <=(TimeStamp a, TimeStamp b) { return a._value <= b._value; }

        public static bool operator >=(TimeStamp a, TimeStamp b) { return a._value >= b._value; }

        public bool Equals(TimeStamp other) { return _value == other._value; }

        public int CompareTo(TimeStamp other) { return _value.CompareTo(other._value); }

        public override bool Equals(object obj) { return obj is TimeStamp t && Equals(t); }

        public override int GetHashCode() { return _value.GetHashCode(); }

        public override string ToString() { return _value.ToString(CultureInfo.InvariantCulture); }
    }

    public partial struct TimeInterval
    {
        public static readonly TimeInterval EmptyTimeInterval = new TimeInterval(TimeStamp.ErrorTime, TimeStamp.ErrorTime);

        public TimeInterval(TimeStamp start, TimeStamp end) { Start = start; End = end; }

        public TimeStamp Start { get; set; }

        public TimeStamp End { get; set; }
    }

    /// <summary>An integer grid size or position with up to three dimensions.</summary>
    public partial struct IVector3D : IEquatable<IVector3D>
    {
        public IVector3D(int x, int y, int z) { X = x; Y = y; Z = z; }

        public IVector3D(int x, int y) : this(x, y, 1) { }

        public int X { get; set; }

        public int Y { get; set; }

        public int Z { get; set; }

        /// <summary>Vectors (beams) of a frame.</summary>
        public int Beams { get => Y; set => Y = value; }

        /// <summary>Samples on each vector.</summary>
        public int Samples { get => X; set => X = value; }

        public void Set(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>Number of dimensions with more than one element.</summary>
        public int Dim => Z > 1 ? 3 : Y > 1 ? 2 : X > 0 ? 1 : 0;

        public bool Equals(IVector3D other) { return X == other.X && Y == other.Y && Z == other.Z; }

        public override bool Equals(object obj) { return obj is IVector3D v && Equals(v); }

        public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }

        public static bool operator ==(IVector3D a, IVector3D b) { return a.Equals(b); }

        public static bool operator !=(IVector3D a, IVector3D b) { return !a.Equals(b); }

        public override string ToString() { return $"({X},{Y},{Z})"; }
    }

    /// <summary>A notification from a data model: what changed, who sent it and a value.</summary>
    public partial class DataManageMessage
    {
        public DataManageMessage(UpdateIdEnum description, ObjectBase sourceObject, object value = null, TimeStamp time = default)
        {
            Description = description;
            SourceObject = sourceObject;
            Value = value;
            Time = time;
        }

        public UpdateIdEnum Description { get; }

        public ObjectBase SourceObject { get; }

        public object Value { get; set; }

        public TimeStamp Time { get; }
    }
}
