/*
 * Routes Roslyn visits for property declarations through throw statements into the shared
 * CommonVisit routine. Each override passes CommonVisit the matching IVisit…Rule interface type,
 * the node, a callback, and the base-class visit that carries the walk into the node's children.
 * The callback casts a rule to that interface and calls it with the semantic Model, the visit
 * info, the node and the shared Result. Some overrides also pass before and after steps that call
 * VirtualValuesProcessor around the visit, or a VisibleVariablesContainer listing the parameters
 * that come into scope at the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    /// <summary>
    /// Rules walker class.
    /// </summary>
    public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
    {
        public override void VisitPropertyDeclaration(PropertyDeclarationSyntax node)
        {
            // A property marked unsafe is skipped whole. Returning before CommonVisit means no
            // property rule sees it, and because base.VisitPropertyDeclaration is never called,
            // its accessors, initializer and expression body are not walked by this walker either.
            if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                return;
            
            // The callback uses an as cast, so for a rule that does not implement
            // IVisitPropertyDeclarationRule it would get null and the call would throw
            // NullReferenceException. typeOfRule names that same interface, and every override
            // below pairs the two the same way.
            CommonVisit(
                typeOfRule: typeof(IVisitPropertyDeclarationRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitPropertyDeclarationRule).VisitPropertyDeclaration(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitPropertyDeclaration(node));
        }
        

        public override void VisitQualifiedCref(QualifiedCrefSyntax node)
        {
            // This is the plain form shared by most overrides below. It has no before or after
            // step and no visible variables, so only the rules and the base walk take part.
            CommonVisit(
                typeOfRule: typeof(IVisitQualifiedCrefRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitQualifiedCrefRule).VisitQualifiedCref(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitQualifiedCref(node));
        }
        

        public override void VisitQualifiedName(QualifiedNameSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitQualifiedNameRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitQualifiedNameRule).VisitQualifiedName(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitQualifiedName(node));
        }
        

        public override void VisitQueryBody(QueryBodySyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitQueryBodyRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitQueryBodyRule).VisitQueryBody(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitQueryBody(node));
        }
        

        public override void VisitQueryContinuation(QueryContinuationSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitQueryContinuationRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitQueryContinuationRule).VisitQueryContinuation(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitQueryContinuation(node));
        }
        

        public override void VisitQueryExpression(QueryExpressionSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitQueryExpressionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitQueryExpressionRule).VisitQueryExpression(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitQueryExpression(node));
        }
        

        public override void VisitReferenceDirectiveTrivia(ReferenceDirectiveTriviaSyntax node)
        {
            // Reference directives are structured trivia. A CSharpSyntaxWalker reaches this
            // override only when it was built with a depth that includes structured trivia.
            CommonVisit(
                typeOfRule: typeof(IVisitReferenceDirectiveTriviaRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitReferenceDirectiveTriviaRule).VisitReferenceDirectiveTrivia(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitReferenceDirectiveTrivia(node));
        }
        

        public override void VisitRefTypeExpression(RefTypeExpressionSyntax node)
        {
            // This override handles the __reftype keyword expression. It follows the plain form,
            // with no virtual value tracking.
            CommonVisit(
                typeOfRule: typeof(IVisitRefTypeExpressionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitRefTypeExpressionRule).VisitRefTypeExpression(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitRefTypeExpression(node));
        }
        

        public override void VisitRefValueExpression(RefValueExpressionSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitRefValueExpressionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitRefValueExpressionRule).VisitRefValueExpression(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitRefValueExpression(node));
        }
        

        public override void VisitRegionDirectiveTrivia(RegionDirectiveTriviaSyntax node)
        {
            // Region directives are structured trivia, so as with reference directives this
            // override is reached only at structured-trivia walk depth.
            CommonVisit(
                typeOfRule: typeof(IVisitRegionDirectiveTriviaRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitRegionDirectiveTriviaRule).VisitRegionDirectiveTrivia(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitRegionDirectiveTrivia(node));
        }
        

        public override void VisitReturnStatement(ReturnStatementSyntax node)
        {
            // Return statements are the one case here where VirtualValuesProcessor does its work
            // before the rules and children are visited rather than after.
            CommonVisit(
                typeOfRule: typeof(IVisitReturnStatementRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitReturnStatementRule).VisitReturnStatement(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitReturnStatement(node),
            before: () =>
            {
                // The processor is called only for its effect on tracked values; nothing it
                // produces is passed on.
                VirtualValuesProcessor.ProcessReturnStatement(node);
                // Both tuple items are null, so this visit hands no VirtualValuesContainer along.
                // The generic arguments are spelled out because plain null literals give
                // Tuple.Create no types to infer.
                return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null);
            });
        }


        public override void VisitSelectClause(SelectClauseSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitSelectClauseRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSelectClauseRule).VisitSelectClause(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSelectClause(node));
        }
        

        public override void VisitSimpleBaseType(SimpleBaseTypeSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitSimpleBaseTypeRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSimpleBaseTypeRule).VisitSimpleBaseType(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSimpleBaseType(node));
        }
        

        public override void VisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node)
        {
            // A simple lambda has exactly one parameter and no parentheses, for example x => x +
            // 1.
            CommonVisit(
                typeOfRule: typeof(IVisitSimpleLambdaExpressionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSimpleLambdaExpressionRule).VisitSimpleLambdaExpression(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSimpleLambdaExpression(node),
                before: () => {
                    // BeforeProcessLambdaExpression supplies through its out parameter the
                    // container for the lambda's scope. It becomes Item1 of the returned tuple,
                    // and Item2 is a typed null.
                    VirtualValuesProcessor.BeforeProcessLambdaExpression(node, out VirtualValuesContainer virtualValuesContainer);
                    return Tuple.Create(virtualValuesContainer, (List<VirtualValuesContainer>) null);
                },
                after: (VirtualValuesContainer) => {
                    // The after step ignores its tuple argument and only tells the processor that
                    // the lambda's body has been walked.
                    VirtualValuesProcessor.AfterProcessLambdaExpression(node);
                },
                visibleVariables: node.Parameter == null 
                    ? null 
                    : new VisibleVariablesContainer(node, new[] { node.Parameter })
                );
        }


        public override void VisitSizeOfExpression(SizeOfExpressionSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitSizeOfExpressionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSizeOfExpressionRule).VisitSizeOfExpression(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSizeOfExpression(node));
        }
        

        public override void VisitSkippedTokensTrivia(SkippedTokensTriviaSyntax node)
        {
            // Skipped-token trivia holds tokens the parser could not place. Like the directives
            // above, it is structured trivia and is reached only at that walk depth.
            CommonVisit(
                typeOfRule: typeof(IVisitSkippedTokensTriviaRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSkippedTokensTriviaRule).VisitSkippedTokensTrivia(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSkippedTokensTrivia(node));
        }
        

        public override void VisitStackAllocArrayCreationExpression(StackAllocArrayCreationExpressionSyntax node)
        {
            // stackalloc can also appear outside unsafe contexts, for example when assigned to a
            // Span. This override gives it no special handling.
            CommonVisit(
                typeOfRule: typeof(IVisitStackAllocArrayCreationExpressionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitStackAllocArrayCreationExpressionRule).VisitStackAllocArrayCreationExpression(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitStackAllocArrayCreationExpression(node));
        }
        

        public override void VisitStructDeclaration(StructDeclarationSyntax node)
        {
            // Same early exit as for properties. An unsafe struct gets no struct rules, and none
            // of its members are visited by this walker.
            if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
                return;
            
            // The struct's type parameters are gathered from any TypeParameterListSyntax child,
            // and every other child contributes an empty sequence. For struct Pair<TKey, TValue>
            // this yields the two TypeParameterSyntax nodes TKey and TValue. For a non-generic
            // struct it yields nothing.
            var visibleVariableNodeParameters = node.ChildNodes().SelectMany(x => (x as TypeParameterListSyntax)?.Parameters ?? Enumerable.Empty<SyntaxNode>()).Where(x => x != null);
            
            CommonVisit(
                typeOfRule: typeof(IVisitStructDeclarationRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitStructDeclarationRule).VisitStructDeclaration(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitStructDeclaration(node),
                visibleVariables: !visibleVariableNodeParameters.Any() 
                    ? null 
                    : new VisibleVariablesContainer(node, visibleVariableNodeParameters)
            );
        }
        

        public override void VisitSwitchSection(SwitchSectionSyntax node)
        {
            // Each case section of a switch statement is bracketed by the processor. A container
            // is opened before the labels and statements are visited and handed back afterward.
            CommonVisit(
                typeOfRule: typeof(IVisitSwitchSectionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSwitchSectionRule).VisitSwitchSection(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSwitchSection(node),
                before: () => {
                    // The container produced here is the section's own scope for tracked values,
                    // returned as Item1.
                    VirtualValuesProcessor.BeforeProcessSwitchSection(node, out VirtualValuesContainer virtualValuesContainer);
                    return Tuple.Create(virtualValuesContainer, (List<VirtualValuesContainer>)null);
                },
                after: containers => {
                    // The after step returns Item1 of the tuple it receives to
                    // AfterProcessSwitchSection, together with the section node.
                    VirtualValuesProcessor.AfterProcessSwitchSection(node, containers.Item1);
                });
        }
        

        public override void VisitWhenClause(WhenClauseSyntax node) 
        {
            // A when clause guards a case label or catch clause. It gets a before step but no
            // after step, so nothing is closed once its condition has been walked.
            CommonVisit(
                typeOfRule: typeof(IVisitWhenClauseRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitWhenClauseRule).VisitWhenClause(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitWhenClause(node),
                before: () =>  { 
                    // The container filled by BeforeVisitWhenClause becomes Item1, the same way as
                    // for switch sections and lambdas.
                    VirtualValuesProcessor.BeforeVisitWhenClause(node, out VirtualValuesContainer virtualValuesContainer);
                    return Tuple.Create(virtualValuesContainer, (List<VirtualValuesContainer>)null);
                });
        }
        

        public override void VisitSwitchStatement(SwitchStatementSyntax node) 
        {
            CommonVisit(
                typeOfRule: typeof(IVisitSwitchStatementRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSwitchStatementRule).VisitSwitchStatement(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSwitchStatement(node),
                before: () => {
                    // Unlike the other before steps, BeforeProcessSwitchStatement returns its
                    // container directly instead of through an out parameter.
                    return Tuple.Create(VirtualValuesProcessor.BeforeProcessSwitchStatement(node), (List<VirtualValuesContainer>)null);
                },
                after: containers => {
                    VirtualValuesProcessor.AfterProcessSwitchStatement(node, containers.Item3);
                });
        }
        

        public override void VisitSwitchExpression(SwitchExpressionSyntax node)
        {
            // A switch expression gets no virtual value tracking of its own. That work happens per
            // arm in VisitSwitchExpressionArm.
            CommonVisit(
                typeOfRule: typeof(IVisitSwitchExpressionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSwitchExpressionRule).VisitSwitchExpression(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSwitchExpression(node));
        }
        

        public override void VisitSwitchExpressionArm(SwitchExpressionArmSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitSwitchExpressionArmRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitSwitchExpressionArmRule).VisitSwitchExpressionArm(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitSwitchExpressionArm(node),
                before: () => {
                    // Each arm, such as 1 => "one", gets a container from
                    // BeforeProcessSwitchExpressionArm. There is no matching after step for arms.
                    VirtualValuesProcessor.BeforeProcessSwitchExpressionArm(node, out VirtualValuesContainer virtualValuesContainer);
                    return Tuple.Create(virtualValuesContainer, (List<VirtualValuesContainer>)null);
                });
        }
        

        public override void VisitThisExpression(ThisExpressionSyntax node)
        {
            CommonVisit(
                typeOfRule: typeof(IVisitThisExpressionRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitThisExpressionRule).VisitThisExpression(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitThisExpression(node));
        }
        

        public override void VisitThrowStatement(ThrowStatementSyntax node)
        {
            // A throw statement has no work to do before the visit. Its before step returns a pair
            // of typed nulls so that the after step can still be supplied.
            CommonVisit(
                typeOfRule: typeof(IVisitThrowStatementRule),
                node: node,
                callback: (rule, visitInfo) => (rule as IVisitThrowStatementRule).VisitThrowStatement(Model, visitInfo, node, Result),
                originalVisit: () => base.VisitThrowStatement(node),
                before: () => Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null),
                after: containers => {
                    // The processor is told about the throw only after the thrown expression has
                    // been walked and the rules have run. The containers argument is not used.
                    VirtualValuesProcessor.AfterProcessThrowStatement(node);
                });
        }
    }
}
