using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// A dummy virtual variable tied to the syntax node it stands for.
	/// </summary>
	public class DummyVariable : VirtualVariable<DummyVirtualValue>
	{
		/// <summary>
		/// Without a value the variable starts from the default (unknown) value.
		/// </summary>
		public DummyVariable(SyntaxNode node, ExpressionSyntax? owner = null, DummyVirtualValue? value = null) : this(node, owner, value ?? new DummyVirtualValue(), false)
		{
		}

		public DummyVariable(SyntaxNode node, ExpressionSyntax owner, DummyVirtualValue value, bool isConstant) : this(node, owner, value, isConstant, VirtualValueHashEvaluator.GetNextHash())
		{
		}

		public DummyVariable(SyntaxNode node, ExpressionSyntax owner, DummyVirtualValue value, bool isConstant, long hash)
			: base(node, owner, value, isConstant, hash)
		{
		}

		/// <summary>
		/// Clones keep the identity (hash) of their source while the value is copied.
		/// </summary>
		public DummyVariable Clone() => new DummyVariable(Node, Owner, Value.Clone(), IsConstant, Hash);

		public DummyVariable Clone(bool preserveAssignments) => new DummyVariable(Node, Owner, CloneValue(preserveAssignments), IsConstant, Hash);

		public DummyVariable CloneWithDefaultValue() => new DummyVariable(Node, Owner, DefaultValue(), IsConstant, Hash);

		protected override IVirtualVariable WithValue(DummyVirtualValue value) => new DummyVariable(Node, Owner, value, IsConstant, Hash);

		protected override DummyVirtualValue CloneValue(bool preserveAssignments) => Value.Clone();

		protected override DummyVirtualValue DefaultValue() => Value.CopyAsDefault();
	}
}
