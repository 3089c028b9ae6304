/*
 * Routes each visited C# syntax node, from constructors through equals-value clauses, to the rules
 * registered for its kind. Every override hands CommonVisit the rule interface type, a callback
 * and a lambda that calls the base walker so traversal goes on into the node's children. The
 * callback calls the rule's method with the semantic Model, the visit info, the node and the
 * shared Result. Some overrides also pass before and after hooks that drive VirtualValuesProcessor
 * for constructors, continue statements, do-while loops, else clauses and element accesses.
 * Constructor, delegate and destructor declarations marked extern are skipped entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers;

public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
{
    /// <summary>
    /// Besides running the constructor rules, builds the constructor's virtual values in the before
    /// hook and, when a parameter list exists, passes a VisibleVariablesContainer of its
    /// parameters; with no list, null is passed instead.
    /// </summary>
    public override void VisitConstructorDeclaration(
        ConstructorDeclarationSyntax node
    )
    {
        // Returning before CommonVisit means neither the rules nor
        // base.VisitConstructorDeclaration run, so no child of an extern constructor (parameters,
        // attributes, initializer) is walked by this class.
        if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.ExternKeyword)))
            return;

        // The first argument names the rule interface and the callback casts each rule to that
        // same interface with as; every override below repeats this pairing, so a new override
        // must keep the type and the cast identical.
        CommonVisit(
            typeof(IVisitConstructorDeclarationRule),
            node: node,
            callback: (rule, visitInfo) => (rule as IVisitConstructorDeclarationRule).VisitConstructorDeclaration(Model, visitInfo, node, Result),
            originalVisit: () => { base.VisitConstructorDeclaration(node); },
            before: () => {
                // The container comes back through the out parameter and is returned as the
                // tuple's first item, with the second item, a list of containers, left null.
                VirtualValuesProcessor.BeforeProcessConstructorDeclaration(
                    node,
                    out var virtValues
                );
                return Tuple.Create(virtValues, (List<VirtualValuesContainer>?)null);
            },
            visibleVariables: node.ParameterList != null
                ? new VisibleVariablesContainer(node, node.ParameterList.Parameters)
                : null
        );
    }

    /// <summary>
    /// Constructor initializers such as : base(x) or : this(x) get rules only, with no
    /// virtual-value hooks.
    /// </summary>
    public override void VisitConstructorInitializer(
        ConstructorInitializerSyntax node
    ) => this.CommonVisit(
        typeof(IVisitConstructorInitializerRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitConstructorInitializerRule).VisitConstructorInitializer(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitConstructorInitializer(node); }
    );

    public override void VisitContinueStatement(
        ContinueStatementSyntax node
    ) => this.CommonVisit(
        typeof(IVisitContinueStatementRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitContinueStatementRule).VisitContinueStatement(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitContinueStatement(node); },
        before: () => {
            // All of the continue handling happens in the before hook, which hands back two nulls,
            // so CommonVisit gets no container here and no after hook is passed.
            VirtualValuesProcessor.ProcessContinueStatement(node);
            return Tuple.Create(
                (VirtualValuesContainer?)null,
                (List<VirtualValuesContainer>?)null
            );
        }
    );

    public override void VisitConversionOperatorDeclaration(
        ConversionOperatorDeclarationSyntax node
    ) => this.CommonVisit(
        typeof(IVisitConversionOperatorDeclarationRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitConversionOperatorDeclarationRule).VisitConversionOperatorDeclaration(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitConversionOperatorDeclaration(node); }
    );

    /// <summary>
    /// Cref nodes occur inside XML documentation comments, so this override and the three cref
    /// overrides after it are reached only when documentation trivia is walked as structure.
    /// </summary>
    public override void VisitConversionOperatorMemberCref(
        ConversionOperatorMemberCrefSyntax node
    ) => this.CommonVisit(
        typeof(IVisitConversionOperatorMemberCrefRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitConversionOperatorMemberCrefRule).VisitConversionOperatorMemberCref(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitConversionOperatorMemberCref(node); }
    );

    public override void VisitCrefBracketedParameterList(
        CrefBracketedParameterListSyntax node
    ) => this.CommonVisit(
        typeof(IVisitCrefBracketedParameterListRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitCrefBracketedParameterListRule).VisitCrefBracketedParameterList(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitCrefBracketedParameterList(node); }
    );

    public override void VisitCrefParameter(
        CrefParameterSyntax node
    ) => this.CommonVisit(
        typeof(IVisitCrefParameterRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitCrefParameterRule).VisitCrefParameter(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitCrefParameter(node); }
    );

    public override void VisitCrefParameterList(
        CrefParameterListSyntax node
    ) => this.CommonVisit(
        typeof(IVisitCrefParameterListRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitCrefParameterListRule).VisitCrefParameterList(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitCrefParameterList(node); }
    );

    /// <summary>
    /// Covers default(T) only; the bare default literal is a LiteralExpressionSyntax and does not
    /// reach this override.
    /// </summary>
    public override void VisitDefaultExpression(
        DefaultExpressionSyntax node
    ) => this.CommonVisit(
        typeof(IVisitDefaultExpressionRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitDefaultExpressionRule).VisitDefaultExpression(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitDefaultExpression(node); }
    );

    /// <summary>
    /// Matches the default: label of a switch statement; the discard arm of a switch expression is
    /// a different node kind.
    /// </summary>
    public override void VisitDefaultSwitchLabel(
        DefaultSwitchLabelSyntax node
    ) => this.CommonVisit(
        typeof(IVisitDefaultSwitchLabelRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitDefaultSwitchLabelRule).VisitDefaultSwitchLabel(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitDefaultSwitchLabel(node); }
    );

    /// <summary>
    /// Directives are trivia rather than ordinary nodes, so this and the other directive overrides
    /// in this file run only when the walker's depth includes structured trivia.
    /// </summary>
    public override void VisitDefineDirectiveTrivia(
        DefineDirectiveTriviaSyntax node
    ) => this.CommonVisit(
        typeof(IVisitDefineDirectiveTriviaRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitDefineDirectiveTriviaRule).VisitDefineDirectiveTrivia(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitDefineDirectiveTrivia(node); }
    );

    public override void VisitDelegateDeclaration(
        DelegateDeclarationSyntax node
    )
    {
        // Same extern guard as for constructors: an extern-marked delegate declaration returns
        // before any rule or base traversal.
        if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.ExternKeyword)))
            return;

        this.CommonVisit(
            typeof(IVisitDelegateDeclarationRule),
            node: node,
            callback: (rule, visitInfo) => (rule as IVisitDelegateDeclarationRule).VisitDelegateDeclaration(Model, visitInfo, node, Result),
            originalVisit: () => { base.VisitDelegateDeclaration(node); }
        );
    }

    public override void VisitDestructorDeclaration(
        DestructorDeclarationSyntax node
    )
    {
        // An extern finalizer is skipped the same way, so rules never see it or anything inside
        // it.
        if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.ExternKeyword)))
            return;

        this.CommonVisit(
            typeof(IVisitDestructorDeclarationRule),
            node: node,
            callback: (rule, visitInfo) => (rule as IVisitDestructorDeclarationRule).VisitDestructorDeclaration(Model, visitInfo, node, Result),
            originalVisit: () => { base.VisitDestructorDeclaration(node); }
        );
    }

    /// <summary>
    /// Walking this node through base is what leads into the cref overrides above.
    /// </summary>
    public override void VisitDocumentationCommentTrivia(
        DocumentationCommentTriviaSyntax node
    ) => this.CommonVisit(
        typeof(IVisitDocumentationCommentTriviaRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitDocumentationCommentTriviaRule).VisitDocumentationCommentTrivia(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitDocumentationCommentTrivia(node); }
    );

    /// <summary>
    /// Brackets the do-while with BeforeProcessDoWhile and AfterProcessDoWhile, both acting on the
    /// same container.
    /// </summary>
    public override void VisitDoStatement(
        DoStatementSyntax node
    )
    {
        // Captured by both lambdas so the after hook gets the exact container the before hook
        // produced; it starts null, and the ! in the after hook assumes the before hook has
        // already run and assigned it.
        VirtualValuesContainer doWhileContainer = null;

        this.CommonVisit(
            typeof(IVisitDoStatementRule),
            node: node,
            callback: (rule, visitInfo) => (rule as IVisitDoStatementRule).VisitDoStatement(Model, visitInfo, node, Result),
            originalVisit: () => { base.VisitDoStatement(node); },
            before: () => {
                VirtualValuesProcessor.BeforeProcessDoWhile(node, out doWhileContainer);
                return Tuple.Create(doWhileContainer, (List<VirtualValuesContainer>?)null);
            },
            after: (containers) => {
                // The containers argument is ignored here; the captured local is used instead.
                VirtualValuesProcessor.AfterProcessDoWhile(node, doWhileContainer!);
            }
        );
    }

    /// <summary>
    /// Passes a before hook that does no work and returns two nulls together with the after hook;
    /// only AfterProcessElementAccessExpression touches virtual values, using the node alone and
    /// ignoring containers.
    /// </summary>
    public override void VisitElementAccessExpression(
        ElementAccessExpressionSyntax node
    ) => this.CommonVisit(
        typeof(IVisitElementAccessExpressionRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitElementAccessExpressionRule).VisitElementAccessExpression(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitElementAccessExpression(node); },
        before: () => Tuple.Create(
            (VirtualValuesContainer?)null,
            (List<VirtualValuesContainer>?)null
        ),
        after: (containers) => VirtualValuesProcessor.AfterProcessElementAccessExpression(node)
    );

    /// <summary>
    /// An element binding is the [i] that follows ?. in a conditional access such as a?[0]; unlike
    /// element access it has no virtual-value hook.
    /// </summary>
    public override void VisitElementBindingExpression(
        ElementBindingExpressionSyntax node
    ) => this.CommonVisit(
        typeof(IVisitElementBindingExpressionRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitElementBindingExpressionRule).VisitElementBindingExpression(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitElementBindingExpression(node); }
    );

    /// <summary>
    /// Plain pass-through for #elif; it is reached under the same structured-trivia condition as
    /// #define.
    /// </summary>
    public override void VisitElifDirectiveTrivia(
        ElifDirectiveTriviaSyntax node
    ) => this.CommonVisit(
        typeof(IVisitElifDirectiveTriviaRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitElifDirectiveTriviaRule).VisitElifDirectiveTrivia(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitElifDirectiveTrivia(node); }
    );

    /// <summary>
    /// Unlike the do-while, BeforeProcessElse and AfterProcessElse return nothing to CommonVisit,
    /// so the only link between the two calls is the shared node argument.
    /// </summary>
    public override void VisitElseClause(
        ElseClauseSyntax node
    ) => this.CommonVisit(
        typeof(IVisitElseClauseRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitElseClauseRule).VisitElseClause(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitElseClause(node); },
        before: () => {
            VirtualValuesProcessor.BeforeProcessElse(node);
            return Tuple.Create(
                (VirtualValuesContainer?)null,
                (List<VirtualValuesContainer>?)null
            );
        },
        after: (containers) => {
            VirtualValuesProcessor.AfterProcessElse(node);
        }
    );

    /// <summary>
    /// Pass-through for #else, reached under the same structured-trivia condition as the other
    /// directives.
    /// </summary>
    public override void VisitElseDirectiveTrivia(
        ElseDirectiveTriviaSyntax node
    ) => this.CommonVisit(
        typeof(IVisitElseDirectiveTriviaRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitElseDirectiveTriviaRule).VisitElseDirectiveTrivia(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitElseDirectiveTrivia(node); }
    );

    /// <summary>
    /// The lone ; statement gets rules only.
    /// </summary>
    public override void VisitEmptyStatement(
        EmptyStatementSyntax node
    ) => this.CommonVisit(
        typeof(IVisitEmptyStatementRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitEmptyStatementRule).VisitEmptyStatement(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitEmptyStatement(node); }
    );

    /// <summary>
    /// #endif and #endregion below are pass-through directives like #define.
    /// </summary>
    public override void VisitEndIfDirectiveTrivia(
        EndIfDirectiveTriviaSyntax node
    ) => this.CommonVisit(
        typeof(IVisitEndIfDirectiveTriviaRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitEndIfDirectiveTriviaRule).VisitEndIfDirectiveTrivia(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitEndIfDirectiveTrivia(node); }
    );

    public override void VisitEndRegionDirectiveTrivia(
        EndRegionDirectiveTriviaSyntax node
    ) => this.CommonVisit(
        typeof(IVisitEndRegionDirectiveTriviaRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitEndRegionDirectiveTriviaRule).VisitEndRegionDirectiveTrivia(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitEndRegionDirectiveTrivia(node); }
    );

    /// <summary>
    /// Enum declarations get rules only; their members then reach VisitEnumMemberDeclaration
    /// through the base visit.
    /// </summary>
    public override void VisitEnumDeclaration(
        EnumDeclarationSyntax node
    ) => this.CommonVisit(
        typeof(IVisitEnumDeclarationRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitEnumDeclarationRule).VisitEnumDeclaration(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitEnumDeclaration(node); }
    );

    /// <summary>
    /// A member's explicit value, as in A = 1, is an EqualsValueClause and so also reaches the last
    /// override of this file.
    /// </summary>
    public override void VisitEnumMemberDeclaration(
        EnumMemberDeclarationSyntax node
    ) => this.CommonVisit(
        typeof(IVisitEnumMemberDeclarationRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitEnumMemberDeclarationRule).VisitEnumMemberDeclaration(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitEnumMemberDeclaration(node); }
    );

    /// <summary>
    /// EqualsValueClause is the = value part of variable declarators, parameter defaults, enum
    /// members and property initializers, so rules registered here see initializers from all of
    /// these contexts.
    /// </summary>
    public override void VisitEqualsValueClause(
        EqualsValueClauseSyntax node
    ) => this.CommonVisit(
        typeof(IVisitEqualsValueClauseRule),
        node: node,
        callback: (rule, visitInfo) => (rule as IVisitEqualsValueClauseRule).VisitEqualsValueClause(Model, visitInfo, node, Result),
        originalVisit: () => { base.VisitEqualsValueClause(node); }
    );
}
