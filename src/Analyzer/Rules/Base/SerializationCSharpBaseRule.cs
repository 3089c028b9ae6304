using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    /// <summary>
    /// Base of the serialization rules: TryGetBaseInfo loads the visited type (typeSmb), its
    /// members (typeMembers) and the level of the coming warning, which the checks then read.
    /// </summary>
    public abstract class SerializationCSharpBaseRule : ISingleErrorCodeRule
    {
        protected const string SerializableAttributeName = "System.SerializableAttribute";
        protected const string IXmlSerializableName = "System.Xml.Serialization.IXmlSerializable";

        protected INamedTypeSymbol typeSmb;
        protected List<ISymbol> typeMembers;
        protected uint level;

        public abstract string ErrorCode { get; }
        public abstract uint CWEId { get; }
        public virtual uint Level => level;
        public virtual AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// The rule's switches from the rules config; IncludeBaseTypes reads its switch of that
        /// name (off when absent).
        /// </summary>
        public ImmutableDictionary<string, bool> Config { get; set; } = ImmutableDictionary<string, bool>.Empty;

        /// <summary>
        /// Whether a serializable contract inherited from a base type counts as the type's own.
        /// </summary>
        protected bool IncludeBaseTypes => Config != null && Config.TryGetValue(nameof(IncludeBaseTypes), out bool include) && include;

        protected bool TryGetBaseInfo(SemanticModelAdapter model, TypeDeclarationSyntax typeDecl, uint level)
        {
            typeSmb = null;
            typeMembers = null;
            this.level = level;

            if (typeDecl == null || model.GetSymbol(typeDecl) is not INamedTypeSymbol symbol)
                return false;

            typeSmb = symbol;
            typeMembers = symbol.GetMembers().ToList();
            return true;
        }

        /// <summary>
        /// The visited type implements ISerializable: itself, or also through its bases when
        /// implicitlyCheckBase is set.
        /// </summary>
        protected bool ImplementISerializable(bool implicitlyCheckBase)
        {
            return typeSmb.IsImplementInterface(SerializationMembersUtils.ISerializableName, implicitlyCheckBase);
        }

        /// <summary>
        /// The declaration's own base list names ISerializable or an interface derived from it.
        /// </summary>
        protected static bool IsTypeDeclImplementISerializable(SemanticModelAdapter model, TypeDeclarationSyntax typeDecl)
        {
            if (typeDecl.BaseList == null)
                return false;

            return typeDecl.BaseList.Types.Any(baseType =>
                model.GetTypeSymbol(baseType.Type) is ITypeSymbol type
                && type.TypeKind == TypeKind.Interface
                && (SerializationUtils.GetFullName(type) == SerializationMembersUtils.ISerializableName
                    || type.IsImplementInterface(SerializationMembersUtils.ISerializableName, true)));
        }

        /// <summary>
        /// An attribute of the declaration itself resolves to the attribute class of that name.
        /// </summary>
        protected static bool IsTypeDeclImplementAttribute(SemanticModelAdapter model, TypeDeclarationSyntax typeDecl, string attributeName)
        {
            return typeDecl.AttributeLists
                           .SelectMany(list => list.Attributes)
                           .Any(attribute => model.GetSymbol(attribute) is IMethodSymbol constructor
                                          && SerializationUtils.GetFullName(constructor.ContainingType) == attributeName);
        }

        protected static bool IsMarkedAttribute(ISymbol symbol, string attributeName)
        {
            return symbol != null && SerializationUtils.HasAttribute(symbol, attributeName);
        }

        protected static List<IMethodSymbol> GetCtors(IEnumerable<ISymbol> members) => members.GetCtors();
    }
}
