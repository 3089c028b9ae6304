/*
 * Help-text constants for the logging options, held in a readonly struct that has only const
 * members and so carries no instance data.
 */
namespace BelraVex.ObmeRix;

public readonly struct LoggingSystemNamesDescriptions
{
    public const string EnableLoggingDescription = "[FILE] Enables logging system and specifies path to the output JSON log file.";

    public const string LoggingCategoriesDescription = "";

    /// <summary>
    /// The pieces are joined with + into a single compile-time constant. Each piece except the last
    /// ends with a space so the words do not run together.
    /// </summary>
    public const string LoggingOptionsDescription = "[OPTIONS] Specifies logging options. " +
        "Available options: " +
        "skip-sensitive - Skips sensitive information when writing logs. Sensitive data, such as environment variables, will be masked. " +
        "dump-intermediate-files - Saves intermediate analyzer files. The utility won't delete intermediate files such as preprocessed source files, cfg-files, obmerix core execution logs, etc. " +
        "embed-runs - Embeds logs from individual obmerix analyzer cores into the output log.";
}
