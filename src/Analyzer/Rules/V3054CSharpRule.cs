/*
 * Reports an if statement that sits inside a lock whose nearest enclosing block of interest is
 * another if, so one check is made before the lock and one inside it. VisitIfStatement calls
 * ApplyRule for each if and, on a match, records both the inner and outer line numbers. ApplyRule
 * climbs the syntax tree to find the lock and the outer if, then filters out guarded or harmless
 * cases. The private helpers inspect the two conditions and the inner body through the shared
 * SemanticModelAdapter.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3054CSharpRule : IAliasedRule, IVisitIfStatementRule {
		public RuleAliases RuleAliases { get; } = new RuleAliases(
			(1, new RuleAlias("V5604", EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.OWASP, 2, 609, AnalysisResults.GetOWASPId(11, 1, 6), AnalysisResults.GetOWASPId(1, 11, 3))),
			(2, new RuleAlias("V3054", EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.CSharp, 2, 609))
		);

		public void VisitIfStatement(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			IfStatementSyntax ifStatement,
			AnalysisResults results
		) {
			int ifLine = ifStatement.GetLineNumber();
			if (ApplyRule(ifStatement, model, out var outerIfLine))
				results.AppendError(RuleAliases, new List<int> { ifLine, outerIfLine }, AnalyzerResources.V3054Message, "", securityTags: ["SEC-SYNCHRONIZATION"]);
		}

		private bool ApplyRule(
			IfStatementSyntax ifStatement,
			SemanticModelAdapter model,
			out int outerIfLine
		) {
			// Stays -1 unless an outer if is found; the caller reads it only when ApplyRule
			// returns true.
			outerIfLine = -1;
			// An inner if whose body is only a throw, bare or as a one-statement block, is never
			// reported.
			if (ifStatement.Statement is ThrowStatementSyntax or BlockSyntax { Statements.Count: 1, Statements: [ThrowStatementSyntax] })
				return false;

			SyntaxNode? current = ifStatement.Parent;
			// The climb stops at the first lock or at a method, accessor, parenthesized lambda or
			// anonymous method, so a lock outside the enclosing function does not count.
			while (current is not (LockStatementSyntax or MethodDeclarationSyntax or ParenthesizedLambdaExpressionSyntax or AnonymousMethodExpressionSyntax or AccessorDeclarationSyntax or null))
				current = current!.Parent;
			if (current is not LockStatementSyntax lockBlock)
				return false;

			SyntaxNode? currentOuter = lockBlock.Parent;
			// Stopping at another lock means a second lock between this lock and an outer if makes
			// the rule return false.
			while (currentOuter is not (IfStatementSyntax or LockStatementSyntax or MethodDeclarationSyntax or ParenthesizedLambdaExpressionSyntax or AnonymousMethodExpressionSyntax or AccessorDeclarationSyntax or null))
				currentOuter = currentOuter!.Parent;
			if (currentOuter is not IfStatementSyntax outer)
				return false;

			outerIfLine = outer.GetLineNumber();

			// Any call to Thread.VolatileWrite, VolatileRead or MemoryBarrier anywhere inside the
			// lock exempts the pattern.
			if (lockBlock
				.DescendantNodes()
				.Where(node => node is InvocationExpressionSyntax)
				.Select(node => (node, symbol: model.GetSymbol(node)))
				.Where(a => a.symbol is not null
					  && a.symbol.Kind != SymbolKind.ErrorType
					  && a.symbol.ContainingType!.Name == "Thread"
					  && a.symbol.Name is "VolatileWrite" or "VolatileRead" or "MemoryBarrier"
				)
				.Select(a => a.node)
				.Any()
			)
				return false;

			// A volatile field, a property not proven trivial, or a method call not proven
			// reentrant in either condition suppresses the report.
			if (ContainsVolatileOrNonTrivialVars(ifStatement.Condition, model)
				  || ContainsVolatileOrNonTrivialVars(outer.Condition, model))
				return false;

			// Both conditions must reference a property, field or method; checks on locals alone
			// do not qualify.
			if (!ContainsNonLocalVars(ifStatement.Condition, model)
				  || !ContainsNonLocalVars(outer.Condition, model))
				return false;

			// Conditions equal by value are reported at once, without looking at the body.
			if (CompareExpressions(model, ifStatement.Condition, outer.Condition, NodesComparrisonOptions.CompareByValueAlways))
				return true;

			// Ordering by ending line before grouping makes each group's key the occurrence that
			// ends latest, because GroupBy keys a group by its first element.
			var assignments = ifStatement.
				Statement
				.DescendantNodesAndSelf()
				.Where(node => node is IdentifierNameSyntax
					or MemberAccessExpressionSyntax or ElementAccessExpressionSyntax)
				.OrderByDescending(node => node.GetEndingLineNumber())
				.GroupBy(node => node, new EqualityNodeComparer(model))
				.Select(group => group.Key);

			// True when the inner body holds at least one invocation not proven to be an
			// immutable-state method.
			var isAnyHazardInvocs = ifStatement
				.Statement
				.DescendantNodesAndSelf()
				.OfType<InvocationExpressionSyntax>()
				.Distinct()
				.Where(invocation => IsImmutableStateMethod(model, invocation) is not true)
				.Any();

			var outerVars = GetStatementVars(outer.Condition);
			// Each condition must either mention a field or property while such an invocation
			// exists, or share a variable with the body that counts as modified.
			if (!((isAnyHazardInvocs && ContainsGlobals(outerVars, model)) ||
				(ModifiedAny(outerVars, assignments, model))))
				return false;

			var innerVars = GetStatementVars(ifStatement.Condition);
			if (!((isAnyHazardInvocs && ContainsGlobals(innerVars, model)) ||
				(ModifiedAny(innerVars, assignments, model))))
				return false;

			return true;
		}


		private bool ContainsVolatileOrNonTrivialVars(ExpressionSyntax expression, SemanticModelAdapter model) {
			return
			expression
			.DescendantNodesAndSelf(node => node is not (MemberAccessExpressionSyntax or InvocationExpressionSyntax))
			.Where(descendant => (descendant is MemberAccessExpressionSyntax or IdentifierNameSyntax or InvocationExpressionSyntax))
			.Select(descendant => (descendant, symbol: model.GetSymbol(descendant)))
			.Where(a => a.symbol is IFieldSymbol { IsVolatile: true } ||
					 a.symbol is IPropertySymbol property && TypeUtils.IsTrivialProperty(model, property, false) is not true  ||
					 a.symbol is IMethodSymbol && IsReentrantMethod(model, a.descendant as InvocationExpressionSyntax) is not true
			)
			.Select(a => a.descendant)
			.Any();
		}

		private bool ContainsNonLocalVars(ExpressionSyntax expression, SemanticModelAdapter model) {
			return
			expression
			.DescendantNodesAndSelf(node => node is not (MemberAccessExpressionSyntax or InvocationExpressionSyntax))
			.Where(descendant => (descendant is MemberAccessExpressionSyntax or IdentifierNameSyntax or InvocationExpressionSyntax))
			.Select(descendant => (descendant, actualVar: descendant.GetLowestDescendantByAccess()))
			.Select(a => (a, symbol: model.GetSymbol(a.actualVar)))
			.Where(a => a.symbol
				is IPropertySymbol or IFieldSymbol or IMethodSymbol)
			.Select(a => a.a.descendant)
			.Any();
		}


		private IEnumerable<SyntaxNode> GetStatementVars(SyntaxNode statement) {
			// Member, invocation and element accesses are kept whole; an invocation is descended
			// into by neither branch and is not returned itself.
			return statement.DescendantNodesAndSelf(node => node is not
					(MemberAccessExpressionSyntax or InvocationExpressionSyntax or ElementAccessExpressionSyntax)
				).Where(node => node is
					MemberAccessExpressionSyntax or IdentifierNameSyntax or ElementAccessExpressionSyntax
				);
		}

		private bool ContainsGlobals(IEnumerable<SyntaxNode> vars, SemanticModelAdapter model) {
			return vars
				.Select(var => (var, symbol: model.GetSymbol(var)))
				.Where(a => a.symbol
					is IFieldSymbol or IPropertySymbol
				)
				.Select(a => a.var)
				.Any();
		}

		private bool ModifiedAny(IEnumerable<SyntaxNode> vars, IEnumerable<SyntaxNode> allVars, SemanticModelAdapter model) {
			foreach (SyntaxNode var in vars) {
				foreach (SyntaxNode node in allVars) {
					if (CheckNodesSimilarity(model, var, node, NodesComparrisonOptions.CompareByValueAlways)
					) {
						// A match counts as a modification when AnalyzeUsageBetween with the
						// write-value options returns anything other than true, including null.
						if (SyntaxNodeUtils.AnalyzeUsageBetween(model, var, node, UsageAnalysisOptions.WriteValue | UsageAnalysisOptions.IncludingLastLine, NodesComparrisonOptions.CompareByValueAlways, false) is not true)
							return true;
					}
				}
			}
			// Empty condition variables or an empty body list both yield false.
			return false;
		}
	}
}
