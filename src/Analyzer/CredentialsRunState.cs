/*
 * Exit statuses for a license-credentials update. They are power-of-two flags, so several can be
 * reported together; for example, invalid info plus bad arguments gives 1 | 4 = 5. Success is 0,
 * meaning no flag is set.
 */
using System;
using System.ComponentModel;

namespace BelraVex.ObmeRix.Analyzer;

[Flags]
[Serializable]
public enum CredentialsRunState
{
    [Description("License information was successfully updated;")]
    Success = 0,

    [Description("Entered license information is not valid;")]
    IncorrectLicenseInfo = 1,

    [Description("General (nonspecific) error in the analyzer's operation, a possible handled exception. Usually, this means an error inside the analyzer and is followed by a stack trace. If you encounter this error, please help us improve the analyzer by sending it to us;")]
    GeneralException = 2,

    [Description("Some of the command line arguments passed to the tool were incorrect;")]
    IncorrectArguments = 4,

    [Description("Expired analyzer license;")]
    ExpiredLicense = 8,
}
