/*
 * Provides lookups and checks for the AI measurement licenses. VAimLicenseDirectory builds the
 * license folder from configuration and, when available, the first disk serial number.
 * GetAILicenseFileNames uses that folder to report which AI measure packages have a license file
 * present. GetVAimLicenseFileName maps a package type to its file name. IsVAimLicenseValid asks
 * the native proxy to validate the file, and ParseVAimResultCode turns the resulting code into a
 * message string.
 */
using Alsaren.Core.Configuration;
using Alsaren.Infrastructure;
using UtilityService;
using UniversalLicenseLib;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public static class AutoMeasureUtility
    {
        /// <summary>
        /// Passed to TrimEnd so that trailing dots are removed from the license directory path
        /// before it is probed.
        /// </summary>
        private static readonly char[] _PathTrimEndChars = new char[] { '.' };
        /// <summary>
        /// Maps a package type to its license file name; the keys must match exactly, because
        /// GetVAimLicenseFileName compares them case-sensitively.
        /// </summary>
        public static readonly Dictionary<string, string> LicenseTypeAndFiles = new Dictionary<string, string>
        {
            { "DDH", "LICENSE_DDH" },
            { "FOLLICLE", "LICENSE_Follicle" },
            { "LEVA", "LICENSE_LEVA" },
            { "OB", "LICENSE_OB" },
            { "VAS", "LICENSE_VAS" },
        };

        public static string VAimLicenseDirectory
        {
            get
            {
                // The configured base folder, which falls back to the given default when the
                // PathManager entry is absent.
                var licenseDirectory = ResourceManager.GetValue<string>("PathManager", "VAimLicenseFolder", "d:\\VAimLicense");

                try
                {
                    var hostManager = ServiceManager.Instance.GetService<IHostManager>();

                    // Both null-conditional steps are needed: a missing host manager or serial
                    // list makes the comparison false, so the base folder is returned.
                    if (hostManager?.DiskSerialNumbers?.Count > 0 && !string.IsNullOrEmpty(hostManager.DiskSerialNumbers[0]))
                    {
                        // Each disk gets its own subfolder, for example base\SERIAL0 when the
                        // first serial is "SERIAL0".
                        return Path.Combine(licenseDirectory, hostManager.DiskSerialNumbers[0]);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while resolving the host service is only logged, so callers
                    // still receive the base folder.
                    Logger.ForceWriteLine("VAimLicenseDirectory: ex = {0}", ex);
                }

                return licenseDirectory;
            }
        }

        public static List<string> GetAILicenseFileNames()
        {
            // Maps each license file name to the display name reported to callers when that file
            // exists.
            var licenseTypeAndSubTyeps = new Dictionary<string, string>
            {
                { "LICENSE_DDH", "DDH AIMeasure" },
                { "LICENSE_Follicle", "Follicle AIMeasure" },
                { "LICENSE_LEVA", "LEVA AIMeasure" },
                { "LICENSE_OB", "OB AIMeasure" },
                { "LICENSE_VAS", "VAS AIMeasure" },
            };

            var licenseSubTypes = new List<string>();

            // For example, a configured "d:\VAimLicense." becomes "d:\VAimLicense" before
            // Directory.Exists is checked.
            var directory = VAimLicenseDirectory.TrimEnd(_PathTrimEndChars);

            if (Directory.Exists(directory))
            {
                var keys = licenseTypeAndSubTyeps.Keys.ToList();

                foreach (var key in keys)
                {
                    var filePath = Path.Combine(directory, key);

                    if (AlsarenFile.Exists(filePath))
                    {
                        licenseSubTypes.Add(licenseTypeAndSubTyeps[key]);
                    }
                }
            }

            // Empty when the folder is missing or holds none of the five files; it is never null.
            return licenseSubTypes;
        }

        public static string GetVAimLicenseFileName(string type)
        {
            // Null or empty input returns an empty string, the same result as an unknown type.
            if (string.IsNullOrEmpty(type))
                return string.Empty;

            foreach (var item in LicenseTypeAndFiles)
            {
                if (item.Key == type)
                {
                    return item.Value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns 0 when the proxy reports no error, the proxy's nonzero code otherwise, and -1
        /// when the call throws.
        /// </summary>
        public static int IsVAimLicenseValid(string file, string type)
        {
            try
            {
                var errorCode = AutoMeasureDLLProxy.PIA_checkLicenseValidity(file, type);
                if (errorCode != 0)
                {
                    return errorCode;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("IsVAimLicenseValid failed: e = {0}", ex);
                return -1;
            }
            return 0;
        }

        public static string ParseVAimResultCode(int errorCode)
        {
            switch (errorCode)
            {
                case (int)MeasureACLLErrorCode.OK:
                    return string.Empty;
                case (int)MeasureACLLErrorCode.NOTFOUND:
                    return "VAimLicenseIsNotFound";
                case (int)MeasureACLLErrorCode.OUTOFDATE:
                case (int)MeasureACLLErrorCode.EXPIRED:
                    return "LicenseExpired";
                case (int)MeasureACLLErrorCode.CODECFAIL:
                case (int)MeasureACLLErrorCode.MATCHFAIL:
                case (int)MeasureACLLErrorCode.ILLCHAR:
                    return "VAimLicenseIsInvalid";
            }
            // Any code with no case above, including codes the enum does not name, ends here.
            return "NotApplicableToAIMeasureTip";
        }
    }
}
