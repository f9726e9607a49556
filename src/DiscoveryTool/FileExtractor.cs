/*
 * Handles the helper files that ship inside the tool's assembly. Init sets the resource-name
 * prefix and hooks AssemblyResolve so managed dependencies load from embedded resources. Extract
 * creates a directory granting Administrators full control, then writes the helper binaries for
 * the current process bitness and, optionally, localization satellites into it; Run later copies
 * the entry executable there and launches it. _dirName is set only by Extract, so Extract must
 * precede Run and the file writers. Authenticate and FolderAdminsAccessOnly check the files and
 * folder beside the running executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DiscoveryTool
{
    internal static class FileExtractor
    {
        /// <summary>
        /// The message carries the name of the helper file that failed verification.
        /// </summary>
        public class CertSignException : Exception
        {
            public CertSignException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// These names serve as the embedded resource suffix, the on-disk file name and the list
        /// Authenticate verifies. Is64Bit chooses between this list and X86.
        /// </summary>
        private static readonly string[] X64 =
        {
            "HeciWrapper64.dll", "MEInfoWin.exe", "Idrvdll.dll", "Pmxdll.dll", "ISHLib.dll",
            "SPSDiscovery_x64.dll", "RunAs_x64.dll"
        };

        private static readonly string[] X86 =
        {
            "HeciWrapper32.dll", "MEInfoWin.exe", "Idrvdll.dll", "Pmxdll.dll", "ISHLib.dll",
            "SPSDiscovery_x86.dll", "RunAs_x86.dll"
        };

        /// <summary>
        /// Assigned only by Extract; Run, LoadNativeFile and LoadLocalizationFiles all build paths
        /// from it.
        /// </summary>
        private static string _dirName;
        /// <summary>
        /// Assigned by Init and used as the prefix of every manifest resource name.
        /// </summary>
        private static string _namespace;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string dllName);

        /// <summary>
        /// Each helper is checked in list order in the executing assembly's folder. The first
        /// failure throws, so files after it are not checked.
        /// </summary>
        public static void Authenticate()
        {
            var helperFiles = Is64Bit() ? X64 : X86;
            string DLLPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            foreach (var file in helperFiles)
            {
                if (!Intel.Cyrator.Security.Authenticode.Authenticode.AuthenticateDLL(Path.Combine(DLLPath, file)))
                {
                    throw new CertSignException(file);
                }
            }
        }

        /// <summary>
        /// Example: with _namespace "DiscoveryTool.CLI", a request for "CommandLine, Version=…"
        /// looks up resource "DiscoveryTool.CLI.CommandLine.dll". Returning null for an unknown
        /// name lets the runtime report its normal load failure.
        /// </summary>
        public static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            var requestingAssemblyName = new AssemblyName(args.Name);
            string reqAssemblyName = requestingAssemblyName.Name;
            string embeddedResourceName = _namespace + "." + reqAssemblyName + ".dll";
            
            using (Stream reqStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedResourceName))
            {
                if (reqStream == null)
                {
                    // If the requesting stream doesn't match what we have as embedded resources, 
                    // we are unable to resolve the requsting stream
                    return null;
                }
                byte[] assemblyBytes = new byte[reqStream.Length];
                reqStream.Read(assemblyBytes, 0, assemblyBytes.Length);
                return Assembly.Load(assemblyBytes);
            }
        }

        /// <summary>
        /// For each of the ten culture codes, a subfolder is created and its satellite resource is
        /// written into it, for example resource
        /// "&lt;ns&gt;.fr-Intel-SA-00086-console-DLL.resources.dll" to
        /// "&lt;dir&gt;\fr\Intel-SA-00086-console-DLL.resources.dll".
        /// </summary>
        private static void LoadLocalizationFiles()
        {
            var languages = new[] { "de", "en", "es", "fr", "ja", "ko", "pt", "ru", "zh-Hans", "zh-Hant" };
            foreach (string lang in languages)
            {
                string path = Path.Combine(_dirName, lang);
                Directory.CreateDirectory(path);
                CopyFromResourceToDisk(_namespace + "." + lang + "-Intel-SA-00086-console-DLL.resources.dll", Path.Combine(path,"Intel-SA-00086-console-DLL.resources.dll"));
            }
        }

        /// <summary>
        /// This tests the bitness of the current process, not of the OS, so a 32-bit process on
        /// 64-bit Windows selects the X86 list.
        /// </summary>
        internal static bool Is64Bit()
        {
            return IntPtr.Size == 8;
        }

        private static void CopyFromResourceToDisk(string resourceName, string fullPath)
        {
            using (Stream resource =
                Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // CreateNew throws IOException if the target already exists, so an existing file
                // is never overwritten; FileShare.None keeps others out while it is written.
                using (var file = new FileStream(fullPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    resource.Seek(0, SeekOrigin.Begin);
                    resource.CopyTo(file);
                    file.Flush();
                }
            }
        }

        /// <summary>
        /// The on-disk name equals the resource suffix, for example resource
        /// "&lt;ns&gt;.Pmxdll.dll" becomes "&lt;dir&gt;\Pmxdll.dll".
        /// </summary>
        private static void LoadNativeFile(string filename)
        {
            string fullPath = Path.Combine(_dirName, filename);

            CopyFromResourceToDisk(_namespace + "." + filename,fullPath);
        }

        /// <summary>
        /// Rights that let an account change the folder, its files or their rules; the last two
        /// bits are generic write and generic all.
        /// </summary>
        private const FileSystemRights WriteRights = FileSystemRights.Write | FileSystemRights.Delete |
            FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions |
            FileSystemRights.TakeOwnership | (FileSystemRights)0x50000000;

        /// <summary>
        /// True when every explicit and inherited rule that allows any of the write rights names
        /// the built-in Administrators group or SYSTEM; rules that only read, or deny, pass. A
        /// folder with no rules at all passes.
        /// </summary>
        public static bool FolderAdminsAccessOnly(string dirPath)
        {
            var di = new DirectoryInfo(dirPath);
            var acl = di.GetAccessControl(AccessControlSections.All);
            // Passing true, true includes explicit and inherited rules. Asking for
            // SecurityIdentifier makes the casts below valid.
            var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
            // Example: a rule allowing Users Modify includes Write, so the check returns false. A
            // rule allowing Users ReadAndExecute has no write bits and passes.
            return rules.Cast<FileSystemAccessRule>()
                .All(rule => rule.AccessControlType == AccessControlType.Deny
                    || (rule.FileSystemRights & WriteRights) == 0
                    || ((SecurityIdentifier)rule.IdentityReference).IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                    || ((SecurityIdentifier)rule.IdentityReference).IsWellKnown(WellKnownSidType.LocalSystemSid));
        }

        public static void Extract(string directoryName, bool localization)
        {
            // This must be set first, because the helpers called below build their paths from it.
            _dirName = directoryName;

            // Allow full controll for local administrators, defranging access to this directory by the local Users group.
            var localAdministratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // The inheritance flags carry Administrators full control down to every file and
            // subfolder written into the directory.
            var rule = new FileSystemAccessRule(localAdministratorsSid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
            var security = new DirectorySecurity();
            security.AddAccessRule(rule);

            Directory.CreateDirectory(_dirName, security);

            // Satellites are written only when requested; the helper binaries are always written.
            if (localization) LoadLocalizationFiles();

            var helperFiles = Is64Bit() ? X64 : X86;
            // Because files are created with CreateNew, extracting twice into the same directory
            // throws on the first helper that already exists.
            foreach (var file in helperFiles)
            {
                LoadNativeFile(file);
            }
        }

        /// <summary>
        /// Example: argsStr "-n" with _dirName C:\T starts C:\T\&lt;entry&gt;.exe with "-n
        /// --directory "C:\T"". Without redirection it returns 0 without waiting for the child.
        /// </summary>
        public static int Run(string argsStr, bool redirectOutput)
        {
            string newFilePath=Path.Combine(_dirName, Assembly.GetEntryAssembly().GetName().Name + ".exe");

            // We need to provide the tool with an application that can run standalone
            File.Copy(Assembly.GetEntryAssembly().Location, newFilePath);

            // We need to provide the target directory
            argsStr += String.Format(" --directory \"{0}\"", _dirName);

            using (var process = new Process())
            {
                process.StartInfo.FileName = newFilePath;
                process.StartInfo.Arguments = argsStr;
                process.StartInfo.WorkingDirectory = _dirName;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = redirectOutput;
                process.Start();
                if (redirectOutput)
                {
                    // ReadToEnd blocks until the child closes its output, so the echo is complete
                    // before the 10-second wait and the exit-code read.
                    Console.Write(process.StandardOutput.ReadToEnd());
                    process.WaitForExit(10000);
                    return process.ExitCode;
                }
                return 0;
            }
        }
        
        /// <summary>
        /// This must run before the first assembly lookup that needs an embedded resource; Program
        /// calls it from its static constructor.
        /// </summary>
        public static void Init(string nsName, AppDomain currentDomain)
        {
            _namespace = nsName;

            // Add the event handler for handling embedded dll's
            currentDomain.AssemblyResolve += AssemblyResolveEventHandler;
        }
    }
}
