/*
 * Flags a switch statement whose governing expression is found to have a single known value, while
 * literals and null constants are left alone. VisitSwitchStatement passes the expression to
 * ApplyRuleV3136 and, on true, reports the whole switch with a message that takes no arguments.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;


namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3136CSharpRule : ISingleErrorCodeRule, IVisitSwitchStatementRule
{
    public const string errorCode = "V3136";

    public const uint DefaultLevel = 2U;

    public uint Level { get; private set; } = DefaultLevel;
    public AnalyzerType AnalyzerType => AnalyzerType.Cs;
    public string ErrorCode => errorCode;
    public uint CWEId => 691;


    void IVisitSwitchStatementRule.VisitSwitchStatement(SemanticModelAdapter model, VisitInfo visitInfo, SwitchStatementSyntax node, AnalysisResults results)
    {
        if (ApplyRuleV3136(model, visitInfo, node.Expression, results))
        {
            results.AppendError(this, node, string.Format(AnalyzerResources.V3136Message));
        }
    }

    /// <summary>
    /// Checks run in order: compile-time constant first, then the integer, string and boolean
    /// virtual values tracked within visitInfo.ParentContainer.
    /// </summary>
    private bool ApplyRuleV3136(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node, AnalysisResults results)
    {
        if (node == null)
        {
            return false;
        }

        var symbol = visitInfo.Model.GetSymbol(node);

        var constantValue = model.GetConstantValue(node);

        // && binds tighter than ||, so this rejects either a null constant or any literal: switch
        // (5) is not reported, but switch (Mode) with const int Mode = 5 is reported by the next
        // check.
        if (constantValue.HasValue && constantValue.Value == null || node.IsLiteral())
        {
            return false;
        }

        if (constantValue.HasValue)
        {
            return true;
        }

        // Without a type, the virtual-value lookups below are not attempted.
        var typeSymbol = model.GetTypeSymbol(node);

        if (typeSymbol == null)
        {
            return false;
        }

        if (VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, node, default).IsConstant)
        {
            return true;
        }

        // A string counts as fixed when exactly one possible value is tracked.
        if (VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, node, default).Values.Count() == 1)
        {
            return true;
        }

        // Any boolean state other than Unknown means the value is known.
        if (VirtualValuesUtils.GetBooleanVirtualValue(model, visitInfo.ParentContainer, node).State != VirtualState.Unknown)
        {
            return true;
        }

        return false;
    }
}
