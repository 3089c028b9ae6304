/*
 * Provides Roslyn syntax helpers used by analyzer checks. They collect the argument expressions of
 * a call, including the value of a property setter assignment and the receiver of an extension
 * method. They map argument positions to argument annotations and climb conditional-access chains
 * and enclosing expressions. They flatten binary trees into operands and operators, and they
 * compare interpolated strings, string concatenations and boolean operands with other expressions
 * through CompareExpressions. The list that GetArgumentExpressions builds is positional, which is
 * the form GetAnnotatedArgsIndices indexes. The static tables below are read-only lookup data
 * shared by all calls.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FindSymbols;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    public static partial class SyntaxNodeUtils
    {
        /// <summary>
        /// Функция возвращает выражения аргументов.
        /// Если это присваивание свойству класса, то оно приравнивается к вызову set-аксессора,
        /// и возвращается правая часть присваивания.
        /// Если это вызов метода или создание объекта, то возвращаются выражения его аргументов.
        /// </summary>
        /// <param name="model">Semantic Model вместе с используемыми Annotation</param>
        /// <param name="invocationNode">Узел AST для проверяемого метода</param>
        /// <param name="addCallerArgForExtensionMethods">
        /// Параметр, включающий добавление объекта, на котором вызывается extension-метод,
        /// в качестве нулевого аргумента
        /// </param>
        public static List<ExpressionSyntax> GetArgumentExpressions(this ExpressionSyntax invocationNode, SemanticModelAdapter model, bool addCallerArgForExtensionMethods = false)
        {
            // Stays empty when the node is not a property assignment, an invocation or an object
            // creation, for example an assignment to a field.
            List<ExpressionSyntax> argumentExpressions = new List<ExpressionSyntax>();

            // An assignment counts as a setter call only when the left side resolves to a
            // property; a field assignment falls into the switch, where no case matches.
            if (invocationNode is AssignmentExpressionSyntax assignmentNode && model.GetSymbol(assignmentNode.Left) is IPropertySymbol)
            {
                // The right side is the single value argument; for a compound assignment such as
                // `P += x`, only `x` is added.
                argumentExpressions.Add(assignmentNode.Right);
            }
            else
            {
                // Stays null for node kinds the switch does not handle, which makes `exprs` null
                // below.
                ArgumentListSyntax argList = null;
                switch (invocationNode)
                {
                    case InvocationExpressionSyntax invocationExpression:
                        argList = invocationExpression.ArgumentList;
                        // для extension-метода нулевым аргументом является объект, на котором он вызывается
                        if (addCallerArgForExtensionMethods && (invocationExpression.Expression is MemberAccessExpressionSyntax memberAccessExpression))
                        {
                            // ReducedExtension means the instance-call form `list.Ext(5)`; a
                            // static call written as `Holder.Ext(list, 5)` has an ordinary method
                            // kind, so no receiver is added.
                            if (model.GetSymbol(invocationNode) is IMethodSymbol invokedMethodSymbol && invokedMethodSymbol.MethodKind == MethodKind.ReducedExtension)
                            {
                                // The receiver goes in before the written arguments, so
                                // `list.Ext(5)` yields [list, 5], lining up with the declared
                                // parameters where `this` is index 0.
                                argumentExpressions.Add(memberAccessExpression.Expression);
                            }
                        }
                        break;
                    case BaseObjectCreationExpressionSyntax baseObjectCreationExpression:
                        // ArgumentList can be null for an object creation written with an
                        // initializer and no parentheses, so the null-conditional below yields an
                        // empty result.
                        argList = baseObjectCreationExpression.ArgumentList;
                        break;
                }

                // Arguments are taken in source order and their names are ignored, so named
                // arguments written out of order stay in written order.
                var exprs = argList?.Arguments.Select(arg => arg.Expression);

                if (exprs != null)
                {
                    argumentExpressions.AddRange(exprs);
                }
            }

            return argumentExpressions;
        }

        /// <summary>
        /// Pairs annotation i with argument i by position and returns the positions whose
        /// annotation passes the predicate; a params annotation claims every remaining argument.
        /// </summary>
        public static List<int> GetAnnotatedArgsIndices(
            this List<ExpressionSyntax> argsExprsList,
            List<CSharpMethodArgumentAnnotation> argAnnotations,
            Predicate<CSharpMethodArgumentAnnotation> argAnnotationPredicate,
            out int? firstParamIndex)
        {
            firstParamIndex = null;
            var annotatedArgsIndices = new List<int>();
            // Bounded by the shorter list: with 3 annotations and 2 arguments only i = 0 and 1 are
            // checked, so a params annotation at index 2 is never reached and firstParamIndex
            // stays null.
            int lastIndex = Math.Min(argAnnotations.Count, argsExprsList.Count);
            for (int i = 0; i < lastIndex; ++i)
            {
                if (argAnnotationPredicate(argAnnotations[i]))
                {
                    if (argAnnotations[i].Params)
                    {
                        // Example: 2 annotations, the second being params, and 5 arguments give
                        // Range(1, 4) = 1,2,3,4 and firstParamIndex = 1; the loop stops because
                        // later annotations have no arguments of their own.
                        annotatedArgsIndices.AddRange(Enumerable.Range(i, argsExprsList.Count - i));
                        firstParamIndex = i;
                        break;
                    }
                    annotatedArgsIndices.Add(i);
                }
            }
            return annotatedArgsIndices;
        }

        /// <summary>
        /// Ходит от переданного узла по WhenNotNull ветвям вверх, останавливается, когда не осталось веток,
        /// и просматривает их справа налево: возвращает самую правую WhenNotNull ветвь, к которой применимо условие
        /// </summary>
        public static ConditionalAccessExpressionSyntax GetMostRightSuitableConditionalAccess(
            ConditionalAccessExpressionSyntax condAccess, Predicate<ConditionalAccessExpressionSyntax> condition)
        {
            // `a?.b?.c` nests as ConditionalAccess(a, ConditionalAccess(.b, .c)), so recursion
            // tests the innermost access first; the outer access is tested only when no inner one
            // passes, and null is returned if none does.
            if (condAccess.WhenNotNull is ConditionalAccessExpressionSyntax whenNotNullCondAccess)
            {
                var mostRightSuitableCondAccess = GetMostRightSuitableConditionalAccess(whenNotNullCondAccess, condition);
                if (mostRightSuitableCondAccess != null)
                {
                    return mostRightSuitableCondAccess;
                }
            }

            return condition(condAccess) ? condAccess : null;
        }

        /// <summary>
        /// Ищет полное выражение в котором находится такая-то нода, она может быть выражением, цепочкой обращений и тд, не будет затрагивать if, lazy операции..
        /// </summary>
        /// <param name="node">Нода</param>
        public static ExpressionSyntax GetFullExpression(
            this SyntaxNode node,
            bool descendOutOfInvocation = true,
            bool descendOutOfAssignment = true,
            Func<SyntaxNode, bool> ascendOutOfParent = null)
        {
            // Starts as the node itself when it is an expression; a statement node breaks the loop
            // at once and yields null.
            ExpressionSyntax result = node as ExpressionSyntax;
            while (node != null)
            {
                // A rejected node is not taken, so the result is the last expression the caller
                // accepted.
                if (ascendOutOfParent != null && !ascendOutOfParent(node))
                    break;
                // Climbing does not leave a lambda and does not include it: from `Foo` inside `x
                // => x.Foo()` the result is `x.Foo()`.
                if (node.Kind().IsLambda())
                    break;
                // With the flag false, starting at `a` in `M(a + 1)` returns `a + 1` instead of
                // the whole call.
                if (!descendOutOfInvocation &&
                    (node.IsKind(SyntaxKind.InvocationExpression) || node.IsKind(SyntaxKind.ObjectCreationExpression)))
                    break;
                // `&&` binds tighter than `||`, so a statement always stops the climb, while an
                // assignment stops it only when descendOutOfAssignment is false.
                if (!descendOutOfAssignment && node is AssignmentExpressionSyntax || node is StatementSyntax)
                    break;
                // Non-expression nodes on the way, such as ArgumentSyntax or ArgumentListSyntax,
                // are passed through without replacing the result.
                if (node is ExpressionSyntax expression)
                    result = expression;
                node = node.Parent;
            }

            return result;
        }

        /// <summary>
        /// Исключение для V3217: условие оператора if, в котором находится узел, содержит вызов Math.Sqrt или Math.Abs.
        /// </summary>
        public static bool IsExcludedMethodInIfConditionV3217Case(SemanticModelAdapter model, ExpressionSyntax node)
        {
            // Every invocation anywhere inside the condition counts, including nested ones as in
            // `if (Math.Abs(x - y) < eps)`.
            if (node.UpTo<IfStatementSyntax>() is { } ifStatement)
            {
                var invocations = ifStatement.Condition
                    .DescendantNodes()
                    .OfType<InvocationExpressionSyntax>();

                return invocations.Any((invocation) =>
                {
                    // Matching is by simple names: the namespace's last segment must be "System"
                    // and the containing type "Math", so `MathF.Sqrt` does not match.
                    return model.TryGetSymbol(invocation, out IMethodSymbol methSymbol)
                           && methSymbol.ContainingNamespace.Name == nameof(System)
                           && methSymbol.ContainingSymbol.Name == nameof(Math)
                           && methSymbol.Name is nameof(Math.Sqrt)
                                              or nameof(Math.Abs);
                });
            }

            return false;
        }

        public static bool IsMethodModifyingCollection(SemanticModelAdapter model, InvocationExpressionSyntax invocation)
        {
            // Name gives only the innermost namespace segment, so System.Collections.Generic
            // becomes "Generic", the form used as a key in _oldCollectionMethods.
            string namespaceName = model.GetSymbol(invocation)?.ContainingNamespace?.Name;
            string typeName = model.GetSymbol(invocation)?.ContainingType?.Name;
            bool? modifiesCollection = model.GetMethodAnnotation(invocation, true)?.ModifiesCollection;

            // For the .NET target framework type, the listed HashSet and Dictionary methods report
            // false even when annotated; for example `dict.Remove(key)` gives false there, while
            // other frameworks follow the annotation.
            if (model.TFInfo?.Type == TargetFrameworkType.NET
                && _oldCollectionMethods.TryGetValue((namespaceName, typeName), out var oldMethods)
                && oldMethods.Contains(invocation.GetMethodName()))
            {
                return false;
            }

            // A missing annotation or a null ModifiesCollection counts as not modifying.
            return modifiesCollection == true;
        }

        private static readonly string[] _assertMethodNames =
        {
            "Assert",
            "Validate",
            "Validation",
            "Valid",
            "Ensure",
            "Require",
            "Assume",
            "True",
            "False",
            "Null",
            "Verify",
            "Throw"
        };

        private static readonly string[] _assertClassNames =
        {
            "Debug",
            "Assert",
            "Contract",
            "Requires",
            "Verify",
            "Exceptions",
        };

        private static List<string> _excludedLazycallMethods = new List<string> {
            "AsEnumerable",
            "Prepend",
            "Append", "AggregateBy", "Chunk", "CountBy", "Index"
        };

        private static List<string> _lazyExecutionExclusionMethods = new List<string> { "Empty" };

        private static NodesComparrisonOptions compareOptionsChangedVars =
            NodesComparrisonOptions.CompareEnumsByValue
            | NodesComparrisonOptions.IgnoreLogicalNot
            | NodesComparrisonOptions.IgnorePrefix
            | NodesComparrisonOptions.IgnorePostfix;

        /// <summary>
        /// Keyed by (innermost namespace segment, simple type name); Name drops generic arguments,
        /// so Dictionary&lt;K, V&gt; has the name "Dictionary".
        /// </summary>
        private static Dictionary<(string, string), List<string>> _oldCollectionMethods = new Dictionary<(string, string), List<string>>
        {
            { ("Generic", "HashSet"), new List<string> { "Remove", "Clear" } },
            { ("Generic", "Dictionary"), new List<string> { "Clear", "Remove", "RemoveAt" } }
        };

        /// <summary>
        /// Aligned index by index with revertOperationsTransposition: entries are equal except the
        /// relational ones, which swap LessThan with GreaterThan and GreaterThanOrEqual with
        /// LessThanOrEqual.
        /// </summary>
        private static SyntaxKind[] operationsTransposition = { SyntaxKind.EqualsExpression, SyntaxKind.NotEqualsExpression,
            SyntaxKind.LogicalAndExpression, SyntaxKind.LogicalOrExpression,
            SyntaxKind.BitwiseAndExpression, SyntaxKind.BitwiseOrExpression, SyntaxKind.ExclusiveOrExpression,
            SyntaxKind.LessThanExpression, SyntaxKind.GreaterThanExpression,
            SyntaxKind.GreaterThanOrEqualExpression, SyntaxKind.LessThanOrEqualExpression, SyntaxKind.AddExpression, SyntaxKind.MultiplyExpression};

        private static SyntaxKind[] revertOperationsTransposition = { SyntaxKind.EqualsExpression, SyntaxKind.NotEqualsExpression,
            SyntaxKind.LogicalAndExpression, SyntaxKind.LogicalOrExpression,
            SyntaxKind.BitwiseAndExpression, SyntaxKind.BitwiseOrExpression, SyntaxKind.ExclusiveOrExpression,
            SyntaxKind.GreaterThanExpression, SyntaxKind.LessThanExpression,
            SyntaxKind.LessThanOrEqualExpression, SyntaxKind.GreaterThanOrEqualExpression, SyntaxKind.AddExpression, SyntaxKind.MultiplyExpression};


        //returns the list of operands, and the list of binary operators, that connect them
        //the elements with the same index are not from the same link
        public static (List<ExpressionSyntax>, List<BinaryExpressionSyntax>) ExpandBinaryExpression(BinaryExpressionSyntax binaryExpression)
        {
            // Both lists are filled by an in-order walk. `a + b * c` parses as a + (b * c) and
            // gives operands [a, b, c] and operators [a + b * c, b * c]; each operator entry is a
            // whole binary node, not a token.
            var operands = new List<ExpressionSyntax>();
            var operators = new List<BinaryExpressionSyntax>();

            ExtractOperandsAndOperators(binaryExpression.Left, operands, operators);
            // The root is added between its two sides, so operators follow their token order: `a -
            // b - c` gives [a - b, (a - b) - c].
            operators.Add(binaryExpression);
            ExtractOperandsAndOperators(binaryExpression.Right, operands, operators);

            return (operands, operators);
        }

        //Recursive method to extract operands and operators
        public static void ExtractOperandsAndOperators(ExpressionSyntax expression,
            List<ExpressionSyntax> operands, List<BinaryExpressionSyntax> operators)
        {
            // Any binary kind is split, including `&&`, `??` and `as`, where the type on the right
            // lands in operands; a parenthesized expression is not a binary node, so `(a + b) * c`
            // gives operands [(a + b), c].
            if (expression is BinaryExpressionSyntax binaryExpression)
            {
                ExtractOperandsAndOperators(binaryExpression.Left, operands, operators);
                operators.Add(binaryExpression);
                ExtractOperandsAndOperators(binaryExpression.Right, operands, operators);
            }
            else
            {
                operands.Add(expression);
            }
        }

        internal static bool AreVariableDesignationsEqual(VariableDesignationSyntax designation1, VariableDesignationSyntax designation2)
        {
            if (designation1 is ParenthesizedVariableDesignationSyntax parentheses1 &&
                designation2 is ParenthesizedVariableDesignationSyntax parentheses2)
            {
                // Zip stops at the shorter list, so the count check after the loop is what rejects
                // `(a, b)` against `(a, b, c)`.
                foreach (var (x, y) in parentheses1.Variables.Zip(parentheses2.Variables, (x, y) => (x, y)))
                {
                    var (var_l, var_r) = (x, y);

                    if (!SyntaxNodeUtils.AreVariableDesignationsEqual(var_l, var_r))
                        return false;
                }

                return parentheses1.Variables.Count == parentheses2.Variables.Count;
            }
            else if (designation1 is SingleVariableDesignationSyntax singleVar1 && designation2 is SingleVariableDesignationSyntax singleVar2)
                return singleVar1.Identifier.Text == singleVar2.Identifier.Text;

            return false;
        }

        internal static bool IsNotPattern(PatternSyntax pattern, out UnaryPatternSyntax notPattern)
        {
            // notPattern is null whenever false is returned.
            notPattern = pattern as UnaryPatternSyntax;

            if (notPattern is null || !notPattern.IsKind(SyntaxKind.NotPattern))
            {
                notPattern = null;
                return false;
            }

            return true;
        }

        internal static bool IsInterpolatedStringEqualToVariable(InterpolatedStringExpressionSyntax interpolatedStrExpr, ExpressionSyntax variable, SemanticModelAdapter model, NodesComparrisonOptions options)
        {
            // A binary expression never matches here, even a string concatenation.
            if (variable is BinaryExpressionSyntax)
                return false;
            var varType = model.GetTypeSymbol(variable);
            if (varType == null || varType.SpecialType != SpecialType.System_String)
                return false;
            // Only a string with a single hole and no text can match: `$"{s}"` against `s` can
            // match, while `$"x{s}"` has two contents and fails.
            if (interpolatedStrExpr.Contents.Count != 1 || !(interpolatedStrExpr.Contents.First() is InterpolationSyntax interpolationStrExprPart))
                return false;

            return CompareExpressions(model, interpolationStrExprPart.Expression, variable, options);
        }

        internal static bool IsInterpolatedStringEqualToAddExpression(InterpolatedStringExpressionSyntax interpolatedStrExpr, BinaryExpressionSyntax addExpression, SemanticModelAdapter model, NodesComparrisonOptions options)
        {
            if (addExpression == null || !addExpression.IsKind(SyntaxKind.AddExpression))
                return false;
            var addExprType = model.GetTypeSymbol(addExpression);
            if (addExprType == null || addExprType.SpecialType != SpecialType.System_String)
                return false;
            var addExpressionParts = new List<ExpressionSyntax>();
            ParseBinaryExpression(model, addExpressionParts, new List<ExpressionSyntax>(), addExpression, addExpression.OperatorToken);
            // Interpolation contents are paired with the parsed parts by position, so both must
            // have the same count.
            if (addExpressionParts.Count != interpolatedStrExpr.Contents.Count) // (*1)
                return false;
            foreach (var pair in interpolatedStrExpr.Contents.Zip(addExpressionParts, (x, y) => (x, y)))
            {
                var (leftOperand, rightOperand) = pair;
                if (leftOperand is InterpolatedStringTextSyntax strText && rightOperand is LiteralExpressionSyntax literalExpr)
                {
                    // Text is compared with the literal's value in string form, so the text `5` in
                    // `$"{x}5"` matches the numeric literal 5.
                    if (strText.TextToken.Text != literalExpr.Token.Value?.ToString())
                        return false;
                }
                else if (leftOperand is InterpolationSyntax strInterpolation)
                {
                    var rightOperandExpr = rightOperand;
                    // A part that is itself a single-hole interpolated string such as `$"{y}"` is
                    // unwrapped to `y` before comparison.
                    if (rightOperand is InterpolatedStringExpressionSyntax rightOperandInterpolatedStrExpr)
                    {
                        if (!(rightOperandInterpolatedStrExpr.Contents.Count == 1 && (rightOperandInterpolatedStrExpr.Contents.First() is InterpolationSyntax rightOperandStrInterpolation)))
                            return false;
                        rightOperandExpr = rightOperandStrInterpolation.Expression;
                    }
                    if (!CompareExpressions(model, strInterpolation.Expression, rightOperandExpr, options))
                        return false;
                }
                else return false;
            }
            // (*1)
            // The interpolatedStrExpr's InterpolationSyntax's ExpressionSyntax could be some expression,
            // therefore smth like $"{string.Empty + new string(arr2) + \"+\" + 5}" isn't equal to "++termInStr+5"
            // (could be equal, if "+" sub add expression were replaced with "{string.Empty}",
            // but this doesn't work properly in other cases)
            return true;
        }

        /// <summary>
        /// Сравнивает операнды бинарного выражения со вторым выражением:
        /// с операндом логического отрицания либо с самим выражением типа bool.
        /// </summary>
        internal static bool CompareBinaryExpressionWithOperand(
            SemanticModelAdapter model,
            NodesComparrisonOptions options,
            ExpressionSyntax expression1,
            ExpressionSyntax expression2)
        {
            // Only a binary first expression can match; anything else gives false.
            if (expression1 is BinaryExpressionSyntax binExpression)
            {
                var binParts = new List<ExpressionSyntax>();
                binParts.Add(binExpression.Left);
                binParts.Add(binExpression.Right);

                // For `!x`, the search looks for `x` among the binary's operands; for example, `a
                // == b` against `!b` compares `a` and `b` with `b`.
                if (expression2 is PrefixUnaryExpressionSyntax unary && unary.IsKind(SyntaxKind.LogicalNotExpression))
                {
                    return ParsingBinaryExpressionsAndCompareWithSecond(binExpression, unary.Operand, isLogicalNot: true);
                }
                else
                {
                    // Other prefix unary forms such as `-x` are excluded, and a non-prefix second
                    // expression must be typed bool to be compared.
                    if (expression2 is not PrefixUnaryExpressionSyntax)
                    {
                        var type = model.GetTypeSymbol(expression2);
                        if (type?.SpecialType == SpecialType.System_Boolean)
                        {
                            return ParsingBinaryExpressionsAndCompareWithSecond(binExpression, expression2, isLogicalNot: false);
                        }
                    }
                }
            }

            return false;


            bool ParsingBinaryExpressionsAndCompareWithSecond(BinaryExpressionSyntax binaryExpression, ExpressionSyntax searchedExpression, bool isLogicalNot)
            {
                // "A" + A + "3"
                // "B" == B
                var addOperatorsList = new List<ExpressionSyntax>();
                // "A", B, "3"
                var sideOperandsList = new List<ExpressionSyntax>();

                // The local function uses the outer model and options; operands end up in
                // sideOperandsList.
                ParseBinaryExpression(model, addOperatorsList, sideOperandsList, binaryExpression, binaryExpression.OperatorToken);

                if (isLogicalNot)
                {
                    // In the negated case the operands are compared with the caller's options
                    // unchanged.
                    return sideOperandsList.Any(operand => CompareExpressions(model, operand, searchedExpression, options));
                }
                else
                {
                    return sideOperandsList.Any(operand =>
                    {
                        // As float
                        if (!options.HasFlag(NodesComparrisonOptions.CompareEnumsByValue))
                        {
                            // Runs only when CompareEnumsByValue is not set; when both sides yield
                            // a non-null FloatParseUnwrap result, those results are compared with
                            // no options, and that answer is final for this operand, even when it
                            // is false.
                            var operandFloat = FloatParseUnwrap(operand);
                            var searchedFloat = FloatParseUnwrap(searchedExpression);

                            if (operandFloat != null && searchedFloat != null)
                                return CompareExpressions(model, operandFloat, searchedFloat, 0);
                        }

                        return CompareExpressions(model, operand, searchedExpression, options);
                    });
                }
            }
        }
    }
}
