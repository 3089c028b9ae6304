/*
 * Reports tainted values that reach sinks in C# code by reacting to visitor callbacks for
 * invocations, explicit and implicit object creations, and `=` or `+=` assignments to properties.
 * When a call or property carries library annotations, the annotated arguments or the assigned
 * value are checked directly. Otherwise the check goes through TaintRoom, which maps each caller
 * argument onto a tainted variable inside the callee. A value counts as infected when its
 * reference virtual value holds a TaintAnnotation that the derived rule accepts and does not treat
 * as sanitized. Every finding passes through AppendError, which works out the level, a possible
 * suppression, the infector text, the CWE id, the positions and the messages, all via abstract or
 * overridable hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Rules.Base
{
    /// <summary>
    /// The base rule of taint analysis.
    /// </summary>
    public abstract class TaintRuleBase : IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule, IVisitAssignmentExpressionRule, IVisitImplicitObjectCreationExpressionRule
    {
        protected const uint CWEIndeterminate = 0;

        #region Abstract

        /// <summary>
        /// Tested first on the assigned property, then on each outer property of a member-access
        /// chain while annotations transfer to the caller (see CheckTaintSink).
        /// </summary>
        protected abstract bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation);

        /// <summary>
        /// Passed to TaintRoom so that interprocedural substitution looks for callee variables used
        /// by this event type.
        /// </summary>
        protected abstract UtilizationEventType GetAttackTargetUtilizationEventType();

        /// <summary>
        /// Predicate handed to SyntaxNodeUtils.GetAnnotatedArgsIndices to pick which annotated
        /// library arguments are sinks.
        /// </summary>
        protected abstract bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation);

        /// <summary>
        /// Replaces the verbose format only for direct reports whose technical infector is a plain
        /// identifier and whose message already has a verbose format.
        /// </summary>
        protected abstract string GetFormatMessageForVariable(uint cweId);

        /// <summary>
        /// For direct reports interprocInfo is the default tuple; previousInfector is null when
        /// TaintRoom found none or returned the infector itself.
        /// </summary>
        protected abstract uint GetCWEId(ExpressionSyntax infector, SemanticModelAdapter model, (SyntaxNode, SyntaxNode, int) interprocInfo = default, ExpressionSyntax previousInfector = null);

        /// <summary>
        /// Returning true makes IsValueInfected skip this annotation and move on to the next
        /// TaintAnnotation on the same value.
        /// </summary>
        protected abstract bool IsValueSanitized(TaintAnnotation annotation);

        /// <summary>
        /// Called only when the infector text is not null or whitespace; otherwise GetMessages
        /// returns default and the default message is used.
        /// </summary>
        protected abstract MessageInfo CreateBasicMessageInfo(string infectorStr, uint cweId);

        protected abstract MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property, string infectorStr);

        protected abstract MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property);

        /// <summary>
        /// Chosen when the infector has no text form, for example a literal or binary expression
        /// rejected by GetInfectorStringRepresentation.
        /// </summary>
        protected abstract MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr, string indexNumberAsString, uint cweId);

        protected abstract MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr, string indexNumberAsString,
                                                                                    string infectorStr, uint cweId);

        /// <summary>
        /// Fallback used whenever the selected factory yields a default MessageInfo.
        /// </summary>
        protected abstract string GetDefaultMessage(uint cweId);

        #endregion

        #region Protected
        /// <summary>
        /// A default instance has null fields, which AppendError detects with IsEqualsDefault to
        /// fall back to GetDefaultMessage. Being a struct, changes made through
        /// VerboseMessageFormat only affect the copy being edited.
        /// </summary>
        protected struct MessageInfo
        {
            /// <summary>
            /// Formats lazily on each read; with format "{0} reaches sink" and argument "x" it
            /// yields "x reaches sink", and a null or whitespace format yields an empty string.
            /// </summary>
            public string Message => !string.IsNullOrWhiteSpace(_messageFormat) ? string.Format(_messageFormat, _messageFormatArguments) : string.Empty;

            /// <summary>
            /// Unlike Message, an absent verbose format yields null rather than an empty string.
            /// </summary>
            public string VerboseMessage => !string.IsNullOrWhiteSpace(_verboseMessageFormat) ? string.Format(_verboseMessageFormat, _messageFormatArguments)
                                                                                              : null;

            /// <summary>
            /// The one settable member, so AppendError can switch the verbose format after a
            /// factory has built the message; the format arguments stay the same.
            /// </summary>
            public string VerboseMessageFormat { get => _verboseMessageFormat; set => _verboseMessageFormat = value; }

            public MessageInfo(string messageFormat, params object[] messageFormatArguments)
            {
                _messageFormat = messageFormat;
                _verboseMessageFormat = null;
                _messageFormatArguments = messageFormatArguments;
            }

            public MessageInfo(string messageFormat, string verboseMessageFormat, params object[] messageFormatArguments)
            {
                _messageFormat = messageFormat;
                _verboseMessageFormat = verboseMessageFormat;
                _messageFormatArguments = messageFormatArguments;
            }

            private readonly object[] _messageFormatArguments;
            private readonly string _messageFormat;

            private string _verboseMessageFormat;
        }
        #endregion
        #region Interface
        /// <summary>
        /// A delegate call may resolve to several target methods, and each annotation is checked
        /// separately. A null annotation, whether from a plain call or a delegate origin, sends the
        /// invocation to the interprocedural check. If no delegate origin is found the list stays
        /// empty and nothing is checked.
        /// </summary>
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node,
                                              AnalysisResults results)
        {
            if (CheckExceptionsOnVisit(model, visitInfo, node, results)){ return; }

            List<CSharpMethodAnnotation> methodAnnotations = new List<CSharpMethodAnnotation>();

            if (model.GetSymbol(node) is IMethodSymbol { MethodKind: MethodKind.DelegateInvoke })
            {
                AddMethodAnnotationsFromDelegateInvoke(model, visitInfo, node, methodAnnotations);
            }
            else
            {
                methodAnnotations.Add(model.GetMethodAnnotation(node, true));
            }

            foreach (CSharpMethodAnnotation methodAnnotation in methodAnnotations)
            {
                if (methodAnnotation != null)
                {
                    ApplyRuleLibMethodInvocation(node, methodAnnotation.Arguments, model, visitInfo, results);
                }
                else
                {
                    ApplyRuleInterprocedural(node, model, visitInfo, results);
                }
            }
        }

        /// <summary>
        /// Resolves the virtual value of the delegate expression and reads its OriginType.Value
        /// annotations. Only origins that are a member access (`h = obj.Run`) or a declarator
        /// initialized with one (`var h = obj.Run;`) add an annotation; any other origin site is
        /// skipped.
        /// </summary>
        private void AddMethodAnnotationsFromDelegateInvoke(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax delegateInvocation,
                                                            List<CSharpMethodAnnotation>       methodAnnotations)
        {
            foreach (VariableAnnotation<OriginType> originAnnotation in
                     VirtualValuesUtils
                         .GetReferenceVirtualValue(model, visitInfo.ParentContainer, delegateInvocation.Expression, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken, true)
                         .FindAnnotations<OriginType>(OriginType.Value))
            {
                switch (originAnnotation.Site)
                {
                    case MemberAccessExpressionSyntax memberAccess:
                        methodAnnotations.Add(model.GetMethodAnnotation(memberAccess));
                        break;
                    case VariableDeclaratorSyntax { Initializer.Value: MemberAccessExpressionSyntax memberAccess }:
                        methodAnnotations.Add(model.GetMethodAnnotation(memberAccess));
                        break;
                }
            }
        }

        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node,
                                                  AnalysisResults results)
        {
            ProcessObjectCreationExpression(model, visitInfo, node, results);
        }

        /// <summary>
        /// Shared by `new T(...)` and target-typed `new(...)`, since both derive from
        /// BaseObjectCreationExpressionSyntax.
        /// </summary>
        private void ProcessObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, BaseObjectCreationExpressionSyntax node,
                                                     AnalysisResults results)
        {
            if (CheckExceptionsOnVisit(model, visitInfo, node, results)){ return; }

            CSharpObjectCreationAnnotation constructorAnnotation = model.GetObjectCreationAnnotation(node, true);
            if (constructorAnnotation != null)
            {
                ApplyRuleLibMethodInvocation(node, constructorAnnotation.Arguments, model, visitInfo, results);
            }
            else
            {
                //Interprocedural
                ApplyRuleInterprocedural(node, model, visitInfo, results);
            }
        }

        public void VisitImplicitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ImplicitObjectCreationExpressionSyntax node,
                                                          AnalysisResults results)
        {
            ProcessObjectCreationExpression(model, visitInfo, node, results);
        }

        /// <summary>
        /// Only `=` and `+=` are handled, and only when the left side resolves to a property;
        /// fields and other compound operators produce no report here.
        /// </summary>
        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node,
                                              AnalysisResults results)
        {
            if (node.IsKind(SyntaxKind.SimpleAssignmentExpression) || node.IsKind(SyntaxKind.AddAssignmentExpression))
            {
                if (CheckExceptionsOnVisit(model, visitInfo, node, results)){ return; }

                if (model.TryGetSymbol(node.Left, out IPropertySymbol symbol))
                {
                    CSharpPropertyAnnotation curAnnotation = model.GetPropertyAnnotation(symbol);
                    // The interprocedural branch runs when the property has no annotation or is
                    // not a sink, provided it has declaring syntax in the compilation.
                    if (curAnnotation != null && CheckTaintSink(model, curAnnotation, node.Left))
                    {
                        AppendErrorIfExprInfected(node, node.Right, model, visitInfo, results);
                    }
                    else if (symbol.DeclaringSyntaxReferences.Length > 0)
                    {
                        //Interprocedural
                        ApplyRuleInterprocedural(node, model, visitInfo, results);
                    }
                }
            }
        }

        /// <summary>
        /// Walks outward through a member chain. For `a.B.C = x` it tests C; if C is not a target
        /// but transfers annotations to the caller, it moves to `a.B` and tests B's annotation. It
        /// stops with false when a step is not a member access or binding, does not resolve to a
        /// property, lacks an annotation, or does not transfer.
        /// </summary>
        private bool CheckTaintSink(SemanticModelAdapter model, CSharpPropertyAnnotation curAnnotation, ExpressionSyntax expression)
        {
            do
            {
                if (IsPropertyAttackTarget(curAnnotation))
                {
                    return true;
                }

                if (!curAnnotation.AnnotationsTransferToCaller)
                {
                    break;
                }

                switch (expression)
                {
                    case MemberAccessExpressionSyntax memberAccess:
                        expression = memberAccess.Expression;
                        break;
                    case MemberBindingExpressionSyntax memberBinding:
                        expression = memberBinding.GetExpression();
                        break;
                    default:
                        return false;
                }

                if (!model.TryGetSymbol(expression, out IPropertySymbol symbol))
                {
                    return false;
                }

                curAnnotation = model.GetPropertyAnnotation(symbol);
            } while (curAnnotation != null);

            return false;
        }
        #endregion

        #region Overridable methods

        /// <summary>
        /// Allows to check for additional preconditions, e.g. location and access level for objects 
        /// or method artefacts (visibility restrictions, initializer blocks, argument types, etc.).
        /// </summary>
        /// <param name="model">Current semantic model.</param>
        /// <param name="visitInfo">Visitor info.</param>
        /// <param name="expression">Expression being checked.</param>
        /// <param name="results">Analysis results.</param>
        /// <returns>True to prevent further analysis.</returns>
        protected virtual bool CheckExceptionsOnVisit(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax expression,
                                                      AnalysisResults results)
        {
            // By default, expressions inside code marked as unit tests are skipped entirely.
            return expression.IsInsideUnitTestMarked(model);
        }

        #endregion

        #region Private methods

        // interprocedural

        private void ApplyRuleInterprocedural(ExpressionSyntax invocation, SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
        {
            // The `true` flag differs from the library path's `false`, so this path may see a
            // different argument list from the same helper.
            var args = SyntaxNodeUtils.GetArgumentExpressions(invocation, model, true);
            if (args.Count == 0)
            {
                return;
            }

            // One finder and container are built per invocation and shared by every argument in
            // the loop below.
            var virtualValuesFinder = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, invocation, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
            var attackTargetET = GetAttackTargetUtilizationEventType();
            var virtualValuesContainer = virtualValuesFinder.GetVirtualValuesContainer(invocation);
            for (int argIdx = 0; argIdx < args.Count; argIdx++)
            {
                var arg = args[argIdx];
                // Succeeds only when TaintRoom links this argument to a variable in the callee
                // that is used by the rule's event type.
                if (TaintRoom.TrySubstituteInterproceduralTaintInfo(invocation, arg, attackTargetET, model, visitInfo, virtualValuesContainer, out var ret))
                {
                    var (containerInterprocVirtualValue, calleeAttackedVarInfo, argVirtualValue) = ret;           
                    
                    if (IsValueInfected(argVirtualValue, out SyntaxNode infectionSource, model))
                    {
                        // The site of the taint annotation on the callee-side value becomes the
                        // reported source, so the position points into the callee.
                        var methodSite = containerInterprocVirtualValue.GetTaintAnnotation()?.Site;
                        if (methodSite != null)
                        {
                            // The tuple carries the invocation, the callee variable site and the
                            // zero-based argument index, which AppendError uses to pick
                            // interprocedural positions and messages.
                            AppendError(invocation, arg, methodSite, model, visitInfo.ParentContainer, results, (invocation, calleeAttackedVarInfo.Site, argIdx));
                        }
                    }
                }
            }
        }

        private void ApplyRuleLibMethodInvocation(ExpressionSyntax invocationNode,
                                                  List<CSharpMethodArgumentAnnotation>   argsAnnotations, 
                                                  SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
        {
            // Null means the annotation lists no arguments, so there is nothing to check.
            if (argsAnnotations == null){ return; }

            var args = SyntaxNodeUtils.GetArgumentExpressions(invocationNode, model, false);

            foreach (var index in SyntaxNodeUtils.GetAnnotatedArgsIndices(args, argsAnnotations, IsArgAttackTarget, out var lastAttackTargetArgIndex))
            {
                // An index past the supplied arguments ends the whole scan rather than skipping
                // that one index.
                if (index >= args.Count)
                {
                    return;
                }

                var arg = args[index];

                var argVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, arg, true);
                if (IsValueInfected(argVirtualValue, out SyntaxNode infectionSource, model))
                {
                    AppendError(invocationNode, arg, infectionSource, model, visitInfo.ParentContainer, results);
                    // Stops after the first infected argument at or beyond the last sink index.
                    // With sink indices 0 and 2 and last index 2, infected arguments 0 and 2 both
                    // report, then the loop ends; a null last index never stops early.
                    if (lastAttackTargetArgIndex != null && lastAttackTargetArgIndex <= index)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Used for property assignments: the error is attached to the whole assignment, while the
        /// right-hand side is tested for taint.
        /// </summary>
        private void AppendErrorIfExprInfected(SyntaxNode node, ExpressionSyntax infector, SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
        {
            var infectorVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, infector, true);
            if (IsValueInfected(infectorVirtualValue, out SyntaxNode infectionSource, model))
            {
                AppendError(node, infector, infectionSource, model, visitInfo.ParentContainer, results);
            }
        }

        /// <summary>
        /// Builds the warning message and positions and appends the warning unless 
        /// <c>CheckExceptionsBeforeAppendError</c> suppresses it.
        /// </summary>
        /// <param name="node">Node where to add error.</param>
        /// <param name="infector">Error expression.</param>
        /// <param name="infectionSource">Error explanation.</param>
        /// <param name="model">Current semantic model.</param>
        /// <param name="container">Visitor info container.</param>
        /// <param name="results">Analysis results.</param>
        /// <param name="interprocInfo">the original invocation, argument</param>
        private void AppendError(SyntaxNode node, ExpressionSyntax infector, SyntaxNode infectionSource, SemanticModelAdapter model,
                                  VisitInfoContainer                    container, AnalysisResults results,
                                 (SyntaxNode, SyntaxNode, int) interprocInfo = default)
        {
            // The level is computed before the suppression hook because that hook receives it.
            var level = GetWarningLevel(infector, infectionSource, model, container, interprocInfo);
            if (CheckExceptionsBeforeAppendError(node, infector, infectionSource, model, container, results, interprocInfo, level))
            {
                return;
            }

            string infectorStr;
            ExpressionSyntax previousInfector = null;
            var (interprocNode, attackedVarSite, position) = interprocInfo;
            // The default tuple (null, null, 0) marks a direct report; any non-default part makes
            // it interprocedural.
            var isInterprocedural = interprocNode != null || attackedVarSite != null || position != 0;
            // TaintRoom may find an earlier infected expression behind the infector, using this
            // rule's own infection test. Direct reports name that earlier expression, while
            // interprocedural reports keep the argument text.
            if (TaintRoom.TryGetInfectorFromExpression(model, container, infector, refValue => IsValueInfected(refValue, out _, model), out previousInfector))
            {
                infectorStr = isInterprocedural ? GetInfectorStringRepresentation(infector) : GetInfectorStringRepresentation(previousInfector);
                // When TaintRoom hands back the infector itself, previousInfector is cleared so it
                // is not reported twice in positions or passed on as a distinct expression.
                if (ReferenceEquals(previousInfector, infector))
                {
                    previousInfector = null;
                }
            }
            else
            {
                infectorStr = GetInfectorStringRepresentation(infector);
            }

            uint cweId = GetCWEId(infector, model, interprocInfo, previousInfector);

            // Positions
            MessageInfo messageInfo;
            IEnumerable<SourceFilePosition> nodesPosition;
            if (isInterprocedural)
            {
                // Item2 is the callee variable site, placed between the argument and the source in
                // the position list.
                var nodes = GetNodesArrayForPositionsInterprocedural(infector, interprocInfo.Item2, infectionSource, previousInfector);
                nodesPosition = nodes.Select(o => o.GetPosition());
                messageInfo = GetInterproceduralMessages(model, infectorStr, cweId, interprocInfo.Item1, interprocInfo.Item3);
            }
            else
            {
                var nodes = GetNodesArrayForPositions(infector, infectionSource, previousInfector);
                nodesPosition = nodes.Select(p => p.GetPosition());
                messageInfo = GetMessages(infectorStr, cweId);
            }

            // Happens when the infector has no text form in a direct report, or when the
            // interprocedural node is neither a property assignment nor a method or constructor
            // call.
            if (messageInfo.IsEqualsDefault())
            {
                messageInfo = new MessageInfo(GetDefaultMessage(cweId));
            }

            // The earlier expression, when present, decides whether the variable-specific verbose
            // format applies.
            var technicalInfector = previousInfector ?? infector;

            if (!isInterprocedural && technicalInfector is IdentifierNameSyntax && messageInfo.VerboseMessageFormat != null)
            {
                messageInfo.VerboseMessageFormat = GetFormatMessageForVariable(cweId);
            }

            AppendError(messageInfo, level, cweId, nodesPosition, results);
        }

        /// <summary>
        /// Default order is argument, callee variable site, infection source; previousInfector is
        /// available to overrides.
        /// </summary>
        protected virtual SyntaxNode[] GetNodesArrayForPositionsInterprocedural(ExpressionSyntax infector, SyntaxNode interprocSite, SyntaxNode infectionSource,
                                                                                ExpressionSyntax previousInfector = null)
        {
            return new SyntaxNode[] { infector, interprocSite, infectionSource };
        }

        /// <summary>
        /// Default order is infector then source; overrides may add previousInfector.
        /// </summary>
        protected virtual SyntaxNode[] GetNodesArrayForPositions(ExpressionSyntax infector, SyntaxNode infectionSource,
                                                                 ExpressionSyntax previousInfector = null)
        {
            return new SyntaxNode[] { infector, infectionSource };
        }

        protected virtual uint GetWarningLevel(ExpressionSyntax infector, SyntaxNode infectionSource, SemanticModelAdapter model,
                                               VisitInfoContainer container, (SyntaxNode, SyntaxNode, int) interprocInfo)
        {
            // Starts TaintRoom from base level 1 for the infection source, bounded by the walker's
            // timeout token.
            return TaintRoom.GetWarningLevel(model, infectionSource, 1u, container.Walker.TimeoutAndGlobalCancellationToken);
        }

        /// <summary>
        /// Allows to check errors and return <c>true</c> to prevent appending error message.
        /// </summary>
        protected virtual bool CheckExceptionsBeforeAppendError(SyntaxNode node, ExpressionSyntax infector, SyntaxNode infectionSource,
                                                                SemanticModelAdapter model, VisitInfoContainer container,
                                                                AnalysisResults results,
                                                                (SyntaxNode, SyntaxNode, int) interprocInfo, uint level)
        {
            // Item1 is null for direct reports, so TaintRoom sees no invocation in that case.
            var interprocessInvocationNode = interprocInfo.Item1;
            if (TaintRoom.IsParamBasedWarnMayBeReduced(infectionSource, interprocessInvocationNode, model, results))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// IAliasedRule takes precedence over IRuleInfo; a rule implementing neither records
        /// nothing. Every report carries the "SEC-TAINT" tag.
        /// </summary>
        protected virtual void AppendError(MessageInfo messageInfo, uint level, uint cwe, IEnumerable<SourceFilePosition> positions, AnalysisResults results)
        {
            if (this is IAliasedRule aliasedRule)
            {
                results.AppendError(aliasedRule.RuleAliases, positions, messageInfo.Message, messageInfo.VerboseMessage, level, cwe, messageInfo.VerboseMessageFormat, new[] { "SEC-TAINT" });
            }
            else if (this is IRuleInfo ruleInfo)
            {
                results.AppendError(ruleInfo, positions, messageInfo.Message, messageInfo.VerboseMessage, level, cwe, messageInfo.VerboseMessageFormat, new[] { "SEC-TAINT" });
            }
        }

        /// <summary>
        /// Null virtual values and values with no acceptable annotation are not infected. An
        /// accepted annotation whose Site is null also yields false, because the result depends on
        /// the site.
        /// </summary>
        private bool IsValueInfected(ReferenceVirtualValue virtualValue, out SyntaxNode infectionSource, SemanticModelAdapter model)
        {
            infectionSource = null;
            var infectionSourceAnnotation = virtualValue?.Annotations.OfType<TaintAnnotation>().FirstOrDefault(ann => IsSuitableTaintAnnotation(ann, model) && !IsValueSanitized(ann));
            if (infectionSourceAnnotation != null)
            {
                infectionSource = infectionSourceAnnotation.Site;
            }

            return infectionSource != null;
        }

        /// <summary>
        /// Accepts every annotation by default; overrides can narrow which taint kinds this rule
        /// reacts to.
        /// </summary>
        protected virtual bool IsSuitableTaintAnnotation(TaintAnnotation ann, SemanticModelAdapter model)
        {
            return true;
        }

        /// <summary>
        /// Only identifiers, member, element and conditional accesses and invocations get text. Any
        /// other node yields null, which selects the "without infector" factories or the default
        /// message.
        /// </summary>
        private static string GetInfectorStringRepresentation(SyntaxNode infector)
        {
            if (infector.IsKind(SyntaxKind.IdentifierName) || infector.IsKind(SyntaxKind.SimpleMemberAccessExpression) ||
                infector.IsKind(SyntaxKind.ElementAccessExpression) || infector.IsKind(SyntaxKind.InvocationExpression) ||
                infector.IsKind(SyntaxKind.ConditionalAccessExpression))
            {
                return infector.GetNormalizedText();
            }
            return null;
        }

        private MessageInfo GetMessages(string infectorStr, uint cweId)
        {
            if (string.IsNullOrWhiteSpace(infectorStr))
            {
                return default;
            }

            return CreateBasicMessageInfo(infectorStr, cweId);
        }

        /// <summary>
        /// An assignment to a property takes the property message. Otherwise the node type picks
        /// "constructor" or "method", and the zero-based index is shifted by one before it is
        /// turned into text. Any other node returns default.
        /// </summary>
        private MessageInfo GetInterproceduralMessages(SemanticModelAdapter model, string infectorStr, uint cweId, SyntaxNode interproceduralInvocation, int argIndex)
        {
            var messageInfo = default(MessageInfo);
            if (interproceduralInvocation is AssignmentExpressionSyntax assignmentExpr)
            {
                if (model.GetSymbol(assignmentExpr.Left)?.Kind == SymbolKind.Property)
                {
                    return CreateInterproceduralPropertyMessageInfo(assignmentExpr.Left, infectorStr);
                }
            }

            string methodKindStr = interproceduralInvocation switch
            {
                BaseObjectCreationExpressionSyntax => "constructor",
                InvocationExpressionSyntax => "method",
                _ => null,
            };
            if (methodKindStr != null)
            {
                messageInfo = CreateInterproceduralMessageInfo(methodKindStr, SyntaxNodeUtils.GetIndexNumberAsString(argIndex + 1), infectorStr, cweId);
            }
            return messageInfo;
        }

        /// <summary>
        /// Only null selects the variant without infector; a whitespace string still goes to the
        /// variant with infector.
        /// </summary>
        private MessageInfo CreateInterproceduralPropertyMessageInfo(ExpressionSyntax property, string infectorStr)
        {
            if (infectorStr == null)
            {
                return CreateInterproceduralPropertyMessageInfoWithoutInfector(property);
            }
            return CreateInterproceduralPropertyMessageInfoWithInfector(property, infectorStr);
        }

        /// <summary>
        /// As with properties, a null infector text picks the factory without infector, and the CWE
        /// id is passed to both.
        /// </summary>
        private MessageInfo CreateInterproceduralMessageInfo(string methodKindStr, string indexNumberAsString, string infectorStr, uint cweId)
        {
            if (infectorStr == null)
            {
                return CreateInterproceduralMessageInfoWithoutInfector(methodKindStr, indexNumberAsString, cweId);
            }
            return CreateInterproceduralMessageInfoWithInfector(methodKindStr, indexNumberAsString, infectorStr, cweId);
        }
        #endregion
    }
}
