// Stands in for the host's services: the service registry, the host manager, file checks, the
// memory monitor and the licence library's result codes.
using System;
using System.Collections.Generic;
using System.IO;

namespace Alsaren.Infrastructure
{
    public static partial class ServiceManager
    {
        /// <summary>The folder the program runs from.</summary>
        public static string RootPath => AppContext.BaseDirectory;
    }

    public static partial class Logger
    {
        /// <summary>Where log files go: the temporary folder here.</summary>
        public static string Directory => Path.GetTempPath();
    }

    public static partial class AlsarenFile
    {
        public static bool Exists(string path) { return File.Exists(path); }
    }

    /// <summary>How much the process's memory grew since the monitor was made, in MB.</summary>
    public partial class MemoryMonitor
    {
        private readonly long _start = GC.GetTotalMemory(false);

        public double Delta => (GC.GetTotalMemory(false) - _start) / (1024.0 * 1024.0);
    }
}

namespace UtilityService
{
    /// <summary>What the host machine reports about itself.</summary>
    public interface IHostManager
    {
        /// <summary>Whether the machine runs the 3D engine's NewHQ render modes.</summary>
        bool MachineSupportNewHQ { get; }

        IList<string> DiskSerialNumbers { get; }
        bool IsWindows10 { get; }
    }
}

namespace Alsaren.UtilityService
{
    public interface IHostManager : global::UtilityService.IHostManager
    {
    }
}

namespace UniversalLicenseLib
{
    /// <summary>Results of the licence library's checks; the values are those native code returns.</summary>
    public enum MeasureACLLErrorCode
    {
        OK = 0,
        NOTFOUND = 1,
        CODECFAIL = 3,
        OUTOFDATE = 4,
        EXPIRED = 5,
        MATCHFAIL = 6,
        ILLCHAR = 11,
    }
}
