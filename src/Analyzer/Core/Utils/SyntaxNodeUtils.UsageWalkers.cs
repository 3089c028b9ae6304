/*
 * Helpers here match a bare boolean condition against an equivalent '== true' / '!= false'
 * comparison, and walk syntax to find where a tracked variable is read or written.
 * UsageAnalysisWalker walks a subtree from a first node up to a last node and stops at the first
 * match; its flags and properties carry the outcome. ExpressionWalkerForEqualValues collects the
 * access and identifier nodes of an expression. AccessChain splits a member, element and call
 * chain into its leaf parts, keeps them as syntax references and rebuilds the nodes on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;


using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using static Microsoft.CodeAnalysis.CSharp.SyntaxKind;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils
{
    /// <summary>
    /// Decides whether the unary condition means the same as comparer.binExpression, with both read
    /// from the comparer. With == the literal sought is true, or false when isNegatedExpressions is
    /// set; with != it is the reverse. For example, unary 'flag' and 'flag != false' finds the
    /// false literal and then compares 'flag' with 'flag'. Any other operator, or no matching
    /// literal, gives false.
    /// </summary>
    private static bool IsReduceOperandsEqualityExpressions(BinaryExpressionSyntax binaryExpression,
                                                            ExpressionSyntax unaryExpression,
                                                            bool isNegatedExpressions,
                                                            ref UnaryToBinarySequenceConditionComparer comparer)
    {
        List<ExpressionSyntax> operandExpressions =
        [
            comparer.binExpression.Left, comparer.binExpression.Right
        ];

        ExpressionSyntax? literalOperand = null;

        if (comparer.binExpression.IsKind(EqualsExpression))
        {
            literalOperand = operandExpressions.FirstOrDefault(operand =>
                operand.IsKind(isNegatedExpressions ? FalseLiteralExpression : TrueLiteralExpression));
        }
        else if (comparer.binExpression.IsKind(NotEqualsExpression))
        {
            literalOperand = operandExpressions.FirstOrDefault(operand =>
                operand.IsKind(isNegatedExpressions ? TrueLiteralExpression : FalseLiteralExpression));
        }

        if (literalOperand != null)
        {
            // Picks the operand that is not the literal node by reference. For 'true == true' this
            // is the second literal.
            var nonLiteralOperand = operandExpressions.FirstOrDefault(operand => operand != literalOperand);
            if (nonLiteralOperand != null)
            {
                return CompareExpressions(comparer.model, unaryExpression, nonLiteralOperand, comparer.options);
            }
        }

        return false;
    }

    /// <summary>
    /// What IsReduceOperandsEqualityExpressions compares a unary condition with: the binary
    /// equality of the other condition, the model and the comparison options.
    /// </summary>
    private struct UnaryToBinarySequenceConditionComparer
    {
        public BinaryExpressionSyntax binExpression;
        public SemanticModelAdapter model;
        public NodesComparrisonOptions options;
    }

    /// <summary>
    /// True for the nodes that join the parts of an access chain: member and element access,
    /// conditional access and its bindings, calls, parentheses, casts, 'as' and the
    /// null-forgiving operator.
    /// </summary>
    private static bool IsAccessChainNode(SyntaxNode? node)
        => node is MemberAccessExpressionSyntax or ElementAccessExpressionSyntax or ConditionalAccessExpressionSyntax
               or MemberBindingExpressionSyntax or ElementBindingExpressionSyntax or InvocationExpressionSyntax
               or ParenthesizedExpressionSyntax or CastExpressionSyntax
           || node.IsKindEqual(AsExpression, SuppressNullableWarningExpression);

    /// <summary>
    /// True when either node is of syntax type T.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool TargetKindByAnyHalf<T>(SyntaxNode lhs, SyntaxNode rhs)
        where T : SyntaxNode =>
        lhs is T || rhs is T;

    /// <summary>
    /// True when either kind equals targetKind.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsAnyKindTarget(SyntaxKind lhsKind,
                                         SyntaxKind rhsKind,
                                         SyntaxKind targetKind)
        => lhsKind == targetKind || rhsKind == targetKind;

    /// <summary>
    /// Walks nodes in document order, skipping FirstNode, until LastNode is reached or a match is
    /// found. Options choose whether reads, writes or both count. Reads are matched against
    /// MainNode and writes against KeyNodes. IsExit makes every later Visit return at once, so the
    /// results hold the first hit.
    /// </summary>
    private class UsageAnalysisWalker : CSharpSyntaxWalker
    {
        /// <summary>
        /// Set together with IsExit on any match, whether the node was tested as a read or as a
        /// write.
        /// </summary>
        public bool IsChangedValue { get; private set; }

        /// <summary>
        /// Starts true and is cleared by TestGlobal when MainNode is a member of this class and a
        /// non-trivial property or a state-changing call is seen.
        /// </summary>
        public bool MaybeTrue { get; private set; }

        private SemanticModelAdapter Model { get; }

        private SyntaxNode FirstNode { get; }

        private SyntaxNode LastNode { get; }

        private SyntaxNode MainNode { get; }

        private bool IsMemberThisClass { get; }

        private List<SyntaxNode> KeyNodes { get; }

        /// <summary>
        /// Set once LastNode has been reached, whether from Visit, an argument or the left side of
        /// an assignment.
        /// </summary>
        public bool IsFindLastNode { get; private set; }

        private bool IsExit { get; set; }

        private UsageAnalysisOptions Options { get; }

        public UsageAnalysisWalker(SemanticModelAdapter model,
                                   SyntaxNode main,
                                   SyntaxNode firstNode,
                                   SyntaxNode lastNode,
                                   List<SyntaxNode> keyNodes,
                                   UsageAnalysisOptions options) : base(SyntaxWalkerDepth.Node)
        {
            this.MaybeTrue = true;
            this.Model = model;
            this.MainNode = main;
            // Syntactic check only; a non-expression main node gives false.
            this.IsMemberThisClass =
                (this.MainNode as ExpressionSyntax)?.IsMemberThisClass(model, checkSemantic: false) ==
                true;
            this.FirstNode = firstNode;
            this.LastNode = lastNode;
            this.KeyNodes = keyNodes;
            this.Options = options;
            this.IsChangedValue = false;
        }

        /// <summary>
        /// The node whose visit was on the stack when IsChangedValue first became true. Because
        /// Visit records it after base.Visit returns, the innermost such node is kept, for example
        /// the assignment whose left side matched.
        /// </summary>
        public SyntaxNode? ValueChangeSite { get; private set; }

        public override void Visit(SyntaxNode? node)
        {
            if (IsExit) return;
            if (FirstNode == node) return;
            // Reaching LastNode sets IsExit and normally stops here. A last declarator or
            // assignment is still dispatched when IncludingLastLine is off, so its own Visit
            // method can test the right side. Its children are not walked, because IsExit is
            // already set.
            if (CheckLastNode(node) &&
                !(node is VariableDeclaratorSyntax or AssignmentExpressionSyntax &&
                  !AreEqualFlags(UsageAnalysisOptions.IncludingLastLine))) return;
            base.Visit(node);
            if (IsChangedValue && ValueChangeSite is null)
            {
                ValueChangeSite = node;
            }
        }

        private bool CheckLastNode(SyntaxNode? node)
        {
            if (LastNode == node)
            {
                IsExit = true;
                IsFindLastNode = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A ref or out argument, or one of a reference type other than string, may be changed by
        /// the callee, so it is tested as a write. Anything else is tested as a read.
        /// </summary>
        public override void VisitArgument(ArgumentSyntax node)
        {
            var type = this.Model.GetTypeSymbol(node.Expression);
            if (node.RefOrOutKeyword.IsKind(OutKeyword) || node.RefOrOutKeyword.IsKind(RefKeyword) ||
                (type != null && type.IsReferenceType && type.FullName() != typeof(string).FullName))
            {
                // An argument that is itself LastNode ends the walk before it is tested.
                if (CheckLastNode(node.Expression)) return;
                if (TestWrite(node.Expression, checkIsLastNode: true)) return;
            }
            else
            {
                if (CheckLastNode(node.Expression)) return;
                if (TestRead(node.Expression)) return;
            }

            base.VisitArgument(node);
        }

        public override void VisitVariableDeclarator(VariableDeclaratorSyntax node)
        {
            // Only for the last declarator when the last line is excluded: an initializer whose
            // type is not standard is tested as a write target.
            if (!AreEqualFlags(UsageAnalysisOptions.IncludingLastLine) && LastNode == node)
            {
                if (node.Initializer?.Value != null)
                {
                    var type = this.Model.GetTypeSymbol(node.Initializer.Value);
                    if (type != null && !type.IsStandartType())
                    {
                        if (TestWrite(node.Initializer.Value, checkIsLastNode: false))
                            return;
                    }
                }
            }

            base.VisitVariableDeclarator(node);
        }

        public override void VisitAssignmentExpression(AssignmentExpressionSyntax node)
        {
            // An assignment whose left side is LastNode ends the walk without testing either side.
            if (LastNode == node.Left)
            {
                IsExit = true;
                IsFindLastNode = true;
                return;
            }

            if (TestWrite(node.Left, checkIsLastNode: false)) return;
            // When this assignment is the last node and the last line is excluded, the right side
            // is also tested as a write. This happens when its type is not standard or cannot be
            // resolved, because '!= true' lets null through.
            if (!AreEqualFlags(UsageAnalysisOptions.IncludingLastLine) && LastNode == node)
            {
                var type = this.Model.GetTypeSymbol(node.Right);
                if (type?.IsStandartType() != true)
                {
                    if (TestWrite(node.Right, checkIsLastNode: false)) return;
                }
            }

            base.VisitAssignmentExpression(node);
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            if (VisitIdentifierNameOrMemberAccessExpression(node)) return;
            base.VisitMemberAccessExpression(node);
        }

        public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
        {
            if (VisitIdentifierNameOrMemberAccessExpression(node)) return;

            base.VisitElementAccessExpression(node);
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            if (VisitIdentifierNameOrMemberAccessExpression(node)) return;
            base.VisitIdentifierName(node);
        }

        public override void VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
        {
            if (node.IsPostfixOperation() && TestWrite(node.Operand, checkIsLastNode: true)) return;
            base.VisitPostfixUnaryExpression(node);
        }

        public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
        {
            if (node.IsPrefixOperation() && TestWrite(node.Operand, checkIsLastNode: true)) return;

            base.VisitPrefixUnaryExpression(node);
        }

        /// <summary>
        /// In write mode a call counts when its method is known not to keep state unchanged, or is
        /// unknown and IsNullImmutableEquivalentFalse is set. In read mode the reentrancy check
        /// decides in the same way. Only a receiver written as 'x.M()' is tested; a call like 'M()'
        /// has no receiver to test.
        /// </summary>
        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            if (!AreEqualFlags(UsageAnalysisOptions.ReadValue))
            {
                var immutableStateMethod = IsImmutableStateMethod(this.Model, node);
                if (immutableStateMethod is false ||
                    (immutableStateMethod == null &&
                     AreEqualFlags(UsageAnalysisOptions.IsNullImmutableEquivalentFalse)))

                {
                    TestGlobal();
                    var invokeExpr =
                        ((node.Expression as MemberAccessExpressionSyntax)?.Expression);
                    if (invokeExpr != null)
                    {
                        if (TestWrite(invokeExpr, checkIsLastNode: false)) return;
                    }
                }
            }
            else
            {
                var isReentrant = IsReentrantMethod(this.Model, node);
                if (isReentrant is false ||
                    (isReentrant == null && AreEqualFlags(UsageAnalysisOptions.IsNullImmutableEquivalentFalse)))

                {
                    TestGlobal();
                    var invokeExpr =
                        ((node.Expression as MemberAccessExpressionSyntax)?.Expression);
                    if (invokeExpr != null)
                    {
                        if (TestRead(invokeExpr)) return;
                    }
                }
            }

            base.VisitInvocationExpression(node);
        }

        /// <summary>
        /// Shared by identifiers, member access and element access. A non-trivial property read
        /// through the parent marks a global effect, since IsTrivialProperty returning null also
        /// counts. The left side of an assignment is not a read, so false lets the walk go on into
        /// it.
        /// </summary>
        private bool VisitIdentifierNameOrMemberAccessExpression(ExpressionSyntax node)
        {
            var parent = node.ParentSkippingParenthesized();

            if (this.Model.TryGetSymbol(parent, out IPropertySymbol? property))
            {
                if (TypeUtils.IsTrivialProperty(this.Model, property, returnProperty: false) != true)
                {
                    TestGlobal();
                }
            }

            if ((parent as AssignmentExpressionSyntax)?.Left == node) return false;

            return TestRead(node);
        }

        /// <summary>
        /// Only a class member can be affected by hidden calls, so a local main node leaves
        /// MaybeTrue set.
        /// </summary>
        private void TestGlobal()
        {
            if (this.IsMemberThisClass)
            {
                this.MaybeTrue = false;
            }
        }

        /// <summary>
        /// Matches the same variable, or 'this'/'base' when the main node is a member of this
        /// class. For a tuple such as '(a, b) = ...', it matches when any element is the same
        /// variable. Every match ends the walk.
        /// </summary>
        private bool CheckSimilarityNode(SyntaxNode currentMainNode, SyntaxNode node)
        {
            if (AreNodesTheSameVariable(this.Model, currentMainNode, node) ||
                (this.IsMemberThisClass && node is ThisExpressionSyntax or BaseExpressionSyntax))
            {
                IsExit = true;
                IsChangedValue = true;
                return true;
            }

            if (node is TupleExpressionSyntax t &&
                t.Arguments.Any(argument =>
                                    AreNodesTheSameVariable(this.Model, currentMainNode, argument?.Expression)))
            {
                IsExit = true;
                IsChangedValue = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// With UsageVariableValueInfo, the assignments that fed the current expression are also
        /// compared, so a value reached through an alias counts. They are gathered once and
        /// deduplicated before the loop.
        /// </summary>
        private bool CheckNode(IEnumerable<SyntaxNode> mainNodes, SyntaxNode currentNode)
        {
            var assignedNodes = ImmutableArray<SyntaxNode>.Empty;
            if (AreEqualFlags(UsageAnalysisOptions.UsageVariableValueInfo))
            {
                assignedNodes = currentNode is not ExpressionSyntax expr
                    ? ImmutableArray<SyntaxNode>.Empty
                    : expr.GetAllExpressions(options: AllExpressionsOptions.ReturnFirstElement)
                          .SelectMany(exp =>
                              this.Model.GetVariableValueInfo(exp).GetAllAssignments())
                          .Where(n => n != null)
                          .Distinct(new EqualityNodeComparer(this.Model)).ToImmutableArray();
            }

            foreach (var mainNode in mainNodes)
            {
                if (CheckSimilarityNode(mainNode, currentNode))
                {
                    return true;
                }

                if (AreEqualFlags(UsageAnalysisOptions.UsageVariableValueInfo))
                {
                    foreach (var node in assignedNodes)
                    {
                        if (CheckSimilarityNode(mainNode, node))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool TestRead(SyntaxNode node)
        {
            return AreEqualFlags(UsageAnalysisOptions.ReadValue) && CheckNode([MainNode], node);
        }

        /// <summary>
        /// A checked node that is LastNode ends the walk with true but leaves IsChangedValue false,
        /// so the caller stops without recording a change.
        /// </summary>
        private bool TestWrite(SyntaxNode node, bool checkIsLastNode)
        {
            if (AreEqualFlags(UsageAnalysisOptions.WriteValue))
            {
                if (checkIsLastNode && !AreEqualFlags(UsageAnalysisOptions.IncludingLastLine) && LastNode == node)
                {
                    IsExit = true;
                    return true;
                }

                return CheckNode(KeyNodes, node);
            }

            return false;
        }

        /// <summary>
        /// True only when every bit of param is set. For example, Options ReadValue|WriteValue with
        /// param WriteValue gives true, but ReadValue|IncludingLastLine gives false.
        /// </summary>
        public bool AreEqualFlags(UsageAnalysisOptions param)
        {
            return (this.Options & param) == param;
        }
    }

    /// <summary>
    /// For 'a.b.c' it collects 'a.b.c', then 'a.b', then 'a'. The names 'b' and 'c' are skipped
    /// because their parent is a member access. Element access adds the whole access, its receiver
    /// and any identifier in its indices.
    /// </summary>
    public class ExpressionWalkerForEqualValues : CSharpSyntaxWalker
    {
        public List<SyntaxNode> KeyNodes { get; }

        public ExpressionWalkerForEqualValues() : base(SyntaxWalkerDepth.Node)
        {
            KeyNodes = [];
        }

        public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
        {
            KeyNodes.Add(node);
            base.VisitElementAccessExpression(node);
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            KeyNodes.Add(node);
            // A receiver that is a plain identifier is added directly, and the walk does not
            // descend, so the member name is not visited.
            if (node.Expression is IdentifierNameSyntax)
            {
                KeyNodes.Add(node.Expression);
                return;
            }

            base.VisitMemberAccessExpression(node);
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            if (node.Parent is not MemberAccessExpressionSyntax)
                KeyNodes.Add(node);
            base.VisitIdentifierName(node);
        }
    }

    public partial class AccessChain
    {
        /// <summary>
        /// Syntax references are kept for the chunks, so the chain does not hold the tree alive,
        /// and the nodes are rebuilt from them on demand.
        /// </summary>
        private List<SyntaxReference> _cashedChunks;
        private WeakReference<List<SyntaxNode>>? _chunks;
        private SemanticModelAdapter _model;
        private int _hash;


        /// <summary>
        /// Climbs from expression to the outermost enclosing chain node, then collects the leaf
        /// parts, in source order, that end no later than expression. For 'a.b.M(x)' with
        /// expression 'a.b', the chunks are 'a' and 'b'. A null expression gives an empty chain.
        /// </summary>
        public static AccessChain Parse(ExpressionSyntax? expression,
                                        SemanticModelAdapter model,
                                        bool withoutHead = false,
                                        bool skipNamedTypes = false)
        {
            if (expression == null) return new AccessChain();
            var chunks = new List<SyntaxNode>();
            var head = expression;
            while (IsAccessChainNode(head.Parent))
            {
                head = head.Parent as ExpressionSyntax;
            }

            // Children are visited only through chain nodes, and not into object creations.
            // Argument lists are not chain nodes, so they are yielded as leaves but their
            // arguments are not.
            foreach (var node in head.DescendantNodesAndSelf(
                                     descendIntoChildren: n =>
                                         IsAccessChainNode(n) && n is not BaseObjectCreationExpressionSyntax)
                                 .Where(n => n.Span.End <= expression.Span.End)
                                 .Where(n => !n.IsKind(AsExpression))
                                 .Where(n => n is not ThisExpressionSyntax))
            {
                // Type names in casts and on the right of 'as' are not part of the chain.
                var castExpr = node.Parent as CastExpressionSyntax;
                if (castExpr != null && castExpr.Type == node) continue;
                var binaryExpr = node.Parent as BinaryExpressionSyntax;
                if (binaryExpr != null && binaryExpr.IsKind(AsExpression) && binaryExpr.Right == node) continue;

                // Leaves are identifiers, object creations and every non-chain node, such as
                // literals and argument lists.
                bool isLeafOperand = node
                                         is IdentifierNameSyntax
                                         or BaseObjectCreationExpressionSyntax ||
                                     !IsAccessChainNode(node);
                if (!isLeafOperand) continue;


                chunks.Add(node);
            }

            var result = new List<SyntaxNode>();
            // Scanning from the end, trailing non-expression chunks and the last expression chunk
            // are marked for removal. For 'a', 'b', 'M' and an argument list, 'a' and 'b' remain.
            if (withoutHead)
            {
                bool headWasFound = false;
                for (int index = chunks.Count - 1; index >= 0; index--)
                {
                    var node = chunks[index];
                    if (node is not ExpressionSyntax)
                    {
                        result.Add(node);
                        continue;
                    }

                    if (headWasFound)
                        break;
                    result.Add(node);
                    headWasFound = true;
                }
            }

            // Leading chunks that resolve to named types, such as a type name before a static
            // member, are marked until the first chunk that does not.
            if (skipNamedTypes)
            {
                for (int index = 0; index < chunks.Count; index++)
                {
                    var node = chunks[index];
                    var symbol = model.GetSymbol(node);
                    if (symbol is not INamedTypeSymbol)
                        break;
                    result.Add(node);
                }
            }

            // A node marked by both options is removed only once.
            chunks.RemoveAll(result.Contains);

            return new AccessChain(chunks, model);
        }

        public IReadOnlyList<SyntaxNode> Chunks
        {
            get
            {
                List<SyntaxNode>? cashedChunks;
                // The weak list may have been collected. On a miss it is rebuilt from the
                // references and stored back, so each call can return a fresh list.
                if (this._chunks?.TryGetTarget(out cashedChunks) == true)
                {
                    return cashedChunks;
                }

                cashedChunks = _cashedChunks.Select(c => c.GetSyntax()).ToList();

                if (this._chunks == null)
                {
                    this._chunks = new WeakReference<List<SyntaxNode>>(cashedChunks);
                }
                else
                {
                    this._chunks.SetTarget(cashedChunks);
                }

                return cashedChunks;
            }
        }

        /// <summary>
        /// Comparison flags that compare by value and ignore casts, including 'as' casts.
        /// </summary>
        NodesComparrisonOptions _comparrisonOptions = NodesComparrisonOptions.CompareByExpressionValue |
                                                      NodesComparrisonOptions.CompareEnumsByValue |
                                                      NodesComparrisonOptions.CompareConstByValue |
                                                      NodesComparrisonOptions.CompareLiteralByValue |
                                                      NodesComparrisonOptions.CompareByValueRest |
                                                      NodesComparrisonOptions.IgnoreCast |
                                                      NodesComparrisonOptions
                                                          .CompareStructConditionalAccessAndMemberAccess |
                                                      NodesComparrisonOptions.IgnoreCastAs;


        /// <summary>
        /// An empty chain: no model and a zero hash.
        /// </summary>
        public AccessChain()
        {
            _cashedChunks = [];
        }

        private AccessChain(IEnumerable<SyntaxNode> chunks, SemanticModelAdapter model)
        {
            this._cashedChunks = chunks.Select(c => c.GetReference()).ToList();
            this._model = model;
            UpdateHash(chunks);
        }

        private void UpdateHash(IEnumerable<SyntaxNode> chunks)
        {
            // The hash uses only the sequence of node kinds, so 'a.b' and 'x.y' get the same hash.
            this._hash = chunks.Select(n => n.Kind()).GetCollectionHashCode();
        }
    }
}
