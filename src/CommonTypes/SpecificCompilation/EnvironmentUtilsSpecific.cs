/*
 * Gathers host-specific facts and locations for the program: the install directory of the module
 * and the executables under it, Windows registry lookups and write-rights checks, a name for the
 * OS, per-user folders, and a recommended worker-thread count. Per-user variables are stored as
 * one small file per key, with the value as the file's text. Several static fields are computed
 * once, during type initialization or on first use: the thread count, the user config folder, and
 * the module directory, which is cached under a lock. GetObmeRixExeStandardPath insists on an
 * earlier GetObmeRixExePath call, recorded in a static flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace BelraVex.ObmeRix.CommonTypes.SpecificCompilation
{
    public class EnvironmentUtilsSpecific
    {
        /// <summary>
        /// Serializes the first computation of _modulePath, so concurrent first callers all get one
        /// cached value.
        /// </summary>
        private static object _moduleDirectoryLocker = new object();
        /// <summary>
        /// An empty string means not yet computed; once GetModuleDirectory sets it, the value is
        /// returned unchanged for the rest of the process.
        /// </summary>
        private static string _modulePath = string.Empty;
        /// <summary>
        /// Refers to a const, so ObmeRixCmdName already has its value even though it is declared
        /// below this field.
        /// </summary>
        private static readonly string _moduleDirectoryName = EnvironmentUtils.IsUnix ? ObmeRixCmdName : "EVBENOR-Studio";
        public const string ObmeRixCmdName = "evbenor-studio-dotnet";
        /// <summary>
        /// BaseDirectory normally ends with a separator, so GetDirectoryName only trims it; for
        /// example "/app/bin/" becomes "/app/bin", giving
        /// "/app/bin/&lt;BuildToolsFolder&gt;/MSBuild.exe".
        /// </summary>
        public static readonly string DummyMSBuildPath = Path.Combine(Path.GetDirectoryName(System.AppContext.BaseDirectory), EnvironmentUtils.BuildToolsFolder, "MSBuild.exe");
        /// <summary>
        /// Taken from EnvironmentUtils' version lookup once at type initialization; the registry is
        /// not consulted here.
        /// </summary>
        private static Version _productVersion = EnvironmentUtils.GetShortCurrentVersion();
        public static Version ProductVersion => _productVersion;

        /// <summary>
        /// Set by GetObmeRixExePath and checked by GetObmeRixExeStandardPath; nothing resets it, so
        /// one call satisfies the check for the whole process.
        /// </summary>
        private static bool _getObmeRixExePathWithApplicationSettingsArgumentMethodCalled = false;

        private static readonly Uri DefaultUpdateUrl = new("https://updates.example/version.xml");
        /// <summary>
        /// Computed while the type initializes, so the first use of this class pays for the memory
        /// probe, which on macOS includes starting a process.
        /// </summary>
        public static uint RecommendedThreadCount = GetRecommendedThreadsCount();

        private static Version GetShortProductCurrentVersion()
        {
            Version versionFromAssembly = EnvironmentUtils.GetShortCurrentVersion();

            try
            {
                if (EnvironmentUtils.IsWindows)
                {
                    // Registry.GetValue returns null when the key itself is missing, and new
                    // Version(null) then throws; that and an unparsable string both land in the
                    // catch and yield the assembly version.
                    var productVersionFromRegistry = Registry.GetValue(EnvironmentUtils.GetMachineLevelRegistryPath(), "version", "8.01") as string;
                    return new(productVersionFromRegistry);
                }

                return versionFromAssembly;
            }
            catch
            {
                return versionFromAssembly;
            }
        }

        /// <summary>
        /// The key is appended below the machine-level path with a backslash; a missing key gives
        /// null and so defRet, and non-string values come back through ToString, so a DWORD 5
        /// becomes "5".
        /// </summary>
        public static string GetRegistryStringValueByKey(string key, string value, string defRet = "")
        {
            if (!EnvironmentUtils.IsWindows)
                return defRet;

            var result = Registry.GetValue(EnvironmentUtils.GetMachineLevelRegistryPath() + @"\" + key, value, defRet);
            if (result != null)
                return result.ToString();

            return defRet;
        }

        /// <summary>
        /// Resolved once at type initialization and used on every OS, not only Unix; all
        /// user-variable methods below build their file names from it.
        /// </summary>
        private static string _configDirectoryPathUnix = GetCurrentUserEVBENORDataFolder();

        /// <summary>
        /// Each call overwrites the key's file in full; the folder is created first because
        /// WriteAllText does not create missing directories.
        /// </summary>
        public static void SetUserVariable(string key, string value)
        {
            if (!Directory.Exists(_configDirectoryPathUnix))
                Directory.CreateDirectory(_configDirectoryPathUnix);
            File.WriteAllText(_configDirectoryPathUnix + '/' + key, value);
        }

        /// <summary>
        /// Returns null when the key was never set; the text is trimmed, so a trailing newline in a
        /// hand-edited file is dropped.
        /// </summary>
        public static string GetUserVariable(string key)
        {
            string filename = _configDirectoryPathUnix + '/' + key;
            if (!File.Exists(filename))
                return null;
            return File.ReadAllText(filename).Trim();
        }

        /// <summary>
        /// Missing, empty and unparsable values all give 0, because TryParse sets result to 0 on
        /// failure; "12" gives 12 and "abc" gives 0.
        /// </summary>
        public static int GetUserIntVariable(string key)
        {
            int defaultVal = 0;

            string str = GetUserVariable(key);
            if (string.IsNullOrEmpty(str))
                return defaultVal;

            int result = defaultVal;
            int.TryParse(str, out result);
            return result;
        }

        /// <summary>
        /// Only the file's presence counts: a key file that contains "false" still reads as true.
        /// </summary>
        public static bool GetUserBoolVariable(string key)
        {
            return File.Exists(_configDirectoryPathUnix + '/' + key);
        }

        public static string GetModuleDirectory(ApplicationSettings? applicationSettings=null)
        {
            lock (_moduleDirectoryLocker)
            {
                if (!string.IsNullOrEmpty(_modulePath))
                    return _modulePath;

                var programFilesPath = "";
                // Linux uses the common application data folder, macOS a fixed shared folder, and
                // everything else Program Files (x86); the folder name from _moduleDirectoryName
                // is appended to it.
                if (EnvironmentUtils.IsLinux)
                    programFilesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                else if (EnvironmentUtils.IsOSX)
                {
                    programFilesPath = "/usr/local/share";
                }
                else
                    programFilesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
                var defaultModuleDirectory = Path.Combine(programFilesPath, _moduleDirectoryName);
                try
                {
                    var otherModuleDirectory = string.Empty;
                    if (string.IsNullOrEmpty(otherModuleDirectory))
                        _modulePath = defaultModuleDirectory;
                    else
                        _modulePath = otherModuleDirectory;
                    return _modulePath;
                }
                catch (Exception)
                {
                    _modulePath = defaultModuleDirectory;
                    return defaultModuleDirectory;
                }
            }
        }

        public static string GetObmeRixExePath(ApplicationSettings? applicationSettings)
        {
            // Records the call so that GetObmeRixExeStandardPath can insist on this call order.
            _getObmeRixExePathWithApplicationSettingsArgumentMethodCalled = true;
            // The platform subfolder is always "x64", so a module directory D gives D/x64/
            // followed by the executable name, using the OS separator.
            string platform = "x64";
            return GetModuleDirectory(applicationSettings) + Path.DirectorySeparatorChar + platform + Path.DirectorySeparatorChar + "EVBENOR-Studio.exe";
        }

        public static string GetObmeRixPathOnMac()
        {
            // Candidates are checked in order and the first existing one wins; when neither
            // exists, First throws InvalidOperationException.
            return new string[] { "/usr/local/bin/evbenor-studio", "/opt/homebrew/bin/evbenor-studio" }.First(File.Exists);
        }

        public static string GetObmeRixExeStandardPath()
        {
            // Throws unless GetObmeRixExePath(ApplicationSettings) has run at least once in this
            // process.
            if (_getObmeRixExePathWithApplicationSettingsArgumentMethodCalled == false)
            {
                string firstMethodCalled = $"{nameof(EnvironmentUtils)}.{nameof(GetObmeRixExePath)}(ApplicationSettings)";
                string currentMethodCalled = $"{nameof(EnvironmentUtils)}.{nameof(GetObmeRixExeStandardPath)}";
                throw new Exception($"Method {firstMethodCalled} was not called before the current method {currentMethodCalled} was called.");
            }

            // Builds the same path that GetObmeRixExePath returns, because both use the cached
            // module directory.
            return System.IO.Path.Combine(GetModuleDirectory(), "x64", "EVBENOR-Studio.exe");
        }

        public static string GetDiagCollectorPath()
        {
            // On Windows the collector sits in the module directory; on Linux only the bare file
            // name is returned, with no directory.
            if (EnvironmentUtils.IsWindows)
                return Path.Combine(GetModuleDirectory(), "evbenor-diag-collector.exe");
            else if (EnvironmentUtils.IsLinux)
                return "evbenor-diag-collector";
            // Reached on macOS only; it depends on GetObmeRixPathOnMac finding an install,
            // otherwise it throws.
            return Path.Combine(Path.GetDirectoryName(GetObmeRixPathOnMac()), "evbenor-diag-collector");
        }

        public static Uri GetUpdateUri()
        {
            // The address is fixed at type initialization and does not depend on settings.
            return DefaultUpdateUrl;
        }

        public static string GetOSName()
        {
            // The name is picked from the major and minor OS version numbers; a pair with no case
            // keeps the "Unidentified (...)" text, so version 5.3 falls through the inner switch
            // unchanged.
            var os = Environment.OSVersion;
            var name = string.Format("Unidentified ({0})", os.VersionString);
            var server = "".ToLower().Contains("server");

            switch (os.Version.Major)
            {
                case 3: name = "Windows NT 3.51"; break;
                case 4: name = "Windows NT 4.0"; break;
                case 5:
                    switch (os.Version.Minor)
                    {
                        case 0: name = "Windows 2000"; break;
                        case 1: name = "Windows XP"; break;
                        case 2: name = "Windows 2003"; break;
                    }
                    break;
                case 6:
                    switch (os.Version.Minor)
                    {
                        case 0: name = server ? "Windows Server 2008" : "Windows Vista"; break;
                        case 1: name = server ? "Windows Server 2008 R2" : "Windows 7"; break;
                        case 2: name = server ? "Windows Server 2012" : "Windows 8"; break;
                        case 3: name = server ? "Windows Server 2012 R2" : "Windows 8.1"; break;
                    }
                    break;
                case 10:
                    name = server ? "Windows Server 2016" : "Windows 10";
                    break;
            }
            return name;
        }

        /// <summary>
        /// Opens the Image File Execution Options key under HKLM read-only and asks whether the
        /// current user, or one of the user's groups, holds WriteKey on it.
        /// </summary>
        public static bool HasIfeoWriteRights()
        {
            var registryPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
            var localMachineKey = Registry.LocalMachine;
            var hasUnicodeRights = RegistryKeyHasRights(localMachineKey.OpenSubKey(registryPath), RegistryRights.WriteKey);
            return hasUnicodeRights;
        }

        /// <summary>
        /// Walks the explicit and inherited rules, translated to account names, and returns true at
        /// the first rule that grants all the requested flags to the user by name or to one of the
        /// user's groups.
        /// </summary>
        public static bool RegistryKeyHasRights(RegistryKey key, RegistryRights rights)
        {
            var rs = key.GetAccessControl();
            var identity = WindowsIdentity.GetCurrent();
            foreach (RegistryAccessRule rule in rs.GetAccessRules(true, true, typeof(NTAccount)))
            {
                // Each group SID is translated to an account name and compared with the rule; SIDs
                // that cannot be mapped simply count as no match instead of aborting the check.
                bool groupRemainder = identity.Groups.Any(group =>
                {
                    try
                    {
                        return new SecurityIdentifier(group.Value)
                        .Translate(typeof(NTAccount)).Value == rule.IdentityReference.Value;
                    }
                    catch (IdentityNotMappedException)
                    {
                        return false;
                    }
                });

                // HasFlag is true only when every bit of the requested rights is present in the
                // rule.
                bool rightsRemainder = rule.RegistryRights.HasFlag(rights);
                bool identityRemainder = rule.IdentityReference.Value == identity.Name;
                if (rightsRemainder && (identityRemainder || groupRemainder))
                    return true;
            }
            return false;
        }

        public static string GetAppDataFolder()
        {
            // On Unix this is ~/.config; on Windows it is the roaming application data folder.
            if (EnvironmentUtils.IsUnix)
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config");

            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        private static uint GetRecommendedThreadsCount()
        {
            // Stays 0 when the platform is unrecognized or any probe throws, which forces the
            // result below down to 1.
            ulong memSize = 0;

            try
            {
                // On Windows the memory available to the runtime is used.
                if (EnvironmentUtils.IsWindows)
                    memSize = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_073_741_824; // bytes to GB
                if (EnvironmentUtils.IsWindows is false)
                {
                    if (EnvironmentUtils.IsLinux)
                    {
                        // MemTotal is reported in kilobytes and 1,048,576 kB make 1 GB, so
                        // "MemTotal: 16303412 kB" becomes 15, truncated by integer division.
                        var lines = File.ReadAllLines("/proc/meminfo");
                        var regex = new Regex(@"MemTotal:\s*(\d+)");

                        foreach (var line in lines)
                        {
                            var match = regex.Match(line);
                            if (match.Success)
                            {
                                memSize = ulong.Parse(match.Groups[1].Value) / 1048576; // kilobytes to GB
                                break;
                            }
                        }
                    }
                    else if (EnvironmentUtils.IsOSX)
                    {
                        var result = string.Empty;

                        // Runs "sysctl -n hw.memsize", which prints the physical memory in bytes;
                        // output that does not parse throws into the catch.
                        using (var process = new Process())
                        {
                            process.StartInfo.FileName = "sysctl";
                            process.StartInfo.Arguments = "-n hw.memsize";
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.UseShellExecute = false;

                            process.Start();
                            result = process.StandardOutput.ReadToEnd().Trim();
                            process.WaitForExit();
                        }

                        memSize = ulong.Parse(result) / 1_073_741_824; // bytes to GB
                    }
                }
            }
            catch { }


            // The result is at most one thread per 2 GB and one per CPU, but never below 1: 16 GB
            // with 12 CPUs gives min(12, 8) = 8, and 1 GB gives 0, which is raised to 1.
            var memLimit = memSize / 2;
            var cpuLimit = (ulong)Environment.ProcessorCount;

            return (uint)Math.Max(1, Math.Min(cpuLimit, memLimit));
        }

        public static string GetCurrentUserEVBENORDataFolder()
        {
            // The folder is the app data folder joined with the application name from
            // EnvironmentUtils; it is not checked or created here.
            return $"{GetAppDataFolder()}{Path.DirectorySeparatorChar}{EnvironmentUtils.GetAppName()}";
        }

        public static string GetDefaultSettingsPath()
        {
            return GetCurrentUserEVBENORDataFolder() + Path.DirectorySeparatorChar + "Settings.xml";
        }
    }
}
