/*
 * Keeps a polyline of integer points. InitPolyLine seeds each slot once with consecutive x values
 * from a start point, and UpdateLine overwrites a slice of y values while x stays equal to the
 * slot index.
 */
using Alsaren.DataManager.Data;

namespace Alsaren.ProcessUnits.DisplayLib.TimeMotionDisp
{
    class AutoIvcTrace
    {
        internal bool Inited
        {
            get;
            set;
        }
        public IVector3D[] PolyLine = new IVector3D[0];

        public void InitPolyLine(int x, int y)
        {
            // Inited becomes true even when PolyLine is still the empty default, so any later
            // seeding call is skipped.
            if (Inited) return;

            for (int id = 0; id < PolyLine.Length; id++)
            {
                PolyLine[id] = new IVector3D(x + id, y);
            }
            Inited = true;
        }
        public void UpdateLine(int start, int end, int[] array)
        {
            if (start > PolyLine.Length || end > PolyLine.Length || start > end)
            {
                return;
            }

            for (int id = start; id < end; id++)
            {
                // For start 2 and end 5, slots 2 to 4 take y from array[0] to array[2], so array
                // needs at least end - start items.
                PolyLine[id] = new IVector3D(id, array[id - start]);
            }
        }

        public IVector3D[] GetPolyLine()
        {
            return PolyLine;
        }
    }
}
