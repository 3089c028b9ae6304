/*
 * Reports integer division whose quotient is used where a float, double or decimal is expected,
 * since C# truncates the quotient before it is widened. For each divide expression, ApplyRuleV3041
 * first drops cases where both operands have one known value that divides exactly. It then
 * requires both operand types to be among eight integer types and finds the enclosing context that
 * consumes the result. If that context expects a real type, VisitBinaryExpression reports the
 * division's own type and the expected type, both filled in through out parameters.
 */
using System;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using Microsoft.CodeAnalysis.CSharp;
using System.Linq;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using MySyntaxKind = Microsoft.CodeAnalysis.CSharp.SyntaxKind;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3041CSharpRule: ISingleErrorCodeRule, IVisitBinaryExpressionRule
{
    public const string errorCode = "V3041";
    /// <summary>
    /// Starting severity level returned by Level; nothing shown here changes it.
    /// </summary>
    private const uint defaultLevel = 1;
    private uint level = defaultLevel;
    
    public AnalyzerType AnalyzerType => AnalyzerType.Cs;
    public string ErrorCode => errorCode;
    public uint Level => level;
    public uint CWEId => 682;

    /// <summary>
    /// Entry point for every binary expression; a report is added only when ApplyRuleV3041 returns
    /// true, and both type names are then non-empty.
    /// </summary>
    public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        BinaryExpressionSyntax node, AnalysisResults results)
    {
        if (ApplyRuleV3041(model, visitInfo, node, out var castedTypeStr, out var castToTypeStr))
        {
            results.AppendError(this, node,
                string.Format(AnalyzerResources.V3041Message, castedTypeStr, castToTypeStr),
                string.Format(AnalyzerResources.V3041VerboseMessage, node.GetNormalizedText(), castedTypeStr, castToTypeStr)
            );
        }
    }

    private bool ApplyRuleV3041(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, out string castedTypeStr, out string castToTypeStr)
    {
        // Both out values start empty so every early false return leaves them defined;
        // castToTypeStr is only filled by the final check of a true path.
        castedTypeStr = castToTypeStr = string.Empty;
        if (!node.IsKind(MySyntaxKind.DivideExpression))
        {
            return false;
        }
        
        // Computes the known-value information for the division, bounded by the walker's timeout
        // and cancellation token.
        var virtCont = VirtualValuesFinder
            .Create(model, visitInfo.ParentContainer, node,
                visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
            .GetVirtualValuesContainer(node);
        var leftVal = VirtualValuesUtils.GetIntegerVirtualValue(model, virtCont, node.Left);
        var rightVal = VirtualValuesUtils.GetIntegerVirtualValue(model, virtCont, node.Right);
        // Checked only when both operands have a known value set; otherwise the analysis continues
        // on types alone.
        if (leftVal.State == VirtualState.Set && rightVal.State == VirtualState.Set)
        {
            var leftRanges = leftVal.GetRanges();
            var rightRanges = rightVal.GetRanges();
            // Skips exact divisions of single constants: 10 / 5 gives one-point ranges with 10 % 5
            // == 0 and is dropped, while 10 / 4 leaves a remainder and goes on to the type checks.
            // A zero divisor never matches, so the modulo is not evaluated.
            if (rightRanges.Count == 1 && leftRanges.Count == 1 && rightRanges[0].High == rightRanges[0].Low && leftRanges[0].High == leftRanges[0].Low && rightRanges[0].High != 0 && leftRanges[0].High % rightRanges[0].High == 0)
            {
                return false;
            }
        }
        
        ITypeSymbol? exprType = null;
        // The type symbols of both operands; either one missing or not integral ends the check.
        var rightType = model.GetTypeSymbol(node.Left);
        var leftType = model.GetTypeSymbol(node.Right);

        if (rightType == null || leftType == null)
            return false;

        if ( !IsIntegerType(rightType) || !IsIntegerType(leftType))
            return false;
            
        // The division's own type becomes the first name in the message.
        if (!TryGetTypeName(model.GetTypeSymbol(node), out castedTypeStr))
            return false;

        // A left operand such as (int)x, where x is float, double or decimal, is not reported; an
        // unresolved inner type is also skipped.
        if (node.Left.IsKind(MySyntaxKind.CastExpression))
        {
            var castNode = node.Left as CastExpressionSyntax;
            var castType = model.GetTypeSymbol(castNode.Expression);
            if (castType == null || IsRealType(castType))
                return false;
        }

        // The context whose expected type decides the report. BracketedArgumentList is in the list
        // so a division inside an indexer argument stops there and returns false instead of
        // matching an outer declaration or assignment.
        var usageNode = node.UpToKind(
            MySyntaxKind.LocalDeclarationStatement,
            MySyntaxKind.BracketedArgumentList,
            MySyntaxKind.InvocationExpression,
            MySyntaxKind.PropertyDeclaration,
            MySyntaxKind.FieldDeclaration,
            MySyntaxKind.ReturnStatement,
            MySyntaxKind.LessThanExpression,
            MySyntaxKind.LessThanOrEqualExpression,
            MySyntaxKind.GreaterThanExpression,
            MySyntaxKind.GreaterThanOrEqualExpression,
            MySyntaxKind.EqualsExpression,
            MySyntaxKind.NotEqualsExpression,
            MySyntaxKind.AddAssignmentExpression,
            MySyntaxKind.SimpleAssignmentExpression,
            MySyntaxKind.MultiplyAssignmentExpression,
            MySyntaxKind.DivideAssignmentExpression,
            MySyntaxKind.SubtractAssignmentExpression,
            MySyntaxKind.AndAssignmentExpression,
            MySyntaxKind.OrAssignmentExpression);

        if (usageNode == null)
        {
            return false;
        }

        switch (usageNode.Kind())
        {
            // For a call, the expected type is the parameter at the same position as the argument
            // that holds the division.
            case MySyntaxKind.InvocationExpression:
                var argumentNode = node.UpToKind(MySyntaxKind.Argument) as ArgumentSyntax;
                if (argumentNode == null)
                    return false;

                var argumentListNode = argumentNode.Parent as ArgumentListSyntax;
                if (argumentListNode == null)
                    return false;

                var argNumberIndex = argumentListNode.Arguments.IndexOf(argumentNode);

                if (!(model.GetSymbol(argumentListNode.Parent) is IMethodSymbol symbol))
                    return false;

                // Calls whose argument count differs from the parameter count, as with omitted
                // optional arguments or expanded params arguments, are not checked, which also
                // keeps argNumberIndex within the parameter array.
                if (symbol.Parameters.Length != argumentListNode.Arguments.Count)
                    return false;

                var expectedParameter = symbol.Parameters.ElementAt(argNumberIndex);
                return IsRealType(expectedParameter.Type) && TryGetTypeName(expectedParameter.Type, out castToTypeStr);
            case MySyntaxKind.PropertyDeclaration:
                var propNode = usageNode as PropertyDeclarationSyntax;
                return TryGetTypeSymbol(model, propNode.Type, out exprType) && IsRealType(exprType) && TryGetTypeName(exprType, out castToTypeStr);
            case MySyntaxKind.FieldDeclaration:
                var fieldNode = usageNode as FieldDeclarationSyntax;
                return TryGetTypeSymbol(model, fieldNode.Declaration.Type, out exprType) && IsRealType(exprType) && TryGetTypeName(exprType, out castToTypeStr);
            case MySyntaxKind.LocalDeclarationStatement:
                var localVarNode = usageNode as LocalDeclarationStatementSyntax;
                return TryGetTypeSymbol(model, localVarNode.Declaration.Type, out exprType) && IsRealType(exprType) && TryGetTypeName(exprType, out castToTypeStr);
            // A return is judged by the declared type of the nearest method or property. If
            // neither is found, or no branch returns, the break leads to the final false.
            case MySyntaxKind.ReturnStatement:
                var retNode = usageNode.UpToKind(MySyntaxKind.MethodDeclaration, MySyntaxKind.PropertyDeclaration);
                if (retNode == null)
                    return false;

                if (retNode.IsKind(MySyntaxKind.MethodDeclaration))
                {
                    var methodNode = retNode as MethodDeclarationSyntax;
                    return TryGetTypeSymbol(model, methodNode.ReturnType, out exprType) && IsRealType(exprType) && TryGetTypeName(exprType, out castToTypeStr);
                }

                if (retNode.IsKind(MySyntaxKind.PropertyDeclaration))
                {
                    var propertyNode = retNode as PropertyDeclarationSyntax;
                    return TryGetTypeSymbol(model, propertyNode.Type, out exprType) && IsRealType(exprType) && TryGetTypeName(exprType, out castToTypeStr);
                }

                break;
            case MySyntaxKind.EqualsExpression:
            case MySyntaxKind.NotEqualsExpression:
            case MySyntaxKind.LessThanExpression:
            case MySyntaxKind.LessThanOrEqualExpression:
            case MySyntaxKind.GreaterThanExpression:
            case MySyntaxKind.GreaterThanOrEqualExpression:
                // In a comparison, the left side is tried first, then the right, each with
                // parentheses skipped. For example, in a / b < 0.5 the double literal supplies the
                // expected type.
                var usageBinaryExprSyntax = (BinaryExpressionSyntax) usageNode;
                var typeMatch = false;
                if (TryGetTypeSymbol(model, usageBinaryExprSyntax.Left.SkipParenthesize(), out exprType) &&
                    IsRealType(exprType))
                    typeMatch = true;
                else if (TryGetTypeSymbol(model, usageBinaryExprSyntax.Right.SkipParenthesize(), out exprType) &&
                         IsRealType(exprType))
                    typeMatch = true;

                if (!typeMatch)
                    return false;

                return TryGetTypeName(exprType, out castToTypeStr);
            case MySyntaxKind.SimpleAssignmentExpression:
            case MySyntaxKind.AddAssignmentExpression:
            case MySyntaxKind.SubtractAssignmentExpression:
            case MySyntaxKind.MultiplyAssignmentExpression:
            case MySyntaxKind.DivideAssignmentExpression:
            case MySyntaxKind.AndAssignmentExpression:
            case MySyntaxKind.OrAssignmentExpression:
                // For plain and compound assignments, the assigned target's type is the expected
                // type.
                return TryGetTypeSymbol(model, (usageNode as AssignmentExpressionSyntax).Left, out exprType) &&
                       IsRealType(exprType) &&
                       TryGetTypeName(exprType, out castToTypeStr);
            case MySyntaxKind.BracketedArgumentList:
            default:
                return false;
        }

        return false;
    }

    /// <summary>
    /// Returns false for a null node or an unresolved type, and leaves typeSmb null in both cases.
    /// </summary>
    private bool TryGetTypeSymbol(SemanticModelAdapter model, SyntaxNode node, out ITypeSymbol typeSmb)
    {
        typeSmb = null;
        if (node == null)
            return false;
        typeSmb = model.GetTypeSymbol(node);
        return typeSmb != null;
    }

    /// <summary>
    /// Only float, double and decimal count as real, matched by full type name.
    /// </summary>
    private bool IsRealType(ITypeSymbol exprType)
    {
        if (exprType == null)
            return false;
        var typeStr = exprType.FullName();
        return string.Equals(typeStr, typeof(float).FullName) || string.Equals(typeStr, typeof(decimal).FullName) ||
               string.Equals(typeStr, typeof(double).FullName);
    }

    /// <summary>
    /// Succeeds for any non-null symbol and takes the name from SymbolNameCache.
    /// </summary>
    private bool TryGetTypeName(ITypeSymbol exprType, out string typeName)
    {
        typeName = string.Empty;
        if (exprType == null)
            return false;

        typeName = SymbolNameCache.GetCachedSymbolString(exprType);
        return true;
    }

    /// <summary>
    /// The eight signed and unsigned 8-, 16-, 32- and 64-bit integer types, matched by full name;
    /// any other type, char included, makes the rule skip the division.
    /// </summary>
    private bool IsIntegerType(ITypeSymbol exprType)
    {
        if (exprType == null)
            return false;
        var typeStr = exprType.FullName();
        return string.Equals(typeStr, typeof(Int16).FullName) ||
               string.Equals(typeStr, typeof(Int32).FullName) ||
               string.Equals(typeStr, typeof(Int64).FullName) ||
               string.Equals(typeStr, typeof(UInt16).FullName) ||
               string.Equals(typeStr, typeof(UInt32).FullName) ||
               string.Equals(typeStr, typeof(UInt64).FullName) ||
               string.Equals(typeStr, typeof(Byte).FullName) ||
               string.Equals(typeStr, typeof(SByte).FullName);
    }
}
