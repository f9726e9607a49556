using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DiscoveryTool.DataAccess
{
    /// <summary>
    /// The engine firmware data, read through the HECI wrapper in the executable's folder when
    /// the object is made.
    /// </summary>
    internal class MeDriverData
    {
        /// <summary>
        /// Numbered as the wrapper reports them; Peg is the Server Platform Services family.
        /// </summary>
        public enum PlatformType
        {
            Indeterminate,
            Me,
            Txe,
            Peg
        }

        public class FirmwareVersions
        {
            public Version OperationalFwVersion;
            public Version RecoveryFwVersion;
        }

        /// <summary>
        /// Set when the wrapper file is missing, so nothing could be asked of the driver.
        /// </summary>
        private const int DllMissingErrorCode = -1;

        /// <summary>
        /// 0 when the driver answered, else its error code.
        /// </summary>
        public int errorCode;
        public PlatformType FwPlatformType;
        public FirmwareVersions FwVersions;
        public uint SVN;
        public bool DllFilePresent;

        public MeDriverData()
        {
            string wrapperPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                FileExtractor.Is64Bit() ? "HeciWrapper64.dll" : "HeciWrapper32.dll");
            DllFilePresent = File.Exists(wrapperPath);
            if (!DllFilePresent)
            {
                errorCode = DllMissingErrorCode;
                return;
            }

            var operational = new ushort[4];
            var recovery = new ushort[4];
            int platformType;
            errorCode = FileExtractor.Is64Bit()
                ? NativeMethods64.GetFwInfo(out platformType, operational, recovery, out SVN)
                : NativeMethods32.GetFwInfo(out platformType, operational, recovery, out SVN);
            if (0 != errorCode)
            {
                return;
            }

            FwPlatformType = (PlatformType) platformType;
            FwVersions = new FirmwareVersions
            {
                OperationalFwVersion = ToVersion(operational),
                RecoveryFwVersion = ToVersion(recovery)
            };
        }

        /// <summary>
        /// Asks the wrapper for the re-key status; returns 0 or the driver error code.
        /// </summary>
        public static int GetReKeyStatus(out uint status)
        {
            return FileExtractor.Is64Bit() ? NativeMethods64.GetReKeyStatus(out status) : NativeMethods32.GetReKeyStatus(out status);
        }

        public static string getFamilyName(PlatformType platformType)
        {
            switch (platformType)
            {
                case PlatformType.Me:
                    return "Intel(R) ME";
                case PlatformType.Txe:
                    return "Intel(R) TXE";
                case PlatformType.Peg:
                    return "Intel(R) SPS";
                default:
                    return "Unknown";
            }
        }

        private static Version ToVersion(ushort[] parts)
        {
            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }

        private static class NativeMethods64
        {
            [DllImport("HeciWrapper64.dll")]
            internal static extern int GetFwInfo(out int platformType, [Out] ushort[] operational, [Out] ushort[] recovery, out uint svn);

            [DllImport("HeciWrapper64.dll")]
            internal static extern int GetReKeyStatus(out uint status);
        }

        private static class NativeMethods32
        {
            [DllImport("HeciWrapper32.dll")]
            internal static extern int GetFwInfo(out int platformType, [Out] ushort[] operational, [Out] ushort[] recovery, out uint svn);

            [DllImport("HeciWrapper32.dll")]
            internal static extern int GetReKeyStatus(out uint status);
        }
    }
}
