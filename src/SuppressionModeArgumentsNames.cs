/*
 * Command-line option names for a suppression mode. For each option there is a one-character short
 * name, a long name and usually a help text. Several short names differ only in case: p and P, r
 * and R, m and M, e and E. Their meaning therefore depends on the argument parser treating case as
 * significant.
 */
using BelraVex.ObmeRix.Analyzer;

namespace BelraVex.ObmeRix;

internal static class SuppressionModeArgumentsNames
{
    internal const char ConfigurationShortName = 'c';
    internal const string Configuration = "configuration";
    internal const string ConfigurationHelpText = "Project's build configuration to analyze.";

    internal const char PlatformShortName = 'p';
    internal const string Platform = "platform";
    internal const string PlatformHelpText = "Project's build platform to analyze.";

    internal const char TargetShortName = 't';
    internal const string Target = "target";
    internal const string TargetHelpText = "Solution (.sln) or project (.csproj) path to run analysis on.";

    internal const char AnalyzerReportShortName = 'R';
    internal const string AnalyzerReport = "analyzerReport";
    internal const string AnalyzerReportHelpText = "Path to analyzer report file.";

    internal const char SettingsShortName = 's';
    internal const string Settings = "settings";
    internal const string SettingsHelpText = "Path to the ObmeRix settings file.";

    internal const char ModeShortName = 'm';
    /// <summary>
    /// Mode, SuppressFilePattern, MarkAsPrimary, ErrorCodes, Files and Groups have no help-text
    /// constant here.
    /// </summary>
    internal const string Mode = "mode";

    internal const char MsBuildPropertiesShortName = 'b';
    internal const string MsBuildProperties = "msBuildProperties";
    /// <summary>
    /// The example joins two Name=Value properties with a vertical bar. The backslash is doubled in
    /// the C# literal so that the help text shows a single one.
    /// </summary>
    internal const string MsBuildPropertiesHelpText = "Set or override the specified MSBuild project-level properties. Use a vertical bar (|) to separate multiple properties: --msBuildProperties WarningLevel=2|OutDir=bin\\Debug";

    internal const char SuppressFilePatternShortName = 'P';
    internal const string SuppressFilePattern = "suppressFilePattern";

    internal const char MarkAsPrimaryShortName = 'M';
    internal const string MarkAsPrimary = "markAsPrimary";

    internal const char SuppressFilePathShortName = 'u';
    internal const string SuppressFilePath = "useSuppressFile";
    internal const string SuppressFilePathHelpText = "Path to suppress file to use.";

    internal const char SourceTreeRootShortName = 'e';
    internal const string SourceTreeRoot = "sourceTreeRoot";
    /// <summary>
    /// Each piece ends with a space, so the concatenated constant reads as continuous sentences.
    /// </summary>
    internal const string SourceTreeRootHelpText = "The root of a source tree. " +
        "ObmeRix will use this value to generate relative paths in its messages. " +
        "Setting this option will override the SourceTreeRoot value in ObmeRix settings.";

    internal const char ErrorCodesShortName = 'E';
    internal const string ErrorCodes = "errorCodes";

    internal const char FilesShortName = 'f';
    internal const string Files = "files";
    /// <summary>
    /// Separates several paths given to the files option. It is the same vertical bar that the
    /// MSBuild properties example uses.
    /// </summary>
    internal const char FilesSeparator = '|';

    internal const char GroupsShortName = 'g';
    internal const string Groups = "groups";

    internal const char ProgressShortName = 'r';
    internal const string Progress = "progress";
    internal const string ProgressHelpText = "Log progress to stdout.";

    internal const char LogForModifiedFilesShortName = 'l';
    internal const string LogForModifiedFiles = "logModifiedFiles";
    /// <summary>
    /// These interpolated strings are still constants because their only hole is the const
    /// Progress. The text reads --progress (-r), and renaming Progress updates it automatically.
    /// </summary>
    internal const string LogForModifiedFilesHelpText = "The paths to all modified project files and suppression files " +
                                        $"are written to the file passed with this flag. " +
                                        $"The same information is displayed in the console if " +
                                        $"the --{Progress} (-r) flag is specified.";

    /// <summary>
    /// LogCompilerErrors has only a long name, with no short name or help text.
    /// </summary>
    internal const string LogCompilerErrors = "logCompilerErrors";

    internal const char LicFileShortName = 'l';
    internal const string LicFile = "licFile";
    internal const string LicFileHelpText = "Path to the ObmeRix license file.";
}
