/*
 * Reports instance fields and trivial properties of a constructor's own class that are read before
 * the write that sets them in that constructor. VisitConstructorDeclaration sets
 * _constructorSymbol for constructors that have no this/base initializer and that contain at least
 * one assignment or argument. It then subscribes to AfterNodeVisit. While _constructorSymbol is
 * set, the other visit methods sort nodes into shared lists: writes go to _identifiers, reads go
 * to the usage lists, and guarded reads go to _ignored. When the constructor's visit ends, the
 * handler runs ApplyRuleV3128 and then clears every list. The descendant visits must therefore
 * happen between those two points.
 */
namespace BelraVex.ObmeRix.Analyzer.Rules
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.CodeAnalysis.CSharp.Syntax;
    using ObmeRix.Analyzer.Core;
    using BelraVex.ObmeRix.Analyzer.Core.Utils;
    using BelraVex.ObmeRix.Core.VirtualValues;
    using BelraVex.ObmeRix.Analyzer.Core.Walkers;
    using ObmeRix.Analyzer.Rules.Base;

    /// <summary>
    /// The class keeps per-constructor state in instance fields, so one instance tracks a single
    /// constructor at a time.
    /// </summary>
    public class V3128CSharpRule : ISingleErrorCodeRule, IVisitConstructorDeclarationRule, IVisitAssignmentExpressionRule,
                                   IVisitArgumentRule, IVisitMemberAccessExpressionRule, IVisitElementAccessExpressionRule,
                                   IVisitVariableDeclaratorRule
    {
        public const string errorCode = "V3128";

        private const string InvocationNameEquals = "Equals";
        private const string InvocationNameEnsures = "Ensures";
        /// <summary>
        /// nameof(x) parses as an ordinary invocation whose callee text is nameof, so it is matched
        /// by text rather than by symbol.
        /// </summary>
        private const string InvocationNameNameOf = "nameof";

        /// <summary>
        /// This field is set only between VisitConstructorDeclaration and the after-visit handler.
        /// Each visit method returns at once while it is null, so nodes outside a qualifying
        /// constructor are never collected.
        /// </summary>
        private ISymbol _constructorSymbol;
        /// <summary>
        /// Each entry holds a write target and a flag. The flag is true for a plain assignment or a
        /// tuple-deconstruction target, and false for a ref/out argument. The flag chooses
        /// GetParentAssignment or GetParentInvocation later. A variable is stored once, at the
        /// first write visited.
        /// </summary>
        private List<Tuple<IdentifierNameSyntax, bool>> _identifiers = new List<Tuple<IdentifierNameSyntax, bool>>();
        /// <summary>
        /// The arguments, member accesses, element accesses, assignments and initialized locals in
        /// these lists are candidate reads. FindUsage matches them against each write target.
        /// </summary>
        private List<ArgumentSyntax> _arguments = new List<ArgumentSyntax>();
        private List<MemberAccessExpressionSyntax> _memberAccess = new List<MemberAccessExpressionSyntax>();
        private List<ElementAccessExpressionSyntax> _elementAccess = new List<ElementAccessExpressionSyntax>();
        private List<AssignmentExpressionSyntax> _assignments = new List<AssignmentExpressionSyntax>();
        private List<VariableDeclaratorSyntax> _declarators = new List<VariableDeclaratorSyntax>();
        /// <summary>
        /// These expressions never count as reads. FindUsage also adds to this list, so its
        /// exclusions carry over to candidates checked later in the same constructor.
        /// </summary>
        private List<ExpressionSyntax> _ignored = new List<ExpressionSyntax>();

        /// <summary>
        /// This value is passed as the level of each report.
        /// </summary>
        public uint Level { get; private set; } = 2u;

        public string ErrorCode => errorCode;

        public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType => EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.CSharp;

        public uint CWEId => 665u;

        public void VisitConstructorDeclaration(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ConstructorDeclarationSyntax node,
            AnalysisResults results)
        {
            // Because && binds tighter than ||, the method skips a constructor that has a
            // this(...) or base(...) initializer. It also skips one that has neither an assignment
            // nor an argument anywhere inside it.
            if (node.Initializer != null
                || !node.DescendantNodes().OfType<AssignmentExpressionSyntax>().Any()
                && !node.DescendantNodes().OfType<ArgumentSyntax>().Any())
            {
                return; // Skip: constructors without assignments or arguments can not affect on the result of analysis
            }

            // Setting the symbol turns on collection in the visit methods that follow. The handler
            // resets it once the constructor's subtree has been visited.
            _constructorSymbol = model.GetSymbol(node);
            visitInfo.AfterNodeVisit += VisitInfo_AfterBlockVisit;
        }

        /// <summary>
        /// The rule is evaluated first and the state is reset afterwards. Clearing first would
        /// leave ApplyRuleV3128 with empty lists. Resetting afterwards also keeps one constructor's
        /// nodes out of the next constructor.
        /// </summary>
        private void VisitInfo_AfterBlockVisit(
            object sender,
            AfterBlockVisitEventArgs e)
        {
            // The node carried by the event is cast to a constructor. The handler relies on being
            // subscribed only from VisitConstructorDeclaration.
            ApplyRuleV3128(e.Model, e.VisitInfo, (ConstructorDeclarationSyntax) e.Node, e.Results);

            _constructorSymbol = null;
            _identifiers.Clear();
            _arguments.Clear();
            _memberAccess.Clear();
            _elementAccess.Clear();
            _assignments.Clear();
            _declarators.Clear();
            _ignored.Clear();
        }

        /// <summary>
        /// The target is recorded as a write when it is a qualifying member. Unless the right side
        /// is a lambda or the assignment sits in Contract.Ensures, the whole assignment is also
        /// kept as a possible read through its right side.
        /// </summary>
        public void VisitAssignmentExpression(SemanticModelAdapter model,
                                              VisitInfo visitInfo,
                                              AssignmentExpressionSyntax node,
                                              AnalysisResults results)
        {
            if (_constructorSymbol == null)
            {
                return;
            }

            // Compound assignments such as += and assignments inside lambdas are left out of both
            // the writes and the reads.
            if (!IsAssignmentMatch(node))
            {
                return;
            }

            IdentifierNameSyntax leftIdentifier = GetIdentifierIfMatch(model, _constructorSymbol, node.Left);

            // Only the first write visited is kept for each variable. For example, in _a = 1;
            // Use(_a); _a = 2; the write of _a is taken from _a = 1, and reads are compared
            // against that position.
            if (   leftIdentifier != null
                && !_identifiers.Any(identifier => model.AreNodesTheSameVariable(identifier.Item1, leftIdentifier)))
            {
                _identifiers.Add(new Tuple<IdentifierNameSyntax, bool>(leftIdentifier, true));
            }

            // The write is recorded before this check. So _a = () => x still marks _a as written,
            // but its right side is not scanned as a read.
            if (IsLambda(node.Right) || IsInContractEnsures(model, node))
            {
                return;
            }

            _assignments.Add(node);
        }

        /// <summary>
        /// Each argument is sorted into one of four groups: a tuple-deconstruction write, a guarded
        /// read that goes to _ignored, a ref/out write, or a plain read.
        /// </summary>
        public void VisitArgument(SemanticModelAdapter model,
                                  VisitInfo visitInfo,
                                  ArgumentSyntax node,
                                  AnalysisResults results)
        {
            if (_constructorSymbol == null)
            {
                return;
            }

            // In (_a, _b) = (x, y) the left tuple's arguments are write targets. They are flagged
            // true so that GetParentAssignment later finds the enclosing deconstruction.
            if (IsTupleAssignmentArgument(node))
            {
                IdentifierNameSyntax argumentIdentifier = GetIdentifierIfMatch(model, _constructorSymbol, node.Expression);
                if (   argumentIdentifier != null
                    && !_identifiers.Any(identifier => model.AreNodesTheSameVariable(identifier.Item1, argumentIdentifier)))
                {
                    _identifiers.Add(new Tuple<IdentifierNameSyntax, bool>(argumentIdentifier, true));
                }
                return;
            }

            // These contexts do not count as reads: lambdas, invocations inside throw statements,
            // Equals/nameof calls, calls repeated in an enclosing if condition, expressions whose
            // value is known to be set and non-null, and Contract.Ensures.
            if (   node.IsInLambda()
                || IsInThrowStatement(node)
                || IsEqualsNameOfOrGuardArgument(model, node)
                || IsSetToNonNull(model, visitInfo, node.Expression)
                || IsInContractEnsures(model, node))
            {
                _ignored.Add(node.Expression);
                return;
            }

            // An argument whose RefOrOutKeyword token is present is treated as written by the
            // call. The flag is false so that the enclosing invocation becomes the expression
            // excluded from reads. Such arguments never enter _arguments.
            if (node.RefOrOutKeyword != default(SyntaxToken))
            {
                IdentifierNameSyntax argumentIdentifier = GetIdentifierIfMatch(model, _constructorSymbol, node.Expression);
                if (   argumentIdentifier != null
                    && !_identifiers.Any(identifier => model.AreNodesTheSameVariable(identifier.Item1, argumentIdentifier)))
                {
                    _identifiers.Add(new Tuple<IdentifierNameSyntax, bool>(argumentIdentifier, false));
                }
                return;
            }

            _arguments.Add(node);
        }

        /// <summary>
        /// The check is true only when the argument sits directly in a tuple that is the left side
        /// of an assignment.
        /// </summary>
        private bool IsTupleAssignmentArgument(ArgumentSyntax argument) =>
            argument.Parent is TupleExpressionSyntax tuple && tuple.Parent is AssignmentExpressionSyntax assignment && assignment.Left == tuple;

        public void VisitMemberAccessExpression(SemanticModelAdapter model,
                                                VisitInfo visitInfo,
                                                MemberAccessExpressionSyntax node,
                                                AnalysisResults results)
        {
            if (_constructorSymbol == null)
            {
                return;
            }

            // With no identifier passed, IsMemberAccessException only checks whether the parent is
            // a ?. access or a member binding. For example, this._a in this._a?.Foo is ignored.
            if (   IsMemberAccessException(model, node.Parent)
                || node.IsInLambda()
                || IsSetToNonNull(model, visitInfo, node.Expression)
                || IsInContractEnsures(model, node))
            {
                _ignored.Add(node);
                return;
            }

            // FindUsage later compares this access's receiver with the member, so _a.Count counts
            // as a read of _a.
            _memberAccess.Add(node);
        }

        public void VisitElementAccessExpression(SemanticModelAdapter model,
                                                 VisitInfo visitInfo,
                                                 ElementAccessExpressionSyntax node,
                                                 AnalysisResults results)
        {
            if (_constructorSymbol == null)
            {
                return;
            }

            if (   node.IsInLambda()
                || IsSetToNonNull(model, visitInfo, node.Expression)
                || IsInContractEnsures(model, node))
            {
                _ignored.Add(node);
                return;
            }

            // An indexer access such as _a[0] counts as a read of its receiver, just as a member
            // access does.
            _elementAccess.Add(node);
        }

        public void VisitVariableDeclarator(SemanticModelAdapter model,
                                            VisitInfo visitInfo,
                                            VariableDeclaratorSyntax node,
                                            AnalysisResults results)
        {
            if (_constructorSymbol == null)
            {
                return;
            }

            // Without an initializer nothing is read. Lambda initializers and declarations inside
            // lambdas are skipped because their code need not run during the constructor.
            if (   node.Initializer == null
                || IsLambda(node.Initializer.Value)
                || node.IsInLambda())
            {
                return;
            }

            _declarators.Add(node);
        }

        /// <summary>
        /// For each recorded write, the method resolves the symbol and type and finds the
        /// expression that performs the write. It then looks for the earliest collected read placed
        /// before it. A report is issued unless a member called before that read assigns the
        /// variable.
        /// </summary>
        private void ApplyRuleV3128(SemanticModelAdapter model,
                                    VisitInfo visitInfo,
                                    ConstructorDeclarationSyntax node,
                                    AnalysisResults results)
        {
            foreach (Tuple<IdentifierNameSyntax, bool> tuple in _identifiers)
            {
                ISymbol identifierSymbol = model.GetSymbol(tuple.Item1);
                if (identifierSymbol == null)
                {
                    continue;
                }

                ITypeSymbol identifierTypeSymbol = model.GetTypeSymbol(tuple.Item1);
                // Candidates whose type cannot be resolved are skipped.
                if (   identifierTypeSymbol == null
                    || identifierTypeSymbol.TypeKind == TypeKind.Error
                    || identifierTypeSymbol.TypeKind == TypeKind.Unknown)
                {
                    continue;
                }

                // For readonly fields, helper methods and property bodies cannot be the real
                // setter in a way IsSetByCalledMember accepts, so that exception is not applied to them.
                bool immutableState = (identifierSymbol as IFieldSymbol)?.IsReadOnly == true;

                ExpressionSyntax parent;
                if (tuple.Item2)
                {
                    parent = GetParentAssignment(tuple.Item1);
                }
                else
                {
                    parent = GetParentInvocation(tuple.Item1);
                }

                // The candidate is dropped when no enclosing simple assignment, or no argument
                // list of an invocation, is found above the identifier.
                if (parent == null)
                {
                    continue;
                }

                SyntaxNode usage = FindUsage(model, visitInfo, parent, tuple.Item1);
                if (usage == null)
                {
                    continue;
                }

                // Only calls and property references that start before the read are checked. A
                // helper that sets the member after the read therefore does not prevent the
                // report.
                if (   !immutableState
                    && IsSetByCalledMember(model, node, tuple.Item1, identifierSymbol, usage.SpanStart))
                {
                    continue;
                }

                // GetIdentifierIfMatch lets through only fields and properties, so any kind other
                // than Field is reported as property.
                string message = string.Format(AnalyzerResources.V3128Message,
                                               tuple.Item1.GetNormalizedText(),
                                               identifierSymbol.Kind == SymbolKind.Field ? "field" : "property");
                var identifierLine = tuple.Item1.GetLineNumber();
                var usageLine = usage.GetLineNumber();
                var lines = usageLine != identifierLine ? new List<int> {usageLine, identifierLine} : new List<int> {usageLine};

                results.AppendError(this,
                                    lines,
                                    message,
                                    level: Level);
            }
        }

        /// <summary>
        /// The method returns the earliest read of the identifier that starts before the write, or
        /// null if there is none. It checks five groups in turn and merges them with SelectUsage.
        /// Reads of the identifier that are not before the write are added to _ignored. That
        /// rejects assignments and initializers whose right side contains them.
        /// </summary>
        private SyntaxNode FindUsage(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ExpressionSyntax expressionToExclude,
            IdentifierNameSyntax identifier)
        {
            SyntaxNode result = null;

            // A read qualifies only if it starts before the write identifier's own position.
            int identifierSpanStart = identifier.SpanStart;
	        SyntaxNode node;

            var identifierArguments = _arguments.Where(arg => model.AreNodesTheSameVariable(arg.Expression, identifier));
            var precedingIdentifierArguments = identifierArguments.Where(
                arg => arg.SpanStart < identifierSpanStart && !_ignored.Contains(arg.Expression)
            );

            // The queries are deferred, so the one below runs again against the enlarged _ignored
            // list. The result does not change, because only non-preceding or already ignored
            // items were added.
            _ignored.AddRange(identifierArguments.Except(precedingIdentifierArguments).Select(arg => arg.Expression));

            // The first match is taken in collection order. SelectUsage then keeps whichever
            // candidate starts earliest.
            node = precedingIdentifierArguments.FirstOrDefault();
            if (node != null)
            {
                result = SelectUsage(result, node);
            }

            var identifierMemberAccess = _memberAccess.Where(access => model.AreNodesTheSameVariable(access.Expression, identifier));
            var precedingIdentifierMemberAccess = identifierMemberAccess.Where(
                access => access.SpanStart < identifierSpanStart && !_ignored.Contains(access)
            );

            _ignored.AddRange(identifierMemberAccess.Except(precedingIdentifierMemberAccess));

            node = precedingIdentifierMemberAccess.FirstOrDefault();
            if (node != null)
            {
                result = SelectUsage(result, node);
            }

            var identifierElementsAccess = _elementAccess.Where(access => model.AreNodesTheSameVariable(access.Expression, identifier));
            var precedingIdentifierElementsAccess = identifierElementsAccess.Where(
                access => access.SpanStart < identifierSpanStart && !_ignored.Contains(access)
            );

            _ignored.AddRange(identifierElementsAccess.Except(precedingIdentifierElementsAccess));

            node = precedingIdentifierElementsAccess.FirstOrDefault();
            if (node != null)
            {
                result = SelectUsage(result, node);
            }

            node = _assignments.Where(assign =>
                                      {
                                          // The left side must be a different variable. An earlier
                                          // write to the same variable is a write, not a read.
                                          if (assign.SpanStart < identifierSpanStart
                                              && !model.AreNodesTheSameVariable(assign.Left, identifier))
                                          {
                                              // The right side must read the identifier directly,
                                              // outside lambdas and not as another object's
                                              // member. It must also not contain the write itself.
                                              // For example, in _b = _a = 1 the outer assignment
                                              // starts before _a and mentions it, but it contains
                                              // the write _a = 1, so it is not a read.
                                              if (    assign.Right
                                                              .DescendantNodesAndSelf()
                                                              .OfType<IdentifierNameSyntax>()
                                                              .Any(
                                                                   ident =>    model.AreNodesTheSameVariable(ident, identifier)
                                                                            && !IsMemberAccessException(model, ident.Parent, identifier)
                                                                            && !ident.IsInLambda()
                                                               )
                                                  && !assign.Right
                                                            .DescendantNodesAndSelf()
                                                            .OfType<ExpressionSyntax>()
                                                            .Any(expr => model.CompareExpressions(expr, expressionToExclude))
                                              )
                                              {
                                                  // A right side that contains any guarded expression
                                                  // from _ignored is rejected as a whole. This
                                                  // includes a known non-null access or an argument
                                                  // inside nameof.
                                                  return !assign.Right
                                                                .DescendantNodesAndSelf()
                                                                .OfType<ExpressionSyntax>()
                                                                .Any(expr => _ignored.Contains(expr));
                                              }
                                          }

                                          return false;
                                      })
                             .FirstOrDefault();
            if (node != null)
            {
                result = SelectUsage(result, node);
            }

            // Local initializers are checked like assignment right sides. No left-side check is
            // needed because a local declarator cannot be the member. For example, var x = _a = 1;
            // is excluded through the write it contains.
            node = _declarators
                   .Where(declarator =>
                          {
                              if (declarator.SpanStart < identifierSpanStart)
                              {
                                  if (    declarator.Initializer.Value
                                                    .DescendantNodesAndSelf()
                                                    .OfType<IdentifierNameSyntax>()
                                                    .Any(
                                                         ident =>    model.AreNodesTheSameVariable(ident, identifier)
                                                                  && !IsMemberAccessException(model, ident.Parent, identifier)
                                                                  && !ident.IsInLambda()
                                                     )
                                      && !declarator.Initializer.Value
                                                    .DescendantNodesAndSelf()
                                                    .OfType<ExpressionSyntax>()
                                                    .Any(expr => model.CompareExpressions(expr, expressionToExclude))
                                  )
                                  {
                                      return !declarator.Initializer.Value
                                                        .DescendantNodesAndSelf()
                                                        .OfType<ExpressionSyntax>()
                                                        .Any(expr => _ignored.Contains(expr));
                                  }
                              }

                              return false;
                          })
                   .FirstOrDefault();
            if (node != null)
            {
                result = SelectUsage(result, node);
            }

            return result;
        }

        /// <summary>
        /// The method keeps the node that starts earlier, and the current one on a tie. For
        /// example, a current node at 120 and a candidate at 80 yield the candidate.
        /// </summary>
        private SyntaxNode SelectUsage(SyntaxNode current, SyntaxNode candidate)
        {
            if (current == null)
            {
                return candidate;
            }
            else if (candidate.SpanStart >= current.SpanStart)
            {
                return current;
            }
            else
            {
                return candidate;
            }
        }

        /// <summary>
        /// A parent that is a ?. access or a member binding always counts as an exception. With an
        /// identifier given, a simple member access counts as an exception unless the identifier is
        /// its receiver or it is this.&lt;identifier&gt;. So _a.X and this._a are reads, while
        /// other._a is not.
        /// </summary>
        private bool IsMemberAccessException(SemanticModelAdapter model, SyntaxNode node, IdentifierNameSyntax identifier = null)
        {
            if (node.IsKind(SyntaxKind.MemberBindingExpression) || node.IsKind(SyntaxKind.ConditionalAccessExpression))
            {
                return true;
            }

            if (identifier == null)
            {
                return false;
            }

            if (node.IsKind(SyntaxKind.SimpleMemberAccessExpression))
            {
                var memberAccess = node as MemberAccessExpressionSyntax;

                // This reads as receiver-matches || (receiver is this && name-matches), because &&
                // binds tighter than ||.
                if (   model.AreNodesTheSameVariable(memberAccess.Expression, identifier)
                    || memberAccess.Expression.Kind() == SyntaxKind.ThisExpression
                    && model.AreNodesTheSameVariable(memberAccess.Name, identifier))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        private bool IsLambda(ExpressionSyntax expression)
        {
            // Parentheses are removed first, so (() => x) still counts as a lambda.
            ExpressionSyntax expr = expression.SkipParenthesize();
            return expr.Kind() == SyntaxKind.AnonymousMethodExpression ||
                   expr.Kind() == SyntaxKind.SimpleLambdaExpression ||
                   expr.Kind() == SyntaxKind.ParenthesizedLambdaExpression;
        }

        /// <summary>
        /// Returns true for arguments of Equals or nameof calls. It also returns true for an
        /// invocation that also appears in the condition of the nearest enclosing if statement,
        /// which includes a call that sits inside that condition itself. For example, with if
        /// (IsValid(_a)) { Log(IsValid(_a)); }, both arguments are treated as guards.
        /// </summary>
        private bool IsEqualsNameOfOrGuardArgument(SemanticModelAdapter model, ArgumentSyntax arg)
        {
            InvocationExpressionSyntax invocation = GetParentInvocation(arg);
            if (invocation == null)
            {
                return false;
            }

            // The whole callee text is compared, so this matches only unqualified calls such as
            // Equals(x) or nameof(x). Qualified Equals calls are handled below.
            var methodName = invocation.Expression.GetNormalizedText();
            if (methodName == InvocationNameEquals || methodName == InvocationNameNameOf)
            {
                return true; // instance.Equals(value), parameterName: nameof(field)
            }

            if (    invocation.Expression is MemberAccessExpressionSyntax
                 && (invocation.Expression as MemberAccessExpressionSyntax).Name.GetNormalizedText() == InvocationNameEquals)
            {
                return true; // object.Equals(field, value)
            }

            SyntaxNode current = invocation;
            // The walk stops at the first if statement above the invocation, so outer if
            // statements are never checked.
            while (current != null)
            {
                if (current.IsKind(SyntaxKind.IfStatement))
                {
                    var condition = (current as IfStatementSyntax).Condition;
                    return condition.DescendantNodesAndSelf()
                                    .OfType<InvocationExpressionSyntax>()
                                    .Any(inv => model.AreInvocationElementsEqual(inv, invocation));
                }

                current = current.Parent;
            }

            return false;
        }

        /// <summary>
        /// Returns true when a same-class member used before the read assigns the identifier with a
        /// plain =. The first pass covers invoked methods, scanning their block or expression body.
        /// The second covers referenced properties, scanning their expression body or block-bodied
        /// accessors. Only the first declaring syntax of each member is inspected, and methods
        /// called from those bodies are not followed.
        /// </summary>
        private bool IsSetByCalledMember(
            SemanticModelAdapter model,
            ConstructorDeclarationSyntax node,
            IdentifierNameSyntax identifier,
            ISymbol identifierSymbol,
            int usageSpanStart)
        {
            foreach (InvocationExpressionSyntax invocation in node.DescendantNodes().OfType<InvocationExpressionSyntax>().Where(
                         invocation => invocation.SpanStart < usageSpanStart))
            {
                ISymbol invocationSymbol = model.GetSymbol(invocation);

                if (    invocationSymbol != null
                     && invocationSymbol.ContainingType.EqualsSymbol(identifierSymbol.ContainingType, false)
                     && invocationSymbol.DeclaringSyntaxReferences.Any())
                {
                    ImmutableArray<SyntaxReference> declarationSyntaxReferences = invocationSymbol.DeclaringSyntaxReferences;
                    // Anything other than an ordinary method declaration, such as a local function
                    // or an accessor, yields null here and is skipped.
                    var methodDeclaration = declarationSyntaxReferences[0].GetSyntax() as MethodDeclarationSyntax;
                    if (methodDeclaration != null)
                    {
                        SyntaxNode statements = (methodDeclaration.Body as CSharpSyntaxNode) ?? methodDeclaration.ExpressionBody;
                        if (statements != null)
                        {
                            if (statements.DescendantNodes()
                                     .OfType<AssignmentExpressionSyntax>()
                                     .Any(assign =>    assign.Kind() == SyntaxKind.SimpleAssignmentExpression
                                                    && model.AreNodesTheSameVariable(assign.Left, identifier)))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            foreach (IdentifierNameSyntax ident in node.DescendantNodes().OfType<IdentifierNameSyntax>().Where(ident => ident.SpanStart < usageSpanStart))
            {
                ISymbol identSymbol = model.GetSymbol(ident);

                if (    identSymbol != null
                     && identSymbol.ContainingType.EqualsSymbol(identifierSymbol.ContainingType, false)
                     && identSymbol.Kind == SymbolKind.Property && identSymbol.DeclaringSyntaxReferences.Any())
                {
                    ImmutableArray<SyntaxReference> declarationSyntaxReferences = identSymbol.DeclaringSyntaxReferences;
                    var propertyDeclaration = declarationSyntaxReferences[0].GetSyntax() as PropertyDeclarationSyntax;

                    if (propertyDeclaration != null)
                    {
                        if (propertyDeclaration.ExpressionBody?.Expression != null)
                        {
                            if (V3128CSharpRule.IdentifierAssignedInConstructorOrBlock(model, identifier, propertyDeclaration.ExpressionBody.Expression))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (propertyDeclaration.AccessorList?.Accessors != null)
                            {
                                foreach (AccessorDeclarationSyntax accessor in propertyDeclaration.AccessorList.Accessors)
                                {
                                    // Only accessors with a block body are scanned.
                                    // Expression-bodied accessors inside an accessor list are not.
                                    if (accessor.Body != null && V3128CSharpRule.IdentifierAssignedInConstructorOrBlock(model, identifier, accessor.Body))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The check is true when any plain = assignment inside the given node has the identifier's
        /// variable on its left.
        /// </summary>
        private static bool IdentifierAssignedInConstructorOrBlock(SemanticModelAdapter model, IdentifierNameSyntax identifier, SyntaxNode declaration)
        {
            return declaration.DescendantNodes()
                              .OfType<AssignmentExpressionSyntax>()
                              .Any(assign =>    assign.Kind() == SyntaxKind.SimpleAssignmentExpression
                                             && model.AreNodesTheSameVariable(assign.Left, identifier));
        }

        private bool IsInThrowStatement(ArgumentSyntax arg)
        {
            // The argument must sit in an invocation's argument list, such as throw new
            // X(Format(_a)). The walk then climbs to any enclosing throw statement.
            InvocationExpressionSyntax invocation = GetParentInvocation(arg);
            if (invocation == null)
                return false;

            SyntaxNode node = invocation;
            while (node != null)
            {
                if (node.IsKind(SyntaxKind.ThrowStatement))
                {
                    return true;
                }
                node = node.Parent;
            }

            return false;
        }

        private bool IsSetToNonNull(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax expression)
        {
            // this, base, and expressions whose type is not a reference or nullable type are never
            // treated as known non-null.
            if (   expression.Kind() == SyntaxKind.ThisExpression
                || expression.Kind() == SyntaxKind.BaseExpression
                || !model.GetTypeSymbol(expression).IsReferenceTypeOrNullable())
            {
                return false;
            }

            // The reference's tracked value is looked up in the current parent container. Only a
            // value that is set and known not to be null returns true. Unknown or possibly null
            // values return false.
            var referenceValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, expression, true);
            if (referenceValue.State == VirtualState.Set && referenceValue.IsNull == false)
            {
                return true;
            }
            
            return false;
        }

        private bool IsInContractEnsures(SemanticModelAdapter model, SyntaxNode node)
        {
            // Every enclosing invocation up to the root is checked, so nesting at any depth inside
            // Contract.Ensures is found. The match requires both the method name and the full name
            // of the containing type.
            while (node != null)
            {
                if (node.IsKind(SyntaxKind.InvocationExpression))
                {
                    var invocationSymbol = model.GetSymbol(node) as IMethodSymbol;
                    if (   invocationSymbol != null
                        && invocationSymbol.Name == InvocationNameEnsures
                        && invocationSymbol.ContainingType.FullName() == typeof(System.Diagnostics.Contracts.Contract).FullName)
                    {
                        return true; // Contract.Ensures(model != null);
                    }
                }
                node = node.Parent;
            }
            return false;
        }

        private bool IsAssignmentMatch(AssignmentExpressionSyntax assign)
        {
            // Only plain = outside lambdas qualifies, because compound operators read the old
            // value and lambda bodies may run later.
            return assign.Kind() == SyntaxKind.SimpleAssignmentExpression && !assign.IsInLambda();
        }

        /// <summary>
        /// Returns the name node for x or this.x only when it names an instance field or property
        /// of the constructor's own class that is declared in source and has no non-null
        /// initializer. Properties must also pass TypeUtils.IsTrivialProperty, and a null result
        /// there counts as not trivial. Otherwise it returns null.
        /// </summary>
        private IdentifierNameSyntax GetIdentifierIfMatch(SemanticModelAdapter model, ISymbol constructorSymbol, ExpressionSyntax expr)
        {
            var identifier = expr as IdentifierNameSyntax;
            if (identifier == null)
            {
                var memberAccess = expr as MemberAccessExpressionSyntax;
                if (memberAccess != null && memberAccess.Expression is ThisExpressionSyntax)
                {
                    identifier = memberAccess.Name as IdentifierNameSyntax;
                }

                // A this.member access whose name is not a plain identifier, such as a generic
                // name, is rejected.
                if (identifier == null)
                {
                    return null;
                }
            }

            var identifierSymbol = model.GetSymbol(identifier);
            if (    identifierSymbol == null
                 || (identifierSymbol.Kind != SymbolKind.Field && identifierSymbol.Kind != SymbolKind.Property)
                 || !identifierSymbol.ContainingType.EqualsSymbol(constructorSymbol.ContainingType, false)
                 || identifierSymbol.IsStatic
                 || !identifierSymbol.DeclaringSyntaxReferences.Any())
            {
                return null;
            }

            if (identifierSymbol is IPropertySymbol propertySymbol)
            {
                if (!TypeUtils.IsTrivialProperty(model, propertySymbol, false).GetValueOrDefault())
                {
                    return null;
                }
            }

            // For a field this is its VariableDeclaratorSyntax, and for a property its
            // PropertyDeclarationSyntax. The checks below reject members that start with a
            // non-null value. For example, = new List<int>() returns null, while = null or no
            // initializer is kept.
            var identifierDeclaration = identifierSymbol.DeclaringSyntaxReferences[0].GetSyntax();

            if (identifierDeclaration is PropertyDeclarationSyntax)
            {
                var initializer = (identifierDeclaration as PropertyDeclarationSyntax).Initializer;
                if (initializer != null && initializer.Value.SkipParenthesize().Kind() != SyntaxKind.NullLiteralExpression)
                {
                    return null;
                }
            }

            if (identifierDeclaration is VariableDeclaratorSyntax)
            {
                var initializer = (identifierDeclaration as VariableDeclaratorSyntax).Initializer;
                if (initializer != null && initializer.Value.SkipParenthesize().Kind() != SyntaxKind.NullLiteralExpression)
                {
                    return null;
                }
            }

            return identifier;
        }

        /// <summary>
        /// The walk starts at the node itself and returns the nearest enclosing plain assignment.
        /// For a tuple target that is the deconstruction, and in _b = (_a = 1) it is the inner
        /// assignment.
        /// </summary>
        private AssignmentExpressionSyntax GetParentAssignment(SyntaxNode node)
        {
            while (node != null)
            {
                if (node.IsKind(SyntaxKind.SimpleAssignmentExpression))
                {
                    return node as AssignmentExpressionSyntax;
                }
                node = node.Parent;
            }
            return null;
        }

        private InvocationExpressionSyntax GetParentInvocation(SyntaxNode node)
        {
            while (node != null)
            {
                // Argument lists of object creations are passed over and the walk continues
                // upward. So an argument of new X(...) resolves to an outer invocation if there is
                // one, and to null otherwise.
                if (node.IsKind(SyntaxKind.ArgumentList) && node.Parent.IsKind(SyntaxKind.InvocationExpression))
                {
                    return node.Parent as InvocationExpressionSyntax;
                }
                node = node.Parent;
            }
            return null;
        }
    }
}
