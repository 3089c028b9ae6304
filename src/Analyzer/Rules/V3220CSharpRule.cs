/*
 * Reports local variables whose latest recorded value comes from a lazily evaluated LINQ call that
 * was never executed, checked once per method, constructor and property. Visit callbacks record
 * each plain use and each initialized declaration of a local, with its reference virtual value, in
 * a per-local list. Many contexts drop or suppress a local instead: conditions, casts, loops,
 * returns, aliasing assignments, and collection, query, initializer or conditional expressions.
 * When the enclosing member's AfterNodeVisit fires, ProcessErrorCase inspects each local's last
 * entry and appends an error, then ClearCollections empties both shared collections.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3220CSharpRule :
        ISingleErrorCodeRule,
        IVisitIdentifierNameRule,
        IVisitCompilationUnitRule,
        IVisitMethodDeclarationRule,
        IVisitConstructorDeclarationRule,
        IVisitPropertyDeclarationRule,
        IVisitVariableDeclaratorRule,
        IVisitCollectionExpressionRule,
        IVisitQueryExpressionRule,
        IVisitInitializerExpressionRule,
        IVisitConditionalExpressionRule,
        IVisitAssignmentExpressionRule
    {
        /// <summary>
        /// Per-method state: each tracked local maps to its recorded uses, in visit order, as
        /// (virtual value, syntax node) pairs. Only the last pair is inspected when reporting. Any
        /// exclusion removes the whole entry, but a later use can add the local again.
        /// </summary>
        Dictionary<ILocalSymbol, List<(ReferenceVirtualValue, SyntaxNode)>> _usedLocalVariable = new();
        /// <summary>
        /// Locals that are already reported or aliased through a plain assignment; both
        /// VisitIdentifierName and ProcessErrorCase skip them until ClearCollections runs.
        /// </summary>
        HashSet<ILocalSymbol> _variablesThatHaveBeenTriggered = new();
        public string ErrorCode { get { return "V3220"; } }
        public uint Level { get { return 1;} }
        public uint CWEId { get { return CWE.CWE563; } }
        public AnalyzerType AnalyzerType { get { return AnalyzerType.CSharp; } }

        /// <summary>
        /// Only declarators with an initializer matter. For example, `var b = a;` suppresses both
        /// locals through AddAssignmentExclusion, and every initialized declarator is recorded
        /// later by ProcessDeclarator.
        /// </summary>
        public void VisitVariableDeclarator(SemanticModelAdapter model, VisitInfo visitInfo, VariableDeclaratorSyntax variableDeclarator, AnalysisResults results)
        {
            EqualsValueClauseSyntax? initVal = variableDeclarator.Initializer;
            if (initVal == null)
            {
                return;
            }
            else
            {
                AddAssignmentExclusion(model, variableDeclarator, initVal.Value);
                // Deferred so the declaration is recorded after the visit of this node, not before
                // it.
                visitInfo.AfterNodeVisit += ProcessDeclarator;
            }
        }

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax assignment, AnalysisResults results)
        {
            // Same aliasing suppression as for declarators: `x = y;` marks both x and y when both
            // are locals.
            AddAssignmentExclusion(model, assignment.Left, assignment.Right);
        }
        /// <summary>
        /// Records every non-excluded read of a local by appending its current reference virtual
        /// value to that local's list.
        /// </summary>
        public void VisitIdentifierName(SemanticModelAdapter model, VisitInfo visitInfo, IdentifierNameSyntax identifier, AnalysisResults results)
        {
            if (!model.TryGetSymbol<ILocalSymbol>(identifier, out ILocalSymbol local))
            {
                return;
            }
            // A local that is already reported or aliased is not tracked again within the same
            // member.
            if (_variablesThatHaveBeenTriggered.Contains(local))
            {
                return;
            }

            // IsExcludedCase also removes the local's existing entry, so a single excluded use
            // clears all of its earlier uses.
            if (IsExcludedCase(model, identifier, local))
            {
                return;
            }

            ReferenceVirtualValue virtualValue = VirtualValuesUtils.GetReferenceVirtualValue(
                model, visitInfo.ParentContainer, identifier, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
            // Starts a one-element list for a new local; for a known local, the lambda appends to
            // the existing list.
            _usedLocalVariable.AddOrUpdate(
                local, new List<(ReferenceVirtualValue, SyntaxNode)> { (virtualValue, identifier) }, (oldVal, newVal) => oldVal.AddRange(newVal));
        }

        /// <summary>
        /// Locals used anywhere inside a collection expression, query, initializer or conditional
        /// expression stop being tracked once that node has been visited.
        /// </summary>
        public void VisitCollectionExpression(SemanticModelAdapter model, VisitInfo visitInfo, CollectionExpressionSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += ProcessCollectionExpression;
        }

        public void VisitQueryExpression(SemanticModelAdapter model, VisitInfo visitInfo, QueryExpressionSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += ProcessQueryExpression;
        }

        public void VisitInitializerExpression(SemanticModelAdapter model, VisitInfo visitInfo, InitializerExpressionSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += ProcessInitializerExpression;
        }

        public void VisitConditionalExpression(SemanticModelAdapter model, VisitInfo visitInfo, ConditionalExpressionSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += ProcessConditionalExpression;
        }

        public void VisitCompilationUnit(SemanticModelAdapter model, VisitInfo visitInfo, CompilationUnitSyntax node, AnalysisResults results)
        {
            // Resets state at the end of the compilation unit, covering code that is not inside a
            // method, constructor or property.
            visitInfo.AfterNodeVisit += ClearCollections;
        }

        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
        {
            // ProcessErrorCase is subscribed before ClearCollections, so with handlers run in
            // subscription order the report reads the collected uses before they are wiped.
            visitInfo.AfterNodeVisit += ProcessErrorCase;
            visitInfo.AfterNodeVisit += ClearCollections;
        }

        public void VisitConstructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += ProcessErrorCase;
            visitInfo.AfterNodeVisit += ClearCollections;
        }

        public void VisitPropertyDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, PropertyDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += ProcessErrorCase;
            visitInfo.AfterNodeVisit += ClearCollections;
        }
        /// <summary>
        /// Returns true, and stops tracking the local, when the use counts as consuming the value.
        /// Checks run in order: inside an if condition, operand of a cast, left operand of `as`,
        /// right side of an assignment, initializer value, inside a loop, inside a return
        /// statement, or receiver of a lazy LINQ or status-resetting call.
        /// </summary>
        private bool IsExcludedCase(SemanticModelAdapter model, IdentifierNameSyntax identifier, ILocalSymbol symbol)
        {
            // UpTo finds the nearest enclosing if statement, so `if (q.Any())` excludes q, while a
            // use only inside the if body does not.
            if (identifier.UpTo<IfStatementSyntax>()?.Condition.Contains(identifier) == true)
            {
                _usedLocalVariable.Remove(symbol);
                return true;
            }

            if (identifier.Parent is CastExpressionSyntax)
            {
                _usedLocalVariable.Remove(symbol);
                return true;
            }

            if (identifier.Parent is BinaryExpressionSyntax binaryExpression &&
                binaryExpression.IsKind(SyntaxKind.AsExpression))
            {
                _usedLocalVariable.Remove(symbol);
                return true;
            }

            // Here the local is the assigned value rather than the target, as in `other = q;`.
            if (identifier.Parent is AssignmentExpressionSyntax assignment &&
                assignment.Right == identifier)
            {
                _usedLocalVariable.Remove(symbol);
                return true;
            }

            if (identifier.Parent is EqualsValueClauseSyntax equalsValue &&
                equalsValue.Value == identifier)
            {
                _usedLocalVariable.Remove(symbol);
                return true;
            }

            // Any use inside a loop is treated as consumption, wherever in the loop it appears.
            if (identifier.IsInsideLoop())
            {
                _usedLocalVariable.Remove(symbol);
                return true;
            }

            // Being anywhere under a return statement counts, including when the local is nested
            // inside a call in the returned expression.
            ReturnStatementSyntax? returnStatement = identifier.UpTo<ReturnStatementSyntax>();

            if (returnStatement != null)
            {
                _usedLocalVariable.Remove(symbol);
                return true;
            }

            InvocationExpressionSyntax? invocation = identifier.UpTo<InvocationExpressionSyntax>();

            // Only applies when the identifier is what GetCaller returns for the nearest enclosing
            // invocation, such as q in `q.Where(f)`. Chaining another lazy call or a
            // status-resetting call drops the local.
            if (invocation != null && invocation.GetCaller() == identifier)
            {
                if (invocation.IsLazyLinqCall(model) || invocation.IsMethodResetLazyLinqStatus(model))
                {
                    _usedLocalVariable.Remove(symbol);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For each tracked local, looks only at its most recent entry. It reports when that value
        /// carries a LazyLinqCallResult annotation, has no LazyLinqExecuted annotation, and the
        /// annotation site resolves to a method.
        /// </summary>
        private void ProcessErrorCase(object? sender, AfterBlockVisitEventArgs e)
        {
            foreach (List<(ReferenceVirtualValue, SyntaxNode)> collection in _usedLocalVariable.Values)
            {
                (ReferenceVirtualValue, SyntaxNode) lastentry = collection.LastOrDefault();
                // The stored node is either an identifier use or a VariableDeclaratorSyntax, and
                // the symbol is resolved from it again here.
                if (!e.Model.TryGetSymbol<ILocalSymbol>(lastentry.Item2, out ILocalSymbol local))
                {
                    continue;
                }

                if (_variablesThatHaveBeenTriggered.Contains(local))
                {
                    continue;
                }

                ReferenceVirtualValue? reference = lastentry.Item1;
                if (reference == null)
                {
                    continue;
                }
                // The annotation's Site is the call that produced the lazy result; its method name
                // goes into every message.
                VariableAnnotation<UtilizationEventType>? annotation = reference.FindAnnotation(UtilizationEventType.LazyLinqCallResult);

                if (annotation != null)
                {
                    if (!reference.ContainsAnnotation(UtilizationEventType.LazyLinqExecuted) &&
                        e.Model.TryGetSymbol(annotation.Site, out IMethodSymbol? method))
                    {
                        // Falls back to the plain message at the rule's Level when the value
                        // cannot be traced to a non-LINQ method call.
                        if (!TryGetMessageComponentsForInterproc(e, reference, out string constructionType,
                            out string constructionName, out uint level))
                        {
                            e.Results.AppendError(
                            this,
                            new List<SyntaxNode> {
                                lastentry.Item2,
                                annotation.Site
                            },
                            message: string.Format(AnalyzerResources.V3220Message, method.Name),
                            level: Level);
                        }
                        else
                        {
                            // The interprocedural form uses the level computed by
                            // TryGetMessageComponentsForInterproc, which is 1 or 3.
                            e.Results.AppendError(
                                this,
                                new List<SyntaxNode> {
                                    lastentry.Item2,
                                    annotation.Site
                                },
                                message: string.Format(AnalyzerResources.V3220MessageInterprocedural, method.Name, constructionType),
                                verboseMessage: string.Format(AnalyzerResources.V3220MessageVerboseInterprocedural, method.Name, constructionType, constructionName),
                                level: level,
                                verbMsgFormatString: AnalyzerResources.V3220MessageVerboseInterprocedural);
                        }
                        // Marking the local prevents a second report for it before the next
                        // ClearCollections.
                        if (e.Model.TryGetSymbol(lastentry.Item2, out ILocalSymbol? symbol))
                        {
                            _variablesThatHaveBeenTriggered.Add(symbol);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the syntax that produced the value, preferring the Value origin annotation over
        /// ContractExpression, and accepts only a user method call. For example, `var q =
        /// GetItems();` yields ("method", "GetItems"), while `var q = xs.Where(f);` returns false
        /// because Where is itself a lazy LINQ call.
        /// </summary>
        private bool TryGetMessageComponentsForInterproc(AfterBlockVisitEventArgs e,
            IVirtualValue? virtualValue,
            out string constructionType, out string constructionName, out uint level)
        {
            constructionType = string.Empty;
            constructionName = string.Empty;
            level = 1;

            SyntaxNode? origin = virtualValue?.FindAnnotation(OriginType.Value)?.OriginatingNode;
            SyntaxNode? node = origin ?? virtualValue?.ContractExpression;

            if (node == null)
            {
                return false;
            }

            // Only three shapes are accepted: a declarator's initializer, an assignment's right
            // side, or the invocation itself. Any other origin returns false.
            SyntaxNode? exp = null;
            if (node is VariableDeclaratorSyntax varDeclarator)
            {
                exp = varDeclarator.Initializer?.Value;
            }
            else if (node is AssignmentExpressionSyntax assignExpression)
            {
                exp = assignExpression.Right;
            }
            else if (node is InvocationExpressionSyntax)
            {
                exp = node;
            }
            else
            {
                return false;
            }

            if (exp is not InvocationExpressionSyntax invocation)
            {
                return false;
            }

            // A direct lazy LINQ call needs no interprocedural wording, so the plain message is
            // used for it.
            if (invocation.IsLazyLinqCall(e.Model))
            {
                return false;
            }

            if (!e.Model.TryGetSymbol(invocation, out IMethodSymbol? method))
            {
                return false;
            }

            constructionType = "method";
            constructionName = method.Name;
            // Any ref or out parameter raises the level from 1 to 3. For example, `Load(ref buf)`
            // gives level 3, while `Load(buf)` keeps level 1.
            if(method.Parameters.Any(parametr => parametr.RefKind == RefKind.Ref || parametr.RefKind == RefKind.Out))
            {
                level = 3;
            }
            return true;
        }

        /// <summary>
        /// The four Process*Expression handlers share one shape: they ignore nodes of another kind
        /// and untrack every local named inside the visited node.
        /// </summary>
        private void ProcessQueryExpression(object? sender, AfterBlockVisitEventArgs e)
        {
            if ((e.Node is not QueryExpressionSyntax linqNode))
            {
                return;
            }

            RemoveUseIfNeedIdentifires(e.Model, e.Node);
        }

        private void ProcessCollectionExpression(object? sender, AfterBlockVisitEventArgs e)
        {
            if ((e.Node is not CollectionExpressionSyntax collectionNode))
            {
                return;
            }

            RemoveUseIfNeedIdentifires(e.Model, e.Node);
        }

        private void ProcessInitializerExpression(object? sender, AfterBlockVisitEventArgs e)
        {
            if ((e.Node is not InitializerExpressionSyntax initializerNode))
            {
                return;
            }

            RemoveUseIfNeedIdentifires(e.Model, e.Node);
        }

        private void ProcessConditionalExpression(object? sender, AfterBlockVisitEventArgs e)
        {
            if ((e.Node is not ConditionalExpressionSyntax conditionalNode))
            {
                return;
            }

            RemoveUseIfNeedIdentifires(e.Model, e.Node);
        }

        /// <summary>
        /// Visits all descendant identifiers, nested ones included, so locals inside lambdas within
        /// the node are also dropped.
        /// </summary>
        private void RemoveUseIfNeedIdentifires(SemanticModelAdapter model, SyntaxNode node)
        {
            foreach (IdentifierNameSyntax identifier in node.DescendantNodes().OfType<IdentifierNameSyntax>())
            {
                RemoveUseIfNeedForNode(model, identifier);
            }
        }

        /// <summary>
        /// Returns true only when the identifier is a local that was being tracked and has now been
        /// removed.
        /// </summary>
        private bool RemoveUseIfNeedForNode(SemanticModelAdapter model, SyntaxNode node)
        {
            if (!model.TryGetSymbol<ILocalSymbol>(node,
                out ILocalSymbol local))
            {
                return false;
            }

            if (!_usedLocalVariable.ContainsKey(local))
            {
                return false;
            }

            _usedLocalVariable.Remove(local);
            return true;
        }

        /// <summary>
        /// Resets both collections, which makes every report scoped to a single member.
        /// </summary>
        private void ClearCollections(object? sender, AfterBlockVisitEventArgs e)
        {
            _usedLocalVariable.Clear();
            _variablesThatHaveBeenTriggered.Clear();
        }

        /// <summary>
        /// Records a declaration as the local's newest entry, using the virtual value of its
        /// initializer expression and the declarator node.
        /// </summary>
        private void ProcessDeclarator(object? sender, AfterBlockVisitEventArgs e)
        {
            if (e.Node is not VariableDeclaratorSyntax varDeclarator)
            {
                return;
            }

            // Parentheses, casts and prefix unary operators are stripped first, so `var q =
            // (IEnumerable<int>)xs.Where(f);` is evaluated at `xs.Where(f)`.
            ExpressionSyntax? value = varDeclarator?.Initializer?.Value?.SkipParenthesizeCastAndPrefixUnary();
            if (value == null)
            {
                return;
            }
            // Unwraps nested conditional access: `a?.b?.Where(f)` moves to `b?.Where(f)` and then
            // to `.Where(f)`, so the value is taken from the final accessed member.
            while (value is ConditionalAccessExpressionSyntax conditionalAccess)
            {
                value = conditionalAccess.WhenNotNull;
            }
            if (!e.Model.TryGetSymbol(varDeclarator, out ILocalSymbol local))
            {
                return;
            }

            ReferenceVirtualValue virtualValue = VirtualValuesUtils.GetReferenceVirtualValue(
                e.Model, e.VisitInfo.ParentContainer, value, 
                e.VisitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
            _usedLocalVariable.AddOrUpdate(
                local, new List<(ReferenceVirtualValue, SyntaxNode)> { (virtualValue, varDeclarator) }, (oldVal, newVal) => oldVal.AddRange(newVal));
        }

        /// <summary>
        /// After stripping parentheses, casts and `as`, only a bare identifier on the right counts.
        /// `x = y` suppresses both locals, whereas `x = y.Where(f)` suppresses neither.
        /// </summary>
        private void AddAssignmentExclusion(SemanticModelAdapter model, SyntaxNode left, SyntaxNode right)
        {
            if (right.SkipParenthesizeCastAndAs() is not IdentifierNameSyntax rightIdentifier)
            {
                return;
            }

            if (model.TryGetSymbol(rightIdentifier, out ILocalSymbol rightSymbol))
            {
                _variablesThatHaveBeenTriggered.Add(rightSymbol);
            }

            // The left side is resolved on its own, so the right local is still suppressed even
            // when the target is a field or property.
            if (model.TryGetSymbol(left, out ILocalSymbol leftSymbol))
            {
                _variablesThatHaveBeenTriggered.Add(leftSymbol);
            }
        }
    }
}
