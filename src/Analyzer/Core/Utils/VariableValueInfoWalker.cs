/*
 * Computes, for each variable occurrence in a method body, a set of value-kind flags and records
 * how values flow between occurrences. The kinds are local, field, parameter, this, their member
 * forms, function return, unknown and error. ParseFunction runs a nested syntax walker that
 * records visited nodes as ValueBlocks inside a tree of Ramification branches mirroring blocks,
 * conditionals and loops. It links reads and writes through VariableRelationship edges, gathering
 * values on the AssignmentExpressions stack. A read is resolved by searching that tree backwards
 * for the latest write, and loops add edges from the body's last writes back to earlier reads.
 * Each VariableValueInfo computes its kind lazily from its edges and caches it until a new edge is
 * added.
 */
namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
using System.Threading;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.CodeAnalysis.CSharp.Syntax;
    using BelraVex.ObmeRix.Analyzer.Core.Annotations;

    [DebuggerDisplay("{Kind}, Node = {Node}, EnvironmentNode = {EnvironmentNode}")]
    public partial class VariableValueInfo
    {
        /// <summary>
        /// Callback a ValueBlock raises whenever its VariableValueInfo setter runs; the walker uses
        /// it to keep the latest-write lists of the open loops current.
        /// </summary>
        private delegate void UpdateVariableValueInfoOn(ValueBlock finalValueBlock);
        public const int MaxMethodToAnalyze = 250;
        /// <summary>
        /// Base kind that SetFirstKind derives from the syntax and symbol of Node; null until first
        /// computed. AddAssignment does not reset it. VisitArgument presets it to Unknown so that
        /// SetFirstKind returns that kind directly.
        /// </summary>
        private VariableKind? _firstKind;
        /// <summary>
        /// Cached result of CalculateValues; null means not yet computed. The boxed-kind
        /// constructors, CalculateValues and SetConstKind fill it, and AddAssignment clears it. It
        /// is volatile because CalculateValues reads it before taking the lock.
        /// </summary>
        private volatile VariableValueInfoBox _variableValueInfoBox;

        /// <summary>
        /// Outgoing edges of this value. AssignmentValue edges are alternatives whose kinds are
        /// merged; AssignmentTarget edges connect the two sides of an assignment. Their order
        /// matters: CalculateValues treats the first edge specially, and AssignmentTarget edges
        /// overwrite the running result.
        /// </summary>
        private List<VariableRelationship> _variableRelationships;
        /// <summary>
        /// Lazily built result of LastAssignments; default marks it stale, and AddAssignment resets
        /// it to default.
        /// </summary>
        private ImmutableArray<VariableValueInfo> _lastAssignments;
        /// <summary>
        /// Lazily built node list of GetAllAssignments; AddAssignment resets it.
        /// </summary>
        private ImmutableArray<SyntaxNode> _relatedVariables;
        private SemanticModelAdapter Model { get; }

        public SyntaxNode EnvironmentNode { get; }

        public ISymbol Symbol { get; set; }

        /// <summary>
        /// Syntax occurrence this value belongs to; it is null for joined values and for values the
        /// walker creates for whole expressions.
        /// </summary>
        public SyntaxNode Node { get; }

        /// <summary>
        /// Value of the expression that owns this member or conditional access. SetFirstKind turns
        /// the owner's kind into a member kind, so the owner has to be set before the kind is first
        /// computed, because the base kind is cached after that.
        /// </summary>
        private VariableValueInfo FirstInitializedOwner { get; set; }

        /// <summary>
        /// Starts from an empty path of visited nodes; the first computation fixes the cached value
        /// that later reads return.
        /// </summary>
        public VariableKind Kind => CalculateValues(Enumerable.Empty<SyntaxNode>()).Kind;
        /// <summary>
        /// Set by the walker on the value read from an assignment's left side and on the Unknown
        /// value it makes for a ref or out argument.
        /// </summary>
        public bool IsAssignment { get; private set; }

        /// <summary>
        /// True when the info was created with a fixed kind box or with an initial relationship.
        /// The walker's backward search accepts a ValueBlock value as a definite write only when
        /// this is set. InnerVariable lets the first edge replace the base kind instead of merging
        /// with it.
        /// </summary>
        private bool IsInitialized { get; set; }

        /// <summary>
        /// Follows one edge to the values it finally assigns. An AssignmentTarget edge ends the
        /// walk and yields the target's own related values, or the target itself when it has none.
        /// An AssignmentValue edge recurses into each relationship of its value, so a chain that
        /// reaches values with no edges yields nothing. previousNodes holds the nodes on the
        /// current path and drops edges that lead back to them; processedRelationships keeps an
        /// edge from being expanded twice within one walk.
        /// </summary>
        private IEnumerable<VariableValueInfo> GetAssignment(IEnumerable<SyntaxNode> previousNodes, VariableRelationship variableRelationship, HashSet<VariableRelationship> processedRelationships)
        {
            // Throws InsufficientExecutionStackException on very deep edge chains instead of
            // letting the recursion overflow the stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            if (variableRelationship.Relationship == VariableRelationship.TypeRelationship.AssignmentTarget)
            {
                return variableRelationship.VariableValueInfo._variableRelationships.Any() ? variableRelationship.VariableValueInfo._variableRelationships.Select((lrv) => lrv.VariableValueInfo) : new[] { variableRelationship.VariableValueInfo };
            }

            return variableRelationship.VariableValueInfo._variableRelationships.
                Where(rv => !previousNodes.Contains(rv.VariableValueInfo.Node))
                .SelectMany(rv =>
                {
                    if (processedRelationships.Contains(rv))
                        return Enumerable.Empty<VariableValueInfo>();
                    processedRelationships.Add(rv);
                    return GetAssignment(previousNodes.Concat(variableRelationship.VariableValueInfo.Node != null ? new[] { variableRelationship.VariableValueInfo.Node } : Enumerable.Empty<SyntaxNode>()), rv, processedRelationships);
                });
        }

        /// <summary>
        /// Values reached through GetAssignment from this info's AssignmentValue edges,
        /// deduplicated. Example: a read joined from a write W, where W has an AssignmentTarget
        /// edge to a value V that has no edges, gives [V]. The array is computed once and kept
        /// until AddAssignment clears it.
        /// </summary>
        public ImmutableArray<VariableValueInfo> LastAssignments
        {
            get
            {
                if (_lastAssignments == default)
                    _lastAssignments = _variableRelationships
                            .Where(rl => rl.Relationship == VariableRelationship.TypeRelationship.AssignmentValue)
                            .SelectMany(rv => GetAssignment(Enumerable.Empty<SyntaxNode>(), rv, new HashSet<VariableRelationship>())).Distinct().ToImmutableArray();

                return _lastAssignments;
            }
        }

        /// <summary>
        /// Direct AssignmentTarget neighbours, recomputed on every access and not cached.
        /// </summary>
        public ImmutableArray<VariableValueInfo> LastTargets => _variableRelationships.
            Where(rl => rl.Relationship == VariableRelationship.TypeRelationship.AssignmentTarget).
            Select(rv => rv.VariableValueInfo).Distinct().ToImmutableArray();

        /// <summary>
        /// Transitive closure over LastAssignments. It visits each value's own LastAssignments in
        /// turn, collects their Nodes, then removes duplicates with EqualityNodeComparer on the
        /// model. The result is cached until AddAssignment.
        /// </summary>
        public ImmutableArray<SyntaxNode> GetAllAssignments()
        {
            if (_relatedVariables == default)
            {
                HashSet<SyntaxNode> resultRelatedNode = new HashSet<SyntaxNode>();
                HashSet<SyntaxNode> processedNodes = new HashSet<SyntaxNode>();

                GetAllAssignments(LastAssignments, processedNodes, resultRelatedNode);
                _relatedVariables = resultRelatedNode.Distinct(new EqualityNodeComparer(Model)).ToImmutableArray();
            }

            return _relatedVariables;

            static void GetAllAssignments(IEnumerable<VariableValueInfo> relatedVariableValuesInfo, HashSet<SyntaxNode> processedNodes, HashSet<SyntaxNode> resultRelatedNode, int recursionDepth = 0)
            {
                // Chains deeper than 100 levels are cut off without an error, leaving the deeper
                // nodes out of the result.
                if (recursionDepth > 100)
                {
                    return;
                }

                foreach (VariableValueInfo variableValue in relatedVariableValuesInfo)
                {
                    // Values that share a Node are expanded once, and the first one reached wins;
                    // a null Node also counts as one key.
                    if (processedNodes.Contains(variableValue.Node))
                    {
                        continue;
                    }

                    // The node is marked as processed before recursing into its sources, so it is
                    // not visited again through a cycle or from a sibling.
                    processedNodes.Add(variableValue.Node);

                    if (!resultRelatedNode.Contains(variableValue.Node))
                    {
                        resultRelatedNode.Add(variableValue.Node);
                    }

                    GetAllAssignments(variableValue.LastAssignments, processedNodes, resultRelatedNode, recursionDepth: recursionDepth + 1);
                }
            }
        }

        /// <summary>
        /// Works like GetAllAssignments but follows the relationships of both types rather than
        /// LastAssignments, and rebuilds the list on each call.
        /// </summary>
        public ImmutableArray<SyntaxNode> GetAllRelatedVariables()
        {
            HashSet<SyntaxNode> resultRelatedNode = new HashSet<SyntaxNode>();
            HashSet<SyntaxNode> processedNodes = new HashSet<SyntaxNode>();

            GetAllAssignments(_variableRelationships.Select(x => x.VariableValueInfo), processedNodes, resultRelatedNode);

            return resultRelatedNode.Distinct(new EqualityNodeComparer(Model)).ToImmutableArray();

            static void GetAllAssignments(IEnumerable<VariableValueInfo> relatedVariableValuesInfo, HashSet<SyntaxNode> processedNodes, HashSet<SyntaxNode> resultRelatedNode, int recursionDepth = 0)
            {
                if (recursionDepth > 100)
                {
                    return;
                }

                foreach (VariableValueInfo variableValue in relatedVariableValuesInfo)
                {
                    if (processedNodes.Contains(variableValue.Node))
                    {
                        continue;
                    }

                    processedNodes.Add(variableValue.Node);

                    if (!resultRelatedNode.Contains(variableValue.Node))
                    {
                        resultRelatedNode.Add(variableValue.Node);
                    }

                    GetAllAssignments(variableValue._variableRelationships.Select(x => x.VariableValueInfo), processedNodes, resultRelatedNode, recursionDepth: recursionDepth + 1);
                }
            }
        }

        /// <summary>
        /// Lock for the double-checked computation in CalculateValues. C# monitors are re-entrant,
        /// so a cycle of edges that leads back to this info on the same thread re-enters the lock
        /// instead of blocking.
        /// </summary>
        object _calculateValuesLocker = new object();

        /// <summary>
        /// Shared constructor: a non-null box marks the info initialized and fixes its kind until
        /// AddAssignment clears the cache.
        /// </summary>
        private VariableValueInfo(SemanticModelAdapter model, SyntaxNode environmentNode, SyntaxNode node, VariableValueInfoBox variableValueInfoBox)
        {
            _variableRelationships = new List<VariableRelationship>();
            Model = model;
            EnvironmentNode = environmentNode;
            Node = node;
            _variableValueInfoBox = variableValueInfoBox;
            IsInitialized = variableValueInfoBox != null;
        }

        /// <summary>
        /// Uninitialized value with no box and no edges; its kind comes from SetFirstKind alone.
        /// </summary>
        private VariableValueInfo(SemanticModelAdapter model, SyntaxNode environmentNode, SyntaxNode node) : this(model, environmentNode, node, null)
        { }

        /// <summary>
        /// Value defined by one initial edge and marked initialized. It takes the owner of
        /// prewValueInfo, so a member access keeps its owner across writes.
        /// </summary>
        private VariableValueInfo(SemanticModelAdapter model, SyntaxNode environmentNode, SyntaxNode node, VariableValueInfo prewValueInfo, VariableRelationship variableRelationship)
            : this(model, environmentNode, node, null)
        {
            FirstInitializedOwner = prewValueInfo?.FirstInitializedOwner;
            _variableRelationships.Add(variableRelationship);
            IsInitialized = true;
        }

        /// <summary>
        /// Устанавливает значение VariableValueInfo как ошибка в ViddleBlock
        /// </summary>
        /// <param name="model"></param>
        /// <param name="environmentNode"></param>
        public VariableValueInfo(SemanticModelAdapter model, SyntaxNode environmentNode)
            : this(model, environmentNode, null, new VariableValueInfoBox(VariableKind.Error))
        { }

        /// <summary>
        /// Tests for a shared flag, not for equality: a Kind of Local|Field answers true for
        /// IsKind(Local).
        /// </summary>
        public bool IsKind(VariableKind kind) => (this.Kind & kind) != 0;

        /// <summary>
        /// Directed edge from one VariableValueInfo to another; its tag decides how CalculateValues
        /// combines the other side's kind.
        /// </summary>
        private class VariableRelationship
        {
            public VariableValueInfo VariableValueInfo { get; set; }

            public TypeRelationship Relationship { get; set; }

            public VariableRelationship(VariableValueInfo variableValueInfo, TypeRelationship typeRelationship)
            {
                VariableValueInfo = variableValueInfo;
                Relationship = typeRelationship;
            }

            public enum TypeRelationship
            {
                // Значения
                AssignmentValue,
                // Цели
                AssignmentTarget
            }
        }

        /// <summary>
        /// Appends an edge and invalidates the three caches, so Kind, LastAssignments and
        /// GetAllAssignments are recomputed, while _firstKind is kept. GetJoinVariableValueInfo and
        /// the loop closing in the walker add edges this way after construction.
        /// </summary>
        private void AddAssignment(VariableValueInfo assignmentInfo, VariableRelationship.TypeRelationship typeRelationship)
        {
            _variableRelationships.Add(new VariableRelationship(assignmentInfo, typeRelationship));
            _lastAssignments = default;
            _relatedVariables = default;
            _variableValueInfoBox = null;
        }

        /// <summary>
        /// Рассчитывает значение в блоке
        /// </summary>
        /// <returns></returns>
        private VariableValueInfoBox CalculateValues(IEnumerable<SyntaxNode> previousNode)
        {
            // Returns the cached box when present. Otherwise it starts from SetFirstKind and folds
            // in the edges in order, recursing into related values with Node appended to
            // previousNode. When Node is already on that path, as happens through loop back edges,
            // the edges are ignored and only the base kind is kept, which ends the cycle.
            if (_variableValueInfoBox != null)
            {
                return _variableValueInfoBox;
            }

            // Second check inside the lock covers another thread that finished the computation
            // between the unlocked read and taking the lock.
            lock (_calculateValuesLocker)
            {
                if (_variableValueInfoBox != null)
                {
                    return _variableValueInfoBox;
                }

                RuntimeHelpers.EnsureSufficientExecutionStack();
                VariableValueInfoBox result = SetFirstKind();

                // Проверяем не являеться ли нода которую мы обхожем, пардвух нодой
                // потому как если неоднократно вызвать GetLastValue для одного и того же узла, то
                // для вычисления значения будут учитываться все предыдущие узлы, так как они уже
                // записаны в значение как возможно изменившие значение, так как он изменяет
                if (!previousNode.Contains(Node) && _variableRelationships.Any())
                {
                    // Only the first edge may replace the base kind in InnerVariable; the flag
                    // clears after the first edge of either type.
                    var firstLoop = true;
                    Func<VariableRelationship, VariableValueInfoBox> getVariableValueInfoBox =
                        assignment => assignment.VariableValueInfo.CalculateValues(previousNode.Concat(Node != null ? new[] { Node } : Enumerable.Empty<SyntaxNode>()));

                    foreach (var variableRelationship in _variableRelationships)
                    {
                        switch (variableRelationship.Relationship)
                        {
                            case VariableRelationship.TypeRelationship.AssignmentValue:
                                {
                                    // Once Unknown or Error is reached, more edges cannot change
                                    // the result, so the loop stops and caches it.
                                    if (InnerVariable(result, variableRelationship, getVariableValueInfoBox, firstLoop))
                                    {
                                        _variableValueInfoBox = result;

                                        return result;
                                    }
                                }
                                break;
                            case VariableRelationship.TypeRelationship.AssignmentTarget:
                                {
                                    // AssignmentVariable overwrites result.Kind instead of
                                    // merging, so among AssignmentTarget edges the last one
                                    // processed decides, while a later AssignmentValue edge still
                                    // merges into it.
                                    AssignmentVariable(result, variableRelationship, getVariableValueInfoBox);
                                }
                                break;
                        }

                        firstLoop = false;
                    }
                }

                // Also reached when Node is already on the path; the base kind is cached then, so
                // the cached value depends on the path of the first computation.
                _variableValueInfoBox = result;

                return result;
            }
        }

        /// <summary>
        /// Устанавливает первоначальное значение Kind и выстраивает отношения к его родителям, если узел имеет обращения к родителям
        /// </summary>
        /// <returns></returns>
        private VariableValueInfoBox SetFirstKind()
        {
            // For a null Node, which joined values created without a node have, the box stays
            // None, so the edges alone decide the kind, while _firstKind becomes Error for
            // AssignmentVariable. The same None box is returned when _firstKind is already Error.
            VariableValueInfoBox result = new VariableValueInfoBox(VariableKind.None);
            if (Node == null || _firstKind == VariableKind.Error)
            {
                // Константный тип в любом случае решает что это за отношение
                _firstKind = VariableKind.Error;
            }
            else if (_firstKind.HasValue)
            {
                // The base kind computed earlier is reused; a new box is returned because
                // CalculateValues mutates it.
                return new VariableValueInfoBox(_firstKind.Value);
            }
            else
            {
                // Error is the fallback when no case below matches, for example when the model
                // finds no symbol for Node.
                _firstKind = VariableKind.Error;

                // Element accesses start as Unknown whatever value is indexed.
                if (Node is ElementAccessExpressionSyntax)
                    _firstKind = VariableKind.Unknown;
                else if (Node is MemberAccessExpressionSyntax || Node is ConditionalAccessExpressionSyntax)
                {
                    // Member and conditional accesses take their kind from the owner. Without an
                    // owner the kind is None and the edges decide; an owner that is already a
                    // member passes its kind through; an Unknown or Error owner passes that state
                    // on.
                    if (FirstInitializedOwner == null)
                        _firstKind = VariableKind.None;
                    else if (FirstInitializedOwner.IsKind(VariableKind.Member))
                        _firstKind = FirstInitializedOwner.Kind;
                    else
                    {
                        var kind = FirstInitializedOwner.Kind;
                        if ((kind & VariableKind.Unknown) != 0)
                            _firstKind = VariableKind.Unknown;
                        else if ((kind & VariableKind.Error) != 0)
                            _firstKind = VariableKind.Error;
                        else
                        {
                            // Each base flag of the owner maps to its member flag. Example: an
                            // owner of Field|Local becomes FieldMember|LocalMember; an owner with
                            // none of these five flags gives Error.
                            var memberKind = VariableKind.None;
                            memberKind |= (kind & VariableKind.This) != 0 ? VariableKind.ThisMember : 0;
                            memberKind |= (kind & VariableKind.Field) != 0 ? VariableKind.FieldMember : 0;
                            memberKind |= (kind & VariableKind.Local) != 0 ? VariableKind.LocalMember : 0;
                            memberKind |= (kind & VariableKind.Parameter) != 0 ? VariableKind.ParameterMember : 0;
                            memberKind |= (kind & VariableKind.FunctionReturnValue) != 0 ? VariableKind.FunctionReturnValueMember : 0;

                            if (memberKind == VariableKind.None)
                                _firstKind = VariableKind.Error;
                            else
                                _firstKind = memberKind;
                        }
                    }
                }
                else if (Node is ThisExpressionSyntax || Node is BaseExpressionSyntax)
                    _firstKind = VariableKind.This;
                else if (Node is LiteralExpressionSyntax)
                    _firstKind = VariableKind.Local;
                else if (Node is TypeOfExpressionSyntax)
                    _firstKind = VariableKind.Local;
                else if (Node is DefaultExpressionSyntax)
                    _firstKind = VariableKind.Local;
                else if (Node is InterpolatedStringExpressionSyntax)
                    _firstKind = VariableKind.Local;
                else if (Node is PredefinedTypeSyntax)
                    _firstKind = VariableKind.Unknown;
                else if (Node is InvocationExpressionSyntax)
                {
                    // The model's method annotation decides: an invocation whose annotation
                    // reports that it returns a new value counts as Local, otherwise as
                    // FunctionReturnValue.
                    var invocation = Node as InvocationExpressionSyntax;
                    _firstKind = Model.CheckMethodAnnotation(invocation, (CSharpMethodAnnotation annotation) => annotation.IsReturnsNewValue) ? VariableKind.Local : VariableKind.FunctionReturnValue;
                }
                else if (Symbol != null || Node is not null && (Symbol = Model.GetSymbol(Node)) != null)
                {
                    switch (Symbol.Kind)
                    {
                        case SymbolKind.Local:
                            _firstKind = VariableKind.Local;
                            break;
                        case SymbolKind.Parameter:
                            {
                                // A parameter declared without a ref-kind modifier whose type
                                // passes IsStandartType counts as Local; any other parameter stays
                                // Parameter.
                                var typeSymbol = Model.GetTypeSymbol(Node);
                                _firstKind = typeSymbol != null && typeSymbol.IsStandartType() && (Symbol as IParameterSymbol is { RefKind: RefKind.None })
                                                 ? VariableKind.Local
                                                 : VariableKind.Parameter;
                            }
                            break;
                        // Fields, properties and method symbols all count as Field.
                        case SymbolKind.Field:
                        case SymbolKind.Method:
                        case SymbolKind.Property:
                            _firstKind = VariableKind.Field;
                            break;
                        case SymbolKind.Label:
                        // Labels and the remaining symbol kinds fall to Unknown.
                        default:
                            _firstKind = VariableKind.Unknown;
                            break;
                    }
                }

                result.Kind = _firstKind.Value;
            }

            return result;
        }

        /// <summary>
        /// Merges one AssignmentValue edge into result. On an initialized info the first edge
        /// replaces the base kind, and later edges are ORed in. It returns true once Unknown or
        /// Error is present, after collapsing the flags to that one value, and the caller then
        /// stops. Example: on an initialized info with edges of kinds Field and then Unknown, the
        /// first edge gives Field, the second sets Unknown and the result becomes Unknown.
        /// </summary>
        private bool InnerVariable(VariableValueInfoBox result, VariableRelationship variableRelationship, Func<VariableRelationship, VariableValueInfoBox> getVariableValueInfoBox, bool firstLoop)
        {
            var assignmentVariableValueInfo = getVariableValueInfoBox.Invoke(variableRelationship);

            // Если в первом ребре изменилось значение volatile то устанавливаем изначальное
            // то есть если имеем списки [2,1] то первое значение 2 и в result будет кешироваться его значение 2, а если игнорировать это условие, то во второйй проход мы получим значение 3=[2,1]
            result.Kind = firstLoop && IsInitialized ? assignmentVariableValueInfo.Kind : result.Kind | assignmentVariableValueInfo.Kind;

            if ((result.Kind & (VariableKind.Unknown | VariableKind.Error)) == 0)
                return false;
            else
            {
                // When both flags are set the Error check runs first, and the Unknown test that
                // follows sees only the Error value.
                if ((result.Kind & VariableKind.Error) != 0)
                {
                    result.Kind = VariableKind.Error;
                }

                if ((result.Kind & VariableKind.Unknown) != 0)
                {
                    result.Kind = VariableKind.Unknown;
                }

                return true;
            }
        }

        /// <summary>
        /// Метод перерасчета переменной присваивания что б была возможность продолжить
        /// рекурсивно идти внутрь присваиваемой переменной и исполнялось бы
        /// верноее вычисление значения
        /// </summary>
        /// <param name="result"></param>
        /// <param name="variableRelationship"></param>
        /// <param name="getVariableValueInfoBox"></param>
        private void AssignmentVariable(VariableValueInfoBox result, VariableRelationship variableRelationship, Func<VariableRelationship, VariableValueInfoBox> getVariableValueInfoBox)
        {
            // Combines the base kind of this node with the kind on the other side of an
            // AssignmentTarget edge and replaces result.Kind. The rules apply in order: a local
            // null literal or a value of standard type stays Local, then Error wins, then Unknown,
            // a None base takes the other side as it is, and each remaining base kind has its own
            // rule below.
            var assignmentVariableValueInfo = getVariableValueInfoBox.Invoke(variableRelationship);

            if (_firstKind == VariableKind.Local ||
                _firstKind == VariableKind.LocalMember)
            {
                // Node is not null here, since a null Node makes SetFirstKind set _firstKind to
                // Error rather than Local.
                if (Node.IsKindEqual(SyntaxKind.NullLiteralExpression))
                {
                    result.Kind = VariableKind.Local;
                    return;
                }

                var typeSymbol = Model.GetTypeSymbol(Node);

                if (typeSymbol is not null && typeSymbol.IsStandartType())
                {
                    result.Kind = VariableKind.Local;
                    return;
                }
            }

            if (_firstKind == VariableKind.Error ||
                assignmentVariableValueInfo.Kind == VariableKind.Error)
            {
                result.Kind = VariableKind.Error;
                return;
            }

            if (_firstKind == VariableKind.Unknown ||
                assignmentVariableValueInfo.Kind == VariableKind.Unknown)
            {
                result.Kind = VariableKind.Unknown;
                return;
            }

            if (_firstKind == VariableKind.None)
            {
                result.Kind = assignmentVariableValueInfo.Kind;
                return;
            }

            // If the other side's kind equals one of mainValueKinds exactly, it is taken over;
            // otherwise the fallback valueKind is kept. Example: a FieldMember target assigned a
            // Field value becomes Field, while assigned a Local value it stays FieldMember.
            Action<VariableKind, VariableKind[]> calculate = (valueKind, mainValueKinds) =>
            {
                var kind = assignmentVariableValueInfo.Kind;

                result.Kind = mainValueKinds.Any(k => kind == k)
                    ? assignmentVariableValueInfo.Kind
                    : valueKind;
            };

            // A This target stays This whatever is assigned.
            if (_firstKind == VariableKind.This)
            {
                result.Kind = VariableKind.This;
            }
            else if (_firstKind == VariableKind.Local)
            {
                // Only a value that is local alone keeps the target Local; one that may also be a
                // field, a parameter or the like passes all its kinds on.
                if (assignmentVariableValueInfo.Kind is VariableKind.Local or VariableKind.LocalMember or (VariableKind.Local | VariableKind.LocalMember))
                {
                    result.Kind = VariableKind.Local;
                }
                else
                {
                    result.Kind = assignmentVariableValueInfo.Kind;
                }
            }
            else if (_firstKind == VariableKind.LocalMember)
            {
                // Only an exact Local value turns a LocalMember target into Local; any other value
                // passes through, LocalMember included.
                if (assignmentVariableValueInfo.Kind == VariableKind.Local)
                {
                    result.Kind = VariableKind.Local;
                }
                else
                {
                    result.Kind = assignmentVariableValueInfo.Kind;
                }
            }
            else if (_firstKind == VariableKind.Field)
            {
                // A Field target stays Field whatever is assigned.
                result.Kind = VariableKind.Field;
            }
            else if (_firstKind == VariableKind.FieldMember)
            {
                calculate.Invoke(VariableKind.FieldMember, new[] { VariableKind.Field });
            }
            else if (_firstKind == VariableKind.Parameter)
            {
                if (Symbol == null && Node != null)
                    Symbol = Model.GetSymbol(Node);

                // A parameter without a ref-kind modifier takes the assigned kind; other
                // parameters take it only when it is exactly Field or FieldMember.
                if (Symbol as IParameterSymbol is { RefKind: RefKind.None })
                {
                    result.Kind = assignmentVariableValueInfo.Kind;
                }
                else
                {
                    calculate.Invoke(VariableKind.Parameter, new[] { VariableKind.Field, VariableKind.FieldMember });
                }
            }
            else if (_firstKind == VariableKind.ParameterMember)
            {
                // The accepted lists grow along the order Field, FieldMember, Parameter,
                // ParameterMember, FunctionReturnValue: each of these member or return kinds takes
                // over only the kinds that come before it in that order.
                calculate.Invoke(VariableKind.ParameterMember, new[] { VariableKind.Field, VariableKind.FieldMember, VariableKind.Parameter });
            }
            else if (_firstKind == VariableKind.FunctionReturnValue)
            {
                calculate.Invoke(VariableKind.FunctionReturnValue, new[] { VariableKind.Field, VariableKind.FieldMember, VariableKind.Parameter, VariableKind.ParameterMember });
            }
            else if (_firstKind == VariableKind.FunctionReturnValueMember)
            {
                calculate.Invoke(VariableKind.FunctionReturnValueMember, new[] { VariableKind.Field, VariableKind.FieldMember, VariableKind.Parameter, VariableKind.ParameterMember, VariableKind.FunctionReturnValue });
            }
            else if ((_firstKind & VariableKind.Member) != 0)
            {
                var valueKind = assignmentVariableValueInfo.Kind;

                if (valueKind == VariableKind.Field || valueKind == VariableKind.Parameter)
                {
                    result.Kind = valueKind;
                }
                else
                {
                    result.Kind = VariableKind.Unknown;
                }
            }
        }

        /// <summary>
        /// Pins the cached kind without touching the edges; CalculateValues returns this box until
        /// AddAssignment clears the cache.
        /// </summary>
        private void SetConstKind(VariableKind valueKind)
        {
            this._variableValueInfoBox = new VariableValueInfoBox(valueKind);
        }

        /// <summary>
        /// Обходит код метода (создает синтаксис машину состояний)
        /// и устанавливает попутно все переменные значение в VariableValueInfo
        /// </summary>
        /// <param name="model"></param>
        /// <param name="mainBlock">Блок кода</param>
        /// <returns></returns>
        internal static List<Tuple<SyntaxNode, VariableValueInfo, VariableValueInfo>> ParseFunction(SemanticModelAdapter model, SyntaxNode mainBlock)
        {
            // Walks mainBlock once and returns one tuple per recorded ValueBlock, in tree order:
            // the node, the value written there (possibly null) and the value it had before.
            // Blocks that have neither value are dropped.
            var visitor = new VariableValueInfoWalker(model);

            visitor.Visit(mainBlock);

            return visitor.GetTotalValues();
        }

        // ------------------Классы-------------------
        private class VariableValueInfoBox
        {
            /// <summary>
            /// Mutable holder, so the edge helpers can update one kind in place while
            /// CalculateValues folds in the edges.
            /// </summary>
            public VariableKind Kind { get; set; }

            public VariableValueInfoBox(VariableKind kind)
            {
                Kind = kind;
            }
        }

        /// <summary>
        /// One recorded occurrence of a node within a branch: PrevValueInfo is the value the
        /// variable had at this point, and VariableValueInfo is the value written or derived here.
        /// </summary>
        private class ValueBlock : IBlock
        {
            private UpdateVariableValueInfoOn updateVariableValueInfo;
            private VariableValueInfo variableValueInfo;

            public SyntaxNode Node { get; }

            public VariableValueInfo VariableValueInfo
            {
                get
                {
                    return variableValueInfo;
                }

                set
                {
                    variableValueInfo = value;

                    // Notifies the walker, so the open loops treat this block as their latest
                    // write for the variable. The constructor assigns the value before it stores
                    // the callback, so construction itself raises no notification.
                    updateVariableValueInfo?.Invoke(this);
                }
            }

            public VariableValueInfo PrevValueInfo { get; set; }
            private SemanticModelAdapter Model { get; }

            public ValueBlock(SemanticModelAdapter model, SyntaxNode node, VariableValueInfo valueInfo, UpdateVariableValueInfoOn updateVariableValueInfo)
            {
                Model = model;
                Node = node;
                VariableValueInfo = valueInfo;
                this.updateVariableValueInfo = updateVariableValueInfo;
            }
        }

        /// <summary>
        /// Data gathered while a loop body is walked, used afterwards to link the body's last
        /// writes back to reads that may see a value from the previous pass.
        /// </summary>
        private class LoopBlock
        {
            /// <summary>
            /// uninitialized variables inside the cycle
            /// </summary>
            public Dictionary<SyntaxNode, List<VariableValueInfo>> FirstValueInfo { get; set; } = new Dictionary<SyntaxNode, List<VariableValueInfo>>();
            /// <summary>
            /// Latest ValueBlock for each variable that was written while this loop was open, kept
            /// current by UpdateValueInfoLoopStatements.
            /// </summary>
            public List<ValueBlock> LastValueBlocks { get; set; } = new List<ValueBlock>();
        }

        /// <summary>
        /// Node of the branch tree. IsFinish closes it so later nodes attach to its parent;
        /// IsListAlternative marks its children as alternative paths; ItConditionBlock marks a
        /// condition part, which the backward search still reads from inside a sibling alternative;
        /// ItExecutedBlock marks an else part or a default section.
        /// </summary>
        private class Ramification : IBlock
        {
            public bool IsFinish { get; set; }
            public bool IsListAlternative { get; set; }
            public bool ItExecutedBlock { get; set; }
            public bool ItConditionBlock { get; set; }

            public LoopBlock LoopBlock { get; set; }

            /// <summary>
            /// Stores either the ValueBlock or the Ramification
            /// </summary>
            public List<IBlock> Branches { get; set; } = new List<IBlock>();
        }

        /// <summary>
        /// Class for getting a variable value info
        /// </summary>
        private class VariableValueInfoWalker : CSharpSyntaxWalker
        {
            /// <summary>
            /// Passed to each new ValueBlock; it holds UpdateValueInfoLoopStatements.
            /// </summary>
            private UpdateVariableValueInfoOn _updateVariableValueInfo;

            private SemanticModelAdapter Model { get; }

            /// <summary>
            /// Finds the block in the current value branch
            /// </summary>
            /// <param name="node"></param>
            /// <returns></returns>
            private ValueBlock GetValueBlockToCurrentBranch(SyntaxNode node)
            {
                // Looks in the deepest open branch for the newest ValueBlock with the same node
                // object, where null matches null, and creates one when none exists. Repeated
                // visits of one node within a branch therefore share a block.
                Ramification lastRamification = GetLastRamification();

                ValueBlock branch = lastRamification.Branches.OfType<ValueBlock>().LastOrDefault(v => v.Node is null && node is null || v.Node == node);

                if (branch != null)
                {
                    return branch;
                }

                branch = new ValueBlock(Model, node, null, _updateVariableValueInfo);
                lastRamification.Branches.Add(branch);

                return branch;
            }

            /// <summary>
            /// Descends from the root through the last child while that child is an open
            /// Ramification, and returns the point where new blocks and branches are appended.
            /// Example: while the then-part of an if inside a method block is walked, the result is
            /// the then-part's branch.
            /// </summary>
            private Ramification GetLastRamification()
            {
                Ramification result = null;
                Ramification iteratorRamification = Ramification;

                do
                {
                    result = iteratorRamification;
                    iteratorRamification = iteratorRamification.Branches.LastOrDefault() as Ramification;

                    if (iteratorRamification?.IsFinish == true)
                        break;
                }
                while (iteratorRamification != null);

                return result;
            }

            /// <summary>
            /// Root of the branch tree; everything the walker records hangs below it.
            /// </summary>
            private Ramification Ramification { get; } = new Ramification();

            /// <summary>
            /// Collectors for the values an expression produces. A handler pushes a fresh list,
            /// visits a sub-expression and pops the list; First() on a Stack returns the top, so
            /// values land in the innermost collector. Pushing a list that is then thrown away
            /// keeps values such as call arguments out of the enclosing expression.
            /// </summary>
            public Stack<List<VariableValueInfo>> AssignmentExpressions { get; } = new Stack<List<VariableValueInfo>>();

            /// <summary>
            /// Loops currently being walked, innermost on top.
            /// </summary>
            public Stack<LoopBlock> LoopStatement { get; } = new Stack<LoopBlock>();

            /// <summary>
            /// Memo of GetLastValue keyed by node object, so one occurrence resolves to a single
            /// value info, fixed when it is first asked for.
            /// </summary>
            private Dictionary<SyntaxNode, VariableValueInfo> _cashValueInfo = new Dictionary<SyntaxNode, VariableValueInfo>();

            /// <summary>
            /// SyntaxWalkerDepth.Node makes the walker visit nodes but not tokens or trivia.
            /// </summary>
            public VariableValueInfoWalker(SemanticModelAdapter model) : base(SyntaxWalkerDepth.Node)
            {
                Model = model;
                _updateVariableValueInfo += UpdateValueInfoLoopStatements;
            }

            private void UpdateValueInfoLoopStatements(ValueBlock valueBlock)
            {
                foreach (LoopBlock loopStatement in LoopStatement)
                {
                    // For each open loop, the entry for the same variable, compared by value, is
                    // replaced with the new block, or the block is appended.
                    int index = loopStatement.LastValueBlocks.FindIndex(cl => SyntaxNodeUtils.AreNodesTheSameVariable(Model, cl.Node, valueBlock.Node, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true));
                    if (index != -1)
                    {
                        loopStatement.LastValueBlocks[index] = valueBlock;
                    }
                    else
                    {
                        loopStatement.LastValueBlocks.Add(valueBlock);
                    }
                }
            }

            /// <summary>
            /// A node that passes through this override gets its ValueBlock in the current branch
            /// before its own handler runs, which records the order that the backward search relies
            /// on. Calls to base.Visit skip this step for the node passed in, while children
            /// reached through the default walk still come through here.
            /// </summary>
            public override void Visit(SyntaxNode node)
            {
                GetValueBlockToCurrentBranch(node);

                base.Visit(node);
            }

            /// <summary>
            /// An is-pattern counts as a Local value; its operands are not walked, so no reads are
            /// recorded inside them.
            /// </summary>
            public override void VisitIsPatternExpression(IsPatternExpressionSyntax node)
            {
                if (!AssignmentExpressions.Any())
                {
                    return;
                }

                var valueInfo = new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Local));

                AssignmentExpressions.First().Add(valueInfo);
            }

            public override void VisitVariableDeclarator(VariableDeclaratorSyntax node)
            {
                // The initializer's values are collected first; the declarator block has no
                // earlier value and then gets a write linked to them, or an uninitialized value
                // when there is no initializer. Example: var a = b; puts on the declarator a write
                // with an AssignmentTarget edge to the read of b.
                AssignmentExpressions.Push(new List<VariableValueInfo>());

                base.Visit(node.Initializer);

                var variableValueInfos = AssignmentExpressions.Pop();

                var valueBlock = GetValueBlockToCurrentBranch(node);
                valueBlock.PrevValueInfo = null;

                CommonAssignmentExpression(variableValueInfos, valueBlock, node, node);
            }

            /// <summary>
            /// Следит за изменением свойст, а так же
            /// вызывает визитор для ассоциирования токена
            /// с написаннам выржением
            /// </summary>
            /// <param name="node">Expression выражение записи</param>
            public override void VisitAssignmentExpression(AssignmentExpressionSyntax node)
            {
                // The right side is walked before the left, so reads on the right resolve to
                // values from before this write; each side has its own collector.
                var rightAssignments = new List<VariableValueInfo>();
                AssignmentExpressions.Push(rightAssignments);
                Visit(node.Right);
                AssignmentExpressions.Pop();

                var leftAssignments = new List<VariableValueInfo>();
                AssignmentExpressions.Push(leftAssignments);
                Visit(node.Left);
                AssignmentExpressions.Pop();

                // Assignments to initializer members and tuple deconstructions record no write
                // here.
                if (node.Left is ImplicitElementAccessSyntax ||
                    node.Left.Kind() == SyntaxKind.TupleExpression)
                {
                    return;
                }

                var valueBlock = GetValueBlockToCurrentBranch(node.Left);

                // GetLastValue is memoized per node, so this earlier value is the one already
                // recorded while the left side was walked.
                valueBlock.PrevValueInfo = GetLastValue(node.Left);
                CommonAssignmentExpression(rightAssignments, valueBlock, node, node.Left);

                var assignmentValueInfo = leftAssignments.FirstOrDefault();

                if (assignmentValueInfo == null)
                {
                    return;
                }

                // Симвлы не проверяются, так как необхоидмость проверок отпала (результат склыдвался явно) и
                // из за ошибки в SemanticModel.
                assignmentValueInfo.IsAssignment = true;

                // Each right-hand value that has a Node also gets a new value on its block, with
                // an AssignmentTarget edge to the left-side value, so x = y records on y's block
                // that it flowed into x. Joined values without a Node are skipped.
                foreach (var rightAssignment in rightAssignments)
                {
                    if (rightAssignment.Node != null)
                    {
                        var lastValueBlock = GetValueBlockToCurrentBranch(rightAssignment.Node);

                        lastValueBlock.PrevValueInfo = GetLastValue(rightAssignment.Node);

                        lastValueBlock.VariableValueInfo = new VariableValueInfo(Model, rightAssignment.Node, rightAssignment.Node, lastValueBlock.PrevValueInfo, new VariableRelationship(assignmentValueInfo, VariableRelationship.TypeRelationship.AssignmentTarget));
                    }
                }
            }

            private void CommonAssignmentExpression(List<VariableValueInfo> assignments, ValueBlock valueBlock, SyntaxNode environmentNode, SyntaxNode node)
            {
                VariableValueInfo valueInfo;
                // With no collected values the write is an uninitialized value whose kind comes
                // from the node's own syntax; otherwise it is a join with one AssignmentTarget
                // edge per value. The write also goes to the enclosing collector, so in a = b = c
                // the write of a is linked to the write of b.
                if (!assignments.Any())
                {
                    valueInfo = GetEmptyNode(environmentNode, node);
                }
                else
                {
                    valueInfo = GetJoinVariableValueInfo(environmentNode, node, valueBlock.PrevValueInfo, assignments, VariableRelationship.TypeRelationship.AssignmentTarget);
                }

                valueBlock.VariableValueInfo = valueInfo;

                if (AssignmentExpressions.Any())
                {
                    AssignmentExpressions.First().Add(valueInfo);
                }
            }

            /// <summary>
            /// Visits a binary expression which changes variable property.
            /// Calls a visitor to make a variable relationship.
            /// </summary>
            /// <param name="node">Expression in the binary statement</param>
            public override void VisitBinaryExpression(BinaryExpressionSyntax node)
            {
                // The operands are walked into separate collectors; for is and as the right side
                // is a type and is not walked. Nothing is produced when no collector encloses the
                // expression.
                var valueLeftVishitor = new List<VariableValueInfo>();
                AssignmentExpressions.Push(valueLeftVishitor);
                Visit(node.Left);
                AssignmentExpressions.Pop();

                var valueRightVishitor = new List<VariableValueInfo>();

                if (!node.IsKind(SyntaxKind.IsExpression) && !node.IsKind(SyntaxKind.AsExpression))
                {
                    AssignmentExpressions.Push(valueRightVishitor);
                    Visit(node.Right);
                    AssignmentExpressions.Pop();
                }

                if (!AssignmentExpressions.Any())
                {
                    return;
                }

                VariableValueInfo valueInfo = null;

                if (node.IsKind(SyntaxKind.CoalesceExpression))
                {
                    // The coalescing operator can yield either operand, so both sides join as
                    // alternatives.
                    valueInfo = GetJoinVariableValueInfo(node, null, null, valueLeftVishitor.Concat(valueRightVishitor), VariableRelationship.TypeRelationship.AssignmentValue);
                }
                else if (node.IsKindEqual(SyntaxKind.AddExpression, SyntaxKind.SubtractExpression, SyntaxKind.MultiplyExpression, SyntaxKind.DivideExpression, SyntaxKind.BitwiseOrExpression, SyntaxKind.BitwiseAndExpression) &&
                    GetLastValue(node.Left).IsKind(VariableKind.Local) &&
                    GetLastValue(node.Right).IsKind(VariableKind.Local))
                {
                    valueInfo = new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Local));
                }
                else if (node.IsKindEqual(SyntaxKind.LogicalOrExpression, SyntaxKind.LogicalAndExpression, SyntaxKind.ExclusiveOrExpression, SyntaxKind.IsExpression))
                {
                    valueInfo = new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Local));
                }
                else if (node.IsKind(SyntaxKind.AsExpression))
                {
                    // The result of as becomes a new value on the left operand's block, with an
                    // AssignmentValue edge to the operand's value, so the operand's kind passes
                    // through.
                    var valueLeftBlock = GetValueBlockToCurrentBranch(node.Left);
                    valueLeftBlock.PrevValueInfo = GetLastValue(node.Left);

                    var valueLeft = valueLeftVishitor.FirstOrDefault();

                    if (valueLeft == null)
                    {
                        return;
                    }

                    valueInfo = new VariableValueInfo(Model, node, node.Left, valueLeft, new VariableRelationship(valueLeft, VariableRelationship.TypeRelationship.AssignmentValue));

                    valueLeftBlock.VariableValueInfo = valueInfo;
                }
                else
                {
                    valueInfo = new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Unknown));
                }

                AssignmentExpressions.First().Add(valueInfo);
                return;
            }

            public override void VisitConditionalExpression(ConditionalExpressionSyntax node)
            {
                AssignmentExpressions.Push(new List<VariableValueInfo>());

                // Condition values are discarded; the two arms join as AssignmentValue
                // alternatives, and nothing is added when neither arm produced a value.
                base.Visit(node.Condition);

                AssignmentExpressions.Pop();

                var whenTrue = new List<VariableValueInfo>();
                AssignmentExpressions.Push(whenTrue);

                Visit(node.WhenTrue);

                AssignmentExpressions.Pop();

                var whenFalse = new List<VariableValueInfo>();
                AssignmentExpressions.Push(whenFalse);

                Visit(node.WhenFalse);

                AssignmentExpressions.Pop();

                if (!AssignmentExpressions.Any())
                {
                    return;
                }

                var all = whenTrue.Concat(whenFalse);

                if (all.Any())
                {
                    var valueInfo = GetJoinVariableValueInfo(node, null, null, all, VariableRelationship.TypeRelationship.AssignmentValue);
                    AssignmentExpressions.First().Add(valueInfo);
                }
            }

            public override void VisitSwitchExpression(SwitchExpressionSyntax node)
            {
                // Switch and range expressions produce no value, and their parts are not walked.
                return;
            }

            public override void VisitRangeExpression(RangeExpressionSyntax node)
            {
                return;
            }

            public override void VisitWithExpression(WithExpressionSyntax node)
            {
                {
                    // A with-expression counts as Local without its source or initializer being
                    // walked.
                    if (AssignmentExpressions.Any())
                    {
                        AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Local)));
                    }
                }
            }

            #region Statement

            public override void VisitIfStatement(IfStatementSyntax node)
            {
                // The if becomes an alternative group with three children: the condition, the
                // then-part, and the else-part marked as executed. The else child is added even
                // when the statement has no else, as an empty branch.
                CommonFunctionForBlock(
                    new Ramification
                    {
                        IsListAlternative = true,
                    },
                    () =>
                    {
                        CommonFunctionForBlock(new Ramification { ItConditionBlock = true }, () => base.Visit(node.Condition));
                        CommonFunctionForBlock(new Ramification(), () => base.Visit(node.Statement));
                        CommonFunctionForBlock(new Ramification { ItExecutedBlock = true }, () => base.Visit(node.Else));
                    });
            }

            public override void VisitSwitchStatement(SwitchStatementSyntax node)
            {
                // Each section becomes one alternative, and a section with a default label is
                // marked as the executed one.
                CommonFunctionForBlock(
                    new Ramification
                    {
                        IsListAlternative = true,
                    },
                    () =>
                    {
                        // writing an instruction that switch does not know in advance whether the instruction will be executed etc.
                        foreach (SwitchSectionSyntax section in node.Sections)
                        {
                            CommonFunctionForBlock(new Ramification { ItExecutedBlock = section.Labels.Any(l => l is DefaultSwitchLabelSyntax) }, () => VisitSwitchSection(section));
                        }
                    });
            }

            public override void VisitWhileStatement(WhileStatementSyntax node)
            {
                // The condition and the body become alternatives inside a loop group, so the body
                // may be treated as not run.
                CommonLoopFunctionForBlock(
                    new Ramification
                    {
                        IsListAlternative = true,
                    },
                    () =>
                    {
                        CommonFunctionForBlock(new Ramification { ItConditionBlock = true }, () => base.Visit(node.Condition));
                        CommonFunctionForBlock(new Ramification(), () => base.Visit(node.Statement));
                    });
            }

            public override void VisitForStatement(ForStatementSyntax node)
            {
                // For and foreach loops are loop groups whose parts are walked without separate
                // condition or body branches.
                CommonLoopFunctionForBlock(
                    new Ramification
                    {
                        IsListAlternative = true,
                    },
                    () =>
                    {
                        base.VisitForStatement(node);
                    });
            }

            public override void VisitForEachStatement(ForEachStatementSyntax node)
            {
                CommonLoopFunctionForBlock(
                    new Ramification
                    {
                        IsListAlternative = true,
                    },
                    () =>
                    {
                        base.VisitForEachStatement(node);
                    });
            }

            public override void VisitForEachVariableStatement(ForEachVariableStatementSyntax node)
            {
                CommonLoopFunctionForBlock(
                    new Ramification
                    {
                        IsListAlternative = true,
                    },
                    () =>
                    {
                        base.VisitForEachVariableStatement(node);
                    });
            }

            public override void VisitDoStatement(DoStatementSyntax node)
            {
                // Body and condition form a plain group, not alternatives, since the body runs
                // before the condition is tested.
                CommonLoopFunctionForBlock(
                    new Ramification(),
                    () =>
                    {
                        CommonFunctionForBlock(new Ramification(), () => base.Visit(node.Statement));
                        CommonFunctionForBlock(new Ramification(), () => base.Visit(node.Condition));
                    });
            }

            /// <summary>
            /// Walks the loop with its LoopBlock on the LoopStatement stack. Afterwards it gives
            /// each read registered in FirstValueInfo for the same variable an AssignmentValue edge
            /// to that variable's latest write in the body. These back edges let a read near the
            /// start of the body also see a value written at its end on the previous pass, and the
            /// previousNode path in CalculateValues ends the cycles they create.
            /// </summary>
            private void CommonLoopFunctionForBlock(Ramification branch, Action action)
            {
                var loopBlock = new LoopBlock();
                branch.LoopBlock = loopBlock;

                CommonFunctionForBlock(branch, () =>
                {
                    LoopStatement.Push(loopBlock);

                    action.Invoke();

                    var finishedLoop = LoopStatement.Pop();

                    foreach (var valueBlock in finishedLoop.LastValueBlocks)
                    {
                        var firstValueInfos = finishedLoop.FirstValueInfo.Where(fvi => SyntaxNodeUtils.AreNodesTheSameVariable(Model, fvi.Key, valueBlock.Node, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true)).
                            Select(fvi => fvi.Value);
                        foreach (List<VariableValueInfo> valueInfos in firstValueInfos)
                        {
                            valueInfos.ForEach(lvi => lvi.AddAssignment(valueBlock.VariableValueInfo, VariableRelationship.TypeRelationship.AssignmentValue));
                        }
                    }
                });
            }

            public override void VisitBlock(BlockSyntax node)
            {
                // Each block is a plain branch that is closed at its end, so later statements
                // attach outside it.
                CommonFunctionForBlock(new Ramification(), () => base.VisitBlock(node));
            }

            public override void VisitExpressionStatement(ExpressionStatementSyntax node)
            {
                base.VisitExpressionStatement(node);
            }

            #endregion

            #region Expression

            public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
            {
                // The whole access is recorded as a read for the enclosing collector; the index
                // arguments and the indexed expression are walked with discarded collectors.
                VisitIdentifierNameOrMemberAccessExpression(node);

                AssignmentExpressions.Push(new List<VariableValueInfo>());
                base.Visit(node.ArgumentList);
                AssignmentExpressions.Pop();

                AssignmentExpressions.Push(new List<VariableValueInfo>());
                base.Visit(node.Expression);
                AssignmentExpressions.Pop();
            }

            public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
            {
                // The whole member access is recorded as a read first. The values of the owner
                // expression are then joined into its FirstInitializedOwner, or an Unknown value
                // is used when the owner yields none. The name after the dot is not walked on its
                // own.
                var variableValueInfo = VisitIdentifierNameOrMemberAccessExpression(node);

                var expression = node.GetExpression();

                AssignmentExpressions.Push(new List<VariableValueInfo>());
                if (expression is MemberAccessExpressionSyntax)
                    VisitMemberAccessExpression(expression as MemberAccessExpressionSyntax);
                else
                    Visit(expression);
                var variableValueInfos = AssignmentExpressions.Pop();
                variableValueInfo.FirstInitializedOwner = variableValueInfos.Any()
                    ? GetJoinVariableValueInfo(node, node, null, variableValueInfos, VariableRelationship.TypeRelationship.AssignmentValue)
                    : new VariableValueInfo(Model, node, node, new VariableValueInfoBox(VariableKind.Unknown));
            }

            public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
            {
                // A conditional access is recorded as a whole and its parts are not walked; an
                // owner is found through SetFirstInitializedOwner when none is set yet.
                var variableValueInfo = VisitIdentifierNameOrMemberAccessExpression(node);
                if (variableValueInfo.FirstInitializedOwner == null)
                {
                    variableValueInfo.FirstInitializedOwner = SetFirstInitializedOwner(node);
                }
            }

            public override void VisitIdentifierName(IdentifierNameSyntax node)
            {
                // Identifiers and the leaf expressions below are recorded as reads; their base
                // kind later comes from SetFirstKind according to their syntax type.
                VisitIdentifierNameOrMemberAccessExpression(node);
                base.VisitIdentifierName(node);
            }

            public override void VisitFieldExpression(FieldExpressionSyntax node)
            {
                VisitIdentifierNameOrMemberAccessExpression(node);
                base.VisitFieldExpression(node);
            }

            public override void VisitPredefinedType(PredefinedTypeSyntax node)
            {
                VisitIdentifierNameOrMemberAccessExpression(node);
            }

            public override void VisitLiteralExpression(LiteralExpressionSyntax node)
            {
                VisitIdentifierNameOrMemberAccessExpression(node);
            }

            public override void VisitInterpolatedStringExpression(InterpolatedStringExpressionSyntax node)
            {
                VisitIdentifierNameOrMemberAccessExpression(node);
            }

            public override void VisitThisExpression(ThisExpressionSyntax node)
            {
                VisitIdentifierNameOrMemberAccessExpression(node);
            }

            public override void VisitBaseExpression(BaseExpressionSyntax node)
            {
                VisitIdentifierNameOrMemberAccessExpression(node);
            }

            public override void VisitTypeOfExpression(TypeOfExpressionSyntax node)
            {
                VisitIdentifierNameOrMemberAccessExpression(node);
            }

            public override void VisitDefaultExpression(DefaultExpressionSyntax node)
            {
                VisitIdentifierNameOrMemberAccessExpression(node);
            }

            public override void VisitImplicitObjectCreationExpression(ImplicitObjectCreationExpressionSyntax node)
            {
                ProcessObjectCreationExpression(node);
            }

            private void ProcessObjectCreationExpression(BaseObjectCreationExpressionSyntax node)
            {
                // Argument values and initializer values are collected separately. Inside an
                // enclosing collector, the result combines the distinct latest kinds of the
                // arguments with the current kinds of the initializer entries. Example: new P(a),
                // where a last holds Field, yields Field; new P() with no initializer yields
                // Local.
                AssignmentExpressions.Push(new List<VariableValueInfo>());

                base.Visit(node.ArgumentList);

                AssignmentExpressions.Pop();

                List<VariableValueInfo> initializers;

                AssignmentExpressions.Push(new List<VariableValueInfo>());

                base.Visit(node.Initializer);

                initializers = AssignmentExpressions.Pop();

                if (AssignmentExpressions.Any())
                {
                    var lKind = node.ArgumentList?.Arguments
                        .Select(argument => GetLastValue(argument.Expression).Kind)
                        .Distinct()
                        .ToList() ?? new List<VariableKind>();

                    var lastValueInfos = lKind
                        .Concat(initializers.Select(
                            initializer =>
                            {
                                var valueBlock = GetValueBlockToCurrentBranch(initializer.Node);

                                var lastValueInfo = valueBlock.VariableValueInfo;

                                // An initializer entry uses the value written on its block, then
                                // the block's earlier value, then Unknown.
                                return lastValueInfo == null ? valueBlock.PrevValueInfo?.Kind ?? VariableKind.Unknown : lastValueInfo.Kind;
                            })
                            .Distinct())
                        .ToList();

                    SetValueKindObjectCreation(node, lastValueInfos);
                }
            }

            public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
            {
                ProcessObjectCreationExpression(node);
            }

            public override void VisitAnonymousObjectCreationExpression(AnonymousObjectCreationExpressionSyntax node)
            {
                AssignmentExpressions.Push(new List<VariableValueInfo>());

                foreach (AnonymousObjectMemberDeclaratorSyntax initializer in node.Initializers)
                {
                    base.Visit(initializer);
                }

                var init = AssignmentExpressions.Pop();

                if (AssignmentExpressions.Any())
                {
                    var lastValueInfos = init.Select(valueInfo =>
                    {
                        var valueBlock = GetValueBlockToCurrentBranch(valueInfo.Node);

                        var lastValueInfo = valueBlock.VariableValueInfo;

                        return lastValueInfo == null ? valueBlock.PrevValueInfo?.Kind ?? VariableKind.Unknown : lastValueInfo.Kind;
                    })
                    .Distinct()
                    .ToList();

                    SetValueKindObjectCreation(node, lastValueInfos);
                }
            }

            private void SetValueKindObjectCreation(SyntaxNode node, List<VariableKind> kinds)
            {
                // No kinds gives Local, and a single kind is passed through; several kinds are
                // ORed and masked with Global, and Unknown is used when the mask leaves no flag.
                if (!kinds.Any())
                {
                    AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Local)));
                    return;
                }

                if (kinds.Count == 1)
                {
                    AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(kinds.First())));
                    return;
                }

                var kind = kinds.Aggregate(VariableKind.None, (accumulated, v) => accumulated | v) & VariableKind.Global;

                kind = kind != 0 ? kind : VariableKind.Unknown;

                AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(kind)));
            }

            public override void VisitArrayCreationExpression(ArrayCreationExpressionSyntax node)
            {
                // Rank sizes are walked with a discarded collector; the element values decide the
                // kind through SetValueKindObjectCreation.
                AssignmentExpressions.Push(new List<VariableValueInfo>());

                foreach (var rankSpecifier in node.Type.RankSpecifiers)
                    base.Visit(rankSpecifier);

                AssignmentExpressions.Pop();

                if (AssignmentExpressions.Any())
                {
                    AssignmentExpressions.Push(new List<VariableValueInfo>());

                    base.Visit(node.Initializer);

                    var valueInfos = AssignmentExpressions.Pop();

                    var lastValueInfos = valueInfos.Select(valueInfo =>
                    {
                        var valueBlock = GetValueBlockToCurrentBranch(valueInfo.Node);

                        var lastValueInfo = valueBlock.VariableValueInfo;

                        return lastValueInfo == null ? valueBlock.PrevValueInfo?.Kind ?? VariableKind.Unknown : lastValueInfo.Kind;
                    })
                        .Distinct()
                        .ToList();

                    SetValueKindObjectCreation(node, lastValueInfos);
                }
            }

            public override void VisitImplicitArrayCreationExpression(ImplicitArrayCreationExpressionSyntax node)
            {
                AssignmentExpressions.Push(new List<VariableValueInfo>());

                base.VisitImplicitArrayCreationExpression(node);

                var variables = AssignmentExpressions.Pop();

                if (!AssignmentExpressions.Any())
                {
                    return;
                }

                // The array is Local only when every collected element is exactly Local, which
                // includes having no elements; the first other element makes it Unknown. Reading
                // Kind here computes and caches the elements' kinds.
                foreach (VariableValueInfo variableValueInfo in variables)
                {
                    if (variableValueInfo.Kind == VariableKind.Local)
                    {
                        continue;
                    }

                    AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Unknown)));
                    return;
                }

                AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Local)));
                return;
            }

            public override void VisitInitializerExpression(InitializerExpressionSyntax node)
            {
                AssignmentExpressions.Push(new List<VariableValueInfo>());

                base.VisitInitializerExpression(node);

                List<VariableValueInfo> variableValueInfos = AssignmentExpressions.Pop();

                // The entries join as alternatives in the enclosing collector.
                if (AssignmentExpressions.Any() && variableValueInfos.Any())
                {
                    AssignmentExpressions.First().Add(GetJoinVariableValueInfo(node, null, null, variableValueInfos, VariableRelationship.TypeRelationship.AssignmentValue));
                }

                // Object initializer adjustment
                VariableKind valueKind = VariableKind.Unknown;
                // For each entry whose block has both an earlier and a written value, SetConstKind
                // pins the earlier value to LocalMember and the written value to Unknown,
                // overriding what their edges would compute.
                foreach (var variableValueInfo in variableValueInfos)
                {
                    var valueBlock = GetValueBlockToCurrentBranch(variableValueInfo.Node);

                    if (valueBlock.PrevValueInfo is null || valueBlock.VariableValueInfo is null)
                        continue;

                    valueBlock.PrevValueInfo.SetConstKind(VariableKind.LocalMember);
                    valueBlock.VariableValueInfo.SetConstKind(valueKind);
                }
            }

            public override void VisitCollectionExpression(CollectionExpressionSyntax node)
            {
                AssignmentExpressions.Push(new List<VariableValueInfo>());

                base.VisitCollectionExpression(node);

                var variables = AssignmentExpressions.Pop();

                if (!AssignmentExpressions.Any())
                {
                    return;
                }

                // Same rule as implicit arrays: Local only when every element is exactly Local,
                // otherwise Unknown.
                foreach (VariableValueInfo variableValueInfo in variables)
                {
                    if (variableValueInfo.Kind == VariableKind.Local)
                    {
                        continue;
                    }

                    AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Unknown)));
                    return;
                }

                AssignmentExpressions
                    .First()
                    .Add(new VariableValueInfo(
                            Model,
                            node,
                            null,
                            new VariableValueInfoBox(VariableKind.Local)
                    ));
            }

            public override void VisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node)
            {
                if (AssignmentExpressions.Any())
                {
                    // Parenthesized lambdas and query expressions count as FunctionReturnValue and
                    // simple lambdas as Local; their bodies are not walked.
                    AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.FunctionReturnValue)));
                }
            }

            public override void VisitQueryExpression(QueryExpressionSyntax node)
            {
                if (AssignmentExpressions.Any())
                {
                    AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.FunctionReturnValue)));
                }
            }

            public override void VisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node)
            {
                if (AssignmentExpressions.Any())
                {
                    AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Local)));
                }
            }

            public override void VisitInvocationExpression(InvocationExpressionSyntax node)
            {
                // The call is recorded as a read whose base kind comes from the method annotation;
                // the callee and the arguments are walked with discarded collectors, so their
                // values stay out of the call's result.
                VisitIdentifierNameOrMemberAccessExpression(node);
                {
                    AssignmentExpressions.Push(new List<VariableValueInfo>());
                    base.Visit(node.Expression);
                    AssignmentExpressions.Pop();
                }
                {
                    AssignmentExpressions.Push(new List<VariableValueInfo>());
                    base.Visit(node.ArgumentList);
                    AssignmentExpressions.Pop();
                }
            }

            public override void VisitStackAllocArrayCreationExpression(StackAllocArrayCreationExpressionSyntax node)
            {
                if (AssignmentExpressions.Any())
                {
                    // A stackalloc expression counts as Local without being walked.
                    AssignmentExpressions.First().Add(new VariableValueInfo(Model, node, null, new VariableValueInfoBox(VariableKind.Local)));
                }
            }

            #endregion

            /// <summary>
            /// mechanism for separating the structural elements of the code to distinguish different writing
            /// </summary>
            /// <param name="branch"></param>
            /// <param name="action"></param>
            private void CommonFunctionForBlock(Ramification branch, Action action)
            {
                // The branch becomes the deepest open one, so the nodes that action visits land in
                // it; marking it finished afterwards sends later siblings to the parent. Example:
                // for { a = 1; } b = 2; the write of a sits under the block's branch and the write
                // of b beside that branch.
                GetLastRamification().Branches.Add(branch);
                {
                    action.Invoke();
                }
                branch.IsFinish = true;
                return;
            }

            /// <summary>
            /// mechanism for processing an node in writing that consumes the data and
            /// putting the value in a container for a subsequent cut of expression
            /// </summary>
            /// <param name="node"></param>
            private VariableValueInfo VisitIdentifierNameOrMemberAccessExpression(ExpressionSyntax node)
            {
                // Stores the node's latest value as PrevValueInfo on its block and hands it to the
                // innermost collector; handlers such as member access use the returned value to
                // attach an owner.
                var valueBlock = GetValueBlockToCurrentBranch(node);
                valueBlock.PrevValueInfo = GetLastValue(node);

                if (AssignmentExpressions.Any())
                    AssignmentExpressions.First().Add(valueBlock.PrevValueInfo);

                return valueBlock.PrevValueInfo;
            }

            /// <summary>
            /// Used to closely monitor and determine the value of the method ref and out parameters,
            /// since you do not know what was happening inside the method or which compilation implement,
            /// its the best solution for assigning variable values to it
            /// </summary>
            /// <param name="node"></param>
            public override void VisitArgument(ArgumentSyntax node)
            {
                {
                    // The expression is walked with a discarded collector, so argument values do
                    // not join the call's result.
                    AssignmentExpressions.Push(new List<VariableValueInfo>());
                    base.Visit(node.Expression);
                    AssignmentExpressions.Pop();
                }
                if (node.RefOrOutKeyword == default(SyntaxToken))
                {
                    return;
                }

                // A ref or out argument is treated as overwritten by the call. A new value with
                // base kind Unknown and an AssignmentTarget edge to an Unknown value is written on
                // the expression's block, so its kind evaluates to Unknown for later reads.
                var assignmentNode = node.Expression;
                var valueBlock = GetValueBlockToCurrentBranch(assignmentNode);

                valueBlock.PrevValueInfo =
                    GetLastValue(assignmentNode);

                var fiction = new VariableValueInfo(Model, assignmentNode, assignmentNode, new VariableValueInfoBox(VariableKind.Unknown)) {
                    IsAssignment = true,
                };

                var lastValueInfo = new VariableValueInfo(Model, assignmentNode, node, valueBlock.PrevValueInfo, new VariableRelationship(fiction, VariableRelationship.TypeRelationship.AssignmentTarget))
                {
                    _firstKind = VariableKind.Unknown,
                };

                valueBlock.VariableValueInfo = lastValueInfo;
            }

            public override void VisitCastExpression(CastExpressionSyntax node)
            {
                // The cast and any surrounding parentheses are unwrapped through
                // RetrieveExpression and only the inner expression is walked, so a cast leaves the
                // recorded values unchanged.
                base.Visit(node.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.Parenthesize));
            }

            /// <summary>
            /// Gets the latest value of the expression
            /// </summary>
            /// <param name="node"></param>
            /// <returns></returns>
            private VariableValueInfo GetLastValue(SyntaxNode node)
            {
                // Memoized per node. It searches the branch tree from the root for the latest
                // values of the same variable. Null entries mark paths with no value found; they
                // are replaced by a single uninitialized value, and everything is joined as
                // AssignmentValue alternatives. Example: [W, null] becomes a join of W and an
                // empty value whose kind comes from the node's syntax.
                if (_cashValueInfo.ContainsKey(node))
                {
                    return _cashValueInfo[node];
                }
                bool isItExecutedBlock = true;
                bool isInitializedInLoop = false;
                bool isFindNonInitializedVariable = false;
                List<LoopBlock> loops = new List<LoopBlock>();
                List<VariableValueInfo> results = GetLastValue(Ramification, node, false, ref isItExecutedBlock, loops, ref isInitializedInLoop, ref isFindNonInitializedVariable);
                if (results.RemoveAll(n => n == null) > 0)
                {
                    results.Add(GetEmptyNode(node, node));
                }
                VariableValueInfo result = null;
                if (results.Any())
                {
                    result = GetJoinVariableValueInfo(node, node, null, results, VariableRelationship.TypeRelationship.AssignmentValue);
                }
                else
                {
                    result = GetEmptyNode(node, node);
                }
                // The result is registered in FirstValueInfo of each loop the search collected, so
                // the back edges added when those loops close reach it.
                loops.ForEach(l =>
                {
                    if (!l.FirstValueInfo.ContainsKey(node))
                    {
                        l.FirstValueInfo.Add(node, new List<VariableValueInfo>());
                    }

                    l.FirstValueInfo[node].Add(result);
                });

                _cashValueInfo.Add(node, result);

                return result;
            }

            /// <summary>
            /// unites several list nodes into one superposition
            /// </summary>
            /// <param name="environmentNode"></param>
            /// <param name="node"></param>
            /// <param name="prewValueInfo"></param>
            /// <param name="lastVariableValueInfos"></param>
            /// <param name="typeRelationship"></param>
            /// <returns></returns>
            private VariableValueInfo GetJoinVariableValueInfo(SyntaxNode environmentNode, SyntaxNode node, VariableValueInfo prewValueInfo, IEnumerable<VariableValueInfo> lastVariableValueInfos, VariableRelationship.TypeRelationship typeRelationship)
            {
                VariableValueInfo firstAssignmentValueInfo = lastVariableValueInfos.FirstOrDefault();
                if (firstAssignmentValueInfo == null)
                {
                    // With no values the result is the Error-boxed info for environmentNode. The
                    // first value becomes the initial edge through the constructor, which marks
                    // the result initialized, and the remaining values are added with
                    // AddAssignment. prewValueInfo only supplies the member owner.
                    return new VariableValueInfo(Model, environmentNode);
                }
                VariableValueInfo result = new VariableValueInfo(Model, environmentNode, node, prewValueInfo, new VariableRelationship(firstAssignmentValueInfo, typeRelationship));
                foreach (var assignmentValueInfo in lastVariableValueInfos.Skip(1))
                {
                    result.AddAssignment(assignmentValueInfo, typeRelationship);
                }

                return result;
            }

            private VariableValueInfo GetEmptyNode(SyntaxNode environmentNode, SyntaxNode node)
            {
                VariableValueInfo variableValueInfo = new VariableValueInfo(Model, environmentNode, node);
                // An uninitialized member access also gets an owner, so SetFirstKind can derive
                // its member kind.
                if (node is MemberAccessExpressionSyntax)
                {
                    variableValueInfo.FirstInitializedOwner = SetFirstInitializedOwner((MemberAccessExpressionSyntax)node);
                }
                return variableValueInfo;
            }

            private VariableValueInfo SetFirstInitializedOwner(ExpressionSyntax node)
            {
                VariableValueInfo result = null;
                // Resolves each sub-expression from GetAllExpressions with GetLastValue and
                // returns the first one that has edges or is an invocation; otherwise it returns
                // the last one resolved, or null when there is none.
                foreach (var expr in node.GetAllExpressions(WrappingExpressions.None, AllExpressionsOptions.None))
                {
                    var valueInfo = this.GetLastValue(expr);
                    if (valueInfo._variableRelationships.Count > 0 || expr is InvocationExpressionSyntax)
                        return valueInfo;
                    result = valueInfo;
                }

                return result;
            }

            /// <summary>
            /// Gets the code block (cycle "if", etc.) Latest Value
            /// </summary>
            /// <param name="iteratorRamification">Containing writing</param>
            /// <param name="node"></param>
            /// <param name="showAll"></param>
            /// <returns></returns>
            private List<VariableValueInfo> GetLastValue(Ramification iteratorRamification, SyntaxNode node, bool showAll, ref bool isItExecutedBlock, List<LoopBlock> loops, ref bool isInitializedInLoop, ref bool isFindNonInitializedVariable)
            {
                // Scans a branch's children newest first. A ValueBlock for the same variable,
                // other than the queried node, ends the scan when its written or earlier value is
                // initialized; uninitialized ones are passed over. Inside an alternative group,
                // children other than the condition and the newest child are skipped unless
                // showAll is set, so a lookup inside an else part does not see the then part. A
                // null entry marks a path on which this branch may leave the variable without a
                // value.
                List<VariableValueInfo> results = new List<VariableValueInfo>();

                var lastBranch = iteratorRamification.Branches.LastOrDefault() as Ramification;
                foreach (IBlock blockInfo in iteratorRamification.Branches.Reverse<IBlock>())
                {
                    Ramification branch = blockInfo as Ramification;
                    if (branch == null ||
                        !(!iteratorRamification.IsListAlternative || branch.ItConditionBlock) && !showAll && blockInfo != lastBranch)
                    {
                        ValueBlock firstLastValueBlock = blockInfo as ValueBlock;
                        if (firstLastValueBlock != null && SyntaxNodeUtils.AreNodesTheSameVariable(Model, firstLastValueBlock.Node, node, SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess, null, null, true) && firstLastValueBlock.Node != node)
                        {
                            VariableValueInfo variableValueInfo = firstLastValueBlock.VariableValueInfo ?? firstLastValueBlock.PrevValueInfo;
                            if (variableValueInfo?.IsInitialized == true)
                            {
                                isFindNonInitializedVariable = true;
                                isInitializedInLoop = true;
                                results.Add(firstLastValueBlock.VariableValueInfo ?? firstLastValueBlock.PrevValueInfo);
                                return results.Where(r => r != null).ToList();
                            }
                        }

                        continue;
                    }

                    var haveLoop = false;
                    var itInitializedInLoop = false;
                    var itFindNonInitializedVariable = false;

                    // A branch that is not its parent's newest child is already finished, so its
                    // children are all searched with showAll.
                    bool passNotAlternative = showAll || !(blockInfo == lastBranch);
                    var valueInfos = GetLastValue(branch, node, passNotAlternative, ref haveLoop, loops, ref itInitializedInLoop, ref itFindNonInitializedVariable);

                    if (branch.ItExecutedBlock)
                    {
                        isItExecutedBlock = true;
                    }

                    if (iteratorRamification.IsListAlternative)
                    {
                        isItExecutedBlock = isItExecutedBlock || haveLoop;
                    }

                    if (!branch.IsListAlternative)
                    {
                        // "raw" means that this is the variable from the bottom branch
                        isFindNonInitializedVariable = itFindNonInitializedVariable;
                    }

                    // Loops in which no write was found before the read are collected, so the
                    // caller can register the read for their back edges.
                    if (branch.LoopBlock != null && !itInitializedInLoop)
                        loops.Add(branch.LoopBlock);

                    results.AddRange(valueInfos);

                    // A null is added when this child may leave the variable unset: an alternative
                    // that is not a condition and found no definite value, a fully searched
                    // alternative group with no executed part (a while loop or a switch without
                    // default, for example), or a branch that is not a condition and found
                    // nothing.
                    if (iteratorRamification.IsListAlternative && !branch.ItConditionBlock && !itFindNonInitializedVariable ||
                        (branch.IsListAlternative && !haveLoop && passNotAlternative || (!branch.ItConditionBlock && valueInfos.Count == 0)))
                    {
                        results.Add(null);
                        continue;
                    }

                    // Under a branch that is not an alternative group, a child whose values are
                    // all non-null settles the value, so the scan stops and returns without nulls.
                    if (valueInfos.All(r => r != null)
                        && !iteratorRamification.IsListAlternative)
                    {
                        isInitializedInLoop = true;
                        isFindNonInitializedVariable = true;
                        return results.Where(r => r != null).ToList();
                    }
                    else
                    {
                        isInitializedInLoop = isInitializedInLoop || itInitializedInLoop;
                    }
                }

                // A branch that found only null entries reports an empty list to its caller.
                if (results.All(r => r == null))
                {
                    return new List<VariableValueInfo>();
                }

                return results;
            }

            /// <summary>
            /// Anonymous method bodies, unsafe statements and generic names are not walked, so
            /// nothing inside them is recorded.
            /// </summary>
            public override void VisitAnonymousMethodExpression(AnonymousMethodExpressionSyntax node)
            {
            }

            public override void VisitUnsafeStatement(UnsafeStatementSyntax node)
            {
            }

            public override void VisitGenericName(GenericNameSyntax node)
            {
            }

            public override void VisitDelegateDeclaration(DelegateDeclarationSyntax node)
            {
                // Declarations marked unsafe are skipped together with their contents; the same
                // check applies to each declaration kind below.
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitDelegateDeclaration(node);
            }
            public override void VisitDestructorDeclaration(DestructorDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitDestructorDeclaration(node);
            }
            public override void VisitClassDeclaration(ClassDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitClassDeclaration(node);
            }
            public override void VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitConstructorDeclaration(node);
            }
            public override void VisitEventDeclaration(EventDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitEventDeclaration(node);
            }
            public override void VisitFieldDeclaration(FieldDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitFieldDeclaration(node);
            }
            public override void VisitIndexerDeclaration(IndexerDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitIndexerDeclaration(node);
            }
            public override void VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitInterfaceDeclaration(node);
            }
            public override void VisitMethodDeclaration(MethodDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitMethodDeclaration(node);
            }
            public override void VisitOperatorDeclaration(OperatorDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitOperatorDeclaration(node);
            }
            public override void VisitPropertyDeclaration(PropertyDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitPropertyDeclaration(node);
            }
            public override void VisitStructDeclaration(StructDeclarationSyntax node)
            {
                if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                {
                    return;
                }

                base.VisitStructDeclaration(node);
            }

            public List<Tuple<SyntaxNode, VariableValueInfo, VariableValueInfo>> GetTotalValues()
            {
                return GetTotalValues(Ramification);
            }

            /// <summary>
            /// Flattens the branch tree depth-first in insertion order, emitting a tuple for each
            /// ValueBlock that has a written or earlier value.
            /// </summary>
            private List<Tuple<SyntaxNode, VariableValueInfo, VariableValueInfo>> GetTotalValues(Ramification iteratorRamification)
            {
                List<Tuple<SyntaxNode, VariableValueInfo, VariableValueInfo>> result = new List<Tuple<SyntaxNode, VariableValueInfo, VariableValueInfo>>();

                foreach (IBlock blockInfo in iteratorRamification.Branches)
                {
                    Ramification branch = blockInfo as Ramification;
                    if (branch != null)
                    {
                        result = result.Concat(GetTotalValues(branch)).ToList();
                        continue;
                    }

                    ValueBlock valueBlock = blockInfo as ValueBlock;
                    if (valueBlock != null)
                    {
                        if (valueBlock.VariableValueInfo != null || valueBlock.PrevValueInfo != null)
                        {
                            result.Add(new Tuple<SyntaxNode, VariableValueInfo, VariableValueInfo>(valueBlock.Node, valueBlock.VariableValueInfo, valueBlock.PrevValueInfo));
                        }
                    }
                }

                return result;
            }
        }
    }
}
