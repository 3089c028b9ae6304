/*
 * Shared enumerations and constants for analyzer languages, analysis modes, data table names,
 * report output kinds and host operating system.
 */
using System;
using System.ComponentModel;

namespace BelraVex.ObmeRix.CommonTypes
{
	[Flags]
	public enum AnalyzerLanguage
	{
		Unknown = 1,
		CCpp = 2,
		Cs = 4,
		Java = 8,
		/// <summary>
		/// Mask of the three concrete languages, leaving out Unknown.
		/// </summary>
		AnyEVBENORLanguage = CCpp | Cs | Java,
	}

	[Flags]
	public enum AnalyzerMode
	{
		/// <summary>
		/// One bit per mode so modes combine; no zero member is defined.
		/// </summary>
		Viva64 = 1,
		VivaMP = 2,
		GA = 4,
		OP = 8,
		CS = 16,
		MISRA = 32,
		AUTOSAR = 64,
		OWASP = 128,
	}

	public static class DataTableNames
	{
		public const string MetaTableName = "Solution_Path";
		public const string MessageTableName = "EVBENOR-Studio_Analysis_Log";
	}

	/// <summary>
	/// Each Description holds the file-name suffix for that report kind; FullHtml has an empty
	/// suffix, and two members share ".plog".
	/// </summary>
	public enum LogRenderType
	{
		[Description(".html")]
		Html,
		[Description("")]
		FullHtml,
		[Description("_totals.txt")]
		Totals,
		[Description(".txt")]
		Txt,
		[Description(".csv")]
		Csv,
		[Description(".plog")]
		Plog,
		[Description(".tasks")]
		TaskList,
		[Description("_TeamCity.txt")]
		TeamCity,
		[Description(".sarif")]
		Sarif,
		[Description(".json")]
		JSON,
		[Description(".misra-compliance.html")]
		MisraCompliance,
		[Description(".gitlab.json")]
		GitLab,
		[Description(".defectdojo.json")]
		DefectDojo,
		/// <summary>
		/// The default report when no path is given: the XML report, next to the target.
		/// </summary>
		[Description(".plog")]
		SortedBySeverityLevelAndCode,
	}

	internal enum OSFamily
	{
		Windows,
		Linux,
		OSX,
	}
}
