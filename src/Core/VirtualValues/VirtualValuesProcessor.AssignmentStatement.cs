/*
 * Updates the shared virtual-value containers after an assignment expression has been walked, and
 * links reference variables, boolean values and condition variables to one another.
 * AfterProcessAssignment first decides whether the assignment takes effect. It skips
 * for-declarations, if and while conditions, and branches of ?: or ?? that the evaluated condition
 * rules out. It then applies the assignment either to the shared container or, when the branch is
 * undecided, to a clone that is merged back. Relation helpers for ?:, ?. and if statements tie
 * each branch value to the condition through annotations, while the condition-variable helpers
 * collect the variables a condition reads, decide whether new relations may be built and push that
 * entry onto AssignedValToConditionRelationInfo, whose top entry AfterProcessAssignment extends
 * with every reassigned variable.
 */
using System.Threading;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesProcessor
    {
        /// <summary>
        /// Обработка действий, которые должны быть выполнены после обработки оператора присваивания.
        /// </summary>
        /// <param name="assignment">Узел, отвечающий за присваивание.</param>
        public void AfterProcessAssignment(AssignmentExpressionSyntax assignment)
        {
            // Runs before any early return, so the contexts kept for the right-hand side are
            // dropped even for assignments that are otherwise skipped.
            _contextManager.RemoveNodeContexts(assignment.Right);

            // Assignments in a for-loop declaration are processed only when ProcessForDeclaration
            // is set; otherwise the container is left unchanged.
            if (!ProcessForDeclaration && assignment.IsInsideForDeclaration())
            {
                return;
            }

            // Assignments inside an if or while condition make no container change here.
            if (assignment.IsInsideIfCondition() || assignment.IsInsideWhileCondition())
            {
                return;
            }

            // Finds the nearest enclosing ?: or ?? expression; the two TakeWhile calls stop the
            // search at the first lambda, anonymous method or local function, so in `x = c ?
            // Run(() => y = 1) : 0` the assignment to y has no enclosing expression.
            var enclosingExpression = assignment.Ancestors()
                .TakeWhile(anc => anc is not AnonymousFunctionExpressionSyntax)
                .TakeWhile(anc => anc is not LocalFunctionStatementSyntax)
                .FirstOrDefault(anc => anc.IsKind(SyntaxKind.ConditionalExpression) ||
                                       anc.IsKind(SyntaxKind.CoalesceExpression)) as ExpressionSyntax;

            var newContainer = VirtualValuesFinder.GetVirtualValuesContainer(assignment);
            var assignmentSymbol = Model.GetSymbol(assignment.Left);

            // For a property target the LazyLinqCallResult annotation is removed from the
            // right-hand value before the branch checks, so this happens even when a later return
            // skips the rest.
            if (assignmentSymbol?.Kind == SymbolKind.Property)
            {
                var xpAssigned =
                    VirtualValuesUtils.GetReferenceVirtualValue(Model, newContainer, assignment.Right);
                xpAssigned
                    .RemoveAnnotations<UtilizationEventType>(UtilizationEventType.LazyLinqCallResult);
            }

            // null means either that the assignment is not inside ?: or ??, or that whether its
            // branch runs could not be decided; true means the branch is known to run.
            bool? ifElseOrCoalesceConditionResult = null;
            // Проверка, что присваивание внутри тернарного оператора или оператора ?? и определяем, значение результирующего выражения
            if (enclosingExpression is ConditionalExpressionSyntax conditionalExpression &&
                (conditionalExpression.WhenTrue.Contains(assignment) || conditionalExpression.WhenFalse.Contains(assignment)))
            {
                // Only an assignment inside WhenTrue or WhenFalse reaches here; one inside the ?:
                // condition itself falls through to the clone-and-merge path with the result left
                // null.
                var conditionEvaluator = new BooleanVirtualValuesEvaluator(Model, conditionalExpression.Condition, newContainer);
                // Если оператор присваивания находится внутри тернарного выражения
                // Вычисляем истинность или ложность  выражения, заменяем в нем переменные их значениями из контейнера
                ifElseOrCoalesceConditionResult = conditionEvaluator.Evaluate();

                // Если выражение истинно и "присваивание", необходимое для обработки, не находится в блоке if,
                // то мы не будем его оценивать.
                if (ifElseOrCoalesceConditionResult == true && !conditionalExpression.WhenTrue.Contains(assignment))
                {
                    // With `v = f ? (a = 1) : (a = 2)` and f known true, a = 2 returns here and a
                    // = 1 goes on with the result true.
                    return;
                }

                // Если выражение ложное и "присваивание", необходимое для обработки, не находится в блоке else,
                // то мы не будем его оценивать.
                if (ifElseOrCoalesceConditionResult == false && !conditionalExpression.WhenFalse.Contains(assignment))
                {
                    return;
                }
            }
            else if (enclosingExpression is BinaryExpressionSyntax binarExpression && enclosingExpression.Kind() == SyntaxKind.CoalesceExpression)
            {
                if (binarExpression.Right.Contains(assignment))
                {
                    var conditionExpressionValue = VirtualValuesUtils.GetReferenceVirtualValue(Model, newContainer,
                    binarExpression.Left, true, Walker.TimeoutAndGlobalCancellationToken);
                    if (conditionExpressionValue.IsNull == true)
                    {
                        ifElseOrCoalesceConditionResult = true;
                    }
                    else if (conditionExpressionValue.IsNull == false)
                    {
                        return;
                    }
                }

                if (binarExpression.Left.Contains(assignment))
                {
                    ifElseOrCoalesceConditionResult = true;
                }
            }

            // Если оператор присваивания находится внутри тернарного выражения или `??`, и результат
            // условия вычислить не удалось, то присваивание применяется к копии контейнера.
            VirtualValuesContainer resultContainer =
                enclosingExpression == null || ifElseOrCoalesceConditionResult != null
                    ? newContainer
                    : newContainer.Clone();

            // resultContainer is newContainer itself unless the branch is undecided; in that case
            // it is a clone, and newContainer keeps the state from before the assignment until the
            // merge below. Increment and decrement handling is passed as a callback, so whether
            // and when it runs is left to ProccessAssignmentContainer.
            VirtualValuesUtils.ProccessAssignmentContainer(assignment, resultContainer, Model, AssignedLoopVariables,
                Walker.TimeoutAndGlobalCancellationToken,
                () => ProcessIncrementAndDecrement(assignment));

            // Called after the value has been stored, and on the same resultContainer that
            // received it.
            VirtualValuesUtils.ResetDependentProperties(Model, assignment.Left, resultContainer);

            // Only the compound /= and %= forms get the division-by-zero annotation from this
            // method; a plain `x = a / b` is not annotated here.
            if (assignment.Kind() == SyntaxKind.DivideAssignmentExpression ||
                assignment.Kind() == SyntaxKind.ModuloAssignmentExpression)
            {
                SetDivisionByZeroAnnotation(assignment.Right, resultContainer);
            }

            // Relation updates and the XmlReader state update apply only to a plain `=`; compound
            // forms such as += skip them.
            if (assignment.IsKind(SyntaxKind.SimpleAssignmentExpression))
            {
                // For `r = c ? a : b`, r's variable is related to the condition c; if no variable
                // for the left side is found, UpdateRelationsForConditionalExpression returns
                // without change.
                if (assignment.Right is ConditionalExpressionSyntax conditExpression)
                {
                    var referenceVariableInContainer = VirtualValuesUtils
                        .FindVirtualVariable<ReferenceVariable>(Model, resultContainer.ReferenceVariables,
                            assignment.Left);
                    UpdateRelationsForConditionalExpression(conditExpression, assignment, referenceVariableInContainer, resultContainer);
                }

                // For `r = t?.M`, r's variable is related to t's; a missing variable for r again
                // leads to an early return.
                if (assignment.Right is ConditionalAccessExpressionSyntax conditAccess)
                {
                    var referenceVariableInContainer = VirtualValuesUtils
                        .FindVirtualVariable<ReferenceVariable>(Model, resultContainer.ReferenceVariables,
                            assignment.Left);
                    UpdateRelationsForConditionalAccess(conditAccess, assignment, referenceVariableInContainer, resultContainer);
                }

                SetXmlReaderState(assignment, resultContainer);
            }

            var assignmentTypeSymbol = Model.GetTypeSymbol(assignment.Left);
            // For a bool target such as `ok = x != null`, the boolean variable's value is passed
            // with the right-hand expression to UpdateRelationsForBooleanValue; nothing happens if
            // no variable was found.
            if (assignmentTypeSymbol?.SpecialType == SpecialType.System_Boolean)
            {
                var boolVar = VirtualValuesUtils
                    .FindVirtualVariable<BooleanVariable>(Model, resultContainer.BooleanVariables, assignment.Left);
                if (boolVar != null)
                {
                    UpdateRelationsForBooleanValue(boolVar.Value, assignment.Right, resultContainer, assignment);
                }
            }

            // Only the undecided-branch case used a clone, so merging it back with newContainer
            // combines the state with and without the assignment.
            if (enclosingExpression != null && ifElseOrCoalesceConditionResult == null)
            {
                // Объединяем контейнер с результатом и контейнер с контейнером переменных без инициализации
                VirtualValuesUtils.MergeVirtualValuesContainers(Model, resultContainer, newContainer, true, true, true, false, false, false);
            }

            // While a condition entry is open, every variable in newContainer that matches the
            // left side is recorded as reassigned on the top entry pushed by
            // PushConditionVariablesToStack.
            if (AssignedValToConditionRelationInfo.Any())
            {
                var data = AssignedValToConditionRelationInfo.Peek();
                var assignedVariables = VirtualValuesUtils.FindVirtualVariables(Model, newContainer.AllVariables, assignment.Left);

                foreach (var variable in assignedVariables)
                {
                    data.ReassignedVariables.Add(variable);
                }
            }

            // Если присваивание находится в правой части `??`, слева от которого та же переменная, результат
            // условия вычислить не удалось, а в результирующем контейнере переменная не null,
            // то исключаем константное значение переменной в исходном контейнере.
            if (ifElseOrCoalesceConditionResult == null &&
                enclosingExpression is BinaryExpressionSyntax binaryExpression &&
                enclosingExpression.IsKind(SyntaxKind.CoalesceExpression) &&
                binaryExpression.Right.Contains(assignment) &&
                SyntaxNodeUtils.AreNodesTheSameVariable(Model, binaryExpression.Left, assignment.Left))
            {
                // Example: for `x ?? (x = Create())` with x's null state unknown, if x is non-null
                // in resultContainer, null is excluded from x in newContainer, because either x
                // was already non-null or the assignment made it so.
                var referenceVariableInContainer = VirtualValuesUtils
                    .FindVirtualVariable<ReferenceVariable>(Model, resultContainer.ReferenceVariables, assignment.Left);
                if (referenceVariableInContainer?.Value.IsNull == false)
                {
                    var referenceVariableInNewContainer = VirtualValuesUtils
                        .FindVirtualVariable<ReferenceVariable>(Model, newContainer.ReferenceVariables, assignment.Left);
                    referenceVariableInNewContainer?.Value.ExcludeConstant(null, ContractType.Explicit, true);
                }
            }

            // Если присваивание в свойство - приводим все вызовы и соответствующие аргументы к объединенному значению
            if (assignmentSymbol?.Kind == SymbolKind.Property && assignmentSymbol.DeclaringSyntaxReferences.Any())
            {
                // Only properties with declaring syntax in the compilation qualify, because
                // properties that come from metadata have no declaring syntax references.
                MergeInvocationIndirectResults(assignment.Left, newContainer, true, null, true);
            }
        }

        /// <summary>
        /// Обновление информации о связи значений в обходимых ветках с значениями присваиваемых переменных.
        /// </summary>
        /// <param name="ifStatement">Узел, отвечачющий за условный оператор.</param>
        /// <param name="resultContainer">Объединенный контейнер.</param>
        /// <param name="ifContainer">Контейнер, полученный при выполнении ветки if.</param>
        /// <param name="elseContainer">Контейнер, полученный при выполнении ветки else.</param>
        private void UpdateBooleanRelationsForIfStatement(
            IfStatementSyntax ifStatement,
            VirtualValuesContainer resultContainer,
            VirtualValuesContainer ifContainer, VirtualValuesContainer elseContainer)
        {
            // boolVar and conditionIsNegation are used only when a condition could be extracted;
            // the reference relations below are built either way.
            var hasExtractableCondition = GetExtractableConditionFromIfStatement(ifStatement, out BooleanVariable boolVar, out bool conditionIsNegation);
            // ToList takes a copy, so any change to resultContainer.ReferenceVariables during the
            // loop does not affect which variables are visited.
            var resultReferenceVirtualVariable = resultContainer.ReferenceVariables.ToList();
            for (int i = 0; i < resultReferenceVirtualVariable.Count; i++)
            {
                var refVariable = resultReferenceVirtualVariable[i];
                // Получаем виртуальные переменные модели
                var trueContainerVarForResult = VirtualValuesUtils.FindVirtualVariable(Model, ifContainer.ReferenceVariables, refVariable);
                // Each merged variable is looked up in both branch containers; a variable missing
                // from one branch gives null, and IsPairAppropriateForBuildingRelation decides on
                // the pair including such nulls.
                var falseContainerVarForResult = VirtualValuesUtils.FindVirtualVariable(Model, elseContainer.ReferenceVariables, refVariable);
                // Проверяем, необходимо ли составление новой связи
                if (IsPairAppropriateForBuildingRelation(trueContainerVarForResult?.Value, falseContainerVarForResult?.Value))
                {
                    // Обновляем значения булевой связи
                    if (hasExtractableCondition)
                    {
                        UpdateBooleanRelations(refVariable, trueContainerVarForResult,
                            falseContainerVarForResult, boolVar, conditionIsNegation);
                    }
                    UpdateRefRelations(refVariable, trueContainerVarForResult, falseContainerVarForResult);
                }
            }
        }

        /// <summary>
        /// Обновление информации о связи значений в условном доступе.
        /// </summary>
        /// <param name="conditionalAccess">Expression условного доступа.</param>
        /// <param name="relationSite">Узел для аннотации связи.</param>
        /// <param name="conditionalAccessResult">Виртуальная переменная для результирующего выражения.</param>
        /// <param name="container">Контейнер, в котором происходит обновление информации.</param>
        private void UpdateRelationsForConditionalAccess(
            ConditionalAccessExpressionSyntax conditionalAccess,
            SyntaxNode relationSite,
            ReferenceVariable conditionalAccessResult,
            VirtualValuesContainer container)
        {
            // Without a variable for the assigned result there is nothing to relate.
            if (conditionalAccessResult == null)
                return;

            var conditionAccessTargetInContainer =
                    VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, conditionalAccess.Expression);

            if (conditionAccessTargetInContainer == null)
            {
                // If the target of ?. has no variable yet, GetOrCreateVirtualVariables supplies
                // one and the first ReferenceVariable among its results is used; if none is a
                // reference variable, nothing is recorded.
                conditionAccessTargetInContainer =
                    VirtualValuesUtils.GetOrCreateVirtualVariables(Model, conditionalAccess.Expression, container, Walker.TimeoutAndGlobalCancellationToken).Find(item => item is ReferenceVariable)
                    as ReferenceVariable;
                if (conditionAccessTargetInContainer == null)
                    return;
            }

            // Relations are built only while the target's null state is neither Null nor NotNull.
            if (conditionAccessTargetInContainer.Value.ValueNullState == NullState.NotNull ||
                conditionAccessTargetInContainer.Value.ValueNullState == NullState.Null)
                return;


            // The first pair of calls links the target and the result in each direction, swapping
            // which variable is passed third and which sixth, with the same flag in both positions
            // within each call; these are added for any member, since a null target always makes
            // `t?.M` null.
            VirtualValuesUtils.UpdateRefToRefAnnotation(conditionalAccessResult.Value,
                conditionAccessTargetInContainer.Value, relationSite,
                conditionAccessTargetInContainer, false, conditionalAccessResult, false);

            VirtualValuesUtils.UpdateRefToRefAnnotation(conditionalAccessResult.Value,
                conditionAccessTargetInContainer.Value, relationSite,
                conditionalAccessResult, true, conditionAccessTargetInContainer, true);

            // When the member after ?. is known to be non-null, the result is null exactly when
            // the target is null, so the two further calls record the links with the flag pairing
            // reversed.
            if (VirtualValuesUtils.GetReferenceVirtualValue(Model, container, conditionalAccess.WhenNotNull).ValueNullState ==
                NullState.NotNull)
            {
                VirtualValuesUtils.UpdateRefToRefAnnotation(conditionalAccessResult.Value,
                    conditionAccessTargetInContainer.Value, relationSite,
                    conditionalAccessResult, false, conditionAccessTargetInContainer, false);

                VirtualValuesUtils.UpdateRefToRefAnnotation(conditionalAccessResult.Value,
                    conditionAccessTargetInContainer.Value, relationSite,
                    conditionAccessTargetInContainer, true, conditionalAccessResult, true);
            }
        }

        /// <summary>
        /// Обновление информации о связи значений между условием и виртуальной переменной
        /// для результирующего выражения.
        /// </summary>
        /// <param name="conditionalExpression">Условие, от которого зависит результат.</param>
        /// <param name="relationSite">Узел для аннотации связи.</param>
        /// <param name="referenceVariableInContainer">Виртуальная переменная для результирующего выражения.</param>
        /// <param name="container">Контейнер, в котором происходит обновление информации.</param>
        private void UpdateRelationsForConditionalExpression(
            ConditionalExpressionSyntax conditionalExpression,
            SyntaxNode relationSite,
            ReferenceVariable referenceVariableInContainer,
            VirtualValuesContainer container)
        {
            // No relation is built when the variable is missing or when its node is `this`.
            if (referenceVariableInContainer == null ||
                referenceVariableInContainer.Node is ThisExpressionSyntax)
            {
                return;
            }
            // Both branch values are read from the same container before the evaluator splits it
            // by the condition.
            var trueContainerValue =
                VirtualValuesUtils.GetReferenceVirtualValue(Model, container, conditionalExpression.WhenTrue);
            var falseContainerValue =
                VirtualValuesUtils.GetReferenceVirtualValue(Model, container, conditionalExpression.WhenFalse);

            if (!IsPairAppropriateForBuildingRelation(trueContainerValue, falseContainerValue)) return;

            var evaluator = new VirtualValuesEvaluator(Model, conditionalExpression.Condition, container, Walker.TimeoutAndGlobalCancellationToken);

            //Первый element - это контейнер при выполнении when true
            (var trueContainer, var falseContainer) = evaluator.GetTrueAndFalseContainers(true);
            // Проверяем, что в каждом из контейнеров есть только одна булевая переменная
            if (trueContainer.BooleanVariables.Count != 1 || falseContainer.BooleanVariables.Count != 1) return;
            // Reached only when each outcome container holds exactly one boolean variable; if
            // either of those variables is constant, the method returns without building
            // relations.
            var boolValNode = VirtualValuesUtils.GetBooleanVirtualValue(Model, container, conditionalExpression.Condition);
            var conditionRelatedOutConstant = trueContainer.BooleanVariables.Single();
            var conditionRelatedOutNonConstant = falseContainer.BooleanVariables.Single();
            //Пока старый механизм не умеет
            if (conditionRelatedOutConstant.IsConstant || conditionRelatedOutNonConstant.IsConstant) return;
            // The true-branch value is tied to the boolean value the single variable has in the
            // true container, and the false-branch value to its value in the false container.
            UpdateRelations(referenceVariableInContainer, trueContainerValue, boolValNode, conditionRelatedOutConstant.Value.Value, relationSite);
            UpdateRelations(referenceVariableInContainer, falseContainerValue, boolValNode, conditionRelatedOutNonConstant.Value.Value, relationSite);
        }

        /// <summary>
        /// Ties a copy of the reference variable, holding one branch value, to a boolean outcome:
        /// the copy is registered as dependent on boolVarValue in the condition's boolean value,
        /// and the original variable records the same dependency.
        /// </summary>
        private static void UpdateRelations(ReferenceVariable referenceVariableInContainer, ReferenceVirtualValue correspondingValue,
            BooleanVirtualValue boolValFromCurContainer, bool boolVarValue, SyntaxNode relationSite)
        {
            // CloneWithDefaultValue followed by CopyFrom gives a variable for the same target that
            // holds correspondingValue.
            var refVariableWithAnotherValue = referenceVariableInContainer.CloneWithDefaultValue();
            refVariableWithAnotherValue.Value.CopyFrom(correspondingValue);
            // The type test also skips a null clone.
            if (refVariableWithAnotherValue is ReferenceVariable dependentVariable)
            {
                boolValFromCurContainer.AppendDependentVariable(boolVarValue, dependentVariable, relationSite);
                referenceVariableInContainer.Value.AppendDependencyOnBool(boolVarValue, dependentVariable, relationSite);
            }
        }

        /// <summary>
        /// Получение множества переменных, состоящих в условии.
        /// </summary>
        /// <param name="condition">Выражение, которое предстоит разобрать.</param>
        /// <param name="container">Контейнер, содержащий данные.</param>
        /// <param name="needToCreateNewRelations">Нужно ли создавать информацию о связи.</param>
        private IEnumerable<IVirtualVariable> GetVariablesWithValuesFromExpression(
            SyntaxNode condition,
            VirtualValuesContainer container,
            out bool needToCreateNewRelations)
        {
            // Starts as true; any disqualifying node below clears it, and nothing sets it back to
            // true.
            needToCreateNewRelations = true;
            var dataToChange = new List<IVirtualVariable>();
            var involvedNodes = new List<SyntaxNode>();

            // DescendantNodesAndSelf includes the condition node itself, so a bare `flag` used as
            // a condition is examined too.
            foreach (var node in condition.DescendantNodesAndSelf())
            {
                ISymbol symbol = null;
                // Element accesses such as `a[i]` bypass the symbol filter and keep symbol null;
                // every other node needs a local, field, property, method or parameter symbol,
                // where `this` is excluded even though it binds to a parameter symbol.
                if (node is not ElementAccessExpressionSyntax)
                {
                    if (!Model.TryGetSymbol(node, out symbol))
                    {
                        continue;
                    }

                    if (symbol.Kind != SymbolKind.Local &&
                        symbol.Kind != SymbolKind.Field &&
                        (symbol.Kind != SymbolKind.Parameter || node is ThisExpressionSyntax) &&
                        symbol.Kind != SymbolKind.Property &&
                        symbol.Kind != SymbolKind.Method)
                    {
                        continue;
                    }
                }

                var nodeTypeSymbol = Model.GetTypeSymbol(node);
                var binExpr = node as BinaryExpressionSyntax;
                // AncestorsAndSelf climbs the whole tree, not just the condition, so no node that
                // is or lies inside a call or object creation is collected, including when the
                // whole condition is an argument; binary expressions are collected only when their
                // type is an integer type.
                if (!node.AncestorsAndSelf().Any(n => n is InvocationExpressionSyntax or BaseObjectCreationExpressionSyntax))
                {
                    if (binExpr is null || TypeUtils.GetSpecialType(nodeTypeSymbol).IsIntegerType())
                    {
                        involvedNodes.Add(node);
                    }
                }

                // Once the flag is cleared these checks are skipped, but nodes are still
                // collected.
                if (needToCreateNewRelations)
                {
                    if (symbol is IPropertySymbol prop)
                    {
                        // A non-trivial property, or one for which IsTrivialProperty returns null,
                        // clears the flag and skips the remaining checks for that node.
                        if (!TypeUtils.IsTrivialProperty(Model, prop, false).GetValueOrDefault())
                        {
                            // Не можем понять, какая булевская переменная относится к булевскому результату обращения к свойству
                            needToCreateNewRelations = false;
                            continue;
                        }
                    }

                    if (node is InvocationExpressionSyntax)
                    {
                        needToCreateNewRelations = false;
                    }
                    else
                    {
                        // `&&` binds tighter than `||`, so the flag is cleared for an unknown
                        // type, or for a value type that is neither bool nor an integer type.
                        if (nodeTypeSymbol == null || nodeTypeSymbol.IsValueType &&
                            nodeTypeSymbol.SpecialType != SpecialType.System_Boolean &&
                            !nodeTypeSymbol.SpecialType.IsIntegerType())
                        {
                            needToCreateNewRelations = false;
                        }
                        else if (binExpr != null &&
                                 !binExpr.IsKindEqual(SyntaxKind.IsExpression, SyntaxKind.AsExpression,
                                     SyntaxKind.LogicalOrExpression, SyntaxKind.LogicalAndExpression))
                        {
                            // Comparisons other than is, as, || and && are inspected through their
                            // operands, with parentheses, casts and as stripped.
                            var leftOperand = binExpr.Left.SkipParenthesizeCastAndAs();
                            var rightOperand = binExpr.Right.SkipParenthesizeCastAndAs();
                            var leftOpndType = Model.GetTypeSymbol(leftOperand);
                            var rightOpndType = Model.GetTypeSymbol(rightOperand);
                            // A reference comparison such as `a == b` with no null literal on
                            // either side keeps the flag only if one operand is known to be null
                            // in the container.
                            if (leftOpndType is { IsReferenceType: true } || rightOpndType is { IsReferenceType: true })
                            {
                                if (!leftOperand.IsKind(SyntaxKind.NullLiteralExpression) &&
                                    !rightOperand.IsKind(SyntaxKind.NullLiteralExpression))
                                {
                                    var left = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, leftOperand);
                                    var right = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, rightOperand);

                                    if ((left == null || left.Value.IsNull != true) &&
                                        (right == null || right.Value.IsNull != true))
                                    {
                                        needToCreateNewRelations = false;
                                    }
                                }
                            }

                            // An operand of non-integer type permits only == and !=, so `x < y` on
                            // such operands clears the flag, while on two integer operands it does
                            // not.
                            if (leftOpndType != null && !leftOpndType.SpecialType.IsIntegerType() ||
                                rightOpndType != null && !rightOpndType.SpecialType.IsIntegerType())
                            {
                                if (!binExpr.IsKindEqual(SyntaxKind.EqualsExpression, SyntaxKind.NotEqualsExpression))
                                {
                                    needToCreateNewRelations = false;
                                }
                            }
                        }
                    }
                }
            }

            // involvedVars is a deferred query, so each later use (All, FindVirtualVariable, Any,
            // Select) runs the matching against container.AllVariables again.
            var involvedVars = involvedNodes.SelectMany(n =>
                container.AllVariables.Where(v => SyntaxNodeUtils.AreNodesTheSameVariable(Model, v.GetNode(), n)));

            // All returns true for an empty sequence, so a condition with no matching variable
            // also clears the flag.
            if (involvedVars.All(v =>
                    v.GetValue().ContractType == ContractType.OwnerNotNull ||
                    AssignedValRelatedToConditionAnnotation.IsUnknownValue(v.GetValue()) ||
                    AssignedValRelatedToConditionAnnotation.IsEmptyValue(v.GetValue())))
            {
                needToCreateNewRelations = false;
            }

            var variablesFromAssignedVal = new List<IVirtualVariable>();
            // Variables of the first entry in AssignedValToConditionRelationInfo, if there is one,
            // are carried over unless the current condition already involves a matching variable;
            // PushConditionVariablesToStack calls this before its Push, so that entry belongs to
            // an earlier condition.
            foreach (var variable in AssignedValToConditionRelationInfo.FirstOrDefault()?.ConditionVariables ?? Enumerable.Empty<IVirtualVariable>())
            {
                //Проверка на наличие связанных с переменной в данном условии переменных
                var curVariable = VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(Model, involvedVars, variable);
                if (curVariable == null)
                {
                    variablesFromAssignedVal.Add(variable);
                }
            }

            // Any variable whose node has more than 15 nodes, counting itself, clears the flag.
            if (involvedVars.Any(v => v.GetNode().DescendantNodesAndSelf().Count() > 15) ||
                variablesFromAssignedVal.Any(v => v.GetNode().DescendantNodesAndSelf().Count() > 15))
            {
                needToCreateNewRelations = false;
            }

            // Involved variables are returned as clones, while carried-over variables are the same
            // instances held by the earlier entry.
            dataToChange.AddRange(involvedVars.Select(v => v.Clone()));
            dataToChange.AddRange(variablesFromAssignedVal);
            return dataToChange;
        }

        /// <summary>
        /// Получение информации о связях между условием и виртуальными переменными в нем.
        /// </summary>
        /// <param name="condition">Выражение условия</param>
        /// <param name="blockNode">Блок условного оператора.</param>
        /// <param name="container">Контейнер, содержащий переменные.</param>
        /// <returns>Информация о связи между условием и виртуальными переменными в нем.</returns>
        private AssignedValToConditionRelationData GetConditionToVarRelationsInfo
            (SyntaxNode condition, SyntaxNode blockNode, VirtualValuesContainer container)
        {
            // Object initializer assignments run in textual order, so ConditionVariables is
            // computed, and the out variable set, before NeedToCreateNewRelations reads it.
            return new AssignedValToConditionRelationData()
            {
                ConditionNode = condition,
                BlockNode = blockNode,
                ConditionVariables = GetVariablesWithValuesFromExpression(condition, container, out bool needToCreateNewRelations),
                ReassignedVariables = new List<IVirtualVariable>(),
                NeedToCreateNewRelations = needToCreateNewRelations
            };
        }

        /// <summary>
        /// Добавление множества связей в стек.
        /// </summary>
        /// <param name="condition">Выражение условия.</param>
        /// <param name="node">Блок условного оператора.</param>
        /// <param name="container">Контейнер, содержащий переменные.</param>
        private void PushConditionVariablesToStack(SyntaxNode condition, SyntaxNode node, VirtualValuesContainer container)
        {
            // The entry is built before Push, so GetVariablesWithValuesFromExpression still sees
            // the enclosing condition's entry and can carry its variables over;
            // ApplyAssignedValToConditionRelations then runs with the new entry in place.
            var data = GetConditionToVarRelationsInfo(condition, node, container);
            AssignedValToConditionRelationInfo.Push(data);
            ApplyAssignedValToConditionRelations(container);
        }
    }
}
