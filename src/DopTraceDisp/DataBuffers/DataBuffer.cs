/*
 * Holds a fixed number of value slots with a running sum, so the average is read without a loop.
 * Add has no effect until Init runs. Add replaces one slot and corrects the sum, and GetAvg
 * divides by the full size, counting unwritten slots as zero.
 */
namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.DataBuffers
{
    internal class DataBuffer
    {
        private double _sum;
        private double[] _value;

        public DataBuffer()
        {
            Size = 0;
            _sum = 0.0;
        }

        protected int Size { get; private set; }

        public virtual void Add(double value, int index)
        {
            // Before Init, or for an index outside 0..Size-1, the value is ignored.
            if (Size == 0 || index < 0 || Size <= index)  return;
            _sum -= _value[index];
            _value[index] = value;
            _sum += value;
        }

        public virtual void Clear()
        {
            for (var i = 0; i < Size; i++)
            {
                _value[i] = 0;
            }

            _sum = 0.0;
        }

        public virtual double GetAvg()
        {
            if (Size == 0) return 0;
            // Example: Size 4 holding 2 and 4 gives 6 / 4 = 1.5.
            return _sum / Size;
        }

        public virtual bool Init(int size)
        {
            Size = size;
            _value = new double[size];
            _sum = 0.0;
            for (var i = 0; i < size; i++) _value[i] = 0;
            return true;
        }
    }
}
