using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BelraVex.ObmeRix
{
    /// <summary>
    /// The user's settings, kept as XML (Settings.xml in the user's EVBENOR folder, or the file
    /// given with --settings). Every property is an element of the file; a missing element keeps
    /// its default.
    /// </summary>
    [Serializable]
    public class ApplicationSettings
    {
        private static uint _recommendedThreadCount = 1;

        public ApplicationSettings()
        {
            ThreadCount = (int)_recommendedThreadCount;
        }

        public ApplicationSettings(Version shortVersion) : this()
        {
            SettingsVersion = shortVersion?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Sets the thread count that settings made from now on start with.
        /// </summary>
        public static void InitRecommendedThreadCount(uint recommendedThreadCount)
        {
            _recommendedThreadCount = Math.Max(1, recommendedThreadCount);
        }

        public string SettingsVersion { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;

        public int ThreadCount { get; set; }
        public AnalysisTimeout AnalysisTimeout { get; set; } = AnalysisTimeout.Minutes10;
        public IncrementalAnalysisTimeout IncrementalAnalysisTimeout { get; set; } = IncrementalAnalysisTimeout.IncrementalAnalysisTimeoutUndefined;
        public DependencyCacheTrackingMode DependencyCacheTrackingMode { get; set; } = DependencyCacheTrackingMode.NotDefined;
        public MisraCVersion MisraCVersion { get; set; } = MisraCVersion.Version2012;
        public MisraCppVersion MisraCppVersion { get; set; } = MisraCppVersion.Version2008;

        public bool RemoveIntermediateFiles { get; set; } = true;
        public bool UseSolutionDirAsSourceTreeRoot { get; set; }
        public string SourceTreeRoot { get; set; } = string.Empty;

        [XmlArrayItem("string")]
        public string[] PathMasks { get; set; } = Array.Empty<string>();
        [XmlArrayItem("string")]
        public string[] FileMasks { get; set; } = Array.Empty<string>();
        [XmlArrayItem("string")]
        public List<string> DisableDetectableErrors { get; set; } = new();

        public bool NoNoise { get; set; }
        public bool SecurityRelatedIssues { get; set; }
        public bool EnableFalseAlarmsWithHash { get; set; }
        public bool AutoSettingsImport { get; set; }

        public bool Disable64BitAnalysis { get; set; } = true;
        public bool DisableAUTOSARAnalysis { get; set; } = true;
        public bool DisableCSAnalysis { get; set; } = true;
        public bool DisableGAAnalysis { get; set; }
        public bool DisableMISRAAnalysis { get; set; } = true;
        public bool DisableOPAnalysis { get; set; } = true;
        public bool DisableOWASPAnalysis { get; set; } = true;
        public bool DisableGAAnalysisCs { get; set; }
        public bool DisableOPAnalysisCs { get; set; } = true;
        public bool DisableOWASPAnalysisCs { get; set; } = true;

        public bool DisableIncrementalPCHTracking { get; set; }
        public bool DisableTemplateInstantiationCpp { get; set; }
        public bool PerformPreBuildStep { get; set; }
        public bool PerformTFVCCheckout { get; set; }
        public bool UseOldCppParser { get; set; }

        /// <summary>
        /// Writes the licence data of the settings (name, then key, one a line) to the file the
        /// licence check reads; nothing is written when the settings hold none.
        /// </summary>
        public void GenerateLicFile(string licFilePath)
        {
            if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(SerialNumber) || string.IsNullOrWhiteSpace(licFilePath))
                return;

            File.WriteAllLines(licFilePath, new[] { UserName, SerialNumber });
        }
    }
}
