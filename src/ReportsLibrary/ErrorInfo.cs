using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Suppression;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix
{
	/// <summary>
	/// One analyzer warning as the reports, the suppress files and stdout mode carry it.
	/// </summary>
	public class ErrorInfo : IAnalysisConfigurationContainable
	{
		public ErrorInfo()
		{
		}

		public ErrorInfo(string message, string fileName, string errorCode, IEnumerable<string> projectNames)
		{
			Message = message;
			FileName = fileName;
			ErrorCode = errorCode;
			if (projectNames != null)
				ProjectNames = new SortedSet<string>(projectNames);
		}

		public string ErrorCode { get; set; } = string.Empty;
		public string Message { get; set; } = string.Empty;
		public string FileName { get; set; } = string.Empty;
		public int LineNumber { get; set; }
		public uint Level { get; set; }
		public uint CweId { get; set; }
		public string SastId { get; set; } = string.Empty;
		public bool FalseAlarmMark { get; set; }
		public string FalseAlarmComment { get; set; } = string.Empty;
		public bool IsRetired { get; set; }
		public bool Favorite { get; set; }
		public bool TrialMode { get; set; }
		public AnalyzerType AnalyzerType { get; set; }

		/// <summary>Hashes of the lines before, at and after the warning (GetHashCodeEVBENOR).</summary>
		public uint CodePrev { get; set; }
		public uint CodeCurrent { get; set; }
		public uint CodeNext { get; set; }

		public SourceFilePositions Positions { get; set; } = new SourceFilePositions();
		public ICollection<string> ProjectNames { get; set; } = new SortedSet<string>();
		public List<string> AnalyzedSourceFiles { get; set; } = new List<string>();
		public AnalysisConfiguration AnalysisConfiguration { get; set; }

		public ErrorInfo Clone()
		{
			var clone = (ErrorInfo)MemberwiseClone();
			clone.Positions = new SourceFilePositions(Positions.ToList());
			clone.ProjectNames = new SortedSet<string>(ProjectNames);
			clone.AnalyzedSourceFiles = new List<string>(AnalyzedSourceFiles);
			return clone;
		}

		/// <summary>
		/// Adds the projects and analyzed files of a duplicate of this warning to this one;
		/// duplicates counts the project names that both already held.
		/// </summary>
		public ErrorInfo Merge(ErrorInfo other, out int duplicates)
		{
			duplicates = 0;
			if (other == null || ReferenceEquals(other, this))
				return this;
			var projects = ProjectNames as SortedSet<string> ?? new SortedSet<string>(ProjectNames);
			foreach (var project in other.ProjectNames)
				if (!projects.Add(project))
					duplicates++;
			ProjectNames = projects;
			foreach (var file in other.AnalyzedSourceFiles.Where(f => !AnalyzedSourceFiles.Contains(f)))
				AnalyzedSourceFiles.Add(file);
			FalseAlarmMark |= other.FalseAlarmMark;
			IsRetired |= other.IsRetired;
			Favorite |= other.Favorite;
			return this;
		}

		/// <summary>Interns the strings that repeat across many warnings of one report.</summary>
		public void InternAllFields()
		{
			ErrorCode = Intern(ErrorCode);
			Message = Intern(Message);
			FileName = Intern(FileName);
			SastId = Intern(SastId);
			ProjectNames = new SortedSet<string>(ProjectNames.Select(Intern));
		}

		private static string Intern(string value) => value == null ? null : string.Intern(value);

		/// <summary>The project names joined with '|', the form of the Projects column.</summary>
		public string GetProjectsString() => string.Join("|", ProjectNames.Where(p => !string.IsNullOrEmpty(p)));

		public string GetFalseAlarmComment() => FalseAlarmMark ? FalseAlarmComment ?? string.Empty : string.Empty;

		/// <summary>
		/// The key of a suppress-file row, in the order of the primary key that
		/// MessageBaseExtensions.ManufactureProjectTable sets.
		/// </summary>
		public object[] GetMessagePkValues() => new object[] { FileName ?? string.Empty, ErrorCode ?? string.Empty, Message ?? string.Empty, CodePrev, CodeCurrent, CodeNext };

		/// <summary>Writes this warning into a suppress-file row.</summary>
		public void FillRecord(DataRow row)
		{
			row[nameof(ProjectDataColumnNames.FileName)] = FileName ?? string.Empty;
			row[nameof(ProjectDataColumnNames.ErrorCode)] = ErrorCode ?? string.Empty;
			row[nameof(ProjectDataColumnNames.Message)] = Message ?? string.Empty;
			row[nameof(ProjectDataColumnNames.CodePrev)] = CodePrev;
			row[nameof(ProjectDataColumnNames.CodeCurrent)] = CodeCurrent;
			row[nameof(ProjectDataColumnNames.CodeNext)] = CodeNext;
			if (row.Table.Columns.Contains(nameof(ProjectDataColumnNames.Projects)))
				row[nameof(ProjectDataColumnNames.Projects)] = GetProjectsString();
		}

		/// <summary>
		/// The hash of a source line that the suppress files match on. White space does not count,
		/// so re-indenting a line keeps its hash; the value is the same in every process.
		/// </summary>
		public static uint GetHashCodeEVBENOR(string line)
		{
			uint hash = 2166136261;
			if (line == null)
				return hash;
			foreach (char c in line)
			{
				if (char.IsWhiteSpace(c))
					continue;
				hash = unchecked((hash ^ c) * 16777619);
			}
			return hash;
		}

		public override bool Equals(object obj) =>
			obj is ErrorInfo other
			&& (ReferenceEquals(this, other)
				|| ErrorCode == other.ErrorCode && Message == other.Message && FileName == other.FileName
				&& LineNumber == other.LineNumber && Level == other.Level && CweId == other.CweId
				&& CodePrev == other.CodePrev && CodeCurrent == other.CodeCurrent && CodeNext == other.CodeNext
				&& Positions.SequenceEqual(other.Positions));

		public override int GetHashCode() => HashCode.Combine(ErrorCode, Message, FileName, LineNumber, Level, CodeCurrent);

		public override string ToString() => $"{FileName}({LineNumber}): {ErrorCode}: {Message}";
	}
}
