using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Exceptions shared by the rules on conditions that are always true or false (V3022, V3063,
    /// V3158).
    /// </summary>
    public static class ConditionalRuleUtils
    {
        /// <summary>
        /// A constant condition is expected, and not reported, when it is built on a constant
        /// variable: its value is a setting of the program, not a slip. Nor is one built on a value
        /// that the engine holds not null although it may be the default null of a call such as
        /// FirstOrDefault (its null state is not reported, as with V3080).
        /// </summary>
        public static bool CheckExceptionForV3022And3063(bool? result, ExpressionSyntax condition,
                                                         VirtualValuesContainer container, SemanticModelAdapter model)
        {
            return result.HasValue && (IsConstVarUsedInBinaryExpression(condition, model, isStatic: false)
                || container != null && condition.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>().Any(identifier =>
                    VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, identifier)?.Value
                        .ContainsAnnotation(OriginType.DefaultNullValue) == true));
        }

        /// <summary>
        /// The expression reads a const field or const local; with isStatic, a static readonly
        /// field counts as such a constant too.
        /// </summary>
        public static bool IsConstVarUsedInBinaryExpression(ExpressionSyntax expression, SemanticModelAdapter model,
                                                            bool isStatic = true, VisitInfoContainer container = null)
        {
            if (expression == null)
                return false;

            return expression.DescendantNodesAndSelf()
                             .OfType<IdentifierNameSyntax>()
                             .Select(identifier => model.GetSymbol(identifier))
                             .Any(symbol => symbol is ILocalSymbol { IsConst: true }
                                         || symbol is IFieldSymbol { IsConst: true }
                                         || (isStatic && symbol is IFieldSymbol { IsStatic: true, IsReadOnly: true }));
        }
    }
}
