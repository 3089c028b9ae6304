/*
 * A variable tracking an integer value for a syntax node. Constructors chain down to the base,
 * drawing a fresh hash unless one is given. Every clone passes on the source's hash, so copies
 * keep its identity while holding a copied, default or replaced value.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// A integer virtual variable tied to the syntax node it stands for.
	/// </summary>
	public class IntegerVariable : VirtualVariable<IntegerVirtualValue>
	{
		public IntegerVariable(SyntaxNode node, ExpressionSyntax owner, IntegerVirtualValue value) : this(node, owner, value, false)
		{
		}

		public IntegerVariable(SyntaxNode node, ExpressionSyntax owner, IntegerVirtualValue value, bool isConstant) : this(node, owner, value, isConstant, VirtualValueHashEvaluator.GetNextHash())
		{
		}

		public IntegerVariable(SyntaxNode node, ExpressionSyntax owner, IntegerVirtualValue value, bool isConstant, long hash)
			: base(node, owner, value, isConstant, hash)
		{
		}

		/// <summary>
		/// Clones keep the identity (hash) of their source while the value is copied.
		/// </summary>
		public IntegerVariable Clone() => new IntegerVariable(Node, Owner, Value.Clone(), IsConstant, Hash);

		public IntegerVariable Clone(bool preserveAssignments) => new IntegerVariable(Node, Owner, CloneValue(preserveAssignments), IsConstant, Hash);

		public IntegerVariable CloneWithDefaultValue() => new IntegerVariable(Node, Owner, DefaultValue(), IsConstant, Hash);

		protected override IVirtualVariable WithValue(IntegerVirtualValue value) => new IntegerVariable(Node, Owner, value, IsConstant, Hash);

		/// <summary>
		/// The preserveAssignments flag is passed on to the integer value's own Clone.
		/// </summary>
		protected override IntegerVirtualValue CloneValue(bool preserveAssignments) => Value.Clone(preserveAssignments);

		protected override IntegerVirtualValue DefaultValue() => Value.CopyAsDefault();
	}
}
