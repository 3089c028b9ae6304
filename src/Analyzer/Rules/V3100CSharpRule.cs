/*
 * Reports fields and properties that a destructor dereferences while they may be null. On entering
 * a destructor, the rule records the expressions it dereferences and the calls it makes to this
 * class's methods. It also gathers changed-variable expressions from every member of the
 * containing type and tags the visit with an empty list. Identifier checks inside the destructor,
 * and inside the block bodies of called methods through a virtual-value evaluator, add suspect
 * identifiers to that list. After the destructor visit, one error names them all, while
 * constructor, property, operator and method declarations raise Disable until their own visit
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// The rule keeps state between visits: InterestedNode from the latest destructor and
/// ChangedVariables, which grows on every destructor visit. The identifier and invocation checks
/// therefore do nothing useful until VisitDestructorDeclaration has run.
/// </summary>
public class V3100CSharpRule : ISingleErrorCodeRule,
                               IVisitConstructorDeclarationRule,
                               IVisitPropertyDeclarationRule,
                               IVisitOperatorDeclarationRule,
                               IVisitMethodDeclarationRule,
                               IVisitInvocationExpressionRule,
                               IVisitIdentifierNameRule,
                               IVisitDestructorDeclarationRule,
                               IDisableableRule
{
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public const string errorCode = "V3100";
    public string ErrorCode => errorCode;
    public uint Level => 3;
    /// <summary>
    /// Raised while a constructor, property, operator or method declaration is being visited, and
    /// lowered by VisitInfo_AfterBlockVisit once that declaration's visit ends.
    /// </summary>
    public bool Disable { get; set; }
    public uint CWEId => 476;

    /// <summary>
    /// Each of the four declaration visitors below follows the same pattern: it raises Disable and
    /// subscribes the handler that lowers it after this node.
    /// </summary>
    public void VisitConstructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorDeclarationSyntax node, AnalysisResults results)
    {
        Disable = true;
        visitInfo.AfterNodeVisit += VisitInfo_AfterBlockVisit;
    }

    public void VisitPropertyDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, PropertyDeclarationSyntax node, AnalysisResults results)
    {
        Disable = true;
        visitInfo.AfterNodeVisit += VisitInfo_AfterBlockVisit;
    }

    public void VisitOperatorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, OperatorDeclarationSyntax node, AnalysisResults results)
    {
        Disable = true;
        visitInfo.AfterNodeVisit += VisitInfo_AfterBlockVisit;
    }

    public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
    {
        Disable = true;
        visitInfo.AfterNodeVisit += VisitInfo_AfterBlockVisit;
    }

    private void VisitInfo_AfterBlockVisit(Object sender, AfterBlockVisitEventArgs e) => Disable = false;

    /// <summary>
    /// Holds the nodes collected from the last visited destructor; while it is null,
    /// VisitInvocationExpression and VisitIdentifierName return at once.
    /// </summary>
    private List<ExpressionSyntax> InterestedNode { get; set; }

    /// <summary>
    /// Walks a subtree and records what would dereference an instance member: the identifier before
    /// `.` or `[...]`, the name after `this.` or `base.`, and unqualified or this/base-qualified
    /// calls. With ignoreConditions false it collects everything. With true it collects only code
    /// outside if statements and before the first return visited.
    /// </summary>
    private class InterestingNodesCollector : CSharpSyntaxWalker
    {
        private List<ExpressionSyntax> interestingNodes = new(16);
        public List<ExpressionSyntax> InterestingNodes => interestingNodes;
        SemanticModelAdapter Model { get; set; }
        bool IgnoreConditions { get; set; }
        int IfCounter { get; set; }
        bool canCollect = true;
        /// <summary>
        /// Always true when conditions are not ignored. Example with conditions ignored: in `a.X();
        /// if (c) b.Y(); return; d.Z();` only `a` is collected. The setter stores only canCollect;
        /// IfCounter is tracked separately.
        /// </summary>
        bool CanCollect { get => !IgnoreConditions || (canCollect && IfCounter == 0); set => canCollect = value; }

        public InterestingNodesCollector(SemanticModelAdapter model, bool ignoreConditions)
        {
            Model = model;
            IgnoreConditions = ignoreConditions;
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            // The base visit runs first, so nested accesses are recorded before this one; for
            // `this.x.Foo` the inner `this.x` yields `x`.
            base.VisitMemberAccessExpression(node);
            if (CanCollect)
            {
                if (node.Expression.Kind() == SyntaxKind.IdentifierName)
                    InterestingNodes.Add(node.Expression);

                if (node.Expression.Kind() == SyntaxKind.ThisExpression || node.Expression.Kind() == SyntaxKind.BaseExpression)
                    InterestingNodes.Add(node.Name);
            }
        }

        public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
        {
            base.VisitElementAccessExpression(node);
            if (CanCollect && node.Expression.Kind() == SyntaxKind.IdentifierName)
                InterestingNodes.Add(node.Expression);
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            base.VisitInvocationExpression(node);
            if (CanCollect)
            {
                // Whole invocation nodes are recorded for `Foo()`, `this.Foo()` and `base.Foo()`,
                // so VisitInvocationExpression can match them by node.
                if (node.Expression.Kind() == SyntaxKind.IdentifierName)
                    InterestingNodes.Add(node);

                if (node.Expression is MemberAccessExpressionSyntax memberAccessExpression)
                {
                    if (memberAccessExpression.Expression.Kind() == SyntaxKind.ThisExpression || memberAccessExpression.Expression.Kind() == SyntaxKind.BaseExpression)
                        InterestingNodes.Add(node);
                }
            }
        }

        public override void VisitReturnStatement(ReturnStatementSyntax node)
        {
            base.VisitReturnStatement(node);
            // This happens only when conditions are ignored, and the flag is never restored, so a
            // return nested inside an if also stops all later collection.
            if (IgnoreConditions)
                CanCollect = false;
        }

        public override void VisitIfStatement(IfStatementSyntax node)
        {
            // The condition is walked before IfCounter rises, so its accesses still count as
            // unconditional; both branches are walked with the counter raised.
            node.Condition.Accept(this);
            IfCounter++;
            node.Statement?.Accept(this);
            node.Else?.Accept(this);
            IfCounter--;
        }

        public override void VisitTryStatement(TryStatementSyntax node)
        {
            // A catch of Exception, SystemException or NullReferenceException, or a bare `catch`,
            // covers the try block, so that block is not walked. An unresolved catch type does not
            // count, and the catch and finally blocks are walked either way.
            Boolean existCaughtAllExc = false;
            foreach (var cstch in node.Catches)
            {
                if (cstch.Declaration != null)
                {
                    var catchTypeSymbol = Model.GetTypeSymbol(cstch.Declaration.Type);
                    if (catchTypeSymbol != null
                        && (catchTypeSymbol.FullName() == typeof(Exception).FullName
                            || catchTypeSymbol.FullName() == typeof(SystemException).FullName
                            || catchTypeSymbol.FullName() == typeof(NullReferenceException).FullName))
                        existCaughtAllExc = true;
                }
                else
                    existCaughtAllExc = true;
            }
            if (!existCaughtAllExc)
                node.Block.Accept(this);
            foreach (var expr in node.Catches)
                expr.Accept(this);
            if (node.Finally != null)
                node.Finally.Accept(this);
        }
    }

    private List<ExpressionSyntax> ChangedVariables { get; set; } = [];

    public void VisitDestructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, DestructorDeclarationSyntax node, AnalysisResults results)
    {
        // With conditions not ignored, every dereference in the destructor is collected, including
        // those inside ifs and after returns.
        var interestingNodesCollector = new InterestingNodesCollector(model, false);
        interestingNodesCollector.Visit(node);
        InterestedNode = interestingNodesCollector.InterestingNodes;

        node.UpToKind(SyntaxKind.ClassDeclaration, SyntaxKind.StructDeclaration);

        // Changed-variable expressions come from each declaring syntax of every member of the
        // containing type, so assignments made anywhere in the class are seen later.
        var classSymbol = model.GetSymbol(node)?.ContainingType;
        if (classSymbol != null)
        {
            foreach (var member in classSymbol.GetMembers())
            {
                foreach (var reference in member.DeclaringSyntaxReferences)
                {
                    var syntax = reference.GetSyntax();
                    if (syntax != null)
                        ChangedVariables.AddRange(ChangedVariablesCollector.Collect(model, syntax, true, true));
                }
            }
        }

        // This fresh list keyed by this rule receives identifiers from AppendError and is read by
        // VisitInfo_AfterDestructorVisit.
        visitInfo.Tag.Set(this, new List<IdentifierNameSyntax>());

        visitInfo.AfterNodeVisit += VisitInfo_AfterDestructorVisit;
    }

    private void VisitInfo_AfterDestructorVisit(Object sender, AfterBlockVisitEventArgs e)
    {
        var notUsedIdentifiers = e.VisitInfo.Tag.Get<List<IdentifierNameSyntax>>(this);
        // Nothing is reported when the tag is missing or no identifier was added.
        if (notUsedIdentifiers == null || notUsedIdentifiers.Count == 0)
            return;

        // Names are quoted and de-duplicated, so identifiers x, x, y give `'x', 'y' variables` and
        // a single name gives `'x' variable`. Positions are one line per identifier from the
        // destructor's syntax tree, which drops identifiers from called methods in other files,
        // plus the destructor's own line.
        var notUsedIdentifierNames = notUsedIdentifiers.Select(i => $"'{i}'")
                                                             .Distinct()
                                                             .ToList();
        e.Results.AppendError(
            this,
            notUsedIdentifiers.Where(i => e.Node.SyntaxTree == i.SyntaxTree)
                                   .Select(i => i.GetLineNumber()).Concat([e.Node.GetLineNumber()]),
            String.Format(AnalyzerResources.V3100Message),
            String.Format(
                AnalyzerResources.V3100VerboseMessage,
                notUsedIdentifierNames.Count == 1
                    ? notUsedIdentifierNames.First() + " variable"
                    : String.Join(", ", notUsedIdentifierNames) + " variables"
            )
        );
    }

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        // Only invocations recorded by the destructor collector that resolve to a member of this
        // class are followed.
        if (InterestedNode?.Contains(node) != true || !node.IsMemberThisClass(model, true))
            return;

        var symbol = model.GetSymbol(node);
        // Only the first declaring syntax is used, and it must be a method with a block body;
        // expression-bodied methods end here.
        var methodDecl = symbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as MethodDeclarationSyntax;
        if (methodDecl?.Body == null)
            return;

        // Conditions are ignored, so in the callee only dereferences that run unconditionally
        // before any return are checked.
        var interestedNodeCollector = new InterestingNodesCollector(model, true);
        interestedNodeCollector.Visit(methodDecl);

        var virtualValuesEvaluator = new BlockVirtualValuesEvaluatorForV3100(
            this,
            visitInfo,
            interestedNodeCollector.InterestingNodes,
            ChangedVariables,
            methodDecl.Body
        );

        // The evaluator tracks virtual values through the callee body and runs CheckIdentifierName
        // at each identifier, adding errors to the destructor's list through visitInfo.
        virtualValuesEvaluator.Evaluate(methodDecl.Body);
    }

    private class BlockVirtualValuesEvaluatorForV3100 : BlockVirtualValuesEvaluator
    {
        public V3100CSharpRule CurrentRule { get; set; }
        public VisitInfo VisitInfo { get; set; }
        public List<ExpressionSyntax> InterestedNode { get; set; }
        public List<ExpressionSyntax> ChangedVariables { get; set; }

        public BlockVirtualValuesEvaluatorForV3100(
            V3100CSharpRule currentRule,
            VisitInfo visitInfo,
            List<ExpressionSyntax> interestedNode,
            List<ExpressionSyntax> changedVariables,
            BlockSyntax block) : base(visitInfo.Model, block)
        {
            CurrentRule = currentRule;
            VisitInfo = visitInfo;
            InterestedNode = interestedNode;
            ChangedVariables = changedVariables;
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            // The base visit runs first so the identifier's virtual value reflects the statements
            // evaluated before it.
            base.VisitIdentifierName(node);
            CheckIdentifierName(CurrentRule, Model, VisitInfo, node, InterestedNode, ChangedVariables);
        }
    }

    /// <summary>
    /// Identifiers inside the destructor are matched against the destructor's collected nodes.
    /// </summary>
    public void VisitIdentifierName(SemanticModelAdapter model, VisitInfo visitInfo, IdentifierNameSyntax node, AnalysisResults results) => CheckIdentifierName(this, model, visitInfo, node, InterestedNode, ChangedVariables);

    /// <summary>
    /// The checks run in a fixed order: known virtual value, symbol kind and type, accessibility,
    /// property triviality, initializer with constructors, then class-wide changes. The first check
    /// that allows null reports the identifier and stops.
    /// </summary>
    static void CheckIdentifierName(V3100CSharpRule currentRule,
                                    SemanticModelAdapter model,
                                    VisitInfo visitInfo,
                                    IdentifierNameSyntax node,
                                    List<ExpressionSyntax> interestedNode,
                                    List<ExpressionSyntax> changedVariables)
    {
        if (interestedNode?.Contains(node) != true)
            return;

        // The identifier counts only if it lies within the receiver of some member access or
        // element access in its full expression, as `x` does in `x.Foo`. When no full expression
        // is found, the check continues.
        var nodeFullExpr = node.GetFullExpression(true, true);
        Boolean fieldAccessViaThis = false;
        if (nodeFullExpr != null)
        {
            foreach (var memberAccessElement in nodeFullExpr.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>())
            {
                if (memberAccessElement.Expression.DescendantNodesAndSelf().Contains(node))
                    fieldAccessViaThis = true;
            }
            Boolean elemAccessViaThis = false;
            foreach (var elemAccessEl in nodeFullExpr.DescendantNodesAndSelf().OfType<ElementAccessExpressionSyntax>())
            {
                if (elemAccessEl.Expression.DescendantNodesAndSelf().Contains(node))
                    elemAccessViaThis = true;
            }
            if (!fieldAccessViaThis && !elemAccessViaThis)
                return;
        }

        ReferenceVirtualValue refVV = model.GetReferenceVirtualValue(visitInfo.ParentContainer, node);
        // A Set state decides alone: error if null or possibly null, otherwise nothing.
        if (refVV.State == VirtualState.Set)
        {
            if (refVV.IsNullOrPotentialNull)
                AppendError(currentRule, visitInfo, node);
            return;
        }

        var nodeSymbol = model.GetSymbol(node);
        // Only fields and properties go on. A type known to be a value type ends the check, but an
        // unresolved type does not.
        if (nodeSymbol == null
            || !nodeSymbol.IsKindEqual(SymbolKind.Property, SymbolKind.Field)
            || model.GetTypeSymbol(node)?.IsReferenceType == false)
            return;

        bool isFieldReadonly = nodeSymbol is IFieldSymbol { IsReadOnly: true };

        // A non-private, non-readonly member can be assigned outside the class, so it is reported
        // at once; a readonly field goes on even when public.
        if (nodeSymbol.DeclaredAccessibility != Accessibility.Private && !isFieldReadonly)
        {
            AppendError(currentRule, visitInfo, node);
            return;
        }

        if (nodeSymbol is IPropertySymbol propSymbol)
        {
            // A property that is not known to be trivial is reported, since its value is not
            // traced through initializer and constructors.
            if (TypeUtils.IsTrivialProperty(model, propSymbol, false) != true)
            {
                AppendError(currentRule, visitInfo, node);
                return;
            }
        }

        if (CheckInitializer(model, node, nodeSymbol))
        {
            AppendError(currentRule, visitInfo, node);
            return;
        }

        var isChangedVariableNullOrPotentialNull = false;
        // A matching change that is not an assignment's target counts as possibly null; an
        // assignment counts when its right side may be null.
        foreach (var changedVariable in changedVariables)
        {
            if (node.CompareExpressions(model, changedVariable, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                if (changedVariable.Parent is not AssignmentExpressionSyntax assignment || CanExpressionBeNull(model, assignment.Right))
                    isChangedVariableNullOrPotentialNull = true;
        }
        if (isChangedVariableNullOrPotentialNull)
        {
            AppendError(currentRule, visitInfo, node);
            return;
        }
    }

    /// <summary>
    /// A constant is null only when its value is null, creation expressions never are, an
    /// invocation annotated as returning not-null is not, and anything else may be. Examples:
    /// `null` is true, `"a"` false, `new List&lt;int&gt;()` false, `GetList()` true unless
    /// annotated.
    /// </summary>
    private static Boolean CanExpressionBeNull(SemanticModelAdapter model, ExpressionSyntax expression)
    {
        var constVal = model.GetConstantValue(expression);
        if (constVal.HasValue)
            return constVal.Value == default;

        if (expression.Kind() == SyntaxKind.ObjectCreationExpression
            || expression.Kind() == SyntaxKind.ArrayCreationExpression
            || expression.Kind() == SyntaxKind.AnonymousObjectCreationExpression)
            return false;

        if (expression is InvocationExpressionSyntax invoke)
        {
            var returnNotNullAnn = model.GetMethodAnnotation(invoke)?.ReturnValue?.IsNotNull;
            if(returnNotNullAnn != null && returnNotNullAnn == true)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true when the member may still be null after construction. The initializer sets the
    /// starting result, and a missing one counts as possibly null; constructors are examined only
    /// while the result is possibly null.
    /// </summary>
    private static Boolean CheckInitializer(SemanticModelAdapter model, IdentifierNameSyntax node, ISymbol nodeSymbol)
    {
        bool isCanBeNull = true;
        var decl = nodeSymbol.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
        if (nodeSymbol is IPropertySymbol propSymbol)
        {
            if (TypeUtils.IsTrivialProperty(model, propSymbol, false) == true)
            {
                if (decl is PropertyDeclarationSyntax { Initializer.Value: {} initValue })
                    isCanBeNull = CanExpressionBeNull(model, initValue);
                else
                    isCanBeNull = true;
            }
            else
                isCanBeNull = true;
        }
        else
        {
            if (decl is VariableDeclaratorSyntax { Initializer.Value: {} initValue2 })
                isCanBeNull = CanExpressionBeNull(model, initValue2);
            else
                isCanBeNull = true;
        }

        var parentClassType = nodeSymbol.ContainingType;
        if (parentClassType != null && isCanBeNull)
        {
            foreach (var m in parentClassType.GetMembers().Where(m => m.Kind == SymbolKind.Method))
            {
                var methodSym = m as IMethodSymbol;
                // Every explicit constructor must assign the member, and one that doesn't makes
                // the result true and ends the scan. A constructor with a `: this(...)` or `:
                // base(...)` initializer counts as assigning without its body being scanned. Each
                // matching assignment overwrites the result, so `x = new()` in the only
                // constructor gives false; with no explicit constructor the initializer result
                // stands.
                if (methodSym?.MethodKind == MethodKind.Constructor && !methodSym.IsImplicitlyDeclared)
                {
                    bool isAssgn = false;
                    foreach (var sr in methodSym.DeclaringSyntaxReferences)
                    {
                        if (sr.GetSyntax() is ConstructorDeclarationSyntax constr && constr.Initializer != null)
                        {
                            isAssgn = true;
                            continue;
                        }
                        foreach (var assigmnet in sr.GetSyntax().DescendantNodesAndSelf().OfType<AssignmentExpressionSyntax>())
                        {
                            if (node.CompareExpressions(model, assigmnet.Left, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                            {
                                isAssgn = true;
                                isCanBeNull = CanExpressionBeNull(model, assigmnet.Right);
                            }
                        }

                    }
                    if (!isAssgn)
                    {
                        isCanBeNull = true;
                        break;
                    }
                }
            }
        }
        return isCanBeNull;
    }

    /// <summary>
    /// Adds the identifier to the list GetLastTag returns for this rule from the parent container,
    /// the list type that VisitDestructorDeclaration tags; a null result drops it.
    /// </summary>
    static void AppendError(V3100CSharpRule currentRule, VisitInfo visitInfo, IdentifierNameSyntax node)
        => visitInfo.ParentContainer.GetLastTag<List<IdentifierNameSyntax>>(currentRule)?.Add(node);
}
