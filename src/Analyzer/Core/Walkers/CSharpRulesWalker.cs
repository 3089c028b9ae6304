/*
 * Routes each visited C# syntax node to the rule objects registered for its kind, and builds the
 * visit context those rules receive. Every Visit override hands CommonVisit the rule interface to
 * look up, the node, a delegate that calls that interface's method with Model, the visit context,
 * the node and Result, and a delegate for the base walker's own visit. Because the base visit is
 * passed rather than called, CommonVisit decides whether and when children are walked. Overrides
 * for nodes that change tracked virtual values also pass a before delegate and an after delegate
 * that call into VirtualValuesProcessor, and sometimes a set of variables visible inside the node.
 * CreateVisitInfo takes a container pair of the same shape as the before delegates return, builds
 * a context whose type depends on the node kind, and registers it in VisitInfoContainer.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core;
using BelraVex.ObmeRix.Core.VirtualValues;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
    {
        /// <summary>
        /// Returns the context for a node. Item1 of containers is the virtual values in effect on
        /// entry, and Item2 holds extra branch containers. When containers is null, each container
        /// the method fills starts empty. For kinds it does not list, the incoming visitInfo is
        /// passed on unchanged, but it is still handed to AfterVisitInfoCreated and added to
        /// VisitInfoContainer.
        /// </summary>
        private VisitInfo CreateVisitInfo(SyntaxNode node, bool virtualValuesDisabled,
            Tuple<VirtualValuesContainer, List<VirtualValuesContainer>> containers, IEnumerable<SyntaxNode>? currentVisibleVariables,
            VisitInfo visitInfo)
        {
            // Branching statements get a new, specialised context object. Scope-like nodes only
            // have their VirtualValues replaced on the context passed in.
            switch (node.Kind())
            {
                case SyntaxKind.IfStatement:
                    // An if keeps two value sets: VirtualValues for the true branch and
                    // WhenFalseVirtualValues for the else path. The else set is taken as the first
                    // entry of Item2, so a caller that passes containers must supply at least one
                    // element there.
                    visitInfo = new IfVisitInfo(VisitInfoContainer, Model, node, Result, virtualValuesDisabled, currentVisibleVariables)
                    {
                        VirtualValues = containers != null ? containers.Item1 : new VirtualValuesContainer(),
                        WhenFalseVirtualValues = containers != null ? containers.Item2.First() : new VirtualValuesContainer(),
                    };
                    break;
                case SyntaxKind.SwitchStatement:
                    // Per-section containers start as an empty dictionary keyed by
                    // SwitchSectionSyntax. Each value is a pair of container lists, so sections
                    // are filled in later as they are walked rather than here.
                    visitInfo = new SwitchVisitInfo(VisitInfoContainer, Model, node, Result, virtualValuesDisabled, currentVisibleVariables)
                    {
                        VirtualValues = containers != null ? containers.Item1 : new VirtualValuesContainer(),
                        CaseContainers = new Dictionary<SwitchSectionSyntax, (List<VirtualValuesContainer>, List<VirtualValuesContainer>)>()
                    };
                    break;
                case SyntaxKind.TryStatement:
                    // A try gets an empty catch map keyed by CatchClauseSyntax and its own fresh
                    // finally container, so values gathered in catch and finally blocks stay apart
                    // from the try body's VirtualValues. The extra true argument is passed only
                    // for this kind.
                    visitInfo = new TryVisitInfo(VisitInfoContainer, Model, node, Result, virtualValuesDisabled, currentVisibleVariables, true)
                    {
                        VirtualValues = containers != null ? containers.Item1 : new VirtualValuesContainer(),
                        CatchContainers = new Dictionary<CatchClauseSyntax, VirtualValuesContainer>(),
                        FinallyContainer = new VirtualValuesContainer(),
                    };
                    break;
                // For these scope-like kinds no new object is created. The caller's visitInfo is
                // mutated in place, so it must not be null here, or setting VirtualValues throws.
                case SyntaxKind.Block:
                case SyntaxKind.SwitchSection:
                case SyntaxKind.SwitchExpressionArm:
                case SyntaxKind.ForStatement:
                case SyntaxKind.ForEachStatement:
                case SyntaxKind.ForEachVariableStatement:
                case SyntaxKind.WhileStatement:
                case SyntaxKind.DoStatement:
                case SyntaxKind.MethodDeclaration:
                case SyntaxKind.ConstructorDeclaration:
                case SyntaxKind.WhenClause:
                    visitInfo.VirtualValues = containers != null ? containers.Item1 : new VirtualValuesContainer();
                    break;
            }

            // The hook runs before the context is added to VisitInfoContainer, so anything it
            // changes is already in place when the context becomes reachable through the
            // container.
            AfterVisitInfoCreated(visitInfo);
            VisitInfoContainer.Add(visitInfo);

            return visitInfo;
        }

        /// <summary>
        /// Fallback for nodes that have no more specific override. It dispatches to
        /// IDefaultVisitRule rules and then defers to the base default visit.
        /// </summary>
        public override void DefaultVisit(SyntaxNode node)
        {
            // Once an interrupt is requested, this entry point neither runs rules nor descends
            // into the node's children.
            if (InterruptRequired)
                return;

            CommonVisit(typeof(IDefaultVisitRule), node, (rule, visitInfo) => ((IDefaultVisitRule)rule).DefaultVisit(Model, visitInfo, node, Result), () => base.DefaultVisit(node), null, null, null);
        }

        /// <summary>
        /// Entry point for every node. Roslyn's walker calls Visit before the node-specific Visit
        /// method, so IVisitRule rules see each node first.
        /// </summary>
        public override void Visit(SyntaxNode node)
        {
            CommonVisit(typeof(IVisitRule), node, (rule, visitInfo) => ((IVisitRule)rule).Visit(Model, visitInfo, node, Result), () => base.Visit(node), null, null, null);
        }

        /// <summary>
        /// Plain dispatch, like most overrides below. The three trailing nulls mean no
        /// virtual-value processing happens before or after the node and no visible variables are
        /// added.
        /// </summary>
        public override void VisitAccessorDeclaration(Microsoft.CodeAnalysis.CSharp.Syntax.AccessorDeclarationSyntax node)
        {
            CommonVisit(typeof(IVisitAccessorDeclarationRule), node, (rule, visitInfo) => ((IVisitAccessorDeclarationRule)rule).VisitAccessorDeclaration(Model, visitInfo, node, Result), () => base.VisitAccessorDeclaration(node), null, null, null);
        }

        public override void VisitAccessorList(Microsoft.CodeAnalysis.CSharp.Syntax.AccessorListSyntax node)
        {
            CommonVisit(typeof(IVisitAccessorListRule), node, (rule, visitInfo) => ((IVisitAccessorListRule)rule).VisitAccessorList(Model, visitInfo, node, Result), () => base.VisitAccessorList(node), null, null, null);
        }

        public override void VisitAliasQualifiedName(Microsoft.CodeAnalysis.CSharp.Syntax.AliasQualifiedNameSyntax node)
        {
            CommonVisit(typeof(IVisitAliasQualifiedNameRule), node, (rule, visitInfo) => ((IVisitAliasQualifiedNameRule)rule).VisitAliasQualifiedName(Model, visitInfo, node, Result), () => base.VisitAliasQualifiedName(node), null, null, null);
        }

        public override void VisitAnonymousMethodExpression(Microsoft.CodeAnalysis.CSharp.Syntax.AnonymousMethodExpressionSyntax node)
        {
            // Anonymous methods open a lambda scope for virtual values and expose their parameters
            // as visible variables. The visible-variables argument is null when the parameter list
            // is omitted: for `delegate { return 1; }`, ParameterList is null, so no container is
            // built.
            CommonVisit(
                typeof(IVisitAnonymousMethodExpressionRule),
                node,
                (rule, visitInfo) => ((IVisitAnonymousMethodExpressionRule)rule).VisitAnonymousMethodExpression(Model, visitInfo, node, Result),
                () => base.VisitAnonymousMethodExpression(node),
                () =>
                {
                    VirtualValuesContainer? container = null;
                    // The processor returns the lambda's container through the out parameter. It
                    // becomes Item1 of the pair, and Item2 is left null because a lambda has no
                    // branch containers.
                    VirtualValuesProcessor.BeforeProcessLambdaExpression(node, out container);

                    return new Tuple<VirtualValuesContainer, List<VirtualValuesContainer>>(container!, null!);
                },
                (containers) =>
                {
                    // Closes the scope opened in the before delegate. It uses only the node, not
                    // the containers passed in.
                    VirtualValuesProcessor.AfterProcessLambdaExpression(node);
                },
                node.ParameterList?.Parameters != null ?
                    new VisibleVariablesContainer(node, node.ParameterList.Parameters) :
                    null);
        }

        public override void VisitAnonymousObjectCreationExpression(Microsoft.CodeAnalysis.CSharp.Syntax.AnonymousObjectCreationExpressionSyntax node)
        {
            CommonVisit(typeof(IVisitAnonymousObjectCreationExpressionRule), node, (rule, visitInfo) => ((IVisitAnonymousObjectCreationExpressionRule)rule).VisitAnonymousObjectCreationExpression(Model, visitInfo, node, Result), () => base.VisitAnonymousObjectCreationExpression(node), null, null, null);
        }

        public override void VisitAnonymousObjectMemberDeclarator(Microsoft.CodeAnalysis.CSharp.Syntax.AnonymousObjectMemberDeclaratorSyntax node)
        {
            CommonVisit(typeof(IVisitAnonymousObjectMemberDeclaratorRule), node, (rule, visitInfo) => ((IVisitAnonymousObjectMemberDeclaratorRule)rule).VisitAnonymousObjectMemberDeclarator(Model, visitInfo, node, Result), () => base.VisitAnonymousObjectMemberDeclarator(node), null, null, null);
        }

        public override void VisitArgument(Microsoft.CodeAnalysis.CSharp.Syntax.ArgumentSyntax node)
        {
            CommonVisit(typeof(IVisitArgumentRule), node, (rule, visitInfo) => ((IVisitArgumentRule)rule).VisitArgument(Model, visitInfo, node, Result), () => base.VisitArgument(node), null, null, null);
        }

        public override void VisitArgumentList(Microsoft.CodeAnalysis.CSharp.Syntax.ArgumentListSyntax node)
        {
            CommonVisit(typeof(IVisitArgumentListRule), node, (rule, visitInfo) => ((IVisitArgumentListRule)rule).VisitArgumentList(Model, visitInfo, node, Result), () => base.VisitArgumentList(node), null, null, null);
        }

        public override void VisitArrayCreationExpression(Microsoft.CodeAnalysis.CSharp.Syntax.ArrayCreationExpressionSyntax node)
        {
            // The before delegate does no processing and returns an empty pair. Only the after
            // step touches virtual values, so the processor sees the array creation once its
            // initializer and size expressions have been visited.
            CommonVisit(
                typeof(IVisitArrayCreationExpressionRule),
                node,
                (rule, visitInfo) => ((IVisitArrayCreationExpressionRule)rule).VisitArrayCreationExpression(Model, visitInfo, node, Result),
                () => base.VisitArrayCreationExpression(node),
                () => new Tuple<VirtualValuesContainer, List<VirtualValuesContainer>>(null!, null!),
                (containers) =>
                {
                    // Runs after the array creation's own rules and children have been handled.
                    VirtualValuesProcessor.AfterProcessArrayCreationExpression(node);
                });
        }

        public override void VisitArrayRankSpecifier(Microsoft.CodeAnalysis.CSharp.Syntax.ArrayRankSpecifierSyntax node)
        {
            CommonVisit(typeof(IVisitArrayRankSpecifierRule), node, (rule, visitInfo) => ((IVisitArrayRankSpecifierRule)rule).VisitArrayRankSpecifier(Model, visitInfo, node, Result), () => base.VisitArrayRankSpecifier(node), null, null, null);
        }

        public override void VisitArrayType(Microsoft.CodeAnalysis.CSharp.Syntax.ArrayTypeSyntax node)
        {
            CommonVisit(typeof(IVisitArrayTypeRule), node, (rule, visitInfo) => ((IVisitArrayTypeRule)rule).VisitArrayType(Model, visitInfo, node, Result), () => base.VisitArrayType(node), null, null, null);
        }

        public override void VisitAssignmentExpression(Microsoft.CodeAnalysis.CSharp.Syntax.AssignmentExpressionSyntax node)
        {
            // Assignments are bracketed by a before and an after step on the same node, so the
            // processor can keep state between the two calls across the visit of the assigned
            // expression.
            CommonVisit(
                typeof(IVisitAssignmentExpressionRule),
                node,
                (rule, visitInfo) => ((IVisitAssignmentExpressionRule)rule).VisitAssignmentExpression(Model, visitInfo, node, Result),
                () => base.VisitAssignmentExpression(node),
                () =>
                {
                    // Only the processor side effect matters here. The returned pair carries no
                    // containers, so CreateVisitInfo, given such a pair, would fill VirtualValues
                    // with null rather than a fresh container.
                    VirtualValuesProcessor.BeforeProcessAssignment(node);
                    return new Tuple<VirtualValuesContainer, List<VirtualValuesContainer>>(null!, null!); ;
                },
                (containers) =>
                {
                    // Must pair with BeforeProcessAssignment for the same node. Skipping it would
                    // leave state begun by the before step open.
                    VirtualValuesProcessor.AfterProcessAssignment(node);
                });
        }

        public override void VisitArrowExpressionClause(Microsoft.CodeAnalysis.CSharp.Syntax.ArrowExpressionClauseSyntax node)
        {
            // Expression-bodied members (`=> expr`) get the same before and after bracketing as
            // assignments, keyed on the clause node.
            CommonVisit(
                typeof(IVisitArrowExpressionClauseRule),
                node,
                (rule, visitInfo) => ((IVisitArrowExpressionClauseRule)rule).VisitArrowExpressionClause(Model, visitInfo, node, Result),
                () => base.VisitArrowExpressionClause(node),
                () =>
                {
                    VirtualValuesProcessor.BeforeProcessArrowExpressionClause(node);
                    return new Tuple<VirtualValuesContainer, List<VirtualValuesContainer>>(null!, null!); ;
                },
                (containers) =>
                {
                    VirtualValuesProcessor.AfterProcessArrowExpressionClause(node);
                });
        }

        /// <summary>
        /// Pattern checks such as `x is null` are dispatched only. No virtual-value processing is
        /// attached, even though the pattern may narrow a value.
        /// </summary>
        public override void VisitIsPatternExpression(Microsoft.CodeAnalysis.CSharp.Syntax.IsPatternExpressionSyntax node)
        {
            CommonVisit(typeof(IVisitIsPatternExpressionRule), node, (rule, visitInfo) => ((IVisitIsPatternExpressionRule)rule).VisitIsPatternExpression(Model, visitInfo, node, Result), () => base.VisitIsPatternExpression(node), null, null, null);
        }

        public override void VisitAttribute(Microsoft.CodeAnalysis.CSharp.Syntax.AttributeSyntax node)
        {
            CommonVisit(typeof(IVisitAttributeRule), node, (rule, visitInfo) => ((IVisitAttributeRule)rule).VisitAttribute(Model, visitInfo, node, Result), () => base.VisitAttribute(node), null, null, null);
        }

        public override void VisitAttributeArgument(Microsoft.CodeAnalysis.CSharp.Syntax.AttributeArgumentSyntax node)
        {
            CommonVisit(typeof(IVisitAttributeArgumentRule), node, (rule, visitInfo) => ((IVisitAttributeArgumentRule)rule).VisitAttributeArgument(Model, visitInfo, node, Result), () => base.VisitAttributeArgument(node), null, null, null);
        }

        public override void VisitAttributeArgumentList(Microsoft.CodeAnalysis.CSharp.Syntax.AttributeArgumentListSyntax node)
        {
            CommonVisit(typeof(IVisitAttributeArgumentListRule), node, (rule, visitInfo) => ((IVisitAttributeArgumentListRule)rule).VisitAttributeArgumentList(Model, visitInfo, node, Result), () => base.VisitAttributeArgumentList(node), null, null, null);
        }

        public override void VisitAttributeList(Microsoft.CodeAnalysis.CSharp.Syntax.AttributeListSyntax node)
        {
            CommonVisit(typeof(IVisitAttributeListRule), node, (rule, visitInfo) => ((IVisitAttributeListRule)rule).VisitAttributeList(Model, visitInfo, node, Result), () => base.VisitAttributeList(node), null, null, null);
        }

        public override void VisitAttributeTargetSpecifier(Microsoft.CodeAnalysis.CSharp.Syntax.AttributeTargetSpecifierSyntax node)
        {
            CommonVisit(typeof(IVisitAttributeTargetSpecifierRule), node, (rule, visitInfo) => ((IVisitAttributeTargetSpecifierRule)rule).VisitAttributeTargetSpecifier(Model, visitInfo, node, Result), () => base.VisitAttributeTargetSpecifier(node), null, null, null);
        }

        public override void VisitAwaitExpression(Microsoft.CodeAnalysis.CSharp.Syntax.AwaitExpressionSyntax node)
        {
            // Await is processed in a single step before the node is handled. The final null means
            // there is no after step to match.
            CommonVisit(
                typeof(IVisitAwaitExpressionRule), 
                node, 
                (rule, visitInfo) => ((IVisitAwaitExpressionRule)rule).VisitAwaitExpression(Model, visitInfo, node, Result), 
                () => base.VisitAwaitExpression(node), 
                () =>
                {
                    // Runs ahead of the await node's rules and children. The empty pair it returns
                    // carries no containers.
                    VirtualValuesProcessor.ProcessAwait(node);
                    return new Tuple<VirtualValuesContainer, List<VirtualValuesContainer>>(null!, null!); 
                }, 
                null);
        }
    }
}
