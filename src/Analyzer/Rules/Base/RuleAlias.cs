/*
 * Holds fixed identifying data for an analyzer rule: error code, analyzer type, level, CWE id and
 * SAST ids. It also has an enabled flag that starts true and can be changed.
 */
using System.Collections.Generic;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    public class RuleAlias : ISASTRuleInfo, IRuleInfo
    {
        public string ErrorCode { get; }

        public AnalyzerType AnalyzerType { get; }

        public uint Level { get; }

        public uint CWEId { get; }

        public IEnumerable<string> SASTIds { get; }

        public bool IsEnabled { get; set; } = true;

        public RuleAlias(string errorCode, AnalyzerType analyzerType, uint level, uint? cweId = null, params string[] sastIds)
        {
            ErrorCode = errorCode;
            AnalyzerType = analyzerType;
            
            Level = level;
            // A missing CWE id is stored as 0.
            CWEId = cweId.GetValueOrDefault();

            // With no SAST ids passed, this is an empty array.
            SASTIds = sastIds;
        }
    }
}
