/*
 * Checks the licence helpers' result codes and the message keys they map to: a check against a
 * path where no licence is found, and the fixed keys for the OK, expired, professional-only and -1
 * codes.
 */
using Alsaren.ProcessUnits.DisplayLib;
using Xunit;

namespace DisplayLib.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void VFetusLicenceIsRefusedWithItsMessageKey()
        {
            int code = VFetusUtility.CheckVFetusLicense("/tmp/LICENSE_RayOBNav");

            Assert.Equal((int)MeasureErrorCode.NOTFOUND, code);
            Assert.Equal("VAimLicenseIsNotFound", VFetusUtility.ParseVFetusResultCode(code));
        }

        [Fact]
        public void VAimLicenceIsRefusedWithItsMessageKey()
        {
            int code = AutoMeasureUtility.IsVAimLicenseValid("/tmp/LICENSE_OB", "OB");

            // Only a nonzero code is required here, but it must still map to the same
            // VAimLicenseIsNotFound key as the VFetus not-found code.
            Assert.NotEqual(0, code);
            Assert.Equal("VAimLicenseIsNotFound", AutoMeasureUtility.ParseVAimResultCode(code));
        }

        [Fact]
        public void MessageKeysFollowTheResultCodes()
        {
            Assert.Equal(string.Empty, VFetusUtility.ParseVFetusResultCode((int)MeasureErrorCode.OK));
            Assert.Equal("LicenseExpired", VFetusUtility.ParseVFetusResultCode((int)MeasureErrorCode.EXPIRED));
            Assert.Equal("VMind_Need_Professional_License", VFetusUtility.ParseVFetusResultCode((int)MeasureErrorCode.NeedProfessional));
            // A code of -1 maps to different keys in the two utilities.
            Assert.Equal("MatchLicenseFail", VFetusUtility.ParseVFetusResultCode(-1));
            Assert.Equal("NotApplicableToAIMeasureTip", AutoMeasureUtility.ParseVAimResultCode(-1));
        }
    }
}
