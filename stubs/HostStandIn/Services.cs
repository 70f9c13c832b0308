// Stands in for the host's services: the service registry, the host manager, file checks, the
// memory monitor and the licence library's result codes.
using System;
using System.Collections.Generic;
using System.IO;

namespace Alsaren.Infrastructure
{
    public partial class ServiceManager
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static ServiceManager Instance { get; } = new ServiceManager();

        /// <summary>The folder the program runs from.</summary>
        public static string RootPath => AppContext.BaseDirectory;

        /// <summary>The service registered for the type; none is registered here, so null.</summary>
        public T GetService<T>() where T : class
        {
            return _services.TryGetValue(typeof(T), out var service) ? (T)service : null;
        }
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
