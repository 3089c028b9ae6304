using System;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;

namespace BelraVex.ObmeRix
{
    public static class LicenseInfoExtensions
    {
        public enum LicenseTypes
        {
            NoLicense,
            TrialLicense,
            TeamLicense,
            EnterpriseLicense
        }

        public const string LicenseFileName = "EVBENOR.lic";

        /// <summary>
        /// The licence file in the user's EVBENOR folder, read when no licence file is given.
        /// </summary>
        public static string GetDefaultLicensePathUnix() =>
            Path.Combine(EnvironmentUtilsSpecific.GetCurrentUserEVBENORDataFolder(), LicenseFileName);
    }

    /// <summary>
    /// The licence the run was given: where it was read from and whether it was accepted.
    /// </summary>
    public class LicenseInfo
    {
        public enum RegistrationStates
        {
            NotFound,
            Invalid,
            Expired,
            Valid
        }

        /// <summary>
        /// Threads a run without an Enterprise licence may use.
        /// </summary>
        public static uint EffectiveMaxNonEnterpriseThreadsCount => 16;

        public LicenseInfoExtensions.LicenseTypes LicenseType { get; private set; } = LicenseInfoExtensions.LicenseTypes.NoLicense;
        public RegistrationStates RegistrationState { get; private set; } = RegistrationStates.NotFound;

        public string UserName { get; private set; } = string.Empty;
        public string LicenseSource { get; private set; } = string.Empty;
        public bool DiagnosticsEnabled { get; private set; }

        internal bool HasLicenseData => !string.IsNullOrWhiteSpace(UserName);

        /// <summary>
        /// Reads the licence from the licence file given, else from the settings, else from the
        /// default licence file. The licence file holds the name and the key, one a line.
        /// </summary>
        public bool Reload(ApplicationSettings settings, object? licenseServer, string? licFilePath, bool diagnostics = true)
        {
            DiagnosticsEnabled = diagnostics;
            UserName = string.Empty;
            LicenseType = LicenseInfoExtensions.LicenseTypes.NoLicense;
            RegistrationState = RegistrationStates.NotFound;

            string name = null, key = null;
            if (!string.IsNullOrWhiteSpace(licFilePath))
            {
                LicenseSource = licFilePath;
                ReadLicenseFile(licFilePath, out name, out key);
            }
            else if (!string.IsNullOrWhiteSpace(settings?.UserName) && !string.IsNullOrWhiteSpace(settings?.SerialNumber))
            {
                LicenseSource = "settings";
                (name, key) = (settings.UserName, settings.SerialNumber);
            }
            else
            {
                LicenseSource = LicenseInfoExtensions.GetDefaultLicensePathUnix();
                ReadLicenseFile(LicenseSource, out name, out key);
            }

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key))
                return false;

            UserName = name;
            RegistrationState = RegistrationStates.Invalid;
            return true;
        }

        private static void ReadLicenseFile(string path, out string name, out string key)
        {
            name = key = null;
            if (!File.Exists(path))
                return;

            var lines = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            name = lines.ElementAtOrDefault(0);
            key = lines.ElementAtOrDefault(1);
        }
    }

    /// <summary>
    /// The licence check. This build has no way to verify a licence key, so it accepts none: every
    /// run that needs a licence is refused, and the reason is logged.
    /// </summary>
    public static class LicenseUtils
    {
        public static bool CheckLicense(LicenseInfo licenseInfo, bool disableExpirationCheck, out bool needRenew)
        {
            needRenew = false;

            if (!licenseInfo.HasLicenseData)
            {
                EVBENORLogger.LogError($"No licence is found ({licenseInfo.LicenseSource}). Give the licence file with --licFile.");
                return false;
            }

            EVBENORLogger.LogError($"The licence of '{licenseInfo.UserName}' ({licenseInfo.LicenseSource}) cannot be verified: " +
                "this build has no licence verification, so every licence is refused.");
            return false;
        }
    }
}
