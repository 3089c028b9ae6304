/*
 * Evaluates assignments, type names, anonymous functions and creation expressions into virtual
 * variables that the walker stores in Results, keyed by syntax node. An assignment is evaluated
 * right side first, then the left. The right side's values are then rebound to the left target, or
 * combined with the left's integer value for compound operators. Object and array creations
 * register a fresh ReferenceVirtualValue under the node before their children are walked. After
 * that they attach counts, taint, regex-pattern origins and annotations copied from arguments or
 * initializers. Type names, anonymous functions and stackalloc yield only DummyVariable
 * placeholders, which an assignment treats as a cue to create fresh variables for its target.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Вычленяет нужные значения из символа.
/// </summary>
public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// Collects the values the right-hand side yields for the assigned target and stores them under
    /// the assignment node, so an enclosing expression can read the assignment's result. Compound
    /// -=, += and *= with known integers on both sides fold into a new integer value for the
    /// target; e.g. x holding 5 and a right side of 2 with -= gives a value built from 5 - 2.
    /// </summary>
    public override void VisitAssignmentExpression(AssignmentExpressionSyntax node)
    {
        // The right side is walked first so its values are in Results before the left is visited
        // and before the branches below read them.
        node.Right.Accept(this);
        node.Left.Accept(this);

        // With no entry for the right side nothing is recorded for the assignment, but the
        // property-annotation step at the end still runs.
        if (Results.ContainsKey(node.Right))
        {
            var virtualValues = new List<IVirtualVariable>();
            if (Results[node.Right].Count > 0)
            {
                // Only the first right-hand variable decides the branch; the others are just
                // passed through at the end.
                var first = Results[node.Right].First();

                // A dummy right side, such as a type name or lambda, carries no value, so new
                // variables for the left target are created from the semantic model instead.
                if (first.GetValue() is DummyVirtualValue)
                {
                    virtualValues.AddRange(node.Left.CreateVariablesForNode(Model));
                }
                else
                {
                    if (node.IsKind(SyntaxKind.SimpleAssignmentExpression))
                    {
                        // Plain '=' wraps the right side's value in a variable owned by the left
                        // expression.
                        virtualValues.Add(first.GetValue().GetVariableForValue(node.Left));
                    }
                    else if (node.IsKind(SyntaxKind.CoalesceAssignmentExpression) &&
                             Results.TryGetValue(node.Left, out var leftAssignmentVariables))
                    {
                        // '??=' is handled only when the left side already has known values; the
                        // left is passed both as the tested expression and as the target.
                        virtualValues.AddRange(GetCoalesceOperationVariables(
                                                   node.Left, node.Left, leftAssignmentVariables, node.Right, Results[node.Right])
                                              );
                    }
                    else if (first is IntegerVariable secondIntegerVar)
                    {
                        // Folding needs a known integer on the left as well; otherwise, and for
                        // compound operators other than -=, += and *=, no target variable is
                        // produced in this branch.
                        if (Results.TryGetValue(node.Left, out var leftAssignmentVariablesAlt) &&
                            leftAssignmentVariablesAlt.FirstOrDefault() is IntegerVariable firstIntegerVar)
                        {
                            if (node.IsKind(SyntaxKind.SubtractAssignmentExpression))
                            {
                                virtualValues.Add(
                                    (firstIntegerVar.Value - secondIntegerVar.Value).GetVariableForValue(
                                        node.Left)
                                );
                            }
                            else if (node.IsKind(SyntaxKind.AddAssignmentExpression))
                            {
                                virtualValues.Add(
                                    (firstIntegerVar.Value + secondIntegerVar.Value).GetVariableForValue(
                                        node.Left)
                                );
                            }
                            else if (node.IsKind(SyntaxKind.MultiplyAssignmentExpression))
                            {
                                virtualValues.Add(
                                    (firstIntegerVar.Value * secondIntegerVar.Value).GetVariableForValue(
                                        node.Left)
                                );
                            }
                        }

                        // Division and modulo compute no new value; they only pass the right
                        // side's integer variables to SetDivisionAnnotation.
                        if (node.IsKind(SyntaxKind.DivideAssignmentExpression) ||
                            node.IsKind(SyntaxKind.ModuloAssignmentExpression))
                        {
                            SetDivisionAnnotation(node.Right,
                                                  Results[node.Right].OfType<IntegerVariable>()
                                                 );
                        }
                    }
                    else
                    {
                        // Non-integer right values land here, and OfType keeps only whatever
                        // integer variables the right side's list holds.
                        if (node.IsKind(SyntaxKind.DivideAssignmentExpression) ||
                            node.IsKind(SyntaxKind.ModuloAssignmentExpression))
                        {
                            SetDivisionAnnotation(node.Right,
                                                  Results[node.Right].OfType<IntegerVariable>()
                                                 );
                        }
                    }

                    // Every target variable created above is flagged as assigned, and when
                    // IsNegated reports the assignment its value is reset to default rather than
                    // keeping the computed one.
                    foreach (var localVariable in virtualValues)
                    {
                        localVariable.GetValue().Assigned = true;
                        if (IsNegated(node))
                        {
                            localVariable.GetValue().ResetToDefault(true);
                        }
                    }
                }

                // Right-hand variables are passed through as well, except any whose owner is the
                // same node as the left target, so the target is not listed twice.
                foreach (var lastResult in Results[node.Right])
                {
                    if (!node.Left.AreNodesEqual(Model, lastResult.GetOwner()))
                    {
                        virtualValues.Add(lastResult);
                    }
                }
            }

            // An empty list leaves the assignment node without an entry.
            if (virtualValues.Any())
            {
                Results.Add(node, virtualValues);
            }
        }


        // For a property declared in source whose left expression already has annotations, those
        // annotations are merged into the assignment node's entry, appending to any list already
        // stored there.
        var symbol = Model.GetSymbol(node.Left);
        if (symbol is { Kind: SymbolKind.Property } &&
            symbol.DeclaringSyntaxReferences.Any() &&
            Annotations.TryGetValue(node.Left, out var left))
        {
            Annotations.AddOrUpdate(
                node,
                left,
                (oldVal, newVal) => { oldVal.AddRange(newVal); }
            );
        }
    }

    /// <summary>
    /// Type syntax has no runtime value, so it is recorded as a DummyVariable after its children
    /// are walked; the nullable, generic, qualified and alias-qualified name visitors below do the
    /// same.
    /// </summary>
    public override void VisitPredefinedType(PredefinedTypeSyntax node)
    {
        base.VisitPredefinedType(node);
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }

    public override void VisitNullableType(NullableTypeSyntax node)
    {
        base.VisitNullableType(node);
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }

    public override void VisitGenericName(GenericNameSyntax node)
    {
        base.VisitGenericName(node);
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }

    public override void VisitQualifiedName(QualifiedNameSyntax node)
    {
        base.VisitQualifiedName(node);
        // When GetConstant reports true for the qualified name, no dummy is added for it.
        if (GetConstant(node))
        {
            return;
        }

        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }

    public override void VisitAliasQualifiedName(AliasQualifiedNameSyntax node)
    {
        base.VisitAliasQualifiedName(node);
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }

    /// <summary>
    /// Anonymous functions get only a dummy, and because the base visitor is not called their
    /// parameters and bodies are not walked; the two lambda visitors below behave the same way.
    /// </summary>
    public override void VisitAnonymousMethodExpression(AnonymousMethodExpressionSyntax node)
    {
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }

    public override void VisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node)
    {
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }

    public override void VisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node)
    {
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }

    /// <summary>
    /// Implicit 'new(...)' shares the object-creation path; the base visitor is passed in so the
    /// children are walked only after the node's own result is registered.
    /// </summary>
    public override void VisitImplicitObjectCreationExpression(ImplicitObjectCreationExpressionSyntax node)
    {
        ProcessObjectCreation(node, () => base.VisitImplicitObjectCreationExpression(node));
    }

    /// <summary>
    /// Builds a ReferenceVirtualValue typed from the semantic model, then replaces or enriches it
    /// for Nullable, string(char, count) and System.Tuple. The value is given a count and stored in
    /// Results before the arguments are walked. Only after that do the interprocedural, XmlReader,
    /// regex, taint and annotation steps run against the stored entry.
    /// </summary>
    private void ProcessObjectCreation(BaseObjectCreationExpressionSyntax node, Action baseVisitor)
    {
        // Marks the created object as tainted, with no sanitization, when its creation annotation
        // declares a tainted data source; it is called after the node's entry is in Results.
        void AppendTaintAnnotation(BaseObjectCreationExpressionSyntax z)
        {
            if (Model.GetObjectCreationAnnotation(z)?.TaintedDataSource == true)
            {
                var taintAnnotation = new TaintAnnotation(z, SanitizationType.None);
                AppendInitialAnnotationToResults(taintAnnotation, z, TransmissionMode.ExtendedTransmission);
            }
        }

        var createdValues = new List<IVirtualVariable>();

        var reference = new ReferenceVirtualValue();

        var creationType = Model.GetTypeSymbol(node);
        if (creationType != null)
        {
            reference.AppendTypeAnd(Model, node, ObjectTypeInfo.IsType);
        }

        // A Nullable<T> built with no arguments is a null value; this replaces the reference and
        // so drops the type appended above.
        if (creationType?.Name == "Nullable")
        {
            // Declaration for structure Nullable<>.
            if (node.ArgumentList == null ||
                node.ArgumentList.Arguments.Count == 0)
            {
                reference = new ReferenceVirtualValue(isNull: true);
            }
        }
        else if (creationType?.SpecialType == SpecialType.System_String &&
                 node.ArgumentList?.Arguments.Count > 0)
        {
            var args = node.ArgumentList.Arguments;
            if (args.Count == 2)
            {
                var argType1 = Model.GetTypeSymbol(args[0].Expression);
                var argType2 = Model.GetTypeSymbol(args[1].Expression);
                // Only new string(char, integer) is folded, and only when both arguments resolve
                // to IntegerVariables that each hold a single value.
                if (argType1?.SpecialType == SpecialType.System_Char &&
                    (argType2?.SpecialType).IsIntegerType())
                {
                    // new string('x', 42)
                    var charValue = GetVirtualVariables(
                            args[0].Expression)
                       .FirstOrDefault() as IntegerVariable;
                    var intValue = GetVirtualVariables(
                            args[1].Expression
                        )
                       .FirstOrDefault() as IntegerVariable;
                    if (charValue is not null &&
                        intValue is not null &&
                        charValue.Value.IsSingleValue &&
                        intValue.Value.IsSingleValue)
                    {
                        var charInt = charValue.Value.GetRanges().First().High;
                        var constrLength = intValue.Value.GetRanges().First().High;
                        // The character code must fit in a char and the repeat count is limited to
                        // 0..1000, which caps the size of the constant built; e.g. ('a', 3) gives
                        // the constant "aaa" and a length of 3.
                        if (charInt >= 0 && charInt <= char.MaxValue &&
                            constrLength >= 0 && constrLength <= 1000)
                        {
                            var c = (char)charInt;
                            var str = new StringVirtualValue();
                            var repetitions = new string(c, (int)constrLength);
                            str.AppendConstant(repetitions);
                            createdValues.Add(new StringVariable(node, value: str));

                            // The reference is replaced by a non-null one carrying the string
                            // length as an Int32 value, which again replaces the typed reference
                            // built above.
                            void AppendConstant()
                            {
                                var len = new IntegerVirtualValue(SpecialType.System_Int32);
                                len.AppendConstant(repetitions.Length);
                                reference = new ReferenceVirtualValue(
                                    false,
                                    GetContractExpression(null),
                                    len
                                );
                            }

                            AppendConstant();
                        }
                    }
                }
            }
        }
        else if (creationType?.Name == "Tuple")
        {
            // Only System.Tuple is handled. Each argument's non-dummy values become the members
            // Item1, Item2 and so on, in argument order. An argument with only dummy values is
            // skipped but still advances the number. A missing argument list yields no iterations.
            if (creationType.ContainingNamespace?.Name == "System")
            {
                // Заполняем значения полей.
                int i = 1;
                foreach (var arg in node.ArgumentList?.Arguments ?? default)
                {
                    // The identifier is synthesized only as a member key and is not part of the
                    // tree.
                    var id = SyntaxFactory.IdentifierName("Item" + i);
                    List<IVirtualValue>? memberValues = null;
                    foreach (var var in GetVirtualVariables(arg.Expression))
                    {
                        var value = var.GetValue();
                        if (value is DummyVirtualValue)
                        {
                            continue;
                        }

                        (memberValues ??= []).Add(value);
                    }

                    if (memberValues is not null)
                    {
                        reference.AddOrUpdateMemberValues(Model, id, memberValues);
                    }

                    i++;
                }
            }
        }

        // The count is initialized on whichever reference survived the branches above.
        VirtualValuesCountHelper.InitializeCount(Model, node, reference, Container);

        // The reference is added after any folded StringVariable, so a string creation yields both
        // variables.
        createdValues.Add(new ReferenceVariable(node, value: reference));
        // Registered before baseVisitor so the node's value already exists while its arguments and
        // initializer are walked.
        Results.Add(node, createdValues);

        baseVisitor();

        // The argument list is handed to the interprocedural step only once the arguments have
        // been visited.
        ProcessInterproceduralNode(node, null, node.ArgumentList);

        SetXmlReaderStateIfNecessary(node, creationType);
        SetVulnerableRegexIfNecessary(node);
        AppendTaintAnnotation(node);
        TransferAnnotationsInsideObjectCreation(node);
    }

    /// <summary>
    /// Copies annotation groups from each argument whose annotation sets
    /// AnnotationTransferToCreatedObject onto the created node, honouring the attribute's
    /// transmission mode and the onlyForThisType flag. For an initializer, a collection initializer
    /// passes every group. An object initializer passes only the groups of assignments to
    /// properties whose annotation sets AnnotationsTransferToCaller.
    /// </summary>
    private void TransferAnnotationsInsideObjectCreation(BaseObjectCreationExpressionSyntax node)
    {
        var createdObjectAnnotation = Model.GetObjectCreationAnnotation(node);

        var argumentExpressions = node.GetArgumentExpressions(Model);
        TransferAnnotationsFromArgumentsToResults(
            argumentExpressions,
            createdObjectAnnotation?.Arguments,
            (argumentAnnotation, annGroup, attribute, onlyForThisType) =>
            {
                if (argumentAnnotation?.AnnotationTransferToCreatedObject == true)
                {
                    AppendAnnotationsGroupToResults(
                        annGroup,
                        node,
                        attribute.TransmissionMode,
                        onlyForThisType: onlyForThisType
                    );
                }
            }
        );

        TransferAnnotationsFromInitExpressionsToResults(
            node.Initializer,
            (initializerExpression, annGroup, attribute) =>
            {
                if (node.Initializer.IsKind(SyntaxKind.CollectionInitializerExpression))
                {
                    AppendAnnotationsGroupToResults(
                        annGroup,
                        node,
                        attribute.TransmissionMode
                    );
                }
                else if (IsItNecessaryToTransferAnnotationsToInitializedObject(initializerExpression))
                {
                    AppendAnnotationsGroupToResults(
                        annGroup,
                        node,
                        attribute.TransmissionMode
                    );
                }
            }
        );
    }

    /// <summary>
    /// For each initializer expression, gathers its annotation groups and lets the callback decide
    /// whether to append them; a null initializer produces no calls.
    /// </summary>
    private void TransferAnnotationsFromInitExpressionsToResults(
        InitializerExpressionSyntax? initializer,
        Action<ExpressionSyntax, AnnotationsGroup, AdvancedAnnotationAttribute> addAnnotationsIfNecessary
    )
    {
        foreach (var initializerExpression in initializer?.Expressions ?? Enumerable.Empty<ExpressionSyntax>())
        {
            TransferAnnotationsToResults(
                initializerExpression,
                (annGroup, attribute) =>
                {
                    addAnnotationsIfNecessary(
                        initializerExpression,
                        annGroup,
                        attribute
                    );
                }
            );
        }
    }

    /// <summary>
    /// Only an assignment whose left side binds to a property qualifies, e.g. Prop = x inside new T
    /// { Prop = x }; any other expression returns false.
    /// </summary>
    private bool IsItNecessaryToTransferAnnotationsToInitializedObject(ExpressionSyntax initializerExpression)
    {
        if (initializerExpression is AssignmentExpressionSyntax assignmentExpression &&
            Model.TryGetSymbol(assignmentExpression.Left, out IPropertySymbol property))
        {
            return Model.GetPropertyAnnotation(property)?.AnnotationsTransferToCaller == true;
        }

        return false;
    }

    public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
    {
        ProcessObjectCreation(node, () => base.VisitObjectCreationExpression(node));
    }

    /// <summary>
    /// Attaches a VulnerableRegexPattern origin to the created object when an argument marked Regex
    /// in the creation annotation holds a pattern reported as potentially vulnerable, or when
    /// IsDefaultValueVulnerable reports it. Creations without an argument list or annotation, or
    /// whose annotation lists three or more arguments, are skipped.
    /// </summary>
    private void SetVulnerableRegexIfNecessary(BaseObjectCreationExpressionSyntax node)
    {
        var arguments = node.ArgumentList?.Arguments.ToArray();
        if (arguments is null)
        {
            return;
        }

        var createdObject = Model.GetObjectCreationAnnotation(node);
        if (createdObject == null)
        {
            return;
        }

        if (createdObject.Arguments.Count >= 3)
        {
            return;
        }

        for (var i = 0; i < createdObject.Arguments.Count; i++)
        {
            if (createdObject.Arguments[i].Regex)
            {
                var argument = arguments[i].Expression;
                var argumentValue = GetValueFromResults<StringVirtualValue>(argument);

                // By operator precedence this reads (value known and pattern vulnerable) or
                // default vulnerable, so an unknown string value still reaches the default check.
                if (
                    argumentValue != null &&
                    argumentValue.IsPotentiallyVulnerablePattern(out var vulnerabilities) ||
                    argument.IsDefaultValueVulnerable(Model, out vulnerabilities)
                )
                {
                    var createdObjectValue = GetValueFromResults<ReferenceVirtualValue>(node);
                    if (createdObjectValue != null && vulnerabilities != null && vulnerabilities.Count > 0)
                    {
                        // The origin carries the reported vulnerabilities as constants of a fresh
                        // string value, not the pattern itself; only the first matching argument
                        // is recorded before the method returns.
                        argumentValue = new StringVirtualValue();

                        foreach (var vulnerability in vulnerabilities)
                        {
                            argumentValue.AppendConstant(vulnerability);
                        }

                        createdObjectValue.AppendOrigin(
                            node,
                            OriginType.VulnerableRegexPattern,
                            argumentValue
                        );
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Anonymous objects get an untyped reference with no count, registered before the member
    /// initializers are walked.
    /// </summary>
    public override void VisitAnonymousObjectCreationExpression(AnonymousObjectCreationExpressionSyntax node)
    {
        var reference = new ReferenceVirtualValue();
        Results.Add(node, new List<IVirtualVariable>()
        {
            new ReferenceVariable(node, value: reference),
        });
        base.VisitAnonymousObjectCreationExpression(node);
    }

    /// <summary>
    /// Registers a counted reference before walking the sizes and initializer, then copies every
    /// annotation group from the initializer elements onto the array, with no filter.
    /// </summary>
    public override void VisitArrayCreationExpression(ArrayCreationExpressionSyntax node)
    {
        var reference = new ReferenceVirtualValue();

        VirtualValuesCountHelper.InitializeCount(Model, node, reference, Container);

        Results.Add(node, new List<IVirtualVariable>()
        {
            new ReferenceVariable(node, value: reference),
        });
        base.VisitArrayCreationExpression(node);
        TransferAnnotationsInsideArrayExpression(node);
    }

    private void TransferAnnotationsInsideArrayExpression(ArrayCreationExpressionSyntax node)
    {
        TransferAnnotationsFromInitExpressionsToResults(
            node.Initializer,
            (initializerExpression, annotationsGroup, attrivute) =>
            {
                AppendAnnotationsGroupToResults(
                    annotationsGroup,
                    node,
                    attrivute.TransmissionMode
                );
            }
        );
    }

    /// <summary>
    /// Registers a counted reference before the elements are walked.
    /// </summary>
    public override void VisitImplicitArrayCreationExpression(ImplicitArrayCreationExpressionSyntax node)
    {
        var reference = new ReferenceVirtualValue();

        VirtualValuesCountHelper.InitializeCount(Model, node, reference, Container);

        Results.Add(node, new List<IVirtualVariable>()
        {
            new ReferenceVariable(node, value: reference),
        });
        base.VisitImplicitArrayCreationExpression(node);
    }

    /// <summary>
    /// stackalloc yields only a dummy, added after its children are walked.
    /// </summary>
    public override void VisitStackAllocArrayCreationExpression(StackAllocArrayCreationExpressionSyntax node)
    {
        base.VisitStackAllocArrayCreationExpression(node);
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node),
        });
    }
}
