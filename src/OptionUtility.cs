/*
 * Tests whether a list of process-unit options holds a given option, using the list's own
 * Contains.
 */
using System.Collections.Generic;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public class OptionUtility
    {
        public static bool Has(IList<ProcessUnitOptions> options, ProcessUnitOptions currT)
        {
            return options.Contains(currT);
        }
    }
}
