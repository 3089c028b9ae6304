using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// The hooks the walker calls around member declarations, functions, catch clauses and the
    /// accesses of members and elements.
    /// </summary>
    public partial class VirtualValuesProcessor
    {
        /// <summary>
        /// A method body starts with nothing known: its parameters and the fields it reads get
        /// their values when first used.
        /// </summary>
        public void BeforeProcessMethodDeclaration(MethodDeclarationSyntax method, out VirtualValuesContainer container)
        {
            container = new VirtualValuesContainer();
        }

        public void BeforeProcessConstructorDeclaration(ConstructorDeclarationSyntax constructor, out VirtualValuesContainer container)
        {
            container = new VirtualValuesContainer();
        }

        /// <summary>
        /// A lambda, anonymous method or local function may run at any later time, so it starts
        /// from the variables around it with none of their values known. Its body gets its own
        /// frequency calculator; AfterProcessLambdaExpression removes it, and the two stay paired.
        /// </summary>
        public void BeforeProcessLambdaExpression(SyntaxNode function, out VirtualValuesContainer container)
        {
            container = VirtualValuesFinder.GetVirtualValuesContainer(function)?.Clone(false) ?? new VirtualValuesContainer();
            container.ResetToDefault();
            EventFrequencyCalculators.Push(new InterproceduralEventFrequencyCalculator());
        }

        public void AfterProcessLambdaExpression(SyntaxNode function)
        {
            EventFrequencyCalculators.Pop();
            _contextManager.RemoveNodeContexts(function);
        }

        /// <summary>
        /// A catch clause starts from the state of its try statement, kept among the try's catch
        /// containers, which the try statement merges when it ends.
        /// </summary>
        public Tuple<VirtualValuesContainer, List<VirtualValuesContainer>> BeforeProcessCatchClause(CatchClauseSyntax catchClause)
        {
            return Tuple.Create(VirtualValuesFinder.GetCatchClauseVirtualValuesContainer(catchClause), (List<VirtualValuesContainer>)null);
        }

        public void AfterProcessCatchClause(CatchClauseSyntax catchClause)
        {
            _contextManager.RemoveNodeContexts(catchClause);
        }

        /// <summary>
        /// The sizes of a new array must not be negative.
        /// </summary>
        public void AfterProcessArrayCreationExpression(ArrayCreationExpressionSyntax arrayCreation)
        {
            var container = VirtualValuesFinder.GetVirtualValuesContainer(arrayCreation);
            foreach (var rank in arrayCreation.Type.RankSpecifiers)
            {
                foreach (var size in rank.Sizes)
                {
                    if (size is OmittedArraySizeExpressionSyntax)
                    {
                        continue;
                    }

                    var value = VirtualValuesUtils.GetVirtualValue<IntegerVirtualValue>(Model, container, size, true, Walker.TimeoutAndGlobalCancellationToken);
                    value?.AppendUtilizationEvent(new VariableAnnotation<UtilizationEventType>(UtilizationEventType.NegativeSizeArrayCreation, size, size, value));
                }
            }
        }

        /// <summary>
        /// Reading a name gives nothing new to track: its value is looked up where a rule or an
        /// access needs it.
        /// </summary>
        public void AfterProcessIdentifier(IdentifierNameSyntax identifier)
        {
        }

        /// <summary>
        /// After x.M the receiver x has been dereferenced: the access is recorded as its last
        /// access, and x is not null in the code that follows.
        /// </summary>
        public void AfterProcessMemberAccessExpression(MemberAccessExpressionSyntax memberAccess)
        {
            var container = VirtualValuesFinder.GetVirtualValuesContainer(memberAccess);
            if (container == null)
            {
                return;
            }

            // A value that may still be null is dereferenced here, as the foreach does with its
            // collection: a caller passing null learns that the method dereferences it.
            if (!Model.IsNullableMemberOrExtensionMethod(memberAccess) && Model.GetSymbol(memberAccess.Expression) is not (ITypeSymbol or INamespaceSymbol)
                && Model.GetTypeSymbol(memberAccess.Expression)?.IsReferenceType == true)
            {
                SetAnnotationForPotentialNull(memberAccess.Expression, container, UtilizationEventType.Dereference);
            }

            VirtualValuesUtils.SetLastAccessNode(Model, memberAccess, container, true, Walker.TimeoutAndGlobalCancellationToken);
            VirtualValuesUtils.SetOwnersNotNull(Model, container.ReferenceVariables, memberAccess, false, false);
        }

        /// <summary>
        /// After x[i] the collection x has been dereferenced, as for a member access.
        /// </summary>
        public void AfterProcessElementAccessExpression(ElementAccessExpressionSyntax elementAccess)
        {
            var container = VirtualValuesFinder.GetVirtualValuesContainer(elementAccess);
            if (container == null)
            {
                return;
            }

            VirtualValuesUtils.SetLastAccessNode(Model, elementAccess, container, true, Walker.TimeoutAndGlobalCancellationToken);
            VirtualValuesUtils.SetOwnersNotNull(Model, container.ReferenceVariables, elementAccess, false, false);
        }
    }
}
