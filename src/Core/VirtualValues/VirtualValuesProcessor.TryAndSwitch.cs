/*
 * Tracks virtual variable values through try and switch statements. After a try statement, it
 * merges the states of catch blocks that do not jump, runs the finally block through a separate
 * evaluator, and merges the result into the try's container. Catch blocks that jump only pass
 * their "assigned" flags on. Switch handling works in pairs: BeforeProcessSwitchStatement and
 * BeforeProcessSwitchSection prepare cloned containers and condition data, and
 * AfterProcessSwitchStatement uses the known switch value to pick the reachable sections and
 * merges only those. The enter and exit notifications on the top EventFrequencyCalculators entry
 * are issued in those two methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.Utils;
using static BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesProcessor
{
    /// <summary>
    /// visitInfo must be a TryVisitInfo, or the cast below throws.
    /// </summary>
    public void AfterProcessTryStatement(
        TryStatementSyntax tryStatement,
        VisitInfo visitInfo,
        CancellationToken cancellatioToken
    )
    {
        var container = VirtualValuesFinder.GetVirtualValuesContainer(tryStatement);
        var tryInfo = (TryVisitInfo)visitInfo;

        // Both sequences stay empty unless the try block can throw, so catch states only count
        // when an exception is possible.
        IEnumerable<VirtualValuesContainer> nonJumpCatchContainers = Enumerable.Empty<VirtualValuesContainer>();
        IEnumerable<VirtualValuesContainer> jumpCatchContainers = Enumerable.Empty<VirtualValuesContainer>();
        if (PossibleException(Model, tryStatement.Block))
        {
            // Splits the catch containers by whether their catch block ends in any kind of jump.
            // These are deferred LINQ queries, so every Any() or foreach below runs the filter
            // again.
            nonJumpCatchContainers = ((TryVisitInfo)visitInfo).CatchContainers
                .Where(kvp =>
                    !VirtualValuesUtils.IsJumpStatement(Model, kvp.Key.Block, VirtualValuesUtils.JumpKind.AllJumps))
                .Select(kvp => kvp.Value);
            jumpCatchContainers = ((TryVisitInfo)visitInfo).CatchContainers
                .Where(kvp =>
                    VirtualValuesUtils.IsJumpStatement(Model, kvp.Key.Block, VirtualValuesUtils.JumpKind.AllJumps))
                .Select(kvp => kvp.Value);
        }

        VirtualValuesContainer? newContainer = null;
        // The merge is built only when a branch actually reads it, and then at most once.
        Lazy<VirtualValuesContainer> lazyMergedCatchConainer = new(
            () => MergeMultipleContainers(nonJumpCatchContainers, Model, true), LazyThreadSafetyMode.None);
        // Without finally, the result is the merged non-jumping catch state, or a clone of the
        // state at the end of the try block when no such catch exists.
        if (tryStatement.Finally == null)
        {
            newContainer = nonJumpCatchContainers.Any()
                ? lazyMergedCatchConainer.Value
                : tryInfo.VirtualValues.Clone(true);
        }
        else
        {
            // This is the state the finally block starts from, chosen the same way as the
            // no-finally case.
            var beforeFinallyContainer = nonJumpCatchContainers.Any()
                ? lazyMergedCatchConainer.Value
                : tryInfo.VirtualValues.Clone(true);

            // In essence, try/finally and try/catch/finally are processed exactly the same way: finally block is processed immediately.
            // Any catches into that try statement are linked together and then merged before calling a finally block
            // the conditions that need to be met before doing that are: (1) potential catches have to be merged (2) finally has to be processed immediately.
            // If the try statement is wrapped inside a loop, a finally block is processed without merging it into inside-parentheses container to preserve state of variables.
            // eg: `for(x = 2...) { ... try { throw; } finally { x = 12; } }` after an exception x will be equal to 12 even in for loop's condition
            // an alternative found for this behavior is try-finally-try-catch combination

            dynamic tryVirtualValuesEvaluator =
                ( (Walker is LoopVirtualValuesEvaluator)
                        // IDisposable is dynamic here.
                        ? new TryInsideLoopVirtualValuesEvaluator(
                            Model,
                            tryStatement,
                            cancellatioToken,
                            beforeFinallyContainer,
                            (nonJumpCatchContainers.Any()
                                ? false
                                : VirtualValuesUtils.IsJumpStatement(Model, tryStatement.Block,
                                    VirtualValuesUtils.JumpKind.AllJumps)))
                        : new TryVirtualValuesEvaluator(
                            Model,
                            tryStatement,
                            cancellatioToken,
                            beforeFinallyContainer,
                            (nonJumpCatchContainers.Any()
                                ? false
                                : VirtualValuesUtils.IsJumpStatement(Model, tryStatement.Block,
                                    VirtualValuesUtils.JumpKind.AllJumps))));

            // Because the evaluator is typed dynamic, the using statement converts it to
            // IDisposable at run time. The last constructor argument is true only when no
            // non-jumping catch exists and the try block itself jumps.
            using (tryVirtualValuesEvaluator)
            {
                // Evaluates only the finally block, starting from beforeFinallyContainer, and
                // takes the evaluator's FinallyContainer as the try statement's result.
                tryVirtualValuesEvaluator.Evaluate(tryStatement.Finally.Block);
                newContainer = tryVirtualValuesEvaluator.TopVisitInfo.FinallyContainer;
            }
        }

        // Merge before-catch, after-catch and after-finally containers.
        MergeBlockContainer(newContainer, SyntaxKind.None, container, tryStatement.Block);

        // Updates the originated variables if they require it.
        foreach (var foundedContainer in jumpCatchContainers)
        {
            // Jumping catches add no values to the merged state. A variable they assign still has
            // its match in the try's container marked Assigned, and a variable with no match is
            // skipped.
            foreach (var variable in foundedContainer)
            {
                if (variable.GetValue().Assigned)
                {
                    var virtualVariable = FindVirtualVariable(Model, container, variable);
                    if (virtualVariable is not null)
                    {
                        virtualVariable.GetValue().Assigned = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns a clone (Clone(false)), so creating variables for the switch expression does not
    /// touch the stored container.
    /// </summary>
    public VirtualValuesContainer BeforeProcessSwitchStatement(SwitchStatementSyntax switchStatement)
    {
        // Paired with OnExitingSwitch in AfterProcessSwitchStatement on the same stack top.
        EventFrequencyCalculators.Peek().OnEnteredSwitch();

        var switchExpression = switchStatement.Expression;
        var container = VirtualValuesFinder.GetVirtualValuesContainer(switchStatement);

        // Fill the virtual array if it is necessary.
        var clonedContainer = container.Clone(false);
        VirtualValuesUtils.GetOrCreateVirtualVariables(Model, switchExpression, clonedContainer,
            Walker.TimeoutAndGlobalCancellationToken);

        return clonedContainer;
    }

    /// <summary>
    /// visitInfo must be a SwitchVisitInfo. Sections with a known value of false are dropped, and
    /// every other section's containers are merged into the switch's container.
    /// </summary>
    public void AfterProcessSwitchStatement(SwitchStatementSyntax switchStatement, VisitInfo visitInfo)
    {
        EventFrequencyCalculators.Peek().OnExitingSwitch();

        var container = VirtualValuesFinder.GetVirtualValuesContainer(switchStatement);
        // DescendantNodes also reaches nested switches, so a default label inside an inner switch
        // sets this flag as well.
        var isUnordinarySwitchContainer = switchStatement
            .DescendantNodes()
            .OfType<DefaultSwitchLabelSyntax>()
            .Any();
        var switchVisitInfo = (SwitchVisitInfo)visitInfo;
        var reachableContainers = new List<VirtualValuesContainer>();
        // Ensure virtual values being evaluated.
        var conditionalVirtualVariables =
            VirtualValuesUtils.FindVirtualVariables(Model, container.AllVariables, switchStatement.Expression);
        // If there are no conditional variables, artificially create one, if we can.
        if (conditionalVirtualVariables.Count == 0)
        {
            // With no tracked variable, an integer value of the expression is tried instead. For
            // example, switch (3) yields a Set value of 3, which is wrapped in a synthetic
            // IntegerVariable so that section reachability can still be decided.
            var switchValue =
                VirtualValuesUtils.GetIntegerVirtualValue(Model, container, switchStatement.Expression);
            if (switchValue.State == VirtualState.Set)
            {
                conditionalVirtualVariables.Add(new IntegerVariable(switchStatement.Expression, null, switchValue));
            }
        }

        // Reachability is decided only when at least one condition variable holds a non-default
        // value.
        var hasConditionalState = conditionalVirtualVariables.Any(var => !var.GetValue().IsDefault);
        if (hasConditionalState && switchStatement.IsInsideLoop())
        {
            // Inside a loop, an assigned condition variable or an assigned case container turns
            // reachability checks off, so every section is treated as unknown.
            var hasAssignedConditionalVariables = conditionalVirtualVariables.Any(var => var.GetValue().Assigned);
            var hasAssignedCaseContainer = switchVisitInfo.CaseContainers.Any(IsCaseContainerAssigned);
            if(hasAssignedConditionalVariables || hasAssignedCaseContainer) {
                hasConditionalState = false;
            }

        }
        // Sections are visited in source line order, so clearing and breaking below depend on the
        // order of the text.
        foreach (var (switchSection, (evaluatedCasesContainers, evaluatedGotoContainers)) in
                 switchVisitInfo.CaseContainers.OrderBy(container => container.Key.GetLineNumber()))
        {
            // null means unknown. Unknown sections are not recorded in SectionReachability, but
            // their containers are still collected.
            bool? sectionReachable = hasConditionalState
                ? VirtualValuesUtils.IsSwitchSectionReachable(Model, switchSection, conditionalVirtualVariables)
                : null;
            if (sectionReachable.HasValue)
            {
              switchVisitInfo.SectionReachability.Add(switchSection, sectionReachable.Value);
            }

            if (sectionReachable != false)
            {
                // If the switch section found to be reachable, clear any containers found earlier,
                // because the section can also be a goto-target.
                if (sectionReachable == true)
                    reachableContainers.Clear();

                // Containers reached by goto are left out here. They are added below only when the
                // section does not end in a non-break jump.
                reachableContainers.AddRange(
                    evaluatedCasesContainers.Where(container => !evaluatedGotoContainers.Contains(container)));

                // Goto and throw statements are excluded here. Only other jumps, such as
                // return, continue or a non-break jump, count as leaving the switch from
                // mid-section.
                var hasExplicitJump = switchSection.Statements.Any(s => s is not (GotoStatementSyntax or ThrowStatementSyntax) &&
                                                                         VirtualValuesUtils.IsJumpStatement(Model, s));
                // When the section contains a non-goto, non-throw jump, nothing beyond the case
                // containers is added and the loop continues.
                if (!hasExplicitJump)
                {
                    // A section ending in a jump other than break, such as goto or throw, adds its
                    // case containers without duplicates. Otherwise its goto containers are added.
                    if (switchSection.Statements.LastOrDefault() is { } lastStatement &&
                        !lastStatement.IsKind(SyntaxKind.BreakStatement) &&
                        VirtualValuesUtils.IsJumpStatement(Model, lastStatement))
                    {
                        foreach (var virtualValuesContainer in evaluatedCasesContainers)
                        {
                            if (!reachableContainers.Contains(virtualValuesContainer))
                                reachableContainers.Add(virtualValuesContainer);
                        }

                        // For example, with value 2, case 1 is skipped as false, and case 2 is
                        // true: it clears the list, adds its containers and stops the loop, so
                        // later sections are ignored.
                        if (sectionReachable == true)
                            break;
                    }
                    else
                    {
                        reachableContainers.AddRange(evaluatedGotoContainers);
                        if (sectionReachable == true)
                            break;
                    }
                }
            }
        }

        // Makes sure the switch container has every variable the reachable containers know about
        // before they are merged.
        VirtualValuesUtils.EnsureVirtualVariables(Model, container, reachableContainers);

        // Default values need to set all variables as empty (it does not matter where it located).
        if (isUnordinarySwitchContainer)
        {
            // A default label anywhere in the switch clears every variable of the container,
            // whatever position the label has.
            foreach (var variable in container)
            {
                variable.GetValue().Clear();
            }
        }

        // The variable list and switchContainer are both taken after the clearing above, so each
        // reachable container is given the same variable set before it is merged into
        // switchContainer.
        var workingVariables = container.Clone(false).AllVariables;
        var switchContainer = container.Clone(false);
        foreach (var virtualValuesContainer in reachableContainers)
        {
            VirtualValuesUtils.EnsureVirtualVariables(Model, virtualValuesContainer, workingVariables.ToList());
            VirtualValuesUtils.MergeVirtualValuesContainers(
                Model,
                virtualValuesContainer,
                switchContainer, false);
        }

        // The combined section state is merged back into the switch statement's own container as
        // the last step.
        VirtualValuesUtils.MergeVirtualValuesContainers(
            Model,
            switchContainer,
            container, false);
    }

    /// <summary>
    /// Records the values behind a property or field read on a tracked reference object. It returns
    /// early with no change if there is no reference variable for the caller, no declaration, no
    /// usable member, or an entry already exists for it.
    /// </summary>
    public void ProcessNewMemberValue(
        VirtualValuesContainer container,
        ExpressionSyntax? expressionCaller,
        ExpressionSyntax expression,
        bool processFields = false)
    {
        var referenceVirtualValue = container.ReferenceVariables?.FirstOrDefault(refVar =>
            SyntaxNodeUtils.AreNodesTheSameVariable(Model,
                refVar.Node, expressionCaller,
                SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))?.Value;

        if (referenceVirtualValue == null)
        {
            return;
        }

        // The check is "is not true", so a false result and a null symbol both return.
        if (Model.GetSymbol(expression).TryGetDeclaringSyntaxReferences(out var declarations) is not true)
        {
            return;
        }

      SyntaxNode? declaration = null;
        // Only the first declaration is used. For a property, it is the identifier returned
        // directly by the getter, as in get { return _count; }. Expression-bodied getters have no
        // ReturnStatement and give null.
        if (declarations.First().GetSyntax() is PropertyDeclarationSyntax propertyDeclaration)
        {
        declaration = propertyDeclaration.AccessorList?.Accessors
          .FirstOrDefault(x => x.IsKind(SyntaxKind.GetAccessorDeclaration))
          ?.DescendantNodes()
          .Where(x => x is IdentifierNameSyntax && x.Parent is ReturnStatementSyntax)
          .FirstOrDefault();
      }

      if (processFields) {
        // With processFields, a field declarator becomes the declaration. Since the first
        // declaration is either a property or a declarator, the two cases never both apply.
        if (declarations.First().GetSyntax() is VariableDeclaratorSyntax syntax
            && syntax.UpTo<FieldDeclarationSyntax>() is not null)
        {
          declaration = syntax;
        }
      }

      if (declaration == null) {
        return;
      }
      var symbol = Model.GetSymbol(declaration);

      if (symbol == null) {
        return;
      }
      var memberValuesKey = new MemberContainingValue.ValueMemberItem(symbol);
      // The first recorded entry for a member is kept, and later calls for the same member change
      // nothing.
      if (referenceVirtualValue.MemberValues.ContainsKey(memberValuesKey)) {
        return;
      }

      // Stores a Clone of each value of the variables found in the expression under the member's
      // symbol.
      var virtualValuesOfConditionalVariables = VirtualValuesUtils.FindVirtualVariables(
          Model,
          container.AllVariables,
          expression
        ).Select(var => (IVirtualValue)(var.GetValue().Clone()));

        referenceVirtualValue.MemberValues.Add(memberValuesKey, virtualValuesOfConditionalVariables.ToList());
    }

    public void BeforeProcessSwitchSection(SwitchSectionSyntax switchSection,
        out VirtualValuesContainer switchSectionContainer)
    {
        // Each section gets its own new, empty entry on BreakContainers.
        BreakContainers.Push([]);
        var container = VirtualValuesFinder.GetVirtualValuesContainer(switchSection);
        switchSectionContainer = VirtualValuesUtils.GetSwitchSectionContainer(switchSection, container, Model,
            Walker.TimeoutAndGlobalCancellationToken);
        // For unknown labels or negated patterns such as case not 0 with an integer switch
        // expression, a ComparedToZero utilization event is added to the expression's value.
        if (switchSection.Labels.Any(swl =>
                swl.IsUnknown() || swl is CasePatternSwitchLabelSyntax { Pattern: UnaryPatternSyntax }))
        {
          if (switchSection.Parent is SwitchStatementSyntax { Expression: { } switchExpression } &&
              Model.GetTypeSymbol(switchExpression).GetSpecialType().IsIntegerType())
          {
              var switchValue =
                  VirtualValuesUtils.GetIntegerVirtualValue(Model, switchSectionContainer, switchExpression);
              switchValue.AppendUtilizationEvent(switchExpression, UtilizationEventType.ComparedToZero, switchExpression, (IVirtualValue)switchValue.Clone());
          }
        }

        if (switchSection.Parent is SwitchStatementSyntax switchStatement)
        {
            // Condition variables are pushed for this section. A property or field switch
            // expression on a valid owner also has its member values recorded in the section's
            // container.
            PushConditionVariablesToStack(switchStatement.Expression, switchSection, switchSectionContainer);
            var switchSymbol = Model.GetSymbol(switchStatement.Expression);
            var owner = switchStatement.Expression.GetCaller();
            if (VirtualValuesUtils.IsValidOwnerForMemberContainingValue(Model, owner))
            {
                if (switchSymbol is { Kind: SymbolKind.Property } or { Kind: SymbolKind.Field })
                {
                    ProcessNewMemberValue(switchSectionContainer, owner, switchStatement.Expression, processFields: true);
                }
            }
        }
    }
}
