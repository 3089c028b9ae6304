/*
 * Classifies what an invoked method does, judged from the syntax and semantic model of its
 * declaration: whether it is reentrant, whether it leaves state unchanged, whether it performs
 * external modification and whether its return value is random. Each check resolves the invocation
 * to its symbol and takes the first declaring syntax. When there is no block body to inspect, it
 * falls back to method annotations read through SemanticModelAdapter. Most checks return a
 * tri-state bool, where null means undetermined, and none descend into lambda or anonymous-method
 * bodies. Only the immutable-state check stores its results in the model's cache. The file also
 * provides enum switch-coverage and sibling-enumeration helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Reflection;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils {
	/// <summary>
	/// Metadata-only symbols have no declaring syntax, so they fall into the same annotation path
	/// as expression-bodied or abstract methods, which also have no Body.
	/// </summary>
	public static bool? IsReentrantMethod(SemanticModelAdapter model, InvocationExpressionSyntax invocationExpression) {
		var invocationSymbol = model.GetSymbol(invocationExpression);
		var sn = invocationSymbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
		var mds = sn as MethodDeclarationSyntax;
		var body = mds?.Body;

		if (body is null) {
			// Doesn't have implementation, use annotation
			if (model.CheckMethodAnnotation(
					invocationExpression,
					annotation => annotation.IsReentrant || annotation.IsNotReentrant,
					out var annotation
				)
			) {
				if (annotation.IsReentrant) {
					return true;
				} else if (annotation.IsNotReentrant) {
					return false;
				}
			}

			// Neither annotation is present, so reentrancy is unknown.
			return default;
		}

		// Check if function has at least one mutable param
		foreach (var param in mds.ParameterList.Parameters) {
			if (model.GetSymbol(param) is not IParameterSymbol pSmb) {
				return default;
			}

			// A parameter passes only if it is not ref/out and its type is a value type or string
			// and it is not an unconstrained type parameter. For example, (int a, string s)
			// passes, while List<int> xs, ref int r or an unconstrained T makes the method
			// non-reentrant.
			if (pSmb.RefKind is not (RefKind.Ref or RefKind.Out)
				&& ((!(pSmb.Type?.IsReferenceType ?? false) || pSmb.Type!.FullName() == typeof(string).FullName)
					&& (pSmb.Type?.Kind != SymbolKind.TypeParameter || pSmb.Type.IsValueType)
				)
			) {
				continue;
			}

			return false;
		}

		var reentrant = true;
		// The predicate stops descent below anonymous functions, so calls and member uses inside a
		// lambda body are ignored, although the lambda node itself is kept.
		var desc = body
			.DescendantNodesAndSelf(descendIntoChildren: dn => dn is not AnonymousFunctionExpressionSyntax)
			.ToList();
		foreach (var exp in desc.OfType<InvocationExpressionSyntax>()) {
			// A direct recursive call says nothing new about reentrancy.
			if (SymbolExtensions.EqualsSymbol(model.GetSymbol(exp), invocationSymbol)) {
				continue;
			}

			// non-static calls
			if (exp.IsMemberThisClass(model)) {
				return false;
			}

			// static calls
			if (IsMemberStatic(exp, model) is not false) {
				if (model.CheckMethodAnnotation(
						exp,
						annotation => annotation.IsReentrant || annotation.IsNotReentrant,
						out var annotation
					)
				) {
					if (annotation.IsNotReentrant) {
						return false;
					}

					continue;
				}

				// An unannotated static call does not end the scan. It downgrades a would-be true
				// result to null, while a later 'this' use can still produce false.
				reentrant = false;
			}
		}

		// Branching by 'this'
		if (desc.OfType<MemberAccessExpressionSyntax>()
			.Any(sn => sn.IsKind(SyntaxKind.SimpleMemberAccessExpression)
				&& sn.IsMemberThisClass(model))
		) {
			return false;
		}

		// Identifiers directly under a member access were already covered by the previous check,
		// so they are skipped here to avoid counting this.Func() twice.
		if (desc.OfType<IdentifierNameSyntax>()
			// this.Func() will be considered once
			.Where(sn => sn.ParentSkippingParenthesized() is not MemberAccessExpressionSyntax)
			.Any(sn => sn.IsMemberThisClass(model))
		) {
			return false;
		}

		// Only static mentions
		if (reentrant) {
			return true;
		}

		return default;
	}

	/// <summary>
	/// Returns null only when the node has no symbol. For invocations and member accesses it
	/// recurses into the receiver expression obtained from GetExpression, and returns false when
	/// there is none.
	/// </summary>
	private static bool? IsMemberStatic(this ExpressionSyntax node, SemanticModelAdapter model) {
		var symbol = model.GetSymbol(node);
		if (symbol is null) {
			return default;
		}

		if (symbol.IsStatic) {
			return true;
		}

		if (node is IdentifierNameSyntax ins) {
			// Using static case
			if (model.UsingDirectives.Any(usingDirective => {
					// A plain using directive has no static keyword and therefore no trivia on it,
					// so trailing trivia is used to pick out `using static` directives.
					if (!usingDirective.StaticKeyword.HasTrailingTrivia) {
						return false;
					}

					return symbol.ContainingSymbol?.GetCachedSymbolString() == usingDirective.Name.ToString();
				})
			) {
				return false;
			}

			// For a bare non-static identifier, the result is true for fields, properties and
			// methods and false for other kinds such as locals and parameters.
			return symbol.Kind is SymbolKind.Field or SymbolKind.Property or SymbolKind.Method;
		}

		node = (node as InvocationExpressionSyntax)?.Expression ?? node;
		var member = node.GetExpression();
		if (member is not null) {
			return member.IsMemberStatic(model);
		}

		return false;
	}

	/// <summary>
	/// Returns true when no state change is found, false on the first detected change, and null
	/// when something could not be resolved. Every result reached after a body is found is cached
	/// per symbol.
	/// </summary>
	public static bool? IsImmutableStateMethod(SemanticModelAdapter model, InvocationExpressionSyntax invocationExpression) {
		var invocationSymbol = model.GetSymbol(invocationExpression);

		bool? AppendCache(bool? value) {
			model.SetCachedImmutableState(invocationSymbol, value);
			return value;
		}

		// Check cache existing
		if (model.GetCachedImmutableState(invocationSymbol, out var cached)) {
			return cached;
		}

		var sn = invocationSymbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
		BlockSyntax? body = null;
		switch (sn) {
			case MethodDeclarationSyntax mds:
				body = mds.Body;
				break;
			case LocalFunctionStatementSyntax lfss:
				body = lfss.Body;
				break;
		}

		// Only annotated results are cached here, so an unannotated bodiless method is
		// re-evaluated on every call.
		if (body is null) {
			// Doesn't have implementation, use annotation
			if (model.CheckMethodAnnotation(
					invocationExpression,
					annotation => annotation.IsImmutableState || annotation.IsNotImmutableState,
					out var annotation
				)
			) {
				if (annotation.IsImmutableState) {
					return AppendCache(true);
				} else if (annotation.IsNotImmutableState) {
					return AppendCache(false);
				}
			}

			return default;
		}

		var maybeTrue = true;

		var descendantNodes = body.DescendantNodesAndSelf(
				descendIntoChildren: dn => dn is not AnonymousFunctionExpressionSyntax
			)
			.Where(dn => dn is ArgumentSyntax // is invocation
				or AssignmentExpressionSyntax // assignment
				or MemberAccessExpressionSyntax // changing field
				or IdentifierNameSyntax // changing field
				or InvocationExpressionSyntax // methods calls
				or PrefixUnaryExpressionSyntax // unary operations
				or PostfixUnaryExpressionSyntax // unary operations
			).ToList();

		// Reports whether an assignment or increment target counts as a state change. Any indexer
		// write counts. A target with no symbol or an erroneous variable kind does not count, but
		// it clears maybeTrue so the final result becomes null instead of true.
		bool CheckExpression(SyntaxNode nodeExpression) {
			if (nodeExpression is ElementAccessExpressionSyntax) {
				return true;
			}

			if (model.GetSymbol(nodeExpression) is null) {
				maybeTrue = false;
				return false;
			}

			var variableKind = model.GetVariableValueInfo(nodeExpression);
			if (variableKind.Kind == VariableKind.Error) {
				maybeTrue = false;
				return false;
			}

			// Check if the type of variable is other than params one
			return variableKind.IsKind(
				VariableKind.Unknown
				| VariableKind.Field
				| VariableKind.Parameter
				| VariableKind.FieldMember
				| VariableKind.ParameterMember
				| VariableKind.FunctionReturnValueMember
			);
		}

		// Check all descendants that can modify immutable state
		var memberAndIdent = descendantNodes.Where(sn => sn is MemberAccessExpressionSyntax or IdentifierNameSyntax)
			.OfType<ExpressionSyntax>();
		// Reading a volatile field, or a property whose getter is annotated as non-immutable, is
		// treated as touching mutable state even without a write.
		foreach (var ma in memberAndIdent) {
			var smb = model.GetSymbol(ma);
			// volatile fields
			if ((smb as IFieldSymbol)?.IsVolatile == true) {
				return AppendCache(false);
			}

			if (model.CheckPropertyAnnotation(
					smb as IPropertySymbol,
					annotation => annotation.IsGetterNonImmutableState
				)
			) {
				return AppendCache(false);
			}
		}

		foreach (var assignment in descendantNodes.OfType<AssignmentExpressionSyntax>()) {
			if (CheckExpression(assignment.Left)) {
				return AppendCache(false);
			}
		}

		foreach (var prefixUnary in descendantNodes.OfType<PrefixUnaryExpressionSyntax>()) {
			if (prefixUnary.IsPrefixOperation() && CheckExpression(prefixUnary.Operand)) {
				return AppendCache(false);
			}
		}

		foreach (var postfixUnary in descendantNodes.OfType<PostfixUnaryExpressionSyntax>()) {
			if (postfixUnary.IsPostfixOperation() && CheckExpression(postfixUnary.Operand)) {
				return AppendCache(false);
			}
		}

		// In c# there is no ref/out for properties so don't check it
		foreach (var arg in descendantNodes.OfType<ArgumentSyntax>()) {
			foreach (var argMemberSn in GetMemberNodes(model, arg.Expression)) {
				// We have an error in var state
				var variableKind = model.GetVariableValueInfo(argMemberSn);
				if (variableKind.Kind == VariableKind.Error) {
					maybeTrue = false;
				}

				if (arg.RefOrOutKeyword.IsKindEqual(SyntaxKind.OutKeyword, SyntaxKind.RefKeyword)
					&& variableKind.IsKind(
						VariableKind.Unknown
						| VariableKind.Field
						| VariableKind.Parameter
						| VariableKind.FunctionReturnValue
						| VariableKind.FieldMember
						| VariableKind.ParameterMember
						| VariableKind.FunctionReturnValueMember
					)
				) {
					return AppendCache(false);
				}
			}
		}

		// Check all invocations. In case of recursions we don't check it cause all info already collected
		foreach (var invocation in descendantNodes.OfType<InvocationExpressionSyntax>()) {
			if (SymbolExtensions.EqualsSymbol(model.GetSymbol(invocation) as IMethodSymbol, invocationSymbol)) {
				continue;
			}

			if (model.CheckMethodAnnotation(
					invocation,
					annotation => annotation.IsImmutableState || annotation.IsNotImmutableState,
					out var annotation
				)
			) {
				if (!annotation.IsNotImmutableState) {
					continue;
				}

				return AppendCache(false);
			}

			maybeTrue = false;
		}

		// Reaching here means no check found a modification; the result is true only if nothing
		// was unresolved along the way.
		if (maybeTrue) {
			return AppendCache(true);
		}

		return AppendCache(default);
	}

	/// <summary>
	/// The out parameter is set before the enum check, so callers receive the switch expression's
	/// type even when the method returns false.
	/// </summary>
	public static bool IsWholeEnumCoveredBySwitch(
		SemanticModelAdapter model,
		List<SwitchSectionSyntax> switchSections,
		SwitchStatementSyntax switchStatement,
		out ITypeSymbol? conditionTypeSymbol
	) {
		conditionTypeSymbol = model.GetTypeSymbol(switchStatement.Expression);
		// Only types whose direct base type is named Enum qualify, so a nullable enum switch
		// returns false.
		if (conditionTypeSymbol?.BaseType?.Name != typeof(Enum).Name) {
			return false;
		}

		var typeSymbol = conditionTypeSymbol;
		var allSectionsAreCovered = true;
		foreach (var enumMember in conditionTypeSymbol.GetMembers().Where(member => member.Kind == SymbolKind.Field)) {
			// Enum members are fields. A member also counts as covered when a case names another
			// field of the same enum with an equal constant. For example, with enum E { A = 1, B =
			// 1 }, `case E.A:` covers B as well. Pattern labels and default are not considered.
			if (switchSections.Any(
					switchSection => switchSection.Labels.OfType<CaseSwitchLabelSyntax>()
						.Select(label => model.GetSymbol(label.Value))
						.Any(childSymbol => enumMember.EqualsSymbol(childSymbol)
							|| childSymbol is IFieldSymbol fs && fs.Type.EqualsSymbol(typeSymbol)
							&& enumMember is IFieldSymbol em && fs.HasConstantValue
							&& object.Equals(fs.ConstantValue, em.ConstantValue)
						)
				)
			) {
				continue;
			}

			allSectionsAreCovered = false;
			break;
		}

		return allSectionsAreCovered;
	}

	/// <summary>
	/// Yields the parent's child nodes that follow node, using reference equality. It yields
	/// nothing for the last child, and tokens are not included.
	/// </summary>
	public static IEnumerable<SyntaxNode> EnumerateSiblingsAfterNode(SyntaxNode node) {
		var nodeIsVisited = false;
		// Because this is an iterator, a null Parent only throws once enumeration starts, not at
		// the call.
		var parentChildren = node.Parent!.ChildNodes();

		foreach (var child in parentChildren) {
			if (nodeIsVisited) {
				yield return child;
				continue;
			}

			if (child == node) {
				nodeIsVisited = true;
			}
		}
	}

	public static bool? IsExternalModificationMethod(SemanticModelAdapter model, InvocationExpressionSyntax invocationExpression) {
		var sn = model.GetSymbol(invocationExpression)?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
		var body = (sn as MethodDeclarationSyntax)?.Body;

		if (body is null) {
			// Doesn't have implementation, use annotation
			return model.CheckMethodAnnotation(
				invocationExpression,
				annotation => annotation.IsExternalModification
			);
		}

		var descendantInv = body
			.DescendantNodesAndSelf(descendIntoChildren: dn => dn is not AnonymousFunctionExpressionSyntax)
			.OfType<InvocationExpressionSyntax>();

		// This flag stays true only when the body has no invocations at all. Any unannotated call
		// clears it, and any annotated call has already returned true.
		var hasNotAnnotatedMethodInvoke = true;
		foreach (var node in descendantInv) {
			if (model.CheckMethodAnnotation(
					node,
					annotation => annotation.IsExternalModification
				)
			) {
				return true;
			}

			hasNotAnnotatedMethodInvoke = false;
		}

		if (hasNotAnnotatedMethodInvoke) {
			return false;
		}

		// Maybe more complex cases
		return default;
	}

	/// <summary>
	/// Void methods and unresolved invocations are always false. Otherwise the method checks, in
	/// order, an annotation on the call, annotations on calls nested in its arguments or receiver,
	/// and finally a random invocation recorded in the declaration info.
	/// </summary>
	public static bool HasRandomEffectOnReturnValue(SemanticModelAdapter model, InvocationExpressionSyntax invocation) {
		if (model.GetSymbol(invocation) is not IMethodSymbol { ReturnsVoid: false }) {
			return false;
		}

		if (model.CheckMethodAnnotation(
				invocation,
				annotation => annotation.IsReturnsNewValue
			)
		) {
			return true;
		}

		// DescendantNodes excludes the invocation itself, so this sees only nested calls such as
		// G() in F(G()) or G().F().
		foreach (var invoke in invocation.DescendantNodes().OfType<InvocationExpressionSyntax>()) {
			if (model.TryGetSymbol<IMethodSymbol>(invoke, out _)
				&& model.CheckMethodAnnotation(
					invoke,
					annotation => annotation.IsReturnsNewValue
				)
			) {
				return true;
			}
		}

		// The declaring syntax is cast with `as`, so a declaration that is not an ordinary method
		// is passed on as null.
		if (DeclarationInfoUtils.GetInfoOfDeclaration(
				GetDeclaringSyntax(invocation, model) as MethodDeclarationSyntax,
				model
			).HasRandomMethodInvocation
		) {
			return true;
		}

		return false;
	}
}
