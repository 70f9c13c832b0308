/*
 * Checks that making the two-dimensional display unit through the factory logs no error line that
 * mentions PanoramicView, by collecting error lines from the static Logger event while the unit is
 * built.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp;
using Xunit;

namespace DisplayLib.Tests
{
    public class PanoramicManipulationTests
    {
        [Fact]
        public void TheFactoryClearsTheTwoDDisplayWithoutError()
        {
            var errors = new List<string>();
            System.Action<TraceLevel, string> listener = (level, text) =>
            {
                // The list is filled under a lock, so lines raised on other threads are added one
                // at a time.
                if (level == TraceLevel.Error && text.Contains("PanoramicView")) lock (errors) errors.Add(text);
            };
            Logger.LineWritten += listener;
            try
            {
                // Clearing disables the EFOV controller, which releases the panorama's screen buffers.
                Made.Unit<TFModeDispImpl>(ProcessUnitNames.TFModeDisp.Name, new ImagePP());
            }
            finally
            {
                Logger.LineWritten -= listener;
            }

            Assert.Empty(errors);
        }
    }
}
