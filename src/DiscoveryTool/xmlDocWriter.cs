using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DiscoveryTool.DataAccess;

namespace DiscoveryTool
{
    /// <summary>
    /// Writes the scan's result to &lt;folder&gt;/&lt;ComputerName&gt;.xml, overwriting it.
    /// </summary>
    internal static class xmlDocWriter
    {
        public static void writeDoc(string folder, DateTime startTime)
        {
            // Element names come from ReportValues, so each name there must be a valid XML name.
            var root = new XElement("DiscoveryTool", new XElement("ScanDate", startTime),
                ReportValues().Select(value => new XElement(value.Name, value.Value)));
            // Save overwrites an existing file of the same name.
            new XDocument(root).Save(Path.Combine(folder, OsData.ComputerName + ".xml"));
        }

        /// <summary>
        /// The result's names and values, shared by the XML file and the registry.
        /// </summary>
        internal static (string Name, string Value)[] ReportValues()
        {
            // Null versions, when the driver did not answer, read "Unknown"; the XML file and the
            // registry both take these pairs, so a change here shows in both.
            var driver = VproData.MeDriver;
            return new[]
            {
                ("ComputerName", OsData.ComputerName),
                ("Manufacturer", OsData.ComputerManufacturer),
                ("Model", OsData.ComputerModel),
                ("Processor", OsData.CpuBrandstring),
                ("OSVersion", OsData.OsVersion),
                ("Engine", MeDriverData.getFamilyName(driver.FwPlatformType)),
                ("Version", driver.FwVersions?.OperationalFwVersion?.ToString() ?? "Unknown"),
                ("RecoveryVersion", driver.FwVersions?.RecoveryFwVersion?.ToString() ?? "Unknown"),
                ("SVN", driver.SVN.ToString()),
                ("Risk", BizLogic.riskFullNames(BizLogic.currentRisk)),
                ("ReKeyStatus", BizLogic.ReKeyStatusToString(BizLogic.reKeyStatus)),
                ("ErrorCode", driver.errorCode.ToString())
            };
        }
    }
}
