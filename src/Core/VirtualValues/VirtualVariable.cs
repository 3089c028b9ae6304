using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// A virtual variable of one kind of value, tied to the syntax node it stands for (the
	/// reference, integer, string and dummy variables; BooleanVariable is their pattern).
	/// </summary>
	public abstract class VirtualVariable<TValue> : IVirtualVariable where TValue : class, IVirtualValue
	{
		public SyntaxNode Node { get; private set; }
		public ExpressionSyntax Owner { get; private set; }
		public TValue Value { get; private set; }
		public bool IsConstant { get; private set; }
		public long Hash { get; private set; }

		/// <summary>
		/// Parentheses and casts are stripped so (T)x and x map to the same node during lookups.
		/// </summary>
		protected VirtualVariable(SyntaxNode node, ExpressionSyntax owner, TValue value, bool isConstant, long hash)
		{
			Node = node.SkipParenthesizeAndCast();
			Owner = owner;
			Value = value;
			IsConstant = isConstant;
			Hash = hash;
		}

		public SyntaxNode GetNode() => Node;

		public ExpressionSyntax GetOwner() => Owner;

		public IVirtualValue GetValue() => Value;

		public bool GetIsConstant() => IsConstant;

		public long GetHash() => Hash;

		/// <summary>
		/// A variable of the same kind, node, owner and identity (hash) holding the value.
		/// </summary>
		protected abstract IVirtualVariable WithValue(TValue value);

		protected abstract TValue CloneValue(bool preserveAssignments);

		protected abstract TValue DefaultValue();

		IVirtualVariable IVirtualVariable.Clone() => WithValue(CloneValue(false));

		IVirtualVariable IVirtualVariable.Clone(bool preserveAssignments) => WithValue(CloneValue(preserveAssignments));

		IVirtualVariable IVirtualVariable.CloneWithDefaultValue() => WithValue(DefaultValue());

		public override string ToString()
		{
			return $"{Node.ToString()}: {Value.ToString()};   ";
		}

		/// <summary>
		/// Throws InvalidCastException when handed a value of another kind.
		/// </summary>
		void IVirtualVariable.ReplaceValue(IVirtualValue newValue)
		{
			Value = (TValue) newValue;
		}
	}
}
