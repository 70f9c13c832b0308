/*
 * Keeps colour tables per zero-based page number, filled in the constructor for pages 0 to
 * pageCount-1. ColorTablePageMap builds one ColorTable per page, while ColorTablePageFormatMap
 * builds an array of empty slots per page, one per format. Reading a page number that was never
 * added throws KeyNotFoundException from the dictionary.
 */
using Alsaren.DataManager.GraphTransform;
using System.Collections.Generic;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public class ColorTablePageMap
    {
        private readonly Dictionary<int, ColorTable> _dictionary = new Dictionary<int, ColorTable>();

        public ColorTablePageMap(int pageCount, int tableLength)
        {
            for(var page = 0; page < pageCount; page++)
            {
                // Each page gets its own ColorTable instance, so changing one page's table leaves
                // the others untouched.
                _dictionary.Add(page, new ColorTable(tableLength));
            }
        }

        public ColorTable this[int page]
        {
            get
            {
                return _dictionary[page];
            }
            set
            {
                // Unlike the getter, assigning to a page number outside the built range adds a new
                // entry instead of throwing.
                _dictionary[page] = value;
            }
        }
    }

    public class ColorTablePageFormatMap
    {
        private readonly Dictionary<int, ColorTable[]> _dictionary = new Dictionary<int, ColorTable[]>();

        public ColorTablePageFormatMap(int pageCount, int numOfFormat)
        {
            for (var page = 0; page < pageCount; page++)
            {
                // Slots start as null. There is no setter, so callers fill them by writing into
                // the returned array, which is the stored one.
                _dictionary.Add(page, new ColorTable[numOfFormat]);
            }
        }

        public ColorTable[] this[int page]
        {
            get
            {
                return _dictionary[page];
            }
        }
    }
}
