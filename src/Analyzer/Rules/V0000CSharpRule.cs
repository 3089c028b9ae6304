/*
 * Declares a rule with fixed metadata (error code V0000, level 1, CWE id 0, unknown analyzer type)
 * and a variable-declarator visit that does nothing, so it adds nothing to the results.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    [DisableRule]
    public class V0000CSharpRule : ISingleErrorCodeRule, IVisitVariableDeclaratorRule
    {
        public const string errorCode = "V0000";

        public AnalyzerType AnalyzerType
        {
            get { return AnalyzerType.Unknown; }
        }

        public string ErrorCode
        {
            get { return errorCode; }
        }

        public uint Level { get { return 1; } }
        public uint CWEId { get { return 0; } }

        /// <summary>
        /// The body is empty, so results is left unchanged for every declarator visited.
        /// </summary>
        public void VisitVariableDeclarator(SemanticModelAdapter model, VisitInfo visitInfo, VariableDeclaratorSyntax node, AnalysisResults results)
        {
        }
    }
}
