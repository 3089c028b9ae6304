/*
 * Reports the first statement that follows a point marked unreachable inside a block. VisitBlock
 * defers Apply until the block has been visited, when the walker's reachability tag can be read.
 * Apply finds the tagged statement and skips it along with empty statements and local functions.
 * It then reports the next statement once per visit context, storing its own tag to mark the
 * report.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3142CSharpRule : ISingleErrorCodeRule, IVisitBlockRule
    {
        #region IRuleInfo

        public string ErrorCode => "V3142";

        public uint Level => 2;

        public uint CWEId => 561;

        public AnalyzerType AnalyzerType => (AnalyzerType)4;

        #endregion

        #region IVisitBlock

        /// <summary>
        /// Apply runs only after the block's visit finishes, so it sees the reachability tag set
        /// during that visit.
        /// </summary>
        public void VisitBlock(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            BlockSyntax node,
            AnalysisResults results
        ) => visitInfo.AfterNodeVisit += (_, _) => Apply(visitInfo, node, results);

        #endregion

        public void Apply(VisitInfo visitInfo, BlockSyntax node, AnalysisResults results)
        {
            // An empty block has nothing to report.
            if (node.Statements.LastOrDefault() is null)
                return;

            // Blocks containing text excluded by preprocessor directives are skipped.
            if (node.DescendantTrivia().Any(x => x.IsKind(SyntaxKind.DisabledTextTrivia)))
                return;

            var tagReach = visitInfo.Tag.Get<SyntaxNode>(visitInfo.ParentContainer.Walker.ReachabilityTagger);

            // A tag set by this rule means a statement was already reported in this context;
            // without a reachability tag there is no unreachable point.
            if (visitInfo.Tag.Get<object>(this) is not null ||
                tagReach is null)
                return;

            // Statements before the one that is, or contains, the tagged node are dropped, so the
            // sequence starts at that statement.
            var unreachableBlock = node.Statements
                                       .SkipWhile(x => !x.Equals(tagReach) && !x.Contains(tagReach));

            for (int i = 0; i < unreachableBlock.Count(); i++)
            {
                var st = unreachableBlock.ElementAt(i);

                // The tagged statement itself, empty statements and local functions are never
                // reported.
                if (st is EmptyStatementSyntax ||
                    st is LocalFunctionStatementSyntax ||
                    tagReach.Equals(st) ||
                    st.Contains(tagReach))
                    continue;

                if (i > 0)
                {
                    var prevStatement = unreachableBlock.ElementAt(i - 1);

                    // A return or throw directly after a call statement that holds the tag ends
                    // the check without a report.
                    if (prevStatement is ExpressionStatementSyntax { Expression: InvocationExpressionSyntax } &&
                        (tagReach == prevStatement ||
                         prevStatement.Contains(tagReach)) &&
                         (st is ReturnStatementSyntax || st is ThrowStatementSyntax))
                        return;
                }

                var level = Level;

                if (node.IsInsideUnitTestMarked(visitInfo.Model))
                    return;

                results.AppendError(this, st, AnalyzerResources.V3142Message, level: level);
                // Tagging marks this context as reported, so later runs of Apply stop at the check
                // above.
                visitInfo.Tag.Set(this);

                return;
            }
        }
    }
}
