/*
 * Reports places where a reference that may be null, traced back to an `as` cast, gets
 * dereferenced. There are two kinds of hit: a direct use as the receiver of a member or element
 * access, and a value passed as an argument or property value that the callee then dereferences.
 * The visit methods route direct uses to ApplyRule3149 and argument or property uses through
 * ApplyRuleInterprocedural to CheckArgument. Both paths ask IsExcludes for a level, where any
 * result above 3 means drop the hit. They also share TargetNodes, which lives as long as the rule
 * instance and collects reported expressions so ApplyRule3149 can skip repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Receives callbacks for member access, assignment, element access, invocation and object
    /// creation nodes, and reports every hit under the single code in errorCode.
    /// </summary>
    public class V3149CSharpRule : ISingleErrorCodeRule,
                                   IVisitMemberAccessExpressionRule,
                                   IVisitAssignmentExpressionRule,
                                   IVisitElementAccessExpressionRule,
                                   IVisitInvocationExpressionRule,
                                   IVisitObjectCreationExpressionRule
    {
        public const string errorCode = "V3149";
        public string ErrorCode => errorCode;

        /// <summary>
        /// Default level for a confirmed hit; IsExcludes returns it, or 2 for a weaker case, and
        /// uses 4 to mean suppressed.
        /// </summary>
        public uint Level => 3;

        /// <summary>
        /// CWE 476 is the NULL pointer dereference entry.
        /// </summary>
        public uint CWEId => 476;

        public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType => EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.CSharp;

        /// <summary>
        /// Expressions already reported by this instance; ApplyRule3149 compares new receivers
        /// against them by variable and value, so a second dereference of the same variable is not
        /// reported again.
        /// </summary>
        private List<SyntaxNode> TargetNodes { get; } = new List<SyntaxNode>();

        /// <summary>
        /// Normalized texts of this many letters or more are shortened by GetMaxName before going
        /// into the verbose message.
        /// </summary>
        private const int MaxLettersForSite = 30;

        public void VisitAssignmentExpression(
            SemanticModelAdapter model,
            Core.Walkers.VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results)
        {
            // Only property targets with at least one source declaration qualify, so properties
            // known only from metadata are never checked; the right-hand side is treated as the
            // single argument of a setter call.
            var propertySynbol = model.GetSymbol(node.Left);
            if (propertySynbol != null
                && propertySynbol.Kind == SymbolKind.Property
                && propertySynbol.DeclaringSyntaxReferences.Length > 0)
            {
                ApplyRuleInterprocedural(
                    model,
                    visitInfo,
                    node.Left,
                    new List<ExpressionSyntax>
                    {
                        node.Right
                    },
                    isProp: true);
            }
        }

        public void VisitInvocationExpression(
            SemanticModelAdapter model,
            Core.Walkers.VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results)
        {
            if (node.ArgumentList is null)
            {
                return;
            }

            // Every argument expression is checked in order; named arguments keep their written
            // position, not the parameter's.
            ApplyRuleInterprocedural(model, visitInfo, node, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList());
        }

        public void VisitObjectCreationExpression(
            SemanticModelAdapter model,
            Core.Walkers.VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node,
            AnalysisResults results)
        {
            if (node.ArgumentList is null)
            {
                return;
            }

            ApplyRuleInterprocedural(model, visitInfo, node, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList());
        }

        public void VisitElementAccessExpression(
            SemanticModelAdapter model,
            Core.Walkers.VisitInfo visitInfo,
            ElementAccessExpressionSyntax node,
            AnalysisResults results)
        {
            // In `a[i]` it is `a` that gets dereferenced, so the receiver is checked rather than
            // the whole element access.
            ApplyRule3149(model, visitInfo, node.Expression, results);
        }

        public void VisitMemberAccessExpression(
            SemanticModelAdapter model,
            Core.Walkers.VisitInfo visitInfo,
            MemberAccessExpressionSyntax node,
            AnalysisResults results)
        {
            // A member access that IsExtension recognizes is skipped, since calling an extension
            // method passes the receiver as an argument instead of dereferencing it.
            if (NullDerefRuleBase.IsExtension(model, visitInfo, node, out _))
            {
                return;
            }

            // A receiver that is itself an `as` expression, even inside parentheses, is not
            // reported by this path.
            if (node.Expression.SkipParenthesize().Kind() == SyntaxKind.AsExpression)
            {
                return;
            }

            ApplyRule3149(model, visitInfo, node.Expression, results);
        }

        /// <summary>
        /// Returns 4 to suppress, 2 when type tracking says the cast value is not or may not be the
        /// target type, and Level otherwise. asCastAnt is set only once an AsCast annotation
        /// reaches the final checks, so it is always set when the result is 2 or Level.
        /// </summary>
        private uint IsExcludes(
            SemanticModelAdapter model,
            ExpressionSyntax expression,
            ReferenceVirtualValue virtualValue,
            out VariableAnnotation<OriginType>? asCastAnt)
        {
            uint returnValue = 4;
            asCastAnt = null;

            // A value known to be non-null cannot fail a dereference, so it is suppressed before
            // any annotation is inspected.
            if (!virtualValue.IsNullOrPotentialNull)
            {
                return returnValue;
            }

            if (expression.IsInsideUnitTestMarked(model))
            {
                return returnValue;
            }

            if (NullDerefRuleBase.CheckConnectedVariablesException(virtualValue, expression, true))
            {
                return returnValue;
            }

            // Only origins recorded as coming from an `as` cast are considered; a nullable value
            // from any other source falls through to the final return of 4.
            IEnumerable<VariableAnnotation<OriginType>> originTypes = virtualValue.FindAnnotations(OriginType.AsCast);
            ExpressionSyntax rightExpression = expression.SkipParenthesize();

            foreach (VariableAnnotation<OriginType> originType in originTypes)
            {
                if (originType is null)
                {
                    continue;
                }

                if (originType.ValueAtSite is not ReferenceVirtualValue rv)
                {
                    continue;
                }

                // A cast site whose recorded value was already set and may be null is passed over,
                // and the next annotation is tried.
                if (rv.IsNullOrPotentialNull && rv.State == VirtualState.Set)
                {
                    continue;
                }

                // The cast counts only when it is a different node from the dereferenced
                // expression itself, which matches the `as` receiver skip in
                // VisitMemberAccessExpression.
                if (originType.Site is BinaryExpressionSyntax binaryStatement &&
                    binaryStatement != rightExpression)
                {
                    var rightSymbol = model.GetTypeSymbol(binaryStatement.Right);
                    // A cast target that is not a reference type (for example `x as int?`) does
                    // not qualify.
                    if (rightSymbol?.IsReferenceType != true)
                    {
                        continue;
                    }

                    var symbol = model.GetTypeSymbol(binaryStatement.Left);
                    if (symbol is null)
                    {
                        continue;
                    }

                    // ignoring case when left expression invocation expression and right value has same type
                    if (binaryStatement.Left.SkipParenthesize() is InvocationExpressionSyntax invocationExpression
                        && invocationExpression.Expression is MemberAccessExpressionSyntax memberAccess)
                    {
                        var rightType = model.GetTypeSymbol(memberAccess.Expression);
                        if (rightType.EqualsSymbol(rightSymbol))
                        {
                            continue;
                        }
                    }

                    // skip warning, if property or method is virtual or override and null value from original class
                    if (model.GetSymbol(binaryStatement.Left) is IMethodSymbol methodSymbol &&
                        (methodSymbol.IsVirtual || methodSymbol.IsOverride) &&
                        rv.State == VirtualState.Null)
                    {
                        continue;
                    }

                    // Casts involving generic type parameters are passed over, because their
                    // concrete types are not known here.
                    if (symbol.Kind != SymbolKind.TypeParameter &&
                        rightSymbol.Kind != SymbolKind.TypeParameter)
                    {
                        ClassDeclarationSyntax? @class = expression.FirstAncestorOrSelf<ClassDeclarationSyntax>();

                        // A typeof of the cast target, either in an attribute on the enclosing
                        // class or inside the cast operand, is treated as evidence that the type
                        // was checked, so the cast is passed over.
                        if ((@class?.AttributeLists.Any(x => CheckTypeOfExpression(model, x, rightSymbol))) == true ||
                            CheckTypeOfExpression(model, binaryStatement.Left, rightSymbol))
                        {
                            continue;
                        }

                        // Related source and target types pass over this cast; only when neither
                        // has a base class or interface the other shares does it go on.
                        if (TypeUtils.IsBaseClassOrInterfaceIntersect(symbol, rightSymbol))
                        {
                            continue;
                        }

                        var type = virtualValue.GetTypeInfo(rightSymbol);

                        // An operand of static type object is passed over; a cast from object
                        // gives no hint about the runtime type.
                        if (symbol.FullName() != typeof(object).FullName)
                        {
                            // Finds the property, method, constructor, delegate or local function
                            // that contains the cast, then moves up to its declaration so that a
                            // symbol can be read from it.
                            var upper = binaryStatement.FirstAncestorOrSelf<SyntaxNode>(x => x.Kind() 
                                            is SyntaxKind.PropertyDeclaration 
                                            or SyntaxKind.MethodDeclaration
                                            or SyntaxKind.ConstructorDeclaration
                                            or SyntaxKind.DelegateDeclaration
                                            or SyntaxKind.LocalFunctionStatement)
                                      .UpToDeclaration(x => true);

                            // Set before the equality checks below, so it stays set even when
                            // those checks return 4.
                            asCastAnt = originType;

                            var asCastSymbol = model.GetSymbol(upper);
                            var leftExpressionSymbol = model.GetSymbol(expression);

                            // When the dereferenced expression refers to the very method that
                            // contains the cast, the hit is suppressed; the next block does the
                            // same for properties.
                            if (asCastSymbol is IMethodSymbol asCastMethod && 
                                leftExpressionSymbol is IMethodSymbol leftMethod && 
                                asCastMethod.EqualMethodSymbol(leftMethod))
                            {
                                return returnValue;
                            }

                            if (asCastSymbol is IPropertySymbol asCastProperty && 
                                leftExpressionSymbol is IPropertySymbol leftProperty && 
                                asCastProperty.EqualPropertySymbol(leftProperty))
                            {
                                return returnValue;
                            }

                            // (a as XXX).YYY
                            if (type == ObjectTypeInfo.NotType
                                || type == ObjectTypeInfo.PossibleNot)
                            {
                                // A cast whose type tracking says "not" or "possibly not" the
                                // target type gets the lower level 2 instead of Level.
                                return 2;
                            }

                            return Level;
                        }
                    }
                }
            }

            // Reached when no AsCast annotation led to a decision, so the hit is suppressed.
            return returnValue;
        }

        private void ApplyRule3149(
            SemanticModelAdapter model,
            Core.Walkers.VisitInfo visitInfo,
            ExpressionSyntax expression,
            AnalysisResults results)
        {
            ReferenceVirtualValue? returnedValue = VirtualValuesUtils.GetReferenceVirtualValue(model,
                                                                                               visitInfo.ParentContainer,
                                                                                               expression,
                                                                                               true);
            // A value the analysis records as null-suppressed is never reported.
            if (returnedValue.IsNullSuppressedValue())
            {
                return;
            }

            uint prediction;
            VariableAnnotation<OriginType>? asCastAnt;

            prediction = IsExcludes(model, expression, returnedValue, out asCastAnt);

            // Any value above 3 is the suppression result of IsExcludes; 2 and 3 go on to be
            // reported with that level.
            if (prediction > 3)
            {
                return;
            }

            // Values annotated with DefaultNullValue are left out by this path.
            if (returnedValue.ContainsAnnotation(OriginType.DefaultNullValue))
            {
                return;
            }

            // Don't report if the expression appears more than once
            if (TargetNodes.Any(x => SyntaxNodeUtils.AreNodesTheSameVariable(
                    model,
                    x.SkipParenthesizeCastAndAs(),
                    expression,
                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways,
                    null,
                    null,
                    true)))
            {
                return;
            }

            // Recorded before reporting, so later receivers that resolve to the same variable are
            // skipped.
            TargetNodes.Add(expression);

            var message = string.Format(AnalyzerResources.V3149Message);
            var verboseMessage = string.Format(AnalyzerResources.V3149MessageVerbose, GetMaxName(expression));
            // Marks both the dereferenced expression and the `as` cast site; asCastAnt is set here
            // because IsExcludes returned 2 or 3.
            results.AppendError(
                this,
                AnalysisResults.GetPositionsOfNodes(expression, asCastAnt.Site),
                message,
                verboseMessage,
                prediction,
                null,
                "",
                new[] { "SEC-NULL" });
        }

        /// <summary>
        /// Shared by call, constructor and property-assignment checks; arguments is empty for a
        /// call like `F()`, and then nothing is done.
        /// </summary>
        private void ApplyRuleInterprocedural(
            SemanticModelAdapter model,
            Core.Walkers.VisitInfo visitInfo,
            ExpressionSyntax node,
            List<ExpressionSyntax> arguments,
            bool isProp = false)
        {
            if (arguments.Count == 0)
            {
                return;
            }

            if (node.IsInsideUnitTestMarked(model))
            {
                return;
            }

            // Built once for the call site and reused for every argument, so that each argument
            // sees the same virtual-value state.
            VirtualValuesContainer container = VirtualValuesFinder
                .Create(model, visitInfo, node)
                .GetVirtualValuesContainer(node);

            for (int p = 0; p < arguments.Count; p++)
            {
                // Property setters pass -1, which selects the property messages; calls pass a
                // 1-based position, so the first argument is 1.
                CheckArgument(model, visitInfo, arguments[p], node, container, isProp ? -1 : p + 1);
            }
        }

        private void CheckArgument(
            SemanticModelAdapter model,
            Core.Walkers.VisitInfo visitInfo,
            ExpressionSyntax argument,
            ExpressionSyntax invocation,
            VirtualValuesContainer container,
            int argNum)
        {
            // Only the first reference value is examined; when there is none, FindAnnotation is
            // not reached and the null check below returns.
            ReferenceVirtualValue? virtualValue = VirtualValuesUtils.GetAnnotatedValuesFromArgument
                (model, container, invocation, argument,
                    visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                .OfType<ReferenceVirtualValue>()
                .FirstOrDefault();

            // Looks for a recorded dereference of this argument, meaning the called code uses it
            // in a way that would fail on null; without one there is nothing to report.
            VariableAnnotation<UtilizationEventType>? dereference = virtualValue?.FindAnnotation(UtilizationEventType.Dereference, argument);

            if (dereference == null)
            {
                return;
            }

            var failureReason = dereference.ValueAtSite;

            if (failureReason is ReferenceVirtualValue rv && 
                rv.IsNullSuppressedValue())
            {
                return;
            }

            // The call node rather than the argument is passed, so the unit-test check and the
            // same-method comparison in IsExcludes use the called symbol and the call site.
            var prediction = IsExcludes(model, invocation, virtualValue, out var firstNullableValueAnnotation);

            if (prediction > 3)
            {
                return;
            }

            // Recorded so that a later direct dereference of the same variable, checked in
            // ApplyRule3149, is not reported a second time.
            TargetNodes.Add(argument);

            string message;
            string verboseMessage;

            if (argNum < 0)
            {
                message = string.Format(AnalyzerResources.V3149MessageProp);
                verboseMessage = string.Format(AnalyzerResources.V3149MessagePropVerbose, invocation.GetNormalizedText());
            }
            else
            {
                // For the second argument argNum is 2, and that number's ordinal form is put into
                // both messages.
                var ordinal = EnvironmentUtils.GetOrdinal((ulong)argNum);
                message = string.Format(AnalyzerResources.V3149MessageMethod, ordinal);
                verboseMessage = string.Format(AnalyzerResources.V3149MessageMethodVerbose, ordinal, argument.GetNormalizedText());
            }

            var results = visitInfo.Results;
            results.AppendError(
                this,
                AnalysisResults.GetPositionsOfNodes(argument, dereference.Site, firstNullableValueAnnotation.Site),
                message,
                verboseMessage,
                prediction,
                null,
                "",
                new[] { "SEC-NULL" });
        }

        /// <summary>
        /// A text shorter than maxLetters is returned as it is. Otherwise, for `a.b.c.LongName`,
        /// only the member name is kept, and a call keeps its callee, recursing until the text is
        /// short enough; other node kinds return the full text.
        /// </summary>
        private string GetMaxName(SyntaxNode node, int maxLetters = MaxLettersForSite)
        {
            string value = node.SkipParenthesizeCastAndAs().GetNormalizedText();
            if (value.Length < maxLetters)
            {
                return value;
            }

            if (node is MemberAccessExpressionSyntax memberAccessExpression)
            {
                return GetMaxName(memberAccessExpression.Name, maxLetters);
            }
            else if (node is InvocationExpressionSyntax invocationExpression)
            {
                return GetMaxName(invocationExpression.Expression, maxLetters);
            }
            return value;
        }

        /// <summary>
        /// Scans only the descendants of source, not source itself, and returns true as soon as a
        /// typeof names castTo.
        /// </summary>
        private bool CheckTypeOfExpression(SemanticModelAdapter model, SyntaxNode source, ITypeSymbol castTo)
        {
            var descendantNodes = source.DescendantNodes();

            foreach (var node in descendantNodes)
            {
                if (node is TypeOfExpressionSyntax typeOfExpression && 
                    model.GetTypeSymbol(typeOfExpression.Type).EqualsSymbol(castTo))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
