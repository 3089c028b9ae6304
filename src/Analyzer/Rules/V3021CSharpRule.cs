using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.Utils;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Diagnostic rule for detecting occurrences of "if (A) {...} ... if (A) {...}" patterns.
    /// </summary>
    public sealed class V3021CSharpRule : ISingleErrorCodeRule, IVisitBlockRule
    {
        // Specifies the name of class/method which uses some lock-mechanism 
        private static readonly string[] SpecialFlowControlMethodNames = new string[]
        {
            "enter", "tryenter", "wait", "abort", "exit", "failfast"
        };

        /// <summary>
        /// The helper class is used to find a target if-instructions seqence that should be reported.
        /// </summary>
        private sealed class SameIfWalkingHelper : IDisposable
        {
            /// <summary>
            /// These are lower-case fragments matched by substring against the names of called
            /// members.
            /// </summary>
            private static readonly string[] ExcludedInvocations = new string[] { "read" };

            private readonly SemanticModelAdapter _model;
            private readonly SyntaxNode _topSyntaxNode;
            private bool _isDisposed;

            /// <summary>
            /// Instantiates a SameIfWalkingHelper class instance.
            /// </summary>
            /// <param name="model">The instance of SemanticModelAdapter class.</param>
            /// <param name="topSyntaxNode">Top SyntexNode.</param>
            internal SameIfWalkingHelper(SemanticModelAdapter model, SyntaxNode topSyntaxNode)
            {
                _model = model;
                _topSyntaxNode = topSyntaxNode;
            }

            /// <summary>
            /// Gets or sets the walking result both successfull result and wrong result.
            /// </summary>
            public Tuple<bool, SimilarIf> SameIfResult { get; private set; }

            /// <summary>
            /// Implements the Dispose method from the IDisposable interface.
            /// </summary>
            public void Dispose()
            {
                // Nothing is released. The flag only blocks `Walk` after disposal.
                _isDisposed = true;
            }

            /// <summary>
            /// Determines whether the name of the invoked member contains one of the excluded names.
            /// </summary>
            /// <param name="excludedInvocations">The excluded names in lower case.</param>
            /// <param name="invokeExpr">The invocation expression.</param>
            /// <param name="model">The instance of SemanticModelAdapter class.</param>
            private static bool InLegacyList(string[] excludedInvocations, SyntaxNode invokeExpr, SemanticModelAdapter model)
            {
                var symbol = model.GetSymbol(invokeExpr);
                // Calls with no resolved symbol are never excluded by name.
                if (symbol == null)
                {
                    return false;
                }

                var invokeName = symbol.Name.ToLower();
                // This is a substring test on the lower-cased symbol name, so `ReadLine` and
                // `TryRead` both match `read`.
                return Array.FindIndex(excludedInvocations, legacyName => invokeName.Contains(legacyName)) >= 0;
            }

            /// <summary>
            /// Determines whether the condition of the primary if-statement is the constant false value.
            /// </summary>
            /// <param name="sameIf">The primary and the secondary if-statements nodes.</param>
            /// <param name="model">The instance of SemanticModelAdapter class.</param>
            private static bool IsAlwaysFalseConditionValue(SimilarIf sameIf, SemanticModelAdapter model)
            {
                var condition = sameIf.Primary.Item2.Condition;
                var constantValue = model.GetConstantValue(condition, default);

                if (!constantValue.HasValue)
                {
                    return false;
                }

                var value = constantValue.Value;
                // Only a constant whose text parses as `false` counts, for example `if (false)` or
                // a `const bool` set to false. Non-boolean constants give false here.
                return value != null && bool.TryParse(value.ToString(), out bool parsedValue) && !parsedValue;
            }

            /// <summary>
            /// Walk from current topSyntaxNode to compare if-statements.
            /// </summary>
            /// <param name="sameIfCriteria">The predicate delegate method that takes model
            /// and array of sibling nodes and should return a result of comparison.
            /// </param>
            /// <exception cref="T:ObjectDisposedException">
            /// Thrown if the helper has already been disposed.
            /// </exception>
            internal void Walk(Func<SemanticModelAdapter, SyntaxNode[], Tuple<bool, SimilarIf>> sameIfCriteria = null)
            {
                // The helper walks at most until disposed, and a disposed helper must not be
                // reused.
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(SameIfWalkingHelper));
                }

                if (sameIfCriteria == null)
                {
                    // The default criteria are the only ones `ApplyRule` uses.
                    sameIfCriteria = DefaultSameIfCriteria;
                }

                InternalWalk(_model, _topSyntaxNode, sameIfCriteria);
            }

            /// <summary>
            /// Applies the criteria to the child nodes of the given node and then walks into each child.
            /// </summary>
            /// <param name="model">The instance of SemanticModelAdapter class.</param>
            /// <param name="blockSyntaxNode">The node whose children are checked.</param>
            /// <param name="sameIfCriteria">The criteria of conditions comparison.</param>
            private void InternalWalk(SemanticModelAdapter model, SyntaxNode blockSyntaxNode,
                                      Func<SemanticModelAdapter, SyntaxNode[], Tuple<bool, SimilarIf>> sameIfCriteria)
            {
                var childNodes = blockSyntaxNode.ChildNodes().ToArray();
                // The criteria run on the direct children of every node, not just blocks. Ifs are
                // therefore paired only when they are siblings.
                var result = sameIfCriteria(model, childNodes);

                // The search stops at the first block level with a reportable pair. Otherwise it
                // goes depth-first into children, so at most one pair is recorded per walk, and an
                // outer pair takes priority over inner ones.
                if (result.Item1)
                {
                    SameIfResult = result;
                    return;
                }

                foreach (var childNode in childNodes)
                {
                    InternalWalk(model, childNode, sameIfCriteria);
                }
            }

            /// <summary>
            /// Gets the default criteria of conditions comparison.
            /// </summary>
            private static Func<SemanticModelAdapter, SyntaxNode[], Tuple<bool, SimilarIf>> DefaultSameIfCriteria { get; } =
            (model, sourceNodes) =>
            {
                var ifStatements = GetIfs(sourceNodes);
                var failResult = Tuple.Create(false, SimilarIf.Empty);
                // A level with fewer than two direct if-statements cannot hold a pair.
                if (ifStatements.Length < 2)
                {
                    return failResult;
                }

                var similarResult = SimilarResult.None;
                var res = HaveSimilarIf(model, out similarResult, ifStatements);

                if (similarResult == SimilarResult.SpecialInvocationCondition)
                {
                    int primaryIndex = res.Primary.Item1;
                    int secondaryIndex = res.Secondary.Item1;

                    // `ArraySegment` throws on a negative count, so a pair out of source order
                    // must end here.
                    if (secondaryIndex < primaryIndex)
                        return failResult;

                    // Unlike the general path, this range starts at the primary if itself. That
                    // way an assignment inside its body, such as recomputing the string, also
                    // blocks the report.
                    var range = GetRangeSegment(sourceNodes, primaryIndex, secondaryIndex - primaryIndex);
                    var cond = res.Primary.Item2.Condition;

                    return IsModifiedConditionVariable(model, cond, range)
                        ? failResult
                        : Tuple.Create(true, res);
                }

                // Three cases stop the report here: a condition that is the constant `false`,
                // where the first body never runs; no pair found; and a primary body that does not
                // always return.
                if ((similarResult == SimilarResult.SameCondition &&
                     IsAlwaysFalseConditionValue(res, model)) || res == SimilarIf.Empty || !IsReachableControlFlow(res, model))
                {
                    return failResult;
                }

                // The `+ 1` skips the primary if itself, so the range holds only the statements
                // strictly between the two ifs. For indexes 2 and 5 the range is nodes 3 and 4.
                // Adjacent ifs give an empty range.
                var primaryIndexValue = res.Primary.Item1 + 1;
                var secondaryIndexValue = res.Secondary.Item1;

                // This guards the count passed to `GetRangeSegment` below, which must not be
                // negative.
                if (secondaryIndexValue < primaryIndexValue)
                    return failResult;

                var condition = res.Primary.Item2.Condition;

                if (HasVolatileParticipant(condition, model))
                {
                    return failResult;
                }

                // A condition that calls anything is kept only when every call is known to leave
                // state unchanged. A name containing an excluded word, or a method reported as not
                // immutable, stops the report. An unknown (null) immutability result does not stop
                // it.
                if (TryGetInvocationExpressions(condition, out List<InvocationExpressionSyntax> exprSyntaxList) &&
                    exprSyntaxList.Any(invocExpr => InLegacyList(ExcludedInvocations, invocExpr, model)
                    || model.IsImmutableStateMethod(invocExpr) == false))
                {
                    return failResult;
                }

                var nodesRange = GetRangeSegment(sourceNodes, primaryIndexValue, secondaryIndexValue - primaryIndexValue);

                // The lock and symbol-modification checks need at least one statement between the
                // ifs. The remaining checks also run on an empty range.
                if (nodesRange.Count > 0 && (nodesRange.OfType<LockStatementSyntax>().Any()
                    || IsConditionSymbolsModificated(nodesRange, model, res.Primary.Item2.Condition, res.Secondary.Item2.Condition))
                    || FoundSyncLikeMethodNames(nodesRange, model)
                    || IsPropertyPassToMethod(model, condition, nodesRange)
                    || IsTerminalSymbolPassToMethod(model, condition, nodesRange)
                    || IsAnyRetNewValMethods(model, condition)
                    || HaveJumpControlFlowStatements(nodesRange)
                    || IsModifiedConditionVariable(model, condition, nodesRange))
                {
                    return failResult;
                }

                return Tuple.Create(true, res);
            };
        }

        /// <summary>
        /// This class is used to store indexes and if-statements that are types of Tuple&lt;int, IfStatementSyntax&gt;.
        /// </summary>
        private sealed class SimilarIf
        {
            /// <summary>
            /// Instantiates a SimilerIf class instance.
            /// </summary>
            /// <param name="primary">The primary elements of the SimilarIf class.</param>
            /// <param name="secondary">The secondary elements of the SimilarIf class.</param>
            internal SimilarIf(Tuple<int, IfStatementSyntax> primary, Tuple<int, IfStatementSyntax> secondary)
            {
                Primary = primary;
                Secondary = secondary;
            }

            /// <summary>
            /// Gets or sets the primary elements of the SimilarIf class.
            /// </summary>
            internal Tuple<int, IfStatementSyntax> Primary { get; }

            /// <summary>
            /// Gets or sets the secondary elements of the SimilarIf class.
            /// </summary>
            internal Tuple<int, IfStatementSyntax> Secondary { get; }

            /// <summary>
            /// Gets an empty instance of the SimilarIf class (as null-argument instances value).
            /// </summary>
            internal static SimilarIf Empty { get; } = new SimilarIf(null, null);
        }

        /// <summary>
        /// Diagnostic code constant (V3021).
        /// </summary>
        public const string errorCode = "V3021";

        /// <summary>
        /// Gets a diagnostic code.
        /// </summary>
        public string ErrorCode
        {
            get { return errorCode; }
        }

        /// <summary>
        /// Gets an abstract code analyzer.
        /// </summary>
        public AnalyzerType AnalyzerType
        {
            get { return AnalyzerType.CSharp;}
        }

        /// <summary>
        /// Gets a Common Weakness Enumeration (CWE) identifier.
        /// </summary>
        public uint CWEId => 561;

        /// <summary>
        /// Gets an diagnostic rule level.
        /// </summary>
        public uint Level { get; } = 1;

        /// <summary>
        /// Calls individual logic of the rule for each block of code in the source code.
        /// </summary>
        /// <param name="model">The instance of SemanticModelAdapter class.</param>
        /// <param name="visitInfo">The basic info and members of the visited node.</param>
        /// <param name="node">The block syntax node.</param>
        /// <param name="results">The instance of the AnalysisResults class to output the analysis results.</param>
        public void VisitBlock(SemanticModelAdapter model, VisitInfo visitInfo, BlockSyntax node, AnalysisResults results)
        {
            var resApply = ApplyRule(model, node);
            if (resApply.Item1)
            {
                // Both ifs are passed to the report so it can point at the first check and the
                // repeated one.
                results.AppendError(this,
                    new[] { resApply.Item2.Primary.Item2, resApply.Item2.Secondary.Item2 },
                    AnalyzerResources.V3021Message);
            }
        }

        /// <summary>
        /// Applies the rule to the specified block of code.
        /// </summary>
        /// <param name="model">The analysis model instance.</param>
        /// <param name="block">The source tree node which contains block of code for analyzing.</param>
        private static Tuple<bool, SimilarIf> ApplyRule(SemanticModelAdapter model, SyntaxNode block)
        {
            // For a non-null node `DescendantNodes` is never null, so this only rejects a null
            // block.
            if (block?.DescendantNodes() == null)
                return Tuple.Create(false, SimilarIf.Empty);
            
            // Disposal only marks the helper as used, and any later `Walk` then throws.
            using var helper = new SameIfWalkingHelper(model, block);

            // Walking from this block to find suitable if-instructions sequence
            helper.Walk();

            // `SameIfResult` stays null when no block level produced a pair.
            return helper.SameIfResult == null || !helper.SameIfResult.Item1
                ? Tuple.Create(false, SimilarIf.Empty)
                : helper.SameIfResult;
        }

        /// <summary>
        /// Determines whether or not there are mentions of specific method names such as: enter, tryenter, wait, abort, exit, failfast as part of the provided if-instructions range.
        /// </summary>
        /// <param name="ifRange">The source tree nodes.</param>
        /// <param name="model">The semantic model instance.</param>
        /// <returns>
        /// true if there are one of specific method names found ; otherwise, false.
        /// </returns>
        private static bool FoundSyncLikeMethodNames(IEnumerable<SyntaxNode> ifRange, SemanticModelAdapter model)
        {
            if(ifRange == null)
            {
                return false;
            }

            // The range is materialized once so the several `OfType` passes do not enumerate it
            // again.
            var nodeRange = ifRange as SyntaxNode[] ?? ifRange.ToArray();

            // Only expression statements directly in the range, or directly in a block of a try
            // statement there, are searched. Calls nested deeper, such as inside an if, are not
            // seen.
            var expressions = nodeRange.OfType<ExpressionStatementSyntax>().Concat(
                    nodeRange.OfType<TryStatementSyntax>().SelectMany(syntax => syntax.ChildNodes())
                            .OfType<BlockSyntax>().SelectMany(syntax => syntax.ChildNodes())
                            .OfType<ExpressionStatementSyntax>());

            var memberAccessExpressions = expressions.SelectMany(expressionStatementSyntax => expressionStatementSyntax.DescendantNodes())
                                                     .OfType<MemberAccessExpressionSyntax>();

            var identifierNameSyntaxes = memberAccessExpressions.SelectMany(memberAccessExpressionSyntax => memberAccessExpressionSyntax.ChildNodes()).OfType<IdentifierNameSyntax>();

            // Only identifiers directly under a member access are resolved, such as the `Enter` in
            // `Monitor.Enter`. A bare `Enter()` call is not matched.
            var methodNames = identifierNameSyntaxes.Select(model.GetSymbol)
                                                    .Where(symbol => symbol?.Kind == SymbolKind.Method)
                                                    .Select(symbol => symbol.Name.ToLower());

            // This is a prefix test on the lower-cased name, so `WaitOne`, `EnterReadLock` and
            // `ExitWriteLock` all count as sync-like calls.
            return methodNames.Any(methodName => SpecialFlowControlMethodNames.Any(methodName.StartsWith));
        }

        private static bool IsModifiedConditionVariable(SemanticModelAdapter model, SyntaxNode condition, IEnumerable<SyntaxNode> nodeRange)
        {
            return IsTerminalSymbolModified(model, condition, nodeRange) || IsPropertyModificationFound(model, condition, nodeRange);
        }

        private static bool IsTerminalSymbolModified(SemanticModelAdapter model, SyntaxNode condition, IEnumerable<SyntaxNode> nodeRange)
        {
            var comparer = EqualityComparer<ISymbol>.Default;

            // find terminal symbols
            var symbols = new HashSet<ISymbol>(condition.DescendantNodes()
                                                        .OfType<IdentifierNameSyntax>()
                                                        .Select(model.GetSymbol),
                                               comparer);

            var syntaxNodes = nodeRange.SelectMany(node => node.DescendantNodes()).ToArray();

            var modifiedSymbols = new HashSet<ISymbol>(syntaxNodes.OfType<AssignmentExpressionSyntax>()
                                                                  .Select(syntax => syntax.Left)
                                                                  .OfType<IdentifierNameSyntax>()
                                                                  .Select(model.GetSymbol),
                                                       comparer);

            modifiedSymbols.UnionWith(syntaxNodes.OfType<PrefixUnaryExpressionSyntax>()
                                                 .Where(prefix => prefix.IsPrefixOperation())
                                                 .Select(prefix => prefix.Operand)
                                                 .OfType<IdentifierNameSyntax>()
                                                 .Select(model.GetSymbol));

            modifiedSymbols.UnionWith(syntaxNodes.OfType<PostfixUnaryExpressionSyntax>()
                                                 .Where(postfix => postfix.IsPostfixOperation())
                                                 .Select(postfix => postfix.Operand)
                                                 .OfType<IdentifierNameSyntax>()
                                                 .Select(model.GetSymbol));

            var invocSyntaxMethodsSyntaxes = nodeRange.SelectMany(node => node.DescendantNodes()).OfType<InvocationExpressionSyntax>();

            // A call to any method annotated as modifying external state counts as a change,
            // whatever the condition refers to.
            if (invocSyntaxMethodsSyntaxes.Any(invExpr => model.CheckMethodAnnotation(invExpr, annotation => annotation.IsExternalModification)))
            {
                return true;
            }

            // if the currently analyzed variable is a delegate that is later called, consider it invalid
            if (IsDelegateFound(model, nodeRange))
            {
                return true;
            }

            bool propFound = false;
            foreach (var symbol in symbols)
            {
                // The loop stops at the first condition symbol that is also assigned, incremented
                // or decremented in the range.
                propFound = modifiedSymbols.Contains(symbol);

                if (propFound)
                {
                    break;
                }
            }

            return propFound;
        }

        private static bool IsDelegateFound(SemanticModelAdapter model, IEnumerable<SyntaxNode> nodeRange)
        {
            foreach (var node in nodeRange)
            {
                foreach (var invocationExpression in
                    node.DescendantNodes()
                        .OfType<InvocationExpressionSyntax>())
                {
                    if (model.TryGetSymbol(invocationExpression, out IMethodSymbol invokedMethodSymbol))
                    {
                        // ReSharper disable once InvertIf
                        if (invokedMethodSymbol.MethodKind is MethodKind.DelegateInvoke or
                            MethodKind.LocalFunction)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private static bool IsPropertyModificationFound(SemanticModelAdapter model, SyntaxNode condition, IEnumerable<SyntaxNode> nodeRange)
        {
            var comparer = new ExpressionEqualityComparerImpl(model);

            var properties = new HashSet<MemberAccessExpressionSyntax>(condition.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>(),
                                                                       comparer);

            // check for trivial properties!
            if (properties.Any(p => model.TryGetSymbol(p, out IPropertySymbol s) && TypeUtils.IsTrivialProperty(model, s, false) == false))
            {
                return true;
            }

            var syntaxNodes = nodeRange.SelectMany(node => node.DescendantNodes()).ToArray();

            var modifiedProperties = new HashSet<ExpressionSyntax>(syntaxNodes.OfType<AssignmentExpressionSyntax>()
                                                                              .Select(syntax => syntax.Left)
                                                                              .OfType<MemberAccessExpressionSyntax>(),
                                                                                comparer);

            modifiedProperties.UnionWith(syntaxNodes.OfType<PrefixUnaryExpressionSyntax>()
                                                    .Where(prefix => prefix.IsPrefixOperation())
                                                    .Select(prefix => prefix.Operand)
                                                    .OfType<MemberAccessExpressionSyntax>());

            modifiedProperties.UnionWith(syntaxNodes.OfType<PostfixUnaryExpressionSyntax>()
                                                    .Where(postfix => postfix.IsPostfixOperation())
                                                    .Select(postfix => postfix.Operand)
                                                    .OfType<MemberAccessExpressionSyntax>());

            bool propFound = false;
            foreach (var property in properties)
            {
                // Set membership uses `ExpressionEqualityComparerImpl`, so it needs both a
                // by-value match and the same textual hash.
                propFound = modifiedProperties.Contains(property);

                if (propFound)
                {
                    break;
                }
            }

            return propFound;
        }

        private static bool IsAnyRetNewValMethods(SemanticModelAdapter model, SyntaxNode condition)
        {
            var invocationExpressions = condition.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>();

            // Only a definite `true` counts. A null result from `IsReturnNewValueMethod` lets the
            // pair through.
            return invocationExpressions.Any(ie => model.IsReturnNewValueMethod(ie, overridedMethodReturnNewValProvider: null,
                                                                                    options: ReturnOrStateValueProviderOptions.CheckForImmutability
                                                                                             | ReturnOrStateValueProviderOptions.CheckForPlainOverride) == true);
        }

        private static bool IsPropertyPassToMethod(SemanticModelAdapter model, SyntaxNode condition, IEnumerable<SyntaxNode> nodeRange)
        {
            var comparer = new ExpressionEqualityComparerImpl(model);

            var properties = new HashSet<ExpressionSyntax>(condition.DescendantNodes().OfType<MemberAccessExpressionSyntax>(),
                                                           comparer);

            // Member accesses anywhere inside a call in an expression statement count, including
            // the receiver as well as the arguments.
            var invocArguments = new HashSet<ExpressionSyntax>(nodeRange.OfType<ExpressionStatementSyntax>()
                                                                        .SelectMany(syntax => syntax.DescendantNodes())
                                                                        .OfType<InvocationExpressionSyntax>()
                                                                        .SelectMany(syntax => syntax.DescendantNodesAndSelf())
                                                                        .OfType<MemberAccessExpressionSyntax>(),
                                                               comparer);

            bool propFound = false;
            foreach (var property in properties)
            {
                propFound = invocArguments.Contains(property);

                if (propFound)
                {
                    break;
                }
            }

            return propFound;
        }

        private static bool IsTerminalSymbolPassToMethod(SemanticModelAdapter model, SyntaxNode condition, IEnumerable<SyntaxNode> nodeRange)
        {
            var comparer = EqualityComparer<ISymbol>.Default;

            var symbols = new HashSet<ISymbol>(condition.DescendantNodes()
                                                        .OfType<IdentifierNameSyntax>()
                                                        .Select(model.GetSymbol),
                                               comparer);

            // This includes the called method's own name and its receiver, not only its arguments.
            // So `x.Foo()` counts as passing `x`.
            var invocArgumentsSymbols = new HashSet<ISymbol>(nodeRange.OfType<ExpressionStatementSyntax>()
                                                                      .SelectMany(syntax => syntax.DescendantNodes())
                                                                      .OfType<InvocationExpressionSyntax>()
                                                                      .SelectMany(syntax => syntax.DescendantNodesAndSelf())
                                                                      .OfType<IdentifierNameSyntax>()
                                                                      .Select(model.GetSymbol),
                                                             comparer);

            bool symbolFound = false;
            foreach (var symbol in symbols)
            {
                symbolFound = invocArgumentsSymbols.Contains(symbol);

                if (symbolFound)
                {
                    break;
                }
            }

            return symbolFound;
        }

        private static IList<SyntaxNode> GetRangeSegment(SyntaxNode[] syntaxNodes, int first, int offset)
        {
            // The third argument is a count, not an end index. For a first of 3 and an offset of 2
            // the segment covers nodes 3 and 4.
            return new ArraySegment<SyntaxNode>(syntaxNodes, first, offset);
        }

        /// <summary>
        /// Checks whether the primary if-block has latter compiled code executed or not, due to return value or if-instruction is inside
        /// some anonymous or lambda functions.
        /// </summary>
        /// <param name="similarIf">The primary and the secondary if-statements nodes.</param>
        /// <param name="model">The instance the SemanticModelAdapter class.</param>
        private static bool IsReachableControlFlow(SimilarIf similarIf, SemanticModelAdapter model)
        {
            var body = similarIf.Primary.Item2.Statement;

            var flows = model.AnalyzeControlFlow(body);

            if (flows != null)
            {
                if (!flows.EndPointIsReachable)
                {
                    // The body always leaves the block. It counts as returning only when every
                    // exit point is a `return`. A body ending in `throw`, `break` or `goto` has
                    // extra exit points and is rejected.
                    return flows.ExitPoints.Length == flows.ReturnStatements.Length;
                }

                // A body whose end is reachable can fall through, so the second if still has a
                // purpose.
                return false;
            }

            // With no flow analysis available, the pair is still treated as reachable and the
            // later checks decide.
            return true;
        }

        /// <summary>
        /// Determines whether the specific if-instructions sequence defines simpliest goto usings or self-body.
        /// </summary>
        /// <param name="rangeSiblingNodes">The if-instructions segment consists of source tree nodes.</param>
        private static bool HaveJumpControlFlowStatements(IEnumerable<SyntaxNode> rangeSiblingNodes)
        {
            var rangeSiblingNodesArray = rangeSiblingNodes as SyntaxNode[] ?? rangeSiblingNodes.ToArray();
            // With no statements between the ifs there is nothing that can jump.
            if (rangeSiblingNodesArray.Length == 0)
            {
                return false;
            }

            // Only statements that are direct siblings between the two ifs are checked. A `break`
            // or `return` nested inside another statement in the range does not count here.
            if (rangeSiblingNodesArray.OfType<GotoStatementSyntax>().Any()
                || rangeSiblingNodesArray.OfType<BreakStatementSyntax>().Any()
                || rangeSiblingNodesArray.OfType<ContinueStatementSyntax>().Any())
            {
                return true;
            }

            // An `await` is found only as a direct child of a sibling statement, such as `await
            // x;` written as an expression statement.
            if (rangeSiblingNodesArray.SelectMany(node => node.ChildNodes()).OfType<AwaitExpressionSyntax>().Any()
                || rangeSiblingNodesArray.OfType<DefaultExpressionSyntax>().Any()
                || rangeSiblingNodesArray.OfType<ThrowStatementSyntax>().Any()
                || rangeSiblingNodesArray.OfType<CaseSwitchLabelSyntax>().Any()
                || rangeSiblingNodesArray.OfType<SwitchStatementSyntax>().Any())
            {
                return true;
            }

            return rangeSiblingNodesArray.OfType<ReturnStatementSyntax>().Any();
        }

        /// <summary>
        /// Finds the similar if via customized predicate-compare-logic.
        /// </summary>
        /// <param name="model">The analysis instance.</param>
        /// <param name="compareExprPredicate">The predicate that defines how to compare if-conditions.</param>
        /// <param name="indexIfTuples">The indexes and if-statement tuples.</param>
        private static SimilarIf FindSameIf(SemanticModelAdapter model, Func<SemanticModelAdapter, ExpressionSyntax, ExpressionSyntax, bool> compareExprPredicate,
                                              params Tuple<int, IfStatementSyntax>[] indexIfTuples)
        {
            // Any if without a condition makes the whole set unmatched rather than skipping that
            // one if.
            if (indexIfTuples == null ||
                indexIfTuples.Length <= 1 || indexIfTuples.Any(ifTuple => ifTuple.Item2?.Condition == null))
            {
                return SimilarIf.Empty;
            }

            // With exactly two ifs the result is the same as the loop below. This is the single
            // comparison done directly.
            if (indexIfTuples.Length == 2)
            {
                var firstIf = indexIfTuples[0].Item2;
                var secondIf = indexIfTuples[1].Item2;

                if (!compareExprPredicate(model, firstIf.Condition, secondIf.Condition))
                {
                    return SimilarIf.Empty;
                }

                return new SimilarIf(indexIfTuples[0], indexIfTuples[1]);
            }

            // Pairs are tried in source order, so the first hit uses the earliest primary and its
            // nearest matching secondary.
            for (int jndex1 = 0; jndex1 < indexIfTuples.Length - 1; jndex1++)
            {
                for (int jndex2 = jndex1 + 1; jndex2 < indexIfTuples.Length; jndex2++)
                {
                    var firstIf = indexIfTuples[jndex1].Item2;
                    var secondIf = indexIfTuples[jndex2].Item2;

                    if (compareExprPredicate(model, firstIf.Condition, secondIf.Condition))
                    {
                        return new SimilarIf(indexIfTuples[jndex1], indexIfTuples[jndex2]);
                    }
                }
            }

            return SimilarIf.Empty;
        }

        /// <summary>
        /// This method tries to find similar if-condition to analyze particular case - when the first if-statement contains and assigns to a variable as a result of compare;
        /// while the second if-instruction contains the similar original expression-body.
        /// </summary>
        /// <param name="model">The instance of SemanticModelAdapter class.</param>
        /// <param name="hasTrapped">Pass the reference type value which will contain an indicator value if true the compare-expression has found. </param>
        /// <param name="ifNodes">The array which presents if-instructions sequence.</param>
        private static Tuple<int, int> FindSimilarIf(SemanticModelAdapter model, out bool hasTrapped,
                                                       params Tuple<int, IfStatementSyntax>[] ifNodes)
        {
            var conditions = new ConditionEntity[ifNodes.Length];
            for (int jndex = 0; jndex < ifNodes.Length; jndex++)
            {
                conditions[jndex] = new ConditionEntity(ifNodes[jndex].Item2.Condition);
            }

            int predicateIndex = -1;
            int targetIndex = -1;
            bool captured = false;
            // This looks for an earlier condition whose leading `||` operands repeat all operands
            // of a later one. For `if (a || b)` followed by `if (a)`, the first has 1 token and 2
            // elements, the second has 0 and 1, and `a` matches, giving the pair (0, 1).
            for (int outerIndex = 0; outerIndex < conditions.Length - 1; outerIndex++)
            {
                var firstIfCondition = conditions[outerIndex];
                var firstConditionElements = firstIfCondition.ConditionElements;
                var firstLogicalTokens = firstIfCondition.LogicalTokens;

                for (int innerIndex = outerIndex + 1; innerIndex < conditions.Length; innerIndex++)
                {
                    var secondIfCondition = conditions[innerIndex];
                    var secondConditionElements = secondIfCondition.ConditionElements;
                    var secondLogicalTokens = secondIfCondition.LogicalTokens;

                    // The primary must have strictly more `||` tokens than the secondary.
                    // Equal-length conditions are left to `FindSameIf`.
                    if (firstLogicalTokens.Length <= secondLogicalTokens.Length)
                    {
                        continue;
                    }

                    var allMatchTokens = true;
                    // Only the first N token kinds are compared, where N is the secondary's token
                    // count. Any extra tokens of the primary are ignored.
                    for (int jndex = 0; jndex < secondLogicalTokens.Length; jndex++)
                    {
                        // logical token isn't equivalent
                        if (!firstLogicalTokens[jndex].IsKind(secondLogicalTokens[jndex].Kind()))
                        {
                            allMatchTokens = false;
                            break;
                        }
                    }

                    // The primary also needs strictly more elements, so the secondary can be a
                    // proper prefix of it.
                    if (!allMatchTokens || firstConditionElements.Length <= secondConditionElements.Length)
                    {
                        continue;
                    }

                    var matchAll = true;
                    // Elements are matched position by position, so `b || a` is not absorbed by `a
                    // || b || c`.
                    for (int jndex = 0; jndex < secondConditionElements.Length; jndex++)
                    {
                        // comparer nodes isn't equivalent
                        if (firstConditionElements[jndex] is not ExpressionSyntax leftExpr || 
                            secondConditionElements[jndex] is not ExpressionSyntax rightExpr)
                        {
                            matchAll = false;
                            break;
                        }

                        if (SyntaxNodeUtils.CompareExpressions(model, leftExpr, rightExpr,
                                SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways) == false)
                        {
                            matchAll = false;
                            break;
                        }
                    }

                    if (matchAll == true)
                    {
                        predicateIndex = outerIndex;
                        targetIndex = innerIndex;
                        captured = true;

                        // Stops at the first match. The primary is the lowest index, and the
                        // secondary is the nearest later condition that fits.
                        break;
                    }
                }

                if (captured)
                {
                    break;
                }
            }

            hasTrapped = captured;
            return Tuple.Create(predicateIndex, targetIndex);
        }

        /// <summary>
        /// Finds the special case-conditions when the first "if" condition provides the full snippet of the second "if" condition.
        /// But in this case the second if-block uses the result, calculated from the condition in the first if-block.
        /// For example: condition in the primary if-block verifies a string variable is null or whitespace string.
        /// While the condition in the second if-block verifies the same string variable on null or empty.
        /// </summary>
        /// <param name="captured">Determines whether the special case is found or not.</param>
        /// <param name="ifNodes">The array containing if-statements segment.</param>
        private static Tuple<int, int> FindSpecialCase(out bool captured, params Tuple<int, IfStatementSyntax>[] ifNodes)
        {
            int firstIndex = -1;
            int secondIndex = -1;

            for (int jndex = 0; jndex < ifNodes.Length; jndex++)
            {
                if (string.Equals((ifNodes[jndex].Item2.Condition as InvocationExpressionSyntax)?.Expression is
                                    MemberAccessExpressionSyntax memberAccessExpr ? memberAccessExpr.Name?.Identifier.ValueText : null, "IsNullOrWhiteSpace"))
                {
                    firstIndex = jndex;
                    break;
                }
            }

            // The `IsNullOrWhiteSpace` if must not be the last one, since an `IsNullOrEmpty` if
            // has to follow it.
            if (firstIndex != -1 && firstIndex < ifNodes.Length - 1)
            {
                for (int jndex = firstIndex + 1; jndex < ifNodes.Length; jndex++)
                {
                    if (string.Equals((ifNodes[jndex].Item2.Condition as InvocationExpressionSyntax)?.Expression is
                                        MemberAccessExpressionSyntax memberAccessExpr ? memberAccessExpr.Name?.Identifier.ValueText : null, "IsNullOrEmpty"))
                    {
                        secondIndex = jndex;
                        break;
                    }
                }

                captured = secondIndex != -1;
                if (captured == true)
                {
                    var firstNodeTuple = ifNodes[firstIndex];
                    var secondNodeTuple = ifNodes[secondIndex];

                    // The identifier sets leave out the method name itself, so only the arguments
                    // and the receiver type name are compared. For `string.IsNullOrWhiteSpace(s)`
                    // and `string.IsNullOrEmpty(s)` both sets are `{s}`, because `string` is a
                    // keyword and not an identifier.
                    var setIf1Typed = new HashSet<string>(firstNodeTuple.Item2.Condition.DescendantNodes()
                                                                        .OfType<IdentifierNameSyntax>()
                                                                        .Select(syntax => syntax.Identifier.ToString())
                                                                        .Where(identName => identName != "IsNullOrWhiteSpace"));

                    var setIf2Typed = new HashSet<string>(secondNodeTuple.Item2.Condition.DescendantNodes()
                                                                         .OfType<IdentifierNameSyntax>()
                                                                         .Select(syntax => syntax.Identifier.ToString())
                                                                         .Where(identName => identName != "IsNullOrEmpty"));

                    // Both calls must refer to exactly the same names. A different argument clears
                    // the capture even though the indexes are still returned.
                    captured = setIf1Typed.SetEquals(setIf2Typed);
                }

                return Tuple.Create(firstIndex, secondIndex);
            }

            // Without a leading `IsNullOrWhiteSpace` if, `firstIndex` is -1 or the last index, and
            // no pair is possible.
            captured = false;
            return Tuple.Create(firstIndex, secondIndex);
        }

        /// <summary>
        /// Fetches the indexes if the if-instructions segment found.
        /// </summary>
        /// <param name="sourceNodes">The block source syntax tree nodes.</param>
        /// <returns>
        /// The tuple array type if the if-instructions is exsist.
        /// </returns>
        private static Tuple<int, IfStatementSyntax>[] GetIfs(IEnumerable<SyntaxNode> sourceNodes)
        {
            // Each if keeps its index among all sibling nodes, not among ifs, so the indexes can
            // be used directly to slice `sourceNodes`.
            return sourceNodes.Select((nodeValue, nodeIndex) => Tuple.Create(nodeIndex, nodeValue))
                              .Select(nodeTuple => new
                              {
                                  nodeTuple,
                                  ifStatementSyntax = nodeTuple.Item2 as IfStatementSyntax
                              })
                              .Where(a => a.ifStatementSyntax != null)
                              .Select(a => Tuple.Create(a.nodeTuple.Item1, a.ifStatementSyntax))
                              .ToArray();
        }

        /// <summary>
        /// Finds the similar if-conditions from the predefined compare predicate.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="similarResult">The condition value of the similar if-statements.</param>
        /// <param name="ifNodes">The if-instructions tuple array.</param>
        private static SimilarIf HaveSimilarIf(SemanticModelAdapter model, out SimilarResult similarResult,
                                               params Tuple<int, IfStatementSyntax>[] ifNodes)
        {
            // An exact (by-value) match is tried first. Prefix absorption comes next, then the
            // `IsNullOrWhiteSpace`/`IsNullOrEmpty` pair, and the first kind that matches decides
            // the `SimilarResult`.
            var sameIf = FindSameIf(model, (modelAdapter, firstExpr, secondExpr) =>
                                                SyntaxNodeUtils.CompareExpressions(modelAdapter, firstExpr, secondExpr,
                                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue |
                                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareEnumsByValue |
                                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareConstByValue |
                                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue |
                                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest |
                                                    SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile), ifNodes);

            if (sameIf != SimilarIf.Empty)
            {
                similarResult = SimilarResult.SameCondition;

                return sameIf;
            }

            bool trapped;
            var res = FindSimilarIf(model, out trapped, ifNodes);

            if (trapped == true)
            {
                similarResult = SimilarResult.AbsorbingCondition;

                return new SimilarIf(ifNodes[res.Item1], ifNodes[res.Item2]);
            }

            bool captured;
            var specialCaseResult = FindSpecialCase(out captured, ifNodes);

            // The out value is set on every path, including `None` when nothing matched.
            similarResult = captured == true ? SimilarResult.SpecialInvocationCondition : SimilarResult.None;

            if (captured == false)
                return SimilarIf.Empty;

            return new SimilarIf(ifNodes[specialCaseResult.Item1], ifNodes[specialCaseResult.Item2]);
        }

        /// <summary>
        /// Determines whether the if-body has provided with invocation expression or not.
        /// </summary>
        /// <param name="anExpression">The if-condition expression.</param>
        /// <param name="invocationExpressions">The expression syntax nodes that declared in the if-condition expression.</param>
        private static bool TryGetInvocationExpressions(ExpressionSyntax anExpression, out List<InvocationExpressionSyntax> invocationExpressions)
        {
            // An expression that is itself a call is included, such as `if (Check())`.
            invocationExpressions = anExpression.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>().ToList();
            return invocationExpressions.Any();
        }

        /// <summary>
        /// Determines whether the if-condition expression contains volatile fields.
        /// </summary>
        /// <param name="anExpression">The if-condition expression.</param>
        /// <param name="model">The source method analysis model.</param>
        private static bool HasVolatileParticipant(SyntaxNode anExpression, SemanticModelAdapter model)
        {
            // Every descendant node is resolved, so a volatile field reached through a member
            // access is caught too.
            var symbols = anExpression.DescendantNodesAndSelf().ToArray().Select(model.GetSymbol);
            return symbols.OfType<IFieldSymbol>().Any(fieldSymbol => fieldSymbol.IsVolatile);
        }

        private static bool IsConditionSymbolsModificated(IList<SyntaxNode> ifRange, SemanticModelAdapter model, 
            ExpressionSyntax sameIf1Expr, ExpressionSyntax sameIf2Expr)
        {
            var ifExprs = model.GetMemberNodes(sameIf1Expr,
                SyntaxNodeUtils.FindMemberOptions.Self
                | SyntaxNodeUtils.FindMemberOptions.AlwaysParseArguments)
                .ToList();
            
            var result = ifRange.Any(block =>
            {
                // `AnalyzeUsageValueInBlock` returning null is negated to true. So an expression
                // whose write status cannot be determined counts as modified.
                return ifExprs.Any(a => !(model.AnalyzeUsageValueInBlock(a, block, out _,
                    SyntaxNodeUtils.UsageAnalysisOptions.WriteValue
                    | SyntaxNodeUtils.UsageAnalysisOptions.IsNullImmutableEquivalentFalse
                    | SyntaxNodeUtils.UsageAnalysisOptions.UsageVariableValueInfo) ?? false));
            });

            // This is a second pass that runs only when no direct write was found. It looks for
            // changes to values the condition depends on indirectly.
            if (!result)
            {
                var depencies = DeclarationInfoUtils.GetAllExpressionDependenciesInfo(sameIf1Expr, model);

                var declInfo = DeclarationInfoUtils.GetInfoOfContainingDeclaration(sameIf1Expr, model);

                foreach (var changePositionsOfDependency in declInfo.ChangePositionsOfDependencies)
                {
                    if (!depencies.ContainsKey(changePositionsOfDependency.Key))
                    {
                        continue;
                    }

                    foreach (var dependencyExpr in changePositionsOfDependency.Value)
                    {
                        // Only changes flagged as a possible reassignment, and touching variables
                        // the condition actually depends on, are considered.
                        if ((dependencyExpr.Item3 & ValueChangeFlags.PotentialReassignment) == 0
                            || !DeclarationInfoUtils.HasVarsInDependencies(changePositionsOfDependency.Key, dependencyExpr.Item2, depencies))
                        {
                            continue;
                        }

                        var node = dependencyExpr.Item1.GetSyntax();

                        // Changes before the first condition already held when it was tested.
                        if (node.Span.Start < sameIf1Expr.Span.Start)
                        {
                            continue;
                        }

                        // Changes at or after the end of the second condition cannot affect the
                        // second test.
                        if (node.Span.End >= sameIf2Expr.Span.End)
                        {
                            continue;
                        }

                        result = true;
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// `AbsorbingCondition` means the later condition is a leading `||` prefix of the earlier
        /// one. `SpecialInvocationCondition` means the `IsNullOrWhiteSpace` then `IsNullOrEmpty`
        /// pair.
        /// </summary>
        private enum SimilarResult
        {
            None,
            SameCondition,
            AbsorbingCondition,
            SpecialInvocationCondition
        }

        private sealed class ExpressionEqualityComparerImpl : IEqualityComparer<ExpressionSyntax>
        {
            private readonly SemanticModelAdapter _model;

            public ExpressionEqualityComparerImpl(SemanticModelAdapter model)
            {
                _model = model;
            }

            public bool Equals(ExpressionSyntax expr1, ExpressionSyntax expr2)
            {
                return SyntaxNodeUtils.CompareExpressions(_model, expr1, expr2, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);
            }

            public int GetHashCode(ExpressionSyntax exprObj)
            {
                // The hash comes from the expression text, so only textually equal expressions
                // land in the same bucket for comparison.
                return exprObj.ToString().GetHashCode();
            }
        }

        private sealed class ConditionEntity
        {
            /// <summary>
            /// Splitting stops at `||` only, so an `&amp;&amp;` operand stays whole as one element.
            /// </summary>
            private static readonly Func<SyntaxNode, bool> StopNodeFunction = node => node.IsKind(SyntaxKind.LogicalOrExpression);
            private static readonly Func<SyntaxToken, bool> StopTokenFunction = token => token.IsKind(SyntaxKind.BarBarToken);

            public ConditionEntity(SyntaxNode condition)
            {
                // The predicate only lets the walk descend into `||` nodes, and the `Where` then
                // drops those nodes. What remains is the root, if it has no top-level `||`, or the
                // operands of the `||` chain. For `(a || b) || c` the elements are `[a, b, c]` in
                // source order.
                ConditionElements = condition.DescendantNodesAndSelf(node => StopNodeFunction(node)).Where(node => !StopNodeFunction(node)).ToArray();
                // This counts every `||` token anywhere in the condition, including ones nested
                // inside calls or parentheses. So `LogicalTokens` can be longer than
                // `ConditionElements` minus one.
                LogicalTokens = condition.DescendantTokens().Where(token => StopTokenFunction(token)).ToArray();
            }

            public SyntaxNode[] ConditionElements { get; }

            public SyntaxToken[] LogicalTokens { get; }
        }
    }
}
