/*
 * Runs the suppression-file commands over one shared static message base: marking report messages
 * as suppressed, adding or removing them, filtering a report, counting, pruning and re-saving
 * suppress files. Each entry point first finds its suppress files. When isUnrealEngineSolution is
 * true, these are the command-line flag paths plus the solution items. Otherwise they are found
 * per project through SuppressionUtils, falling back to the flag paths when no project yields any.
 * Report messages are routed to projects by SortErrosForProjects, applied through _suppressionBase
 * and persisted with SaveAllProjects. A sticky ErrorWasEncountered flag is read at the end of each
 * command to report GeneralException instead of Success.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Exceptions;
using EvbenorReportsLibrary.AnalyzerReport;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Suppression;

namespace BelraVex.ObmeRix.Analyzer
{
	/// <summary>
	/// All members are static, so every caller in the process shares the message base, the caches
	/// and the error flag. _slnSuppressFiles is computed once, and nothing in this class clears it.
	/// </summary>
	internal static class SuppressionBaseHelper
	{
		/// <summary>
		/// The single message base used by every method here, so the tables it loads and the
		/// handlers attached to its events are shared by all entry points.
		/// </summary>
		private static readonly EVBENORMessageBase _suppressionBase = new SynchronousEVBENORMessageBase();
		/// <summary>
		/// Solution-item suppress files, filled by GetSuppressFilesFromSolution on its first call
		/// and returned unchanged afterwards, whatever targetPath later calls pass.
		/// </summary>
		private static IEnumerable<string> _slnSuppressFiles;
		/// <summary>
		/// Suppress file paths from the command line. Null is allowed and skipped. When
		/// isUnrealEngineSolution is true they are added next to the solution files; otherwise they
		/// are used only when no project produced a suppress path. They are also passed to
		/// SuppressionUtils.GetSuppressPaths for each project.
		/// </summary>
		public static IList<string> SuppressFileFromFlagPath { get; set; }

		/// <summary>
		/// SortSuppressedMessages sets this to false before marking files for saving; no other
		/// method in this class reads or writes it.
		/// </summary>
		public static bool IsDisableSuppressFileSorting;

		/// <summary>
		/// Project collection handed to SuppressionUtils.GetSuppressPaths for every project lookup;
		/// replacing it affects only lookups made afterwards.
		/// </summary>
		public static ProjectCollection ProjectCollection { get; set; } = MSBuildUtils.CreateProjectCollection();

		/// <summary>
		/// Set by the SuppressMessageError hook from the static constructor and by ProcessMessages
		/// on a MissingPrimaryKeyException, and nothing in this class sets it back to false. Once
		/// it is set, every entry point that reaches its final check reports GeneralException,
		/// including later commands in the same process.
		/// </summary>
		public static bool ErrorWasEncountered { get; private set; }

		/// <summary>
		/// Shared callback given to every TryLoadPlog call, so a malformed report is always logged
		/// with the same resource message and the exception text.
		/// </summary>
		private static readonly Action<Exception> _analyzerLogLoadingExceptionLogger = ex => EVBENORLogger.LogError(Resources.OutputLogIsInIncorrectFormat, ex.Message);

		/// <summary>
		/// Cache for MarkSuppressedMessages: the suppress paths found for a project and whether
		/// SuppressionUtils reported them loaded in the inter-project cache. Keys are project
		/// names, not paths, so two projects with the same name share one entry until
		/// ClearProjectNamesToSuppressPaths empties it.
		/// </summary>
		private static readonly ConcurrentDictionary<string, (IEnumerable<string> SuppressFiles, bool FilesLoaded)> _projectNamesToSuppressPaths = new();

		/// <summary>
		/// Runs before the class is first used, so the error hook is attached before any method can
		/// reach _suppressionBase.
		/// </summary>
		static SuppressionBaseHelper()
		{
			EventHandler<SuppressMessageErrorEventArgs> suppressMessageErrorHandler
				= new SuppressMessageErrorHandlerProvider(EVBENORLogger.LogError, EVBENORLogger.LogUniqueError).GetEventHandler();

			// Each SuppressMessageError raised by the base marks the run as failed first and is
			// then logged through the handler built from LogError and LogUniqueError.
			_suppressionBase.SuppressMessageError += (sender, e) =>
			{
				ErrorWasEncountered = true;
				suppressMessageErrorHandler(sender, e);
			};
		}

		/// <summary>
		/// Sets MaxLoadedProjectsInMemoryCount on the shared base to the given count, e.g. Init(8)
		/// sets it to 8.
		/// </summary>
		public static void Init(int threadCount) => _suppressionBase.MaxLoadedProjectsInMemoryCount = threadCount;

		/// <summary>
		/// MarkSuppressedMessages and RefreshInterProjectCache do not save, so callers use this to
		/// write whatever the base holds as changed.
		/// </summary>
		internal static void SaveAllChanges() => _suppressionBase.SaveAllProjects();

		/// <summary>
		/// Flattens the suppress paths of every project into one list, drops null and whitespace
		/// entries, and hands that list with the solution-item files to the base. ToList runs
		/// GetSuppressPaths for all projects at this point, so a project file that fails to load is
		/// logged here and contributes no paths.
		/// </summary>
		internal static void RefreshInterProjectCache(IEnumerable<(string ProjectPath, IDictionary<string, string> Properties)> projectProps
			, string targetPath)
		{
			_suppressionBase.RefreshInterProjectCache(projectProps
				.SelectMany(projProp => GetSuppressPaths(projProp.ProjectPath, targetPath, projProp.Properties))
				.Where(supr => !string.IsNullOrWhiteSpace(supr))
				.ToList()
				, GetSuppressFilesFromSolution(targetPath));
		}

		/// <summary>
		/// The next MarkSuppressedMessages call for each project name recomputes its paths after
		/// this.
		/// </summary>
		internal static void ClearProjectNamesToSuppressPaths() => _projectNamesToSuppressPaths.Clear();

		/// <summary>
		/// Sets IsRetired on each error that any of the project's suppress files contains. Nothing
		/// is saved and no error is un-retired, so an error already retired stays retired. Returns
		/// without change when the project file does not exist.
		/// </summary>
		internal static void MarkSuppressedMessages(string projectPath, List<ErrorInfo> errors, string projectName, string targetPath, IDictionary<string, string> properties, bool disableSynchronizeSuppressFilesFromPvsConfigOrFromSettingsXml)
		{
			if (!File.Exists(projectPath))
				return;

			(IEnumerable<string> suppressFiles, bool areSuppressFilesLoadedInInterProjectCache) suppressFilesData;
			// Cache hit: reuses the paths and load status stored for this project name, skipping
			// project evaluation.
			if (_projectNamesToSuppressPaths.ContainsKey(projectName))
				_projectNamesToSuppressPaths.TryGetValue(projectName, out suppressFilesData);
			else
			{
				// Cache miss: evaluates the project's suppress paths, lets SuppressionUtils prime
				// the base with them and the solution files, and keeps the reported load status
				// for the sync merge below.
				IList<string> primarySuppressPaths = GetSuppressPaths(projectPath, targetPath, properties);

				SuppressionUtils.UpdatePrimaryMarkSuppressFilesCache(
					_suppressionBase
					, GetSuppressFilesFromSolution(targetPath)
					, out bool areSuppressFilesLoadedInInterProjectCache
					, primarySuppressPaths.ToArray());

				suppressFilesData = (primarySuppressPaths, areSuppressFilesLoadedInInterProjectCache);
				// TryAdd keeps an entry another thread may have stored for this name meanwhile;
				// this call still uses the data it just computed.
				_ = _projectNamesToSuppressPaths.TryAdd(projectName, suppressFilesData);
			}

			// Empty paths are skipped. For each remaining file every error is checked again, so an
			// error matched by one file is still looked up in the others.
			foreach (string suppressPath in suppressFilesData.suppressFiles)
				if (!string.IsNullOrEmpty(suppressPath))
				{
					foreach (ErrorInfo errorInfo in errors)
					{
						// The lookup receives a clone, and only IsRetired is written back to the
						// original in errors.
						ErrorInfo clonedErrorInfo = errorInfo.Clone();
						try
						{
							// Errors whose FileName is exactly "TRIAL RESTRICTION" are not
							// retired. The sync flag passed to ContainsMessage merges the caller's
							// disable switch with the cached load status of this project's files.
							if (clonedErrorInfo.FileName != "TRIAL RESTRICTION" && _suppressionBase.ContainsMessage(suppressPath, clonedErrorInfo, projectName
								, SuppressionUtils.GetMergedDisableSuppressFileSyncStatus(disableSynchronizeSuppressFilesFromPvsConfigOrFromSettingsXml, suppressFilesData.areSuppressFilesLoadedInInterProjectCache
									, suppressPath, _suppressionBase, suppressFilesData.suppressFiles, errorInfo)))
							{
								errorInfo.IsRetired = true;
							}
						}
						catch (MismatchVersionException mve)
						{
							// A version mismatch ends the whole method, not just this file: errors
							// not checked yet keep their current IsRetired value.
							EVBENORLogger.LogError(mve.Message);

							// stop for the project because its messages cannot be suppressed by this version of the analyzer
							return;
						}
					}
				}
		}

		/// <summary>
		/// Wraps SuppressionUtils.GetSuppressPaths with the shared ProjectCollection, the
		/// solution-item files and the flag paths. A project file rejected with
		/// InvalidProjectFileException is logged by file name and yields an empty list, so callers
		/// go on with the other projects. Any other exception propagates.
		/// </summary>
		private static IList<string> GetSuppressPaths(string projectPath, string solutionPath, IDictionary<string, string> properties)
		{
			IList<string> suppressPaths;
			try
			{
				suppressPaths = SuppressionUtils.GetSuppressPaths(projectPath, properties, GetSuppressFilesFromSolution(solutionPath), out _, ProjectCollection, SuppressFileFromFlagPath);
			}
			catch (InvalidProjectFileException e)
			{
				EVBENORLogger.LogError(string.Format(Resources.GettingSuppressionFilesForProjectErrorMessage, Path.GetFileName(projectPath), e.Message));
				suppressPaths = Array.Empty<string>();
			}

			return suppressPaths;
		}

		/// <summary>
		/// Returns the suppress files listed among the solution's items, computed on the first call
		/// only. For example, a first call with a .sln path parses its SolutionItems, and a later
		/// call with another path returns that same result. If the first call gets a non-solution
		/// path, the cached result is empty for the rest of the process.
		/// </summary>
		public static IEnumerable<string> GetSuppressFilesFromSolution(string targetPath)
		{
			if (_slnSuppressFiles == null)
			{
				if (EnvironmentUtils.IsTargetPathSolution(targetPath))
				{
					// The configuration and error outputs of GetSolution are discarded; only
					// SolutionItems feed SuppressionUtils.GetSuppressFiles.
					_slnSuppressFiles = SuppressionUtils.GetSuppressFiles(SolutionFile.GetSolution(targetPath, null, null, out SolutionConfigurationInSolution _, out string _).SolutionItems);
				}
				else
				{
					_slnSuppressFiles = Enumerable.Empty<string>();
				}
			}

			return _slnSuppressFiles;
		}

		/// <summary>
		/// Prunes suppress files to the messages still present in the report, then saves.
		/// modifiedSuppressFiles gets the paths the base reports as saved or deleted. It stays null
		/// when the report fails to load or no suppress file is found.
		/// </summary>
		internal static AnalysisRunState UpdateSuppressMessages(string inputLogPath, bool logProgress, bool isUnrealEngineSolution, IEnumerable<EvaluationProjectBox> projectBoxes, string solutionPath, ApplicationSettings settings
			, out IEnumerable<string> modifiedSuppressFiles)
		{
			modifiedSuppressFiles = null;
			AnalysisRunState analysisRunState = AnalysisRunState.GeneralException;

			// A report that cannot be loaded ends the command with GeneralException before any
			// suppress file is looked up.
			if (!AnalyzerReportLoader.Create(inputLogPath).TryLoadPlog(out IEnumerable<ErrorInfo> analyzerLogErrors, settings, _analyzerLogLoadingExceptionLogger))
				return analysisRunState;

			var suppressesPaths = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);
			// No per-project files are used in this branch: the flag paths and the solution-item
			// files are taken together.
			if (isUnrealEngineSolution)
			{
				if (SuppressFileFromFlagPath != null)
				{
					suppressesPaths.UnionWith(SuppressFileFromFlagPath);
				}

				suppressesPaths.UnionWith(GetSuppressFilesFromSolution(solutionPath));
			}
			else
			{
				foreach (var projectPathToPropertiesPair in CreateProjectPathsMap(projectBoxes))
				{
					suppressesPaths.UnionWith(GetSuppressPaths(projectPathToPropertiesPair.Value.ProjectPath, solutionPath, projectPathToPropertiesPair.Value.Properties));
				}

				// The flag paths are a fallback here, added only when no project produced a
				// suppress path.
				if (!suppressesPaths.Any() && SuppressFileFromFlagPath != null && SuppressFileFromFlagPath.Any())
				{
					suppressesPaths.UnionWith(SuppressFileFromFlagPath);
				}
			}

			var uniqueModifiedSuppressFiles = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);

			if (suppressesPaths.Any())
			{
				// Holds the report's messages keyed by their primary-key columns and is passed to
				// RemoveNotExistsMessages for each file.
				DataTable logDataTable = MessageBaseExtensions.ManufactureProjectTable();

				foreach (ErrorInfo e in analyzerLogErrors)
				{
					try
					{
						ErrorInfo copyError = e.Clone();
						// The copy is normalized before keying: the message text goes through
						// NormalizeMessageForSuppressFile, and the file name is reduced to its
						// bare name with every "|?|" removed. For example, "|?|src/a.cpp" becomes
						// "a.cpp".
						copyError.Message = copyError.Message.NormalizeMessageForSuppressFile();
						copyError.FileName = Path.GetFileName(copyError.FileName.Replace("|?|", string.Empty));

						// Messages that normalize to the same key collapse into one row: the first
						// fills the record, and later ones are ignored.
						object[] messagePkValues = copyError.GetMessagePkValues();
						DataRow findRow = logDataTable.Rows.Find(messagePkValues);

						if (findRow == null)
						{
							findRow = logDataTable.NewRow();
							copyError.FillRecord(findRow);
							logDataTable.Rows.Add(findRow);
						}
					}
					catch (Exception ex)
					{
						// A message that fails here is logged and left out of the table, while the
						// rest of the report is still added.
						EVBENORLogger.LogError($"Error: {ex.Message}");
					}
				}

				// Both events add to one set built on the OS path comparer, so a file reported
				// twice is listed once.
				EventHandler<ModifiedSuppressFileSavedEventArgs> onModifiedSuppressFileSaved = (_, eventArgs) =>
				{
					uniqueModifiedSuppressFiles.Add(eventArgs.SuppressFilePath);
				};
				EventHandler<ExistsSuppressFileDeletedEventArgs> onExistsSuppressFileDeleted = (_, eventArgs) =>
				{
					uniqueModifiedSuppressFiles.Add(eventArgs.SuppressFilePath);
				};

				// Attached before pruning and detached after SaveAllProjects, so only files
				// reported during this command are collected.
				_suppressionBase.ModifiedSuppressFileSaved += onModifiedSuppressFileSaved;
				_suppressionBase.ExistsSuppressFileDeleted += onExistsSuppressFileDeleted;

				foreach (string suppressPath in suppressesPaths)
				{
					// Returns the number of messages removed from this file, which is logged per
					// file when logProgress is set.
					int countRemovedMessages = _suppressionBase.RemoveNotExistsMessages(suppressPath, logDataTable);
					if (logProgress)
					{
						EVBENORLogger.LogInfo(Resources.NumberRemovedMessagesFromSuppressFile, suppressPath, countRemovedMessages);
					}
				}

				_suppressionBase.SaveAllProjects();

				_suppressionBase.ModifiedSuppressFileSaved -= onModifiedSuppressFileSaved;
				_suppressionBase.ExistsSuppressFileDeleted -= onExistsSuppressFileDeleted;

				// Assigned only on this branch; with no suppress files the out value stays null.
				modifiedSuppressFiles = uniqueModifiedSuppressFiles;
			}
			else
			{
				EVBENORLogger.LogInfo(AnalyzerResources.SuppressFilesNotExsists);
			}

			// Uses the sticky flag, so an error raised during this or any earlier command yields
			// GeneralException.
			return ErrorWasEncountered
				? AnalysisRunState.GeneralException
				: AnalysisRunState.Success;
		}

		/// <summary>
		/// Re-saves every suppress file found for the solution or projects: each path is marked
		/// modified on the base, and all are then written by one SaveAllProjects call.
		/// </summary>
		internal static AnalysisRunState SortSuppressedMessages(bool isUnrealEngineSolution, bool logProgress
			, IEnumerable<EvaluationProjectBox> projectBoxes, string solutionPath)
		{
			// Cleared before the save so a value set by other code does not carry into it.
			IsDisableSuppressFileSorting = false;

			var suppressesPaths = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);
			if (isUnrealEngineSolution)
			{
				if (SuppressFileFromFlagPath != null)
				{
					suppressesPaths.UnionWith(SuppressFileFromFlagPath);
				}

				suppressesPaths.UnionWith(GetSuppressFilesFromSolution(solutionPath));
			}
			else
			{
				foreach (var projectPathToPropertiesPair in CreateProjectPathsMap(projectBoxes))
				{
					suppressesPaths.UnionWith(GetSuppressPaths(projectPathToPropertiesPair.Value.ProjectPath, solutionPath, projectPathToPropertiesPair.Value.Properties));
				}

				if (!suppressesPaths.Any() && SuppressFileFromFlagPath != null && SuppressFileFromFlagPath.Any())
				{
					suppressesPaths.UnionWith(SuppressFileFromFlagPath);
				}
			}

			if (suppressesPaths.Any())
			{
				// Joined with newlines and prefixed by one more, so the log shows each path on its
				// own line after the message.
				string suppressesPathsStr = string.Join("\n", suppressesPaths);

				foreach (string suppressPath in suppressesPaths)
				{
					_suppressionBase.SetModifiedSuppressFile(suppressPath);
				}

				if (logProgress)
				{
					EVBENORLogger.LogInfo(Resources.SuppressionSortingLog, "\n" + suppressesPathsStr);
				}

				_suppressionBase.SaveAllProjects();
			}
			else
			{
				EVBENORLogger.LogInfo(AnalyzerResources.SuppressFilesNotExsists);
			}

			return ErrorWasEncountered
				? AnalysisRunState.GeneralException
				: AnalysisRunState.Success;
		}

		/// <summary>
		/// countAllUniqueSuppressedMessages is the number of distinct entries across all suppress
		/// files. countActivSuppressedMessages is the number of distinct report messages that any
		/// file contains. The report is optional: a blank path or a missing file leaves no report
		/// messages, so only the file totals are counted.
		/// </summary>
		internal static AnalysisRunState GetCountSuppressedMessages(string inputLogPath, bool logProgress,
			bool isUnrealEngineSolution, IEnumerable<EvaluationProjectBox> projectBoxes, string solutionPath, ApplicationSettings settings,
			out int countAllUniqueSuppressedMessages, out int countActivSuppressedMessages)
		{
			countAllUniqueSuppressedMessages = 0;
			countActivSuppressedMessages = 0;
			IEnumerable<ErrorInfo> errors = null;

			if (!string.IsNullOrWhiteSpace(inputLogPath))
			{
				if (!File.Exists(inputLogPath))
				{
					EVBENORLogger.LogInfo(Resources.PVSLogFromUENotFound, inputLogPath);
				}
				else
				{
					AnalyzerReportLoader.Create(inputLogPath).TryLoadPlog(out errors, settings, _analyzerLogLoadingExceptionLogger);
				}
			}

			// errors is null when no report was read, and an empty list keeps the counting below
			// valid.
			errors = errors ?? new List<ErrorInfo>();

			var suppressesPaths = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);

			if (isUnrealEngineSolution)
			{
				if (SuppressFileFromFlagPath != null)
				{
					suppressesPaths.UnionWith(SuppressFileFromFlagPath);
				}

				suppressesPaths.UnionWith(GetSuppressFilesFromSolution(solutionPath));
			}
			else
			{
				foreach (var projectPathToPropertiesPair in CreateProjectPathsMap(projectBoxes))
				{
					suppressesPaths.UnionWith(GetSuppressPaths(projectPathToPropertiesPair.Value.ProjectPath, solutionPath, projectPathToPropertiesPair.Value.Properties));
				}

				// Unlike the other entry points, this fallback does not test
				// SuppressFileFromFlagPath.Any(). Uniting with an empty list adds nothing, so the
				// result is the same.
				if (!suppressesPaths.Any() && SuppressFileFromFlagPath != null)
				{
					suppressesPaths.UnionWith(SuppressFileFromFlagPath);
				}
			}

			// Both sets deduplicate across files through the equality of InternalSuppressMessage
			// and ErrorInfo, so a message present in two suppress files counts once.
			var uniqueSuppressedMessages = new HashSet<InternalSuppressMessage>();
			var uniqueSuppressedMessagesErrorInfoList = new HashSet<ErrorInfo>();

			if (suppressesPaths.Any())
			{
				foreach (string suppressFile in suppressesPaths)
				{
					List<InternalSuppressMessage> uniqueMessagesList = _suppressionBase.GetUniqueMessages(suppressFile);
					// Matching uses an empty project name and passes true as the last argument.
					// The query is deferred, so when logProgress is set it is evaluated once for
					// Count and again for UnionWith.
					IEnumerable<ErrorInfo> logMessagesList = errors.Where(error => _suppressionBase.ContainsMessage(suppressFile, error, string.Empty, true)).Distinct();

					if (logProgress)
					{
						string suppressFileName = Path.GetFileName(suppressFile);
						EVBENORLogger.LogInfo(Resources.SuppressFileNumberMessages, suppressFileName, uniqueMessagesList.Count);

						if (errors.Any())
						{
							EVBENORLogger.LogInfo(Resources.NumberSuppressedMessagesInLogFile, suppressFileName, logMessagesList.Count());
						}
					}

					uniqueSuppressedMessages.UnionWith(uniqueMessagesList);
					uniqueSuppressedMessagesErrorInfoList.UnionWith(logMessagesList);
				}

				countAllUniqueSuppressedMessages = uniqueSuppressedMessages.Count();
				countActivSuppressedMessages = uniqueSuppressedMessagesErrorInfoList.Count();
			}
			else
			{
				EVBENORLogger.LogInfo(AnalyzerResources.SuppressFilesNotExsists);
			}

			return ErrorWasEncountered
				? AnalysisRunState.GeneralException
				: AnalysisRunState.Success;
		}
		/// <summary>
		/// Adds every report message except false alarms to the suppress files of the projects it
		/// belongs to, or to the flag and solution files when isUnrealEngineSolution is true. An
		/// empty report returns Success without touching any file.
		/// </summary>
		internal static AnalysisRunState SuppressMessagesFromLog(string inputLogPath, bool logProgress,
			bool isUnrealEngineSolution, IEnumerable<EvaluationProjectBox> projects, string solutionPath, ApplicationSettings settings)
		{
			AnalysisRunState analysisRunState = AnalysisRunState.GeneralException;

			if (!AnalyzerReportLoader.Create(inputLogPath).TryLoadPlog(out IEnumerable<ErrorInfo> errors, settings, _analyzerLogLoadingExceptionLogger))
				return analysisRunState;

			if (!errors.Any())
			{
				EVBENORLogger.LogInfo(Resources.MessagesNotFoundInLog, inputLogPath);
				return AnalysisRunState.Success;
			}

			// Returns every suppress path it resolved, whether or not the file exists, for the
			// check below.
			IEnumerable<string> suppressesPaths = SuppressOrUnsuppressMessages(true
				, errors
				, CreateProjectPathsMap(projects)
				, solutionPath
				, isUnrealEngineSolution
				, false
				, logProgress);

			// All returns true on an empty set, so resolving no suppress paths at all also ends
			// here with GeneralException after the not-exists message.
			if (suppressesPaths.All(path => !File.Exists(path)))
			{
				EVBENORLogger.LogInfo(AnalyzerResources.SuppressFilesNotExsists);
				return analysisRunState;
			}
			else return ErrorWasEncountered
					? analysisRunState
					: AnalysisRunState.Success;
		}

		/// <summary>
		/// Maps each project name to its path and evaluated properties. Projects are deduplicated
		/// by Name with the OS-dependent comparison, keeping the first. The resulting dictionary
		/// looks names up with the default string comparer.
		/// </summary>
		private static IDictionary<string, (string ProjectPath, IDictionary<string, string> Properties)>
			CreateProjectPathsMap(IEnumerable<EvaluationProjectBox> projects)
		{
			return projects.Distinct(new GenericEqualityComparer<EvaluationProjectBox>(
				(lhs, rhs) => string.Equals(lhs?.Name, rhs?.Name, EnvironmentUtils.OSDependentPathComparisonOption),
				proj => proj?.Name?.GetHashCode() ?? 0)
			).ToDictionary(projectBox => projectBox.Name
				, projectBox => (projectBox.Path, projectBox.Properties));
		}

		/// <summary>
		/// Drops messages marked as false alarms and logs once that they are skipped. errors is
		/// replaced by a materialized list only when at least one mark is found; otherwise the
		/// caller's sequence is left as is.
		/// </summary>
		private static void NoSuppressFalseAlarms(ref IEnumerable<ErrorInfo> errors)
		{
			if (errors.Any(e => e.FalseAlarmMark))
			{
				EVBENORLogger.LogInfo(Resources.SuppressFalseAlarmedCmd);
				errors = errors.Where(e => !e.FalseAlarmMark).ToList();
			}
		}

		/// <summary>
		/// Shared engine for suppressing and unsuppressing. It resolves suppress files, applies
		/// AddMessage or RemoveMessage for each message on each file, saves once at the end, and
		/// returns the set of paths resolved. The optional map sends a project's messages only to
		/// its pattern-named file instead of its usual suppress files.
		/// </summary>
		private static IEnumerable<string> SuppressOrUnsuppressMessages(bool isSuppress, IEnumerable<ErrorInfo> errors
			, IDictionary<string, (string ProjectPath, IDictionary<string, string> Properties)> projectPathsMap, string solutionPath, bool isUnrealEngineSolution
			, bool markSuppressFileAsPrimary, bool logProgress = false, Dictionary<string, string> projectPathsToAddedSuppressFileFromPatternName = null)
		{
			// A project listed in the pattern map uses only that file. Any other project, and
			// every project when the map is null, uses the paths from GetSuppressPaths.
			IEnumerable<string> GetSuppressPathsForProcessing(string projectPath, IDictionary<string, string> properties)
			{
				return projectPathsToAddedSuppressFileFromPatternName?.ContainsKey(projectPath) != true
					? GetSuppressPaths(projectPath, solutionPath, properties)
					: new[] { projectPathsToAddedSuppressFileFromPatternName[projectPath] };
			}

			// Applies one operation to one file. A MissingPrimaryKeyException on a message is
			// logged through LogUniqueError and marks the run as failed. The loop then moves on to
			// the next message, so one bad row does not stop the rest.
			void ProcessMessages(bool isSuppress, string suppressPath,
				IEnumerable<ErrorInfo> messages, string projectName, bool logProgress,
				bool markSuppressFileAsPrimary)
			{
				if (string.IsNullOrEmpty(suppressPath))
					return;

				foreach (ErrorInfo error in messages)
				{
					try
					{
						if (isSuppress)
						{
							_suppressionBase.AddMessage(suppressPath, error, projectName, markSuppressFileAsPrimary);
						}
						else
						{
							_suppressionBase.RemoveMessage(suppressPath, error, projectName);
						}
					}
					catch (MissingPrimaryKeyException missingPrimaryKeyException)
					{
						EVBENORLogger.LogUniqueError(string.Format(Resources.SuppressFileError, suppressPath) + missingPrimaryKeyException.Message);

						ErrorWasEncountered = true;
					}
				}

				if (logProgress)
				{
					EVBENORLogger.LogInfo($"{suppressPath}");
				}
			}

			var suppressPaths = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);
			// False alarms are filtered only when suppressing; unsuppressing removes them like any
			// other message.
			if (isSuppress)
			{
				NoSuppressFalseAlarms(ref errors);
			}

			// In this branch every message goes to every flag and solution file, with the
			// solution's file name without extension used as the project name.
			if (isUnrealEngineSolution)
			{
				if (SuppressFileFromFlagPath != null)
					suppressPaths.UnionWith(SuppressFileFromFlagPath);

				suppressPaths.UnionWith(GetSuppressFilesFromSolution(solutionPath));

				foreach (string suppressPath in suppressPaths)
				{
					ProcessMessages(isSuppress, suppressPath, errors
						, Path.GetFileNameWithoutExtension(solutionPath), logProgress
						, markSuppressFileAsPrimary);
				}
			}
			else
			{
				// Messages are grouped per project path; a message whose project is not in
				// projectPathsMap reaches no file.
				Dictionary<string, (string ProjectName, IList<ErrorInfo> Errors, IDictionary<string, string> Properties)> projectPathsToErrors = SortErrosForProjects(errors, projectPathsMap);
				var counter = 0;

				foreach (KeyValuePair<string, (string ProjectName, IList<ErrorInfo> Errors, IDictionary<string, string> Properties)> projectPathToErrors in projectPathsToErrors)
				{
					IEnumerable<string> projectSuppressPaths = GetSuppressPathsForProcessing(projectPathToErrors.Key, projectPathToErrors.Value.Properties);
					suppressPaths.UnionWith(projectSuppressPaths);
					counter++;
					// Progress line such as "3/10 src/a.csproj" for the third of ten project
					// groups.
					if (logProgress)
					{
						EVBENORLogger.LogInfo("{0}/{1} {2}", counter, projectPathsToErrors.Count, projectPathToErrors.Key);
					}

					foreach (string projectSuppressPath in projectSuppressPaths)
					{
						ProcessMessages(isSuppress, projectSuppressPath, projectPathToErrors.Value.Errors, projectPathToErrors.Value.ProjectName, logProgress, markSuppressFileAsPrimary);
					}
				}
			}

			// A single save after all projects writes every table changed above together.
			_suppressionBase.SaveAllProjects();

			return suppressPaths;
		}

		/// <summary>
		/// Groups messages by the path of each project they list, so a message naming two known
		/// projects lands in both groups. A project name with a target-framework suffix that
		/// DataTableUtils recognizes is reduced to the bare name before lookup. The ProjectName
		/// kept for a group comes from the message that created it.
		/// </summary>
		private static Dictionary<string, (string ProjectName, IList<ErrorInfo> Errors, IDictionary<string, string> Properties)> SortErrosForProjects(IEnumerable<ErrorInfo> errors, IDictionary<string, (string ProjectPath, IDictionary<string, string> Properties)> projectPathsMap)
		{
			var projectPathsToErrors = new Dictionary<string, (string ProjectName, IList<ErrorInfo> Errors, IDictionary<string, string> Properties)>();
			foreach (ErrorInfo error in errors)
			{
				foreach (string errorProjectName in error.ProjectNames)
				{
					string projectName = DataTableUtils.TryGetProjectNameWithoutTargetingFramework(errorProjectName, out string projectNameWithoutTargetingFramework) ? projectNameWithoutTargetingFramework : errorProjectName;

					if (projectPathsMap.TryGetValue(projectName, out (string Path, IDictionary<string, string> Properties) projectData))
					{
						if (projectPathsToErrors.ContainsKey(projectData.Path))
						{
							projectPathsToErrors[projectData.Path].Errors.Add(error);
						}
						else
						{
							projectPathsToErrors.Add(projectData.Path, (projectName, new List<ErrorInfo> { error }, projectData.Properties));
						}
					}
				}
			}

			return projectPathsToErrors;
		}

		/// <summary>
		/// unsuppressedMessages gets the report messages that no suppress file contains, plus every
		/// false alarm. Nothing is added to suppress files. When the report is empty or no suppress
		/// file exists, the result stays empty.
		/// </summary>
		internal static AnalysisRunState FilterMessagesFromSuppress(string inputLogPath, bool logProgress,
			IEnumerable<EvaluationProjectBox> projectBoxes, out IEnumerable<ErrorInfo> unsuppressedMessages, bool isUnrealEngineSolution
			, string solutionPath, ApplicationSettings settings)
		{
			unsuppressedMessages = Enumerable.Empty<ErrorInfo>();
			AnalysisRunState analysisRunState = AnalysisRunState.GeneralException;

			if (!AnalyzerReportLoader.Create(inputLogPath).TryLoadPlog(out IEnumerable<ErrorInfo> analyzerLogErrors, settings, _analyzerLogLoadingExceptionLogger))
				return analysisRunState;

			if (!analyzerLogErrors.Any())
			{
				EVBENORLogger.LogInfo(Resources.MessagesNotFoundInLog, inputLogPath);
				return AnalysisRunState.Success;
			}

			var filteredSuppressedAnalyzerLogErrors = GetSuppressedMessages(analyzerLogErrors
				, projectBoxes
				, solutionPath
				, out HashSet<string> foundSuppressPaths
				, isUnrealEngineSolution
				, true
				, logProgress);

			// This is also true for an empty set, so with no suppress paths the result stays empty
			// and GeneralException is returned.
			if (foundSuppressPaths.All(path => !File.Exists(path)))
			{
				EVBENORLogger.LogInfo(AnalyzerResources.SuppressFilesNotExsists);
				return analysisRunState;
			}

			// Taking false alarms out of the suppressed set makes them pass through Except into
			// the output. Except is deferred and yields distinct elements, so duplicate report
			// messages appear once and the comparison runs when the caller enumerates.
			NoSuppressFalseAlarms(ref filteredSuppressedAnalyzerLogErrors);

			// Result is everything that is not suppressed
			unsuppressedMessages = analyzerLogErrors.Except(filteredSuppressedAnalyzerLogErrors);

			if (!ErrorWasEncountered)
				return AnalysisRunState.Success;
			else
				return analysisRunState;
		}

		/// <summary>
		/// Collects the report messages that their suppress files contain, resolving files as
		/// SuppressOrUnsuppressMessages does but without a pattern map. foundSuppressPaths gets
		/// every path resolved, for the caller's existence check.
		/// </summary>
		private static IEnumerable<ErrorInfo> GetSuppressedMessages(IEnumerable<ErrorInfo> errors,
			IEnumerable<EvaluationProjectBox> projects, string solutionPath, out HashSet<string> foundSuppressPaths, bool isUnrealEngineSolution, bool disableSyncSuppress,
			bool logProgress = false)
		{
			IEnumerable<ErrorInfo> GetSuppressedMessages(string suppressPath, IEnumerable<ErrorInfo> messages,
				string projectName, bool logProgress, bool disableSyncSuppress)
			{
				if (string.IsNullOrEmpty(suppressPath))
					return Enumerable.Empty<ErrorInfo>();

				if (logProgress)
				{
					EVBENORLogger.LogInfo($"{suppressPath}");
				}

				// Deferred: ContainsMessage runs when filteredMessages.UnionWith enumerates this,
				// which happens before the SaveAllProjects call below.
				return messages.Where(error => _suppressionBase.ContainsMessage(suppressPath, error, projectName, disableSyncSuppress));
			}

			foundSuppressPaths = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);
			var filteredMessages = new HashSet<ErrorInfo>();

			if (isUnrealEngineSolution)
			{
				if (SuppressFileFromFlagPath != null)
					foundSuppressPaths.UnionWith(SuppressFileFromFlagPath);

				foundSuppressPaths.UnionWith(GetSuppressFilesFromSolution(solutionPath));

				foreach (string suppressPath in foundSuppressPaths)
				{
					filteredMessages.UnionWith(GetSuppressedMessages(suppressPath, errors
						, Path.GetFileNameWithoutExtension(solutionPath), logProgress, disableSyncSuppress));
				}
			}
			else
			{
				var projectSuppressPathsToErrors = SortErrosForProjects(errors, CreateProjectPathsMap(projects));
				var counter = 0;

				foreach (KeyValuePair<string, (string ProjectName, IList<ErrorInfo> Errors, IDictionary<string, string> Properties)> projectPathToErrors in projectSuppressPathsToErrors)
				{
					IList<string> projectSuppressPaths = GetSuppressPaths(projectPathToErrors.Key, solutionPath, projectPathToErrors.Value.Properties);
					foundSuppressPaths.UnionWith(projectSuppressPaths);
					counter++;
					if (logProgress)
					{
						EVBENORLogger.LogInfo("{0}/{1} {2}", counter, projectSuppressPathsToErrors.Count, projectPathToErrors.Key);
					}

					foreach (string suppressPath in projectSuppressPaths)
					{
						IEnumerable<ErrorInfo> messages = GetSuppressedMessages(suppressPath, projectPathToErrors.Value.Errors, projectPathToErrors.Value.ProjectName, logProgress, disableSyncSuppress);

						filteredMessages.UnionWith(messages);
					}
				}
			}

			_suppressionBase.SaveAllProjects();

			return filteredMessages;
		}

		/// <summary>
		/// Builds the output path next to the report. For example, "out/r.plog" gives
		/// "out/r_filtered.plog", and "r.JSON" gives "r_filtered.json" where the OS comparison
		/// ignores case. Both "r.txt" and "r" give "r_filtered.plog".
		/// </summary>
		public static string GetFilteredReportPath(string inputLogPath)
		{
			return inputLogPath.EndsWith(".plog", EnvironmentUtils.OSDependentPathComparisonOption)
					? GetFullPathWithoutExtention(inputLogPath) + "_filtered.plog"
					: inputLogPath.EndsWith(".json", EnvironmentUtils.OSDependentPathComparisonOption)
						? GetFullPathWithoutExtention(inputLogPath) + "_filtered.json"
						: inputLogPath.Substring(0, inputLogPath.Length - Path.GetExtension(inputLogPath).Length) + "_filtered.plog";
		}

		/// <summary>
		/// Removes only the last extension, e.g. "a.b.plog" becomes "a.b".
		/// </summary>
		private static string GetFullPathWithoutExtention(string path)
		{
			return path.Substring(0, path.Length - Path.GetExtension(path).Length);
		}

		internal static AnalysisRunState AddEmptySuppressFilesItemsToProjectsFiles(string targetPath, bool logProgress
			, bool isUnrealEngineSolution, bool markSuppressFilesAsPrimary
			, IEnumerable<EvaluationProjectBox> projectBoxes
			, string suppressFileNamePattern
			, out Dictionary<string, (string RawXml, Encoding Encoding)> projectPathsToRawXmlWithEncoding
			, out IEnumerable<string> modifiedSuppressFiles)
		{
			projectPathsToRawXmlWithEncoding = null;
			modifiedSuppressFiles = null;
			// Returns Success with an informational message when isUnrealEngineSolution is true,
			// and GeneralException when there are no projects; both leave the out values null.
			if (isUnrealEngineSolution)
			{
				return LogInfoAndReturnAnalysisRunState(Resources.NoSuccessEvaluatedProjectsInUnrealEngineSolution, AnalysisRunState.Success, true, targetPath);
			}

			if (!projectBoxes.Any())
			{
				return LogInfoAndReturnAnalysisRunState(Resources.NoSuccessEvaluatedProjectsInUnrealEngineSolution, AnalysisRunState.GeneralException, true, targetPath);
			}

			var projectsToSuppressFile = new Dictionary<string, string>(EnvironmentUtils.OSDependentPathComparer);
			projectPathsToRawXmlWithEncoding = new Dictionary<string, (string RawXml, Encoding Encoding)>(EnvironmentUtils.OSDependentPathComparer);

			foreach (EvaluationProjectBox projectBox in projectBoxes)
			{
				string projectFullPath = projectBox.Path;
				string projectName = projectBox.Name;
				(string RawXml, Encoding Encoding) rawXmlWithEncoding = default;

				if (string.IsNullOrWhiteSpace(suppressFileNamePattern))
				{
					AddAutoGeneratedSuppressFileIfExistsToProjectFile(projectBox, logProgress, out string autoGenSuprpessFile, out bool autoGeneratedFileExists, ref rawXmlWithEncoding, true);
					// Keyed by suppress file path, with the owning project name used when its
					// table is created.
					projectsToSuppressFile.Add(autoGenSuprpessFile, projectName);
				}
				else if (AddPatternNamedSuppressFileToProjectFile(projectBox, suppressFileNamePattern, logProgress, out string suppressFilesFullPath, ref rawXmlWithEncoding))
				{
					projectsToSuppressFile.Add(suppressFilesFullPath, projectName);
					AddAutoGeneratedSuppressFileIfExistsToProjectFile(projectBox, logProgress, out string _, out bool _, ref rawXmlWithEncoding);
				}

				// Both parts stay default when nothing was added, because
				// AddSuppressFilesToProjectFile assigns the pair only after adding an item.
				if (rawXmlWithEncoding.RawXml is null && rawXmlWithEncoding.Encoding is null)
				{
					// Everything already exists
					if (logProgress)
					{
						EVBENORLogger.LogInfo(Resources.SuppressFilesNotAddedToProjectFile, projectFullPath);
					}
				}
				else // Save changed project
				{
					// Holds the XML after the last item added for this project; this method
					// returns it and does not write the project file.
					projectPathsToRawXmlWithEncoding.Add(projectFullPath, rawXmlWithEncoding);
				}
			}

			var uniqueModifiedSuppressFiles = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);

			EventHandler<ModifiedSuppressFileSavedEventArgs> onModifiedSuppressFileSaved = (_, eventArgs) =>
			{
				uniqueModifiedSuppressFiles.Add(eventArgs.SuppressFilePath);
			};
			EventHandler<ExistsSuppressFileDeletedEventArgs> onExistsSuppressFileDeleted = (_, eventArgs) =>
			{
				uniqueModifiedSuppressFiles.Add(eventArgs.SuppressFilePath);
			};

			_suppressionBase.ModifiedSuppressFileSaved += onModifiedSuppressFileSaved;
			_suppressionBase.ExistsSuppressFileDeleted += onExistsSuppressFileDeleted;

			// Handlers are attached only around this call, so modifiedSuppressFiles collects the
			// files reported while it runs.
			CreateOrUpdateSuppressFilesIfNeed(projectsToSuppressFile, markSuppressFilesAsPrimary);

			_suppressionBase.ModifiedSuppressFileSaved -= onModifiedSuppressFileSaved;
			_suppressionBase.ExistsSuppressFileDeleted -= onExistsSuppressFileDeleted;

			modifiedSuppressFiles = uniqueModifiedSuppressFiles;

			return ErrorWasEncountered
				? AnalysisRunState.GeneralException
				: AnalysisRunState.Success;
		}

		/// <summary>
		/// Creates missing suppress files and updates the primary mark on existing ones, then
		/// saves. A missing file gets its table marked modified so the save writes it. Null or
		/// empty input returns before any save, and paths for which the base returns no table are
		/// skipped.
		/// </summary>
		private static void CreateOrUpdateSuppressFilesIfNeed(Dictionary<string, string> suprpessFilesWithProjectNamesNeedToCreateOrUpdate, bool markSuppressFileAsPrimary)
		{
			if (suprpessFilesWithProjectNamesNeedToCreateOrUpdate == null || suprpessFilesWithProjectNamesNeedToCreateOrUpdate.Count == 0)
			{
				return;
			}

			foreach (string suppressPath in suprpessFilesWithProjectNamesNeedToCreateOrUpdate.Keys)
			{
				string projectName = suprpessFilesWithProjectNamesNeedToCreateOrUpdate[suppressPath];

				var pvsMessageTable = _suppressionBase.GetSuppressFileTable(suppressPath, projectName, markSuppressFileAsPrimary);

				if (pvsMessageTable != null)
				{
					if (!File.Exists(suppressPath))
					{
						pvsMessageTable.IsModified = true;
					}
					else
					{
						pvsMessageTable.UpdatePrimarySuppressFileMark(markSuppressFileAsPrimary);
					}
				}
			}

			_suppressionBase.SaveAllProjects();
		}

		/// <summary>
		/// Suppresses or unsuppresses the report messages that pass three filters in order:
		/// analyzer group with levels, error code, then file with line numbers. An empty filter
		/// list lets every message through that stage. A stage that leaves nothing ends the command
		/// with GeneralException and a message naming the filter and its flag letter.
		/// </summary>
		internal static AnalysisRunState AddToOrRemoveFromMessagesFromSuppressFiles(string inputLogPath, bool logProgress
			, bool isUnrealEngineSolution, bool markSuppressFilesAsPrimary, IEnumerable<EvaluationProjectBox> projects
			, string targetPath, ApplicationSettings settings, bool isSuppression
			, IEnumerable<string> analyzerGroupsWithLevels, IEnumerable<string> errorCodes
			, IEnumerable<string> fileNamesWithLineNumbers, string suppressFileNamePattern
			, out Dictionary<string, (string RawXml, Encoding Encoding)> projectPathsToRawXmlWithEncoding
			, out IEnumerable<string> modifiedSuppressFiles
			, bool UseSolutionDirAsSourceTreeRoot)
		{
			projectPathsToRawXmlWithEncoding = null;
			modifiedSuppressFiles = null;
			// Same early exits as AddEmptySuppressFilesItemsToProjectsFiles: Success when
			// isUnrealEngineSolution is true, and GeneralException when there are no projects.
			if (isUnrealEngineSolution)
			{
				return LogInfoAndReturnAnalysisRunState(Resources.NoSuccessEvaluatedProjectsInUnrealEngineSolution, AnalysisRunState.Success, true, targetPath);
			}

			if (!projects.Any())
			{
				return LogInfoAndReturnAnalysisRunState(Resources.NoSuccessEvaluatedProjectsInUnrealEngineSolution, AnalysisRunState.GeneralException, true, targetPath);
			}

			AnalysisRunState analysisRunState = AnalysisRunState.GeneralException;

			if (!AnalyzerReportLoader.Create(inputLogPath).TryLoadPlog(out IEnumerable<ErrorInfo> errors, settings, _analyzerLogLoadingExceptionLogger))
				return analysisRunState;

			if (!errors.Any())
			{
				EVBENORLogger.LogInfo(Resources.MessagesNotFoundInLog, inputLogPath);
				return AnalysisRunState.Success;
			}

			var analyzerGroupsWithLevelsMatchers = analyzerGroupsWithLevels.Select(flStr => new AnalyzerGroupWithLevelsMatcher(flStr)).ToArray();
			// A message passes when any matcher accepts it. For example, with known groups g1 and
			// g2, the list ["g1:1", "g2"] keeps level-1 messages of g1 and every message of g2.
			ErrorInfo[] levelFilteredErrors = analyzerGroupsWithLevelsMatchers.Any() ? errors.Where(ei => analyzerGroupsWithLevelsMatchers.Any(matcher => matcher.Match(ei))).ToArray() : errors.ToArray();

			if (levelFilteredErrors.Length == 0)
			{
				// The arguments fill the resource message with the filter's name and its
				// command-line letter.
				return LogInfoAndReturnAnalysisRunState(Resources.NoWarningsLeftAfterApplyingFilterFromCmdArgument, analysisRunState, true, "groups", 'g'.ToString());
			}

			var errorCodesMatchers = errorCodes.Select(errorCode => new ErrorCodeMatcher(errorCode)).ToArray();
			ErrorInfo[] errorCodeFilteredErrors = errorCodesMatchers.Any() ? levelFilteredErrors.Where(ei => errorCodesMatchers.Any(matcher => matcher.Match(ei))).ToArray() : levelFilteredErrors;

			if (errorCodeFilteredErrors.Length == 0)
			{
				return LogInfoAndReturnAnalysisRunState(Resources.NoWarningsLeftAfterApplyingFilterFromCmdArgument, analysisRunState, true, "errorCodes", 'E'.ToString());
			}

			// File matchers resolve report paths against the source tree root from settings and
			// targetPath.
			var fileNamesWithLinesMatchers = fileNamesWithLineNumbers.Select(flStr => new FileNameExtentionWithLineNumberMatcher(flStr, settings, targetPath, UseSolutionDirAsSourceTreeRoot)).ToArray();
			ErrorInfo[] lineNumberFilteredErrors = fileNamesWithLinesMatchers.Any() ? errorCodeFilteredErrors.Where(ei => fileNamesWithLinesMatchers.Any(matcher => matcher.Match(ei))).ToArray() : errorCodeFilteredErrors;

			if (lineNumberFilteredErrors.Length == 0)
			{
				return LogInfoAndReturnAnalysisRunState(Resources.NoWarningsLeftAfterApplyingFilterFromCmdArgument, analysisRunState, true, "files", 'f'.ToString());
			}

			var projectsToSuppressFile = new Dictionary<string, string>(EnvironmentUtils.OSDependentPathComparer);
			Dictionary<string, string> projectPathsToAddedSuppressFileFromPatternName = null;

			// Pattern-named files are added only when a pattern is given; otherwise
			// projectPathsToRawXmlWithEncoding stays null and messages use each project's existing
			// suppress files.
			if (!string.IsNullOrWhiteSpace(suppressFileNamePattern))
			{
				projectPathsToAddedSuppressFileFromPatternName = new Dictionary<string, string>(EnvironmentUtils.OSDependentPathComparer);

				// save current EvaluationProjectBox.Path -> RawXmlWithEncoding
				projectPathsToRawXmlWithEncoding = new Dictionary<string, (string RawXml, Encoding Encoding)>(EnvironmentUtils.OSDependentPathComparer);

				foreach (EvaluationProjectBox projectBox in projects)
				{
					(string RawXml, Encoding Encoding) rawXmlWithEncoding = default(ValueTuple<string, Encoding>);
					string projFullPath = projectBox.Path;

					// A project whose pattern file could not be added stays out of both maps, so
					// its messages go to its usual suppress files.
					if (AddPatternNamedSuppressFileToProjectFile(projectBox, suppressFileNamePattern, logProgress, out string filePathFromNamePattern, ref rawXmlWithEncoding))
					{
						projectPathsToAddedSuppressFileFromPatternName.Add(projectBox.Path, filePathFromNamePattern);
						projectsToSuppressFile.Add(filePathFromNamePattern, projectBox.Name);

						AddAutoGeneratedSuppressFileIfExistsToProjectFile(projectBox, logProgress, out string _, out bool _, ref rawXmlWithEncoding, false);
					}

					if (rawXmlWithEncoding.RawXml is null && rawXmlWithEncoding.Encoding is null)
					{
						// Everything already exists
						if (logProgress)
						{
							EVBENORLogger.LogInfo(Resources.SuppressFilesNotAddedToProjectFile, projFullPath);
						}

						continue;
					}

					// Save changed project
					projectPathsToRawXmlWithEncoding.Add(projFullPath, rawXmlWithEncoding);
				}
			}

			var uniqueModifiedSuppressFiles = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);

			EventHandler<ModifiedSuppressFileSavedEventArgs> onModifiedSuppressFileSaved = (_, eventArgs) =>
			{
				uniqueModifiedSuppressFiles.Add(eventArgs.SuppressFilePath);
			};
			EventHandler<ExistsSuppressFileDeletedEventArgs> onExistsSuppressFileDeleted = (_, eventArgs) =>
			{
				uniqueModifiedSuppressFiles.Add(eventArgs.SuppressFilePath);
			};

			_suppressionBase.ModifiedSuppressFileSaved += onModifiedSuppressFileSaved;
			_suppressionBase.ExistsSuppressFileDeleted += onExistsSuppressFileDeleted;

			ErrorInfo[] suppressedLogErrors = lineNumberFilteredErrors;

			// Only suppression creates missing files first; unsuppression leaves
			// projectsToSuppressFile unused.
			if (isSuppression)
			{
				CreateOrUpdateSuppressFilesIfNeed(projectsToSuppressFile, markSuppressFilesAsPrimary);

				_ = SuppressMessages(suppressedLogErrors, CreateProjectPathsMap(projects), targetPath
					, isUnrealEngineSolution, markSuppressFilesAsPrimary, logProgress, projectPathsToAddedSuppressFileFromPatternName);
			}
			else
			{
				UnSuppressMessages(suppressedLogErrors, CreateProjectPathsMap(projects), targetPath
					, isUnrealEngineSolution, logProgress, projectPathsToAddedSuppressFileFromPatternName);
			}

			_suppressionBase.ModifiedSuppressFileSaved -= onModifiedSuppressFileSaved;
			_suppressionBase.ExistsSuppressFileDeleted -= onExistsSuppressFileDeleted;

			modifiedSuppressFiles = uniqueModifiedSuppressFiles;

			return ErrorWasEncountered
				? AnalysisRunState.GeneralException
				: AnalysisRunState.Success;
		}

		/// <summary>
		/// Logs the message formatted with args, optionally framed by blank lines, and returns
		/// runState unchanged so callers can log and return in one statement.
		/// </summary>
		private static AnalysisRunState LogInfoAndReturnAnalysisRunState(string message, AnalysisRunState runState
			, bool separateLoggedInfoWithNewLine = false, params string[] args)
		{
			if (separateLoggedInfoWithNewLine)
			{
				EVBENORLogger.LogInfoNewLine();
			}

			EVBENORLogger.LogInfo(message, args);

			if (separateLoggedInfoWithNewLine)
			{
				EVBENORLogger.LogInfoNewLine();
			}

			return runState;
		}

		public static void LogModifiedProjectFiles(IEnumerable<string> filesPaths)
		{
			LogModifiedFiles(filesPaths, Resources.ModifiedProjectFiles, true);
		}

		public static void LogModifiedSuppressFiles(IEnumerable<string> filesPaths)
		{
			LogModifiedFiles(filesPaths, Resources.ModifiedSuppressFiles, true);
		}

		/// <summary>
		/// Prints a header, then each non-blank path once under the OS path comparer. Null, empty
		/// or all-blank input prints nothing, not even the header or the blank lines.
		/// </summary>
		private static void LogModifiedFiles(IEnumerable<string> filesPaths, string beforeLogFilesPathsMessage
			, bool separateLoggedInfoWithNewLine = false)
		{
			if (filesPaths == null || !filesPaths.Any())
				return;

			var filesPathsForLog = filesPaths.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(EnvironmentUtils.OSDependentPathComparer).ToArray();
			if (filesPathsForLog.Length == 0)
			{
				return;
			}

			if (separateLoggedInfoWithNewLine)
			{
				EVBENORLogger.LogInfoNewLine();
			}

			EVBENORLogger.LogInfo(beforeLogFilesPathsMessage);
			foreach (var filePath in filesPathsForLog)
			{
				EVBENORLogger.LogInfo(filePath);
			}

			if (separateLoggedInfoWithNewLine)
			{
				EVBENORLogger.LogInfoNewLine();
			}
		}

		/// <summary>
		/// Expands the pattern for the project name through SuppressFileNamePatternInlineProperties
		/// and places the file in the project's directory. The result and rawXmlWithEncoding come
		/// from AddSuppressFilesToProjectFile.
		/// </summary>
		private static bool AddPatternNamedSuppressFileToProjectFile(EvaluationProjectBox projectBox, string suppressFileNamePattern
			, bool logProgress, out string suppressFileFullPathFromNamePattern
			, ref (string RawXml, Encoding Encoding) rawXmlWithEncoding)
		{
			string filteredSuppressFileName = SuppressFileNamePatternInlineProperties.GetSuppressFileNameFromPatternWithInlinedProperties(projectBox.Name, suppressFileNamePattern);
			suppressFileFullPathFromNamePattern = Path.Combine(Path.GetDirectoryName(projectBox.Path), filteredSuppressFileName);

			return AddSuppressFilesToProjectFile(projectBox, suppressFileFullPathFromNamePattern, false, logProgress, ref rawXmlWithEncoding);
		}

		private static void AddAutoGeneratedSuppressFileIfExistsToProjectFile(EvaluationProjectBox projectBox
			, bool logProgress
			, out string autoGeneratedSuprpessFile, out bool autoGeneratedFileExists
			, ref (string RawXml, Encoding Encoding) rawXmlWithEncoding, bool ignoreAutoGeneratedSuppressFileExistsCondition = false)
		{
			autoGeneratedSuprpessFile = SuppressionUtils.GetAutoGeneratedSuppressFilePathForProject(projectBox.Path, out autoGeneratedFileExists);

			if (!ignoreAutoGeneratedSuppressFileExistsCondition
				&& !autoGeneratedFileExists)
			{
				return;
			}

			_ = AddSuppressFilesToProjectFile(projectBox, autoGeneratedSuprpessFile, true, logProgress, ref rawXmlWithEncoding);
		}

		private static bool AddSuppressFilesToProjectFile(EvaluationProjectBox projectBox
			, string suppressFilesFullPath, bool isAutoGeneratedSuppressFile
			, bool logProgress, ref (string RawXml, Encoding Encoding) rawXmlWithEncoding)
		{
			try
			{
				IEnumerable<string> suppressFilesItems = SuppressionUtils.GetSuppressFilesItems(projectBox.Path, projectBox.EvalProject);

				// Do not add auto-generated files to a project file without suppress file items
				if (isAutoGeneratedSuppressFile
					&& !suppressFilesItems.Any())
				{
					return false;
				}

				// Do not add suppress files if it exists in project.spuressFilesItems
				if (suppressFilesItems.Contains(suppressFilesFullPath, EnvironmentUtils.OSDependentPathComparer))
				{
					if (logProgress)
					{
						EVBENORLogger.LogInfo($"The suppression file {suppressFilesFullPath} is already in the project file {projectBox.Path}");
					}

					return true;
				}

				// Add new
				_ = projectBox.EvalProject.AddItem("None", Path.GetFileName(suppressFilesFullPath));

				// Read after AddItem so the XML includes the new item, which holds only the file
				// name and so resolves in the project's directory.
				ProjectRootElement projectRootElement = projectBox.EvalProject.Xml;
				rawXmlWithEncoding = (projectRootElement.RawXml, projectRootElement.Encoding);

				return true;
			}
			catch (Exception e)
			{
				// Any failure here is logged and reported as not added, so pattern callers do not
				// record the file.
				EVBENORLogger.LogError(e);
				return false;
			}
		}

		/// <summary>
		/// Suppressing wrapper; returns the suppress paths resolved by the shared engine.
		/// </summary>
		internal static IEnumerable<string> SuppressMessages(IEnumerable<ErrorInfo> errors
			, IDictionary<string, (string ProjectPath, IDictionary<string, string> Properties)> projectPathsMap, string solutionPath, bool isUnrealEngineSolution
			, bool markSuppressFileAsPrimary, bool logProgress, Dictionary<string, string> projectPathsToAddedSuppressFileFromPatternName = null)
		{
			return SuppressOrUnsuppressMessages(true, errors, projectPathsMap, solutionPath
					, isUnrealEngineSolution, markSuppressFileAsPrimary, logProgress, projectPathsToAddedSuppressFileFromPatternName);
		}

		/// <summary>
		/// Unsuppressing wrapper; the primary mark is passed as false because ProcessMessages uses
		/// it only when adding.
		/// </summary>
		internal static IEnumerable<string> UnSuppressMessages(IEnumerable<ErrorInfo> errors
			, IDictionary<string, (string ProjectPath, IDictionary<string, string> Properties)> projectPathsMap
			, string solutionPath, bool isUnrealEngineSolution, bool logProgress, Dictionary<string, string> projectPathsToAddedSuppressFileFromPatternName)
		{
			return SuppressOrUnsuppressMessages(false, errors, projectPathsMap, solutionPath
				, isUnrealEngineSolution, false, logProgress, projectPathsToAddedSuppressFileFromPatternName);
		}

		/// <summary>
		/// Common test for the command-line filters; each implementation here returns false for a
		/// null ErrorInfo.
		/// </summary>
		internal interface IErrorInfoMatcher
		{
			bool Match(ErrorInfo errorInfo);
		}

		/// <summary>
		/// Matches messages by file name, file path or directory, optionally restricted to lines,
		/// from input such as "a.cpp*10,20". A bare name compares file names only, a relative path
		/// is resolved against the current directory, and an existing directory matches the files
		/// under it.
		/// </summary>
		internal class FileNameExtentionWithLineNumberMatcher : IErrorInfoMatcher
		{
			public const char SeparatorBetweenPathAndLineNumbers = '*';

			private readonly string _filePath = string.Empty;
			private readonly bool _isOnlyFileName;
			private readonly int[] _lineNumbers = Array.Empty<int>();
			private readonly ApplicationSettings _settings;
			private readonly string _solutionFilePath;
			private readonly bool _useSolutionDirAsSourceTreeRoot;

			/// <summary>
			/// Line numbers that fail to parse or are not positive are dropped, and if none remain,
			/// any line matches. For example, "src/a.cpp*5,x,-2,5" gives the normalized path of
			/// src/a.cpp under the current directory and the lines {5}.
			/// </summary>
			internal FileNameExtentionWithLineNumberMatcher(string input, ApplicationSettings settings, string solutionFilePath, bool useSolutionDirAsSourceTreeRoot)
			{
				_settings = settings;
				_solutionFilePath = solutionFilePath;
				_useSolutionDirAsSourceTreeRoot = useSolutionDirAsSourceTreeRoot;

				string filePath = GetFilePathFromString(input, out string lineNumbersString);
				if (!string.IsNullOrWhiteSpace(filePath))
				{
					// A path equal to its own file name has no directory part, so Match compares
					// names only.
					if (Path.GetFileName(filePath).Equals(filePath, EnvironmentUtils.OSDependentPathComparisonOption))
					{
						_filePath = filePath;
						_isOnlyFileName = true;
					}
					else
					{
						_filePath = PathUtils.NormalizePath(Path.IsPathRooted(filePath) ? filePath : Path.Combine(Environment.CurrentDirectory, filePath));
					}
				}

				if (!string.IsNullOrWhiteSpace(lineNumbersString))
				{
					string[] lineNumbersStr = lineNumbersString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

					// Input such as "a.cpp*,," splits to nothing and leaves no line filter.
					if (lineNumbersStr.Length == 0)
					{
						_lineNumbers = Array.Empty<int>();
						return;
					}

					var lineNumbers = new HashSet<int>();
					foreach (string lineNumberStr in lineNumbersStr)
					{
						int lineNumber = int.TryParse(lineNumberStr, out int number) ? number : 0;
						if (lineNumber > 0)
						{
							_ = lineNumbers.Add(lineNumber);
						}
					}

					_lineNumbers = lineNumbers.ToArray();
				}
			}

			/// <summary>
			/// Splits at the last '*', so an earlier '*' stays in the path. For example, "a.cpp*3"
			/// gives "a.cpp" and "3"; without a '*' the whole input is the path and the line string
			/// is empty.
			/// </summary>
			public static string GetFilePathFromString(string path, out string lineNumbersString)
			{
				string filePath;
				int sepPos = path.LastIndexOf(SeparatorBetweenPathAndLineNumbers);
				if (sepPos == -1)
				{
					filePath = path;
					lineNumbersString = string.Empty;
				}
				else
				{
					filePath = path.Substring(0, sepPos);
					lineNumbersString = path.Substring(sepPos + 1, path.Length - sepPos - 1);
				}

				return filePath;
			}

			public bool Match(ErrorInfo errorInfo)
			{
				if (errorInfo == null)
				{
					return false;
				}

				// With lines given, a message passes when its LineNumber or its first position's
				// line is listed. A message without positions checks 0, which the list never
				// holds.
				if (_lineNumbers.Length != 0 && !(_lineNumbers.Contains(errorInfo.LineNumber)
					|| _lineNumbers.Contains(errorInfo.Positions.FirstOrDefault()?.LineNumber ?? 0)))
				{
					return false;
				}

				// Report paths are made absolute against the active source tree root before
				// comparing, and a path that cannot be resolved does not match.
				string pathSourceTreeRoot = CommonTypes.SpecificCompilation.PathUtilsSpecific.GetActiveSourceTreeRoot(_solutionFilePath, _settings, _useSolutionDirAsSourceTreeRoot);

				string errorFileFullPath = PathUtils.TransformPathToAbsolute(errorInfo.FileName, pathSourceTreeRoot);
				if (errorFileFullPath == null)
				{
					return false;
				}

				if (_isOnlyFileName)
				{
					return Path.GetFileName(errorFileFullPath).Equals(_filePath, EnvironmentUtils.OSDependentPathComparisonOption);
				}
				else
				{
					// An existing directory matches every file under it by prefix ending in a
					// separator, so "C:\src" does not match "C:\src2\a.cpp".
					if (new DirectoryInfo(_filePath).Exists)
					{
						string directoryPrefix = _filePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
						return errorFileFullPath.StartsWith(directoryPrefix, EnvironmentUtils.OSDependentPathComparisonOption);
					}
					else
					{
						// A path that is not an existing directory must equal the message's full
						// path.
						return errorFileFullPath.Equals(_filePath, EnvironmentUtils.OSDependentPathComparisonOption);
					}
				}
			}
		}

		/// <summary>
		/// Matches messages whose ErrorCode equals the given code under ordinal, case-sensitive
		/// comparison.
		/// </summary>
		internal class ErrorCodeMatcher : IErrorInfoMatcher
		{
			private readonly string _errorCode = string.Empty;

			public ErrorCodeMatcher(string errorCode)
			{
				_errorCode = errorCode;
			}

			public bool Match(ErrorInfo errorInfo) => errorInfo != null && errorInfo.ErrorCode.Equals(_errorCode);

		}

		/// <summary>
		/// Matches messages of one analyzer group, optionally restricted to levels 1 to 3, from
		/// input such as "&lt;group&gt;:1,2" split at the last ':'.
		/// </summary>
		private class AnalyzerGroupWithLevelsMatcher : IErrorInfoMatcher
		{
			public const char SeparatorBetweenGroupNameAndLevels = ':';

			/// <summary>
			/// Maps each AnalyzerType member's XmlEnum name to the member. A member without that
			/// attribute is keyed by an empty string, which the constructor does not look up
			/// because blank group strings are skipped.
			/// </summary>
			private static Dictionary<string, AnalyzerType> _groupNameToAnalyzerType = Enum.GetValues(typeof(AnalyzerType)).OfType<AnalyzerType>().ToDictionary(
				k => k.GetType().GetField(k.ToString()).GetCustomAttributes(typeof(System.Xml.Serialization.XmlEnumAttribute), false).Cast<System.Xml.Serialization.XmlEnumAttribute>().FirstOrDefault()?.Name ?? string.Empty
				, v => v);

			private readonly AnalyzerType _analyzerGroup;
			private readonly uint[] _levels = Array.Empty<uint>();

			public readonly uint[] ValidErrorLevels = new uint[] { 1, 2, 3 };

			internal AnalyzerGroupWithLevelsMatcher(string input)
			{
				string analyzerGroupString;
				string errorLevelsString;

				int sepPos = input.LastIndexOf(SeparatorBetweenGroupNameAndLevels);
				if (sepPos == -1)
				{
					analyzerGroupString = input;
					errorLevelsString = string.Empty;
				}
				else
				{
					analyzerGroupString = input.Substring(0, sepPos);
					errorLevelsString = input.Substring(sepPos + 1, input.Length - sepPos - 1);
				}
				// An unknown or blank group leaves _analyzerGroup at default(AnalyzerType), and
				// Match then compares against that value.
				if (!string.IsNullOrWhiteSpace(analyzerGroupString) && _groupNameToAnalyzerType.TryGetValue(analyzerGroupString, out AnalyzerType foundAnalyzerGroup))
				{
					_analyzerGroup = foundAnalyzerGroup;
				}

				if (!string.IsNullOrWhiteSpace(errorLevelsString))
				{
					// Levels that fail to parse become 0 and, like any value outside
					// ValidErrorLevels, are dropped. For example, "1,4,x,1" gives {1}; if nothing
					// is left, every level matches.
					_levels = errorLevelsString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(levelStr => uint.TryParse(levelStr, out uint level) ? level : 0).Distinct().Where(level => ValidErrorLevels.Contains(level)).ToArray();
				}
			}

			/// <summary>
			/// The group must be equal; the level is checked only when levels remain.
			/// </summary>
			public bool Match(ErrorInfo errorInfo) => errorInfo != null && errorInfo.AnalyzerType == _analyzerGroup && (_levels.Length == 0 || _levels.Contains(errorInfo.Level));
		}
	}
}
