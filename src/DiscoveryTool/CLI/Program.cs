/*
 * Runs the command-line detection flow. The static constructor registers the embedded-assembly
 * resolver before Main starts. Main parses and validates the options, then refuses to continue
 * unless the executable's folder is writable only by Administrators or SYSTEM and every helper
 * file passes its signature check. It then assesses risk and writes the results to a log, and
 * optionally to the console, an XML file and the registry, all read from the static BizLogic,
 * OsData and VproData state. The process exits with the driver error code, or with
 * DetectionErrorExitCode on any early failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using CommandLine;
using DiscoveryTool.DataAccess;

namespace DiscoveryTool.CLI
{
    internal class Program
    {
        /// <summary>
        /// This code is used for every early exit (bad arguments, delay or path, folder rights,
        /// signatures); a completed run exits with the driver's error code instead.
        /// </summary>
        private static readonly int DetectionErrorExitCode;

        /// <summary>
        /// A static constructor runs before Main, so the AssemblyResolve handler is already in
        /// place when Main first needs an assembly the runtime cannot find on disk.
        /// </summary>
        static Program()
        {
            DetectionErrorExitCode = 11;

            // Load relevant file
            FileExtractor.Init("DiscoveryTool.CLI", AppDomain.CurrentDomain);
        }

        private static void Main(string[] args)
        {
            var options = new Options();

            // The factory lambda returns the prepared instance, so the parsed values land in the
            // same object that later holds ParseResult.
            options.ParseResult = Parser.Default.ParseArguments(() => options, args);
            // Any result other than Parsed ends the run with the failure code.
            if (ParserResultType.Parsed != options.ParseResult.Tag)
            {
                // The parser has printed the help and the errors already.
                options.GetUsage();
                Environment.Exit(DetectionErrorExitCode);
            }

            // Example: -d 30 prints the notice and sleeps 30000 ms. A value of 0 matches neither
            // branch, so analysis starts at once.
            if (options.DelayInSecs > 0 && options.DelayInSecs <= 600)
            {
                Console.WriteLine(
                    $"INTEL-SA-00086 Detection Tool will start analysis in {options.DelayInSecs}sec.");
                Thread.Sleep(options.DelayInSecs * 1000);
                Messages.WriteDebugLine("Start processing");
            }
            else if (options.DelayInSecs < 0 || options.DelayInSecs > 600)
            {
                // Example: -d 601 or -d -1 lands here, prints the usage text and exits.
                Console.WriteLine($"Invalid delay value supplied: {options.DelayInSecs}secs.");
                Console.WriteLine(options.GetUsage());
                Environment.Exit(DetectionErrorExitCode);
            }

            // Check filepath value for validity/security as this comes from a commandline argument
            if (options.FilePath.Contains(".\\"))
            {
                // The match is a substring test, so the default ".\\" and a relative path such as
                // "..\\out" both resolve to the current directory.
                options.FilePath = Directory.GetCurrentDirectory();
            }
            else
            {
                try
                {
                    // GetFullPath makes the path absolute against the current directory. Any
                    // exception it throws, such as for illegal characters, is turned into the
                    // usage message and the failure exit.
                    options.FilePath = Path.GetFullPath(options.FilePath);
                }
                catch (Exception)
                {
                    Console.WriteLine("Error in filepath parameter.");
                    Console.WriteLine(options.GetUsage());
                    Environment.Exit(DetectionErrorExitCode);
                }
            }

            // Check for any shenegigan write tricks, we don't want to call an binary from an directory that 
            // is pointing to World Writable/ Users write access like Desktop, Temporary directory etc..
            if (
                !FileExtractor.FolderAdminsAccessOnly(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
                )
            {
                // Exits silently when the executable's folder lets anyone other than Administrators
                // or SYSTEM write, so helpers are not loaded from a folder other users can write.
                Environment.Exit(DetectionErrorExitCode);
            }

            //  Verify if Application is not tampered
            try
            {
                // Authenticate throws CertSignException with the failing file name as its message,
                // which the catch prints. It runs after the folder-rights check, so the files it
                // verifies sit in a folder only admins can change.
                FileExtractor.Authenticate();
            }
            catch (FileExtractor.CertSignException e)
            {
                Console.WriteLine(
                    $"The signature of the file {e.Message} cannot be validated.\nPlease refer to the INTEL-SA-00086 Detection Tool user guide for more information.");
                Environment.Exit(DetectionErrorExitCode);
            }

            // One timestamp is shared by the log writer and the XML writer so both outputs report
            // the same start time.
            DateTime startTime = DateTime.Now;
            // This must run before the logging below, which reads BizLogic.currentRisk.
            BizLogic.AssessRisk();
            var lw = new logWriter(options.FilePath, startTime);
            lw.start();
            lw.log_system_info(OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel, OsData.CpuBrandstring, OsData.OsVersion);
            // Firmware details are logged only when the driver reported error code 0.
            if (0 == VproData.MeDriver.errorCode)
            {
                lw.log_me_info(VproData.MeDriver.FwPlatformType, VproData.MeDriver.FwVersions, VproData.MeDriver.SVN.ToString());
            }
            lw.log("Status: " + BizLogic.riskFullNames(BizLogic.currentRisk));

            BizLogic.SetReKeyStatus(); // Compute Re-Key Status properties
            // A re-key error is logged, but processing still continues.
            if (BizLogic.reKeyStatusError.Length > 0)
            {
                lw.log($"Re-Key test failed: {BizLogic.reKeyStatusError}");
            }
            // Re-key lines are logged only for a determined, supported status. REKEY_ERROR is the
            // numeric value of the enum and is written only when a re-key is needed.
            if (BizLogic.ReKeyStatus.NotSupported != BizLogic.reKeyStatus &&
                BizLogic.ReKeyStatus.Undetermined != BizLogic.reKeyStatus)
            {
                bool bNeedReKey = BizLogic.reKeyStatus != BizLogic.ReKeyStatus.NotNeeded;
                lw.log($"Re-Key needed: {(bNeedReKey ? "True" : "False")}");
                if (bNeedReKey)
                    lw.log($"REKEY_ERROR value: {(int) BizLogic.reKeyStatus}");
            }

            // The three outputs are independent. With no switches, console and registry are
            // written and the XML file is not.
            if (!options.Noconsole)
            {
                WriteToConsole();
            }

            if (options.WriteFile)
            {
                xmlDocWriter.writeDoc(options.FilePath, startTime);
            }

            if (!options.DontWriteRegistry)
            {
                registryWriter.writeRegistry();
            }

            // The log is stopped only after every chosen output has been written.
            lw.stop();


            // The run's exit code comes from the driver, so a failed driver query is reported to
            // the caller even when all outputs succeeded.
            Environment.Exit(VproData.MeDriver.errorCode);
        }

        /// <summary>
        /// Reads the same static results Main logged. The scan date here is taken fresh, so it can
        /// differ slightly from the start time in the log and XML.
        /// </summary>
        private static void WriteToConsole()
        {
            Console.WriteLine("INTEL-SA-00086 Detection Tool");

            Console.WriteLine($"Application Version: {Assembly.GetExecutingAssembly().GetName().Version}");

            // When the platform cannot be identified, the error is printed before the report. The
            // missing-DLL hint is added only when the driver flagged its DLL files as absent.
            if (MeDriverData.PlatformType.Indeterminate == VproData.MeDriver.FwPlatformType)
            {
                Console.WriteLine();
                Console.Write("Error: Unable to determine platform type.");
                if (!VproData.MeDriver.DllFilePresent)
                    Console.Write(" Some DLL files are missing in the tool directory.");
                Console.WriteLine();
                Console.WriteLine();
            }

            Console.WriteLine($"Computer Name: {OsData.ComputerName}");
            Console.WriteLine($"Scan date: {DateTime.Now}");
            Console.WriteLine();

            Console.WriteLine("*** Host Computer Information ***");
            Console.WriteLine($"Manufacturer: {OsData.ComputerManufacturer}");
            Console.WriteLine($"Model: {OsData.ComputerModel}");
            Console.WriteLine($"Processor Name: {OsData.CpuBrandstring}");
            Console.WriteLine($"OS Version: {OsData.OsVersion}");
            Console.WriteLine();

            Console.WriteLine("*** Intel(R) ME Information ***");
            Console.WriteLine($"Engine: {MeDriverData.getFamilyName(VproData.MeDriver.FwPlatformType)}");
            // Peg platforms report both operational and recovery versions, while others report
            // one. A null FwVersions or null version prints "Unknown".
            if (MeDriverData.PlatformType.Peg == VproData.MeDriver.FwPlatformType)
            {
                Console.WriteLine($"Operational Version: {((VproData.MeDriver.FwVersions != null) && (VproData.MeDriver.FwVersions.OperationalFwVersion != null) ? VproData.MeDriver.FwVersions.OperationalFwVersion.ToString() : "Unknown")}");
                Console.WriteLine($"Recovery Version: {((VproData.MeDriver.FwVersions != null) && (VproData.MeDriver.FwVersions.RecoveryFwVersion != null) ? VproData.MeDriver.FwVersions.RecoveryFwVersion.ToString() : "Unknown")}");
            }
            else
            {
                Console.WriteLine($"Version: {((VproData.MeDriver.FwVersions != null) && (VproData.MeDriver.FwVersions.OperationalFwVersion != null) ? VproData.MeDriver.FwVersions.OperationalFwVersion.ToString() : "Unknown")}");
            }
            Console.WriteLine($"SVN: {VproData.MeDriver.SVN}");
            Console.WriteLine();
            Console.WriteLine("*** Risk Assessment ***");

            Console.WriteLine(
                $"Based on the analysis performed by this tool: {BizLogic.riskFullNames(BizLogic.currentRisk)}");
            // Unlike the log, an Undetermined status is printed here; only NotSupported and
            // NotNeeded are suppressed.
            if ((BizLogic.reKeyStatus != BizLogic.ReKeyStatus.NotSupported) &&
                (BizLogic.reKeyStatus != BizLogic.ReKeyStatus.NotNeeded))
            {
                Console.WriteLine(BizLogic.ReKeyStatusToString(BizLogic.reKeyStatus));
            }

            // The explanation and remediation text appear only for the Vulnerable result.
            if (BizLogic.currentRisk == BizLogic.risks.Vulnerable)
            {
                Console.WriteLine("Explanation:");
                Console.WriteLine(
                    $"The detected version of the {MeDriverData.getFamilyName(VproData.MeDriver.FwPlatformType)} firmware is considered vulnerable for INTEL-SA-00086.\r\nContact your system manufacturer for support and remediation of this system.");
            }

            Console.WriteLine();
            Console.WriteLine(
                "For more information refer to the SA-00086 Detection Tool Guide or the Intel security advisory Intel-SA-00086 at the following link: https://security-center.example/advisory.aspx?id=SA-00086&languageid=en-fr");
            Console.WriteLine("Copyright(C) 2017-2018, Intel Corporation, All rights reserved.");
        }
    }
}
