/*
 * Works out facts about a few kinds of invocation while the walker visits code: `IndexOf` on a
 * string, `Path.Combine`-style string results, and calls that may change tracked variables through
 * ref or out arguments or through an enclosing scope. The last entry of `Containers` serves as the
 * current local state, and `Results`, a map from syntax nodes to the variables tracked for them,
 * holds what gets reset. When the receiver, search value and numeric arguments of `IndexOf` are
 * single known values, the call is run for real. Otherwise only the start index is used to narrow
 * the result ranges.
 */
using System.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using static System.Numerics.BigInteger;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.TypeUtils;
using static BelraVex.ObmeRix.Core.VirtualValues.IVirtualValue;
using static BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
    {
    	private void EvaluateStringIndexOf(InvocationExpressionSyntax node, IntegerVirtualValue resultValue)
    		{
    			// Only member-access calls such as `s.IndexOf(x)` have a receiver, so a bare
    			// `IndexOf(x)` yields null here and the result is left untouched.
    			var exprNode = (node?.Expression as MemberAccessExpressionSyntax)?.Expression;
    			if (exprNode == null)
    				return;
    
    			var localStateContainer = Containers.Last();
    
    			var indexVal = VirtualValuesUtils.GetOrCreateStringVirtualValue(
    				Model, localStateContainer, exprNode, _cancellationToken
    			);
    
    			var argsList = node?.ArgumentList?.Arguments.ToList();
    
    			// `IndexOf` takes one to four arguments; any other count is not evaluated.
    			if (argsList == null || argsList.Count == 0 || argsList.Count > 4)
    				return;
    
    			IVirtualValue argVal0 = null;
    			IntegerVirtualValue startIndex = null;
    			IntegerVirtualValue searchLength = null;
    			ExpressionSyntax compType = null;
    
    			// Arguments are classified by position. Slot 0 is the search value (a string, or a
    			// char kept as an integer value). Slot 1 is a `StringComparison` or an int start
    			// index. Slot 2 is a `StringComparison` or an int count. Slot 3 can only be a
    			// `StringComparison`. An argument of any other type leaves its slot null.
    			for (int i = 0; i < argsList.Count; ++i)
    			{
    				var exprArg = argsList[i].Expression;
    				var exprArgType = Model.GetTypeSymbol(exprArg);
    				var specialType = exprArgType.GetSpecialType();
    
    				switch (i)
    				{
    					case 0:
    					{
    						if (specialType == SpecialType.System_String)
    							argVal0 = VirtualValuesUtils
    								.GetOrCreateStringVirtualValue(Model, localStateContainer, exprArg, _cancellationToken);
    						else if (specialType == SpecialType.System_Char)
    							argVal0 = VirtualValuesUtils
    								.GetOrCreateIntegerVirtualValue(Model, localStateContainer, exprArg, _cancellationToken);

						continue;
    					}
    					case 1:
    					{
    						if (exprArgType?.TypeKind == TypeKind.Enum && exprArgType.Name == "StringComparison")
    							compType = exprArg;
    						else if (specialType == SpecialType.System_Int32)
    							startIndex = VirtualValuesUtils
    								.GetOrCreateIntegerVirtualValue(Model, localStateContainer, exprArg, _cancellationToken);

						continue;
    					}
    					case 2:
    					{
    						if (exprArgType?.TypeKind == TypeKind.Enum && exprArgType.Name == "StringComparison")
    							compType = exprArg;
    						else if (specialType == SpecialType.System_Int32)
    							searchLength = VirtualValuesUtils
    								.GetOrCreateIntegerVirtualValue(Model, localStateContainer, exprArg, _cancellationToken);

						continue;
    					}
    					case 3:
    					{
    						if (exprArgType?.TypeKind == TypeKind.Enum && exprArgType.Name == "StringComparison")
    							compType = exprArg;

						break;
					}
    				}
    			}

    			// Exact evaluation needs one known receiver string and, when given, a start index
    			// and count that are each a single point range. For example, a start index known
    			// only as [2,5] takes the fallback, which can still narrow the result.
    			if (
    				indexVal.State != VirtualState.Set ||
    				indexVal.Values.Count != 1 ||
    				(startIndex != null &&
    				(startIndex.GetRanges().Count != 1 || startIndex.GetRanges().First().High != startIndex.GetRanges().First().Low)) ||
    				(searchLength != null &&
    				(searchLength.GetRanges().Count != 1 || searchLength.GetRanges().First().High != searchLength.GetRanges().First().Low))
    			)
    			{
    				// The fallback uses only the start index and never sets an exact result.
    				EvaluateIndexOfFromStartIndex(resultValue, startIndex);
    				return;
    			}

    			if (searchLength != null)
    			{
    				var srLenRanges = searchLength.GetRanges();
    				// The count is cast to int below, so a known count above `int.MaxValue` stops
    				// evaluation.
    				if (srLenRanges.Count() != 1 || srLenRanges.First().High > int.MaxValue)
    					return;
    			}

    			var indexStr = indexVal.Values.First();

    			// A null receiver constant leaves the result unchanged rather than being searched.
    			if (indexStr == null)
    				return;

    			// If the search argument is neither string nor char, `argStr` stays null and
    			// `IndexOf(null)` throws `ArgumentNullException`, which the catch below swallows,
    			// so the result is left as it was.
    			string argStr = null;
    			if (argVal0 is StringVirtualValue argStrVal)
    			{
    				if (argStrVal.Values.Count != 1)
    					return;

    				argStr = argStrVal.Values.First();
    			}
    			else if (argVal0 is IntegerVirtualValue argChar)
    			{
    				var ranges = argChar.GetRanges();
    				if (
    					ranges.Count != 1 ||
    					ranges.First().High != ranges.First().Low ||
    					ranges.First().High > char.MaxValue
    				)
    					return;

    				// A char is searched as a one-character string. For example, a known value of
    				// 65 becomes "A".
    				argStr = ((char)ranges.First().High).ToString();
    			}

    			try
    			{
    				// `sc` is passed only when a comparison argument exists. If that argument
    				// cannot be resolved, `Ordinal` is used.
    				var sc = StringComparison.Ordinal;
    				if (compType != null)
    				{
    					// A literal such as `StringComparison.OrdinalIgnoreCase` is parsed by its
    					// member name.
    					if (compType is MemberAccessExpressionSyntax ma)
    					{
    						var enumValue = ma.Name.GetNormalizedText();
    						sc = (StringComparison)Enum.Parse(typeof(StringComparison), enumValue);
    					}
    					else
    					{
    						// Otherwise the argument is an expression whose tracked integer value,
    						// if it is a single exact number, is matched against the enum's field
    						// constants. For example, a value of 5 selects the field whose
    						// constant is 5.
    						var compType1 = Model.GetTypeSymbol(compType);
    						if (compType1 != null)
    						{
    							var foundVar = VirtualValuesUtils.FindVirtualVariable<IntegerVariable>(
    								Model, localStateContainer.IntegerVariables, compType
    							);

    							var range = foundVar?.Value.GetRanges().FirstOrDefault();
    							if (foundVar?.Value.State == VirtualState.Set && range != null)
    							{
    								if (range.Value != default(IntegerRange) && range.Value.Low == range.Value.High)
    								{
    									var field = compType1
    										.GetMembers()
    										.Where(member => member.Kind == SymbolKind.Field)
    										.OfType<IFieldSymbol>()
    										.FirstOrDefault(
    											member => member.ConstantValue is int value && value == range.Value.Low
    										);
    									if (field != null)
    										sc = (StringComparison)Enum.Parse(typeof(StringComparison), field.Name);
    								}
    							}
    						}
    					}
    				}

    				// The overload is chosen to mirror which arguments were present, and each
    				// numeric argument is the single value checked earlier.
    				int index;
    				if (startIndex != null && searchLength != null && compType != null)
    					index = indexStr.IndexOf(
    						argStr, (int)startIndex.GetRanges().First().High, (int)searchLength.GetRanges().First().High, sc
    					);
    				else if (startIndex != null && compType != null)
    					index = indexStr.IndexOf(
    						argStr, (int)startIndex.GetRanges().First().High, sc
    					);
    				else if (startIndex != null && searchLength != null)
    					index = indexStr.IndexOf(
    						argStr, (int)startIndex.GetRanges().First().High, (int)searchLength.GetRanges().First().High
    					);
    				else if (startIndex != null)
    					index = indexStr.IndexOf(
    						argStr, (int)startIndex.GetRanges().First().High
    					);
    				else if (compType != null)
    					index = indexStr.IndexOf(argStr, sc);
    				else
    					index = indexStr.IndexOf(argStr);

    				// Both bounds are precise. For example, "hello".IndexOf("l") gives the range
    				// [2,2].
    				resultValue.SetRange(index, index, true, true);
    			}
    			catch (Exception)
    			{
    				// Bad start or count values, null arguments and `Enum.Parse` failures all
    				// leave the result unchanged.
    				return;
    			}
    		}

    		/// <summary>
    		/// Uses the fact that a found index can never be below the start index. Non-negative
    		/// parts of the result below the smallest positive start are raised to it, and negative
    		/// parts (not found) are kept. The ranges are replaced in place by clearing and
    		/// refilling the list `GetRanges` returns.
    		/// </summary>
    		private static void EvaluateIndexOfFromStartIndex(
    		IntegerVirtualValue resultValue,
    		IntegerVirtualValue startIndex
    	)
    	{
    		// An unknown start index, or one whose maximum is zero or less, gives no lower bound,
    		// so nothing is changed.
    		if (startIndex?.State != VirtualState.Set || startIndex.GetMaxBound() <= 0)
    			return;

    		// The first range with a positive bound supplies the minimum start: [3,7] gives 3, and
    		// [-3,4] gives 1 because a non-positive low bound is replaced by 1.
    		var sIndexRng = startIndex
    			.GetRanges()
    			.First(range => range.Low > 0 || range.High > 0);

    		var sIndex = sIndexRng.Low > 0 ? sIndexRng.Low : 1;

    		var resRangesModified = new List<IntegerRange>();
    		var resRanges = resultValue.GetRanges();

    		foreach (var range in resRanges)
    		{
    			if (range.High < 0)
    			{
    				resRangesModified.Add(range);
    				continue;
    			}

    			// A range spanning zero is split. With `sIndex` 3, [-1,10] becomes [-1,-1] and
    			// [3,10], while [-1,2] becomes only [-1,-1]. A range ending exactly at 0, such as
    			// [-1,0], falls through and is kept as is.
    			if (range.Low < 0 && range.High > 0)
    			{
    				if (range.High < sIndex)
    				{
    					resRangesModified
    						.Add(new IntegerRange(range.Low, -1, range.IsLowPrecise, range.IsHighPrecise));
    				}
    				else
    				{
    					// The split point -1 is exact, so that upper bound is marked precise.
    					resRangesModified
    						.Add(new IntegerRange(range.Low, -1, range.IsLowPrecise, true));
    					resRangesModified
    						.Add(new IntegerRange(sIndex, range.High, startIndex.IsInPreciseRange(sIndex), range.IsHighPrecise));
    				}

    				continue;
    			}

    			// A positive range starting below the start is raised: [1,8] with `sIndex` 3
    			// becomes [3,8].
    			if (range.Low > 0 && range.Low < sIndex)
    				resRangesModified
    					.Add(new IntegerRange(sIndex, range.High, startIndex.IsInPreciseRange(sIndex), range.IsHighPrecise));
    			else
    				resRangesModified.Add(range);
    		}
    		resRanges.Clear();
    		resRanges.AddRange(resRangesModified);
    	}

    	/// <summary>
    	/// The result is always a new variable for the invocation node with no known values. Only
    	/// exclusions and the not-whitespace flag are derived from the string variables found in
    	/// the arguments.
    	/// </summary>
    	private void EvaluatePathCombine(
    		InvocationExpressionSyntax node,
    		out StringVariable resultVariable
    	)
    	{
    		resultVariable = new StringVariable(node, null, new StringVirtualValue());

    		Containers.Last();
    		var argVars = new List<StringVariable>();
    		foreach (var argument in node.ArgumentList.Arguments)
    		{
    			var argExpr = argument.Expression;
    			// One argument expression may yield several variables; only string ones are kept.
    			var exprVars = GetVirtualVariables(argExpr).OfType<StringVariable>();

    			if (exprVars.Any())
    				argVars.AddRange(exprVars);
    		}

    		// If any argument has a known non-empty value, for example `Combine(dir, "a")`, the
    		// result can be neither null nor empty. Otherwise null or empty is excluded only when
    		// some argument already excludes it.
    		if (argVars.Any(argVar => argVar.Value.Values.Any(val => !string.IsNullOrEmpty(val))))
    		{
    			resultVariable.Value.ExcludeConstant(string.Empty, null, ContractType.Explicit);
    			resultVariable.Value.ExcludeConstant(null, null, ContractType.Explicit);
    		}
    		else
    		{
    			if (argVars.Any(argVar => argVar.Value.ExcludedValues.Any(val => val == null)))
    				resultVariable.Value.ExcludeConstant(null, null, ContractType.Explicit);

    			if (argVars.Any(argVar => argVar.Value.ExcludedValues.Any(val => val == string.Empty)))
    				resultVariable.Value.ExcludeConstant(string.Empty, null, ContractType.Explicit);
    		}

    		// One argument known to be non-whitespace is enough to mark the result non-whitespace.
    		if (argVars.Any(
    			argVar => argVar.Value.NotAWhitespace || argVar.Value.Values.Any(val => !string.IsNullOrWhiteSpace(val))
    		))
    			resultVariable.Value.NotAWhitespace = true;        
    	}

    	/// <summary>
    	/// Climbs from the invocation until its parent is one of the listed kinds (loop, lambda,
    	/// member, block, argument, assignment and so on). `node` ends as that parent's direct
    	/// child, or null if none is found. Tracked variables whose nodes lie in that child but
    	/// outside the call are reset, and so are variables passed by ref or out.
    	/// </summary>
    	private void ResetControlFlowSensitiveChangedVariables(InvocationExpressionSyntax invocation)
    	{
    		var node = (SyntaxNode)invocation;
    		{
    			while (node != null)
    			{
    				var ancestorNode = node.Parent;
    				if (ancestorNode != null && (
    					ancestorNode.IsKind(SyntaxKind.ForStatement) ||
    					ancestorNode.IsKind(SyntaxKind.GlobalStatement) ||
    					ancestorNode.IsKind(SyntaxKind.WhileStatement) ||
    					ancestorNode.IsKind(SyntaxKind.DoStatement) ||
    					ancestorNode.IsKind(SyntaxKind.ConditionalExpression) ||
    					ancestorNode.IsKind(SyntaxKind.ParenthesizedLambdaExpression) ||
    					ancestorNode.IsKind(SyntaxKind.SimpleLambdaExpression) ||
    					ancestorNode.IsKind(SyntaxKind.AnonymousMethodExpression) ||
    					ancestorNode.IsKind(SyntaxKind.MethodDeclaration) ||
    					ancestorNode.IsKind(SyntaxKind.PropertyDeclaration) ||
    					ancestorNode.IsKind(SyntaxKind.EqualsValueClause) ||
    					ancestorNode.IsKind(SyntaxKind.Block) ||
    					ancestorNode.IsKind(SyntaxKind.Argument) ||
    					ancestorNode.IsKind(SyntaxKind.AddAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.AndAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.DivideAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.ExclusiveOrAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.LeftShiftAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.ModuloAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.MultiplyAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.OrAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.RightShiftAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.SimpleAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.SubtractAssignmentExpression) ||
    					ancestorNode.IsKind(SyntaxKind.ArrowExpressionClause) ||
    					ancestorNode.IsKind(SyntaxKind.ComplexElementInitializerExpression) ||
    					ancestorNode.IsKind(SyntaxKind.ArrayInitializerExpression) ||
    					ancestorNode.IsKind(SyntaxKind.AwaitExpression)
    				))
    					break;

    				node = ancestorNode;
    			}
    		}

    		// With no listed ancestor, or when the enclosing child is an array creation, nothing
    		// is reset.
    		if (node == null || node.IsKind(SyntaxKind.ArrayCreationExpression))
    			return;

    		// Each `Results` entry whose key lies in the enclosing child but not inside the call
    		// is wrapped in a fresh container and handed to `ResetOuterScopeVariables` without
    		// forcing the reset.
    		foreach (var nodeAndVirtVarPair in Results)
    		{
    			if (
    				node.Contains(nodeAndVirtVarPair.Key) &&
    				!invocation.Contains(nodeAndVirtVarPair.Key)
    			)
    			{
    				var scopedContainer = new VirtualValuesContainer(nodeAndVirtVarPair.Value);
    				VirtualValuesUtils.ResetOuterScopeVariables(
    					Model, invocation, scopedContainer,
    					forceReset: false
    				);
    			}
    		}

    		foreach (var argument in invocation.ArgumentList.Arguments)
    		{
    			if (!argument.RefKindKeyword.IsKind(SyntaxKind.RefKeyword) &&
    			    !argument.RefKindKeyword.IsKind(SyntaxKind.OutKeyword)
    			)
    				continue;

    			// Every tracked variable list is searched for the ref or out argument. A match is
    			// reset only if its node lies within the enclosing child; for example, `Foo(out
    			// x)` resets `x` declared there.
    			foreach (var innerVarList in Results.Values)
    			{
    				var varExpr = VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(
    					Model, innerVarList, argument.Expression
    				);
    				var varNode = varExpr?.GetNode();

    				var variable = varNode != null && node.Contains(varNode)
    					? varExpr
    					: null;

    				variable?.GetValue().ResetToDefault();
    			}
    		}
    	}

    	/// <summary>
    	/// Resets `variableToCheck` when the expression, or any invocation nested in it, passes
    	/// that same variable by ref or out. For example, `int.TryParse(s, out n) &amp;&amp; n &gt;
    	/// 0` resets `n`.
    	/// </summary>
    	private void ResetIfChanged(
    		ExpressionSyntax expression,
    		IVirtualVariable variableToCheck
    	)
    	{
    		var nodeToCheck = variableToCheck.GetNode();

    		var variablesChanged =
    			from potentiallyChanging in expression.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>()
    			from argument in potentiallyChanging.ArgumentList.Arguments
    			where argument.RefKindKeyword.IsKind(SyntaxKind.RefKeyword) ||
    			      argument.RefKindKeyword.IsKind(SyntaxKind.OutKeyword)
    			where VirtualValuesUtils.AreNodesEqual(Model, nodeToCheck, argument.Expression)
    			select 1;

    		if (variablesChanged.Any())
    			variableToCheck.GetValue().ResetToDefault();
    	}

    	/// <summary>
    	/// When either symbol is null, only `EqualsSymbol` decides. Otherwise two symbols also
    	/// count as equal when their cached symbol strings match, even if `EqualsSymbol` says they
    	/// differ.
    	/// </summary>
    	private bool CompareMethodSymbols(ISymbol method1, ISymbol method2, bool expandToTypeParams = false)
    	{
    		if (method1 == null || method2 == null)
    			return method1.EqualsSymbol(method2, expandToTypeParams);
    		return method1.EqualsSymbol(method2, expandToTypeParams) ||
    		       method1.GetCachedSymbolString() == method2.GetCachedSymbolString();
    	}
    }
}
