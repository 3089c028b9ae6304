using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BelraVex.ObmeRix.Core
{
    /// <summary>
    /// What is measured while one file is analysed: the time, and the memory when it is measured.
    /// </summary>
    public class InformationAboutAnalyzedFile : ITimeAndMemoryTracker
    {
        public TimeSpan AnalysisTime { get; set; }

        public long? MemoryUsage { get; set; }

        public string SourceFilePath { get; set; }
    }

    /// <summary>
    /// The task that analyses one C# file when the analyser's performance is logged: it records how
    /// long the analysis of the file took.
    /// </summary>
    public class CsTimeAndMemoryTrackerTask : Task, ITimeAndMemoryTracker
    {
        private readonly InformationAboutAnalyzedFile _information;

        public CsTimeAndMemoryTrackerTask(Action action, string sourceFilePath, InformationAboutAnalyzedFile information)
            : this(new Box(), sourceFilePath, information, action)
        {
        }

        private CsTimeAndMemoryTrackerTask(Box self, string sourceFilePath, InformationAboutAnalyzedFile information, Action action)
            : base(() => self.Task.Measure(action))
        {
            self.Task = this;
            _information = information ?? new InformationAboutAnalyzedFile();
            _information.SourceFilePath = sourceFilePath;
        }

        public TimeSpan AnalysisTime
        {
            get => _information.AnalysisTime;
            set => _information.AnalysisTime = value;
        }

        public long? MemoryUsage
        {
            get => _information.MemoryUsage;
            set => _information.MemoryUsage = value;
        }

        public string SourceFilePath
        {
            get => _information.SourceFilePath;
            set => _information.SourceFilePath = value;
        }

        private void Measure(Action action)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                action();
            }
            finally
            {
                AnalysisTime = stopwatch.Elapsed;
            }
        }

        /// <summary>
        /// The task body runs after construction, so it reaches the task through this holder.
        /// </summary>
        private sealed class Box
        {
            public CsTimeAndMemoryTrackerTask Task;
        }
    }
}
