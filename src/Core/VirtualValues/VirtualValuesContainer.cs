using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// The state of the tracked variables at one point of the code: every variable in the order
	/// it was added, with typed views for each kind of value.
	/// </summary>
	public class VirtualValuesContainer : IEnumerable<IVirtualVariable>
	{
		private readonly List<IVirtualVariable> _variables;

		public VirtualValuesContainer()
		{
			_variables = new List<IVirtualVariable>();
		}

		public VirtualValuesContainer(IEnumerable<IVirtualVariable> variables)
		{
			_variables = variables is null ? new List<IVirtualVariable>() : new List<IVirtualVariable>(variables);
		}

		public ListEnumerable<IVirtualVariable> AllVariables => new ListEnumerable<IVirtualVariable>(_variables);
		public ListEnumerable<ReferenceVariable> ReferenceVariables => new ListEnumerable<ReferenceVariable>(_variables);
		public ListEnumerable<IntegerVariable> IntegerVariables => new ListEnumerable<IntegerVariable>(_variables);
		public ListEnumerable<BooleanVariable> BooleanVariables => new ListEnumerable<BooleanVariable>(_variables);
		public ListEnumerable<StringVariable> StringVariables => new ListEnumerable<StringVariable>(_variables);

		public void Add(IVirtualVariable variable)
		{
			if (variable is not null)
			{
				_variables.Add(variable);
			}
		}

		public void AddRange(IEnumerable<IVirtualVariable> variables)
		{
			foreach (var variable in variables)
			{
				Add(variable);
			}
		}

		public void AddReferenceVariable(ReferenceVariable variable) => Add(variable);
		public void AddIntegerVariable(IntegerVariable variable) => Add(variable);
		public void AddBooleanVariable(BooleanVariable variable) => Add(variable);
		public void AddStringVariable(StringVariable variable) => Add(variable);

		public bool Remove(IVirtualVariable variable) => _variables.Remove(variable);

		/// <summary>
		/// Clones every variable; the clones keep the identity (hash) of their sources.
		/// </summary>
		public VirtualValuesContainer Clone() => Clone(false);

		public VirtualValuesContainer Clone(bool preserveAssignments)
		{
			return new VirtualValuesContainer(_variables.Select(v => v.Clone(preserveAssignments)));
		}

		/// <summary>
		/// Adds a reference variable for the expression when the container has none yet; it
		/// starts from an unknown value.
		/// </summary>
		public void EnsureReferenceVariable(SemanticModelAdapter model, ExpressionSyntax expression)
		{
			if (VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(model, ReferenceVariables, expression) is null)
			{
				Add(new ReferenceVariable(expression, VirtualValuesUtils.GetOwner(expression), new ReferenceVirtualValue()));
			}
		}

		/// <summary>
		/// Brings the member values of each object up to date with the container's variables of
		/// those members.
		/// </summary>
		public void SyncMemberValues(SemanticModelAdapter model)
		{
			SyncOwnerValues();
		}

		/// <summary>
		/// Points the member values of each owner at the values of the container's variables
		/// that stand for those members.
		/// </summary>
		public void SyncOwnerValues()
		{
			foreach (var variable in _variables)
			{
				if (variable.GetValue() is MemberContainingValue owner && owner.MembersCount > 0)
				{
					owner.SyncMemberValues(_variables);
				}
			}
		}

		/// <summary>
		/// Sets every value to its default, as at the start of an unknown state.
		/// </summary>
		public void ResetToDefault()
		{
			foreach (var variable in _variables)
			{
				variable.GetValue().ResetToDefault();
			}
		}

		/// <summary>
		/// Gives the container the values of the variables: a variable it has on the same node and
		/// of the same kind takes the value, and one it lacks is added.
		/// </summary>
		public void Substitute(IEnumerable<IVirtualVariable> variables, SemanticModelAdapter model)
		{
			if (variables is null)
			{
				return;
			}

			foreach (var variable in variables)
			{
				var existing = VirtualValuesUtils.FindVirtualVariable(model, _variables, variable.GetNode(), variable.GetType());
				if (existing is null)
				{
					Add(variable.Clone());
				}
				else
				{
					existing.GetValue().CopyFrom(variable.GetValue());
				}
			}
		}

		/// <summary>
		/// Drops the variables whose values say nothing (default, unassigned, with no annotation).
		/// </summary>
		public void RemoveDefaultVariables() => _variables.RemoveAll(v => v.GetValue().IsDefault);

		/// <summary>
		/// A copy of this container without the variables whose values say nothing.
		/// </summary>
		public VirtualValuesContainer GetContainerWithoutDefaultValues()
			=> new VirtualValuesContainer(_variables.Where(v => !v.GetValue().IsDefault).Select(v => v.Clone()));

		/// <summary>
		/// The values that the call's body gives the argument (what it requires of it and does
		/// with it), read from this container's state at the call.
		/// </summary>
		public IEnumerable<IVirtualValue> GetAnnotatedValuesFromArgument(SemanticModelAdapter model,
			ExpressionSyntax invocationExpression, ExpressionSyntax argumentNode, System.Threading.CancellationToken token)
			=> VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, this, invocationExpression, argumentNode, token);

		/// <summary>
		/// The boolean value that the container holds for the node, when it is known.
		/// </summary>
		public bool TryGetAsBoolVirtualValue(SyntaxNode node, out BooleanVirtualValue value)
		{
			value = BooleanVariables.FirstOrDefault(v => v.Node == node)?.Value;
			return value is { State: VirtualState.Set };
		}

		/// <summary>
		/// Two containers are equal when they hold the same variables (same node and kind) with
		/// precisely equal values.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj is not VirtualValuesContainer other || other._variables.Count != _variables.Count)
			{
				return false;
			}

			return _variables.All(v => other._variables.Any(o =>
				o.GetType() == v.GetType() && o.GetNode() == v.GetNode() && o.GetValue().PreciseEquals(v.GetValue())));
		}

		public override int GetHashCode() => _variables.Count;

		public IEnumerator<IVirtualVariable> GetEnumerator() => AllVariables.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public override string ToString() => string.Concat(_variables.Select(v => v.ToString()));
	}
}
