namespace EvbenorReportsLibrary.AnalyzerReport
{
	/// <summary>
	/// One message of a suppress file, by its key: two files that hold the same warning give equal
	/// messages, so messages can be counted once across files.
	/// </summary>
	public sealed record InternalSuppressMessage(string FileName, string ErrorCode, string Message,
		uint CodePrev, uint CodeCurrent, uint CodeNext);
}
