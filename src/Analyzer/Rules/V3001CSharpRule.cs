/*
 * Reports binary expressions and binary patterns whose two sides, or two operands inside a chain
 * of the same operator, are equivalent, such as a == a or x || y || x. Both visitor entry points
 * pass the node's left side, right side and operator to OnVisit. OnVisit reuses the findings
 * dictionary already tagged on the parent container, or creates one and attaches
 * VisitInfo_AfterBlockVisit to report it after the node visit. ApplyRuleV3001 filters out kinds of
 * operands that are never reported, and FindDuplicateSubExpressions flattens same-operator chains
 * recursively and compares every left/right pair. A size guard turns the rule off for very large
 * expressions until the current node's visit ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3001CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule, IVisitBinaryPatternRule
	{
		public const string errorCode = "V3001";
		/// <summary>
		/// Rule-level CWE id; each finding gets its own id from CWEToOperatorsRelations when it is
		/// reported.
		/// </summary>
		private const uint CWEIndeterminate = 0u;
		private const uint CWEAlwaysTrue = 571u;
		private const uint CWEAlwaysFalse = 570u;

		/// <summary>
		/// Maps a CWE id to the operators whose equal-operand form is always true (571) or always
		/// false (570); the key is uint? so that an operator found in neither set gives a null key,
		/// which becomes 0.
		/// </summary>
		private static readonly Dictionary<uint?, HashSet<string>> CWEToOperatorsRelations =
			new Dictionary<uint?, HashSet<string>>
			{
				[CWEAlwaysTrue] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "<=", ">=", "==" },
				[CWEAlwaysFalse] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "<", ">", "!=" },
			};

		/// <summary>
		/// One finding: the level to report, the operator of the expression where it was found, and
		/// the right-hand duplicate whose line is reported along with the left one.
		/// </summary>
		public struct ErrorData
		{
			public uint level;
			public SyntaxToken operatorToken;
			public SyntaxNode symmetricNode;

			public ErrorData(uint level, SyntaxToken operatorToken, SyntaxNode symmetricNode)
			{
				this.level = level;
				this.operatorToken = operatorToken;
				this.symmetricNode = symmetricNode;
			}
		}

		/// <summary>
		/// Level written into every finding; nothing in this class changes it from 1.
		/// </summary>
		public uint Level { get; private set; } = 1;

		public AnalyzerType AnalyzerType => AnalyzerType.General;

		public string ErrorCode => errorCode;

		public uint CWEId => CWEIndeterminate;

		/// <summary>
		/// Instance state shared across visits; while it is false, OnVisit ignores every binary
		/// node, including nested ones.
		/// </summary>
		private bool _enabled = true;

		public void VisitBinaryPattern(SemanticModelAdapter model, VisitInfo visitInfo, BinaryPatternSyntax node, AnalysisResults results)
		{
			OnVisit(model, visitInfo, node, node.Left, node.Right, node.OperatorToken);
		}

		public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
		{
			OnVisit(model, visitInfo, node, node.Left, node.Right, node.OperatorToken);
		}

		private void OnVisit(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			SyntaxNode node,
			SyntaxNode left,
			SyntaxNode right,
			SyntaxToken operatorToken)
		{
			if (!_enabled)
				return;

			if (ExpressionIsTooBig(node))
			{
				//This rule can not handle to big expresion in reasonable period of time
				_enabled = false;
				// Turns the rule back on once the oversized node has been visited, so its nested
				// binaries are skipped as well.
				visitInfo.AfterNodeVisit += EnableRule;
				return;
			}

			// A non-null result means an enclosing visit already owns a findings dictionary, so
			// this node's findings are added to it and reported only once, by that owner.
			var errorData = visitInfo.ParentContainer.GetLastTag<Dictionary<SyntaxNode, ErrorData>>(this);

			if (errorData != null)
			{
				ApplyRuleV3001(model, left, right, operatorToken, node, errorData);
				return;
			}

			errorData = new Dictionary<SyntaxNode, ErrorData>();

			visitInfo.Tag.Set(this, errorData);
			// The handler registered here is what turns the collected findings into reported
			// errors.
			visitInfo.AfterNodeVisit += VisitInfo_AfterBlockVisit;

			ApplyRuleV3001(model, left, right, operatorToken, node, errorData);
		}

		/// <summary>
		/// Counts binary expression and binary pattern nodes, the node itself included, and stops
		/// early at maxCount; with the default, the 1500th such node returns true.
		/// </summary>
		bool ExpressionIsTooBig(SyntaxNode exprNode, int maxCount = 1500)
		{
			int expressionCount = 0;
			foreach (var node in exprNode.DescendantNodesAndSelf())
			{
				if (node is BinaryExpressionSyntax || node is BinaryPatternSyntax)
					expressionCount++;

				if (expressionCount >= maxCount)
					return true;
			}

			return false;
		}

		private void EnableRule(object sender, AfterBlockVisitEventArgs e)
		{
			_enabled = true;
		}

		private void VisitInfo_AfterBlockVisit(object sender, AfterBlockVisitEventArgs e)
		{
			var errorContainer = e.VisitInfo.Tag.Get<Dictionary<SyntaxNode, ErrorData>>(this);
			if (errorContainer == null)
				return;

			foreach (var errorNode in errorContainer)
			{
				// Finds the first set containing the operator's value: "<=" gives 571 and "!="
				// gives 570, while "&&" matches neither set, so the default pair's null key
				// becomes 0.
				uint cweId = CWEToOperatorsRelations.FirstOrDefault(item => item.Value.Contains<object>(errorNode.Value.operatorToken.Value)).Key.GetValueOrDefault();

				var positions = new List<int>
				{
					errorNode.Key.GetLineNumber(),
					errorNode.Value.symmetricNode.GetLineNumber()
				};

				// Distinct collapses the two positions when both duplicates are on the same line,
				// so one line is reported.
				e.Results.AppendError(this, positions.Distinct(),
					string.Format(AnalyzerResources.V3001Message, errorNode.Value.operatorToken),
					string.Format(AnalyzerResources.V3001VerboseMessage, errorNode.Key.GetNormalizedText(), errorNode.Value.operatorToken),
					errorNode.Value.level,
					cweId,
					"",
					null);
			}
		}

		private void SafeAddNodeToContainer(Dictionary<SyntaxNode, ErrorData> container, SyntaxNode node, SyntaxNode symmetricNode, uint level,
			SyntaxNode root, SyntaxToken rootToken)
		{
			if (container == null || node == null || root == null)
				return;

			// The first finding recorded for a left node wins; later pairs that share that left
			// node are dropped.
			if (container.ContainsKey(node))
				return;

			container.Add(node, new ErrorData(level, rootToken, symmetricNode));
		}

		void ApplyRuleV3001(
			SemanticModelAdapter model,
			SyntaxNode left,
			SyntaxNode right,
			SyntaxToken operatorToken,
			SyntaxNode node,
			Dictionary<SyntaxNode, ErrorData> errorNodesContainer)
		{
			// Code marked as unit test is not analysed at all.
			if (node.IsInsideUnitTestMarked(model))
				return;
			uint currentLevel = Level;

			SkipParenthesizeIsNeeded(ref left, ref right, operatorToken, model);

			if (left == null || right == null)
				return;

			if (!IsInterestedOperation(operatorToken))
				return;

			var leftITypeSymbol = model.GetTypeSymbol(left);
			var rightITypeSymbol = model.GetTypeSymbol(right);

			// Two numeric literals, such as 1 == 1, are never reported.
			if (left.IsKind(SyntaxKind.NumericLiteralExpression) && right.IsKind(SyntaxKind.NumericLiteralExpression))
			{
				return;
			}

			// Equal string or char literals, for example "a" == "a", are reported immediately,
			// without searching sub-expressions.
			if (left.IsKind(SyntaxKind.StringLiteralExpression) && right.IsKind(SyntaxKind.StringLiteralExpression) || left.IsKind(SyntaxKind.CharacterLiteralExpression) && right.IsKind(SyntaxKind.CharacterLiteralExpression))
			{
				if (SyntaxNodeUtils.AreConstantNodesEqual(model, left, right, SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue))
				{
					SafeAddNodeToContainer(errorNodesContainer, left, right, currentLevel, node, operatorToken);
					return;
				}
			}

			// For |, ^, & and %, pairs where both sides are reference types, or where neither side
			// passes IsBaseType, are not analysed.
			if (operatorToken.IsOperatorEqual("|") || operatorToken.IsOperatorEqual("^") || operatorToken.IsOperatorEqual("&") || operatorToken.IsOperatorEqual("%"))
			{
				if (leftITypeSymbol is { IsReferenceType: true } && rightITypeSymbol is { IsReferenceType: true })
				{
					return;
				}

				if (leftITypeSymbol?.IsBaseType() != true && rightITypeSymbol?.IsBaseType() != true)
				{
					return;
				}
			}

			if (operatorToken.IsOperatorEqual("-") || operatorToken.IsOperatorEqual("/") || operatorToken.IsOperatorEqual("%"))
			{
				if (left.IsKind(SyntaxKind.NumericLiteralExpression) && right.IsKind(SyntaxKind.NumericLiteralExpression))
				{
					return;
				}
			}

			if (operatorToken.IsOperatorEqual("==") || operatorToken.IsOperatorEqual("!="))
			{
				if (leftITypeSymbol?.Name == typeof(float).Name || rightITypeSymbol?.Name == typeof(double).Name) //skip floating point types
				{
					return;
				}
			}

			//if the rule is relevant only if it is applicant to functions
			var leftExpressionTypeSymbol = ((left as InvocationExpressionSyntax)?.Expression as MemberAccessExpressionSyntax)?.Expression;
			var rightExpressionTypeSymbol = ((right as InvocationExpressionSyntax)?.Expression as MemberAccessExpressionSyntax)?.Expression;
			// Pairs of member calls where either receiver's type is named Random, such as r.Next()
			// - r.Next(), are skipped.
			if (leftExpressionTypeSymbol != null && rightExpressionTypeSymbol != null)
			{
				if (string.Equals(model.GetTypeSymbol(leftExpressionTypeSymbol)?.Name, typeof(Random).Name)
					|| string.Equals(model.GetTypeSymbol(rightExpressionTypeSymbol)?.Name, typeof(Random).Name))
				{
					return;
				}
			}

			// sizeof operands are compared by constant value; sizeof(int) == sizeof(int) gives 4
			// and 4 and is reported.
			if (left is SizeOfExpressionSyntax && right is SizeOfExpressionSyntax)
			{
				var leftConstValue = model.GetConstantValue(left);
				var rightConstValue = model.GetConstantValue(right);
				if (leftConstValue.HasValue && rightConstValue.HasValue)
				{
					if (leftConstValue.Value.Equals(rightConstValue.Value))
					{
						SafeAddNodeToContainer(errorNodesContainer, left, right, currentLevel, node, operatorToken);
						return;
					}
				}
			}

			// Each duplicate pair found at any depth becomes a finding keyed by its left node.
			foreach (var item in FindDuplicateSubExpressions(model, left, right, operatorToken))
				SafeAddNodeToContainer(errorNodesContainer, item.Item1, item.Item2, item.Item3, node, operatorToken);
		}

		/// <summary>
		/// Operator text is trimmed before matching; the pattern keywords "or" and "and" and the
		/// "??" operator are accepted along with the symbolic operators.
		/// </summary>
		private bool IsInterestedOperation(SyntaxToken token)
		{
			string op = token.Text.Trim();
			return op == "<" || op == ">" ||
					op == "-" || op== "/" || op == "%" ||
					op == "|" || op == "^" || op == "&" ||
					op == "<=" || op == ">=" || op == "==" || op == "!=" ||
					op == "&&" || op == "||" || op == "or" || op == "and" || op== "??";
		}

		/// <summary>
		/// Returns (left duplicate, right duplicate, level) tuples. A pair is reported only when no
		/// check sets levelChanged. The method then recurses into same-operator chains on both
		/// sides, so a skipped pair does not stop the search below it.
		/// </summary>
		List<Tuple<SyntaxNode, SyntaxNode, uint>> FindDuplicateSubExpressions(SemanticModelAdapter model, SyntaxNode left, SyntaxNode right, SyntaxToken operatorToken)
		{
			// Throws InsufficientExecutionStackException instead of overflowing the stack when the
			// recursion over a deep chain runs low on stack.
			RuntimeHelpers.EnsureSufficientExecutionStack();
			List<Tuple<SyntaxNode, SyntaxNode, uint>> result = new List<Tuple<SyntaxNode, SyntaxNode, uint>>();
			uint currentLevel = Level;

			var nodeComparrisonOptions = SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue
				| SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess
				| SyntaxNodeUtils.NodesComparrisonOptions.NoCompareObjectCreationExpressions;

			// Leading unary minus or plus is removed, so -x and x compare as x and x. The later
			// checks use left.Parent and right.Parent to see whether a side was negated.
			if (left.IsKindEqual(SyntaxKind.UnaryMinusExpression, SyntaxKind.UnaryPlusExpression))
			{
				left = (left as PrefixUnaryExpressionSyntax).Operand;
			}

			if (right.IsKindEqual(SyntaxKind.UnaryMinusExpression, SyntaxKind.UnaryPlusExpression))
			{
				right = (right as PrefixUnaryExpressionSyntax).Operand;
			}

			var levelChanged = false;
			{
				var leftExpr = left.SkipParenthesize();
				var rightExpr = right.SkipParenthesize();

				var leftExprType = model.GetTypeSymbol(leftExpr);

				// Numeric-like left operands are not reported when exactly one side is a binary
				// expression.
				if (leftExprType?.IsBaseType() == true 
					&& leftExprType.SpecialType != SpecialType.System_Boolean
					&& leftExprType.SpecialType != SpecialType.System_String
					&& leftExprType.TypeKind != TypeKind.Enum
					&& (leftExpr is BinaryExpressionSyntax) != (rightExpr is BinaryExpressionSyntax)
					)
				{
					levelChanged = true;
				}
			}

			if (!levelChanged)
			{
				if (left is PatternSyntax leftPatternExpr && right is PatternSyntax rightPatternExpr
					&& SyntaxNodeUtils.ComparePatterns(model, leftPatternExpr, rightPatternExpr, nodeComparrisonOptions)
					|| left is ExpressionSyntax leftExpr && right is ExpressionSyntax rightExpr
					&& SyntaxNodeUtils.CompareExpressions(model, leftExpr, rightExpr, nodeComparrisonOptions))
				{
					// For a - b - b, parsed as ((a - b) - b), the recursion pairs b with b. Left b
					// sits in the right side of the parent a - b, which has the same operator, so
					// it is skipped; x - x has no such parent and is reported.
					if (operatorToken.Text is "-" or "/" or "%")
					{
						// skip cases: 'X - -Y'
						if (!(operatorToken.Text == "-" && (right.Parent.IsKind(SyntaxKind.UnaryMinusExpression))))
						{
							if (left.Parent is BinaryExpressionSyntax parentBinaryExpr)
							{
								if (parentBinaryExpr.Right.Contains(left) &&
									parentBinaryExpr.OperatorToken.IsOperatorEqual(operatorToken))
								{
									levelChanged = true;
								}
							}
							else if (left.Parent is PrefixUnaryExpressionSyntax prefixUnaryExpr && prefixUnaryExpr.IsKind(SyntaxKind.UnaryMinusExpression))
							{
								if (prefixUnaryExpr.OperatorToken.IsOperatorEqual(operatorToken))
								{
									levelChanged = true;
								}
							}
							else
							{
								levelChanged = true;
							}
						}
					}
					else if (operatorToken.Text is "+" or "&")
					{
						// For + and &, a pair where only one side was negated, such as x + -x, is
						// not reported.
						if (left.Parent.IsKind(SyntaxKind.UnaryMinusExpression) && !right.Parent.IsKind(SyntaxKind.UnaryMinusExpression)
							|| right.Parent.IsKind(SyntaxKind.UnaryMinusExpression) && !left.Parent.IsKind(SyntaxKind.UnaryMinusExpression))
						{
							levelChanged = true;
						}
					}

					if (!levelChanged)
					{
						// A constant left operand of a boolean or bitwise operator is not reported
						// unless it is a binary expression or binary pattern with a different
						// operator; enum operands are excluded from this check.
						if (operatorToken.IsBoolOperation() || operatorToken.IsBitwiseOperation())
						{
							var leftoperand = model.GetTypeSymbol(left);
							var rightoperand = model.GetTypeSymbol(right);
							if (!(leftoperand?.TypeKind == TypeKind.Enum) && !(rightoperand?.TypeKind == TypeKind.Enum))
							{
								var constValue = model.GetConstantValue(left);
								if (constValue.HasValue)
								{
									if (left.SkipParenthesize() is not BinaryExpressionSyntax binaryExpression
										|| binaryExpression.OperatorToken.IsOperatorEqual(operatorToken))
									{
										if (left.SkipParenthesize() is not BinaryPatternSyntax binaryPattern
											|| binaryPattern.OperatorToken.IsOperatorEqual(operatorToken))
										{
											levelChanged = true;
										}
									}
								}
							}
						}
					}

					if (!levelChanged)
					{
						// Calls whose lowercased name contains an entry of excludeFunctionNames,
						// for example ReadByte containing "read", keep reader.ReadByte() ==
						// reader.ReadByte() from being reported.
						foreach (var invocationExpr in left.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>())
						{
							string? exprName = invocationExpr.Expression.SkipParenthesize().GetTokenName()?.ToString().ToLower();

							if (exprName != null && excludeFunctionNames.Any(exprName.Contains))
							{
								levelChanged = true;
								break;
							}
						}
					}

					var declInfoOfMethod = DeclarationInfoUtils.GetInfoOfContainingDeclaration(left, model);

					if (!levelChanged)
					{
						// For each dependency symbol, takes the recorded changes that start
						// between the start of left and the start of right. The pair is skipped if
						// one inside left is flagged PotentialReassignment, or if left uses that
						// symbol and one after left's end is flagged.
						foreach (var item in declInfoOfMethod.ChangePositionsOfDependencies)
						{
							var changeInfos = item.Value.Where(info => info.Item1.Span.Start >= left.Span.Start
								&& info.Item1.Span.Start < right.Span.Start);

							if (changeInfos.Any())
							{
								var allChanges = changeInfos.Where(info => left.Span.Contains(info.Item1.Span));
								var afterChanges = changeInfos.Where(info => info.Item1.Span.Start > left.Span.End);

								if (allChanges.Any() && allChanges.Any(info => (info.Item3 & ValueChangeFlags.PotentialReassignment) != 0))
								{
									levelChanged = true;
								}

								if (!levelChanged)
								{
									foreach (var item2 in left.DescendantNodesAndSelf())
									{
										if (model.TryGetSymbol(item2, out ISymbol symbol) && symbol.Equals(item.Key))
										{
											if (afterChanges.Any(info => (info.Item3 & ValueChangeFlags.PotentialReassignment) != 0))
											{
												levelChanged = true;
											}
										}
									}
								}
							}
						}
					}

					if (!levelChanged)
					{
						result.Add(new Tuple<SyntaxNode, SyntaxNode, uint>(left, right, currentLevel));
					}
				}
			}

			SkipParenthesizeIsNeeded(ref left, ref right, operatorToken, model);
			// The non-short-circuit | makes both calls run, so leftNext and rightNext are both
			// assigned before the loops read them.
			if (FindExpressionsToAnalyze(left, out var leftNext) | FindExpressionsToAnalyze(right, out var rightNext))
			{
				foreach (var rightChild in rightNext)
				{
					foreach (var leftChild in leftNext)
					{
						result.AddRange(FindDuplicateSubExpressions(model, leftChild, rightChild, operatorToken));
					}
				}
			}

			return result;

			// Returns the operands of a node whose operator equals operatorToken, right first; any
			// other node is returned alone. For a || b under || this gives [b, a], and for c it
			// gives [c].
			bool FindExpressionsToAnalyze(SyntaxNode current, out List<SyntaxNode> next)
			{
				next = new List<SyntaxNode>();

				if (current is BinaryPatternSyntax currentAsBinaryPattern && currentAsBinaryPattern.OperatorToken.IsOperatorEqual(operatorToken))
				{
					next.Add(currentAsBinaryPattern.Right);
					next.Add(currentAsBinaryPattern.Left);

					return true;
				}
				else if (current is BinaryExpressionSyntax currentAsBinaryExpression && currentAsBinaryExpression.OperatorToken.IsOperatorEqual(operatorToken))
				{
					next.Add(currentAsBinaryExpression.Right);
					next.Add(currentAsBinaryExpression.Left);

					return true;
				}
				else
				{
					next.Add(current);

					return false;
				}
			}
		}


		/// <summary>
		/// Left is always unwrapped. Right stays parenthesized for - and /, and for boolean
		/// operators other than &amp;&amp; and || when right is a binary with such an operator. In
		/// a - (b - c), the parenthesized right is therefore not flattened into the chain, because
		/// it is not a BinaryExpressionSyntax.
		/// </summary>
		void SkipParenthesizeIsNeeded(ref SyntaxNode left, ref SyntaxNode right, SyntaxToken operatorToken, SemanticModelAdapter model)
		{
			left = left.SkipParenthesize();
			var rightSkip = right.SkipParenthesize();
			if (operatorToken.Text is not ("-" or "/") && (
				!operatorToken.IsBoolOperation()
				|| operatorToken.Text is "&&" or "||"
				|| rightSkip is not BinaryExpressionSyntax rightSkipParent
				|| !rightSkipParent.OperatorToken.IsBoolOperation()
				|| rightSkipParent.OperatorToken.Text is "&&" or "||"))
			{
				right = rightSkip;
			}
		}

		/// <summary>
		/// Matched as lowercase substrings of invoked member names.
		/// </summary>
		private static readonly string[] excludeFunctionNames = { "send", "read", "write", "move", "pop", "push" };
	}
}
