/*
 * Reports null checks made with `?.`, `??`, `??=`, `is null`, `is not null` or a same-type `is` on
 * serialized Inspector fields whose type is a UnityEngine.Object, but only inside classes derived
 * from MonoBehaviour or ScriptableObject in files that import a Unity namespace. The visitor
 * methods only pick the operand of each operator and pass it to ApplyRule, which runs the filters
 * and reports. ApplyRule relies on two pieces of state. `_isUnityCode` must be set by a using
 * directive before the class is visited. The inspector stack must be pushed by
 * VisitClassDeclaration for the enclosing class.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityUtls = BelraVex.ObmeRix.Core.Utils.UnityUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules {
    public class V3216CSharpRule : ISingleErrorCodeRule, IVisitUsingDirectiveRule, IVisitConditionalAccessExpressionRule, IVisitBinaryExpressionRule
        , IVisitAssignmentExpressionRule, IVisitIsPatternExpressionRule, IVisitClassDeclarationRule {
        public const string errorCode = "V3216";
        public string ErrorCode => errorCode;
        public uint Level => 2;
        public uint CWEId => 754;
        public AnalyzerType AnalyzerType => AnalyzerType.Unity;

        /// <summary>
        /// Set to true by the first using directive that names a Unity namespace, and never reset
        /// in this class. Until it is set, every visitor does nothing.
        /// </summary>
        private bool _isUnityCode;

        public void VisitUsingDirective(SemanticModelAdapter model, VisitInfo visitInfo, UsingDirectiveSyntax node, AnalysisResults results) {
            if (!_isUnityCode &&
                model.TryGetSymbol(node.Name, out INamespaceSymbol symbol) &&
                UnityUtls.IsUnityNamespace(symbol)) {
                _isUnityCode = true;
            }
        }

        /// <summary>
        /// A field is not reported when its type, or any base type of it, has one of these full
        /// names.
        /// </summary>
        string[] _exceptionTypes = {
            "UnityEngine.MonoBehaviour",
            "UnityEngine.ScriptableObject"
        };

        /// <summary>
        /// Seeded with one false entry so that Peek in ApplyRule has a value outside any class,
        /// where nothing is reported.
        /// </summary>
        private Stack<bool> _classFieldsCanBeDisplayedInInspector = new Stack<bool>(
            new bool[] {
                false
            }
        );

        /// <summary>
        /// The early return happens before any push and before the handler is subscribed, so pushes
        /// and pops stay balanced. A nested class pushes its own value, and the outer value returns
        /// when the inner class's visit ends.
        /// </summary>
        public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results) {
            if(!_isUnityCode || !model.TryGetSymbol(node, out INamedTypeSymbol symbol)) {
                return;
            }
            if(TypeUtils.IsEqualOrBaseType("UnityEngine.MonoBehaviour", symbol) || TypeUtils.IsEqualOrBaseType("UnityEngine.ScriptableObject", symbol)) {
                _classFieldsCanBeDisplayedInInspector.Push(true);
            } else {
                _classFieldsCanBeDisplayedInInspector.Push(false);
            }

            visitInfo.AfterNodeVisit += AfterClassVisited;

            // The handler unsubscribes before popping, so each class pops exactly once.
            void AfterClassVisited(object? sender, AfterBlockVisitEventArgs e) {
                visitInfo.AfterNodeVisit -= AfterClassVisited;
                _classFieldsCanBeDisplayedInInspector.Pop();
            }
        }

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results) {
            // Only `??=` is handled here. Plain `=` and compound assignments are ignored.
            if(!node.IsKind(SyntaxKind.CoalesceAssignmentExpression)) {
                return;
            }
            ExpressionSyntax left = node.Left.SkipParenthesizeCastAndAs();
            ApplyRule(node, left, model, visitInfo, results);
        }

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results) {
            if(node.IsKind(SyntaxKind.CoalesceExpression)) {
                ExpressionSyntax left = node.Left.SkipParenthesizeCastAndAs();
                ApplyRule(node, left, model, visitInfo, results);
            } else if (node.IsKind(SyntaxKind.IsExpression) ) {
                var lType = model.GetTypeSymbol(node.Left);
                var rType = model.GetTypeSymbol(node.Right);
                if(lType == rType) {
                    ExpressionSyntax left = node.Left.SkipParenthesizeCastAndAs();
                    ApplyRule(node, left, model, visitInfo, results);
                }
            }

        }

        public void VisitConditionalAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, ConditionalAccessExpressionSyntax node, AnalysisResults results) {
            ExpressionSyntax operand = node.Expression.SkipParenthesizeCastAndAs();
            ApplyRule(node, operand, model, visitInfo, results);
        }

        public void VisitIsPatternExpression(SemanticModelAdapter model, VisitInfo visitInfo, IsPatternExpressionSyntax node, AnalysisResults results) {
            var pattern = node.Pattern;
            // A single `not` is unwrapped so that `is not null` is treated like `is null`. Any
            // other pattern is ignored.
            if (pattern is UnaryPatternSyntax unaryPattern && unaryPattern.IsKind(SyntaxKind.NotPattern)) {
                pattern = unaryPattern.Pattern;
            }
            if(pattern is ConstantPatternSyntax constantPattern && constantPattern.Expression.IsKind(SyntaxKind.NullLiteralExpression)){
                ExpressionSyntax left = node.Expression.SkipParenthesizeCastAndAs();
                ApplyRule(node, left, model, visitInfo, results);
            }
        }

        /// <summary>
        /// checkNode is the whole operator expression and is used for positions and the message.
        /// checkedNode is the operand whose field is examined.
        /// </summary>
        private void ApplyRule(ExpressionSyntax checkNode, ExpressionSyntax checkedNode, SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results) {
            if (!_isUnityCode || !_classFieldsCanBeDisplayedInInspector.Peek()) return;
            // For an operand such as `a?.b`, this descends to the member binding `.b`, so the
            // field tested is the last one in the chain.
            while (checkedNode is ConditionalAccessExpressionSyntax conditionalAccess) {
                checkedNode = conditionalAccess.WhenNotNull;
            }
            if(!model.TryGetSymbol(checkedNode, out IFieldSymbol fieldSymbol)) return;
            if(!UnityUtls.IsUnityEngineObject(fieldSymbol.Type) || fieldSymbol.Type.GetAllBaseTypesAndSelf().Any(t => _exceptionTypes.Contains(t.FullName()))) {
                return;
            }
            if (!CanBeDisplayedInInspector(checkedNode, model)) return;
            DeclarationInfo declarationInfo = DeclarationInfoUtils.GetInfoOfContainingDeclaration(checkedNode, model);
            // The check is skipped if the field has a recorded potential reassignment that ends
            // before the operator starts.
            if (declarationInfo.ChangePositionsOfDependencies.ContainsKey(fieldSymbol) &&
                declarationInfo.ChangePositionsOfDependencies[fieldSymbol].Any(item =>
                    (item.Item3 & ValueChangeFlags.PotentialReassignment) != 0 && item.Item1.Span.End < checkNode.Span.Start)) {
                return;
            }
            // Walks outward along the access chain, starting from the checked field. For
            // `holder.data.target`, it checks target, then data, then holder. Every field on the
            // way must be non-static, declared in source, public or marked [SerializeField], and
            // not marked [HideInInspector].
            bool CanBeDisplayedInInspector(ExpressionSyntax expression, SemanticModelAdapter m) {
                ExpressionSyntax currentNode = expression;
                var conditionalAccessAncestors = expression.Ancestors(true).OfType<ConditionalAccessExpressionSyntax>();
                Queue<ConditionalAccessExpressionSyntax> conditionalAccessParents = new(conditionalAccessAncestors);

                while (true) {

                    if(!m.TryGetSymbol(currentNode, out IFieldSymbol fieldSymbol)) return false;
                    if(fieldSymbol.IsStatic) return false;
                    if(fieldSymbol.DeclaringSyntaxReferences.Length == 0) return false;
                    //Checking subsequent fields specifically to be serializable
                    if (currentNode != expression ) {
                        // An outer field whose type is a Component ends the walk with success. Any
                        // other outer field needs a type marked [Serializable].
                        if(fieldSymbol.Type != null && TypeUtils.IsEqualOrBaseType("UnityEngine.Component", fieldSymbol.Type)) {
                            break;
                        } else if(fieldSymbol.Type == null || !fieldSymbol.Type.GetAttributes().Any(atr => atr.AttributeClass.FullName() == "System.SerializableAttribute")) {
                            return false;
                        }
                    }
                    //Checking that the field is serialized by Unity and not hidden in the Inspector
                    var fieldAttributes = fieldSymbol.GetAttributes();
                    if(fieldSymbol.DeclaredAccessibility != Accessibility.Public && !fieldAttributes.Any(atr => atr.AttributeClass.FullName() == "UnityEngine.SerializeField")) return false;

                    if(fieldAttributes.Any(atr => atr.AttributeClass.FullName() == "UnityEngine.HideInInspector")) return false;

                    // A member binding has no receiver of its own, so the receiver comes from the
                    // enclosing conditional access ancestors. These are dequeued innermost first,
                    // skipping any whose expression is the current node itself.
                    if (currentNode is MemberBindingExpressionSyntax) {

                        ExpressionSyntax variableAccess = null;
                        bool skipConditionalAccessAncestors = false;
                        do {
                            if(!conditionalAccessParents.Any()) {
                                skipConditionalAccessAncestors = true;
                                break;
                            }
                            variableAccess = conditionalAccessParents
                                .Dequeue()
                                .Expression
                                .SkipParenthesizeCastAndAs();

                        }
                        while (variableAccess == currentNode);
                        // When no enclosing conditional access is left, the chain is considered
                        // fully checked.
                        if (skipConditionalAccessAncestors) break;

                        currentNode = variableAccess;
                    } else if (currentNode is MemberAccessExpressionSyntax memberAccess) {
                        currentNode = memberAccess.Expression.SkipParenthesizeCastAndAs();
                    } else {
                        break;
                    }
                }
                return true;
            }

            // If any reference to the field outside the operand is written, either as the left
            // side of a simple assignment or as a ref/out argument, nothing is reported.
            var callers = BelraVex.ObmeRix.Rules.RulesUtils.CallersFindingUtils.GetCallers(checkedNode, model);

            foreach(var callerRef in callers) {
                var callerNode = callerRef.GetSyntax();
                if(!checkedNode.Contains(callerNode)) {
                    SyntaxNode previousNode = callerNode;
                    SyntaxNode currentNode = callerNode;
                    // Climbing parents stops at a member access where the reference is not the
                    // accessed name, or at a conditional access, because there the field is only
                    // being read.
                    while(previousNode is ExpressionSyntax) {
                        if(currentNode is MemberAccessExpressionSyntax mAccess && mAccess.Name != previousNode || currentNode is ConditionalAccessExpressionSyntax) {
                            break;
                        }
                        if(currentNode is AssignmentExpressionSyntax assignment && assignment.IsKind(SyntaxKind.SimpleAssignmentExpression) && assignment.Left == previousNode) {
                            return;
                        }
                        if(currentNode is ArgumentSyntax argument && (argument.RefKindKeyword.IsKind(SyntaxKind.RefKeyword) || argument.RefKindKeyword.IsKind(SyntaxKind.OutKeyword))){
                            return;
                        }
                        previousNode = currentNode;
                        currentNode = currentNode.Parent;
                    }
                }
            }
            // The report is suppressed whenever the value analysis gives the field a definite
            // nullness.
            var vValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, checkedNode, true);

            if (vValue?.IsNull != null) return;

            // Both `is` forms, the type test and the null pattern, fall into the default arm.
            string operatorString = checkNode.Kind() switch {
                SyntaxKind.ConditionalAccessExpression => "?.",
                SyntaxKind.CoalesceAssignmentExpression => "??=",
                SyntaxKind.CoalesceExpression => "??",
                _ => "is"
            };


            string variableName = fieldSymbol.Name;

            // The short message names only the operator. The verbose one also names the field.
            string message = string.Format(AnalyzerResources.V3216Message, operatorString);
            string messageEx = string.Format(AnalyzerResources.V3216MessageVerbose, variableName, operatorString);
            results.AppendError(this, checkNode, message, messageEx, verbMsgFormatString: AnalyzerResources.V3216MessageVerbose);
        }
    }
}
