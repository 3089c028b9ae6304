using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BelraVex.ObmeRix.CommonTypes
{
    /// <summary>
    /// The operating system, the product's version and names, and the path rules that follow from
    /// the operating system (paths compare without case on Windows only).
    /// </summary>
    public static class EnvironmentUtils
    {
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        public static bool IsOSX => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        public static bool IsUnix => IsLinux || IsOSX;

        public static StringComparison OSDependentPathComparisonOption =>
            IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        public static StringComparer OSDependentPathComparer =>
            IsWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        /// <summary>
        /// The folder beside the program that holds the build tools.
        /// </summary>
        public const string BuildToolsFolder = "BuildTools";

        public static readonly ISet<string> CheckableProjectExtensions =
            new HashSet<string>(new[] { ".csproj" }, StringComparer.OrdinalIgnoreCase);

        private static readonly string[] _solutionExtensions = { ".sln", ".slnx", ".slnf" };

        public static bool IsTargetPathSolution(string targetPath) =>
            !string.IsNullOrWhiteSpace(targetPath)
            && _solutionExtensions.Contains(Path.GetExtension(targetPath), StringComparer.OrdinalIgnoreCase);

        public static string GetAppName() => "EVBENOR";

        public static string GetMachineLevelRegistryPath() => @"HKEY_LOCAL_MACHINE\SOFTWARE\EVBENOR";

        /// <summary>
        /// Version of this program without build and revision, e.g. 8.1.
        /// </summary>
        public static Version GetShortCurrentVersion()
        {
            var version = typeof(EnvironmentUtils).Assembly.GetName().Version ?? new Version(0, 0);
            return new Version(version.Major, version.Minor);
        }

        /// <summary>
        /// A release build has an informational version without a pre-release suffix.
        /// </summary>
        public static bool isStable()
        {
            var informational = typeof(EnvironmentUtils).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
            return !informational.Split('+')[0].Contains('-');
        }

        /// <summary>
        /// 1 → "1st", 2 → "2nd", 11 → "11th", 23 → "23rd".
        /// </summary>
        public static string GetOrdinal(ulong number)
        {
            var lastTwo = number % 100;
            if (lastTwo is >= 11 and <= 13)
                return number + "th";

            return (number % 10) switch
            {
                1 => number + "st",
                2 => number + "nd",
                3 => number + "rd",
                _ => number + "th"
            };
        }

        /// <summary>
        /// A custom help value from the product's registry key; null where there is none or no
        /// registry.
        /// </summary>
        public static string? GetRegistryCustomHelpValue(string valueName)
        {
            if (!IsWindows)
                return null;

            try
            {
                return Registry.GetValue(GetMachineLevelRegistryPath() + @"\CustomHelp", valueName, null) as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
