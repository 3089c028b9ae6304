using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.CommonTypes;
using EvbenorReportsLibrary.AnalyzerReport;

namespace BelraVex.ObmeRix.Suppression
{
	/// <summary>
	/// The suppress files in use, each read once and kept as a table until saved. A warning is in a
	/// file when a row has its key (file name, code, normalised message, the three line hashes)
	/// and names its project or no project at all.
	/// </summary>
	public abstract class EVBENORMessageBase
	{
		private readonly Dictionary<string, ProjectDataTable> _tables = new(EnvironmentUtils.OSDependentPathComparer);
		private readonly List<string> _loadOrder = new();

		public event EventHandler<SuppressMessageErrorEventArgs> SuppressMessageError;
		public event EventHandler<ModifiedSuppressFileSavedEventArgs> ModifiedSuppressFileSaved;
		public event EventHandler<ExistsSuppressFileDeletedEventArgs> ExistsSuppressFileDeleted;

		/// <summary>
		/// How many files may be held at once; beyond it, the files read longest ago that hold no
		/// change are dropped (and read again when needed). 0 holds every file.
		/// </summary>
		public int MaxLoadedProjectsInMemoryCount { get; set; }

		protected abstract T Synchronized<T>(Func<T> action);

		private void Synchronized(Action action) => Synchronized(() => { action(); return true; });

		internal bool IsLoaded(string suppressPath) => Synchronized(() => _tables.ContainsKey(Path.GetFullPath(suppressPath)));

		private ProjectDataTable GetTable(string suppressPath)
		{
			string path = Path.GetFullPath(suppressPath);
			if (_tables.TryGetValue(path, out ProjectDataTable table)
				&& (table.IsModified || table.Status == TableStatus.UpToDate))
				return table;

			table ??= new ProjectDataTable(path);
			_tables[path] = table;
			_loadOrder.Remove(path);
			_loadOrder.Add(path);
			table.Load((message, exception) => OnError(path, message, exception));

			if (MaxLoadedProjectsInMemoryCount > 0)
			{
				foreach (string old in _loadOrder.Where(p => p != path && !_tables[p].IsModified).ToList())
				{
					if (_tables.Count <= MaxLoadedProjectsInMemoryCount)
						break;
					_tables.Remove(old);
					_loadOrder.Remove(old);
				}
			}

			return table;
		}

		private void OnError(string path, string message, Exception exception) =>
			SuppressMessageError?.Invoke(this, new SuppressMessageErrorEventArgs(path, message, exception));

		private static bool HasProject(DataRow row, string projectName, out List<string> projects)
		{
			projects = ((row[nameof(ProjectDataColumnNames.Projects)] as string) ?? string.Empty)
				.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
			return projects.Contains(projectName ?? string.Empty);
		}

		public ProjectDataTable GetSuppressFileTable(string suppressPath, string projectName, bool markSuppressFileAsPrimary) => Synchronized(() =>
		{
			ProjectDataTable table = GetTable(suppressPath);
			if (markSuppressFileAsPrimary)
				table.UpdatePrimarySuppressFileMark(true);
			return table;
		});

		/// <summary>
		/// With disableSync false, a matching row that names no project gets this project's name,
		/// and the file is saved with it.
		/// </summary>
		public bool ContainsMessage(string suppressPath, ErrorInfo error, string projectName, bool disableSync) => Synchronized(() =>
		{
			ProjectDataTable table = GetTable(suppressPath);
			DataRow row = table.Messages.Rows.Find(error.GetSuppressKey());
			if (row == null)
				return false;

			bool named = HasProject(row, projectName, out List<string> projects);
			if (projects.Count > 0 && !named && !string.IsNullOrEmpty(projectName))
				return false;

			if (!disableSync && projects.Count == 0 && !string.IsNullOrEmpty(projectName))
			{
				row[nameof(ProjectDataColumnNames.Projects)] = projectName;
				table.IsModified = true;
			}

			return true;
		});

		public void AddMessage(string suppressPath, ErrorInfo error, string projectName, bool markSuppressFileAsPrimary) => Synchronized(() =>
		{
			ProjectDataTable table = GetTable(suppressPath);
			if (markSuppressFileAsPrimary)
				table.UpdatePrimarySuppressFileMark(true);

			object[] key = error.GetSuppressKey();
			DataRow row = table.Messages.Rows.Find(key);
			if (row == null)
			{
				row = table.Messages.NewRow();
				for (int i = 0; i < key.Length; i++)
					row[i] = key[i];
				row[nameof(ProjectDataColumnNames.Projects)] = projectName ?? string.Empty;
				table.Messages.Rows.Add(row);
				table.IsModified = true;
			}
			else if (!HasProject(row, projectName, out List<string> projects) && projects.Count > 0 && !string.IsNullOrEmpty(projectName))
			{
				projects.Add(projectName);
				row[nameof(ProjectDataColumnNames.Projects)] = string.Join("|", projects.OrderBy(p => p, StringComparer.Ordinal));
				table.IsModified = true;
			}
		});

		/// <summary>
		/// Takes the project's name off the warning's row; the row goes when no project is left
		/// on it.
		/// </summary>
		public void RemoveMessage(string suppressPath, ErrorInfo error, string projectName) => Synchronized(() =>
		{
			ProjectDataTable table = GetTable(suppressPath);
			DataRow row = table.Messages.Rows.Find(error.GetSuppressKey());
			if (row == null)
				return;

			if (HasProject(row, projectName, out List<string> projects) && projects.Count > 1)
			{
				projects.Remove(projectName);
				row[nameof(ProjectDataColumnNames.Projects)] = string.Join("|", projects);
			}
			else
			{
				table.Messages.Rows.Remove(row);
			}

			table.IsModified = true;
		});

		/// <summary>
		/// Removes the rows whose key is not in keyedLog (a ManufactureProjectTable of the report's
		/// warnings) and gives their count.
		/// </summary>
		public int RemoveNotExistsMessages(string suppressPath, DataTable keyedLog) => Synchronized(() =>
		{
			ProjectDataTable table = GetTable(suppressPath);
			int keyLength = table.Messages.PrimaryKey.Length;
			var stale = table.Messages.Rows.Cast<DataRow>()
				.Where(row => keyedLog.Rows.Find(row.ItemArray.Take(keyLength).ToArray()) == null)
				.ToList();
			foreach (DataRow row in stale)
				table.Messages.Rows.Remove(row);
			if (stale.Count > 0)
				table.IsModified = true;
			return stale.Count;
		});

		public void SetModifiedSuppressFile(string suppressPath) => Synchronized(() => { GetTable(suppressPath).IsModified = true; });

		public List<InternalSuppressMessage> GetUniqueMessages(string suppressPath) => Synchronized(() =>
			GetTable(suppressPath).Messages.Rows.Cast<DataRow>()
				.Select(row => new InternalSuppressMessage(
					(string)row[nameof(ProjectDataColumnNames.FileName)],
					(string)row[nameof(ProjectDataColumnNames.ErrorCode)],
					(string)row[nameof(ProjectDataColumnNames.Message)],
					(uint)row[nameof(ProjectDataColumnNames.CodePrev)],
					(uint)row[nameof(ProjectDataColumnNames.CodeCurrent)],
					(uint)row[nameof(ProjectDataColumnNames.CodeNext)]))
				.Distinct()
				.ToList());

		/// <summary>Reads the given files now, and again those that changed on disk.</summary>
		public void RefreshInterProjectCache(List<string> suppressPaths, IEnumerable<string> solutionSuppressFiles) => Synchronized(() =>
		{
			foreach (string path in suppressPaths.Concat(solutionSuppressFiles ?? Enumerable.Empty<string>()).Distinct(EnvironmentUtils.OSDependentPathComparer))
				GetTable(path);
		});

		public void SaveAllProjects() => Synchronized(() =>
		{
			foreach (ProjectDataTable table in _tables.Values.ToList())
			{
				try
				{
					switch (table.Save())
					{
						case ProjectDataTable.SaveResult.Saved:
							ModifiedSuppressFileSaved?.Invoke(this, new ModifiedSuppressFileSavedEventArgs(table.SuppressFilePath));
							break;
						case ProjectDataTable.SaveResult.Deleted:
							ExistsSuppressFileDeleted?.Invoke(this, new ExistsSuppressFileDeletedEventArgs(table.SuppressFilePath));
							break;
					}
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException)
				{
					OnError(table.SuppressFilePath, e.Message, e);
				}
			}
		});
	}

	/// <summary>The message base for analysis threads: one call at a time.</summary>
	public class SynchronousEVBENORMessageBase : EVBENORMessageBase
	{
		private readonly object _sync = new();

		protected override T Synchronized<T>(Func<T> action)
		{
			lock (_sync)
			{
				return action();
			}
		}
	}
}
