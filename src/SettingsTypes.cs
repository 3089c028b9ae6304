/*
 * Enumerations for analysis settings: timeouts, C++ run modes, incremental-analysis limits and
 * display depth, help language, preprocessor choices, log saving and trace verbosity.
 */
namespace BelraVex.ObmeRix
{
	/// <summary>
	/// Values are seconds, e.g. 1800 is 30 minutes; AnalysisTimeoutUndefined (999999 seconds, about
	/// 11.5 days) leaves the timeout unlimited.
	/// </summary>
	public enum AnalysisTimeout
	{
		Minutes10 = 600,
		Minutes30 = 1800,
		Hour1 = 3600,
		AnalysisTimeoutUndefined = 999999,
	}

	public enum CppAnalysisRunMode
	{
		AnalysisCanceled,
		Default,
		Analysis,
		CppAnalysis,
		FirstRun,
		MergeRun,
		SecondRun,
	}

	public enum IncrementalAnalysisTimeout
	{
		/// <summary>
		/// Values are seconds, e.g. 300 is five minutes, with the same 999999 sentinel as
		/// AnalysisTimeout.
		/// </summary>
		Seconds60 = 60,
		Seconds120 = 120,
		Seconds300 = 300,
		Seconds600 = 600,
		IncrementalAnalysisTimeoutUndefined = 999999,
	}

	public enum IncrementalDepthLevels
	{
		Preserve_Current_Levels,
		Show_Level1_Only,
		Show_Level1_and_Level2,
		Show_All_Levels,
	}

	public enum IntegratedHelpLanguage
	{
		English,
		Russian,
	}

	public enum PreprocessorEnum
	{
		/// <summary>
		/// Unknown is -1, so VisualCPP starts at 0 and the rest count up to 10.
		/// </summary>
		Unknown = -1,
		VisualCPP = 0,
		Clang,
		VisualCPPAfterClang,
		BorlandCpp,
		MicrosoftClang,
		gcc,
		keil5arm,
		iar_arm,
		ClangCL,
		ti_arm_cgt,
		c6000,
	}

	public enum PreprocessorOptions
	{
		/// <summary>
		/// These three take 0, 1 and 2, matching their PreprocessorEnum namesakes.
		/// </summary>
		VisualCPP,
		Clang,
		VisualCPPAfterClang,
	}

	public enum SaveModifiedLogStates
	{
		Ask_Always,
		Yes,
		No,
	}

	public enum TraceMode
	{
		Off,
		Information,
		Verbose,
	}
}
