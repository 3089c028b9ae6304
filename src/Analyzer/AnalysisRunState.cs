/*
 * Exit-status values for an analysis run. They can be combined as bit flags because each distinct
 * status is its own power of two. For example, a run that found issues and also had some files
 * fail reports 8 | 16 = 24. Each Description attribute carries the message text for its status.
 * The members after FilteringSanitization are aliases that all equal GeneralException's value of
 * 2, so a combined status cannot show which of them occurred.
 */
using System;
using System.ComponentModel;

namespace BelraVex.ObmeRix.Analyzer;

[Flags]
[Serializable]
public enum AnalysisRunState
{
    [Description("Analysis was successfully completed, no issues were found in the source code;")]
    Success = 0,

    [Description("Incorrect or out-of-date analyzer license;")]
    IncorrectLicense = 1,

    [Description("General error in the analyzer's operation. This includes missed command-line arguments, invalid solution or project specified for analysis, an error inside the analyzer, etc. If an error message is followed by a stack trace, please help us improve the analyzer by sending it to us;")]
    GeneralException = 2,

    [Description("Indicates that analyzer license will expire in less than a month. This is an information exit status, you can ignore it and continue using the analyzer with the current license;")]
    LicenseRenewal = 4,

    [Description("Some issues were found in the source code;")]
    AnalysisDiff = 8,

    [Description("The analysis of some source files failed; the others were analyzed;")]
    AnalysisFailures = 16,

    [Description("Warnings were filtered out of the report;")]
    FilteringSanitization = 32,

    /// <summary>
    /// Seven names share the value 2. Enum.ToString on 2 may return any of them, and a switch can
    /// have a case for only one.
    /// </summary>
    FilesFail = GeneralException,

    IncorrectArguments = GeneralException,

    FileNotFound = GeneralException,

    IncorrectConfiguration = GeneralException,

    InvalidSolutionOrProject = GeneralException,

    IncorrectExtension = GeneralException,

    SuppressionError = GeneralException,
}
