using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DiscoveryTool.CLI;
using DiscoveryTool.DataAccess;
using Microsoft.Win32;
using Xunit;

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// The reports in Program's order, with the stand-in answering for a vulnerable ME.
    /// </summary>
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly DateTime _startTime = DateTime.Now;

        public ReportTests()
        {
            Directory.CreateDirectory(_folder);
            // The last two answers become SVN 3 and Re-Key status 5 in the reports checked below.
            StandIn.Device("1", "11.8.50.3424", "3", "5");
            BizLogic.AssessRisk();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void LogFileHoldsTheScan()
        {
            var lw = new logWriter(_folder, _startTime);
            lw.start();
            lw.log_system_info(OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel, OsData.CpuBrandstring, OsData.OsVersion);
            lw.log_me_info(VproData.MeDriver.FwPlatformType, VproData.MeDriver.FwVersions, VproData.MeDriver.SVN.ToString());
            lw.log("Status: " + BizLogic.riskFullNames(BizLogic.currentRisk));
            // This must run before the REKEY_ERROR line, which logs the status as its number, 5.
            BizLogic.SetReKeyStatus();
            lw.log($"REKEY_ERROR value: {(int) BizLogic.reKeyStatus}");
            lw.stop();

            string log = File.ReadAllText(Path.Combine(_folder, OsData.ComputerName + ".log"));
            Assert.Contains($"Computer Name: {OsData.ComputerName}", log);
            // Removing "\r" lets this match whether WriteLine ends lines with "\r\n" or "\n".
            // Platform "1" is not Peg, so a single Version line sits between Engine and SVN.
            Assert.Contains("Engine: Intel(R) ME\nVersion: 11.8.50.3424\nSVN: 3", log.Replace("\r", ""));
            Assert.Contains("Status: This system is vulnerable.", log);
            Assert.Contains("REKEY_ERROR value: 5", log);
        }

        [Fact]
        public void XmlFileAndRegistryHoldTheValues()
        {
            // The XML file and the registry both take their values from ReportValues, so one list
            // of expected pairs checks both.
            BizLogic.SetReKeyStatus();
            xmlDocWriter.writeDoc(_folder, _startTime);
            registryWriter.writeRegistry();

            var xml = XDocument.Load(Path.Combine(_folder, OsData.ComputerName + ".xml")).Root;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DiscoveryTool"))
                {
                    foreach (var (name, value) in new[]
                             {
                                 ("Engine", "Intel(R) ME"), ("Version", "11.8.50.3424"), ("SVN", "3"),
                                 ("Risk", "This system is vulnerable."), ("ReKeyStatus", "Re-Key needed, status 5."),
                                 ("ErrorCode", "0")
                             })
                    {
                        Assert.Equal(value, xml.Element(name).Value);
                        Assert.Equal(value, key.GetValue(name));
                    }
                }
            }
            finally
            {
                // The key is deleted even when an assertion fails, so no values are left behind
                // for a later run.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DiscoveryTool");
            }
            Assert.Equal(OsData.ComputerName, xml.Element("ComputerName").Value);
        }

        [Fact]
        public void ConsoleShowsTheVulnerableEngine()
        {
            BizLogic.SetReKeyStatus();
            var output = new StringWriter();
            // The real writer is kept so that finally can restore it and later tests print
            // normally.
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // WriteToConsole is private and reached by name, so renaming it or changing its
                // signature breaks this test only at run time.
                typeof(Program).GetMethod("WriteToConsole", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally
            {
                Console.SetOut(console);
            }

            string text = output.ToString();
            Assert.Contains("Engine: Intel(R) ME", text);
            Assert.Contains("Version: 11.8.50.3424", text);
            Assert.Contains("SVN: 3", text);
            Assert.Contains("Based on the analysis performed by this tool: This system is vulnerable.", text);
            Assert.Contains("Re-Key needed, status 5.", text);
            Assert.Contains("firmware is considered vulnerable for INTEL-SA-00086", text);
        }
    }
}
