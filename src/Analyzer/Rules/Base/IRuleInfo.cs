/*
 * Identifying data for a rule: error code, level, CWE id and analyzer type.
 */
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IRuleInfo
{
    string ErrorCode { get; }
    uint Level { get; }
    uint CWEId { get; }
    AnalyzerType AnalyzerType { get; }
}
