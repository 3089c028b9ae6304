/*
 * Builds virtual variables (integer, boolean, string and reference values) from compile-time
 * constant expressions, and provides small syntax checks used during analysis. Constants are read
 * through the semantic model adapter, and the value created for each case carries the optional
 * contract expression. The thread-local stack gives each thread its own stack of symbols. The
 * utilization helper attaches an event either to parameters reached through taint annotations or
 * to the value itself.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BelraVex.ObmeRix.Core.VirtualValues;

using Analyzer.Core;
using Analyzer.Core.Utils;

public static partial class VirtualValuesUtils
{
	public enum ConstantProcessingType
	{
		SetConstant,
		AppendConstant,
		ExcludeConstant,
		/// <summary>
		/// Alias with the same underlying value as SetConstant, so the two compare equal.
		/// </summary>
		AssignToConstant = SetConstant
	}

	public enum JumpKind
	{
		AllJumps,
		ProceduralJumps,
		SwitchJumps,
		InterProceduralJumps
	}

	/// <summary>
	/// Returns null with isConstant false when the expression has no constant value. It also
	/// returns null with isConstant true when the constant's type matches none of the branches
	/// below.
	/// </summary>
	public static List<IVirtualVariable> GetVariablesFromConstantExpression(ExpressionSyntax expression, SemanticModelAdapter model, out bool isConstant, SyntaxNode? contractExpression = null)
	{
		List<IVirtualVariable>? vars = null;
		isConstant = false;
		var optionalValue = model.GetConstantValue(expression.SkipSuppressNullable());

		if (!optionalValue.HasValue) 
			return vars;

		isConstant = true;
		var type = model.GetTypeSymbol(expression).GetSpecialType();

		// A null constant becomes a single reference variable whose value is marked as null.
		if (optionalValue.Value == null)
		{
			vars = new List<IVirtualVariable>();
			
			var dereference = new ReferenceVariable(expression, null,
								new ReferenceVirtualValue(isNull: true, contractExpression: contractExpression),
								isConstant: true);
			vars.AddRange(new List<IVirtualVariable> { dereference });
		}
		else if (type.IsIntegerType())
		{
			var value = new IntegerVirtualValue(type);
			// If the constant cannot be converted to an integer, zero is stored instead.
			value.SetConstant(optionalValue.Value.ConvertToInteger() ?? System.Numerics.BigInteger.Zero,
							contractExpression: contractExpression);
			vars = new List<IVirtualVariable>
			{
				new IntegerVariable(expression, null, value, isConstant: true)
			};
		}
		else if (type is SpecialType.System_Double or SpecialType.System_Single)
		{
			var d = optionalValue.Value.ConvertToDouble();
			// Only whole numbers below int.MaxValue in magnitude are kept, as Int32 constants: 3.0
			// gives 3, while 3.5 or 1e10 yields null.
			if (d != null && d == Math.Round((double)d) && Math.Abs((double)d) < int.MaxValue)
			{
				var value = new IntegerVirtualValue(SpecialType.System_Int32);
				value.SetConstant(Convert.ToInt32(d), contractExpression: contractExpression);
				vars = new List<IVirtualVariable>
				{
					new IntegerVariable(expression, null, value, isConstant: true)
				};
			}
		}
		else if (type == SpecialType.System_String)
		{
			// A string gives two variables: the string value itself and a reference whose Count
			// holds the length, so "abc" yields a count of 3.
			var tempVars = new List<IVirtualVariable>(2);

			var str = (string)optionalValue.Value;
			var value = new StringVirtualValue();
			value.AppendConstant(str, contractExpression: contractExpression);
			tempVars.Add(new StringVariable(expression, null, value, isConstant: true));

			var length = new IntegerVirtualValue(SpecialType.System_Int64);
			length.SetConstant(new System.Numerics.BigInteger(str.Length));

			var charPtr = new ReferenceVirtualValue(optionalValue.Value == null);
			charPtr.Count.CopyFrom(length);
			tempVars.Add(new ReferenceVariable(expression, null, charPtr, isConstant: true));

			vars = new List<IVirtualVariable>();
			vars.AddRange(tempVars);
		}
		else if (type == SpecialType.System_Boolean)
		{
			var value = new BooleanVirtualValue(null);
			value.SetConstant((bool)optionalValue.Value, contractExpression: contractExpression);
			vars = new List<IVirtualVariable>
			{
				new BooleanVariable(expression, null, value, isConstant: true)
			};
		}

		return vars;
	}

	/// <summary>
	/// Each thread gets its own stack, so nesting tracked on one thread does not mix with
	/// another's.
	/// </summary>
	private static ThreadLocal<Stack<ISymbol?>> _jumpInterproceduralAnalysisStack =
		new(() => new Stack<ISymbol?>());

	internal static bool IsParameterWithDefaultValue(SyntaxNode parameterAnnotationSite, ExpressionSyntax curExpression)
	{
		// True only when the default is the null literal and curExpression lies inside the method
		// or constructor that declares the parameter.
		if (parameterAnnotationSite is not ParameterSyntax parameter ||
				parameter.Default is not { Value: var defaultValue } ||
				!defaultValue.IsKind(SyntaxKind.NullLiteralExpression))
			return false;

		var declaration = parameter.UpToKind(SyntaxKind.MethodDeclaration, SyntaxKind.ConstructorDeclaration);
		return declaration?.Contains(curExpression) ?? false;
	}

	internal static bool IsLocalFunctionWithManyCalls(SyntaxNode methodBody)
	{
		var limit = 0;
		foreach (var syntaxNode in methodBody.DescendantNodes())
		{
			if (syntaxNode.IsKind(SyntaxKind.InvocationExpression))
			{
				limit++;
				// Counting stops at the 51st invocation found among all descendant nodes, nested
				// lambdas included.
				if (limit > 50)
					return true;
			}
		}

		return false;
	}

	internal static bool IsInForeachDeclaration(SemanticModelAdapter model, SyntaxNode node, ForEachStatementSyntax? forEachStatement)
	{
		var symbol = model.GetSymbol(node);
		if (symbol is not ILocalSymbol localSymbol)
			return false;
		// Matches by name only, so a null foreach statement gives false.
		return localSymbol.Name == forEachStatement?.Identifier.Text && localSymbol.Kind == SymbolKind.Local;
	}

	internal static void AppendReferenceUtilizationEvent<T>(SemanticModelAdapter model,
		VirtualValuesContainer container,
		ExpressionSyntax nodeRight,
		CancellationToken cancellationToken,
		UtilizationEventType utilizationEventType,
		ExpressionSyntax node) where T : class, IVirtualValue
	{
		bool utilized = false;
		var virtualValue = GetVirtualValue<T>(model, container, nodeRight, true,
											  cancellationToken);

		// Values that come from a parameter keep the event themselves. Otherwise any
		// tainted-object annotations pass it on to their related parameters.
		if (!virtualValue.ContainsAnnotation(OriginType.Parameter))
		{
			var taintedObjects = virtualValue.FindAnnotations(OriginType.TaintedObject);
			if (taintedObjects.Any())
			{
				AppendUtilizationForRelatedParameters(taintedObjects.OfType<TaintAnnotation>(),
													  model, container, () =>
						  new VariableAnnotation<UtilizationEventType>(utilizationEventType, node, node, virtualValue));
				utilized = true;
			}
		}

		if (!utilized)
		{
			virtualValue.AppendUtilizationEvent(new(utilizationEventType, node, node, virtualValue));
		}
	}
}
