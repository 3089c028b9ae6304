using System.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    public static partial class SyntaxNodeUtils
    {
        /// <summary>
        /// Returns true when two binary expressions are equal either as written or after reordering
        /// the operands of a commutative operation. Every operand comparison goes through
        /// CompareExpressions.
        /// </summary>
        private static bool TranspositionBinaryExpression(SemanticModelAdapter model, BinaryExpressionSyntax left, BinaryExpressionSyntax right, NodesComparrisonOptions options)
        {
            // Reordering is considered only when not every bit of NoTransposeBinaryExprOperands is
            // set in options, and at least one side is a bitwise, boolean, addition or
            // multiplication expression.
            bool checkTransposition = !AreEqual(options, NodesComparrisonOptions.NoTransposeBinaryExprOperands) &&
                (left != null && left.Kind().IsBitwiseOperations() ||
                right != null && right.Kind().IsBitwiseOperations() ||
                left != null && left.Kind().IsBoolOperations() ||
                right != null && right.Kind().IsBoolOperations() ||
                left != null && left.Kind() == SyntaxKind.AddExpression ||
                right != null && right.Kind() == SyntaxKind.AddExpression ||
                left != null && left.Kind() == SyntaxKind.MultiplyExpression ||
                right != null && right.Kind() == SyntaxKind.MultiplyExpression);

            // The kind check alone is not enough. The type of each whole expression must also pass
            // IsBaseType or IsNullableConstructedWithBaseType. A side with no type symbol, or any
            // other type such as a pointer, turns reordering off and forces the strict comparison.
            if (checkTransposition)
            {
                // isPointer * mantissa == mantissa * isPointer
                // isPointer is a pointer expression and can be NULL. It does not support such transposition
                checkTransposition =
                    (model.GetTypeSymbol(left) is { } leftTypeSymbol && leftTypeSymbol.IsBaseType() ||
                     model.GetTypeSymbol(left) is { } leftNullableTypeSymbol && leftNullableTypeSymbol.IsNullableConstructedWithBaseType()) &&
                    (model.GetTypeSymbol(right) is { } rightTypeSymbol && rightTypeSymbol.IsBaseType() ||
                     model.GetTypeSymbol(right) is { } rightNullableTypeSymbol && rightNullableTypeSymbol.IsNullableConstructedWithBaseType());
            }

            if (checkTransposition)
            {
                // A false result here is not final; control falls through to the swapped-operand
                // check at the end.
                if (CompareMultiTranspositionElementExpression(model, left, right, options))
                {
                    return true;
                }
            }
            else
            {
                // Without reordering, the operators must match and the operands must compare equal
                // left-with-left and right-with-right. For example, `a - b` against `b - a` fails
                // here.
                bool equal =
                    (left.OperatorToken.IsOperatorEqual(right.OperatorToken) &&
                    CompareExpressions(model, left.Left, right.Left, options) &&
                    CompareExpressions(model, left.Right, right.Right, options));

                if (equal)
                {
                    return true;
                }
            }

            // When reordering was allowed, operator kinds paired by EqualsOperationsTransposition
            // are compared crosswise: left.Left with right.Right and left.Right with right.Left.
            // After the strict branch checkTransposition is false, so this returns false.
            return
                checkTransposition &&
                EqualsOperationsTransposition(left, right) &&
                CompareExpressions(model, left.Left, right.Right, options) &&
                CompareExpressions(model, left.Right, right.Left, options);
        }

        /// <summary>
        /// Checks transposition multiple element from left expression with right expression operand.
        /// </summary>
        /// <param name="model">Semantic model.</param>
        /// <param name="left">Left expression.</param>
        /// <param name="right">Right expression.</param>
        /// <param name="options">Compare options.</param>
        private static bool CompareMultiTranspositionElementExpression(
            SemanticModelAdapter model,
            BinaryExpressionSyntax left,
            BinaryExpressionSyntax right,
            NodesComparrisonOptions options)
        {
            // Flattening only makes sense for the same operator on both sides, so `a + b` against
            // `b * a` is rejected at once.
            if (!left.OperatorToken.IsOperatorEqual(right.OperatorToken))
            {
                return false;
            }

            // Both ParseBinaryExpression calls append to this one shared list, so identifiers
            // collected from either side are checked against the operands of both sides.
            List<ExpressionSyntax> identifiers = new List<ExpressionSyntax>();
            List<ExpressionSyntax> leftOperands = new List<ExpressionSyntax>();
            List<ExpressionSyntax> rightOperands = new List<ExpressionSyntax>();
            ParseBinaryExpression(model, leftOperands, identifiers, left, left.OperatorToken);
            ParseBinaryExpression(model, rightOperands, identifiers, right, right.OperatorToken);

            // With a single operand on each side there is no chain to reorder, so the original
            // Left and Right children are compared in their written order.
            if (leftOperands.Count == 1 && rightOperands.Count == 1)
            {
                return CompareExpressions(model, left.Left, right.Left, options) &&
                       CompareExpressions(model, left.Right, right.Right, options);
            }
            else if (leftOperands.Count != rightOperands.Count)
            {
                return false;
            }

            // for each left element, try to find compared element in right part of expression
            for (int leftIndex = 0; leftIndex < leftOperands.Count; leftIndex++)
            {
                // Matching is greedy: each left operand pairs with the first equal right operand
                // still present, and both are removed. For example, if the sides flatten to [a, b]
                // and [b, a], then a removes right[1] and b removes right[0], leaving both lists
                // empty.
                for (int rightIndex = 0; rightIndex < rightOperands.Count; rightIndex++)
                {
                    if (CompareExpressions(model, leftOperands[leftIndex], rightOperands[rightIndex], options))
                    {
                        // if expression uses identifiers, then it can cause different behavior
                        if (ExpressionContainsIdentifiers(model, leftOperands[leftIndex], identifiers) ||
                            ExpressionContainsIdentifiers(model, rightOperands[rightIndex], identifiers))
                        {
                            // A single matched operand that touches any collected identifier fails
                            // the whole comparison; no other candidate is tried.
                            return false;
                        }

                        // Removing the left element shifts the rest down, so leftIndex is
                        // decremented to revisit the same position. The break restarts the
                        // right-side scan at index 0 for the next left operand.
                        leftOperands.RemoveAt(leftIndex);
                        leftIndex--;
                        rightOperands.RemoveAt(rightIndex);
                        break;
                    }
                }
            }

            // An operand left unmatched on either side means the two operand collections differ.
            // Two empty lists also reach this line and count as equal.
            return leftOperands.Count == 0 && rightOperands.Count == 0;
        }

        /// <summary>
        /// operationsTransposition and revertOperationsTransposition are used as parallel arrays.
        /// The kind of left is looked up in the first, and right must have the kind stored at the
        /// same index in the second. A kind absent from the first array never matches.
        /// </summary>
        private static bool EqualsOperationsTransposition(BinaryExpressionSyntax left, BinaryExpressionSyntax right)
        {
            int index = Array.IndexOf(operationsTransposition, left.Kind());
            if (index == -1)
            {
                return false;
            }

            return right.IsKind(revertOperationsTransposition[index]);
        }

        /// <summary>
        /// Flag test: true when every bit set in param is also set in source, rather than when the
        /// two values are identical.
        /// </summary>
        private static bool AreEqual(this NodesComparrisonOptions source, NodesComparrisonOptions param)
        {
            return (source & param) == param;
        }

        /// <summary>
        /// Reports whether the local behind expression was declared inline in an out argument, such
        /// as `out var x` or `out int x`. The declaring designation's parent is the declaration
        /// expression, whose parent is the ArgumentSyntax. Locals declared elsewhere, or with more
        /// than one declaring reference, return false with declarationNode null.
        /// </summary>
        public static bool IsVariableDeclaredAsOutArgument(this SyntaxNode expression, SemanticModelAdapter model,
            out ArgumentSyntax declarationNode)
        {
            if (model.GetSymbol(expression) is ILocalSymbol local && local.DeclaringSyntaxReferences.Length == 1 &&
                local.DeclaringSyntaxReferences[0].GetSyntax()?.Parent?.Parent is ArgumentSyntax argumentDeclaration &&
                argumentDeclaration.RefKindKeyword.IsKind(SyntaxKind.OutKeyword))
            {
                declarationNode = argumentDeclaration;
                return true;
            }

            declarationNode = null;
            return false;
        }

        /// <name>
        /// Matching Expression And Reduced Extension Caller
        /// </name>
        /// <code>
        ///                                                         _ 
        ///                                                          |
        ///                                                          | -> args       
        /// items.Select(item => selector(item)).ToList()&lt;-          | 
        ///      |          |_                                      |
        ///      |            |                                    _|
        ///      |            | -> extensionParam
        ///      |
        ///     MemberAccess(PARAMS)
        /// </code>
        public static bool TryGetArgumentParametersMapping(SemanticModelAdapter model,
                                                           SyntaxNode invocation, ArgumentListSyntax invocationArgs,
                                                           out (IParameterSymbol param, ExpressionSyntax arg)[] mapping,
                                                           out (IParameterSymbol param, List<ExpressionSyntax> args) paramsArgs)
        {
            // Both outputs are set before any early return, so on every failure callers see
            // mapping null and a default params tuple.
            mapping = null;
            paramsArgs = default;
            if (invocation == null || invocationArgs == null)
            {
                return false;
            }
            // If the adapter gives no method symbol for the invocation, no mapping is built.
            if (!(model.GetSymbol(invocation) is IMethodSymbol symbol))
            {
                return false;
            }
            (IParameterSymbol param, ExpressionSyntax arg) reducedExtensionCaller = default;

            // ReducedFrom - метод-расширение а Caller - объект расширяемого
            // "new byte[512].ForEach(...)"
            // ReducedFrom - public static void ForEach&lt;T&gt;(this T[] array, Action&lt;T&gt; action)
            //                                       ~~~~~~~
            // Caller      - new byte[512]
            // ========================================= 
            // Если это метод-расширение, то нужно составить карту для Extension.Parameter|s, 
            // которые в ReducedFrom.Parameter|s находятся до Invocation.ArgumentList.Arguments
            if (symbol.MethodKind == MethodKind.ReducedExtension)
            {
                // From here on symbol is the static definition. Its Parameters therefore include
                // the receiver parameter, which the written argument list omits.
                symbol = symbol.ReducedFrom;
                if (symbol is null)
                {
                    return false;
                }

                // The receiver comes from the member access the invocation calls through, e.g.
                // `items` in `items.Select(...)`. A node that is not an ExpressionSyntax becomes
                // null through the `as` cast and yields no caller.
                ExpressionSyntax caller = GetCaller(invocation as ExpressionSyntax);
                if (caller is null)
                {
                    return false;
                }

                if (symbol.Parameters.Length == 0)
                {
                    return false;
                }

                // Pairs the first parameter, the `this` parameter, with the receiver;
                // TryMapArguments places this pair in slot 0.
                reducedExtensionCaller = (symbol.Parameters[0], caller);
            }

            return TryMapArguments(symbol, invocationArgs, out mapping, out paramsArgs, reducedExtensionCaller);
        }

        /// <summary>
        /// Builds mainMapping with one slot per non-params parameter, in declaration order, plus a
        /// separate list of argument expressions for a trailing params parameter. For M(int a, int
        /// b = 5, params int[] rest), the call M(1, 2, 3, 4) gives [(a,1),(b,2)] with rest [3,4],
        /// and M(1) gives [(a,1),(b,null)] with an empty rest list.
        /// </summary>
        private static bool TryMapArguments(IMethodSymbol symbol, ArgumentListSyntax arguments,
                                            out (IParameterSymbol param, ExpressionSyntax arg)[] mainMapping,
                                            out (IParameterSymbol param, List<ExpressionSyntax> args) paramsArgs,
                                            (IParameterSymbol param, ExpressionSyntax arg) reducedExtensionCaller = default)
        {
            paramsArgs = default;

            // A method with no parameters maps to an empty array and succeeds without looking at
            // the arguments.
            if (symbol.Parameters.Length == 0)
            {
                mainMapping = Array.Empty<(IParameterSymbol param, ExpressionSyntax arg)>();
                return true;
            }

            int paramsCountLeft = symbol.Parameters.Length;
            IParameterSymbol leftLastParametr = symbol.Parameters[symbol.Parameters.Length - 1];
            // int.MaxValue stands for "no params parameter", so the i >= indexOfParams test below
            // never fires for ordinary methods.
            int indexOfParams = int.MaxValue;
            if (leftLastParametr.IsParams)
            {
                paramsCountLeft--;
                paramsArgs = (leftLastParametr, new List<ExpressionSyntax>());
                indexOfParams = symbol.Parameters.Length - 1;
            }

            // The params parameter gets no slot in mainMapping, so a named argument that resolves
            // to it falls outside the array and fails.
            mainMapping = paramsCountLeft == 0 ? Array.Empty<(IParameterSymbol param, ExpressionSyntax arg)>() : new (IParameterSymbol param, ExpressionSyntax arg)[paramsCountLeft];

            int mapInitializeNumber = 0;
            var (parameter, argument) = reducedExtensionCaller;
            // A default tuple, with both parts null, means an ordinary call. For a reduced
            // extension the receiver takes slot 0 and positional counting starts at 1.
            // indexOfParams moves down by one because written arguments sit one position behind
            // the parameters: for Ext(this T x, params int[] r), the call x.Ext(1, 2) sends both
            // arguments to r.
            if (!(parameter is null && argument is null))
            {
                if (mainMapping.Length != 0)
                {
                    mainMapping[0] = reducedExtensionCaller;
                    mapInitializeNumber++;
                    indexOfParams--;
                }
                else
                {
                    // An empty mainMapping here means the only parameter is the params one, so the
                    // receiver has no slot to go into.
                    return false;
                }
            }

            int i = 0;
            while (i < arguments.Arguments.Count)
            {
                ArgumentSyntax argData = arguments.Arguments[i];
                // Это сигнал к тому чтобы прекратить мапить именованные аргументы
                // и мапить всё далее как единый параметр т.к params помещен последним
                if (i >= indexOfParams)
                {
                    // Every argument at or past the params position, named or not, is collected
                    // into the params list in written order.
                    if (leftLastParametr.IsParams)
                    {
                        paramsArgs.args.Add(argData.Expression);
                    }
                    else
                    {
                        return false;
                    }
                }
                // Не имеет имени
                else if (argData.NameColon is null)
                {
                    // A positional argument takes the slot given by its running index. It fails if
                    // that index is past the non-params slots or the slot is already taken, for
                    // example by the receiver or by an earlier named argument.
                    if (!(mapInitializeNumber < mainMapping.Length) || !(mainMapping[mapInitializeNumber].arg is null && mainMapping[mapInitializeNumber].param is null))
                    {
                        return false;
                    }
                    mainMapping[mapInitializeNumber] = (symbol.Parameters[mapInitializeNumber], argData.Expression);
                }
                // Иначе нужно отыскать нужный нам параметр по имени
                else
                {
                    // Names are matched against all parameters, including params. An unknown name,
                    // a name already filled, or a name resolving to the params parameter fails the
                    // whole mapping.
                    int indexFoundParam = FindIndexOfParam(argData.NameColon.Expression.GetNormalizedText(), symbol.Parameters);
                    if (!(indexFoundParam >= 0 && indexFoundParam < mainMapping.Length) || !(mainMapping[indexFoundParam].arg is null && mainMapping[indexFoundParam].param is null))
                    {
                        return false;
                    }
                    mainMapping[indexFoundParam] = (symbol.Parameters[indexFoundParam], argData.Expression);
                }
                i++;
                // The counter advances for named arguments too, so positional placement always
                // follows the argument's written index, plus one when there is a receiver.
                mapInitializeNumber++;
            }

            // Empty slots are accepted only for parameters with an explicit default value and are
            // recorded with a null argument. Callers must therefore expect a null ExpressionSyntax
            // in such entries.
            for (int n = 0; n < mainMapping.Length; n++)
            {
                var (param, arg) = mainMapping[n];
                if (param is null && arg is null)
                {
                    if (!symbol.Parameters[n].HasExplicitDefaultValue)
                    {
                        return false;
                    }
                    mainMapping[n] = (symbol.Parameters[n], null);
                }
            }

            return true;

            // Не забывайте про ReducedFrom!
            int FindIndexOfParam(string paramName, ImmutableArray<IParameterSymbol> parameters)
            {
                for (int paramIndex = 0; paramIndex < parameters.Length; paramIndex++)
                {
                    if (parameters[paramIndex].Name == paramName)
                    {
                        return paramIndex;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// True when some ancestor of accessNode is a branching construct that does not also
        /// enclose contractNode. Such an ancestor is any if statement, or a conditional expression,
        /// for or foreach whose condition (for foreach, the iterated expression) does not contain
        /// accessNode. A for with no condition never counts, and null inputs give false.
        /// </summary>
        public static bool AreConnectedNodes(this SyntaxNode accessNode, SyntaxNode contractNode)
        {
            if (accessNode is null || contractNode is null)
            {
                return false;
            }

            return accessNode.Ancestors().Any(anc =>
            {
                if (anc is IfStatementSyntax ||
                    anc is ConditionalExpressionSyntax { Condition: { } condition } && !condition.Contains(accessNode) ||
                    anc is ForStatementSyntax { Condition: { } forCondition } && !forCondition.Contains(accessNode) ||
                    anc is ForEachStatementSyntax { Expression: { } forEachCondition } && !forEachCondition.Contains(accessNode))
                {
                    return !anc.Contains(contractNode);
                }

                return false;
            });
        }

        /// <summary>
        /// True for the receiver of `?.`, looking through parentheses on both sides. In `(a)?.b`,
        /// node a qualifies and b does not.
        /// </summary>
        public static bool IsLeftPartOfConditionalAccess(this SyntaxNode curSyntaxNode)
        {
            return curSyntaxNode.ParentSkippingParenthesized() is ConditionalAccessExpressionSyntax { Expression: { } expr } &&
                   curSyntaxNode == expr.SkipParenthesize();
        }

        /// <summary>
        /// Returns the receiver of a member or conditional access, or of the access an invocation
        /// calls through. `list.Count` and `list.Add(x)` both give `list`, while a plain call such
        /// as `Foo()` gives null.
        /// </summary>
        public static ExpressionSyntax GetCaller(this ExpressionSyntax expression)
        {
            ExpressionSyntax caller;
            if (expression is InvocationExpressionSyntax invocation)
            {
                TryExplodeAccessExpression(invocation?.Expression, out caller, out _);
            }
            else
            {
                TryExplodeAccessExpression(expression, out caller, out _);
            }
            return caller;
        }

        /// <name>
        /// Convert MemberAccess For ConditionalAccess To Strict Parts.
        /// </name>
        /// <code>
        ///     listContainer.List?.Count > index
        ///     PVSAssertConditions.IsNotNull(listContainer.List).Count > index
        ///                              ^~~
        ///     PVSAssertConditions.IsNotNull(listContainer.List).Count > index
        ///                          ~~~~~~~
        /// </code>
        public static bool TryExplodeAccessExpression(SyntaxNode expression, out ExpressionSyntax leftPart, out SyntaxNode rightPart, bool processConditionalAccess = true)
        {
            // Splits an access into receiver and accessed name, stripping `!` and parentheses from
            // the receiver. Any other node, or a binding form when processConditionalAccess is
            // false, returns false with both outputs null.
            switch (expression)
            {
                case MemberAccessExpressionSyntax member:
                    leftPart = member.Expression.SkipSuppressNullable().SkipParenthesize();
                    rightPart = member.Name;
                    return true;
                case MemberBindingExpressionSyntax memberBinding when processConditionalAccess:
                    // A `.Name` binding has no receiver of its own, so the receiver is taken from
                    // the enclosing conditional access. In `a?.b.c`, the binding `.b` resolves to
                    // receiver `a`.
                    if (GetConditionalAccess(memberBinding) is ConditionalAccessExpressionSyntax conditionalAccess)
                    {
                        leftPart = conditionalAccess.Expression.SkipSuppressNullable().SkipParenthesize();
                        rightPart = memberBinding.Name;
                        return true;
                    }
                    break;
                // Handles the conditional access node itself when its WhenNotNull is a bare
                // binding, so `a?.b` splits into `a` and `b`. A chain such as `a?.b.c` does not
                // match this case.
                case ConditionalAccessExpressionSyntax { WhenNotNull: MemberBindingExpressionSyntax memberBinding } conditionalAccessExpression
                    when processConditionalAccess:
                    leftPart = conditionalAccessExpression.Expression.SkipSuppressNullable().SkipParenthesize();
                    rightPart = memberBinding.Name;
                    return true;
            }

            leftPart = default;
            rightPart = default;
            return false;

            ConditionalAccessExpressionSyntax? GetConditionalAccess(MemberBindingExpressionSyntax memberBinding)
            {
                // Walks upward until the current node is the WhenNotNull part of a conditional
                // access, stopping once a statement is reached. This finds the `?.` that supplies
                // the binding's receiver even when member accesses or invocations lie in between.
                for (SyntaxNode cur = memberBinding; cur is not StatementSyntax; cur = cur.Parent)
                {
                    if (cur.Parent is ConditionalAccessExpressionSyntax parent && parent.WhenNotNull == cur)
                    {
                        return parent;
                    }
                }

                return null;
            }
        }

        public static bool IsNodeAVariable(this SyntaxNode node)
        {
            // A purely syntactic test: any identifier or member access counts, whatever symbol it
            // binds to.
            return node != null && (node is IdentifierNameSyntax || node is MemberAccessExpressionSyntax);
        }

        /// <summary>
        /// Return a MemberAccess if we have a case like this<br/>
        /// a.b.c<br/>
        ///      ^ varExpr<br/>
        /// Otherwise return varExpr
        /// </summary>
        public static ExpressionSyntax GetFullVarExpression(ExpressionSyntax varExpr)
        {
            ExpressionSyntax fullVarExpr = varExpr;

            // Only one level is climbed. For `c` in `a.b.c` the result is `a.b.c`, but for `b` it
            // is `a.b`. A node on the left of a member access stays as it is.
            if (varExpr.Parent is MemberAccessExpressionSyntax parentExpr)
            {
                if (parentExpr.Name == varExpr)
                    fullVarExpr = parentExpr;
            }
            else if (varExpr.Parent is MemberBindingExpressionSyntax listAccessPolicy)
            {
                // A name inside a `?.` binding is replaced by the whole binding, e.g. `.b` for b
                // in `x?.b`.
                fullVarExpr = listAccessPolicy;
            }

            // Each conditional access whose WhenNotNull is the current result is then taken in, so
            // b in `x?.b` ends up as `x?.b`.
            while (fullVarExpr.Parent is ConditionalAccessExpressionSyntax conditionalAccessExpression &&
                conditionalAccessExpression.WhenNotNull == fullVarExpr)
            {
                fullVarExpr = conditionalAccessExpression;
            }

            return fullVarExpr;
        }

        /// <summary>
        /// <para>Функция, получающая синтаксическое дерево для имени токена ExpressionSyntax.</para>
        /// <para>ExpressionSyntax -> Value -> symbol -> DeclaringSyntaxReferences.</para>
        /// </summary>
        public static SyntaxNode GetDeclaringSyntax(this ExpressionSyntax node, SemanticModelAdapter model)
        {
            // Returns null for an unresolved node, a compiler-generated symbol, or a symbol with
            // no declaring reference or with several, such as a metadata symbol or a type split
            // across partial declarations. Only a single source declaration is returned.
            ISymbol? symbol = model.GetSymbol(node);
            if (symbol == null)
            {
                return null;
            }

            if (symbol.IsImplicitlyDeclared)
            {
                return null;
            }

            if (symbol.DeclaringSyntaxReferences.Length != 1)
            {
                return null;
            }

            return symbol.DeclaringSyntaxReferences[0].GetSyntax();
        }

        /// <summary>
        /// Matches by name only. Any `x.IsNullOrEmpty(...)` call returns true, whether the receiver
        /// is string or anything else. An unqualified `IsNullOrEmpty(s)` or a `?.` call returns
        /// false.
        /// </summary>
        public static bool IsIsNullOrEmpty(this ExpressionSyntax expression)
        {
            if (expression is not InvocationExpressionSyntax invocationExpression)
            {
                return false;
            }
            if (invocationExpression.Expression.Kind() != SyntaxKind.SimpleMemberAccessExpression)
            {
                return false;
            }
            if (invocationExpression.Expression is not MemberAccessExpressionSyntax memberAccess)
            {
                return false;
            }
            return memberAccess.Name.Identifier.Text == "IsNullOrEmpty";
        }

        /// <summary>
        /// The same name-only test as IsIsNullOrEmpty, applied to IsNullOrWhiteSpace.
        /// </summary>
        public static bool IsIsNullOrWhiteSpace(this ExpressionSyntax expression)
        {
            if (expression is not InvocationExpressionSyntax invocationExpression)
            {
                return false;
            }
            if (invocationExpression.Expression.Kind() != SyntaxKind.SimpleMemberAccessExpression)
            {
                return false;
            }
            if (invocationExpression.Expression is not MemberAccessExpressionSyntax memberAccess)
            {
                return false;
            }
            return memberAccess.Name.Identifier.Text == "IsNullOrWhiteSpace";
        }
    }
}
