using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// A reference virtual variable tied to the syntax node it stands for.
	/// </summary>
	public class ReferenceVariable : VirtualVariable<ReferenceVirtualValue>
	{
		/// <summary>
		/// Without a value the variable starts from the default (unknown) value.
		/// </summary>
		public ReferenceVariable(SyntaxNode node, ExpressionSyntax? owner = null, ReferenceVirtualValue? value = null) : this(node, owner, value ?? new ReferenceVirtualValue(), false)
		{
		}

		public ReferenceVariable(SyntaxNode node, ExpressionSyntax owner, ReferenceVirtualValue value, bool isConstant) : this(node, owner, value, isConstant, VirtualValueHashEvaluator.GetNextHash())
		{
		}

		public ReferenceVariable(SyntaxNode node, ExpressionSyntax owner, ReferenceVirtualValue value, bool isConstant, long hash)
			: base(node, owner, value, isConstant, hash)
		{
		}

		/// <summary>
		/// Clones keep the identity (hash) of their source while the value is copied.
		/// </summary>
		public ReferenceVariable Clone() => new ReferenceVariable(Node, Owner, Value.Clone(), IsConstant, Hash);

		public ReferenceVariable Clone(bool preserveAssignments) => new ReferenceVariable(Node, Owner, CloneValue(preserveAssignments), IsConstant, Hash);

		public ReferenceVariable CloneWithDefaultValue() => new ReferenceVariable(Node, Owner, DefaultValue(), IsConstant, Hash);

		protected override IVirtualVariable WithValue(ReferenceVirtualValue value) => new ReferenceVariable(Node, Owner, value, IsConstant, Hash);

		protected override ReferenceVirtualValue CloneValue(bool preserveAssignments) => Value.Clone(preserveAssignments);

		protected override ReferenceVirtualValue DefaultValue() => Value.CopyAsDefault();
	}
}
