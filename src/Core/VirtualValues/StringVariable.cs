using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// A string virtual variable tied to the syntax node it stands for.
	/// </summary>
	public class StringVariable : VirtualVariable<StringVirtualValue>
	{
		/// <summary>
		/// Without a value the variable starts from the default (unknown) value.
		/// </summary>
		public StringVariable(SyntaxNode node, ExpressionSyntax? owner = null, StringVirtualValue? value = null) : this(node, owner, value ?? new StringVirtualValue(), false)
		{
		}

		public StringVariable(SyntaxNode node, ExpressionSyntax owner, StringVirtualValue value, bool isConstant) : this(node, owner, value, isConstant, VirtualValueHashEvaluator.GetNextHash())
		{
		}

		public StringVariable(SyntaxNode node, ExpressionSyntax owner, StringVirtualValue value, bool isConstant, long hash)
			: base(node, owner, value, isConstant, hash)
		{
		}

		/// <summary>
		/// Clones keep the identity (hash) of their source while the value is copied.
		/// </summary>
		public StringVariable Clone() => new StringVariable(Node, Owner, Value.Clone(), IsConstant, Hash);

		public StringVariable Clone(bool preserveAssignments) => new StringVariable(Node, Owner, CloneValue(preserveAssignments), IsConstant, Hash);

		public StringVariable CloneWithDefaultValue() => new StringVariable(Node, Owner, DefaultValue(), IsConstant, Hash);

		protected override IVirtualVariable WithValue(StringVirtualValue value) => new StringVariable(Node, Owner, value, IsConstant, Hash);

		protected override StringVirtualValue CloneValue(bool preserveAssignments) => Value.Clone(preserveAssignments);

		protected override StringVirtualValue DefaultValue() => Value.CopyAsDefault();
	}
}
