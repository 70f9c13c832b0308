/*
 * Pairs a record parameter name with the value type expected for it.
 */
using System;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public class CommandEntry
    {
        public RecordParams Name { get; private set; }

        public Type Type { get; private set; }

        public CommandEntry(RecordParams name, Type valueType)
        {
            Name = name;
            Type = valueType;
        }
    }
}
