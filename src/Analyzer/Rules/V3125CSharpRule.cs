/*
 * Reports C# expressions that are dereferenced by member access, element access or as a foreach
 * source after the same reference was checked against null, using the virtual-value state the
 * walker keeps. Each visit method asks GetLastNullCheck for the node of the last null check and
 * passes it to AddError, which filters the pair, appends an error and drops duplicates. If and
 * switch statements push onto the stacks and subscribe to AfterNodeVisit. When one finishes,
 * ProcessBranches scans the else branch or each switch section for accesses whose null check lies
 * in a sibling branch. Catch blocks and switch sections ending in a jump are collected in
 * _jumpBlocks, and all stacks are cleared when the outermost branch statement ends.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
  /// <summary>
  /// Diagnostic for the V3125 error code.
  /// <para>
  /// Reports an object that is dereferenced after it was checked against null.
  /// </para>
  /// </summary>
  public class V3125CSharpRule : ISingleErrorCodeRule,
    IVisitMemberAccessExpressionRule,
    IVisitElementAccessExpressionRule,
    IVisitForEachStatementRule,
    IVisitIfStatementRule,
    IVisitSwitchStatementRule,
    IVisitBlockRule,
    IVisitSwitchSectionRule,
    IVisitForEachVariableStatementRule
  {
    public const string errorCode = "V3125";
    private const uint defaultLevel = 2;

    /// <summary>
    /// One entry per open if or switch: the statement node and the expressions accessed inside it
    /// while their value was known to be non-null. GetLastNullCheck fills the top entry, and
    /// CheckBranchAccess reads every entry to skip those accesses.
    /// </summary>
    private Stack<(SyntaxNode, IList<SyntaxNode>)> _nonNullAccesses = new Stack<(SyntaxNode, IList<SyntaxNode>)>();
    /// <summary>
    /// Tracks nesting of if and switch statements still being walked; once it is empty, the other
    /// two stacks are cleared.
    /// </summary>
    private Stack<StatementSyntax> _branchStatements = new Stack<StatementSyntax>();
    /// <summary>
    /// Catch blocks and switch sections that end in a jump, each with the virtual values at its
    /// end, consulted by CheckBranchAccess.
    /// </summary>
    private Stack<(SyntaxNode, VirtualValuesContainer)> _jumpBlocks = new Stack<(SyntaxNode, VirtualValuesContainer)>();

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public string ErrorCode => errorCode;
    public uint Level => defaultLevel;
    /// <summary>
    /// CWE-476 is NULL pointer dereference.
    /// </summary>
    public uint CWEId => 476;

    /// <summary>
    /// Returns the node of the last null check on the expression's reference, or null when nothing
    /// should be reported. invokedFromVisit is false only for the branch replay in ProcessBranches,
    /// so replayed accesses are not recorded again in _nonNullAccesses.
    /// </summary>
    private SyntaxNode GetLastNullCheck(SemanticModelAdapter model, VisitInfoContainer visitInfoContainer, ExpressionSyntax expression, bool invokedFromVisit = true)
    {
      if (expression == null)
        return null;

      if (SyntaxNodeUtils.IsVariableDeclaredAsOutArgument(expression, model, out ArgumentSyntax outArgument))
      {
        // A variable declared as an out argument inside an if condition is not reported.
        if (outArgument.UpTo<IfStatementSyntax>()?.Condition.Contains(outArgument) ?? false)
          return null;
      }

      ReferenceVirtualValue referenceValue = null;
      // For an expression in a for declaration, foreach expression or while condition, climb to
      // the enclosing loop statement; reaching a Block first means no such loop encloses it, and
      // null is returned.
      if (expression.IsInsideForDeclaration() || expression.IsInsideForEachExpression() || expression.IsInsideWhileCondition())
      {
        SyntaxNode loopNode = expression;
        while (loopNode != null)
        {
          if (loopNode.IsKind(SyntaxKind.ForStatement)
            || loopNode.IsKind(SyntaxKind.ForEachStatement)
            || loopNode.IsKind(SyntaxKind.ForEachVariableStatement)
            || loopNode.IsKind(SyntaxKind.WhileStatement))
            break;

          loopNode = loopNode.Parent;
          if (loopNode.IsKind(SyntaxKind.Block))
            loopNode = null;
        }

        if (loopNode == null || loopNode.Parent == null)
          return null;

        referenceValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfoContainer, expression, true);
      }
      else
      {
        referenceValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfoContainer, expression, true);
      }

      // Known non-null, empty state, or a nullable suppression or connected-variable case per
      // NullDerefRuleBase all end with no report.
      bool isKnownNotNull = referenceValue.State == VirtualState.Set && referenceValue.IsNull == false;
      if (isKnownNotNull
        || referenceValue.State == VirtualState.Empty
        || NullDerefRuleBase.CheckNullableSuppressedAndConnectedVariables(referenceValue, referenceValue.LastNullCheck, expression))
      {
        // Only a known non-null access made during a normal visit inside an open if or switch is
        // recorded, for CheckBranchAccess to skip later.
        if (invokedFromVisit && isKnownNotNull && _nonNullAccesses.Any())
          _nonNullAccesses.Peek().Item2.Add(expression);

        return null;
      }

      ISymbol symbol = model.GetSymbol(expression);
      // For a Unity engine object that is not a parameter, a default or NotNull value null state
      // also means no report.
      if (UnityUtils.IsUnityEngineObject(expression, model))
      {
        if (symbol == null || symbol.Kind != SymbolKind.Parameter)
        {
          if (referenceValue.ValueNullState == default(NullState) || referenceValue.ValueNullState == NullState.NotNull)
            return null;
        }
      }

      return referenceValue.LastNullCheck;
    }

    /// <summary>
    /// Returns the nearest enclosing anonymous method, lambda, local function or declaration kind,
    /// so a null check and a use in different function bodies are never paired; null if none
    /// encloses the node.
    /// </summary>
    private SyntaxNode GetContainingMethod(SyntaxNode node)
    {
      for (; node != null; node = node.Parent)
      {
        SyntaxKind kind = node.Kind();
        if (kind == SyntaxKind.AnonymousMethodExpression
          || kind == SyntaxKind.SimpleLambdaExpression
          || kind == SyntaxKind.ParenthesizedLambdaExpression
          || kind == SyntaxKind.LocalFunctionStatement
          || SyntaxNodeUtils.IsDeclaration(kind))
          return node;
      }

      return null;
    }

    private void AddError(ExpressionSyntax expression, SyntaxNode lastNullCheck, AnalysisResults results, bool branchesMode = false)
    {
      if (expression == null || lastNullCheck == null)
        return;

      // Null checks located in a for declaration, while condition or do-while condition never
      // produce a report.
      if (lastNullCheck.IsInsideForDeclaration() || lastNullCheck.IsInsideWhileCondition() || lastNullCheck.IsInsideDoWhileCondition())
        return;

      if (expression.IsInsideNameof())
        return;

      int expressionLineNumber = expression.GetLineNumber();
      int nullCheckLineNumber = lastNullCheck.GetLineNumber();
      if (nullCheckLineNumber > expressionLineNumber)
        return;

      if (Math.Abs(expressionLineNumber - nullCheckLineNumber) > 100)
        return;

      if (GetContainingMethod(expression) != GetContainingMethod(lastNullCheck))
        return;

      // Positions hold the dereference first and the null check second; branchesMode selects the
      // message variants used for sibling-branch reports.
      results.AppendError(
        this,
        new List<SyntaxNode> { expression, lastNullCheck },
        string.Format(branchesMode ? AnalyzerResources.V3125BranchesMessage : AnalyzerResources.V3125Message, expressionLineNumber, nullCheckLineNumber),
        string.Format(branchesMode ? AnalyzerResources.V3125BranchesVerboseMessage : AnalyzerResources.V3125VerboseMessage, expression.GetNormalizedText(), expressionLineNumber, nullCheckLineNumber),
        null,
        null,
        "",
        ["SEC-NULL"]
      );

      // The new error is compared with each earlier one. Same file, error code, and first or last
      // position (line number when there are no positions), plus identical message text up to and
      // including "was used", make it a duplicate, and it is removed.
      ErrorInfo addedError = results.ListErrorInfo.Last();
      bool isDuplicate = false;
      foreach (ErrorInfo error in results.ListErrorInfo)
      {
        if (error == addedError)
          break;

        bool samePosition = error.Positions.Any()
          ? error.Positions.FirstOrDefault() == addedError.Positions.FirstOrDefault()
            || error.Positions.LastOrDefault() == addedError.Positions.LastOrDefault()
          : error.LineNumber == addedError.LineNumber;

        if (error.FileName == addedError.FileName && samePosition && error.ErrorCode == addedError.ErrorCode)
        {
          string existingPrefix = error.Message.Substring(0, error.Message.IndexOf("was used") + "was used".Length);
          string addedPrefix = addedError.Message.Substring(0, addedError.Message.IndexOf("was used") + "was used".Length);
          if (existingPrefix == addedPrefix)
            isDuplicate = true;
        }
      }

      if (isDuplicate)
        results.ListErrorInfo.RemoveAt(results.ListErrorInfo.Count - 1);
    }

    #region Reference Access

    public void VisitMemberAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results)
    {
      // Accesses that TypeUtils classes as nullable members or extension methods are not
      // dereferences for this rule.
      if (TypeUtils.IsNullableMemberOrExtensionMethod(model, node))
        return;

      SyntaxNode lastNullCheck = GetLastNullCheck(model, visitInfo.ParentContainer, node.Expression, true);
      AddError(node.Expression, lastNullCheck, results);
    }

    #endregion

    #region Array Access

    public void VisitElementAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, ElementAccessExpressionSyntax node, AnalysisResults results)
    {
      SyntaxNode lastNullCheck = GetLastNullCheck(model, visitInfo.ParentContainer, node.Expression, true);
      AddError(node.Expression, lastNullCheck, results);
    }

    #endregion

    #region Foreach Loop

    public void VisitForEachStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForEachStatementSyntax node, AnalysisResults results)
    {
      SyntaxNode lastNullCheck = GetLastNullCheck(model, visitInfo.ParentContainer, node.Expression, true);
      AddError(node.Expression, lastNullCheck, results);
    }

    public void VisitForEachVariableStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForEachVariableStatementSyntax node, AnalysisResults results)
    {
      SyntaxNode lastNullCheck = GetLastNullCheck(model, visitInfo.ParentContainer, node.Expression, true);
      AddError(node.Expression, lastNullCheck, results);
    }

    #endregion

    #region Branching Logic

    /// <summary>
    /// For every member and element access in branchNode, reports the accessed expression when its
    /// last null check lies in a sibling branch (per the predicate) and the value is not known to
    /// be non-null along this branch.
    /// </summary>
    private void ProcessBranches(
      SemanticModelAdapter model,
      VirtualValuesContainer branchContainer,
      VisitInfo visitInfo,
      AnalysisResults results,
      SyntaxNode branchNode,
      Func<SyntaxNode, bool> getIsLastNullCheckInsideBranch,
      IEnumerable<(SyntaxNode CatchNode, VirtualValuesContainer CatchContainer)> jumpBlocks
    )
    {
      void CheckBranchAccess(ExpressionSyntax expression)
      {
        // Passing false keeps this replay from adding entries to _nonNullAccesses.
        SyntaxNode lastNullCheck = GetLastNullCheck(model, visitInfo.ParentContainer, expression, false);
        // State of the same reference as seen through the branch's own container, not the state
        // after the whole statement.
        ReferenceVirtualValue branchValue = VirtualValuesUtils.GetReferenceVirtualValue(
          model,
          branchContainer,
          expression,
          true,
          visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken,
          true,
          true);

        if (!getIsLastNullCheckInsideBranch(lastNullCheck))
          return;

        if (branchValue.State == VirtualState.Set && branchValue.IsNull == false)
          return;

        // Skipped when an open statement containing the expression recorded this exact node as
        // accessed while known non-null.
        if (_nonNullAccesses.Any(accesses => accesses.Item1.Contains(expression) && accesses.Item2.Any(node => node == expression)))
          return;

        // Skipped when the expression sits in a jump-ending catch or section whose end state holds
        // an equal variable whose null check is also inside that block.
        if (jumpBlocks.Any(jumpCatch => jumpCatch.CatchNode.Contains(expression)
          && jumpCatch.CatchContainer.ReferenceVariables
            .Where(referenceVariable => referenceVariable.Value.LastNullCheck != null && jumpCatch.CatchNode.Contains(referenceVariable.Value.LastNullCheck))
            .Any(referenceVariable => VirtualValuesUtils.AreNodesEqual(model, referenceVariable.Node, expression))))
          return;

        AddError(expression, lastNullCheck, results, true);
      }

      // DescendantNodesAndSelf also covers accesses in nested statements and lambdas inside the
      // branch.
      foreach (MemberAccessExpressionSyntax memberAccess in branchNode.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>())
      {
        if (!TypeUtils.IsNullableMemberOrExtensionMethod(model, memberAccess))
          CheckBranchAccess(memberAccess.Expression);
      }

      foreach (ElementAccessExpressionSyntax elementAccess in branchNode.DescendantNodesAndSelf().OfType<ElementAccessExpressionSyntax>())
      {
        CheckBranchAccess(elementAccess.Expression);
      }
    }

    public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
    {
      // Each push here is popped in IfStatement_AfterBlockVisit once the whole if statement has
      // been walked.
      _branchStatements.Push(node);
      _nonNullAccesses.Push((node, new List<SyntaxNode>()));
      visitInfo.AfterNodeVisit += IfStatement_AfterBlockVisit;
    }

    private void IfStatement_AfterBlockVisit(object sender, AfterBlockVisitEventArgs e)
    {
      try
      {
        _branchStatements.Pop();
        SemanticModelAdapter model = e.Model;
        var node = (IfStatementSyntax)e.Node;
        var ifInfo = (IfVisitInfo)e.VisitInfo;
        AnalysisResults results = e.Results;

        // Without an else there is no sibling branch to compare with.
        if (node.Else == null || node.Else.Statement == null)
          return;

        // True when the null-check node is the then statement or lies inside it.
        Func<SyntaxNode, bool> isInsideThenBranch = lastAccessNode =>
        {
          for (SyntaxNode current = lastAccessNode; current != null; current = current.Parent)
          {
            if (current == node.Statement)
              return true;
          }

          return false;
        };

        // Else-branch accesses are judged with the state for a false condition, against null
        // checks made in the then branch.
        ProcessBranches(model, ifInfo.WhenFalseVirtualValues, ifInfo, results, node.Else.Statement, isInsideThenBranch, _jumpBlocks.ToList());
      }
      finally
      {
        // Runs on the early return too, so state never leaks past the outermost if or switch.
        if (!_branchStatements.Any())
        {
          _jumpBlocks.Clear();
          _nonNullAccesses.Clear();
        }
      }
    }

    public void VisitSwitchStatement(SemanticModelAdapter model, VisitInfo visitInfo, SwitchStatementSyntax node, AnalysisResults results)
    {
      _branchStatements.Push(node);
      _nonNullAccesses.Push((node, new List<SyntaxNode>()));
      visitInfo.AfterNodeVisit += SwitchStatement_AfterBlockVisit;
    }

    private void SwitchStatement_AfterBlockVisit(object sender, AfterBlockVisitEventArgs e)
    {
      try
      {
        _branchStatements.Pop();
        SemanticModelAdapter model = e.Model;
        var switchInfo = (SwitchVisitInfo)e.VisitInfo;

        // Switches with more than 20 sections are skipped; the pairwise loop below would already
        // make 190 ProcessBranches calls for 20 sections.
        if (switchInfo.CaseContainers.Count > 20)
          return;

        AnalysisResults results = e.Results;
        // Sorted by descending line, so every j greater than i is a section above section i in the
        // source.
        var sections = switchInfo.CaseContainers.OrderByDescending(kvp => kvp.Key.GetLineNumber()).ToList();

        for (int i = 0; i < sections.Count; i++)
        {
          var section = sections[i];
          var containers = new List<VirtualValuesContainer>();
          containers.AddRange(section.Value.Item1);
          containers.AddRange(section.Value.Item2);
          // Both container lists of the section are merged into one state used for all comparisons
          // of that section.
          VirtualValuesContainer mergedContainer = VirtualValuesUtils.MergeMultipleContainers(containers, model, true, false, false);

          for (int j = i + 1; j < sections.Count; j++)
          {
            var higherSection = sections[j];
            // Accesses in the current section are reported when their null check lies inside this
            // earlier section.
            Func<SyntaxNode, bool> isInsideHigherSection = lastAccessNode => higherSection.Key.Contains(lastAccessNode);
            ProcessBranches(model, mergedContainer, switchInfo, results, section.Key, isInsideHigherSection, _jumpBlocks.ToList());
          }
        }
      }
      finally
      {
        if (!_branchStatements.Any())
        {
          _jumpBlocks.Clear();
          _nonNullAccesses.Clear();
        }
      }
    }

    public void VisitBlock(SemanticModelAdapter model, VisitInfo visitInfo, BlockSyntax node, AnalysisResults results)
    {
      visitInfo.AfterNodeVisit += Block_AfterBlockVisit;
    }

    private void Block_AfterBlockVisit(object sender, AfterBlockVisitEventArgs e)
    {
      // Only a catch clause body that ends in a jump is recorded, with the virtual values at its
      // end.
      if (e.Node.Parent.IsKind(SyntaxKind.CatchClause)
        && VirtualValuesUtils.IsJumpStatement(e.Model, (BlockSyntax)e.Node, VirtualValuesUtils.JumpKind.AllJumps))
      {
        _jumpBlocks.Push((e.Node, e.VisitInfo.VirtualValues));
      }
    }

    public void VisitSwitchSection(SemanticModelAdapter model, VisitInfo visitInfo, SwitchSectionSyntax node, AnalysisResults results)
    {
      visitInfo.AfterNodeVisit += SwitchSection_AfterBlockVisit;
    }

    private void SwitchSection_AfterBlockVisit(object sender, AfterBlockVisitEventArgs e)
    {
      StatementSyntax lastStatement = ((SwitchSectionSyntax)e.Node).Statements.LastOrDefault();
      // A section is recorded when its last statement is a jump other than break.
      if ((lastStatement == null || !lastStatement.IsKind(SyntaxKind.BreakStatement))
        && VirtualValuesUtils.IsJumpStatement(e.Model, lastStatement, VirtualValuesUtils.JumpKind.AllJumps))
      {
        _jumpBlocks.Push((e.Node, e.VisitInfo.VirtualValues));
      }
    }

    #endregion
  }
}
