/*
 * Tracks the abstract element count of arrays and list-like collections, stored as an integer
 * virtual value in each ReferenceVirtualValue's Count. The InitializeCount overloads seed that
 * count at creation sites from constructor arguments, array sizes and initializers.
 * IsSpecialCountCase recognises count-style reads, and ProcessCountCase updates the count when a
 * mutating method is called on an IList-like receiver, widening the range when the call sits in a
 * loop. ResetCount and ResetCountInLambda drop precision when collections are passed into calls or
 * lambdas. AppendRefTransferAnnotationIfCollection records an origin wherever a collection
 * reference is copied, with all state read and written through the shared VirtualValuesContainer.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public static class VirtualValuesCountHelper
{
    /// <summary>
    /// Walks the type and its base types and matches purely by simple name, so any type named IList
    /// or IReadOnlyList, of any arity or namespace, counts.
    /// </summary>
    public static bool IsIList(SemanticModelAdapter model, ITypeSymbol collectionType)
    {
        return model.GetBaseTypesAndSelf(collectionType).Where(iFace => iFace.Name is "IList" or "IReadOnlyList").Any();
    }

    /// <summary>
    /// Looks only at the type's own name, not at its bases, so a List&lt;T&gt; does not match here;
    /// a null type yields false through the null-conditional.
    /// </summary>
    public static bool IsIEnumerable(SemanticModelAdapter model, ITypeSymbol collectionType)
    {
        return collectionType?.Name is "IEnumerable";
    }

    /// <summary>
    /// Same name-only check as IsIEnumerable, for IReadOnlyCollection; null yields false.
    /// </summary>
    public static bool IsIReadOnlyCollection(SemanticModelAdapter model, ITypeSymbol collectionType)
    {
        return collectionType?.Name is "IReadOnlyCollection";
    }

    public static bool IsString(ITypeSymbol type)
    {
        return type.GetSpecialType() == SpecialType.System_String;
    }

    /// <summary>
    /// Seeds the count only for Array, ArrayList or List&lt;T&gt; creations; the count of any other
    /// created type is left untouched.
    /// </summary>
    public static void InitializeCount(
        SemanticModelAdapter model,
        BaseObjectCreationExpressionSyntax node,
        ReferenceVirtualValue virtualValue,
        VirtualValuesContainer container)
    {
        ITypeSymbol? type = model.GetTypeSymbol(node);

        if (type.AreTypesEqual(typeof(Array)) ||
            type.AreTypesEqual(typeof(System.Collections.ArrayList)) ||
            type?.OriginalDefinition?.FullName() == "System.Collections.Generic.List<T>")
        {
            // Starts from a constant zero, so a parameterless `new List<int>()` ends with count 0.
            IntegerVirtualValue virtualValueCount = new IntegerVirtualValue(SpecialType.System_Int64);
            virtualValueCount.SetConstant(BigInteger.Zero);

            virtualValue.Count.CopyFrom(virtualValueCount);

            if (node.ArgumentList != null)
            {
                // Zero arguments keep the zero count; more than one argument resets the count to
                // its default, unknown state.
                if (node.ArgumentList.Arguments.Count == 0)
                {
                    // Do nothing.
                }
                else if (node.ArgumentList.Arguments.Count == 1)
                {
                    // Here a constructor with IEnumerable<T> argument is used.
                    ITypeSymbol? typeSymbol = model.GetTypeSymbol(node.ArgumentList.Arguments[0].Expression);

                    // The argument type could not be resolved, so nothing is known about the
                    // element count.
                    if (typeSymbol == null)
                    {
                        virtualValue.Count.ResetToDefault();
                    }
                    else if (!typeSymbol.SpecialType.IsIntegerType())
                    {
                        ReferenceVirtualValue intializerVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(
                            model,
                            container,
                            node.ArgumentList.Arguments[0].Expression,
                            analyzeFullExpression: false);
                        virtualValue.Count.CopyFrom(intializerVirtualValue.Count);
                    }
                }
                else
                {
                    virtualValue.Count.ResetToDefault();
                }
            }

            // Initializer elements are added on top of the argument-derived count, e.g. `new
            // List<int>(src) { 1, 2 }` with src count 3 gives 3 + 2 = 5.
            if (node.Initializer != null)
            {
                IntegerVirtualValue initializerVirtualValue = new IntegerVirtualValue(SpecialType.System_Int64);
                initializerVirtualValue.SetConstant(new BigInteger(node.Initializer.Expressions.Count));

                virtualValue.Count.CopyFrom(virtualValue.Count + initializerVirtualValue);
            }
        }
    }

    /// <summary>
    /// Seeds an array count from an explicit size expression, or from the initializer when the size
    /// is omitted.
    /// </summary>
    public static void InitializeCount(
        SemanticModelAdapter model,
        ArrayCreationExpressionSyntax node,
        ReferenceVirtualValue virtualValue,
        VirtualValuesContainer container)
    {
        if (node.Type != null)
        {
            // Only single dimension arrays are supported.
            if (node.Type.RankSpecifiers.Count == 1)
            {
                ArrayRankSpecifierSyntax rankSpecifier = node.Type.RankSpecifiers.First();

                if (rankSpecifier.Sizes.Count == 1)
                {
                    // For size omitted the size is obtained via initializer.
                    ExpressionSyntax sizeExpression = rankSpecifier.Sizes.First();

                    // For `new int[n]` the count becomes the virtual value of n, and the method
                    // returns so the initializer cannot override it.
                    if (!sizeExpression.IsKind(SyntaxKind.OmittedArraySizeExpression))
                    {
                        IntegerVirtualValue virtualValueCount = VirtualValuesUtils.GetIntegerVirtualValue(
                            model,
                            container,
                            sizeExpression,
                            analyzeFullExpression: false);
                        virtualValue.Count.CopyFrom(virtualValueCount);
                        return;
                    }
                }
            }
            else
            {
                virtualValue.Count.ResetToDefault();
                return;
            }
        }

        // Only reached for omitted sizes or multi-size specifiers; the initializer's direct
        // element count is used, e.g. `new int[] { 4, 5, 6 }` gives 3.
        if (node.Initializer != null)
        {
            IntegerVirtualValue virtualValueCount = new IntegerVirtualValue(SpecialType.System_Int64);
            virtualValueCount.SetConstant(new BigInteger(node.Initializer.Expressions.Count));

            virtualValue.Count.CopyFrom(virtualValueCount);
        }
    }

    public static void InitializeCount(
        SemanticModelAdapter model,
        ImplicitArrayCreationExpressionSyntax node,
        ReferenceVirtualValue virtualValue,
        VirtualValuesContainer container)
    {
        // `new[] { a, b }` gives a constant count of 2; without an initializer the count is not
        // changed.
        if (node.Initializer != null)
        {
            IntegerVirtualValue virtualValueCount = new IntegerVirtualValue(SpecialType.System_Int64);
            virtualValueCount.SetConstant(new BigInteger(node.Initializer.Expressions.Count));

            virtualValue.Count.CopyFrom(virtualValueCount);
        }
    }

    /// <summary>
    /// Returns true when the node reads Count, Length, LongCount or LongLength on a collection or
    /// string; collectionNode receives the receiver expression for the caller.
    /// </summary>
    public static bool IsSpecialCountCase(SemanticModelAdapter model, SyntaxNode node, out ExpressionSyntax? collectionNode)
    {
        collectionNode = null;
        SyntaxNode? accessedMember;

        if (node is InvocationExpressionSyntax invocation)
        {
            // A call with arguments, such as Count(predicate), is not a plain count read.
            if (invocation.ArgumentList.Arguments.Count != 0)
            {
                return false;
            }

            SyntaxNodeUtils.TryExplodeAccessExpression(invocation.Expression, out collectionNode, out accessedMember, true);
        }
        else
        {
            SyntaxNodeUtils.TryExplodeAccessExpression(node, out collectionNode, out accessedMember, true);
        }

        ITypeSymbol? collectionType = model.GetTypeSymbol(collectionNode);

        // Value-type receivers, unresolved receiver types and unresolved members are rejected.
        if (collectionType == null ||
            !collectionType.IsReferenceType ||
            !model.TryGetSymbol<ISymbol>(accessedMember, out ISymbol? memberSymbol))
        {
            return false;
        }

        if (memberSymbol.Name is "Count" or "Length" or "LongCount" or "LongLength")
        {
            // A string literal receiver, as in `"abc".Length`, is accepted before any type checks.
            if (collectionNode.IsKind(SyntaxKind.StringLiteralExpression))
            {
                return true;
            }

            if (IsIList(model, collectionType) ||
                IsIEnumerable(model, collectionType) ||
                IsIReadOnlyCollection(model, collectionType) ||
                IsString(collectionType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies the effect of a mutating call on an IList-like receiver to its tracked count; calls
    /// without a member access, or on other receiver types, change nothing.
    /// </summary>
    public static void ProcessCountCase(SemanticModelAdapter model, InvocationExpressionSyntax invocation,
        VirtualValuesContainer container)
    {
        if (invocation.Expression is MemberAccessExpressionSyntax memberAccessExpression)
        {
            ITypeSymbol? typeSymbol = BelraVex.ObmeRix.Analyzer.Core.Utils.TypeUtils.GetTypeSymbol(model.GetSymbol(memberAccessExpression.Expression));
            // This constant one serves both as the increment for Add/Insert and the decrement for
            // Remove/RemoveAt.
            IntegerVirtualValue incrementationValueBigInteger = new IntegerVirtualValue(SpecialType.System_Int64);
            incrementationValueBigInteger.SetConstant(BigInteger.One);

            if (IsIList(model, typeSymbol))
            {
                ExpressionSyntax potentialCollectionNode = memberAccessExpression.Expression;
                ReferenceVirtualValue referenceVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(
                    model,
                    container,
                    potentialCollectionNode);
                string methodName = memberAccessExpression.Name.Identifier.Text;

                // Each name check below is a separate if, not else-if, so a name can enter more
                // than one block; the catch-all blocks exclude the exact names handled earlier.
                if (methodName == "Clear")
                {
                    referenceVirtualValue.Count.SetConstant(BigInteger.Zero);
                    referenceVirtualValue.Assigned = true;
                }

                if (methodName is "Add" or "Insert")
                {
                    // In a loop the number of calls is unknown, so the upper bound is widened to
                    // the maximum; when that bound equals the maximum and is small enough, the
                    // maximum itself is excluded so the following +1 stays in range.
                    if (invocation.IsInsideLoop())
                    {
                        referenceVirtualValue.Count.ExpandToMaxValue();
                        if (referenceVirtualValue.Count.MaxBoundNotTooBigForOverflow() &&
                            referenceVirtualValue.Count.GetMaxBound() == referenceVirtualValue.Count.GetMaxValue())
                        {
                            referenceVirtualValue.Count.ExcludeConstant(referenceVirtualValue.Count.GetMaxValue());
                        }
                        // E.g. count [2,2] in a loop widens to [2,max], loses max, and after +1
                        // covers [3,max].
                        referenceVirtualValue.Count.CopyFrom(referenceVirtualValue.Count + incrementationValueBigInteger);
                    }
                    else
                    {
                        // Outside a loop one call adds exactly one, e.g. count 4 becomes 5.
                        referenceVirtualValue.Count.CopyFrom(referenceVirtualValue.Count + incrementationValueBigInteger);
                    }
                    referenceVirtualValue.Assigned = true;
                }

                // Outside a loop a single-argument AddRange adds the source collection's count,
                // e.g. 2 + 3 = 5; any other argument count leaves the count as is but still marks
                // it assigned.
                if (methodName is "AddRange")
                {
                    if (invocation.IsInsideLoop())
                    {
                        referenceVirtualValue.Count.ExpandToMaxValue();
                    }
                    else
                    {
                        if (invocation.ArgumentList.Arguments.Count is 1)
                        {
                            ReferenceVirtualValue referenceVirtualValue2 = VirtualValuesUtils.GetReferenceVirtualValue(
                                model,
                                container,
                                invocation.ArgumentList.Arguments[0].Expression);
                            referenceVirtualValue.Count.CopyFrom(referenceVirtualValue.Count + referenceVirtualValue2.Count);
                        }
                    }
                    referenceVirtualValue.Assigned = true;
                }

                if (methodName is "InsertRange")
                {
                    if (invocation.IsInsideLoop())
                    {
                        referenceVirtualValue.Count.ExpandToMaxValue();
                    }
                    else
                    {
                        // For InsertRange the source collection is the second argument, after the
                        // index.
                        if (invocation.ArgumentList.Arguments.Count is 2)
                        {
                            ReferenceVirtualValue referenceVirtualValue2 = VirtualValuesUtils.GetReferenceVirtualValue(
                                model,
                                container,
                                invocation.ArgumentList.Arguments[1].Expression);
                            referenceVirtualValue.Count.CopyFrom(referenceVirtualValue.Count + referenceVirtualValue2.Count);
                        }
                    }
                    referenceVirtualValue.Assigned = true;
                }

                // Any other adding name, such as one containing Push, has an unknown effect, so
                // only the upper bound is widened.
                if (methodName.Contains("Add") || methodName.Contains("Insert") || methodName.Contains("Push"))
                {
                    if (methodName is not ("Add" or "AddRange" or "Insert" or "InsertRange"))
                    {
                        referenceVirtualValue.Count.ExpandToMaxValue();
                        referenceVirtualValue.Assigned = true;
                    }
                }

                // In a loop the lower bound is widened down to zero; outside a loop one is
                // subtracted, unless the count is already in its default state.
                if (methodName is "Remove" or "RemoveAt")
                {
                    if (invocation.IsInsideLoop())
                    {
                        referenceVirtualValue.Count.ExpandToZero();
                    }
                    else
                    {
                        if (!referenceVirtualValue.Count.IsDefaultCount())
                        {
                            referenceVirtualValue.Count.CopyFrom(referenceVirtualValue.Count - incrementationValueBigInteger);
                        }
                    }
                    referenceVirtualValue.Assigned = true;
                }

                if (methodName is "RemoveAll")
                {
                    if (invocation.IsInsideLoop())
                    {
                        referenceVirtualValue.Count.ExpandToZero();
                    }
                    else
                    {
                        // Models RemoveAll removing anywhere from none up to the current maximum
                        // bound, e.g. a count of at most 5 has between 0 and 5 subtracted.
                        IntegerVirtualValue valueRemovedByRemoveAll = new IntegerVirtualValue(SpecialType.System_Int64);
                        valueRemovedByRemoveAll.SetRange(BigInteger.Zero, referenceVirtualValue.Count.GetMaxBound());
                        referenceVirtualValue.Count.CopyFrom(referenceVirtualValue.Count - valueRemovedByRemoveAll);
                    }
                    referenceVirtualValue.Assigned = true;
                }

                if (methodName is "RemoveRange")
                {
                    if (invocation.IsInsideLoop())
                    {
                        referenceVirtualValue.Count.ExpandToZero();
                    }
                    else
                    {
                        // RemoveRange(index, count) subtracts its second argument; if that value
                        // is undefined the count can only be widened down toward zero.
                        if (invocation.ArgumentList.Arguments.Count is 2)
                        {
                            IntegerVirtualValue length2 = VirtualValuesUtils.GetIntegerVirtualValue(
                                model,
                                container,
                                invocation.ArgumentList.Arguments[1].Expression);

                            if (!length2.Undefined())
                            {
                                referenceVirtualValue.Count.CopyFrom(referenceVirtualValue.Count - length2);
                            }
                            else
                            {
                                referenceVirtualValue.Count.ExpandToZero();
                            }
                        }
                    }
                    referenceVirtualValue.Assigned = true;
                }

                // Any other removing name, including ones containing Extract or Pop, widens the
                // count down toward zero.
                if (methodName.Contains("Remove") || methodName.Contains("Extract") || methodName.Contains("Pop"))
                {
                    if (methodName is not ("Remove" or "RemoveAt" or "RemoveAll" or "RemoveRange"))
                    {
                        referenceVirtualValue.Count.ExpandToZero();
                        referenceVirtualValue.Assigned = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every invocation in the lambda, including the lambda node itself if it is one, has its
    /// callee and arguments processed, since the lambda may run any number of times.
    /// </summary>
    public static void ResetCountInLambda(SemanticModelAdapter model, SyntaxNode lambda, VirtualValuesContainer container)
    {
        foreach (InvocationExpressionSyntax invocation in
                 lambda.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>())
        {
            ResetCount(model, invocation.Expression, container);
            ResetCount(model, invocation.ArgumentList, container);
        }
    }

    /// <summary>
    /// A null argument list is ignored.
    /// </summary>
    public static void ResetCount(SemanticModelAdapter model, ArgumentListSyntax? argumentList, VirtualValuesContainer container)
    {
        if (argumentList == null) return;
        foreach (ArgumentSyntax argument in argumentList.Arguments)
        {
            ResetCount(model, argument, container);
        }
    }

    /// <summary>
    /// For each collection expression found in the argument that maps to a tracked variable, the
    /// count becomes unknown, is marked assigned with a reset origin at the argument, and is then
    /// passed to the member-access ResetCount.
    /// </summary>
    public static void ResetCount(SemanticModelAdapter model, ArgumentSyntax argument, VirtualValuesContainer container)
    {
        CollectionCollector collector = new(argument.Expression, model);
        foreach (ExpressionSyntax argumentExpression in collector.Collect())
        {
            ReferenceVariable? variable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(model,
                container.ReferenceVariables, argumentExpression);
            if (variable != null)
            {
                ReferenceVirtualValue referenceVirtualValue = variable.Value;
                referenceVirtualValue.Count.ResetToDefault();
                referenceVirtualValue.Assigned = true;
                referenceVirtualValue.AppendOrigin(argument, OriginType.HasBeenReset);
                ResetCount(model, argumentExpression, container);
            }
        }
    }

    // For the types below, the reference appendix is applied immediately, because that are the only cases
    // where collection instances are passed around, for others more versatile analysis is needed, so we do it
    // directly inside `ConvertProcessorVisitor`.
    public static void AppendRefTransferAnnotationIfCollection(
        SemanticModelAdapter model,
        TupleExpressionSyntax tuple,
        VirtualValuesContainer container)
    {
        CollectionCollector collector = new CollectionCollector(tuple, model);
        var collectionExpressions = collector.Collect();

        SetOriginForCollectionReferenceTransfer(model, collectionExpressions, tuple, container);
    }

    public static void AppendRefTransferAnnotationIfCollection(
        SemanticModelAdapter model,
        ConditionalExpressionSyntax condExpression,
        VirtualValuesContainer container)
    {
        CollectionCollector collector = new CollectionCollector(condExpression, model);
        var collectionExpressions = collector.Collect();

        SetOriginForCollectionReferenceTransfer(model, collectionExpressions, condExpression, container);
    }

    public static void AppendRefTransferAnnotationIfCollection(
        SemanticModelAdapter model,
        AssignmentExpressionSyntax assignment,
        VirtualValuesContainer container)
    {
        // Only forms that pass an existing reference along, after stripping parentheses and casts,
        // are annotated, e.g. `a = b` or `a = c ? x : y`; `a = new List<int>()` or `a = Get()`
        // returns early. The collector still receives the unstripped right side.
        var rightExpression = assignment.Right.SkipParenthesizeAndCast();

        if (rightExpression is not (
            IdentifierNameSyntax or
            ConditionalExpressionSyntax or
            SwitchExpressionSyntax or
            MemberAccessExpressionSyntax or
            ConditionalAccessExpressionSyntax
        )) return;

        CollectionCollector collector = new CollectionCollector(assignment.Right, model);
        var collectionExpressions = collector.Collect();

        SetOriginForCollectionReferenceTransfer(model, collectionExpressions, assignment, container);
    }

    public static void AppendRefTransferAnnotationIfCollection(
        SemanticModelAdapter model,
        VariableDeclaratorSyntax declarator,
        VirtualValuesContainer container)
    {
        // A declarator without an initializer transfers nothing.
        var valueExpression = declarator.Initializer?.Value;

        if (valueExpression is null) return;

        var rightExpression = valueExpression.SkipParenthesizeAndCast();

        if (rightExpression is not (
        IdentifierNameSyntax or
        ConditionalExpressionSyntax or
        SwitchExpressionSyntax or
        MemberAccessExpressionSyntax or
        ConditionalAccessExpressionSyntax
        )) return;

        CollectionCollector collector = new CollectionCollector(valueExpression, model);
        var collectionExpressions = collector.Collect();

        SetOriginForCollectionReferenceTransfer(model, collectionExpressions, declarator, container);
    }

    /// <summary>
    /// Tags each collection's reference value with an origin pointing at the node where the
    /// reference was copied.
    /// </summary>
    private static void SetOriginForCollectionReferenceTransfer(
        SemanticModelAdapter model,
        IEnumerable<ExpressionSyntax> collectionExpressions,
        SyntaxNode referenceTransferSite,
        VirtualValuesContainer container)
    {
        foreach (var collectionExp in collectionExpressions)
        {
            var virtualValue = VirtualValuesUtils.GetReferenceVirtualValue(
                model, container, collectionExp
                );

            // Because the virtual value could have never been assigned reference type, this append might be redundant, but better safe than sorry.
            virtualValue.AppendOrigin(referenceTransferSite, OriginType.CollectionReferenceTransfered);
        }
    }

    /// <summary>
    /// Coarser than ProcessCountCase: Clear resets to the unknown default, since the call may not
    /// run; any name containing Add or Insert widens upward, and any containing Remove or Extract
    /// widens toward zero. Push and Pop are not checked here.
    /// </summary>
    private static void ResetCount(
        SemanticModelAdapter model,
        ExpressionSyntax expression,
        VirtualValuesContainer container)
    {
        if (expression is MemberAccessExpressionSyntax memberAccessExpression)
        {
            ITypeSymbol? typeSymbol = BelraVex.ObmeRix.Analyzer.Core.Utils.TypeUtils.GetTypeSymbol(model.GetSymbol(memberAccessExpression.Expression));

            if (IsIList(model, typeSymbol))
            {
                ReferenceVirtualValue referenceVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(
                    model,
                    container,
                    memberAccessExpression.Expression);
                string methodName = memberAccessExpression.Name.Identifier.Text;

                if (methodName is "Clear")
                {
                    referenceVirtualValue.Count.ResetToDefault();
                    referenceVirtualValue.Assigned = true;
                }

                if (methodName.Contains("Add") || methodName.Contains("Insert"))
                {
                    referenceVirtualValue.Count.ExpandToMaxValue();
                    referenceVirtualValue.Assigned = true;
                }

                if (methodName.Contains("Remove") || methodName.Contains("Extract"))
                {
                    referenceVirtualValue.Count.ExpandToZero();
                    referenceVirtualValue.Assigned = true;
                }
            }
        }
    }
}
