/*
 * Reports a comparison of an annotated method's integer result against the constant -1 or 0 when
 * the method's annotated minimum return value is 0. A binary expression is examined only when
 * exactly one operand is a constant. If the other operand is a call, an == or != against -1 is
 * checked directly. Otherwise the operand's value is traced back to the calls that produced it,
 * and the check runs only when the virtual-value evaluator rules the comparison false.
 * CheckMethodAndAppendError applies the method-level test and writes the report.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;
using System.Numerics;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using Microsoft.CodeAnalysis;

#nullable enable

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3225CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule
    {
        public static readonly string errorCode = "V3225";
        public string ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        private uint _level = 1;

        public uint Level
        {
            get
            {
                return _level;
            }
        }

        public uint CWEId => 253u;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        /// <summary>
        /// Constants the rule reacts to; a constant operand whose integer value is outside this set
        /// ends the visit.
        /// </summary>
        private HashSet<BigInteger> _possibleReturnValues = new() { -1, 0 };

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
        {
            var leftNode = node.Left as BinaryExpressionSyntax;
            var rightNode = node.Right as BinaryExpressionSyntax;

            // For example, `f() + 1 == -1` is skipped here because its left side is itself a
            // binary expression.
            if (leftNode is not null || rightNode is not null)
            {
                return;
            }

            var leftNodeValue = model.GetConstantValue(node.Left);
            var rightNodeValue = model.GetConstantValue(node.Right);
            object? constValue = null;
            ExpressionSyntax? otherNode = null;

            // With two constants there is no call result to inspect.
            if (leftNodeValue.HasValue && rightNodeValue.HasValue)
            {
                return;
            }

            if (leftNodeValue.HasValue && !rightNodeValue.HasValue)
            {
                constValue = leftNodeValue.Value;
                otherNode = node.Right;
            }
            else if (!leftNodeValue.HasValue && rightNodeValue.HasValue)
            {
                constValue = rightNodeValue.Value;
                otherNode = node.Left;
            }

            var nullableValue = TypeUtils.ConvertToInteger(constValue);

            // For example, `f() != -1` yields -1, which is in the set and continues; `f() > 1`
            // yields 1 and returns here.
            if (!nullableValue.HasValue || !_possibleReturnValues.Contains(nullableValue.Value))
            {
                return;
            }

            if (otherNode is InvocationExpressionSyntax invocation)
            {
                // A direct call is judged only for == or != against -1, so `f() == 0` or `f() <
                // -1` stops here.
                if ((!node.IsKind(SyntaxKind.EqualsExpression) && !node.IsKind(SyntaxKind.NotEqualsExpression)) ||
                    nullableValue != -1)
                {
                    return;
                }
                CheckMethodAndAppendError(model, invocation, results);
                return;
            }

            // For a non-call operand such as a local holding a call result, each origin of its
            // value must lead to an annotated invocation, and one origin that does not ends the
            // visit. When several origins qualify, the invocation from the last one is kept. With
            // no origins, invocationExpression stays null and CheckMethodAndAppendError reports
            // nothing.
            var argumentVirtualValue = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, otherNode);
            InvocationExpressionSyntax? invocationExpression = null;

            foreach (var originAnnotation in argumentVirtualValue.FindAnnotations(OriginType.Value))
            {
                if (!RelatedIntegerValueFromInvocation(model, originAnnotation, out invocationExpression))
                {
                    return;
                }
            }

            var valuesContainer = VirtualValuesFinder.Create(model, visitInfo, node)
                .GetVirtualValuesContainer(node);
            var relation = new BooleanVirtualValuesEvaluator(model, node, valuesContainer);
            var result = relation.Evaluate();

            // Any result other than false ends the visit.
            if (result != false)
            {
                return;
            }

            // Passing the operand makes the report cover both the variable and the call that
            // produced its value.
            CheckMethodAndAppendError(model, invocationExpression, results, otherNode);
        }

        /// <summary>
        /// Both paths of VisitBinaryExpression report through here. A report needs a non-null
        /// invocation, a method annotation with PossibleWrongExpectedReturnValue set, and an
        /// annotated minimum return value of exactly 0.
        /// </summary>
        public void CheckMethodAndAppendError(SemanticModelAdapter model, InvocationExpressionSyntax? invocation, AnalysisResults results, SyntaxNode? variableNode = null)
        {
            if (invocation is null)
            {
                return;
            }

            // An abstract target raises the rule's stored level to 3. The level is set again for
            // each checked call, so it does not carry over to later reports by this instance.
            _level = 1;
            if (model.GetSymbol(invocation)?.IsAbstract ?? false)
            {
                _level = 3;
            }

            var annotation = model.GetMethodAnnotation(invocation);

            if (annotation is null)
            {
                return;
            }

            if (!annotation.PossibleWrongExpectedReturnValue)
            {
                return;
            }

            // The first test rejects a missing minimum and the second rejects any minimum other
            // than 0, such as -1.
            if (annotation?.ReturnValue?.MinValue?.Item1 == null ||
                annotation.ReturnValue?.MinValue?.Item1 != 0)
            {
                return;
            }

            var str = string.Format(AnalyzerResources.V3225MessageVerbose,
                    invocation.GetMethodName());

            var nodes = variableNode is not null ? new List<SyntaxNode> { variableNode, invocation } : new List<SyntaxNode> { invocation };

            results.AppendError(this, nodes, AnalyzerResources.V3225Message, str);
        }

        /// <summary>
        /// Sets invocationExpression and returns true only when the origin node is a call, a
        /// declarator initialized by a call, or an assignment whose right side is a call, and that
        /// call has a method annotation. Otherwise it returns false with the out value null.
        /// </summary>
        private bool RelatedIntegerValueFromInvocation(SemanticModelAdapter model, IVariableAnnotation annotation, out InvocationExpressionSyntax? invocationExpression)
        {
            invocationExpression = null;

            if (annotation?.OriginatingNode == null)
            {
                return false;
            }

            InvocationExpressionSyntax? expression = null;


            if (annotation.OriginatingNode is InvocationExpressionSyntax)
            {
                expression = annotation.OriginatingNode as InvocationExpressionSyntax;
            }

            if (annotation.OriginatingNode is VariableDeclaratorSyntax variableDeclarator)
            {
                if (variableDeclarator?.Initializer?.Value is InvocationExpressionSyntax decl)
                {
                    expression = variableDeclarator?.Initializer?.Value as InvocationExpressionSyntax;
                }
            }

            var assignment = annotation.OriginatingNode as AssignmentExpressionSyntax;

            if (assignment != null &&
                assignment.Right is InvocationExpressionSyntax)
            {
                expression = assignment.Right as InvocationExpressionSyntax;
            }

            if (expression != null &&
                model.GetMethodAnnotation(expression) != null)
            {
                invocationExpression = expression;

                return true;
            }

            return false;
        }
    }
}
