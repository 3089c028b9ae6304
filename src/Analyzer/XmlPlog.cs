/*
 * Records analyzer messages in DataTables and writes them as XML with an embedded schema when
 * analysis ends. AddError hands each message to DataTableUtils together with the main table and
 * the suppressed-only table. WritePlog fills a one-row metadata table, splits rows on the Retired
 * flag, derives the run state and writes the main file. It then writes either retired-only and
 * all-messages companion files, or the files that SaveFilteredOutMessages chooses by saving mode.
 */
namespace BelraVex.ObmeRix.Analyzer;

using CommonTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Core;

public class XmlPlog : Plog, IDisposable
{
	private readonly DataTable _solutionPathTable;
	private readonly DataTable _allMessages;
	private readonly DataTable _supressOnly;

	public XmlPlog(ApplicationSettings settings, System.Threading.CancellationToken cancellationToken) : base(settings,
		cancellationToken)
	{
		_solutionPathTable = new DataTable();
		_allMessages = new DataTable();
		var falseAlarmTable = new DataTable();
		_supressOnly = new DataTable();

		DataTableUtils.CreateEVBENORDataTable(_allMessages, _solutionPathTable, _allMessages.DefaultView);
		DataTableUtils.CreateEVBENORDataTable(_supressOnly, falseAlarmTable, _supressOnly.DefaultView);
		StartWatcher();
	}

	public override bool AddError(ErrorInfo error) =>
		DataTableUtils.AppendErrorInfoToDataTable(_allMessages, error, null, _supressOnly);

	/// <summary>
	/// Retired and FalseAlarm are cleared on the given rows themselves, so the source tables change
	/// too and rows must be sorted into lists before saving. The metadata table is copied because a
	/// DataTable can belong to only one DataSet.
	/// </summary>
	private void SavePlog(string path, List<DataRow> collection)
	{
		var table = new DataTable();
		DataTableUtils.CreateEVBENORDataTable(table, null, table.DefaultView);
		foreach (var row in collection)
		{
			row["Retired"] = false;
			row["FalseAlarm"] = false;
			table.ImportRow(row);
		}

		var dataSet = new DataSet();
		var solutionPathTable = _solutionPathTable.Copy();
		dataSet.Tables.Add(solutionPathTable);
		dataSet.Tables.Add(table);
		dataSet.AcceptChanges();
		dataSet.WriteXml(path, XmlWriteMode.WriteSchema);
		dataSet.Tables.Clear();
	}

	/// <summary>
	/// Example: AllFilteredOutMessages collects the retired rows of the main table, every
	/// suppressed-only row and the false-alarm rows, then writes three files. OnlyFalseAlarms
	/// collects and writes only the false-alarm file. Distinct drops a second copy of a row that is
	/// both retired and a false alarm, because both lists hold the same DataRow.
	/// </summary>
	public void SaveFilteredOutMessages(string plogPath, AnalyzerOptions options)
	{
		var LogDirecoryName = Path.GetDirectoryName(plogPath);
		var LogFileNameWithoutExt = Path.GetFileNameWithoutExtension(plogPath);
		var LogExt = Path.GetExtension(plogPath);

		string CreatePath(string mode) => Path.Combine(LogDirecoryName, LogFileNameWithoutExt + mode + LogExt);

		List<DataRow> suppressedRows = [];
		List<DataRow> unsuppressedRows = [];

		if (options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.OnlySuppressedMessages ||
		    options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.AllFilteredOutMessages ||
		    options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.SuppressedMessagesAndFalseAlarms)
		{
			foreach (DataRow row in _allMessages.Rows)
			{
				if ((bool)row["Retired"])
				{
					suppressedRows.Add(row);
				}
			}

			foreach (DataRow row in _supressOnly.Rows)
			{
				suppressedRows.Add(row);
			}
		}

		if (options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.OnlyFalseAlarms ||
		    options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.AllFilteredOutMessages ||
		    options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.SuppressedMessagesAndFalseAlarms)
		{
			foreach (DataRow row in _allMessages.Rows)
			{
				if ((bool)row["FalseAlarm"])
				{
					unsuppressedRows.Add(row);
				}
			}
		}

		if (options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.OnlySuppressedMessages ||
		    options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.AllFilteredOutMessages)
		{
			var onlySuppressedMessagesPath = CreatePath(_OnlySuppressed);
			SavePlog(onlySuppressedMessagesPath, suppressedRows);
		}

		if (options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.OnlyFalseAlarms ||
		    options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.AllFilteredOutMessages)
		{
			var onlyUnsuppressedMessagesPath = CreatePath(_OnlyFalseAlarms);
			SavePlog(onlyUnsuppressedMessagesPath, unsuppressedRows);
		}

		if (options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.SuppressedMessagesAndFalseAlarms ||
		    options.FilteredOutMessagesSavingMode == FilteredOutMessagesSavingMode.AllFilteredOutMessages)
		{
			var suppressedMessagesAndFalseAlarmsPath = CreatePath(_SuppressedAndFalseAlarms);
			List<DataRow> SuppressedMessagesAndFalseAlarms = new(unsuppressedRows);
			SuppressedMessagesAndFalseAlarms.AddRange(suppressedRows);
			SuppressedMessagesAndFalseAlarms = SuppressedMessagesAndFalseAlarms.Distinct().ToList();

			SavePlog(suppressedMessagesAndFalseAlarmsPath, SuppressedMessagesAndFalseAlarms);
		}
	}

	public override AnalysisRunState WritePlog(string plogPath, string solutionPath, string toolsVersion,
		bool suppressAll, AnalyzerOptions options)
	{
		StopWatcher();
		FillMetadataTable(solutionPath, _settings, toolsVersion, options.UseSolutionDirAsSourceTreeRoot,
			options.IgnoreSolutionDirectoryAsSourceTreeRoot);

		List<DataRow> notCompletelySuppressedRows = new();
		List<DataRow> suppressedRows = new();
		// Rows with Retired set go to notCompletelySuppressedRows and the rest to suppressedRows,
		// which WriteAdditionalData and the state check use.
		foreach (DataRow row in _allMessages.Rows)
		{
			((bool)row["Retired"] ? notCompletelySuppressedRows : suppressedRows).Add(row);
		}

		WriteAdditionalData(suppressAll, suppressedRows, solutionPath);

		var shouldSavePlog = options.FilteredOutMessagesSavingMode != FilteredOutMessagesSavingMode.None;

		DataTable table;
		// When retired rows exist, the main file gets a fresh table holding only the other rows;
		// otherwise the main table itself is written.
		if (notCompletelySuppressedRows.Count > 0)
		{
			table = new DataTable();
			DataTableUtils.CreateEVBENORDataTable(table, null, table.DefaultView);
			_allMessages.Select("(Retired) <> true").CopyToDataTable(table, LoadOption.OverwriteChanges);
		}
		else
		{
			table = _allMessages;
		}

		var state = AnalysisRunState.Success;
		// This follows the same rule as the JSON report: false alarms and level 0 are skipped, and
		// a code like V3022 (3022 > 100) sets AnalysisDiff.
		if (suppressedRows.Count > 0)
		{
			//Set analysis sttate:
			foreach (var row in suppressedRows)
			{
				// Columns are read by position: 8 is taken as the false-alarm flag, 1 as the level
				// and 3 as the error code, so this depends on the column order set in
				// CreateEVBENORDataTable.
				if ((bool)row.ItemArray[8] || Convert.ToInt32(row.ItemArray[1]) == 0)
				{
					continue;
				}

				var errorCode = (string)row.ItemArray[3];
				if (string.IsNullOrWhiteSpace(errorCode))
				{
					continue;
				}
				int.TryParse(errorCode.TrimStart('V'), out var codeValue);
				if (codeValue > 100)
				{
					state = AnalysisRunState.AnalysisDiff;
					break;
				}
			}
		}

		var dataSet = new DataSet();
		dataSet.Tables.Add(_solutionPathTable);
		dataSet.Tables.Add(table);
		dataSet.WriteXml(plogPath, XmlWriteMode.WriteSchema);
		// Clearing detaches _solutionPathTable and the table so they can be added to the DataSets
		// built below. Adding a table that still belongs to another DataSet throws.
		dataSet.Tables.Clear();

		// Companion files are written here only when retired rows exist and the saving mode is
		// None. Every other case, including no retired rows at all, goes through
		// SaveFilteredOutMessages.
		if (notCompletelySuppressedRows.Count > 0 && !shouldSavePlog)
		{
			dataSet = new DataSet();
			dataSet.Tables.Add(_solutionPathTable);
			var shortTable = new DataTable();
			DataTableUtils.CreateEVBENORDataTable(shortTable, null, shortTable.DefaultView);
			_allMessages.Select("(Retired) = true").CopyToDataTable(shortTable, LoadOption.OverwriteChanges);
			dataSet.Tables.Add(shortTable);
			var pathSupress = Path.Combine(Path.GetDirectoryName(plogPath),
				Path.GetFileNameWithoutExtension(plogPath) + _OnlySuppressedMessages +
				Path.GetExtension(plogPath));
			dataSet.WriteXml(pathSupress, XmlWriteMode.WriteSchema);
			dataSet.Tables.Clear();

			dataSet = new DataSet();
			dataSet.Tables.Add(_solutionPathTable);
			dataSet.Tables.Add(_allMessages);

			// Prepare table with all messages & not suppressed
			foreach (DataRow row in notCompletelySuppressedRows)
			{
				// This runs after the retired-only file has been written from these rows, so that
				// the all-messages file lists them with Retired set to false.
				row["Retired"] = false;
			}

			var path = Path.Combine(Path.GetDirectoryName(plogPath),
				Path.GetFileNameWithoutExtension(plogPath) + _WithSuppressedMessages + Path.GetExtension(plogPath));
			dataSet.WriteXml(path, XmlWriteMode.WriteSchema);
			dataSet.Tables.Clear();

			notCompletelySuppressedRows.Clear();
			suppressedRows.Clear();
			// The main table is emptied once all files are written.
			_allMessages.Clear();
		}
		else
		{
			SaveFilteredOutMessages(plogPath, options);
		}

		return state;
	}

	private void WriteAdditionalData(bool suppressAll, List<DataRow> notSuppressedRows, string solutionPath)
	{
		// The conversion is lazy, so rows become ErrorInfo objects only as WriteAdditional
		// enumerates them.
		var _notSuppressedRows = notSuppressedRows.Cast<DataRow>().Select(row =>
			DataTableUtils.ConvertDataRowtoErrorInfo(row));

		WriteAdditional(suppressAll, _notSuppressedRows, solutionPath);
	}

	private void FillMetadataTable(string solutionPath, ApplicationSettings settings, string toolsVersion,
		bool useSolutionDirAsSourceTreeRoot,
		bool isExplicitlySetSourceTreeRoot = false)
	{
		// Only one metadata row is kept, and clearing first means repeated calls replace it rather
		// than add rows.
		_solutionPathTable.Rows.Clear();

		var solutionPathRow = _solutionPathTable.NewRow();
		var sourceTreeRoot = CommonTypes.SpecificCompilation.PathUtilsSpecific.GetActiveSourceTreeRoot(solutionPath, settings,
			useSolutionDirAsSourceTreeRoot , isExplicitlySetSourceTreeRoot);

		solutionPathRow["SolutionPath"] = PathUtils.TransformPathToRelative(solutionPath, sourceTreeRoot, true);
		solutionPathRow["SolutionVersion"] = toolsVersion;
		solutionPathRow["PlogVersion"] = 9u;
		solutionPathRow["ModificationDate"] = DateTime.UtcNow;

		_solutionPathTable.Rows.Add(solutionPathRow);
	}

	public void Dispose()
	{
		_solutionPathTable.Dispose();
		_allMessages.Dispose();
	}
}
