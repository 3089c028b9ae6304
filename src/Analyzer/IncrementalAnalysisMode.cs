/*
 * Incremental analysis modes; NoIncrementalAnalysis is the zero default.
 */
using EvbenorReportsLibrary.AnalyzerReport;

namespace BelraVex.ObmeRix.Analyzer;

public enum IncrementalAnalysisMode
{
    NoIncrementalAnalysis,
    Scan,
    AppendScan,
    Analyze,
    ScanAndAnalyze,
    Plugin,
}
