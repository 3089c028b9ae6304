using System;
using System.Collections.Generic;


namespace BelraVex.ObmeRix.Analyzer.Core
{
    // This class is responsible for creating new AnalyzerOptions based on a given configuration,
    // target path, and additional settings.
    //
    // It centralizes the construction of those instances to promote consistency and maintainability.
    public class AnalyzerOptionsFactory
    {
        private Action<string> verificationCallback;

        // Optional callback for handling verification messages.
        // If provided, it will be called when verification of the analyzer options
        // is performed and an issue is detected.
        public AnalyzerOptionsFactory(Action<string> verificationCallback = null)
        {
            this.verificationCallback = verificationCallback;
        }

        /// <summary>
        /// Every call builds a new AnalyzerOptions, and the settings object passed in can be
        /// changed by that constructor when intermediate files are dumped.
        /// </summary>
        public AnalyzerOptions Get(string targetConfiguration, string targetPlatform, string targetPath,
            bool displayBenchmarks, bool logCompilerErrors, ApplicationSettings settings, string licFilePath,
            bool displayProgress, bool intermodularAnalysisCpp,
            bool analyzeModifiedFiles, bool evaluationOnly = false,
            bool initializedFromIPC = false, bool logAnalyzerPerformance = false, bool createBinaryLogs = false,
            bool analyzeProjectReferences = false, AnalyzerArguments analyzerArguments = null,
            List<string> msBuildProperties = null,
            FilteredOutMessagesSavingMode filteredOutMessagesSavingMode = FilteredOutMessagesSavingMode.None)
        {
            // The options take FilteredOutMessagesSavingMode from analyzerArguments when it is set
            // there, and filteredOutMessagesSavingMode otherwise.
            var analyzerOptions = new AnalyzerOptions(targetConfiguration, targetPlatform, targetPath, displayBenchmarks,
                logCompilerErrors, settings, licFilePath, displayProgress, intermodularAnalysisCpp,
                analyzeModifiedFiles, evaluationOnly, initializedFromIPC, logAnalyzerPerformance, createBinaryLogs, analyzeProjectReferences, analyzerArguments,
                msBuildProperties, filteredOutMessagesSavingMode);

            // Verify runs only when a callback was given, so a factory built without one returns
            // options that were never checked for conflicting hash options.
            if (verificationCallback != null) {
                analyzerOptions.Verify(verificationCallback);
            }

            return analyzerOptions;
        }
    }
}
