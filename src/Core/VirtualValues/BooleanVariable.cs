/*
 * Holds one boolean variable of the virtual-value model: the syntax node it names, its owner
 * expression, a BooleanVirtualValue, a constant flag and a Hash. The clone methods carry the Hash
 * over unchanged, so a copy keeps the original's identity while getting its own copied value. The
 * constructors chain down to the five-argument one, and a fresh hash is drawn only when none is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public class BooleanVariable : IVirtualVariable
	{
		public SyntaxNode Node { get; private set; }
		public ExpressionSyntax Owner { get; private set; }
		public BooleanVirtualValue Value { get; private set; }
		public bool IsConstant { get; private set; }
		public long Hash { get; private set; }

		public BooleanVariable(SyntaxNode node, ExpressionSyntax owner, BooleanVirtualValue value) : this(node, owner, value, false)
		{
		}

		/// <summary>
		/// A fresh hash comes from VirtualValueHashEvaluator.GetNextHash, an interlocked increment
		/// of a shared int widened to long, so each call gets the next counter value even across
		/// threads.
		/// </summary>
		public BooleanVariable(SyntaxNode node, ExpressionSyntax owner, BooleanVirtualValue value, bool isConstant) : this(node, owner, value, isConstant,  VirtualValueHashEvaluator.GetNextHash())
		{
		}

		public BooleanVariable(SyntaxNode node, ExpressionSyntax owner, BooleanVirtualValue value, bool isConstant, long hash)
		{
			// The node is stored after SkipParenthesizeAndCast, so GetNode and ToString see that
			// result rather than the node as passed.
			Node = node.SkipParenthesizeAndCast();
			Owner = owner;
			Value = value;
			IsConstant = isConstant;
			Hash = hash;
		}

		public SyntaxNode GetNode()
		{
			return Node;
		}

		public ExpressionSyntax GetOwner()
		{
			return Owner;
		}

		public IVirtualValue GetValue()
		{
			return Value;
		}

		public bool GetIsConstant()
		{
			return IsConstant;
		}

		public long GetHash()
		{
			return Hash;
		}

		public IVirtualVariable Clone()
		{
			return new BooleanVariable(Node, Owner, Value.Clone(), IsConstant, Hash);
		}

		public IVirtualVariable Clone(bool preserveAssignments)
		{
			return new BooleanVariable(Node, Owner, Value.Clone(preserveAssignments), IsConstant, Hash);
		}

		/// <summary>
		/// Keeps node, owner, flag and hash, but takes the value from CopyAsDefault instead of
		/// copying it.
		/// </summary>
		public IVirtualVariable CloneWithDefaultValue()
		{
			return new BooleanVariable(Node, Owner, Value.CopyAsDefault(), IsConstant, Hash);
		}

		public override string ToString()
		{
			return $"{Node.ToString()}: {Value.ToString()};   ";
		}

		void IVirtualVariable.ReplaceValue(IVirtualValue newValue)
		{
			// The cast throws InvalidCastException if the replacement is not a
			// BooleanVirtualValue.
			Value = (BooleanVirtualValue) newValue;
		}
	}
}
