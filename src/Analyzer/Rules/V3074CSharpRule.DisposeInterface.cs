using System.Linq;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public partial class V3074CSharpRule
    {
        /// <summary>
        /// True when the type itself lists the disposal interface among its declared interfaces;
        /// one inherited from a base type does not count here.
        /// </summary>
        private static bool ImplementsDisposeDirectly(ITypeSymbol typeSymbol)
        {
            return typeSymbol.Interfaces.Any(i => i.SpecialType == SpecialType.System_IDisposable);
        }
    }
}
