/*
 * Moves one suppress file's messages between disk and a DataTable, in XML through a DataSet or in
 * JSON through Newtonsoft.Json, chosen by the file's extension. Load resets every field, records
 * the file's write time, reads the rows and either the primary mark and version (XML info row) or
 * the JSON fields. Any read error sets a failure flag that makes Save do nothing. Save writes only
 * after a change, sorts the rows, then writes or deletes the file and records the new write time
 * so that Status compares against its own write.
 */
namespace BelraVex.ObmeRix.Suppression
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using BelraVex.ObmeRix.Analyzer;
    using BelraVex.ObmeRix.CommonTypes;
    using Newtonsoft.Json;

    /// <summary>
    /// The messages of one suppress file, in the XML form (AnalyzerResources.ExtensionSuppressFile)
    /// or the JSON form (.suppress.json), with its primary mark. A file that cannot be read is
    /// never written over.
    /// </summary>
    public class ProjectDataTable
    {
        /// <summary>
        /// Written into every saved file and used when an XML file has no info row; Load rejects
        /// any file whose version is larger.
        /// </summary>
        public const int CurrentVersion = 1;
        internal const string MessagesTableName = "SuppressedMessage";
        private const string InfoTableName = "SuppressFileInfo";
        private const string VersionColumn = "Version";
        private const string PrimaryColumn = "Primary";

        /// <summary>
        /// UTC write time seen at the last Load or Save, DateTime.MinValue when no file existed;
        /// Status compares it with the current write time.
        /// </summary>
        private DateTime _loadedWriteTime;
        /// <summary>
        /// Set when the last Load could not read the file; Save then returns None, so the empty
        /// table left in memory is not written out.
        /// </summary>
        private bool _loadFailed;

        internal ProjectDataTable(string suppressFilePath)
        {
            SuppressFilePath = suppressFilePath;
        }

        public string SuppressFilePath { get; }

        /// <summary>
        /// Load and its failure paths assign a new table rather than clearing this one, so a
        /// reference taken before Load still points to the old rows.
        /// </summary>
        public DataTable Messages { get; private set; } = MessageBaseExtensions.ManufactureProjectTable();

        public bool IsModified { get; set; }

        public bool IsPrimary { get; private set; }

        /// <summary>OutOfDate once the file on disk changed after it was read.</summary>
        internal TableStatus Status =>
            GetWriteTime() == _loadedWriteTime ? TableStatus.UpToDate : TableStatus.OutOfDate;

        private bool IsJson => SuppressFilePath.EndsWith(SuppressionUtils.JsonSuppressFileExtension, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A missing file gives MinValue, so a file deleted by Save stays UpToDate, and a file
        /// created after loading a missing one reads as OutOfDate.
        /// </summary>
        private DateTime GetWriteTime() => File.Exists(SuppressFilePath) ? File.GetLastWriteTimeUtc(SuppressFilePath) : DateTime.MinValue;

        public void UpdatePrimarySuppressFileMark(bool isPrimary)
        {
            // Only a real change sets IsModified, so passing the current mark does not force a
            // write.
            if (IsPrimary != isPrimary)
            {
                IsPrimary = isPrimary;
                IsModified = true;
            }
        }

        /// <summary>
        /// Reads the file; a missing file gives an empty table. A file of a newer version throws
        /// MismatchVersionException; any other failure is given to onError, and the table stays
        /// empty and is not saved.
        /// </summary>
        internal void Load(Action<string, Exception> onError)
        {
            // Every field is reset first, so reloading the same object keeps no rows, mark or
            // failure from the previous load.
            Messages = MessageBaseExtensions.ManufactureProjectTable();
            IsModified = false;
            IsPrimary = false;
            _loadFailed = false;
            _loadedWriteTime = GetWriteTime();
            // A missing file is not a failure: the table stays empty and a later Save may create
            // the file.
            if (!File.Exists(SuppressFilePath))
                return;

            int version;
            try
            {
                if (IsJson)
                    version = LoadJson();
                else
                    version = LoadXml();
            }
            catch (Exception e)
            {
                // Rows read before the error are dropped along with the partly filled table.
                _loadFailed = true;
                Messages = MessageBaseExtensions.ManufactureProjectTable();
                onError(e.Message, e);
                return;
            }

            // The rows are read before the version is checked and are then thrown away; e.g. a
            // file of version 2 against CurrentVersion 1 throws to the caller instead of going to
            // onError.
            if (version > CurrentVersion)
            {
                _loadFailed = true;
                Messages = MessageBaseExtensions.ManufactureProjectTable();
                throw new MismatchVersionException(
                    $"The suppress file '{SuppressFilePath}' has version {version}, this analyzer reads up to version {CurrentVersion}.");
            }
        }

        private int LoadXml()
        {
            // The DataSet name becomes the XML root element, the same one SaveXml writes; ReadXml
            // fills the added tables by name, and with IgnoreSchema it drops data matching no
            // table or column.
            var dataSet = new DataSet(nameof(SuppressedMessages));
            DataTable info = CreateInfoTable();
            dataSet.Tables.Add(Messages);
            dataSet.Tables.Add(info);
            try
            {
                dataSet.ReadXml(SuppressFilePath, XmlReadMode.IgnoreSchema);
            }
            finally
            {
                // Runs even when reading throws, because a DataTable can belong to only one
                // DataSet and Messages must stay usable afterwards.
                dataSet.Tables.Clear();
            }

            DataRow infoRow = info.Rows.Cast<DataRow>().FirstOrDefault();
            // A missing info row or a Primary value that is not a bool reads as not primary; a
            // missing Version reads as CurrentVersion.
            IsPrimary = infoRow != null && infoRow[PrimaryColumn] is bool primary && primary;
            return infoRow?[VersionColumn] is int version ? version : CurrentVersion;
        }

        private int LoadJson()
        {
            // A JSON document of just null is treated as an empty file; a missing "version" keeps
            // the CurrentVersion default of the property.
            var file = JsonConvert.DeserializeObject<SuppressedMessages>(File.ReadAllText(SuppressFilePath))
                ?? new SuppressedMessages();
            IsPrimary = file.Primary;
            foreach (var message in file.Messages ?? new List<SuppressedMessage>())
            {
                DataRow row = Messages.NewRow();
                row[nameof(ProjectDataColumnNames.FileName)] = message.FileName ?? string.Empty;
                row[nameof(ProjectDataColumnNames.ErrorCode)] = message.ErrorCode ?? string.Empty;
                row[nameof(ProjectDataColumnNames.Message)] = message.Message ?? string.Empty;
                row[nameof(ProjectDataColumnNames.CodePrev)] = message.CodePrev;
                row[nameof(ProjectDataColumnNames.CodeCurrent)] = message.CodeCurrent;
                row[nameof(ProjectDataColumnNames.CodeNext)] = message.CodeNext;
                // Projects share one column joined by '|', e.g. ["A","B"] becomes "A|B"; SaveJson
                // splits it again without empty entries, so an empty list round-trips.
                row[nameof(ProjectDataColumnNames.Projects)] = string.Join("|", message.Projects ?? new List<string>());
                Messages.Rows.Add(row);
            }

            return file.Version;
        }

        private static DataTable CreateInfoTable()
        {
            var info = new DataTable(InfoTableName);
            info.Columns.Add(VersionColumn, typeof(int));
            info.Columns.Add(PrimaryColumn, typeof(bool));
            return info;
        }

        /// <summary>
        /// Writes a modified table: sorted unless sorting is turned off. An empty table of a file
        /// that exists and is not primary deletes the file. Gives what happened to the file.
        /// </summary>
        internal SaveResult Save()
        {
            // Nothing changed, or the file could not be read: the file is left as it is.
            if (!IsModified || _loadFailed)
                return SaveResult.None;

            IsModified = false;
            // A primary file is kept even when empty so its mark survives; an empty, non-primary
            // table with no file on disk falls through and is written.
            if (Messages.Rows.Count == 0 && !IsPrimary && File.Exists(SuppressFilePath))
            {
                File.Delete(SuppressFilePath);
                _loadedWriteTime = GetWriteTime();
                return SaveResult.Deleted;
            }

            var rows = Messages.Rows.Cast<DataRow>().ToList();
            // Ordinal keys put "B.cs" before "a.cs"; rows equal in file, code and message are
            // ordered by CodeCurrent as a number.
            if (!SuppressionBaseHelper.IsDisableSuppressFileSorting)
                rows = rows.OrderBy(r => (string)r[nameof(ProjectDataColumnNames.FileName)], StringComparer.Ordinal)
                    .ThenBy(r => (string)r[nameof(ProjectDataColumnNames.ErrorCode)], StringComparer.Ordinal)
                    .ThenBy(r => (string)r[nameof(ProjectDataColumnNames.Message)], StringComparer.Ordinal)
                    .ThenBy(r => (uint)r[nameof(ProjectDataColumnNames.CodeCurrent)])
                    .ToList();

            // GetFullPath gives a bare file name its directory; CreateDirectory does nothing when
            // the folder exists.
            string directory = Path.GetDirectoryName(Path.GetFullPath(SuppressFilePath));
            Directory.CreateDirectory(directory);
            if (IsJson)
                SaveJson(rows);
            else
                SaveXml(rows);

            // Taken after writing, so this object's own write leaves Status UpToDate.
            _loadedWriteTime = GetWriteTime();
            return SaveResult.Saved;
        }

        private void SaveXml(List<DataRow> rows)
        {
            // Clone copies only the columns; ImportRow adds the rows in sorted order without
            // changing the order of Messages.
            DataTable sorted = Messages.Clone();
            foreach (DataRow row in rows)
                sorted.ImportRow(row);
            DataTable info = CreateInfoTable();
            info.Rows.Add(CurrentVersion, IsPrimary);

            var dataSet = new DataSet(nameof(SuppressedMessages));
            dataSet.Tables.Add(info);
            dataSet.Tables.Add(sorted);
            dataSet.WriteXml(SuppressFilePath, XmlWriteMode.IgnoreSchema);
            dataSet.Tables.Clear();
        }

        private void SaveJson(List<DataRow> rows)
        {
            // Builds the JSON shape that LoadJson reads back, with the version always set to
            // CurrentVersion.
            var file = new SuppressedMessages
            {
                Version = CurrentVersion,
                Primary = IsPrimary,
                Messages = rows.Select(r => new SuppressedMessage
                {
                    FileName = (string)r[nameof(ProjectDataColumnNames.FileName)],
                    ErrorCode = (string)r[nameof(ProjectDataColumnNames.ErrorCode)],
                    Message = (string)r[nameof(ProjectDataColumnNames.Message)],
                    CodePrev = (uint)r[nameof(ProjectDataColumnNames.CodePrev)],
                    CodeCurrent = (uint)r[nameof(ProjectDataColumnNames.CodeCurrent)],
                    CodeNext = (uint)r[nameof(ProjectDataColumnNames.CodeNext)],
                    Projects = ((r[nameof(ProjectDataColumnNames.Projects)] as string) ?? string.Empty)
                        .Split('|', StringSplitOptions.RemoveEmptyEntries).ToList(),
                }).ToList(),
            };
            File.WriteAllText(SuppressFilePath, JsonConvert.SerializeObject(file, Formatting.Indented));
        }

        /// <summary>
        /// Tells the caller whether Save wrote the file, deleted it, or left it untouched.
        /// </summary>
        internal enum SaveResult
        {
            None,
            Saved,
            Deleted,
        }

        /// <summary>
        /// JSON root: "version", "primary" and the "messages" array.
        /// </summary>
        private sealed class SuppressedMessages
        {
            [JsonProperty("version")]
            public int Version { get; set; } = CurrentVersion;

            [JsonProperty("primary")]
            public bool Primary { get; set; }

            [JsonProperty("messages")]
            public List<SuppressedMessage> Messages { get; set; } = new List<SuppressedMessage>();
        }

        /// <summary>
        /// One JSON message; the three code values default to 0 and Projects to an empty list when
        /// the file omits them.
        /// </summary>
        private sealed class SuppressedMessage
        {
            [JsonProperty("fileName")]
            public string FileName { get; set; }

            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("codePrev")]
            public uint CodePrev { get; set; }

            [JsonProperty("codeCurrent")]
            public uint CodeCurrent { get; set; }

            [JsonProperty("codeNext")]
            public uint CodeNext { get; set; }

            [JsonProperty("projects")]
            public List<string> Projects { get; set; } = new List<string>();
        }
    }
}
