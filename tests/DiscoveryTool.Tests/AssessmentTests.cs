using System.IO;
using DiscoveryTool.DataAccess;
using Xunit;

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// BizLogic and VproData keep static state, so every test sets up the device itself before
    /// assessing.
    /// </summary>
    public class AssessmentTests
    {
        /// <summary>
        /// The first two rows pin the boundary on platform "1": 11.8.50.3424 is vulnerable, and one
        /// build later, 3425, is not.
        /// </summary>
        [Theory]
        [InlineData("1", "11.8.50.3424", (int) BizLogic.risks.Vulnerable)]
        [InlineData("1", "11.8.50.3425", (int) BizLogic.risks.NotVulnerable)]
        [InlineData("3", "4.0.4.287", (int) BizLogic.risks.Vulnerable)]
        public void RiskFollowsTheAffectedLines(string platform, string version, int expected)
        {
            StandIn.Device(platform, version);

            BizLogic.AssessRisk();

            Assert.Equal(0, VproData.MeDriver.errorCode);
            Assert.Equal(version, VproData.MeDriver.FwVersions.OperationalFwVersion.ToString());
            Assert.Equal((BizLogic.risks) expected, BizLogic.currentRisk);
        }

        [Fact]
        public void NoDeviceLeavesRiskUndetermined()
        {
            // A null version means the device gives no answer: a nonzero error code, an
            // Indeterminate platform and an Undetermined risk.
            StandIn.Device("1", null);

            BizLogic.AssessRisk();

            Assert.NotEqual(0, VproData.MeDriver.errorCode);
            Assert.Equal(MeDriverData.PlatformType.Indeterminate, VproData.MeDriver.FwPlatformType);
            Assert.Equal(BizLogic.risks.Undetermined, BizLogic.currentRisk);
        }

        [Fact]
        public void MissingWrapperIsReportedAndNotCalled()
        {
            StandIn.Device("1", "11.8.50.3424");
            string wrapper = Path.Combine(StandIn.ExeFolder, "HeciWrapper64.dll");
            // The rename makes the wrapper missing; finally restores it even if AssessRisk throws,
            // so later tests still find it.
            File.Move(wrapper, wrapper + ".away");
            try
            {
                BizLogic.AssessRisk();
            }
            finally
            {
                File.Move(wrapper + ".away", wrapper);
            }

            Assert.False(VproData.MeDriver.DllFilePresent);
            Assert.NotEqual(0, VproData.MeDriver.errorCode);
            Assert.Equal(BizLogic.risks.Undetermined, BizLogic.currentRisk);
        }

        /// <summary>
        /// Platform "3" gives NotSupported whatever the device says; a null status gives
        /// Undetermined; a nonzero status such as 5 passes through as its number.
        /// </summary>
        [Theory]
        [InlineData("3", "0", (uint) BizLogic.ReKeyStatus.NotSupported, "Re-Key not supported.")]
        [InlineData("1", null, (uint) BizLogic.ReKeyStatus.Undetermined, "Re-Key status could not be determined.")]
        [InlineData("1", "5", 5u, "Re-Key needed, status 5.")]
        [InlineData("1", "0", (uint) BizLogic.ReKeyStatus.NotNeeded, "Re-Key not needed.")]
        public void ReKeyStatusFollowsPlatformAndDevice(string platform, string deviceStatus, uint expected, string text)
        {
            // AssessRisk runs before SetReKeyStatus, in the same order as in ReportTests.
            StandIn.Device(platform, "11.8.50.3425", reKeyStatus: deviceStatus);
            BizLogic.AssessRisk();

            BizLogic.SetReKeyStatus();

            Assert.Equal((BizLogic.ReKeyStatus) expected, BizLogic.reKeyStatus);
            Assert.Equal(text, BizLogic.ReKeyStatusToString(BizLogic.reKeyStatus));
            // Error text is expected only for Undetermined and is empty otherwise.
            Assert.Equal(BizLogic.ReKeyStatus.Undetermined == BizLogic.reKeyStatus ? "driver error code 1" : "", BizLogic.reKeyStatusError);
        }

        [Fact]
        public void UnsignedWrapperFailsSignatureCheck()
        {
            // The exception message carries the name of the file that failed the check.
            var e = Assert.Throws<FileExtractor.CertSignException>(() => FileExtractor.Authenticate());

            Assert.Equal("HeciWrapper64.dll", e.Message);
        }
    }
}
