/*
 * Gathers analyzer messages into a set that folds repeats together, and writes them as a JSON
 * report when analysis ends. AddError merges a repeat into the stored entry and interns its
 * fields. WritePlog stops the watcher started in the constructor and splits the set on IsRetired.
 * It then builds the main report, derives the run state from the non-retired messages and, when
 * retired ones exist, writes two companion files.
 */
namespace BelraVex.ObmeRix.Analyzer;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonTypes;
using System.Collections;

public class JsonPlog : Plog
{
	private readonly JsonEvbenorReport _JsonPvsReport = new();
	/// <summary>
	/// Two errors are equal when code, CWE id, level, file, message, line and positions all match.
	/// The hash uses only code, level and message, a subset of these, so equal errors always hash
	/// alike.
	/// </summary>
	private readonly HashSet<ErrorInfo> _ErrorInfosSet = new HashSet<ErrorInfo>(new ErrorInfoEqualityComparer());

	public JsonPlog(ApplicationSettings settings, System.Threading.CancellationToken cancellationToken) : base(settings, cancellationToken) => StartWatcher();

	public override bool AddError(ErrorInfo error)
	{
		ErrorInfo errorSaved;
		if (_ErrorInfosSet.TryGetValue(error, out errorSaved))
		{
			int dup;
			errorSaved = errorSaved.Merge(error, out dup);
			errorSaved.InternAllFields();
			return true;
		}
		else
		{
			var result = _ErrorInfosSet.Add(error);
			if (result)
			{
				error.InternAllFields();
			}
			return result;
		}
	}

	private class ErrorInfoEqualityComparer : IEqualityComparer<ErrorInfo>
	{
		public bool Equals(ErrorInfo left, ErrorInfo right) =>
			left != null && right != null
			             && (left == right || left.ErrorCode.Equals(right.ErrorCode) && left.CweId == right.CweId &&
			                 left.Level == right.Level && left.FileName.Equals(right.FileName) &&
			                 left.Message.Equals(right.Message) && left.LineNumber == right.LineNumber &&
			                 left.Positions.SequenceEqual(right.Positions));

		/// <summary>
		/// Folds hashes as res = 31 * res + h, starting at 1 and counting null as 0. For element
		/// hashes 2, 3 and 4 this gives 33, 1026 and then 31810, and unchecked lets overflow wrap
		/// instead of throwing.
		/// </summary>
		private static int HashCode(params object[] elements)
		{
			if (elements == null)
			{
				return 0;
			}
			unchecked
			{
				int res = 1;
				foreach (var element in elements)
				{
					res = 31 * res + (element == null ? 0 : element.GetHashCode());
				}
				return res;
			}
		}

		public int GetHashCode(ErrorInfo obj) => HashCode(obj.ErrorCode, obj.Level, obj.Message);
	}

	private void WriteAdditionalData(bool suppressAll, List<ErrorInfo> notSuppressedErrorInfos, string solutionPath)
	{
		WriteAdditional(suppressAll, notSuppressedErrorInfos, solutionPath);
	}

	public override AnalysisRunState WritePlog(string plogPath, string solutionPath, string toolsVersion,
		bool suppressAll, Core.AnalyzerOptions options)
	{
		StopWatcher();

		List<ErrorInfo> notSuppressedErrorInfos = [];
		List<ErrorInfo> suppressedErrorInfos = [];
		foreach (var item in _ErrorInfosSet)
		{
			(item.IsRetired ? notSuppressedErrorInfos : suppressedErrorInfos).Add(item);
		}

		WriteAdditionalData(suppressAll, suppressedErrorInfos, solutionPath);

		// When retired messages exist, the main report holds only the non-retired ones; otherwise
		// it holds the whole set. Their configurations feed the shared global list, which, if not
		// empty, is attached to the report before its indexes are updated.
		if (notSuppressedErrorInfos.Count > 0)
		{
			_JsonPvsReport.AddRange(suppressedErrorInfos);
			JsonEvbenorReport.AnalysisConfigurationsGlobal?.AddRange(suppressedErrorInfos.Select(e => e.AnalysisConfiguration));
		}
		else
		{
			_JsonPvsReport.AddRange(_ErrorInfosSet);
			JsonEvbenorReport.AnalysisConfigurationsGlobal?.AddRange(_ErrorInfosSet.Select(e => e.AnalysisConfiguration));
		}
		if(JsonEvbenorReport.AnalysisConfigurationsGlobal?.Count > 0)
		{
			_JsonPvsReport.AddGlobalConfigurations();
			JsonEvbenorReport.UpdateConfigIdx(_JsonPvsReport);
		}

		var state = AnalysisRunState.Success;

		if (suppressedErrorInfos.Count > 0)
		{
			//Set analysis sttate:
			foreach (var item in suppressedErrorInfos)
			{
				// False alarms and level-0 messages never change the state. A code such as V3022
				// trims to 3022, which is above 100, so the state becomes AnalysisDiff. V100, or a
				// code that fails to parse and reads as 0, leaves the state unchanged.
				if (item.FalseAlarmMark || item.Level == 0)
				{
					continue;
				}

				var errorCode = item.ErrorCode;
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

		using (var plogWriter = new StreamWriter(plogPath))
		{
			_JsonPvsReport.Serialize(plogWriter);
		}

		if (notSuppressedErrorInfos.Any())
		{
			var directory = Path.GetDirectoryName(plogPath);
			var filename = Path.GetFileNameWithoutExtension(plogPath);
			var extension = Path.GetExtension(plogPath);

			// The warnings are cleared and refilled with the retired messages for the first file.
			// The non-retired messages are then appended, so the second file carries both groups.
			var onlySuppressedMessagesPath = Path.Combine(directory, $"{filename}{_OnlySuppressedMessages}{extension}");
			var withSuppressedMessagesPath = Path.Combine(directory, $"{filename}{_WithSuppressedMessages}{extension}");
			// Cleans the errors that were added before
			_JsonPvsReport.Warnings.Clear();

			// Puts only the suppressed messages back
			_JsonPvsReport.AddRange(notSuppressedErrorInfos);
			using (var plogWriter = new StreamWriter(onlySuppressedMessagesPath))
			{
				_JsonPvsReport.Serialize(plogWriter);
			}

			// Restore all the messages
			_JsonPvsReport.AddRange(suppressedErrorInfos);
			using (var plogWriter = new StreamWriter(withSuppressedMessagesPath))
			{
				_JsonPvsReport.Serialize(plogWriter);
			}
		}

		return state;
	}
}
