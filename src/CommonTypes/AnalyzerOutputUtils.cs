using System;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.CommonTypes
{
	/// <summary>
	/// Reads analyzer output in the raw form: one JSON warning (RawJson) a line.
	/// </summary>
	public static class AnalyzerOutputUtils
	{
		/// <summary>
		/// Turns each non-blank line of output into a warning of the given source file and project;
		/// a line that is not a warning is counted in parsingErrors and left out. onError sees
		/// each warning read, and trialMode marks them all as trial warnings. projectPath and
		/// configuration name the build that wrote the output, for the caller's log only.
		/// </summary>
		public static List<ErrorInfo> ProcessAnalyzerOutput(this string analyzedSourceFilePath, string projectName,
			string projectPath, string solutionFilePath, string output, bool trialMode, Action<ErrorInfo> onError,
			ApplicationSettings settings, out int parsingErrors, string configuration,
			bool useSolutionDirAsSourceTreeRoot, bool isExplicitlySetSourceTreeRoot)
		{
			var errors = new List<ErrorInfo>();
			parsingErrors = 0;
			foreach (string line in (output ?? string.Empty).Split('\n'))
			{
				if (string.IsNullOrWhiteSpace(line))
					continue;

				ErrorInfo error = RawJson.ToErrorInfo(line.Trim(), analyzedSourceFilePath, projectName, settings,
					string.IsNullOrEmpty(solutionFilePath) ? null : solutionFilePath,
					useSolutionDirAsSourceTreeRoot, isExplicitlySetSourceTreeRoot);
				if (string.IsNullOrEmpty(error.ErrorCode))
				{
					parsingErrors++;
					continue;
				}

				error.TrialMode = trialMode;
				onError?.Invoke(error);
				errors.Add(error);
			}

			return errors;
		}
	}
}
