using System;
using Microsoft.Win32;

namespace DiscoveryTool.DataAccess
{
    /// <summary>
    /// Host facts for the reports, read from the environment and the registry; a registry value
    /// that is missing reads "Unknown".
    /// </summary>
    internal static class OsData
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
        private const string ProcessorKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0";

        public static string ComputerName => Environment.MachineName;

        public static string ComputerManufacturer => ReadRegistry(BiosKey, "SystemManufacturer");

        public static string ComputerModel => ReadRegistry(BiosKey, "SystemProductName");

        public static string CpuBrandstring => ReadRegistry(ProcessorKey, "ProcessorNameString");

        public static string OsVersion => Environment.OSVersion.ToString();

        private static string ReadRegistry(string keyName, string valueName)
        {
            return Registry.GetValue(keyName, valueName, null)?.ToString() ?? "Unknown";
        }
    }
}
