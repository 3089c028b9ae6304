using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using System.Runtime;
using System.Numerics;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public static partial class VirtualValuesUtils
    {
        /// <summary>
        /// If jumpKind is set to <see cref="JumpKind.InterProceduralJumps"/>,
        /// tries to infer whether execution process is jump or not via interprocedural analysis.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="statement"></param>
        /// <param name="jumpKind">Determines what kind of jump it should attempt to find.</param>
        /// <returns></returns>
        public static bool IsJumpStatement(SemanticModelAdapter model, StatementSyntax statement, JumpKind jumpKind = JumpKind.AllJumps)
        {
            if (statement == null)
                return false;

            var nodeKind = statement.Kind();
            if (IsJumpKind(nodeKind, jumpKind))
                return true;

            switch(nodeKind)
            {
                case SyntaxKind.Block:
                    var block = statement as BlockSyntax;
                    if (block == null)
                        break;
                    var blockStatements = block.Statements.ToList();
                    if (blockStatements.Count <= 0)
                        break;
                    // It's unexpected to have function invocations which are interprocedural jumps only in the middle of a method 
                    // (or block), we are confident that there always should be `return` or `throw` at the end. 
                    // So we can put such checks to statements from the very end of the block.
                    if(jumpKind == JumpKind.InterProceduralJumps)
                    {
                        // If the block contains a `return` outside of anonymous functions,
                        // the method can return normally, so it is not an interprocedural jump.
                        var containsAnonymousExpression = blockStatements.Any(
                            blockStatement => blockStatement.DescendantNodesAndSelf(
                                desc => !(desc is AnonymousFunctionExpressionSyntax))
                                .Any(decs => decs.IsKind(SyntaxKind.ReturnStatement)));
                        if (containsAnonymousExpression)
                            return false;
                    }

                    // Only the final statement decides whether the block jumps. A trailing empty
                    // statement (a lone ';') is skipped in favour of the one before it, unless it
                    // is the only statement.
                    var lastStatement = blockStatements[blockStatements.Count - 1];
                    if (lastStatement.Kind() == SyntaxKind.EmptyStatement && blockStatements.Count > 1) 
                        lastStatement = blockStatements[blockStatements.Count - 2];
                    return IsJumpStatement(model, lastStatement, jumpKind);

                case SyntaxKind.IfStatement:
                    var ifStatement = statement as IfStatementSyntax;
                    // Without an else branch the condition can be false and control falls through,
                    // so the statement is not a jump. Both branches must jump.
                    if (ifStatement == null || ifStatement.Else == null)
                        break;
                    if (IsJumpStatement(model, ifStatement.Statement, jumpKind))
                        return IsJumpStatement(model, ifStatement.Else.Statement, jumpKind);
                    return false;

                case SyntaxKind.SwitchStatement:
                    var switchStatement = statement as SwitchStatementSyntax;
                    if (switchStatement == null)
                        break;

                    var hasDefault = false;

                    foreach (var switchSection in switchStatement.Sections)
                    {
                        foreach (var label in switchSection.Labels)
                        {
                            if (label.Kind() == SyntaxKind.DefaultSwitchLabel)
                                hasDefault = true;
                        }
                        var lastSectionStatement = switchSection.Statements.LastOrDefault();
                        // Every section has to end in a jump. A section ending in break, or an
                        // empty section, lets control leave the switch normally.
                        if (lastSectionStatement == null || lastSectionStatement.Kind() == SyntaxKind.BreakStatement ||
                            !IsJumpStatement(model, lastSectionStatement, jumpKind))
                        {
                            return false;
                        }
                    }

                    // Without a default label a value matching no case skips every section, so the
                    // switch cannot be called a jump.
                    return hasDefault;

                case SyntaxKind.TryStatement:
                    var tryStatement = statement as TryStatementSyntax;
                    if (tryStatement == null)
                        break;

                    var tryFinallyBlock = tryStatement.Finally;
                    // A finally block that always jumps overrides whatever the try and catch
                    // blocks do.
                    if (tryFinallyBlock != null && IsJumpStatement(model, tryFinallyBlock.Block, jumpKind))
                        return true;

                    if (IsJumpStatement(model, tryStatement.Block, jumpKind))
                    {
                        // Any catch block that completes normally lets execution continue after
                        // the try statement, even if the try block itself always jumps.
                        foreach (var catchClause in tryStatement.Catches)
                        {
                            if (!IsJumpStatement(model, catchClause.Block, jumpKind))
                                return false;
                        }
                        return true;
                    }
                    return false;

                case SyntaxKind.CheckedStatement:
                    var checkedStatement = statement as CheckedStatementSyntax;
                    if (checkedStatement == null)
                        break;

                    return IsJumpStatement(model, checkedStatement.Block, jumpKind);

                case SyntaxKind.LabeledStatement:
                    var labeledStatement = statement as LabeledStatementSyntax;
                    if (labeledStatement == null)
                        break;

                    return IsJumpStatement(model, labeledStatement.Statement, jumpKind);

                case SyntaxKind.LockStatement:
                    var lockStatement = statement as LockStatementSyntax;
                    if (lockStatement == null)
                        break;

                    return IsJumpStatement(model, lockStatement.Statement, jumpKind);

                case SyntaxKind.UsingStatement:
                    var usingStatement = statement as UsingStatementSyntax;
                    if (usingStatement == null)
                        break;

                    return IsJumpStatement(model, usingStatement.Statement, jumpKind);

                case SyntaxKind.ExpressionStatement:
                    var exprStatement = (ExpressionStatementSyntax)statement;

                    var expression = exprStatement.Expression;
                    if(expression != null && expression.Kind() == SyntaxKind.InvocationExpression)
                    {
                        // An invocation annotated as an assertion failure counts as a jump without
                        // looking at its body.
                        var methodAnnotation = model.GetMethodAnnotation(expression as InvocationExpressionSyntax, true);

                        if (methodAnnotation?.IsAssertFail == true)
                            return true;
                        else
                        {
                            var methodSymbol = model.GetSymbol(expression);

                            // The per-thread stack holds the methods being analyzed. A method
                            // already on it is not entered again, which stops endless recursion on
                            // recursive or mutually recursive calls; such a call is then treated
                            // as not jumping.
                            if(methodSymbol != null && !_jumpInterproceduralAnalysisStack.Value.Any(
                                stackedSymbol => stackedSymbol.EqualsSymbol(methodSymbol)))
                            {
                                // Interprocedural jump analysis - try to go inside invocation and see if
                                // we always jump inside and also support recursive calls :)
                                var vals = GetBodyForExpression(model, expression, false, out var _, out var _, out var _);
                                if (vals is BlockSyntax bodyBlock)
                                {
                                    var ips = false;
                                    // The callee body is checked in interprocedural mode, so any
                                    // return outside anonymous functions makes it not a jump. The
                                    // pop in finally keeps the stack balanced if the analysis
                                    // throws.
                                    try
                                    {
                                        _jumpInterproceduralAnalysisStack.Value.Push(methodSymbol);
                                        ips = IsJumpStatement(model, bodyBlock, JumpKind.InterProceduralJumps);
                                    }
                                    finally
                                    {
                                        _jumpInterproceduralAnalysisStack.Value.Pop();
                                    }

                                    return ips;
                                }
                                else if (vals is ArrowExpressionClauseSyntax expressionBody)
                                {
                                    // An expression-bodied callee is a jump only if the expression
                                    // itself is a jump kind, for example a throw expression.
                                    return IsJumpKind(expressionBody.Expression.Kind(), JumpKind.InterProceduralJumps);
                                }
                            }
                        }
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Checks if method is valid to be followed by interprocedural analysis
        /// via jumps or uses them to determine whether values are outside default ranges or not.
        /// This is achieved by determining whether method is virtual or override - if it is,
        /// then code that will be executed cannot be known statically.
        /// </summary>
        public static bool IsMethodValidForInterProceduralAnalysis(
            ExpressionSyntax invokingExpression,
            ISymbol interprocNodeSymbol)
        {
            // Symbols declared only in metadata have no source to follow.
            if (interprocNodeSymbol == null || interprocNodeSymbol.DeclaringSyntaxReferences.Length == 0)
                return false;

            // HACK:
            // If the method is invoked as base method, e.g.
            // class A : B {
            //   public override bool Method(object o) {
            //     return base.Method(what) && c;
            //   }
            // }
            // Then it is statically known which `Method` will be invoked, returning `true`
            if (invokingExpression is MemberAccessExpressionSyntax invokedMethod &&
                invokedMethod.Expression is BaseExpressionSyntax)
                return true;

            // If the method being analyzed is not virtual and not override or is sealed,
            // it's implementation is statically known
            var isVirtual = interprocNodeSymbol.IsVirtual;
            var isOverride = interprocNodeSymbol.IsOverride;
            if (isVirtual || isOverride)
            {
                // A virtual or override member stays analyzable when the member itself is sealed
                // or its containing type is sealed, because no further override can replace it.
                var isSealed = interprocNodeSymbol.IsSealed || interprocNodeSymbol.ContainingSymbol?.IsSealed == true;
                if (isSealed)
                    return true;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the section is surely entered, false when it surely is not, and null
        /// when the tracked values cannot decide. Any pattern or non-case label, such as default,
        /// also gives null.
        /// </summary>
        public static bool? IsSwitchSectionReachable(SemanticModelAdapter model, SwitchSectionSyntax switchSection, List<IVirtualVariable> expressionVars)
        {
            bool? result = null;
            bool areAllSectionsDefinitelyBypassed = false;

            //Использование списка для значений switch case - более 'не жадный' подход по сравнению с хэшсетом
            var switchCaseValues = new List<object>();

            var referenceVariables = expressionVars.OfType<ReferenceVariable>();
            var integerVariables = expressionVars.OfType<IntegerVariable>();
            var stringVariables = expressionVars.OfType<StringVariable>();

            foreach (var switchLabel in switchSection.Labels)
            {
                if (switchLabel is CaseSwitchLabelSyntax caseLabel)
                {
                    // A case null label is decided only from reference variables. All null means
                    // entered and all non-null means skipped; mixed or unknown values make the
                    // section result unknown.
                    if (caseLabel.Value.Kind() == SyntaxKind.NullLiteralExpression)
                    {
                        //Если все ссылки в switch могут быть null, то в switch 'заходим'
                        if (referenceVariables.Any() && referenceVariables.All(refVar => refVar.Value.IsNull == true))
                        {
                            result = true;
                            continue;
                        }

                        //Если все ссылки в switch являются 'не null', то в switch 'не заходим'
                        if (referenceVariables.Any() && referenceVariables.All(var => var.Value.IsNull == false))
                        {
                            result = false;
                            continue;
                        }

                        return null;
                    }

                    if (TypeUtils.IsIntegerType(model.GetTypeSymbol(caseLabel.Value)?.SpecialType) || caseLabel.Value.Kind() == SyntaxKind.SimpleMemberAccessExpression)
                    {
                        // Constant fields referenced by a bare identifier are skipped and add no
                        // case value. Every other integer or member-access label is folded through
                        // its constant value.
                        if (caseLabel.Value.Kind() != SyntaxKind.IdentifierName ||
                           !model.TryGetSymbol(caseLabel.Value, out IFieldSymbol field) || !field.IsConst)
                        {
                            var constantValue = model.GetConstantValue(caseLabel.Value);

                            if (!constantValue.HasValue)
                                continue;

                            // A char label is turned into its code point so it can be compared
                            // with integer ranges.
                            if (constantValue.Value is char symbol)
                                constantValue = (int)symbol;

                            // Going through text into BigInteger lets every integral type,
                            // including ulong and long extremes, share one comparison type without
                            // overflow.
                            if (!BigInteger.TryParse(constantValue.Value.ToString(), out var integerValue))
                                continue;

                            var anyIntegerVariables = integerVariables.Any();

                            switchCaseValues.Add(integerValue);

                            //Если все constIntVar не содержат значения, указанные в case-метке, то в switch мы не войдем
                            if (anyIntegerVariables && integerVariables.All(var => !var.Value.IsInRange(integerValue)) && !areAllSectionsDefinitelyBypassed)
                            {
                                result = false;
                                continue;
                            }

                            //Если все constIntVar содержат значения, указанные в case-метке, то в switch мы 'войдем'
                            if (anyIntegerVariables && integerVariables.All(var => var.Value.IsInRange(integerValue)))
                            {
                                areAllSectionsDefinitelyBypassed = true;
                                //Мы не можем предположить, что в секцию попадем, только если все переменные доходят до конца выполнения программы,
                                //поэтому пересоздаем result. result == true как правило получается только если все переменные известны и им 
                                //присвоены значения (логика кода ниже), в этом случае мы точно узнаем, попадем мы в секцию или нет.
                                result = result == false ? null : result;

                                // Only when every tracked integer has exactly one possible value
                                // is the match certain. Otherwise the section may or may not be
                                // entered, and the result stays as it is.
                                if (integerVariables.All(var => var.Value.IsSingleValue))
                                {
                                    result = true;
                                    continue;
                                }

                                continue;
                            }
                            // Does not deal with default labels
                            if (anyIntegerVariables && switchSection.Labels.Count > 1)
                                continue;

                            // Partial overlap with a single label, or no tracked integers at all,
                            // leaves reachability unknown.
                            return null;
                        }
                    }
                    if (caseLabel.Value.Kind() == SyntaxKind.StringLiteralExpression)
                    {
                        var constantValue = model.GetConstantValue(caseLabel.Value);
                        if (constantValue.HasValue)
                        {
                            if (constantValue.Value is string stringValue)
                            {
                                var anyStringVariables = stringVariables.Any();

                                if (anyStringVariables && stringVariables.All(var => !var.Value.HasValue(stringValue)) && !areAllSectionsDefinitelyBypassed)
                                    result = false;
                                else if (anyStringVariables && stringVariables.All(var => var.Value.HasValue(stringValue)))
                                {
                                    areAllSectionsDefinitelyBypassed = true;
                                    result = result == false ? null : result;
                                    if (stringVariables.All(var => var.Value.Values.Count == 1))
                                        result = true;
                                }
                                else
                                    return null;
                            }
                        }
                    }
                }
                else
                    return null;
            }

            // Fallback when no single label decided the result: with one tracked integer and
            // several case values, build an empty value of the same kind and add every case
            // constant. If the tracked value equals that union or is a subset of it, every
            // possible value hits this section, so it is reachable. Example: x in {1, 2} with
            // labels case 1: case 2: gives the union {1, 2}, and the result is true.
            if (!result.HasValue && switchCaseValues.Count > 1 && integerVariables.CountEqualTo(1))
            {
                var originValue = integerVariables.Single().Value;
                var splittedValuesUnion = originValue.CopyAsDefault();

                foreach (var item in switchCaseValues)
                {
                    // Only integer case values are ever added to the list, so anything else means
                    // the union cannot be built and the answer is unknown.
                    if (!(item is BigInteger testValue))
                        return null;

                    splittedValuesUnion.AppendConstant(testValue);
                }

                if (splittedValuesUnion.Equals(originValue, true, false) || originValue.IsSubsetOf(splittedValuesUnion))
                    result = true;
            }

            return result;
        }

        /// <summary>
        /// Check if node is statically run - at the top level of the method/ctor
        /// That basically means that this node or it's parent were not invoked conditionally upwards
        /// </summary>
        public static bool IsMethodAlwaysExecuted(this SyntaxNode node)
        {
            var run = true;

            foreach (var ancestor in node.Ancestors())
            {
                // Any conditional ancestor, such as ?., ?: or a query clause, or a node in a for
                // incrementor or a do-while condition, may run zero times or a varying number of
                // times.
                if (ancestor is ConditionalAccessExpressionSyntax or 
                    ConditionalExpressionSyntax or
                    QueryExpressionSyntax)
                    run = false;
                else if (ancestor is ForStatementSyntax forLoop 
                    && forLoop.Incrementors.Contains(node))
                    run = false;
                else if(ancestor is DoStatementSyntax doLoop 
                    && doLoop.Condition.Contains(node))
                {
                    run = false;
                }
            }

            if(run)
            {
                // The right operand of a binary expression, such as the short-circuited side of &&
                // or ??, may be skipped. The search stops at the nearest anonymous method or local
                // function.
                run = node.Ancestors()
                    .TakeWhile(anc => anc is not AnonymousMethodExpressionSyntax
                        && anc is not LocalFunctionStatementSyntax)
                    .LastOrDefault(
                        anc => anc is BinaryExpressionSyntax bin
                            && bin.Right.Contains(node)) is null;
            }
            return run;
        }

        /// <summary>
        /// checks whether the variable is being compared to zero as a number or an element count
        /// `if (a >= 0 && a.Count > 0)`
        /// </summary>
        /// <param name="model"></param>
        /// <param name="virtualVariables"></param>
        /// <param name="expression"></param>
        /// <returns>
        /// True - If `a` was checked against zero in `if`
        /// False - If not
        /// </returns>
        public static bool IsZeroCheckVirtualValue(SemanticModelAdapter model, List<IVirtualVariable> virtualVariables, ExpressionSyntax expression)
        {
            if (expression == null)
                return false;

            // When the expression folds to constants, the variables found there replace the ones
            // passed in.
            var checkedVariables = GetVariablesFromConstantExpression(expression, model, out var success);

            if (success)
                virtualVariables = checkedVariables;

            if(virtualVariables == null)
                return false;

            var fields = virtualVariables.OfType<IntegerVariable>();
            var value = FindVirtualVariable(model, fields, expression)?.Value;

            if (value == null)
                return false;

            // True only when the value is known to be exactly zero, not when zero is merely one of
            // its possibilities.
            return value.IsSingleValue && value.IsInPreciseRange(BigInteger.Zero);
        }

        public static bool IsZeroCheckVirtualValue(SemanticModelAdapter model, VisitInfoContainer parentContainer, ExpressionSyntax expression)
        {
            if (expression == null)
                return false;

            var variablesFinder = VirtualValuesFinder.Create(model, parentContainer, expression, parentContainer.Walker.TimeoutAndGlobalCancellationToken);
            var avInfo = variablesFinder.GetVirtualValuesContainer(expression);
            // The cast assumes AllVariables is backed by a List and throws otherwise.
            var variables = avInfo.AllVariables.ToList();
            return IsZeroCheckVirtualValue(model, variables, expression);
        }

        public static bool IsValueDefaultRangeStartsFromZero(SemanticModelAdapter model, IVirtualVariable variableToCheck)
        {
            if (variableToCheck is ReferenceVariable)
                return true;

            if (VirtualValuesCountHelper.IsSpecialCountCase(model, variableToCheck.GetNode(), out var _))
                return true;

            var variableToCheckTypeInfo = model.GetTypeSymbol(variableToCheck.GetNode());
            if (variableToCheckTypeInfo == null)
                return false;

            // Unsigned and byte types start their default range at zero. Signed types, sbyte among
            // them, do not.
            return variableToCheckTypeInfo.SpecialType == SpecialType.System_Byte || variableToCheckTypeInfo.SpecialType == SpecialType.System_UInt32 ||
                    variableToCheckTypeInfo.SpecialType == SpecialType.System_UInt64 || variableToCheckTypeInfo.SpecialType == SpecialType.System_UInt16;
        }

        public static bool IsVariableComparedToZero(SemanticModelAdapter model, SyntaxNode condition, List<IVirtualVariable> virtualValues, IVirtualVariable variableToCheck)
        {
            var isValueDefaultRangeStartsFromZero = IsValueDefaultRangeStartsFromZero(model, variableToCheck);
            var refVariable = variableToCheck as ReferenceVariable;
            // For a reference variable the element count is checked instead of the reference
            // itself.
            var value = refVariable != null ? refVariable.Value.Count : variableToCheck.GetValue() as IntegerVirtualValue;
            if (value == null || value.IsOneOfDefaultRanges())
                return false;

            var interval = value.GetRanges();

            // For a signed type, a single range that has zero as a border means the condition
            // already compared the value with zero. Example: 0..10 or -5..0.
            if (!isValueDefaultRangeStartsFromZero && interval.Count == 1)
            {
                var range = interval.Single();
                if (range.Low == BigInteger.Zero || range.High == BigInteger.Zero)
                    return true;
            }

            // This case is when the range of the variable starts from some positive number.
            // In this case there is no sense in considering the range smaller than a range start as "LessZeroOrEqualRange",
            // because there will be a lot of false positive results in code like this:
            // int Test(ushort u)
            // {
            //    if (8 <= u) return u; // error
            //    else return 0;
            // }
            // If the range of `u` is 0..ushort.MaxValue, the error won't be generated, because a part of the range
            // lies to the left of 8, but for the algorithm it's meaningless, since these ranges are meaningless by definition.
            if (!isValueDefaultRangeStartsFromZero || interval.Count == 1)
            {
                //(< 0) - 0 - ok
                //(< C, >0) - 0 - ok
                //(< C, 0.. maxnum) - 0 - false positive
                if (interval.Any(x => x.Contains(BigInteger.Zero) && x.Low != value.GetMinValue() && !IntegerVirtualValue.IsOneOfDefaultRangesBorder(x.High)))
                    return true;
            }

            // For a reference variable the parent node, such as the member access in a.Count, is
            // matched against the comparison operands.
            var binExprs = condition.DescendantNodesAndSelf().OfType<BinaryExpressionSyntax>();
            SyntaxNode searchingNode = variableToCheck is ReferenceVariable ?
                    variableToCheck.GetNode().Parent : variableToCheck.GetNode();

            foreach (var node in binExprs)
            {
                var binOpKind = node.Kind();
                if (binOpKind == SyntaxKind.EqualsExpression
                    || binOpKind == SyntaxKind.NotEqualsExpression
                    || binOpKind == SyntaxKind.GreaterThanExpression
                    || binOpKind == SyntaxKind.GreaterThanOrEqualExpression
                    || binOpKind == SyntaxKind.LessThanOrEqualExpression
                    || binOpKind == SyntaxKind.LessThanExpression)
                {
                    if (SyntaxNodeUtils.AreNodesTheSameVariable(model, node.Right.SkipParenthesizeAndCast(), searchingNode))
                    {
                        // Either side of the comparison may hold the variable, so both orders are
                        // tried. The other side counts as zero if it is a literal 0 or something
                        // that evaluates to exactly zero.
                        if (node.Left.IsZeroLiteral() || IsZeroCheckVirtualValue(model, virtualValues, node.Left))
                            return true;
                    }

                    if (SyntaxNodeUtils.AreNodesTheSameVariable(model, node.Left.SkipParenthesizeAndCast(), searchingNode))
                    {
                        if (node.Right.IsZeroLiteral() || IsZeroCheckVirtualValue(model, virtualValues, node.Right))
                            return true;
                    }
                }
            }

            return false;
        }
    }
}
