/*
 * Models C# binary expressions as abstract virtual values. Arithmetic (+, -, *, /) adds one new
 * variable keyed to the whole expression, while comparisons and equality add refined copies of
 * each operand's variable, keyed back to the operand nodes. Callers pass in the already evaluated
 * left and right variables and a result list, which every method here only appends to. Operands
 * are dispatched by type tests on integer, string, boolean and reference variables, so unmatched
 * or mixed pairs add nothing. ProcessVariablesConnectedWithAs and SetDivisionAnnotation change
 * values they find in place; the other methods build clones or new values.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using static BelraVex.ObmeRix.Core.VirtualValues.VirtualValueExtensions;

// ReSharper disable once CheckNamespace
namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
    {

        /// <summary>
        /// For each not-null reference variable that came from an `as` cast located before this
        /// node, calls ExcludeConstant with this node as site on the value of the variable that was
        /// the cast's left operand. This carries what is known about the cast result back to the
        /// operand.
        /// </summary>
        private void ProcessVariablesConnectedWithAs(List<IVirtualVariable> sourceVariables,
            Microsoft.CodeAnalysis.SyntaxNode node)
        {
            // Matches found only in Container are collected here and appended after the loop,
            // because adding to sourceVariables while the foreach enumerates it would throw
            // InvalidOperationException.
            var additionalVariables = new System.Collections.Generic.List<IVirtualVariable>();

            // Returns the nullable result of AnalyzeUsageInBlockAfterValue with the WriteValue
            // option, mapping null to false; a node without a parent yields false without running
            // the analysis.
            bool CheckVarNotReassigned(SemanticModelAdapter model, Microsoft.CodeAnalysis.CSharp.Syntax.ExpressionSyntax expression, Microsoft.CodeAnalysis.SyntaxNode currentNode)
            {
                if(currentNode.Parent == null)
                {
                    return false;
                }
                return SyntaxNodeUtils.AnalyzeUsageInBlockAfterValue(model, expression, currentNode, SyntaxNodeUtils.UsageAnalysisOptions.WriteValue) ?? false;
            }

            foreach (var virtualVariable in sourceVariables)
            {
                // Only reference variables whose value has null state NotNull qualify; all others
                // are skipped.
                if (!(virtualVariable is ReferenceVariable referenceVariable && referenceVariable.Value.ValueNullState == NullState.NotNull))
                {
                    continue;
                }

                // The value must carry an AsCast origin annotation whose site is a binary
                // expression, which supplies the cast syntax and its left operand.
                if (!(referenceVariable.Value.FindAnnotation<OriginType>(OriginType.AsCast, null) is { } annotation && annotation.Site is BinaryExpressionSyntax asExpression))
                {
                    continue;
                }

                // The site must be an `as` expression that starts before the end of the current
                // node's span, and the helper must return true for its left operand; if any test
                // fails, the variable is skipped.
                if (!(asExpression is { RawKind: (int) SyntaxKind.AsExpression } && asExpression.SpanStart < node.Span.End && CheckVarNotReassigned(Model, asExpression.Left, node)))
                {
                    continue;
                }

                // A variable already in the list for the same variable as the cast operand is
                // preferred, and it is narrowed in place, so later readers of the list see the
                // change.
                ReferenceVariable variable =
                        sourceVariables.OfType<ReferenceVariable>().FirstOrDefault(
                            variable => SyntaxNodeUtils.AreNodesTheSameVariable(Model, asExpression.Left, variable.Node));
                if (variable != null)
                {
                    variable.Value.ExcludeConstant(node, ContractType.Explicit, true);
                }
                else
                {
                    // Otherwise the container-wide reference variables are searched; the match is
                    // cloned before ExcludeConstant, so the container's own value stays untouched
                    // and only the list receives the narrowed copy.
                    ReferenceVariable? containerVariable =
                        Container.ReferenceVariables.FirstOrDefault(containerVar =>
                            SyntaxNodeUtils.AreNodesTheSameVariable(Model, asExpression.Left, containerVar.Node));
                    if (containerVariable != null)
                    {
                        ReferenceVariable clonedVariable = containerVariable.Clone();
                        clonedVariable.Value.ExcludeConstant(node, ContractType.Explicit, true);
                        additionalVariables.Add(clonedVariable);
                    }
                }
            }

            sourceVariables.AddRange(additionalVariables);
        }

        /// <summary>
        /// Records a Division utilization event on the integer value bound to expression, storing a
        /// snapshot clone of that value; if no variable matches, nothing happens.
        /// </summary>
        private void SetDivisionAnnotation(ExpressionSyntax expression, IEnumerable<IntegerVariable> container)
        {
            IntegerVirtualValue value = VirtualValuesUtils.FindVirtualVariable(Model, container, expression)
                ?.Value;
            if (value == null)
            {
                return;
            }

            // Prevents recording the same division site twice, for example when the same
            // expression is visited again.
            if (value.FindAnnotations<UtilizationEventType>(UtilizationEventType.Division).Any(a => a.Site == expression))
            {
                return;
            }
            value.AppendUtilizationEvent(expression, UtilizationEventType.Division, expression,
                (IntegerVirtualValue)value.Clone(false));
        }

        /// <summary>
        /// Copies integerVariable with its node, owner and constant flag but holding virtualValue,
        /// and tags the copy with a ComparedToZero event when the surrounding expression compares
        /// it with zero.
        /// </summary>
        private IntegerVariable CreateVariableWithOptionalAnnotations(ExpressionSyntax expression,
            List<IVirtualVariable> virtualValues, IntegerVariable integerVariable, IntegerVirtualValue virtualValue)
        {
            var loadedIntegerVariable = new IntegerVariable(integerVariable.Node, integerVariable.Owner,
                virtualValue, integerVariable.IsConstant);
            // This check reads the original variable's value, so an operand tagged earlier is
            // returned untagged rather than tagged a second time.
            if (integerVariable.Value.ContainsAnnotation(UtilizationEventType.ComparedToZero))
            {
                return loadedIntegerVariable;
            }

            // Constant variables are never tagged.
            if (integerVariable.IsConstant)
            {
                return loadedIntegerVariable;
            }

            // Callers pass an operand, so its parent is the binary expression itself;
            // virtualValues holds the other side's variables, which the zero test inspects.
            if (VirtualValuesUtils.IsVariableComparedToZero(Model, expression.Parent, virtualValues,
                loadedIntegerVariable))
            {
                // The event stores a clone of virtualValue, so later changes to the returned
                // variable's value leave the recorded snapshot as it was.
                loadedIntegerVariable.Value.AppendUtilizationEvent(expression, UtilizationEventType.ComparedToZero,
                    expression, (IntegerVirtualValue)virtualValue.Clone(false));
            }

            return loadedIntegerVariable;
        }

        /// <summary>
        /// Models `+`. Integer pairs use AdditionalProcess with the expression's type symbol,
        /// string pairs use the value type's + operator, and reference pairs yield a fresh abstract
        /// value. Each branch tests both sides, so an integer plus a string adds nothing. The
        /// result is keyed to the whole expression, has no owner, and is constant only when both
        /// operands are.
        /// </summary>
        private void AddBinaryExpression(BinaryExpressionSyntax node, List<IVirtualVariable> listVirtualVariables,
            IVirtualVariable left, IVirtualVariable right)
        {
            IntegerVariable? leftIntegerVariable = left as IntegerVariable;
            IntegerVariable? rightIntegerVariable = right as IntegerVariable;
            if (leftIntegerVariable != null && rightIntegerVariable != null)
            {
                listVirtualVariables.Add(new IntegerVariable(node, null,
                    IntegerVirtualValue.AdditionalProcess(leftIntegerVariable.Value, rightIntegerVariable.Value,
                        Model.GetTypeSymbol(node)),
                    leftIntegerVariable.IsConstant & rightIntegerVariable.IsConstant));
            }

            StringVariable? leftStringVariable = left as StringVariable;
            StringVariable? rightStringVariable = right as StringVariable;
            if (leftStringVariable != null && rightStringVariable != null)
            {
                var resultVariable = leftStringVariable.Value + rightStringVariable.Value;
                listVirtualVariables.Add(new StringVariable(node, null, resultVariable,
                    leftStringVariable.IsConstant & rightStringVariable.IsConstant));
            }

            if (left is ReferenceVariable leftReferenceVariable && right is ReferenceVariable rightReferenceVariable)
            {
                // The parameterless constructor gives the result used when neither operand is both
                // set and non-null.
                ReferenceVirtualValue resultValue = new ReferenceVirtualValue();
                // If either operand is set and not null, the result is instead built with the
                // five-argument constructor, passing false and an Explicit contract.
                if (leftReferenceVariable.Value is { State: VirtualState.Set, IsNull: false } ||
                    rightReferenceVariable.Value is { State: VirtualState.Set, IsNull: false })
                {
                    resultValue = new ReferenceVirtualValue(false, null, ContractType.Explicit, null, null);
                }

                // Annotations from both operands are copied onto the result, left first and then
                // right.
                VirtualValuesUtils.TransferAnnotationsBetweenValues(leftReferenceVariable.Value, resultValue);
                VirtualValuesUtils.TransferAnnotationsBetweenValues(rightReferenceVariable.Value, resultValue);
                var leftType = Model.GetTypeSymbol(leftReferenceVariable.Node);
                var rightType = Model.GetTypeSymbol(rightReferenceVariable.Node);
                // If an operand's static type derives from System.Exception, the result gets a
                // SensitiveData origin pointing at that operand. Left is tested first, so at most
                // one origin is added even when both sides are exceptions.
                if (leftType != null && leftType.IsSubclassOf(Model, typeof(System.Exception)))
                {
                    resultValue.AppendOrigin(leftReferenceVariable.Node, OriginType.SensitiveData);
                }
                else if (rightType != null && rightType.IsSubclassOf(Model, typeof(System.Exception)))
                {
                    resultValue.AppendOrigin(rightReferenceVariable.Node, OriginType.SensitiveData);
                }

                listVirtualVariables.Add(new ReferenceVariable(node, null, resultValue,
                    leftReferenceVariable.IsConstant & rightReferenceVariable.IsConstant));
            }
        }

        /// <summary>
        /// Only integer pairs are handled. When AreNodesEqual treats both operand nodes as equal,
        /// as in `x - x`, the result stays under the left variable's node and owner and keeps its
        /// constant flag. Otherwise a new variable keyed to the expression, with no owner, is
        /// added.
        /// </summary>
        private void SubtractBinaryExpression(BinaryExpressionSyntax node, List<IVirtualVariable> listVirtualVariables,
            IVirtualVariable left, IVirtualVariable right)
        {
            IntegerVariable? leftIntegerVariable = left as IntegerVariable;
            IntegerVariable? rightIntegerVariable = right as IntegerVariable;
            if (leftIntegerVariable != null && rightIntegerVariable != null)
            {
                if (VirtualValuesUtils.AreNodesEqual(Model, leftIntegerVariable.Node, rightIntegerVariable.Node))
                {
                    listVirtualVariables.Add(new IntegerVariable(leftIntegerVariable.Node, leftIntegerVariable.Owner,
                        IntegerVirtualValue.SubtractionProcess(leftIntegerVariable.Value, rightIntegerVariable.Value,
                            Model.GetTypeSymbol(node)), leftIntegerVariable.IsConstant));
                }
                else
                {
                    listVirtualVariables.Add(new IntegerVariable(node, null,
                        IntegerVirtualValue.SubtractionProcess(leftIntegerVariable.Value, rightIntegerVariable.Value,
                            Model.GetTypeSymbol(node)), leftIntegerVariable.IsConstant & rightIntegerVariable.IsConstant));
                }
            }
        }

        /// <summary>
        /// Only integer pairs are handled; the product comes from MultiplicationProcess using the
        /// expression's type symbol.
        /// </summary>
        private void MultiplyBinaryExpression(BinaryExpressionSyntax node,
            List<IVirtualVariable> listVirtualVariables,
            IVirtualVariable left, IVirtualVariable right)
        {
            if (left is IntegerVariable leftIntegerVariable)
            {
                if (right is IntegerVariable rightIntegerVariable)
                {
                    var value = IntegerVirtualValue.MultiplicationProcess(leftIntegerVariable.Value,
                        rightIntegerVariable.Value,
                        Model.GetTypeSymbol(node));
                    // A product with no ranges is dropped, so no variable is added for this
                    // expression.
                    if (value.GetRanges().Count == 0)
                    {
                        return;
                    }

                    listVirtualVariables.Add(new IntegerVariable(node, null,
                        value, leftIntegerVariable.IsConstant & rightIntegerVariable.IsConstant));
                }
            }
        }

        /// <summary>
        /// Only integer pairs are handled; the quotient comes from DivisionProcess using the
        /// expression's type symbol.
        /// </summary>
        private void DivideBinaryExpression(BinaryExpressionSyntax node,
            List<IVirtualVariable> listVirtualVariables, IVirtualVariable left, IVirtualVariable right)
        {
            if (left is IntegerVariable leftIntegerVariable)
            {
                if (right is IntegerVariable rightIntegerVariable)
                {
                    var value = IntegerVirtualValue.DivisionProcess(leftIntegerVariable.Value,
                        rightIntegerVariable.Value, Model.GetTypeSymbol(node));
                    // A quotient with no ranges is dropped, so the expression gets no variable.
                    if (value.GetRanges().Count == 0)
                    {
                        return;
                    }

                    listVirtualVariables.Add(new IntegerVariable(node, null,
                        value, leftIntegerVariable.IsConstant & rightIntegerVariable.IsConstant));
                }
            }
        }

        /// <summary>
        /// For `a &lt; b` with integer operands, each side gets its own value: the left from left
        /// &lt; right and the right from right &gt; left, which is the same relation seen from each
        /// operand. Both values receive an Expression contract and go through
        /// CreateVariableWithOptionalAnnotations with the other side's variables. Reference
        /// operands are passed on afterwards in every case; that helper returns at once when
        /// neither side is a reference.
        /// </summary>
        private void LessThanBinaryExpression(BinaryExpressionSyntax node,
            List<IVirtualVariable> listVirtualVariables,
            IVirtualVariable left, IVirtualVariable right)
        {
            if (left is IntegerVariable leftInt && right is IntegerVariable rightInt)
            {
                var resultLeftVal = leftInt.Value < rightInt.Value;
                var resultRightVal = rightInt.Value > leftInt.Value;

                resultLeftVal.SetContract(GetContractExpression(resultLeftVal), ContractType.Expression);
                resultRightVal.SetContract(GetContractExpression(resultRightVal), ContractType.Expression);
                
                listVirtualVariables.Add(CreateVariableWithOptionalAnnotations(node.Left, GetVirtualVariables(node.Right), leftInt,
                    resultLeftVal));
                listVirtualVariables.Add(CreateVariableWithOptionalAnnotations(node.Right, GetVirtualVariables(node.Left), rightInt,
                    resultRightVal));
            }

            var leftReferenceVariable = left as ReferenceVariable;
            var rightReferenceVariable = right as ReferenceVariable;

            ProcessReferenceVariablesForBinaryExpression(node, leftReferenceVariable, rightReferenceVariable, listVirtualVariables);
        }
     
        /// <summary>
        /// Same shape as LessThanBinaryExpression, using left &lt;= right for the left operand and
        /// right &gt;= left for the right operand.
        /// </summary>
        private void LessThanOrEqualExpressionBinaryExpression(BinaryExpressionSyntax node,
            List<IVirtualVariable> listVirtualVariables,
            IVirtualVariable left, IVirtualVariable right)
        {
            if (left is IntegerVariable leftInt && right is IntegerVariable rightInt)
            {
                var resultLeftVal = leftInt.Value <= rightInt.Value;
                var resultRightVal = rightInt.Value >= leftInt.Value;

                resultLeftVal.SetContract(GetContractExpression(resultLeftVal), ContractType.Expression);
                resultRightVal.SetContract(GetContractExpression(resultRightVal), ContractType.Expression);

                listVirtualVariables.Add(CreateVariableWithOptionalAnnotations(node.Left, GetVirtualVariables(node.Right), leftInt,
                    resultLeftVal));
                listVirtualVariables.Add(CreateVariableWithOptionalAnnotations(node.Right, GetVirtualVariables(node.Left), rightInt,
                    resultRightVal));
            }

            var leftReferenceVariable = left as ReferenceVariable;
            var rightReferenceVariable = right as ReferenceVariable;

            ProcessReferenceVariablesForBinaryExpression(node, leftReferenceVariable, rightReferenceVariable, listVirtualVariables);
        }

        /// <summary>
        /// Same shape as LessThanBinaryExpression, using left &gt; right for the left operand and
        /// right &lt; left for the right operand.
        /// </summary>
        private void GreaterThanExpressionBinaryExpression(BinaryExpressionSyntax node,
            List<IVirtualVariable> listVirtualVariables,
            IVirtualVariable left, IVirtualVariable right)
        {
            if (left is IntegerVariable leftInt && right is IntegerVariable rightInt)
            {
                var resultLeftVal = leftInt.Value > rightInt.Value;
                var resultRightVal = rightInt.Value < leftInt.Value;

                resultLeftVal.SetContract(GetContractExpression(resultLeftVal), ContractType.Expression);
                resultRightVal.SetContract(GetContractExpression(resultRightVal), ContractType.Expression);

                listVirtualVariables.Add(CreateVariableWithOptionalAnnotations(node.Left, GetVirtualVariables(node.Right), leftInt,
                    resultLeftVal));
                listVirtualVariables.Add(CreateVariableWithOptionalAnnotations(node.Right, GetVirtualVariables(node.Left), rightInt,
                    resultRightVal));
            }

            var leftReferenceVariable = left as ReferenceVariable;
            var rightReferenceVariable = right as ReferenceVariable;

            ProcessReferenceVariablesForBinaryExpression(node, leftReferenceVariable, rightReferenceVariable, listVirtualVariables);
        }

        /// <summary>
        /// Same shape as LessThanBinaryExpression, using left &gt;= right for the left operand and
        /// right &lt;= left for the right operand.
        /// </summary>
        private void GreaterThanOrEqualExpressionBinaryExpression(BinaryExpressionSyntax node,
            List<IVirtualVariable> listVirtualVariables,
            IVirtualVariable left, IVirtualVariable right)
        {
            if (left is IntegerVariable leftInt && right is IntegerVariable rightInt)
            {
                var resultLeftVal = leftInt.Value >= rightInt.Value;
                var resultRightVal = rightInt.Value <= leftInt.Value;

                resultLeftVal.SetContract(GetContractExpression(resultLeftVal), ContractType.Expression);
                resultRightVal.SetContract(GetContractExpression(resultRightVal), ContractType.Expression);
                
                listVirtualVariables.Add(CreateVariableWithOptionalAnnotations(node.Left, GetVirtualVariables(node.Right), leftInt,
                    resultLeftVal));
                listVirtualVariables.Add(CreateVariableWithOptionalAnnotations(node.Right, GetVirtualVariables(node.Left), rightInt,
                    resultRightVal));
            }

            var leftReferenceVariable = left as ReferenceVariable;
            var rightReferenceVariable = right as ReferenceVariable;

            ProcessReferenceVariablesForBinaryExpression(node, leftReferenceVariable, rightReferenceVariable, listVirtualVariables);
        }

        /// <summary>
        /// Adds clones of the reference operands only when the operator is built in or the left
        /// operand's type is DateTime or DateTime? by full name; other operators add nothing. In a
        /// negated expression the clones are left unchanged. Otherwise each clone gets
        /// ExcludeConstant with no site and an Explicit contract. A side that is not a reference is
        /// skipped.
        /// </summary>
        private void ProcessReferenceVariablesForBinaryExpression(BinaryExpressionSyntax binaryExpression, ReferenceVariable leftReferenceVariable,
            ReferenceVariable rightReferenceVariable, List<IVirtualVariable> listVirtualVariables)
        {
            var leftIsNull = leftReferenceVariable == null;
            var rightIsNull = rightReferenceVariable == null;
            if (leftIsNull && rightIsNull)
            {
                return;
            }

            // Only the left operand's type is looked up; the right operand's type never affects
            // this choice.
            var type = Model.GetTypeSymbol(binaryExpression.Left);
            if (IsBuiltinOperator(binaryExpression) || string.Equals(typeof(DateTime).FullName, type?.FullName(), StringComparison.Ordinal) ||
                string.Equals(typeof(DateTime).FullName + "?", type?.FullName(), StringComparison.Ordinal))
            {
                if (IsNegated(binaryExpression))
                {
                    if (!leftIsNull)
                    {
                        listVirtualVariables.Add(leftReferenceVariable.Clone());
                    }

                    if (!rightIsNull)
                    {
                        listVirtualVariables.Add(rightReferenceVariable.Clone());
                    }
                }
                else
                {
                    if (!leftIsNull)
                    {
                        var leftVariableClone = leftReferenceVariable.Clone();
                        leftVariableClone.Value.ExcludeConstant(null, ContractType.Explicit);
                        listVirtualVariables.Add(leftVariableClone);
                    }

                    if (!rightIsNull)
                    {
                        var rightVariableClone = rightReferenceVariable.Clone();
                        rightVariableClone.Value.ExcludeConstant(null, ContractType.Explicit);
                        listVirtualVariables.Add(rightVariableClone);
                    }
                }
            }
        }

        /// <summary>
        /// Handles an equality-style binary expression whose kind is later passed on to
        /// GetValueVariable. Complex operands take the reference path only. Otherwise null
        /// constants are converted, and boolean, integer or string pairs each add one refined
        /// variable per side. All remaining cases fall back to reference values.
        /// </summary>
        private void EqualsExpressionBinaryExpression(BinaryExpressionSyntax node,
            List<IVirtualVariable> resultVariables, IVirtualVariable leftVariable, IVirtualVariable rightVariable)
        {
            // Nothing is added when either side is a complex boolean expression.
            if (IsComplexBooleanExpression(node.Left) || IsComplexBooleanExpression(node.Right))
            {
                return;
            }

            var leftComplex = IsComplexExpression(node.Left);
            var rightComplex = IsComplexExpression(node.Right);

            // Clones are taken from the original variables before TryConvertNullConstant runs, and
            // are null for non-reference variables. Each call receives its own side's complexity
            // and syntax first and the other side's second, and returns a value or null through
            // out.
            var leftClone = leftVariable?.Clone() as ReferenceVariable;
            GetReferenceValueForEqualExpression(leftClone, leftComplex, rightComplex,
                node.Left, node.Right, rightVariable, out ReferenceVirtualValue leftValue);

            var rightClone = rightVariable?.Clone() as ReferenceVariable;
            GetReferenceValueForEqualExpression(rightClone, rightComplex, leftComplex,
                node.Right, node.Left, leftVariable, out ReferenceVirtualValue rightValue);

            // If either side is complex, only the reference values found above are added, each
            // under its clone's node, owner and constant flag.
            if (leftComplex || rightComplex)
            {
                if (leftClone != null && leftValue != null)
                {
                    resultVariables.Add(new ReferenceVariable(leftClone.Node, leftClone.Owner, leftValue, leftClone.IsConstant));
                }

                if (rightClone != null && rightValue != null)
                {
                    resultVariables.Add(new ReferenceVariable(rightClone.Node, rightClone.Owner, rightValue, rightClone.IsConstant));
                }

                return;
            }

            // Lets a null constant on one side take the other side's variable type, so the typed
            // branches below can match. The right side is converted against the left side's
            // already converted type.
            if (leftVariable != null && rightVariable != null)
            {
                leftVariable = TryConvertNullConstant(leftVariable, rightVariable.GetType());
                rightVariable = TryConvertNullConstant(rightVariable, leftVariable.GetType());
            }

            // Boolean pairs are combined with the value type's & operator in both orders, so each
            // side gets its own result object, keyed back to its operand.
            if (leftVariable is BooleanVariable leftBoolean && rightVariable is BooleanVariable rightBoolean)
            {
                var resultLeftVal = leftBoolean.Value & rightBoolean.Value;
                var resultRightVal = rightBoolean.Value & leftBoolean.Value;

                resultLeftVal.SetContract(GetContractExpression(resultLeftVal), ContractType.Expression);
                resultRightVal.SetContract(GetContractExpression(resultRightVal), ContractType.Expression);

                resultVariables.Add(new BooleanVariable(leftBoolean.Node, leftBoolean.Owner,
                    resultLeftVal, leftBoolean.IsConstant));
                resultVariables.Add(new BooleanVariable(rightBoolean.Node, rightBoolean.Owner,
                    resultRightVal, rightBoolean.IsConstant));
                return;
            }

            var leftInteger = leftVariable as IntegerVariable;
            var rightInteger = rightVariable as IntegerVariable;
            // Integer pairs also go through CreateVariableWithOptionalAnnotations, so an
            // expression such as `x == 0` can tag x with ComparedToZero.
            if (leftInteger != null && rightInteger != null)
            {
                var resultLeftVal = leftInteger.Value & rightInteger.Value;
                var resultRightVal = rightInteger.Value & leftInteger.Value;

                resultLeftVal.SetContract(GetContractExpression(resultLeftVal), ContractType.Expression);
                resultRightVal.SetContract(GetContractExpression(resultRightVal), ContractType.Expression);
                
                resultVariables.Add(CreateVariableWithOptionalAnnotations(node.Left, GetVirtualVariables(node.Right), leftInteger,
                    resultLeftVal));
                resultVariables.Add(CreateVariableWithOptionalAnnotations(node.Right, GetVirtualVariables(node.Left), rightInteger,
                    resultRightVal));
                return;
            }

            // String pairs are combined like boolean pairs, with no zero tagging.
            if (leftVariable is StringVariable leftString && rightVariable is StringVariable rightString)
            {
                var resultLeftValue = leftString.Value & rightString.Value;
                var resultRightValue = rightString.Value & leftString.Value;

                resultLeftValue.SetContract(GetContractExpression(resultLeftValue), ContractType.Expression);
                resultRightValue.SetContract(GetContractExpression(resultRightValue), ContractType.Expression);

                resultVariables.Add(new StringVariable(leftString.Node, leftString.Owner, resultLeftValue, leftString.IsConstant));
                resultVariables.Add(new StringVariable(rightString.Node, rightString.Owner, resultRightValue, rightString.IsConstant));
                
                return;
            }

            // Reference fallback: both sides start flagged for the contract below. When both
            // clones exist, GetValueVariable recomputes each value from the pair and the node
            // kind, and a true out flag clears that side's flag. ProcessAsExpressionNotEquals then
            // handles `as`-cast operands using the clones.
            var setLeftToNotNull = true;
            var setRightToNotNull = true;
            if (leftClone != null && rightClone != null)
            {
                SyntaxKind kind = node.Kind();
                leftValue = GetValueVariable(leftClone, rightClone, leftValue, kind, out bool isFirstLeftNull);
                rightValue = GetValueVariable(rightClone, leftClone, rightValue, kind, out bool isFirstRightNull);
                setLeftToNotNull &= !isFirstLeftNull;
                setRightToNotNull &= !isFirstRightNull;

                ProcessAsExpressionNotEquals(node, resultVariables, leftClone, rightClone, true);
            }
            
            // While its flag is still set, the left value gets a contract built from
            // GetContractExpression(null) with type Expression. It is then added under the left
            // clone's node, owner and constant flag.
            if (leftValue != null)
            {
                if (setLeftToNotNull)
                {
                    leftValue.SetContract(GetContractExpression(null), ContractType.Expression);
                }

                resultVariables.Add(new ReferenceVariable(leftClone.Node, leftClone.Owner,
                    leftValue, leftClone.IsConstant));
            }

            // The right value is handled the same way, under the right clone's node, owner and
            // constant flag.
            if (rightValue != null)
            {
                if (setRightToNotNull)
                {
                    rightValue.SetContract(GetContractExpression(null), ContractType.Expression);
                }
                resultVariables.Add(new ReferenceVariable(rightClone.Node, rightClone.Owner,
                    rightValue, rightClone.IsConstant));
            }
        }
    }
}
