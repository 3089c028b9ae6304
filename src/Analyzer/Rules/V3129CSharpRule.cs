/*
 * Flags a variable that a lambda or anonymous method inside a loop captures when the loop changes
 * that variable outside the lambda and the lambda escapes the iteration. Escaping means it is
 * stored in a collection or variable, or started through Task, Thread or ThreadPool. Each loop
 * visit pushes a DataState onto a chain held in _currentState, and each lambda visit checks its
 * identifiers against every enclosing loop's variables. An AfterNodeVisit handler pops the state
 * again. When the outermost loop finishes, alerts from its whole nested tree are grouped by
 * variable text and reported with up to five distinct line numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;


namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3129CSharpRule : ISingleErrorCodeRule, IVisitSimpleLambdaExpressionRule, IVisitParenthesizedLambdaExpressionRule, IVisitAnonymousMethodExpressionRule, IVisitForStatementRule, IVisitForEachStatementRule, IVisitDoStatementRule, IVisitWhileStatementRule, IVisitForEachVariableStatementRule
	{
		/// <summary>
		/// Innermost loop being visited, or null outside any loop. It works only because the
		/// handler added in JoinCycle runs after all nodes nested in that loop have been visited.
		/// </summary>
		private DataState _currentState;

		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

		public string ErrorCode => "V3129";
		public uint Level => 1;
		public uint CWEId => 0;

		/// <summary>
		/// Walks the state chain from the innermost loop outward, so a variable declared outside
		/// several nested loops is still matched. Every hit is stored on the innermost state, which
		/// is enough because reporting collects alerts from the root's whole subtree.
		/// </summary>
		private void JoinLambda(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			AnonymousFunctionExpressionSyntax node,
			AnalysisResults results)
		{
			// A lambda that is not inside any loop is never reported.
			if (_currentState == null)
			{
				return;
			}

			var state = _currentState;

			do
			{
				// This only keeps identifiers that AreNodesSomeVariable matches against a variable
				// visible when this loop was entered.
				var ids = node.Body.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>()
					.Where(x => state.Variables.Any(y => AreNodesSomeVariable(model, x, y)));

				foreach (var item in ids)
				{

					// The scan covers state.CycleBody.Parent, the whole loop statement, so a
					// for-loop incrementer such as i++ counts as a change. The lambda itself is
					// excluded from that scan.
					if (IsChangedVariable(model, state.CycleBody.Parent, node, item)
						&& IsAddedToCollectionOrRunAsTask(model, visitInfo, node, item, state))
					{
						// The same identifier can be added once per matching level; the Distinct
						// on line numbers during reporting hides such repeats.
						_currentState.Alerts.Add(item);
					}
				}

			} while ((state = state.Owner) != null);
		}

		private void JoinCycle(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			SyntaxNode body,
			AnalysisResults results)
		{
			// Variables are fixed at loop entry. Visible variables whose node is a foreach or
			// foreach-variable statement are dropped from the candidates.
			var newState = new DataState
			{
				Owner = _currentState,
				CycleBody = body,
				Variables = visitInfo.VisibleVariables
					.Where(x => !x.IsKindEqual(SyntaxKind.ForEachStatement) && !x.IsKindEqual(SyntaxKind.ForEachVariableStatement))
					.ToArray()
			};

			if (_currentState != null)
			{
				// This link lets the outermost state's DescendantAlerts reach alerts stored on
				// nested loops.
				_currentState.Childs.Add(newState);
			}

			_currentState = newState;

			// Restores the owner once this loop has been fully visited. Errors are emitted only
			// when that leaves no enclosing loop, so each loop nest reports once.
			visitInfo.AfterNodeVisit += (sender, e) =>
			{
				_currentState = newState.Owner;

				var alerts = newState.DescendantAlerts;

				if (_currentState == null && alerts.Any())
				{
					var queryGroups = alerts.GroupBy(x => x.GetNormalizedText());

					foreach (var group in queryGroups)
					{
						var name = string.Format(AnalyzerResources.V3129Message, group.Key);

						var list = group
							.Select(x => x.GetEndingLineNumber())
							.Distinct()
							.OrderBy(x => x)
							.Take(5);

						results.AppendError(this, list, name);
					}
				}
			};
		}

		/// <summary>
		/// Wraps SyntaxNodeUtils.AreNodesTheSameVariable with fixed options. IgnoreArguments is
		/// added unless ignoreArrayArgs is false, and every caller here uses the default.
		/// </summary>
		private bool AreNodesSomeVariable(SemanticModelAdapter model, SyntaxNode node1, SyntaxNode node2, bool ignoreArrayArgs = true)
		{
			var comparisonOpt = SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile |
				SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess |
				SyntaxNodeUtils.NodesComparrisonOptions.CompareIdentifierForVarDeclarator;

			if (ignoreArrayArgs)
			{
				comparisonOpt |= SyntaxNodeUtils.NodesComparrisonOptions.IgnoreArguments;
			}

			return SyntaxNodeUtils.AreNodesTheSameVariable(model, node1, node2, comparisonOpt);
		}

		/// <summary>
		/// Returns true on the first assignment, ++ or -- whose target is a bare identifier
		/// matching the variable. The search skips upper and everything inside it, as well as nodes
		/// that IsInLambda reports relative to lowwer. Compound assignments such as i += 2 are also
		/// AssignmentExpressionSyntax, so they count; a member target such as a.b = 1 does not.
		/// </summary>
		private bool IsChangedVariable(SemanticModelAdapter model, SyntaxNode lowwer, SyntaxNode upper, IdentifierNameSyntax variable)
		{
			foreach (var node in lowwer.DescendantNodesAndSelf())
			{
				if (upper != node && !upper.Contains(node) && !node.IsInLambda(lowwer))
				{
					IdentifierNameSyntax idName = null;

					if (node is AssignmentExpressionSyntax assignment)
					{
						idName = assignment.Left as IdentifierNameSyntax;
					}
					else if (node.IsKindEqual(SyntaxKind.PostIncrementExpression,
							SyntaxKind.PostDecrementExpression))
					{
						idName = ((PostfixUnaryExpressionSyntax)node).Operand as IdentifierNameSyntax;
					}
					else if (node.IsKindEqual(SyntaxKind.PreDecrementExpression,
						SyntaxKind.PreIncrementExpression))
					{
						idName = ((PrefixUnaryExpressionSyntax)node).Operand as IdentifierNameSyntax;
					}

					if (idName != null && AreNodesSomeVariable(model, variable, idName))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Climbs from the lambda toward the loop body, and the first ancestor for which checkUsing
		/// returns non-null decides the answer. The closures are declared as null first so they can
		/// call one another recursively.
		/// </summary>
		private bool IsAddedToCollectionOrRunAsTask(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousFunctionExpressionSyntax lambda, IdentifierNameSyntax node, DataState state)
		{
			Func<ITypeSymbol, bool> checkArg = null;
			Func<SyntaxNode, bool> checkVar = null;
			Func<SyntaxNode, SyntaxNode, bool> checkAssignment = null;
			Func<SyntaxNode, bool?> checkUsing = null;
			Func<SyntaxNode, bool> mainCalc = null;

			var processedNodes = new List<SyntaxNode>();

			// True when exp names a loop-visible variable other than the captured one, i.e. a
			// container living across iterations.
			checkVar = exp => state.Variables.Any(x => !AreNodesSomeVariable(model, x, node) && AreNodesSomeVariable(model, exp, x));

			// Accepts types that can hold or defer the lambda: delegates, and types whose
			// namespace starts with System.Threading. It also accepts types named Lazy or
			// IEnumerable, and Tuple types with such an argument, checked recursively.
			checkArg = typeSmb =>
			{
				if (typeSmb != null && (typeSmb.IsSubclassOf(model, typeof(Delegate)) || typeSmb.TypeKind == TypeKind.Delegate
						|| (typeSmb.ContainingNamespace != null && SymbolNameCache.GetCachedSymbolString(typeSmb.ContainingNamespace)?.StartsWith(typeof(Thread).Namespace, StringComparison.InvariantCulture) == true)
						|| typeSmb.Name.Equals("Lazy", StringComparison.InvariantCulture) || typeSmb.Name.Equals(nameof(System.Collections.IEnumerable), StringComparison.InvariantCulture)
						|| (typeSmb.IsSubclassOf(model, typeof(Tuple)) && typeSmb is INamedTypeSymbol _type
							&& _type.TypeArguments.Any(x => checkArg(x)))))
				{
					return true;
				}

				return false;
			};

			// Finds the next identifier after baseNode in the loop body that refers to val and was
			// not already processed, then restarts the climb from there. This follows a lambda
			// through a local, e.g. var f = () => i; list.Add(f).
			checkAssignment = (baseNode, val) =>
			{
				bool isProc = false;

				foreach (var item in state.CycleBody.DescendantNodes())
				{
					if (baseNode == item)
					{
						isProc = true;
					}
					else if (isProc && item.IsKind(SyntaxKind.IdentifierName) && !processedNodes.Any(z => z == item || z.Contains(item) || item.Contains(z))
						&& AreNodesSomeVariable(model, item, val))
					{
						// Reassigning the captured node changes what checkVar excludes and what
						// the dictionary branch searches for in later checks.
						node = (IdentifierNameSyntax)item;
						return mainCalc(item);
					}
				}

				return false;
			};

			checkUsing = x =>
			{
				if (x.IsKindEqual(SyntaxKind.VariableDeclarator))
				{
					// Recording processed declarators and assignments stops checkAssignment from
					// finding the same site again and looping.
					processedNodes.Add(x);

					var value = (x as VariableDeclaratorSyntax)?.Initializer?.Value;

					return checkArg(model.GetTypeSymbol(value)) && checkAssignment(x, x);
				}

				// For new Thread(...) and similar, a passing type returns null at the end, so the
				// climb continues to a call such as .Start().
				if (x.IsKindEqual(SyntaxKind.ObjectCreationExpression))
				{
					if (!checkArg(model.GetTypeSymbol(x)))
					{
						return false;
					}
				}
				else if (x.IsKindEqual(SyntaxKind.AddAssignmentExpression,
					SyntaxKind.SimpleAssignmentExpression))
				{
					var assignment = (AssignmentExpressionSyntax)x;

					var expression = assignment.Left
						.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs | WrappingExpressions.Parenthesize | WrappingExpressions.SuppressNullable);
					var typSmbl = model.GetTypeSymbol(expression);

					if (typSmbl == null)
					{
						return false;
					}

					// arr[k] = lambda escapes only when arr itself is a loop-visible variable.
					if (expression.IsKindEqual(SyntaxKind.ElementAccessExpression))
					{
						return checkArg(typSmbl) && checkVar(((ElementAccessExpressionSyntax)expression).Expression);
					}

					// handler += lambda on a delegate-typed loop-visible variable escapes
					// immediately; otherwise the assigned target is followed below.
					if (x.IsKind(SyntaxKind.AddAssignmentExpression))
					{
						if (typSmbl.IsSubclassOf(model, typeof(Delegate)) || typSmbl.TypeKind == TypeKind.Delegate)
						{
							if (checkVar(expression))
							{
								return true;
							}
						}
					}

					processedNodes.Add(x);

					return checkArg(typSmbl) && checkAssignment(x, assignment.Left);
				}
				else if (x.IsKind(SyntaxKind.InvocationExpression))
				{
					var invocationStmt = (InvocationExpressionSyntax)x;

					// Only calls of the form receiver.Method(...) are examined; other invocations
					// end the climb with false.
					if (invocationStmt.Expression.IsKind(SyntaxKind.SimpleMemberAccessExpression))
					{
						var member = (MemberAccessExpressionSyntax)invocationStmt.Expression;

						var methodSmb = model.GetSymbol(x) as IMethodSymbol;
						var expressionTypSmb = model.GetTypeSymbol(member.Expression);
						var methodName = member.Name?.Identifier.Text as string;

						if (methodSmb != null && expressionTypSmb != null && !string.IsNullOrEmpty(methodName))
						{
							// Task.Start and Thread.Start count as escaping whatever their
							// receiver is.
							if (methodSmb.ReceiverType != null && SymbolNameCache.GetCachedSymbolString(methodSmb.ReceiverType)?.Equals(typeof(Task).FullName, StringComparison.InvariantCulture) == true)
							{
								if (methodSmb.Name?.Equals(nameof(Task.Start), StringComparison.InvariantCulture) == true)
								{
									return true;
								}
							}

							if (methodSmb.ReceiverType != null && SymbolNameCache.GetCachedSymbolString(methodSmb.ReceiverType)?.Equals(typeof(Thread).FullName, StringComparison.InvariantCulture) == true)
							{
								if (methodSmb.Name?.Equals(nameof(Thread.Start), StringComparison.InvariantCulture) == true)
								{
									return true;
								}
							}

							// Enumerable methods returning an IEnumerable keep the climb going, so
							// a deferred Select chain is followed to its consumer. Other
							// Enumerable methods fall through to false.
							if (methodSmb.ContainingType?.FullName().Equals(typeof(Enumerable).FullName, StringComparison.InvariantCulture) == true)
							{
								if (methodSmb.ReturnType?.Name.Equals(nameof(System.Collections.IEnumerable), StringComparison.InvariantCulture) == true)
								{
									return null;
								}
							}
							else if (expressionTypSmb.IsSubclassOf(model, typeof(System.Collections.IList)))
							{
								if (methodName.Equals("Add", StringComparison.InvariantCulture)
									|| methodName.Equals("Insert", StringComparison.InvariantCulture))
								{
									return checkArg(methodSmb.Parameters.FirstOrDefault()?.Type) && checkVar(member.Expression);
								}
							}
							else if (expressionTypSmb.IsSubclassOf(model, typeof(System.Collections.IDictionary)))
							{
								if (methodName.Equals("Add", StringComparison.InvariantCulture)
									|| methodName.Equals("Insert", StringComparison.InvariantCulture))
								{
									// Needs both parameters and both arguments before indexing
									// into them.
									if (methodSmb.Parameters.Length < 2 || invocationStmt.ArgumentList.Arguments.Count < 2)
									{
										return false;
									}

									var list = new List<bool>();

									// Checks the key's parameter type if the key argument contains
									// the captured identifier, otherwise the value's.
									if (invocationStmt.ArgumentList.Arguments[0].Contains(node))
									{
										list.Add(checkArg(methodSmb.Parameters[0].Type));
									}
									else
									{
										list.Add(invocationStmt.ArgumentList.Arguments[1].Contains(node) && checkArg(methodSmb.Parameters[1].Type));
									}

									return list.Contains(true) && checkVar(member.Expression);
								}
							}
							else if (expressionTypSmb.IsSubclassOf(model, typeof(System.Collections.Stack)))
							{
								if (methodName.Equals("Push", StringComparison.InvariantCulture))
								{
									return checkArg(methodSmb.Parameters.FirstOrDefault()?.Type) && checkVar(member.Expression);
								}
							}
							else if (expressionTypSmb.IsSubclassOf(model, typeof(System.Collections.Queue)))
							{
								if (methodName.Equals("Enqueue", StringComparison.InvariantCulture))
								{
									return checkArg(methodSmb.Parameters.FirstOrDefault()?.Type) && checkVar(member.Expression);
								}
							}
							else if (expressionTypSmb.IsSubclassOf(model, typeof(ThreadPool)) &&
									methodName.Equals(nameof(ThreadPool.QueueUserWorkItem), StringComparison.InvariantCulture))
							{
								return checkArg(methodSmb.Parameters.FirstOrDefault()?.Type);
							}
						}
					}

					return false;
				}

				// Any other ancestor kind is neutral and the climb continues.
				return null;
			};

			// Stops below state.CycleBody, so nothing outside the current loop body decides;
			// reaching the body or the root gives false.
			mainCalc = procNode =>
			{
				var mainNode = procNode;

				while (mainNode.Parent != null && mainNode.Parent != state.CycleBody)
				{
					mainNode = mainNode.Parent;

					var result = checkUsing(mainNode);

					if (result != null)
					{
						return (bool)result;
					}
				}

				return false;
			};

			return mainCalc(lambda);
		}

		/// <summary>
		/// Each of the three lambda forms forwards to JoinLambda unchanged.
		/// </summary>
		public void VisitAnonymousMethodExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			AnonymousMethodExpressionSyntax node,
			AnalysisResults results)
		{
			JoinLambda(model, visitInfo, node, results);
		}

		public void VisitParenthesizedLambdaExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ParenthesizedLambdaExpressionSyntax node,
			AnalysisResults results)
		{
			JoinLambda(model, visitInfo, node, results);
		}

		public void VisitSimpleLambdaExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			SimpleLambdaExpressionSyntax node,
			AnalysisResults results)
		{
			JoinLambda(model, visitInfo, node, results);
		}

		/// <summary>
		/// Each loop kind passes its body statement, whose Parent is the loop statement scanned by
		/// IsChangedVariable.
		/// </summary>
		public void VisitWhileStatement(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			WhileStatementSyntax node,
			AnalysisResults results)
		{
			JoinCycle(model, visitInfo, node.Statement, results);
		}

		public void VisitDoStatement(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			DoStatementSyntax node,
			AnalysisResults results)
		{
			JoinCycle(model, visitInfo, node.Statement, results);
		}

		public void VisitForEachStatement(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ForEachStatementSyntax node,
			AnalysisResults results)
		{
			JoinCycle(model, visitInfo, node.Statement, results);
		}

		public void VisitForEachVariableStatement(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ForEachVariableStatementSyntax node,
			AnalysisResults results)
		{
			JoinCycle(model, visitInfo, node.Statement, results);
		}

		public void VisitForStatement(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ForStatementSyntax node,
			AnalysisResults results)
		{
			JoinCycle(model, visitInfo, node.Statement, results);
		}

		/// <summary>
		/// One node per loop in the current nest, forming a tree through Owner and Childs.
		/// </summary>
		private class DataState
		{
			public List<DataState> Childs { get; set; } = new List<DataState>();

			public DataState Owner { get; set; }

			public SyntaxNode CycleBody { get; set; }

			public SyntaxNode[] Variables { get; set; }

			public List<IdentifierNameSyntax> Alerts { get; set; } = new List<IdentifierNameSyntax>();

			/// <summary>
			/// Recursively concatenates this state's alerts with those of all nested loops,
			/// evaluated lazily when enumerated.
			/// </summary>
			public IEnumerable<IdentifierNameSyntax> DescendantAlerts => Alerts.Concat(Childs.SelectMany(x => x.DescendantAlerts));
		}
	}
}
