/*
 * Routes the syntax kinds from ErrorDirectiveTrivia through IncompleteMember to rule objects. Each
 * override hands CommonVisit the rule interface type for its node kind, a callback that calls that
 * interface's method with Model, the visit info, the node and Result, and a callback to the base
 * walker's visit. Expression statements, identifiers, if statements, for loops and both foreach
 * forms also pass a before-callback returning VirtualValuesContainer objects and an after-callback
 * that gives them back to VirtualValuesProcessor. Loop visits also pass a
 * VisibleVariablesContainer, and unsafe event and field declarations stop before CommonVisit is
 * reached.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
    {
        #region Visit methods
        
        /// <summary>
        /// The interface type passed as the first argument and the one used in the cast inside the
        /// lambda are the same, so a new override must keep the two in step, as every override in
        /// this file does.
        /// </summary>
        public override void VisitErrorDirectiveTrivia(ErrorDirectiveTriviaSyntax node) => 
            CommonVisit(typeof(IVisitErrorDirectiveTriviaRule), node, (rule, visitInfo) => (rule as IVisitErrorDirectiveTriviaRule).VisitErrorDirectiveTrivia(Model, visitInfo, node, Result), () => base.VisitErrorDirectiveTrivia(node));
        
        public override void VisitEventDeclaration(EventDeclarationSyntax node)
        {
            // An event declared with the unsafe modifier returns here without calling CommonVisit
            // or the base visit, so no event rule runs on it and its accessors are not walked.
            if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
            {
                return;
            }
            CommonVisit(typeof(IVisitEventDeclarationRule), node, (rule, visitInfo) => (rule as IVisitEventDeclarationRule).VisitEventDeclaration(Model, visitInfo, node, Result), () => base.VisitEventDeclaration(node));
        }
        
        public override void VisitEventFieldDeclaration(EventFieldDeclarationSyntax node) => 
            CommonVisit(typeof(IVisitEventFieldDeclarationRule), node, (rule, visitInfo) => (rule as IVisitEventFieldDeclarationRule).VisitEventFieldDeclaration(Model, visitInfo, node, Result), () => base.VisitEventFieldDeclaration(node));
        
        public override void VisitExplicitInterfaceSpecifier(ExplicitInterfaceSpecifierSyntax node) => 
            CommonVisit(typeof(IVisitExplicitInterfaceSpecifierRule), node, (rule, visitInfo) => (rule as IVisitExplicitInterfaceSpecifierRule).VisitExplicitInterfaceSpecifier(Model, visitInfo, node, Result), () => base.VisitExplicitInterfaceSpecifier(node));
        
        /// <summary>
        /// Is the after-step for expression statements, kept virtual so a derived walker can extend
        /// it; an override that skips the base call also skips VirtualValuesProcessor's update for
        /// the statement.
        /// </summary>
        protected virtual void AfterProcessExpressionStatement(ExpressionStatementSyntax node)
        {
            VirtualValuesProcessor.AfterProcessExpressionStatement(node);
        }

        /// <summary>
        /// The before-callback returns a pair of nulls because an expression statement opens no
        /// containers, yet the after-callback must still be supplied so that
        /// AfterProcessExpressionStatement runs; it ignores the containers it is given.
        /// </summary>
        public override void VisitExpressionStatement(ExpressionStatementSyntax node) => 
            CommonVisit(typeof(IVisitExpressionStatementRule), node, (rule, visitInfo) => (rule as IVisitExpressionStatementRule).VisitExpressionStatement(Model, visitInfo, node, Result), () => base.VisitExpressionStatement(node), 
                () => Tuple.Create<VirtualValuesContainer,List<VirtualValuesContainer>>((VirtualValuesContainer) null, (List<VirtualValuesContainer>) null), 
                containers => AfterProcessExpressionStatement(node));
        
        public override void VisitExternAliasDirective(ExternAliasDirectiveSyntax node) => 
            CommonVisit(typeof(IVisitExternAliasDirectiveRule), node, (rule, visitInfo) => (rule as IVisitExternAliasDirectiveRule).VisitExternAliasDirective(Model, visitInfo, node, Result), () => base.VisitExternAliasDirective(node));
        
        public override void VisitFieldDeclaration(FieldDeclarationSyntax node)
        {
            // As with events, an unsafe field declaration is left out entirely: no field rule sees
            // it and its variable initializers are not walked through this override.
            if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
            {
                return;
            }
            CommonVisit(typeof(IVisitFieldDeclarationRule), node, (rule, visitInfo) => (rule as IVisitFieldDeclarationRule).VisitFieldDeclaration(Model, visitInfo, node, Result), () => base.VisitFieldDeclaration(node));
        }

        public override void VisitFinallyClause(FinallyClauseSyntax node) => 
            CommonVisit(typeof(IVisitFinallyClauseRule), node, (rule, visitInfo) => (rule as IVisitFinallyClauseRule).VisitFinallyClause(Model, visitInfo, node, Result), () => base.VisitFinallyClause(node));
        
        public override void VisitFixedStatement(FixedStatementSyntax node) => 
            CommonVisit(typeof(IVisitFixedStatementRule), node, (rule, visitInfo) => (rule as IVisitFixedStatementRule).VisitFixedStatement(Model, visitInfo, node, Result), () => base.VisitFixedStatement(node));

        public override void VisitForEachStatement(ForEachStatementSyntax node) 
        {
            // Is set by the before-callback and read by the after-callback through the closure, so
            // the after-step uses this local rather than the containers argument; it holds a value
            // only once BeforeProcessForEach has run.
            VirtualValuesContainer forEachContainer = null;
            CommonVisit(typeof(IVisitForEachStatementRule), node, (rule, visitInfo) => (rule as IVisitForEachStatementRule).VisitForEachStatement(Model, visitInfo, node, Result), () => base.VisitForEachStatement(node),
                () =>
                {
                    // BeforeProcessForEach fills forEachContainer through its out parameter; it is
                    // returned as the first tuple item, with null in the list slot because a
                    // foreach has no second branch.
                    VirtualValuesProcessor.BeforeProcessForEach(node, out forEachContainer);
                    return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(forEachContainer, null);
                }, 
                containers =>
                {
                    VirtualValuesProcessor.AfterProcessForEach(node, forEachContainer);
                }, 
                new VisibleVariablesContainer(node, node));
        }
        
        /// <summary>
        /// Handles the deconstructing form, for example foreach (var (key, value) in pairs), with
        /// the same before and after steps as the plain foreach above.
        /// </summary>
        public override void VisitForEachVariableStatement(ForEachVariableStatementSyntax node)
        {
            VirtualValuesContainer forEachContainer = null;
            CommonVisit(typeof(IVisitForEachVariableStatementRule), node, (rule, visitInfo) => (rule as IVisitForEachVariableStatementRule).VisitForEachVariableStatement(Model, visitInfo, node, Result), () => base.VisitForEachVariableStatement(node),
                () =>
                {
                    VirtualValuesProcessor.BeforeProcessForEach(node, out forEachContainer);
                    return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(forEachContainer, null);
                }, 
                containers =>
                {
                    VirtualValuesProcessor.AfterProcessForEach(node, forEachContainer);
                }, 
                new VisibleVariablesContainer(node, node));
        }

        public override void VisitForStatement(ForStatementSyntax node)
        {
            VirtualValuesContainer forContainer = null;
            // The VisibleVariablesContainer is built only when the loop declares variables; for (i
            // = 0; i < n; i++) has no declaration, so null is passed and the loop introduces no
            // visible variables.
            CommonVisit(typeof(IVisitForStatementRule), node, (rule, visitInfo) => (rule as IVisitForStatementRule).VisitForStatement(Model, visitInfo, node, Result), () => base.VisitForStatement(node),
                () =>
                {
                    VirtualValuesProcessor.BeforeProcessFor(node, out forContainer);
                    return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(forContainer, null);
                },
                containers =>
                {
                    // Unlike the other after-steps in this file, the for loop's after-step also
                    // receives TimeoutAndGlobalCancellationToken.
                    VirtualValuesProcessor.AfterProcessFor(node, forContainer, TimeoutAndGlobalCancellationToken);
                },
                node?.Declaration?.Variables is null ? null : new VisibleVariablesContainer(node, node.Declaration.Variables));
        }

        public override void VisitFromClause(FromClauseSyntax node) => 
            CommonVisit(typeof(IVisitFromClauseRule), node, (rule, visitInfo) => (rule as IVisitFromClauseRule).VisitFromClause(Model, visitInfo, node, Result), () => base.VisitFromClause(node));
        
        public override void VisitGenericName(GenericNameSyntax node) => 
            CommonVisit(typeof(IVisitGenericNameRule), node, (rule, visitInfo) => (rule as IVisitGenericNameRule).VisitGenericName(Model, visitInfo, node, Result), () => base.VisitGenericName(node));
        
        public override void VisitGlobalStatement(GlobalStatementSyntax node) => 
            CommonVisit(typeof(IVisitGlobalStatementRule), node, (rule, visitInfo) => (rule as IVisitGlobalStatementRule).VisitGlobalStatement(Model, visitInfo, node, Result), () => base.VisitGlobalStatement(node));
        
        public override void VisitGotoStatement(GotoStatementSyntax node) => 
            CommonVisit(typeof(IVisitGotoStatementRule), node, (rule, visitInfo) => (rule as IVisitGotoStatementRule).VisitGotoStatement(Model, visitInfo, node, Result), () => base.VisitGotoStatement(node));
        
        public override void VisitGroupClause(GroupClauseSyntax node) => 
            CommonVisit(typeof(IVisitGroupClauseRule), node, (rule, visitInfo) => (rule as IVisitGroupClauseRule).VisitGroupClause(Model, visitInfo, node, Result), () => base.VisitGroupClause(node));

        /// <summary>
        /// Identifiers take no before-step of their own, so two nulls are returned, but
        /// AfterProcessIdentifier still runs for every identifier name visited.
        /// </summary>
        public override void VisitIdentifierName(IdentifierNameSyntax node) => 
            CommonVisit(typeof(IVisitIdentifierNameRule), node, (rule, visitInfo) => (rule as IVisitIdentifierNameRule).VisitIdentifierName(Model, visitInfo, node, Result), () => base.VisitIdentifierName(node),
                () => Tuple.Create<VirtualValuesContainer,List<VirtualValuesContainer>>((VirtualValuesContainer) null, (List<VirtualValuesContainer>) null),
                containers => VirtualValuesProcessor.AfterProcessIdentifier(node));
        
        /// <summary>
        /// Directive trivia such as this and the error directive above reach a CSharpSyntaxWalker
        /// only when its depth includes structured trivia.
        /// </summary>
        public override void VisitIfDirectiveTrivia(IfDirectiveTriviaSyntax node) => 
            CommonVisit(typeof(IVisitIfDirectiveTriviaRule), node, (rule, visitInfo) => (rule as IVisitIfDirectiveTriviaRule).VisitIfDirectiveTrivia(Model, visitInfo, node, Result), () => base.VisitIfDirectiveTrivia(node));

        public override void VisitIfStatement(IfStatementSyntax node) => 
            CommonVisit(typeof(IVisitIfStatementRule), node, (rule, visitInfo) => (rule as IVisitIfStatementRule).VisitIfStatement(Model, visitInfo, node, Result), () => base.VisitIfStatement(node), 
                () =>
                {
                    VirtualValuesProcessor.BeforeProcessIf(node, out var ifContainer, out var elseContainer);
                    // The else container is wrapped in a one-element list so the pair fits the
                    // shared Tuple<VirtualValuesContainer, List<VirtualValuesContainer>> shape;
                    // the after-callback takes it back out with First(). That callback also reads
                    // an Item3, which this before-callback does not produce.
                    return Tuple.Create(ifContainer, new List<VirtualValuesContainer> {elseContainer});
                },
                containers => VirtualValuesProcessor.AfterProcessIf(node, containers.Item1, containers.Item2.First(), containers.Item3));
        
        public override void VisitImplicitArrayCreationExpression(ImplicitArrayCreationExpressionSyntax node) => 
            CommonVisit(typeof(IVisitImplicitArrayCreationExpressionRule), node, (rule, visitInfo) => (rule as IVisitImplicitArrayCreationExpressionRule).VisitImplicitArrayCreationExpression(Model, visitInfo, node, Result), () => base.VisitImplicitArrayCreationExpression(node));
        
        public override void VisitImplicitElementAccess(ImplicitElementAccessSyntax node) => 
            CommonVisit(typeof(IVisitImplicitElementAccessRule), node, (rule, visitInfo) => (rule as IVisitImplicitElementAccessRule).VisitImplicitElementAccess(Model, visitInfo, node, Result), () => base.VisitImplicitElementAccess(node));

        /// <summary>
        /// IncompleteMemberSyntax is what Roslyn produces for a member the parser could not
        /// complete, so rules registered for it see partly written code.
        /// </summary>
        public override void VisitIncompleteMember(IncompleteMemberSyntax node) => 
            CommonVisit(typeof(IVisitIncompleteMemberRule), node, (rule, visitInfo) => (rule as IVisitIncompleteMemberRule).VisitIncompleteMember(Model, visitInfo, node, Result), () => base.VisitIncompleteMember(node));
        
        #endregion
    }
}
