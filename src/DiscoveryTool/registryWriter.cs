using Microsoft.Win32;

namespace DiscoveryTool
{
    /// <summary>
    /// Writes the scan's result as string values under HKEY_LOCAL_MACHINE\SOFTWARE\DiscoveryTool.
    /// </summary>
    internal static class registryWriter
    {
        public static void writeRegistry()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DiscoveryTool"))
            {
                foreach (var value in xmlDocWriter.ReportValues())
                {
                    key.SetValue(value.Name, value.Value);
                }
            }
        }
    }
}
