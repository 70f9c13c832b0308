/*
 * Adds a circular write position over DataBuffer slots, storing beside each value an address and
 * the average computed after it was written. SearchAndMoveHead moves the head back to the newest
 * slot with a given address. CheckOverwrapAndGetAvg can then return the stored averages slot by
 * slot while the addresses match.
 */
using System;

namespace Alsaren.ProcessUnits.DisplayLib.DopTraceDisp.DataBuffers
{
    internal class RingBuffer2WithAddress : DataBuffer
    {
        private IntPtr[] _address;
        private double[] _average;
        private bool _full;
        private int _head;

        public RingBuffer2WithAddress()
        {
            _full = false;
            _head = 0;
        }

        public void Add(double value, IntPtr address)
        {
            if (Size == 0) return;

            _address[_head] = address;
            base.Add(value, _head);
            _head++;
            if (_head >= Size) _head = 0;
            if (_head == 0) _full = true;
        }

        public bool CheckOverwrapAndGetAvg(IntPtr address, out double avg)
        {
            if (Size == 0)
            {
                avg = 0;
                return false;
            }

            // Only the slot at the head is compared. On a match its stored average is returned and
            // the head advances, wrapping at Size.
            if (_address[_head] == address)
            {
                avg = _average[_head];
                if (++_head >= Size) _head = 0;
                return true;
            }

            avg = 0;
            return false;
        }

        public override void Clear()
        {
            base.Clear();
            _head = 0;
            _full = false;
            for (var i = 0; i < Size; i++)
            {
                _address[i] = IntPtr.Zero;
                _average[i] = 0;
            }
        }

        public override double GetAvg()
        {
            var avg = base.GetAvg();

            if (!_full && _head != 0)
            {
                // Before the first wrap only _head slots hold data, so the full-size average is
                // rescaled to them. Example: Size 4 with 2 and 4 written gives 1.5 * 4 / 2 = 3.
                avg = avg * Size / _head;
            }
            // The result is stored in the slot written last, the one before the head, wrapping to
            // Size - 1.
            var index = _head;
            if (index == 0) index = Size - 1;
            else index--;
            _average[index] = avg;
            return avg;
        }

        public override bool Init(int size)
        {
            base.Init(size);
            _head = 0;
            _full = false;
            _address = new IntPtr[size];
            _average = new double[size];

            for (var i = 0; i < size; i++)
            {
                _address[i] = IntPtr.Zero;
                _average[i] = 0;
            }

            return true;
        }

        public bool SearchAndMoveHead(IntPtr address)
        {
            // Searches backward from the slot before the head over every slot, so the newest match
            // wins; later Add calls overwrite from that slot on.
            if (Size == 0 || _head == 0 && !_full) return false;
            var index = _head;
            for (var i = 0; i < Size; i++)
            {
                if (index == 0)
                    index = Size - 1;
                else
                    index--;
                if (_address[index] != address) continue;
                _head = index;
                return true;
            }

            return false;
        }
    }
}
