/*
 * Tracks and reports the progress of an analysis run: OnAnalysisStarted or SetTotalTasksCount
 * fixes the task total, and only then may OnUnitExecuted be called for each finished unit.
 * OnUnitExecuted passes the unit's errors through the static ModifyErrors hook, raises
 * UnitExecuted, bumps the shared completion counter and writes a progress line. OnStageChanged
 * raises StageChanged and usually resets that counter, so numbering restarts for each stage.
 * Progress goes to a formatted verbose log line or, when not verbose and stdout mode is on, to a
 * raw JSON message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.CommonTypes;

using AnalysisStage =
    BelraVex.ObmeRix.Cpp.PerProjectsProgressReporter.AnalysisStage;

namespace BelraVex.ObmeRix
{
	internal class ProgressReporter
	{
		/// <summary>
		/// Set by the first OnAnalysisStarted call and never cleared, so a second call throws.
		/// </summary>
		public bool AnalysisStartedEventAlreadyCalled { get; private set; } = false;
		/// <summary>
		/// Counts units finished in the current stage; incremented atomically in OnUnitExecuted and
		/// reset by OnStageChanged.
		/// </summary>
		private volatile int _completeTasks = 0;
		/// <summary>
		/// Becomes true only in SetTotalTasksCount; OnUnitExecuted throws until then.
		/// </summary>
		private bool _totalTasksSet = false;
		/// <summary>
		/// When false, verbose lines omit the "/total" part of the counter.
		/// </summary>
		private bool _displayTotalTasks;

		private bool VerboseMode { get; }
		private bool WriteToStdout { get; }
		public int TotalTasks { get; private set; }
		public int CompleteTasks => _completeTasks;
		/// <summary>
		/// Becomes true once any reported error has code V003, V006 or V017, and is never reset.
		/// </summary>
		public bool HasV003orV006orV017 { get; private set; }

		internal delegate void ProjectParsed(object sender, EventArgs e);
		internal delegate void AnalysisStarted(object sender, AnalysisStartedEventArgs e);
		internal delegate void TotalTasksCountUpdated(object sender, TotalTasksCountUpdatedEventArgs e);
		internal delegate void AnalysisStageChanged(object sender, AnalysisStageChangedEventArgs e);
		internal delegate void AnalysisUnitExecuted(object sender, AnalysisExecutedEventArgs e);

		public delegate void ModifyErrorsDelegate(List<ErrorInfo> errors);

		public event ProjectParsed? ProjectOpened;
		public event AnalysisStarted? Starting;
		public event TotalTasksCountUpdated? TotalTasksUpdated;
		public event AnalysisStageChanged? StageChanged;
		public event AnalysisUnitExecuted? UnitExecuted;

		/// <summary>
		/// Starts with an empty handler, so OnUnitExecuted can call it with no subscribers;
		/// handlers may edit the error list in place before anything else sees it.
		/// </summary>
		public static event ModifyErrorsDelegate ModifyErrors = errors => {};

		public ProgressReporter(bool verboseMode, bool displayTotalTasks = true, bool writeToStdout = false)
		{
			VerboseMode = verboseMode;
			WriteToStdout = writeToStdout;
			_displayTotalTasks = displayTotalTasks;
			TotalTasks = 0;
		}

		public void OnProjectOpened()
		{
			ProjectOpened?.Invoke(this, new EventArgs());
		}

		public void OnTotalTasksUpdated(int additionalSourceFilesCount, AnalysisStage analysisStage)
		{
			// Adds to the running total rather than replacing it, and the event carries the new
			// total, e.g. 10 plus 4 raises 14.
			TotalTasks += additionalSourceFilesCount;
			TotalTasksUpdated?.Invoke(this, new TotalTasksCountUpdatedEventArgs(TotalTasks, analysisStage));
		}


		public void OnAnalysisStarted(IEnumerable<IProjectBoxWithTasks> projects, AnalysisStage analysisStage,
			int additionalSourceFilesCount)
		{
			if (AnalysisStartedEventAlreadyCalled)
			{
				throw new ObmeRixException($"Event {nameof(OnAnalysisStarted)} is called more than once");
			}
			AnalysisStartedEventAlreadyCalled = true;
			// Replaces TotalTasks with the sum of per-project task counts and drops earlier
			// OnTotalTasksUpdated additions; e.g. projects with 3 and 5 tasks plus 2 additional
			// files give 10.
			SetTotalTasksCount(projects, analysisStage);

			TotalTasks += additionalSourceFilesCount;

			Starting?.Invoke(this, new AnalysisStartedEventArgs(TotalTasks, analysisStage));
		}

		public void OnStageChanged(AnalysisStage analysisStage)
		{
			StageChanged?.Invoke(this, new AnalysisStageChangedEventArgs(analysisStage));
			
			// Entering UploadingAndDeletingFiles keeps the current count; any other stage restarts
			// numbering from zero.
			if (analysisStage != AnalysisStage.UploadingAndDeletingFiles)
			{
				_completeTasks = 0;
			}
		}

		public void WriteErrorInfoToStdout(ErrorInfo errorInfo)
		{
			StdoutCommunication.LogRawJsonWarningToStdout(Analyzer.EVBENORLogger.LogInfo, errorInfo);
		}

		public void OnUnitExecuted(string sourceFilePath, string projectPath, string projectName, List<ErrorInfo> errors,
			IDictionary<string, string> globalMSBuildProjectProperties, bool exportOnly = false,
			CppAnalysisRunMode cppAnalyzeRunMode = CppAnalysisRunMode.Analysis, IEnumerable<string>? modifiedFiles = null, bool containsWarnings = false, AnalysisConfiguration? projectConfig = null)
		{
			if (!_totalTasksSet)
			{
				throw new InvalidOperationException(
					$"Call the {nameof(ProgressReporter)}.{nameof(OnAnalysisStarted)} method before starting analysis");
			}
			
			// Runs before the code scan and before UnitExecuted, so both see the modified list.
			ModifyErrors(errors);
			
			// Once the flag is set, later calls skip the scan.
			if (!HasV003orV006orV017)
			{
				if (errors.Any(err => err.ErrorCode.Equals("V003") || err.ErrorCode.Equals("V006") || err.ErrorCode.Equals("V017")))
				{
					HasV003orV006orV017 = true;
				}
			}
			
			UnitExecuted?.Invoke(this, new AnalysisExecutedEventArgs(sourceFilePath, projectPath, projectName, globalMSBuildProjectProperties, errors, cppAnalyzeRunMode));

			string addition = string.Empty;

			// The indent for continuation lines is one more than the digit count of the counter
			// before this unit is added, e.g. 9 completed gives two spaces.
			var spaces = new string(' ', _completeTasks.ToString().Length + 1);

			if (containsWarnings)
			{
				addition += "\r\n" + spaces + "The source file is analyzed because it or its dependencies contained analyzer warnings in previous analyzer runs.";
			}

			if (modifiedFiles != null && modifiedFiles.Any())
			{
				addition += "\r\n" + spaces + "Modified dependencies:\r\n" + spaces + string.Join(",\r\n" + spaces, modifiedFiles);
			}
			
			// Interlocked.Increment returns the incremented value, so concurrent callers each get
			// their own number for their line.
			var i = Interlocked.Increment(ref _completeTasks);

			// UnitExecuted handlers have already run by this point, so they see the errors before
			// the project configuration is attached to them.
			if (projectConfig != null)
			{
				foreach (var error in errors)
				{
					((IAnalysisConfigurationContainable)error).AnalysisConfiguration = projectConfig;
				}
			}

			if (VerboseMode)
			{
				var stageMsg = StdoutCommunication.GetStageMsg(cppAnalyzeRunMode, exportOnly);
				// With totals shown a line reads like "3/10 [stage] path"; without them it reads
				// "3 [stage]: path", because that format skips argument {1}. The merging stage
				// omits the path, and any addition text follows.
				Analyzer.EVBENORLogger.LogInfo(_displayTotalTasks ? "{0}/{1} [{2}] {3}{4}" : "{0} [{2}]: {3}{4}", i, TotalTasks, stageMsg,
					stageMsg == "merging" ? string.Empty : sourceFilePath, addition);
			}
			else
			{
				// Non-verbose runs print nothing unless stdout mode asks for a JSON progress
				// message.
				if (WriteToStdout)
				{
					StdoutCommunication.LogRawJsonProgressMessageToStdOut(Analyzer.EVBENORLogger.LogInfo, cppAnalyzeRunMode, i,
						TotalTasks, sourceFilePath);
				}
			}
		}

		public void SetTotalTasksCount(IEnumerable<IProjectBoxWithTasks> projects, AnalysisStage analysisStage)
		{
			// An empty project list gives zero but still marks the total as set.
			TotalTasks = projects.Sum(projectBox => projectBox.TasksForAnalysisCount);
			_totalTasksSet = true;
		}

		public void OnMofiedFilesParsing(int modifiedFiles, string name, bool isModifyOnly)
		{
			// Nothing is logged for zero files or outside verbose mode.
			if (modifiedFiles > 0 && VerboseMode)
			{
				string s = string.Empty; 

				// Chooses a singular or plural message, and isModifyOnly chooses between the
				// modified-only and the modified-and-warnings wording.
				if (modifiedFiles == 1)
				{
					s = isModifyOnly ? AnalyzerResources.ModifiedFilesProgressFoundOne : AnalyzerResources.ModifiedAndWarningsContainingFilesProgressFoundOne;
				}
				else
				{
					s = isModifyOnly ? AnalyzerResources.ModifiedFilesProgressFound : AnalyzerResources.ModifiedAndWarningsContainingFilesProgressFound;
				}

				string spaces = new string(' ', _completeTasks.ToString().Length + 1);
				
				// The resource string is formatted with the indent, the name and the count as its
				// arguments.
				Analyzer.EVBENORLogger.LogInfo(s, spaces, name, modifiedFiles);
			}
		}
		
		public void OnParsingStarted(string language)
		{
			if (VerboseMode)
			{
				Analyzer.EVBENORLogger.LogInfo($@"Parsing {language} projects.");
			}
		}
	}

	internal class AnalysisExecutedEventArgs : EventArgs
	{
		public AnalysisExecutedEventArgs(string filePath, string projectPath, string projectName, IDictionary<string, string> globalMSBuildProjectProperties,
			List<ErrorInfo> errors, CppAnalysisRunMode cppAnalysisRunMode)
		{
			FilePath = filePath;
			ProjectPath = projectPath;
			// Keeps the caller's list rather than a copy, so handlers and OnUnitExecuted share the
			// same error objects.
			Errors = errors;
			ProjectName = projectName;
			GlobalMSBuildProjectProperties = globalMSBuildProjectProperties;
			CppAnalysisRunMode = cppAnalysisRunMode;
		}

		public string FilePath { get; }
		public string ProjectPath { get; }
		public string ProjectName { get; }
		public List<ErrorInfo> Errors { get; }
		public IDictionary<string, string> GlobalMSBuildProjectProperties { get; }
		public CppAnalysisRunMode CppAnalysisRunMode { get; }
	}

	internal class TotalTasksCountUpdatedEventArgs : EventArgs
	{
		public TotalTasksCountUpdatedEventArgs(int sourceFileCount, AnalysisStage analysisStage)
		{
			// Receives the running TotalTasks, not the amount just added.
			SourceFileCount = sourceFileCount;
			AnalysisStage = analysisStage;
		}

		public int SourceFileCount { get; }
		public AnalysisStage AnalysisStage { get; }
	}

	internal class AnalysisStartedEventArgs : EventArgs
	{
		public AnalysisStartedEventArgs(int sourceFileCount, AnalysisStage analysisStage)
		{
			SourceFileCount = sourceFileCount;
			AnalysisStage = analysisStage;
		}

		public int SourceFileCount { get; }
		public AnalysisStage AnalysisStage { get; }
	}

	internal class AnalysisStageChangedEventArgs : EventArgs
	{
		public AnalysisStageChangedEventArgs(AnalysisStage analysisStage)
		{
			AnalysisStage = analysisStage;
		}

		public AnalysisStage AnalysisStage { get; }
	}
}
