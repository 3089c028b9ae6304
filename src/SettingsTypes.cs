namespace BelraVex.ObmeRix
{
	public delegate void Action();

	public enum AnalysisStage
	{
		Intermodular,
		Analysis,
	}

	/// <summary>
	/// Values are seconds, e.g. 1800 is 30 minutes; No_timeout is 999999 seconds, about 11.5 days.
	/// </summary>
	public enum AnalysisTimeout
	{
		After_10_minutes = 600,
		After_30_minutes = 1800,
		After_60_minutes = 3600,
		No_timeout = 999999,
	}

	public enum CppAnalysisRunMode
	{
		AnalysisCanceled,
		Default,
		FirstRun,
		MergeRun,
		SecondRun,
	}

	public enum IncrementalAnalysisTimeout
	{
		After_1_minute = 60,
		After_2_minutes = 120,
		After_5_minutes = 300,
		After_10_minutes = 600,
		No_timeout = 999999,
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
		/// Unknown is -1 so VisualCPP keeps 0 and later members count up from 1.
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
