/*
 * Reports locals and parameters whose last assigned value is never read before their block ends.
 * Each visited block pushes a list of candidates onto a stack. Local declarations add marked
 * entries. Assignments outside loops re-mark an entry and point it at the assigned identifier, and
 * any later read of a local or parameter clears the mark. When the block's after-visit callback
 * runs, its list is popped, and each still-marked entry that passes the exception checks is
 * reported.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using Reports = EvbenorReportsLibrary.AnalyzerReport;
using Microsoft.CodeAnalysis;
using System;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3137CSharpRule :
  ISingleErrorCodeRule,
  IVisitBlockRule,
  IVisitLocalDeclarationStatementRule,
  IVisitAssignmentExpressionRule,
  IVisitIdentifierNameRule
{
  /// <summary>
  /// Names that matched an exception, compared by text only, so a name excepted in one block is
  /// also excepted in any block this instance checks later.
  /// </summary>
  private List<SyntaxToken> _secureVariables = new List<SyntaxToken>();
  /// <summary>
  /// One list per open block, innermost on top. Each tuple holds the node to report or inspect, the
  /// identifier token, and whether the value was written and not read since.
  /// </summary>
  private Stack<List<Tuple<SyntaxNode, SyntaxToken, bool>>> _unusedVars = new Stack<List<Tuple<SyntaxNode, SyntaxToken, bool>>>();
  private VisitInfo? _visitInfo;

  public Reports.Enums.AnalyzerType AnalyzerType => Reports.Enums.AnalyzerType.CSharp;
  public string ErrorCode => errorCode;
  public const string errorCode = "V3137";
  public uint CWEId => CWE.CWE563;
  public uint Level { get; private set; } = DefaultLevel;
  public const uint DefaultLevel = 2;
  private SemanticModelAdapter? _model;

  /// <summary>
  /// Pushes this block's list and subscribes the pop handler. The pops in
  /// VisitBlock_AfterBlockVisit must match these pushes, since Pop on an empty Stack throws
  /// InvalidOperationException.
  /// </summary>
  public void VisitBlock(SemanticModelAdapter model, VisitInfo visitInfo, BlockSyntax node, AnalysisResults results)
  {
    _model = model;
    _visitInfo = visitInfo;
    visitInfo.AfterNodeVisit += VisitBlock_AfterBlockVisit;
    List<Tuple<SyntaxNode, SyntaxToken, bool>> _unusedVar = new List<Tuple<SyntaxNode, SyntaxToken, bool>>();
    _unusedVars.Push(_unusedVar);
    if (node.Parent != null && node.Parent.IsKind(SyntaxKind.MethodDeclaration))
    {
      var methDecl = (MethodDeclarationSyntax)node.Parent;
      var method = model.GetSymbol(methDecl) as IMethodSymbol;
      // Parameters of abstract, virtual or override methods are not tracked. Tracked parameters
      // start unmarked, so only a later assignment can make them reportable.
      if (method != null && !method.IsAbstract && !method.IsVirtual && !method.IsOverride)
      {
        foreach (var para in methDecl.ParameterList.Parameters)
        {
          var symb = model.GetSymbol(para) as IParameterSymbol;
          // Optional parameters and ref, out or in parameters are skipped.
          if (symb != null && !symb.IsOptional && symb.RefKind == RefKind.None)
          {
            _unusedVar.Add(Tuple.Create((SyntaxNode)para, para.Identifier, false));
          }
        }
      }
    }
  }

  private bool IsLocalDeclaration(SyntaxNode lineNode)
  {
    return lineNode is LocalDeclarationStatementSyntax;
  }

  /// <summary>
  /// True when the node is the left side of an assignment of default or IntPtr.Zero, or of null
  /// when the symbol's containing type is a reference type.
  /// </summary>
  private bool IsResetToDefault(SyntaxNode lineNode)
  {
    AssignmentExpressionSyntax? node;
    if ((node = (lineNode.Parent as AssignmentExpressionSyntax)) != null)
    {
      if (node.Right.Kind() == SyntaxKind.DefaultLiteralExpression ||
        ((node.Right as MemberAccessExpressionSyntax)?.Name.GetNormalizedText() == "Zero" &&
        ((node.Right as MemberAccessExpressionSyntax)?.Expression as IdentifierNameSyntax)?.Identifier.ValueText == "IntPtr"))
        return true;
      if (node.Right.Kind() != SyntaxKind.NullLiteralExpression) return false;
      var typeSym = _visitInfo.Model.GetSymbol(lineNode)?.ContainingType;
      if (typeSym?.IsReferenceType == true)
        return true;
    }
    return false;
  }

  private bool conteinInList(SyntaxToken lineToken)
  {
    return _secureVariables.Any(x => x.Text == lineToken.Text);
  }

  /// <summary>
  /// Returns true when the entry must not be reported. The checks run in order and the first match
  /// wins.
  /// </summary>
  private bool Exceptions(SyntaxNode lineNode, SyntaxToken token)
  {
    // An entry still holding its declaration statement is always excepted, so only entries
    // replaced by an assignment target can reach the report.
    if (IsLocalDeclaration(lineNode) || IsResetToDefault(lineNode))
    {
      return true;
    }

    lineNode = lineNode.SkipParenthesize();
    if (lineNode.UpToKind(SyntaxKind.ReturnStatement).SkipParenthesize() is ReturnStatementSyntax)
    {
      return true;
    }

    // For example, in x = x + 1 the right side names x again, so the entry is excepted.
    if (lineNode.Parent.SkipParenthesize() is AssignmentExpressionSyntax node)
    {
      foreach (var identName in node.Right.DescendantNodes(n => n is not IdentifierNameSyntax).OfType<IdentifierNameSyntax>())
      {
        if (SyntaxNodeUtils.AreNodesTheSameVariable(_model, identName, lineNode, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile))
        {
          return true;
        }
      }
    }

    // The walk does not descend into an unsafe statement once it is found, so only the outermost
    // ones are collected before their identifiers are compared.
    var node2 = BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeExtensions.UpToDeclaration(lineNode)?.DescendantNodes(node => node is not UnsafeStatementSyntax).OfType<UnsafeStatementSyntax>();
    if (node2 != null)
    {
      foreach (var test in node2)
      {
        foreach (var wd in test.DescendantNodes(node => node is not IdentifierNameSyntax).OfType<IdentifierNameSyntax>())
        {
          if (SyntaxNodeUtils.AreNodesTheSameVariable(_model, wd, lineNode, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile))
          {
            return true;
          }
        }
      }
    }

    if (conteinInList(token))
    {
      return true;
    }

    // Takes the local declarations of the nearest block, or else of the nearest parenthesized
    // lambda. When neither exists, only a parameter node is excepted.
    var node0 = lineNode.UpToKind(SyntaxKind.Block).SkipParenthesize() as BlockSyntax;
    var nodeLoc = node0?.DescendantNodes(n => n is not LocalDeclarationStatementSyntax).OfType<LocalDeclarationStatementSyntax>();
    if (nodeLoc == null)
    {
      var node3 = lineNode.UpToKind(SyntaxKind.ParenthesizedLambdaExpression).SkipParenthesize() as ParenthesizedLambdaExpressionSyntax;
      nodeLoc = node3?.DescendantNodes(n => n is not LocalDeclarationStatementSyntax).OfType<LocalDeclarationStatementSyntax>();
    }
    if (nodeLoc == null)
    {
      return lineNode.IsKind(SyntaxKind.Parameter);
    }

    var enclosingMember = lineNode.FirstAncestorOrSelf(
        x => x is MethodDeclarationSyntax
            || x is LocalFunctionStatementSyntax
            || x is PropertyDeclarationSyntax,
        x => x is not ClassDeclarationSyntax && x is not AnonymousFunctionExpressionSyntax
    );

    // A label before the node that a later goto in the same member targets forms a loop, so the
    // value may be read on the next pass.
    if (enclosingMember != lineNode)
    {
      var allGotoBelow = enclosingMember
          .DescendantNodes()
          .Where(x => x is GotoStatementSyntax && x.SpanStart > lineNode.SpanStart)
          .OfType<GotoStatementSyntax>();

      var gotoToHere = enclosingMember
          .DescendantNodes()
          .Any(x =>
          {
            var label = x as LabeledStatementSyntax;
            return label != null &&
            x.SpanStart < lineNode.SpanStart &&
            allGotoBelow.Any(y => ((y.Expression as IdentifierNameSyntax)
            ?.Identifier.Text) == label.Identifier.Text);
          });
      if (gotoToHere)
      {
        return true;
      }
    }

    // Inside a lambda the entry is excepted unless some declaration that is also inside a lambda
    // declares the same name.
    if (lineNode.IsInLambda())
    {
      foreach (var i in nodeLoc)
      {
        if (i.IsInLambda())
        {
          if (i.Declaration.Variables.Any(s => s.Identifier.Text == token.Text)) return false;
        }
      }
      return true;
    }
    return false;
  }

  /// <summary>
  /// Pops the list of the block that just ended. Trace: with int x = 0; x = 5; and no later read,
  /// the entry is (x, x, true) from the assignment. No check excepts it, so it is reported.
  /// </summary>
  private void VisitBlock_AfterBlockVisit(object? sender, AfterBlockVisitEventArgs e)
  {
    foreach (var wq in _unusedVars.Pop())
    {
      if (Exceptions(wq.Item1, wq.Item2))
      {
        // Excepted names are recorded once. Later entries with the same text then hit the list
        // check in Exceptions.
        if (!conteinInList(wq.Item2))
        {
          _secureVariables.Add(wq.Item2);
        }
        continue;
      }
      // Entries whose value was read, and those inside code marked as a unit test, are skipped.
      if (wq.Item3 != true || wq.Item1.IsInsideUnitTestMarked(_model))
      {
        continue;
      }

      e.Results.AppendError(
          this,
          new List<SyntaxNode>() { wq.Item1 },
          AnalyzerResources.V3137Message,
          string.Format(AnalyzerResources.V3137VerboseMessage, wq.Item2.ToString())
      );
    }
  }

  public void VisitLocalDeclarationStatement(SemanticModelAdapter model, VisitInfo visitInfo, LocalDeclarationStatementSyntax node, AnalysisResults results)
  {
    // With no open block there is no list to add to.
    if (_unusedVars.Count == 0)
    {
      return;
    }
    foreach (var var in node.Declaration.Variables)
    {
      // Ref locals are skipped, since writes through them reach another variable.
      if (model.GetSymbol(var) is ILocalSymbol symb && symb.IsRef)
      {
        continue;
      }
      _unusedVars.Peek().Add(Tuple.Create((SyntaxNode)node, var.Identifier, true));
    }
  }

  public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
  {
    // The handler runs after the node's children, including the left identifier that
    // VisitIdentifierName unmarks, so the mark set there stands.
    visitInfo.AfterNodeVisit += VisitAssignmentExpression_AfterBlockVisit;
  }

  private void VisitAssignmentExpression_AfterBlockVisit(object? sender, AfterBlockVisitEventArgs e)
  {
    var node = (AssignmentExpressionSyntax)e.Node;
    // A value assigned inside a loop may be read on the next iteration, so the entries stay
    // unchanged.
    if (IsInsideLoop(node))
    {
      return;
    }

    ISymbol? locSym = e.Model.GetSymbol(node.Left);
    if (locSym != null && (locSym.Kind == SymbolKind.Local || locSym.Kind == SymbolKind.Parameter) &&
      node.Left is IdentifierNameSyntax idName)
    {
      foreach (var local1 in _unusedVars)
      {
        for (int i = 0; i < local1.Count; i++)
        {
          if (local1[i].Item2.Text == idName.Identifier.Text)
          {
            // The entry now points at the assigned identifier, so the report and the exception
            // checks use the assignment site.
            local1[i] = Tuple.Create((SyntaxNode)idName, idName.Identifier, true);
          }
        }
      }
    }
  }

  /// <summary>
  /// Any reference to a local or parameter clears the mark on every entry with that text, in all
  /// open blocks.
  /// </summary>
  public void VisitIdentifierName(SemanticModelAdapter model, VisitInfo visitInfo, IdentifierNameSyntax node, AnalysisResults results)
  {
    var locSym = model.GetSymbol(node);
    if (locSym != null && (locSym.Kind == SymbolKind.Local || locSym.Kind == SymbolKind.Parameter))
    {
      foreach (var local in _unusedVars)
      {
        for (int i = 0; i < local.Count; i++)
        {
          if (local[i].Item2.Text == node.Identifier.Text)
          {
            local[i] = Tuple.Create(local[i].Item1, local[i].Item2, false);
          }
        }
      }
    }
  }

  /// <summary>
  /// Walks up through the parents. A method or property declaration ends the search with false,
  /// while lambdas and local functions do not stop the walk.
  /// </summary>
  public static bool IsInsideLoop(SyntaxNode node)
  {
    for (SyntaxNode? p = node.Parent; p != null; p = p.Parent)
    {
      if (p.IsKind(SyntaxKind.MethodDeclaration) || p.IsKind(SyntaxKind.PropertyDeclaration))
        return false;
      if (p.IsKind(SyntaxKind.DoStatement) || p.IsKind(SyntaxKind.WhileStatement) ||
        p.IsKind(SyntaxKind.ForEachVariableStatement) || p.IsKind(SyntaxKind.ForStatement) ||
        p.IsKind(SyntaxKind.ForEachStatement))
        return true;
    }
    return false;
  }
}
