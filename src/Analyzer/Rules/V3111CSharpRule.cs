/*
 * Reports comparisons against null of a value whose type is a type parameter not known to be a
 * reference type, by walking every node of a class or struct declaration. Three forms are checked:
 * == or != with a null literal on either side, a ?. access on such a value, and Equals calls
 * declared on or overriding System.Object that pass null and such a value. CheckNodes requires the
 * null literal and hands the other operand to CheckGenericNode, which filters out default
 * expressions and arguments to Debug or Contract members before ShowError reports. TargetNodes
 * lives on the rule instance and stops a node from being reported twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using EvbenorReportsLibrary.AnalyzerReport.Enums;


namespace BelraVex.ObmeRix.Analyzer.Rules {
  public class V3111CSharpRule : ISingleErrorCodeRule, IVisitClassDeclarationRule, IVisitStructDeclarationRule {
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public string ErrorCode => "V3111";
    public uint Level => 3;
    public uint CWEId => 0;

    /// <summary>
    /// Nodes already reported, kept for the rule's lifetime; the walk of an enclosing type also
    /// covers nested type declarations, so the same node can be reached more than once.
    /// </summary>
    private List<SyntaxNode> TargetNodes { get; set; } = new List<SyntaxNode>();

    public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results) {
      ApplyRule(model, visitInfo, node, results);
    }

    public void VisitStructDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, StructDeclarationSyntax node, AnalysisResults results) {
      ApplyRule(model, visitInfo, node, results);
    }

    private void ShowError(SyntaxNode? node, SyntaxNode? exp, AnalysisResults results) {
      if (node is null || exp is null) { return; }
      if (TargetNodes.Any(x => x == node)) { return; }

      var mes = AnalyzerResources.V3111Message;

      // The verbose message shows the offending operand's text with its parentheses removed.
      var vmes = string.Format(AnalyzerResources.V3111VerboseMessage, exp.GetNormalizedText());
      results.AppendError(this, node, mes, vmes);

      TargetNodes.Add(node);
    }

    private void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, TypeDeclarationSyntax body, AnalysisResults results) {
      if (body is null) { return; }

      var expressions = body.DescendantNodesAndSelf();

      foreach (var node in expressions) {

        if (node.IsKind(SyntaxKind.EqualsExpression) || node.IsKind(SyntaxKind.NotEqualsExpression)) {
          var expression = (BinaryExpressionSyntax)node;

          // Null on the left is tried first; only when that makes no report is null on the right
          // tried.
          if (CheckNodes(model, expression, expression.Left, expression.Right, results) ||
                  !CheckNodes(model, expression, expression.Right, expression.Left, results)) {
            continue;
          }
        }

        if (node.IsKind(SyntaxKind.ConditionalAccessExpression)) {
          var expression = (ConditionalAccessExpressionSyntax)node;
          // The receiver of ?. is the value being tested for null, so it is checked with its
          // parentheses stripped.
          var ce = expression?.Expression?.SkipParenthesize();
          if (ce is not null) {
            CheckGenericNode(model, expression, ce, results);
          }
          continue;
        }

        if (node.IsKind(SyntaxKind.InvocationExpression)) {
          var expression = (InvocationExpressionSyntax)node;
          var smb = model.GetSymbol(expression) as IMethodSymbol;
          if (expression?.ArgumentList?.Arguments is null || smb is null ||
                smb.Name is null || smb.ContainingType is null) {
            continue;
          }

          // Only methods declared on System.Object, or overriding one of its methods, qualify;
          // other Equals methods are skipped.
          if (!smb.ContainingType.FullName().Equals(typeof(object).FullName, StringComparison.InvariantCulture) &&
                            !smb.GetOverridenMethods().Any(
                            x => x?.ContainingType?.FullName()?.Equals(typeof(object).FullName, StringComparison.InvariantCulture) == true)) {
            continue;
          }

          if (smb.Name.Equals("Equals", StringComparison.InvariantCulture)) {
            // Instance form x.Equals(null): the single argument must be the null literal, and the
            // generic value comes from the invoked expression.
            if (expression.ArgumentList.Arguments.Count == 1) {
              if (!CheckNodes(model, expression, expression.ArgumentList.Arguments[0].Expression,
                       expression.Expression?.GetExpression(), results)) {
                continue;
              }
            }
            else if (expression.ArgumentList.Arguments.Count == 2) {
              // Static form Equals(a, b): null may be either argument, so both orders are tried.
              if (!CheckNodes(model, expression, expression.ArgumentList.Arguments[0].Expression,
                      expression.ArgumentList.Arguments[1].Expression, results)) {
                CheckNodes(model, expression, expression.ArgumentList.Arguments[1].Expression,
                      expression.ArgumentList.Arguments[0].Expression, results);
              }
            }
          }
        }
      }
    }

    private bool CheckNodes(SemanticModelAdapter model, SyntaxNode? main, SyntaxNode? one, SyntaxNode? two, AnalysisResults results) {
      // Reports only when 'one' is a null literal (parentheses ignored) and 'two' passes
      // CheckGenericNode; the result says whether a report was made.
      if (main is null || one is null || two is null) { return false; }
      return one.SkipParenthesize().IsKind(SyntaxKind.NullLiteralExpression)
          && CheckGenericNode(model, main, two, results);
    }

    private bool CheckGenericNode(SemanticModelAdapter model, SyntaxNode? main, SyntaxNode? node, AnalysisResults results) {
      if (main is null || node is null) { return false; }

      var noparen = node.SkipParenthesize();
      var smb = model.GetTypeSymbol(noparen);
      // Only a type parameter whose IsReferenceType is false is flagged; a type parameter
      // constrained to reference types, or any other kind of type, returns false.
      if (smb == default || smb.IsReferenceType || smb.Kind != SymbolKind.TypeParameter) { return false; }

      // Operands that contain a default expression, such as default(T), are not reported.
      var result = noparen.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.DefaultExpression));
      if (result) { return false; }

      // A comparison nested anywhere inside a call to a member of System.Diagnostics.Debug or
      // System.Diagnostics.Contracts.Contract, e.g. Debug.Assert(t != null), is not reported.
      var prnt = main.Ancestors().OfType<InvocationExpressionSyntax>();
      if (prnt.Any(x => {
        var name = model?.GetSymbol(x)?.ContainingType?.FullName();
        return name?.Equals(typeof(Debug).FullName) == true ||
               name?.Equals(typeof(Contract).FullName) == true;
      })) {
        return false;
      }

      ShowError(main, noparen, results);
      return true;
    }
  }
}
