/*
 * Adapts a filter interface to the FilterProxy base so a pipeline can run it on raw image buffers.
 */
using System;
using Alsaren.ProcessUnits.DisplayLib.Common;

namespace Alsaren.ProcessUnits.DisplayLib.V2SFilter
{
    public class TomTeckFilter: FilterProxy
    {
        private ITomTekFilterInterface _pFilter;
        public TomTeckFilter(ITomTekFilterInterface pFilter)
        {
            _pFilter = pFilter;
        }

        public override bool Execute(IntPtr pOut, IntPtr pIn, int outputSize, int w, int h)
        {
            // A zero return code from the filter becomes true.
            return _pFilter.filter(pOut, pIn, w, h) == 0;
        }
    }
}
