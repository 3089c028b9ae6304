/*
 * Narrows and updates virtual values (tracked possible values of variables) from switch labels,
 * from comparisons with constants and from assignments. GetSwitchSectionContainer clones the
 * container that holds before the switch and works through the section's labels one by one. It
 * passes constant labels to ProcessComparisonWithConstant, evaluates when clauses, and ties
 * declaration-pattern variables to the switched expression. For a default section it excludes the
 * constants that other sections handle. ProcessComparisonWithConstant maps a null, numeric,
 * character, member-access or string constant onto the matching reference, integer or string
 * variable according to a ConstantProcessingType, and ApplyAssignment copies an assigned value
 * into a variable while keeping ref locals and the variables they alias in one shared relation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
namespace BelraVex.ObmeRix.Core.VirtualValues
{
    using Analyzer.Core.Utils;
    public static partial class VirtualValuesUtils
    {
        /// <summary>
        /// Builds the container of values that hold on entry to one section. It works on a clone of
        /// parentContainer and returns that clone unchanged when no enclosing switch statement is
        /// found.
        /// </summary>
        public static VirtualValuesContainer GetSwitchSectionContainer(
            SwitchSectionSyntax switchSection,
            VirtualValuesContainer parentContainer,
            SemanticModelAdapter model,
            CancellationToken cancellationToken)
        {
            var switchSectionContainer = parentContainer.Clone(false);
            // AncestorsAndSelf walks outward, so the nearest enclosing switch statement is used; a
            // switch expression is not a SwitchStatementSyntax and yields no narrowing.
            var currentNode = switchSection.AncestorsAndSelf().FirstOrDefault(c => c is SwitchStatementSyntax);
            if (currentNode is not SwitchStatementSyntax switchNode)
                return switchSectionContainer;

            // Despite its name, hasConstCases becomes true only through a null label, either `case
            // null:` or a constant pattern of null; numeric or string labels leave it false.
            var hasDefaultLabel = false;
            var hasConstCases = false;
            var hasSingleLabel = switchSection.Labels.Count == 1;
            foreach (var labelSyntax in switchSection.Labels)
            {
                switch (labelSyntax)
                {
                    case DefaultSwitchLabelSyntax:
                        hasDefaultLabel = true;
                        break;
                    case CaseSwitchLabelSyntax nullCaseLabel
                        when nullCaseLabel.Value.IsKind(SyntaxKind.NullLiteralExpression):
                    case CasePatternSwitchLabelSyntax { Pattern: ConstantPatternSyntax nullPattern }
                        when nullPattern.Expression.IsKind(SyntaxKind.NullLiteralExpression):
                        hasConstCases = true;
                        break;
                }
            }

            // With one label the section is entered only when that label matches, so its constant
            // is assigned. With several labels each constant is one more possibility: `case 1:
            // case 2:` passes 1 and then 2 to AppendConstant rather than SetConstant.
            var processingType = hasSingleLabel ?
                ConstantProcessingType.AssignToConstant :
                ConstantProcessingType.AppendConstant;

            foreach (var labelSyntax in switchSection.Labels)
            {
                // A section that also has a default label can be entered with any value, so its
                // case labels give no narrowing and only the default label is processed.
                if (hasDefaultLabel && labelSyntax is not DefaultSwitchLabelSyntax)
                    continue;

                if (labelSyntax is CaseSwitchLabelSyntax caseSwitchLabel)
                {
                    ProcessComparisonWithConstant(
                        model,
                        switchNode.Expression, caseSwitchLabel.Value, switchSectionContainer, processingType);
                }
                else if (labelSyntax is CasePatternSwitchLabelSyntax casePatternSwitch)
                {
                    if (casePatternSwitch.Pattern is ConstantPatternSyntax constPattern)
                    {
                        ProcessComparisonWithConstant(
                            model,
                            switchNode.Expression, constPattern.Expression, switchSectionContainer, processingType);
                    }

                    // The section body runs only when the when condition held, so only the true
                    // branch of its evaluation is kept; this replaces switchSectionContainer for
                    // the remaining labels as well.
                    if (casePatternSwitch.WhenClause != null)
                    {
                        var whenCondition = casePatternSwitch.WhenClause.Condition;
                        var whenEvaluator = new VirtualValuesEvaluator(model, whenCondition, switchSectionContainer, cancellationToken);
                        switchSectionContainer = whenEvaluator.GetTrueContainer(false);
                    }

                    // For `case T name`, the switched expression's variables are matched with the
                    // variables created for the designation.
                    if (casePatternSwitch.Pattern is DeclarationPatternSyntax declarationPattern &&
                        declarationPattern.Designation is SingleVariableDesignationSyntax singleVariableDesignation)
                    {
                        var expressionVariables = FindVirtualVariables(model, switchSectionContainer.AllVariables, switchNode.Expression);
                        var variables = GetOrCreateVirtualVariables(
                            model, singleVariableDesignation, switchSectionContainer, cancellationToken);
                        foreach (var destinationVariable in variables)
                        {
                            // Pairs each designation variable with the switched expression's
                            // variable of the same runtime type; a designation variable without
                            // such a partner is left as created.
                            var caseVariable = expressionVariables.Find(variable => variable.GetType() == destinationVariable.GetType());
                            if (caseVariable is null)
                                continue;

                            // When the section has no null label, ExcludeConstant is called on the
                            // switched expression's reference value with the pattern label as its
                            // argument.
                            if (!hasConstCases)
                            {
                                if (caseVariable is ReferenceVariable caseReferenceVariable)
                                    caseReferenceVariable.Value.ExcludeConstant(casePatternSwitch, ContractType.Explicit);
                            }

                            // Both sides receive the result of AndOperator on their two values, so
                            // afterwards the switched expression and the pattern variable describe
                            // the same narrowed value.
                            var mergedVariable = caseVariable.GetValue().AndOperator(destinationVariable.GetValue());
                            caseVariable.GetValue().CopyFrom(mergedVariable);
                            destinationVariable.GetValue().CopyFrom(mergedVariable);
                        }
                    }
                }
                else if (labelSyntax is DefaultSwitchLabelSyntax)
                {
                    var nullExcluded = false;
                    // If this section has no `case null` but another section does, null never
                    // reaches default. Null is therefore excluded from the switched expression's
                    // reference variable, and the integer exclusion below is skipped.
                    if (!switchSection.Labels.OfType<CaseSwitchLabelSyntax>()
                        .Any(label => label.Value.Kind() == SyntaxKind.NullLiteralExpression))
                    {
                        if (switchNode.Sections
                            .Any(section =>
                                section != switchSection &&
                                section.Labels.OfType<CaseSwitchLabelSyntax>()
                                    .Any(label => label.Value.Kind() == SyntaxKind.NullLiteralExpression)))
                        {
                            var notNullVariable = FindVirtualVariable<ReferenceVariable>(model, switchSectionContainer.ReferenceVariables, switchNode.Expression);
                            notNullVariable?.Value.ExcludeConstant(null, ContractType.Explicit);

                            nullExcluded = true;
                        }
                    }

                    if (!nullExcluded)
                    {
                        // Collects the constants of all other sections so that default can exclude
                        // them. Example: `case 1: ... case 2: ... default:` excludes 1 and 2. A
                        // label that is not a plain case label, a value that is not numeric,
                        // character or member access, or a constant that does not parse as a
                        // BigInteger empties the list, because then some values reaching other
                        // sections are unknown.
                        var allExcludedConstants = new List<BigInteger>();
                        foreach (var caseLabel in switchNode.Sections
                            .Where(section => section != switchSection)
                            .SelectMany(section => section.Labels))
                        {
                            if (caseLabel is not CaseSwitchLabelSyntax otherCaseLabel)
                            {
                                allExcludedConstants.Clear();
                                break;
                            }

                            if (otherCaseLabel.Value.Kind() != SyntaxKind.NumericLiteralExpression &&
                                otherCaseLabel.Value.Kind() != SyntaxKind.CharacterLiteralExpression &&
                                otherCaseLabel.Value.Kind() != SyntaxKind.SimpleMemberAccessExpression)
                            {
                                allExcludedConstants.Clear();
                                break;
                            }

                            // A label whose constant value cannot be obtained is skipped without
                            // clearing the list.
                            var constantValue = model.GetConstantValue(otherCaseLabel.Value);
                            if (constantValue.HasValue)
                            {
                                var constVal = constantValue.Value;
                                // A boxed char is converted to int so that ToString yields its
                                // code number, which BigInteger can parse.
                                if (constVal is char)
                                    constVal = (int)((char)constVal);
                                // A non-integral constant such as 1.5 does not parse, which
                                // abandons every exclusion for this default section.
                                if (BigInteger.TryParse(constVal.ToString(), out var val))
                                    allExcludedConstants.Add(val);
                                else
                                {
                                    allExcludedConstants.Clear();
                                    break;
                                }
                            }
                        }

                        if (allExcludedConstants.Any())
                        {
                            var notEqualVariable = FindVirtualVariable<IntegerVariable>(model, switchSectionContainer.IntegerVariables, switchNode.Expression);
                            if (notEqualVariable is {})
                            {
                                foreach (var constant in allExcludedConstants)
                                    notEqualVariable.Value.ExcludeConstant(constant, null, ContractType.Explicit, true);
                            }
                        }
                    }
                }

                // A label that is a goto target can be entered from another section with other
                // values. ResetToDefault therefore drops the narrowing made so far, including
                // earlier labels and when clauses, and the remaining labels are not processed.
                // DescendantNodes also finds gotos nested inside inner statements.
                var isGotoTarget = false;
                foreach (var gotoStatement in switchNode.DescendantNodes().OfType<GotoStatementSyntax>())
                {
                    var targetsLabel = false;
                    // `goto default` matches the default label; `goto case` matches a case label
                    // whose value CompareExpressions finds equal to the goto's expression.
                    if (labelSyntax.Kind() == SyntaxKind.DefaultSwitchLabel &&
                        gotoStatement.Kind() == SyntaxKind.GotoDefaultStatement)
                        targetsLabel = true;

                    if (labelSyntax is CaseSwitchLabelSyntax gotoCaseLabel &&
                        CompareExpressions(model, gotoCaseLabel.Value, gotoStatement.Expression))
                        targetsLabel = true;

                    if (targetsLabel)
                    {
                        switchSectionContainer.ResetToDefault();
                        isGotoTarget = true;
                    }
                }

                if (isGotoTarget)
                    break;
            }

            // A section with neither a null label nor a default label gets null excluded from the
            // switched expression's reference variable; this also runs after a goto reset.
            if (!hasConstCases && !hasDefaultLabel)
            {
                var nonNullVariable = FindVirtualVariable<ReferenceVariable>(model, switchSectionContainer.ReferenceVariables, switchNode.Expression);
                nonNullVariable?.Value.ExcludeConstant(null, ContractType.Explicit);
            }

            return switchSectionContainer;
        }

        /// <summary>
        /// Applies the result of comparing comparedExpression with a constant to the matching
        /// variable in container. Constants other than null, numeric, character, member-access or
        /// string literals are ignored, as are constants whose value cannot be obtained.
        /// </summary>
        public static void ProcessComparisonWithConstant(
            SemanticModelAdapter model,
            ExpressionSyntax comparedExpression, ExpressionSyntax constantExpression,
            VirtualValuesContainer container,
            ConstantProcessingType operation)
        {
            // Null combined with AppendConstant does nothing, so a `case null` among several
            // labels leaves values untouched.
            if (constantExpression.Kind() == SyntaxKind.NullLiteralExpression &&
                operation != ConstantProcessingType.AppendConstant)
            {
                if (operation == ConstantProcessingType.AssignToConstant)
                {
                    // When assigning null, each variable in container whose node's identifiers
                    // occur in comparedExpression is first passed to ResetToDefault(true);
                    // afterwards the reference variable itself receives SetConstant(false).
                    foreach (var variable in container)
                    {
                        if (!SyntaxNodeUtils.ExpressionContainsIdentifiers(model, comparedExpression, variable.GetNode()))
                            continue;

                        variable.GetValue().ResetToDefault(true);
                    }
                }

                var referenceVariable = FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, comparedExpression);
                if (referenceVariable is not null)
                {
                    if (operation == ConstantProcessingType.AssignToConstant)
                        referenceVariable.Value.SetConstant(false);

                    else if (operation == ConstantProcessingType.ExcludeConstant)
                        referenceVariable.Value.ExcludeConstant(null, ContractType.Explicit, false);
                }
            }

            else if (constantExpression.Kind() == SyntaxKind.NumericLiteralExpression ||
                constantExpression.Kind() == SyntaxKind.CharacterLiteralExpression ||
                constantExpression.Kind() == SyntaxKind.SimpleMemberAccessExpression)
            {
                // Uses the same char-to-int conversion and BigInteger parse as the default-section
                // handling; a value that fails the parse changes nothing.
                var constantValue = model.GetConstantValue(constantExpression);
                if (constantValue.HasValue)
                {
                    var constVal = constantValue.Value;
                    if (constVal is char)
                        constVal = (int)((char)constVal);
                    if (BigInteger.TryParse(constVal.ToString(), out var val))
                    {
                        var caseVariable = FindVirtualVariable<IntegerVariable>(model, container.IntegerVariables, comparedExpression);
                        if (caseVariable != null)
                        {
                            var virtualVal = caseVariable.Value;
                            // AssignToConstant sets the value, AppendConstant adds it, and any
                            // other operation excludes it.
                            if (operation == ConstantProcessingType.AssignToConstant)
                                virtualVal.SetConstant(val, null, ContractType.Explicit, false);

                            else if (operation == ConstantProcessingType.AppendConstant)
                                virtualVal.AppendConstant(val);
                            else
                                virtualVal.ExcludeConstant(val, null, ContractType.Explicit, false);
                        }
                    }
                }
            }

            else if (constantExpression.Kind() == SyntaxKind.StringLiteralExpression)
            {
                var constantValue = model.GetConstantValue(constantExpression);
                if (constantValue.HasValue)
                {
                    var val = constantValue.Value as string;
                    if (val is not null)
                    {
                        // Equality with a non-null string literal means the compared reference is
                        // not null, so null is excluded when assigning.
                        if (operation == ConstantProcessingType.AssignToConstant)
                        {
                            var variable = FindVirtualVariable<ReferenceVariable>(
                                model, container.ReferenceVariables, comparedExpression);
                            if (variable is not null)
                                variable.Value.ExcludeConstant(null, ContractType.Explicit, false);
                        }

                        // The string variable is found separately from the reference variable, so
                        // both can be updated for the same expression.
                        var stringVariable = FindVirtualVariable<StringVariable>(model, container.StringVariables, comparedExpression);
                        if (stringVariable is not null)
                        {
                            if (operation == ConstantProcessingType.AppendConstant)
                                stringVariable.Value.AppendConstant(val, null, ContractType.Explicit);

                            else if (operation == ConstantProcessingType.AssignToConstant)
                                stringVariable.Value.SetConstant(val, null, ContractType.Explicit, false);
                            else
                                stringVariable.Value.ExcludeConstant(val, null, ContractType.Explicit, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies assignedValue into currentVariable at site, which is an assignment or a variable
        /// declarator. It also keeps the RelationOfRefsAnnotation shared by ref locals and their
        /// targets in step; assignedVariable is used only when a ref local is bound with `ref`.
        /// </summary>
        public static void ApplyAssignment(
            IVirtualVariable currentVariable, IVirtualValue assignedValue,
            IVirtualVariable? assignedVariable, VirtualValuesContainer container,
            SyntaxNode site,
            SemanticModelAdapter model)
        {
            var currentValue = currentVariable.GetValue();
            var newValue = assignedValue;
            SyntaxNode? lhs = null;
            SyntaxNode? rhs = null;
            // refRelation starts as the relation the target already belongs to, if it has one.
            var refRelation = currentValue.FindAnnotation<OriginType>(OriginType.RelationOfRefsAnnotation) as RelationOfRefsAnnotation;

            // Any other kind of site leaves lhs null, so it takes the non-ref path below.
            if (site is AssignmentExpressionSyntax assignmentExpression)
            {
                lhs = assignmentExpression.Left;
                rhs = assignmentExpression.Right;
            }
            else if (site is VariableDeclaratorSyntax declarator)
            {
                lhs = declarator;
                rhs = declarator.Initializer?.Value;
            }

            if (lhs != null && model.TryGetSymbol(lhs, out ILocalSymbol? localRefSymbol) && localRefSymbol.IsRef)
            {
                // `ref int r = ref x;` or `r = ref x;` rebinds r. It leaves its old relation and
                // joins the relation carried by the assigned value when ActualizeRelation accepts
                // assignedVariable; otherwise a new relation rooted at assignedVariable and site
                // is created.
                if (rhs is RefExpressionSyntax && assignedVariable != null) // the RHS is definitely a reference in this case
                {
                    if (refRelation is not null)
                    {
                        refRelation.RemoveReference(currentVariable, model);
                        currentVariable.GetValue().RemoveAnnotations<OriginType>(OriginType.RelationOfRefsAnnotation);
                    }

                    refRelation = newValue.FindAnnotation<OriginType>(OriginType.RelationOfRefsAnnotation) as RelationOfRefsAnnotation;
                    if (refRelation?.ActualizeRelation(assignedVariable, model) == true)
                    {
                        refRelation.SetReference(currentVariable, model);
                    }
                    else
                    {
                        refRelation = new(assignedVariable, site);
                        refRelation.SetReference(currentVariable, model);
                    }
                }
                else
                    refRelation?.SetCommonValue(newValue);

                // Whether the ref local was rebound or written through, the dependent variables in
                // container are refreshed from the relation.
                refRelation?.UpdateDependentVariablesIn(container, model, site);
            }
            else
            {
                // A variable already in a relation shares its value with its aliases, so the new
                // value is written to the relation and then pushed to every dependent variable.
                if (refRelation is not null)
                {
                    refRelation.SetCommonValue(newValue);
                    refRelation.UpdateDependentVariablesIn(container, model, site);
                }
                else
                {
                    // A value read from an aliased variable carries that variable's relation
                    // annotation. It is stripped on a clone, so the target does not join the
                    // relation and the source value keeps its annotation.
                    refRelation = newValue.FindAnnotation<OriginType>(OriginType.RelationOfRefsAnnotation) as RelationOfRefsAnnotation;
                    if (refRelation is not null)
                    {
                        var clone = newValue.Clone();
                        clone.RemoveAnnotations(OriginType.RelationOfRefsAnnotation);
                        currentValue.CopyFrom(clone);
                    }
                    else
                        currentValue.CopyFrom(newValue);

                    // Only variables whose node has no compile-time constant value are marked.
                    // ReAssigned is tested before Assigned is set, so the first assignment is not
                    // counted as a reassignment.
                    if (model.GetConstantValue(currentVariable.GetNode()).HasValue == false)
                    {
                        if (currentValue is ReferenceVirtualValue refValue && refValue.Assigned)
                        {
                            refValue.ReAssigned = true;
                        }

                        currentValue.Assigned = true;
                    }
                }
            }
        }
    }
}
