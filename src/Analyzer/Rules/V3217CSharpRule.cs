/*
 * Reports integer overflow and underflow in C# code by asking the semantic model for the integer
 * virtual value of binary, unary, cast and compound-assignment expressions and reading its
 * overflow state. The walker calls the Visit methods as it enters nodes, and many of them defer
 * their work to AfterNodeVisit handlers that run once the node's subtree has been walked. Shared
 * fields carry context between visits: a depth counter for checked or unchecked code, a flag for
 * GetHashCode bodies, the binary expression already reported, and a queue of postfix expressions
 * drained by the enclosing declarator, assignment or expression statement. Values passed to calls,
 * constructors and property setters are checked across methods through overflow annotations on
 * those values.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.CommonTypes;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	/// <summary>
	/// Fields are set on entering a node and cleared in AfterNodeVisit handlers, so their values
	/// depend on the walker raising Visit calls and after-visit events in tree order.
	/// </summary>
	public class V3217CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule,
									IVisitCheckedStatementRule, IVisitCheckedExpressionRule,
									IVisitPrefixUnaryExpressionRule, IVisitPostfixUnaryExpressionRule, IVisitVariableDeclaratorRule,
									IVisitAssignmentExpressionRule, IVisitExpressionStatementRule,
									IVisitMethodDeclarationRule,
									IVisitInvocationExpressionRule,
									IVisitObjectCreationExpressionRule, IVisitImplicitObjectCreationExpressionRule, IVisitCastExpressionRule
	{
		#region rule: error code

		public static readonly string errorCode = "V3217";

		public string ErrorCode => errorCode;

		#endregion

		#region rule: level of confidence
		/// <summary>
		/// Default confidence, used for interprocedural reports; intraprocedural reports pass
		/// either _taintErrorLevel or null.
		/// </summary>
		public uint Level => 1;
		/// <summary>
		/// Level given to taint reports, to possible (not definite) overflows outside loops and to
		/// cast reports.
		/// </summary>
		private const uint _taintErrorLevel = 3;

		/// <summary>
		/// Words substituted into the message templates; VisitBinaryExpression also compares its
		/// chosen word back to _overflow to pick the CWE id.
		/// </summary>
		private const string _overflow = "overflow";
		private const string _underflow = "underflow";
		#endregion

		#region rule: CWE-ID
		/// <summary>
		/// CWE-190 is integer overflow and CWE-191 integer underflow; GetCWE maps a definite
		/// overflow direction onto one of them.
		/// </summary>
		private uint _CWEIdOverflow => 190;
		private uint _CWEIdUnderflow => 191;
		/// <summary>
		/// The rule-level CWE is always the overflow id; individual reports pass their own id.
		/// </summary>
		public uint CWEId => _CWEIdOverflow;
		#endregion

		public AnalyzerType AnalyzerType => AnalyzerType.SecuirtyObmeRix;

		/// <summary>
		/// Set when a binary expression is reported and reset after that node's visit, so binary,
		/// cast and assignment visits inside it are skipped and one expression yields one warning.
		/// </summary>
		private BinaryExpressionSyntax? _parentBinaryExpressionSyntax = null;
		/// <summary>
		/// Set by ProcessCastExpression when a cast is reported and cleared again in the same
		/// after-visit handler; ProcessAssignmentExpression checks it.
		/// </summary>
		private CastExpressionSyntax? _parentCastExpressionSyntax = null;
		/// <summary>
		/// Nesting depth of checked and unchecked statements and expressions, which Roslyn models
		/// with one syntax type per form; while above zero, intraprocedural checks are skipped.
		/// </summary>
		private int _checkedDeep = 0;
		/// <summary>
		/// True while inside a method named GetHashCode; intraprocedural checks are skipped there.
		/// </summary>
		private bool _insideGetHashCode = false;

		/// <summary>
		/// Postfix expressions wait here until the enclosing declarator, assignment or expression
		/// statement has been walked; each of those Visit methods clears the queue on entry and
		/// drains it in an after-visit handler.
		/// </summary>
		private List<PostfixUnaryExpressionSyntax> _postfixUnaryExpressionsForProcessing = new List<PostfixUnaryExpressionSyntax>();

		#region ProcessVisit
		/// <summary>
		/// Decides whether a binary expression is a taint finding and returns the operand
		/// responsible through taintedNode. A tainted operand spanning the full type range counts
		/// when the other factor of a multiplication is never exactly 0 or 1; failing that, when
		/// the result's overflow state is without restriction, a tainted operand counts if its
		/// ranges reach a quarter of the type bounds. Left is tested before right in both cases.
		/// </summary>
		internal static bool IsUntrustedAssignment(
			BinaryExpressionSyntax node,
			IntegerVirtualValue binaryValue,
			IntegerVirtualValue leftValue,
			IntegerVirtualValue rightValue,
			out SyntaxNode? taintedNode
		)
		{
			// Stays null whenever the method returns false.
			taintedNode = null;

			// A binary expression connected to the contract expression of its own value is not a
			// taint finding, unless that contract comes from an invocation.
			if (binaryValue.ContractType != ContractType.Invocation &&
				node.AreConnectedNodes(binaryValue.ContractExpression))
				return false;

			// IsFactorNotZeroOrOne is false for anything but multiplication, so this branch and
			// the next fire only on '*'.
			if (leftValue.ContainsAnnotation<OriginType>(OriginType.TaintedObject) &&
				HasFullRange(node, leftValue) &&
				IsFactorNotZeroOrOne(node, rightValue))
			{
				taintedNode = node.Left;

				return true;
			}
			else if (rightValue.ContainsAnnotation<OriginType>(OriginType.TaintedObject) &&
				HasFullRange(node, rightValue) &&
				IsFactorNotZeroOrOne(node, leftValue))
			{
				taintedNode = node.Right;

				return true;
			}
			else if (binaryValue.PossiblyOverflowed is IntegerVirtualValue.OverflowState.OverflowWithoutRestriction or
				 IntegerVirtualValue.OverflowState.UnderflowWithoutRestriction)
			{
				if (leftValue.ContainsAnnotation<OriginType>(OriginType.TaintedObject) &&
					ReachesQuarterOfBounds(leftValue))
				{
					taintedNode = node.Left;

					return true;
				}
				else if (rightValue.ContainsAnnotation<OriginType>(OriginType.TaintedObject) &&
					ReachesQuarterOfBounds(rightValue))
				{
					taintedNode = node.Right;

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// True when every range extends past a quarter of the bounds on either side. For a 32-bit
		/// int, max 2147483647 and min -2147483648 give thresholds 536870911 and -536870912, so [0,
		/// 600000000] qualifies and [-100, 100] does not. An empty range list makes All return
		/// true.
		/// </summary>
		internal static bool ReachesQuarterOfBounds(IntegerVirtualValue value)
		{
			return value.GetRanges()
				.All(range => range.High > value.GetMaxValue() / 4 ||
				range.Low < value.GetMinValue() / 4);
		}

		/// <summary>
		/// For a multiplication, true unless some range is exactly the constant 0 or the constant
		/// 1, which cannot make a product overflow. Ranges [0, 1] and [2, 9] pass; ranges [5, 9]
		/// and [1, 1] together fail. Any other operator returns false.
		/// </summary>
		internal static bool IsFactorNotZeroOrOne(BinaryExpressionSyntax node, IntegerVirtualValue value)
		{
			if (!node.IsKind(SyntaxKind.MultiplyExpression))
				return false;

			return value.GetRanges().All((range) =>
				!(range.Low == 0 && range.High == 0) &&
				!(range.Low == 1 && range.High == 1)
			);
		}

		/// <summary>
		/// True only when the value has exactly one range spanning from the type's minimum to its
		/// maximum; two ranges that together cover the whole type still return false.
		/// </summary>
		internal static bool HasFullRange(BinaryExpressionSyntax node, IntegerVirtualValue value)
		{
			List<IntegerRange> ranges = value.GetRanges();

			if (ranges.Count is not 1)
				return false;

			IntegerRange range = ranges[0];

			return
				range.Low == value.GetMinValue() &&
				range.High == value.GetMaxValue();
		}

		/// <summary>
		/// Checks +, -, * and / on two integer operands. Taint findings go first. A null
		/// OverflowForAllValues means overflow is only possible, reported at level 3 unless a
		/// surrounding condition names every operand or the expression sits in a loop; a non-null
		/// value means a definite overflow (true) or underflow (false), reported without those
		/// exceptions.
		/// </summary>
		public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
		{
			// An already reported enclosing binary expression, a checked or unchecked context, or
			// a GetHashCode body suppresses the check.
			if (_parentBinaryExpressionSyntax is not null || _checkedDeep > 0 || _insideGetHashCode)
				return;

			if (node.Kind() is not (SyntaxKind.AddExpression or SyntaxKind.SubtractExpression or
				SyntaxKind.MultiplyExpression or SyntaxKind.DivideExpression))
				return;

			// Overloaded operators run user code, so the integer model does not apply to them.
			if (model.TryGetSymbol(node, out IMethodSymbol? methodSymbol) && methodSymbol.MethodKind == MethodKind.UserDefinedOperator)
				return;

			if (SyntaxNodeUtils.IsExcludedMethodInIfConditionV3217Case(model, node))
				return;

			if (!TypeUtils.IsIntegerType(model.GetTypeSymbol(node.Left)?.SpecialType) ||
				!TypeUtils.IsIntegerType(model.GetTypeSymbol(node.Right)?.SpecialType))
				return;

			// Values of the whole expression and of each operand, evaluated in the current
			// container with the walker's timeout token; the taint test needs all three.
			IntegerVirtualValue binaryValue = 
				model.GetIntegerVirtualValue(visitInfo.ParentContainer, node, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken, true, true);
			IntegerVirtualValue leftValue = 
				model.GetIntegerVirtualValue(visitInfo.ParentContainer, node.Left, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken, true, true);
			IntegerVirtualValue rightValue = 
				model.GetIntegerVirtualValue(visitInfo.ParentContainer, node.Right, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken, true, true);

			if (TryProcessTaintCase(visitInfo, node, results, binaryValue, leftValue, rightValue))
				return;

			if (binaryValue.OverflowForAllValues is null)
			{
				// If the nearest enclosing ternary or if statement has a binary condition whose
				// expanded parts include every operand of this expression, the operation is
				// treated as guarded and nothing is reported. For example, if expanding a + b
				// gives a and b and both appear in the condition, it passes; a condition
				// mentioning only a does not.
				ConditionalExpressionSyntax? conditionalExpression = node.UpTo<ConditionalExpressionSyntax>();
				if (conditionalExpression is not null)
				{
					if (conditionalExpression.Condition is BinaryExpressionSyntax condition &&
						PossibleCheckedByConditon(model, node, condition))
						return;
				}

				IfStatementSyntax? ifStatement = node.UpTo<IfStatementSyntax>();
				if (ifStatement is not null)
				{
					if (ifStatement.Condition is BinaryExpressionSyntax condition &&
						PossibleCheckedByConditon(model, node, condition))
						return;
				}

				string? stringOverflowValue = null;
				if (binaryValue.PossiblyOverflowed == IntegerVirtualValue.OverflowState.Overflow)
					stringOverflowValue = _overflow;
				else if (binaryValue.PossiblyOverflowed == IntegerVirtualValue.OverflowState.Underflow)
					stringOverflowValue = _underflow;

				// Possible overflows inside for, while or do loops are not reported, even when no
				// guard was found.
				if (stringOverflowValue is not null &&
						node.UpToKind(SyntaxKind.ForStatement,
							SyntaxKind.WhileStatement, SyntaxKind.DoStatement) is null)
				{
					// Level 3 marks this as less certain; the CWE is chosen by comparing the
					// chosen word back to _overflow.
					results.AppendError(
						this,
						node,
						string.Format(AnalyzerResources.V3217Message, stringOverflowValue),
						string.Format(AnalyzerResources.V3217MessageVerbose, stringOverflowValue, node.GetNormalizedText()),
						_taintErrorLevel,
						GetCWE(stringOverflowValue == _overflow),
						AnalyzerResources.V3217MessageVerbose,
						securityTags: new string[] { "SEC-OVERFLOW-OR-INT-UINT" }
					);
				}

				return;
			}

			// Definite case: mark the node so its subexpressions and nested casts and assignments
			// are not reported a second time, and clear the mark once the node and its children
			// have been visited.
			_parentBinaryExpressionSyntax = node;
			visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
			{
				_parentBinaryExpressionSyntax = null;
			};

			// OverflowForAllValues true maps to CWE-190 and the word overflow, false to CWE-191
			// and underflow; no level is passed here.
			string? overflowStringValue = _overflow;
			if (GetCWE((bool) binaryValue.OverflowForAllValues) == _CWEIdUnderflow)
				overflowStringValue = _underflow;
			results.AppendError(
				this,
				node,
				string.Format(AnalyzerResources.V3217Message, overflowStringValue),
				string.Format(AnalyzerResources.V3217MessageVerbose, overflowStringValue, node.GetNormalizedText()),
				null,
				GetCWE((bool) binaryValue.OverflowForAllValues),
				AnalyzerResources.V3217MessageVerbose,
				securityTags: new string[] { "SEC-OVERFLOW-OR-INT-UINT" }
			);

		}

		/// <summary>
		/// Each checked or unchecked statement adds one level, removed after its body is visited,
		/// so nested blocks keep the count positive until the outermost one ends.
		/// </summary>
		public void VisitCheckedStatement(SemanticModelAdapter model, VisitInfo visitInfo, CheckedStatementSyntax node, AnalysisResults results)
		{
			_checkedDeep++;
			visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
			{
				_checkedDeep--;
			};
		}

		/// <summary>
		/// Same counting for checked(...) and unchecked(...) expressions.
		/// </summary>
		public void VisitCheckedExpression(SemanticModelAdapter model, VisitInfo visitInfo, CheckedExpressionSyntax node, AnalysisResults results)
		{
			_checkedDeep++;
			visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
			{
				_checkedDeep--;
			};
		}

		/// <summary>
		/// Prefix expressions are evaluated at once, unlike postfix ones; only a definite overflow
		/// direction is reported.
		/// </summary>
		public void VisitPrefixUnaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, PrefixUnaryExpressionSyntax node, AnalysisResults results)
		{
			if (_checkedDeep > 0 || _insideGetHashCode)
				return;

			IntegerVirtualValue value = model.GetIntegerVirtualValue(visitInfo.ParentContainer, node, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken, true, true);
			if (value.OverflowForAllValues is not null)
			{
				string? overflowStringValue = _overflow;
				if (GetCWE((bool) value.OverflowForAllValues) == _CWEIdUnderflow)
					overflowStringValue = _underflow;
				results.AppendError(
					this,
					node,
					string.Format(AnalyzerResources.V3217Message, overflowStringValue),
					string.Format(AnalyzerResources.V3217MessageVerbose, overflowStringValue, node.GetNormalizedText()),
					null,
					GetCWE((bool) value.OverflowForAllValues),
					AnalyzerResources.V3217MessageVerbose,
					securityTags: new string[] { "SEC-OVERFLOW-OR-INT-UINT" }
				);
			}
		}

		/// <summary>
		/// Postfix expressions are only queued here; ProcessPostfixUnaryExpression reads their
		/// value later from a draining handler.
		/// </summary>
		public void VisitPostfixUnaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, PostfixUnaryExpressionSyntax node, AnalysisResults results)
		{
			if (_checkedDeep > 0 || _insideGetHashCode)
				return;

			_postfixUnaryExpressionsForProcessing.Add(node);
		}

		public void VisitVariableDeclarator(SemanticModelAdapter model, VisitInfo visitInfo, VariableDeclaratorSyntax node, AnalysisResults results)
		{
			if (_checkedDeep > 0 || _insideGetHashCode)
				return;

			// we should end this function, but need to process _postfixUnaryExpressionsForProcessing after VariableDeclarator
			// because we can have something like this: var x = y--;
			visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
			{
				foreach (PostfixUnaryExpressionSyntax syntax in _postfixUnaryExpressionsForProcessing)
				{
					ProcessPostfixUnaryExpression(syntax, model, visitInfo, results);
				}
			};

			// The clear runs now, before the children are visited, while the handler reads the
			// field later, so it sees the entries queued after this point.
			_postfixUnaryExpressionsForProcessing.Clear();
		}

		/// <summary>
		/// Casts to object are boxing rather than numeric conversion and are skipped; the remaining
		/// check is deferred until the operand subtree has been visited.
		/// </summary>
		public void VisitCastExpression(SemanticModelAdapter model, VisitInfo visitInfo, CastExpressionSyntax node, AnalysisResults results)
		{
			if (model.GetTypeSymbol(node)?.SpecialType == SpecialType.System_Object)
				return;
			if (_parentBinaryExpressionSyntax is not null || _checkedDeep > 0 || _insideGetHashCode)
				return;
			if (SyntaxNodeUtils.IsExcludedMethodInIfConditionV3217Case(model, node))
				return;
			
			visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
			{
				ProcessCastExpression(node, model, visitInfo, results);
				_parentCastExpressionSyntax = null;
			};
		}

		/// <summary>
		/// When the left side is a property with source declarations, the right side is checked
		/// across methods as its single argument, so an overflow annotation inside the setter can
		/// flag the assigned value.
		/// </summary>
		public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
		{
			if (_parentBinaryExpressionSyntax is not null || _checkedDeep > 0 || _insideGetHashCode)
				return;

			if (SyntaxNodeUtils.IsExcludedMethodInIfConditionV3217Case(model, node))
				return;

			ISymbol? syntaxSymbol = model.GetSymbol(node.Left);
			if (syntaxSymbol is not null &&
				syntaxSymbol.Kind == SymbolKind.Property &&
				syntaxSymbol.DeclaringSyntaxReferences.Any())
			{
				ProcessInterprocedural(model, visitInfo.ParentContainer, new List<ExpressionSyntax> { node.Right }, node, visitInfo, results);
			}

			// Handlers run in subscription order: the compound-assignment check first, then the
			// queued postfix expressions.
			visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
			{
				ProcessAssignmentExpression(node, model, visitInfo, results);
			};

			visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
			{
				foreach (PostfixUnaryExpressionSyntax syntax in _postfixUnaryExpressionsForProcessing)
				{
					ProcessPostfixUnaryExpression(syntax, model, visitInfo, results);
				}
			};

			_postfixUnaryExpressionsForProcessing.Clear();
		}

		/// <summary>
		/// Statement-level drain: entering the statement clears the queue, and leaving it evaluates
		/// the postfix expressions queued inside.
		/// </summary>
		public void VisitExpressionStatement(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionStatementSyntax node, AnalysisResults results)
		{
			if (_checkedDeep > 0 || _insideGetHashCode)
				return;

			visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
			{
				foreach (PostfixUnaryExpressionSyntax syntax in _postfixUnaryExpressionsForProcessing)
				{
					ProcessPostfixUnaryExpression(syntax, model, visitInfo, results);
				}
			};

			_postfixUnaryExpressionsForProcessing.Clear();
		}

		/// <summary>
		/// Reports a postfix expression only when its overflow direction is definite; its value is
		/// read after its enclosing node was walked.
		/// </summary>
		private void ProcessPostfixUnaryExpression(PostfixUnaryExpressionSyntax node, SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
		{
			IntegerVirtualValue value = model.GetIntegerVirtualValue(visitInfo.ParentContainer, node, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken, true, true);
			if (value.OverflowForAllValues is not null)
			{
				string? overflowStringValue = _overflow;
				if (GetCWE((bool) value.OverflowForAllValues) == _CWEIdUnderflow)
					overflowStringValue = _underflow;
				results.AppendError(
					this,
					node,
					string.Format(AnalyzerResources.V3217Message, overflowStringValue),
					string.Format(AnalyzerResources.V3217MessageVerbose, overflowStringValue, node.GetNormalizedText()),
					null,
					GetCWE((bool) value.OverflowForAllValues),
					AnalyzerResources.V3217MessageVerbose,
					securityTags: new string[] { "SEC-OVERFLOW-OR-INT-UINT" }
				);
			}
		}

		/// <summary>
		/// Evaluates the cast with a default cancellation token and the last flag false, unlike the
		/// other checks; a definite overflow or underflow is reported at level 3.
		/// </summary>
		private void ProcessCastExpression(CastExpressionSyntax node, SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
		{
			IntegerVirtualValue integerValue = model.GetIntegerVirtualValue(visitInfo.ParentContainer,
				node, default, true, false);
			if (integerValue.OverflowForAllValues is not null)
			{
				_parentCastExpressionSyntax = node;

				uint cweid = GetCWE((bool) integerValue.OverflowForAllValues);
				string overflowType = _overflow;

				if (cweid == _CWEIdUnderflow)
				{
					overflowType = _underflow;
				}

				results.AppendError(
					currentRuleInfo: this,
					node: node,
					message: string.Format(AnalyzerResources.V3217Message, overflowType),
					verboseMessage: string.Format(AnalyzerResources.V3217MessageVerbose, overflowType, node.GetNormalizedText()),
					level: _taintErrorLevel,
					cweId: cweid,
					verbMsgFormatString: AnalyzerResources.V3217MessageVerbose,
					securityTags: new string[] { "SEC-OVERFLOW-OR-INT-UINT" }
				);
			}
		}

		/// <summary>
		/// Only compound +=, -=, *= and /= are checked, by reading the value of the left side after
		/// the whole assignment was walked.
		/// </summary>
		private void ProcessAssignmentExpression(AssignmentExpressionSyntax node, SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
		{
			if (_parentCastExpressionSyntax is not null)
				return;

			if (!node.IsKind(SyntaxKind.AddAssignmentExpression)
				&& !node.IsKind(SyntaxKind.SubtractAssignmentExpression)
				&& !node.IsKind(SyntaxKind.MultiplyAssignmentExpression)
				&& !node.IsKind(SyntaxKind.DivideAssignmentExpression))
				{
					return;
				}

			IntegerVirtualValue value = model.GetIntegerVirtualValue(visitInfo.ParentContainer, node.Left, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken, true, false);
			if (value.OverflowForAllValues is not null)
			{
				string? overflowStringValue = _overflow;
				if (GetCWE((bool) value.OverflowForAllValues) == _CWEIdUnderflow)
					overflowStringValue = _underflow;
				results.AppendError(
					this,
					node,
					string.Format(AnalyzerResources.V3217Message, overflowStringValue),
					string.Format(AnalyzerResources.V3217MessageVerbose, overflowStringValue, node.GetNormalizedText()),
					null,
					GetCWE((bool) value.OverflowForAllValues),
					AnalyzerResources.V3217MessageVerbose,
					securityTags: new string[] { "SEC-OVERFLOW-OR-INT-UINT" }
				);
			}
		}
		#endregion ProcessVisit

		#region ProcessInterprocedural
		/// <summary>
		/// Checks values passed into other code: for each argument it reads the annotated integer
		/// value and reports each overflow or underflow annotation that originates at that
		/// argument, pointing at both the passing node and annotation.Site.
		/// </summary>
		private void ProcessInterprocedural(SemanticModelAdapter model, VisitInfoContainer parentContainer, List<ExpressionSyntax> arguments, ExpressionSyntax node,
			VisitInfo visitInfo, AnalysisResults results)
		{
			if (!arguments.Any())
				return;

			VirtualValuesContainer overflowNodes = VirtualValuesFinder.Create(model, parentContainer, node, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
									.GetVirtualValuesContainer(node);
			// One-based argument position for the message; it advances for every argument, skipped
			// ones included, so the ordinal matches the source. In f(a, b, c) with only c flagged,
			// the message uses position 3.
			uint position = 0;

			UtilizationEventType utilizationEventType = UtilizationEventType.Dereference;

			foreach (ExpressionSyntax argument in arguments)
			{
				position++;

				// Only the first integer value among the argument's annotated values is examined.
				IntegerVirtualValue argumentValue = model.GetAnnotatedValuesFromArgument(overflowNodes, node, argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken).OfType<IntegerVirtualValue>().FirstOrDefault();

				if (argumentValue is null)
					continue;

				IEnumerable<VariableAnnotation<UtilizationEventType>> overflowDangerousAnnotations = argumentValue.Annotations.OfType<VariableAnnotation<UtilizationEventType>>().Where(annotation => annotation.Type == UtilizationEventType.ArithmeticOverflow
																																								|| annotation.Type == UtilizationEventType.ArithmeticUnderflow);
				if (!overflowDangerousAnnotations.Any())
					continue;

				foreach (VariableAnnotation<UtilizationEventType> annotation in overflowDangerousAnnotations)
				{
					// Annotations that originate at other expressions belong to other arguments
					// and are skipped here.
					if (annotation.OriginatingNode != argument)
						continue;

					utilizationEventType = annotation.Type;
					string overflowActionType;
					uint cweid;

					if (utilizationEventType == UtilizationEventType.ArithmeticOverflow)
					{
						overflowActionType = _overflow;
						cweid = _CWEIdOverflow;
					}
					else if (utilizationEventType == UtilizationEventType.ArithmeticUnderflow)
					{
						overflowActionType = _underflow;
						cweid = _CWEIdUnderflow;
					}
					else
						continue;

					string message, extendedMessage;
					CreateMessageInterproc(model, node, annotation.Site, overflowActionType, position, argument, out message, out extendedMessage);

					// Two nodes are reported so the warning shows both where the value is passed
					// and where it overflows.
					results.AppendError(
						currentRuleInfo: this,
						nodes: new List<SyntaxNode> { node, annotation.Site },
						message: message,
						verboseMessage: extendedMessage,
						level: Level,
						cweId: cweid,
						verbMsgFormatString: AnalyzerResources.V3217MessageInterproceduralVerbose,
						securityTags: new string[] { "SEC-OVERFLOW-OR-INT-UINT" }
					);
				}
			}
		}
		#endregion ProcessInterprocedural

		#region TryProcess
		/// <summary>
		/// On a taint hit, reports at level 3 with the word "overflow or underflow" and CWE-190
		/// whatever the direction, names the tainted operand in the verbose text, and marks the
		/// node like a definite overflow so nested expressions are not reported again.
		/// </summary>
		private bool TryProcessTaintCase(VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results, IntegerVirtualValue binaryValue, IntegerVirtualValue leftValue, IntegerVirtualValue rightValue)
		{
			if (IsUntrustedAssignment(
				node,
				binaryValue,
				leftValue,
				rightValue,
				out SyntaxNode? taintedNode))
			{
				uint CWE = _CWEIdOverflow;
				string overflowType = "overflow or underflow";

				results.AppendError(
					this,
					node,
					string.Format(AnalyzerResources.V3217MessageTaint, overflowType),
					string.Format(AnalyzerResources.V3217MessageTaintVerbose, overflowType, node.GetNormalizedText(), taintedNode.GetNormalizedText()),
					_taintErrorLevel,
					CWE,
					AnalyzerResources.V3217MessageTaintVerbose,
					securityTags: new string[] { "SEC-OVERFLOW-OR-INT-UINT" }
				);

				_parentBinaryExpressionSyntax = node;
				visitInfo.AfterNodeVisit += (object? sender, AfterBlockVisitEventArgs e) =>
				{
					_parentBinaryExpressionSyntax = null;
				};
				return true;
			}

			return false;
		}
		#endregion TryProcess

		#region VisitInvocation
		/// <summary>
		/// Invocation arguments go to the interprocedural check, with the invocation as the passing
		/// node.
		/// </summary>
		public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
		{
			if (node.ArgumentList is not null)
			{
				ProcessInterprocedural(model, visitInfo.ParentContainer, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList(), node, visitInfo, results);
			}
		}

		/// <summary>
		/// Same for explicit object creation; the argument list is absent for a creation written
		/// with only an initializer.
		/// </summary>
		public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
		{
			if (node.ArgumentList is not null)
			{
				ProcessInterprocedural(model, visitInfo.ParentContainer, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList(), node, visitInfo, results);
			}
		}

		/// <summary>
		/// Same for target-typed new(...).
		/// </summary>
		public void VisitImplicitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ImplicitObjectCreationExpressionSyntax node, AnalysisResults results)
		{
			if (node.ArgumentList is not null)
			{
				ProcessInterprocedural(model, visitInfo.ParentContainer, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList(), node, visitInfo, results);
			}
		}
		#endregion VisitInvocation

		#region collbacks

		/// <summary>
		/// Matches by name only, so any method called GetHashCode, overloads included, sets the
		/// flag until its declaration has been visited.
		/// </summary>
		public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
		{
			if (model.TryGetSymbol(node, out IMethodSymbol? methodSymbol) &&
				methodSymbol.Name == "GetHashCode")
			{
				_insideGetHashCode = true;
				visitInfo.AfterNodeVisit += (_, _) =>
				{
					_insideGetHashCode = false;
				};
			}
		}
		#endregion collbacks

		#region PossibleCheckedByConditon
		/// <summary>
		/// True when every operand found by expanding node matches at least one part of the
		/// expanded condition as the same variable, compared by value. An empty operand list gives
		/// true; a single unmatched operand gives false.
		/// </summary>
		private bool PossibleCheckedByConditon(SemanticModelAdapter model, BinaryExpressionSyntax node, BinaryExpressionSyntax binaryExpression)
		{
			IEnumerable<SyntaxNode> ifExpresstionParts = SyntaxNodeUtils.ExpandBinaryExpression(binaryExpression).Item1;
			List<ExpressionSyntax> nodeOperators = SyntaxNodeUtils.ExpandBinaryExpression(node).Item1;

			bool isEqual = true;

			foreach (SyntaxNode nodeOperator in nodeOperators)
			{
				bool isPartFind = false;
				foreach (SyntaxNode ifExpressionPart in ifExpresstionParts)
				{
					if (SyntaxNodeUtils.AreNodesTheSameVariable(model, nodeOperator, ifExpressionPart,
						SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true))
					{
						isPartFind = true;
						break;
					}
				}

				if (!isPartFind)
				{
					isEqual = false;
					break;
				}
			}

			return isEqual;
		}
		
		/// <summary>
		/// Maps the definite direction of OverflowForAllValues: true to CWE-190, false to CWE-191.
		/// </summary>
		private uint GetCWE(bool OverflowForAllValues)
		{
			if (OverflowForAllValues)
				return _CWEIdOverflow;

			return _CWEIdUnderflow;
		}

		/// <summary>
		/// Builds the short and verbose interprocedural messages. The callee kind is method,
		/// constructor or property by node type; the name comes from the syntax or, for
		/// target-typed new, from the constructor symbol's containing type; the argument is
		/// described by its ordinal or, for properties, as the assigned value.
		/// </summary>
		private void CreateMessageInterproc(SemanticModelAdapter model, SyntaxNode node, SyntaxNode overflowNode, string overflowType, uint position, SyntaxNode argument,
											out string defaultMessage, out string verboseMessage)
		{
			defaultMessage = string.Empty;
			verboseMessage = string.Empty;

			string entity = string.Empty;
			string? entityName = string.Empty;

			if (node is InvocationExpressionSyntax invocationExpressionSyntax)
			{
				entity = "method";
				entityName = invocationExpressionSyntax.Expression.GetTokenName().ToString();
			}
			else if (node is ImplicitObjectCreationExpressionSyntax)
			{
				if (model.TryGetSymbol(node, out ISymbol? typeSymbol))
				{
					entityName = typeSymbol.ContainingType?.Name;
				}
				entity = "constructor";
			}
			else if (node is ObjectCreationExpressionSyntax objectCreationExpressionSyntax)
			{
				entity = "constructor";
				entityName = objectCreationExpressionSyntax.GetTokenName().ToString();
			}
			else if (node is AssignmentExpressionSyntax assignmentExpressionSyntax)
			{
				entity = "property";
				entityName = assignmentExpressionSyntax.Left.GetNormalizedText();
			}

			string message = $"Inspect {EnvironmentUtils.GetOrdinal(position)} argument";
			string verbose = $"Inspect the '{argument.GetNormalizedText()}' argument";

			if (entity == "property")
			{
				message = $"Inspect assigned value";
				verbose = $"Inspect the '{argument.GetNormalizedText()}' assigned value";
			}

			// A non-empty name is wrapped in single quotes for the verbose text; an empty one
			// stays empty.
			if (entityName != string.Empty)
			{
				entityName = "'" + entityName + "'";
			}

			defaultMessage = string.Format(AnalyzerResources.V3217MessageInterprocedural, overflowType, entity, message);
			verboseMessage = string.Format(
				AnalyzerResources.V3217MessageInterproceduralVerbose,
				overflowType,
				overflowNode.GetNormalizedText(),
				entityName,
				entity,
				verbose
			);
		}
		#endregion PossibleCheckedByConditon
	}
}
