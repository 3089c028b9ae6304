/*
 * Reports an `as` conversion whose result is stored in a variable when the code after it
 * null-checks the converted expression instead of that variable. VisitBinaryExpression first
 * filters out several cases: upcasts, direct null comparisons of the conversion, braceless if
 * bodies, conversions that are not stored, and value-type targets. It then takes the source (the
 * left operand) and the target (the assigned expression or declarator) and runs V3019Walker over
 * the container of the enclosing statement. The walker starts once it reaches the conversion and
 * records the first later null check of the source. It clears that record when the target is
 * null-checked. A record that survives is reported together with the conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Diagnostic engine class that allows analyzing objects
    /// </summary>
    public class V3019CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule
    {
        /// <summary>
        /// Error code
        /// </summary>
        public const string errorCode = "V3019";
        /// <summary>
        /// Level of error importance
        /// </summary>
        private const uint defaultLevel = 1;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => errorCode;

        public uint Level => defaultLevel;

        public uint CWEId => 697;

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
        {
            // Roslyn models `as` (and `is`) as binary expressions, so every other binary kind
            // leaves here.
            if (node.Kind() != SyntaxKind.AsExpression)
                return;
            var leftTypeSymbol = model.GetTypeSymbol(node.Left);
            var rightTypeSymbol = model.GetTypeSymbol(node.Right);
            if (leftTypeSymbol == null || rightTypeSymbol == null)
                return;
            // An upcast or identity conversion is skipped, such as `list as IEnumerable` where the
            // left type already implements the right one. In that case the right type is in the
            // set GetAllBaseTypesInterfacesAndSelf returns for the left type.
            if (leftTypeSymbol.GetAllBaseTypesInterfacesAndSelf().Contains(rightTypeSymbol))
                return;
            var asExpression = node;
            var parent = asExpression.Parent;
            if (parent == null)
                return;
            // Skip the following scenario:
            // if (derived != null)
            //    base.XXX(derived, YYY)
            {
                var statement = asExpression.UpTo<StatementSyntax>();
                // If the statement holding the conversion is the then-branch of an if without
                // braces, as in `if (d != null) Use(b as T);`, nothing is reported. With braces,
                // that statement's parent is the Block, so this check does not fire.
                if (statement?.Parent is IfStatementSyntax ifStatement && ifStatement.Statement == statement)
                    return;
            }
            // Skip parentheses around the conversion
            while (parent.IsKind(SyntaxKind.ParenthesizedExpression))
                parent = parent.Parent;
            // Skip direct comparisons of the conversion result with null
            if (parent is BinaryExpressionSyntax binaryParentExpression)
                if (binaryParentExpression.Left.Kind() == SyntaxKind.NullLiteralExpression ||
                    binaryParentExpression.Right.Kind() == SyntaxKind.NullLiteralExpression)
                    return;
            // The golden path:
            // derived = base as SomeType
            // Get the base identifier
            var baseIdentifier = GetBaseIdentifier(model, node);
            if (baseIdentifier == null)
                return;
            // Get the derived identifier
            var derivedIdentifier = GetDerivedIdentifier(model, node);
            // A null result means the conversion is not stored. For example, `Use(b as T);`
            // reaches a statement before any assignment or declarator.
            if (derivedIdentifier == null)
                return;
            // `var n = o as int?;` declares an int? local, and since Nullable<T> is a value type
            // such conversions are skipped.
            if (model.GetSymbol(derivedIdentifier.Item1) is ILocalSymbol derivedSymbol
                && derivedSymbol.Type != null
                && derivedSymbol.Type.IsValueType)
                return;
            // The walker visits the parent of this statement, normally the enclosing block. That
            // lets it see the statements after the conversion; nodes before the conversion are
            // visited but ignored until StartSearch is set.
            var tail = GetParentStatement(node);
            if (tail == null)
                return;
            var finder = new V3019Walker(model, baseIdentifier.Item1, derivedIdentifier.Item1, node);
            finder.Visit(tail.Parent);
            if (!(finder.BadNode is null))
            {
                // The report carries two nodes, the null check first and the conversion second.
                // The verbose message is filled with the null-checked text and the target's text.
                results.AppendError(
                                    this,
                                    new List<SyntaxNode>
                                    {
                                        finder.BadNode, node
                                    },
                                    AnalyzerResources.V3019Message,
                                    string.Format(
                                                  AnalyzerResources.V3019VerboseMessage,
                                                  finder.BadNode.GetNormalizedText(),
                                                  derivedIdentifier.Item2
                                                 )
                                   );
            }
        }

        /// <summary>
        /// The source is the left operand exactly as written, for example `obj.Field` in `obj.Field
        /// as T`, paired with its raw text.
        /// </summary>
        private Tuple<ExpressionSyntax, string> GetBaseIdentifier(SemanticModelAdapter model, BinaryExpressionSyntax asExpression)
        {
            return new Tuple<ExpressionSyntax, string>(asExpression.Left, asExpression.Left.ToString());
        }

        /// <summary>
        /// Climbs from the conversion to the first assignment or declarator. For `this.d = b as T`
        /// it returns `this.d` with its normalized text. For `var d = b as T` it returns the
        /// declarator and `d`.
        /// </summary>
        private Tuple<SyntaxNode, string> GetDerivedIdentifier(SemanticModelAdapter model, BinaryExpressionSyntax asExpression)
        {
            SyntaxNode parent = asExpression.Parent;
            while (parent != null)
            {
                if (parent is StatementSyntax) // if we found statement while searching then we found NO ASSIGN STMT, so no need to go any further
                    return null;
                if (parent is AnonymousFunctionExpressionSyntax) // Anonymous/Lambda shenanigans
                    return null;
                // A conversion that is an operand of `??`, as in `d = (b as T) ?? fallback`, is
                // not treated as stored.
                if (parent is BinaryExpressionSyntax binaryExpressionSyntax && binaryExpressionSyntax.Kind() == SyntaxKind.CoalesceExpression)
                    return null;
                if (parent is AssignmentExpressionSyntax assignment)
                {
                    return new Tuple<SyntaxNode, string>(assignment.Left, assignment.Left.GetNormalizedText());
                }
                if (parent is VariableDeclaratorSyntax variableDeclarator)
                {
                    return new Tuple<SyntaxNode, string>(variableDeclarator, variableDeclarator.Identifier.Text);
                }
                parent = parent.Parent;
            }
            return null;
        }

        /// <summary>
        /// Returns the nearest enclosing statement that has a parent node. A parentless statement
        /// is passed over and the climb continues; the result is null when none is found.
        /// </summary>
        private static StatementSyntax GetParentStatement(SyntaxNode asExpression)
        {
            var parent = asExpression.Parent;
            while (parent != null)
            {
                var statement = parent as StatementSyntax;
                if (statement != null)
                {
                    var blockParent = statement.Parent;
                    if (blockParent != null)
                        return statement;
                }
                parent = parent.Parent;
            }
            return null;
        }

        /// <summary>
        /// These are descent predicates for DescendantNodesAndSelf. A false result stops descent
        /// below that node, but the node itself is still yielded. ConditionalSkipper keeps lookups
        /// out of `?:` branches, and BinarySkipper keeps them out of nested binary operators.
        /// </summary>
        internal static Func<SyntaxNode, bool> ConditionalSkipper = (node) => !(node is ConditionalExpressionSyntax);
        internal static Func<SyntaxNode, bool> BinarySkipper = (node) => !(node is BinaryExpressionSyntax);
        /// <summary>
        /// Member access is entered only when its target is `this` or `base`. So `this.b` yields
        /// the identifier `b`, while `b.Prop` yields no identifier and the first-identifier lookup
        /// returns null.
        /// </summary>
        internal static Func<SyntaxNode, bool> MemberAccessSkipper = (node) =>
        {
            var memberAccess = node as MemberAccessExpressionSyntax;
            if (memberAccess is null)
                return true;
            return memberAccess.Expression is ThisExpressionSyntax || memberAccess.Expression is BaseExpressionSyntax;
        };

        private class V3019Walker : CSharpSyntaxWalker
        {
            protected SemanticModelAdapter Model { get; private set; }
            protected ExpressionSyntax BaseIdentifier { get; private set; }
            protected SyntaxNode DerivedIdentifier { get; private set; }
            protected BinaryExpressionSyntax AsExpression { get; private set; }
            /// <summary>
            /// This flag becomes true only after the conversion's own subtree has been walked. It
            /// turns false again after the first recording, so only the first later null check of
            /// the source is kept.
            /// </summary>
            protected bool CanCommitBadNode { get; private set; } = false;
            /// <summary>
            /// StartSearch is set when the walker reaches the conversion. Before that,
            /// CommitBadNode and the assignment check do nothing.
            /// </summary>
            protected bool StartSearch { get; private set; } = false;
            /// <summary>
            /// StopSearch halts descent only in VisitBinaryExpression and
            /// VisitConditionalAccessExpression. The other visitors do not read it.
            /// </summary>
            protected bool StopSearch { get; private set; } = false;
            public SyntaxNode BadNode { get; private set; } = null;

            public V3019Walker(SemanticModelAdapter model, ExpressionSyntax baseIdentifier, SyntaxNode derivedIdentifier, BinaryExpressionSyntax asExpression) : base(SyntaxWalkerDepth.Node)
            {
                Model = model;
                BaseIdentifier = baseIdentifier;
                DerivedIdentifier = derivedIdentifier;
                AsExpression = asExpression;
            }

            private bool IsSameVariable(SyntaxNode first, SyntaxNode second)
            {
                return SyntaxNodeUtils.AreNodesTheSameVariable(Model, first, second, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true);
            }

            /// <summary>
            /// Identifiers in for declarations and while or do-while conditions are ignored. The
            /// source matches directly or, when it is a conditional access like `a?.b`, through its
            /// inner expression `a`. Matching the target clears any recorded node and stops the
            /// search. So `if (b == null) return; if (d == null) ...` ends with no report.
            /// </summary>
            private void CommitBadNode(IdentifierNameSyntax identifier)
            {
                if (!StartSearch)
                    return;
                if (identifier == null)
                    return;
                if (identifier.IsInsideForDeclaration() || identifier.IsInsideWhileCondition() || identifier.IsInsideDoWhileCondition())
                    return;
                if (CanCommitBadNode)
                {
                    bool shouldCommitBadNode = IsSameVariable(identifier, BaseIdentifier);
                    ConditionalAccessExpressionSyntax conditionalBaseIdentifier = BaseIdentifier as ConditionalAccessExpressionSyntax;
                    if (conditionalBaseIdentifier != null)
                        shouldCommitBadNode = shouldCommitBadNode || IsSameVariable(identifier, conditionalBaseIdentifier.Expression);
                    if (shouldCommitBadNode)
                    {
                        BadNode = identifier;
                        CanCommitBadNode = false;
                    }
                }
                // This runs even when CanCommitBadNode is false, so a target check made after the
                // source check still cancels the report.
                if (IsSameVariable(identifier, DerivedIdentifier))
                {
                    BadNode = null;
                    StopSearch = true;
                    return;
                }
            }

            public override void VisitBinaryExpression(BinaryExpressionSyntax node)
            {
                if (StopSearch)
                    return;
                // For the conversion itself, StartSearch is set before its children are walked and
                // CanCommitBadNode only afterwards. As a result, identifiers inside the conversion
                // can never be recorded.
                if (node == AsExpression)
                {
                    StartSearch = true;
                    base.VisitBinaryExpression(node);
                    CanCommitBadNode = true;
                    return;
                }
                // Children are visited before this node's own checks, so nested null checks are
                // handled inner-first.
                base.VisitBinaryExpression(node);
                // `??` counts as a null check of the first identifier on its left; `b ?? other`
                // checks `b`. The return keeps the null-literal checks below from also running on
                // the same node.
                if (node.Kind() == SyntaxKind.CoalesceExpression)
                {
                    var idnt = node.Left.DescendantNodesAndSelf(item => ConditionalSkipper(item)
                                                                        && BinarySkipper(item)
                                                                        && MemberAccessSkipper(item)).OfType<IdentifierNameSyntax>().FirstOrDefault();
                    CommitBadNode(idnt);
                    return;
                }
                // Any binary expression with a null literal on one side counts, for example `null
                // == b` or `b != null`. Unlike the `??` case, nested binary operators in the other
                // operand are searched here.
                if (node.Left.Kind() == SyntaxKind.NullLiteralExpression)
                {
                    var idnt = node.Right.DescendantNodesAndSelf(item => ConditionalSkipper(item)
                                                                         && MemberAccessSkipper(item)).OfType<IdentifierNameSyntax>().FirstOrDefault();
                    CommitBadNode(idnt);
                }
                if (node.Right.Kind() == SyntaxKind.NullLiteralExpression)
                {
                    var idnt = node.Left.DescendantNodesAndSelf(item => ConditionalSkipper(item)
                                                                        && MemberAccessSkipper(item)).OfType<IdentifierNameSyntax>().FirstOrDefault();
                    CommitBadNode(idnt);
                }
            }

            public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
            {
                if (StopSearch)
                    return;
                // `b?.Foo()` counts as a null check of `b`. It is recorded before descending into
                // the access.
                var idnt = node.Expression.DescendantNodesAndSelf(item => ConditionalSkipper(item)
                                                                          && BinarySkipper(item)
                                                                          && MemberAccessSkipper(item)).OfType<IdentifierNameSyntax>().FirstOrDefault();
                CommitBadNode(idnt);
                base.VisitConditionalAccessExpression(node);
            }

            public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
            {
                var idnt = node.Expression.DescendantNodesAndSelf(item => ConditionalSkipper(item)
                                                                          && MemberAccessSkipper(item)).OfType<IdentifierNameSyntax>().FirstOrDefault();
                // If the target is a Nullable value used through member access, such as
                // `d.HasValue`, the search stops. The test compares the type symbol's Name with
                // "Nullable". This runs regardless of StartSearch and StopSearch.
                if ((!(idnt is null)) && IsSameVariable(idnt, DerivedIdentifier))
                {
                    var identifierType = Model.GetTypeSymbol(idnt);
                    if (identifierType is not null && identifierType.Name == "Nullable")
                    {
                        StopSearch = true;
                    }
                }
                base.VisitMemberAccessExpression(node);
            }

            public override void VisitAssignmentExpression(AssignmentExpressionSyntax node)
            {
                // After StartSearch, reassigning the source or the target ends the search, for
                // example `b = other;` or `d = null;`. The assignment holding the conversion does
                // not count, because it is visited before its children, when StartSearch is still
                // false.
                if (StartSearch)
                {
                    var leftIdnt = node.Left.DescendantNodesAndSelf(ConditionalSkipper).OfType<IdentifierNameSyntax>().FirstOrDefault();
                    if (leftIdnt != null)
                    {
                        if (IsSameVariable(leftIdnt, BaseIdentifier) || IsSameVariable(leftIdnt, DerivedIdentifier))
                        {
                            StopSearch = true;
                        }
                    }
                    // For a source such as `a.b.c`, the loop compares the assignment's left side
                    // with each shorter prefix, `a.b` and then `a`. Assigning either one also ends
                    // the search.
                    for (MemberAccessExpressionSyntax mae = BaseIdentifier as MemberAccessExpressionSyntax; mae != null; mae = mae.Expression as MemberAccessExpressionSyntax)
                    {
                        if (IsSameVariable(node.Left, mae.Expression))
                        {
                            StopSearch = true;
                        }
                    }
                }
                base.VisitAssignmentExpression(node);
            }

            public override void VisitInvocationExpression(InvocationExpressionSyntax node)
            {
                // Arguments are walked first, so any null checks nested inside them are handled
                // before this call.
                base.VisitInvocationExpression(node);
                var member = node.Expression as MemberAccessExpressionSyntax;
                // `string.IsNullOrEmpty(d)`, or `d.IsNullOrEmpty()` with no arguments, counts as a
                // check of the target only. The source is not matched here, so this can only
                // cancel a report.
                if (member != null && (member.Name.Identifier.Text == "IsNullOrEmpty" || member.Name.Identifier.Text == "IsNullOrWhiteSpace"))
                {
                    IdentifierNameSyntax param = null;
                    if (node.ArgumentList.Arguments.Count == 0)
                        param = member.Expression as IdentifierNameSyntax;
                    if (node.ArgumentList.Arguments.Count == 1)
                        param = node.ArgumentList.Arguments.First().Expression as IdentifierNameSyntax;
                    if (param != null && IsSameVariable(param, DerivedIdentifier))
                        CommitBadNode(param);
                }
                // `ReferenceEquals` is recognized with or without a qualifier and only with
                // exactly two arguments. The first identifier of each argument is paired with the
                // other argument. Only the target compared against a null literal commits, which
                // again cancels a report.
                if ((node.Expression is IdentifierNameSyntax name && name.Identifier.Text == "ReferenceEquals")
                    || (member != null && member.Name.Identifier.Text == "ReferenceEquals"))
                {
                    if (node.ArgumentList.Arguments.Count == 2)
                    {
                        Action<IdentifierNameSyntax, ExpressionSyntax> checkIdentifier = (identifier, expression) =>
                        {
                            if (identifier != null && IsSameVariable(identifier, DerivedIdentifier))
                                if (expression.Kind() == SyntaxKind.NullLiteralExpression)
                                {
                                    CommitBadNode(identifier);
                                }
                            return;
                        };
                        var leftArgument = node.ArgumentList.Arguments[0];
                        var rightArgument = node.ArgumentList.Arguments[1];
                        checkIdentifier(leftArgument.DescendantNodes().OfType<IdentifierNameSyntax>().FirstOrDefault(), rightArgument.Expression);
                        checkIdentifier(rightArgument.DescendantNodes().OfType<IdentifierNameSyntax>().FirstOrDefault(), leftArgument.Expression);
                    }
                }
            }
        }
    }
}
