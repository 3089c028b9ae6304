/*
 * Exposes the analyser's localized texts as static string properties, all read through one lazily
 * created ResourceManager for the base name BelraVex.ObmeRix.Resources in this assembly. Every
 * property looks its string up again on each read, using a key equal to its own name and the
 * culture in Culture. Setting Culture therefore changes the language of later reads, and there is
 * no cached string to clear.
 */
namespace BelraVex.ObmeRix
{
    /// <summary>
    /// Messages of the analyser and of its suppression and project tools (Resources.resx).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Created on the first read of ResourceManager and reused for every later lookup; nothing
        /// else in the class assigns it.
        /// </summary>
        private static global::System.Resources.ResourceManager _resourceManager;

        /// <summary>
        /// The base name must match the namespace-qualified name of the embedded resources in this
        /// assembly, otherwise GetString finds no usable resource set and throws
        /// MissingManifestResourceException.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager =>
            _resourceManager ??= new global::System.Resources.ResourceManager("BelraVex.ObmeRix.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Null by default, and GetString then uses the current UI culture; a culture without its
        /// own resources falls back through its parent cultures to the neutral resources.
        /// </summary>
        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        /// GetString returns null for a key that is absent from the resources, so a key that no
        /// longer matches its resource entry shows up as a null message at run time, not as a
        /// compile error.
        /// </summary>
        internal static string AllSuppressFilesSort => ResourceManager.GetString("AllSuppressFilesSort", Culture);
        internal static string AllSuppressFilesUpdated => ResourceManager.GetString("AllSuppressFilesUpdated", Culture);
        internal static string AnalyzerReportSavedToFile => ResourceManager.GetString("AnalyzerReportSavedToFile", Culture);
        internal static string AutosarAndMISRACpp2023 => ResourceManager.GetString("AutosarAndMISRACpp2023", Culture);
        internal static string BuildToolsEnvNotInitialized => ResourceManager.GetString("BuildToolsEnvNotInitialized", Culture);
        internal static string DefaultErrorMessageForErrorLogger => ResourceManager.GetString("DefaultErrorMessageForErrorLogger", Culture);
        internal static string EnabledFIPSSecurityPolicy => ResourceManager.GetString("EnabledFIPSSecurityPolicy", Culture);
        internal static string EndMessageForErrorLogger => ResourceManager.GetString("EndMessageForErrorLogger", Culture);
        /// <summary>
        /// The three ErrorIntermodularMod… keys are separate entries that differ only in their last
        /// words; a new combination needs its own key in the resource file and its own property
        /// here.
        /// </summary>
        internal static string ErrorIntermodularModWithCheckListFiles => ResourceManager.GetString("ErrorIntermodularModWithCheckListFiles", Culture);
        internal static string ErrorIntermodularModWithCheckModifiedFiles => ResourceManager.GetString("ErrorIntermodularModWithCheckModifiedFiles", Culture);
        internal static string ErrorIntermodularModWithIncrementalAnalysis => ResourceManager.GetString("ErrorIntermodularModWithIncrementalAnalysis", Culture);
        internal static string ErrorMessageIncorrectConfiguration => ResourceManager.GetString("ErrorMessageIncorrectConfiguration", Culture);
        internal static string ErrorMessageOneCmdArgumentShouldBeUsedWithOneOfAnother => ResourceManager.GetString("ErrorMessageOneCmdArgumentShouldBeUsedWithOneOfAnother", Culture);
        internal static string ErrorMessageParseCppCoreMessage => ResourceManager.GetString("ErrorMessageParseCppCoreMessage", Culture);
        /// <summary>
        /// Returns the stored text as it is; this class fills in no format arguments, whatever
        /// placeholders the text holds.
        /// </summary>
        internal static string ErrorMessageSuppressFile => ResourceManager.GetString("ErrorMessageSuppressFile", Culture);
        internal static string ErrorMessageUnsupportedFileExtension => ResourceManager.GetString("ErrorMessageUnsupportedFileExtension", Culture);
        internal static string ErrorUpdateSuppressFiles => ResourceManager.GetString("ErrorUpdateSuppressFiles", Culture);
        internal static string EvaluationErrorMessageWithoutAdditionalInfo => ResourceManager.GetString("EvaluationErrorMessageWithoutAdditionalInfo", Culture);
        /// <summary>
        /// Four keys share the ExceptionDuringFileStreamCreationForLogging prefix and differ only
        /// in the exception type named after the underscore.
        /// </summary>
        internal static string ExceptionDuringFileStreamCreationForLogging_DirectoryNotFoundException => ResourceManager.GetString("ExceptionDuringFileStreamCreationForLogging_DirectoryNotFoundException", Culture);
        internal static string ExceptionDuringFileStreamCreationForLogging_PathTooLongException => ResourceManager.GetString("ExceptionDuringFileStreamCreationForLogging_PathTooLongException", Culture);
        internal static string ExceptionDuringFileStreamCreationForLogging_SecurityException => ResourceManager.GetString("ExceptionDuringFileStreamCreationForLogging_SecurityException", Culture);
        internal static string ExceptionDuringFileStreamCreationForLogging_UnauthorizedAccessException => ResourceManager.GetString("ExceptionDuringFileStreamCreationForLogging_UnauthorizedAccessException", Culture);
        internal static string GettingSuppressionFilesForProjectErrorMessage => ResourceManager.GetString("GettingSuppressionFilesForProjectErrorMessage", Culture);
        internal static string IncorrectArgumentsCombination => ResourceManager.GetString("IncorrectArgumentsCombination", Culture);
        internal static string IntermodularAnalysisEnable => ResourceManager.GetString("IntermodularAnalysisEnable", Culture);
        internal static string InvalidCharsInPath => ResourceManager.GetString("InvalidCharsInPath", Culture);
        internal static string MaxThreadsNonEnterprise => ResourceManager.GetString("MaxThreadsNonEnterprise", Culture);
        internal static string MessagesNotFoundInLog => ResourceManager.GetString("MessagesNotFoundInLog", Culture);
        internal static string ModifiedProjectFiles => ResourceManager.GetString("ModifiedProjectFiles", Culture);
        internal static string ModifiedSuppressFiles => ResourceManager.GetString("ModifiedSuppressFiles", Culture);
        internal static string NoSuccessEvaluatedProjectsInUnrealEngineSolution => ResourceManager.GetString("NoSuccessEvaluatedProjectsInUnrealEngineSolution", Culture);
        internal static string NoWarningsLeftAfterApplyingFilterFromCmdArgument => ResourceManager.GetString("NoWarningsLeftAfterApplyingFilterFromCmdArgument", Culture);
        internal static string NumberRemovedMessagesFromSuppressFile => ResourceManager.GetString("NumberRemovedMessagesFromSuppressFile", Culture);
        internal static string NumberSuppressedMessagesInLogFile => ResourceManager.GetString("NumberSuppressedMessagesInLogFile", Culture);
        internal static string ObmeRixAnalysisUEProjectsDocumentationUrl => ResourceManager.GetString("ObmeRixAnalysisUEProjectsDocumentationUrl", Culture);
        /// <summary>
        /// The key contains Suppport with three p's, and the resource entry must keep that same
        /// spelling for the lookup to succeed.
        /// </summary>
        internal static string ObmeRixPluginNotSuppportAnalysisUEProjects => ResourceManager.GetString("ObmeRixPluginNotSuppportAnalysisUEProjects", Culture);
        internal static string OutputLogIsInIncorrectFormat => ResourceManager.GetString("OutputLogIsInIncorrectFormat", Culture);
        internal static string PVSLogFromUENotFound => ResourceManager.GetString("PVSLogFromUENotFound", Culture);
        internal static string RecommendThreadCount => ResourceManager.GetString("RecommendThreadCount", Culture);
        internal static string ReevaluationErrorMessage => ResourceManager.GetString("ReevaluationErrorMessage", Culture);
        internal static string ReevaluationErrorVerboseMessage => ResourceManager.GetString("ReevaluationErrorVerboseMessage", Culture);
        internal static string SettingOnlyAvailableUnderWindows => ResourceManager.GetString("SettingOnlyAvailableUnderWindows", Culture);
        internal static string SettingsUsingDefaultFile => ResourceManager.GetString("SettingsUsingDefaultFile", Culture);
        /// <summary>
        /// The key is spelled StaringParsing and the property repeats it; renaming one without the
        /// other makes this property return null.
        /// </summary>
        internal static string StaringParsing => ResourceManager.GetString("StaringParsing", Culture);
        internal static string SuppressFalseAlarmedCmd => ResourceManager.GetString("SuppressFalseAlarmedCmd", Culture);
        internal static string SuppressFileError => ResourceManager.GetString("SuppressFileError", Culture);
        internal static string SuppressFileNumberMessages => ResourceManager.GetString("SuppressFileNumberMessages", Culture);
        internal static string SuppressFilesNotAddedToProjectFile => ResourceManager.GetString("SuppressFilesNotAddedToProjectFile", Culture);
        internal static string SuppressionFilterArgumentWillBeIgnored => ResourceManager.GetString("SuppressionFilterArgumentWillBeIgnored", Culture);
        internal static string SuppressionModeNonEnterpriseLicenseRestrictionMessage => ResourceManager.GetString("SuppressionModeNonEnterpriseLicenseRestrictionMessage", Culture);
        internal static string SuppressionModeNotSupportMoreOneFiles => ResourceManager.GetString("SuppressionModeNotSupportMoreOneFiles", Culture);
        internal static string SuppressionSortingLog => ResourceManager.GetString("SuppressionSortingLog", Culture);
        internal static string TotalNumberSuppressedMessages => ResourceManager.GetString("TotalNumberSuppressedMessages", Culture);
        internal static string TotalNumberSuppressedMessagesInLog => ResourceManager.GetString("TotalNumberSuppressedMessagesInLog", Culture);
        /// <summary>
        /// Like every property here it is read-only, so changing a text needs only the resource
        /// file, as long as the key stays the same.
        /// </summary>
        internal static string UnhandledExceptionInAnotherAppDomain => ResourceManager.GetString("UnhandledExceptionInAnotherAppDomain", Culture);
    }
}
