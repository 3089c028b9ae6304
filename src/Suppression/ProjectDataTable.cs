/*
 * Declares the column set of a project data table, with per-column type and default via
 * ProjectMetaData, a suppression callback type and a table status flag.
 */
namespace BelraVex.ObmeRix.Suppression
{
    public enum ProjectDataColumnNames
    {
        [ProjectMetaData(DataColumnType = typeof(string), DefaultValue = "")]
        FileName,
        [ProjectMetaData(DataColumnType = typeof(string), DefaultValue = "")]
        ErrorCode,
        [ProjectMetaData(DataColumnType = typeof(string), DefaultValue = "")]
        Message,
        /// <summary>
        /// The three Code columns are uint with default 0, unlike the string columns, whose default
        /// is "".
        /// </summary>
        [ProjectMetaData(DataColumnType = typeof(uint), DefaultValue = 0)]
        CodePrev,
        [ProjectMetaData(DataColumnType = typeof(uint), DefaultValue = 0)]
        CodeCurrent,
        [ProjectMetaData(DataColumnType = typeof(uint), DefaultValue = 0)]
        CodeNext,
        /// <summary>
        /// Projects is the only column flagged OptionalColumn.
        /// </summary>
        [ProjectMetaData(DataColumnType = typeof(string), DefaultValue = "", OptionalColumn = true)]
        Projects,
    }

    /// <summary>
    /// Handlers return a bool to the raiser.
    /// </summary>
    public delegate bool SuppressErrorCallbackHandler(
        object sender, SuppressMessageErrorEventArgs e
    );

    internal enum TableStatus
    {
        UpToDate,
        OutOfDate,
    }
}
