/*
 * Derives nullness and taint facts for invocation arguments and parameter attributes, reading and
 * writing the shared Results map from syntax nodes to lists of virtual variables.
 * ValueMightBeAssigned pulls a TaintedObject annotation from ref or out arguments, and
 * GetVariableFromSymbolType can turn such an annotation into a fresh reference or integer
 * variable. The NotNullWhen helpers look up values already stored in Results for arguments and the
 * invocation, so those nodes must be evaluated first, and they append NullSuppressed origins. The
 * static helpers at the end add bool relations without duplicates and find the expression a return
 * node yields.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
	/// <summary>
	/// Walks the argument annotations marked for taint transfer and stops at the first call
	/// argument whose evaluated values carry a TaintedObject annotation, returning it through
	/// taintAnnotation; on false, taintAnnotation stays null.
	/// </summary>
	private bool ValueMightBeAssigned(InvocationExpressionSyntax node, CSharpMethodAnnotation methodAnnotation,
		out VariableAnnotation<OriginType>? taintAnnotation)
	{
		taintAnnotation = null;

		foreach (CSharpMethodArgumentAnnotation argumentAnnotation in methodAnnotation.Arguments)
		{
			if (!argumentAnnotation.TransferTantToRefOrOut)
			{
				continue;
			}

			// An annotation index at or past the argument count is skipped instead of throwing;
			// for example, index 2 on a call with two arguments.
			if (node.ArgumentList.Arguments.Count <= argumentAnnotation.ArgumentIndex)
			{
				continue;
			}

			Results.TryGetValue(node.ArgumentList.Arguments[argumentAnnotation.ArgumentIndex].Expression,
				out List<IVirtualVariable>? values);

			// Only the first tainted variable among the argument's values is used.
			IVirtualVariable? variable = values?
				.Where(variable => variable.GetValue().ContainsAnnotation(OriginType.TaintedObject))
				.FirstOrDefault();

			if (variable == null)
			{
				continue;
			}

			taintAnnotation = variable.GetValue().FindAnnotation(OriginType.TaintedObject);
			if (taintAnnotation != null)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns false, leaving result null, for a null type, for a type that is neither a reference,
	/// nullable nor integer type, or for a reference type whose annotation is not a
	/// TaintAnnotation.
	/// </summary>
	internal static bool GetVariableFromSymbolType(SyntaxNode node, ITypeSymbol? type,
		VariableAnnotation<OriginType>? taintAnnotation, [NotNullWhen(true)] out IVirtualVariable? result)
	{
		result = null;
		if (type == null)
		{
			return false;
		}

		if (type.IsReferenceTypeOrNullable())
		{
			ReferenceVirtualValue value = new();
			if (taintAnnotation is not TaintAnnotation typedAnnotation)
			{
				return false;
			}

			value.AppendTaintAnnotation(typedAnnotation.OriginatingNode, typedAnnotation.SanitizationType);
			result = new ReferenceVariable(node, null, value);
			return true;
		}

		if (type.SpecialType.IsIntegerType())
		{
			IntegerVirtualValue value = new(type.SpecialType);
			value.AppendAnnotations([taintAnnotation.Copy()]);
			result = new IntegerVariable(node, null, value);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Makes sure info holds a variable of type TVariable. An existing one has a taint from
	/// info.node with SanitizationType.None appended; otherwise variableToCreate gets that taint
	/// and is added. Only reference values get the taint, while other kinds are added or kept
	/// unchanged.
	/// </summary>
	private static void TryCreateMissingVariableOnRefSymbol<TVariable>(TVariable variableToCreate, ref ExpressionInfo info)
		where TVariable : IVirtualVariable
	{
		IVirtualVariable? symbolVar = info.annotatedValues.FirstOrDefault(
			val => val is TVariable);

		if (symbolVar is not null)
		{
			if (symbolVar.GetValue() is ReferenceVirtualValue refvalue)
			{
				refvalue.AppendTaintAnnotation(info.node, SanitizationType.None);
			}

			return;
		}

		if (variableToCreate.GetValue() is ReferenceVirtualValue refvalue2)
		{
			refvalue2.AppendTaintAnnotation(info.node, SanitizationType.None);
		}

		info.annotatedValues.Add(variableToCreate);
	}

	/// <summary>
	/// Same lookup-or-add as TryCreateMissingVariableOnRefSymbol, but reference values get a
	/// SensitiveData origin instead of taint.
	/// </summary>
	private static void TryCreateMissingVariableOnRefSymbolSensitive<TVariable>(TVariable variableToCreate,
		ref ExpressionInfo info) where TVariable : IVirtualVariable
	{
		IVirtualVariable? symbolVar = info.annotatedValues.FirstOrDefault(
			val => val is TVariable);

		if (symbolVar is not null)
		{
			if (symbolVar.GetValue() is ReferenceVirtualValue refvalue)
			{
				refvalue.AppendOrigin(info.node, OriginType.SensitiveData);
			}

			return;
		}

		if (variableToCreate.GetValue() is ReferenceVirtualValue refvalue2)
		{
			refvalue2.AppendOrigin(info.node, OriginType.SensitiveData);
		}

		info.annotatedValues.Add(variableToCreate);
	}

	/// <summary>
	/// The attribute's single constructor argument names a parameter. If the argument bound to that
	/// parameter is known to be non-null, the invocation's stored reference value gets a
	/// NullSuppressed origin and true is returned. If no reference value is stored for the
	/// invocation, nothing changes.
	/// </summary>
	private bool ArgumentWithAttributeSizeEqualsZero(
		(IParameterSymbol, ExpressionSyntax?)[] mapping,
		AttributeData appropriateAttribute,
		ref NotNullWhenNotNullInvocationInfo invocationInfo)
	{
		if (appropriateAttribute.ConstructorArguments.Length != 1) return false;

		ReferenceVirtualValue? value = null;
		if (Results.TryGetValue(invocationInfo.node, out List<IVirtualVariable>? values))
		{
			var symbolVal = values.OfType<ReferenceVariable>().FirstOrDefault()?.Value;
			if (symbolVal != null)
			{
				value = symbolVal;
			}
			else
			{
				return false;
			}
		}
		else
		{
			return false;
		}

		var argName = appropriateAttribute.ConstructorArguments[0].Value;

		foreach (var (param, exprSyn) in mapping)
		{
			if (exprSyn is null) continue;
			if (!param.Name.Equals(argName)) continue;

			if (!Results.TryGetValue(exprSyn, out List<IVirtualVariable>? valse)) continue;
			var val = valse.OfType<ReferenceVariable>().FirstOrDefault()?.Value;
			if (val == null) continue;
			// IsNull has three states; null means unknown and does not count as non-null.
			if (val.IsNull != null && val.IsNull == false)
			{
				value.AppendOrigin(invocationInfo.node, OriginType.NullSuppressed);
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Applies NotNullWhen on the parameter by recording a non-null variable for the argument under
	/// information.node; only the first attribute that qualifies is used.
	/// </summary>
	private void ArgumentWithAttributesHeuristic(ExpressionSyntax argument, IParameterSymbol parametr,
		ref BasicInformation information)
	{
		CheckAttributes(parametr.GetAttributes(), ref information);
		return;

		void CheckAttributes(ImmutableArray<AttributeData> data, ref BasicInformation information)
		{
			foreach (AttributeData attribute in data)
			{
				if (attribute.AttributeClass.GetCachedSymbolString() != "System.Diagnostics.CodeAnalysis.NotNullWhenAttribute")
				{
					continue;
				}

				bool isNegated = IsNegated(information.node);
				if (attribute.ConstructorArguments.Length != 1)
				{
					continue;
				}

				if (attribute.ConstructorArguments[0].Value is not bool attributeValue)
				{
					continue;
				}

				// A NotNullWhen(true) in a plain condition goes on, and so does NotNullWhen(false)
				// under negation; the other two combinations are skipped because the argument is
				// not known to be non-null on that path.
				if ((attributeValue && isNegated) || (!attributeValue && !isNegated))
				{
					continue;
				}

				if (!IntroduceNotNullVariable(argument, out ReferenceVariable? variable, ref information))
				{
					continue;
				}

				// An existing list is extended so that earlier values for the node are kept.
				if (Results.ContainsKey(information.node))
				{
					Results[information.node].Add(variable!);
				}
				else
				{
					Results.Add(information.node, [variable!]);
				}

				return;
			}
		}
	}

	/// <summary>
	/// Fails only when the argument is already known to be null. Otherwise it starts from a clone
	/// of the argument's reference value without taint, or from a fresh value, and marks it
	/// NullSuppressed at information.node.
	/// </summary>
	private bool IntroduceNotNullVariable(SyntaxNode argument, out ReferenceVariable? resultVariable,
		ref BasicInformation information)
	{
		resultVariable = null;
		ReferenceVirtualValue value;
		ReferenceVirtualValue? oldValue = null;
		if (Results.TryGetValue(argument, out List<IVirtualVariable>? values))
		{
			var symbolVal = values.OfType<ReferenceVariable>().FirstOrDefault()?.Value;
			if (symbolVal != null)
			{
				if (symbolVal.IsNull == true)
				{
					return false;
				}

				oldValue = symbolVal;
				value = oldValue.Clone(copyTaint: false);
			}
			else
			{
				value = new ReferenceVirtualValue();
			}
		}
		else
		{
			value = new ReferenceVirtualValue();
		}

		value.AppendOrigin(information.node, OriginType.NullSuppressed);
		resultVariable = new ReferenceVariable(argument, null, value);
		return true;
	}

	internal static void AddNewBoolRelationIfAppropriate(BoolRelatedToVarAnnotation newRelation,
		IVirtualVariable relatedVariable)
	{
		// An equal BoolRelatedToVarAnnotation already present blocks the append, so repeated calls
		// with the same relation leave one copy.
		var alreadyHasAnnotation = relatedVariable.GetValue().Annotations
				.FirstOrDefault(an => an.Equals(newRelation)) is
			BoolRelatedToVarAnnotation;

		if (!alreadyHasAnnotation)
		{
			relatedVariable.GetValue().AppendAnnotations([newRelation]);
		}
	}

	/// <summary>
	/// Returns the node itself when it is an expression; otherwise it returns the first expression
	/// found by recursing through the children in order. An arrow clause counts as a container, so
	/// its body is found. Results pass through SkipParenthesizeCastAndAs, and null means no
	/// expression was found.
	/// </summary>
	internal static ExpressionSyntax? GetReturnExpression(SyntaxNode returnNode)
	{
		if (returnNode is ExpressionSyntax expression && returnNode is not ArrowExpressionClauseSyntax)
		{
			return expression.SkipParenthesizeCastAndAs();
		}

		foreach (SyntaxNode child in returnNode.ChildNodes())
		{
			if (GetReturnExpression(child) is { } exp)
			{
				return exp.SkipParenthesizeCastAndAs();
			}
		}

		return null;
	}
}
