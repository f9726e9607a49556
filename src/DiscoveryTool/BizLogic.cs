using System;
using System.Linq;
using DiscoveryTool.DataAccess;

namespace DiscoveryTool
{
    /// <summary>
    /// Judges the firmware that the driver reports: the INTEL-SA-00086 risk and the re-key status.
    /// </summary>
    internal static class BizLogic
    {
        public enum risks
        {
            NotVulnerable,
            Vulnerable,
            Undetermined
        }

        /// <summary>
        /// NotNeeded, NotSupported and Undetermined are the tool's own; any other value is the
        /// nonzero status the device reports, meaning a re-key is needed.
        /// </summary>
        public enum ReKeyStatus : uint
        {
            NotNeeded = 0,
            NotSupported,
            Undetermined
        }

        /// <summary>
        /// The affected firmware lines: a version of the platform with this major number and a
        /// minor number in the range is vulnerable below the fixed release.
        /// </summary>
        private static readonly (MeDriverData.PlatformType Platform, int Major, int FirstMinor, int LastMinor, Version Fixed)[] AffectedLines =
        {
            (MeDriverData.PlatformType.Me, 11, 0, 8, new Version(11, 8, 50, 3425)),
            (MeDriverData.PlatformType.Me, 11, 10, 11, new Version(11, 11, 50, 1402)),
            (MeDriverData.PlatformType.Me, 11, 20, 21, new Version(11, 21, 50, 1424)),
            (MeDriverData.PlatformType.Txe, 3, 0, int.MaxValue, new Version(3, 1, 50, 2222)),
            (MeDriverData.PlatformType.Peg, 4, 0, 0, new Version(4, 0, 4, 288))
        };

        public static risks currentRisk;
        public static ReKeyStatus reKeyStatus;
        /// <summary>
        /// Empty unless the driver failed to report the re-key status.
        /// </summary>
        public static string reKeyStatusError = "";

        public static string riskFullNames(risks risk)
        {
            switch (risk)
            {
                case risks.NotVulnerable:
                    return "This system is not vulnerable.";
                case risks.Vulnerable:
                    return "This system is vulnerable.";
                default:
                    return "The risk of this system could not be determined.";
            }
        }

        /// <summary>
        /// Reads the driver into VproData.MeDriver and sets currentRisk from it.
        /// </summary>
        public static void AssessRisk()
        {
            var driver = VproData.MeDriver = new MeDriverData();
            if (0 != driver.errorCode || MeDriverData.PlatformType.Indeterminate == driver.FwPlatformType)
            {
                currentRisk = risks.Undetermined;
                return;
            }

            var version = driver.FwVersions.OperationalFwVersion;
            currentRisk = AffectedLines.Any(line => line.Platform == driver.FwPlatformType &&
                                                    line.Major == version.Major &&
                                                    line.FirstMinor <= version.Minor &&
                                                    version.Minor <= line.LastMinor &&
                                                    version < line.Fixed)
                ? risks.Vulnerable
                : risks.NotVulnerable;
        }

        /// <summary>
        /// Needs AssessRisk first. SPS and an undetermined platform do not support re-keying.
        /// </summary>
        public static void SetReKeyStatus()
        {
            reKeyStatusError = "";
            var platformType = VproData.MeDriver.FwPlatformType;
            if (MeDriverData.PlatformType.Peg == platformType || MeDriverData.PlatformType.Indeterminate == platformType)
            {
                reKeyStatus = ReKeyStatus.NotSupported;
                return;
            }

            int error = MeDriverData.GetReKeyStatus(out uint status);
            if (0 != error)
            {
                reKeyStatus = ReKeyStatus.Undetermined;
                reKeyStatusError = $"driver error code {error}";
                return;
            }

            reKeyStatus = (ReKeyStatus) status;
        }

        public static string ReKeyStatusToString(ReKeyStatus status)
        {
            switch (status)
            {
                case ReKeyStatus.NotNeeded:
                    return "Re-Key not needed.";
                case ReKeyStatus.NotSupported:
                    return "Re-Key not supported.";
                case ReKeyStatus.Undetermined:
                    return "Re-Key status could not be determined.";
                default:
                    return $"Re-Key needed, status {(uint) status}.";
            }
        }
    }
}
