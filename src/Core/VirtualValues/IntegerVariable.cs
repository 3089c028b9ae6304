using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// A integer virtual variable tied to the syntax node it stands for.
	/// </summary>
	public class IntegerVariable : IVirtualVariable
	{
		public SyntaxNode Node { get; private set; }
		public ExpressionSyntax Owner { get; private set; }
		public IntegerVirtualValue Value { get; private set; }
		public bool IsConstant { get; private set; }
		public long Hash { get; private set; }

		public IntegerVariable(SyntaxNode node, ExpressionSyntax owner, IntegerVirtualValue value) : this(node, owner, value, false)
		{
		}

		public IntegerVariable(SyntaxNode node, ExpressionSyntax owner, IntegerVirtualValue value, bool isConstant) : this(node, owner, value, isConstant, VirtualValueHashEvaluator.GetNextHash())
		{
		}

		/// <summary>
		/// Parentheses and casts are stripped so (T)x and x map to the same node during lookups.
		/// </summary>
		public IntegerVariable(SyntaxNode node, ExpressionSyntax owner, IntegerVirtualValue value, bool isConstant, long hash)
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
		/// Clones keep the identity (hash) of their source while the value is copied.
		/// </summary>
		public IntegerVariable Clone()
		{
			return new IntegerVariable(Node, Owner, Value.Clone(), IsConstant, Hash);
		}

		IVirtualVariable IVirtualVariable.Clone() => Clone();

		IVirtualVariable IVirtualVariable.Clone(bool preserveAssignments) => Clone(preserveAssignments);

		public IntegerVariable Clone(bool preserveAssignments)
		{
			return new IntegerVariable(Node, Owner, Value.Clone(preserveAssignments), IsConstant, Hash);
		}

		IVirtualVariable IVirtualVariable.CloneWithDefaultValue() => CloneWithDefaultValue();

		public IntegerVariable CloneWithDefaultValue()
		{
			return new IntegerVariable(Node, Owner, Value.CopyAsDefault(), IsConstant, Hash);
		}

		public override string ToString()
		{
			return $"{Node.ToString()}: {Value.ToString()};   ";
		}

		/// <summary>
		/// Throws InvalidCastException when handed a value that is not a IntegerVirtualValue.
		/// </summary>
		void IVirtualVariable.ReplaceValue(IVirtualValue newValue)
		{
			Value = (IntegerVirtualValue) newValue;
		}
	}
}
