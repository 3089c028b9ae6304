/*
 * For each syntax kind from indexer declarations to member binding expressions, the walker calls
 * CommonVisit with four things: the rule interface type for that kind, the node, a callback that
 * casts a rule to that interface and calls its visit method with Model, the visit info, the node
 * and Result, and a callback that resumes the default traversal into the node's children. Several
 * overrides also pass a before step that returns a pair of virtual value containers and an after
 * step that notifies VirtualValuesProcessor. Some pass a VisibleVariablesContainer describing
 * names the node brings into scope. No after step here reads its containers argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
    {
        public override void VisitIndexerDeclaration(IndexerDeclarationSyntax node)
        {
            // Returning before CommonVisit means that, for an indexer marked unsafe, neither the
            // indexer rules nor base.VisitIndexerDeclaration run. Its accessors and their bodies
            // are therefore never walked.
            if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword))) //Unsafe code
                return;

            // The cast inside the callback assumes CommonVisit only hands over rules implementing
            // the interface type given in the first argument.
            CommonVisit(
                typeof(IVisitIndexerDeclarationRule), node,
                (rule, visitInfo) => { ((IVisitIndexerDeclarationRule)rule).VisitIndexerDeclaration(Model, visitInfo, node, Result); },
                () => base.VisitIndexerDeclaration(node)
            );
        }

        public override void VisitIndexerMemberCref(IndexerMemberCrefSyntax node)
        {
            
            // Only rules and default traversal are passed here, with no virtual value steps or
            // visible variables.
            CommonVisit(
                typeof(IVisitIndexerMemberCrefRule), node,
                (rule, visitInfo) => { ((IVisitIndexerMemberCrefRule)rule).VisitIndexerMemberCref(Model, visitInfo, node, Result); },
                () => base.VisitIndexerMemberCref(node)
            );
        }

        public override void VisitInitializerExpression(InitializerExpressionSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitInitializerExpressionRule), node,
                (rule, visitInfo) => { ((IVisitInitializerExpressionRule)rule).VisitInitializerExpression(Model, visitInfo, node, Result); },
                () => base.VisitInitializerExpression(node)
            );
        }

        public override void VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
        {
            // As with indexers, an unsafe interface is skipped entirely, so none of its members
            // are visited by this walker.
            if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword))) //Unsafe code
                return;

            // This is reached only for interfaces without the unsafe modifier, and the default
            // traversal then visits the interface's members.
            CommonVisit(
                typeof(IVisitInterfaceDeclarationRule), node,
                (rule, visitInfo) => { ((IVisitInterfaceDeclarationRule)rule).VisitInterfaceDeclaration(Model, visitInfo, node, Result); },
                () => base.VisitInterfaceDeclaration(node)
            );
        }

        public override void VisitInterpolatedStringExpression(InterpolatedStringExpressionSyntax node)
        {
            
            // The default traversal continues into the string's text and interpolation parts,
            // which arrive at the overrides below.
            CommonVisit(
                typeof(IVisitInterpolatedStringExpressionRule), node,
                (rule, visitInfo) => { ((IVisitInterpolatedStringExpressionRule)rule).VisitInterpolatedStringExpression(Model, visitInfo, node, Result); },
                () => base.VisitInterpolatedStringExpression(node)
            );
        }

        public override void VisitInterpolatedStringText(InterpolatedStringTextSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitInterpolatedStringTextRule), node,
                (rule, visitInfo) => { ((IVisitInterpolatedStringTextRule)rule).VisitInterpolatedStringText(Model, visitInfo, node, Result); },
                () => base.VisitInterpolatedStringText(node)
            );
        }

        public override void VisitInterpolation(InterpolationSyntax node)
        {
            
            // Each hole of an interpolated string comes here, and its alignment and format clauses
            // are then reached through base.VisitInterpolation.
            CommonVisit(
                typeof(IVisitInterpolationRule), node,
                (rule, visitInfo) => { ((IVisitInterpolationRule)rule).VisitInterpolation(Model, visitInfo, node, Result); },
                () => base.VisitInterpolation(node)
            );
        }

        public override void VisitInterpolationAlignmentClause(InterpolationAlignmentClauseSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitInterpolationAlignmentClauseRule), node,
                (rule, visitInfo) => { ((IVisitInterpolationAlignmentClauseRule)rule).VisitInterpolationAlignmentClause(Model, visitInfo, node, Result); },
                () => base.VisitInterpolationAlignmentClause(node)
            );
        }

        public override void VisitInterpolationFormatClause(InterpolationFormatClauseSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitInterpolationFormatClauseRule), node,
                (rule, visitInfo) => { ((IVisitInterpolationFormatClauseRule)rule).VisitInterpolationFormatClause(Model, visitInfo, node, Result); },
                () => base.VisitInterpolationFormatClause(node)
            );
        }

        /// <summary>
        /// A tuple literal gets no setup of its own, but it gets an after step once its elements
        /// have been walked.
        /// </summary>
        public override void VisitTupleExpression(TupleExpressionSyntax node)
        {
            
            // The before slot is filled with an empty (null, null) pair so that the after step can
            // follow it as the next positional argument.
            CommonVisit(
                typeof(IVisitTupleExpressionRule), node,
                (rule, visitInfo) => { ((IVisitTupleExpressionRule)rule).VisitTupleExpression(Model, visitInfo, node, Result); },
                () => base.VisitTupleExpression(node),
                () => Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null),
                (containers) => { VirtualValuesProcessor.AfterProcessTupleExpression(node); }
            );
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            
            // This is the only override here whose before step returns what VirtualValuesProcessor
            // computes. Its after step also passes the walker's _calculateHaltReachability setting
            // along with the node.
            CommonVisit(
                typeof(IVisitInvocationExpressionRule), node,
                (rule, visitInfo) => { ((IVisitInvocationExpressionRule)rule).VisitInvocationExpression(Model, visitInfo, node, Result); },
                () => base.VisitInvocationExpression(node),
                () => VirtualValuesProcessor.BeforeProcessInvocation(node),
                (containers) => { VirtualValuesProcessor.AfterProcessInvocation(node, _calculateHaltReachability); }
            );
        }

        public override void VisitJoinClause(JoinClauseSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitJoinClauseRule), node,
                (rule, visitInfo) => { ((IVisitJoinClauseRule)rule).VisitJoinClause(Model, visitInfo, node, Result); },
                () => base.VisitJoinClause(node)
            );
        }

        public override void VisitJoinIntoClause(JoinIntoClauseSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitJoinIntoClauseRule), node,
                (rule, visitInfo) => { ((IVisitJoinIntoClauseRule)rule).VisitJoinIntoClause(Model, visitInfo, node, Result); },
                () => base.VisitJoinIntoClause(node)
            );
        }

        public override void VisitLabeledStatement(LabeledStatementSyntax node)
        {
            
            // A labeled statement gets a before step but no after step.
            CommonVisit(
                typeof(IVisitLabeledStatementRule), node,
                (rule, visitInfo) => { ((IVisitLabeledStatementRule)rule).VisitLabeledStatement(Model, visitInfo, node, Result); },
                () => base.VisitLabeledStatement(node),
                () =>
                {
                    // The label is handed to VirtualValuesProcessor before rules and traversal are
                    // run through CommonVisit.
                    VirtualValuesProcessor.ProcessLabel(node);
                    // No container is created for a label, so both elements of the returned pair
                    // are null.
                    return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null);
                }
            );
        }

        public override void VisitLetClause(LetClauseSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitLetClauseRule), node,
                (rule, visitInfo) => { ((IVisitLetClauseRule)rule).VisitLetClause(Model, visitInfo, node, Result); },
                () => base.VisitLetClause(node)
            );
        }

        public override void VisitLineDirectiveTrivia(LineDirectiveTriviaSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitLineDirectiveTriviaRule), node,
                (rule, visitInfo) => { ((IVisitLineDirectiveTriviaRule)rule).VisitLineDirectiveTrivia(Model, visitInfo, node, Result); },
                () => base.VisitLineDirectiveTrivia(node)
            );
        }

        public override void VisitLiteralExpression(LiteralExpressionSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitLiteralExpressionRule), node,
                (rule, visitInfo) => { ((IVisitLiteralExpressionRule)rule).VisitLiteralExpression(Model, visitInfo, node, Result); },
                () => base.VisitLiteralExpression(node)
            );
        }

        /// <summary>
        /// Variables declared by the statement are recorded against node.Parent, the enclosing
        /// block or statement, rather than against the declaration itself.
        /// </summary>
        public override void VisitLocalDeclarationStatement(LocalDeclarationStatementSyntax node)
        {
            
            // For example, in "int a = 1, b;" both a and b are passed as the variable list. If
            // Declaration or its Variables is null, visibleVariables is null instead.
            CommonVisit(
                typeof(IVisitLocalDeclarationStatementRule), node,
                (rule, visitInfo) => { ((IVisitLocalDeclarationStatementRule)rule).VisitLocalDeclarationStatement(Model, visitInfo, node, Result); },
                () => base.VisitLocalDeclarationStatement(node),
                visibleVariables: node.Declaration?.Variables != null ? new VisibleVariablesContainer(node.Parent, node.Declaration.Variables) : null
            );
        }

        public override void VisitLockStatement(LockStatementSyntax node)
        {
            
            // A lock statement gets a before step but no after step.
            CommonVisit(
                typeof(IVisitLockStatementRule), node,
                (rule, visitInfo) => { ((IVisitLockStatementRule)rule).VisitLockStatement(Model, visitInfo, node, Result); },
                () => base.VisitLockStatement(node),
                () =>
                {
                    // The lock is processed by VirtualValuesProcessor before its body is
                    // traversed.
                    VirtualValuesProcessor.ProcessLock(node);
                    // The lock produces no container of its own, so a (null, null) pair is
                    // returned.
                    return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null);
                }
            );
        }

        /// <summary>
        /// A local function goes through the same virtual value steps as a lambda: the Before and
        /// After lambda calls receive this LocalFunctionStatementSyntax node.
        /// </summary>
        public override void VisitLocalFunctionStatement(LocalFunctionStatementSyntax node)
        {
            
            // Parameters are scoped to the local function node itself, not to its parent. When
            // there is no parameter list, null is passed as visibleVariables.
            CommonVisit(
                typeof(IVisitLocalFunctionStatementRule), node,
                (rule, visitInfo) => { ((IVisitLocalFunctionStatementRule)rule).VisitLocalFunctionStatement(Model, visitInfo, node, Result); },
                () => base.VisitLocalFunctionStatement(node),
                () =>
                {
                    // The container starts as null so it holds a defined value. The out parameter
                    // then replaces it.
                    VirtualValuesContainer virtualValuesContainer = null;
                    VirtualValuesProcessor.BeforeProcessLambdaExpression(node, out virtualValuesContainer);
                    // Only the first element is filled with the container produced for the
                    // function. The list element stays null.
                    return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(virtualValuesContainer, null);
                },
                (containers) => { VirtualValuesProcessor.AfterProcessLambdaExpression(node); },
                visibleVariables: node.ParameterList?.Parameters != null ? new VisibleVariablesContainer(node, node.ParameterList.Parameters) : null
            );
        }

        public override void VisitMakeRefExpression(MakeRefExpressionSyntax node)
        {
            
            CommonVisit(
                typeof(IVisitMakeRefExpressionRule), node,
                (rule, visitInfo) => { ((IVisitMakeRefExpressionRule)rule).VisitMakeRefExpression(Model, visitInfo, node, Result); },
                () => base.VisitMakeRefExpression(node)
            );
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            
            // Member access works like the tuple override: an empty before pair fills the
            // positional slot, and VirtualValuesProcessor is told about the node after its
            // expression and name have been walked.
            CommonVisit(
                typeof(IVisitMemberAccessExpressionRule), node,
                (rule, visitInfo) => { ((IVisitMemberAccessExpressionRule)rule).VisitMemberAccessExpression(Model, visitInfo, node, Result); },
                () => base.VisitMemberAccessExpression(node),
                () => Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null),
                (containers) => { VirtualValuesProcessor.AfterProcessMemberAccessExpression(node); }
            );
        }

        public override void VisitMemberBindingExpression(MemberBindingExpressionSyntax node)
        {
            
            // A member binding such as the ".X" in "a?.X" goes through rules and default traversal
            // only. Unlike member access above, it gets no after step.
            CommonVisit(
                typeof(IVisitMemberBindingExpressionRule), node,
                (rule, visitInfo) => { ((IVisitMemberBindingExpressionRule)rule).VisitMemberBindingExpression(Model, visitInfo, node, Result); },
                () => base.VisitMemberBindingExpression(node)
            );
        }
    }
}
