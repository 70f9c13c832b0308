/*
 * Base proxy whose virtual members do nothing and report false until a subclass overrides them;
 * FilterInfo calls Execute and Dispose through it.
 */
using System;

namespace Alsaren.ProcessUnits.DisplayLib.Common
{
    public class FilterProxy : IDisposable
    {
        public virtual bool Execute(IntPtr pOut, IntPtr pIn, int outputSize, int w, int h)
        {
            return false;
        }

        public virtual void Dispose()
        {

        }
        public virtual bool SetProcessExcuteNum(int num)
        {
            return false;
        }

        public virtual bool RequestCancel()
        {
            return false;
        }
    }
}
