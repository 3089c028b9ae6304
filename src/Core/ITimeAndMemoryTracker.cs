/*
 * Settable record of one source file's path, its analysis time and its memory usage. The memory
 * usage is nullable, so it may be left unset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Core;

public interface ITimeAndMemoryTracker {
    TimeSpan AnalysisTime { get; set; }
    long? MemoryUsage { get; set; }
    string SourceFilePath { get; set; }
}
