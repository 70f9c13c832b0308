/*
 * Checks how Made.Unit builds process units from their names. Unknown names throw, and so do
 * display names whose channel suffix is not a digit. The depth version picks between two VFusion
 * filter types. Units come back with their hidden flag cleared.
 */
using System;
using System.Reflection;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ProcessUnits.DisplayLib.SmoothFilter;
using Alsaren.ProcessUnits.DisplayLib.VFusionFilter;
using Xunit;

namespace DisplayLib.Tests
{
    public class FactoryTests : NativeCallbackScope
    {
        [Fact]
        public void UnknownNamesAndChannelsThatAreNotDigitsAreRefused()
        {
            Assert.Throws<NotSupportedException>(() => Made.Unit<IProcessUnit>("NoSuchUnit"));
            // These display names take a channel suffix; "x" is not a digit, so this gives
            // InvalidOperationException rather than NotSupportedException.
            Assert.Throws<InvalidOperationException>(() => Made.Unit<IProcessUnit>(ProcessUnitNames.MAMModeDisp.Name + "x"));
            Assert.Throws<InvalidOperationException>(() => Made.Unit<IProcessUnit>(ProcessUnitNames.DopDisp.Name + "x"));
            Assert.Throws<InvalidOperationException>(() => Made.Unit<IProcessUnit>(ProcessUnitNames.DopTraceDisp.Name + "x"));
        }

        [Fact]
        public void VFusionFilterIsTheOldOneBelowDepthVersion20020()
        {
            var name = ProcessUnitNames.VFusionFilter.Name;

            // 20019 still gives the old implementation; 20020 and no version both give the current
            // one.
            Assert.IsType<VFusionFilterImplOld>(Made.Unit<IProcessUnit>(name, null, Made.OfDepthVersion(20019)));
            Assert.IsType<VFusionFilterImpl>(Made.Unit<IProcessUnit>(name, null, Made.OfDepthVersion(20020)));
            Assert.IsType<VFusionFilterImpl>(Made.Unit<IProcessUnit>(name));
        }

        [Fact]
        public void UnitsAreHandedOutCleared()
        {
            // A filter is made hidden; clearing it leaves it visible for its next start.
            var visible = typeof(Filter).GetField("_visible", BindingFlags.NonPublic | BindingFlags.Instance);

            // Reflection reads Filter's private _visible field: false when newly constructed, true
            // when handed out by the factory.
            Assert.False((bool)visible.GetValue(new SmoothFilterImpl(new ImagePP())));
            Assert.True((bool)visible.GetValue(Made.Unit<SmoothFilterImpl>(ProcessUnitNames.SmoothFilter.Name)));
        }
    }
}
