using System;
using System.IO;
using DiscoveryTool.DataAccess;

namespace DiscoveryTool
{
    /// <summary>
    /// Appends a scan's lines to the log file &lt;folder&gt;/&lt;ComputerName&gt;.log, between start and stop.
    /// </summary>
    internal class logWriter
    {
        private readonly string _filePath;
        private readonly DateTime _startTime;
        private StreamWriter _writer;

        public logWriter(string folder, DateTime startTime)
        {
            // The file is named after the computer, so repeated scans on one machine append to the
            // same log.
            _filePath = Path.Combine(folder, OsData.ComputerName + ".log");
            _startTime = startTime;
        }

        public void start()
        {
            // Append mode creates the file if absent. Call start before any log call, because log
            // writes through this writer.
            _writer = new StreamWriter(_filePath, true);
            // The start time is the one passed in; the end time is read at stop.
            log($"Scan started: {_startTime}");
        }

        public void log_system_info(string name, string manufacturer, string model, string processor, string os)
        {
            log($"Computer Name: {name}");
            log($"Manufacturer: {manufacturer}");
            log($"Model: {model}");
            log($"Processor Name: {processor}");
            log($"OS Version: {os}");
        }

        /// <summary>
        /// Called only when the driver answered, so the versions are set.
        /// </summary>
        public void log_me_info(MeDriverData.PlatformType platformType, MeDriverData.FirmwareVersions fwVersions, string svn)
        {
            log($"Engine: {MeDriverData.getFamilyName(platformType)}");
            // Peg engines report operational and recovery versions; all others get a single
            // "Version" line.
            if (MeDriverData.PlatformType.Peg == platformType)
            {
                log($"Operational Version: {fwVersions.OperationalFwVersion}");
                log($"Recovery Version: {fwVersions.RecoveryFwVersion}");
            }
            else
            {
                log($"Version: {fwVersions.OperationalFwVersion}");
            }
            log($"SVN: {svn}");
        }

        public void log(string text)
        {
            _writer.WriteLine(text);
        }

        public void stop()
        {
            log($"Scan ended: {DateTime.Now}");
            // Close flushes the buffer, so lines written without a later stop may never reach the
            // file.
            _writer.Close();
        }
    }
}
