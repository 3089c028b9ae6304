/*
 * Reports an if statement whose body opens with a nested if, a while, or a call whose condition or
 * argument contradicts the outer condition, as in if (a < b) { if (b < a) ... }. VisitIfStatement
 * passes the node to ApplyRuleV3011, which picks the body's first statement. ApplyRuleV3011_Impl
 * takes the condition or the call arguments from it, and TryGetAntiConditions decides, using
 * IsAntiExpressions to test one pair of expressions. The ref/out KeyValuePair carries the
 * contradicting pair back up, with the outer expression as Key and the inner one as Value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
  /// <summary>
  /// Error code, level and analyzer type are fixed values; diagnostics come only from the
  /// if-statement visit.
  /// </summary>
  public class V3011CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule
  {
    public const string errorCode = "V3011";
    private const uint defaultLevel = 1;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public string ErrorCode => errorCode;
    public uint Level => defaultLevel;
    public uint CWEId => 570;

    public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, Microsoft.CodeAnalysis.CSharp.Syntax.IfStatementSyntax node, AnalysisResults results)
    {
      // The Key check keeps a report from being made without a located outer expression.
      if (ApplyRuleV3011(model, node, out var antiConditions)
        && antiConditions.Key != null)
      {
        // The inner expression is listed first, then the outer one, and the verbose message gets
        // their line numbers in the same order.
        results.AppendError(this, new List<SyntaxNode> { antiConditions.Value, antiConditions.Key }, AnalyzerResources.V3011Message,
          string.Format(AnalyzerResources.V3011VerboseMessage, antiConditions.Value.GetLineNumber(), antiConditions.Key.GetLineNumber()));
      }
    }

    private bool ApplyRuleV3011(SemanticModelAdapter model, IfStatementSyntax node, out KeyValuePair<SyntaxNode, SyntaxNode> antiConditions)
    {
      // Both nodes stay null on any false return.
      antiConditions = default(KeyValuePair<SyntaxNode, SyntaxNode>);
      var lastStatement = node.Statement;
      var condition = node.Condition;
      var statement = lastStatement;
      // For a block body, only its first statement is examined, so a nested if further down the
      // block is not checked; an empty block yields false.
      if (lastStatement.IsKind(SyntaxKind.Block))
      {
        var blockStatements = (lastStatement as BlockSyntax).Statements;
        if(blockStatements.Count == 0)
          return false;
        statement = blockStatements.First();
      }
      return ApplyRuleV3011_Impl(model, condition, statement, ref antiConditions);
    }

    private bool ApplyRuleV3011_Impl(SemanticModelAdapter model, ExpressionSyntax firstCond,
                                     StatementSyntax statement, ref KeyValuePair<SyntaxNode, SyntaxNode> antiConditions)
    {
      ExpressionSyntax secCond = null;
      // Parentheses are stripped so that (x) and x compare alike.
      firstCond = firstCond.SkipParenthesize();
      // Only if and while conditions are compared directly; any statement other than these or an
      // expression statement ends the check.
      if (statement.IsKind(SyntaxKind.IfStatement))
      {
        secCond = (statement as IfStatementSyntax).Condition.SkipParenthesize();
      }
      else if (statement.IsKind(SyntaxKind.WhileStatement))
      {
        secCond = (statement as WhileStatementSyntax).Condition.SkipParenthesize();
      }
      else if (statement.IsKind(SyntaxKind.ExpressionStatement))
      {
        // An expression statement counts only when it is a call; any other expression becomes null
        // here and is rejected by the callee.
        var expr = (statement as ExpressionStatementSyntax).Expression;
        return InAntiConditionsInInvocationExpr(model, firstCond, expr as InvocationExpressionSyntax, ref antiConditions);
      }
      else
      {
        return false;
      }
      return TryGetAntiConditions(model, firstCond, secCond, ref antiConditions);
    }

    private bool TryGetAntiConditions(SemanticModelAdapter model, ExpressionSyntax firstCond,
                                      ExpressionSyntax secCond, ref KeyValuePair<SyntaxNode, SyntaxNode> antiConditions, bool ignoreLogicalNot = false)
    {
      // A binary outer condition is split by SyntaxNodeUtils.ParseBooleanBinaryExpression into
      // operand expressions and a changedVars list; if the inner condition mentions any changed
      // variable, no warning is given.
      if (firstCond is BinaryExpressionSyntax binaryExpression)
      {
        var exprs = new List<ExpressionSyntax>();
        var changedVars = new List<ExpressionSyntax>();
        var boolBinExpr = binaryExpression;
        SyntaxNodeUtils.ParseBooleanBinaryExpression(model, exprs, changedVars, boolBinExpr, boolBinExpr.OperatorToken);
        // An || condition holds with either side false, so it never yields a warning.
        if (binaryExpression.OperatorToken.IsOperatorEqual("||"))
        {
          return false;
        }
        if (IsChangedVarsInExprs(model, changedVars, secCond))
        {
          return false;
        }
        // Under && every operand holds inside the body, so one operand opposite to the inner
        // condition is enough: with a < b && c, an inner b < a is reported against a < b.
        if (boolBinExpr.OperatorToken.IsOperatorEqual("&&"))
        {
          var foundExpr = exprs.Where(expr => IsAntiExpressions(model, expr, secCond, ignoreLogicalNot));
          if (foundExpr.Count() == 0)
          {
            return false;
          }
          // An opposite comparison placed inside a Debug.Assert call is let through without a
          // report.
          if (IsOppositeExpressionsInsideDebugAssert(model, foundExpr.First(), secCond))
          {
            return false;
          }
          antiConditions = new KeyValuePair<SyntaxNode, SyntaxNode>(foundExpr.First(), secCond);
          return true;
        }
        else
        {
          // Any other binary operator, such as == or <, is compared as a whole against the inner
          // condition.
          if (!IsAntiExpressions(model, firstCond, secCond, ignoreLogicalNot))
          {
            return false;
          }
          if (IsOppositeExpressionsInsideDebugAssert(model, firstCond, secCond))
          {
            return false;
          }
        }
      }
      else
      {
        // Non-binary conditions must be of the same kind unless either is a logical not, so x
        // against !x is still compared while a call against a member access is not.
        var firstKind = firstCond.Kind();
        var secKind = secCond.Kind();
        if (firstKind != SyntaxKind.LogicalNotExpression
          && secKind != SyntaxKind.LogicalNotExpression
          && firstKind != secKind)
        {
          return false;
        }
        if (!IsAntiExpressions(model, firstCond, secCond, ignoreLogicalNot))
        {
          return false;
        }
      }
      // Reached for a whole non-&& binary condition or a non-binary one, both already confirmed as
      // opposite.
      antiConditions = new KeyValuePair<SyntaxNode, SyntaxNode>(firstCond, secCond);
      return true;
    }

    /// <summary>
    /// Recognizes two shapes: an identifier against its logical negation, and two binary
    /// expressions over the same pair of operands.
    /// </summary>
    private bool IsAntiExpressions(SemanticModelAdapter model, ExpressionSyntax first, ExpressionSyntax second, bool ignoreLogicalNot = false)
    {
      var isSynonymousExpr         = false;
      var isReversedSynonymousExpr = false;

      if (first.IsKind(SyntaxKind.IdentifierName) && second is PrefixUnaryExpressionSyntax
        || first is PrefixUnaryExpressionSyntax && second.IsKind(SyntaxKind.IdentifierName))
      {
        var prefix = (first is PrefixUnaryExpressionSyntax
          ? first
          : second) as PrefixUnaryExpressionSyntax;
        var condition = (first.IsKind(SyntaxKind.IdentifierName)
          ? first
          : second);
        if (!prefix.IsKind(SyntaxKind.LogicalNotExpression))
        {
          return false;
        }
        // Set for call arguments, so x against !x is not reported there.
        if (ignoreLogicalNot)
        {
          return false;
        }
        // The identifier is matched by value against the operand of the !.
        return SyntaxNodeUtils.CompareExpressions(model, condition, prefix.Operand, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);
      }
      else if (first is BinaryExpressionSyntax && second is BinaryExpressionSyntax)
      {
        var binF = first as BinaryExpressionSyntax;
        var binS = second as BinaryExpressionSyntax;
        var leftF = binF.Left.SkipParenthesize();
        var rightF = binF.Right.SkipParenthesize();
        var leftS = binS.Left.SkipParenthesize();
        var rightS = binS.Right.SkipParenthesize();
        // Operands are matched in the same order first and, only if that fails, swapped; so both
        // flags are never true together, and equal flags mean no operand match at all.
        isSynonymousExpr = SyntaxNodeUtils.CompareExpressions(model, leftF, leftS, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
                        && SyntaxNodeUtils.CompareExpressions(model, rightF, rightS, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);
        if (!isSynonymousExpr)
        {
          isReversedSynonymousExpr = SyntaxNodeUtils.CompareExpressions(model, leftF, rightS, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
                                  && SyntaxNodeUtils.CompareExpressions(model, rightF, leftS, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);
        }
        if (isSynonymousExpr == isReversedSynonymousExpr)
        {
          return false;
        }
        // Same-order operands need operators that IsAntiOperations treats as opposite.
        var isSynonymousOperations =   isSynonymousExpr
                                    && SyntaxNodeUtils.IsAntiOperations(binF.OperatorToken, binS.OperatorToken);
        // Swapped operands with == or != contradict when the operators are opposite, as in a == b
        // against b != a.
        var isReversedOperandsEquOperations = isReversedSynonymousExpr
                                           && SyntaxNodeUtils.IsAntiOperations(binF.OperatorToken, binS.OperatorToken)
                                           && (binF.OperatorToken.ValueText.Equals("==")
                                            || binF.OperatorToken.ValueText.Equals("!="));
        // Swapped operands under the same strict operator contradict: a < b against b < a; a > b
        // against b < a differs in operator and is not counted.
        var isReversedOperandsLtGtOperations =   isReversedSynonymousExpr
                                             &&  binF.OperatorToken.IsEquivalentTo(binS.OperatorToken)
                                             && (binF.OperatorToken.ValueText.Equals("<")
                                              || binF.OperatorToken.ValueText.Equals(">"));
        return                          isSynonymousOperations
                               ||   isReversedOperandsEquOperations
                               || isReversedOperandsLtGtOperations;
      }
      return false;
    }

    /// <summary>
    /// True when any identifier below expr matches a changed variable by value; an empty list
    /// returns false at once.
    /// </summary>
    private bool IsChangedVarsInExprs(SemanticModelAdapter model, List<ExpressionSyntax> changedVars, ExpressionSyntax expr)
    {
      if (changedVars.Count == 0)
      {
        return false;
      }
      foreach (var item in expr.DescendantNodes().OfType<IdentifierNameSyntax>())
      {
        if (changedVars.Any(p => SyntaxNodeUtils.CompareExpressions(model, item, p, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Each call argument is tried as the inner condition in order, and the first contradicting one
    /// fills antiConditions; a null invocation or an empty argument list yields false.
    /// </summary>
    private bool InAntiConditionsInInvocationExpr(SemanticModelAdapter model, ExpressionSyntax firstCond, InvocationExpressionSyntax invocationExpr, ref KeyValuePair<SyntaxNode, SyntaxNode> antiConditions)
    {
      if (invocationExpr == null)
      {
        return false;
      }
      var arguments = invocationExpr
        .ArgumentList
        .Arguments;
      if (arguments.Count == 0)
      {
        return false;
      }
      foreach (var expr in arguments.Select(p => p.Expression))
      {
        if (TryGetAntiConditions(model, firstCond, expr, ref antiConditions, true))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Both expressions must be binary and form one of the complementary pairs in
    /// IsOppositeOperations; only then is the inner expression's position checked.
    /// </summary>
    private bool IsOppositeExpressionsInsideDebugAssert(SemanticModelAdapter model, ExpressionSyntax firstExpression, ExpressionSyntax secondExpressionSyntax)
    {
      var firstExpr = firstExpression as BinaryExpressionSyntax;
      if (firstExpr != null)
      {
        var secondExpr = secondExpressionSyntax as BinaryExpressionSyntax;
        if ((secondExpr != null) && IsOppositeOperations(firstExpr.Kind(), secondExpr.Kind()))
        {
          return IsInsideDebugAssert(model, secondExpressionSyntax);
        }
      }
      return false;
    }

    /// <summary>
    /// The pairs are symmetric: == with !=, &gt;= with &lt;, and &lt;= with &gt;.
    /// </summary>
    private bool IsOppositeOperations(SyntaxKind firstKind, SyntaxKind secondKind)
    {
      if (firstKind == SyntaxKind.NotEqualsExpression && secondKind == SyntaxKind.EqualsExpression
        || firstKind == SyntaxKind.EqualsExpression && secondKind == SyntaxKind.NotEqualsExpression)
      {
        return true;
      }
      if (firstKind == SyntaxKind.GreaterThanOrEqualExpression && secondKind == SyntaxKind.LessThanExpression
        || firstKind == SyntaxKind.LessThanExpression && secondKind == SyntaxKind.GreaterThanOrEqualExpression)
      {
        return true;
      }
      if (firstKind == SyntaxKind.LessThanOrEqualExpression && secondKind == SyntaxKind.GreaterThanExpression
        || firstKind == SyntaxKind.GreaterThanExpression && secondKind == SyntaxKind.LessThanOrEqualExpression)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Walks up from the expression only to the nearest enclosing block, so just the statement
    /// holding it is searched; an invocation resolving to a method named Assert on
    /// System.Diagnostics.Debug counts.
    /// </summary>
    private bool IsInsideDebugAssert(SemanticModelAdapter model, ExpressionSyntax expression)
    {
      var parent = expression.Parent;
      while (parent != null && !(parent is BlockSyntax))
      {
        if (parent.IsKind(SyntaxKind.InvocationExpression)
          && model.TryGetSymbol(parent, out IMethodSymbol method)
          && method.Name == "Assert"
          && method.ContainingType.AreTypesEqual(typeof(Debug)))
        {
          return true;
        }
        parent = parent.Parent;
      }
      return false;
    }
  }
}
