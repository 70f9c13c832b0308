/*
 * Temporarily releases a monitor the caller holds: construction exits it, disposal re-enters it;
 * exiting an unheld monitor throws.
 */
using System;
using System.Threading;

namespace Alsaren.ProcessUnits.DisplayLib
{
    internal class LockRelease : IDisposable
    {
        private readonly object _mutex;

        public LockRelease(object mutex, string description = null)
        {
            this._mutex = mutex;
            Monitor.Exit(mutex);
        }

        #region IDisposable

        public void Dispose()
        {
            Monitor.Enter(_mutex);
        }

        #endregion
    }
}
