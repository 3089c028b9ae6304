/*
 * Reports Enum.HasFlag calls whose single argument is known to be zero. The call's shape is
 * checked first: a member access with one argument, resolving to HasFlag declared on System.Enum.
 * Then the argument's integer virtual value is computed and checked to be exactly zero.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Core.VirtualValues;

using EvbenorReportsLibrary.AnalyzerReport.Enums;

using BelraVex.ObmeRix.Analyzer.Rules.Base;

using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3180CSharpRule : IVisitInvocationExpressionRule, IRule, ISingleErrorCodeRule, IRuleInfo
    {
        public const string errorCode = "V3180";
        public string ErrorCode => errorCode;
        
        public uint Level => 1;

        /// <value>
        /// https://cwe.mitre.org/data/definitions/687.html
        /// </value>
        public uint CWEId => 687;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            // Only the receiver.HasFlag(argument) form is examined.
            if (node.Expression is not MemberAccessExpressionSyntax member)
                return;

            SeparatedSyntaxList<ArgumentSyntax> arguments = node.ArgumentList.Arguments;
            if (arguments.Count != 1)
                return;
            
            ISymbol? symbol = model.GetSymbol(member);
            // The symbol is matched by its containing type being System.Enum and its name, so any
            // overload resolved there qualifies.
            if (symbol?.ContainingType?.SpecialType != SpecialType.System_Enum || !string.Equals(symbol.Name, "HasFlag"))
                return;
            
            arguments = node.ArgumentList.Arguments;
            var argument = arguments[0].Expression;
            
            IntegerVirtualValue? argumentValue = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
            // Values that may be nonzero, or whose state is not Set, produce no warning.
            if (!IsEqualToZero(argumentValue))
                return;

            results.AppendError(this, node, 
                                AnalyzerResources.V3180Message, 
                                string.Format(AnalyzerResources.V3180MessageVerbose, argument.GetNormalizedText()), verbMsgFormatString: AnalyzerResources.V3180MessageVerbose);
        }
        private bool IsEqualToZero(IntegerVirtualValue? val) 
        {
            // Unknown or unset values are never treated as zero.
            if (val!.State != VirtualState.Set)
                return false;
            var ranges = val.GetRanges();
            // A single range [0,0] means zero for certain. A range such as [0,1], or several
            // ranges, returns false.
            return ranges.Count == 1 && ranges[0].Low == 0 && ranges[0].High == 0;
        }
    }
}
