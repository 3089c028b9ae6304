using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// The processor's steps that record uses of values (dereferences, divisions, indexes) and
    /// join the states of branches and calls.
    /// </summary>
    public partial class VirtualValuesProcessor
    {
        /// <summary>
        /// An assignment to a setting of an XML parser object (<c>settings.DtdProcessing = ...</c>)
        /// updates the parser state kept on the value of the object it is made on.
        /// </summary>
        private void SetXmlReaderState(AssignmentExpressionSyntax assignment, VirtualValuesContainer container)
        {
            if (assignment.Left is not MemberAccessExpressionSyntax memberAccess)
            {
                return;
            }

            var ct = Walker.TimeoutAndGlobalCancellationToken;
            var state = XmlParsersAnalysisUtils.GetAssignedSettingState(Model, assignment,
                expr => VirtualValuesUtils.GetIntegerVirtualValue(Model, container, expr, cancellationToken: ct),
                expr => VirtualValuesUtils.GetBooleanVirtualValue(Model, container, expr, cancellationToken: ct),
                expr => VirtualValuesUtils.GetReferenceVirtualValue(Model, container, expr, cancellationToken: ct));
            if (state == null)
            {
                return;
            }

            VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, memberAccess.Expression)?
                .Value.AppendXmlReaderStateAnnotation(state);
        }

        /// <summary>
        /// Records on the value of the expression that it is used in a way that fails on null
        /// (thrown, awaited, enumerated), while the value may still be null.
        /// </summary>
        private void SetAnnotationForPotentialNull(ExpressionSyntax expression, VirtualValuesContainer container, UtilizationEventType eventType)
        {
            if (expression == null || container == null)
            {
                return;
            }

            var value = VirtualValuesUtils.GetReferenceVirtualValue(Model, container, expression, true, Walker.TimeoutAndGlobalCancellationToken);
            if (value.IsNull != false)
            {
                value.AppendUtilizationEvent(expression, eventType, expression, value.Clone(false));
            }
        }

        /// <summary>
        /// Records on the value of a divisor that it divides, while it may still be zero.
        /// </summary>
        private void SetDivisionByZeroAnnotation(ExpressionSyntax divisor, VirtualValuesContainer container)
        {
            if (divisor == null || container == null || !Model.GetTypeSymbol(divisor).GetSpecialType().IsIntegerType())
            {
                return;
            }

            var value = VirtualValuesUtils.GetOrCreateIntegerVirtualValue(Model, container, divisor, Walker.TimeoutAndGlobalCancellationToken);
            if (value.GetMinBound() <= 0 && value.GetMaxBound() >= 0)
            {
                value.AppendUtilizationEvent(divisor, UtilizationEventType.Division, divisor, value.Clone(false));
            }
        }

        /// <summary>
        /// After the expression has been dereferenced, the variables that stand for it are not
        /// null.
        /// </summary>
        private void ResetNullValues(ListEnumerable<ReferenceVariable> referenceVariables, ExpressionSyntax expression)
        {
            foreach (var variable in referenceVariables)
            {
                if (variable.Value.IsNull != false && VirtualValuesUtils.AreNodesEqual(Model, variable.Node, expression))
                {
                    variable.Value.ExcludeConstant(expression, ContractType.Explicit);
                }
            }
        }

        /// <summary>
        /// True when a state of the switch section assigns a variable.
        /// </summary>
        private static bool IsCaseContainerAssigned(KeyValuePair<SwitchSectionSyntax, (List<VirtualValuesContainer>, List<VirtualValuesContainer>)> caseContainers)
        {
            var (first, second) = caseContainers.Value;
            return (first ?? new List<VirtualValuesContainer>()).Concat(second ?? new List<VirtualValuesContainer>())
                                                              .Any(container => container.AllVariables.Any(v => v.GetValue().Assigned));
        }

        /// <summary>
        /// Records on the values of the indexes of collection[…] that they index it.
        /// </summary>
        private void SetOutOfBoundsIndexAnnotation(ExpressionSyntax collection, VirtualValuesContainer container, BracketedArgumentListSyntax arguments)
        {
            foreach (var argument in arguments.Arguments)
            {
                if (!Model.GetTypeSymbol(argument.Expression).GetSpecialType().IsIntegerType())
                {
                    continue;
                }

                var index = VirtualValuesUtils.GetIntegerVirtualValue(Model, container, argument.Expression, true, Walker.TimeoutAndGlobalCancellationToken);
                index.AppendUtilizationEvent(argument.Expression, UtilizationEventType.OutOfBoundsIndex, collection, index.Clone(false));
            }
        }

        /// <summary>
        /// Reading a property through ?. uses the object: unless the property may be read after
        /// Dispose, the use is recorded on the object's value.
        /// </summary>
        private void SetDisposedAnnotationForProperty(ConditionalAccessExpressionSyntax node, VirtualValuesContainer container)
        {
            if (node.WhenNotNull is not MemberBindingExpressionSyntax binding || Model.GetSymbol(binding) is not IPropertySymbol property)
            {
                return;
            }

            var annotation = Model.GetPropertyAnnotation(property);
            if (annotation == null || annotation.CanBeUsedAfterDispose)
            {
                return;
            }

            var value = VirtualValuesUtils.GetReferenceVirtualValue(Model, container, node.Expression, true, Walker.TimeoutAndGlobalCancellationToken);
            value.AppendUtilizationEvent(node.Expression, UtilizationEventType.UsedAfterDispose, node, value.Clone(false));
        }

        /// <summary>
        /// A call, creation or property write may change what it reaches (its object, its ref and
        /// out arguments, the fields): those values become unknown after it.
        /// </summary>
        private void MergeInvocationIndirectResults(SyntaxNode invocation, VirtualValuesContainer container, bool isObjectCreation,
            Analyzer.Core.Annotations.CSharpMethodAnnotation calledMethodAnnotation, bool calculateReachability)
        {
            if (container == null)
            {
                return;
            }

            VirtualValuesUtils.ResetChangedVariables(Model, invocation, container, !isObjectCreation);
        }

        /// <summary>
        /// The events that the called method holds (costly operations in frequently run code) are
        /// tracked for this call too.
        /// </summary>
        private void AppendInvocationEvent(InvocationExpressionSyntax invocation, Analyzer.Core.Annotations.CSharpMethodAnnotation calledMethodAnnotation)
        {
            var container = VirtualValuesFinder.GetVirtualValuesContainer(invocation);
            var events = VirtualValuesUtils.FindInterproceduralEvents(invocation, Model, container, Walker.TimeoutAndGlobalCancellationToken);
            if (events == null)
            {
                return;
            }

            foreach (var @event in events)
            {
                AppendEvent(@event);
            }
        }

        /// <summary>
        /// A call that changes a collection while a foreach enumerates it is recorded on the
        /// collection's value, with the call as the site.
        /// </summary>
        private void AppendModifyingCollectionDuringIterationAnnotation(InvocationExpressionSyntax invocation, VirtualValuesContainer container)
        {
            var caller = invocation.GetCaller();
            if (caller == null || container == null || !SyntaxNodeUtils.IsMethodModifyingCollection(Model, invocation))
            {
                return;
            }

            var iterated = invocation.Ancestors().OfType<CommonForEachStatementSyntax>()
                                     .Any(forEach => forEach.Statement.Contains(invocation)
                                                     && SyntaxNodeUtils.AreNodesTheSameVariable(Model, forEach.Expression, caller));
            if (!iterated)
            {
                return;
            }

            var value = VirtualValuesUtils.GetReferenceVirtualValue(Model, container, caller, true, Walker.TimeoutAndGlobalCancellationToken);
            value.AppendUtilizationEvent(caller, UtilizationEventType.ModifyingCollectionDuringIteration, invocation, value.Clone(false));
        }

        /// <summary>
        /// When only one branch of an if reaches the code after it, that code has the branch's
        /// state: the variables of the branch stand as the new ones (all of them when the other
        /// branch leaves by a jump, else the ones the branch assigned).
        /// </summary>
        private void ResetBranchVariables<T, F>(IEnumerable<T> branchVariables, List<T> newVariables, bool otherBranchContainsJump,
            IfStatementSyntax ifStatement, Func<SyntaxNode, ExpressionSyntax, F, T> getNewVariable)
            where T : class, IVirtualVariable
            where F : IVirtualValue
        {
            foreach (var variable in branchVariables)
            {
                if (!otherBranchContainsJump && !variable.GetValue().Assigned)
                {
                    continue;
                }

                newVariables.Add(getNewVariable(variable.GetNode(), variable.GetOwner(), (F)variable.GetValue().Clone()));
            }
        }

        /// <summary>
        /// A condition that is one bool variable, or its negation.
        /// </summary>
        private bool GetExtractableConditionFromIfStatement(IfStatementSyntax ifStatement, out BooleanVariable boolVar, out bool conditionIsNegation)
        {
            var condition = ifStatement.Condition.SkipParenthesize();
            conditionIsNegation = false;
            if (condition is PrefixUnaryExpressionSyntax { RawKind: (int)SyntaxKind.LogicalNotExpression } not)
            {
                conditionIsNegation = true;
                condition = not.Operand.SkipParenthesize();
            }

            if (condition is IdentifierNameSyntax identifier && Model.GetTypeSymbol(identifier).GetSpecialType() == SpecialType.System_Boolean)
            {
                boolVar = new BooleanVariable(identifier, null, new BooleanVirtualValue());
                return true;
            }

            boolVar = null;
            return false;
        }

        /// <summary>
        /// Links the reference to the bool of the condition: when the bool is true the reference
        /// has the value it had in the if branch, when false the one of the else branch.
        /// </summary>
        private void UpdateBooleanRelations(ReferenceVariable refVariable, ReferenceVariable trueVariable, ReferenceVariable falseVariable,
            BooleanVariable boolVar, bool conditionIsNegation)
        {
            var relations = new List<IVariableAnnotation>();
            if (trueVariable != null)
            {
                relations.Add(new BoolRelatedToVarAnnotation(!conditionIsNegation, trueVariable.Clone(), boolVar.Node));
            }

            if (falseVariable != null)
            {
                relations.Add(new BoolRelatedToVarAnnotation(conditionIsNegation, falseVariable.Clone(), boolVar.Node));
            }

            refVariable.Value.AppendAnnotations(relations);
        }

        /// <summary>
        /// A reference-to-reference relation holds after the if only when both branches hold it:
        /// the relations of the merged value that one branch lacks are dropped.
        /// </summary>
        private void UpdateRefRelations(ReferenceVariable refVariable, ReferenceVariable trueVariable, ReferenceVariable falseVariable)
        {
            var trueRelations = trueVariable?.Value.Annotations.OfType<ReferenceRelatedToVarAnnotation>().ToList() ?? new List<ReferenceRelatedToVarAnnotation>();
            var falseRelations = falseVariable?.Value.Annotations.OfType<ReferenceRelatedToVarAnnotation>().ToList() ?? new List<ReferenceRelatedToVarAnnotation>();
            var lost = refVariable.Value.Annotations.OfType<ReferenceRelatedToVarAnnotation>()
                                  .Where(relation => !trueRelations.Contains(relation) || !falseRelations.Contains(relation))
                                  .Cast<IVariableAnnotation>()
                                  .ToList();
            if (lost.Count > 0)
            {
                refVariable.Value.RemoveAnnotations(lost);
            }
        }

        /// <summary>
        /// A declaration of one local with a value (int x = expression;): its value.
        /// </summary>
        private static bool GetVariableAssignmentExpressionFromIfHasExpression(StatementSyntax statement, out SyntaxNode expression)
        {
            expression = statement is LocalDeclarationStatementSyntax { Declaration.Variables: { Count: 1 } variables }
                ? variables[0].Initializer?.Value
                : null;
            return expression != null;
        }

        /// <summary>
        /// An assignment statement (x = expression;): its target and its value.
        /// </summary>
        private static bool GetVariableAssignmentExpressionFromIfVarExpression(StatementSyntax statement, out SyntaxNode identifier, out SyntaxNode expression)
        {
            if (statement is ExpressionStatementSyntax { Expression: AssignmentExpressionSyntax assignment })
            {
                identifier = assignment.Left;
                expression = assignment.Right;
                return true;
            }

            identifier = null;
            expression = null;
            return false;
        }

        /// <summary>
        /// An arithmetic operation whose result may overflow (or underflow) its type is recorded
        /// on the values of its operands that come from parameters: a caller passing a large
        /// argument learns that the method overflows with it.
        /// </summary>
        private void ArithmeticOverflowAnnotation(BinaryExpressionSyntax binary, VirtualValuesContainer container)
        {
            if (container == null || !Model.GetTypeSymbol(binary).GetSpecialType().IsIntegerType())
            {
                return;
            }

            var result = VirtualValuesUtils.GetIntegerVirtualValue(Model, container, binary, true, Walker.TimeoutAndGlobalCancellationToken);
            var eventType = result.PossiblyOverflowed switch
            {
                IntegerVirtualValue.OverflowState.Overflow or IntegerVirtualValue.OverflowState.OverflowWithoutRestriction => UtilizationEventType.ArithmeticOverflow,
                IntegerVirtualValue.OverflowState.Underflow or IntegerVirtualValue.OverflowState.UnderflowWithoutRestriction => UtilizationEventType.ArithmeticUnderflow,
                _ => (UtilizationEventType?)null
            };

            if (eventType == null)
            {
                return;
            }

            foreach (var operand in new[] { binary.Left, binary.Right })
            {
                var value = VirtualValuesUtils.GetIntegerVirtualValue(Model, container, operand, true, Walker.TimeoutAndGlobalCancellationToken);
                if (value.ContainsAnnotation(OriginType.Parameter))
                {
                    value.AppendUtilizationEvent(operand, eventType.Value, binary, value.Clone(false));
                }
            }
        }
    }
}
