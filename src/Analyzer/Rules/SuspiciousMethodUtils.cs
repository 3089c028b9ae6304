using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public static class SuspiciousMethodUtils
    {
        /// <summary>
        /// The expression has an enum type (a nullable enum counts too).
        /// </summary>
        public static bool IsEnum(ExpressionSyntax node, SemanticModelAdapter model)
        {
            var type = model.GetTypeSymbol(node);
            if (type is INamedTypeSymbol { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T } nullable)
                type = nullable.TypeArguments[0];
            return type?.TypeKind == TypeKind.Enum;
        }
    }
}
