/*
 * Reports a conditional expression whose true and false branches are the same, so the condition
 * does not change the result. VisitConditionalExpression passes each ?: node to ApplyRuleV3012
 * and, on a match, reports it with the normalized text of the true branch. Branches are compared
 * with SyntaxNodeUtils.CompareExpressions, then pairs of zero constants are exempted.
 */
using System;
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
  public class V3012CSharpRule : ISingleErrorCodeRule, IVisitConditionalExpressionRule
  {
    public const string errorCode = "V3012";
    private const uint defaultLevel = 1;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public string ErrorCode => errorCode;
    public uint Level => defaultLevel;
    public uint CWEId => 783;

    public void VisitConditionalExpression(SemanticModelAdapter model, VisitInfo visitInfo, ConditionalExpressionSyntax node, AnalysisResults results)
    {
      if (ApplyRuleV3012(model, node))
      {
        results.AppendError(this, node, AnalyzerResources.V3012Message,
          string.Format(AnalyzerResources.V3012VerboseMessage, node.WhenTrue.GetNormalizedText()));
      }
    }

    private bool ApplyRuleV3012(SemanticModelAdapter model, ConditionalExpressionSyntax node)
    {
      // The flags are combined into one value and passed together to CompareExpressions.
      var options =   SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue
                    | SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue
                    | SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest
                    | SyntaxNodeUtils.NodesComparrisonOptions.CompareStructPrefixOperation
                    | SyntaxNodeUtils.NodesComparrisonOptions.CompareStructPostfixOperation
                    | SyntaxNodeUtils.NodesComparrisonOptions.CompareStructCast
                    | SyntaxNodeUtils.NodesComparrisonOptions.CompareStructAssignment
                    | SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile;
      // Branches that differ under these options end the check with no report.
      if (!SyntaxNodeUtils.CompareExpressions(model, node.WhenTrue, node.WhenFalse, options))
      {
        return false;
      }
      // Pairs like "-0.0" and "+0.0" or "0.0" (a minus on one side only), or identical numeric
      // literals, get a further check on their constant values.
      if ( (node.WhenTrue.IsKind(SyntaxKind.UnaryMinusExpression)
        && !node.WhenFalse.IsKind(SyntaxKind.UnaryMinusExpression))
        ||
        (!node.WhenTrue.IsKind(SyntaxKind.UnaryMinusExpression)
        && node.WhenFalse.IsKind(SyntaxKind.UnaryMinusExpression)
        || SyntaxFactory.AreEquivalent(node.WhenTrue, node.WhenFalse)
        && node.WhenTrue.IsKind(SyntaxKind.NumericLiteralExpression)))
      {
        // If both constant values are zero of the same boxed type (int 0, double 0.0 or float
        // 0.0f), no report is made: flag ? -0.0 : 0.0 gives -0.0 and 0.0, which compare equal as
        // doubles, so it is skipped. A null value on either side keeps the report.
        var trueValue = model.GetConstantValue(node.WhenTrue).Value;
        var falseValue = model.GetConstantValue(node.WhenFalse).Value;
        if (   trueValue != null
            && falseValue != null
            && ((trueValue.Equals(0) && falseValue.Equals(0))
              || (trueValue.Equals(0.0) && falseValue.Equals(0.0))
              || (trueValue.Equals(0.0f) && falseValue.Equals(0.0f))))
        {
          return false;
        }
      }
      // Every other match, such as flag ? x : x, is reported.
      return true;
    }
  }
}
