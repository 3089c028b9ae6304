/*
 * Finds a UnityEngine Awaitable value, keyed by where it originates, that is awaited more than
 * once along one execution path inside a method or local function body, and reports each case as
 * V3209. Visiting a body block clears the shared dictionary and subscribes a handler that fires
 * after the block's subtree has been visited. Await expressions inside the body add direct events.
 * Invocations, object creations and property assignments add interprocedural events for arguments
 * whose values carry an awaited-awaitable annotation. The handler then splits each origin's events
 * by execution flow and reports the repeated ones in chunks.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using PVSAnalyzer = BelraVex.ObmeRix.Analyzer;

using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3209CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule,
        IVisitImplicitObjectCreationExpressionRule, IVisitAwaitExpressionRule,
        IVisitAssignmentExpressionRule, IVisitBlockRule
    {
        /// <summary>
        /// Describes one await of a tracked value. Site is the await expression.
        /// InterproceduralNode is the argument expression through which the value reached a callee
        /// that awaited it, or null for a direct await in the body.
        /// </summary>
        private class AwaitedAwaitableEvent
        {
            public AwaitExpressionSyntax Site;
            public SyntaxNode? InterproceduralNode;
        }

        /// <summary>
        /// Keyed by the origin site of the awaitable value, so awaits of the same object from
        /// different places land in one list. All visits share it, and it is emptied at each body
        /// block.
        /// </summary>
        private Dictionary<SyntaxNode, List<AwaitedAwaitableEvent>> _awaitableObjectsAndRelevantAwaitedEvents
            = new(); 

        public void VisitBlock(SemanticModelAdapter model, VisitInfo visitInfo, BlockSyntax node,
            AnalysisResults results)
            => ApplyRule(node, model, visitInfo, results);

        public void VisitAwaitExpression(SemanticModelAdapter model, VisitInfo visitInfo, AwaitExpressionSyntax node,
            AnalysisResults results)
        {
            // Parentheses, casts and as are stripped, so await (x as Awaitable) is matched against
            // x itself.
            var expression = node.Expression.SkipParenthesizeCastAndAs<ExpressionSyntax>();
            var type = model.GetTypeSymbol(expression);
            // Matches the type or any base type named Awaitable whose namespace string is
            // UnityEngine, so subclasses of Awaitable are tracked too.
            if (type is not null && type.GetAllBaseTypesAndSelf().Any(baseType =>
                baseType.Name == "Awaitable" &&
                SymbolNameCache.GetCachedSymbolString(baseType.ContainingNamespace) == "UnityEngine"))
            {
                var expressionValue =
                    VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, expression);
                var originAnn = expressionValue?.FindAnnotation(OriginType.Value);
                if (originAnn != null)
                {
                    var evt = new AwaitedAwaitableEvent { 
                        Site = node,
                    };
                    if (!_awaitableObjectsAndRelevantAwaitedEvents.ContainsKey(originAnn.Site))
                        _awaitableObjectsAndRelevantAwaitedEvents.Add(originAnn.Site, new());
                    // Direct awaits are capped at 100 per origin; any further ones are dropped.
                    if (_awaitableObjectsAndRelevantAwaitedEvents[originAnn.Site].Count < 100)
                        _awaitableObjectsAndRelevantAwaitedEvents[originAnn.Site].Add(evt);
                }
            }
        }

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results)
        { 
            CollectInterproceduralEvents(node, model, visitInfo, results);
        }


        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node,
            AnalysisResults results)
        {
            ProcessObjCreation(model, visitInfo, node, results);
        } 

        public void VisitImplicitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            ImplicitObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            ProcessObjCreation(model, visitInfo, node, results);
        }

        private void ProcessObjCreation(SemanticModelAdapter model, VisitInfo visitInfo,
            BaseObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            CollectInterproceduralEvents(node, model, visitInfo, results);
        }

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            AssignmentExpressionSyntax node, AnalysisResults results)
        {
            // Assignments count only when the left side resolves to a property; assignments to
            // fields or locals are skipped.
            var left = model.GetSymbol(node.Left);
            if (left?.Kind == SymbolKind.Property)
                CollectInterproceduralEvents(node, model, visitInfo, results);
        }

        /// <summary>
        /// Runs after the body block has been visited. Each origin's events are split along
        /// execution flow from the block node, with 100 passed through as a limit. A resulting
        /// group of more than one event means the value is awaited at least twice on one path, and
        /// each chunk produced by cal becomes one error over its nodes.
        /// </summary>
        private void AppendErrorsIfNecessary(AnalysisResults results, AfterBlockVisitEventArgs afterVisitEventArgs)
        {
            foreach (var eventGroup in _awaitableObjectsAndRelevantAwaitedEvents.Values)
            {
                var eventGroups = eventGroup.DistributeEventsAlongExecutionFlow(afterVisitEventArgs.Node,
                    ev => ev.InterproceduralNode ?? ev.Site, 100);
                foreach (var svEventGroup in eventGroups)
                {
                    if (svEventGroup.Count > 1)
                    {
                        var shortEventsGroups = cal(svEventGroup);
                        foreach (var shortEvents in shortEventsGroups)
                            results.AppendError(this, shortEvents, AnalyzerResources.V3209Message);
                    }
                }
            }
        }

        /// <summary>
        /// Orders events by source position, using the argument span when present and the await
        /// span otherwise, and packs their nodes into chunks. An interprocedural event adds two
        /// nodes (argument, then await) and a direct one adds one. The size check counts nodes, and
        /// the last event never opens a new chunk. Five direct awaits give a single five-node
        /// chunk, while six give chunks of four and two.
        /// </summary>
        static List<List<SyntaxNode>> cal(List<AwaitedAwaitableEvent> evGroup, int positionGroupCount = 4)
        {
            var shortEventsGroups = new List<List<SyntaxNode>>() { new List<SyntaxNode>() };
            int i = 0;
            foreach (var ev in evGroup.OrderBy(ev => ev.InterproceduralNode?.Span ?? ev.Site.Span))
            {
                if (shortEventsGroups.Last().Count >= positionGroupCount && i < evGroup.Count - 1) 
                    shortEventsGroups.Add(new List<SyntaxNode>());
                var currGroup = shortEventsGroups.Last();
                if (ev.InterproceduralNode != null)
                    currGroup.Add(ev.InterproceduralNode);
                currGroup.Add(ev.Site);
                i++;
            }
            return shortEventsGroups;
        }

        private void ApplyRule(BlockSyntax node, SemanticModelAdapter model, VisitInfo visitInfo,
            AnalysisResults results)
        {
            // Only blocks whose parent kind passes IsDeclaration or is a local function statement
            // start a new collection scope. Nested blocks such as if or loop bodies keep adding to
            // the current one.
            var nodeParentKind = node.Parent.Kind();
            if (nodeParentKind.IsDeclaration() ||
                nodeParentKind == SyntaxKind.LocalFunctionStatement)
            {
                // The handler reads the dictionary when it fires, after the block's contents are
                // visited. The Clear below therefore only removes events left over from the
                // previous body.
                visitInfo.AfterNodeVisit += (_, e) => AppendErrorsIfNecessary(results, e);
                _awaitableObjectsAndRelevantAwaitedEvents.Clear();
            }
        }

        /// <summary>
        /// Records awaits that happen inside a callee. For each argument, the annotated values are
        /// computed under the walker's timeout token. If any of them carries an awaited-awaitable
        /// annotation, events are added under every origin found on those values. Returns early
        /// when there are no arguments.
        /// </summary>
        private void CollectInterproceduralEvents(
            ExpressionSyntax node,
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AnalysisResults results
        ) {
            var argExpressions = node.GetArgumentExpressions(model);
            if (argExpressions.Count == 0)
                return;

            var ct = visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken;
            var vvContainer =
                VirtualValuesFinder.Create(model, visitInfo.ParentContainer, node, ct)
                .GetVirtualValuesContainer(node);

            foreach (var argExpression in argExpressions)
            {
                var argPotentialInterproceduralEvents = 
                    VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, vvContainer, node, argExpression, ct).
                    OfType<ReferenceVirtualValue>();
                // Event and origin annotations are gathered across all values of the argument, so
                // each origin gets one entry per event annotation. For example, two origins and
                // three event annotations yield three events under each origin, six in all.
                var argPotentialEventTypes = argPotentialInterproceduralEvents
                    .SelectMany(vv => vv.FindAnnotations(UtilizationEventType.AwaitedUnityAwatableObject));
                if (argPotentialEventTypes != null && argPotentialEventTypes.Any()) 
                {
                    var argPotentialOrigins = argPotentialInterproceduralEvents
                        .SelectMany(vv => vv.FindAnnotations(OriginType.Value));
                    foreach (var origin in argPotentialOrigins)
                    {
                        if (!_awaitableObjectsAndRelevantAwaitedEvents.ContainsKey(origin.Site))
                            _awaitableObjectsAndRelevantAwaitedEvents.Add(origin.Site, new());
                        foreach (var evType in argPotentialEventTypes)
                        {
                            var evt = new AwaitedAwaitableEvent { 
                                InterproceduralNode = argExpression,
                                Site = evType.Site as AwaitExpressionSyntax,
                            };
                            _awaitableObjectsAndRelevantAwaitedEvents[origin.Site].Add(evt);
                        }
                    }
                }
            }
        }

        public string ErrorCode => "V3209";

        public uint Level => 2;

        public uint CWEId => 0;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    }
}
