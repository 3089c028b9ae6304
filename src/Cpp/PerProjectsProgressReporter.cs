namespace BelraVex.ObmeRix.Cpp
{
    /// <summary>
    /// The progress of the C++ analyser, of which the start keeps only the stage names.
    /// </summary>
    public static class PerProjectsProgressReporter
    {
        public enum AnalysisStage
        {
            Analyzation,
            UploadingAndDeletingFiles
        }
    }
}
