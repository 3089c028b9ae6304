using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.CommonTypes
{
	/// <summary>
	/// The tables of the XML report (.plog): the metadata table and the message table, and the
	/// conversions between their rows and ErrorInfo.
	/// </summary>
	public static class DataTableUtils
	{
		public const uint PlogVersion = 9;

		/// <summary>
		/// Message columns in their fixed order: XmlPlog reads Level (1), ErrorCode (3) and
		/// FalseAlarm (8) by position.
		/// </summary>
		private static readonly (string Name, Type Type, object Default)[] _messageColumns =
		{
			("Analyzer", typeof(int), 0),
			("Level", typeof(uint), 0u),
			("CWECode", typeof(uint), 0u),
			("ErrorCode", typeof(string), string.Empty),
			("Message", typeof(string), string.Empty),
			("FileName", typeof(string), string.Empty),
			("Line", typeof(int), 0),
			("Favorite", typeof(bool), false),
			("FalseAlarm", typeof(bool), false),
			("Retired", typeof(bool), false),
			("SastId", typeof(string), string.Empty),
			("CodePrev", typeof(uint), 0u),
			("CodeCurrent", typeof(uint), 0u),
			("CodeNext", typeof(uint), 0u),
			("Positions", typeof(SourceFilePositions), null),
			("Projects", typeof(string), string.Empty),
			("AnalyzedSourceFiles", typeof(string), string.Empty),
			("TrialMode", typeof(bool), false),
		};

		/// <summary>The message-table key; GetPrimaryKey gives the values in this order.</summary>
		private static readonly string[] _primaryKeyColumns = { "Analyzer", "Level", "CWECode", "ErrorCode", "SastId", "Message", "FileName", "Line" };

		static DataTableUtils()
		{
			// The position list is the one column of a type of this program; DataSet.ReadXml
			// reads only the types it is told are allowed.
			var allowed = AppContext.GetData("System.Data.DataSetDefaultAllowedTypes") as Type[] ?? Array.Empty<Type>();
			if (!allowed.Contains(typeof(SourceFilePositions)))
				AppContext.SetData("System.Data.DataSetDefaultAllowedTypes", allowed.Append(typeof(SourceFilePositions)).ToArray());
		}

		/// <summary>
		/// Gives an empty message table its columns and key, and the metadata table (when given)
		/// its columns.
		/// </summary>
		public static void CreateEVBENORDataTable(this DataTable messages, DataTable meta, DataView view)
		{
			messages.TableName = DataTableNames.MessageTableName;
			foreach (var (name, type, def) in _messageColumns)
			{
				var column = messages.Columns.Add(name, type);
				if (def != null)
					column.DefaultValue = def;
			}
			messages.PrimaryKey = _primaryKeyColumns.Select(c => messages.Columns[c]).ToArray();
			if (view != null)
				view.Sort = "Level, ErrorCode, FileName, Line";

			if (meta != null)
			{
				meta.TableName = DataTableNames.MetaTableName;
				meta.Columns.Add("SolutionPath", typeof(string));
				meta.Columns.Add("SolutionVersion", typeof(string));
				meta.Columns.Add("PlogVersion", typeof(uint));
				meta.Columns.Add("ModificationDate", typeof(DateTime));
			}
		}

		public static object[] GetPrimaryKey(ErrorInfo error) => new object[]
		{
			(int)error.AnalyzerType, error.Level, error.CweId, error.ErrorCode ?? string.Empty, error.SastId ?? string.Empty,
			error.Message ?? string.Empty, error.FileName ?? string.Empty, error.LineNumber
		};

		/// <summary>
		/// Adds the warning as a row and gives true; a warning whose key is already in the table
		/// gives false and only adds its projects to that row. A suppressed copy of a row that
		/// is not suppressed goes to suppressOnly, so that the side files still list it.
		/// </summary>
		public static bool AppendErrorInfoToDataTable(DataTable table, ErrorInfo error, DataTable falseAlarms, DataTable suppressOnly)
		{
			DataRow row = table.Rows.Find(GetPrimaryKey(error));
			if (row == null)
			{
				table.Rows.Add(FillRow(table.NewRow(), error));
				if (error.FalseAlarmMark && falseAlarms != null)
					falseAlarms.Rows.Add(FillRow(falseAlarms.NewRow(), error));
				return true;
			}

			var projects = new SortedSet<string>(SplitList(row["Projects"]));
			projects.UnionWith(error.ProjectNames.Where(p => !string.IsNullOrEmpty(p)));
			row["Projects"] = string.Join("|", projects);
			if (error.IsRetired && !(bool)row["Retired"] && suppressOnly != null && suppressOnly.Rows.Find(GetPrimaryKey(error)) == null)
				suppressOnly.Rows.Add(FillRow(suppressOnly.NewRow(), error));
			return false;
		}

		private static DataRow FillRow(DataRow row, ErrorInfo error)
		{
			row["Analyzer"] = (int)error.AnalyzerType;
			row["Level"] = error.Level;
			row["CWECode"] = error.CweId;
			row["ErrorCode"] = error.ErrorCode ?? string.Empty;
			row["Message"] = error.Message ?? string.Empty;
			row["FileName"] = error.FileName ?? string.Empty;
			row["Line"] = error.LineNumber;
			row["Favorite"] = error.Favorite;
			row["FalseAlarm"] = error.FalseAlarmMark;
			row["Retired"] = error.IsRetired;
			row["SastId"] = error.SastId ?? string.Empty;
			row["CodePrev"] = error.CodePrev;
			row["CodeCurrent"] = error.CodeCurrent;
			row["CodeNext"] = error.CodeNext;
			row["Positions"] = new SourceFilePositions(error.Positions.ToList());
			row["Projects"] = error.GetProjectsString();
			row["AnalyzedSourceFiles"] = string.Join("|", error.AnalyzedSourceFiles);
			row["TrialMode"] = error.TrialMode;
			return row;
		}

		private static IEnumerable<string> SplitList(object value) =>
			(value as string ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

		private static T Get<T>(DataRow row, string column, T def) =>
			row.Table.Columns.Contains(column) && row[column] is T value ? value : def;

		public static ErrorInfo ConvertDataRowtoErrorInfo(DataRow row)
		{
			string code = Get(row, "ErrorCode", string.Empty);
			return new ErrorInfo
			{
				// A report without the rule's group gives the group of the code's range.
				AnalyzerType = Get(row, "Analyzer", 0) is int type and not 0
					? (AnalyzerType)type
					: AnalyzerTypeUtils.GetAnalyzerType(code),
				Level = Get(row, "Level", 0u),
				CweId = Get(row, "CWECode", 0u),
				ErrorCode = code,
				Message = Get(row, "Message", string.Empty),
				FileName = Get(row, "FileName", string.Empty),
				LineNumber = Get(row, "Line", 0),
				Favorite = Get(row, "Favorite", false),
				FalseAlarmMark = Get(row, "FalseAlarm", false),
				IsRetired = Get(row, "Retired", false),
				SastId = Get(row, "SastId", string.Empty),
				CodePrev = Get(row, "CodePrev", 0u),
				CodeCurrent = Get(row, "CodeCurrent", 0u),
				CodeNext = Get(row, "CodeNext", 0u),
				Positions = Get<SourceFilePositions>(row, "Positions", null) is { } positions
					? new SourceFilePositions(positions.ToList())
					: new SourceFilePositions(),
				ProjectNames = new SortedSet<string>(SplitList(Get(row, "Projects", string.Empty))),
				AnalyzedSourceFiles = SplitList(Get(row, "AnalyzedSourceFiles", string.Empty)).ToList(),
				TrialMode = Get(row, "TrialMode", false),
			};
		}

		public static IEnumerable<ErrorInfo> TransformTableToList(this DataTable table) =>
			table.Rows.Cast<DataRow>().Select(ConvertDataRowtoErrorInfo).ToList();

		private static readonly Regex _projectWithTargetFramework = new Regex(@"^(?<name>.+?) \((?<framework>[^()]+)\)$", RegexOptions.Compiled);

		/// <summary>
		/// "Lib (net8.0)", the name of one target framework's build of a project, gives "Lib".
		/// </summary>
		public static bool TryGetProjectNameWithoutTargetingFramework(string projectName, out string projectNameWithoutTargetingFramework)
		{
			Match match = _projectWithTargetFramework.Match(projectName ?? string.Empty);
			projectNameWithoutTargetingFramework = match.Success ? match.Groups["name"].Value : projectName;
			return match.Success;
		}
	}
}
