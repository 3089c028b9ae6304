using System;

namespace BelraVex.ObmeRix.Analyzer;

/// <summary>
/// Where a failed project evaluation is announced, so that the start can report it once, in the
/// words that fit its cause (unsupported SDK, missing SDK, other).
/// </summary>
public static class ProjectEvaluationCache
{
    public static event EventHandler<ProjectEvaluationErrorEventArgs> ErrorOnProjectEvaluation;

    public static void ReportEvaluationError(string targetPath, Exception exception) =>
        ErrorOnProjectEvaluation?.Invoke(null, new ProjectEvaluationErrorEventArgs(targetPath, exception));
}

public class ProjectEvaluationErrorEventArgs : EventArgs
{
    public string TargetPath { get; }
    public Exception Exception { get; }

    public ProjectEvaluationErrorEventArgs(string targetPath, Exception exception)
    {
        TargetPath = targetPath;
        Exception = exception;
    }
}
