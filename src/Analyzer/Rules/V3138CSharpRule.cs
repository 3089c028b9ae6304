/*
 * Reports ordinary string literals that contain brace-enclosed fragments which parse as C#
 * interpolation holes naming symbols in scope at the literal. VisitLiteralExpression skips
 * non-string literals and attribute arguments, and takes at most three brace fragments from
 * GetBracesExpressions. It parses each fragment as an interpolated-string hole with
 * TryBuildSyntaxTreeAndGetNodesOfType, then checks the identifiers against the semantic model with
 * IsVariableWithNameExist. The first fragment that passes produces a single error naming its first
 * identifier, and the visit ends.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Text.RegularExpressions;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3138CSharpRule :
	ISingleErrorCodeRule,
	IVisitLiteralExpressionRule
{
	private static char[] CurlyBraces = ['{', '}'];
	public const string errorCode = "V3138";
	/// <summary>
	/// Upper bound on fragments collected per literal; the scan stops once the third is added.
	/// </summary>
	private const int EnoughExpressionsToCheck = 3;

	private readonly string[] ExcludedNamespaces = [
		"Microsoft.Extensions.Logging.LoggerExtensions"
	];

	/// <summary>
	/// Calls whose string arguments use braces in their own syntax, matched by method name and the
	/// full name of the containing type; literals passed to them are not reported.
	/// </summary>
	private readonly (string MethodName, string NamespaceName)[] _exceptionalMethods = [
		("Result", typeof(Match).FullName),
		("Replace", typeof(Regex).FullName),
	];

	public string ErrorCode => errorCode;

	public uint Level => 3;

	public uint CWEId => 0;

	public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

	public void VisitLiteralExpression(
	   SemanticModelAdapter model,
	   VisitInfo visitInfo,
	   LiteralExpressionSyntax node,
	   AnalysisResults results)
	{
		if (node.Kind() != SyntaxKind.StringLiteralExpression ||
			node.Ancestors(ascendOutOfTrivia: true).OfType<AttributeArgumentSyntax>().Any())
			return;

		var literalToken = node.Token;

		foreach (var candidateExpression in
			GetBracesExpressions(literalToken.ValueText).Where(x => CanBeVariableName(x)))
		{
			if (TryBuildSyntaxTreeAndGetNodesOfType(
					candidateExpression,
					out IEnumerable<IdentifierNameSyntax>? foundNodes) &&
					foundNodes.Any())
			{
				// A nameof or typeof identifier skips the scope check and reports at once;
				// otherwise every identifier must resolve, so for "{a.b}" both a and b must pass.
				if (!foundNodes.Any(x => x.Identifier.Text == "nameof" ||
										 x.Identifier.Text == "typeof"))
					if (!foundNodes.All(x => IsVariableWithNameExist(
											model,
											node,
											x)))
						continue;

				var culpritName = foundNodes.First();
				results.AppendError(
					this,
					node,
					AnalyzerResources.V3138Message,
					string.Format(AnalyzerResources.V3138VerboseMessage,
								culpritName));
				return;
			}
		}
	}

	/// <summary>
	/// Each brace of either kind flips between opening and closing, so a '}' can open and a '{' can
	/// close. Each fragment runs from the opening index through the closing brace inclusive. For
	/// example, "a{x}b{y}" gives "{x}" and "{y}", while "{{x}}" gives "{{" and "}}", which hold no
	/// identifiers later.
	/// </summary>
	public static List<string> GetBracesExpressions(string literal)
	{
		var isOpenedBrace = false;

		var bracesStack = new List<int>();

		var bracesExpressions = new List<string>();

		for (var i = 0; i < literal.Length; i++)
			if (CurlyBraces.Contains(literal[i]))
			{
				if (isOpenedBrace)
				{
					if (TryGetSubstring(literal, bracesStack.Last(), i + 1, out var candidate))
					{
						bracesExpressions.Add(candidate);
						if (bracesExpressions.Count >= EnoughExpressionsToCheck)
							break;
					}
					else
					{
						bracesStack.RemoveAt(bracesStack.Count - 1);
					}
				}
				else
				{
					bracesStack.Add(i);
				}
				isOpenedBrace = !isOpenedBrace;
			}
		return bracesExpressions;
	}

	/// <summary>
	/// Wraps the fragment, braces included, in an interpolated string field initializer inside a
	/// throwaway class, so "{x}" becomes a hole holding x. It returns true only when the text
	/// parses without error-severity diagnostics, has no pointer indirection or address-of
	/// expression (as in "{*p}" or "{&amp;x}"), and yields at least one identifier name.
	/// </summary>
	private static bool TryBuildSyntaxTreeAndGetNodesOfType(
		string fieldDeclaration,
		out IEnumerable<IdentifierNameSyntax> foundNodes)
	{
		foundNodes = [];

		try
		{
			var tree = CSharpSyntaxTree.ParseText("class C { string t = $\"" + fieldDeclaration + "\"; }");

			if (tree
				.GetDiagnostics()
				.Any(x => x.DefaultSeverity == DiagnosticSeverity.Error))
				return false;

			// Restricts the search to the field initializer, so only identifiers that come from
			// the fragment are collected.
			var root = tree.GetRoot().DescendantNodes()
						   .First(x => x is EqualsValueClauseSyntax);

			if (root.DescendantNodes().Any(
					x => x.IsKind(SyntaxKind.PointerIndirectionExpression) ||
						 x.IsKind(SyntaxKind.AddressOfExpression)))
				return false;
			foundNodes = root.DescendantNodes().OfType<IdentifierNameSyntax>();
		}
		catch (Exception)
		{
			return false;
		}

		return foundNodes.Any();
	}

	/// <summary>
	/// end is exclusive; the method fails on an out-of-range or empty span and on a whitespace-only
	/// result.
	/// </summary>
	public static bool TryGetSubstring(string source, int start, int end, out string subString)
	{
		subString = string.Empty;

		if (start >= source.Length
		 || end > source.Length
		 || end <= start)
			return false;

		subString = source.Substring(start, end - start);

		return !string.IsNullOrWhiteSpace(subString);
	}

	public static bool CanBeVariableName(string candidate)
	{
		if (candidate.All(x => char.IsDigit(x)))
			return false;

		return true;
	}

	/// <summary>
	/// Looks up the name as seen from the literal's start. Names that are not invoked match fields,
	/// properties, parameters, dynamic, or earlier locals. Invoked names match non-void methods.
	/// When the literal is a call or constructor argument, several cases are excluded:
	/// string.Replace, the listed methods, the excluded logger class, and calls that pass the
	/// identifier itself as an argument.
	/// </summary>
	private bool IsVariableWithNameExist(
		SemanticModelAdapter model,
		SyntaxNode node,
		IdentifierNameSyntax variableToCheck)
	{
		var symbols = model.LookupSymbols(
			node.SpanStart,
			name: variableToCheck.Identifier.Text);

		var isIdentifierIsMethod = IsIdentifierIsMethod(variableToCheck);
		var exist = symbols.Where(
							x =>
							{
								if (!isIdentifierIsMethod)
								{
									if (x.Kind == SymbolKind.Field ||
										x.Kind == SymbolKind.Property ||
										x.Kind == SymbolKind.Parameter ||
										x.Kind == SymbolKind.DynamicType)
										return true;

									// The local's declaration must end before the literal starts,
									// so in var s = "{s}"; the declarator contains the literal and
									// s does not count.
									if (x is ILocalSymbol localSymbol &&
										localSymbol.DeclaringSyntaxReferences.First().Span.End < node.SpanStart)
										return true;
								}
								else if (x is IMethodSymbol methodSymbol)
								{
									return !methodSymbol.ReturnsVoid;
								}

								return false;
							});

		if (!exist.Any())
			return false;

		if (node.ParentSkippingParenthesized().IsKind(SyntaxKind.Argument))
		{
			// The search stops at method and property declarations, so only a call or creation
			// inside the current member is considered.
			var nodeToCheck = node.FirstAncestorOrSelf<SyntaxNode>(
				x => x is InvocationExpressionSyntax ||
					 x is ObjectCreationExpressionSyntax,
				x => x is not MethodDeclarationSyntax &&
					 x is not PropertyDeclarationSyntax) as ExpressionSyntax;

			ArgumentListSyntax? argsNode = null;
			if (nodeToCheck is InvocationExpressionSyntax invocation)
			{
				argsNode = invocation.ArgumentList;
			}
			else if (nodeToCheck is ObjectCreationExpressionSyntax objectCreation)
			{
				argsNode = objectCreation.ArgumentList;
			}
			else
				return false;

			var expressionName = nodeToCheck?.GetTokenName().ToString();
			var symbol = model.GetSymbol(nodeToCheck)?.ContainingSymbol;

			if (string.IsNullOrEmpty(expressionName) || symbol is null)
				return false;

			var containingClassName = symbol.GetCachedSymbolString();

			if(expressionName.Equals("Replace") &&
				symbol.Name.Equals(typeof(string).Name))
				return false;

			foreach (var (methodName, namespaceName) in _exceptionalMethods)
				if (expressionName.Equals(methodName) &&
					containingClassName.Equals(namespaceName))
					return false;

			if (ExcludedNamespaces.Contains(symbol.GetCachedSymbolString()))
				return false;
			
			// For Foo("{x}", x), the argument text equals "x", so the literal is not reported.
			if (argsNode is not null &&
				argsNode.Arguments.Any(
					x => x.ToString() == variableToCheck.Identifier.Text))
				return false;
		}
		return true;
	}

	/// <summary>
	/// True when the identifier is the invoked name in x(), a.x() or a?.x().
	/// </summary>
	private static bool IsIdentifierIsMethod(IdentifierNameSyntax variableToCheck)
	{
		if (variableToCheck.ParentSkippingParenthesized() is InvocationExpressionSyntax invocationExpression &&
			invocationExpression.Expression == variableToCheck)
			return true;

		if (variableToCheck.ParentSkippingParenthesized() is MemberAccessExpressionSyntax memberAccessExpression &&
			memberAccessExpression.ParentSkippingParenthesized()
								  .IsKind(SyntaxKind.InvocationExpression) &&
			memberAccessExpression.Name == variableToCheck)
			return true;

		if (variableToCheck.ParentSkippingParenthesized() is MemberBindingExpressionSyntax memberBindingExpression &&
			memberBindingExpression.ParentSkippingParenthesized()
								   .IsKind(SyntaxKind.InvocationExpression) &&
			memberBindingExpression.Name == variableToCheck)
			return true;
		return false;
	}
}
