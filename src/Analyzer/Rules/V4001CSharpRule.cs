/*
 * Finds boxing conversions, where a value-typed expression becomes a reference, inside code the
 * base class treats as frequently executed, and reports them with a severity that grows with how
 * often the boxing is expected to run. Each visit hook detects one syntactic form and records a
 * BoxingEvent through AppendIssue into the shared RuleIssues collection. ApplyRule then sums the
 * local frequencies of those events, split by whether IsBaseType() holds for the boxed type, and
 * reports the three most frequent sites in source order. ApplyRuleInterprocedurally does the same
 * for events reached through a call, constructor call or property access, weighting each event by
 * that node's frequency and naming the callee in the message.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using SpecificUtils = BelraVex.ObmeRix.Core.Utils.BoxingUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V4001CSharpRule : FrequentlyExecutedCodeRuleBase<BoxingEvent>, ISingleErrorCodeRule
    {
        public string ErrorCode { get => "V4001"; }
        
        /// <summary>
        /// Fixed level exposed by the rule; the level attached to each reported error is computed
        /// separately by TryGetLevel.
        /// </summary>
        public uint Level => 3U;

        public uint CWEId => 1235U;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Catches declarations such as `object o = 5;`, where the declared type is a reference
        /// type and a declarator's initializer is a value type.
        /// </summary>
        protected override void VisitVariableDeclarationIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            VariableDeclarationSyntax node,
            AnalysisResults results)
        {
            // Comparing with `!= true` also exits when the declared type cannot be resolved, since
            // a null symbol yields null rather than false.
            if (model.GetTypeSymbol(node.Type)?.IsReferenceType != true)
            {
                return;
            }

            foreach (VariableDeclaratorSyntax var in node.Variables)
            {
                ExpressionSyntax? initializer = var.Initializer?.Value;

                var initializerType = model.GetTypeSymbol(initializer);

                // The issue is anchored on the whole declaration, so `object a = 1, b = 2;` adds
                // two events on the same node.
                if (initializerType is not null && initializerType.IsValueType)
                {
                    AppendIssue(node, initializerType, model);
                }
            }
        }

        /// <summary>
        /// Every visit hook funnels through here, so each event carries the frequency
        /// EstimateFrequency gives for its own node rather than for the enclosing method.
        /// </summary>
        private void AppendIssue(
            SyntaxNode node,
            ITypeSymbol boxedNodeType,
            SemanticModelAdapter model) =>
            RuleIssues.Add(
                new BoxingEvent(
                    node,
                    EstimateFrequency(node, model),
                    boxedNodeType
                )
            );

        protected override void VisitObjectCreationExpressionIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node,
            AnalysisResults results) =>
            ProcessObjectCreation(model, visitInfo, node, results);

        protected override void VisitImplicitObjectCreationExpressionIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ImplicitObjectCreationExpressionSyntax node,
            AnalysisResults results) =>
            ProcessObjectCreation(model, visitInfo, node, results);

        /// <summary>
        /// Shared by explicit `new T(...)` and target-typed `new(...)` so both forms are analysed
        /// identically.
        /// </summary>
        private void ProcessObjectCreation(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            BaseObjectCreationExpressionSyntax node,
            AnalysisResults results)
        {
            // Without a resolved constructor there is no parameter list to compare the arguments
            // against, so the node is skipped.
            if (model.GetSymbol(node) is not IMethodSymbol constructorSymbol
             || constructorSymbol.ContainingType is null)
            {
                return;
            }

            // The helper yields pairs of an argument expression and the type boxed there; each
            // issue is anchored at that argument, not at the whole creation.
            var nodesAndBoxedTypes = SpecificUtils.EnumerateArgumentsWhereOptimizableBoxingIsPerformed(
                                node,
                                constructorSymbol,
                                model);

            foreach (var (expression, boxedType) in nodesAndBoxedTypes)
            {
                AppendIssue(expression, boxedType, model);
            }
        }

        protected override void VisitInvocationExpressionIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results)
        {
            // Unlike the constructor path, an unresolved invocation is not filtered here; the
            // possibly null symbol is passed straight to the helper.
            var invokedMethodSymbol = model.GetSymbol(node) as IMethodSymbol;

            var nodesAndBoxedTypes = SpecificUtils.EnumerateArgumentsWhereOptimizableBoxingIsPerformed(
                                node,
                                invokedMethodSymbol,
                                model);

            foreach (var (expression, boxedType) in nodesAndBoxedTypes)
            {
                AppendIssue(expression, boxedType, model);
            }
        }

        /// <summary>
        /// Builds one error whose first location is the call site, followed by the boxing sites
        /// reached through it; the capacity leaves room for that extra call node.
        /// </summary>
        private void AppendInterprocError(
            AnalysisResults results,
            SyntaxNode call,
            uint level,
            List<SyntaxNode> boxingIssues,
            string calledName,
            string calledWord)
        {
            var locations = new List<SyntaxNode>(boxingIssues.Count + 1) { call };
            locations.AddRange(boxingIssues);

            // The short message only needs the kind of call, while the verbose one names the
            // origin method, the callee and that same word.
            results.AppendError(
                this,
                locations,
                string.Format(
                    AnalyzerResources.V4001MessageInterproc,
                    calledWord),
                string.Format(
                    AnalyzerResources.V4001MessageInterprocVerbose,
                    OriginFrequentlyCalledMethod.Identifier.Text,
                    calledName,
                    calledWord),
                level,
                verbMsgFormatString: AnalyzerResources.V4001MessageInterprocVerbose);
        }

        /// <summary>
        /// Whether the assignment boxes is decided entirely by the shared helper from both operand
        /// types; the right-hand type is recorded as the boxed type.
        /// </summary>
        protected override void VisitAssignmentExpressionIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results)
        {
            var leftType = model.GetTypeSymbol(node.Left);
            var rightType = model.GetTypeSymbol(node.Right);

            bool isOptimizableBoxing = SpecificUtils.IsOptimizableBoxingPerformedOnAssignment(
                node,
                leftType,
                rightType,
                model);

            if (isOptimizableBoxing)
            {
                AppendIssue(node, rightType!, model);
            }
        }

        protected override void VisitBinaryExpressionIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            BinaryExpressionSyntax node,
            AnalysisResults results)
        {
            // Only `value as T` is handled here; other binary operators do not box through this
            // form.
            if (!node.IsKind(SyntaxKind.AsExpression)) return;
            var leftType = model.GetTypeSymbol(node.Left);
            var rightType = model.GetTypeSymbol(node.Right);

            // For example `count as IComparable` with an int `count` has a value-typed left side
            // and a reference-typed right side and is reported.
            if (leftType is not null
                && leftType.IsValueType
                && rightType is not null
                && rightType.IsReferenceType)
            {
                AppendIssue(node, leftType, model);
            }
        }

        protected override void VisitInterpolatedStringExpressionIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InterpolatedStringExpressionSyntax node,
            AnalysisResults results)
        {
            int i = 1;

            var interpolations = node.Contents.OfType<InterpolationSyntax>();

            // Only interpolation holes are inspected; literal text parts of the string are ignored
            // by the OfType filter.
            foreach (var interpolation in interpolations)
            {
                var expressionType = model.GetTypeSymbol(interpolation.Expression);

                if (expressionType is not null
                    && expressionType.IsValueType)
                {
                    AppendIssue(interpolation.Expression, expressionType, model);
                    // Returning after the first hit means `$"{a}{b}"` with two int holes yields a
                    // single event, on `a`.
                    return;
                }

                i++;
            }
        }

        protected override void VisitCastExpressionIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            CastExpressionSyntax node,
            AnalysisResults results)
        {
            var exprType = model.GetTypeSymbol(node.Expression);
            // For example `(object)x` with an int `x` matches; casts between two value types or
            // two reference types do not.
            if (model.GetTypeSymbol(node.Type) is { IsReferenceType: true } && exprType is { IsValueType: true })
            {
                AppendIssue(node, exprType, model);
            }
        }

        protected override void VisitIsPatternExpressionIfFrequent(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            IsPatternExpressionSyntax node,
            AnalysisResults results)
        {
            var exprType = model.GetTypeSymbol(node.Expression);
            if (exprType is not null && exprType.IsValueType)
            {
                // Only declaration patterns such as `x is IComparable c` are considered; type,
                // constant and other patterns are not checked.
                if (node.Pattern is DeclarationPatternSyntax declaration)
                {
                    if (model.GetTypeSymbol(declaration.Type) is { IsReferenceType: true })
                    {
                        AppendIssue(node, exprType, model);
                    }
                }
            }
        }

        protected override void ApplyRuleInterprocedurally(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AnalysisResults results)
        {
            // Each entry pairs a call, creation or property node with the events reached through
            // it and the estimated frequency of that node.
            foreach (var nodeEvents in NodesWithInterproceduralEvents)
            {
                // Totals are reset per node, so each node is judged and reported on its own.
                float estimatedBaseTypeBoxing = 0;
                float estimatedNonBaseTypeBoxing = 0;

                var events = nodeEvents.Events.OfType<BoxingEvent>();
                foreach (var ev in events)
                {
                    if (ev.BoxedType.IsBaseType())
                    {
                        // Weighting multiplies the event's frequency by the node's, e.g. an event
                        // at 0.5 reached through a node at 4 contributes 2.
                        estimatedBaseTypeBoxing += ev.GlobalEventFrequency * nodeEvents.InterproceduralNodeFrequency;
                    }
                    else
                    {
                        estimatedNonBaseTypeBoxing += ev.GlobalEventFrequency * nodeEvents.InterproceduralNodeFrequency;
                    }
                }

                uint level;
                if (TryGetLevel(estimatedNonBaseTypeBoxing, estimatedBaseTypeBoxing, out level))
                {
                    // The three heaviest events are picked first and then re-sorted by span, so
                    // the reported locations appear in source order.
                    var locations = events
                        .OrderByDescending(ev => ev.GlobalEventFrequency * nodeEvents.InterproceduralNodeFrequency)
                        .Take(3)
                        .OrderBy(ev => ev.Site.Span)
                        .Select(ev => ev.Site).ToList();

                    if (locations.Count != 0)
                    {
                        // Produces the wording and callee name for the message, e.g. "call" with
                        // the invocation text.
                        this.ObtainMessageWords(out var calledWord, out var calledName, nodeEvents.InterproceduralNode, model);
                        AppendInterprocError(results, nodeEvents.InterproceduralNode, level, locations, calledName, calledWord);
                    }
                }
            }
        }

        /// <summary>
        /// Handles events recorded directly in the frequently executed method, using their
        /// unweighted local frequencies.
        /// </summary>
        protected override void ApplyRule(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AnalysisResults results)
        {

            float estimatedBaseTypeBoxing = 0;
            float estimatedNonBaseTypeBoxing = 0;

            foreach (var boxingEvent in this.RuleIssues)
            {
                if (boxingEvent.BoxedType.IsBaseType())
                {
                    estimatedBaseTypeBoxing += boxingEvent.LocalEventFrequency;
                }
                else
                {
                    estimatedNonBaseTypeBoxing += boxingEvent.LocalEventFrequency;
                }
            }

            if (TryGetLevel(estimatedNonBaseTypeBoxing, estimatedBaseTypeBoxing, out var level))
            {
                // Same selection as the interprocedural path: top three by frequency, then ordered
                // by position in the source.
                var issuesOrdered = 
                    RuleIssues.OrderByDescending(ev => ev.LocalEventFrequency)
                              .Take(3)
                              .OrderBy(ev => ev.Site.Span)
                              .Select(ev => ev.Site).ToList();

                // Guards against reporting an error that would have no locations when RuleIssues
                // is empty.
                if (issuesOrdered.Count == 0)
                {
                    return;
                }

                var locations = new List<SyntaxNode>(issuesOrdered.Count + 1);
                locations.AddRange(issuesOrdered);

                // The verbose message names the frequently called method in which the boxing was
                // found.
                this.AppendError(
                    OriginFrequentlyCalledMethod.Identifier.ToString(),
                    locations,
                    level,
                    results
                );
            }
        }

        /// <summary>
        /// Returns false when the frequencies are too low to report; level 0 signals that case
        /// internally.
        /// </summary>
        private bool TryGetLevel(float estimatedNonBaseTypeBoxing, float estimatedBaseTypeBoxing, out uint level)
        {
            // if this is low-priority frequency, just skip this
            level = 0U;

            // Non-base-type boxing below 0.1 falls back to the base-type total: above 3 gives
            // level 2, from 0.25 to 3 gives level 3, and under 0.25 reports nothing, e.g. 0.05 and
            // 2 give level 3.
            if (estimatedNonBaseTypeBoxing < 0.1f)
            {
                if (estimatedBaseTypeBoxing > 3)
                {
                    level = 2U;
                }
                else if (estimatedBaseTypeBoxing >= 0.25f)
                {
                    level = 3U;
                }
            }
            else
            {
                // Any non-base-type boxing from 0.1 up gives at least level 2, and above 1.0 gives
                // level 1, e.g. 0.5 gives 2 and 1.5 gives 1, whatever the base-type total is.
                level = 2U;

                if (estimatedNonBaseTypeBoxing > 1.0f)
                {
                    level = 1U;
                }
            }

            return level != 0;
        }

        /// <summary>
        /// Reports the intraprocedural case; only the verbose message is formatted, with the method
        /// name.
        /// </summary>
        private void AppendError(string methodName,
                                 List<SyntaxNode> nodes,
                                 uint level,
                                 AnalysisResults results)
        {
            results.AppendError(
                this,
                nodes,
                AnalyzerResources.V4001Message,
                string.Format(
                    AnalyzerResources.V4001MessageVerbose,
                    methodName),
                level,
                verbMsgFormatString: AnalyzerResources.V4001MessageVerbose);
        }

        /// <summary>
        /// Limits the events the base class gathers for this rule to boxing events.
        /// </summary>
        protected override bool IsAppropriateEvent(IEvent @event, SemanticModelAdapter model) =>
            @event is BoxingEvent;

        /// <summary>
        /// Chooses the message word and callee name: invocations, then object creations, and any
        /// other node is treated as a property access.
        /// </summary>
        private void ObtainMessageWords(
            out string calledWord,
            out string calledName,
            SyntaxNode interprocNode,
            SemanticModelAdapter model)
        {
            if (interprocNode is InvocationExpressionSyntax invocation)
            {
                calledWord = "call";
                calledName = invocation.GetNormalizedText();
                return;
            }
            if (interprocNode is BaseObjectCreationExpressionSyntax creation)
            {
                calledWord = "constructor call";
                // For a resolved constructor the containing type's name is used, e.g. `new
                // List<int>(...)` gives "List"; otherwise the creation's normalized text is used.
                if (model.TryGetSymbol<ISymbol>(creation, out var typeSymbol) && typeSymbol.ContainingType is not null)
                {
                    calledName = typeSymbol.ContainingType.Name;
                    return;
                }

                calledName = creation.GetNormalizedText();
                return;
            }
            calledWord = "property access";
            // When no property symbol resolves, the normalized source text of the node stands in
            // as the name.
            if (model.TryGetSymbol(interprocNode, out IPropertySymbol propertySymbol))
            {
                calledName = propertySymbol.Name;
                return;
            }
            calledName = interprocNode.GetNormalizedText();
        }
    }
}
