/*
 * Checks the VFetus license through the native proxy and converts the result code into a message
 * string.
 */
using UniversalLicenseLib;
using System;

namespace Alsaren.ProcessUnits.DisplayLib
{
    public static class VFetusUtility
    {
        /// <summary>
        /// Returns 0 on success, the proxy's code on any other result, and -1 if the check throws.
        /// </summary>
        public static int CheckVFetusLicense(string licensePath)
        {
            try
            {
                int errorCode = VFetusProxy.CheckLicense(licensePath);

                if (errorCode != (int)MeasureErrorCode.OK)
                {
                    return errorCode;
                }
            }
            catch (Exception ex)
            {
                Alsaren.Infrastructure.Logger.WriteLineError("CheckVFetusLicense failed: e = {0}", ex);
                return -1;
            }
            return 0;
        }

        public static string ParseVFetusResultCode(int errorCode)
        {
            // The cast accepts any integer, so codes that do not match a case fall through to the
            // final return.
            MeasureErrorCode measureErrorCode = (MeasureErrorCode)errorCode;

            switch (measureErrorCode)
            {
                case MeasureErrorCode.OK:
                    return string.Empty;
                case MeasureErrorCode.NOTFOUND:
                    return "VAimLicenseIsNotFound";
                case MeasureErrorCode.OUTOFDATE:
                case MeasureErrorCode.EXPIRED:
                    return "LicenseExpired";
                case MeasureErrorCode.CODECFAIL:
                case MeasureErrorCode.MATCHFAIL:
                case MeasureErrorCode.ILLCHAR:
                    return "VAimLicenseIsInvalid";
                // This code is specific to VFetus; the AutoMeasure mapping has no equivalent case.
                case MeasureErrorCode.NeedProfessional:
                    return "VMind_Need_Professional_License";
            }
            return "MatchLicenseFail";
        }

    }
}
