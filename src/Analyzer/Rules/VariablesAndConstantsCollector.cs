/*
 * Sorts each name and literal met while walking an expression. A non-constant local, a parameter,
 * a non-constant field or a property goes to Variables, once, with its special type. The value of
 * a constant local or field, and of each non-null literal, goes to Constants, where repeats are
 * kept.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Collects the distinct variables (locals, parameters, non-constant fields and properties)
    /// that an expression reads, with their types, and the values of the constants (literals and
    /// constant names) in it.
    /// </summary>
    public class VariablesAndConstantsCollector : CSharpSyntaxWalker
    {
        public class CollectedVariable
        {
            public ISymbol Symbol { get; set; }
            public SpecialType Type { get; set; }
        }

        private readonly SemanticModelAdapter _model;
        /// <summary>
        /// Symbols are compared with Roslyn's default comparer, so "x + 1 + 1" gives one variable
        /// but two constants 1.
        /// </summary>
        private readonly HashSet<ISymbol> _seen = new HashSet<ISymbol>(SymbolEqualityComparer.Default);

        public VariablesAndConstantsCollector(SemanticModelAdapter model, SyntaxNode root)
        {
            _model = model;
        }

        public List<CollectedVariable> Variables { get; } = new List<CollectedVariable>();

        public List<object> Constants { get; } = new List<object>();

        public override void VisitLiteralExpression(LiteralExpressionSyntax node)
        {
            // The null literal has a null token value and is left out.
            if (node.Token.Value != null)
                Constants.Add(node.Token.Value);
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            var symbol = _model.GetSymbol(node);
            ITypeSymbol type = symbol switch
            {
                ILocalSymbol { IsConst: false } local => local.Type,
                IParameterSymbol parameter => parameter.Type,
                IFieldSymbol { IsConst: false } field => field.Type,
                IPropertySymbol property => property.Type,
                _ => null
            };

            // A variable seen before fails the Add and matches neither const branch, so it adds
            // nothing. A type that is not a special type is stored as SpecialType.None.
            if (type != null && _seen.Add(symbol))
                Variables.Add(new CollectedVariable { Symbol = symbol, Type = type.SpecialType });
            else if (symbol is ILocalSymbol { IsConst: true, HasConstantValue: true } constLocal)
                Constants.Add(constLocal.ConstantValue);
            else if (symbol is IFieldSymbol { IsConst: true, HasConstantValue: true } constField)
                Constants.Add(constField.ConstantValue);
        }
    }
}
