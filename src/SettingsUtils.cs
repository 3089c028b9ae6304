using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;

namespace BelraVex.ObmeRix
{
    [Serializable]
    public class SettingsLoadException : Exception
    {
        public SettingsLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public static class SettingsUtils
    {
        private static readonly XmlSerializer _serializer = new(typeof(ApplicationSettings));
        private static ApplicationSettings _lastLoadedSettings;

        public class SettingsContainsNonValidLicenseEventArgs : EventArgs
        {
            public string SpecifiedSettingsPath { get; init; }
            public string DefaultSettingsPath { get; init; }
        }

        public static void SaveSettings(string settingsPath, ApplicationSettings settings)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(settingsPath));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using var writer = XmlWriter.Create(settingsPath, new XmlWriterSettings { Indent = true });
            _serializer.Serialize(writer, settings);
        }

        /// <summary>
        /// Reads the settings file; a file that is not the settings XML throws SettingsLoadException.
        /// </summary>
        public static ApplicationSettings ReadSettings(string settingsPath)
        {
            try
            {
                using var reader = XmlReader.Create(settingsPath);
                var settings = (ApplicationSettings)_serializer.Deserialize(reader);
                _lastLoadedSettings = settings;
                return settings;
            }
            catch (Exception e) when (e is InvalidOperationException or XmlException or IOException or UnauthorizedAccessException)
            {
                throw new SettingsLoadException($"Cannot load the settings file '{settingsPath}': {(e.InnerException ?? e).Message}", e);
            }
        }

        /// <summary>
        /// The settings that were loaded last, or the defaults when none were.
        /// </summary>
        public static ApplicationSettings GetLastLoadedSettings() => _lastLoadedSettings ?? new ApplicationSettings();
    }

    public static class SettingsSpecific
    {
        /// <summary>
        /// Raised when a settings file other than the default one holds licence data: that data is
        /// not taken over into the default settings.
        /// </summary>
        public static event EventHandler<SettingsUtils.SettingsContainsNonValidLicenseEventArgs> OnSettingsContainsNonValidLicense;

        /// <summary>
        /// Loads the settings; settingWithLicensePath is the file when it holds licence data, else
        /// empty.
        /// </summary>
        public static void LoadSettings(string settingsPath, ref ApplicationSettings settings, out string settingWithLicensePath)
        {
            settings = SettingsUtils.ReadSettings(settingsPath);

            var hasLicenseData = !string.IsNullOrWhiteSpace(settings.UserName) || !string.IsNullOrWhiteSpace(settings.SerialNumber);
            settingWithLicensePath = hasLicenseData ? settingsPath : string.Empty;

            var defaultSettingsPath = EnvironmentUtilsSpecific.GetDefaultSettingsPath();
            if (hasLicenseData && !PathUtils.ComparePaths(settingsPath, defaultSettingsPath))
            {
                OnSettingsContainsNonValidLicense?.Invoke(null, new SettingsUtils.SettingsContainsNonValidLicenseEventArgs
                {
                    SpecifiedSettingsPath = settingsPath,
                    DefaultSettingsPath = defaultSettingsPath
                });
            }
        }
    }

    /// <summary>
    /// Keeps the settings that a rules config replaced for a run (see EVBENORRulesConfigUtils.ChangeSettings).
    /// </summary>
    public class SettingsSwitcher
    {
        public SettingsSwitcher(ApplicationSettings originalSettings)
        {
            OriginalSettings = originalSettings;
        }

        public ApplicationSettings OriginalSettings { get; }
    }
}
