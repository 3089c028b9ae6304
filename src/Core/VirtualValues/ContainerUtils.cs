/*
 * Chooses which contract type, and which expression behind it, a merged value should carry when
 * two values meet, and decides whether one contract type may replace another.
 * GetContractTypeAndExpressionOR ranks two reference values and falls back to GetContractType once
 * both sides have a type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	internal static class ContainerUtils
	{
		public static (ContractType, SyntaxNode) GetContractTypeAndExpressionOR(ReferenceVirtualValue left, ReferenceVirtualValue right)
		{
			// If either side has no contract, the other side's pair wins; when both are None, the
			// left pair, with None, is returned.
			if (left.ContractType == ContractType.None || right.ContractType == ContractType.None)
			{
				return right.ContractType == ContractType.None ? (left.ContractType, left.ContractExpression) : (right.ContractType, right.ContractExpression);
			}

			//семантика важнее changecheck. Если и там и там значения условия, то надо Invocation, в другом случае Explicit, потом ChangeCheck
			if (left.IsNullOrPotentialNull && left.State == VirtualState.Set && right.IsNullOrPotentialNull && right.State == VirtualState.Set)
			{
				if (left.ContractType == ContractType.Invocation)
				{
					return (ContractType.Invocation, left.ContractExpression);
				}
				if (right.ContractType == ContractType.Invocation)
				{
					return (ContractType.Invocation, right.ContractExpression);
				}
				if (left.ContractType == ContractType.Explicit)
				{
					return (ContractType.Explicit, left.ContractExpression);
				}
				if (right.ContractType == ContractType.Explicit)
				{
					return (ContractType.Explicit, right.ContractExpression);
				}
			}
			else if (left.IsNullOrPotentialNull && left.State == VirtualState.Set || right.IsNullOrPotentialNull && right.State == VirtualState.Set)
			{
				// Only one side is Set and null or potentially null here, and that side's pair is
				// taken.
				return (left.IsNullOrPotentialNull && left.State == VirtualState.Set) ? (left.ContractType, left.ContractExpression) : (right.ContractType, right.ContractExpression);
			}

			// Both types are non-None at this point, so GetContractType yields the left type; the
			// expression is the left one unless it is null.
			return (GetContractType(left, right), left.ContractExpression ?? right.ContractExpression);
		}

		public static ContractType GetContractType(IVirtualValue left, IVirtualValue right)
		{
			if (left.ContractType == ContractType.None)
			{
				if (right.ContractType == ContractType.None)
				{
					// Two untyped values count as Explicit.
					return ContractType.Explicit;
				}

				return right.ContractType;
			}

			return left.ContractType;
		}

		public static bool CanOverrideContractType(ContractType from, ContractType to)
		{
			// Only a change from Invocation to Explicit is refused; every other pair may override.
			if (from == ContractType.Invocation && to == ContractType.Explicit)
			{
				return false;
			}

			return true;
		}
	}
}
