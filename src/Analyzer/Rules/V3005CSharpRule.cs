/*
 * Reports an assignment in which two of its expressions compare equal by value, such as a variable
 * assigned to itself, including inside chains like a = b = a. Each visit flattens a simple "="
 * chain into its targets plus its final value and tests every pair in order. The first pair judged
 * equal is reported with both nodes. While testing, the shared level field is raised or lowered.
 * Volatile fields, object initializers, GUI-library members, comments mentioning update or reset,
 * mismatched casts and certain if/else patterns suppress the report.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis.CSharp;
using System.Linq;
using System;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3005CSharpRule : ISingleErrorCodeRule, IVisitAssignmentExpressionRule
	{
		/// <summary>
		/// Mutated through ref during each check; it is always reset before a new node is tested.
		/// </summary>
		private uint level = 1;
		public const string errorCode = "V3005";
		const uint defaultLevel = 1;
		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
		public string ErrorCode => errorCode;
		public uint Level => level;
		public uint CWEId => 0;

		/// <summary>
		/// Entries are "TypeFullName.Member" strings, matched against the name built from the
		/// symbol's containing type and name.
		/// </summary>
		private readonly string[] _omittedPropsInException8 = new[]
		{
			typeof(System.Text.StringBuilder).FullName + ".Capacity",
		};

		public void VisitAssignmentExpression(SemanticModelAdapter model,
											  VisitInfo visitInfo,
											  AssignmentExpressionSyntax node,
											  AnalysisResults results)
		{
			// Without this reset, a level raised for an earlier node would carry over into this
			// one.
			level = defaultLevel;
			if (ApplyRuleV3005(model, node, ref level, out var varName, out var errNodes))
			{
				results.AppendError(this,
									new List<SyntaxNode> { errNodes.Item1, errNodes.Item2 },
									string.Format(AnalyzerResources.V3005Message, varName));
			}
		}

		/// <summary>
		/// For a = b = c the list is [a, b, c] and the pairs tried are (0,1), (0,2), (1,2). The
		/// first equal pair wins.
		/// </summary>
		private bool ApplyRuleV3005(SemanticModelAdapter model, AssignmentExpressionSyntax node, ref uint level, out string varName, out Tuple<ExpressionSyntax, ExpressionSyntax> errNodes)
		{
			varName = string.Empty;
			errNodes = null;
			// Compound operators such as += are never checked.
			if (!node.OperatorToken.IsOperatorEqual("=")) return false;
			var exprsInAssignment = GetExprsInAssignment(node);
			for (int i = 0; i < exprsInAssignment.Count - 1; i++)
				for (int j = i + 1; j < exprsInAssignment.Count; j++)
				{
					// True only for the last pair, the innermost target and the final value; (1,2)
					// in a three-item chain.
					bool checkTriviality = (i == exprsInAssignment.Count - 2) && (j == exprsInAssignment.Count - 1);
					if (AreEqualsExprsInAssignment(model, node, exprsInAssignment[i], exprsInAssignment[j], out varName, checkTriviality, ref level))
					{
						errNodes = Tuple.Create(exprsInAssignment[i], exprsInAssignment[j]);
						return true;
					}
				}
			return false;
		}

		private bool AreEqualsExprsInAssignment(SemanticModelAdapter model, AssignmentExpressionSyntax node, ExpressionSyntax left, ExpressionSyntax right, out string varName, bool checkTriviality, ref uint level)
		{
			varName = string.Empty;
			// For (T)x the comparison uses x, the last child of the cast. The cast itself stays in
			// right for the type check further down.
			var rightExpr = (right.IsKind(SyntaxKind.CastExpression) ? ((CastExpressionSyntax)right).ChildNodes().Last() : right) as ExpressionSyntax;
			var lValStr = GetIdentifierStr(left);
			var rValStr = GetIdentifierStr(right);
			if (!SyntaxNodeUtils.CompareExpressions(model, left, rightExpr, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
				return false;

			// Suppressions below return before this value is written back, leaving the level
			// untouched.
			uint tmpLevel = level;
			// True when both expressions are the two sides of one assignment, ignoring casts.
			if (left.ParentSkippingCasts() == right.ParentSkippingCasts())
			{
				var symb = model.GetSymbol(rightExpr);
				var tmpNode = rightExpr;
				// Climbs the caller chain. The first caller typed as an interface or type
				// parameter raises the level by one, never above 2.
				while (tmpNode != null)
				{
					tmpNode = tmpNode.GetCaller();
					var typeSymbol = model.GetTypeSymbol(tmpNode);
					if (typeSymbol != null && typeSymbol.TypeKind is TypeKind.Interface or TypeKind.TypeParameter)
					{
						tmpLevel = Math.Min(tmpLevel + 1, 2);
						break;
					}
				}
				// Gathers every comment inside the whole assignment. The query is lazy and is
				// enumerated at each later use.
				var prefixTrivia = node.DescendantTrivia().Where(t => (t.IsKind(SyntaxKind.SingleLineCommentTrivia) || t.IsKind(SyntaxKind.MultiLineCommentTrivia))).Select(c => c.ToString());
				if (symb != null)
				{
					// A non-override abstract or virtual member raises the level by one, capped at
					// 2.
					if (!symb.IsOverride)
					{
						if ((symb.IsAbstract || symb.IsVirtual))
						{
							tmpLevel = Math.Min(tmpLevel + 1, 2);
						}
					}
					string symbName = symb.Name;
					var prefix = symb.ContainingType?.FullName();
					if (prefix != null) symbName = prefix + "." + symbName;
					// Only symbols whose MetadataToken differs from its default, and which are not
					// in the omitted list, reach the GUI and comment suppressions.
					if (symb.MetadataToken != default && !_omittedPropsInException8.Contains(symbName))
					{
						// Any dotted name part equal to ui, gui, wpf or forms, ignoring case,
						// cancels the report.
						if (symbName.GetNameParts(true).Select(p => p.ToLower()).Any(part => part == "ui" || part == "gui" || part == "wpf" || part == "forms")) // Suppress warning for GUI libraries
							return false;
						if (prefixTrivia.Any(c =>
							{
								var loweredStr = c.ToLower();
								return loweredStr != null && (loweredStr.Contains("update") || loweredStr.Contains("reset"));
							}))
							return false;
					}
				}
				// Comments add one more step only if the level was already raised here. For
				// example, 1 becomes 2 for a virtual member, then 3 with a comment present.
				if (tmpLevel != level)
				{
					if (prefixTrivia.Any())
						tmpLevel = Math.Min(tmpLevel + 1, 3);
				}
			}
			level = tmpLevel;
			if (IsVolatile(model, left))
				return false;
			// Skips assignments whose grandparent is an object creation, as in new T { X = X }.
			if (node.Parent.Parent is BaseObjectCreationExpressionSyntax)
				return false;
			if (model.TryGetSymbol<IPropertySymbol>(left, out var propSymbol))
			{
				// On the last pair, a property that IsTrivialProperty marks as explicitly false is
				// not reported. A null result does not suppress.
				if (checkTriviality && model.IsTrivialProperty(propSymbol) == false)
					return false;
				var cl = GetCurrentClass(node);
				var properties = cl?.Members.Where(p => p.IsKind(SyntaxKind.PropertyDeclaration)).Select(p => p as PropertyDeclarationSyntax);
				var fields = cl?.Members.Where(p => p.IsKind(SyntaxKind.FieldDeclaration)).Select(p => p as FieldDeclarationSyntax);
				// Returns false only for a bare identifier that is not declared as a field or
				// property of the enclosing class. Member accesses and other forms return true.
				Func<ExpressionSyntax, string, bool> isThisExpr = (val, strVal) =>
				{
					var tmp = val as MemberAccessExpressionSyntax;
					if (tmp?.Expression is not ThisExpressionSyntax && tmp?.Expression is not BaseExpressionSyntax)
					{
						if (val is IdentifierNameSyntax)
						{
							return IsAnyFieldOrProperty(strVal, properties, fields);
						}
					}
					return true;
				};
				var lhsStr = left is MemberAccessExpressionSyntax ? (left as MemberAccessExpressionSyntax).Expression : left;
				var leftTypeSymbol = model.GetTypeSymbol(lhsStr)?.MetadataName;
				var leftAnnotation = cl?.Identifier.Text;
				// Compares the enclosing class name with the metadata name of the type of the left
				// side's receiver, or of the left side itself.
				if (!string.Equals(leftAnnotation, leftTypeSymbol))
				{
					// Locals and parameters, other than this, that data-flow analysis sees written
					// outside the assignment.
					var propSymbols = model.AnalyzeDataFlow(node)?.WrittenOutside.Where(p => (p.Kind == SymbolKind.Local || p.Kind == SymbolKind.Parameter) && !string.Equals(p.Name, "this"));
					if (propSymbols != null)
					{
						bool isLeftThis = isThisExpr(left, lValStr);
						bool isRightThis = isThisExpr(left, rValStr);
						// Lowers the level when neither side counts as a member of this class and
						// no such local or parameter has the right identifier's name, ignoring
						// case.
						if (!isLeftThis && !isRightThis && !propSymbols.Any(p => string.Equals(p.MetadataName.ToLower(), rValStr.ToLower())))
						{
							SyntaxNodeUtils.DecreaseWarningLevel(ref level);
						}
					}
				}
			}
			// A cast is reported only when it converts to the operand's own type, for example
			// (int)x with x an int. Casts to object, or with an unresolved type, are dropped.
			if (right.IsKind(SyntaxKind.CastExpression))
			{
				var leftType = model.GetTypeSymbol(left);
				var typeNameLeft = model.GetTypeSymbol(rightExpr);
				var rightType = model.GetTypeSymbol(right);
				if (leftType == null || typeNameLeft == null || rightType == null)
					return false;
				if (string.Equals(rightType.FullName(), typeof(object).FullName) || !string.Equals(typeNameLeft.FullName(), rightType.FullName()))
					return false;
			}

			var parentNode = node.Parent; //extra check for something like 
			IfStatementSyntax ifNode = null; //if(config.sourceExists)
			if (parentNode.Parent.IsKind(SyntaxKind.IfStatement))
				ifNode = parentNode.Parent as IfStatementSyntax;
			else if (parentNode.Parent.IsKind(SyntaxKind.Block) && parentNode.Parent.Parent.IsKind(SyntaxKind.IfStatement))
				ifNode = parentNode.Parent.Parent as IfStatementSyntax;
			// A reverse assignment in the else branch of the enclosing if cancels the report.
			if (ifNode != null && IsAntiAssginmentInIfElse(model, ifNode, lValStr))
				return false;
			varName = left.GetNormalizedText();
			return true;
		}

		/// <summary>
		/// True for a simple "=" whose right side is the same variable as its left. The right
		/// side's last child is used when it has children, so (T)y compares y. Unary minus on the
		/// right never matches.
		/// </summary>
		bool IsAntiAssignment(SemanticModelAdapter model, SyntaxNode node)
		{
			if (!node.IsKind(SyntaxKind.SimpleAssignmentExpression))
				return false;
			var assignmentNode = (AssignmentExpressionSyntax)node;
			if (!assignmentNode.OperatorToken.IsOperatorEqual("="))
				return false;
			ExpressionSyntax lv = assignmentNode.Left;
			ExpressionSyntax rv = assignmentNode.Right;
			if (rv.IsKind(SyntaxKind.UnaryMinusExpression))
				return false;
			return SyntaxNodeUtils.AreNodesTheSameVariable(model, lv, rv.ChildNodes().LastOrDefault() ?? rv, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true);
		}

		/// <summary>
		/// Only direct children of the else statement are examined, so assignments nested deeper
		/// are not found.
		/// </summary>
		bool IsAntiAssginmentInIfElse(SemanticModelAdapter model, IfStatementSyntax ifNode, string identifier)
		{
			var elseClause = ifNode.Else;
			if (elseClause != null)
			{
				foreach (var child in elseClause.Statement.ChildNodes())
				{
					if (IsAntiAssignment(model, child))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// For x[i], the volatility of x, the first child, is checked instead of the element.
		/// </summary>
		bool IsVolatile(SemanticModelAdapter model, SyntaxNode node)
		{
			var tmpNode = node is ElementAccessExpressionSyntax ? node.ChildNodes().First() : node;
			var symb = model.GetSymbol(tmpNode);
			return symb?.Kind == SymbolKind.Field && (symb as IFieldSymbol).IsVolatile;
		}

		/// <summary>
		/// Returns null when no ClassDeclaration encloses the node, such as inside a struct.
		/// </summary>
		ClassDeclarationSyntax GetCurrentClass(SyntaxNode node)
		{
			SyntaxNode tmpNode = node;
			while (tmpNode != null && !tmpNode.IsKind(SyntaxKind.ClassDeclaration))
				tmpNode = tmpNode.Parent;
			return tmpNode as ClassDeclarationSyntax;
		}

		bool IsAnyFieldOrProperty(string str, IEnumerable<PropertyDeclarationSyntax> props, IEnumerable<FieldDeclarationSyntax> fields)
		{
			if (props != null && props.Any(p => string.Equals(str, p.Identifier.ToString())))
				return true;
			return fields != null && fields.Any(p => p.Declaration.Variables.Any(s => string.Equals(str, s.Identifier.ToString())));
		}

		/// <summary>
		/// Follows the leftmost receiver. For this.a.b it returns a, for x.y.z it returns x. Any
		/// other receiver, such as an invocation, gives null.
		/// </summary>
		IdentifierNameSyntax GetMemberAccessIdentifier(MemberAccessExpressionSyntax node)
		{
			SyntaxNode name = null;
			var exprNode = node.ChildNodes().First();
			while (exprNode is MemberAccessExpressionSyntax)
				exprNode = exprNode.ChildNodes().First();
			if (exprNode.IsKind(SyntaxKind.ThisExpression))
				name = exprNode.Parent.ChildNodes().Last();
			else if (exprNode.IsKind(SyntaxKind.IdentifierName))
				name = exprNode;
			return name as IdentifierNameSyntax;
		}

		/// <summary>
		/// Returns an empty string for any form other than an identifier or a member access with a
		/// resolvable base name.
		/// </summary>
		string GetIdentifierStr(ExpressionSyntax node)
		{
			SyntaxNode identifier = null;
			if (node.IsKind(SyntaxKind.IdentifierName))
				return node.ToString();
			if (node is MemberAccessExpressionSyntax)
			{
				identifier = GetMemberAccessIdentifier(node as MemberAccessExpressionSyntax);
				if (identifier == null)
					return string.Empty;
				return identifier.ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// For x = (y = z) this yields [x, y, z], with parentheses stripped from each target and
		/// from the final value.
		/// </summary>
		List<ExpressionSyntax> GetExprsInAssignment(AssignmentExpressionSyntax node)
		{
			List<ExpressionSyntax> exprsInAssignment = new List<ExpressionSyntax>();
			exprsInAssignment.Add(node.Left.SkipParenthesize());
			AssignmentExpressionSyntax prevNode = node;
			var rhs = prevNode.Right.SkipParenthesize();
			while (rhs is AssignmentExpressionSyntax)
			{
				var rhsAssgn = rhs as AssignmentExpressionSyntax;
				exprsInAssignment.Add(rhsAssgn.Left.SkipParenthesize());
				prevNode = rhsAssgn;
				rhs = prevNode.Right.SkipParenthesize();
			}
			exprsInAssignment.Add(rhs);
			return exprsInAssignment;
		}
	}
}
