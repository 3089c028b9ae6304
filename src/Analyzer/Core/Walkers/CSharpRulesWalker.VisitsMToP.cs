/*
 * Connects a syntax walker's per-node callbacks, for a run of node kinds, to analysis rules and to
 * virtual-value tracking. Every override calls CommonVisit with three things: the rule interface
 * for its node kind, a callback that casts a rule to that interface and passes it the shared
 * Model, the visit info, the node and the shared Result, and a callback that runs the base
 * walker's visit of the node. A few overrides also pass before or after hooks into
 * VirtualValuesProcessor. Method declarations and parenthesized lambdas additionally pass their
 * parameters as variables visible inside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
    {
        /// <summary>
        /// Semantic model wrapper, passed as the first argument to every rule call in this file.
        /// </summary>
        protected SemanticModelAdapter Model { get; }
        private RulesContainer Rules { get; }
        /// <summary>
        /// Shared results object: every rule call here receives this same instance, so findings
        /// from all node kinds accumulate in one place.
        /// </summary>
        protected AnalysisResults Result { get; }

        /// <summary>
        /// Carries virtual-value state across visits. The before and after hooks below dereference
        /// it, so it must be assigned before a method, lambda, object creation or unary expression
        /// is visited.
        /// </summary>
        protected VirtualValuesProcessor VirtualValuesProcessor { get; set; }

        /// <summary>
        /// Static and instance methods alike reach the rules, the virtual-values setup and their bodies.
        /// </summary>
        public override void VisitMethodDeclaration(MethodDeclarationSyntax node)
        {
            // Methods recognised as Razor build-tree methods are skipped, with
            // neither their rules nor their children visited.
            if (IsRazorBuildTreeMethod(node))
                return;

            // Only a before hook is passed here, so no matching after step is requested for method
            // declarations, unlike lambdas. Parameters become visible variables scoped to the
            // method node; when ParameterList is null, no container is passed at all.
            CommonVisit(
                typeof(IVisitMethodDeclarationRule),
                node,
                (rule, visitInfo) => (rule as IVisitMethodDeclarationRule).VisitMethodDeclaration(Model,
                    visitInfo, node, Result),
                () => base.VisitMethodDeclaration(node),
                before: () =>
                {
                    // BeforeProcessMethodDeclaration hands its container back through an out
                    // parameter, so it has to be wrapped into the tuple shape that every before
                    // hook returns.
                    VirtualValuesProcessor.BeforeProcessMethodDeclaration(node, out var container);
                    // Only the first slot is filled; the list slot stays null because this step
                    // yields a single container.
                    return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(container, null);
                },
                visibleVariables: node.ParameterList != null
                    ? new VisibleVariablesContainer(node, node.ParameterList.Parameters)
                    : null);
        }


        public override void VisitNameColon(NameColonSyntax node)
        {
            // Named-argument labels such as the "x:" in f(x: 1) reach IVisitNameColonRule rules
            // here, with no virtual-value hooks.
            CommonVisit(
                typeof(IVisitNameColonRule),
                node,
                (rule, visitInfo) => (rule as IVisitNameColonRule).VisitNameColon(Model, visitInfo, node,
                    Result),
                () => base.VisitNameColon(node));
        }

        public override void VisitNameEquals(NameEqualsSyntax node)
        {
            // Covers "Name =" prefixes, as in using aliases, anonymous object members and
            // attribute arguments.
            CommonVisit(
                typeof(IVisitNameEqualsRule),
                node,
                (rule, visitInfo) => (rule as IVisitNameEqualsRule).VisitNameEquals(Model, visitInfo, node,
                    Result),
                () => base.VisitNameEquals(node));
        }

        public override void VisitNameMemberCref(NameMemberCrefSyntax node)
        {
            // Reached for the member name inside a documentation cref reference.
            CommonVisit(
                typeof(IVisitNameMemberCrefRule),
                node,
                (rule, visitInfo) => (rule as IVisitNameMemberCrefRule).VisitNameMemberCref(Model, visitInfo, node,
                    Result),
                () => base.VisitNameMemberCref(node));
        }

        public override void VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
        {
            // Only block-bodied namespace declarations arrive here; file-scoped namespaces are a
            // different node kind and never reach this override.
            CommonVisit(
                typeof(IVisitNamespaceDeclarationRule),
                node,
                (rule, visitInfo) => (rule as IVisitNamespaceDeclarationRule).VisitNamespaceDeclaration(Model,
                    visitInfo, node, Result),
                () => base.VisitNamespaceDeclaration(node));
        }

        public override void VisitNullableType(NullableTypeSyntax node)
        {
            // Matches both nullable value types such as int? and annotated reference types such as
            // string?.
            CommonVisit(
                typeof(IVisitNullableTypeRule),
                node,
                (rule, visitInfo) => (rule as IVisitNullableTypeRule).VisitNullableType(Model, visitInfo, node,
                    Result),
                () => base.VisitNullableType(node));
        }

        public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
        {
            // The before hook's tuple comes straight from BeforeProcessObjectCreation. The after
            // hook ignores its containers argument and only calls AfterProcessObjectCreation, so
            // the processor brackets each creation.
            CommonVisit(
                typeof(IVisitObjectCreationExpressionRule),
                node,
                (rule, visitInfo) => (rule as IVisitObjectCreationExpressionRule).VisitObjectCreationExpression(Model,
                    visitInfo, node, Result),
                () => base.VisitObjectCreationExpression(node),
                before: () => VirtualValuesProcessor.BeforeProcessObjectCreation(node),
                after: containers => { VirtualValuesProcessor.AfterProcessObjectCreation(node); });
        }

        public override void VisitImplicitObjectCreationExpression(ImplicitObjectCreationExpressionSyntax node)
        {
            // Target-typed new() goes through the same pair of processor calls as an explicit
            // creation, so both creation forms are tracked alike.
            CommonVisit(
                typeof(IVisitImplicitObjectCreationExpressionRule),
                node,
                (rule, visitInfo) => (rule as IVisitImplicitObjectCreationExpressionRule)
                    .VisitImplicitObjectCreationExpression(
                        Model,
                        visitInfo,
                        node,
                        Result),
                () => base.VisitImplicitObjectCreationExpression(node),
                before: () => VirtualValuesProcessor.BeforeProcessObjectCreation(node),
                after: containers => { VirtualValuesProcessor.AfterProcessObjectCreation(node); });
        }

        public override void VisitOmittedArraySizeExpression(OmittedArraySizeExpressionSyntax node)
        {
            // Stands for the empty rank slot in an array creation whose size comes from its
            // initializer, such as new int[] { 1, 2 }.
            CommonVisit(
                typeof(IVisitOmittedArraySizeExpressionRule),
                node,
                (rule, visitInfo) => (rule as IVisitOmittedArraySizeExpressionRule).VisitOmittedArraySizeExpression(
                    Model, visitInfo, node, Result),
                () => base.VisitOmittedArraySizeExpression(node));
        }

        public override void VisitOmittedTypeArgument(OmittedTypeArgumentSyntax node)
        {
            // Stands for an empty slot in an unbound generic name, such as the two slots in
            // typeof(Dictionary<,>).
            CommonVisit(typeof(IVisitOmittedTypeArgumentRule),
                node,
                (rule, visitInfo) => (rule as IVisitOmittedTypeArgumentRule).VisitOmittedTypeArgument(Model, visitInfo,
                    node, Result),
                () => base.VisitOmittedTypeArgument(node));
        }

        /// <summary>
        /// Operator declarations, static or not, reach the rules together with their bodies.
        /// </summary>
        public override void VisitOperatorDeclaration(OperatorDeclarationSyntax node)
        {
            // Unlike method declarations, operators get no virtual-value hooks and no
            // visible-variables container, so their parameters are not registered here.
            CommonVisit(
                typeof(IVisitOperatorDeclarationRule),
                node,
                (rule, visitInfo) => (rule as IVisitOperatorDeclarationRule).VisitOperatorDeclaration(Model,
                    visitInfo, node, Result),
                () => base.VisitOperatorDeclaration(node));
        }

        public override void VisitOperatorMemberCref(OperatorMemberCrefSyntax node)
        {
            // Reached for operator references inside documentation crefs.
            CommonVisit(typeof(IVisitOperatorMemberCrefRule),
                node,
                (rule, visitInfo) => (rule as IVisitOperatorMemberCrefRule).VisitOperatorMemberCref(Model, visitInfo,
                    node, Result),
                () => base.VisitOperatorMemberCref(node));
        }

        public override void VisitOrderByClause(OrderByClauseSyntax node)
        {
            // Receives the whole orderby clause. When the base visit walks its children, each key
            // then passes through VisitOrdering below.
            CommonVisit(
                typeof(IVisitOrderByClauseRule),
                node,
                (rule, visitInfo) => (rule as IVisitOrderByClauseRule).VisitOrderByClause(Model, visitInfo, node,
                    Result),
                () => base.VisitOrderByClause(node));
        }
        public override void VisitOrdering(OrderingSyntax node)
        {
            // One orderby key together with its optional ascending or descending keyword.
            CommonVisit(
                typeof(IVisitOrderingRule),
                node,
                (rule, visitInfo) => (rule as IVisitOrderingRule).VisitOrdering(Model, visitInfo, node, Result),
                () => base.VisitOrdering(node));
        }

        public override void VisitParameter(ParameterSyntax node)
        {
            // Each parameter reaches here again when the base walker descends into a parameter
            // list, including parameters already registered as visible variables by the method and
            // lambda overrides.
            CommonVisit(
                typeof(IVisitParameterRule),
                node,
                (rule, visitInfo) => (rule as IVisitParameterRule).VisitParameter(Model, visitInfo, node, Result),
                () => base.VisitParameter(node));
        }

        public override void VisitParameterList(ParameterListSyntax node)
        {
            // Parenthesized parameter lists of methods, operators, constructors, delegates and
            // parenthesized lambdas all come through here.
            CommonVisit(
                typeof(IVisitParameterListRule),
                node,
                (rule, visitInfo) => (rule as IVisitParameterListRule).VisitParameterList(Model, visitInfo, node,
                    Result),
                () => base.VisitParameterList(node));
        }

        public override void VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
        {
            // Receives the parenthesized expression node itself; the inner expression is reached
            // separately when the base visit walks children.
            CommonVisit(
                typeof(IVisitParenthesizedExpressionRule),
                node,
                (rule, visitInfo) => (rule as IVisitParenthesizedExpressionRule).VisitParenthesizedExpression(Model,
                    visitInfo, node, Result),
                () => base.VisitParenthesizedExpression(node));
        }

        public override void VisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node)
        {
            // Lambdas get both hooks, so the processor can open a container before the body is
            // walked and close it afterwards. Single-parameter lambdas written without parentheses
            // are a separate node kind and do not come through here.
            CommonVisit(
                typeof(IVisitParenthesizedLambdaExpressionRule),
                node,
                (rule, visitInfo) => (rule as IVisitParenthesizedLambdaExpressionRule).VisitParenthesizedLambdaExpression(
                    Model, visitInfo, node, Result),
                () => base.VisitParenthesizedLambdaExpression(node),
                before: () =>
                {
                    // Same out-parameter-to-tuple wrapping as for method declarations.
                    VirtualValuesProcessor.BeforeProcessLambdaExpression(node, out var container);
                    return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(container, null);
                },
                after: (containers) => { VirtualValuesProcessor.AfterProcessLambdaExpression(node); },
                visibleVariables: node.ParameterList != null
                    ? new VisibleVariablesContainer(node, node.ParameterList.Parameters)
                    : null);
        }

        public override void VisitPointerType(PointerTypeSyntax node)
        {
            // Pointer types such as int* occur in unsafe code.
            CommonVisit(
                typeof(IVisitPointerTypeRule),
                node,
                (rule, visitInfo) => (rule as IVisitPointerTypeRule).VisitPointerType(Model, visitInfo, node,
                    Result),
                () => base.VisitPointerType(node));
        }

        public override void VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
        {
            // The before hook returns a tuple of two nulls, so no container is prepared. Only the
            // after step runs, after the operand has been walked. Postfix nodes include i++, i--
            // and the null-forgiving x!, and all of them share that same after step.
            CommonVisit(
                typeof(IVisitPostfixUnaryExpressionRule),
                node,
                (rule, visitInfo) => (rule as IVisitPostfixUnaryExpressionRule).VisitPostfixUnaryExpression(Model,
                    visitInfo, node, Result),
                () => base.VisitPostfixUnaryExpression(node),
                before: () => Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null),
                after: (containers) => { VirtualValuesProcessor.AfterProcessPostfixUnaryExpressionSyntax(node); });
        }

        public override void VisitPragmaChecksumDirectiveTrivia(PragmaChecksumDirectiveTriviaSyntax node)
        {
            CommonVisit(typeof(IVisitPragmaChecksumDirectiveTriviaRule),
                node,
                (rule, visitInfo) =>
                    (rule as IVisitPragmaChecksumDirectiveTriviaRule).VisitPragmaChecksumDirectiveTrivia(Model,
                        visitInfo, node, Result),
                () => base.VisitPragmaChecksumDirectiveTrivia(node));
        }

        public override void VisitPragmaWarningDirectiveTrivia(PragmaWarningDirectiveTriviaSyntax node)
        {
            CommonVisit(typeof(IVisitPragmaWarningDirectiveTriviaRule),
                node,
                (rule, visitInfo) =>
                    (rule as IVisitPragmaWarningDirectiveTriviaRule).VisitPragmaWarningDirectiveTrivia(Model,
                        visitInfo, node, Result),
                () => base.VisitPragmaWarningDirectiveTrivia(node));
        }

        public override void VisitPredefinedType(PredefinedTypeSyntax node)
        {
            // Keyword types such as int, string, bool and void arrive here.
            CommonVisit(
                typeof(IVisitPredefinedTypeRule),
                node,
                (rule, visitInfo) => (rule as IVisitPredefinedTypeRule).VisitPredefinedType(Model, visitInfo, node,
                    Result),
                () => base.VisitPredefinedType(node));
        }

        public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
        {
            // Mirrors the postfix case: a null before tuple and an after-only processor call.
            // Prefix nodes cover ++i, --i, -x, !b, ~x, &x, *p and ^i.
            CommonVisit(
                typeof(IVisitPrefixUnaryExpressionRule),
                node,
                (rule, visitInfo) => (rule as IVisitPrefixUnaryExpressionRule).VisitPrefixUnaryExpression(Model,
                    visitInfo, node, Result),
                () => base.VisitPrefixUnaryExpression(node),
                before: () => Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null),
                after: (containers) => { VirtualValuesProcessor.AfterProcessPrefixUnaryExpressionSyntax(node); });
        }
    }
}
